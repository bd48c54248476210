/*
 * Immutable name/value pair used as a request parameter. It can be converted implicitly from a
 * KeyValuePair<string, string>.
 */
using System.Collections.Generic;

namespace Obmevia.Http
{
    
    /// <summary>
    /// 表示请求参数
    /// </summary>
    public struct RequestParameter
    {
        /// <summary>
        /// Because this is a struct, default(RequestParameter) has a null Name and Value.
        /// </summary>
        public RequestParameter(string name, string value)
        {
            _name = name;
            _value = value;
        }

        private readonly string _name;
        private readonly string _value;

        public string Name => _name;

        public string Value => _value;

        /// <summary>
        /// Lets a KeyValuePair&lt;string, string&gt;, such as an entry of a string dictionary, be
        /// passed wherever a RequestParameter is expected.
        /// </summary>
        public static implicit operator RequestParameter(KeyValuePair<string, string> x)
            => new RequestParameter(x.Key, x.Value);
    }
}
