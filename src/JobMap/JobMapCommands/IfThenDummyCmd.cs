/*
 * Shows the THEN branch of an If command as a tree node, whose children live in the then scope of
 * the shared If statement. IfWrapperCmd creates it with the statement and itself. The constructor
 * stores both before Initialize, so the Scope read during registration resolves. Unlike the else
 * branch, it generates no header code of its own. It accepts any child and refuses any parent
 * offered to it.
 */
using System.Xml;
using VisualComponents.Create3D;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.ViewModels;
using VisualComponents.UX.Shared;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Langs.Properties;
using VisualComponents.UX.Applications.Langs.Properties;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class IfThenDummyCmd : JobMapCommandBase
    {
        #region Consts
        public const string C_XMLKEY = "IfThenCmd";
        public const string C_BTNFILE = "applications_ifthen.btn";
        public const string C_IMGKEY = "imgThen";
        public const string C_NODKEY = "IFTHEN";
        public const string C_NODTXT = "THEN";

        #endregion

        private IfWrapperCmd m_ParentIF;
        private IIfStatement m_ParentIFStatement;

        public IfThenDummyCmd(JobMapViewModel jobMap, IIfStatement statement, IfWrapperCmd cmd)
        {
            // Stored before Initialize, which reads Scope and so needs m_ParentIFStatement.
            m_ParentIF = cmd;
            m_ParentIFStatement = statement;
            Initialize(jobMap);
        }

        #region Methodes

        #region IkbJobMapCommand implementation

        public override bool Initialize(JobMapViewModel jobmap)
        {
            if (m_initialized)
            {
                return true;
            }

            // init members
            base.Initialize(jobmap, C_XMLKEY, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE);

            NodTxt = C_NODTXT;
            
            // Registers the then scope of the parent statement with this command.
            RegisterStatementScope(Scope);
            return true;
        }

        public override IStatementScope Scope
        {
            get
            {
                // Read from the parent If statement on every access; this node has no statement of
                // its own.
                return m_ParentIFStatement.ThenScope;
            }
        }

        #region xml

        public override void xmlGet(XmlElement xmlSubElement)
        {
        }

        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            return base.xmlAdd(xmlFatherElement, oDoc);
        }

        public override void Edit()
        {
        }

        public override void Delete()
        {
        }

        #endregion
        #endregion

        #region Scope

        public override bool CanHaveChildren
        {
            get
            {
                return true;
            }
        }

        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            // All children possible?
            return true;
        }

        /// <summary>
        /// False keeps the branch fixed under its If wrapper.
        /// </summary>
        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return false;
        }

        #endregion
        #endregion
    }
}
