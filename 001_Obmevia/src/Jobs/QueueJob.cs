/*
 * Background job that collects items from any thread and hands them to the subclass in batches.
 * Enqueue adds under a lock and signals a semaphore; Run wakes, takes every queued item at once
 * and calls Process inside a new service scope, repeating until the queue is empty before it waits
 * again. Clear takes items through the same dequeue as Run, so items it returns are never
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmevia.Jobs
{
    public abstract class QueueJob<T> : Job
    {
        /// <summary>
        /// Count 0, maximum 1: a wake-up flag, so many enqueues before the job wakes give one
        /// signal.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
        private readonly List<T> _queue = new List<T>();

        protected QueueJob(IServiceProvider serviceProvider) : base(serviceProvider) { }

        public bool Processing { get; private set; }

        public bool QueueEmpty
        {
            get { lock(_queue) return _queue.Count == 0; }
        }

        public bool Enqueue(T item)
        {
            var count = 0;
            lock (_queue)
            {
                _queue.Add(item);
                count = _queue.Count;
            }

            _logger.LogTrace((int) EventIds.Enqueue, "Enqueueing 1 item, total {count} items", count);

            // True only when this call set the signal; false means a signal was already pending,
            // and the item is still picked up.
            return ReleaseSemaphore();
        }

        public bool Enqueue(IEnumerable<T> items)
        {
            var prevCount = 0;
            var count = 0;
            var enqueued = 0;
            lock (_queue)
            {
                prevCount = _queue.Count;
                _queue.AddRange(items);
                count = _queue.Count;
                // Counting inside the lock gives the number this call added even while other
                // threads enqueue; the semaphore is signalled even when that number is zero.
                enqueued = count - prevCount;
            }

            _logger.LogTrace((int) EventIds.EnqueueMany, "Enqueueing {enqueued} item, total {count} items", enqueued, count);

            return ReleaseSemaphore();
        }

        public T[] Clear()
        {
            var items = DequeueAll();

            _logger.LogTrace((int) EventIds.Clear, "Clearing queue, total {count} items", items.Length);

            return items;
        }

        private T[] DequeueAll()
        {
            lock (_queue)
            {
                // Snapshot and clear happen under one lock, so each item goes to exactly one
                // caller of DequeueAll.
                var items = _queue.ToArray();
                _queue.Clear();
                return items;
            }
        }

        private bool ReleaseSemaphore()
        {
            if (_semaphore.CurrentCount > 0)
                return false;

            try
            {
                _semaphore.Release();
                return true;
            }
            catch (SemaphoreFullException)
            {
                return false;
            }
        }

        protected abstract Task Process(T[] items, IServiceProvider serviceProvider);

        protected override async Task Run(IServiceProvider serviceProvider, CancellationToken stoppingToken)
        {
            stoppingToken.Register(() => ReleaseSemaphore());
            while (!stoppingToken.IsCancellationRequested)
            {
                await _semaphore.WaitAsync().ConfigureAwait(false);

                while (!stoppingToken.IsCancellationRequested)
                {
                    // Items enqueued during Process form the next batch; for example, 5 queued
                    // items give one batch of 5, and 2 arriving meanwhile give a batch of 2 on the
                    // next pass.
                    var items = DequeueAll();
                    if (items.Length == 0)
                        break;
                    var scope = serviceProvider.CreateScope();
                    try
                    {
                        Processing = true;
                        _logger.LogTrace((int) EventIds.Processing, "Processing {count} items", items.Length);
                        await Process(items, scope.ServiceProvider).ConfigureAwait(false);
                        _logger.LogTrace((int) EventIds.Processed, "Processed");
                    }
                    catch (Exception ex)
                    {
                        // If OnException returns false the exception ends Run; otherwise the
                        // failed batch, already dequeued, is not retried and the next batch is
                        // taken.
                        if (!OnException(ex, scope.ServiceProvider))
                            throw;
                    }
                    finally
                    {
                        // Processing is reset and the scope disposed even when Process throws.
                        Processing = false;
                        scope.Dispose();
                    }
                }
            }
        }
    }
}
