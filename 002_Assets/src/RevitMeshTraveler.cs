/*
 * Waits frame by frame until its first child has children. It then puts each direct child of that
 * first child whose name contains "lcc_sync_camera" on layer 6, once.
 */
using UnityEngine;

public class RevitMeshTraveler : MonoBehaviour
{
    /// <summary>
    /// Set after the single pass, so objects added later are not processed.
    /// </summary>
    private bool m_Handled;
    void Awake()
    {
        m_Handled = false;
    }
    void Update()
    {
        if (m_Handled)
            return;
        if (transform.childCount == 0) 
            return;

        Transform groupRoot = transform.GetChild(0);
        if (groupRoot.childCount == 0) 
            return;
        for(int i = 0; i < groupRoot.childCount; i ++)
        {
            Transform child = groupRoot.GetChild(i);
            if(child.name.Contains("lcc_sync_camera"))
            {
                child.gameObject.layer = 6;
            } 
        }
        m_Handled = true;
    }
}
