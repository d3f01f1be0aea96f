/*
 * Starts and stops the thrown-axe features in the running game. GameAccess holds reflective
 * read/write handles onto private fields of Character, VisEquipment and Player. LeviathanModule's
 * Start records the log source and the carry dictionary, then installs at once or waits for the
 * content factory's Created event. Install sets the throw and freeze handlers, adds the per-player
 * components to every player present, and re-arms any equip stored under the carry key. Stop
 * clears the handlers, strips the components, shuts down the effect helpers and stores the local
 * player's pending equip in the carry dictionary.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HotReload;
using HarmonyLib;
using LeviathanAxe.Content;
using LeviathanAxe.Freeze;
using LeviathanAxe.Look;
using LeviathanAxe.Throwing;
using UnityEngine;

namespace LeviathanAxe
{
    /// <summary>
    /// Each field is bound once by name and returns the field by reference, so callers can assign
    /// through it as well as read it, as AxeKeeper does when it zeroes QueuedSecondaryAttack.
    /// </summary>
    internal static class GameAccess
    {
        internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        internal static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> CharacterBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        internal static readonly AccessTools.FieldRef<Character, bool> CharacterShown = AccessTools.FieldRefAccess<Character, bool>("m_lodVisible");

        internal static readonly AccessTools.FieldRef<VisEquipment, int> VisibleRightItem =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        internal static readonly AccessTools.FieldRef<Player, float> QueuedSecondaryAttack =
            AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
        internal static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");

        /// <summary>
        /// Yields null for a null character, a missing view or a view that is no longer valid, so a
        /// caller only ever gets the ZDO of a live networked object.
        /// </summary>
        internal static ZDO ZdoOf(Character character)
        {
            if (character == null) return null;
            ZNetView view = CharacterView(character);
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }

    /// <summary>
    /// _installed keeps Stop from tearing down anything Install never set up; _carry is the
    /// context's dictionary, where Leave stores the pending equip and ResumePendingEquip reads it
    /// back.
    /// </summary>
    internal sealed class LeviathanModule : IModule
    {
        private bool _installed;
        private IDictionary<string, object> _carry;
        private const string PendingEquipKey = "pendingEquip";

        /// <summary>Brings the throwing layer to a player.</summary>
        internal static void Settle(Player player)
        {
            // Each component is added only when missing, so repeated calls for the same player add
            // no duplicates.
            if (player.GetComponent<AxeLook>() == null) player.gameObject.AddComponent<AxeLook>();
            if (player.GetComponent<AxeKeeper>() == null) player.gameObject.AddComponent<AxeKeeper>();
            if (player.GetComponent<CatchReach>() == null) player.gameObject.AddComponent<CatchReach>();
            if (player.GetComponent<ThrowSwing>() == null) player.gameObject.AddComponent<ThrowSwing>();
        }

        public void Start(ModuleContext context)
        {
            // Log.Init comes first so that messages from Install reach the context's log source.
            Log.Init(context.Log);
            _carry = context.Carry;
            if (ContentFactory.Ready) Install();
            else ContentFactory.Created += Install;
        }

        private void Install()
        {
            // Unsubscribing first makes Install run once even if Created fires again; removing a
            // handler that was never added does nothing.
            ContentFactory.Created -= Install;
            Effects.Borrow(LeviathanItem.Prefab);
            AxeHits.RegisterYoungTrees();
            ThrownAxeRelay.Handler = new ThrowHandler();
            FrozenEffect.Logic = new FreezeLogic();
            // Players already present at install time receive their components here.
            foreach (Player player in Player.GetAllPlayers()) Settle(player);
            // Runs after Settle so the local player already carries the AxeKeeper that
            // ResumePendingEquip looks up.
            ResumePendingEquip();
            // Set last, so if any step above throws, Stop skips the teardown.
            _installed = true;
        }

        public void Update() { FrozenLook.Tick(); }

        /// <summary>Re-arms an equip carried over from the previous module instance.</summary>
        private void ResumePendingEquip()
        {
            object carried;
            if (_carry == null || !_carry.TryGetValue(PendingEquipKey, out carried)) return;
            // The entry is removed before it is used, so it is applied at most once, even when no
            // local keeper is there to take it.
            _carry.Remove(PendingEquipKey);
            AxeKeeper keeper = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<AxeKeeper>() : null;
            // The as-cast gives null for a value of any other type, and such a value is then
            // dropped.
            ItemDrop.ItemData item = carried as ItemDrop.ItemData;
            if (keeper != null && item != null) keeper.ResumeEquip(item);
        }

        public void Stop()
        {
            // Unsubscribes even when Install never ran, so a module stopped while still waiting
            // for content does not install later.
            ContentFactory.Created -= Install;
            if (!_installed) return;
            _installed = false;
            ThrownAxeRelay.Handler = null;
            FrozenEffect.Logic = null;
            // Leave runs for every player, remote ones included; only the local player's pending
            // equip goes into the carry dictionary.
            foreach (Player player in Player.GetAllPlayers()) Leave(player, _carry);
            RuneBreath.ShutdownAll();
            LightFade.ShutdownAll();
            FrozenLook.ReleaseAll();
        }

        /// <summary>Strips the throwing layer back off a player, carrying a pending equip over to the next instance.</summary>
        private static void Leave(Player player, IDictionary<string, object> carry)
        {
            if (player == null) return;
            AxeKeeper keeper = player.GetComponent<AxeKeeper>();
            if (keeper != null)
            {
                // Shutdown runs before the pending equip is read because, on the owner, it calls
                // Catch, which can itself leave a pending equip when re-equipping fails.
                keeper.Shutdown();
                if (player == Player.m_localPlayer && keeper.PendingEquip != null && carry != null)
                    carry[PendingEquipKey] = keeper.PendingEquip;
                // DestroyImmediate removes the component at once rather than at the end of the
                // frame, so GetComponent calls made after Stop no longer find it.
                UnityEngine.Object.DestroyImmediate(keeper);
            }
            CatchReach catchReach = player.GetComponent<CatchReach>();
            if (catchReach != null) UnityEngine.Object.DestroyImmediate(catchReach);
            ThrowSwing swing = player.GetComponent<ThrowSwing>();
            if (swing != null) UnityEngine.Object.DestroyImmediate(swing);
            AxeLook look = player.GetComponent<AxeLook>();
            if (look != null) UnityEngine.Object.DestroyImmediate(look);
        }
    }
}
