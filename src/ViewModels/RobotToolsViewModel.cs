/*
 * Presents a robot controller's tool frames as a list keyed by name, with tool numbers starting at
 * 1 so that list position equals number minus one. Every change to the tool count is mirrored on
 * the controller: creating or deleting a tool in the list also creates or deletes it on the
 * controller at the same position, and the count is held between 1 and C_MAX_MAX_TOOLDATA. Poses
 * are converted between a frame's own node and the flange node by walking up the node hierarchy
 * and multiplying each parent transform in front. Tool settings flow out as concatenated
 * configuration text per entry and back in from a configuration file, both delegated to each
 * entry.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Services;
using NordaVio.Applications.Views;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
    public class RobotToolsViewModel : ObservableKeyedCollection<string, RobotToolViewModel>, IDisposable, INotifyPropertyChanged
    {
        #region --- private ---

        CmoRobotViewModel m_Robot = null;       
        int m_SelectedToolIndex = 0;

        #endregion

        #region --- public ---

          
        public const int C_MAX_NUM_TOOLDATA = 16;
        public const int C_MAX_MAX_TOOLDATA = 256;

        JobMapsViewModel JobMaps => JobMapsViewModel.GlobalJobMaps;

        public CmoRobotViewModel Robot => m_Robot;

        public string Name => "2Tools";
        public string ImageSvg => JobMaps.LanguageDatabase.GetStr("PATH_TOOLS");
        

        /// <summary>
        /// Entries are keyed by their Name. With no robot or no controller the list stays empty and
        /// every later controller call is skipped or fails early.
        /// </summary>
        public RobotToolsViewModel(CmoRobotViewModel robot) : base(x => x.Name)
        {
            m_Robot = robot;

            if (m_Robot == null) { return; }
            if (m_Robot.Controller == null) { return; }

            InitTools();
        }      

        /// <summary>
        /// The robot reference is cleared before the entries are disposed, so calls made during
        /// disposal find no robot here.
        /// </summary>
        public void Dispose()
        {
            m_Robot = null;
            // Release all robot frames -> This will destroy the robotframes
            foreach (RobotFrameViewModel frame in this)
                frame.Dispose();
        }

        internal ContextMenu GetContextMenu()
        { 
            ContextMenu cm = new ContextMenu();
            ILanguageDatabase languageDatabase = JobMaps.LanguageDatabase;
            {
                var menuItem = new MenuItem();
                menuItem.Header = languageDatabase.GetStr("LBL_SYNCHRONIZE_ROBOT_TOOLS");
                menuItem.Command = getEditCommand();
                menuItem.Icon = languageDatabase.getSVGPath("PATH_TOOLS");
                menuItem.Tag = languageDatabase.GetStr("PATH_TOOLS");
                cm.Items.Add(menuItem);
            }
            return cm;
        }
       
        public ICommand getEditCommand()
        {
            return new RelayCommand((object param) =>
            {
                this.Edit();
            });
        }

        public void Edit()
        {
            // Reuses a tools window already bound to this instance, so each robot has at most one
            // such window open.
            var win = Application.Current.Windows.OfType<RobotToolsView>().FirstOrDefault(x => x.DataContext == this);
            if (win == null)
            {
                win = new RobotToolsView();
                win.DataContext = this;
                win.Owner = Application.Current.MainWindow;
                win.Activate();
                win.Show();
                win.GridTools.CancelEdit();
            }
            else
            {
                if (!win.IsVisible)
                    win.Show();

                if (win.WindowState == WindowState.Minimized)
                {
                    win.WindowState = WindowState.Normal;
                }

                // Switching Topmost on and then off brings an existing window in front of others
                // without leaving it pinned above them.
                win.Activate();
                win.Topmost = true;  // important
                win.Topmost = false; // important            
                win.Focus();         // important
            }
        }
        public bool IsSelected { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Holds a 1-based tool number; 0 or a number beyond Count makes getToolFrame pass a null
        /// frame to the selection manager.
        /// </summary>
        public int SelectedTool
        {
            get
            {
                return m_SelectedToolIndex;
            }
            set
            {
                m_SelectedToolIndex = value;

                JobMaps.LANDALIASim.SelectionManager.SetSelection(getToolFrame(m_SelectedToolIndex), false);
            }
        }

        public int MaxTools
        {
            get
            {
                return Count;
            }
            set
            {
                // Clamps the requested count to 1..C_MAX_MAX_TOOLDATA, so 300 becomes 256 and 0
                // becomes 1.
                int newCounter = Math.Min(value, C_MAX_MAX_TOOLDATA);
                newCounter = Math.Max(newCounter, 1);

                if (newCounter == Count) { return; }

                // Shrinking always removes the entry at position newCounter and the controller
                // tool at that same index, so both lists lose their last entries together.
                while (Count > newCounter)
                {
                    this[newCounter].Dispose();
                    RemoveAt(newCounter);// -> erstÃ¶rt das Robotframe
                    m_Robot.Controller.DeleteToolAt(newCounter);
                }
                // Growing from 3 to 5 creates controller tools named TOOL_DATA[4] and TOOL_DATA[5]
                // and adds entries numbered 4 and 5.
                while (Count < newCounter)
                {
                    int index = Count;
                    var robotFrame = m_Robot.Controller.CreateTool(GetToolDataName(index + 1));
                    Add(new RobotToolViewModel(m_Robot, this, robotFrame, GetToolDataName(index + 1), index + 1));
                }
                NotifyOfPropertyChange("MaxTools");
            }
        }        

        void InitTools()
        {
            // Numbers follow the controller's tool order, so the first controller tool becomes
            // TOOL_DATA[1].
            int number = 1; // start with 1

            foreach (IRobotFrame rf in m_Robot.Controller.Tools)
            {
                Add(new RobotToolViewModel(m_Robot, this, rf, GetToolDataName(number), number));
                number++;
            }

            LimitToolCount();

            UpdateTools();
        }

        /// <summary>
        /// Repeatedly removes the entry at position 256, together with the controller tool at that
        /// index, until at most 256 remain.
        /// </summary>
        void LimitToolCount()
        {
            while (Count > C_MAX_MAX_TOOLDATA)
            {
                this[C_MAX_MAX_TOOLDATA].Dispose();
                RemoveAt(C_MAX_MAX_TOOLDATA);
                m_Robot.Controller.DeleteToolAt(C_MAX_MAX_TOOLDATA);
            }
        }

        public void UpdateTools()
        {
            // Works on a snapshot because removing items while enumerating the collection itself
            // would throw.
            var tmpFrames = this.ToList();       // Dispose alle nicht mehr existenten Roboterframes auf der VM
            bool removedTool = false;
            foreach (var vm in tmpFrames)
            {
                // every entry after the first invalid one goes too and is added again below with its new number
                if (removedTool || !vm.RobotFrame.IsValid)
                {
                    removedTool = true;
                    vm.Dispose();
                    Remove(vm);
                }
            }

            int counter = 1;
            // Only controller tools whose position is past the current Count are added, which
            // assumes earlier controller tools already line up with the existing entries.
            foreach (var rf in m_Robot.Controller.Tools)            // Add all non registered robotframes to tool list
            {
                if (counter > Count)
                    Add(new RobotToolViewModel(m_Robot, this, rf, GetToolDataName(counter), counter));

                counter++;
            }

            // Each entry then writes its own values back to the simulation frame.
            tmpFrames = this.ToList();       // Update alle Roboterframes -> writing AxisTransform to LANDALIA $Tool_DAT
            foreach (var vm in tmpFrames)
            {
                vm.UpdateKukaSimFrameFromVM();
            }

            LimitToolCount();
        }

        public void SetOpenInEditor(bool open)
        {
            foreach (var tool in this)
            {
                tool.IsOpenInEditor = open;
            }
        }

        

        /// <summary>
        /// Calculate the toolData (xyzabc) as seen by the robot driver for a given tool number
        /// The values are returned in mm and degrees
        /// </summary>
        /// <param name="ToolNr"></param>
        /// <returns></returns>
        public Matrix GetToolDataKRC(int ToolNr)
        {
            CalculateToolRefFlange(ToolNr, out Matrix ToolData);

            return ToolData;
        }

        public Matrix GetToolDataKRC(Matrix PosRefParentNode, ISimNode parentNode)
        {
            CalculateToolRefFlange(PosRefParentNode, parentNode, out Matrix ToolData);

            return ToolData;
        }

        /// <summary>
        /// Tool 0 stands for the flange itself and yields the identity matrix with true; numbers
        /// below 0 or above Count yield false.
        /// </summary>
        public bool CalculateToolRefFlange(int ToolNr, out Matrix ToolData)
        {
            ToolData = VisualComponents.Create3D.Matrix.Identity;
            if (m_Robot == null) { return false; }
            if (m_Robot.Controller == null) { return false; }

            
            if (ToolNr < 0 || ToolNr > this.Count)
            {
                return false;
            }
            if (ToolNr == 0)
            {
                return true;
            }
         

            IRobotFrame rf = m_Robot.Controller.Tools.GetRobotFrame(ToolNr);
            if (rf == null)
            {
                JobMaps.Msg.PrintErrMsg("ERR_TOOLDATA_NOT_DEFINED", GetToolDataName(ToolNr), eHelpID.eIDH_ERR_TOOLSBASES);
                return false;
            }

            // The frame's own transform is the starting point, and each ancestor's transform is
            // multiplied in front until the flange node is reached. For example, a frame 100 mm
            // along Z in a node that sits 50 mm along Z from the flange gives 150 mm. The flange's
            // own transform is never included.
            Matrix Matrix = rf.TransformationInReference;
            ISimNode node = rf.Node;           
            ISimNode refnode = (m_Robot.Controller.GetProperty("FlangeNode").Value as ISimNode);
            if (refnode == null) { return false; }

            while (node != null && node != refnode)
            {                
                Matrix = node.TransformationInReference * Matrix;
                node = node.GetParentNode();  
            }

            // The accumulated matrix is returned even when the walk ended at the root without
            // meeting the flange; only the result flag shows that failure.
            ToolData = Matrix;

            return node == refnode;
        }

        /// <summary>
        /// Works like the numbered overload, but starts from a pose given relative to parentNode
        /// instead of an existing tool frame.
        /// </summary>
        public bool CalculateToolRefFlange(Matrix PosRefParentNode, ISimNode parentNode, out Matrix ToolData)
        {
            ToolData = VisualComponents.Create3D.Matrix.Identity;
            if (m_Robot == null) { return false; }
            if (m_Robot.Controller == null) { return false; }

            Matrix Matrix = PosRefParentNode;
            ISimNode node = parentNode;
            ISimNode refnode = (m_Robot.Controller.GetProperty("FlangeNode").Value as ISimNode);
            if (refnode == null) { return false; }

            while (node != null && node != refnode)
            {
                Matrix = node.TransformationInReference * Matrix;
                node = node.GetParentNode();
            }

            ToolData = Matrix;

            return node == refnode;
        }

        public void SetToolDataKRC(int ToolNr, Matrix ToolData)
        {
            // Sets and updates other robot frames referenced on this 
            UpdateRobotToolRefFlange(ToolNr, ToolData);
        }

        /// <summary>
        /// Performs the reverse of CalculateToolRefFlange. It collects the chain Trans from the
        /// frame's node to the flange, then stores Trans⁻¹·ToolData as the frame's local transform
        /// so that Trans·local equals the requested flange-relative ToolData.
        /// </summary>
        public bool UpdateRobotToolRefFlange(int ToolNr, Matrix ToolData)
        {
            if (m_Robot == null) { return false; }
            if (m_Robot.Controller == null) { return false; }

            var frame = m_Robot.Controller.Tools.GetRobotFrame(ToolNr);
            if (frame != null)
            {
                var node = frame.Node;
                var refnode = (m_Robot.Controller.GetProperty("FlangeNode").Value as ISimNode);
                var Trans = Matrix.Identity;
                while (node != null && node != refnode)
                {
                    Trans = node.TransformationInReference * Trans;
                    node = node.GetParentNode();
                }
                // A frame whose node does not lie under the flange is left unchanged.
                if (node != refnode)
                    return false;

                var loc = Trans.Inverse() * ToolData;               
                frame.TransformationInReference = loc;

                return true;
            }
            JobMaps.Msg.PrintMsg("ERR_TOOLDATA_NOT_FOUND", GetToolDataName(ToolNr));
            return false;
        }

        public string getRobotFrameName(int ToolNr)
        {
            // Numbers outside 1..Count give an empty string instead of throwing.
            if (ToolNr < 1 || ToolNr > Count) { return ""; }
            return this[ToolNr-1].RobotFrame.Name;           
        }
        public RobotToolViewModel getTool(int ToolNr)
        {
            if (ToolNr < 1 || ToolNr > Count) { return null; }
            return this[ToolNr-1];
        }

        public IRobotFrame getToolFrame(int ToolNr)
        {
            if (ToolNr < 1 || ToolNr > Count) { return null; }
            return this[ToolNr-1].RobotFrame;
        }

        /// <summary>
        /// Linear search that returns the first entry whose frame name matches exactly, or null.
        /// </summary>
        public IRobotFrame getToolFrame(string name)
        {
            foreach (RobotToolViewModel rtvm in this)
            {
                if (rtvm.RobotFrame.Name == name) { return rtvm.RobotFrame; }
            }
            return null;
        }

        /// <summary>
        /// Compares frame references and returns the entry's number. A return of 0 means not found,
        /// which is the same number used for the flange.
        /// </summary>
        public int GetToolDataNr(IRobotFrame robotFrame)
        {
            foreach (RobotToolViewModel rtvm in this)
            {
                if (rtvm.RobotFrame == robotFrame) { return rtvm.Index; }
            }
            return 0;
        }
        
        
        public static string GetToolDataName(int toolNumber)
        {
            // Formats with the invariant culture, so 3 always becomes TOOL_DATA[3] regardless of
            // regional settings.
            return "TOOL_DATA[" + toolNumber.ToString(CultureInfo.InvariantCulture) + "]";
        }

        public static int GetToolDataNr(string ToolName)
        {
            // For TOOL_DATA[12] the digits between position 10 and the first ']' give 12. Text
            // that is not an integer, such as TOOL_DATA[], makes Convert.ToInt32 throw. Any other
            // name returns 0.
            if (ToolName.StartsWith("TOOL_DATA[") && ToolName.Contains("]"))
            {
                int PosS = ("TOOL_DATA[").Length;
                int PosE = ToolName.IndexOf("]");
                string helper = ToolName.Substring(PosS, PosE - PosS);

                return Convert.ToInt32(helper);
            }
            else
            {
                return 0; //"TOOL_DATA[0]"
            }
        }

        /// <summary>
        /// Same lookup as GetToolDataNr(IRobotFrame), but matches by frame name; the first match
        /// wins and 0 means not found.
        /// </summary>
        public int GetToolDataNrFromRobotFrameName(string ToolName)
        {
            foreach (RobotToolViewModel rtvm in this)
            {
                if (rtvm.RobotFrame.Name == ToolName) { return rtvm.Index; }
            }
            return 0;
        }

        /// <summary>
        /// These overloads only discard the extra out values. All of them look the frame up on the
        /// controller by number and let the robot decide the attachment.
        /// </summary>
        public bool IsToolAttachedToExternalKinematic(int toolNr)
        {
            return IsToolAttachedToExternalKinematic(toolNr, out ISimComponent _);
        }

        public bool IsToolAttachedToExternalKinematic(int toolNr, out ISimComponent externalKinematicComponent)
        {
            return IsToolAttachedToExternalKinematic(toolNr, out externalKinematicComponent, out IRobotFrame _);
        }

        public bool IsToolAttachedToExternalKinematic(int toolNr, out ISimComponent externalKinematicComponent, out IRobotFrame robotframe)
        {
            robotframe = m_Robot.Controller.Tools.GetRobotFrame(toolNr);
            return m_Robot.IsRobotFrameAttachedToExternalKinematic(robotframe, out externalKinematicComponent);
        }

        public bool IsToolAttachedToExternalKinematic(int toolNr, out ISimComponent externalKinematicComponent, out IRobotFrame robotframe, out IServoController EKController)
        {
            robotframe = m_Robot.Controller.Tools.GetRobotFrame(toolNr);
            return m_Robot.IsRobotFrameAttachedToExternalKinematic(robotframe, out externalKinematicComponent, out EKController);
        }

        internal void CopyToolsToClipboard()
        {
            var datString =  GenerateConfigDatTools();
            // The clipboard is cleared first so that no older formats remain alongside the new
            // text.
            Clipboard.Clear();
            Clipboard.SetText(datString);
            JobMaps.Msg.PrintMsg("MSG_DATA_WRITTEN_TO_CLIPBOARD");
        }

        public string GenerateConfigDatTools()
        {
            // The text is the concatenation of each entry's configuration text in list order, so
            // tool 1 comes first; an empty list yields an empty string.
            string config = "";
            foreach (RobotFrameViewModel toolViewModel in this)         
            {
                config += toolViewModel.GenerateConfigDat();
            }
            return config;
        }

        /// <summary>
        /// Each entry reads its own values from the same file; the flag is passed through
        /// unchanged.
        /// </summary>
        internal void LoadToolsFromDatFile(string datFileName, bool loadDirectlyToKukasim)
        {
            foreach (RobotFrameViewModel toolViewModel in this)
            {
                toolViewModel.LoadFromDatFile(datFileName, loadDirectlyToKukasim);
            }
        }
        internal void LoadToolsFromConfigDat(bool loadDirectlyToKukasim)
        {
            var datFileName = m_Robot.getConfigDatFileName();
            // A missing configuration file is not an error; the tools simply keep their current
            // values.
            if (!File.Exists(datFileName))
                return;
            LoadToolsFromDatFile(datFileName, loadDirectlyToKukasim);
        }


        #endregion


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the caller's member name unless a name is given. MaxTools
        /// passes its name explicitly.
        /// </summary>
        private void NotifyOfPropertyChange([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
