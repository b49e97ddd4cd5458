/*
 * Exports a shared ribbon group, with at least three rows, for program export actions. The
 * constructor passes only the localization service to the base class. Id is a fixed string, while
 * Header and Icon are read from localization keys each time they are accessed, so both can change
 * with the language.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Ribbon;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.Utilities.RibbonGroups
{
    [Export(typeof(IRibbonGroup))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [RibbonGroupMetadata(MinRows = 3)]
    public class ExportRibbonGroup : RibbonGroupBase
    {
        #region Constructors

        [ImportingConstructor]
        public ExportRibbonGroup([Import] ILocalizationService localizationService, [ImportMany] IEnumerable<IActionItem> commands)
            : base(localizationService)
        {
        }

        #endregion

        public override string Id
        {
            get
            {
                return "VcRibbonProgramExport";
            }
        }
        public override string Header
        {
            get
            {
                return _localizationService.GetText("LBL_EXPORT_RIBBONGROUP");
            }
        }

        public override string Icon
        {
            get
            {
                // The icon is taken from localized text as well, keyed by "PATH_EXPORT_GENERAL".
                return _localizationService.GetText("PATH_EXPORT_GENERAL");
            }
        }
    }
}
