/*
 * Presents an opened ZipArchive as a read-only file system. The constructor indexes the entries
 * once into a path-to-entry map for files and a set of folders, and every later query is answered
 * from those two collections. Reads open the entry's own stream. Open and every write, delete and
 * create call throw NotSupportedException. Disposing this object disposes the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Obmevia.Vfs.Implementions
{
    /// <summary>
    /// 只读的 zip 文件系统，文件夹由条目名称推出
    /// </summary>
    public class ZipFileSystem : IFileSystem, IDisposable
    {
        private readonly ZipArchive _archive;
        private readonly Dictionary<VPath, ZipArchiveEntry> _files = new Dictionary<VPath, ZipArchiveEntry>();
        /// <summary>
        /// Seeded with the root, so even an empty archive has one listable folder.
        /// </summary>
        private readonly HashSet<VPath> _directories = new HashSet<VPath> { VPath.Root };

        public ZipFileSystem(ZipArchive archive)
        {
            _archive = archive;
            foreach (var entry in archive.Entries)
            {
                // Entry names have no leading separator, so one is prepended to make each key
                // absolute and comparable with canonical paths.
                var path = new VPath(VPath.DirectorySeparator + entry.FullName);
                // A repeated entry name keeps the last entry seen.
                if (path.IsFile)
                    _files[path] = entry;
                else
                    _directories.Add(path);
                // Adds every ancestor, so folders without an entry of their own still exist:
                // a/b/c.txt yields the folders a/b, a and the root.
                for (; path.HasParent; path = path.ParentPath)
                    _directories.Add(path.ParentPath);
            }
        }

        public bool FileExists(VPath path) => _files.ContainsKey(GetCanonicalPath(path));

        public bool DirectoryExists(VPath path) => _directories.Contains(GetCanonicalPath(path));

        public VInfo GetFileInfo(VPath path)
        {
            var entry = GetEntry(path);
            // ZipArchiveEntry carries only LastWriteTime, so that one value is passed for both
            // time fields.
            return new VInfo(entry.LastWriteTime.LocalDateTime, entry.LastWriteTime.LocalDateTime, entry.Length);
        }

        public Stream OpenRead(VPath path) => GetEntry(path).Open();

        public Stream Open(VPath path) => throw new NotSupportedException();

        public Stream OpenWrite(VPath path, bool createIfNotExists, bool truncate) => throw new NotSupportedException();

        public VPath GetCanonicalPath(VPath path) => path.IsRelative ? VPath.Root.Append(path) : path.Normalize();

        public void DeleteFile(VPath path) => throw new NotSupportedException();

        public void DeleteDirectory(VPath path) => throw new NotSupportedException();

        public void CreateDirectory(VPath path) => throw new NotSupportedException();

        public IEnumerable<VPath> GetFiles(VPath path) => GetChildren(_files.Keys, path);

        public IEnumerable<VPath> GetDirectories(VPath path) => GetChildren(_directories, path);

        public VFile GetFile(VPath path) => new VFile(this, GetCanonicalPath(path));

        public VDirectory GetDirectory(VPath path) => new VDirectory(this, GetCanonicalPath(path));

        public void Dispose()
        {
            _archive.Dispose();
        }

        private ZipArchiveEntry GetEntry(VPath path)
        {
            if (!_files.TryGetValue(GetCanonicalPath(path), out var entry))
                throw new EntryNotFoundException(this, path);
            return entry;
        }

        private IEnumerable<VPath> GetChildren(IEnumerable<VPath> entries, VPath path)
        {
            path = GetCanonicalPath(path);
            if (!_directories.Contains(path)) throw new EntryNotFoundException(this, path);
            // Returns only direct children, sorted and copied into a list, so enumerating the
            // result again gives the same items. An unknown folder throws instead of yielding
            // nothing.
            return entries.Where(x => x.HasParent && x.ParentPath == path).OrderBy(x => x).ToList();
        }
    }
}
