/*
 * A yellow-orange accessory whose centre height starts at half its height, which puts its bottom
 * edge at y = 0 (Up - Height / 2 = 0).
 */
using UnityEngine;

namespace DordaTra.SimpleDrawer
{
    public class Door : Accessory
    {
        protected override Color DefaultColor { get { return new Color(1, 0.8078431f, 0.2392157f, 1); } }
        protected override float MinThiness => 0.1f;

        public Door(Vector3 position, Vector3 direction, Vector3 normal, float width, float height, float thiness, Figure figure) : base(position, direction, normal, width, height,thiness, figure)
        {
            this.Up = height / 2;
        }

        /// <summary>
        /// Passes its current values back through the constructor, and Clone then overwrites Up
        /// with the source's value.
        /// </summary>
        protected override Accessory NewInstance()
        {
            return new Door(this.Position, this.Direction, this.Normal, this.Width, this.Height, this.Thiness, this.Figure);
        }
    }
}
