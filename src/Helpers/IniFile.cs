using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Reads and writes an INI file (settings .ini, button .btn and .job files): "[Section]" lines
    /// followed by "Key=Value" lines. Sections and keys are matched without regard to case, blanks
    /// around keys and values are ignored, a value in matching quotes ('...' or "...") is read without
    /// them, and lines starting with ';' are comments.
    /// The lines of a file are read once and kept in a cache shared by all instances; ClearCache drops
    /// the lines of this file, so a file written by other code is read again. Every write changes the
    /// cached lines and saves the file at once.
    /// </summary>
    public class IniFile
    {
        #region private members

        private const string C_VERSION_SECTION = "Version";
        private const string C_MAJOR_VERSION_KEY = "MajorVersion";
        private const string C_MINOR_VERSION_KEY = "MinorVersion";

        private static readonly Dictionary<string, List<string>> m_Cache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object m_CacheLock = new object();

        private readonly string m_FileName;

        #endregion

        #region constructors

        public IniFile(string fileName)
        {
            m_FileName = fileName;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Drops the cached lines of this file; the next read loads the file again.
        /// </summary>
        public void ClearCache()
        {
            lock (m_CacheLock)
            {
                m_Cache.Remove(m_FileName);
            }
        }

        public string ReadIniString(string section, string key, string defaultValue)
        {
            string value;
            return TryGetValue(section, key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Reads a whole number ("Long" of the former VB code: 32 bit). A missing key or a value that is
        /// no whole number gives the default.
        /// </summary>
        public int ReadIniLong(string section, string key, int defaultValue)
        {
            string value;
            int result;
            if (TryGetValue(section, key, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads a number written with a decimal point. A missing key or a value that is no number gives the default.
        /// </summary>
        public double ReadIniDouble(string section, string key, double defaultValue)
        {
            string value;
            double result;
            if (TryGetValue(section, key, out value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads a flag written as a number (0 is false, any other number true) or as True/False.
        /// A missing key or another value gives the default.
        /// </summary>
        public bool ReadIniBool(string section, string key, bool defaultValue)
        {
            string value;
            if (!TryGetValue(section, key, out value))
            {
                return defaultValue;
            }
            int number;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number != 0;
            }
            bool flag;
            if (bool.TryParse(value, out flag))
            {
                return flag;
            }
            return defaultValue;
        }

        public void WriteIniString(string section, string key, string value)
        {
            SetValue(section, key, value ?? string.Empty);
        }

        /// <summary>
        /// Writes a flag as 1 or 0, the form the button files use.
        /// </summary>
        public void WriteIniBool(string section, string key, bool value)
        {
            SetValue(section, key, Strings.Bool0(value));
        }

        public void WriteIniLong(string section, string key, int value)
        {
            SetValue(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when the section holds the key.
        /// </summary>
        public bool CheckIniString(string section, string key)
        {
            string value;
            return TryGetValue(section, key, out value);
        }

        /// <summary>
        /// True when the section holds the key with a whole number as value.
        /// </summary>
        public bool CheckIniLong(string section, string key)
        {
            string value;
            int result;
            return TryGetValue(section, key, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// True when the file's [Version] section (MajorVersion, MinorVersion) names the given major
        /// version and a minor version at least the given one. Another major version is another format.
        /// </summary>
        public bool CheckVersion(int majorVersion, int minorVersion)
        {
            int fileMajor = ReadIniLong(C_VERSION_SECTION, C_MAJOR_VERSION_KEY, -1);
            int fileMinor = ReadIniLong(C_VERSION_SECTION, C_MINOR_VERSION_KEY, -1);
            return fileMajor == majorVersion && fileMinor >= minorVersion;
        }

        #endregion

        #region private methods

        /// <summary>
        /// The cached lines of the file; a file that does not exist gives no lines and is not cached.
        /// </summary>
        private List<string> GetLines()
        {
            lock (m_CacheLock)
            {
                List<string> lines;
                if (m_Cache.TryGetValue(m_FileName, out lines))
                {
                    return lines;
                }
                if (!File.Exists(m_FileName))
                {
                    return new List<string>();
                }
                lines = new List<string>(File.ReadAllLines(m_FileName, Encoding.Default));
                m_Cache[m_FileName] = lines;
                return lines;
            }
        }

        private static bool IsSection(string line, out string name)
        {
            name = null;
            string s = line.Trim();
            if (!s.StartsWith("["))
            {
                return false;
            }
            int end = s.IndexOf(']');
            if (end < 0)
            {
                return false;
            }
            name = s.Substring(1, end - 1).Trim();
            return true;
        }

        private static bool IsKey(string line, string key, out string value)
        {
            value = null;
            string s = line.Trim();
            if (s.Length == 0 || s.StartsWith(";"))
            {
                return false;
            }
            int eq = s.IndexOf('=');
            if (eq < 0)
            {
                return false;
            }
            if (!string.Equals(s.Substring(0, eq).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            value = s.Substring(eq + 1).Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                value = value.Substring(1, value.Length - 2);
            }
            return true;
        }

        /// <summary>
        /// Index of the section's header line, or -1.
        /// </summary>
        private static int FindSection(List<string> lines, string section)
        {
            string name;
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsSection(lines[i], out name) && string.Equals(name, section.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private bool TryGetValue(string section, string key, out string value)
        {
            value = null;
            lock (m_CacheLock)
            {
                List<string> lines = GetLines();
                int start = FindSection(lines, section);
                if (start < 0)
                {
                    return false;
                }

                string name;
                for (int i = start + 1; i < lines.Count && !IsSection(lines[i], out name); i++)
                {
                    if (IsKey(lines[i], key, out value))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Replaces the key's line in the section, or adds it after the section's last line, or adds the
        /// section at the end of the file; then saves the file.
        /// </summary>
        private void SetValue(string section, string key, string value)
        {
            lock (m_CacheLock)
            {
                List<string> lines = GetLines();
                string newLine = key + "=" + value;
                int start = FindSection(lines, section);
                if (start < 0)
                {
                    if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                    {
                        lines.Add(string.Empty);
                    }
                    lines.Add("[" + section + "]");
                    lines.Add(newLine);
                }
                else
                {
                    string name, oldValue;
                    int last = start;
                    int i;
                    for (i = start + 1; i < lines.Count && !IsSection(lines[i], out name); i++)
                    {
                        if (IsKey(lines[i], key, out oldValue))
                        {
                            break;
                        }
                        if (lines[i].Trim().Length > 0)
                        {
                            last = i;
                        }
                    }
                    if (i < lines.Count && !IsSection(lines[i], out name))
                    {
                        lines[i] = newLine;
                    }
                    else
                    {
                        lines.Insert(last + 1, newLine);
                    }
                }

                string dir = Path.GetDirectoryName(m_FileName);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllLines(m_FileName, lines, Encoding.Default);
                m_Cache[m_FileName] = lines;
            }
        }

        #endregion
    }
}
