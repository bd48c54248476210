/*
 * Exception that names the job type that was not found. jobType must not be null, because the
 * message reads its Name.
 */
using JetBrains.Annotations;
using System;

namespace Obmevia.Jobs
{
    public class JobNotFoundException : Exception
    {
        private readonly Type      _jobType;

        public JobNotFoundException([NotNull] Type jobType)
                : base("Job " + jobType.Name + " not found.")
        {
            _jobType = jobType;
        }

        [NotNull]
        public Type JobType => _jobType;
    }
}
