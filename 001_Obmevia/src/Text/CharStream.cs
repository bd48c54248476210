using System;

namespace Obmevia.Text
{
    /// <summary>
    /// Reads a string one char at a time; reading past the end throws InvalidOperationException.
    /// </summary>
    public class CharStream
    {
        private readonly string _text;

        public CharStream(string text)
        {
            _text = text;
        }

        /// <summary>
        /// The index of the next char to read.
        /// </summary>
        public int Index { get; set; }

        public bool Eof => Index >= _text.Length;

        public char Read()
        {
            var c = Peek();
            Index++;
            return c;
        }

        public char Peek()
        {
            if (Eof)
                throw new InvalidOperationException("The end of the text is reached.");

            return _text[Index];
        }

        public void StepBack()
        {
            Index--;
        }

        /// <summary>
        /// The row and column of the last char read, both counted from 1.
        /// </summary>
        public CharLocation Location
        {
            get
            {
                var end = Math.Max(Math.Min(Index, _text.Length) - 1, 0);
                var lineStart = end == 0 ? 0 : _text.LastIndexOf('\n', end - 1) + 1;
                var row = 1;
                for (var i = 0; i < lineStart; i++)
                {
                    if (_text[i] == '\n')
                        row++;
                }

                return new CharLocation(row, end - lineStart + 1);
            }
        }

        public sealed class CharLocation
        {
            public CharLocation(int row, int column)
            {
                Row = row;
                Column = column;
            }

            public int Row { get; }

            public int Column { get; }
        }
    }
}
