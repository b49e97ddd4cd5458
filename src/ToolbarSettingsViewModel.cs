/*
 * Settings page for customising toolbar visibility, exported to MEF as one ISettingViewModel. The
 * toolbars are reached through the static JobMapsViewModel.GlobalJobMaps. Cancelling reloads the
 * saved visibility and saving stores the current visibility; both do nothing when no toolbars are
 * available.
 */
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Options;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Ribbon;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications
{
    /// <summary>
    /// Order 30 is metadata for the host, and Shared creation means every import gets the same
    /// instance.
    /// </summary>
    [Export(typeof(ISettingViewModel))]
    [ExportMetadata("Order", 30)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ToolbarSettingsViewModel : Caliburn.Micro.Screen, ISettingViewModel
    {
        /// <summary>
        /// Backing field for IsSettingChanged.
        /// </summary>
        private bool m_IsSettingChanged;

        /// <summary>
        /// Bound toolbars
        /// </summary>
        public ToolBarsViewModel ToolBars => JobMapsViewModel.GlobalJobMaps?.ToolBars;

        [ImportingConstructor]
        public ToolbarSettingsViewModel([Import] IApplicationSettingService appSettings,
                                               [Import] IRenderService renderService)
        {
        }

        protected override void OnInitialize()
        {
            // Marks the setting as changed as soon as the screen is initialised, before the base
            // initialisation runs.
            m_IsSettingChanged = true;

            base.OnInitialize();
        }

        /// <summary>
        /// Unlike ToolBars, this reads GlobalJobMaps without a null check, so the job maps must
        /// exist before it is read.
        /// </summary>
        public string ImageSVG =>
            JobMapsViewModel.GlobalJobMaps.LanguageDatabase.GetStr("PATH_CUSTOMIZE_TOOLBAR");

        public string Id => "ToolbarSettingsViewModel_Options_Backstage";

        public IHeaderModel Header
        {
            get
            {
                // Builds a new header model on every read from a caption key, the localised path
                // string and Id.
                return new HeaderModel(
                    "CAP_CUSTOMIZE_TOOLBAR_SHORT",
                    JobMapsViewModel.GlobalJobMaps.LanguageDatabase.GetStr("PATH_CUSTOMIZE_TOOLBAR"),
                    Id);
            }
        }

        /// <summary>
        /// Handling of setting state
        /// </summary>
        public bool IsSettingChanged
        {
            get { return m_IsSettingChanged; }
            set { m_IsSettingChanged = value; }
        }

        /// <summary>
        /// Indicator to show the setting (depending eg user rights)
        /// </summary>
        public bool IsVisible => true;

        /// <summary>
        /// Cancel changes in this setting view
        /// </summary>
        public void CancelApplyingSetting()
        {
            // The null check lets cancelling proceed when no job maps or toolbars exist yet.
            if (ToolBars != null)
            {
                ToolBars.ReloadVisibility();
            }
        }

        /// <summary>
        /// Apply and save changes in this setting view
        /// </summary>
        public void SaveAndApplySetting()
        {
            // Persists the current toolbar visibility; it is skipped when no toolbars are
            // available.
            if (ToolBars != null)
            {
                ToolBars.SaveVisibility();
            }
        }
    }
}
