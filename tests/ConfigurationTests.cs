/*
 * Checks the configuration builder extensions that mount a source under a section prefix and that
 * load each file in a folder as its own section. Each test gets a fresh temp folder, which Dispose
 * deletes recursively.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Obmevia.Configuration;
using Xunit;

namespace Tests;

public sealed class ConfigurationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("config-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string[] Keys(IConfiguration c) => c.GetChildren().Select(x => x.Key).ToArray();

    [Fact]
    public void SourcesMountedUnderSectionPaths()
    {
        var json = Path.Combine(_dir, "db.json");
        File.WriteAllText(json, """{"Host":"h","Pool":{"Max":"9"}}""");
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["Name"] = "root" })
            .AddSection<MemoryConfigurationSource>("Server:", s => s.InitialData = new Dictionary<string, string> { ["Port"] = "80" })
            .AddSection("Data:Db", b => b.AddJsonFile(json))
            .Build();

        // Keys under the mounted prefix match case-insensitively, and the trailing colon in
        // Server: adds no empty level. Nothing leaks to the root, so Port alone is null.
        Assert.Equal("80", config["server:PORT"]);
        Assert.Null(config["Port"]);
        Assert.Equal("h", config["Data:Db:Host"]);
        Assert.Equal("9", config.GetSection("Data:Db:Pool")["Max"]);
        Assert.Equal("root", config["Name"]);
        // Root children come back sorted, mixing the mounted sections with the plain in-memory
        // key.
        Assert.Equal(new[] { "Data", "Name", "Server" }, Keys(config));
        Assert.Equal(new[] { "Db" }, Keys(config.GetSection("Data")));
        Assert.Equal(new[] { "Host", "Pool" }, Keys(config.GetSection("Data:Db")));
        Assert.Equal(new[] { "Max" }, Keys(config.GetSection("Data:Db:Pool")));
    }

    [Fact]
    public void DirectoryFilesLoadedEachAsASection()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "conf", "sub"));
        void Write(string name, string text) => File.WriteAllText(Path.Combine(_dir, "conf", name), text);
        Write("app.json", """{"A":"1"}""");
        Write("mail.xml", "<config><Host>x</Host></config>");
        Write("db.ini", "[Main]\nPort=5\n");
        Write("notes.txt", "ignored");
        Write("sub/extra.json", """{"B":"2"}""");

        // Each JSON, XML and INI file becomes a section named after the file without its
        // extension. The XML root element adds no level, the INI header Main does, the .txt file
        // is skipped, and a subfolder adds a nested section.
        var config = new ConfigurationBuilder().SetBasePath(_dir).AddDirectory("conf", "Files", subDirectories: true).Build();
        Assert.Equal("1", config["Files:app:A"]);
        Assert.Equal("x", config["Files:mail:Host"]);
        Assert.Equal("5", config["Files:db:Main:Port"]);
        Assert.Equal("2", config["Files:sub:extra:B"]);
        Assert.Equal(new[] { "app", "db", "mail", "sub" }, Keys(config.GetSection("Files")));

        // With unifiedSection the files merge at the root. B from extra.json is absent because
        // subDirectories is left at its default here.
        config = new ConfigurationBuilder().SetBasePath(_dir).AddDirectory("conf", unifiedSection: true).Build();
        Assert.Equal(new[] { "A", "Host", "Main" }, Keys(config));
        Assert.Equal("5", config["Main:Port"]);
    }
}
