/*
 * Binds a command parameter to a named robot variable and mirrors that name into a string property
 * called name + "_Name" on the owner command's statement. Whenever the stored name changes, the
 * parameter moves its reference count and its PropertyChanged subscription to the robot variable
 * keyed by DecPrefix + name. LoadFromIni picks a name and then creates or attaches the statement
 * property. Edits to that property come back through prop_PropertyChanged, which stores the new
 * name and pushes generated code into the robot variable. The shared UpdatingParameter flag stops
 * these paths from re-entering each other, and Dispose unhooks the handlers and forces cleanup.
 * rNamedRslPoint pairs a name with a point and compares them field by field.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using System.Diagnostics.CodeAnalysis;
using VisualComponents.Create3D.Properties;

// ReSharper disable once CheckNamespace

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    using Helpers;
    using ViewModels;

    /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    [SuppressMessage("ReSharper", "IntroduceOptionalParameters.Global")]
    public class CDeclarationParameter : CParameter
    {
        /// <summary>
        /// Current declaration; both Value and DeclarationInfo read it, and only
        /// UpdateDeclaration(rDeclarationInfo) writes it.
        /// </summary>
        private rDeclarationInfo m_ValueDeclaration;

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public CDeclarationParameter(ParCmd2Base ownerCommand) : base(ownerCommand) {}

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public string DecMapping { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public string DecUniqueTemplate { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public string DecType { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public string DecPrefix { get; set; }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override object Value
        {
            get { return m_ValueDeclaration; }
            set
            {
                // Every write is routed through UpdateDeclaration so robot variable references
                // follow the name; a value of another type fails the cast.
                UpdateDeclaration((rDeclarationInfo) value);
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public rDeclarationInfo DeclarationInfo
        {
            get { return m_ValueDeclaration; }
            // Goes through Value so the same reference bookkeeping and notifications apply.
            set { Value = value; }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void UpdateDeclaration(rDeclarationInfo di)
        {
            // While the flag is set the incoming declaration is silently dropped, not queued.
            if (UpdatingParameter) return;
            UpdatingParameter = true;

            // Check if name has changed
            if (string.IsNullOrEmpty(di.name))
            {
                // An empty or null name is rejected: the flag is cleared, the stored declaration
                // stays as it was, and no notification is raised.
                UpdatingParameter = false;
                return;
            }

            // Reference bookkeeping only runs on a case-sensitive name change; re-applying the
            // same name just stores it and notifies.
            if (!string.Equals(m_ValueDeclaration.name, di.name))
            {
                // A blank old name, as on first assignment, holds no reference to release.
                if (!string.IsNullOrWhiteSpace(m_ValueDeclaration.name))
                {
                    rDeclarationInfo old = m_ValueDeclaration;
                    // Variables are keyed by prefix plus name, so with prefix "p" and name "Home"
                    // the key is "pHome".
                    if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + old.name))
                    {
                        RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + old.name];
                        // Releases this parameter's hold on the old variable and stops listening
                        // to it; auto cleanup removes the variable once no one references it.
                        rv.decrementReferenceCount();
                        rv.PropertyChanged -= RobotVariable_PropertyChanged;
                        // Do cleanup if in auto cleanup mode
                        if (AutoCleanUp && rv.ReferenceCount == 0)
                            OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
                    }
                }

                // Only an already existing variable is referenced here; a missing one is created
                // and referenced later by UpdateParameterVariableInRobot.
                if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + di.name))
                {
                    OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + di.name].incrementReferenceCount();
                    OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + di.name].PropertyChanged += RobotVariable_PropertyChanged;
                }
            }

            // Update declaration
            m_ValueDeclaration = di;

            // Raised while the flag is still set, so handlers that route back into Value are
            // ignored.
            NotifyOfPropertyChange(() => Value);
            NotifyOfPropertyChange(() => DeclarationInfo);

            UpdatingParameter = false;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void RobotVariable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores changes this parameter causes itself, such as rv.Value being set in
            // UpdateParameterVariableInRobot.
            if (UpdatingParameter) return;
            RobotVariable rv = sender as RobotVariable;
            if (rv == null) return;
            // This is called even if we have been disposed, so remove from PropertyChanged!!
            if (OwnerCommand == null || OwnerCommand.Jobmap == null)
            {
                // The handler can outlive its owner, so it detaches itself the first time it fires
                // without one.
                rv.PropertyChanged -= RobotVariable_PropertyChanged;
                return;
            }

            // Only Value changes propagate, and every parameter of the owner command gets the
            // variable, including this one, whose override does nothing.
            if (e.PropertyName == "Value")
            {
                foreach (CParameter par in OwnerCommand.Parameters)
                    par.UpdateParameterFromRobotVariable(rv);
            }
        }
        
        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public void UpdateDeclaration()
        {
            // Re-applying the current value with an unchanged name leaves reference counts alone
            // and only raises notifications.
            if (Type != eParType.eDeclarationName)
                return;
            UpdateDeclaration((rDeclarationInfo)Value);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public string GetNewName(string defaultname = "", string[] excludenames = null, string[] includenames = null)
        {
            // Any exception, for example from a missing owner chain, yields an empty name, which
            // UpdateDeclaration then ignores.
            try
            {
                // A blank default falls back to the current declaration name.
                if (string.IsNullOrWhiteSpace(defaultname))
                    defaultname = DeclarationInfo.name;
                return OwnerCommand.Jobmap.Robot.RobotVariables.GetNextVariableName(DecType, defaultname, excludenames, includenames);
            }
            catch
            {
                return string.Empty;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override void LoadFromIni(IniFile ini, string parSection)
        {
            // Order matters: DecType must be read before the prefix is derived, the prefix must
            // exist before DeclarationInfo is set, because the lookup uses DecPrefix + name, and
            // the statement property is seeded from the name just set.
            LoadFromIniNoCreate(ini, parSection);
            DecUniqueTemplate = ini.ReadIniString(parSection, "DeclarationUniqueTemplate", "");
            DecType = ini.ReadIniString(parSection, "DeclarationType", "");
            DecPrefix = OwnerCommand.Jobmap.Robot.RobotVariables.getPrefixFromType(DecType);
            rDeclarationInfo di = new rDeclarationInfo
            {
                name = GetNewName(ini.ReadIniString(parSection, "ValueName", "")),
            };
            DeclarationInfo = di;
            CreateParameterInStatement();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override void UpdateParameterFromRobotVariable()
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override void UpdateParameterFromRobotVariable(RobotVariable rv)
        {
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override void UpdateParameterVariableInRobot()
        {
            // Re-entrancy guard; the PropertyChanged raised by rv.Value below is ignored because
            // of it.
            if (UpdatingParameter) return;
            UpdatingParameter = true;

            rDeclarationInfo info = DeclarationInfo;
            // A missing variable is handled as null below.
            RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + info.name];
            string value, initvalue;
            // Only the generated value text is used here; the init text is discarded.
            OwnerCommand.GenerateCode(out value, out initvalue, DeclarationMapping, "", false);
            if (rv == null)
            {
                // New variables are created as local with the generated value; this path takes the
                // reference that UpdateDeclaration skipped because the variable did not exist yet.
                rv = OwnerCommand.Jobmap.Robot.RobotVariables.AddVariable(info.name, DecPrefix, DecType, eDeclarationChoice.eLocal, value, 0);
                if (rv != null)
                {
                    rv.incrementReferenceCount();
                    rv.PropertyChanged += RobotVariable_PropertyChanged;
                }
            }
            else if (rv.Choicetype != eDeclarationChoice.eGlobal && !value.Contains("__"))
            {
                // Reached only for a non-global variable whose generated value has no "__"; global
                // variables and such values keep their current value.
                rv.Value = value;
            }

            UpdatingParameter = false;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void CleanupRobotVariableReferenceCount()
        {
            // Each link is checked because this runs from Dispose, when the owner chain may
            // already be torn down.
            if (OwnerCommand == null || OwnerCommand.Jobmap == null || OwnerCommand.Jobmap.Robot == null || OwnerCommand.Jobmap.Robot.RobotVariables == null)
                return;
            // Releases the reference taken under the current name by UpdateDeclaration or
            // UpdateParameterVariableInRobot.
            RobotVariable rv = OwnerCommand.Jobmap.Robot.RobotVariables[DecPrefix + DeclarationInfo.name];
            if (rv != null)
            {
                rv.decrementReferenceCount();
                rv.PropertyChanged -= RobotVariable_PropertyChanged;
                // Do cleanup if in auto cleanup mode
                if (AutoCleanUp && rv.ReferenceCount == 0)
                    OwnerCommand.Jobmap.Robot.RobotVariables.Remove(rv.Fullname);
            }
        }
        
        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        protected override void CreateParameterInStatement()
        {
            if (OwnerCommand == null) return;
            if (OwnerCommand.EncapsulatedObject != OwnerCommand) return;        // This will be created by the disp child class
            IStatement stat = OwnerCommand.Statement;
            if (stat == null) return;
            // If the statement already holds the property, its name is read in rather than
            // overwritten, and the handler is attached to it.
            if ((stat.GetProperty(name + "_Name") as IProperty<string>) != null)
            {
                // Stores the statement's name and creates or updates the robot variable.
                GetParameterFromStatement();
                stat.GetProperty(name + "_Name").PropertyChanged += prop_PropertyChanged;
                return;
            }

            rDeclarationInfo decinfo = (rDeclarationInfo) Value;
            // Otherwise a new visible string property is created, seeded with the current name,
            // tab and label.
            IProperty<string> prop = stat.CreateProperty(typeof (string), PropertyConstraintType.None) as IProperty<string>;
            prop.Name = name + "_Name";
            prop.IsVisible = true;
            prop.TabHeader = Tab;
            prop.Value = decinfo.name;
            prop.Description = Label;
            prop.PropertyChanged += prop_PropertyChanged;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        protected override bool GetParameterFromStatement()
        {
            IStatement stat = OwnerCommand.Statement;
            if (stat == null) return false;
            rDeclarationInfo info = DeclarationInfo; // This assures we always get an valid decinfo

            IProperty pname = stat.GetProperty(name + "_Name");
            if (pname == null) return false;
            // The property text replaces only the name; the Value setter then moves references
            // before the robot variable is updated.
            info.name = pname.Value.ToString();
            Value = info;
            UpdateParameterVariableInRobot();
            return true;
        }
        
        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public override bool SaveParameterInStatement()
        {
            // A call made during another update counts as success and writes nothing.
            if (UpdatingParameter) return true;
            UpdatingParameter = true;

            IStatement stat = OwnerCommand.Statement;
            if (stat == null)
            {
                UpdatingParameter = false;
                return false;
            }
            rDeclarationInfo info = DeclarationInfo;
            IProperty pname = stat.GetProperty(name + "_Name");
            if (pname == null)
            {
                UpdatingParameter = false;
                return false;
            }
            // If this write raises PropertyChanged, prop_PropertyChanged sees the flag still set
            // and ignores it.
            pname.Value = info.name;
            UpdatingParameter = false;
            return true;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProperty prop = sender as IProperty;
            if (prop == null)
                return;
            // Acts only on an outside change, for example renaming "A" to "B" in the statement.
            if (!UpdatingParameter && !string.Equals(DeclarationInfo.name, prop.Value as string))
            {
                rDeclarationInfo decinfo;
                decinfo = new rDeclarationInfo
                {
                    name = (string) prop.Value
                };
                // Stored first so references move to the new variable before deciding which side
                // wins.
                Value = decinfo;

                // Change order of updates, depending on if declaration is used by other commands or not
                if (OwnerCommand.Jobmap.Robot.RobotVariables.IsinCollection(DecPrefix + decinfo.name))
                {
                    // For an existing variable the user chooses: Yes pushes this command's
                    // generated value into it, still subject to the global and "__" rule; No calls
                    // OwnerCommand.UpdateDeclarationVariablesInCommand instead.
                    MessageBoxResult res = VcMessageBox.Show(OwnerCommand.Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_DEC_NAMECHANGE_CHOOSE_SOURCE"), OwnerCommand.Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_DEC_NAMECHANGE"), MessageBoxButton.YesNo, true);
                    if (res == MessageBoxResult.Yes)
                        UpdateParameterVariableInRobot();
                    else
                        OwnerCommand.UpdateDeclarationVariablesInCommand();
                }
                else
                    UpdateParameterVariableInRobot();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        protected override void Dispose(bool disposing)
        {
            // Without an owner command or statement, nothing is unhooked or released.
            if (OwnerCommand == null) return;
            IStatement stat = OwnerCommand.Statement;
            if (stat == null) return;
            IProperty prop = stat.GetProperty(name + "_Name");
            if (prop != null)
                prop.PropertyChanged -= prop_PropertyChanged;
            AutoCleanUp = true;     // When we dispose we want automatic cleanup always
            
            // With AutoCleanUp forced on, a variable whose count reaches zero is removed from the
            // robot.
            CleanupRobotVariableReferenceCount();
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    public struct rNamedRslPoint
    {
        public string name;
        public Types.rRSLPoint rslPoint;

        /////////////////////////////////////////////////////////////////////////////////////////////////////////////////
        public bool EqualsCustom(rNamedRslPoint p)
        {
            // Names match case-insensitively under the invariant culture, so "P1" equals "p1",
            // while every point field must match exactly with ==.
            return 
                string.Equals(name, p.name, StringComparison.InvariantCultureIgnoreCase) && 
                rslPoint.BaseNo == p.rslPoint.BaseNo &&
                rslPoint.ToolNo == p.rslPoint.ToolNo &&
                rslPoint.ExternalTCP == p.rslPoint.ExternalTCP &&
                rslPoint.S == p.rslPoint.S &&
                rslPoint.T == p.rslPoint.T &&
                // x, y, z, a, b, c and E1-E6:
                rslPoint.e6pos.a == p.rslPoint.e6pos.a &&
                rslPoint.e6pos.b == p.rslPoint.e6pos.b &&
                rslPoint.e6pos.c == p.rslPoint.e6pos.c &&
                rslPoint.e6pos.x == p.rslPoint.e6pos.x &&
                rslPoint.e6pos.y == p.rslPoint.e6pos.y &&
                rslPoint.e6pos.z == p.rslPoint.e6pos.z &&
                rslPoint.e6pos.E1 == p.rslPoint.e6pos.E1 &&
                rslPoint.e6pos.E2 == p.rslPoint.e6pos.E2 &&
                rslPoint.e6pos.E3 == p.rslPoint.e6pos.E3 &&
                rslPoint.e6pos.E4 == p.rslPoint.e6pos.E4 &&
                rslPoint.e6pos.E5 == p.rslPoint.e6pos.E5 &&
                rslPoint.e6pos.E6 == p.rslPoint.e6pos.E6;
        }
    }
}
