// Stand-in for the host API (VisualComponents.UX.Ribbon): ribbon groups the plug-in exports, their base class
// and the MEF metadata attribute. No ribbon UI: the host reads Id/Header/Icon.
using System;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Ribbon
{
    /// <summary>A group of the host's ribbon.</summary>
    public interface IRibbonGroup
    {
        string Id { get; }
        string Header { get; }
        string Icon { get; }
    }

    /// <summary>Base of the plug-in's ribbon groups.</summary>
    public abstract class RibbonGroupBase : IRibbonGroup
    {
        protected ILocalizationService _localizationService;

        protected RibbonGroupBase(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        public abstract string Id { get; }

        public abstract string Header { get; }

        public abstract string Icon { get; }
    }

    /// <summary>MEF metadata of a ribbon group export.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class RibbonGroupMetadataAttribute : Attribute
    {
        public int MinRows { get; set; }
    }
}
