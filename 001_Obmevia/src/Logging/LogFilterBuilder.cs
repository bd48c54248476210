/*
 * Fluent base for building LogFilter objects. Each derived builder names itself as TBuilder, so
 * every With method returns the derived type and calls can be chained. Build creates the concrete
 * filter through CreateFilter and then copies the collected settings into it with CopyFields.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
    public abstract class LogFilterBuilder<TFilter,TBuilder>: ILogFilterBuilder<TFilter>
        where TFilter : LogFilter
        where TBuilder : LogFilterBuilder<TFilter,TBuilder>
    {
        string _loggerNamePrefix;
        string _loggerNameSuffix;
        /// <summary>
        /// Defaults span Trace through None and every int event id, with no name or exception test,
        /// so a builder with no With calls yields a filter that matches every entry.
        /// </summary>
        LogLevel _minLevel=LogLevel.Trace;
        LogLevel _maxLevel = LogLevel.None;
        int _minEventId=Int32.MinValue;
        int _maxEventId=Int32.MaxValue;
        bool? _hasException;

        protected LogFilterBuilder()
        {
        }

        /// <summary>
        /// Replaces both parts at once; leaving out suffix clears any suffix set earlier.
        /// </summary>
        public TBuilder WithLoggerName(string prefix, string suffix = null)
        {
            _loggerNamePrefix = prefix;
            _loggerNameSuffix = suffix;
            // The cast throws InvalidCastException if a subclass passes some type other than
            // itself as TBuilder.
            return (TBuilder)this;
        }

        public TBuilder WithLogLevel(LogLevel level)
        {
            _minLevel = level;
            _maxLevel = level;
            return (TBuilder) this;
        }

        /// <summary>
        /// Values are stored as given, and each call replaces the earlier range; if minLevel is
        /// above maxLevel, the built filter matches nothing.
        /// </summary>
        public TBuilder WithLogLevels(LogLevel minLevel, LogLevel maxLevel)
        {
            _minLevel = minLevel;
            _maxLevel = maxLevel;
            return (TBuilder)this;
        }

        public TBuilder WithEventId(int eventId)
        {
            _minEventId = eventId;
            _maxEventId = eventId;
            return (TBuilder)this;
        }

        /// <summary>
        /// As with levels, each call replaces the earlier range, and a range whose min exceeds max
        /// matches no event.
        /// </summary>
        public TBuilder WithEventIds(int minEventId, int maxEventId)
        {
            _minEventId = minEventId;
            _maxEventId = maxEventId;
            return (TBuilder)this;
        }

        /// <summary>
        /// WithException and WithoutException overwrite each other, so the last call decides;
        /// neither one restores the null setting that accepts both.
        /// </summary>
        public TBuilder WithException()
        {
            _hasException = true;
            return (TBuilder)this;
        }

        public TBuilder WithoutException()
        {
            _hasException = false;
            return (TBuilder)this;
        }

        protected abstract TFilter CreateFilter();

        /// <summary>
        /// Derived builders can override this to copy extra fields; an override that skips the base
        /// call leaves these filter properties at their defaults.
        /// </summary>
        protected virtual void CopyFields(TFilter target)
        {
            target.LoggerPrefix = _loggerNamePrefix;
            target.LoggerSuffix = _loggerNameSuffix;
            target.MinLevel = _minLevel;
            target.MaxLevel = _maxLevel;
            target.MinEventId = _minEventId;
            target.MaxEventId = _maxEventId;
            target.HasException = _hasException;
        }

        /// <summary>
        /// Explicit implementation, so Build is reachable only through
        /// ILogFilterBuilder&lt;TFilter&gt;. Each call makes a new filter from the current
        /// settings, so later With calls do not change filters already built.
        /// </summary>
        TFilter ILogFilterBuilder<TFilter>.Build()
        {
            var filter = CreateFilter();
            CopyFields(filter);
            return filter;
        }
    }
}
