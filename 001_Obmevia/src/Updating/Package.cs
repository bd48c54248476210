/*
 * Opens an update package as a read-only virtual file system over a zip archive and reads the two
 * JSON documents at its root: the product manifest and the update settings. The static factory
 * methods are the only way to build an instance. The APK variants re-root the view at the
 * archive's assets directory, so the same root-level lookups work for them. Dispose disposes the
 * file system when it is disposable, so callers should keep the package alive while they use
 * GetFileSystem's result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Obmevia.Json;
using Obmevia.Vfs;
using Obmevia.Vfs.Implementions;

namespace Obmevia.Updating
{
    /// 应用更新包
    public class Package : IDisposable
    {
        /// <summary>
        /// These are also the names PackageGenerator writes into the source folder, so both files
        /// sit at the archive root where these readers look.
        /// </summary>
        internal const string ManifestFileName = "product-manifest";
        internal const string UpdateConfigsFileName = "update-configs";

        private readonly IFileSystem _fs;

        private Package(IFileSystem fs)
        {
            _fs = fs;
        }

        /// 从文件路径加载
        public static Package FromZipFile(string filePath)
        {
            var fs = new ZipFileSystem(System.IO.Compression.ZipFile.OpenRead(filePath));
            return new Package(fs);
        }

        /// 从流加载
        public static Package FromZipStream(Stream stream)
        {
            // leaveOpen is true, so disposing the package leaves the caller's stream open and the
            // caller keeps ownership of it.
            var fs = new ZipFileSystem(new ZipArchive(stream, ZipArchiveMode.Read, true));
            return new Package(fs);
        }

        /// 从文件路径加载
        public static Package FromApkFile(string filePath)
        {
            var fs = new ZipFileSystem(System.IO.Compression.ZipFile.OpenRead(filePath));
            var subFs = new SubTreeFileSystem(fs, VPath.Root.AppendDirectory("assets"), true);
            return new Package(subFs);
        }

        /// 从流加载
        public static Package FromApkStream(Stream stream)
        {
            var fs = new ZipFileSystem(new ZipArchive(stream, ZipArchiveMode.Read, true));
            var subFs = new SubTreeFileSystem(fs, VPath.Root.AppendDirectory("assets"), true);
            return new Package(subFs);
        }

        /// 获取产品信息清单
        public Manifest GetManifest()
        {
            // A missing manifest is an error here, unlike the update settings below, which fall
            // back to a default instance.
            var file = _fs.GetFile(VPath.Root.AppendFile(ManifestFileName));
            if (!file.Exists)
                throw new FileNotFoundException("未找到文件 product-manifest ", ManifestFileName);
            using (var sr = new StreamReader(file.OpenRead(), Encoding.UTF8))
            {
                return JsonSerialization.FromString<Manifest>(sr.ReadToEnd());
            }
        }

        /// 获取更新配置
        public UpdateConfigs GetUpdateConfigs()
        {
            var file = _fs.GetFile(VPath.Root.AppendFile(UpdateConfigsFileName));
            if (file == null || !file.Exists)
            {
                return new UpdateConfigs();
            }
            using (var sr = new StreamReader(file.OpenRead(), Encoding.UTF8))
            {
                return JsonSerialization.FromString<UpdateConfigs>(sr.ReadToEnd());
            }
        }

        /// 获取虚拟文件系统
        public IFileSystem GetFileSystem()
        {
            return _fs;
        }
        
        /// <summary>
        /// Reads the manifest from a plain folder on disk instead of an archive, returning null
        /// rather than throwing when the file is absent.
        /// </summary>
        public static Manifest ReadManifest(string targetFolder)
        {
            var mfile = Path.Combine(targetFolder, ManifestFileName);
            if (!File.Exists(mfile))
                return null;
            var manifestJson = File.ReadAllText(mfile, Encoding.UTF8);
            return JsonSerialization.FromString<Manifest>(manifestJson);
        }

        public void Dispose()
        {
            if (_fs is IDisposable fs)
                fs.Dispose();
        }
    }
}
