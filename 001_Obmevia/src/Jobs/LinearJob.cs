/*
 * Two sealed Process overrides drain entries taken from LinearJobBase; each entry pairs an item
 * with a completion source that its waiter awaits. LinearJob takes one entry, runs the per-item
 * Process in a fresh service scope and completes that entry. It then gives the same result to
 * other waiting entries whose item is equal. BatchLinearJob takes all waiting entries, processes
 * their items in one call and completes entry i with result i.
 */
using Obmevia.Collections;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obmevia.Jobs
{
    public abstract class LinearJob<TItem, TResult> : LinearJobBase<TItem, TResult>
    {
        protected LinearJob(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        protected abstract Task<TResult> Process(TItem item, IServiceProvider serviceProvider);

        protected sealed override async Task Process(IServiceProvider serviceProvider)
        {
            // A null entry means nothing is waiting, so the call does nothing.
            var entry = TakeFirstEntry();

            if (entry == null)
            {
                return;
            }

            TResult result;

            using (var scope = serviceProvider.CreateScope())
            {
                try
                {
                    _logger.LogTrace((int) EventIds.Processing, "Processing");
                    result = await Process(entry.Item, scope.ServiceProvider).ConfigureAwait(false);
                    _logger.LogTrace((int) EventIds.Processed, "Processed");
                }
                catch (Exception e)
                {
                    // Only this entry is faulted: OnException is not consulted, and entries with
                    // an equal item are not taken.
                    entry.Tcs.TrySetException(e);

                    return;
                }
            }

            entry.Tcs.TrySetResult(result);

            //process the duplicate entries
            var duplicates = TakeAllEntries(x => Equals(x.Item, entry.Item)).AsList();

            // Equality uses object.Equals, so null items match each other. For example, with A, B,
            // A waiting, A is processed once, both A waiters get its result, and B is not taken.
            if (duplicates.Count > 0)
            {
                duplicates.ForEach(x => x.Tcs.TrySetResult(result));
            }
        }
    }

    public abstract class BatchLinearJob<TItem, TResult> : LinearJobBase<TItem, TResult>
    {
        protected BatchLinearJob(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        protected abstract Task<TResult[]> Process(TItem[] items, IServiceProvider serviceProvider);

        [CanBeNull]
        protected virtual TResult ExceptionResult()
        {
            return default;
        }

        protected sealed override async Task Process(IServiceProvider serviceProvider)
        {
            var entries = TakeAllEntries().AsList();

            if (entries.Count == 0)
            {
                return;
            }

            var items = entries.Select(x => x.Item).ToArray();

            TResult[] result;

            using (var scope = serviceProvider.CreateScope())
            {
                try
                {
                    _logger.LogTrace((int) EventIds.Processing, "Processing {count} items", items.Length);
                    result = await Process(items, scope.ServiceProvider).ConfigureAwait(false);
                    _logger.LogTrace((int) EventIds.Processed, "Processed");
                }
                catch (Exception e)
                {
                    // If OnException returns false, every waiter is faulted and the exception is
                    // rethrown. If it returns true, which the base does after logging, every
                    // waiter gets ExceptionResult instead.
                    if (!OnException(e, scope.ServiceProvider))
                    {
                        entries.ForEach(x => x.Tcs.TrySetException(e));
                        throw;
                    }

                    entries.ForEach(x => x.Tcs.TrySetResult(ExceptionResult()));

                    return;
                }
            }

            // Process must return at least as many results as items, in the same order, because
            // result i completes entry i.
            for (var i = 0; i < items.Length; i++)
            {
                var entry = entries[i];

                entry.Tcs.TrySetResult(result[i]);
            }
        }
    }
}
