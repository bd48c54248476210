/*
 * Rewrites an existing package into a new one, driven by a transform folder with optional
 * commands, files, icons and replaces subfolders. Transform runs a fixed pipeline through a
 * scratch temp folder: empty it, extract the input, overlay files, apply executable icons, apply
 * regex text edits, then repack and empty it again. The environment object supplies the batch file
 * extension, runs optional unzip and zip scripts that take the place of the built-in archive
 * steps, and changes executable icons. Overlays run first, so icons and text edits also apply to
 * files the overlay replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Obmevia.Collections;
using Obmevia.Text;
using Obmevia.Json;

namespace Obmevia.Updating
{
    public class PackageTransformer
    {
        private readonly string _inputFile;
        private readonly string _outputFile;
        private readonly string _transformFolder;
        private readonly IUpdatingEnvironment _environment;
        private readonly string _tempFolder;

        public PackageTransformer(string inputFile, string outputFile, string transformFolder, IUpdatingEnvironment environment, string tempFolder)
        {
            _inputFile = Path.GetFullPath(inputFile);
            _outputFile = Path.GetFullPath(outputFile);
            // Both folder paths are stored with exactly one trailing separator; for example, temp\
            // and temp// both become temp followed by the platform separator.
            _transformFolder = Path.GetFullPath(transformFolder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            _environment = environment;
            _tempFolder = Path.GetFullPath(tempFolder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The temp folder must exist before the first Clean, which enumerates it. The folder is
        /// emptied but kept both before and after the run, and an exception in any step leaves its
        /// contents behind.
        /// </summary>
        public void Transform()
        {
            Clean();
            Unzip();
            ReplaceFiles();
            ReplaceIcons();
            ReplaceContents();
            Zip();
            Clean();
        }

        private void Clean()
        {
            foreach (var file in Directory.GetFiles(_tempFolder))
            {
                File.Delete(file);
            }
            foreach (var dir in Directory.GetDirectories(_tempFolder))
            {
                Directory.Delete(dir, true);
            }
        }

        private void Unzip()
        {
            // A script named unzip plus the environment's batch extension in commands takes over
            // extraction, receiving the input file and the temp folder as quoted arguments.
            var unzip = Path.Combine(_transformFolder, "commands/unzip" + _environment.BatchFileExtension);
            if (File.Exists(unzip))
            {
                _environment.RunBatchFile(unzip, "\"" + _inputFile + "\" \"" + _tempFolder + "\"");
                return;
            }
            // The temp folder is deleted here, and ExtractToDirectory recreates it while
            // extracting.
            Directory.Delete(_tempFolder, true);
            ZipFile.ExtractToDirectory(_inputFile, _tempFolder);
        }

        private void ReplaceFiles()
        {
            var folderFrom = Path.Combine(_transformFolder, "files");
            if (!Directory.Exists(folderFrom))
                return;
            ReplaceFolder(folderFrom, _tempFolder);
        }

        /// <summary>
        /// Copies the tree under from into to, overwriting same-named files and creating missing
        /// directories, one directory level per call. The separator appended to from makes
        /// Substring yield a bare relative name; for example, files\ with files\app.config gives
        /// app.config.
        /// </summary>
        private void ReplaceFolder(string from, string to)
        {
            from = from.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            if (!Directory.Exists(to))
            {
                Directory.CreateDirectory(to);
            }
            foreach (var fileFrom in Directory.GetFiles(from))
            {
                var partialFileName = fileFrom.Substring(from.Length);
                var fileTo = Path.Combine(to, partialFileName);
                File.Copy(fileFrom, fileTo, true);
            }
            foreach (var folderFrom in Directory.GetDirectories(from))
            {
                var partialFolderName = folderFrom.Substring(from.Length);
                var folderTo = Path.Combine(to, partialFolderName);
                ReplaceFolder(folderFrom, folderTo);
            }
        }

        private void ReplaceIcons()
        {
            var iconFrom = Path.Combine(_transformFolder, "icons");
            if (!Directory.Exists(iconFrom))
                return;
            ReplaceExeIcons(iconFrom, _tempFolder);
        }

        private void ReplaceExeIcons(string from, string to)
        {
            from = from.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            // Icon files mirror the package layout with .ico appended to an executable's name; for
            // example, icons\bin\app.exe.ico targets bin\app.exe in the temp folder. Icons without
            // a matching executable are skipped.
            foreach (var fileFrom in Directory.GetFiles(from, "*.exe.ico", SearchOption.AllDirectories))
            {
                var partialFileName = fileFrom.Substring(from.Length);
                var filePath = Path.Combine(to, partialFileName.Substring(0, partialFileName.Length - ".ico".Length));
                if (File.Exists(filePath))
                {
                    using (var iconStream = File.OpenRead(fileFrom))
                    {
                        _environment.ChangeExeIcon(filePath, iconStream);
                    }
                }
            }
        }

        private void ReplaceContents()
        {
            var folderFrom = Path.Combine(_transformFolder, "replaces");
            if (!Directory.Exists(folderFrom))
                return;
            ReplaceTextContents(folderFrom, _tempFolder);
        }

        private void ReplaceTextContents(string from, string to)
        {
            from = from.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            // Each file under replaces is a FileReplacement JSON document that describes edits to
            // the file at the same relative path; documents without a matching target are ignored.
            foreach (var fileFrom in Directory.GetFiles(from, "*.*", SearchOption.AllDirectories))
            {
                var partialFileName = fileFrom.Substring(from.Length);
                var fileTo = Path.Combine(to, partialFileName);
                if (File.Exists(fileTo))
                {
                    ReplaceTextFile(fileFrom, fileTo);
                }
            }
        }

        /// <summary>
        /// Decodes the target after skipping its preamble bytes and applies each regex in list
        /// order, so later rules see earlier results. It then writes the text back with the same
        /// encoding, which restores a preamble only when that encoding emits one.
        /// </summary>
        private void ReplaceTextFile(string file, string destFile)
        {
            var replacement = JsonSerialization.FromString<FileReplacement>(File.ReadAllText(file));
            // An empty rule list leaves the target untouched, byte for byte.
            if (replacement.Replacements.Count == 0)
                return;
            var bytes = File.ReadAllBytes(destFile);
            var encoding = GetProperEncoding(replacement.Encoding, bytes);
            var preamble = encoding.GetPreamble();
            var skip = bytes.StartsWith(preamble) ? preamble.Length : 0;
            var content = encoding.GetString(bytes, skip, bytes.Length - skip);
            foreach (var rep in replacement.Replacements)
            {
                content = Regex.Replace(content, rep.Regex, rep.ReplaceWith);
            }
            File.WriteAllText(destFile, content, encoding);
        }

        /// <summary>
        /// Leading marker bytes compared against a file's start to choose the byte order and
        /// whether a preamble is written back.
        /// </summary>
        private static readonly byte[] _utf8 = {0xef, 0xbb, 0xbf};
        private static readonly byte[] _utf16 = {0xff, 0xfe};
        private static readonly byte[] _utf32 = {0xff, 0xfe, 0x00, 0x00};
        /// <summary>
        /// Code page numbers of the UTF-8, UTF-16 and UTF-32 encodings as reported by
        /// Encoding.CodePage.
        /// </summary>
        private const int Utf8 = 65001;
        private const int Utf16 = 1200;
        private const int Utf32 = 12000;

        /// <summary>
        /// Uses the named encoding, or UTF-8 when the name is empty. For the three Unicode code
        /// pages it rebuilds the encoding so that byte order and preamble follow the file's own
        /// leading bytes; other encodings pass through unchanged. For example, a UTF-8 file without
        /// the marker gets new UTF8Encoding(false), so no preamble is added on write.
        /// </summary>
        private Encoding GetProperEncoding(string name, byte[] data)
        {
            var encoding = name.NotNullNorEmpty() ? Encoding.GetEncoding(name) : Encoding.UTF8;
            switch (encoding.CodePage)
            {
                case Utf16:
                    // A match on the marker as stored gives little-endian and the reversed check
                    // gives big-endian, both with a preamble; matching neither gives little-endian
                    // without one.
                    if (data.StartsWith(_utf16))
                        encoding = new UnicodeEncoding(false, true);
                    else if (data.StartsWithReversed(_utf16))
                        encoding = new UnicodeEncoding(true, true);
                    else
                        encoding = new UnicodeEncoding(false, false);
                    break;
                case Utf32:
                    if (data.StartsWith(_utf32))
                        encoding = new UTF32Encoding(false, true);
                    else if (data.StartsWithReversed(_utf32))
                        encoding = new UTF32Encoding(true, true);
                    else
                        encoding = new UTF32Encoding(false, false);
                    break;
                case Utf8:
                    if (data.StartsWith(_utf8))
                        encoding = new UTF8Encoding(true);
                    else
                        encoding = new UTF8Encoding(false);
                    break;
            }
            return encoding;
        }

        private void Zip()
        {
            // Mirrors Unzip: a commands/zip script, if present, receives the temp folder and the
            // output file. Otherwise the folder's contents are zipped without a base directory,
            // and this fails if the output file already exists.
            var zip = Path.Combine(_transformFolder, "commands/zip" + _environment.BatchFileExtension);
            if (File.Exists(zip))
            {
                _environment.RunBatchFile(zip, "\"" + _tempFolder + "\" \"" + _outputFile + "\"");
                return;
            }
            ZipFile.CreateFromDirectory(_tempFolder, _outputFile, CompressionLevel.Optimal, false);
        }
    }

    /// <summary>
    /// One edit rule: Regex is a .NET pattern, and ReplaceWith may use Regex.Replace substitutions
    /// such as $1.
    /// </summary>
    public class TextReplacement
    {
        public string Regex { get; set; }
        public string ReplaceWith { get; set; }
    }

    public class FileReplacement
    {
        /// <summary>
        /// 编码名称
        /// </summary>
        /// <remarks>如果留空，则使用 UTF-8.</remarks>
        public string Encoding { get; set; }
        /// <summary>
        /// 替换规则
        /// </summary>
        public List<TextReplacement> Replacements { get; set; }
    }
}
