/*
 * Holds the shared collection of job maps for a docked "Job Map" pane, tracks which map is current
 * and keeps that choice in step with the teach context's active robot. The constructor reads a
 * display setting, places the pane, stores a static reference to itself and subscribes to
 * active-robot, language and application-exit events. When the active robot changes, the matching
 * job map is found by component and made current without touching the selection manager. Dispose
 * disposes every map and the toolbars, removes the event handlers and clears the static reference.
 * The remaining members clear or generate jobs across maps and switch selection updates and
 * connecting-line redraws on or off together.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using VisualComponents.Caliburn.Micro;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Settings;
using System;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Services;
using VisualComponents.UX.Shared.Helpers;

namespace NordaVio.Applications.JobMap {
    /// <summary>
    /// Exported under two contracts with a Shared policy, so both resolve to one instance, which is
    /// what the static reference returned by GlobalJobMaps points at.
    /// </summary>
    [Export(typeof(IDockableScreen)), Export(typeof(JobMapsViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class JobMapsViewModel : DockableScreen, IEnumerable<IkbJobMap>,  IDisposable,  IPartImportsSatisfiedNotification {
        public const bool DisplayRangeMarkers = false;
        /// <summary>
        /// Static, so every instance shares it; the constructor overwrites it from app
        /// configuration, passing true as the fallback value.
        /// </summary>
        public static bool DisplayRcsCycleTimeOnly;
        private ITeachContext m_TeachContext;
        private ObservableCollection<IkbJobMap> m_JobMaps;
        private IkbJobMap m_CurrentJobMap;
        /// <summary>
        /// Assigned in the constructor and set back to null in Dispose, so GlobalJobMaps is null
        /// before construction and after disposal.
        /// </summary>
        private static JobMapsViewModel m_GlobalSelfReference;

        #region [########################## MEF IMPORTS ##########################]
        [Import]
        public IApplication LANDALIASim { get; set; }

        [ImportMany(typeof(IkbModule))]
        public IEnumerable<IkbModule> Modules { get; set; }

        [ImportMany(typeof(IkbCommandFactory))]
        public IEnumerable<IkbCommandFactory> JobMapCommandFactories { get; set; }

        [Import(typeof(CommandFactory))]
        private CommandFactory ApplicationsCommandFactory { get; set; }

        [Import(typeof(IDockAwareWindowManager))]
        IDockAwareWindowManager m_windowManager { get; set; }

        [Import]
        public IMessages Msg { get; set; }

        [Import]
        public IHelp Help { get; set; }

        [Import]
        public ILanguageDatabase LanguageDatabase { get; set; }

        [Import]
        public cksCommands Commands { get; set; }

        [Import]
        public SettingsGeneral SettingsGeneral { get; set; }

        [Import]
        public SettingsBackup SettingsBackup { get; set; }

        /// <summary>
        /// Resolved on the first read of RenderService, not at import time.
        /// </summary>
        [Import]
        Lazy<IRenderService> _renderService { get; set; }
        public IRenderService RenderService {
            get { return _renderService.Value; }
        }

        [Import]
        Lazy<ICommandRegistry> _commandRegistry { get; set; }
        public ICommandRegistry CommandRegistry {
            get { return _commandRegistry.Value; }
        }
        #endregion


        /// <summary>
        /// DisplayName is first set to a literal and then replaced by the localized "LBL_JOB_MAP"
        /// text. A NaN Height lets WPF size the pane automatically.
        /// </summary>
        [ImportingConstructor]
        public JobMapsViewModel(IApplication app, ITeachContext teachCtx, ILocalizationService ls) {
            IAppConfigSettings Acs = IoC.Get<IAppConfigSettings>();
            DisplayRcsCycleTimeOnly = Acs.GetAppValue<bool>("DisplayRcsCycleTimeOnly", true);

            LANDALIASim = app;
            m_TeachContext = teachCtx;
            m_JobMaps = new ObservableCollection<IkbJobMap>();
            DisplayName = "Job Map";
            PaneLocation = DesiredPaneLocation.Right;
            IsPinned = true;
            PaneOrientation = System.Windows.Controls.Orientation.Vertical;
            DesiredPanePosition = 1;
            TabGroupId = "Vc_R_TabGroup";
            ContextFilter = "Teach";
            PanelId = "JobMap";
            Height = System.Double.NaN;

            m_GlobalSelfReference = this;

            // Removed again in Dispose, which looks up the teach context and localization service
            // through IoC.
            teachCtx.ActiveRobotChanged += teachCtx_ActiveRobotChanged;
            DisplayName = ls.GetText("LBL_JOB_MAP");

            AddIconsDictionary();

            ls.LanguageChanged += ls_LanguageChanged;

            // Application exit runs Dispose, so the job maps are disposed on shutdown as well.
            Application.Current.Exit += Current_Exit;
        }

        private void Current_Exit(object sender, ExitEventArgs e) {
            Dispose();
        }

        /// <summary>
        /// Re-reads the localized title and merges the icon dictionary again, so each language
        /// change adds one more merged copy.
        /// </summary>
        private void ls_LanguageChanged(object sender, LanguageChangedEventArgs e) {

            ILocalizationService languageService = IoC.Get<ILocalizationService>();
            if (languageService != null) {
                DisplayName = languageService.GetText("LBL_JOB_MAP");
            }

            AddIconsDictionary();
        }

        /// <summary>
        /// Loads Icons.xaml from the UX.Applications assembly into the application-wide resources.
        /// The catch rethrows unchanged, so a load failure propagates to the constructor or the
        /// language handler.
        /// </summary>
        private void AddIconsDictionary() {
            try {
                System.Windows.ResourceDictionary rd = new ResourceDictionary();

                string uRI = @"pack://application:,,,/UX.Applications;component/Resources/Icons.xaml";
                rd.Source = new Uri(uRI, UriKind.RelativeOrAbsolute);

                Application.Current.Resources.MergedDictionaries.Add(rd);
            } catch (Exception) {
                throw;
            }
        }

        public ObservableCollection<IkbJobMap> JobMaps {
            get {
                return m_JobMaps;
            }
            set {
                m_JobMaps = value;
            }
        }

        [Import]
        Lazy<ToolBarsViewModel> m_Toolbars { get; set; }
        public ToolBarsViewModel ToolBars {
            get { return m_Toolbars.Value; }
        }

        /// <summary>
        /// Linear search that returns the first toolbar whose Name matches exactly, or null when
        /// none does.
        /// </summary>
        public ToolBarViewModel GetToolBar(string name) {
            foreach (ToolBarViewModel tbvm in this.ToolBars)
                if (tbvm.Name == name)
                    return tbvm;
            return null;
        }

        /// <summary>
        /// A null robot leaves the current map as it is. A robot with no matching map sets the
        /// current map to null. SetCurrentJobMap is used so the selection manager is not changed in
        /// response.
        /// </summary>
        void teachCtx_ActiveRobotChanged(object sender, ActiveRobotChangeEventArgs e) {
            if (e.CurrentRobot != null) {
                IkbJobMap jm = FindJobMap(e.CurrentRobot.Component);
                this.SetCurrentJobMap(jm);
            }
        }

        public IkbJobMap CurrentJobMap {
            get {
                return m_CurrentJobMap;
            }

            // Acts only when the value differs. A non-null map pushes its component into the
            // selection manager before it is stored. Null clears the current map without changing
            // the selection.
            set {
                if (m_CurrentJobMap != value) {
                    if (value != null) {
                        ISimComponent comp = value.Component;
                        this.LANDALIASim.SelectionManager.SetSelection(comp);
                    }

                    m_CurrentJobMap = value;

                    this.NotifyOfPropertyChange("CurrentJobMap");
                }
            }
        }

        /// <summary>
        /// Unlike the setter, this skips the equality check and the selection manager and always
        /// raises the change notification. Only JobMapViewModel instances get their main command
        /// synced.
        /// </summary>
        public void SetCurrentJobMap(IkbJobMap jobmap) {
            m_CurrentJobMap = jobmap;

            JobMapViewModel jmvm = m_CurrentJobMap as JobMapViewModel;
            if (jmvm != null) {
                jmvm.SetMainToCurrentCommandWithoutUpdatingSelection();
            }
            this.NotifyOfPropertyChange("CurrentJobMap");
        }

        /// <summary>
        /// No duplicate check, so the same map can be added twice.
        /// </summary>
        public void AddJobMap(IkbJobMap jobMap) {
            m_JobMaps.Add(jobMap);
        }

        /// <summary>
        /// Goes through the CurrentJobMap setter, so removing the current map, or the last one,
        /// raises the notification. Because the new value is null, the selection stays as it is.
        /// </summary>
        public void RemoveJobMap(IkbJobMap jobMap) {
            m_JobMaps.Remove(jobMap);
            if (m_JobMaps.Count == 0 || m_CurrentJobMap == jobMap) CurrentJobMap = null;
        }

        /// <summary>
        /// Matches with robotexecutor.Equals against each map's executor in list order and returns
        /// the first hit. Null input returns null.
        /// </summary>
        public IkbJobMap FindJobMap(IRobotExecutor robotexecutor) {
            if (robotexecutor == null) return null;

            foreach (IkbJobMap jobmap in this.JobMaps) {
                if (robotexecutor.Equals(jobmap.RobotExecutor))
                    return jobmap;
            }
            return null;
        }

        public IkbJobMap FindJobMap(ISimComponent component) {
            if (component == null) return null;

            foreach (IkbJobMap jobmap in this.JobMaps) {
                if (component.Equals(jobmap.Component))
                    return jobmap;
            }
            return null;
        }

        #region [########################## IEnumerable ##########################]

        public IEnumerator<IkbJobMap> GetEnumerator() {
            return m_JobMaps.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return m_JobMaps.GetEnumerator();
        }
        #endregion

        #region [########################## IDisposable ##########################]

        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Disposing the maps and toolbars happens only when disposing is true. Unsubscribing and
        /// clearing the static reference run either way. Reading ToolBars creates the lazily
        /// imported toolbars if they were not created yet.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (m_JobMaps != null) {
                    foreach (IkbJobMap jmvm in m_JobMaps) {
                        jmvm.Dispose();
                    }
                    m_JobMaps.Clear();
                }

                if (m_Toolbars != null) {
                    ToolBars.Dispose();
                }
            }

            ITeachContext teachContext = IoC.Get<ITeachContext>();
            if (teachContext != null) {
                teachContext.ActiveRobotChanged -= teachCtx_ActiveRobotChanged;
            }

            ILocalizationService languageService = IoC.Get<ILocalizationService>();
            if (languageService != null) {
                languageService.LanguageChanged -= ls_LanguageChanged;
            }

            m_GlobalSelfReference = null;
        }
        #endregion

        #region [########################## Functions ##########################]

        /// <summary>
        /// The returned command ignores its parameter and clears the map that was captured when it
        /// was built.
        /// </summary>
        public System.Windows.Input.ICommand getNewJobCommand(IkbJobMap jmvm) {
            return new RelayCommand(param => {
                this.ClearJobMap(jmvm);
            });
        }

        public void btnNewJobCurrent() {
            this.ClearJobMap(this.CurrentJobMap);
        }

        /// <summary>
        /// Ignores null, so btnNewJobCurrent is harmless when no map is current.
        /// </summary>
        private void ClearJobMap(IkbJobMap jmvm) {
            if (jmvm != null) {
                jmvm.ClearJobMap();
            }
        }

        public void btnRunSimulation() {
        }

        /// <summary>
        /// Generates jobs for every map in list order. An exception stops the remaining maps.
        /// </summary>
        public void btnGenerateCodeAll() {
            foreach (IkbJobMap jmvm in this.JobMaps) {
                jmvm.GenerateJob();
            }
        }

        public void btnSettingsCurrent() {
            return;
        }

        public void btnHelp() {
        }

        /// <summary>
        /// Always returns false; the arguments are unused.
        /// </summary>
        public bool ShowLicenseInfoDialogs(string Info, Enum HelpId) {
            bool isConfirmed = false;
            return isConfirmed;
        }
        #endregion

        /// <summary>
        /// MEF calls this after all imports are set, so each imported module is initialized once
        /// the Modules collection is filled.
        /// </summary>
        public void OnImportsSatisfied() {
            foreach (IkbModule module in Modules) {
                module.Initialize();
            }
        }

        public static JobMapsViewModel GlobalJobMaps {
            get {
                return m_GlobalSelfReference;
            }
        }

        /// <summary>
        /// Write-only. True re-enables selection updates on every JobMapViewModel, then ends the
        /// connecting-line batch with false. False disables them and begins a batch, so callers
        /// pair false with a later true.
        /// </summary>
        public bool UpdateSelectionAllJobmaps {
            set {
                foreach (IkbJobMap jobmap in this.JobMaps) {
                    JobMapViewModel jvm = (jobmap as JobMapViewModel);
                    if (jvm != null) {
                        jvm.UpdateSelection = value;
                    }
                }

                IConnectingLinesService connectingLines = IoC.Get<IConnectingLinesService>();
                if (value == true) {
                    connectingLines.EndUpdate(false);
                } else {
                    connectingLines.BeginUpdate();
                }
            }
        }

        /// <summary>
        /// Ends a connecting-lines update using the parameterless EndUpdate overload, unlike the
        /// setter above, which passes false.
        /// </summary>
        public void ConnectingLinesServiceUpdate() {
            IConnectingLinesService cis = IoC.Get<IConnectingLinesService>();
            cis.EndUpdate();
        }
    }
}
