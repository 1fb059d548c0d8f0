/*
 * Host-side scaling of a level's enemy and valuable amounts and its haul goal, driven by
 * PlayerScaling. A postfix on the enemy amount setup and a prefix on the valuable setup pass the
 * director objects to PlayerScaling. A transpiler rewrites the valuable setup's MoveNext so each
 * rounded amount stored into the listed fields goes through PlayerScaling.ValuableInt, with the
 * total value also going through ValueScale.Budget. It records in PlayerScaling.ValuablesHooked
 * whether any such store was found. The haul goal patch raises haulGoalMax for one step of the
 * round start, and its finalizer restores the saved value.
 */
namespace RepoRPG;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

// ---------------------------------------------------------------------------
// Player-scaled progression: enemy amounts, valuable counts and the haul goal.
// ---------------------------------------------------------------------------

[HarmonyPatch]
internal static class EnemyAmountPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("EnemyDirector"), "AmountSetup");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPostfix]
    private static void Postfix(object __instance)
    {
        if (!Guard.On("EnemyAmountPatch")) return;
        try { PlayerScaling.AfterEnemyAmounts(__instance); } catch (Exception e) { Guard.Fail("EnemyAmountPatch", e); }
    }
}

[HarmonyPatch]
internal static class ValuableCapPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("ValuableDirector"), "SetupHost");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    /// <summary>
    /// SetupHost is an iterator, so its body runs only in MoveNext. This prefix therefore runs
    /// before any of the scaled amounts are computed.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(object __instance)
    {
        if (!Guard.On("ValuableCapPatch")) return;
        try { PlayerScaling.BeforeValuables(__instance); } catch (Exception e) { Guard.Fail("ValuableCapPatch", e); }
    }
}

// Every rounded amount the valuable setup stores into one of Fields goes
// through PlayerScaling.ValuableInt; the total value also through the budget.
[HarmonyPatch]
internal static class ValuableAmountsPatch
{
    /// <summary>
    /// Names of the fields whose rounded stores get scaled. A RoundToInt result stored anywhere
    /// else is left alone.
    /// </summary>
    private static readonly HashSet<string> Fields = new()
    {
        "totalMaxValue", "tinyMaxAmount", "smallMaxAmount", "mediumMaxAmount", "bigMaxAmount", "wideMaxAmount", "tallMaxAmount", "veryTallMaxAmount",
    };

    static MethodBase TargetMethod()
    {
        var setup = AccessTools.Method(AccessTools.TypeByName("ValuableDirector"), "SetupHost");
        // Targets the MoveNext of the SetupHost enumerator, where the iterator's body actually
        // runs.
        return setup == null ? null : AccessTools.EnumeratorMoveNext(setup);
    }
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var round = AccessTools.Method(typeof(Mathf), "RoundToInt", new[] { typeof(float) });
        var scale = AccessTools.Method(typeof(PlayerScaling), "ValuableInt");
        var budget = AccessTools.Method(typeof(ValueScale), "Budget");
        int hooked = 0;
        for (int i = 0; i < code.Count; i++)
        {
            // Matches a call to Mathf.RoundToInt(float) whose result, optionally converted by
            // conv.r4, is stored straight into a field.
            if (code[i].opcode != OpCodes.Call || code[i].operand is not MethodInfo called || called != round) continue;
            int next = i + 1;
            if (next < code.Count && code[next].opcode == OpCodes.Conv_R4) next++;
            if (next >= code.Count || code[next].opcode != OpCodes.Stfld) continue;
            if (code[next].operand is not FieldInfo field || !Fields.Contains(field.Name)) continue;
            // The scale call goes right after the round call. For totalMaxValue, Budget follows
            // it, so the order becomes RoundToInt, ValuableInt, Budget, then the optional
            // conversion and the store.
            code.Insert(i + 1, new CodeInstruction(OpCodes.Call, scale));
            if (field.Name == "totalMaxValue")
            {
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, budget));
                // Steps past the inserted Budget call so it isn't rescanned.
                i++;
            }
            hooked++;
            // Steps past the inserted ValuableInt call. The store that follows is still visited
            // but fails the RoundToInt check.
            i++;
        }
        // With no matches, nothing is inserted and the instructions are returned unchanged.
        PlayerScaling.ValuablesHooked = hooked > 0;
        if (hooked == 0) Plugin.Log.LogWarning("[scaling] the valuable setup has changed: valuable counts aren't scaled (the haul goal still is).");
        else Plugin.Log.LogInfo($"[scaling] valuable setup hooked ({hooked} amounts).");
        return code;
    }
}

// The haul goal is raised for the round's start step only and put back after.
[HarmonyPatch]
internal static class HaulGoalPatch
{
    static MethodBase TargetMethod()
    {
        var start = AccessTools.Method(AccessTools.TypeByName("RoundDirector"), "StartRound");
        return start == null ? null : AccessTools.EnumeratorMoveNext(start);
    }
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static void Prefix(object __instance, ref (object, int) __state)
    {
        // The state starts empty, so the finalizer restores nothing unless the goal is actually
        // changed below.
        __state = (null, 0);
        if (!Guard.On("HaulGoalPatch")) return;
        try
        {
            if (!Game.IsMaster() || !Game.InLevel()) return;
            // Acts only on the MoveNext call made while the state machine's state field equals 2.
            // A missing field reads -1 and stops here.
            if (Game.Get<int>(__instance, "<>1__state", -1) != 2) return;
            var director = Game.Get<object>(__instance, "<>4__this", null);
            if (director == null) return;
            float adjust = PlayerScaling.HaulAdjust;
            // An adjust within 0.01 of 1 counts as no change.
            if (Mathf.Abs(adjust - 1f) < 0.01f) return;
            int goal = Game.Get<int>(director, "haulGoalMax", 0);
            if (goal <= 0) return;
            __state = (director, goal);
            // For example, a goal of 1000 with adjust 1.25 becomes 1250 for this step. Max keeps
            // the goal at least 1 when the adjust is very small.
            Game.Set<int>(director, "haulGoalMax", Mathf.Max(1, Mathf.RoundToInt(goal * adjust)));
            Plugin.Log.LogInfo($"[scaling] haul goal x{PlayerScaling.Current.Haul:0.00} (level value {goal}, valuables x{PlayerScaling.Current.Valuables:0.00}).");
        }
        catch (Exception e) { Guard.Fail("HaulGoalPatch", e); }
    }

    /// <summary>
    /// Runs after that MoveNext step even if it threw, writing back the saved goal so the raised
    /// value lasts only for the step. Errors here are swallowed.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer((object, int) __state)
    {
        var (director, goal) = __state;
        try { if (director != null) Game.Set<int>(director, "haulGoalMax", goal); } catch { }
    }
}
