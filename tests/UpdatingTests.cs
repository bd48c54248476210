/*
 * Covers the update pipeline. PackageGenerator gathers a manifest and update configs from files,
 * config files or assembly attributes, then zips a folder into a package. Package reads them back
 * from zips, apks and installed folders. Updater replaces an installed folder, keeping configured
 * files, running shell commands before and after, and backing up what it removes.
 * PackageTransformer rewrites a package with overlay files, icon changes, regex replacements and
 * optional unzip and zip scripts. Each test works in its own temp directory, which Dispose
 * deletes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Obmevia.Common;
using Obmevia.Updating;
using Xunit;

namespace Tests;

/// <summary>The caller's side of IUpdatingEnvironment on this machine: shell scripts run by /bin/sh.</summary>
public class UpdatingShellEnvironment : IUpdatingEnvironment
{
    /// <summary>
    /// ChangeExeIcon only records the target path here, so tests can check which executables would
    /// get a new icon.
    /// </summary>
    public readonly List<string> Icons = new();
    public bool SupportsForceDelete => true;
    public void ForceDeleteFile(string path) => File.Delete(path);
    public void ForceDeleteDirectory(string path) => Directory.Delete(path, true);
    public string BatchFileExtension => ".sh";

    public Process RunBatchFile(string file, string arguments)
    {
        // The script path is quoted so a folder with a space, like "tmp 2" below, stays one
        // argument; the arguments are passed through as given.
        var process = Process.Start("/bin/sh", $"\"{file}\" {arguments}");
        // Waits up to 30 seconds before handing the process back to the caller.
        process.WaitForExit(30000);
        return process;
    }

    public void ChangeExeIcon(string exePath, Stream icon) => Icons.Add(exePath);
}

public class UpdatingTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("upd").FullName;
    readonly UpdatingShellEnvironment _env = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a file under the temp directory, creating its parent folders first.
    /// </summary>
    string Make(string relative, string content = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    static Manifest M(string product, string version) =>
        new Manifest { Product = product, Version = new Version(version), BuildTime = new DateTime(2024, 5, 6, 7, 8, 10) };

    /// <summary>
    /// Each packed file's content is "name:file", so later checks can tell which package a file
    /// came from.
    /// </summary>
    string Pack(string name, Manifest manifest, UpdateConfigs configs = null, params string[] files)
    {
        var folder = Path.Combine(_dir, name);
        Directory.CreateDirectory(folder);
        foreach (var f in files) Make(Path.Combine(name, f), name + ":" + f);
        var zip = Path.Combine(_dir, name + ".zip");
        PackageGenerator.GeneratePackage(folder, zip, manifest, configs);
        return zip;
    }

    [Fact]
    public void BuildsPackageInfoFromFilesConfigAndAssemblies()
    {
        Make("app/a.txt");
        // Built from the files alone, the product is the folder name and the build time is the
        // file's write time. The version is derived from that build time. A trailing slash is
        // accepted, and a folder with no files yields false.
        Assert.True(PackageGenerator.LoadPackageInfoFromFiles(Path.Combine(_dir, "app") + "/", out var fromFiles));
        Assert.Equal("app", fromFiles.Product);
        Assert.Equal(File.GetLastWriteTime(Path.Combine(_dir, "app/a.txt")), fromFiles.BuildTime);
        Assert.Equal(fromFiles.BuildTime.FromBuildTime(), fromFiles.Version);
        Directory.CreateDirectory(Path.Combine(_dir, "none"));
        Assert.False(PackageGenerator.LoadPackageInfoFromFiles(Path.Combine(_dir, "none"), out _));

        // The two config files are JSON with camelCase keys. A truncated manifest makes the load
        // return false with both outputs null.
        Make("cfg/product-manifest", "{\"product\":\"Cfg\",\"version\":\"1.2.3.4\",\"buildTime\":\"2024-01-02 03:04:05\"}");
        Make("cfg/update-configs", "{\"keepOldFiles\":[\"a.ini\"],\"afterUpdateCommands\":[\"echo\"]}");
        Assert.True(PackageGenerator.LoadPackageInfoFromConfig(Path.Combine(_dir, "cfg"), out var fromCfg, out var cfg));
        Assert.Equal(("Cfg", new Version(1, 2, 3, 4), new DateTime(2024, 1, 2, 3, 4, 5)), (fromCfg.Product, fromCfg.Version, fromCfg.BuildTime));
        Assert.Equal(("a.ini", "echo"), (cfg.KeepOldFiles.Single(), cfg.AfterUpdateCommands.Single()));
        Make("bad/product-manifest", "{\"product\":");
        Assert.False(PackageGenerator.LoadPackageInfoFromConfig(Path.Combine(_dir, "bad"), out var bad, out var noCfg));
        Assert.Null(bad ?? (object)noCfg);

        var asmFolder = Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName;
        // Saves a real assembly carrying a version and the Product and UpdateConfigs attributes.
        // The junk.dll beside it is not an assembly, and reading the folder must still succeed.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("UpdBranded") { Version = new Version(3, 1, 0, 0) }, typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(ProductAttribute).GetConstructor([typeof(string)]), ["Branded"]));
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(UpdateConfigsAttribute).GetConstructor(Type.EmptyTypes), [],
            [typeof(UpdateConfigsAttribute).GetProperty("KeepOldFolders"), typeof(UpdateConfigsAttribute).GetProperty("KeepOldPatterns")],
            [new[] { "data" }, new[] { @"\.log$" }]));
        builder.DefineDynamicModule("UpdBranded");
        builder.Save(Path.Combine(asmFolder, "UpdBranded.dll"));
        File.WriteAllText(Path.Combine(asmFolder, "junk.dll"), "not an assembly");
        Assert.True(PackageGenerator.LoadPackageInfoFromAssemblies(asmFolder, out var fromAsm, out var asmCfg));
        Assert.Equal(("Branded", new Version(3, 1, 0, 0)), (fromAsm.Product, fromAsm.Version));
        Assert.Equal(("data", @"\.log$"), (asmCfg.KeepOldFolders.Single(), asmCfg.KeepOldPatterns.Single()));

        // Combining fills each field from the first manifest that sets it, giving product P,
        // version 1.0 from Q and build time from R, and merges the config lists. With no version
        // anywhere the result is false.
        Assert.True(PackageGenerator.CombinePackageInfo(
            [new Manifest { Product = "P" }, new Manifest { Product = "Q", Version = new Version(1, 0) }, M("R", "9.0")],
            [cfg, asmCfg], out var combined, out var combinedCfg));
        Assert.Equal(("P", new Version(1, 0), new DateTime(2024, 5, 6, 7, 8, 10)), (combined.Product, combined.Version, combined.BuildTime));
        Assert.Equal(("a.ini", "data", "echo"), (combinedCfg.KeepOldFiles.Single(), combinedCfg.KeepOldFolders.Single(), combinedCfg.AfterUpdateCommands.Single()));
        Assert.False(PackageGenerator.CombinePackageInfo([new Manifest { Product = "P" }], [], out _, out _));

        // Besides the folder's own files, the zip holds product-manifest and update-configs at its
        // root.
        var zip = Pack("gen", M("Gen", "1.0"), cfg, "a.txt", "sub/b.txt");
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal(["a.txt", "product-manifest", "sub/b.txt", "update-configs"], z.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // A null manifest throws ArgumentNullException, while a manifest lacking product or
        // version throws PackageGenerateException.
        Assert.Throws<ArgumentNullException>(() => PackageGenerator.GeneratePackage(_dir, zip, null, null));
        Assert.Throws<PackageGenerateException>(() => PackageGenerator.GeneratePackage(_dir, zip, new Manifest { Version = new Version(1, 0) }, null));
        Assert.Throws<PackageGenerateException>(() => PackageGenerator.GeneratePackage(_dir, zip, new Manifest { Product = "P" }, null));
    }

    [Fact]
    public void ReadsPackagesAndInstalledManifest()
    {
        var zip = Pack("p", M("App", "1.2"), new UpdateConfigs { KeepOldFiles = ["k.ini"] }, "a.txt");
        using (var package = Package.FromZipFile(zip))
        {
            var m = package.GetManifest();
            Assert.Equal(("App", new Version(1, 2), new DateTime(2024, 5, 6, 7, 8, 10)), (m.Product, m.Version, m.BuildTime));
            Assert.Equal("k.ini", package.GetUpdateConfigs().KeepOldFiles.Single());
        }

        // An apk carries its manifest under assets/. With no update-configs entry,
        // GetUpdateConfigs returns an empty object rather than failing.
        var apk = Path.Combine(_dir, "app.apk");
        using (var z = ZipFile.Open(apk, ZipArchiveMode.Create))
        {
            z.CreateEntryFromFile(Path.Combine(_dir, "p", "product-manifest"), "assets/product-manifest");
            z.CreateEntry("classes.dex");
        }
        using (var package = Package.FromApkFile(apk))
        {
            Assert.Equal("App", package.GetManifest().Product);
            Assert.True(package.GetUpdateConfigs().IsEmpty());
        }
        // Both packages read the same stream. FromZipStream looks for the manifest at the root, so
        // the apk layout gives FileNotFoundException, and disposing either package leaves the
        // caller's stream open.
        using (var stream = File.OpenRead(apk))
        {
            using (var package = Package.FromApkStream(stream))
                Assert.Equal(new Version(1, 2), package.GetManifest().Version);
            using (var package = Package.FromZipStream(stream))
                Assert.Throws<FileNotFoundException>(() => package.GetManifest());
            Assert.True(stream.CanRead);
        }

        // ReadManifest reads an installed folder's product-manifest and returns null when there is
        // none.
        Assert.Equal("App", Package.ReadManifest(Path.Combine(_dir, "p")).Product);
        Assert.Null(Package.ReadManifest(_dir));
    }

    [Fact]
    public void UpdatesFolderKeepingConfiguredFilesAndBackingUpOldOnes()
    {
        var app = Path.Combine(_dir, "app");
        Make("app/product-manifest", "{\"product\":\"App\",\"version\":\"1.0\"}");
        // The old install mixes files kept by exact name, by folder (with or without a trailing
        // slash) and by regex with files that should be removed.
        foreach (var f in new[] { "old.txt", "keep.ini", "sub/old.txt", "data/d.txt", "logs/deep/a.log", "p/q/kept/d.txt", "p/q/gone.txt" })
            Make("app/" + f, "old");
        var configs = new UpdateConfigs
        {
            KeepOldFiles = ["keep.ini"],
            KeepOldFolders = ["data/", "p/q/kept"],
            KeepOldPatterns = [@"\.log$"],
            BeforeUpdateCommands = ["cp \"$1/old.txt\" \"$1/../before.txt\""],
            AfterUpdateCommands = ["cp \"$1/new.txt\" \"$1/../after.txt\""],
        };
        // ToString begins with "keep:" and the kept files, folders and patterns joined by commas.
        Assert.StartsWith(@"keep:keep.ini,data/,p/q/kept,\.log$ ", configs.ToString());
        var zip = Pack("v2", M("App", "2.0"), configs, "new.txt", "keep.ini", "sub/new.txt");
        var backup = Path.Combine(_dir, "backup.zip");
        using (var package = Package.FromZipFile(zip))
            Updater.Update(app, package, _env, _dir, backup);

        string Read(string f) => File.ReadAllText(Path.Combine(app, f));
        Assert.Equal(("v2:new.txt", "v2:sub/new.txt"), (Read("new.txt"), Read("sub/new.txt")));
        // Kept entries retain their old content; keep.ini does too, although the package ships its
        // own copy.
        Assert.All(new[] { "keep.ini", "data/d.txt", "logs/deep/a.log", "p/q/kept/d.txt" }, f => Assert.Equal("old", Read(f)));
        // Unkept old files are deleted, including p/q/gone.txt beside the kept folder p/q/kept.
        Assert.False(File.Exists(Path.Combine(app, "old.txt")) || File.Exists(Path.Combine(app, "sub/old.txt")) || File.Exists(Path.Combine(app, "p/q/gone.txt")));
        Assert.Equal(("old", "v2:new.txt"), (File.ReadAllText(Path.Combine(_dir, "before.txt")), File.ReadAllText(Path.Combine(_dir, "after.txt"))));
        Assert.Equal(new Version(2, 0), Package.ReadManifest(app).Version);
        using (var z = ZipFile.OpenRead(backup))
            Assert.Equal(["old.txt", "p/q/gone.txt", "product-manifest", "sub/old.txt"], z.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // The shell scripts written to run the commands are deleted afterwards.
        Assert.Empty(Directory.GetFiles(_dir, "*.sh"));

        var fresh = Path.Combine(_dir, "fresh", "app");
        // Updating into a folder that does not exist yet creates it with nested subfolders, and no
        // backup path is needed.
        using (var package = Package.FromZipFile(Pack("v3", M("New", "1.0"), null, "s/t/u.txt")))
            Updater.Update(fresh, package, _env, _dir);
        Assert.Equal("v3:s/t/u.txt", File.ReadAllText(Path.Combine(fresh, "s/t/u.txt")));
    }

    [Fact]
    public void RefusesOtherProductDowngradeAndFailingCommand()
    {
        var app = Path.Combine(_dir, "app");
        Make("app/product-manifest", "{\"product\":\"App\",\"version\":\"3.0\"}");
        Make("app/a.txt", "old");
        void Update(string zip)
        {
            using var package = Package.FromZipFile(zip);
            Updater.Update(app, package, _env, _dir);
        }
        // A different product or a lower version is refused before any file is touched.
        Assert.Throws<ProductDifferentException>(() => Update(Pack("other", M("Other", "4.0"))));
        Assert.Throws<InvalidVersionException>(() => Update(Pack("old", M("App", "2.9"))));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.txt")));
        // An equal version is accepted. The failing after-command surfaces as ArgumentException
        // only once the files have already been replaced, so a.txt is gone and the new
        // update-configs is in place.
        Assert.Throws<ArgumentException>(() => Update(Pack("fail", M("App", "3.0"), new UpdateConfigs { AfterUpdateCommands = ["exit 3"] })));
        Assert.False(File.Exists(Path.Combine(app, "a.txt")));
        Assert.True(File.Exists(Path.Combine(app, "update-configs")));

        // The dangling link makes the update fail with IOException, yet the backup zip must still
        // open as a complete archive.
        File.CreateSymbolicLink(Path.Combine(app, "dangling"), Path.Combine(_dir, "nowhere"));
        var backup = Path.Combine(_dir, "b.zip");
        using (var package = Package.FromZipFile(Pack("v4", M("App", "3.0"))))
            Assert.ThrowsAny<IOException>(() => Updater.Update(app, package, _env, _dir, backup));
        using (ZipFile.OpenRead(backup)) { }
    }

    [Fact]
    public void TransformsPackageWithOverlaysIconsAndReplacements()
    {
        // Only conf/app.txt is written with a UTF-8 byte order mark, and app.exe is empty.
        var input = Path.Combine(_dir, "in.zip");
        using (var z = ZipFile.Open(input, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("conf/app.txt").Open(), new UTF8Encoding(true))) w.Write("name=Old\nOld");
            using (var w = new StreamWriter(z.CreateEntry("plain.txt").Open())) w.Write("Old");
            z.CreateEntry("app.exe");
        }
        // The transform folder holds files/ to overlay entries, icons/<exe>.ico to retarget
        // executables and replaces/<path> with JSON regex rules. Icons and rules for entries the
        // package lacks are ignored.
        Make("t/files/conf/extra.txt", "extra");
        Make("t/files/app.exe", "new exe");
        Make("t/icons/app.exe.ico", "icon");
        Make("t/icons/missing.exe.ico", "icon");
        var rule = "{\"Replacements\":[{\"Regex\":\"^name=Old\",\"ReplaceWith\":\"name=New\"}]}";
        Make("t/replaces/conf/app.txt", rule);
        Make("t/replaces/plain.txt", "{\"Replacements\":[{\"Regex\":\"O(l)d\",\"ReplaceWith\":\"Ne$1\"}]}");
        Make("t/replaces/none.txt", rule);
        var temp = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        var output = Path.Combine(_dir, "out.zip");

        new PackageTransformer(input, output, Path.Combine(_dir, "t"), _env, temp + "/").Transform();

        using (var z = ZipFile.OpenRead(output))
        {
            string Read(string name) { using var r = new StreamReader(z.GetEntry(name).Open(), Encoding.Latin1, false); return r.ReadToEnd(); }
            // Reading as Latin1 exposes the raw bytes: the BOM survives, and only the first line
            // matches "^name=Old".
            Assert.Equal("\u00EF\u00BB\u00BFname=New\nOld", Read("conf/app.txt"));
            // In plain.txt the rule "O(l)d" with "Ne$1" turns "Old" into "Nel".
            Assert.Equal(("Nel", "extra", "new exe"), (Read("plain.txt"), Read("conf/extra.txt"), Read("app.exe")));
            // Four entries: the three originals plus the overlay's conf/extra.txt.
            Assert.Equal(4, z.Entries.Count);
        }
        // The icon is applied to the exe extracted into the temp folder, and that folder is
        // emptied afterwards.
        Assert.Equal([Path.Combine(temp, "app.exe")], _env.Icons);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));

        // When commands/unzip.sh and zip.sh exist, the transformer runs them instead of its own
        // zip handling. unzip gets the input and a work folder, and zip gets a folder and the
        // output. These scripts copy the input in and list the tree, so the output text names
        // in.zip even with a space in the temp path.
        Make("c/commands/unzip.sh", "mkdir -p \"$2/d\" && cp \"$1\" \"$2/d/in.zip\"");
        Make("c/commands/zip.sh", "ls -R \"$1\" > \"$2\"");
        var spaced = Directory.CreateDirectory(Path.Combine(_dir, "tmp 2")).FullName;
        new PackageTransformer(input, output + " 2", Path.Combine(_dir, "c"), _env, spaced).Transform();
        Assert.Contains("in.zip", File.ReadAllText(output + " 2"));
    }
}
