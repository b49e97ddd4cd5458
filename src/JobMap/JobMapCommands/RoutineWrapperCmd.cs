/*
 * Wraps one routine as a node in the job map, and keeps two things in step with that routine: a
 * set of properties mirrored into the job map's JobInfo, and a list of child wrapper commands that
 * follows the routine's statements. The constructor reads extra template names from the button ini
 * file and subscribes to the routine's statement events. It then calls InitializeProperties, which
 * builds the project and job fields when the routine is the program's main routine and removes
 * them otherwise. Property edits come back through prop_PropertyChanged, and values set from code
 * go through the setters. Both share the m_updatingProp flag, so a write made by one side does not
 * echo back through the other. Code generation fills the header and footer templates with the
 * routine name. For separate-file routines, GenerateJob also lists the routine's src and dat files
 * in the job ini file.
 */
using Caliburn.Micro;
using NordaVio.Applications.Configuration;
using NordaVio.Applications.Events;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Views;
using NordaVio.Krc.Serialization;
using NordaVio.Languages;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.Xml.Linq;
using VisualComponents.Create3D;
using System.Text.RegularExpressions;
using NordaVio.Applications.Services.Kuka;
using NordaVio.UX.Shared.Components;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Job map node for one routine. Its children wrap the routine's statements, and
    /// CanHaveAsParent accepts only a null parent, so the node sits only at the top level of the
    /// tree.
    /// </summary>
    public class RoutineWrapperCmd : ParCmd2Base
    {
        const string C_TEMPLATE_SRC_HEADER = "applications_sub.src";
        const string C_TEMPLATE_DAT_HEADER = "applications_sub.dat";
        const string C_TEMPLATE_SRC_FOOTER = "applications_endsub.src";
        const string C_TEMPLATE_DAT_FOOTER = "applications_endsub.dat";

        const string C_TEMPLATE_SRC_HEADER2 = "applications_sub2.src";
        const string C_TEMPLATE_DAT_HEADER2 = "applications_sub2.dat";
        const string C_TEMPLATE_SRC_FOOTER2 = "applications_endsub2.src";
        const string C_TEMPLATE_DAT_FOOTER2 = "applications_endsub2.dat";

        /// <summary>
        /// These keys are handed to Initialize in the constructor, which then opens
        /// m_FullButtonFileName to read the separate-file template names.
        /// </summary>
        public const string C_XMLKEY = "SubCmd";

        public const string C_BTNFILE = "applications_sub.btn";
        public const string C_IMGKEY = "imgSub";
        public const string C_NODKEY = "APPSUB";
        public const string C_NODTXT = "SUB";
        public const string C_TOOLTIP = "TT_COMMAND_SUB";

        /// <summary>
        /// Names of the properties on the routine. prop_PropertyChanged switches on these exact
        /// strings, so renaming one changes which case runs and which JobInfo field gets updated.
        /// </summary>
        const string C_NAME = "Name";
        const string C_PROJECTDIRECTORY = "ProjectDirectory";
        const string C_BROWSEPROJECTDIRECTORY = "Browse Project Directory";
        const string C_PROJECTNAME = "ProjectName";
        const string C_JOBNAME = "JobName";
        const string C_AUTHOR = "Author";
        const string C_COMPANY = "Company";
        const string C_DIVISION = "Division";
        const string C_COMMENT = "Comment";
        const string C_SETPROJECTNAME = "Set ProjectName";
        const string C_SEPERATEFILES = "SeperateFiles";

        /// <summary>
        /// Read from the keys SrcFile3/DatFile3/SrcFile4/DatFile4 in the button ini, with an empty
        /// string when a key is absent. The 3 pair is used by GenerateCodeHeader and the 4 pair by
        /// GenerateCodeFooter, only when SeperateFile is true.
        /// </summary>
        string m_TemplateSrc3FileName;
        string m_TemplateDat3FileName;
        string m_TemplateSrc4FileName;
        string m_TemplateDat4FileName;

        /// <summary>
        /// The routine being wrapped. Dispose sets it to null, after which every member that reads
        /// it throws.
        /// </summary>
        IRoutine m_Routine;

        /// <summary>
        /// Set while this class itself writes a property value. prop_PropertyChanged and the
        /// guarded setters return early while it is set, which stops a write from bouncing between
        /// the property and JobInfo.
        /// </summary>
        bool m_updatingProp = false;

        /// <summary>
        /// Adds or removes properties depending on IsMainRoutine. Runs from both the constructor
        /// and xmlGet, so each handler is removed before it is added again, which keeps exactly one
        /// subscription per property. The negative Order values put these fields ahead of ordinary
        /// properties in the panel.
        /// </summary>
        private void InitializeProperties()
        {
            IProperty prop;
            if (IsMainRoutine)
            {
                // The browse button is created together with the directory property, so a routine
                // that is new to this code gets both as a pair. Their starting values come from
                // JobInfo.
                prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_PROJECTDIRECTORY;
                    prop.Value = Jobmap.JobInfo.ProjectsDir;
                    prop.IsReadOnly = true;

                    prop = m_Routine.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
                    prop.Name = C_BROWSEPROJECTDIRECTORY;
                }

                // Fetched again because, after the creation branch, prop points at the button
                // rather than the directory property.
                prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
                prop.Order = -19;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_BROWSEPROJECTDIRECTORY);
                prop.Order = -18;
                prop.PropertyChanged -= prop_ButtonProjectDirPropertyChanged;
                prop.PropertyChanged += prop_ButtonProjectDirPropertyChanged;

                prop = m_Routine.GetProperty(C_PROJECTNAME);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_PROJECTNAME;
                    prop.Value = Jobmap.JobInfo.ProjectName;
                }
                prop.Order = -17;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_SETPROJECTNAME);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.ReadOnly);
                    prop.Name = C_SETPROJECTNAME;
                }
                prop.Order = -16;
                prop.PropertyChanged -= prop_ButtonSetProjectNamePropertyChanged;
                prop.PropertyChanged += prop_ButtonSetProjectNamePropertyChanged;

                prop = m_Routine.GetProperty(C_JOBNAME);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_JOBNAME;
                    prop.Value = Jobmap.JobInfo.JobName;
                }
                prop.Order = -15;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_AUTHOR);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_AUTHOR;
                    prop.Value = Jobmap.JobInfo.Author;
                }
                prop.Order = -14;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_COMPANY);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_COMPANY;
                    prop.Value = Jobmap.JobInfo.Company;
                }
                prop.Order = -13;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_DIVISION);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_DIVISION;
                    prop.Value = Jobmap.JobInfo.Division;
                }
                prop.Order = -12;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
                prop = m_Routine.GetProperty(C_COMMENT);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(string), PropertyConstraintType.ReadOnly);
                    prop.Name = C_COMMENT;
                    prop.Value = Jobmap.JobInfo.Comment;
                }
                prop.Order = -11;
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;

                // On the main routine, the routine name and the separate-file flag are hidden. The
                // job name field stands in for the name, and UpdateNodTxt shows JobName for this
                // node.
                prop = m_Routine.GetProperty(C_SEPERATEFILES);
                if (prop != null)
                {
                    prop.IsVisible = false;
                    prop.Order = -119;
                }
                prop = m_Routine.GetProperty(C_NAME);
                if (prop != null)
                {
                    prop.IsVisible = false;
                    prop.Order = -120;
                }

                // JobInfo is initialized from this wrapper only after all of the properties above
                // exist.
                m_Jobmap.JobInfo.InitFrom(this);
            }
            else
            {
                // For a routine that is not main, every main-only field is stripped. This also
                // covers a routine that was loaded or created while it was the main routine.
                prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_BROWSEPROJECTDIRECTORY);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_PROJECTNAME);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_SETPROJECTNAME);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_JOBNAME);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_AUTHOR);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_COMPANY);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_DIVISION);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }
                prop = m_Routine.GetProperty(C_COMMENT);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }

                // The separate-file property is removed and then created again just below. At that
                // point SeperateFile reads false, because the property is missing, so the new
                // property starts as false. xmlGet restores the saved value only after this method
                // returns.
                prop = m_Routine.GetProperty(C_SEPERATEFILES);
                if (prop != null)
                {
                    m_Routine.Properties.Remove(prop);
                }

                prop = m_Routine.GetProperty(C_SEPERATEFILES);
                if (prop == null)
                {
                    prop = m_Routine.CreateProperty(typeof(bool), PropertyConstraintType.ReadOnly);
                    prop.Name = C_SEPERATEFILES;
                    prop.Value = SeperateFile;
                }
                if (prop != null)
                {
                    prop.Order = -119;
                    prop.IsVisible = true;
                    // No removal is needed before this subscription, because the property was
                    // created fresh a few lines above.
                    prop.PropertyChanged += prop_PropertyChanged;
                }

                prop = m_Routine.GetProperty(C_NAME);
                if (prop != null)
                {
                    prop.IsVisible = true;
                    prop.Order = -120;
                }
            }

            // Both kinds of routine track edits to their name, so a renamed routine is passed
            // through SubName normalization.
            prop = m_Routine.GetProperty(C_NAME);
            if (prop != null)
            {
                prop.PropertyChanged -= prop_PropertyChanged;
                prop.PropertyChanged += prop_PropertyChanged;
            }

            // Running the current name through the setter applies KUKAProgName, the uniqueness
            // suffix and the 20-character trim, and refreshes the node text.
            SubName = SubName;  // Upadet routine name if needed

        }

        /// <summary>
        /// Any change notification from the button property opens the folder browser. The handler
        /// does not filter on the property name.
        /// </summary>
        void prop_ButtonProjectDirPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            BrowseProjectsDir();
        }

        /// <summary>
        /// Resets the project name to the default that a fresh JobInfoViewModel offers. The
        /// ProjectName setter then writes both the property and JobInfo.
        /// </summary>
        void prop_ButtonSetProjectNamePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ProjectName = new JobInfoViewModel(Jobmap).DefaultJobInfo.ProjectName;
        }

        /// <summary>
        /// Reacts only to "Value" changes on IProperty senders, and pushes each field into JobInfo
        /// or the routine. The flag is held during the switch, so assignments made here do not
        /// re-enter this handler. For the same reason, the SeperateFile setter does nothing when it
        /// is called from the C_SEPERATEFILES case. OnParametersChanged runs after every accepted
        /// change.
        /// </summary>
        void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_updatingProp)
                return;

            IProperty prop = sender as IProperty;
            if (prop == null)
                return;

            if (!string.Equals("Value", e.PropertyName))
                return;

            m_updatingProp = true;
            switch (prop.Name)
            {
                // The name the user typed is passed through the SubName setter, so it may come
                // back changed, for example with an "_1" suffix. For the main routine, the job
                // name in JobInfo follows the value of the Name property as read after that
                // rename.
                case C_NAME:
                    SubName = m_Routine.Name;

					//in case of the name of the main routine, also change JobInfo.JobName
					SubName = m_Routine.Name;

                    if (IsMainRoutine)
                        Jobmap.JobInfo.JobName = (string)prop.Value;
                    break;
                case C_SEPERATEFILES:
                    SeperateFile = (bool)prop.Value;
                    break;
                case C_PROJECTDIRECTORY:
                    Jobmap.JobInfo.ProjectsDir = (string)prop.Value;
                    break;
                case C_PROJECTNAME:
                    Jobmap.JobInfo.ProjectName = (string)prop.Value;
                    break;
                // The typed job name is made a valid program name and then moved off any clashing
                // routine name by UnusedProgName. The result goes back into the property, into
                // JobInfo and into the routine name.
                case C_JOBNAME:
                    prop.Value = UnusedProgName(NordaVio.Applications.Helpers.Strings.KUKAProgName((string)prop.Value));
                    Jobmap.JobInfo.JobName = (string)prop.Value;
                    SubName = (string)prop.Value;
                    break;
                case C_AUTHOR:
                    Jobmap.JobInfo.Author = (string)prop.Value;
                    break;
                case C_COMPANY:
                    Jobmap.JobInfo.Company = (string)prop.Value;
                    break;
                case C_DIVISION:
                    Jobmap.JobInfo.Division = (string)prop.Value;
                    break;
                case C_COMMENT:
                    Jobmap.JobInfo.Comment = (string)prop.Value;
                    break;
                default:
                    break;
            }
            m_updatingProp = false;
            OnParametersChanged();
        }

        /// <summary>
        /// Splits the name into a prefix and trailing digits, then raises the number until no other
        /// routine uses the name. For a routine that is not main, the name must also differ from
        /// the main routine's JobName. Example: "Weld2" is taken, so com="Weld" and icom=2, giving
        /// "Weld3". For "Weld", inc is empty, icom stays 0, and the first candidate is "Weld1". If
        /// the name holds a character outside \w, the match fails, both groups are empty, and the
        /// candidates become bare numbers.
        /// </summary>
        private string UnusedProgName(string name)
        {
            bool done = false;
            // Get incremental part of name
            Match match = Regex.Match(name, @"^(\w*?)(\d*)$");
            string com = match.Groups[1].Value;
            string inc = match.Groups[2].Value;
            int icom = 0;
            int.TryParse(inc, NumberStyles.Integer, CultureInfo.InvariantCulture, out icom);

            // Check all routines in this program
            while (!done)
            {
                // Each clash restarts the scan of all routines from the beginning, so a candidate
                // is accepted only after a full pass finds no match.
                done = true;
                foreach (IRoutine rout in Jobmap.Program.Routines)
                {
                    if (!ReferenceEquals(rout, RoutineVC) && string.Equals(rout.Name, name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        done = false;
                        icom++;
                        name = com + icom.ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                }
                if (!IsMainRoutine && string.Equals(((RoutineWrapperCmd)Jobmap.GetJobmapCommand(Jobmap.Program.MainRoutine)).JobName, name, StringComparison.InvariantCultureIgnoreCase))
                {
                    done = false;
                    icom++;
                    name = com + icom.ToString(CultureInfo.InvariantCulture);
                }
            }

            return name;
        }

        /// <summary>
        /// Does nothing without the ProjectDirectory property. A file dialog is used to pick a
        /// folder: the dummy file name plus CheckFileExists=false let the user accept inside any
        /// folder, and only the directory part of the chosen path is kept. If the dialog is
        /// cancelled, the current value is written back unchanged. Writing the value reaches
        /// JobInfo.ProjectsDir through prop_PropertyChanged.
        /// </summary>
        public void BrowseProjectsDir()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            string Path;

            IProperty prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
            if (prop != null)
            {
                Path = (string)prop.Value;
            }
            else
                return;

            // Set filter for file extension and default file extension  
            dlg.Filter = Jobmap.JobMaps.LanguageDatabase.GetStr("TXT_FILTER_ALL_FILES");
            dlg.FileName = "dummy";  // Default file name
            dlg.CheckFileExists = false;
            dlg.Title = Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_SELECT_PROJECTS_DIR");

            // Display OpenFileDialog
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                Path = dlg.FileName;
                Path = System.IO.Path.GetDirectoryName(Path);
            }

            prop.Value = Path;
        }

        /// <summary>
        /// When the routine is about to drop a statement, the matching wrapper is detached from its
        /// parent, unregistered from Jobmap.Commands and disposed. Jobmap is then asked to add its
        /// dummy node to this routine node.
        /// </summary>
        private void m_Routine_StatementRemoving(object sender, StatementRemovingEventArgs e)
        {
            // Some commands will already have been disposed and removed from Jobmap, and therefore Jobmap==null
            if (Jobmap == null)
                return;

            IkbJobMapCommand cmd = Jobmap.GetJobmapCommand(e.Statement);
            if (cmd == null) return;
            cmd.Parent.Children.Remove(cmd);
            Jobmap.Commands.Remove(cmd);
            cmd.Dispose();

            Jobmap.AddDummyNode(this);
        }

        /// <summary>
        /// Mirrors a statement move in the child list. When the wrapper comes from another parent,
        /// it is taken out of that parent and inserted here at NewIndex. CompoundOperation is
        /// switched off only around AddDummyNode for the old parent. Within this node, a move
        /// toward the top clamps OldIndex into 0..Count-1. For example, with Count=3, OldIndex=5
        /// and NewIndex=0, the call becomes Move(2,0).
        /// </summary>
        private void m_Routine_StatementMoved(object sender, StatementMovedEventArgs e)
        {
            IkbJobMapCommand cmd = Jobmap.GetJobmapCommand(e.Statement);
            if (cmd==null) return;

            IkbJobMapCommand oldParent = cmd.Parent;
            if (!ReferenceEquals(oldParent, this))
            {
                // Child commands are removed on VC's side, but not inserted on JobMap's side
                Jobmap.CompoundOperation = true;
                oldParent.Children.Remove(cmd);
                Jobmap.CompoundOperation = false;
                Jobmap.AddDummyNode(oldParent);
                Jobmap.CompoundOperation = true;
                cmd.Parent = this;
                Children.Insert(e.NewIndex, cmd);
                Jobmap.RemoveDummyNode(this);
                Jobmap.CompoundOperation = false;
                return;
            }

            // Rearrange commands within the same parent
            if (e.OldIndex < e.NewIndex)
            {
                Children.Move(e.OldIndex, e.NewIndex);
            }
            else
            {
                Children.Move(Math.Max(0, Math.Min(Children.Count - 1, e.OldIndex)), e.NewIndex);
            }
        }

        /// <summary>
        /// The new wrapper is inserted at the statement's index within its parent scope, which
        /// keeps the node order equal to the statement order. It is then registered with Jobmap,
        /// and the dummy node of this routine is removed.
        /// </summary>
        private void m_Routine_StatementAdded(object sender, StatementAddedEventArgs e)
        {
            IkbJobMapCommand cmd = Jobmap.GetOrCreateWrapperCommand(e.Statement);

            // Update location
            int location = e.Statement.ParentScope.Statements.IndexOf(e.Statement);

            // Add command   
            cmd.Parent = this;
            Children.Insert(location, cmd);
            Jobmap.RegisterCommand(cmd);
            Jobmap.RemoveDummyNode(this);
        }

        /// <summary>
        /// m_Routine is assigned first because Initialize, InitializeProperties and UpdateNodTxt
        /// all read it. The statement handlers are attached before the properties are built.
        /// </summary>
        public RoutineWrapperCmd(JobMapViewModel jobmap, IRoutine routine)
        {
            m_Routine = routine;
            Initialize(jobmap, C_NODKEY, C_IMGKEY, C_NODTXT, C_BTNFILE, C_XMLKEY);

            IniFile ini = new IniFile(m_FullButtonFileName);
            m_TemplateSrc3FileName = ini.ReadIniString("Command", "SrcFile3", "");
            m_TemplateDat3FileName = ini.ReadIniString("Command", "DatFile3", "");

            m_TemplateSrc4FileName = ini.ReadIniString("Command", "SrcFile4", "");
            m_TemplateDat4FileName = ini.ReadIniString("Command", "DatFile4", "");
            m_Routine.StatementAdded += m_Routine_StatementAdded;
            m_Routine.StatementMoved += m_Routine_StatementMoved;
            m_Routine.StatementRemoving += m_Routine_StatementRemoving;

            InitializeProperties();
            UpdateNodTxt();

        }

        public override void OnParametersChanged()
        {
            base.OnParametersChanged();
        }

        /// <summary>
        /// Both values go through their setters, so the name may be changed to a unique valid name.
        /// On the main routine, which has no separate-file property, the flag is ignored.
        /// </summary>
        public bool Initialize(string newSubName, bool newSeperateFile = false)
        {
            SubName = newSubName;
            SeperateFile = newSeperateFile;
            return true;
        }

        public override bool Initialize(JobMapViewModel jm)
        {
            return true;
        }

        public override bool CanHaveChildren
        {
            get { return true; }
        }

        public override object EncapsulatedObject
        {
            get { return m_Routine; }
        }

        public override bool CanHaveAsChild(IkbJobMapCommand newChild)
        {
            return true;
        }

        public override bool CanHaveAsParent(IkbJobMapCommand newParent)
        {
            return (newParent == null);
        }

        /// <summary>
        /// The main routine takes its image path from the language database under PATH_JOBINFO.
        /// Other routines use the base image.
        /// </summary>
        public override string ImageSvg
        {
            get { return IsMainRoutine ? Jobmap.JobMaps.LanguageDatabase.GetStr("PATH_JOBINFO") : base.ImageSvg; }
        }

        public IRoutine RoutineVC
        {
            get { return m_Routine; }
        }

        /// <summary>
        /// The getter returns the routine's name. The setter normalizes with KUKAProgName. If that
        /// name is rejected by CanHaveSubName, each pass resets to the base (cut to 20 characters
        /// when longer) and appends "_" and a counter. Example: "Weld" is taken, so "Weld_1" is
        /// tried, then "Weld_2". The counter stops at 99, and "_99" is used even if it is still
        /// rejected. The full-length name is tried only on the first check.
        /// </summary>
        public string SubName
        {
            get { return m_Routine.Name; }
            set
            {
                string goodProgName = NordaVio.Applications.Helpers.Strings.KUKAProgName(value);
                string subNameTrimmed = goodProgName;
                for (int temp = 1; !CanHaveSubName(subNameTrimmed) & temp < 100; subNameTrimmed = subNameTrimmed + "_" + temp.ToString(CultureInfo.InvariantCulture).Trim(), temp++)
                {
                    if (goodProgName.Length <= 20)
                        subNameTrimmed = goodProgName;
                    else
                        subNameTrimmed = goodProgName.Substring(0, 20);
                }
                m_Routine.Name = subNameTrimmed;
                UpdateNodTxt();
            }
        }

        /// <summary>
        /// Reads false when the property is missing, as on the main routine. The setter does
        /// nothing when the property is missing or m_updatingProp is set. Otherwise it writes with
        /// the flag held, so prop_PropertyChanged skips the echo.
        /// </summary>
        public bool SeperateFile
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_SEPERATEFILES);
                return (prop != null) && (bool)prop.Value;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_SEPERATEFILES);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                prop.Value = value;
                m_updatingProp = false;
            }
        }

        /// <summary>
        /// File names used by GenerateJob, derived from the current routine name through
        /// KUKAProgName plus the .src or .dat extension.
        /// </summary>
        public string SrcFileName
        {
            get { return NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName) + ".src"; }
        }
        public string datFileName
        {
            get { return NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName) + ".dat"; }

        }
        /// <summary>
        /// Empty when the routine has no such property, that is, when it is not main. The setter
        /// writes only a value that differs and updates JobInfo directly, because the flag it holds
        /// suppresses prop_PropertyChanged. Author, Company, Division and Comment follow the same
        /// pattern, each with its own JobInfo field.
        /// </summary>
        public string ProjectsDir
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_PROJECTDIRECTORY);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.ProjectsDir = value;
                }
                m_updatingProp = false;
            }
        }
        public string ProjectName
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_PROJECTNAME);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_PROJECTNAME);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.ProjectName = value;
                }
                m_updatingProp = false;
            }
        }
        /// <summary>
        /// Joins ProjectsDir and ProjectName. The setter splits the path back into those two parts:
        /// "C:\Projects\Cell1" gives ProjectsDir "C:\Projects" and ProjectName "Cell1". A root such
        /// as "C:\", or a path ending in a separator, leaves one part empty, and then nothing is
        /// changed.
        /// </summary>
        public string OutputDir
        {
            get
            {
                return Path.Combine(ProjectsDir, ProjectName);
            }
            set
            {
                string orgFN = Path.Combine(ProjectsDir, ProjectName);
                if (string.Compare(orgFN, value) != 0)
                {
                    string newFN = value;
                    string newProjectsDir = Path.GetDirectoryName(newFN);
                    string newProgName = Path.GetFileName(newFN);
                    if (!string.IsNullOrEmpty(newProjectsDir) & !string.IsNullOrEmpty(newProgName))
                    {
                        ProjectsDir = newProjectsDir;
                        ProjectName = newProgName;
                    }
                }
            }
        }
        /// <summary>
        /// Normalizes the value, writes the property and JobInfo only when it differs, and sets the
        /// routine name in every case. Unlike the sibling setters, it does not check
        /// m_updatingProp. It also bypasses the SubName uniqueness search and always calls
        /// OnParametersChanged.
        /// </summary>
        public string JobName
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_JOBNAME);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_JOBNAME);
                if (prop == null)
                    return;

                string goodProgName = NordaVio.Applications.Helpers.Strings.KUKAProgName(value);
                if (((string)prop.Value).CompareTo(goodProgName) != 0)
                {
                    prop.Value = goodProgName;
                    m_Jobmap.JobInfo.JobName = goodProgName;
                }
                m_Routine.Name = goodProgName;

                OnParametersChanged();
            }
        }
        /// <summary>
        /// Same guarded pattern as ProjectsDir, mirrored into JobInfo.Author.
        /// </summary>
        public string Author
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_AUTHOR);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_AUTHOR);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.Author = value;
                }
                m_updatingProp = false;
            }
        }
        public string Company
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_COMPANY);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_COMPANY);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.Company = value;
                }
                m_updatingProp = false;
            }
        }
        public string Division
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_DIVISION);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_DIVISION);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.Division = value;
                }
                m_updatingProp = false;
            }
        }
        public string Comment
        {
            get
            {
                IProperty prop = m_Routine.GetProperty(C_COMMENT);
                return (prop != null)
                    ? (prop.Value as string)
                    : string.Empty;
            }
            set
            {
                IProperty prop = m_Routine.GetProperty(C_COMMENT);
                if (prop == null)
                    return;

                if (m_updatingProp)
                    return;

                m_updatingProp = true;
                if (((string)prop.Value).CompareTo(value) != 0)
                {
                    prop.Value = value;
                    m_Jobmap.JobInfo.Comment = value;
                }
                m_updatingProp = false;
            }
        }

        /// <summary>
        /// Rejects empty names, names that KUKAProgName would change (case ignored), and names held
        /// by any other routine, compared without regard to case. The routine itself is skipped, so
        /// keeping its current name is allowed.
        /// </summary>
        public bool CanHaveSubName(string name)
        {
            // Action based on name
            if (string.IsNullOrEmpty(name))
                return false;

            if (!name.Equals(NordaVio.Applications.Helpers.Strings.KUKAProgName(name), StringComparison.InvariantCultureIgnoreCase))
                return false;

            foreach (IRoutine rout in Jobmap.Program.Routines)
            {
                if (!rout.Equals(m_Routine) && name.Equals(rout.Name, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the normalized name if it is free. Otherwise it counts up from the trailing
        /// number, cutting the prefix so that prefix plus number fits in 23 characters: with number
        /// "12", the prefix keeps at most 21 characters. Example: "Pick7" is used, so "Pick8" is
        /// tried. Unlike UnusedProgName, the routine's own name counts as taken. Trailing digits
        /// too large for int leave icom at 0, so counting restarts at 1.
        /// </summary>
        public static string UniqueRoutineName(string wantedName, IProgram program)
        {
            string goodProgName = NordaVio.Applications.Helpers.Strings.KUKAProgName(wantedName);
            if (program == null)
                return goodProgName;

            if (!IsRoutineNameUsed(goodProgName, program))
                return goodProgName;

            // Get incremental part of name
            Match match = Regex.Match(goodProgName, @"^(\w*?)(\d*)$");
            string com = match.Groups[1].Value;
            string inc = match.Groups[2].Value;
            int icom = 0;
            int.TryParse(inc, NumberStyles.Integer, CultureInfo.InvariantCulture, out icom);

            // Check all routines in this program
            while (icom < int.MaxValue)
            {
                icom++;
                string icomStr = icom.ToString(CultureInfo.InvariantCulture);
                goodProgName = NordaVio.Applications.Helpers.Strings.KUKAProgName(com.Substring(0, Math.Min(com.Length, 23 - icomStr.Length)) + icomStr);
                if (!IsRoutineNameUsed(goodProgName, program))
                    return goodProgName;
            }

            // Reached only after the counter reaches int.MaxValue. This returns the name as passed
            // in, without normalization.
            return wantedName;
        }

        /// <summary>
        /// Case-insensitive check over all routines in the program, with no exclusions. A null
        /// program counts as not used.
        /// </summary>
        public static bool IsRoutineNameUsed(string routineName, IProgram program)
        {
            if (program == null)
                return false;

            foreach (IRoutine rout in program.Routines)
            {
                if (rout.Name.Equals(routineName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reference comparison with the program's MainRoutine, so the answer can change when the
        /// program picks a different main routine.
        /// </summary>
        public bool IsMainRoutine
        {
            get
            {
                return ReferenceEquals(m_Routine.Program.MainRoutine, m_Routine);
            }
        }

        /// <summary>
        /// Read data from xml
        /// </summary>
        /// <param name="xmlSubElement"></param>
        public override void xmlGet(XmlElement xmlSubElement)
        {
            // The base is read first, then the properties are rebuilt, and only then are the saved
            // parameters applied. The SeperateFile setter does nothing until its property exists,
            // and InitializeProperties resets that property. SubName goes through its setter, so a
            // loaded name can be changed to a unique valid one.
            base.xmlGet(xmlSubElement);

            InitializeProperties();

            foreach (XmlElement node in xmlSubElement.ChildNodes)
            {
                string key = node.Name;

                switch (key)
                {
                    case "Parameters":
                        foreach (XmlAttribute atr in node.Attributes)
                        {
                            key = atr.Name;
                            switch (key)
                            {
                                case "SubName":
                                    SubName = atr.Value;
                                    break;

                                case "SeperateFile":
                                    SeperateFile = NordaVio.Applications.Helpers.Strings.Bool0(atr.Value);
                                    break;

                                default:
                                    break;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Write data to xml
        /// </summary>
        /// <param name="xmlFatherElement"></param>
        /// <param name="oDoc"></param>
        /// <returns></returns>
        public override XmlElement xmlAdd(XmlElement xmlFatherElement, XmlDocument oDoc)
        {
            // Expects base.xmlAdd to have created a Parameters child element. The flag is written
            // through XmlConvert as "true" or "false".
            XmlElement oCmd = base.xmlAdd(xmlFatherElement, oDoc);

            XmlElement param = (XmlElement)oCmd.SelectSingleNode("Parameters");
            param.SetAttribute("SubName", SubName);
            param.SetAttribute("SeperateFile", System.Xml.XmlConvert.ToString(SeperateFile));

            return oCmd;

        }

        /// <summary>
        /// For separate-file routines, probes SRCFile_1, SRCFile_2 and so on in the [Files] section
        /// until it finds an empty key. It then writes the src and dat names under that index.
        /// Example: SRCFile_1 and SRCFile_2 are set, so SRCFile_3 and DATFile_3 are written. Only
        /// SRCFile keys are probed.
        /// </summary>
        public override void GenerateJob(string jobFileName)
        {
            base.GenerateJob(jobFileName);

            if (SeperateFile)
            {
                int nFile = 1;

                IniFile ini = new IniFile(jobFileName);
                while (!string.IsNullOrEmpty(ini.ReadIniString("Files", "SRCFile_" + nFile.ToString(CultureInfo.InvariantCulture).Trim(), string.Empty)))
                    nFile++;

                ini.WriteIniString("Files", "SRCFile_" + nFile.ToString(CultureInfo.InvariantCulture).Trim(), this.SrcFileName);
                ini.WriteIniString("Files", "DATFile_" + nFile.ToString(CultureInfo.InvariantCulture).Trim(), this.datFileName);
            }

        }

        /// <summary>
        /// Generates KRL (program) code
        /// </summary>
        /// <returns></returns>
        public override bool GenerateCodeHeader(out string Src, out string Dat, out string templateFileName)
        {
            // Separate-file routines use the 3 templates read from the button ini. Others use the
            // base class templates. templateFileName reports only the src template.
            string strProgSrc, strProgDat, srcTemplateFileName, datTemplateFileName;

            if (SeperateFile)
            {
                srcTemplateFileName = m_TemplateSrc3FileName;
                datTemplateFileName = m_TemplateDat3FileName;
            }
            else
            {
                srcTemplateFileName = TemplateSrcFileName;
                datTemplateFileName = TemplateDatFileName;
            }

            templateFileName = Templates.TemplateFullFileName(Jobmap, srcTemplateFileName);

            // A number between 0 and 1999999 taken from the clock. The same value goes into both
            // the src and the dat text, so the pair carries a matching __GENDATNUMBER__.
            int randomValue = (int)(DateTime.Now.Ticks % 2000000);

            strProgSrc =
                Templates.GetTemplate(Jobmap, srcTemplateFileName);

            strProgSrc =
                strProgSrc.Replace("__NAME__", NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName));

            strProgSrc =
                strProgSrc.Replace("__GENDATNUMBER__", NordaVio.Applications.Helpers.Strings.Output(randomValue, 0));

            // Only the src header receives the variable declarations generated for this routine.
            // The dat header gets just the name and the number.
            strProgSrc =
                strProgSrc.Replace("__VARIABLES__", m_Jobmap.ProgramVariables.GenerateKrl(RoutineVC));
            
            Src = strProgSrc;

            strProgDat =
                Templates.GetTemplate(Jobmap, datTemplateFileName);

            strProgDat =
                strProgDat.Replace("__NAME__", NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName));

            strProgDat =
                strProgDat.Replace("__GENDATNUMBER__", NordaVio.Applications.Helpers.Strings.Output(randomValue, 0));
            Dat = strProgDat;
            return true;
        }

        public override bool GenerateCodeFooter(out string Src, out string Dat, out string templateFileName)
        {
            // Mirrors the header but uses the 4 templates for separate files and the base
            // Template2 names otherwise. Only __NAME__ is replaced.
            string strProgSrc, strProgDat, srcTemplateFileName, datTemplateFileName;

            if (SeperateFile)
            {
                srcTemplateFileName = m_TemplateSrc4FileName;
                datTemplateFileName = m_TemplateDat4FileName;
            }
            else
            {
                srcTemplateFileName = Template2SrcFileName;
                datTemplateFileName = Template2DatFileName;
            }

            templateFileName = Templates.TemplateFullFileName(Jobmap, srcTemplateFileName);

            strProgSrc =
                Templates.GetTemplate(Jobmap, srcTemplateFileName);

            strProgSrc =
                strProgSrc.Replace("__NAME__", NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName));

            Src = strProgSrc;

            strProgDat =
                Templates.GetTemplate(Jobmap, datTemplateFileName);

            strProgDat =
                strProgDat.Replace("__NAME__", NordaVio.Applications.Helpers.Strings.KUKAProgName(SubName));

            Dat = strProgDat;
            return true;
        }

        public override void Edit()
        {
        }

        /// <summary>
        /// The main routine shows "MAIN " followed by the job name. Other routines show the keyword
        /// and the routine name, and a trailing " *" marks a routine written to its own files.
        /// </summary>
        public override void UpdateNodTxt()
        {
            if (IsMainRoutine)
            {
                NodTxt = "MAIN " + JobName;
            }
            else
            {
                if (SeperateFile)
                {
                    NodTxt = m_KeyWordJM + " " + SubName + " *";
                }
                else
                {
                    NodTxt = m_KeyWordJM + " " + SubName;
                }
            }

        }

        /// <summary>
        /// The routine as a statement scope. This is null if the routine does not implement
        /// IStatementScope, or after Dispose.
        /// </summary>
        public override IStatementScope Scope
        {
            get
            {
                return EncapsulatedObject as IStatementScope;
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison, unlike the other name checks here, which
        /// ignore case. Returns null for a null program or when no routine matches.
        /// </summary>
        public static IRoutine FindRoutine(string newSubName, IProgram program)
        {
            if (program == null)
                return null;

            foreach (IRoutine rout in program.Routines)
            {
                if (rout.Name == newSubName)
                    return rout;
            }

            return null;
        }

        protected override void SetSelection()
        {
            base.SetSelection();
        }

        /// <summary>
        /// Removes all three property handlers from every property, whichever one each had.
        /// Removing a handler that was never added has no effect in C#. It then detaches the
        /// statement events and drops the routine before the base cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_Routine != null)
            {
                var list = m_Routine.Properties;
                foreach (IProperty prop in list)
                {
                    prop.PropertyChanged -= prop_PropertyChanged;
                    prop.PropertyChanged -= prop_ButtonProjectDirPropertyChanged;
                    prop.PropertyChanged -= prop_ButtonSetProjectNamePropertyChanged;
                }
                m_Routine.StatementAdded -= m_Routine_StatementAdded;
                m_Routine.StatementMoved -= m_Routine_StatementMoved;
                m_Routine.StatementRemoving -= m_Routine_StatementRemoving;
                m_Routine = null;
            }
            base.Dispose(disposing);
        }

    }
}
