/*
 * Code-behind for a window that edits a robot's base frames held in a RobotBasesViewModel. When
 * the window source is created, it captures the view model, flags it as open in the editor, resets
 * the simulation and watches the simulation world for component removal. Closing clears the flag
 * and the subscription again. The buttons load bases from a chosen file, copy them to the
 * clipboard, zero or copy single frames, and reattach a base to another node.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;
using VisualComponents.Shared;
using Microsoft.Win32;

namespace NordaVio.Applications.Views
{
  public partial class RobotBasesView : Window
  {
    /// <summary>
    /// Set in OnSourceInitialized; most handlers return early while it is null.
    /// </summary>
    private RobotBasesViewModel m_RVM;

    //-----------------------------------------------------------------------------------
    public RobotBasesView()
    {
      InitializeComponent();
    }
    //-----------------------------------------------------------------------------------
    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      m_RVM = this.DataContext as RobotBasesViewModel;
      m_RVM.SetOpenInEditor(true);

      Caliburn.Micro.IoC.Get<ISimulationService>().ResetSimulation();
      m_RVM.Robot.JobMaps.LANDALIASim.World.ComponentRemoving += World_ComponentRemoving;
    }

    private void World_ComponentRemoving(object sender, ComponentRemovingEventArgs e)
    {
      // Closes the window when the robot is gone, has no component, or its component is the one
      // being removed. The handler detaches itself from the sending world first.
      if ((m_RVM.Robot == null) || (e.Component == m_RVM.Robot.Component) || (m_RVM.Robot.Component == null))
      {
        ((ISimWorld)sender).ComponentRemoving -= World_ComponentRemoving;
        this.Close();
      }
    }

    //-----------------------------------------------------------------------------------
    private void BtnBasesLoadConfigDat_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
      dlg.Filter = m_RVM.Robot.JobMaps.LanguageDatabase.GetStr("TXT_FILTER_DAT_FILES");
      dlg.Title = m_RVM.Robot.JobMaps.LanguageDatabase.GetStr("CAP_SELECT_CONFIGDAT_FILE");
      bool? result = dlg.ShowDialog();
      if (result == true)
      {
        string fileName = dlg.FileName;

        m_RVM.LoadBasesFromDatFile(fileName, false);
      }
    }

    private void btnBasesCopyClipboard_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      m_RVM.CopyBasesToClipboard();
    }

    private void BtnBasesZero_Click(object sender, RoutedEventArgs e)
    {
      // Row buttons take their frame from the clicked button's DataContext, the row's item, so
      // they do not need m_RVM.
      RobotFrameViewModel rfmv = ((FrameworkElement)sender).DataContext as RobotFrameViewModel;
      if (rfmv == null) return;

      rfmv.ZeroFrame();
    }

    private void BtnBasesNode_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      RobotBaseViewModel rfmv = ((FrameworkElement)sender).DataContext as RobotBaseViewModel;
      if (rfmv == null) return;

      dlgChooseNode dlg = new dlgChooseNode();
      dlg.Robot = this.m_RVM.Robot;
      // The dialog starts on the frame's current parent. On OK the base is reattached, keeping its
      // world position if the user chose that.
      dlg.SelectedNode = rfmv.RobotFrame.Parent;
      dlg.ShowDialog();

      if (dlg.Result == System.Windows.Forms.DialogResult.OK)
      {
        rfmv.AttachBaseToNode(dlg.SelectedNode, dlg.KeepWorldPosition);
      }
    }

    private void BtnBasesCopyAll2Sim_Click(object sender, RoutedEventArgs e)
    {
      if (m_RVM == null) return;

      foreach (RobotFrameViewModel rfmv in m_RVM) rfmv.CopyConfigDat2Kukasim();
    }

    private void BtnBasesCopy2Sim_Click(object sender, RoutedEventArgs e)
    {
      RobotFrameViewModel rfmv = ((FrameworkElement)sender).DataContext as RobotFrameViewModel;
      if (rfmv == null) return;

      rfmv.CopyConfigDat2Kukasim();
    }

    private void mnuBasesZero_Click(object sender, RoutedEventArgs e)
    {
      // SelectedBase counts from one while the indexer counts from zero: SelectedBase 3 reads item
      // 2.
      RobotFrameViewModel rfmv = m_RVM[m_RVM.SelectedBase - 1];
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
      // Commits the row being edited so typed values reach the view models, then cancels any edit
      // still open.
      GridBases.CommitEdit(DataGridEditingUnit.Row, true);
      GridBases.CancelEdit();

      if (m_RVM != null)
      {
        m_RVM.SetOpenInEditor(false);

        // The world subscription is removed here as well, for closes not caused by a component
        // removal.
        if (m_RVM.Robot != null)
          if (m_RVM.Robot.JobMaps != null)
            m_RVM.Robot.JobMaps.LANDALIASim.World.ComponentRemoving -= World_ComponentRemoving;
      }
    }
  }
}
