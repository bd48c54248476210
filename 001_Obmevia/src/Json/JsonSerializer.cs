/*
 * Converts between objects and JSON or XML text in two stages. The ObjectJsonTransformer maps an
 * object to a JsonValue tree, or builds an object of a requested type from one.
 * StringJsonTransformer or XmlJsonTransformer then turns that tree into text or reads text back
 * into a tree. The indent and newLines flags affect only JSON text output; XML output takes its
 * formatting from the XmlWriterSettings argument.
 */
using System;
using Obmevia.Common;

namespace Obmevia.Json
{
    public class JsonSerializer
    {
        private readonly ObjectJsonTransformer _transformer;
        private readonly bool _indent;
        private readonly bool _newLines;

        public JsonSerializer(ObjectJsonTransformer transformer, bool indent = false, bool newLines = false)
        {
            _transformer = transformer;
            _indent = indent;
            _newLines = newLines;
        }

        public ObjectJsonTransformer Transformer => _transformer;

        public string ToString(object o)
        {
            return StringJsonTransformer.ToString(Transformer.ParseObject(o), _indent, _newLines);
        }

        public string ToXmlString(object o, System.Xml.XmlWriterSettings settings = null)
        {
            return XmlJsonTransformer.ToXmlString(Transformer.ParseObject(o), settings);
        }

        /// <summary>
        /// The cast throws InvalidCastException when BuildObject returns another type, and unboxing
        /// a null result throws when T is a value type.
        /// </summary>
        public T FromString<T>(string s)
        {
            return (T)FromString(s, typeof(T));
        }

        public object FromString(string s, Type type)
        {
            // Null is rejected here before any parsing starts; FromXmlString does the same.
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            var json = StringJsonTransformer.FromString(s);
            return Transformer.BuildObject(json, type);
        }

        public T FromXmlString<T>(string s)
        {
            return (T)FromXmlString(s, typeof(T));
        }

        public object FromXmlString(string s, Type type)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            var json = XmlJsonTransformer.FromXmlString(s);
            return Transformer.BuildObject(json, type);
        }
    }
}
