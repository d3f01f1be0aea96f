// Stand-in for the BepInEx mod loader's Harmony fork: the one member the mod calls that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static partial class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
