// Stand-in for the Unity engine (UnityEngine scenes and prefabs): fills serialized references the way a scene would, and Object.Instantiate.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Scenes and prefabs are not written, so before Awake every null serialized reference field
    /// ([SerializeField] or public, declared in the project's classes) is given what a scene would hold:
    /// - a Component field: a child GameObject named after the field, carrying that component (filled the
    ///   same way, down to <see cref="MaxDepth"/> levels);
    /// - a GameObject field: an empty child named after the field;
    /// - a Component or GameObject field whose name contains "prefab": a prefab asset instead of a child
    ///   (a GameObject outside the scene: no messages run; Object.Instantiate makes scene copies); the
    ///   children made for a prefab's own fields belong to the prefab;
    /// - under a UI object (a RectTransform) the children are UI objects too;
    /// - an asset field (Texture2D, Sprite, Material, Shader, Mesh, ScriptableObject...): a blank instance;
    /// - a [Serializable] plain class: a new instance, its own fields filled the same way;
    /// - List&lt;T&gt; and arrays: empty, strings: "", as the engine's serializer gives; numbers keep their values.
    /// </summary>
    internal static class SerializedFieldFiller
    {
        internal const int MaxDepth = 3;

        [ThreadStatic]
        private static int s_Depth;

        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static void Fill(MonoBehaviour mb)
        {
            FillObject(mb, mb.GetType(), mb.gameObject, IsAsset(mb.gameObject));
        }

        internal static void Fill(ScriptableObject so)
        {
            FillObject(so, so.GetType(), null, true);
        }

        private static bool IsAsset(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (t.gameObject.m_IsAsset)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Serialized fields: public or [SerializeField], not static/readonly/[NonSerialized], declared in project types.</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t.Assembly != s_EngineAssembly && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static void FillObject(object target, Type type, GameObject owner, bool asset)
        {
            if (s_Depth >= MaxDepth)
            {
                return;
            }
            s_Depth++;
            try
            {
                foreach (FieldInfo f in SerializedFields(type))
                {
                    if (f.GetValue(target) != null)
                    {
                        continue;
                    }
                    object value = MakeValue(f.FieldType, f.Name, owner, asset);
                    if (value != null)
                    {
                        f.SetValue(target, value);
                    }
                }
            }
            finally
            {
                s_Depth--;
            }
        }

        private static object MakeValue(Type ft, string fieldName, GameObject owner, bool asset)
        {
            if (ft == typeof(string))
            {
                return "";
            }
            if (ft.IsArray)
            {
                return ft.GetArrayRank() == 1 ? Array.CreateInstance(ft.GetElementType(), 0) : null;
            }
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(ft);
            }
            if (ft.IsValueType || ft.IsInterface || typeof(Delegate).IsAssignableFrom(ft))
            {
                return null;
            }
            bool prefab = asset || fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ft == typeof(GameObject))
            {
                return MakeGameObject(fieldName, owner, prefab, null);
            }
            if (typeof(Component).IsAssignableFrom(ft))
            {
                if (ft.IsAbstract)
                {
                    return null;
                }
                GameObject go = MakeGameObject(fieldName, owner, prefab, ft);
                return go.GetComponent(ft);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(ft))
            {
                if (ft.IsAbstract)
                {
                    return null;
                }
                ScriptableObject so = ScriptableObject.CreateInstance(ft);
                so.name = fieldName;
                Fill(so);
                return so;
            }
            if (typeof(Object).IsAssignableFrom(ft))
            {
                Object blank = BlankAsset(ft);
                if (blank != null)
                {
                    blank.name = fieldName;
                }
                return blank;
            }
            if (IsSerializableClass(ft))
            {
                object instance = NewPlain(ft);
                FillObject(instance, ft, owner, asset);
                return instance;
            }
            return null;
        }

        private static bool IsSerializableClass(Type t)
        {
            if (!t.IsClass || t.IsAbstract || t.IsGenericTypeDefinition || !t.IsDefined(typeof(SerializableAttribute), false))
            {
                return false;
            }
            // the engine serializes the project's classes (and its own event classes), not the framework's collections
            string ns = t.Namespace ?? "";
            return !(ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal));
        }

        private static object NewPlain(Type t)
        {
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>
        /// A child of the owner (scene), or a prefab asset outside the scene, carrying the component;
        /// under a UI owner (a RectTransform) it is UI too.
        /// </summary>
        private static GameObject MakeGameObject(string name, GameObject owner, bool prefab, Type component)
        {
            GameObject go = new GameObject(name);
            if (owner != null && owner.transform is RectTransform)
            {
                go.AddComponentNoMessages(typeof(RectTransform));
            }
            if (prefab && (owner == null || !IsAsset(owner)))
            {
                go.m_IsAsset = true;
            }
            else if (owner != null)
            {
                go.transform.SetParent(owner.transform, false);
            }
            if (component != null)
            {
                go.AddComponent(component);
            }
            return go;
        }

        /// <summary>Blank asset of an engine asset type (a texture field gets a small texture).</summary>
        internal static Object BlankAsset(Type t)
        {
            if (t == typeof(Texture) || t == typeof(Texture2D))
            {
                return new Texture2D(1, 1);
            }
            if (t == typeof(Material))
            {
                return new Material(new Shader());
            }
            if (t.IsAbstract)
            {
                return null;
            }
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? (Object)ctor.Invoke(null) : null;
        }
    }

    /// <summary>
    /// Object.Instantiate: a copy of the object and its children with the same component types, values and references
    /// (to the copies inside the hierarchy); what is still empty is filled as AddComponent fills.
    /// </summary>
    internal static class Instantiation
    {
        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNullOrDestroyed(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return CloneGameObject(go, parent, worldPositionStays, position, rotation);
            }
            if (original is Component comp)
            {
                GameObject copy = CloneGameObject(comp.gameObject, parent, worldPositionStays, position, rotation);
                Component[] same = Array.FindAll(comp.gameObject.GetComponents<Component>(), c => c.GetType() == comp.GetType());
                Component[] copies = Array.FindAll(copy.GetComponents<Component>(), c => c.GetType() == comp.GetType());
                int index = Array.IndexOf(same, comp);
                return copies[Math.Max(0, Math.Min(index, copies.Length - 1))];
            }
            Object asset = original.CloneAsset();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            // the whole hierarchy is copied; references to objects inside it point to their copies
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            List<(Component source, Component copy)> pairs = new List<(Component, Component)>();
            GameObject go = CopyTree(original, parent, worldPositionStays, position, rotation, copies, pairs);
            go.name = original.name + "(Clone)";
            foreach ((Component source, Component copy) in pairs)
            {
                CopyValues(source, copy, copies);
                if (copy is Behaviour b && source is Behaviour sb)
                {
                    b.m_Enabled = sb.m_Enabled;
                }
            }
            foreach ((Component source, Component copy) in pairs)
            {
                if (copy is MonoBehaviour mb)
                {
                    SerializedFieldFiller.Fill(mb);
                }
            }
            go.SetActive(original.activeSelf);
            return go;
        }

        /// <summary>A copy of the object and its children with the same component types; the root stays inactive.</summary>
        private static GameObject CopyTree(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation,
            Dictionary<Object, Object> copies, List<(Component source, Component copy)> pairs)
        {
            GameObject go = new GameObject(original.name);
            go.layer = original.layer;
            go.tag = original.tag;
            // build inactive so that no message runs before every component is there
            go.SetActive(false);
            // a copy put into a UI container is UI
            if (original.transform is RectTransform || parent is RectTransform)
            {
                RectTransform rt = (RectTransform)go.AddComponentNoMessages(typeof(RectTransform));
                if (original.transform is RectTransform srcRect)
                {
                    rt.CopyRectFrom(srcRect);
                }
            }
            Transform tr = go.transform;
            tr.localPosition = original.transform.localPosition;
            tr.localRotation = original.transform.localRotation;
            tr.localScale = original.transform.localScale;
            if (parent != null)
            {
                tr.SetParent(parent, worldPositionStays && !position.HasValue);
            }
            if (position.HasValue)
            {
                tr.position = position.Value;
            }
            if (rotation.HasValue)
            {
                tr.rotation = rotation.Value;
            }
            copies[original] = go;
            copies[original.transform] = tr;
            foreach (Component c in original.ComponentsSnapshot())
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                Component existing = go.GetComponent(c.GetType());
                Component copy = existing != null && existing.GetType() == c.GetType() && !pairs.Exists(p => p.copy == existing)
                    ? existing
                    : go.AddComponentNoMessages(c.GetType());
                pairs.Add((c, copy));
                copies[c] = copy;
            }
            foreach (Transform child in original.transform.ChildrenSnapshot())
            {
                if (!child.gameObject.m_Destroyed)
                {
                    CopyTree(child.gameObject, tr, false, null, null, copies, pairs).SetActive(child.gameObject.activeSelf);
                }
            }
            return go;
        }

        /// <summary>
        /// Copies the plain values (numbers, strings, colours, vectors...) of the serialized state, and the serialized
        /// object references of the project's components (to the copy where the object is inside the copied hierarchy).
        /// </summary>
        private static void CopyValues(Component source, Component copy, Dictionary<Object, Object> copies)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Assembly == s_EngineAssembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly)
                    {
                        continue;
                    }
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), true);
                    if (IsPlain(f.FieldType) && (engine || serialized))
                    {
                        f.SetValue(copy, f.GetValue(source));
                    }
                    else if (!engine && serialized && f.GetValue(source) is Object reference && !Object.IsNullOrDestroyed(reference))
                    {
                        f.SetValue(copy, copies.TryGetValue(reference, out Object inside) ? inside : reference);
                    }
                }
            }
        }

        private static bool IsPlain(Type t)
        {
            if (t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal))
            {
                return true;
            }
            if (!t.IsValueType || t.IsGenericType)
            {
                return false;
            }
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(f.FieldType))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
