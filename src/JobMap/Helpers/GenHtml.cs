/*
 * Builds an HTML report for a job map. It reads HTML template files, fills their double-underscore
 * tokens with job, tool, base, robot and module data, and writes the result as <JobName>.htm in
 * the job's output folder. GenHtmFile is the entry point: it creates the output, Images and Styles
 * folders, asks whether to overwrite, copies the style and image folders, and then calls
 * HtmWriteHtm, which assembles the main template from the other template-filling methods. Each
 * template is looked up first in the user's template folder and then in the installation folder,
 * in the subfolder named by the robot's HtmlTemplates setting. The job map given to the
 * constructor is the state these methods share, and the report data is read from it.
 */
using System;
using System.Linq;
using System.IO;
using VisualComponents.UX.Shared;
using VisualComponents.Create3D;
using NordaVio.Applications.ViewModels;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Controls;
using NordaVio.Applications.Services;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Settings;
using NordaVio.Applications.Types;
using Caliburn.Micro;

namespace NordaVio.Applications.JobMap.Helpers
{
    class GenHtml
    {
        #region Fields

        // Constants
        private const string C_DATEFORMAT = "yyyy-mm-dd hh:mm:ss";
        /// <summary>
        /// Template file names, resolved through GetHtmTemplate against the user folder first and
        /// then the system folder.
        /// </summary>
        private const string C_TEMPLATE_MAIN = "Applications_Main.htm";
        private const string C_TEMPLATE_CELLMAPNODE = "Applications_CellMapNode.htm";
        private const string C_TEMPLATE_JOBMAPNODE = "Applications_JobMapNode.htm";
        private const string C_TEMPLATE_JOBINFO = "Applications_JobInfo.htm";
        private const string C_TEMPLATE_TOOL = "Applications_Tool.htm";
        private const string C_TEMPLATE_BASE = "Applications_Base.htm";
        private const string C_TEMPLATE_ROBOTINFO = "Applications_RobotInfo.htm";
        private const string C_TEMPLATE_ROBOTAXIS = "Applications_RobotAxis.htm";
        private const string C_TEMPLATE_ROBOTHOMEPOS = "Applications_RobotHomePos.htm";

        /// <summary>
        /// Decimal places passed to Strings.Output: 1 for the X, Y and Z frame values and 2 for the
        /// A, B and C angles.
        /// </summary>
        private const short C_PRECISION_MM = 1;
        private const short C_PRECISION_DEG = 2;

        /// <summary>
        /// GenHtmFile return values. True tells the caller to stop. False means carry on, and it is
        /// also returned when the file was skipped without being written.
        /// </summary>
        private const bool C_ACTION_CANCEL = true;
        private const bool C_ACTION_CONTINUE = false;

        /// <summary>
        /// Source of all report data. It can be null, and GenHtmFile then returns cancel before
        /// touching anything else.
        /// </summary>
        private JobMapViewModel m_Jobmap;

        #endregion

        #region Constructor

        public GenHtml(JobMapViewModel jobmap)
        {
            m_Jobmap = jobmap;
        }

        #endregion

        #region Static HtmTemplates Methods
        /// <summary>
        /// Creates the user template folder, including missing parent folders, as
        /// DirectoryInfo.Create does. An existing folder is left as it is.
        /// </summary>
        public static void InitializeUserFiles()
        {
            // Create the user HtmTemplates folder if it does not exist
            var settingsGeneral = IoC.Get<SettingsGeneral>();
            var systemdir = new DirectoryInfo(Path.Combine(settingsGeneral.InstallationFolder, "HtmTemplates"));
            var userdir = new DirectoryInfo(GenHtml.HtmTemplatesDirUser);
            if (!userdir.Exists)
            {
                userdir.Create();
            }
        }


        /// <summary>
        /// Recomputed on each read, under the current user's Personal (Documents) special folder.
        /// </summary>
        public static string HtmTemplatesDirUser
        {
            get
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(p, @"LANDALIA\LANDALIA Sim 3.1\My Templates\HtmTemplates");
            }
        }

