using System.Collections.Generic;
using UnityEngine;

namespace DordaTra
{
    /// <summary>
    /// The semantic layers listed in the filter panel, and the prefab of a row.
    /// </summary>
    [CreateAssetMenu(fileName = "LCC Layers Resource", menuName = "DordaTra/LCC Layers Resource")]
    public class LCCLayersResource : ScriptableObject
    {
        [System.Serializable]
        public class LCCLayerSetting
        {
            public ELCCLayer Layer;
            public string Name;
            public Sprite Icon;
            public bool Visible { get; set; }
        }

        public static LCCLayersResource Instance { get; set; }

        public List<LCCLayerSetting> Layers;
        public UILCCLayer UILCCLayerPrefab;
    }
}
