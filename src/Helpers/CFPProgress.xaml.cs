/*
 * Shows the progress text of one CollisionFreePath. Assigning cfp moves the Progress handler from
 * the old calculation to the new one and shows the command's text. Each Progress message replaces
 * the shown line. Stop sets the calculation's own flag and the static flag on CFPCmd, then
 * disables itself. Closing the window assigns null, which unhooks the handler.
 */
using System;
using System.Windows;
using NordaVio.Applications.JobMap.JobMapCommands;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Shows the progress messages of a running CollisionFreePath calculation; Stop ends it
    /// (and the remaining ones of a "calculate all").
    /// </summary>
    public partial class CFPProgress : Window
    {
        private CollisionFreePath m_cfp;

        public CFPProgress()
        {
            InitializeComponent();
        }

        public CollisionFreePath cfp
        {
            get { return m_cfp; }
            set
            {
                // Unhooking first means a replaced calculation no longer writes to this window,
                // and assigning the same object again leaves one handler, not two.
                if (m_cfp != null)
                {
                    m_cfp.Progress -= cfp_Progress;
                }
                m_cfp = value;
                if (m_cfp != null)
                {
                    m_cfp.Progress += cfp_Progress;
                    lblCommand.Text = m_cfp.CFPCommand.NodTxt;
                }
            }
        }

        private void cfp_Progress(object sender, string e)
        {
            // The handler writes the label directly, so Progress must be raised on this window's
            // thread.
            lblProgress.Text = e;
        }

        private void cmdStop_Click(object sender, RoutedEventArgs e)
        {
            if (m_cfp != null)
            {
                m_cfp.StopCalculating = true;
            }
            // The static flag is set even when no calculation is assigned.
            CFPCmd.StopAllCalculating = true;
            cmdStop.IsEnabled = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This assignment runs the setter with null, which removes the Progress handler.
            cfp = null;
        }
    }
}
