using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NordaVio.Applications.Settings;
using VisualComponents.Create3D;
using System.Windows;
using System.Globalization;

namespace NordaVio.Applications.Services
{
    /// <summary>
    /// Central component to write items in the console and logfile.
    /// </summary>
    [Export(typeof(IMessages))]
    public class Messages : IMessages
    {
        #region Imported services
        /// <summary>
        /// LANDALIASim tools/utilities object to display messages in the console view.
        /// </summary>
        [Import]
        IApplication m_LANDALIASim { get; set; }

        /// <summary>
        /// The console view.
        /// </summary>
        [Import]
        IConsoleViewModel m_ConsolveVM { get; set; }
        /// <summary>
        /// Sets the settings general. Defined in GeneralSettings.
        /// </summary>
        [Import]
        SettingsGeneral m_Settings;
        /// <summary>
        /// The language database. For translations.
        /// </summary>
        [Import]
        ILanguageDatabase m_LanguageDatabase { get; set; }
        #endregion

        #region Constant and global variables
        /// <summary>
        /// constant message
        /// </summary>
        private const string CMSG = "MSG";
        /// <summary>
        /// constant error
        /// </summary>
        private const string CERR = "ERR";

        /// <summary>
        /// Flag indicatting log is locked
        /// </summary>
        private bool LogLocked;
        /// <summary>
        /// Flag indicating log is initialized
        /// </summary>
        private bool LogInitialized;

        /// <summary>
        /// The file name of the logfile.
        /// </summary>
        private string m_LogFileName;
        #endregion

