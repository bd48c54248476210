/*
 * Converts single .NET values to and from the JsonValue tree, and turns that tree into JSON text
 * and back. Each parser class pairs ParseObject, which maps a value to a JsonValue node, with
 * BuildObject, which maps a node back to a value, and each exposes a shared Default instance; only
 * Int64Parser has a setter, and DateTimeParser holds a fixed format. StringJsonTransformer is the
 * text boundary: ToString walks a JsonValue depth-first through a private Serializer that appends
 * to one StringBuilder, and FromString hands the text to a Deserializer that pulls tokens from a
 * JsonTokenizer and builds the tree by recursive descent.
 */
using System;
using System.Text;
using Obmevia.Times;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obmevia.Json
{
    /// <summary>
    /// Writes a char as a one-character JSON string and reads back only the first character, so any
    /// further characters are dropped, an empty string throws IndexOutOfRangeException, and a
    /// non-string node throws InvalidCastException.
    /// </summary>
    internal sealed class CharParser : IObjectParser
    {
        internal static readonly CharParser Default = new CharParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.String(new string((char)o, 1));
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return ((JsonString)v).Value[0];
        }

        #endregion
    }
    
    /// <summary>
    /// Conversion back is left to Convert.ToBoolean on DirectValue rather than checking for a
    /// JsonTrue or JsonFalse node.
    /// </summary>
    internal sealed class BoolParser : IObjectParser
    {
        internal static readonly BoolParser Default = new BoolParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return (bool)o ? JsonValue.True() : JsonValue.False();
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToBoolean(v.DirectValue);
        }

        #endregion
    }

    /// <summary>
    /// Output goes through double, so digits beyond double precision are lost:
    /// 12345678901234567.89m is written as roughly 1.2345678901234568E16 and reads back without its
    /// fraction.
    /// </summary>
    internal sealed class DecimalParser : IObjectParser
    {
        internal static readonly DecimalParser Default = new DecimalParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number(Convert.ToDouble(o));
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToDecimal(v.DirectValue);
        }

        #endregion
    }

    internal sealed class SingleParser : IObjectParser
    {
        internal static readonly SingleParser Default = new SingleParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            // The unbox cast requires o to be a boxed float exactly; any other boxed numeric type
            // throws InvalidCastException, as do the matching casts in the integer parsers below.
            return JsonValue.Number((float)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToSingle(v.DirectValue);
        }

        #endregion
    }
    
    internal sealed class DoubleParser : IObjectParser
    {
        internal static readonly DoubleParser Default = new DoubleParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((double)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToDouble(v.DirectValue);
        }

        #endregion
    }

    /// <summary>
    /// Chooses between a JSON number and a decimal string for long values, so that values a double
    /// cannot hold exactly are not silently rounded by readers that parse numbers as double.
    /// </summary>
    internal sealed class Int64Parser : IObjectParser
    {
        internal static readonly Int64Parser Default = new Int64Parser();

        /// <summary>
        /// 2^53 − 1, the largest integer up to which a double represents every integer exactly; it
        /// is internal so Uint64Parser applies the same limit.
        /// </summary>
        internal const long MaxSafeInteger = 9007199254740991;
        private const long MinSafeInteger = -9007199254740991;

        #region IObjectParser 成员

        /// <summary>
        /// Number and String force one shape; the default NumberOrString keeps 9007199254740991 as
        /// a number but writes 9007199254740992 as the string "9007199254740992", and the same
        /// happens below MinSafeInteger.
        /// </summary>
        public JsonValue ParseObject(object o, ParseObject parse)
        {
            var v = (long)o;
            if (Format == SerializeFormat.Number)
                return JsonValue.Number(v);
            if (Format == SerializeFormat.String)
                return JsonValue.String(v.ToString("d"));
            if (v > MaxSafeInteger || v < MinSafeInteger)
                return JsonValue.String(v.ToString("d"));
            return JsonValue.Number(v);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // Convert.ToInt64 converts numeric values and parses numeric strings, so either shape
            // written by ParseObject can be read back here.
            return Convert.ToInt64(v.DirectValue);
        }

        #endregion

        public enum SerializeFormat
        {
            Number, String, NumberOrString
        }

        /// <summary>
        /// Format belongs to the instance, and Default is shared, so setting it on Default changes
        /// the output for every caller using that instance.
        /// </summary>
        public Int64Parser.SerializeFormat Format { get; set; } = SerializeFormat.NumberOrString;
    }

    internal sealed class Uint64Parser : IObjectParser
    {
        internal static readonly Uint64Parser Default = new Uint64Parser();

        #region IObjectParser 成员

        /// <summary>
        /// Only the upper limit applies because the value is unsigned; ulong.MaxValue is written as
        /// the string "18446744073709551615".
        /// </summary>
        public JsonValue ParseObject(object o, ParseObject parse)
        {
            var v = (ulong)o;
            if (v > Int64Parser.MaxSafeInteger)
                return JsonValue.String(v.ToString("d"));
            return JsonValue.Number(v);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToUInt64(v.DirectValue);
        }

        #endregion
    }

    internal sealed class Int32Parser : IObjectParser
    {
        internal static readonly Int32Parser Default = new Int32Parser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((int)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToInt32(v.DirectValue);
        }

        #endregion
    }

    internal sealed class Uint32Parser : IObjectParser
    {
        internal static readonly Uint32Parser Default = new Uint32Parser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((uint)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToUInt32(v.DirectValue);
        }

        #endregion
    }

    internal sealed class Int16Parser : IObjectParser
    {
        internal static readonly Int16Parser Default = new Int16Parser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((short)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToInt16(v.DirectValue);
        }

        #endregion
    }

    internal sealed class Uint16Parser : IObjectParser
    {
        internal static readonly Uint16Parser Default = new Uint16Parser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((ushort)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToUInt16(v.DirectValue);
        }

        #endregion
    }

    internal sealed class ByteParser : IObjectParser
    {
        internal static readonly ByteParser Default = new ByteParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.Number((byte)o);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            return Convert.ToByte(v.DirectValue);
        }

        #endregion
    }

    /// <summary>
    /// Stores bytes as a Base64 string; a null array is written as an empty string.
    /// </summary>
    internal sealed class ByteArrayParser : IObjectParser
    {
        internal static readonly ByteArrayParser Default = new ByteArrayParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            byte[] data = o as byte[];
            return JsonValue.String(data == null ? string.Empty : Convert.ToBase64String(data));
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            string data = ((JsonString)v).Value;
            // An empty string yields a zero-length array, so a null byte[] comes back as an empty
            // array rather than null.
            if (data.Length == 0)
                return new byte[0];

            return Convert.FromBase64String(data);
        }

        #endregion
    }

    public static class StringJsonTransformer
    {
        /// <summary>
        /// Depth-first writer; the indent and newline flags only change whitespace, never the
        /// tokens written.
        /// </summary>
        private class Serializer
        {
            private readonly StringBuilder _sb = new StringBuilder(1024 * 4);

            public Serializer(JsonValue jsonValue, bool indent, bool newLines)
            {
                _jsonValue = jsonValue;
                _useIndent = indent;
                _newLines = newLines;
            }

            private readonly JsonValue _jsonValue;
            private readonly bool _useIndent;
            private readonly bool _newLines;
            /// <summary>
            /// Current nesting depth; every increment below is undone after the child is written,
            /// so it returns to 0 once the top-level value is done.
            /// </summary>
            private int _indent;

            /// <summary>
            /// The builder is never cleared, so a Serializer gives correct output for a single
            /// call; the public ToString below creates a new one each time.
            /// </summary>
            public override string ToString()
            {
                GenerateString(_jsonValue);
                return _sb.ToString();
            }

            /// <summary>
            /// Dispatches on the runtime node type; a null node or an unrecognised subclass matches
            /// no branch and throws InvalidOperationException.
            /// </summary>
            private void GenerateString(JsonValue d)
            {
                if (d is JsonObject)
                {
                    GenerateString(d as JsonObject);
                }
                else if (d is JsonArray)
                {
                    GenerateString(d as JsonArray);
                }
                else if (d is JsonString)
                {
                    GenerateString(d as JsonString);
                }
                else if (d is JsonNumber)
                {
                    GenerateString(d as JsonNumber);
                }
                else if (d is JsonTrue)
                {
                    GenerateString("true");
                }
                else if (d is JsonFalse)
                {
                    GenerateString("false");
                }
                else if (d is JsonNull)
                {
                    GenerateString("null");
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }

            private void GenerateString(string literal)
            {
                AppendIndent();
                _sb.Append(literal);
            }

            private void GenerateString(JsonNumber n)
            {
                AppendIndent();
                // Invariant culture keeps '.' as the decimal separator whatever the thread
                // culture, so 1.5 is never written as 1,5.
                _sb.Append(Convert.ToString(n.Value, CultureInfo.InvariantCulture));
            }

            private void GenerateString(JsonString s)
            {
                AppendIndent();
                WriteString(s.Value);
            }

            private void WriteString(string s)
            {
                _sb.Append('"');

                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '\"':
                            _sb.Append("\\\"");
                            break;
                        case '\\':
                            _sb.Append("\\\\");
                            break;
                        case '\n':
                            _sb.Append("\\n");
                            break;
                        case '\r':
                            _sb.Append("\\r");
                            break;
                        case '\t':
                            _sb.Append("\\t");
                            break;
                        default:
                            // Printable Latin-1 is 32–126 and 160–255; 0–31 and 127–159 fall
                            // through to char.IsControl, while characters above 255 are not
                            // control characters and are copied as they are.
                            if (c < 256 && (c >= 32 && c < 127 || c > 159)) //non-control latin-1
                                _sb.Append(c);
                            else if (char.IsControl(c))
                                _sb.Append("\\u" + ((ushort)c).ToString("x4"));
                            else
                                _sb.Append(c);
                            break;
                    }
                }

                _sb.Append('"');
            }

            /// <summary>
            /// Each element is written one level deeper than the brackets, with a comma after every
            /// element but the last; with both flags [1,2] becomes "[", tab "1,", tab "2", "]" on
            /// separate lines, and [] becomes "[" and "]" on two lines.
            /// </summary>
            private void GenerateString(JsonArray a)
            {
                // Indenting before the bracket also indents an array nested inside another
                // container, since the caller has already raised _indent.
                AppendIndent();
                AppendLine('[');
                var elements = a.Elements;
                for (int i = 0; i < elements.Count; i++)
                {
                    var v = elements[i];
                    _indent++;
                    GenerateString(v);
                    _indent--;
                    if (i < a.Count - 1)
                        AppendLine(',');
                    else
                        AppendLine();
                }
                AppendIndent();
                _sb.Append(']');
            }

            /// <summary>
            /// The key sits one level deeper than the braces and its value two levels deeper, on
            /// its own line after the colon when newLines is set; _indent -= 2 undoes both
            /// increments, so with both flags off {"a":1} comes out compact.
            /// </summary>
            private void GenerateString(JsonObject o)
            {
                AppendIndent();
                AppendLine('{');
                var members = o.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    var m = members[i];
                    _indent++;
                    AppendIndent();
                    WriteString(m.Key);
                    AppendLine(':');
                    _indent++;
                    GenerateString(m.Value);
                    _indent -= 2;
                    if (i < o.Count - 1)
                        AppendLine(',');
                    else
                        AppendLine();
                }
                AppendIndent();
                _sb.Append('}');
            }

            private void AppendLine()
            {
                // Without newLines no line break is written at all, which keeps the output on one
                // line.
                if (!_newLines) return;

                _sb.AppendLine();
            }

            private void AppendLine(char c)
            {
                // The separator character is always written; only the line break after it depends
                // on _newLines.
                _sb.Append(c);
                if (!_newLines) return;

                _sb.AppendLine();
            }

            private void AppendIndent()
            {
                // One tab per nesting level; depth 0 writes nothing, and depth 3 writes three tabs
                // through the repeat overload of Append.
                if (!_useIndent) return;

                switch (_indent)
                {
                    case 0: break;
                    case 1:
                        _sb.Append('\t');
                        break;
                    default:
                        _sb.Append('\t', _indent);
                        break;
                }
            }
        }

        private class Deserializer
        {
            public Deserializer(string json)
            {
                // Null and empty input are rejected before the tokenizer is created, with
                // ArgumentNullException and ArgumentEmptyException respectively.
                if (json == null)
                    throw new ArgumentNullException(nameof(json));
                if (json.Length == 0)
                    throw new Common.ArgumentEmptyException(nameof(json));

                _json = json;
                _tokenizer = new JsonTokenizer(json);
            }

            private readonly JsonTokenizer _tokenizer;
            private readonly string _json;

            /// <summary>
            /// Reads exactly one token and decides the node type from it; object and array tokens
            /// recurse into the helpers below, which call back here for every nested value.
            /// </summary>
            public JsonValue ParseData()
            {
                string s;
                switch (_tokenizer.Read(out s))
                {
                    case JsonTokenType.ObjectBegin:
                        return ParseObject();
                    case JsonTokenType.ArrayBegin:
                        return ParseArray();
                    case JsonTokenType.Literal:
                        // Literal tokens must be exactly null, true or false in lower case;
                        // anything else throws InvalidJsonFormatException at the tokenizer's
                        // current location.
                        switch (s)
                        {
                            case "null":
                                return JsonValue.Null();
                            case "true":
                                return JsonValue.True();
                            case "false":
                                return JsonValue.False();
                            default:
                                throw new InvalidJsonFormatException(_json, _tokenizer.Location);
                        }
                    case JsonTokenType.Number:
                        // All numbers become doubles, so integers beyond 2^53 come back rounded,
                        // which the string form written by Int64Parser avoids.
                        return JsonValue.Number(double.Parse(s, CultureInfo.InvariantCulture));
                    case JsonTokenType.String:
                        return JsonValue.String(s);
                    default:
                        throw new InvalidJsonFormatException(_json, _tokenizer.Location);
                }
            }

            /// <summary>
            /// The first token read is either the closing brace, for an empty object, or the key;
            /// the next token is consumed as the colon, then the value is parsed, and the while
            /// condition reads the separator or the closing brace, so {"a":1,"b":2} takes two loop
            /// passes.
            /// </summary>
            private JsonObject ParseObject()
            {
                string s;
                var result = JsonValue.Object();
                do
                {
                    if (_tokenizer.Read(out s) == JsonTokenType.ObjectEnd) break;
                    string name = s;
                    _tokenizer.Read(out s); //read colon
                    var value = ParseData();
                    result.Add(name, value);
                } while (_tokenizer.Read(out s) != JsonTokenType.ObjectEnd);

                return result;
            }

            /// <summary>
            /// Peek inspects the next token without consuming it, so a value token is still
            /// available for ParseData to read.
            /// </summary>
            private JsonValue ParseArray()
            {
                string s;
                var result = JsonValue.Array();

                while (true)
                {
                    var tt = _tokenizer.Peek(out s);
                    if (tt == JsonTokenType.ArrayEnd)
                    {
                        _tokenizer.Read(out s);
                        break;
                    }
                    // A separator where a value is expected adds a null element: [1,,2] yields 1,
                    // null and 2, and [,] yields a single null.
                    if (tt == JsonTokenType.ItemSeperator)
                    {
                        _tokenizer.Read(out s);
                        result.Add(JsonValue.Null());
                    }
                    else
                    {
                        result.Add(ParseData());
                        // The token after a value is consumed here; a closing bracket ends the
                        // array and anything else is treated as the separator.
                        tt = _tokenizer.Read(out s);
                        if (tt == JsonTokenType.ArrayEnd)
                            break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// indent adds tabs and newLines adds line breaks; both default to false, giving compact
        /// one-line output, and indent without newLines puts the tabs inline.
        /// </summary>
        public static string ToString(JsonValue d, bool indent = false, bool newLines = false)
        {
            return new Serializer(d, indent, newLines).ToString();
        }

        public static JsonValue FromString(string s)
        {
            // Parses one top-level value; null or empty text throws from the Deserializer
            // constructor.
            return new Deserializer(s).ParseData();
        }
    }

    /// <summary>
    /// Writes DateTime values with a configurable format and reads back Unix times in seconds or
    /// milliseconds, "/Date(ms)/" text, text in that format, or any text DateTime.TryParse accepts.
    /// </summary>
    public sealed class DateTimeParser : IObjectParser
    {
        private const string DefaultFormat = "yyyy-MM-dd HH:mm:ss";

        internal static readonly DateTimeParser Default = new DateTimeParser(DefaultFormat);

        private readonly string _format;

        public DateTimeParser(string format)
        {
            _format = format;
        }

        public string Format => _format;

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.String(((DateTime) o).ToString(Format));
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // long.MinValue marks that no numeric Unix time was found.
            long unixTime = long.MinValue;
            if (v is JsonNumber number)
                unixTime = Convert.ToInt64(number.Value);
            else if (v is JsonString s && long.TryParse(s.Value, out var u) && !DateTime.TryParseExact(s.Value, Format, null, DateTimeStyles.AssumeLocal, out _))
                unixTime = u;

            if (unixTime != long.MinValue)
            {
                // Decides seconds versus milliseconds by which reading lands closer to the current
                // time: a ten-digit value times 1000 falls near the current millisecond count,
                // while the same value as milliseconds falls within months of 1970, so it is taken
                // as seconds; a thirteen-digit value goes the other way.
                long nowMilliseconds = DateTime.UtcNow.ToUnixTimestampMillis();
                long secondsGap = Math.Abs(unixTime*1000 - nowMilliseconds);
                long millisecondsGap = Math.Abs(unixTime - nowMilliseconds);
                if (secondsGap < millisecondsGap)
                    return unixTime.FromUnixTimestamp(DateTimeKind.Local);
                else
                    return unixTime.FromUnixTimestampMillis(DateTimeKind.Local);
            }

            string str = Convert.ToString(v.DirectValue);
            // The pattern is not anchored and takes digits only, so it matches anywhere in the
            // text but not a negative value or one with an offset suffix.
            var m = Regex.Match(str, @"/Date\((\d+)\)/");
            if (m.Success)
                return long.Parse(m.Groups[1].Value).FromUnixTimestampMillis(DateTimeKind.Local);

            // Exact Format parsing is tried first, assuming local time, then a free parse with the
            // current culture; if both fail dt stays default(DateTime) and is returned instead of
            // throwing.
            if (!DateTime.TryParseExact(str, Format, null, System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
                DateTime.TryParse(str, out dt);
            return dt;
        }

        #endregion
    }

    public sealed class TimeSpanParser : IObjectParser
    {
        internal static readonly TimeSpanParser Default = new TimeSpanParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            // The "c" format is culture-invariant; one day, two hours, three minutes and four
            // seconds is written as "1.02:03:04".
            return JsonValue.String(((TimeSpan)o).ToString("c"));
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // A string that does not match the "c" format yields TimeSpan.Zero rather than an
            // exception.
            TimeSpan.TryParseExact(Convert.ToString(v.DirectValue), "c", null, out var ts);
            return ts;
        }

        #endregion
    }

    sealed class GuidParser : IObjectParser
    {
        internal static readonly GuidParser Default = new GuidParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.String(o.ToString());
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // Accepts the text forms the Guid string constructor understands and throws
            // FormatException for anything else.
            return new Guid(Convert.ToString(v.DirectValue));
        }

        #endregion
    }

    sealed class UriParser : IObjectParser
    {
        internal static readonly UriParser Default = new UriParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.String(((Uri)o).ToString());
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // The Uri string constructor needs an absolute URI; relative text throws
            // UriFormatException.
            return new Uri(Convert.ToString(v.DirectValue));
        }

        #endregion
    }

    sealed class EncodingParser : IObjectParser
    {
        internal static readonly EncodingParser Default = new EncodingParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            // Stored by WebName, so UTF-8 is written as "utf-8"; a null encoding becomes an empty
            // string, which BuildObject turns back into null.
            return JsonValue.String(o == null ? string.Empty : ((Encoding) o).WebName);
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            string value = ((JsonString)v).Value;
            if (value.Length == 0)
                return null;

            // An unknown encoding name throws ArgumentException from Encoding.GetEncoding.
            return Encoding.GetEncoding(value);
        }

        #endregion
    }

    sealed class VersionParser : IObjectParser
    {
        internal static readonly VersionParser Default = new VersionParser();

        #region IObjectParser 成员

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            return JsonValue.String(o == null ? string.Empty : o.ToString());
        }

        public object BuildObject(JsonValue v, BuildObject build)
        {
            // The empty string stands for null; other text must have two to four numeric parts,
            // such as "1.2.3", or the Version constructor throws.
            string value = ((JsonString)v).Value;
            if (value.Length == 0)
                return null;

            return new Version(value);
        }

        #endregion
    }

    sealed class NameValueCollectionParser : IObjectParser
    {
        internal static readonly NameValueCollectionParser Default = new NameValueCollectionParser();

        #region IObjectParser 成员

        public object BuildObject(JsonValue v, BuildObject build)
        {
            var jsonObject = (JsonObject)v;
            var collection = new NameValueCollection();
            foreach (var jp in jsonObject.Members)
            {
                // Each member value must be a JSON string, or the cast throws
                // InvalidCastException.
                collection.Add(jp.Key, ((JsonString)jp.Value).Value);
            }
            return collection;
        }

        public JsonValue ParseObject(object o, ParseObject parse)
        {
            var collection = (NameValueCollection)o;
            // The indexer joins all values of a key with commas, so a key holding "a" and "b" is
            // written as "a,b" and comes back as a single value "a,b".
            return JsonValue.Object(collection.AllKeys.Select(x => new JsonPair(x, JsonValue.String(collection[x]))));
        }

        #endregion
    }
}
