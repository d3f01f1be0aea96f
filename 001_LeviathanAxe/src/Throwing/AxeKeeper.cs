/*
 * Runs one player's side of a thrown axe, from wind-up to catch. On the owning client, Update
 * times the wind-up to choose a horizontal or vertical throw, watches the live axe, reacts to the
 * recall key and retries equips that failed. On other clients it rebuilds the axe from the state
 * the owner wrote to the player's ZDO, applying it only when the revision changes. OnThrowStarted,
 * TakeLaunchKind, OnThrown, Recall, OnCaught and the Consume methods are the entry points, and
 * Publish writes axe state to the ZDO. _axe and _item are set together in OnThrown and cleared
 * together in DestroyAxe.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using LeviathanAxe.Content;
using LeviathanAxe.Freeze;
using LeviathanAxe.Look;
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    /// <summary>
    /// Per-player throw brain: launching, recall, catching and re-equipping.
    /// </summary>
    internal sealed class AxeKeeper : MonoBehaviour
    {
        /// <summary>
        /// Seconds during which a failed or carried-over equip keeps being retried before it is
        /// dropped.
        /// </summary>
        private const float PendingEquipTime = 1.5f;
        private const float CatchShakeRange = 10f;
        private const float CatchShakeStrength = 0.6f;
        /// <summary>
        /// Seconds the secondary button must stay held after a throw starts for the throw to count
        /// as vertical.
        /// </summary>
        internal const float WindUpTime = 0.35f;

        /// <summary>
        /// Cached keeper of the local player; Local looks it up again whenever the local player
        /// changes.
        /// </summary>
        private static AxeKeeper _local;
        private Player _player;
        private ZNetView _nview;
        private ThrownAxe _axe;
        private CatchReach _reach;
        private ItemDrop.ItemData _item;
        private bool _equipOnCatch;
        private ItemDrop.ItemData _pendingEquip;
        private float _pendingEquipUntil;
        /// <summary>
        /// Set when a throw or recall takes the secondary press, and cleared only once the button
        /// is released, so one held press triggers at most one recall and no attack with the axe.
        /// </summary>
        private bool _secondaryLatched;
        private bool _charged;
        /// <summary>
        /// True if the secondary button was up at any moment of the wind-up.
        /// </summary>
        private bool _releasedInWindUp;
        /// <summary>
        /// None until Decide commits a kind; reset by TakeLaunchKind and by the stale-throw timeout
        /// in UpdateOwner.
        /// </summary>
        private ThrowKind _launchKind;

        internal static AxeKeeper Local
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null) return null;
                // A destroyed component compares equal to null under Unity's overload, so a
                // removed keeper is looked up again as well.
                if (_local == null || _local._player != player)
                    _local = player.GetComponent<AxeKeeper>();
                return _local;
            }
        }

        internal bool HasAxeOut { get { return _axe != null; } }
        internal bool AxeReturning { get { return _axe != null && _axe.Phase == AxePhase.Returning; } }

        /// <summary>
        /// Looked up on first use and cached; a destroyed CatchReach reads as null and is fetched
        /// again.
        /// </summary>
        internal CatchReach Reach { get { return _reach != null ? _reach : _reach = GetComponent<CatchReach>(); } }

        /// <summary>
        /// True only while an axe is out and the given item is the same object that was thrown.
        /// </summary>
        internal bool IsThrown(ItemDrop.ItemData item) { return _axe != null && item != null && item == _item; }
        internal ItemDrop.ItemData PendingEquip { get { return _pendingEquip; } }

        /// <summary>
        /// UpdateOwner retries this equip through TryPendingEquip until it succeeds or 1.5 s have
        /// passed.
        /// </summary>
        internal void ResumeEquip(ItemDrop.ItemData item)
        {
            _pendingEquip = item;
            _pendingEquipUntil = Time.time + PendingEquipTime;
        }

        internal FrostGauge Frost { get; } = new FrostGauge();

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Nothing runs until the network view is valid; ownership then picks the owner or the
            // mirror path on each frame.
            if (_nview == null || !_nview.IsValid()) return;
            try
            {
                if (_nview.IsOwner()) UpdateOwner();
                else UpdateMirror();
            }
            catch (Exception error)
            {
                // The error is logged once under a single key and then swallowed, so a repeating
                // failure neither floods the log nor stops later frames.
                Log.ErrorOnce("AxeKeeper.Update", error);
            }
        }

        private void OnDestroy()
        {
            // Removes an axe still out when the keeper goes away; the shared record is not touched
            // here.
            if (_axe != null) UnityEngine.Object.Destroy(_axe.gameObject);
        }

        // ------------------------------------------------------------------ owner

        private void UpdateOwner()
        {
            bool secondaryHeld = GameAccess.SecondaryAttackHold(_player);
            // Releasing the button unlatches it, so the next press can recall again.
            if (!secondaryHeld) _secondaryLatched = false;
            // During wind-up, any release of the secondary button before 0.35 s marks the throw as
            // horizontal rather than vertical.
            if (_throwStart >= 0f && _launchKind == ThrowKind.None)
            {
                _releasedInWindUp |= !secondaryHeld;
                // Once 0.35 s have passed since OnThrowStarted, the kind is committed even if the
                // attack has not launched yet.
                if (Time.time - _throwStart >= WindUpTime) Decide();
            }
            else if (_throwStart >= 0f && !_player.InAttack() && _axe == null && Time.time - _throwStart > WindUpTime + 1.0f)
            {
                // A throw that began but never launched is forgotten after 1.35 s (wind-up plus
                // one second) with no attack running and no axe out, so a later throw starts from
                // scratch.
                _throwStart = -1f;
                _launchKind = ThrowKind.None;
            }

            // An item still recorded with no axe object means the axe was destroyed without going
            // through Catch; Clear resets the recorded item and the equip request.
            if (_item != null && _axe == null)
            {
                Clear();
            }
            else if (_axe != null)
            {
                // If the thrown item is no longer in the inventory, the axe is removed with an
                // impact effect at its current position.
                if (!_player.GetInventory().ContainsItem(_item))
                {
                    Effects.Impact(_axe.transform.position, Vector3.down, false);
                    Clear();
                }
                else if (RecallKeyDown()) Recall(false);
            }
            if (_pendingEquip != null) TryPendingEquip();
        }

        private void UpdateMirror()
        {
            ZDO zdo = _nview.GetZDO();
            int revision = AxeNet.Revision(zdo);
            // Mirrors act only when the owner's revision changes; _appliedRevision starts at
            // int.MinValue, so the first frame normally applies the record.
            if (revision == _appliedRevision) return;
            _appliedRevision = revision;
            AxeNetState state = AxeNet.Read(zdo);
            if (state.Phase == AxePhase.None)
            {
                // Phase None means the owner has no axe out, so the local copy is destroyed.
                DestroyAxe();
                return;
            }
            if (_axe == null)
            {
                _axe = ThrownAxe.Spawn(state.Position);
                // The revision is already recorded, so if spawning fails this state is not retried
                // until the owner writes again.
                if (_axe == null) return;
                _axe.InitMirror(this, _player, state.Quality);
            }
            _axe.ApplyNetState(state);
        }

        // ----------------------------------------------------------------- launch

        /// <summary>A throw just began: its kind is decided once the wind-up has passed.</summary>
        internal void OnThrowStarted()
        {
            _throwStart = Time.time;
            // If the button is already up when the throw starts, the throw is horizontal from the
            // outset.
            _releasedInWindUp = !GameAccess.SecondaryAttackHold(_player);
            _launchKind = ThrowKind.None;
            AxeLook look = GetComponent<AxeLook>();
            if (look != null) look.Kindle();
        }

        /// <summary>Takes the committed kind for the attack, deciding it now if the wind-up has not yet done so.</summary>
        internal ThrowKind TakeLaunchKind()
        {
            // The attack can launch before wind-up ends; deciding here then still publishes the
            // kind, and an undecided one falls back to Horizontal.
            if (_throwStart >= 0f && _launchKind == ThrowKind.None) Decide();
            ThrowKind kind = _launchKind == ThrowKind.None ? ThrowKind.Horizontal : _launchKind;
            // Clearing the start keeps the wind-up check and the stale-throw timeout in
            // UpdateOwner from acting on a throw that has already launched.
            _throwStart = -1f;
            _launchKind = ThrowKind.None;
            return kind;
        }

        private void Decide()
        {
            // Holding through the whole wind-up gives Vertical; the kind is written to the ZDO so
            // peers see the same swing.
            _launchKind = _releasedInWindUp ? ThrowKind.Horizontal : ThrowKind.Vertical;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo != null) AxeNet.WriteSwing(zdo, _launchKind, AxeNet.NowTicks());
        }

        /// <summary>The kind committed for the attack now under way.</summary>
        internal ThrowKind PendingKind { get { return _launchKind; } }

        // ---------------------------------------------------------------- charge

        internal bool Charged { get { return _charged; } }
        internal void Charge() { _charged = true; }
        /// <summary>
        /// Returns the flag and clears it, so one charge is spent by one reader; Catch reads
        /// _charged without clearing it.
        /// </summary>
        internal bool TakeCharge() { bool charged = _charged; _charged = false; return charged; }

        internal void OnThrown(ThrownAxe axe, ItemDrop.ItemData item)
        {
            // A different live axe is destroyed first, which also publishes Phase None, before the
            // new axe is recorded.
            if (_axe != null && _axe != axe) DestroyAxe();
            _axe = axe;
            _item = item;
            _equipOnCatch = false;
            _pendingEquip = null;
            // Latching the button and zeroing the queued secondary-attack timer stop the same
            // press from recalling at once or firing a queued attack.
            _secondaryLatched = true;
            GameAccess.QueuedSecondaryAttack(_player) = 0f;
            _player.UnequipItem(item, false);
        }

        internal bool Recall(bool equipOnCatch)
        {
            if (_axe == null) return false;
            // Requests accumulate: once any recall asks to equip on catch, the request stays until
            // the next OnThrown or Clear.
            _equipOnCatch |= equipOnCatch;
            _axe.BeginReturn();
            return true;
        }

        internal void OnCaught() { Catch(true); }

        /// <summary>Cleanup when the local player leaves. Only the owner touches the shared record.</summary>
        internal void Shutdown()
        {
            if (_axe == null) return;
            // On the owner, leaving counts as a catch without shake, so the axe may be
            // re-equipped; elsewhere only the local copy is destroyed and the shared record is
            // left alone.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner()) Catch(false);
            else
            {
                UnityEngine.Object.Destroy(_axe.gameObject);
                _axe = null;
            }
        }

        private void Catch(bool shake)
        {
            // Item, request and catch point are read before DestroyAxe, because it clears _item
            // and the axe.
            ItemDrop.ItemData item = _item;
            bool requested = _equipOnCatch;
            bool equip = requested || Settings.AutoEquipOnCatch.Value;
            Vector3 catchPoint = _axe != null ? _axe.transform.position : _player.GetCenterPoint();
            DestroyAxe();
            if (shake && GameCamera.instance != null)
                GameCamera.instance.AddShake(_player.transform.position, CatchShakeRange, CatchShakeStrength, false);
            if (shake && _charged) Effects.Shards(catchPoint);
            if (item == null || !equip || !_player.GetInventory().ContainsItem(item)) return;
            // An automatic equip is skipped when the hands are not free; an explicit request goes
            // ahead regardless.
            if (!requested && !HandsFree()) return;
            if (!_player.EquipItem(item, true))
            {
                // A refused equip becomes a pending equip, retried by TryPendingEquip for 1.5 s.
                _pendingEquip = item;
                _pendingEquipUntil = Time.time + PendingEquipTime;
            }
        }

        /// <summary>
        /// Secondary attack while the axe is out recalls it when the right hand is free; returns whether the
        /// input was consumed.
        /// </summary>
        internal bool ConsumeSecondaryAttack()
        {
            if (_axe != null)
            {
                // Not consumed when the setting is off or the right hand holds something, so the
                // game's own secondary attack runs.
                if (!Settings.RecallWithSecondaryAttack.Value || _player.RightItem != null) return false;
                if (!_secondaryLatched)
                {
                    _secondaryLatched = true;
                    // Only the first frame of a held press recalls; every later frame of the same
                    // hold is still consumed, with no effect.
                    Recall(false);
                }
                GameAccess.QueuedSecondaryAttack(_player) = 0f;
                return true;
            }
            // Right after a throw, or after a catch that re-equipped the axe while the button was
            // still held, the press is swallowed instead of becoming a secondary attack with the
            // axe.
            if (_secondaryLatched && LeviathanItem.Is(_player.RightItem))
            {
                GameAccess.QueuedSecondaryAttack(_player) = 0f;
                return true;
            }
            return false;
        }

        internal bool ConsumeHideKey()
        {
            if (_axe == null || !Settings.RecallWithHideKey.Value || !HideKeyDown()) return false;
            // Unlike the recall key and the secondary attack, the hide key asks for the axe to be
            // equipped on catch.
            Recall(true);
            return true;
        }

        // -------------------------------------------------------------- networking

        internal void Publish(AxeNetState state)
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;
            // Quality comes from the thrown item and falls back to 1 when none is recorded, so
            // callers need not set it.
            state.Quality = _item != null ? _item.m_quality : 1;
            AxeNet.Write(zdo, state);
        }

        private void Clear()
        {
            DestroyAxe();
            _equipOnCatch = false;
        }

        private void DestroyAxe()
        {
            if (_axe != null) UnityEngine.Object.Destroy(_axe.gameObject);
            _axe = null;
            _item = null;
            // Only the owner publishes Phase None; a mirror that destroys its copy leaves the
            // shared record alone.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner()) Publish(new AxeNetState { Phase = AxePhase.None });
        }

        private bool HandsFree()
        {
            ItemDrop.ItemData left = _player.LeftItem;
            return _player.RightItem == null && (left == null || !left.IsTwoHanded());
        }

        private void TryPendingEquip()
        {
            // The equip is dropped once it expires, is already equipped or has left the inventory;
            // attacking or dodging only postpones it.
            if (Time.time > _pendingEquipUntil || _player.IsItemEquiped(_pendingEquip) ||
                !_player.GetInventory().ContainsItem(_pendingEquip))
            {
                _pendingEquip = null;
                return;
            }
            if (_player.InAttack() || _player.InDodge()) return;
            if (_player.EquipItem(_pendingEquip, true)) _pendingEquip = null;
        }

        private static bool HideKeyDown()
        {
            return ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide");
        }

        private static bool RecallKeyDown()
        {
            KeyboardShortcut shortcut = Settings.RecallKey.Value;
            // A main key of None turns the shortcut off, and no key counts while the console,
            // menu, text input, map text input, inventory or focused chat is open.
            if (shortcut.MainKey == KeyCode.None || !TakesInput()) return false;
            if (!UnityInput.Current.GetKeyDown(shortcut.MainKey)) return false;
            // Every modifier must be held at the frame the main key goes down; other held keys are
            // not checked.
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!UnityInput.Current.GetKey(modifier)) return false;
            return true;
        }

        private static bool TakesInput()
        {
            return !global::Console.IsVisible() && !Menu.IsVisible() && !global::TextInput.IsVisible() &&
                !Minimap.InTextInput() && !InventoryGui.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());
        }
        private int _appliedRevision = int.MinValue;
        /// <summary>
        /// -1 while no throw is in wind-up; otherwise the Time.time at which OnThrowStarted ran.
        /// </summary>
        private float _throwStart = -1f;
    }
}
