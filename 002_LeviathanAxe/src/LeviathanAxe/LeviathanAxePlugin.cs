/*
 * The base plugin sets up logging and settings and creates the module host on Awake. It creates
 * the content once the vanilla prefabs exist. Each frame it drives the loaded module, and on
 * destroy it stops the module and unhooks the content. Log wraps the BepInEx logger; its
 * once-variants report a key only the first time.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HotReload;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace LeviathanAxe
{
    /// <summary>
    /// Jotunn requires every peer to have the mod, with versions matching up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class LeviathanAxePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the prefix of the Harmony identifiers that ModuleHost gives each module generation.
        /// </summary>
        internal const string PluginGuid = "cybetec.LeviathanAxe";
        internal const string PluginName = "LeviathanAxe";
        internal const string PluginVersion = "1.0.3";

        // Behaviour lives in the module. Game content is created by the base plugin,
        // in OnVanillaPrefabsAvailable.
        private const string ModuleFile = "LeviathanAxe.Module.dll";

        private ModuleHost _module;

        private void Awake()
        {
            // Before Init, every Log call is dropped by the null checks, so this comes first.
            Log.Init(Logger);

            // Must run before content creation: Create subscribes to
            // FreezeDuration.SettingChanged, and FrozenEffect reads its value.
            Settings.Bind(Config);

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

            Log.Info($"{PluginName} {PluginVersion} loaded.");

            // Constructing the host makes it ModuleHost.Current, which ModuleBridge.Attach needs
            // before any module can attach.
            _module = new ModuleHost(PluginGuid, ModuleFile, Logger, Config,
                Path.GetDirectoryName(Info.Location));
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means the content is created only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;

            Content.ContentFactory.Create();
        }

        // Drives the loaded module every frame.
        private void Update()
        {
            _module?.Update();
        }

        // Stops the loaded module and unhooks the content.
        private void OnDestroy()
        {
            // The message that Stop returns is not used here.
            _module?.Stop();
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            Content.ContentFactory.Unbind();
        }
    }

    internal static class Log
    {
        private static ManualLogSource _source;

        internal static void Init(ManualLogSource source)
        {
            _source = source;
        }

        internal static void Info(string message) { _source?.LogInfo(message); }
        internal static void Warning(string message) { _source?.LogWarning(message); }

        // A warning only at its first occurrence for the key.
        internal static void WarnOnce(string key, string message)
        {
            // The "w:" and "e:" prefixes keep warning and error keys apart, so one key can log
            // once as each.
            if (Reported.Add("w:" + key))
                _source?.LogWarning(message);
        }

        internal static void Error(string message)
        {
            _source?.LogError(message);
        }

        // An error only at its first occurrence for the key.
        internal static void ErrorOnce(string key, System.Exception error)
        {
            if (Reported.Add("e:" + key))
                _source?.LogError($"[{key}] {error}");
        }

        /// <summary>
        /// Never cleared, so a key stays silenced for the rest of the process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Reported =
            new System.Collections.Generic.HashSet<string>();
    }
}
