// Stand-in for the Unity engine (UnityEngine assets): TextAsset, textures, Sprite, Mesh, ScriptableObject, AssetBundle and Resources read from placeholder files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        internal TextAsset() : this(Array.Empty<byte>())
        {
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        /// <summary>The file's bytes (the same array each time).</summary>
        public byte[] bytes => m_Bytes;

    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        R8 = 63,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal static int BytesPerPixel(TextureFormat format)
        {
            return format == TextureFormat.R8 ? 1 : 4;
        }
    }

    /// <summary>A texture whose pixels are kept as raw bytes (nothing is uploaded).</summary>
    public class Texture2D : Texture
    {
        private byte[] m_Data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        private Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            // The buffer holds only the top level, since mipChain is ignored, whereas Unity's raw
            // data for a texture with a mip chain also holds the smaller levels after it.
            m_Data = new byte[Math.Max(0, width) * Math.Max(0, height) * BytesPerPixel(textureFormat)];
        }

        private TextureFormat format { get; set; }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            // Only byte is accepted here; Unity's GetRawTextureData<T> takes any struct type and
            // views the same bytes as that type.
            if (typeof(T) != typeof(byte))
            {
                throw new NotSupportedException("The stand-in keeps raw texture data as bytes.");
            }
            NativeArray<T> array = new NativeArray<T>();
            array.m_Array = (T[])(object)m_Data;
            return array;
        }

        /// <summary>Takes the size of PNG data (the pixels are not decoded: blank RGBA32 of that size).</summary>
        internal bool LoadImage(byte[] data)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data passes this check, and JPEG data gives false here, while Unity's
            // LoadImage also loads JPEG and fills the pixels.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(png))
            {
                return false;
            }
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            format = TextureFormat.RGBA32;
            m_Data = new byte[width * height * 4];
            return true;
        }
    }

    /// <summary>Image file loading (extension methods on Texture2D).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class Texture2DArray : Texture
    {
        /// <summary>
        /// The depth, format and mipChain arguments are ignored and no pixel storage is made,
        /// unlike Unity, whose Texture2DArray keeps its depth and a slice of data for each layer.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Count of Apply calls (stand-in state).</summary>
        public int ApplyCount { get; private set; }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            ApplyCount++;
        }
    }

    public class Sprite : Object
    {
    }

    /// <summary>Triangle mesh data (vertices, triangles, uv) with its bounds.</summary>
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private int[] m_Triangles = Array.Empty<int>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                int[] t = value ?? Array.Empty<int>();
                foreach (int i in t)
                {
                    if (i < 0 || i >= m_Vertices.Length)
                    {
                        throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    }
                }
                m_Triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            // The length is not checked against the vertex count, whereas Unity rejects a uv array
            // whose size differs from vertices with an error and keeps the old one.
            set => m_Uv = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone();
        }

        public Bounds bounds { get; private set; }

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        private void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Vertices and triangles without copies, for the physics stand-in.</summary>
        internal Vector3[] RawVertices => m_Vertices;

        internal int[] RawTriangles => m_Triangles;
    }

    public class ScriptableObject : Object
    {
        internal static ScriptableObject CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            ScriptableObject so = ctor != null ? (ScriptableObject)ctor.Invoke(null) : (ScriptableObject)RuntimeHelpers.GetUninitializedObject(type);
            so.name = "";
            return so;
        }
    }

    /// <summary>
    /// A placeholder asset bundle: its data is a text listing the bundle's asset names, one a line.
    /// Assets are blank, named after their file name (a ".shader" name gives a Shader, ".compute" a ComputeShader).
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly ConditionalWeakTable<byte[], string> s_SourceNames = new ConditionalWeakTable<byte[], string>();

        private readonly string[] m_Names;
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle(string[] names)
        {
            m_Names = names;
        }

        /// <summary>Remembers the name of a resource whose bytes become a bundle (the bundle is named after it).</summary>
        internal static void NoteSource(byte[] bytes, string name)
        {
            s_SourceNames.AddOrUpdate(bytes, name);
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0)
            {
                Debug.LogError("Failed to read data for the AssetBundle.");
                return null;
            }
            string[] names = Encoding.UTF8.GetString(binary)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToArray();
            AssetBundle bundle = new AssetBundle(names);
            bundle.name = s_SourceNames.TryGetValue(binary, out string source) ? source.ToLowerInvariant() : "";
            return bundle;
        }

        public string[] GetAllAssetNames() => (string[])m_Names.Clone();

        public T LoadAsset<T>(string name) where T : Object
        {
            string listed = m_Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(n), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase));
            if (listed == null)
            {
                return null;
            }
            if (!m_Loaded.TryGetValue(listed, out Object asset))
            {
                asset = MakeAsset(listed);
                m_Loaded[listed] = asset;
            }
            return asset as T;
        }

        private static Object MakeAsset(string assetName)
        {
            Object asset;
            switch (Path.GetExtension(assetName).ToLowerInvariant())
            {
                case ".shader":
                    asset = new Shader();
                    break;
                case ".compute":
                    asset = new ComputeShader();
                    break;
                case ".mat":
                    asset = new Material(new Shader());
                    break;
                default:
                    asset = new TextAsset();
                    break;
            }
            asset.name = Path.GetFileNameWithoutExtension(assetName);
            return asset;
        }
    }

    /// <summary>
    /// Resources.Load reads placeholder files from the "Resources" folder beside the running program
    /// (AppContext.BaseDirectory/Resources, sub-folders as in the name): a .bytes/.txt (or extension-less)
    /// file is a TextAsset; a .prefab file (or a .txt file loaded as a GameObject) lists the component type
    /// names of the prefab's root, one a line; other asset types give a blank asset. A missing file gives null.
    /// The same name and type give the same object each time.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        internal static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        private static Object Load(string path, Type systemTypeInstance)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null)
                {
                    return cached;
                }
                string file = FindFile(path, systemTypeInstance);
                if (file == null)
                {
                    return null;
                }
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset != null)
                {
                    asset.name = Path.GetFileName(path);
                    s_Cache[(path, systemTypeInstance)] = asset;
                }
                return asset;
            }
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => ObjectRegistry.FindAll<T>().ToArray();

        internal static void ResetCache()
        {
            lock (s_Cache)
            {
                s_Cache.Clear();
            }
        }

        private static string FindFile(string path, Type type)
        {
            string full = Path.Combine(Folder, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full);
            string stem = Path.GetFileName(full);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string[] candidates = Directory.GetFiles(dir)
                .Where(f => Path.GetFileName(f) == stem || Path.GetFileNameWithoutExtension(f) == stem)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f)
                .ToArray();
            if (candidates.Length == 0)
            {
                return null;
            }
            if (type == typeof(GameObject))
            {
                return candidates.FirstOrDefault(f => f.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) ?? candidates[0];
            }
            return candidates[0];
        }

        private static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (type == typeof(GameObject) || (type == typeof(Object) && ext == ".prefab"))
            {
                return LoadPrefab(file);
            }
            if (type == typeof(TextAsset) || (type == typeof(Object) && (ext == ".bytes" || ext == ".txt" || ext == "" || ext == ".json")))
            {
                byte[] bytes = File.ReadAllBytes(file);
                AssetBundle.NoteSource(bytes, Path.GetFileNameWithoutExtension(file));
                return new TextAsset(bytes);
            }
            // An untyped load of any other extension, an image for example, gives null here, while
            // Unity's Resources.Load(path) returns the asset the file was imported as.
            if (type == typeof(Object))
            {
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                SerializedFieldFiller.Fill(so);
                return so;
            }
            return SerializedFieldFiller.BlankAsset(type);
        }

        /// <summary>A prefab asset (outside the scene) whose root carries the listed components.</summary>
        private static GameObject LoadPrefab(string file)
        {
            GameObject go = new GameObject(Path.GetFileNameWithoutExtension(file));
            go.m_IsAsset = true;
            foreach (string line in File.ReadAllLines(file))
            {
                string typeName = line.Trim();
                if (typeName.Length == 0 || typeName.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                Type t = FindType(typeName);
                if (t == null)
                {
                    Debug.LogError($"Resources: component type '{typeName}' of {Path.GetFileName(file)} not found.");
                    continue;
                }
                go.AddComponent(t);
            }
            return go;
        }

        /// <summary>A component type by full or short name across the loaded assemblies.</summary>
        private static Type FindType(string typeName)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(typeName, false);
                if (t != null)
                {
                    return t;
                }
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(x => x != null).ToArray();
                }
                Type t = types.FirstOrDefault(x => x.Name == typeName && typeof(Component).IsAssignableFrom(x));
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
