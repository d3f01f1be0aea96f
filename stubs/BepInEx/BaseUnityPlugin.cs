// Stand-in for the BepInEx mod loader: a plain stand-in so the mod's code runs; not BepInEx's code.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // A plugin sets itself up from its own [BepInPlugin] when the loader creates it.
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            Info = new PluginInfo(metadata, GetType().Assembly.Location, this);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var version);
            this.Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>
            /// Only HardDependency is defined in this stub; BepInEx also has SoftDependency = 2.
            /// </summary>
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public partial class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, string location, BaseUnityPlugin instance)
        {
            Metadata = metadata;
            Location = location;
            Instance = instance;
        }

        public BepInPlugin Metadata { get; }
        // The path of the plugin's assembly file.
        public string Location { get; }
        public BaseUnityPlugin Instance { get; }
    }

    public static partial class Paths
    {
        private static string _configPath;

        // Set by the host; a folder "config" under the current directory otherwise.
        public static string ConfigPath
        {
            // In BepInEx the loader sets this path under its own folder and offers no public
            // setter.
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "config");
            set => _configPath = value;
        }
    }
}
