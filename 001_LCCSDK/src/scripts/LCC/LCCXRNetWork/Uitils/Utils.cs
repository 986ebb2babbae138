/*
 * Extends Unity vectors with a squared-distance calculation that never takes a square root.
 */
using UnityEngine;
internal static class Vector3Extensions
{
    internal static float SquaredDistance(this Vector3 from, Vector3 to)
    {
        float act_x = from.x - to.x;
        float act_y = from.y - to.y;
        float act_z = from.z - to.z;
        // Example: (1,2,2) against the origin gives 1+4+4 = 9.
        return act_x * act_x + act_y * act_y + act_z * act_z;
    }
}
