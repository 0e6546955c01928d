using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Common.Algorithms
{
    public static class NTreeAlgorithms
    {
        /// <summary>
        /// Splits the nodes into groups that can run side by side: nodes stay with those that
        /// share the largest subtree below the nearest node that holds more than one of them (for
        /// the actions of a parallel step, one group a host). The order inside a group is kept.
        /// </summary>
        public static List<List<NTree<T>>> FindLargestGroups<T>(List<NTree<T>> nodes)
            where T : StorableItem, new()
        {
            if (nodes.Count < 2)
                return nodes.Count == 0 ? new List<List<NTree<T>>>() : new List<List<NTree<T>>> { nodes.ToList() };

            // The deepest node whose subtree holds every node: its children split them into groups.
            var common = nodes[0].Parent ?? nodes[0];
            while (!nodes.All(node => IsUnder(node, common)))
                common = common.Parent;

            return nodes
                .GroupBy(node => ChildOnPath(common, node))
                .Select(group => group.ToList())
                .ToList();
        }

        private static bool IsUnder<T>(NTree<T> node, NTree<T> ancestor) where T : StorableItem, new()
        {
            for (var current = node; current != null; current = current.Parent)
                if (current == ancestor)
                    return true;
            return false;
        }

        private static NTree<T> ChildOnPath<T>(NTree<T> ancestor, NTree<T> node) where T : StorableItem, new()
        {
            var current = node;
            while (current.Parent != null && current.Parent != ancestor)
                current = current.Parent;
            return current;
        }
    }
}
