/*
 * A single clickable sphere marking one corner vertex for CornerSelectManipulator. It turns green
 * under the mouse, and when pressed it asks its owning manipulator to start moving that vertex.
 */
using HelixToolkit.Wpf;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using VisualComponents.Create3D;
using VisualComponents.UX.Viewport;

namespace NordaVio.Applications.ViewModels
{
    public class CornerSelectPart : ManipulatorPart
    {
        IConsoleViewModel print;

        /// <summary>
        /// Position in the owner's flattened vertex list, passed back to startMove on a click.
        /// </summary>
        public int VertexIndex { get; set; }
        /// <summary>
        /// Vertex in component coordinates; the owner's transform places it in the world.
        /// </summary>
        public Vector3 VertexPosition { get; set; }
        public ISimComponent TargetComponent { get; set; }
        /// <summary>
        /// Null when the part has no viewport or when its manipulator is of another type.
        /// </summary>
        public CornerSelectManipulator Owner
        {
            get
            {
                if (ParentViewport != null)
                {
                    return ParentManipulator as CornerSelectManipulator;
                }
                return null;
            }
        }

        public CornerSelectPart()
        {
            print = Caliburn.Micro.IoC.Get<IConsoleViewModel>();
            MouseEnter += CustomPart_MouseEnter;
            MouseLeave += CustomPart_MouseLeave;
            MouseDown += CornerSelectPart_MouseDown;
        }

        private void CornerSelectPart_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Owner.startMove(VertexIndex);
            // Marking the event handled stops the press from routing on to other handlers.
            e.Handled = true;
        }

        private void CustomPart_MouseEnter(object sender, MouseEventArgs e)
        {
            Color = Colors.Green;
        }

        private void CustomPart_MouseLeave(object sender, MouseEventArgs e)
        {
            Color = Colors.Transparent;
        }



        /// <summary>
        /// Sets the radius to 20 times the projected pixel size that the active window reports at
        /// the vertex's world position, so the radius tracks that value as the camera moves. The
        /// colour is reset to transparent on every rebuild.
        /// </summary>
        protected override void UpdateGeometry()
        {
            MeshBuilder mb = new MeshBuilder();

            Color color = Colors.Transparent;

            var approxPos = VertexPosition * TargetComponent.TransformationInWorld;
            double p = Caliburn.Micro.IoC.Get<IApplication>().ActiveWindow.GetProjectedPointPixelSize(approxPos);
            var sRadius = 20;
            double scale = sRadius * p;

            // 20 and 10 are the sphere's theta and phi division counts.
            mb.AddSphere((Point3D)VertexPosition, scale, 20, 10);

            Color = color;

            Model.Geometry = mb.ToMesh();
        }
    }
}
