using System;
using HotReload;
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    // The projectile component the game instantiates: it forwards the launch
    // to the handler the loaded module has set (Handler.Launch).
    public sealed class ThrownAxeRelay : MonoBehaviour, IProjectile
    {
        // These fields stay public: they are serialized with the prefab.
        public Transform m_pivot;
        public Vector3 m_center;
        public Vector3 m_edge;
        public Transform m_model;
        public MeleeWeaponTrail m_trail;
        public ParticleSystem m_sparks;
        public Light m_light;

        // What the loaded module assigns and clears.
        public static IThrowHandler Handler { get; set; }

        public string GetTooltipString(int itemQuality)
        {
            // An empty string leaves the item's tooltip without projectile details.
            return "";
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // With no module loaded, the spawned projectile is destroyed at once instead of lying
            // idle.
            if (Handler == null)
            {
                Destroy(gameObject);
                return;
            }

            try
            {
                Handler.Launch(this, owner, velocity, hitNoise, hitData, item);
            }
            catch (Exception e)
            {
                // Logged once per session whatever the cause, so a failing launch does not flood
                // the log.
                Log.ErrorOnce("ThrownAxeRelay.Setup", e);
                Destroy(gameObject);
            }
        }
    }
}
