// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using UnityEngine;

// One hit: its damage by kind, where and from whom it comes, and what it carries with it.
public partial class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, float multiplier = 1f)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }
    }

    // How a target takes each kind of damage.
    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        public void Apply(ref DamageTypes damage)
        {
            damage.m_blunt *= Factor(m_blunt);
            damage.m_slash *= Factor(m_slash);
            damage.m_pierce *= Factor(m_pierce);
            damage.m_chop *= Factor(m_chop);
            damage.m_pickaxe *= Factor(m_pickaxe);
            damage.m_fire *= Factor(m_fire);
            damage.m_frost *= Factor(m_frost);
            damage.m_lightning *= Factor(m_lightning);
            damage.m_poison *= Factor(m_poison);
            damage.m_spirit *= Factor(m_spirit);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public int m_statusEffectHash;
    public float m_staggerMultiplier = 1f;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public bool m_ranged;
    public bool m_dodgeable;
    public bool m_blockable;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The attacking character, found among the living ones by its network id.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character character in Character.GetAllCharacters())
            if (character.GetZDOID().Equals(m_attacker)) return character;
        return null;
    }
}
