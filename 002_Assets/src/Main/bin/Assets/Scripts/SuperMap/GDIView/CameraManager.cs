/*
 * Holds the scene's single camera set: one perspective main camera plus the top, front, left and
 * free-side orthographic cameras owned by the editing canvas views. Static accessors read the
 * instance stored in Awake. SetCameraType turns on the cameras for a view mode, records it as the
 * main view type and raises OnViewTypeUpdate. The coordinate helpers then convert through
 * whichever camera GetMainViewCamera picks for that type, scaling by the UI canvas factor for
 * orthographic cameras.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DordaTra
{
    public class CameraManager : MonoBehaviour
    {
        [SerializeField] private CameraControl m_mainCamera;
        [SerializeField] private UIEditingCanvas m_aiDataEditor;

        /// <summary>
        /// The view objects are read from the editing canvas on each access rather than cached.
        /// </summary>
        private TopView m_topView { get { return m_aiDataEditor.TopView; } }
        private FrontView m_frontView { get { return m_aiDataEditor.FrontView; } }
        private LeftView m_leftView { get { return m_aiDataEditor.LeftView; } }
        private UIFreeSideView m_freeSideView { get { return m_aiDataEditor.FreeSideView; } }
        private ECameraType m_mainViewCameraType = ECameraType.MainCameraPerspective;

        private Camera m_topCamera { get { return m_topView.Camera; } }
        private Camera m_leftCamera { get { return m_leftView.Camera; } }
        private Camera m_frontCamera { get { return m_frontView.Camera; } }
        private Camera m_freeSideCamera { get { return m_freeSideView.Camera; } }

        private static CameraManager m_instance;
        public static ClipableView FrontView => m_instance.m_frontView;
        public static ClipableView TopView => m_instance.m_topView;
        public static Camera OrthTopCamera => m_instance.m_topCamera;
        public static Camera OrthFrontCamera => m_instance.m_frontCamera;
        public static Camera PerspectiveMainCamera { get {return MainCameraControl.Camera; } }
        /// <summary>
        /// True for every view type except the perspective main camera.
        /// </summary>
        public static bool isMultiViews => m_instance.m_mainViewCameraType != ECameraType.MainCameraPerspective;
        public static bool isMainCameraPerspectiveView => !isMultiViews;

        /// <summary>
        /// These accessors dereference the instance, so they fail before Awake has run.
        /// </summary>
        public static CameraControl MainCameraControl => m_instance.m_mainCamera;
        public static Transform MainCameraTransform => m_instance.m_mainCamera.Camera.transform;
        public static Vector3 MainCameraPosition { get { return m_instance.m_mainCamera.Camera.transform.position; } }

        public static ECameraType CurrentMainViewType { get { return m_instance.m_mainViewCameraType; } }

        /// <summary>
        /// Raised at the end of every SetCameraType, after the cameras and the stored type are
        /// updated.
        /// </summary>
        public static UnityAction OnViewTypeUpdate;

        private void Awake()
        {
            if (m_instance != null)
            {
                Debug.LogError("CameraManager Conflict!");
                // A second CameraManager logs an error and leaves the first as the instance.
                return;
            }
            m_instance = this;
        }

        private void Start()
        {
            Main.LCCManager.AddCamera(Camera.main);//LCC Pipline confige.
            // Forces the initial perspective mode, which also raises OnViewTypeUpdate once.
            SetCameraType(ECameraType.MainCameraPerspective);

            UIManager.ToolBar.CameraResetCommand.SetClickHandler(() =>
            {
                if (CurrentMainViewType == ECameraType.MainCameraPerspective)
                {
                    m_mainCamera.ResetCamera();
                }
                else
                {
                    // Outside perspective mode the reset button reapplies the current view mode on
                    // the editing canvas.
                    UIPanel.GetPanel<UIEditingCanvas>().SetViewMode(CurrentMainViewType);
                    return;
                }
            });
        }

        public static Ray ScreenPointToRay(Camera cmr, Vector3 pos)
        {
            if (cmr.orthographic)
            {
                // Orthographic cameras take positions in canvas units: with a scale factor of 2,
                // screen point (800,600) becomes (400,300).
                pos = pos / UIManager.Canvas.scaleFactor;
                return cmr.ScreenPointToRay(pos);
            }

            return cmr.ScreenPointToRay(pos);
        }

        public static Ray ScreenPointToRay(Vector3 pos)
        {
            return ScreenPointToRay(GetMainViewCamera(), pos);
        }

        public static Vector3 ScreenToWorldPoint(Camera cmr, Vector3 position)
        {
            if (cmr.orthographic)
            {
                position = position / UIManager.Canvas.scaleFactor;
            }
            return cmr.ScreenToWorldPoint(position);
        }

        public static Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ScreenToWorldPoint(GetMainViewCamera(), position);
        }

        public static Vector2 WorldToScreenPoint(Vector3 position)
        {
            Camera mainCmr = GetMainViewCamera();
            // This reverses the division in ScreenToWorldPoint, applied only when an orthographic
            // view is the main view.
            if (!isMainCameraPerspectiveView && mainCmr.orthographic)
            {
                return mainCmr.WorldToScreenPoint(position) * UIManager.Canvas.scaleFactor;
            }
            return mainCmr.WorldToScreenPoint(position);
        }

        public static Camera GetMainViewCamera()
        {
            switch (m_instance.m_mainViewCameraType)
            {
                case ECameraType.MainCameraPerspective:
                    return MainCameraControl.Camera;
                case ECameraType.TopCameraOrth:
                // Free-side mode reports the top camera as its main camera.
                case ECameraType.FreeSideCameraOrth:
                    return m_instance.m_topCamera;
                case ECameraType.FrontCameraOrth:
                    return m_instance.m_frontCamera;
                case ECameraType.LeftCameraOrth:
                    return m_instance.m_leftCamera;
            }
            // Null is reached only for a type not listed above.
            return null;
        }

        public static void SetMultiViewMode(ECameraType mainView = ECameraType.TopCameraOrth)
        {
            // The top camera is untagged when it is the main view (top or free-side) and tagged
            // "points" otherwise.
            if (mainView == ECameraType.TopCameraOrth || mainView == ECameraType.FreeSideCameraOrth)
            {
                OrthTopCamera.tag = "Untagged";
            }
            else
            {
                OrthTopCamera.tag = "points";
            }

            SetCameraType(mainView);
        }

        public static void ResetToSingle3DViewMode()
        {
            SetCameraType(ECameraType.MainCameraPerspective);
        }

        public static void SetCameraType(ECameraType cmrType)
        {
            // Every camera is switched off first, so only the set for the requested mode stays
            // active.
            m_instance.m_frontCamera.gameObject.SetActive(false);
            m_instance.m_leftCamera.gameObject.SetActive(false);
            m_instance.m_topCamera.gameObject.SetActive(false);
            m_instance.m_freeSideCamera.gameObject.SetActive(false);
            m_instance.m_mainCamera.Camera.enabled = false;

            if (cmrType == ECameraType.MainCameraPerspective)
            {
                m_instance.m_mainCamera.Camera.enabled = true;
                m_instance.m_mainViewCameraType = ECameraType.MainCameraPerspective;
            }
            else if (cmrType == ECameraType.FreeSideCameraOrth)
            {

                // Free-side mode shows the top and free-side cameras; any other orthographic type
                // shows front, left and top together.
                m_instance.m_topCamera.gameObject.SetActive(true);
                m_instance.m_freeSideCamera.gameObject.SetActive(true);
                m_instance.m_mainViewCameraType = cmrType;
            }
            else
            {
                m_instance.m_frontCamera.gameObject.SetActive(true);
                m_instance.m_leftCamera.gameObject.SetActive(true);
                m_instance.m_topCamera.gameObject.SetActive(true);

                m_instance.m_mainViewCameraType = cmrType;
            }

            OnViewTypeUpdate?.Invoke();
        }
    }
}
