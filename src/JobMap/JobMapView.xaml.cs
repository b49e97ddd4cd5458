/*
 * Code-behind for a WPF tree of job-map commands. It keeps its own multi-selection (click, Ctrl
 * toggle, Shift range, Ctrl+A) by handing lists to the view model's SetSelectedJobMapCommands, and
 * it builds context menus fresh each time one opens. The tree is disabled while the simulation
 * runs, and hovering a position statement publishes pick messages. Three fields carry state
 * between handlers: m_AnchorItem is the range anchor, m_MouseDownSelectionDone links preview mouse
 * down to mouse up, and m_focusShownFor is the position statement currently highlighted. Mouse
 * down applies a selection where it can; mouse up applies one only when mouse down did not.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.JobMap.Views;
using NordaVio.Applications.Services;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VisualComponents.Create3D;
using VisualComponents.UX.Controls;
using VisualComponents.UX.Shared;
using Caliburn.Micro;
using System.Linq;
using System;
using System.Windows.Media.Animation;

namespace NordaVio.Applications.JobMap
{
	/// <summary>
	/// Interaction logic for JobMapView.xaml
	/// </summary>
	public partial class JobMapView : UserControl
	{
		#region Construction / Destruction

		/// <summary>
		/// InitializeComponent must run first because initializeMultiSelect uses JobMapTree, which
		/// the XAML creates. Simulation events are hooked only once a view model arrives through
		/// DataContextChanged.
		/// </summary>
		public JobMapView()
		{
			InitializeComponent();
			initializeMultiSelect();
			DataContextChanged += JobMapView_DataContextChanged;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Attached property that reacts only to a change to true, scrolling that TreeViewItem into
		/// view; a change to false does nothing.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached(
			"IsSelected",
			typeof(bool),
			typeof(JobMapView),
			new PropertyMetadata(false, OnIsSelectedPropertyChanged)
			);

		/// <summary>
		/// Set on mouse down when a selection was already applied there, so OnPreviewMouseUp does
		/// not apply a second one; reset at the start of each non-marker press.
		/// </summary>
		private bool m_MouseDownSelectionDone = false;
		/// <summary>
		/// Start point for Shift range selection. Single, toggle and right-click on a selected item
		/// move it, and so does Delete, which sets it to the view model's CurrentCommand.
		/// </summary>
		private IkbJobMapCommand m_AnchorItem = null;

		private IEventAggregator m_EventAggregator = null;
		/// <summary>
		/// Position statement whose highlight is currently shown; while non-null, an empty
		/// PickMessage must be published to clear that highlight.
		/// </summary>
		private IPositionStatement m_focusShownFor = null;

		/// <summary>
		/// Null when the DataContext is absent or is not a JobMapViewModel.
		/// </summary>
		private JobMapViewModel JobMap
		{
			get
			{
				return this.DataContext as JobMapViewModel;
			}
		}

		#endregion

		#region Methods

		private void JobMapView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			initializeEnabled();
		}

		/// <summary>
		/// Removing the handlers before adding them keeps one subscription per handler when the
		/// DataContext changes to view models that share a simulation.
		/// </summary>
		private void initializeEnabled()
		{
			if (JobMap != null)
			{
				var ss = JobMap.JobMaps.LANDALIASim.Simulation;

				ss.SimulationStarted -= ss_SimulationStarted;
				ss.SimulationStopped -= ss_SimulationStopped;

				ss.SimulationStarted += ss_SimulationStarted;
				ss.SimulationStopped += ss_SimulationStopped;
			}
		}

		private void ss_SimulationStopped(object sender, EventArgs e)
		{
			// When the view has lost its view model, the handler unsubscribes itself from the
			// sending simulation instead of touching the tree, so later stops no longer reach this
			// view.
			if (JobMap == null)
			{
				var ss = sender as VisualComponents.Create3D.ISimulation;
				if (ss != null)
				{
					ss.SimulationStopped -= ss_SimulationStopped;
				}
				return;
			}
			// After a stop the tree accepts input again and scrolls to the command the view model
			// reports as currently executing.
			EnableTree(true);
			TreeviewHelper.BringTreeViewItemIntoView(JobMapTree, JobMap.CurrentExecutingCommand);
		}

		private void ss_SimulationStarted(object sender, EventArgs e)
		{
			// Same self-unsubscribe rule as the stop handler, applied to the start event.
			if (JobMap == null)
			{
				var ss = sender as VisualComponents.Create3D.ISimulation;
				if (ss != null)
				{
					ss.SimulationStarted -= ss_SimulationStarted;
				}
				return;
			}
			EnableTree(false);
		}

		private void EnableTree(bool enabled)
		{
			JobMapTree.IsEnabled = enabled;
		}

		/// <summary>
		/// Delete runs the view model's delete-selected command; afterwards the anchor becomes
		/// CurrentCommand, so the next Shift click ranges from the item the view model now treats
		/// as current.
		/// </summary>
		private void TreeView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				JobMap.getDeleteSelectedCommand().Execute(null);
				m_AnchorItem = JobMap.CurrentCommand;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Move Robot at single click
		/// </summary>
		private void TreeviewItem_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// The handler is reached either with the ContentPresenter itself or with a Border
			// wrapping it; any other sender, or content that is not a job-map command, is ignored.
			ContentPresenter container = sender as ContentPresenter;

			if (container is null)
			{
				var border = sender as Border;
				if (border is null)
				{
					return;
				}

				container = border.Child as ContentPresenter;
				if (container is null)
				{
					return;
				}
			}

			var jobMapCommand = container.Content as IkbJobMapCommand;
			if (jobMapCommand is null)
			{
				return;
			}

			// The robot moves only on a plain left press: Ctrl clicks are left to toggle
			// selection, and nothing moves while the simulation runs or jogging is disabled.
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				return;
			}

			// check if clean state
			if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
			{
				return;
			}

			if (JobMap.JobMaps.LANDALIASim.Simulation.IsRunning)
			{
				return;
			}

			var viewModel = IoC.Get<IManipulateViewModel>();

			if (!viewModel.IsJogEnabled)
			{
				return; // do not attempt a move if jogging is not possible. e.g the closed gripper in put the sticks sample
			}

			// jog robot
			if (jobMapCommand.Statement != null)
			{
				jobMapCommand.Statement.ExecuteImmediate();
			}

			// Once the robot has jumped, any hover highlight is cleared with an empty PickMessage.
			if (m_focusShownFor != null)
			{
				m_focusShownFor = null;
				PickMessage message = new PickMessage();
				EventAggregator.Publish(message);
			}
		}

		/// <summary>
		/// Searches for TreeViewItem for trigger even is passed(contextmenu)
		/// </summary>
		/// <param name="obj">original source</param>
		/// <returns></returns>
		private static TreeViewItem FindTreeViewItem(object obj)
		{
			// A Run is a text element, not a Visual, so VisualTreeHelper cannot take it; the
			// search first steps to its parent. From there it climbs visual parents until a
			// TreeViewItem appears, and it returns null once a parent is null or is neither Visual
			// nor Visual3D.
			if (obj is Run run)
			{
				obj = run.Parent;
			}

			var dependencyObject = obj as DependencyObject;

			if (dependencyObject is null || ((dependencyObject is Visual) == false
					&& (dependencyObject is System.Windows.Media.Media3D.Visual3D) == false))
			{
				return null;
			}

			if (dependencyObject is TreeViewItem treeViewItem)
			{
				return treeViewItem;
			}

			return FindTreeViewItem(VisualTreeHelper.GetParent(dependencyObject));
		}

		/// <summary>
		/// The menu is rebuilt on every opening. If the element had no menu, WPF would not open
		/// one, so the handler opens it and marks the event handled; if it had one, the event is
		/// left to WPF with the newly assigned menu.
		/// </summary>
		private void PART_Header_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
		{
			TreeViewItem treeViewItem = FindTreeViewItem(e.OriginalSource);

			if (treeViewItem is null || treeViewItem.Header is not IkbJobMapCommand jmc)
			{
				return;
			}

			FrameworkElement element = e.Source as FrameworkElement;
			bool generate = false;
			if (element.ContextMenu is null)
			{
				generate = true;
			}

			ContextMenu contextMenu = null;

			// A selection of zero or of several commands gets the menu without item-specific
			// entries; only exactly one selected command adds run-to and extension entries.
			if (JobMap.SelectedJobMapCommands.Count != 1)
			{
				contextMenu = CreateContextMenu(null);
			}
			else
			{
				contextMenu = CreateContextMenu(jmc);
			}

			// Assigning a null menu, which happens while the simulation runs, removes the
			// element's menu, so nothing opens.
			element.ContextMenu = contextMenu;

			if (contextMenu is null)
			{
				return;
			}

			if (generate)
			{
				e.Handled = true;
				contextMenu.IsOpen = true;
			}
		}

		// Separate function, to be able to fill the context menu after it is shown, in case
		// other properties need to result from the command clicked.
		private ContextMenu CreateContextMenu(IkbJobMapCommand jmc)
		{
			// No menu is offered while the simulation runs; the ContextMenu created just above is
			// discarded in that case.
			var contextMenu = new ContextMenu();

			if (JobMap.JobMaps.LANDALIASim.Simulation.IsRunning)
			{
				return null;
			}

			// Each entry below takes its Header from localized text, its Command from the view
			// model, its Icon from an SVG path, and its Tag from the localized string for the same
			// icon key.
			var LanguageDatabase = this.JobMap.JobMaps.LanguageDatabase;

			var newCmd = new MenuItem();
			newCmd.Header = LanguageDatabase.GetStr("TT_INITIALIZE_JOBMAP");
			newCmd.Command = JobMap.JobMaps.getNewJobCommand(JobMap);
			newCmd.Icon = LanguageDatabase.getSVGPath("PATH_NEWFILE");
			newCmd.Tag = LanguageDatabase.GetStr("PATH_NEWFILE"); // The keyword to use to access the relevant language
			contextMenu.Items.Add(newCmd);

			var collapseAll = new MenuItem();
			collapseAll.Header = LanguageDatabase.GetStr("TT_COLLAPSE_ALL_STATEMENTS");
			collapseAll.Command = JobMap.getCollapseAllCommand();
			collapseAll.Icon = LanguageDatabase.getSVGPath("PATH_COLLAPSE");
			collapseAll.Tag = LanguageDatabase.GetStr("PATH_COLLAPSE");
			contextMenu.Items.Add(collapseAll);

			var expandAll = new MenuItem();
			expandAll.Header = LanguageDatabase.GetStr("TT_EXPAND_ALL_STATEMENTS");
			expandAll.Command = JobMap.getExpandAllCommand();
			expandAll.Icon = LanguageDatabase.getSVGPath("PATH_EXPAND");
			expandAll.Tag = LanguageDatabase.GetStr("PATH_EXPAND");
			contextMenu.Items.Add(expandAll);

			contextMenu.Items.Add(new Separator());

			var deleteCmd = new MenuItem();
			deleteCmd.Header = LanguageDatabase.GetStr("MNU_DELETE");
			deleteCmd.Command = JobMap.getDeleteSelectedCommand();
			deleteCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_DELETE");
			deleteCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_DELETE");
			contextMenu.Items.Add(deleteCmd);

			var dupCmd = new MenuItem();
			dupCmd.Header = LanguageDatabase.GetStr("MNU_DUPLICATE");
			dupCmd.Command = JobMap.getDuplicateSelectedCommand();
			dupCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_DUPLICATE");
			dupCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_DUPLICATE");
			contextMenu.Items.Add(dupCmd);

			var copyCmd = new MenuItem();
			copyCmd.Header = LanguageDatabase.GetStr("MNU_COPY");
			copyCmd.Command = JobMap.getCopySelectedCommand();
			copyCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_COPY");
			copyCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_COPY");
			contextMenu.Items.Add(copyCmd);

			var pasteCmd = new MenuItem();
			pasteCmd.Header = LanguageDatabase.GetStr("MNU_PASTE");
			pasteCmd.Command = JobMap.getPasteSelectedCommand();
			pasteCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_PASTE");
			pasteCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_PASTE");
			contextMenu.Items.Add(pasteCmd);

			if (jmc is not null)
			{
				contextMenu.Items.Add(new Separator());

				var RunToSelTargetCmd = new MenuItem();
				RunToSelTargetCmd.Header = LanguageDatabase.GetStr("MNU_RUNTOSTART");
				// Run-to-start and run-to-end commands come from the clicked command's own Jobmap
				// and are built for that command.
				RunToSelTargetCmd.Command = jmc.Jobmap.getRunToStartCommand(jmc);
				RunToSelTargetCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_RUNTOSTART");
				RunToSelTargetCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_RUNTOSTART");
				contextMenu.Items.Add(RunToSelTargetCmd);

				var RunToEndTargetCmd = new MenuItem();
				RunToEndTargetCmd.Header = LanguageDatabase.GetStr("MNU_RUNTOEND");
				RunToEndTargetCmd.Command = jmc.Jobmap.getRunToEndCommand(jmc);
				RunToEndTargetCmd.Icon = LanguageDatabase.getSVGPath("PATH_MNU_RUNTOEND");
				RunToEndTargetCmd.Tag = LanguageDatabase.GetStr("PATH_MNU_RUNTOEND");
				contextMenu.Items.Add(RunToEndTargetCmd);
				if (jmc is IkbContextItemsExt)
				{
					IkbContextItemsExt cie = jmc as IkbContextItemsExt;
					// A separator precedes the extension entries only when there is at least one.
					if (cie.CIE_Count > 0)
					{
						contextMenu.Items.Add(new Separator());
					}
					for (int i = 0; i < cie.CIE_Count; i++)
					{
						var MenuEntry = new MenuItem();
						MenuEntry.Header = cie.CIE_getName(i);
						// j is a per-iteration copy. Capturing i instead would give every lambda
						// the loop's final value, so with three entries each one would call
						// CIE_Clicked(3).
						int j = i;
						MenuEntry.Command = new RelayCommand((param) => { cie.CIE_Clicked(j); });
						MenuEntry.IsEnabled = cie.CIE_getEnabled(i);
						MenuEntry.Icon = LanguageDatabase.getSVGPath(cie.CIE_getIcon(i));
						MenuEntry.Tag = LanguageDatabase.GetStr(cie.CIE_getIcon(i));
						contextMenu.Items.Add(MenuEntry);
					}
				}
			}

			// Initialize the style
			contextMenu.Style = Application.Current.FindResource("VcContextMenu") as Style;
			// Style pass over all entries: MenuItems get the menu item style and Separators get
			// the separator style.
			var menuStyle = Application.Current.FindResource("VcMenuItem") as Style;
			var separatorStyle = Application.Current.FindResource("VcSeparatorStyleKey") as Style;
			foreach (var menuEntry in contextMenu.Items)
			{
				MenuItem menuitem = menuEntry as MenuItem;
				if (menuitem != null)
				{
					menuitem.Style = menuStyle;
				}
				Separator separator = menuEntry as Separator;
				if (separator != null)
				{
					separator.Style = separatorStyle;
				}
			}
			return contextMenu;
		}

		public static bool GetIsSelected(DependencyObject obj)
		{
			return (bool)obj.GetValue(IsSelectedProperty);
		}

		public static void SetIsSelected(DependencyObject obj, bool value)
		{
			obj.SetValue(IsSelectedProperty, value);
		}

		private static void OnIsSelectedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				TreeViewItem item = d as TreeViewItem;
				if (item != null)
				{
					// A header equal to DisconnectedSource marks a container detached from its
					// data, so it is skipped, and scrolling waits until the tree is loaded.
					if (item.HasHeader == false || item.Header == BindingOperations.DisconnectedSource)
					{
						return;
					}

					TreeView parentTree = GetTree(item);
					if (parentTree is null)
					{
						return;
					}

					if (parentTree.IsLoaded)
					{
						item.BringIntoView();
					}
				}
			}
		}

		private void initializeMultiSelect()
		{
			// Routes the tree's KeyDown events to OnKeyDown, which handles Ctrl+A.
			JobMapTree.AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown));
		}

		protected void OnKeyDown(object sender, KeyEventArgs e)
		{
			TreeView tree = (TreeView)sender;
			// Modifiers must equal Control exactly, so Ctrl+Shift+A does not select all.
			if (e.Key == Key.A && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
			{
				var selected = GetAllExpandedTreeViewItemsfromVM(JobMap).ToList();
				JobMap.SetSelectedJobMapCommands(selected);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Yields commands depth-first in display order. Each root is followed by its direct
		/// children whatever the root's IsExpanded is; deeper children appear only under expanded
		/// commands. For example, root R with expanded child A (child A1) and collapsed child B
		/// (child B1) yields R, A, A1, B.
		/// </summary>
		private static IEnumerable<IkbJobMapCommand> GetAllExpandedTreeViewItemsfromVM(JobMapViewModel jobmap)
		{
			foreach (IkbJobMapCommand parentItem in jobmap.RootCommands)
			{
				yield return parentItem;
				foreach (IkbJobMapCommand item in GetExpandedTreeViewItemsfromVM(parentItem))
				{
					yield return item;
				}
			}
		}

		private static IEnumerable<IkbJobMapCommand> GetExpandedTreeViewItemsfromVM(IkbJobMapCommand parentcommand)
		{
			if (parentcommand is null)
			{
				yield break;
			}

			for (int i = 0; i < parentcommand.Children.Count; i++)
			{
				var jmc = parentcommand.Children[i];
				yield return jmc;
				if (jmc.IsExpanded)
				{
					foreach (IkbJobMapCommand item in GetExpandedTreeViewItemsfromVM(jmc))
					{
						yield return item;
					}
				}
			}
		}

		/// <summary>
		/// Range markers are handled before any selection logic, and their presses are always
		/// swallowed. Holding the right button passes null to SetRangeMarkerCommand, and a left
		/// press passes the marker's command.
		/// </summary>
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			FrameworkElement element = e.OriginalSource as FrameworkElement;
			if (element is not null)
			{
				if ((element.Tag is not null) && element.Tag.Equals("Marker"))
				{
					if (e.RightButton == MouseButtonState.Pressed || e.LeftButton == MouseButtonState.Pressed)
					{
						var jmc = element.DataContext as IkbJobMapCommand;
						if (jmc != null && jmc.Jobmap != null)
						{
							// Hold "Right Click" toggles the range marker position between the start/end of the range
							if (e.RightButton == MouseButtonState.Pressed == true)
							{
								// Null toggles between external markers
								jmc.Jobmap.SetRangeMarkerCommand.Execute(null);
							}
							else
							{
								jmc.Jobmap.SetRangeMarkerCommand.Execute(jmc);
							}
						}
					}
					e.Handled = true;
					return;
				}
			}

			m_MouseDownSelectionDone = false;

			TreeViewItem actionItem = FindTreeViewItem(e.OriginalSource);
			if (actionItem is null)
			{
				return;
			}

			TreeView treeCtrl = JobMapTree;

			IkbJobMapCommand cmd = actionItem.Header as IkbJobMapCommand;
			if (cmd is null)
			{
				return;
			}

			List<IkbJobMapCommand> current = this.JobMap.SelectedJobMapCommands.ToList();

			switch (e.ChangedButton)
			{
				case MouseButton.Left:
					// Pressing an already selected item leaves the selection as it is so a drag
					// can carry all of it. With the flag still false, mouse up then reduces the
					// selection to that item, or toggles it off when Ctrl is held.
					if (current.Contains(cmd)) // commence drag/drop
					{
						return;
					}
					// With both Ctrl and Shift held, neither mouse down nor mouse up changes the
					// selection.
					if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
					{
						// retain multi selection status in case item is part of multi stmt selction
					}
					else
					{
						m_MouseDownSelectionDone = true;

						// left-click
						if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
						{
							MakeToggleSelection(treeCtrl, actionItem);
						}
						else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
						{
							MakeAnchorSelection(treeCtrl, actionItem, true);
						}
						else
						{
							MakeSingleSelection(treeCtrl, actionItem);
						}
					}
					break;
				case MouseButton.Right:
					// A right press with any modifier keeps the current selection.
					if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
					{
						// retain multi selection status in case item is part of multi stmt selction
					}
					else
					{
						m_MouseDownSelectionDone = true;

						// right-click
						if (current.Contains(cmd))
						{
							UpdateAnchorItem(treeCtrl, actionItem);
						}
						else
						{
							MakeSingleSelection(treeCtrl, actionItem);
						}
					}
					break;
				default:
					break;
			}
		}

		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseUp(e);
			FrameworkElement element = e.OriginalSource as FrameworkElement;
			// Releases over a range marker are swallowed to match the swallowed press.
			if ((element is not null) && (element.Tag is not null) && (element.Tag.Equals("Marker")))
			{
				e.Handled = true;
				return;
			}

			TreeViewItem actionItem = FindTreeViewItem(e.OriginalSource);
			if (actionItem is null)
			{
				return;
			}

			TreeView treeCtrl = JobMapTree;

			IkbJobMapCommand cmd = actionItem.Header as IkbJobMapCommand;
			if (cmd is null)
			{
				return;
			}

			// avoid deselecting the multi selection
			if (m_MouseDownSelectionDone)
			{
				return; // avoid reselecting if left/right click set selection already
			}

			if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
			{
				// retain multi selection status in case item is part of multi stmt selction
			}
			else
			{
				// left-click
				if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
				{
					MakeToggleSelection(treeCtrl, actionItem);
				}
				else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
				{
					MakeAnchorSelection(treeCtrl, actionItem, true);
				}
				else
				{
					MakeSingleSelection(treeCtrl, actionItem);
				}
			}
		}

		private void MakeAnchorSelection(TreeView tree, TreeViewItem actionItem, bool clearCurrent)
		{
			// find anchor item
			if (m_AnchorItem == null)
			{
				var existing = GetSelectedTreeViewItems(tree);
				if (existing.Count > 0)
				{
					m_AnchorItem = existing[existing.Count - 1];
				}
				if (m_AnchorItem == null)
				{
					return;
				}
			}

			List<IkbJobMapCommand> list = new List<IkbJobMapCommand>();

			// iterate all items in tree between anchor item and current item
			var cmds = GetAllExpandedTreeViewItemsfromVM(JobMap);
			bool foundFirstAnchor = false;
			foreach (var item in cmds)
			{
				// The flag flips at each endpoint, but not when anchor and clicked item are the
				// same command, which is then added alone. Example over R, A, A1, B with anchor A
				// and click on B: A flips it on, A1 is added while it is on, and B flips it off
				// but is still added, giving A, A1, B.
				bool isCurrentCmd = (item == m_AnchorItem) || ((object)item == actionItem.Header);
				if (isCurrentCmd && !((item == m_AnchorItem) && ((object)item == actionItem.Header)))
				{
					foundFirstAnchor = !foundFirstAnchor;  // toggle, beginning/end
				}
				if (foundFirstAnchor || isCurrentCmd) // are we inside selection limits
				{
					list.Add(item);
				}
			}
			// If the flag is still on, one endpoint was not in the enumeration, for example hidden
			// under a collapsed parent, so only the clicked command is selected.
			if (foundFirstAnchor) // only one end of the range is visible
			{
				list.Clear();
				list.Add(actionItem.Header as IkbJobMapCommand);
			}
			JobMap.SetSelectedJobMapCommands(list);
		}

		private static List<IkbJobMapCommand> GetSelectedTreeViewItems(TreeView tree)
		{
			JobMapViewModel jmvm = tree.DataContext as JobMapViewModel;
			// Selection is read from each command's IsSelected flag, in display order, not from
			// the TreeView.
			return GetAllExpandedTreeViewItemsfromVM(jmvm).Where(i => { return i.IsSelected; }).ToList();
		}

		private void MakeSingleSelection(TreeView tree, TreeViewItem item)
		{
			var selected = new List<IkbJobMapCommand>();
			selected.Add(item.Header as IkbJobMapCommand);
			JobMap.SetSelectedJobMapCommands(selected);

			// Selecting a RoutineWrapperCmd on its own also opens the properties window.
			if (item.Header is RoutineWrapperCmd)
			{
				cksHelpers.ShowPropertiesWindow();
			}
			UpdateAnchorItem(tree, item);
		}

		private void MakeToggleSelection(TreeView tree, TreeViewItem item)
		{
			var selected = JobMap.SelectedJobMapCommands.ToList();
			IkbJobMapCommand cmd = item.Header as IkbJobMapCommand;
			if (selected.Contains(cmd))  // desync
			{
				selected.Remove(cmd);
			}
			else // sync
			{
				selected.Add(cmd);
			}
			// The anchor moves to the clicked item whether it was added to or removed from the
			// selection.
			UpdateAnchorItem(tree, item);
			JobMap.SetSelectedJobMapCommands(selected);
		}

		private void UpdateAnchorItem(TreeView tree, TreeViewItem item)
		{
			m_AnchorItem = item.Header as IkbJobMapCommand;
		}

		// Utility
		public static TreeView GetTree(TreeViewItem item)
		{
			// Returns null only when the item has no visual parent; once it has one, its ancestors
			// are expected to include a TreeView.
			DependencyObject obj = VisualTreeHelper.GetParent(item);
			if (obj == null) return null;

			while (!(obj is TreeView))
				obj = VisualTreeHelper.GetParent(obj);

			return obj as TreeView;
		}

		private void ExecutionIndicator_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue is a boxed bool, so true.Equals tests it without a cast. An indicator
			// becoming visible scrolls its row into view once the tree is loaded.
			if (true.Equals(e.NewValue))
			{
				TreeViewItem treeViewItem = FindTreeViewItem(sender);
				if (treeViewItem is not null)
				{
					TreeView treeCtrl = JobMapTree;
					if (treeCtrl is not null && treeCtrl.IsLoaded)
					{
						treeViewItem.BringIntoView();
					}
				}
			}
		}
		#endregion

		#region View Methods
		private IEventAggregator EventAggregator
		{
			get
			{
				// Resolved from IoC on first use and cached for later publishes.
				if (m_EventAggregator is null)
				{
					m_EventAggregator = IoC.Get<IEventAggregator>();
				}
				return m_EventAggregator;
			}
		}

		private void JobMapTree_MouseMove(object sender, MouseEventArgs e)
		{
			TreeView tt = sender as TreeView;
			// Hit-tests the row under the pointer. A valid position statement with at least one
			// position is highlighted, and a message is published only when the statement changes,
			// not on every move.
			var result = VisualTreeHelper.HitTest(tt, e.GetPosition(tt));
			IPositionStatement posStmt = null;
			if (result != null)
			{
				TreeViewItem treeViewItem = FindTreeViewItem(result.VisualHit);
				if (treeViewItem is not null)
				{
					var cmd = treeViewItem.Header as IkbJobMapCommand;
					if (cmd != null)
					{
						posStmt = cmd.Statement as IPositionStatement;
					}
				}
			}
			if (posStmt != null && posStmt.IsValid && posStmt.Positions.Count > 0)
			{
				if (m_focusShownFor != posStmt)
				{
					m_focusShownFor = posStmt;
					PickResult pr = new PickResult(SelectionTypes.PositionStatement, null, null, posStmt);
					PickMessage message = new PickMessage(pr, true);
					EventAggregator.Publish(message);
				}
			}
			else
			{
				// Leaving a position row clears the highlight once; later moves publish nothing
				// while m_focusShownFor stays null.
				if (m_focusShownFor != null)
				{
					m_focusShownFor = null;
					PickMessage message = new PickMessage();
					EventAggregator.Publish(message);
				}
			}
		}

		private void JobMapTree_MouseLeave(object sender, MouseEventArgs e)
		{
			// Leaving the tree clears any highlight, because no further MouseMove would do so.
			if (m_focusShownFor != null)
			{
				m_focusShownFor = null;
				PickMessage message = new PickMessage();
				EventAggregator.Publish(message);
			}
		}

		private void SuppressRangeMarkerMouseMovePropagation(object s, MouseEventArgs e)
		{
			// Marks MouseMove as handled so it stops bubbling past the element this handler is
			// attached to.
			e.Handled = true;
		}

		#endregion
	}
}
