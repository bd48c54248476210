using Obmevia.Sequences;
using Xunit;

namespace Tests;

public class SequencesTests
{
    private class MemorySequences(Dictionary<string, int> store) : SequenceManager
    {
        protected override int LoadSeed(string name) => store.GetValueOrDefault(name);
        protected override void SaveSeed(string name, int value) => store[name] = value;
    }

    private class AsyncMemorySequences(Dictionary<string, int> store) : AsyncSequenceManager
    {
        protected override Task<int> LoadSeed(string name) => Task.FromResult(store.GetValueOrDefault(name));

        protected override async Task SaveSeed(string name, int value)
        {
            await Task.Yield();
            store[name] = value;
        }
    }

    [Fact]
    public void NamedSequencesSavedAfterEachCall()
    {
        var store = new Dictionary<string, int> { ["order"] = 10 };
        var manager = new MemorySequences(store);
        var order = manager.Get("order");
        Assert.Same(order, manager.Get("order"));
        Assert.Equal(11, order.Next());
        Assert.Equal(11, store["order"]);
        Assert.Equal(new[] { 12, 13, 14 }, order.Next(3));
        Assert.Equal(14, store["order"]);
        Assert.Equal(1, manager.Get("invoice").Next());
        Assert.Equal(1, store["invoice"]);
        Assert.Equal(15, new MemorySequences(store).Get("order").Next());
    }

    [Fact]
    public async Task AsyncNamedSequencesSavedAfterEachCall()
    {
        var store = new Dictionary<string, int> { ["order"] = 10 };
        var manager = new AsyncMemorySequences(store);
        var order = await manager.Get("order");
        Assert.Same(order, await manager.Get("order"));
        Assert.Equal(11, await order.Next());
        Assert.Equal(11, store["order"]);
        Assert.Equal(new[] { 12, 13, 14 }, await order.Next(3));
        Assert.Equal(14, store["order"]);
        Assert.Equal(15, await (await new AsyncMemorySequences(store).Get("order")).Next());
    }

    [Fact]
    public void SnowflakeIdsIncreaseAndDissect()
    {
        var generator = new SnowflakeIdGenerator(1023);
        var ids = Enumerable.Range(0, 10000).Select(_ => generator.Next()).ToArray(); // > 4096 a millisecond
        Assert.All(ids.Zip(ids.Skip(1)), p => Assert.True(p.First < p.Second));

        SnowflakeIdGenerator.Dissect(ids[0], out var time, out var generatorId, out var sequence);
        Assert.InRange(time, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(1));
        Assert.Equal(1023, generatorId);
        Assert.Equal(0, sequence);
        Assert.Throws<ArgumentOutOfRangeException>(() => new SnowflakeIdGenerator(1024));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SnowflakeIdGenerator(-1));
    }

    [Fact]
    public void EntityGeneratorsFromMachineId()
    {
        var manager = new EntityIdGeneratorManager(new MachineId(3));
        var generator = manager.GetGenerator(5);
        Assert.Same(generator, manager.GetGenerator(5));
        SnowflakeIdGenerator.Dissect(generator.Next(), out _, out var id, out _);
        Assert.Equal(3 | 5 << 4, id);
        SnowflakeIdGenerator.Dissect(manager.GetGenerator(63).Next(), out _, out id, out _);
        Assert.Equal(3 | 63 << 4, id);

        Assert.Throws<ArgumentOutOfRangeException>(() => manager.GetGenerator(64));
        Assert.Throws<ArgumentOutOfRangeException>(() => manager.GetGenerator(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MachineId(16));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MachineId(-1));
    }

    [Fact]
    public void SnowflakeCodesReadableAndUnique()
    {
        var config = new SnowflakeCodeConfig { Prefix = "SO", TimeFormat = "yyyyMMdd", GeneratorId = "7", SerialNoLength = 3, Suffix = "X" };
        var generator = new SnowflakeCodeGenerator(config);
        var day = DateTime.Now.ToString("yyyyMMdd");
        Assert.Equal($"SO{day}7001X", generator.Next());
        Assert.Equal($"SO{day}7002X", generator.Next());

        // Nine serials a millisecond: the tenth waits for the next one.
        generator = new SnowflakeCodeGenerator(new SnowflakeCodeConfig { TimeFormat = "HHmmssfff", SerialNoLength = 1 });
        var codes = Enumerable.Range(0, 30).Select(_ => generator.Next()).ToArray();
        Assert.Equal(30, codes.Distinct().Count());
        Assert.All(codes, c => Assert.Matches("^[0-9]{9}[1-9]$", c));

        Assert.Throws<ArgumentNullException>(() => new SnowflakeCodeGenerator(null));
        Assert.Throws<ArgumentException>(() => new SnowflakeCodeGenerator(new SnowflakeCodeConfig { SerialNoLength = 3 }));
        Assert.Throws<ArgumentException>(() => new SnowflakeCodeGenerator(new SnowflakeCodeConfig { TimeFormat = "'T'", SerialNoLength = 3 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SnowflakeCodeGenerator(new SnowflakeCodeConfig { TimeFormat = "yyyy", SerialNoLength = 0 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SnowflakeCodeGenerator(new SnowflakeCodeConfig { TimeFormat = "yyyy", SerialNoLength = 10 }));
    }
}
