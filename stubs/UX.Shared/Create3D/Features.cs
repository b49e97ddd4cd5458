// Stand-in for the host API (VisualComponents.Create3D): the feature tree of a node (frame, block, sphere,
// geometry, switch and transform features) and the triangle sets a geometry feature's container creates. Features
// keep their host-built properties (Length/Width/Height/Radius/Material/Choice) as plain values; nothing is
// tessellated or drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public enum GeometrySetType
    {
        TriangleSet,
    }

    public interface IFeature : IPropertyContainer, INamed
    {
        new string Name { get; set; }
        IList<IFeature> Children { get; }
        int ChildCount { get; }
        Matrix TransformationInReference { get; set; }
        event EventHandler TransformationChanged;
        T CreateFeature<T>() where T : class, IFeature;
        T CreateFeature<T>(bool rebuild) where T : class, IFeature;
        void Delete();
    }

    public interface IFrameFeature : IFeature
    {
    }

    public interface IBlockFeature : IFeature
    {
    }

    public interface ISphereFeature : IFeature
    {
    }

    public interface ISwitchFeature : IFeature
    {
    }

    public interface ITransformFeature : IFeature
    {
        string Expression { get; set; }
    }

    public interface IGeometryFeature : IFeature
    {
        IGeometryContainer Geometry { get; }
        int CreaseAngle { get; set; }
    }

    public interface IGeometryContainer
    {
        object CreateGeometrySet(GeometrySetType type);
        void Clear();
    }

    public interface ITriangleSet
    {
        object Material { get; set; }
        void AddPoints(Vector3[] points);
        void AddTriangles(int[] indices);
        void MergePoints(double tolerance, bool keepNormals);
        void Update();
    }

    public interface IEdge
    {
        Tuple<Vector3, Vector3> Endpoints { get; }
        Tuple<Vector3, Vector3> GetArcCenterAndNormal(double tolerance);
        IEdge GetSingleArc(double curveDistance);
    }

    /// <summary>Base of features: a named property container in a node's feature tree with a local transform.</summary>
    public abstract class FeatureBase : PropertyContainer, IFeature
    {
        private readonly List<IFeature> m_Children = new List<IFeature>();
        private Matrix m_Transformation = new Matrix();

        protected FeatureBase(string name)
        {
            Name = name;
        }

        public event EventHandler TransformationChanged;

        public string Name { get; set; }
        public ISimNode Node { get; internal set; }
        public IFeature Parent { get { return ParentFeature; } }
        internal FeatureBase ParentFeature { get; set; }
        public IList<IFeature> Children { get { return m_Children.AsReadOnly(); } }
        public int ChildCount { get { return m_Children.Count; } }

        public Matrix TransformationInReference
        {
            get { return new Matrix(m_Transformation); }
            set
            {
                m_Transformation = new Matrix(value);
                EventHandler handler = TransformationChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        public T CreateFeature<T>() where T : class, IFeature
        {
            return CreateFeature<T>(true);
        }

        /// <summary>Creates a child feature of the kind T (IFrameFeature, IBlockFeature, ...). The flag asks the host to rebuild; nothing to rebuild here.</summary>
        public T CreateFeature<T>(bool rebuild) where T : class, IFeature
        {
            FeatureBase feature = NewFeature(typeof(T));
            feature.Node = Node;
            feature.ParentFeature = this;
            m_Children.Add(feature);
            return (T)(IFeature)feature;
        }

        /// <summary>Removes this feature (and its children) from the tree.</summary>
        public void Delete()
        {
            if (ParentFeature != null)
            {
                ParentFeature.m_Children.Remove(this);
                ParentFeature = null;
            }
        }

        internal static IEnumerable<IFeature> Flatten(IFeature feature)
        {
            yield return feature;
            foreach (IFeature child in feature.Children)
            {
                foreach (IFeature f in Flatten(child))
                {
                    yield return f;
                }
            }
        }

        private static FeatureBase NewFeature(Type kind)
        {
            if (kind == typeof(IFrameFeature))
            {
                return new FrameFeature();
            }
            if (kind == typeof(IBlockFeature))
            {
                return new BlockFeature();
            }
            if (kind == typeof(ISphereFeature))
            {
                return new SphereFeature();
            }
            if (kind == typeof(ISwitchFeature))
            {
                return new SwitchFeature();
            }
            if (kind == typeof(ITransformFeature))
            {
                return new TransformFeature();
            }
            if (kind == typeof(IGeometryFeature))
            {
                return new GeometryFeature();
            }
            throw new NotSupportedException("The stand-in does not create features of type " + kind.Name + ".");
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>The root of a node's feature tree.</summary>
    public class RootFeature : FeatureBase
    {
        public RootFeature(ISimNode node)
            : base("Root")
        {
            Node = node;
        }
    }

    public class FrameFeature : FeatureBase, IFrameFeature
    {
        public FrameFeature() : base("Frame") { }
    }

    public class BlockFeature : FeatureBase, IBlockFeature
    {
        public BlockFeature()
            : base("Block")
        {
            CreateProperty(typeof(string), PropertyConstraintType.Unconstrained, "Length").Value = "100";
            CreateProperty(typeof(string), PropertyConstraintType.Unconstrained, "Width").Value = "100";
            CreateProperty(typeof(string), PropertyConstraintType.Unconstrained, "Height").Value = "100";
            CreateProperty(typeof(object), PropertyConstraintType.Unconstrained, "Material");
        }
    }

    public class SphereFeature : FeatureBase, ISphereFeature
    {
        public SphereFeature()
            : base("Sphere")
        {
            CreateProperty(typeof(string), PropertyConstraintType.Unconstrained, "Radius").Value = "100";
            CreateProperty(typeof(object), PropertyConstraintType.Unconstrained, "Material");
        }
    }

    public class SwitchFeature : FeatureBase, ISwitchFeature
    {
        public SwitchFeature()
            : base("Switch")
        {
            CreateProperty(typeof(string), PropertyConstraintType.Unconstrained, "Choice").Value = "0";
        }
    }

    public class TransformFeature : FeatureBase, ITransformFeature
    {
        public TransformFeature()
            : base("Transform")
        {
            Expression = string.Empty;
        }

        public string Expression { get; set; }
    }

    public class GeometryFeature : FeatureBase, IGeometryFeature
    {
        public GeometryFeature()
            : base("Geometry")
        {
            Geometry = new GeometryContainer();
        }

        public IGeometryContainer Geometry { get; private set; }
        public int CreaseAngle { get; set; }
    }

    /// <summary>The geometry of a geometry feature. The host draws its sets; the stand-in keeps none, having no view.</summary>
    public class GeometryContainer : IGeometryContainer
    {
        public object CreateGeometrySet(GeometrySetType type)
        {
            return new TriangleSet();
        }

        public void Clear()
        {
        }
    }

    /// <summary>Points and triangle indices of a mesh.</summary>
    public class TriangleSet : ITriangleSet
    {
        private readonly List<Vector3> m_Points = new List<Vector3>();
        private readonly List<int> m_Triangles = new List<int>();

        public object Material { get; set; }

        public void AddPoints(Vector3[] points)
        {
            m_Points.AddRange(points);
        }

        public void AddTriangles(int[] indices)
        {
            m_Triangles.AddRange(indices);
        }

        /// <summary>Merges points closer than tolerance and renumbers the triangles.</summary>
        public void MergePoints(double tolerance, bool keepNormals)
        {
            List<Vector3> merged = new List<Vector3>();
            int[] map = new int[m_Points.Count];
            for (int i = 0; i < m_Points.Count; i++)
            {
                int found = merged.FindIndex(p => (p - m_Points[i]).Length <= tolerance);
                if (found < 0)
                {
                    merged.Add(m_Points[i]);
                    found = merged.Count - 1;
                }
                map[i] = found;
            }
            for (int i = 0; i < m_Triangles.Count; i++)
            {
                int t = m_Triangles[i];
                m_Triangles[i] = t >= 0 && t < map.Length ? map[t] : t;
            }
            m_Points.Clear();
            m_Points.AddRange(merged);
        }

        /// <summary>The host re-tessellates here; points and triangles are current already.</summary>
        public void Update()
        {
        }
    }
}
