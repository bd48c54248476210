/*
 * Collects the job types a caller wants hosted and registers them for dependency injection. AddJob
 * and AddAssembly accept only concrete, non-generic subclasses of Job and skip types already
 * added. The Remove methods drop entries before registration. Configure registers each type as a
 * singleton, plus an IHostedService that resolves that same singleton, so the host starts and
 * stops the instance other code receives.
 */
using Obmevia.Collections;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obmevia.Jobs
{
    public class JobOptions
    {
        /// <summary>
        /// Keeps insertion order, and each type appears at most once because AddJob checks before
        /// adding.
        /// </summary>
        private List<JobDescriptor> _descriptors = new List<JobDescriptor>();

        [PublicAPI]
        public JobOptions AddJob(Type type)
        {
            // Throws for abstract, generic or non-Job types, whereas AddAssembly filters such
            // types out.
            if (!IsValidJobType(type))
            {
                throw new ArgumentException("Type " + type.Name + " is invalid.", nameof(type));
            }

            if (_descriptors.All(x => x.Type != type))
            {
                _descriptors.Add(new JobDescriptor(type));
            }

            return this;
        }

        [PublicAPI]
        public JobOptions AddJob<TJob>() where TJob : Job
        {
            return AddJob(typeof(TJob));
        }

        /// <summary>
        /// Add Jobs defined in an assembly.
        /// </summary>
        /// <param name="assembly">The assembly to scan.</param>
        /// <param name="predicate">A predicate to determine if a type should be included</param>
        /// <returns></returns>
        [PublicAPI]
        public JobOptions AddAssembly(Assembly assembly, Func<Type, bool> predicate = null)
        {
            // Invalid types are filtered out before AddJob, so AddJob never throws here; the
            // predicate only narrows the valid set.
            assembly.DefinedTypes
                    .Where(IsValidJobType)
                    .Where(x => predicate == null || predicate(x))
                    .ForEach(t => AddJob(t));

            return this;
        }

        [PublicAPI]
        public JobOptions RemoveJob<TJob>()
        {
            _descriptors.RemoveAll(x => x.Type == typeof(TJob));

            return this;
        }

        [PublicAPI]
        public JobOptions RemoveJobs(Func<Type, bool> predicate)
        {
            _descriptors.RemoveAll(x => predicate(x.Type));
            return this;
        }

        private static bool IsValidJobType(Type type)
        {
            return typeof(Job).IsAssignableFrom(type) && !type.IsAbstract && !type.IsGenericType;
        }

        internal void Configure(IServiceCollection services)
        {
            foreach (var descriptor in _descriptors)
            {
                // Each descriptor is registered under the JobDescriptor service type, so resolving
                // all JobDescriptor services lists every configured job.
                services.AddSingleton(descriptor);
                services.AddSingleton(descriptor.Type);
                services.AddSingleton(typeof(IHostedService), p => p.GetRequiredService(descriptor.Type));
            }
        }
    }
}
