/*
 * Tests a file logger and log filters. Each log line is tab-separated: the level in brackets, a
 * timestamp, the category, the event id, the message and the scopes, and an exception is written
 * on the next line. xUnit builds a new instance for each test, so every test writes to its own
 * temporary directory, which Dispose deletes. Factories are disposed before the files are read.
 */
using Microsoft.Extensions.Logging;
using Obmevia.Logging;
using Xunit;

namespace Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("logging-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string[] ReadLog(string name) => File.ReadAllLines(Path.Combine(_dir, name));

    [Fact]
    public void FileLogOnePerDateWithAllFields()
    {
        // The date format is inserted before the extension, giving one file per day such as
        // app-<yyyyMMdd>.log. Leaving the using block disposes the factory before the file is
        // read.
        using (var factory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Trace).AddFile(Path.Combine(_dir, "app.log"), "-yyyyMMdd")))
        {
            var logger = factory.CreateLogger("Orders");
            using (logger.BeginScope("req-7"))
                logger.LogWarning(new EventId(42), new InvalidOperationException("boom"), "Paid {Amount}", 5);
            logger.LogTrace("plain");
        }

        var lines = ReadLog($"app-{DateTime.Now:yyyyMMdd}.log");
        var first = lines[0].Split('\t');
        Assert.Equal("[Warning]", first[0]);
        Assert.True(DateTime.Now - DateTime.Parse(first[1]) < TimeSpan.FromMinutes(1));
        // A scope is written followed by "|"; the trace line has no scope, so its last field is
        // empty.
        Assert.Equal(new[] { "Orders", "42", "Paid 5", "req-7|" }, first[2..]);
        // The exception line holds the exception's type name, a tab, and then its full text.
        Assert.StartsWith("System.InvalidOperationException\tSystem.InvalidOperationException: boom", lines[1]);
        Assert.EndsWith("\tOrders\t0\tplain\t", lines.Single(x => x.StartsWith("[Trace]")));
    }

    [Fact]
    public void FileLoggerHonoursItsMinimumLevel()
    {
        // The provider's own minimum of Warning applies even though the factory allows Trace. A
        // null date format keeps the file name as it is.
        var provider = new FileLoggerProvider(Path.Combine(_dir, "min.log"), null) { MinLogLevel = LogLevel.Warning };
        using var factory = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Trace).AddProvider(provider));
        var logger = factory.CreateLogger("C");
        Assert.True(logger.IsEnabled(LogLevel.Warning));
        Assert.True(logger.IsEnabled(LogLevel.Error));
        Assert.False(logger.IsEnabled(LogLevel.Information));
        logger.LogInformation("below");
        logger.LogError("no suffix");
        Assert.EndsWith("\tC\t0\tno suffix\t", Assert.Single(ReadLog("min.log")));
    }

    [Fact]
    public void ComponentLoggerNamesAreTagged()
    {
        using var factory = LoggerFactory.Create(b => b.AddFile(Path.Combine(_dir, "c.log")));
        // The component name is appended to the category, as in "Orders.Billing"; an empty
        // component leaves the category unchanged.
        new ComponentLoggerFactory(factory, "Billing").CreateLogger("Orders").LogWarning("tagged");
        new ComponentLoggerFactory(factory, "").CreateLogger("Orders").LogWarning("untagged");
        var lines = ReadLog("c.log");
        Assert.Contains("\tOrders.Billing\t0\ttagged\t", lines[0]);
        Assert.Contains("\tOrders\t0\tuntagged\t", lines[1]);
    }

    private class AlertFilter : LogFilter { }

    private class AlertFilterBuilder : LogFilterBuilder<AlertFilter, AlertFilterBuilder>
    {
        protected override AlertFilter CreateFilter() => new();
    }

    /// <summary>
    /// Build is reached through the ILogFilterBuilder interface rather than the builder class.
    /// </summary>
    private static AlertFilter Build(AlertFilterBuilder b) => ((ILogFilterBuilder<AlertFilter>)b).Build();

    [Fact]
    public void LogFilterMatchesLevelEventIdNameAndException()
    {
        var ex = new Exception();
        // The name must match both "App." and ".Db", ignoring case. The level must be one of the
        // two listed, the event id must pass the 100 to 199 setting, and an exception is required.
        // Each failing case below breaks one of these: Critical is not a listed level, 200 fails
        // the id check, and a null exception fails the exception check.
        var f = Build(new AlertFilterBuilder().WithLoggerName("App.", ".Db").WithLogLevels(LogLevel.Warning, LogLevel.Error)
            .WithEventIds(100, 199).WithException());
        Assert.True(f.IsMatch("app.orders.DB", LogLevel.Error, 100, "s", ex));
        Assert.True(f.IsEnabled(LogLevel.Warning));
        Assert.False(f.IsEnabled(LogLevel.Critical));
        Assert.False(f.IsMatch("App.Db", LogLevel.Information, 150, "s", ex));
        Assert.False(f.IsMatch("App.Db", LogLevel.Critical, 150, "s", ex));
        Assert.False(f.IsMatch("App.Db", LogLevel.Error, 200, "s", ex));
        Assert.False(f.IsMatch("Web.Db", LogLevel.Error, 150, "s", ex));
        Assert.False(f.IsMatch("App.Cache", LogLevel.Error, 150, "s", ex));
        Assert.False(f.IsMatch("App.Db", LogLevel.Error, 150, "s", (Exception)null));

        // WithoutException inverts the exception rule, so the same entry fails once an exception
        // is attached.
        f = Build(new AlertFilterBuilder().WithLogLevel(LogLevel.Information).WithEventId(7).WithoutException());
        Assert.True(f.IsMatch("Any", LogLevel.Information, 7, 1, null));
        Assert.False(f.IsMatch("Any", LogLevel.Information, 7, 1, ex));
        Assert.False(f.IsMatch("Any", LogLevel.Information, 8, 1, null));
        Assert.False(f.IsEnabled(LogLevel.Warning));

        // A builder with no settings matches every level, any event id and any exception.
        f = Build(new AlertFilterBuilder());
        Assert.True(f.IsMatch("Any", LogLevel.Trace, int.MinValue, 1, null));
        Assert.True(f.IsMatch("Any", LogLevel.Critical, int.MaxValue, 1, ex));
    }
}
