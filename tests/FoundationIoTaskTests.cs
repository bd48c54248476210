/*
 * Exercises the library's path, stream and task helpers through xUnit facts, each calling a helper
 * directly and asserting on its result or thrown exception. The path facts pin down wildcard
 * matching, relative URLs and folder/file splitting. The stream facts check that reads start at
 * the current position. The task facts cover timeouts, result conversion, APM-style wrapping,
 * copying a task's outcome into a TaskCompletionSource, and logging the faults of tasks nobody
 * awaits. CaptureLogger turns the first log call into a task the fault-logging fact can await.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Obmevia;
using Obmevia.IO;
using Obmevia.Text;
using Xunit;

namespace Tests;

public class FoundationIoTaskTests
{
    [Fact]
    public void WildcardMatching()
    {
        // With the third argument false, matching ignores case, and the pattern must cover the
        // whole name, so a trailing .bak defeats *.txt.
        Assert.True(PathHelper.MatchesWildcard("Report.TXT", "*.txt", false));
        Assert.False(PathHelper.MatchesWildcard("report.txt.bak", "*.txt", false));
        // *.* also accepts a name with no dot at all.
        Assert.True(PathHelper.MatchesWildcard("noext", "*.*", false));
        Assert.True(PathHelper.MatchesWildcard("abc.cs", "a?c.*", false));
        Assert.False(PathHelper.MatchesWildcard("abd.cs", "a?c.*", false));
        // In this mode ? may match no character, and a trailing dot in the pattern matches a name
        // without extension.
        Assert.True(PathHelper.MatchesWildcard("file.txt", "file?.txt", false) && PathHelper.MatchesWildcard("readme", "readme.", false));
        // With the third argument true, ? needs exactly one character, and case counts, as the
        // a.TXT case below shows.
        Assert.False(PathHelper.MatchesWildcard("file.txt", "file?.txt", true));
        // Several patterns may be given, split by semicolons or commas with spaces allowed; a
        // match on any one succeeds.
        Assert.True(PathHelper.MatchesWildcard("x.md", "*.cs; *.md", false));
        Assert.False(PathHelper.MatchesWildcard("x.txt", "*.cs,*.md", true));
        Assert.True(PathHelper.MatchesWildcard("abc", "a?c", true));
        Assert.False(PathHelper.MatchesWildcard("a.TXT", "*.txt", true));
        // A dot is literal here, not a single-character wildcard.
        Assert.False(PathHelper.MatchesWildcard("abc", "a.c", true));
        Assert.Throws<ArgumentNullException>(() => PathHelper.MatchesWildcard(null, "*", true));
        // Wildcard characters in the name itself are rejected rather than matched.
        Assert.Throws<ArgumentException>(() => PathHelper.MatchesWildcard("a*", "*", false));
    }

    [Fact]
    public void RelativePathsAndSplits()
    {
        // The result comes back unescaped, so the space stays a plain space; with a different host
        // no relative form exists and the target is returned whole.
        Assert.Equal("../d e/f.txt", PathHelper.MakeRelativePath("file:///a/b/c/", "file:///a/b/d e/f.txt"));
        Assert.Equal("http://other/x", PathHelper.MakeRelativePath("http://host/a/", "http://other/x"));
        // An empty base is reported as ArgumentNullException, the same as null.
        Assert.Throws<ArgumentNullException>(() => PathHelper.MakeRelativePath("", "file:///a"));
        // Both slash kinds separate by default, and the folder part keeps its trailing separator.
        PathHelper.SplitFolderAndFile("a/b\\c.txt", out var folder, out var file);
        Assert.Equal(("a/b\\", "c.txt"), (folder, file));
        // A trailing custom separator leaves no file name, and a path without a separator has no
        // folder; the missing part is null, not empty.
        PathHelper.SplitFolderAndFile("dir|", out folder, out file, '|');
        Assert.Equal(("dir|", null), (folder, file));
        PathHelper.SplitFolderAndFile("plain", out folder, out file);
        Assert.Equal((null, "plain"), (folder, file));
    }

    [Fact]
    public async Task StreamHelpers()
    {
        var stream = new MemoryStream();
        stream.WriteAllText("héllo", CommonEncodings.UTF8NoBOM);
        stream.Position = 1;
        // The BOM-less write puts h at byte 0, so position 1 skips only it, and ReadToEnd reads
        // from there instead of rewinding.
        Assert.Equal(Encoding.UTF8.GetBytes("éllo"), stream.ReadToEnd());
        stream.Position = 1;
        Assert.Equal(Encoding.UTF8.GetBytes("éllo"), await stream.ReadToEndAsync());
        stream.Position = 0;
        Assert.Equal(Encoding.UTF8.GetBytes("héllo"), stream.ReadToEnd());
        // ReadAllText gives the whole text even though the previous read left the position at the
        // end.
        Assert.Equal("héllo", stream.ReadAllText());

        var data = Enumerable.Range(0, 10).Select(x => (byte)x).ToArray();
        // A 4-byte buffered stream read in 3-byte chunks needs four reads (3+3+3+1) for the ten
        // bytes, so partial reads must be joined.
        Assert.Equal(data, new BufferedStream(new MemoryStream(data), 4).ReadToEnd(3));
        Assert.Equal(data, await new BufferedStream(new MemoryStream(data), 4).ReadToEndAsync(3));

        var other = new MemoryStream();
        // Each write appends at the current position, so the text, then 33 (!) and 63 (?) follow
        // one another and decode together.
        await other.WriteAllTextAsync("ü");
        other.WriteAllBytes(new byte[] { 33 });
        await other.WriteAllBytesAsync(new byte[] { 63 });
        other.Position = 0;
        Assert.Equal("ü!?", await other.ReadAllTextAsync());
    }

    [Fact]
    public async Task TimeoutAfterWaitsForAndRethrowsTheTask()
    {
        var tcs = new TaskCompletionSource<object>();
        // Timeout.Infinite waits with no limit, so the wrapper stays pending until the source
        // completes.
        var waiting = ((Task)tcs.Task).TimeoutAfter(Timeout.Infinite);
        Assert.False(waiting.IsCompleted);
        tcs.SetResult(null);
        await waiting;
        // A faulted task surfaces its own exception type, not TimeoutException.
        await Assert.ThrowsAsync<FormatException>(() => Task.FromException(new FormatException()).TimeoutAfter(1000));
        Assert.Equal(3, await Task.Run(() => 3).TimeoutAfter(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task TimeoutAfterTimesOut()
    {
        var never = new TaskCompletionSource<int>().Task;
        await Assert.ThrowsAsync<TimeoutException>(() => never.TimeoutAfter(20));
        // Zero milliseconds times out at once on a task that is not done.
        await Assert.ThrowsAsync<TimeoutException>(() => ((Task)never).TimeoutAfter(0));
        // Thirty days exceeds int.MaxValue milliseconds (about 24.8 days), so the TimeSpan
        // overload rejects it as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ((Task)never).TimeoutAfter(TimeSpan.FromDays(30)));
    }

    [Fact]
    public async Task UpCastAndToAsync()
    {
        Task<object> up = Task.FromResult("s").UpCast<string, object>();
        Assert.Equal("s", await up);

        var called = new TaskCompletionSource<IAsyncResult>();
        var wrapped = Task.FromResult(4).ToAsync(r => called.SetResult(r), "state");
        // The callback receives the very task ToAsync returned, as APM callers expect of the
        // IAsyncResult, and its AsyncState carries the state argument.
        Assert.Same(wrapped, await called.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(("state", 4), (wrapped.AsyncState, await wrapped));

        // A null callback is allowed, and the fault still reaches whoever awaits the wrapper.
        var failed = Task.FromException(new FormatException()).ToAsync(null, null);
        await Assert.ThrowsAsync<FormatException>(() => failed.WaitAsync(TimeSpan.FromSeconds(5)));
        await Assert.ThrowsAsync<ArgumentNullException>(() => ((Task)null).ToAsync(null, null));
    }

    [Fact]
    public async Task SetFromTask()
    {
        var result = new TaskCompletionSource<int>();
        // The source's outcome is copied: a result as is, a plain Task as default(int) 0, and a
        // fault as the inner exception of the target task.
        TaskCompletionSourceExtensions.SetFromTask(result, Task.FromResult(5));
        Assert.Equal(5, await result.Task);
        var plain = new TaskCompletionSource<int>();
        plain.SetFromTask(Task.CompletedTask);
        Assert.Equal(0, await plain.Task);
        var faulted = new TaskCompletionSource<int>();
        faulted.SetFromTask(Task.FromException(new FormatException()));
        Assert.IsType<FormatException>(faulted.Task.Exception.InnerException);
        var canceled = new TaskCompletionSource<int>();
        // TrySetFromTask reports success and carries cancellation over; once the target is
        // complete, a second attempt returns false instead of throwing.
        Assert.True(canceled.TrySetFromTask(Task.FromCanceled(new CancellationToken(true))));
        Assert.True(canceled.Task.IsCanceled);
        Assert.False(TaskCompletionSourceExtensions.TrySetFromTask(canceled, Task.FromResult(1)));
        // The source task must already be complete; a pending one makes SetFromTask throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new TaskCompletionSource<int>().SetFromTask((Task)new TaskCompletionSource<int>().Task));
    }

    class CaptureLogger : ILogger
    {
        /// <summary>
        /// Only the first log call completes this source; later calls are dropped by TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource<(LogLevel, Exception, string)> Logged = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception e, Func<TState, Exception, string> format) =>
            Logged.TrySetResult((level, e, format(state, e)));
    }

    [Fact]
    public async Task FireAndForgetLogsTheFault()
    {
        var logger = new CaptureLogger();
        // The fault of the unawaited task is logged at the level given, with the exception
        // attached.
        Task.Run(() => throw new FormatException("lost")).FireAndForget(logger, LogLevel.Error);
        var (level, exception, message) = await logger.Logged.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(LogLevel.Error, level);
        Assert.Equal("lost", exception.Message);
        // The logged message names the method that called FireAndForget.
        Assert.Contains(nameof(FireAndForgetLogsTheFault), message);
    }
}
