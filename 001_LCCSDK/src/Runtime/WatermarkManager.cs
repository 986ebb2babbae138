using System;
using UnityEngine;

namespace RensaVia
{
    /// <summary>
    /// Draws the SDK logo over the camera image. No app key is verified here, so none is accepted
    /// and the watermark is always drawn.
    /// </summary>
    internal class WatermarkManager
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int AnchorId = Shader.PropertyToID("_Anchor");

        private RenderParams renderParams;
        private Texture2D logo;

        internal WatermarkManager(Shader shader)
        {
            logo = new Texture2D(2, 2);
            logo.LoadImage(Convert.FromBase64String(Config.EncodedImageData));
            renderParams = new RenderParams(new Material(shader));
            renderParams.matProps = new MaterialPropertyBlock();
            renderParams.matProps.SetTexture(MainTexId, logo);
        }

        internal WatermarkManager(Shader shader, string appKey) : this(shader)
        {
            Debug.LogError("appkey is invalid,errorCode:05 ");
        }

        // bottom right corner, after each camera render
        internal void RenderWatermarkBack()
        {
            Draw(new Vector2(1f, 0f));
        }

        // top left corner
        internal void RenderWatermarkSlot2()
        {
            Draw(new Vector2(0f, 1f));
        }

        // screen centre
        internal void RenderWatermarkCenter()
        {
            Draw(new Vector2(0.5f, 0.5f));
        }

        // anchor in viewport units (0..1); the shader places the logo there
        private void Draw(Vector2 anchor)
        {
            renderParams.matProps.SetVector(AnchorId, anchor);
            Graphics.RenderPrimitives(renderParams, MeshTopology.Triangles, 6, 1);
        }
    }
}
