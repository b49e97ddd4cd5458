// Stand-in for the host API (VisualComponents.UX.Viewport): 3D manipulators shown in the host's viewport.
// ManipulatorBase is a ModelVisual3D holding ManipulatorParts (UIElement3D with a coloured geometry model).
// WPF only; compiled, not run here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace VisualComponents.UX.Viewport
{
    public abstract class ManipulatorBase : ModelVisual3D
    {
        /// <summary>The viewport the manipulator is shown in (null while not in one).</summary>
        public Viewport3D ParentViewPort
        {
            get { return VisualTreeWalk.FindAncestor<Viewport3D>(this); }
        }

        /// <summary>Called when the manipulator has been added to a viewport.</summary>
        public virtual void OnCreate()
        {
        }

        /// <summary>Asked before the manipulator is shown; false keeps it hidden.</summary>
        public virtual bool OnShow()
        {
            return true;
        }
    }

    public abstract class ManipulatorPart : UIElement3D
    {
        private readonly GeometryModel3D m_Model;
        private readonly DiffuseMaterial m_Material;

        protected ManipulatorPart()
        {
            m_Material = new DiffuseMaterial(new SolidColorBrush(Colors.Gray));
            m_Model = new GeometryModel3D { Material = m_Material, BackMaterial = m_Material };
            Visual3DModel = m_Model;
        }

        /// <summary>The part's geometry model (UpdateGeometry sets its Geometry).</summary>
        public GeometryModel3D Model
        {
            get { return m_Model; }
        }

        /// <summary>The part's colour.</summary>
        public Color Color
        {
            get { return ((SolidColorBrush)m_Material.Brush).Color; }
            set { m_Material.Brush = new SolidColorBrush(value); }
        }

        /// <summary>The manipulator holding this part.</summary>
        public ManipulatorBase ParentManipulator
        {
            get { return VisualTreeHelper.GetParent(this) as ManipulatorBase; }
        }

        /// <summary>The viewport the part is shown in.</summary>
        public Viewport3D ParentViewport
        {
            get { return VisualTreeWalk.FindAncestor<Viewport3D>(this); }
        }

        /// <summary>Rebuilds the geometry.</summary>
        public void Update()
        {
            UpdateGeometry();
        }

        protected virtual void UpdateGeometry()
        {
        }
    }

    internal static class VisualTreeWalk
    {
        public static T FindAncestor<T>(DependencyObject start) where T : class
        {
            DependencyObject current = VisualTreeHelper.GetParent(start);
            while (current != null && !(current is T))
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current as T;
        }
    }
}
