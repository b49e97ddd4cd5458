using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMaps;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Unknown statement; This statement does not exist in KRC02 language
    /// </summary>
    /// <remarks>4.1.254 added</remarks>
    /// <remarks>4.2.0.1 revised</remarks>
    public class UnknownJMCStatement : NordaVio.Applications.JobMap.ViewModels.JMCStatementViewModel
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <remarks>4.1.254 Added</remarks>
        public UnknownJMCStatement()
        {
            m_JobMapCommand = new UnknownCmd(this);
        }


        /// <summary>
        /// Deliver Statement cast to the Command
        /// </summary>
        /// <remarks>4.1.254 Added</remarks>
        public UnknownCmd UnknownCmd
        {
            get
            {
                return this.m_JobMapCommand as UnknownCmd;
            }
        }
    }

    /// <summary>
    /// Unknown command
    /// </summary>
    /// <remarks>4.1.254 Added</remarks>
    /// <remarks>4.2.0.1 revised</remarks>
    public class UnknownCmd : JobMapCommandBase
    {
        public const string C_IMGKEY = "imgUnknown";
        public const string C_NODKEY = "UNKNWN";
        public const string C_KEYWORDJM = "UNKNOWN";
        public const string C_TOOLTIP = "TT_COMMAND_UNKNOWN";

        private const string C_SVG = "M0,0 z M16,16z M0,0 m 12.5,4.46 q 0,1 -0.4,1.79 -0.4,0.78 -1,1.39 -0.5,0.58 -1.28,1.1 -0.75,0.51 -1.59,0.99 l 0,2.27 -1.83,0 0,-3.09 q 0.66,-0.38 1.43,-0.83 0.78,-0.45 1.28,-0.91 0.59,-0.54 0.89,-1.1 0.4,-0.58 0.4,-1.46 0,-1.16 -0.83,-1.72 -0.78,-0.58 -2.02,-0.58 -1.11,0 -2.11,0.35 -0.98,0.35 -1.56,0.71 l -0.1,0 0,-2.1 q 0.72,-0.273 1.82,-0.488 1.1,-0.226 2.09,-0.226 2.21,0 3.51,1.074 1.3,1.07 1.3,2.83 z m -4.1,11.64 -2.1,0 0,-2.1 2.1,0 0,2.1 z";

        private string m_XmlText; // content of the statement



        /// <summary>
        /// Constructor required for the generic loader
        /// </summary>
        /// <remarks>4.1.254 Added</remarks>
        public UnknownCmd(CustomStatementBase statement) : base(statement) { }

        /// <summary>
        /// Normal (parameterised) contructor
        /// </summary>
        /// <remarks>4.1.254 Added</remarks>

        public UnknownCmd(JobMapViewModel jobMap)
            : base(jobMap, "xxx",  C_NODKEY, C_IMGKEY, "", "")
        {
            this.UpdateNodTxt();
        }

        /// <summary>
        /// Initializes the specified command
        /// </summary>
        /// <param name="jobmap">The JobMapViewmodel.</param>
        /// <returns>true if succeeded</returns>
        /// <remarks>4.2.0.1 revised</remarks>
        public override bool Initialize(JobMapViewModel jobmap)
        {
            base.Initialize(jobmap, "", C_NODKEY, C_IMGKEY, C_KEYWORDJM, "");

            m_ImageSvg = C_SVG;

            return true;
        }

        /// <summary>
        /// Accessor to XmlText
        /// </summary>
        /// <remarks>4.2.0.1 new </remarks>
        public string XmlText
        {
            get { return m_XmlText; }
            set { m_XmlText = value; }
        }

        /// <summary>
        /// Gets information from XML node
        /// </summary>
        public override void xmlGet(System.Xml.XmlElement xmlSubElement)
        {
            xmlElementKey = xmlSubElement.Name;
            this.XmlText = xmlSubElement.OuterXml; // here we store the whole command
            this.UpdateNodTxt();
        }


        /// <summary>
        /// add Xml node from parameters
        /// </summary>
        /// <param name="xmlFatherElement"> XML element of the father, i.e. the program</param>
        /// <param name="oDoc">XML Document
        /// </param>
        /// <returns>The new child XML node</returns>
        public override System.Xml.XmlElement xmlAdd(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument oDoc)
        {
            // create an XML document
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(this.XmlText);

            // extract the element and import
            System.Xml.XmlNode element = doc.FirstChild;
            System.Xml.XmlNode n = oDoc.ImportNode(element, true);

            // Append it
            xmlFatherElement.AppendChild(n);

            return (System.Xml.XmlElement)n;
        }

        /// <summary>
        /// Edit in KUKA.SIM, in our XML format
        /// </summary>
        public override void Edit()
        { }

       /// <summary>
       /// Update node text
       /// </summary>
        /// <remarks>4.1.254 added</remarks>
        public override void UpdateNodTxt()
        {
            this.NodTxt = this.KeyWordJM + "/" + this.xmlElementKey;
        }


        /// <summary>
        /// Deliver the tooltip of this command: the stored XML text
        /// </summary>
        /// <value>The tool tip.</value>
        /// <remarks>Added 4.2.0.1</remarks>
        public override string ToolTip
        {
            get
            {
                return this.XmlText;
            }

        }
    }
}
