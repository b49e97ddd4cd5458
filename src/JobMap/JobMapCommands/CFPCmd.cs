/*
 * Drives a job-map statement that computes a collision-free path between two named PTP points and
 * stores the result as child PTP commands. Property buttons and context-menu entries lead to
 * CalculateCFP or CalculateAllCFP. These check that both points exist and are free of collisions,
 * run CollisionFreePath, then replace the non-dummy children with one PTP per intermediate joint
 * set. Point names, state, error text and path settings are written to XML by xmlAdd and read back
 * by xmlGet. setState stores that XML in a hidden CFPData property after every state change, and
 * initPersistency loads it when the command is initialized.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Job-map command for one collision-free path segment; it accepts any non-null child or parent
    /// and adds two entries to the inherited context menu.
    /// </summary>
    public class CFPCmd : ParCmd2Base, IkbContextItemsExt
    {
        #region Eigenschaften (3)

        /// <summary>
        /// Calculation state of the path; xmlAdd persists it as its integer value, so reordering
        /// these members changes how saved jobs are read back.
        /// </summary>
        public enum eCFP_State
        {
            /// <summary>
            /// Zero is the default for m_State, so a freshly created command counts as not
            /// calculated until setState or xmlGet changes it.
            /// </summary>
            eCFP_NotCalculated = 0,
            eCFP_CalculatedOK,
            eCFP_Error,
        }

        /// <summary>
        /// Key passed to the base Initialize together with the node, image, text and button-file
        /// keys below.
        /// </summary>
        public const string C_XMLKEY = "CFPCmd";

        public const string C_BTNFILE = "applications_cfp.btn";
        public const string C_IMGKEY = "imgCFP";
        public const string C_NODKEY = "CFP___";
        public const string C_NODTXT = "CFP";
        public const string C_TOOLTIP = "TT_COMMAND_CFP";

        /// <summary>
        /// Path-markup geometry returned by CIE_getIcon as the icon for both the Calculate and
        /// Calculate_All context-menu entries.
        /// </summary>
        private const string C_PATH_CFP =
            "M0,0 z M  16,16z " +
            "M 5,14 V 10 H 7 V 8 h 3 v 6 z " +
            "M 1,7 C 2,7 2,8.5 3,8 3,8 7,4 8.5,4 10,4 11,5 12,6 V 3 L 15,6.5 12,10 V 7 C 11,6 10,5 8.5,5 7,5 3,9 3,9 2,9.5 2,8 1,8 Z";

        /// <summary>
        /// Template file names used by GenerateCodeHeader and GenerateCodeFooter; the
        /// not-calculated template is prepended to the header only when the state is not
        /// CalculatedOK.
        /// </summary>
        private const string C_TEMPLATE_SRC_HEADER = "applications_cfp.src";
        private const string C_TEMPLATE_SRC_NOTCALCULATED = "applications_cfp_NotCalculated.src";
        private const string C_TEMPLATE_SRC_FOOTER = "applications_cfp_end.src";
        private const double C_EPSILON = 0.001;

        /// <summary>
        /// Parameter names read and written through GetParameterValueByName and
        /// SetParameterValueByName; the same strings are also used as XML attribute names in xmlAdd
        /// and xmlGet.
        /// </summary>
        public const string PN_StartPointName = "StartPointName";
        public const string PN_EndPointName = "EndPointName";
        /// <summary>
        /// Names of the button properties created or reused in Initialize; clicking one raises
        /// PropertyChanged, which runs the matching handler.
        /// </summary>
        public const string PN_GUESSSTARTEND = "GuessStartEnd";
        public const string PN_EDIT = "Edit";
        public const string PN_CALCULATE = "Calculate";
        public const string PN_CALCULATEALL = "Calculate_All";
        public const string PN_STOP = "Stop";

        /// <summary>
        /// Name of the hidden string property that holds the serialized XML of this command between
        /// sessions.
        /// </summary>
        public const string PN_CFPDATA = "CFPData";

        #endregion Eigenschaften (3)

        #region Felder (5)

        /// <summary>
        /// Joint sets of the last computed or assigned path, start and end included; AddPtps turns
        /// every entry except the first and last into a child PTP.
        /// </summary>
        private List<rAxes> m_pathAxes;
        private rCFPSettings m_CFPSettings;
        /// <summary>
        /// Current calculation state, shown through StateString and persisted by setState.
        /// </summary>
        private eCFP_State m_State;
        /// <summary>
        /// ErrorMsg1 holds a language-database key that StateString translates, while ErrorMsg2
        /// holds literal detail text such as a point name.
        /// </summary>
        private string m_ErrorMsg1;
        private string m_ErrorMsg2;
        /// <summary>
        /// Duration of the last calculation in seconds, measured from the start of the method that
        /// called setState.
        /// </summary>
        private double m_CalculationTime;

        #endregion Felder (5)

        #region Konstruktoren (1)

        public CFPCmd(CustomStatementBase statement)
            : base(statement)
        {
        }

        public override void OnAddInitialize()
        {
            base.OnAddInitialize();
        }

        /// <summary>
        /// Runs once per instance because of the m_initialized guard, so each button handler is
        /// subscribed only once. The settings object must exist before initPersistency, because
        /// xmlGet writes the loaded CfpSettings values into it.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
                return true;

            this.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            m_CFPSettings = new rCFPSettings(jobmap);

            addGuessStartEndButton();
            addEditButton();
            addCalculateButton();
            addCalculateAllButton();

            // Done after the buttons are set up, so restored data is applied to a fully prepared
            // command.
            initPersistency();

            return true;
        }

        /// <summary>
        /// Same reuse-or-create pattern as the other buttons, but for the Stop property, whose
        /// handler asks a running calculation to stop.
        /// </summary>
        private void addStopButton()
        {
            IProperty prop = this.Statement.GetProperty(PN_STOP);
            if (prop == null)
            {
                // Create new property.
                prop = this.Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_STOP;
            }
            // Listen to actual changes of property.
            prop.PropertyChanged += prop_StopChanged;

            enableStopButton(false);
        }

        private void enableStopButton(bool enable)
        {
        }

        /// <summary>
        /// Only affects a calculation that is in progress, because m_cfp is null at all other
        /// times.
        /// </summary>
        private void prop_StopChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_cfp != null)
            {
                m_cfp.StopCalculating = true;
            }
        }

        /// <summary>
        /// Reuses a Calculate property that already exists on the statement, for example one loaded
        /// with a saved job, and creates it only when it is absent; either way the click handler is
        /// attached.
        /// </summary>
        private void addCalculateButton()
        {
            IProperty prop = Statement.GetProperty(PN_CALCULATE);
            if (prop == null)
            {
                // Create new property.
                prop = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_CALCULATE;
            }
            // Listen to actual changes of property.
            prop.PropertyChanged += prop_CalculateChanged;
        }

        /// <summary>
        /// Any change notification from the button property starts a single-segment calculation.
        /// </summary>
        private void prop_CalculateChanged(object sender, PropertyChangedEventArgs e)
        {
            CalculateCFP();
        }

        private void addCalculateAllButton()
        {
            IProperty prop = Statement.GetProperty(PN_CALCULATEALL);
            if (prop == null)
            {
                // Create new property.
                prop = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_CALCULATEALL;
            }
            // Listen to actual changes of property.
            prop.PropertyChanged += prop_CalculateAllChanged;
        }

        /// <summary>
        /// Starts the calculation of every CFP command in the job map, not only this one.
        /// </summary>
        private void prop_CalculateAllChanged(object sender, PropertyChangedEventArgs e)
        {
            CalculateAllCFP();
        }

        private void addGuessStartEndButton()
        {
            IProperty prop = Statement.GetProperty(PN_GUESSSTARTEND);
            if (prop == null)
            {
                // Create new property.
                prop = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_GUESSSTARTEND;
            }
            // Listen to actual changes of property.
            prop.PropertyChanged += prop_GuessStartEndChanged;
        }

        private void prop_GuessStartEndChanged(object sender, PropertyChangedEventArgs e)
        {
            GuessStartEndPoints();
        }

        private void addEditButton()
        {
            IProperty prop = Statement.GetProperty(PN_EDIT);
            if (prop == null)
            {
                // Create new property.
                prop = Statement.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_EDIT;
            }
            // Listen to actual changes of property.
            prop.PropertyChanged += prop_EditPropertyChanged;
        }

        private void prop_EditPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Edit();
        }

        /// <summary>
        /// Restores saved state when the CFPData property exists and is not blank. Otherwise it
        /// creates the property hidden, so the first PersistChanges call has somewhere to write.
        /// Parse or load errors are reported through the message printer and are not thrown, so a
        /// damaged CFPData value leaves the default settings in place.
        /// </summary>
        private void initPersistency()
        {
            if (cksTokens.HasProperty(Statement, PN_CFPDATA))
            {
                IProperty propxml = Statement.GetProperty(PN_CFPDATA);
                string xml = (string)propxml.Value;
                if (!String.IsNullOrWhiteSpace(xml))
                {
                    try
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xml);
                        // PersistChanges wraps the output of xmlAdd in a root element, so the
                        // first child of the root is the element that xmlGet expects.
                        xmlGet(xmlDoc.FirstChild.FirstChild as XmlElement);
                    }
                    catch (Exception ex)
                    {
                        m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " in " + ex.StackTrace);
                    }
                }
            }
            else
            {
                IProperty prop = Statement.CreateProperty(typeof(string), PropertyConstraintType.NeitherMinimumNorMaximum);
                prop.Name = PN_CFPDATA;
                prop.IsVisible = false;
            }
        }

        /// <summary>
        /// Serializes the whole command under a fresh root element and overwrites the CFPData
        /// property with the result. It is called from setState, so every state change is saved at
        /// once.
        /// </summary>
        internal void PersistChanges()
        {
            IProperty prop = Statement.GetProperty(PN_CFPDATA);

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlSubWrapper = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(xmlSubWrapper);
            xmlAdd(xmlSubWrapper, xmlDoc);
            prop.Value = xmlDoc.InnerXml;
        }

        public override bool CanHaveChildren
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Any non-null command may be nested, which lets ClearPtps and AddPtps replace the PTP
        /// children freely.
        /// </summary>
        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return (newChild != null);
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return (newParent != null);
        }

        #endregion Konstruktoren (1)

        #region Eigenschaften (7)

        /// <summary>
        /// Setting a different name resets the state to NotCalculated and persists it, because a
        /// path computed for the old point no longer applies. Setting the same value does nothing.
        /// </summary>
        public string StartPointName
        {
            get
            {
                return (string)GetParameterValueByName(PN_StartPointName);
            }
            set
            {
                if (!string.Equals(value, (string)GetParameterValueByName(PN_StartPointName)))
                {
                    SetParameterValueByName(PN_StartPointName, value);
                    this.setState(eCFP_State.eCFP_NotCalculated, "", "", 0, true);
                }
            }
        }

        public string EndPointName
        {
            get
            {
                return (string)GetParameterValueByName(PN_EndPointName);
            }
            set
            {
                if (!string.Equals(value, (string)GetParameterValueByName(PN_EndPointName)))
                {
                    SetParameterValueByName(PN_EndPointName, value);
                    setState(eCFP_State.eCFP_NotCalculated, "", "", 0, true);
                }
            }
        }

        /// <summary>
        /// Replacing the settings object raises a change notification for views bound to
        /// CfpSettings. A calculation that is already running keeps the object it was given when it
        /// started.
        /// </summary>
        public rCFPSettings CfpSettings
        {
            get { return m_CFPSettings; }
            set
            {
                m_CFPSettings = value;
                NotifyOfPropertyChange("CfpSettings");
            }
        }

        /// <summary>
        /// Read-only outside the class; only setState and xmlGet change the underlying field.
        /// </summary>
        public eCFP_State state
        {
            get { return m_State; }
        }

        public double calculationTime
        {
            get { return m_CalculationTime; }
        }

        /// <summary>
        /// Shared by all instances. CalculateAllCFP clears it before its loop; once it becomes
        /// true, every remaining command in that loop is reported as aborted without being
        /// calculated.
        /// </summary>
        public static bool StopAllCalculating { get; set; }

        /// <summary>
        /// Builds the status line from language-database strings. For example, CalculatedOK with a
        /// time of 1.2345 yields the calculated label, then the time formatted by Strings.Output
        /// with 3 as its second argument, then the seconds label. In the error case m_ErrorMsg1 is
        /// translated and m_ErrorMsg2 is appended unchanged.
        /// </summary>
        public string StateString
        {
            get
            {
                switch (m_State)
                {
                    case eCFP_State.eCFP_CalculatedOK:
                        return m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_CALCULATED") + " (" + Strings.Output(m_CalculationTime, 3) + " " + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_SEC") + ")";
                    case eCFP_State.eCFP_Error:
                        return m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_ERROR") + " " + m_Jobmap.JobMaps.LanguageDatabase.GetStr(m_ErrorMsg1) + m_ErrorMsg2 + " (" + Strings.Output(m_CalculationTime, 3) + " " + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_SEC") + ")";
                    default:
                        return m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_UNCALCULATED");
                }
            }
        }

        //------------------------------------------------------------------------------
        public rAxes startpointAxes
        {
            get
            {
                // Looked up again on every access, so a renamed or deleted point affects the next
                // read. A missing point gives the default 12-axis value from getAxesValues.
                PtpCmd ptp = findPtpCommandByPointName(StartPointName);
                return getAxesValues(ptp);
            }
        }

        //------------------------------------------------------------------------------
        public rAxes endpointAxes
        {
            get
            {
                PtpCmd ptp = findPtpCommandByPointName(EndPointName);
                return getAxesValues(ptp);
            }
        }

        /// <summary>
        /// Non-null only while CalculateCFP or a verifying SetPath is running; both methods return
        /// early when it is set, which prevents a second calculation from starting on this
        /// instance.
        /// </summary>
        private CollisionFreePath m_cfp = null;

        #endregion Eigenschaften (7)

        #region Delegaten und Ereignisse (3)

        // Ereignisse (3)

        //------------------------------------------------------------------------------
        /// <summary>
        /// Event-handler for statement-node execution
        /// </summary>
        public override void ProcessSimulationNode(IExecutor executor)
        {
            // During simulation execution, control moves into this command's scope, so its child
            // PTPs run in turn.
            executor.JumpToScope(Scope);
            executor.Continue();
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Event-handler for statement-node execution
        /// </summary>
        public override void ProcessSimulationNode(
                    out string PrintMessage,
                    ref IMotionTarget motiontarget,
                    ref eSimulationState state,
                    ref eSimulationInfo info)
        {
            // The older execution path does no motion of its own; it ends the node and reports its
            // text.
            state = eSimulationState.eSIMSTATE_END; // update current motiontarget
            PrintMessage = m_nodText;
        }

        #endregion Delegaten und Ereignisse (3)

        #region Methoden (52)

        // Öffentliche Methoden (30)

        //------------------------------------------------------------------------------
        public override void xmlGet(XmlElement xmlSubElement)
        {
            // The base class reads its own data first. The XML is then scanned by element name;
            // unknown elements and attributes are skipped, so data written with extra fields still
            // loads.
            base.xmlGet(xmlSubElement);
            foreach (XmlNode nod in xmlSubElement.ChildNodes)
            {
                switch (nod.Name)
                {
                    case "Parameters":
                        foreach (XmlAttribute att in nod.Attributes)
                        {
                            switch (att.Name)
                            {
                                // The name setters reset the state to NotCalculated. xmlAdd writes
                                // State after both names, so the State case below runs later and
                                // restores the saved state.
                                case PN_StartPointName:
                                    StartPointName = (att.Value);
                                    break;
                                case PN_EndPointName:
                                    EndPointName = (att.Value);
                                    break;
                                case "State":
                                    // Stored as an integer by xmlAdd; the number is cast straight
                                    // back to the enum.
                                    m_State = (eCFP_State)XmlConvert.ToInt32(att.Value);
                                    break;
                                case "ErrorMsg1":
                                    m_ErrorMsg1 = (att.Value);
                                    break;
                                case "ErrorMsg2":
                                    m_ErrorMsg2 = (att.Value);
                                    break;
                                case "CalculationTime":
                                    m_CalculationTime = XmlConvert.ToDouble(att.Value);
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case "CfpSettings":
                        foreach (XmlAttribute att in nod.Attributes)
                        {
                            switch (att.Name)
                            {
                                case "DoSmoothing":
                                    // Accepts "-1" as true as well as the XmlConvert forms "true",
                                    // "false", "1" and "0". Because of the short-circuit, "-1" is
                                    // never passed to ToBoolean, which would reject it.
                                    m_CFPSettings.DoSmoothing = (att.Value == "-1") || XmlConvert.ToBoolean(att.Value); //"-1" is true
                                    break;
                                case "SmoothingExcludeExternalAxes":
                                    m_CFPSettings.ExcludeExternalAxesSmoothing = XmlConvert.ToBoolean(att.Value);
                                    break;
                                case "FunctionWeight":
                                    m_CFPSettings.FunctionWeight = XmlConvert.ToDouble(att.Value);
                                    break;
                                case "Neighbours":
                                    m_CFPSettings.Neighbours = XmlConvert.ToInt32(att.Value);
                                    break;
                                case "StepSize":
                                    m_CFPSettings.StepSize = XmlConvert.ToDouble(att.Value);
                                    break;
                                case "MaxTimeBetweenPtps":
                                    m_CFPSettings.MaxTimeBetweenPtps = XmlConvert.ToDouble(att.Value);
                                    break;
                                case "BoundingBoxOffset":
                                    m_CFPSettings.BoundingBoxOffset = XmlConvert.ToDouble(att.Value);
                                    break;
                                case "TimeOut":
                                    m_CFPSettings.Timeout = XmlConvert.ToInt32(att.Value);
                                    break;
                                case "UseTolerance":
                                    m_CFPSettings.UseTolerance = XmlConvert.ToBoolean(att.Value);
                                    break;
                                default:
                                    break;
                            }
                        }
                        foreach (XmlElement subnod in nod.ChildNodes)
                        {
                            // cnt is reset for each sub-element, so values are matched to joints
                            // by attribute position, not by the "jointN" names. Any attributes
                            // beyond JointCount are ignored.
                            int cnt = 0;
                            switch (subnod.Name)
                            {
                                case "ConstrainedJointLimitsMin":
                                    foreach (XmlAttribute att in subnod.Attributes)
                                    {
                                        if (cnt < m_CFPSettings.JointData.JointCount)
                                            m_CFPSettings.JointData.Joints[cnt].ConstrainedMin = XmlConvert.ToDouble(att.Value);
                                        ++cnt;
                                    }
                                    break;
                                case "ConstrainedJointLimitsMax":
                                    foreach (XmlAttribute att in subnod.Attributes)
                                    {
                                        if (cnt < m_CFPSettings.JointData.JointCount)
                                            m_CFPSettings.JointData.Joints[cnt].ConstrainedMax = XmlConvert.ToDouble(att.Value);
                                        ++cnt;
                                    }
                                    break;
                                case "Resolutions":
                                    foreach (XmlAttribute att in subnod.Attributes)
                                    {
                                        if (cnt < m_CFPSettings.JointData.JointCount)
                                            m_CFPSettings.JointData.Joints[cnt].Resolution = XmlConvert.ToInt32(att.Value);
                                        ++cnt;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case "CollisionDetectors":
                        // The detector list is rebuilt from scratch. A CDC element without a
                        // Tolerance attribute gets a tolerance of 0, and
                        // updateCollisionDetectorChoices runs once the whole list has been read.
                        m_CFPSettings.CollisionDetectorChoices.Clear();
                        foreach (XmlElement nodcdc in nod.ChildNodes)
                        {
                            string name = nodcdc.GetAttribute("Name");
                            bool active = XmlConvert.ToBoolean(nodcdc.GetAttribute("Active"));
                            double tolerance = 0;
                            if (nodcdc.HasAttribute("Tolerance"))
                            {
                                tolerance = XmlConvert.ToDouble(nodcdc.GetAttribute("Tolerance"));
                            }

                            m_CFPSettings.CollisionDetectorChoices.Add(new rCollisionDetectorChoice(name, active, true, tolerance));
                        }
                        m_CFPSettings.updateCollisionDetectorChoices();
                        break;

                    default:
                        break;
                }
            }
        }
        //------------------------------------------------------------------------------
        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            // Writes the same element and attribute names that xmlGet reads. The order of the
            // Parameters attributes matters: State must come after the point names, because
            // loading the names resets the state.
            XmlElement xmlSubElement = base.xmlAdd(xmlFatherElement, oDoc);
            XmlElement child = oDoc.CreateElement("Parameters");
            child.SetAttribute(PN_StartPointName, StartPointName);
            child.SetAttribute(PN_EndPointName, EndPointName);
            // Stored as the enum's integer value; see eCFP_State.
            child.SetAttribute("State", XmlConvert.ToString((int)m_State));
            child.SetAttribute("ErrorMsg1", m_ErrorMsg1);
            child.SetAttribute("ErrorMsg2", m_ErrorMsg2);
            child.SetAttribute("CalculationTime", XmlConvert.ToString(m_CalculationTime));
            xmlSubElement.AppendChild(child);

            child = oDoc.CreateElement("CfpSettings");
            child.SetAttribute("DoSmoothing", XmlConvert.ToString(m_CFPSettings.DoSmoothing));
            child.SetAttribute("SmoothingExcludeExternalAxes", XmlConvert.ToString(m_CFPSettings.ExcludeExternalAxesSmoothing));
            child.SetAttribute("FunctionWeight", XmlConvert.ToString(m_CFPSettings.FunctionWeight));
            child.SetAttribute("Neighbours", XmlConvert.ToString(m_CFPSettings.Neighbours));
            child.SetAttribute("StepSize", XmlConvert.ToString(m_CFPSettings.StepSize));
            child.SetAttribute("MaxTimeBetweenPtps", XmlConvert.ToString(m_CFPSettings.MaxTimeBetweenPtps));
            child.SetAttribute("BoundingBoxOffset", XmlConvert.ToString(m_CFPSettings.BoundingBoxOffset));
            child.SetAttribute("TimeOut", XmlConvert.ToString(m_CFPSettings.Timeout));
            child.SetAttribute("UseTolerance", XmlConvert.ToString(m_CFPSettings.UseTolerance));
            xmlSubElement.AppendChild(child);

            // One attribute per joint, named joint0, joint1 and so on, with the index formatted
            // using the invariant culture. xmlGet reads them back by position, so the attributes
            // must stay in index order.
            XmlElement subchild = oDoc.CreateElement("ConstrainedJointLimitsMin");
            for (int i = 0; i < m_CFPSettings.JointData.JointCount; ++i)
            {
                subchild.SetAttribute("joint" + i.ToString(CultureInfo.InvariantCulture).Trim(), XmlConvert.ToString(m_CFPSettings.JointData.Joints[i].ConstrainedMin));
            }
            child.AppendChild(subchild);

            subchild = oDoc.CreateElement("ConstrainedJointLimitsMax");
            for (int i = 0; i < m_CFPSettings.JointData.JointCount; ++i)
            {
                subchild.SetAttribute("joint" + i.ToString(CultureInfo.InvariantCulture).Trim(), XmlConvert.ToString(m_CFPSettings.JointData.Joints[i].ConstrainedMax));
            }
            child.AppendChild(subchild);

            subchild = oDoc.CreateElement("Resolutions");
            for (int i = 0; i < m_CFPSettings.JointData.JointCount; ++i)
            {
                subchild.SetAttribute("joint" + i.ToString(CultureInfo.InvariantCulture).Trim(), XmlConvert.ToString(m_CFPSettings.JointData.Joints[i].Resolution));
            }
            child.AppendChild(subchild);

            // Every detector choice is written, active or not, together with its tolerance, so the
            // full selection is restored on load.
            child = oDoc.CreateElement("CollisionDetectors");
            foreach (rCollisionDetectorChoice cdc in m_CFPSettings.CollisionDetectorChoices)
            {
                subchild = oDoc.CreateElement("CDC");
                subchild.SetAttribute("Name", cdc.Name);
                subchild.SetAttribute("Active", XmlConvert.ToString(cdc.Active));
                subchild.SetAttribute("Tolerance", XmlConvert.ToString(cdc.Tolerance));
                child.AppendChild(subchild);
            }
            xmlSubElement.AppendChild(child);
            return xmlSubElement;
        }
        #endregion Methoden (52)

        // Implementierung von IkbContextItemsExt (6)

        //------------------------------------------------------------------------------
        public override int CIE_Count
        {
            // Adds two entries after the inherited ones. For example, with 4 base entries, index 4
            // is Calculate and index 5 is Calculate_All.
            get { return base.CIE_Count + 2; } // plus [Calculate,Calculate_All]
        }

        //------------------------------------------------------------------------------
        public override bool CIE_getEnabled(int Index)
        {
            // Inherited indexes are answered by the base class; indexes past the extended count
            // are reported as enabled.
            if (Index < base.CIE_Count) return base.CIE_getEnabled(Index);

            if (Index >= CIE_Count) return true;

            // Both CFP entries are disabled while the simulation is running or while any CFPView
            // window is open, so a calculation cannot start at those times.
            bool bIsSimulationRunning = Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning;
            bool bCFPDialogOpen = (Application.Current.Windows.OfType<CFPView>().FirstOrDefault() != null);
            bool bEnabled = !bIsSimulationRunning && !bCFPDialogOpen;

            return bEnabled;
        }

        //------------------------------------------------------------------------------
        public override string CIE_getName(int Index)
        {
            if (Index < base.CIE_Count) return base.CIE_getName(Index); // get Index for standard commands first

            // Offsets past the base count select the CFP entries; any other offset shows "?".
            switch (Index - base.CIE_Count)
            {
                case 0:
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("ComboKey::CFPStatement.Calculate.Name");
                case 1:
                    return Jobmap.JobMaps.LanguageDatabase.GetStr("ComboKey::CFPStatement.Calculate_All.Name");
                default:
                    return "?";
            }
        }

        //------------------------------------------------------------------------------
        public override string CIE_getIcon(int Index)
        {
            if (Index < base.CIE_Count) return base.CIE_getIcon(Index);

            switch (Index - base.CIE_Count)
            {
                case 0:
                    return C_PATH_CFP;
                case 1:
                    return C_PATH_CFP;
                default:
                    // Fallback icon for offsets that have no entry of their own.
                    return "M0 0 0 16 16 16 16 0z M1 1 1 15 15 15 15 1z";
            }
        }

        //------------------------------------------------------------------------------
        public override void CIE_Clicked(int Index)
        {
            // Clicks on inherited entries go to the base class and stop there; offset 0 calculates
            // this segment and offset 1 calculates all segments.
            if (Index < base.CIE_Count)
            {
                base.CIE_Clicked(Index); // click index for standard commands first
                return;
            }

            switch (Index - base.CIE_Count)
            {
                case 0:
                    CalculateCFP();
                    break;

                case 1:
                    CalculateAllCFP();
                    break;

                default:
                    break;
            }
        }

        //------------------------------------------------------------------------------
        //Generate RSL-Code
        //------------------------------------------------------------------------------
        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            // The header and footer templates both have __sNAME__ replaced with a "CFP from
            // <start> to <end>" label. No data-file content is produced, so Dat is always empty.
            string Code = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_SRC_HEADER);
            Code = Code.Replace("__sNAME__", "CFP from " + StartPointName + " to " + EndPointName);
            Src = Code;
            Dat = "";

            // When the path is not in the CalculatedOK state, the not-calculated template is
            // placed above the header text, separated by a newline.
            if (m_State != eCFP_State.eCFP_CalculatedOK)
            {
                Code = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_SRC_NOTCALCULATED);
                Src = Code + System.Environment.NewLine + Src;
            }

            templateFileName = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_SRC_HEADER);

            return true;
        }

        //------------------------------------------------------------------------------
        public override bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName)
        {
            templateFileName = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_SRC_FOOTER);
            string Code = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_SRC_FOOTER);
            Code = Code.Replace("__sNAME__", "CFP from " + StartPointName + " to " + EndPointName);
            Src = Code;
            Dat = "";
            return true;
        }

        //------------------------------------------------------------------------------
        public override void Edit()
        {
            base.Edit();
            // Closes any CFPView that is already open, so only one editor window exists. The
            // settings are refreshed before the new view is bound to this command.
            CFPView lv = Application.Current.Windows.OfType<CFPView>().FirstOrDefault();
            if (lv != null)
            {
                lv.Close();
            }
            this.EditingMode = true;
            m_CFPSettings.update();

            lv = new CFPView();
            lv.cfpCommand = this;
            lv.Show();
            lv.Topmost = true;
        }
        /// <summary>
        /// The job map is run up to this command before calculating, then the single result is
        /// shown in a message box. On failure the box shows the translated ErrorMsg1 key followed
        /// by ErrorMsg2.
        /// </summary>
        public void CalculateCFP()
        {
            m_Jobmap.RunFromStartToGoal(this);
            bool bSuccess;
            int NrPoints;
            string ErrorMsg1,ErrorMsg2;
            int errorId;
            CalculateCFP(out bSuccess, out NrPoints, out ErrorMsg1, out ErrorMsg2, out errorId);
            string sMsg = string.Empty;
            if (bSuccess)
            {
                sMsg = NodTxt + " : " + Jobmap.JobMaps.LanguageDatabase.GetStr("BTN_OK");
            }
            else
            {
                sMsg = NodTxt + " : " + Jobmap.JobMaps.LanguageDatabase.GetStr(ErrorMsg1) + " " + ErrorMsg2;
            }
            VcMessageBox.Show(sMsg, C_NODTXT, MessageBoxButton.OK, bSuccess ? MessageBoxImage.Information : MessageBoxImage.Error, true);
        }
        //------------------------------------------------------------------------------
        public void CalculateAllCFP()
        {
            bool bSuccess;
            int NrPoints;
            string ErrorMsg1,ErrorMsg2;
            int errorId;
            string sMsg = string.Empty;
            bool bTotalSuccess = true;
            StopAllCalculating = false;
            // Iterates over a copy of the command list, because each calculation deletes and adds
            // PTP commands in the job map.
            foreach (IkbJobMapCommand child in this.Jobmap.Commands.ToList())
            {
                CFPCmd jmchild = child as CFPCmd;
                if (jmchild != null)
                {
                    if (StopAllCalculating)
                    {
                        ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND_ABORTED";
                        ErrorMsg2 = "";
                        bSuccess = false;
                    }
                    else
                    {
                        m_Jobmap.RunFromStartToGoal(jmchild);
                        jmchild.CalculateCFP(out bSuccess, out NrPoints, out ErrorMsg1, out ErrorMsg2, out errorId);
                    }
                    // Puts each result after the previous one on a new line. For example, two
                    // commands give "A : OK" followed by "B : <error>" on the next line.
                    if (!string.IsNullOrWhiteSpace(sMsg))
                        sMsg += Environment.NewLine;
                    if (bSuccess)
                    {
                        sMsg += jmchild.NodTxt + " : " + Jobmap.JobMaps.LanguageDatabase.GetStr("BTN_OK");
                    }
                    else
                    {
                        sMsg += jmchild.NodTxt + " : " + Jobmap.JobMaps.LanguageDatabase.GetStr(ErrorMsg1) + " " + ErrorMsg2;
                    }
                    // Combined with AND, so one failure or abort turns the whole summary into an
                    // error.
                    bTotalSuccess &= bSuccess;
                }
            }
            VcMessageBox.Show(sMsg, C_NODTXT, MessageBoxButton.OK, bTotalSuccess ? MessageBoxImage.Information : MessageBoxImage.Error, true);
        }

        //------------------------------------------------------------------------------
        public void CalculateCFP(out bool bSuccess, out int NrPoints, out string ErrorMsg1, out string ErrorMsg2, out int errorId, bool silent = false)
        {
            bSuccess = false;
            NrPoints = 0;
            ErrorMsg1 = string.Empty;
            ErrorMsg2 = string.Empty;
            errorId = 0;

            // This check uses m_cfp, so it only guards against a second calculation on the same
            // command.
            if (m_cfp != null)
                return;

            var dtStart = DateTime.Now;
            CFPProgress cfpProgressDlg = null;
            bool bStarted = false;
            try
            {
                // load data from editor
                m_CFPSettings.update();
                enableStopButton(true);

                // These early returns happen before bStarted is set, so every out value keeps its
                // empty default and the state is left unchanged.
                if (Application.Current.Windows.OfType<CFPProgress>().FirstOrDefault() != null)
                    return;
                if (Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning)
                    return;

                m_cfp = new CollisionFreePath(this);
                m_cfp.CfpSettings = m_CFPSettings;
                // From here on the finally block copies m_ErrorMsg1 and m_ErrorMsg2, as set by
                // setState, into the out parameters.
                bStarted = true;

                cfpProgressDlg = new CFPProgress();
                // The progress dialog holds the same calculation object, so it can act on the
                // running computation.
                cfpProgressDlg.cfp = m_cfp;
                cfpProgressDlg.Topmost = true;
                cfpProgressDlg.Show();

                // Existence is checked before collision because PointInCollision uses the
                // looked-up PTP without a null check. A missing point is reported with its name as
                // ErrorMsg2.
                if (!PointIsValid(StartPointName, out ErrorMsg1, out errorId))
                {
                    ErrorMsg2 = StartPointName;
                    setState(eCFP_State.eCFP_Error, ErrorMsg1, ErrorMsg2, (DateTime.Now - dtStart).TotalSeconds, silent);
                    return;
                }

                if (PointInCollision(StartPointName, out ErrorMsg1, out ErrorMsg2, out errorId))
                {
                    setState(eCFP_State.eCFP_Error, ErrorMsg1, ErrorMsg2, (DateTime.Now - dtStart).TotalSeconds, silent);
                    return;
                }

                if (!PointIsValid(EndPointName, out ErrorMsg1, out errorId))
                {
                    ErrorMsg2 = EndPointName;
                    setState(eCFP_State.eCFP_Error, ErrorMsg1, ErrorMsg2, (DateTime.Now - dtStart).TotalSeconds, silent);
                    return;
                }

                if (PointInCollision(EndPointName, out ErrorMsg1, out ErrorMsg2, out errorId))
                {
                    setState(eCFP_State.eCFP_Error, ErrorMsg1, ErrorMsg2, (DateTime.Now - dtStart).TotalSeconds, silent);
                    return;
                }

                PtpCmd startpointptpcmd = findPtpCommandByPointName(StartPointName);
                PtpCmd endpointptpcmd = findPtpCommandByPointName(EndPointName);
                // Computes joint-space path axes from the start and end joint values; on success
                // m_pathAxes holds the whole path, start and end included.
                bSuccess = m_cfp.CalculateCFP(getAxesValues(startpointptpcmd), getAxesValues(endpointptpcmd), out m_pathAxes, out ErrorMsg1, out ErrorMsg2);
                if (bSuccess)
                {
                    // Old generated PTPs are removed before the new ones are added, so a
                    // recalculation does not pile up points. DummyCmd children stay in place.
                    ClearPtps();
                    AddPtps();
                    setState(eCFP_State.eCFP_CalculatedOK, "", "", (DateTime.Now - (dtStart)).TotalSeconds);
                }
                else
                {
                    if (ErrorMsg1 == "")
                        ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND_OR_ABORTED";
                    setState(eCFP_State.eCFP_Error, ErrorMsg1, ErrorMsg2, (DateTime.Now - (dtStart)).TotalSeconds);
                }

                NrPoints = m_pathAxes.Count;

                m_cfp = null;
            }
            catch (Exception exCFP)
            {
                // An exception leaves the state NotCalculated, not Error, and stores the exception
                // message and stack trace as the detail text.
                m_ErrorMsg1 = "ERR_UNEXPECTED_ERROR";
                m_ErrorMsg2 = exCFP.Message + " in " + exCFP.StackTrace;
                bStarted = true;
                bSuccess = false;
                setState(eCFP_State.eCFP_NotCalculated, m_ErrorMsg1, m_ErrorMsg2, (DateTime.Now - (dtStart)).TotalSeconds);
            }
            finally
            {
                if (cfpProgressDlg != null)
                {
                    cfpProgressDlg.Close();
                    cfpProgressDlg = null;
                }
                // Runs on every exit path, so an early return or an exception never leaves m_cfp
                // set and never leaves the progress dialog open.
                m_cfp = null;
                enableStopButton(false);

                if (bStarted)
                {
                    ErrorMsg1 = m_ErrorMsg1;
                    ErrorMsg2 = m_ErrorMsg2;
                }
            }
        }
        //------------------------------------------------------------------------------
        public void GuessStartEndPoints()
        {
            try
            {
                // Descends through the last child at each level, so the start point is the final
                // motion before this command.
                IkbJobMapCommand jmPrevSib = JobMapViewModel.GetPreviousSibling(this);
                if (jmPrevSib != null)
                {
                    while (jmPrevSib.Children.Count > 0)
                    {
                        jmPrevSib = jmPrevSib.Children[(jmPrevSib.Children.Count - 1)];
                    }
                    PtpCmd ptpprevsib = jmPrevSib as PtpCmd;
                    if (ptpprevsib != null)
                    {
                        this.StartPointName = ptpprevsib.PointName;
                    }
                }
                IkbJobMapCommand jmNextSib = JobMapViewModel.GetNextSibling(this);
                if (jmNextSib != null)
                {
                    // Descends through the first child at each level, so the end point is the
                    // first motion after this command.
                    while (jmNextSib.Children.Count > 0)
                    {
                        jmNextSib = jmNextSib.Children[0];
                    }
                    PtpCmd ptpnextsib = jmNextSib as PtpCmd;
                    if (ptpnextsib != null)
                    {
                        this.EndPointName = ptpnextsib.PointName;
                    }
                }
            }
            catch (Exception ex)
            {
                //can happen, because JM command may be removed while building path
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " (" + ex.StackTrace + ")");
            }
        }
        //------------------------------------------------------------------------------
        public void setState(eCFP_State newState, string newErrorMsg1, string newErrorMsg2, double newCalculationTime, bool silent = true)
        {
            m_State = newState;
            m_ErrorMsg1 = newErrorMsg1;
            m_ErrorMsg2 = newErrorMsg2;
            m_CalculationTime = newCalculationTime;
            PersistChanges();
        }

        //------------------------------------------------------------------------------
        private PtpCmd findPtpCommandByPointName(string PointName)
        {
            foreach (IkbJobMapCommand command in m_Jobmap.Commands)
            {
                if (command is PtpCmd)
                {
                    PtpCmd ptpcmd = command as PtpCmd;
                    if (string.Equals(ptpcmd.PointName, PointName))
                    {
                        return ptpcmd;
                    }
                }
            }
            return null;
        }
        //------------------------------------------------------------------------------
        private rAxes getAxesValues(PtpCmd ptpcmd)
        {
            rAxes ret = new rAxes(12);
            if (m_Jobmap == null)
                return ret;
            if (ptpcmd == null)
                return ret;

            using (IMotionTarget MT = m_Jobmap.Robot.Controller.CreateTarget())
            {
                cksHelpers.putRslPointInMotionTarget(MT, ptpcmd.RslPoint, m_Jobmap.Robot);
                ret = new rAxes(MT.GetAllJointValues());
            }
            return ret;
        }

        //------------------------------------------------------------------------------
        public override void UpdateNodTxt()
        {
            // Node text has the form keyword/start - end; for example, points "P1" and "P2" give
            // the keyword followed by "/P1 - P2".
            NodTxt = m_KeyWordJM + "/" + StartPointName + " - " + EndPointName;
        }
        //------------------------------------------------------------------------------
        private void ClearPtps()
        {
            m_Jobmap.UpdateSelection = false;
            // Copied first because DeleteCommand changes the child collection while the loop runs.
            IkbJobMapCommand[] children = this.Children.ToArray();// copy
            foreach (IkbJobMapCommand jmcommand in children)
            {
                if (!(jmcommand is DummyCmd))
                {
                    m_Jobmap.DeleteCommand(jmcommand);
                }
            }
            m_Jobmap.UpdateSelection = true;
        }
        //------------------------------------------------------------------------------
        private void AddPtps()
        {
            m_Jobmap.UpdateSelection = false;
            using (IMotionTarget tempMT = m_Jobmap.Robot.Controller.CreateTarget())
            {
                tempMT.UseJointValues = true;
                m_Jobmap.CurrentCommand = this.Children[0];
                // Skips the first and last entries because those are the existing start and end
                // points. For example, 5 joint sets give 3 PTPs, from indexes 1 to 3. With fewer
                // than 3 sets the count is 0 or less, and Take then yields nothing.
                foreach (rAxes axes in m_pathAxes.ToArray().Skip(1).Take(m_pathAxes.Count - 2))
                {
                    tempMT.SetAllJointValues(axes.axis);
                    PtpStatement subP = m_Jobmap.AddCommandNode<PtpStatement>();
                    if (subP != null)
                    {
                        // A PTP that cannot be initialized from the joint target is deleted again,
                        // so no empty point is left behind.
                        if (!subP.PtpCommand.InitializeFromMotionTarget(m_Jobmap, tempMT, ""))
                        {
                            //delete empty ptp 
                            m_Jobmap.DeleteCommand(subP.PtpCommand);
                        }
                        else
                        {//Approximate 
                            PtpCmd psub = subP.PtpCommand;
                            // Generated points are set to full speed and acceleration with
                            // approximation, so the robot passes smoothly through them.
                            psub.AccPerc = 100;
                            psub.ApoDist = 100;
                            psub.Approximation = 1;
                            psub.velperc = 100;
                        }
                    }
                }
            }
            m_Jobmap.UpdateSelection = true;
            // Gives the current command back to this CFP command once the new PTPs have been
            // added.
            m_Jobmap.CurrentCommand = this;
        }

        /// <summary>
        /// Only checks that a PTP with this name exists in the job map; a missing name gives error
        /// key ERR_POINT_IN_RSL_NOT_AVAILABLE and id 909.
        /// </summary>
        private bool PointIsValid(string PntName, out string errorMsg, out int errorId)
        {
            errorMsg = string.Empty;
            errorId = 0;

            PtpCmd ptp = findPtpCommandByPointName(PntName);
            if (ptp == null)
            {
                errorMsg = "ERR_POINT_IN_RSL_NOT_AVAILABLE";
                errorId = 909;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Places the robot at the named point without rendering, runs collision detection with the
        /// active detectors, and returns whether a collision was found. The caller must make sure
        /// the point exists first, because the PTP found here is used without a null check.
        /// </summary>
        private bool PointInCollision(string PntName, out string errorMsg, out string errorMsg2, out int errorId)
        {
            errorMsg = string.Empty;
            errorMsg2 = string.Empty;
            errorId = 0;

            PtpCmd ptp = findPtpCommandByPointName(PntName);
            using (IMotionTarget MT = m_Jobmap.Robot.Controller.CreateTarget())
            {
                cksHelpers.putRslPointInMotionTarget(MT, ptp.RslPoint, m_Jobmap.Robot);
                MT.UseJointValues = false;

                m_Jobmap.Robot.UpdateRobotPositionOnScreenNoRender(MT);
                Collisions collisions = new Collisions(m_Jobmap);
                collisions.setupLists(CfpSettings.ActiveCollisionDetectorNames, true);

                // One tolerance entry per active detector choice, keyed by the matching active
                // detector. The value depends on CfpSettings.UseTolerance as written below.
                Dictionary<ICollisionDetector, double> tolerances = new Dictionary<ICollisionDetector, double>();
                foreach (rCollisionDetectorChoice cdc in CfpSettings.CollisionDetectorChoices)
                {
                    if (cdc.Active)
                    {
                        var cd = collisions.m_ActiveCollisionDetectors.Where(x => x.Name == cdc.Name).FirstOrDefault();
                        if (CfpSettings.UseTolerance)
                        {
                            tolerances.Add(cd, 0.0);
                        }
                        else
                        {
                            tolerances.Add(cd, cdc.Tolerance);
                        }
                    }
                }

                ICollisionRecord collisionRecord;
                bool inCollision = collisions.Detect(false, out collisionRecord, tolerances);
                // The detector lists are cleared right after detection, before the result is
                // reported.
                collisions.ClearLists();
                if (inCollision)
                {
                    errorMsg = "ERR_CFP_POINT_IN_COLLISION";
                    errorMsg2 = PntName;
                    // When a collision record is available, the detail text names both colliding
                    // components after the point name, for example "P3 : A - B".
                    if (collisionRecord != null)
                    {
                        errorMsg2 = PntName + " : " + collisionRecord.NodeA.Component.Name + " - " + collisionRecord.NodeB.Component.Name;
                    }
                    errorId = 900;
                }
                return inCollision;
            }
        }

        //------------------------------------------------------------------------------
        public bool SetPath(List<rAxes> path, bool Verify)
        {
            var dtStart = DateTime.Now;
            if (m_cfp != null)
                return false;

            bool bSuccess;
            if (Verify)
            {
                m_cfp = new CollisionFreePath(this);
                m_cfp.CfpSettings = CfpSettings;
                bSuccess = m_cfp.VerifyPath(path);
                m_cfp = null;
            }
            else
                bSuccess = true;

            if (bSuccess)
            {
                // Copies the list so that later changes to the caller's list do not affect
                // m_pathAxes.
                m_pathAxes = new List<rAxes>(path);
                ClearPtps();
                AddPtps();
                setState(eCFP_State.eCFP_CalculatedOK, "", "", (DateTime.Now - (dtStart)).TotalSeconds);
                return true;
            }
            else
            {
                return false;
            }
        }

        //------------------------------------------------------------------------------
        public List<rAxes> GetPath()
        {
            List<rAxes> path = new List<rAxes>();

            if (Children.Count == 0 || (Children[0] is DummyCmd))
            {
                path.Add(new rAxes(startpointAxes));
                path.Add(new rAxes(endpointAxes));
                return path;
            }

            path.Add(new rAxes(startpointAxes));
            foreach (IkbJobMapCommand child in this.Children)
            {
                PtpCmd ptpCommand = (child as PtpCmd);
                if (ptpCommand != null)
                {
                    path.Add(getAxesValues(ptpCommand));
                }
            }
            path.Add(new rAxes(endpointAxes));

            return path;
        }

        /// <summary>
        /// Two axis sets count as equal when they have the same length and every pair of values
        /// differs by at most 0.05. For example, 10.00 and 10.04 match, but 10.00 and 10.06 do not.
        /// </summary>
        private bool areAxesEqual(rAxes A1, rAxes A2)
        {
            if (A1.axis.Length != A2.axis.Length)
                return false;
            for (int i = 0; i < A1.axis.Length; ++i)
            {
                if (Math.Abs(A1.axis[i] - A2.axis[i]) > 0.05)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Checks the path currently formed by the child PTPs. It uses a local CollisionFreePath,
        /// so it does not set m_cfp. A passing check marks the path CalculatedOK; a failing one
        /// resets the state to NotCalculated with time 0.
        /// </summary>
        public bool VerifyCurrentPath()
        {
            var dtStart = DateTime.Now;
            // The job map is run up to this command before the path is read and checked.
            m_Jobmap.RunFromStartToGoal(this);
            List<rAxes> path = GetPath();
            var cfp = new CollisionFreePath(this);
            cfp.CfpSettings = CfpSettings;
            bool result = cfp.VerifyPath(path);
            if (result)
            {
                setState(eCFP_State.eCFP_CalculatedOK, "", "", (DateTime.Now - (dtStart)).TotalSeconds);
            }
            else
            {
                setState(eCFP_State.eCFP_NotCalculated, "","",0);
            }
            return result;
        }
        //------------------------------------------------------------------------------
        /// <summary>
        /// Finds the closest distances between the start point and end point and sets the tolerances as half of these.
        /// </summary>
        public void SetTolerances()
        {
            // The robot is moved to the start joints, the simulation is updated and the closest
            // distances are recorded; the same is then done at the end joints.
            var CFPSettings = CfpSettings;
            var collisions = new Collisions(Jobmap);
            collisions.setupLists(CFPSettings.ActiveCollisionDetectorNames, true);
            var tester = Jobmap.Robot.MotionTester;
            using (var MT = Jobmap.Robot.Controller.CreateTarget())
            {
                MT.SetAllJointValues(startpointAxes.axis);
                tester.CurrentTarget = MT;
                Jobmap.JobMaps.LANDALIASim.Simulation.Update();
                var closeststart = collisions.initClosest(false);
                MT.SetAllJointValues(endpointAxes.axis);
                tester.CurrentTarget = MT;
                Jobmap.JobMaps.LANDALIASim.Simulation.Update();
                var closestend = collisions.initClosest(false);
                // The motion tester is released once both distance sets have been collected.
                Jobmap.Robot.ReleaseMotiontester();
                foreach (var cds in closeststart)
                {
                    // Set tolerance for cd as half of the smallest distance.
                    double record = Math.Min(cds.Value, closestend[cds.Key]);
                    CFPSettings.CollisionDetectorChoices[cds.Key.Name].Tolerance = record / 2;
                }
            }
            collisions.ClearLists();
        }

        /// <summary>
        /// Sets the tolerance of every collision detector choice to zero, whether it is active or
        /// not.
        /// </summary>
        public void SetTolerancesZero()
        {
            foreach (rCollisionDetectorChoice cdc in CfpSettings.CollisionDetectorChoices)
            {
                cdc.Tolerance = 0;
            }
        }
    } // end CFPCmd
}
