/*
 * Mutable record holding a slot, version, Unity bounds and two indices.
 */
using UnityEngine;

internal class SceneObjectInfo
{
    internal int Slot;
    internal uint Version;
    internal Bounds SpatialBounds;
    /// <summary>
    /// Both indices start at -1 until set.
    /// </summary>
    internal int TargetIndex = -1;
    internal int SourceIndex = -1;
}
