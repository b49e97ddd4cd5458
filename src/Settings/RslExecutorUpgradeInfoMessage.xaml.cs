/*
 * Shows a notice window whose only persisted result is the state of its "do not show again" check
 * box. On opening, the window subscribes to the application's LayoutClosing event so that it
 * closes along with the layout. When it closes for any reason, it writes the check box state to
 * the ini file and then removes both of its event subscriptions.
 */
using NordaVio.Applications.Helpers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.Settings
{
    /// <summary>
    /// Interaction logic for RslExecutorUpgradeInfoMessage.xaml
    /// </summary>
    public partial class RslExecutorUpgradeInfoMessage : Window
    {
        public RslExecutorUpgradeInfoMessage()
        {
            InitializeComponent();
            
            // Gets the application from the Caliburn.Micro IoC container so the window can follow
            // layout closing.
            IApplication app = Caliburn.Micro.IoC.Get<IApplication>();
            app.LayoutClosing += App_LayoutClosing;
            this.Closing += RslExecutorUpgradeInfoMessage_Closing;
        }

        private void RslExecutorUpgradeInfoMessage_Closing(object sender, CancelEventArgs e)
        {
            // Saves the check box first, so the choice is stored whether the window is closed by
            // the button, the layout or the window frame.
            SaveShowAgainCheck();

            IApplication app = Caliburn.Micro.IoC.Get<IApplication>();
            // Unsubscribes so the application event no longer holds a reference to this closed
            // window.
            app.LayoutClosing -= App_LayoutClosing;
            this.Closing -= RslExecutorUpgradeInfoMessage_Closing;
                    }

        private void App_LayoutClosing(object sender, LayoutClosingEventArgs e)
        {
            this.Close();
        }

        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Sets the information if the window should be shown again or not in the settings
        /// </summary>
        private void SaveShowAgainCheck()
        {
            SettingsGeneral settingsGeneral = Caliburn.Micro.IoC.Get<SettingsGeneral>();
            NordaVio.Applications.Helpers.IniFile myIniFile = new NordaVio.Applications.Helpers.IniFile(settingsGeneral.IniFileName);
            // `IsChecked == true` maps both an unchecked box and an indeterminate (null) one to
            // false.
            myIniFile.WriteIniBool("UpgradeRslExecutor", "DoNotShowAgain", this.chkNotShowAgain.IsChecked == true);
        }

    }
}
