namespace RepoRPG;

using System.Reflection;
using HarmonyLib;
using UnityEngine;

// ---------------------------------------------------------------------------
// Bigger lobbies: matchmaking size, spawn points and the player list layout.
// ---------------------------------------------------------------------------

[HarmonyPatch]
internal static class MatchmakingSizePatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("NetworkConnect"), "OnConnectedToMaster");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static void Prefix()
    {
        try { BigLobby.BeforeMatchmaking(); } catch (System.Exception e) { Guard.Fail("MatchmakingSizePatch", e); }
    }
}

[HarmonyPatch]
internal static class SpawnPointsPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("LevelGenerator"), "PlayerSpawn");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix, HarmonyPriority(Priority.High)]
    private static void Prefix()
    {
        if (!Guard.On("SpawnPointsPatch")) return;
        try { BigLobby.EnsureSpawnPoints(); } catch (System.Exception e) { Guard.Fail("SpawnPointsPatch", e); }
    }
}

[HarmonyPatch]
internal static class PlayerListColumnsPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("MenuPlayerListed"), "Update");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPostfix]
    private static void Postfix(Component __instance)
    {
        try { BigLobby.PlaceListed(__instance); } catch { }  // layout only
    }
}
