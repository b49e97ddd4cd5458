using System;
using System.Windows;
using NordaVio.Applications.JobMap.JobMapCommands;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Editor of a CFP command's settings (rCFPSettings): search and smoothing values, joint
    /// limits and resolution, the collision detectors to test and the creation of missing ones.
    /// The edits go straight into the settings; closing the window stores them in the statement.
    /// </summary>
    public partial class CFPView : Window
    {
        private CFPCmd m_cfpCommand;

        public CFPView()
        {
            InitializeComponent();
        }

        public CFPCmd cfpCommand
        {
            get { return m_cfpCommand; }
            set
            {
                m_cfpCommand = value;
                Title = Title + " - " + m_cfpCommand.NodTxt;
                DataContext = m_cfpCommand.CfpSettings;
            }
        }

        private void cmdCreateCollisionDetector_Click(object sender, RoutedEventArgs e)
        {
            CollisionDetectorCreatorCommandBase creator = ((FrameworkElement)sender).DataContext as CollisionDetectorCreatorCommandBase;
            if (creator == null)
            {
                return;
            }

            creator.Create(m_cfpCommand.Jobmap);

            // the new detector becomes a choice, and the creator may no longer apply
            m_cfpCommand.CfpSettings.updateCollisionDetectorChoices();
            m_cfpCommand.CfpSettings.NotifyOfPropertyChange("CollisionDetectorCreators");
            m_cfpCommand.CfpSettings.NotifyOfPropertyChange("CollisionDetectorCreatorsEmpty");
        }

        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (m_cfpCommand != null)
            {
                m_cfpCommand.EditingMode = false;
                m_cfpCommand.PersistChanges();
                m_cfpCommand = null;
            }
        }
    }
}
