// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;

// What an attack's spawned projectile implements: the attack hands it its launch.
public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

// A projectile: here only what others read of it, its hit effects and how a hit collider
// leads to the object it belongs to.
public partial class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();

    // The object a collider belongs to: the damageable thing or networked object above it, else
    // the body it moves with, else its own object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component component) return component.gameObject;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        if (view != null) return view.gameObject;
        if (collider.attachedRigidbody != null) return collider.attachedRigidbody.gameObject;
        return collider.gameObject;
    }
}
