/*
 * Holds a node record that pairs a uint id and an int index with a float weight and a
 * SplatRenderer link; both constructors leave the link null.
 */
using UnityEngine;








internal class WeightedNode {
    internal uint Id;
    internal int Index;
    internal SplatRenderer Link;
    internal float Weight;
    internal WeightedNode(uint id, int index, float weight) {
        Id = id;
        Index = index;
        Link = null;
        Weight = weight;
    }
    /// <summary>
    /// Without a weight argument, the weight starts at 0.
    /// </summary>
    internal WeightedNode(uint id, int index) {
        Id = id;
        Index = index;
        Link = null;
        Weight = 0f;
    }
}
