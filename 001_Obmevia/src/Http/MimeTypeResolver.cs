/*
 * Maps file extensions to MIME types and back, using a table read from XML item elements with ext
 * and type attributes. The table comes either from a supplied reader or from an embedded mimes.xml
 * resource that is loaded once per process. Keys are stored upper-case, so extension lookup
 * ignores case and leading dots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Obmevia.Http
{
    public class MimeTypeResolver : IMimeTypeResolver
    {
        public const string OctetStream = "application/octet-stream";

        public MimeTypeResolver()
            : this(DefaultMapping)
        {
        }

        /// <summary>
        /// Keys are upper-case extensions without dots. Every instance made by the default
        /// constructor shares the single DefaultMapping dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _types = new Dictionary<string, string>();

        public MimeTypeResolver(System.IO.TextReader textReader)
        {
            _types = LoadTypes(textReader);
        }

        private MimeTypeResolver(Dictionary<string, string> types)
        {
            _types = types;
        }

        /// <summary>
        /// Example: ".PNG", "png" and "..png" all become "PNG" before lookup. An unknown extension
        /// returns null, not OctetStream.
        /// </summary>
        public string Resolve(string extension)
        {
            if (extension == null) throw new ArgumentNullException(nameof(extension));

            var ext = extension.TrimStart('.');

            string ret;
            _types.TryGetValue(ext.ToUpperInvariant(), out ret);
            return ret;
        }

        /// <summary>
        /// A linear scan with an exact, case-sensitive match on the type. It returns the
        /// lower-cased extension of the first match in dictionary order, or null when nothing
        /// matches.
        /// </summary>
        public string GetExtension(string contentType)
        {
            return _types.Where(type => type.Value == contentType).Select(type => type.Key.ToLowerInvariant()).FirstOrDefault();
        }

        /// <summary>
        /// Reads every item element anywhere in the document, ignoring other attributes. A single
        /// item missing ext or type throws FormatException, and a repeated extension keeps the last
        /// type read.
        /// </summary>
        private static Dictionary<string, string> LoadTypes(System.IO.TextReader textReader)
        {
            var types = new Dictionary<string, string>();
            using (XmlReader reader = XmlReader.Create(textReader))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
                    {
                        string ext = null;
                        string type = null;

                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.Name)
                            {
                                case "ext":
                                    ext = reader.Value;
                                    break;

                                case "type":
                                    type = reader.Value;
                                    break;
                            }
                        }

                        if (ext == null || type == null)
                            throw new FormatException("Invalid file format.");

                        types[ext.ToUpperInvariant()] = type;
                    }
                }
            }

            return types;
        }

        private static Dictionary<string, string> LoadDefaultMapping()
        {
            var resourceName = typeof(MimeTypeResolver).Namespace + ".mimes.xml";
            var stream = typeof(MimeTypeResolver).GetTypeInfo().Assembly.GetManifestResourceStream(resourceName);
            return LoadTypes(new System.IO.StreamReader(stream));
        }

        /// <summary>
        /// Built by a static field initializer, so a failure to read the resource surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultMapping = LoadDefaultMapping();
    }
}
