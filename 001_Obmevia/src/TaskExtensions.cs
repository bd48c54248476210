/*
 * Adds timeouts that stop waiting for a task without stopping the task itself. A covariant cast
 * changes a task's result type. Adapters expose a task with a callback and a state object for the
 * Begin/End asynchronous pattern.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia
{
    /// <summary>
    /// 任务支持操作
    /// </summary>
    public static class TaskExtensions
    {
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            // Converts to whole milliseconds, so fractions are truncated (1.9 ms becomes 1), and
            // Timeout.InfiniteTimeSpan gives -1, which the int overload treats as no timeout.
            var milliSeconds = timeout.TotalMilliseconds;
            if (milliSeconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            await task.TimeoutAfter((int)milliSeconds).ConfigureAwait(false);
        }

        public static async Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            // A finished task or an infinite timeout just awaits the task, so its result or
            // exception surfaces directly.
            if (task.IsCompleted || millisecondsTimeout == Timeout.Infinite)
            {
                await task.ConfigureAwait(false);
                return;
            }
            // Zero means no waiting at all, so a task that has not finished times out at once.
            if (millisecondsTimeout == 0)
            {
                throw new TimeoutException();
            }
            // WhenAny does not throw for the task, so the winner is compared by reference, and
            // awaiting the task then rethrows its fault or cancellation. On timeout nothing
            // cancels the task; it keeps running.
            var result = await Task.WhenAny(task, Task.Delay(millisecondsTimeout)).ConfigureAwait(false);
            if (ReferenceEquals(task, result))
                await task.ConfigureAwait(false);
            else
                throw new TimeoutException();
        }

        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            var milliSeconds = timeout.TotalMilliseconds;
            if (milliSeconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            return await task.TimeoutAfter((int)milliSeconds).ConfigureAwait(false);
        }


        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            if (task.IsCompleted || millisecondsTimeout == Timeout.Infinite)
            {
                return await task.ConfigureAwait(false);
            }
            if (millisecondsTimeout == 0)
            {
                throw new TimeoutException();
            }

            var result = await Task.WhenAny(task, Task.Delay(millisecondsTimeout)).ConfigureAwait(false);
            if (ReferenceEquals(task, result))
                return await task.ConfigureAwait(false);
            else
                throw new TimeoutException();

        }

        /// <summary>
        /// 某些情况下兼变Task&lt;object&gt;到Task&lt;SpecialType&gt;必须，但不能在async函数中直接强制类型转换，请使用本方法进行转换
        /// </summary>
        public static async Task<U> UpCast<T, U>(this Task<T> task) where T:U
        {
            // Awaiting gives a T, which converts implicitly to U through the T : U constraint;
            // faults and cancellation pass through the await.
            return await task.ConfigureAwait(false);
        }

        public static Task ToAsync(this Task task, AsyncCallback callback, object state)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // The state becomes the returned task's AsyncState. The continuation runs only after
            // the task finishes, so SetFromTask never reaches its not-completed branch, and the
            // callback receives an already completed task.
            var tcs = new TaskCompletionSource<object>(state);
            task.ContinueWith(_ =>
            {
                tcs.SetFromTask(task);
                callback?.Invoke(tcs.Task);
            });
            return tcs.Task;
        }

        public static Task<TResult> ToAsync<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            var tcs = new TaskCompletionSource<TResult>(state);
            task.ContinueWith(_ =>
            {
                tcs.SetFromTask(task);
                callback?.Invoke(tcs.Task);
            });
            return tcs.Task;
        }
    }
}
