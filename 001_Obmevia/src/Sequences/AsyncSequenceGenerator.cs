/*
 * Hands out one int or a block of consecutive ints from an atomic counter. Before returning, it
 * awaits the ValueGenerated handlers, so work such as persisting the new maximum finishes first.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmevia.Threading;

namespace Obmevia.Sequences
{
    public class AsyncSequenceGenerator : IAsyncSequenceGenerator
    {
        private int _value;

        public readonly AsyncEvent<AsyncSequenceGenerator, SequenceValueGeneratedEventArgs> ValueGenerated;

        public AsyncSequenceGenerator(int seed)
        {
            _value = seed;
            ValueGenerated = new AsyncEvent<AsyncSequenceGenerator, SequenceValueGeneratedEventArgs>(this, false);
        }

        public async Task<int> Next()
        {
            // Interlocked keeps concurrent callers from receiving the same value; the first call
            // after seed n returns n + 1.
            var result = Interlocked.Increment(ref _value);

            await OnValueGenerated(result, 1).ConfigureAwait(false);

            return result;
        }

        public async Task<int[]> Next(int count)
        {
            var max = Interlocked.Add(ref _value, count);

            await OnValueGenerated(max, count).ConfigureAwait(false);

            // The block ends at the new maximum: from 10 with count 3, max becomes 13 and the
            // result is 11, 12, 13. A count of 0 returns an empty array but still fires the event.
            return Enumerable.Range(max - count + 1, count).ToArray();
        }

        protected virtual Task OnValueGenerated(int maxValue, int count)
        {
            return ValueGenerated.Fire(new SequenceValueGeneratedEventArgs(maxValue, count));
        }
    }
}
