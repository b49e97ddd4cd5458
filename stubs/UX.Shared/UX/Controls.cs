// Stand-in for the host API (VisualComponents.UX.Shared, .UX.Controls): WPF controls the plug-in's XAML uses
// (ExtendedTextBox, UriEditor) and a tree view helper. WPF only; compiled, not run here.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace VisualComponents.UX.Shared
{
    /// <summary>The host's text box.</summary>
    public class ExtendedTextBox : TextBox
    {
    }

    /// <summary>A file path field with a browse button: Uri is the chosen file, Filter the file dialog filter.
    /// After a browse it raises ResourceBrowseCompleted with the file path as Source.</summary>
    public class UriEditor : ContentControl
    {
        public static readonly DependencyProperty UriProperty = DependencyProperty.Register(
            "Uri", typeof(string), typeof(UriEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
            "Filter", typeof(string), typeof(UriEditor), new PropertyMetadata(null));

        public static readonly RoutedEvent ResourceBrowseCompletedEvent = EventManager.RegisterRoutedEvent(
            "ResourceBrowseCompleted", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(UriEditor));

        public UriEditor()
        {
            TextBox text = new TextBox();
            text.SetBinding(TextBox.TextProperty, new Binding("Uri") { Source = this, Mode = BindingMode.TwoWay });
            Button browse = new Button { Content = "...", MinWidth = 24 };
            browse.Click += (sender, e) => Browse();
            DockPanel.SetDock(browse, Dock.Right);
            DockPanel panel = new DockPanel();
            panel.Children.Add(browse);
            panel.Children.Add(text);
            Content = panel;
        }

        public event RoutedEventHandler ResourceBrowseCompleted
        {
            add { AddHandler(ResourceBrowseCompletedEvent, value); }
            remove { RemoveHandler(ResourceBrowseCompletedEvent, value); }
        }

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public string Filter
        {
            get { return (string)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>The chosen file: what a handler of ResourceBrowseCompleted reads from the event's source.</summary>
        public override string ToString()
        {
            return Uri;
        }

        /// <summary>Lets the user choose a file; sets Uri and raises ResourceBrowseCompleted.</summary>
        public void Browse()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (!string.IsNullOrEmpty(Filter))
            {
                dialog.Filter = Filter;
            }
            if (dialog.ShowDialog() == true)
            {
                Uri = dialog.FileName;
                RaiseEvent(new RoutedEventArgs(ResourceBrowseCompletedEvent, dialog.FileName));
            }
        }
    }
}

namespace VisualComponents.UX.Controls
{
    public static class TreeviewHelper
    {
        /// <summary>Expands the way to <paramref name="item"/> in the tree and scrolls its item into view.</summary>
        public static bool BringTreeViewItemIntoView(TreeView treeView, object item)
        {
            if (treeView == null || item == null)
            {
                return false;
            }
            return BringIntoView(treeView, item);
        }

        private static bool BringIntoView(ItemsControl parent, object item)
        {
            TreeViewItem container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (container != null)
            {
                container.BringIntoView();
                return true;
            }
            foreach (object child in parent.Items)
            {
                TreeViewItem childContainer = parent.ItemContainerGenerator.ContainerFromItem(child) as TreeViewItem;
                if (childContainer == null)
                {
                    continue;
                }
                bool wasExpanded = childContainer.IsExpanded;
                childContainer.IsExpanded = true;
                childContainer.UpdateLayout();
                if (BringIntoView(childContainer, item))
                {
                    return true;
                }
                childContainer.IsExpanded = wasExpanded;
            }
            return false;
        }
    }
}
