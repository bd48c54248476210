/*
 * The synchronous form of AsyncSequenceGenerator. It keeps an Interlocked counter and raises
 * ValueGenerated on the caller's thread after each single value or block.
 */
using System;
using System.Linq;
using System.Threading;

namespace Obmevia.Sequences
{
    public class SequenceGenerator : ISequenceGenerator
    {
        private int _value;

        public SequenceGenerator(int seed)
        {
            _value = seed;
        }

        public event EventHandler<SequenceValueGeneratedEventArgs> ValueGenerated;

        public int Next()
        {
            var result = Interlocked.Increment(ref _value);

            // Handlers run before the value is returned; if one throws, the counter has already
            // advanced and that value is never handed out.
            OnValueGenerated(result, 1);

            return result;
        }

        public int[] Next(int count)
        {
            var max = Interlocked.Add(ref _value, count);

            OnValueGenerated(max, count);

            // With max 13 and count 3 this returns 11, 12, 13.
            return Enumerable.Range(max - count + 1, count).ToArray();
        }

        protected virtual void OnValueGenerated(int maxValue, int count)
        {
            ValueGenerated?.Invoke(this, new SequenceValueGeneratedEventArgs(maxValue, count));
        }
    }
}
