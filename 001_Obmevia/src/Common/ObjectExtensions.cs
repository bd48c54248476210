/*
 * Helpers for arbitrary objects: a string conversion that accepts null, and a copy of every
 * readable property of an object, typically an anonymous one, into an ExpandoObject for use as a
 * dynamic or a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Obmevia.Reflection;

namespace Obmevia.Common {
    /// <summary>
    /// Object扩展
    /// </summary>
    public static class ObjectExtensions {
        /// <summary>
        /// 返回当前对象的字符串表达形式。为null时，返回空字符串，不为null时，调用ToString方法。
        /// </summary>
        /// <param name="obj">当前对象</param>
        public static string AsString(this object obj) {
            if (obj == null)
                return "";
            return obj.ToString();
        }

        /// <summary>
        /// 将一个Anonymous Object转换成ExpandoObject
        /// </summary>
        /// <param name="anonymousObject">Anonymous Object</param>
        public static ExpandoObject ToExpando(object anonymousObject) {
            if (anonymousObject == null) return null;
            // Only properties with a getter are copied.
            var properties = anonymousObject.GetType().GetTypeInfo().GetAllProperties(MemberInfoTypes.Instance).Where(x=>x.CanRead);
            IDictionary<string, object> result = new ExpandoObject();
            foreach (var p in properties) {
                // ExpandoObject keys are unique, so Add throws if two properties share a name.
                result.Add(p.Name,p.GetValue(anonymousObject));
            }

            return (ExpandoObject) result;
        }

    }
}
