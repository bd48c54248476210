/*
 * Runs the caller's callback, which may be null, on a fresh JobOptions, registers the collected
 * jobs with the container, then adds JobsManager as a singleton.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Obmevia.Jobs
{
    public static class IServiceCollectionExtensions
    {
        [PublicAPI]
        public static IServiceCollection ConfigureJobs(this IServiceCollection services, Action<JobOptions> options)
        {
            var o = new JobOptions();
            options?.Invoke(o);

            o.Configure(services);
            services.AddSingleton<JobsManager>();

            return services;
        }
    }
}
