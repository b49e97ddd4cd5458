/*
 * Central source of fixed product identity, file locations, format version numbers and display
 * colours. IniFileName is built from LocalDataFolder, which is the local application data folder
 * plus a fixed subfolder, worked out once and then cached. The install folder can be overridden in
 * the constructor by the root ini file next to the executing assembly; otherwise it falls back
 * lazily to that assembly's directory. The install and build dates are read from the registry,
 * current user first, then local machine.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace NordaVio.Applications
{
    /// <summary>
    /// Exported to MEF so that other classes, such as SettingsBackup, can import it.
    /// </summary>
    [Export]
    public class SettingsGeneral
    {
        #region constants

        private const string C_PRODUCT_NAME = "LANDALIA.ApplicationsPC";
        private const string C_APP_APPLICATIONS_SHORT = "applications";
        private const string C_APP_APPLICATIONS_FOLDER = @"LANDALIA\LANDALIA Applications PC 3.1";
        private const string C_APP_APPLICATIONS_REGKEY = @"SOFTWARE\LANDALIA Automatisering + Robots N.V.\KUKA Applications PC\3.1";
        /// <summary>
        /// Ini and job format version numbers, exposed through the IniMajorVersion to
        /// JobMinorVersion properties.
        /// </summary>
        private const int C_INI_MAJOR_VERSION = 2;
        private const int C_INI_MINOR_VERSION = 2;
        private const int C_JOB_MAJOR_VERSION = 2;
        private const int C_JOB_MINOR_VERSION = 1;

        #endregion

        #region color constants

        #region Properties which requires applying

        /// <summary>
        /// Value state colours are public static fields rather than constants, so they can be
        /// reassigned at run time.
        /// </summary>
        public static System.Windows.Media.Color C_COLOR_BACK_VALUE_OK = System.Windows.Media.Colors.LightGreen;
        public static System.Windows.Media.Color C_COLOR_FORE_VALUE_OK = System.Windows.Media.Colors.Black;
        public static System.Windows.Media.Color C_COLOR_BACK_VALUE_NOK = System.Windows.Media.Colors.Pink;
        public static System.Windows.Media.Color C_COLOR_FORE_VALUE_NOK = System.Windows.Media.Colors.Black;
        public static System.Windows.Media.Color C_COLOR_BACK_VALUE_DEFAULT = System.Windows.SystemColors.WindowColor;
        public static System.Windows.Media.Color C_COLOR_FORE_VALUE_DEFAULT = System.Windows.SystemColors.WindowTextColor;
        public static System.Windows.Media.Color C_COLOR_BACK_VALUE_UNDEFINED = System.Windows.Media.Colors.Yellow;
        public static System.Windows.Media.Color C_COLOR_FORE_VALUE_UNDEFINED = System.Windows.Media.Colors.Black;

        #endregion


        #endregion

        #region private members

        string m_LocalDataFolder;
        string m_InstallationFolder;

        #endregion

        #region public properties

        public string ProductName { get { return C_PRODUCT_NAME; } }
        public string ShortName { get { return C_APP_APPLICATIONS_SHORT; } }

        public Version Version
        {
            // Read from the executing assembly on each access.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public string RegistryKey { get { return C_APP_APPLICATIONS_REGKEY; } }

        public string InstallationDate
        {
            // Returns an empty string when the key exists in neither the current user nor the
            // local machine hive.
            get { return GetFromRegistry(RegistryKey, "InstDate"); }
        }


        public string BuildDate
        {
            get { return GetFromRegistry(RegistryKey, "BuildDate"); }
        }

        public string IniFileName
        {
            // Example: ProductName followed by ".ini", placed inside LocalDataFolder.
            get { return System.IO.Path.Combine(LocalDataFolder, ProductName + ".ini"); }
        }

        public string LocalDataFolder
        {
            get
            {
                // Worked out on first use and cached afterwards.
                if (String.IsNullOrEmpty(m_LocalDataFolder))
                {
                    m_LocalDataFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), C_APP_APPLICATIONS_FOLDER);
                }
                return m_LocalDataFolder;
            }
        }

        public string InstallationFolder
        {
            get
            {
                    // An empty value, whether unset or read as "" from the root ini, falls back to
                    // the directory of the executing assembly.
                    if (String.IsNullOrEmpty(m_InstallationFolder))
                    {
                        m_InstallationFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }
                    return m_InstallationFolder;
            }
        }


        public string ButtonsDir { get { return System.IO.Path.Combine(InstallationFolder, "Buttons"); } }
        public string ImagesDir { get { return System.IO.Path.Combine(InstallationFolder, "Images"); } }
        public string LanguagesDir { get { return System.IO.Path.Combine(InstallationFolder, "Languages"); } }
        public string JobTemplatesDir { get { return System.IO.Path.Combine(InstallationFolder, "JobTemplates"); } }
        public string TemplatesDir { get { return System.IO.Path.Combine(InstallationFolder, "Templates"); } }
        public string HtmTemplatesDir { get { return System.IO.Path.Combine(InstallationFolder, "HtmTemplates"); } }

        public int IniMajorVersion { get { return SettingsGeneral.C_INI_MAJOR_VERSION; } }
        public int IniMinorVersion { get { return SettingsGeneral.C_INI_MINOR_VERSION; } }
        public int JobMajorVersion { get { return SettingsGeneral.C_JOB_MAJOR_VERSION; } }
        public int JobMinorVersion { get { return SettingsGeneral.C_JOB_MINOR_VERSION; } }

        #endregion

        #region constructors

        public SettingsGeneral()
        {

            // The root ini is named after the product with a "_root.ini" suffix and sits in the
            // executing assembly's directory.
            string rootIni = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), C_PRODUCT_NAME + "_root.ini");
            if (System.IO.File.Exists(rootIni))
            {
                Helpers.IniFile MyIni = new Helpers.IniFile(rootIni);
                // Reads section "folders", key "root", with "" as the fallback, so a missing key
                // leaves the lazy fallback in InstallationFolder in effect.
                this.m_InstallationFolder = MyIni.ReadIniString("folders", "root", "");
            }
        }

        #endregion

        #region private methods

        private string GetFromRegistry(string regKey, string regName)
        {
            string sResult = "";

            Helpers.RegistryHelper rh = new NordaVio.Applications.Helpers.RegistryHelper();
            // The current user key is checked first and wins over the local machine key when both
            // exist; the value is taken only from the hive whose key was found.
            if (rh.HkcuDoesKeyExist(regKey))
            {
                sResult = rh.HkcuQueryAKey(regKey, regName);
            }
            else if (rh.HklmDoesKeyExist(regKey))
            {
                sResult = rh.HklmQueryAKey(regKey, regName);
            }

            return sResult;
        }


        #endregion
    }


}
