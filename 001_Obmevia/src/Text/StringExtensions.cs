/*
 * String helpers: null-or-empty tests, a fallback value for null or empty strings, and conversion
 * of Pascal-case identifiers into sentences through CodeIdentifierStyle.
 */
using Obmevia.Coding;

namespace Obmevia.Text
{
    public static class StringExtensions
    {
        private static readonly CodeIdentifierStyle Sentence = new CodeIdentifierStyle(CharCase.Upper, CharCase.Lower, CharCase.Lower, ' ');

        public static bool NotNullNorEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// A whitespace-only value counts as set and is returned unchanged.
        /// </summary>
        public static string IfNullOrEmptyThen(this string value, string altValue) => string.IsNullOrEmpty(value) ? altValue : value;

        /// <summary>
        /// "FeatureNotFound" gives "Feature not found".
        /// </summary>
        public static string PascalCaseToSentence(this string value) => CodeIdentifierStyle.PascalCase.Convert(value, Sentence);
    }
}
