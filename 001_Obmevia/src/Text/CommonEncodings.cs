/*
 * Holds one shared UTF-8 encoding that writes no byte-order mark.
 */
using System.Text;

namespace Obmevia.Text
{
    public static class CommonEncodings
    {
        public static readonly Encoding UTF8NoBOM = new UTF8Encoding(false);
    }
}
