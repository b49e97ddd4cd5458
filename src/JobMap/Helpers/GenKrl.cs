/*
 * Builds a robot program as a pair of .src and .dat text files from a job map, by filling
 * placeholder tokens in text templates and writing the job's commands in tree order. genKrlFile
 * resets the simulation and the robot variables' written markers, works out the output paths, asks
 * before overwriting, and then opens both writers and passes them to GenCode. GenCode calls the
 * section writers in a fixed order, so the position of each block in the output depends on that
 * call sequence. Commands and modules each return source text, data text and a template location,
 * which WriteToSrc and WriteToDat append only when they are not blank. Routines flagged for their
 * own files get separate .src/.dat pairs, written while the main writers are still open.
 */
using Caliburn.Micro;
using NordaVio.Applications;
using NordaVio.Applications.Controls;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Services;
using NordaVio.Applications.Settings;
using NordaVio.Applications.Types;
using NordaVio.Applications.ViewModels;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NordaVio.Applications.JobMap.Helpers
{
    public class GenKrl
    {
        #region Fields
        const string C_CONTROLLER_FILENAME = "__controller__.ini";

        /// <summary>
        /// Template names passed to Templates.GetTemplate for the template text and to
        /// Templates.TemplateFullFileName for the location used in error messages and location
        /// comments.
        /// </summary>
        const string C_TEMPLATE_HEADER_SRC = "applications_header.src";
        const string C_TEMPLATE_HEADER_DAT = "applications_header.dat";
        const string C_TEMPLATE_FOOTER_SRC = "applications_footer.src";
        const string C_TEMPLATE_FOOTER_DAT = "applications_footer.dat";
        const string C_TEMPLATE_AXISINFO = "applications_axisinfo.src";
        const string C_TEMPLATE_ROBROOT = "applications_robroot.src";
        const string C_TEMPLATE_BASEDATA = "applications_basedata.src";
        const string C_TEMPLATE_TOOLDATA = "applications_tooldata.src";
        const string C_TEMPLATE_SERIALCHECK = "applications_serialcheck.src";
        const string C_TEMPLATE_HOMEPOSITION1 = "applications_homeposition1.src";
        const string C_TEMPLATE_HOMEPOSITION2 = "applications_homeposition2.src";

        /// <summary>
        /// Decimal places passed to Strings.Output: lengths such as X, Y, Z and the axis limits use
        /// 3, and angles such as A, B, C and the home position axes use 5.
        /// </summary>
        const short C_PRECISION_MM = 3;
        const short C_PRECISION_DEG = 5;

        /// <summary>
        /// These match the return convention of genKrlFile, where true means an error or a cancel
        /// and false means the run went on.
        /// </summary>
        const bool C_ACTION_CANCEL = true;
        const bool C_ACTION_CONTINUE = false;

        /// <summary>
        /// Gives access to the job data, robot, settings, language strings and message output for
        /// every writer; it is set once in the constructor.
        /// </summary>
        private JobMapViewModel m_Jobmap;
        private bool m_SuppressTemplateWarning;

        /// <summary>
        /// genKrlFile sets this to false at the start of each run.
        /// </summary>
        public bool SuppressTemplateWarning { get { return m_SuppressTemplateWarning; } set { m_SuppressTemplateWarning = value; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Nothing is generated here; genKrlFile is the entry point and needs the job map passed
        /// in.
        /// </summary>
        public GenKrl(JobMapViewModel jobmap)
        {
            m_Jobmap = jobmap;
        }

        #endregion

        #region InitializeUserFiles

        /// <summary>
        /// Creates User directory for custom defined Templates if not exist.
        /// </summary>
        public static void InitializeUserFiles()
        {
            SettingsGeneral settings = IoC.Get<SettingsGeneral>();

            DirectoryInfo sys = new DirectoryInfo(Path.Combine(settings.InstallationFolder, "Templates"));
            DirectoryInfo user = new DirectoryInfo(TemplatesDirUser);

            // The folder is created only when missing, and DirectoryInfo.Create also creates any
            // missing parent folders.
            if (!user.Exists)
            {
                user.Create();
            }
        }
        #endregion

        /// <summary>
        /// Resolved under the user's Personal (Documents) folder with a fixed sub-path; this getter
        /// does not create it, InitializeUserFiles does.
        /// </summary>
        public static string TemplatesDirUser
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LANDALIA\\LANDALIA Sim 3.1\\My Templates\\KRLTemplates");
            }
        }

        /// <summary>
        /// Reads SettingsGeneral from the IoC container on every get, so a changed installation
        /// folder is picked up the next time it is read.
        /// </summary>
        public static string TemplatesDirSystem
        {
            get
            {
                SettingsGeneral settings = IoC.Get<SettingsGeneral>();
                return Path.Combine(settings.InstallationFolder, "Templates");
            }
        }

        //Returns True if there is error or action was Cancelled
        // version with filenames as parameters
        public bool genKrlFile(
                            out string SRCFile,
                            out string DATFile,
                            ref bool bYesToAll)
        {
            // The simulation is reset before any check, so it happens even when the job has no
            // commands and nothing is written.
            m_Jobmap.JobMaps.LANDALIASim.Simulation.Reset();

            // The out names start empty so that callers see empty paths when generation stops
            // before the paths are built.
            SRCFile = string.Empty;
            DATFile = string.Empty;

            try
            {
                SuppressTemplateWarning = false;

                // Clears the robot variables' written markers before generation; KRLWriteSubs
                // clears them again for each separate routine file.
                m_Jobmap.Robot.RobotVariables.ResetKRLWritten();

                // A job without commands counts as an error: true is returned and both out names
                // stay empty.
                if (m_Jobmap.FirstCommand == null)
                {
                    return true;
                }

                string subDir = m_Jobmap.JobInfo.OutputDir;


                // Example: OutputDir "C:\Out" and JobName "Weld1" give "C:\Out\Weld1.src" and
                // "C:\Out\Weld1.dat".
                SRCFile = Path.Combine(subDir, m_Jobmap.JobInfo.JobName + ".src");
                DATFile = Path.Combine(subDir, m_Jobmap.JobInfo.JobName + ".dat");

                // If the folder cannot be created, the error is reported and true is returned
                // before either file is opened.
                if (!Directory.Exists(subDir)) //Subdir dosn't exist, create new directory for files
                {                
                    try
                    {
                        Directory.CreateDirectory(subDir);
                    }
                    catch (Exception e)
                    {
                        m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_DIRECTORY", subDir + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                        return true;
                    }
                }

                Boolean bOutCancel;

                // If the user answers No for either file, false is returned (no error) and nothing
                // is written, but the out names still hold both paths; Cancel returns true
                // instead.
                if (!RequestOverWrite(ref bYesToAll, SRCFile, out bOutCancel)) {
                    if (bOutCancel)
                        return true;
                    return false;
                }

                if (!RequestOverWrite(ref bYesToAll, DATFile, out bOutCancel)) {
                    if (bOutCancel)
                        return true;
                    return false;
                }
                // StreamWriter opened on a path replaces any existing content; the nested using
                // blocks dispose both writers even when GenCode throws.
                using (StreamWriter hsrcfile = new StreamWriter(SRCFile))
                using (StreamWriter hdatfile = new StreamWriter(DATFile)) {
                    GenCode(hsrcfile, hdatfile, ref bYesToAll);
                }

                // The created messages are printed only after both writers are disposed, the data
                // file first.
                m_Jobmap.JobMaps.Msg.PrintMsg("MSG_FILE_CREATED", DATFile);
                m_Jobmap.JobMaps.Msg.PrintMsg("MSG_FILE_CREATED", SRCFile);

                return false;
            }
            catch (Exception e)
            {
                // Any exception not caught inside a section writer ends up here, so both file
                // names are reported and the run counts as failed.
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", SRCFile + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", DATFile + " : " + e.Message, eHelpID.eIDH_ERR_FILEIO);
                return true;
            }
        }

        /// <summary>
        /// Returns true to go ahead and false to skip. With bYesToAll set, no existence check or
        /// dialog happens; a missing file returns true at once. No gives false with outCancel
        /// false, Cancel gives false with outCancel true, YesAll sets bYesToAll so later calls in
        /// the same run skip the dialog, and any other result returns true.
        /// </summary>
        public static bool RequestOverWrite(ref bool bYesToAll, String fileName, out Boolean outCancel)
        {
            outCancel = false;

            if (bYesToAll)
            {
                return true;
            }
                
            if (File.Exists(fileName))
            {
                dlgFileOperation mssBox = new dlgFileOperation(JobMapsViewModel.GlobalJobMaps.LanguageDatabase,
                                                               JobMapsViewModel.GlobalJobMaps.Help,
                                                               "CAP_CONFIRM_OVERWRITE",
                                                               "LBL_FOLDER_CONTAINS_FILE",
                                                               "LBL_OVERWRITE_FILE",
                                                               fileName,
                                                               true);
                // The dialog is modal, so generation waits here until the user answers.
                mssBox.ShowDialog();

                if (mssBox.Result == dlgFileOperation.dialogResult.No)
                {
                    return false;
                }
                else if (mssBox.Result == dlgFileOperation.dialogResult.Cancel)
                {
                    outCancel = true;
                    return false;
                }
                else if (mssBox.Result == dlgFileOperation.dialogResult.YesAll)
                {
                    bYesToAll = true;
                }
            }
            
            return true;       
        }

        //Big complex sub (on the first sigth) that is used for wrinting special commands test to the code and files.
        private void GenCode(StreamWriter hsrcfile, StreamWriter hdatfile, ref bool bYesToAll){

            // Order matters: the source footer is written before KRLWriteSubs, so routines without
            // their own file land after the main routine's footer. The data footer comes last so
            // it follows the data of every routine.
            KRLWriteHeader(hsrcfile, hdatfile);

            KRLWriteCellmap(hsrcfile, hdatfile);

            KRLWriteInfoAxesUsed(hsrcfile);

            KRLWriteToolsBases(hsrcfile);

            KRLWriteHomepositions(hsrcfile);

            KRLWriteSerialCheck(hsrcfile);

            KRLWriteAppHeader(hsrcfile, hdatfile);

            KRLWriteJobmap(hsrcfile, hdatfile);

            KRLWriteAppFooter(hsrcfile, hdatfile);

            KRLWriteFooterSrc(hsrcfile);

            KRLWriteSubs(hsrcfile, hdatfile, ref bYesToAll);

            KRLWriteFooterDat(hdatfile);

        }

    #region KRL header

    private void KRLWriteHeader(

                            StreamWriter hSrc,
                            StreamWriter hDat,
                            bool includeJobInfo = true)
    {
            int iGenDatNumber;

            string sTemplateContent;
            string tmpFilePath = string.Empty;
            string tmpFileTdata = string.Empty;
            string newLineSource = string.Empty;

            try
            {
         
            // TickCount can be negative, so masking with int.MaxValue clears the sign bit before
            // the modulo, keeping the result in 0..1999999. Example: 123456789 gives 1456789, and
            // -5 becomes 2147483643 and then 1483643. The same number goes into both the source
            // and data headers.
            iGenDatNumber = (Environment.TickCount & int.MaxValue) % 2000000;

                // Path.Combine of ProjectName and JobName, e.g. "Cell1" and "Weld1" give
                // "Cell1\Weld1.htm".
                var sHTMFileName = Path.Combine(m_Jobmap.JobInfo.ProjectName, m_Jobmap.JobInfo.JobName + ".htm");

                sTemplateContent = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_HEADER_SRC);

                // The path is kept only for the error message in the catch below.
                tmpFilePath = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_HEADER_SRC);


            // Each Replace changes every occurrence of its token, and a token missing from the
            // template leaves the text unchanged.
            newLineSource = sTemplateContent.Replace("__ROUTINENAME__", m_Jobmap.JobInfo.JobName);
            newLineSource = newLineSource.Replace("__GENDATNUMBER__", Strings.Output(iGenDatNumber, 0));
                newLineSource = newLineSource.Replace("__HTMLFILENAME__", sHTMFileName);
                // The variable declarations come from ProgramVariables for the main routine only.
                newLineSource = newLineSource.Replace("__VARIABLES__", m_Jobmap.ProgramVariables.GenerateKrl(m_Jobmap.Program.MainRoutine));

                hSrc.WriteLine(newLineSource);

            // The RTF comment is turned into plain text and split on both line-break styles,
            // dropping empty lines; each remaining line is shortened to 80 characters below.
            string stemp = Strings.CommentRtfToTxt(m_Jobmap.JobInfo.Comment, false); 
            string[] sComLines = stemp.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // GenCode calls this with the default, so the Jobinfo fold is always written in the
            // main file.
            if (includeJobInfo) {
                hSrc.WriteLine("");
                hSrc.WriteLine(";fold Jobinfo");
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_JOB_INFORMATION") + ": " + m_Jobmap.JobInfo.JobName);
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_PRODUCT") + " : " + m_Jobmap.JobMaps.SettingsGeneral.Version);
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_DATE") + ": " + Strings.DateAsYYYYMMDDHHMM(DateTime.Now));
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_PROJECT") + ": " + m_Jobmap.JobInfo.ProjectName);
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_AUTHOR") + ": " + m_Jobmap.JobInfo.Author);
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_COMPANY") + ": " + m_Jobmap.JobInfo.Company);
                hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_DIVISION") + ": " + m_Jobmap.JobInfo.Division);

                foreach (string sComLine in sComLines)
                {
                    hSrc.WriteLine(";" + m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_COMMENT") + ": " + Strings.StripStringLen(sComLine, 80));
                }

                hSrc.WriteLine(";endfold");
                hSrc.WriteLine("");
            }


                //Write Data header
            sTemplateContent = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_HEADER_DAT);

                tmpFileTdata = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_HEADER_DAT);

            newLineSource = sTemplateContent.Replace("__ROUTINENAME__", m_Jobmap.JobInfo.JobName);
            newLineSource = newLineSource.Replace("__GENDATNUMBER__", Strings.Output(iGenDatNumber, 0));
            

            hDat.WriteLine(newLineSource);
        }
            catch
        {
                // Covers a failure in either the source or the data part. A path not yet read
                // shows as empty, e.g. "-" when the source template failed first, and any source
                // header already written stays in the file.
                m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_ERROR_OPENING_HEADER", tmpFilePath + "-" + tmpFileTdata, eHelpID.eIDH_ERR_FILEIO);
        }

    }

    #endregion

    #region Cellmap

    private void KRLWriteCellmap(StreamWriter hSrc, StreamWriter hDat)
    {
        // One comment line per world component name inside a fold. There is no try here, so an
        // exception reaches genKrlFile's catch.
        hSrc.WriteLine(";fold Cellmap");

        var worldComponents = m_Jobmap.JobMaps.LANDALIASim.World.Components;

        foreach (var component in worldComponents)
        {
            hSrc.WriteLine("; " + component.Name);
        }

        hSrc.WriteLine(";endfold");
    }

    #endregion

    #region Axes information

    private void KRLWriteInfoAxesUsed(StreamWriter hSrc)
    {
        try
        {
            // The template is loaded once and copied for each joint.
            string template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_AXISINFO);
            hSrc.WriteLine(";fold Axes definitions");

                foreach (var joint in m_Jobmap.Robot.Joints)
                {
                    string s = template;
                    // The zero-based joint index becomes the axis number: index 0 is written as
                    // "1".
                    s = s.Replace("__AXISNUM__", (joint.Index + 1).ToString(CultureInfo.InvariantCulture));
                    s = s.Replace("__AXISMIN__", Strings.Output(joint.Min, C_PRECISION_MM));
                    s = s.Replace("__AXISMAX__", Strings.Output(joint.Max, C_PRECISION_MM));
                    s = s.Replace("__COMPONENTNAME__", joint.Name);
                    // Linear joints get the translational label, and every other joint type gets
                    // the rotary label.
                    if (joint.JointType == VisualComponents.Create3D.JointType.Linear)
                        s = s.Replace("__AXISTYPE__", m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_AXIS_TRANS"));
                    else
                        s = s.Replace("__AXISTYPE__", m_Jobmap.JobMaps.LanguageDatabase.GetStr("LBL_AXIS_ROT"));
                    hSrc.WriteLine(s);
                }

            hSrc.WriteLine(";endfold");
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region RobRoot

    private void KRLWriteToolsBases(StreamWriter hSrc)
    {
        try
        {
                bool[] baseUsed, toolUsed;

                // When no usage data is returned, the whole block is skipped, including the fold
                // lines.
                if (!m_Jobmap.Robot.GetUsedToolsBases(out toolUsed, out baseUsed))
                return;

            string template;
            hSrc.WriteLine(";fold RobRoot, Tools and Bases used");

            string s;

            template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_ROBROOT);
            var f = m_Jobmap.Robot.Robroot.GetFrame();
            s = template;
            s = s.Replace("__ROBROOT_X__", Strings.Output(f.X, C_PRECISION_MM));
            s = s.Replace("__ROBROOT_Y__", Strings.Output(f.Y, C_PRECISION_MM));
            s = s.Replace("__ROBROOT_Z__", Strings.Output(f.Z, C_PRECISION_MM));
            s = s.Replace("__ROBROOT_A__", Strings.Output(f.A, C_PRECISION_DEG));
            s = s.Replace("__ROBROOT_B__", Strings.Output(f.B, C_PRECISION_DEG));
            s = s.Replace("__ROBROOT_C__", Strings.Output(f.C, C_PRECISION_DEG));
            hSrc.WriteLine(s);

            RobotBaseViewModel baseData;
            template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_BASEDATA);
            // The usage arrays start at 1 and index 0 is skipped, so entry i maps to Bases[i - 1];
            // e.g. baseUsed[3] writes Bases[2] with that base's own Index as the number.
            for (int i = 1; i < baseUsed.Length; ++i)
            {
                if (baseUsed[i])
                {
                    baseData = m_Jobmap.Robot.Bases[i - 1];
                    // A changed base first copies its view model values into its frame, so the
                    // written values match what the user edited.
                    if (baseData.IsDirty)
                    {
                        baseData.UpdateKukaSimFrameFromVM();
                    }
                    s = template;
                    s = s.Replace("__BASEDATA_NO__", baseData.Index.ToString(CultureInfo.InvariantCulture));
                    s = s.Replace("__BASE_X__", Strings.Output(baseData.KukasimFrame.X, C_PRECISION_MM));
                    s = s.Replace("__BASE_Y__", Strings.Output(baseData.KukasimFrame.Y, C_PRECISION_MM));
                    s = s.Replace("__BASE_Z__", Strings.Output(baseData.KukasimFrame.Z, C_PRECISION_MM));
                    s = s.Replace("__BASE_A__", Strings.Output(baseData.KukasimFrame.A, C_PRECISION_DEG));
                    s = s.Replace("__BASE_B__", Strings.Output(baseData.KukasimFrame.B, C_PRECISION_DEG));
                    s = s.Replace("__BASE_C__", Strings.Output(baseData.KukasimFrame.C, C_PRECISION_DEG));
                    if (baseData.IsAttachedToKinematic)
                    {
                        // The marker is added after the filled template text, on the same line.
                        s += " ;Linked base";
                    }
                    hSrc.WriteLine(s);
                }
            }

            RobotFrameViewModel toolData;

            template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_TOOLDATA);
            // Tools follow the same rule as bases: usage index i writes Tools[i - 1], after
            // syncing the frame if it is dirty.
            for (int i = 1; i < toolUsed.Length; ++i)
            {
                if (toolUsed[i])
                {
                    toolData = m_Jobmap.Robot.Tools[i - 1];
                    if (toolData.IsDirty)
                    {
                        toolData.UpdateKukaSimFrameFromVM();
                    }
                    s = template;
                    s = s.Replace("__TOOLDATA_NO__", toolData.Index.ToString(CultureInfo.InvariantCulture));
                    s = s.Replace("__TOOL_X__", Strings.Output(toolData.KukasimFrame.X, C_PRECISION_MM));
                    s = s.Replace("__TOOL_Y__", Strings.Output(toolData.KukasimFrame.Y, C_PRECISION_MM));
                    s = s.Replace("__TOOL_Z__", Strings.Output(toolData.KukasimFrame.Z, C_PRECISION_MM));
                    s = s.Replace("__TOOL_A__", Strings.Output(toolData.KukasimFrame.A, C_PRECISION_DEG));
                    s = s.Replace("__TOOL_B__", Strings.Output(toolData.KukasimFrame.B, C_PRECISION_DEG));
                    s = s.Replace("__TOOL_C__", Strings.Output(toolData.KukasimFrame.C, C_PRECISION_DEG));
                    hSrc.WriteLine(s);
                }
            }

            hSrc.WriteLine(";endfold");
        }
        catch (Exception e)
        {
            // The message names the function, since this catch covers robroot, bases and tools
            // together.
            m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", " (" + e.Message +
                                          ") in function KRLWriteToolsBases of class GenKrlFile");
        }
    }

    #endregion

    #region Homepositions

    private void KRLWriteHomepositions(StreamWriter hSrc)
    {
            bool[] homeposUsed;

            // This call is outside the try, so its exceptions go to genKrlFile's catch; a false
            // result writes nothing, not even the fold.
            if (!m_Jobmap.Robot.GetUsedHomepositions(out homeposUsed))
            return;

        try
        {
            hSrc.WriteLine(";fold HomePositions");

            string template;
            RobotHomePositionViewModel homepos;

            // Unlike tools and bases, the home position usage array is read from index 0 in step
            // with HomePositions.
            for (int i = 0; i < m_Jobmap.Robot.HomePositions.Count; ++i)
            {
                // The first home position uses its own template and all later ones share the
                // second; the template is loaded for every index, used or not.
                if (i == 0)
                {
                    template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_HOMEPOSITION1);
                }
                else
                {
                    template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_HOMEPOSITION2);
                }

                if (homeposUsed[i])
                {
                    homepos = m_Jobmap.Robot.HomePositions[i];
                    string s;
                    // All twelve values, robot axes A1-A6 and additional axes E1-E6, use degree
                    // precision.
                    s = template.Replace("__A1__", Strings.Output(homepos.A1, C_PRECISION_DEG));
                    s = s.Replace("__A2__", Strings.Output(homepos.A2, C_PRECISION_DEG));
                    s = s.Replace("__A3__", Strings.Output(homepos.A3, C_PRECISION_DEG));
                    s = s.Replace("__A4__", Strings.Output(homepos.A4, C_PRECISION_DEG));
                    s = s.Replace("__A5__", Strings.Output(homepos.A5, C_PRECISION_DEG));
                    s = s.Replace("__A6__", Strings.Output(homepos.A6, C_PRECISION_DEG));

                    s = s.Replace("__E1__", Strings.Output(homepos.E1, C_PRECISION_DEG));
                    s = s.Replace("__E2__", Strings.Output(homepos.E2, C_PRECISION_DEG));
                    s = s.Replace("__E3__", Strings.Output(homepos.E3, C_PRECISION_DEG));
                    s = s.Replace("__E4__", Strings.Output(homepos.E4, C_PRECISION_DEG));
                    s = s.Replace("__E5__", Strings.Output(homepos.E5, C_PRECISION_DEG));
                    s = s.Replace("__E6__", Strings.Output(homepos.E6, C_PRECISION_DEG));

                        // The number written is the zero-based loop index, so the first home
                        // position is written as 0.
                        s = s.Replace("__HOMEPOSNUMBER__", Strings.Output(i, 0));

                        hSrc.WriteLine(s);
                }
            }

            hSrc.WriteLine(";endfold");
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region Serial number check

    private void KRLWriteSerialCheck(StreamWriter hSrc)
    {
        try
        {
            // A serial number of zero means no check block is written.
            if (m_Jobmap.Robot.SerialNr == 0)
                return;
            string template = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_SERIALCHECK);
            template = template.Replace("__SERIAL_NR__", m_Jobmap.Robot.SerialNr.ToString(CultureInfo.InvariantCulture).Trim());
            hSrc.WriteLine(template);
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region Application header

    private void KRLWriteAppHeader(StreamWriter hSrc, StreamWriter hDat)
    {
        string overrideTemplateSrc, overrideTemplateDat, templateFnc;

            // Only modules whose IsUsed returns true contribute, in the order of the module list;
            // each gives source text, data text and a template location.
            foreach (IkbModule module in m_Jobmap.JobMaps.Modules)
            {
                if (module.IsUsed(m_Jobmap))
                {
                    module.getKRLHeaders(m_Jobmap, out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

                    WriteToSrc(hSrc, overrideTemplateSrc, templateFnc);
                    WriteToDat(hDat, overrideTemplateDat);
                }
            }

        }

        /// <summary>
        /// Same as KRLWriteAppHeader but asks modules for their per-routine headers; it is used for
        /// routines written to their own files.
        /// </summary>
        private void KRLWriteAppHeaderSub(StreamWriter hSrc, StreamWriter hDat, bool isMainRoutine = true)
        {
            string overrideTemplateSrc, overrideTemplateDat, templateFnc;

            foreach (IkbModule module in m_Jobmap.JobMaps.Modules)
            {
                if (module.IsUsed(m_Jobmap))
                {
                    module.getKRLHeadersSub(m_Jobmap, out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

                    WriteToSrc(hSrc, overrideTemplateSrc, templateFnc);
                    WriteToDat(hDat, overrideTemplateDat);
                }
            }

        }
        #endregion

        #region Jobmap

        private void KRLWriteJobmap(StreamWriter hSrc, StreamWriter hDat)
    {
        // Only the children of the main routine's wrapper are written, not the wrapper's own
        // header or footer; the header and footer templates frame the main routine instead. If the
        // lookup is not a RoutineWrapperCmd, nothing is written.
        RoutineWrapperCmd rootNode = m_Jobmap.GetJobmapCommand(m_Jobmap.RobotMainRoutine) as RoutineWrapperCmd;

        if (rootNode == null)
        {
            return;
        }

        foreach (IkbJobMapCommand jmc in rootNode.Children)
        {
            KRLWriteJobmapRecursive(jmc, hSrc, hDat);
        }
    }

    /// <summary>
    /// Writes depth-first: a command's header, then each child in full, then its footer. Example: A
    /// with children B and C gives A header, B header, B footer, C header, C footer, A footer. Null
    /// children are skipped.
    /// </summary>
    private void KRLWriteJobmapRecursive(IkbJobMapCommand jmc, StreamWriter hsrcfile, StreamWriter hdatfile)
    {
        if (jmc == null)
        {
            return;
        }

        string overrideTemplateSrc, overrideTemplateDat, templateFnc;

        jmc.GenerateCodeHeader(out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

        WriteToSrc(hsrcfile, overrideTemplateSrc, templateFnc);
        WriteToDat(hdatfile, overrideTemplateDat);

        foreach (IkbJobMapCommand cmd in jmc.Children)
        {
            KRLWriteJobmapRecursive(cmd, hsrcfile, hdatfile);
        }

        jmc.GenerateCodeFooter(out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

        WriteToSrc(hsrcfile, overrideTemplateSrc, templateFnc);
        WriteToDat(hdatfile, overrideTemplateDat);
    }

    #endregion

    #region Application footer

    private void KRLWriteAppFooter(StreamWriter hSrc, StreamWriter hDat)
    {
        string overrideTemplateSrc, overrideTemplateDat, templateFnc;

        // Modules are visited in the same order as for the headers, not in reverse.
        foreach (IkbModule module in m_Jobmap.JobMaps.Modules)
        {
            if (module.IsUsed(m_Jobmap))
            {
                module.getKRLFooters(m_Jobmap, out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

                WriteToSrc(hSrc, overrideTemplateSrc, templateFnc);
                WriteToDat(hDat, overrideTemplateDat);
            }
        }
    }

    private void KRLWriteAppFooterSub(StreamWriter hSrc, StreamWriter hDat)
    {
        string overrideTemplateSrc, overrideTemplateDat, templateFnc;

        foreach (IkbModule module in m_Jobmap.JobMaps.Modules)
        {
            if (module.IsUsed(m_Jobmap))
            {
                // The per-routine footers close what KRLWriteAppHeaderSub opened inside a separate
                // routine file.
                module.getKRLFootersSub(m_Jobmap, out overrideTemplateSrc, out overrideTemplateDat, out templateFnc);

                WriteToSrc(hSrc, overrideTemplateSrc, templateFnc);
                WriteToDat(hDat, overrideTemplateDat);
            }
        }
    }

    #endregion

    #region KRL footer

    private void KRLWriteFooterSrc(StreamWriter hSrc)
    {

        // The full template path is passed as the location, so with template locations switched on
        // it is written as a comment above the footer.
        string sTemplateContent = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_FOOTER_SRC);

        string tmpFilePath = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_FOOTER_SRC);

        WriteToSrc(hSrc, sTemplateContent, tmpFilePath);
    }
    
    private void KRLWriteFooterDat(StreamWriter hDat)
    {
        string sTemplateContent = Templates.GetTemplate(m_Jobmap, C_TEMPLATE_FOOTER_DAT);

        string tmpFileTdata = Templates.TemplateFullFileName(m_Jobmap, C_TEMPLATE_FOOTER_DAT);

        // Data writes take no location, so only the template text goes into the data file.
        WriteToDat(hDat, sTemplateContent);
    }

    #endregion

    #region subs

    private void KRLWriteSubs(StreamWriter hSrc, StreamWriter hDat, ref bool bYesToAll)
    {
        bool bOutCancel;

        try
        {
            //Write all non-main routines without a separate file into the main file
            RoutineWrapperCmd rootNode = m_Jobmap.GetJobmapCommand(m_Jobmap.RobotMainRoutine) as RoutineWrapperCmd;

            // First pass: routines without their own file are written whole, including their own
            // header and footer, into the main files after the main routine.
            foreach (IkbJobMapCommand jmc in m_Jobmap.RootCommands)
            {
                var rwCmd = jmc as RoutineWrapperCmd;
                if (rwCmd != null && rwCmd != rootNode && !rwCmd.SeperateFile)
                {
                    KRLWriteJobmapRecursive(jmc, hSrc, hDat);
                }
            }

            //and then in functions (or SUb) dependend on the routine type
            bOutCancel = false;
            // Second pass: routines flagged for their own file. bYesToAll is shared with
            // genKrlFile, so Yes to all given for the main files skips these dialogs too.
            foreach (IkbJobMapCommand jmc in m_Jobmap.RootCommands)
            {
                var rwCmd = jmc as RoutineWrapperCmd;
                if (rwCmd != null && rwCmd != rootNode && rwCmd.SeperateFile)
                {
                    string srt;
                    string dat;
                    string templt;
                    string filenameSrc;
                    string filenameDat;

                    filenameSrc = Path.Combine(m_Jobmap.JobInfo.OutputDir, rwCmd.SrcFileName);
                    filenameDat = Path.Combine(m_Jobmap.JobInfo.OutputDir, rwCmd.datFileName);

                    // No skips only this routine, while Cancel stops all remaining routines;
                    // genKrlFile then still reports the main files as created.
                    if (!RequestOverWrite(ref bYesToAll, filenameSrc, out bOutCancel))
                    {
                        if (bOutCancel)
                            return; // 'AbortCodegeneration
                        continue;
                    }

                    if (!RequestOverWrite(ref bYesToAll, filenameDat, out bOutCancel))
                    {
                        if (bOutCancel)
                            return; // 'AbortCodegeneration
                        continue;
                    }

                    try
                    {
                        using (StreamWriter hsrcfile = new StreamWriter(filenameSrc))
                        using (StreamWriter hdatfile = new StreamWriter(filenameDat))
                        {
                            // Each separate file starts with cleared variable markers.
                            m_Jobmap.Robot.RobotVariables.ResetKRLWritten();

                            // Order inside a separate file: the routine's header, the module
                            // headers, the children, the module footers and then the routine's
                            // footer, so the module blocks sit inside the routine's frame.
                            jmc.GenerateCodeHeader(out srt, out dat, out templt);
                            WriteToSrc(hsrcfile, srt, templt);
                            WriteToDat(hdatfile, dat);

                            KRLWriteAppHeaderSub(hsrcfile, hdatfile, false);

                            // alle Kind-Commands
                            foreach (IkbJobMapCommand cmd in jmc.Children)
                            {
                                KRLWriteJobmapRecursive(cmd, hsrcfile, hdatfile);
                            }

                            KRLWriteAppFooterSub(hsrcfile, hdatfile);

                            jmc.GenerateCodeFooter(out srt, out dat, out templt);
                            WriteToSrc(hsrcfile, srt, templt);
                            WriteToDat(hdatfile, dat);
                        }
                    }
                    catch (Exception)
                    {
                        // A failure here reports both names and the loop goes on with the next
                        // routine.
                        m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", filenameSrc, eHelpID.eIDH_ERR_FILEIO);
                        m_Jobmap.JobMaps.Msg.PrintErrMsg("ERR_CANNOT_CREATE_FILE", filenameDat, eHelpID.eIDH_ERR_FILEIO);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region helpfunctions for writing to file

    /// <summary>
    /// Writes the given landalia robot language code and the position of the code template to the
    /// srcfile. If sKRL is empty, nothing is written. If sFName is empty only the krl code is written
    /// </summary>
    /// <param name="hsrcfile">srcfile to write the the code to</param>
    /// <param name="sKRL">given krl code</param>
    /// <param name="sFName">given position of code template</param>
    private void WriteToSrc(StreamWriter hsrcfile, string sKRL, string sFName)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(sKRL))
            {
                // The location line is written only when the WriteTemplatesLoc setting is on,
                // shortened to MaxLineWidth and prefixed with ';'; a whitespace-only location
                // counts as empty.
                if (!string.IsNullOrWhiteSpace(sFName) && m_Jobmap.SettingsCodeGen.CurrentSettings.WriteTemplatesLoc)
                {
                    hsrcfile.WriteLine(";" + Strings.StripStringLen(sFName, m_Jobmap.SettingsCodeGen.CurrentSettings.MaxLineWidth));
                }
                // write the krl code
                hsrcfile.WriteLine(sKRL);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes the given sDat to the given file.
    /// </summary>
    /// <param name="hdatfile">datafile to write the sDat to</param>
    /// <param name="sDat">content to write</param>
    private void WriteToDat(StreamWriter hdatfile, string sDat)
    {
        try
        {
            // Whitespace-only data counts as empty and writes no line.
            if (!string.IsNullOrWhiteSpace(sDat))
            {
                // write the sDat to the file
                hdatfile.WriteLine(sDat);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Appends the given Krl code to a given string
    /// </summary>
    /// <param name="outString">reference to the string that should be appended</param>
    /// <param name="sKRL">the krl code which should be appended to the string</param>
    private void WriteKrlToString(ref string outString, string sKRL)
    {
        try
        {
            // Blank or whitespace-only sKRL leaves outString as it is.
            if (!string.IsNullOrWhiteSpace(sKRL))
            {
                // A blank or whitespace-only outString is replaced, not appended to: "  " plus "X"
                // gives "X", while "A" plus "B" gives "A", a newline, then "B".
                if (!string.IsNullOrWhiteSpace(outString))
                {
                        outString = outString + Environment.NewLine + sKRL;
                }
                else
                {
                    outString = sKRL;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    #endregion

}
}
