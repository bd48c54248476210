using System;

namespace Obmevia.Serialization
{
    /// <summary>
    /// 可用于属性或方法等可序列化的成员进行标注，表明应序列化该成员或出于序列化的目的将该成员当作属性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Class,
        AllowMultiple = false, Inherited = false)]
    public class SerializePropertyAttribute : Attribute
    {
        /// <summary>
        /// 初始化特性实例。
        /// </summary>
        public SerializePropertyAttribute()
        {
        }
    }
}
