// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// A state a character carries for a time: set up when added, updated every frame, stopped
// once its time to live has passed.
public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    // Seconds it lasts; 0 lasts until removed.
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    protected Character m_character;
    protected float m_time;

    private GameObject[] m_startEffectInstances;

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startEffects != null && character != null)
        {
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        RemoveStartEffects();
        if (m_stopEffects != null && m_character != null)
        {
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
        }
    }

    // Public as the game has it, so subclasses override it; Unity calls it when the copy goes.
    public virtual void OnDestroy()
    {
        RemoveStartEffects();
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public int NameHash() => name.GetStableHashCode();

    private void RemoveStartEffects()
    {
        if (m_startEffectInstances == null)
        {
            return;
        }
        foreach (GameObject effect in m_startEffectInstances)
        {
            if (effect != null)
            {
                Object.Destroy(effect);
            }
        }
        m_startEffectInstances = null;
    }
}

// A character's status effects: each a copy of the one registered in ObjectDB.
public partial class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    // Adds a copy of the registered effect, if it may be added; one already there starts over
    // when resetTime asks it to.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect present = GetStatusEffect(nameHash);
        if (present != null)
        {
            if (resetTime)
            {
                present.ResetTime();
                WorldLog.Report($"status effect {present.name} renewed on {Who()}");
            }
            return present;
        }
        StatusEffect registered = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (registered == null)
        {
            return null;
        }
        if (!registered.CanAdd(m_character))
        {
            WorldLog.Report($"status effect {registered.name} refused by {Who()}");
            return null;
        }
        StatusEffect copy = Object.Instantiate(registered);
        copy.name = registered.name;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        WorldLog.Report($"status effect {copy.name} added to {Who()}{(copy.m_ttl > 0f ? $" for {copy.m_ttl:0.##} s" : "")}");
        return copy;
    }

    // Every frame: each effect moves on; those done are stopped and destroyed.
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            if (effect == null)
            {
                m_statusEffects.Remove(effect);
                continue;
            }
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                Remove(effect, "ended on");
            }
        }
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect != null)
            {
                effect.ModifySpeed(baseSpeed, ref speed, m_character, m_character != null ? m_character.GetMoveDir() : Vector3.zero);
            }
        }
    }

    private void Remove(StatusEffect effect, string report)
    {
        m_statusEffects.Remove(effect);
        effect.Stop();
        if (report != null)
        {
            WorldLog.Report($"status effect {effect.name} {report} {Who()}");
        }
        Object.Destroy(effect);
    }

    private string Who() => m_character == null ? "nobody" : !string.IsNullOrEmpty(m_character.m_name) ? m_character.m_name : m_character.name;
}
