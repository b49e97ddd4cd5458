// Stand-in for the host API (VisualComponents.Create3D): collision detectors (layout items of the world) and
// their records. CollisionDetector tests the nodes of list A against those of list B with the nodes' bound boxes
// (SimNode.BoundBox, placed in the world); nodes without a box take no part. No mesh-level tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    /// <summary>
    /// Detector lists are resolved to nodes: Body entries add a node and, by scope, its
    /// descendants, then Exclusion entries remove theirs, and duplicates are dropped. Each node's
    /// local box becomes a world axis-aligned box built from its eight transformed corners. Pairs
    /// are reported when their nearest box points lie within the limit, and a node is never paired
    /// with itself. Nodes keep a zero-size box by default and are then skipped, so this stub
    /// reports nothing until boxes are set, and it compares boxes only, never node geometry.
    /// </summary>
    public enum NodeEntryScope
    {
        /// <summary>The node alone.</summary>
        None,
        /// <summary>The node and the nodes of its own component below it.</summary>
        Self,
        /// <summary>The node and every node below it.</summary>
        Subtree,
    }

    public enum NodeEntryType
    {
        Body,
        Exclusion,
    }

    public class NodeListEntry
    {
        public NodeListEntry(ISimNode node, NodeEntryScope scope, NodeEntryType type)
        {
            Node = node;
            Scope = scope;
            Type = type;
        }

        public ISimNode Node { get; private set; }
        public NodeEntryScope Scope { get; private set; }
        public NodeEntryType Type { get; private set; }
    }

    public interface ICollisionRecord
    {
        ISimNode NodeA { get; }
        ISimNode NodeB { get; }
        Vector3 PointA { get; }
        Vector3 PointB { get; }
    }

    public interface ICollisionDetector
    {
        string Name { get; }
        bool IsActive { get; set; }
        double Tolerance { get; set; }
        bool MinimumDistance { get; set; }
        IEnumerable<NodeListEntry> NodeListA { get; }
        IEnumerable<NodeListEntry> NodeListB { get; }
        void SetNodeListA(List<NodeListEntry> entries);
        void SetNodeListB(List<NodeListEntry> entries);
        IList<ICollisionRecord> TestOneCollision();
        IList<ICollisionRecord> TestMinimumDistance(double distance);
    }

    public class CollisionRecord : ICollisionRecord
    {
        public CollisionRecord(ISimNode nodeA, ISimNode nodeB, Vector3 pointA, Vector3 pointB)
        {
            NodeA = nodeA;
            NodeB = nodeB;
            PointA = pointA;
            PointB = pointB;
        }

        public ISimNode NodeA { get; private set; }
        public ISimNode NodeB { get; private set; }
        public Vector3 PointA { get; private set; }
        public Vector3 PointB { get; private set; }
    }

    public class CollisionDetector : ICollisionDetector
    {
        private List<NodeListEntry> m_ListA = new List<NodeListEntry>();
        private List<NodeListEntry> m_ListB = new List<NodeListEntry>();

        public CollisionDetector(string name)
        {
            Name = name;
            IsActive = true;
        }

        public string Name { get; private set; }
        public bool IsActive { get; set; }
        public double Tolerance { get; set; }
        public bool MinimumDistance { get; set; }
        public IEnumerable<NodeListEntry> NodeListA { get { return m_ListA.ToList(); } }
        public IEnumerable<NodeListEntry> NodeListB { get { return m_ListB.ToList(); } }

        public void SetNodeListA(List<NodeListEntry> entries)
        {
            m_ListA = entries.ToList();
        }

        public void SetNodeListB(List<NodeListEntry> entries)
        {
            m_ListB = entries.ToList();
        }

        /// <summary>The first pair (A, B) whose boxes touch (closer than Tolerance when MinimumDistance is on).</summary>
        public IList<ICollisionRecord> TestOneCollision()
        {
            double limit = MinimumDistance ? Tolerance : 0.0;
            return Pairs(limit).Take(1).ToList();
        }

        /// <summary>Every pair (A, B) whose boxes are closer than distance.</summary>
        public IList<ICollisionRecord> TestMinimumDistance(double distance)
        {
            return Pairs(distance).ToList();
        }

        private IEnumerable<ICollisionRecord> Pairs(double limit)
        {
            List<ISimNode> a = Resolve(m_ListA);
            List<ISimNode> b = Resolve(m_ListB);
            foreach (ISimNode na in a)
            {
                Vector3 minA, maxA;
                if (!WorldBox(na, out minA, out maxA))
                {
                    continue;
                }
                foreach (ISimNode nb in b)
                {
                    if (nb == na)
                    {
                        continue;
                    }
                    Vector3 minB, maxB;
                    if (!WorldBox(nb, out minB, out maxB))
                    {
                        continue;
                    }
                    Vector3 centerB = (minB + maxB) / 2;
                    Vector3 pa = Clamp(centerB, minA, maxA);
                    Vector3 pb = Clamp(pa, minB, maxB);
                    pa = Clamp(pb, minA, maxA);
                    if ((pa - pb).Length <= limit)
                    {
                        yield return new CollisionRecord(na, nb, pa, pb);
                    }
                }
            }
        }

        private static List<ISimNode> Resolve(List<NodeListEntry> entries)
        {
            List<ISimNode> nodes = new List<ISimNode>();
            foreach (NodeListEntry e in entries.Where(x => x.Type == NodeEntryType.Body))
            {
                nodes.AddRange(Expand(e));
            }
            foreach (NodeListEntry e in entries.Where(x => x.Type == NodeEntryType.Exclusion))
            {
                foreach (ISimNode n in Expand(e))
                {
                    nodes.Remove(n);
                }
            }
            return nodes.Distinct().ToList();
        }

        private static IEnumerable<ISimNode> Expand(NodeListEntry e)
        {
            if (e.Node == null)
            {
                yield break;
            }
            yield return e.Node;
            if (e.Scope == NodeEntryScope.None)
            {
                yield break;
            }
            foreach (ISimNode child in e.Node.Children)
            {
                if (e.Scope == NodeEntryScope.Self && child.Component != e.Node.Component)
                {
                    continue;
                }
                foreach (ISimNode n in Expand(new NodeListEntry(child, e.Scope, e.Type)))
                {
                    yield return n;
                }
            }
        }

        private static bool WorldBox(ISimNode node, out Vector3 min, out Vector3 max)
        {
            min = new Vector3();
            max = new Vector3();
            BoundBox box = node.BoundBox;
            if (box == null || box.HalfDiagonal.LengthSquared == 0.0)
            {
                return false;
            }
            Matrix m = node.TransformationInWorld;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                Vector3 h = box.HalfDiagonal;
                Vector3 corner = box.Center + new Vector3((i & 1) == 0 ? -h.X : h.X, (i & 2) == 0 ? -h.Y : h.Y, (i & 4) == 0 ? -h.Z : h.Z);
                Vector3 w = m * corner;
                if (first)
                {
                    min = w; max = w; first = false;
                }
                else
                {
                    min = new Vector3(Math.Min(min.X, w.X), Math.Min(min.Y, w.Y), Math.Min(min.Z, w.Z));
                    max = new Vector3(Math.Max(max.X, w.X), Math.Max(max.Y, w.Y), Math.Max(max.Z, w.Z));
                }
            }
            return true;
        }

        private static Vector3 Clamp(Vector3 p, Vector3 min, Vector3 max)
        {
            return new Vector3(Math.Max(min.X, Math.Min(max.X, p.X)), Math.Max(min.Y, Math.Min(max.Y, p.Y)), Math.Max(min.Z, Math.Min(max.Z, p.Z)));
        }
    }
}
