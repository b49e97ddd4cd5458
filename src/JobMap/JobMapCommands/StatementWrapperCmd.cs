/*
 * Wraps an arbitrary IStatement so it can appear in the job map as a generic command node, and
 * round-trips that statement's properties through XML. xmlAdd writes an element named after the
 * statement's runtime type, holding a Properties child with one Property element (Name, Value) per
 * statement property. xmlGet reads the same layout back, assigning values by property name, and
 * then refreshes the node label. UpdateNodTxt chooses the label from the wrapped statement, or
 * from the stored XML key when there is no statement.
 */
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;
using System.Xml;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    internal class StatementWrapperCmd : JobMapCommandBase
    {
        #region Member
        public const string C_XMLKEY = "GenericStatement";
        public const string C_IMGKEY = "imgUnknown";
        public const string C_NODKEY = "UNKNWN";
        public const string C_KEYWORDJM = "UNKNOWN";
        public const string C_TOOLTIP = "TT_COMMAND_UNKNOWN";
        #endregion

        #region ctor.
        /// <summary>
        /// Constructor of the command.
        /// </summary>
        public StatementWrapperCmd(JobMapViewModel jobMap, IStatement statement) : 
            base (statement)
        {
            // Initialization is done here in the constructor, so the public Initialize override
            // below has nothing left to do and just reports success.
            base.Initialize(jobMap, "xxx", C_NODKEY, C_IMGKEY, C_KEYWORDJM, "");
            // set text for the label on the flowchart node
            UpdateNodTxt();
        }
        /// <summary>
        /// Initialize help object: nothing to do
        /// </summary>
        /// <returns></returns>
        public override bool Initialize(JobMapViewModel jm)
        {
            return true;
        }
        /// <summary>
        /// Disposes all resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion

        #region Interfaces

        /// <summary>
        /// get the encapsulated command
        /// </summary>
        public override object EncapsulatedObject
        {
            get
            {
                return Statement;
            }
        }
        #endregion

        #region Xml Serialization
        /// <summary>
        /// Reads the properties of the wrapped statement from an xml element
        /// </summary>
        public override void xmlGet(XmlElement xmlSubElement)
        {
            // The element name is recorded before the null check, so UpdateNodTxt can still show
            // KeyWordJM + "/" + that name when no statement is wrapped.
            xmlElementKey = xmlSubElement.Name;

            if (Statement == null)
                return;

            // Only children named "Properties" are read; their children match the Property
            // elements written by xmlAdd.
            foreach (XmlElement e in xmlSubElement.ChildNodes)
            {
                if (e.Name == "Properties")
                {
                    foreach (XmlElement p in e.ChildNodes)
                        xmlGetProperty(p);
                }
            }
            UpdateNodTxt();
        }
        private void xmlGetProperty(XmlElement element)
        {
            string name = element.GetAttribute("Name");
            // Property elements without a non-blank Name are skipped, since there is nothing to
            // match them against.
            if (string.IsNullOrWhiteSpace(name))
                return;

            string stringvalue = element.GetAttribute("Value");
            try
            {
                IProperty property = Statement.GetProperty(name);

                // Names the statement does not have are ignored, so extra saved properties do not
                // stop loading.
                if (property == null)
                    return;
                // The raw attribute string is assigned; no conversion to the property's type
                // happens in this method.
                property.Value = stringvalue;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Add a xml node for the command to a parent xml element: FatherElement
        /// </summary>
        /// <returns>added xml element</returns>
        public override System.Xml.XmlElement xmlAdd(System.Xml.XmlElement xmlFatherElement, System.Xml.XmlDocument oDoc)
        {
            // For example, a statement whose type is A.B.Statement is written as an element named
            // A.B.Statement; without a statement, the current xmlElementKey is reused.
            if (Statement != null)
                this.xmlElementKey = Statement.GetType().FullName;

            var xmlStatement = oDoc.CreateElement(xmlElementKey);
            xmlFatherElement.AppendChild(xmlStatement);
            // With no statement, an empty element is still appended, so the element name survives
            // the next load.
            if (Statement == null)
                return xmlStatement;

            XmlElement xmlProperties = oDoc.CreateElement("Properties");
            xmlStatement.AppendChild(xmlProperties);
            var properties = Statement.Properties;
            foreach (IProperty prop in properties)
            {
                XmlElement xmlProperty = oDoc.CreateElement("Property");
                xmlProperty.SetAttribute("Name", prop.Name);
                // Null values are written as empty strings, so after reloading they come back as
                // empty strings rather than null.
                if (prop.Value != null)
                    xmlProperty.SetAttribute("Value", prop.Value.ToString());
                else
                    xmlProperty.SetAttribute("Value", string.Empty);
                xmlProperties.AppendChild(xmlProperty);
            }
            return xmlStatement;
        }
        #endregion


        #region Commands
        /// <summary>
        /// A wrapped statement has nothing to edit
        /// </summary>
        public override void Edit()
        {
        }
        #endregion

        #region Helper
        public override void UpdateNodTxt()
        {
            if (Statement == null)
            {
                this.NodTxt = KeyWordJM + "/" + xmlElementKey;
                return;
            }
            // Print statements are labelled with their message; any other statement shows
            // ToString(), followed by a space and its Name when that name is not blank.
            if (Statement is IPrintStatement)
            {
                IPrintStatement statement = Statement as IPrintStatement;
                this.NodTxt = statement.Message;
                return;
            }
            if (string.IsNullOrWhiteSpace(Statement.Name))
                this.NodTxt = Statement.ToString();
            else
                this.NodTxt = Statement.ToString() + " " + Statement.Name;
        }
        #endregion
    }

}
