/*
 * Json.NET fills the private arrays, and a post-deserialization hook turns them into the public
 * Unity vectors and quaternion that other code reads.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using UnityEngine;

namespace DordaTra.AIInteract
{
    /// <summary>
    /// An oriented box found by the AI, in LCC-local coordinates (z up): Extend = full size (x width, y depth, z height).
    /// JSON: {"ClassName":"door","Position":[x,y,z],"Rotation":[x,y,z,w],"Extend":[x,y,z]}
    /// </summary>
    [System.Serializable]
    public class OBBData
    {
        [JsonProperty("ClassName")]
        public string ClassName;
        /// <summary>
        /// The private arrays are the only fields read from JSON; the public ones carry JsonIgnore.
        /// </summary>
        [JsonProperty("Position")]
        private float[] m_position;
        [JsonProperty("Rotation")]
        private float[] m_rotation;
        [JsonProperty("Extend")]
        private float[] m_extend;

        [JsonIgnore]
        public Vector3 Position;
        [JsonIgnore]
        public Quaternion Rotation = Quaternion.identity;
        [JsonIgnore]
        public Vector3 Extend;

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // An array that is missing or too short leaves its default: zero position, identity
            // rotation, zero size.
            if (m_position != null && m_position.Length >= 3)
            {
                Position = new Vector3(m_position[0], m_position[1], m_position[2]);
            }
            if (m_rotation != null && m_rotation.Length >= 4)
            {
                // Both the JSON and Unity's constructor use x, y, z, w order, so values are copied
                // straight across.
                Rotation = new Quaternion(m_rotation[0], m_rotation[1], m_rotation[2], m_rotation[3]);
            }
            if (m_extend != null && m_extend.Length >= 3)
            {
                Extend = new Vector3(m_extend[0], m_extend[1], m_extend[2]);
            }
        }
    }
}
