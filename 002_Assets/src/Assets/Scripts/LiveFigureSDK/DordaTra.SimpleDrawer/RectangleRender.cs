/*
 * Draws one quad from four world-space vertices, passed in each frame, through Graphics.RenderMesh
 * with an identity matrix. Materials are loaded from Resources by name and cached in a static
 * dictionary shared by all instances. Each instance draws with its own copy, so SetColor and
 * SetBool affect only that rectangle. Dispose destroys the copy and the mesh, and any later Render
 * call only logs an error.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DordaTra.SimpleDrawer
{
    /// <summary>
    /// render a rect directly from world-space vertexes, so no position parameter is needed
    /// </summary>
    public class RectangleRender
    {
        public bool IsDisposed { get; private set; }
        private Mesh m_mesh;


        /// <summary>
        /// The cache keeps each material as first loaded, so renderQueue is applied only by the
        /// first instance that loads a given name; later instances copy that value whatever they
        /// pass.
        /// </summary>
        private static Dictionary<string, Material> m_materials = new Dictionary<string, Material>();
        private Material m_material;

        //https://github.com/Unity-Technologies/Graphics/blob/34f53597959ed58eea9b0b85b50dcb36773c26a2/Packages/com.unity.render-pipelines.core/Runtime/Utilities/TypeConversion.cs#L299C13-L342
        //https://docs.unity3d.com/ScriptReference/Graphics.RenderMesh.html
        private RenderParams m_renderParams;

        public RectangleRender(string matName, int renderQueue = -1)
        {
            if (!m_materials.TryGetValue(matName, out Material targetMat))
            {
                targetMat = Resources.Load<Material>(matName);
                if (targetMat != null)
                {
                    if (renderQueue >= 0)
                    {
                        targetMat.renderQueue = renderQueue;
                    }

                    m_materials.Add(matName, targetMat);
                }
            }
            // A per-instance copy, so color and flag changes never leak into the cached material
            // or other rectangles.
            m_material = new Material(targetMat);
            m_renderParams = new RenderParams(m_material);
            // A fixed 10000-unit box around the origin, so bounds culling does not drop quads that
            // lie within 5000 units of it on each axis.
            m_renderParams.worldBounds = new Bounds(Vector3.zero, Vector3.one * 10000);
            this.IsDisposed = false;
        }
        public void SetColor(string key, Color color)
        {
            m_renderParams.material?.SetColor(key, color);
        }
        public void SetColor(Color color)
        {
            this.SetColor("_Color", color);
        }
        /// <summary>
        /// Shader flags are set as floats: true becomes 1.0 and false becomes 0.0.
        /// </summary>
        public void SetBool(string key, bool val)
        {
            m_renderParams.material?.SetFloat(key, val ? 1.0f : 0.0f);
        }
        /// <summary>
        /// Expects exactly four vertices. The mesh is created on first use and its vertices are
        /// replaced on every call, while triangles (0,2,1 and 0,3,2) and UVs are assigned only
        /// once. UV (0,0), (0,1), (1,1), (1,0) pair with vertices 0 to 3 in order.
        /// </summary>
        public void Render(Vector3[] clock_wise_vertexes)
        {
            if (this.IsDisposed)
            {
                Debug.LogError(("try render disposed 'RectangleRender'"));
                return;
            }
            if (m_mesh == null)
            {
                m_mesh = new Mesh();
            }
            m_mesh?.SetVertices(clock_wise_vertexes);
            if (m_mesh.triangles == null || m_mesh.triangles.Length == 0)
            {
                m_mesh.triangles = new int[]
                {
                    0, 2, 1, 0, 3, 2
                };
            }
            if (m_mesh.uv == null || m_mesh.uv.Length == 0)
            {
                m_mesh.uv = new Vector2[]
                {
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)
                };
            }
            Graphics.RenderMesh(ref m_renderParams, m_mesh, 0, Matrix4x4.identity);
        }
        /// <summary>
        /// Destroys only this instance's material copy and mesh; the shared cached material stays
        /// loaded.
        /// </summary>
        public void Dispose()
        {
            if (m_material != null)
            {
                GameObject.Destroy(m_material);
                m_material = null;
            }
            if (m_mesh != null)
            {
                GameObject.Destroy(m_mesh);
                m_mesh = null;
            }
            this.IsDisposed = true;
        }
    }
}
