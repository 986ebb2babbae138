/*
 * Waits frame by frame until its first child has children. It then puts each direct child of that
 * first child whose name contains "lcc_sync_camera" on layer 6, once.
 */
using System;
using UnityEngine;

public class SyncCameraObjectRemove : MonoBehaviour
{
    /// <summary>
    /// Set after the single pass, so objects added later are not processed.
    /// </summary>
    private bool mRevoved;
    void Awake()
    {
        mRevoved = false;
    }

    void Update()
    {
        if (mRevoved)
            return;
        if (transform.childCount == 0)
            return;

        var groupRoot = transform.GetChild(0);
        if (groupRoot.childCount == 0)
            return;

        for (int i = 0; i < groupRoot.childCount; i++)
        {
            var gameobj = groupRoot.GetChild(i);
            if (gameobj.name.Contains("lcc_sync_camera"))
            {
                gameobj.gameObject.layer = 6;
            }
        }
        mRevoved = true;
    }
}
