/*
 * Runs the local player's active ability and the events that feed it: charge counting and recharge
 * timing, activation checks, applying an ability's action list, granting experience, and reacting
 * to kills, revives and deaths. TryUseActive checks that the ability can be used and picks the
 * class to run (a Mimic's copied class, at reduced power). ExecuteActive validates and applies
 * that class's actions; a charge is spent only when it succeeds, and afterwards the recharge timer
 * starts. Shared fields (_charges, _cooldownEnd, _refundAfterUse, _rallyRefund,
 * _specialistPending) carry state between these methods, TickCharges and the host acknowledgement
 * in OnActionAcked. Kills and revives go through GiveXp, whose bonuses are capped by XpBonusMult,
 * while deaths clear temporary state but keep charges.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// One base charge plus the floored sum of the charge stat and the active's custom charge mod;
    /// a negative sum is clamped to zero, so this is never below 1. Example: a sum of 1.7 floors to
    /// 1, giving 2 charges.
    /// </summary>
    public int MaxCharges => 1 + Mathf.Max(0, Mathf.FloorToInt(_stats[Stat.AbilityCharges] + _stats.Custom(Current?.active.mods.charges)));

    /// <summary>
    /// Builds the recharge time for one charge: base cooldown, then synergy and difficulty
    /// multipliers, then the percentage reduction, with a floor of 1 second. Example: base 40 s,
    /// reduction 25 and no other multipliers gives 40 × 0.75 = 30 s.
    /// </summary>
    private float CooldownSeconds()
    {
        // With no class picked, a fixed 30 s is used.
        if (Current == null) return 30f;
        // The charge-rate perk only counts when the player has more than one charge, and is
        // clamped to 0..30 before it is added to the reduction.
        float rate = MaxCharges > 1 ? Mathf.Clamp(_stats.Custom("perk.charge_rate"), 0f, 30f) : 0f;   // Tempo Wheel
        // The total reduction is capped by the configured maximum; the final Mathf.Max still keeps
        // the result at 1 s or more.
        float cdr = Mathf.Min(_stats[Stat.CooldownReduction] + _stats.Custom(Current.active.mods.cooldown) + rate,
            Plugin.Cfg.MaxCooldownReduction.Value);
        float baseCd = Current.active.cooldown;
        // A Mimic uses the copied class's base cooldown, raised by the copy penalty percent; a
        // negative penalty is ignored. Example: copy cooldown 20 s with penalty 50 gives 30 s.
        if (Current.id == "mimic")
        {
            ClassDef def = MimicCopy();
            if (def != null) baseCd = def.active.cooldown * (1f + Mathf.Max(0f, ClassStat("mimic.copy_cdpenalty")) / 100f);
        }
        // These multipliers stack: with both the Drained curse and Short Fuse, the base is
        // multiplied by 1.20 × 1.25 = 1.5.
        baseCd *= SynergyCooldownMult(Current.id);
        if (TeamContracts.CurseNow == "Drained") baseCd *= 1.20f;   // TEAM CURSE
        if (Difficulty.ShortFuse) baseCd *= 1.25f;   // challenge
        return Mathf.Max(1f, baseCd * (1f - cdr / 100f));
    }

    // ── Charges: each ability has MaxCharges slots, refilled one at a time after CooldownSeconds() ──
    private void TickCharges()
    {
        // _cooldownEnd of 0 means no recharge is running. Each call either clears the timer,
        // starts it, or adds at most one charge when it expires.
        int max = MaxCharges;
        // If the maximum drops (for example after a stat is lost), surplus charges are removed.
        if (_charges > max) _charges = max;
        if (_charges >= max)
        {
            _cooldownEnd = 0f;
            return;
        }
        // When the timer is not running, this call only starts it; no charge is added on the same
        // call.
        if (_cooldownEnd <= 0f)
        {
            _cooldownEnd = Time.time + CooldownSeconds();           // first wait begins once the timer starts
            return;
        }
        // On expiry one charge is added, and the next wait starts from now only if still short.
        // Example: max 3 and 1 charge gives 2 with a new timer, then 3 with the timer cleared.
        if (Time.time >= _cooldownEnd)
        {
            _charges++;
            _freshUsed = false;
            _cooldownEnd = _charges < max ? Time.time + CooldownSeconds() : 0f;
        }
    }

    /// <summary>
    /// Zero when no buff is running, because _buffEnd is then 0 or in the past.
    /// </summary>
    public float BuffRemaining => Mathf.Max(0f, _buffEnd - Time.time);

    /// <summary>
    /// With keepCooldown the charge count and recharge timer are left untouched; otherwise charges
    /// refill to the maximum and the timer stops. Buff, heal-over-time and scan timers and
    /// temporary stats are always cleared.
    /// </summary>
    private void ResetAbilityState(bool keepCooldown = false)
    {
        ResetSignature();
        if (!keepCooldown) { _cooldownEnd = 0f; _charges = MaxCharges; }
        _buffEnd = 0f;
        _hotEnd = 0f;
        _scanEnd = 0f;
        ClearScan();
        _stats.SetTemp(null, 0f);
        _nextCombatSend = 0f;
    }

    private void TryUseActive()
    {
        // Refusals run in order: spectator ping, no class, dead or missing player, outside a
        // level, recharging, then the Hourglass curse. Each returns before any charge is touched.
        if (TrySpectatorPingC()) return;
        if (Current == null)
        {
            AbilityDiag("refused: no class");
            if (Game.ClassPickOpen()) Toast("Choose your class - " + (Pad.Connected ? "" : "press ") + MenuPrompt, Color.white, 3f);
            return;
        }
        PlayerAvatar? local = Game.LocalPlayer();
        if (local == null || !Game.IsAlive(local))
        {
            AbilityDiag("refused: " + (local == null ? "no local player" : "you're dead"));
            return;
        }
        if (!Game.InLevel())
        {
            AbilityDiag("refused: not in a level (truck / shop / lobby)");
            Toast("Abilities only work during levels", Color.gray, 3f);
            return;
        }
        // The diagnostic shows the remaining time to one decimal, the toast in whole seconds.
        if (CooldownRemaining > 0f) { AbilityDiag($"refused: cooldown {CooldownRemaining:0.0}s"); Toast($"{ActiveName()}: {CooldownRemaining:0}s", Color.gray, 3f); return; }
        if (Curse("hourglass") > 0f && Game.IsHoldingSomething())
        {
            AbilityDiag("refused: Hourglass Heart (holding something)");
            Toast("Hourglass Heart: empty your hands first", Cursed.Text, 3f);
            MenuSound(UiSound.Error);
            return;
        }

        AbilityDiag($"checks passed: {Current.id}, charges {_charges}/{MaxCharges}");
        ClassDef source = Current;
        float scale = 1f;
        bool copied = false;
        // A Mimic runs the copied class's active. Power is copy_power, plus the understudy synergy
        // when inspiration was drawn from allies, clamped to 10..100 percent. Example: 60 + 15
        // gives a scale of 0.75.
        if (Current.id == "mimic")
        {
            ClassDef? target = MimicCopy();
            if (target == null)
            {
                Toast("Nothing copied yet - stay near a teammate", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            source = target;
            bool drew = _inspireFromAllies.Item1 > 0f || _inspireFromAllies.Item2 > 0f;
            // The Perfect Mirror capstone forces full scale once per level index, which is
            // recorded in _mirrorLevel.
            bool mirror = ClassStat("mimic.cap_mirror") > 0f && _mirrorLevel != RunInfo.LevelIndex;   // Capstone: x1, once per level
            scale = Mathf.Clamp(ClassStat("mimic.copy_power") + (drew && Synergies.Has(local, "understudy") ? Synergies.V("understudy") : 0f), 10f, 100f) / 100f;
            if (mirror) { scale = 1f; _mirrorLevel = RunInfo.LevelIndex; Toast("Perfect Mirror: full-strength copy", ParseColor(Current.color), 3f); }
            copied = true;
        }

        // Actions may set _refundAfterUse while they run, so it is cleared first.
        _refundAfterUse = false;                                  // no charge without a real effect
        // _inActive is true only while actions execute; finally resets it even if an action
        // throws.
        _inActive = true;                                         // host actions defer
        bool applied;
        try { applied = ExecuteActive(local, source.active, scale, copied); }
        finally { _inActive = false; }
        // On failure no charge is spent, and a rally refund set during the attempt is dropped so
        // it cannot shorten a later cooldown.
        if (!applied)
        {
            AbilityDiag("refused by the ability itself (see the message)");
            _refundAfterUse = false;
            _rallyRefund = 0f;   // no activation -> the refund must not stick
            return;
        }
        _charges--;                                               // a charge is only spent on success
        // Herald capstone: when inspiration is full (99.9 or more), the spent charge is returned
        // once per level index.
        if (Current.id == "herald" && ClassStat("herald.cap_crescendo") > 0f && _inspire >= 99.9f && _crescendoLevel != RunInfo.LevelIndex)
        { _crescendoLevel = RunInfo.LevelIndex; _charges++; Toast("Crescendo: Rally Cry was free", ParseColor(Current.color), 3f); }
        AbilityDiag($"ran {source.active.name}{(copied ? $" (copy at {scale:P0})" : "")}: charge spent, {_charges}/{MaxCharges} left"
            + (_refundAfterUse ? " - nothing to use it on, refunding" : UsesHost(source.active) && Game.IsMultiplayer() && !Game.IsMaster() ? " - waiting for the host" : ""));
        _freshUsed = false;
        // A new recharge starts only if none is running into the future; an ongoing recharge for
        // an earlier charge keeps its end time.
        if (_cooldownEnd <= Time.time) _cooldownEnd = Time.time + CooldownSeconds();   // start recharge if it just ran dry
        // When an action found nothing to act on, RefundCharge is called and perk hooks, the toast
        // and contract progress are skipped.
        if (_refundAfterUse)                                                           // no charge without a real effect
        { _refundAfterUse = false; _rallyRefund = 0f; RefundCharge(); return; }

        if (_rallyRefund > 0f)
        {
            // The rally refund shortens the running timer by a percentage of one full cooldown,
            // capped at 90. Example: 30 s cooldown with a 20 refund ends 6 s sooner.
            _cooldownEnd -= CooldownSeconds() * Mathf.Clamp(_rallyRefund, 0f, 90f) / 100f;
            _rallyRefund = 0f;
        }
        PatchGuard.Run("perk ability", PerkOnAbilityUsed);
        PatchGuard.Run("attribute ability", AttrOnAbilityUsed);
        PatchGuard.Run("gear ability", GearOnAbilityUsed);

        // The remaining count is shown only when the player can hold more than one charge.
        Toast(source.active.name + (copied ? " (copy)" : "") + "!" + (MaxCharges > 1 ? $" ({_charges} left)" : ""), ParseColor(source.color), 3f);

        // A client whose ability has host-side actions defers the Specialist contract and ability
        // event until OnActionAcked; everyone else counts them at once.
        if (Game.IsMultiplayer() && !Game.IsMaster() && UsesHost(source.active)) _specialistPending = true;   // settled once the host acknowledges
        else { RewardContracts(Contracts.Progress(_store.Data.contracts, "Specialist", 1)); CEv("ability", 1); }
        if (copied)
        {
            MimicAfterUse();
            // ORing with 1 makes the hashed value odd, so it is never zero.
            if (CurrentId == "mimic") CEv("cls.mimic", 1f, RunInfo.StableHash(source.id) | 1);
        }
    }

    /// <summary>
    /// True when any listed action type is in HostActions; rider actions added inside ExecuteActive
    /// are not checked here.
    /// </summary>
    private static bool UsesHost(ActiveDef a)
    {
        foreach (ActionDef act in a.actions)
            if (HostActions.Contains(act.type)) return true;
        return false;
    }

    /// <summary>Host confirmed its half of a multiplayer activation → settle the deferred Specialist marks.</summary>
    public void OnActionAcked()
    {
        AbilityDiag("host acknowledged the ability action");
        // The pending flag makes several acknowledgements count only once.
        if (!_specialistPending) return;
        _specialistPending = false;
        RewardContracts(Contracts.Progress(_store.Data.contracts, "Specialist", 1));
        CEv("ability", 1);
    }

    private string ActiveName()
    {
        if (Current == null) return "";
        // A Mimic shows the copied active with "(copy)", or its own active name when nothing is
        // copied.
        if (Current.id == "mimic") { ClassDef? now = MimicCopy(); return now == null ? Current.active.name : now.active.name + " (copy)"; }
        return Current.active.name;
    }

    /// <summary>Run an active's action list (or a copy of one, scaled down).</summary>
    private bool ExecuteActive(PlayerAvatar local, ActiveDef a, float scale, bool copied)
    {
        // Mods always come from the player's own class, even when running a copy. Example: power
        // 50 at scale 0.6 gives mult 1.5 × 0.6 = 0.9. Heals use only the configured fraction
        // (clamped 0..1) of power: fraction 0.5 with power 50 gives healMult 1.25 × scale.
        ActiveMods m = Current.active.mods;
        float power = _stats[Stat.ActivePower] + _stats.Custom(m.power);
        float mult = (1f + power / 100f) * scale;
        float healMult = (1f + power / 100f * Mathf.Clamp01(Plugin.Cfg.HealPowerScaling.Value)) * scale;
        float durMult = 1f + (_stats[Stat.ActiveDuration] + _stats.Custom(m.duration)) / 100f;
        float duration = a.duration * durMult;
        // The synergy duration bonus applies only to the player's own active.
        if (!copied) duration += SynergyDuration(local, Current.id);   // Class Synergies
        float radius = a.radius * (1f + (_stats[Stat.ActiveArea] + _stats.Custom(m.area)) / 100f);
        PlayerHealth? hp = local.playerHealth;
        Vector3 origin = local.transform.position;

        // any rider on the active boosts stack on top (stat from rider.stat)
        List<ActionDef> actions = new(a.actions);
        // The list is copied from the definition, so rider actions appended below do not change
        // the shared definition.
        bool hadClassBuff = false;
        // Riders apply only to the player's own active. A rider whose custom stat is positive adds
        // an action using that stat as its value and/or marks a class buff to apply later.
        if (!copied)
            foreach (RiderDef rd in a.riders)
            {
                float extra = _stats.Custom(rd.stat);
                if (extra <= 0f) continue;
                if (rd.action != "") actions.Add(new ActionDef { type = rd.action, value = extra });
                if (rd.BuffIndex >= 0) hadClassBuff = true;
            }

        // validate everything first so a failed lock / drained battery / not-holding-a-supplier never eats the charge
        foreach (ActionDef act in actions)
            if (act.type == "Resupply" && !ResupplyAllowedLocally()) return false;
        // Checks run before any effect so that a refusal spends nothing. The bet is rolled here
        // with the scaled value, so the DoubleOrNothing case below does nothing.
        foreach (ActionDef act in actions)
            if (act.type == "DoubleOrNothing" && !TryBet(act.value * mult)) return false;
        foreach (ActionDef act in actions)
            if (act.type == "ScanValuables" && !ScanHasTargets(radius, copied)) return false;   // no clock if nothing to show

        // Damage adds up across actions and stun keeps the largest value; both are sent once,
        // after the loop.
        int damage = 0;
        float stun = 0f;
        foreach (ActionDef act in actions)
            switch (act.type)
            {
                // Percentage of maximum health. Example: max 100, value 20, healMult 1.25 heals
                // 25. Iron Bodies turns off every heal in this switch.
                case "HealSelfPct":
                    if (hp != null && !Difficulty.IronBodies)
                    {
                        int amt = Mathf.RoundToInt(Game.MaxHealth(hp) * act.value / 100f * healMult);
                        Game.HealSelf(hp, amt);
                        NoteHeal(amt, HealKind.Instant, a.name);
                    }
                    break;
                // Heals a flat amount to living, injured allies within the radius, never the
                // caster; squared distances avoid a square root.
                case "HealAllies":
                    if (Difficulty.IronBodies) break;
                    float r2 = radius * radius;
                    foreach (PlayerAvatar ally in Game.Players())
                        if (ally != null && ally != local && Game.IsAlive(ally) && ally.playerHealth != null
                            && Game.Health(ally.playerHealth) < Game.MaxHealth(ally.playerHealth)
                            && (ally.transform.position - origin).sqrMagnitude <= r2)
                        {
                            int amt = Mathf.RoundToInt(act.value * healMult * SynergyHealMult(local, ally));   // Synergies: Radio Call / Field Budget
                            Game.HealOther(ally.playerHealth, amt);
                            Net.SendHealNotice(ally, amt, HealKind.Instant, a.name);
                        }
                    break;
                case "RefillStamina":
                    if (PlayerController.instance != null)
                    {
                        // Stamina is read and written by field name and refilled by a percentage
                        // of its maximum, scaled by copy scale but not by power, and capped at the
                        // maximum.
                        float max = Game.Get<float>(PlayerController.instance, "EnergyStart");
                        float cur = Game.Get<float>(PlayerController.instance, "EnergyCurrent");
                        Game.Set<float>(PlayerController.instance, "EnergyCurrent", Mathf.Min(max, cur + max * act.value * scale / 100f));
                    }
                    break;
                case "DamageEnemies":
                    damage += Mathf.RoundToInt(act.value * mult);
                    break;
                case "StunEnemies":
                    // Stun scales with the duration stat; copies scale it further, and only a
                    // Herald's own active adds rally_stun.
                    stun = Mathf.Max(stun, act.value * durMult * (copied ? scale : 1f) + (copied || CurrentId != "herald" ? 0f : ClassStat("herald.rally_stun")));
                    break;
                case "HealOverTime":
                    if (hp != null && duration > 0f && !Difficulty.IronBodies)
                    {
                        // The total percentage is spread over the duration. Example: max 100,
                        // value 30, healMult 1, 10 s gives 3 per second. Any running
                        // heal-over-time is replaced.
                        _hotPerSecond = Game.MaxHealth(hp) * act.value / 100f * healMult / duration;
                        _hotEnd = Time.time + duration;
                        _hotAcc = 0f;
                    }
                    break;
                case "FillMomentum":
                    // Copies cannot use the source class's own resources, so Momentum, Frenzy and
                    // Scar become scaled generic self buffs.
                    if (copied) AddSelfBuff(new AllyBuff { Speed = 12f * scale, Duration = 6f, Source = a.name });
                    else FillMomentum();
                    break;
                case "GainFrenzy":
                    if (copied) AddSelfDyn(Stat.WeaponDamage, act.value * 8f * scale, 8f);
                    else for (int i = 0; i < Mathf.RoundToInt(act.value); i++) AddFrenzy();
                    break;
                case "GainScar":
                    if (copied) AddSelfBuff(new AllyBuff { Guard = act.value * scale, Duration = 10f, Source = a.name });
                    else AddScar(act.value);
                    break;
                case "ScanValuables":
                    // At least one target is scanned, and the scan clock lasts at least 1 s, while
                    // StartScan receives the unadjusted duration.
                    _scanCount = Mathf.Max(1, Mathf.RoundToInt(act.value * mult));
                    _scanRadius = radius;
                    _scanEnd = Time.time + Mathf.Max(duration, 1f);
                    StartScan(_scanCount, radius, duration, copied);
                    break;
                case "RallyCry":
                    RallyCry(origin, act.value * mult, duration, radius, copied, durMult);
                    break;
                // ───────── the Third Wave (host-executed) ─────────
                case "Reboot":      // Undertaker: yank the down (or downed) to us, catch them before they hit the ground, hurt what they land on
                    // Host actions are sent as a positional float array, with yes/no options
                    // encoded as 1 or 0.
                    Net.SendClassAction(ClassHost.Act.Reboot, origin,
                        new[] { radius, Mathf.Clamp(act.value * mult, 1f, 100f), ClassStat("undertaker.mass") > 0f ? 1f : 0f });
                    break;
                case "CartOverdrive":   // Cartwright: the prop becomes a cart — ride it, fast, then take cover
                    AbilityDiag($"Cart Overdrive: asking the host (radius {radius:0.#}m, {duration:0}s, power x{mult:0.##})"
                        + (Game.IsMaster() ? " - we are the host" : ""));
                    Net.SendClassAction(ClassHost.Act.CartDrive, origin,
                        new[] { radius, duration, mult, ClassStat("cartwright.convoy") > 0f ? 1f : 0f });
                    break;
                case "ZeroGField":  // Physicist: gravity off; optional pull that wants YOUR hands
                    Net.SendClassAction(ClassHost.Act.ZeroG, origin,
                        new[] { radius * (copied ? scale : 1f), duration, ClassStat("physicist.zerog_vuln"), ClassStat("physicist.pull") > 0f ? 1f : 0f });
                    break;
                case "DecoyBeacon": // Trickster: mimic the truck — monsters answer the wrong call
                    Net.SendClassAction(ClassHost.Act.Beacon, origin,
                        new[] { radius * (copied ? scale : 1f), duration, ClassStat("trickster.beacon_bang") });
                    break;
                case "BreachCharge": // Demolitionist: short-fuse charge that blows holes in the map
                    Net.SendClassAction(ClassHost.Act.Breach, origin,
                        new[] { radius * (copied ? scale : 1f), act.value * mult, duration * (copied ? scale : 1f), ClassStat("demolitionist.fast_fuse") > 0f ? 1f : 2f });
                    break;
                case "Resupply":    // Quartermaster: top up a held supplier
                    Net.SendClassAction(ClassHost.Act.Resupply, origin,
                        new[] { radius, ClassStat("quartermaster.supply_stamina") });
                    break;
                // ───────── personal ─────────
                case "BloodPact":
                    _pactEnd = Time.time + duration;
                    // Drain never goes below 0.5; copies scale the base value, while the own class
                    // adds its pact_drain skill.
                    _pactDrain = copied ? Mathf.Max(0.5f, act.value * scale) : Mathf.Max(0.5f, act.value + ClassStat("bloodbound.pact_drain"));
                    break;
                case "DoubleOrNothing":   // pre-rolled above against the current HP (TryBet)
                    break;
                case "UseCopy":
                    break;
                default:
                    if (ThirdWaveActions.Contains(act.type))
                    {
                        // A failing third-wave action makes the whole activation return false, so
                        // the caller spends no charge.
                        if (!ThirdWaveAction(local, a, act, mult, duration, radius, scale, copied)) return false;
                        break;
                    }
                    // Unknown types are warned about once and skipped without failing the
                    // activation.
                    Game.WarnOnce($"Unknown ability action '{act.type}' in {Current?.id}.");
                    break;
            }

        if (damage > 0 || stun > 0f)
        {
            // Mark damage is capped by config; when marking, it lasts at least 1 s.
            float mark = Mathf.Min(_stats[Stat.MarkDamage], Plugin.Cfg.MaxMarkDamage.Value);
            float markDur = mark > 0f ? Mathf.Max(1f, _stats[Stat.MarkDuration]) : 0f;
            Net.SendEnemyEffect(origin, radius, damage, stun, mark, markDur);   // host applies to enemies
            // Warden capstone: count every enemy the shout caught.
            if (!copied && Current.id == "warden" && HasActive("cls.warden"))
            {
                int warden = 0;
                foreach (EnemyHealth eh in Game.LivingEnemies())
                    if (eh != null && (eh.transform.position - origin).sqrMagnitude <= radius * radius) warden++;
                if (warden > 0) CEv("cls.warden", warden);
            }
            // next-tier aftershock — arrives after the stun so it lands on what's left standing
            float aftershock = copied ? 0f : ClassStat("brute.cap_aftershock");
            if (aftershock > 0f && Current.id == "brute")
                StartCoroutine(After(1f, () => Net.SendEnemyEffect(origin, radius, Mathf.RoundToInt(damage * aftershock / 100f), stun * aftershock / 100f, 0f, 0f)));
            if (mark > 0f)
            {
                // This count only decides whether the Marked toast appears.
                int marked = 0;
                foreach (EnemyHealth eh in Game.LivingEnemies())
                    if ((eh.transform.position - origin).sqrMagnitude <= radius * radius) marked++;
                if (marked > 0) Toast($"Enemies hit are Marked: +{mark:0}% damage for {markDur:0}s", new Color(0.40f, 0.65f, 1.00f), 3f);
            }
        }
        // Engineer capstone: the Overclock POPS afterwards — a short stun burst AT you when it ends.
        if (!copied && Current.id == "engineer" && ClassStat("engineer.cap_meltdown") > 0f)
        {
            PlayerAvatar me = local;
            float stunS = ClassStat("engineer.cap_meltdown");
            // The burst uses the player's position when the delay ends, with a fixed 4 m radius,
            // after at least 0.5 s.
            StartCoroutine(After(Mathf.Max(0.5f, duration), () => { if (me != null) Net.SendEnemyEffect(me.transform.position, 4f, 0, stunS, 0f, 0f); }));
        }
        // Phantom capstone: full noise suppression while the smoke is up.
        if (!copied && Current.id == "phantom" && ClassStat("phantom.cap_vanish") > 0f)
        {
            // Resetting _nextCombatSend makes the next combat update go out without waiting.
            AddSelfDyn(Stat.NoiseReduction, 100f, Mathf.Max(0.5f, duration));
            _nextCombatSend = 0f;
        }

        // Self-buffs and class riders ride together (both feed stats.SetTemp) for the duration.
        if ((a.buffs.Length > 0 || hadClassBuff) && duration > 0f)
        {
            // Temporary buffs are replaced by this active's buffs, scaled by mult. A damage-taken
            // effect of -100 or lower also grants invulnerability for the duration.
            _stats.SetTemp(a.buffs, mult);
            if (!copied) foreach (EffectDef e in a.buffs) if (e.StatIndex == (int)Stat.DamageTaken && e.value <= -100f)
                    _invulnUntil = Mathf.Max(_invulnUntil, Time.time + duration);   // invincibility: no damage could take this
            if (!copied)
                foreach (RiderDef rd in a.riders)
                    if (rd.BuffIndex >= 0) _stats.AddTemp(rd.BuffIndex, _stats.Custom(rd.stat));
            _buffEnd = Time.time + duration;
            _buffTotal = duration;
            _nextCombatSend = 0f;
        }
        return true;
    }

    public float XpBonusMult(Stat? specific)
    {
        float specificBonus = specific.HasValue ? _stats[specific.Value] : 0f;
        // Example: XpGain 30 and a specific bonus of 20, with all other multipliers 1, gives 1.5.
        // A MaxXpBonus of 100 caps this at 2. The cap is logged once per level index.
        float mult = (1f + (_stats[Stat.XpGain] + specificBonus) / 100f) * RunShape.XpMult * RunDepth.XpMult * DebtXpMult * ResearchXpMultC();
        float cap = 1f + Mathf.Clamp(Plugin.Cfg.MaxXpBonus.Value, 0f, 500f) / 100f;
        if (mult > cap && _xpCapNoted != RunInfo.LevelIndex)
        {
            _xpCapNoted = RunInfo.LevelIndex;
            Plugin.Log.LogInfo($"[xp] XP bonuses x{mult:0.00} capped at x{cap:0.00} (Leveling/MaxXpBonus).");
        }
        return Mathf.Max(0f, Mathf.Min(mult, cap));
    }

    private void GiveXp(int baseAmount, Stat? specific, string reason)
    {
        // The run-wide multipliers apply on top of the capped bonus, and any positive base grants
        // at least 1 XP. Example: base 10 × 0.04 rounds to 0, so 1 XP is given.
        if (Current == null || CurrentProgress == null || baseAmount <= 0) return;
        // XP bonuses are capped in XpBonusMult; the run-wide multipliers apply on top.
        float xpMult = XpBonusMult(specific) * Plugin.Cfg.XpMultiplier.Value * BehindXpMult * ParasiteXpMult * Ascension.XpMult;
        int amount = Mathf.Max(1, Mathf.RoundToInt(baseAmount * xpMult));
        int gained = Leveling.AddXp(CurrentProgress, amount);
        _store.MarkDirty();
        PerkBump("xp", amount);   // durable cross-run counter
        PopupXpGain(amount, reason);
        Account.OnClassXp(Current.id, amount, CurrentProgress.level);
        // gained counts levels gained. Only a level-up saves at once; other gains just mark the
        // store dirty.
        if (gained > 0)
        {
            LoopTrace.Note($"level up: {Current.id} Lv {CurrentProgress.level} (+{gained}), {Leveling.AvailablePoints(CurrentProgress)} skill point(s) to spend");
            _statsDirty = true;
            int skill = Leveling.AvailablePoints(CurrentProgress);
            int attrs = Leveling.AvailableAttributePoints(CurrentProgress, _store.Data);
            Notify(PopupKind.Level, $"Level up! {Current.name} Lv {CurrentProgress.level} – {skill} skill / {attrs} attribute points ({MenuPrompt})", key: "level");
            CheckPerkMilestones();
            _store.SaveNow();
        }
    }

    public void OnEnemyKilled(EnemyHealth eh)
    {
        PlayerAvatar? local = Game.LocalPlayer();
        if (local == null || eh == null) return;

        // Contracts count every kill (regardless of share radius): a night's hit list + elite hunt
        bool elite = Elites.TryGet(eh, out Elites.Info info);
        RewardContracts(Contracts.Progress(_store.Data.contracts, "Exterminate", 1));
        if (elite) RewardContracts(Contracts.Progress(_store.Data.contracts, "EliteHunter", 1));
        if (elite) CEv("elite", 1);
        if (elite && info.Tier >= 3) CEv("boss", 1f);
        if (elite && info.Tier >= 3 && Game.InLevel()) PatchGuard.Run("boss reward", () => BossReward(eh));

        if (!Game.IsAlive(local)) return;
        float dist = Vector3.Distance(local.transform.position, eh.transform.position);
        OnKillNear(dist);          // Ascension: heal on kill / cooldown on kill
        if (dist > Plugin.Cfg.KillShareRadius.Value) return;

        CEv("kill", 1);
        // Example: KillXp 10 for a tier-2 enemy gives 20. As a tier-2 elite with multiplier 2 it
        // becomes 20 × 3 = 60. Tier 3 is also multiplied by 3 and then doubled.
        int xp = Plugin.Cfg.KillXp.Value * Game.EnemyTier(eh);
        if (elite) xp *= Plugin.Cfg.EliteXpMultiplier.Value + (info.Tier >= 2 ? 1 : 0);
        if (elite && info.Tier >= 3) xp *= 2;
        GiveXp(xp, Stat.KillXp, elite ? Elites.TierName(info.Tier) + " kill" : "kill");
        AddFrenzy();
        PerkBump("kills", 1);        // durable cross-run counter
        AttrOnKill();
        GearOnKill(local);
        CursesOnKill();
        if (elite) PerkOnEliteKill();

        float refund = _stats[Stat.KillCooldownRefund];
        // The refund only shortens a recharge that is already running.
        if (refund > 0f && _cooldownEnd > 0f) _cooldownEnd -= refund;

        int heal = Difficulty.IronBodies ? 0 : Mathf.RoundToInt(Mathf.Min(_stats[Stat.HealOnKill], Plugin.Cfg.MaxHealOnKill.Value));
        if (heal > 0 && local.playerHealth != null) { Game.HealSelf(local.playerHealth, heal); NoteHeal(heal, HealKind.Instant, "Kill"); }

        // Tier-1 and tier-2 elites drop gear here; the bounty chance is rolled after the other
        // drops.
        if (elite && info.Tier < 3)   // Tier 3 drops come from the boss reward instead
        {
            FindGear(info.Tier >= 2 ? 2 : 1, "elite drop");
            if (Random.value * 100f < RunDepth.EliteGearChance) FindGear(1, "Elite Night");   // Elite Nights are rewarded
            OnEliteDiedNear();
            RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value, "elite drop");
            if (Random.value * 100f < _stats[Stat.EliteExtraDrop]) FindGear(1, "bounty");     // rolled last — never steal another roll
        }
    }

    public void OnPlayerRevived(PlayerAvatar revived)
    {
        PlayerAvatar? local = Game.LocalPlayer();
        if (local == null || revived == null) return;
        RewardContracts(Contracts.Progress(_store.Data.contracts, "Rescue", 1));
        if (revived == local)
        {
            NoteHeal(0, HealKind.Revive);
            NotTodayOnRevived(local);   // Not Today: we came back
        }
        if (revived == local && Ascension.AtLeast(13)) _ascReviveAt = Time.time + 0.6f;   // Ascension: damage bonus after WE are revived
        if (revived == local && RunShape.Has("rapid_response")) { _invulnUntil = Mathf.Max(_invulnUntil, Time.time + 5f); Toast("Rapid Response: 5 s of safety", new Color(1f, 0.56f, 0.82f), 3f); }
        // The down time is read before TeamPlay.OnRevived runs, so the value used below is the one
        // from before that call.
        float downFor = TeamPlay.DownSeconds(revived);
        TeamPlay.OnRevived(revived);
        if (revived == local) AttrOnRevived(local, revived, false);
        // Past this point the local player is alive and the revived player is someone else.
        if (revived == local || !Game.IsAlive(local)) return;   // the rest is for a teammate's revive while we're alive

        float dist = Vector3.Distance(local.transform.position, revived.transform.position);
        AttrOnRevived(local, revived, dist <= Plugin.Cfg.ReviveShareRadius.Value);
        if (dist <= Plugin.Cfg.ReviveShareRadius.Value)
        {
            // A negative down time is never counted as clutch and skips the best-time record.
            // Example: a 30 s down records 90 - 30 = 60, with a minimum of 0.5.
            bool clutch = downFor >= 0f && downFor <= 10f;
            CEv("revive", 1, clutch ? 1 : 0);
            if (clutch && CurrentId == "medic") CEv("cls.medic", 1);
            TeamPlay.Add(TeamPlay.Ev.Revives, 1);
            float bonusXpPct = CurrentId is "medic" or "undertaker" ? TeamPlay.ClutchBonus(downFor) : 0f;
            int xp = Mathf.RoundToInt(Plugin.Cfg.ReviveXp.Value * (1f + bonusXpPct / 100f));
            GiveXp(xp, Stat.ReviveXp, bonusXpPct > 0f ? "clutch revive" : "revive");
            Account.Count("revives", 1);
            if (downFor >= 0f) TeamPlay.Best(TeamPlay.Ev.Clutch, Mathf.Max(0.5f, 90f - downFor));
        }

        // The revive heal is capped at the config maximum minus the extra from the compatibility
        // layer, never below zero. It is applied 0.75 s later, only within the larger of the aura
        // radius and 10 m.
        float reviveCap = Mathf.Max(0f, Plugin.Cfg.MaxReviveHeal.Value - Compat.MoreReviveExtra);
        int healAmt = Difficulty.IronBodies ? 0 : Mathf.RoundToInt(Mathf.Min(_stats[Stat.ReviveHeal] * HealMoreMult, reviveCap));
        if (healAmt > 0 && dist <= Mathf.Max(_stats[Stat.AuraRadius], 10f))
            StartCoroutine(HealAfter(revived, healAmt, 0.75f));
    }

    public void OnPlayerDied(PlayerAvatar who)
    {
        // Any death in a level fails the NoCasualties contract, whoever died.
        if (Game.InLevel()) { Contracts.Fail(_store.Data.contracts, "NoCasualties"); CEv("death", 1); }
        TeamPlay.OnDied(who);
        if (who != null && who == Game.LocalPlayer())   // ours only
        {
            PatchGuard.Run("dead man's pulse", () => PerkOnOwnDeath(who));
            ClearOnDeath();
            PatchGuard.Run("death log", () => LogDeathSequence(who));
        }
        else if (who != null)
        {
            PatchGuard.Run("shepherd's bell", () => GearOnTeammateDown(who));
            OnTeammateDied();   // Warden Lockdown counting
        }
        // Only the master client runs the bond logic, for any player's death.
        if (who != null && Game.IsMaster()) PatchGuard.Run("insurer's bond", () => ClassHost.Instance?.HostBond(who));   // host only
    }

    /// <summary>Clear the local player's ability, buff and class state on death; cooldown and charges are kept.</summary>
    private void ClearOnDeath()
    {
        // Also stops pulls, hook aiming and thrown-voice state, and zeroes the gun state if the
        // player was overclocked, so nothing outlives the death.
        ResetAbilityState(keepCooldown: true);   // cooldown/charges survive
        _pactEnd = 0f;
        _drainAcc = 0f;
        _buffs.Clear();
        _selfDyn.Clear();
        _specialistPending = false;
        _statsDirty = true;
        ClassFx.HideAll();
        PlayerAvatar? local = Game.LocalPlayer();
        if (local != null && ClassHost.Overclocked(local, out _, out _))
            Net.SendGunState(Game.ActorNumber(local), 0f, 0f, 0f);   // end the overclocked gun state
        if (_pull != null) EndPull("died");
        _hookAim = HookAim.None;
        _reachTarget = false;
        _voiceThrown = false;
    }

    /// <summary>
    /// Waits, then drops the action if the level ended or is loading. Exceptions are passed to
    /// Guard.Fail instead of escaping the coroutine.
    /// </summary>
    private IEnumerator After(float seconds, System.Action then)
    {
        yield return new WaitForSeconds(seconds);
        if (!Game.InLevel() || Game.IsLoading()) yield break;   // run ended mid-wait: don't fire stale effects
        try { then(); }
        catch (System.Exception ex) { Guard.Fail("delayed effect", ex); }
    }
}
