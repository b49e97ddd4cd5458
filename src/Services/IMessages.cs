/*
 * Logging and message service: LogMsg and LogDebugMsg take log text, and PrintErrMsg and PrintMsg
 * take one or two message strings.
 */
using System;

namespace NordaVio.Applications.Services
{
    #region -------------------- IMessages  ---------------------------
    // ===========================================================================
    // Interface IMessages
    // ===========================================================================
    public interface IMessages
    {
        #region ------------------------ Public Methods -------------------------
        void LogMsg(string sMsg);
        void LogDebugMsg(string msg);

        /// <summary>
        /// HelpID is typed Enum, so any enum value, such as an eHelpID, can be passed; the shorter
        /// overloads leave out the help id, bLog or both.
        /// </summary>
        void PrintErrMsg(string Msg1, string Msg2, Enum HelpID, bool bLog);
        void PrintErrMsg(string Msg1, string Msg2);
        void PrintErrMsg(string Msg1, string Msg2, Enum HelpID);
        void PrintErrMsg(string Msg1);

        void PrintMsg(string Msg1, string Msg2, bool bLog);
        void PrintMsg(string Msg1, string Msg2);
        void PrintMsg(string Msg1);
        #endregion
    }
    #endregion
}
