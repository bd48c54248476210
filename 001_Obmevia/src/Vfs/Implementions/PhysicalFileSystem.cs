/*
 * Maps virtual paths onto a folder on the local disk: each virtual path is made canonical, split
 * into segments and joined under the root folder, and each file or directory call then goes to
 * System.IO on that physical path. Most calls that need an existing entry check for it first and
 * throw EntryNotFoundException. VirtualPathFromPhysicalPath goes the other way, for paths inside
 * the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obmevia.Vfs.Implementions
{
    /// <summary>
    /// 以本机文件夹为根目录的文件系统
    /// </summary>
    public class PhysicalFileSystem : IFileSystem
    {
        private readonly string _folder;

        private PhysicalFileSystem(string folder)
        {
            // Trailing separators are trimmed so the root can be compared and prefixed with
            // exactly one separator; for example "C:\data\" becomes "C:\data".
            _folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// 以指定文件夹为根目录，虚拟路径经 Path.Combine 映射为本机路径
        /// </summary>
        public static PhysicalFileSystem Windows(string folder)
        {
            return new PhysicalFileSystem(folder);
        }

        /// <summary>
        /// 本机路径转为虚拟路径，路径不在根目录下时抛出 ArgumentException
        /// </summary>
        public VPath VirtualPathFromPhysicalPath(string path, bool isFile)
        {
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Only the root itself as a directory maps to the virtual root; asked for as a file it
            // falls through and fails the prefix test.
            if (fullPath == _folder && !isFile)
                return VPath.Root;
            // Adding the separator keeps a sibling such as C:\database from matching root C:\data;
            // the comparison is ordinal, so case-sensitive.
            var prefix = _folder + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new ArgumentException($"{path} 不在 {_folder} 中。", nameof(path));
            // Example: root C:\data and C:\data\a\b.txt as a file give segments a and b.txt,
            // appended under the virtual root.
            var segments = fullPath.Substring(prefix.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return VPath.Root.Append(new VPath(segments, isFile));
        }

        /// <summary>
        /// 虚拟路径转为本机路径
        /// </summary>
        public string PhysicalPathFromVirtualPath(VPath path)
        {
            // Empty entries are dropped, so separators at the start or end of the text add no
            // segments and the root maps to the folder itself; for example /a/b/ becomes
            // C:\data\a\b.
            var segments = GetCanonicalPath(path).PathText.Split(new[] { VPath.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            return Path.Combine(new[] { _folder }.Concat(segments).ToArray());
        }

        /// <summary>
        /// File.Exists is false for a directory, and Directory.Exists below is false for a file.
        /// </summary>
        public bool FileExists(VPath path) => File.Exists(PhysicalPathFromVirtualPath(path));

        public bool DirectoryExists(VPath path) => Directory.Exists(PhysicalPathFromVirtualPath(path));

        public VInfo GetFileInfo(VPath path)
        {
            var info = new FileInfo(PhysicalPathFromVirtualPath(path));
            if (!info.Exists) throw new EntryNotFoundException(this, path);
            return new VInfo(info.CreationTime, info.LastWriteTime, info.Length);
        }

        public Stream OpenRead(VPath path)
        {
            if (!FileExists(path)) throw new EntryNotFoundException(this, path);
            return File.OpenRead(PhysicalPathFromVirtualPath(path));
        }

        public Stream Open(VPath path)
        {
            if (!FileExists(path)) throw new EntryNotFoundException(this, path);
            return File.Open(PhysicalPathFromVirtualPath(path), FileMode.Open, FileAccess.ReadWrite);
        }

        public Stream OpenWrite(VPath path, bool createIfNotExists, bool truncate)
        {
            path = GetCanonicalPath(path);
            // A missing file passes only when creation is allowed and its parent directory exists;
            // the exception names the parent when creation was asked, otherwise the file.
            if (!FileExists(path) && (!createIfNotExists || !DirectoryExists(path.ParentPath)))
                throw new EntryNotFoundException(this, createIfNotExists ? path.ParentPath : path);
            // FileMode.Create empties an existing file; OpenOrCreate keeps its contents, and
            // writing starts at offset 0.
            var mode = truncate ? FileMode.Create : FileMode.OpenOrCreate;
            return File.Open(PhysicalPathFromVirtualPath(path), mode, FileAccess.Write);
        }

        public VPath GetCanonicalPath(VPath path) => path.IsRelative ? VPath.Root.Append(path) : path.Normalize();

        public void DeleteFile(VPath path)
        {
            if (!FileExists(path)) throw new EntryNotFoundException(this, path);
            File.Delete(PhysicalPathFromVirtualPath(path));
        }

        public void DeleteDirectory(VPath path)
        {
            if (!DirectoryExists(path)) throw new EntryNotFoundException(this, path);
            // Non-recursive, so a directory that still has entries makes Directory.Delete throw
            // IOException.
            Directory.Delete(PhysicalPathFromVirtualPath(path), false);
        }

        public void CreateDirectory(VPath path)
        {
            // No existence check: missing parents are created and an existing directory is left as
            // it is.
            Directory.CreateDirectory(PhysicalPathFromVirtualPath(path));
        }

        public IEnumerable<VPath> GetFiles(VPath path)
        {
            path = GetCanonicalPath(path);
            if (!DirectoryExists(path)) throw new EntryNotFoundException(this, path);
            // Each physical file name becomes a file path directly under the canonical directory.
            return Directory.GetFiles(PhysicalPathFromVirtualPath(path)).Select(x => path.AppendFile(Path.GetFileName(x)));
        }

        public IEnumerable<VPath> GetDirectories(VPath path)
        {
            path = GetCanonicalPath(path);
            if (!DirectoryExists(path)) throw new EntryNotFoundException(this, path);
            return Directory.GetDirectories(PhysicalPathFromVirtualPath(path)).Select(x => path.AppendDirectory(Path.GetFileName(x)));
        }

        /// <summary>
        /// No existence check, so the returned file may not exist.
        /// </summary>
        public VFile GetFile(VPath path) => new VFile(this, GetCanonicalPath(path));

        public VDirectory GetDirectory(VPath path) => new VDirectory(this, GetCanonicalPath(path));
    }
}
