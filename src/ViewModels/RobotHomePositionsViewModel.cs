/*
 * Holds exactly six home-position entries for one robot, keyed by name, and passes each operation
 * on to every entry: loading from the simulator component or a controller config file, reading and
 * writing XML, building config text, and copying to the clipboard. The constructor creates the six
 * entries and loads them from the simulator right away, so the robot must already be usable at
 * that point. A context menu item opens a non-modal editor window bound to this collection.
 * Dispose disposes every entry, empties the collection and releases the robot reference.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;

using NordaVio.Applications.Helpers;
using NordaVio.Applications.Services;
using NordaVio.Applications.Views;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;

using Create3D.Drawing;





namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// Entries are keyed by their Name property.
    /// </summary>
    public class RobotHomePositionsViewModel : ObservableKeyedCollection<String, RobotHomePositionViewModel>, IDisposable, INotifyPropertyChanged
    {
        public const int C_HOMEPOSCOUNT = 6;
        private CmoRobotViewModel m_Robot = null;

        /// <summary>
        /// The robot is stored before InitializeHomepositions runs, because the new entries and the
        /// load from the simulator both read it.
        /// </summary>
        public RobotHomePositionsViewModel(CmoRobotViewModel robot) :
            base(hpvm => hpvm.Name)
        {
            m_Robot = robot;
            InitializeHomepositions();
        }

        private void InitializeHomepositions()
        {
            // Each entry gets its position index, 0 through 5.
            for (int i = 0; i <= C_HOMEPOSCOUNT - 1; i++)
            {
                this.Add(new RobotHomePositionViewModel(m_Robot, i));
            }
            LoadHomePositionsFromKukasim();
        }

        public CmoRobotViewModel Robot
        {
            get
            {
                return m_Robot;
            }
        }


        public string Name
        {
            get
            {
                return "3HomePositions";
            }
        }

        public string ImageSvg
        {
            get
            {
                return m_Robot.JobMaps.LanguageDatabase.GetStr("PATH_HOMEPOSITIONS");
            }
        }


        private int HomePositionCount
        {
            get
            {
                return C_HOMEPOSCOUNT;
            }
        }

        public bool IsSelected
        {
            get;
            set;
        }

        public bool IsExpanded
        {
            get;
            set;
        }

        public int SelectedHomePosition
        {
            get;
            set;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs the same cleanup whatever disposing is: entries are disposed first, then removed,
        /// then the robot reference is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            foreach (var hp in this)
            {
                hp.Dispose();
            }
            this.Clear();
            m_Robot = null;
        }
        #endregion
        /// <summary>
        /// Builds a one-item menu whose command opens the editor; its label, icon and tag come from
        /// the robot's language database.
        /// </summary>
        internal ContextMenu GetContextMenu()
        {
            var VM = new ContextMenu();

            var db = m_Robot.JobMaps.LanguageDatabase;

            MenuItem miHomeposition = new MenuItem();
            miHomeposition.Header = db.GetStr("LBL_HOMEPOSITIONS");

            miHomeposition.Command = getEditCommand();
            miHomeposition.Icon = db.getSVGPath("PATH_HOMEPOSITIONS");
            miHomeposition.Tag = db.GetStr("PATH_HOMEPOSITIONS");

            VM.Items.Add(miHomeposition);

            return VM;
        }

        #region Commands

        /// <summary>
        /// Each call creates a new RelayCommand, and the command parameter is ignored.
        /// </summary>
        public ICommand getEditCommand()
        {
            return new RelayCommand(param =>
            {
                Edit();
            });
        }

        /// <summary>
        /// Show opens the window non-modally, so this method returns at once while the window stays
        /// open over the main window.
        /// </summary>
        public void Edit()
        {
            RobotHomePositionsView VW = new RobotHomePositionsView();

            VW.DataContext = this;
            VW.Owner = Application.Current.MainWindow;
            VW.Activate();
            VW.Show();
        }
        #endregion

        #region Load and Save and Clipboard

        public void LoadHomePositionsFromKukasim()
        {
            foreach (RobotHomePositionViewModel Homepos in this)
            {
                Homepos.LoadHomePosFromComponent();
            }
        }

        /// <summary>
        /// If the configured file is missing, the defaults return without loading anything; with
        /// nodialog false, getConfigDatFileName supplies another path instead.
        /// </summary>
        public void LoadHomepositionsFromConfigDat(bool nodialog = true, bool loadDirectlyToKukasim = true)
        {
            var filename = m_Robot.ConfigDatFile;
            if (!File.Exists(filename))
            {
                if (nodialog) return;
                filename = m_Robot.getConfigDatFileName();
            }

            LoadHomepositionsFromDatFile(filename, loadDirectlyToKukasim);
        }

        public void LoadHomepositionsFromDatFile(string filename, bool loadDirectlyToKukasim = true)
        {
            // A missing file leaves every entry unchanged.
            if (!File.Exists(filename)) return;

            foreach (RobotHomePositionViewModel Homepos in this)
            {
                Homepos.LoadFromFile(filename, loadDirectlyToKukasim);
            }
        }
        /// <summary>
        /// Each entry's text is followed by a newline, so the result always ends with one.
        /// </summary>
        public String GenerateConfigDatHomePositions()
        {
            string retstring = "";
            foreach (RobotHomePositionViewModel homepos in this)
            {
                retstring = retstring + homepos.GenerateConfigDat() + System.Environment.NewLine;
            }
            return retstring;
        }


        #endregion

        #region Clipboard
        public void CopyHomePositionsToClipboard()
        {
            string datastr = "";
            foreach (RobotHomePositionViewModel homepos in this)
            {
                // Each line has the form Name=axes text and ends in CRLF, whatever the platform.
                datastr += homepos.Name + "=" + homepos.HomePositionStruct_Kukasim.position.AxesPos4() + "\r\n";
            }

            Clipboard.Clear();
            Clipboard.SetText(datastr);
            m_Robot.JobMaps.Msg.PrintMsg("MSG_DATA_WRITTEN_TO_CLIPBOARD");
        }
        #endregion Clipboard

        #region xml

        /// <summary>
        /// Every entry receives the same element and reads its own data from it; a null element
        /// does nothing.
        /// </summary>
        public void xmlGetOld(XmlElement xmlHomePosElement)
        {
            if (xmlHomePosElement == null) return;
            foreach (RobotHomePositionViewModel Homepos in this)
            {
                Homepos.xmlGet(xmlHomePosElement);
            }
        }

        /// <summary>
        /// Children are matched to entries by position, not by name. With 4 children, entries 0 to
        /// 3 are updated and entries 4 and 5 keep their values; any children past the sixth are
        /// skipped.
        /// </summary>
        public void xmlGet(System.Xml.XmlElement xmlHomePositionsElement)
        {
            int NumOfLoadedHomepositions = Math.Min(xmlHomePositionsElement.ChildNodes.Count, this.Count);
            for (int i = 0; i <= NumOfLoadedHomepositions - 1; i++)
            {
                this[i].xmlGet((XmlElement)(xmlHomePositionsElement.ChildNodes[i]));
            }
        }

        public void xmlAdd(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument odoc)
        {
            // Entries are appended in collection order, which is the order xmlGet relies on when
            // it reads them back by index.
            System.Xml.XmlElement xmlChildElement = odoc.CreateElement("HomePositions");

            xmlFatherElement.AppendChild(xmlChildElement);


            foreach (RobotHomePositionViewModel Homepos in this)
            {
                Homepos.xmlAdd(xmlChildElement, odoc);
            }

        }
        #endregion xml

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The property name defaults to the calling member's name.
        /// </summary>
        private void NotifyOfPropertyChange([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
