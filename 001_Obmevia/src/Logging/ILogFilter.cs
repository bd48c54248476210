/*
 * Filter contract: a cheap check by level, then a match against a full log entry's logger name,
 * level, event, state and exception.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
	public interface ILogFilter
	{
		bool IsEnabled(LogLevel logLevel);
		bool IsMatch<TState>(string loggerName, LogLevel level, EventId eventId, TState state, Exception exception);
	}
}
