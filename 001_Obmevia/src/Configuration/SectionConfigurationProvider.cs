/*
 * Wraps an inner configuration provider so all its keys appear beneath a section path, such as the
 * inner key "Port" showing as "Server:Port". TryGet and Set strip the section prefix from matching
 * keys and forward them to the inner provider, while any other key goes to a local
 * case-insensitive dictionary. Child-key listing stitches both views into one tree, and Load and
 * reload tokens pass straight through.
 */
using Obmevia.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.StringComparison;

namespace Obmevia.Configuration {
    internal class SectionConfigurationProvider : IConfigurationProvider {
        /// <summary>
        /// Holds values for keys outside the section; keys ignore case, so "A" and "a" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _otherValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;
        private readonly string _prefix;
        private readonly IConfigurationProvider _innerProvider;

        public SectionConfigurationProvider(string sectionPath, IConfigurationProvider innerProvider) {
            _innerProvider = innerProvider;
            // Trailing delimiters are trimmed so "Server:" and "Server" mean the same path; null
            // becomes the empty path, which mounts the inner provider at the root.
            _path = (sectionPath ?? "").TrimEnd(ConfigurationPath.KeyDelimiter.ToCharArray());
            // With an empty path every key starts with the empty prefix, so all reads and writes
            // reach the inner provider.
            _prefix = _path == "" ? "" : _path + ConfigurationPath.KeyDelimiter;
        }

        IEnumerable<string> IConfigurationProvider.GetChildKeys(IEnumerable<string> earlierKeys, string parentPath) {
            return GetChildKeys(parentPath).Concat(earlierKeys).OrderBy(k => k, ConfigurationKeyComparer.Instance);
        }

        private IEnumerable<string> GetChildKeys(string parentPath) {
            if (parentPath.IsNullOrEmpty()) {
                if (_path == "") {
                    // At the root with no section path, the children are the inner provider's
                    // top-level keys plus the first segment of each local key.
                    return _innerProvider.GetChildKeys(Enumerable.Empty<string>(), null).Concat(_otherValues.Keys.Select(x => Segment(x,0)));
                } else {
                    // With a section path, only its first segment (e.g. "A" of "A:B") joins the
                    // local keys at the root; the inner keys sit deeper.
                    return _otherValues.Keys.Select(x => Segment(x, 0)).Concat(new[] {Segment(_path,0)});
                }
            }

           
            if (parentPath.Equals(_path, OrdinalIgnoreCase)) {
                return _innerProvider.GetChildKeys(Enumerable.Empty<string>(), null);
            }
            // Paths inside the section are translated by dropping the prefix: "Server:Db" asks the
            // inner provider for "Db".
            if (parentPath.StartsWith(_prefix, OrdinalIgnoreCase)) {
                var path = parentPath.Substring(_prefix.Length);
                return _innerProvider.GetChildKeys(Enumerable.Empty<string>(), path);
            }
            var prefix = parentPath + ConfigurationPath.KeyDelimiter;
            // Above or beside the section, children are the next segment of local keys or of the
            // section path under the parent, e.g. parent "A" and path "A:B:C" give "B".
            return _otherValues.Keys.Concat(new[] { _path }).Where(x => x.StartsWith(prefix, OrdinalIgnoreCase)).Select(x => Segment(x, prefix.Length));
        }
        private static string Segment(string key, int prefixLength) {
            var index = key.IndexOf(ConfigurationPath.KeyDelimiter,prefixLength, OrdinalIgnoreCase);
            if (index >= 0) {
                return key.Substring(prefixLength, index - prefixLength);
            }
            return key.Substring(prefixLength);
        }

        IChangeToken IConfigurationProvider.GetReloadToken() {
            return _innerProvider.GetReloadToken();
        }

        void IConfigurationProvider.Load() {
            _innerProvider.Load();
        }

        void IConfigurationProvider.Set(string key, string value) {
            if (!key.StartsWith(_prefix, OrdinalIgnoreCase)) {
                _otherValues[key] = value;
                return;
            }
            // A key equal to the bare section path has no trailing delimiter, so it was stored
            // locally above.
            var path = key.Substring(_prefix.Length);
            _innerProvider.Set(path, value);
        }

        bool IConfigurationProvider.TryGet(string key, out string value) {
            if (!key.StartsWith(_prefix, OrdinalIgnoreCase)) {
                return _otherValues.TryGetValue(key, out value);
            }

            var path = key.Substring(_prefix.Length);
            return _innerProvider.TryGet(path, out value);
        }
    }
}
