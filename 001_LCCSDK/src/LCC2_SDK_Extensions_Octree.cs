/*
 * Groups three values per block: a point count, a 64-bit offset and a size.
 */
using UnityEngine;
internal class PointBlock {
    public int pointsCount;
    public long offset;
    public int size;
}
