/*
 * Shows the ELSE branch of an If command as its own tree node, whose children live in the else
 * scope of the shared If statement. IfWrapperCmd creates it with the parent statement and wrapper,
 * and both are stored before Initialize runs. That order matters because Initialize registers the
 * scope, which is read through them. Code for the branch header comes from the parent wrapper,
 * using a template whose file name the parent sets through HeaderTemplate. The node accepts any
 * child and refuses any parent offered to it.
 */
using System.Xml;
using NordaVio.Applications.CodeGenerator;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.Langs.Properties;
using VisualComponents.Create3D;
using VisualComponents.UX.Applications.Langs.Properties;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    public class IfElseDummyCmd : JobMapCommandBase
    {
        #region Consts
        public const string C_XMLKEY = "IfElseCmd";
        public const string C_BTNFILE = "applications_ifElse.btn";
        public const string C_IMGKEY = "imgIfElse";
        public const string C_NODKEY = "IFELSE";
        public const string C_NODTXT = "ELSE";

        #endregion

        /// <summary>
        /// Parent wrapper that generates the header code; when it is null, GenerateCodeHeader
        /// returns false.
        /// </summary>
        private IfWrapperCmd m_ParentIF;
        private IIfStatement m_ParentIFStatement;

        #region Members
        private string m_TemplateSrcFileName;
        #endregion

        public IfElseDummyCmd(JobMapViewModel jobMap, IIfStatement statement, IfWrapperCmd cmd)
        {
            // Both fields are set before Initialize, because the Scope getter called there reads
            // m_ParentIFStatement.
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
            base.Initialize(jobmap, C_XMLKEY,C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE);

            // The label is set to ELSE after the base setup.
            NodTxt = C_NODTXT;
            // Registers the else scope of the parent statement with this command.
            RegisterStatementScope(Scope);
            return true;
        }

        public override IStatementScope Scope
        {
            get
            {
                // This node has no statement of its own, so the scope is read from the parent If
                // statement on every access.
                return m_ParentIFStatement.ElseScope;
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
        /// Returning false keeps the branch fixed under its If wrapper; it cannot be dropped under
        /// any other command.
        /// </summary>
        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return false;
        }

        #endregion
        /// <summary>
        /// Template file name for the else header; IfWrapperCmd fills it from the SrcFile3 entry of
        /// the If button file.
        /// </summary>
        public string HeaderTemplate
        {
            get { return m_TemplateSrcFileName; }
            set { m_TemplateSrcFileName = value; }
        }

        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            // Both outputs start empty, and the template name is reported even when generation is
            // skipped.
            Src = string.Empty;
            Dat = string.Empty;
            templateFileName = m_TemplateSrcFileName;

            if (m_ParentIF == null)
            {
                return false;
            }

            string template = string.Empty;

            // A blank or null name leaves template empty instead of loading a file.
            if (!string.IsNullOrWhiteSpace(m_TemplateSrcFileName))
            {
                template = Templates.GetTemplate(m_Jobmap, m_TemplateSrcFileName);
            }
        
            // An empty else scope returns true with empty Src, so no header is produced. Otherwise
            // the parent wrapper generates the code with the else template: one statement in the
            // scope plus a SrcFile3 entry gives the parent's output for that template.
            return Scope.Statements.Count > 0 ? m_ParentIF.GenerateCode(out Src, out Dat, template, string.Empty, true) : true;
        }
        #endregion
    }
}
