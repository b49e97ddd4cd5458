/*
 * Builds a command whose parameters, tabs and groups come from an INI-style button file, then
 * turns those parameters into SRC and DAT text by replacing __Name__ placeholders in template
 * files. Initialize reads the button file through btnGet, which fills the name-keyed parameter
 * collection and subscribes par_PropertyChanged to each parameter it creates. That handler
 * rebuilds the node text and raises a blanket property change, gated by
 * m_RaiseParametersChangedEvent and UpdatingParameters. Values are saved to XML by xmlAdd and read
 * back by xmlGet or LoadParametersFromXml, then pushed to robot variables and the statement.
 * GenerateCodeHeader and GenerateCodeFooter load templates and call GenerateCode, which also
 * produces the tooltip and node text, while the CIE members offer one touch-up action per point
 * parameter.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Services;
using NordaVio.Applications.Types;
using NordaVio.Applications.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;


namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// New base command to handle easier the parameters
    /// </summary>
    public abstract class ParCmd2Base : JobMapCommandBase, IkbContextItemsExt
    {
        #region Constants

        /// <summary>
        /// Angle helpers derived from Math.PI: vbDeg2Rad converts degrees to radians and vbRad2Deg
        /// the reverse, so 90 × vbDeg2Rad equals vb05PI and vb05PI × vbRad2Deg gives back 90.
        /// </summary>
        private const double vbEpsilon = 0.00001;
        private const double vbPI = Math.PI;
        private const double vb05PI = Math.PI / 2.0;
        private const double vb2PI = Math.PI * 2.0;
        private const double vbDeg2Rad = Math.PI / 180;
        private const double vbRad2Deg = 180 / Math.PI;

        /// <summary>
        /// Number of decimal places kept when a real parameter is set by name or read from a
        /// Parameters3 attribute; for example 1.234567 is stored as 1.2346.
        /// </summary>
        private const int Accuracy = 4;
        /// <summary>
        /// Button-file version passed to IniFile.CheckVersion in btnGet together with
        /// C_BTNMINORVERSION; a file that fails the check is reported as an error and no parameters
        /// are loaded from it.
        /// </summary>
        internal const int C_BTNMAJORVERSION = 2;
        internal const int C_BTNMINORVERSION = 2;

        private const string C_IMGKEY = "None";
        #endregion

        #region private Variables

        // Tabs and Groups
        private ObservableKeyedCollection<String, CParameter> m_Parameters;
        /// <summary>
        /// Gate for par_PropertyChanged: while false, parameter changes never reach
        /// OnParametersChanged. It starts false in the constructor, Initialize turns it on after
        /// the button file is read, and the XML loaders and MultipleParametersChangeStart/End
        /// switch it off and on around bulk updates. It is protected so subclasses can use the same
        /// gate.
        /// </summary>
        protected bool m_RaiseParametersChangedEvent;
        /// <summary>
        /// Tabs and groups keyed by the name read from the [Tabs] and [Groups] sections of the
        /// button file; btnGet clears and refills both, and the keys must be unique because they
        /// are added with Dictionary.Add.
        /// </summary>
        private Dictionary<string, rTab> m_Tabs;
        private Dictionary<string, rGroup> m_Groups;

        // ini file
        private string m_JMText;
        /// <summary>
        /// Template text is kept apart from its file name: the names come from the button file, and
        /// the text is read from them by LoadTemplatesHeader (SRC and DAT) or LoadTemplatesFooter
        /// (SRC2 and DAT2). Until one of those loaders runs, the text fields are null.
        /// </summary>
        private string m_TemplateSrc;
        private string m_TemplateSrcFileName;
        private string m_TemplateDat;
        private string m_TemplateDatFileName;
        private string m_TemplateSrc2;
        private string m_TemplateSrc2FileName;
        private string m_TemplateDat2;
        private string m_TemplateDat2FileName;
        /// <summary>
        /// Read from the HelpNumber key of the button file, 0 when absent.
        /// </summary>
        private int m_HelpNumber;
        /// <summary>
        /// Read from the CanHaveChildren key, false when absent; GenerateCodeFooter produces
        /// nothing unless it is true.
        /// </summary>
        private bool m_CanHaveChildren;

        /// <summary>
        /// Cache for the ManipulateViewModel property, filled on first read.
        /// </summary>
        private IManipulateViewModel m_ManipulateViewModel;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates empty tab, group and parameter stores; the parameter collection is keyed by each
        /// parameter's name, the same name used in template placeholders, XML element paths and the
        /// by-name accessors. Nothing is loaded here; Initialize does that.
        /// </summary>
        public ParCmd2Base(IStatement statement) : base(statement)
        {
            m_Tabs = new Dictionary<string, rTab>();
            m_Groups = new Dictionary<string, rGroup>();

            m_Parameters = new ObservableKeyedCollection<string, CParameter>(par => par.name);

            // Both flags start off so that values set during construction or during the first
            // button-file load do not trigger OnParametersChanged.
            m_editingMode = false;
            m_RaiseParametersChangedEvent = false;
        }
        /// <summary>
        /// Passes a null statement, in which case btnGetFixExistingProperties leaves all statement
        /// properties untouched.
        /// </summary>
        public ParCmd2Base() : this(null) { }

        /// <summary>
        /// Resolves the full button-file path, lets the base class store the node data, then loads
        /// the parameter definitions. It returns at once when m_initialized is already set, so a
        /// repeated call neither rereads the file nor subscribes handlers a second time.
        /// </summary>
        public override void Initialize(JobMapViewModel jm, string NodKey, string ImgKey, string NodTxt, string BtnFile, string xmlKeyConst)
        {
            // get out if already initialized
            if (m_initialized)
                return;

            // initialize base class
            base.Initialize(jm, xmlKeyConst, NodKey, ImgKey, NodTxt, ButtonFile.getFullButtonFileName(BtnFile));

            // get properies from button file
            UpdatingParameters = true;
            // UpdatingParameters is held true while btnGet runs so that Value changes raised while
            // parameters load from the INI file do not reach OnParametersChanged.
            btnGet(m_FullButtonFileName);
            UpdatingParameters = false;

            // activated the event handling
            m_RaiseParametersChangedEvent = true;

            // make sure that no cleanup is performed if a parameter is deleted
            foreach (CParameter par in Parameters)
                par.AutoCleanUp = false;
        }

        //****************************************************************************
        // Dispose
        //****************************************************************************
        protected override void Dispose(bool disposing)
        {
            // Each parameter is unsubscribed before it is disposed, so a PropertyChanged raised
            // during its disposal no longer reaches par_PropertyChanged; base.Dispose runs last
            // whether or not disposing is true.
            if (disposing)
            {
                // Release the managed resources you added in
                // this derived class here.
                if (m_Parameters != null)
                    foreach (CParameter par in m_Parameters)
                    {
                        par.PropertyChanged -= par_PropertyChanged;
                        par.Dispose();
                    }
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Passes straight through to the base key; GenerateCode reads it to fill the __PAR.Key__
        /// placeholder.
        /// </summary>
        public override string key
        {
            get { return base.key; }
            set { base.key = value; }
        }

        /// <summary>
        /// Read-only here; the value comes from the button file and decides in GenerateCodeFooter
        /// whether a footer is generated at all.
        /// </summary>
        public override bool CanHaveChildren
        {
            get { return m_CanHaveChildren; }
        }
        /// <summary>
        /// This flag is necessary for the Remove Unused Positions functionality.When it is
        /// set then, the parameters will not be updated and the positions will not be chaanged
        /// </summary>
        public bool EditingMode
        {
            // While true, SetParameterValueByName stores the value but does not push it to the
            // robot or statement, and UpdateDeclarationVariablesInCommand does not pull values
            // from robot variables.
            get { return m_editingMode; }
            set { m_editingMode = value; }
        }
        private bool m_editingMode;

        /// <summary>
        /// ToolTip
        /// Property to calculate the ToolTip from the template and the parameters
        /// </summary>
        public override string ToolTip
        {
            // Reloads both templates on every read, puts their text in place of the
            // __GENERATED_CODE_SRC__ and __GENERATED_CODE_DAT__ tokens of the button file's
            // tooltip text, then runs the result through GenerateCode with updateRv false so
            // reading a tooltip never marks robot variables as written. Only the SRC output is
            // used, and every § in it becomes a line break.
            get
            {
                LoadTemplatesHeader();

                string src, dat;
                string tooltipText;

                tooltipText = m_ToolTip.Replace("__GENERATED_CODE_SRC__", TemplateSrc);
                tooltipText = tooltipText.Replace("__GENERATED_CODE_DAT__", TemplateDat);
                GenerateCode(out src, out dat, tooltipText, "", false);

                src = src.Replace(@"§", System.Environment.NewLine);
                return src;
            }
        }

        /// <summary>
        /// Return the Command Template for the SRC file
        /// </summary>
        public string TemplateSrc
        {
            // Null until LoadTemplatesHeader runs; afterwards the text of the file named by
            // TemplateSrcFileName, or empty when that name is blank.
            get { return m_TemplateSrc; }
        }
        /// <summary>
        /// FileName of the Command Template SRC file
        /// </summary>
        public string TemplateSrcFileName
        {
            // A new file name has no effect on TemplateSrc until the next LoadTemplatesHeader
            // call, which GenerateCodeHeader and the ToolTip getter both make.
            get { return m_TemplateSrcFileName; }
            set { m_TemplateSrcFileName = value; }
        }

        /// <summary>
        /// Return the Command Template fo the DAT file
        /// </summary>
        public string TemplateDat
        {
            get { return m_TemplateDat; }
        }
        /// <summary>
        /// FileName of the Command Template DAT File
        /// </summary>
        public string TemplateDatFileName
        {
            get { return m_TemplateDatFileName; }
            set { m_TemplateDatFileName = value; }
        }
        /// <summary>
        /// Footer template pair: text is loaded by LoadTemplatesFooter from the SrcFile2 and
        /// DatFile2 names, both empty by default, and is used only when CanHaveChildren is true.
        /// </summary>
        public string Template2Src
        {
            get { return m_TemplateSrc2; }
        }
        public string Template2SrcFileName
        {
            get { return m_TemplateSrc2FileName; }
            set { m_TemplateSrc2FileName = value; }
        }
        public string Template2Dat
        {
            get { return m_TemplateDat2; }
        }
        public string Template2DatFileName
        {
            get { return m_TemplateDat2FileName; }
            set { m_TemplateDat2FileName = value; }
        }
        /// <summary>
        /// Template for the node text; UpdateNodTxt runs it through GenerateCode, so any
        /// placeholders in it show current parameter values.
        /// </summary>
        public string JMText
        {
            get { return m_JMText; }
            set { m_JMText = value; }
        }
        public int HelpNumber
        {
            get { return m_HelpNumber; }
        }

        /// <summary>
        /// Exposes the live collection; only parameters created in btnGet are subscribed to
        /// par_PropertyChanged, so items added through this property do not trigger
        /// OnParametersChanged.
        /// </summary>
        public ObservableKeyedCollection<String, CParameter> Parameters
        {
            get { return m_Parameters; }
        }

        /// <summary>
        /// Get the Parameter Type from a parameter Name
        /// </summary>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public eParType GetParameterType(string parameterName)
        {
            // Any exception during the lookup, such as a name not in the collection, is turned
            // into eNone instead of propagating.
            try
            {
                return m_Parameters[parameterName].Type;
            }
            catch (Exception)
            {
                return eParType.eNone;
            }
        }
        public Object GetParameterValueByName(string parameterName)
        {
            // Any failure during the lookup returns null, so a null result may mean either an
            // unknown name or a parameter whose value is null.
            try
            {
                return (m_Parameters[parameterName].Value);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Unknown names are ignored. Real values are rounded to Accuracy decimals, e.g. 0.123456
        /// becomes 0.1235; the value must already be a boxed double because the cast does not
        /// convert, and any exception is swallowed, leaving the parameter unchanged and skipping
        /// the robot and statement update. Types without a case, such as eExpression, keep the old
        /// value but are still pushed to the robot and statement.
        /// </summary>
        public void SetParameterValueByName(string parameterName, Object value)
        {
            try
            {
                if (!m_Parameters.Contains(parameterName))
                    return;
                CParameter par = m_Parameters[parameterName];
                switch (par.Type)
                {
                    case eParType.ePoint:
                        par.Value = value;
                        break;
                    case eParType.eReal:
                        par.Value = System.Math.Round((double)value, Accuracy);
                        break;
                    case eParType.eState:
                        par.Value = value;
                        break;
                    case eParType.eDeclarationName:
                        par.Value = value;
                        break;
                    case eParType.eStatic:
                    case eParType.eInteger:
                    case eParType.eString:
                        par.Value = value;
                        break;
                    case eParType.eNone:
                        break;
                }

                // Update the parameter-name-variable in the robot
                if (!EditingMode)
                {
                    // Outside EditingMode the new value is written to the robot-side variable
                    // first and then saved into the statement.
                    par.UpdateParameterVariableInRobot();
                    par.SaveParameterInStatement();
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Get the Alternate Value of a parameter depending on the name of the paramter
        /// </summary>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public Object GetParameterValueAByName(string parameterName)
        {
            // Returns ValueA, the text GenerateCode uses for the _A placeholder; null on any
            // lookup failure.
            try
            {
                return (m_Parameters[parameterName].ValueA);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Get the Alternate Value depending on the parameter name and the alternate character
        /// </summary>
        /// <param name="parameterName"></param>
        /// <param name="AlternateChar"></param>
        /// <returns></returns>
        public Object GetParameterValueAlternateByName(string parameterName, char AlternateChar)
        {
            // Looks up the current Value in the alternate domain for AlternateChar and returns the
            // mapped text; when the character or the value is not in that domain, ValueA is
            // returned instead. Example: Value "Fast" with DomainCol['B'] mapping "Fast" to "3"
            // gives "3" for 'B'. Value must be a string; a failed cast or any other exception
            // returns null.
            try
            {
                CParameter par = m_Parameters[parameterName];
                if (par.DomainCol.ContainsKey(AlternateChar))
                {
                    string teachedValue = (string)par.Value;
                    Dictionary<string, string> altDomain = par.DomainCol[AlternateChar];
                    if (altDomain.ContainsKey(teachedValue))
                        return altDomain[teachedValue];
                }
                return par.ValueA;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public int ParameterCount
        {
            get { return m_Parameters.Count; }
        }

        /// <summary>
        /// Return a parameter
        /// </summary>
        /// <param name="name">Name of the ParameterName</param>
        /// <returns></returns>
        public CParameter GetParameter(string name)
        {
            // Checks Contains first so an unknown name yields null without an exception; the XML
            // readers rely on that null to decide whether an element is a parameter or a group.
            try
            {
                if (m_Parameters.Contains(name))
                    return m_Parameters[name];
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        // Tabs and Groups
        public Dictionary<string, rTab> Tabs
        {
            // Live dictionaries filled by btnGet; getGroup falls back to a default when a name is
            // not found here.
            get { return m_Tabs; }
        }
        public Dictionary<string, rGroup> Groups
        {
            get { return m_Groups; }
        }

        /// <summary>
        /// Notify a change in the parameters
        /// </summary>
        public virtual void OnParametersChanged()
        {
            // Rebuilds NodTxt from JMText first, then raises PropertyChanged with an empty name,
            // which tells bound views that all properties may have changed. An override that skips
            // this base call leaves NodTxt as it was.
            UpdateNodTxt();
            NotifyOfPropertyChange("");
        }

        /// <summary>
        /// Helper functions to start and end a multiple changes.
        /// Use it to avoid calculating unnecessary changes during the multiple changess
        /// </summary>
        public void MultipleParametersChangeStart()
        {
            // Calls do not nest: the first MultipleParametersChangeEnd turns events back on even
            // if an outer Start is still open, and End enables events even when no Start preceded
            // it.
            m_RaiseParametersChangedEvent = false;
        }

        public void MultipleParametersChangeEnd(bool causeEvent)
        {
            m_RaiseParametersChangedEvent = true;
            // Passing causeEvent true gives one refresh for the whole batch, because changes made
            // between Start and End raised none.
            if (causeEvent)
                OnParametersChanged();
        }
        public rGroup getGroup(string name)
        {
            // An unknown name, or any other lookup failure such as a null name, falls back to the
            // first group in the dictionary's enumeration order, and to a new empty rGroup when no
            // groups were read.
            try
            {
                return m_Groups[name];
            }
            catch (System.Exception)
            {
                // first group returned by default
                foreach (rGroup group in m_Groups.Values)
                    return group;

                return new rGroup();
            }

        }


        /// <summary>
        /// True if the Parameters are being Updated
        /// </summary>
        public bool UpdatingParameters
        {
            // While true, Value changes on parameters do not trigger OnParametersChanged;
            // ReferencePoint changes still do whenever m_RaiseParametersChangedEvent is set.
            get;
            set;
        }
        #endregion

        #region Parameters XML Management Methods (private)

        /// <summary>
        /// Takes an element whose direct children are the parameter elements, unlike xmlGet, which
        /// looks for a Parameters child. Every child must be an element because the foreach casts
        /// each node to XmlElement. Values are pushed to robot variables and the statement while
        /// events are still off, so the load itself raises no OnParametersChanged.
        /// </summary>
        public void LoadParametersFromXml(XmlElement xmlelement)
        {
            m_RaiseParametersChangedEvent = false;
            UpdatingParameters = true;

            foreach (XmlElement xmlSubElement in xmlelement.ChildNodes)
            {
                // An empty group prefix means top-level element names are used as parameter names;
                // nested elements are turned into dotted names by the three-argument overload.
                xmlGetParameter(xmlSubElement, "");
            }
            UpdateParameterVariablesInRobot();
            UpdateParameterVariablesInStatement();
            m_RaiseParametersChangedEvent = true;

            UpdatingParameters = false;
        }
        /// <summary>
        /// Get variables from XML file
        /// </summary>
        /// <param name="xmlSubElement"></param>
        public override void xmlGet(XmlElement xmlSubElement)
        {
            // Reads the base node data, then parameter values either from a Parameters element
            // (one child element per parameter, nested for dotted names) or from a Parameters3
            // element (one attribute per parameter, named after the parameter followed by Value).
            // Other child names are ignored. Events are re-enabled before the robot and statement
            // updates, but UpdatingParameters is still true then, so only ReferencePoint changes
            // can raise OnParametersChanged during them.
            m_RaiseParametersChangedEvent = false;
            UpdatingParameters = true;
            base.xmlGet(xmlSubElement);

            // Loop to go through all the subNodes
            foreach (XmlElement xmlSubElement1 in xmlSubElement.ChildNodes)
            {
                // proceeding in alphabetical order
                switch (xmlSubElement1.Name)
                {
                    case "Parameters":
                        foreach (XmlElement xmlParameter in xmlSubElement1.ChildNodes)
                        {
                            xmlGetParameter(xmlParameter, "");
                        }
                        break;
                    case "Parameters3":
                        foreach (XmlAttribute xmlParameter in xmlSubElement1.Attributes)
                        {
                            xmlGetParameterAttribute(xmlParameter);
                        }
                        break;
                }
            }
            m_AutoPopup = false;            // When it comes from an xml file should never autopopup
            m_RaiseParametersChangedEvent = true;
            UpdateParameterVariablesInRobot();
            UpdateParameterVariablesInStatement();

            UpdatingParameters = false;
        }

        /// <summary>
        /// Attribute names must end in Value, which is cut off to find the parameter, so SpeedValue
        /// sets Speed while an attribute named just Speed is skipped. Only integer, real, state and
        /// string parameters are read; other types keep their values. Integer and real text is
        /// parsed with the invariant culture and, unlike the element reader, malformed numbers
        /// throw instead of defaulting to zero.
        /// </summary>
        private void xmlGetParameterAttribute(XmlAttribute xmlAttribute)
        {
            String parName = xmlAttribute.Name;

            if (!parName.EndsWith("Value")) return;

            parName = parName.Substring(0, parName.Length - 5);
            if (!Parameters.Contains(parName)) return;

            // Value
            CParameter par = GetParameter(parName);

            if (par == null) return;

            switch (par.Type)
            {
                case eParType.eNone: break;
                case eParType.eStatic: break;
                case eParType.ePoint: break;
                case eParType.eDeclarationName: break;
                case eParType.eInteger: par.Value = int.Parse(xmlAttribute.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                case eParType.eReal: par.Value = System.Math.Round(double.Parse(xmlAttribute.Value, System.Globalization.CultureInfo.InvariantCulture), Accuracy); break;
                case eParType.eState:
                    {
                        // A state value is accepted only when it equals one of the domain entries
                        // from index 0 to LastDomainIndex exactly, case included; unmatched text
                        // leaves the current value in place.
                        for (int i = 0; i <= par.LastDomainIndex; i++)
                        {
                            if (xmlAttribute.Value == (string)par.domain[i])
                            {
                                par.Value = par.domain[i];
                                break;
                            }
                        }
                    }
                    break;
                case eParType.eString: par.Value = xmlAttribute.Value; break;
            }
        }


        /// <summary>
        /// Retrieve Parameter values from an xml-Parameter
        /// </summary>
        /// <param name="xmlParameter"></param>
        public void xmlGetParameter(XmlElement xmlParameter, string GroupName)
        {
            // Prefixes the element name with GroupName, which holds the dotted path built so far
            // (for example Approach.), and hands that full name to the three-argument overload
            // with an empty group.
            string parName = GroupName + xmlParameter.Name;

            xmlGetParameter(xmlParameter, parName, "");

        }

        //******************************************************************
        //******************************************************************
        /// <summary>
        /// This function get the parameter from the RXML file.
        /// The parameter is get if exists in the Parameters list in the command
        /// </summary>
        /// <param name="xmlParameter"></param>
        /// <param name="parName"></param>
        /// <param name="GroupName"></param>
        public void xmlGetParameter(XmlElement xmlParameter, string parName, string GroupName)
        {
            // Resolves the parameter by its full dotted name. When none matches, the element is
            // treated as a group: if its first child has children of its own, every child element
            // is read again with this name plus a dot as prefix. Example: an Approach element
            // holding a Dist element with text 10, and no Approach parameter, leads to
            // Approach.Dist being looked up and set from 10.
            CParameter par = GetParameter(parName);
            // Fix for base and BaseNr
            if ((par == null) && (parName.Equals("Base")) && (GetParameter("BaseNr") != null))
                par = GetParameter("BaseNr");

            if (par != null)
            {
                switch (par.Type)
                {
                    case eParType.eNone: break;
                    case eParType.eStatic: break;
                    case eParType.eInteger:
                        {
                            // Tries an integer parse first, then a double converted by
                            // Convert.ToInt32, then 0. Example: 12 gives 12; 12.6 fails the
                            // integer parse and becomes 13; 12.5 becomes 12 because
                            // Convert.ToInt32 rounds halves to the even number; unreadable text
                            // gives 0.
                            int i = 0;
                            double d = 0;
                            if (int.TryParse(xmlParameter.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out i))
                                par.Value = i;
                            else if (double.TryParse(xmlParameter.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                                par.Value = System.Convert.ToInt32(d);
                            else
                                par.Value = 0;
                        }
                        break;
                    case eParType.eReal:
                        {
                            // Unreadable text becomes 0.0; unlike SetParameterValueByName, the
                            // parsed value is not rounded to Accuracy here.
                            double d = 0;
                            if (double.TryParse(xmlParameter.InnerText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                                par.Value = d;
                            else
                                par.Value = 0.0;
                        }
                        break;
                    case eParType.ePoint:
                        xmlGetPoint(xmlParameter, par);
                        break;
                    case eParType.eDeclarationName:
                        {
                            xmlGetDeclarationName(xmlParameter, par);
                            break;
                        }
                    case eParType.eState:
                        {
                            for (int i = 0; i <= par.LastDomainIndex; i++)
                            {
                                if (string.Equals(xmlParameter.InnerText, (string)par.domain[i]))
                                {
                                    par.Value = par.domain[i];
                                    break;
                                }
                            }
                        }
                        break;

                    case eParType.eString:
                        {
                            // String, expression and robot-frame parameters take the element text
                            // as it stands.
                            par.Value = xmlParameter.InnerText;
                            break;
                        }
                    case eParType.eExpression:
                        {
                            par.Value = xmlParameter.InnerText;
                            break;
                        }
                    case eParType.eRobotFrame:
                        {
                            par.Value = xmlParameter.InnerText;
                            break;
                        }
                }
            }
            else
            {
                // if it is not a single attribute, check sub-attributes
                if (xmlParameter.FirstChild == null)
                    return;

                // A first child without children, as with a text-only element, ends the search, so
                // leaf values that match no parameter are skipped.
                if (xmlParameter.FirstChild.ChildNodes.Count == 0)
                    return;

                // With the empty GroupName passed from the two-argument overload, the prefix is
                // the dotted name so far plus a dot, so a child Dist under Approach is looked up
                // as Approach.Dist.
                parName = GroupName + parName + ".";
                foreach (XmlElement xmlSubElement in xmlParameter.ChildNodes)
                {
                    xmlGetParameter(xmlSubElement, parName);
                }

            }
        }
        /// <summary>
        /// Builds a new rDeclarationInfo and assigns it to the parameter; only the Name child sets
        /// anything in it, so the Data and Choice elements written by XmlAddDeclarationName do not
        /// change the loaded value.
        /// </summary>
        private void xmlGetDeclarationName(XmlElement xmlPar, CParameter par)
        {
            m_RaiseParametersChangedEvent = false;
            rDeclarationInfo rslDeclarationInfo = new rDeclarationInfo();
            string data;

            foreach (XmlElement xml in xmlPar.ChildNodes)
            {
                switch (xml.Name)
                {
                    case "Name": rslDeclarationInfo.name = xml.InnerText; break;
                    case "Data": data = xml.InnerText; break;
                }
            }
            par.Value = rslDeclarationInfo;

            m_RaiseParametersChangedEvent = true;
        }

        /// <summary>
        /// Starts from the parameter's current point, so every field whose element is missing keeps
        /// its value, and assigns the edited point back to Value at the end. Element names match
        /// those written by XmlAddPoint; unknown names are ignored.
        /// </summary>
        private void xmlGetPoint(XmlElement xmlPoint, CParameter par)
        {
            rNamedRslPoint rslNamedPoint = (rNamedRslPoint)par.Value;

            foreach (XmlElement xmlPointInfo in xmlPoint.ChildNodes)
            {
                switch (xmlPointInfo.Name)
                {
                    // The stored name is passed through the point parameter's GetNewName together
                    // with the current name instead of being copied directly.
                    case "Name": rslNamedPoint.name = ((CPointParameter)par).GetNewName(xmlPointInfo.InnerText, null, rslNamedPoint.name); break;
                    case "Position":
                        {
                            foreach (XmlElement xmlPosition in xmlPointInfo.ChildNodes)
                            {
                                switch (xmlPosition.Name)
                                {
                                    // Position and external-axis values are read with XmlConvert
                                    // in XML number format; malformed text throws out of this
                                    // method, with no fallback like the one Status and Turn have.
                                    case "X": rslNamedPoint.rslPoint.e6pos.x = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "Y": rslNamedPoint.rslPoint.e6pos.y = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "Z": rslNamedPoint.rslPoint.e6pos.z = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "A": rslNamedPoint.rslPoint.e6pos.a = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "B": rslNamedPoint.rslPoint.e6pos.b = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "C": rslNamedPoint.rslPoint.e6pos.c = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "Status":
                                        // Status accepts an XML integer, else a number read as
                                        // double and converted by Convert.ToInt32, else 0; e.g. 2
                                        // gives 2, 2.0 gives 2 through the second step, and empty
                                        // text gives 0.
                                        try { rslNamedPoint.rslPoint.S = System.Xml.XmlConvert.ToInt32(xmlPosition.InnerText); }
                                        catch (System.Exception)
                                        {
                                            // Implement this for backward compatibility
                                            try { rslNamedPoint.rslPoint.S = System.Convert.ToInt32(System.Xml.XmlConvert.ToDouble(xmlPosition.InnerText)); }
                                            catch (System.Exception)
                                            { rslNamedPoint.rslPoint.S = 0; }
                                        }
                                        break;
                                    case "Turn":
                                        // Turn uses the same three-step fallback as Status.
                                        try { rslNamedPoint.rslPoint.T = System.Xml.XmlConvert.ToInt32(xmlPosition.InnerText); }
                                        catch (System.Exception)
                                        {
                                            // Implement this for backward compatibility
                                            try { rslNamedPoint.rslPoint.T = System.Convert.ToInt32(System.Xml.XmlConvert.ToDouble(xmlPosition.InnerText)); }
                                            catch (System.Exception)
                                            { rslNamedPoint.rslPoint.T = 0; }
                                        }

                                        break;
                                    case "E1": rslNamedPoint.rslPoint.e6pos.E1 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "E2": rslNamedPoint.rslPoint.e6pos.E2 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "E3": rslNamedPoint.rslPoint.e6pos.E3 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "E4": rslNamedPoint.rslPoint.e6pos.E4 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "E5": rslNamedPoint.rslPoint.e6pos.E5 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                    case "E6": rslNamedPoint.rslPoint.e6pos.E6 = System.Xml.XmlConvert.ToSingle(xmlPosition.InnerText); break;
                                }
                            }
                            break;
                        }
                    case "RobotAxes":
                        {
                            foreach (XmlElement xmlJoint in xmlPointInfo.ChildNodes)
                            {
                                switch (xmlJoint.Name)
                                {
                                    // Joint values A1 to A6 come from the RobotAxes element and,
                                    // like the position values, throw on malformed text.
                                    case "A1": rslNamedPoint.rslPoint.A1 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                    case "A2": rslNamedPoint.rslPoint.A2 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                    case "A3": rslNamedPoint.rslPoint.A3 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                    case "A4": rslNamedPoint.rslPoint.A4 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                    case "A5": rslNamedPoint.rslPoint.A5 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                    case "A6": rslNamedPoint.rslPoint.A6 = System.Xml.XmlConvert.ToSingle(xmlJoint.InnerText); break;
                                }
                            }
                        }
                        break;

                    // Base and Tool must be XML integers; ExternalTCP is read as an integer where
                    // any non-zero value means true, matching the 1 or 0 that XmlAddPoint writes.
                    case "Base": rslNamedPoint.rslPoint.BaseNo = System.Xml.XmlConvert.ToInt32(xmlPointInfo.InnerText); break;
                    case "Tool": rslNamedPoint.rslPoint.ToolNo = System.Xml.XmlConvert.ToInt32(xmlPointInfo.InnerText); break;
                    case "ExternalTCP": rslNamedPoint.rslPoint.ExternalTCP = System.Xml.XmlConvert.ToInt32(xmlPointInfo.InnerText) != 0; break;  // XmlConvert.TryToBoolean doesnt return false if TryToBoolean is false 
                }
            }
            par.Value = rslNamedPoint;
        }
        #endregion
        #region Parameters XML Management Methods (public)
        //Get and Add Methods
        /// <summary>
        /// Add XML content from command
        /// </summary>
        /// <param name="xmlFatherElement"></param>
        /// <param name="oDoc"></param>
        /// <returns></returns>
        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            // Refreshes parameters from their robot variables first (skipped in EditingMode) so
            // the saved values match the robot side. Adds one Parameters element under the node
            // written by base.xmlAdd, with entries in collection order, which is the layout xmlGet
            // reads back.
            UpdateDeclarationVariablesInCommand();

            XmlElement xmlElement;

            xmlElement = base.xmlAdd(xmlFatherElement, oDoc);

            XmlElement xmlParameters = oDoc.CreateElement("Parameters");
            xmlElement.AppendChild(xmlParameters);

            foreach (CParameter par in m_Parameters)
            {
                xmlAddParameter(xmlParameters, oDoc, par);
            }

            return xmlElement;
        }

        /// <summary>
        /// Save XML content from all parameters
        /// </summary>
        /// <param name="xmlFatherElement"></param>
        /// <param name="oDoc"></param>
        public void xmlAddParameter(XmlElement xmlFatherElement, XmlDocument oDoc, CParameter par)
        {
            XmlElement xmlElement;
            XmlElement xmlFather = xmlFatherElement;
            // Dotted names become nested elements: for Approach.Dist, an Approach child of the
            // father is reused or created, then a new Dist element is appended under it.
            // Parameters sharing a prefix therefore share one group element, matching how
            // xmlGetParameter rebuilds dotted names.
            string[] parNames = par.name.Split(new char[] { '.' });
            int i;

            for (i = 0; i < parNames.Length - 1; i++)
            {
                // SelectSingleNode treats the name part as an XPath child step, so only a direct
                // child with that name is reused.
                xmlElement = xmlFather.SelectSingleNode(parNames[i]) as XmlElement;
                if (xmlElement == null)
                {
                    xmlElement = oDoc.CreateElement(parNames[i]);
                    xmlFather.AppendChild(xmlElement);
                }
                xmlFather = xmlElement;
            }

            // After the loop i is the last index, so this is the leaf name; a name without dots
            // gives i = 0 and the leaf goes directly under the father.
            xmlElement = oDoc.CreateElement(parNames[i]);

            // Integers and reals are written with the invariant culture so the readers, which
            // parse invariant text, get the same number back; the casts require Value to be a
            // boxed int or double respectively.
            if (par.Type == eParType.eInteger)
                xmlElement.InnerText = ((int)par.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (par.Type == eParType.eReal)
                xmlElement.InnerText = ((double)par.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (par.Type == eParType.ePoint)
                XmlAddPoint(xmlElement, oDoc, par);
            else if (par.Type == eParType.eDeclarationName)
                XmlAddDeclarationName(xmlElement, oDoc, (CDeclarationParameter)par);
            else
                xmlElement.InnerText = par.Value.ToString();

            xmlFather.AppendChild(xmlElement);

        }

        /// <summary>
        /// Save XML content
        /// </summary>
        /// <param name="xmlPar"></param>
        /// <param name="oDoc"></param>
        /// <param name="par"></param>
        private void XmlAddDeclarationName(XmlElement xmlPar, XmlDocument oDoc, CDeclarationParameter par)
        {
            // Writes Name, then Choice only when a robot variable named DecPrefix plus the
            // declaration name exists, then Data holding that variable's value or empty text.
            // Choice holds the hash code of the variable's Choicetype as invariant text.
            rDeclarationInfo rslDeclarationInfo = (rDeclarationInfo)par.Value;

            XmlElement xmlElement;

            xmlElement = oDoc.CreateElement("Name");
            xmlElement.InnerText = rslDeclarationInfo.name;
            xmlPar.AppendChild(xmlElement);

            string data = string.Empty;

            // The checks that follow treat a null result as meaning no variable exists under that
            // prefixed name.
            RobotVariable robotVar = m_Jobmap.Robot.RobotVariables[par.DecPrefix + rslDeclarationInfo.name];

            if (robotVar == null)
                data = "";
            else
                data = robotVar.Value;

            if (robotVar != null)
            {
                xmlElement = oDoc.CreateElement("Choice");
                xmlElement.InnerText = robotVar.Choicetype.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
                xmlPar.AppendChild(xmlElement);
            }
            xmlElement = oDoc.CreateElement("Data");
            xmlElement.InnerText = data;
            xmlPar.AppendChild(xmlElement);

        }
        private void XmlAddPoint(XmlElement xmlPoint, XmlDocument oDoc, CParameter par)
        {
            // Writes the fixed layout xmlGetPoint reads: Name; Position with the six position
            // fields, Status, Turn and E1 to E6; RobotAxes with A1 to A6; then Base, Tool and
            // ExternalTCP as 1 or 0. All numbers use the invariant culture.
            rNamedRslPoint rslNamedPoint = (rNamedRslPoint)par.Value;
            XmlElement xmlElement;

            xmlElement = oDoc.CreateElement("Name");
            xmlElement.InnerText = rslNamedPoint.name;
            xmlPoint.AppendChild(xmlElement);

            System.Globalization.CultureInfo cInfo = System.Globalization.CultureInfo.InvariantCulture;

            xmlElement = oDoc.CreateElement("Position");
            xmlPoint.AppendChild(xmlElement);

            XmlElement xmlElement2;
            xmlElement2 = oDoc.CreateElement("X");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.x.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("Y");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.y.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("Z");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.z.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.a.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("B");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.b.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("C");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.c.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("Status");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.S.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("Turn");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.T.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E1");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E1.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E2");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E2.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E3");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E3.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E4");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E4.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E5");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E5.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("E6");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.e6pos.E6.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement = oDoc.CreateElement("RobotAxes");
            xmlPoint.AppendChild(xmlElement);

            xmlElement2 = oDoc.CreateElement("A1");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A1.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A2");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A2.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A3");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A3.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A4");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A4.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A5");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A5.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement2 = oDoc.CreateElement("A6");
            xmlElement2.InnerText = rslNamedPoint.rslPoint.A6.ToString(cInfo);
            xmlElement.AppendChild(xmlElement2);

            xmlElement = oDoc.CreateElement("Base");
            xmlElement.InnerText = rslNamedPoint.rslPoint.BaseNo.ToString(cInfo);
            xmlPoint.AppendChild(xmlElement);

            xmlElement = oDoc.CreateElement("Tool");
            xmlElement.InnerText = rslNamedPoint.rslPoint.ToolNo.ToString(cInfo);
            xmlPoint.AppendChild(xmlElement);

            xmlElement = oDoc.CreateElement("ExternalTCP");
            xmlElement.InnerText = (rslNamedPoint.rslPoint.ExternalTCP ? "1" : "0");
            xmlPoint.AppendChild(xmlElement);

        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Load from ini file
        /// </summary>
        /// <param name="FullBtnFileName"></param>
        //******************************************************************
        //******************************************************************
        private void btnGet(string FullBtnFileName)
        {
            // Load only once
            if (m_Parameters.Count > 0) return;

            // Check if ini file exists
            if (!System.IO.File.Exists(FullBtnFileName))
            {
                // A missing button file is only logged, and the command keeps no parameters, tabs
                // or groups.
                m_Jobmap.JobMaps.Msg.LogMsg(m_Jobmap.JobMaps.LanguageDatabase.GetStrEN("ERR_FILE_NOT_FOUND") + "." + FullBtnFileName);
                return;
            }
            IniFile IniTemp = new IniFile(FullBtnFileName);

            // Check version of btn file
            if (!IniTemp.CheckVersion(C_BTNMAJORVERSION, C_BTNMINORVERSION))
            {
                // A version mismatch is reported as an error and, like a missing file, leaves the
                // command without parameters.
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_INVALID_BTN_FILE", FullBtnFileName, eHelpID.eIDH_ERR_APPLICATION);
                return;
            }

            // The image falls back to the language entry PATH_CIRCLE when the button file gives
            // none.
            m_ImageSvg = IniTemp.ReadIniString("Button", "ImageSvg", m_Jobmap.JobMaps.LanguageDatabase.GetStr("PATH_CIRCLE"));

            // Get tooltip from Language file.
            JMText = IniTemp.ReadIniString("Command", "JMText", "");
            m_ToolTip = IniTemp.ReadIniString("Command", "JMTooltip", "");
            // Template names default to the button file's base name: a button file Weld.btn gives
            // Weld.src and Weld.dat unless SrcFile or DatFile is set.
            string TemplateName = System.IO.Path.GetFileNameWithoutExtension(FullBtnFileName);

            m_AutoPopup = IniTemp.ReadIniBool("Command", "AutoPopup", false);
            m_TemplateSrcFileName = IniTemp.ReadIniString("Command", "SrcFile", $"{TemplateName}.src");
            m_TemplateDatFileName = IniTemp.ReadIniString("Command", "DatFile", $"{TemplateName}.dat");
            m_CanHaveChildren = IniTemp.ReadIniBool("Command", "CanHaveChildren", false);

            // Footer template names default to empty, which makes LoadTemplatesFooter produce
            // empty footer templates.
            m_TemplateSrc2FileName = IniTemp.ReadIniString("Command", "SrcFile2", "");
            m_TemplateDat2FileName = IniTemp.ReadIniString("Command", "DatFile2", "");
            m_HelpNumber = IniTemp.ReadIniLong("Command", "HelpNumber", 0);

            m_KeyWordJM = IniTemp.ReadIniString("Parameters", "KeyWordJM", "");

            // Loop for all the tabs.
            // Tabs can come in any order and it is a list. e.g.
            // [Tabs]
            // Tab2Name='Robot'
            // Tab3Name='Screws'
            // Tab1Name='Position'
            int nTabCounter = 0;
            // The loop flag stays true while reading continues. Keys are tried as Tab1Name,
            // Tab2Name and so on, and reading stops at the first number without a name, so with
            // Tab1, Tab2 and Tab4 the fourth is never read. Each label defaults to the tab name,
            // and a repeated name makes Dictionary.Add throw.
            bool bFinishedReading = true;
            m_Tabs.Clear();
            while (bFinishedReading)
            {
                nTabCounter++;

                rTab newTab = new rTab();
                newTab.name = IniTemp.ReadIniString("Tabs", "Tab" + nTabCounter.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim() + "Name", "");
                if (newTab.name == "")
                {
                    bFinishedReading = false;
                }
                else
                {
                    newTab.Label = IniTemp.ReadIniString("Tabs", "Tab" + nTabCounter.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim() + "Label", newTab.name);
                    m_Tabs.Add(newTab.name, newTab);
                }
            }

            // Loop for all the groups.
            int nGroupCounter = 0;
            // Groups follow the same numbering rule as tabs: Group1Name, Group2Name and so on up
            // to the first missing number, with the label defaulting to the name.
            bFinishedReading = true;
            m_Groups.Clear();
            while (bFinishedReading)
            {
                nGroupCounter++;

                rGroup newGroup = new rGroup();
                newGroup.name = IniTemp.ReadIniString("Groups", "Group" + nGroupCounter.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim() + "Name", "");
                if (newGroup.name == "")
                {
                    bFinishedReading = false;
                }
                else
                {
                    newGroup.Label = IniTemp.ReadIniString("Groups", "Group" + nGroupCounter.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim() + "Label", newGroup.name);
                    m_Groups.Add(newGroup.name, newGroup);
                }
            }

            eParType parType;
            string BaseParameterName;

            // Parameters come from sections Parameter1, Parameter2 and so on; the Type key, -1
            // when absent, is cast to eParType and the loop ends at the first section whose type
            // equals eNone. i advances only when a parameter is created, so the next section
            // number always follows the count already read.
            int i = 0;
            do
            {
                BaseParameterName = "Parameter" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();

                parType = (eParType)IniTemp.ReadIniLong(BaseParameterName, "Type", -1);
                if (parType != eParType.eNone)
                {
                    CParameter par = null;
                    // Point and declaration types get their own classes, which carry the
                    // robot-variable handling that GenerateCode and
                    // UpdateParameterVariablesInRobot use; all other types use CParameter. Each
                    // parameter is added to the collection before LoadFromIni fills it.
                    if (parType == eParType.ePoint)
                    {
                        CPointParameter parPoint = new CPointParameter(this);
                        m_Parameters.Add(parPoint);
                        parPoint.LoadFromIni(IniTemp, BaseParameterName);
                        par = parPoint;
                    }
                    else if (parType == eParType.eDeclarationName)
                    {
                        CDeclarationParameter parDecName = new CDeclarationParameter(this);
                        m_Parameters.Add(parDecName);
                        parDecName.LoadFromIni(IniTemp, BaseParameterName);
                        par = parDecName;
                    }
                    else
                    {
                        par = new CParameter(this);
                        m_Parameters.Add(par);
                        par.LoadFromIni(IniTemp, BaseParameterName);
                    }

                    i++;
                    // This is where parameters get connected to par_PropertyChanged; Dispose
                    // removes the same handler.
                    par.PropertyChanged += par_PropertyChanged;
                }
            } while (parType != eParType.eNone);


            // Once all parameters exist, point and declaration parameters update their robot
            // variables, and then the statement's properties are adjusted to the parameter set.
            UpdateParameterVariablesInRobot();

            // Fix existing programs...
            btnGetFixExistingProperties();


        }

        /// <summary>
        /// Does nothing without a statement. Base, Tool and ExternalTCP statement properties are
        /// shown when the template has any point parameter or a parameter with that exact name;
        /// Name is shown only when a parameter called Name exists. Properties the statement does
        /// not have are skipped.
        /// </summary>
        private void btnGetFixExistingProperties()
        {
            // Fix existing programs...
            if (Statement != null)
            {
                //Check if there is any point-type in parameters in a template
                bool bIpParExist = false;
                foreach (CParameter par in Parameters)
                {
                    if (par.Type == eParType.ePoint)
                    {
                        bIpParExist = true;
                        break;
                    }
                }

                IProperty prop;

                prop = Statement.GetProperty("Base");
                if (prop != null)
                {
                    prop.IsVisible = bIpParExist || Parameters.Contains("Base");
                    //When it does not have a point and it is false--> hidden in the tree
                }
                prop = Statement.GetProperty("Tool");
                if (prop != null)
                {
                    prop.IsVisible = bIpParExist || Parameters.Contains("Tool");
                }
                prop = Statement.GetProperty("Name");
                if (prop != null)
                {
                    //In this case, name is preserved outside the IPs!
                    prop.IsVisible = Parameters.Contains("Name");
                }
				prop = Statement.GetProperty("ExternalTCP");
                if (prop != null)
                {
                    prop.IsVisible = bIpParExist || Parameters.Contains("ExternalTCP");
                }
            }
        }

        /// <summary>
        /// When a parameter change we need to update the tooltip
        /// and raise an event to reflect the change in the user interface
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void par_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Both triggers require m_RaiseParametersChangedEvent: a Value change (name compared
            // ignoring case) outside UpdatingParameters, or a ReferencePoint change, which
            // refreshes even while UpdatingParameters is true. Other property names and
            // non-parameter senders are ignored.
            CParameter par = sender as CParameter;
            if (par == null)
                return;

            if (m_RaiseParametersChangedEvent && string.Equals(e.PropertyName, "Value", StringComparison.InvariantCultureIgnoreCase) && !UpdatingParameters)
            {
                OnParametersChanged();
                return;
            }

            if (m_RaiseParametersChangedEvent && string.Equals(e.PropertyName, "ReferencePoint", StringComparison.InvariantCultureIgnoreCase))
            {
                OnParametersChanged();
            }
        }

        /// <summary>
        /// this gets the manipulator model view if it is ready for use, an null if it is in use.
        /// </summary>
        protected IManipulateViewModel ManipulateViewModel
        {
            // Resolved from the Caliburn.Micro IoC container on first read and cached; later reads
            // return the cached instance without asking the container again.
            get
            {
                if (m_ManipulateViewModel == null)
                    // Get the IManipulateViewModel
                    m_ManipulateViewModel = IoC.Get<IManipulateViewModel>();

                return m_ManipulateViewModel;
            }
        }



        #endregion

        #region editing



        /// <summary>
        /// Does nothing at this level; subclasses can override it.
        /// </summary>
        public override void Edit()
        {

        }

        /// <summary>
        /// The default NodTxt contains the JMText with the parameters updated.
        /// </summary>
        public override void UpdateNodTxt()
        {
            // Runs JMText through GenerateCode with no DAT template and updateRv false, so
            // building the node text never marks robot variables as written; only the SRC output
            // becomes NodTxt.
            string Src;
            string Dat;

            GenerateCode(out Src, out Dat, JMText, "", false);
            NodTxt = Src;
        }
        #endregion

        #region Generate Code
        /// <summary>
		/// Updates TemplateSrc and TemplateDat from Files
		/// </summary>
		protected void LoadTemplatesHeader()
        {
            // Read the Template file.
            if (!String.IsNullOrWhiteSpace(m_TemplateSrcFileName))
                m_TemplateSrc = Templates.GetTemplate(m_Jobmap, m_TemplateSrcFileName);
            else
                m_TemplateSrc = string.Empty;

            // Read the Template file
            if (!String.IsNullOrWhiteSpace(m_TemplateDatFileName))
                m_TemplateDat = Templates.GetTemplate(m_Jobmap, m_TemplateDatFileName);
            else
                m_TemplateDat = string.Empty;
        }

		/// <summary>
		/// Mirrors LoadTemplatesHeader for the second pair: a blank name gives empty text instead
		/// of a file read. Both loaders reread the files on every call, so template changes are
		/// seen at the next generation.
		/// </summary>
		protected void LoadTemplatesFooter()
        {
            if (!String.IsNullOrWhiteSpace(m_TemplateSrc2FileName))
                m_TemplateSrc2 = Templates.GetTemplate(m_Jobmap, m_TemplateSrc2FileName);
            else
                m_TemplateSrc2 = string.Empty;

            if (!String.IsNullOrWhiteSpace(m_TemplateDat2FileName))
                m_TemplateDat2 = Templates.GetTemplate(m_Jobmap, m_TemplateDat2FileName);
            else
                m_TemplateDat2 = string.Empty;
        }

        /// <summary>
        /// Function to generate code from the templates
        /// Templates are generate in templateSrc and templateDat
        /// </summary>
        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            //Get the TemplateSrc and templateDat from the templates files
            LoadTemplatesHeader();

            // Update the values of the variables
            UpdateDeclarationVariablesInCommand();

            // The reported file name is the SRC template's. GenerateCode runs with updateRv at its
            // default of true, so local declarations emitted here are marked KRLWritten, and later
            // commands using the same variable get "; " for its Choice placeholder.
            templateFileName = m_TemplateSrcFileName;
            return GenerateCode(out Src, out Dat, m_TemplateSrc, m_TemplateDat);
        }

        public override bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName)
        {
            // Commands that cannot have children produce no footer and report success with empty
            // outputs and an empty file name.
            if (!CanHaveChildren)
            {
                templateFileName = "";
                Src = "";
                Dat = "";

                return true;
            }

            //Get the TemplateSrc and templateDat from the templates files
            LoadTemplatesFooter();

            templateFileName = m_TemplateSrc2FileName;
            return GenerateCode(out Src, out Dat, m_TemplateSrc2, m_TemplateDat2);
        }

        /// <summary>
        /// Replace parameter in SRC and DAT templates.
        /// </summary>
        /// <param name="paramName">Parameter name (e.g. "Base" for __BASE__)</param>
        /// <param name="paramValue">Output value</param>
        /// <param name="src">The source string to be parameterized</param>
        /// <param name="dat">The dat string to be parameterized</param>
        private void ReplaceParameter(string paramName, string paramValue, ref string src, ref string dat)
        {
            // Wraps the name in double underscores, so Base matches __Base__ and P1.Position.X
            // matches __P1.Position.X__. String.Replace is ordinal and case-sensitive and replaces
            // every occurrence in both texts.
            string paramTagName = string.Format("__{0}__", paramName);
            src = src.Replace(paramTagName, paramValue);
            dat = dat.Replace(paramTagName, paramValue);
        }


        /// <summary>
        /// Generate SRC and DAT from template converting the __XXX__ into the 
        /// values of the currenty parameter tree
        /// </summary>
        /// <param name="outSrc"></param>
        /// <param name="outDat"></param>
        /// <param name="TemplateSrc"></param>
        /// <param name="templateDat"></param>
        /// <returns></returns>
        public virtual bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat = "", bool updateRv = true)
        {
            // Copies the templates, treating null as empty, then replaces the placeholders of
            // every parameter in collection order plus __PAR.Key__. The pass repeats while either
            // text still contains a double underscore, so a value that itself contains a
            // placeholder is expanded on the next pass. The result is true in every case, since
            // bOk is not changed below.
            bool bOk = true;

            // copy the template to the output string
            string src = TemplateSrc;
            if (src == null)
                src = "";

            string dat = templateDat;
            if (dat == null)
                dat = "";

            string strOut;
            string strPlaceholder;

            // Passes run with loopCounter from 1 to 9; after the ninth the check sees 10 and
            // stops, leaving any remaining placeholders in place. A literal double underscore that
            // is not a placeholder makes all nine passes run. Each pass also fills __PAR.Key__
            // with key stripped of underscores and #, e.g. #Move_1 gives Move1, or xxx when key is
            // blank.
            int loopCounter = 1;        // increased loop to avoid infinite loop when parameters are not OK

            do
            {
                foreach (CParameter par in m_Parameters)
                {
                    if (par.Type == eParType.ePoint)
                    {
                        CPointParameter parPoint = par as CPointParameter;
                        rNamedRslPoint rslPoint = parPoint.NamedRslPoint;

                        // Point placeholders are the parameter name plus a field path, e.g. for
                        // P1: __P1.Name__, __P1.Position.X__ through __P1.Position.E6__,
                        // __P1.Base__ and __P1.Tool__. Position and external-axis values go
                        // through Strings.Output with 5, while Status, Turn, Base and Tool use 0.
                        ReplaceParameter(par.name + ".Name", rslPoint.name, ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.X", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.x, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.Y", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.y, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.Z", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.z, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.A", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.a, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.B", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.b, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.C", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.c, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.Status", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.S, 0), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.Turn", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.T, 0), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E1", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E1, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E2", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E2, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E3", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E3, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E4", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E4, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E5", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E5, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Position.E6", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.e6pos.E6, 5), ref src, ref dat);
                        ReplaceParameter(par.name + ".Base", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.BaseNo, 0), ref src, ref dat);
                        ReplaceParameter(par.name + ".Tool", NordaVio.Applications.Helpers.Strings.Output(rslPoint.rslPoint.ToolNo, 0), ref src, ref dat);
                        // ExternalTCP has three forms: the plain placeholder gives #TCP or #BASE,
                        // the _A form True or False, and the _B form extTCP or empty text.
                        ReplaceParameter(par.name + ".ExternalTCP", rslPoint.rslPoint.ExternalTCP ? "#TCP" : "#BASE", ref src, ref dat);
                        ReplaceParameter(par.name + ".ExternalTCP_A", rslPoint.rslPoint.ExternalTCP ? "True" : "False", ref src, ref dat);
                        ReplaceParameter(par.name + ".ExternalTCP_B", rslPoint.rslPoint.ExternalTCP ? "extTCP" : "", ref src, ref dat); //e.g. "extTCP"

                        // the global definition might not match the current point settings:
                        // to fix this, modify the global definition
                        if (parPoint.UseE6PosVar)
                        {
                            // The Choice placeholder becomes "; " when the variable is missing or
                            // global, or when an earlier generation already wrote it; otherwise it
                            // is empty and, if updateRv is true, the variable is marked written.
                            // Of several commands sharing one local variable, only the first
                            // generated with updateRv gets the empty text. The Value placeholder
                            // takes the variable's value, or the default for DecType when it is
                            // missing.
                            var robotVar = Jobmap.Robot.RobotVariables[parPoint.DecPrefix + rslPoint.name];
                            string data;
                            strOut = "";
                            strPlaceholder = par.name + ".Choice.E6Pos";
                            if (robotVar == null || robotVar.Choicetype == eDeclarationChoice.eGlobal)
                            {
                                strOut = "; ";
                            }
                            else
                            {
                                strOut = robotVar.KRLWritten ? "; " : "";
                                if (updateRv)
                                    robotVar.KRLWritten = true;
                            }
                            ReplaceParameter(strPlaceholder, strOut, ref src, ref dat);

                            if (robotVar == null)
                                data = Jobmap.Robot.RobotVariables.getDefaultFromType(parPoint.DecType);
                            else
                                data = Jobmap.Robot.RobotVariables[parPoint.DecPrefix + rslPoint.name].Value;

                            strPlaceholder = par.name + ".Value.E6Pos";
                            ReplaceParameter(strPlaceholder, data, ref src, ref dat);
                        }

                        // the global definition might not match the current point settings:
                        // to fix this, modify the global definition
                        if (parPoint.UseFDatVar)
                        {
                            // Same written-once rule for the second declaration, using Dec2Prefix
                            // and Dec2Type with the .Choice.FDat and .Value.FDat placeholders.
                            RobotVariable robotVar = Jobmap.Robot.RobotVariables[parPoint.Dec2Prefix + rslPoint.name];
                            string data;
                            strOut = "";
                            strPlaceholder = par.name + ".Choice.FDat";
                            if (robotVar == null || robotVar.Choicetype == eDeclarationChoice.eGlobal)
                            {
                                strOut = "; ";
                            }
                            else
                            {
                                strOut = robotVar.KRLWritten ? "; " : "";
                                if (updateRv)
                                    robotVar.KRLWritten = true;
                            }
                            ReplaceParameter(strPlaceholder, strOut, ref src, ref dat);

                            if (robotVar == null)
                                data = Jobmap.Robot.RobotVariables.getDefaultFromType(parPoint.Dec2Type);
                            else
                                data = Jobmap.Robot.RobotVariables[parPoint.Dec2Prefix + rslPoint.name].Value;

                            strPlaceholder = par.name + ".Value.FDat";
                            ReplaceParameter(strPlaceholder, data, ref src, ref dat);
                        }
                    }
                    else if (par.Type == eParType.eDeclarationName)
                    {
                        // Declaration parameters fill __BaseNr.Name__-style placeholders with the
                        // declared name, then the Choice and Value placeholders by the same
                        // written-once rule as point variables, with DecType's default when no
                        // variable exists.
                        CDeclarationParameter pardec = par as CDeclarationParameter;
                        rDeclarationInfo info;
                        string strData;
                        strData = "";
                        info = pardec.DeclarationInfo;
                        ReplaceParameter(par.name + ".Name", info.name, ref src, ref dat);

                        RobotVariable robotVar = Jobmap.Robot.RobotVariables[pardec.DecPrefix + info.name];

                        strOut = "";
                        strPlaceholder = par.name + ".Choice"; // __BaseNr.Choice__
                        if (robotVar == null || robotVar.Choicetype == eDeclarationChoice.eGlobal)
                        {
                            strOut = "; ";
                        }
                        else
                        {
                            strOut = robotVar.KRLWritten ? "; " : "";
                            if (updateRv)
                                robotVar.KRLWritten = true;
                        }
                        ReplaceParameter(strPlaceholder, strOut, ref src, ref dat);

                        if (robotVar == null)
                            strData = Jobmap.Robot.RobotVariables.getDefaultFromType(pardec.DecType);
                        else
                            strData = Jobmap.Robot.RobotVariables[pardec.DecPrefix + info.name].Value;
                        strPlaceholder = par.name + ".Value"; //__BaseNr.Value__
                        ReplaceParameter(strPlaceholder, strData, ref src, ref dat);
                    }
                    else
                    {
                        // Plain parameters use the bare name, e.g. __Speed__: reals go through
                        // Strings.Output with 4, integers with 0, and other types through
                        // ToString. The integer branch requires a boxed int. The __Speed_A__
                        // placeholder receives ValueA.
                        strPlaceholder = par.name;
                        if (par.Type == eParType.eReal)
                            strOut = NordaVio.Applications.Helpers.Strings.Output(Convert.ToDouble(par.Value), 4);
                        else if (par.Type == eParType.eInteger)
                            strOut = NordaVio.Applications.Helpers.Strings.Output((int)par.Value, 0);
                        else
                            strOut = par.Value.ToString();
                        ReplaceParameter(strPlaceholder, strOut, ref src, ref dat);

                        strOut = par.ValueA;
                        strPlaceholder = par.name + "_A";
                        ReplaceParameter(strPlaceholder, strOut, ref src, ref dat);

                        // Alternate values
                        string Arg = Convert.ToString(par.Value, System.Globalization.CultureInfo.InvariantCulture);
                        if (par.DomainCol.Count > 0)
                        {
                            for (int i = 'B'; i < 'B' + par.DomainCol.Count; i++)
                            {
                                if (par.DomainCol.ContainsKey((char)i))
                                {
                                    Dictionary<string, string> domain = par.DomainCol[(char)i];
                                    if (domain.ContainsKey(Arg))
                                    {
                                        ReplaceParameter(par.name + "_" + ((char)i).ToString(), domain[Arg], ref src, ref dat);

                                    }
                                }
                            }
                        }

                    }


                    // make sure that only one not-symbolic (!=) symbol is there
                    if (par.Type == eParType.eExpression)
                    {
                        // For each expression parameter, every != anywhere in the SRC text, not
                        // only in this parameter's value, becomes <>; the DAT text is not touched.
                        src = src.Replace("!=", "<>");
                    }
                }

                // parameters that are not in the parameter list
                if (string.IsNullOrWhiteSpace(key))
                    ReplaceParameter("PAR.Key", "xxx", ref src, ref dat);
                else
                    ReplaceParameter("PAR.Key", key.Replace("_", "").Replace("#", ""), ref src, ref dat);

                // repeat as long as there are replacements
                loopCounter++;
            } while ((src.Contains("__") || dat.Contains("__")) & loopCounter < 10);


            outSrc = src;
            outDat = dat;
            return bOk;
        }
        /// <summary>
        /// This function updates each parameter from its Robot Variable (Global or Local declaration)
        /// </summary>
        public void UpdateDeclarationVariablesInCommand()
        {
            //When it is in EditingMode, gets out... no updates are needed for the variables
            if (EditingMode) return;
            // In all commands, the parameter is updated from its Robot Variable.
            foreach (CParameter par in m_Parameters)
                par.UpdateParameterFromRobotVariable();

        }
        /// <summary>
        /// This function updates the parameter variables with the new 
        /// point name that each command uses based on the default
        /// </summary>
        public void UpdateParameterVariablesInRobot()
        {
            // Only point and declaration parameters have robot-side variables; plain CParameter
            // items are skipped.
            foreach (var par in m_Parameters)
            {
                CDeclarationParameter parDec = par as CDeclarationParameter;
                if (parDec != null)
                {
                    parDec.UpdateParameterVariableInRobot();
                }
                CPointParameter parPoint = par as CPointParameter;
                if (parPoint != null)
                {
                    parPoint.UpdateParameterVariableInRobot();
                }
            }
        }
        public void UpdateParameterVariablesInStatement()
        {
            // Saves every parameter of any type into the statement; the XML loaders call this
            // after reading, and SetParameterValueByName does the same for a single parameter.
            foreach (CParameter par in m_Parameters)
                par.SaveParameterInStatement();
        }
        #endregion

        #region CommandIconExtension Members

        /// <summary>
        /// Counts point parameters only; the other CIE members use the same index, which numbers
        /// point parameters in collection order. Example: parameters Speed, P1, Vel, P2 give a
        /// count of 2, and index 1 means P2.
        /// </summary>
        public virtual int CIE_Count
        {
            get
            {
                int nCounter = 0;

                foreach (CParameter par in m_Parameters)
                {
                    if (par.Type == eParType.ePoint)
                        nCounter++;
                }
                return nCounter;
            }
        }

        public virtual bool CIE_getEnabled(int Index)
        {
            // Every entry is enabled, whatever the index.
            return true;
        }

        public virtual string CIE_getName(int Index)
        {
            // An out-of-range index gives ?; otherwise the result is the localized touch-up text,
            // a space and the localized label of the matching point parameter.
            int nCounter = 0;

            foreach (CParameter par in m_Parameters)
            {
                if (par.Type == eParType.ePoint)
                {
                    if (nCounter == Index)
                        return m_Jobmap.JobMaps.LanguageDatabase.GetStr("TT_COMMAND_TOUCHUP") + " " + m_Jobmap.JobMaps.LanguageDatabase.GetStr(par.Label);
                    nCounter++;
                }
            }
            return "?";
        }

        public virtual string CIE_getIcon(int Index)
        {
            // Point entries get the PATH_CIRCLE language entry; an index past the last point gets
            // a fixed fallback string.
            int nCounter = 0;

            foreach (CParameter par in m_Parameters)
            {
                if (par.Type == eParType.ePoint)
                {
                    if (nCounter == Index)
                        return m_Jobmap.JobMaps.LanguageDatabase.GetStr("PATH_CIRCLE");
                    nCounter++;
                }
            }
            return "M0 0 0 16 16 16 16 0z M1 1 1 15 15 15 15 1z";
        }

        public virtual void CIE_Clicked(int Index)
        {
            // An index past the last point parameter does nothing.
            int nCounter = 0;

            foreach (CParameter par in m_Parameters)
            {
                if (par.Type == eParType.ePoint)
                {
                    if (nCounter == Index)
                    {
                        TouchUp(par);
                        return;
                    }
                    nCounter++;
                }
            }
        }

        private void TouchUp(CParameter par)
        {
            // Only point parameters can be touched up. A motion target is created from the
            // controller and disposed when the block ends; if a point can be read from it, only
            // rslPoint is replaced, so the name is kept, and the change goes through
            // SetParameterValueByName so that outside EditingMode the robot variable and statement
            // are updated. A render is requested whether or not the read succeeded.
            if (par.Type != eParType.ePoint)
                return;

            using (IMotionTarget mt = Jobmap.Robot.Controller.CreateTarget())
            {
                rNamedRslPoint rslpoint = (rNamedRslPoint)par.Value;
                rRSLPoint newRsl;

                // Read Joints from robot
                if (cksHelpers.getRslPointFromMotionTarget(mt, out newRsl, Jobmap.Robot))
                {
                    rslpoint.rslPoint = newRsl;
                    SetParameterValueByName(par.name, rslpoint);
                }
            }

            m_Jobmap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// External Base and External Tool can only be combined together.
        /// </summary>
        protected void CheckExternalBaseTool(rRSLPoint rslpoint)
        {
            // Looks up the base and tool frames by the point's numbers. correct means both exist
            // and are external; incorrect means neither is external, a missing frame counting as
            // not external. The message appears only in the mixed case, e.g. an external base with
            // a non-external or missing tool, and a missing frame's name is shown as a space. The
            // point itself is not changed.
            VisualComponents.Create3D.IRobotFrame apBase = m_Jobmap.Robot.Bases.getBaseFrame(rslpoint.BaseNo);
            VisualComponents.Create3D.IRobotFrame apTool = m_Jobmap.Robot.Tools.getToolFrame(rslpoint.ToolNo);

            bool correct = (apBase != null && apBase.IpoMode == RobotFrameIpoMode.External &&
                apTool != null && apTool.IpoMode == RobotFrameIpoMode.External);
            bool incorrect = ((apBase == null || (apBase != null && apBase.IpoMode != RobotFrameIpoMode.External)) &&
                (apTool == null || (apTool != null && apTool.IpoMode != RobotFrameIpoMode.External)));
            if (!(correct | incorrect))
            {
                MessageBoxResult result = VcMessageBox.Show(m_Jobmap.JobMaps.LanguageDatabase.GetStr("MSG_EXTERNAL_TOOL_BASE_COMBINATION_NOT_ALLOWED") + " " + (apBase == null ? " " : apBase.Name) + " " + (apTool == null ? " " : apTool.Name), true);
            }
        }
        #endregion
    }
}
