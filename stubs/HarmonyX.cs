/*
 * Stand-in for HarmonyX's UnpatchSelf, the one call the plugin makes that Lib.Harmony lacks: it
 * removes the patches owned by this Harmony instance's ID and leaves every other owner's in place.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
