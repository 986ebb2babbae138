/*
 * Shows a camera's render inside a UI rectangle and handles mouse input over it. Update first
 * works out whether the mouse is in the draw area, then runs HoldingUpdate, pan and zoom in that
 * order, because pan reads the hold time and delta that HoldingUpdate has just written. Holding
 * the middle button pans the camera, and the scroll wheel zooms an orthographic camera. While
 * slicing is on, a left-button drag draws a red rectangle in OnGUI. On release, the rectangle's
 * two corners go from screen to viewport to world space, and UIModelingTools.Clip receives them as
 * a box matrix. SetFullscreen moves the view between a mini-window layout and that layout's
 * parent.
 */
using UnityEngine;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using System.Runtime.CompilerServices;

namespace DordaTra
{
    /// <summary>
    /// 裁剪预览画面
    /// </summary>
    public class ClipableView : MonoBehaviour
    {
        /// <summary>
        /// Lowest zoom size in normal use; in multi-view mode the scroll clamp uses 0.1 instead.
        /// </summary>
        [SerializeField, Range(2, 20)] private float m_orthographicSizeMin = 2f;

        [SerializeField, Range(1, 50)] private float m_orthographicSizeMax = 30f;
        [SerializeField] private float m_scrollSpeed = 1000f;
        [SerializeField] private float m_panSpeed = 2f;
        /// <summary>
        /// Static, so every view shares one cached editor; the getter below searches the scene only
        /// when the cache compares equal to null, which includes a destroyed editor.
        /// </summary>
        private static UIEditingCanvas _editor;
        private UIEditingCanvas m_editor
        {
            get
            {
                if (_editor == null)
                {
                    _editor = GameObject.FindAnyObjectByType<UIEditingCanvas>();
                }
                return _editor;
            }
        }

        [SerializeField] protected RectTransform m_drawArea;
        [SerializeField] protected RectTransform m_renderArea;
        [SerializeField] protected Camera m_camera;
        [SerializeField] private bool m_clipEnabled = false;
        public bool isMouseInArea { get; private set; }
        public bool isFullScreen { get; private set; }

        // 绘制
        protected Vector2 m_startClickPosition;
        /// <summary>
        /// Screen position where the current rectangle drag began, set by OnDrawStart and used as
        /// both the drawn corner and the clip start.
        /// </summary>
        protected Vector2 m_startDrawPosition;
        /// <summary>
        /// Latest mouse position while drawing, updated each frame in Update and read by
        /// DrawRectangle during OnGUI.
        /// </summary>
        protected Vector2 m_drawingPosition;
        private bool m_drawing;

        /// <summary>
        /// Mouse position from the previous frame; zero is treated as "no previous position".
        /// </summary>
        private Vector2 m_lastMousePosition;
        /// <summary>
        /// Seconds any mouse button has been held continuously; reset to 0 on the first frame with
        /// no button down.
        /// </summary>
        private float m_mouseHoldingTime;
        private Vector2 m_mouseDeltaWhenHolding;

        /// <summary>
        /// Captured in Awake so that leaving fullscreen can restore the render area's layout.
        /// </summary>
        private Vector2 m_renderAreaDefaultSize;
        private Vector2 m_renderAreaDefaultPosition;

        /// <summary>
        /// Created lazily on the first drawn frame and destroyed by ClearDrawing, so it exists only
        /// while a rectangle is on screen.
        /// </summary>
        private Texture2D m_drawingTexture;

        public bool isVisible
        {
            get { return m_camera != null && m_camera.enabled && m_camera.gameObject.activeSelf; }
        }

        public Camera Camera
        {
            get { return m_camera; }
        }
        private void Awake()
        {
            m_drawing = false;
            isFullScreen = false;
            isMouseInArea = false;
            // Must run before any SetFullscreen(true), which zeroes these values; otherwise the
            // zeroed layout would be saved as the default.
            m_renderAreaDefaultSize = m_renderArea.sizeDelta;
            m_renderAreaDefaultPosition = m_renderArea.anchoredPosition;
            ClearDrawing();
        }

        private void OnDisable()
        {
            // Releases any pan cursor this view registered, so a disabled view does not leave the
            // pan icon showing.
            CursorManager.Unregister(this);
        }

        void HoldingUpdate()
        {
            var current = (Vector2)Input.mousePosition;
            // The delta is refreshed only when a previous position exists and the accumulated hold
            // time exceeds this frame's time; otherwise the old delta is kept.
            if (m_lastMousePosition.magnitude > 0 && m_mouseHoldingTime > Time.deltaTime)
            {
                m_mouseDeltaWhenHolding = current - m_lastMousePosition;
            }

            m_lastMousePosition = current;
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                // Any of the three buttons counts as holding, so the hold time also gates
                // left-button drawing in Update.
                m_mouseHoldingTime += Time.deltaTime;
                return;
            }

            m_mouseHoldingTime = 0;
        }

        public bool PanOperationActive()
        {
            return isMouseInArea && Input.GetMouseButton(2);
        }

