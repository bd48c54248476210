/*
 * Assembly-level attribute, allowed once per assembly, whose array properties mirror the keep
 * lists and before and after commands of UpdateConfigs.
 */
using System;

namespace Obmevia.Updating
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class UpdateConfigsAttribute : Attribute
    {
        public string[] KeepOldFiles { get; set; }
        public string[] KeepOldFolders { get; set; }
        public string[] KeepOldPatterns { get; set; }

        public string[] BeforeUpdateCommands  { get; set; }
        public string[] AfterUpdateCommands { get; set; }

    }
}
