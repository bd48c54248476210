using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obmevia.Text;

namespace Obmevia.IO
{
    public static class PathHelper
    {
        /// <summary>
        /// Returns true if a path (<paramref name="fileName" />) matches a pattern, which allows '?' and '*' wildcards.
        /// Several patterns may be given, delimited by ',' or ';'; the path matches if any of them matches.
        /// </summary>
        /// <remarks>Matching follows either *nix style, where the pattern is translated into a regular expression,
        /// or Windows style, which follows the DOS wildcard rules.
        /// </remarks>
        public static bool MatchesWildcard(string fileName, string pattern, bool unixStyle)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));
            if (pattern == null)
                throw new ArgumentNullException(nameof(pattern));

            var patterns = pattern.Split(new[] { ',', ';' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

            if (patterns.Count > 1)
            {
                return patterns.Any(x => MatchesWildcard(fileName, x, unixStyle));
            }
            else
            {
                if (patterns.Count == 1)
                    pattern = patterns[0];
                if (!unixStyle) 
                    return WildcardMatchesWindowsStyle(fileName, pattern);
                else
                    return WildcardMatchesUnixStyle(fileName, pattern);
            }
        }

        private static bool WildcardMatchesUnixStyle(string fileName, string pattern)
        {
            var regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(fileName, regexPattern);
        }

        private static bool WildcardMatchesWindowsStyle(string fileName, string pattern)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));
            if (pattern == null)
                throw new ArgumentNullException(nameof(pattern));
            if (fileName.IndexOfAny(_wildcards) >= 0)
                throw new ArgumentException("Invalid fileName.", nameof(fileName));

            if (fileName.Length == 0 && pattern.Length == 0)
                return true;

            if (fileName.Length == 0 || pattern.Length == 0)
                return false;

            if (pattern == "*.*")
            {
                pattern = "*";
            }
            else
            {
                var trimEnd = pattern[pattern.Length - 1] == '.';
                var p = new StringBuilder(pattern.TrimEnd('.'));
                for (var i = 0; i < p.Length; i++)
                {
                    var c = p[i];
                    if (i > 0 && c == '.' && p[i - 1] == '*')
                        p[i - 1] = _dosStar;
                    if (c == '?' || c == '*')
                    {
                        if (c == '?')
                            p[i] = _dosQuestionMark;
                        if (i > 0 && p[i - 1] == '.')
                            p[i - 1] = _dosDot;
                    }
                }

                if (trimEnd && p.Length > 0 && p[p.Length - 1] == '*')
                    p[p.Length - 1] = _dosStar;

                pattern = p.ToString();
            }

            return WindowsWildCardMatchesInternal(fileName, pattern);
        }

        private static readonly char[] _wildcards = { _dosStar, _dosQuestionMark, _dosDot, '*', '?' };
        private static bool WindowsWildCardMatchesInternal(string fileName, string pattern)
        {
            if (pattern == "*")
                return true;

            if (pattern[0] == '*')
            {
                var subpattern = pattern.Substring(1);
                if (subpattern.IndexOfAny(_wildcards) < 0)
                    return fileName.EndsWith(subpattern, StringComparison.OrdinalIgnoreCase);
            }

            pattern = pattern.ToUpperInvariant();
            fileName = fileName.ToUpperInvariant();

            var magicExit = pattern.Length * 4;
            var stack1 = new System.Collections.Generic.List<int>();
            var stack2 = new System.Collections.Generic.List<int>();
            stack1.Add(0);

            var i = 0;
            var finished = false;
            char c = '\0';
            while (!finished)
            {
                if (i < fileName.Length * 2)
                {
                    c = fileName[i / 2];
                    i += 2;
                }
                else
                {
                    finished = true;
                    // If we've used up all characters in fileName we are done - if we have used up all states as well, we have a match 
                    if (stack1[stack1.Count - 1] == magicExit)
                        return true;
                }

                var j = 0;
                var k = 0;
                stack2.Clear();
                while (j < stack1.Count)
                {
                    // j points to the current element on the stack

                    var p = (stack1[j++] + 1) / 2;
                    var step = 0;
                    char pc;
                    while (true)
                    {
                        if (p == pattern.Length * 2)
                            break;

                        p += step;
                        step = 2;
                        var s = p * 2;
                        
                        // we have reached the end of the pattern - for each state on the stack
                        // we need to check if we have reached the end
                        if (p == pattern.Length * 2)
                        {
                            stack2.Add(magicExit);
                            break;
                        }

                        pc = pattern[p / 2];
                        if (pc == '*')
                        {
                            stack2.Add(s);
                            stack2.Add(s + 3);
                        }
                        else if (pc == _dosStar)
                        {
                            if (finished || c != '.' || fileName.IndexOf('.', i / 2) >= 0)
                            {
                                stack2.Add(s);
                                stack2.Add(s + 3);
                            }
                            else
                                stack2.Add(s + 3);
                        }
                        else
                        {
                            s += 4;
                            if (pc == _dosQuestionMark)
                            {
                                if (finished) continue;
                                if (c == '.') continue;
                                stack2.Add(s);
                                break;
                            }
                            if (pc == _dosDot)
                            {
                                if (finished) continue;
                                if (c == '.')
                                {
                                    stack2.Add(s);
                                    break;
                                }
                            }
                            if (!finished)
                            {
                                if (pc == '?')
                                    stack2.Add(s);
                                else if (pc == c)
                                    stack2.Add(s);
                            }
                            break;
                        }
                    }

                    if (j < stack1.Count && k < stack2.Count)
                    {
                        while (k < stack2.Count)
                        {
                            while (j < stack1.Count && stack1[j] < stack2[k])
                                j++;

                            k++;
                        }
                    }
                }

                // When there is nothing to the match there is nothing to do
                if (stack2.Count == 0)
                    return false;

                var stack = stack1;
                stack1 = stack2;
                stack2 = stack;
            }
            return stack1[stack1.Count - 1] == magicExit;
        }

        /// <summary>
        /// Calculates a relative path given a source and a target.
        /// </summary>
        /// <remarks>
        /// This method is a wrapper around Uri.MakeRelativeUri; the result is unescaped.
        /// </remarks>
        /// <param name="fromPath">The file path or URL from which to start.</param>
        /// <param name="toPath">The target file path or URL to which the final URL or path should be calculated.</param>
        /// <returns>A relative path or URL. No leading "./" is added to the result. If the target is
        /// not relative to the source a full URL is returned.</returns>
        public static string MakeRelativePath(string fromPath, string toPath)
        {
            if (fromPath.IsNullOrEmpty())
                throw new ArgumentNullException(nameof(fromPath));
            if (toPath.IsNullOrEmpty())
                throw new ArgumentNullException(nameof(toPath));

            var fromUri = new Uri(fromPath);
            var toUri = new Uri(toPath);
            return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
        }

        public static void SplitFolderAndFile(string path, out string? folder, out string? file)
        {
            SplitFolderAndFile(path, out folder, out file, new [] {'/', '\\'});
        }

        public static void SplitFolderAndFile(string path, out string? folder, out string? file, char seperator)
        {
            SplitFolderAndFile(path, out folder, out file, new [] {seperator});
        }

        public static void SplitFolderAndFile(string path, out string? folder, out string? file, char[] seperators)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (seperators == null)
                throw new ArgumentNullException("seperators");

            var index = path.LastIndexOfAny(seperators);

            if (index < 0)
            {
                folder = null;
                file = path;
                return;
            }

            if (index == path.Length - 1)
            {
                folder = path;
                file = null;
                return;
            }

            folder = path.Substring(0, index + 1);
            file = path.Substring(index + 1);
        }

        private const char _dosStar = '<';
        private const char _dosQuestionMark = '>';
        private const char _dosDot = '"';
    }
}
