// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour and their messages; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_ActiveSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.Attach(this);
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag
        /// has not been defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.gameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object is silently left as it is here, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Activation.Changed(this, was);
        }

        // Set without messages, for the copy made by Instantiate.
        internal void SetActiveQuiet(bool value)
        {
            m_ActiveSelf = value;
        }

        // ------------------------------------------------------------- components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            // This stub adds no [RequireComponent] components and does not check
            // [DisallowMultipleComponent], unlike Unity, which adds the required components and
            // refuses a second copy.
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            component.Attach(this);
            m_Components.Add(component);
            if (activeInHierarchy)
            {
                Activation.Wake(component);
            }
            return component;
        }

        // The component list itself, without a copy, for the engine's own walks.
        internal List<Component> Components => m_Components;

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T match)
                {
                    return match;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            // An object that is inactive in the hierarchy gives an empty array here, unlike Unity,
            // whose GetComponents returns the object's components whatever its active state.
            Collect(this, found, false, false);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, true, includeInactive, first: true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, true, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                T match = go.GetComponent<T>();
                if (match != null)
                {
                    return match;
                }
            }
            return default;
        }

        // Depth first, this object before its children, as Unity walks them.
        private static bool Collect<T>(GameObject go, List<T> found, bool children, bool includeInactive, bool first = false)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T match)
                {
                    found.Add(match);
                    if (first)
                    {
                        return true;
                    }
                }
            }
            if (children)
            {
                foreach (Transform child in go.m_Transform.m_Children.ToArray())
                {
                    if (Collect(child.gameObject, found, true, includeInactive, first) && first)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- destroy

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                Activation.Deactivate(this);
            }
            DestroyTree(this);
            m_Transform.DetachFromParent();
        }

        // OnDestroy for every awake component, children first; then marks the whole tree destroyed.
        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                c.Teardown();
            }
            go.m_Components.Clear();
            go.MarkDestroyed();
        }
    }

    public partial class Component : Object
    {
        private GameObject m_GameObject;

        // Lifecycle flags, kept here so that Instantiate (which copies the fields of derived types) leaves them alone.
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnabledCalled;

        internal void Attach(GameObject go)
        {
            m_GameObject = go;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.transform : null;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_GameObject != null)
            {
                m_GameObject.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        // Built-in components hook their own start and end here (MonoBehaviours get messages instead).
        internal virtual void OnEngineAwake()
        {
        }

        internal virtual void OnEngineDestroy()
        {
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (this is Behaviour b && b.m_EnabledCalled)
            {
                b.m_EnabledCalled = false;
                Messages.Send(this, "OnDisable");
            }
            Teardown();
            m_GameObject?.m_Components.Remove(this);
        }

        // OnDestroy for an awake component, then marks it destroyed.
        internal void Teardown()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (m_Awoken)
            {
                Messages.Send(this, "OnDestroy");
            }
            OnEngineDestroy();
            PlayerLoop.Forget(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_Enabled = true;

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
                if (m_Destroyed || !m_Awoken || gameObject == null || !gameObject.activeInHierarchy)
                {
                    return;
                }
                if (value && !m_EnabledCalled)
                {
                    m_EnabledCalled = true;
                    Messages.Send(this, "OnEnable");
                }
                else if (!value && m_EnabledCalled)
                {
                    m_EnabledCalled = false;
                    Messages.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_Awoken && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    // Messages called by name, as Unity calls them: the object's own method (any access), looked up once per type.
    internal static partial class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo method))
            {
                return method;
            }
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                {
                    break;
                }
            }
            Cache[(type, name)] = method;
            return method;
        }

        internal static bool Has(object target, string name) => Find(target.GetType(), name) != null;

        // An exception in a message is logged and does not stop the caller, as in Unity.
        internal static void Send(object target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The exception is written to standard error here, while Unity reports it in its
                // own log as Debug.LogException does.
                System.Console.Error.WriteLine($"[Unity] {name} of {target}: {e.InnerException}");
            }
        }
    }

    // Awake, OnEnable and OnDisable as objects come into and out of the active hierarchy.
    internal static partial class Activation
    {
        // A component of an object active in the hierarchy: Awake once, then OnEnable when enabled.
        internal static void Wake(Component c)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                c.OnEngineAwake();
                if (c is MonoBehaviour)
                {
                    PlayerLoop.Register((MonoBehaviour)c);
                }
                Messages.Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !b.m_EnabledCalled && !c.m_Destroyed && c.gameObject.activeInHierarchy)
            {
                b.m_EnabledCalled = true;
                Messages.Send(c, "OnEnable");
            }
        }

        // After a change of activeSelf or parent: wakes or disables the subtree whose state changed.
        internal static void Changed(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive)
            {
                return;
            }
            if (now)
            {
                Activate(go);
            }
            else
            {
                Deactivate(go);
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeSelf || go.m_Destroyed)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                Wake(c);
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                Activate(child.gameObject);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour b && b.m_EnabledCalled)
                {
                    b.m_EnabledCalled = false;
                    Messages.Send(c, "OnDisable");
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Deactivate(child.gameObject);
                }
            }
        }
    }
}
