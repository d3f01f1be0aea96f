using HarmonyLib;
using UnityEngine;

namespace LeviathanAxe.Freeze
{
    // Holds a character frozen by this mod: its AI stands still, its
    // animation stays paused and stagger animations are refused.

    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    internal static class FrozenAIPatch
    {
        // The AI of a frozen character does not run: it stops moving and
        // reports that it did nothing.
        private static bool Prefix(BaseAI __instance, Character ___m_character,
            ref bool __result)
        {
            // Only a character that this mod froze and still owns is held; any other runs its AI
            // as normal.
            if (!Frozen.IsOwnedFrozen(___m_character)) return true;
            // Skipping UpdateAI alone would leave the last move order in force, so movement is
            // stopped explicitly.
            __instance.StopMoving();
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class FrozenAnimationPatch
    {
        // When the animator was already stopped, a marked character keeps it
        // stopped and gets the frozen look.
        private static void Prefix(Animator ___m_animator, out float __state)
        {
            // The speed is captured before the game's update so the postfix can tell whether the
            // animator was already stopped coming into this frame.
            __state = ___m_animator != null ? ___m_animator.speed : 1f;
        }

        private static void Postfix(Animator ___m_animator, Character ___m_character, float __state)
        {
            // A speed of 0.01 or more before the update means the animator was running, and it is
            // left to the game.
            if (__state >= 0.01f || ___m_animator == null
                || ___m_character == null || !Frozen.HasMarker(___m_character)) return;

            // A tiny non-zero speed rather than zero keeps the pose held while the animator still
            // counts as running.
            ___m_animator.speed = Frozen.HeldSpeed;
            FrozenLook.Cover(___m_character);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    internal static class FrozenStaggerPatch
    {
        // While frozen, stagger is refused.
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the game's stagger handler altogether, so no stagger animation
            // starts.
            return !Frozen.IsOwnedFrozen(__instance);
        }
    }
}
