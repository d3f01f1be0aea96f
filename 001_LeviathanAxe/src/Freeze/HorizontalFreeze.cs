/*
 * Tracks frost built up on characters and forwards freeze actions to the static Frozen class.
 * FreezeLogic only passes each IFreeze call through unchanged. FrostGauge keeps one entry per
 * character ZDOID: each hit adds frost, the level holds for 6 seconds after the last hit and then
 * melts by 1 every 2 seconds, and Add reports true once the level reaches the configured
 * threshold. Every Add first prunes entries that have melted to zero, so the map only holds
 * characters with frost left.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanAxe.Freeze
{
    internal sealed class FreezeLogic : IFreeze
    {
        public bool CanFreeze(Character character)
        {
            return Frozen.CanFreeze(character);
        }

        public void Begin(Character character, float duration)
        {
            Frozen.Begin(character, duration);
        }

        public void Hold(Character character)
        {
            Frozen.Hold(character);
        }

        public void End(Character character)
        {
            Frozen.End(character);
        }

        public void Forget(Character character)
        {
            Frozen.Forget(character);
        }
    }

    internal sealed class FrostGauge
    {
        internal const float HorizontalFrost = 1f;
        internal const float VerticalFrost = 2f;
        private const float HoldTime = 6f;
        private const float MeltTime = 2f;

        private sealed class Entry
        {
            internal float Level;
            internal float LastHit;
        }

        /// <summary>
        /// Keyed by ZDOID rather than by the Character object.
        /// </summary>
        private readonly Dictionary<ZDOID, Entry> _entries = new Dictionary<ZDOID, Entry>();

        internal bool Add(Character character, float frost)
        {
            float now = Time.time;
            Prune(now);

            ZDOID key = character.GetZDOID();
            Entry entry;
            if (!_entries.TryGetValue(key, out entry))
            {
                entry = new Entry();
                _entries[key] = entry;
            }

            // Melting is settled lazily at hit time. Example: level 1 at time 0, hit again at time
            // 7: fading is 7 - 0 - 6 = 1, so 1 - 1/2 = 0.5 is left, and a vertical hit raises it
            // to 2.5.
            entry.Level = Level(entry, now) + frost;
            entry.LastHit = now;
            // The 0.001 margin lets a sum that misses the threshold only by float rounding still
            // count as reaching it.
            if (entry.Level + 0.001f < Settings.FreezeThreshold.Value)
                return false;

            // Reaching the threshold clears the entry, so the next freeze has to build up from
            // zero.
            _entries.Remove(key);
            return true;
        }

        private static float Level(Entry entry, float now)
        {
            float fading = now - entry.LastHit - HoldTime;
            return fading <= 0f ? entry.Level : Mathf.Max(0f, entry.Level - fading / MeltTime);
        }

        private readonly List<ZDOID> _melted = new List<ZDOID>();

        private void Prune(float now)
        {
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws. The list is a reused field, so no new list is allocated
            // per call.
            _melted.Clear();
            foreach (KeyValuePair<ZDOID, Entry> item in _entries)
            {
                if (Level(item.Value, now) <= 0f) _melted.Add(item.Key);
            }

            foreach (ZDOID key in _melted)
                _entries.Remove(key);
        }
    }
}
