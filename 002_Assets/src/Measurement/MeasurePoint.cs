/*
 * A camera-facing measurement marker whose Bounds exposes its 2D collider for mouse-ray hover
 * tests.
 */
using UnityEngine;
using DordaTra;

public class MeasurePoint : MonoBehaviour
{
    [SerializeField]
    private BoxCollider2D Colider;

    public Bounds Bounds { get { return Colider.bounds; } }

    private void Update()
    {
        transform.LookAt(CameraManager.MainCameraPosition);
    }
}
