/*
 * Backs the command panel that imports a robot program file into the currently active job map. MEF
 * creates one shared instance. Its constructor rebuilds the user template folders and preselects a
 * template. The bound properties Uri, LoadIntoSub and SelectedKrlTemplate then collect the user's
 * choices, and KrlTemplates merges subfolder names from the user and system template directories.
 * Apply hands those three values to ImportKrl for the current job map, resets the simulation and
 * then completes the panel action; Cancel only cancels an action that is still pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Caliburn.Micro;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.Helpers;
using log4net;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using VisualComponents.UX.Shared.Commands;

namespace NordaVio.Applications.ViewModels
{
    [Export(typeof(ICommandViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class ImportKrlViewModel : Screen, ICommandViewModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IEventAggregator _eventAggregator;
        private IApplicationSettingService _appSettings;
        private ILocalizationService _localizationService;

        /// <summary>
        /// Panel action this view model drives; it may be null, so Cancel and Apply check it before
        /// use.
        /// </summary>
        private ICommandPanelAction _action;
        private string _uri;
        private string m_SelectedKrlTemplate;
        private bool m_LoadIntoSub;

        /// <summary>
        /// Title and Description are looked up in the localization service on every read; their
        /// setters discard the value.
        /// </summary>
        public string Title
        {
            get
            {
                return _localizationService.GetText("LBL_IMPORTKRL_TITLE");
            }
            set
            {
            }
        }
        public string Description
        {
            get
            {
                return _localizationService.GetText("LBL_IMPORTKRL_DESCRIPTION");
            }
            set
            {
            }
        }

        public ICommandPanelAction ActionItem
        {
            get { return _action; }
            set { _action = value; }
        }

        public string AssociatedCommandId { get { return "KrlImport"; } }

        public string Uri
        {
            get { return _uri; }
            set
            {
                _uri = value;
                NotifyOfPropertyChange("Uri");
            }
        }

        public string SelectedKrlTemplate
        {
            get { return m_SelectedKrlTemplate; }
            set
            {
                m_SelectedKrlTemplate = value;
                NotifyOfPropertyChange("SelectedKrlTemplate");
            }
        }

        /// <summary>
        /// Recomputed on every read: user template subfolder names come first, then system names
        /// not already listed (List.Contains, case-sensitive). For user {A, P} and system {P, B}
        /// the result is {A, P, B}. Reading it also fills SelectedKrlTemplate when that is still
        /// null.
        /// </summary>
        public string[] KrlTemplates
        {
            get
            {
                try
                {
                    var jobMaps = JobMapsViewModel.GlobalJobMaps;
                    // Without global job maps no templates are offered and SelectedKrlTemplate is
                    // left as it is.
                    if (jobMaps == null)
                    {
                        return new string[] { };
                    }
                    var userDir = ImportKrl.ImportTemplatesDirUser;
                    string[] dirNames;
                    // A missing or unreadable user directory is logged and treated as empty, so
                    // the system templates are still listed.
                    try
                    {
                        dirNames = Directory.GetDirectories(userDir);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Could not read user KRL template directory: " + userDir, ex);
                        dirNames = new string[] { };
                    }
                    for (int i = 0; i < dirNames.Length; i++)
                    {
                        // Only the last path segment, the folder name, is kept for display and for
                        // matching.
                        dirNames[i] = Path.GetFileName(dirNames[i]);
                    }
                    var retList = new List<string>(dirNames);

                    var systemDir = ImportKrl.ImportTemplatesDirSystem;
                    // Unlike the user directory, a failure here goes to the outer catch, which
                    // logs an error and returns an empty array, so the user names are dropped as
                    // well.
                    dirNames = Directory.GetDirectories(systemDir);
                    for (int i = 0; i < dirNames.Length; i++)
                    {
                        dirNames[i] = Path.GetFileName(dirNames[i]);
                        if (!retList.Contains(dirNames[i]))
                        {
                            retList.Add(dirNames[i]);
                        }
                    }
                    dirNames = retList.ToArray();
                    // Preselection prefers the folder name given in the code and falls back to the
                    // first entry; a choice that is already set is not overwritten here.
                    if (SelectedKrlTemplate == null)
                    {
                        if (dirNames.Contains("KSS 8.5"))
                        {
                            SelectedKrlTemplate = "KSS 8.5";
                        }
                        else
                        {
                            if (dirNames.Length > 0)
                            {
                                SelectedKrlTemplate = dirNames[0];
                            }
                        }
                    }
                    return dirNames;
                }
                catch (Exception ex)
                {
                    log.Error("Could not read KRL template directories", ex);
                    return new string[] { };
                }
            }
            // Ignored; the list is always derived from the directories.
            set
            {
            }
        }

        public bool LoadIntoSub
        {
            get { return m_LoadIntoSub; }
            set
            {
                m_LoadIntoSub = value;
                NotifyOfPropertyChange("LoadIntoSub");
            }
        }

        /// <summary>
        /// Description and pattern pairs separated by bars, in the form file dialogs use: .src
        /// files, .dat files, then all files.
        /// </summary>
        public string Filter
        {
            get { return "SRC Files|*.src|DAT Files|*.dat|All files |*.*"; }
        }

        [ImportingConstructor]
        private ImportKrlViewModel([Import]IEventAggregator eventAggregator,
                                   [Import]IApplicationSettingService appSettings,
                                   [Import]ILocalizationService localization)
        {
            _eventAggregator = eventAggregator;
            _appSettings = appSettings;
            _localizationService = localization;
            // Initialize the dir struct again, in case it was deleted by the user
            ImportKrl.InitializeUserFiles();
            // Reading the property scans the directories and may already set SelectedKrlTemplate.
            // The block below applies the same preference again, and the fallback reads
            // KrlTemplates a second time.
            var templates = KrlTemplates;

            if (templates.Contains("KSS 8.5"))
            {
                SelectedKrlTemplate = "KSS 8.5";
            }
            else
            {
                if (templates.Length > 0)
                {
                    SelectedKrlTemplate = KrlTemplates[0];
                }
            }
        }

        /// <summary>
        /// Only an action that has not finished is cancelled, so a Cancel after a successful Apply
        /// leaves the finished action alone.
        /// </summary>
        public void Cancel()
        {
            if (ActionItem != null && !ActionItem.ActionFinished)
            {
                ActionItem.CancelAction();
            }
        }

        /// <summary>
        /// Returns false without importing when there are no job maps or the current job map is not
        /// a JobMapViewModel. Otherwise it imports, resets the simulation and returns the result of
        /// ApplyAction, or true when no action is pending.
        /// </summary>
        public bool Apply()
        {
            // Find the active jobmap
            var jobMaps = JobMapsViewModel.GlobalJobMaps;
            if (jobMaps == null)
            {
                return false;
            }
            var jobMap = jobMaps.CurrentJobMap as JobMapViewModel;
            if (jobMap == null)
            {
                return false;
            }

            // Do the import
            var importKrl = new ImportKrl(jobMap);
            // Uses whatever file, sub-routine flag and template the panel has bound at this
            // moment.
            importKrl.Import(Uri, LoadIntoSub, SelectedKrlTemplate);

            // Reset simulation so that the jobmap commands will be recreated and updated
            jobMaps.LANDALIASim.Simulation.Reset();

            bool result = true;
            if (ActionItem != null && !ActionItem.ActionFinished)
            {
                result = ActionItem.ApplyAction();
            }
            return result;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // An empty property name makes bindings refresh every property, so KrlTemplates
            // rescans the template directories each time the panel is activated.
            NotifyOfPropertyChange(string.Empty);
        }

        public void uriEditor_ResourceBrowseCompleted(RoutedEventArgs e)
        {
            // Keeps the action's FileUri property and the bound Uri in step with the browsed
            // resource.
            ActionItem.ActionProperties.FirstOrDefault(p => p.Name == "FileUri").Value = e.Source.ToString();

            Uri = e.Source.ToString();
        }
    }
}
