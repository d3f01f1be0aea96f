using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeviathanAxe.Freeze
{
    // The status effect a frozen creature carries: it forwards to the logic the
    // loaded module has set and holds no freezing code of its own.
    public sealed class FrozenEffect : StatusEffect
    {
        public const string EffectName = "LeviathanAxe_Frozen";

        // What the loaded module fills in, and clears when it stops.
        public static IFreeze Logic { get; set; }

        /// <summary>
        /// The stable hash of the name, the same on every client.
        /// </summary>
        public static readonly int Hash = EffectName.GetStableHashCode();

        // The registered instance, kept for ApplyDuration.
        private static FrozenEffect _prototype;

        internal static void Register()
        {
            var effect = ScriptableObject.CreateInstance<FrozenEffect>();
            effect.name = EffectName;
            effect.m_name = Content.Translations.Frozen;
            effect.m_category = "";
            effect.m_tooltip = "";
            effect.m_startMessage = "";
            effect.m_stopMessage = "";
            effect.m_repeatMessage = "";
            // The duration comes from the setting at registration; later changes go through
            // ApplyDuration.
            effect.m_ttl = Settings.FreezeDuration.Value;

            var frost = PrefabManager.Cache.GetPrefab<StatusEffect>(Content.VanillaPrefabs.FrostStatusEffect);
            if (frost != null)
            {
                effect.m_icon = frost.m_icon;
                // Empty lists stand in for missing ones.
                effect.m_startEffects = frost.m_startEffects ?? new EffectList();
                effect.m_stopEffects = frost.m_stopEffects ?? new EffectList();
            }
            else
            {
                Log.Warning(@"Status effect ""Frost"" not found: frozen creatures get no frost particles.");
            }

            _prototype = effect;
            // fixReference: false keeps the effect's references as they are set here.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));
        }

        // Keeps the duration of the registered instance in step with the setting.
        internal static void ApplyDuration()
        {
            if (_prototype != null)
                _prototype.m_ttl = Settings.FreezeDuration.Value;
        }

        // Only the loaded logic decides which creatures can be frozen.
        public override bool CanAdd(Character character)
        {
            // With no module loaded, the effect is refused altogether.
            return Logic != null && Logic.CanFreeze(character);
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            Logic?.Begin(character, m_ttl);
        }

        // The game reapplies the status effect: the freeze starts over.
        public override void ResetTime()
        {
            base.ResetTime();
            // m_character is checked because ResetTime may run before Setup has set it.
            if (m_character != null)
                Logic?.Begin(m_character, m_ttl);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Logic?.Hold(m_character);
        }

        public override void Stop()
        {
            base.Stop();
            Logic?.End(m_character);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Separate from End: a destroyed effect must let go of the creature even if Stop did
            // not run.
            Logic?.Forget(m_character);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Speed is forced to zero whatever the module does.
            speed = 0f;
        }
    }
}
