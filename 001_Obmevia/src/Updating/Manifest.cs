/*
 * Holds a product name, version and build time, with naming styles given by the SerializeName
 * attribute; IsComplete tells whether all three are filled.
 */
using System;
using Obmevia.Coding;
using Obmevia.Serialization;
using Obmevia.Text;

namespace Obmevia.Updating
{
    /// 产品信息清单
    [SerializeName(KnownIdentifierStyle.CamelCase, KnownIdentifierStyle.PascalCase)]
    public class Manifest
    {
        public Manifest()
        {
            BuildTime = DateTime.MinValue;
        }

        /// 产品名
        public string Product { get; set; }

        /// 版本
        public Version Version { get; set; }

        /// 生成时间，DateTime.MinValue 表示未设置
        public DateTime BuildTime { get; set; }

        /// 产品名、版本及生成时间是否都已设置
        public bool IsComplete()
        {
            // Whitespace counts as a set product name; only null or empty fails the check.
            return Product.NotNullNorEmpty() && Version != null && BuildTime != DateTime.MinValue;
        }
    }
}
