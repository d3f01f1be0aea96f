using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace HotReload
{
    // The loading of a module over a base plugin, the most recent host in
    // ModuleHost.Current. Each generation gets its own Harmony instance:
    // TryStart patches and starts the module, StopCurrent stops it, unpatches
    // and raises Stopped. A generation whose Start throws is unrolled on the spot.
    internal sealed class ModuleHost
    {
        // How often the folder of modules is consulted.
        private const float PollSeconds = 1f;

        private readonly string _harmonyPrefix;
        private readonly ManualLogSource _log;
        private readonly ConfigFile _config;
        private readonly string _pluginDirectory;

        private IModule _module;
        private HarmonyLib.Harmony _harmony;
        private string _name;
        private int _generation;
        private bool _updateFailed;

        // What a generation leaves in the hands of the next through the
        // context: empty across the first load.
        private readonly Dictionary<string, object> _carry = new Dictionary<string, object>();

        // The base plugin hands over its prefix of Harmony identifiers (own to it,
        // so two plugins of this kind do not step on each other's patches) and its
        // references.
        internal ModuleHost(string pluginGuid, string moduleFile, ManualLogSource log, ConfigFile config,
            string pluginDirectory)
        {
            _harmonyPrefix = pluginGuid + ".module.";
            _log = log;
            _config = config;
            _pluginDirectory = pluginDirectory;
            Current = this;
        }

        // The most recently created host.
        internal static ModuleHost Current { get; private set; }

        // Run once after the unpatching.
        internal System.Action Stopped { get; set; }

        // The generation of the last load attempt.
        internal int Generation => _generation;

        // Applies the patches of every [HarmonyPatch] class of the assembly,
        // one class at a time; a failing class is logged and skipped.
        internal static void PatchClasses(HarmonyLib.Harmony harmony, Assembly assembly, ManualLogSource log)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            {
                try
                {
                    if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                        continue;
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception e)
                {
                    log.LogError($"patch {type.FullName}: {e}");
                }
            }
        }

        // Start a guest already resolved: a Harmony per generation, Start, then Update every frame.
        // A generation whose Start throws is unrolled and not kept.
        internal bool Attach(IModule module, out string message)
        {
            var stopwatch = Stopwatch.StartNew();
            var assembly = module.GetType().Assembly;
            var asmName = assembly.GetName().Name;
            _generation++;

            // The generation is counted even when the start fails, so the Harmony id of a failed
            // attempt is never reused.
            if (!TryStart(module, assembly, _generation, asmName, out message))
            {
                _log.LogWarning(message);
                return false;
            }

            // Measured from before the patching, so the time includes patching the module's
            // classes and its Start.
            message = $"module {_name} started in {stopwatch.ElapsedMilliseconds} ms";
            _log.LogInfo(message);
            return true;
        }

        // Stop the guest without unloading the base.
        internal string Stop()
        {
            if (_module == null)
                return "module: nothing to stop";

            // Read before stopping, since stopping clears the module.
            var name = _name;
            StopCurrent();
            return $"module {name} stopped";
        }

        internal void Update()
        {
            if (_module == null)
                return;
            try
            {
                _module.Update();
            }
            catch (System.Exception e)
            {
                // Only the first exception of a generation is logged, so a failing Update does not
                // flood the log every frame; TryStart resets the flag.
                if (!_updateFailed)
                {
                    _updateFailed = true;
                    _log.LogError($"module {_name}: Update: {e}");
                }
            }
        }

        private bool TryStart(IModule module, Assembly assembly, int generation, string name, out string message)
        {
            // The identifier is prefix plus generation, for instance
            // "cybetec.LeviathanAxe.module.3", so UnpatchSelf removes only this generation's
            // patches.
            var harmony = new HarmonyLib.Harmony(_harmonyPrefix + generation);
            try
            {
                // A class that fails to patch does not throw here: the module still starts without
                // it.
                PatchClasses(harmony, assembly, _log);
                module.Start(new ModuleContext(_log, _config, _pluginDirectory, generation, _carry));
            }
            catch (System.Exception e)
            {
                _log.LogError($"module {name}: cannot start: {e}");
                // Stop is called even after a partial Start, so it must tolerate being called
                // before everything Start sets up exists.
                try { module.Stop(); } catch (System.Exception se) { _log.LogError($"module {name}: stop after failure: {se}"); }
                harmony.UnpatchSelf();
                message = $"module {name} failed to load: {e.GetType().Name}: {e.Message}";
                return false;
            }

            // The fields are set only after Start succeeded, so a failed generation leaves no
            // module running.
            _module = module;
            _harmony = harmony;
            _name = name;
            _updateFailed = false;
            message = $"module {name} loaded";
            return true;
        }

        private void StopCurrent()
        {
            if (_module == null)
                return;

            try
            {
                _module.Stop();
            }
            catch (System.Exception e)
            {
                _log.LogError($"module {_name}: stop: {e}");
            }

            // Unpatching comes after Stop, so the module still runs with its patches in place
            // while it tears down.
            _harmony.UnpatchSelf();
            _module = null;
            _harmony = null;

            try
            {
                // Raised after the fields are cleared, so a handler sees no module attached.
                Stopped?.Invoke();
            }
            catch (System.Exception e)
            {
                _log.LogError($"module {_name}: after stop: {e}");
            }
        }

        /// <summary>
        /// Counts patches under this plugin's prefix left by older generations; a count above zero
        /// means a generation was not fully unpatched.
        /// </summary>
        private int GhostPatches()
        {
            var count = 0;
            foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
            {
                foreach (var owner in HarmonyLib.Harmony.GetPatchInfo(method).Owners)
                {
                    if (!owner.StartsWith(_harmonyPrefix, System.StringComparison.Ordinal))
                        continue;
                    // The ones of the current generation do not count.
                    if (_harmony != null && owner == _harmony.Id)
                        continue;
                    count++;
                }
            }
            return count;
        }
    }
}
