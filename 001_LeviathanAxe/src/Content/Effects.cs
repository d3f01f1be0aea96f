using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanAxe.Content
{
    /// <summary>
    /// The axe's effects and sounds, each borrowed from a vanilla prefab.
    /// </summary>
    internal static class Effects
    {
        // Lifetime of the throw's whoosh
        private const float WhooshLife = 3f;

        /// <summary>
        /// Hit sets of the borrowed item, picked by whether a creature or the world was struck.
        /// </summary>
        private static EffectList _hitCreature;
        private static EffectList _hitWorld;

        // Block effect of the borrowed item
        private static EffectList _block;

        /// <summary>
        /// Hit effects of the ice shard projectile, and the ice nova start effect; each null when
        /// its source is missing.
        /// </summary>
        private static EffectList _ice;
        private static EffectList _nova;

        // First sound of the item's trail start effect
        private static GameObject _whoosh;

        // Borrows every effect {itemPrefab} uses: its hit and block sets, the first sound
        // of its trail, and, looked up by name once, the ice shard hit effects and the
        // ice nova.
        internal static void Borrow(GameObject itemPrefab)
        {
            // Assumes the given prefab carries an ItemDrop; without one this throws.
            ItemDrop.ItemData.SharedData shared = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            _hitCreature = shared.m_hitEffect;
            _hitWorld = shared.m_hitTerrainEffect;
            _block = shared.m_blockEffect;
            _whoosh = FirstSound(shared.m_trailStartEffect);
            if (!_whoosh) Log.Warning("No swing sound on the Leviathan: the axe flies silently.");
            GameObject icicle = PrefabManager.Instance.GetPrefab(VanillaPrefabs.IceProjectile);
            _ice = icicle ? icicle.GetComponent<Projectile>()?.m_hitEffects : null;
            if (_ice == null) Log.Warning($"Hit effects of \"{VanillaPrefabs.IceProjectile}\" not found: the axe bites without ice shards.");
            // Runs even when _ice is null so the set of smoke-bearing prefabs is cleared rather
            // than kept stale.
            ImpactSmoke.Register(_ice);
            GameObject nova = PrefabManager.Instance.GetPrefab(VanillaPrefabs.IceNovaAttack);
            _nova = nova != null ? nova.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_startEffect : null;
            if (_nova == null) Log.Warning($"Start effect of \"{VanillaPrefabs.IceNovaAttack}\" not found: the precision combo explodes without its nova.");
        }

        // Impact at {point}, facing back along {direction}: the creature or world hit set,
        // picked by {creature}, plus the ice shards.
        internal static void Impact(Vector3 point, Vector3 direction, bool creature)
        {
            // Effects face back toward where the axe came from; a zero direction gives
            // LookRotation nothing to face.
            Quaternion rotation = Quaternion.LookRotation(-direction);
            (creature ? _hitCreature : _hitWorld)?.Create(point, rotation);
            Ice(point, rotation);
        }

        // Bounce effect at {point}, with the ice shards facing back along {direction}
        internal static void Bounce(Vector3 point, Vector3 direction)
        {
            // The block effect ignores direction; only the shards turn.
            _block?.Create(point, Quaternion.identity);
            Ice(point, Quaternion.LookRotation(-direction));
        }

        // Hit effect alone at {point}, without the ice shards
        internal static void RipOut(Vector3 point, Vector3 direction, bool creature)
        {
            (creature ? _hitCreature : _hitWorld)?
                .Create(point, Quaternion.LookRotation(-direction));
        }

        // Ice shards alone, at {point}, in world orientation
        internal static void Shards(Vector3 point) => Ice(point, Quaternion.identity);

        private static void Ice(Vector3 point, Quaternion rotation)
        {
            // Every shard effect spawned goes through Strip so the smoke is cut here and marked
            // for peers.
            if (_ice != null) ImpactSmoke.Strip(_ice.Create(point, rotation));
        }

        // Ice nova at {point}, in world orientation
        internal static void Nova(Vector3 point) => _nova?.Create(point, Quaternion.identity);

        // Swing sound on {axe}, pitched by {pitch}, spawned as a child without
        // network init and destroyed after its lifetime
        internal static void Whoosh(Transform axe, float pitch)
        {
            if (!_whoosh || !axe) return;
            GameObject whoosh;
            // Blocks network registration of the sound object, so it stays local and is not
            // synced.
            ZNetView.m_forceDisableInit = true;
            try
            {
                whoosh = Object.Instantiate(_whoosh, axe.position, Quaternion.identity, axe);
            }
            finally
            {
                // Reset in finally so a failed Instantiate never leaves the global flag set for
                // later spawns.
                ZNetView.m_forceDisableInit = false;
            }
            // Parented to the axe so the sound follows its flight.
            if (whoosh.TryGetComponent(out ZSFX sound)) sound.SetPitchModifier(pitch);
            Object.Destroy(whoosh, WhooshLife);
        }

        // First sound emitter on {effects}, or none
        private static GameObject FirstSound(EffectList effects)
        {
            // Disabled entries and those without a ZSFX are passed over; the first matching one
            // wins.
            if (effects?.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                if (effect.m_enabled && effect.m_prefab && effect.m_prefab.TryGetComponent<ZSFX>(out _))
                    return effect.m_prefab;
            return null;
        }
    }

    /// <summary>
    /// Strips the smoke child from the ice shard hit effects the axe spawns, and marks
    /// them in their ZDO so every peer strips it too when the object is created there.
    /// </summary>
    internal static class ImpactSmoke
    {
        // Child of the shard hit effects holding their smoke
        private const string Smoke = "smoke";

        /// <summary>
        /// ZDO flag telling peers this shard effect had its smoke cut.
        /// </summary>
        private static readonly int NoSmokeKey = "LeviathanAxe_noSmoke".GetStableHashCode();

        // Prefab hashes of the shard hit effects that carry a smoke child
        private static readonly HashSet<int> Prefabs = new();

        // Records which of {effects}' prefabs carry a smoke child
        internal static void Register(EffectList effects)
        {
            // Cleared first so calling Borrow again never leaves hashes of an earlier borrow.
            Prefabs.Clear();
            if (effects?.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData effect in effects.m_effectPrefabs)
                if (effect.m_prefab && effect.m_prefab.transform.Find(Smoke) != null)
                    Prefabs.Add(effect.m_prefab.name.GetStableHashCode());
        }

        // Cuts the smoke off every effect in {created} and marks its ZDO so peers cut it too
        internal static void Strip(GameObject[] created)
        {
            // Only effects that had a smoke child get marked, since Cut returns false otherwise.
            if (created == null) return;
            foreach (GameObject effect in created)
                if (effect != null && Cut(effect) && effect.TryGetComponent(out ZNetView view) && view.IsValid())
                    view.GetZDO().Set(NoSmokeKey, true);
        }

        // Disables {effect}'s smoke child; false when it has none
        private static bool Cut(GameObject effect)
        {
            Transform smoke = effect.transform.Find(Smoke);
            if (smoke == null) return false;
            smoke.gameObject.SetActive(false);
            return true;
        }

        // Cuts the smoke off a marked shard effect when its instance is created
        internal static void OnCreated(ZDO zdo, GameObject created)
        {
            // Both checks are needed: the prefab must be a registered shard effect and this
            // instance must be marked; other objects sharing the key are not touched.
            if (Prefabs.Contains(zdo.GetPrefab()) && zdo.GetBool(NoSmokeKey)) Cut(created);
        }
    }

    /// <summary>
    /// Runs each instance the scene creates through the smoke stripper, so marked shard
    /// effects lose their smoke on every peer.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class CreateObjectPatch
    {
        /// <summary>
        /// Runs after each scene object is created, so instances spawned from remote ZDOs get the
        /// same cut.
        /// </summary>
        private static void Postfix(ZDO zdo, GameObject __result)
        {
            // A failed creation gives a null result, skipped here.
            if (__result != null && zdo != null) ImpactSmoke.OnCreated(zdo, __result);
        }
    }
}
