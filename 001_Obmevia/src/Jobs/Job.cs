using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obmevia.Jobs
{
    public abstract class Job : IHostedService, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;

        private ILogger _theLogger;

        protected ILogger _logger => _theLogger ??
                                     (_theLogger = _serviceProvider.GetRequiredService<ILoggerFactory>()
                                                                   .CreateLogger(GetType()));

        private readonly CancellationTokenSource _stoppingCts =
                new  CancellationTokenSource();

        private Task _executingTask;

        protected Job(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected abstract Task Run(IServiceProvider serviceProvider, CancellationToken stoppingToken);

        protected virtual bool OnException(Exception exception, IServiceProvider serviceProvider)
        {
            _logger.LogError(new EventId(3, nameof(OnException)), exception, "Exception running job");
            return true;
        }

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            // Store the task we're executing
            _executingTask = Run(_serviceProvider, _stoppingCts.Token);

            // If the task is completed then return it,
            // this will bubble cancellation and failure to the caller
            if (_executingTask.IsCompleted)
            {
                return _executingTask;
            }

            // Otherwise it's running
            return Task.CompletedTask;
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stop called without start
            if (_executingTask == null)
            {
                return;
            }

            try
            {
                // Signal cancellation to the executing method
                _stoppingCts.Cancel();
            }
            finally
            {
                // Wait until the task completes or the stop token triggers
                await Task.WhenAny(_executingTask, Task.Delay(-1, cancellationToken));
            }
        }

        public virtual void Dispose()
        {
            _stoppingCts.Cancel();
        }
    }
}
