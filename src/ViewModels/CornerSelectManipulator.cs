/*
 * Shows a clickable marker on each corner vertex of a selected component and lets the user drag
 * one vertex with the shared translate tool. The manipulator follows the component's world
 * transform with its scale removed. It rebuilds its CornerSelectPart children from the component's
 * Z_Min, Z_Max and Corner1 to Corner10 properties whenever the target, the visibility, the camera
 * or a transform changes. Clicking a part calls startMove, which places a nonvisual manipulation
 * target on that vertex. Each move of that target is converted back to component coordinates and
 * written into the matching properties, after which the markers are rebuilt.
 */
using Caliburn.Micro;
using HelixToolkit.Wpf;
using NordaVio.Applications.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using VisualComponents.UX.Viewport;
using CreationPolicy = System.ComponentModel.Composition.CreationPolicy;

namespace NordaVio.Applications.ViewModels
{
    /// <summary>
    /// The shared creation policy makes the container hand out a single instance for both exported
    /// contracts, so the target, the visibility and the moved vertex index are common to every user
    /// of that container.
    /// </summary>
    [Export(typeof(IManipulator))]
    [Export(typeof(CornerSelectManipulator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CornerSelectManipulator : ManipulatorBase
    {
        /// <summary>
        /// Component whose corners are shown; assign it through TargetComponent so the
        /// transform-change subscriptions stay paired.
        /// </summary>
        private ISimComponent _targetComponent;
        private List<CornerSelectPart> _parts;
        private IEventAggregator _eventAggregator;
        private ITranslationRotationService _translationRotationService;
        private ISelectionManager _selectionManager;
        private IApplication _app;
        /// <summary>
        /// Backing field for IsVisible; UpdateAllChildren builds parts only while it is true.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Translation service fetched in startMove; its nonvisual target is what the user drags.
        /// </summary>
        private ITranslationRotationService _service;
        /// <summary>
        /// Index, in the flattened vertex list (two entries per enabled corner), of the vertex
        /// being moved; its part is left out on rebuild. It starts at 0, so vertex 0 has no part
        /// until another vertex is picked.
        /// </summary>
        private int _index;

        public ISimComponent TargetComponent
        {
            get
            {
                return _targetComponent;
            }
            set
            {
                // Detaching from the old target before attaching to the new one means reassigning
                // the same component leaves one subscription rather than two.
                if (_targetComponent != null)
                {
                    _targetComponent.TransformationChanged
                        -= _target_TransformationChanged;
                    foreach (IFeature feat in _targetComponent.RootNode.Features)
                    {
                        feat.TransformationChanged
                            -= _target_TransformationChanged;
                    }
                }
                // Feature transforms are watched as well, so moving a feature of the root node
                // also refreshes the markers.
                if (value != null)
                {
                    _targetComponent = value;
                    _targetComponent.TransformationChanged
                        += _target_TransformationChanged;

                    foreach (IFeature feat in _targetComponent.RootNode.Features)
                    {
                        feat.TransformationChanged
                            += _target_TransformationChanged;
                    }
                }
                else
                {
                    _targetComponent = null;
                }
            }
        }


        [ImportingConstructor]
        public CornerSelectManipulator([Import] ISelectionManager SelectionManager,
            [Import] ITranslationRotationService TransRotate,
            [Import] IEventAggregator EventAggre)
        {

            _app = IoC.Get<IApplication>();

            _selectionManager = SelectionManager;
            _translationRotationService = TransRotate;
            _eventAggregator = EventAggre;

            // Any selection change hides the markers and drops the target, so they reappear only
            // once TargetComponent and IsVisible are set again.
            _selectionManager.SelectionChanged += _selectionManager_SelectionChanged;

            _parts = new List<CornerSelectPart>();
            // Identity transform until UpdateAll has a target to follow.
            Transform = new ScaleTransform3D(1.0, 1.0, 1.0);
        }

        private void _selectionManager_SelectionChanged(object sender, EventArgs e)
        {
            // Hiding must come before clearing the target, because enableCamera detaches the
            // camera handler only while TargetComponent is non-null.
            IsVisible = false;
            TargetComponent = null;
        }
        public override void OnCreate()
        {
            UpdateAll();
        }
        private void UpdateAllChildren()
        {
            // The previous parts are kept only so their count can be compared after the rebuild.
            CornerSelectPart[] oldParts = _parts.ToArray();
            Children.Clear();
            _parts.Clear();
            IConsoleViewModel print = IoC.Get<IConsoleViewModel>();
            if (TargetComponent != null)
            {
                if (_isVisible)
                {
                    if (TargetComponent is ISimComponent c)
                    {
                        CultureInfo ci = CultureInfo.InvariantCulture;
                        // Both heights are unboxed straight to double, so these properties must
                        // hold double values.
                        double zMin = (double)TargetComponent.GetProperty("Z_Min")?.Value;
                        double zMax = (double)TargetComponent.GetProperty("Z_Max")?.Value;
                        List<Vector3> corners = new List<Vector3>();
                        // Up to ten corners are read. Each enabled corner yields two vertices: the
                        // bottom at Z_Min with an even index and the top at Z_Max with an odd
                        // index. Example: with corners 1 and 3 enabled, the list is C1 bottom 0,
                        // C1 top 1, C3 bottom 2, C3 top 3.
                        for (int i = 0; i < 10; i++)
                        {
                            IProperty enabled = TargetComponent.GetProperty(string.Format("Corner{0}_Enabled", (i + 1).ToString(ci)));
                            if (enabled != null && (bool)enabled.Value)
                            {
                                double x = (double)TargetComponent.GetProperty(string.Format("Corner{0}_X", (i + 1).ToString(ci)))?.Value;
                                double y = (double)TargetComponent.GetProperty(string.Format("Corner{0}_Y", (i + 1).ToString(ci)))?.Value;
                                corners.Add(new Vector3(x, y, zMin));
                                corners.Add(new Vector3(x, y, zMax));
                            }
                        }
                        ISimNode root = c.RootNode;
                        int idx = -1;
                        foreach (Vector3 corner in corners)
                        {
                            idx++;
                            // The vertex at _index gets no sphere. The other parts keep their
                            // index in the full list, so the VertexIndex passed to startMove still
                            // matches the vertex list that startMove builds.
                            if (idx != _index)
                            {
                                CornerSelectPart du = new CornerSelectPart();
                                du.VertexIndex = idx;
                                du.VertexPosition = corner;
                                du.TargetComponent = TargetComponent;
                                du.Visibility = Visibility.Visible;
                                Children.Add(du);
                                _parts.Add(du);
                                du.Update();
                            }
                        }
                    }
                    // Removing and re-adding moves this manipulator to the end of the viewport's
                    // child list.
                    ParentViewPort.Children.Remove(this);
                    ParentViewPort.Children.Add(this);

                    // A changed part count, such as on the first build or when a corner is enabled
                    // or disabled, restarts the move on an index clamped to the last part.
                    // startMove calls UpdateAll again, and that nested rebuild compares against
                    // this build's count.
                    if (oldParts.Length != _parts.Count && _parts.Count > 0)
                    {
                        startMove(Math.Min(_index, _parts.Count - 1));
                    }
                }
            }

        }

        public override bool OnShow()
        {
            return true;
        }
        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;

                UpdateAll();
                enableCamera(_isVisible);
            }
        }
        /// <summary>
        /// When hiding, any exception from detaching the camera handler is swallowed by the empty
        /// catch.
        /// </summary>
        private void enableCamera(bool _isVisible)
        {
            if (_isVisible && TargetComponent != null)
            {
                ParentViewPort.Camera.Changed += Camera_Changed;
            }
            else
            {
                try
                {
                    if (TargetComponent != null)
                    {
                        ParentViewPort.Camera.Changed -= Camera_Changed;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A camera change alters each sphere's projected pixel size, so the parts are rebuilt.
        /// Once the manipulator is hidden, the handler removes itself from the camera that raised
        /// the event.
        /// </summary>
        private void Camera_Changed(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                UpdateAll();
            }
            else
            {
                ((System.Windows.Media.Media3D.Camera)sender).Changed -= Camera_Changed;
            }
        }

        private void _target_TransformationChanged(object sender, EventArgs e)
        {
            if (TargetComponent != null)
            {
                UpdateAll();
            }
        }
        public void UpdateAll()
        {
            UpdateAll(true);
        }
        /// <summary>
        /// The manipulator's own transform is recomputed from the target before the children are
        /// rebuilt, so parts given in component coordinates land on the component in world space.
        /// </summary>
        private void UpdateAll(bool updateChildren)
        {
            if (TargetComponent != null)
            {
                Matrix mat = default(Matrix);
                mat = TargetComponent.TransformationInWorld;
                // Stripping scale keeps the child geometry from being stretched by the component's
                // transform.
                MakeUniform(ref mat);

                MatrixTransform3D trans = new MatrixTransform3D(Matrix.ToMedia3D(mat));
                // Freezing makes the transform read-only, so WPF needs no change tracking for it.
                trans.Freeze();
                Transform = trans;
            }
            if (updateChildren)
            {
                UpdateAllChildren();
            }
        }
        /// <summary>
        /// Normalizes the N, O and A axis vectors and resets their w components to 0 and Pw to 1,
        /// keeping the rotation and the position P. Example: an N axis of (2,0,0) becomes (1,0,0).
        /// </summary>
        private void MakeUniform(ref Matrix mat)
        {
            Vector3 n = mat.GetN();
            Vector3 o = mat.GetO();
            Vector3 a = mat.GetA();
            n.Normalize();
            o.Normalize();
            a.Normalize();
            mat.SetN(n);
            mat.SetO(o);
            mat.SetA(a);
            mat.Ow = (mat.Aw = (mat.Nw = 0.0));
            mat.Pw = 1.0;
        }

        /// <summary>
        /// Picks the vertex at vertexIndex in the same flattened list that UpdateAllChildren
        /// builds, puts a nonvisual manipulation target on it in world space, and shows the
        /// translate tool through the event aggregator. vertexIndex must lie within that list,
        /// because corners is indexed directly.
        /// </summary>
        internal void startMove(int vertexIndex)
        {
            var ci = CultureInfo.InvariantCulture;
            double zMin = (double)TargetComponent.GetProperty("Z_Min")?.Value;
            double zMax = (double)TargetComponent.GetProperty("Z_Max")?.Value;
            List<Vector3> corners = new List<Vector3>();
            for (int i = 0; i < 10; i++)
            {
                IProperty enabled = TargetComponent.GetProperty(string.Format("Corner{0}_Enabled", (i + 1).ToString(ci)));
                if (enabled != null && (bool)enabled.Value)
                {
                    double x = (double)TargetComponent.GetProperty(string.Format("Corner{0}_X", (i + 1).ToString(ci)))?.Value;
                    double y = (double)TargetComponent.GetProperty(string.Format("Corner{0}_Y", (i + 1).ToString(ci)))?.Value;
                    corners.Add(new Vector3(x, y, zMin));
                    corners.Add(new Vector3(x, y, zMax));
                }
            }

            _service = IoC.Get<ITranslationRotationService>();
            // A new nonvisual target is created on every call, and the handler below is attached
            // to each new one.
            _service.Target = _service.CreateNonvisualManipulationTarget();
            Matrix mat = new Matrix();
            _index = vertexIndex;
            mat.SetP(corners[_index]);
            // Composing the local vertex translation with the component's world transform gives
            // the handle's world pose, aligned with the component's orientation.
            mat = TargetComponent.TransformationInWorld * mat;
            _service.Position = mat;

            _service.Target.TransformationChanged += Target_TransformationChanged;

            ToggleManipulationToolMessage msg = new ToggleManipulationToolMessage();
            msg.ShowTool = true;
            msg.ManipulationMode = ManipulationMode.Translate;

            var man = IoC.Get<IManipulateViewModel>();
            man.ActiveManipulationMode = ManipulationMode.Translate;

            IoC.Get<IEventAggregator>().Publish(msg);

            // The rebuild now leaves out the newly chosen vertex.
            UpdateAll();
        }

        /// <summary>
        /// Maps the dragged handle back into component coordinates and writes it to the properties
        /// behind _index. Even indices set Z_Min and odd ones set Z_Max, and _index / 2 picks the
        /// enabled corner whose X and Y change.
        /// </summary>
        private void Target_TransformationChanged(object sender, EventArgs e)
        {
            ISimComponent rbt = TargetComponent;
            Matrix mat = _service.Target.HandleReferenceInWorld;

            mat = TargetComponent.TransformationInWorld.Inverse() * mat;

            Vector3 pos = mat.GetP();
            var ci = CultureInfo.InvariantCulture;
            // Coordinates are truncated toward zero to whole numbers, and a property is written
            // only when its integer part differs. Example: with Z_Min at 12.0, a pos.Z of 12.7
            // writes nothing, while 13.2 writes 13.
            if (_index % 2 == 0)
            {
                int x = Convert.ToInt32(TargetComponent.GetProperty("Z_Min")?.Value);
                if (x != (int)pos.Z)
                    TargetComponent.GetProperty("Z_Min").Value = (double)(int)pos.Z;
            }
            else
            {
                int x = Convert.ToInt32(TargetComponent.GetProperty("Z_Max")?.Value);
                if (x != (int)pos.Z)
                    TargetComponent.GetProperty("Z_Max").Value = Convert.ToDouble((int)pos.Z);
            }

            // j counts only enabled corners, just as the vertex list skips disabled ones. Example:
            // with corners 1, 3 and 4 enabled, _index 5 selects j 2, which is Corner4, and being
            // odd it also sets Z_Max.
            int j = 0;
            for (int i = 0; i < 10; i++)
            {
                IProperty enabled = TargetComponent.GetProperty(string.Format("Corner{0}_Enabled", (i + 1).ToString(ci)));
                if (enabled != null && (bool)enabled.Value)
                {
                    if (j == _index / 2)
                    {
                        int x = Convert.ToInt32(TargetComponent.GetProperty(string.Format("Corner{0}_X", (i + 1).ToString(ci)))?.Value);
                        int y = Convert.ToInt32(TargetComponent.GetProperty(string.Format("Corner{0}_Y", (i + 1).ToString(ci)))?.Value);
                        if (x != (int)pos.X)
                            TargetComponent.GetProperty(string.Format("Corner{0}_X", (i + 1).ToString(ci))).Value = Convert.ToDouble((int)pos.X);
                        if (y != (int)pos.Y)
                            TargetComponent.GetProperty(string.Format("Corner{0}_Y", (i + 1).ToString(ci))).Value = Convert.ToDouble((int)pos.Y);
                        break;
                    }
                    j++;
                }
            }

            UpdateAll();
        }
    }
}
