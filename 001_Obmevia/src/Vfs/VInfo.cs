/*
 * An immutable value holding creation time, last write time and byte length for an entry, set once
 * in the constructor and read through getters.
 */
using System;

namespace Obmevia.Vfs
{
    /// <summary>
    /// 公共信息
    /// </summary>
    public struct VInfo
    {
        /// <summary>
        /// A VInfo made without the constructor, such as default(VInfo), has DateTime.MinValue for
        /// both times and a length of zero.
        /// </summary>
        private readonly DateTime _creationTime;
        private readonly DateTime _lastWriteTime;
        private readonly long _length;

        /// <summary>
        /// 初始化一个新的VInfo对象
        /// </summary>
        /// <param name="creationTime">创建时间</param>
        /// <param name="lastWriteTime">修改时间</param>
        /// <param name="length">文件大小</param>
        public VInfo(DateTime creationTime, DateTime lastWriteTime, long length)
        {
            _creationTime = creationTime;
            _lastWriteTime = lastWriteTime;
            _length = length;
        }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreationTime
        {
            get { return _creationTime; }
        }

        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime LastWriteTime
        {
            get { return _lastWriteTime; }
        }

        /// <summary>
        /// 以byte为单位的大小
        /// </summary>
        public long Length
        {
            get { return _length; }
        }
    }
}
