/*
 * Base class for robot tool and base frame view models, each bound to one IRobotFrame. It holds
 * two sets of data: the live side (KukasimFrame pose, the frame's Description property and
 * interpolation mode) and a config-dat side filled from a file, and CopyConfigDat2Kukasim copies
 * the second onto the first. Frame transformation events only set IsDirty, and the pose is
 * refreshed from subclass data when the item is open in the editor, gets selected, or is written
 * out. Edits to KukasimFrame or to the hidden KRC_X..KRC_C properties are pushed back through
 * UpdateVMFromKukaSimFrame. Subclasses supply both pose transfers and the config text; Dispose
 * removes the event handlers.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VisualComponents.Create3D;
using Strings = NordaVio.Applications.Helpers.Strings;

namespace NordaVio.Applications.ViewModels
{
    public abstract class RobotFrameViewModel : PropertyChangedBase, IDisposable, IHandle<ItemSelectedMessage<IRobotFrame>>
    {
        /// <summary>
        /// Name of the visible string property on the frame that holds the user's description.
        /// </summary>
        private const string C_DESCRIPTION = "Description";
        private const string C_DESCRIPTION_SUFFIX = "_Description";
        private const string C_ISEXTERNAL_SUFFIX = "_IsExternal";

        /// <summary>
        /// Position of this frame in the robot's frame data; subclasses use it as the data key and
        /// in generated text.
        /// </summary>
        protected int m_Index;

        /// <summary>
        /// Config-dat key name; also the stem of the frame's display name, which gets "#TCP" or
        /// "#BASE" appended.
        /// </summary>
        protected string m_Name;

        protected CmoRobotViewModel m_RobotVM;

        protected IRobotFrame m_RobotFrame;

        /// <summary>
        /// Node that CopyConfigDat2Kukasim re-attaches the frame to; the constructor sets it to
        /// null, and it is used only when it is non-null and valid.
        /// </summary>
        protected ISimNode m_ConfigDatNode;

        bool m_IsOpenInEditor;

        /// <summary>
        /// Hidden frame properties mirroring the pose components; any of them may be null when the
        /// frame is null or the property has another type.
        /// </summary>
        protected IProperty<double> m_PropX;

        protected IProperty<double> m_PropY;

        protected IProperty<double> m_PropZ;

        protected IProperty<double> m_PropA;

        protected IProperty<double> m_PropB;

        protected IProperty<double> m_PropC;

        /// <summary>
        /// Set while UpdatePropertyValuesFromKukaSimFrame writes the KRC_ properties; without it,
        /// writing X would fire propX_PropertyChanged, build a frame from the new X with the old Y
        /// to C, and push that mixed pose back.
        /// </summary>
        bool m_updatingProperties;

        IProperty<string> m_DescriptionProp;

        // KUKASIM DATA

        protected rFrame m_KukasimFrame;

        // CONFIG.DAT DATA

        string m_ConfigDatDescription;

        /// <summary>
        /// Stays None until a config file is loaded or the value is set.
        /// </summary>
        RobotFrameIpoMode m_ConfigDatIpoMode = RobotFrameIpoMode.None;

        rFrame m_ConfigDatFrame;

        bool m_IsSelected;


        public abstract string ImageSvg { get; }

        public abstract void UpdateKukaSimFrameFromVM();

        public abstract void UpdateVMFromKukaSimFrame();

        public abstract string GenerateConfigDat();

        public abstract void LoadFromDatFile(string filename, bool loadDirectlyToKukasim);

        protected JobMapsViewModel JobMaps
        {
            get { return JobMapsViewModel.GlobalJobMaps; }
        }

        public IRobotFrame RobotFrame
        {
            get { return m_RobotFrame; }
        }

        public bool IsDirty { get; set; }

        public bool IsOpenInEditor
        {
            // Reports open when the editor has it open or the item is selected.
            get { return (m_IsOpenInEditor || IsSelected); }
            set
            {
                m_IsOpenInEditor = value;

                // Opening an item that has missed frame changes refreshes its pose at once.
                if (m_IsOpenInEditor && IsDirty)
                {
                    UpdateKukaSimFrameFromVM();
                }
            }
        }

        public RobotFrameViewModel(CmoRobotViewModel robotvm, IRobotFrame robotFrame, string name, int index)
        {
            m_Index = index;
            m_Name = name;
            m_RobotFrame = robotFrame;
            m_RobotVM = robotvm;

            // Set through the property so that the change handler is hooked.
            ConfigDatFrame = new rFrame();

            m_ConfigDatNode = null;

            IsDirty = false;

            m_IsOpenInEditor = false;

            // Initialize the Decription property if it doesn't exist, and hook up the PropertyChanged event 
            InitDescription();

            // A null frame (the placeholder base) gets no frame handlers and no message
            // subscription.
            if (m_RobotFrame != null)
            {
                m_RobotFrame.TransformationChanged += m_RobotFrame_TransformationChanged;

                IProperty nodeProp = m_RobotFrame.GetProperty("Node");
                // The Node, InterpolationMode and Name properties are dereferenced directly, so
                // the frame must provide them.
                nodeProp.PropertyChanged += nodeProp_PropertyChanged;

                // Subscribe to ItemSelectedMessage
                IEventAggregator eventAggregator = IoC.Get<IEventAggregator>();
                eventAggregator.Subscribe(this);

                // Also check for IPOMODE change
                IProperty ipomodeProp = m_RobotFrame.GetProperty("InterpolationMode");
                ipomodeProp.PropertyChanged += ipomodeProp_PropertyChanged;

                // Name

                IProperty nameProp = m_RobotFrame.GetProperty("Name");
                nameProp.PropertyChanged += nameProp_PropertyChanged;
            }
        }

        private void nameProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A view model without a frame detaches this handler.
            if (m_RobotFrame == null)
            {
                ((IProperty)sender).PropertyChanged -= nameProp_PropertyChanged;
            }

            if (string.Equals("Value", e.PropertyName))
            {
                // The frame name changed, so bindings to KukaSimName re-read it.
                NotifyOfPropertyChange("KukaSimName");
            }
        }

        public string KukaSimName
        {
            get
            {
                if (m_RobotFrame != null)
                {
                    return m_RobotFrame.Name;
                }
                else
                {
                    return "";
                }
            }

            set
            {
                if (m_RobotFrame != null)
                {
                    m_RobotFrame.Name = value;
                }                
            }
        }


        private void ipomodeProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_RobotFrame == null)
            {
                ((IProperty)sender).PropertyChanged -= ipomodeProp_PropertyChanged;
            }

            if (string.Equals("Value", e.PropertyName))
            {
                // The frame name follows the mode; for example, m_Name "TOOL_DATA[1]" becomes
                // "TOOL_DATA[1]#TCP" in Tool mode, "TOOL_DATA[1]#BASE" in Base mode, and plain
                // "TOOL_DATA[1]" otherwise. Setting the name in turn raises the KukaSimName
                // notification.
                if (m_RobotFrame.IpoMode == RobotFrameIpoMode.Tool)
                {
                    m_RobotFrame.Name = m_Name + "#TCP";
                }

                else if (m_RobotFrame.IpoMode == RobotFrameIpoMode.Base)
                {
                    m_RobotFrame.Name = m_Name + "#BASE";
                }

                else
                {
                    m_RobotFrame.Name = m_Name;
                }
            }
        }

        private void nodeProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals("Value", e.PropertyName))
            {
                // Re-parenting can change both the node name and the attachment state.
                NotifyOfPropertyChange("NodeName");
                NotifyOfPropertyChange("IsAttachedToKinematic");
            }
        }

        public string Name
        {
            get { return m_Name; }
            set
            {
                m_Name = value;

                NotifyOfPropertyChange("Name");
            }
        }

        public int Index
        {
            get { return m_Index; }
        }

        public string ToolTip
        {
            get
            {
                // Regenerated on every read, so hovering may refresh a dirty pose.
                return GenerateConfigDat();
            }
        }

        protected void InitXYZABCprops()
        {
            // Subclasses call this once their own fields are set; without a frame, all six fields
            // stay null.
            if (m_RobotFrame == null) return;

            m_PropX = InitSingleProp("KRC_X", 0);
            m_PropY = InitSingleProp("KRC_Y", 0);
            m_PropZ = InitSingleProp("KRC_Z", 0);
            m_PropA = InitSingleProp("KRC_A", 0);
            m_PropB = InitSingleProp("KRC_B", 0);
            m_PropC = InitSingleProp("KRC_C", 0);


        }

        private IProperty<double> InitSingleProp(string propName, double propVal)
        {
            // An existing property keeps its value; only a newly created one starts at propVal.
            IProperty prop = m_RobotFrame.GetProperty(propName);

            if (prop == null)
            {
                prop = m_RobotFrame.CreateProperty(typeof(double), PropertyConstraintType.Unconstrained);
                prop.Value = propVal;
                prop.Name = propName;
            }

            // The handler is hooked for both reused and new properties, and the property is always
            // hidden.
            prop.PropertyChanged += propX_PropertyChanged;

            prop.IsVisible = false;

            // Yields null when the property is not an IProperty<double>; every later use checks
            // for null.
            return prop as IProperty<double>;
        }

        protected void UpdatePropertyValuesFromKukaSimFrame()
        {
            // Reading KukasimFrame creates the frame on first use.
            rFrame frame = KukasimFrame;
            // Update the propertyies r X - C from the current valid matrix
            m_updatingProperties = true;

            // Check here if we are still valid. In some cases we have read an invalid object from the kukasim robot

            if (!m_RobotFrame.IsValid)
            {
                // A frame that became invalid removes its view model from the robot's tool or base
                // list, clears the update flag, disposes it, and skips the property writes.
                if (IsToolFrame)
                {
                    m_RobotVM.Tools.Remove(this as RobotToolViewModel);
                }
                else
                {
                    m_RobotVM.Bases.Remove(this as RobotBaseViewModel);
                }

                m_updatingProperties = false;


                Dispose();

                return;
            }




            // Batching groups up to six value writes into one change set on the frame.
            m_RobotFrame.BeginChangeBatch();

            // X : initialized by robot tool

            if (m_PropX != null)
            {
                // A value is written only when it differs, so an unchanged component raises no
                // change event.
                if (frame.X != m_PropX.Value)
                {
                    m_PropX.Value = frame.X;
                }
            }

            if (m_PropY != null)
            {
                if (frame.Y != m_PropY.Value)
                {
                    m_PropY.Value = frame.Y;
                }
            }

            if (m_PropZ != null)
            {
                if (frame.Z != m_PropZ.Value)
                {
                    m_PropZ.Value = frame.Z;
                }
            }

            if (m_PropA != null)
            {
                if (frame.A != m_PropA.Value)
                {
                    m_PropA.Value = frame.A;
                }
            }

            if (m_PropB != null)
            {
                if (frame.B != m_PropB.Value)
                {
                    m_PropB.Value = frame.B;
                }
            }

            if (m_PropC != null)
            {
                if (frame.C != m_PropC.Value)
                {
                    m_PropC.Value = frame.C;
                }
            }

            m_RobotFrame.EndChangeBatch();

            m_updatingProperties = false;
        }

        private void propX_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!m_updatingProperties && string.Equals("Value", e.PropertyName))
            {
                // Any one of the six values builds a whole new frame from all six; the
                // KukasimFrame setter then pushes it to the subclass's data.
                KukasimFrame = new rFrame(m_PropX.Value, m_PropY.Value, m_PropZ.Value, m_PropA.Value, m_PropB.Value, m_PropC.Value);
            }
        }

        private void m_RobotFrame_TransformationChanged(object sender, EventArgs e)
        {
            // Only marks the view model dirty; a hidden item is refreshed later, when it is
            // selected, opened or written out.
            IsDirty = true;

            if (IsOpenInEditor)
            {
                UpdateKukaSimFrameFromVM();
            }
        }

        private void InitDescription()
        {
            if (m_RobotFrame == null) return;

            IProperty descriptionProp = m_RobotFrame.GetProperty(C_DESCRIPTION);

            // The property is created, visible, only when missing; an existing one is reused as it
            // is.
            if (descriptionProp == null)
            {
                descriptionProp = m_RobotFrame.CreateProperty(typeof(string), PropertyConstraintType.Unconstrained);
                descriptionProp.Name = C_DESCRIPTION;
                descriptionProp.IsVisible = true;
            }

            descriptionProp.PropertyChanged += description_PropertyChanged;

            // Cached as a typed property; the getter and setter below tolerate a null cache.
            m_DescriptionProp = descriptionProp as IProperty<string>;
        }

        private void description_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals("Value", e.PropertyName))
            {
                NotifyOfPropertyChange("KukasimDescription");
            }
        }

        public string KukasimDescription
        {
            get
            {
                if (m_DescriptionProp == null)
                {
                    // Empty when the frame has no description property.
                    return string.Empty;
                }
                else
                {
                    return m_DescriptionProp.Value;
                }

            }

            set
            {
                if (m_DescriptionProp != null)
                {
                    m_DescriptionProp.Value = value;
                }
                
            }
        }

        public string KukasimNameAndDescription
        {
            // Example: Name "BASE_DATA[1]" with description "Table" gives "BASE_DATA[1] : Table".
            get { return Name + " : " + KukasimDescription; }
        }

        // KukaSim data

        public bool IsKukasimExternal
        {
            get
            {
                // True only for Tool mode; setting false selects Base, not None.
                return (m_RobotFrame != null) ? (m_RobotFrame.IpoMode == RobotFrameIpoMode.Tool) : false;
            }

            set
            {
                if (m_RobotFrame == null) return;

                m_RobotFrame.IpoMode = value ? RobotFrameIpoMode.Tool : RobotFrameIpoMode.Base;

                NotifyOfPropertyChange("IsKukasimExternal");
            }
        }

        public RobotFrameIpoMode KukasimIpoMode
        {
            get
            {
                // None when there is no frame; setting is ignored without one.
                return (m_RobotFrame != null) ? (m_RobotFrame.IpoMode) : RobotFrameIpoMode.None;
            }

            set
            {
                if (m_RobotFrame == null) return;

                m_RobotFrame.IpoMode = value;

                NotifyOfPropertyChange("KukasimIpoMode");
            }
        }

        public rFrame KukasimFrame
        {
            get
            {
                // Created lazily; the handler is hooked before UpdateKukaSimFrameFromVM fills the
                // new frame from subclass data.
                if (m_KukasimFrame == null)
                {
                    m_KukasimFrame = new rFrame();
                    m_KukasimFrame.PropertyChanged += m_KukasimFrame_PropertyChanged;

                    UpdateKukaSimFrameFromVM();
                }

                return m_KukasimFrame;
            }

            set
            {
                // Null is ignored, so the frame is never cleared this way.
                if (value == null) return;

                if (m_KukasimFrame != null)
                {
                    // The handler moves from the old frame to the new one, so edits to the old
                    // instance no longer reach this view model.
                    m_KukasimFrame.PropertyChanged -= m_KukasimFrame_PropertyChanged;
                }

                m_KukasimFrame = value;
                m_KukasimFrame.PropertyChanged += m_KukasimFrame_PropertyChanged;

                // A new frame is pushed to subclass data before listeners are told.
                UpdateVMFromKukaSimFrame();

                NotifyOfPropertyChange("KukasimFrame");
            }
        }

        private void m_KukasimFrame_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An edit inside the frame is announced and written back to the subclass's data
            // straight away.
            NotifyOfPropertyChange("KukasimFrame");
            UpdateVMFromKukaSimFrame();
        }

        // Used by Import Dialog

        public string ConfigDatDescription
        {
            get { return m_ConfigDatDescription; }
            set
            {
                m_ConfigDatDescription = value;

                NotifyOfPropertyChange("ConfigDatDescription");
            }
        }

        public bool IsConfigDatExternal
        {
            get
            {
                return (ConfigDatIpoMode == RobotFrameIpoMode.Tool);
            }

            set
            {
                // Same mapping as IsKukasimExternal: false selects Base.
                ConfigDatIpoMode = value ? RobotFrameIpoMode.Tool : RobotFrameIpoMode.Base;
            }
        }

        public RobotFrameIpoMode ConfigDatIpoMode
        {
            get
            {
                return m_ConfigDatIpoMode;
            }

            set
            {
                m_ConfigDatIpoMode = value;

                NotifyOfPropertyChange("ConfigDatIpoMode");
                NotifyOfPropertyChange("IsConfigDatExternal");
            }
        }

        public rFrame ConfigDatFrame
        {
            get { return m_ConfigDatFrame; }

            set
            {
                // Null is ignored, and the change handler moves to the new frame.
                if (value == null) return;

                if (m_ConfigDatFrame != null)
                {
                    m_ConfigDatFrame.PropertyChanged -= m_ConfigDatFrame_PropertyChanged;
                }

                m_ConfigDatFrame = value;
                m_ConfigDatFrame.PropertyChanged += m_ConfigDatFrame_PropertyChanged;

                NotifyOfPropertyChange("ConfigDatFrame");
            }
        }

        private void m_ConfigDatFrame_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("ConfigDatFrame");
        }

        // Auxillary functions

        public virtual bool IsToolFrame
        {
            get
            {
                // Decided by name prefix; the base view model overrides this and IsBaseFrame with
                // fixed values.
                return m_Name.StartsWith("TOOL");
            }
        }

        public virtual bool IsBaseFrame
        {
            get { return m_Name.StartsWith("BASE"); }
        }

        public string getFrameTypeString()
        {
            // Maps Base to "#BASE", Tool to "#TCP", and None, any other mode or a missing frame to
            // "#NONE".
            if (m_RobotFrame == null)
            {
                return "#NONE";
            }

            switch (m_RobotFrame.IpoMode)
            {
                case RobotFrameIpoMode.Base:

                    return "#BASE";

                case RobotFrameIpoMode.None:

                    return "#NONE";

                case RobotFrameIpoMode.Tool:

                    return "#TCP";

                default:

                    break;
            }
            return "#NONE";
        }

        public void ZeroFrame()
        {
            // Goes through the setter, so the default frame is also written to subclass data.
            KukasimFrame = new rFrame();
        }

        // Just overwrite the KukaSimframe etc. with whaterver is in config.dat

        public void CopyConfigDat2Kukasim()
        {
            // The node is restored only when one was recorded and is still valid; the pose,
            // description and mode are copied in every case.
            if (m_ConfigDatNode != null && m_ConfigDatNode.IsValid)
            {
                RobotFrame.Node = m_ConfigDatNode;
            }

            KukasimFrame = new rFrame(ConfigDatFrame);

            KukasimDescription = ConfigDatDescription;

            // Setting the mode fires the InterpolationMode handler, which renames the frame.
            KukasimIpoMode = ConfigDatIpoMode;
        }


        public bool IsExpanded { get; set; }

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                // Does nothing when the value is unchanged; selecting a dirty item refreshes its
                // pose.
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;

                    NotifyOfPropertyChange("IsSelected");

                    if (value && IsDirty)
                    {
                        UpdateKukaSimFrameFromVM();
                    }
                }
            }
        }

        public void Handle(ItemSelectedMessage<IRobotFrame> message)
        {
            // Every subscribed frame view model receives each message, so exactly the matching one
            // is selected and all the others are deselected.
            IsSelected = ((m_RobotFrame != null) && m_RobotFrame.Equals(message.SelectedObject));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribe from all the messages
            IEventAggregator eventAggregator = IoC.Get<IEventAggregator>();
            // The aggregator is removed first, so no selection message reaches a disposed view
            // model.
            if (eventAggregator != null)
            {
                eventAggregator.Unsubscribe(this);
            }

            // Frame handlers are removed only while the frame is still valid; the property and
            // frame fields below are cleared in every case.
            if (m_RobotFrame != null && m_RobotFrame.IsValid)
            {
                m_RobotFrame.TransformationChanged -= m_RobotFrame_TransformationChanged;

                IProperty nodeProp = m_RobotFrame.GetProperty("Node");

                if (nodeProp != null)
                {
                    nodeProp.PropertyChanged -= nodeProp_PropertyChanged;
                }

                IProperty descriptionProp = m_RobotFrame.GetProperty(C_DESCRIPTION);

                if (descriptionProp != null)
                {
                    descriptionProp.PropertyChanged -= description_PropertyChanged;
                    descriptionProp = null;
                }

                IProperty ipomodeProp = m_RobotFrame.GetProperty("InterpolationMode");

                if (ipomodeProp != null)
                {
                    ipomodeProp.PropertyChanged -= ipomodeProp_PropertyChanged;
                }

                IProperty nameProp = m_RobotFrame.GetProperty("Name");

                if (nameProp != null)
                {
                    nameProp.PropertyChanged -= nameProp_PropertyChanged;
                }
            }

            if (m_PropX != null)
            {
                m_PropX.PropertyChanged -= propX_PropertyChanged;
                m_PropX = null;
            }

            if (m_PropY != null)
            {
                m_PropY.PropertyChanged -= propX_PropertyChanged;
                m_PropY = null;
            }

            if (m_PropZ != null)
            {
                m_PropZ.PropertyChanged -= propX_PropertyChanged;
                m_PropZ = null;
            }

            if (m_PropA != null)
            {
                m_PropA.PropertyChanged -= propX_PropertyChanged;
                m_PropA = null;
            }

            if (m_PropB != null)
            {
                m_PropB.PropertyChanged -= propX_PropertyChanged;
                m_PropB = null;
            }

            if (m_PropC != null)
            {
                m_PropC.PropertyChanged -= propX_PropertyChanged;
                m_PropC = null;
            }

            // Detaching before nulling means a disposed view model is no longer called by the
            // frames it held.
            if (m_KukasimFrame != null)
            {
                m_KukasimFrame.PropertyChanged -= m_KukasimFrame_PropertyChanged;
                m_KukasimFrame = null;
            }

            if (m_ConfigDatFrame != null)
            {
                m_ConfigDatFrame.PropertyChanged -= m_ConfigDatFrame_PropertyChanged;
                m_ConfigDatFrame = null;
            }
        }
    }
}
