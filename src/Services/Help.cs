using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows.Forms;
using NordaVio.Applications.Settings;

namespace NordaVio.Applications.Services
{
    /// <summary>
    /// This class helps providing help topics.
    /// </summary>
    [Export(typeof(IHelp))]
    public class Help : IHelp
    {
        #region Global variables
        /// <summary>
        /// flag initialized
        /// </summary>
        private bool m_initialised;

        /// <summary>
        /// Full filepath of the ChmFile. Landalia help for the OM robots.
        /// </summary>
        string m_ChmFile;
        #endregion ---------------------------------------------------------------

        #region Constants
        /// <summary>
        /// The help folder
        /// </summary>
        private const string C_HELP_FOLDER = "Doc";

        ///<summary>
        /// The global chm file
        /// </summary>
        private const string C_GLOBAL_HELPFILE = ".LANDALIA.HelpBundlePC.chm";
        #endregion -----------------------------------------------------------------


        #region Services
        /// <summary>
        /// Settings general
        /// </summary>
        private SettingsGeneral m_Settings;

        /// <summary>
        /// Language database
        /// </summary>
        private ILanguageDatabase m_LanguageDatabase;

        /// <summary>
        /// Messages
        /// </summary>
        private IMessages m_Msg;
        #endregion -----------------------------------------------------------------


        #region Constructor
        /// <summary>
        /// Constructor of the Help class.
        /// </summary>
        /// <param name="settings">The settingsgeneral. We need information about the installation folder</param>
        /// <param name="languageDatabase">The language database. We need to translate strings to different languages</param>
        /// <param name="msg">The messaging system. Error messages and logfile</param>
        [ImportingConstructor]
        public Help(SettingsGeneral settings, ILanguageDatabase languageDatabase, IMessages msg)
        {
            this.m_Settings = settings;
            this.m_LanguageDatabase = languageDatabase;
            this.m_Msg = msg;
            m_initialised = false;
            InitHelp();
        }
        #endregion  -----------------------------------------------------------------


        #region private Method initHelp()
        /// <summary>
        /// Find the required chm help file in the English help folder.
        /// </summary>
        private void InitHelp()
        {
            // settings
            if (m_Settings == null) return;
            if (m_LanguageDatabase == null) return;
            if (m_Msg == null) return;

            // find the help chm file
            m_ChmFile = Path.Combine(
                        Path.Combine(
                        Path.Combine(
                        m_Settings.InstallationFolder,
                        C_HELP_FOLDER),
                        "English"),
                        C_GLOBAL_HELPFILE);

            // check if file exists
            if (!File.Exists(m_ChmFile))
            {
                // error: help file not found
                m_Msg.LogMsg(m_LanguageDatabase.GetStrEN("ERR_HELP_NOT_FOUND") + ":" + m_ChmFile);
                return;
            }
            m_initialised = true;
        }
        #endregion #private Method initHelp() -----------------------------------------------------------------



        /// <summary>
        /// Displays the help topic associated with a topicID in its own window.
        /// </summary>
        /// <param name="HelpId">The specified HelpID</param>
        public void DisplayNr(int HelpId)
        {
            // Initialize the Helpfile again (maybe some failure has occured).
            if (!m_initialised)
            {
                InitHelp();
                if (!m_initialised)
                {
                    return;
                }
            }
            try
            {
                // Displays the topic at position 'HelpId' within Chm file.
                // HelpId used as MapNumber within chm (Should not be needed, but it works).
                System.Windows.Forms.Help.ShowHelp(null, m_ChmFile, HelpNavigator.TopicId, HelpId.ToString());
            }
            catch (Exception ex)
            {
                m_Msg.LogMsg(m_ChmFile + ":" + HelpId.ToString() + ":" + ex.Message);
            }
        }



        /// <summary>
        /// Displays the help topic associated with a topicID in its own window.
        /// </summary>
        /// <param name="HelpId">The specified HelpID</param>
        public void DisplayNr(eHelpID HelpId)
        {
            DisplayNr((int)HelpId);
        }

    } // end class
} // end namespace
