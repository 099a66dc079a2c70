// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony names otherwise.
namespace HarmonyLib
{
    public static class HarmonyShim
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
