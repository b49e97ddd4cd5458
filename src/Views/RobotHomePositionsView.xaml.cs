/*
 * Code-behind for a window listing a robot's home positions from a RobotHomePositionsViewModel,
 * taken from the DataContext once the window source exists. Its buttons load positions, touch up
 * one position, copy the list to the clipboard, and copy configuration values into the
 * simulation-side values for one or all rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NordaVio.Applications.ViewModels;
using Microsoft.Win32;

namespace NordaVio.Applications.Views
{
  public partial class RobotHomePositionsView : Window
  {
    /// <summary>
    /// Null until OnSourceInitialized, and it stays null if the DataContext is another type. Every
    /// handler that uses it returns early in that case.
    /// </summary>
    private RobotHomePositionsViewModel m_RHPVM;

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      m_RHPVM = this.DataContext as RobotHomePositionsViewModel;
    }

    //-----------------------------------------------------------------------------------
    public RobotHomePositionsView()
    {
      InitializeComponent();
    }
    //-----------------------------------------------------------------------------------
    private void BtnHomePositionsLoadConfigDat_Click(object sender, RoutedEventArgs e)
    {
      if (m_RHPVM == null) return;

      // Loads from the configuration data first, then offers a file dialog; the first load runs
      // even if the dialog is cancelled.
      m_RHPVM.LoadHomepositionsFromConfigDat(true, false);

      OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.Filter = m_RHPVM.Robot.JobMaps.LanguageDatabase.GetStr("TXT_FILTER_DAT_FILES");
      dlg.Title = m_RHPVM.Robot.JobMaps.LanguageDatabase.GetStr("CAP_SELECT_CONFIGDAT_FILE");
      bool? result = dlg.ShowDialog();
      if (result == true)
      {
        string fileName = dlg.FileName;
        m_RHPVM.LoadHomepositionsFromDatFile(fileName, false);
      }
    }
    //-----------------------------------------------------------------------------------

    private void BtnHomePositionsTouchup_Click(object sender, RoutedEventArgs e)
    {
      if (m_RHPVM == null) return;

      // Per-row buttons use the row item found in the clicked button's DataContext.
      RobotHomePositionViewModel hvm = ((FrameworkElement)sender).DataContext as RobotHomePositionViewModel;
      if (hvm == null) return;

      hvm.Touchup();
    }

    private void btnHomePositionsCopyClipboard_Click(object sender, RoutedEventArgs e)
    {
      if (m_RHPVM == null) return;

      m_RHPVM.CopyHomePositionsToClipboard();
    }

    private void BtnHomePositionsCopyAll2Sim_Click(object sender, RoutedEventArgs e)
    {
      if (m_RHPVM == null) return;
      // For every position, the simulation-side value is overwritten with the value from the
      // configuration file.
      foreach (RobotHomePositionViewModel hvm in m_RHPVM) hvm.HomePositionStruct_Kukasim = hvm.HomePositionStruct_ConfigDat;
    }

    private void BtnHomePositionsCopy2Sim_Click(object sender, RoutedEventArgs e)
    {
      if (m_RHPVM == null) return;

      RobotHomePositionViewModel hvm = ((FrameworkElement)sender).DataContext as RobotHomePositionViewModel;
      if (hvm == null) return;

      hvm.HomePositionStruct_Kukasim = hvm.HomePositionStruct_ConfigDat;
    }

    //-----------------------------------------------------------------------------------
    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
    //-----------------------------------------------------------------------------------
  }
}
