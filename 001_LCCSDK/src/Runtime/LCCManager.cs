/*
 * Sets up and drives a splat renderer. Awake reuses an already loaded AssetBundle whose name
 * contains "shader", or loads a platform-specific one from the bytes of a Resources TextAsset.
 * Start attaches a CameraDraw to the main camera, sets the colour-space keyword, starts a refresh
 * coroutine that runs once per second and builds a WatermarkManager from a shader in that bundle.
 * LateUpdate asks RenderSystem.Instance to render the main camera and each enabled extra camera.
 * The field hasLoadAB is also the Enable flag, so a failed bundle load, OnDisable or the setter
 * switches off rendering, raycasts and renderer lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;

namespace RensaVia
{
    [ExecuteInEditMode]
    [DefaultExecutionOrder(5)]
    public partial class LCCManager : MonoBehaviour
    {
        /// <summary>
        /// Passed to WatermarkManager only when its trimmed length is at least 50 characters.
        /// </summary>
        [SerializeField, TextArea(3, 5)] private string m_AppKey;
        AssetBundle bundle;
        List<Camera> mCams;
        Camera cam;
        WatermarkManager mWatermarkManager;
        Shader shader;
        bool isSuppressed;
        /// <summary>
        /// Starts true and is the backing field for Enable. It turns false when no bundle can be
        /// found or loaded.
        /// </summary>
        bool hasLoadAB = true;

        /// <summary>
        /// Only a default: LoadShaderBundle overwrites it for each platform.
        /// </summary>
        string shaderName = "shader_StandaloneWindows64";  

        public void SetEditorMode(bool _isEditor)
        {
            Config.ForceLowQuality = _isEditor;
        }

        public void SetAECMode(bool _aec)
        {
            Config.EnableDebugOverlay = _aec;
        }

        public void SetAutoFov(bool _auto)
        {
            GlobalParam.IsCacheEnabled = _auto;
        }
        

        /// <summary>
        /// Values outside 0 to 50,000,000 are logged and ignored. For example, 60,000,000 leaves
        /// Config.PrimaryBudgetBytes unchanged, while both 0 and 50,000,000 are accepted.
        /// </summary>
        public void SetMaxRenderSplat(int _count)
        {
            if (_count < 0 || _count > 50000000)
            {
                Debug.Log("splat count cannot smaller than 0 or bigger than 50 million");
                return;
            }
            　Config.PrimaryBudgetBytes = _count;
        }

        public void SetFOV(int _width,int _height,float _verticalFov, float _aspect)
        {
            RenderSystem.Instance.DrawRenderersG(_width,_height,_verticalFov,_aspect);
        }

        /// <summary>
        /// A camera that is already listed is skipped, so GlobalParam.MaxConcurrentLoads rises once
        /// for each distinct camera. Adding the same camera twice increments it once, and
        /// RemoveCamera decrements only for a listed camera.
        /// </summary>
        public void AddCamera(Camera _cam)
        {
            if(! mCams.Contains(_cam))
            {
                GlobalParam.MaxConcurrentLoads = GlobalParam.MaxConcurrentLoads + 1;
                mCams.Add(_cam);
            }
        }

        public void RemoveCamera(Camera _cam)
        {
            if(mCams.Contains(_cam))
            {
                mCams.Remove(_cam);
                GlobalParam.MaxConcurrentLoads = GlobalParam.MaxConcurrentLoads - 1;
            }
        }

        /// <summary>
        /// Uses the first loaded bundle whose name contains "shader", or falls back to
        /// LoadShaderBundle. When Enable is false it returns null and leaves gameObject null.
        /// Otherwise it creates a new "LCCRenderer" GameObject and builds the Renderer on its
        /// transform, passing the bundle by ref.
        /// </summary>
        public Renderer GetRender(out GameObject gameObject)
        {
            gameObject = null;
            AssetBundle[] objArray = Resources.FindObjectsOfTypeAll<AssetBundle>();
            if (objArray != null)
            {
                foreach(AssetBundle ab in objArray)
                {
                    if (ab.name.Contains("shader"))
                    {
                        bundle = ab;
                        break;
                    }
                }
            }
            // A failed load clears hasLoadAB, which disables the whole manager through Enable and
            // not just this call.
            if(bundle == null && ! LoadShaderBundle())
            {
                hasLoadAB = false;
            }
            if(! hasLoadAB)
            {
                return null;
            }
            gameObject = new GameObject("LCCRenderer");
            return new Renderer(gameObject.GetComponent<Transform>(),ref bundle,this);
        }

        /// <summary>
        /// Does the same bundle lookup as the other overload, but builds the Renderer on the
        /// caller's transform instead of creating a GameObject.
        /// </summary>
        public Renderer GetRender(Transform _transform)
        {
            AssetBundle[] objArray = Resources.FindObjectsOfTypeAll<AssetBundle>();
            if (objArray != null)
            {
                foreach(AssetBundle ab in objArray)
                {
                    if (ab.name.Contains("shader"))
                    {
                        bundle = ab;
                        break;
                    }
                }
            }
            if(bundle == null && ! LoadShaderBundle())
            {
                hasLoadAB = false;
            }
            if(! hasLoadAB)
            {
                return null;
            }
            return new Renderer(_transform,ref bundle,this);
        }

        void Awake()
        {
            // The list must exist before AddCamera, LateUpdate or OnDestroy touch it.
            mCams = new List<Camera>();
            AssetBundle[] objArray = Resources.FindObjectsOfTypeAll<AssetBundle>();
            if(objArray!=null)
            {
                foreach(AssetBundle ab in objArray)
                {
                    if(ab.name.Contains("shader"))
                    {
                        bundle = ab;
                        break;
                    }
                }
            }
            if(bundle==null && !LoadShaderBundle())
            {
                hasLoadAB=false;
            }
            // Stays null until Start calls InitWatermark, and the Notify methods check for that.
            mWatermarkManager=null;
        }

        void Start()
        {
            // Later code uses this camera for the main render pass, for screen-point raycasts and
            // in the refresh loop.
            cam = Camera.main;

            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11)
            {
                Camera.main.allowHDR = true;
			}
            // The global _LINEAR keyword follows the project's colour space, so the shaders can
            // tell linear from gamma.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                Shader.EnableKeyword("_LINEAR");
			}
            else
            {
                Shader.DisableKeyword("_LINEAR");
            }

            // The coroutine runs its first pass now, before InitWatermark has set shader. That
            // first pass therefore only calls UpdatePlatformStateC.
            StartCoroutine(RefreshLoop());
            // On both branches SetOwner(this) is called, so the camera's CameraDraw refers back to
            // this manager.
            if (cam.gameObject.GetComponent<CameraDraw>() == null)
            {
                cam.gameObject.AddComponent<CameraDraw>().SetOwner(this);
            }
            else
            {
                cam.gameObject.GetComponent<CameraDraw>().SetOwner(this);
            }

            InitWatermark();
        }

        /// <summary>
        /// Once per second, while enabled and not suppressed, this updates platform state. Once the
        /// watermark shader is loaded, it also re-adds CameraDraw to cam if it was removed, or
        /// re-enables it if it was disabled.
        /// </summary>
        IEnumerator RefreshLoop()
        {
            while (true)
            {
                if (Enable && !isSuppressed)
                {
                    RenderSystem.Instance.UpdatePlatformStateC();
                    if (shader != null)
                    {
                        CameraDraw cd = cam.gameObject.GetComponent<CameraDraw>();
                        if (cd == null)
                        {
                            cam.gameObject.AddComponent<CameraDraw>().SetOwner(this);
                        }
                        else if (!cd.isActiveAndEnabled)
                        {
                            cd.enabled = true;
                        }
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// The main camera is rendered first, then the extra cameras in insertion order, skipping
        /// disabled ones. Nothing is drawn while Enable is false.
        /// </summary>
        void LateUpdate()
        {
            if(Enable)
            {
                RenderSystem.Instance.RenderForCameraD(cam);
                foreach(Camera c in mCams)
                {
                    if (c.enabled)
                    {
                        RenderSystem.Instance.RenderForCameraD(c);
                    }
                }
            }
        }

        /// <summary>
        /// Disabling the component clears Enable, and re-enabling sets it again. Rendering,
        /// raycasts and GetAllRenderers stop only in between.
        /// </summary>
        void OnDisable()
        {
            hasLoadAB = false;
        }

        void OnEnable()
        {
            hasLoadAB = true;
        }

        /// <summary>
        /// Disposes the renderers held by the RenderSystem singleton and forgets the extra cameras.
        /// </summary>
        void OnDestroy()
        {
            RenderSystem.Instance.DisposeRendererSetB();
            mCams.Clear();
        }

        /// <summary>
        /// Linux, WebGL and any other platform not listed keep the Windows name. On success the
        /// bundle field holds the parsed bundle. The method returns false with a logged error if
        /// the TextAsset is missing or its bytes do not load as a bundle.
        /// </summary>
        private bool LoadShaderBundle()
        {
            shaderName = "shader_StandaloneWindows64";
            if (Application.platform == RuntimePlatform.Android)
            {
                shaderName = "shader_Android";
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                shaderName = "shader_IOS";
            }
            else if (Application.platform == RuntimePlatform.VisionOS)
            {
                shaderName = "shader_VisionOS";
            }
            else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
            {
                shaderName = "shader_StandaloneOSX";
            }
            TextAsset bundleAsst = Resources.Load(shaderName) as TextAsset;
            if (bundleAsst == null)
			{
                Debug.LogError(shaderName + " is missing !");
                return false;
			}
            bundle = AssetBundle.LoadFromMemory(bundleAsst.bytes);
            if (bundle == null)
            {
                Debug.LogError("parse " + shaderName + " error !");
                return false;
			}
			return true;
		}

        public bool Raycast(Vector3 mousePos, out HitResult _finalResult, float _maxDistance = 70f)
        {
            // Config.MaxPercent is stored only when the distance differs from it and lies strictly
            // between 1 and 1000. This runs even when the manager is disabled. A value of 1 or
            // 1000 is still passed to the raycast but is not stored.
            if(_maxDistance != Config.MaxPercent && _maxDistance > 1 && _maxDistance < 1000)
            {
                Config.MaxPercent = _maxDistance;
            }
            // Assigned before the Enable check so the out parameter has a value on every path.
            _finalResult = default;
            if(! Enable)
            {
                return false;
            }
            // Turns the screen position into a ray through the main camera captured in Start.
            Ray ray = cam.ScreenPointToRay(mousePos);
            return RenderSystem.Instance.RaycastAny(ray, out _finalResult, _maxDistance);
        }

        /// <summary>
        /// Takes a world-space ray directly, so no camera is involved.
        /// </summary>
        public bool Raycast(Ray _ray, out HitResult _finalResult, float _maxDistance = 70f)
        {
            if(_maxDistance != Config.MaxPercent && _maxDistance > 1 && _maxDistance < 1000)
            {
                Config.MaxPercent = _maxDistance;
            }
            _finalResult = default;
            if(! Enable)
            {
                return false;
            }
            return RenderSystem.Instance.RaycastAny(_ray, out _finalResult, _maxDistance);
        }
        
        /// <summary>
        /// Has no distance limit and hits against meshes through RaycastMeshSeventh.
        /// </summary>
        public bool RaycastMesh(Vector3 mousePos, out HitResult _finalResult)
        {
            _finalResult = default;
            if(! Enable)
            {
                return false;
            }
            Ray ray = cam.ScreenPointToRay(mousePos);
            return RenderSystem.Instance.RaycastMeshSeventh(ray, out _finalResult);
        }

        /// <summary>
        /// Returns null when disabled, not an empty list. Otherwise it returns the list built by
        /// RenderSystem.
        /// </summary>
        public List<Renderer> GetAllRenderers()
        {
            if(! Enable)
            {
                return null;
            }
            return RenderSystem.Instance.CopyRendererListJ();
        }

        /// <summary>
        /// Only reads or writes hasLoadAB, so setting it to true re-enables the manager without
        /// checking the bundle.
        /// </summary>
        public bool Enable
        {
            get { return hasLoadAB; }
            set { hasLoadAB = value; }
        }

        /// <summary>
        /// The shader == null guard keeps the first asset whose lower-cased name ends in
        /// "watermark.shader". If none is found, a warning is logged, the watermark manager stays
        /// null and the refresh loop never touches CameraDraw.
        /// </summary>
        private void InitWatermark()
        {
            if (bundle != null)
            {
                string[] names = bundle.GetAllAssetNames();
                foreach (string name in names)
                {
                    if (shader == null && name.ToLower().EndsWith("watermark.shader"))
                    {
                        shader = bundle.LoadAsset<Shader>(name);
                    }
                }
            }
            if (shader == null)
			{
                Debug.LogWarning("watermark shader is null !");
                return;
			}
            // A null key, or one shorter than 50 characters after trimming, falls back to the
            // constructor that takes only the shader.
            if (m_AppKey != null && m_AppKey.Trim().Length >= 50)
			{
			    mWatermarkManager = new WatermarkManager(shader, m_AppKey);
			}
			else
			{
			    mWatermarkManager = new WatermarkManager(shader);
			}
        }

        /// <summary>
        /// These three methods forward to the watermark manager and do nothing before
        /// InitWatermark, or when it found no shader.
        /// </summary>
        internal void NotifyWatermarkUpdate()
        {
            if (mWatermarkManager != null)
            {
                mWatermarkManager.RenderWatermarkSlot2();
            }
        }

        internal void NotifyWatermarkRefresh()
        {
            if (mWatermarkManager != null)
            {
                mWatermarkManager.RenderWatermarkBack();
            }
        }

        internal void NotifyWatermark()
        {
            if (mWatermarkManager != null)
			{
			    mWatermarkManager.RenderWatermarkCenter();
			}
        }

        /// <summary>
        /// All five setters write the same isSuppressed flag. Setting it true pauses the refresh
        /// loop body, while LateUpdate keeps rendering.
        /// </summary>
        internal void SetSuppressFlag(bool value)
        {
            isSuppressed = value;
        }

        internal void SetSuppressValue(bool value)
        {
            isSuppressed = value;
        }

        internal void SetInternalSuppress(bool value)
        {
            isSuppressed = value;
        }

        internal void SetEditorFlagInternal(bool value)
        {
            isSuppressed = value;
        }

        internal void SetInternalSuppressAlt(bool value)
        {
            isSuppressed = value;
        }
    }
}
