/*
 * Resolves background jobs from a dependency-injection container and forwards work to them. Every
 * registration is a JobDescriptor whose Type names a concrete job, and the instance is then
 * resolved by that type, so whether a call gets a shared or a new instance follows the container
 * registration. Type lookups go straight to the provider. Name lookups reread the descriptors on
 * each call and try ever looser match rules. Every enqueue overload first finds the job by type,
 * throws JobNotFoundException if it is absent, and then delegates.
 */
using Obmevia.Collections;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obmevia.Jobs
{
    public class JobsManager
    {
        private readonly IServiceProvider _serviceProvider;

        public JobsManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolves one job per descriptor, in descriptor order. A descriptor whose Type is not a
        /// Job makes the cast throw InvalidCastException, and no registrations yields an empty
        /// array.
        /// </summary>
        private Job[] GetAllJobs()
        {
            var descriptors = _serviceProvider.GetServices<JobDescriptor>().ToArray();

            if (descriptors == null || descriptors.Length == 0) return new Job[] { };

            var jobs = new Job[descriptors.Length];

            for (var i = 0; i < descriptors.Length; i++)
            {
                var descriptor = descriptors[i];
                jobs[i] = (Job)_serviceProvider.GetRequiredService(descriptor.Type);
            }

            return jobs;
        }

        public JobsManager PingAll()
        {
            // Only jobs deriving from PingJob are pinged, and the bool each Ping returns is
            // discarded. Returning this allows chained calls.
            GetAllJobs().OfType<PingJob>().ForEach(x => x.Ping());
            return this;
        }

        /// <summary>
        /// Resolves the concrete type directly rather than through descriptors, so it returns null
        /// when TJob is not registered as itself.
        /// </summary>
        public TJob Find<TJob>() where TJob : Job => _serviceProvider.GetService<TJob>();

        /// <summary>
        /// Six rules are tried in order: exact full name, then full name ignoring case, then short
        /// name, then short name ignoring case, then short-name prefix, then that prefix ignoring
        /// case. The first rule with exactly one match wins. Two matches throw at once rather than
        /// falling through, and null comes back only when nothing is registered. Example: "Mail"
        /// against A.MailJob and B.MailSender finds nothing until the prefix rule, which matches
        /// both and throws.
        /// </summary>
        public Job Find(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.Length == 0) throw new ArgumentException($"{nameof(name)} is required", nameof(name));

            var jobDescriptors = _serviceProvider.GetServices<JobDescriptor>().ToArray();

            if (jobDescriptors == null || jobDescriptors.Length == 0)
                return null;

            // Take(2) is enough to tell a single match from an ambiguous one without scanning
            // every descriptor.
            var jobs = jobDescriptors.Where(x => x.Type.FullName == name).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            jobs = jobDescriptors.Where(x => x.Type.FullName.Equals(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            // Type.Name has no namespace, so "MailJob" matches A.MailJob here.
            jobs = jobDescriptors.Where(x => x.Type.Name == name).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            jobs = jobDescriptors.Where(x => x.Type.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            // This StartsWith overload compares by current culture, while the next one compares
            // ordinally.
            jobs = jobDescriptors.Where(x => x.Type.Name.StartsWith(name)).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            jobs = jobDescriptors.Where(x => x.Type.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();

            if (jobs.Length > 1)
                throw new ArgumentException($"More than one job found", nameof(name));

            if (jobs.Length == 1)
                return (Job)_serviceProvider.GetRequiredService(jobs[0].Type);

            // Reached only when every rule found zero matches.
            throw new ArgumentException($"No job found.", nameof(name));
        }

        public bool Ping<TJob>() where TJob : PingJob
        {
            var job = Find<TJob>();
            if (job == null)
                throw new JobNotFoundException(typeof(TJob));

            // Returns the job's own Ping result.
            return job.Ping();
        }

        public bool Enqueue<TQueueJob, TItem>(TItem item) where TQueueJob : QueueJob<TItem>
        {
            var job = Find<TQueueJob>();
            if (job == null)
                throw new JobNotFoundException(typeof(TQueueJob));

            return job.Enqueue(item);
        }

        public bool Enqueue<TQueueJob, TItem>(IEnumerable<TItem> items) where TQueueJob : QueueJob<TItem>
        {
            var job = Find<TQueueJob>();
            if (job == null)
                throw new JobNotFoundException(typeof(TQueueJob));

            return job.Enqueue(items);
        }

        /// <summary>
        /// Without a timeout the wait is unbounded, via InfiniteTimeSpan.
        /// </summary>
        public Task<TResult> Enqueue<TLinearJob, TItem, TResult>(TItem item) where TLinearJob : LinearJob<TItem, TResult>
            => Enqueue<TLinearJob, TItem, TResult>(item, System.Threading.Timeout.InfiniteTimeSpan);

        public Task<TResult> Enqueue<TLinearJob, TItem, TResult>(TItem item, TimeSpan timeout) where TLinearJob : LinearJob<TItem, TResult>
        {
            var job = Find<TLinearJob>();
            if (job == null)
                throw new JobNotFoundException(typeof(TLinearJob));

            return job.Enqueue(item, timeout);
        }

        public Task<TResult[]> Enqueue<TLinearJob, TItem, TResult>(IEnumerable<TItem> items) where TLinearJob : BatchLinearJob<TItem, TResult>
            => Enqueue<TLinearJob, TItem, TResult>(items, System.Threading.Timeout.InfiniteTimeSpan);

        public Task<TResult[]> Enqueue<TLinearJob, TItem, TResult>(IEnumerable<TItem> items, TimeSpan timeout) where TLinearJob : BatchLinearJob<TItem, TResult>
        {
            var job = Find<TLinearJob>();
            if (job == null)
                throw new JobNotFoundException(typeof(TLinearJob));

            // ToArray enumerates a lazy sequence once, here and before the job sees it. The cast
            // keeps the IEnumerable overload selected.
            return job.Enqueue((IEnumerable<TItem>)items.ToArray(), timeout);
        }
    }
}
