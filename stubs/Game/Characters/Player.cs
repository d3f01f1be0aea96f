// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A player: the local one turns the input the host sets into the game's calls; it looks
// where the host aims it.
public partial class Player : Humanoid
{
    private const float QueueTime = 0.5f;
    private const float DodgeTime = 0.8f;
    private const float DodgeInvincibleTime = 0.5f;
    private const float MaxAdrenaline = 100f;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private Vector3 m_lookDir = Vector3.forward;
    private bool m_pvp;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private float m_dodgeTimer;
    private float m_adrenaline;
    private Skills m_skills;

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(player => player == null);
        return s_players;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_lookDir = transform.forward;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;

    public void SetPVP(bool enabled)
    {
        if (m_pvp == enabled) return;
        m_pvp = enabled;
        WorldLog.Report($"{m_name} turned PvP {(enabled ? "on" : "off")}");
    }

    // ------------------------------------------------------------------- look

    // Not the game's: the host aims the player; the body turns to the look's heading.
    public void SetLookDir(Vector3 direction)
    {
        if (direction.sqrMagnitude < 1E-6f) return;
        m_lookDir = direction.normalized;
        Vector3 heading = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (heading.sqrMagnitude > 1E-6f) transform.rotation = Quaternion.LookRotation(heading.normalized);
    }

    public override Vector3 GetLookDir() => m_lookDir;

    public Quaternion GetLookYaw()
    {
        Vector3 heading = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        return heading.sqrMagnitude > 1E-6f ? Quaternion.LookRotation(heading.normalized) : transform.rotation;
    }

    // ------------------------------------------------------------------ dodge

    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => m_dodgeTimer > DodgeTime - DodgeInvincibleTime;

    public void Dodge()
    {
        if (InDodge() || InAttack() || IsDead()) return;
        m_dodgeTimer = DodgeTime;
        WorldLog.Report($"{m_name} dodged");
    }

    public void HitWhileDodging()
    {
        WorldLog.Report($"{m_name} dodged a hit");
    }

    // ------------------------------------------------------------- skills etc.

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public void AddAdrenaline(float value)
    {
        m_adrenaline = Mathf.Clamp(m_adrenaline + value, 0f, MaxAdrenaline);
    }

    // ------------------------------------------------------------------ input

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        if (this == m_localPlayer && m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsDead())
            UpdateInput(dt);
    }

    private void UpdateInput(float dt)
    {
        m_secondaryAttackHold = ZInput.GetButton("SecondaryAttack");

        // A press that cannot start the attack at once is kept for a moment and tried again.
        if (ZInput.GetButtonDown("Attack")) m_queuedAttackTimer = QueueTime;
        if (ZInput.GetButtonDown("SecondaryAttack")) m_queuedSecondAttackTimer = QueueTime;
        if (m_queuedAttackTimer > 0f)
        {
            if (StartAttack(null, false)) m_queuedAttackTimer = 0f;
            else m_queuedAttackTimer -= dt;
        }
        if (m_queuedSecondAttackTimer > 0f)
        {
            if (StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
            else m_queuedSecondAttackTimer -= dt;
        }

        if (ZInput.GetButtonDown("Dodge")) Dodge();

        if (ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide"))
        {
            if (m_rightItem != null || m_leftItem != null) HideHandItems();
            else ShowHandItems();
        }

        for (int slot = 1; slot <= 8; slot++)
            if (ZInput.GetButtonDown("Hotbar" + slot)) UseHotbarItem(slot);
    }

    // The item in hotbar slot 1 to 8 goes in hand, or out of it.
    public void UseHotbarItem(int slot)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(slot - 1, 0);
        if (item != null) ToggleEquipped(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsHandItem()) return false;
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
            return true;
        }
        return EquipItem(item, true);
    }
}
