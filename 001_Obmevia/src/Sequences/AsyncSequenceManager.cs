/*
 * Keeps one AsyncSequenceGenerator per name. On the first request for a name it seeds the
 * generator from the subclass's LoadSeed and subscribes a handler that passes each batch's highest
 * value to SaveSeed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Sequences
{
    public abstract class AsyncSequenceManager : IAsyncSequenceManager
    {
        private readonly Dictionary<string, IAsyncSequenceGenerator> _generators = new Dictionary<string, IAsyncSequenceGenerator>();
        /// <summary>
        /// A SemaphoreSlim with one slot serves as the lock because the protected section awaits
        /// LoadSeed, and a lock block cannot contain an await.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        protected abstract Task<int> LoadSeed(string name);
        protected abstract Task SaveSeed(string name, int value);

        public async Task<IAsyncSequenceGenerator> Get(string name)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_generators.TryGetValue(name, out var generator))
                {
                    return generator;
                }

                // If LoadSeed throws, nothing is cached and the finally releases the semaphore, so
                // the next Get for that name tries again.
                var seed = await LoadSeed(name).ConfigureAwait(false);
                var result = new AsyncSequenceGenerator(seed);

                // Only the highest value of each batch is saved; loading it back as the seed makes
                // the next value continue after it.
                result.ValueGenerated.Add((s, e) => SaveSeed(name, e.MaxValue));

                _generators.Add(name, result);

                return result;
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
