/*
 * Defines the JSON shape used to save a figure: wall lines as flat 2D segments plus a list of door
 * and window records. FromOBB turns an AI-supplied oriented box into the same accessory record, so
 * saved and detected accessories share one creation path.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using DordaTra.AIInteract;
using DordaTra.Utils;
namespace DordaTra.SimpleDrawer
{
    [System.Serializable]
    public class FigureSaveData
    {
        /// <summary>
        /// Filled by Figure.GetCurrentSaveData from the current record's lines.
        /// </summary>
        [JsonProperty] public List<FigureSaveData.Line> Lines;
        [JsonProperty] public List<AccesoryCreationData> Accesories;

        [System.Serializable]
        public class Line
        {
            /// <summary>
            /// The Y fields hold world z; height is not stored for lines.
            /// </summary>
            [JsonProperty] public float StartX;
            [JsonProperty] public float StartY;
            [JsonProperty] public float EndX;
            [JsonProperty] public float EndY;
            [JsonProperty] public float Thiness;

            /// <summary>
            /// Runtime-only links to the created points, excluded from JSON.
            /// </summary>
            [JsonIgnore] public Point PointStart;
            [JsonIgnore] public Point PointEnd;

        }
    }

    [System.Serializable]
    public class AccesoryCreationData
    {
        [JsonProperty] public EFamilyInstanceType Type;

        /// <summary>
        /// Three-element arrays produced by Utils.ToArray from Vector3 values.
        /// </summary>
        [JsonProperty] public float[] Position;
        [JsonProperty] public float[] Direction;
        [JsonProperty] public float[] Normal;
        [JsonProperty] public float Width;
        [JsonProperty] public float Height;
        [JsonProperty] public float Thiness;

        /// <summary>
        /// The larger horizontal extent becomes width and the smaller becomes thickness, with z as
        /// height: Extend (0.9, 0.1, 2.1) gives width 0.9, thickness 0.1, height 2.1. World forward
        /// and right are taken into local space, rotated by the box rotation and mapped back to
        /// world as the normal and direction, each normalized.
        /// </summary>
        public static AccesoryCreationData FromOBB(OBBData aiData, EFamilyInstanceType type)
        {
            float width = Mathf.Max(aiData.Extend.x, aiData.Extend.y);
            float height = aiData.Extend.z;
            float thickness = Mathf.Min(aiData.Extend.x, aiData.Extend.y);

            Vector3 pos = Main.Local2WorldMatrix.MultiplyPoint(aiData.Position);
            Vector3 localforard = Main.World2LocalMatrix.MultiplyVector(Vector3.forward);
            Vector3 localRight = Main.World2LocalMatrix.MultiplyVector(Vector3.right);
            Vector3 normal = Main.Local2WorldMatrix.MultiplyVector(aiData.Rotation * localforard).normalized;
            Vector3 direction = Main.Local2WorldMatrix.MultiplyVector(aiData.Rotation * localRight).normalized;

            return new AccesoryCreationData()
            {
                Position = Utils.Utils.ToArray(pos),
                Direction = Utils.Utils.ToArray(direction),
                Normal = Utils.Utils.ToArray(normal),
                Width = width,
                Height = height,
                Thiness = thickness,
                Type = type
            };
        }

    }
}
