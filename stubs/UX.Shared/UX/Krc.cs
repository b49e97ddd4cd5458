// Stand-in for the host API (VisualComponents.UX.Krc): the host's link to real/virtual robot controllers.
// Plain in-memory classes: KrcWorld holds the connected KrcRobots; a KrcRobot keeps its connection state, the
// files uploaded to it and its position data items. No controller link: nothing is loaded or run on a controller.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Krc
{
    /// <summary>Connection/program state of a controller; values after Connecting mean "connected".</summary>
    public enum KrcConnectionStatus
    {
        None,
        Disconnected,
        Connecting,
        Connected,
        BootMode,
        Syncing,
        Loading,
        NoProgram,
        Ready,
        Off,
        Started,
        Running,
        Operating,
        Ended
    }

    /// <summary>The states of KrcRobot.ConnectionStatus by name.</summary>
    public static class KrcStatus
    {
        public const KrcConnectionStatus None = KrcConnectionStatus.None;
        public const KrcConnectionStatus Disconnected = KrcConnectionStatus.Disconnected;
        public const KrcConnectionStatus Connecting = KrcConnectionStatus.Connecting;
        public const KrcConnectionStatus Connected = KrcConnectionStatus.Connected;
        public const KrcConnectionStatus BootMode = KrcConnectionStatus.BootMode;
        public const KrcConnectionStatus Syncing = KrcConnectionStatus.Syncing;
        public const KrcConnectionStatus Loading = KrcConnectionStatus.Loading;
        public const KrcConnectionStatus NoProgram = KrcConnectionStatus.NoProgram;
        public const KrcConnectionStatus Ready = KrcConnectionStatus.Ready;
        public const KrcConnectionStatus Off = KrcConnectionStatus.Off;
        public const KrcConnectionStatus Started = KrcConnectionStatus.Started;
        public const KrcConnectionStatus Running = KrcConnectionStatus.Running;
        public const KrcConnectionStatus Operating = KrcConnectionStatus.Operating;
        public const KrcConnectionStatus Ended = KrcConnectionStatus.Ended;
    }

    /// <summary>Something of a controller link the host can select.</summary>
    public interface IKrcItem
    {
    }

    /// <summary>The 3D object that shows a controller data item in the world.</summary>
    public class KrcSimObject
    {
        public bool IsVisible { get; set; }
    }

    /// <summary>A named data item (e.g. a position) read from a controller.</summary>
    public class KrcDataItem
    {
        public KrcDataItem(string name, KrcSimObject simObject)
        {
            Name = name;
            SimObject = simObject;
        }

        public string Name { get; private set; }

        public KrcSimObject SimObject { get; private set; }
    }

    /// <summary>One recorded step of a controller: joint values, or a signal change.</summary>
    public class RecordingEntry
    {
        public enum RecordingEntryType
        {
            Joints,
            Signal
        }

        public RecordingEntry(IList<double> jointValues)
        {
            EntryType = RecordingEntryType.Joints;
            JointValues = jointValues;
        }

        public RecordingEntry(int signalPort, bool signalValue)
        {
            EntryType = RecordingEntryType.Signal;
            JointValues = new double[0];
            SignalPort = signalPort;
            SignalValue = signalValue;
        }

        public RecordingEntryType EntryType { get; private set; }

        public IList<double> JointValues { get; private set; }

        public int SignalPort { get; private set; }

        public bool SignalValue { get; private set; }
    }

    /// <summary>A robot component linked to a (virtual) controller.</summary>
    public class KrcRobot : IKrcItem, INotifyPropertyChanged
    {
        private readonly ObservableCollection<KrcDataItem> m_Positions = new ObservableCollection<KrcDataItem>();
        private readonly Dictionary<string, string> m_Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private KrcConnectionStatus m_ConnectionStatus;

        public KrcRobot(ISimComponent component, string vrcHostName)
        {
            Component = component;
            VrcHostName = vrcHostName;
            m_ConnectionStatus = KrcConnectionStatus.Disconnected;
            m_Positions.CollectionChanged += (sender, e) => OnPropertyChanged("Positions");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ISimComponent Component { get; private set; }

        public string VrcHostName { get; private set; }

        public KrcConnectionStatus ConnectionStatus
        {
            get { return m_ConnectionStatus; }
            set
            {
                m_ConnectionStatus = value;
                OnPropertyChanged("ConnectionStatus");
            }
        }

        /// <summary>The positions read from the controller.</summary>
        public ObservableCollection<KrcDataItem> Positions
        {
            get { return m_Positions; }
        }

        /// <summary>Called by the host to fill a routine from a controller recording.</summary>
        public Action<IRoutine, IEnumerable<RecordingEntry>> GenerateRecordingRoutineCallback { get; set; }

        /// <summary>Copies a local file to the controller's file system as folder\fileName.</summary>
        public void UploadFile(string localFile, string folder, string fileName)
        {
            m_Files[Path.Combine(folder, fileName)] = File.ReadAllText(localFile);
        }

        /// <summary>Loads an uploaded file into the controller's program memory (here: only checks it was uploaded).</summary>
        public void LoadFile(string folder, string fileName)
        {
            string key = Path.Combine(folder, fileName);
            if (!m_Files.ContainsKey(key))
            {
                throw new FileNotFoundException("File not uploaded to the controller", key);
            }
        }

        /// <summary>Selects the program to run on the controller (no controller here).</summary>
        public void SetProgram(string programName)
        {
        }

        /// <summary>Deselects the running program on the controller (no controller here).</summary>
        public void DeactivateProgram()
        {
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>All controller-linked robots of the host.</summary>
    public class KrcWorld
    {
        private static readonly KrcWorld s_Instance = new KrcWorld();
        private readonly ObservableCollection<KrcRobot> m_KrcRobots = new ObservableCollection<KrcRobot>();

        private KrcWorld()
        {
            m_KrcRobots.CollectionChanged += KrcRobots_CollectionChanged;
        }

        /// <summary>Raised when a robot is linked or unlinked, or its ConnectionStatus changes.</summary>
        public event EventHandler ConnectionChanged;

        public static KrcWorld Instance
        {
            get { return s_Instance; }
        }

        /// <summary>The host application (set by the host).</summary>
        public IApplication Application { get; set; }

        public ObservableCollection<KrcRobot> KrcRobots
        {
            get { return m_KrcRobots; }
        }

        private void KrcRobots_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (KrcRobot robot in e.OldItems)
                {
                    robot.PropertyChanged -= KrcRobot_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (KrcRobot robot in e.NewItems)
                {
                    robot.PropertyChanged += KrcRobot_PropertyChanged;
                }
            }
            OnConnectionChanged();
        }

        private void KrcRobot_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectionStatus")
            {
                OnConnectionChanged();
            }
        }

        private void OnConnectionChanged()
        {
            EventHandler handler = ConnectionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
