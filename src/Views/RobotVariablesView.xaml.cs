/*
 * Edits a RobotVariables collection taken from the DataContext in OnSourceInitialized. Its buttons
 * copy the selected variables to the clipboard, run a cleanup, load variables from a chosen .dat
 * file and delete the selected variables. Every handler uses m_RobotVariables without a null
 * check, so the DataContext must be a RobotVariables before any button is clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NordaVio.Applications.ViewModels;

namespace NordaVio.Applications.Views
{
    /// <summary>
    /// Interaction logic for RobotVariablesView.xaml
    /// </summary>
    public partial class RobotVariablesView : Window
    {
        #region FIELDS
        private RobotVariables m_RobotVariables = null;
        #endregion

        #region CONSTRUCTION
        public RobotVariablesView()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            m_RobotVariables = this.DataContext as RobotVariables;
        }
        #endregion

        #region EVENT HANDLING
        private void BtnVarCopy2Clipboard(object sender, RoutedEventArgs e)
        {
            ArrayList tempList = new ArrayList(GridVariables.SelectedItems);
            List<RobotVariable> tempVariables = new List<RobotVariable>();                             
            // Selected items that are not RobotVariable objects are skipped.
            foreach (object item in tempList) { if (item is RobotVariable) tempVariables.Add(item as RobotVariable); }
            m_RobotVariables.CopyToClipboard(tempVariables);
        }

        private void BtnVarCleanUp(object sender, RoutedEventArgs e)
        {
            m_RobotVariables.Cleanup();
        }

        private void BtnVarLoad(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog tempDialog = new Microsoft.Win32.OpenFileDialog();
            // The first filter entry shows only .dat files, the second shows all files.
            tempDialog.Filter = "DAT Files|*.dat|All files |*.*";
            tempDialog.Title = m_RobotVariables.Robot.JobMaps.LanguageDatabase.GetStr("CAP_OPEN_DAT");
            
            if (tempDialog.ShowDialog() == true)
            {
                m_RobotVariables.loadVariablesFromFile(tempDialog.FileName);
            }
        }

        private void BtnVarDelete(object sender, RoutedEventArgs e)
        {
            // The selection is copied before it is cleared, since clearing empties the collection
            // the loop would otherwise read.
            ArrayList tempList = new ArrayList(GridVariables.SelectedItems);
            GridVariables.SelectedItems.Clear();

            foreach (object item in tempList)
            {                
                RobotVariable tempVariable = item as RobotVariable;
                // Only variables whose ReferenceCount is zero or below are removed, by Fullname;
                // variables that are still referenced stay in place without any message.
                if (tempVariable!=null && tempVariable.ReferenceCount <= 0)
                {
                   m_RobotVariables.Remove(tempVariable.Fullname);
                }             
            }
        }
        #endregion
    }
}
