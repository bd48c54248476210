/*
 * Registers a FileLoggerProvider for filePath as a singleton ILoggerProvider and returns the
 * builder for chaining. Each call adds another registration, so calling it twice writes every
 * entry through two providers.
 */
using Microsoft.Extensions.Logging;
using Obmevia.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Obmevia.Logging
{
    public static class ILoggingBuilderExtensions
    {
        public static ILoggingBuilder AddFile(this ILoggingBuilder loggingBuilder, string filePath, string fileNameTimeFormat = null)
        {
            loggingBuilder.Services.AddSingleton<ILoggerProvider, FileLoggerProvider>(_=>new FileLoggerProvider(filePath,fileNameTimeFormat));
            return loggingBuilder;
        }
    }
}
