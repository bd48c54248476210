/*
 * Static shortcuts that forward most calls to one shared JsonSerializer built from
 * ObjectJsonTransformer.Create(false), with no indentation or new lines, so all callers use one
 * transformer.
 */
using System;
using Obmevia.Common;

namespace Obmevia.Json
{
    public static class JsonSerialization
    {
        static readonly JsonSerializer _serializer = new JsonSerializer(ObjectJsonTransformer.Create(false));

        public static string ToString(object o)
        {
            return _serializer.ToString(o);
        }

        public static string ToXmlString(object o, System.Xml.XmlWriterSettings settings = null)
        {
            return _serializer.ToXmlString(o, settings);
        }

        public static T FromString<T>(string s)
        {
            return _serializer.FromString<T>(s);
        }

        public static object FromString(string s, Type type)
        {
            return _serializer.FromString(s, type);
        }

        public static T FromXmlString<T>(string s)
        {
            return _serializer.FromXmlString<T>(s);
        }

        public static object FromXmlString(string s, Type type)
        {
            return _serializer.FromXmlString(s, type);
        }
        
        /// <summary>
        /// Parses the text into a JsonValue tree and writes that tree back with indentation off, so
        /// any input StringJsonTransformer.FromString accepts comes out in the form
        /// StringJsonTransformer.ToString produces; parse errors propagate to the caller.
        /// </summary>
        public static string RecoverMalformattedString(string s)
        {
            var json = StringJsonTransformer.FromString(s);
            return StringJsonTransformer.ToString(json, false);
        }
    }
}
