// Stand-in for HarmonyX (shipped by BepInEx): Lib.Harmony lacks Harmony.UnpatchSelf() and Patch's sixth (ilmanipulator) parameter.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators need HarmonyX");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
