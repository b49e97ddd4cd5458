/*
 * Keeps one point parameter of a job-map command in step with up to two robot variables and with a
 * position frame on the command's position statement. Each variable is named by a declaration
 * prefix plus the point name. LoadFromIni builds the point and its declarations.
 * CreateParameterInStatement attaches or creates the frame and subscribes to it.
 * UpdateParameterVariableInRobot creates or rewrites the variables. Changes flow back through
 * events: frame and property changes run GetParameterFromStatement or position_PropertyChanged,
 * and variable value changes run UpdateParameterFromRobotVariable, which ends in
 * SaveParameterInStatement. While one direction writes, the shared UpdatingParameter flag makes
 * the other direction return early, and UpdatePoint keeps each variable's reference count matched
 * to the point names that use it, so variables whose count drops to 0 can be removed.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Types;
using NordaVio.Applications.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// The two declarations (the Dec* fields and the Dec2* fields) are handled independently. Each
    /// one is active only when its type and prefix are non-blank and NoRsl is false.
    /// </summary>
    public class CPointParameter : CParameter
    {
        /// <summary>
        /// Only passes the owning command to CParameter, so both declarations stay empty and both
        /// UseE6PosVar and UseFDatVar are false until LoadFromIni or the setters fill them.
        /// </summary>
        public CPointParameter(ParCmd2Base ownerCommand) : base(ownerCommand)
        {
        }

        /// <summary>
        /// When true, both UseE6PosVar and UseFDatVar are false whatever the declaration fields
        /// hold, so no robot variables are read, created or reference-counted.
        /// </summary>
        public bool NoRsl { get; set; }

        public string DecUniqueTemplate { get; set; }

        /// <summary>
        /// Type of the first robot variable; LoadFromIni derives DecPrefix from it, and GetNewName
        /// passes it to the name generator.
        /// </summary>
        public string DecType { get; set; }

        /// <summary>
        /// Prepended to the point name to form the first variable's full name; with prefix "X" and
        /// point "P1" the lookup key is "XP1".
        /// </summary>
        public string DecPrefix { get; set; }

        /// <summary>
        /// Passed to OwnerCommand.GenerateCode to produce the declaration value for the second
        /// variable, as DeclarationMapping does for the first.
        /// </summary>
        public string Declaration2Mapping { get; set; }

        public string Dec2UniqueTemplate { get; set; }

        public string Dec2Type { get; set; }

        public string Dec2Prefix { get; set; }

        /// <summary>
        /// Gates everything about the first variable and, in CreateParameterInStatement and
        /// SaveParameterInStatement, the creation of and writes to the position frame as well.
        /// </summary>
        public bool UseE6PosVar
        {
            get
            {
                return !string.IsNullOrWhiteSpace(DecType) && !string.IsNullOrWhiteSpace(DecPrefix) && !NoRsl;
            }
        }

        /// <summary>
        /// Gates the second variable and the writes to the statement's Base, Tool and ExternalTCP
        /// properties; reading those properties in GetParameterFromStatement is not gated.
        /// </summary>
        public bool UseFDatVar
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Dec2Type) && !string.IsNullOrWhiteSpace(Dec2Prefix) && !NoRsl;
            }
        }

        /// <summary>
        /// Only UpdatePoint assigns this field, so Value and NamedRslPoint always return the same
        /// point.
        /// </summary>
        private rNamedRslPoint m_ValuePoint;

        /// <summary>
        /// Untyped view for CParameter. The setter casts to rNamedRslPoint, so a value of any other
        /// type throws, and then goes through UpdatePoint like NamedRslPoint.
        /// </summary>
        public override object Value
        {
            get
            {
                return this.m_ValuePoint;
            }
            set
            {
                this.UpdatePoint((rNamedRslPoint)value);
            }
        }

        public rNamedRslPoint NamedRslPoint
        {
            get
            {
                return this.m_ValuePoint;
            }
            set
            {
                this.UpdatePoint(value);
            }
        }

        /// <summary>
        /// Moves this parameter's references from the variables named after the old point to those
        /// named after the new one, then stores the point and notifies both Value and
        /// NamedRslPoint. It does nothing while UpdatingParameter is set, so a point assigned while
        /// another update holds the flag is dropped.
        /// </summary>
        private void UpdatePoint(rNamedRslPoint value)
        {
            if (this.UpdatingParameter)
            {
                return;
            }
            // Set before touching the variables, so any variable PropertyChanged raised during the
            // rebinding is ignored by RobotVariable_PropertyChanged.
            this.UpdatingParameter = true;
            rNamedRslPoint old = this.m_ValuePoint;
            // Forced on here, so the removal checks below always apply.
            this.AutoCleanUp = true;
            if (UseE6PosVar)
            {
                // Release step. A blank old name means no variable was referenced. The count is
                // decremented and the handler detached, but the variable is not removed yet.
                if (!string.IsNullOrWhiteSpace(m_ValuePoint.name) && OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + old.name))
                {
                    RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + old.name];
                    rv.decrementReferenceCount();
                    rv.PropertyChanged -= RobotVariable_PropertyChanged;
                }
                // Acquire step for the new name. A variable that doesn't exist yet is not counted
                // here; UpdateParameterVariableInRobot creates it and counts it instead.
                if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + value.name))
                {
                    OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + value.name].incrementReferenceCount();
                    OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + value.name].PropertyChanged += RobotVariable_PropertyChanged;
                }
                // Removal comes after the acquire so that a point keeping its name keeps its
                // variable. With a count of 1, the decrement gives 0, the increment gives 1 again,
                // and nothing is removed. Removing before the increment would delete a variable
                // still in use.
                if (!string.IsNullOrWhiteSpace(m_ValuePoint.name) && OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + old.name))
                {
                    RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + old.name];
                    if (this.AutoCleanUp && rv.ReferenceCount == 0)
                    {
                        OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
                    }
                }
            }
            // Same release, acquire and remove sequence for the second declaration, using
            // Dec2Prefix.
            if (UseFDatVar)
            {
                if (!string.IsNullOrWhiteSpace(m_ValuePoint.name) && OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(Dec2Prefix + old.name))
                {
                    RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + old.name];
                    rv.decrementReferenceCount();
                    rv.PropertyChanged -= RobotVariable_PropertyChanged;
                }
                if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(Dec2Prefix + value.name))
                {
                    OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + value.name].incrementReferenceCount();
                    OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + value.name].PropertyChanged += RobotVariable_PropertyChanged;
                }
                if (!string.IsNullOrWhiteSpace(m_ValuePoint.name) && OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(Dec2Prefix + old.name))
                {
                    RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + old.name];
                    if (this.AutoCleanUp && rv.ReferenceCount == 0)
                    {
                        OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
                    }
                }
            }
            // Stored only after the rebinding, because the steps above read the old name through
            // m_ValuePoint.
            this.m_ValuePoint = value;
            this.NotifyOfPropertyChange("Value");
            this.NotifyOfPropertyChange("NamedRslPoint");
            this.UpdatingParameter = false;
        }

        /// <summary>
        /// Pulls values from a subscribed variable when its Value changes. It ignores the change
        /// while this parameter or its command is updating, so the writes made by
        /// UpdateParameterVariableInRobot are not read straight back.
        /// </summary>
        private void RobotVariable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.UpdatingParameter)
            {
                return;
            }
            if (this.OwnerCommand.UpdatingParameters)
            {
                return;
            }
            if (!(sender is RobotVariable rv))
            {
                return;
            }
            // Without a command or job map there is nothing to update, so the handler detaches
            // itself from that variable.
            if (this.OwnerCommand == null || this.OwnerCommand.Jobmap == null)
            {
                rv.PropertyChanged -= this.RobotVariable_PropertyChanged;
                return;
            }
            if (e.PropertyName == "Value")
            {
                this.UpdateParameterFromRobotVariable(rv);
            }
        }

        /// <summary>
        /// Asks the robot variable collection for a name of the first declaration's type. It starts
        /// from defaultname, or from the current point name when defaultname is blank, and passes
        /// the exclude and include lists through unchanged. Any exception, for example from a
        /// missing command, job map or robot, yields an empty string.
        /// </summary>
        public string GetNewName(string defaultname = "", string[] excludenames = null, params string[] includenames)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(defaultname))
                {
                    defaultname = NamedRslPoint.name;
                }
                return OwnerCommand.Jobmap.Robot.RobotVariables.GetNextVariableName(DecType, defaultname, excludenames, includenames);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same as GetNewName but for Dec2Type; includenames here is an ordinary optional array
        /// rather than params.
        /// </summary>
        public string GetNewName2(string defaultname = "", string[] excludenames = null, string[] includenames = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(defaultname))
                {
                    defaultname = NamedRslPoint.name;
                }
                return OwnerCommand.Jobmap.Robot.RobotVariables.GetNextVariableName(Dec2Type, defaultname, excludenames, includenames);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Rebuilds the parameter from an ini section in a fixed order: base fields first, then the
        /// point and declarations, then the statement and robot links. Missing numeric keys default
        /// to 0, booleans to false and strings to empty.
        /// </summary>
        public override void LoadFromIni(IniFile ini, string parSection)
        {
            this.LoadFromIniNoCreate(ini, parSection);
            rNamedRslPoint pt = new rNamedRslPoint();

            // ValueX;ValueY;ValueZ;ValueA;ValueB;ValueC;ValueStatus;ValueTurn;ValueE1;ValueE2;ValueE3;ValueE4;ValueE5;ValueE6;ValueBase;ValueTool;ValueExternalTCP
            pt.rslPoint.e6pos.x = (float)ini.ReadIniDouble(parSection, "ValueX", 0);
            pt.rslPoint.e6pos.y = (float)ini.ReadIniDouble(parSection, "ValueY", 0);
            pt.rslPoint.e6pos.z = (float)ini.ReadIniDouble(parSection, "ValueZ", 0);
            pt.rslPoint.e6pos.a = (float)ini.ReadIniDouble(parSection, "ValueA", 0);
            pt.rslPoint.e6pos.b = (float)ini.ReadIniDouble(parSection, "ValueB", 0);
            pt.rslPoint.e6pos.c = (float)ini.ReadIniDouble(parSection, "ValueC", 0);
            pt.rslPoint.S = ini.ReadIniLong(parSection, "ValueStatus", 0);
            pt.rslPoint.T = ini.ReadIniLong(parSection, "ValueTurn", 0);
            pt.rslPoint.e6pos.E1 = (float)ini.ReadIniDouble(parSection, "ValueE1", 0);
            pt.rslPoint.e6pos.E2 = (float)ini.ReadIniDouble(parSection, "ValueE2", 0);
            pt.rslPoint.e6pos.E3 = (float)ini.ReadIniDouble(parSection, "ValueE3", 0);
            pt.rslPoint.e6pos.E4 = (float)ini.ReadIniDouble(parSection, "ValueE4", 0);
            pt.rslPoint.e6pos.E5 = (float)ini.ReadIniDouble(parSection, "ValueE5", 0);
            pt.rslPoint.e6pos.E6 = (float)ini.ReadIniDouble(parSection, "ValueE6", 0);
            pt.rslPoint.BaseNo = ini.ReadIniLong(parSection, "ValueBase", 0);
            pt.rslPoint.ToolNo = ini.ReadIniLong(parSection, "ValueTool", 0);
            pt.rslPoint.ExternalTCP = ini.ReadIniBool(parSection, "ValueExternalTCP", false);
            // The declaration fields must be loaded before Value is set below, because UpdatePoint
            // and GetNewName read UseE6PosVar, the prefixes and DecType.
            this.NoRsl = ini.ReadIniBool(parSection, "NoRSL", false);
            this.DecUniqueTemplate = ini.ReadIniString(parSection, "DeclarationUniqueTemplate", "");
            this.DecType = ini.ReadIniString(parSection, "DeclarationType", "");
            // The prefix is not stored in the ini; the robot variable collection derives it from
            // the type.
            this.DecPrefix = OwnerCommand.Jobmap.Robot.RobotVariables.getPrefixFromType(DecType);
            this.Declaration2Mapping = ini.ReadIniString(parSection, "Declaration2Mapping", "");
            this.Dec2UniqueTemplate = ini.ReadIniString(parSection, "Declaration2UniqueTemplate", "");
            this.Dec2Type = ini.ReadIniString(parSection, "Declaration2Type", "");
            this.Dec2Prefix = OwnerCommand.Jobmap.Robot.RobotVariables.getPrefixFromType(Dec2Type);

            // A name already stored on the statement wins over the ini ValueName, so a statement
            // that was set up before keeps its point name as the starting name. Either way the
            // name passes through GetNewName.
            IProperty<string> propn = OwnerCommand.Statement.GetProperty(this.name + "_Name") as IProperty<string>;
            if (propn != null)
            {
                pt.name = this.GetNewName(propn.Value);
            }
            else
            {
                // Uses "P" as the starting name when the ValueName key is missing.
                pt.name = this.GetNewName(ini.ReadIniString(parSection, "ValueName", "P"));
            }
            // Setting Value runs UpdatePoint, which counts references only on variables that
            // already exist. CreateParameterInStatement then links the frame, and
            // UpdateParameterVariableInRobot creates and counts any variables still missing.
            this.Value = pt;
            this.CreateParameterInStatement();
            this.UpdateParameterVariableInRobot();
        }

        /// <summary>
        /// Copies the current values of both mapped variables into the point, looking each up by
        /// prefix plus point name. Pose, status, turn and external axes come from the first; base
        /// and tool numbers and the external TCP flag come from the second. A null lookup leaves
        /// those fields as they were. The result is stored through NamedRslPoint and written to the
        /// statement and frame by SaveParameterInStatement.
        /// </summary>
        public override void UpdateParameterFromRobotVariable()
        {
            if (UpdatingParameter)
            {
                return;
            }

            rNamedRslPoint pt = this.NamedRslPoint;
            if (UseE6PosVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + pt.name];
                if (rv != null)
                {
                    pt.rslPoint.e6pos.x = rv.GetValueDoubleByName("X");
                    pt.rslPoint.e6pos.y = rv.GetValueDoubleByName("Y");
                    pt.rslPoint.e6pos.z = rv.GetValueDoubleByName("Z");
                    pt.rslPoint.e6pos.a = rv.GetValueDoubleByName("A");
                    pt.rslPoint.e6pos.b = rv.GetValueDoubleByName("B");
                    pt.rslPoint.e6pos.c = rv.GetValueDoubleByName("C");
                    pt.rslPoint.S = rv.GetValueIntByName("S");
                    pt.rslPoint.T = rv.GetValueIntByName("T");
                    pt.rslPoint.e6pos.E1 = rv.GetValueDoubleByName("E1");
                    pt.rslPoint.e6pos.E2 = rv.GetValueDoubleByName("E2");
                    pt.rslPoint.e6pos.E3 = rv.GetValueDoubleByName("E3");
                    pt.rslPoint.e6pos.E4 = rv.GetValueDoubleByName("E4");
                    pt.rslPoint.e6pos.E5 = rv.GetValueDoubleByName("E5");
                    pt.rslPoint.e6pos.E6 = rv.GetValueDoubleByName("E6");
                }
            }
            if (UseFDatVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + pt.name];
                if (rv != null)
                {
                    pt.rslPoint.BaseNo = rv.GetValueIntByName("BASE_NO");
                    pt.rslPoint.ToolNo = rv.GetValueIntByName("TOOL_NO");
                    // ExternalTCP is true only when IPO_FRAME reads exactly "#TCP"; any other
                    // value, null included, gives false.
                    pt.rslPoint.ExternalTCP = ("#TCP".Equals(rv.GetValueByName("IPO_FRAME")));
                }
            }
            // The name is unchanged, so UpdatePoint's release and acquire on the same variables
            // cancel out, and only the stored value and the notifications change.
            this.NamedRslPoint = pt;
            this.SaveParameterInStatement();
        }

        /// <summary>
        /// Event-driven variant. It copies only from rv, and only into the half whose current
        /// variable is rv itself, so a notification from a variable this point no longer maps to
        /// changes nothing in the point. The point is still reassigned and saved to the statement
        /// afterwards.
        /// </summary>
        public override void UpdateParameterFromRobotVariable(RobotVariable rv)
        {
            if (UpdatingParameter)
            {
                return;
            }

            rNamedRslPoint pt = this.NamedRslPoint;
            if (UseE6PosVar)
            {
                RobotVariable rv2 = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + pt.name];
                if (rv != null && rv == rv2)
                {
                    pt.rslPoint.e6pos.x = rv.GetValueDoubleByName("X");
                    pt.rslPoint.e6pos.y = rv.GetValueDoubleByName("Y");
                    pt.rslPoint.e6pos.z = rv.GetValueDoubleByName("Z");
                    pt.rslPoint.e6pos.a = rv.GetValueDoubleByName("A");
                    pt.rslPoint.e6pos.b = rv.GetValueDoubleByName("B");
                    pt.rslPoint.e6pos.c = rv.GetValueDoubleByName("C");
                    pt.rslPoint.S = rv.GetValueIntByName("S");
                    pt.rslPoint.T = rv.GetValueIntByName("T");
                    pt.rslPoint.e6pos.E1 = rv.GetValueDoubleByName("E1");
                    pt.rslPoint.e6pos.E2 = rv.GetValueDoubleByName("E2");
                    pt.rslPoint.e6pos.E3 = rv.GetValueDoubleByName("E3");
                    pt.rslPoint.e6pos.E4 = rv.GetValueDoubleByName("E4");
                    pt.rslPoint.e6pos.E5 = rv.GetValueDoubleByName("E5");
                    pt.rslPoint.e6pos.E6 = rv.GetValueDoubleByName("E6");
                }
            }
            if (UseFDatVar)
            {
                RobotVariable rv2 = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + pt.name];
                if (rv != null && rv == rv2)
                {
                    pt.rslPoint.BaseNo = rv.GetValueIntByName("BASE_NO");
                    pt.rslPoint.ToolNo = rv.GetValueIntByName("TOOL_NO");
                    pt.rslPoint.ExternalTCP = (rv.GetValueByName("IPO_FRAME") == "#TCP");
                }
            }
            this.NamedRslPoint = pt;
            this.SaveParameterInStatement();
        }

        /// <summary>
        /// Pushes the point into the robot variables. For each active declaration it generates a
        /// declaration value from the command through the matching mapping. It then creates a local
        /// variable when none exists under prefix plus name, or overwrites the value of an existing
        /// one unless that variable is global. The flag is held throughout, so the Value changes it
        /// causes don't come back through RobotVariable_PropertyChanged.
        /// </summary>
        public override void UpdateParameterVariableInRobot()
        {
            if (UpdatingParameter)
            {
                return;
            }
            UpdatingParameter = true;

            string declarationValue, str;
            rNamedRslPoint pt = this.NamedRslPoint;
            if (UseE6PosVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + pt.name];
                OwnerCommand.GenerateCode(out declarationValue, out str, this.DeclarationMapping);
                if (rv == null)
                {
                    // A newly added variable gets this parameter's single reference here, because
                    // UpdatePoint only counted variables that already existed.
                    rv = OwnerCommand.Jobmap.Robot.RobotVariables.AddVariable(pt.name, DecPrefix, DecType, eDeclarationChoice.eLocal, declarationValue, 0);
                    if (rv != null)
                    {
                        rv.incrementReferenceCount();
                        rv.PropertyChanged += RobotVariable_PropertyChanged;
                    }
                }
                else
                {
                    // Global variables are left untouched and keep the value they already have.
                    if (rv.Choicetype != eDeclarationChoice.eGlobal)
                    {
                        rv.Value = declarationValue;
                    }
                }
            }
            if (UseFDatVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + pt.name];
                OwnerCommand.GenerateCode(out declarationValue, out str, this.Declaration2Mapping);
                if (rv == null)
                {
                    rv = OwnerCommand.Jobmap.Robot.RobotVariables.AddVariable(pt.name, Dec2Prefix, Dec2Type, eDeclarationChoice.eLocal, declarationValue, 0);
                    if (rv != null)
                    {
                        rv.incrementReferenceCount();
                        rv.PropertyChanged += RobotVariable_PropertyChanged;
                    }
                }
                else
                {
                    if (rv.Choicetype != eDeclarationChoice.eGlobal)
                    {
                        rv.Value = declarationValue;
                    }
                }
            }
            UpdatingParameter = false;
        }

        /// <summary>
        /// Drops this parameter's reference on each active variable and detaches the handler; a
        /// variable whose count reaches 0 is removed when AutoCleanUp is set. Returns without doing
        /// anything if any link from the command to the variable collection is null.
        /// </summary>
        private void CleanupRobotVariableReferenceCount()
        {
            if (OwnerCommand == null || OwnerCommand.Jobmap == null || OwnerCommand.Jobmap.Robot == null || OwnerCommand.Jobmap.Robot.RobotVariables == null)
            {
                return;
            }
            rNamedRslPoint pt = this.NamedRslPoint;
            if (UseE6PosVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + pt.name];
                if (rv != null)
                {
                    rv.decrementReferenceCount();
                    rv.PropertyChanged -= RobotVariable_PropertyChanged;
                    if (this.AutoCleanUp && rv.ReferenceCount == 0)
                    {
                        OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
                    }
                }
            }
            if (UseFDatVar)
            {
                RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[Dec2Prefix + pt.name];
                if (rv != null)
                {
                    rv.decrementReferenceCount();
                    rv.PropertyChanged -= RobotVariable_PropertyChanged;
                    if (this.AutoCleanUp && rv.ReferenceCount == 0)
                    {
                        OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
                    }
                }
            }
        }

        /// <summary>
        /// The statement position this parameter mirrors. CreateParameterInStatement sets it;
        /// GetParameterFromStatement needs it, and so does SaveParameterInStatement when
        /// UseE6PosVar is true.
        /// </summary>
        public IPositionFrame PositionFrame { get; private set; }

        /// <summary>
        /// Connects the parameter to its position statement. If the "&lt;name&gt;_Name" property
        /// already exists, it finds or rebuilds the matching frame, subscribes to it and reads the
        /// point back from it. Otherwise it creates that property and, when UseE6PosVar is true, a
        /// fresh frame built from the point. It runs only when the statement is an
        /// IPositionStatement and the command's EncapsulatedObject is the command itself.
        /// </summary>
        protected override void CreateParameterInStatement()
        {
            if (OwnerCommand == null)
            {
                return;
            }
            if (OwnerCommand.Statement == null)
            {
                return;
            }
            if (OwnerCommand.EncapsulatedObject != OwnerCommand)
            {
                return;
            }

            rNamedRslPoint pnt = this.NamedRslPoint;
            IPositionStatement posStatement = OwnerCommand.Statement as IPositionStatement;
            if (posStatement == null)
            {
                return;
            }

            IProperty<string> propn = posStatement.GetProperty(name + "_Name") as IProperty<string>;
            if (propn != null)
            {
                // First choice: a statement position whose name matches the stored name.
                this.PositionFrame = posStatement.Positions.FirstOrDefault(x => x.Name == propn.Value);
                if (this.PositionFrame == null && posStatement.Positions.Count > 0)
                {
                    // Fallback by index: i is the number of point parameters in the command minus
                    // one. With two point parameters i is 1, and Positions[1] is taken if the
                    // statement holds at least two positions.
                    int i = OwnerCommand.Parameters.Count(x => x is CPointParameter) - 1;
                    if (posStatement.Positions.Count > i)
                    {
                        this.PositionFrame = posStatement.Positions[i];
                    }
                }
                if (this.PositionFrame == null)
                {
                    // Next, a program-level position with the stored name is attached to the
                    // statement. If none exists, a new one is built from the point, attached, and
                    // its name is written back to the name property.
                    this.PositionFrame = posStatement.Routine.Program.Positions.FirstOrDefault(x => x.Name == propn.Value);
                    if (this.PositionFrame != null)
                    {
                        posStatement.AddPositionFromProgram(this.PositionFrame);
                    }
                    else
                    {
                        this.PositionFrame = OwnerCommand.Jobmap.Robot.Program.CreatePosition(pnt.name);
                        cksHelpers.FillFromRslPoint(this.PositionFrame, pnt.rslPoint);
                        posStatement.AddPositionFromProgram(this.PositionFrame);
                        propn.Value = this.PositionFrame.Name;
                    }
                }
                // The point's name decides. When it differs from the stored name, a copy of the
                // frame is made under the point name, attached and recorded, and the old frame is
                // removed from the statement.
                if (!string.Equals(pnt.name, propn.Value))
                {
                    // Remove current position frame, because name is different.
                    IPositionFrame pos = OwnerCommand.Jobmap.Robot.Program.CreatePosition(pnt.name);
                    cksHelpers.FillFromPositionFrame(pos, this.PositionFrame);
                    posStatement.AddPositionFromProgram(pos);
                    propn.Value = pos.Name;
                    posStatement.DeletePosition(this.PositionFrame);
                    this.PositionFrame = pos;
                }
                // Subscriptions are added only after the frame is settled, so the swapped-out
                // frame is never subscribed in this call.
                this.PositionFrame.TransformationChanged += this.position_TransformationChanged;
                IList<IProperty> lstProps = this.PositionFrame.Properties;
                foreach (IProperty prop in lstProps)
                {
                    prop.PropertyChanged += position_PropertyChanged;
                }
                // Tool, Base and ExternalTCP on the statement feed position_PropertyChanged, which
                // turns them into tool and base numbers and the external TCP flag.
                IProperty toolBaseProperty = OwnerCommand.Statement.GetProperty("Tool");
                if (toolBaseProperty != null)
                {
                    toolBaseProperty.PropertyChanged += this.position_PropertyChanged;
                }
                toolBaseProperty = OwnerCommand.Statement.GetProperty("Base");
                if (toolBaseProperty != null)
                {
                    toolBaseProperty.PropertyChanged += this.position_PropertyChanged;
                }
                toolBaseProperty = OwnerCommand.Statement.GetProperty("ExternalTCP");
                if (toolBaseProperty != null)
                {
                    toolBaseProperty.PropertyChanged += this.position_PropertyChanged;
                }
                // Reads the point back from the frame, so on this path the frame and the statement
                // properties overwrite the coordinates, numbers and flag held so far.
                this.GetParameterFromStatement();
                return;
            }

            // First-time setup runs under the flag, so the property and frame writes below don't
            // trigger the handlers.
            UpdatingParameter = true;
            // The name property is hidden and read-only; it is the marker the branch above looks
            // for on the next call.
            propn = posStatement.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly) as IProperty<string>;
            propn.Name = name + "_Name";
            propn.IsVisible = false;
            propn.TabHeader = Tab;
            propn.Value = pnt.name;
            propn.Description = Label;

            if (UseE6PosVar)
            {
                // Any program position already carrying the point name is deleted and replaced by
                // one built from the point, so old coordinates under that name are not reused.
                IPositionFrame pos = OwnerCommand.Jobmap.Robot.Program.Positions.FirstOrDefault(x => x.Name == pnt.name);
                if (pos != null)
                {
                    OwnerCommand.Jobmap.Robot.Program.DeletePosition(pos);
                }
                pos = OwnerCommand.Jobmap.Robot.Program.CreatePosition(pnt.name);
                cksHelpers.FillFromRslPoint(pos, pnt.rslPoint);
                pos.Name = pnt.name;
                pos.TransformationChanged += this.position_TransformationChanged;
                IList<IProperty> lstProps = pos.Properties;
                foreach (IProperty prop in lstProps)
                {
                    prop.PropertyChanged += position_PropertyChanged;
                }
                this.PositionFrame = pos;
                // Added to the statement only if it isn't there already, so no duplicate entry is
                // made.
                if (!posStatement.Positions.Contains(pos))
                {
                    posStatement.AddPositionFromProgram(pos);
                }
            }
            if (UseFDatVar)
            {
                // Base and Tool are set to the frames for the point's base and tool numbers;
                // ExternalTCP is written only when the property is boolean.
                IProperty fDatProperty = OwnerCommand.Statement.GetProperty("Base");
                if (fDatProperty != null)
                {
                    fDatProperty.Value = OwnerCommand.Jobmap.Robot.Bases.getBaseFrame(pnt.rslPoint.BaseNo);
                    fDatProperty.PropertyChanged += this.position_PropertyChanged;
                }
                fDatProperty = OwnerCommand.Statement.GetProperty("Tool");
                if (fDatProperty != null)
                {
                    fDatProperty.Value = OwnerCommand.Jobmap.Robot.Tools.getToolFrame(pnt.rslPoint.ToolNo);
                    fDatProperty.PropertyChanged += this.position_PropertyChanged;
                }
                fDatProperty = OwnerCommand.Statement.GetProperty("ExternalTCP");
                if (fDatProperty is IProperty<bool>)
                {
                    fDatProperty.Value = pnt.rslPoint.ExternalTCP;
                    fDatProperty.PropertyChanged += this.position_PropertyChanged;
                }
            }
            this.UpdatingParameter = false;
        }

        /// <summary>
        /// Rebuilds the point from the frame and from the statement's Base, Tool and ExternalTCP
        /// properties. Returns false when the flag is set or there is no frame, and true otherwise,
        /// whether or not anything changed.
        /// </summary>
        protected override Boolean GetParameterFromStatement()
        {
            if (UpdatingParameter)
            {
                return false;
            }

            rNamedRslPoint pnt = this.NamedRslPoint;

            IPositionFrame pos = this.PositionFrame;
            if (pos == null)
            {
                return false;
            }

            // Coordinates come from the frame's transformation in its reference; status and turn
            // are computed from the frame by the two calls below.
            rFrame frame = pos.TransformationInReference.GetFrame();
            pnt.rslPoint.e6pos.x = frame.X;
            pnt.rslPoint.e6pos.y = frame.Y;
            pnt.rslPoint.e6pos.z = frame.Z;
            pnt.rslPoint.e6pos.a = frame.A;
            pnt.rslPoint.e6pos.b = frame.B;
            pnt.rslPoint.e6pos.c = frame.C;
            pnt.rslPoint.S = pos.GetKrcConfigNr();
            pnt.rslPoint.T = pos.GetKrcTurnFromJoints();
            // Joint values fill axes A1 to A6 from indices 0 to 5 and external axes E1 to E6 from
            // indices 6 to 11, and missing entries become 0. A frame with 8 joint values sets E1
            // and E2 and zeroes E3 to E6.
            pnt.rslPoint.A1 = (pos.JointValues.Count > 0) ? pos.JointValues[0] : 0;
            pnt.rslPoint.A2 = (pos.JointValues.Count > 1) ? pos.JointValues[1] : 0;
            pnt.rslPoint.A3 = (pos.JointValues.Count > 2) ? pos.JointValues[2] : 0;
            pnt.rslPoint.A4 = (pos.JointValues.Count > 3) ? pos.JointValues[3] : 0;
            pnt.rslPoint.A5 = (pos.JointValues.Count > 4) ? pos.JointValues[4] : 0;
            pnt.rslPoint.A6 = (pos.JointValues.Count > 5) ? pos.JointValues[5] : 0;
            pnt.rslPoint.e6pos.E1 = (pos.JointValues.Count > 6) ? pos.JointValues[6] : 0;
            pnt.rslPoint.e6pos.E2 = (pos.JointValues.Count > 7) ? pos.JointValues[7] : 0;
            pnt.rslPoint.e6pos.E3 = (pos.JointValues.Count > 8) ? pos.JointValues[8] : 0;
            pnt.rslPoint.e6pos.E4 = (pos.JointValues.Count > 9) ? pos.JointValues[9] : 0;
            pnt.rslPoint.e6pos.E5 = (pos.JointValues.Count > 10) ? pos.JointValues[10] : 0;
            pnt.rslPoint.e6pos.E6 = (pos.JointValues.Count > 11) ? pos.JointValues[11] : 0;

            // A missing Base or Tool property maps to number 0; otherwise the robot's base or tool
            // list turns the frame into its data number.
            IProperty baseProperty = OwnerCommand.Statement.GetProperty("Base");
            if (baseProperty == null)
            {
                pnt.rslPoint.BaseNo = 0;
            }
            else
            {
                pnt.rslPoint.BaseNo = OwnerCommand.Jobmap.Robot.Bases.GetBaseDataNr(baseProperty.Value as IRobotFrame);
            }

            IProperty toolProperty = OwnerCommand.Statement.GetProperty("Tool");
            if (toolProperty == null)
            {
                pnt.rslPoint.ToolNo = 0;
            }
            else
            {
                pnt.rslPoint.ToolNo = OwnerCommand.Jobmap.Robot.Tools.GetToolDataNr(toolProperty.Value as IRobotFrame);
            }

            IProperty toolflangProperty = OwnerCommand.Statement.GetProperty("ExternalTCP");
            // Only a boolean ExternalTCP property is read; anything else counts as false.
            if (!(toolflangProperty is IProperty<Boolean>))
            {
                pnt.rslPoint.ExternalTCP = false;
            }
            else
            {
                pnt.rslPoint.ExternalTCP = (Boolean)toolflangProperty.Value;
            }

            pnt.name = pos.Name;
            // Only a real change is stored and pushed on, so a frame event that changes nothing
            // doesn't rewrite the robot variables. A changed name rebinds references in
            // UpdatePoint before UpdateParameterVariableInRobot creates any variables missing
            // under the new name, and the name property is updated last.
            if (!pnt.Equals(this.NamedRslPoint))
            {
                this.NamedRslPoint = pnt;
                this.UpdateParameterVariableInRobot();

                IProperty propn = OwnerCommand.Statement.GetProperty(name + "_Name");
                if (propn != null)
                {
                    propn.Value = this.NamedRslPoint.name;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the point into the statement in order: first the name property, then (with
        /// UseFDatVar) Base, Tool and ExternalTCP, then (with UseE6PosVar) the frame's pose and
        /// name. It returns false without writing when the flag is set or the name property is
        /// missing. It also returns false, after the earlier writes, when the frame is needed but
        /// absent.
        /// </summary>
        public override Boolean SaveParameterInStatement()
        {
            if (UpdatingParameter)
            {
                return false;
            }

            // Held while writing. Handlers fired by these writes either return at once or end in
            // UpdatePoint and UpdateParameterVariableInRobot, which also return under the flag, so
            // nothing is read back.
            UpdatingParameter = true;

            IProperty propn = OwnerCommand.Statement.GetProperty(name + "_Name");
            if (propn == null)
            {
                // Each early return clears the flag first; leaving it set would block every later
                // update of this parameter.
                UpdatingParameter = false;
                return false;
            }

            propn.Value = NamedRslPoint.name;

            if (UseFDatVar)
            {
                IProperty baseProperty = OwnerCommand.Statement.GetProperty("Base");
                if (baseProperty != null)
                {
                    baseProperty.Value = OwnerCommand.Jobmap.Robot.Bases.getBaseFrame(NamedRslPoint.rslPoint.BaseNo);
                }
                IProperty toolProperty = OwnerCommand.Statement.GetProperty("Tool");
                if (toolProperty != null)
                {
                    toolProperty.Value = OwnerCommand.Jobmap.Robot.Tools.getToolFrame(NamedRslPoint.rslPoint.ToolNo);
                }
                IProperty toolflangProperty = OwnerCommand.Statement.GetProperty("ExternalTCP");
                if (toolflangProperty != null && toolflangProperty is IProperty<bool>)
                {
                    toolflangProperty.Value = NamedRslPoint.rslPoint.ExternalTCP;
                }
            }

            if (UseE6PosVar)
            {
                if (this.PositionFrame == null)
                {
                    UpdatingParameter = false;
                    return false;
                }
                // The point passes through a controller motion target, and the frame is then
                // filled from that target; the using block disposes the target afterwards.
                using (IMotionTarget target = OwnerCommand.Jobmap.Robot.Controller.CreateTarget())
                {
                    target.putRslPointInMotionTarget(NamedRslPoint.rslPoint, OwnerCommand.Jobmap.Robot);
                    this.PositionFrame.FillFromMotionTarget(target);
                    this.PositionFrame.Name = NamedRslPoint.name;
                }
            }

            UpdatingParameter = false;
            return true;
        }

        /// <summary>
        /// Handles Value changes on the frame's properties and on the statement's Base, Tool and
        /// ExternalTCP properties, and ignores them while the command is updating its parameters.
        /// Each recognised property updates one part of the point and pushes the point to the robot
        /// variables; an unrecognised one re-reads the whole point from the frame.
        /// </summary>
        private void position_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (OwnerCommand.UpdatingParameters)
            {
                return;
            }
            if (sender is IProperty prop && e.PropertyName == "Value")
            {
                // A frame rename is validated first. A rejected name is written back, which raises
                // this event again with the current name, and that pass succeeds because
                // CheckNameChange accepts an unchanged name.
                if (prop.Name == "Name")
                {
                    if (!this.CheckNameChange((string)prop.Value, this.NamedRslPoint.name, true))
                    {
                        prop.Value = this.NamedRslPoint.name;
                        return;
                    }
                    rNamedRslPoint pnt = this.NamedRslPoint;
                    pnt.name = (string)prop.Value;
                    // Assigning the renamed point moves the references to variables under the new
                    // name, and the next call creates any that don't exist yet.
                    this.NamedRslPoint = pnt;
                    this.UpdateParameterVariableInRobot();
                }
                else
                {
                    if (prop.Name == "Base")
                    {
                        rNamedRslPoint pnt = this.NamedRslPoint;
                        pnt.rslPoint.BaseNo = OwnerCommand.Jobmap.Robot.Bases.GetBaseDataNr(prop.Value as IRobotFrame);
                        this.NamedRslPoint = pnt;
                        this.UpdateParameterVariableInRobot();
                    }
                    else if (prop.Name == "Tool")
                    {
                        rNamedRslPoint pnt = this.NamedRslPoint;
                        pnt.rslPoint.ToolNo = OwnerCommand.Jobmap.Robot.Tools.GetToolDataNr(prop.Value as IRobotFrame);
                        this.NamedRslPoint = pnt;
                        this.UpdateParameterVariableInRobot();
                    }
                    else if (prop.Name == "ExternalTCP" && prop is IProperty<Boolean>)
                    {
                        rNamedRslPoint pnt = this.NamedRslPoint;
                        pnt.rslPoint.ExternalTCP = (Boolean)prop.Value;
                        this.NamedRslPoint = pnt;
                        this.UpdateParameterVariableInRobot();
                    }
                    else if (prop.Name == "ReferencePoint")
                    {
                        // A ReferencePoint change is only forwarded as a notification; the point
                        // itself stays as it is.
                        this.NotifyOfPropertyChange("ReferencePoint");
                    }
                    else
                    {
                        this.GetParameterFromStatement();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts an unchanged name at once. Otherwise the name is rejected when the string
        /// extension called below alters it, when its upper-case form equals a home position's
        /// Name, or when a variable named DecPrefix plus the name already exists. Each rejection
        /// shows a message dialog if showdialog is true and returns false.
        /// </summary>
        public Boolean CheckNameChange(string newName, string oldName, Boolean showdialog = true)
        {
            if (oldName == newName)
            {
                return true;
            }
            // Used as a validity test: any difference between the result and newName, including a
            // difference of case, counts as invalid.
            string name = newName.KUKAProgName();
            if (name != newName)
            {
                if (showdialog)
                {
                    Controls.dlgDialog dlg = new Controls.dlgDialog(OwnerCommand.Jobmap.JobMaps.LanguageDatabase, OwnerCommand.Jobmap.JobMaps.Help);

                    dlg.Message1 = "ERR_POINT_NAME_INVALID";
                    dlg.Message2NoTranslation = newName;
                    dlg.Message3 = "";
                    dlg.HelpID = 0;
                    dlg.Buttons = Controls.dlgDialog.dialogButtonsType.Ok;
                    dlg.DialogIcon = Controls.dlgDialog.dialogIconType.Exclamation;
                    dlg.ShowDialog();
                }
                return false;
            }
            // Compared with == against each home position's Name exactly as stored.
            string name2 = name.ToUpperInvariant();
            foreach (RobotHomePositionViewModel hp in OwnerCommand.Jobmap.Robot.HomePositions)
            {
                if (name2 == hp.Name)
                {
                    if (showdialog)
                    {
                        Controls.dlgDialog dlg = new Controls.dlgDialog(OwnerCommand.Jobmap.JobMaps.LanguageDatabase, OwnerCommand.Jobmap.JobMaps.Help);

                        dlg.Message1 = "ERR_POINT_NAME_ALLREADY_EXISTS";
                        dlg.Message2NoTranslation = newName;
                        dlg.Message3 = "";
                        dlg.HelpID = 0;
                        dlg.Buttons = Controls.dlgDialog.dialogButtonsType.Ok;
                        dlg.DialogIcon = Controls.dlgDialog.dialogIconType.Exclamation;
                        dlg.ShowDialog();
                    }
                    return false;
                }
            }
            // Only the first declaration's prefix is checked here.
            if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + name))
            {

                if (showdialog)
                {
                    Controls.dlgDialog dlg = new Controls.dlgDialog(OwnerCommand.Jobmap.JobMaps.LanguageDatabase, OwnerCommand.Jobmap.JobMaps.Help);

                    dlg.Message1 = "ERR_POINT_NAME_ALLREADY_EXISTS";
                    dlg.Message2NoTranslation = newName;
                    dlg.Message3 = "";
                    dlg.HelpID = 0;
                    dlg.Buttons = Controls.dlgDialog.dialogButtonsType.Ok;
                    dlg.DialogIcon = Controls.dlgDialog.dialogIconType.Exclamation;
                    dlg.ShowDialog();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-reads the point when a frame moves, unless the command or this parameter is updating.
        /// A frame other than the current PositionFrame unsubscribes itself, but the read below
        /// still uses the current PositionFrame.
        /// </summary>
        private void position_TransformationChanged(object sender, EventArgs e)
        {
            if (OwnerCommand.UpdatingParameters)
            {
                return;
            }
            var pos = sender as IPositionFrame;
            if (this.UpdatingParameter)
            {
                return;
            }
            if (pos == null)
            {
                return;
            }
            if (pos != this.PositionFrame)
            {
                pos.TransformationChanged -= this.position_TransformationChanged;
            }
            this.GetParameterFromStatement();
        }

        /// <summary>
        /// Tears down the statement links and the variable references. When there is no command or
        /// statement nothing happens, and that includes the reference count cleanup at the end.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (OwnerCommand == null)
            {
                return;
            }
            IStatement stat = OwnerCommand.Statement;
            if (stat == null)
            {
                return;
            }

            // Handlers are removed only from a frame that is still valid.
            if (this.PositionFrame != null && this.PositionFrame.IsValid)
            {
                this.PositionFrame.TransformationChanged -= this.position_TransformationChanged;
                IList<IProperty> lstProps = this.PositionFrame.Properties;
                foreach (IProperty prop in lstProps)
                {
                    prop.PropertyChanged -= this.position_PropertyChanged;
                }
            }

            if (stat is IPositionStatement posStatement && posStatement.IsValid)
            {
                // Positions used by this statement alone are deleted from it and from the program.
                // The program delete is tried only on a still-valid position, and any exception it
                // throws is ignored.
                for (int i = 0; i < posStatement.Positions.Count; i++)
                {
                    IPositionFrame pos = posStatement.Positions[i];
                    if (pos.Statements.Count == 1 && pos.Statements[0] == posStatement)
                    {
                        posStatement.DeletePosition(pos);
                        try
                        {
                            if (pos.IsValid)
                            {
                                posStatement.Routine.Program.DeletePosition(pos);
                            }
                        }
                        catch { };
                        // Steps the index back after a deletion, assuming Positions shrank by one.
                        // With [P1, P2] and P1 deleted at i = 0, i returns to 0, and P2, now at
                        // index 0, is checked next.
                        i--;
                    }
                }
            }
            IProperty fDatProperty = stat.GetProperty("Base");
            if (fDatProperty != null)
            {
                fDatProperty.PropertyChanged -= this.position_PropertyChanged;
            }
            fDatProperty = stat.GetProperty("Tool");
            if (fDatProperty != null)
            {
                fDatProperty.PropertyChanged -= this.position_PropertyChanged;
            }
            fDatProperty = stat.GetProperty("ExternalTCP");
            if (fDatProperty != null)
            {
                fDatProperty.PropertyChanged -= this.position_PropertyChanged;
            }
            // Forcing AutoCleanUp on makes the cleanup remove any variable whose count reaches 0.
            AutoCleanUp = true;
            CleanupRobotVariableReferenceCount();
        }

    }
}
