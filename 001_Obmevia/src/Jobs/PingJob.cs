/*
 * Runs the subclass's Execute once per wake-up, where a wake-up is a Ping or MaxIdleTime passing
 * without one. Each run gets its own service scope, disposed afterwards, and Executing is true
 * only while Execute is running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmevia.Jobs
{
    public abstract class PingJob : Job
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);

        protected PingJob(IServiceProvider serviceProvider) : base(serviceProvider) { }

        public bool Executing { get; private set; }

        public abstract TimeSpan MaxIdleTime { get; }

        public bool Ping()
        {
            // Several pings before the job wakes count as one; only the call that actually set the
            // signal returns true.
            if (_semaphore.CurrentCount > 0)
                return false;

            try
            {
                _semaphore.Release();
                return true;
            }
            catch (SemaphoreFullException)
            {
                return false;
            }
        }

        protected abstract Task Execute(IServiceProvider serviceProvider);

        protected override async Task Run(IServiceProvider serviceProvider, CancellationToken stoppingToken)
        {
            // The ping on cancellation ends a wait in progress so the loop can exit promptly.
            stoppingToken.Register(() => Ping());
            while (!stoppingToken.IsCancellationRequested)
            {
                var max = MaxIdleTime;
                // Negative values other than infinite become 100 ms, so the job then runs about
                // every 100 ms; infinite waits for pings alone.
                if (max < TimeSpan.Zero && max != Timeout.InfiniteTimeSpan)
                    max = TimeSpan.FromMilliseconds(100);
                // The wait's result is ignored: Execute runs whether a ping or the timeout ended
                // the wait.
                await _semaphore.WaitAsync(max).ConfigureAwait(false);
                if (stoppingToken.IsCancellationRequested)
                    break;
                var scope = serviceProvider.CreateScope();
                try
                {
                    Executing = true;
                    _logger.LogTrace((int) EventIds.Executing, "Executing");
                    await Execute(scope.ServiceProvider).ConfigureAwait(false);
                    _logger.LogTrace((int) EventIds.Executed, "Executed");
                }
                catch (Exception ex)
                {
                    // Returning false from OnException lets the exception end Run; otherwise the
                    // loop goes back to waiting.
                    if (!OnException(ex, scope.ServiceProvider))
                        throw;
                }
                finally
                {
                    Executing = false;
                    scope.Dispose();
                }
            }
        }
    }
}
