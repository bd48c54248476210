/*
 * Holds one job type that JobOptions records, fixed at construction.
 */
using System;

namespace Obmevia.Jobs
{
    internal class JobDescriptor
    {
        public JobDescriptor(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }
}
