/*
 * Checks that FileSequenceManager stores each named counter in a file holding the last number
 * issued, so a second manager over the same folder, named here by a relative path, carries on from
 * it.
 */
using Obmevia.Sequences;
using Obmevia.Vfs;
using Obmevia.Vfs.Implementions;
using Xunit;

namespace Tests;

public class FileSequenceTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("seq").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SecondManagerOverSameFolderContinuesCount()
    {
        var fs = PhysicalFileSystem.Windows(_dir);
        fs.CreateDirectory(new VPath("/seq/"));
        var orders = new FileSequenceManager(fs, new VPath("/seq/")).Get("orders");
        Assert.Equal(1, orders.Next());
        Assert.Equal(new[] { 2, 3, 4 }, orders.Next(3));
        Assert.Equal("4", File.ReadAllText(Path.Combine(_dir, "seq", "orders")));

        File.WriteAllText(Path.Combine(_dir, "seq", "bad"), "x");
        var again = new FileSequenceManager(fs, new VPath("seq/"));
        Assert.Equal(5, again.Get("orders").Next());
        Assert.Same(again.Get("orders"), again.Get("orders"));
        // A file whose content is not a number starts its sequence at 1, just as a missing file
        // does.
        Assert.Equal(1, again.Get("bad").Next());
        Assert.Equal(1, again.Get("new").Next());
    }
}
