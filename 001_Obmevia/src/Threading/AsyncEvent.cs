using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obmevia.Threading
{
    /// <summary>
    /// An event whose handlers return a task; firing it awaits them all with the stored sender.
    /// </summary>
    public class AsyncEvent<TSender, TArgs>
    {
        private readonly TSender _sender;
        private readonly bool _parallel;
        private readonly List<Func<TSender, TArgs, Task>> _handlers = new List<Func<TSender, TArgs, Task>>();

        /// <param name="sender">The sender handed to every handler.</param>
        /// <param name="parallel">True to start all handlers together, false to await each in the order added.</param>
        public AsyncEvent(TSender sender, bool parallel)
        {
            _sender = sender;
            _parallel = parallel;
        }

        public void Add(Func<TSender, TArgs, Task> handler)
        {
            lock (_handlers)
                _handlers.Add(handler);
        }

        public async Task Fire(TArgs args)
        {
            Func<TSender, TArgs, Task>[] handlers;
            lock (_handlers)
                handlers = _handlers.ToArray();

            if (_parallel)
            {
                await Task.WhenAll(handlers.Select(h => h(_sender, args))).ConfigureAwait(false);
                return;
            }

            foreach (var handler in handlers)
                await handler(_sender, args).ConfigureAwait(false);
        }
    }
}
