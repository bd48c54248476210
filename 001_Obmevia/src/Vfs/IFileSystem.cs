using System.Collections.Generic;
using System.IO;

namespace Obmevia.Vfs
{
    /// <summary>
    /// 虚拟文件系统。目录路径以 '/' 结尾，列出的路径均为绝对路径；不存在的文件或文件夹抛出 <see cref="EntryNotFoundException"/>。
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// 文件是否存在
        /// </summary>
        bool FileExists(VPath path);

        /// <summary>
        /// 文件夹是否存在
        /// </summary>
        bool DirectoryExists(VPath path);

        /// <summary>
        /// 获取文件信息
        /// </summary>
        VInfo GetFileInfo(VPath path);

        /// <summary>
        /// 以只读方式打开已有文件
        /// </summary>
        Stream OpenRead(VPath path);

        /// <summary>
        /// 以读写方式打开已有文件
        /// </summary>
        Stream Open(VPath path);

        /// <summary>
        /// 以写入方式打开文件，返回的流可以定位
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="createIfNotExists">文件不存在时是否创建</param>
        /// <param name="truncate">是否清空已有内容</param>
        Stream OpenWrite(VPath path, bool createIfNotExists, bool truncate);

        /// <summary>
        /// 获取规格化的绝对路径，相对路径视为相对于根目录
        /// </summary>
        VPath GetCanonicalPath(VPath path);

        /// <summary>
        /// 删除文件
        /// </summary>
        void DeleteFile(VPath path);

        /// <summary>
        /// 删除空文件夹
        /// </summary>
        void DeleteDirectory(VPath path);

        /// <summary>
        /// 创建文件夹，包括不存在的上级文件夹
        /// </summary>
        void CreateDirectory(VPath path);

        /// <summary>
        /// 文件夹中的文件
        /// </summary>
        IEnumerable<VPath> GetFiles(VPath path);

        /// <summary>
        /// 文件夹中的子文件夹
        /// </summary>
        IEnumerable<VPath> GetDirectories(VPath path);

        /// <summary>
        /// 获取文件对象，文件可以不存在
        /// </summary>
        VFile GetFile(VPath path);

        /// <summary>
        /// 获取文件夹对象，文件夹可以不存在
        /// </summary>
        VDirectory GetDirectory(VPath path);
    }
}
