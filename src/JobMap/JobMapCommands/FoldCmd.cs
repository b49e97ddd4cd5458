using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.Properties;
using NordaVio.Applications.JobMap.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap.JobMapCommands {
    public class FoldStatement : JMCScopeStatementViewModel {
        public FoldStatement() {
            m_JobMapCommand = new FoldCmd(this);
        }

        public FoldCmd FoldCommand {
            get { return m_JobMapCommand as FoldCmd; }
        }
    }

    /// <summary>
    /// Comando cartella
    /// </summary>
    public class FoldCmd : ParCmd2Base {
        /// <summary>
        /// Chiave parametri XML
        /// </summary>
        public const string C_XMLKEY = "FoldCmd";
        /// <summary>
        /// Nome icona
        /// </summary>
        public const string C_BTNFILE = "applications_fold.btn";
        /// <summary>
        /// Chiave immagine
        /// </summary>
        public const string C_IMGKEY = "imgFold";
        /// <summary>
        /// Chiave nodo
        /// </summary>
        public const string C_NODKEY = "FOLDER";
        /// <summary>
        /// Descrizione nodo
        /// </summary>
        public const string C_NODTXT = "FOLD";
        /// <summary>
        /// Tooltip
        /// </summary>
        public const string C_TOOLTIP = "TT_COMMAND_FOLDER";
        /// <summary>
        /// Chiave parametro Tipo cartella
        /// </summary>
        public const string PN_FoldType = "FoldType";
        /// <summary>
        /// Chiave parametro Nome
        /// </summary>
        public const string PN_FoldName = "FoldName";
        /// <summary>
        /// Tipo cartella
        /// </summary>
        public const string C_FOLDTYPE_NORMAL = "Normal";
        /// <summary>
        /// Tipo cartella commentata
        /// </summary>
        public const string C_FOLDTYPE_COMMENT = "Comment";
        private string m_TemplateSrc1FileName;
        private string m_TemplateDat1FileName;
        private string m_TemplateSrc2FileName;
        private string m_TemplateDat2FileName;
        private string m_TemplateSrc3FileName;
        private string m_TemplateDat3FileName;
        private string m_TemplateSrc4FileName;
        private string m_TemplateDat4FileName;

        public FoldCmd(CustomStatementBase statement) : base(statement) {
        }

        #region IJobMapCommand interface
        /// <summary>
        /// Legge i nomi dei file template dal file del pulsante
        /// </summary>
        public override void OnAddInitialize() {
            base.OnAddInitialize();
            if (m_Jobmap == null)
                return;

            IniFile file = new IniFile(m_FullButtonFileName);
            m_TemplateSrc1FileName = file.ReadIniString("Command", "SrcFile", "");
            m_TemplateDat1FileName = file.ReadIniString("Command", "DatFile", "");
            m_TemplateSrc2FileName = file.ReadIniString("Command", "SrcFile2", "");
            m_TemplateDat2FileName = file.ReadIniString("Command", "DatFile2", "");
            m_TemplateSrc3FileName = file.ReadIniString("Command", "SrcFile3", "");
            m_TemplateDat3FileName = file.ReadIniString("Command", "DatFile3", "");
            m_TemplateSrc4FileName = file.ReadIniString("Command", "SrcFile4", "");
            m_TemplateDat4FileName = file.ReadIniString("Command", "DatFile4", "");
        }

        /// <summary>
        /// Inizializza il comando, variante senza parametri
        /// </summary>
        /// <param name="jobmap"></param>
        /// <returns></returns>
        public override bool Initialize(JobMapViewModel jobmap) {
            if (m_initialized) {
                return true;
            }
            base.Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            return true;
        }
        /// <summary>
        /// Inizializza il comando, variante con nome e tipo della cartella
        /// </summary>
        /// <param name="jobmap"></param>
        /// <param name="foldName"></param>
        /// <param name="foldType"></param>
        /// <returns></returns>
        public bool Initialize(JobMapViewModel jobmap, string foldName, string foldType = "") {
            SetParameterValueByName(PN_FoldName, foldName);
            if (foldType == C_FOLDTYPE_COMMENT) {
                SetParameterValueByName(PN_FoldType, C_FOLDTYPE_COMMENT);
            }
            else {
                SetParameterValueByName(PN_FoldType, C_FOLDTYPE_NORMAL);
            }
            return true;
        }
        /// <summary>
        /// La cartella può avere figli?
        /// </summary>
        public override bool CanHaveChildren => true;
        /// <summary>
        /// La cartella può avere qualunque comando come figlio?
        /// </summary>
        /// <param name="newChild"></param>
        /// <returns></returns>
        public override bool CanHaveAsChild(IkbJobMapCommand newChild) {
            return newChild != null;
        }
        /// <summary>
        /// La cartella può avere qualunque comando come padre?
        /// </summary>
        /// <param name="newParent"></param>
        /// <returns></returns>
        public override bool CanHaveAsParent(IkbJobMapCommand newParent) {
            return newParent != null;
        }

        #endregion
        /// <summary>
        /// Nome cartella
        /// </summary>
        public string FoldName {
            get { return (string)GetParameterValueByName(PN_FoldName); }

            set { SetParameterValueByName(PN_FoldName, value); }
        }
        /// <summary>
        /// Tipo cartella
        /// </summary>
        public string FoldType {
            get { return (string)GetParameterValueByName(PN_FoldType); }

            set {
                if (value == C_FOLDTYPE_COMMENT) {
                    SetParameterValueByName(PN_FoldType, C_FOLDTYPE_COMMENT);
                }
                else {
                    SetParameterValueByName(PN_FoldType, C_FOLDTYPE_NORMAL);
                }
            }
        }
        /// <summary>
        /// Elenco tipi cartella
        /// </summary>
        public string[] FoldTypes {
            get {
                return new[] { C_FOLDTYPE_NORMAL, C_FOLDTYPE_COMMENT };
            }
        }
        /// <summary>
        /// Simulazione del comando
        /// </summary>
        /// <param name="executor"></param>
        public override void ProcessSimulationNode(IExecutor executor) {
            ((IStatementExecutor)executor).JumpToScope(Scope);
            ((IStatementExecutor)executor).Continue();
        }

        /// <summary>
        /// Simulazione del comando
        /// </summary>
        /// <param name="state"></param>
        /// <param name="info"></param>
        /// <param name="motiontarget"></param>
        /// <param name="PrintMessage"></param>
        public override void ProcessSimulationNode(out string PrintMessage, ref IMotionTarget motiontarget, ref eSimulationState state, ref eSimulationInfo info) {
            state = eSimulationState.eSIMSTATE_END;
            PrintMessage = m_nodText;
        }

        /// <summary>
        /// Legge i parametri della cartella dal nodo XML
        /// </summary>
        /// <param name="xmlSubElement"></param>
        public override void xmlGet(System.Xml.XmlElement xmlSubElement) {
            base.xmlGet(xmlSubElement);
            foreach (XmlNode node in xmlSubElement.ChildNodes) {
                if (string.Equals(node.Name, "Parameters", StringComparison.InvariantCultureIgnoreCase)) {
                    if (node.Attributes.Count <= 0)
                        return;

                    FoldName = node.Attributes[PN_FoldName].Value;
                    FoldType = node.Attributes[PN_FoldType].Value;
                    break;
                }
            }
        }
        /// <summary>
        /// Gestione codice sorgente e dat
        /// </summary>
        /// <param name="Src"></param>
        /// <param name="Dat"></param>
        /// <param name="templateFileName"></param>
        /// <returns></returns>
        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName) {
            if (FoldType == C_FOLDTYPE_NORMAL) {
                TemplateSrcFileName = m_TemplateSrc1FileName;
                TemplateDatFileName = m_TemplateDat1FileName;
            } else {
                TemplateSrcFileName = m_TemplateSrc3FileName;
                TemplateDatFileName = m_TemplateDat3FileName;
            }
            return base.GenerateCodeHeader(out Src, out Dat, out templateFileName);
        }

        public override bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName) {
            if (FoldType == C_FOLDTYPE_NORMAL) {
                Template2SrcFileName = m_TemplateSrc2FileName;
                Template2DatFileName = m_TemplateDat2FileName;
            } else {
                Template2SrcFileName = m_TemplateSrc4FileName;
                Template2DatFileName = m_TemplateDat4FileName;
            }
            return base.GenerateCodeFooter(out Src, out Dat, out templateFileName);
        }
        #region Edit

        public override void Edit() {
            base.Edit();
        }
        #endregion
    }
}
