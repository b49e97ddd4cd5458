/*
 * Code-behind for a tree of controller data that builds context menus for tree nodes on demand and
 * turns left clicks into simulation selections. The context-menu handler climbs from the clicked
 * element to its TreeViewItem and asks the node's view model for a menu. The click handler reads
 * the tree's current selection instead. Both rely on the ControllerMapViewModel in the DataContext
 * for access to the simulation.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.Views
{
  public partial class ControllerMapView : UserControl
  {
    /// <summary>
    /// Read on each access, so it follows DataContext changes; it is null when the DataContext is
    /// another type.
    /// </summary>
    ControllerMapViewModel ControllerMap { get => DataContext as ControllerMapViewModel; }

    public ControllerMapView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Recursively climbs the visual tree to the nearest enclosing TreeViewItem, returning null on
    /// reaching null or a non-visual object. A Run is text content, not a Visual, and
    /// VisualTreeHelper.GetParent would reject it, so a Run is first replaced by its logical
    /// parent. Example: a click on a Run inside a header TextBlock steps Run → TextBlock → … →
    /// TreeViewItem.
    /// </summary>
    private static TreeViewItem FindTreeViewItem(object obj)
    {
      if (obj is Run)
        obj = (obj as Run).Parent;
      if (obj is DependencyObject o &&
         (o is System.Windows.Media.Visual || o is System.Windows.Media.Media3D.Visual3D))
      {
        if (o is TreeViewItem)
          return (TreeViewItem)o;
        else
          return FindTreeViewItem(System.Windows.Media.VisualTreeHelper.GetParent(o));
      }

      return null;
    }

    private void PART_Header_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // OriginalSource is the innermost element hit, such as a text run in the header template, so
      // the search starts there.
      TreeViewItem item = FindTreeViewItem(e.OriginalSource);
      if (item == null)
        return;

      ContextMenu menu = null;
      // The first matching header type supplies the menu. The interface check comes after the
      // concrete view models. Any other header type leaves the event untouched, so default
      // behavior applies.
      if (item.Header is ControllerViewModel)
        menu = ((ControllerViewModel)item.Header).GetContextMenu();
      else if (item.Header is RobotToolsViewModel)
        menu = ((RobotToolsViewModel)item.Header).GetContextMenu();
      else if (item.Header is RobotBasesViewModel)
        menu = ((RobotBasesViewModel)item.Header).GetContextMenu();
      else if (item.Header is RobotHomePositionsViewModel)
        menu = ((RobotHomePositionsViewModel)item.Header).GetContextMenu();
      else if (item.Header is KinematicComponentViewModel)
        menu = ((KinematicComponentViewModel)item.Header).GetContextMenu();
      else if (item.Header is SafetyZonesViewModel)
        menu = ((SafetyZonesViewModel)item.Header).GetContextMenu();
      else if (item.Header is ISafetyZoneComponent)
        menu = ((ISafetyZoneComponent)item.Header).GetContextMenu();
      else if (item.Header is ProgramVariablesViewModel)
        menu = ((ProgramVariablesViewModel)item.Header).GetContextMenu();
      else if (item.Header is ProgramVariableViewModel)
        menu = ((ProgramVariableViewModel)item.Header).GetContextMenu();
      else
        return;

      // A view model may return no menu, in which case nothing is shown or changed.
      if (menu == null)
        return;

      // Application-level styles are looked up by key on each opening; FindResource throws if a
      // key is missing.
      menu.Style = Application.Current.FindResource("VcContextMenu") as Style;
      Style menuItemStyle = Application.Current.FindResource("VcMenuItem") as Style;
      Style separatorStyle = Application.Current.FindResource("VcSeparatorStyleKey") as Style;

      // Only the menu's direct items are restyled; items inside submenus keep their existing
      // style.
      foreach (var mi in menu.Items)
      {
        if (mi is MenuItem)
        {
          var subitem = (MenuItem)mi;
          subitem.Style = menuItemStyle;
        }

        if (mi is Separator)
        {
          ((Separator)mi).Style = separatorStyle;
        }
      }

      var fwe = e.Source as FrameworkElement;

      // If the element had no menu when the event was raised, WPF has nothing of its own to open,
      // so the handler marks the event handled and opens the new menu itself. If a menu was
      // already there, it is replaced and the normal opening proceeds.
      bool handleMenu = false;
      if (fwe.ContextMenu == null)
      {
        handleMenu = true;
      }
      fwe.ContextMenu = menu;
      if (handleMenu)
      {
        e.Handled = true;
        menu.IsOpen = true;
      }
    }

    /// <summary>
    /// Acts on whatever node is selected after the click, and the first matching type wins. Most
    /// branches select the node's simulation object and open the properties window. Home positions
    /// and job entries show their own property page, the KrcVrc node switches the ribbon to its
    /// tab, and a KrcVrc position only marks itself selected.
    /// </summary>
    private void ControllerTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (ControllerTree.SelectedItem is ControllerViewModel)
      {
        ControllerViewModel cvm = ControllerTree.SelectedItem as ControllerViewModel;
        this.ControllerMap.LANDALIASim.SelectionManager.SetSelection(cvm.Robot.Component);
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is RobotFrameViewModel)
      {
        RobotFrameViewModel rfmv = ControllerTree.SelectedItem as RobotFrameViewModel;
        this.ControllerMap.LANDALIASim.SelectionManager.SetSelection(rfmv.RobotFrame);
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is RobotHomePositionViewModel)
      {
        RobotHomePositionViewModel rhp = ControllerTree.SelectedItem as RobotHomePositionViewModel;
        // The robot is moved into the home position before its property page is shown.
        rhp.ShowRobotInPosition();
        rhp.ShowPropertyPage();
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is JobInfoViewModel)
      {
        JobInfoViewModel rhp = ControllerTree.SelectedItem as JobInfoViewModel;
        rhp.ShowPropertyPage();
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is KinematicComponentViewModel)
      {
        KinematicComponentViewModel cvm = ControllerTree.SelectedItem as KinematicComponentViewModel;
        this.ControllerMap.LANDALIASim.SelectionManager.SetSelection(cvm.Component);
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is KrcVrcViewModel)
      {
        KrcVrcViewModel rfmv = ControllerTree.SelectedItem as KrcVrcViewModel;
        this.ControllerMap.LANDALIASim.SelectionManager.SetSelection(rfmv.KrcRobot);
        VisualComponents.UX.Shared.IRibbonViewModel rvm = Caliburn.Micro.IoC.Get<VisualComponents.UX.Shared.IRibbonViewModel>();
        rvm.ActiveTab = "KrcVrcTab";
      }
      else if (ControllerTree.SelectedItem is ISafetyZoneComponent)
      {
        ISafetyZoneComponent cvm = ControllerTree.SelectedItem as ISafetyZoneComponent;
        this.ControllerMap.LANDALIASim.SelectionManager.SetSelection(cvm.Component);
        Helpers.cksHelpers.ShowPropertiesWindow();
      }
      else if (ControllerTree.SelectedItem is KrcVrcPositionViewModel)
      {
        KrcVrcPositionViewModel cvm = ControllerTree.SelectedItem as KrcVrcPositionViewModel;
        cvm.SetSelected();
      }
    }
  }
}
