/*
 * A front view built on ClipableView, with two line-index fields that start at -1; its fullscreen
 * hook only defers to the base.
 */
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using DordaTra.SimpleDrawer;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

namespace DordaTra
{
    public class FrontView : ClipableView
    {
        private int m_groundLine = -1;
        private int m_ceilingLine = -1;
        protected override void FullScreenChanged()
        {
            base.FullScreenChanged();

        }
    }
}
