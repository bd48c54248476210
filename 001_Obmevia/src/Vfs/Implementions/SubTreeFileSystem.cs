/*
 * Exposes one folder of another IFileSystem as a file system of its own. Each call canonicalizes
 * the caller's path, rebases it under the stored root with ToInner, and forwards it to the inner
 * system. Listings come back through FromInner, so callers see paths relative to that folder.
 * VFile and VDirectory handles are bound to this wrapper rather than the inner system, so later
 * operations on them keep the mapping. Disposal reaches the inner system only when ownership was
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obmevia.Vfs.Implementions
{
    /// <summary>
    /// 以另一文件系统中的某个文件夹为根目录的文件系统
    /// </summary>
    public class SubTreeFileSystem : IFileSystem, IDisposable
    {
        private readonly IFileSystem _inner;
        private readonly VPath _root;
        private readonly bool _ownsInner;

        /// <param name="inner">内部文件系统</param>
        /// <param name="root">内部文件系统中作为根目录的文件夹</param>
        /// <param name="ownsInner">释放时是否一并释放内部文件系统</param>
        public SubTreeFileSystem(IFileSystem inner, VPath root, bool ownsInner)
        {
            _inner = inner;
            // Canonicalized once by the inner system, so ToInner and FromInner can append to and
            // compare against one fixed form.
            _root = inner.GetCanonicalPath(root);
            _ownsInner = ownsInner;
        }

        private VPath ToInner(VPath path)
        {
            path = GetCanonicalPath(path);
            // Example: with root /data/, the relative path a/b.txt first becomes /a/b.txt, and its
            // part below the root is appended to give /data/a/b.txt. The root itself maps straight
            // to _root.
            return path.IsRoot ? _root : _root.Append(path.RemoveParent(VPath.Root));
        }

        private VPath FromInner(VPath path)
        {
            // Inverse of ToInner for paths returned by inner listings: the folder itself becomes
            // the root, and anything below it loses the _root prefix and is re-hung under
            // VPath.Root.
            return path == _root ? VPath.Root : VPath.Root.Append(path.RemoveParent(_root));
        }

        public bool FileExists(VPath path) => _inner.FileExists(ToInner(path));

        public bool DirectoryExists(VPath path) => _inner.DirectoryExists(ToInner(path));

        public VInfo GetFileInfo(VPath path) => _inner.GetFileInfo(ToInner(path));

        public Stream OpenRead(VPath path) => _inner.OpenRead(ToInner(path));

        public Stream Open(VPath path) => _inner.Open(ToInner(path));

        public Stream OpenWrite(VPath path, bool createIfNotExists, bool truncate) => _inner.OpenWrite(ToInner(path), createIfNotExists, truncate);

        public VPath GetCanonicalPath(VPath path) => path.IsRelative ? VPath.Root.Append(path) : path.Normalize();

        public void DeleteFile(VPath path) => _inner.DeleteFile(ToInner(path));

        public void DeleteDirectory(VPath path) => _inner.DeleteDirectory(ToInner(path));

        public void CreateDirectory(VPath path) => _inner.CreateDirectory(ToInner(path));

        public IEnumerable<VPath> GetFiles(VPath path) => _inner.GetFiles(ToInner(path)).Select(FromInner);

        public IEnumerable<VPath> GetDirectories(VPath path) => _inner.GetDirectories(ToInner(path)).Select(FromInner);

        public VFile GetFile(VPath path) => new VFile(this, GetCanonicalPath(path));

        public VDirectory GetDirectory(VPath path) => new VDirectory(this, GetCanonicalPath(path));

        public void Dispose()
        {
            if (_ownsInner && _inner is IDisposable inner)
                inner.Dispose();
        }
    }
}
