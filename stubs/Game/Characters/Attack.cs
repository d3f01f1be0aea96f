// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using UnityEngine;

// An item's attack. A copy runs for each swing: a melee attack runs its time; a projectile
// attack draws, then spawns its projectile from the right hand along the attacker's aim.
[Serializable]
public partial class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_damageMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackHitNoise = 30f;
    public bool m_consumeItem;

    // The swing's timing: the projectile leaves at the draw time; the attack ends at its duration.
    public float m_attackDrawTime = 0.3f;
    public float m_attackDuration = 0.8f;

    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public bool m_randomVelocity;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_skillAccuracy;
    public bool m_requiresReload;
    public bool m_bowDraw;
    public bool m_destroyPreviousProjectile;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_fired;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (m_attackType == AttackType.None || character == null || weapon == null) return false;
        if (m_attackType == AttackType.Projectile && m_attackProjectile == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_fired = false;
        return true;
    }

    // Moves the swing on; returns false once it is over.
    public bool Update(float dt)
    {
        if (m_character == null) return false;
        // A weapon that left the hand before anything was let go ends the swing.
        if (!m_fired && !m_character.IsItemEquiped(m_weapon)) return false;
        m_time += dt;
        if (m_attackType == AttackType.Projectile && !m_fired && m_time >= m_attackDrawTime)
        {
            m_fired = true;
            FireProjectiles();
        }
        return m_time < m_attackDuration;
    }

    private void FireProjectiles()
    {
        Vector3 origin = m_character.GetHandPoint();
        Vector3 aim = m_character.GetAimDir(origin);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            float speed = m_randomVelocity ? UnityEngine.Random.Range(m_projectileVelMin, m_projectileVel) : m_projectileVel;
            Vector3 direction = aim;
            if (m_projectileAccuracy > 0f)
            {
                // A spread of up to the accuracy's angle, in any direction around the aim.
                Vector3 side = Vector3.Cross(aim, Vector3.up);
                if (side.sqrMagnitude < 1E-4f) side = Vector3.right;
                Quaternion tilt = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, m_projectileAccuracy), side.normalized);
                direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim) * (tilt * aim);
            }

            GameObject projectile = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(direction));
            HitData hit = BuildHit();
            foreach (IProjectile part in projectile.GetComponentsInChildren<IProjectile>())
                part.Setup(m_character, direction * speed, m_attackHitNoise, hit, m_weapon, null);
        }
        if (m_consumeItem) m_character.GetInventory().RemoveItem(m_weapon);
    }

    // What the weapon deals: its damage, its force and tier, and who swung it.
    private HitData BuildHit()
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = shared.m_attackForce;
        hit.m_backstabBonus = shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_toolTier = shared.m_toolTier;
        hit.m_skill = shared.m_skillType;
        hit.m_dodgeable = true;
        hit.m_blockable = true;
        hit.m_ranged = m_attackType == AttackType.Projectile;
        hit.SetAttacker(m_character);
        return hit;
    }
}
