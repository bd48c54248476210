/*
 * Splits JSON text into tokens that a reader pulls one at a time with Read, or previews with Peek,
 * which rewinds the stream index afterwards. Read skips whitespace and // line comments, returns
 * structural characters directly, and hands strings, numbers and other bare words to ReadString,
 * ReadNumber and ReadLiteral. Each helper is entered with the stream stepped back onto the token's
 * first character. Each leaves the stream on the character that follows the token, so the next
 * Read starts cleanly. Beyond strict JSON it also accepts single-quoted strings, 0x hex integers
 * and unquoted words.
 */
using System;
using System.Collections.Generic;
using Obmevia.Text;
using System.Text;

namespace Obmevia.Json
{
    internal class JsonTokenizer
    {
        private readonly CharStream _stream;
        /// <summary>
        /// Reused by all three readers; each clears it first and returns a string copy, so a
        /// returned token is unaffected by later reads.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Both null and empty input are rejected before any CharStream is built.
        /// </summary>
        public JsonTokenizer(string json)
        {
            if (json == null)
                throw new ArgumentNullException(nameof(json));
            if (json.Length==0)
                throw new ArgumentException("json should not be empty.");

            _stream = new CharStream(json);
        }

        /// <summary>
        /// Returns the token kind; token is set only for String, Number and Literal, and stays null
        /// for structural tokens and Eof.
        /// </summary>
        public JsonTokenType Read(out string token)
        {
            token = null;
            if (_stream.Eof)
                return JsonTokenType.Eof;

            char c = _stream.Read();
            bool found = false;
            // Loops until c holds a significant character; whitespace and comments consume
            // characters without producing a token.
            while (!found)
            {
                try
                {
                    switch (c)
                    {
                        case '\t':
                        case '\r':
                        case '\n':
                        case ' ':
                            //ignore whitespace
                            c = _stream.Read();
                            break;
                        // A '/' starts a comment only when another '/' follows. The comment runs
                        // to '\n', which the next pass skips as whitespace. A lone '/' leaves the
                        // loop and falls to the default case below, where it starts a literal.
                        case '/':
                            //maybe comments
                            c = _stream.Peek();
                            if (c == '/')
                            {
                                //comments
                                while (true)
                                {
                                    c = _stream.Read();
                                    if (c == '\n')
                                        break;
                                    // A comment that reaches the end of input without a newline
                                    // ends the token stream.
                                    if (_stream.Eof)
                                        return JsonTokenType.Eof;
                                }
                            }
                            else
                            {
                                c = '/';
                                found = true;
                            }
                            break;
                        default:
                            found = true;
                            break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Any InvalidOperationException from the stream while skipping whitespace or
                    // comments ends the token stream as Eof instead of propagating.
                    return JsonTokenType.Eof;
                }
            }

            switch (c)
            {
                case '{':
                    return JsonTokenType.ObjectBegin;
                case '}':
                    return JsonTokenType.ObjectEnd;
                case '[':
                    return JsonTokenType.ArrayBegin;
                case ']':
                    return JsonTokenType.ArrayEnd;
                case ':':
                    return JsonTokenType.PairSeperator;
                case ',':
                    return JsonTokenType.ItemSeperator;
                case '"':
                case '\'':
                    // The opening quote is pushed back so ReadString reads it itself and uses it
                    // as the closing delimiter.
                    _stream.StepBack();
                    token = ReadString();
                    return JsonTokenType.String;
                case '-':
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    // The sign or first digit is pushed back so ReadNumber sees the '-' or the
                    // leading 0 of a hex form.
                    _stream.StepBack();
                    token = ReadNumber();
                    return JsonTokenType.Number;
                default:
                    // Anything else, such as true, false, null or an unquoted word, is read up to
                    // the next delimiter; the word itself is not checked here.
                    _stream.StepBack();
                    token = ReadLiteral();
                    return JsonTokenType.Literal;
            }
        }

        /// <summary>
        /// Saves and restores the stream index around a full Read, so a Read that follows returns
        /// the same kind and token.
        /// </summary>
        public JsonTokenType Peek(out string token)
        {
            int index = _stream.Index;
            var result = Read(out token);
            _stream.Index = index;
            return result;
        }

        public CharStream.CharLocation Location => _stream.Location;

        /// <summary>
        /// Characters that end a literal. '/' is not among them, so abc//x reads as one literal;
        /// the last entry is a literal tab.
        /// </summary>
        private static readonly List<char> _delemiters = new List<char>
        {
            '{', '}', '[', ']', ':', ',', '\"', '\'', ' ', '\r', '\n', '	'
        };

        /// <summary>
        /// Collects characters until a delimiter, then steps back onto it so Read returns it next:
        /// for null} the literal is "null" and the next Read gives ObjectEnd. At end of input the
        /// last character is kept and nothing is stepped back; an empty string comes back only if
        /// nothing is left to read.
        /// </summary>
        private string ReadLiteral()
        {
            if (_stream.Eof)
                return "";
            _sb.Clear();
            char c = _stream.Read();
            while (!_delemiters.Contains(c))
            {
                _sb.Append(c);
                if (_stream.Eof)
                    break;

                c = _stream.Read();
            }

            if (_delemiters.Contains(c))
                _stream.StepBack();

            return _sb.ToString();
        }

        /// <summary>
        /// Reads an optional '-', then digits, an optional fraction and an optional exponent, and
        /// returns the text as written, except for hex. Trace for 12, : '1' and '2' are appended,
        /// ',' ends the digits, matches no later branch and is stepped back, giving "12".
        /// </summary>
        private string ReadNumber()
        {
            _sb.Clear();
            char c = _stream.Read();
            if (c == '-')
            {
                _sb.Append(c);
                c = _stream.Read();
            }
            else if (c == '0')
            {
                //Hex or 0
                if (_stream.Eof)
                    return "0";
                // A lone 0 at end of input returns at once; otherwise the next character decides
                // between hex and an ordinary number.
                c = _stream.Read();
                if (c == 'x' || c == 'X')
                {
                    //Hex
                    c = _stream.Peek();
                    // For 0x1F the digits are collected by peeking, so the stopping character
                    // stays unread, and "1F" is returned as its decimal text "31". A '-' never
                    // reaches this check, so -0x is not read as hex.
                    while ((c >= '0' && c <= '9') ||
                        (c >= 'a' && c <= 'f') ||
                        (c >= 'A' && c <= 'F'))
                    {
                        _sb.Append(c);
                        _stream.Read();
                        if (_stream.Eof)
                            break;
                        c = _stream.Peek();
                    }
                    return Convert.ToInt64(_sb.ToString(), 16).ToString("D");
                }
                else
                {
                    //0
                    _stream.StepBack();
                    // For 0.5, the '.' just read is put back and c is reset to '0'. The digit loop
                    // below then appends the 0 and reads '.' again, which reaches the fraction
                    // branch and gives "0.5".
                    c = '0';
                }
            }

            // Each digit loop returns at end of input, since there is then no terminator to step
            // back over.
            while (c >= '0' && c <= '9') //常规整数
            {
                _sb.Append(c);
                if (_stream.Eof)
                    return _sb.ToString();

                c = _stream.Read();
            }

            if (c == '.') //小数
            {
                _sb.Append(c);
                c = _stream.Read();
                while (c >= '0' && c <= '9')
                {
                    _sb.Append(c);
                    if (_stream.Eof)
                        return _sb.ToString();

                    c = _stream.Read();
                }
            }

            if (c == 'e' || c == 'E') //指数
            {
                _sb.Append(c);
                c = _stream.Read();
                if (c == '+' || c == '-')
                {
                    _sb.Append(c);
                    c = _stream.Read();
                }

                while (c >= '0' && c <= '9')
                {
                    _sb.Append(c);
                    if (_stream.Eof)
                        return _sb.ToString();

                    c = _stream.Read();
                }
            }

            // The character that stopped the scan, such as ',' or '}', is stepped back so Read
            // returns it as the next token.
            if (c < '0' || c > '9') //数字被结束符终止
                _stream.StepBack();

            return _sb.ToString();
        }

        /// <summary>
        /// The first character read is the opening quote, kept in del, and only that same quote
        /// closes the string, so 'say "hi"' yields say "hi" with its double quotes kept. A
        /// backslash puts the reader into the escape state for exactly the next character.
        /// </summary>
        private string ReadString()
        {
            char del = _stream.Read();
            _sb.Clear();
            bool escape = false;
            char c = _stream.Read();
            while (true)
            {
                if (escape == false) //不处于转义状态
                {
                    if (c == del) //引号，结束
                        break;
                    if (c != '\\') //转义字符
                        _sb.Append(c);
                    else //转义状态开始
                        escape = true;
                }
                else
                {
                    // b, f, n, r and t become control characters. u reads the next four characters
                    // as a base-16 code and appends that UTF-16 unit. Any other escaped character,
                    // such as a quote, a backslash or '/', is appended unchanged.
                    switch (c) //转义含义
                    {
                        case 'b':
                            _sb.Append('\b');
                            break; // \b
                        case 'f':
                            _sb.Append('\f');
                            break; // \f
                        case 'n':
                            _sb.Append('\n');
                            break; // \n
                        case 'r':
                            _sb.Append('\r');
                            break; // \r
                        case 't':
                            _sb.Append('\t');
                            break; // \t
                        case 'u': // \u
                            int v = Convert.ToInt32("" + _stream.Read() + _stream.Read() + _stream.Read() + _stream.Read(),
                                16);
                            _sb.Append((char)v);
                            break;
                        default: // 'x' => 'x'
                            _sb.Append(c);
                            break;
                    }

                    escape = false; //转义结束
                }

                c = _stream.Read();
            }

            return _sb.ToString(); //返回结果
        }
    }
}
