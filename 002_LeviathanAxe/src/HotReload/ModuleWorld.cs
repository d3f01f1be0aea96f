using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HotReload
{
    // Helpers for a module that may be reloaded during play: registering
    // prefabs in ZNetScene again, releasing instances and removing console commands.
    public static class ModuleWorld
    {
        /// <summary>
        /// Private game fields read by name; if the game renames them, these accessors fail when
        /// the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        private static readonly FieldInfo Commands = AccessTools.Field(typeof(Terminal), "commands");

        // Registers the prefab under its name. Another prefab already registered
        // under the same name is removed from the list and destroyed, with its
        // parent when it was the parent's only child.
        public static void RegisterPrefab(ZNetScene scene, GameObject template)
        {
            var hash = template.name.GetStableHashCode();
            var named = NamedPrefabs(scene);
            // The same template registered twice is left alone, so calling this again for it is
            // harmless.
            if (named.TryGetValue(hash, out var previous) && previous != null && previous != template)
            {
                scene.m_prefabs.Remove(previous);
                DestroyTemplate(previous);
            }

            if (!scene.m_prefabs.Contains(template))
                scene.m_prefabs.Add(template);
            // Overwrites the name entry so lookups by hash find the new template.
            named[hash] = template;
        }

        // Release an instance: its view lets go of its ZDO, the scene forgets
        // the instance and its object is destroyed.
        public static void Release(ZNetView view)
        {
            if (view == null)
                return;

            var zdo = view.GetZDO();
            if (zdo != null)
            {
                // The view forgets its ZDO before the object is destroyed, and the scene forgets
                // the instance, so no stale instance is left behind.
                view.ResetZDO();
                if (ZNetScene.instance)
                    Instances(ZNetScene.instance).Remove(zdo);
            }

            UnityEngine.Object.Destroy(view.gameObject);
        }

        // Release every instance of the prefab whose hash is given, except the ones
        // carrying the given component. Returns their number.
        public static int ReleaseOthers(int prefabHash, Type component)
        {
            if (!ZNetScene.instance)
                return 0;

            // Collected first and released afterwards: Release removes entries from the dictionary
            // being walked.
            var released = new List<ZNetView>();
            foreach (var view in Instances(ZNetScene.instance).Values)
            {
                if (view == null || view.GetZDO() == null || view.GetZDO().GetPrefab() != prefabHash)
                    continue;
                if (view.gameObject.GetComponent(component) != null)
                    continue;
                released.Add(view);
            }

            foreach (var view in released)
                Release(view);
            return released.Count;
        }

        // Remove a console command from the game's list.
        public static void RemoveCommand(string name)
        {
            (Commands.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>)?.Remove(name.ToLowerInvariant());
        }

        private static void DestroyTemplate(GameObject template)
        {
            var parent = template.transform.parent;
            UnityEngine.Object.Destroy(template);
            // Destroy is deferred to the end of the frame, so the parent still counts this child
            // here; 1 means it had no other.
            if (parent != null && parent.childCount == 1)
                UnityEngine.Object.Destroy(parent.gameObject);
        }
    }
}
