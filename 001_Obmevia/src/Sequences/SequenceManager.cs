/*
 * Caches one SequenceGenerator per name. It seeds each one from LoadSeed and saves each batch's
 * highest value through SaveSeed.
 */
using System.Collections.Generic;

namespace Obmevia.Sequences
{
    public abstract class SequenceManager : ISequenceManager
    {
        private readonly Dictionary<string, ISequenceGenerator> _generators = new Dictionary<string, ISequenceGenerator>();

        protected abstract int LoadSeed(string name);
        protected abstract void SaveSeed(string name, int value);

        public ISequenceGenerator Get(string name)
        {
            // LoadSeed runs inside the lock, so a slow load also delays Get for every other name.
            lock (_generators)
            {
                if (_generators.TryGetValue(name, out var generator))
                {
                    return generator;
                }

                var result = new SequenceGenerator(LoadSeed(name));
                // The handler captures name, so SaveSeed runs synchronously inside every Next call
                // on this generator.
                result.ValueGenerated += (s, e) => SaveSeed(name, e.MaxValue);

                _generators.Add(name, result);

                return result;
            }
        }
    }
}
