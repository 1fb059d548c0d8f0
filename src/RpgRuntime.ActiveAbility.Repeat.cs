/*
 * Runs an ability cast and turns game events into rewards: kills, revives, deaths, extractions,
 * level completion and gear finds. ExecuteActive scales the ability by the player's stats and
 * appends any riders. It checks the gating actions first, then runs each action, and finally sends
 * one combined enemy effect and starts the timed buffs. The event handlers route rewards through
 * GiveXp, RewardContracts and FindGear/GiveGear, which all write to the persistent _store.Data.
 * Level-ups and equipment changes set _statsDirty, and gear finds and level-ups call SaveNow
 * instead of only marking the store dirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ------------------------------------------------------------------ abilities

    /// <summary>
    /// Runs an ability's action list at <paramref name="scale"/>; copied casts skip riders and class extras.
    /// </summary>
    bool ExecuteActive(PlayerAvatar local, ActiveDef a, float scale, bool copied)
    {
        ActiveMods mods = Current.active.mods;
        // mod is a percentage bonus: the base ActivePower stat plus any custom stat key named by
        // the current active's mods.
        float mod = _stats[Stat.ActivePower] + _stats.Custom(mods.power);
        // For example, mod 50 at scale 1 gives 1.5, and a copied cast at scale 0.5 gives 0.75.
        float dmgScale = (1f + mod / 100f) * scale;
        // HealPowerScaling, clamped to 0..1, lets only part of the power bonus reach healing. Mod
        // 50 with scaling 0.4 gives 1 + 0.2 = 1.2, times scale.
        float healScale = (1f + mod / 100f * UnityEngine.Mathf.Clamp01(Plugin.Cfg.HealPowerScaling.Value)) * scale;
        // Duration is not multiplied by scale, so copies keep full duration except in the actions
        // below that apply scale explicitly.
        float durationScale = 1f + (_stats[Stat.ActiveDuration] + _stats.Custom(mods.duration)) / 100f;
        float duration = a.duration * durationScale;
        if (!copied) duration += SynergyDuration(local, Current.id);
        // Radius grows with the area stat but not with scale. The class actions below shrink it
        // for copies themselves.
        float radius = a.radius * (1f + (_stats[Stat.ActiveArea] + _stats.Custom(mods.area)) / 100f);
        PlayerHealth ph = local.playerHealth;
        Vector3 origin = local.transform.position;

        // Riders ride along with every action this cast (skipped for copies).
        List<ActionDef> actions = new List<ActionDef>(a.actions);
        bool temporaryRider = false;
        if (!copied) foreach (RiderDef r in a.riders)
        {
            // A rider applies only while its custom stat is positive, and that raw value becomes
            // the action's value.
            float extra = _stats.Custom(r.stat);
            if (extra <= 0f) continue;
            // An empty action name means the rider only feeds a temporary buff, which is applied
            // in the buff block at the end.
            if (r.action != "") actions.Add(new ActionDef { type = r.action, value = extra });
            // This flag lets the buff block run even when the ability itself defines no buffs.
            if (r.BuffIndex >= 0) temporaryRider = true;
        }

        // Both gates run before any effect, so a refused Resupply or a failed bet cancels the
        // whole cast with nothing applied. Resupply is checked first, so a refused cast places no
        // bet.
        if (actions.Any(x => x.type == "Resupply" && !ResupplyAllowedLocally())) return false;
        if (actions.Any(x => x.type == "DoubleOrNothing" && !TryBet(x.value * dmgScale))) return false;

        // Damage adds up across actions and stun keeps the largest value. Both go out in a single
        // enemy effect after the loop.
        int damage = 0;
        float stun = 0f;
        foreach (ActionDef act in actions)
        {
            switch (act.type)
            {
                case "HealSelfPct":
                    if (ph != null && !Difficulty.IronBodies)
                    {
                        // Example: max health 100, value 20 and healScale 1.2 heal 24.
                        int amt = UnityEngine.Mathf.RoundToInt(Game.MaxHealth(ph) * act.value / 100f * healScale);
                        Game.HealSelf(ph, amt, false);
                        NoteHeal(amt, HealKind.Instant, a.name);
                    }
                    break;
                case "HealAllies":
                {
                    if (Difficulty.IronBodies) break;
                    // Comparing squared distances avoids a square root for each player.
                    float r2 = radius * radius;
                    foreach (PlayerAvatar p in Game.Players())
                    {
                        if (p == null || p == local || !Game.IsAlive(p) || p.playerHealth == null) continue;
                        // Allies already at full health are skipped, so they get no heal notice
                        // either.
                        if (Game.Health(p.playerHealth) >= Game.MaxHealth(p.playerHealth)) continue;
                        if ((p.transform.position - origin).sqrMagnitude > r2) continue;
                        int amt = UnityEngine.Mathf.RoundToInt(act.value * healScale * SynergyHealMult(local, p));
                        Game.HealOther(p.playerHealth, amt, false);
                        Net.SendHealNotice(p, amt, HealKind.Instant, a.name);
                    }
                    break;
                }
                case "RefillStamina":
                {
                    PlayerController pc = PlayerController.instance;
                    if (pc == null) break;
                    float start = Game.Get<float>(pc, "EnergyStart");
                    float current = Game.Get<float>(pc, "EnergyCurrent");
                    // Refills a percentage of EnergyStart, capped at EnergyStart. Start 100,
                    // current 30 and value 50 at scale 1 give min(100, 80) = 80.
                    Game.Set(pc, "EnergyCurrent", UnityEngine.Mathf.Min(start, current + start * act.value * scale / 100f));
                    break;
                }
                case "DamageEnemies":
                    // Each damage action is rounded on its own before it is summed.
                    damage += UnityEngine.Mathf.RoundToInt(act.value * dmgScale);
                    break;
                case "StunEnemies":
                {
                    float rally = (!copied && CurrentId == "herald") ? ClassStat("herald.rally_stun") : 0f;
                    // Own herald casts add the rally bonus and copies shrink by scale. Value 2
                    // with durationScale 1.5 gives 3 seconds plus rally.
                    stun = UnityEngine.Mathf.Max(stun, act.value * durationScale * (copied ? scale : 1f) + rally);
                    break;
                }
                case "HealOverTime":
                    if (ph != null && duration > 0f && !Difficulty.IronBodies)
                    {
                        // The total is spread evenly over the duration, and a new cast replaces
                        // any running heal-over-time. Max 100, value 30 and duration 10 give 3 per
                        // second.
                        float total = Game.MaxHealth(ph) * act.value / 100f * healScale;
                        _hotPerSecond = total / duration;
                        _hotEnd = Time.time + duration;
                        _hotAcc = 0f;
                    }
                    break;
                case "FillMomentum":
                    // Copied casts get a generic temporary buff instead of the class's own
                    // resource.
                    if (copied) AddSelfBuff(new AllyBuff { Speed = 12f * scale, Duration = 6f, Source = a.name });
                    else FillMomentum();
                    break;
                case "GainFrenzy":
                    if (copied) AddSelfDyn(Stat.WeaponDamage, act.value * 8 * scale, 8f);
                    else for (int i = 0, n = UnityEngine.Mathf.RoundToInt(act.value); i < n; i++) AddFrenzy();
                    break;
                case "GainScar":
                    if (copied) AddSelfBuff(new AllyBuff { Guard = act.value * scale, Duration = 10f, Source = a.name });
                    else AddScar(act.value);
                    break;
                case "ScanValuables":
                    // At least one scan target, scaled by power. The scan window lasts at least
                    // one second even when duration is zero.
                    _scanCount = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(act.value * dmgScale));
                    _scanRadius = radius;
                    _scanEnd = Time.time + Mathf.Max(duration, 1f);
                    StartScan(_scanCount, radius, duration, copied);
                    break;
                case "RallyCry": RallyCry(origin, act.value * dmgScale, duration, radius, copied, durationScale); break;
                case "Reboot":
                    // Power is clamped to 1..100 before it is sent. The last entry encodes the
                    // mass upgrade as a 1/0 flag.
                    Net.SendClassAction(ClassHost.Act.Reboot, origin, new[] { radius,
                        UnityEngine.Mathf.Clamp(act.value * dmgScale, 1f, 100f),
                        ClassStat("undertaker.mass") > 0f ? 1f : 0f });
                    break;
                case "CartOverdrive":
                    AbilityDiag($"Cart Overdrive: asking the host (radius {radius:0.#}m, {duration:0}s, power x{dmgScale:0.##}){(Game.IsMaster() ? " - we are the host" : "")}");
                    // The host receives radius, duration, power and a convoy flag as one
                    // positional float array.
                    Net.SendClassAction(ClassHost.Act.CartOverdrive, origin, new[] { radius, duration, dmgScale, ClassStat("cartwright.convoy") > 0f ? 1f : 0f });
                    break;
                case "ZeroGField":
                    Net.SendClassAction(ClassHost.Act.ZeroG, origin, new[] { radius * (copied ? scale : 1f), duration,
                        ClassStat("physicist.zerog_vuln"), ClassStat("physicist.pull") > 0f ? 1f : 0f }); break;
                case "DecoyBeacon":
                    Net.SendClassAction(ClassHost.Act.Decoy, origin, new[] { radius * (copied ? scale : 1f), duration,
                        ClassStat("trickster.beacon_bang") }); break;
                case "BreachCharge":
                    // Copies shrink radius and fuse duration by scale. The last entry is 1 with
                    // the fast-fuse upgrade and 2 without it.
                    Net.SendClassAction(ClassHost.Act.Breach, origin, new[] { radius * (copied ? scale : 1f),
                        act.value * dmgScale, duration * (copied ? scale : 1f),
                        ClassStat("demolitionist.fast_fuse") > 0f ? 1f : 2f }); break;
                case "Resupply":
                    Net.SendClassAction(ClassHost.Act.Resupply, origin, new[] { radius,
                        ClassStat("quartermaster.supply_stamina") }); break;
                case "BloodPact":
                    _pactEnd = Time.time + duration;
                    // The drain rate never drops below 0.5, even when the class stat is negative.
                    _pactDrain = UnityEngine.Mathf.Max(0.5f, act.value + ClassStat("bloodbound.pact_drain"));
                    break;
                case "DoubleOrNothing": break;                 // already resolved before the loop
                case "UseCopy": break;
                default:
                    // Actions outside this switch go to ThirdWaveAction. A false return aborts the
                    // cast even though the earlier actions in the list have already applied.
                    if (ThirdWaveActions.Contains(act.type))
                    {
                        if (!ThirdWaveAction(local, a, act, dmgScale, duration, radius, scale, copied)) return false;
                        break;
                    }
                    // Unknown names only warn once and the cast continues.
                    Game.WarnOnce("Unknown ability action '" + act.type + "' in " + Current?.id + ".");
                    break;
            }
        }

        if (damage > 0 || stun > 0f)
        {
            // Mark damage is capped by config. Any mark lasts at least one second.
            float mark = UnityEngine.Mathf.Min(_stats[Stat.MarkDamage], Plugin.Cfg.MaxMarkDamage.Value);
            float markS = mark > 0f ? UnityEngine.Mathf.Max(1f, _stats[Stat.MarkDuration]) : 0f;
            Net.SendEnemyEffect(origin, radius, damage, stun, mark, markS);
            if (!copied && Current.id == "warden" && HasActive("cls.warden"))
            {
                int inRange = 0;
                foreach (EnemyHealth eh in Game.LivingEnemies())
                    if (eh != null && (eh.transform.position - origin).sqrMagnitude <= radius * radius) inRange++;
                if (inRange > 0) CEv("cls.warden", inRange);
            }
            float aftershock = copied ? 0f : ClassStat("brute.cap_aftershock");
            if (aftershock > 0f && Current.id == "brute")
            {
                // Aftershock is a percentage of this cast. Damage 40 at 25 repeats 10 damage one
                // second later. The origin and radius are copied into locals for the closure.
                int aDmg = UnityEngine.Mathf.RoundToInt(damage * aftershock / 100f);
                float aStun = stun * aftershock / 100f;
                Vector3 aOrigin = origin; float aRadius = radius;
                // After drops the pulse if the level was left during the delay.
                StartCoroutine(After(1f, () => Net.SendEnemyEffect(aOrigin, aRadius, aDmg, aStun, 0f, 0f)));
            }
            if (mark > 0f)
            {
                int ins = 0;
                foreach (EnemyHealth eh in Game.LivingEnemies())
                    if ((eh.transform.position - origin).sqrMagnitude <= radius * radius) ins++;
                // The toast appears only when at least one living enemy is inside the radius.
                if (ins > 0) Toast($"Enemies hit are Marked: +{mark:0}% damage for {markS:0}s", new Color(0.4f, 0.65f, 1f), 3f);
            }
        }

        // Engineer Cap: when the ability's window ends, a 4 m pulse of Stun around the caster.
        if (!copied && Current.id == "engineer" && ClassStat("engineer.cap_meltdown") > 0f)
        {
            PlayerAvatar me = local; float stunS = ClassStat("engineer.cap_meltdown");
            // The pulse fires at least 0.5 s after casting, at the caster's position at that
            // moment, and is skipped if the caster is gone.
            StartCoroutine(After(UnityEngine.Mathf.Max(0.5f, duration), () =>
            {
                if (me != null) Net.SendEnemyEffect(me.transform.position, 4f, 0, stunS, 0f, 0f);
            }));
        }
        // Phantom Cap: silent for the ability's duration.
        if (!copied && Current.id == "phantom" && ClassStat("phantom.cap_vanish") > 0f)
        {
            // Full noise reduction lasts as long as the ability, with a 0.5 s minimum.
            AddSelfDyn(Stat.NoiseReduction, 100f, UnityEngine.Mathf.Max(0.5f, duration));
            _nextCombatSend = 0f;
        }
        // Timed buffs need a positive duration. A zero-duration ability applies no buffs even if
        // it defines some.
        if ((a.buffs.Length > 0 || temporaryRider) && duration > 0f)
        {
            // Buff strength scales with dmgScale, so power and copy scale both affect it.
            _stats.SetTemp(a.buffs, dmgScale);
            if (!copied) foreach (EffectDef b in a.buffs)
                if (b.StatIndex == 1 && b.value <= -100f) _invulnUntil = UnityEngine.Mathf.Max(_invulnUntil, Time.time + duration);
            if (!copied) foreach (RiderDef r in a.riders) if (r.BuffIndex >= 0) _stats.AddTemp(r.BuffIndex, _stats.Custom(r.stat));
            // _buffEnd and _buffTotal record this cast's buff window.
            _buffEnd = Time.time + duration;
            _buffTotal = duration;
            _nextCombatSend = 0f;
        }
        // True means the cast went through. Every false return happens earlier.
        return true;
    }


    // ------------------------------------------------------------------ XP, kills, revives

    /// <summary>
    /// Total XP bonus multiplier (1.75 = +75%); <paramref name="specific"/> is the stat for whichever source it is
    /// (KillXp for kills, ExtractXp for extractions, ReviveXp for revives).
    /// The bonuses multiply together; the result is capped at 1 + Leveling/MaxXpBonus percent.
    /// </summary>
    public float XpBonusMult(Stat? specific)
    {
        // The source-specific stat adds to the general XpGain percentage before the other
        // multipliers.
        float direct = specific.HasValue ? _stats[specific.Value] : 0f;
        // Example: XpGain 20 and KillXp 30 give 1.5, times the run, depth, debt and research
        // multipliers.
        float raw = (1f + (_stats[Stat.XpGain] + direct) / 100f) * RunShape.XpMult * RunDepth.XpMult * DebtXpMult * ResearchXpMultC();
        // MaxXpBonus is clamped to 0..500, so the ceiling lies between x1 and x6.
        float ceiling = 1f + UnityEngine.Mathf.Clamp(Plugin.Cfg.MaxXpBonus.Value, 0f, 500f) / 100f;
        // The cap is logged only once per level index.
        if (raw > ceiling && _xpCapNoted != RunInfo.LevelIndex)
        {
            _xpCapNoted = RunInfo.LevelIndex;
            Plugin.Log.LogInfo($"[xp] XP bonuses x{raw:0.00} capped at x{ceiling:0.00} (Leveling/MaxXpBonus).");
        }
        // The result is floored at zero in case the multipliers go negative.
        return UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(raw, ceiling));
    }

    void GiveXp(int baseAmount, Stat? specific, string reason)
    {
        // XP needs a selected class with progress and a positive amount.
        if (Current == null || CurrentProgress == null || baseAmount <= 0) return;
        // These multipliers apply after the cap, so config and run effects can push total XP past
        // MaxXpBonus.
        float mult = XpBonusMult(specific) * Plugin.Cfg.XpMultiplier.Value * BehindXpMult * ParasiteXpMult * Ascension.XpMult;
        // At least 1 XP is always granted. A base of 10 at x0.04 rounds to 0 and becomes 1.
        int amount = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(baseAmount * mult));
        int levelsGained = Leveling.AddXp(CurrentProgress, amount);
        _store.MarkDirty();
        PerkBump("xp", amount);
        PopupXpGain(amount, reason);
        Account.OnClassXp(Current.id, amount, CurrentProgress.level);
        // Only a level-up saves immediately and triggers a stat rebuild. Otherwise the store is
        // just marked dirty.
        if (levelsGained > 0)
        {
            _statsDirty = true;
            int points = Leveling.AvailablePoints(CurrentProgress);
            int attrPoints = Leveling.AvailableAttributePoints(CurrentProgress, _store.Data);
            Notify(PopupKind.Level, $"Level up! {Current.name} Lv {CurrentProgress.level} – {points} skill / {attrPoints} attribute points ({MenuPrompt})", null, "level");
            CheckPerkMilestones();
            _store.SaveNow();
        }
    }

    public void OnEnemyKilled(EnemyHealth eh)
    {
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || eh == null) return;
        bool elite = Elites.TryGet(eh, out Elites.Info info);
        // Contract progress counts every reported kill, even when the local player is dead or far
        // away.
        RewardContracts(Contracts.Progress(_store.Data.contracts, "Exterminate", 1));
        if (elite) RewardContracts(Contracts.Progress(_store.Data.contracts, "EliteHunter", 1));
        if (elite) CEv("elite");
        if (elite && info.Tier >= 3) CEv("boss");
        // Boss kills pay directly; guarded so a failing reward does not stop the rest of the kill handling.
        if (elite && info.Tier >= 3 && Game.InLevel()) PatchGuard.Run("boss reward", () => BossReward(eh));
        // A dead local player keeps the contract and boss credit above but gets nothing below.
        if (!Game.IsAlive(local)) return;
        float dist = Vector3.Distance(local.transform.position, eh.transform.position);
        OnKillNear(dist);
        // Kills outside the share radius give no XP or on-kill effects.
        if (dist > Plugin.Cfg.KillShareRadius.Value) return;

        CEv("kill");
        // Example: KillXp 10 at enemy tier 2 gives 20. A tier-2 elite with EliteXpMultiplier 3
        // multiplies by 4 for 80, and a tier-3 elite multiplies by 4 and then 2.
        int xp = Plugin.Cfg.KillXp.Value * Game.EnemyTier(eh);
        if (elite) xp *= Plugin.Cfg.EliteXpMultiplier.Value + (info.Tier >= 2 ? 1 : 0);
        if (elite && info.Tier >= 3) xp *= 2;
        GiveXp(xp, Stat.KillXp, elite ? Elites.TierName(info.Tier) + " kill" : "kill");

        AddFrenzy();
        PerkBump("kills", 1);
        AttrOnKill();
        GearOnKill(local);
        CursesOnKill();
        if (elite) PerkOnEliteKill();
        float refund = _stats[Stat.KillCooldownRefund];
        // The refund moves a pending cooldown end earlier by that many seconds. It does nothing
        // when no cooldown is running.
        if (refund > 0f && _cooldownEnd > 0f) _cooldownEnd -= refund;

        // Heal on kill is capped by config and is zero under IronBodies.
        int heal = Difficulty.IronBodies ? 0 : UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(_stats[Stat.HealOnKill], Plugin.Cfg.MaxHealOnKill.Value));
        if (heal > 0 && local.playerHealth != null)
        {
            Game.HealSelf(local.playerHealth, heal, false);
            NoteHeal(heal, HealKind.Instant, "Kill");
        }

        // Tier-3 elites are excluded here and paid through BossReward above. Tier 2 drops gear
        // with rarity floor 2, lower tiers floor 1.
        if (elite && info.Tier < 3)
        {
            FindGear(info.Tier >= 2 ? 2 : 1, "elite drop");
            if (UnityEngine.Random.value * 100f < RunDepth.EliteGearChance)
                FindGear(1, "Elite Night");
            OnEliteDiedNear();
            RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value, "elite drop");
            if (UnityEngine.Random.value * 100f < _stats[Stat.EliteExtraDrop])
                FindGear(1, "bounty");
        }
    }

    public void OnPlayerRevived(PlayerAvatar revived)
    {
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || revived == null) return;
        // Every reported revive advances Rescue contracts, whoever performed it.
        RewardContracts(Contracts.Progress(_store.Data.contracts, "Rescue", 1));
        // Own revive is noted before the self-revive early return below.
        if (revived == local)
        {
            NoteHeal(0, HealKind.Revive);
            NotTodayOnRevived(local);
        }
        if (revived == local && Ascension.AtLeast(13)) _ascReviveAt = Time.time + 0.6f;
        if (revived == local && RunShape.Has("rapid_response"))
        {
            _invulnUntil = UnityEngine.Mathf.Max(_invulnUntil, Time.time + 5f);
            Toast("Rapid Response: 5 s of safety", new Color(1f, 0.56f, 0.82f), 3f);
        }
        // Down time is read before TeamPlay is told of the revive. A negative value counts as
        // unknown: no clutch and no best score.
        float downFor = TeamPlay.DownSeconds(revived);
        TeamPlay.OnRevived(revived);
        if (revived == local) AttrOnRevived(local, revived, false);
        // A self-revive or a dead local player ends here, so no revive XP is given.
        if (revived == local || !Game.IsAlive(local)) return;
        float dist = Vector3.Distance(local.transform.position, revived.transform.position);
        AttrOnRevived(local, revived, dist <= Plugin.Cfg.ReviveShareRadius.Value);
        if (dist <= Plugin.Cfg.ReviveShareRadius.Value)
        {
            // A revive within 10 seconds of going down is a clutch.
            bool clutch = downFor >= 0f && downFor <= 10f;
            CEv("revive", 1f, clutch ? 1 : 0, 0);
            if (clutch && CurrentId == "medic") CEv("cls.medic");
            TeamPlay.Add(TeamPlay.Ev.Revives);
            float clutchBonus = CurrentId == "medic" || CurrentId == "undertaker" ? TeamPlay.ClutchBonus(downFor) : 0f;
            // Example: ReviveXp 50 with a clutch bonus of 20 gives 60 before the XP multipliers.
            int xp = UnityEngine.Mathf.RoundToInt(Plugin.Cfg.ReviveXp.Value * (1f + clutchBonus / 100f));
            GiveXp(xp, Stat.ReviveXp, clutchBonus > 0f ? "clutch revive" : "revive");
            Account.Count("revives", 1);
            // Faster revives score higher: 4 s down records 86, with a floor of 0.5.
            if (downFor >= 0f) TeamPlay.Best(TeamPlay.Ev.Clutch, UnityEngine.Mathf.Max(0.5f, 90f - downFor));
        }
        // Revive heal happens for everyone in the radius (it is a gift, not a deed). Aura range gates it.
        float cap = Mathf.Max(0f, Plugin.Cfg.MaxReviveHeal.Value - Compat.MoreReviveExtra);
        // The heal cap is reduced by MoreReviveExtra, and the heal is zero under IronBodies.
        int amt = Difficulty.IronBodies ? 0 : UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(_stats[Stat.ReviveHeal] * HealMoreMult, cap));
        // The heal range is the aura radius but never less than 10 m.
        if (amt > 0 && dist <= UnityEngine.Mathf.Max(_stats[Stat.AuraRadius], 10f))
            StartCoroutine(HealAfter(revived, amt, 0.75f));
    }

    public void OnPlayerDied(PlayerAvatar who)
    {
        // Any death during a level fails NoCasualties for this player.
        if (Game.InLevel()) { Contracts.Fail(_store.Data.contracts, "NoCasualties"); CEv("death"); }
        TeamPlay.OnDied(who);
        if (who != null && who == Game.LocalPlayer())
        {
            // Each handler is guarded, so one failure does not skip the rest of the death
            // handling.
            PatchGuard.Run("dead man's pulse", () => PerkOnOwnDeath(who));
            ClearOnDeath();
            PatchGuard.Run("death log", () => LogDeathSequence(who));
        }
        else if (who != null)
        {
            PatchGuard.Run("shepherd's bell", () => GearOnTeammateDown(who));
            OnTeammateDied();
        }
        // Only the master client runs the host-side bond.
        if (who != null && Game.IsMaster()) PatchGuard.Run("insurer's bond", () => ClassHost.Instance?.HostBond(who));
    }

    void ClearOnDeath()
    {
        // Clears ability timers, pact drain, buffs and any pull or aim state, so nothing carries
        // over past death.
        ResetAbilityState(true);
        _pactEnd = 0f; _drainAcc = 0f;
        _buffs.Clear(); _selfDyn.Clear(); _specialistPending = false;
        _statsDirty = true;
        ClassFx.HideAll();
        PlayerAvatar me = Game.LocalPlayer();
        // An overclocked gun state is reset for everyone by sending zeros.
        if (me != null && ClassHost.Overclocked(me, out _, out _)) Net.SendGunState(Game.ActorNumber(me), 0f, 0f, 0f);
        if (_pull != null) EndPull("died");
        _hookAim = HookAim.None; _reachTarget = false; _voiceThrown = false;
    }

    IEnumerator After(float seconds, Action then)
    {
        yield return new WaitForSeconds(seconds);
        // Deferred effects are dropped after leaving the level or while loading.
        if (!Game.InLevel() || Game.IsLoading()) yield break;   // stale deferred effect from a map we already left
        // Exceptions are reported through Guard instead of ending the coroutine with an error.
        try { then(); }
        catch (Exception e) { Guard.Fail("delayed effect", e); }
    }

    IEnumerator HealAfter(PlayerAvatar p, int amount, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The target is checked again after the delay, because they may have died or left.
        if (p != null && p.playerHealth != null && Game.IsAlive(p))
        {
            Game.HealOther(p.playerHealth, amount, false);
            Net.SendHealNotice(p, amount, HealKind.Instant, "Revive");
        }
    }

    public void OnTeamXp(Net.TeamXp kind)
    {
        // A LevelComplete repeated within 2 seconds of the last one is ignored. Extractions are
        // never deduplicated.
        if (kind == Net.TeamXp.LevelComplete && kind == _lastTeamXp && Time.time < _teamXpDedupeUntil) return;
        if (kind == Net.TeamXp.LevelComplete) _teamXpDedupeUntil = Time.time + 2f;
        _lastTeamXp = kind;
        if (kind == Net.TeamXp.Extraction)
        {
            // Each extraction this level pays less. Falloff 0.8 on the third extraction gives
            // 0.64. The floor stops the decay, so a floor of 0.3 wins once 0.8^n drops below it.
            float holdFactor = UnityEngine.Mathf.Max(UnityEngine.Mathf.Clamp01(Plugin.Cfg.ExtractionXpFloor.Value),
                UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(Plugin.Cfg.ExtractionXpFalloff.Value), _extractionsThisLevel));
            // Head Start recharges the ability only on the level's first extraction.
            if (_extractionsThisLevel == 0 && RunShape.Has("head_start") && Current != null && _charges < MaxCharges)
            {
                _charges = MaxCharges; _cooldownEnd = 0f;
                Toast("Head Start: " + ActiveName() + " recharged", new Color(0.66f, 0.55f, 1f), 3f);
            }
            _extractionsThisLevel++;
            GiveXp(UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(Plugin.Cfg.ExtractionXp.Value * holdFactor)), Stat.ExtractXp, "extraction");
            RewardContracts(Contracts.Progress(_store.Data.contracts, "Haul", 1));
            CEv("extract");
            AddParts(new[] { 1, 0, 0, 0 }, "extraction");
            // The gear chance is a percentage: the config value plus GearFind.
            if (!RunDepth.NoExtractGear && UnityEngine.Random.value * 100f < Plugin.Cfg.GearChanceOnExtraction.Value + _stats[Stat.GearFind])
                FindGear(0, "extraction", _stats.Custom("perk.scrapper") > 0f);
            PerkOnExtraction();
            AttuneAdd(2);
            // The extraction heal adds the stat, the salvage line bonus and the research bonus,
            // then caps the sum by config.
            int heal = Difficulty.IronBodies ? 0 : UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(_stats[Stat.ExtractionHeal] + (RunShape.Has("salvage_line") ? 6f : 0f) + ResearchCrew.ExtractionHealBonus, Plugin.Cfg.MaxExtractionHeal.Value));
            PlayerAvatar me = Game.LocalPlayer();
            if (heal > 0 && me != null && me.playerHealth != null && Game.IsAlive(me))
            {
                Game.HealSelf(me.playerHealth, heal, false);
                NoteHeal(heal, HealKind.Instant, "Extraction");
            }
        }
        else
        {
            GiveXp(Plugin.Cfg.LevelCompleteXp.Value, Stat.LevelXp, "level complete");
            AttuneAdd(10);
            Account.Count("levels", 1);
            if (Difficulty.Tier >= Difficulty.Brutal) Account.Count("brutal", 1);
            // Completion time is measured from the stored level start time.
            RewardContracts(Contracts.LevelCompleted(_store.Data.contracts, Time.time - _levelStartTime));
            PatchGuard.Run("contracts level end", ContractsLevelEnd);
            PatchGuard.Run("research level end", ResearchLevelEndLine);
            FindGear(0, "level reward");
            // Route gear rewards use the value as a rarity floor clamped to 0..3. Parts rewards
            // are clamped to 0..20.
            RouteRewardDef routeReward = Routes.ClearReward(RunInfo.LevelIndex);
            if (routeReward != null && routeReward.kind == "gear")
                FindGear(UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(routeReward.value), 0, 3), "route: " + routeReward.name);
            else if (routeReward != null && routeReward.kind == "parts")
                AddParts(new[] { UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(routeReward.value), 0, 20), 0, 0, 0 }, "route: " + routeReward.name);
        }
    }

    void RewardContracts(List<ContractState> done)
    {
        // Team credit for contracts counts only inside a level, but parts and account counts are
        // always given.
        if (done.Count > 0 && Game.InLevel()) TeamPlay.Add(TeamPlay.Ev.Contracts, done.Count);
        // Each finished contract is worth 2 of the first part type.
        if (done.Count > 0) AddParts(new[] { 2 * done.Count, 0, 0, 0 }, "contract");
        if (done.Count > 0) Account.Count("contracts", done.Count);
        foreach (ContractState c in done)
        {
            Notify(PopupKind.Contract, "Contract complete: " + Contracts.Title(c));
            Research.OnContractDone(Contracts.Title(c));
            // A null stat means only the general XpGain bonus applies to contract XP.
            GiveXp(c.rewardXp, null, "contract");
            if (c.rewardGearFloor >= 0) FindGear(c.rewardGearFloor, "contract");
            if (c.rewardAttributePoints > 0)
            {
                _store.Data.bonusAttributePoints += c.rewardAttributePoints;
                Notify(PopupKind.Contract, $"+{c.rewardAttributePoints} attribute point (contract)");
            }
        }
        if (done.Count > 0) _store.MarkDirty();
    }

    // ------------------------------------------------------------------ gear

    GearItem FindGear(int rarityFloor, string source, bool scrapper = false)
    {
        // A fresh generator is created on every call and shared by all the rolls below.
        System.Random rng = new System.Random();
        // Payout above 1 adds 10 luck per whole unit, so payout 1.5 adds 5.
        float luck = _stats[Stat.GearLuck] + UnityEngine.Mathf.Max(0f, Difficulty.Payout() - 1f) * 10f + RunThreat.LuckBonus(RunThreat.Fixed) + RunShape.LuckBonus + Ascension.Luck;
        GearItem item = Gear.Roll(rng, luck, rarityFloor);
        // Scrapper rerolls with the floor one above the first roll, but only below rarity 3 and
        // the maximum.
        if (scrapper && item.rarity < UnityEngine.Mathf.Min(3, Gear.MaxRarity)) item = Gear.Roll(rng, luck, item.rarity + 1);
        if (RunShape.Has("lucky_break") && item.rarity < Gear.MaxRarity && rng.NextDouble() < 0.1)
            item = Gear.RollExact(rng, item.rarity + 1, item.slot, true);
        // Only rarity 2 and above can become a set piece.
        if (item.rarity >= 2 && rng.NextDouble() * 100.0 < Plugin.Cfg.SetPieceChance.Value) GearSets.MakeSetPiece(item, rng);
        item.freeValue = SalvageCalc.Gross(item);        // material return locked at discovery
        return GiveGear(item, source);
    }

    GearItem GiveGear(GearItem item, string source)
    {
        RunSave d = _store.Data;
        d.inventory.Add(item);
        NoteUniqueFoundE(item);
        if (item.rarity >= 2) PerkBump("rarefinds", 1);
        // Salvages items until the inventory fits the cap. Equipped, new, soulbound, cursed and
        // starter items are never chosen.
        while (d.inventory.Count > InventoryCap)
        {
            GearItem oldest = null;
            foreach (GearItem g in d.inventory)
            {
                if (d.IsEquipped(g) || g == item || GearX.Soulbound(g) || Cursed.Is(g) || Starters.Is(g)) continue;
                // The lowest score goes first, and a set piece adds 10 to its score. A plain
                // rarity-3 item (3) is salvaged before a rarity-1 set piece (11). On ties the
                // earlier item is kept as the choice.
                if (oldest != null && g.rarity + (g.set != "" ? 10 : 0) >= oldest.rarity + (oldest.set != "" ? 10 : 0)) continue;
                oldest = g;
            }
            // If nothing can be salvaged, the inventory simply stays over the cap.
            if (oldest == null) break;
            Salvage(oldest, true);
        }
        var rarity = Gear.Rarity(item.rarity);
        SetDef set = GearSets.Get(item.set);
        // Cursed finds get no loot popup.
        if (!Cursed.Is(item)) Notify(PopupKind.Loot, $"Found {rarity.name} {item.name}{(set != null ? $" [{set.name} set]" : "")} ({source})", ParseColor(rarity.color));
        _store.MarkDirty();
        // Every find is saved immediately.
        _store.SaveNow();
        return item;
    }

    public void Equip(GearItem g)
    {
        int idx = Plugin.Rpg.SlotIndex(g.slot);
        // Items whose slot has no index are ignored.
        if (idx < 0) return;
        // Starter gear can only be equipped by the class named in its starter field.
        if (Starters.Is(g) && g.starter != CurrentId)
        {
            ClassDef owner = Plugin.Db.Get(g.starter);
            Toast($"{g.name}: {owner?.name ?? g.starter} only", new Color(1f, 0.6f, 0.4f), 3f);
            return;
        }
        if (Cursed.Is(g))
        {
            // Only one cursed piece worn at a time: taking the next one strips the one already worn (FIFO).
            GearItem other = OtherCursedWorn(g);
            if (other != null) Unequip(other);
        }
        // Overwrites the slot's uid. The previously equipped item stays in the inventory.
        _store.Data.equipped[idx] = g.uid;
        _store.MarkDirty();
        _statsDirty = true;
    }

    public void Unequip(GearItem g)
    {
        for (int i = 0; i < _store.Data.equipped.Length; i++)
            if (_store.Data.equipped[i] == g.uid) _store.Data.equipped[i] = "";
        _store.MarkDirty();
        _statsDirty = true;
    }
}
