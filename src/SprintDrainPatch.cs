/*
 * Hooks the player controller's physics update so that SprintDrain.Before runs just before it and
 * SprintDrain.After just after it. It also records the local player's state once its Awake
 * finishes. Exceptions from the two update hooks go to Guard.Fail under the patch name, while the
 * Awake capture discards them.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

[HarmonyPatch]
internal static class SprintDrainPatch
{
    private static MethodBase TargetMethod() => AccessTools.DeclaredMethod(typeof(PlayerController), "FixedUpdate");

    /// <summary>
    /// Neither hook is installed unless both the FixedUpdate method and the EnergySprintDrain field
    /// exist.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null && AccessTools.Field(typeof(PlayerController), "EnergySprintDrain") != null;

    /// <summary>
    /// Harmony runs prefixes in descending priority and postfixes likewise, so a Last prefix and a
    /// First postfix place these two calls nearest the original body, inside any other patches.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(PlayerController __instance)
    {
        if (!Guard.On("SprintDrainPatch"))
        {
            return;
        }

        try
        {
            SprintDrain.Before(__instance);
        }
        catch (Exception e)
        {
            Guard.Fail("SprintDrainPatch", e);
        }
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.First)]
    private static void Postfix(PlayerController __instance)
    {
        try
        {
            SprintDrain.After(__instance);
        }
        catch (Exception e)
        {
            Guard.Fail("SprintDrainPatch", e);
        }
    }
}

[HarmonyPatch]
internal static class SprintDrainVanillaPatch
{
    private static MethodBase TargetMethod() => AccessTools.DeclaredMethod(typeof(PlayerController), "Awake");

    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;

    [HarmonyPostfix]
    private static void Postfix(PlayerController __instance)
    {
        try
        {
            // Awake runs for every controller; only the one equal to PlayerController.instance is
            // captured.
            if (__instance == PlayerController.instance)
            {
                SprintDrain.Capture(__instance);
            }
        }
        catch
        {
        }
    }
}
