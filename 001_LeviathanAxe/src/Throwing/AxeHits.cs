using Jotunn.Managers;
using LeviathanAxe.Content;
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    /// <summary>
    /// What the axe is allowed to hit. The masks list the layers by name and are built once on first use.
    /// </summary>
    internal static class AxeHits
    {
        private static int _solidMask;
        private static int _characterMask;
        private static int _staticMask;

        internal static int SolidMask
        {
            get
            {
                // Zero doubles as "not built yet"; if none of the names resolve, the mask stays
                // zero and GetMask is called again on every read.
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask(
                        "Default",
                        "static_solid",
                        "Default_small",
                        "piece",
                        "piece_nonsolid",
                        "terrain",
                        "character",
                        "character_net",
                        "character_ghost",
                        "hitbox",
                        "character_noenv",
                        "vehicle");
                return _solidMask;
            }
        }

        internal static int CharacterMask
        {
            get
            {
                if (_characterMask == 0)
                    _characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return _characterMask;
            }
        }

        /// <summary>Static cover only: level ground and fixed structures, never creatures or pickups.</summary>
        internal static int StaticMask
        {
            get
            {
                if (_staticMask == 0)
                    _staticMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _staticMask;
            }
        }

        /// <summary>
        /// Whether <paramref name="target"/> is one the thrower may hit. Another player only while PvP is on, and
        /// a character mid-dodge is safe from the throw just as they are from a swing.
        /// </summary>
        internal static bool IsValidTarget(Character thrower, Character target, HitData hitData)
        {
            // Self-hits, dead targets and missing characters are rejected before any faction
            // check.
            if (target == null || thrower == null || target == thrower || target.IsDead()) return false;
            // Creatures that can be provoked count as hostile to players even when not enemies by
            // faction.
            bool hostile = BaseAI.IsEnemy(thrower, target) ||
                (target.GetBaseAI() is BaseAI ai && ai.IsAggravatable() && thrower.IsPlayer());
            // Non-hostile targets are refused only for a player thrower with PvP off; creature
            // throwers skip this check.
            if (thrower.IsPlayer() && !thrower.IsPVPEnabled() && !hostile) return false;
            // Only dodgeable hits are voided by dodge invincibility; HitWhileDodging is called
            // only for a Player target.
            if (hitData != null && hitData.m_dodgeable && target.IsDodgeInvincible())
            {
                (target as Player)?.HitWhileDodging();
                return false;
            }
            return true;
        }

        private static readonly System.Collections.Generic.HashSet<int> YoungTreeHashes =
            new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Resolves the young-tree prefabs to their hashes, warning about any that cannot be found.
        /// </summary>
        internal static void RegisterYoungTrees()
        {
            // Cleared first so a repeat install rebuilds the set instead of adding to it.
            YoungTreeHashes.Clear();
            foreach (string name in VanillaPrefabs.YoungTrees)
            {
                if (PrefabManager.Instance.GetPrefab(name) == null)
                {
                    Log.Warning("Young tree \"" + name + "\" not found: the axe will stick in it.");
                    continue;
                }
                // Stored as stable name hashes so they compare directly with the ZDO prefab hash.
                YoungTreeHashes.Add(name.GetStableHashCode());
            }
        }

        /// <summary>
        /// Whether <paramref name="hitObject"/> is one of the registered young trees, which never count as cover.
        /// </summary>
        internal static bool IsYoungTree(GameObject hitObject)
        {
            ZNetView view = hitObject != null ? hitObject.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && YoungTreeHashes.Contains(zdo.GetPrefab());
        }

        /// <summary>Whether <paramref name="target"/> is made of something hard, such as rock, stone or metal.</summary>
        internal static bool IsHard(IDestructible target)
        {
            // Mine rocks always count as hard.
            if (target is MineRock || target is MineRock5) return true;
            if (target is WearNTear structure)
            {
                switch (structure.m_materialType)
                {
                    case WearNTear.MaterialType.Stone:
                    case WearNTear.MaterialType.Iron:
                    case WearNTear.MaterialType.Marble:
                    case WearNTear.MaterialType.Ashstone:
                    case WearNTear.MaterialType.Grausten:
                        return true;
                    default:
                        return false;
                }
            }
            // A destructible is hard when axes cannot harm it but pickaxes can, as with rock-like
            // props.
            if (target is Destructible destructible)
                return destructible.m_damages.m_chop == HitData.DamageModifier.Immune &&
                    destructible.m_damages.m_pickaxe != HitData.DamageModifier.Immune;
            return false;
        }

        /// <summary>
        /// First piece of static cover between <paramref name="from"/> and <paramref name="to"/>, or false when
        /// none lies between.
        /// </summary>
        internal static bool FirstWall(Vector3 from, Vector3 to, out Vector3 point, System.Predicate<GameObject> passThrough)
        {
            // Point defaults to the endpoint so callers get a usable value even when false is
            // returned.
            point = to;
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Guards the division below; endpoints closer than 0.0001 report no wall.
            if (length < 0.0001f) return false;
            // At most 16 hits fit the shared buffer; beyond that the farther hits are dropped by
            // the raycast.
            int count = Physics.RaycastNonAlloc(from, delta / length, WallHits, length, StaticMask, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no set order, so they are sorted to make the first
            // accepted hit the nearest.
            SortByDistance(WallHits, count);
            for (int i = 0; i < count; i++)
            {
                Collider collider = WallHits[i].collider;
                if (collider == null) continue;
                Rigidbody body = collider.attachedRigidbody;
                // Moving rigid bodies are skipped; sleeping ones still count as cover.
                if (body != null && !body.IsSleeping()) continue;
                GameObject hitObject = Projectile.FindHitObject(collider);
                ZNetView view = hitObject != null ? hitObject.GetComponent<ZNetView>() : null;
                // Objects whose network view has gone invalid are ignored, while objects without a
                // view still block.
                if (view != null && !view.IsValid()) continue;
                if (IsYoungTree(hitObject)) continue;
                if (passThrough != null && passThrough.Invoke(hitObject)) continue;
                point = WallHits[i].point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shared buffer: FirstWall is not reentrant and must be used from one thread only.
        /// </summary>
        private static readonly RaycastHit[] WallHits = new RaycastHit[16];

        /// <summary>Insertion sort, nearest first; the arrays are tiny.</summary>
        internal static void SortByDistance(RaycastHit[] hits, int count)
        {
            // Sorts only the first count entries; stale entries past count are left as they are.
            for (int i = 1; i < count; i++)
            {
                RaycastHit current = hits[i];
                int j = i - 1;
                while (j >= 0 && hits[j].distance > current.distance) { hits[j + 1] = hits[j]; j--; }
                hits[j + 1] = current;
            }
        }
    }
}
