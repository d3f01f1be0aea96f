/*
 * Declares a BepInEx plugin that hard-depends on the base LeviathanAxe plugin and, in Awake, hands
 * a new LeviathanModule to ModuleBridge.
 */
using BepInEx;
using HotReload;

namespace LeviathanAxe
{
    [BepInDependency(BaseGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, "LeviathanAxe Module", Version)]
    internal sealed class ModulePlugin : BaseUnityPlugin
    {
        internal const string Version = "1.0.3";
        private const string Guid = "cybetec.LeviathanAxe.Module";
        private const string BaseGuid = "cybetec.LeviathanAxe";

        private void Awake()
        {
            ModuleBridge.Attach(new LeviathanModule());
        }
    }
}
