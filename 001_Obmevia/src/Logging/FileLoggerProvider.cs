/*
 * Writes log entries as tab-separated lines appended to a file, optionally starting a new file for
 * each time period by adding a formatted timestamp to the file name. The provider holds the path,
 * the name format and the minimum level. Each logger it creates reads these on every Log call and
 * keeps its own scope stack. While appending, each logger locks on the shared provider, so loggers
 * of one provider write one entry at a time.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Obmevia.Common;
using Obmevia.Text;

namespace Obmevia.Logging
{
    public class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _filePath;
        private readonly string _fileNameTimeFormat;

        public FileLoggerProvider(string filePath,string fileNameTimeFormat)
        {
            _filePath = filePath;
            _fileNameTimeFormat = fileNameTimeFormat;
        }

        /// <summary>
        /// AddFile never sets this, so it keeps the default LogLevel.Trace and every level passes
        /// IsEnabled.
        /// </summary>
        public LogLevel MinLogLevel { get; set; }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(this, categoryName);
        }

        /// <summary>
        /// Nothing to release here, since each write opens and closes the file itself.
        /// </summary>
        public void Dispose()
        {
        }

        private class FileLogger: ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _name;
            /// <summary>
            /// Scopes are kept per logger, so a scope begun on one logger does not appear in
            /// another logger's lines.
            /// </summary>
            private readonly IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();

            public FileLogger(FileLoggerProvider provider, string name)
            {
                _provider = provider;
                _name = name;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                return _scopeProvider.Push(state);
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel >= _provider.MinLogLevel;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                var logTime = DateTime.Now;
                string filePath = _provider._filePath;
                // With format yyyyMMdd, app.log in logs becomes app plus the eight-digit local
                // date plus .log. The name is recomputed for every entry, so each new period
                // starts a new file.
                if (_provider._fileNameTimeFormat.NotNullNorEmpty())
                {
                    string timeSuffix = logTime.ToString(_provider._fileNameTimeFormat);
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath) + timeSuffix;

                    string ext = Path.GetExtension(filePath);
                    filePath = Path.Combine(Path.GetDirectoryName(filePath), fileNameWithoutExtension + ext);
                }
                
                string scope = "";
                // Each active scope is written followed by '|'; with no scopes this field is
                // empty.
                _scopeProvider.ForEachScope((s, _) => scope += s + "|", (object)null);

                string message = formatter(state, exception);
                string logText = $"[{logLevel:g}]\t{logTime:yyyy-MM-dd HH:mm:ss.ffffff}\t{_name}\t{eventId.Id}\t{message}\t{scope}{Environment.NewLine}";
                // An exception adds a second line holding its full type name and the
                // ToDetailedString text.
                if (exception != null)
                    logText += $"{exception.GetType().FullName}\t{exception.ToDetailedString()}" + Environment.NewLine;

                // File.AppendAllText creates the file if it is missing and opens and closes it for
                // each entry; the lock covers only loggers of this provider.
                lock (_provider)
                    File.AppendAllText(filePath, logText, Encoding.UTF8);
            }
        }
    }
}
