using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Enemies steered by an active fight: while an agent is in the
    /// table, its destination and minimum speed are forced at the agent's
    /// own SetDestination, OverrideAgent and UpdateAgent calls, and its
    /// ResetPath and Stop calls are skipped.
    /// </summary>
    internal static class FightNav
    {
        private sealed class Steer
        {
            public Vector3 Dest;
            public float Speed;
        }
        private static readonly Dictionary<EnemyNavMeshAgent, Steer> Steered = new Dictionary<EnemyNavMeshAgent, Steer>();

        // Raised while the mod itself drives an agent, so its own calls
        // pass through unchanged.
        public static bool Ours;

        public static int Count => Steered.Count;

        public static void Set(EnemyNavMeshAgent agent, Vector3 dest, float speed)
        {
            if (agent == null) return;
            if (!Steered.TryGetValue(agent, out Steer s)) Steered[agent] = s = new Steer();
            s.Dest = dest;
            s.Speed = speed;
        }

        public static void Release(EnemyNavMeshAgent agent)
        {
            if (agent != null) Steered.Remove(agent);
        }

        public static void Clear() { Steered.Clear(); }

        public static bool Steering(EnemyNavMeshAgent agent, out Vector3 dest, out float speed)
        {
            dest = default;
            speed = 0f;
            if (Ours || Steered.Count == 0 || agent == null || !Steered.TryGetValue(agent, out Steer s)) return false;
            dest = s.Dest;
            speed = s.Speed;
            return true;
        }
    }

    /// <summary>
    /// A steered agent's destination is replaced with the fight's.
    /// </summary>
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "SetDestination")]
    internal static class FightNavDestinationPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyNavMeshAgent __instance, ref Vector3 __0)
        {
            if (FightNav.Steering(__instance, out Vector3 d, out _)) __0 = d;
        }
    }

    /// <summary>
    /// A steered agent keeps its path: the reset is skipped.
    /// </summary>
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "ResetPath")]
    internal static class FightNavResetPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyNavMeshAgent __instance)
        {
            return !FightNav.Steering(__instance, out _, out _);
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "Stop")]
    internal static class FightNavStopPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyNavMeshAgent __instance)
        {
            return !FightNav.Steering(__instance, out _, out _);
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
    internal static class FightNavOverridePatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyNavMeshAgent __instance, ref float __0, ref float __1)
        {
            if (FightNav.Steering(__instance, out _, out float s))
            {
                __0 = Mathf.Max(__0, s);
                __1 = Mathf.Max(__1, 12f);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "UpdateAgent")]
    internal static class FightNavUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyNavMeshAgent __instance, ref float __0, ref float __1)
        {
            if (FightNav.Steering(__instance, out _, out float s))
            {
                __0 = Mathf.Max(__0, s);
                __1 = Mathf.Max(__1, 12f);
            }
        }
    }
}
