// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised by the host (RaiseVanillaPrefabsAvailable) once the game's content exists.
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        // Not the library's: the host calls this once the game's ObjectDB, ZNetScene and prefabs
        // exist. Content kept by ItemManager goes into the game first; a failing handler is
        // logged and the others still run.
        public static void RaiseVanillaPrefabsAvailable()
        {
            ItemManager.Instance.RegisterAll();
            if (OnVanillaPrefabsAvailable == null)
                return;
            foreach (Action handler in OnVanillaPrefabsAvailable.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Main.Log.LogError($"OnVanillaPrefabsAvailable: {e}");
                }
            }
        }

        // A copy of the game's prefab baseName under an inactive holder, named name and registered.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = FindGamePrefab(baseName);
            if (original == null)
            {
                Main.Log.LogWarning($"Failed to clone prefab {baseName}: it was not found.");
                return null;
            }
            var copy = Object.Instantiate(original, Holder().transform);
            copy.name = name;
            _prefabs[name] = copy;
            return copy;
        }

        // The registered prefab of that name, else the game's.
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null)
                return prefab;
            return FindGamePrefab(name);
        }

        private static GameObject FindGamePrefab(string name) => Cache.GetPrefab<GameObject>(name);

        private GameObject Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("ClonedPrefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        // The game's objects by name and type: ZNetScene's prefabs, ObjectDB's items, status
        // effects and recipes, then every loaded object, inactive ones included. A GameObject
        // found answers for a component type with its component.
        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                foreach (var candidate in Candidates(typeof(T)))
                {
                    if (candidate == null || candidate.name != name)
                        continue;
                    if (candidate is T found)
                        return found;
                    if (candidate is GameObject gameObject && typeof(Component).IsAssignableFrom(typeof(T)))
                    {
                        var component = gameObject.GetComponent(typeof(T)) as T;
                        if (component != null)
                            return component;
                    }
                }
                return null;
            }

            private static IEnumerable<Object> Candidates(Type type)
            {
                if (ZNetScene.instance != null)
                    foreach (var prefab in ZNetScene.instance.m_prefabs)
                        yield return prefab;
                if (ObjectDB.instance != null)
                {
                    foreach (var item in ObjectDB.instance.m_items)
                        yield return item;
                    foreach (var effect in ObjectDB.instance.m_StatusEffects)
                        yield return effect;
                    foreach (var recipe in ObjectDB.instance.m_recipes)
                        yield return recipe;
                }
                // Oldest first, so a prefab comes before the copies made of it.
                var loaded = typeof(Component).IsAssignableFrom(type) ? typeof(GameObject) : type;
                foreach (var found in Object.FindObjectsByType(loaded, FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                    yield return found;
            }
        }
    }
}