        void UpdatePanMove()
        {
            // Pan needs the middle button over the area and a hold longer than one frame's time;
            // in every other case the cursor registration is dropped.
            if (!PanOperationActive() || m_mouseHoldingTime < Time.deltaTime)
            {
                CursorManager.Unregister(this);
                return;
            }

            CursorManager.RegisterCursor(this, EIcon.Pan);
            var x = m_mouseDeltaWhenHolding.x;
            var y = m_mouseDeltaWhenHolding.y;
            // The negative sign moves the camera opposite to the mouse, so the content follows the
            // cursor. For example, dx = 10 px, dt = 0.02 and panSpeed = 2 give 0.4 units along the
            // camera's left.
            Vector3 offset = m_camera.transform.right * x * Time.deltaTime * m_panSpeed * -1;
            offset += m_camera.transform.up * y * Time.deltaTime * m_panSpeed*-1;
            m_camera.transform.Translate(offset, Space.World);
        }

        void UpdateOrthographicSizeScrool()
        {
            if (!m_camera.orthographic)
                return;
            if (!isMouseInArea)
                return;
            var scroll = Input.GetAxisRaw("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0)
            {
                // Positive scroll shrinks the size, which zooms in. For example, scroll 0.1 × dt
                // 0.02 × speed 1000 reduces the size by 2 units before clamping.
                m_camera.orthographicSize -= scroll * Time.deltaTime * m_scrollSpeed;
                var min = m_orthographicSizeMin;

                if (CameraManager.isMultiViews)
                    min = 0.1f;

                m_camera.orthographicSize = Mathf.Clamp(m_camera.orthographicSize, min, m_orthographicSizeMax);
            }

            // Runs every frame the mouse is over an orthographic top view, whether or not a scroll
            // happened this frame.
            if (this is TopView)
                m_editor.UpdateTopOrthCameraPositionFromOrthSize();
        }

        protected virtual void Update()
        {
            Vector3 mousePos = Input.mousePosition;
            if (Input.GetMouseButtonDown(0))
            {
                m_startClickPosition = mousePos;
            }

            // The title region is excluded even when it lies inside the draw rectangle.
            isMouseInArea = !UIManager.IsMouseInTittle() && RectTransformUtility.RectangleContainsScreenPoint(m_drawArea, mousePos);
            if (isFullScreen && isMouseInArea)
            {
                // In fullscreen the side and free views sit over this one, so a mouse over them is
                // not counted as inside this area.
                if (m_editor.IsMouseOverSideViews() || m_editor.IsMouseOverFreeView())
                    isMouseInArea = false;
            }

            HoldingUpdate();
            UpdatePanMove();
            UpdateOrthographicSizeScrool();

            // Drawing starts only after the left button has been held longer than one frame's
            // time, and never in fullscreen or outside the area. OnDrawStart takes the mouse
            // position from the frame the drawing starts.
            if (UIModelingTools.Slicing && Input.GetMouseButton(0) && m_mouseHoldingTime > Time.deltaTime && m_clipEnabled && !isFullScreen && isMouseInArea)
            {
                if (!m_drawing)
                {
                    m_drawing = true;
                    OnDrawStart();
                }

                m_drawingPosition = Input.mousePosition;
            }

            // Ending ignores the area and fullscreen checks, so a drag that leaves the area keeps
            // going until the button is released or slicing or clipping turns off.
            if (!UIModelingTools.Slicing || !Input.GetMouseButton(0) || !m_clipEnabled)
            {
                if (m_drawing)
                {
                    m_drawing = false;
                    OnDrawEnd();
                }
            }
        }

        private void OnGUI()
        {
            // OnGUI can run several times per frame; the rectangle is drawn only while a drag is
            // active.
            if (!m_drawing)
                return;

            OnDrawing();
        }

        void OnDrawing()
        {
            Vector2 curMousePos = Input.mousePosition;
            // A drag with no size yet frees the texture and draws nothing.
            if (m_startDrawPosition == curMousePos)
            {
                ClearDrawing();
                return;
            }

            DrawRectangle();
        }

        void OnDrawEnd()
        {
            ClearDrawing();
            // The texture is always freed on release, but a clip is issued only while slicing is
            // on and an LCC is loaded.
            if (UIModelingTools.Slicing && DordaTra.Main.HasLoadedLCC)
            {
                // Both points must land on the render area's plane. The viewport is clamped to
                // 0..1, so a drag past the edge is cut at the edge.
                if (GetViewport(m_startDrawPosition, out var a) && GetViewport(Input.mousePosition, out var b))
                {

                    // The Vector2 viewport becomes a Vector3 with z = 0, so both world points lie
                    // at zero distance from the camera, on its near side.
                    var worldStartPos = Camera.ViewportToWorldPoint(a);
                    var worldEndPos = Camera.ViewportToWorldPoint(b);
                    var worldCenterPos = (worldStartPos + worldEndPos) / 2;

                    // Extents of the dragged rectangle are the diagonal projected onto the
                    // camera's up and right axes. For example, a camera-space diagonal of (3, 4)
                    // gives width 3 and height 4.
                    float halfHeight = Vector3.Project((worldEndPos - worldStartPos), m_camera.transform.up)
                        .magnitude;
                    float halfWidth = Vector3.Project((worldEndPos - worldStartPos), m_camera.transform.right)
                        .magnitude;
                    float farClip = Camera.farClipPlane;

                    // Centre of the rectangle moved onto the plane through the camera
                    // perpendicular to its view. Stepping forward half the far-clip distance then
                    // makes the box reach from the camera to the far plane.
                    var projectPos = Vector3.ProjectOnPlane(worldCenterPos - m_camera.transform.position,
                        m_camera.transform.forward) + m_camera.transform.position;
                    var nowPos = projectPos + m_camera.transform.forward * farClip / 2f;
                    Matrix4x4 mat = Matrix4x4.TRS(nowPos, m_camera.transform.rotation,
                        new Vector3(halfWidth, halfHeight, farClip));

                    // The inverse TRS maps world points into a space where the box becomes the
                    // cube from -0.5 to 0.5 on each axis.
                    UIModelingTools.Clip(mat.inverse);
                }
            }
        }

        void ClearDrawing()
        {
            if (m_drawingTexture != null)
            {
                // Texture2D is a Unity object, so it is destroyed explicitly rather than left to
                // the garbage collector.
                GameObject.Destroy(m_drawingTexture);
                m_drawingTexture = null;
            }
        }

        private void OnDrawStart()
        {
            m_startDrawPosition = Input.mousePosition;
        }

        private void DrawRectangle()
        {
            Vector2 curMousePos = m_drawingPosition;
            Vector2 boundSize = new Vector2(Mathf.Abs(m_startDrawPosition.x - curMousePos.x), Mathf.Abs(m_startDrawPosition.y - curMousePos.y));

            // 左上方为起点坐标
            Vector2 leftTop = new Vector2(Mathf.Min(m_startDrawPosition.x, curMousePos.x), Mathf.Max(m_startDrawPosition.y, curMousePos.y));

            // GUI space has y growing downward, so the top edge is flipped. For example, with a
            // screen height of 1080 and a higher corner at y = 800, the rectangle's top is 280.
            leftTop = new Vector2(Mathf.Min(m_startDrawPosition.x, curMousePos.x), Screen.height - Mathf.Max(m_startDrawPosition.y, curMousePos.y));
            Rect rect = new Rect(leftTop.x, leftTop.y, boundSize.x, boundSize.y);

            if (m_drawingTexture == null)
            {
                // Sized to the draw area, but only tinted red and stretched over the rect, so its
                // size does not set the drawn size.
                m_drawingTexture = new Texture2D(Mathf.RoundToInt(m_drawArea.rect.width), Mathf.RoundToInt(m_drawArea.rect.height));
            }
            GUI.color = Color.red;
            GUI.DrawTexture(rect, m_drawingTexture);
        }

        private bool GetViewport(Vector2 screenPos, out Vector2 viewport)
        {
            viewport = Vector2.zero;
            // A null camera is passed, as for a screen-space overlay canvas. Adding half the width
            // treats the local origin as the rectangle centre; for example, width 400 and local x
            // = -100 give u = 0.25.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(m_renderArea, screenPos, null, out var localPos))
            {
                float uvx = Mathf.Clamp01((localPos.x + m_renderArea.rect.width / 2f) / m_renderArea.rect.width);
                float uvy = Mathf.Clamp01((localPos.y + m_renderArea.rect.height / 2f) / m_renderArea.rect.height);
                viewport.x = uvx;
                viewport.y = uvy;
                return true;
            }

            return false;
        }
        protected virtual void FullScreenChanged()
        {
        }
        public void SetFullscreen(bool fullscreen, RectTransform miniWindowLayerouts)
        {
            // A request for the state already in effect does nothing, so FullScreenChanged fires
            // only on a real change.
            if (isFullScreen & fullscreen)
                return;
            if (!isFullScreen && !fullscreen)
                return;
            if (fullscreen)
            {
                transform.SetParent(miniWindowLayerouts.transform.parent);
                // Becoming the first sibling puts this view behind the other children of the new
                // parent in UI draw order.
                transform.SetAsFirstSibling();

                var rt = transform as RectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.sizeDelta = Vector2.zero;
                rt.anchoredPosition = Vector2.zero;
                // Zeroing the size delta makes the render area match its anchors.
                m_renderArea.sizeDelta = Vector2.zero;
                m_renderArea.anchoredPosition = Vector2.zero;
                isFullScreen = true;
            }
            else
            {
                // Returning restores the render area from the Awake snapshot; the view's own
                // anchors stay as fullscreen set them.
                transform.SetParent(miniWindowLayerouts.transform);
                transform.SetAsFirstSibling();
                m_renderArea.sizeDelta = m_renderAreaDefaultSize;
                m_renderArea.anchoredPosition = m_renderAreaDefaultPosition;
                isFullScreen = false;
            }

            // Hook for subclasses, called after isFullScreen holds its new value.
            FullScreenChanged();
        }
    }
}
