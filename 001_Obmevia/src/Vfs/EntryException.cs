/*
 * Two exception types for virtual file system lookups: one for a missing entry and one for an
 * entry that already exists. Each keeps the file system and path it was raised for. Each builds
 * its Message from the path alone, since the base Exception is given no message.
 */
using System;

namespace Obmevia.Vfs
{
    /// <summary>
    /// 表示文件或文件夹不存在的异常
    /// </summary>
    public class EntryNotFoundException : Exception
    {
        /// <summary>
        /// Kept so a handler can tell which file system the path belongs to; it does not appear in
        /// Message.
        /// </summary>
        private readonly IFileSystem _fs;
        private readonly VPath _path;

        public EntryNotFoundException(IFileSystem fs, VPath path)
        {
            _fs = fs;
            _path = path;
        }

        /// <summary>
        /// 发生异常的文件系统
        /// </summary>
        public IFileSystem Fs
        {
            get { return _fs; }
        }

        /// <summary>
        /// 不存在的文件或文件夹
        /// </summary>
        public VPath Path
        {
            get { return _path; }
        }

        public override string Message
        {
            get { return string.Format("{0} 不存在。", _path); }
        }
    }

    /// <summary>
    /// 表示文件或文件夹已存在的异常
    /// </summary>
    public class EntryAlreadyExistsException : Exception
    {
        private readonly IFileSystem _fs;
        private readonly VPath _path;

        public EntryAlreadyExistsException(IFileSystem fs, VPath path)
        {
            _fs = fs;
            _path = path;
        }

        /// <summary>
        /// 发生异常的文件系统
        /// </summary>
        public IFileSystem Fs
        {
            get { return _fs; }
        }

        /// <summary>
        /// 已经存在的文件或文件夹
        /// </summary>
        public VPath Path
        {
            get { return _path; }
        }

        public override string Message
        {
            get { return string.Format("{0} 已经存在。", _path); }
        }
    }
}
