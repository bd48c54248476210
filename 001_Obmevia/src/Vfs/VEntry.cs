/*
 * Base for virtual file and directory entries. It binds a path to the file system holding it, and
 * Exists asks that file system whether the path is present.
 */
using System.IO;

namespace Obmevia.Vfs
{
    public abstract class VEntry
    {
        private readonly IFileSystem _fs;
        private readonly VPath _path;

        internal VEntry(IFileSystem fs, VPath path)
        {
            _fs = fs;
            _path = path;
        }

        /// <summary>
        /// 路径
        /// </summary>
        public VPath Path
        {
            get { return _path; }
        }

        /// <summary>
        /// 文件系统
        /// </summary>
        public IFileSystem FileSystem
        {
            get { return _fs; }
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        public bool Exists
        {
            get
            {
                // A path not marked as a directory is checked as a file, so the kind of check
                // comes from the path, not from what is stored.
                if (!Path.IsDirectory)
                    return FileSystem.FileExists(Path);
                return FileSystem.DirectoryExists(Path);
            }
        }
    }
}
