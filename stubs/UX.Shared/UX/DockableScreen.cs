// Stand-in for the host API (VisualComponents.UX.Shared): dockable panes and the docking window manager.
// DockableScreen is a Caliburn Screen carrying the pane settings; DockAwareWindowManager is a plain in-memory
// list of panes (no docking UI: showing a pane registers it). WPF values (Orientation) are kept in object fields.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Caliburn.Micro;

namespace VisualComponents.UX.Shared
{
    /// <summary>Where the host docks a pane first.</summary>
    public enum DesiredPaneLocation
    {
        Right,
        Floating
    }

    /// <summary>A screen the host shows as a docking pane.</summary>
    public interface IDockableScreen
    {
        string PanelId { get; }
    }

    /// <summary>Base of the plug-in's docking panes.</summary>
    public class DockableScreen : Screen, IDockableScreen
    {
        private object m_PaneOrientation;

        public DesiredPaneLocation PaneLocation { get; set; }

        public bool IsPinned { get; set; }

        public Orientation PaneOrientation
        {
            get { return m_PaneOrientation == null ? default(Orientation) : (Orientation)m_PaneOrientation; }
            set { m_PaneOrientation = value; }
        }

        public int DesiredPanePosition { get; set; }

        public string TabGroupId { get; set; }

        public string ContextFilter { get; set; }

        public string PanelId { get; set; }

        public double Height { get; set; }
    }

    /// <summary>The host's window manager for docking panes.</summary>
    public interface IDockAwareWindowManager
    {
        IEnumerable<IDockableScreen> DockPanels { get; }
        void SetScreenVisibility(IDockableScreen screen, bool isVisible);
    }

    /// <summary>Plain window manager: the panes the host composed.</summary>
    [Export(typeof(IDockAwareWindowManager))]
    public class DockAwareWindowManager : IDockAwareWindowManager
    {
        private readonly ObservableCollection<IDockableScreen> m_DockPanels = new ObservableCollection<IDockableScreen>();

        public IEnumerable<IDockableScreen> DockPanels
        {
            get { return m_DockPanels; }
        }

        /// <summary>Registers a pane (the host does this for every exported IDockableScreen).</summary>
        public void AddDockPanel(IDockableScreen screen)
        {
            if (!m_DockPanels.Contains(screen))
            {
                m_DockPanels.Add(screen);
            }
        }

        /// <summary>The host shows or hides the pane; the stand-in, with no docking UI, only registers it.</summary>
        public void SetScreenVisibility(IDockableScreen screen, bool isVisible)
        {
            AddDockPanel(screen);
        }
    }
}
