// ====================================================================
//  Synergy patches: enemy vision veto, Insurer haul credit, team
//  extraction reports and Gunsmith battery saving.
// ====================================================================
using System;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    // Shepherd's Calm Presence: on the host, the class host may veto an
    // enemy's sighting of a player.
    [HarmonyPatch]
    internal static class ShepherdVisionPatch
    {
        /// <summary>
        /// Picks the first VisionTrigger overload with at least two parameters whose second is a
        /// PlayerAvatar, so __1 in the prefix is always the player being sighted.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("EnemyVision");
            if (t == null) return null;
            // Look up "VisionTrigger" by name and signature shape.
            foreach (var m in AccessTools.GetDeclaredMethods(t))
            {
                if (m.Name != "VisionTrigger") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 2 && ps[1].ParameterType == typeof(PlayerAvatar)) return m;
            }
            return null;
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) Game.WarnOnce("Shepherd's Calm Presence is off: the game's monster vision method wasn't found.");
            return ok;
        }

        [HarmonyPrefix]
        private static bool Prefix(object __instance, PlayerAvatar __1)
        {
            // Fail OPEN: a synergy bug never silences enemy sight.
            if (!Guard.On("ShepherdVisionPatch")) return true;
            try
            {
                // Non-host peers and a missing ClassHost always let the sighting through; on the
                // host AllowSighting decides, and false skips VisionTrigger for this call. Both
                // catch paths return true.
                try { return !Game.IsMaster() || ClassHost.Instance == null || ClassHost.Instance.AllowSighting(__instance, __1); }
                catch (Exception e) { Game.WarnOnce("Shepherd vision check failed: " + e.GetBaseException().Message); return true; }
            }
            catch (Exception e) { Guard.Fail("ShepherdVisionPatch", e); return true; }
        }
    }

    // Insurer's Policy: credit the haul after the game's haul check.
    [HarmonyPatch]
    internal static class InsurerHaulCheckPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("RoundDirector");
            // HaulCheck is found on RoundDirector by name; any overload ambiguity is left to
            // AccessTools.Method.
            return t == null ? null : AccessTools.Method(t, "HaulCheck");
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) Game.WarnOnce("Insurer's Policy payouts are off: the game's haul check wasn't found.");
            return ok;
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance)
        {
            if (!Guard.On("InsurerHaulCheckPatch")) return;
            try
            {
                // Runs after the game's own haul check with the RoundDirector; a failure warns
                // once and the check's own outcome stands.
                try { ClassHost.Instance?.AddHaulCredit(__instance); }
                catch (Exception e) { Game.WarnOnce("Insurer haul credit failed: " + e.GetBaseException().Message); }
            }
            catch (Exception e) { Guard.Fail("InsurerHaulCheckPatch", e); }
        }
    }

    // Insurer's Policy: bank the haul credit after the game destroys the haul list.
    [HarmonyPatch]
    internal static class InsurerExtractPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("ExtractionPoint");
            // Only the all-objects removal is patched, so banking does not follow
            // DestroyTheFirstPhysObjectsInHaulList.
            return t == null ? null : AccessTools.Method(t, "DestroyAllPhysObjectsInHaulList");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!Guard.On("InsurerExtractPatch")) return;
            try
            {
                // BankHaulCredit runs once the game has finished destroying the list;
                // FinalHaulPatch and ExtractionBetPatch hook the same method.
                try { ClassHost.Instance?.BankHaulCredit(); }
                catch (Exception e) { Game.WarnOnce("Insurer haul banking failed: " + e.GetBaseException().Message); }
            }
            catch (Exception e) { Guard.Fail("InsurerExtractPatch", e); }
        }
    }

    // Team (host, in a level): credit the haul before the haul list is destroyed;
    // afterwards bank the contracts and, once every extraction point is done,
    // settle the final haul.
    [HarmonyPatch]
    internal static class FinalHaulPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("ExtractionPoint");
            // Same ExtractionPoint method as InsurerExtractPatch and ExtractionBetPatch, which
            // fixes the order between their hooks.
            return t == null ? null : AccessTools.Method(t, "DestroyAllPhysObjectsInHaulList");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// High priority runs this prefix before normal-priority prefixes on the method, such as
        /// ExtractionBetPatch's, so the team haul is credited before bets settle.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void Prefix()
        {
            // The guard, host and in-level checks sit outside the try; if any fails, the original
            // runs with no team work.
            if (!Guard.On("FinalHaulPatch") || !Game.IsMaster() || !Game.InLevel()) return;
            try
            {
                var rd = RoundDirector.instance;
                if (rd == null) return;
                TeamPlay.HostCreditHaul(rd);        // before the list is destroyed
                TeamContracts.HostExtractionStarting(rd);
            }
            catch (Exception e) { Guard.Fail("FinalHaulPatch", e); }
        }

        /// <summary>
        /// Last priority puts this postfix after the other postfixes on the method, including
        /// InsurerExtractPatch's banking.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            if (!Guard.On("FinalHaulPatch") || !Game.IsMaster() || !Game.InLevel()) return;
            try
            {
                // RoundDirector is read after the original ran, so allExtractionPointsCompleted
                // already reflects this extraction point.
                var rd = RoundDirector.instance;
                if (rd == null) return;
                TeamContracts.HostExtractionBanked(rd);     // after the list is destroyed
                // The level only ends when EVERY phase is done.
                if (Game.Get<bool>(rd, "allExtractionPointsCompleted", false)) TeamPlay.HostFinalHaul();
            }
            catch (Exception e) { Guard.Fail("FinalHaulPatch", e); }
        }
    }

    // Gunsmith — battery saving. Continuous drain (ItemBattery.Drain) is scaled
    // by the cost multiplier; a whole-bar spend (ItemBattery.RemoveFullBar) may
    // be skipped.
    [HarmonyPatch]
    internal static class GunsmithBatteryDrainPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("ItemBattery");
            // Only the Drain overload taking a single float is patched.
            return t == null ? null : AccessTools.Method(t, "Drain", new Type[] { typeof(float) });
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        private static void Prefix(Component __instance, ref float __0)
        {
            if (!Guard.On("GunsmithBatteryDrainPatch")) return;
            try
            {
                try
                {
                    float before = __0;
                    string route;
                    // CostMult also gives a route label, which Note records with the before and
                    // after amounts.
                    float mult = BatteryRule.CostMult(__instance, out route);
                    // A multiplier of 0.999 or more counts as no saving. Example: a drain of 2.0
                    // with mult 0.75 becomes 1.5, and since __0 is by ref the original drains 1.5.
                    if (mult < 0.999f)
                    {
                        __0 = __0 * mult;
                        BatteryRule.Note(__instance, "drain", before, __0, mult, route);
                    }
                }
                catch (Exception e) { Game.WarnOnce("Gunsmith battery saving failed: " + e.GetBaseException().Message); }
            }
            catch (Exception e) { Guard.Fail("GunsmithBatteryDrainPatch", e); }
        }
    }

    [HarmonyPatch]
    internal static class GunsmithBatteryBarPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("ItemBattery");
            // Matched on the RemoveFullBar overload with a single int parameter.
            return t == null ? null : AccessTools.Method(t, "RemoveFullBar", new Type[] { typeof(int) });
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        // false = skip the original: the bar is not spent.
        private static bool Prefix(Component __instance, int __0)
        {
            if (!Guard.On("GunsmithBatteryBarPatch")) return true;
            // Every failure path returns true, so an error always lets the game spend the bar.
            try
            {
                try
                {
                    // A non-positive count, or a multiplier of 0.999 or more further down, lets
                    // the bar be spent as usual.
                    if (__0 <= 0) return true;
                    float m = BatteryRule.CostMult(__instance, out string route);
                    if (m >= 0.999f) return true;
                    // SkipBar decides from the multiplier whether the whole call is skipped; there
                    // is no partial spend, so the int count is either fully spent or fully kept.
                    bool skip = BatteryRule.SkipBar(__instance, m);
                    // A skip is logged with the count as the before value and 0 as the after
                    // value.
                    if (skip) BatteryRule.Note(__instance, "bar", __0, 0f, m, route);
                    return !skip;
                }
                catch (Exception e) { Game.WarnOnce("Gunsmith battery saving failed: " + e.GetBaseException().Message); return true; }
            }
            catch (Exception e) { Guard.Fail("GunsmithBatteryBarPatch", e); return true; }
        }
    }
}
