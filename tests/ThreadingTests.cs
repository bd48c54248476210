/*
 * Exercises LinearDispatcher, which serializes calls that share a key. Calls queue behind the
 * running one and run in arrival order. A call given a timeout that cannot start in time reports
 * failure without running, while other keys keep working. A failing delegate faults its returned
 * task but still frees the key. A null key is shared even between separate dispatcher instances.
 */
using Obmevia.Threading;
using Xunit;

namespace Tests;

public class ThreadingLinearDispatcherTests
{
    static readonly TimeSpan Short = TimeSpan.FromMilliseconds(50), Long = TimeSpan.FromSeconds(10);

    /// <summary>
    /// RunContinuationsAsynchronously keeps continuations waiting on the gate from running inline
    /// inside SetResult, so the test thread keeps control when it opens the gate.
    /// </summary>
    static TaskCompletionSource Gate() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task RunsCallsOnOneKeyOneAtATimeInOrder()
    {
        var d = new LinearDispatcher();
        var gate = Gate();
        var log = new List<string>();
        var first = d.Invoke("k", async () => { log.Add("a1"); await gate.Task; log.Add("a2"); });
        var second = d.Invoke("k", () => log.Add("b"));
        var third = d.Invoke("k", () => { log.Add("c"); return 3; });
        var fourth = d.Invoke("k", async () => { await Task.Yield(); log.Add("d"); return "x"; });
        // The first call is suspended on the gate, so every later call on "k" must still be
        // waiting.
        Assert.False(second.IsCompleted || third.IsCompleted || fourth.IsCompleted);
        gate.SetResult();
        await Task.WhenAll(first, second, third, fourth).WaitAsync(Long);
        Assert.Equal(["a1", "a2", "b", "c", "d"], log);
        Assert.Equal(3, await third);
        Assert.Equal("x", await fourth);
    }

    [Fact]
    public async Task CallThatMissesItsTurnDoesNotRunWhileOtherKeysDo()
    {
        var d = new LinearDispatcher();
        var gate = Gate();
        var busy = d.Invoke("k", () => gate.Task);
        var ran = 0;
        // With a timeout, action and task overloads return a bool saying whether they ran, while
        // function overloads return a task for the result that stays incomplete when the turn was
        // missed.
        var action = d.Invoke("k", () => { ran++; }, Short);
        var func = d.Invoke("k", () => ++ran, Short);
        var task = d.Invoke("k", async () => { ran++; await Task.Yield(); }, Short);
        var taskOfT = d.Invoke("k", () => Task.FromResult(++ran), Short);
        // The busy key "k" does not block a different key.
        Assert.True(await d.Invoke("other", () => Task.CompletedTask, Long).WaitAsync(Long));
        Assert.False(await action);
        Assert.False((await func).IsCompleted);
        Assert.False(await task);
        Assert.False((await taskOfT).IsCompleted);
        // None of the four timed-out delegates ran, so the counter is untouched.
        Assert.Equal(0, ran);
        gate.SetResult();
        await busy.WaitAsync(Long);
        var done = await d.Invoke("k", () => Task.FromResult(7), Short);
        Assert.True(done.IsCompleted);
        Assert.Equal(7, done.Result);
    }

    [Fact]
    public async Task FailedCallFaultsAndFreesItsKey()
    {
        var d = new LinearDispatcher();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            d.Invoke("k", (Action)(() => throw new InvalidOperationException()), Long));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            d.Invoke("k", async () => { await Task.Yield(); throw new InvalidOperationException(); }, Long));
        // Both faults released "k", so a new call gets its turn within the short timeout.
        Assert.True(await d.Invoke("k", () => { }, Short));
    }

    [Fact]
    public async Task NullKeySharesOneInvokerAcrossDispatchers()
    {
        var gate = Gate();
        // These are two separate dispatchers, and they block each other only because the null key
        // maps to one shared invoker.
        var busy = new LinearDispatcher().Invoke(null, () => gate.Task);
        Assert.False(await new LinearDispatcher().Invoke(null, () => { }, Short));
        gate.SetResult();
        await busy.WaitAsync(Long);
        Assert.True(await new LinearDispatcher().Invoke(null, () => { }, Long));
    }
}
