/*
 * Wraps an ILoggerFactory so every logger created through it has the component name appended to
 * its category, which lets one component's loggers be told apart.
 */
using Microsoft.Extensions.Logging;

namespace Obmevia.Logging
{
    public class ComponentLoggerFactory : IComponentLoggerFactory
    {
        private readonly ILoggerFactory _factory;
        private readonly string _componentName;
        private readonly string _suffix;

        public string ComponentName => _componentName;

        public ComponentLoggerFactory(ILoggerFactory factory, string componentName)
        {
            _factory = factory;
            _componentName = componentName;
            // With component Orders, category Api becomes Api.Orders; a null or empty name leaves
            // _suffix null, and concatenating null adds nothing to the category.
            _suffix = string.IsNullOrEmpty(componentName) ? null : "." + componentName;
        }

        public void AddProvider(ILoggerProvider provider)
        {
            _factory.AddProvider(provider);
        }

        public ILogger CreateLogger(string categoryName)
        {
            return _factory.CreateLogger(categoryName + _suffix);
        }

        /// <summary>
        /// Disposes the wrapped factory as well, which ends it for every other user of that
        /// factory.
        /// </summary>
        public void Dispose()
        {
            _factory.Dispose();
        }
    }
}
