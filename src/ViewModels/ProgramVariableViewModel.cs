namespace NordaVio.Applications.ViewModels
{
    using VisualComponents.Create3D;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;
    using System.Xml;
    using System.ComponentModel;
    using System.Windows.Input;
    using Applications.Helpers;
    using Caliburn.Micro;
    using Applications.Services;
    using NordaVio.Applications.ResourceResolver;
    using NordaVio.Applications.JobMap;
    using NordaVio.Applications.JobMap.Template_PLC;
    using System.Windows.Controls;

    /// <summary>
    /// View model of a single program variable<br/>
    /// </summary>
    public class ProgramVariableViewModel : Caliburn.Micro.PropertyChangedBase, IDisposable
    {
        public const string C_GLOBAL_ROUTINE_NAME = "*GLOBAL*";
        public const int C_VAR_PREFIX_LENGTH = 5;
        public const string C_TEMPLATE_BOOL = "applications_var_bool.dat";
        public const string C_TEMPLATE_INTEGER = "applications_var_integer.dat";
        public const string C_TEMPLATE_REAL = "applications_var_real.dat";
        private IProperty m_Property;
        private ProgramVariablesViewModel m_ProgramVariablesViewModel;


        /// <summary>
        /// Initializes a new instance of the <see cref="ProgramVariableViewModel" /> class.
        /// </summary>
        /// <param name="p">The property.</param>
        /// <param name="programVariablesViewModel">The program variable view model.</param>
        public ProgramVariableViewModel(IProperty p, ProgramVariablesViewModel programVariablesViewModel)
        {
            this.m_Property = p;
            this.m_ProgramVariablesViewModel = programVariablesViewModel;
            this.m_Property.PropertyChanged += new PropertyChangedEventHandler(this.prop_PropertyChanged);

            // add the PropertyChangedEventHandler in case the variable is bound to a routine
            // so the displayed routine name follows renames of the routine
            var routine = this.PropertyParent as IRoutine;
            if (routine != null)
            {
                routine.GetProperty("Name").PropertyChanged += new PropertyChangedEventHandler(RoutineName_PropertyChanged);
            }
        }

        // this fires whenever a routine name is updated
        private void RoutineName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // m_ProgramVariablesViewModel is null
            // means that our class has been destroyed and the commited property still has the reference to our class
            // we need to remove the PropertyChangedEventHandler because otherwise we might get an ObjectDisposedException
            if (this.m_ProgramVariablesViewModel == null)
            {
                // remove the RoutineName_PropertyChanged
                var nameProperty = sender as IProperty;
                if (nameProperty != null)
                {
                    nameProperty.PropertyChanged -= new PropertyChangedEventHandler(RoutineName_PropertyChanged);
                }
                return;
            }

            // update the caption text when the routine name has changed
            NotifyOfPropertyChange("DisplayText");
            NotifyOfPropertyChange("RoutineName");

            m_ProgramVariablesViewModel.ReSort();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is expanded.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return this.m_Property.Name; }
            set { this.m_Property.Name = value; }
        }

        /// <summary>
        /// Gets or sets the name of the display.
        /// </summary>
        /// <value>The name of the display.</value>
        public string DisplayName
        {
            get { return this.Name; }
            set { this.Name = Helpers.Strings.KUKAProgName(value.Trim()); }
        }

        /// <summary>
        /// Gets the displayed text.
        /// </summary>
        /// <value>The displayed text.</value>
        public string DisplayText
        {
            get
            {
                return RoutineName +
                       " : " +
                       variableTypeString +
                       " " +
                       DisplayName +
                       " = " +
                       Value;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ToolTip
        {
            get
            {
                return GenerateKRL_DAT();
            }
        }

        /// <summary>
        /// return variable image from dictionary
        /// </summary>
        public string ImageSvg
        {
            get
            {
                return m_ProgramVariablesViewModel.JobMap.JobMaps.LanguageDatabase.GetStr("PATH_VARIABLE");

            }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public ProgramVariableType VariableType
        {
            get
            {
                if (this.m_Property == null)
                {
                    return ProgramVariableType.undefined;
                }

                Type propertyType = this.m_Property.PropertyType;
                if (propertyType == typeof(bool))
                {
                    return ProgramVariableType.boolean;
                }

                if (propertyType == typeof(int))
                {
                    return ProgramVariableType.integer;
                }

                if (propertyType == typeof(double))
                {
                    return ProgramVariableType.real;
                }

                return ProgramVariableType.undefined;
            }
        }

        public string variableTypeString
        {
            get
            {
                switch(VariableType)
                {
                    default:
                    case ProgramVariableType.undefined:
                        return "---";
                    case ProgramVariableType.boolean:
                        return m_ProgramVariablesViewModel.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_BOOLEAN");
                    case ProgramVariableType.integer:
                        return m_ProgramVariablesViewModel.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_INTEGER");
                    case ProgramVariableType.real:
                        return m_ProgramVariablesViewModel.JobMap.JobMaps.LanguageDatabase.GetStr("LBL_REAL");
                }
            }
        }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value
        {
            get
            {
                switch (this.VariableType)
                {
                    case ProgramVariableType.boolean:
                        return ((bool)this.m_Property.Value == true ? "TRUE" : "FALSE");
                    case ProgramVariableType.integer:
                        return ((int)this.m_Property.Value).ToString(CultureInfo.InvariantCulture);
                    case ProgramVariableType.real:
                        return ((double)this.m_Property.Value).ToString(CultureInfo.InvariantCulture);
                    default:
                        return "---";
                }
            }
            set
            {
                switch (this.VariableType)
                {
                    case ProgramVariableType.boolean:
                        this.m_Property.Value = (string.Compare(value, "TRUE", true, CultureInfo.InvariantCulture) == 0);
                        break;
                    case ProgramVariableType.integer:
                        int i = 0;
                        int.TryParse(value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out i);
                        this.m_Property.Value = i;
                        break;
                    case ProgramVariableType.real:
                        double r = 0.0;
                        double.TryParse(value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out r);
                        this.m_Property.Value = r;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets the program variables.
        /// </summary>
        public ProgramVariablesViewModel ProgramVariables
        {
            get { return this.m_ProgramVariablesViewModel; }
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <value>The property.</value>
        public IProperty Property
        {
            get { return this.m_Property; }
        }

        /// <summary>
        /// Handles changes of the property.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProperty prop = sender as IProperty;

            // a negative order means the property is no longer a program variable
            if (prop.Order < 0)
            {
                // remove it from the program variables. We no longer want to see value changes
                this.m_ProgramVariablesViewModel.Remove(this);
                prop.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(m_ProgramVariablesViewModel.NonProgramVariableProperty_PropertyChanged);
                this.Dispose();
                return;
            }

            if (string.Equals(e.PropertyName, "Value"))
            {
                this.NotifyOfPropertyChange("DisplayText");
            }

            if (string.Equals(e.PropertyName, "Name"))
            {
                this.NotifyOfPropertyChange("Name");
                this.NotifyOfPropertyChange("DisplayName");
                this.NotifyOfPropertyChange("DisplayText");
                this.m_ProgramVariablesViewModel.ReSort();
            }
        }

        /// <summary>
        /// Determines whether this instance is local.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is local; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLocal
        {
            get
            {
                if (m_Property == null)
                    return false;

                return (PropertyParent is IRoutine);
            }
        }

        /// <summary>
        /// Determines whether this instance is global.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is global; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGlobal
        {
            get
            {
                if (m_Property == null)
                    return false;

                return (PropertyParent is IProgram);
            }
        }

        public string RoutineName
        {
            get
            {
                var p = PropertyParent;
                if ((p as IRoutine) == null)
                {
                    return C_GLOBAL_ROUTINE_NAME;
                }
                return (p as IRoutine).Name;
            }
        }

        public object PropertyParent
        {
            get
            {
                if ((m_ProgramVariablesViewModel == null) || (m_ProgramVariablesViewModel.JobMap == null))
                {
                    return null;
                }
                IProgram program = m_ProgramVariablesViewModel.JobMap.Program;

                // quick check for program level variables
                IProperty p = program.Properties.SingleOrDefault(x => x.Equals(m_Property));
                if (p != null)
                {
                    return program;
                }

                // additional check for MAIN variables
                p = program.MainRoutine.Properties.SingleOrDefault(x => x.Equals(m_Property));
                if (p != null)
                {
                    return program.MainRoutine;
                }

                // additional check for other ROUTINES
                foreach (IRoutine r in program.Routines)
                {
                    p = r.Properties.SingleOrDefault(x => x.Equals(m_Property));
                    if (p != null)
                    {
                        return r;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// removes event handler
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            var routine = PropertyParent as IRoutine;
            if (routine != null)
            {
                routine.GetProperty("Name").PropertyChanged -= new PropertyChangedEventHandler(RoutineName_PropertyChanged);
            }

            if (m_Property != null)
            {
                m_Property.PropertyChanged -= new PropertyChangedEventHandler(prop_PropertyChanged);
                m_Property = null;
            }
            m_ProgramVariablesViewModel = null;
        }

        /// <summary>
        /// get ContextMenu of JobMapItem
        /// </summary>
        /// <returns>context menu instance</returns>
        public ContextMenu GetContextMenu()
        {
            ContextMenu cm = new ContextMenu();
            ILanguageDatabase loc = m_ProgramVariablesViewModel.JobMap.JobMaps.LanguageDatabase;

            MenuItem mi7 = new MenuItem();
            mi7.Header = loc.GetStr("BTN_DELETE");
            mi7.Command = getDeleteAllCommand();
            mi7.Icon = ExtensionMethods.getSVGPath(loc, "PATH_MNU_DELETE");
            mi7.Tag = loc.GetStr("PATH_MNU_DELETE");
            cm.Items.Add(mi7);

            return cm;
        }

        /// <summary>
        /// get ICommand to delete this variable
        /// </summary>
        /// <returns>Relay instance</returns>
        public ICommand getDeleteAllCommand()
        {
            return (new RelayCommand(param => this.Delete(), param => CanExecuteCommand()));
        }

        /// <summary>
        /// Delete this instance.
        /// </summary>
        public void Delete()
        {
            IPropertyContainer parent = PropertyParent as IPropertyContainer;
            if(parent != null)
            {
                parent.DeleteProperty(m_Property);
            }
        }

        /// <summary>
        /// check if command can be used
        /// </summary>
        /// <returns>true if prerequisites are met</returns>
        private bool CanExecuteCommand()
        {
            if((m_ProgramVariablesViewModel == null) || (m_ProgramVariablesViewModel.JobMap == null))
            {
                return false;
            }

            if((m_ProgramVariablesViewModel.JobMap.IsInitialised == false) || (m_ProgramVariablesViewModel.JobMap.NeedsUpgrade == true) || m_ProgramVariablesViewModel.JobMap.JobMaps.LANDALIASim.Simulation.IsRunning == true)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Generates KRL DAT.
        /// </summary>
        /// <returns>The string.</returns>
        public string GenerateKRL_DAT()
        {
            string template_filename = string.Empty;
            switch (VariableType)
            {
                case ProgramVariableType.boolean:
                    template_filename = C_TEMPLATE_BOOL;
                    break;
                case ProgramVariableType.integer: 
                    template_filename = C_TEMPLATE_INTEGER;
                    break;
                case ProgramVariableType.real: 
                    template_filename = C_TEMPLATE_REAL;
                    break;
                case ProgramVariableType.undefined:
                    break;
                default:
                    break;
            }


            if(string.IsNullOrEmpty(template_filename))
            {
                return string.Empty;
            }
            string template = Templates.GetTemplate(m_ProgramVariablesViewModel.JobMap, template_filename);

            template = template.Replace("__Name__", DisplayName);
            template = template.Replace("__Value__", Value);

            return template;
        }

        public string GenerateKRL_SRC_Declarations()
        {
            switch (VariableType)
            {
                default:
                case ProgramVariableType.undefined:
                    return "";
                case ProgramVariableType.boolean:
                    return "BOOL " + DisplayName;
                case ProgramVariableType.integer:
                    return "INT " + DisplayName;
                case ProgramVariableType.real:
                    return "REAL " + DisplayName;
            }
        }

        public string GenerateKRL_SRC_Initialisations()
        {
            switch (VariableType)
            {
                default:
                case ProgramVariableType.undefined:
                    return "";
                case ProgramVariableType.boolean:
                    return DisplayName +" = "+ Value;
                case ProgramVariableType.integer:
                    return DisplayName + " = " + Value;
                case ProgramVariableType.real:
                    return DisplayName + " = " + Value;
            }
        }

        public string Generate_ConfigDat()
        {
            switch (VariableType)
            {
                default:
                case ProgramVariableType.undefined:
                    return "";
                case ProgramVariableType.boolean:
                    return "BOOL " + DisplayName + " = " + Value;
                case ProgramVariableType.integer:
                    return "INT " + DisplayName + " = " + Value;
                case ProgramVariableType.real:
                    return "REAL " + DisplayName + " = " + Value;
            }
        }


        /// <summary>
        /// Adds the variable to the xml.
        /// </summary>
        /// <param name="xmlvars">The xmlvars.</param>
        /// <param name="odoc">The doc.</param>
        public void xmlAdd(XmlElement xmlvars, XmlDocument odoc)
		{
			XmlElement xvar;

			xvar = odoc.CreateElement("Variable");
			xvar.SetAttribute("Name", this.Name);
            xvar.SetAttribute( "RoutineName", this.RoutineName);
			xvar.SetAttribute("Type", this.VariableType.GetHashCode().ToString(CultureInfo.InvariantCulture));
			xmlvars.AppendChild(xvar);
		}
    }
}
