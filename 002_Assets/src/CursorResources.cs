/*
 * Editor-created asset that maps each cursor icon type to a texture and a hotspot. FindByType
 * scans the list and returns the first entry whose type matches, or null when none does, and Setup
 * makes that entry the hardware cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaTra.XnityRuntime;

namespace DordaTra
{
    [CreateAssetMenu(fileName = "Cursor Resources", menuName = "DordaTra/Cursor Resources")]
    public class CursorResources : ScriptableObject
    {
        [System.Serializable]
        public class CursorData
        {
            public EIcon CorsorType;
            public Texture2D Icon;
            public Vector2 Hotspot;

            public void Setup()
            {
                Cursor.SetCursor(Icon, Hotspot, CursorMode.Auto);
            }
        }

        public List<CursorData> Cursors;

        public CursorData FindByType(EIcon type)
        {
            foreach (var data in Cursors)
            {
                if (data.CorsorType == type)
                    return data;
            }

            return null;
        }
    }
}
