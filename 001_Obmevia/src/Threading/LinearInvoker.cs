/*
 * Runs work one piece at a time through a single semaphore slot. Every Invoke overload wraps its
 * work into a task-returning function and passes it to the generic Func<Task<T>> overload, which
 * waits up to timeout for the slot, runs the work, then frees the slot. The timeout bounds only
 * the wait, not how long the work runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Threading
{
    /// <summary>
    /// 线性调用器，按调用顺序逐个执行操作，同一时间只执行一个。
    /// </summary>
    public sealed class LinearInvoker : IDisposable
    {
        /// <summary>
        /// Initial and maximum count are both 1, so at most one piece of work holds the slot.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 引用计数，由<see cref="LinearDispatcher"/>维护。
        /// </summary>
        internal int References;

        /// <summary>
        /// 调用一个等待操作，返回操作是否执行完成；在<paramref name="timeout"/>内等不到执行时返回false。
        /// </summary>
        public async Task<bool> Invoke(Action action, TimeSpan timeout)
        {
            // The returned value is discarded; only whether the work ran is kept.
            return (await Invoke(() => { action(); return Tasks.True; }, timeout).ConfigureAwait(false)).IsCompleted;
        }

        /// <summary>
        /// 调用一个同步函数，<paramref name="timeout"/>为等待执行的超时时间。
        /// </summary>
        public Task<InvokeResult<T>> Invoke<T>(Func<T> func, TimeSpan timeout)
        {
            // func runs inside the slot, because the lambda is only called after the wait
            // succeeds.
            return Invoke(() => Task.FromResult(func()), timeout);
        }

        /// <summary>
        /// 调用一个异步函数，返回任务是否执行完成；在<paramref name="timeout"/>内等不到执行时返回false。
        /// </summary>
        public async Task<bool> Invoke(Func<Task> func, TimeSpan timeout)
        {
            return (await Invoke(async () => { await func().ConfigureAwait(false); return true; }, timeout).ConfigureAwait(false)).IsCompleted;
        }

        /// <summary>
        /// 调用一个异步函数，<paramref name="timeout"/>为等待执行的超时时间。
        /// </summary>
        public async Task<InvokeResult<T>> Invoke<T>(Func<Task<T>> func, TimeSpan timeout)
        {
            // On timeout the default result has IsCompleted false and a default Result, and the
            // work is never started.
            if (!await _semaphore.WaitAsync(timeout).ConfigureAwait(false))
                return default(InvokeResult<T>);

            try
            {
                return new InvokeResult<T>(await func().ConfigureAwait(false));
            }
            finally
            {
                // Released in finally so a throwing func still frees the slot for later callers;
                // the exception reaches the caller.
                _semaphore.Release();
            }
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
