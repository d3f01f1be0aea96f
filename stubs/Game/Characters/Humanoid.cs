// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

// A character with hands: an inventory, items equipped in the right and left hands, shown
// through its VisEquipment, and attacks made with the item in hand.
public partial class Humanoid : Character
{
    // Items the character starts with, equipped when they go in a hand.
    public GameObject[] m_defaultItems = new GameObject[0];

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_inventory.m_onChanged = OnInventoryChanged;
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        GiveDefaultItems();
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item) && item.IsHandItem() && m_rightItem == null) EquipItem(item, false);
        }
    }

    protected override void Update()
    {
        base.Update();
        UpdateAttack(Time.deltaTime);
    }

    private void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        if (IsDead() || !m_currentAttack.Update(dt)) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;

    public override bool InAttack() => m_currentAttack != null;

    protected override void OnStagger()
    {
        m_currentAttack = null;
    }

    // Where a thrown or shot projectile leaves: the right hand, or the chest without one.
    public Vector3 GetHandPoint()
    {
        Transform hand = m_visEquipment != null ? m_visEquipment.m_rightHand : null;
        return hand != null ? hand.position : GetCenterPoint();
    }

    // The direction of an attack from the given point.
    public virtual Vector3 GetAimDir(Vector3 from) => GetLookDir();

    // ------------------------------------------------------------------ attack

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = m_rightItem;
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        if (IsPlayer()) WorldLog.Report($"{m_name} started {(secondaryAttack ? "secondary attack" : "attack")} with {weapon.m_shared.m_name}");
        return true;
    }

    // ------------------------------------------------------------------- equip

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem);

    /// <summary>
    /// The triggerEquipEffects argument has no effect in this stub; the game plays the item's equip
    /// effects when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsHandItem()) return false;
        // No changing hands in the middle of a swing.
        if (InAttack()) return false;

        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_leftItem != null) UnequipItem(m_leftItem, false);
            if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
            m_leftItem = item;
            m_hiddenLeftItem = null;
        }
        else
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            if (item.IsTwoHanded() && m_leftItem != null) UnequipItem(m_leftItem, false);
            m_rightItem = item;
            m_hiddenRightItem = null;
        }
        item.m_equipped = true;
        if (item.m_dropPrefab == null) item.m_dropPrefab = ItemDrop.ItemData.FindPrefab(item);
        SetupVisEquipment();
        WorldLog.Report($"{m_name} equipped {item.m_shared.m_name}");
        return true;
    }

    /// <summary>
    /// The triggerEquipEffects argument has no effect in this stub either; the game plays the
    /// item's unequip effects when it is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        if (!IsItemEquiped(item)) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
        WorldLog.Report($"{m_name} unequipped {item.m_shared.m_name}");
    }

    // Puts the hand items away; returns whether anything was put away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        ItemDrop.ItemData right = m_rightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand) m_hiddenLeftItem = left;
        WorldLog.Report($"{m_name} put away the hand items");
        return true;
    }

    // Takes the put-away hand items out again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        WorldLog.Report($"{m_name} took out the hand items");
        if (right != null) EquipItem(right, true);
        if (left != null) EquipItem(left, true);
    }

    // Equipped or put-away items that left the inventory are let go.
    private void OnInventoryChanged()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem, false);
        if (m_leftItem != null && !m_inventory.ContainsItem(m_leftItem)) UnequipItem(m_leftItem, false);
        if (m_hiddenRightItem != null && !m_inventory.ContainsItem(m_hiddenRightItem)) m_hiddenRightItem = null;
        if (m_hiddenLeftItem != null && !m_inventory.ContainsItem(m_hiddenLeftItem)) m_hiddenLeftItem = null;
    }

    private void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem != null ? m_rightItem.m_dropPrefab : null);
        m_visEquipment.SetLeftItem(m_leftItem != null ? m_leftItem.m_dropPrefab : null);
    }
}
