using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using TriLibCore.Extensions;
using DordaTra;
using DordaTra.AIInteract;
#if !UNITY_EDITOR && (UNITY_IOS || UNITY_ANDROID)
using LCCSDK;
#endif

public class UIFilterPanel : UIPanel
{
    [Serializable]
    private class BIMLayer
    {
        public EBIMLayerType Type;
        public Toggle Toggle;
        public Button Button;
        public Image ColorIcon;
    }

    [SerializeField] Toggle m_lccToggleAll;
    [SerializeField] Toggle m_bimToggleAll;
    [SerializeField] LCCLayersResource m_lccLayerResource;
    [SerializeField] RectTransform m_lccLayerContainer;
    [SerializeField] List<BIMLayer> m_bimLayers;
    [SerializeField] Slider m_bimAlphaSlider;
    [SerializeField] Text m_bimAlphaDisplay;
    [SerializeField] UIColorPicker m_colorPicker;

    private Dictionary<ELCCLayer, (LCCLayersResource.LCCLayerSetting setting, UILCCLayer layer)> m_lccLayers = new Dictionary<ELCCLayer, (LCCLayersResource.LCCLayerSetting setting, UILCCLayer layer)>();
    private bool m_lccLayerDirty = false;
    private BIMLayer m_currentEditingBIMLayer;

    private UIToolBarCommand m_filterCommand => UIManager.ToolBar.FilterCommand;

    private void OnEnable()
    {
        m_colorPicker.OnColorChange += OnColorChange;
        Main.OnRevitPluginDataChanged += OnPluginDataChange;
    }
    private void OnDisable()
    {
        m_colorPicker.OnColorChange -= OnColorChange;
        Main.OnRevitPluginDataChanged -= OnPluginDataChange;
    }

    private void OnPluginDataChange()
    {
        m_lccLayerDirty = true;
    }

    protected override void Start()
    {
        base.Start();
        m_filterCommand.SetClickHandler(ToggleUIFilterVisible);
        InitAllLCCLayers();
        InitAllBIMLayers();
        m_currentEditingBIMLayer = null;

        CameraManager.OnViewTypeUpdate += () => { m_lccLayerDirty = true; };
    }

    private void OnColorChange(Color newColor)
    {
        if (m_currentEditingBIMLayer != null) {
            m_currentEditingBIMLayer.ColorIcon.color = newColor;
            RevitBIMManager.SetBIMColor(m_currentEditingBIMLayer.Type, newColor);
        }
    }

    private void ToggleUIFilterVisible()
    {
        m_filterCommand.Activated = Visible = !Visible;
    }

    private void InitAllLCCLayers()
    {
        if (m_lccLayerResource == null || m_lccLayerResource.Layers == null) { return; }
        LCCLayersResource.Instance = m_lccLayerResource;

        foreach (LCCLayersResource.LCCLayerSetting layer in m_lccLayerResource.Layers) {
            layer.Visible = true;
        }

        m_lccLayerDirty = true;
    }

    private void UpdateLCCLayers()
    {
        if (m_lccLayerResource == null || m_lccLayerResource.Layers == null || m_lccLayerResource.UILCCLayerPrefab == null) { return; }

        // create UILCCLayers
        if (m_lccLayers.Count == 0) {
            foreach (var layer in m_lccLayerResource.Layers) {
                var uiLayer = GameObject.Instantiate(m_lccLayerResource.UILCCLayerPrefab.gameObject, m_lccLayerContainer).GetComponent<UILCCLayer>();
                uiLayer.Icon.sprite = layer.Icon;
                uiLayer.Label.text = layer.Name;
                m_lccLayers.Add(layer.Layer, (layer, uiLayer));
            }
        }

        // register ui events
        bool isOnAll = false;
        foreach (var kv in m_lccLayers) {
            var setting = kv.Value.setting;
            var uiLayer = kv.Value.layer;
            uiLayer.Toggle.onValueChanged.RemoveAllListeners();
            uiLayer.Toggle.isOn = setting.Visible;
            uiLayer.Toggle.onValueChanged.AddListener((bool val) => {
                setting.Visible = val;
                m_lccLayerDirty = true;
            });

            if (setting.Visible == false) {
                isOnAll = true;
            }
        }
        m_lccToggleAll.onValueChanged.RemoveAllListeners();
        m_lccToggleAll.isOn = !isOnAll;
        m_lccToggleAll.onValueChanged.AddListener((bool val) => {
            foreach (var setting in m_lccLayerResource.Layers) {
                setting.Visible = val;
            }
            m_lccLayerDirty = true;
        });

        // apply layer visible
        UpdateLayerVisibles();
        m_lccLayerDirty = false;
    }

