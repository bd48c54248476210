/*
 * Static state shared by every hub instance: a thread-safe cache of task Result getters keyed by
 * task type, plus one shared object.
 */
using System;
using System.Collections.Concurrent;

namespace Obmevia.Tcp.Hubs
{
    internal static class RequestHubHelper
    {
        internal static readonly ConcurrentDictionary<Type, Func<object, object>> TaskResultGetters = new ConcurrentDictionary<Type, Func<object, object>>();

        internal static readonly object EmptyRequest = new object();
    }
}
