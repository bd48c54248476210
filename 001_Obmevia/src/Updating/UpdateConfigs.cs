/*
 * Holds the settings an update runs with: files, folders and regex patterns to keep in the target
 * folder, and command lines to run before and after the copy. The constructor starts every list
 * empty, but the public setters accept null, so IsEmpty and ToString use null-tolerant checks.
 * ToString gives a one-line summary of whatever is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obmevia.Coding;
using Obmevia.Collections;
using Obmevia.Serialization;

namespace Obmevia.Updating
{
    [SerializeName(KnownIdentifierStyle.CamelCase, KnownIdentifierStyle.PascalCase)]
    public class UpdateConfigs
    {
        public UpdateConfigs()
        {
            KeepOldFiles = new List<string>();
            KeepOldFolders = new List<string>();
            KeepOldPatterns = new List<string>();
            BeforeUpdateCommands = new List<string>();
            AfterUpdateCommands = new List<string>();
        }

        public List<string> KeepOldFiles { get; set; }
        public List<string> KeepOldFolders { get; set; }
        public List<string> KeepOldPatterns { get; set; }

        public List<string> BeforeUpdateCommands { get; set; }
        public List<string> AfterUpdateCommands { get; set; }

        public bool IsEmpty()
        {
            return (KeepOldFiles.IsNullOrEmpty()) && (KeepOldFolders.IsNullOrEmpty()) && (KeepOldPatterns.IsNullOrEmpty()) && (BeforeUpdateCommands.IsNullOrEmpty()) && (AfterUpdateCommands.IsNullOrEmpty());
        }

        /// <summary>
        /// Sections are separated by one space only when an earlier one was written, so there is no
        /// leading space. For example, KeepOldFiles ["a.txt"], KeepOldFolders ["logs"] and
        /// AfterUpdateCommands ["x","y"] give "keep:a.txt,logs after:x;y".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            if (KeepOldFiles.NotNullNorEmpty() || KeepOldFolders.NotNullNorEmpty() || KeepOldPatterns.NotNullNorEmpty())
            {
                sb.Append("keep:");
                // Null lists are dropped first because the section is entered when any one of the
                // three keep lists has items while another may be null.
                sb.Append(new[] { KeepOldFiles, KeepOldFolders, KeepOldPatterns }.Where(x => x != null).SelectMany(x => x).JoinWith(","));
            }

            if (BeforeUpdateCommands.NotNullNorEmpty())
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append("before:");
                sb.Append(BeforeUpdateCommands.JoinWith(";"));
            }

            if (AfterUpdateCommands.NotNullNorEmpty())
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append("after:");
                sb.Append(AfterUpdateCommands.JoinWith(";"));
            }

            return sb.ToString();
        }
    }
}
