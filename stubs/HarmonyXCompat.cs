// Stand-in for HarmonyX (shipped by BepInEx): Lib.Harmony lacks Harmony.UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
