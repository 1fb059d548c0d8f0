using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Keys an active curse blocks read as not pressed: every boolean
    /// "Key" reader found by MenuInputBlock answers false for them.
    /// </summary>
    [HarmonyPatch]
    internal static class CurseInputBlock
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        { return MenuInputBlock.Find(typeof(bool), "Key"); }
        [HarmonyPrepare] private static bool Prepare() { return new List<System.Reflection.MethodBase>(TargetMethods()).Count > 0; }

        [HarmonyPrefix]
        private static bool Prefix(object[] __args, ref bool __result)
        {
            if (__args == null || __args.Length < 1 || !(__args[0] is InputKey key)
                || !RpgRuntime.CurseBlocksKey(key)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Curses that reduce healing scale the amount passed to
    /// PlayerHealth.Heal; a heal scaled down to nothing is skipped.
    /// </summary>
    [HarmonyPatch]
    internal static class CurseHealPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.Method(typeof(PlayerHealth), "Heal", new[] { typeof(int), typeof(bool) }); }
        [HarmonyPrepare] private static bool Prepare() { return TargetMethod() != null; }
        [HarmonyPrefix]
        private static bool Prefix(PlayerHealth __instance, ref int __0)
        {
            if (Game.RawHeal || __0 <= 0) return true;           // raw restore (ours): full amount
            RpgRuntime rt = RpgRuntime.Instance;
            if (rt == null) return true;
            float m = rt.CurseHealMult(__instance);
            if (m >= 0.999f) return true;
            __0 = Mathf.RoundToInt((float)__0 * m);
            return __0 > 0;
        }
    }
}