    private void Update()
    {
        if (m_lccLayerDirty) {
            UpdateLCCLayers();
        }
    }

    private void UpdateLayerVisibles()
    {
        if (AIInteractManager.AIDataValid == false) {
            return;
        }

        List<Matrix4x4> clipMatrix = new List<Matrix4x4>();
        Func<List<HoverableInstance>, bool> getClipMatrix = instances =>
        {
            if (instances != null && instances.Count > 0) {
                foreach (HoverableInstance hoverble in instances) {
                    OBBInstance obb = hoverble as OBBInstance;
                    Matrix4x4 worldMatrix = obb.WorldMatrix;

                    if (obb.Category == HoverableInstance.ECategory.Window || obb.Category == HoverableInstance.ECategory.Door) {
                        Vector3 scale = worldMatrix.GetMatrixScale();
                        scale.Set(scale.x, Mathf.Max(scale.y, 0.5f), scale.z);
                        worldMatrix.SetTRS(worldMatrix.GetMatrixPosition(), worldMatrix.GetMatrixRotation(), scale);
                    }

                    clipMatrix.Add(worldMatrix.inverse);
                }
                return true;
            }
            return false;
        };

        bool doorLayerApplied = false;
        bool windowLayerApplied = false;
        foreach (var kv in m_lccLayers) {
            var setting = kv.Value.setting;
            var layer = setting.Layer;
            bool visible = !setting.Visible;
            
            // !important - attention!
            // ceiling layer in ortho camera should be visible always, otherwise floor pollution may occur
            if (!visible && layer == ELCCLayer.Ceilling) {
                if (CameraManager.CurrentMainViewType == ECameraType.TopCameraOrth || CameraManager.CurrentMainViewType == ECameraType.FreeSideCameraOrth) {
                    visible = true;
                }
            }

            float wallThickness = 0.5f;
            if (visible) {
                // Horizontal
                if (layer == ELCCLayer.Ceilling) {
                    float height = AIInteractManager.HeightInfo.Ceiling;
                    Matrix4x4 matrix = Matrix4x4.identity;
                    matrix.SetTRS(Vector3.up * height, Quaternion.identity, new Vector3(1000, 1, 1000));
                    matrix = matrix.inverse;
                    clipMatrix.Add(matrix);
                } else if (layer == ELCCLayer.Ground) {
                    float height = AIInteractManager.HeightInfo.Ground;
                    Matrix4x4 matrix = Matrix4x4.identity;
                    matrix.SetTRS(Vector3.up * height, Quaternion.identity, new Vector3(1000, 1, 1000));
                    clipMatrix.Add(matrix.inverse);
                }
                // Vertical
                else if (layer == ELCCLayer.Walls) {
                    List<HoverableInstance> walls = HoverableInstance.All.FindAll(obb => obb is WallInstance && obb.Category == HoverableInstance.ECategory.Wall);
                    foreach (WallInstance wall in walls) {
                        Vector3 position = wall.Center;
                        Quaternion rotation = Quaternion.LookRotation((wall.End - wall.Start).normalized);
                        Vector3 scale = new Vector3(wallThickness, AIInteractManager.HeightInfo.Height, (wall.End - wall.Start).magnitude);
                        Matrix4x4 matrix = Matrix4x4.TRS(position, rotation, scale);
                        clipMatrix.Add(matrix.inverse);
                    }

                    if (doorLayerApplied == false) {
                        var doors = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Door);
                        getClipMatrix.Invoke(doors);
                        doorLayerApplied = true;
                    }

                    if (windowLayerApplied == false) {
                        var windows = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Window);
                        getClipMatrix.Invoke(windows);
                        windowLayerApplied = true;
                    }
                }

                // Category
                else if (layer == ELCCLayer.Desk) {
                    var tables = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Table);
                    getClipMatrix.Invoke(tables);
                }
                else if (layer == ELCCLayer.Door && doorLayerApplied == false) {
                    var doors = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Door);
                    getClipMatrix.Invoke(doors);
                    doorLayerApplied = true;
                }
                else if (layer == ELCCLayer.Windows && windowLayerApplied == false) {
                    var windows = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Window);
                    getClipMatrix.Invoke(windows);
                    windowLayerApplied = true;
                }
                else if (layer == ELCCLayer.Chair) {
                    var chairs = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Chair);
                    getClipMatrix.Invoke(chairs);
                }
                else if (layer == ELCCLayer.Others) {
                    var others = HoverableInstance.All.FindAll(obb => obb.Category == HoverableInstance.ECategory.Others);
                    getClipMatrix.Invoke(others);
                }
            }
        }

        if (clipMatrix.Count > 128) {
            Debug.LogError("too many clip matrixes!!");
            clipMatrix.RemoveRange(128, clipMatrix.Count - 128);
        }
        Main.SetClipBoxs(this, clipMatrix);
    }

    private void InitAllBIMLayers()
    {
        m_bimAlphaDisplay.text = $"{(int)(RevitBIMManager.BIMAlpha * 100f)}%";
        m_bimAlphaSlider.value = RevitBIMManager.BIMAlpha;
        m_bimAlphaSlider.onValueChanged.RemoveAllListeners();
        m_bimAlphaSlider.onValueChanged.AddListener(OnBIMAlphaAdjust);

        // init bim layers' value and button callbacks
        bool isOnAll = true;
        if (m_bimLayers != null) {
            foreach (var layer in m_bimLayers) {
                layer.Toggle.isOn = RevitBIMManager.GetBIMVisible(layer.Type);
                layer.ColorIcon.color = RevitBIMManager.GetBIMColor(layer.Type);
                layer.Toggle.onValueChanged.AddListener((bool val) =>
                {
                    RevitBIMManager.SetBIMVisible(layer.Type, val);

                    bool isOn = m_bimLayers.Find(l => l.Toggle.isOn == false) != null;
                    m_bimToggleAll.onValueChanged.RemoveAllListeners();
                    m_bimToggleAll.isOn = !isOn;
                    m_bimToggleAll.onValueChanged.AddListener(ToggleAllBIMLayers);

                    m_lccLayerDirty = true;
                });
                layer.Button.onClick.RemoveAllListeners();
                layer.Button.onClick.AddListener(() =>
                {
                    m_currentEditingBIMLayer = layer;
                    OnColorPickerClick(layer);
                });

                if (layer.Toggle.isOn == false) {
                    isOnAll = false;
                }
            }
        }
        m_bimToggleAll.isOn = isOnAll;
        m_bimToggleAll.onValueChanged.AddListener(ToggleAllBIMLayers);
    }

    private void OnColorPickerClick(BIMLayer layer)
    {
        m_colorPicker.InitColor(layer.ColorIcon.color);
        m_colorPicker.Visible = true;
    }

    private void OnBIMAlphaAdjust(float val)
    {
        RevitBIMManager.BIMAlpha = val;
        m_bimAlphaDisplay.text = $"{(int)(val * 100)}%";
    }

    private void ToggleAllBIMLayers(bool isOn)
    {
        foreach (var layer in m_bimLayers) {
            layer.Toggle.isOn = isOn;
            RevitBIMManager.SetBIMVisible(layer.Type, isOn);
        }
        m_lccLayerDirty = true;
    }
}
