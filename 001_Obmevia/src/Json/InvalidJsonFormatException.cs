/*
 * Exception for malformed JSON text that keeps the whole source text and the CharStream location
 * where reading failed, so callers can point at the bad spot.
 */
using System;
using Obmevia.Text;

namespace Obmevia.Json
{
    public class InvalidJsonFormatException : FormatException
    {
        public InvalidJsonFormatException(string sourceText, CharStream.CharLocation location)
        {
            _sourceText = sourceText;
            _location = location;
        }

        private readonly string _sourceText;
        private readonly CharStream.CharLocation _location;

        public string SourceText => _sourceText;
        public CharStream.CharLocation Location => _location;

        /// <summary>
        /// Message is built only from Location's Row and Column, so the base FormatException
        /// message is never shown.
        /// </summary>
        public override string Message =>
            $"Incorrect json syntax. Line: {_location.Row}, Column:{_location.Column}.";
    }
}
