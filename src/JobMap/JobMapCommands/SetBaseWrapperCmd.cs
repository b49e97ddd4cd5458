/*
 * Wraps a set-base statement as a job map command. It exposes the statement's base number, frame
 * components, interpolation mode and relative flag as properties, turns them into generated source
 * and data text, and saves or restores them as attributes of an XML Parameters element. Initialize
 * must run first: it reads the template file names from the button file and hooks property change
 * events, so any edit rebuilds the node text through UpdateNodTxt. SetTemplates picks one of two
 * template pairs from IsRelative and is called at the start of GenerateCodeHeader, ToolTip and
 * UpdateNodTxt. Apart from the template file names, every value lives in the statement's
 * properties.
 */
using NordaVio.Applications.Controls;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.Types;
using NordaVio.Applications.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class SetBaseWrapperCmd : ParCmd2Base
    {
        public const string C_XMLKEY = "SetBaseCmd";
        public const string C_BTNFILE = "applications_setBase.btn";
        public const string C_IMGKEY = "imgSetBase";
        public const string C_NODKEY = "SETBase";
        public const string C_NODTXT = "SET Base";
        public const string C_TOOLTIP = "TT_COMMAND_SETBASE";

        /// <summary>
        /// Template file names read from the button file in Initialize; SetTemplates puts pair 1
        /// into use for absolute statements and pair 3 for relative ones.
        /// </summary>
        private string m_TemplateSrc1FileName;
        private string m_TemplateDat1FileName;
        private string m_TemplateSrc2FileName;
        private string m_TemplateDat2FileName;
        private string m_TemplateSrc3FileName;
        private string m_TemplateDat3FileName;


        /// <summary>
        /// Initializes at once, so the command has its templates and node text as soon as it is
        /// built; the result of Initialize is not checked here.
        /// </summary>
        public SetBaseWrapperCmd(JobMapViewModel jobMap, ISetBaseStatement statement) : base(statement)
        {
            Initialize(jobMap);
        }

        /// <summary>
        /// Runs only once, and a repeat call returns true at once. If the base call leaves no job
        /// map, it returns false before reading templates or hooking any events.
        /// </summary>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }

            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            if (m_Jobmap == null)
            {
                return false;
            }

            // Reads the six template names from the Command section of the button file; a missing
            // key gives an empty string.
            var iniF = new IniFile(m_FullButtonFileName);
            m_TemplateSrc1FileName = iniF.ReadIniString("Command", "SrcFile", "");
            m_TemplateDat1FileName = iniF.ReadIniString("Command", "DatFile", "");
            m_TemplateSrc2FileName = iniF.ReadIniString("Command", "SrcFile2", "");
            m_TemplateDat2FileName = iniF.ReadIniString("Command", "DatFile2", "");
            m_TemplateSrc3FileName = iniF.ReadIniString("Command", "SrcFile3", "");
            m_TemplateDat3FileName = iniF.ReadIniString("Command", "DatFile3", "");
         
            IList<IProperty> collection = Statement.Properties;

            // Subscribes only to properties whose names are not in Parameters, so a change to any
            // other statement property rebuilds the node text through prop_PropertyChanged.
            foreach (var item in collection)
            {
                if (!Parameters.Contains(item.Name))
                {
                    item.PropertyChanged += prop_PropertyChanged;
                }
            }
            // Builds the node text now, so it shows the statement's current values before any
            // change event fires.
            UpdateNodTxt();

            return true;
        }

        /// <summary>
        /// Clamps the number into 1..MaxBases and then copies that base's frame into Position. For
        /// example, with MaxBases at 16, 20 becomes 16 and 0 becomes 1. The index is basenr - 1
        /// because base numbers start at 1 while the list index starts at 0.
        /// </summary>
        public void InitializeBaseNr(int basenr)
        {
            basenr = Math.Min(Jobmap.Robot.Bases.MaxBases, basenr);
            basenr = Math.Max(basenr, 1);
            BaseNr = basenr;

            Position = Jobmap.Robot.Bases[basenr - 1].RobotFrame.TransformationInReference.GetFrame();
        }

        /// <summary>
        /// If the statement is gone, the handler detaches itself from the sender and does nothing
        /// more. Otherwise every change to a hooked property regenerates NodTxt.
        /// </summary>
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Statement == null)
            {
                ((IProperty)sender).PropertyChanged -= new PropertyChangedEventHandler(prop_PropertyChanged);
                return;
            }
            UpdateNodTxt();
        }


        /// <summary>
        /// Detaches the handler from every statement property, covering the subscriptions made in
        /// Initialize, so the properties no longer hold a reference to this command or call back
        /// into it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && Statement != null)
            {
                IList<IProperty> collection = Statement.Properties;

                foreach (var item in collection)
                {
                    item.PropertyChanged -= prop_PropertyChanged;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stored in the statement's IsRelative property, and the unboxing cast needs that property
        /// to hold a bool. The flag selects the template pair and decides whether GenerateCode
        /// converts the position through the robot's bases.
        /// </summary>
        public bool IsRelative
        {
            get
            {
                return (bool)Statement.GetProperty("IsRelative").Value;
            }
            set
            {
                Statement.GetProperty("IsRelative").Value = value;
            }
        }

        /// <summary>
        /// Returns 0 when no base frame is assigned; otherwise the number comes from the frame's
        /// name. The setter stores whatever frame the robot's base list returns for the given
        /// number.
        /// </summary>
        public int BaseNr
        {
            get
            {
                IRobotFrame baseframe = (IRobotFrame)Statement.GetProperty("Base").Value;
                if (baseframe == null)
                    return 0;
                return RobotBasesViewModel.GetBaseDataNr(baseframe.Name);
            }
            set
            {
                Statement.GetProperty("Base").Value = m_Jobmap.Robot.Bases.getBaseFrame(value);
            }
        }

        /// <summary>
        /// Each component setter reads the whole frame, changes one value and writes the frame back
        /// through Position. If the statement has no matrix Position property, the write is
        /// silently dropped.
        /// </summary>
        public Double X
        {
            get { return Position.X; }
            set { rFrame tmp = Position; tmp.X = value; Position = tmp; }
        }
        public Double Y
        {
            get { return Position.Y; }
            set { rFrame tmp = Position; tmp.Y = value; Position = tmp; }
        }
        public Double Z
        {
            get { return Position.Z; }
            set { rFrame tmp = Position; tmp.Z = value; Position = tmp; }
        }
        public Double A
        {
            get { return Position.A; }
            set { rFrame tmp = Position; tmp.A = value; Position = tmp; }
        }
        public Double B
        {
            get { return Position.B; }
            set { rFrame tmp = Position; tmp.B = value; Position = tmp; }
        }
        public Double C
        {
            get { return Position.C; }
            set { rFrame tmp = Position; tmp.C = value; Position = tmp; }
        }


        /// <summary>
        /// Kept as a matrix in the statement's Position property and converted to and from rFrame
        /// on every access. If that property is absent or is not a matrix property, reads give the
        /// identity frame and writes are ignored.
        /// </summary>
        public rFrame Position
        {
            get
            {
                var postion = Statement.GetProperty("Position") as IProperty<Matrix>;
                if (postion == null)
                {
                    return Matrix.Identity.GetFrame();
                }
                else
                {
                    return postion.Value.GetFrame();
                }
            }
            set
            {
                var postion = Statement.GetProperty("Position") as IProperty<Matrix>;
                if (postion == null) return;
                postion.Value = value.GetMatrix();
            }
        }

        /// <summary>
        /// Kept on the statement itself rather than in a named property; the cast relies on the
        /// statement passed to the constructor being an ISetBaseStatement.
        /// </summary>
        public RobotFrameIpoMode IpoMode
        {
            get
            {
                return ((ISetBaseStatement)Statement).InterpolationMode;
            }
            set
            {
                ((ISetBaseStatement)Statement).InterpolationMode = value;
            }
        }

        /// <summary>
        /// Maps the mode to the text used in generated code and XML; any mode other than Base or
        /// TCP, including values outside the enum, becomes #NONE.
        /// </summary>
        public string IpoModeString
        {
            get
            {
                switch (IpoMode)
                {
                    case RobotFrameIpoMode.Base:
                        {
                            return "#BASE";
                        }
                    case RobotFrameIpoMode.None:
                        {
                            return "#NONE";
                        }
                    case RobotFrameIpoMode.TCP:
                        {
                            return "#TCP";
                        }
                    default:
                        {
                            return "#NONE";
                        }
                }
            }
            set
            {
                // Parsing is exact and case-sensitive. Only #BASE and #TCP are recognised, and
                // anything else, such as #base or an empty string, sets None, so each string the
                // getter produces reads back as the same mode.
                switch (value)
                {
                    case "#BASE":
                        {
                            IpoMode = RobotFrameIpoMode.Base;
                            break;
                        }
                    case "#TCP":
                        {
                            IpoMode = RobotFrameIpoMode.TCP;
                            break;
                        }
                    default:
                        {
                            IpoMode = RobotFrameIpoMode.None;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Chooses the template pair for the current IsRelative before the base reads the template
        /// file names.
        /// </summary>
        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            SetTemplates();
            return base.GenerateCodeHeader(out Src, out Dat, out templateFileName);
        }

        /// <summary>
        /// The base fills outSrc and outDat from the given templates, and this method then replaces
        /// each placeholder in both. The base's result is not used, and this method returns true.
        /// </summary>
        public override bool GenerateCode(out string outSrc, out string outDat, string TemplateSrc, string templateDat, bool updateRv = true)
        {
            string IPO_Mode = IpoModeString;
            string relativeY = "";
            // __Relative__ becomes the word Relative for relative statements and is removed
            // otherwise.
            if (IsRelative)
            {
                relativeY = "Relative";
            }

            base.GenerateCode(out outSrc, out outDat, TemplateSrc, templateDat, updateRv);

            rFrame p = Position;

            // For absolute statements, the emitted values come from GetBaseDataKRC applied to the
            // statement's matrix and node rather than from the stored Position. Relative
            // statements emit the stored Position unchanged, and saved XML always holds the stored
            // Position.
            if (!IsRelative)
            {
                var matrix = ((ISetBaseStatement)Statement).Position;
                var node = ((ISetBaseStatement)Statement).Node;
                p = m_Jobmap.Robot.Bases.GetBaseDataKRC(matrix, node).GetFrame();
            }

            // String.Replace swaps every occurrence. The base number is formatted with the
            // invariant culture, so locale settings can't change its digits.
            outSrc = outSrc.Replace("__X__", Strings.Double4(p.X));
            outSrc = outSrc.Replace("__Y__", Strings.Double4(p.Y));
            outSrc = outSrc.Replace("__Z__", Strings.Double4(p.Z));
            outSrc = outSrc.Replace("__A__", Strings.Double4(p.A));
            outSrc = outSrc.Replace("__B__", Strings.Double4(p.B));
            outSrc = outSrc.Replace("__C__", Strings.Double4(p.C));
            outSrc = outSrc.Replace("__BaseNr__", BaseNr.ToString(CultureInfo.InvariantCulture));
            outSrc = outSrc.Replace("__IpoMode__", IPO_Mode);
            outSrc = outSrc.Replace("__Relative__", relativeY);


            // The data text gets the same substitutions, so a placeholder stands for the same
            // value in both outputs.
            outDat = outDat.Replace("__X__", Strings.Double4(p.X));
            outDat = outDat.Replace("__Y__", Strings.Double4(p.Y));
            outDat = outDat.Replace("__Z__", Strings.Double4(p.Z));
            outDat = outDat.Replace("__A__", Strings.Double4(p.A));
            outDat = outDat.Replace("__B__", Strings.Double4(p.B));
            outDat = outDat.Replace("__C__", Strings.Double4(p.C));
            outDat = outDat.Replace("__BaseNr__", BaseNr.ToString(CultureInfo.InvariantCulture));
            outDat = outDat.Replace("__IpoMode__", IPO_Mode);
            outDat = outDat.Replace("__Relative__", relativeY);
            return true;
        }

        /// <summary>
        /// Writes pair 1 into TemplateSrcFileName and TemplateDatFileName for absolute statements
        /// and pair 3 for relative ones. Either name can be empty if the button file lacks the key.
        /// </summary>
        private void SetTemplates()
        {
            if (!IsRelative)
            {
                TemplateSrcFileName = m_TemplateSrc1FileName;
                TemplateDatFileName = m_TemplateDat1FileName;
            }
            else
            {
                TemplateSrcFileName = m_TemplateSrc3FileName;
                TemplateDatFileName = m_TemplateDat3FileName;
            }
        }
        /// <summary>
        /// Refreshes the template names first, so the base tooltip matches the current IsRelative.
        /// </summary>
        public override string ToolTip
        {
            get
            {
                SetTemplates();
                return base.ToolTip;
            }
        }

        /// <summary>
        /// Order matters: SetTemplates chooses the file names, LoadTemplatesHeader runs with them,
        /// and only then are TemplateSrc and TemplateDat read.
        /// </summary>
        public override void UpdateNodTxt()
        {
            SetTemplates();
            LoadTemplatesHeader();
            string outSrc, outDat;
            // Both template texts are placed into JMText at its __GENERATED_CODE_SRC__ and
            // __GENERATED_CODE_DAT__ markers, so the node text carries source and data in a single
            // string.
            string templateSrc = JMText.Replace("__GENERATED_CODE_SRC__", TemplateSrc);
            templateSrc = templateSrc.Replace("__GENERATED_CODE_DAT__", TemplateDat);

            // The data template is empty and updateRv is false, so only outSrc is used. Every § in
            // it becomes a line break before it is shown as NodTxt.
            GenerateCode(out outSrc, out outDat, templateSrc, "", false);
            outSrc = outSrc.Replace("§", Environment.NewLine);
            NodTxt = outSrc;

        }

        /// <summary>
        /// Sets the values as attributes on each child of the base element named Parameters,
        /// matched case-insensitively. XmlConvert keeps numbers and booleans independent of
        /// culture, and Number is written as 0 when no base frame is assigned.
        /// </summary>
        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            var par = base.xmlAdd(xmlFatherElement, oDoc);

            foreach (XmlNode dat in par.ChildNodes)
            {
                if (string.Equals(dat.Name, "Parameters", StringComparison.InvariantCultureIgnoreCase))
                {
                    var pars = dat as XmlElement;

                    pars.SetAttribute("Number", XmlConvert.ToString(BaseNr));
                    pars.SetAttribute("X", XmlConvert.ToString(X));
                    pars.SetAttribute("Y", XmlConvert.ToString(Y));
                    pars.SetAttribute("Z", XmlConvert.ToString(Z));
                    pars.SetAttribute("A", XmlConvert.ToString(A));
                    pars.SetAttribute("B", XmlConvert.ToString(B));
                    pars.SetAttribute("C", XmlConvert.ToString(C));
                    pars.SetAttribute("IPOMode", IpoModeString);
                    pars.SetAttribute("IsRelative", XmlConvert.ToString(IsRelative));
                }
            }
            return par;
        }

        /// <summary>
        /// Reads only the first child named Parameters and returns after it. Attribute names must
        /// match exactly, and any other attributes are ignored.
        /// </summary>
        public override void xmlGet(XmlElement xmlSubElement)
        {
            base.xmlGet(xmlSubElement);

            foreach (XmlNode dat in xmlSubElement.ChildNodes)
            {
                if (string.Equals(dat.Name, "Parameters", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (XmlAttribute pattr in dat.Attributes)
                    {
                        switch (pattr.Name)
                        {
                            case "Number":
                                // XmlConvert throws on a malformed number or boolean, and values
                                // applied before that attribute stay in place.
                                BaseNr = XmlConvert.ToInt32(pattr.Value);
                                break;
                            case "X":
                                // Each coordinate is written back into the statement's Position
                                // matrix one at a time through its component setter.
                                X = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "Y":
                                Y = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "Z":
                                Z = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "A":
                                A = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "B":
                                B = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "C":
                                C = XmlConvert.ToDouble(pattr.Value);
                                break;
                            case "IPOMode":
                                // The case-sensitive parse in IpoModeString applies here, so an
                                // unknown text loads as None.
                                IpoModeString = pattr.Value;
                                break;
                            case "IsRelative":
                                IsRelative = XmlConvert.ToBoolean(pattr.Value);
                                break;
                        }
                    }
                    return;
                }
            }
        }
    }
}
