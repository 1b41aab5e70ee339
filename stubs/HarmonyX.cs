// Stand-in for the HarmonyX extension that the mod loader's Harmony adds; Lib.Harmony does the work.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches made under this instance's own id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
