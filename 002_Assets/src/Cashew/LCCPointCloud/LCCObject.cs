using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace DordaTra
{
    /// <summary>
    /// A scan loaded by LCCPointCloud: its id and the data file its nodes read their byte ranges from.
    /// </summary>
    public class LCCObject : MonoBehaviour
    {
        public UnityAction<LCCObject> OnDestroyEvent;

        public int LCCID { get; private set; }
        public string NeccessaryDataPath { get; private set; }

        public void Init(int lccId, string metaPath)
        {
            LCCID = lccId;
            NeccessaryDataPath = Path.Combine(Path.GetDirectoryName(metaPath), "data.bin");
        }

        private void OnDestroy()
        {
            OnDestroyEvent?.Invoke(this);
        }
    }
}
