/*
 * Wraps one command parameter. It loads its type, value, unit and domain from an INI section,
 * keeps a boxed value clamped to that domain, and mirrors the value into a property on the owning
 * command's statement, or on its routine when there is no statement. Changes flow both ways:
 * setting Value writes the property, and the property's change event writes Value back and pushes
 * it to the robot through a linked declaration or point parameter. Robot variables can also be
 * read back into Value. The m_UpdatingParameter flag is raised while Value is being set, and it
 * suppresses the echo events this round trip produces. Numeric values are held in file units and
 * are scaled by m_UnitConversionFactor, which InitQuantity sets, whenever they pass to or from a
 * property. LoadFromIni should run first, because it fills name, Type and the domain that the
 * other methods read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using Caliburn.Micro;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Helpers;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Implements IDisposable so that the change handler attached to the statement property can be
    /// detached in Dispose.
    /// </summary>
    public class CParameter : PropertyChangedBase , IDisposable
    {
        /// <summary>
        /// Boxed current value. Its runtime type follows Type: int for eInteger, double for eReal,
        /// and string for the text types. The casts throughout the class depend on this.
        /// </summary>
        protected object m_Value;
        /// <summary>
        /// Command that hosts this parameter. Its Statement, or its EncapsulatedObject as a
        /// routine, holds the property named by name, and GetParameter finds sibling parameters on
        /// it.
        /// </summary>
        private ParCmd2Base m_OwnerCommand;
        /// <summary>
        /// Unit name read from the INI Unit key. InitQuantity resolves it through the unit manager.
        /// </summary>
        private string m_Unit;
        /// <summary>
        /// Reentrancy guard. It is true only while the Value setter runs, so that property change
        /// events and robot-variable reads caused by that write are ignored.
        /// </summary>
        private bool m_UpdatingParameter;
        /// <summary>
        /// Multiplier from stored value to property value. It stays 1 until InitQuantity finds the
        /// unit named by m_Unit.
        /// </summary>
        private double m_UnitConversionFactor = 1;

        public CParameter(ParCmd2Base ownerCommand)
        {
            m_OwnerCommand = ownerCommand;
            AutoCleanUp = true;
        }

        /// <summary>
        /// Selects the boxed type of Value, the clamping rule in limitValue, and which create, get
        /// and save helper is used.
        /// </summary>
        public eParType Type { get; set; }

        /// <summary>
        /// Key used to look up the matching property on the statement or routine. It also forms
        /// part of robot variable names for point parameters.
        /// </summary>
        public String name { get; set; }
        
        public virtual object Value
        {
            get 
            { 
                return m_Value; 
            }
            set
            {
                // Null is ignored, so a loaded value can't be cleared to null. An equal value
                // returns early with no save and no notification, which ends the loop when
                // prop_PropertyChanged assigns back a value already held. Equals on boxed values
                // is type-sensitive: boxed int 5 does not equal boxed double 5.0.
                if (value == null || value.Equals(m_Value))
                {
                    return;
                }
                // Raised before the save so that the PropertyChanged event fired by
                // SaveParameterInStatement's write, and any UpdateParameterFromRobotVariable call
                // during it, return at once instead of assigning Value again.
                UpdatingParameter = true;
                // Clamping happens after the equality test. A new value that clamps to the current
                // one is therefore still stored, saved and notified.
                limitValue(ref value);
                m_Value = value;
                SaveParameterInStatement();
                NotifyOfPropertyChange(() => Value);
                UpdatingParameter = false;
            }
        }


        /// <summary>
        /// The cast inside each case unboxes value, so for eInteger it must be a boxed int and for
        /// eReal a boxed double. Any other boxed type throws InvalidCastException.
        /// </summary>
        private void limitValue(ref object value)
        {
            switch (Type)
            {
                case eParType.eInteger:
                    {
                        value = limitValueInt((int) value);
                    }
                    break;
                case eParType.eReal:
                    {
                        value = limitValueReal((double)value);
                    }
                    break;
                case eParType.eExpression:
                    {
                        value = limitValueExpression((string)value);
                    }
                    break;
                // All other types are stored exactly as given.
                default:
                    return;
            }
        }

        /// <summary>
        /// Turns each "&lt;&gt;" into "!=", so "a&lt;&gt;b" is stored as "a!=b".
        /// </summary>
        private object limitValueExpression(string p)
        {
            return p.Replace("<>", "!=");
        }

        /// <summary>
        /// For eRange, domain[0] is the minimum and domain[1] the maximum. With domain [0, 10], 12
        /// becomes 10 and -3 becomes 0. Without a domain type the value passes unchanged.
        /// </summary>
        private object limitValueReal(double p)
        {
            if (DomainType == eDomainType.eRange)
            {
                if (p < (double)domain[0])
                {
                    p = (double)domain[0];
                }
                if (p > (double)domain[1])
                {
                    p = (double)domain[1];
                }
                return p;
            }
            // Set membership uses exact double equality, so 0.1+0.2 does not match a set entry of
            // 0.3.
            if (DomainType == eDomainType.eSet)
            {
                foreach (double v in domain)
                {
                    if (v == p)
                    {
                        return p;
                    }
                }
                // A value outside the set is replaced by the first entry. With set {1, 2, 5}, an
                // input of 3 becomes 1.
                return domain[0];
            }
            return p;
        }

        /// <summary>
        /// Integer twin of limitValueReal. It unboxes the domain entries as int, so these entries
        /// must be boxed ints.
        /// </summary>
        private object limitValueInt(int p)
        {
            if (DomainType == eDomainType.eRange)
            {
                if (p < (int)domain[0])
                {
                    p = (int)domain[0];
                }
                if (p > (int)domain[1])
                {
                    p = (int)domain[1];
                }
                return p;
            }
            if (DomainType == eDomainType.eSet)
            {
                foreach (int v in domain)
                {
                    if (v == p)
                    {
                        return p;
                    }
                }
                return domain[0];
            }
            return p;
        }

        public ParCmd2Base OwnerCommand { get { return m_OwnerCommand; } }
        
        public String Label { get; set; }

        public String Tab { get; set; }

        public String Group { get; set; }

        public eDomainType DomainType { get; set; }

        public List<object> domain { get; set; }

        public int LastDomainIndex { get; set; }

        /// <summary>
        /// Display label of the current value. It scans domain up to LastDomainIndex and returns
        /// the DomainA entry at the same index. It returns empty for non-set domains or when
        /// nothing matches. object.Equals compares boxed types too, so an int value never matches
        /// double entries.
        /// </summary>
        public string ValueA
        {
            get
            {
                if (DomainType == eDomainType.eSet)
                {
                    for (int j = 0; j <= LastDomainIndex; j++)
                    {
                        if (object.Equals(domain[j], m_Value))
                        {
                            return DomainA[j];
                        }
                    }
                }
                return string.Empty;
            }
        }

        public List<string> DomainA { get; set; }

        public Dictionary<char, Dictionary<string, string>> DomainCol { get; set; }

        public String PartOfDeclaration { get; set; }

        public String DeclarationMapping { get; set; }

        public Boolean UpdatingParameter
        {
            get
            {
                return m_UpdatingParameter;
            }
            protected set
            {
                m_UpdatingParameter = value;
            }
        }

        public Boolean AutoCleanUp { get; set; }

        /// <summary>
        /// Loads the settings first, then creates or binds the statement property.
        /// CreateParameterInStatement needs name, Type, Value and the domain to be filled.
        /// </summary>
        public virtual void LoadFromIni(IniFile ini, string parSection)
        {
            LoadFromIniNoCreate(ini, parSection);
            CreateParameterInStatement();
        }

        /// <summary>
        /// Reads every setting from one INI section without touching the statement, so subclasses
        /// can load and then create their own properties.
        /// </summary>
        protected void LoadFromIniNoCreate(IniFile ini, string parSection)
        {
            // A missing Type key yields -1, which is cast to eParType as-is.
            eParType type = (eParType)ini.ReadIniLong(parSection, "Type", -1);
            this.Type = type;
            name = ini.ReadIniString(parSection, "Name", "x");
            m_Unit = ini.ReadIniString(parSection, "Unit", "");
            PartOfDeclaration = ini.ReadIniString(parSection, "PartOfDeclaration", "");
            DeclarationMapping = ini.ReadIniString(parSection, "DeclarationMapping", "");
            // Declaration-name and point parameters load no Value here, so m_Value keeps whatever
            // it held before (null for a new instance).
            if (type != eParType.eDeclarationName && type != eParType.ePoint )
            {
                if (type == eParType.eInteger)
                {
                    string valueText = ini.ReadIniString(parSection, "Value", "");
                    // NumberStyles.Any with the invariant culture accepts signs, thousands
                    // separators and currency symbols, so "1,000" parses as 1000.
                    if (int.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out var intValue))
                    {
                        m_Value = intValue;
                    }
                    else if (double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleValue))
                    {
                        // Text that is not an integer but parses as a double is rounded with
                        // Convert.ToInt32, which rounds halves to even: "2.5" gives 2 and "3.5"
                        // gives 4. A double outside the int range throws OverflowException.
                        m_Value = Convert.ToInt32(doubleValue);
                    }
                    else
                    {
                        // Unparsable or empty text falls back to 0, stored as a boxed int to match
                        // eInteger.
                        m_Value = 0;
                    }
                }
                else if (type == eParType.eReal)
                {
                    string valueText = ini.ReadIniString(parSection, "Value", "");
                    if (double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out var realValue))
                    {
                        m_Value = realValue;
                    }
                    else
                    {
                        // Stored as 0.0 so the boxed type stays double for later (double) casts.
                        m_Value = 0.0;
                    }
                }
                else
                {
                    // Every other loaded type stores the raw text, including an empty string when
                    // the key is missing.
                    string valueText = ini.ReadIniString(parSection, "Value", "");
                    m_Value = valueText;
                }
            }

            Tab = ini.ReadIniString(parSection, "Tab", "");
            Group = ini.ReadIniString(parSection, "Group", "");
            // Label falls back to the parameter name when no Label key exists.
            Label = ini.ReadIniString(parSection, "Label", name);
            DomainType = (eDomainType)ini.ReadIniLong(parSection, "DomainType", 0);
            // -1 marks an empty domain. Loops bounded by LastDomainIndex then run zero times.
            LastDomainIndex = -1;
            DomainCol = new Dictionary<char, Dictionary<string, string>>();
            if (DomainType == eDomainType.eRange)
            {
                // A range always holds exactly two entries, [MinValue, MaxValue], which is why
                // LastDomainIndex is 1.
                domain = new List<object>(2);
                LastDomainIndex = 1;
                if (type == eParType.eInteger)
                {
                    domain.Add(ini.ReadIniLong(parSection, "MinValue", 0));
                    domain.Add(ini.ReadIniLong(parSection, "MaxValue", 0));
                }
                else
                {
                    domain.Add(ini.ReadIniDouble(parSection, "MinValue", 0.0));
                    domain.Add(ini.ReadIniDouble(parSection, "MaxValue", 0.0));
                }
            }
            else if (DomainType == eDomainType.eSet)
            {
                // Reads numbered keys SetValue1, SetValue2, and so on, until a key is missing or
                // empty. Each entry adds one value to domain and one label to DomainA, so the two
                // lists stay the same length.
                int index = 0;
                domain = new List<object>();
                DomainA = new List<string>();
                string s1;
                do
                {
                    string valueKey = "SetValue" + (index + 1).ToString(CultureInfo.InvariantCulture).Trim();
                    string valueAKey = "SetValueA" + (index + 1).ToString(CultureInfo.InvariantCulture).Trim();
                    s1 = ini.ReadIniString(parSection, valueKey, string.Empty);
                    // "???" is the sentinel for a missing label key. In that case the raw value
                    // text is used as its own label.
                    string item = ini.ReadIniString(parSection, valueAKey, "???");
                    // The loop condition tests s1 after this iteration, so the first gap ends the
                    // set: with SetValue1, SetValue2 and SetValue4 present, only two entries load.
                    if (s1 != string.Empty)
                    {
                        LastDomainIndex++;
                        if (type == eParType.eInteger)
                        {
                            // int.Parse and double.Parse throw FormatException on text that does
                            // not parse, which aborts the whole load.
                            domain.Add(int.Parse(s1, CultureInfo.InvariantCulture));
                        }
                        else if (type == eParType.eReal)
                        {
                            domain.Add(double.Parse(s1, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            domain.Add(s1);
                        }
                        if (item != "???")
                        {
                            DomainA.Add(item);
                        }
                        else
                        {
                            DomainA.Add(s1);
                        }
                        // Extra columns use letter suffixes: (char)66 is 'B', so keys run
                        // SetValueB1, SetValueC1 and so on, up to 'Z' (90).
                        int x = 66;
                        string value;
                        do
                        {
                            string columnKey = "SetValue" + ((char)x).ToString(CultureInfo.InvariantCulture).Trim() + (index + 1).ToString(CultureInfo.InvariantCulture).Trim();
                            // "=" is the sentinel for a missing column key. The first missing
                            // letter ends the column scan for this entry.
                            value = ini.ReadIniString(parSection, columnKey, "=");
                            if (value != "=")
                            {
                                if (!DomainCol.ContainsKey((char)x))
                                {
                                    // DomainCol groups by column letter. DomainCol['B'][s1] holds
                                    // SetValueB{n} for the entry whose raw text is s1.
                                    DomainCol.Add((char)x, new Dictionary<string, string>());
                                }
                                Dictionary<string, string> dictionary = DomainCol[(char)x];
                                // If two entries share the same raw text, the first column value
                                // is kept and later ones are ignored.
                                if (!dictionary.ContainsKey(s1))
                                {
                                    dictionary.Add(s1, value);
                                }
                            }
                            x++;
                        }
                        while (value != "=" && x <= 90);
                    }
                    index++;
                }
                while (s1 != string.Empty);
            }
        }
        /// <summary>
        /// Pulls the current value from the robot variable behind the linked declaration or point
        /// parameter. It does nothing while a Value write is in progress or when PartOfDeclaration
        /// is empty.
        /// </summary>
        public virtual void UpdateParameterFromRobotVariable()
        {
            if ( m_UpdatingParameter) return;

            if (PartOfDeclaration.Length > 0)
            {
                // PartOfDeclaration names a sibling parameter on the same command. It is tried
                // first as a declaration parameter and then as a point parameter.
                CDeclarationParameter decPar = OwnerCommand.GetParameter(PartOfDeclaration) as CDeclarationParameter;
                if (decPar != null)
                {
                    rDeclarationInfo decInfo = decPar.DeclarationInfo;
                    // The robot variable name is the declaration's prefix followed by its declared
                    // name.
                    var varname = decPar.DecPrefix + decInfo.name;
                    var varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];

                    // A missing variable is reported through the job map message output and leaves
                    // Value unchanged.
                    if (varinfo == null)
                    {
                        OwnerCommand.Jobmap.JobMaps.Msg.PrintMsg("Missing robotvariable", decPar.DecPrefix + decInfo.name);
                        return;
                    }
                    UpdateParameterFromRobotVariableWithoutChecks(varinfo);
                }
                else
                {
                    // Point parameters may map to two variables, one under DecPrefix and one under
                    // Dec2Prefix. Each one that exists is applied in turn, so when both exist the
                    // Dec2Prefix variable sets the final value. A missing one is skipped without a
                    // message.
                    CPointParameter pointPar = OwnerCommand.GetParameter(PartOfDeclaration) as CPointParameter;
                    if (pointPar != null)
                    {
                        var varname = pointPar.DecPrefix + pointPar.name;
                        var varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];
                        if (varinfo != null)
                        {
                            UpdateParameterFromRobotVariableWithoutChecks(varinfo);
                        }
                        varname = pointPar.Dec2Prefix + pointPar.name;
                        varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];
                        if (varinfo != null)
                        {
                            UpdateParameterFromRobotVariableWithoutChecks(varinfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as the parameterless overload, but it applies rv only when rv is the
        /// variable this parameter maps to. This lets a change notification for one robot variable
        /// be offered to many parameters.
        /// </summary>
        public virtual void UpdateParameterFromRobotVariable(RobotVariable rv)
        {
            if (m_UpdatingParameter) return;

            if (PartOfDeclaration.Length > 0)
            {
                CDeclarationParameter decPar = OwnerCommand.GetParameter(PartOfDeclaration) as CDeclarationParameter;
                if (decPar != null)
                {
                    rDeclarationInfo decInfo = decPar.DeclarationInfo;
                    var varname = decPar.DecPrefix + decInfo.name;
                    var varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];

                    if (varinfo != null && varinfo==rv)
                    {
                        UpdateParameterFromRobotVariableWithoutChecks(rv);
                    }
                }
                else
                {
                    CPointParameter pointPar = OwnerCommand.GetParameter(PartOfDeclaration) as CPointParameter;
                    if (pointPar != null)
                    {
                        var varname = pointPar.DecPrefix + pointPar.name;
                        var varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];
                        if (varinfo != null && varinfo==rv)
                        {
                            UpdateParameterFromRobotVariableWithoutChecks(rv);
                        }
                        varname = pointPar.Dec2Prefix + pointPar.name;
                        varinfo = OwnerCommand.Jobmap.Robot.RobotVariables[varname];
                        if (varinfo != null && varinfo==rv )
                        {
                            UpdateParameterFromRobotVariableWithoutChecks(rv);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the field named by DeclarationMapping from the variable and assigns it through the
        /// Value setter, so the result is clamped and saved to the statement property as well.
        /// </summary>
        private void UpdateParameterFromRobotVariableWithoutChecks(RobotVariable rv)
        {
            switch (Type)
            {
                case eParType.eInteger:
                    Value = rv.GetValueIntByName(DeclarationMapping);
                    break;
                case eParType.eReal:
                    Value = rv.GetValueDoubleByName(DeclarationMapping);
                    break;
                // State values arrive as quoted text. The quotes are stripped and the text is
                // matched against the domain strings. When nothing matches, Value is left
                // unchanged.
                case eParType.eState:
                    var sval = rv.GetValueByName(DeclarationMapping);
                    sval = sval.Replace("\"", "");
                    for (int j = 0; j <= LastDomainIndex; j++)
                    {
                        if (sval == (string)domain[j])
                        {
                            Value = domain[j];
                            break;
                        }
                    }
                    break;
                // Any other type takes the unquoted text directly, with no domain check.
                default:
                    sval = rv.GetValueByName(DeclarationMapping);
                    sval = sval.Replace("\"", "");
                    Value = sval;
                    break;
            }
        }

        /// <summary>
        /// Pushes the value toward the robot by delegating to the linked declaration or point
        /// parameter. A parameter without PartOfDeclaration, or whose link resolves to neither,
        /// does nothing.
        /// </summary>
        public virtual void UpdateParameterVariableInRobot()
        {
            if (PartOfDeclaration.Length > 0)
            {
                CDeclarationParameter decPar = OwnerCommand.GetParameter(PartOfDeclaration) as CDeclarationParameter;
                if (decPar != null)
                {
                    decPar.UpdateParameterVariableInRobot();
                }
                else
                {
                    CPointParameter pointPar = OwnerCommand.GetParameter(PartOfDeclaration) as CPointParameter;
                    if (pointPar != null)
                    {
                       pointPar.UpdateParameterVariableInRobot();
                    }
                }
            }
        }

        /// <summary>
        /// Proxies the visibility of the statement property with this parameter's name. It reads
        /// false, and writes are dropped, when there is no statement or no such property.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                var stat = OwnerCommand.Statement; 
                if (stat == null)
                {
                    return false;
                }
                var prop = stat.GetProperty(name);
                if (prop == null)
                {
                    return false;
                }
                return prop.IsVisible;
            }
            set
            {
                var stat = OwnerCommand.Statement;
                if (stat == null)
                {
                    return;
                }
                var prop = stat.GetProperty(name);
                if (prop == null)
                {
                    return;
                }
                prop.IsVisible = value;
            }
        }

        /// <summary>
        /// Binds this parameter to a statement property, creating one when it doesn't exist yet.
        /// Types without a case here, such as eDeclarationName and ePoint, get no property.
        /// </summary>
        protected virtual  void CreateParameterInStatement()
        {
            if (OwnerCommand.EncapsulatedObject != OwnerCommand)
            { //eparameter in a decl or point parameter. thats handled in those classes
                return;
            }
            switch (Type)
            {
                case eParType.eNone:
                    createStringParameterInStatement();
                    break;
                case eParType.eStatic:
                    createStringParameterInStatement();
                    break;
                case eParType.eInteger:
                    createIntParameterInStatement();
                    break;
                case eParType.eString:
                    createStringParameterInStatement();
                    break;
                case eParType.eState:
                    createStringParameterInStatement();
                    break;
                case eParType.eReal:
                    createRealParameterInStatement();
                    break;
                case eParType.eExpression:
                    createExpressionParameterInStatement();
                    break;
                case eParType.eRobotFrame:
                    createRobotFrameParameterInStatement();
                    break;
            }
        }

        /// <summary>
        /// Only subscribes to an existing robot-frame property. Value is not read from or written
        /// to it here.
        /// </summary>
        private void createRobotFrameParameterInStatement()
        {
            //type not created by command statement properties
            if (OwnerCommand == null)
            {
                return;
            }

            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IProperty prop = ownerStatement.GetProperty(name);
            if (prop is IProperty<IRobotFrame>)
            {
                prop.PropertyChanged += prop_PropertyChanged;
            }
        }

        /// <summary>
        /// If the statement already has the property, its expression overwrites Value, so the saved
        /// statement wins over the INI value. Otherwise a new visible property is created and
        /// seeded from Value.
        /// </summary>
        private void createExpressionParameterInStatement()
        {
            if (OwnerCommand == null)
            {
                return;
            }

            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IExpressionProperty prop = ownerStatement.GetProperty(name) as IExpressionProperty;
            if (prop != null)
            {
                // The Value setter also writes the expression straight back into prop.
                Value = prop.Expression;
                prop.PropertyChanged += prop_PropertyChanged;
                return;
            }
            // Expressions are created with no value constraint.
            var allowedvalues = PropertyConstraintType.None;
            prop = ownerStatement.CreateProperty( typeof(IExpressionProperty), allowedvalues) as IExpressionProperty;
            prop.IsVisible = true;
            prop.Name = name;
            prop.TabHeader = Tab;
            prop.Value = Value;

            prop.Description = Label;
            prop.PropertyChanged += prop_PropertyChanged;    
        }

        /// <summary>
        /// Binds an existing real property or creates one. In both cases InitQuantity runs first,
        /// so m_UnitConversionFactor is set before any value is converted.
        /// </summary>
        private void createRealParameterInStatement()
        {
            if (OwnerCommand == null)
            {
                return;
            }

            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IProperty<double> prop = ownerStatement.GetProperty(name) as IProperty<double>;
            if (prop != null)
            {
                // For an existing property, constraints and unit are refreshed, then its value is
                // read back into Value, divided by the factor, and pushed to the robot.
                InitQuantity(prop);
                GetRealParameterFromStatement();
                prop.PropertyChanged += prop_PropertyChanged;
                return;
            }

            // Maps the domain type to the property constraint: no domain becomes Minimum, a range
            // becomes AllowedRange and a set becomes ValuesOnly.
            var allowedvalues = PropertyConstraintType.None;
            switch (DomainType)
            {
                case eDomainType.eNone:
                    {
                        allowedvalues = PropertyConstraintType.Minimum;
                    }
                    break;
                case eDomainType.eRange:
                    {
                        allowedvalues = PropertyConstraintType.AllowedRange;
                    }
                    break;
                case eDomainType.eSet:
                    {
                        allowedvalues = PropertyConstraintType.ValuesOnly;
                    }
                    break;
            }
            prop = ownerStatement.CreateProperty(typeof(double), allowedvalues) as IProperty<double>;
            InitQuantity(prop);
            prop.IsVisible = true;
            prop.Name = name;
            prop.TabHeader = Tab;
            // Stored value times factor: with a factor of 1000 and Value 0.5, the property shows
            // 500.
            prop.Value = (double)Value * m_UnitConversionFactor;
            prop.Description = Label;
            prop.PropertyChanged += prop_PropertyChanged;
        }


        /// <summary>
        /// Integer counterpart of createRealParameterInStatement, with the same bind-or-create
        /// steps and constraint mapping.
        /// </summary>
        private void createIntParameterInStatement()
        {
            if (OwnerCommand == null)
            {
                return;
            }

            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IProperty<int> prop = ownerStatement.GetProperty(name) as IProperty<int>;
            if (prop != null)
            {
                InitQuantity(prop);
                GetIntParameterFromStatement();
                prop.PropertyChanged += prop_PropertyChanged;
                return;
            }

            PropertyConstraintType allowedvalues = PropertyConstraintType.None;
            switch (DomainType)
            {
                case eDomainType.eNone:
                    {
                        allowedvalues = PropertyConstraintType.Minimum;
                    }
                    break;
                case eDomainType.eRange:
                    {
                        allowedvalues = PropertyConstraintType.AllowedRange;
                    }
                    break;
                case eDomainType.eSet:
                    {
                        allowedvalues = PropertyConstraintType.ValuesOnly;
                    }
                    break;
            }
            prop = ownerStatement.CreateProperty( typeof(int), allowedvalues) as IProperty<int>;
            InitQuantity(prop);
            prop.IsVisible = true;
            prop.Name = name;
            prop.TabHeader = Tab;
            // The product is truncated toward zero: Value 3 with factor 0.25 gives (int)0.75,
            // which is 0.
            prop.Value = (int)((int)Value * m_UnitConversionFactor);

            prop.Description = Label;
            prop.PropertyChanged += prop_PropertyChanged;
        }

        

        /// <summary>
        /// Text counterpart. It uses no unit or quantity, and when a property already exists it
        /// reads that property's value into Value.
        /// </summary>
        private void createStringParameterInStatement()
        {
            if (OwnerCommand == null)
            {
                return;
            }

            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IProperty<string> prop = ownerStatement.GetProperty(name) as IProperty<string>;
            if (prop != null)
            {
                GetStringParameterFromStatement();
                prop.PropertyChanged += prop_PropertyChanged;
                return;
            }
            PropertyConstraintType allowedvalues = PropertyConstraintType.None;
            // A range domain has no case here, so a text property created for it keeps the None
            // constraint.
            switch (DomainType)
            {
                case eDomainType.eNone:
                    {
                        allowedvalues = PropertyConstraintType.Minimum;
                    }
                    break;
                case eDomainType.eSet:
                    {
                        allowedvalues = PropertyConstraintType.ValuesOnly;
                    }
                    break;
            }
            prop = ownerStatement.CreateProperty(typeof(string), allowedvalues) as IProperty<string>;
            // For a set, the allowed values are rebuilt from domain, with DomainA entries as
            // display names. Both lists are indexed together, so they must have the same length,
            // which LoadFromIniNoCreate ensures.
            switch (DomainType)
            {
                case eDomainType.eSet:
                    {
                        prop.AllowedValues.Clear();
                        for (int i=0;i<domain.Count;i++)
                        {
                            object val = domain[i];
                            object valA = DomainA[i];
                            var typedVal = new PropertyAllowedValue<string>();
                            typedVal.Value = (string)val;
                            typedVal.Name = valA.ToString();
                            typedVal.LocalizedName = valA.ToString();
                            prop.AllowedValues.Add(typedVal);
                        }
                    }
                    break;
            }
            prop.IsVisible = true;
            prop.Name = name;
            prop.TabHeader = Tab;
            prop.Value = (string)Value;

            prop.Description = Label;
            prop.PropertyChanged += prop_PropertyChanged;
        }

        /// <summary>
        /// Resolves m_Unit, sets m_UnitConversionFactor from the unit's magnitude, and applies
        /// scaled constraints and the quantity to an integer property.
        /// </summary>
        private void InitQuantity(IProperty<int> prop)
        {
            // The property's value is saved here and written back at the end, so changing
            // constraints and quantity leaves the property holding the value it had on entry.
            int val = prop.Value;
            string quantityname = string.Empty;
            // The factor is reset to 1 so that an unknown or empty unit means no scaling.
            m_UnitConversionFactor = 1;
            IUnit unitInfo = null;
            if (!String.IsNullOrWhiteSpace(m_Unit))
            {
                var unitmgr = IoC.Get<IUnitManager>();
                unitInfo = unitmgr.FindUnit(m_Unit);
                if (unitInfo != null)
                {
                    m_UnitConversionFactor = unitInfo.Magnitude;
                    quantityname = unitInfo.ContainedIn.Quantity;
                }
            }
            switch (DomainType)
            {
                case eDomainType.eRange:
                    {
                        // Range limits are scaled and truncated: domain [1, 5] with factor 1000
                        // gives an allowed range of 1000 to 5000.
                        prop.AllowedMinimum = (int)((int)domain[0] * m_UnitConversionFactor);
                        prop.AllowedMaximum = (int)((int)domain[1] * m_UnitConversionFactor);
                    }
                    break;
                case eDomainType.eSet:
                    {
                        prop.AllowedValues.Clear();
                        for (int i = 0; i < domain.Count; i++)
                        {
                            object domainVal = domain[i];
                            object valA = DomainA[i];
                            var typedVal = new PropertyAllowedValue<int>();
                            typedVal.Value = (int)((int)domainVal * m_UnitConversionFactor);
                            typedVal.Name = valA.ToString();
                            typedVal.LocalizedName = valA.ToString();
                            prop.AllowedValues.Add(typedVal);
                        }
                    }
                    break;
            }
            if (!String.IsNullOrWhiteSpace(quantityname))
            {
                prop.SetQuantity(quantityname);
                prop.SetUnitMagnitude(m_UnitConversionFactor);
            }
            prop.Value = val;
        }
        /// <summary>
        /// Double counterpart of the integer InitQuantity. Limits and set values are scaled without
        /// truncation.
        /// </summary>
        private void InitQuantity(IProperty<double> prop)
        {
            double val = prop.Value;
            string quantityname = string.Empty;
            m_UnitConversionFactor = 1;
            IUnit unitInfo = null;
            if (!String.IsNullOrWhiteSpace(m_Unit))
            {
                var unitmgr = IoC.Get<IUnitManager>();
                unitInfo = unitmgr.FindUnit(m_Unit);
                if (unitInfo != null)
                {
                    m_UnitConversionFactor = unitInfo.Magnitude;
                    quantityname = unitInfo.ContainedIn.Quantity;
                }
            }
            switch (DomainType)
            {
                case eDomainType.eRange:
                    {
                        // With domain [0, 2.5] and factor 1000, the allowed range becomes 0 to
                        // 2500.
                        prop.AllowedMinimum = (double)domain[0] * m_UnitConversionFactor;
                        prop.AllowedMaximum = (double)domain[1] * m_UnitConversionFactor;
                    }
                    break;
                case eDomainType.eSet:
                    {
                        prop.AllowedValues.Clear();
                        for (int i = 0; i < domain.Count; i++)
                        {
                            object domainVal = domain[i];
                            object valA = DomainA[i];
                            var typedVal = new PropertyAllowedValue<double>();
                            typedVal.Value = (double)domainVal * m_UnitConversionFactor;
                            typedVal.Name = valA.ToString();
                            typedVal.LocalizedName = valA.ToString();
                            prop.AllowedValues.Add(typedVal);
                        }
                    }
                    break;
            }
            if (!String.IsNullOrWhiteSpace(quantityname))
            {
                prop.SetQuantity(quantityname);
                prop.SetUnitMagnitude(m_UnitConversionFactor);
            }
            prop.Value = val;
        }

        /// <summary>
        /// Reads the statement property into Value according to Type. It returns false when there
        /// is no statement, no property of the expected kind, or the type has no case (for example
        /// eRobotFrame).
        /// </summary>
        protected virtual bool GetParameterFromStatement()
        {
            switch (Type)
            {
                case eParType.eNone:
                    return (GetStringParameterFromStatement());
                case eParType.eStatic:
                    return (GetStringParameterFromStatement());
                case eParType.eInteger:
                    return (GetIntParameterFromStatement());
                case eParType.eString:
                    return (GetStringParameterFromStatement());
                case eParType.eState:
                    return (GetStringParameterFromStatement());
                case eParType.eReal:
                    return (GetRealParameterFromStatement());
                case eParType.eExpression:
                    return (GetExpressionParameterFromStatement());
            }
            return false;
        }

        /// <summary>
        /// Copies the expression into Value through the setter, so "&lt;&gt;" is rewritten. Unlike
        /// the other getters, it does not push to the robot.
        /// </summary>
        private bool GetExpressionParameterFromStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return false;
            }
            IExpressionProperty prop = ownerStatement.GetProperty(name) as IExpressionProperty;
            if (prop == null)
            {
                return false;
            }
            Value = prop.Expression;            
            return true;
        }

        private bool GetRealParameterFromStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return false;
            }
            IProperty<double> prop = ownerStatement.GetProperty(name) as IProperty<double>;
            if (prop == null)
            {
                return false;
            }
            // Divides by the factor to return to stored units: a property value of 2500 with
            // factor 1000 gives 2.5.
            Value = prop.Value / m_UnitConversionFactor;
            UpdateParameterVariableInRobot();
            return true;
        }

        private bool GetIntParameterFromStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return false;
            }
            IProperty<int> prop = ownerStatement.GetProperty(name) as IProperty<int>;
            if (prop == null)
            {
                return false;
            }
            // The double quotient is truncated, so a property value of 1999 with factor 1000 gives
            // 1.
            Value = (int)(prop.Value / m_UnitConversionFactor);
            UpdateParameterVariableInRobot();
            return true;
        }

        /// <summary>
        /// Text values are copied unchanged and then pushed toward the robot via the linked
        /// parameter.
        /// </summary>
        private bool GetStringParameterFromStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return false;
            }
            IProperty<string> prop = ownerStatement.GetProperty(name) as IProperty<string>;
            if (prop == null)
            {
                return false;
            }
            Value = prop.Value;
            UpdateParameterVariableInRobot();
            return true;
        }

        /// <summary>
        /// Writes Value into the property according to Type. The Value setter calls it after every
        /// accepted change. It returns false for types without a case or when the target property
        /// is missing.
        /// </summary>
        public virtual bool SaveParameterInStatement()
        {
            switch (Type)
            {
                case eParType.eNone:
                    return (SaveStringParameterInStatement());
                case eParType.eStatic:
                    return (SaveStringParameterInStatement());
                case eParType.eInteger:
                    return (SaveIntParameterInStatement());
                case eParType.eString:
                    return (SaveStringParameterInStatement());
                case eParType.eState:
                    return (SaveStringParameterInStatement());
                case eParType.eReal:
                    return (SaveRealParameterInStatement());
                case eParType.eExpression:
                    return (saveExpressionParameterInStatement());
            }
            return false;
        }

        /// <summary>
        /// With no statement, the routine is tried instead. A statement that lacks the property
        /// returns false without falling back to the routine.
        /// </summary>
        private bool saveExpressionParameterInStatement( )
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return SaveExpressionParameterInRoutine();
            }
            IExpressionProperty prop = ownerStatement.GetProperty(name) as IExpressionProperty;
            if (prop == null)
            {
                return false;
            }
            prop.Expression = (string)Value;
            return true;
        }
        /// <summary>
        /// Writes Value times the factor, the inverse of GetRealParameterFromStatement.
        /// </summary>
        private bool SaveRealParameterInStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return SaveRealParameterInRoutine();
            }
            IProperty<double> prop = ownerStatement.GetProperty(name) as IProperty<double>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (double)Value * m_UnitConversionFactor;
            return true;
        }

        /// <summary>
        /// Multiplies and then truncates toward zero, matching createIntParameterInStatement.
        /// </summary>
        private bool SaveIntParameterInStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return SaveIntParameterInRoutine();
            }
            IProperty<int> prop = ownerStatement.GetProperty(name) as IProperty<int>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (int)((int)Value * m_UnitConversionFactor);
            return true;
        }

        private bool SaveStringParameterInStatement()
        {
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return SaveStringParameterInRoutine();
            }
            IProperty<string> prop = ownerStatement.GetProperty(name) as IProperty<string>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (string)Value;
            return true;
        }

        /// <summary>
        /// Routine fallback. It succeeds only when the owner's encapsulated object is an IRoutine
        /// that has a property with this name.
        /// </summary>
        private bool SaveExpressionParameterInRoutine()
        {
            var ownerStatement = OwnerCommand.EncapsulatedObject as IRoutine;
            if (ownerStatement == null)
            {
                return false;
            }

            IExpressionProperty prop = ownerStatement.GetProperty(name) as IExpressionProperty;
            if (prop == null)
            {
                return false;
            }
            prop.Expression = (string)Value;
            return true;
        }

        /// <summary>
        /// Integer routine fallback, scaled and truncated as in the statement version.
        /// </summary>
        private bool SaveIntParameterInRoutine()
        {
            var ownerStatement = OwnerCommand.EncapsulatedObject as IRoutine;
            if (ownerStatement == null)
            {
                return false;
            }

            IProperty<int> prop = ownerStatement.GetProperty(name) as IProperty<int>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (int)((int)Value * m_UnitConversionFactor);
            return true;
        }

        /// <summary>
        /// Real routine fallback, scaled by the factor as in the statement version.
        /// </summary>
        private bool SaveRealParameterInRoutine()
        {
            var ownerStatement = OwnerCommand.EncapsulatedObject as IRoutine;
            if (ownerStatement == null)
            {
                return false;
            }

            IProperty<double> prop = ownerStatement.GetProperty(name) as IProperty<double>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (double)Value * m_UnitConversionFactor;
            return true;
        }

        /// <summary>
        /// Text routine fallback. The value is written unchanged.
        /// </summary>
        private bool SaveStringParameterInRoutine()
        {
            var ownerStatement = OwnerCommand.EncapsulatedObject as IRoutine;
            if (ownerStatement == null)
            {
                return false;
            }
            IProperty<string> prop = ownerStatement.GetProperty(name) as IProperty<string>;
            if (prop == null)
            {
                return false;
            }
            prop.Value = (string)Value;
            return true;
        }

        /// <summary>
        /// Handles edits made on the property side. It converts the property value back into stored
        /// units, assigns Value, and pushes it to the robot.
        /// </summary>
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var prop = sender as IProperty;
            if (prop == null)
            {
                return;
            }
            // Ignores events raised by this parameter's own write inside the Value setter, which
            // would otherwise re-enter the setter.
            if (m_UpdatingParameter)
            {
                return;
            }
            // Expression properties report their edits under "Expression". Other property names on
            // them are ignored.
            if (sender is IExpressionProperty)
            {
                if (!string.Equals("Expression", e.PropertyName))
                {
                    return;
                }
                var expProp = prop as IExpressionProperty;
                if (!Value.Equals(expProp.Expression))
                {
                    // The stored expression is trimmed, so "  a<>b " becomes "a!=b" after the
                    // setter's rewrite.
                    Value = expProp.Expression.Trim();
                    UpdateParameterVariableInRobot();
                }
                return;
            }
            // Non-expression properties react only to "Value" changes.
            if (!string.Equals("Value", e.PropertyName))
            {
                return;
            }

            switch (Type)
            {
                case eParType.eInteger:
                    {
                        // Compares the scaled current value with the property's value, so an event
                        // whose value already matches causes no write and no robot push.
                        if ( ((int)((int) Value*m_UnitConversionFactor)).Equals(prop.Value))
                        {
                            return;
                        }

                        // Converts back and truncates: a property value of 3000 with factor 1000
                        // stores 3.
                        Value = (int)((int)prop.Value/m_UnitConversionFactor);
                        UpdateParameterVariableInRobot();
                        break;
                    }
                case eParType.eReal:
                    {
                        // Exact double comparison of the scaled value with the property value.
                        if ( ((double)Value*m_UnitConversionFactor).Equals(prop.Value) )
                        {
                            return;
                        }
                        Value = (double)prop.Value/m_UnitConversionFactor;
                        UpdateParameterVariableInRobot();
                        break;
                    }
                default:
                    {
                        // Text and other types compare boxed values directly with no scaling.
                        if (Value.Equals(prop.Value))
                        {
                            return;
                        }
                        Value = prop.Value;
                        UpdateParameterVariableInRobot();
                        break;
                    }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches prop_PropertyChanged from the statement property with this name, whatever
        /// disposing is. Nothing is detached when there is no owner, no statement or no such
        /// property.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (OwnerCommand == null)
            {
                return;
            }
            var ownerStatement = OwnerCommand.Statement;
            if (ownerStatement == null)
            {
                return;
            }
            IProperty prop = ownerStatement.GetProperty(name);
            if (prop != null)
            {
                prop.PropertyChanged -= prop_PropertyChanged;
            }
        }
    }


}
