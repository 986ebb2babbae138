/*
 * Holds a level number and a uint-keyed GaussianSplatRenderer map.
 */
using System.Collections.Generic;
using UnityEngine;

internal class SpatialNode {
    public int level;

    public Dictionary<uint, GaussianSplatRenderer> nodes;

    public SpatialNode() {
    }
}
