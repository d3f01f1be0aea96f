// Stand-in for the Unity engine (UnityEngine): Object with Unity's null rule, Instantiate, Destroy and the object registry; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public partial class Object
    {
        private static int _nextId;

        // Every object not yet destroyed, for FindObjectsByType and PlayerLoop.Reset.
        internal static readonly HashSet<Object> Live = new HashSet<Object>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DontDestroyOnLoad;

        public Object()
        {
            m_InstanceID = ++_nextId;
            Live.Add(this);
        }

        public string name { get => GetName(); set => SetName(value); }

        internal virtual string GetName() => m_Name;

        internal virtual void SetName(string value)
        {
            m_Name = value ?? "";
        }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return CompareObjects(this, (Object)other);
        }

        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        private static bool CompareObjects(Object a, Object b)
        {
            bool aNull = (object)a == null;
            bool bNull = (object)b == null;
            if (aNull && bNull)
            {
                return true;
            }
            if (bNull)
            {
                return a.m_Destroyed;
            }
            if (aNull)
            {
                return b.m_Destroyed;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => CompareObjects(a, b);
        public static bool operator !=(Object a, Object b) => !CompareObjects(a, b);
        public static implicit operator bool(Object exists) => !CompareObjects(exists, null);

        // ---------------------------------------------------------------- Instantiate

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Copy(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Copy(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Copy(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Copy(original, parent, true, position, rotation);

        private static Object Copy(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject go)
            {
                return Cloner.CloneGameObject(go, parent, worldStays, position, rotation);
            }
            if (original is Component component)
            {
                GameObject copy = Cloner.CloneGameObject(component.gameObject, parent, worldStays, position, rotation);
                int index = component.gameObject.m_Components.IndexOf(component);
                return copy.m_Components[index];
            }
            Object clone = original.CloneObject();
            clone.name = original.name + "(Clone)";
            clone.AfterCreate();
            return clone;
        }

        // A copy of a plain object (not a GameObject or Component): memberwise, with a fresh identity.
        internal virtual Object CloneObject()
        {
            // A memberwise copy shares reference-type fields, such as lists, with the original and
            // also copies fields that are not serialized, unlike Unity, whose Instantiate gives a
            // plain object new copies of its serialized fields.
            var clone = (Object)MemberwiseClone();
            clone.m_InstanceID = ++_nextId;
            clone.m_Destroyed = false;
            clone.m_DontDestroyOnLoad = false;
            Live.Add(clone);
            return clone;
        }

        // Messages a new object gets (ScriptableObject: Awake, OnEnable).
        internal virtual void AfterCreate()
        {
        }

        // ------------------------------------------------------------------- Destroy

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is Transform)
            {
                // The message goes to standard error rather than through Unity's Debug log, so log
                // callbacks never see it.
                System.Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            PlayerLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is Transform)
            {
                System.Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.DestroyNow();
        }

        // Sends the closing messages and marks the object destroyed.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Only a flag is set, for any object, with no check that the target is a root
            // GameObject, unlike Unity, which warns when given a GameObject that has a parent.
            if (target != null)
            {
                target.m_DontDestroyOnLoad = true;
            }
        }

        // --------------------------------------------------------------------- Find

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Array.ConvertAll(FindObjectsByType(typeof(T), findObjectsInactive, sortMode), o => (T)o);

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            var found = new List<Object>();
            foreach (Object obj in Live)
            {
                if (!type.IsInstanceOfType(obj) || obj.m_Destroyed)
                {
                    continue;
                }
                if (obj is GameObject g && findObjectsInactive == FindObjectsInactive.Exclude && !g.activeInHierarchy)
                {
                    continue;
                }
                if (obj is Component c && (c.gameObject == null
                    || (findObjectsInactive == FindObjectsInactive.Exclude && !c.gameObject.activeInHierarchy)))
                {
                    continue;
                }
                found.Add(obj);
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed partial class SerializeField : Attribute
    {
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            instance.AfterCreate();
            return instance;
        }

        internal override void AfterCreate()
        {
            Messages.Send(this, "Awake");
            Messages.Send(this, "OnEnable");
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            MarkDestroyed();
        }
    }
}
