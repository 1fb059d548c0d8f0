/*
 * Harmony patches hook the game's damage, death, revive, extraction, level-change,
 * level-generation, stats-reset, weapon-hit, item-break, noise, stun, camera and input methods,
 * and forward each event to the mod's runtime, host director, class host and run-shape systems.
 * Most patches first check Guard.On with their own name and send exceptions to Guard.Fail.
 * Prefixes that return bool answer true on failure, so the game's own method still runs. Host-only
 * work is gated on Game.IsMaster, and steps named through PatchGuard.Run get their own label.
 * Prefixes that change a value take it by ref, and some hand state to their postfix or finalizer
 * through __state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoRPG
{
    /// <summary>
    /// Prefix on PlayerHealth.Hurt. Here __0 is the incoming damage (by ref), __1 is passed through
    /// to ModifyIncomingDamage, and __2 is the enemy index. The returned bool decides whether the
    /// game's Hurt runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class PlayerHurtPatch
    {
        /// <summary>
        /// Resolved once by reflection. If the game has no such method it stays null, and both
        /// lookups below then give null or 0 instead of throwing.
        /// </summary>
        static readonly MethodInfo EnemyFromIndex = AccessTools.Method(typeof(SemiFunc), "EnemyGetFromIndex");
        /// <summary>
        /// A single argument array shared by EnemyAt and AttackerId. Each call overwrites slot 0
        /// before Invoke, so no array is allocated per hit.
        /// </summary>
        static readonly object[] IndexArg = new object[1];

        /// <summary>
        /// Gives null when the lookup method is missing, when the result is not a Component, or
        /// when Invoke throws.
        /// </summary>
        static UnityEngine.Component EnemyAt(int index)
        {
            try
            {
                if (EnemyFromIndex == null) return null;
                IndexArg[0] = index;
                return EnemyFromIndex.Invoke(null, IndexArg) as UnityEngine.Component;
            }
            catch { return null; }
        }

        /// Elite mods and the run's Ascension attach to what an ENEMY hits the player for. The
        /// game reports the source as an enemy "index" (-1 when there is none), so it is resolved
        /// through the game's own lookup; the elite registry keys on PhotonView id.
        static int AttackerId(int index)
        {
            try
            {
                if (EnemyFromIndex == null) return 0;
                IndexArg[0] = index;
                var e = EnemyFromIndex.Invoke(null, IndexArg) as Component;
                // 0 here means no attacker, which is the value the rest of Prefix checks for.
                return e != null ? Elites.ViewId(e) : 0;
            }
            catch { return 0; }
        }

        [HarmonyPrefix]
        static bool Prefix(PlayerHealth __instance, ref int __0, bool __1, int __2)
        {
            // With the patch switched off, the hit goes through untouched.
            if (!Guard.On(nameof(PlayerHurtPatch))) return true;
            try
            {
                var rt = RpgRuntime.Instance;
                // Without a runtime, or with zero or negative damage, the game handles the hit
                // alone.
                if (rt == null || __0 <= 0) return true;
                // Elite attacks reach the player through this same Hurt: the mods' own hits,
                // plus ascension bonus damage for an elite's own swings.
                int vampId = 0;
                // Elite, apex and weaken scaling only apply when the game names an enemy index.
                if (__2 >= 0)
                {
                    int atk = AttackerId(__2);
                    if (atk != 0 && Elites.TryGet(atk, out var ei))
                    {
                        // Brutish adds 30% only to hits below current health, so a lethal hit is
                        // never raised. For example 20 damage at 50 health becomes RoundToInt(26)
                        // = 26, while a 60 hit at 50 health stays 60.
                        if ((ei.Mods & EliteMod.Brutish) != 0 && __0 < Game.Health(__instance))
                            __0 = Mathf.Max(1, Mathf.RoundToInt(__0 * 1.30f));
                        // The vampiric attacker is only remembered here. The heal is sent after
                        // the runtime accepts the hit.
                        if ((ei.Mods & EliteMod.Vampiric) != 0) vampId = atk;
                        // Apex applies to elites of tier 3 or more, and only when the hurt player
                        // is the local one.
                        if (ei.Tier >= 3)
                        {
                            var lp = Game.LocalPlayer();
                            if (lp != null && __instance == lp.playerHealth)
                            {
                                // The curse strength scales the extra damage. With ap = 2 the
                                // factor is 1.4, so 10 damage becomes 14.
                                float ap = rt.Curse("apex");
                                if (ap > 0f && __0 < Game.Health(__instance))
                                    __0 = Mathf.Max(1, Mathf.RoundToInt(__0 * (1f + 0.20f * ap)));
                            }
                        }
                    }
                    // Elements: the attacker's weaken status scales the hit on the local player
                    float wk = PlayerScaling.DamageTaken;
                    // The weaken factor starts from PlayerScaling.DamageTaken and is multiplied
                    // only when an attacker was resolved and Elements is on.
                    if (atk != 0 && Elements.On)
                    {
                        var lp2 = Game.LocalPlayer();
                        if (lp2 != null && __instance == lp2.playerHealth) wk *= Elements.WeakenMult(atk);
                    }
                    // Health is read after the elite scaling above, so the lethal check below
                    // compares against the already-boosted hit.
                    int hpBefore = Game.Health(__instance);
                    // A combined factor within 0.005 of 1 is treated as no change.
                    if (Mathf.Abs(wk - 1f) > 0.005f)
                    {
                        var lp3 = Game.LocalPlayer();
                        if (lp3 != null && __instance == lp3.playerHealth && __0 < hpBefore)
                        {
                            // For example wk = 1.5 turns 20 into 30, and the cap then brings it
                            // back to 25. A 40 hit becomes 60 and is not capped.
                            int hit = Mathf.Max(1, Mathf.RoundToInt(__0 * wk));
                            if (__0 <= 25) hit = Mathf.Min(hit, 25);    // a hit of 25 or less is never scaled past 25
                            __0 = hit;
                        }
                    }
                }
                // The source is recorded even when there is no enemy, and before the runtime
                // adjusts the damage.
                rt.NoteHurtSource(__2);
                // The runtime may change __0 again. Its answer is what this prefix returns to
                // Harmony.
                bool r = rt.ModifyIncomingDamage(__instance, ref __0, __1);
                // The vampiric heal is requested only for a hit that goes through with positive
                // damage on the local player.
                if (r && __0 > 0 && vampId != 0)
                {
                    var lp = Game.LocalPlayer();
                    if (lp != null && __instance == lp.playerHealth) Net.SendVampHeal(vampId);
                }
                // The enemy component and its view id are looked up again here for the curse
                // effects, using the final damage.
                if (r && __0 > 0 && __2 >= 0)
                {
                    var lp = Game.LocalPlayer();
                    if (lp != null && __instance == lp.playerHealth)
                        rt.CurseAfterHurt(EnemyAt(__2), AttackerId(__2), __0);
                }
                return r;
            }
            catch (Exception e) { Guard.Fail(nameof(PlayerHurtPatch), e); return true; }
        }
    }

    /// <summary>
    /// Postfix on the enemy death RPC. The runtime and the host director are told first, and the
    /// elite entry keyed by the enemy's view id is removed last.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "DeathImpulseRPC")]
    internal static class EnemyDeathPatch
    {
        [HarmonyPostfix]
        static void Postfix(EnemyHealth __instance)
        {
            if (!Guard.On(nameof(EnemyDeathPatch))) return;
            try
            {
                RpgRuntime.Instance?.OnEnemyKilled(__instance);
                HostDirector.Instance?.OnEnemyDied(__instance);
                Elites.Remove(Elites.ViewId(__instance));
            }
            catch (Exception e) { Guard.Fail(nameof(EnemyDeathPatch), e); }
        }
    }

    /// <summary>
    /// Postfix on ReviveRPC. When __0 is true, nothing further is done.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
    internal static class RevivePatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance, bool __0)
        {
            if (!Guard.On(nameof(RevivePatch))) return;
            try
            {
                if (__0) return;
                RpgRuntime.Instance?.OnPlayerRevived(__instance);
                // The class host hears of revives only on the host, while the runtime hears of
                // them everywhere.
                if (Game.IsMaster()) ClassHost.Instance?.OnRevived(__instance);
            }
            catch (Exception e) { Guard.Fail(nameof(RevivePatch), e); }
        }
    }

    // Host: a completed extraction feeds scrap, team XP and the run shape.
    [HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionCompleted))]
    internal static class ExtractionPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            if (!Guard.On(nameof(ExtractionPatch))) return;
            // Only the host reports extractions. The run-shape step runs as its own labelled
            // PatchGuard step inside the extraction step.
            try { if (Game.IsMaster()) PatchGuard.Run("extraction", () => { Scrap.NoteExtraction();
                    Net.BroadcastTeamXp(Net.TeamXp.Extraction);
                    PatchGuard.Run("run shape (extraction)", RunShape.HostExtraction); }); }
            catch (Exception e) { Guard.Fail(nameof(ExtractionPatch), e); }
        }
    }

    // Host: leaving a level counts it as cleared, or as lost when the game reports a failure;
    // leaving the shop decides an open season vote while the team is still topside.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class LevelCompletePatch
    {
        /// <summary>
        /// Before ChangeLevel runs, __state records whether a level was in progress, since
        /// afterwards the current level is already the new one. Leaving the shop triggers the
        /// season-vote step here.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(out bool __state)
        {
            // The off state passes false, so the postfix treats the change as not leaving a level.
            if (!Guard.On(nameof(LevelCompletePatch))) { __state = false; return; }
            try { __state = Game.InLevel(); if (Game.InShopLevel()) PatchGuard.Run("run shape (shop left)", RunShape.HostShopLeft); }
            catch (Exception e) { Guard.Fail(nameof(LevelCompletePatch), e); __state = false; }
        }

        /// <summary>
        /// __runOriginal is false when another prefix skipped ChangeLevel. A level counts only if
        /// the game really changed level and a level was left.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(bool __runOriginal, bool __state, bool __0, bool __1)
        {
            if (!Guard.On(nameof(LevelCompletePatch))) return;
            // On the host, __0 true with __1 false counts as cleared, giving scrap, team XP and
            // run shape. __1 true counts as lost, with no scrap or XP.
            try { PatchGuard.Run("level change", () => { if (__runOriginal && __state && __0 && !__1 && Game.IsMaster()) { Scrap.NoteLevelComplete();
                        Net.BroadcastTeamXp(Net.TeamXp.LevelComplete);   // team XP: the level advanced
                        PatchGuard.Run("run shape (level cleared)", RunShape.HostLevelCleared); }
                    else if (__runOriginal && __state && __1 && Game.IsMaster())
                    {
                        PatchGuard.Run("run shape (level lost)", RunShape.HostLevelFailed);
                    } }); }
            catch (Exception e) { Guard.Fail(nameof(LevelCompletePatch), e); }
        }
    }

    /// <summary>
    /// Postfix on level generation finishing. It does not check Guard.On for itself, and only the
    /// Step call is reported to Guard.Fail.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    internal static class LevelStartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Real time is used, so the measured cost does not depend on time scale.
            float t0 = Time.realtimeSinceStartup;
            try { Step(); }
            catch (Exception e) { Guard.Fail(nameof(LevelStartPatch), e); }
            // How long our level-start work costs - it runs while the loading screen waits on it.
            try
            {
                Plugin.Log.LogInfo($"[level start] RepoRPG level-start work done in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms "
                    + $"('{SceneManager.GetActiveScene().name}', level {RunInfo.LevelIndex + 1}, " + (Game.IsMaster() ? "host" : "client") + ").");
            }
            catch { }
            // The head check runs in its own try, after the log, even when Step failed.
            try { RpgRuntime.Instance?.StartHeadCheck(); } catch { }
        }

        /// <summary>
        /// Guard.NewLevel comes first, before any step. The host then runs run shape, valuable
        /// catalog, flush, report, run info, the director and scaling, in that order. The class and
        /// player steps run on every machine.
        /// </summary>
        static void Step()
        {
            Guard.NewLevel();
            PatchGuard.Run("level start (deep run)", RunDepth.NoteLevelStart);
            PatchGuard.Run("level start (host settings)", HostSettings.OnLevelStart);
            PatchGuard.Run("level start (upgrade levels)", Upgrades.LogLevelStart);
            if (Game.IsMaster())
                PatchGuard.Run("level start (run shape)", RunShape.HostLevelStart);
            if (Game.IsMaster())
            {
                // Catalog preference, then value flush, then the report. The report comes after
                // the flush.
                PatchGuard.Run("level start (valuable catalog)", ValueScale.PreferInterestingLevels);
                PatchGuard.Run("level start (valuable values)", ValueScale.FlushLevel);
                PatchGuard.Run("level start (valuable report)", ValueScale.Report);
            }
            // Run info is broadcast after run shape and values are settled for this level.
            if (Game.IsMaster()) PatchGuard.Run("level start (run info)", Net.BroadcastRunInfo);
            if (Game.IsMaster()) PatchGuard.Run("level start (host)", () =>
                HostDirector.Instance?.OnLevelStart());
            if (Game.IsMaster()) PatchGuard.Run("level start (scaling)", PlayerScaling.Resend);
            PatchGuard.Run("level start (classes)", () => ClassHost.Instance?.OnLevelStart());
            PatchGuard.Run("level start (player)", () => RpgRuntime.Instance?.OnLevelStart());
        }
    }

    // A run's end: the recap, then the run's info and host settings are reset.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats))]
    internal static class RunResetPatch
    {
        /// <summary>
        /// Ungated by Guard.On. The recap runs first, then the run info reset and the host settings
        /// reset.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix()
        {
            PatchGuard.Run("run recap", RunShape.HostRunEnded);
            PatchGuard.Run("run reset", RunInfo.OnRunReset);
            PatchGuard.Run("run reset (host settings)", HostSettings.OnRunReset);
        }
    }

    /// <summary>
    /// Postfix on the player death RPC. The runtime hears of every death, and the host also updates
    /// team contracts and run shape.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    internal static class PlayerDeathPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance)
        {
            if (!Guard.On(nameof(PlayerDeathPatch))) return;
            try
            {
                RpgRuntime.Instance?.OnPlayerDied(__instance);
                if (Game.IsMaster())
                {
                    // This call is not wrapped in PatchGuard.Run, so an exception here skips the
                    // run-shape step and goes to Guard.Fail.
                    TeamContracts.HostOnDeath();
                    PatchGuard.Run("run shape (death)", () => RunShape.HostPlayerDied(__instance));
                }
            }
            catch (Exception e) { Guard.Fail(nameof(PlayerDeathPatch), e); }
        }
    }

    /// <summary>
    /// Only the Hurt(int, Vector3) overload is patched.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Hurt), new[] { typeof(int), typeof(UnityEngine.Vector3) })]
    internal static class EnemyHurtPatch
    {
        [HarmonyPrefix]
        static void Prefix(EnemyHealth __instance, ref int __0)
        {
            if (!Guard.On(nameof(EnemyHurtPatch))) return;
            try
            {
                // The host director may lower the damage by ref.
                if (__0 > 0 && Game.IsMaster()) HostDirector.Instance?.ModifyEnemyDamage(__instance, ref __0);
                // Damage is checked again, so a hit the director reduced to 0 or less does not
                // reach the class host.
                if (__0 > 0 && Game.IsMaster()) ClassHost.Instance?.OnEnemyHurt(__instance);
            }
            catch (Exception e) { Guard.Fail(nameof(EnemyHurtPatch), e); }
        }
    }

    /// The host's weapon-hit hooks around a hurt collider striking an enemy, with the player who caused it.
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt))]
    internal static class WeaponHitPatch
    {
        /// <summary>
        /// A private field read by reflection. If it is not found, the attacker passed on is null.
        /// </summary>
        static readonly System.Reflection.FieldInfo AttackerField =
            AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");

        /// <summary>
        /// __state carries the director's HitState to the finalizer. It is the default value
        /// whenever the prefix does nothing.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(HurtCollider __instance, Enemy __0, out HostDirector.HitState __state)
        {
            if (!Guard.On(nameof(WeaponHitPatch))) { __state = default; return; }
            try
            {
                __state = default;
                if (!Game.IsMaster() || HostDirector.Instance == null) return;
                var attacker = AttackerField?.GetValue(__instance) as PlayerAvatar;
                __state = HostDirector.Instance.BeforeWeaponHit(__instance, __0, attacker);
            }
            catch (Exception e) { Guard.Fail(nameof(WeaponHitPatch), e); __state = default; }
        }

        /// <summary>
        /// The finalizer runs even when EnemyHurt throws, and a hit counts only with no exception
        /// and a true result. It does not check Guard.On, so a skipped prefix reaches
        /// AfterWeaponHit with the default state. Because it returns void, any exception from the
        /// game still propagates.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer(HurtCollider __instance, bool __result, HostDirector.HitState __state, Exception __exception)
        {
            try { HostDirector.Instance?.AfterWeaponHit(__instance, __exception == null && __result, __state); }
            catch (Exception e) { Guard.Fail(nameof(WeaponHitPatch), e); }
        }
    }

    /// Held item durability: scale the break damage of objects a class protects.
    [HarmonyPatch]
    internal static class HeldItemBreakPatch
    {
        /// <summary>
        /// Picks the first declared Break whose first parameter is a float. Null switches the patch
        /// off through Prepare.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var impactType = AccessTools.TypeByName("PhysGrabObjectImpactDetector");
            if (impactType == null) return null;
            // Overload: Break(float, ...) - the first argument is the instability damage.
            foreach (var m in AccessTools.GetDeclaredMethods(impactType))
            {
                if (m.Name != "Break") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(float)) return m;
            }
            return null;
        }

        /// <summary>
        /// A false Prepare makes Harmony skip this patch, after a one-time warning.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) Game.WarnOnce("Held item protection is off: the game's item break method wasn't found.");
            return ok;
        }

        /// <summary>
        /// Host only. Each factor multiplies the break damage in turn. With 40 protection, 10
        /// damage becomes 6 before the depth, value, courier and insulated factors. The courier
        /// factor receives the damage already scaled by the earlier factors, and OnValueLost gets
        /// the final amount.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(object __instance, ref float __0)
        {
            if (!Guard.On(nameof(HeldItemBreakPatch))) return;
            try
            {
                if (__0 <= 0f || !Game.IsMaster() || HostDirector.Instance == null) return;
                float p = HostDirector.Instance.HeldItemProtection(__instance as UnityEngine.Component);
                if (p > 0f) __0 *= 1f - p / 100f;
                __0 *= RunDepth.ValueDamage;
                if (ClassHost.Instance != null)
                {
                    var obj = __instance as UnityEngine.Component;
                    __0 *= ClassHost.Instance.ValueLossFactor(obj);
                    __0 *= ClassHost.Instance.CourierLossFactor(obj, __0);
                    __0 *= ClassHost.Instance.InsulatedLossFactor(obj);
                    ClassHost.Instance.OnValueLost(obj, __0);
                }
            }
            catch (Exception e) { Guard.Fail(nameof(HeldItemBreakPatch), e); }
        }
    }

    /// Stealth: the positions and ranges of noise reported to monsters.
    [HarmonyPatch]
    internal static class StealthNoisePatch
    {
        /// <summary>
        /// Matches SetInvestigate by position and range types, whatever the later parameters are.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var dirType = AccessTools.TypeByName("EnemyDirector");
            if (dirType == null) return null;
            // Overload: SetInvestigate(Vector3 position, float range, ...)
            foreach (var m in AccessTools.GetDeclaredMethods(dirType))
            {
                if (m.Name != "SetInvestigate") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 2 && ps[0].ParameterType == typeof(UnityEngine.Vector3) && ps[1].ParameterType == typeof(float))
                    return m;
            }
            return null;
        }

        [HarmonyPrepare]
        static bool Prepare()
        {
            bool ok = TargetMethod() != null;
            if (!ok) Game.WarnOnce("Stealth is off: the game's monster-investigate method wasn't found.");
            return ok;
        }

        /// <summary>
        /// Always returns true. Only the reported position (__0) and range (__1) are changed.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(ref UnityEngine.Vector3 __0, ref float __1)
        {
            if (!Guard.On(nameof(StealthNoisePatch))) return true;
            try
            {
                // A zero range, or the director's bypass flag, leaves the noise as reported.
                if (__1 <= 0f || HostDirector.BypassStealth) return true;

                // A thrown-and-landed item may carry the noise elsewhere.
                var cs = ClassHost.Instance;
                if (cs != null)
                {
                    // The thrown-item redirect applies on any machine, before the host-only
                    // section.
                    var voice = cs.ThrownVoice(__0);
                    if (voice.HasValue) __0 = voice.Value;
                }

                // Everything below reads host state; a client's copy of it is empty.
                if (!Game.IsMaster() || HostDirector.Instance == null) return true;

                // The echo offset moves the position before the multiplier is computed, so the
                // multiplier reads the moved position.
                __0 = HostDirector.Instance.EchoOffset(__0);

                float mult = HostDirector.Instance.NoiseMultiplier(__0);
                mult *= Ascension.HearMult;
                // Bounty: a marked player's own noise reads 25% louder (host-owned state).
                if (Ascension.AtLeast(19) && Ascension.MarkedActor != 0)
                    foreach (var pp in Game.Players())
                        if (pp != null && Game.ActorNumber(pp) == Ascension.MarkedActor
                            && (pp.transform.position - __0).sqrMagnitude <= 3f * 3f) { mult *= 1.25f; break; }   // within 3 m
                // For example, a multiplier of 1.1 times the bounty's 1.25 gives 1.375, so a range
                // of 10 becomes 13.75. Factors within 0.001 of 1 leave the range as it is.
                if (UnityEngine.Mathf.Abs(mult - 1f) > 0.001f) __1 *= mult;
                return true;
            }
            catch (Exception e) { Guard.Fail(nameof(StealthNoisePatch), e); return true; }
        }
    }

    /// Elite shock resistance applied at cast time: the game awards its own stun-immunity
    /// window when a Taser lands, which outlasts any per-frame clamp - so the stun itself
    /// is shortened (and the immunity with it) the instant it is set.
    [HarmonyPatch]
    internal static class EliteStunPatch
    {
        /// <summary>
        /// Only the Set overload that takes a single float is patched.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("EnemyStateStunned");
            return t == null ? null : AccessTools.Method(t, "Set", new[] { typeof(float) });
        }

        /// <summary>
        /// If the type or method is missing, the patch is skipped without a warning.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() => TargetMethod() != null;

        [HarmonyPrefix]
        static void Prefix(object __instance, ref float __0)
        {
            if (!Guard.On(nameof(EliteStunPatch))) return;
            // Only the host shortens stuns, by rewriting the duration in place.
            try { if (Game.IsMaster()) HostDirector.Instance?.ModifyStun(__instance, ref __0); }
            catch (Exception e) { Guard.Fail(nameof(EliteStunPatch), e); }
        }
    }

    /// While the mod's menu blocks the game, the camera's aim update is skipped.
    [HarmonyPatch]
    internal static class MenuCameraFreezePatch
    {
        /// <summary>
        /// Prepare skips the patch when CameraAim or its Update is missing.
        /// </summary>
        static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName("CameraAim");
            return t == null ? null : AccessTools.Method(t, "Update");
        }

        [HarmonyPrepare]
        static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// Returning false skips CameraAim.Update for that frame.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix() => !RpgRuntime.MenuBlocksGame;
    }

    /// The game's input manager's instance reads of a given return type whose names
    /// start with one of the prefixes - answering false for those while the menu is open.
    internal static class MenuInputBlock
    {
        /// <summary>
        /// Lazily yields instance, non-generic methods of InputManager with the given return type.
        /// The break stops a method from being yielded twice when several prefixes match. A missing
        /// InputManager yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<MethodBase> Find(System.Type returnType,
            params string[] prefixes)
        {
            var legacy = AccessTools.TypeByName("InputManager");
            if (legacy == null) yield break;
            foreach (var m in AccessTools.GetDeclaredMethods(legacy))
            {
                if (m.IsStatic || m.ReturnType != returnType || m.IsGenericMethod) continue;
                foreach (var p in prefixes)
                    if (m.Name.StartsWith(p, System.StringComparison.Ordinal)) { yield return m; break; }
            }
        }
    }

    [HarmonyPatch]
    internal static class MenuInputBlockBool
    {
        /// <summary>
        /// Every bool-returning instance method whose name starts with "Key" is patched.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return MenuInputBlock.Find(typeof(bool), "Key");
        }

        /// <summary>
        /// The patch is applied only when at least one method matches.
        /// </summary>
        [HarmonyPrepare]
        static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

        /// <summary>
        /// While the menu blocks the game, the original is skipped and false is returned. Otherwise
        /// the game's method runs. Guard.On is not checked here.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(ref bool __result)
        {
            if (!RpgRuntime.MenuBlocksGame) return true;
            __result = false;
            return false;
        }
    }

}
