// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A creature's mind: it goes for the nearest enemy it sees or has been alerted to, and attacks
// when near enough.
public partial class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 20f;
    // How far beyond the two bodies' edges an attack reaches.
    public float m_attackRange = 1f;
    public float m_attackInterval = 2f;
    public bool m_aggravatable;

    protected Character m_character;
    protected ZNetView m_nview;
    private Character m_target;
    private bool m_alerted;
    private float m_attackTimer;

    private void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<BaseAI> GetAllInstances()
    {
        s_instances.RemoveAll(ai => ai == null);
        return s_instances;
    }

    // Runs each frame for the owner of the creature; returns whether the AI acted.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        if (m_attackTimer > 0f) m_attackTimer -= dt;

        m_target = FindTarget();
        if (m_target == null)
        {
            StopMoving();
            return true;
        }

        Vector3 toward = m_target.transform.position - transform.position;
        toward.y = 0f;
        float reach = m_character.GetRadius() + m_target.GetRadius() + m_attackRange;
        if (toward.magnitude > reach)
        {
            m_character.SetRun(m_alerted);
            m_character.SetMoveDir(toward.normalized);
            return true;
        }

        StopMoving();
        if (toward.sqrMagnitude > 1E-4f) transform.rotation = Quaternion.LookRotation(toward.normalized);
        if (m_attackTimer <= 0f && !m_character.InAttack() && m_character.StartAttack(m_target, false))
        {
            m_attackTimer = m_attackInterval;
            WorldLog.Report($"{m_character.m_name} attacks {m_target.m_name}");
        }
        return true;
    }

    // The nearest living enemy in sight, or at any distance once alerted.
    private Character FindTarget()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if ((distance > m_viewRange && !m_alerted) || distance >= bestDistance) continue;
            best = other;
            bestDistance = distance;
        }
        if (best != null && !m_alerted && bestDistance <= m_viewRange) SetAlerted(true);
        return best;
    }

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public void SetAlerted(bool alerted)
    {
        if (m_alerted == alerted) return;
        m_alerted = alerted;
        if (alerted && m_character != null) WorldLog.Report($"{m_character.m_name} is alerted");
    }

    public bool IsAggravatable() => m_aggravatable;

    // Here the players' side stands against every creature: two players are enemies only when
    // both have PvP on, two creatures never.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        return (a.GetFaction() == Character.Faction.Players) != (b.GetFaction() == Character.Faction.Players);
    }

    // A projectile striking near creatures alerts those that are the attacker's enemies.
    public static void DoProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        foreach (BaseAI ai in GetAllInstances())
        {
            if (ai.m_character == null || (attacker != null && !IsEnemy(attacker, ai.m_character))) continue;
            if (Vector3.Distance(ai.transform.position, center) <= range) ai.SetAlerted(true);
        }
    }
}
