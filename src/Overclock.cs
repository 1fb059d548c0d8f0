/*
 * Class boosts applied to carts and guns. The cart patch runs after CartSteer and, on the master
 * client while Compat.CartSpeedSync is set, passes the cart to ClassHost. The gun patches watch
 * the shooting and reloading states. Each prefix records whether the state is just starting, and
 * on that call the postfix divides the gun's stateTimeMax by a multiplier taken from the holding
 * player's overclock percent, so the state ends sooner. OverclockState finds the holder through
 * the grab object and limits how often the change is logged.
 */
namespace RepoRPG;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// ---------------------------------------------------------------------------
// Class boosts: cart steering, and overclocked guns shooting and reloading
// faster while held by an overclocked player.
// ---------------------------------------------------------------------------

[HarmonyPatch]
internal static class CartSteerBoostPatch
{
    public static bool Active => Compat.CartSpeedSync;

    static MethodBase TargetMethod() => AccessTools.Method(typeof(PhysGrabCart), "CartSteer");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    /// <summary>
    /// Priority.Last places this postfix after other postfixes on CartSteer.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(PhysGrabCart __instance)
    {
        if (!Guard.On("CartSteerBoostPatch")) return;
        if (!Active) return;
        try
        {
            if (Game.IsMaster()) ClassHost.Instance?.BoostCart(__instance);
        }
        catch (Exception e) { Guard.Fail("CartSteerBoostPatch", e); }
    }
}

internal static class OverclockState
{
    /// <summary>
    /// Keys of log lines already written. Past 256 entries the set is cleared, which can let a line
    /// repeat within the same ten-second window.
    /// </summary>
    private static readonly HashSet<int> Logged = new();

    public static float FireMult(Component gun)
    {
        var holder = Holder(gun);
        if (holder == null || !ClassHost.Overclocked(holder, out float percent, out float _)) return 1f;
        // The percent is clamped to 0–100, so the multiplier runs from 1 to 2. For example, 50
        // percent gives 1.5 and 250 percent gives 2.
        return 1f + Mathf.Clamp(percent, 0f, 100f) / 100f;
    }

    public static bool HolderOverclocked(Component item)
    {
        var holder = Holder(item);
        return holder != null && ClassHost.Overclocked(holder, out float _, out float _);
    }

    public static PlayerAvatar Holder(Component c)
    {
        // Checks the component's own object first, then searches up through its parents.
        var grab = c.GetComponent<PhysGrabObject>() ?? c.GetComponentInParent<PhysGrabObject>();
        if (grab == null || grab.playerGrabbing == null) return null;
        // Returns the first grabber in playerGrabbing that has an avatar, so when several players
        // hold the item only that player's overclock counts.
        foreach (var grabber in grab.playerGrabbing)
            if (grabber != null && grabber.playerAvatar != null) return grabber.playerAvatar;
        return null;
    }

    // Logs each gun and state at most once per ten seconds.
    public static void Note(Component gun, string state, float before, float after)
    {
        // The key mixes the instance id, the state name and a ten-second bucket of game time.
        // Since * binds tighter than ^, the hash is multiplied by 31 before the XORs. At 25s the
        // bucket is 2, so the same gun and state log again from 30s.
        int key = gun.GetInstanceID() ^ state.GetHashCode() * 31 ^ Mathf.FloorToInt(Time.time / 10f);
        if (!Logged.Add(key)) return;
        if (Logged.Count > 256) Logged.Clear();
        Plugin.Log.LogInfo($"[overclock] {gun.name} ({gun.GetType().Name}): {state} {before:0.###}s -> {after:0.###}s.");
    }
}

[HarmonyPatch]
internal static class OverclockShootingPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(typeof(ItemGun), "StateShooting");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    /// <summary>
    /// Captures stateStart before StateShooting runs. The postfix scales only on that starting
    /// call, so stateTimeMax isn't divided again on later calls within the same state.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(ItemGun __instance, out bool __state) => __state = Game.Get<bool>(__instance, "stateStart", false);

    [HarmonyPostfix]
    private static void Postfix(ItemGun __instance, bool __state)
    {
        if (!__state || !Guard.On("OverclockPatch")) return;
        try { OverclockStateTime.Scale(__instance, "shooting"); } catch (Exception e) { Guard.Fail("OverclockPatch", e); }
    }
}

[HarmonyPatch]
internal static class OverclockReloadingPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(typeof(ItemGun), "StateReloading");
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethod() != null;   // tolerate the method changing on game updates

    [HarmonyPrefix]
    private static void Prefix(ItemGun __instance, out bool __state) => __state = Game.Get<bool>(__instance, "stateStart", false);

    [HarmonyPostfix]
    private static void Postfix(ItemGun __instance, bool __state)
    {
        // Same start-only gate as the shooting patch, logged under the state name reload.
        if (!__state || !Guard.On("OverclockPatch")) return;
        try { OverclockStateTime.Scale(__instance, "reload"); } catch (Exception e) { Guard.Fail("OverclockPatch", e); }
    }
}

internal static class OverclockStateTime
{
    public static void Scale(ItemGun gun, string state)
    {
        float mult = OverclockState.FireMult(gun);
        // A multiplier of 1.001 or less means no overclocked holder, so the stored time is left
        // alone.
        if (mult <= 1.001f) return;
        float max = Game.Get<float>(gun, "stateTimeMax", 0f);
        if (max <= 0f) return;
        // For example, a stateTimeMax of 0.6s with 50 percent overclock (multiplier 1.5) becomes
        // 0.4s.
        Game.Set<float>(gun, "stateTimeMax", max / mult);
        OverclockState.Note(gun, state, max, max / mult);
    }
}
