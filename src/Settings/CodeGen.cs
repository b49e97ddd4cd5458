/*
 * Holds the code generation settings and keeps them in step with the application's ini file.
 * LoadSettings reads each value under its own section and key and falls back to m_defaults for any
 * key the file lacks. SaveSettings writes the same eleven values back under the same sections and
 * keys. The ini path and installation folder come from SettingsGeneral, reached through the job
 * map passed to the constructor. The template directory properties join the installation folder, a
 * fixed subfolder name and the template set name held in CurrentSettings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using VisualComponents.UX.Ribbon;
using System.IO;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Settings
{
    /// <summary>
    /// Settings model for code generation. It derives from PropertyChangedBase so a view can bind
    /// to CurrentSettings and to the properties of the rSettingsCodeGen it holds.
    /// </summary>
    public class CodeGen : PropertyChangedBase
    {
        #region constants

        /// <summary>
        /// Subfolder under the installation folder that holds the template sets; TemplatesDirBase
        /// and TemplatesDir build on it.
        /// </summary>
        private const string C_TEMPLATESDIR = "Templates";
        /// <summary>
        /// Subfolder under the installation folder that holds the HTML template sets;
        /// HtmTemplatesDirBase and HtmTemplatesDir build on it.
        /// </summary>
        private const string C_HTMTEMPLATESDIR = "HtmTemplates";

        #endregion

        #region members

        /// <summary>
        /// Source of SettingsGeneral through m_JobMap.JobMaps. It must be set before any path or
        /// ini access.
        /// </summary>
        JobMapViewModel m_JobMap;
        /// <summary>
        /// Settings in use. LoadSettings replaces this field, and Reset replaces it through
        /// CurrentSettings.
        /// </summary>
        rSettingsCodeGen m_CurrentSettings;
        /// <summary>
        /// Fallback values in constructor order: the four start flags (only StartTransferManager
        /// true), WriteTemplatesLoc false, template set "sw5.4", HTML template set "Default",
        /// viewer and editor executables, line width 256 and CalcCycleTime false.
        /// </summary>
        rSettingsCodeGen m_defaults = new rSettingsCodeGen
        (
            false,
            false,
            false,
            true,
            false,
            "sw5.4",
            "Default",
            "IExplorer.exe",
            "Notepad.exe",
            256,
            false
        );

        #endregion

        #region properties

        public rSettingsCodeGen CurrentSettings
        {
            get { return m_CurrentSettings; }
            // Raises the change notification so bindings on the whole settings object refresh when
            // it is replaced.
            set { m_CurrentSettings = value; this.NotifyOfPropertyChange("CurrentSettings"); }
        }



        /// <summary>
        /// Resolved on every access, so it follows whatever m_JobMap.JobMaps holds at that moment.
        /// </summary>
        SettingsGeneral settingsGeneral { get { return m_JobMap.JobMaps.SettingsGeneral; } }

        /// <summary>
        /// Example: with installation folder C:\App this gives C:\App\Templates.
        /// </summary>
        public string TemplatesDirBase { get { return System.IO.Path.Combine(settingsGeneral.InstallationFolder, C_TEMPLATESDIR); } }
        /// <summary>
        /// Appends the selected template set. With the default "sw5.4" this gives
        /// C:\App\Templates\sw5.4.
        /// </summary>
        public string TemplatesDir { get { return System.IO.Path.Combine(TemplatesDirBase, m_CurrentSettings.TemplatesDir); } }
        public string HtmTemplatesDirBase { get { return System.IO.Path.Combine(settingsGeneral.InstallationFolder, C_HTMTEMPLATESDIR); } }
        /// <summary>
        /// With the default "Default" this gives C:\App\HtmTemplates\Default.
        /// </summary>
        public string HtmTemplatesDir { get { return System.IO.Path.Combine(HtmTemplatesDirBase, m_CurrentSettings.HtmTemplatesDir); } }
        #endregion

        #region constructors

        public CodeGen(JobMapViewModel jobmap)
        {
            // The job map is stored first because LoadSettings reaches the ini file name through
            // it.
            this.m_JobMap = jobmap;

            LoadSettings();
        }



        #endregion

        #region methods


        // Settings

        public void LoadSettings()
        {
            // Builds a new settings object from the ini file and writes the field directly, so
            // this path raises no CurrentSettings change notification. Each read passes the
            // matching m_defaults value as its fallback. WriteTemplatesLoc and MaxLineWidth live
            // in the KRL section, KRLEditor in Editor, and the rest in General.
            string sFileSettings = settingsGeneral.IniFileName;

            IniFile myFile = new IniFile(sFileSettings);
            // The arguments must follow the rSettingsCodeGen constructor order, not the order of
            // the ini keys.
            m_CurrentSettings = new rSettingsCodeGen
                (
                myFile.ReadIniBool("General", "StartHTMLViewer", m_defaults.StartHTMLViewer),
                myFile.ReadIniBool("General", "StartKRLEditor", m_defaults.StartKRLEditor),
                myFile.ReadIniBool("General", "StartDATEditor", m_defaults.StartDATEditor),
                myFile.ReadIniBool("General", "StartTransferManager", m_defaults.StartTransferManager),
                myFile.ReadIniBool("KRL", "WriteTemplatesLoc", m_defaults.WriteTemplatesLoc),
                myFile.ReadIniString("General", "TemplatesDir", m_defaults.TemplatesDir),
                myFile.ReadIniString("General", "HtmTemplatesDir", m_defaults.HtmTemplatesDir),
                myFile.ReadIniString("General", "HTMLViewer", m_defaults.HTMLViewer),
                myFile.ReadIniString("Editor", "KRLEditor", m_defaults.KRLEditor),
                myFile.ReadIniLong("KRL", "MaxLineWidth", m_defaults.MaxLineWidth),
                myFile.ReadIniBool("General", "CalcCycleTime", m_defaults.CalcCycleTime)
                );

        }

        private void SaveSettings()
        {
            // Writes the current values under the same section and key names that LoadSettings
            // reads, so a save followed by a load returns the same values.
            string sFileSettings = settingsGeneral.IniFileName;

            IniFile myFile = new IniFile(sFileSettings);


                myFile.WriteIniString("General", "TemplatesDir", m_CurrentSettings.TemplatesDir);
                myFile.WriteIniString("General", "HtmTemplatesDir", m_CurrentSettings.HtmTemplatesDir);
                myFile.WriteIniString("Editor", "KRLEditor", m_CurrentSettings.KRLEditor);
                myFile.WriteIniString("General", "HTMLViewer", m_CurrentSettings.HTMLViewer);
                myFile.WriteIniBool("General", "StartHTMLViewer", m_CurrentSettings.StartHTMLViewer);
                myFile.WriteIniBool("General", "StartKRLEditor", m_CurrentSettings.StartKRLEditor);
                myFile.WriteIniBool("General", "StartDATEditor", m_CurrentSettings.StartDATEditor);
                myFile.WriteIniBool("General", "StartTransferManager", m_CurrentSettings.StartTransferManager);
                myFile.WriteIniBool("KRL", "WriteTemplatesLoc", m_CurrentSettings.WriteTemplatesLoc);
                myFile.WriteIniLong("KRL", "MaxLineWidth", m_CurrentSettings.MaxLineWidth);
                myFile.WriteIniBool("General", "CalcCycleTime", m_CurrentSettings.CalcCycleTime);

        }


        #region IScreen

        /// <summary>
        /// Settings page path shown for this group.
        /// </summary>
        private string Name
        {
            get { return "Applications/Code Generation"; }
        }

        private void Load()
        {
            LoadSettings();
        }

        private void Save()
        {
            SaveSettings();
        }

        private void Apply()
        {

        }

        private void Cancel()
        {

        }


        /// <summary>
        /// Assigns a copy of the defaults so that later edits to CurrentSettings never change
        /// m_defaults. Going through the property raises the change notification.
        /// </summary>
        private void Reset()
        {
            this.CurrentSettings = m_defaults.Clone();
        }

        private void Help()
        {

        }


        #endregion

        

        #endregion

        #region types

        /// <summary>
        /// Bindable record of the eleven code generation settings. Each property setter stores its
        /// value and then raises a notification carrying the property's name.
        /// </summary>
        public class rSettingsCodeGen : PropertyChangedBase
        {
            #region members

            private bool m_StartHTMLViewer;
            private bool m_StartKRLEditor;
            private bool m_StartDATEditor;
            private bool m_StartTransferManager;
            private bool m_WriteTemplatesLoc;
            private string m_TemplatesDir;
            private string m_HtmTemplatesDir;
            private string m_HTMLViewer;
            private string m_KRLEditor;
            private int m_MaxLineWidth;
            private bool m_CalcCycleTime;

            #endregion

            #region properties


            public bool StartHTMLViewer
            {
                get { return m_StartHTMLViewer; }
                set { m_StartHTMLViewer = value; this.NotifyOfPropertyChange("StartHTMLViewer"); }
            }


            public bool StartKRLEditor
            {
                get { return m_StartKRLEditor; }
                set { m_StartKRLEditor = value; this.NotifyOfPropertyChange("StartKRLEditor"); }
            }


            public bool StartDATEditor
            {
                get { return m_StartDATEditor; }
                set { m_StartDATEditor = value; this.NotifyOfPropertyChange("StartDATEditor"); }
            }


            public bool StartTransferManager
            {
                get { return m_StartTransferManager; }
                set { m_StartTransferManager = value; this.NotifyOfPropertyChange("StartTransferManager"); }
            }


            public bool WriteTemplatesLoc
            {
                get { return m_WriteTemplatesLoc; }
                set { m_WriteTemplatesLoc = value; this.NotifyOfPropertyChange("WriteTemplatesLoc"); }
            }


            public string TemplatesDir
            {
                get { return m_TemplatesDir; }
                set { m_TemplatesDir = value; this.NotifyOfPropertyChange("TemplatesDir"); }
            }


            public string HtmTemplatesDir   
            {
                get { return m_HtmTemplatesDir; }
                set { m_HtmTemplatesDir = value; this.NotifyOfPropertyChange("HtmTemplatesDir"); }
            }


            public string HTMLViewer
            {
                get { return m_HTMLViewer; }
                set { m_HTMLViewer = value; this.NotifyOfPropertyChange("HTMLViewer"); }
            }


            public string KRLEditor
            {
                get { return m_KRLEditor; }
                set { m_KRLEditor = value; this.NotifyOfPropertyChange("KRLEditor"); }
            }


            public int MaxLineWidth
            {
                get { return m_MaxLineWidth; }
                set { m_MaxLineWidth = value; this.NotifyOfPropertyChange("MaxLineWidth");  }
            }


            public bool CalcCycleTime
            {
                get { return m_CalcCycleTime; }
                set { m_CalcCycleTime = value; this.NotifyOfPropertyChange("CalcCycleTime"); }
            }


            #endregion

            #region constructors

            /// <summary>
            /// Fills the fields directly, so no change notifications fire during construction.
            /// </summary>
            public rSettingsCodeGen
                (
                bool startHTMLViewer,
                bool startKRLEditor,
                bool startDATEditor,
                bool startTransferManager,
                bool writeTemplatesLoc,
                string templatesDir,
                string htmTemplatesDir,
                string hTMLViewer,
                string kRLEditor,
                int maxLineWidth,
                bool calcCycleTime
                )
            {
                this.m_StartHTMLViewer = startHTMLViewer;
                this.m_StartKRLEditor = startKRLEditor;
                this.m_StartDATEditor = startDATEditor;
                this.m_StartTransferManager = startTransferManager;
                this.m_WriteTemplatesLoc = writeTemplatesLoc;
                this.m_TemplatesDir = templatesDir;
                this.m_HtmTemplatesDir = htmTemplatesDir;
                this.m_HTMLViewer = hTMLViewer;
                this.m_KRLEditor = kRLEditor;
                this.m_MaxLineWidth = maxLineWidth;
                this.m_CalcCycleTime = calcCycleTime;

            }



            #endregion

            #region methods

            /// <summary>
            /// Shallow copy made with MemberwiseClone. The fields are bools, strings and an int, so
            /// the copy's values can be changed without touching the source.
            /// </summary>
            public rSettingsCodeGen Clone() { return MemberwiseClone() as rSettingsCodeGen; }

            #endregion
        }




        #endregion

    }

}
