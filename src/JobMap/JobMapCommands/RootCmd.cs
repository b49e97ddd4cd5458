/*
 * Builds the top node of a job map command tree. It accepts any child and only a null parent. When
 * saved it writes an empty element under the given parent, and when loaded it reads nothing back.
 */
using System.Xml;
using NordaVio.Applications.Interfaces;
using Create3D.I18l;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    class RootCmd : JobMapCommandBase
    {
        #region constants

        public const string C_IMGKEY = "imgJob";
        public const string C_NODKEY = "ROOT";
        public const string C_KEYWORDJM = "ROOT";
        public const string C_TOOLTIP = "TT_COMMAND_ROOT";

        private const string C_XMLKEY = "Job";

        #endregion

        #region constructors

        public RootCmd(JobMapViewModel jobmap)
            : base(jobmap, C_XMLKEY, C_NODKEY, C_IMGKEY, "ROOT", "")
        {
            // Runs after the base constructor has stored the XML, node and image keys passed to
            // it.
            UpdateNodTxt();
        }

        #endregion

        #region interface

        public override bool Initialize(JobMapViewModel jm)
        {
            return true;
        }

        public override bool CanHaveChildren
        {
            get
            {
                return true;
            }
        }

        public override void xmlGet(XmlElement xmlSubElement)
        {
            //nothing to do for this command!
        }

        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            // The element name is the XML key given to the base constructor, and no attributes are
            // added because the root stores no settings.
            XmlElement nodSub = oDoc.CreateElement(xmlElementKey);
            xmlFatherElement.AppendChild(nodSub);

            return nodSub;
        }

        protected override void Dispose( bool disposing )
        {
            // Each child is disposed before the list is cleared and before base.Dispose runs.
            foreach (IkbJobMapCommand jobMapCommandParent in m_Children) 
                jobMapCommandParent.Dispose();

            m_Children.Clear();
            base.Dispose(disposing);
        }

        #endregion

        public override void Edit()
        {
            //nothing to edit
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            // Only a null parent is accepted, which keeps this command at the top of the tree.
            return newParent == null;
        }

        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return true;
        }
    }
}
