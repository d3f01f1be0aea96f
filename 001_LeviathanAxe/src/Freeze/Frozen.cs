using System;
using System.Collections.Generic;
using LeviathanAxe.Throwing;
using UnityEngine;

namespace LeviathanAxe.Freeze
{
    /// <summary>
    /// Creatures frozen by the axe. A freeze lives while its ZDO marker holds a tick
    /// deadline ahead of now; the freezes this client started are tracked in a set.
    /// </summary>
    internal static class Frozen
    {
        // hash of LeviathanAxe_frozenUntil; a tick deadline, 0 when not frozen
        private static readonly int UntilKey = "LeviathanAxe_frozenUntil".GetStableHashCode();

        // Creatures whose freeze we hold
        private static readonly HashSet<Character> Owned = new();

        // Animator speed of a held creature: near zero, so it looks frozen in place
        internal const float HeldSpeed = 0.0001f;

        // Whether we hold any freeze
        internal static bool Any => Owned.Count > 0;

        // Whether we hold {character}'s freeze ourselves
        internal static bool IsOwnedFrozen(Character character) =>
            Owned.Count > 0 && character && Owned.Contains(character);

        // Whether {character} is eligible for a freeze, ignoring its current state
        internal static bool CanFreeze(Character character) =>
            character &&
            !character.IsPlayer() &&
            !character.IsDead() &&
            Settings.FreezeDuration.Value > 0f &&
            (Settings.FreezeBosses.Value || !character.IsBoss());

        // Starts a freeze of {duration} seconds from now: stamps the marker, stops the
        // creature's AI from moving, then holds it.
        internal static void Begin(Character character, float duration)
        {
            // A destroyed or null creature is ignored, so the set never gains a dead entry here.
            if (!character) return;
            Owned.Add(character);
            // Without a ZDO no deadline is stamped, so the creature is held locally but HasMarker
            // reports it unfrozen.
            ZDO zdo = GameAccess.ZdoOf(character);
            if (zdo != null)
                zdo.Set(UntilKey, AxeNet.NowTicks() + (long)(duration * TimeSpan.TicksPerSecond));
            // Stopping the AI first keeps it from issuing a new move the same frame the hold
            // zeroes it.
            character.GetBaseAI()?.StopMoving();
            Hold(character);
        }

        // Holds a frozen {character} in place: pinned animator speed, no moving, no sliding.
        internal static void Hold(Character character)
        {
            if (!character) return;
            // Adding again is harmless, as the set ignores duplicates; this lets Hold re-adopt a
            // creature each frame.
            Owned.Add(character);
            Animator animator = GameAccess.CharacterAnimator.Invoke(character);
            if (animator) animator.speed = HeldSpeed;
            character.SetMoveDir(Vector3.zero);
            Rigidbody body = GameAccess.CharacterBody.Invoke(character);
            // Only horizontal velocity is cleared so gravity still settles the creature; kinematic
            // bodies are left alone since their velocity is not simulated.
            if (body && !body.isKinematic) body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
        }

        // Stops holding {character} ourselves and clears the deadline we stamped, so the
        // freeze ends at once instead of waiting for the marker to lapse.
        internal static void End(Character character)
        {
            if (!character) return;
            // Removed before the marker is cleared so Any and IsOwnedFrozen turn false even when
            // no ZDO exists.
            Owned.Remove(character);
            ZDO zdo = GameAccess.ZdoOf(character);
            // Zero is never later than now, so HasMarker turns false at once on every peer reading
            // this ZDO.
            if (zdo != null) zdo.Set(UntilKey, 0L);
            Animator animator = GameAccess.CharacterAnimator.Invoke(character);
            // Only a near-zero speed is restored, so an animator another effect set to a normal
            // speed keeps it.
            if (animator && animator.speed < 0.01f) animator.speed = 1f;
        }

        // Stops tracking {character} without touching its marker, and drops destroyed
        // creatures from the set.
        internal static void Forget(Character character)
        {
            if (character) Owned.Remove(character);
            // Unity's null check is false for destroyed objects, so this purges creatures
            // destroyed while frozen.
            Owned.RemoveWhere(frozen => !frozen);
        }

        // Whether the game reads {character}'s ZDO as frozen, ours or not
        internal static bool HasMarker(Character character)
        {
            ZDO zdo = GameAccess.ZdoOf(character);
            // Ticks compare strictly: a deadline equal to now already counts as lapsed.
            return zdo != null && zdo.GetLong(UntilKey) > AxeNet.NowTicks();
        }
    }

    /// <summary>
    /// Snow cover on frozen creatures, set through the game's material manager and reset
    /// once their freeze marker lapses.
    /// </summary>
    internal static class FrozenLook
    {
        /// <summary>
        /// Seconds between sweeps for lapsed freezes, so HasMarker is not read for every creature
        /// each frame.
        /// </summary>
        private const float CheckInterval = 0.2f;

        // Time of the next check for lapsed freezes
        private static float _nextCheck;

        /// <summary>
        /// Shader property id, looked up once instead of by name on every call.
        /// </summary>
        private static readonly int SnowCover = Shader.PropertyToID("_SnowCover");

        // Creatures we put under snow, to reset them when the freeze ends
        private static readonly List<Character> Covered = new();

        // Puts the snow cover on {character}'s surface.
        internal static void Cover(Character character)
        {
            // Skips creatures already covered so one reset releases them, and does nothing before
            // the material manager exists.
            if (Covered.Contains(character) || !MaterialMan.instance) return;
            Covered.Add(character);
            MaterialMan.instance.SetValue(character.gameObject, SnowCover, 1f);
        }

        // Resets the snow on every tracked creature and stops tracking them.
        internal static void ReleaseAll()
        {
            // Destroyed creatures are skipped but still dropped by the Clear below.
            foreach (Character character in Covered)
                if (character) MaterialMan.instance?.ResetValue(character.gameObject, SnowCover);
            Covered.Clear();
        }

        // Releases the snow cover of every creature whose freeze marker has lapsed.
        internal static void Tick()
        {
            // The sweep runs at most once per CheckInterval and not at all while nothing is
            // covered.
            if (Covered.Count == 0 || Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckInterval;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = Covered.Count - 1; i >= 0; i--)
            {
                Character character = Covered[i];
                if (!character)
                    Covered.RemoveAt(i);
                else if (!Frozen.HasMarker(character))
                {
                    // Snow clears off a creature frozen by any peer once its marker lapses, not
                    // only our own freezes.
                    MaterialMan.instance?.ResetValue(character.gameObject, SnowCover);
                    Covered.RemoveAt(i);
                }
            }
        }
    }
}
