/*
 * Describes one uploaded file: the form field name, the file name, and the stream supplying its
 * data.
 */
using System.IO;

namespace Obmevia.Http
{
    public class RequestFile
    {
        public string Name { get; set; }

        public string FileName { get; set; }

        public Stream DataStream { get; set; }
    }
}
