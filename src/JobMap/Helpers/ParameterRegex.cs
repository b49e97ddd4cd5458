using NordaVio.Applications.Helpers;

namespace NordaVio.Applications.JobMap.Helpers
{
    /// <summary>
    /// How one parameter of an imported command gets its value: a fixed value, or group 1 of Regex matched
    /// on the command lines (or on the DAT value of UseDataName). A point parameter takes its name and
    /// position from the DAT declarations PointPos and PointFdat, or one field (ParameterSubName) at a time.
    /// </summary>
    public class ParameterRegex
    {
        public string ParameterName { get; private set; }
        public string ParameterSubName { get; private set; }
        public string Regex { get; private set; }
        public string FixedValue { get; private set; }
        public string UseDataName { get; private set; }
        public string UseAlternateSetValue { get; private set; }
        public string PointPos { get; private set; }
        public string PointFdat { get; private set; }

        internal ParameterRegex(IniFile ini, string section)
        {
            ParameterName = ini.ReadIniString(section, "Name", "");
            ParameterSubName = ini.ReadIniString(section, "SubName", "");
            Regex = ini.ReadIniString(section, "Regex", "");
            FixedValue = ini.ReadIniString(section, "FixedValue", "");
            UseDataName = ini.ReadIniString(section, "UseDataName", "");
            UseAlternateSetValue = ini.ReadIniString(section, "UseAlternateSetValue", "");
            PointPos = ini.ReadIniString(section, "PointPos", "");
            PointFdat = ini.ReadIniString(section, "PointFdat", "");
        }
    }
}
