// Stand-in for the Unity engine (UnityEngine objects): Object (fake-null), GameObject, Component, Behaviour, MonoBehaviour and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null ("fake null"),
    /// as the code's null checks expect.
    /// </summary>
    public class Object
    {
        private static int s_NextInstanceId = 1;

        internal bool m_Destroyed;
        private int m_InstanceId;
        private string m_Name = "";

        public Object()
        {
            m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
            ObjectRegistry.Register(this);
        }

        /// <summary>A component's name is its GameObject's name.</summary>
        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject != null)
                {
                    c.m_GameObject.name = value;
                }
                else
                {
                    m_Name = value ?? "";
                }
            }
        }

        internal void NewInstanceId()
        {
            m_InstanceId = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
        }

        internal static bool IsNullOrDestroyed(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNullOrDestroyed(a);
            bool bNull = IsNullOrDestroyed(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Copy of a non-scene object (assets such as a ComputeShader or a Material).</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            ObjectRegistry.Reinit(copy);
            return copy;
        }

        /// <summary>Destroys at the end of the current frame (at once when no frame is running).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            // Unity always defers destruction until after the current frame's Update loop. This
            // stub defers only while FrameDriver reports a frame in progress, and otherwise
            // destroys at once, so OnDisable and OnDestroy run inside this call.
            if (FrameDriver.InFrame)
            {
                FrameDriver.ScheduleDestroy(obj);
            }
            else
            {
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNullOrDestroyed(obj))
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    go.DestroyGameObject();
                    break;
                case Transform tr:
                    Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.gameObject.DestroyComponent(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    ObjectRegistry.Unregister(obj);
                    break;
            }
        }

        /// <summary>Scenes are not unloaded in the stand-in: nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return ObjectRegistry.FindSceneObjects<T>().FirstOrDefault();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiation.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiation.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiation.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiation.Clone(original, parent, true, position, rotation);
        }
    }

    /// <summary>Every live engine object: GameObjects and components strongly, assets weakly.</summary>
    internal static class ObjectRegistry
    {
        private static readonly object s_Lock = new object();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();

        internal static void Register(Object o)
        {
            lock (s_Lock)
            {
                if (o is GameObject go)
                {
                    s_GameObjects.Add(go);
                }
                else if (!(o is Component))
                {
                    if (s_Assets.Count > 1024 && (s_Assets.Count & 1023) == 0)
                    {
                        s_Assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_Destroyed);
                    }
                    s_Assets.Add(new WeakReference<Object>(o));
                }
            }
        }

        /// <summary>Registers a MemberwiseClone copy as a new object.</summary>
        internal static void Reinit(Object copy)
        {
            copy.m_Destroyed = false;
            copy.NewInstanceId();
            Register(copy);
        }

        internal static void Unregister(Object o)
        {
            lock (s_Lock)
            {
                if (o is GameObject go)
                {
                    s_GameObjects.Remove(go);
                }
            }
        }

        internal static List<GameObject> GameObjectsSnapshot()
        {
            lock (s_Lock)
            {
                return new List<GameObject>(s_GameObjects);
            }
        }

        /// <summary>Objects of T in the scene: components of active GameObjects, or active GameObjects.</summary>
        internal static IEnumerable<T> FindSceneObjects<T>() where T : Object
        {
            foreach (GameObject go in GameObjectsSnapshot())
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    yield return g;
                }
                foreach (Component c in go.ComponentsSnapshot())
                {
                    if (c is T t && !c.m_Destroyed)
                    {
                        yield return t;
                    }
                }
            }
        }

        /// <summary>Every object of T, loaded assets and inactive objects included.</summary>
        internal static List<T> FindAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in GameObjectsSnapshot())
            {
                if (go.m_Destroyed)
                {
                    continue;
                }
                if (go is T g)
                {
                    result.Add(g);
                }
                foreach (Component c in go.ComponentsSnapshot())
                {
                    if (c is T t && !c.m_Destroyed)
                    {
                        result.Add(t);
                    }
                }
            }
            lock (s_Lock)
            {
                foreach (WeakReference<Object> w in s_Assets)
                {
                    if (w.TryGetTarget(out Object o) && !o.m_Destroyed && o is T t)
                    {
                        result.Add(t);
                    }
                }
            }
            return result;
        }

        internal static void Clear()
        {
            lock (s_Lock)
            {
                foreach (GameObject go in s_GameObjects)
                {
                    go.m_Destroyed = true;
                    foreach (Component c in go.ComponentsSnapshot())
                    {
                        c.m_Destroyed = true;
                    }
                }
                s_GameObjects.Clear();
                foreach (WeakReference<Object> w in s_Assets)
                {
                    if (w.TryGetTarget(out Object o))
                    {
                        o.m_Destroyed = true;
                    }
                }
                s_Assets.Clear();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (this is MonoBehaviour mb && m_GameObject != null)
                {
                    Lifecycle.Refresh(mb);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// Script base. The stand-in calls the messages the subclasses declare (Awake, OnEnable, Start,
    /// Update, LateUpdate, OnDisable, OnDestroy) by name, as the engine does; see FrameDriver.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;
        internal int m_Order;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return FrameDriver.StartCoroutine(this, routine);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        private bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";

        /// <summary>Prefab/asset object: not in the scene, no messages run (stand-in model of a prefab asset).</summary>
        internal bool m_IsAsset;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any integer is stored here, while Unity accepts only layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted and null becomes Untagged, unlike Unity, which throws for a
            // tag that is not defined in the project's tag list.
            set => m_Tag = value ?? "Untagged";
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_IsAsset || !m_ActiveSelf)
                {
                    return false;
                }
                Transform parent = m_Transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                m_ActiveSelf = value;
                return;
            }
            m_ActiveSelf = value;
            Lifecycle.RefreshTree(this);
        }

        internal List<Component> ComponentsSnapshot() => new List<Component>(m_Components);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            Component c = AddComponentNoMessages(componentType);
            if (c is MonoBehaviour mb)
            {
                SerializedFieldFiller.Fill(mb);
                Lifecycle.Refresh(mb);
            }
            return c;
        }

        /// <summary>Adds the component (and the ones it requires) without filling or running messages.</summary>
        internal Component AddComponentNoMessages(Type componentType)
        {
            if (m_Destroyed)
            {
                throw new InvalidOperationException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return MakeRectTransform();
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException($"Cannot add a component of type {componentType.Name}.");
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            // the engine sets the owner before any script code runs: do the same, then run the constructor
            Component c = (Component)RuntimeHelpers.GetUninitializedObject(componentType);
            c.m_GameObject = this;
            if (c is MonoBehaviour mb)
            {
                mb.m_Order = Lifecycle.ExecutionOrder(componentType);
            }
            m_Components.Add(c);
            ConstructorInfo ctor = componentType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null)
            {
                throw new MissingMethodException($"{componentType.Name} has no parameterless constructor");
            }
            try
            {
                ctor.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            if (c is MonoBehaviour behaviour)
            {
                Lifecycle.Track(behaviour);
            }
            return c;
        }

        /// <summary>Replaces the plain Transform by a RectTransform keeping place, parent and children.</summary>
        private RectTransform MakeRectTransform()
        {
            if (m_Transform is RectTransform rt)
            {
                return rt;
            }
            RectTransform r = new RectTransform();
            r.m_GameObject = this;
            r.CopyFrom(m_Transform);
            int index = m_Components.IndexOf(m_Transform);
            m_Components[index] = r;
            m_Transform.m_Destroyed = true;
            m_Transform = r;
            return r;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        internal T[] GetComponents<T>()
        {
            return m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        }

        /// <summary>Components of T on this object and its descendants (depth first), active ones unless asked.</summary>
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    result.Add(t);
                }
            }
            foreach (Transform child in go.m_Transform.ChildrenSnapshot())
            {
                CollectInChildren(child.gameObject, includeInactive, result);
            }
        }

        internal T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Teardown(mb);
            }
            m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        internal void DestroyGameObject()
        {
            foreach (Transform child in m_Transform.ChildrenSnapshot())
            {
                child.gameObject.DestroyGameObject();
            }
            foreach (Component c in ComponentsSnapshot())
            {
                if (c is MonoBehaviour mb)
                {
                    Lifecycle.Teardown(mb);
                }
            }
            m_Transform.DetachFromParent();
            foreach (Component c in m_Components)
            {
                c.m_Destroyed = true;
            }
            m_Destroyed = true;
            ObjectRegistry.Unregister(this);
        }
    }

    /// <summary>Runs the messages of MonoBehaviours as the engine does, by name through reflection.</summary>
    internal static class Lifecycle
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        internal static void Track(MonoBehaviour mb)
        {
            lock (s_Lock)
            {
                s_Behaviours.Add(mb);
            }
        }

        /// <summary>Live behaviours ordered by [DefaultExecutionOrder], then creation.</summary>
        internal static List<MonoBehaviour> Snapshot()
        {
            lock (s_Lock)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                return s_Behaviours.OrderBy(b => b.m_Order).ToList();
            }
        }

        internal static void Clear()
        {
            lock (s_Lock)
            {
                s_Behaviours.Clear();
            }
        }

        internal static int ExecutionOrder(Type t)
        {
            DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            return attr?.order ?? 0;
        }

        internal static bool HasMessage(MonoBehaviour mb, string message) => Find(mb.GetType(), message) != null;

        private static MethodInfo Find(Type type, string message)
        {
            lock (s_Lock)
            {
                if (s_Messages.TryGetValue((type, message), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                s_Messages[(type, message)] = found;
                return found;
            }
        }

        /// <summary>Calls the message if the behaviour declares it; an exception is logged, as the engine does.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(mb, null);
                if (result is IEnumerator routine && message == "Start")
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                FrameDriver.ReportException(e.InnerException ?? e);
            }
        }

        /// <summary>Brings Awake/OnEnable/OnDisable of one behaviour in line with its active and enabled state.</summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject == null)
            {
                return;
            }
            bool active = mb.m_GameObject.activeInHierarchy;
            if (active && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, "Awake");
                if (mb.m_Destroyed)
                {
                    return;
                }
            }
            bool shouldBeEnabled = active && mb.m_Enabled && mb.m_Awoken;
            if (shouldBeEnabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Send(mb, "OnEnable");
            }
            else if (!shouldBeEnabled && mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Send(mb, "OnDisable");
            }
            if (!active)
            {
                FrameDriver.StopCoroutines(mb);
            }
        }

        /// <summary>Refreshes every behaviour of the object and its descendants (parents first).</summary>
        internal static void RefreshTree(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            foreach (Component c in go.ComponentsSnapshot())
            {
                if (c is MonoBehaviour mb)
                {
                    Refresh(mb);
                }
            }
            foreach (Transform child in go.transform.ChildrenSnapshot())
            {
                RefreshTree(child.gameObject);
            }
        }

        /// <summary>OnDisable then OnDestroy, as destruction does.</summary>
        internal static void Teardown(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Send(mb, "OnDisable");
            }
            FrameDriver.StopCoroutines(mb);
            if (mb.m_Awoken)
            {
                Send(mb, "OnDestroy");
            }
        }
    }
}
