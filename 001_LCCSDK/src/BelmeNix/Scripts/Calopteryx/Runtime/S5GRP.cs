/// <summary>
/// Tests whether an axis-aligned box straddles a plane, projecting its extreme corners onto the
/// normal and checking that the plane offset lies between them.
/// </summary>
internal static class BoundsExtensions
{
    internal static bool IntersectsPlane(this UnityEngine.Bounds bounds, Plane2 plane)
    {
        float min = 0f;
        float max = 0f;

        // A positive component takes min from bounds.min and max from bounds.max; otherwise the
        // two swap.
        if (plane.Normal.x > 0f)
        {
            min = plane.Normal.x * bounds.min.x;
            max = plane.Normal.x * bounds.max.x;
        }
        else
        {
            min = plane.Normal.x * bounds.max.x;
            max = plane.Normal.x * bounds.min.x;
        }

        if (plane.Normal.y > 0f)
        {
            min += plane.Normal.y * bounds.min.y;
            max += plane.Normal.y * bounds.max.y;
        }
        else
        {
            min += plane.Normal.y * bounds.max.y;
            max += plane.Normal.y * bounds.min.y;
        }

        if (plane.Normal.z > 0f)
        {
            min += plane.Normal.z * bounds.min.z;
            max += plane.Normal.z * bounds.max.z;
        }
        else
        {
            min += plane.Normal.z * bounds.max.z;
            max += plane.Normal.z * bounds.min.z;
        }

        // Inclusive: a unit box, normal (1,0,0) and Distance -0.5 give min 0 and max 1, and 0.5
        // lies between them.
        return min <= -plane.Distance && max >= -plane.Distance;
    }
}
