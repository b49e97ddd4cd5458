/*
 * Shows a modal message or question. The constructor fills every button caption from the language
 * database and sets the defaults (Unanswered, Ok button, Exclamation icon); a caller then sets
 * Buttons, ShowAll, DialogIcon, HelpID and the message lines before showing the window. Setting
 * Buttons or ShowAll reruns UpdateButtons, and setting DialogIcon reruns UpdateIcon, so those
 * setters can come in any order. Each answer button goes through Answer, which stores Result and
 * AnsweredAll and then closes the window. Closing the window any other way leaves Result at
 * Unanswered, and the help button leaves the window open.
 */
using System.Windows;
using System.Windows.Media;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.Controls
{
    /// <summary>
    /// Modal message box with up to three lines of text, an icon, a help button and the buttons
    /// Ok, Ok/Cancel or Yes/No. With ShowAll, Yes/No also offers "yes to all" and "no to all";
    /// AnsweredAll then tells the caller to reuse Result for the following questions.
    /// </summary>
    public partial class dlgDialog : Window
    {
        /// <summary>
        /// Unanswered holds until a button is pressed and stays if the window is closed without
        /// one. "No to all" has no value of its own.
        /// </summary>
        public enum dialogResult
        {
            Unanswered,
            Ok,
            Cancel,
            Yes,
            No,
            YesAll,
        }

        /// <summary>
        /// OkCancel shows Ok and Cancel. YesNo hides Ok and shows Yes and No, and shows the two
        /// all-buttons only when ShowAll is also true.
        /// </summary>
        public enum dialogButtonsType
        {
            Ok,
            OkCancel,
            YesNo,
        }

        /// <summary>
        /// Each value sets the icon colour, the glyph and the translated window caption.
        /// Exclamation is handled by the default branch.
        /// </summary>
        public enum dialogIconType
        {
            Critical,
            Exclamation,
            Question,
        }

        private ILanguageDatabase m_LanguageDatabase;
        private IHelp m_Help;
        /// <summary>
        /// Both m_ShowAll and m_Buttons are kept because UpdateButtons needs both, whichever of the
        /// two setters calls it.
        /// </summary>
        private bool m_ShowAll;
        private dialogButtonsType m_Buttons;
        private dialogIconType m_DialogIcon;

        public dlgDialog(ILanguageDatabase languageDatabase, IHelp help)
        {
            InitializeComponent();
            m_LanguageDatabase = languageDatabase;
            m_Help = help;
            // The owner is the application's main window, so Application.Current must exist before
            // the dialog is built, and the dialog stays in front of that window.
            Owner = Application.Current.MainWindow;

            cmdOk.Content = m_LanguageDatabase.GetStr("BTN_OK");
            cmdCancel.Content = m_LanguageDatabase.GetStr("BTN_CANCEL");
            cmdYes.Content = m_LanguageDatabase.GetStr("BTN_YES");
            cmdYesAll.Content = m_LanguageDatabase.GetStr("BTN_YES_ALL");
            cmdNo.Content = m_LanguageDatabase.GetStr("BTN_NO");
            cmdNoAll.Content = m_LanguageDatabase.GetStr("BTN_NO_ALL");
            cmdHelp.Content = m_LanguageDatabase.GetStr("BTN_HELP");

            // Buttons and DialogIcon are set through their properties, not their fields, so that
            // UpdateButtons and UpdateIcon bring the controls in line with the defaults at once.
            // ShowAll starts false from its field.
            Result = dialogResult.Unanswered;
            Buttons = dialogButtonsType.Ok;
            DialogIcon = dialogIconType.Exclamation;
        }

        #region Properties

        /// <summary>
        /// This is the help entry that the help button opens; it stays 0 unless the caller sets it.
        /// </summary>
        public int HelpID { get; set; }

        public dialogResult Result { get; private set; }

        /// <summary>
        /// True when the user answered with "yes to all" or "no to all".
        /// </summary>
        public bool AnsweredAll { get; private set; }

        /// <summary>
        /// This has a visible effect only while Buttons is YesNo.
        /// </summary>
        public bool ShowAll
        {
            get { return m_ShowAll; }
            set { m_ShowAll = value; UpdateButtons(); }
        }

        public dialogButtonsType Buttons
        {
            get { return m_Buttons; }
            set { m_Buttons = value; UpdateButtons(); }
        }

        public dialogIconType DialogIcon
        {
            get { return m_DialogIcon; }
            set { m_DialogIcon = value; UpdateIcon(); }
        }

        // Message1..3 take a language key (or an already translated text, which comes back as it is).
        public string Message1
        {
            // The getter returns the shown text, not the key that was set.
            get { return lblMessage1.Text; }
            set { lblMessage1.Text = Translate(value); }
        }

        public string Message2
        {
            get { return lblMessage2.Text; }
            set { lblMessage2.Text = Translate(value); }
        }

        public string Message3
        {
            get { return lblMessage3.Text; }
            set { lblMessage3.Text = Translate(value); }
        }

        /// <summary>
        /// These setters show the text exactly as given, for text that must not be looked up as a
        /// language key.
        /// </summary>
        public string Message1NoTranslation
        {
            get { return lblMessage1.Text; }
            set { lblMessage1.Text = value; }
        }

        public string Message2NoTranslation
        {
            get { return lblMessage2.Text; }
            set { lblMessage2.Text = value; }
        }

        public string Message3NoTranslation
        {
            get { return lblMessage3.Text; }
            set { lblMessage3.Text = value; }
        }

        #endregion

        private string Translate(string key)
        {
            // A null or empty key gives an empty line without asking the language database, so a
            // message line that is never set stays blank.
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            return m_LanguageDatabase.GetStr(key);
        }

        private void UpdateButtons()
        {
            // Example: with Buttons set to YesNo and ShowAll true, Yes, No, YesAll and NoAll are
            // visible, Ok and Cancel are collapsed, and Yes answers Enter. For Ok and OkCancel, Ok
            // is the default button instead. The help button is not touched here.
            bool yesNo = m_Buttons == dialogButtonsType.YesNo;
            cmdOk.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
            cmdOk.IsDefault = !yesNo;
            cmdYes.IsDefault = yesNo;
            cmdCancel.Visibility = m_Buttons == dialogButtonsType.OkCancel ? Visibility.Visible : Visibility.Collapsed;
            cmdYes.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            cmdNo.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            cmdYesAll.Visibility = yesNo && m_ShowAll ? Visibility.Visible : Visibility.Collapsed;
            cmdNoAll.Visibility = yesNo && m_ShowAll ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateIcon()
        {
            // The window caption follows the icon, so a Title set before DialogIcon is
            // overwritten.
            switch (m_DialogIcon)
            {
                case dialogIconType.Critical:
                    shpIcon.Fill = Brushes.Firebrick;
                    lblIcon.Text = "X";
                    Title = m_LanguageDatabase.GetStr("CAP_ERROR");
                    break;
                case dialogIconType.Question:
                    shpIcon.Fill = Brushes.SteelBlue;
                    lblIcon.Text = "?";
                    Title = m_LanguageDatabase.GetStr("CAP_QUESTION");
                    break;
                default:
                    shpIcon.Fill = Brushes.DarkOrange;
                    lblIcon.Text = "!";
                    Title = m_LanguageDatabase.GetStr("CAP_WARNING");
                    break;
            }
        }

        private void Answer(dialogResult result, bool all)
        {
            // Result and AnsweredAll are set before Close, so they are ready when the modal call
            // returns.
            Result = result;
            AnsweredAll = all;
            Close();
        }

        private void cmdOk_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.Ok, false);
        }

        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.Cancel, false);
        }

        private void cmdYes_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.Yes, false);
        }

        private void cmdYesAll_Click(object sender, RoutedEventArgs e)
        {
            // "Yes to all" has its own result value, while "no to all" shares No.
            Answer(dialogResult.YesAll, true);
        }

        private void cmdNo_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.No, false);
        }

        // "No to all" answers No, and AnsweredAll makes the caller keep that answer.
        private void cmdNoAll_Click(object sender, RoutedEventArgs e)
        {
            Answer(dialogResult.No, true);
        }

        private void cmdHelp_Click(object sender, RoutedEventArgs e)
        {
            // The help entry opens without closing the dialog, and Result is left unchanged.
            m_Help.DisplayNr(HelpID);
        }
    }
}
