using NordaVio.Applications.Controls;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
namespace NordaVio.Applications.ViewModels
{
    #region Klasse RobotVariable

    /// <summary>
    ///   Globale Variable für den Roboter
    /// </summary>
    public class RobotVariable : Caliburn.Micro.PropertyChangedBase
    {
        #region private Attribute

        /// <summary>
        ///   Referenz auf die Roboter-Variablen
        /// </summary>
        private RobotVariables m_RobotVariables;

        /// <summary>
        ///   Collection für die einzelnen Werte
        /// </summary>
        private Dictionary<string, string> m_ValueCollection;

        /// <summary>
        ///   Name der Variable
        /// </summary>
        private string m_Name;

        /// <summary>
        ///   Prefix des Variablennamens
        /// </summary>
        private string m_Prefix;

        /// <summary>
        ///   Typ der Variable
        /// </summary>
        private string m_VarType;

        /// <summary>
        ///   Art der Deklaration
        /// </summary>
        private JobMapCommands.eDeclarationChoice m_ChoiceType;

        /// <summary>
        /// Gibt an, ob die Variable in die KRL-Programme geschrieben wird.
        /// </summary>
        private bool m_KRLWritten;

        /// <summary>
        /// Gibt an, von wie vielen Commands die Variable noch verwendet wird.
        /// 0: Wird nicht mehr verwendet
        /// >0: Wird noch verwendet
        /// </summary>
        private int m_ReferenceCount;

        #endregion private Attribute

        #region public Methoden

