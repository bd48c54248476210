/*
 * Two static helpers for discarding results. Ignore takes any value and does nothing with it.
 * FireAndForget attaches a fault-only continuation to a running task, so its exception is observed
 * and, when a logger is given, logged with the caller's file, line and member.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Obmevia
{
    public static class Compiler
    {
        /// <summary>
        /// 丢弃一个对象。一般用于忽略意料之外的方法返回值。
        /// </summary>
        /// <param name="o"></param>
        /// <typeparam name="T"></typeparam>
        public static void Ignore<T>(T o)
        {
        }

        /// <summary>
        /// 正在运行的task：不关心执行结果，fire了就不管，但是至少需要感知到exception发生。
        /// </summary>
        /// <param name="task">正在运行的Task</param>
        /// <param name="exceptionLogger"></param>
        /// <param name="exceptionLogLevel"></param>
        /// <param name="exceptionLogEventId"></param>
        /// <param name="filePath"></param>
        /// <param name="lineNo"></param>
        /// <param name="callerMember"></param>
        public static void FireAndForget(this Task task,
            ILogger exceptionLogger = null,
            LogLevel exceptionLogLevel = LogLevel.Warning,
            EventId exceptionLogEventId = default(EventId),
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNo = 0,
            [CallerMemberName] string callerMember = null)
        {
            // OnlyOnFaulted runs the continuation only when the task ends with an exception;
            // success and cancellation skip it. The continuation task itself is dropped.
            task.ContinueWith(t =>
            {
                // Reading t.Exception marks the fault as observed even when no logger is given.
                // Flatten unwraps nested AggregateExceptions, and InnerException then picks the
                // first inner one.
                var exception = t.Exception.Flatten().InnerException;
                exceptionLogger?.Log(exceptionLogLevel, exceptionLogEventId, exception,
                    "Exception in Fire and Forget Task, Source File: {filePath}, Line No: {lineNo}, Member: {callerMember}",
                    filePath, lineNo,
                    callerMember);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
