// Stand-in for the one call that BepInEx's build of Harmony adds to Lib.Harmony; it hands on to
// Lib.Harmony, which does the patching for real.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
