/*
 * Converts a JsonValue tree to XML text and back. Serializer walks the tree recursively: objects
 * and arrays become object and array elements, and scalars in arrays or at the top become null,
 * true, false, string or number elements. An object's scalar members become attributes on its
 * element. Its object and array members become child elements that carry their member name in the
 * "_." attribute. Deserializer reverses this with a forward-only XmlReader, reading one element
 * per call and recursing into children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Obmevia.Json
{
    public static class XmlJsonTransformer
    {
        //for deserializing xml
        private const string Object = "object";

        private const string Array = "array";
        private const string String = "string";
        private const string Number = "number";
        /// <summary>
        /// Attribute holding the member name of an object or array nested inside an object. The
        /// reader also accepts it as the first attribute of any other element.
        /// </summary>
        private const string Key = "_.";

        //for serializing xml values starts with "null", "true", "false" or ends with ":s"
        private const string StringSuffix = ":s";

        //for serializing/deserializing xml >> json
        private const string Null = "null";

        /// <summary>
        /// With Null, these are both element names for standalone literals and attribute values for
        /// literal members. Matching is exact, so "True" stays a string.
        /// </summary>
        private const string True = "true";
        private const string False = "false";

        private static bool IsNumeric(string s)
        {
            return _numberRegex.IsMatch(s);
        }

        /// <summary>
        /// Follows the JSON number grammar: an optional minus, no leading zeros, an optional
        /// fraction and an optional exponent. So "-1.5e3" matches, while "007", "+1", ".5" and "1."
        /// do not, and those are written without a suffix and read back as strings.
        /// </summary>
        private static readonly Regex _numberRegex = new Regex(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$",
                                                               RegexOptions.ExplicitCapture);

        /// <summary>
        /// Compact output with no declaration. Fragment conformance lets the writer emit a bare
        /// top-level element without a document root, and character checking is turned off.
        /// </summary>
        public static readonly XmlWriterSettings DefaultSettings = new XmlWriterSettings
                {
                        OmitXmlDeclaration = true,
                        Async = false,
                        CheckCharacters = false,
                        CloseOutput = false,
                        ConformanceLevel = ConformanceLevel.Fragment,
                        Indent = false,
                        NewLineOnAttributes = false,
                        WriteEndDocumentOnClose = true
                };

        /// <summary>
        /// Same as DefaultSettings, except that elements are indented and each attribute goes on
        /// its own line.
        /// </summary>
        public static readonly XmlWriterSettings ReadableSettings = new XmlWriterSettings
                {
                        OmitXmlDeclaration = true,
                        Async = false,
                        CheckCharacters = false,
                        CloseOutput = false,
                        ConformanceLevel = ConformanceLevel.Fragment,
                        Indent = true,
                        NewLineOnAttributes = true,
                        WriteEndDocumentOnClose = true
                };

        /// <summary>
        /// Each call builds its own Serializer and writer; null settings fall back to
        /// DefaultSettings.
        /// </summary>
        public static string ToXmlString(JsonValue d, XmlWriterSettings settings = null)
        {
            return new Serializer(d, settings ?? DefaultSettings).ToString();
        }

        /// <summary>
        /// Returns null when the input holds nothing but whitespace, comments or processing
        /// instructions. Throws InvalidOperationException when the first node is not an element, or
        /// when the element shape differs from what Serializer writes. Nothing after the first
        /// element is read.
        /// </summary>
        public static JsonValue FromXmlString(string xml)
        {
            return new Deserializer(xml).ParseData();
        }

        /// <summary>
        /// Writes into a StringBuilder through a single XmlWriter. ToString runs the whole walk and
        /// then disposes the writer, so each instance produces its text once.
        /// </summary>
        private class Serializer
        {
            private readonly JsonValue _jsonValue;
            private readonly XmlWriter _writer;
            private readonly StringBuilder _sb;

            public Serializer(JsonValue d, XmlWriterSettings settings)
            {
                _sb = new StringBuilder(4096);
                _writer = XmlWriter.Create(_sb, settings);

                _jsonValue = d;
            }

            public override string ToString()
            {
                GenerateString(_jsonValue, null);
                // Disposing flushes buffered output into _sb, which must happen before the builder
                // is read, or the text could be incomplete.
                _writer.Dispose();
                return _sb.ToString();
            }

            /// <summary>
            /// Dispatches on the runtime type. Objects and arrays receive the key so it lands in
            /// their "_." attribute. Scalar elements never need one, because scalar object members
            /// are written as attributes instead. A value of none of the listed types reaches the
            /// JsonNumber cast.
            /// </summary>
            private void GenerateString(JsonValue d, string key)
            {
                if (d is JsonObject o)
                {
                    GenerateString(o, key);
                }
                else if (d is JsonArray a)
                {
                    GenerateString(a, key);
                }
                else if (d is JsonNull)
                {
                    _writer.WriteElementString(Null, null);
                }
                else if (d is JsonTrue)
                {
                    _writer.WriteElementString(True, null);
                }
                else if (d is JsonFalse)
                {
                    _writer.WriteElementString(False, null);
                }
                else if (d is JsonString js)
                {
                    // The writer escapes the text. Whitespace inside survives the round trip
                    // because the reader collects string content with Read rather than ReadNode.
                    _writer.WriteElementString(String, js.Value);
                }
                else
                {
                    var je = (JsonNumber) d;
                    // The invariant culture keeps "." as the decimal separator, matching the
                    // invariant double.Parse on the reading side.
                    _writer.WriteElementString(Number, je.Value.ToString(CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// An XmlWriter needs attributes written before any child content. So scalar members
            /// are written as attributes in one pass, and object or array members are collected and
            /// written as child elements afterwards. When read back, scalar members therefore come
            /// before nested ones.
            /// </summary>
            private void GenerateString(JsonObject o, string key)
            {
                _writer.WriteStartElement(Object);

                if (key != null)
                {
                    _writer.WriteAttributeString(Key, key);
                }

                var complexMembers = new List<JsonPair>();

                foreach (var m in o.Members)
                {
                    JsonValue d = m.Value;
                    string k = m.Key;

                    if (d is JsonNull)
                    {
                        _writer.WriteAttributeString(k, Null);
                    }
                    else if (d is JsonTrue)
                    {
                        _writer.WriteAttributeString(k, True);
                    }
                    else if (d is JsonFalse)
                    {
                        _writer.WriteAttributeString(k, False);
                    }
                    else if (d is JsonNumber jn)
                    {
                        _writer.WriteAttributeString(k, jn.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (d is JsonString js)
                    {
                        var s = js.Value;
                        // Suffixes any string that would otherwise read back as null, a boolean or
                        // a number, or that already ends in ":s". For example, "true" becomes
                        // "true:s", "12" becomes "12:s" and "a:s" becomes "a:s:s", and the reader
                        // strips exactly one suffix from each.
                        if (s == Null || s == True || s == False || s.EndsWith(StringSuffix) || IsNumeric(s))
                        {
                            s += StringSuffix;
                        }

                        _writer.WriteAttributeString(k, s);
                    }
                    else
                    {
                        complexMembers.Add(m);
                    }
                }

                // For example, {"a":1,"b":{"c":"x"}} is written as <object a="1"><object _.="b"
                // c="x" /></object>.
                foreach (var m in complexMembers)
                {
                    if (m.Value is JsonObject co)
                    {
                        GenerateString(co, m.Key);
                    }
                    else
                    {
                        var ca = (JsonArray) m.Value;
                        GenerateString(ca, m.Key);
                    }
                }

                _writer.WriteEndElement();
            }

            /// <summary>
            /// Elements are written in order and without keys, so positions are kept and read back
            /// in the same order.
            /// </summary>
            private void GenerateString(JsonArray a, string key)
            {
                _writer.WriteStartElement(Array);

                if (key != null)
                {
                    _writer.WriteAttributeString(Key, key);
                }

                foreach (var element in a.Elements)
                {
                    GenerateString(element, null);
                }

                _writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Wraps one XmlReader over the input string. Each ReadElement call consumes one element
        /// and stops on its last node, which is the end tag or the self-closing element itself. The
        /// parent's next ReadNode then moves to a sibling or to the parent's own end tag.
        /// </summary>
        private class Deserializer
        {
            private readonly XmlReader _reader;

            public Deserializer(string xml)
            {
                // The reader drops comments and processing instructions but keeps whitespace, so
                // string elements can retain it.
                var settings = new XmlReaderSettings
                {
                    Async = false,
                    CheckCharacters = false,
                    CloseInput = false,
                    ConformanceLevel = ConformanceLevel.Fragment,
                    IgnoreComments = true,
                    IgnoreWhitespace = false,
                    IgnoreProcessingInstructions = true
                };
                _reader = XmlReader.Create(new StringReader(xml), settings);
            }

            public JsonValue ParseData()
            {
                // The top element's key is read but not used.
                return ReadElement(false, out var key);
            }

            // Whitespace is kept for string values; between elements it is skipped here.
            private bool ReadNode()
            {
                while (_reader.Read())
                {
                    if (_reader.NodeType != XmlNodeType.Whitespace && _reader.NodeType != XmlNodeType.SignificantWhitespace)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// skipRead is true when the caller's loop has already moved the reader onto this
            /// element; false makes this method read the next non-whitespace node itself. key is
            /// null unless a "_." attribute supplies it.
            /// </summary>
            private JsonValue ReadElement(bool skipRead, out string key)
            {
                key = null;
                if (!skipRead)
                {
                    if (!ReadNode())
                    {
                        return null;
                    }
                }

                // A text or other non-element node here is rejected, such as bare text at the top
                // level or stray text between an object's children.
                if (_reader.NodeType != XmlNodeType.Element)
                {
                    throw new InvalidOperationException();
                }

                // Captured before any attribute is visited, because on an attribute node Name and
                // IsEmptyElement describe the attribute instead.
                bool isEmptyElement = _reader.IsEmptyElement;

                string elementName = _reader.Name;

                // For non-object elements only the first attribute is checked for the key. Objects
                // scan every attribute below, because there the key sits among the member
                // attributes.
                if (elementName != Object)
                {
                    if (_reader.MoveToFirstAttribute())
                    {
                        if (_reader.Name == Key)
                        {
                            key = _reader.Value;
                        }
                    }
                }

                switch (elementName)
                {
                    case Object:
                    {
                        var o = new JsonObject();

                        // On an element node MoveToNextAttribute starts with the first attribute,
                        // so every attribute is visited; each one except the key becomes a member
                        // with the attribute's name.
                        while (_reader.MoveToNextAttribute())
                        {
                            if (_reader.Name == Key)
                            {
                                key = _reader.Value;
                                continue;
                            }

                            var value = _reader.Value;
                            // Decoding reverses the writer's rules in order: exact "null", "true"
                            // or "false" first, then one ":s" stripped, then a number as defined
                            // by the regex, parsed as double, otherwise a plain string. For
                            // example, "12:s" gives the string "12", "12" gives the number 12, and
                            // "007" gives the string "007".
                            switch (value)
                            {
                                case Null:
                                    o.Add(_reader.Name, JsonValue.Null());
                                    break;
                                case True:
                                    o.Add(_reader.Name, JsonValue.True());
                                    break;
                                case False:
                                    o.Add(_reader.Name, JsonValue.False());
                                    break;
                                default:
                                    if (value.EndsWith(StringSuffix))
                                    {
                                        o.Add(_reader.Name, JsonValue.String(value.Substring(0, value.Length - StringSuffix.Length)));
                                    }
                                    else if (IsNumeric(value))
                                    {
                                        o.Add(_reader.Name, JsonValue.Number(double.Parse(value, CultureInfo.InvariantCulture)));
                                    }
                                    else
                                    {
                                        o.Add(_reader.Name, JsonValue.String(value));
                                    }
                                    break;
                            }
                        }

                        // A self-closing object has no children; reading on would consume the
                        // parent's next node as if it were a child.
                        if(!isEmptyElement)
                        while (ReadNode())
                        {
                            // Stops at this object's own end tag, because each child call has
                            // already consumed its own.
                            if (_reader.NodeType == XmlNodeType.EndElement)
                            {
                                break;
                            }

                            // The reader already sits on the child element, hence skipRead true. A
                            // child with no "_." attribute comes back with a null key.
                            var v = ReadElement(true, out var childKey);
                            o.Add(childKey, v);
                        }

                        return o;
                    }
                    case Array:
                    {
                        var o = new JsonArray();

                            // Same guard as for objects: a self-closing array is empty.
                            if(!isEmptyElement)
                        while (ReadNode())
                        {
                            if (_reader.NodeType == XmlNodeType.EndElement)
                            {
                                break;
                            }

                            var v = ReadElement(true, out var childKey);
                            // Child keys are ignored, and the order follows the document.
                            o.Add(v);
                        }

                        return o;
                    }
                    case Null:
                    {
                        // A non-empty literal such as <null> </null> must close right after any
                        // whitespace; any other content throws.
                        if (!isEmptyElement)
                        {
                            if (!ReadNode() || _reader.NodeType != XmlNodeType.EndElement)
                            {
                                throw new InvalidOperationException();
                            }
                        }
                        return JsonValue.Null();
                    }
                    case True:
                    {
                        if (!isEmptyElement)
                        {
                            if (!ReadNode() || _reader.NodeType != XmlNodeType.EndElement)
                            {
                                throw new InvalidOperationException();
                            }
                        }
                        return JsonValue.True();
                    }
                    case False:
                    {
                        if (!isEmptyElement)
                        {
                            if (!ReadNode() || _reader.NodeType != XmlNodeType.EndElement)
                            {
                                throw new InvalidOperationException();
                            }
                        }
                        return JsonValue.False();
                    }
                    case String:
                    {
                        // Both <string/> and <string></string> give the empty string, the second
                        // through the loop below.
                        if (isEmptyElement)
                        {
                            return JsonValue.String("");
                        }

                        var s = "";
                        // Uses Read, not ReadNode, so whitespace nodes are kept. Text and CDATA
                        // pieces are concatenated, so "a <![CDATA[b]]>" gives "a b".
                        while (_reader.Read())
                        {
                            switch (_reader.NodeType)
                            {
                                case XmlNodeType.Text:
                                case XmlNodeType.CDATA:
                                case XmlNodeType.Whitespace:
                                case XmlNodeType.SignificantWhitespace:
                                    s += _reader.Value;
                                    break;
                                case XmlNodeType.EndElement:
                                    return JsonValue.String(s);
                                default:
                                    throw new InvalidOperationException();
                            }
                        }

                        // Input that ends before the closing tag throws.
                        throw new InvalidOperationException();
                    }
                    case Number:
                    {
                        // An empty number element throws instead of yielding a default. A
                        // whitespace-only node inside, as in <number> </number>, also throws,
                        // through the default branch below.
                        if (isEmptyElement)
                        {
                            throw new InvalidOperationException();
                        }

                        var s = "";
                        while (_reader.Read())
                        {
                            switch (_reader.NodeType)
                            {
                                case XmlNodeType.Text:
                                case XmlNodeType.CDATA:
                                    s += _reader.Value;
                                    break;
                                case XmlNodeType.EndElement:
                                    // double.Parse with the invariant culture throws
                                    // FormatException for malformed text, not
                                    // InvalidOperationException.
                                    return JsonValue.Number(double.Parse(s, CultureInfo.InvariantCulture));
                                default:
                                    throw new InvalidOperationException();
                            }
                        }

                        throw new InvalidOperationException();
                    }
                    // Any other element name is rejected.
                    default:
                        throw new InvalidOperationException();
                }
            }
        }
    }
}
