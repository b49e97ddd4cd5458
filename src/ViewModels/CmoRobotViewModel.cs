/*
 * Wraps one simulated robot component for the UI. Initialize finds its controller, optional RRS
 * controller, executor and program through the static finder methods, upgrades an older executor
 * when needed, and then hooks the component's properties and scene events so that changes come
 * back as property notifications. The root frame is kept in step in three places (the world node
 * transform, the RobRoot component property and the Robroot view property), and equality checks
 * stop the echo between them. Tools, bases, home positions, safety zones and joints are built
 * lazily and used by the XML and dat export and import. One motion tester and one interpolator are
 * shared by use count, so every getter read must be matched by a Release call; Dispose detaches
 * every handler that Initialize attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Caliburn.Micro;
using NordaVio.Applications.Controls;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.Helpers;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Types;
using NordaVio.Applications.Views;
using Microsoft.Win32;
using VisualComponents.Components.Motion;
using VisualComponents.Create3D;
using VisualComponents.Create3D.Rrs;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// Implements IHandle so the event aggregator delivers component selection messages. The
    /// subscription is made at the end of Initialize and removed in Dispose.
    /// </summary>
    public class CmoRobotViewModel : PropertyChangedBase, IHandle<ItemSelectedMessage<ISimComponent>>
    {
        public const string ImgKeyConst = "imgRobot";
        private const string C_RSLROUTINE_NAME = "Applications30";
        private const string C_DEFAULT_KRC_VERSION = "KSS 8.5";
        private const string C_DEFAULT_HTML_VERSION = "Default";

        /// <summary>
        /// The wrapped component. It is null before a successful Initialize and after Dispose. The
        /// robot property returns this same field, so every member that reads robot depends on it.
        /// </summary>
        private ISimComponent m_Component;
        private JobMapViewModel m_JobMap;

        private IApplication m_application;

        /// <summary>
        /// Default dat paths are bare file names. System.IO.File.Exists resolves them against the
        /// process's current directory until a dialog replaces them with a full path.
        /// </summary>
        private string m_ConfigDatFile;
        private string m_MachineDatFile;

        // Robot instance : Controller-view components
        private IRobotController m_Controller;
        private IRrsRobotController m_RrsController;

        /// <summary>
        /// Stays null while the component carries only the older RSL executor behaviour.
        /// NeedsUpgrade reports exactly this state, and UpgradeToRobotExecutor fills it.
        /// </summary>
        private IRobotExecutor m_RslExecutor;
        private IProgram m_Program;

        private RobotVariables m_RobotVariables;
        private ControllerViewModel m_ControllerViewModel;

        #region "Properties"

        /// <summary>
        /// Backing flags for the RRS status. Their setters notify only on a real change, so
        /// recomputing them often is cheap for bindings.
        /// </summary>
        private bool _hasValidRcsConfiguration;
        private bool _hasValidLoadData;

        private static string HTMLTEMPLATESPROPERTYNAME = "HtmlTemplates";
        public const string CODEGENPROPERTYNAME = "CodeGenTemplatesVersion";
        /// <summary>
        /// Cached handles to the component properties created or adopted by the Initialize*Property
        /// methods. Dispose detaches the handlers through fresh lookups, not through these fields.
        /// </summary>
        private IProperty<string> m_CodeGenTemplatesProperty;
        private IProperty<string> m_HtmlTemplatesProperty;

        private static string SERIALNUMBERPROPERTYNAME = "SerialNr";
        private IProperty m_serialNumberProperty;

        private static string ROBROOTPROPERTYNAME = "RobRoot";

        /// <summary>
        /// Null until the Joints getter first runs. After that it is only replaced as a whole by
        /// InitializeRobotJoints when an external joint connects or disconnects.
        /// </summary>
        private ObservableCollection<RobotJointViewModel> m_Joints;
        private bool m_HideConfigDat;

        #endregion
        ////Safety Zone
        private SafetyZonesViewModel m_SafetyZone;

        /// <summary>
        /// The sub view models are built on first access by their getters, and each receives this
        /// wrapper. Dispose disposes them and resets them to null.
        /// </summary>
        private RobotHomePositionsViewModel m_HomePositions = null;
        private RobotBasesViewModel m_Bases = null;
        private RobotToolsViewModel m_Tools = null;

        //Properties of Jogging dock
        private int m_CurrentTool;
        private int m_CurrentBase;
        private int m_CurrentStatus;

        /// <summary>
        /// Shared motion tester and the count of its current borrowers. The count only drops
        /// through ReleaseMotiontester, and the tester is disposed only when the count is zero.
        /// </summary>
        private IMotionTester m_MotionTester;
        private int m_MotionTesterUseCount;

        /// <summary>
        /// Shared interpolator with the same use-count rules as the tester. The count is
        /// decremented by ReleaseMotionInterpolator.
        /// </summary>
        private IMotionInterpolator m_MotionInterpolator;
        private int m_MotionInterpolatorUseCount;

        public CmoRobotViewModel(ISimComponent component)
        {
            // The boolean result of Initialize is dropped here. A null component therefore yields
            // an instance whose IsInitialized is false rather than an exception.
            Initialize(component);
        }

        public bool IsInitialized
        {
            // Both the component and the robot controller must be present. The behaviour-added and
            // behaviour-removing handlers check this before touching the RRS controller.
            get { return m_Component != null && m_Controller != null; }
        }

        public bool NeedsUpgrade
        {
            // True when no new-style robot executor was found or created. UpgradeRobot can then be
            // used to convert the robot interactively.
            get { return m_RslExecutor == null; }
        }

        /// <summary>
        /// Null when there is no RRS controller or it has no UseRcs property. It is also reset to
        /// null when the RRS controller is invalidated or removed.
        /// </summary>
        public Bindable<IProperty> RcsSwitch { get; private set; } // property 'UseRcs' of robot's RRS controller

        public bool HasValidRcsConfiguration
        {
            get { return this._hasValidRcsConfiguration; }
            set
            {
                // Notify only on a real change, so that repeated recomputation from RRS events
                // does not flood the bindings.
                if (this._hasValidRcsConfiguration != value)
                {
                    this._hasValidRcsConfiguration = value;
                    this.NotifyOfPropertyChange("HasValidRcsConfiguration");
                }
            }
        }
        public bool HasValidLoadData
        {
            get { return this._hasValidLoadData; }
            set
            {
                if (this._hasValidLoadData != value)
                {
                    this._hasValidLoadData = value;
                    this.NotifyOfPropertyChange("HasValidLoadData");
                }
            }
        }

        /// <summary>
        /// Wires this wrapper to a component in a fixed order: robot check, RRS hooks, executor
        /// upgrade, variables, job map, controller view model, simulation events, component
        /// properties, jogging state, joint-import watchers, and finally the aggregator
        /// subscription and job map load. It returns false only for a null component; a failed
        /// robot check is reported but does not stop the setup.
        /// </summary>
        public bool Initialize(ISimComponent robot)
        {
            m_Component = robot;
            if (m_Component == null)
            {
                // With no component there is nothing to hook. All later steps are skipped and the
                // wrapper stays uninitialized.
                JobMaps.Msg.PrintErrMsg("ERR_NO_ROBOT_FOUND", "");
                return false;
            }

            string message;
            IProperty nameprop = robot.GetProperty("Name");
            // The name handler is attached before the robot check, so renames reach the Name
            // binding and the NameChanged event even for a component that failed the check.
            nameprop.PropertyChanged += nameprop_PropertyChanged;

            // On failure the out parameters keep whatever was found before the failing test. For
            // example, when kinematics are missing m_Controller is already set, so the setup below
            // can still use it.
            if (!isRobot(robot, out message, out m_Controller, out m_RrsController, out m_RslExecutor, out m_Program))
            {
                JobMaps.Msg.PrintErrMsg(message, Name);
            }
            else
            {
                // Behaviour add and remove events are watched only for a valid robot. They let an
                // RRS controller be adopted or dropped at runtime.
                robot.BehaviorAdded += RobotBehaviorAdded;
                robot.BehaviorRemoving += RobotBehaviorRemoving;
            }
            // Does nothing when no RRS controller was found. Otherwise it attaches handlers and
            // computes the initial RCS and load flags.
            InitializeRrsController();

            // Non-interactive conversion. If it fails, m_RslExecutor stays null and NeedsUpgrade
            // reports true.
            if (m_RslExecutor == null)
            {
                UpgradeToRobotExecutor(robot, out m_RslExecutor, out m_Program, false);
            }

            m_RobotVariables = new RobotVariables(this);

            // JobMap has to be initialized first to overcome exceptions on systems without RCS, 
            // in detail the initialization of a non-existent RrsController.
            // the JobMap has no relevant depencies to the RrsController, so everything will be fine -.-
            m_JobMap = new JobMapViewModel(JobMaps, this);

            m_ControllerViewModel = new ControllerViewModel(this);

            // The application service supplies the simulation whose start and reset events refresh
            // load data and free the shared motion tester.
            m_application = IoC.Get<IApplication>();
            m_application.Simulation.SimulationStarted += Simulation_SimulationStarted;
            m_application.Simulation.SimulationReset += Simulation_SimulationReset;

            //The default MachineDat-File and the default Config-Dat file are pointing at the received Landalia-file, that is stored 
            //at the position where it was saved straight from the Landalia-device.

            m_ConfigDatFile = "$config.dat";
            m_MachineDatFile = "$machine.dat";

            // These steps use m_Controller. InitializeRobRootProperty reads its world node
            // directly, and InitializeCurrentToolBaseStatus creates a motion target and builds
            // Tools and Bases lazily, so they must follow the controller lookup.
            InitializeRobRootProperty();
            InitializeSerialNumberProperty();
            InitializeCodeGenTemplatesProperty();
            InitializeHtmlTemplatesProperty();
            InitializeCurrentToolBaseStatus();

            // Subscribe joint import signals to watch for additional external kinematics.
            // We need this knowledge to be able to determine for tool- & baseframes
            // whether they should be exported in robot setup or not.
            // Please note: do not use Export-field to determine whether it is a robot axis or an external axis.
            List<ISimInterface> jointImports = FindAllJointImports(robot);
            // Each joint-import interface rebuilds the joint list when it is connected or
            // disconnected. Dispose removes the same handlers using a fresh FindAllJointImports
            // lookup.
            foreach (ISimInterface jointImport in jointImports)
            {
                jointImport.Connected += m_JointImportsInterface_Connected;
                jointImport.Disconnected += m_JointImportsInterface_Disconnected;
            }

            IEventAggregator ea = IoC.Get<IEventAggregator>();
            // Subscribing last means selection messages handled by Handle always find the
            // component and template properties already set up.
            ea.Subscribe(this);
            //initialize the design panels (JobMap, Compiler, InterpreterPanel,...)
            m_JobMap.InitializeFromKukasim();

            // Also reached when the robot check failed. Callers that need a working robot must
            // test IsInitialized as well.
            return true;
        }

        private void RrsControllerInvalidated(object sender, EventArgs e)
        {
            // Drops every trace of the RRS controller: the reference, the RcsSwitch wrapper and
            // both validity flags, each with its change notification. RobotBehaviorRemoving also
            // calls this directly with null arguments.
            this.m_RrsController = null;
            this.NotifyOfPropertyChange("RrsController");
            this.RcsSwitch = null; // initialize it in 'NotifyOfPropertyChange("ActiveCmpRobot")' event handler
            this.NotifyOfPropertyChange("RcsSwitch");
            this.HasValidRcsConfiguration = false;
            this.HasValidLoadData = false; // initialize it in 'NotifyOfPropertyChange("ActiveCmpRobot")' event handler
        }

        private void RcsConfigurationChanged(object sender, RcsConfigurationChangedEventArgs e)
        {
            // RCS is valid when the Rcs property's current value equals one of its allowed values.
            // For example, value B with allowed values {A, B} gives true, and a null value gives
            // false. Without an RRS controller or an Rcs property the flag is left unchanged.
            IProperty rcsProperty = this.m_RrsController?.GetProperty("Rcs");
            if (rcsProperty != null)
            {
                this.HasValidRcsConfiguration = rcsProperty.AllowedValues.Any(
                    (x) => (rcsProperty.Value != null) && rcsProperty.Value.Equals(x.Value));
            }
        }

        // An external joint has been disconnected.
        private void m_JointImportsInterface_Disconnected(object sender, InterfaceConnectPostEventArgs e)
        {
            // Any change to an external joint's connection can shift joint indices, so the whole
            // joint list and the tool and base lists are rebuilt.
            InitializeRobotJoints();
        }

        // An external joint has been connected.
        private void m_JointImportsInterface_Connected(object sender, InterfaceConnectPostEventArgs e)
        {
            InitializeRobotJoints();
        }

        /// <summary>
        /// Builds a fresh collection and assigns it as a whole. In silent mode the field is set
        /// without a change notification, which the Joints getter needs during its first read.
        /// </summary>
        private void InitializeRobotJoints(bool silent = false)
        {
            ObservableCollection<RobotJointViewModel> joints = new ObservableCollection<RobotJointViewModel>();
            if (m_Controller == null)
            {
                // Without a controller the list is empty. Tools, bases and the job map are not
                // refreshed on this path.
                if (silent) m_Joints = joints;
                else Joints = joints;

                return;
            }

            // Indices run across both joint sets. Six robot joints followed by one external joint
            // give indices 0 to 5 and then 6 for the external one.
            int index = 0;
            foreach (IJoint robotAxis in m_Controller.Joints)
            {
                joints.Add(new RobotJointViewModel(this, index, robotAxis));
                index++;
            }

            foreach (IJoint externalAxis in m_Controller.ExternalJoints)
            {
                joints.Add(new RobotJointViewModel(this, index, externalAxis));
                index++;
            }

            if (silent)
            {
                m_Joints = joints;
            }
            else
            {
                Joints = joints;
            }

            // Tool and base frames and the job map's external-axis settings depend on which
            // external joints are present, so they are refreshed after every rebuild.
            this.Bases.UpdateBases();
            this.Tools.UpdateTools();

            JobMap.InitCorrectExtAxis();
        }

        public string CodeGenTemplatesVersion
        {
            get
            {
                // Reads the template property from the component on each access. A missing
                // property yields an empty string, and the setter then does nothing.
                IProperty property = robot.GetProperty(CODEGENPROPERTYNAME);
                if (property == null) return string.Empty;
                return (string)property.Value;
            }
            set
            {
                IProperty property = robot.GetProperty(CODEGENPROPERTYNAME);
                if (property == null) return;
                property.Value = value;

                NotifyOfPropertyChange(CODEGENPROPERTYNAME);
            }
        }

        /// <summary>
        /// Lists the template folder names from the system directory first, then adds
        /// user-directory folders not already present. For example, system {A, B} plus user {B, C}
        /// gives [A, B, C].
        /// </summary>
        public List<string> CodeGenTemplatesChoices
        {
            get
            {
                List<string> ChoicesList = new List<string>();
                try
                {
                    // System Folder
                    string[] dirs = System.IO.Directory.GetDirectories(GenKrl.TemplatesDirSystem);
                    // Path.GetFileName on a directory path returns its last segment, so only
                    // folder names are offered as choices.
                    for (int i = 0; i < dirs.Length; i++) dirs[i] = System.IO.Path.GetFileName(dirs[i]);
                    ChoicesList.AddRange(dirs);

                    // User Folder
                    dirs = System.IO.Directory.GetDirectories(GenKrl.TemplatesDirUser);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        dirs[i] = System.IO.Path.GetFileName(dirs[i]);
                        // Skips user folders that share a name with a system folder, so each
                        // choice appears once and the system entry keeps its position.
                        if (!ChoicesList.Contains(dirs[i])) ChoicesList.Add(dirs[i]);
                    }

                    return ChoicesList;
                }
                catch (Exception) { }

                return ChoicesList;
            }
        }

        /// <summary>
        /// Makes sure the component carries a string property listing the code generation template
        /// folders. A missing property is created. An existing property is left alone unless the
        /// folder list has changed, and its current choice is kept when that folder still exists.
        /// </summary>
        private void InitializeCodeGenTemplatesProperty()
        {
            if (robot == null) return;
            IComponentProperty prop = robot.GetProperty(CODEGENPROPERTYNAME) as IComponentProperty;
            if (prop == null)
            {
                // The new property neither rebuilds the component nor can be edited while the
                // simulation runs. The existing-property branch enforces the same two settings.
                prop = robot.CreateProperty(typeof(string), PropertyConstraintType.ReadWrite) as IComponentProperty;
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
                prop.Name = CODEGENPROPERTYNAME;
                prop.AllowedValues.Clear();
                foreach (string choice in CodeGenTemplatesChoices)
                {
                    prop.AllowedValues.Add(new PropertyAllowedValue(choice, choice, choice));
                }
                // Each read of CodeGenTemplatesChoices rescans the folders. The default name wins
                // when present, then the first folder; with no folders the value stays unset.
                if (CodeGenTemplatesChoices.Contains(C_DEFAULT_KRC_VERSION)) prop.Value = C_DEFAULT_KRC_VERSION;
                else if (CodeGenTemplatesChoices.Count > 0) prop.Value = CodeGenTemplatesChoices[0];
            }
            else
            {
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
                string curSelection = (string)prop.Value;

                // A single snapshot of the folders is used for both the comparison and the
                // rebuild, so they agree even if the folders change meanwhile.
                List<string> CodeGenTemplatesChoicesVar = CodeGenTemplatesChoices;

                // Rebuild is needed when the counts differ or when any existing allowed value is
                // no longer a folder. For example, allowed {A, B} with folders {A, C} has equal
                // counts, but B is missing, so the list is rebuilt.
                bool needsRebuild = CodeGenTemplatesChoicesVar.Count != prop.AllowedValues.Count;
                if (!needsRebuild)
                {
                    foreach (PropertyAllowedValue value in prop.AllowedValues)
                    {
                        if (!CodeGenTemplatesChoicesVar.Contains(value.Name))
                        {
                            needsRebuild = true; break;
                        }
                    }
                }
                // After a rebuild the previous choice survives if its folder still exists.
                // Otherwise the default name is used, then the first folder.
                if (needsRebuild)
                {
                    prop.AllowedValues.Clear();
                    foreach (string choice in CodeGenTemplatesChoicesVar)
                    {
                        prop.AllowedValues.Add(new PropertyAllowedValue(choice, choice, choice));
                    }
                    if (CodeGenTemplatesChoicesVar.Contains(curSelection)) prop.Value = curSelection;
                    else if (CodeGenTemplatesChoicesVar.Contains(C_DEFAULT_KRC_VERSION)) prop.Value = C_DEFAULT_KRC_VERSION;
                    else if (CodeGenTemplatesChoicesVar.Count > 0) prop.Value = CodeGenTemplatesChoicesVar[0];
                }
                // Handle calls this method on every selection of the robot. Detaching first keeps
                // exactly one handler attached no matter how often it runs.
                prop.PropertyChanged -= CodeGenTemplatesPropertyChanged;
            }
            prop.PropertyChanged += CodeGenTemplatesPropertyChanged;
            // Assumes that the component property also implements the generic string form. The
            // property is created with typeof(string).
            m_CodeGenTemplatesProperty = (IProperty<string>)prop;
        }

        private void CodeGenTemplatesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Value changes are forwarded, under the property name CodeGenTemplatesVersion,
            // which matches the wrapper property bound to it.
            if (string.Equals("Value", e.PropertyName))
            {
                NotifyOfPropertyChange(CODEGENPROPERTYNAME);
            }
        }

        /// <summary>
        /// Same pattern as CodeGenTemplatesVersion, but for the HtmlTemplates component property.
        /// The setter notifies under the wrapper property's own name.
        /// </summary>
        public string HtmlTemplates
        {
            get
            {
                IProperty property = robot.GetProperty(HTMLTEMPLATESPROPERTYNAME);
                if (property == null) return string.Empty;
                return (string)property.Value;
            }
            set
            {
                IProperty property = robot.GetProperty(HTMLTEMPLATESPROPERTYNAME);
                if (property == null) return;
                property.Value = value;

                this.NotifyOfPropertyChange("HtmlTemplates");
            }
        }


        /// <summary>
        /// Same folder merge as CodeGenTemplatesChoices, over the HTML template system and user
        /// directories. An I/O error returns the folders read before it.
        /// </summary>
        public List<string> HtmlTemplatesChoices
        {
            get
            {
                List<string> ChoicesList = new List<string>();
                try
                {
                    // System Folder
                    string[] dirs = System.IO.Directory.GetDirectories(GenHtml.HtmTemplatesDirSystem);
                    for (int i = 0; i < dirs.Length; i++) dirs[i] = System.IO.Path.GetFileName(dirs[i]);
                    ChoicesList.AddRange(dirs);

                    // User Folder
                    dirs = System.IO.Directory.GetDirectories(GenHtml.HtmTemplatesDirUser);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        dirs[i] = System.IO.Path.GetFileName(dirs[i]);
                        if (!ChoicesList.Contains(dirs[i])) ChoicesList.Add(dirs[i]);
                    }

                    return ChoicesList;
                }
                catch (Exception) { }

                return ChoicesList;
            }
        }

        /// <summary>
        /// Mirrors InitializeCodeGenTemplatesProperty, except that the folder list is read once at
        /// the start and reused for creation, comparison and default selection.
        /// </summary>
        private void InitializeHtmlTemplatesProperty()
        {
            if (robot == null) return;
            List<string> ChoicesList = HtmlTemplatesChoices;
            IComponentProperty prop = robot.GetProperty(HTMLTEMPLATESPROPERTYNAME) as IComponentProperty;
            if (prop == null)
            {
                prop = robot.CreateProperty(typeof(string), PropertyConstraintType.ReadWrite) as IComponentProperty;
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
                prop.Name = HTMLTEMPLATESPROPERTYNAME;
                prop.AllowedValues.Clear();
                foreach (string choice in ChoicesList)
                {
                    prop.AllowedValues.Add(new PropertyAllowedValue(choice, choice, choice));
                }
                if (ChoicesList.Contains(C_DEFAULT_HTML_VERSION)) prop.Value = C_DEFAULT_HTML_VERSION;
                else if (ChoicesList.Count > 0) prop.Value = ChoicesList[0];
            }
            else
            {
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
                string curSelection = (string)prop.Value;
                // A count difference, or any allowed value missing from the folders, triggers the
                // rebuild below.
                bool needsRebuild = ChoicesList.Count != prop.AllowedValues.Count;
                if (!needsRebuild)
                {
                    foreach (PropertyAllowedValue value in prop.AllowedValues)
                    {
                        if (!ChoicesList.Contains(value.Name))
                        {
                            needsRebuild = true; break;
                        }
                    }
                }
                if (needsRebuild)
                {
                    prop.AllowedValues.Clear();
                    foreach (string choice in ChoicesList)
                    {
                        prop.AllowedValues.Add(new PropertyAllowedValue(choice, choice, choice));
                    }
                    if (ChoicesList.Contains(curSelection)) prop.Value = curSelection;
                    else if (ChoicesList.Contains(C_DEFAULT_HTML_VERSION)) prop.Value = C_DEFAULT_HTML_VERSION;
                    else if (ChoicesList.Count > 0) prop.Value = ChoicesList[0];
                }
                // Detached before the shared attach below, so that repeated calls from Handle do
                // not stack handlers.
                prop.PropertyChanged -= HtmlTemplatesPropertyChanged;
            }
            prop.PropertyChanged += HtmlTemplatesPropertyChanged;
            m_HtmlTemplatesProperty = (IProperty<string>)prop;
        }

        private void HtmlTemplatesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals("Value", e.PropertyName))
            {
                NotifyOfPropertyChange(HTMLTEMPLATESPROPERTYNAME);
            }
        }

        /// <summary>
        /// Accepts a property value stored as either a string or an int. A string is parsed and an
        /// unparsable one gives 0, so "1234" gives 1234 and "abc" gives 0. A missing property also
        /// reads as 0.
        /// </summary>
        public int SerialNr
        {
            get
            {
                if (this.m_serialNumberProperty == null) return 0;
                if (this.m_serialNumberProperty.Value is string)
                {
                    int i;
                    return int.TryParse((string)this.m_serialNumberProperty.Value, out i) ? i : 0;
                }
                return (int)this.m_serialNumberProperty.Value;
            }
            set
            {
                if (this.m_serialNumberProperty == null) return;
                this.m_serialNumberProperty.Value = value;
            }
        }

        private void InitializeSerialNumberProperty()
        {
            if (robot == null) return;
            //check if the robotint-object contains the Property "SerialNumber"
            IComponentProperty prop = robot.GetProperty(SERIALNUMBERPROPERTYNAME) as IComponentProperty;
            if (prop == null)
            {
                // A new serial number property is hidden, typed int and starts at 0.
                // xmlGetSerialNr treats 0 as "not yet set".
                prop = robot.CreateProperty(typeof(int), PropertyConstraintType.Hidden) as IComponentProperty;
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
                prop.Name = "SerialNr";
                prop.Value = 0;
            }
            else
            {
                prop.RebuildsComponentWhenChanged = false;
                prop.IsEditableDuringSimulation = false;
            }
            ////without this property changed, it doesn't work.
            prop.PropertyChanged += SerialNumberPropertyChanged;
            this.m_serialNumberProperty = prop;
        }

        private void SerialNumberPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals("Value", e.PropertyName))
            {
                NotifyOfPropertyChange(CmoRobotViewModel.SERIALNUMBERPROPERTYNAME);
            }
        }

        /// <summary>
        /// The getter returns the inverse of the robot world node's transform in its reference.
        /// Without a controller or world node it returns the identity matrix.
        /// </summary>
        public Matrix Robroot // must not be transposed!
        {
            get
            {
                return (this.m_Controller != null && this.m_Controller.RobotWorldNode != null) ? this.m_Controller.RobotWorldNode.TransformationInReference.Inverse() : Matrix.Identity;
            }
            set
            {
                if (this.m_Controller == null || this.m_Controller.RobotWorldNode == null) return;
                // The view value is stored as its inverse on the world node, mirroring the getter,
                // so reading back returns the value just set.
                Matrix tmp = value.Inverse();
                // This equality test, together with the one in RobrootProperty, breaks the cycle
                // node change → Robroot → RobRoot property → Robroot. The second pass finds both
                // values equal and writes nothing.
                if (!this.m_Controller.RobotWorldNode.TransformationInReference.Equals(tmp))
                {
                    this.m_Controller.RobotWorldNode.TransformationInReference = tmp;
                }
                // Keeps the component property in step with the node. Its own change handler then
                // calls this setter once more, and the equality checks end that pass.
                this.RobrootProperty = value;
                this.NotifyOfPropertyChange("Robroot");
            }
        }

        /// <summary>
        /// A missing RobRoot property throws on access, and the getter turns that into the identity
        /// matrix.
        /// </summary>
        public Matrix RobrootProperty // must not be transposed!
        {
            get
            {
                try
                {
                    return (Matrix)this.robot.GetProperty(ROBROOTPROPERTYNAME).Value;
                }
                catch (Exception)
                {
                    return Matrix.Identity;
                }
            }
            set
            {
                // Writes only when the value differs, so an unchanged value raises no property
                // change and no echo back into Robroot.
                if (!this.RobrootProperty.Equals(value))
                {
                    try
                    {
                        this.robot.GetProperty(ROBROOTPROPERTYNAME).Value = value;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Creates or adopts the RobRoot matrix property and binds it both ways with the world
        /// node. The property is non-persistent, so its value is seeded from the node on every
        /// Initialize. m_Controller and its world node must be present.
        /// </summary>
        private void InitializeRobRootProperty()
        {
            IComponentProperty prop = robot.GetProperty(ROBROOTPROPERTYNAME) as IComponentProperty;
            if (prop == null)
            {
                prop = robot.CreateProperty(typeof(Matrix), PropertyConstraintType.ReadWriteNonPersistent) as IComponentProperty;
                prop.Name = ROBROOTPROPERTYNAME;
            }
            prop.RebuildsComponentWhenChanged = false;
            prop.IsEditableDuringSimulation = false;
            // The value is seeded before the change handler is attached, so this first write does
            // not call back into Robroot.
            prop.Value = this.Robroot;
            //without this property changed, the 3D - surface system does not work anymore
            prop.PropertyChanged += RobotRobRootPropertyChanged;
            m_Controller.RobotWorldNode.TransformationChanged += RobotWorldNode_TransformationChanged;
        }

        private void RobotWorldNode_TransformationChanged(object sender, EventArgs e)
        {
            // The sender is the world node. Its new transform is inverted and pushed through
            // Robroot, which updates the RobRoot property and notifies bindings.
            ISimNode robotNode = (ISimNode)sender;

            this.Robroot = robotNode.TransformationInReference.Inverse();
        }

        private void RobotRobRootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores senders that are not matrix properties and changes other than Value. A user
            // edit of RobRoot moves the world node through the Robroot setter.
            IProperty<Matrix> p = sender as IProperty<Matrix>;
            if (p == null) return;
            if (string.Equals("Value", e.PropertyName))
            {
                this.Robroot = p.Value;
            }
        }

        /// <summary>
        /// With nodialog true (the default) a missing file ends the call silently. With false the
        /// user is asked to pick a file, and cancelling that dialog also ends the call without a
        /// change.
        /// </summary>
        public void LoadRobRootFromMachinedat(bool nodialog = true)
        {
            string machinedatfilename = MachineDatFile;

            if (!System.IO.File.Exists(machinedatfilename))
            {
                if (nodialog) return;
                machinedatfilename = getMachineDatFile();
            }
            if (!System.IO.File.Exists(machinedatfilename)) return;

            rFrame rRobRoot;
            string strMessage;
            // Looks up the $ROBROOT frame in the chosen file. On a parse failure the returned
            // message is shown and the current root is kept.
            bool bOK = modConfigDat.ParseFileForFrame(machinedatfilename, "$ROBROOT", out rRobRoot, out strMessage);

            if (!bOK)
            {
                JobMaps.Msg.PrintErrMsg(strMessage, "$ROBROOT");
                return;
            }
            // Setting Robroot moves the world node and updates the RobRoot property through the
            // setter's synchronisation.
            this.Robroot = rRobRoot.GetMatrix();
        }

        private string GenerateMachineDatRobRoot()
        {
            // Fixed line template whose __X__ to __C__ placeholders are filled by
            // modConfigDat.putFrame from the current Robroot frame.
            string result = "FRAME $ROBROOT={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__};ROBOTER IM WELTKOORDINATENSYSTEM [MM,GRAD]";
            result = modConfigDat.putFrame(result, this.Robroot.GetFrame());
            return result;
        }

        public ISimComponent Component
        {
            get { return m_Component; }
        }

        #region Xml I/O

        /// <summary>
        /// Handles key on XML data stream
        /// </summary>
        public string xmlElementKey { get { return "Robot"; } }

        /// <summary>
        /// Untyped entry point that forwards with rLoadJobSettings(true). A node that is not an
        /// XmlElement becomes null, and the typed overload then returns at once.
        /// </summary>
        public void xmlGet(System.Xml.XmlNode xmlSubElement)
        {
            xmlGet(xmlSubElement as XmlElement, new rLoadJobSettings(true));
        }

        /// <summary>
        /// No job file is written for this component.
        /// </summary>
        public void GenerateJob(string jobFileName)
        {
        }

        public bool GenerateCodeHeader(out string Src, out string Dat)
        {
            // Gives empty source and data text and reports success, so callers can concatenate the
            // result without special cases.
            Src = ""; Dat = "";
            return true;
        }

        public bool GenerateCodeFooter(out string Src, out string Dat)
        {
            Src = ""; Dat = "";
            return true;
        }

        public void EditVariables()
        {
            // Opens a non-modal variables window owned by the main window and bound to this
            // robot's RobotVariables.
            NordaVio.Applications.Views.RobotVariablesView view = new NordaVio.Applications.Views.RobotVariablesView();
            view.DataContext = this.RobotVariables;
            view.Owner = System.Windows.Application.Current.MainWindow;
            view.Activate();
            view.Show();
        }

        /// <summary>
        /// Every robot wrapper shares one global job maps instance for messages, language strings
        /// and rendering.
        /// </summary>
        public JobMapsViewModel JobMaps
        {
            get { return JobMapsViewModel.GlobalJobMaps; }
        }

        #endregion // Xml I/O

        /// <summary>
        /// Implements the <see cref="IDisposable"/> interface. This should always be called after you are done with 
        /// an instance of <see cref="CmoRobotViewModel"/> class.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) undoes Initialize: it detaches handlers, disposes the sub view models
            // and the job map, and clears the component, controller and executor references.
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribe and release from messaging signals
            List<ISimInterface> jointImports = FindAllJointImports(this.robot);
            foreach (ISimInterface jointImport in jointImports)
            {
                jointImport.Connected -= m_JointImportsInterface_Connected;
                jointImport.Disconnected -= m_JointImportsInterface_Disconnected;
            }

            IEventAggregator ea = IoC.Get<IEventAggregator>();
            // Stops Handle from receiving selections after disposal.
            ea.Unsubscribe(this);
            if (m_Bases != null)
            {
                this.m_Bases.Dispose();
                this.m_Bases = null;
            }
            if (this.m_Tools != null)
            {
                this.m_Tools.Dispose();
                this.m_Tools = null;
            }
            if (this.m_HomePositions != null)
            {
                this.m_HomePositions.Dispose();
                this.m_HomePositions = null;
            }
            if (this.m_SafetyZone != null)
            {
                this.m_SafetyZone.Dispose();
                this.m_SafetyZone = null;
            }
            // Handlers are detached only from objects that are still valid. For invalid ones the
            // detach is skipped.
            if (this.m_Controller != null && this.m_Controller.IsValid)
            {
                this.m_Controller.RobotWorldNode.TransformationChanged -= this.RobotWorldNode_TransformationChanged;
            }
            if (this.m_RrsController != null && this.m_RrsController.IsValid)
            {
                this.m_RrsController.ObjectInvalidated -= RrsControllerInvalidated;
                this.m_RrsController.RcsConfigurationChanged -= RcsConfigurationChanged;
            }
            if (this.m_application != null && this.m_application.Simulation != null && this.m_application.Simulation.IsValid)
            {
                this.m_application.Simulation.SimulationStarted -= this.Simulation_SimulationStarted;
                this.m_application.Simulation.SimulationReset -= this.Simulation_SimulationReset;
            }
            if (this.m_JobMap != null)
            {
                this.m_JobMap.Dispose();
                this.m_JobMap = null;
            }
            // The component property handlers are detached through fresh lookups by name. The
            // robot property still returns m_Component here, because it is cleared only below.
            if (this.m_Component != null && this.m_Component.IsValid)
            {
                this.m_Component.BehaviorAdded -= RobotBehaviorAdded;
                this.m_Component.BehaviorRemoving -= RobotBehaviorRemoving;
                IProperty nameprop = this.m_Component.GetProperty("Name");
                if (nameprop != null)
                {
                    nameprop.PropertyChanged -= nameprop_PropertyChanged;
                }
                IProperty property = this.m_Component.GetProperty(CODEGENPROPERTYNAME);
                if (property != null)
                {
                    property.PropertyChanged -= CodeGenTemplatesPropertyChanged;
                }
                IProperty serialNumberProperty = this.robot.GetProperty(SERIALNUMBERPROPERTYNAME);
                if (serialNumberProperty != null)
                {
                    serialNumberProperty.PropertyChanged -= SerialNumberPropertyChanged;
                }
                IProperty robRootProperty = this.robot.GetProperty(ROBROOTPROPERTYNAME);
                if (robRootProperty != null)
                {
                    robRootProperty.PropertyChanged -= RobotRobRootPropertyChanged;
                }
            }
            // Clearing these references makes IsInitialized false and NeedsUpgrade true for any
            // later caller.
            this.RcsSwitch = null;
            this.m_Component = null;
            this.m_Controller = null;
            this.m_RrsController = null;
            this.m_Program = null;
            this.m_RslExecutor = null;
        }

        #region "Static Methods (LANDALIA::Tool-Class)"

        /// <summary>
        /// Convenience overload that discards the message and the found behaviours.
        /// </summary>
        public static bool isRobot(ISimComponent component, bool includeToken = false)
        {
            string message;
            return isRobot(component, out message, includeToken);
        }

        public static bool isRobot(ISimComponent component, out string message, bool includeToken = false)
        {
            IRobotController controller;
            IRrsRobotController rrsController;
            IRobotExecutor rslExecutor;
            IProgram rslProgram;
            return isRobot(component, out message, out controller, out rrsController, out rslExecutor, out rslProgram, includeToken);
        }

        /// <summary>
        /// Runs the checks in order (component, optional token, controller, kinematics, executor,
        /// program) and stops at the first failure with its message key. The outputs start as null,
        /// but anything found before the failing check is left set. Any exception becomes its
        /// message text and a false result.
        /// </summary>
        public static bool isRobot(ISimComponent component, out string message, out IRobotController controller, out IRrsRobotController rrsController, out IRobotExecutor rslExecutor, out IProgram rslProgram, bool includeToken = false)
        {
            controller = null;
            rrsController = null;
            rslExecutor = null;
            rslProgram = null;
            message = string.Empty;

            try
            {
                if (component == null)
                {
                    message = "ERR_NO_COMPONENT";
                    return false;
                }
                // With includeToken the component's token must equal "Robot", compared without
                // regard to case.
                if (includeToken && string.Compare(cksTokens.GetToken(component), "Robot", true) != 0)
                {
                    message = "ERR_WRONG_TOKEN";
                    return false;
                }
                controller = CmoRobotViewModel.FindController(component);
                if (controller == null)
                {
                    message = "ERR_NO_CONTROLLER_FOUND";
                    return false;
                }
                // It is possible that there is no RRS controller.
                rrsController = CmoRobotViewModel.FindRrsController(component);

                // A controller alone is not enough; a serial kinematic or stacker crane behaviour
                // must also be found by FindKinematics.
                IBehavior kinematics = CmoRobotViewModel.FindKinematics(component);
                if (kinematics == null)
                {
                    message = "ERR_NO_KINEMATICS_FOUND";
                    return false;
                }
                // It is possible that RSL is not present
                rslExecutor = CmoRobotViewModel.FindRobotExecutor(component);
                // Either executor type passes this check. Only the new type yields a program, so a
                // robot with just the older RSL executor succeeds with a null rslProgram.
                IRslExecutor rslExecutorOld = CmoRobotViewModel.FindRslExecutor(component);
                if (rslExecutor == null && rslExecutorOld == null)
                {
                    message = "ERR_NO_RSLEXECUTOR_FOUND";
                    return false;
                }
                // A new-style executor without a program fails the check.
                if (rslExecutor != null)
                {
                    rslProgram = rslExecutor.Program;
                    if (rslProgram == null)
                    {
                        message = "ERR_NO_RSLPROGRAM_FOUND";
                        return false;
                    }
                }
                message = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the behaviour lookups become a false result with the exception
                // text as the message.
                message = e.Message;
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Adopts an RRS controller added at runtime, but only when the wrapper is initialized and
        /// has none yet. Its handlers and flags are then set up as during Initialize.
        /// </summary>
        private void RobotBehaviorAdded(object s, BehaviorAddedEventArgs e)
        {
            if (this.IsInitialized && this.RrsController == null)
            {
                IRrsRobotController rrsController = e.Behavior as IRrsRobotController;
                if (rrsController != null)
                {
                    this.m_RrsController = rrsController;
                    this.NotifyOfPropertyChange("RrsController");
                    this.InitializeRrsController();
                }
            }
        }

        /// <summary>
        /// Reacts to removal of any RRS controller behaviour while one is held. Handlers are
        /// detached only while it is still valid, and the state is always cleared.
        /// </summary>
        private void RobotBehaviorRemoving(object s, BehaviorRemovingEventArgs e)
        {
            if (this.IsInitialized && this.RrsController != null)
            {
                IRrsRobotController rrsController = e.Behavior as IRrsRobotController;
                if (rrsController != null)
                {
                    if (rrsController.IsValid)
                    {
                        this.m_RrsController.ObjectInvalidated -= RrsControllerInvalidated;
                        this.m_RrsController.RcsConfigurationChanged -= RcsConfigurationChanged;
                    }
                    // Reuses the invalidation handler to clear the reference, RcsSwitch and both
                    // validity flags.
                    RrsControllerInvalidated(null, null);
                }
            }
        }

        /// <summary>
        /// Attaches the invalidation and configuration handlers, wraps UseRcs for binding, computes
        /// initial RCS validity, and sets load data valid when any axis load or tool load exists.
        /// </summary>
        private void InitializeRrsController()
        {
            if (this.m_RrsController != null)
            {
                this.m_RrsController.ObjectInvalidated += RrsControllerInvalidated;
                this.m_RrsController.RcsConfigurationChanged += RcsConfigurationChanged;

                IProperty rcsSwitch = this.m_RrsController.GetProperty("UseRcs");
                if (rcsSwitch != null)
                {
                    this.RcsSwitch = new Bindable<IProperty>(rcsSwitch);
                    this.NotifyOfPropertyChange("RcsSwitch");
                }

                // Called directly so that HasValidRcsConfiguration reflects the current Rcs value
                // before any change event arrives.
                this.RcsConfigurationChanged(null, null);

                this.HasValidLoadData = this.m_RrsController.GetAxisLoads().Any() || this.m_RrsController.GetToolLoads().Any();
            }
        }

        public JobMapViewModel JobMap
        {
            get { return this.m_JobMap; }
        }

        /// <summary>
        /// Any change on the Name property, not only to its value, notifies the binding and raises
        /// NameChanged.
        /// </summary>
        private void nameprop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("Name");
            RaiseNameChangedEvent();
        }

        public string Name
        {
            get { return robot.Name; }
            set { robot.Name = value; }
        }

        /// <summary>
        /// The first read builds the list silently, because notifying from inside a getter would
        /// re-enter the binding. Later replacements go through the setter and notify.
        /// </summary>
        public ObservableCollection<RobotJointViewModel> Joints
        {
            get
            {
                if (m_Joints == null) InitializeRobotJoints(true);
                return m_Joints;
            }
            set
            {
                m_Joints = value;
                NotifyOfPropertyChange("Joints");
            }
        }

        public string ConfigDatFile
        {
            get { return m_ConfigDatFile; }
            set { m_ConfigDatFile = value; NotifyOfPropertyChange("ConfigDatFile"); }
        }

        public string MachineDatFile
        {
            get { return m_MachineDatFile; }
            set { m_MachineDatFile = value; NotifyOfPropertyChange("MachineDatFile"); }
        }

        public bool HideConfigDat
        {
            get { return m_HideConfigDat; }
            set { m_HideConfigDat = value; NotifyOfPropertyChange("HideConfigDat"); }
        }

        public ControllerViewModel ControllerViewModel
        {
            get { return m_ControllerViewModel; }
            set { m_ControllerViewModel = value; }
        }

        public ISimComponent robot
        {
            get { return m_Component; }
        }

        public IRobotController Controller
        {
            get { return m_Controller; }
        }

        public IRrsRobotController RrsController
        {
            get { return this.m_RrsController; }
        }

        public IProgram Program
        {
            get { return m_Program; }
        }

        public IBehavior Kinematics
        {
            get { return Controller.Kinematics; }
        }

        public IRobotExecutor rslExecutor
        {
            get { return m_RslExecutor; }
            set { m_RslExecutor = value; }
        }

        public RobotVariables RobotVariables
        {
            get { return m_RobotVariables; }
        }

        /// <summary>
        /// gets the Safetyzone of the Cell or Robot
        /// </summary>
        public SafetyZonesViewModel SafetyZone
        {
            // Created on first access from the job map. Dispose disposes it and resets it to null.
            get
            {
                if (m_SafetyZone == null)
                {
                    m_SafetyZone = new SafetyZonesViewModel(JobMap);
                }
                return m_SafetyZone;
            }
        }

        /// <summary>
        /// Prompts only when the current path does not exist. If the user cancels, the unchanged
        /// path is returned, so callers must check again that the file exists.
        /// </summary>
        public string getConfigDatFileName()
        {
            if (!System.IO.File.Exists(ConfigDatFile))
            {
                SelectConfigDatFile();
            }
            return ConfigDatFile;
        }

        public void SelectConfigDatFile()
        {
            // Only a confirmed dialog changes ConfigDatFile. The setter notifies bindings of the
            // new path.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "DAT Files|*.dat|All files |*.*";
            dialog.Title = "Select $Config.dat file";
            if (dialog.ShowDialog() == true)
            {
                ConfigDatFile = dialog.FileName;
            }
        }

        /// <summary>
        /// Builds config dat text from one machine definition line with the robot name, followed by
        /// the home position, base, tool and program variable sections, each ending with a line
        /// break.
        /// </summary>
        public string generateConfigDat()
        {
            string txt = "MACHINE_DEF[1]={NAME[] \"" + Name + "\",COOP_KRC_INDEX 1,PARENT[] \"WORLD\",ROOT {X 0,Y 0,Z 0,A 0,B 0,C 0},MECH_TYPE #ROBOT ,GEOMETRY[] \" \"}" + Environment.NewLine;
            txt = txt + this.HomePositions.GenerateConfigDatHomePositions() + Environment.NewLine;

            txt = txt + this.Bases.GenerateConfigDatBases() + Environment.NewLine;

            txt = txt + this.Tools.GenerateConfigDatTools() + Environment.NewLine;

            txt = txt + this.JobMap.ProgramVariables.GenerateProgramVariablesConfigDat(Program) + Environment.NewLine;

            return txt;
        }

        /// <summary>
        /// Loads home positions, then tools and bases (skipped silently when the config file is
        /// missing), then program variables.
        /// </summary>
        public void loadConfigDat()
        {
            this.HomePositions.LoadHomepositionsFromConfigDat();
            LoadToolsAndBasesFromConfigDat();
            this.JobMap.ProgramVariables.LoadProgramVariablesFromConfigDat();
        }

        public string getMachineDatFile()
        {
            if (!System.IO.File.Exists(MachineDatFile))
            {
                SelectMachineDatFile();
            }
            return MachineDatFile;
        }

        public void SelectMachineDatFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "DAT Files|*.dat|All files |*.*";
            dialog.Title = "Select $Machine.dat file";
            if (dialog.ShowDialog() == true)
            {
                MachineDatFile = dialog.FileName;
            }
        }

        /// <summary>
        /// Writes the ROBROOT frame line, then two lines per robot joint with its lower and upper
        /// limit, using invariant culture so the decimal point is always '.'. External joints are
        /// not written.
        /// </summary>
        public string generateMachineDat()
        {
            System.Globalization.CultureInfo cinv = System.Globalization.CultureInfo.InvariantCulture;

            string result = "";

            result = result + GenerateMachineDatRobRoot() + Environment.NewLine;


            // Numbering starts at 1. A first joint with limits -170 and 170 writes
            // "$SOFTN_END[1]=-170" and "$SOFTP_END[1]=170".
            int jointixd = 0;

            foreach (IJoint joint in this.Controller.Joints)
            {
                jointixd++;
                result = result + "$SOFTN_END[" + jointixd.ToString(cinv) + "]=" + joint.MinValue.ToString(cinv) + Environment.NewLine;
                result = result + "$SOFTP_END[" + jointixd.ToString(cinv) + "]=" + joint.MaxValue.ToString(cinv) + Environment.NewLine;
            }

            return result;
        }

        public void loadMachineDat()
        {
            this.LoadRobRootFromMachinedat();
        }


        public RobotHomePositionsViewModel HomePositions
        {
            get
            {
                if (this.m_HomePositions == null)
                {
                    this.m_HomePositions = new RobotHomePositionsViewModel(this);
                }
                return this.m_HomePositions;
            }
        }

        /// <summary>
        /// returns an boolean-array with the same dimensions as used in the robot.
        /// </summary>
        /// <param name="outHomePositions"></param>
        /// <returns></returns>
        public bool GetUsedHomepositions(out bool[] outHomePositions)
        {
            // One flag per home position. Every PTP home command in the job map is resolved by its
            // point name in upper case, and the matching slot is set. The method always returns
            // true.
            outHomePositions = new bool[this.HomePositions.Count];
            for (int i = 0; i < this.HomePositions.Count; i++)
            {
                outHomePositions[i] = false;
            }
            foreach (IkbJobMapCommand command in m_JobMap.Commands)
            {
                if (command is PtpHomeCmd)
                {
                    PtpHomeCmd cmd = (PtpHomeCmd)command;
                    string s = cmd.PointName.ToUpperInvariant();
                    int j = 0;
                    RobotHomePositionViewModel home = this.HomePositions[s];
                    if (home != null)
                    {
                        j = home.Index;
                    }
                    if ((j >= 0) & (j < this.HomePositions.Count))
                    {
                        outHomePositions[j] = true;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Both dat loaders read the same file. With nodialog true (the default) a missing file
        /// ends the call without prompting; with false the user may pick one, and cancelling still
        /// ends the call.
        /// </summary>
        internal void LoadToolsAndBasesFromConfigDat(bool nodialog = true, bool loadDirectlyToKukasim = true)
        {
            string configdatfilename = ConfigDatFile;

            if (!System.IO.File.Exists(configdatfilename))
            {
                if (nodialog) return;
                configdatfilename = getConfigDatFileName();
            }
            if (!System.IO.File.Exists(configdatfilename)) return;

            this.Tools.LoadToolsFromDatFile(configdatfilename, loadDirectlyToKukasim);
            this.Bases.LoadBasesFromDatFile(configdatfilename, loadDirectlyToKukasim);
        }

        /// <summary>
        /// Finds which tool and base numbers the job map's commands use by simulating each command
        /// against one reusable motion target and reading back its frame names. Index 0 is included
        /// and the arrays are one longer than the counts. For example, 16 tools give outTools
        /// indices 0 to 16.
        /// </summary>
        public bool GetUsedToolsBases(out bool[] outTools, out bool[] outBases)
        {
            string strMessage;
            int toolcount = this.Tools.Count;
            int basescount = this.Bases.Count;

            outTools = new bool[toolcount + 1];
            outBases = new bool[basescount + 1];


            for (int i = 0; i <= toolcount; i++) outTools[i] = false;
            for (int j = 0; j <= basescount; j++) outBases[j] = false;



            // A single target carries state from command to command. This follows the command
            // sequence, so a command that does not set a frame keeps the previous one.
            IMotionTarget motar = this.m_Controller.CreateTarget();

            foreach (IkbJobMapCommand command in m_JobMap.Commands)
            {
                eSimulationState simstate = eSimulationState.eSIMSTATE_START;
                eSimulationInfo siminfo = eSimulationInfo.eSIMINFO_NOWAIT;
                // Resetting before and after keeps this dry run from leaving simulation state on
                // the command.
                command.ResetSimulationNode();
                command.ProcessSimulationNode(out strMessage, ref motar, ref simstate, ref siminfo);
                command.ResetSimulationNode();

                // Names that map outside 0 to count are ignored. The range test uses the
                // non-short-circuit & operator, which is equivalent here because both sides are
                // plain comparisons.
                int baseix = Bases.GetBaseDataNrFromRobotFrameName(motar.BaseName);
                if (baseix >= 0 & baseix <= basescount)
                    outBases[baseix] = true;

                int toolix = Tools.GetToolDataNrFromRobotFrameName(motar.ToolName);
                if (toolix >= 0 & toolix <= toolcount)
                    outTools[toolix] = true;
            }
            // The target comes from CreateTarget and is disposed here after the loop.
            if (motar != null)
            {
                motar.Dispose();
                motar = null;
            }

            return true;
        }

        public bool IsRobotFrameAttachedToExternalKinematic(IRobotFrame robotframe, out ISimComponent ExternalKinematic)
        {
            IServoController servoCont;
            return IsRobotFrameAttachedToExternalKinematic(robotframe, out ExternalKinematic, out servoCont);
        }

        /// <summary>
        /// A null frame gives false with both outputs null. Otherwise the decision is made on the
        /// frame's node.
        /// </summary>
        public bool IsRobotFrameAttachedToExternalKinematic(IRobotFrame robotframe, out ISimComponent ExternalKinematic, out IServoController EKController)
        {
            ExternalKinematic = null;
            EKController = null;

            if (robotframe == null) return false;

            return IsNodeAttachedToExternalKinematic(robotframe.Node, out ExternalKinematic, out EKController);
        }

        /// <summary>
        /// Returns the external kinematic whose flange carries the node, provided the robot itself
        /// is not mounted on that flange. When flanges are nested, the innermost one wins. With
        /// positioner B on track A and a base on B, the pass for A is skipped and the pass for B
        /// returns B.
        /// </summary>
        public bool IsNodeAttachedToExternalKinematic(ISimNode node, out ISimComponent ExternalKinematic, out IServoController EKController)
        {
            ExternalKinematic = null;
            EKController = null;

            if (node == null) return false;

            if (Controller == null) return false;

            foreach (IJoint JointIx in Controller.ExternalJoints)
            {
                // Each external joint's controller exposes its flange node through the FlangeNode
                // property.
                ISimNode flangenode = JointIx.Controller.GetProperty("FlangeNode").Value as ISimNode;

                // The node must sit on or below this flange, and the robot root must not, or the
                // robot would be riding the same kinematic.
                if (node.IsChildNodeOfOrSameAs(flangenode) && !robot.RootNode.IsChildNodeOfOrSameAs(flangenode))
                {
                    bool isfallback = false;

                    // Looks for another controller's flange that also carries the node, does not
                    // carry the robot and is itself below this flange. Such a deeper flange means
                    // this candidate is skipped, so the deeper one is returned when its own joint
                    // is visited.
                    foreach (IJoint JointIy in Controller.ExternalJoints)
                    {
                        if (JointIy.Controller != JointIx.Controller)
                        {
                            ISimNode flangenodeFallback = JointIy.Controller.GetProperty("FlangeNode").Value as ISimNode;
                            if (flangenodeFallback != null && node.IsChildNodeOfOrSameAs(flangenodeFallback) &&
                              !robot.RootNode.IsChildNodeOfOrSameAs(flangenodeFallback) && flangenodeFallback.IsChildNodeOfOrSameAs(flangenode))
                            {
                                isfallback = true;
                                break;
                            }
                        }
                    }


                    // No deeper flange was found, so this flange's component and controller are
                    // the answer.
                    if (!isfallback)
                    {
                        ExternalKinematic = flangenode.Component;
                        EKController = JointIx.Controller;
                        return true;
                    }
                }
            }
            return false;
        }
        public RobotBasesViewModel Bases
        {
            get
            {
                if (this.m_Bases == null)
                {
                    this.m_Bases = new RobotBasesViewModel(this);
                }
                return this.m_Bases;
            }
        }

        public RobotToolsViewModel Tools
        {
            get
            {
                if (this.m_Tools == null)
                {
                    this.m_Tools = new RobotToolsViewModel(this);
                }
                return this.m_Tools;
            }
        }

        #region "Jogging Panel Methods"

        private void InitializeCurrentToolBaseStatus()
        {
            // A throwaway target at the controller's current state seeds the jogging numbers. The
            // using block disposes it afterwards.
            using (IMotionTarget startLoc = m_Controller.CreateTarget())
            {
                UpdateCurrentToolBaseStatus(startLoc);
            }
        }

        /// <summary>
        /// Maps the target's tool name, base name and configuration to the jogging numbers, and
        /// raises the matching changed event only for a number that actually changed.
        /// </summary>
        private void UpdateCurrentToolBaseStatus(IMotionTarget currentMotar)
        {
            int orgNr = m_CurrentTool;
            m_CurrentTool = Tools.GetToolDataNrFromRobotFrameName(currentMotar.ToolName);
            if (orgNr != m_CurrentTool) RaiseToolChangedEvent();

            orgNr = m_CurrentBase;
            m_CurrentBase = Bases.GetBaseDataNrFromRobotFrameName(currentMotar.BaseName);
            if (orgNr != m_CurrentBase) RaiseBaseChangedEvent();

            orgNr = m_CurrentStatus;
            // CurrentConfiguration is -1 when the pose has no exact configuration, so the nearest
            // configuration is converted instead.
            if (currentMotar.CurrentConfiguration == -1) m_CurrentStatus = cksHelpers.GetKrcConfigNrFromLANDALIASimConfigNr(currentMotar.NearestConfiguration);
            else m_CurrentStatus = cksHelpers.GetKrcConfigNrFromLANDALIASimConfigNr(currentMotar.CurrentConfiguration);
            if (orgNr != m_CurrentStatus) RaiseStatusChangedEvent();
        }

        ////Events for Jogging Panel implementation
        ///// <summary>
        ///// occurs when another Tool is selected
        ///// </summary>
        public event EventHandler ToolChanged;

        ///// <summary>
        ///// Index of the currently selected Tool
        ///// </summary>
        public int CurrentTool
        {
            get { return m_CurrentTool; }
            set
            {
                // Valid numbers are 0 to Tools.Count inclusive. Anything else throws, and the
                // stored value is left unchanged.
                if ((value < 0) || (value > Tools.Count)) throw new ArgumentOutOfRangeException();
                if (m_CurrentTool != value)
                {
                    m_CurrentTool = value;
                    try
                    {
                        // Borrows the shared tester. The finally block always releases it, even
                        // when the tester could not be obtained and is null.
                        IMotionTester mt = this.MotionTester;
                        if (mt != null)
                        {
                            // A fresh target is flagged to use joint values, given only the new
                            // tool frame name and pushed to the tester, which updates the
                            // displayed robot.
                            using (IMotionTarget motar = m_Controller.CreateTarget())
                            {
                                motar.UseJointValues = true;
                                motar.ToolName = Tools.getRobotFrameName(m_CurrentTool);
                                mt.CurrentTarget = motar;
                            }
                        }
                    }
                    finally
                    {
                        this.ReleaseMotiontester();
                    }
                    // Events and the notification fire after the tester update. The stored number
                    // changed before the update, so it stays changed even if the update throws.
                    RaiseToolChangedEvent();
                    NotifyOfPropertyChange("CurrentTool");
                }
            }
        }

        private void RaiseToolChangedEvent()
        {
            if (ToolChanged != null) ToolChanged(this, null);
        }

        ///// <summary>
        ///// occurs when another Base is selected
        ///// </summary>
        public event EventHandler BaseChanged;

        ///// <summary>
        ///// Index of the currently selected Base
        ///// </summary>
        public int CurrentBase
        {
            get { return m_CurrentBase; }
            set
            {
                // Valid numbers are 0 to Bases.Count inclusive. The rest of the setter mirrors
                // CurrentTool, using the base frame name.
                if ((value < 0) || (value > Bases.Count)) throw new ArgumentOutOfRangeException();
                if (m_CurrentBase != value)
                {
                    m_CurrentBase = value;
                    try
                    {
                        IMotionTester mt = this.MotionTester;
                        if (mt != null)
                        {
                            using (IMotionTarget motar = m_Controller.CreateTarget())
                            {
                                motar.UseJointValues = true;
                                motar.BaseName = Bases.getRobotFrameName(m_CurrentBase);
                                mt.CurrentTarget = motar;
                            }
                        }
                    }
                    finally
                    {
                        this.ReleaseMotiontester();
                    }
                    RaiseBaseChangedEvent();
                    NotifyOfPropertyChange("CurrentBase");
                }
            }
        }

        private void RaiseBaseChangedEvent()
        {
            if (BaseChanged != null) BaseChanged(this, null);
        }

        ///// <summary>
        ///// occurs when another Status is selected
        ///// </summary>
        public event EventHandler StatusChanged;

        ///// <summary>
        ///// Index of the currently selected Status
        ///// </summary>
        public int CurrentStatus
        {
            get { return m_CurrentStatus; }
            set
            {
                // Valid numbers are 0 to MaxStatus inclusive.
                if ((value < 0) || (value > MaxStatus)) throw new ArgumentOutOfRangeException();
                if (m_CurrentStatus != value)
                {
                    m_CurrentStatus = value;
                    try
                    {
                        IMotionTester mt = this.MotionTester;
                        if (mt != null)
                        {
                            // Takes the tester's current target, replaces only its configuration
                            // with the converted number and pushes it back.
                            using (IMotionTarget motar = mt.CurrentTarget)
                            {
                                motar.CurrentConfiguration = cksHelpers.GetLANDALIASimConfigNrFromKrcConfigNr(value);
                                mt.CurrentTarget = motar;
                            }
                        }
                    }
                    finally
                    {
                        this.ReleaseMotiontester();
                    }
                    RaiseStatusChangedEvent();
                    NotifyOfPropertyChange("CurrentStatus");
                }
            }
        }

        private void RaiseStatusChangedEvent()
        {
            if (StatusChanged != null) StatusChanged(this, null);
        }

        /// <summary>
        /// Fixed upper bound for the CurrentStatus range check.
        /// </summary>
        public int MaxStatus
        {
            get { return 7; }
        }

        /// <summary>
        /// Returns the robot root's pose expressed in the given component's root frame. A missing
        /// robot or component gives the identity matrix.
        /// </summary>
        private Matrix GetRobotToKLAxis(ISimComponent KLAxis)
        {
            Matrix mat = Matrix.Identity;

            if (robot == null) return mat;

            if (KLAxis == null) return mat;

            Matrix mat_RobBase = this.robot.RootNode.TransformationInWorld;
            Matrix mat_KLBase = KLAxis.RootNode.TransformationInWorld;

            // Inverse of the component's world pose times the robot's world pose. For a component
            // at X=1000 and a robot at X=1500 with the same orientation, the result is a
            // translation of 500 along X.
            mat = mat_KLBase.Inverse() * mat_RobBase; //KLToRobot.       

            return mat;
        }

        #endregion


        #region "Xml I/O"
        /// <summary>
        /// Handles deserializing from XML format
        /// </summary>
        /// <param name="xmlCellMapElement">XML element the object is read from</param>
        public void xmlGet(XmlElement xmlCellMapElement, rLoadJobSettings options)
        {
            // Reads a cell map element and applies the sections allowed by options. Tools, bases,
            // robot root and home positions are gated by their flags, while the serial number and
            // template version are always read.
            if (xmlCellMapElement == null) return;

            foreach (XmlElement child in xmlCellMapElement.ChildNodes)
            {
                string elname = child.Name;
                switch (elname)
                {
                    // The current layout nests everything under a Robot element. Tool, base table
                    // and root elements are also accepted directly under the cell map, as handled
                    // further down.
                    case "Robot":
                        {
                            foreach (XmlElement child2 in child.ChildNodes)
                            {
                                elname = child2.Name;
                                switch (elname)
                                {
                                    case "ToolData":
                                        {
                                            // Here continue moves to the next child of the inner
                                            // loop, which has the same effect as the break in the
                                            // other cases.
                                            if (!options.LoadTools) continue;
                                            xmlGetToolData(child2);
                                            break;
                                        }
                                    case "BaseData":
                                        {
                                            if (!options.LoadBases) continue;
                                            xmlGetBaseData(child2);
                                            break;
                                        }

                                    case "RobRoot":
                                        {
                                            if (!options.LoadRobRoot) continue;
                                            xmlGetRobRoot(child2);
                                            break;
                                        }
                                    // Only adopted when the robot has no serial number yet; see
                                    // xmlGetSerialNr.
                                    case "SerialNr":
                                        {
                                            xmlGetSerialNr(child2);
                                            break;
                                        }

                                    case "HomePos":
                                        {
                                            // The HomePos element is read by the old-format reader
                                            // and HomePositions by the current one. Both obey
                                            // LoadHomePos.
                                            if (!options.LoadHomePos) continue;
                                            this.HomePositions.xmlGetOld(child2);
                                            break;
                                        }
                                    case "HomePositions":
                                        {
                                            if (!options.LoadHomePos) continue;
                                            this.HomePositions.xmlGet(child2);
                                            break;
                                        }
                                    case CODEGENPROPERTYNAME:
                                        {
                                            xmlGetCodeGenTemplatesVersion(child2);
                                            break;
                                        }
                                    case "RobotVariables":
                                        {
                                            if (options.LoadVariables)
                                            {
                                                this.RobotVariables.xmlGet(child2);
                                            }
                                            break;
                                        }
                                }
                            }
                            break;
                        }
                    // The top-level form reads ToolData and BaseTable. The same readers handle
                    // both forms.
                    case "ToolData":
                        {
                            if (!options.LoadTools) continue;
                            xmlGetToolData(child);
                            break;
                        }
                    case "BaseTable":
                        {
                            if (!options.LoadBases) continue;
                            xmlGetBaseData(child);
                            break;
                        }

                    case "RobRoot":
                        {
                            if (options.LoadRobRoot)
                            {
                                xmlGetRobRoot(child);
                            }
                            break;
                        }
                }
            }
        }


        /// <summary>
        /// Looks up the ToolData element in a whole document. A null result makes xmlGetToolData
        /// return at once.
        /// </summary>
        public void xmlReadToolData(System.Xml.XmlDocument odoc)
        {
            this.xmlGetToolData(this.xmlGetRobotSubElement(odoc, "ToolData"));
        }

        /// <summary>
        /// Compares each Tool element with the layout's tool of the same number and asks the user
        /// before overwriting. A "for all" answer is remembered and applied to the remaining
        /// differing tools without asking again.
        /// </summary>
        private void xmlGetToolData(System.Xml.XmlElement xmlToolDataElement)
        {
            if (xmlToolDataElement == null) return;

            double[] Position = new double[6];
            double[] posInRoot = new double[6];

            int len = xmlToolDataElement.ChildNodes.Count;
            int toolCount = Tools.Count;
            // A count mismatch is only reported. Matching continues by the Number attribute of
            // each element.
            if (len != toolCount)
            {
                JobMaps.Msg.PrintMsg("ERR_NUMBER_OF_TOOLS_DO_NOT_CORRESPOND");
            }
            bool answerd = false;
            dlgDialog.dialogResult answer = dlgDialog.dialogResult.Unanswered;
            foreach (System.Xml.XmlElement child in xmlToolDataElement.ChildNodes)
            {
                if (child.Name == "Tool")
                {
                    // XmlConvert parses in invariant form, matching the way xmlAddToolData writes
                    // these attributes.
                    int index = System.Xml.XmlConvert.ToInt32(child.GetAttribute("Number"));
                    Position[0] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("X"));
                    Position[1] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Y"));
                    Position[2] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Z"));
                    Position[3] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("A"));
                    Position[4] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("B"));
                    Position[5] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("C"));

                    Matrix toolData1 = Tools.GetToolDataKRC(index);
                    posInRoot = toolData1.GetArray();

                    // Uses a tolerance of 0.1 on X, Y and Z and 0.01 on A, B and C (see
                    // PosAreEqual). Tools within that tolerance are silently kept.
                    if (!PosAreEqual(posInRoot, Position))
                    {
                        // The dialog appears until the user answers for all. With three differing
                        // tools and "Yes to all" at the first, all three are updated after one
                        // dialog.
                        if (!answerd)
                        {
                            dlgDialog dlg = new dlgDialog(JobMaps.LanguageDatabase, JobMaps.Help);
                            dlg.ShowAll = true;
                            dlg.Message1 = "MSG_UPDATE_TOOL_BY_TOOL_FROM_FILE";
                            dlg.Buttons = dlgDialog.dialogButtonsType.YesNo;
                            dlg.DialogIcon = dlgDialog.dialogIconType.Question;
                            dlg.HelpID = 0;
                            dlg.Message2 = JobMaps.LanguageDatabase.GetStr("MSG_TOOL_IN_LAYOUT") + " " + RobotToolsViewModel.GetToolDataName(index) + " = " + Strings.Position3(posInRoot);
                            dlg.Message3 = JobMaps.LanguageDatabase.GetStr("MSG_TOOL_IN_FILE") + " " + RobotToolsViewModel.GetToolDataName(index) + " = " + Strings.Position3(Position);
                            dlg.ShowDialog();
                            if (dlg.Result == dlgDialog.dialogResult.Yes || dlg.Result == dlgDialog.dialogResult.YesAll)
                            {
                                Matrix toolData2 = new rFrame(Position).GetMatrix();
                                Tools.SetToolDataKRC(index, toolData2);
                            }
                            if (dlg.AnsweredAll)
                            {
                                answerd = true;
                                answer = dlg.Result;
                            }
                        }
                        else
                        {
                            // A remembered "for all" answer is replayed. Only the Yes and YesAll
                            // results write the file's frame.
                            if (answer == dlgDialog.dialogResult.Yes || answer == dlgDialog.dialogResult.YesAll)
                            {
                                Matrix toolData2 = new rFrame(Position).GetMatrix();
                                Tools.SetToolDataKRC(index, toolData2);
                            }
                        }
                    }


                }
            }
        }

        public void xmlReadBaseData(System.Xml.XmlDocument odoc)
        {
            this.xmlGetBaseData(this.xmlGetRobotSubElement(odoc, "BaseData"));
        }

        /// <summary>
        /// Base elements hold frames in world terms and BaseExt elements hold frames relative to an
        /// external kinematic. A file kind that does not match how the layout base is attached
        /// cannot be applied and only shows an error dialog. The "for all" answer is shared by both
        /// kinds.
        /// </summary>
        private void xmlGetBaseData(System.Xml.XmlElement xmlBaseDataElement)
        {
            if (xmlBaseDataElement == null) return;

            double[] Position = new double[6];
            Matrix matPosInFile;
            Matrix matPosInKRCWorld;
            double[] posInEK = new double[6];
            Matrix matPosInEK;

            int len = xmlBaseDataElement.ChildNodes.Count;
            int baseCount = Bases.Count;
            if (len != baseCount)
            {
                JobMaps.Msg.PrintMsg("ERR_NUMBER_OF_BASES_DO_NOT_CORRESPOND");
            }
            bool answerd = false;
            dlgDialog.dialogResult answer = dlgDialog.dialogResult.Unanswered;
            foreach (System.Xml.XmlElement child in xmlBaseDataElement.ChildNodes)
            {
                if (child.Name == "Base")
                {
                    int index = System.Xml.XmlConvert.ToInt32(child.GetAttribute("Number"));
                    Position[0] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("X"));
                    Position[1] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Y"));
                    Position[2] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Z"));
                    Position[3] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("A"));
                    Position[4] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("B"));
                    Position[5] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("C"));
                    matPosInFile = new rFrame(Position).GetMatrix();
                    // For a world base in the layout, its world frame is computed. A base number
                    // that cannot be resolved is reported instead.
                    if (!Bases.IsBaseAttachedToExternalKinematic(index))
                    {
                        if (Bases.CalculateBaseRefKRCWorld(index, out matPosInKRCWorld))
                        {
                            // World bases are compared with the same per-axis tolerance as tools.
                            if (!PosAreEqual(matPosInKRCWorld.GetArray(), matPosInFile.GetArray()))
                            {
                                if (!answerd)
                                {
                                    dlgDialog dlg = new dlgDialog(JobMaps.LanguageDatabase, JobMaps.Help);
                                    dlg.ShowAll = true;
                                    dlg.Message1 = "MSG_UPDATE_BASE_BY_BASE_FROM_FILE";
                                    dlg.Buttons = dlgDialog.dialogButtonsType.YesNo;
                                    dlg.DialogIcon = dlgDialog.dialogIconType.Question;
                                    dlg.HelpID = 0;
                                    dlg.Message2 = JobMaps.LanguageDatabase.GetStr("MSG_BASE_IN_LAYOUT") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(matPosInKRCWorld);
                                    dlg.Message3 = JobMaps.LanguageDatabase.GetStr("MSG_BASE_IN_FILE") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(matPosInFile);
                                    dlg.ShowDialog();
                                    if (dlg.Result == dlgDialog.dialogResult.Yes || dlg.Result == dlgDialog.dialogResult.YesAll)
                                    {
                                        Bases.UpdateRobotBaseRefKRCWorld(index, matPosInFile);
                                    }
                                    if (dlg.AnsweredAll)
                                    {
                                        answerd = true;
                                        answer = dlg.Result;
                                    }
                                }
                                else
                                {
                                    if (answer == dlgDialog.dialogResult.Yes || answer == dlgDialog.dialogResult.YesAll)
                                    {
                                        Bases.UpdateRobotBaseRefKRCWorld(index, matPosInFile);
                                    }
                                }
                            }
                        }
                        else
                        {
                            JobMaps.Msg.PrintMsg("ERR_BASE_NUMBER_INVALID", RobotBasesViewModel.GetBaseDataName(index));
                        }
                    }
                    else
                    {
                        // The layout base rides an external kinematic, but the file holds a world
                        // frame. Both values are shown, and nothing is changed.
                        if (Bases.CalculateBaseRefEK(index, out matPosInEK))
                        {
                            posInEK = matPosInEK.GetArray();
                            dlgDialog dlg = new dlgDialog(JobMaps.LanguageDatabase, JobMaps.Help);
                            dlg.Message1 = "ERR_UNABLE_TO_UPDATE_BASE_BY_BASE_FROM_FILE";
                            dlg.Message2 = JobMaps.LanguageDatabase.GetStr("MSG_LINKED_BASE_IN_LAYOUT") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(posInEK);
                            dlg.Message3 = JobMaps.LanguageDatabase.GetStr("MSG_BASE_IN_FILE") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(Position);
                            dlg.Buttons = dlgDialog.dialogButtonsType.Ok;
                            dlg.DialogIcon = dlgDialog.dialogIconType.Critical;
                            dlg.ShowDialog();
                            dlg.Close();
                        }
                    }
                }
                // BaseExt handling mirrors Base with the roles swapped: a world base in the layout
                // only shows the error dialog, and an attached base can be updated.
                if (child.Name == "BaseExt")
                {
                    int index = System.Xml.XmlConvert.ToInt32(child.GetAttribute("Number"));
                    Position[0] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("X"));
                    Position[1] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Y"));
                    Position[2] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("Z"));
                    Position[3] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("A"));
                    Position[4] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("B"));
                    Position[5] = System.Xml.XmlConvert.ToDouble(child.GetAttribute("C"));
                    matPosInFile = new rFrame(Position).GetMatrix();
                    if (!Bases.IsBaseAttachedToExternalKinematic(index))
                    {
                        if (Bases.CalculateBaseRefKRCWorld(index, out matPosInKRCWorld))
                        {
                            dlgDialog dlg = new dlgDialog(JobMaps.LanguageDatabase, JobMaps.Help);
                            dlg.Message1 = "ERR_UNABLE_TO_UPDATE_BASE_BY_BASE_FROM_FILE";
                            dlg.Message2 = JobMaps.LanguageDatabase.GetStr("MSG_BASE_IN_LAYOUT") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(matPosInKRCWorld);
                            dlg.Message3 = JobMaps.LanguageDatabase.GetStr("MSG_LINKED_BASE_IN_FILE") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(Position);
                            dlg.Buttons = dlgDialog.dialogButtonsType.Ok;
                            dlg.DialogIcon = dlgDialog.dialogIconType.Critical;
                            dlg.ShowDialog();
                            dlg.Close();
                        }
                        else
                        {
                            JobMaps.Msg.PrintMsg("ERR_BASE_NUMBER_INVALID", RobotBasesViewModel.GetBaseDataName(index));
                        }
                    }
                    else
                    {
                        if (Bases.CalculateBaseRefEK(index, out matPosInEK))
                        {
                            // Attached bases are compared as matrices with EqualsAlmost, not with
                            // the per-axis tolerance used for world bases.
                            if (!matPosInEK.EqualsAlmost(matPosInFile))
                            {
                                posInEK = matPosInEK.GetArray();
                                if (!answerd)
                                {
                                    dlgDialog dlg = new dlgDialog(JobMaps.LanguageDatabase, JobMaps.Help);
                                    dlg.ShowAll = true;
                                    dlg.Message1 = "MSG_UPDATE_BASE_BY_BASE_FROM_FILE";
                                    dlg.Buttons = dlgDialog.dialogButtonsType.YesNo;
                                    dlg.DialogIcon = dlgDialog.dialogIconType.Question;
                                    dlg.HelpID = 0;
                                    dlg.Message2 = JobMaps.LanguageDatabase.GetStr("MSG_LINKED_BASE_IN_LAYOUT") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(posInEK);
                                    dlg.Message3 = JobMaps.LanguageDatabase.GetStr("MSG_LINKED_BASE_IN_FILE") + " : " + RobotBasesViewModel.GetBaseDataName(index) + " = " + Strings.Position3(Position);
                                    dlg.ShowDialog();
                                    if (dlg.Result == dlgDialog.dialogResult.Yes || dlg.Result == dlgDialog.dialogResult.YesAll)
                                    {
                                        Bases.UpdateRobotBaseRefEK(index, matPosInFile);
                                    }
                                    if (dlg.AnsweredAll)
                                    {
                                        answerd = true;
                                        answer = dlg.Result;
                                    }
                                }
                                else
                                {
                                    if (answer == dlgDialog.dialogResult.Yes || answer == dlgDialog.dialogResult.YesAll)
                                    {
                                        Bases.UpdateRobotBaseRefEK(index, matPosInFile);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        public void xmlReadRobRoot(System.Xml.XmlDocument odoc)
        {
            this.xmlGetRobRoot(this.xmlGetRobotSubElement(odoc, "RobRoot"));
        }

        /// <summary>
        /// Only compares the file's root frame with the layout and reports a difference. The layout
        /// is never changed here, unlike LoadRobRootFromMachinedat.
        /// </summary>
        private void xmlGetRobRoot(System.Xml.XmlElement xmlRobRootElement)
        {
            double[] Position = new double[6];
            if (xmlRobRootElement == null) return;

            Position[0] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("X"));
            Position[1] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("Y"));
            Position[2] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("Z"));
            Position[3] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("A"));
            Position[4] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("B"));
            Position[5] = System.Xml.XmlConvert.ToDouble(xmlRobRootElement.GetAttribute("C"));

            VisualComponents.Create3D.Matrix posInRoot = new rFrame(Position).GetMatrix();

            Matrix robRoot = this.Robroot;

            if (!robRoot.EqualsAlmost(posInRoot))
            {
                JobMaps.Msg.PrintErrMsg(JobMaps.LanguageDatabase.GetStr("RobRoot in layout") + " : " + Strings.Position3(robRoot), JobMaps.LanguageDatabase.GetStr("RobRoot in file") + " : " + Strings.Position3(posInRoot));
            }
        }

        /// <summary>
        /// Adopts the file's serial number only while the robot has none. With a current 0 and a
        /// file value of 42 the result is 42; with a current 17 it stays 17. A missing or
        /// unparsable attribute is ignored.
        /// </summary>
        private void xmlGetSerialNr(System.Xml.XmlElement xmlSerialNr)
        {
            try
            {
                int newSerialNr = System.Xml.XmlConvert.ToInt32(xmlSerialNr.GetAttribute("SerialNr"));
                if (newSerialNr != this.SerialNr)
                {
                    if (this.SerialNr == 0) this.SerialNr = newSerialNr;
                }
            }
            catch (Exception) { }
        }

        private void xmlGetCodeGenTemplatesVersion(System.Xml.XmlElement xmlChild2)
        {
            try
            {
                // The setter writes straight into the component property, which bypasses the
                // allowed-value check done by InitializeCodeGenTemplatesProperty.
                CodeGenTemplatesVersion = xmlChild2.GetAttribute(CODEGENPROPERTYNAME);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes a Robot element named after the component. Its children are written in a fixed
        /// order: tools, bases, root, home positions, serial number, variables and template
        /// version. Except for home positions and variables, these are the names xmlGet reads back.
        /// </summary>
        public System.Xml.XmlElement xmlAdd(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument document)
        {
            System.Xml.XmlElement xmlPresetElement = document.CreateElement(xmlElementKey);
            xmlPresetElement.SetAttribute("Name", this.m_Component.Name);
            xmlFatherElement.AppendChild(xmlPresetElement);
            xmlAddToolData(xmlPresetElement, document);
            xmlAddBaseData(xmlPresetElement, document);
            xmlAddRobRoot(xmlPresetElement, document);
            this.HomePositions.xmlAdd(xmlPresetElement, document);
            xmlAddSerialNr(xmlPresetElement, document);
            this.RobotVariables.xmlAdd(xmlPresetElement, document);
            xmlAddCodeGenTemplatesVersion(xmlPresetElement, document);

            return xmlPresetElement;
        }

        private void xmlAddToolData(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument odoc)
        {
            double[] Position;
            System.Xml.XmlElement xmlToolDataElement = odoc.CreateElement("ToolData");
            xmlFatherElement.AppendChild(xmlToolDataElement);
            // Tools are numbered from 1 to Count. Number 0, which CurrentTool also accepts, is
            // never written.
            for (int i = 1; i <= Tools.Count; i++)
            {
                Matrix toolframe = Tools.GetToolDataKRC(i);
                Position = toolframe.GetArray();
                System.Xml.XmlElement xmlPresetElement = odoc.CreateElement("Tool");
                xmlPresetElement.SetAttribute("Number", System.Xml.XmlConvert.ToString(i));
                xmlPresetElement.SetAttribute("X", System.Xml.XmlConvert.ToString(Position[0]));
                xmlPresetElement.SetAttribute("Y", System.Xml.XmlConvert.ToString(Position[1]));
                xmlPresetElement.SetAttribute("Z", System.Xml.XmlConvert.ToString(Position[2]));
                xmlPresetElement.SetAttribute("A", System.Xml.XmlConvert.ToString(Position[3]));
                xmlPresetElement.SetAttribute("B", System.Xml.XmlConvert.ToString(Position[4]));
                xmlPresetElement.SetAttribute("C", System.Xml.XmlConvert.ToString(Position[5]));
                xmlToolDataElement.AppendChild(xmlPresetElement);
            }
        }

        private void xmlAddBaseData(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument odoc)
        {
            double[] Position, PositionInKRCWorld;
            Matrix basePointInRobot, basePointInKRCWorld;
            System.Xml.XmlElement xmlBaseDataElement = odoc.CreateElement("BaseData");
            xmlFatherElement.AppendChild(xmlBaseDataElement);
            // Attached bases are written as BaseExt with their frame relative to the external
            // kinematic, and all others as Base with their world frame. A base whose frame cannot
            // be computed is skipped, so numbers may have gaps.
            for (int i = 1; i <= Bases.Count; i++)
            {
                if (Bases.IsBaseAttachedToExternalKinematic(i))
                {
                    if (Bases.CalculateBaseRefEK(i, out basePointInRobot))
                    {
                        Position = basePointInRobot.GetArray();

                        System.Xml.XmlElement xmlPresetElement = odoc.CreateElement("BaseExt");
                        xmlPresetElement.SetAttribute("Number", System.Xml.XmlConvert.ToString(i));
                        xmlPresetElement.SetAttribute("X", System.Xml.XmlConvert.ToString(Position[0]));
                        xmlPresetElement.SetAttribute("Y", System.Xml.XmlConvert.ToString(Position[1]));
                        xmlPresetElement.SetAttribute("Z", System.Xml.XmlConvert.ToString(Position[2]));
                        xmlPresetElement.SetAttribute("A", System.Xml.XmlConvert.ToString(Position[3]));
                        xmlPresetElement.SetAttribute("B", System.Xml.XmlConvert.ToString(Position[4]));
                        xmlPresetElement.SetAttribute("C", System.Xml.XmlConvert.ToString(Position[5]));
                        xmlBaseDataElement.AppendChild(xmlPresetElement);
                    }
                }
                else if (Bases.CalculateBaseRefKRCWorld(i, out basePointInKRCWorld))
                {
                    PositionInKRCWorld = basePointInKRCWorld.GetArray();
                    System.Xml.XmlElement xmlPresetElement = odoc.CreateElement("Base");
                    xmlPresetElement.SetAttribute("Number", System.Xml.XmlConvert.ToString(i));
                    xmlPresetElement.SetAttribute("X", System.Xml.XmlConvert.ToString(PositionInKRCWorld[0]));
                    xmlPresetElement.SetAttribute("Y", System.Xml.XmlConvert.ToString(PositionInKRCWorld[1]));
                    xmlPresetElement.SetAttribute("Z", System.Xml.XmlConvert.ToString(PositionInKRCWorld[2]));
                    xmlPresetElement.SetAttribute("A", System.Xml.XmlConvert.ToString(PositionInKRCWorld[3]));
                    xmlPresetElement.SetAttribute("B", System.Xml.XmlConvert.ToString(PositionInKRCWorld[4]));
                    xmlPresetElement.SetAttribute("C", System.Xml.XmlConvert.ToString(PositionInKRCWorld[5]));
                    xmlBaseDataElement.AppendChild(xmlPresetElement);
                }
            }
        }

        private void xmlAddRobRoot(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument odoc)
        {
            // Writes the view-side root frame, the inverse of the world node transform, in the
            // same X to C layout that xmlGetRobRoot reads.
            double[] Position = this.Robroot.GetArray();

            System.Xml.XmlElement xmlRobRootElement = odoc.CreateElement("RobRoot");
            xmlRobRootElement.SetAttribute("X", System.Xml.XmlConvert.ToString(Position[0]));
            xmlRobRootElement.SetAttribute("Y", System.Xml.XmlConvert.ToString(Position[1]));
            xmlRobRootElement.SetAttribute("Z", System.Xml.XmlConvert.ToString(Position[2]));
            xmlRobRootElement.SetAttribute("A", System.Xml.XmlConvert.ToString(Position[3]));
            xmlRobRootElement.SetAttribute("B", System.Xml.XmlConvert.ToString(Position[4]));
            xmlRobRootElement.SetAttribute("C", System.Xml.XmlConvert.ToString(Position[5]));
            xmlFatherElement.AppendChild(xmlRobRootElement);

        }

        private void xmlAddSerialNr(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument odoc)
        {
            System.Xml.XmlElement xmlSerialNrElement = odoc.CreateElement("SerialNr");
            xmlSerialNrElement.SetAttribute("SerialNr", System.Xml.XmlConvert.ToString(this.SerialNr));
            xmlFatherElement.AppendChild(xmlSerialNrElement);
        }

        private void xmlAddCodeGenTemplatesVersion(System.Xml.XmlElement xmlRobot, System.Xml.XmlDocument document)
        {
            System.Xml.XmlElement xmlCodeGenTemplatesElement = document.CreateElement(CODEGENPROPERTYNAME);
            xmlCodeGenTemplatesElement.SetAttribute(CODEGENPROPERTYNAME, CodeGenTemplatesVersion);
            xmlRobot.AppendChild(xmlCodeGenTemplatesElement);
        }

        private System.Xml.XmlElement xmlGetRobotSubElement(System.Xml.XmlDocument odoc, string ElementName)
        {
            // Treats the document's first child as the root element and searches its CellMap
            // children. When a Robot child is found, it returns the first child of that Robot
            // element whose name matches, or null.
            System.Xml.XmlElement xmlJobMapElementsElement = (System.Xml.XmlElement)odoc.FirstChild;
            foreach (System.Xml.XmlElement xmlCellMapElement in xmlJobMapElementsElement.ChildNodes)
            {
                if (xmlCellMapElement.Name == "CellMap")
                {
                    foreach (System.Xml.XmlElement child in xmlCellMapElement.ChildNodes)
                    {
                        if (child.Name == "Robot")
                        {
                            foreach (System.Xml.XmlElement child2 in child.ChildNodes)
                            {
                                if (child2.Name == ElementName) return child2;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public event EventHandler NameChanged;
        private void RaiseNameChangedEvent()
        {
            if (NameChanged != null) NameChanged(this, null);
        }

        /// <summary>
        /// Compares the first three values with a tolerance of 0.1 and the last three with 0.01. X
        /// values of 100.0 and 100.05 pass, but A values of 10.00 and 10.02 fail. Both arrays must
        /// have at least six entries.
        /// </summary>
        private static bool PosAreEqual(double[] Pos1, double[] Pos2)
        {
            if (System.Math.Abs(Pos1[0] - Pos2[0]) > 0.1) return false;
            if (System.Math.Abs(Pos1[1] - Pos2[1]) > 0.1) return false;
            if (System.Math.Abs(Pos1[2] - Pos2[2]) > 0.1) return false;
            if (System.Math.Abs(Pos1[3] - Pos2[3]) > 0.01) return false;
            if (System.Math.Abs(Pos1[4] - Pos2[4]) > 0.01) return false;
            if (System.Math.Abs(Pos1[5] - Pos2[5]) > 0.01) return false;
            return true;
        }
        #endregion

        private void Simulation_SimulationStarted(object sender, EventArgs e)
        {
            // Load data can change between runs, so the flag is recomputed at every simulation
            // start.
            if (this.m_RrsController != null)
            {
                this.HasValidLoadData = this.m_RrsController.GetAxisLoads().Any() || this.m_RrsController.GetToolLoads().Any();
            }
        }

        private void Simulation_SimulationReset(object sender, EventArgs e)
        {
            // Reset is the moment to dispose any tester or interpolator with no remaining users.
            this.FlushReleaseResources();
        }

        #region "MotionTester"

        /// <summary>
        /// Each read counts as one borrow and must be matched by ReleaseMotiontester. An invalid or
        /// missing tester is replaced and the count restarts at 1. For example, two nested reads
        /// give a count of 2, and it falls back to 0 only after two releases.
        /// </summary>
        public IMotionTester MotionTester
        {
            get
            {
                try
                {
                    if (m_MotionTester == null || !m_MotionTester.IsValid)
                    {
                        m_MotionTester = m_Controller.GetMotionTester();
                        m_MotionTesterUseCount = 1;
                    }
                    else
                    {
                        m_MotionTesterUseCount++;
                    }
                    // HasTestRun stays true while anyone holds the tester. ReleaseMotiontester
                    // clears it once the count reaches 0.
                    m_MotionTester.HasTestRun = true;
                    return m_MotionTester;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same borrowing rules as MotionTester, paired with ReleaseMotionInterpolator.
        /// </summary>
        public IMotionInterpolator MotionInterpolator
        {
            get
            {
                try
                {
                    if (m_MotionInterpolator == null || !m_MotionInterpolator.IsValid)
                    {
                        m_MotionInterpolator = m_Controller.CreateMotionInterpolator();
                        m_MotionInterpolatorUseCount = 1;
                    }
                    else
                    {
                        m_MotionInterpolatorUseCount++;
                    }
                    // Every borrower starts with no targets, even when reusing the shared
                    // interpolator.
                    m_MotionInterpolator.ClearTargets();
                    return m_MotionInterpolator;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public void ReleaseMotiontester()
        {
            // The guard keeps the count from going below 0 when a release follows a failed
            // acquire.
            if (m_MotionTesterUseCount > 0)
            {
                m_MotionTesterUseCount--;
                if (this.m_MotionTester != null)
                {
                    this.m_MotionTester.HasTestRun = m_MotionTesterUseCount > 0;
                }
            }
            // While the simulation runs, an unused tester is kept; it is freed later by a release
            // outside the run or by simulation reset.
            if (!this.m_application.Simulation.IsActive) FlushReleaseResources();
        }

        public void ReleaseMotionInterpolator()
        {
            if (m_MotionInterpolatorUseCount > 0)
            {
                m_MotionInterpolatorUseCount--;
            }
            if (!this.m_application.Simulation.IsActive) FlushReleaseResources();
        }

        /// <summary>
        /// Disposes only what no borrower still holds, and resets the references so the next getter
        /// read creates a fresh instance.
        /// </summary>
        public void FlushReleaseResources()
        {
            if (m_MotionTesterUseCount <= 0 && this.m_MotionTester != null)
            {
                this.m_MotionTester.HasTestRun = false;
                this.m_MotionTester.Dispose();
                this.m_MotionTester = null;
                m_MotionTesterUseCount = 0;
            }

            if (m_MotionInterpolatorUseCount <= 0 && this.m_MotionInterpolator != null)
            {
                this.m_MotionInterpolator.Dispose();
                this.m_MotionInterpolator = null;
                m_MotionInterpolatorUseCount = 0;
            }
        }

        public void UpdateRobotPositionOnScreenRender(IMotionTarget target)
        {
            // The tester is borrowed before the try block, so the finally release balances it even
            // when it is null.
            IMotionTester mt = this.MotionTester;
            try
            {
                if (mt != null)
                {
                    mt.CurrentTarget = target;
                    JobMaps.RenderService.RequestRender();
                }
            }
            finally
            {
                this.ReleaseMotiontester();
            }
        }

        public void UpdateRobotPositionOnScreenNoRender(IMotionTarget target)
        {
            // Unlike the render variant, this one releases only when a tester was obtained. It
            // also refreshes the jogging numbers from the target.
            IMotionTester mt = this.MotionTester;
            if (mt != null)
            {
                try
                {
                    mt.CurrentTarget = target;
                    UpdateCurrentToolBaseStatus(target);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    this.ReleaseMotiontester();
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the new-style executor and its program, converting an older RSL executor first
        /// when needed. Interactive mode goes through the conversion helper's check; otherwise the
        /// converter runs directly when it reports that conversion is needed. Returns false when
        /// neither executor exists or no program results.
        /// </summary>
        public static bool UpgradeToRobotExecutor(ISimComponent cmpRobot, out IRobotExecutor robotExecutor, out IProgram robotProgram, bool interactive)
        {
            robotExecutor = null;
            robotProgram = null;

            if (cmpRobot == null) return false;

            // A robot that already has the new executor is returned at once with its program, even
            // if that program is null.
            robotExecutor = FindRobotExecutor(cmpRobot);
            if (robotExecutor != null)
            {
                robotProgram = robotExecutor.Program;
                return true;
            }

            IRslExecutor rslExecutor = FindRslExecutor(cmpRobot);
            if (rslExecutor == null) return false;

            // robot needs conversion
            IRobotConversionHelper helper = IoC.Get<IRobotConversionHelper>();

            // The conversion helper may decline the conversion, which ends the upgrade with false.
            if (interactive)
            {
                // handling this one silently
                if (!helper.CheckAndConvert(cmpRobot.GetRobot(), true)) return false;
            }
            else
            {
                IRobotConverter robotConverter = IoC.Get<IRobotConverter>();

                if (robotConverter.NeedsConversion(cmpRobot.GetRobot()) == RobotConversionStatus.NeedsConversion)
                {
                    robotConverter.ConvertRobot(cmpRobot.GetRobot());
                }
            }

            // Searches again after conversion, because the new executor only exists once the
            // converter has run.
            robotExecutor = FindRobotExecutor(cmpRobot);
            if (robotExecutor != null)
            {
                robotProgram = robotExecutor.Program;
            }

            // Success requires both the executor and its program.
            return robotExecutor != null && robotProgram != null;
        }


        #region "Finder methods"

        /// <summary>
        /// Tries the known link node names in turn and falls back to the root node, so a valid
        /// component never yields null here.
        /// </summary>
        public static ISimNode FindLink1(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            ISimNode result = cmpRobot.FindNode("link#1");
            if (result == null) result = cmpRobot.FindNode("link #1");
            if (result == null) result = cmpRobot.FindNode("A1");
            if (result == null) result = cmpRobot.RootNode;
            return result;
        }

        /// <summary>
        /// No root fallback here, unlike FindLink1. A robot without any of these names yields null.
        /// </summary>
        public static ISimNode FindLink5(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            ISimNode result = cmpRobot.FindNode("link#5");
            if (result == null) result = cmpRobot.FindNode("link #5");
            if (result == null) result = cmpRobot.FindNode("A5");
            return result;
        }

        public static ISimNode FindLink6(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            ISimNode result = cmpRobot.FindNode("link#6");
            if (result == null) result = cmpRobot.FindNode("link #6");
            if (result == null) result = cmpRobot.FindNode("A6");
            return result;
        }

        public static ISimNode FindMountPlate(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            ISimNode result = cmpRobot.FindNode("mountplate");
            if (result == null) result = cmpRobot.FindNode("Mountplate");
            return result;
        }

        /// <summary>
        /// Returns the first behaviour implementing the robot controller interface, or null.
        /// </summary>
        public static IRobotController FindController(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            if (cmpRobot.Behaviors == null) return null;
            foreach (IBehavior beh in cmpRobot.Behaviors)
            {
                if (beh is IRobotController) return beh as IRobotController;
            }
            return null;
        }

        public static IRrsRobotController FindRrsController(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            if (cmpRobot.Behaviors == null) return null;
            foreach (IBehavior beh in cmpRobot.Behaviors)
            {
                IRrsRobotController controller = beh as IRrsRobotController;
                if (controller != null) return controller;
            }
            return null;
        }

        public static IRobotExecutor FindRobotExecutor(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            return cmpRobot.FindFirstBehavior<IRobotExecutor>();
        }

        public static IRslExecutor FindRslExecutor(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            return cmpRobot.FindFirstBehavior<IRslExecutor>();
        }

        /// <summary>
        /// Picks the first behaviour whose type is one of the serial kinematic or stacker crane
        /// kinds. isRobot rejects components for which this returns null.
        /// </summary>
        public static IBehavior FindKinematics(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return null;
            return cmpRobot.Behaviors.FirstOrDefault(t =>
                          t.Type == BehaviorType.SerialKinematic
                          || t.Type == BehaviorType.SerialKinematicsWithExternalAxis
                          || t.Type == BehaviorType.StackerCrane
                          || t.Type == BehaviorType.StackerCraneOneAxis
                          || t.Type == BehaviorType.StackerCraneWithRotatingMast);
        }

        /// <summary>
        /// Returns all external joint controllers 
        /// that are not robot controllers themselves later on named "Joint Imports".
        /// </summary>
        /// <param name="cmpRobot"></param>
        /// <returns></returns>
        public static List<ISimInterface> FindAllJointImports(ISimComponent cmpRobot)
        {
            // Collects interface behaviours that have at least one Joint field whose Export
            // property is false. Each interface is listed once, and an invalid or null component
            // gives an empty list.
            List<ISimInterface> ret = new List<ISimInterface>();

            if (cmpRobot == null || !cmpRobot.IsValid)
            {
                return ret;
            }

            foreach (IBehavior behavior in cmpRobot.Behaviors)
            {
                if (behavior is ISimInterface)
                {
                    ISimInterface behaviorAsSimInterface = behavior as ISimInterface;
                    foreach (ISimInterfaceSection section in behaviorAsSimInterface.Sections)
                    {
                        foreach (ISimInterfaceField field in section.Fields)
                        {
                            if (field.Type == SimInterfaceFieldType.Joint)
                            {
                                // The Export property value is cast to bool, so it must hold a
                                // boolean for every joint field.
                                if (((bool)field.GetProperty("Export").Value) == false)
                                {
                                    if (!ret.Contains(behaviorAsSimInterface))
                                    {
                                        ret.Add(behaviorAsSimInterface);
                                        // Leaves the field loop only. Later sections of the same
                                        // interface are still scanned, but the Contains test stops
                                        // a second entry.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public static double FindLinkLength3(ISimComponent cmpRobot)
        {
            // Scans the kinematics properties for either of two names and returns the first match.
            // Without a component, controller, kinematics or match the result is 0.
            if (cmpRobot == null) return 0;
            IRobotController robotController = cmpRobot.FindFirstBehavior<IRobotController>();
            if (robotController == null) return 0;
            IBehavior kinematics = robotController.Kinematics;
            if (kinematics == null) return 0;
            foreach (var property in kinematics.PropertyNamesAndValues)
            {
                if (property.Item1 == "LinkLength3") return (double)property.Item2;
                if (property.Item1 == "L23Z") return (double)property.Item2;
            }

            return 0;
        }

        public static double FindLinkLength4(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return 0;
            IRobotController robotController = cmpRobot.FindFirstBehavior<IRobotController>();
            if (robotController == null) return 0;
            IBehavior kinematics = robotController.Kinematics;
            if (kinematics == null) return 0;
            foreach (var property in kinematics.PropertyNamesAndValues)
            {
                if (property.Item1 == "LinkLength4") return (double)property.Item2;
                if (property.Item1 == "L34Z") return (double)property.Item2;
            }

            return 0;
        }

        public static double FindJointOffset3(ISimComponent cmpRobot)
        {
            if (cmpRobot == null) return 0;
            IRobotController robotController = cmpRobot.FindFirstBehavior<IRobotController>();
            if (robotController == null) return 0;
            IBehavior kinematics = robotController.Kinematics;
            if (kinematics == null) return 0;
            foreach (var property in kinematics.PropertyNamesAndValues)
            {
                if (property.Item1 == "JointOffset3") return (double)property.Item2;
                // This alternative name is stored with the opposite sign, so an L34X of 25 returns
                // -25.
                if (property.Item1 == "L34X") return -(double)property.Item2;
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// Returns the external kinematic whose EX_KIN value maps to the given machine definition
        /// index. On a miss, comp and servo still hold the last joint examined, so callers must
        /// rely on the return value.
        /// </summary>
        public bool findExternalKinematic(int machinedefindex, out ISimComponent comp, out IServoController servo)
        {
            comp = null;
            servo = null;

            foreach (IJoint joint in Controller.ExternalJoints)
            {
                ISimNode flangenode = joint.Controller.GetProperty("FlangeNode").Value as ISimNode;
                comp = flangenode.Component;
                servo = joint.Controller;
                IProperty exkin = comp.GetProperty("EX_KIN");
                if (exkin != null)
                {
                    int extIx = KinematicComponentViewModel.GetMachineDefIndex((string)exkin.Value);
                    if (machinedefindex == extIx)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Matches the component's ET property against mechtype, ignoring case. Both outputs are
        /// cleared when nothing matches.
        /// </summary>
        public bool findExternalKinematic(string mechtype, out ISimComponent comp, out IServoController servo)
        {
            comp = null;
            servo = null;

            foreach (IJoint joint in Controller.ExternalJoints)
            {
                ISimNode flangenode = joint.Controller.GetProperty("FlangeNode").Value as ISimNode;
                comp = flangenode.Component;
                servo = joint.Controller;
                IProperty exkin = comp.GetProperty("ET");
                if (exkin != null)
                {
                    string m = (string)exkin.Value;
                    if (string.Equals(mechtype, m, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            comp = null;
            servo = null;
            return false;
        }

        public void Handle(ItemSelectedMessage<ISimComponent> message)
        {
            // Ignores selections after disposal or once the component is invalid. Only a selection
            // of this same robot re-checks the template properties.
            if (m_Component == null) return;
            if (!m_Component.IsValid) return;
            if (m_Component.Equals(message.SelectedObject))
            {
                //The jogging tab might instantiate this robot wrapper but it's codegen template/html versions are uninitialized.
                //The generation of code might deferred until the logic tab being selected which would lead to all code being
                //generated with the wrong version. So react on all selections of this robot and initialize these properties here.
                InitializeCodeGenTemplatesProperty();
                InitializeHtmlTemplatesProperty();
            }            
        }

        /// <summary>
        /// Interactive upgrade that writes the found executor and program straight into this
        /// wrapper's fields, so NeedsUpgrade reflects the result at once.
        /// </summary>
        internal bool UpgradeRobot()
        {
            return CmoRobotViewModel.UpgradeToRobotExecutor(
                this.m_Component,
                out this.m_RslExecutor,
                out this.m_Program,
                true);
        }
    }
}
