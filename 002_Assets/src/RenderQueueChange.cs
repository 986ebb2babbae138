/*
 * On start, sets render queue 3500 on each material instance of this object's MeshRenderer.
 */
using UnityEngine;

public class RenderQueueChange : MonoBehaviour
{
    private MeshRenderer m_render;
    void Start()
    {
        m_render = GetComponent<MeshRenderer>();
        foreach (var mat in m_render.materials)
        {
            mat.renderQueue = 3500;
        }
    }
}
