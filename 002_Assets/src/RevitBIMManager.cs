/*
 * Loads a Revit-exported view file into the scene and colours its parts by building category.
 * Update watches the exported view path in m_revitData; when it changes to a file that exists, the
 * old file is deleted and TriLib loads the new one. OnObjViewLoad then parents the model under
 * Main.LCCContainer, adds colliders and collects wall, door and window material names.
 * OnMaterialsLoad sorts materials and renderers into layers using those names and
 * m_currentLoadedView. Layer visibility, colour and alpha live in static state whose setters only
 * set a dirty flag, which Update applies once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using Unity.VisualScripting;
using UnityEngine;

namespace DordaTra
{
    public class RevitBIMManager : PluginDataMonitor
    {
        /// <summary>
        /// Material names from the Revit data with spaces turned into underscores to match loaded
        /// material names, e.g. "Basic Wall" becomes "Basic_Wall".
        /// </summary>
        private HashSet<string> m_wallMaterialNames = new HashSet<string>();
        private HashSet<string> m_doorMaterialNames = new HashSet<string>();
        private HashSet<string> m_windowMaterialNames = new HashSet<string>();

        /// <summary>
        /// Static so the static setters can request a redraw; UpdateBIMColor consumes and resets it
        /// in the instance's Update.
        /// </summary>
        private static bool m_bimDisplayDirty = false;
        private static BIMLayers m_bimLayers = new BIMLayers();

        private int m_currentExportedViewId;
        /// <summary>
        /// Path of the view file currently loaded; it is compared against the exported path each
        /// frame and deleted from disk when a newer file replaces it.
        /// </summary>
        private string m_currentViewPath;
        private GameObject m_currentLoadedView;

        /// <summary>
        /// True from the start of a load until OnObjViewLoad or OnError, so a changed path is not
        /// picked up while a load is pending.
        /// </summary>
        private bool m_loading;

        /// <summary>
        /// Display state for one category: the materials whose colour it drives and the objects
        /// whose active flag it drives.
        /// </summary>
        private class BIMLayerInfo
        {
            public bool Visible;
            public Color DisplayColor;
            public HashSet<Material> Materials;
            public HashSet<GameObject> GameObjects;

            public EBIMLayerType Layer { get; private set; }

            public BIMLayerInfo(EBIMLayerType layer, Color defaultColor, bool defaultVisible)
            {
                this.Layer = layer;
                this.Visible = defaultVisible;
                this.DisplayColor = defaultColor;
                this.Materials = new HashSet<Material>();
                this.GameObjects = new HashSet<GameObject>();
            }

            public void UpdateMaterials()
            {
                if (Materials != null)
                {
                    var color = DisplayColor;
                    // The layer colour keeps its RGB but takes the shared alpha, e.g. the door
                    // colour (0.75, 0.5, 0, 1) with BIMAlpha 0.4 becomes (0.75, 0.5, 0, 0.4).
                    color.a = RevitBIMManager.BIMAlpha;
                    foreach (var m in Materials)
                    {
                        m.SetColor("_BaseColor", color);
                    }
                }
            }

            public void UpdateGameObjects()
            {
                if (GameObjects != null)
                {
                    foreach (var obj in GameObjects)
                    {
                        // Destroyed objects compare equal to null in Unity, so entries left from
                        // an unloaded view are skipped.
                        if (obj != null) obj.SetActive(Visible);
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by category, with one Alpha value shared by every layer.
        /// </summary>
        private class BIMLayers : Dictionary<EBIMLayerType, BIMLayerInfo>
        {
            public void UpdateDisplay()
            {
                foreach (var l in this.Values)
                {
                    if (l == null) continue;

                    l.UpdateMaterials();
                    l.UpdateGameObjects();
                }
            }

            /// <summary>
            /// Both clear methods empty the sets but keep each layer with its visibility and
            /// colour, so those settings carry over to the next loaded view.
            /// </summary>
            public void ClearMaterials()
            {
                foreach (var l in this.Values)
                {
                    if (l == null) continue;

                    if (l.Materials != null)
                    {
                        l.Materials.Clear();
                    }
                }
            }

            public void ClearGameObjects()
            {
                foreach (var l in this.Values)
                {
                    if (l == null) continue;

                    if (l.GameObjects != null)
                    {
                        l.GameObjects.Clear();
                    }
                }
            }

            public void AddMaterial(EBIMLayerType bimType, Material mat)
            {
                // A category without a layer entry ignores the material.
                if (this.TryGetValue(bimType, out var l))
                {
                    l.Materials.Add(mat);
                }
            }

            public BIMLayerInfo AddGameObject(MeshRenderer objRender)
            {
                if (objRender == null)
                    return null;

                var objMats = objRender.sharedMaterials;
                // Materials are tried in renderer order and the first layer that owns one claims
                // the object, so a renderer joins at most one layer; null means no layer owns any
                // of its materials.
                foreach (var mat in objMats)
                {
                    foreach (var layerPair in this)
                    {
                        var layerType = layerPair.Key;
                        var layer = layerPair.Value;
                        if (layer.Materials.Contains(mat))
                        {
                            layer.GameObjects.Add(objRender.gameObject);
                            return layer;
                        }
                    }
                }
                return null;
            }

            public float Alpha = 1.0f;
        }

        public static float BIMAlpha
        {
            get
            {
                return m_bimLayers.Alpha;
            }
            set
            {
                m_bimLayers.Alpha = value;
                m_bimDisplayDirty = true;
            }
        }

        /// <summary>
        /// Uses Add on the static table, which throws if a layer key is already present.
        /// </summary>
        void Awake()
        {
            m_bimLayers.Alpha = 1.0f;
            m_bimLayers.Add(EBIMLayerType.Wall, new BIMLayerInfo(EBIMLayerType.Wall, Color.white, true));
            m_bimLayers.Add(EBIMLayerType.Door, new BIMLayerInfo(EBIMLayerType.Door, new Color(0.75f, 0.5f, 0.0f, 1.0f), true));
            m_bimLayers.Add(EBIMLayerType.Window, new BIMLayerInfo(EBIMLayerType.Window, new Color(0.7f, 0.1f, 0.0f, 1.0f), true));
        }

        protected override void OnPluginDataChange()
        {
            base.OnPluginDataChange();
        }

        private void OnSyncClick()
        {
            if (!ViewerNetworking.NetworkConnected)
            {
                Debug.LogError("Network Error!");
                return;
            }
        }

        public static bool GetBIMVisible(EBIMLayerType bimType)
        {
            if (m_bimLayers.TryGetValue(bimType, out var l))
            {
                return l.Visible;
            }

            // Unknown categories read as hidden; GetBIMColor likewise falls back to white.
            return false;
        }

        public static void SetBIMVisible(EBIMLayerType bimType, bool visible)
        {
            if (m_bimLayers.TryGetValue(bimType, out var l))
            {
                if (l.Visible != visible)
                {
                    l.Visible = visible;
                    m_bimDisplayDirty = true;
                }
            }
        }

        public static Color GetBIMColor(EBIMLayerType bimType)
        {
            if (m_bimLayers.TryGetValue(bimType, out var l))
            {
                return l.DisplayColor;
            }

            return Color.white;
        }

        public static void SetBIMColor(EBIMLayerType bimType, Color color)
        {
            if (m_bimLayers.TryGetValue(bimType, out var l))
            {
                l.DisplayColor = color;
            }

            // The flag is set even when the category has no layer.
            m_bimDisplayDirty = true;
        }

        void Update()
        {
            if (m_revitData == null)
                return;

            // Only a new, non-empty path starts work; seeing the same path again does nothing.
            if (!m_loading && !string.IsNullOrEmpty(m_revitData.ExportedViewPath) && m_revitData.ExportedViewPath != m_currentViewPath)
            {
                if(File.Exists(m_revitData.ExportedViewPath))
                {
                    // File.Exists returns false for the null path before the first load, so
                    // nothing is deleted then.
                    if (File.Exists(m_currentViewPath))
                    {
                        try
                        {
                            File.Delete(m_currentViewPath);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(ex.Message);
                        }
                    }

                    m_currentViewPath = m_revitData.ExportedViewPath;
                    Debug.Log($"load view:{m_revitData.ExportedViewPath}");
                    m_loading = true;
                    // TriLib calls OnObjViewLoad when the model is built, OnMaterialsLoad after
                    // its materials, and OnError on failure.
                    AssetLoader.LoadModelFromFile(m_currentViewPath, OnObjViewLoad, OnMaterialsLoad, OnProgress, OnError, null);
                }
                else
                {
                    // m_currentViewPath is left unchanged, so this branch repeats on each frame,
                    // clearing the view, until the file appears or the path changes.
                    ClearBIMView();
                }
            }

            // Runs every frame while plugin data exists, so changes from the static setters apply
            // even while a load is pending.
            UpdateBIMColor();
        }

        private void UpdateBIMColor()
        {
            if(m_bimDisplayDirty)
            {
                m_bimLayers.UpdateDisplay();

                m_bimDisplayDirty = false;
            }
        }

        private void OnError(IContextualizedError error)
        {
            Debug.LogError(error);
            m_loading = false;
        }

        private void OnProgress(AssetLoaderContext context, float arg2)
        {
        }

        private void OnMaterialsLoad(AssetLoaderContext context)
        {
            // Materials are re-sorted from scratch on each load; any material whose name is in
            // none of the three sets falls back to the wall layer.
            m_bimLayers.ClearMaterials();
            foreach (var m in context.LoadedMaterials.Values)
            {
                if (m_wallMaterialNames.Contains(m.name))
                {
                    m_bimLayers.AddMaterial(EBIMLayerType.Wall, m);
                }
                else if (m_doorMaterialNames.Contains(m.name))
                {
                    m_bimLayers.AddMaterial(EBIMLayerType.Door, m);
                }
                else if (m_windowMaterialNames.Contains(m.name))
                {
                    m_bimLayers.AddMaterial(EBIMLayerType.Window, m);
                }
                else
                {
                    m_bimLayers.AddMaterial(EBIMLayerType.Wall, m);
                }

                var clr = m.GetColor("_BaseColor");
                // Raises low alpha to 0.8, e.g. 0.5 becomes 0.8 while 0.9 is kept.
                if(clr.a < 0.8f)
                {
                    clr.a = 0.8f;
                    m.SetColor("_BaseColor", clr);
                }
            }

            // Reads m_currentLoadedView and the name sets that OnObjViewLoad fills, so that
            // callback must have run first for this load.
            m_bimLayers.ClearGameObjects();
            var bimLayer = LayerMask.NameToLayer("BIM");
            var renders = m_currentLoadedView.transform.GetComponentsInChildren<MeshRenderer>();
            if(renders != null && renders.Length > 0)
            {
                for(int i = 0; i < renders.Length; ++i)
                {
                    var r = renders[i];
                    r.gameObject.layer = bimLayer;
                    // Each renderer moves to the BIM render layer and joins whichever colour layer
                    // owns its first matching material.
                    m_bimLayers.AddGameObject(r);
                }
            }

            // The next Update applies layer colours, alpha and visibility to the newly sorted
            // materials and objects.
            m_bimDisplayDirty = true;
        }

        private void OnObjViewLoad(AssetLoaderContext context)
        {
            // Destroys the previous model and empties the name sets before the new names are
            // collected below.
            ClearBIMView();

            if (context.RootGameObject != null)
            {
                m_currentLoadedView = context.RootGameObject;
                // Keeps the world position while parenting, then resets rotation so the view
                // aligns with the container's axes.
                m_currentLoadedView.transform.SetParent(Main.LCCContainer, true);
                m_currentLoadedView.transform.localRotation = Quaternion.identity;

                var lccLayer = LayerMask.NameToLayer("LCC");

                var renders = m_currentLoadedView.transform.GetComponentsInChildren<MeshRenderer>();
                if (renders != null && renders.Length > 0)
                {
                    for (int i = 0; i < renders.Length; ++i)
                    {
                        var r = renders[i];
                        var mc = r.transform.GetComponent<MeshCollider>();
                        // Only renderers without a MeshCollider receive one, together with an
                        // LCCBoxColiderCliper.
                        if (mc == null)
                        {
                            r.transform.AddComponent<MeshCollider>();
                            r.transform.AddComponent<LCCBoxColiderCliper>();
                        }
                    }
                }
            }

            if(m_revitData.CurrentWalls != null)
            {
                foreach(var wall in m_revitData.CurrentWalls)
                {
                    m_wallMaterialNames.Add(wall.Replace(" ", "_"));
                }
            }

            if (m_revitData.CurrentDoors != null)
            {
                foreach (var door in m_revitData.CurrentDoors)
                {
                    m_doorMaterialNames.Add(door.Replace(" ", "_"));
                }
            }

            if (m_revitData.CurrentWindows != null)
            {
                foreach (var window in m_revitData.CurrentWindows)
                {
                    m_windowMaterialNames.Add(window.Replace(" ", "_"));
                }
            }

            // Lets Update watch for the next path change again.
            m_loading = false;
        }

        /// <summary>
        /// Leaves m_currentViewPath untouched; the layer sets keep their entries until the next
        /// material load clears them.
        /// </summary>
        private void ClearBIMView()
        {
            if(m_currentLoadedView != null)
            {
                Destroy(m_currentLoadedView);
            }
            m_currentLoadedView = null;

            m_wallMaterialNames.Clear();
            m_doorMaterialNames.Clear();
            m_windowMaterialNames.Clear();
        }
    }
}