        /// <summary>
        /// Reads the installation folder from the SettingsGeneral instance that Caliburn's IoC
        /// resolves, on every read.
        /// </summary>
        public static string HtmTemplatesDirSystem
        {
            get
            {
                SettingsGeneral settingsGeneral = IoC.Get<SettingsGeneral>();
                return Path.Combine(settingsGeneral.InstallationFolder, @"HtmTemplates");
            }
        }


        /// <summary>
        /// Prefers the user copy. For example, with choice "Std" and name "X.htm", it returns
        /// &lt;user&gt;\Std\X.htm if that file exists, and otherwise &lt;system&gt;\Std\X.htm, even
        /// when that file is missing too. GetHtmTemplate then reports the missing file.
        /// </summary>
        public static string getFullHtmTemplateFileName(string templateschoice, string name)
        {
            var fn = Path.Combine(GenHtml.HtmTemplatesDirUser, templateschoice, name);
            if (!File.Exists(fn))
                fn = Path.Combine(GenHtml.HtmTemplatesDirSystem, templateschoice, name);
            return fn;
        }

        #endregion

        #region Main Function

        /// <summary>
        /// Writes the report and returns C_ACTION_CANCEL or C_ACTION_CONTINUE. HtmFile is set to
        /// the target path as soon as the job map is known. bYesToAll is passed by ref to the
        /// overwrite prompt, so a "yes to all" answer carries over to later calls.
        /// </summary>
        public bool GenHtmFile(out String HtmFile, ref bool bYesToAll)
        {
            HtmFile = string.Empty;
            if (m_Jobmap == null)
            {
                return C_ACTION_CANCEL;
            }

            string dirName = m_Jobmap.JobInfo.OutputDir;
            // For example, OutputDir "D:\Out" and JobName "Weld1" give "D:\Out\Weld1.htm".
            HtmFile = Path.Combine( dirName, m_Jobmap.JobInfo.JobName + ".htm");

            // Images and Styles receive the copied template assets. Each folder is created here,
            // and a failure to create any of them cancels with an error message.
            string path2 = Path.Combine(dirName, "Images");
            string path3 = Path.Combine(dirName, "Styles");

            // Is folder not existing, then create folder
            if (!System.IO.Directory.Exists(dirName))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dirName);
                }
                catch (Exception ex)
                {
                    m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_DIRECTORY", dirName + " : " + ex.Message, eHelpID.eIDH_ERR_FILEIO);
                    return C_ACTION_CANCEL;
                }
            }
            if (!System.IO.Directory.Exists(path2))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path2);
                }
                catch (Exception ex)
                {
                    m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_DIRECTORY", path2 + " : " + ex.Message, eHelpID.eIDH_ERR_FILEIO);
                    return C_ACTION_CANCEL;
                }
            }
            if (!System.IO.Directory.Exists(path3))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path3);
                }
                catch (Exception ex)
                {
                    m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_DIRECTORY", path3 + " : " + ex.Message, eHelpID.eIDH_ERR_FILEIO);
                    return C_ACTION_CANCEL;
                }
            }
            bool cancel;
            // When the overwrite request returns false, nothing is written, and its cancel output
            // decides whether the caller stops or moves on.
            if (!GenKrl.RequestOverWrite(ref bYesToAll, HtmFile, out cancel))
            {
                if (cancel)
                {
                    return C_ACTION_CANCEL;
                }
                return C_ACTION_CONTINUE;
            }
            // Assets are copied before the page is written. Copy failures are swallowed inside
            // these methods, so they never stop generation.
            HtmCopyStyles(dirName);
            HtmCopyCellMapImages(dirName);
            try
            {
                // Disposing the writer flushes and closes the file before the success message is
                // printed.
                using (StreamWriter hHtmlFile = new StreamWriter(HtmFile))
                {
                    HtmWriteHtm(hHtmlFile);
                }
                m_Jobmap.JobMaps.Msg.PrintMsg("MSG_FILE_CREATED", HtmFile);
                return C_ACTION_CONTINUE;
            }
            catch (Exception)
            {
                // This catch covers failures to open the file and any exception thrown while
                // HtmWriteHtm builds the page.
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", HtmFile, eHelpID.eIDH_ERR_FILEIO);
                return C_ACTION_CANCEL;
            }
        }

        /// <summary>
        /// Copies the template set's Styles folder into the output Styles folder.
        /// </summary>
        private void HtmCopyStyles(string DirName)
        {
            string sysStyleDir = Path.Combine(HtmTemplatesDirSystem, m_Jobmap.Robot.HtmlTemplates, @"Styles\");
            string userStyleDir = Path.Combine(HtmTemplatesDirUser, m_Jobmap.Robot.HtmlTemplates, @"Styles\");
            string targetDir = Path.Combine(DirName, @"Styles\");
            try
            {
                Microsoft.VisualBasic.Devices.Computer c = new Microsoft.VisualBasic.Devices.Computer();
                // The system folder is copied first and the user folder second, so a user file
                // with the same name replaces the system one. Any exception silently ends the
                // copying.
                c.FileSystem.CopyDirectory(sysStyleDir, targetDir, overwrite: true);
                c.FileSystem.CopyDirectory(userStyleDir, targetDir, overwrite: true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies template images into the output Images folder.
        /// </summary>
        private void HtmCopyCellMapImages(string HtmDir)
        {
            String sysSourceDir = Path.Combine(GenHtml.HtmTemplatesDirSystem, m_Jobmap.Robot.HtmlTemplates, @"Images\");
            String sourceDir = Path.Combine(GenHtml.HtmTemplatesDirUser, m_Jobmap.Robot.HtmlTemplates, @"Images\");
            String targetDir = Path.Combine(HtmDir, @"Images\");

            try
            {
                Microsoft.VisualBasic.Devices.Computer c = new Microsoft.VisualBasic.Devices.Computer();
                // The system folder is copied only if it exists. The user folder is copied
                // unconditionally, and when it is missing CopyDirectory throws, which is caught,
                // leaving the system images already copied in place.
                if (Directory.Exists(sysSourceDir))
                    c.FileSystem.CopyDirectory(sysSourceDir, targetDir, true);
                c.FileSystem.CopyDirectory(sourceDir, targetDir, true);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Fills the main template token by token and writes it as one line. string.Replace
        /// substitutes every occurrence of a token, and text inserted by an earlier Replace is
        /// scanned again by the later ones.
        /// </summary>
        private void HtmWriteHtm(StreamWriter hHtmlFile)
        {
            string htmTools;
            string htmBases;

            string sMain = GetHtmTemplate(C_TEMPLATE_MAIN);
            sMain = sMain.Replace("__CELLMAP_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_LIST_OF_COMPONENTS"));
            sMain = sMain.Replace("__LIST_CELLMAP_NODES__", GetHtmCellMap());
            sMain = sMain.Replace("__JOBMAP_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_LIST_OF_ACTIONS"));
            sMain = sMain.Replace("__LIST_JOBMAP_NODES__", GetHtmJobMap());
            sMain = sMain.Replace("__JOB_INFO__", GetHtmJobInfo());
            sMain = sMain.Replace("__TOOLS_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_LIST_OF_TOOLS"));
            sMain = sMain.Replace("__BASES_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_LIST_OF_BASES"));
            // The tool and base lists are produced together because both depend on one
            // GetUsedToolsBases call.
            GetHtmToolsBases(out htmTools, out htmBases);
            sMain = sMain.Replace("__LIST_TOOLS__", htmTools);
            sMain = sMain.Replace("__LIST_BASES__", htmBases);
            sMain = sMain.Replace("__ROBOT_INFO__", GetHtmRobotInfo());
            // htmTools is reused here to collect module output for __APPLICATION__.
            htmTools = string.Empty;
            // Each module whose IsUsed returns true adds its HTML after a newline, in the order of
            // the Modules collection.
            foreach (IkbModule module in this.m_Jobmap.JobMaps.Modules)
            {
                if (module.IsUsed(this.m_Jobmap))
                {
                    htmTools = htmTools + Environment.NewLine + module.getHtmCode(this.m_Jobmap);
                }
            }
            sMain = sMain.Replace("__APPLICATION__", htmTools);
            hHtmlFile.WriteLine(sMain);
        }

        /// <summary>
        /// Returns an empty string, so __LIST_CELLMAP_NODES__ is replaced by nothing.
        /// </summary>
        private string GetHtmCellMap()
        {
            return string.Empty;
        }

        /// <summary>
        /// Fills one component node. The image name is the component name plus ".gif", and the
        /// indentation comes from IndentStrB and IndentStrP after a negative level is raised to 0.
        /// </summary>
        private string getHtmCellMapComponent(string sTemplate, int level, ISimComponent cmcvm)
        {
            string sHTML = sTemplate;
            level = (level < 0) ? 0 : level;

            sHTML = sHTML.Replace("__IMAGENAME__", cmcvm.Name + ".gif");
            sHTML = sHTML.Replace("__NODETEXT__", IndentStrB(level) + cmcvm.Name);
            sHTML = sHTML.Replace("__LEVELPOINTS__", IndentStrP(level));
            return sHTML;
        }

        /// <summary>
        /// Joins the expanded root commands with newlines, each starting at level 0. The first
        /// entry gets no leading newline.
        /// </summary>
        private string GetHtmJobMap()
        {
            string sHTML = string.Empty;
            int level = 0;
            string template = GetHtmTemplate(C_TEMPLATE_JOBMAPNODE);
            foreach (IkbJobMapCommand command in this.m_Jobmap.RootCommands)
            {
                if (string.IsNullOrEmpty(sHTML))
                {
                    sHTML = getHtmJobMapCommand(template, level, command);
                }
                else
                {
                    sHTML = sHTML + Environment.NewLine + getHtmJobMapCommand(template, level, command);
                }
            }
            return sHTML;
        }

        /// <summary>
        /// Renders a command and then its children recursively at level+1, in depth-first preorder.
        /// For example, root "Job" → child "Move" → child "Pt" gives NODETEXT "&amp;nbsp;Job" with
        /// LEVELPOINTS "", then "&amp;nbsp;&amp;nbsp;Move" with ".", then
        /// "&amp;nbsp;&amp;nbsp;&amp;nbsp;Pt" with "..".
        /// </summary>
        private string getHtmJobMapCommand(string sTemplate, int level, IkbJobMapCommand jmc)
        {
            string sHTML = sTemplate;
            level = (level < 0) ? 0 : level;


            sHTML = sHTML.Replace("__IMAGENAME__", jmc.ImgKey + ".gif");
            sHTML = sHTML.Replace("__IMAGESVG__", jmc.ImageSvg);
            sHTML = sHTML.Replace("__NODETEXT__", IndentStrB(level) + jmc.NodTxt);
            sHTML = sHTML.Replace("__LEVELPOINTS__", IndentStrP(level));
            level = level + 1;
            foreach (IkbJobMapCommand child in jmc.Children)
            {
                sHTML = sHTML + Environment.NewLine + getHtmJobMapCommand(sTemplate, level, child);
            }

            return sHTML;
        }

        /// <summary>
        /// Fills the job information block. The comment is converted from RTF to text, and the date
        /// is the time of generation.
        /// </summary>
        private string GetHtmJobInfo()
        {
            string sHTML = GetHtmTemplate(C_TEMPLATE_JOBINFO);
            JobInfoViewModel jobinfo = m_Jobmap.JobInfo;

            sHTML = sHTML.Replace("__JOBINFO_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_JOB_INFORMATION"));
            sHTML = sHTML.Replace("__OUTPUTDIR__", jobinfo.OutputDir);
            sHTML = sHTML.Replace("__PROJECTNAME__", jobinfo.ProjectName);
            sHTML = sHTML.Replace("__JOBNAME__", jobinfo.JobName);
            sHTML = sHTML.Replace("__AUTHOR__", jobinfo.Author);
            sHTML = sHTML.Replace("__COMPANY__", jobinfo.Company);
            sHTML = sHTML.Replace("__DIVISION__", jobinfo.Division);
            sHTML = sHTML.Replace("__COMMENT__", Strings.CommentRtfToTxt( jobinfo.Comment, true ));
            sHTML = sHTML.Replace("__DATE_TIME__", Strings.DateAsYYYYMMDDHHMM(DateTime.Now));
            sHTML = sHTML.Replace("__LAYOUT__", GetLayoutName());

            return sHTML;
        }

        /// <summary>
        /// Builds the base and tool lists. Both outputs start empty and stay empty when
        /// GetUsedToolsBases returns false.
        /// </summary>
        private void GetHtmToolsBases(out string outHtmTools, out string OutHtmBases)
        {
            outHtmTools = "";
            OutHtmBases = "";

            try
            {
                bool[] hasUsedTools;
                bool[] hasUsedBases;

                if (!m_Jobmap.Robot.GetUsedToolsBases(out hasUsedTools, out hasUsedBases))
                    return;

                // Bases
                string htmBase = GetHtmTemplate(C_TEMPLATE_BASE);

                // The flag arrays are indexed from 1 and map to the zero-based lists as i-1. For
                // example, a flags array of length 4 checks i = 1..3, which covers Bases[0..2],
                // and slot 0 is never read.
                for (int i = 1; i < hasUsedBases.Length; i++)
                {
                    if (hasUsedBases[i])
                    {
                        RobotBaseViewModel b = m_Jobmap.Robot.Bases[i - 1];
                        string sHtmBase = htmBase;
                        sHtmBase = sHtmBase.Replace("__NUMBER__", b.Index.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
                        string name = b.Name;
                        // A trailing " *" marks bases whose IsAttachedToKinematic is set.
                        if (b.IsAttachedToKinematic)
                            name += " *";

                        // Add description if that is not empty
                        if (!string.IsNullOrEmpty(b.KukasimDescription))
                            name = name + " : " + b.KukasimDescription;

                        sHtmBase = sHtmBase.Replace("__NAME__", name );
                        sHtmBase = sHtmBase.Replace("__X__", Strings.Output( b.KukasimFrame.X, C_PRECISION_MM ) );
                        sHtmBase = sHtmBase.Replace("__Y__", Strings.Output( b.KukasimFrame.Y, C_PRECISION_MM ) );
                        sHtmBase = sHtmBase.Replace("__Z__", Strings.Output( b.KukasimFrame.Z, C_PRECISION_MM ));
                        sHtmBase = sHtmBase.Replace("__A__", Strings.Output( b.KukasimFrame.A, C_PRECISION_DEG )); 
                        sHtmBase = sHtmBase.Replace("__B__", Strings.Output( b.KukasimFrame.B, C_PRECISION_DEG));
                        sHtmBase = sHtmBase.Replace("__C__", Strings.Output( b.KukasimFrame.C, C_PRECISION_DEG));
                        // Each entry is preceded by a newline, so a non-empty list starts with a
                        // newline.
                        OutHtmBases = OutHtmBases + Environment.NewLine + sHtmBase;
                    }
                }

                // Tools
                string sTool = GetHtmTemplate(C_TEMPLATE_TOOL);
                // Same index mapping as the bases: flag i selects Tools[i-1].
                for (int i = 1; i < hasUsedTools.Length; i++)
                {
                    if (hasUsedTools[i])
                    {
                        RobotFrameViewModel t = m_Jobmap.Robot.Tools[i - 1];
                        string sHtmTool = sTool;
                        sHtmTool = sHtmTool.Replace("__NUMBER__", t.Index.ToString(System.Globalization.CultureInfo.InvariantCulture)); 

                        // Name
                        string name = t.Name;
                        
                        // Add description if that is not empty
                        if (!string.IsNullOrEmpty(t.KukasimDescription))
                            name = name + " : " + t.KukasimDescription;

                        sHtmTool = sHtmTool.Replace("__NAME__", name );
                        sHtmTool = sHtmTool.Replace("__X__", Strings.Output(t.KukasimFrame.X, C_PRECISION_MM));
                        sHtmTool = sHtmTool.Replace("__Y__", Strings.Output(t.KukasimFrame.Y, C_PRECISION_MM));
                        sHtmTool = sHtmTool.Replace("__Z__", Strings.Output(t.KukasimFrame.Z, C_PRECISION_MM));
                        sHtmTool = sHtmTool.Replace("__A__", Strings.Output(t.KukasimFrame.A, C_PRECISION_DEG));
                        sHtmTool = sHtmTool.Replace("__B__", Strings.Output(t.KukasimFrame.B, C_PRECISION_DEG));
                        sHtmTool = sHtmTool.Replace("__C__", Strings.Output(t.KukasimFrame.C, C_PRECISION_DEG));
                        outHtmTools = outHtmTools + Environment.NewLine + sHtmTool;
                    }
                }
            }
            catch (Exception e)
            {
                // Reports the exception. Entries already appended before the failure remain in the
                // outputs, because they are built up in place.
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", " (" + e.Message + ") in procedure GetHtmToolsBases of class GenHtml");
            }
        }

        /// <summary>
        /// Fills the robot block with the robot root frame, the axis list and the home-position
        /// list.
        /// </summary>
        private string GetHtmRobotInfo()
        {
            string sHTML = GetHtmTemplate(C_TEMPLATE_ROBOTINFO);
 
            sHTML = sHTML.Replace("__ROBOTINFO_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_ROBOT_INFORMATION") );

            rFrame robroot = m_Jobmap.Robot.Robroot.GetFrame();
            sHTML = sHTML.Replace("__ROBROOT_X__", Strings.Output(robroot.X, C_PRECISION_MM));
            sHTML = sHTML.Replace("__ROBROOT_Y__", Strings.Output(robroot.Y, C_PRECISION_MM));
            sHTML = sHTML.Replace("__ROBROOT_Z__", Strings.Output(robroot.Z, C_PRECISION_MM));
            sHTML = sHTML.Replace("__ROBROOT_A__", Strings.Output(robroot.A, C_PRECISION_DEG));
            sHTML = sHTML.Replace("__ROBROOT_B__", Strings.Output(robroot.B, C_PRECISION_DEG));
            sHTML = sHTML.Replace("__ROBROOT_C__", Strings.Output(robroot.C, C_PRECISION_DEG));

            sHTML = sHTML.Replace("__ROBOTAXES_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_ROBOTAXES_TITLE"));
            sHTML = sHTML.Replace("__LIST_ROBOTAXES__", getHtmRobotAxes());

            sHTML = sHTML.Replace("__ROBOTHOMEPOSITIONS_TITLE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("CAP_ROBOTHOMEPOSITIONS_TITLE"));
            sHTML = sHTML.Replace("__LIST_ROBOTHOMEPOSITIONS__", getHtmRobotHomePositions());

            return sHTML;

        }

        /// <summary>
        /// Produces one row per joint, in the order of Joints. Limits are shown with 3 decimals,
        /// and Linear joints get the translational label while every other type gets the rotational
        /// one.
        /// </summary>
        private string getHtmRobotAxes()
        {
            try
            {
                string htmschema = GetHtmTemplate(C_TEMPLATE_ROBOTAXIS);
                string ret = "";

                // Set the joint names of the jointes used

                string robAx;
                foreach (RobotJointViewModel axis in m_Jobmap.Robot.Joints)
                {
                    robAx = htmschema;
                    robAx = robAx.Replace("__AXISNUM__", axis.Index.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
                    robAx = robAx.Replace("__AXISMIN__", Strings.Output( axis.Min, 3 ) );
                    robAx = robAx.Replace("__AXISMAX__", Strings.Output( axis.Max, 3 ) );
                    robAx = robAx.Replace("__NAME__", axis.Name );

                    if (axis.JointType == JointType.Linear)
                        robAx = robAx.Replace("__AXISTYPE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_AXIS_TRANS"));
                    else
                        robAx = robAx.Replace("__AXISTYPE__", this.m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_AXIS_ROT"));

                    ret = ret + Environment.NewLine + robAx;
                }
                return ret;
            }
            catch (Exception)
            {
                // Any exception discards every row built so far.
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists the home positions flagged as used. Unlike tools and bases, the flags are indexed
        /// from 0, directly matching HomePositions.
        /// </summary>
        private string getHtmRobotHomePositions()
        {
            string ret = "";

            bool[] hasUsedPositions;
            if ( !m_Jobmap.Robot.GetUsedHomepositions( out hasUsedPositions ) )
            {
                return string.Empty;
            }

            try
            {
                var htm = GetHtmTemplate(C_TEMPLATE_ROBOTHOMEPOS);
                // If the flag array is shorter than HomePositions, the out-of-range access throws
                // and the catch returns an empty list.
                for (int i = 0; i < m_Jobmap.Robot.HomePositions.Count; i++)
                {
                    if (hasUsedPositions[i])
                    {
                        RobotHomePositionViewModel hp = m_Jobmap.Robot.HomePositions[i];

                        string sHtmschema = htm;
                        sHtmschema = sHtmschema.Replace("__NAME__", hp.Name);
                        // Joint values A1–A6 and E1–E6 are written with one decimal.
                        sHtmschema = sHtmschema.Replace("__A1__", Strings.Output(hp.A1, 1));
                        sHtmschema = sHtmschema.Replace("__A2__", Strings.Output(hp.A2, 1));
                        sHtmschema = sHtmschema.Replace("__A3__", Strings.Output(hp.A3, 1));
                        sHtmschema = sHtmschema.Replace("__A4__", Strings.Output(hp.A4, 1));
                        sHtmschema = sHtmschema.Replace("__A5__", Strings.Output(hp.A5, 1));
                        sHtmschema = sHtmschema.Replace("__A6__", Strings.Output(hp.A6, 1));
                        sHtmschema = sHtmschema.Replace("__E1__", Strings.Output(hp.E1, 1));
                        sHtmschema = sHtmschema.Replace("__E2__", Strings.Output(hp.E2, 1));
                        sHtmschema = sHtmschema.Replace("__E3__", Strings.Output(hp.E3, 1));
                        sHtmschema = sHtmschema.Replace("__E4__", Strings.Output(hp.E4, 1));
                        sHtmschema = sHtmschema.Replace("__E5__", Strings.Output(hp.E5, 1));
                        sHtmschema = sHtmschema.Replace("__E6__", Strings.Output(hp.E6, 1));
                        ret = ret + Environment.NewLine + sHtmschema;
                    }
                }
                return ret;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns level+1 non-breaking spaces. For example, level 0 gives "&amp;nbsp;" and level 2
        /// gives three.
        /// </summary>
        private string IndentStrB(int level)
        {
            string s = string.Empty;
            for (int i = 0; i <= level; i++)
            {
                s = s + "&nbsp;";
            }
            return s;
        }

        /// <summary>
        /// Returns one dot per level, so level 0 gives an empty string.
        /// </summary>
        private string IndentStrP(int level)
        {
            return new String('.', level);
        }

        private string GetLayoutName()
        {
            if (this.m_Jobmap.JobMaps.LANDALIASim.LayoutUri == null)
            {
                return "xxx";
            }
            string uri = this.m_Jobmap.JobMaps.LANDALIASim.LayoutUri.ToString();
            string[] input = uri.Split(new string[1] { "file:///" }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (input.Length == 1)
            {
                return input[0];
            }
            return "xxx";
        }

        #endregion


        // Get the HtmTemplate depending on setting
        public string GetHtmTemplate(string FileName, bool printError = true)
        {
            // Resolves the file in the robot's HtmlTemplates subfolder, user folder first.
            string s = GenHtml.getFullHtmTemplateFileName(this.m_Jobmap.Robot.HtmlTemplates, FileName);
            try
            {
                string s2 = File.ReadAllText(s);
                // When Strings.UnixType reports true, every "\n" is turned into "\r\n".
                if (Strings.UnixType(s2))
                {
                    s2 = s2.Replace("\n", "\r\n");
                }
                return s2;
            }
            catch (Exception)
            {
                // A read failure is reported with the resolved path, and an empty string is
                // returned, so the caller's Replace calls produce an empty section.
                this.m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_TEMPLATE_NOT_FOUND", s, eHelpID.eIDH_ERR_FILEIO);
                return string.Empty;
            }
        }
    }
}
