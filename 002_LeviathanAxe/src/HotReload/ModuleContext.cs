using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HotReload
{
    // All the base hands to a module on Start: its log and its settings
    // (which stay registered in the base plugin, in the regular config file).
    public sealed class ModuleContext
    {
        /// <summary>
        /// Stores the carry dictionary itself rather than a copy, so what one generation writes is
        /// what the next reads.
        /// </summary>
        internal ModuleContext(ManualLogSource log, ConfigFile config, string pluginDirectory, int generation,
            IDictionary<string, object> carry)
        {
            Log = log;
            Config = config;
            PluginDirectory = pluginDirectory;
            Generation = generation;
            Carry = carry;
        }

        /// <summary>
        /// Shared with the base plugin: the module should not dispose of it.
        /// </summary>
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public string PluginDirectory { get; }

        // 1 at the first load, then +1 at each load attempt.
        public int Generation { get; }

        // The same dictionary from one generation of the module to the next,
        // for what has to live across the reloads.
        public IDictionary<string, object> Carry { get; }
    }
}
