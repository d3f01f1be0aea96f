// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;

// A part of a creature that takes hits harder, with its own collider.
public partial class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public Collider m_collider;

    private void Awake()
    {
        if (m_collider == null) m_collider = GetComponent<Collider>();
    }
}
