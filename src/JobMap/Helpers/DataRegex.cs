using NordaVio.Applications.Helpers;

namespace NordaVio.Applications.JobMap.Helpers
{
    /// <summary>
    /// A DAT declaration an imported command refers to: Regex finds the variable name (group 1) in the command
    /// lines, Prefix completes it, and the value of "DECL VarType name={...}" in the DAT file is kept.
    /// LastNameValue and LastDataValue hold what was found for the command being imported.
    /// </summary>
    public class DataRegex
    {
        public string Regex { get; private set; }
        public string Prefix { get; private set; }
        public bool IncludesPrefix { get; private set; }
        public string VarType { get; private set; }

        public string LastNameValue { get; set; }
        public string LastDataValue { get; set; }

        internal DataRegex(IniFile ini, string section)
        {
            Regex = ini.ReadIniString(section, "Regex", "");
            Prefix = ini.ReadIniString(section, "Prefix", "");
            IncludesPrefix = ini.ReadIniBool(section, "IncludesPrefix", false);
            VarType = ini.ReadIniString(section, "VarType", "");
            LastNameValue = string.Empty;
            LastDataValue = string.Empty;
        }
    }
}
