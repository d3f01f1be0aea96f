/*
 * Contract for launching a thrown axe relay with owner, velocity, noise and hit data.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    public interface IThrowHandler
    {
        void Launch(ThrownAxeRelay relay, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item);
    }
}
