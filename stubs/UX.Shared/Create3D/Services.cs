// Stand-in for the host API (VisualComponents.Create3D): host services the plug-in gets from MEF/IoC and the
// messages/event data that go with them. LocalizationService (GetText answers the key; setting CurrentLanguage
// raises LanguageChanged), TeachContext (the active robot), ConsoleViewModel and MessageService (collect what is
// written), UnitManager (a unit registry), ConnectingLinesService, ApplicationContext; IMessageBoxService is an
// interface only (a dialog). Plain in-memory classes with MEF exports for the example host's container.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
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
        public ActiveRobotChangeEventArgs(IRobot previousRobot, IRobot currentRobot)
        {
            PreviousRobot = previousRobot;
            CurrentRobot = currentRobot;
        }

        public IRobot PreviousRobot { get; private set; }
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
                    IRobot previous = m_ActiveRobot;
                    m_ActiveRobot = value;
                    EventHandler<ActiveRobotChangeEventArgs> handler = ActiveRobotChanged;
                    if (handler != null)
                    {
                        handler(this, new ActiveRobotChangeEventArgs(previous, value));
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

    /// <summary>The host's output console: collects the lines written to it.</summary>
    [Export(typeof(IConsoleViewModel))]
    public class ConsoleViewModel : IConsoleViewModel
    {
        private readonly StringBuilder m_Text = new StringBuilder();

        public string Text { get { return m_Text.ToString(); } }

        public void AppendText(string text)
        {
            m_Text.AppendLine(text);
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

    /// <summary>The host's message panel: collects the messages with their level.</summary>
    [Export(typeof(IMessageService))]
    public class MessageService : IMessageService
    {
        private readonly List<Tuple<string, MessageLevel>> m_Messages = new List<Tuple<string, MessageLevel>>();

        public IList<Tuple<string, MessageLevel>> Messages { get { return m_Messages.AsReadOnly(); } }

        public void AppendMessage(string message, MessageLevel level)
        {
            m_Messages.Add(Tuple.Create(message, level));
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

    /// <summary>A unit (e.g. "mm" of quantity "Distance", magnitude relative to the quantity's base unit).</summary>
    public class Unit : IUnit, IUnitFamily
    {
        public Unit(string name, string quantity, double magnitude)
        {
            Name = name;
            Quantity = quantity;
            Magnitude = magnitude;
        }

        public string Name { get; private set; }
        public string Quantity { get; private set; }
        public double Magnitude { get; private set; }
        public IUnitFamily ContainedIn { get { return this; } }
    }

    /// <summary>A unit registry; FindUnit answers the registered unit of that name or null.</summary>
    [Export(typeof(IUnitManager))]
    public class UnitManager : IUnitManager
    {
        private readonly List<Unit> m_Units = new List<Unit>();

        public IList<Unit> Units { get { return m_Units; } }

        public IUnit FindUnit(string name)
        {
            return m_Units.FirstOrDefault(u => u.Name == name);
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

    /// <summary>Draws the lines between robot positions; updates between BeginUpdate and EndUpdate redraw once.</summary>
    [Export(typeof(IConnectingLinesService))]
    public class ConnectingLinesService : IConnectingLinesService
    {
        /// <summary>Nesting depth of BeginUpdate.</summary>
        public int UpdateDepth { get; private set; }

        /// <summary>How many times the lines were redrawn.</summary>
        public int RedrawCount { get; private set; }

        public void BeginUpdate()
        {
            UpdateDepth++;
        }

        public void EndUpdate(bool redraw = true)
        {
            if (UpdateDepth > 0 && --UpdateDepth == 0 && redraw)
            {
                RedrawCount++;
            }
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
            SelectionType = selectionType;
            Node = node;
            Feature = feature;
            SelectedObject = selectedObject;
        }

        public SelectionTypes SelectionType { get; private set; }
        public ISimNode Node { get; private set; }
        public IFeature Feature { get; private set; }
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
            IsPreview = isPreview;
        }

        public PickResult Result { get; private set; }
        public bool IsPreview { get; private set; }
    }

    public enum SimInterfaceFieldType
    {
        Joint,
        Signal,
        Other,
    }

    public class InterfaceConnectPostEventArgs : EventArgs
    {
        public InterfaceConnectPostEventArgs(ISimInterface otherInterface)
        {
            OtherInterface = otherInterface;
        }

        public ISimInterface OtherInterface { get; private set; }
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
