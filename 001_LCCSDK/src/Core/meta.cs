/*
 * Plain data holder for splat dataset metadata, exposing every value as a public field with no
 * logic of its own.
 */
using UnityEngine;

namespace RensaVia {
    /// <summary>
    /// Unity's serializer handles the public fields of classes marked Serializable, so these fields
    /// can be filled or saved without any accessors.
    /// </summary>
    [System.Serializable]
    public class SplatMeta {
        public string version;
        public string guid; 
        public string name;
        public string description;
        public string source;
        public string dataType;
        public int totalSplats;
        public int totalLevel;
        public float cellLengthX;
        public float cellLengthY;
        public int indexDataSize;
        public double[] offset;
        public int epsg;
        public float[] shift;
        public float[] scale;
        public int[] splats;
        public AABB boundingBox;
        public string encoding;
        public string fileType;
        public Attribute[] attributes;
        public float fversion;
    }
}
