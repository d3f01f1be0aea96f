/*
 * Harmony patches that link game events for players and humanoids to the axe code. Player.Awake
 * hands every new player to LeviathanModule. The other patches check freezing for any humanoid, or
 * pass the local player's secondary attacks, equip toggles and hand hiding to the local AxeKeeper.
 * A prefix that returns false skips the game's method and supplies __result itself.
 */
using HarmonyLib;
using UnityEngine;
using LeviathanAxe.Content;

namespace LeviathanAxe.Throwing
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            LeviathanModule.Settle(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class StartAttackPatch
    {
        // A frozen character cannot attack; the local player's secondary
        // attack may be taken over by the axe keeper.
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Checked for any humanoid before the local-player filter, so a frozen creature cannot
            // start an attack either.
            if (Freeze.Frozen.IsOwnedFrozen(__instance))
            {
                __result = false;
                return false;
            }

            if (!secondaryAttack || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;

            AxeKeeper keeper = AxeKeeper.Local;
            // When the keeper uses up the secondary attack, the game's attack is skipped and
            // reported as not started.
            if (keeper == null || !keeper.ConsumeSecondaryAttack()) return true;

            __result = false;
            return false;
        }

        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Runs only after the game actually started a secondary attack with the axe in the
            // right hand. The HasAxeOut check keeps a second throw from starting while the axe is
            // already out.
            if (!__result || !secondaryAttack || !ReferenceEquals(__instance, Player.m_localPlayer)
                || !LeviathanItem.Is(__instance.RightItem)) return;

            AxeKeeper keeper = AxeKeeper.Local;
            if (keeper != null && !keeper.HasAxeOut) keeper.OnThrowStarted();
        }
    }

    [HarmonyPatch(typeof(Player), "ToggleEquipped")]
    internal static class ToggleEquippedPatch
    {
        // Toggling a thrown axe recalls it instead of changing the equipment.
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;

            AxeKeeper keeper = AxeKeeper.Local;
            if (keeper == null || !keeper.IsThrown(item)) return true;

            // Reporting true makes the toggle count as handled, although the equipment stays as it
            // was.
            keeper.Recall(true);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipItemPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;

            AxeKeeper keeper = AxeKeeper.Local;
            if (keeper == null || !keeper.IsThrown(item)) return true;

            keeper.Recall(true);
            // Unlike the toggle, equipping reports false: the item is recalled but not equipped.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    internal static class HideHandItemsPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;

            AxeKeeper keeper = AxeKeeper.Local;
            if (keeper == null || !keeper.ConsumeHideKey()) return true;

            // When the keeper uses up the hide key, the game's hiding is skipped and reported as
            // not done.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
    internal static class ShowHandItemsPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;

            AxeKeeper keeper = AxeKeeper.Local;
            // ShowHandItems has no result to set, so the return value alone decides whether the
            // game's method runs.
            return keeper == null || !keeper.ConsumeHideKey();
        }
    }
}
