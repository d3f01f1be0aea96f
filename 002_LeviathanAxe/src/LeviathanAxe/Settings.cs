/*
 * Holds the mod's config entries, which stay null until Bind runs from the plugin's Awake. Each
 * entry is bound with a section, key, default and description; a value already in the config file
 * takes the place of the default. The play rules in sections 1 to 3 go through ServerRule, which
 * adds an admin-only flag and usually a range. The controls and look in sections 4 and 5 take a
 * plain description and stay per player. The numbers in the section names keep the sections in
 * this order when sorted by name.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LeviathanAxe
{
    // The rules of play are admin-only settings; the controls and the look are local.
    public static class Settings
    {
        /// <summary>
        /// Public static fields: the module and the content code read them directly, with .Value
        /// for the current setting.
        /// </summary>
        public static ConfigEntry<float> ThrowSpeed;
        public static ConfigEntry<float> ThrowDamageMultiplier;
        public static ConfigEntry<float> MaxFlightDistance;
        public static ConfigEntry<float> ChargedThrowDamageMultiplier;
        /// <summary>
        /// By the description's formula, at the default 35 m/s an axe 20 m away returns in (2.5 +
        /// 20) / 35 ≈ 0.64 s; from 60 m it would take about 1.79 s, so the trip stops at 1.5 s.
        /// </summary>
        public static ConfigEntry<float> ReturnSpeed;
        public static ConfigEntry<float> CurveAmount;
        public static ConfigEntry<float> ReturnDamageMultiplier;
        /// <summary>
        /// Read by FrozenEffect for the effect's duration, and watched by ContentFactory through
        /// SettingChanged so a change reaches the registered effect.
        /// </summary>
        public static ConfigEntry<float> FreezeDuration;
        /// <summary>
        /// With the default 3, a horizontal and a vertical throw (1 + 2) freeze on the second hit,
        /// and three horizontal throws freeze on the third.
        /// </summary>
        public static ConfigEntry<int> FreezeThreshold;
        /// <summary>
        /// The only server rule with no range, so ServerRule gets its null default.
        /// </summary>
        public static ConfigEntry<bool> FreezeBosses;

        public static ConfigEntry<bool> RecallWithHideKey;
        public static ConfigEntry<bool> RecallWithSecondaryAttack;
        /// <summary>
        /// KeyCode.None gives an empty shortcut, so no extra key recalls the axe until one is set.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> RecallKey;
        public static ConfigEntry<bool> AutoEquipOnCatch;
        public static ConfigEntry<bool> GlowPulse;

        internal static void Bind(ConfigFile config)
        {
            // Throw.
            ThrowSpeed = config.Bind("1. Throw", "ThrowSpeed", 40f,
                ServerRule("Speed of the thrown axe, in meters per second.", new AcceptableValueRange<float>(10f, 100f)));
            ThrowDamageMultiplier = config.Bind("1. Throw", "ThrowDamageMultiplier", 1f,
                ServerRule("Damage of a horizontal throw, relative to the axe's damage.", new AcceptableValueRange<float>(0f, 5f)));
            ChargedThrowDamageMultiplier = config.Bind("1. Throw", "ChargedThrowDamageMultiplier", 2f,
                ServerRule("Damage of a vertical throw, relative to a horizontal one. The secondary attack still held when the arm has pulled back throws the axe vertically: it sticks in creatures. Released sooner, it throws it horizontally: it bounces off creatures.",
                    new AcceptableValueRange<float>(1f, 5f)));
            MaxFlightDistance = config.Bind("1. Throw", "MaxFlightDistance", 45f,
                ServerRule("Beyond this distance without hitting anything, the axe drops to the ground.", new AcceptableValueRange<float>(5f, 200f)));

            // Recall.
            ReturnSpeed = config.Bind("2. Recall", "ReturnSpeed", 35f,
                ServerRule("Speed of the axe coming back, in meters per second: from d meters away, the trip lasts (2.5 + d) / speed seconds, 1.5 seconds at most.",
                    new AcceptableValueRange<float>(5f, 100f)));
            CurveAmount = config.Bind("2. Recall", "CurveAmount", 1f,
                ServerRule("How far the returning axe swings out to the right: 1 is the usual curve, wider the farther it comes from; 0 brings it back almost straight.",
                    new AcceptableValueRange<float>(0f, 3f)));
            ReturnDamageMultiplier = config.Bind("2. Recall", "ReturnDamageMultiplier", 0.5f,
                ServerRule("Damage dealt to enemies crossed by the returning axe, relative to a throw. 0 disables it.", new AcceptableValueRange<float>(0f, 5f)));

            // Freeze.
            FreezeDuration = config.Bind("3. Freeze", "FreezeDuration", 4f,
                ServerRule("Seconds a creature stays frozen. 0 disables freezing.", new AcceptableValueRange<float>(0f, 30f)));
            FreezeThreshold = config.Bind("3. Freeze", "FreezeThreshold", 3,
                ServerRule("Frost that freezes a creature: a horizontal throw adds 1, a vertical one 2, and the hit that reaches this value freezes it. The frost fades when the creature has not been hit for 6 seconds. 1 freezes on every hit.", new AcceptableValueRange<int>(1, 10)));
            FreezeBosses = config.Bind("3. Freeze", "FreezeBosses", false,
                ServerRule("Also freeze bosses."));

            // Controls.
            RecallWithHideKey = config.Bind("4. Controls", "RecallWithHideKey", true,
                "The game's Hide key (R by default), which normally draws or sheathes weapons, recalls the thrown axe instead.");
            RecallWithSecondaryAttack = config.Bind("4. Controls", "RecallWithSecondaryAttack", true,
                "The secondary attack, with an empty right hand, recalls the thrown axe.");
            RecallKey = config.Bind("4. Controls", "RecallKey", new KeyboardShortcut(KeyCode.None),
                "An extra key that recalls the thrown axe. Empty by default.");
            AutoEquipOnCatch = config.Bind("4. Controls", "AutoEquipOnCatch", true,
                "The caught axe goes back in hand when the right hand is free. Recalling with the Hide key or the axe's hotbar slot always does.");

            // Look.
            GlowPulse = config.Bind("5. Look", "GlowPulse", true,
                "The runes on the blade glow, slowly breathing, and cast a blue light on the one holding the axe. Only changes what you see.");
        }

        /// <summary>
        /// The range is optional. A null range means the value is not limited.
        /// </summary>
        private static ConfigDescription ServerRule(string description, AcceptableValueBase range = null)
        {
            // IsAdminOnly is the flag Jotunn reads to keep a setting under the server's control
            // and editable only by admins.
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
