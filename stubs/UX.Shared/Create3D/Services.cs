// Stand-in for the host API (VisualComponents.Create3D): host services the plug-in gets from MEF/IoC and the
// messages/event data that go with them. LocalizationService (GetText answers the key; setting CurrentLanguage
// raises LanguageChanged), TeachContext (the active robot), ConsoleViewModel and MessageService (write to the
// process's console), UnitManager (no unit database), ConnectingLinesService (draws nothing), ApplicationContext;
// IMessageBoxService is an interface only (a dialog). Plain in-memory classes with MEF exports for the example
// host's container.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;

namespace VisualComponents.Create3D
{
    public class LanguageChangedEventArgs : EventArgs
    {
        public LanguageChangedEventArgs(string language)
        {
            Language = language;
        }

        public string Language { get; private set; }
    }

    public interface ILocalizationService
    {
        string CurrentLanguage { get; }
        event EventHandler<LanguageChangedEventArgs> LanguageChanged;
        string GetText(string key);
    }

    /// <summary>Localization without translation tables: GetText answers the key itself.</summary>
    [Export(typeof(ILocalizationService))]
    public class LocalizationService : ILocalizationService
    {
        private string m_CurrentLanguage = "en";

        public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        /// <summary>Language code; setting another one raises LanguageChanged.</summary>
        public string CurrentLanguage
        {
            get { return m_CurrentLanguage; }
            set
            {
                if (m_CurrentLanguage != value)
                {
                    m_CurrentLanguage = value;
                    EventHandler<LanguageChangedEventArgs> handler = LanguageChanged;
                    if (handler != null)
                    {
                        handler(this, new LanguageChangedEventArgs(value));
                    }
                }
            }
        }

        public string GetText(string key)
        {
            return key;
        }
    }

    public class ActiveRobotChangeEventArgs : EventArgs
    {
        public ActiveRobotChangeEventArgs(IRobot currentRobot)
        {
            CurrentRobot = currentRobot;
        }

        public IRobot CurrentRobot { get; private set; }
    }

    public interface ITeachContext
    {
        IRobot ActiveRobot { get; }
        IRobotFrame ActiveRobotTarget { get; }
        event EventHandler<ActiveRobotChangeEventArgs> ActiveRobotChanged;
    }

    /// <summary>The robot the user teaches. Setting ActiveRobot raises ActiveRobotChanged.</summary>
    [Export(typeof(ITeachContext))]
    public class TeachContext : ITeachContext
    {
        private IRobot m_ActiveRobot;

        public event EventHandler<ActiveRobotChangeEventArgs> ActiveRobotChanged;

        public IRobot ActiveRobot
        {
            get { return m_ActiveRobot; }
            set
            {
                if (m_ActiveRobot != value)
                {
                    m_ActiveRobot = value;
                    EventHandler<ActiveRobotChangeEventArgs> handler = ActiveRobotChanged;
                    if (handler != null)
                    {
                        handler(this, new ActiveRobotChangeEventArgs(value));
                    }
                }
            }
        }

        /// <summary>The active robot's current tool frame (null without an active robot).</summary>
        public IRobotFrame ActiveRobotTarget
        {
            get { return m_ActiveRobot == null || m_ActiveRobot.RobotController == null ? null : m_ActiveRobot.RobotController.CurrentTool; }
        }
    }

    public interface IConsoleViewModel
    {
        void AppendText(string text);
    }

    /// <summary>The host's output console: here the process's console.</summary>
    [Export(typeof(IConsoleViewModel))]
    public class ConsoleViewModel : IConsoleViewModel
    {
        public void AppendText(string text)
        {
            Console.WriteLine(text);
        }
    }

    public enum MessageLevel
    {
        Info,
        Warning,
        Error,
    }

    public interface IMessageService
    {
        void AppendMessage(string message, MessageLevel level);
    }

    /// <summary>The host's message panel: here the process's console, each message after its level.</summary>
    [Export(typeof(IMessageService))]
    public class MessageService : IMessageService
    {
        public void AppendMessage(string message, MessageLevel level)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    /// <summary>The host's message box with three custom button texts (a dialog; no stand-in implementation).</summary>
    public interface IMessageBoxService
    {
        MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, string yesText, string noText, string cancelText);
    }

    public interface IUnitFamily
    {
        string Quantity { get; }
    }

    public interface IUnit
    {
        double Magnitude { get; }
        IUnitFamily ContainedIn { get; }
    }

    public interface IUnitManager
    {
        IUnit FindUnit(string name);
    }

    /// <summary>The host's unit database; the stand-in has none, so no name is a known unit.</summary>
    [Export(typeof(IUnitManager))]
    public class UnitManager : IUnitManager
    {
        public IUnit FindUnit(string name)
        {
            return null;
        }
    }

    /// <summary>A statement drawn as a point of the connecting lines between robot positions.</summary>
    public interface IConnectingLinePoint
    {
    }

    public interface IConnectingLinesService
    {
        void BeginUpdate();
        void EndUpdate(bool redraw = true);
    }

    /// <summary>The host draws the lines between robot positions in its 3D view; the stand-in has no view to draw in.</summary>
    [Export(typeof(IConnectingLinesService))]
    public class ConnectingLinesService : IConnectingLinesService
    {
        public void BeginUpdate()
        {
        }

        public void EndUpdate(bool redraw = true)
        {
        }
    }

    public interface IApplicationContext
    {
    }

    [Export(typeof(IApplicationContext))]
    public class ApplicationContext : IApplicationContext
    {
    }

    /// <summary>Published by the host when the user selects an item of type T.</summary>
    public class ItemSelectedMessage<T>
    {
        public ItemSelectedMessage(T selectedObject)
        {
            SelectedObject = selectedObject;
        }

        public T SelectedObject { get; private set; }
    }

    public enum SelectionTypes
    {
        None,
        Component,
        Node,
        Feature,
        PositionStatement,
    }

    /// <summary>What a pick (in the 3D view or from the plug-in) hit.</summary>
    public class PickResult
    {
        public PickResult(SelectionTypes selectionType, ISimNode node, IFeature feature, object selectedObject)
        {
            Node = node;
            SelectedObject = selectedObject;
        }

        public ISimNode Node { get; private set; }
        public object SelectedObject { get; private set; }
    }

    /// <summary>Shows (or, empty, clears) a pick highlight in the host's 3D view.</summary>
    public class PickMessage
    {
        public PickMessage()
        {
        }

        public PickMessage(PickResult result, bool isPreview)
        {
            Result = result;
        }

        public PickResult Result { get; private set; }
    }

    public enum SimInterfaceFieldType
    {
        Joint,
        Signal,
        Other,
    }

    public class InterfaceConnectPostEventArgs : EventArgs
    {
    }

    public interface ISimInterfaceField : IPropertyContainer
    {
        SimInterfaceFieldType Type { get; }
    }

    public interface ISimInterfaceSection
    {
        IEnumerable<ISimInterfaceField> Fields { get; }
    }

    /// <summary>A connection point of a component (a behaviour), e.g. the joint import of a robot for external axes.</summary>
    public interface ISimInterface : IBehavior
    {
        IEnumerable<ISimInterfaceSection> Sections { get; }
        event EventHandler<InterfaceConnectPostEventArgs> Connected;
        event EventHandler<InterfaceConnectPostEventArgs> Disconnected;
    }
}
