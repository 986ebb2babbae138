// Stand-in for the Unity engine (UnityEngine Camera, GeometryUtility, GL): camera matrices and screen/world conversions, computed for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Nothing = 4,
    }

    /// <summary>
    /// Camera looking down its local -z in camera space (world to camera flips z), with an OpenGL-style
    /// projection from fieldOfView (vertical, degrees), aspect, near and far, or orthographicSize.
    /// Its pixel rect is its normalized rect on the screen (Screen.width x Screen.height).
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        internal float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;

        /// <summary>The first enabled camera of an active GameObject tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in EnabledCameras())
                {
                    if (c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        internal static List<Camera> EnabledCameras()
        {
            List<Camera> result = new List<Camera>();
            foreach (Camera c in ObjectRegistry.FindSceneObjects<Camera>())
            {
                if (c.enabled)
                {
                    result.Add(c);
                }
            }
            return result;
        }

        /// <summary>The whole screen.</summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public int pixelWidth => (int)pixelRect.width;

        public int pixelHeight => (int)pixelRect.height;

        /// <summary>Width over height of the pixel rect.</summary>
        public float aspect
        {
            get
            {
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
        }

        /// <summary>World to camera space; camera space looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                Matrix4x4 camToWorld = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                return flip * Matrix4x4.Inverse(camToWorld);
            }
        }

        private Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>OpenGL-style projection from fieldOfView/aspect or orthographicSize, near and far.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane;
                float f = farClipPlane;
                Matrix4x4 p = new Matrix4x4();
                if (orthographic)
                {
                    float size = orthographicSize;
                    p.m00 = 1f / (size * aspect);
                    p.m11 = 1f / size;
                    p.m22 = -2f / (f - n);
                    p.m23 = -(f + n) / (f - n);
                    p.m33 = 1f;
                }
                else
                {
                    float cot = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                    p.m00 = cot / aspect;
                    p.m11 = cot;
                    p.m22 = (f + n) / (n - f);
                    p.m23 = 2f * f * n / (n - f);
                    p.m32 = -1f;
                }
                return p;
            }
        }

        /// <summary>Viewport (0..1) point at the given distance in front of the camera, in world space.</summary>
        private Vector3 ViewportToWorld(float vx, float vy, float depth)
        {
            Matrix4x4 invProj = projectionMatrix.inverse;
            float nx = vx * 2f - 1f;
            float ny = vy * 2f - 1f;
            Vector3 nearCam = invProj.MultiplyPoint(new Vector3(nx, ny, -1f));
            Vector3 farCam = invProj.MultiplyPoint(new Vector3(nx, ny, 1f));
            // camera space looks down -z: find the point of the near-far line at z = -depth
            float dz = farCam.z - nearCam.z;
            float t = Math.Abs(dz) < 1e-12f ? 0f : (-depth - nearCam.z) / dz;
            Vector3 cam = nearCam + (farCam - nearCam) * t;
            return cameraToWorldMatrix.MultiplyPoint3x4(cam);
        }

        /// <summary>World point to viewport (0..1); z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix.Multiply(new Vector4(cam.x, cam.y, cam.z, 1f));
            float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cam.z);
        }

        /// <summary>World point to pixels; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        /// <summary>Viewport (0..1) x, y and z distance in front of the camera, to world.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewportToWorld(position.x, position.y, position.z);

        /// <summary>Pixels x, y and z distance in front of the camera, to world.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return ViewportToWorld((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        /// <summary>Ray from the near plane through the pixel.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect p = pixelRect;
            return ViewportPointToRay(new Vector3((pos.x - p.x) / p.width, (pos.y - p.y) / p.height, 0f));
        }

        private Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 nearPoint = ViewportToWorld(pos.x, pos.y, nearClipPlane);
            Vector3 farPoint = ViewportToWorld(pos.x, pos.y, farClipPlane);
            return new Ray(nearPoint, farPoint - nearPoint);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>The six planes of the camera's frustum (left, right, bottom, top, near, far), normals inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            return CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        }

        /// <summary>Planes from the rows of the world-to-clip matrix: row 3 plus or minus rows 0, 1, 2.</summary>
        private static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
        {
            Plane[] planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                Vector3 n = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
                float d = m[3, 3] + sign * m[row, 3];
                float len = n.magnitude;
                planes[i] = new Plane(n / len, d / len);
            }
            return planes;
        }
    }

    public static class GL
    {
        /// <summary>No graphics API here: the projection is returned as given.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
