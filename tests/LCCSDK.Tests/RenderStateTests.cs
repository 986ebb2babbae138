/*
 * Loads a small two-level scan through LCCManager into a PC renderer and calls the renderer's
 * mode, clip, highlight, depth, colour, VFX and graphics-API setters. Each test then reads the
 * results back from global shader keywords, from the MaterialPropertyBlock in the private
 * mainRenderParams field, and from the arrays held by the GraphicsBuffers stored there. Private
 * state is reached by reflection through Field. The setters and loads change process-wide Config
 * and GlobalParam values, so each test instance snapshots them when it is constructed and Dispose
 * writes them back after resetting the frame driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RensaVia;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace LCCSDK.Tests
{
    /// <summary>
    /// Render mode, clip, highlight and appearance settings of a loaded scan (render-all on PC), read back from the
    /// engine stand-in: global keywords, property-block values and GPU buffers.
    /// </summary>
    public class RenderStateTests : IDisposable
    {
        // process-wide settings the jobs change
        private readonly bool m_EditorMode = Config.ForceLowQuality;
        /// <summary>
        /// Snapshots are taken when xUnit constructs the class, and it constructs a fresh instance
        /// for every test, so each test restores the values that were current when it started.
        /// </summary>
        private readonly int m_RenderQueue = Config.ServerPortPrimary;
        private readonly Vector4[] m_Palette = Config.PaletteColors;
        /// <summary>
        /// The three Config values are kept as one tuple and written back together by the tuple
        /// deconstruction in Dispose.
        /// </summary>
        private readonly (float, float, float) m_Vfx = (Config.MaxSpeed, Config.SmoothFactor, Config.FieldOfView);
        private readonly GraphicsDeviceType m_GraphicsApi = GlobalParam.FallbackGraphicsDevice;

        public void Dispose()
        {
            // The frame driver is reset first, and then every captured value is written back,
            // undoing whatever this test's setters changed.
            FrameDriver.Reset();
            Config.ForceLowQuality = m_EditorMode;
            Config.ServerPortPrimary = m_RenderQueue;
            Config.PaletteColors = m_Palette;
            (Config.MaxSpeed, Config.SmoothFactor, Config.FieldOfView) = m_Vfx;
            GlobalParam.FallbackGraphicsDevice = m_GraphicsApi;
        }

        // a scan of two cells, loaded in editor mode (the clip, highlight and export jobs need it)
        internal static RensaVia.Renderer LoadScan(bool editorMode = true)
        {
            // Level 0 holds cells (0,0) and (1,0) with 12 and 20 splats, and level 1 holds the
            // same cells with 3 and 5, so the levels total 32 and 8 as MetaQueries expects.
            string meta = new TestScan()
                .Splats(0, 0, 0, TestScan.Row(0, 0, 12, 1f))
                .Splats(0, 1, 0, TestScan.Row(1, 0, 20, 1f))
                .Splats(1, 0, 0, TestScan.Row(0, 0, 3, 1f))
                .Splats(1, 1, 0, TestScan.Row(1, 0, 5, 1f))
                .Write();
            LCCManager manager = LoadTests.MakeScene();
            // Tests that pass false here reach the path where SetClip refuses with -1.
            manager.SetEditorMode(editorMode);
            RensaVia.Renderer renderer = manager.GetRender(new GameObject("Container").transform);
            bool loaded = false;
            // Load finishes later. The callback only sets the flag, RunFramesUntil steps frames
            // until it is set, and the Assert fails the test if the wait ends without the
            // callback.
            renderer.Load(meta, PlatformType.PC, () => loaded = true);
            LoadTests.RunFramesUntil(() => loaded);
            Assert.True(loaded);
            return renderer;
        }

        internal static T Field<T>(object owner, string name)
        {
            // Only instance fields that are non-public and visible on the runtime type are found.
            // A wrong name makes GetField return null, so GetValue throws NullReferenceException,
            // and a wrong T throws InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        // the values the splats are drawn with
        private static MaterialPropertyBlock SplatProps(RensaVia.Renderer renderer)
        {
            // The block used for the main splat draw. Its GetValue returns null for a name never
            // set, which Clip_IsRefused relies on.
            return Field<RenderParams>(renderer, "mainRenderParams").matProps;
        }

        [Fact]
        public void SwitchRenderMode_PointViewSetsThePointKeywordAndTexture_LineViewTheSplatKeyword()
        {
            RensaVia.Renderer renderer = LoadScan(false);
            Texture2D texture = new Texture2D(4, 4);

            // Point mode takes a texture, which is stored as _MainTex, and the two mode keywords
            // are never on together.
            renderer.SwitchRenderMode(RenderMode.Point, texture);
            Assert.True(Shader.IsKeywordEnabled("_LCCPOINTS"));
            Assert.False(Shader.IsKeywordEnabled("_LCC3DGS"));
            Assert.Same(texture, SplatProps(renderer).GetValue("_MainTex"));

            renderer.SwitchRenderMode(RenderMode.Line);
            Assert.True(Shader.IsKeywordEnabled("_LCC3DGS"));
            Assert.False(Shader.IsKeywordEnabled("_LCCPOINTS"));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Clip3D_ListAndViewerBoxes_ReachTheClipBufferAndSwitchTheKeywords()
        {
            RensaVia.Renderer renderer = LoadScan();
            // A box centred at (5,5,1) and sized 10×10×4, inverted into a world-to-box matrix, so
            // it covers x and y from 0 to 10, which is cell (0,0).
            Matrix4x4 box = Matrix4x4.TRS(new Vector3(5f, 5f, 1f), Quaternion.identity, new Vector3(10f, 10f, 4f)).inverse;

            // SetClip returns 0 when it accepts the shapes.
            Assert.Equal(0, renderer.SetClip(new List<Data3D>
            {
                new Data3D { mode = SelectMode.inside, operation = OperationMode.Minus, type = ShapeType.box, invMat = box },
                new Data3D { mode = SelectMode.invert, operation = OperationMode.erase, type = ShapeType.sphere, invMat = Matrix4x4.identity },
            }));
            Assert.True(Shader.IsKeywordEnabled("_CLIP3D"));
            Assert.False(Shader.IsKeywordEnabled("_CNULL"));
            GraphicsBuffer clips = (GraphicsBuffer)SplatProps(renderer).GetValue("_cgeos");
            ShapeInstance[] shapes = (ShapeInstance[])clips.Data;
            // The stride of 80 bytes per shape is a 4x4 float matrix (64 bytes) plus 16 bytes for
            // the remaining fields.
            Assert.Equal((2, 80), (clips.count, clips.stride));
            // The first entry (inside, Minus, box) gets Weight 1 and Size 1, and the second
            // (invert, erase, sphere) gets Weight -1 and Size 0.
            Assert.Equal(new[] { 1f, -1f }, shapes.Select(c => c.Weight));
            Assert.Equal(new[] { 1f, 0f }, shapes.Select(c => c.Size));
            Assert.Equal(new[] { ShapeType.box, ShapeType.sphere }, shapes.Select(c => c.Shape));
            Assert.Equal(new[] { box, Matrix4x4.identity }, shapes.Select(c => c.Transform));
            // Index holds the same value on every element: the number of shapes, 2 here.
            Assert.All(shapes, c => Assert.Equal(2, c.Index));

            // the viewer's boxes: at most 128 world-to-box matrices, each a box that clips
            Assert.Equal(0, renderer.SetClip(Enumerable.Repeat(box, 130).ToArray()));
            shapes = (ShapeInstance[])((GraphicsBuffer)SplatProps(renderer).GetValue("_cgeos")).Data;
            Assert.Equal(128, shapes.Length);
            // Viewer boxes all get Weight 1 and Size 1, the same as a list entry with inside and
            // Minus.
            Assert.All(shapes, c => Assert.Equal((1f, 1f, box, 128), (c.Weight, c.Size, c.Transform, c.Index)));

            renderer.QuitClipMode();
            Assert.True(Shader.IsKeywordEnabled("_CNULL"));
            Assert.False(Shader.IsKeywordEnabled("_CLIP3D"));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Clip2DMixAndPlane_EachReachItsBufferOrValuesAndKeyword()
        {
            RensaVia.Renderer renderer = LoadScan();
            Matrix4x4 view = Matrix4x4.TRS(new Vector3(1f, 2f, 3f), Quaternion.identity, Vector3.one);
            Data2D polygon = new Data2D { texture = new Texture2D(8, 8), mv = view, mvp = view, mode = SelectMode.add };

            // The same Data2D is passed twice, and both entries count. The polygon buffer uses 144
            // bytes per entry, and the count is also stored as an int under _cploygonCount.
            Assert.Equal(0, renderer.SetClip(new List<Data2D> { polygon, polygon }));
            Assert.True(Shader.IsKeywordEnabled("_CLIP2D"));
            GraphicsBuffer polygons = (GraphicsBuffer)SplatProps(renderer).GetValue("_cPolygons");
            Assert.Equal((2, 144), (polygons.count, polygons.stride));
            Assert.Equal(2, SplatProps(renderer).GetValue("_cploygonCount"));

            // A 3D entry and a 2D entry share one _cMix buffer of ShapeParams, and switching to
            // the mixed clip turns _CLIP2D off.
            Assert.Equal(0, renderer.SetClip(new List<DataMix>
            {
                new DataMix { editType = EditType.Edit3D, mode = SelectMode.inside, operation = OperationMode.Minus, invMat = view },
                new DataMix { editType = EditType.Edit2D, mode = SelectMode.inside, texture = new Texture2D(8, 8), mv = view, mvp = view },
            }));
            Assert.True(Shader.IsKeywordEnabled("_CMIX"));
            Assert.False(Shader.IsKeywordEnabled("_CLIP2D"));
            ShapeParams[] mix = (ShapeParams[])((GraphicsBuffer)SplatProps(renderer).GetValue("_cMix")).Data;
            // Width is 1 for the Edit3D entry and -1 for the Edit2D entry, and the 3D entry's
            // invMat lands in ModelView.
            Assert.Equal(new[] { 1f, -1f }, mix.Select(m => m.Width));
            Assert.Equal(view, mix[0].ModelView);

            // A plane through (0,0,1) with an upward normal. The bool false is stored as _clipSide
            // -1.
            renderer.SetClip(new Vector3(0f, 0f, 1f), Vector3.up, false);
            Assert.True(Shader.IsKeywordEnabled("_CLIPPLANE"));
            Assert.False(Shader.IsKeywordEnabled("_CMIX"));
            // Converting a Vector3 to a Vector4 sets w to 0, so the stored normal is (0,1,0,0).
            Assert.Equal((Vector4)Vector3.up, SplatProps(renderer).GetValue("_clipPlaneNormal"));
            Assert.Equal(-1f, SplatProps(renderer).GetValue("_clipSide"));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void Clip_IsRefusedOutsideEditorModeAndAboveTheShapeLimit()
        {
            // Outside editor mode, the first SetClip returns -1.
            RensaVia.Renderer renderer = LoadScan(false);
            Data3D box = new Data3D { operation = OperationMode.Minus, invMat = Matrix4x4.identity };

            Assert.Equal(-1, renderer.SetClip(new List<Data3D> { box }));
            // Once Config.ForceLowQuality is set, a list one longer than Config.MaxByteValue is
            // refused with 2 instead. Neither refusal turns on _CLIP3D or creates _cgeos.
            Config.ForceLowQuality = true;
            Assert.Equal(2, renderer.SetClip(Enumerable.Repeat(box, Config.MaxByteValue + 1).ToList()));
            Assert.False(Shader.IsKeywordEnabled("_CLIP3D"));
            Assert.Null(SplatProps(renderer).GetValue("_cgeos"));
        }

        [Fact]
        public void Highlight_ListFormsAndViewerBox_ReachTheirBuffersAndKeywords()
        {
            RensaVia.Renderer renderer = LoadScan();
            // Same size as the clip box but centred at (15,5,1), over cell (1,0).
            Matrix4x4 box = Matrix4x4.TRS(new Vector3(15f, 5f, 1f), Quaternion.identity, new Vector3(10f, 10f, 4f)).inverse;

            Assert.Equal(0, renderer.SetHighlight(box));
            Assert.True(Shader.IsKeywordEnabled("_H3D"));
            ShapeInstance[] shapes = (ShapeInstance[])((GraphicsBuffer)SplatProps(renderer).GetValue("_hgeos")).Data;
            // A single matrix gives one ShapeInstance with Weight 1, Size 1 and Index 1, the shape
            // count.
            Assert.Equal((1f, 1f, box, 1), (shapes.Single().Weight, shapes[0].Size, shapes[0].Transform, shapes[0].Index));

            Data2D polygon = new Data2D { texture = new Texture2D(8, 8), mv = box, mvp = box, mode = SelectMode.api };
            // Each highlight form replaces the previous keyword: _H2D turns _H3D off, and later
            // _HMIX takes over.
            Assert.Equal(0, renderer.SetHighlight(new List<Data2D> { polygon }));
            Assert.True(Shader.IsKeywordEnabled("_H2D"));
            Assert.False(Shader.IsKeywordEnabled("_H3D"));
            Assert.Equal(1, ((GraphicsBuffer)SplatProps(renderer).GetValue("_hPolygons")).count);

            Assert.Equal(0, renderer.SetHighlight(new List<DataMix> { new DataMix { editType = EditType.Edit3D, invMat = box } }));
            Assert.True(Shader.IsKeywordEnabled("_HMIX"));
            Assert.Equal(box, ((ShapeParams[])((GraphicsBuffer)SplatProps(renderer).GetValue("_hMix")).Data)[0].ModelView);

            renderer.QuitHighlightMode();
            Assert.True(Shader.IsKeywordEnabled("_HNULL"));
            Assert.False(Shader.IsKeywordEnabled("_HMIX"));
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void AppearanceSettings_ReachTheSplatMaterialAndKeywords()
        {
            RensaVia.Renderer renderer = LoadScan();
            Material material = Field<RenderParams>(renderer, "mainRenderParams").material;
            // 100 colours whose red channel rises from 0.00 to 0.99.
            Vector4[] palette = Enumerable.Range(0, 100).Select(i => new Vector4(i / 100f, 0f, 0f, 1f)).ToArray();

            renderer.SetAlpha(0.25f);
            Assert.Equal(0.25f, SplatProps(renderer).GetValue("_GlobalAlpha"));

            renderer.SetZDepth(true);
            // In UnityEngine.Rendering.CompareFunction numbering, 8 is Always and 4 is LessEqual.
            // SetZDepth(true) writes _ZWrite 1, _ZTest Always and queue Config.ReconnectDelayMs,
            // and SetZWrite(false) then writes 0, LessEqual and Config.DefaultPort.
            Assert.Equal((1, 8, Config.ReconnectDelayMs), (material.Properties.GetValue("_ZWrite"), material.Properties.GetValue("_ZTest"),
                                                           material.renderQueue));
            renderer.SetZWrite(false);
            Assert.Equal((0, 4, Config.DefaultPort), (material.Properties.GetValue("_ZWrite"), material.Properties.GetValue("_ZTest"),
                                                      material.renderQueue));
            // The auxiliary material sits one queue below the splat material, so Unity draws it
            // earlier.
            Assert.Equal(Config.DefaultPort - 1, Field<RenderParams>(renderer, "AuxRenderParams").material.renderQueue);

            Assert.True(renderer.SetSemantic(true));
            Assert.True(Shader.IsKeywordEnabled("_SEMANTIC"));
            // SetClipColors(true, …) turns on _CLIPPLANE and stores the palette under
            // _SemanticColor.
            Assert.True(renderer.SetClipColors(true, palette));
            Assert.True(Shader.IsKeywordEnabled("_CLIPPLANE"));
            Assert.Equal(palette, SplatProps(renderer).GetValue("_SemanticColor"));

            Vector3 origin = new Vector3(5f, 5f, 1f);
            renderer.TriggerVFX(origin);
            // The VFX keyword and origin appear only after a frame step. _VFXMIX then replaces
            // _LCC3DGS.
            FrameDriver.Step();
            Assert.True(Shader.IsKeywordEnabled("_VFXMIX"));
            Assert.False(Shader.IsKeywordEnabled("_LCC3DGS"));
            Assert.Equal((Vector4)origin, SplatProps(renderer).GetValue("_vfxOriginW"));
            // Only the type of _vfxRangeFar is checked, not its value.
            Assert.IsType<float>(SplatProps(renderer).GetValue("_vfxRangeFar"));

            // The counter is read before the switch, so the assertion below proves that the API
            // change executed at least one command buffer.
            int sorts = Graphics.CommandBuffersExecuted;
            renderer.SetGraphicsAPI(GraphicsDeviceType.Direct3D11);
            Assert.True(Shader.IsKeywordEnabled("_DX11"));
            Assert.True(Graphics.CommandBuffersExecuted > sorts);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void MovingTheContainer_ReachesTheSplatMatrix_AndAnAddedCameraIsLetGoWhenRemoved()
        {
            RensaVia.Renderer renderer = LoadScan(false);
            Transform container = Field<Transform>(renderer, "rootTransform");

            // the camera stays: the moved container alone reaches the splat (not the point) params
            container.position = new Vector3(3f, 0f, 0f);
            FrameDriver.Step();
            Assert.Equal(container.localToWorldMatrix, SplatProps(renderer).GetValue("_MatO2W"));

            LCCManager manager = Field<LCCManager>(renderer, "splatManager");
            Camera second = new GameObject("Second").AddComponent<Camera>();
            // Adding a second camera and removing it again leaves mainRenderParams bound to
            // Camera.main.
            manager.AddCamera(second);
            FrameDriver.Step();
            manager.RemoveCamera(second);
            FrameDriver.Step();
            Assert.Same(Camera.main, Field<RenderParams>(renderer, "mainRenderParams").camera);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }

        [Fact]
        public void MetaQueries_AnswerFromTheScanFiles()
        {
            RensaVia.Renderer renderer = LoadScan();

            // SourcePath is read by reflection, and TryLoadFile parses it again to fill the meta.
            Assert.True(renderer.TryLoadFile(Field<string>(renderer, "SourcePath"), out SplatMeta meta));
            Assert.Equal(2, meta.totalLevel);
            // Level totals 12+20 = 32 and 3+5 = 8 from the scan built in LoadScan.
            Assert.Equal(new[] { 32, 8 }, meta.splats);
            Assert.Equal(SourceType.LCC, renderer.GetSourceType());
            // The ratio is 1 once the load callback has run.
            Assert.Equal(1f, renderer.GetLoadRatio());
        }

        // no key, or a key of the length the manager hands on for checking: none is accepted, the mark is drawn
        [Theory]
        [InlineData(null)]
        [InlineData("01234567890123456789012345678901234567890123456789")]
        public void Watermark_IsDrawnAfterEachCameraRender_WithOrWithoutAKey(string appKey)
        {
            LCCManager manager = LoadTests.MakeScene();
            // No renderer is created. Only the scene exists, with the key written straight into
            // the private m_AppKey.
            typeof(LCCManager).GetField("m_AppKey", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, appKey);

            FrameDriver.Run(5);

            // nothing else draws: no scan is loaded
            Assert.Equal(5, Graphics.RenderPrimitivesCount);
            Assert.Equal(0, FrameDriver.ExceptionCount);
        }
    }
}
