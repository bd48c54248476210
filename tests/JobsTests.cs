/*
 * Tests a job framework hosted by the generic host. Each test registers a set of jobs through the
 * JobOptions callback, starts the host, and drives the jobs through the JobsManager taken from the
 * container. The nested job classes are test doubles: they count their runs and await a public
 * Hold task. A test can park a job mid-run by setting Hold to an uncompleted TaskCompletionSource
 * task, then release it with SetResult. Jobs run in the background where the test cannot await
 * them, so WaitFor polls for the state the test expects.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obmevia.Jobs;
using Xunit;

namespace Tests;

public class JobsTests
{
    /// <summary>
    /// Base for jobs that only need to exist for registration and lookup. It is abstract, and the
    /// registration test expects AddJob&lt;Noop&gt; to throw ArgumentException, while its concrete
    /// subclasses register normally.
    /// </summary>
    public abstract class Noop : PingJob
    {
        protected Noop(IServiceProvider sp) : base(sp) { }
        /// <summary>
        /// With an infinite idle time, the ping test expects a job to stay unrun until it is
        /// pinged.
        /// </summary>
        public override TimeSpan MaxIdleTime => Timeout.InfiniteTimeSpan;
        protected override Task Execute(IServiceProvider sp) => Task.CompletedTask;
    }

    /// <summary>
    /// Two names begin with "Mail", so the registration test can pick both with one assembly filter
    /// and also show that Find("Mail") is ambiguous.
    /// </summary>
    public class MailJob(IServiceProvider sp) : Noop(sp);
    public class MailSender(IServiceProvider sp) : Noop(sp);
    public class Report(IServiceProvider sp) : Noop(sp);

    public class Pinged(IServiceProvider sp) : PingJob(sp)
    {
        /// <summary>
        /// Execute runs off the test thread, so the count is raised with Interlocked and polled by
        /// the tests.
        /// </summary>
        public int Runs;
        /// <summary>
        /// Execute returns this task, so a run stays in progress until the test completes whatever
        /// task it stored here.
        /// </summary>
        public Task Hold = Task.CompletedTask;
        public override TimeSpan MaxIdleTime => Timeout.InfiniteTimeSpan;
        protected override Task Execute(IServiceProvider sp) { Interlocked.Increment(ref Runs); return Hold; }
    }

    /// <summary>
    /// Runs without being pinged; the ping test waits for two of its runs to show that idle
    /// wake-ups repeat.
    /// </summary>
    public class Idle(IServiceProvider sp) : PingJob(sp)
    {
        public int Runs;
        public override TimeSpan MaxIdleTime => TimeSpan.FromMilliseconds(-2); // negative: every 100 ms
        protected override Task Execute(IServiceProvider sp) { Interlocked.Increment(ref Runs); return Task.CompletedTask; }
    }

    /// <summary>
    /// Each call to Process gets an array with every item queued since the previous batch started.
    /// Seen records each batch so the tests can check how items were grouped.
    /// </summary>
    public class Batches(IServiceProvider sp) : QueueJob<int>(sp)
    {
        public readonly List<int[]> Seen = new();
        public Task Hold = Task.CompletedTask;
        protected override async Task Process(int[] items, IServiceProvider sp)
        {
            // Process and Snapshot run on different threads, so both take the same lock on Seen.
            lock (Seen) Seen.Add(items);
            await Hold;
            // The batch is recorded before it fails, so the test can see the failing batch and
            // then check that the next one still runs.
            if (items.Contains(-1)) throw new InvalidOperationException("bad item");
        }
        /// <summary>
        /// Copies under the lock so the polling test reads a stable array while batches keep
        /// arriving.
        /// </summary>
        public int[][] Snapshot() { lock (Seen) return Seen.ToArray(); }
    }

    /// <summary>
    /// Each Enqueue carries one item and awaits its own result. The tests check that a negative
    /// item's exception reaches the caller.
    /// </summary>
    public class Squares(IServiceProvider sp) : LinearJob<int, int>(sp)
    {
        public int Calls;
        public Task Hold = Task.CompletedTask;
        protected override async Task<int> Process(int item, IServiceProvider sp)
        {
            Interlocked.Increment(ref Calls);
            await Hold;
            if (item < 0) throw new InvalidOperationException("negative");
            return item * item;
        }
        /// <summary>
        /// An Enqueue with a timeout gets this value when its item is not processed in time; item 6
        /// with 30 ms returns -1 while the job is held.
        /// </summary>
        protected override int TimeoutResult() => -1;
    }

    /// <summary>
    /// Takes a whole array and returns one result for each position, here each string's length.
    /// </summary>
    public class Lengths(IServiceProvider sp) : BatchLinearJob<string, int>(sp)
    {
        public int Calls;
        public Task Hold = Task.CompletedTask;
        protected override async Task<int[]> Process(string[] items, IServiceProvider sp)
        {
            Interlocked.Increment(ref Calls);
            await Hold;
            return items.Select(x => x.Length).ToArray(); // null item throws
        }
        /// <summary>
        /// With OnException returning true, every position of a failed batch gets this value: {"a",
        /// null} yields {-2, -2}.
        /// </summary>
        protected override int ExceptionResult() => -2;
        public bool Rethrow;
        /// <summary>
        /// Setting Rethrow makes this return false, and the caller's task then faults with the
        /// original NullReferenceException.
        /// </summary>
        protected override bool OnException(Exception e, IServiceProvider sp) => !Rethrow;
    }

    /// <summary>
    /// Builds and starts a host with only the given job options; callers dispose it with using and
    /// stop it where the test needs an orderly shutdown.
    /// </summary>
    static async Task<IHost> Start(Action<JobOptions> jobs)
    {
        var host = new HostBuilder().ConfigureServices(s => s.ConfigureJobs(jobs)).Build();
        await host.StartAsync();
        return host;
    }

    static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 500 times at 10 ms, about five seconds in all. The final Assert turns a
        // timeout into a failed test instead of a hang.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task RegisterJobsAndFindThemByTypeAndName()
    {
        // The assembly filter keeps only nested types whose names start with "Mail", which are
        // MailJob and MailSender. Pinged and Squares are added and then removed, so Find must
        // return null for them.
        using var host = await Start(o => o
            .AddAssembly(typeof(JobsTests).Assembly, t => t.DeclaringType == typeof(JobsTests) && t.Name.StartsWith("Mail"))
            .AddJob(typeof(Report)).AddJob<Pinged>().AddJob<Squares>()
            .RemoveJob<Pinged>().RemoveJobs(t => t == typeof(Squares)));
        var jobs = host.Services.GetRequiredService<JobsManager>();

        var report = jobs.Find<Report>();
        Assert.NotNull(report);
        Assert.NotNull(jobs.Find<MailJob>());
        Assert.Null(jobs.Find<Pinged>());
        Assert.Null(jobs.Find<Squares>());
        // Name lookup ignores case and accepts the full type name, the short name, or a short-name
        // prefix that matches exactly one job.
        Assert.Same(report, jobs.Find(typeof(Report).FullName));
        Assert.Same(report, jobs.Find(typeof(Report).FullName.ToUpperInvariant()));
        Assert.Same(report, jobs.Find("Rep"));
        Assert.Same(report, jobs.Find("rEP"));
        Assert.Same(jobs.Find<MailJob>(), jobs.Find("MailJob"));
        Assert.Same(jobs.Find<MailSender>(), jobs.Find("mailsender"));
        // An ambiguous, unmatched or empty name throws ArgumentException, and a null name throws
        // ArgumentNullException.
        Assert.Throws<ArgumentException>(() => jobs.Find("Mail")); // two prefix matches
        Assert.Throws<ArgumentException>(() => jobs.Find("Nope"));
        Assert.Throws<ArgumentException>(() => jobs.Find(""));
        Assert.Throws<ArgumentNullException>(() => jobs.Find(null));
        // Unlike Find, Ping and Enqueue throw for an unregistered job, and the exception carries
        // the requested type.
        Assert.Equal(typeof(Pinged), Assert.Throws<JobNotFoundException>(() => jobs.Ping<Pinged>()).JobType);
        Assert.Throws<JobNotFoundException>(() => jobs.Enqueue<Batches, int>(2));

        // A manager over an empty provider returns null for a name that throws on the host's
        // populated manager.
        Assert.Null(new JobsManager(new ServiceCollection().BuildServiceProvider()).Find("Report"));
        Assert.Throws<ArgumentException>(() => new JobOptions().AddJob(typeof(string)));
        Assert.Throws<ArgumentException>(() => new JobOptions().AddJob<Noop>());
    }

    [Fact]
    public async Task QueueJobProcessesItemsInBatches()
    {
        using var host = await Start(o => o.AddJob<Batches>());
        var jobs = host.Services.GetRequiredService<JobsManager>();
        var job = jobs.Find<Batches>();
        var gate = new TaskCompletionSource();
        job.Hold = gate.Task;

        // Enqueue returns true when it accepts an item. This first item runs alone and parks on
        // the gate.
        Assert.True(jobs.Enqueue<Batches, int>(1));
        await WaitFor(() => job.Snapshot().Length == 1);
        // Items enqueued while the first batch is held wait together; once the gate opens they
        // arrive as the single batch {2, 3, 4}.
        jobs.Enqueue<Batches, int>(new[] { 2, 3 });
        jobs.Enqueue<Batches, int>(4);
        gate.SetResult();
        await WaitFor(() => job.Snapshot().Length == 2 && job.QueueEmpty);
        Assert.Equal(new[] { 2, 3, 4 }, job.Snapshot()[1]);

        // A failing batch is logged and the job goes on with the next one.
        jobs.Enqueue<Batches, int>(-1);
        // Waiting for Processing to turn false ensures the failing batch has finished before 5 is
        // queued, so 5 forms a batch of its own.
        await WaitFor(() => job.Snapshot().Length == 3 && !job.Processing);
        jobs.Enqueue<Batches, int>(5);
        await WaitFor(() => job.Snapshot().Length == 4);
        Assert.Equal(new[] { 5 }, job.Snapshot()[3]);
        await host.StopAsync();
    }

    [Fact]
    public async Task PingJobRunsWhenPingedOrIdle()
    {
        using var host = await Start(o => o.AddJob<Pinged>().AddJob<Idle>().AddJob<Squares>());
        var jobs = host.Services.GetRequiredService<JobsManager>();
        var pinged = jobs.Find<Pinged>();

        // Idle runs twice with no ping while Pinged stays at zero, so idle wake-ups reach only the
        // job with a finite idle time.
        await WaitFor(() => jobs.Find<Idle>().Runs >= 2);
        Assert.Equal(0, pinged.Runs);
        Assert.True(jobs.Ping<Pinged>());
        await WaitFor(() => pinged.Runs == 1);
        jobs.PingAll();
        await WaitFor(() => pinged.Runs == 2);

        // While it runs, one more ping is kept and further ones are refused.
        var gate = new TaskCompletionSource();
        pinged.Hold = gate.Task;
        // This ping starts run 3, which parks on the gate and leaves Executing true.
        jobs.Ping<Pinged>();
        await WaitFor(() => pinged.Runs == 3 && pinged.Executing);
        Assert.True(pinged.Ping());
        Assert.False(pinged.Ping());
        // Hold is reset before the gate opens, so the ping kept during run 3 produces run 4 and
        // completes at once.
        pinged.Hold = Task.CompletedTask;
        gate.SetResult();
        await WaitFor(() => pinged.Runs == 4);
        await host.StopAsync();
    }

    [Fact]
    public async Task LinearJobReturnsResultsErrorsAndTimeouts()
    {
        using var host = await Start(o => o.AddJob<Squares>());
        var jobs = host.Services.GetRequiredService<JobsManager>();
        var job = jobs.Find<Squares>();

        // 3 squared gives 9, and the exception for -3 reaches the awaiting caller.
        Assert.Equal(9, await jobs.Enqueue<Squares, int, int>(3));
        await Assert.ThrowsAsync<InvalidOperationException>(() => jobs.Enqueue<Squares, int, int>(-3));

        var gate = new TaskCompletionSource();
        job.Hold = gate.Task;
        // This is the third call after 3 and -3; it parks on the gate, and Calls reaching 3
        // confirms it is running.
        var busy = jobs.Enqueue<Squares, int, int>(4);
        await WaitFor(() => job.Calls == 3);
        var five = jobs.Enqueue<Squares, int, int>(5);
        var again = jobs.Enqueue<Squares, int, int>(5);
        // The job is still held, so item 6 times out after 30 ms and yields the TimeoutResult of
        // -1.
        Assert.Equal(-1, await jobs.Enqueue<Squares, int, int>(6, TimeSpan.FromMilliseconds(30)));
        gate.SetResult();
        // The count of 4 covers 3, -3, 4 and one run for both 5s, so the timed-out 6 never reached
        // Process.
        Assert.Equal(new[] { 16, 25, 25 }, await Task.WhenAll(busy, five, again));
        Assert.Equal(4, job.Calls); // the repeated 5 shares one run
        await host.StopAsync();
    }

    [Fact]
    public async Task BatchLinearJobReturnsResultsErrorsAndTimeouts()
    {
        using var host = await Start(o => o.AddJob<Lengths>());
        var jobs = host.Services.GetRequiredService<JobsManager>();
        var job = jobs.Find<Lengths>();

        Assert.Equal(new[] { 1, 2, 3 }, await jobs.Enqueue<Lengths, string, int>(new[] { "a", "bb", "ccc" }));
        // The null item fails the whole batch, and ExceptionResult fills both positions.
        Assert.Equal(new[] { -2, -2 }, await jobs.Enqueue<Lengths, string, int>(new[] { "a", null }));

        var gate = new TaskCompletionSource();
        job.Hold = gate.Task;
        var busy = jobs.Enqueue<Lengths, string, int>(new[] { "xyzw" });
        await WaitFor(() => job.Calls == 3);
        // Lengths overrides no timeout result, and the timed-out batch yields 0 in each position.
        Assert.Equal(new[] { 0, 0 }, await jobs.Enqueue<Lengths, string, int>(new[] { "y", "z" }, TimeSpan.FromMilliseconds(30)));
        gate.SetResult();
        Assert.Equal(new[] { 4 }, await busy);
        job.Rethrow = true;
        // WaitAsync bounds the wait so that a caller task that never completes fails the test
        // instead of hanging it.
        await Assert.ThrowsAsync<NullReferenceException>(() => jobs.Enqueue<Lengths, string, int>(new string[] { null }).WaitAsync(TimeSpan.FromSeconds(5)));
        await host.StopAsync();
    }
}
