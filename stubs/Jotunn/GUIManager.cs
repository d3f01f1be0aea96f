// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        // Not the library's: the host says whether graphics exist; none by default.
        public static bool Headless { get; set; } = true;

        public static bool IsHeadless() => Headless;
    }
}
