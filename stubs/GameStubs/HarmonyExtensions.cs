/*
 * Stand-in for the one member of the mod loader's Harmony fork that the add-on calls and that
 * Lib.Harmony lacks: UnpatchSelf, which removes every patch made under the instance's own id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
