/*
 * Imports a KRL source file, with its matching data file, into a job map as commands. Import works
 * out the file pair, reads the data text and builds the template list, then hands ParseFile to a
 * busy dialog as a task. ParseFile walks the source lines with a shared index that
 * FindPartUntilRegex and ProgramVariables.ImportKrl also advance. A line that matches a template
 * start becomes a command through AddStatement and FillParameters, and block templates sit on a
 * stack until their footer line is found. Lines that match no template are gathered into user KRL
 * statements. After the last line, call-routine and set-property commands that cannot be resolved
 * are turned back into user text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.JobMap.Views;
using NordaVio.Applications.Settings;
using NordaVio.Applications.ViewModels;
using UX.Krc.DataModel;
using UX.Krc.ViewModels;
using VisualComponents.Controls;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D.Runtime;
using VisualComponents.Create3D.CollisionDetection;

namespace NordaVio.Applications.JobMap.Helpers
{
    #region ImportKrl

    /// <summary>
    /// Holds the parse state of one import in instance fields that ParseFile and its helpers share,
    /// so one instance can run only one import at a time.
    /// </summary>
    public class ImportKrl
    {
        /// <summary>
        /// Receives the imported commands and supplies the message output, program, routines,
        /// variables and robot used during parsing.
        /// </summary>
        private readonly JobMapViewModel m_JobMap;
        /// <summary>
        /// Whole text of the data file, or empty when that file is missing; FillParameters searches
        /// it for DECL lines by name.
        /// </summary>
        private string m_DatFileContents;
        /// <summary>
        /// Templates from BuildCommands, sorted by Order; ParseFile tries them in this order and
        /// the first that matches a line wins.
        /// </summary>
        private List<CommandRegex> m_CommandRegexes;
        /// <summary>
        /// Block templates whose footer has not been seen yet; only the top one is tested against
        /// each line, so blocks must close innermost first.
        /// </summary>
        private Stack<CommandRegex> m_OpenCommands;
        /// <summary>
        /// Raw source lines; second-line checks and the line before an end match read them
        /// untrimmed.
        /// </summary>
        private string[] m_SrcFileLines;

        /// <summary>
        /// Index of the next source line to read; ParseFile, FindPartUntilRegex and
        /// ProgramVariables.ImportKrl (by ref) all advance it, so the main loop resumes after
        /// whatever they consumed.
        /// </summary>
        private int m_SrcFileLineIndex;
        /// <summary>
        /// Call-routine commands created during parsing, with their template and matched text, kept
        /// for CheckCallSubs after the last line.
        /// </summary>
        private List<Tuple<CallRoutineWrapperCmd, CommandRegex, string>> m_callroutines;
        /// <summary>
        /// Set-property commands created during parsing, with their template and matched text, kept
        /// for CheckSetProperties after the last line.
        /// </summary>
        private List<Tuple<SetPropertyWrapperCmd, CommandRegex, string>> m_SetProperties;
        /// <summary>
        /// Cached parameterless AddCommandNode method of the view model; AddStatement makes it
        /// concrete for each statement type.
        /// </summary>
        private MethodInfo m_AddStatementMethodInfo;
        /// <summary>
        /// When false, the first routine template of an import reuses the program's main routine
        /// instead of creating a new routine.
        /// </summary>
        private bool m_LoadIntoSub = false;
        /// <summary>
        /// True until the first routine template has been handled; Import sets it again at the
        /// start of each run.
        /// </summary>
        private bool m_FirstSub = false;

        public ImportKrl(JobMapViewModel jobmap)
        {
            m_JobMap = jobmap;
        }

        #region Installation

        /// <summary>
        /// Makes sure the per-user template folder exists; DirectoryInfo.Create also creates any
        /// missing parent folders.
        /// </summary>
        public static void InitializeUserFiles()
        {
            var settings = IoC.Get<SettingsGeneral>(null);

            var importInstall = new DirectoryInfo(Path.Combine(settings.InstallationFolder, "ImportTemplates"));
            var importUser = new DirectoryInfo(ImportTemplatesDirUser);
            if (!importUser.Exists)
            {
                importUser.Create();
            }
        }

        /// <summary>
        /// Per-user template root under the personal documents folder; BuildCommands reads the
        /// subfolder named after the software version.
        /// </summary>
        public static string ImportTemplatesDirUser
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LANDALIA\\LANDALIA Sim 3.1\\My Templates\\ImportTemplates");
            }
        }

        /// <summary>
        /// Template root inside the installation folder from the general settings; BuildCommands
        /// reads it after the user root.
        /// </summary>
        public static string ImportTemplatesDirSystem
        {
            get
            {
                var settings = IoC.Get<SettingsGeneral>(null);
                return Path.Combine(settings.InstallationFolder, "ImportTemplates");
            }
        }

        #endregion

        /// <summary>
        /// A null file name returns without any message; a missing source file is reported and
        /// stops the import; a missing data file is reported but the import goes on.
        /// </summary>
        public void Import(string KrlFile, bool LoadIntoSub, string swVersion)
        {
            string SrcFileName;
            string DatFileName;

            m_LoadIntoSub = LoadIntoSub;
            m_FirstSub = true;
            // File exists?
            if (KrlFile == null)
                return;
            // The last four characters are replaced to get the partner file, so "job.SRC" pairs
            // with "job.dat" and "job.DAT" pairs with "job.src".
            if (KrlFile.EndsWith(".src", StringComparison.InvariantCultureIgnoreCase))
            {
                SrcFileName = KrlFile;
                DatFileName = KrlFile.Substring(0, KrlFile.Length - 4) + ".dat";
            }
            else if (KrlFile.EndsWith(".dat", StringComparison.InvariantCultureIgnoreCase))
            {
                DatFileName = KrlFile;
                SrcFileName = KrlFile.Substring(0, KrlFile.Length - 4) + ".src";
            }
            else
            {
                // Any other extension is read as source with no data file.
                SrcFileName = KrlFile;
                DatFileName = string.Empty;
            }
            if (!File.Exists(SrcFileName))
            {
                m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_FILE_NOT_FOUND", SrcFileName);
                return;
            }

            // File.Exists returns false for an empty name, so the no-extension case also reports a
            // missing data file and continues with empty data text.
            if (File.Exists(DatFileName))
            {
                m_DatFileContents = File.ReadAllText(DatFileName);
            }
            else
            {
                m_DatFileContents = "";
                m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_FILE_NOT_FOUND", DatFileName);
            }

            // creating list of click regexes
            BuildCommands(swVersion);

            // The Task is built here but not started; starting it and waiting for it is left to
            // scope.ShowDialog.
            using (var scope = new BusyScope(true, m_JobMap.JobMaps.LanguageDatabase.GetStr("LBL_IMPORTKRL_TITLE"), m_JobMap.JobMaps.LANDALIASim))
            {
                // new busyScape to ensure that an explicit notify will not lead to an endless busyScope
                Task t = new Task(() => ParseFile(SrcFileName, DatFileName));
                scope.ShowDialog(t);
            }
        }

        /// <summary>
        /// Rebuilds the template list and clears the open-block stack for a new import.
        /// </summary>
        private void BuildCommands(string swVersion)
        {
            m_CommandRegexes = new List<CommandRegex>();
            m_OpenCommands = new Stack<CommandRegex>();

            // User templates are added before system ones, but List.Sort is not stable, so
            // templates with equal Order need not keep that user-first order.
            string fdr = System.IO.Path.Combine(ImportTemplatesDirUser, swVersion);
            if (System.IO.Directory.Exists(fdr))
            {
                foreach (string fl in System.IO.Directory.GetFiles(fdr))
                {
                    // Every file in the folder is loaded as a template; one whose CommandType
                    // comes out empty is dropped.
                    CommandRegex newRegex = new CommandRegex(fl);
                    if (!string.IsNullOrEmpty(newRegex.CommandType))
                    {
                        m_CommandRegexes.Add(newRegex);
                    }
                }
            }
            fdr = System.IO.Path.Combine(ImportTemplatesDirSystem, swVersion);
            if (System.IO.Directory.Exists(fdr))
            {
                foreach (string fl in System.IO.Directory.GetFiles(fdr))
                {
                    CommandRegex newRegex = new CommandRegex(fl);
                    if (!string.IsNullOrEmpty(newRegex.CommandType))
                    {
                        m_CommandRegexes.Add(newRegex);
                    }
                }
            }
            // Ascending Order, so a template with Order 1 is tried before one with Order 5.
            m_CommandRegexes.Sort((x, y) => x.Order.CompareTo(y.Order));
        }

        /// <summary>
        /// sExpertLines gathers lines that match no template until a command or block boundary
        /// flushes them; sCommandLines holds the text of the command being matched.
        /// </summary>
        private void ParseFile(string SrcFileName, string DatFileName)
        {
            string sExpertLines = string.Empty;
            string sCommandLines = string.Empty;

            // Selection updates are off for the whole parse and are turned back on in the finally
            // block.
            m_JobMap.JobMaps.UpdateSelectionAllJobmaps = false;
            var appIntf = m_JobMap.JobMaps.LANDALIASim;
            // The insertion point starts at the first command; the loop later moves CurrentCommand
            // into and out of blocks.
            m_JobMap.CurrentCommand = m_JobMap.FirstCommand;
            m_callroutines = new List<Tuple<CallRoutineWrapperCmd, CommandRegex, string>>();
            m_SetProperties = new List<Tuple<SetPropertyWrapperCmd, CommandRegex, string>>();
            try
            {

                appIntf.ProgressContext.Value = 0;
                // read src file
                m_SrcFileLines = System.IO.File.ReadAllLines(SrcFileName);
                double progressPart = (double)1 / m_SrcFileLines.Length;

                m_SrcFileLineIndex = 0;
                while (m_SrcFileLineIndex < m_SrcFileLines.Length)
                {
                    string sLine = m_SrcFileLines[m_SrcFileLineIndex];
                    // The index moves on before the line is handled, so m_SrcFileLineIndex already
                    // points at the following line, which the second-line checks read without
                    // consuming it.
                    m_SrcFileLineIndex++;

                    sLine = sLine.Trim(new char[] { ' ', '\r', '\n', '\t' });
                    if (!string.IsNullOrWhiteSpace(sLine))
                    {

                        CommandRegex cr = null;
                        // Footers of the innermost open block are tested before any start
                        // template, so a block's closing line is not mistaken for the start of a
                        // new command.
                        if (m_OpenCommands.Count > 0)
                        {
                            CommandRegex cr2 = m_OpenCommands.Peek();
                            // Both footer regexes are built anew for every line, with multiline,
                            // case-insensitive and invariant-culture options.
                            Regex rg1 = new Regex(cr2.RegexFooterStart, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                            Regex rg2 = new Regex(cr2.RegexFooterNextChildStart, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                            if (rg1.IsMatch(sLine))
                            {
                                bool bsecondLine = true;
                                // An optional second footer line must match the next raw line; at
                                // end of file there is no next line and the footer is rejected.
                                if (!string.IsNullOrWhiteSpace(cr2.RegexFooterSecondLine))
                                {
                                    if (m_SrcFileLineIndex < m_SrcFileLines.Length)
                                    {
                                        Regex rg3 = new Regex(cr2.RegexFooterSecondLine, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                                        if (rg3.IsMatch(m_SrcFileLines[m_SrcFileLineIndex]))
                                            bsecondLine = true;
                                        else
                                            bsecondLine = false;
                                    }
                                    else bsecondLine = false;
                                }
                                if (bsecondLine)
                                {
                                    // Pending user lines are flushed first so they stay inside the
                                    // block being closed.
                                    AddExpertCommand(ref sExpertLines);
                                    cr = cr2;
                                    if (!string.IsNullOrWhiteSpace(cr.RegexFooterEnd))
                                    {
                                        // A multi-line footer reads on until its end pattern and
                                        // moves the line index past it.
                                        sCommandLines = FindPartUntilRegex(cr2.RegexFooterEnd, sLine, cr2.RegexFooterBeforeEnd);
                                    }
                                    else
                                    {
                                        sCommandLines = sLine;
                                    }
                                    // The insertion point goes back to the block's own command
                                    // before the block is popped, so later commands follow the
                                    // block; setting cr keeps this line out of the start checks
                                    // and the user text.
                                    m_JobMap.CurrentCommand = cr2.LastLoadedJobMapCommand;
                                    m_OpenCommands.Pop();
                                }
                            }
                            else
                            {
                                // A next-child footer, such as a branch separator, moves insertion
                                // into the block's next child instead of closing the block.
                                if ((cr2.RegexFooterNextChildStart != string.Empty) && (rg2.IsMatch(sLine)))
                                {
                                    AddExpertCommand(ref sExpertLines);
                                    cr = cr2;
                                    if (!string.IsNullOrWhiteSpace(cr.RegexFooterEnd))
                                    {
                                        sCommandLines = FindPartUntilRegex(cr2.RegexFooterEnd, sLine, cr2.RegexFooterBeforeEnd);
                                    }
                                    else
                                    {
                                        sCommandLines = sLine;
                                    }
                                    // Finds the current parent among the grandparent's children
                                    // and takes the next one: a parent at index 0 leads to the
                                    // sibling at index 1, whose first leaf becomes the insertion
                                    // point.
                                    int tmpIdx = m_JobMap.CurrentCommand.Parent.Parent.Children.IndexOf(m_JobMap.CurrentCommand.Parent);
                                    m_JobMap.CurrentCommand = m_JobMap.CurrentCommand.Parent.Parent.Children[tmpIdx + 1];
                                    while (m_JobMap.CurrentCommand.Children.Count > 0)
                                        m_JobMap.CurrentCommand = m_JobMap.CurrentCommand.Children[0];
                                }
                            }
                        }

                        // No footer handled this line, so the templates are tried in Order.
                        if (cr == null)
                        {
                            foreach (CommandRegex cr2 in m_CommandRegexes)
                            {
                                Regex rg1 = new Regex(cr2.RegexStart, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                                if (rg1.IsMatch(sLine))
                                {
                                    bool bsecondLine = true;
                                    // Same second-line rule as for footers: the next raw line must
                                    // match, and at end of file the template is rejected.
                                    if (!string.IsNullOrWhiteSpace(cr2.RegexSecondLine))
                                    {
                                        if (m_SrcFileLineIndex < m_SrcFileLines.Length)
                                        {
                                            Regex rg2 = new Regex(cr2.RegexSecondLine, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                                            if (rg2.IsMatch(m_SrcFileLines[m_SrcFileLineIndex]))
                                                bsecondLine = true;
                                            else
                                                bsecondLine = false;
                                        }
                                        else bsecondLine = false;
                                    }
                                    if (bsecondLine)
                                    {
                                        cr = cr2;
                                        // Kept so the line index can be rewound when the matched
                                        // text turns out longer than the template allows.
                                        int currentLineIndex = m_SrcFileLineIndex;
                                        if (!string.IsNullOrWhiteSpace(cr.RegexEnd))
                                        {
                                            // Multi-line commands read on until their end pattern,
                                            // capped by LineCountCheck.
                                            sCommandLines = FindPartUntilRegex(cr2.RegexEnd, sLine, cr2.RegexBeforeEnd, cr2.LineCountCheck);
                                        }
                                        else
                                        {
                                            sCommandLines = sLine;
                                        }
                                        // Rewinds when more lines were read than allowed: starting
                                        // at 10 with LineCountCheck 3, an end found at index 15
                                        // leaves the index at 16, and 6 > 3 rewinds to 10. With cr
                                        // null the loop goes on to the later templates for this
                                        // line.
                                        if ((cr2.LineCountCheck != 0) && (m_SrcFileLineIndex - currentLineIndex > cr2.LineCountCheck))
                                        {
                                            //alle zeilen übernehmen!
                                            m_SrcFileLineIndex = currentLineIndex;
                                            cr = null;
                                        }
                                        else
                                        {
                                            // Pending user lines are flushed before the new
                                            // command, so the job map keeps source order.
                                            AddExpertCommand(ref sExpertLines);

                                            // create dock panel add jobmap command
                                            ParCmd2Base jmc = AddStatement(cr2.CommandType);
                                            // A null command with an "Ignore" type drops the
                                            // matched lines; any other null, from an unknown type
                                            // or a failed creation, keeps the matched text as a
                                            // user statement.
                                            if (jmc == null)
                                            {
                                                if (string.Equals("Ignore", cr2.CommandType, StringComparison.InvariantCultureIgnoreCase))
                                                    break;

                                                sExpertLines = sCommandLines;
                                                AddExpertCommand(ref sExpertLines);
                                                break;
                                            }

                                            // Collected for the checks after parsing, which need
                                            // every command to be in place first.
                                            if (jmc is CallRoutineWrapperCmd)
                                            {
                                                m_callroutines.Add(new Tuple<CallRoutineWrapperCmd, CommandRegex, string>(jmc as CallRoutineWrapperCmd, cr2, sCommandLines));
                                            }
                                            if (jmc is SetPropertyWrapperCmd)
                                            {
                                                m_SetProperties.Add(new Tuple<SetPropertyWrapperCmd, CommandRegex, string>(jmc as SetPropertyWrapperCmd, cr2, sCommandLines));
                                            }

                                            // Parameters are filled from the whole matched text,
                                            // which can span several lines.
                                            FillParameters(cr2, jmc, sCommandLines);

                                            // A template without a footer is a single command, so
                                            // matching ends here.
                                            if (string.IsNullOrWhiteSpace(cr2.RegexFooterStart)) break;

                                            // The command is stored on the template and a new
                                            // CommandRegex built from it is pushed, so the footer
                                            // branch can return insertion to this command when the
                                            // block closes.
                                            cr2.LastLoadedJobMapCommand = jmc;
                                            m_OpenCommands.Push(new CommandRegex(cr2));

                                            // Insertion moves down to the deepest first child, so
                                            // the following lines land inside the new block.
                                            while (m_JobMap.CurrentCommand.Children.Count > 0)
                                                m_JobMap.CurrentCommand = m_JobMap.CurrentCommand.Children[0];

                                            // First matching template wins; later templates are
                                            // not tried for this line.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Unmatched lines are joined with newlines; for "", "A", "", "B" the
                        // buffer becomes "A", then "A" plus an empty line, then "B", so leading
                        // blank lines drop out and inner ones stay.
                        if (cr == null)
                        {
                            // keine command -> expertliniean sammeln
                            if (sExpertLines == string.Empty)
                                sExpertLines = sLine;
                            else
                                sExpertLines = sExpertLines + Environment.NewLine + sLine;
                        }
                    }
                    else
                    {
                        // empty lines -> expertlinien sammeln
                        if (sExpertLines == string.Empty)
                            sExpertLines = sLine;
                        else
                            sExpertLines = sExpertLines + Environment.NewLine + sLine;
                    }
                    // Uses the shared index, so lines eaten by FindPartUntilRegex or ImportKrl
                    // advance the bar as well.
                    appIntf.ProgressContext.Value = progressPart * m_SrcFileLineIndex;
                }
                // Flushes user lines left after the last command.
                AddExpertCommand(ref sExpertLines);

                // These checks run only once all commands exist, because they read neighbouring
                // statements and routine properties.
                CheckCallSubs();
                CheckSetProperties();

                appIntf.ProgressContext.Value = 1;

            }
            catch (Exception ex)
            {
                // Any exception stops the remaining lines; commands already added stay, and the
                // finally block still runs.
                m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " (" + ex.StackTrace + ")");
            }
            finally
            {
                m_JobMap.JobMaps.UpdateSelectionAllJobmaps = true;
                m_JobMap.CurrentCommand = m_JobMap.CurrentCommand;
                // Cleans up robot variables and renders the active window even after a failed
                // import.
                m_JobMap.Robot.RobotVariables.Cleanup();
                m_JobMap.JobMaps.LANDALIASim.ActiveWindow.Render();
            }
        }

        /// <summary>
        /// A set-property command whose TargetProperty exists on neither its routine nor that
        /// routine's program is replaced by a user KRL statement holding its source text.
        /// </summary>
        private void CheckSetProperties()
        {
            foreach (var tp in m_SetProperties)
            {
                var targetPropName = (string)tp.Item1.GetParameterValueByName("TargetProperty");

                var routine = tp.Item1.Statement.Routine;
                if(!cksTokens.HasProperty(routine, targetPropName) && !cksTokens.HasProperty(routine.Program, targetPropName))
                {

                    #region read jobmap items and delete setProperty + jobmap items

                    SetPropertyWrapperCmd SetProperty = tp.Item1;
                    // The parent and index are read before deleting, so the replacement can go
                    // into the same slot.
                    IkbJobMapCommand jobmappar = SetProperty.Parent;
                    int Index = jobmappar.Children.IndexOf(SetProperty);

                    UserKrlCmd usr1 = null;
                    UserKrlCmd usr2 = null;
                    // Adjacent user statements on either side are merged into the replacement, so
                    // the result is one block of text.
                    if (Index > 0 && SetProperty.Parent.Children[Index - 1] is UserKrlCmd)
                    {
                        usr1 = SetProperty.Parent.Children[Index - 1] as UserKrlCmd;
                    }

                    if (Index < SetProperty.Parent.Children.Count - 1 && SetProperty.Parent.Children[Index + 1] is UserKrlCmd)
                    {
                        usr2 = SetProperty.Parent.Children[Index + 1] as UserKrlCmd;
                    }

                    // With "A" before, "B" as the command text and "C" after, the merged text is
                    // "A", "B" and "C" on three lines.
                    string txt = tp.Item3;
                    if (usr1 != null) txt = usr1.KrlSrc + Environment.NewLine + txt;
                    if (usr2 != null) txt = txt + Environment.NewLine + usr2.KrlSrc;
                    // The command is deleted and the new statement added at its former index; the
                    // neighbours are removed only after their text has been copied.
                    m_JobMap.DeleteCommand(SetProperty);
                    var newUserCmd = m_JobMap.AddCommandNode<UserKrlStatement>(jobmappar, Index);
                    newUserCmd.UserKrlCommand.KrlSrc = txt;

                    if (usr1 != null) m_JobMap.DeleteCommand(usr1);
                    if (usr2 != null) m_JobMap.DeleteCommand(usr2);
                    #endregion
                }
            }
            // The list is dropped after use; ParseFile creates a new one for each import.
            m_SetProperties.Clear();
            m_SetProperties = null;
        }

        /// <summary>
        /// A call-routine command is kept only when its SubName parameter gives a non-empty name;
        /// otherwise it is folded back into a user statement together with its user neighbours.
        /// </summary>
        private void CheckCallSubs()
        {
            foreach (var tp in m_callroutines)
            {
               
               // The parameter value is copied into SubName; a null value casts to null and takes
               // the replacement branch.
               tp.Item1.SubName= (string) tp.Item1.GetParameterValueByName("SubName");
                if (string.IsNullOrEmpty(tp.Item1.SubName))
                {

              
                #region read jobmap items and delete callsub + jobmap items

                CallRoutineWrapperCmd callSub = tp.Item1;

                IkbJobMapCommand jobmappar = callSub.Parent;
                // Index and neighbours are taken before the command is deleted; the merge and the
                // replacement follow the same steps as in CheckSetProperties.
                int Index = jobmappar.Children.IndexOf(callSub);

                UserKrlCmd usr1 = null;
                UserKrlCmd usr2 = null;
                if (Index > 0 && callSub.Parent.Children[Index - 1] is UserKrlCmd)
                {
                    usr1 = callSub.Parent.Children[Index - 1] as UserKrlCmd;
                }

                if (Index < callSub.Parent.Children.Count - 1 && callSub.Parent.Children[Index + 1] is UserKrlCmd)
                {
                    usr2 = callSub.Parent.Children[Index + 1] as UserKrlCmd;
                }

                string txt = tp.Item3;
                if (usr1 != null) txt = usr1.KrlSrc+Environment.NewLine+txt;
                if (usr2 != null) txt = txt + Environment.NewLine + usr2.KrlSrc;
                m_JobMap.DeleteCommand(callSub);
                var newUserCmd = m_JobMap.AddCommandNode<UserKrlStatement>(jobmappar, Index);
                newUserCmd.UserKrlCommand.KrlSrc = txt ;

                if (usr1 != null) m_JobMap.DeleteCommand(usr1);
                if (usr2 != null) m_JobMap.DeleteCommand(usr2);
                #endregion
                }
            }
            // Dropped after use; ParseFile creates a new list for each import.
            m_callroutines.Clear();
            m_callroutines = null;
        }

        /// <summary>
        /// Turns a template's CommandType into a new job map command and returns its ParCmd2Base,
        /// or null. Null means "ignore", an unknown type, an unsupported result or any exception,
        /// and ParseFile then keeps the text as user KRL.
        /// </summary>
        private ParCmd2Base AddStatement(string statementType)
        {
            try
            {
                if (string.Equals("ignore", statementType, StringComparison.InvariantCultureIgnoreCase))
                    return null;

                // Type.GetType needs an assembly-qualified name unless the type lives in the
                // calling assembly or the core library; otherwise it gives null.
                Type t = Type.GetType(statementType);

                if (m_AddStatementMethodInfo == null)
                {
                    Type jmVm = typeof(JobMapViewModel);
                    // Looked up once; Type.EmptyTypes picks the parameterless AddCommandNode
                    // overload.
                    m_AddStatementMethodInfo = jmVm.GetMethod("AddCommandNode", System.Type.EmptyTypes);
                }

			    if (t == null)
					return null;
                

                // if ipo type is routine directly use mainroutine instead
                if (t.Equals(typeof(IRoutine)))
                {
                    IRoutine newRoutine = null;
                    if (!m_LoadIntoSub && m_FirstSub)
                    {
                        newRoutine = m_JobMap.Program.MainRoutine;
                        m_FirstSub = false;
                    }
                    else
                    {
                        newRoutine = m_JobMap.AddRoutineNode("KrlImportTemp");
                    }
                    var link = m_JobMap.GetJobmapCommand(newRoutine) as ParCmd2Base;
                    // Hands the source lines and the shared index by ref, so the routine's
                    // variable import consumes lines and the main loop continues after them.
                    m_JobMap.ProgramVariables.ImportKrl(m_SrcFileLines, ref m_SrcFileLineIndex, newRoutine);
                    return link;
                }
                // MakeGenericMethod throws when the type does not meet the method's constraints;
                // the catch below turns that into null.
                MethodInfo miAddStatement = m_AddStatementMethodInfo.MakeGenericMethod(t);
                object ipo = miAddStatement.Invoke(m_JobMap, null);

                // Either the new object exposes its job map command directly or it is a statement
                // whose command is looked up in the job map; anything else gives null.
                IJobMapCommandStatement jmstat = ipo as IJobMapCommandStatement;
                if (jmstat != null)
                {
                    return jmstat.JobMapCommand as ParCmd2Base;
                }
                if (ipo is IStatement)
                {
                    var link = m_JobMap.GetJobmapCommand(ipo as IStatement) as ParCmd2Base;
                    if (link != null)
                        return link;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the buffered lines as one user KRL statement at the current insertion point and
        /// empties the caller's buffer through ref. A whitespace-only buffer is neither added nor
        /// cleared, and leading newlines are trimmed away when it is added later.
        /// </summary>
        private void AddExpertCommand(ref string sExpertLines)
        {
            if (string.IsNullOrWhiteSpace(sExpertLines))
                return;

            UserKrlStatement jmStatement = m_JobMap.AddCommandNode<UserKrlStatement>();
            UserKrlCmd usrKrl = jmStatement.UserKrlCommand;
            usrKrl.KrlSrc = sExpertLines.TrimStart(new char[] { '\r', '\n' });
            sExpertLines = string.Empty;
        }

        /// <summary>
        /// Fills a new command from its template in two stages: data regexes first set
        /// LastNameValue and LastDataValue, then parameter regexes read from either the command
        /// text or those data values.
        /// </summary>
        private void FillParameters(CommandRegex cr, ParCmd2Base jmc, string sCommandLines)
        {
            // first read all data regex, then read all parameter regex, the last fill jobmap command parameters
            // this is necesarry for data regex and the use of *DataName
            foreach (KeyValuePair<string, DataRegex> kvp in cr.DataRegexes)
            {
                DataRegex dr = kvp.Value;
                // Both values are reset, so a data regex that fails to match leaves empty text and
                // not values from the previous command.
                dr.LastNameValue = string.Empty;
                dr.LastDataValue = string.Empty;
                Regex regextmp = new Regex(dr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                MatchCollection matchtmp = regextmp.Matches(sCommandLines);
                if (matchtmp.Count > 0)
                {
                    // Only the first match's first group is used as the data name.
                    dr.LastNameValue = matchtmp[0].Groups[1].Value;
                    // The prefix is added when the name lacks it, or always when IncludesPrefix is
                    // false: with prefix "X", "P1" becomes "XP1", and with IncludesPrefix false
                    // "XP1" becomes "XXP1".
                    if (!dr.LastNameValue.StartsWith(dr.Prefix) || !dr.IncludesPrefix) dr.LastNameValue = dr.Prefix + dr.LastNameValue;
                    // Finds "DECL VarType Name={...}" at the start of a data-file line and
                    // captures the text inside the braces; only the first such declaration is
                    // used.
                    string pattern = @"^[ \t]*DECL [ \t]*" + dr.VarType + @" [ \t]*" + dr.LastNameValue + @"[ \t]*={(.*)}";
                    Regex regextmp2 = new Regex(pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    MatchCollection matchtmp2 = regextmp2.Matches(m_DatFileContents);
                    if (matchtmp2.Count > 0)
                    {
                        dr.LastDataValue = matchtmp2[0].Groups[1].Value;
                    }
                }
            }

            // All parameter writes below happen between this Start and the End(true) call at the
            // end of the method.
            jmc.MultipleParametersChangeStart();

            foreach (KeyValuePair<string, ParameterRegex> kvp in cr.ParameterRegexes)
            {
                var pr=kvp.Value;
                // Template names that are not command parameters are tried as public properties of
                // the command instead.
                CParameter par = jmc.GetParameter(pr.ParameterName);

                if (par != null)
                {
                    switch (par.Type)
                    {
                        case eParType.eInteger:
                            FillIntParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.eReal:
                            FillRealParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.eString:
                            FillStringParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.eState:
                            FillStateParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.ePoint:
                            FillPointParameter(cr, pr, (CPointParameter)par, sCommandLines);
                            break;
                        case eParType.eDeclarationName:
                            FillDeclarationParameter(cr, pr, (CDeclarationParameter)par);
                            break;
                        case eParType.eExpression:
                            FillStringParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.eRobotFrame:
                            FillStringParameter(cr, pr, par, sCommandLines);
                            break;
                        case eParType.eNone:
                            break;
                        case eParType.eStatic:
                            break;

                    }
                    // Each filled parameter is pushed to its robot variable and saved into the
                    // statement right away.
                    par.UpdateParameterVariableInRobot();
                    par.SaveParameterInStatement();
                }
                else
                {
                    FillPropertyUsingReflection(jmc, cr, pr, sCommandLines);
                }
            }

            // A second pass runs FillPointParameter again for every point parameter, now after all
            // other parameters of this command are set; the other parameters are only updated and
            // saved again.
            foreach (KeyValuePair<string, ParameterRegex> kvp in cr.ParameterRegexes)
            {
                var pr=kvp.Value;
                CParameter par = jmc.GetParameter(pr.ParameterName);

                if (par != null)
                {
                    if (par.Type == eParType.ePoint)
                    {
                        FillPointParameter(cr, pr, (CPointParameter)par, sCommandLines);
                    }
                    par.UpdateParameterVariableInRobot();
                    par.SaveParameterInStatement();
                }
            }


            // An optional named method of the command type is called with the full matched text
            // after all parameters are filled; a missing method or an exception is reported
            // without stopping the import.
            if (!string.IsNullOrWhiteSpace(cr.KrlImportFunctionName))
            {
                try
                {
                    var type = jmc.GetType();
                    // GetMethod by name alone throws when the name is overloaded; the catch
                    // reports that as an unexpected error.
                    var method = type.GetMethod(cr.KrlImportFunctionName);
                    if (method == null)
                        m_JobMap.JobMaps.Msg.PrintErrMsg("Import function name " + cr.KrlImportFunctionName + " not found in class " + type.Name);
                    else
                        method.Invoke(jmc, new object[] { sCommandLines });
                }
                catch (Exception ex)
                {
                    m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " (" + ex.StackTrace + ")");
                }
            }
            jmc.MultipleParametersChangeEnd(true);
        }

        /// <summary>
        /// Sets a public property named like the template parameter from FixedValue or from group 1
        /// of the parameter regex; a missing property, no match or an unsupported property type
        /// leaves the command unchanged.
        /// </summary>
        private void FillPropertyUsingReflection(ParCmd2Base jmc, CommandRegex cr, ParameterRegex pr, string sCommandLines)
        {
            PropertyInfo propInfo = jmc.GetType().GetProperty(pr.ParameterName); //try to set value using refelction
            if (propInfo == null) return;

            string valueText = string.Empty;
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                valueText = pr.FixedValue;
            }
            else
            {
                Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                string line;
                if (!string.IsNullOrWhiteSpace(pr.UseDataName))
                {
                    // With UseDataName the regex reads the data value found in the data file, not
                    // the source text.
                    line = cr.DataRegexes[pr.UseDataName].LastDataValue;
                }
                else
                {
                    line = sCommandLines;
                }

                Match match = regex.Match(line);
                if (!match.Success)
                {
                    return;
                }
                valueText = match.Groups[1].Value;
            }
            switch (Type.GetTypeCode(propInfo.PropertyType))
            {
                case TypeCode.Boolean:
                    // Only "TRUE", in any letter case, gives true; "1" or "yes" give false.
                    propInfo.SetValue(jmc, string.Equals(valueText, "TRUE", StringComparison.InvariantCultureIgnoreCase));
                    break;

                case TypeCode.Int32:
                    int intVal;
                    // A failed parse stores 0. NumberStyles.Any with invariant culture reads
                    // commas as group separators, so "1,5" gives 15 while "1.5" gives 1.5 for a
                    // double.
                    int.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out intVal);
                    propInfo.SetValue(jmc, intVal);
                    break;
                case TypeCode.Double:
                    double dblVal;
                    double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out dblVal);
                    propInfo.SetValue(jmc, dblVal);
                    break;
                case TypeCode.String:
                    propInfo.SetValue(jmc, valueText);
                    break;
            }
        }

        /// <summary>
        /// Sets the declaration name from the linked data regex with its prefix removed;
        /// AutoCleanUp is on only while the new info is assigned.
        /// </summary>
        private void FillDeclarationParameter(CommandRegex cr, ParameterRegex pr, CDeclarationParameter par)
        {
            par.AutoCleanUp = true;
            var dr = cr.DataRegexes[pr.UseDataName];

            var newDecl=par.DeclarationInfo;
            string name = dr.LastNameValue;
            // With prefix "X", "XP1" becomes "P1"; an empty prefix always matches and leaves the
            // name unchanged.
            if (dr.LastNameValue.StartsWith(dr.Prefix))
            {
                name = dr.LastNameValue.Substring(dr.Prefix.Length);
            }

            newDecl.name = name;
            // The info is read, changed and assigned back through the property, so the parameter's
            // setter sees the new name.
            par.DeclarationInfo = newDecl;
            par.AutoCleanUp = false;
        }

        /// <summary>
        /// FixedValue wins over any regex; an unparsable number stores 0, while an unmatched regex
        /// leaves the parameter unchanged.
        /// </summary>
        private void FillIntParameter(CommandRegex cr, ParameterRegex pr, CParameter par, string sCommandLines)
        {
            int intVal;
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                int.TryParse(pr.FixedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out intVal);
                par.Value = intVal;
                return;
            }

            Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string line;
            if (!string.IsNullOrWhiteSpace(pr.UseDataName))
            {
                // UseDataName must name a data regex of the same template; its braces text, not
                // the command line, is searched.
                line = cr.DataRegexes[pr.UseDataName].LastDataValue;
            }
            else
            {
                line = sCommandLines;
            }

            Match match = regex.Match(line);
            if (!match.Success)
            {
                return;
            }

            int.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out intVal);
            par.Value = intVal;
        }

        /// <summary>
        /// Same rules as the integer case, with invariant-culture double parsing: "-12.5" gives
        /// -12.5 and unreadable text gives 0.
        /// </summary>
        private void FillRealParameter(CommandRegex cr,ParameterRegex pr, CParameter par, string sCommandLines)
        {
            double doubleVal;
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                double.TryParse(pr.FixedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleVal);
                par.Value = doubleVal;
                return;
            }

            Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string line;
            if (!string.IsNullOrWhiteSpace(pr.UseDataName))
            {
                line = cr.DataRegexes[pr.UseDataName].LastDataValue;
            }
            else
            {
                line = sCommandLines;
            }

            Match match = regex.Match(line);
            if (!match.Success)
            {
                return;
            }
            double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out doubleVal);
            par.Value = doubleVal;
        }

        /// <summary>
        /// Stores FixedValue or group 1 of the first match as text; no match leaves the old value.
        /// </summary>
        private void FillStringParameter(CommandRegex cr, ParameterRegex pr, CParameter par, string sCommandLines)
        {
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                par.Value = pr.FixedValue;
                return;
            }

            Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string line;
            if (!string.IsNullOrWhiteSpace(pr.UseDataName))
            {
                line = cr.DataRegexes[pr.UseDataName].LastDataValue;
            }
            else
            {
                line = sCommandLines;
            }

            Match match = regex.Match(line);
            if (!match.Success)
            {
                return;
            }

            par.Value = match.Groups[1].Value;
        }

        /// <summary>
        /// Maps matched text onto one of the parameter's string domain values, ignoring letter
        /// case; no match or no equal domain entry leaves the value unchanged.
        /// </summary>
        private void FillStateParameter(CommandRegex cr, ParameterRegex pr, CParameter par, string sCommandLines)
        {
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                par.Value = pr.FixedValue;
                return;
            }

            Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string line;
            if (!string.IsNullOrWhiteSpace(pr.UseDataName))
            {
                line = cr.DataRegexes[pr.UseDataName].LastDataValue;
            }
            else
            {
                line = sCommandLines;
            }

            MatchCollection match = regex.Matches(line);
            if (match.Count == 0)
            {
                return;
            }


            if (!string.IsNullOrWhiteSpace(pr.UseAlternateSetValue))
            {
                Dictionary<string, string> DomainDictionary = null;
                // Alternate set "A" pairs each domain value, by position, with its DomainA text:
                // with domain "ON","OFF" and DomainA "1","0", a match of "0" selects "OFF". Domain
                // texts must be distinct for Dictionary.Add.
                if ("A".Equals(pr.UseAlternateSetValue))
                {
                    DomainDictionary = new Dictionary<string, string>(par.DomainA.Count);
                    for(int i=0;i< par.domain.Count;i++)
                    {
                        //re-index
                        DomainDictionary.Add(Convert.ToString(par.domain[i], CultureInfo.InvariantCulture), par.DomainA[i]);
                    }
                }
                else
                {
                    // Any other alternate set is picked by its first character from DomainCol.
                    DomainDictionary = par.DomainCol[pr.UseAlternateSetValue[0]];
                }

                foreach (var v in par.domain)
                {
                    // Non-string domain entries are skipped, so they can never be selected.
                    if (v is string && string.Equals(DomainDictionary[(string)v], match[0].Groups[1].Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        par.Value = v;
                        return;
                    }
                }
            }
            else
            {
                foreach (var v in par.domain)
                {
                    if (v is string && string.Equals((string)v, match[0].Groups[1].Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        par.Value = v;
                        return;
                    }
                }
            }

        }

        /// <summary>
        /// Fills a point parameter on a local copy of NamedRslPoint and assigns it back at the end.
        /// PointPos reads name and coordinates from the data file, and ParameterSubName then
        /// overrides one field.
        /// </summary>
        private void FillPointParameter(CommandRegex cr, ParameterRegex pr, CPointParameter par, string sCommandLines)
        {
            par.AutoCleanUp = true;

            // first fill name then the values of this point, the last step would override the previos one
            var p = par.NamedRslPoint;
            if (!string.IsNullOrWhiteSpace(pr.PointPos))
            {
                // The point name comes from the position data regex with its prefix removed; when
                // CheckNameChange rejects it, GetNewName supplies a replacement based on it.
                DataRegex dr= cr.DataRegexes[pr.PointPos];
                string name = dr.LastNameValue;
                if (dr.LastNameValue.StartsWith(dr.Prefix))
                {
                    name = dr.LastNameValue.Substring(dr.Prefix.Length);
                }
                if (!par.CheckNameChange(name, p.name, false))
                {
                    p.name = par.GetNewName(name, null, p.name);
                }
                else
                {
                    p.name = name;
                }


                // Every component is optional but their order is fixed: x, y, z, a, b, c, s, t, a1
                // to a6, e1 to e6, giving groups 1 to 20. Because an empty match is allowed, the
                // components must begin the text; a component out of order is not read.
                string pattern =
    @"(?:[ \t]*x[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*y[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*z[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*b[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*c[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*s[ \t]+([-+]?[0-9]*\.?[0-9]+|'B[01]*')[ \t]*)?" +
    @"(?:,?[ \t]*t[ \t]+([-+]?[0-9]*\.?[0-9]+|'B[01]*')[ \t]*)?" +
    @"(?:,?[ \t]*a1[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a2[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a3[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a4[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a5[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*a6[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e1[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e2[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e3[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e4[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e5[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?" +
    @"(?:,?[ \t]*e6[ \t]+([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)[ \t]*)?";

                Regex regex = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // For "X 100.5,Y -20,Z 300,A 0,B 90,C 180,S 2,T 'B011'" this gives x 100.5, y -20,
                // z 300, S 2 and T 3; the missing axis values fail to parse and become 0.
                MatchCollection match = regex.Matches(dr.LastDataValue);
                NumberStyles ns= NumberStyles.Any;
                CultureInfo ci = CultureInfo.InvariantCulture;

                if (match.Count > 0)
                {
                    if (match[0].Success)
                    {
                        double tmpVal = 0;
                        double.TryParse(match[0].Groups[1].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.x = tmpVal;

                        double.TryParse(match[0].Groups[2].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.y = tmpVal;

                        double.TryParse(match[0].Groups[3].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.z = tmpVal;

                        double.TryParse(match[0].Groups[4].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.a = tmpVal;

                        double.TryParse(match[0].Groups[5].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.b = tmpVal;

                        double.TryParse(match[0].Groups[6].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.c = tmpVal;

                        int tmpValInt = 0;
                        // S and T may be written as quoted binary such as 'B110', which BinToDec
                        // turns into 6; otherwise they are parsed as decimal numbers.
                        if (match[0].Groups[7].Value.StartsWith("'b", StringComparison.InvariantCultureIgnoreCase))
                        {
                            p.rslPoint.S = BinToDec(match[0].Groups[7].Value);
                        }
                        else
                        {
                            int.TryParse(match[0].Groups[7].Value, ns, ci, out tmpValInt);
                            p.rslPoint.S = tmpValInt;
                        }
                        if (match[0].Groups[8].Value.StartsWith("'b", StringComparison.InvariantCultureIgnoreCase))
                        {
                            p.rslPoint.T = BinToDec(match[0].Groups[8].Value);
                        }
                        else
                        {
                            int.TryParse(match[0].Groups[8].Value, ns, ci, out tmpValInt);
                            p.rslPoint.T = tmpValInt;
                        }

                        double.TryParse(match[0].Groups[9].Value, ns, ci, out tmpVal);
                        p.rslPoint.A1 = tmpVal;

                        double.TryParse(match[0].Groups[10].Value, ns, ci, out tmpVal);
                        p.rslPoint.A2 = tmpVal;

                        double.TryParse(match[0].Groups[11].Value, ns, ci, out tmpVal);
                        p.rslPoint.A3 = tmpVal;

                        double.TryParse(match[0].Groups[12].Value, ns, ci, out tmpVal);
                        p.rslPoint.A4 = tmpVal;

                        double.TryParse(match[0].Groups[13].Value, ns, ci, out tmpVal);
                        p.rslPoint.A5 = tmpVal;

                        double.TryParse(match[0].Groups[14].Value, ns, ci, out tmpVal);
                        p.rslPoint.A6 = tmpVal;

                        double.TryParse(match[0].Groups[15].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E1 = tmpVal;

                        double.TryParse(match[0].Groups[16].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E2 = tmpVal;

                        double.TryParse(match[0].Groups[17].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E3 = tmpVal;

                        double.TryParse(match[0].Groups[18].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E4 = tmpVal;

                        double.TryParse(match[0].Groups[19].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E5 = tmpVal;

                        double.TryParse(match[0].Groups[20].Value, ns, ci, out tmpVal);
                        p.rslPoint.e6pos.E6 = tmpVal;
                    }
                }

                // The frame data regex named by PointFdat supplies tool number, base number and
                // interpolation frame from the same data file.
                DataRegex drf = cr.DataRegexes[pr.PointFdat];

                const string TOOLBASEIPO = @"[ \t]*TOOL_NO[ \t]+([0-9]+)[ \t]*,[ \t]*BASE_NO[ \t]+([0-9]+)[ \t]*,[ \t]*IPO_FRAME[ \t]+([#\w]+)[ \t]*";
                regex = new Regex(TOOLBASEIPO, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                match = regex.Matches(drf.LastDataValue);

                if (match.Count > 0)
                {
                    if (match[0].Success)
                    {
                        int tmpValInt = 0;
                        int.TryParse(match[0].Groups[1].Value, ns, ci, out tmpValInt);
                        p.rslPoint.ToolNo = tmpValInt;

                        int.TryParse(match[0].Groups[2].Value, ns, ci, out tmpValInt);
                        p.rslPoint.BaseNo= tmpValInt;

                        // The comparison is exact, so only "#TCP" in capitals sets ExternalTCP,
                        // although the regex itself ignores case.
                        p.rslPoint.ExternalTCP = match[0].Groups[3].Value == "#TCP";
                    }
                }
            }

            // Single-field override, such as "x" or "toolnr", read from FixedValue or group 1 of
            // the parameter regex; it runs after the PointPos values, so it wins over them.
            if (!string.IsNullOrWhiteSpace(pr.ParameterSubName))
            {
                string valueText = string.Empty;
                if (!string.IsNullOrWhiteSpace(pr.FixedValue))
                {
                    valueText = pr.FixedValue;
                }
                else
                {
                    Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                    string line;
                    if (!string.IsNullOrWhiteSpace(pr.UseDataName))
                    {
                        line = cr.DataRegexes[pr.UseDataName].LastDataValue;
                    }
                    else
                    {
                        line = sCommandLines;
                    }

                    Match match = regex.Match(line);
                    if (!match.Success)
                    {
                        return;
                    }

                    valueText = match.Groups[1].Value;
                }

                double doubleVal;
                int intVal;
                CultureInfo ci = CultureInfo.InvariantCulture;
                NumberStyles ns = NumberStyles.Any;

                // Matching is case-insensitive on the sub-name; here S and T accept only decimal
                // text, and an unknown sub-name changes nothing.
                switch (pr.ParameterSubName.ToLowerInvariant())
                {
                    case "name":
                        if (par.CheckNameChange(valueText, p.name, false))
                        {
                            p.name = valueText;
                        }
                        else
                        {
                            p.name = par.GetNewName(valueText, null, p.name);
                        }
                        break;
                    case "x":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.x = doubleVal;
                        break;
                    case "y":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.y = doubleVal;
                        break;
                    case "z":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.z = doubleVal;
                        break;
                    case "a":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.a = doubleVal;
                        break;
                    case "b":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.b = doubleVal;
                        break;
                    case "c":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.c = doubleVal;
                        break;
                    case "s":
                        int.TryParse(valueText, ns, ci, out intVal);
                        p.rslPoint.S = intVal;
                        break;
                    case "t":
                        int.TryParse(valueText, ns, ci, out intVal);
                        p.rslPoint.T = intVal;
                        break;
                    case "e1":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E1 = doubleVal;
                        break;
                    case "e2":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E2 = doubleVal;
                        break;
                    case "e3":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E3 = doubleVal;
                        break;
                    case "e4":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E4 = doubleVal;
                        break;
                    case "e5":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E5 = doubleVal;
                        break;
                    case "e6":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.e6pos.E6 = doubleVal;
                        break;
                    case "a1":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A1 = doubleVal;
                        break;
                    case "a2":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A2 = doubleVal;
                        break;
                    case "a3":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A3 = doubleVal;
                        break;
                    case "a4":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A4 = doubleVal;
                        break;
                    case "a5":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A5 = doubleVal;
                        break;
                    case "a6":
                        double.TryParse(valueText, ns, ci, out doubleVal);
                        p.rslPoint.A6 = doubleVal;
                        break;
                    case "toolnr":
                        int.TryParse(valueText, ns, ci, out intVal);
                        p.rslPoint.ToolNo= intVal;
                        break;
                    case "basenr":
                        int.TryParse(valueText, ns, ci, out intVal);
                        p.rslPoint.BaseNo = intVal;
                        break;
                    case "ipomode":
                        // For ipomode, both "#TCP" and "1" mean external TCP.
                        p.rslPoint.ExternalTCP = valueText == "#TCP" || valueText == "1";
                        break;
                }
            }
            // Assigning the copy back lets the parameter's setter apply the new name, pose and
            // frame numbers.
            par.NamedRslPoint = p;
            par.AutoCleanUp = false;
        }

        private void FillRobotFrameParameter(CommandRegex cr, ParameterRegex pr, CParameter par, string sCommandLines)
        {
            int value = 1;
            if (!string.IsNullOrWhiteSpace(pr.FixedValue))
            {
                int.TryParse(pr.FixedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
                if (string.Equals(par.name, "Base"))
                {
                    par.Value = par.OwnerCommand.Jobmap.Robot.Bases.getBaseFrame(value);
                }
                else
                {
                    par.Value = par.OwnerCommand.Jobmap.Robot.Tools.getToolFrame(value);
                }
                return;
            }

            Regex regex = new Regex(pr.Regex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string line;
            if (!string.IsNullOrWhiteSpace(pr.UseDataName))
            {
                line = cr.DataRegexes[pr.UseDataName].LastDataValue;
            }
            else
            {
                line = sCommandLines;
            }

            Match match = regex.Match(line);
            if (!match.Success)
            {
                return;
            }

            int.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            if (string.Equals(par.name, "Base"))
            {
                par.Value = par.OwnerCommand.Jobmap.Robot.Bases.getBaseFrame(value);
            }
            else
            {
                par.Value = par.OwnerCommand.Jobmap.Robot.Tools.getToolFrame(value);
            }

            return;
        }

        /// <summary>
        /// Adds the following trimmed lines to firstline until one matches regexString and, if
        /// given, the raw line before it matches regexBefore. It moves the shared index past the
        /// last line read and returns the collected text even at end of file or after an exception.
        /// </summary>
        private string FindPartUntilRegex(string regexString, string firstline, string regexBeforeString="", int linecountcheck=0)
        {
            string strResult = firstline;
            try
            {
                int currentLineIndex = m_SrcFileLineIndex;
                // No Multiline option here, since each test runs on a single line.
                Regex regex = new Regex(regexString, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                Regex regexBefore = null;
                if (!string.IsNullOrWhiteSpace(regexBeforeString))
                    regexBefore = new Regex(regexBeforeString, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                while (m_SrcFileLineIndex < m_SrcFileLines.Length)
                {
                    // read next line
                    string line = m_SrcFileLines[m_SrcFileLineIndex];
                    m_SrcFileLineIndex++;

                    line = line.Trim();

                    // add source line to commands
                    strResult = strResult + Environment.NewLine + line;
                    if (regex.IsMatch(line))
                    {
                        // After the increment, index minus 1 is the matched line and index minus 2
                        // is the raw line before it, which is the first line itself when the end
                        // matches at once.
                        if ((regexBefore == null) || (regexBefore.IsMatch(m_SrcFileLines[m_SrcFileLineIndex-2])))
                        {
                            return strResult;
                        }
                    }
                    //check limit linecount
                    if ((linecountcheck != 0)&& (m_SrcFileLineIndex - currentLineIndex > linecountcheck+2))
                    {
                        // keine ZE-Zeile in entsprechender Anzahl, also zurückspringen und kompletten Teil als Expertmodus zulassen
                        // -> Fehler vermeiden wenn bspw. TOOL_DATA anders aussieht
                        return strResult;
                    }
                }
            }
            catch (Exception ex)
            {
                m_JobMap.JobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", ex.Message + " (" + ex.StackTrace + ")");
            }
            return strResult;
        }

        /// <summary>
        /// Reads the digits from right to left, doubling the place value at each 0 or 1 and
        /// skipping quotes and B: "'B011'" gives 1 + 2 = 3 and "'B101'" gives 1 + 4 = 5. Any other
        /// character makes the result 0.
        /// </summary>
        private int BinToDec(string value)
        {
            int result = 0;
            int mask = 1;

            for (int i = value.Length - 1; i >= 0; i--)
            {
                switch (value[i])
                {
                    case '\'': break;
                    case 'B': break;
                    case 'b': break;
                    case '0': mask *= 2; break;
                    case '1':
                        result = result + mask;
                        mask *= 2;
                        break;
                    default:
                        return 0;
                }
            }

            return result;
        }

    }
    #endregion
}
