/*
 * Adds drag-and-drop reordering to ItemsControls through two boolean attached properties, whose
 * change callbacks hook mouse and drag events to one shared, lazily created instance. Pressing on
 * a tree item captures the current command selection in program order, and moving past the pressed
 * item's header starts a modal DoDragDrop with that list as its data. While the pointer is over a
 * target, the enter and over handlers check parent and child rules, set the effect, place a
 * highlight adorner, scroll near the edges and start a timer that expands the hovered command. On
 * drop, the statements are moved into the target's scope one after another, and the adorner and
 * any pending expansion are cleared. All drag state lives in instance fields, so only one drag is
 * tracked at a time.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMapCommands;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.Views
{
    /// <summary>
    /// Every attached control is served by the single object from Instance, so the fields at the
    /// bottom describe whichever drag is in progress, across all controls.
    /// </summary>
    public class DragDropHelper
    {
        #region "Constructor"
        public DragDropHelper()
        {
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// Created on first access and reused afterwards, so the delegates removed with -= in the
        /// change callbacks are bound to the same object as those added with +=, and removal
        /// matches.
        /// </summary>
        private static DragDropHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DragDropHelper();
                }
                return instance;
            }
        }
        #endregion

        #region "Attached Properties"
        /// <summary>
        /// Setting this to true on an ItemsControl hooks the left-button down, left-button up and
        /// move preview handlers; elements that are not ItemsControls are ignored.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDropHelper),
            new UIPropertyMetadata(false, IsDragSourceChanged));

        public static bool GetIsDragSource(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDragSourceProperty, value);
        }

        /// <summary>
        /// Setting this to true turns AllowDrop on and hooks the four preview drag handlers;
        /// setting it to false reverses both.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDropHelper),
            new UIPropertyMetadata(false, IsDropTargetChanged));

        public static bool GetIsDropTarget(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDropTargetProperty, value);
        }

        public static readonly DependencyProperty DragDropTemplateProperty =
            DependencyProperty.RegisterAttached("DragDropTemplate", typeof(DataTemplate), typeof(DragDropHelper), new UIPropertyMetadata(null));

        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
        }

        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragDropTemplateProperty, value);
        }
        #endregion

        #region "Attached Property Changed"
        /// <summary>
        /// WPF calls this only when the value actually changes, so each false-to-true change adds
        /// the three handlers once, and the matching true-to-false change removes them.
        /// </summary>
        private static void IsDragSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl element = obj as ItemsControl;
            if (element != null)
            {
                if ((bool)e.NewValue == true)
                {
                    element.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
                    element.PreviewMouseMove += Instance.DragSource_PreviewMouseMove;
                }
                else
                {
                    element.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                    element.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                    element.PreviewMouseMove -= Instance.DragSource_PreviewMouseMove;
                }
            }
        }

        private static void IsDropTargetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl itemsControl = obj as ItemsControl;
            if (itemsControl != null)
            {
                if ((bool)e.NewValue == true)
                {
                    itemsControl.AllowDrop = true;
                    itemsControl.PreviewDrop += Instance.DropTarget_PreviewDrop;
                    itemsControl.PreviewDragEnter += Instance.DropTarget_PreviewDragEnter;
                    itemsControl.PreviewDragOver += Instance.DropTarget_PreviewDragOver;
                    itemsControl.PreviewDragLeave += Instance.DropTarget_PreviewDragLeave;
                }
                else
                {
                    itemsControl.AllowDrop = false;
                    itemsControl.PreviewDrop -= Instance.DropTarget_PreviewDrop;
                    itemsControl.PreviewDragEnter -= Instance.DropTarget_PreviewDragEnter;
                    itemsControl.PreviewDragOver -= Instance.DropTarget_PreviewDragOver;
                    itemsControl.PreviewDragLeave -= Instance.DropTarget_PreviewDragLeave;
                }
            }
        }
        #endregion

        #region "Drag and Drop Helper Methods"
        // helper methods
        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the source control, its window and the press position, then resolves the
            // pressed item: first the container that ContainerFromElement finds, then the nearest
            // TreeViewItem, which replaces it.
            sourceItemsControl = (ItemsControl)sender;
            Visual visual = e.OriginalSource as Visual;
            topWindow = Window.GetWindow(sourceItemsControl);
            initialMousePosition = e.GetPosition(topWindow);
            object data = null;

            // Find source container
            sourceItemContainer = sourceItemsControl.ContainerFromElement(visual) as FrameworkElement;

            // Get the data object from the selected item
            if (sourceItemContainer != null)
            {
                data = sourceItemContainer.DataContext;
            }

            // The innermost TreeViewItem wins, so pressing on a nested child selects that child
            // and not the top-level container of the root control.
            var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (tree != null)
            {
                sourceItemContainer = tree;
                data = tree.DataContext;
            }

            // A drag is armed only when the press lands on a command that has a job map with a
            // non-empty selection; otherwise the method returns without setting draggedData.
            IkbJobMapCommand pressedCommand = data as IkbJobMapCommand;
            if (pressedCommand != null)
            {
                if (pressedCommand.Jobmap == null)
                {
                    return;
                }

                if (pressedCommand.Jobmap.SelectedJobMapCommands.Count == 0)
                {
                    return;
                }

                // The pressed command only supplies the job map; the dragged list is the whole
                // current selection, copied by ToList so that later selection changes don't alter
                // it.
                var jmcs = pressedCommand.Jobmap.SelectedJobMapCommands.ToList();
                OrderList(pressedCommand.Jobmap, ref jmcs);

                // Set the drag data
                draggedData = jmcs;
            }
        }

        /// <summary>
        /// Rebuilds the list in program order: the main routine first, then each routine in
        /// Program.Routines, and each routine's own command comes before its statements. Only
        /// commands reached by this walk end up in the result. Example: selection [C, A], where A
        /// comes before C in the main routine, becomes [A, C].
        /// </summary>
        private void OrderList(JobMapViewModel jobmap, ref List<IkbJobMapCommand> jmcs)
        {
            var ordered = new List<IkbJobMapCommand>(jmcs.Count);

            // main routine is always main routine
            var jobmapCommandMain = jobmap.GetJobmapCommand(jobmap.Program.MainRoutine);
            // Contains compares against the selected list, so GetJobmapCommand must return command
            // objects equal to those held in the selection for a match.
            if (jmcs.Contains(jobmapCommandMain))
            {
                ordered.Add(jobmapCommandMain);
            }
            OrderListRecursiveScope(jobmap.Program.MainRoutine, ref ordered, jmcs, jobmap);

            // other routines remain in the same structure
            foreach (var routine in jobmap.Program.Routines)
            {
                var jobmapCommand = jobmap.GetJobmapCommand(routine);
                if (jmcs.Contains(jobmapCommand))
                {
                    ordered.Add(jobmapCommand);
                }
                OrderListRecursiveScope(routine, ref ordered, jmcs, jobmap);
            }

            // Through ref, this replaces the caller's list with the ordered one.
            jmcs = ordered;
        }

        /// <summary>
        /// Depth-first, pre-order walk: each statement is added before anything nested in it, and
        /// an if statement contributes its then scope before its else scope. Example: [If(then: X,
        /// else: Y), Z] yields If, X, Y, Z for whichever of them are selected.
        /// </summary>
        private void OrderListRecursiveScope(VisualComponents.Create3D.IStatementScope scope, ref List<IkbJobMapCommand> result, List<IkbJobMapCommand> jmcs, JobMapViewModel jobmap)
        {
            foreach (var stmt in scope.Statements)
            {
                var jobmapCommand = jobmap.GetJobmapCommand(stmt);
                if (jmcs.Contains(jobmapCommand))
                {
                    result.Add(jobmapCommand);
                }

                // The scope test comes first, so a statement that is both a scope and an if
                // statement is walked only as a scope.
                if (stmt is VisualComponents.Create3D.IStatementScope)
                {
                    OrderListRecursiveScope((VisualComponents.Create3D.IStatementScope)stmt, ref result, jmcs, jobmap);
                }
                else if (stmt is VisualComponents.Create3D.IIfStatement)
                {
                    OrderListRecursiveScope(((VisualComponents.Create3D.IIfStatement)stmt).ThenScope, ref result, jmcs, jobmap);
                    OrderListRecursiveScope(((VisualComponents.Create3D.IIfStatement)stmt).ElseScope, ref result, jmcs, jobmap);
                }
            }
        }

        /// <summary>
        /// Runs only while a drag is armed. The position is taken relative to the pressed container
        /// and compared with the header size of the tree item under the pointer; any coordinate
        /// outside those bounds, for example Y below 0, starts the drag.
        /// </summary>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (draggedData != null)
            {
                System.Windows.Point currentPosition = e.GetPosition(sourceItemContainer);
                var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
                // Over anything that is not a tree item, no drag starts on this move.
                if (tree == null)
                {
                    return;
                }

                FrameworkElement hdr = GetHeaderControl(tree);

                // Check if mouse is outside header control actual dimensions
                bool outside = currentPosition.X < 0 || currentPosition.X > hdr.ActualWidth ||
                               currentPosition.Y < 0 || currentPosition.Y > hdr.ActualHeight;

                if (outside)
                {
                    // Mouse has moved outside of the source item.
                    initialMouseOffset = initialMousePosition - new Point(0, 0);

                    // The list is stored under the custom format name, which is how the drop-side
                    // handlers recognize it through GetData(format.Name).
                    var data = new DataObject(format.Name, draggedData);
                    // The window's own AllowDrop and handlers are restored after the drag. Over a
                    // drop target the preview handlers mark the event handled, so these window
                    // handlers only set the effect elsewhere, where they report None.
                    var allowDrop = topWindow.AllowDrop;

                    // so we can show a drag adorner
                    topWindow.AllowDrop = true;
                    topWindow.DragEnter += TopWindow_DragEnter;
                    topWindow.DragOver += TopWindow_DragOver;
                    topWindow.DragLeave += TopWindow_DragLeave;

                    // DoDragDrop blocks until the drop or the cancel, so the cleanup below runs
                    // after every drag, whatever its outcome.
                    DragDropEffects effects = DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);

                    // remove drag adorner
                    RemoveDraggedAdorner();
                    // Clears the pending command, so a timer tick after the drag does nothing.
                    Unexpand();

                    // revoke settings
                    topWindow.AllowDrop = allowDrop;
                    topWindow.DragEnter -= TopWindow_DragEnter;
                    topWindow.DragOver -= TopWindow_DragOver;
                    topWindow.DragLeave -= TopWindow_DragLeave;

                    // Disarms, so the next move does not start a second drag.
                    draggedData = null;
                }
            }
        }

        /// <summary>
        /// A release before the pointer leaves the header disarms the drag, so a plain click never
        /// starts one.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            draggedData = null;
        }

        /// <summary>
        /// Stores the target control, which DecideDropTarget reads, and lets it set Effects to None
        /// for a rejected target. Only an accepted list gets the insertion adorner and the Move
        /// effect. Entering a tree item restarts the expand timer for that item's command.
        /// Otherwise the event is only marked handled.
        /// </summary>
        private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            targetItemsControl = (ItemsControl)sender;

            // Check the drag data format
            object draggedItem = e.Data.GetData(format.Name);
            // Must run before the Effects test below, because this is where a rejected target
            // becomes None.
            DecideDropTarget(e);

            // Check the drop operation
            if ((draggedItem != null) && (e.Effects != DragDropEffects.None) && (draggedItem is List<IkbJobMapCommand>))
            {
                // show drag adorner
                ShowDraggedAdorner(e.GetPosition(topWindow));

                // create insertion adorner
                CreateInsertionAdorner();
                e.Effects = DragDropEffects.Move;

                var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
                if (tree != null)
                {
                    // show insertion adorner
                    UpdateInsertionAdornerPosition(e.GetPosition(tree));

                    // expand tree
                    IkbJobMapCommand dm = tree.Header as IkbJobMapCommand;
                    if (dm != null)
                    {
                        Expand(dm);
                    }
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Validates again on every move because the item under the pointer changes. The adorner is
        /// created only in the enter handler; here only its cursor position is updated.
        /// </summary>
        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Check the drag data format
            object draggedItem = e.Data.GetData(format.Name);
            DecideDropTarget(e);

            // Check the drop operation
            if ((draggedItem != null) && (e.Effects != DragDropEffects.None))
            {
                // show drag adorner
                ShowDraggedAdorner(e.GetPosition(topWindow));

                var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
                if (tree != null)
                {
                    // show insertion adorner
                    UpdateInsertionAdornerPosition(e.GetPosition(tree));
                }
            }

            // auto scroll
            autoscroll(sender, e);

            // Always handled, so the window's DragOver, which sets None, is not reached while the
            // pointer is over this control.
            e.Handled = true;
        }

        /// <summary>
        /// Within 60 px of the control's top or bottom edge, each DragOver moves the first
        /// ScrollViewer found in its visual tree by 20 px. Example: with ActualHeight 400, a
        /// pointer at Y 350 is past 340, so the offset grows by 20. It repeats with each DragOver
        /// while the pointer stays in the band.
        /// </summary>
        private void autoscroll(object sender, DragEventArgs e)
        {
            // Scroll
            FrameworkElement treeView = sender as FrameworkElement;
            if (treeView == null)
            {
                return;
            }
            // Get scrollviewer
            var tvScrollViewer = GetFirstVisualChild<ScrollViewer>(treeView);
            if (tvScrollViewer == null)
            {
                return;
            }

            double scrollMargin = 60.0;
            double scrollMouseY = e.GetPosition(treeView).Y;
            double scrollPos = 20;

            if (scrollMouseY < scrollMargin)
            {
                // Scroll Up
                tvScrollViewer.ScrollToVerticalOffset(tvScrollViewer.VerticalOffset - scrollPos);
            }
            else if (scrollMouseY > treeView.ActualHeight - scrollMargin)
            {
                // Scroll Down
                tvScrollViewer.ScrollToVerticalOffset(tvScrollViewer.VerticalOffset + scrollPos);
            }
        }

        /// <summary>
        /// The outcome depends on the target: a target that is itself in the dragged list changes
        /// nothing; a DummyCmd target gets the list at index 0 of its parent's scope or routine;
        /// any other command gets the list placed above or below it, depending on which half of its
        /// header the pointer is in.
        /// </summary>
        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            var jmcs = e.Data.GetData(format.Name) as List<IkbJobMapCommand>;
            if (jmcs != null && (e.Effects != DragDropEffects.None))
            {
                try
                {
                    var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
                    if (tree != null)
                    {
                        if (tree.Header is IkbJobMapCommand dropTarget)
                        {

                            if (jmcs.Contains(dropTarget))
                            {
                                // sorting within same list does not work - so do nothing
                                return;
                            }
                            // do not insert, but append below
                            else if (dropTarget is DummyCmd)
                            {
                                // Reversed because each statement is moved to index 0, which
                                // pushes the earlier ones down. For [A, B, C], moving C, then B,
                                // then A to 0 leaves A, B, C in that order at the top.
                                jmcs.Reverse();
                                var parent = dropTarget.Parent;

                                // main is changed from jobmap to first routine in this scope - so append below first routine
                                if (parent is RoutineWrapperCmd)
                                {
                                    var routine = parent.EncapsulatedObject as VisualComponents.Create3D.IRoutine;
                                    foreach (var dm in jmcs)
                                    {
                                        routine.MoveStatement(dm.Statement, 0);
                                    }
                                    return;
                                }

                                foreach (var dmd in jmcs)
                                {
                                    parent.Scope.MoveStatement(dmd.Statement, 0);
                                }
                                return;
                            }

                            // Without a PART_Header element nothing is moved, because the
                            // half-height test below needs its size.
                            var header = GetHeaderControl(tree);
                            if (header != null)
                            {
                                var droptargetStatement = dropTarget.Statement;
                                bool draggedBeforeDrop;
                                bool draggedAfterDrop;

                                // index
                                int index = 0;

                                System.Windows.Point point = e.GetPosition(tree);

                                // some info has been lost now...?
                                if (dropTarget.Parent == null)
                                {
                                    return;
                                }

                                // get the scope in which the dm is dropped
                                var scope = dropTarget.Parent.Scope;

                                // True when the pointer is in the upper half of the header, for
                                // example Y 8 in a 20 px header; then the first statement goes
                                // above the target, otherwise below it.
                                bool verticalTop = point.Y < header.ActualHeight / 2;

                                // move data statements
                                foreach (var jmc in jmcs)
                                {
                                    var dragStatement = jmc.Statement;

                                    // The offset is 0 for above and 1 for below. Within a shared
                                    // scope, it becomes -1 above when the dragged statement
                                    // currently precedes the target, and 0 below when it does not
                                    // follow it. Example: in [D, T], dropping D below T gives
                                    // IndexOf(T) + 0 = 1, and dropping it above gives 1 - 1 = 0.
                                    index = verticalTop ? 0 : 1;

                                    if (InSameScope(dragStatement, droptargetStatement, out draggedBeforeDrop, out draggedAfterDrop))
                                    {
                                        if (verticalTop && draggedAfterDrop)
                                        {
                                            index = -1;
                                        }
                                        else if (!verticalTop && !draggedBeforeDrop)
                                        {
                                            index = 0;
                                        }
                                    }

                                    scope.MoveStatement(jmc.Statement, scope.Statements.IndexOf(droptargetStatement) + index);

                                    // get new droptarget
                                    droptargetStatement = jmc.Statement;

                                    // further data statements are inserted below (inserted statement)
                                    verticalTop = false;

                                }

                            }
                        }
                    }
                }
                finally
                {
                    // remove effects
                    RemoveDraggedAdorner();
                    // Because this is in finally, the cleanup also runs on the early returns for
                    // the same-list and DummyCmd cases, and if a move throws.
                    RemoveInsertionAdorner();
                    Unexpand();
                    e.Handled = true;
                }

            }

            e.Handled = true;
        }

        /// <summary>
        /// Looks up the template part named PART_Header in the item's own template; the result is
        /// null when there is no element of that name or it is not a FrameworkElement.
        /// </summary>
        private FrameworkElement GetHeaderControl(TreeViewItem item)
        {
            return item.Template.FindName("PART_Header", item) as FrameworkElement;
        }

        /// <summary>
        /// Reports whether both statements share a parent scope, or the same routine when that
        /// scope is null for both, and how they are placed. draggedBeforeDrop is true when the
        /// target's index is lower, meaning the dragged statement currently comes after it;
        /// draggedAfterDrop is the reverse. Example: dragged at 4 and target at 1 gives
        /// draggedBeforeDrop true. A DummyCmd target always counts as a different scope.
        /// </summary>
        private bool InSameScope(VisualComponents.Create3D.IStatement dragStatement, VisualComponents.Create3D.IStatement dropStatement, out bool draggedBeforeDrop, out bool draggedAfterDrop)
        {
            draggedBeforeDrop = false;
            draggedAfterDrop = false;
            // empty
            if (dropStatement is DummyCmd)
            {
                return false;
            }

            if (dragStatement.ParentScope == dropStatement.ParentScope)
            {
                // same statement scope - same auto program
                if (dragStatement.ParentScope != null)
                {
                    int dd = dragStatement.ParentScope.Statements.IndexOf(dropStatement);
                    int dg = dragStatement.ParentScope.Statements.IndexOf(dragStatement);

                    draggedBeforeDrop = dd < dg;
                    draggedAfterDrop = dd > dg;
                    return true;
                }

                if (dragStatement.Routine == dropStatement.Routine)
                {
                    int dd = dragStatement.Routine.Statements.IndexOf(dropStatement);
                    int dg = dragStatement.Routine.Statements.IndexOf(dragStatement);

                    draggedBeforeDrop = dd < dg;
                    draggedAfterDrop = dd > dg;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the insertion highlight is removed here. The pending expansion stays until the drag
        /// ends or another item is entered.
        /// </summary>
        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Check the drag data format
            object draggedItem = e.Data.GetData(format.Name);

            // Check the drop operation
            if (draggedItem != null)
            {
                RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Checks the dragged list against the command under the pointer. On success it keeps that
        /// TreeViewItem as the adorner target; otherwise it clears the target and sets Effects to
        /// None, which the enter, over and drop handlers check. When the pointer is not over a tree
        /// item, the check runs against a null parent.
        /// </summary>
        private void DecideDropTarget(DragEventArgs e)
        {
            int id = targetItemsControl.Items.Count;

            object draggedItem = e.Data.GetData(format.Name);

            object dropItem = null;
            var tree = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (tree != null)
            {
                dropItem = tree.Header as IkbJobMapCommand;
            }

            if (IsDropDataTypeAllowed(draggedItem, dropItem))
            {
                targetItemContainer = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            }
            else
            {
                targetItemContainer = null;
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Each dragged command must accept the target's parent, that parent (when there is one)
        /// must accept each command, and no dragged command may be an ancestor of the target, which
        /// would put a node inside its own subtree. One failing command rejects the whole list; an
        /// empty list passes. The target's parent is tested because a drop places the list beside
        /// the target, in that parent's scope.
        /// </summary>
        private bool IsDropDataTypeAllowed(object draggedItem, object dropItem)
        {
            // compare correct data type
            var listok = draggedItem != null && (draggedItem is List<IkbJobMapCommand>);
            if (!listok)
            {
                return false;
            }

            // get parent
            var dm = dropItem as IkbJobMapCommand;
            var parent = dm != null ? dm.Parent : null;

            var jmcs = draggedItem as List<IkbJobMapCommand>;
            foreach (var jmc in jmcs)
            {
                if (!jmc.CanHaveAsParent(parent))
                {
                    return false;
                }

                // check if parent allows this child inside
                if (parent != null && !parent.CanHaveAsChild(jmc))
                {
                    return false;
                }

                if (jmc.IsParentOf(dm))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Effects None here means a release outside any drop target ends DoDragDrop without a
        /// move.
        /// </summary>
        private void TopWindow_DragEnter(object sender, DragEventArgs e)
        {
            ShowDraggedAdorner(e.GetPosition(topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void TopWindow_DragOver(object sender, DragEventArgs e)
        {
            ShowDraggedAdorner(e.GetPosition(topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void TopWindow_DragLeave(object sender, DragEventArgs e)
        {
            RemoveDraggedAdorner();
            e.Handled = true;
        }

        private void ShowDraggedAdorner(System.Windows.Point currentPosition)
        {
        }

        private void RemoveDraggedAdorner()
        {
        }

        /// <summary>
        /// Replaces any existing highlight, so at most one adorner is attached at a time. When
        /// there is no valid target container, nothing is created and any earlier adorner stays.
        /// </summary>
        private void CreateInsertionAdorner()
        {
            if (targetItemContainer != null)
            {
                // It's an ItemsControl
                if (insertionAdorner != null)
                {
                    RemoveInsertionAdorner();
                }
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(targetItemContainer);
                insertionAdorner = new HighlightAdorner(targetItemContainer, layer);
            }
        }

        /// <summary>
        /// Takes the pointer position relative to the hovered tree item and forces a redraw so the
        /// highlight follows the pointer; does nothing when no adorner exists.
        /// </summary>
        private void UpdateInsertionAdornerPosition(System.Windows.Point cursorposition)
        {
            if (insertionAdorner != null)
            {
                insertionAdorner.CursorPosition = cursorposition;
                insertionAdorner.InvalidateVisual();
            }
        }

        /// <summary>
        /// Detaching and then clearing the field makes later position updates do nothing and lets a
        /// new adorner be created.
        /// </summary>
        private void RemoveInsertionAdorner()
        {
            if (insertionAdorner != null)
            {
                insertionAdorner.Detach();
                insertionAdorner = null;
            }
        }
        #endregion

        #region "Utility Methods"
        /// <summary>
        /// Walks up the visual parents, starting with the element itself, so an element that is
        /// already a T is returned as is; returns null when no ancestor is a T.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, and
        /// those before the next sibling. The first match wins, and the result is null when nothing
        /// matches or the input is null.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    T childOfChild = GetFirstVisualChild<T>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each call restarts one reused timer at 1500 ms for the newest hovered command. Only the
        /// item hovered last is expanded, and only after a full interval since it was entered. The
        /// -= before the += keeps exactly one Elapsed handler, however often this runs.
        /// </summary>
        private void Expand(IkbJobMapCommand cmcvm)
        {
            if (cmcvm == null)
            {
                return;
            }

            if (m_expandTimer == null)
            {
                m_expandTimer = new Timer();
            }
            m_expandTimer.Stop();

            m_expandTimer.Interval = 1500;
            m_expandTimer.Elapsed -= ExpandTimer_Elapsed;
            m_expandTimer.Elapsed += ExpandTimer_Elapsed;
            m_openCommand = cmcvm;
            m_expandTimer.Start();
        }

        /// <summary>
        /// Stopping first makes the timer fire once per Expand; the tick does nothing if Unexpand
        /// has already cleared the command.
        /// </summary>
        private void ExpandTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_expandTimer.Stop();
            topWindow.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (m_openCommand == null)
                {
                    return;
                }
                m_openCommand.IsExpanded = true;
            }));
        }

        /// <summary>
        /// The timer is left running; its next tick finds no command and stops.
        /// </summary>
        private void Unexpand()
        {
            m_openCommand = null;
        }
        #endregion

        #region "Private variables"
        /// <summary>
        /// Relative to the top window, taken at the moment of the press.
        /// </summary>
        private Point initialMousePosition;
        private Vector initialMouseOffset;
        /// <summary>
        /// Non-null only between a press that arms a drag and the release or the end of DoDragDrop;
        /// it holds the ordered list of commands placed in the DataObject.
        /// </summary>
        private object draggedData;
        /// <summary>
        /// At most one highlight adorner at a time, attached to the container chosen on drag enter.
        /// </summary>
        private HighlightAdorner insertionAdorner;
        private Window topWindow;
        private ItemsControl sourceItemsControl;
        private FrameworkElement sourceItemContainer;
        private ItemsControl targetItemsControl;
        /// <summary>
        /// The TreeViewItem that DecideDropTarget last accepted, or null when the target was
        /// rejected.
        /// </summary>
        private FrameworkElement targetItemContainer;
        #endregion

        private static DragDropHelper instance;
        /// <summary>
        /// The command the expand timer will open when it fires; null means the next tick does
        /// nothing.
        /// </summary>
        private IkbJobMapCommand m_openCommand;
        private Timer m_expandTimer;
        /// <summary>
        /// Every handler uses this one format name both to store and to read the dragged list, so
        /// GetData returns null for drag data that lacks it.
        /// </summary>
        private DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");
    }

}
