/*
 * Base for a background job where callers enqueue items and each receive a task that completes
 * with that item's result. Enqueue puts entries into a locked deque and signals a semaphore; Run
 * waits for that signal and keeps calling the subclass's Process while entries remain. The Take
 * and Remove helpers are the only ways entries leave the deque, all under the same lock. An
 * optional timeout completes an entry with TimeoutResult only if it is still pending, so an entry
 * is finished either by its timeout or by whatever took it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obmevia.Collections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmevia.Jobs
{
    public abstract class LinearJobBase<TItem, TResult> : Job
    {
        /// <summary>
        /// Initial count 0 and maximum 1 make this a wake-up flag: any number of enqueues before
        /// Run wakes collapse into one signal.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
        private readonly Deque<LinearJobEntry> _pending = new Deque<LinearJobEntry>();

        protected LinearJobBase(IServiceProvider serviceProvider) : base(serviceProvider) { }

        protected abstract Task Process(IServiceProvider serviceProvider);

        public Task<TResult> Enqueue(TItem item)
        {
            return Enqueue(item, Timeout.InfiniteTimeSpan);
        }

        public Task<TResult[]> Enqueue(IEnumerable<TItem> items)
        {
            return Enqueue(items, Timeout.InfiniteTimeSpan);
        }

        public virtual Task<TResult> Enqueue(TItem item, TimeSpan timeout)
        {
            // The returned task completes only when something sets entry.Tcs; on success that is
            // left to code outside this method.
            var entry = new LinearJobEntry(item);
            AddEntry(entry);
            if (timeout != Timeout.InfiniteTimeSpan)
            {
                // The delayed callback completes the entry only if it is still in the deque, so an
                // entry already taken keeps whatever result its taker sets.
                SetTimeout(() =>
                {
                    if (RemoveEntry(entry))
                        entry.Tcs.TrySetResult(TimeoutResult());
                }, timeout).FireAndForget(null, LogLevel.Warning);
            }

            // The signal comes after the entry is added, so the woken loop finds it.
            ReleaseSemaphore();
            return entry.Tcs.Task;
        }

        public virtual Task<TResult[]> Enqueue(IEnumerable<TItem> items, TimeSpan timeout)
        {
            var entries = items.Select(x => new LinearJobEntry(x)).ToList();
            // An empty sequence finishes at once with an empty array and never touches the deque
            // or the semaphore.
            if (entries.Count == 0)
                return Task.FromResult(new TResult[] { });

            AddEntries(entries);
            if (timeout != Timeout.InfiniteTimeSpan)
            {
                SetTimeout(() =>
                {
                    // Only entries of this batch that are still pending time out; for example,
                    // with three enqueued and one already taken, two complete with TimeoutResult
                    // and the batch task still waits for the third.
                    var removed = RemoveEntries(entries);
                    removed.ForEach(x => x.Tcs.SetResult(TimeoutResult()));
                }, timeout).FireAndForget(null, LogLevel.Warning);
            }

            ReleaseSemaphore();
            return Task.WhenAll(entries.Select(x => x.Tcs.Task));
        }

        protected virtual TResult TimeoutResult()
        {
            // The default for TResult, for example null for reference types or 0 for int.
            return default(TResult);
        }

        protected bool ReleaseSemaphore()
        {
            // Returns false when a signal is already pending; the catch covers a release racing
            // another caller between the check and Release.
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

        protected async Task SetTimeout(Action action, TimeSpan delay)
        {
            await Task.Delay(delay).ConfigureAwait(false);
            action.Invoke();
        }

        protected void AddEntry(LinearJobEntry entry)
        {
            lock(_pending)
                _pending.Add(entry);
        }

        protected void AddEntries(IEnumerable<LinearJobEntry> entries)
        {
            lock (_pending)
                _pending.AddRange(entries);
        }

        protected bool RemoveEntry(LinearJobEntry entry)
        {
            lock (_pending)
                return _pending.Remove(entry);
        }

        protected LinearJobEntry[] RemoveEntries(IEnumerable<LinearJobEntry> entries)
        {
            lock (_pending)
                return _pending.RemoveWhere(entries.Contains);
        }

        protected IEnumerable<LinearJobEntry> TakeAllEntries(Predicate<LinearJobEntry> predicate)
        {
            lock (_pending)
            {
                var taken = _pending.Where(x => predicate(x)).ToList();
                if (taken.Count > 0)
                {
                    taken.ForEach(x => _pending.Remove(x));
                }
                return taken;
            }
        }

        protected IEnumerable<LinearJobEntry> TakeAllEntries()
        {
            lock (_pending)
            {
                var taken = _pending.ToList();
                _pending.Clear();
                return taken;
            }
        }

        protected bool HasEntries()
        {
            lock (_pending)
                return _pending.Count > 0;
        }

        protected LinearJobEntry TakeFirstEntry()
        {
            lock (_pending)
            {
                // An empty deque gives null rather than an exception.
                if (_pending.Count == 0)
                    return null;

                var entry = _pending[0];
                _pending.RemoveAt(0);

                return entry;
            }
        }

        protected sealed override async Task Run(IServiceProvider serviceProvider, CancellationToken stoppingToken)
        {
            // Cancelling releases the semaphore so a wait in progress ends and the loop sees the
            // token.
            stoppingToken.Register(() => ReleaseSemaphore());
            while (!stoppingToken.IsCancellationRequested)
            {
                await _semaphore.WaitAsync().ConfigureAwait(false);

                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // Process runs again while entries remain, so entries that arrive during a
                        // call are handled without a fresh signal.
                        await Process(serviceProvider).ConfigureAwait(false);
                        if (!HasEntries())
                            break;
                    }
                    catch (Exception ex)
                    {
                        // When OnException returns false the exception escapes and ends Run; when
                        // it returns true the inner loop calls Process again straight away.
                        if (!OnException(ex, serviceProvider))
                            throw;
                    }
                }
            }
        }

        protected class LinearJobEntry
        {
            public LinearJobEntry(TItem item)
            {
                Item = item;
                Tcs = new TaskCompletionSource<TResult>();
            }

            public TItem Item { get; }
            public TaskCompletionSource<TResult> Tcs { get; }
        }
    }
}
