// Stand-in for the Unity engine (UnityEngine renderers, colliders, Physics, LayerMask): mesh renderers keep state; Physics.Raycast tests the triangles of MeshColliders.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>The renderer's own copies of its materials (made on first use, as the engine does).</summary>
        public Material[] materials
        {
            get
            {
                if (!m_OwnCopies)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        if (m_Materials[i] != null)
                        {
                            m_Materials[i] = new Material(m_Materials[i]);
                        }
                    }
                    m_OwnCopies = true;
                }
                return (Material[])m_Materials.Clone();
            }
        }

        private bool m_OwnCopies;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A polyline; keeps its points and look (nothing is drawn).</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                Vector3[] p = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length));
                m_Positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index {index} out of bounds");
                return;
            }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }
    }

    public class Collider : Component
    {
        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>Takes the mesh of the object's MeshFilter when added, as the engine does.</summary>
    public class MeshCollider : Collider
    {
        public MeshCollider()
        {
            sharedMesh = gameObject?.GetComponent<MeshFilter>()?.sharedMesh;
        }

        public Mesh sharedMesh { get; set; }

        public override Bounds bounds
        {
            get
            {
                Mesh mesh = sharedMesh;
                if (mesh == null || mesh.RawVertices.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds b = new Bounds(m.MultiplyPoint3x4(mesh.RawVertices[0]), Vector3.zero);
                foreach (Vector3 v in mesh.RawVertices)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(v));
                }
                return b;
            }
        }

        /// <summary>Nearest hit of the ray with the mesh's triangles in world space (both faces).</summary>
        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Mesh mesh = sharedMesh;
            if (mesh == null)
            {
                return false;
            }
            Vector3[] verts = mesh.RawVertices;
            int[] tris = mesh.RawTriangles;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                world[i] = m.MultiplyPoint3x4(verts[i]);
            }
            float best = maxDistance;
            bool found = false;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 a = world[tris[t]];
                Vector3 b = world[tris[t + 1]];
                Vector3 c = world[tris[t + 2]];
                if (IntersectTriangle(ray, a, b, c, out float dist) && dist <= best)
                {
                    best = dist;
                    found = true;
                    hit = new RaycastHit { point = ray.GetPoint(dist), distance = dist, collider = this };
                }
            }
            return found;
        }

        /// <summary>Moeller-Trumbore ray/triangle test.</summary>
        private static bool IntersectTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            // The sign of det is never checked, so a ray hits a triangle from either side. Unity's
            // Physics.Raycast ignores the back faces of mesh colliders by default, because
            // Physics.queriesHitBackfaces is false.
            if (Math.Abs(det) < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            distance = Vector3.Dot(e2, q) * inv;
            return distance >= 0f;
        }
    }

    public class Collider2D : Behaviour
    {
        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A box in the object's xy plane.</summary>
    /// <summary>A unit box in the object's xy plane, scaled by the transform.</summary>
    public class BoxCollider2D : Collider2D
    {
        public override Bounds bounds
        {
            get
            {
                // The box is always one unit wide and tall and ignores rotation. Unity's
                // BoxCollider2D bounds use its size and offset and enclose the rotated box.
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), 0f));
            }
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Nearest hit of the ray with the MeshColliders of active objects on the masked layers (no triggers here).</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            float best = maxDistance;
            // Only MeshColliders are tested and queryTriggerInteraction is never read. Unity tests
            // every enabled collider type and uses that argument to include or skip triggers.
            foreach (MeshCollider mc in ObjectRegistry.FindSceneObjects<MeshCollider>())
            {
                if (((1 << mc.gameObject.layer) & layerMask) == 0)
                {
                    continue;
                }
                if (mc.Raycast(ray, best, out RaycastHit hit))
                {
                    best = hit.distance;
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }
    }

    /// <summary>Layers by name; the stand-in's project layer table.</summary>
    public struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];

        /// <summary>
        /// Layer names come from a fixed table here, while Unity reads user layers from the
        /// project's tag and layer settings.
        /// </summary>
        static LayerMask()
        {
            s_Names[0] = "Default";
            s_Names[1] = "TransparentFX";
            s_Names[2] = "Ignore Raycast";
            s_Names[4] = "Water";
            s_Names[5] = "UI";
            s_Names[8] = "LCC";
            s_Names[9] = "BIM";
        }

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
