/*
 * Harmony hooks that pass game events to LateJoinHost and other host-side systems: a player
 * entering the room, a level change, the player spawn step of level generation, destruction of
 * grab objects and hinges, module connection RPCs and enemy vision triggers. Each target is looked
 * up by name, and Prepare skips any patch whose target can't be found. Most hooks first check
 * Guard.On and send any exception to Guard.Fail, so it never reaches the game method. The spawn
 * hook pairs a prefix with a finalizer, so AfterPlayerSpawn runs after the spawn step, or at once
 * when LateJoinHost.SkipPlayerSpawn makes the prefix cancel it.
 */
namespace RepoRPG;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// ---------------------------------------------------------------------------
// Mid-run join: hooks that hand joining players, level changes, spawns and
// destroyed objects to LateJoinHost.
// ---------------------------------------------------------------------------

[HarmonyPatch]
internal static class LateJoinEnteredPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("NetworkManager"), "OnPlayerEnteredRoom");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPostfix]
    private static void Postfix(Player __0)
    {
        if (!Guard.On("LateJoinEnteredPatch")) return;
        // The host handler and the master-only calls sit in separate try blocks, so a failure in
        // LateJoinHost still lets BigLobby, TeamPlay and the scaling send run.
        try { LateJoinHost.OnPlayerEntered(__0); } catch (Exception e) { Guard.Fail("LateJoinEnteredPatch", e); }
        try
        {
            // Only the master client registers the newcomer with BigLobby and TeamPlay. Once a
            // scaling value is known, it sends that value to the new actor number alone.
            if (Game.IsMaster() && __0 != null)
            {
                BigLobby.OnPlayerEntered(__0.ActorNumber);
                TeamPlay.OnPlayerEntered(__0.ActorNumber);
                if (PlayerScaling.Known) Net.SendScalingTo(__0.ActorNumber, PlayerScaling.Current);
            }
        }
        catch (Exception e) { Guard.Fail("LateJoinEnteredPatch", e); }
    }
}

[HarmonyPatch]
internal static class LateJoinLevelChangePatch
{
    static MethodBase TargetMethod() => AccessTools.Method(typeof(RunManager), "ChangeLevel");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    /// <summary>
    /// Low priority runs this prefix after any higher-priority prefixes on ChangeLevel.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    private static void Prefix()
    {
        if (!Guard.On("LateJoinLevelChangePatch")) return;
        try { LateJoinHost.BeforeLevelChange(); } catch (Exception e) { Guard.Fail("LateJoinLevelChangePatch", e); }
    }
}

[HarmonyPatch]
internal static class LateJoinSpawnPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("LevelGenerator"), "PlayerSpawn");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Returning true lets the original PlayerSpawn run, so the spawn is untouched while the
        // guard is off.
        if (!Guard.On("LateJoinSpawnPatch")) return true;
        try
        {
            LateJoinHost.BeforePlayerSpawn();
            // When the host asks to skip the spawn, AfterPlayerSpawn is called here and false
            // cancels the original. If a host call throws, control falls through to true and the
            // spawn runs normally.
            if (LateJoinHost.SkipPlayerSpawn) { LateJoinHost.AfterPlayerSpawn(); return false; }
        }
        catch (Exception e) { Guard.Fail("LateJoinSpawnPatch", e); }
        return true;
    }

    /// <summary>
    /// As a finalizer it runs after PlayerSpawn whether the original ran, was skipped by the prefix
    /// or threw.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer()
    {
        try { LateJoinHost.AfterPlayerSpawn(); } catch (Exception e) { Guard.Fail("LateJoinSpawnPatch", e); }  // throwing from a finalizer crashes the level load
    }
}

[HarmonyPatch]
internal static class LateJoinDestroyPatch
{
    /// <summary>
    /// Yields each non-abstract method with the listed name declared directly on each listed type
    /// that resolves. Types the game lacks are skipped.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var (type, method) in new[] {
            ("PhysGrabObject", "DestroyPhysGrabObject"),
            ("PhysGrabObjectImpactDetector", "DestroyObject"),
            ("PhysGrabHinge", "DestroyHinge") })
        {
            var t = AccessTools.TypeByName(type);
            if (t == null) continue;
            foreach (var m in AccessTools.GetDeclaredMethods(t))   // no inheritance: avoids double patching.
                if (m.Name == method && !m.IsAbstract) yield return m;   // abstract: "type member not implemented"
        }
    }
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethods().Any();   // tolerate the methods changing on game updates

    [HarmonyPrefix]
    private static void Prefix(Component __instance)
    {
        if (!Guard.On("LateJoinDestroyPatch")) return;
        // The flag is true only for PhysGrabHinge instances.
        try { LateJoinHost.NoteDestroyed(__instance, __instance is PhysGrabHinge); } catch (Exception e) { Guard.Fail("LateJoinDestroyPatch", e); }
    }
}

[HarmonyPatch]
internal static class LateJoinModuleOncePatch
{
    /// <summary>
    /// Yields whichever of the two connection RPCs exist on Module. An empty result makes Prepare
    /// skip the patch.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        var t = AccessTools.TypeByName("Module");
        if (t == null) yield break;
        foreach (var name in new[] { "ModuleConnectionSetRPC", "ModuleConnectionSetMegaRPC" })
        {
            var m = AccessTools.Method(t, name);
            if (m != null) yield return m;
        }
    }
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethods().Any();   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static bool Prefix(Component __instance)
    {
        // The RPC is skipped only when no other late-join mod is installed, the LateJoin setting
        // is on and the module's SetupDone reads true. With late join enabled, a module that is
        // already set up ignores further connection RPCs.
        try { return LateJoinHost.OtherModInstalled || !Plugin.Cfg.LateJoin.Value || !Game.Get<bool>(__instance, "SetupDone"); }
        catch { return true; }  // no conditions, or not a Module? just run it
    }
}

[HarmonyPatch]
internal static class LateJoinVisionPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(typeof(EnemyVision), "VisionTrigger");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static void Prefix(EnemyVision __instance, int __0)
    {
        // Gated only by LateJoinHost.Active, not Guard.On, and errors are dropped silently. The
        // int passed on is VisionTrigger's first argument.
        if (!LateJoinHost.Active) return;
        try { LateJoinHost.EnsureVision(__instance, __0); } catch { }
    }
}
