/*
 * Plain data holder for one log record: time, logger name, event id, level, message and scope,
 * with an exception split into type name, message and detail text. Every property is settable and
 * none is validated.
 */
using System;
using Obmevia.Common;
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
    public class LogEntry
    {
        public DateTime LogTime { get; set; }
        
        public string LoggerName { get; set; }

        public int EventId { get; set; }
        
        public LogLevel Level { get; set; }

        public string Message { get; set; }

        public string Scope { get; set; }

        public string ExceptionType { get; set; }

        public string ExceptionMessage { get; set; }

        public string ExceptionDetails { get; set; }
    }
}
