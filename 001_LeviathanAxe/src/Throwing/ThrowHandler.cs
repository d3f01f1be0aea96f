/*
 * Implements IThrowHandler by attaching a ThrownAxe to the given relay and passing every launch
 * argument on unchanged.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    internal sealed class ThrowHandler : IThrowHandler
    {
        public void Launch(ThrownAxeRelay relay, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item)
        {
            ThrownAxe.Attach(relay).Launch(owner, velocity, hitNoise, hitData, item);
        }
    }
}
