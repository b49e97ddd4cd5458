// Stand-in for the host API (VisualComponents.UX.Shared): messages the plug-in publishes on or handles from the
// host's IEventAggregator, the layout-closing event data, and the 1-argument Publish the plug-in calls.
using System;
using Caliburn.Micro;

namespace VisualComponents.UX.Shared
{
    /// <summary>Shows or hides the host's move/rotate tool in the given mode.</summary>
    public class ToggleManipulationToolMessage
    {
        public bool ShowTool { get; set; }

        public ManipulationMode ManipulationMode { get; set; }
    }

    /// <summary>The host asks the running command-panel action to abort.</summary>
    public class RequestActionAbortMessage
    {
    }

    /// <summary>Tells the host that a long user interaction (e.g. a calculation) begins.</summary>
    public class BeginInteractionMessage
    {
    }

    /// <summary>Asks the host to show its command panel for an action.</summary>
    public class CommandPanelShowMessage
    {
        public CommandPanelShowMessage(ICommandPanelAction action)
        {
            Action = action;
        }

        public ICommandPanelAction Action { get; private set; }
    }

    /// <summary>Event data of IApplication.LayoutClosing.</summary>
    public class LayoutClosingEventArgs : EventArgs
    {
    }

    /// <summary>Host extension: publishes a message on the current thread.</summary>
    public static class EventAggregatorExtensions
    {
        public static void Publish(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.PublishOnCurrentThread(message);
        }
    }
}
