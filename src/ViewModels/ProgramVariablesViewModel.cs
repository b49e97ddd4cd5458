/*
 * Mirrors the user variables, which are stored as properties on a robot program and its routines,
 * into a keyed, observable list of ProgramVariableViewModel entries, and exposes a sorted view of
 * that list to the UI. initializeProgramVariables scans the program and every routine, then
 * subscribes to container, routine and property events so that later additions, removals and Order
 * changes keep the list current. Dispose undoes those subscriptions and drops the entries. Entries
 * are keyed by the hash code of their IProperty, so every lookup, removal and parent search goes
 * through that hash. The .dat, source and XML readers all create variables through CreateVariable,
 * which validates the name, adds a property and then relies on the event handlers having added the
 * matching entry. The generators write the entries back out, either per routine or as the
 * program's globals.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Services;
using NordaVio.Applications.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// ViewModel containing all program variables of all robots of the current layout
    /// </summary>
    public class ProgramVariablesViewModel : ObservableKeyedCollection<int, ProgramVariableViewModel>, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Source of the program, robot and language database for every scan, lookup and command.
        /// Dispose sets it to null, after which CanExecuteCommand returns false.
        /// </summary>
        private JobMapViewModel m_Jobmap;

        /// <summary>
        /// Constructor with jobmap
        /// </summary>
        /// <param name="jobmap"></param>
        public ProgramVariablesViewModel(JobMapViewModel jobmap)
            : base(pvvm => { return pvvm.Property.GetHashCode(); })
        {
            // The base collection keys each entry by its property's GetHashCode, so one IProperty
            // maps to one entry. The view sorts first by routine name and then by display name.
            m_Jobmap = jobmap;
            //Create and sort the ui view
            ViewSource = new CollectionViewSource();
            ViewSource.SortDescriptions.Add(new SortDescription("RoutineName", ListSortDirection.Ascending));
            ViewSource.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            ViewSource.Source = this;
        }

        /// <summary>
        /// InitializeProgramVariables will initialize the Program and Routine properties with the owner
        /// of the two, so that the name of the property can be assembled Robotname:Routinename:Propertyname.
        /// can be searched in the global and routine collections so that the names of the propeties can be changed.
        /// need the two steps - initilaize and depositialize in a kind of two way binding
        ///      once we change a property we need to inform the higher instance for a change
        ///      once we change the routines and globals we need to refresh the properties
        ///      when the routine is deleted the properties still stay alive, unfortunately
        /// </summary>
        public void initializeProgramVariables()
        {
            // Without a jobmap or program nothing is hooked, and Dispose later skips the unhooking
            // as well.
            if ((m_Jobmap != null) && (m_Jobmap.Program != null))
            {
                // The program's Name property gets a negative Order, so IsProgramVariable never
                // treats it as a user variable.
                m_Jobmap.Program.GetProperty("Name").Order = -2;

                AddRemoveProgramVariablesFromKukasim();
                // Each handler is removed before it is added, so running this method more than
                // once still leaves exactly one subscription per event.
                m_Jobmap.Program.PropertyContainerChanged -= Program_PropertyContainerChanged;
                m_Jobmap.Program.PropertyContainerChanged += Program_PropertyContainerChanged;
                // a dirty hack needed because routines dont send it correctly
                m_Jobmap.Program.RoutineAdded -= (Program_RoutineAdded);
                // Routines added later are hooked, and routines being removed are unhooked,
                // through these handlers, so their variables enter or leave the list with them.
                m_Jobmap.Program.RoutineAdded += (Program_RoutineAdded);
                m_Jobmap.Program.RoutineRemoving -= (Program_RoutineRemoving);
                m_Jobmap.Program.RoutineRemoving += (Program_RoutineRemoving);

                // initialise all the already existing routines
                initializePVRoutine(m_Jobmap.Program.MainRoutine);
                // The main routine is not taken from the Routines collection; it is handled by the
                // call just above.
                foreach (IRoutine r in m_Jobmap.Program.Routines)
                {
                    initializePVRoutine(r);
                }
            }
        }

        /// <summary>
        /// Lists the routine's current variables, then watches the routine so that any change to
        /// its property set triggers a rescan.
        /// </summary>
        private void initializePVRoutine(IRoutine routine)
        {
            AddRemoveProgramVariablesFromKukasimRoutine(routine);
            routine.PropertyContainerChanged -= (Routine_PropertyContainerChanged);
            routine.PropertyContainerChanged += (Routine_PropertyContainerChanged);
        }

        /// <summary>
        /// Inverse of initializePVRoutine: drops the routine's entries and stops watching it. A
        /// null routine is ignored.
        /// </summary>
        private void deInitializePVRoutine(IRoutine routine)
        {
            if (routine == null)
            {
                return;
            }
            RemoveAllProgramVariablesFromKukasimRoutine(routine);
            routine.PropertyContainerChanged -= (Routine_PropertyContainerChanged);
        } //deInitializePVRoutine


        private void deInitializePVGlobal()
        {
            // Does nothing when no program is attached, so it can be called on an instance that
            // was never initialised.
            if ((m_Jobmap == null) || (m_Jobmap.Program == null))
            {
                return;
            }

            // Counterpart of initializeProgramVariables: removes the global entries first, then
            // detaches the three program handlers.
            RemoveAllProgramVariablesFromKukasimGobal();
            m_Jobmap.Program.PropertyContainerChanged -= (Program_PropertyContainerChanged);
            m_Jobmap.Program.RoutineAdded -= (Program_RoutineAdded);
            m_Jobmap.Program.RoutineRemoving -= (Program_RoutineRemoving);
        }

        /// <summary>
        /// This methods does the filling of the internal list of variables
        /// It loops through the properties of the program, which are the global variables. They store the routine name.
        /// </summary>
        private void AddRemoveProgramVariablesFromKukasim()
        {
            if ((m_Jobmap == null) || (m_Jobmap.Program == null))
            {
                return;
            }

            // dictionary of the ones still alive, so that we can remove them after the upgrade ...
            var p_UnHandledVariables = this.Where(p => string.Equals(p.RoutineName, "*GLOBAL*", StringComparison.InvariantCultureIgnoreCase)).ToDictionary(p => p.Property.GetHashCode());

            // loop through all alive variables
            var p_Properties = m_Jobmap.Program.Properties;
            // The candidate set starts with every entry whose routine name is *GLOBAL*. Each
            // property still found on the program is struck off, so whatever remains has gone from
            // the program. For example, with globals A and B listed and only A left on the
            // program, B is removed and disposed below.
            foreach (var p in p_Properties)
            {
                // Properties with a negative Order are not variables yet. They are watched so that
                // a later change of Order to zero or more turns them into entries.
                if (IsProgramVariable(p))
                {
                    if (!Contains(p.GetHashCode()))
                    {
                        // we are notified when they rename the property and we we would not be able to find the correct entry with the new name ...
                        this.Add(new ProgramVariableViewModel(p, this));
                    }
                    // Struck off whether the entry was just added or already existed.
                    p_UnHandledVariables.Remove(p.GetHashCode());
                }
                else
                {
                    //store the property temporarily
                    p.PropertyChanged -= (NonProgramVariableProperty_PropertyChanged);
                    p.PropertyChanged += (NonProgramVariableProperty_PropertyChanged);
                }
            }
            // remove the global variables which have not been seen, seems they have been deleted in Kukasim
            foreach (var v in p_UnHandledVariables)
            {
                // Removed by key and then disposed; the list disposes every entry it drops.
                this.Remove(v.Key);
                v.Value.Dispose();
            }
        } //AddRemoveProgramVariablesFromKukasim


        /// <summary>
        /// This methods does the filling of the internal list of variables
        /// </summary>
        private void AddRemoveProgramVariablesFromKukasimRoutine(IRoutine routine)
        {
            if (routine == null)
            {
                return;
            }

            // dictionary of the ones still alive, so that we can remove them after the upgrade ...
            var p_UnHandledVariables = this.Where(p => (p.PropertyParent == null) || (p.PropertyParent.Equals(routine))).ToDictionary(p => p.Property.GetHashCode());

            // loop through all alive variables
            var p_Properties = routine.Properties;
            // Candidates for removal are this routine's entries plus any entry with no parent
            // container. Such orphaned entries are also dropped on a routine rescan unless one of
            // the routine's properties matches them.
            foreach (var p in p_Properties)
            {
                if (IsProgramVariable(p))
                {
                    if (!Contains(p.GetHashCode()))
                    {
                        // we are notified when they rename the property and we we would not be able to find the correct entry with the new name ...
                        this.Add(new ProgramVariableViewModel(p, this));
                    }
                    else
                    {
                        // Only entries that already existed are in the candidate set, so a newly
                        // added entry needs no striking off.
                        p_UnHandledVariables.Remove(p.GetHashCode());
                    }
                }
                else
                {
                    //store the property temporarily
                    p.PropertyChanged -= (NonProgramVariableProperty_PropertyChanged);
                    p.PropertyChanged += (NonProgramVariableProperty_PropertyChanged);
                }
            }
            // remove the variables which have not been seen, seems they have been deleted in Kukasim
            foreach (var v in p_UnHandledVariables)
            {
                this.Remove(v.Key);
                v.Value.Dispose();
            }
        } //AddRemoveProgramVariablesFromKukasimRoutine

        /// <summary>
        /// Removes all variables of the routine from the internal list
        /// </summary>
        private void RemoveAllProgramVariablesFromKukasimRoutine(IRoutine routine)
        {
            if (routine == null)
            {
                return;
            }

            // loop through all alive variables
            var p_Properties = routine.Properties;
            foreach (var p in p_Properties)
            {
                // Works from the routine's current properties: each one that has an entry is
                // removed and disposed, and the rest lose the Order watcher.
                if (Contains(p.GetHashCode()))
                {
                    var entry = this[p.GetHashCode()];
                    this.Remove(entry);
                    entry.Dispose();
                }
                else
                {
                    //lose the property temporarily
                    p.PropertyChanged -= (NonProgramVariableProperty_PropertyChanged);
                }
            }
        } //RemoveAllProgramVariablesFromKukasimRoutine



        /// <summary>
        /// Removes all global variables of the program from the internal list
        /// </summary>
        private void RemoveAllProgramVariablesFromKukasimGobal()
        {
            if ((m_Jobmap == null) || (m_Jobmap.Program == null))
            {
                return;
            }

            // loop through all alive variables
            var p_Properties = m_Jobmap.Program.Properties;
            foreach (var p in p_Properties)
            {
                // Same walk as for a routine, but over the program's global properties.
                if (Contains(p.GetHashCode()))
                {
                    var entry = this[p.GetHashCode()];
                    this.Remove(entry);
                    entry.Dispose();
                }
                else
                {
                    //lose the property temporarily
                    p.PropertyChanged -= (NonProgramVariableProperty_PropertyChanged);
                }
            }
        } //RemoveAllProgramVariablesFromKukasimGobal



        /// <summary>
        /// this is important as the list is dynamic
        /// </summary>
        private void Program_PropertyContainerChanged(object sender, EventArgs e)
        {
            // Any change to the program's property set triggers a full rescan of the globals.
            AddRemoveProgramVariablesFromKukasim();
        }

        public void NonProgramVariableProperty_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Fires for every change on a watched non-variable property. Only once its Order has
            // become zero or more is it turned into an entry, and the watcher is removed at that
            // point so the property is added only once.
            IProperty p_ChangedProperty = sender as IProperty;
            if ((p_ChangedProperty != null) && (IsProgramVariable(p_ChangedProperty)))
            {
                p_ChangedProperty.PropertyChanged -= (NonProgramVariableProperty_PropertyChanged);
                this.Add(new ProgramVariableViewModel(p_ChangedProperty, this));
            }
        }

        private void Program_RoutineRemoving(object sender, RoutineRemovingEventArgs e)
        {
            // Walks e.Routine's current properties to find and drop its entries, then stops
            // listening to that routine.
            deInitializePVRoutine(e.Routine);
        }

        private void Program_RoutineAdded(object sender, RoutineAddedEventArgs e)
        {
            initializePVRoutine(e.Routine);
        }

        private void Routine_PropertyContainerChanged(object sender, EventArgs e)
        {
            // The sender is the routine itself. If it is not an IRoutine, the rescan receives null
            // and returns at once.
            AddRemoveProgramVariablesFromKukasimRoutine(sender as IRoutine);
        }

        public JobMapViewModel JobMap { get { return m_Jobmap; } }

        // not from interface
        public string Name { get { return "4ProgramVariables"; } }
        /// <summary>
        /// Localized text looked up under PATH_VARIABLES; it reads through m_Jobmap.
        /// </summary>
        public string ImageSvg { get { return m_Jobmap.JobMaps.LanguageDatabase.GetStr("PATH_VARIABLES"); } }
        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Sorted view over this collection, set up in the constructor; ReSort refreshes it.
        /// </summary>
        public CollectionViewSource ViewSource { get; set; }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Skips unhooking when nothing was initialised. m_Jobmap is cleared either way, so a
            // second Dispose does nothing more.
            if ((m_Jobmap != null) && (m_Jobmap.Program != null))
            { // we might not be initaited before a dispose call is issues, when the history is unrolled
                deInitializePVGlobal();
                // deinitialise all the already existing routines
                deInitializePVRoutine(m_Jobmap.Program.MainRoutine);
                foreach (IRoutine r in m_Jobmap.Program.Routines)
                {
                    deInitializePVRoutine(r);
                }
            }
            m_Jobmap = null;
        } //Dispose()

        /// <summary>
        /// Register as a listener on this collection of variables
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyOfPropertyChange([CallerMemberName] string propertyName = "")
        {
            // Raises PropertyChanged with the calling member's name, which the CallerMemberName
            // attribute fills in.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resort the current Collection, as after adding a variable, the order of the elements will have changed!
        /// </summary>
        public void ReSort()
        {
            // Re-applies the routine-then-display-name sort to the view.
            ViewSource.View.Refresh();
        }

        /// <summary>
        /// A property is a program variable if its order is not negative
        /// </summary>
        private static bool IsProgramVariable(IProperty p)
        {
            // Order separates bookkeeping properties (negative, such as the program Name at -2)
            // from user variables; CreateVariable gives new variables 100.
            return p.Order >= 0;
        }

        /// <summary>
        /// Builds the context menu for the program variables
        /// </summary>
        /// <returns></returns>
        internal ContextMenu GetContextMenu()
        {
            // Builds two items, add and delete all, each with localized text, an SVG icon and the
            // icon path as Tag. Both commands are gated by CanExecuteCommand.
            ContextMenu p_CMenu = new ContextMenu();

            var p_ldb = m_Jobmap.JobMaps.LanguageDatabase;
            var p_CMI = new MenuItem();

            p_CMI.Header = p_ldb.GetStr("LBL_ADD_VARIABLE");
            p_CMI.Command = getAddVariableCommand();
            p_CMI.Icon = p_ldb.getSVGPath("PATH_PLUS");
            p_CMI.Tag = p_ldb.GetStr("PATH_PLUS");
            p_CMenu.Items.Add(p_CMI);

            p_CMI = new MenuItem();
            p_CMI.Header = p_ldb.GetStr("BTN_DELETE_ALL");
            p_CMI.Command = getDeleteAllVariablesCommand();
            p_CMI.Icon = p_ldb.getSVGPath("PATH_MNU_DELETE");
            p_CMI.Tag = p_ldb.GetStr("PATH_MNU_DELETE");
            p_CMenu.Items.Add(p_CMI);

            return p_CMenu;
        } //GetContextMenu()

        public ICommand getAddVariableCommand()
        {
            // A new RelayCommand is built on each call, and it is enabled only while
            // CanExecuteCommand holds.
            return new RelayCommand(param => this.AddVariable(), param => CanExecuteCommand());
        }

        public ICommand getDeleteAllVariablesCommand()
        {
            return new RelayCommand(param => this.DeleteAllVariables(), param => CanExecuteCommand());
        }

        private bool CanExecuteCommand()
        {
            // Requires a jobmap that is initialised and needs no upgrade, and a simulation that is
            // not running. After Dispose m_Jobmap is null, so the first test already fails.
            return (m_Jobmap != null) && (m_Jobmap.IsInitialised) && !m_Jobmap.NeedsUpgrade && (!m_Jobmap.JobMaps.LANDALIASim.Simulation.IsRunning);
        }

        public void AddVariable()
        {
            // Opens a non-modal add window owned by the main window, with this list as its data
            // context.
            if (!m_Jobmap.IsInitialised)
            {
                return;
            }

            AddProgramVariableView p_V = new AddProgramVariableView(this, null);
            p_V.DataContext = this;
            p_V.Owner = Application.Current.MainWindow;
            p_V.Activate();
            p_V.Show();
        }

        /// <summary>
        /// remove all variables from the list, needed for example for switching of scripts
        /// </summary>
        public void DeleteAllVariables()
        {
            // need to enumerate this, because the collecion changes as we iterate over it!
            var p_Variables = this.ToList();
            foreach (var var in p_Variables)
            {
                var.Delete();
            }
        }

        /// <summary>
        /// This method can me used to check if a name is ok for a proposed variable name
        /// </summary>
        /// <param name="name">the name to check</param>
        /// <returns>ture if the name is ok, else false</returns>
        public bool IsValidVariableName(string name, string routinename)
        {
            // The routine name is resolved first. A name that matches no routine, such as
            // *GLOBAL*, yields null, and the name is then checked in global scope.
            IRoutine r = findRoutine(routinename);
            return IsValidVariableName(name, r, null);
        }

        private IRoutine findRoutine(string routinename)
        {
            // The main routine matches case-insensitively, while other routines match only by
            // exact, case-sensitive name. No match returns null, which callers treat as the
            // program's global scope.
            if (string.Equals(routinename, m_Jobmap.Program.MainRoutine.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return m_Jobmap.Program.MainRoutine;
            }
            else
            {
                return m_Jobmap.Program.Routines.FirstOrDefault(r => string.Equals(r.Name, routinename));
            }
        }

        /// <summary>
        /// This method can me used to check if a name is ok for a proposed variable name
        /// This method is meant to check a rename call, which should only be valid if it is being renamed as its old self
        /// </summary>
        /// <param name="name">the name to check</param>
        /// <returns>ture if the name is ok, else false</returns>
        public bool IsValidVariableName(string name, IProperty prop)
        {
            // Rename check: the scope comes from the property's own container, and a clash with
            // the property itself is ignored.
            return IsValidVariableName(name, null, prop);
        }

        /// <summary>
        /// Is the variable valid in this global space, i.e. not existing in any other scope which matters
        /// </summary>
        /// <param name="name"></param>
        /// <param name="prop"></param>
        /// <returns></returns>
        private bool IsValidVariableName(string name, IRoutine routine = null, IProperty prop = null)
        {
            //not complying with the LANDALIA rules
            if (!Strings.IsKUKAProgName(name))
            {
                return false;
            }

            // All comparisons below ignore case, and a same-named property counts as a clash
            // unless it is the renamed one (same hash). Globals are always checked. A
            // routine-scoped name is then checked only against its own routine, while a global
            // name is checked against the main routine and every routine. For example, with
            // Counter local to routine Pick, adding counter to routine Place passes, but adding it
            // as a global fails.
            string p_Name = name;

            // as this is the global scope, we need to be aware of all the names in the scripts
            // all the existing global variables
            foreach (var s in this.JobMap.Program.Properties)
            {
                if (p_Name.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // found one of the same name, check if this is not the request one
                    if ((prop == null) || (s.GetHashCode() != prop.GetHashCode()))
                    {
                        return false;
                    }
                }
            }

            // check the parent one if it exists
            var p_RoutineParent = routine;
            if (p_RoutineParent == null)
            {
                // With no routine given, the parent of the renamed property decides the scope. For
                // a global this is the program, which is not an IRoutine, so the global branch
                // runs.
                p_RoutineParent = GetPropertyParent(prop, m_Jobmap.Program) as IRoutine;
            }

            if (p_RoutineParent != null)
            {
                // as this is a routine, local scope, we need to be aware of all the names in the scripts
                // all the existing PARENT variables
                foreach (var s in p_RoutineParent.Properties)
                {
                    if (p_Name.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // found one of the same name, check if this is not the request one
                        if ((prop == null) || (s.GetHashCode() != prop.GetHashCode()))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                // as this is a global request, we need to be aware of all the names in the scripts
                // all the existing MAIN ROUTINE variables
                foreach (var s in this.JobMap.Program.MainRoutine.Properties)
                {
                    if (p_Name.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // found one of the same name, check if this is not the request one
                        if ((prop == null) || (s.GetHashCode() != prop.GetHashCode()))
                        {
                            return false;
                        }
                    }
                }

                // as this is a global request, we need to be aware of all the names in the scripts
                // all the existing routines variables
                foreach (var r in this.JobMap.Program.Routines)
                {
                    foreach (var s in r.Properties)
                    {
                        if (p_Name.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // found one of the same name, check if this is not the request one
                            if ((prop == null) || (s.GetHashCode() != prop.GetHashCode()))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            //check robot variables
            foreach (var rv in this.JobMap.Robot.RobotVariables.Variables)
            {
                // Robot-defined variables block the name by Fullname even on a rename, because
                // prop is not consulted here.
                if (rv.Fullname.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        public object GetPropertyParent(IProperty prop, IProgram program)
        {
            // Finds a property's container by hash, searching the program first, then the main
            // routine, then each routine. It returns null if nothing matches or if an argument is
            // null. SingleOrDefault expects at most one matching property per container.
            if ((program == null) || (prop == null))
            {
                return null;
            }

            IProperty s;
            // try the program, if it is not in the owner
            s = program.Properties.SingleOrDefault(x => x.GetHashCode().Equals(prop.GetHashCode()));
            if (s != null)
                return program;

            // try the mainroutine, if it is not in the owner
            s = program.MainRoutine.Properties.SingleOrDefault(x => x.GetHashCode().Equals(prop.GetHashCode()));
            if (s != null)
                return program.MainRoutine;

            foreach (var r in program.Routines)
            {
                s = r.Properties.SingleOrDefault(x => x.GetHashCode().Equals(prop.GetHashCode()));
                if (s != null)
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Creates a program variable of the given type and name
        /// </summary>
        /// <param name="RoutineName">The name of the routine, in which is should be added</param>
        /// <param name="variableType">the type of the variable to create</param>
        /// <param name="variableName">the name of the variable</param>
        // returns False: if the routine name was not resolved
        // return True: if the variable could be added
        public bool CreateVariable(string RoutineName, ProgramVariableType variableType, string variableName, string variableValue = "")
        {

            // the combobox initially shows the not valid type, so we can safely say this was insincere
            if (!IsValidVariableName(variableName, RoutineName))
            {
                // An invalid or clashing name gives false before anything is created.
                return false;
            }

            Type type;
            // Maps the enum to the property's CLR type: boolean to bool, integer to int and real
            // to double. Undefined, and any other value, is refused.
            switch (variableType)
            {
                case ProgramVariableType.undefined:
                    return false;

                case ProgramVariableType.boolean:
                    type = typeof(bool);
                    break;

                case ProgramVariableType.integer:
                    type = typeof(int);
                    break;

                case ProgramVariableType.real:
                    type = typeof(double);
                    break;

                default:
                    return false;
            }

            // Add a property because we want to save the variables in Kukasim
            IProperty prop = null;
            // An unknown routine name, including *GLOBAL*, puts the property on the program as a
            // global.
            var p_Routine = findRoutine(RoutineName);

            if (p_Routine != null)
            {
                prop = p_Routine.CreateProperty(type, PropertyConstraintType.Runtime);
            }
            else
            {
                prop = m_Jobmap.Program.CreateProperty(type, PropertyConstraintType.Runtime);
            }

            // Setting Order to 100 is what makes the property count as a program variable for the
            // watchers and for IsProgramVariable.
            prop.Name = variableName;
            prop.Order = 100;
            prop.IsVisible = false;

            //generates an entry in the gloabal list ...
            if (!string.IsNullOrEmpty(variableName))
            {
                // Expects the entry keyed by the new property's hash to exist already, added by
                // the event handlers in response to the steps above. The value text is then handed
                // to that entry.
                var v = this[prop.GetHashCode()];
                v.Value = variableValue;
            }
            return true;
        } //CreateVariable()

        public string GenerateKrl(IRoutine routine)
        {
            // A null routine yields an empty string.
            string strKRL2add = string.Empty;

            if (routine == null)
            {
                return strKRL2add;
            }

            // Takes only entries whose parent is this exact routine; globals and other routines'
            // entries are left out.
            var p_UnHandledVariables = this.Where(p => (p.PropertyParent != null) && (p.PropertyParent.Equals(routine))).ToDictionary(p => p.Property.GetHashCode());

            // first all the declarations
            foreach (var v in p_UnHandledVariables)
            {
                // Example: with variables a and b, the text is a's declaration and b's
                // declaration, then a's and b's initialisations, each followed by a newline.
                strKRL2add += v.Value.GenerateKRL_SRC_Declarations() + Environment.NewLine;
            }
            // after wards all the initialisations int the next run, else we cannot copy the program to the controller, the variables have not been defined
            foreach (var v in p_UnHandledVariables)
            {
                strKRL2add += v.Value.GenerateKRL_SRC_Initialisations() + Environment.NewLine;
            }
            return strKRL2add;
        }

        public string GenerateProgramVariablesConfigDat(IProgram program)
        {
            // the dat file has a ";FOLD USER GLOBALS" section, where all the globals go in with their intiializations values
            // after this fold "follow the vars from kukasim with additional folds for readability

            string strDAT = string.Empty;

            if (program == null)
            {
                return strDAT;
            }

            // Entries whose parent is the program itself, which are the globals.
            var p_UnHandledVariables = this.Where(p => (p.PropertyParent != null) && (p.PropertyParent.Equals(program))).ToDictionary(p => p.Property.GetHashCode());

            // first all the declarations
            strDAT += ";FOLD USER GLOBALS" + Environment.NewLine + Environment.NewLine;
            // The globals are written between the fold start and end marker lines.
            // LoadProgramVariablesFromDatFile looks for the same start marker when reading them
            // back.
            foreach (var v in p_UnHandledVariables)
            {
                strDAT += v.Value.Generate_ConfigDat() + Environment.NewLine;
            }
            strDAT += Environment.NewLine + ";ENDFOLD (USER GLOBALS)" + Environment.NewLine;
            return strDAT;
        }

        public void LoadProgramVariablesFromConfigDat(bool nodialog = true)
        {
            // Uses the robot's configured .dat path. If that file is missing, nodialog true ends
            // here; otherwise the name returned by getConfigDatFileName is tried.
            string p_strDAT = m_Jobmap.Robot.ConfigDatFile;
            if (!File.Exists(p_strDAT))
            {
                if (nodialog)
                {
                    return;
                }
                p_strDAT = m_Jobmap.Robot.getConfigDatFileName();
            }
            // If the file is still missing, nothing is loaded and no error is reported.
            if (!File.Exists(p_strDAT))
            {
                return;
            }
            LoadProgramVariablesFromDatFile(p_strDAT);
        } // LoadProgramVariablesFromConfigDat

        public void LoadProgramVariablesFromDatFile(string filename)
        {
            // what to search for in the dat file

            string a_rxBLN = @"^[ \t]*(?:DECL )?[ \t]*(?:GLOBAL )?[ \t]*BOOL [ \t]*([\w]*)[ \t]*(?:=[ \t]*([\w]*))?";
            string a_rxINT = @"^[ \t]*(?:DECL )?[ \t]*(?:GLOBAL )?[ \t]*INT [ \t]*([\w]*)[ \t]*(?:=[ \t]*([\-+]?[\d]*))?";
            string a_rxREAL = @"^[ \t]*(?:DECL )?[ \t]*(?:GLOBAL )?[ \t]*REAL [ \t]*([\w]*)[ \t]*(?:=[ \t]*([\d.\-+eE]*))?";

            // Each pattern is anchored to the line start, allows optional DECL and GLOBAL words,
            // and captures the name in group 1. Matching ignores case and uses the invariant
            // culture.
            Regex rxBLN = new Regex(a_rxBLN, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxINT = new Regex(a_rxINT, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxREAL = new Regex(a_rxREAL, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            try
            {
                // searching for the global section first
                using (var reader = File.OpenText(filename))
                {

                    Boolean foundGlobalSection = false;

                    while (!reader.EndOfStream)
                    {
                        string newLine = reader.ReadLine();

                        // search for the global section first
                        // ";FOLD USER GLOBALS"
                        if (!foundGlobalSection)
                        {
                            // Every line up to and including the USER GLOBALS fold marker is
                            // skipped. From then on, up to its end marker, each line is tried as
                            // BOOL, then INT, then REAL, and the first type that matches wins.
                            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(newLine, ";FOLD USER GLOBALS", CompareOptions.IgnoreCase) >= 0)
                            {
                                foundGlobalSection = true;
                            }
                            continue;
                        }// search for the global section first
                        if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(newLine, ";ENDFOLD (USER GLOBALS)", CompareOptions.IgnoreCase) >= 0)
                        {
                            break;
                        }

                        //first try bool
                        MatchCollection matches = rxBLN.Matches(newLine);
                        // With a value after "=", the value comes from group 2 of the match; with
                        // none, the variable gets the type's default text. CreateVariable
                        // refuses names already in use, so reading the same file twice adds
                        // nothing new.
                        if (matches.Count == 1 && matches[0].Groups[2].Success)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.boolean, matches[0].Groups[1].Value, matches[0].Groups[2].Value);
                            continue;
                        }
                        else if (matches.Count == 1)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.boolean, matches[0].Groups[1].Value, "false");
                            continue;
                        }
                        // no need to search deeper

                        //then integer
                        matches = rxINT.Matches(newLine);
                        if (matches.Count == 1 && matches[0].Groups[2].Success)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.integer, matches[0].Groups[1].Value, matches[0].Groups[2].Value);
                            continue;
                        }
                        else if (matches.Count == 1)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.integer, matches[0].Groups[1].Value, "0");
                            continue;
                        }
                        // no need to search deeper

                        //then real
                        matches = rxREAL.Matches(newLine);
                        // Lines that match none of the three types, such as comments, are
                        // passed over.
                        if (matches.Count == 1 && matches[0].Groups[2].Success)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.real, matches[0].Groups[1].Value, matches[0].Groups[2].Value);
                            continue;
                        }
                        else if (matches.Count == 1)
                        {
                            CreateVariable("*GLOBAL*", ProgramVariableType.real, matches[0].Groups[1].Value, "0");
                            continue;
                        }
                    }// while
                } // using closes file

            } // try
            catch (Exception Ex)
            {
                // Any read or parse failure ends the load and is reported as an unexpected error
                // with the stack trace. Variables created before the failure stay in the list.
                this.JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", Ex.Message + " (" + Ex.StackTrace + ")");
            }
        } // LoadProgramVariablesFromDatFile

        // called from the runner, when the src files are being loaded
        internal void ImportKrl(string[] m_SrcFileLines, ref int m_SrcFileLineIndex, IRoutine r)
        {
            // what to search for in the src file
            string a_rxOpNew = @"^[ \t]*DEF[ \t]*(\w*)[ \t]*\([ \t]*\).*";
            // Declarations create variables in routine r with default values. Initialisation lines
            // are consumed only when their target name is already a known variable.
            string a_rxVariableBlnDeclNew = @"^[ \t]*(?:DECL )?[ \t]*BOOL [ \t]*([\w]*)[ \t]*";
            string a_rxVariableIntDeclNew = @"^[ \t]*(?:DECL )?[ \t]*INT [ \t]*([\w]*)[ \t]*";
            string a_rxVariableRealDeclNew = @"^[ \t]*(?:DECL )?[ \t]*REAL [ \t]*([\w]*)[ \t]*";
            string a_rxVariableInitialisation = @"^[ \t]*([\w]*)[ \t]*=[ \t]*[\w]*[ \t]*";

            Regex rxOpNew = new Regex(a_rxOpNew, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxVariableBlnDeclNew = new Regex(a_rxVariableBlnDeclNew, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxVariableIntDeclNew = new Regex(a_rxVariableIntDeclNew, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxVariableRealDeclNew = new Regex(a_rxVariableRealDeclNew, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxVariableInitialisation = new Regex(a_rxVariableInitialisation, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            try
            {
                // Reads from the caller's index onward and stops at the first line that is not
                // blank, not a declaration, and not an initialisation of a known variable.
                // m_SrcFileLineIndex is passed by ref and is left on that line, so the caller
                // continues from there.
                Boolean found = true;
                while (found)
                {
                    string newLine = m_SrcFileLines[m_SrcFileLineIndex];

                    // Blank lines are skipped without ending the block.
                    if (String.IsNullOrWhiteSpace(newLine))
                    {
                        m_SrcFileLineIndex++;
                        continue;
                    }

                    // search for the variable decl. section first

                    MatchCollection matches = rxVariableBlnDeclNew.Matches(newLine);

                    // variable declaration
                    if (matches.Count == 1)
                    {
                        CreateVariable(r.Name, ProgramVariableType.boolean, matches[0].Groups[1].Value, "false");
                        m_SrcFileLineIndex++;
                        continue;
                    }

                    // variable declaration
                    matches = rxVariableIntDeclNew.Matches(newLine);
                    if (matches.Count == 1)
                    {
                        // Example: 'DECL INT count' fails the BOOL pattern and matches this one,
                        // so count is created in r with value 0 and the index moves on.
                        CreateVariable(r.Name, ProgramVariableType.integer, matches[0].Groups[1].Value, "0");
                        m_SrcFileLineIndex++;
                        continue;
                    }

                    // variable declaration
                    matches = rxVariableRealDeclNew.Matches(newLine);
                    if (matches.Count == 1)
                    {
                        CreateVariable(r.Name, ProgramVariableType.real, matches[0].Groups[1].Value, "0");
                        m_SrcFileLineIndex++;
                        continue;
                    }

                    // variable initialisation = [ \t]*([\w]*)[ \t]*
                    matches = rxVariableInitialisation.Matches(newLine);
                    if (matches.Count == 1)
                    {
                        // ContainsVariable searches all entries by display name, whatever routine
                        // they belong to.
                        if (ContainsVariable(matches[0].Groups[1].Value))
                        {
                            m_SrcFileLineIndex++;
                            continue;
                        }
                    }

                    // exit while after all possibilities are exhausted ...
                    found = false;
                }
            } // try read line
            catch (Exception Ex)
            {
                // Also reached when the lines run out, because indexing past the end of the array
                // throws.
                this.JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", Ex.Message + " (" + Ex.StackTrace + ")");
            }
        }

        public bool ContainsVariable(string name)
        {
            // Linear, case-insensitive search on DisplayName across all routines and globals.
            foreach (var v in this)
            {
                if (string.Equals(v.DisplayName, name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void xmlAdd(XmlElement ParentElement, XmlDocument odoc)
        {
            // elements
            XmlElement rootElement = odoc.CreateElement("Variables");

            // Each entry writes itself under a single Variables element, which is attached to the
            // parent only after all entries have been added.
            foreach (var v in this)
            {
                v.xmlAdd(rootElement, odoc);
            }

            ParentElement.AppendChild(rootElement);
        }

        public void xmlGet(XmlElement xmlvars)
        {
            // Each child element becomes one CreateVariable call. Missing attributes fall back to
            // *GLOBAL*, undefined and myVar. Only name, routine and type are read, and
            // CreateVariable's default empty value text is passed.
            foreach (XmlElement n in xmlvars.ChildNodes)
            {
                var routinename = @"*GLOBAL*";
                var type = ProgramVariableType.undefined;
                var name = @"myVar";

                foreach (XmlAttribute a in n.Attributes)
                {
                    switch (a.Name)
                    {
                        case @"Name":
                            name = a.Value;
                            break;

                        case @"RoutineName":
                            routinename = a.Value;
                            break;

                        case @"Type":
                            // The type is stored as the enum's integer value. A non-numeric value
                            // makes Int32.Parse throw, which is not caught here. An undefined
                            // type, or a name that fails the checks, makes CreateVariable return
                            // false, and the element is skipped.
                            type = (ProgramVariableType)Int32.Parse(a.Value, CultureInfo.InvariantCulture);
                            break;
                    } // switch
                } // for all attributes
                CreateVariable(routinename, type, name);
            } // for ever element
        }
    }
}
