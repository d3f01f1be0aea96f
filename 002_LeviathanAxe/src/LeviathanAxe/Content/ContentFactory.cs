using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeviathanAxe.Content
{
    public static class ContentFactory
    {
        private static bool _bound;

        // Set once the item and its projectile are registered.
        public static bool Ready { get; private set; }

        public static event Action Created;

        // Creation on OnVanillaPrefabsAvailable: the status effect, the item, its
        // projectile and its recipe. A creation failure leaves the mod without content,
        // without bringing down the game.
        internal static void Create()
        {
            // Order matters: the status effect before the item, the item before its projectile,
            // and both before registration and recipe.
            try
            {
                Freeze.FrozenEffect.Register();
                var itemPrefab = LeviathanItem.Create();
                // A missing item leaves Ready false and skips Created, without logging an error
                // here.
                if (itemPrefab == null)
                    return;

                var projectilePrefab = ThrownAxePrefab.Create(itemPrefab);
                LeviathanItem.Register(itemPrefab, projectilePrefab);
                LeviathanItem.CreateRecipe(itemPrefab);

                Settings.FreezeDuration.SettingChanged += OnFreezeDurationChanged;
                // Set only once the handler is attached, so Unbind detaches only what was
                // attached.
                _bound = true;
                Log.Info("Leviathan created.");
            }
            catch (Exception e)
            {
                Log.Error($"The Leviathan could not be created: {e}");
                return;
            }

            // Set after every step succeeded; a thrown error leaves it false.
            Ready = true;

            // Outside the try: a failing subscriber does not undo the content.
            try
            {
                Created?.Invoke();
            }
            catch (Exception e)
            {
                Log.Error($"The module could not settle on the Leviathan: {e}");
            }
        }

        internal static void Unbind()
        {
            if (_bound)
            {
                Settings.FreezeDuration.SettingChanged -= OnFreezeDurationChanged;
                _bound = false;
            }
        }

        // Pushes a changed duration to the registered status effect.
        private static void OnFreezeDurationChanged(object sender, EventArgs args)
        {
            Freeze.FrozenEffect.ApplyDuration();
        }
    }
}
