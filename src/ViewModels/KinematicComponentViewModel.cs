/*
 * Wraps one simulation component that has a servo controller as a node in the controller's
 * kinematics tree, and reads and writes that component's external-kinematics machine data. The
 * constructor checks whether the component is the robot's own. If it is, it stores the robot view
 * model in EncapsulatedObject and lists the robot's bases, tools and other robot data as children.
 * Methods that see a CmoRobotViewModel in EncapsulatedObject hand their work to it. For any other
 * component they read or write the component properties named by the C_ constants. GenerateMada
 * and ReadMadaFromFile also walk into any child that is itself a KinematicComponentViewModel. The
 * constructor hooks the component's Name property and the event aggregator, and Dispose releases
 * both.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Services;
using NordaVio.Applications.Types;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Matrix = VisualComponents.Create3D.Matrix;
using Transform = System.Windows.Media.Transform;
using System.IO;
using VisualComponents.Create3D;
using System.Globalization;


namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// ViewModel to represent a kinematic component in the tree view
    /// </summary>
    public class KinematicComponentViewModel : PropertyChangedBase, IDisposable, IHandle<ItemSelectedMessage<ISimComponent>>
    {
        /// <summary>
        /// Property names stored on the simulation component. C_TR_A is a prefix: CheckProperties
        /// and CheckAndCreateProperties append a 1-based joint index to it, so a three-joint
        /// component uses TR_A1, TR_A2 and TR_A3, the same names as the three constants that
        /// follow.
        /// </summary>
        public const string C_TR_A = @"TR_A";
        public const string C_TR_A1 = @"TR_A1";
        public const string C_TR_A2 = @"TR_A2";
        public const string C_TR_A3 = @"TR_A3";
        public const string C_TA1KR = @"TA1KR";
        public const string C_TA2A1 = @"TA2A1";
        public const string C_TA3A2 = @"TA3A2";
        public const string C_TFLA3 = @"TFLA3";
        public const string C_TPINFL = @"TPINFL";
        public const string C_ET = @"ET";
        public const string C_EX_KIN = @"EX_KIN";
        /// <summary>
        /// Set once in the constructor and cleared by Dispose; most methods return early when it is
        /// null.
        /// </summary>
        private ISimComponent m_Component;
        /// <summary>
        /// Kinematic component (model in Create3D Simulations Studio)
        /// </summary>
        public ISimComponent Component => m_Component;


        /// <summary>
        /// Parent controller view model
        /// </summary>
        public ControllerViewModel Controller
        {
            // The setter raises a change notification even when the same controller is assigned
            // again.
            get { return m_Controller; }
            set
            {
                m_Controller = value;
                NotifyOfPropertyChange(@"Controller");
            }
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            // Read live from the component; PropertyNameChanged raises the notification for this
            // property when the component's Name property changes.
            get { return m_Component.Name; }
        }

        /// <summary>
        /// Returns a string looked up in the robot's language database by key; the key depends on
        /// what the node represents.
        /// </summary>
        public string ImageSvg
        {
            get
            {
                if (EncapsulatedObject is ViewModels.CmoRobotViewModel)
                {
                    // The robot node always uses the robot key, whatever its joint count.
                    return Controller.Robot.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_ROBOT");
                }
                else
                {
                    // For other components the key follows the servo joint count: with 2 joints
                    // the key is PATH_KINEMATIC_COMPONENT2.
                    IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
                    if (servoController != null)
                    {
                        var jointCount = servoController.Joints.Count;

                        switch (jointCount)
                        {
                            case 1:
                                return Controller.Robot.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_COMPONENT1");
                            case 2:
                                return Controller.Robot.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_COMPONENT2");
                            case 3:
                                return Controller.Robot.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_COMPONENT3");
                        }
                    }
                }
                // Fallback key for components with no servo controller, or with a joint count
                // other than 1, 2 or 3 (for example 0 or 4).
                return Controller.Robot.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_KINEMATIC_COMPONENT");
            }
        }

        /// <summary>
        /// Bound to the tree node's expanded state; the constructor sets it to true.
        /// </summary>
        private bool m_isExpanded;
        /// <summary>
        /// If node is expanded or not
        /// </summary>
        public bool IsExpanded
        {
            get { return m_isExpanded; }
            set 
            {
                // Notifies only on a real change, so setting the current value again raises no
                // event.
                if (value != m_isExpanded)
                {
                    m_isExpanded = value;
                    NotifyOfPropertyChange("IsExpanded");
                }
            }
        }

        private bool m_isSelected;
        /// <summary>
        /// Is component selected
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }
            set 
            {
                // Also driven by Handle, which sets this for every node when a selection message
                // arrives.
                if (value != m_isSelected)
                {
                    m_isSelected = value;
                    NotifyOfPropertyChange("IsSelected");
                }
            }
        }

        /// <summary>
        /// Holds mixed node types: robot data objects, an optional KrcVrcViewModel and any child
        /// KinematicComponentViewModel. Its setter raises no notification, and Dispose sets it to
        /// null.
        /// </summary>
        private ObservableCollection<object> m_Children;
        /// <summary>
        /// Child nodes
        /// </summary>
        public ObservableCollection<object> Children
        {
            get {return m_Children; }
            set {m_Children = value; }
        }

        /// <summary>
        /// The constructor sets this to Controller.Robot only for the robot's own component. The
        /// type checks against CmoRobotViewModel elsewhere decide whether work is handed to the
        /// robot view model.
        /// </summary>
        private object m_EncapsulatedObject;
        /// <summary>
        /// Object that is encapsulated by the tree node
        /// this is used so that we encapsulate the Robot viewmodel
        /// </summary>
        public object EncapsulatedObject
        {
            get { return m_EncapsulatedObject; }
            set 
            { 
                m_EncapsulatedObject = value;
                NotifyOfPropertyChange("EncapsulatedObject");
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="controllerViewModel">Controller view model that the component belongs to</param>
        /// <param name="comp">Kinematic component</param>
        public KinematicComponentViewModel(ControllerViewModel controllerViewModel, ISimComponent comp)
        {
            // Controller must be assigned first because the robot comparison below reads
            // Controller.Robot.
            Controller = controllerViewModel;
            m_Component = comp;

            Children = new ObservableCollection<object>();

            // Interface comparison with == is a reference comparison, so only the very object held
            // by the robot counts as the robot component.
            if (m_Component == Controller.Robot.Component)
            {
                EncapsulatedObject = Controller.Robot;

                IApplication app = IoC.Get<IApplication>(null);
                // The KRC/VRC child is added only when the main product's license has a feature
                // with this exact name; FirstOrDefault gives null otherwise, and the
                // null-conditional check then skips the add.
                ProductFeature pFeat = app.LicenseConfiguration.MainProduct.Features.FirstOrDefault(pf => pf.Name == "prod_kuka_pro");
                if (pFeat?.Name != null)
                {
                    KrcVrcViewModel krcVrc = new KrcVrcViewModel(Controller.Robot);
                    Children.Add(krcVrc);
                }


                // Robot data nodes are added after the optional KRC/VRC node, which fixes the
                // order the tree shows them in.
                Children.Add(Controller.Robot.Bases);
                Children.Add(Controller.Robot.Tools);
                Children.Add(Controller.Robot.HomePositions);
                Children.Add(Controller.Robot.JobMap.ProgramVariables);
                Children.Add(Controller.Robot.JobMap.JobInfo);
                Children.Add(Controller.Robot.SafetyZone);

            }
            // Keeps Name in sync with the component; Dispose removes this handler again.
            m_Component.GetProperty("Name").PropertyChanged += PropertyNameChanged;
            // The result is discarded here; the same check later decides whether the
            // create-properties command is enabled.
            CheckProperties();
            IEventAggregator eventAggregator = IoC.Get<IEventAggregator>(null);
            // Subscribing makes Handle receive selection messages; Dispose unsubscribes.
            eventAggregator.Subscribe(this);

            IsExpanded = true;
        }

        /// <summary>
        /// Forwards any change on the component's Name property as a change of this view model's
        /// Name.
        /// </summary>
        private void PropertyNameChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("Name");
        }

        private ControllerViewModel m_Controller;

        #region IDisposable Members

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Disposes child kinematic nodes first, then unhooks the Name handler, then leaves the
        /// event aggregator. A second call finds Children and m_Component already null and only
        /// unsubscribes again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Children != null)
            {
                // Only KinematicComponentViewModel children are disposed here; robot data objects
                // in the list are left alone.
                foreach (var child in Children)
                {
                    if (child is KinematicComponentViewModel)
                    {
                        (child as KinematicComponentViewModel).Dispose();
                    }
                }
                Children = null;
            }
            if (m_Component != null)
            {
                IProperty prop = m_Component.GetProperty("Name");
                if (prop != null)
                {
                    prop.PropertyChanged -= PropertyNameChanged;
                }
                m_Component = null;
            }
            IEventAggregator aggregator = IoC.Get<IEventAggregator>(null);
            if (aggregator != null)
            {
                aggregator.Unsubscribe(this);
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when the node is a non-robot component with a servo controller and all
        /// its machine-data properties exist. These are one TR_A property per joint plus TA1KR,
        /// TA2A1, TA3A2, TFLA3, TPINFL, ET and EX_KIN. The first missing one returns false.
        /// </summary>
        public bool CheckProperties()
        {
            if (m_Component == null)
            {
                return false;
            }
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                return false;
            }
            // The robot node never reports its properties as complete, so the create command stays
            // enabled for it, but CheckAndCreateProperties does nothing for it.
            if (this.EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
            {
                return false;
            }
            int jointCount = Controller.RobotJointCount;
            int joint_Count = 0;
            foreach (var joint in servoController.Joints)
            {
                // 1-based running index: the second joint in the list is checked as TR_A2.
                joint_Count++;

                IProperty prop_TR_A = Component.GetProperty(C_TR_A + joint_Count.ToString(CultureInfo.InvariantCulture));
                if (prop_TR_A == null)
                {
                    return false;
                }
            }
            IProperty prop_TA1KR = Component.GetProperty(C_TA1KR);
            if (prop_TA1KR == null)
            {
                return false;
            }

            IProperty prop_TA2A1 = Component.GetProperty(C_TA2A1);
            if (prop_TA2A1 == null)
            {
                return false;
            }

            IProperty prop_TA3A2 = Component.GetProperty(C_TA3A2);
            if (prop_TA3A2 == null)
            {
                return false;
            }

            IProperty prop_TFLA3 = Component.GetProperty(C_TFLA3);
            if (prop_TFLA3 == null)
            {
                return false;
            }

            IProperty prop_TPINFL = Component.GetProperty(C_TPINFL);
            if (prop_TPINFL == null)
            {
                return false;
            }

            IProperty prop_ET = Component.GetProperty(C_ET);
            if (prop_ET == null)
            {
                return false;
            }

            IProperty prop_EX_KIN = Component.GetProperty(C_EX_KIN);
            if (prop_EX_KIN == null)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Creates each missing machine-data property with a default value and leaves existing
        /// properties and their values untouched. It runs the same early-return checks as
        /// CheckProperties.
        /// </summary>
        public void CheckAndCreateProperties()
        {
            if (m_Component == null)
            {
                return;
            }
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                return;
            }
            if (this.EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
            {
                return;
            }
            int jointCount = Controller.RobotJointCount;
            int JointCount = 0;

            foreach (var joint in servoController.Joints)
            {
                JointCount++;
                // The default axis assignment comes from the controller's joint numbering. If
                // GetJointNumber returns 6 and RobotJointCount is 6, key is 6 - 6 + 1 = 1 and the
                // new property gets "#E1".
                int jnum = Controller.GetJointNumber(joint);
                int key = jnum - jointCount + 1;
                IComponentProperty prop_TR_A = Component.GetProperty(C_TR_A + JointCount.ToString(CultureInfo.InvariantCulture)) as IComponentProperty;

                if (prop_TR_A == null)
                {
                    // Each created property is a string picked from a fixed list. It does not
                    // rebuild the component when changed and cannot be edited while a simulation
                    // runs.
                    prop_TR_A = Component.CreateProperty(typeof(string), PropertyConstraintType.SelectFromList) as IComponentProperty;
                    prop_TR_A.RebuildsComponentWhenChanged = false;
                    prop_TR_A.IsEditableDuringSimulation = false;
                    prop_TR_A.Name = C_TR_A + JointCount.ToString(CultureInfo.InvariantCulture);
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#NONE", @"#NONE", @"#NONE"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E1", @"#E1", @"#E1"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E2", @"#E2", @"#E2"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E3", @"#E3", @"#E3"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E4", @"#E4", @"#E4"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E5", @"#E5", @"#E5"));
                    prop_TR_A.AllowedValues.Add(new PropertyAllowedValue(@"#E6", @"#E6", @"#E6"));
                    // The default is set only when the property is created, after its allowed
                    // values are in place.
                    prop_TR_A.Value = @"#E" + key.ToString(CultureInfo.InvariantCulture);
                }
            }

            IComponentProperty prop_TA1KR = Component.GetProperty(C_TA1KR) as IComponentProperty;
            if (prop_TA1KR == null)
            {
                // Frame properties hold a Matrix and start as the identity matrix, so they write a
                // zero frame until edited.
                prop_TA1KR = Component.CreateProperty(typeof(Matrix), PropertyConstraintType.ConstrainToValuesOfType) as IComponentProperty;
                prop_TA1KR.RebuildsComponentWhenChanged = false;
                prop_TA1KR.IsEditableDuringSimulation = false;
                prop_TA1KR.Name = C_TA1KR;
                prop_TA1KR.Value = Matrix.Identity;
            }

            IComponentProperty prop_TA2A1 = Component.GetProperty(C_TA2A1) as IComponentProperty;
            if (prop_TA2A1 == null)
            {
                prop_TA2A1 = Component.CreateProperty(typeof(Matrix), PropertyConstraintType.ConstrainToValuesOfType) as IComponentProperty;
                prop_TA2A1.RebuildsComponentWhenChanged = false;
                prop_TA2A1.IsEditableDuringSimulation = false;
                prop_TA2A1.Name = C_TA2A1;
                prop_TA2A1.Value = Matrix.Identity;
            }

            IComponentProperty prop_TA3A2 = Component.GetProperty(C_TA3A2) as IComponentProperty;
            if (prop_TA3A2 == null)
            {
                prop_TA3A2 = Component.CreateProperty(typeof(Matrix), PropertyConstraintType.ConstrainToValuesOfType) as IComponentProperty;
                prop_TA3A2.RebuildsComponentWhenChanged = false;
                prop_TA3A2.IsEditableDuringSimulation = false;
                prop_TA3A2.Name = C_TA3A2;
                prop_TA3A2.Value = Matrix.Identity;
            }

            IComponentProperty prop_TFLA3 = Component.GetProperty(C_TFLA3) as IComponentProperty;
            if (prop_TFLA3 == null)
            {
                prop_TFLA3 = Component.CreateProperty(typeof(Matrix), PropertyConstraintType.ConstrainToValuesOfType) as IComponentProperty;
                prop_TFLA3.RebuildsComponentWhenChanged = false;
                prop_TFLA3.IsEditableDuringSimulation = false;
                prop_TFLA3.Name = C_TFLA3;
                prop_TFLA3.Value = Matrix.Identity;
            }

            IComponentProperty prop_TPINFL = Component.GetProperty(C_TPINFL) as IComponentProperty;
            if (prop_TPINFL == null)
            {
                prop_TPINFL = Component.CreateProperty(typeof(Matrix), PropertyConstraintType.ConstrainToValuesOfType) as IComponentProperty;
                prop_TPINFL.RebuildsComponentWhenChanged = false;
                prop_TPINFL.IsEditableDuringSimulation = false;
                prop_TPINFL.Name = C_TPINFL;
                prop_TPINFL.Value = Matrix.Identity;
            }

            IComponentProperty prop_ET = Component.GetProperty(C_ET) as IComponentProperty;
            if (prop_ET == null)
            {
                prop_ET = Component.CreateProperty(typeof(string), PropertyConstraintType.SelectFromList) as IComponentProperty;
                prop_ET.RebuildsComponentWhenChanged = false;
                prop_ET.IsEditableDuringSimulation = false;
                prop_ET.Name = C_ET;
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#NONE", @"#NONE", @"#NONE"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#EASYS", @"#EASYS", @"#EASYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#EBSYS", @"#EBSYS", @"#EBSYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#ECSYS", @"#ECSYS", @"#ECSYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#EDSYS", @"#EDSYS", @"#EDSYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#EESYS", @"#EESYS", @"#EESYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#EFSYS", @"#EFSYS", @"#EFSYS"));
                prop_ET.AllowedValues.Add(new PropertyAllowedValue(@"#ERSYS", @"#ERSYS", @"#ERSYS"));
                // New ET properties start at "#NONE". GenerateMada writes the $ERSYSROOT line only
                // when ET equals "#ERSYS", ignoring case.
                prop_ET.Value = @"#NONE";
            }

            IComponentProperty prop_EX_KIN = Component.GetProperty(C_EX_KIN) as IComponentProperty;
            if (prop_EX_KIN == null)
            {
                prop_EX_KIN = Component.CreateProperty(typeof(string), PropertyConstraintType.SelectFromList) as IComponentProperty;
                prop_EX_KIN.RebuildsComponentWhenChanged = false;
                prop_EX_KIN.IsEditableDuringSimulation = false;
                prop_EX_KIN.Name = C_EX_KIN;
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET1", @"ET1", @"ET1"));
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET2", @"ET2", @"ET2"));
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET3", @"ET3", @"ET3"));
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET4", @"ET4", @"ET4"));
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET5", @"ET5", @"ET5"));
                prop_EX_KIN.AllowedValues.Add(new PropertyAllowedValue(@"ET6", @"ET6", @"ET6"));
                // New EX_KIN properties start at "ET1". This value becomes the name prefix of
                // every external-kinematics variable GenerateMada writes, such as $ET1_TA1KR.
                prop_EX_KIN.Value = @"ET1";
            }
        }

        /// <summary>
        /// Builds the machine-data text for this node and then for each child kinematic node. A
        /// missing property usually adds a comment line built from ERR_MISSING_MADA_PROPERTY, and
        /// the rest of the output is still written.
        /// </summary>
        public string GenerateMada()
        {
            CultureInfo cult = CultureInfo.InvariantCulture;
            if (m_Component == null)
            {
                // A disposed node (null component) produces nothing, not even the header line.
                return string.Empty;
            }
            ILanguageDatabase language = Controller.Robot.JobMap.JobMaps.LanguageDatabase;

            string retVal = @"; Machine Data for " + Component.Name + System.Environment.NewLine;
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                // Components without a servo controller produce only the header line, and their
                // children are not visited.
                return retVal;
            }
            if (this.EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
            {
                CmoRobotViewModel encobj = this.m_EncapsulatedObject as CmoRobotViewModel;
                // The robot node hands its whole body to the robot view model and returns without
                // visiting its children.
                return retVal + encobj.generateMachineDat() + System.Environment.NewLine;
            }
            IProperty prop_ET = Component.GetProperty(C_ET);
            string prop_ET_value = string.Empty;
            if (prop_ET != null)
            {
                prop_ET_value = (string)prop_ET.Value;
                // ET is compared ignoring case, so "#ersys" also triggers the root frame line and
                // the converted TFLA3 frame below.
                if (String.Compare(prop_ET_value, @"#ERSYS", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    string temp_ersys = @"FRAME $ERSYSROOT={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__};ROBOTERFUSSPUNKTKINEMATIK IM WELTKOORDINATENSYSTEM [MM,GRAD]";
                    // putFrame fills the X, Y, Z, A, B and C placeholders in the template from the
                    // robot's Robroot frame.
                    temp_ersys = modConfigDat.putFrame(temp_ersys, Controller.Robot.Robroot.GetFrame());
                    retVal = retVal + temp_ersys + System.Environment.NewLine;
                }
            }
            int jointCount = Controller.RobotJointCount;
            foreach (var joint in servoController.Joints)
            {
                int jnum = Controller.GetJointNumber(joint);
                // Soft limits are indexed by the controller joint number plus one: a joint
                // numbered 6 writes $SOFTN_END[7] with its minimum and $SOFTP_END[7] with its
                // maximum, formatted with the invariant culture.
                int key = jnum + 1;
                retVal = retVal + @"$SOFTN_END[" + key.ToString(cult) + @"]=" + joint.MinValue.ToString(cult) + System.Environment.NewLine;
                retVal = retVal + @"$SOFTP_END[" + key.ToString(cult) + @"]=" + joint.MaxValue.ToString(cult) + System.Environment.NewLine;
            }
            string prop_EX_KIN_value = string.Empty;
            IProperty prop_EX_KIN = Component.GetProperty(C_EX_KIN);
            if (prop_EX_KIN != null)
            {
                prop_EX_KIN_value = (string)prop_EX_KIN.Value;
            }
            else if (!(this.EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel))
            {
                retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" EX_KIN";
            }
            // The external-kinematics block is written only when EX_KIN holds a non-blank value;
            // without it the output has only the header, ERSYSROOT and soft-limit lines.
            if (!String.IsNullOrWhiteSpace(prop_EX_KIN_value))
            {
                // Each TR_A placeholder is replaced by its property value, or by "#NONE" when that
                // property is missing.
                string temp_ET_AX = @"DECL ET_AX $" + prop_EX_KIN_value + @"_AX={TR_A1 __TR_A1__,TR_A2 __TR_A2__,TR_A3 __TR_A3__} ;EXTERNE ACHSEN #NONE, #E1, #E2, #E3, #E4, #E5, #E6";
                IProperty prop_TR_A1 = Component.GetProperty(C_TR_A1);
                if (prop_TR_A1 != null)
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A1__", (string)prop_TR_A1.Value);
                }
                else
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A1__", @"#NONE");
                }
                IProperty prop_TR_A2 = Component.GetProperty(C_TR_A2);
                if (prop_TR_A2 != null)
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A2__", (string)prop_TR_A2.Value);
                }
                else
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A2__", @"#NONE");
                }
                IProperty prop_TR_A3 = Component.GetProperty(C_TR_A3);
                if (prop_TR_A3 != null)
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A3__", (string)prop_TR_A3.Value);
                }
                else
                {
                    temp_ET_AX = temp_ET_AX.Replace(@"__TR_A3__", @"#NONE");
                }
                // The axis line is written when at least one TR_A property exists; only when all
                // three are missing does a single comment line name all three instead.
                if (prop_TR_A1 != null || prop_TR_A2 != null || prop_TR_A3 != null)
                {
                    retVal = retVal + temp_ET_AX + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TR_A1 + @" " + C_TR_A2 + @" " + C_TR_A3 + System.Environment.NewLine;
                }
                // The component name is written in double quotes, shortened by LimitStringLen with
                // a limit of 20.
                retVal = retVal + @"$" + prop_EX_KIN_value + @"_NAME[]=""" + Strings.LimitStringLen(Component.Name, 20) + @"""" + System.Environment.NewLine;
                IProperty prop_frame;
                string temp_TA1KR = @"FRAME $" + prop_EX_KIN_value + @"_TA1KR={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__} ;FRAME ZWISCHEN A1 UND FUSSPUNKT DER KIN IN TRAFO ET1";
                // FillInMatrix returns the frame property through prop_frame; a null there means
                // the property is missing. In that case a comment line replaces the frame line, so
                // the identity fallback text is thrown away.
                temp_TA1KR = FillInMatrix(temp_TA1KR, C_TA1KR, out prop_frame);
                if (prop_frame != null)
                {
                    retVal = retVal + temp_TA1KR + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TA1KR + System.Environment.NewLine;
                }



                string temp_TA2A1 = @"FRAME $" + prop_EX_KIN_value + @"_TA2A1={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__} ;ZWISCHEN A2 UND A1";
                temp_TA2A1 = FillInMatrix(temp_TA2A1, C_TA2A1, out prop_frame);
                if (prop_frame != null)
                {
                    retVal = retVal + temp_TA2A1 + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TA2A1 + System.Environment.NewLine;
                }

                string temp_TA3A2 = @"FRAME $" + prop_EX_KIN_value + @"_TA3A2={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__} ;ZWISCHEN A3 UND A2";
                temp_TA3A2 = FillInMatrix(temp_TA3A2, C_TA3A2, out prop_frame);
                if (prop_frame != null)
                {
                    retVal = retVal + temp_TA3A2 + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TA3A2 + System.Environment.NewLine;
                }

                string temp_TFLA3 = @"FRAME $" + prop_EX_KIN_value + @"_TFLA3={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__} ;ZWISCHEN FL UND A3";
                // Only TFLA3 is passed through conventionABC, and only when ET is "#ERSYS".
                temp_TFLA3 = FillInMatrix(temp_TFLA3, C_TFLA3, out prop_frame, String.Compare(prop_ET_value, @"#ERSYS", StringComparison.InvariantCultureIgnoreCase) == 0);
                if (prop_frame != null)
                {
                    retVal = retVal + temp_TFLA3 + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TFLA3 + System.Environment.NewLine;
                }

                string temp_TPINFL = @"FRAME $" + prop_EX_KIN_value + @"_TPINFL={X __X__,Y __Y__,Z __Z__,A __A__,B __B__,C __C__} ;ZWISCHEN MESSPUNKT UND FL";
                temp_TPINFL = FillInMatrix(temp_TPINFL, C_TPINFL, out prop_frame);
                if (prop_frame != null)
                {
                    retVal = retVal + temp_TPINFL + System.Environment.NewLine;
                }
                else
                {
                    retVal = retVal + @"; " + language.GetStr("ERR_MISSING_MADA_PROPERTY") + @" " + C_TPINFL + System.Environment.NewLine;
                }
            }
            // generate all child mada definitions
            foreach (var child in this.Children)
            {
                var componentViewModel = child as KinematicComponentViewModel;
                if (componentViewModel != null)
                {
                    // Child output follows after an empty line, and each child repeats its own
                    // header and checks.
                    retVal = retVal + System.Environment.NewLine + componentViewModel.GenerateMada();
                }
            }

            return retVal;
        }
        /// <summary>
        /// Only the robot node produces config content, which the robot view model supplies. Every
        /// other node with a servo controller returns a lone newline, so its header is dropped.
        /// </summary>
        public string GenerateConfigDat()
        {
            CultureInfo cult = CultureInfo.InvariantCulture;
            ILanguageDatabase language = Controller.Robot.JobMap.JobMaps.LanguageDatabase;

            // Component.Name is read here before the null check below, so the header needs a live
            // component.
            string retVal = @"; Config Data for " + Component.Name + System.Environment.NewLine;
            if (m_Component == null)
            {
                return retVal;
            }
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                return retVal;
            }
            if (this.EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
            {
                CmoRobotViewModel encobj = this.m_EncapsulatedObject as CmoRobotViewModel;
                return retVal + encobj.generateConfigDat() + System.Environment.NewLine;
            }
            return System.Environment.NewLine;
        }

        /// <summary>
        /// Loads up the frame property value and puts the values in the template
        /// </summary>
        /// <param name="template"></param>
        /// <param name="matrixPropertyName"></param>
        /// <returns></returns>
        private string FillInMatrix(string template, string matrixPropertyName, out IProperty prop, bool UseKLConvention = false)
        {
            // Starts from the identity frame, so a missing property still yields a filled
            // template; the out parameter lets the caller tell that case apart.
            rFrame temp = Matrix.Identity.GetFrame();
            prop = Component.GetProperty(matrixPropertyName);
            if (prop != null)
            {
                // The property value is cast straight to Matrix, so the property must hold a
                // Matrix.
                temp = ((Matrix)prop.Value).GetFrame();
            }
            if (UseKLConvention)
            {
                temp = conventionABC(temp);
            }
            return modConfigDat.putFrame(template, temp);
        }

        /// <summary>
        /// Rewrites the A, B and C angles for three special cases and copies X, Y and Z unchanged;
        /// any other frame is returned with the same values.
        /// </summary>
        private rFrame conventionABC(rFrame f)
        {
            double A2, B2, C2;
            A2 = f.A;
            B2 = f.B;
            C2 = f.C;
            // When A and C are both about 90, both become -90 and B becomes 180 - B, wrapped into
            // (-180, 180]. B = 30 gives 150, and B = -200 gives 380, which wraps to 20.
            if (almostEquals(f.A, 90) & almostEquals(f.C, 90))
            {
                A2 = -90;
                C2 = -90;
                B2 = 180 - f.B;
                for (; B2 > 180; )
                    B2 -= 360;
                for (; B2 <= -180; )
                    B2 += 360;
            }
            else if (almostEquals(f.A, 90))
            {
                // When only A is about 90, A becomes -90 and C becomes C - A - 90. A = 90 and C =
                // 10 give C = -170; no wrapping is applied.
                A2 = -90;
                C2 = f.C - f.A - 90;
            }
            else if (almostEquals(f.B, -90))
            {
                // When B is about -90 (and A is not about 90), A becomes -90 and C becomes C + A +
                // 90. A = 20 and C = 5 give C = 115, and B stays as it was.
                A2 = -90;
                C2 = f.C + f.A + 90;
            }
            return new rFrame(f.X, f.Y, f.Z, A2, B2, C2);
        }
        private bool almostEquals(double x, double y)
        {
            // Absolute tolerance of 1e-05 degrees, so 89.999995 matches 90 but 89.9999 does not.
            return Math.Abs(x - y) <= 1e-05;
        }

        /// <summary>
        /// Reads machine-data values back from a file into joint limits and component properties,
        /// using the same variable names GenerateMada writes. It then reads the file again for each
        /// child kinematic node.
        /// </summary>
        public void ReadMadaFromFile(string filename)
        {
            // Looks like I am going to have to parse the Mada file and pull out all the joint stops
            if (m_Component == null)
            {
                return;
            }
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                return;
            }

            // A missing file is ignored silently, and child nodes are not read either.
            if (!File.Exists(filename))
            {
                return;
            }
            // Any exception stops the rest of the read, including the children, and is reported as
            // an unexpected error. Values assigned before the failure stay in place.
            try
            {
                string vname, vtype, vsize, vstructnames;
                CultureInfo cult = CultureInfo.InvariantCulture;
                int jointCount = Controller.RobotJointCount;

                foreach (var joint in servoController.Joints)
                {
                    int jnum = Controller.GetJointNumber(joint);
                    // Uses the same joint-number-plus-one index as GenerateMada, and the robot
                    // node's joints are read as well. The parsed value arrives in the vtype out
                    // parameter and is parsed with the invariant culture, so a malformed number
                    // lands in the catch below.
                    int key = jnum + 1;
                    if (modConfigDat.ParseFileForVar(filename, @"$SOFTN_END[" + key.ToString(cult) + "]", out vname, out vtype, out vsize, out vstructnames))
                    {
                        joint.MinValue = double.Parse(vtype, cult);
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$SOFTP_END[" + key.ToString(cult) + "]", out vname, out vtype, out vsize, out vstructnames))
                    {
                        joint.MaxValue = double.Parse(vtype, cult);
                    }
                }
                string prop_EX_KIN_value = string.Empty;
                // ET is reset to "#NONE" unless the file's $EX_KIN structure has a field named by
                // this node's EX_KIN value. The field's value is upper-cased before it is stored.
                string et = "#NONE";
                IProperty prop_EX_KIN = Component.GetProperty(C_EX_KIN);
                if (prop_EX_KIN != null)
                {
                    prop_EX_KIN_value = (string)prop_EX_KIN.Value;
                    if (modConfigDat.ParseFileForVar(filename, "$EX_KIN", out vname, out vtype, out vsize, out vstructnames))
                    {
                        if (modConfigDat.ParseStructForVar(vtype, prop_EX_KIN_value, out string ett))
                        {
                            et = ett.ToUpperInvariant();
                        }
                    }
                }
                IProperty prop_ET = Component.GetProperty(C_ET);
                if (prop_ET != null)
                {
                    // ET is overwritten whenever the property exists, even if EX_KIN is missing or
                    // its field was not found in the file.
                    prop_ET.Value = et;
                }
                if (!String.IsNullOrWhiteSpace(prop_EX_KIN_value))
                {
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_AX", out vname, out vtype, out vsize, out vstructnames))
                    {
                        // Each TR_A field is copied only when it is present in the $<EX_KIN>_AX
                        // structure and the matching property exists.
                        if (modConfigDat.ParseStructForVar(vtype, C_TR_A1, out string str_tr_a1))
                        {
                            IProperty prop_TR_A1 = Component.GetProperty(C_TR_A1);
                            if (prop_TR_A1 != null)
                            {
                                prop_TR_A1.Value = str_tr_a1;
                            }
                        }
                        if (modConfigDat.ParseStructForVar(vtype, C_TR_A2, out string str_tr_a2))
                        {
                            IProperty prop_TR_A2 = Component.GetProperty(C_TR_A2);
                            if (prop_TR_A2 != null)
                            {
                                prop_TR_A2.Value = str_tr_a2;
                            }
                        }
                        if (modConfigDat.ParseStructForVar(vtype, C_TR_A3, out string str_tr_a3))
                        {
                            IProperty prop_TR_A3 = Component.GetProperty(C_TR_A3);
                            if (prop_TR_A3 != null)
                            {
                                prop_TR_A3.Value = str_tr_a3;
                            }
                        }
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_NAME[]", out vname, out vtype, out vsize, out vstructnames))
                    {
                        try
                        {
                            // Removes double-quote characters from both ends of the stored name; a
                            // failure to rename is ignored so the remaining values still load.
                            Component.Name = vtype.Trim(@""""[0]);
                        }
                        catch (Exception) { }
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_TA1KR", out vname, out vtype, out vsize, out vstructnames))
                    {
                        // Each frame variable, when found, overwrites the matching Matrix
                        // property; absent variables leave the current values unchanged.
                        FillInMatrixProperty(vtype, C_TA1KR);
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_TA2A1", out vname, out vtype, out vsize, out vstructnames))
                    {
                        FillInMatrixProperty(vtype, C_TA2A1);
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_TA3A2", out vname, out vtype, out vsize, out vstructnames))
                    {
                        FillInMatrixProperty(vtype, C_TA3A2);
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_TFLA3", out vname, out vtype, out vsize, out vstructnames))
                    {
                        FillInMatrixProperty(vtype, C_TFLA3);
                    }
                    if (modConfigDat.ParseFileForVar(filename, @"$" + prop_EX_KIN_value + @"_TPINFL", out vname, out vtype, out vsize, out vstructnames))
                    {
                        FillInMatrixProperty(vtype, C_TPINFL);
                    }
                }
                else if (EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
                {
                    // Reached only when EX_KIN is blank or missing: the robot node passes the file
                    // to the robot view model, which loads its root frame from it.
                    CmoRobotViewModel encobj = EncapsulatedObject as CmoRobotViewModel;
                    encobj.MachineDatFile = filename;
                    encobj.LoadRobRootFromMachinedat(true);
                }

                // read all child mada definitions
                foreach (var child in this.Children)
                {
                    if (child is KinematicComponentViewModel)
                    {
                        KinematicComponentViewModel cvm = child as KinematicComponentViewModel;
                        cvm.ReadMadaFromFile(filename);
                    }
                }
            }
            catch (Exception ex)
            {
                Controller.Robot.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " (" + ex.StackTrace + ")");
            }
        }
        /// <summary>
        /// Places this component in the world from the file's MACHINE_DEF entries, or hands the
        /// file to the robot view model for the robot node. Unlike ReadMadaFromFile it does not
        /// visit children and has no exception handling.
        /// </summary>
        public void ReadConfigDatFromFile(string filename)
        {
            CultureInfo cult = CultureInfo.InvariantCulture;

            if (m_Component == null)
            {
                return;
            }
            IServoController servoController = m_Component.FindFirstBehavior<IServoController>();
            if (servoController == null)
            {
                return;
            }

            IProperty prop_EX_KIN = Component.GetProperty(C_EX_KIN);
            if (prop_EX_KIN != null)
            {
                // GetMachineDefIndex turns "ET1" into 2, the first index the loop below scans.
                int machineDefIndex = GetMachineDefIndex((string)prop_EX_KIN.Value);
                string prop_ET_value = string.Empty;
                IProperty prop_ET = Component.GetProperty(C_ET);
                if (prop_ET != null)
                {
                    prop_ET_value = (string)prop_ET.Value;
                }

                string vname, vtype, vsize, vstructnames;
                // from machine def index 2 is the external kin machine def index 1 = Cell.DAT
                for (int mdi = 2; modConfigDat.ParseFileForVar(filename, "MACHINE_DEF[" + mdi.ToString(cult) + "]", out vname, out vtype, out vsize, out vstructnames); mdi++)
                {
                    if (modConfigDat.ParseStructForVar(vtype, "MECH_TYPE", out string mecht))
                    {
                        // The first entry whose MECH_TYPE equals this node's ET value, ignoring
                        // case, is used.
                        if (String.Equals(mecht, prop_ET_value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (modConfigDat.ParseStructForVar(vtype, "ROOT", out string robroot))
                            {
                                // Transform the root frame relative to the world
                                rFrame root_rf = modConfigDat.getFrame(robroot);
                                Matrix root_tr = root_rf.GetMatrix();
                                Matrix roboworld = Controller.Robot.Controller.RobotWorldNode.TransformationInWorld;
                                // The root frame matrix is multiplied by the robot world node's
                                // world transformation in this order; swapping the operands gives
                                // a different placement.
                                Matrix transform = (root_tr * roboworld);
                                Component.TransformationInWorld = transform;
                            }
                            // Stops after the first matching entry, even when that entry has no
                            // ROOT field and nothing was moved.
                            return;
                        }
                    }
                }
            }
            else if (EncapsulatedObject is NordaVio.Applications.ViewModels.CmoRobotViewModel)
            {
                CmoRobotViewModel encobj = EncapsulatedObject as CmoRobotViewModel;
                encobj.ConfigDatFile = filename;
                encobj.loadConfigDat();
            }
        }


        /// <summary>
        /// Function to fill in the experssion value of a matrix property
        /// </summary>
        /// <param name="varstructvalue"></param>
        /// <param name="matrixPropertyName"></param>
        private void FillInMatrixProperty(string varstructvalue, string matrixPropertyName)
        {
            IProperty prop = Component.GetProperty(matrixPropertyName);
            if (prop != null)
            {
                // The frame text is converted to a matrix and stored; a missing property is
                // skipped silently.
                prop.Value = modConfigDat.getFrame(varstructvalue).GetMatrix();
            }
        }

        /// <summary>
        /// Find the parent for this child view model
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public KinematicComponentViewModel FindParent(KinematicComponentViewModel child)
        {
            // Depth-first search: returns this node when the target is a direct child, otherwise
            // the first parent found deeper down, or null when the target is not below this node.
            foreach (var grandChild in Children)
            {
                if (grandChild is KinematicComponentViewModel)
                {
                    KinematicComponentViewModel childViewModel = grandChild as KinematicComponentViewModel;
                    if (childViewModel == child)
                    {
                        return this;
                    }

                    // look in child
                    KinematicComponentViewModel parent = childViewModel.FindParent(child);

                    if (parent != null)
                    {
                        return parent; // found it
                    }
                }
            }

            return null; // havent found it
        }

        /// <summary>
        /// Gets the model type property
        /// </summary>
        /// <param name="et"></param>
        /// <returns></returns>
        internal string getEKType(string et)
        {
            // Returns the ET value of the first node whose EX_KIN value matches et, ignoring case.
            // This node is checked first, then its children depth-first. A node must have both
            // properties to match.
            if (Component != null)
            {
                IProperty prop_ET = Component.GetProperty(KinematicComponentViewModel.C_ET);
                IProperty prop_EX_KIN = Component.GetProperty(KinematicComponentViewModel.C_EX_KIN);
                if (prop_ET != null && prop_EX_KIN != null)
                {
                    if (et.Equals((string)prop_EX_KIN.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return (string)prop_ET.Value;
                    }
                }
            }

            // look in the children for the missing machine class
            foreach (var childvm in this.Children)
            {
                if (childvm is KinematicComponentViewModel)
                {
                    KinematicComponentViewModel kcvm = childvm as KinematicComponentViewModel;
                    string mctype = kcvm.getEKType(et);
                    // A child result that is empty or whitespace counts as not found, and the
                    // search moves on to the next child.
                    if (!String.IsNullOrWhiteSpace(mctype))
                    {
                        return mctype;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Recomputed on every read: 0 when the controller reports no parent, otherwise one more
        /// than the parent's depth, so a node two levels below a top-level node reports 2.
        /// </summary>
        public int Depth
        {
            get
            {
                KinematicComponentViewModel parent = Controller.FindParent(this);
                if (parent == null)
                {
                    return 0;
                }
                return parent.Depth + 1;
            }
        }


        public void Handle(ItemSelectedMessage<ISimComponent> message)
        {
            if (m_Component != null)
            {
                // Every subscribed node receives each message and sets its own selection to
                // whether its component equals the selected object. Nodes already disposed ignore
                // the message.
                this.IsSelected = m_Component.Equals(message.SelectedObject);
            }
        }

        /// <summary>
        /// Find the kin componentviewmodel that refers to the ek class
        /// </summary>
        /// <param name="ek"></param>
        /// <returns></returns>
        internal KinematicComponentViewModel Find(ISimComponent ek)
        {
            // Searches this node's descendants depth-first; this node's own component is not
            // compared.
            foreach (var childvm in Children)
            {
                KinematicComponentViewModel kcvm = childvm as KinematicComponentViewModel;
                if (kcvm != null)
                {
                    if (kcvm.Component == ek)
                    {
                        return kcvm;
                    }
                    KinematicComponentViewModel found = kcvm.Find(ek);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Turns an EX_KIN value into a MACHINE_DEF index by parsing the characters after the first
        /// two and adding one. "ET3" gives 4. A blank value or one shorter than three characters
        /// gives 0, and a non-numeric suffix such as "ETX" parses to 0 and gives 1.
        /// </summary>
        public static int GetMachineDefIndex(string exkin)
        {
            if (String.IsNullOrWhiteSpace(exkin) || exkin.Length < 3)
            {
                return 0;
            }
            int iexkin = -1;
            int.TryParse(exkin.Substring(2), out iexkin);
            iexkin += 1;
            return iexkin;
        }

        internal ContextMenu GetContextMenu()
        {
            return null;
        }
        /// <summary>
        /// Returns a new command on each call; it can run only while CheckProperties reports
        /// missing properties, so it turns unavailable once all properties exist.
        /// </summary>
        public System.Windows.Input.ICommand getCreateMadaPropertiesCommand()
        {
            return new RelayCommand(
                param => CreateMadaProperties(),
                param => this.CheckProperties() == false
            );
        }

        public void CreateMadaProperties()
        {
            CheckAndCreateProperties();
        }
    }
}
