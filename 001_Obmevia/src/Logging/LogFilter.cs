/*
 * Describes which log entries to select by level range, event id range, logger name prefix and
 * suffix, and whether an exception is present; its values are set through LogFilterBuilder, since
 * the setters are protected internal.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
    public abstract class LogFilter: ILogFilter
    {
        public LogLevel MinLevel { get; protected internal set; }

        public LogLevel MaxLevel { get; protected internal set; }

        public string LoggerPrefix { get; protected internal set; }

        public string LoggerSuffix { get; protected internal set; }

        public int MinEventId { get; protected internal set; }

        public int MaxEventId { get; protected internal set; }

        public bool? HasException { get; protected internal set; }

        /// <summary>
        /// Checks only the level range, inclusive at both ends, and none of the other criteria.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return MinLevel <= logLevel && logLevel <= MaxLevel;
        }
        
        /// <summary>
        /// All criteria must hold; ranges are inclusive and name tests ignore case. With levels
        /// Information to Error and HasException true, a Warning with an exception matches, while a
        /// Critical entry, or a Warning without an exception, does not. A null prefix, suffix or
        /// HasException skips that test.
        /// </summary>
        public virtual bool IsMatch<TState>(string loggerName, LogLevel level, EventId eventId, TState state, Exception exception)
        {
            if (MinLevel > level || level > MaxLevel)
                return false;

            if (MinEventId > eventId.Id || eventId.Id > MaxEventId)
                return false;

            if (LoggerPrefix != null && !loggerName.StartsWith(LoggerPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            if (LoggerSuffix != null && !loggerName.EndsWith(LoggerSuffix, StringComparison.OrdinalIgnoreCase))
                return false;

            if (HasException.HasValue)
            {
                return HasException.Value ? exception != null : exception == null;
            }

            return true;
        }
    }
}
