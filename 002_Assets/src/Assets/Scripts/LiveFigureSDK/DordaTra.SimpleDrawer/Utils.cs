/*
 * Converts a Vector3 to an x, y, z float array and back; ToVector3 needs at least three values and
 * ignores any beyond.
 */
using UnityEngine;

namespace DordaTra.Utils
{
    public static class Utils
    {
        public static float[] ToArray(this Vector3 v)
        {
            return new float[] { v.x, v.y, v.z };
        }

        public static Vector3 ToVector3(this float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }
    }
}
