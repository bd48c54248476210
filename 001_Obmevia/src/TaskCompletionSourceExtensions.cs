/*
 * Copies the final state of a finished task into a TaskCompletionSource. The state can be a
 * result, exceptions or cancellation. The Set forms throw if the source is already completed,
 * while the Try forms return false instead.
 */
using System;
using System.Threading.Tasks;

namespace Obmevia
{
    public static class TaskCompletionSourceExtensions
    {
        public static void SetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task task)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    // A plain Task carries no value, so default is used; e.g. a non-generic task
                    // copied into a TaskCompletionSource<object> yields null.
                    resultSetter.SetResult(task is Task<TResult> taskWithResult ? taskWithResult.Result : default(TResult));
                    break;
                case TaskStatus.Faulted:
                    // Passing InnerExceptions keeps the original exceptions as they are instead of
                    // nesting one AggregateException inside another.
                    resultSetter.SetException(task.Exception.InnerExceptions);
                    break;
                case TaskStatus.Canceled:
                    resultSetter.SetCanceled();
                    break;
                default:
                    // Callers must wait for completion first; a task that is still running is
                    // rejected.
                    throw new InvalidOperationException("The task was not completed.");
            }
        }

        public static void SetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task<TResult> task)
        {
            // The cast selects the Task overload; without it this method would call itself.
            resultSetter.SetFromTask((Task)task);
        }

        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task task)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    return resultSetter.TrySetResult(task is Task<TResult> taskWithResult ? taskWithResult.Result : default(TResult));
                case TaskStatus.Faulted:
                    return resultSetter.TrySetException(task.Exception.InnerExceptions);
                case TaskStatus.Canceled:
                    return resultSetter.TrySetCanceled();
                default:
                    throw new InvalidOperationException("The task was not completed.");
            }
        }

        public static bool TrySetFromTask<TResult>(this TaskCompletionSource<TResult> resultSetter, Task<TResult> task)
        {
            return resultSetter.TrySetFromTask((Task)task);
        }
    }
}
