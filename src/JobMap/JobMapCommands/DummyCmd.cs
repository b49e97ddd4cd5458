/*
 * Defines a command node displayed with the text "..." that has no behavior of its own:
 * initialization succeeds without doing anything, reading and writing XML, editing and deleting do
 * nothing, and it accepts neither children nor parents.
 */
using System.Xml;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;


namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class DummyCmd : JobMapCommandBase
    {
        public const string ImgKeyConst = "imgDummy";
        public const string NodKeyConst = "DUMMY_";
        public const string NodTxtConst = "...";

        public DummyCmd(JobMapViewModel jobMap) : base(jobMap, "Dummy", NodKeyConst, ImgKeyConst, "", "")
        {
            NodTxt = NodTxtConst;
        }

        public override bool Initialize(JobMapViewModel jobmap)
        {
            return true;
        }

        public override void xmlGet(XmlElement xmlSubElement)
        {
        }

        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            // Returns null instead of a new child element, and leaves both the parent element and
            // the document untouched.
            return null;
        }

        public override void Edit()
        {
            return;
        }

        public override void Delete()
        {
            return;
        }

        public override bool CanHaveChildren => false;

        /// <summary>
        /// Together with CanHaveAsParent, this rejects every candidate, including null, so any
        /// parent or child check involving this node fails.
        /// </summary>
        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return false;
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return false;
        }
    }
}
