// Stand-in for the host API: Create3D namespaces the plug-in names in `using` lines but takes no type from.
// Each holds one marker type so that the namespace exists.

namespace VisualComponents.Create3D.Properties
{
    /// <summary>Marks the namespace VisualComponents.Create3D.Properties of the host API.</summary>
    public static class Create3DPropertiesNamespace
    {
    }
}

namespace VisualComponents.Create3D.Runtime
{
    /// <summary>Marks the namespace VisualComponents.Create3D.Runtime of the host API.</summary>
    public static class Create3DRuntimeNamespace
    {
    }
}

namespace VisualComponents.Create3D.Geometry
{
    /// <summary>Marks the namespace VisualComponents.Create3D.Geometry of the host API.</summary>
    public static class Create3DGeometryNamespace
    {
    }
}

namespace VisualComponents.Create3D.CollisionDetection
{
    /// <summary>Marks the namespace VisualComponents.Create3D.CollisionDetection of the host API.</summary>
    public static class Create3DCollisionDetectionNamespace
    {
    }
}

namespace VisualComponents.Create3D.Imaging.Rendering
{
    /// <summary>Marks the namespace VisualComponents.Create3D.Imaging.Rendering of the host API.</summary>
    public static class Create3DImagingRenderingNamespace
    {
    }
}

namespace Create3D.I18l
{
    /// <summary>Marks the namespace Create3D.I18l of the host API.</summary>
    public static class I18lNamespace
    {
    }
}

namespace Create3D.Drawing
{
    /// <summary>Marks the namespace Create3D.Drawing of the host API.</summary>
    public static class DrawingNamespace
    {
    }
}
