// ====================================================================
//  Small standalone patches: shop purchases, save/load/delete, stamina
//  regen, class blasts, broken valuables, extraction, an old-version
//  network guard and kill tracking.
//  Each one touches one game method and leaves the rest of the game alone.
// ====================================================================
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    // Shop (ItemUpgrade.PlayerUpgrade) — track the upgrade before and after the
    // game applies it.
    [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
    internal static class ShopUpgradePatch
    {
        /// <summary>
        /// __state carries BeforeUse's result to the Postfix of the same call; as an out parameter
        /// it must be set on every path, and null marks tracking as skipped.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ItemUpgrade __instance, out Upgrades.UseState __state)
        {
            if (!Guard.On("ShopUpgradePatch")) { __state = null; return; }
            try
            {
                __state = null;
                // A tracking failure only warns once; the prefix returns void, so the purchase
                // itself always goes ahead.
                try { __state = Upgrades.BeforeUse(__instance); }
                catch (Exception e) { Game.WarnOnce("Upgrade tracking skipped: " + e.Message); }
            }
            catch (Exception e) { Guard.Fail("ShopUpgradePatch", e); __state = null; }
        }

        [HarmonyPostfix]
        private static void Postfix(ItemUpgrade __instance, Upgrades.UseState __state)
        {
            if (!Guard.On("ShopUpgradePatch")) return;
            try
            {
                // AfterUse receives whatever the prefix stored, including null when the prefix was
                // switched off or failed.
                try { Upgrades.AfterUse(__instance, __state); }
                catch (Exception e) { Game.WarnOnce("Upgrade tracking skipped: " + e.Message); }
            }
            catch (Exception e) { Guard.Fail("ShopUpgradePatch", e); }
        }
    }

    // Saving: note the save file, save the run and request network pushes.
    [HarmonyPatch(typeof(StatsManager), "SaveFileSave")]
    internal static class GameSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!Guard.On("GameSavePatch")) return;
            try
            {
                // The three steps share one PatchGuard, so an exception in an earlier step skips
                // the later ones for this save.
                PatchGuard.Run("game save", () =>
                {
                    RunInfo.NoteSave(Game.Get<string>(StatsManager.instance, "saveFileCurrent", ""));
                    // With no RpgRuntime instance the run save is skipped, but the push request
                    // still goes out.
                    RpgRuntime.Instance?.SaveRunNow();
                    Net.RequestPushes();
                });
            }
            catch (Exception e) { Guard.Fail("GameSavePatch", e); }
        }
    }

    // Loading: reset the scrap baseline and note the loaded save.
    [HarmonyPatch]
    internal static class GameLoadPatch
    {
        /// <summary>
        /// Every declared LoadGame overload whose first parameter is a string is patched, so __0 in
        /// the Postfix is always that string.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(StatsManager)))
            {
                if (m.Name != "LoadGame") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(string)) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        [HarmonyPostfix]
        private static void Postfix(string __0)
        {
            if (!Guard.On("GameLoadPatch")) return;
            try
            {
                PatchGuard.Run("game load", () =>
                {
                    Scrap.ResetBaseline();
                    RunInfo.NoteSave(__0);
                });
            }
            catch (Exception e) { Guard.Fail("GameLoadPatch", e); }
        }
    }

    // When the game deletes a save, delete the matching RPG record too.
    [HarmonyPatch]
    internal static class GameSaveDeletePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(StatsManager)))
            {
                // A method qualifies when its name contains both Delete and Save in any letter
                // case, for example a name like SaveFileDelete, and its first parameter is a
                // string.
                if (m.Name.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) < 0
                    || m.Name.IndexOf("Save", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(string)) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            var any = TargetMethods().GetEnumerator().MoveNext();
            if (!any) Game.WarnOnce("The game's save-delete method wasn't found: RPG data for ended runs is only cleaned up after 120 days.");
            return any;
        }

        /// <summary>
        /// This postfix has no Guard.On check; PatchGuard alone keeps a SaveBook error from
        /// reaching the game.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(string __0) => PatchGuard.Run("save delete", () => SaveBook.Delete(__0));
    }

    // Extra stamina regen: when the game regenerated the local player's stamina
    // this frame, add the bonus on top, never above EnergyStart.
    [HarmonyPatch]
    internal static class StaminaRegenPatch
    {
        /// <summary>
        /// Only methods that PlayerController declares itself are patched, and each one found gets
        /// its own prefix and postfix pair, so the regen check runs once per patched method call.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var n in new[] { "Update", "FixedUpdate", "LateUpdate" })
            {
                var m = AccessTools.DeclaredMethod(typeof(PlayerController), n);
                if (m != null) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Both fields are needed: the postfix compares against EnergyCurrent and caps at
            // EnergyStart.
            bool ok = AccessTools.Field(typeof(PlayerController), "EnergyCurrent") != null
                && AccessTools.Field(typeof(PlayerController), "EnergyStart") != null;
            if (!ok) Plugin.Log.LogWarning("Stamina regen bonuses disabled: the game's stamina fields weren't found.");
            return ok;
        }

        [HarmonyPrefix]
        private static void Prefix(PlayerController __instance, out float __state)
        {
            if (!Guard.On("StaminaRegenPatch")) { __state = -1f; return; }
            try
            {
                // Only the local player's controller is tracked; any other instance, or a read
                // that yields the -1 default, stores -1, which the postfix treats as skip.
                __state = __instance == PlayerController.instance
                    ? Game.Get<float>(__instance, "EnergyCurrent", -1f) : -1f;
            }
            catch (Exception e) { Guard.Fail("StaminaRegenPatch", e); __state = -1f; }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance, float __state)
        {
            if (!Guard.On("StaminaRegenPatch")) return;
            try
            {
                if (__state < 0f) return;
                var rt = RpgRuntime.Instance;
                if (rt == null) return;
                float bonus = rt.StaminaRegenBonus;
                if (bonus <= 0f) return;
                float now = Game.Get<float>(__instance, "EnergyCurrent", 0f);
                // Regen is detected by EnergyCurrent having risen during the original; the epsilon
                // ignores float noise. Example: 40 before and 40.5 after counts as regen.
                if (now <= __state + 0.00001f) return;          // the game didn't regen this frame
                float start = Game.Get<float>(__instance, "EnergyStart", 0f);
                // Example: now 40.5, start 100, bonus 10 and deltaTime 0.02 give 40.7; at now 99.9
                // the sum 100.1 is capped at 100. Inside FixedUpdate, Unity's Time.deltaTime
                // returns the fixed step.
                if (now >= start) return;
                // Never overshoot EnergyStart.
                Game.Set<float>(__instance, "EnergyCurrent",
                    Mathf.Min(start, now + bonus * Time.deltaTime));
            }
            catch (Exception e) { Guard.Fail("StaminaRegenPatch", e); }
        }
    }

    // Demolitionist — blasts near a Demolitionist: bigger radius, more enemy
    // damage, less player damage when Blast Safety is taken.
    [HarmonyPatch]
    internal static class DemolitionistBlastPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("ParticleScriptExplosion");
            return t == null ? null : AccessTools.Method(t, "Spawn");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// __result is the spawned explosion, __0 its position and __5 the sixth argument; a null
        /// result or a true sixth argument leaves the blast unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(object __result, Vector3 __0, bool __5)
        {
            if (!Guard.On("DemolitionistBlastPatch")) return;
            try
            {
                try
                {
                    if (__result == null || __5) return;
                    // Only blasts with a Demolitionist nearby are changed, and that host's class
                    // stats drive every number below.
                    var host = ClassHost.DemolitionistNear(__0);
                    if (host == null) return;

                    float power = Mathf.Clamp(ClassStats.Get(host, "demolitionist.blast_power"), 0f, 200f);
                    float size = Mathf.Clamp(ClassStats.Get(host, "demolitionist.blast_size"), 0f, 100f);
                    float safe = Mathf.Clamp(ClassStats.Get(host, "demolitionist.blast_safe"), 0f, 100f);

                    float baseSize = Game.Get<float>(__result, "explosionSize", 1f);
                    // Size is a percentage on the radius: size 50 turns an explosionSize of 1 into
                    // 1.5.
                    Game.Set<float>(__result, "explosionSize", baseSize * (1f + size / 100f));

                    // Lift-off is added after the clamp, so power can reach 250 for a blast in
                    // zero gravity.
                    if (Synergies.Has(host, "lift_off") && ClassHost.Instance != null && ClassHost.Instance.InZeroG(__0))
                        power += Mathf.Clamp(Synergies.V("lift_off"), 0f, 50f);

                    int enemyBase = Game.Get<int>(__result, "explosionDamageEnemy", 0);
                    // Example: power 50 raises 40 enemy damage to 60; the same value is written to
                    // the collider below so the two agree.
                    int enemyNew = Mathf.RoundToInt(enemyBase * (1f + power / 100f));
                    Game.Set<int>(__result, "explosionDamageEnemy", enemyNew);

                    int playerBase = Game.Get<int>(__result, "explosionDamage", 0);
                    // With Blast Safety taken and a HurtCollider present, the collider's fields
                    // are written directly; without a collider only the explosion's own player
                    // damage is lowered.
                    object physCol = Game.Get<object>(__result, "HurtCollider", null);
                    if (safe > 0f && physCol != null)
                    {
                        var ct = physCol.GetType();
                        // Example: safe 40 with playerBase 50 gives 30 player damage.
                        ct.GetField("playerDamage")?.SetValue(physCol, Mathf.RoundToInt(playerBase * (1f - safe / 100f)));
                        ct.GetField("enemyDamage")?.SetValue(physCol, enemyNew);
                        // The collider's own force and impact follow the blast's player damage.
                        ct.GetField("physHitForce")?.SetValue(physCol, playerBase * 0.5f);
                        // The impact class follows the unreduced playerBase: 50 or more is Heavy
                        // and also breaks hinges, 15 to 49 is Medium, below 15 is Light.
                        // Enum.Parse throws if the enum lacks the name, which the inner catch
                        // turns into a one-time warning.
                        var impactF = ct.GetField("physImpact");
                        if (impactF != null)
                            impactF.SetValue(physCol, Enum.Parse(impactF.FieldType,
                                playerBase >= 50 ? "Heavy" : playerBase >= 15 ? "Medium" : "Light"));
                        if (playerBase >= 50) ct.GetField("physHingeDestroy")?.SetValue(physCol, true);
                        Game.Set<bool>(__result, "SkipHurtColliderSetup", true);
                    }
                    else if (safe > 0f)
                        Game.Set<int>(__result, "explosionDamage", Mathf.RoundToInt(playerBase * (1f - safe / 100f)));

                    // Only the master reports the blast to ClassHost, passing the enlarged radius;
                    // the size and damage changes above run on every peer where Spawn is called.
                    if (Game.IsMaster())
                        ClassHost.Instance?.OnBlast(host, __0, baseSize * (1f + size / 100f));
                }
                catch (Exception e) { Game.WarnOnce("Demolitionist blast change skipped: " + e.Message); }
            }
            catch (Exception e) { Guard.Fail("DemolitionistBlastPatch", e); }
        }
    }

    // Valuables broken on the host: tell the class host and team contracts.
    // Objects flagged destroyDisable are left alone.
    [HarmonyPatch]
    internal static class ValuableDestroyPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("PhysGrabObjectImpactDetector");
            return t == null ? null : AccessTools.Method(t, "DestroyObject");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        private static void Prefix(Component __instance)
        {
            if (!Guard.On("ValuableDestroyPatch")) return;
            try
            {
                if (!Game.IsMaster() || __instance == null || Game.Get<bool>(__instance, "destroyDisable", false)) return;
                // The parent lookup covers a detector that sits below its PhysGrabObject in the
                // hierarchy.
                var obj = __instance.GetComponent<PhysGrabObject>() ?? __instance.GetComponentInParent<PhysGrabObject>();
                // An object already flagged dead is not reported again.
                if (obj != null && !Game.Get<bool>(obj, "dead", false))
                {
                    ClassHost.Instance?.OnValuableDestroyed(obj);
                    // Team contracts count only objects with a ValuableObject; other grabbable
                    // objects reach ClassHost alone.
                    if (obj.GetComponent<ValuableObject>() != null) TeamContracts.HostOnBroken();
                }
            }
            catch (Exception e) { Guard.Fail("ValuableDestroyPatch", e); }
        }
    }

    // The two game methods that remove haul-list items at extraction; the host
    // settles bet runs before them.
    [HarmonyPatch]
    internal static class ExtractionBetPatch
    {
        /// <summary>
        /// Both haul-list removal methods are patched when present, so bets settle on either
        /// extraction path.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var t = AccessTools.TypeByName("ExtractionPoint");
            if (t == null) yield break;
            foreach (var n in new[] { "DestroyTheFirstPhysObjectsInHaulList", "DestroyAllPhysObjectsInHaulList" })
            {
                var m = AccessTools.Method(t, n);
                if (m != null) yield return m;
            }
        }

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // True at the first target found; false when ExtractionPoint or both methods are
            // missing.
            foreach (var _ in TargetMethods()) return true;
            return false;
        }

        [HarmonyPrefix]
        private static void Prefix()
        {
            if (!Guard.On("ExtractionBetPatch")) return;
            try
            {
                // As a prefix this runs before any item is removed; with no ClassHost instance it
                // does nothing.
                if (Game.IsMaster()) PatchGuard.Run("extraction (bets)", () => { ClassHost.Instance?.OnExtracting(); });
            }
            catch (Exception e) { Guard.Fail("ExtractionBetPatch", e); }
        }
    }

    // An old mod version's class-ability request (event 199, six entries with a
    // byte first) would be read by the game as a kick; such events are dropped.
    [HarmonyPatch]
    internal static class OldVersionKickGuard
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("NetworkManager");
            return t == null ? null : AccessTools.Method(t, "OnEventReceivedCustom");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        private static bool Prefix(EventData __0)
        {
            if (!Guard.On("OldVersionKickGuard")) return true;
            try
            {
                try
                {
                    // Only code 199 carrying an object array of exactly six entries with a byte
                    // first is dropped; returning false skips the game's handler for that one
                    // event.
                    if (__0 != null && __0.Code == 199)
                    {
                        object[] a = __0.CustomData as object[];
                        if (a != null && a.Length == 6 && a[0] is byte)
                        {
                            Game.WarnOnce($"Ignored an ability request from player {__0.Sender} on an old RepoRPG version (the game would have read it as a kick). " +
                                          "Everyone should update RepoRPG.");
                            return false;
                        }
                    }
                }
                catch { }
                // An error while inspecting the event is swallowed above, and the game still
                // handles the event.
                return true;
            }
            catch (Exception e) { Guard.Fail("OldVersionKickGuard", e); return true; }
        }
    }

    // Marks whether the current player hurt is a killing blow (the game's
    // playerKill flag).
    [HarmonyPatch]
    internal static class KillColliderPatch
    {
        private static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("HurtCollider");
            return t == null ? null : AccessTools.Method(t, "PlayerHurt");
        }

        [HarmonyPrepare]
        private static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        private static void Prefix(object __instance)
            => RpgRuntime.KillHit = Game.Get<bool>(__instance, "playerKill", false);

        // Cleared after every hurt, also one that throws, so the flag never
        // carries over to the next hit.
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // Returning the exception unchanged lets Harmony rethrow it after the flag is cleared.
            RpgRuntime.KillHit = false;
            return __exception;
        }
    }
}
