using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using Matrix = VisualComponents.Create3D.Matrix;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Lookups of features in a component's node tree.
    /// </summary>
    public static class Components
    {
        /// <summary>
        /// Finds the first feature named <paramref name="featureName"/> in the component's nodes (the root node
        /// first, then its children, depth first) and the node that holds it. Both are null when there is none.
        /// </summary>
        public static void FindFeatureAndNode(ISimComponent comp, string featureName, out ISimNode node, out IFeature feature)
        {
            node = null;
            feature = null;
            if (comp == null || comp.RootNode == null)
            {
                return;
            }
            FindInNode(comp.RootNode, featureName, out node, out feature);
        }

        /// <summary>
        /// The feature's pose relative to the component's root node: the node's pose in the root, times the
        /// feature's pose in its node. Identity when the component has no such feature.
        /// </summary>
        public static Matrix CalculateFeatureRefComp(ISimComponent comp, string featureName)
        {
            ISimNode node;
            IFeature feature;
            FindFeatureAndNode(comp, featureName, out node, out feature);
            if (feature == null)
            {
                return Matrix.Identity;
            }

            return comp.RootNode.TransformationInWorld.Inverse() * node.TransformationInWorld * feature.TransformationInReference;
        }

        private static bool FindInNode(ISimNode current, string featureName, out ISimNode node, out IFeature feature)
        {
            foreach (IFeature f in current.Features)
            {
                if (f.Name == featureName)
                {
                    node = current;
                    feature = f;
                    return true;
                }
            }
            foreach (ISimNode child in current.Children)
            {
                if (FindInNode(child, featureName, out node, out feature))
                {
                    return true;
                }
            }
            node = null;
            feature = null;
            return false;
        }
    }
}
