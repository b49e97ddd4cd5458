/*
 * Exports a shared ribbon group, with at least three rows, for utility actions. The constructor
 * passes only the localization service to its base. Header and Icon are looked up by localization
 * key on every read.
 */
namespace NordaVio.Applications.Utilities.RibbonGroups
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using VisualComponents.Create3D;
    using VisualComponents.UX.Ribbon;
    using VisualComponents.UX.Shared;

    [Export(typeof(IRibbonGroup))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [RibbonGroupMetadata(MinRows = 3)]
    public class UtilitiesRibbonGroup : RibbonGroupBase
    {
        #region Constructors

        [ImportingConstructor]
        public UtilitiesRibbonGroup([Import] VisualComponents.Create3D.ILocalizationService localizationService, [ImportMany] IEnumerable<IActionItem> commands) : base(localizationService)
        {
            
        }

        #endregion
        
        public override string Id
        {
            get
            {
                // The group's fixed identifier is "VcRibbonCalibration", not a name built from
                // "Utilities".
                return "VcRibbonCalibration";
            }
        }
        
        public override string Header
        {
            get
            {
                return _localizationService.GetText("CAP_UTILITIES");
            }
        }

        public override string Icon
        {
            get
            {
                // The icon is localized text too, keyed by "PATH_UTILITIES", so it follows the
                // current language.
                return _localizationService.GetText("PATH_UTILITIES");
            }
        }
    }
}
