/*
 * Moves the camera from mouse input each frame unless the camera is disabled or the pointer is
 * over UI. Start records the initial pose so ResetCamera can return to it, and SetPositionRotation
 * lets other code place the camera directly.
 */
using UnityEngine;

namespace DordaTra
{
    /// <summary>
    /// Perspective main camera: right drag looks around, middle drag pans, the wheel moves forward and back.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class CameraControl : MonoBehaviour
    {
        [SerializeField] private float m_rotateSpeed = 0.2f;   // degrees per pixel
        [SerializeField] private float m_panSpeed = 0.01f;     // metres per pixel
        [SerializeField] private float m_zoomSpeed = 5f;       // metres per wheel unit

        private Camera m_camera;
        private Vector3 m_startPosition;
        private Quaternion m_startRotation;

        public Camera Camera
        {
            get
            {
                // The camera is fetched lazily, so the property works even if read before this
                // component's own start-up.
                if (m_camera == null)
                {
                    m_camera = GetComponent<Camera>();
                }
                return m_camera;
            }
        }

        private void Start()
        {
            // The pose at the first frame, not any later pose set through SetPositionRotation, is
            // the one ResetCamera restores.
            m_startPosition = transform.position;
            m_startRotation = transform.rotation;
        }

        public void SetPositionRotation(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        /// <summary>
        /// Back to the pose the camera had at start.
        /// </summary>
        public void ResetCamera()
        {
            SetPositionRotation(m_startPosition, m_startRotation);
        }

        private void Update()
        {
            if (!Camera.enabled || UIManager.IsPointOverAnyUI())
            {
                return;
            }

            Vector3 delta = Input.mousePositionDelta;
            if (Input.GetMouseButton(1))
            {
                // Yaw multiplies on the left about world up and pitch on the right about local
                // right, so the horizon stays level; 100 pixels right at 0.2 turns 20 degrees.
                transform.rotation = Quaternion.AngleAxis(delta.x * m_rotateSpeed, Vector3.up) * transform.rotation * Quaternion.AngleAxis(-delta.y * m_rotateSpeed, Vector3.right);
            }
            else if (Input.GetMouseButton(2))
            {
                // Subtracting moves the camera against the drag so the scene follows the mouse; 50
                // pixels at 0.01 pans 0.5 metres.
                transform.position -= (transform.right * delta.x + transform.up * delta.y) * m_panSpeed;
            }

            // Zoom is read whatever mouse button is held, while rotate and pan exclude each other.
            float scroll = Input.GetAxisRaw("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0)
            {
                // A scroll of 0.1 at speed 5 moves 0.5 metres along the view direction.
                transform.position += transform.forward * scroll * m_zoomSpeed;
            }
        }
    }
}
