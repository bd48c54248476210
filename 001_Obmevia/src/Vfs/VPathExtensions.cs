/*
 * Path-building helpers over VPath. AppendFile and AppendDirectory add one name and fix whether
 * the result is a file or a directory. The Combine overloads join several paths through
 * VPath.Append, and a later absolute path wins over everything before it: it is returned either
 * alone or with only the later parts appended.
 */
using System;

namespace Obmevia.Vfs
{
    /// <summary>
    /// 虚拟路径（相对于文件系统的某作用域而言）之扩展方法
    /// </summary>
    public static class VPathExtensions
    {
        /// <summary>
        /// 追加文件名，变成文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static VPath AppendFile(this VPath path, string fileName)
        {
            return path.Append(fileName, true);
        }

        /// <summary>
        /// 追加文件夹名，变成文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <param name="directoryName"></param>
        /// <returns></returns>
        public static VPath AppendDirectory(this VPath path, string directoryName)
        {
            return path.Append(directoryName, false);
        }

        /// <summary>
        /// 将两个路径结合为一个
        /// </summary>
        /// <param name="path1">不可为绝对路径</param>
        /// <param name="path2"></param>
        /// <returns></returns>
        public static VPath Combine(this VPath path1, VPath path2)
        {
            // 先检测是否存在由绝对路径转为相对路径的情况，这种情况使得path2已经是绝对路径
            if (!path1.IsDirectory)
                throw new ArgumentException("Argument path1 should be Directories.");

            // An absolute path2 is returned unchanged and path1 is dropped; otherwise path2 is
            // appended under the directory path1.
            if (!path2.IsRelative)
                return path2;

            return path1.Append(path2);
        }

        /// <summary>
        /// 将三个路径结合为一个
        /// </summary>
        /// <param name="path1">不可为绝对路径</param>
        /// <param name="path2">不可为绝对路径</param>
        /// <param name="path3"></param>
        /// <returns></returns>
        public static VPath Combine(this VPath path1, VPath path2, VPath path3)
        {
            // 先检测是否存在由绝对路径转为相对路径的情况，这种情况使得path3已经是绝对路径
            if (!path1.IsDirectory || !path2.IsDirectory)
                throw new ArgumentException("Argument path1 and path2 should be Directories.");

            // Checked from the last path backwards. An absolute path3 is the whole result, an
            // absolute path2 drops path1, and only when both are relative are all three appended.
            if (path3.IsAbsolute)
                return path3;

            if (path2.IsAbsolute)
                return path2.Append(path3);

            return path1.Append(path2).Append(path3);
        }

        /// <summary>
        /// 将多个路径结合为一个
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="pathes">pathes中可包含绝对或相对路径，但是除第一项是文件夹外，其余项必须为相对路径</param>
        /// <returns></returns>
        public static VPath Combine(this VPath path1, params VPath[] pathes)
        {
            if (pathes == null || pathes.Length == 0)
                return path1;

            // Built from the last item backwards. path2 starts as a default VPath, and while it is
            // not IsValid the current item replaces it; after that each item is prefixed. For [a/,
            // b/, c.txt] this gives c.txt, then b/c.txt, then a/b/c.txt, appended to path1. If b/
            // were absolute, the loop would return b/c.txt and ignore a/ and path1. Unlike the
            // other overloads, no item is checked to be a directory.
            var path2 = new VPath();
            for (var i = pathes.Length - 1; i >= 0; i--)
            {
                var item = pathes[i];
                path2 = !path2.IsValid ? item : item.Append(path2);
                // 这是由绝对变为相对路径的情况
                if (path2.IsAbsolute)
                    return path2;
            }
            return path1.Append(path2);
        }
    }
}
