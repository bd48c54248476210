namespace Obmevia.Jobs
{
    /// <summary>
    /// Event ids of the trace messages jobs log.
    /// </summary>
    public enum EventIds
    {
        Enqueue = 1,
        EnqueueMany = 2,
        Clear = 4,
        Processing = 11,
        Processed = 12,
        Executing = 13,
        Executed = 14,
    }
}