        #region Properties
        /// <summary>
        /// get logfile name on load
        /// </summary>
        public string LogFileName
        {
            get
            {
                if (string.IsNullOrEmpty(m_LogFileName))
                {
                    if(m_Settings == null)
                    {
                        
                        return "c:\\" + sDate() + "_Applications.log";
                    }

                    m_LogFileName = Path.Combine(m_Settings.LocalDataFolder, @"Log\" + sDate() + "_Applications.log");
                }

                return m_LogFileName;
            }
        }
        #endregion


        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Constructor, Init Log
        /// <summary>
        /// Constructor of the Message class.
        /// </summary>
        public Messages()
        {
            LogLocked = false;
            LogInitialized = false;
        }

        /// <summary>
        /// Log init
        /// </summary>
        private void LogInit()
        {
            try
            {
                // check directory
                if (!Directory.Exists(Path.GetDirectoryName(LogFileName)))
                {
                    // directory does not exist, try to create it.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));
                }

                // write first lines to file
                string Txt = sTime() + "\t" + CMSG + "\t----------------------------------------------------------------------" + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "Log file for " + "\r\n" +
                 sTime() + "\t" + CMSG + "\t----------------------------------------------------------------------" + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "Creation date      : " + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "Windows folder     : " + Environment.SystemDirectory + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "Computer name      : " + Environment.MachineName + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "Installation folder: " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "LANDALIA Sim language  : " + "\r\n" +
                 sTime() + "\t" + CMSG + "\t" + "System language    : " + "\r\n" +
                 sTime() + "\t" + CMSG + "\t----------------------------------------------------------------------" + "\r\n";

                // append to file
                File.AppendAllText(LogFileName, Txt);
                LogLocked = false;
            }
            catch (Exception)
            {
                LogLocked = true;
                PrintErrMsg("ERR_CANNOT_OPEN_FILE", LogFileName, eHelpID.eIDH_NOHELP, false);
            }
        }
        #endregion


        #region Public Methods:

        #region Handle Error messages

        /// <summary>
        /// Handles errors and warnings and write it to the console and logfile.
        /// </summary>
        /// <param name="Msg1">Message to log.</param>
        public void PrintErrMsg(string Msg1)
        {
            PrintErrMsg(Msg1, string.Empty, eHelpID.eIDH_NOHELP, true);
        }

        /// <summary>
        /// Handles errors and warnings and write it to the console and logfile.
        /// </summary>
        /// <param name="Msg1"></param>
        /// <param name="Msg2"></param>
        public void PrintErrMsg(string Msg1, string Msg2)
        {
            PrintErrMsg(Msg1, Msg2, eHelpID.eIDH_NOHELP, true);
        }

        /// <summary>
        /// Handles errors and warnings and write it to the console and logfile.
        /// </summary>
        /// <param name="Msg1"></param>
        /// <param name="Msg2"></param>
        /// <param name="HelpId"></param>
        public void PrintErrMsg(string Msg1, string Msg2, Enum HelpID)
        {
            PrintErrMsg(Msg1, Msg2, HelpID, true);
        }

        /// <summary>
        /// Handles errors and warnings and write it to the console and logfile.
        /// </summary>
        /// <param name="Msg1"></param>
        /// <param name="Msg2"></param>
        /// <param name="HelpId"></param>
        public void PrintErrMsg(string Msg1, string Msg2, Enum HelpID, bool bLog)
        {
            // dummy HelpID;
            PrintMsg(Msg1, Msg2, bLog);
        }
        #endregion ------------------------------------------------------------------------------------------

        #region Handle Normal messages. Like "Import done!"

        /// <summary>
        /// This method handles printing text to console in LANDALIA Sim. Used for status information, which should not be displayed as an error.
        /// </summary>
        /// <param name="Msg1"></param>
        public void PrintMsg(string Msg1)
        {
            PrintMsg(Msg1, string.Empty, true);
        }

        /// <summary>
        /// This method handles printing text to console in LANDALIA Sim. Used for status information, which should not be displayed as an error.
        /// </summary>
        /// <param name="Msg1"></param>
        /// <param name="Msg2"></param>
        public void PrintMsg(string Msg1, string Msg2)
        {
            PrintMsg(Msg1, Msg2, true);
        }

        /// <summary>
        /// This method handles printing text Msg to console in LANDALIA Sim. Used for status information, which should not be displayed as an error.
        /// </summary>
        /// <param name="Msg1"></param>
        /// <param name="Msg2"></param>
        /// <param name="bLog"></param>
        public void PrintMsg(string Msg1, string Msg2, bool bLog)
        {
            string s = string.Empty;
            if (string.IsNullOrEmpty(Msg1) | string.IsNullOrEmpty(Msg2)) { s = string.Empty; } else { s = " - "; };

            string sTranslated;
            string sStr1;
            if (m_LanguageDatabase == null)
            {
                sTranslated = Msg1 + s + Msg2;
                sStr1 = Msg1;
            }
            else
            {
                sTranslated = m_LanguageDatabase.GetStr(Msg1) + s + Msg2;
                sStr1 = m_LanguageDatabase.GetStr(Msg1);
            }

            log.Info(sTranslated);


            // The console view may be missing
            if (m_ConsolveVM != null)
            {
                m_ConsolveVM.AppendText(sTranslated);
            }


            // log
            if (bLog) { LogMsg(sTranslated); }
        }
        #endregion ------------------------------------------------------------------------------------------

        #region Methods to append to logfile.
        /// <summary>
        /// Method that logs the message in the log file.
        /// </summary>
        /// <param name="sMsg">The message to log.</param>
        public void LogMsg(string sMsg)
        {
            // Do logging
            if (!LogInitialized)
            {
                LogInit();
                LogInitialized = true;
            }
            if (LogLocked)
            {
                // no messages to log
                return;
            }
            // when we get here, we log our message
            try
            {
                File.AppendAllText(LogFileName, sTime() + "\t" + sCode(sMsg) + "\t" + sMsg + "\r\n");
            }
            catch (Exception)
            {
                PrintErrMsg("ERR_CANNOT_APPEND_TO_FILE", LogFileName, eHelpID.eIDH_NOHELP, false);
            }
        }

        /// <summary>
        /// Debug messages are not logged.
        /// </summary>
        /// <param name="msg">The message.</param>
        public void LogDebugMsg(string msg)
        {

        }
        #endregion ------------------------------------------------------------------------------------------
        #endregion ------------------------------------------------------------------------------------------


        #region Private methods to write logfile.
        /// <summary>
        /// Gets code for a message in the log file. Used for display in console.
        /// </summary>
        /// <param name="sMsg">The message to analyze.</param>
        /// <returns>Returns the message code.</returns>
        private string sCode(string sMsg)
        {
            if (sMsg.Contains("[") && sMsg.Contains("]"))
            {
                return CERR;
            }
            return CMSG;
        }

        /// <summary>
        /// Gets the local time in the format HH:mm:ss.f.
        /// </summary>
        /// <returns>Returns the local time.</returns>
        private string sTime()
        {
            return DateTime.Now.ToString("HH:mm:ss.f", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the log file extension in format yyyy-MM-dd-HH_mm.
        /// </summary>
        /// <returns>Returns the log file extension.</returns>
        private string sDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd-HH_mm", CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
