/*
 * Extension methods that read, write, append, copy and move through an IFileSystem, plus thin
 * VFile and VDirectory wrappers and an emptiness test. All content passes through streams from
 * fs.OpenRead and fs.OpenWrite, and text methods encode strings and write the encoding's preamble
 * themselves. Moves are copies followed by deletes. Directory copy and move validate in a public
 * method before handing off to a recursive private helper. Each synchronous method has an async
 * twin doing the same steps in the same order, awaiting with ConfigureAwait(false) so
 * continuations do not need the caller's context.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obmevia.IO;
using Obmevia.Text;

namespace Obmevia.Vfs
{
    /// <summary>
    /// Virtual File System的扩展方法
    /// </summary>
    public static class VfsExtensions
    {
        #region byte数组的读写

        /// <summary>
        /// 写入全部数据
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="data">数据，不可以为空，可以为长度为0的byte数组。</param>
        public static void WriteAllBytes(this IFileSystem fs, VPath path, byte[] data)
        {
            // Only fs and data are null-checked; path is a value and is only required to be a file
            // path, so a directory path gets ArgumentException before anything is opened. A
            // zero-length array still opens the path for writing and writes nothing.
            if (fs == null || data == null) throw new ArgumentNullException();
            if (!path.IsFile) throw new ArgumentException();
            // Whole-content writes open with (true, true), while the append methods below pass
            // (true, false) and seek to the end themselves.
            using (var stream = fs.OpenWrite(path, true, true))
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// 异步写入全部数据
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="data">数据，不可以为空，可以为长度为0的byte数组。</param>
        /// <returns>异步操作任务</returns>
        public static async Task WriteAllBytesAsync(this IFileSystem fs, VPath path, byte[] data)
        {
            // Same checks as WriteAllBytes, but because the method is async a failed check faults
            // the returned task instead of throwing at the call.
            if (fs == null || data == null) throw new ArgumentNullException();
            if (!path.IsFile) throw new ArgumentException();
            using (var stream = fs.OpenWrite(path, true, true))
            {
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 读取全部数据
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>读到的byte数组。</returns>
        public static byte[] ReadAllBytes(this IFileSystem fs, VPath path)
        {
            if (fs == null) throw new ArgumentNullException();
            if (!path.IsFile) throw new ArgumentException();
            using (var stream = fs.OpenRead(path))
            {
                // Returns the whole stream as a byte array; the using block disposes the stream
                // after the value is taken.
                return stream.ReadToEnd(4096);
            }
        }

        /// <summary>
        /// 异步读取全部数据
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>读到的byte数组。</returns>
        public static async Task<byte[]> ReadAllBytesAsync(this IFileSystem fs, VPath path)
        {
            if (fs == null) throw new ArgumentNullException();
            if (!path.IsFile) throw new ArgumentException();
            using (var stream = fs.OpenRead(path))
            {
                // The stream stays open until the awaited read finishes and is disposed only then.
                return await stream.ReadToEndAsync(4096).ConfigureAwait(false);
            }
        }

        #endregion

        #region string的读写

        #region UTF-8 without BOM

        /// <summary>
        /// 写入全部文本，使用默认的UTF-8无BOM编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        public static void WriteAllText(this IFileSystem fs, VPath path, string content)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            // The null check is repeated here so a bad argument throws before delegating; the
            // encoding overload does the write, including any preamble that encoding has.
            WriteAllText(fs, path, content, CommonEncodings.UTF8NoBOM);
        }

        /// <summary>
        /// 异步写入全部文本，使用默认的UTF-8无BOM编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        public static Task WriteAllTextAsync(this IFileSystem fs, VPath path, string content)
        {
            // No checks here: the async overload does them. A null fs or content therefore comes
            // back as a faulted task rather than an exception thrown from this call.
            return WriteAllTextAsync(fs, path, content, CommonEncodings.UTF8NoBOM);
        }

        /// <summary>
        /// 附加全部文本，使用默认的UTF-8无BOM编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        public static void AppendAllText(this IFileSystem fs, VPath path, string content)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            // No preamble is written in this overload, and path is not checked for IsFile; the
            // text bytes are added after whatever the file already holds.
            using (var stream = fs.OpenWrite(path, true, false))
            {
                // Moving to the end before writing makes new bytes follow existing content instead
                // of overwriting it from position zero.
                stream.Seek(0, SeekOrigin.End);
                var data = CommonEncodings.UTF8NoBOM.GetBytes(content);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// 异步附加全部文本，使用默认的UTF-8无BOM编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        public static async Task AppendAllTextAsync(this IFileSystem fs, VPath path, string content)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            using (var stream = fs.OpenWrite(path, true, false))
            {
                // Same sequence as AppendAllText: seek to the end, encode, write, flush.
                stream.Seek(0, SeekOrigin.End);
                var data = CommonEncodings.UTF8NoBOM.GetBytes(content);
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
        }

        #endregion

        #region 指定编码

        /// <summary>
        /// 写入全部文本
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        public static void WriteAllText(this IFileSystem fs, VPath path, string content, Encoding encoding)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            // GetBytes does not include the byte order mark, so the preamble is fetched separately
            // and written first. Both arrays are built before the file is opened, so an encoding
            // failure leaves the file untouched. Example: Encoding.UTF8 with "ab" writes 3
            // preamble bytes, then 2 text bytes, 5 in all; an encoding with an empty preamble
            // writes only the 2.
            var preamble = encoding.GetPreamble();
            var data = encoding.GetBytes(content);
            using (var stream = fs.OpenWrite(path, true, true))
            {
                if (preamble.Length > 0)
                    stream.Write(preamble, 0, preamble.Length);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// 异步写入全部文本
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        /// <param name="encoding">编码</param>
        public static async Task WriteAllTextAsync(this IFileSystem fs, VPath path, string content, Encoding encoding)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            // Same order as the synchronous overload: encode first, then preamble, then text, then
            // flush.
            var preamble = encoding.GetPreamble();
            var data = encoding.GetBytes(content);
            using (var stream = fs.OpenWrite(path, true, true))
            {
                if (preamble.Length > 0)
                    await stream.WriteAsync(preamble, 0, preamble.Length).ConfigureAwait(false);
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 附加全部文本，文件为空时先写入编码的前导字节
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        /// <param name="encoding">编码</param>
        public static void AppendAllText(this IFileSystem fs, VPath path, string content, Encoding encoding)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            using (var stream = fs.OpenWrite(path, true, false))
            {
                // The preamble goes in only when the file is empty at open time, so repeated
                // appends place it once at the very start and never mid-file. Example: appending
                // "ab" with Encoding.UTF8 to an empty file writes 3 + 2 bytes. A second append of
                // "c" sees Length 5 and adds only 1 byte.
                if (stream.Length == 0)
                {
                    var preamble = encoding.GetPreamble();
                    if (preamble.Length > 0)
                        stream.Write(preamble, 0, preamble.Length);
                }
                // Needed for a non-empty file, where the stream starts at position zero; after a
                // preamble write the position is already at the end.
                stream.Seek(0, SeekOrigin.End);
                var data = encoding.GetBytes(content);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// 异步附加全部文本，文件为空时先写入编码的前导字节
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <param name="content">内容，不可以为空，但是可以是""。</param>
        /// <param name="encoding">编码</param>
        public static async Task AppendAllTextAsync(this IFileSystem fs, VPath path, string content, Encoding encoding)
        {
            if (fs == null || content == null) throw new ArgumentNullException();
            using (var stream = fs.OpenWrite(path, true, false))
            {
                // As in the synchronous overload, Length is read before anything is written, so
                // the preamble check sees the file as it was opened.
                if (stream.Length == 0)
                {
                    var preamble = encoding.GetPreamble();
                    if (preamble.Length > 0)
                        await stream.WriteAsync(preamble, 0, preamble.Length).ConfigureAwait(false);
                }
                stream.Seek(0, SeekOrigin.End);
                var data = encoding.GetBytes(content);
                await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
        }

        #endregion

        #region 读这些全部文本，默认UTF-8

        /// <summary>
        /// 读取全部文本，使用默认的UTF-8编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>内容。</returns>
        public static string ReadAllText(this IFileSystem fs, VPath path)
        {
            // Reads with Encoding.UTF8 while the default writers use the no-BOM encoding. The
            // StreamReader below detects a byte order mark, so text written with or without a
            // UTF-8 BOM reads back the same.
            return ReadAllText(fs, path, Encoding.UTF8);
        }

        /// <summary>
        /// 读取全部文本，使用默认的UTF-8编码
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>内容。</returns>
        public static Task<string> ReadAllTextAsync(this IFileSystem fs, VPath path)
        {
            return ReadAllTextAsync(fs, path, Encoding.UTF8);
        }

        #endregion

        #region 读这些全部文本，指定编码

        /// <summary>
        /// 读取全部文本
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>内容。</returns>
        public static string ReadAllText(this IFileSystem fs, VPath path, Encoding encoding)
        {
            // No null checks here. StreamReader(stream, encoding) detects a byte order mark at the
            // start, drops it from the result, and lets it override the given encoding; without
            // one the given encoding is used.
            using (var stream = fs.OpenRead(path))
            {
                return new StreamReader(stream, encoding).ReadToEnd();
            }
        }

        /// <summary>
        /// 异步读取全部文本
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="path">路径，不可以为空。</param>
        /// <returns>内容。</returns>
        public static async Task<string> ReadAllTextAsync(this IFileSystem fs, VPath path, Encoding encoding)
        {
            using (var stream = fs.OpenRead(path))
            {
                // The text is fully read before the using block disposes the underlying stream.
                return await new StreamReader(stream, encoding).ReadToEndAsync().ConfigureAwait(false);
            }
        }

        #endregion

        #endregion

        #region 文件和文件夹的复制、剪切

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static void CopyFile(this IFileSystem fs, VPath source, VPath dest)
        {
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsFile || !dest.IsFile) throw new ArgumentException();
            // Both paths are canonicalized before comparing, so two spellings of the same file are
            // caught and the file is never opened as both source and target.
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            if (source == dest) throw new ArgumentException();
            // The source is opened before the target, so a failure opening the source happens
            // before the target is opened for writing.
            using (var srcStream = fs.OpenRead(source))
            using (var dstStream = fs.OpenWrite(dest, true, true))
            {
                srcStream.CopyTo(dstStream);
                dstStream.Flush();
            }
        }

        /// <summary>
        /// 异步复制文件
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static async Task CopyFileAsync(this IFileSystem fs, VPath source, VPath dest)
        {
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsFile || !dest.IsFile) throw new ArgumentException();
            // Same checks and order as CopyFile; only the stream copy and flush are awaited.
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            if (source == dest) throw new ArgumentException();
            using (var srcStream = fs.OpenRead(source))
            using (var dstStream = fs.OpenWrite(dest, true, true))
            {
                await srcStream.CopyToAsync(dstStream).ConfigureAwait(false);
                await dstStream.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="from">源文件，不可以为空。</param>
        /// <param name="to">目标文件，不可以为空。</param>
        public static void MoveFile(this IFileSystem fs, VPath from, VPath to)
        {
            // A move is a full copy followed by a delete, not a rename. If the copy throws, the
            // delete is never reached and the source stays. Because CopyFile rejects paths that
            // canonicalize to the same file, the delete cannot remove the only copy.
            CopyFile(fs, from, to);
            fs.DeleteFile(from);
        }

        /// <summary>
        /// 异步移动文件
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="from">源文件，不可以为空。</param>
        /// <param name="to">目标文件，不可以为空。</param>
        public static async Task MoveFileAsync(this IFileSystem fs, VPath from, VPath to)
        {
            // The delete runs only after the awaited copy completes without error; the delete
            // itself is synchronous.
            await CopyFileAsync(fs, from, to).ConfigureAwait(false);
            fs.DeleteFile(from);
        }

        /// <summary>
        /// 复制文件夹
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        /// <param name="recursive">是否递归子文件夹</param>
        public static void CopyDirectory(this IFileSystem fs, VPath source, VPath dest, bool recursive)
        {
            // Validation order: both must be directory paths; their canonical forms must differ
            // and dest must not lie inside source; source must exist and dest must not. All of it
            // runs before anything is created, so a rejected call changes nothing.
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsDirectory || !dest.IsDirectory) throw new ArgumentException();
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            // A dest inside source is refused because the helper creates dest first and then lists
            // source, so the new folder would turn up among source's subdirectories. Example:
            // recursively copying /a/ to /a/b/ would create /a/b/, then copy it into /a/b/b/, then
            // /a/b/b/b/, without end.
            if (source == dest || source.IsAncestorOf(dest))
                throw new ArgumentException();
            if (!fs.DirectoryExists(source))
                throw new EntryNotFoundException(fs, source);
            // An existing dest gets InvalidOperationException, so a copy never merges into or
            // writes over a directory.
            if (fs.DirectoryExists(dest))
                throw new InvalidOperationException();
            InternalCopyDirectory(fs, source, dest, recursive);
        }

        private static void InternalCopyDirectory(IFileSystem fs, VPath source, VPath dest, bool recursive)
        {
            // Creates dest before listing source. Each entry keeps its Name under dest: source /a/
            // holding x.txt and sub/, copied to /b/, gives /b/x.txt and, when recursive, /b/sub/
            // with its contents.
            fs.CreateDirectory(dest);
            foreach (var srcFile in fs.GetFiles(source))
            {
                var dstFile = dest.AppendFile(srcFile.Name);
                // Each file goes through the public CopyFile, so its file-path checks and
                // canonicalization run again for every file.
                CopyFile(fs, srcFile, dstFile);
            }
            if (recursive)
            {
                foreach (var srcDir in fs.GetDirectories(source))
                {
                    var dstDir = dest.AppendDirectory(srcDir.Name);
                    InternalCopyDirectory(fs, srcDir, dstDir, true);
                }
            }
        }

        /// <summary>
        /// 异步复制文件夹
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        /// <param name="recursive">是否递归子文件夹</param>
        public static Task CopyDirectoryAsync(this IFileSystem fs, VPath source, VPath dest, bool recursive)
        {
            // Not async: the checks run synchronously, so a bad argument, a missing source or an
            // existing dest throws at the call. Copy failures arrive through the returned task.
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsDirectory || !dest.IsDirectory) throw new ArgumentException();
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            if (source == dest || source.IsAncestorOf(dest))
                throw new ArgumentException();
            if (!fs.DirectoryExists(source))
                throw new EntryNotFoundException(fs, source);
            if (fs.DirectoryExists(dest))
                throw new InvalidOperationException();
            return InternalCopyDirectoryAsync(fs, source, dest, recursive);
        }

        private static async Task InternalCopyDirectoryAsync(IFileSystem fs, VPath source, VPath dest, bool recursive)
        {
            // Files are awaited one at a time, then subdirectories, so nothing runs in parallel
            // and the steps match the synchronous helper.
            fs.CreateDirectory(dest);
            foreach (var srcFile in fs.GetFiles(source))
            {
                var dstFile = dest.AppendFile(srcFile.Name);
                await CopyFileAsync(fs, srcFile, dstFile).ConfigureAwait(false);
            }
            if (recursive)
            {
                foreach (var srcDir in fs.GetDirectories(source))
                {
                    var dstDir = dest.AppendDirectory(srcDir.Name);
                    await InternalCopyDirectoryAsync(fs, srcDir, dstDir, true).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// 移动文件夹
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        public static void MoveDirectory(this IFileSystem fs, VPath source, VPath dest)
        {
            // Same checks as CopyDirectory. A move has no recursive option and always takes the
            // whole tree.
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsDirectory || !dest.IsDirectory) throw new ArgumentException();
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            if (source == dest || source.IsAncestorOf(dest))
                throw new ArgumentException();
            if (!fs.DirectoryExists(source))
                throw new EntryNotFoundException(fs, source);
            if (fs.DirectoryExists(dest))
                throw new InvalidOperationException();
            InternalMoveDirectory(fs, source, dest);
        }

        private static void InternalMoveDirectory(IFileSystem fs, VPath source, VPath dest)
        {
            // Depth-first: subdirectories are moved before this level's files, and source is
            // deleted last, after its contents are gone. Nothing is rolled back, so if a step
            // throws, what was already moved stays at dest and the rest stays at source.
            fs.CreateDirectory(dest);
            foreach (var srcDir in fs.GetDirectories(source))
            {
                var dstDir = dest.AppendDirectory(srcDir.Name);
                InternalMoveDirectory(fs, srcDir, dstDir);
            }
            foreach (var srcFile in fs.GetFiles(source))
            {
                var dstFile = dest.AppendFile(srcFile.Name);
                // Each file is moved by copy then delete, so every byte of the tree is rewritten
                // at the new location.
                MoveFile(fs, srcFile, dstFile);
            }
            fs.DeleteDirectory(source);
        }

        /// <summary>
        /// 异步移动文件夹
        /// </summary>
        /// <param name="fs">文件系统，不可以为空。</param>
        /// <param name="source">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        public static Task MoveDirectoryAsync(this IFileSystem fs, VPath source, VPath dest)
        {
            // As with CopyDirectoryAsync, validation throws synchronously before any task is
            // returned.
            if (fs == null) throw new ArgumentNullException();
            if (!source.IsDirectory || !dest.IsDirectory) throw new ArgumentException();
            source = fs.GetCanonicalPath(source);
            dest = fs.GetCanonicalPath(dest);
            if (source == dest || source.IsAncestorOf(dest))
                throw new ArgumentException();
            if (!fs.DirectoryExists(source))
                throw new EntryNotFoundException(fs, source);
            if (fs.DirectoryExists(dest))
                throw new InvalidOperationException();
            return InternalMoveDirectoryAsync(fs, source, dest);
        }

        private static async Task InternalMoveDirectoryAsync(IFileSystem fs, VPath source, VPath dest)
        {
            // Same order as the synchronous helper: create dest, move subdirectories, move files,
            // delete source, each step awaited before the next.
            fs.CreateDirectory(dest);
            foreach (var srcDir in fs.GetDirectories(source))
            {
                var dstDir = dest.AppendDirectory(srcDir.Name);
                await InternalMoveDirectoryAsync(fs, srcDir, dstDir).ConfigureAwait(false);
            }
            foreach (var srcFile in fs.GetFiles(source))
            {
                var dstFile = dest.AppendFile(srcFile.Name);
                await MoveFileAsync(fs, srcFile, dstFile).ConfigureAwait(false);
            }
            fs.DeleteDirectory(source);
        }

        #endregion

        #region 面向对象的文件以及文件夹的复制、剪切方法

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="file">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static void Copy(this VFile file, VPath dest)
        {
            // These wrappers pass the entry's own FileSystem and Path, so source and destination
            // are always resolved in the same file system, and all checks of the path-based
            // methods apply.
            CopyFile(file.FileSystem, file.Path, dest);
        }

        /// <summary>
        /// 异步复制文件
        /// </summary>
        /// <param name="file">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static Task CopyAsync(this VFile file, VPath dest)
        {
            return CopyFileAsync(file.FileSystem, file.Path, dest);
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        /// <param name="file">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static void Move(this VFile file, VPath dest)
        {
            MoveFile(file.FileSystem, file.Path, dest);
        }

        /// <summary>
        /// 异步移动文件
        /// </summary>
        /// <param name="file">源文件，不可以为空。</param>
        /// <param name="dest">目标文件，不可以为空。</param>
        public static Task MoveAsync(this VFile file, VPath dest)
        {
            return MoveFileAsync(file.FileSystem, file.Path, dest);
        }

        /// <summary>
        /// 复制文件夹
        /// </summary>
        /// <param name="directory">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        /// <param name="recursive">是否递归子文件夹</param>
        public static void Copy(this VDirectory directory, VPath dest, bool recursive)
        {
            // recursive is passed through unchanged; with false only the files directly inside the
            // directory are copied.
            CopyDirectory(directory.FileSystem, directory.Path, dest, recursive);
        }

        /// <summary>
        /// 异步复制文件夹
        /// </summary>
        /// <param name="directory">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        /// <param name="recursive">是否递归子文件夹</param>
        public static Task CopyAsync(this VDirectory directory, VPath dest, bool recursive)
        {
            return CopyDirectoryAsync(directory.FileSystem, directory.Path, dest, recursive);
        }

        /// <summary>
        /// 移动文件夹
        /// </summary>
        /// <param name="directory">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        public static void Move(this VDirectory directory, VPath dest)
        {
            MoveDirectory(directory.FileSystem, directory.Path, dest);
        }

        /// <summary>
        /// 异步移动文件夹
        /// </summary>
        /// <param name="directory">源文件夹，不可以为空。</param>
        /// <param name="dest">目标文件夹，不可以为空。</param>
        public static Task MoveAsync(this VDirectory directory, VPath dest)
        {
            return MoveDirectoryAsync(directory.FileSystem, directory.Path, dest);
        }

        #endregion

        #region 文件夹相关操作

        /// <summary>
        /// 文件夹是否为空文件夹，没有文件或者其他子文件夹
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static bool IsEmpty(this VDirectory directory)
        {
            // Any stops at the first entry, and && skips listing subdirectories once a file is
            // found.
            return !directory.FileSystem.GetFiles(directory.Path).Any()
                   && !directory.FileSystem.GetDirectories(directory.Path).Any();
        }

        #endregion
    }
}
