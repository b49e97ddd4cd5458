/*
 * Connects one base frame of a robot in the 3D scene to the base data entry that the bases view
 * model holds at m_Index. The pose moves both ways: UpdateKukaSimFrameFromVM reads the base data
 * into KukasimFrame and the hidden KRC_ properties, and UpdateVMFromKukaSimFrame writes
 * KukasimFrame's matrix back. A read-only "AttachedKinematic" property on the frame shows the
 * attached component's name and is refreshed whenever the frame's Node value changes.
 * GenerateConfigDat writes the pose, BASE_NAME and BASE_TYPE lines, and LoadFromDatFile parses
 * those same keys into the config-dat fields, optionally copying them onto the live frame.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Types;
using System;
using System.ComponentModel;
using System.Globalization;
using VisualComponents.Create3D;
using Strings = NordaVio.Applications.Helpers.Strings;

namespace NordaVio.Applications.ViewModels
{
    public class RobotBaseViewModel : RobotFrameViewModel
    {
        /// <summary>
        /// Name of the frame property showing the attached component; used both to look the
        /// property up and to create it.
        /// </summary>
        private const string C_ATTACHED = "AttachedKinematic";

        /// <summary>
        /// All pose reads and writes for this base go through this view model, keyed by m_Index; it
        /// is null for the base made by getNullBase.
        /// </summary>
        protected RobotBasesViewModel m_BasesVM;

        //
        // Constructor
        //
        public RobotBaseViewModel(CmoRobotViewModel robotvm, RobotBasesViewModel robotBasesVm, IRobotFrame robotFrame, string name, int index) :
            base(robotvm, robotFrame, name, index)
        {
            m_BasesVM = robotBasesVm;
            
            // The base constructor has already stored the frame and the robot view model, which
            // AttachedKinematicName needs here.
            initAttachedToKinematic();

            // Init X,Y,Z
            InitXYZABCprops();
        }


        private void initAttachedToKinematic()
        {
            // The placeholder base has no frame, so there is nothing to create or hook.
            if (m_RobotFrame == null) return;
  
            IProperty attachedkinProp = m_RobotFrame.GetProperty(C_ATTACHED);

            // The property is created only when the frame lacks it; an existing one is reused, and
            // its value is then kept current by nodeProp_PropertyChanged.
            if (attachedkinProp == null)
            {
                attachedkinProp = m_RobotFrame.CreateProperty(typeof(string), PropertyConstraintType.Unconstrained);
                attachedkinProp.Name = C_ATTACHED;
                attachedkinProp.IsVisible = true;
                // Read-only because the value is derived from the attachment, not typed in.
                attachedkinProp.IsReadOnly = true;
                attachedkinProp.Value = AttachedKinematicName;
            }

            IProperty nodeProp = m_RobotFrame.GetProperty("Node");
            // This handler runs in addition to the base class's own Node handler; the Dispose
            // override below removes it.
            nodeProp.PropertyChanged += nodeProp_PropertyChanged;
        }

        /// <summary>
        /// Re-parenting the frame changes the Node value, so the attached component name is
        /// recomputed; notifications for other property names are ignored.
        /// </summary>
        private void nodeProp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProperty attachedkinProp = m_RobotFrame.GetProperty(C_ATTACHED);
            if (attachedkinProp != null && string.Equals("Value", e.PropertyName))
            {
                attachedkinProp.Value = AttachedKinematicName;
            }
        }

        /// <summary>
        /// Builds a base with no frame, robot or bases view model, named "*NULL*" at index 0; every
        /// constructor step guarded by a frame null check is skipped.
        /// </summary>
        public static RobotBaseViewModel getNullBase()
        {
            return new RobotBaseViewModel(null, null, null, "*NULL*", 0);
        }

        public override string ImageSvg
        {
            get { return JobMaps.LanguageDatabase.GetStr("PATH_BASE"); }
        }

        public bool IsAttachedToKinematic
        {
            get
            {
                ISimComponent attachedComponent;

                // Only the bool result is used; the attached component is discarded.
                return m_RobotVM.IsRobotFrameAttachedToExternalKinematic(m_RobotFrame, out attachedComponent);
            }
        }

        public string AttachedKinematicName
        {
            get
            {
                ISimComponent attachedComponent;

                // Returns the attached component's name, or an empty string when the frame is not
                // attached to an external kinematic.
                if (m_RobotVM.IsRobotFrameAttachedToExternalKinematic(m_RobotFrame, out attachedComponent))
                {
                    return attachedComponent.Name;
                }
                else
                {
                    return "";
                }
            }
        }

        public string NodeName
        {
            get
            {
                // Example: for a parent node "Link2" in component "Positioner", the result is
                // "Positioner:Link2"; a parent that is not a node gives its name alone.
                ISimNode node = m_RobotFrame.Parent as ISimNode;

                if (node != null)
                {
                    return node.Component.Name + ":" + m_RobotFrame.Parent.Name;
                  
                }

                return m_RobotFrame.Parent.Name;
            }
        }

        public string ConfigNodeName
        {
            get
            {
                if (m_ConfigDatNode == null)
                {
                    return "";
                }

                // Any exception while reading the node or component name yields an empty string
                // instead of propagating.
                try
                {
                    return m_ConfigDatNode.Component.Name + ":" + m_ConfigDatNode.Name;
                }
                catch (Exception)
                {

                    return "";
                }

            }
        }


        public override bool IsToolFrame
        {
            get { return false; } 
        }

        public override bool IsBaseFrame
        {
            get { return true; }
        }

        public override void UpdateKukaSimFrameFromVM()
        {
            // The dirty flag is cleared first, so frame changes that arrive during this refresh
            // mark the frame dirty again.
            IsDirty = false;

            if (m_RobotFrame != null)
            {
                if (m_KukasimFrame == null)
                {
                    // Does nothing, but will trigger create of m_KukasimFrame
                    double dummy = KukasimFrame.A;
                }
                else
                {
                    // Loads this base's matrix from the bases view model into the live frame.
                    KukasimFrame.SetMatrix(m_BasesVM.GetBaseDataKRC(m_Index));

                    // Mirrors the new pose into the hidden KRC_ properties.
                    UpdatePropertyValuesFromKukaSimFrame();

                    NotifyOfPropertyChange("KukasimFrame");
                }
            }
        }

        public override void UpdateVMFromKukaSimFrame()
        {
            if (m_RobotFrame != null)
            {
                // Pushes the current frame matrix into the base data at this index.
                m_BasesVM.SetBaseDataKRC(m_Index, KukasimFrame.GetMatrix());
            }
        }

        public void AttachBaseToNode(ISimNode simNode, bool keepWorldPosition)
        {
            m_BasesVM.AttachBaseToNode(m_Index, simNode, keepWorldPosition);
            // Re-reads the base data after attaching, so KukasimFrame matches what the bases view
            // model now holds for this index.
            KukasimFrame.SetMatrix(m_BasesVM.GetBaseDataKRC(m_Index));

            NotifyOfPropertyChange("IsAttachedToKinematic");
            NotifyOfPropertyChange("NodeName");
            NotifyOfPropertyChange("KukasimFrame");
        }

        public override string GenerateConfigDat()
        {
            if (IsDirty)
            {
                // Brings KukasimFrame up to date before it is written out.
                UpdateKukaSimFrameFromVM();
            }

            // Invariant culture keeps the index free of locale-specific formatting.
            string indd = Index.ToString(CultureInfo.InvariantCulture);

            // Example with Name "BASE_DATA[3]", Index 3 and Base mode: the lines are
            // "BASE_DATA[3]=<frame>", BASE_NAME[3,]="<description>" and "BASE_TYPE[3]=#BASE", each
            // ending in CRLF.
            string snippet = Name + "=" + Strings.Frame3(KukasimFrame) + "\r\n";
            snippet += "BASE_NAME[" + indd + ",]" 
                        + "=" + "\"" + KukasimDescription + "\"" + "\r\n";

            snippet += "BASE_TYPE[" + indd + "]" 
                        + "=" + getFrameTypeString() + "\r\n";

            return snippet;
        }

        public override void LoadFromDatFile(string filename, bool loadDirectlyToKukasim)
        {
            string indd = Index.ToString(CultureInfo.InvariantCulture);

            string errorMsg;

            // First the main pose

            rFrame res;

            // Each of the three keys is parsed on its own; a failure prints an error, leaves that
            // config-dat field as it was, and parsing continues with the next key.
            if (modConfigDat.ParseFileForFrame(filename, Name, out res, out errorMsg))
            {
                ConfigDatFrame = res;
            }

            else
            {
                JobMaps.Msg.PrintErrMsg(errorMsg, Name);
            }

            string strOut;

            string findStr = "BASE_NAME[" + indd + ",]"; // BASE_NAME[1,]

            if (modConfigDat.ParseFileForString(filename, findStr, out strOut, out errorMsg))
            {
                ConfigDatDescription = strOut;
            }

            else
            {
                JobMaps.Msg.PrintErrMsg(errorMsg, findStr);
            }

            findStr = "BASE_TYPE[" + indd + "]";  // BASE_TYPE[1]

            if (modConfigDat.ParseFileForEnum(filename, findStr, out strOut, out errorMsg))
            {
                // Comparison ignores case; "#TCP" maps to Tool, while "#BASE" and every other
                // value map to None.
                if (strOut.Equals("#TCP", StringComparison.InvariantCultureIgnoreCase))
                {
                    ConfigDatIpoMode = RobotFrameIpoMode.Tool;
                }

                else if (strOut.Equals("#BASE", StringComparison.InvariantCultureIgnoreCase))
                {
                    ConfigDatIpoMode = RobotFrameIpoMode.None;
                }

                else
                {
                    ConfigDatIpoMode = RobotFrameIpoMode.None;
                }
            }

            else
            {
                JobMaps.Msg.PrintErrMsg(errorMsg, findStr);
            }

            if (loadDirectlyToKukasim)
            {
                // Without this flag, the parsed values stay only in the ConfigDat fields.
                CopyConfigDat2Kukasim();
            }


        }

        protected override void Dispose(bool disposing)
        {
            // Removes the Node handler added by this class while the frame is still valid;
            // base.Dispose then removes the base class's handlers.
            if (m_RobotFrame != null && m_RobotFrame.IsValid)
            {
                IProperty nodeProp = m_RobotFrame.GetProperty("Node");
                if (nodeProp != null)
                {
                    nodeProp.PropertyChanged -= nodeProp_PropertyChanged;
                    nodeProp = null;
                }
            }

            base.Dispose(disposing);
        }


    }
}
