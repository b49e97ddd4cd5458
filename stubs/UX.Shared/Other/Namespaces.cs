// Stand-in for the host API: namespaces the plug-in names in `using` lines but takes no type from.
// Each holds one marker type so that the namespace exists.

namespace VisualComponents.UX.Professional
{
    /// <summary>Marks the namespace VisualComponents.UX.Professional of the host API.</summary>
    public static class ProfessionalNamespace
    {
    }
}

namespace VisualComponents.UX.Applications.Langs.Properties
{
    /// <summary>Marks the namespace VisualComponents.UX.Applications.Langs.Properties of the host API.</summary>
    public static class LangsPropertiesNamespace
    {
    }
}

namespace VisualComponents.Caliburn.Micro
{
    /// <summary>Marks the namespace VisualComponents.Caliburn.Micro of the host API.</summary>
    public static class CaliburnMicroNamespace
    {
    }
}

namespace VisualComponents.Python
{
    /// <summary>Marks the namespace VisualComponents.Python of the host API.</summary>
    public static class PythonNamespace
    {
    }
}

namespace VisualComponents.Shared
{
    /// <summary>Marks the namespace VisualComponents.Shared of the host API.</summary>
    public static class SharedNamespace
    {
    }
}

namespace VisualComponents.Rendering3D
{
    /// <summary>Marks the namespace VisualComponents.Rendering3D of the host API.</summary>
    public static class Rendering3DNamespace
    {
    }
}

namespace VisualComponents.Components.Motion
{
    /// <summary>Marks the namespace VisualComponents.Components.Motion of the host API.</summary>
    public static class MotionNamespace
    {
    }
}

namespace VisualComponents.Core.Model.Dialog
{
    /// <summary>Marks the namespace VisualComponents.Core.Model.Dialog of the host API.</summary>
    public static class DialogNamespace
    {
    }
}

namespace VisualComponents.Core.Model.ExternalFile
{
    /// <summary>Marks the namespace VisualComponents.Core.Model.ExternalFile of the host API.</summary>
    public static class ExternalFileNamespace
    {
    }
}

namespace LANDALIASim
{
    /// <summary>Marks the namespace LANDALIASim of the host API.</summary>
    public static class LANDALIASimNamespace
    {
    }
}

namespace UX.Krc.DataModel
{
    /// <summary>Marks the namespace UX.Krc.DataModel of the host API.</summary>
    public static class KrcDataModelNamespace
    {
    }
}

namespace UX.Krc.ViewModels
{
    /// <summary>Marks the namespace UX.Krc.ViewModels of the host API.</summary>
    public static class KrcViewModelsNamespace
    {
    }
}

namespace UX.CommonLayoutItems.ViewModels
{
    /// <summary>Marks the namespace UX.CommonLayoutItems.ViewModels of the host API.</summary>
    public static class CommonLayoutItemsViewModelsNamespace
    {
    }
}

namespace UX.Viewport.BaseViewport
{
    /// <summary>Marks the namespace UX.Viewport.BaseViewport of the host API.</summary>
    public static class BaseViewportNamespace
    {
    }
}
