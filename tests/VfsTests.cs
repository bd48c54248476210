/*
 * Covers the virtual file system layer. VPath normalizes slash-separated paths and marks
 * directories with a trailing slash. PhysicalFileSystem maps virtual paths under a root folder
 * onto disk. ZipFileSystem exposes an archive for reading only. SubTreeFileSystem re-roots another
 * file system at a folder and may own it. Missing entries raise EntryNotFoundException and zip
 * writes raise NotSupportedException.
 */
using System.IO.Compression;
using System.Text;
using Obmevia.Vfs;
using Obmevia.Vfs.Implementions;
using Xunit;

namespace Tests;

public class VfsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("vfs").FullName;
    static VPath P(string s) => new VPath(s);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void VirtualPaths()
    {
        // Backslashes become slashes and repeated slashes collapse, while the trailing slash keeps
        // the path a directory.
        var dir = P(@"/a\b//");
        Assert.Equal("/a/b/", dir.PathText);
        Assert.True(dir.IsDirectory && dir.IsAbsolute && P("x/y").IsRelative);
        // Combine resolves "." and "..", so /a/b/ plus c/./../d.txt is /a/b/d.txt.
        var file = dir.Combine(P("c/./../d.txt"));
        Assert.Equal("/a/b/d.txt", file.ToString());
        Assert.Equal(("d.txt", "d", ".txt"), (file.Name, file.GetNameWithoutExtension(), file.GetExtension()));
        Assert.Equal(dir, file.ParentPath);
        Assert.Equal(new[] { "a", "b" }, file.DirectorySegments);
        Assert.Equal(P("cache/"), P("cache/").Normalize());
        // In a relative path a ".." that cannot be resolved stays, but at the root it is dropped.
        Assert.Equal((P("../a/"), P("/a.txt")), (P("x/../../a/").Normalize(), P("/../a.txt").Normalize()));
        Assert.Equal(P("/a/b/d.md"), file.ChangeExtension("md"));
        // ChangeExtension accepts the new extension with or without its dot.
        Assert.Equal(P("x/d.md"), P("x/d.txt").ChangeExtension(".md"));
        Assert.True(P("/a/").IsAncestorOf(file) && file.IsDescendantOf(VPath.Root));
        // Ancestry goes by whole segments: /a/ is no ancestor of /ab/x or of itself, and a file
        // path like /a has no descendants.
        Assert.False(P("/a/").IsAncestorOf(P("/ab/x")) || P("/a/").IsAncestorOf(P("/a/")) || P("/a").IsAncestorOf(P("/a/x")));
        // RemoveParent makes a path relative to one of its ancestors, and RemoveChild strips a
        // relative tail.
        Assert.Equal(P("b/d.txt"), file.RemoveParent(P("/a/")));
        Assert.Equal(P("/a/"), dir.RemoveChild(P("b/")));
        Assert.Equal(P("/x/y/z.txt"), VPath.Root.AppendDirectory("x").Combine(P("y/"), P("z.txt")));
        // An absolute argument restarts the combination, so /y/ discards /x/.
        Assert.Equal(P("/y/z/w.txt"), VPath.Root.Combine(P("x/"), P("/y/"), P("z/"), P("w.txt")));
        Assert.Equal(P("/q.txt"), dir.Combine(P("/q.txt")));
        Assert.Equal(P("/a/"), dir.AppendDirectory(".."));
        // A file path and a directory path with the same text differ, and /a/ sorts before /b.
        Assert.NotEqual(P("/a"), P("/a/"));
        Assert.True(P("/a/").CompareTo(P("/b")) < 0);

        // A path that is only ".." is rejected, although a leading ".." inside a longer relative
        // path is kept.
        Assert.Throws<ArgumentException>(() => P(".."));
        // Appending to a file path is an invalid operation. Appending an absolute path or a ".."
        // name is an argument error, as are removing a non-ancestor and combining onto a file.
        // Root has no parent and a directory has no extension.
        Assert.Throws<InvalidOperationException>(() => file.AppendFile("x"));
        Assert.Throws<ArgumentException>(() => dir.Append(P("/abs")));
        Assert.Throws<ArgumentException>(() => dir.AppendFile(".."));
        Assert.Throws<InvalidOperationException>(() => VPath.Root.ParentPath);
        Assert.Throws<InvalidOperationException>(() => dir.GetExtension());
        Assert.Throws<ArgumentException>(() => file.RemoveParent(P("/x/")));
        Assert.Throws<ArgumentException>(() => file.Combine(P("x")));
    }

    [Fact]
    public async Task ReadsWritesAndAppendsOnPhysicalFileSystem()
    {
        // Virtual paths resolve against _dir with or without a leading slash.
        var fs = PhysicalFileSystem.Windows(_dir);
        fs.CreateDirectory(P("/d/e/"));
        var a = P("d/e/a.txt");
        fs.WriteAllText(a, "héllo");
        fs.AppendAllText(a, "!");
        await fs.AppendAllTextAsync(a, "?");
        Assert.Equal("héllo!?", File.ReadAllText(Path.Combine(_dir, "d", "e", "a.txt")));
        Assert.Equal("héllo!?", await fs.ReadAllTextAsync(a));
        await fs.WriteAllTextAsync(a, "x");
        Assert.Equal("x", fs.ReadAllText(P("/d/e/a.txt")));

        var u = P("/u.txt");
        // With UTF-16 the FF FE preamble is written on the first append only. Writing an empty
        // string in big-endian UTF-16 still writes its FE FF preamble.
        fs.AppendAllText(u, "a", Encoding.Unicode);
        await fs.AppendAllTextAsync(u, "b", Encoding.Unicode);
        Assert.Equal(new byte[] { 0xFF, 0xFE, 97, 0, 98, 0 }, fs.ReadAllBytes(u));
        await fs.WriteAllTextAsync(u, "c", Encoding.UTF8);
        Assert.Equal("c", fs.ReadAllText(u, Encoding.UTF8));
        fs.WriteAllText(u, "", Encoding.BigEndianUnicode);
        Assert.Equal(new byte[] { 0xFE, 0xFF }, await fs.ReadAllBytesAsync(u));

        // WriteAllBytes replaces the six bytes with three.
        fs.WriteAllBytes(u, new byte[] { 1, 2, 3 });
        await fs.WriteAllBytesAsync(P("/v.bin"), new byte[] { 4 });
        Assert.Equal(new byte[] { 4 }, fs.ReadAllBytes(P("/v.bin")));

        var vf = fs.GetFile(P("u.txt"));
        Assert.True(vf.Exists && vf.Length == 3 && vf.LastWriteTime > DateTime.Now.AddMinutes(-5));
        // Open and OpenWrite do not truncate. Writing 9 at position 1 and then 8 at position 0
        // turns 1,2,3 into 8,9,3.
        using (var s = vf.Open()) { s.Position = 1; s.WriteByte(9); }
        using (var s = vf.OpenWrite()) s.WriteByte(8);
        using (var s = vf.OpenRead()) Assert.Equal(8, s.ReadByte());
        Assert.Equal(new byte[] { 8, 9, 3 }, fs.ReadAllBytes(u));

        // Listings return only direct children, as absolute paths.
        Assert.Equal(new[] { P("/u.txt"), P("/v.bin") }, fs.GetFiles(VPath.Root).Order());
        Assert.Equal(new[] { P("/d/e/") }, fs.GetDirectories(P("d/")));
        // A directory's physical path has no trailing separator.
        Assert.Equal(Path.Combine(_dir, "d", "e"), fs.PhysicalPathFromVirtualPath(P("/d/e/")));
        Assert.Equal(P("/d/e/a.txt"), fs.VirtualPathFromPhysicalPath(Path.Combine(_dir, "d", "e", "a.txt"), true));
        Assert.Throws<ArgumentException>(() => fs.VirtualPathFromPhysicalPath(Path.GetTempPath(), false));
        // Paths outside the root are refused, including a sibling whose name merely starts with
        // the root's text.
        Assert.Throws<ArgumentException>(() => fs.VirtualPathFromPhysicalPath(_dir + "x/a.txt", true));

        // A missing file, or a missing parent folder for a write or listing, throws
        // EntryNotFoundException, while Exists simply reports false.
        Assert.Throws<EntryNotFoundException>(() => fs.OpenRead(P("/no.txt")));
        Assert.Throws<EntryNotFoundException>(() => fs.GetFile(P("/no.txt")).OpenWrite());
        Assert.Throws<EntryNotFoundException>(() => fs.WriteAllText(P("/no/a.txt"), ""));
        Assert.Throws<EntryNotFoundException>(() => fs.GetFiles(P("/no/")));
        Assert.False(fs.GetDirectory(P("/no/")).Exists || fs.GetFile(P("/d/e/b.txt")).Exists);
        Assert.True(fs.GetFile(P("/d/e/a.txt")).Exists && fs.GetDirectory(P("/d/")).Exists);
    }

    [Fact]
    public async Task CopiesAndMovesFilesAndFolders()
    {
        var fs = PhysicalFileSystem.Windows(_dir);
        fs.CreateDirectory(P("/s/t/"));
        fs.WriteAllText(P("/s/a.txt"), "a");
        fs.WriteAllText(P("/s/t/b.txt"), "b");

        // Passing false copies only the top-level files, and true copies subfolders as well.
        fs.CopyDirectory(P("/s/"), P("/flat/"), false);
        Assert.True(fs.GetDirectory(P("/flat/")).Exists && fs.FileExists(P("/flat/a.txt")));
        Assert.False(fs.DirectoryExists(P("/flat/t/")));
        await fs.CopyDirectoryAsync(P("/s/"), P("/deep/"), true);
        Assert.Equal("b", fs.ReadAllText(P("/deep/t/b.txt")));

        // Move removes the source and Copy keeps it, so of the chain m, m2, m3, m4 only m3 and m4
        // remain.
        fs.GetDirectory(P("/deep/")).Move(P("/m/"));
        Assert.False(fs.DirectoryExists(P("/deep/")));
        Assert.Equal("b", fs.ReadAllText(P("/m/t/b.txt")));
        await fs.GetDirectory(P("/m/")).MoveAsync(P("/m2/"));
        await fs.GetDirectory(P("/m2/")).CopyAsync(P("/m3/"), true);
        fs.GetDirectory(P("/m3/")).Copy(P("/m4/"), true);
        Assert.Equal("a", fs.ReadAllText(P("/m4/a.txt")));
        Assert.False(fs.DirectoryExists(P("/m/")));

        var a = fs.GetFile(P("/s/a.txt"));
        a.Copy(P("/s/c.txt"));
        // A relative target resolves against the root, so c2.txt lands at /c2.txt.
        await a.CopyAsync(P("c2.txt"));
        fs.MoveFile(P("/s/c.txt"), P("/s/t/c.txt"));
        await fs.GetFile(P("/c2.txt")).MoveAsync(P("/c3.txt"));
        fs.GetFile(P("/c3.txt")).Move(P("/s/c3.txt"));
        Assert.Equal(new[] { P("/s/a.txt"), P("/s/c3.txt") }, fs.GetFiles(P("/s/")).Order());
        Assert.Equal("a", fs.ReadAllText(P("/s/t/c.txt")));

        fs.CreateDirectory(P("/e/"));
        Assert.True(fs.GetDirectory(P("/e/")).IsEmpty());
        Assert.False(fs.GetDirectory(P("/s/")).IsEmpty());
        // Copying a file onto itself through ".." or a folder into its own subtree is an argument
        // error. Moving onto an existing folder is an invalid operation, and missing sources leave
        // everything untouched.
        Assert.Throws<ArgumentException>(() => fs.CopyFile(P("/s/a.txt"), P("s/t/../a.txt")));
        Assert.Throws<ArgumentException>(() => fs.CopyDirectory(P("/s/"), P("/s/t/x/"), true));
        Assert.Throws<InvalidOperationException>(() => fs.MoveDirectory(P("/s/"), P("/e/")));
        Assert.Throws<EntryNotFoundException>(() => fs.MoveDirectory(P("/no/"), P("/x/")));
        Assert.Throws<EntryNotFoundException>(() => fs.MoveFile(P("/no.txt"), P("/x.txt")));
        Assert.True(fs.FileExists(P("/s/a.txt")));
    }

    [Fact]
    public void BrowsesZipAndItsAssetsSubtree()
    {
        var src = Directory.CreateDirectory(Path.Combine(_dir, "src")).FullName;
        Directory.CreateDirectory(Path.Combine(src, "assets", "x"));
        File.WriteAllText(Path.Combine(src, "top.txt"), "top");
        File.WriteAllText(Path.Combine(src, "assets", "x", "y.txt"), "hi");
        var zip = Path.Combine(_dir, "a.zip");
        ZipFile.CreateFromDirectory(src, zip);
        // Adds a directory entry with no files below it, which must still be listed as a folder.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update)) z.CreateEntry("assets/empty/");

        var zfs = new ZipFileSystem(ZipFile.OpenRead(zip));
        // Folders implied by file paths and folders with their own entry both appear in listings.
        Assert.Equal(new[] { P("/top.txt") }, zfs.GetFiles(VPath.Root));
        Assert.Equal(new[] { P("/assets/") }, zfs.GetDirectories(VPath.Root));
        Assert.Equal(new[] { P("/assets/empty/"), P("/assets/x/") }, zfs.GetDirectories(P("assets/")));
        Assert.True(zfs.DirectoryExists(P("/assets/x/")) && zfs.FileExists(P("assets/x/y.txt")));
        Assert.Equal("hi", zfs.ReadAllText(P("/assets/x/y.txt")));
        // Length is the entry's uncompressed size, three bytes for "top".
        Assert.Equal(3, zfs.GetFile(P("/top.txt")).Length);
        Assert.Throws<NotSupportedException>(() => zfs.WriteAllText(P("/top.txt"), "x"));
        Assert.Throws<NotSupportedException>(() => zfs.DeleteFile(P("/top.txt")));
        Assert.Throws<EntryNotFoundException>(() => zfs.OpenRead(P("/no.txt")));
        Assert.Throws<EntryNotFoundException>(() => zfs.GetFiles(P("/no/")));

        // With false the subtree does not own zfs, so disposing it leaves zfs usable. With true,
        // disposing also disposes zfs.
        var sub = new SubTreeFileSystem(zfs, P("assets/"), false);
        Assert.Equal(new[] { P("/empty/"), P("/x/") }, sub.GetDirectories(VPath.Root));
        Assert.Equal(new[] { P("/x/y.txt") }, sub.GetFiles(P("x/")));
        Assert.Equal("hi", sub.ReadAllText(P("x/y.txt")));
        Assert.True(sub.GetDirectory(P("/empty/")).Exists);
        // The subtree cannot see above its root, not even through its own absolute path.
        Assert.False(sub.FileExists(P("/top.txt")) || sub.FileExists(P("/assets/x/y.txt")));
        sub.Dispose();
        Assert.Equal("top", zfs.ReadAllText(P("/top.txt")));
        new SubTreeFileSystem(zfs, P("/assets/"), true).Dispose();
        Assert.Throws<ObjectDisposedException>(() => zfs.ReadAllText(P("/top.txt")));

        var pfs = PhysicalFileSystem.Windows(_dir);
        // Over a physical system, writes and moves in the subtree land on disk under src/assets.
        var psub = new SubTreeFileSystem(pfs, P("/src/assets/"), false);
        psub.WriteAllText(P("/x/z.txt"), "z");
        Assert.Equal("z", File.ReadAllText(Path.Combine(src, "assets", "x", "z.txt")));
        psub.MoveDirectory(P("/x/"), P("/w/"));
        Assert.Equal(new[] { P("/w/y.txt"), P("/w/z.txt") }, psub.GetFiles(P("/w/")).Order());
    }
}
