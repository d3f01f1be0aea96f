// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A living thing: health kept in its network record, damage, stagger, death, status effects
// and a plain walk along its move direction.
public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Boss,
    }

    // Above this height lie the interiors (dungeons and the like).
    private const float InteriorHeight = 3000f;
    private const float StaggerTime = 1f;
    private const float DeathDelay = 1f;

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int HealthKey = "health".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public bool m_run;
    // A single hit whose damage times its stagger multiplier reaches this share of the maximum
    // health staggers.
    public float m_staggerDamageFactor = 0.5f;
    // Tools (chop, pickaxe) do not hurt the living.
    public HitData.DamageModifiers m_damageModifiers = new HitData.DamageModifiers
    {
        m_chop = HitData.DamageModifier.Ignore,
        m_pickaxe = HitData.DamageModifier.Ignore,
    };
    public Transform m_head;
    public Transform m_eye;
    public WeakSpot[] m_weakSpots;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Collider m_collider;
    protected CharacterAnimEvent m_animEvent;
    protected Vector3 m_moveDir;
    protected bool m_secondaryAttackHold;
    private Animator m_animator;
    private Rigidbody m_body;
    private bool m_lodVisible;
    private float m_localHealth;
    private float m_staggerTimer;
    private bool m_dead;

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(character => character == null);
        return s_characters;
    }

    public static bool InInterior(Vector3 point) => point.y > InteriorHeight;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_weakSpots = GetComponentsInChildren<WeakSpot>();
        m_seman = new SEMan(this, m_nview);
        m_lodVisible = true;
        m_localHealth = m_health;
        if (m_eye == null) m_eye = transform;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        // A death dealt through another view of this character shows on its record.
        if (m_nview.IsOwner() && !m_dead && GetHealth() <= 0f) OnDeath();
        if (m_nview.IsOwner() && !IsDead())
        {
            // A staggering character does nothing of its own until it recovers.
            if (m_baseAI != null && !IsStaggering()) m_baseAI.UpdateAI(dt);
            if (IsStaggering()) m_moveDir = Vector3.zero;
            UpdateMotion(dt);
        }
        if (m_animEvent != null) m_animEvent.CustomFixedUpdate(dt);
    }

    /// <summary>
    /// Walks by moving the transform straight along the flat move direction at walk or run speed,
    /// with no rigidbody, gravity or ground contact; the game instead moves the character through
    /// its rigidbody.
    /// </summary>
    private void UpdateMotion(float dt)
    {
        Vector3 direction = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (direction.sqrMagnitude < 1E-4f) return;
        float speed = m_run ? m_runSpeed : m_speed;
        m_seman.ModifySpeed(speed, ref speed);
        transform.rotation = Quaternion.LookRotation(direction.normalized);
        if (speed > 0f) transform.position += direction.normalized * (speed * dt);
    }

    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool InAttack() => false;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    // Nothing here to sit on, ride or hold on to.
    public bool IsAttached() => false;
    // The world here holds no water.
    public bool IsSwimming() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;

    public void SetMoveDir(Vector3 direction) => m_moveDir = direction;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;

    public virtual Vector3 GetLookDir() => transform.forward;

    public Vector3 GetCenterPoint() =>
        m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;

    public float GetRadius()
    {
        if (m_collider is CapsuleCollider capsule) return capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
        return m_collider != null ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : 0.5f;
    }

    // -------------------------------------------------------------------- health

    public float GetMaxHealth() => m_health;

    public float GetHealth()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(HealthKey, m_health) : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(HealthKey, health);
        if (health <= 0f && !m_dead) OnDeath();
    }

    public bool IsDead() => m_dead || GetHealth() <= 0f;

    // ------------------------------------------------------------------- damage

    public virtual void Damage(HitData hit)
    {
        // The hit is applied at once on whichever view this is called on, whereas the game's
        // Damage sends the hit by RPC to the character's owner and applies it there.
        if (hit == null || IsDead()) return;
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            if (this is Player player) player.HitWhileDodging();
            return;
        }

        Character attacker = hit.GetAttacker();
        // Between players only when both have PvP on.
        if (attacker != null && attacker != this && attacker.IsPlayer() && IsPlayer() &&
            !(attacker.IsPVPEnabled() && IsPVPEnabled())) return;
        if (attacker != null && m_baseAI != null && BaseAI.IsEnemy(attacker, this)) m_baseAI.SetAlerted(true);

        HitData.DamageTypes damage = hit.m_damage;
        WeakSpot weakSpot = WeakSpotOf(hit.m_hitCollider);
        if (weakSpot != null) weakSpot.m_damageModifiers.Apply(ref damage);
        else m_damageModifiers.Apply(ref damage);
        float total = damage.GetTotalDamage();

        float health = GetHealth() - total;
        SetHealthSilently(health);
        WorldLog.Report($"{m_name} took {total:0.0} damage{(weakSpot != null ? " on its weak spot" : "")} (health {Mathf.Max(0f, health):0.0}/{GetMaxHealth():0.0})");

        if (health <= 0f)
        {
            OnDeath();
            return;
        }

        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);

        // Only this one hit is weighed here; the game adds stagger damage up across hits and lets
        // it wane over time.
        if (hit.m_staggerMultiplier > 0f && total * hit.m_staggerMultiplier >= GetMaxHealth() * m_staggerDamageFactor)
            RPC_Stagger(0L, hit.m_dir);
    }

    private void SetHealthSilently(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(HealthKey, health);
    }

    private WeakSpot WeakSpotOf(Collider collider)
    {
        if (collider == null || m_weakSpots == null) return null;
        foreach (WeakSpot spot in m_weakSpots)
            if (spot != null && spot.m_collider == collider) return spot;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = StaggerTime;
        m_moveDir = Vector3.zero;
        OnStagger();
        WorldLog.Report($"{m_name} staggered");
    }

    protected virtual void OnStagger()
    {
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_moveDir = Vector3.zero;
        WorldLog.Report($"{m_name} died");
        // Players are left in place; any other character is removed with Unity's delayed Destroy
        // and leaves no ragdoll, drops or death effects, whereas the game destroys it through its
        // network view.
        if (!IsPlayer()) Destroy(gameObject, DeathDelay);
    }
}
