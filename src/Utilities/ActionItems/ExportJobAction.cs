/*
 * Generates the job for the current job map and then pushes the generated KRL files to the
 * matching virtual KRC robot controller. CopyOutputToVrc reads the generated .job ini file to
 * learn which SRC/DAT pairs exist. It uploads and loads any numbered extra pairs first, then the
 * main pair, and finally selects the job program. Exceptions raised while copying are reported
 * through the job maps message service rather than thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Globalization;
using System.Windows;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;
using VisualComponents.UX.Krc;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.Utilities.ActionItems
{

    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ExportJobAction : ActionItem
    {
        private ILocalizationService m_ls = null;

        [ImportingConstructor]
        public ExportJobAction(ILocalizationService ls, CurrentJobMapCanExecuteHelper exechelper)
            : base("ExportJobAction")
        {
            m_ls = ls;
            // Enabled state follows the shared current-job-map helper.
            exechelper.Add(this, ref canExecute);
            ls_LanguageChanged(null, null);
            m_ls.LanguageChanged += ls_LanguageChanged;
        }

        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            ToolTipHeader = m_ls.GetText("LBL_GENERATE_JOB");
            ToolTipContent = m_ls.GetText("TT_GENERATE_JOB");
        }

        public override void Execute()
        {
            JobMapsViewModel jm = JobMapsViewModel.GlobalJobMaps;
            if (jm == null)
            {
                return;
            }
            JobMapViewModel cjm = jm.CurrentJobMap as JobMapViewModel;
            if (cjm == null)
            {
                return;
            }
            // Generation must finish first, because the copy step reads the .job file and the
            // program files it writes.
            cjm.GenerateJob();
        
            CopyOutputToVrc(cjm);
        }

        /// <summary>
        /// Public and static, so the copy can be run for any JobMapViewModel without going through
        /// this action.
        /// </summary>
        public static void CopyOutputToVrc(JobMapViewModel jm)
        {
            // A null result means the robot component has no KRC counterpart; the method then does
            // nothing.
            KrcRobot krcRobot = getKrcRobot(jm.Robot.Component);
            try
            {
                if (krcRobot != null)
                {
                    // Relative controller folder; combined with the project name, a project named
                    // Cell gives R1\Program\Cell.
                    string folder = "R1\\Program";

                    // Only these three connection states proceed. In any other state the method
                    // returns silently without reporting anything.
                    if (krcRobot.ConnectionStatus == KrcStatus.Operating ||
                        krcRobot.ConnectionStatus == KrcStatus.Off ||
                        krcRobot.ConnectionStatus == KrcStatus.Started)
                    {
                        IniFile ini = new IniFile(Path.Combine(jm.JobInfo.OutputDir, jm.JobInfo.JobName + ".job"));
                        // Clears any cached contents so the values read next come from the .job
                        // file that GenerateJob just wrote.
                        ini.ClearCache();
                        string SrcFile = ini.ReadIniString("Files", "SRCFile", "");
                        string DatFile = ini.ReadIniString("Files", "DATFile", "");
                        // Both main entries are required; if either is missing nothing is uploaded
                        // and the program is not deactivated.
                        if (String.IsNullOrWhiteSpace(SrcFile) || String.IsNullOrWhiteSpace(DatFile))
                        {
                            return;
                        }
                        string krlFile = Path.Combine(jm.JobInfo.OutputDir, SrcFile);
                        string posFile = Path.Combine(jm.JobInfo.OutputDir, DatFile);
                        
                        if (!File.Exists(krlFile) || !File.Exists(posFile))
                        {
                            return;
                        }

                        // The active program is deactivated before its files are replaced.
                        krcRobot.DeactivateProgram();
                        int extFileIdx = 1;
                        // Reads SRCFile_1/DATFile_1, then _2 and so on. The loop stops at the
                        // first index where an entry is blank or either file is absent, so a gap
                        // ends the sequence. For example, if entries _1 and _3 exist, only _1 is
                        // copied.
                        while (true)
                        {
                            string _SrcFile = ini.ReadIniString("Files", "SRCFile_" + extFileIdx.ToString(CultureInfo.InvariantCulture), "");
                            string _DatFile = ini.ReadIniString("Files", "DATFile_" + extFileIdx.ToString(CultureInfo.InvariantCulture), "");

                            if (String.IsNullOrWhiteSpace(_SrcFile) || String.IsNullOrWhiteSpace(_DatFile))
                            {
                                break;
                            }
                            string _krlFile = Path.Combine(jm.JobInfo.OutputDir, _SrcFile);
                            string _posFile = Path.Combine(jm.JobInfo.OutputDir, _DatFile);
                            if (!File.Exists(_krlFile) || !File.Exists(_posFile))
                            {
                                break;
                            }

                            // Within each pair the DAT file is uploaded and loaded before the SRC
                            // file.
                            krcRobot.UploadFile(_posFile, Path.Combine(folder, jm.JobInfo.ProjectName), _DatFile);
                            krcRobot.UploadFile(_krlFile, Path.Combine(folder, jm.JobInfo.ProjectName), _SrcFile);
                            krcRobot.LoadFile(Path.Combine(folder, jm.JobInfo.ProjectName), _DatFile);
                            krcRobot.LoadFile(Path.Combine(folder, jm.JobInfo.ProjectName), _SrcFile);


                            extFileIdx++;
                        }

                        // The main pair is copied after all the extra pairs.
                        krcRobot.UploadFile(posFile, Path.Combine(folder, jm.JobInfo.ProjectName), DatFile);
                        krcRobot.UploadFile(krlFile, Path.Combine(folder, jm.JobInfo.ProjectName), SrcFile);
                        krcRobot.LoadFile(Path.Combine(folder, jm.JobInfo.ProjectName), DatFile);
                        krcRobot.LoadFile(Path.Combine(folder, jm.JobInfo.ProjectName), SrcFile);

                        // The program is selected only when [Info] JobName is set; otherwise the
                        // files are loaded but none is selected.
                        string JobName = ini.ReadIniString("Info", "JobName", "");
                        if (!String.IsNullOrWhiteSpace(JobName))
                            krcRobot.SetProgram(JobName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure from the copy is reported with the message key ERR_KRCVRC_LOADING
                // and the exception text.
                jm.JobMaps.Msg.PrintErrMsg("ERR_KRCVRC_LOADING", ex.Message);
            }
        }

        /// <summary>
        /// Linear search over all KrcRobots by reference equality of the simulation component;
        /// returns the first match, or null.
        /// </summary>
        private static KrcRobot getKrcRobot(ISimComponent comp)
        {
            KrcWorld world = KrcWorld.Instance;
            foreach (KrcRobot robot in world.KrcRobots)
            {
                if (robot.Component == comp)
                {
                    return robot;
                }
            }
            return null;
        }
    }
}
