/*
 * Code-behind for a window editing a robot's tool frames in a RobotToolsViewModel. When the window
 * source is created, it resets the simulation, marks the view model open in the editor and
 * subscribes to component removal in the simulation world. Closing commits grid edits, clears the
 * flag and unsubscribes. Its buttons load tools from a chosen file, copy them to the clipboard,
 * and zero frames or copy configuration values into the simulation for one frame or for all.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;
using VisualComponents.Shared;
using Microsoft.Win32;
using System.ComponentModel;

namespace NordaVio.Applications.Views
{
  public partial class RobotToolsView : Window
  {
    /// <summary>
    /// Captured in OnSourceInitialized, which uses it at once, so the DataContext must already be a
    /// RobotToolsViewModel by then.
    /// </summary>
    private RobotToolsViewModel m_RVM;

    //-----------------------------------------------------------------------------------
    public RobotToolsView()
    {
      InitializeComponent();
    }
    //-----------------------------------------------------------------------------------
    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      m_RVM = this.DataContext as RobotToolsViewModel;

      Caliburn.Micro.IoC.Get<ISimulationService>().ResetSimulation();
      m_RVM.SetOpenInEditor(true);

      m_RVM.Robot.JobMaps.LANDALIASim.World.ComponentRemoving += World_ComponentRemoving;
    }

    private void World_ComponentRemoving(object sender, ComponentRemovingEventArgs e)
    {
      // The window closes once its robot disappears, loses its component, or that component is
      // itself being removed. The handler detaches from the sending world first.
      if ((m_RVM.Robot == null) || (e.Component == m_RVM.Robot.Component) || (m_RVM.Robot.Component == null))
      {
        ((ISimWorld)sender).ComponentRemoving -= World_ComponentRemoving;
        this.Close();
      }
    }

    //-----------------------------------------------------------------------------------
    private void BtnToolsLoadConfigDat_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.Filter = m_RVM.Robot.JobMaps.LanguageDatabase.GetStr("TXT_FILTER_DAT_FILES");
      dlg.Title = m_RVM.Robot.JobMaps.LanguageDatabase.GetStr("CAP_SELECT_CONFIGDAT_FILE");
      bool? result = dlg.ShowDialog();
      if (result == true)
      {
        string fileName = dlg.FileName;
        m_RVM.LoadToolsFromDatFile(fileName, false);
      }
    }
    //-----------------------------------------------------------------------------------

    private void btnToolsCopyClipboard_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      m_RVM.CopyToolsToClipboard();
    }

    private void BtnToolsZero_Click(object sender, RoutedEventArgs e)
    {
      // Row buttons act on the frame bound to the clicked row, independent of m_RVM.
      RobotFrameViewModel rfmv = ((FrameworkElement)sender).DataContext as RobotFrameViewModel;
      if (rfmv == null) return;

      rfmv.ZeroFrame();
    }

    private void BtnToolsCopyAll2Dat_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BtnToolsCopy2Dat_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BtnToolsCopyAll2Sim_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      // Enumerates the view model itself; each frame copies its configuration-file value into the
      // simulation.
      foreach (RobotFrameViewModel rfmv in m_RVM) rfmv.CopyConfigDat2Kukasim();
    }

    private void BtnToolsCopy2Sim_Click(object sender, RoutedEventArgs e)
    {
      RobotFrameViewModel rfmv = ((FrameworkElement)sender).DataContext as RobotFrameViewModel;
      if (rfmv == null) return;

      rfmv.CopyConfigDat2Kukasim();
    }

    private void mnuToolsZero_Click(object sender, RoutedEventArgs e)
    {
      // SelectedTool counts from one and the indexer from zero: SelectedTool 1 zeroes item 0.
      RobotFrameViewModel rfmv = m_RVM[m_RVM.SelectedTool - 1];
      if (rfmv != null) rfmv.ZeroFrame();
    }


    //-----------------------------------------------------------------------------------
    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }
    //-----------------------------------------------------------------------------------

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // The pending row edit is committed so entered values are kept, then any remaining edit is
      // cancelled before the editor flag is cleared.
      GridTools.CommitEdit(DataGridEditingUnit.Row, true);
      GridTools.CancelEdit();

      if (m_RVM != null)
      {
        m_RVM.SetOpenInEditor(false);

        // Robot and JobMaps are each checked before unsubscribing, since either may already be
        // gone when the window closes.
        if (m_RVM.Robot != null)
          if (m_RVM.Robot.JobMaps != null)
            m_RVM.Robot.JobMaps.LANDALIASim.World.ComponentRemoving -= World_ComponentRemoving;
      }
    }
  }
}
