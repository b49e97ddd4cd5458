/*
 * Builds one toolbar button's bindable state from a button INI file, using the change
 * notifications of PropertyChangedBase. The constructor stores the job map view model, sets the
 * given defaults, and then calls InitTbButton. InitTbButton finds the file through
 * getFullButtonFileName, which looks in the user folder and then the installation folder. From the
 * file it can replace the tooltip, SVG image, visibility and name, and a per-button entry in the
 * general settings INI can override visibility last. The static members find the two button
 * folders and create the user folder.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Settings;
using System.IO;

namespace NordaVio.Applications.JobMap
{
    public class ButtonFile : PropertyChangedBase
    {
        private JobMapsViewModel m_JobMaps;

        private string m_BtnFile;
        private string m_Name;
        private string m_NodTxt;
        private string m_NodKey;
        private string m_ToolTip;
        private bool m_Visibility;
        private string m_ImageSvg;
        RelayCommand m_Command;

        public string BtnFile
        {
            get { return m_BtnFile; }
            set
            {
                m_BtnFile = value;
                // Each new file name also resets Name to that name without its extension, for
                // example "Weld.btn" gives "Weld". InitTbButton may later replace it with
                // Button.Name from the INI.
                Name = System.IO.Path.GetFileNameWithoutExtension(BtnFile);
                NotifyOfPropertyChange(() => BtnFile);
            }
        }

        public string Name
        {
            get { return m_Name; }
            set
            {
                m_Name = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        public string NodTxt { get { return m_NodTxt; } set { m_NodTxt = value; NotifyOfPropertyChange(() => NodTxt); } }
        public string NodKey { get { return m_NodKey; } set { m_NodKey = value; NotifyOfPropertyChange(() => NodKey); } }
        /// <summary>
        /// The getter translates the stored key through m_JobMaps on every read, so m_JobMaps must
        /// be set before the tooltip is read. The constructor assigns it before anything else for
        /// this reason.
        /// </summary>
        public string ToolTip { get { return  m_JobMaps.LanguageDatabase.GetStr(m_ToolTip); } set { m_ToolTip = value; NotifyOfPropertyChange(() => ToolTip); } }
        /// <summary>
        /// Returns the raw key as read from the INI or passed in, without translation.
        /// </summary>
        public string ToolTipNoTrans { get { return m_ToolTip; } }
        public bool Visibility { get { return m_Visibility; } set { m_Visibility = value; NotifyOfPropertyChange(() => Visibility); } }
        public string ImageSvg { get { return m_ImageSvg; } set { m_ImageSvg = value; NotifyOfPropertyChange(() => ImageSvg); } }
        public RelayCommand Command { get { return m_Command; } set { m_Command = value; NotifyOfPropertyChange(() => Command); }
        }

        /// <summary>
        /// The supplied values act as defaults. InitTbButton runs last so that values from the INI
        /// file and settings override them.
        /// </summary>
        public ButtonFile(string btnFile, string imgSvg, string nodTxt, string nodKey, string toolTip, bool visibility, JobMapsViewModel jobMaps, RelayCommand command)
        {
            m_JobMaps = jobMaps;
            BtnFile = btnFile;
            NodTxt = nodTxt;
            NodKey = nodKey;
            ToolTip = toolTip;
            Visibility = visibility;
            Command = command;
            ImageSvg = imgSvg;

            InitTbButton(jobMaps);
        }

        /// <summary>
        /// Short form: the image is the translated PATH_UNKNOWN text, the texts are empty and the
        /// button starts hidden until InitTbButton reads its file.
        /// </summary>
        public ButtonFile(string btnFile, string nodKey, JobMapsViewModel jobMaps, RelayCommand command)
            : this(btnFile, jobMaps.LanguageDatabase.GetStr("PATH_UNKNOWN"), string.Empty, nodKey, string.Empty, false, jobMaps, command)
        {}                      

        private void InitTbButton(JobMapsViewModel jobMaps)
        {
            if (jobMaps == null)
                return;

            var settings = jobMaps.SettingsGeneral;
            var msg = jobMaps.Msg;
            var languageDb = jobMaps.LanguageDatabase;

            // An empty BtnFile marks the add button, which skips all file handling.
            if (!string.IsNullOrEmpty(BtnFile))
            {

                string fullBtnFile = getFullButtonFileName(BtnFile);
                var btnFileIni = new IniFile(fullBtnFile);

                // A missing file is logged unless its name contains "user". Either way, control
                // still reaches the settings override below with the constructor values.
                if (!File.Exists(fullBtnFile))
                {
                    if (!BtnFile.Contains("user"))
                    {
                        msg.LogMsg(languageDb.GetStrEN("ERR_FILE_NOT_FOUND") + " - " + BtnFile);
                    }
                }
                else if (!btnFileIni.CheckVersion(JobMapCommands.ParCmd2Base.C_BTNMAJORVERSION, JobMapCommands.ParCmd2Base.C_BTNMINORVERSION))
                {
                    // A version mismatch returns at once, so the settings visibility override is
                    // not applied to this button.
                    msg.LogMsg(languageDb.GetStrEN("ERR_INVALID_BTN_FILE") + " - " + BtnFile);
                    return;
                }
                else
                {
                    // Each missing key is logged and replaced by a fallback: "?" for the tooltip,
                    // PATH_UNKNOWN for the image and false for visibility.
                    if (btnFileIni.CheckIniString("Button", "ToolTip"))
                    {
                        this.ToolTip = btnFileIni.ReadIniString("Button", "ToolTip", m_ToolTip);
                    }
                    else
                    {
                        msg.LogMsg(languageDb.GetStrEN("ERR_KEYWORD_NOT_DEFINED_IN_BTN_FILE") + " - Button.ToolTip - " + fullBtnFile);
                        this.ToolTip = "?";
                    }
                    if (btnFileIni.CheckIniString("Button", "ImageSvg"))
                    {
                        this.ImageSvg = btnFileIni.ReadIniString("Button", "ImageSvg", jobMaps.LanguageDatabase.GetStr("PATH_UNKNOWN"));
                    }
                    else
                    {
                        msg.LogMsg(languageDb.GetStrEN("ERR_KEYWORD_NOT_DEFINED_IN_BTN_FILE") + " - Button.ImageSvg - " + fullBtnFile);
                        this.ImageSvg = jobMaps.LanguageDatabase.GetStr("PATH_UNKNOWN");
                    }
                    // The key's presence is tested as a long but then read as a bool.
                    if (btnFileIni.CheckIniLong("Button", "Visibility"))
                    {
                        this.Visibility = btnFileIni.ReadIniBool("Button", "Visibility", Visibility);
                    }
                    else
                    {
                        msg.LogMsg(languageDb.GetStrEN("ERR_KEYWORD_NOT_DEFINED_IN_BTN_FILE") + " - Button.Visibility - " + fullBtnFile);
                        this.Visibility = false;
                    }

                    // If Name is absent, the name from the file name is kept.
                    Name = btnFileIni.ReadIniString("Button", "Name", Name);
                }

                // The "Buttons" section of the general settings, keyed by BtnFile, has the final
                // say on visibility, with the value so far as the default.
                IniFile iniSettings = new IniFile(settings.IniFileName);
                this.Visibility = iniSettings.ReadIniBool("Buttons", BtnFile, this.Visibility);
            }
            else
            {
                this.Visibility = true; // addbutton must be visible!
            }
        }

        static bool m_userfilesInitialized = false;

        /// <summary>
        /// Creates the user buttons folder if it does not exist, at most once per process. The
        /// static flag is set after the first call so that later calls do nothing.
        /// </summary>
        public static void InitializeUserFiles()
        {

            if (!m_userfilesInitialized)
            {
                
                var settings = IoC.Get<SettingsGeneral>();
                DirectoryInfo dirSrc = new DirectoryInfo(Path.Combine(settings.InstallationFolder, "Buttons"));
                DirectoryInfo dirDest = new DirectoryInfo(ButtonsDirUser);
                if (!dirDest.Exists) dirDest.Create();

            }
            m_userfilesInitialized = true;
        }

        public static string ButtonsDirUser
        {
            get
            {
                // Personal maps to the user's Documents folder, and a fixed subpath below it holds
                // the user's buttons.
                return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"LANDALIA\LANDALIA Sim 3.1\My Templates\Buttons");
            }
        }

        public static string ButtonsDirSystem
        {
            get
            {

                var settings = IoC.Get<SettingsGeneral>();
                return Path.Combine(settings.InstallationFolder, "Buttons");
            }
        }

        /// <summary>
        /// The user folder takes precedence. For "A.btn", the user copy is used if it exists,
        /// otherwise the installation path is returned even when no file exists there, so callers
        /// must check existence themselves.
        /// </summary>
        public static string getFullButtonFileName(string buttonName)
        {
            string fullBtnFile = System.IO.Path.Combine(ButtonsDirUser, buttonName);
            if (!File.Exists(fullBtnFile))
            {
                fullBtnFile = Path.Combine(ButtonsDirSystem, buttonName);
            }

            return fullBtnFile;
        }


    }
}
