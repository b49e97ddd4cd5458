// Stand-in for the host API (VisualComponents.Create3D): components, nodes and behaviours.
// SimComponent (a component with a property store, a node tree and behaviours), SimNode (a node with a local
// transform, parent/children, a feature tree) and Behavior (base of behaviours, also for the robot-side
// controller/executor classes). Plain in-memory classes; transforms are real Matrix math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface INamed
    {
        string Name { get; }
    }

    public interface IWrapper
    {
        object Pointer { get; }
    }

    public enum BehaviorType
    {
        /// <summary>Stand-in value for behaviours of a kind the plug-in never asks about (controllers, executors...).</summary>
        Other,
        PythonScript,
        SerialKinematic,
        SerialKinematicsWithExternalAxis,
        StackerCrane,
        StackerCraneOneAxis,
        StackerCraneWithRotatingMast,
    }

    public interface IBehavior : IPropertyContainer
    {
        string Name { get; set; }
        BehaviorType Type { get; }
    }

    public interface IPythonScript : IBehavior
    {
        string Script { get; set; }
    }

    /// <summary>Base of behaviours: a property container with a name, placed on a node of a component.</summary>
    public class Behavior : PropertyContainer, IBehavior, INamed
    {
        private readonly BehaviorType m_Type;

        public Behavior(string name, BehaviorType type = BehaviorType.Other)
        {
            Name = name;
            m_Type = type;
        }

        public string Name { get; set; }
        public ISimNode Node { get; set; }
        public ISimComponent Component { get { return Node == null ? null : Node.Component; } }
        public virtual BehaviorType Type { get { return m_Type; } }
    }

    public class PythonScript : Behavior, IPythonScript
    {
        public PythonScript(string name)
            : base(name, BehaviorType.PythonScript)
        {
            Script = string.Empty;
        }

        public string Script { get; set; }
    }

    public class BehaviorAddedEventArgs : EventArgs
    {
        public BehaviorAddedEventArgs(IBehavior behavior)
        {
            Behavior = behavior;
        }

        public IBehavior Behavior { get; private set; }
    }

    public class BehaviorRemovingEventArgs : EventArgs
    {
        public BehaviorRemovingEventArgs(IBehavior behavior)
        {
            Behavior = behavior;
        }

        public IBehavior Behavior { get; private set; }
    }

    /// <summary>Axis-aligned box of a node, in the node's coordinates.</summary>
    public class BoundBox
    {
        public BoundBox(Vector3 center, Vector3 halfDiagonal)
        {
            Center = center;
            HalfDiagonal = halfDiagonal;
        }

        public Vector3 Center { get; private set; }
        public Vector3 HalfDiagonal { get; private set; }
    }

    public interface ISimNode : INamed
    {
        new string Name { get; set; }
        ISimNode Parent { get; }
        ISimComponent Component { get; }
        IEnumerable<ISimNode> Children { get; }
        IFeature RootFeature { get; }
        IEnumerable<IFeature> Features { get; }
        Matrix TransformationInReference { get; set; }
        Matrix TransformationInWorld { get; set; }
        BoundBox BoundBox { get; }
        bool IsValid { get; }
        event EventHandler TransformationChanged;
        void AttachTo(ISimNode parent);
        IBehavior CreateBehaviorByType(BehaviorType type);
    }

    /// <summary>A node: local transform relative to its parent, children, a feature tree. Belongs to one component.</summary>
    public class SimNode : ISimNode
    {
        private readonly List<SimNode> m_Children = new List<SimNode>();
        private Matrix m_Local = new Matrix();

        public SimNode(string name, ISimComponent component)
        {
            Name = name;
            Component = component;
            RootFeature = new RootFeature(this);
            IsValid = true;
            BoundBox = new BoundBox(new Vector3(), new Vector3());
        }

        public event EventHandler TransformationChanged;

        public string Name { get; set; }
        public ISimComponent Component { get; private set; }
        public ISimNode Parent { get { return ParentNode; } }
        internal SimNode ParentNode { get; private set; }
        public IEnumerable<ISimNode> Children { get { return m_Children.ToList(); } }
        public IFeature RootFeature { get; private set; }
        public bool IsValid { get; internal set; }

        /// <summary>Box of the node's geometry in node coordinates (empty until the host program sets it).</summary>
        public BoundBox BoundBox { get; set; }

        /// <summary>Every feature of the node's feature tree, depth first.</summary>
        public IEnumerable<IFeature> Features
        {
            get { return FeatureBase.Flatten(RootFeature).Skip(1).ToList(); }
        }

        public Matrix TransformationInReference
        {
            get { return new Matrix(m_Local); }
            set
            {
                m_Local = new Matrix(value);
                RaiseTransformationChanged();
            }
        }

        public Matrix TransformationInWorld
        {
            get { return ParentNode == null ? new Matrix(m_Local) : ParentNode.TransformationInWorld * m_Local; }
            set
            {
                TransformationInReference = ParentNode == null ? value : ParentNode.TransformationInWorld.Inverse() * value;
            }
        }

        /// <summary>Moves this node under parent, keeping its transformation relative to the parent (it moves with the new parent).</summary>
        public void AttachTo(ISimNode parent)
        {
            SimNode newParent = parent as SimNode;
            if (newParent == ParentNode)
            {
                return;
            }
            if (ParentNode != null)
            {
                ParentNode.m_Children.Remove(this);
            }
            ParentNode = newParent;
            if (newParent != null)
            {
                newParent.m_Children.Add(this);
            }
            SimComponent comp = Component as SimComponent;
            if (comp != null && comp.RootNode == this)
            {
                comp.OnParentChanged();
            }
            RaiseTransformationChanged();
        }

        public IBehavior CreateBehaviorByType(BehaviorType type)
        {
            if (type != BehaviorType.PythonScript)
            {
                throw new NotSupportedException("The stand-in creates only Python script behaviours by type.");
            }
            PythonScript script = new PythonScript("PythonScript");
            SimComponent comp = Component as SimComponent;
            if (comp != null)
            {
                comp.AddBehavior(script, this);
            }
            else
            {
                script.Node = this;
            }
            return script;
        }

        internal IEnumerable<SimNode> Subtree()
        {
            yield return this;
            foreach (SimNode child in m_Children.ToList())
            {
                foreach (SimNode n in child.Subtree())
                {
                    yield return n;
                }
            }
        }

        private void RaiseTransformationChanged()
        {
            foreach (SimNode n in Subtree().ToList())
            {
                EventHandler handler = n.TransformationChanged;
                if (handler != null)
                {
                    handler(n, EventArgs.Empty);
                }
                SimComponent comp = n.Component as SimComponent;
                if (comp != null && comp.RootNode == n)
                {
                    comp.OnTransformationChanged();
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public interface ISimComponent : IPropertyContainer, INamed
    {
        new string Name { get; set; }
        ISimNode RootNode { get; }
        IEnumerable<IBehavior> Behaviors { get; }
        IEnumerable<IFeature> Features { get; }
        Matrix TransformationInWorld { get; set; }
        Matrix TransformationInReference { get; set; }
        bool IsLocked { get; set; }
        bool IsValid { get; }
        string SharingId { get; }
        event EventHandler ParentChanged;
        event EventHandler TransformationChanged;
        event EventHandler<BehaviorAddedEventArgs> BehaviorAdded;
        event EventHandler<BehaviorRemovingEventArgs> BehaviorRemoving;
        IProperty CreateProperty(Type type, PropertyConstraintType constraints, string name);
        ISimNode FindNode(string name);
        IFeature FindFeature(string name);
        IBehavior FindBehavior(string name);
        IRobot GetRobot();
        bool IsOfType(string typeName);
        void Rebuild();
        void Update();
    }

    /// <summary>
    /// A component: property store (with the built-in Name, Category, Visible, Locked properties), a root node
    /// (node tree with transforms), behaviours and features. A robot component carries the robot-side behaviours
    /// (controller, executor) added with AddBehavior and its IRobot set in Robot.
    /// </summary>
    public class SimComponent : PropertyContainer, ISimComponent
    {
        private readonly List<IBehavior> m_Behaviors = new List<IBehavior>();
        private readonly IProperty m_Name;
        private readonly IProperty m_Locked;

        public SimComponent(string name)
        {
            m_Name = CreateProperty(typeof(string), PropertyConstraintType.ReadWrite, "Name");
            m_Name.Value = name;
            CreateProperty(typeof(string), PropertyConstraintType.ReadWrite, "Category");
            CreateProperty(typeof(bool), PropertyConstraintType.ReadWrite, "Visible").Value = true;
            m_Locked = CreateProperty(typeof(bool), PropertyConstraintType.ReadWrite, "Locked");
            RootNode = new SimNode(name, this);
            IsValid = true;
            SharingId = Guid.NewGuid().ToString();
        }

        public event EventHandler ParentChanged;
        public event EventHandler TransformationChanged;
        public event EventHandler<BehaviorAddedEventArgs> BehaviorAdded;
        public event EventHandler<BehaviorRemovingEventArgs> BehaviorRemoving;

        public string Name
        {
            get { return (string)m_Name.Value; }
            set { m_Name.Value = value; }
        }

        public ISimNode RootNode { get; private set; }
        public IEnumerable<IBehavior> Behaviors { get { return m_Behaviors.ToList(); } }
        public bool IsValid { get; internal set; }
        public string SharingId { get; private set; }

        /// <summary>The robot of a robot component (null for other components); GetRobot() answers it.</summary>
        public IRobot Robot { get; set; }

        /// <summary>Features of every node of this component, depth first.</summary>
        public IEnumerable<IFeature> Features
        {
            get { return OwnNodes().SelectMany(n => n.Features).ToList(); }
        }

        public bool IsLocked
        {
            get { return (bool)m_Locked.Value; }
            set { m_Locked.Value = value; }
        }

        public Matrix TransformationInWorld
        {
            get { return RootNode.TransformationInWorld; }
            set { RootNode.TransformationInWorld = value; }
        }

        public Matrix TransformationInReference
        {
            get { return RootNode.TransformationInReference; }
            set { RootNode.TransformationInReference = value; }
        }

        /// <summary>Adds a behaviour on the root node (or the given node of this component) and raises BehaviorAdded.</summary>
        public void AddBehavior(IBehavior behavior, ISimNode node = null)
        {
            Behavior b = behavior as Behavior;
            if (b != null)
            {
                b.Node = node ?? RootNode;
            }
            m_Behaviors.Add(behavior);
            EventHandler<BehaviorAddedEventArgs> handler = BehaviorAdded;
            if (handler != null)
            {
                handler(this, new BehaviorAddedEventArgs(behavior));
            }
        }

        /// <summary>Creates a node of this component under parent (the root node when null).</summary>
        public ISimNode CreateNode(string name, ISimNode parent = null)
        {
            SimNode node = new SimNode(name, this);
            node.AttachTo(parent ?? RootNode);
            return node;
        }

        public ISimNode FindNode(string name)
        {
            return OwnNodes().FirstOrDefault(n => n.Name == name);
        }

        public IFeature FindFeature(string name)
        {
            return Features.FirstOrDefault(f => f.Name == name);
        }

        public IBehavior FindBehavior(string name)
        {
            return m_Behaviors.FirstOrDefault(b => b.Name == name);
        }

        public IRobot GetRobot()
        {
            return Robot;
        }

        /// <summary>True when the component's name or its Category property equals typeName.</summary>
        public bool IsOfType(string typeName)
        {
            IProperty category = GetProperty("Category");
            return string.Equals(Name, typeName) || (category != null && string.Equals(category.Value as string, typeName));
        }

        /// <summary>The host re-evaluates features here; the stand-in has no geometry to rebuild.</summary>
        public void Rebuild()
        {
        }

        /// <summary>The host refreshes the component here; the stand-in keeps everything current already.</summary>
        public void Update()
        {
        }

        // nodes of this component: the root node's subtree, not entering other components' nodes
        internal IEnumerable<SimNode> OwnNodes()
        {
            return ((SimNode)RootNode).Subtree().Where(n => n.Component == this);
        }

        internal void OnParentChanged()
        {
            EventHandler handler = ParentChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        internal void OnTransformationChanged()
        {
            EventHandler handler = TransformationChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
