using UnityEngine;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// A wall line found by the AI, standing from the ground to the ceiling.
    /// </summary>
    public class WallInstance : HoverableInstance
    {
        public Vector3 Start { get; private set; }
        public Vector3 End { get; private set; }

        /// <summary>
        /// Middle of the wall, half way up.
        /// </summary>
        public Vector3 Center { get; private set; }

        public WallInstance(Vector3 start, Vector3 end, LimitZ heightInfo) : base(ECategory.Wall)
        {
            start.y = end.y = heightInfo.Ground;
            Start = start;
            End = end;
            Center = (start + end) / 2 + Vector3.up * heightInfo.Height / 2;

            var bounds = new Bounds(start, Vector3.zero);
            bounds.Encapsulate(end);
            bounds.Encapsulate(end + Vector3.up * heightInfo.Height);
            Bounds = bounds;
        }

        public override string GetName()
        {
            return Category.ToString();
        }
    }
}
