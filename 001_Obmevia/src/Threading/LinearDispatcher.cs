/*
 * Routes each delegate to an invoker chosen by a group key, creating invokers on demand and
 * disposing one once no call for its group is in progress. Calls with equal keys share one
 * invoker, and a null key uses a single static invoker that every dispatcher shares and none
 * disposes. The public overloads only adapt delegates and timeouts to InvokeCore; those without a
 * timeout pass an infinite one and unwrap the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Threading
{
    /// <summary>
    /// 任务调度，性能取决于底层的<see cref="LinearInvoker"/>。<br />
    /// <see cref="LinearDispatcher"/>只用于动态生成<see cref="LinearInvoker"/>。<br />
    /// </summary>
    public class LinearDispatcher
    {
        /// <summary>
        /// Maps group keys, compared by default equality, to live invokers; every access locks on
        /// the dictionary itself, including the reference counting.
        /// </summary>
        private Dictionary<object, LinearInvoker> _groups = new Dictionary<object, LinearInvoker>();

        /// <summary>
        /// 调度一个等待操作。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="action">等待操作委托。</param>        
        public Task Invoke(object groupIdentity, Action action)
        {
            // The Task<bool> from the timeout overload is returned as a plain Task, so its flag is
            // dropped.
            return Invoke(groupIdentity, action, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// 调度一个等待操作，返回一个标识操作是否完成的<see cref="Task{Boolean}"/>。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="action">等待操作委托。</param>
        /// <param name="timeout">等待超时时间</param>
        public Task<bool> Invoke(object groupIdentity, Action action, TimeSpan timeout)
        {
            return InvokeCore(groupIdentity, i => i.Invoke(action, timeout));
        }

        /// <summary>
        /// 调度一个同步函数。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">同步函数委托。</param>
        public Task<T> Invoke<T>(object groupIdentity, Func<T> func)
        {
            // The continuation reads Result twice, first the task's and then the InvokeResult's;
            // if the inner task faulted or was cancelled, the read throws and the returned task
            // faults.
            return InvokeCore(groupIdentity, i => i.Invoke(func, Timeout.InfiniteTimeSpan)).ContinueWith(t => t.Result.Result);
        }

        /// <summary>
        /// 调度一个同步函数，返回一个标识了操作是否完成以及完成状态的<see cref="Task{InvokeResult{T}}"/>。
        /// </summary>
        /// <typeparam name="T">函数返回值的类型。</typeparam>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">同步函数委托。</param>
        /// <param name="timeout">等待超时时间</param>
        public Task<InvokeResult<T>> Invoke<T>(object groupIdentity, Func<T> func, TimeSpan timeout)
        {
            return InvokeCore(groupIdentity, i => i.Invoke(func, timeout));
        }

        /// <summary>
        /// 调度一个异步函数。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">异步函数委托。</param>
        public Task Invoke(object groupIdentity, Func<Task> func)
        {
            return Invoke(groupIdentity, func, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// 调度一个异步函数，返回一个标识任务是否完成的<see cref="Task{Boolean}"/>。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">异步函数委托。</param>
        /// <param name="timeout">等待超时时间</param>
        public Task<bool> Invoke(object groupIdentity, Func<Task> func, TimeSpan timeout)
        {
            return InvokeCore(groupIdentity, i => i.Invoke(func, timeout));
        }

        /// <summary>
        /// 调度一个异步函数。
        /// </summary>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">异步函数委托。</param>
        public Task<T> Invoke<T>(object groupIdentity, Func<Task<T>> func)
        {
            return Invoke(groupIdentity, func, Timeout.InfiniteTimeSpan).ContinueWith(t => t.Result.Result);
        }

        /// <summary>
        /// 调度一个异步函数，返回一个标识了任务是否完成以及完成状态的<see cref="Task{InvokeResult{T}}"/>。
        /// </summary>
        /// <typeparam name="T">函数返回值的类型。</typeparam>
        /// <param name="groupIdentity">任务组标识。</param>
        /// <param name="func">异步函数委托。</param>
        /// <param name="timeout">等待超时时间</param>
        public Task<InvokeResult<T>> Invoke<T>(object groupIdentity, Func<Task<T>> func, TimeSpan timeout)
        {
            return InvokeCore(groupIdentity, i => i.Invoke(func, timeout));
        }

        /// <summary>
        /// Static, so it is shared across instances; it is never counted or disposed.
        /// </summary>
        private static readonly LinearInvoker _globalInvoker = new LinearInvoker();

        private async Task<T> InvokeCore<T>(object groupIdentity, Func<LinearInvoker, Task<T>> opeartion)
        {
            LinearInvoker invoker;
            if (groupIdentity == null)
            {
                invoker = _globalInvoker;
            }
            else
            {
                lock (_groups)
                {
                    // Get-or-create and the increment share one lock with the removal below, so a
                    // caller cannot receive an invoker that is being removed and disposed.
                    if (!_groups.TryGetValue(groupIdentity, out invoker))
                        _groups.Add(groupIdentity, invoker = new LinearInvoker());
                    Interlocked.Increment(ref invoker.References);
                }
            }

            try
            {
                // The finally runs after the operation's task completes, whether the task
                // succeeded or threw.
                return await opeartion(invoker).ConfigureAwait(false);
            }
            finally
            {
                // Only keyed invokers are counted, so the global one is skipped.
                if (groupIdentity != null)
                {
                    lock (_groups)
                    {
                        // The last caller for a group removes and disposes its invoker. E.g. two
                        // overlapping calls count 1 and 2, then 1 and 0, and the second call to
                        // finish cleans up; a later call creates a fresh invoker.
                        if (Interlocked.Decrement(ref invoker.References) <= 0)
                        {
                            _groups.Remove(groupIdentity);
                            invoker.Dispose();
                        }
                    }
                }
            }
        }
    }
}
