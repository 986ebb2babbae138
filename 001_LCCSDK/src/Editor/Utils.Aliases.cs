using UnityEngine;

namespace RensaVia
{
    // The names the PC traversal calls its frustum test by, joined to the member that does that work.
    public partial class Utils
    {
        internal static bool PlanesOverlapBounds(Plane3[] planes, Bounds bounds) => BoundsInsidePlanes(planes, bounds);
        internal static bool PlanesIntersectBounds(Plane3[] planes, Bounds bounds) => BoundsInsidePlanes(planes, bounds);
    }
}
