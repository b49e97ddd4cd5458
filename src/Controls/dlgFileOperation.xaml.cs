/*
 * Asks whether a file may be overwritten. The constructor looks up the caption and the two message
 * lines as language keys, shows fileName as given between them, and sets every button caption.
 * Each answer button goes through Answer, which stores Result, derives AnsweredAll from it and
 * closes the window. The help button opens a fixed help entry and leaves the window open.
 */
using System.Windows;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.Controls
{
    /// <summary>
    /// Modal question before a file is overwritten: Yes, No, Cancel and, with showAll,
    /// "yes to all" (Result YesAll, AnsweredAll true).
    /// </summary>
    public partial class dlgFileOperation : Window
    {
        public enum dialogResult
        {
            Yes,
            YesAll,
            No,
            Cancel,
        }

        private IHelp m_Help;

        /// <summary>
        /// captionKey, msg1Key and msg2Key go straight to GetStr, while fileName is shown
        /// untranslated. showAll only decides whether the yes-to-all button appears.
        /// </summary>
        public dlgFileOperation(ILanguageDatabase languageDatabase, IHelp help, string captionKey, string msg1Key, string msg2Key, string fileName, bool showAll)
        {
            InitializeComponent();
            m_Help = help;
            Owner = Application.Current.MainWindow;

            Title = languageDatabase.GetStr(captionKey);
            lblMessage1.Text = languageDatabase.GetStr(msg1Key);
            lblFileName.Text = fileName;
            lblMessage2.Text = languageDatabase.GetStr(msg2Key);

            cmdYes.Content = languageDatabase.GetStr("BTN_YES");
            cmdYesAll.Content = languageDatabase.GetStr("BTN_YES_ALL");
            cmdNo.Content = languageDatabase.GetStr("BTN_NO");
            cmdCancel.Content = languageDatabase.GetStr("BTN_CANCEL");
            cmdHelp.Content = languageDatabase.GetStr("BTN_HELP");
            cmdYesAll.Visibility = showAll ? Visibility.Visible : Visibility.Collapsed;

            // Closing the window without an answer cancels, as the Cancel button does.
            Result = dialogResult.Cancel;
        }

        public dialogResult Result { get; private set; }

        /// <summary>
        /// True when the user answered with "yes to all".
        /// </summary>
        public bool AnsweredAll { get; private set; }

        private void Answer(dialogResult result)
        {
            Result = result;
            // AnsweredAll comes from the result, so only YesAll sets it; this dialog offers no "no
            // to all".
            AnsweredAll = result == dialogResult.YesAll;
            Close();
        }

        private void cmdYes_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.Yes);
        }

        private void cmdYesAll_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.YesAll);
        }

        private void cmdNo_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.No);
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.Cancel);
        }

        private void cmdHelp_Click(object sender, RoutedEventArgs e)
        {
            // The help entry is fixed, unlike dlgDialog's settable HelpID.
            m_Help.DisplayNr(eHelpID.eIDH_ERR_FILEIO);
        }
    }
}
