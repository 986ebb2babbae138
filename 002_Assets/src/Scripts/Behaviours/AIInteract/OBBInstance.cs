/*
 * Builds a world-space box from one AI record: its category comes from the lower-cased class name,
 * and its axis-aligned bounds enclose all eight rotated corners.
 */
using UnityEngine;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// A door, window or piece of furniture found by the AI, as a box in the viewer's world.
    /// </summary>
    public class OBBInstance : HoverableInstance
    {
        private string m_name;

        /// <summary>
        /// Unit box (centred, size 1) to the world.
        /// </summary>
        public Matrix4x4 WorldMatrix { get; private set; }

        /// <summary>
        /// Lower-casing makes the class match case-insensitive; the displayed name keeps the
        /// original casing.
        /// </summary>
        public OBBInstance(OBBData data) : base(GetCategoryByClassName(data.ClassName.ToLower()))
        {
            m_name = data.ClassName;
            // TRS scales the unit box to Extend as full size, then the result is taken from
            // LCC-local coordinates to the world.
            WorldMatrix = Main.Local2WorldMatrix * Matrix4x4.TRS(data.Position, data.Rotation, data.Extend);

            // Starting from the centre with zero size and encapsulating every corner yields the
            // tightest axis-aligned box around the rotated one.
            var bounds = new Bounds(WorldMatrix.MultiplyPoint(Vector3.zero), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick minus or plus half on each axis; i = 5 gives (0.5,
                // -0.5, 0.5).
                var corner = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
                bounds.Encapsulate(WorldMatrix.MultiplyPoint(corner));
            }
            Bounds = bounds;
        }

        public override string GetName()
        {
            return m_name;
        }

        /// <summary>
        /// Expects lower-case input; "table" and "desk" both map to Table, and any other name to
        /// Others.
        /// </summary>
        public static ECategory GetCategoryByClassName(string className)
        {
            switch (className)
            {
                case "wall":
                    return ECategory.Wall;
                case "door":
                    return ECategory.Door;
                case "window":
                    return ECategory.Window;
                case "table":
                case "desk":
                    return ECategory.Table;
                case "chair":
                    return ECategory.Chair;
            }
            return ECategory.Others;
        }
    }
}
