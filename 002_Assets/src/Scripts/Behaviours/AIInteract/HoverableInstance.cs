using System.Collections.Generic;
using UnityEngine;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// An object found by the AI in the scan (level, wall, door, window, furniture); every instance is listed in All.
    /// </summary>
    public abstract class HoverableInstance
    {
        public enum ECategory
        {
            Level,
            Wall,
            Door,
            Window,
            Table,
            Chair,
            Others
        }

        public static List<HoverableInstance> All = new List<HoverableInstance>();

        public ECategory Category { get; private set; }
        public Bounds Bounds { get; protected set; }

        protected HoverableInstance(ECategory category)
        {
            Category = category;
            All.Add(this);
        }

        public abstract string GetName();

        public virtual bool CanHover()
        {
            return true;
        }

        public virtual Vector3 GetHoverNormal(Vector3 hitPos)
        {
            return Vector3.up;
        }
    }
}
