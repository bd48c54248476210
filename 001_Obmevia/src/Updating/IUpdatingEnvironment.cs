using System.Diagnostics;
using System.IO;

namespace Obmevia.Updating
{
    /// 更新时依赖操作系统的功能，由调用者提供
    public interface IUpdatingEnvironment
    {
        /// 是否支持强制删除
        bool SupportsForceDelete { get; }

        /// 强制删除文件
        void ForceDeleteFile(string path);

        /// 强制删除文件夹
        void ForceDeleteDirectory(string path);

        /// 批处理文件扩展名，包括 "."
        string BatchFileExtension { get; }

        /// 运行批处理文件并等待其结束
        Process RunBatchFile(string file, string arguments);

        /// 更换可执行文件的图标
        void ChangeExeIcon(string exePath, Stream icon);
    }
}
