/*
 * A top view built on ClipableView; zooming it also has the editor update the top orthographic
 * camera.
 */
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using System.Runtime.CompilerServices;
using Unity.VisualScripting;

namespace DordaTra
{
    public class TopView : ClipableView
    {
    }
}
