/*
 * Describes an identifier naming convention by three letter-case rules plus an optional separator,
 * prefix and postfix, and converts identifiers between conventions. Convert first calls Split on
 * the source style, which strips that style's prefix and postfix and breaks the rest into words by
 * separator or by change of letter case. It then calls Merge on the target style, which recases
 * each word and joins the words with the target's separator and affixes. Instances are immutable:
 * the With methods copy every field and change one, and the static presets are shared. Equality
 * and hashing use all six fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obmevia.Text;

namespace Obmevia.Coding
{
    public class CodeIdentifierStyle : IEquatable<CodeIdentifierStyle>
    {
        public static readonly CodeIdentifierStyle PascalCase = new CodeIdentifierStyle(CharCase.Upper, CharCase.Upper, CharCase.Lower);
        public static readonly CodeIdentifierStyle CamelCase = new CodeIdentifierStyle(CharCase.Lower, CharCase.Upper, CharCase.Lower);
        public static readonly CodeIdentifierStyle SnakeCase = new CodeIdentifierStyle(CharCase.Lower, CharCase.Lower, CharCase.Lower, '_');
        public static readonly CodeIdentifierStyle UpperSnakeCase = new CodeIdentifierStyle(CharCase.Upper, CharCase.Upper, CharCase.Upper, '_');
        public static readonly CodeIdentifierStyle KebabCase = new CodeIdentifierStyle(CharCase.Lower, CharCase.Lower, CharCase.Lower, '-');
        /// <summary>
        /// _firstChar applies only to the first letter of the first word, _wordFirstChar to the
        /// first letter of every later word, and _normalChar to all remaining letters.
        /// </summary>
        private readonly CharCase _firstChar, _wordFirstChar, _normalChar;
        /// <summary>
        /// A value of '\0' means no separator, so Split finds word boundaries by letter case and
        /// Merge joins words directly.
        /// </summary>
        private readonly char _seperator;
        private readonly string _prefix, _postfix;

        public CodeIdentifierStyle(CharCase firstChar, CharCase wordFirstChar, CharCase normalChar, char seperator = '\0', string prefix = null, string postfix = null)
        {
            _firstChar = firstChar;
            _wordFirstChar = wordFirstChar;
            _normalChar = normalChar;
            _seperator = seperator;

            _prefix = prefix;
            _postfix = postfix;
        }

        /// <summary>
        /// Gives the same rules as PascalCase, with no separator, prefix or postfix.
        /// </summary>
        public CodeIdentifierStyle()
        {
            _firstChar = CharCase.Upper;
            _wordFirstChar = CharCase.Upper;
            _normalChar = CharCase.Lower;
        }

        /// <summary>
        /// Each With method builds a new style with one field replaced and leaves this instance
        /// unchanged, so the shared presets can be customised without affecting other users.
        /// </summary>
        public CodeIdentifierStyle WithFirstChar(CharCase firstChar) => new CodeIdentifierStyle(firstChar, _wordFirstChar, _normalChar, _seperator, _prefix, _postfix);

        public CodeIdentifierStyle WithWordFirstChar(CharCase wordFirstChar) => new CodeIdentifierStyle(_firstChar, wordFirstChar, _normalChar, _seperator, _prefix, _postfix);

        public CodeIdentifierStyle WithNormalChar(CharCase normalChar) => new CodeIdentifierStyle(_firstChar, _wordFirstChar, normalChar, _seperator, _prefix, _postfix);

        public CodeIdentifierStyle WithSeperator(char seperator) => new CodeIdentifierStyle(_firstChar, _wordFirstChar, _normalChar, seperator, _prefix, _postfix);

        public CodeIdentifierStyle WithPrefix(string prefix) => new CodeIdentifierStyle(_firstChar, _wordFirstChar, _normalChar, _seperator, prefix, _postfix);

        public CodeIdentifierStyle WithPostfix(string postfix) => new CodeIdentifierStyle(_firstChar, _wordFirstChar, _normalChar, _seperator, _prefix, postfix);

        /// <summary>
        /// Returns the shared preset instances, so repeated calls give the same object; any value
        /// other than the five handled members throws ArgumentOutOfRangeException.
        /// </summary>
        public static CodeIdentifierStyle Known(KnownIdentifierStyle style)
        {
            switch (style)
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                case KnownIdentifierStyle.PascalCase:
                    return PascalCase;
                // ReSharper disable once AssignNullToNotNullAttribute
                case KnownIdentifierStyle.CamelCase:
                    return CamelCase;
                // ReSharper disable once AssignNullToNotNullAttribute
                case KnownIdentifierStyle.SnakeCase:
                    return SnakeCase;
                // ReSharper disable once AssignNullToNotNullAttribute
                case KnownIdentifierStyle.UpperSnakeCase:
                    return UpperSnakeCase;
                // ReSharper disable once AssignNullToNotNullAttribute
                case KnownIdentifierStyle.KabebCase:
                    return KebabCase;
                default:
                    throw new ArgumentOutOfRangeException(nameof(style));
            }
        }

        public static string Convert(string identifier, CodeIdentifierStyle sourceStyle, CodeIdentifierStyle targetStyle) => sourceStyle.Convert(identifier, targetStyle);

        /// <summary>
        /// 将代码的标识符分割成多个单词
        /// </summary>
        /// <param name="identifier">代码标识符</param>
        public string[] Split(string identifier)
        {
            // Affixes are removed only when present, so an identifier without them is split as it
            // is.
            if (_prefix.NotNullNorEmpty() && identifier.StartsWith(_prefix))
            {
                identifier = identifier.Substring(_prefix.Length);
            }

            if (_postfix.NotNullNorEmpty() && identifier.EndsWith(_postfix))
            {
                identifier = identifier.Substring(0, identifier.Length - _postfix.Length);
            }

            if (_seperator == '\0')
            {
                // When word-start letters and other letters share one case, no boundary can be
                // seen, so the whole identifier becomes one word.
                if (_wordFirstChar == _normalChar)
                    return new[] {identifier};

                var result = new List<string>();
                // A word starts at every character after the first whose upper-case state matches
                // that of _wordFirstChar. For PascalCase, "HelloWorld" breaks at index 5 ('W'),
                // giving "Hello" and "World".
                var isUpperCase = _wordFirstChar == CharCase.Upper;
                var index = 0;
                for (var i = 1; i < identifier.Length; i++)
                {
                    if (char.IsUpper(identifier, i) == isUpperCase)
                    {
                        result.Add(identifier.Substring(index, i - index));
                        index = i;
                    }
                }

                // Adds the last word, which runs from the final boundary to the end; an empty
                // identifier yields one empty word.
                result.Add(identifier.Substring(index));

                return result.ToArray();
            }
            // Adjacent separators give empty words, so "a__b" gives "a", "" and "b".
            return identifier.Split(_seperator);
        }

        /// <summary>
        /// 将单词组合成符合当前风格的代码标识符
        /// </summary>
        /// <param name="words">单词</param>
        public string Merge(string[] words)
        {
            // No words yields an empty string, without prefix or postfix.
            if (words.Length == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();

            if (_prefix.NotNullNorEmpty())
            {
                sb.Append(_prefix);
            }

            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                // An empty word adds no letters, but a separator is still appended after it, so
                // the number of separators is kept.
                if (word.Length > 0)
                {
                    // Only the word at index 0 gets _firstChar; if that word is empty, the next
                    // word still uses _wordFirstChar. CamelCase merges "hello" and "world" into
                    // "helloWorld".
                    if (i == 0)
                    {
                        sb.Append(FormatChar(word[0], _firstChar));
                    }
                    else
                    {
                        sb.Append(FormatChar(word[0], _wordFirstChar));
                    }
                    for (var j = 1; j < word.Length; j++)
                    {
                        sb.Append(FormatChar(word[j], _normalChar));
                    }
                }
                if (_seperator != '\0')
                {
                    sb.Append(_seperator);
                }
            }

            // Each word was followed by one separator, so dropping the last character removes the
            // trailing one; words is non-empty here, so that separator always exists.
            if (_seperator != '\0')
            {
                sb.Length--;
            }

            if (_postfix.NotNullNorEmpty())
            {
                sb.Append(_postfix);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses invariant casing, so the output does not depend on the current culture.
        /// </summary>
        private char FormatChar(char c, CharCase @case)
        {
            if (@case == CharCase.Upper)
                return char.ToUpperInvariant(c);

            return char.ToLowerInvariant(c);
        }

        /// <summary>
        /// Converting "hello_world" from SnakeCase to PascalCase splits it into "hello" and "world"
        /// and merges them into "HelloWorld".
        /// </summary>
        public string Convert(string identifier, CodeIdentifierStyle targetStyle)
        {
            var words = Split(identifier);
            return targetStyle.Merge(words);
        }

        public bool Equals(CodeIdentifierStyle other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance with the same fields.
            if (GetType() != other.GetType())
                return false;

            // String affixes compare by value, and two null affixes are equal.
            return _firstChar == other._firstChar && _wordFirstChar == other._wordFirstChar && _normalChar == other._normalChar &&
                   _seperator == other._seperator &&
                   _prefix == other._prefix && _postfix == other._postfix;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CodeIdentifierStyle);
        }

        public override int GetHashCode()
        {
            return _firstChar.GetHashCode() ^ _wordFirstChar.GetHashCode() ^ _normalChar.GetHashCode() ^ _seperator.GetHashCode() ^
                (_prefix?.GetHashCode() ?? 0) ^ (_postfix?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Handles nulls before calling Equals, so two null references compare true and null
        /// against an instance compares false.
        /// </summary>
        public static bool operator ==(CodeIdentifierStyle a, CodeIdentifierStyle b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(CodeIdentifierStyle a, CodeIdentifierStyle b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Shows the style by merging sample words, so SnakeCase prints "code_identifier_style".
        /// </summary>
        public override string ToString()
        {
            return Merge(new string[] {"Code", "Identifier", "Style"});
        }
    }
}
