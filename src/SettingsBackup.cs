/*
 * Holds the three backup and save options and keeps them in the application's ini file. MEF
 * creates the instance, passing in SettingsGeneral to supply the ini path, and the constructor
 * loads the values straight away. Each key that is missing from the file falls back to the
 * matching value in m_DefaultSettings, all of which are true.
 */
using System.ComponentModel.Composition;
using NordaVio.Applications.Helpers;
using VisualComponents.Create3D;
using NordaVio.Applications.Types;
using VisualComponents.UX.Ribbon;
using System.Windows.Controls;
using System.Windows;
using NordaVio.Applications.Settings;

namespace NordaVio.Applications
{
    /// <summary>
    /// Exported to MEF so that other parts can import it; the constructor's import supplies
    /// SettingsGeneral.
    /// </summary>
    [Export]
    public class SettingsBackup
    {


        #region members




        rSettingsBackup m_CurrentSettings;
        /// <summary>
        /// Defaults in constructor order: SaveLayoutWithJob, SaveJobWithLayout, AutoBackup, all
        /// true.
        /// </summary>
        rSettingsBackup m_DefaultSettings = new rSettingsBackup
            (
            true,
            true,
            true
            );


        #endregion

        #region properties

        public rSettingsBackup currentSettings 
        {
            get
            {
                return m_CurrentSettings;
            }
            set
            {
                m_CurrentSettings = value;
            }
        }

        SettingsGeneral settingsGeneral { get; set; }

        #endregion

        #region constructors

        [ImportingConstructor]
        public SettingsBackup([Import] SettingsGeneral sg)
        {

            this.settingsGeneral = sg;
            // settingsGeneral must be assigned before this call because LoadSettings reads the ini
            // file name from it.
            LoadSettings();
        }

        #endregion

        #region methods

        public void LoadSettings()
        {
            string sFileSettings = settingsGeneral.IniFileName;

            IniFile myFile = new IniFile(sFileSettings);
            // AutoBackup is stored under the key SaveAutoBackup in the General section, the same
            // key that SaveSettings writes.
            m_CurrentSettings = new rSettingsBackup
                (
                myFile.ReadIniBool("General", "SaveLayoutWithJob", m_DefaultSettings.SaveLayoutWithJob),
                myFile.ReadIniBool("General", "SaveJobWithLayout", m_DefaultSettings.SaveJobWithLayout),
                myFile.ReadIniBool("General", "SaveAutoBackup", m_DefaultSettings.AutoBackup)
                );

        }

        private void SaveSettings()
        {
            string sFileSettings = settingsGeneral.IniFileName;

            IniFile myFile = new IniFile(sFileSettings);
            // If nothing has been loaded yet, saves a copy of the defaults, so the default object
            // itself is never shared or edited.
            if (m_CurrentSettings == null) m_CurrentSettings = m_DefaultSettings.Clone();
            myFile.WriteIniBool("General", "SaveLayoutWithJob", this.m_CurrentSettings.SaveLayoutWithJob);
            myFile.WriteIniBool("General", "SaveJobWithLayout", this.m_CurrentSettings.SaveJobWithLayout);
            myFile.WriteIniBool("General", "SaveAutoBackup", this.m_CurrentSettings.AutoBackup);
        }



        #endregion

        /// <summary>
        /// Plain holder for the three options, with no change notification.
        /// </summary>
        public class rSettingsBackup
        {
            #region constructors

            public rSettingsBackup(bool saveLayoutWithJob, bool saveJobWithLayout, bool autoBackup)
            {
                this.SaveLayoutWithJob = saveLayoutWithJob;
                this.SaveJobWithLayout = saveJobWithLayout;
                this.AutoBackup = autoBackup;
            }

            #endregion

            #region properties

            public bool SaveLayoutWithJob { get; set; }
            public bool SaveJobWithLayout { get; set; }
            public bool AutoBackup { get; set; }

            #endregion

            #region methods

            /// <summary>
            /// Shallow copy; all three members are bools, so the copy is fully independent.
            /// </summary>
            public rSettingsBackup Clone()
            {
                return MemberwiseClone() as rSettingsBackup;
            }

            #endregion
        }
    }


}
