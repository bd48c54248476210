using System.Text;

namespace Obmevia.Chinese
{
    public static class CharWidth
    {
        /// <summary>
        /// Full-width forms U+FF01-FF5E become their ASCII counterparts and the ideographic space
        /// U+3000 a space; other characters stay.
        /// </summary>
        public static string ToHalfwidth(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '\u3000')
                    sb.Append(' ');
                else if (c >= '\uFF01' && c <= '\uFF5E')
                    sb.Append((char)(c - 0xFEE0));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
