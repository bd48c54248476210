/*
 * Event data for one batch of sequence values: the batch spans MaxValue - Count + 1 to MaxValue.
 */
using System;

namespace Obmevia.Sequences
{
    public class SequenceValueGeneratedEventArgs : EventArgs
    {
        private readonly int _maxValue;
        private readonly int _count;

        public SequenceValueGeneratedEventArgs(int maxValue, int count)
        {
            _maxValue = maxValue;
            _count = count;
        }

        public int MaxValue => _maxValue;

        public int Count => _count;
    }
}
