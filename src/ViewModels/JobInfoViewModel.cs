/*
 * Holds the job description for one job map and keeps it in step with three places: the ini
 * settings file, the main routine's command and the saved XML layout. The job description covers
 * the projects directory, project name, job name, author, company, division and comment. The
 * constructor builds defaults from localized texts and loads the ini values over them. It then
 * prefers the main routine's values when a main routine exists. Each field setter changes the
 * working copy in place, raises JobInfoChangedEvent with a clone of the previous state, copies the
 * value to the main routine command and notifies bindings. XmlReadJobInfo, XmlAddJobInfo and
 * XmlAddJobHistory read and write the same data, plus a revision history kept in three parallel
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Services;
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
    public class JobInfoViewModel
    : PropertyChangedBase
    {
        public const int C_MAX_JOBNAME_LENGTH = 24;

        public const int C_MAX_FOLDERNAME_LENGTH = 100;

        public const int C_MAX_INFOS_LENGTH = 100;

        private JobMap.JobMapViewModel m_JobMap;


        /// <summary>
        /// Working copy behind all bound properties: field setters mutate it in place, while
        /// JobInfoStruct replaces it with a clone.
        /// </summary>
        private rJobInfoSettings m_JobInfo;

        /// <summary>
        /// Defaults that serve as ini fallbacks in LoadFromIni and as the target of Reset.
        /// </summary>
        private rJobInfoSettings m_DefaultJobInfo;

        /// <summary>
        /// Values read from the ini file at construction; Load does not refresh this field.
        /// </summary>
        private rJobInfoSettings m_SavedJobInfo;


        /// <summary>
        /// Revision history as three index-aligned lists, where entry i of each describes the same
        /// revision; they are always added to and cleared together.
        /// </summary>
        private List<string> m_HistoryDates = new List<string>();

        private List<string> m_HistoryAuthors = new List<string>();

        private List<string> m_HistoryComments = new List<string>();

        /// <summary>
        /// Re-entrancy guard, set while a setter runs. Any property write made during that time,
        /// for example from a JobInfoChangedEvent handler, is ignored instead of recursing.
        /// </summary>
        private bool m_UpdatingProperties = false; // are we updating ourselves?

        public JobInfoViewModel(JobMap.JobMapViewModel jobmap)
        {
            m_JobMap = jobmap;

            // When LayoutUri is null, the null-conditional gives null, GetFileNameWithoutExtension
            // returns null and the robot name is used alone. A layout path ending in /Cell.vcmx
            // with robot R1 gives Cell\R1 on Windows.
            string localDir = Path.GetFileNameWithoutExtension(jobmap.JobMaps.LANDALIASim.LayoutUri?.AbsolutePath);
            string name = jobmap.Robot.Name;
            if (localDir != null)
            {
                name = Path.Combine(localDir, name);
            }
            // The directory separator is not among the invalid path characters, so only other
            // characters are stripped and the Cell\R1 shape survives.
            var invalidChars = Path.GetInvalidPathChars();
            foreach (var c in invalidChars)
            {
                name = name.Replace(c.ToString(), string.Empty);
            }

            // The default job name goes through the same name helper that the JobName setter and
            // LoadFromIni use.
            m_DefaultJobInfo = new rJobInfoSettings( @"C:\Temp\",
                                                     m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_PROJECT"),
                                                     Strings.KUKAProgName(m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_JOB")),
                                                     m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_AUTHOR"),
                                                     m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_COMPANY"),
                                                     m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_DIVISION"),
                                                     m_JobMap.JobMaps.LanguageDatabase.GetStr("TXT_MY_COMMENT"));


            // Must run after m_DefaultJobInfo is built, because its fields are the ini fallbacks.
            // Until InitFrom finds a main routine, m_JobInfo and m_SavedJobInfo are the same
            // instance, so setter edits also show up in SavedJobInfo.
            m_SavedJobInfo = this.LoadFromIni();
            m_JobInfo = m_SavedJobInfo;
            // If the job map already has a main routine command, its stored values win over the
            // ini values, and JobInfoStruct copies them back to that command.
            InitFrom(this.MainRoutineCmd);

            // Set only after the ini load, so a missing ProjectName key falls back to the
            // localized project text, while Reset uses this layout-and-robot name.
            m_DefaultJobInfo.ProjectName = name;
        }


        /// <summary>
        /// newJobInfo is the live working object; oldJobInfo is a separate instance holding the
        /// state before the change.
        /// </summary>
        public delegate void JobInfoChangedDelegate(rJobInfoSettings newJobInfo, rJobInfoSettings oldJobInfo);

        public event JobInfoChangedDelegate JobInfoChangedEvent;

        /// <summary>
        /// Goes through JobInfoStruct, so the argument is cloned, the event fires and the main
        /// routine command is updated.
        /// </summary>
        public void InitFrom(rJobInfoSettings JobInfo)
        {
            JobInfoStruct = JobInfo;
        }

        /// <summary>
        /// A null routine leaves the current values unchanged.
        /// </summary>
        public void InitFrom(RoutineWrapperCmd mainRoutine)
        {
            if (mainRoutine == null)
            {
                return;
            }
            rJobInfoSettings mainRoutineSettings = new rJobInfoSettings( mainRoutine.ProjectsDir,
                                                                     mainRoutine.ProjectName,
                                                                     mainRoutine.JobName,
                                                                     mainRoutine.Author,
                                                                     mainRoutine.Company,
                                                                     mainRoutine.Division,
                                                                     mainRoutine.Comment);
            JobInfoStruct = mainRoutineSettings;
        }

        /// <summary>
        /// Tries the given directory, then C:\Temp\ if the first does not exist; C:\ is returned
        /// last without an existence check.
        /// </summary>
        private string GuessGoodProjectsDir(string originalDir)
        {
            // check weather the projectspath is valid or empty
            string retDir = originalDir;
            if (Directory.Exists(retDir))
            {
                return retDir;
            }
            retDir = @"C:\Temp\";
            if (Directory.Exists(retDir))
            {
                return retDir;
            }
            retDir = @"C:\";
            return retDir;
        }


        /// <summary>
        ///     Stores the directory where the project is located.
        /// </summary>
        public string ProjectsDir
        {
            get { return m_JobInfo.ProjectsDir; }
            // Same pattern as every field setter below. It returns while another setter runs and
            // does nothing if the value equals the current one. Otherwise it clones the old state,
            // changes the field, raises the event, copies the value to the main routine command
            // and notifies bindings. OutputDir is notified too because it is built from this
            // field.
            set
            {
                if( m_UpdatingProperties )
                {
                    return;
                }
                m_UpdatingProperties = true;
                // Writing the same text again therefore raises no event and leaves the routine
                // command untouched.
                if (m_JobInfo.ProjectsDir.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    this.m_JobInfo.ProjectsDir = value;
                    if(JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.ProjectsDir = value;
                    }
                    this.NotifyOfPropertyChange("ProjectsDir");
                    this.NotifyOfPropertyChange("OutputDir");
                }
                m_UpdatingProperties = false;
            }
        }

	    /// <summary>
        ///     Stores the name of the project.
        /// </summary>
        public string ProjectName
        {
            get { return m_JobInfo.ProjectName; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                // ProjectName is also part of OutputDir, hence the second notification.
                if (m_JobInfo.ProjectName.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    this.m_JobInfo.ProjectName = value;
                    if(JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.ProjectName = value;
                    }
                    this.NotifyOfPropertyChange("ProjectName");
                    this.NotifyOfPropertyChange("OutputDir");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     The temporarily stored output directory, GIVEN BY PROJECTNAME AND PROJECTSDIR
        /// </summary>
        public string OutputDir
        {
            // Derived, not stored: ProjectsDir C:\Temp\ with ProjectName MyProject reads as
            // C:\Temp\MyProject.
            get { return Path.Combine(this.m_JobInfo.ProjectsDir, this.m_JobInfo.ProjectName); }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                var path = Path.Combine(this.m_JobInfo.ProjectsDir, this.m_JobInfo.ProjectName);
                if (path.CompareTo(value) != 0)
                {
                    rJobInfoSettings oldJobInfo = this.m_JobInfo.Clone();
                    path = value;
                    // The value is split back into its parts: D:\Work\Cell1 becomes ProjectsDir
                    // D:\Work and ProjectName Cell1. For D:\ (no directory part) or D:\Work\ (no
                    // name part) the stored fields and the event are skipped. The routine command
                    // still receives the full value, and all three notifications still fire.
                    var directoryName = Path.GetDirectoryName(path);
                    var file = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(directoryName) & !string.IsNullOrEmpty(file))
                    {
                        this.m_JobInfo.ProjectsDir = directoryName;
                        this.m_JobInfo.ProjectName = file;
                        if( this.JobInfoChangedEvent != null )
                        {
                            this.JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                        }
                    }                  
                    var routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        // The routine command gets the whole path here, whereas the other setters
                        // pass single fields.
                        routineWrapperCmd.OutputDir = value;
                    }
                    this.NotifyOfPropertyChange("OutputDir");
                    this.NotifyOfPropertyChange("ProjectName");
                    this.NotifyOfPropertyChange("ProjectsDir");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     Stores the job name
        ///     Be careful: don't change the actual content of property.
        /// </summary>
        public string JobName
        {
            get { return m_JobInfo.JobName; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                // The value is passed through the name helper before comparing, so input that maps
                // to the current name changes nothing. The getter returns the processed name
                // rather than the text that was set.
                string str = Strings.KUKAProgName(value);
                if (m_JobInfo.JobName.CompareTo(str) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    this.m_JobInfo.JobName = str;
                    if(JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.JobName = str;
                    }
                    this.NotifyOfPropertyChange("JobName");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     Stores the author of the job
        /// </summary>
        public string Author
        {
            get { return m_JobInfo.Author; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                if (m_JobInfo.Author.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    this.m_JobInfo.Author = value;
                    if(JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.Author = value;
                    }
                    this.NotifyOfPropertyChange("Author");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     Stores the company name
        /// </summary>
        public string Company
        {
            get { return m_JobInfo.Company; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                if (m_JobInfo.Company.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    this.m_JobInfo.Company = value;
                    if(JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.Company = value;
                    }
                    this.NotifyOfPropertyChange("Company");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     Stores the responsible division / department.
        /// </summary>
        public string Division
        {
            get { return m_JobInfo.Division; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                if (m_JobInfo.Division.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    m_JobInfo.Division = value;
                    if (JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = this.MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.Division = value;
                    }
                    this.NotifyOfPropertyChange("Division");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     Stores a general comment that can be added to the cell.
        /// </summary>
        public string Comment
        {
            get { return m_JobInfo.Comment; }
            set
            {
                if (m_UpdatingProperties)
                {
                    return;
                }
                m_UpdatingProperties = true;
                if (m_JobInfo.Comment.CompareTo(value) != 0)
                {
                    var oldJobInfo = m_JobInfo.Clone();
                    m_JobInfo.Comment = value;
                    if (JobInfoChangedEvent != null)
                    {
                        JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                    }
                    RoutineWrapperCmd routineWrapperCmd = MainRoutineCmd;
                    if (routineWrapperCmd != null)
                    {
                        routineWrapperCmd.Comment = value;
                    }
                    NotifyOfPropertyChange("Comment");
                }
                m_UpdatingProperties = false;
            }
        }

        /// <summary>
        ///     The current date as a string.
        /// </summary>
        public string Date
        {
            // Evaluated on each read in the current culture's format; it is not stored.
            get { return DateTime.Now.ToString(); }
        }

        /// <summary>
        ///     A structure that contains most of the job info settings.
        /// </summary>
        public rJobInfoSettings JobInfoStruct
        {
            get
            {
                return m_JobInfo;
            }
            // Stores a clone, so the caller's object, such as m_DefaultJobInfo in Reset, is never
            // changed by later setter edits. The previous instance goes to the event as the old
            // state without copying, since nothing edits it after this point. There is no equality
            // check and no guard here, so the event is raised on every assignment.
            set
            {
                var oldJobInfo = m_JobInfo;
                m_JobInfo = value.Clone();
                if (JobInfoChangedEvent != null)
                {
                    JobInfoChangedEvent(m_JobInfo, oldJobInfo);
                }
                // An empty name refreshes every bound property at once.
                this.NotifyOfPropertyChange("");
                // Copies every stored field to the main routine command; OutputDir is not sent
                // separately here.
                RoutineWrapperCmd routineWrapperCmd = MainRoutineCmd;
                if (routineWrapperCmd != null)
                {
                    routineWrapperCmd.Comment = Comment;
                    routineWrapperCmd.Division = Division;
                    routineWrapperCmd.Company = Company;
                    routineWrapperCmd.Author = Author;
                    routineWrapperCmd.JobName = JobName;
                    routineWrapperCmd.ProjectName = ProjectName;
                    routineWrapperCmd.ProjectsDir = ProjectsDir;
                }
            }
        }

        /// <summary>
        ///     A structure that contains the saved setting from the ini file.
        /// </summary>
        public rJobInfoSettings SavedJobInfo
        {
            get { return m_SavedJobInfo; }
        }

        /// <summary>
        ///     A structure that contains the default used settings if no ini file is existing.
        /// </summary>
        public rJobInfoSettings DefaultJobInfo
        {
            get { return m_DefaultJobInfo; }
        }

        public string ImageSvg
        {
            get
            {
                return m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_JOBINFO");
            }
        }

        public bool IsSelected { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Looked up on each access, so it follows program changes. It is null when there is no job
        /// map or program, or when the main routine's command is not a RoutineWrapperCmd.
        /// </summary>
        private RoutineWrapperCmd MainRoutineCmd
        {
            get
            {
                if (this.m_JobMap == null || this.m_JobMap.Program == null)
                {
                    return null;
                }
                return this.m_JobMap.GetJobmapCommand(this.m_JobMap.Program.MainRoutine) as RoutineWrapperCmd;
            }
        }

        /// <summary>
        /// Selects the main routine in the simulation's selection manager, but only when the job
        /// map is valid and has a program.
        /// </summary>
        public void ShowPropertyPage()
        {
            if (!m_JobMap.IsValid)
            {
                return;
            }
            if (this.m_JobMap.Program == null)
            {
                return;
            }
            this.m_JobMap.JobMaps.LANDALIASim.SelectionManager.SetSelection(this.m_JobMap.Program.MainRoutine);
        }

        /// <summary>
        /// Reads the Job section key by key, and each missing key falls back to the matching
        /// default field. The job name passes through the same name helper as the JobName setter.
        /// </summary>
        private rJobInfoSettings LoadFromIni()
        {
            IniFile iniFile = new IniFile(m_JobMap.JobMaps.SettingsGeneral.IniFileName);
            return new rJobInfoSettings(
                iniFile.ReadIniString("Job", "ProjectsDir", this.m_DefaultJobInfo.ProjectsDir),
                iniFile.ReadIniString("Job", "ProjectName", this.m_DefaultJobInfo.ProjectName),
                Strings.KUKAProgName(iniFile.ReadIniString("Job", "JobName", this.m_DefaultJobInfo.JobName)),
                iniFile.ReadIniString("Job", "Author", this.m_DefaultJobInfo.Author),
                iniFile.ReadIniString("Job", "Company", this.m_DefaultJobInfo.Company),
                iniFile.ReadIniString("Job", "Division", this.m_DefaultJobInfo.Division),
                iniFile.ReadIniString("Job", "Comment", this.m_DefaultJobInfo.Comment)
                );
        }

        /// <summary>
        /// Writes the same seven Job keys that LoadFromIni reads, so a save followed by a load
        /// restores the values, with the job name passed through the helper again.
        /// </summary>
        private void SaveToIni(rJobInfoSettings jobInfo)
        {
            IniFile iniFile = new IniFile(m_JobMap.JobMaps.SettingsGeneral.IniFileName);
            iniFile.WriteIniString("Job", "ProjectsDir", jobInfo.ProjectsDir);
            iniFile.WriteIniString("Job", "ProjectName", jobInfo.ProjectName);
            iniFile.WriteIniString("Job", "JobName", jobInfo.JobName);
            iniFile.WriteIniString("Job", "Author", jobInfo.Author);
            iniFile.WriteIniString("Job", "Company", jobInfo.Company);
            iniFile.WriteIniString("Job", "Division", jobInfo.Division);
            iniFile.WriteIniString("Job", "Comment", jobInfo.Comment);
        }

        /// <summary>
        /// Finds the first General element anywhere in the document; if there is none it returns
        /// false and changes nothing.
        /// </summary>
        public bool XmlReadJobInfo(XmlDocument odoc)
        {
            XmlElement docElement = odoc.SelectSingleNode(@".//General") as XmlElement;
            if (docElement == null)
            {
                return false;
            }

            // Only the first JobInfo or JobInfo2 child is used, whichever comes first. Values are
            // written straight into m_JobInfo, so no event fires, the routine command is not
            // updated and bindings are not notified. GetAttribute returns an empty string for a
            // missing attribute.
            foreach (XmlElement childNode in docElement.ChildNodes)
            {
                if (childNode.Name == "JobInfo")
                { // old KUKAsim Format

                    m_JobInfo.ProjectName = childNode.GetAttribute("ProjectName");
                    // The older element stores the projects directory in an attribute named
                    // OutputDir.
                    m_JobInfo.ProjectsDir = childNode.GetAttribute("OutputDir");

                    m_JobInfo.JobName = childNode.GetAttribute("JobName");
                    m_JobInfo.Author = childNode.GetAttribute("Author");
                    m_JobInfo.Company = childNode.GetAttribute("Company");
                    m_JobInfo.Division = childNode.GetAttribute("Division");
                    m_JobInfo.Comment = childNode.GetAttribute("Comment");
                    break;
                }
                if (childNode.Name == "JobInfo2")
                { // NordaVio KUKAsim Format

                    m_JobInfo.ProjectsDir = childNode.GetAttribute("ProjectsDir");
                    m_JobInfo.ProjectName = childNode.GetAttribute("ProjectName");
                    m_JobInfo.JobName = childNode.GetAttribute("JobName");
                    m_JobInfo.Author = childNode.GetAttribute("Author");
                    m_JobInfo.Company = childNode.GetAttribute("Company");
                    m_JobInfo.Division = childNode.GetAttribute("Division");
                    m_JobInfo.Comment = childNode.GetAttribute("Comment");
                    break;
                }
            }

            // The history is replaced, not merged: it is cleared even when the document has no
            // JobHistory element.
            this.m_HistoryDates.Clear();
            this.m_HistoryAuthors.Clear();
            this.m_HistoryComments.Clear();

            foreach (XmlElement xmlElement in docElement.ChildNodes)
            {
                if (xmlElement.Name == "JobHistory")
                { // NordaVio KUKAsim Format
                    // Every child of every JobHistory element becomes one revision. Each revision
                    // is appended to all three lists, so their indexes stay aligned.
                    foreach (XmlElement innerElement in xmlElement.ChildNodes)
                    {
                        m_HistoryDates.Add(innerElement.GetAttribute("Date"));
                        m_HistoryAuthors.Add(innerElement.GetAttribute("Author"));
                        m_HistoryComments.Add(innerElement.GetAttribute("Comment"));
                    }
                }
            }

            return true;
        }

        public void XmlAddJobInfo(XmlElement xmlFatherElement, XmlDocument odoc)
        {
            // OutputDir is written as well, but the JobInfo2 branch of XmlReadJobInfo takes
            // ProjectsDir and ProjectName and does not read it.
            XmlElement element = odoc.CreateElement("JobInfo2");
            element.SetAttribute("OutputDir", OutputDir);
            element.SetAttribute("ProjectsDir", m_JobInfo.ProjectsDir);
            element.SetAttribute("ProjectName", m_JobInfo.ProjectName);
            element.SetAttribute("JobName", m_JobInfo.JobName);
            element.SetAttribute("Author", m_JobInfo.Author);
            element.SetAttribute("Company", m_JobInfo.Company);
            element.SetAttribute("Division", m_JobInfo.Division);
            element.SetAttribute("Comment", m_JobInfo.Comment);
            xmlFatherElement.AppendChild(element);
        }

        public void XmlAddJobHistory(XmlElement xmlFatherElement, XmlDocument odoc)
        {
            // Each call first records a new revision for the current time, author and comment, so
            // the in-memory history grows by one per call: two revisions read from a file are
            // written back as three.
            m_HistoryDates.Add(DateTime.Now.ToString("yyyy-MM-dd-hh-mm"));
            m_HistoryAuthors.Add(m_JobInfo.Author);
            m_HistoryComments.Add(m_JobInfo.Comment);

            XmlElement element = odoc.CreateElement("JobHistory");
            xmlFatherElement.AppendChild(element);

            XmlElement revision = null;
            for (var i = 0; i < m_HistoryDates.Count; i++)
            {
                revision = odoc.CreateElement("Revision");
                revision.SetAttribute("Date", m_HistoryDates[i]);
                revision.SetAttribute("Author", m_HistoryAuthors[i]);
                revision.SetAttribute("Comment", m_HistoryComments[i]);
                element.AppendChild(revision);
            }
        }

        /// <summary>
        /// Writes the in-memory history to the History section of the given ini-style file without
        /// adding a revision. It writes NumRevisions and then Revision0, Revision1 and so on, each
        /// as date;author;comment. One stored revision gives NumRevisions=1 and a single Revision0
        /// entry.
        /// </summary>
        public void AddHistoryToJobFile(string JobFile)
        {
            IniFile iniFile = new IniFile(JobFile);
            iniFile.WriteIniString("History", "NumRevisions", Convert.ToString(m_HistoryDates.Count, CultureInfo.InvariantCulture));
            for (var i = 0; i < this.m_HistoryDates.Count; i++)
            {
                iniFile.WriteIniString("History", "Revision" + i, m_HistoryDates[i] + ";" + m_HistoryAuthors[i] + ";" + m_HistoryComments[i]);
            }
        }

        public string Name
        {
            get
            {
                return "Applications/JobInfo";
            }
        }

        /// <summary>
        /// Re-reads the ini file and applies it through JobInfoStruct; SavedJobInfo keeps the
        /// values from construction.
        /// </summary>
        public void Load()
        {
            InitFrom(LoadFromIni());
        }

        /// <summary>
        /// Saves the current working copy, including edits not yet pushed anywhere else.
        /// </summary>
        public void Save()
        {
            this.SaveToIni(m_JobInfo);
        }

        public void Apply()
        {
        }

        public void Cancel()
        {
        }

        public void Help()
        {
            m_JobMap.JobMaps.Help.DisplayNr(eHelpID.eIDH_AP_JOB_DEFINE);
        }

        /// <summary>
        /// Applies the defaults through JobInfoStruct, which clones them, so later edits do not
        /// alter DefaultJobInfo.
        /// </summary>
        public void Reset()
        {
            JobInfoStruct = m_DefaultJobInfo;
        }

        /// <summary>
        /// Value holder for the seven job fields. Clone is a shallow MemberwiseClone, which still
        /// gives independent copies because every field is a string and strings are immutable.
        /// </summary>
        [Serializable]
        public class rJobInfoSettings
        {
            public string ProjectsDir { get; set; }

            public string ProjectName { get; set; }

            public string JobName { get; set; }

            public string Author { get; set; }

            public string Company { get; set; }

            public string Division { get; set; }

            public string Comment { get; set; }

            public rJobInfoSettings(string projectsDir, string projectName, string jobName, string author, string company, string division, string comment)
            {
                ProjectsDir = projectsDir;
                ProjectName = projectName;
                JobName = jobName;
                Author = author;
                Company = company;
                Division = division;
                Comment = comment;
            }

            public rJobInfoSettings Clone()
            {
                return MemberwiseClone() as rJobInfoSettings;
            }
        }
    }
}
