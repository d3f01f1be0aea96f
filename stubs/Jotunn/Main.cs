// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.
using BepInEx.Logging;

namespace Jotunn
{
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Configs
{
    // The mod's files import this namespace but use none of its types; this keeps the namespace
    // in the assembly so their using lines compile.
    internal static partial class NamespaceMarker
    {
    }
}
