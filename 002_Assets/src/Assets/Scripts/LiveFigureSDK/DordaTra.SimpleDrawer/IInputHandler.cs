using UnityEngine;

namespace DordaTra.SimpleDrawer
{
    /// <summary>
    /// A figure element the mouse can hover, select and drag.
    /// </summary>
    public interface IInputHandler
    {
        int Id { get; }
        Vector3 Position { get; }

        bool IntersectRay(Ray ray);
        void OnMouseButtonDown(Inputs inputs);
        void OnMouseButtonHolding(Inputs inputs);
        void OnMouseButtonDraging(Inputs inputs);
        void OnSelected(Inputs inputs);
        void OnUnSelected(Inputs inputs);
        DragingStateData GetDragStateData();
        void ApplyDragStateData(DragingStateData data);
    }
}
