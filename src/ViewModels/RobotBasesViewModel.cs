/*
 * Mirrors a robot controller's base frames as a keyed collection of base view models and keeps the
 * two in step: the constructor builds one view model per controller base, and UpdateBases later
 * drops invalid frames and appends new ones. Base numbers are 1-based and map to collection index
 * number minus one. Base data is read and written either relative to the robot world node or
 * relative to an external kinematic's flange, chosen per base by the
 * IsBaseAttachedToExternalKinematic checks. Clipboard and file operations simply fan out to each
 * base view model in collection order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Caliburn.Micro;
using VisualComponents.Create3D;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Helpers;
using NordaVio.UX;
using NordaVio.Applications.Services;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// Items are keyed by their Name, as set by the base-class key selector in the constructor.
    /// </summary>
    public class RobotBasesViewModel : ObservableKeyedCollection<string, RobotBaseViewModel>, IDisposable, INotifyPropertyChanged
    {
        #region Private Members
        /// <summary>
        /// Becomes null after Dispose, which makes most calculation methods return false from then
        /// on.
        /// </summary>
        private CmoRobotViewModel m_Robot = null;
        private int m_SelectedBaseIndex;
        private JobMapsViewModel JobMaps { get { return JobMapsViewModel.GlobalJobMaps; } }
        public const int C_MAX_NUM_BASEDATA = 32;
        /// <summary>
        /// Hard upper bound on the base count, enforced by both the MaxBases setter and
        /// LimitBaseCount.
        /// </summary>
        public const int C_MAX_MAX_BASEDATA = 256;
        #endregion

        #region Properties
        public CmoRobotViewModel Robot { get { return m_Robot; } }
        public string Name { get { return "1Bases"; } }
        public string ImageSvg
        {
            get
            {
                return JobMaps.LanguageDatabase.GetStr("PATH_BASES");
            }
        }
        #endregion
        // Constructor
        public RobotBasesViewModel(CmoRobotViewModel robot) : base(rfvm => rfvm.Name)
        {
            m_Robot = robot;
            // If the robot or its controller is missing, the collection stays empty and no
            // transformation handler is attached.
            if (m_Robot == null)
                return;
            if (m_Robot.Controller == null)
                return;
            InitBases();
            // Bases are still built when the world node is missing; only the move notifications
            // are skipped.
            if (m_Robot.Controller.RobotWorldNode == null)
                return;
            m_Robot.Controller.RobotWorldNode.TransformationChanged += RobotWorldNode_TransformationChanged;
        }

        /// <summary>
        /// Runs whenever the robot world node moves.
        /// </summary>
        private void RobotWorldNode_TransformationChanged(object sender, EventArgs e)
        {
            foreach (RobotBaseViewModel robotBaseViewModel in this)
            {
                // Frames parented directly to the world node are skipped. Every other base is
                // refreshed through its view model.
                if (robotBaseViewModel.RobotFrame.Parent != m_Robot.Controller.RobotWorldNode)
                {
                    robotBaseViewModel.UpdateKukaSimFrameFromVM();
                }
            }
        }
        #region Public Functions
        public void Dispose()
        {
            if (m_Robot != null)
            {
                // Exceptions while detaching the handler are swallowed, so that the bases below
                // are still disposed.
                try
                {
                    m_Robot.Controller.RobotWorldNode.TransformationChanged -= RobotWorldNode_TransformationChanged;
                }
                catch (Exception) { }
                m_Robot = null;
            }
            // Items are cast to RobotFrameViewModel here, so each base view model must derive from
            // that type for this loop to succeed.
            foreach (RobotFrameViewModel robotBase in this)
            {
                robotBase.Dispose();
            }
        }

        internal ContextMenu GetContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();
            ILanguageDatabase languageDatabase = JobMaps.LanguageDatabase;

            System.Windows.Controls.MenuItem menuItem = new System.Windows.Controls.MenuItem();
            menuItem.Header = languageDatabase.GetStr("LBL_SYNCHRONIZE_ROBOT_BASES");
            // A new RelayCommand is created on each call. Invoking it opens or focuses the editor
            // window.
            menuItem.Command = getEditCommand();
            menuItem.Icon = languageDatabase.getSVGPath("PATH_BASES");
            menuItem.Tag = languageDatabase.GetStr("PATH_BASES");
            contextMenu.Items.Add(menuItem);

            return contextMenu;
        }
        public System.Windows.Input.ICommand getEditCommand()
        {
            return new RelayCommand(param => this.Edit());
        }
        public void Edit()
        {
            // Each collection has at most one editor window, found by matching its DataContext
            // against this instance.
            NordaVio.Applications.Views.RobotBasesView window = Application.Current.Windows.OfType<NordaVio.Applications.Views.RobotBasesView>().FirstOrDefault(x => x.DataContext == this);

            if (window != null)
            {
                if (!window.IsVisible)
                {
                    window.Show();
                }
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
                // Setting Topmost and clearing it again raises the existing window above the
                // others without leaving it pinned on top.
                window.Topmost = true;  // important
                window.Topmost = false; // important
                window.Focus();
            }
            else
            {
                window = new NordaVio.Applications.Views.RobotBasesView();
                window.DataContext = this;
                window.Owner = Application.Current.MainWindow;
                // Any edit left pending in the grid is cancelled before a fresh window is shown.
                window.GridBases.CancelEdit();
                window.Activate();
                window.Show();
            }
        }

        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }
        public int SelectedBase
        {
            get { return m_SelectedBaseIndex; }
            // The value is treated as a 1-based base number. A number outside 1..Count makes
            // getBaseFrame return null, and that null is passed to the selection manager.
            set
            {
                m_SelectedBaseIndex = value;
                this.JobMaps.LANDALIASim.SelectionManager.SetSelection(getBaseFrame(m_SelectedBaseIndex), false);
            }
        }
        /// <summary>
        /// Reading gives the current count. Setting it grows or shrinks both this collection and
        /// the controller's bases to match.
        /// </summary>
        public int MaxBases
        {
            get { return this.Count; }
            set
            {
                // The value is clamped to 1..C_MAX_MAX_BASEDATA. For example, 300 becomes 256, and
                // 0 or a negative number becomes 1.
                int maxBases = Math.Min(value, C_MAX_MAX_BASEDATA);
                maxBases = Math.Max(maxBases, 1);
                if (maxBases != this.Count)
                {
                    // remove bases
                    while (this.Count > maxBases)
                    {
                        // The view model and the controller base are removed at the same position
                        // each pass, so the two lists stay aligned while the highest entries are
                        // dropped.
                        this[maxBases].Dispose();
                        RemoveAt(maxBases);
                        m_Robot.Controller.DeleteBaseAt(maxBases);
                    }
                    // add bases
                    while (this.Count < maxBases)
                    {
                        // New bases are numbered Count + 1. With 3 bases, the next one is created
                        // as BASE_DATA[4] with index 4.
                        int newIndex = this.Count;
                        var robotFrame = m_Robot.Controller.CreateBase(GetBaseDataName(newIndex + 1));

                        Add(new RobotBaseViewModel(m_Robot, this, robotFrame, GetBaseDataName(newIndex + 1), newIndex + 1));
                    }
                    NotifyOfPropertyChange(nameof(MaxBases));
                }
            }
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Numbers the controller's bases 1, 2, 3 ... in enumeration order, then trims the count
        /// and runs one full sync.
        /// </summary>
        private void InitBases()
        {
            // Add bases
            int i = 1;
            foreach (var robotFrame in m_Robot.Controller.Bases)
            {
                this.Add(new RobotBaseViewModel(m_Robot, this, robotFrame, GetBaseDataName(i), i));
                i++;
            }
            LimitBaseCount();

            UpdateBases(); // initial synchronisation
        }
        public void UpdateBases()
        {

            // The loop walks a copy, because Remove changes the collection while it is being
            // enumerated.
            List<RobotBaseViewModel> tempBases = this.ToList();
            bool removedBase = false;
            foreach (RobotBaseViewModel robotBase in tempBases)
            {
                // View models whose scene frame is no longer valid are disposed and removed, and so
                // is every view model after the first of them. Those later bases are added again
                // below with names and indices that match their new position.
                if (removedBase || !robotBase.RobotFrame.IsValid)
                {
                    removedBase = true;
                    robotBase.Dispose();
                    this.Remove(robotBase);
                }

            }
            int i = 1;
            // Only controller bases beyond the current count are appended. Earlier ones are not
            // matched again, so names and indices follow position. With 2 view models and 4
            // controller bases, bases 3 and 4 are added as BASE_DATA[3] and BASE_DATA[4].
            foreach (var robotFrame in m_Robot.Controller.Bases)
            {
                if (i > Count)
                {
                    this.Add(new RobotBaseViewModel(m_Robot, this, robotFrame, GetBaseDataName(i), i));
                }
                i++;
            }

            // A new snapshot is taken so that the appended bases are refreshed as well.
            tempBases = this.ToList();
            foreach (RobotBaseViewModel robotBaseVM in tempBases)
            {
                robotBaseVM.UpdateKukaSimFrameFromVM();
            }
            LimitBaseCount();
        }
        public void SetOpenInEditor(bool open)
        {
            foreach (RobotBaseViewModel robotBaseVM in this)
            {
                robotBaseVM.IsOpenInEditor = open;
            }
        }
        /// <summary>
        /// The entry at position 256 is disposed and removed from both lists until at most 256
        /// bases remain.
        /// </summary>
        private void LimitBaseCount()
        {
            //Limit the Base Count
            while (Count > C_MAX_MAX_BASEDATA)
            {
                this[C_MAX_MAX_BASEDATA].Dispose();
                RemoveAt(C_MAX_MAX_BASEDATA);
                m_Robot.Controller.DeleteBaseAt(C_MAX_MAX_BASEDATA);
            }
        }
        #region getBaseFrame
        /// <summary>
        /// get the actual base transformation.
        /// When the node is attached to external kinematics is calculated the relation between flange and base.
        /// When the node is attached to the world is calculated the relation between World and the base
        /// </summary>
        /// <param name="BaseNr"></param>
        /// <returns></returns>
        public Matrix GetBaseDataKRC(int BaseNr)
        {
            Matrix BaseData;
            // The reference depends on the frame's current parent: the external kinematic flange
            // if it is attached to one, otherwise the robot world node. The bool results of the
            // calculations are ignored, so a failed calculation yields the identity matrix.
            if (IsBaseAttachedToExternalKinematic(BaseNr))
            {
                CalculateBaseRefEK(BaseNr, out BaseData);
            }
            else
            {
                CalculateBaseRefKRCWorld(BaseNr, out BaseData);
            }
            return BaseData;
        }
        /// <summary>
        /// Same choice as above, but for a position given relative to parentNode. This lets a
        /// caller preview base data for a node before any frame is attached to it.
        /// </summary>
        public Matrix GetBaseDataKRC(Matrix PosRefParentNode, ISimNode parentNode)
        {
            ISimComponent externalKinematicComponent;
            IServoController EKController;
            Matrix BaseData;
            if (m_Robot.IsNodeAttachedToExternalKinematic(parentNode, out externalKinematicComponent, out EKController))
            {
                CalculateBaseRefEK(PosRefParentNode, parentNode, out BaseData);
            }
            else
            {
                CalculateBaseRefKRCWorld(PosRefParentNode, parentNode, out BaseData);
            }

            return BaseData;
        }

        public bool CalculateBaseRefKRCWorld(int BaseNr, out Matrix BaseData)
        {
            // Output defaults to identity, so every early return leaves a neutral matrix behind.
            BaseData = Matrix.Identity;
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;
            if (BaseNr < 0 || BaseNr > Count) return false;
            // Base 0 means the world node itself: the result is identity and the call reports
            // success.
            if (BaseNr == 0) return true;

            IRobotFrame robotFrame = getBaseFrame(BaseNr);
            if (robotFrame == null) { JobMaps.Msg.PrintErrMsg("ERR_BASEDATA_NOT_DEFINED", GetBaseDataName(BaseNr), Applications.Services.eHelpID.eIDH_ERR_TOOLSBASES); return false; }

            Matrix worldTransformationInWorld = m_Robot.Controller.RobotWorldNode.TransformationInWorld;
            Matrix robotFrameTransformationInWorld = robotFrame.TransformationInWorld;

            // Expresses the frame in world-node coordinates. With the world node at translation
            // (100,0,0) and the frame at (150,0,0), both unrotated, the base data is (50,0,0).
            Matrix baseDataInKRC = worldTransformationInWorld.Inverse() * robotFrameTransformationInWorld;

            BaseData = baseDataInKRC;
            return true;
        }
        public bool CalculateBaseRefKRCWorld(Matrix PosRefParentNode, ISimNode parentNode, out Matrix BaseData)
        {
            BaseData = Matrix.Identity;
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;

            Matrix worldTransformationInWorld = m_Robot.Controller.RobotWorldNode.TransformationInWorld;
            Matrix tempParentNodeTransformation = PosRefParentNode;
            // With no parent node, PosRefParentNode is taken to be already in world coordinates.
            if (parentNode != null)
            {
                tempParentNodeTransformation = parentNode.TransformationInWorld * PosRefParentNode;
            }
            Matrix baseDataInKRC = worldTransformationInWorld.Inverse() * tempParentNodeTransformation;

            BaseData = baseDataInKRC;
            return true;
        }
        public bool CalculateBaseRefEK(int BaseNr, out Matrix BaseData)
        {
            BaseData = Matrix.Identity;
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;
            if (BaseNr < 0 || BaseNr > Count) return false;
            // Base 0 can never be flange-relative, so it fails here, unlike the world variant.
            if (BaseNr == 0) return false;
            ISimComponent externalKinematicComponent;
            IRobotFrame robotFrame;
            IServoController extKinematicController;
            if (!IsBaseAttachedToExternalKinematic(BaseNr, out externalKinematicComponent, out robotFrame, out extKinematicController)) return false;

            Matrix robotFrameTransformation = robotFrame.TransformationInWorld;
            // The flange is read from the controller's "FlangeNode" property.
            ISimNode flangeNode = extKinematicController.GetProperty("FlangeNode").Value as ISimNode;
            Matrix flangeTransform = flangeNode.TransformationInWorld;
            // Expresses the frame in flange coordinates. With the flange at (0,0,500) and the
            // frame at (0,0,600), both unrotated, the result is (0,0,100).
            Matrix baseDataInKRC = flangeTransform.Inverse() * robotFrameTransformation;

            BaseData = baseDataInKRC;
            return true;
        }

        public bool CalculateBaseRefEK(Matrix PosRefParentNode, ISimNode parentNode, out Matrix BaseData)
        {
            BaseData = Matrix.Identity;
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;
            ISimComponent externalKinematicComponent;
            IServoController extKinematicController;
            if (!m_Robot.IsNodeAttachedToExternalKinematic(parentNode, out externalKinematicComponent, out extKinematicController)) return false;

            // The frame's world pose is built from the parent node's world pose and the given
            // local offset.
            Matrix robotFrameTransformation = parentNode.TransformationInWorld * PosRefParentNode;
            ISimNode flangeNode = extKinematicController.GetProperty("FlangeNode").Value as ISimNode;
            Matrix flangeTransform = flangeNode.TransformationInWorld;
            Matrix baseDataInKRC = flangeTransform.Inverse() * robotFrameTransformation;

            BaseData = baseDataInKRC;
            return true;
        }

        #endregion

        #region setBaseFrame
        /// <summary>
        /// Base Data can refer to the world or to the flange, depending if the robot has external Kinematic.
        /// To calculate BaseData when the baseframe is attached to a node of external kinematic, see CalculateBaseRefEK
        /// To calculate BaseData when the baseframe is not attached to external kinematics, see CalculateBaseRefKRCWorld
        /// </summary>
        /// <param name="BaseNr"></param>
        /// <param name="BaseData"></param>
        public void SetBaseDataKRC(int BaseNr, Matrix BaseData)
        {
            // The stored reference is picked from the frame's current parent, just as
            // GetBaseDataKRC does. Data read by one method can therefore be written back with the
            // other.
            if (IsBaseAttachedToExternalKinematic(BaseNr))
            {
                UpdateRobotBaseRefEK(BaseNr, BaseData);
            }
            else
            {
                UpdateRobotBaseRefKRCWorld(BaseNr, BaseData);
            }
        }
        public bool UpdateRobotBaseRefEK(int BaseNr, Matrix BaseRefFlange)
        {
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;
            if (BaseNr < 0 || BaseNr > Count) return false;
            if (BaseNr == 0) return false;
            ISimComponent externalKinematicComponent;
            IRobotFrame robotFrame;
            IServoController extKinematicController;
            if (!IsBaseAttachedToExternalKinematic(BaseNr, out externalKinematicComponent, out robotFrame, out extKinematicController)) return false;

            Matrix robotFrameTransformation = robotFrame.TransformationInWorld;
            ISimNode flangeNode = extKinematicController.GetProperty("FlangeNode").Value as ISimNode;
            Matrix flangeTransform = flangeNode.TransformationInWorld;

            Matrix robotTransform = robotFrame.Node.TransformationInWorld;
            Matrix robotTransformInv = robotTransform.Inverse();
            // The desired world pose is the flange pose times the flange-relative data.
            // Multiplying by the inverse of the frame's parent node then gives the local
            // transformation to store.
            Matrix robotTransformInRef_new = robotTransformInv * (flangeTransform * BaseRefFlange);
            robotFrame.TransformationInReference = robotTransformInRef_new;
            return true;
        }
        public bool UpdateRobotBaseRefKRCWorld(int BaseNr, Matrix BaseRefKRCWorld)
        {
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;

            IRobotFrame robotFrame = getBaseFrame(BaseNr);
            if (robotFrame == null) { JobMaps.Msg.PrintMsg("ERR_BASEDATA_NOT_FOUND", GetBaseDataName(BaseNr)); return false; }

            // When the frame has no parent node, the given matrix is written directly as its
            // reference transformation.
            Matrix result = BaseRefKRCWorld;
            ISimNode parentNode = robotFrame.Node;
            if (parentNode != null)
            {
                Matrix worldTranformation = m_Robot.Controller.RobotWorldNode.TransformationInWorld;
                // Turns the world-node-relative data into a world pose, then into the parent
                // node's local space. InvertNonOrthogonal allows parent transforms that are not
                // pure rotation and translation.
                Matrix BaseTransformInWorld = worldTranformation * BaseRefKRCWorld;
                Matrix parentNodeTransformInWorldInv = parentNode.TransformationInWorld.InvertNonOrthogonal();
                result = parentNodeTransformInWorldInv * BaseTransformInWorld;
            }
            robotFrame.TransformationInReference = result;
            return true;
        }


        #endregion

        #region get RobotFrame
        /// <summary>
        /// Returns the Name of the RobotFrame 
        /// </summary>
        /// <param name="BaseNr">Index of the robotframe
        /// 0 - reference base - for robots without external kinematics.
        /// 1 - reference base - for robots with external kinematics
        /// Between 1 and 32 - Adittional bases
        /// </param>
        /// <returns></returns>
        public string getRobotFrameName(int BaseNr)
        {
            // BaseNr 0 and any number above Count give an empty string.
            if (BaseNr < 1 || BaseNr > Count) return "";
            return this[BaseNr - 1].RobotFrame.Name;
        }
        public RobotBaseViewModel getBase(int BaseNr)
        {
            if (BaseNr < 1 || BaseNr > Count) return null;
            return this[BaseNr - 1];
        }
        public IRobotFrame getBaseFrame(int BaseNr)
        {
            if (BaseNr < 1 || BaseNr > Count) return null;
            return this[BaseNr - 1].RobotFrame;
        }
        /// <summary>
        /// Does a linear search by frame name and returns the first match, or null.
        /// </summary>
        public IRobotFrame getBaseFrame(string name)
        {
            foreach (var tempRobotBase in this)
            {
                if (tempRobotBase.RobotFrame.Name == name)
                {
                    return tempRobotBase.RobotFrame;
                }
            }
            return null;
        }
        #endregion RobotFrame

        #endregion
        #region Base Numbers
        /// <summary>
        /// Compares frame references and returns the view model's Index. Returns 0 when the frame
        /// is not in this collection.
        /// </summary>
        public int GetBaseDataNr(IRobotFrame robotFrame)
        {
            foreach (var tempRobotBase in this)
            {
                if (tempRobotBase.RobotFrame == robotFrame)
                {
                    return tempRobotBase.Index;
                }
            }
            return 0;
        }
        public static string GetBaseDataName(int baseNumber)
        {
            // The invariant culture keeps the number free of locale formatting. For example, 12
            // always gives BASE_DATA[12].
            return "BASE_DATA[" + baseNumber.ToString(CultureInfo.InvariantCulture) + "]";
        }
        /// <summary>
        /// Extracts the number from "BASE_DATA[3]" to 3
        /// </summary>
        /// <param name="BaseName">"BASE_DATA[3]"</param>
        /// <returns>3</returns>
        public static int GetBaseDataNr(string BaseName)
        {
            // Names without the prefix or without a closing bracket give 0. A non-numeric text
            // between the brackets makes Convert.ToInt32 throw.
            if (BaseName.StartsWith("BASE_DATA["))
            {
                if (BaseName.Contains("]"))
                {
                    int startIndex = "BASE_DATA[".Length;
                    int endIndex = BaseName.IndexOf("]");
                    // For "BASE_DATA[12]", startIndex is 10 and endIndex is 12, so the substring
                    // is "12".
                    string convertStr = BaseName.Substring(startIndex, endIndex - startIndex);
                    return Convert.ToInt32(convertStr);
                }
            }
            return 0;
        }
        #endregion
        #region Attach Base to Node
        /// <summary>
        /// Same lookup as getBaseFrame(string), but it returns the base's Index, or 0 when no base
        /// has that name.
        /// </summary>
        public int GetBaseDataNrFromRobotFrameName(string BaseName)
        {
            foreach (var tempRobotBase in this)
            {
                if (tempRobotBase.RobotFrame.Name == BaseName)
                {
                    return tempRobotBase.Index;
                }
            }
            return 0;
        }
        public bool AttachBaseToNode(int BaseNr, ISimNode node, bool keepWorldPosition)
        {
            // The frame is taken from the controller's bases, not from this collection.
            IRobotFrame robotFrame = m_Robot.Controller.Bases.GetRobotFrame(BaseNr);
            if (robotFrame == null) { JobMaps.Msg.PrintErrMsg("ERR_BASEDATA_NOT_DEFINED", GetBaseDataName(BaseNr), Applications.Services.eHelpID.eIDH_ERR_TOOLSBASES); return false; }
            // The base data and the world pose are both captured before re-parenting, so they
            // describe the old attachment.
            Matrix baseDataInKRC = GetBaseDataKRC(BaseNr);
            Matrix robotFrameTransformationInWorld = robotFrame.TransformationInWorld;

            robotFrame.Node = node;

            // With keepWorldPosition, the frame stays where it is in the scene and its base data
            // changes. Otherwise the old base data is applied again under the new parent, so the
            // frame moves. If the new node belongs to an external kinematic, that data is then
            // read as flange-relative.
            if (keepWorldPosition)
            {
                robotFrame.TransformationInWorld = robotFrameTransformationInWorld;
            }
            else
            {
                SetBaseDataKRC(BaseNr, baseDataInKRC);
            }

            return true;
        }

        #endregion
        #region External Kinematics
        public bool IsBaseAttachedToExternalKinematic(int BaseNr)
        {
            ISimComponent externalKinematicComponent;
            return IsBaseAttachedToExternalKinematic(BaseNr, out externalKinematicComponent);
        }
        /// <summary>
        /// Checks the parent of the baseframe with the BaseNr defined.
        /// For KUKA-basedata without node (pointing to the reference base), it returns False
        /// If the base is present in external kinematics is also returned.
        /// </summary>
        /// <param name="BaseNr"></param>
        /// <param name="externalKinematicComponent">Is a kuka_simKinematics based on visual Components that supports one internal Positioner and one external Positioner</param>
        /// <returns></returns>
        public bool IsBaseAttachedToExternalKinematic(int BaseNr, out ISimComponent externalKinematicComponent)
        {
            IRobotFrame robotFrame;
            return IsBaseAttachedToExternalKinematic(BaseNr, out externalKinematicComponent, out robotFrame);
        }
        public bool IsBaseAttachedToExternalKinematic(int BaseNr, out ISimComponent externalKinematicComponent, out IRobotFrame robotframe)
        {
            externalKinematicComponent = null;
            robotframe = null;
            if (m_Robot == null) return false;
            if (m_Robot.Controller == null) return false;

            robotframe = m_Robot.Controller.Bases.GetRobotFrame(BaseNr);

            // Only this overload returns false when the robot or controller is missing. The
            // four-out overload below reads both without checking.
            return m_Robot.IsRobotFrameAttachedToExternalKinematic(robotframe, out externalKinematicComponent);
        }
        /// <summary>
        /// Checks the parent of the baseframe with the BaseNr defined.
        /// For KUKA-basedata without node (pointing to the reference base), it returns False
        /// If the base is present in external kinematics is also returned.
        /// </summary>
        /// <param name="BaseNr"></param>
        /// <param name="externalKinematicComponent">Is a kuka_simKinematics based on visual Components that supports one internal Positioner and one external Positioner</param>
        /// <returns></returns>
        public bool IsBaseAttachedToExternalKinematic(int BaseNr, out ISimComponent externalKinematicComponent, out IRobotFrame robotframe, out IServoController EKController)
        {
            robotframe = m_Robot.Controller.Bases.GetRobotFrame(BaseNr);
            // This overload also returns the external kinematic's controller, which the
            // flange-relative calculations need in order to find the flange node.
            return m_Robot.IsRobotFrameAttachedToExternalKinematic(robotframe, out externalKinematicComponent, out EKController);
        }
        #endregion
        #region Copy and Methods

        /// <summary>
        /// Copy the Matrix Data of the bases to the clipboard
        /// </summary>
        internal void CopyBasesToClipboard()
        {
            // The clipboard is cleared before the generated text is written.
            string configDatFile = GenerateConfigDatBases();
            Clipboard.Clear();
            Clipboard.SetText(configDatFile);
            JobMaps.Msg.PrintMsg("MSG_DATA_WRITTEN_TO_CLIPBOARD");
        }
        public string GenerateConfigDatBases()
        {
            string configDatRobot = "";
            // Concatenates each base's text in collection order, so an empty collection gives an
            // empty string.
            foreach (var tempBase in this)
            {
                configDatRobot += tempBase.GenerateConfigDat();
            }
            return configDatRobot;
        }
        internal void LoadBasesFromDatFile(string filename, bool loadDirectlyToKukasim)
        {
            // Every base reads the same file, and each view model picks out its own entry.
            foreach (var tempBase in this)
            {
                tempBase.LoadFromDatFile(filename, loadDirectlyToKukasim);
            }
        }
        internal void LoadBasesFromConfigDat(bool loadDirectlyToKukasim)
        {
            string filename = m_Robot.getConfigDatFileName();
            // A missing config file is ignored silently, and no base changes.
            if (!File.Exists(filename))
                return;
            LoadBasesFromDatFile(filename, loadDirectlyToKukasim);
        }
        #endregion
        #region events
        /// <summary>
        /// Because the class lists INotifyPropertyChanged again, the interface binds to this new
        /// event, which hides the base collection's event. NotifyOfPropertyChange raises only this
        /// one.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;
        private void NotifyOfPropertyChange([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
