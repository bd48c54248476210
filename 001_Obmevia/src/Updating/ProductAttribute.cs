/*
 * Assembly-level attribute holding a product name. PackageGenerator reads it by type name through
 * CustomAttributeData and takes its single string constructor argument as the product.
 */
using System;

namespace Obmevia.Updating
{
    /// 应用程序包信息特性
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class ProductAttribute : Attribute
    {
        private readonly string _name;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="name">应用程序名</param>
        public ProductAttribute(string name)
        {
            _name = name;
        }

        /// <summary>
        /// 应用程序名
        /// </summary>
        public string Name => _name;
    }
}
