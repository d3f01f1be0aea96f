// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using UnityEngine;

// An item lying in the world; its prefab carries the item's data for the inventory.
public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // The game ties an item in the world to the registered prefab it comes from.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            Bow,
            Shield,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Torch,
            Tool,
            Misc,
        }

        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        // A copy of this item; the shared data stays shared, as between every copy of one item.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);

        // The base damage plus the per-level damage for each level above the first.
        public HitData.DamageTypes GetDamage(int quality)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon ||
                type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow || type == ItemType.Torch;
        }

        public bool IsTwoHanded() =>
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
            m_shared.m_itemType == ItemType.Bow;

        // Whether the item goes in a hand when equipped (rather than on the body or nowhere).
        public bool IsHandItem()
        {
            ItemType type = m_shared.m_itemType;
            return IsWeapon() || type == ItemType.Tool || type == ItemType.Shield;
        }

        // The registered item prefab whose data this item shares.
        internal static GameObject FindPrefab(ItemData item)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared == item.m_shared) return prefab;
            }
            return null;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public int m_toolTier;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_blockPower = 10f;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public int m_value;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
        }
    }
}