        /// <summary>
        /// Konstruktor
        /// </summary>
        public RobotVariable()
        {
            m_ValueCollection = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initialisiert die Variable
        /// </summary>
        /// <param name="name">Name der Variablen</param>
        /// <param name="prefix">Prefix des Variablennamens</param>
        /// <param name="varType">Typ der Variablen</param>
        /// <param name="choicetype">Gibt an, ob in der Datatlist global deklariert wird.</param>
        /// <param name="newvalue">Wert der Variablen</param>
        /// <param name="Parent">Übergeordnete Variablenliste</param>
        public bool Initialize(string name, string prefix, string varType, JobMapCommands.eDeclarationChoice choicetype, string newvalue, RobotVariables Parent)
        {
            m_Name = name.ToUpper(CultureInfo.InvariantCulture);
            m_Prefix = prefix.ToUpper(CultureInfo.InvariantCulture);
            m_VarType = varType.ToUpper(CultureInfo.InvariantCulture);
            m_ChoiceType = choicetype;
            m_KRLWritten = choicetype == JobMapCommands.eDeclarationChoice.eGlobal;
            m_ReferenceCount = 0;
            m_RobotVariables = Parent;
            Value = Parent.getDefaultFromType(m_VarType);
            Value = newvalue;

            // Punkt muss im Roboter angelegt werden.
            CreatePointInRobot();

            return true;
        }

        private void CreatePointInRobot()
        {
            if (m_VarType == "E6POS")
            {
            }

            if (m_VarType == "FDAT")
            {
            }
        }

        #endregion public Methoden

        #region Zugriffsmethoden

        public string Name
        {
            get { return m_Name; }
        }

        public string Prefix
        {
            get { return m_Prefix; }
        }

        public string VarType
        {
            get { return m_VarType; }
        }

        public string Fullname
        {
            get { return m_Prefix + m_Name; }
        }

        public JobMapCommands.eDeclarationChoice Choicetype
        {
            get { return m_ChoiceType; }
            set
            {
                m_ChoiceType = value;
                NotifyOfPropertyChange("Choicetype");
            }
        }

        public bool KRLWritten
        {
            get { return m_KRLWritten; }
            set { m_KRLWritten = value; }
        }

        public int ReferenceCount
        {
            get { return m_ReferenceCount; }
            set
            {
                m_ReferenceCount = value;
                NotifyOfPropertyChange("ReferenceCount");
            }
        }

        public string Value
        {
            get
            {
                bool first;
                string value = "";
                first = true;
                string[] order = m_RobotVariables.getOrderFromType(m_VarType);
                foreach (string name in order)
                {
                    string nameval = GetValueByName(name);
                    if (!string.IsNullOrWhiteSpace(nameval))
                    {
                        if (first)
                        {
                            value = name + " " + nameval;
                            first = false;
                        }
                        else
                        {
                            value += "," + name + " " + nameval;
                        }
                    }
                }
                return value;
            }
            set
            {
                if (AddToValueCollection(value))
                {
                    NotifyOfPropertyChange("Value");
                }
            }
        }

        private bool AddToValueCollection(string values)
        {
            string[] splitValues = values.Split(',');
            char[] splitChar = { ' ' };
            bool somethingChanged = false;
            foreach (string s in splitValues)
            {
                string ss = s.Trim();
                string[] ssplit = ss.Split(splitChar, 2);
                if (ssplit.Length == 2)
                {
                    somethingChanged = SetValueByName(ssplit[0], ssplit[1]) | somethingChanged;
                }
            }
            return somethingChanged;
        }

        /// <summary>
        ///   Gibt den Wert der Variable zurück. Ist der gesuchte Wert nicht in der Collection,
        ///   wird eine Leerstring zurückgegeben.
        /// </summary>
        public string GetValueByName(string name)
        {
            try
            {
                return m_ValueCollection[name];
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        ///   Gibt den Wert der Variable zurück. Ist der gesuchte Wert nicht in der Collection,
        ///   wird 0 zurückgegeben.
        /// </summary>
        public double GetValueDoubleByName(string name)
        {
            try
            {
                return double.Parse(m_ValueCollection[name], CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        ///   Gibt den Wert der Variable zurück. Ist der gesuchte Wert nicht in der Collection,
        ///   wird 0 zurückgegeben.
        /// </summary>
        public int GetValueIntByName(string name)
        {
            try
            {
                return int.Parse(m_ValueCollection[name], CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        ///   Setzt den Wert für die angegebene Variable. Wird der angegebene Name nicht gefunden,
        ///   wird die Var neu aufgenommen.
        /// </summary>
        public bool SetValueByName(string name, string value)
        {
            try
            {
                if (m_ValueCollection.ContainsKey(name))
                {
                    if (string.Equals(value, m_ValueCollection[name]))
                    {
                        return false;       // Wert ist unverändert -> keine Änderung
                    }

                    m_ValueCollection.Remove(name);
                }

                m_ValueCollection.Add(name, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void incrementReferenceCount()
        {
            ReferenceCount++;
        }

        public void decrementReferenceCount()
        {
            ReferenceCount--;
        }
        #endregion Zugriffsmethoden

        #region XML

        /// <summary>
        ///   Holt die Variable aus der xml-Datei
        /// </summary>
        /// <param name="xmlElement">XML-Element</param>
        public void xmlGet(XmlElement xmlElement, RobotVariables Parent)
        {
            foreach (XmlAttribute xmlAttribute in xmlElement.Attributes)
            {
                switch (xmlAttribute.Name)
                {
                    case "Name":
                        {
                            m_Name = xmlAttribute.Value;
                            break;
                        }
                    case "Prefix":
                        {
                            m_Prefix = xmlAttribute.Value;
                            break;
                        }
                    case "VarType":
                        {
                            m_VarType = xmlAttribute.Value;
                            break;
                        }
                    case "ChoiceType":
                        {
                            m_ChoiceType = (JobMapCommands.eDeclarationChoice)int.Parse(xmlAttribute.Value, CultureInfo.InvariantCulture);
                            break;
                        }
                    case "Value":
                        {
                            Value = xmlAttribute.Value;
                            break;
                        }
                }
            }
            m_RobotVariables = Parent;
            m_KRLWritten = m_ChoiceType == JobMapCommands.eDeclarationChoice.eGlobal;
            m_ReferenceCount = 0;
        }

        /// <summary>
        /// Speichert die Variable in die xml-Datei
        /// </summary>
        /// <param name="xmlFatherElement">Übergeordnetes Element</param>
        /// <param name="oDoc">XML-Dokument</param>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            XmlElement xmlElement = oDoc.CreateElement("Variable");
            xmlElement.SetAttribute("Name", m_Name);
            xmlElement.SetAttribute("Prefix", m_Prefix);
            xmlElement.SetAttribute("VarType", m_VarType);
            xmlElement.SetAttribute("ChoiceType", m_ChoiceType.GetHashCode().ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("ReferenceCount", m_ReferenceCount.ToString(CultureInfo.InvariantCulture));
            xmlElement.SetAttribute("Value", Value);

            xmlFatherElement.AppendChild(xmlElement);
        }
        #endregion XML
    }

    #endregion Klasse RobotVariable

    #region Klasse RobotVariables

    /// <summary>
    ///   Liste der Variablen
    /// </summary>
    public class RobotVariables : Caliburn.Micro.PropertyChangedBase
    {
        /// <summary>
        ///   Referenz auf das übergeordnete Robot-Objekt
        /// </summary>
        private CmoRobotViewModel m_RobotVM;

        /// <summary>
        ///   Liste der Variablen
        /// </summary>
        private ObservableKeyedCollection<string, RobotVariable> m_Variables;

        /// <summary>
        ///   Liste der bekannten Variablentypen
        /// </summary>
        private ObservableKeyedCollection<string, rKnownTypeInfo> m_KnownTypes;

        /// <summary>
        ///   Konstruktor
        /// </summary>
        public RobotVariables(CmoRobotViewModel robotVM)
        {
            m_RobotVM = robotVM;
            m_Variables = new ObservableKeyedCollection<string, RobotVariable>((rv) => rv.Fullname);
            initKnownTypes();
        }

        /// <summary>
        ///   Liefert das übergeordnete Robot-Objekt.
        /// </summary>
        public CmoRobotViewModel Robot => m_RobotVM;

        private void initKnownTypes()
        {
            rKnownTypeInfo knownTypeInfo = new rKnownTypeInfo();
            m_KnownTypes = new ObservableKeyedCollection<string, rKnownTypeInfo>((rv) => rv.varType);

            List<string> fileNames = Directory.GetFiles(ButtonFile.ButtonsDirUser).ToList();
            fileNames.AddRange(Directory.GetFiles(m_RobotVM.JobMaps.SettingsGeneral.ButtonsDir));
            foreach (string fileName in fileNames)
            {
                IniFile file = new IniFile(fileName);
                int i = 1;
                string type = string.Empty;
                do
                {
                    string section = "RobotVariable" + i.ToString(CultureInfo.InvariantCulture).Trim();
                    type = file.ReadIniString(section, "Type", string.Empty).ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(type))
                    {
                        knownTypeInfo.varType = type;
                        knownTypeInfo.prefix = file.ReadIniString(section, "Prefix", string.Empty).ToUpperInvariant();
                        knownTypeInfo.Order = file.ReadIniString(section, "Order", string.Empty).Split(',');
                        knownTypeInfo.defaultValue = file.ReadIniString(section, "Default", string.Empty);
                        if (!m_KnownTypes.Contains(type))
                        {
                            m_KnownTypes.Add(knownTypeInfo);
                        }
                        i++;
                    }
                }
                while (!string.IsNullOrWhiteSpace(type));
            }
        }

        /// <summary>
        ///   Liefert die Collection der Variablen zurück
        /// </summary>
        public ObservableKeyedCollection<string, RobotVariable> Variables => m_Variables;

        /// <summary>
        ///   Liefert die Variable für den angegeben Namen
        /// </summary>
        public RobotVariable this[string fullname]
        {
            get
            {
                try
                {
                    string fn = fullname.ToUpperInvariant();
                    if (m_Variables.Contains(fn))
                    {
                        return m_Variables[fullname.ToUpperInvariant()];
                    }

                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        ///   Liefert die Anzahl der Variablen
        /// </summary>
        public int count => m_Variables.Count;

        /// <summary>
        ///   Liefert die Collection der bekannten Variablentypen
        /// </summary>
        public ObservableKeyedCollection<string, rKnownTypeInfo> KnownTypes => m_KnownTypes;

        /// <summary>
        ///   Prüft, ob die Variable in der Collection der Variablen ist.
        /// </summary>
        public bool IsinCollection(string Fullname)
        {
            try
            {
                return m_Variables.Contains(Fullname.ToUpperInvariant());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///   Löscht alle Variablen aus der Liste.
        /// </summary>
        public void Clear()
        {
            m_Variables.Clear();
        }

        /// <summary>
        ///   Fügt eine neue Variable zur Liste hinzu. Wird die Variable mit gleichem Typ gefunden,
        ///   wird gefragt, ob die Werte überschrieben werden sollen. Wurde die Frage für alle
        ///   beantwortet, wird diese Antwort verwendet. Bei abweichendem Typ wird ein Fehler gemeldet.
        /// </summary>
        public RobotVariable AddVariable(string name, string prefix, string varType, JobMapCommands.eDeclarationChoice choicetype, string value, int overwrite = 0)
        {
            string fullName = (prefix + name).ToUpperInvariant();
            RobotVariable variable = this[fullName];
            if (variable == null)
            {
                variable = new RobotVariable();
                variable.Initialize(name, prefix, varType, choicetype, value, this);
                m_Variables.Add(variable);
            }
            else
            {
                if (!string.Equals(variable.VarType, varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    m_RobotVM.JobMaps.Msg.PrintErrMsg("ERR_VAR_ALLREADY_EXISTS_DIFFERENT_TYPE", fullName + ": " + variable.VarType + " <> " + varType);
                    variable = null;
                }
                else
                {
                    if (!answeredAll)
                    {
                        dlgDialog msgBox = new dlgDialog(m_RobotVM.JobMaps.LanguageDatabase, m_RobotVM.JobMaps.Help);
                        msgBox.ShowAll = true;
                        msgBox.Message1 = "MSG_UPDATE_VAR";
                        msgBox.Message2 = m_RobotVM.JobMaps.LanguageDatabase.GetStr("MSG_VAR_CURRENT_DATA") + " : " + variable.Value;
                        msgBox.Message3 = m_RobotVM.JobMaps.LanguageDatabase.GetStr("MSG_VAR_NEW_DATA") + " : " + value;
                        msgBox.Buttons = dlgDialog.dialogButtonsType.YesNo;
                        msgBox.DialogIcon = dlgDialog.dialogIconType.Exclamation;
                        msgBox.HelpID = 0;
                        msgBox.ShowDialog();
                        if (msgBox.Result == dlgDialog.dialogResult.Yes || msgBox.Result == dlgDialog.dialogResult.YesAll)
                        {
                            variable.Value = value;
                        }
                        
                        if (msgBox.AnsweredAll)
                        {
                            answeredAll = true;
                            resultAll = msgBox.Result;
                        }
                    }
                    else
                    {
                        if (resultAll == dlgDialog.dialogResult.Yes || resultAll == dlgDialog.dialogResult.YesAll)
                        {
                            variable.Value = value;
                        }
                    }
                }
            }
            NotifyOfPropertyChange("");
            return variable;
        }

        private bool answeredAll;
        private dlgDialog.dialogResult resultAll;

        /// <summary>
        ///   Löscht die Variable mit dem angegebenen Namen aus der Liste.
        /// </summary>
        public void Remove(string Fullname)
        {
            try
            {
                m_Variables.Remove(Fullname);
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Lädt die Variablen aus einer KRL-Datei
        /// </summary>
        public void loadVariablesFromFile(string filename) { 
            {
                if (!File.Exists(filename))
                {
                    m_RobotVM.JobMaps.Msg.PrintErrMsg("ERR_FILE_NOT_FOUND", filename);
                    return;
                }
                string matchString = @"^[ \t]*DECL[ \t]*(?:GLOBAL)?[ \t]*(\w*)[ \t]*(\w*)[ \t]*={(.*)}";
                Regex varMatch = new Regex(matchString, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                // create reader & open file
                answeredAll = false;
                resultAll = dlgDialog.dialogResult.Unanswered;
                try
                {
                    using (StreamReader KRLreader = File.OpenText(filename))
                    {
                        while (!KRLreader.EndOfStream)
                        {
                            string line = KRLreader.ReadLine();
                            line = line.Trim();
                            if (string.IsNullOrWhiteSpace(line))
                            {
                                continue;
                            }
                            MatchCollection matches = varMatch.Matches(line);
                            foreach (System.Text.RegularExpressions.Match match in matches)
                            {
                                string fullName = match.Groups[2].Value;
                                string varType = match.Groups[1].Value;
                                string prefix = getPrefixFromType(varType);
                                string value = match.Groups[3].Value;
                                if (isKnownType(varType))
                                {
                                    AddVariable(fullName.Substring(prefix.Length), prefix, varType, JobMapCommands.eDeclarationChoice.eGlobal, value, 0);
                                }
                            } // Line must match 
                        }
                    }
                }
                catch (Exception e)
                {
                    m_RobotVM.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", filename + ": " + e.Message);
                }
            } // LoadVariablesFromFile 
        }
        /// <summary>
        /// Stellt den Status für KRLWritten im Sinne des Modellbetriebs wieder her.
        /// </summary>
        public void ResetKRLWritten()
        {
            foreach (RobotVariable variable in m_Variables)
            {
                variable.KRLWritten = variable.Choicetype == JobMapCommands.eDeclarationChoice.eGlobal;
            }
        }
        /// <summary>
        /// Entfernt alle nicht mehr verwendeten Variablen
        /// </summary>
        public void Cleanup()
        {
            List<RobotVariable> list = new List<RobotVariable>();
            foreach (RobotVariable variable in m_Variables)
            {
                if (variable.ReferenceCount <= 0 && variable.Choicetype != JobMapCommands.eDeclarationChoice.eGlobal)
                {
                    list.Add(variable);
                }
            }
            foreach (RobotVariable variable in list)
            {
                m_Variables.Remove(variable);
            }
        }
        /// <summary>
        /// Schreibt die Deklarationen der Variablen in die Zwischenablage
        /// </summary>
        internal void CopyToClipboard(List<RobotVariable> robotvariables = null)
        {
            string clip = "";
            if(robotvariables == null)
            {
                robotvariables = new List<RobotVariable>(m_Variables);
            }
            foreach (RobotVariable variable in robotvariables)
            {
                clip += "DECL " + (variable.Choicetype == JobMapCommands.eDeclarationChoice.eGlobal ? "GLOBAL " : "") + variable.VarType + " " + variable.Fullname + " = {" + variable.Value + "}\r\n";
            }
            System.Windows.Clipboard.Clear();
            System.Windows.Clipboard.SetText(clip);
            m_RobotVM.JobMaps.Msg.PrintMsg("MSG_DATA_WRITTEN_TO_CLIPBOARD");
        }
        /// <summary>
        /// Liefert den nächsten Namen für die Variable, die nicht in der Collection und nicht unter
        /// den ausgeschlossenen Namen ist. Namen aus includenames gelten immer als frei. Ist der 
        /// Ausgangsname ok, wird dieser zurückgegeben.
        /// </summary>
        public string GetNextVariableName(string varType, string name, string[] excludenames, string[] includenames)
        {
            string result = name;
            string prefix = getPrefixFromType(varType);
            if(string.IsNullOrWhiteSpace(prefix))
            {
                prefix = "";
            }
            if (excludenames == null)
            {
                excludenames = new string[0];
            }
            if (includenames == null)
            {
                includenames = new string[0];
            }
            if ((!IsinCollection(prefix + result) && !excludenames.Contains(result)) || includenames.Contains(result))
            {
                return result;
            }
            Match match = Regex.Match(name, @"^(\w*?)(\d*)$");
            string main = match.Groups[1].Value;
            string num = match.Groups[2].Value;
            int value = 0;
            CultureInfo culture = CultureInfo.InvariantCulture;
            int.TryParse(num, System.Globalization.NumberStyles.Integer, culture, out value);
            while (value < int.MaxValue)
            {
                value++;
                result = main + value.ToString(culture);
                if ((!IsinCollection(prefix + result) && !excludenames.Contains(result)) || includenames.Contains(result))
                {
                    if (!m_RobotVM.JobMap.ProgramVariables.ContainsVariable(prefix + result))
                    {
                        return result;
                    }
                }
            }
            return name;
        }
        /// <summary>
        /// Gibt die Namen (ohne prefix) der verwendeten Variablen vom gesuchten Typ zurück.
        /// Redundanzen werden nicht entfernt.
        /// </summary>
        /// <param name="varType">Gesuchter Variablentyp als String</param>
        public List<string> getVariableNamesofType(string varType)
        {
            List<string> names = new List<string>();
            foreach (RobotVariable rv in m_Variables)
            {
                if (rv.VarType.Equals(varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    names.Add(rv.Name);
                }
            }
            return names;
        }

        public bool isKnownType (string varType)
        {
            foreach (rKnownTypeInfo rKti in m_KnownTypes)
            {
                if(rKti.varType.Equals(varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ermittelt zum angegebenen Variablentyp den zugehörigen Prefix und liefert diesen zurück.
        /// Wird der Variablentyp nicht gefunden, wird null zurückgegeben.
        /// </summary>
        public string getPrefixFromType(string varType)
        {
            foreach (rKnownTypeInfo rKti in m_KnownTypes)
            {
                if (rKti.varType.Equals(varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return rKti.prefix;
                }
            }
            return null;
        }
        /// <summary>
        /// Ermittelt zum angegebenen Variablentyp die zugehörige Reihenfolge der Teilvariablen und liefert diese String[] zurück.
        /// Wird der Variablentyp nicht gefunden, wird null zurückgegeben.
        /// </summary>
        public string[] getOrderFromType(string varType)
        {
            foreach (rKnownTypeInfo rKti in m_KnownTypes)
            {
                if (rKti.varType.Equals(varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return rKti.Order;
                }
            }
            return null;
        }
        /// <summary>
        /// Ermittelt zum angegebenen Variablentyp die zugehörigen Default-Teilvariablen und liefert diese in einem String zurück.
        /// Wird der Variablentyp nicht gefunden, wird null zurückgegeben.
        /// </summary>
        public string getDefaultFromType(string varType)
        {
            foreach (rKnownTypeInfo rKti in m_KnownTypes)
            {
                if (rKti.varType.Equals(varType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return rKti.defaultValue;
                }
            }
            return null;
        }

        /// <summary>
        ///   Struktur für zusätzliche Informationen über einen bekannten Variablen-typ
        /// </summary>
        public struct rKnownTypeInfo
        {
            public string varType { get; set; }
            public string prefix { get; set; }
            public string[] Order { get; set; }
            public string defaultValue { get; set; }
        }

        #region XML

        /// <summary>
        ///   Holt die Variablen aus der xml-Datei
        /// </summary>
        /// <param name="xmlElement">XML-Element</param>
        public void xmlGet(XmlElement xmlElement)
        {
            Clear();
            foreach (XmlElement xmlAny in xmlElement.ChildNodes)
            {
                if (xmlAny.Name == "Variable")
                {
                    RobotVariable var = new RobotVariable();
                    var.xmlGet(xmlAny, this);
                    if(var.Choicetype == JobMapCommands.eDeclarationChoice.eGlobal) // In der XML, sollen nur global deklarierte Variablen geführt werden.
                    {
                        m_Variables.Add(var);
                    }
                }
            }
        }

        /// <summary>
        ///   Speichert die Variablen in die xml-Datei
        /// </summary>
        /// <param name="xmlFatherElement">Übergeordnetes Element</param>
        /// <param name="oDoc">XML-Dokument</param>
        public void xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            XmlElement xmlRobotVarsElement = oDoc.CreateElement("RobotVariables");
            xmlFatherElement.AppendChild(xmlRobotVarsElement);

            foreach (RobotVariable variable in m_Variables)
            {
                variable.xmlAdd(xmlRobotVarsElement, oDoc);
            }
        }

        #endregion XML

        /// <summary>
        ///    Liefert die globalen JobMaps zurück
        /// </summary>
        private JobMapsViewModel JobMaps => JobMapsViewModel.GlobalJobMaps;

        /// <summary>
        ///   Bestimmt das icon, welches in der Anzeige dargestellt werden soll.
        /// </summary>
        public string ImageSvg => JobMaps.LanguageDatabase.GetStr("PATH_ROBOTVARIABLES");
    }

    #endregion Klasse RobotVariables
}
