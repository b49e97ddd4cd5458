/*
 * Keeps a statement of an unrecognised type in the job map by carrying its raw data and type
 * string. The node label joins the keyword with the type, the tooltip shows the raw data, and an
 * inline SVG path serves as the icon. Data and type are saved to XML as child elements of an
 * UnknownCmd element and restored from it. After a save and reload, Data returns as its
 * reformatted XML text.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// This is a bridge between UX application and the runtime Unknown Statement object.
    /// </summary>
    class UnknownWrapperCmd : JobMapCommandBase
    {
        #region Consts
        public const string C_XMLKEY = "UnknownCmd";
        public const string C_BTNFILE = "applications_usnknown.btn";
        public const string C_IMGKEY = "imgUnknown";
        public const string C_NODKEY = "Unknown2";
        public const string C_KEYWORDJM = "UNKNOWN";
        public const string C_TOOLTIP = "TT_COMMAND_UNKNOWN";
        /// <summary>
        /// SVG path data assigned to m_ImageSvg in Initialize.
        /// </summary>
        private const string C_SVG = "M0,0 z M16,16z M0,0 m 12.5,4.46 q 0,1 -0.4,1.79 -0.4,0.78 -1,1.39 -0.5,0.58 -1.28,1.1 -0.75,0.51 -1.59,0.99 l 0,2.27 -1.83,0 0,-3.09 q 0.66,-0.38 1.43,-0.83 0.78,-0.45 1.28,-0.91 0.59,-0.54 0.89,-1.1 0.4,-0.58 0.4,-1.46 0,-1.16 -0.83,-1.72 -0.78,-0.58 -2.02,-0.58 -1.11,0 -2.11,0.35 -0.98,0.35 -1.56,0.71 l -0.1,0 0,-2.1 q 0.72,-0.273 1.82,-0.488 1.1,-0.226 2.09,-0.226 2.21,0 3.51,1.074 1.3,1.07 1.3,2.83 z m -4.1,11.64 -2.1,0 0,-2.1 2.1,0 0,2.1 z";
        #endregion

        public UnknownWrapperCmd(JobMapViewModel jobMap, IUnknownStatement unknownStatement) : base(unknownStatement)
        {
            Initialize(jobMap);
        }

        #region Methodes

        #region IkbJobMapCommand implementation

        /// <summary>
        /// No early return here: every call reruns the base setup and then marks the command
        /// initialized.
        /// </summary>
        public override bool Initialize(JobMapViewModel jm)
        {
            base.Initialize(jm, C_XMLKEY, C_NODKEY, C_IMGKEY, C_KEYWORDJM, C_BTNFILE);
            m_ImageSvg = C_SVG;
            m_initialized = true;
            return true;
        }
        #endregion

        /// <summary>
        /// Typed view of the wrapped statement; it is null when the statement is not an
        /// IUnknownStatement.
        /// </summary>
        IUnknownStatement unknownStatement
        {
            get
            {
                return this.Statement as IUnknownStatement;
            }
        }

        /// <summary>
        /// returns the  data of this unknown statement
        /// </summary>
        public String unknownData
        {
            get
            {
                return this.unknownStatement.Data;
            }
        }

        /// <summary>
        /// returns the type of this statement
        /// </summary>
        public String unknownType
        {
            get
            {
                return this.unknownStatement.TypeString;
            }
        }

        public override void xmlGet(XmlElement xmlSubElement)
        {
            // Child elements other than Data and TypeString are ignored.
            foreach (XmlElement xmlSubItem in xmlSubElement.ChildNodes)
            {
                switch (xmlSubItem.Name)
                {
                    case "Data":
                        // Data is parsed as a complete XML document and stored in its reformatted
                        // string form; inner XML that is not one well-formed document makes
                        // XDocument.Parse throw.
                        XDocument x = XDocument.Parse(xmlSubItem.InnerXml);
                        unknownStatement.Data = x.ToString();
                        break;
                    case "TypeString":
                        // The type string is stored as raw inner XML, without unescaping entities.
                        unknownStatement.TypeString = xmlSubItem.InnerXml;
                        break;
                }
            }
            // The label is refreshed after loading, so it shows the restored type.
            UpdateNodTxt();
        }

        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            XmlElement xmlElement = oDoc.CreateElement(C_XMLKEY);

            XmlElement xmlSubElement = oDoc.CreateElement("Data");
            // Assigning InnerXml parses the text, so Data must be well-formed XML markup; the type
            // string is written the same way.
            xmlSubElement.InnerXml = this.unknownStatement.Data;
            xmlElement.AppendChild(xmlSubElement);

            xmlSubElement = oDoc.CreateElement("TypeString");
            xmlSubElement.InnerXml = this.unknownStatement.TypeString;
            xmlElement.AppendChild(xmlSubElement);
            // The new element is appended to xmlFatherElement and also returned.
            xmlFatherElement.AppendChild(xmlElement);
            return xmlElement;
        }
        public override void UpdateNodTxt()
        {
            // A keyword "UNKNOWN" and a type "Foo" give "UNKNOWN / Foo".
            NodTxt = this.KeyWordJM + " / " + this.unknownType;
        }

        public override void Edit()
        {
        }

        /// <summary>
        /// The tooltip shows the raw statement data rather than a fixed text.
        /// </summary>
        public override string ToolTip
        {
            get
            {
                return this.unknownData;
            }
        }
        #endregion
    }
}
