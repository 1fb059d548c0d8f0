/*
 * Runs the per-class ability rules for the local player's runtime: Herald rallies, Mimic copying
 * and slot swaps, Undertaker head bonuses, the Gambler's per-level blessing and curse roll,
 * Bloodbound health spending and feeding, Quartermaster hand-offs and the Cartwright follow
 * toggle. Tick methods add per-frame bonuses through _stats.AddDyn, and outgoing abilities go to
 * the host through Net.SendClassAction as a float payload plus an optional view id. Mimic state
 * lives in parallel two-entry arrays (_copies, _copyFrom, _slotState) indexed by _copySlot, and
 * OnLevelStartClasses resets them along with the other per-level fields. Host messages come back
 * through OnClassNotice and ShowFx. Keyboard presses are only stored by OnClassKey and run later
 * by RunQueuedClassKey, while gamepad chords act at once in OnClassPad.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    // === Herald ================================================================
    private void RallyCry(Vector3 pos, float speedPct, float duration, float radius, bool copied, float durMult)
    {
        // Only a herald casting the rally as its own class uses the built-up _inspire meter; a
        // copied cast, or a cast by any other class, counts as charisma 50.
        float charisma = copied || CurrentId != "herald" ? 50f : _inspire;
        // totalK runs from 0.5 at charisma 0 to 1.0 at charisma 100; for example charisma 50 gives
        // 0.75, so speedPct 20 yields raw 15, sprint 18.75 and stun 12.45.
        float totalK = 0.5f + 0.5f * charisma / 100f;
        float raw = speedPct * totalK;
        float sprint = raw * 1.25f;
        float stun = raw * 0.83f;
        float taunt = 0f;
        // A copied rally carries no grace value; the original herald's comes from
        // herald.rally_taunt.
        float grace = copied ? 0f : ClassStat("herald.rally_taunt");
        // The receiver reads the payload by position, so the order radius, raw, sprint, stun,
        // duration, taunt, grace must be kept.
        Net.SendClassAction(ClassHost.Act.Rally, pos, new[] { radius, raw, sprint, stun, duration, taunt, grace }, 0, true);

        // The refund and the meter cost below only apply to the herald's own cast.
        if (copied || CurrentId != "herald")
        {
            return;
        }

        float maxRefund = ClassStat("herald.full_refund");
        // With full_refund learned and the meter at 80 or more, the meter is kept and _rallyRefund
        // is set instead; otherwise the cast halves the meter, so 60 drops to 30.
        if (maxRefund > 0f && _inspire >= 80f)
        {
            _rallyRefund = maxRefund;
        }
        else
        {
            _inspire *= 0.5f;
        }
    }

    // === Mimic =================================================================
    public ClassDef MimicCopy()
    {
        // An empty string marks an empty slot, which yields null instead of a database lookup.
        string id = _copies[_copySlot];
        return id == "" ? null : Plugin.Db.Get(id);
    }

    /// <summary>
    /// Four times a second, finds the nearest living teammate in range whose class is set and not
    /// mimic, builds up look time on that same teammate, and learns their class once the time
    /// reaches mimic.copy_time.
    /// </summary>
    private void TickMimic(PlayerAvatar local)
    {
        // Death drops the current candidate and any progress.
        if (!Game.IsAlive(local))
        {
            _copyCandidate = -1;
            _copyTimer = 0f;
            return;
        }

        if (Time.time < _nextCopyLook)
        {
            return;
        }

        // step is the real time since the previous scan, capped at 1 s so a long gap cannot grant
        // a whole copy in one step; the first scan counts as 0.25 s.
        float step = _lastCopyLook < 0f ? 0.25f : Mathf.Min(1f, Time.time - _lastCopyLook);
        _lastCopyLook = Time.time;
        _nextCopyLook = Time.time + 0.25f;
        // Range is at least 1 m. Needed time is never negative, so a value of 0 copies on the
        // first scan that finds someone.
        float range = Mathf.Max(1f, ClassStat("mimic.copy_range"));
        float needed = Mathf.Max(0f, ClassStat("mimic.copy_time"));

        PlayerAvatar best = null;
        // Starting the best distance at range squared excludes anyone outside range, and squared
        // distances avoid a square root.
        float bestD = range * range;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || p == local || !Game.IsAlive(p))
            {
                continue;
            }

            string cls = ClassStats.ClassOf(p);
            // A player with no class, or another mimic, cannot be copied.
            if (cls == "" || cls == "mimic")
            {
                continue;
            }

            float d = (p.transform.position - local.transform.position).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = p;
            }
        }

        // With nobody in range the timer resets, so progress is not kept across gaps.
        if (best == null)
        {
            _copyCandidate = -1;
            _copyTimer = 0f;
            return;
        }

        int actor = Game.ActorNumber(best);
        // Looking at a different teammate restarts the timer; the same actor keeps adding to it.
        if (actor != _copyCandidate)
        {
            _copyCandidate = actor;
            _copyTimer = 0f;
        }
        _copyTimer += step;

        string id = ClassStats.ClassOf(best);
        // Even after the time is reached, a class that already fills the active slot is not
        // learned again.
        if (_copyTimer < needed || id == _copies[_copySlot])
        {
            return;
        }

        LearnCopy(id, Game.Get<string>(best, "playerName", "a teammate"));
    }

    /// <summary>
    /// Writes classId into the active slot, first moving the old copy to the spare slot when dual
    /// is learned, then rescales the cooldown and may apply the fresh refund.
    /// </summary>
    private void LearnCopy(string classId, string from)
    {
        ClassDef def = Plugin.Db.Get(classId);
        if (def == null)
        {
            return;
        }

        bool dual = ClassStat("mimic.dual") > 0f;
        if (dual && _copies[1 - _copySlot] == classId)
        {
            return;  // matching copy already holds the spare slot
        }

        // Read before the slot is overwritten, so the rescale below compares the old copy's
        // cooldown length with the new one's; an empty slot gives 0 and skips the rescale.
        float oldCd = _copies[_copySlot] != "" ? CooldownSeconds() : 0f;
        bool split = ClassStat("mimic.split") > 0f;

        // With dual copies, the copy being replaced moves to the spare slot,
        // taking its charges and timer with it.
        if (dual && _copies[_copySlot] != "")
        {
            int other = 1 - _copySlot;
            (int c, float e) kept = _slotState[other];
            _copies[other] = _copies[_copySlot];
            _copyFrom[other] = _copyFrom[_copySlot];
            _slotState[other] = (_charges, _cooldownEnd);
            // The live counters take the spare slot's saved state only when it is worse: fewer
            // charges, or equal charges with a later end. For example, saved (0, now+10) against
            // live (1, now+5) swaps, so the new copy never starts ahead of what it displaced.
            if (split && (kept.c < _charges || (kept.c == _charges && kept.e > _cooldownEnd)))
            {
                (_charges, _cooldownEnd) = kept;  // surviving old copy enters on its own terms
            }
        }

        _copies[_copySlot] = classId;
        _copyFrom[_copySlot] = from;

        // Pacing carries over in proportion: re-rolling a copy does not fully reset it.
        if (oldCd > 0f && _cooldownEnd > Time.time)
        {
            float newCd = CooldownSeconds();
            // Remaining time scales by the ratio of cooldown lengths: 6 s left of a 12 s cooldown
            // becomes 10 s left if the new copy's cooldown is 20 s.
            _cooldownEnd = Time.time + (_cooldownEnd - Time.time) * newCd / oldCd;
        }

        // Observation of a teammate analyses their kit: refund part of the remaining cooldown.
        float fresh = Mathf.Clamp(ClassStat("mimic.fresh"), 0f, 100f);
        // Applies only while out of charges and still cooling down, and not again once _freshUsed
        // is set; fresh 25 with 8 s left cuts the wait to 6 s.
        if (_charges <= 0 && _cooldownEnd > Time.time && fresh > 0f && !_freshUsed)
        {
            _cooldownEnd -= (_cooldownEnd - Time.time) * fresh / 100f;
            _freshUsed = true;
        }

        Toast("Copied " + def.active.name + " from " + from, ParseColor(def.color), 3f);
        Notify(PopupKind.Other, "Copied: " + def.active.name + " (" + from + ")",
            ParseColor(Current?.color ?? "#FFFFFF"), "mimic");
        // Zeroing the send timer makes the next combat send go out at once instead of after its
        // interval.
        _nextCombatSend = 0f;
    }

    private void MimicSwap()
    {
        // Swapping needs the mimic class with dual learned, and a copy in the spare slot.
        if (CurrentId != "mimic" || ClassStat("mimic.dual") <= 0f)
        {
            return;
        }

        int other = 1 - _copySlot;
        if (_copies[other] == "")
        {
            Toast("No second copy yet", Color.gray, 3f);
            return;
        }

        // Read before _copySlot changes, so it belongs to the copy being put away.
        float oldCd = CooldownSeconds();
        // Split mode exchanges the live charges and cooldown with the stored ones. Without split,
        // one shared cooldown carries over and is rescaled to the new copy's length, as in
        // LearnCopy.
        if (ClassStat("mimic.split") > 0f)
        {
            // Switch on your own terms: both copies keep charges and timers.
            (int c, float e) here = (_charges, _cooldownEnd);
            (int c, float e) there = _slotState[other];
            _charges = there.c;
            _cooldownEnd = there.e;
            _slotState[_copySlot] = here;
            _copySlot = other;
        }
        else
        {
            // The slot must change before CooldownSeconds is called again so that newCd belongs to
            // the other copy.
            _copySlot = other;
            float newCd = CooldownSeconds();
            if (_cooldownEnd > Time.time && oldCd > 0f)
            {
                _cooldownEnd = Time.time + (_cooldownEnd - Time.time) * newCd / oldCd;
            }
        }

        ClassDef def = MimicCopy();
        if (def != null)
        {
            Toast("Ready: " + def.active.name, ParseColor(def.color), 3f);
        }

        MenuSound(UiSound.Tick);
    }

    /// <summary>
    /// refund removes a share of the full cooldown length, clamped to 0–60 percent; 20 percent of a
    /// 15 s cooldown removes 3 s. cross, only in split mode, cuts a share of the other slot's
    /// remaining time instead.
    /// </summary>
    private void MimicAfterUse()
    {
        float refund = Mathf.Clamp(ClassStat("mimic.refund"), 0f, 60f);
        if (refund > 0f && _cooldownEnd > Time.time)
        {
            _cooldownEnd -= CooldownSeconds() * refund / 100f;
        }

        float cross = Mathf.Clamp(ClassStat("mimic.cross"), 0f, 60f);
        if (cross > 0f && ClassStat("mimic.split") > 0f)
        {
            int other = 1 - _copySlot;
            (int c, float e) o = _slotState[other];
            if (o.e > Time.time)
            {
                // cross 50 with 10 s left on the other slot leaves 5 s; that slot's charges are
                // untouched.
                _slotState[other] = (o.c, o.e - (o.e - Time.time) * cross / 100f);
            }
        }
    }

    // === Undertaker ============================================================
    private bool HoldingHead() => Game.HeldComponent<PlayerDeathHead>() != null;

    /// <summary>
    /// The speed and grip bonuses are added through AddDyn on each tick, and only while a death
    /// head is held.
    /// </summary>
    private void TickUndertaker(PlayerAvatar local)
    {
        if (!HoldingHead())
        {
            return;
        }

        float speed = ClassStat("undertaker.head_speed");
        if (speed > 0f)
        {
            _stats.AddDyn(Stat.MoveSpeed, speed);
            _stats.AddDyn(Stat.SprintSpeed, speed);
        }

        float grip = ClassStat("undertaker.head_grip");
        if (grip > 0f)
        {
            _stats.AddDyn(Stat.GrabStrength, grip);
        }
    }

    /// <summary>
    /// Heals up to a pending percentage of max health and uses the request up in one go; it only
    /// raises health, never lowers it.
    /// </summary>
    private void ApplyPendingHealth(PlayerAvatar local)
    {
        PlayerHealth health = local.playerHealth;
        // With no health component, or while the avatar is disabled, the request waits, but it is
        // dropped once more than 5 s have passed since _pendingHealthAt.
        if (health == null || Game.Get<bool>(local, "isDisabled", false))
        {
            if (Time.time - _pendingHealthAt > 5f)
            {
                _pendingHealthPct = 0f;
            }
            return;
        }

        int max = Game.MaxHealth(health);
        int current = Game.Health(health);
        // Max 100 with 75 pending gives a target of 75: current 60 heals 15, current 80 heals
        // nothing. The request is cleared either way.
        int target = Mathf.RoundToInt(max * Mathf.Clamp(_pendingHealthPct, 0f, 100f) / 100f);
        _pendingHealthPct = 0f;

        if (target > current)
        {
            health.Heal(target - current, false);
        }
    }

    // === Gambler ===============================================================
    private bool TryBet(float power)
    {
        // A bet needs a held valuable, local permission and a nonzero view id. Only then is it
        // sent, with an empty payload and the target passed as the view id. The return value tells
        // whether it was sent.
        ValuableObject valuable = Game.HeldValuable();
        if (valuable == null)
        {
            Toast("Hold a valuable to bet on it", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }

        if (!BetAllowedLocally())
        {
            return false;
        }

        int view = ClassHost.ViewId(valuable);
        if (view == 0)
        {
            return false;
        }

        Net.SendClassAction(ClassHost.Act.Bet, valuable.transform.position, Array.Empty<float>(), view, true);
        return true;
    }

    /// <summary>
    /// Rolls the gambler's blessings and curse once per run and level. The result is stored in the
    /// save under run key plus level index, so a later call for the same level returns early.
    /// </summary>
    private void EnsureGambleRoll()
    {
        if (CurrentId != "gambler" || !Game.InLevel())
        {
            return;
        }

        RunSave save = _store.Data;
        string key = RunInfo.Key + ":" + RunInfo.LevelIndex;
        if (save.gambleKey == key)
        {
            return;
        }

        RpgData cat = Plugin.Rpg;
        // If either list is empty, nothing is rolled and the key is not stored, so a later call
        // can still roll.
        if (cat.blessings.Length == 0 || cat.curses.Length == 0)
        {
            return;
        }

        // The seed depends only on the key and the local player's id, so rolling again for the
        // same run, level and player gives the same result.
        var rng = new System.Random(StableHash(key + ":" + Game.SteamId(Game.LocalPlayer())));
        save.gambleKey = key;
        save.gambleBless.Clear();
        int i = rng.Next(cat.blessings.Length);
        save.gambleBless.Add(cat.blessings[i].id);
        // extra_bless acts as a percent chance, and it needs at least two blessings to choose
        // from.
        if (rng.NextDouble() * 100.0 < ClassStat("gambler.extra_bless") && cat.blessings.Length > 1)
        {
            // An offset of 1 to n-1 from i means the second blessing always differs from the
            // first: with 5 blessings and i = 3, offsets 1–4 give indices 4, 0, 1 and 2.
            int j = (i + 1 + rng.Next(cat.blessings.Length - 1)) % cat.blessings.Length;
            save.gambleBless.Add(cat.blessings[j].id);
        }

        float noCurse = ClassStat("gambler.no_curse");
        // no_curse is a percent chance of an empty curse id; otherwise a random curse is drawn.
        save.gambleCurse = rng.NextDouble() * 100.0 < noCurse ? "" : cat.curses[rng.Next(cat.curses.Length)].id;

        _store.MarkDirty();
        // The stats flag is raised so stats get rebuilt with the new roll.
        _statsDirty = true;

        var parts = new System.Collections.Generic.List<string>();
        foreach (string id in save.gambleBless)
        {
            PerkDef perk = Find(cat.blessings, id);
            if (perk != null)
            {
                parts.Add("Blessing: " + perk.name + " (" + perk.desc + ")");
            }
        }

        PerkDef cursePerk = Find(cat.curses, save.gambleCurse);
        // An empty or unknown curse id finds no perk, so the no-curse line is shown.
        parts.Add(cursePerk != null ? "Curse: " + cursePerk.name + " (" + cursePerk.desc + ")" : "No curse this level!");

        Color tier = ParseColor(Current?.color ?? "#FFFFFF");
        Notify(PopupKind.Perk, string.Join("  |  ", parts), tier, "gamble");
        // The toast keeps each part only up to its first '(', so "Blessing: X (desc)" becomes
        // "Blessing: X".
        Toast("Fortune's Wheel: " + string.Join(", ", parts.ConvertAll(p => p.Split('(')[0].Trim())), tier, 5f);
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 chars; unchecked lets the multiply wrap. Unlike
    /// string.GetHashCode, it gives the same value across program runs, which keeps the seeded roll
    /// repeatable.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in s)
            {
                h = (h ^ c) * 16777619;
            }
            return h;
        }
    }

    /// <summary>
    /// Linear search by id; returns null when no perk matches.
    /// </summary>
    private static PerkDef Find(PerkDef[] list, string id)
    {
        foreach (PerkDef p in list)
        {
            if (p.id == id)
            {
                return p;
            }
        }
        return null;
    }

    // === Shared hooks ================================================================
    private void ApplyClassExtras()
    {
        string id = CurrentId;
        if (id == "gambler")
        {
            RunSave save = _store.Data;
            // Rolled effects apply only when the saved roll matches the current run and level, so
            // a roll from an earlier level adds nothing. Gear find below applies either way.
            if (save.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex)
            {
                // bless_power 25 gives a multiplier of 1.25. curse_soft 30 gives 0.7, and any
                // value of 100 or more gives 0, which cancels the curse.
                float blessMult = 1f + Mathf.Max(0f, ClassStat("gambler.bless_power")) / 100f;
                float curseMult = Mathf.Max(0f, 1f - Mathf.Max(0f, ClassStat("gambler.curse_soft")) / 100f);
                foreach (string bid in save.gambleBless)
                {
                    PerkDef b = Find(Plugin.Rpg.blessings, bid);
                    if (b != null)
                    {
                        _stats.AddPermEffects(b.effects, blessMult);
                    }
                }

                PerkDef c = Find(Plugin.Rpg.curses, save.gambleCurse);
                if (c != null)
                {
                    _stats.AddPermEffects(c.effects, curseMult);
                }
            }

            _stats.AddPerm(Stat.GearFind, ClassStat("gambler.gear_find"));
        }

        if (id == "quartermaster")
        {
            _stats.AddPerm(Stat.ScrapBonus, ClassStat("quartermaster.scrap"));
        }

        ApplyThirdWaveExtras(id);
    }

    private void OnLevelStartClasses()
    {
        // Per-level reset of class state. Both Mimic slots are emptied, and each slot's saved
        // state becomes one charge with no cooldown end.
        ClearAbilityLimits();
        _buffs.Clear();
        _selfDyn.Clear();
        _inspire = 0f;
        _pactEnd = 0f;
        _copies[0] = _copies[1] = "";
        _copyFrom[0] = _copyFrom[1] = "";
        _copySlot = 0;
        _slotState[0] = _slotState[1] = (1, 0f);
        _copyCandidate = -1;
        _copyTimer = 0f;
        _bloodAcc = 0f;
        _drainAcc = 0f;
        _refundAfterUse = false;
        ClassFx.HideAll();
        ThirdWaveReset();
        // The gamble check is pushed 3 s past level start.
        _gambleCheckAt = Time.time + 3f;
        // When follow is off, the off state is sent again at level start; SendCartFollow does
        // nothing for other classes.
        if (!_cartFollowOn)
        {
            SendCartFollow();
        }
    }

    // === Bloodbound ============================================================
    private void TickBloodbound(PlayerAvatar local)
    {
        PlayerHealth health = local.playerHealth;
        float strong = ClassStat("bloodbound.hit_power");
        // Below 40 percent of max health, low_power is added; 39 of 100 qualifies, 40 does not.
        if (health != null && Game.Health(health) < Game.MaxHealth(health) * 0.4f)
        {
            strong += ClassStat("bloodbound.low_power");
        }

        _stats.AddDyn(Stat.WeaponDamage, strong);
        _stats.AddDyn(Stat.ThrowStrength, ClassStat("bloodbound.throw_power"));

        // A changed attack is sent immediately instead of waiting for the next combat send.
        float weapon = _stats.Dyn(Stat.WeaponDamage);
        // Changes of 0.5 or less do not force an early send.
        if (Mathf.Abs(weapon - _lastBloodWeapon) > 0.5f)
        {
            _lastBloodWeapon = weapon;
            _nextCombatSend = 0f;
        }
        TickPactDrain(local);
    }

    // Blood Pact: health drains continuously until the pact ends.
    private void TickPactDrain(PlayerAvatar local)
    {
        // A _pactEnd of 0 means no pact is running.
        if (_pactEnd <= 0f)
        {
            return;
        }

        PlayerHealth health = local.playerHealth;
        if (Time.time < _pactEnd && health != null)
        {
            // Drain builds up as a fraction. At 3 per second and 60 fps it adds 0.05 per frame,
            // spending 1 health about every 20 frames and keeping the remainder.
            _drainAcc += _pactDrain * Time.deltaTime;
            if (_drainAcc >= 1f)
            {
                int whole = Mathf.FloorToInt(_drainAcc);
                _drainAcc -= whole;
                SpendHealth(whole);
            }
        }
        else
        {
            // Once the pact has expired, or health is missing, both the drain and the pact end are
            // cleared.
            _drainAcc = 0f;
            _pactEnd = 0f;
        }
    }

    // Health the character chooses to lose (Blood Price, Blood Pact); it never drops below 1.
    private void SpendHealth(float amount)
    {
        // Amounts go into _bloodAcc, clamped to ±50, and only whole points come out: positive ones
        // as health lost, negative ones as healing.
        PlayerAvatar local = Game.LocalPlayer();
        PlayerHealth health = local != null ? local.playerHealth : null;
        if (health == null || local == null || !Game.IsAlive(local))
        {
            return;
        }

        int hp = Game.Health(health);

        // A negative balance heals instead of draining.
        _bloodAcc = Mathf.Clamp(_bloodAcc + amount, -50f, 50f);
        // A balance of -2.4 heals 2 and leaves -0.4.
        if (_bloodAcc <= -1f)
        {
            int heal = Mathf.FloorToInt(-_bloodAcc);
            _bloodAcc += heal;
            health.Heal(heal, false);
            if (CurrentId == "bloodbound")
            {
                CEv("cls.bloodbound", heal, 0, 0);
            }

            return;
        }
        if (_bloodAcc < 1f)
        {
            return;
        }

        int whole = Mathf.FloorToInt(_bloodAcc);
        _bloodAcc -= whole;
        // Damage is capped at hp - 1, so spending never kills; at 1 hp nothing is removed.
        int damage = Mathf.Min(whole, hp - 1);
        if (damage <= 0)
        {
            return;
        }

        int newHp = hp - damage;
        try
        {
            // Health is written straight into the field instead of through a damage call, then
            // mirrored to the stats manager and, in multiplayer, to other clients by RPC. A thrown
            // exception is reported once.
            Game.Set(health, "health", newHp);
            StatsManager.instance?.SetPlayerHealth(Game.SteamId(local), newHp, false);
            PhotonView view = Game.Get<PhotonView>(health, "photonView", null);
            if (Game.IsMultiplayer() && view != null)
            {
                view.RPC("UpdateHealthRPC", RpcTarget.Others, newHp, Game.MaxHealth(health), false);
            }
        }
        catch (Exception e)
        {
            Game.WarnOnce("Blood Price failed: " + e.GetBaseException().Message);
        }

        // Runs even if the write above threw.
        _lastSeenHp = newHp;
    }

    // === Sanguine Feast ======================================================
    private void OnKillNear(float dist)
    {
        if (CurrentId != "bloodbound")
        {
            return;
        }

        // Feeding reaches as far as the configured kill-share radius plus feed_range, which is
        // never negative.
        if (dist > Plugin.Cfg.KillShareRadius.Value + Mathf.Max(0f, ClassStat("bloodbound.feed_range")))
        {
            return;
        }

        PlayerAvatar local = Game.LocalPlayer();
        PlayerHealth health = local != null ? local.playerHealth : null;
        // The heal is clamped to 0–60 and then rounded to whole points.
        int heal = Mathf.RoundToInt(Mathf.Clamp(ClassStat("bloodbound.feed"), 0f, 60f));
        if (health != null && heal > 0)
        {
            Game.HealSelf(health, heal, false);
            NoteHeal(heal, HealKind.Instant, "Feed", "");
        }

        float cdRefund = ClassStat("bloodbound.feed_cd");
        // feed_cd seconds are taken off the cooldown end whenever one has been set, which can move
        // it into the past.
        if (cdRefund > 0f && _cooldownEnd > 0f)
        {
            _cooldownEnd -= cdRefund;
        }

        float spd = ClassStat("bloodbound.feast_speed");
        if (spd > 0f)
        {
            AddSelfBuff(new AllyBuff { Speed = spd, Duration = 5f, Source = "Sanguine Feast" });
        }
    }

    public void OnClassNotice(Notice kind, float value, string text)
    {
        switch (kind)
        {
            case Notice.Text:
                if (text != "")
                {
                    // Empty text shows nothing.
                    Toast(text, ParseColor(Current?.color ?? "#FFFFFF"), 3f);
                }
                break;
            case Notice.BloodCost:
                // The very spend the class pays for its power: Bloodbound loses that health.
                if (CurrentId == "bloodbound")
                {
                    SpendHealth(value);
                }
                break;
            case Notice.Slip:
                if (value > 0f)
                {
                    // Slip speed is capped at 40 and lasts 3 s.
                    AddSelfBuff(new AllyBuff { Speed = Mathf.Min(value, 40f), Duration = 3f, Source = "" });
                }
                break;
            case Notice.CurseHurt:
            case Notice.CurseState:
            case Notice.CursedDrop:
                OnCurseNotice(kind, value, text);
                break;
            case Notice.Popup:
                if (text != "")
                {
                    Notify(PopupKind.Other, text, ParseColor(Current?.color ?? "#FFFFFF"), "");
                }
                break;
            case Notice.AbilityState:
                OnAbilityState(text);
                break;
            case Notice.RefundPart:
                RefundPart(value);
                break;
            case Notice.Courier:
                OnCourierNotice(value, text);
                break;
            case Notice.CartState:
                _cartState = text;
                _nextHudBuild = 0f;
                break;
            case Notice.RefundAbility:
                // The pending flag clears whether the refund happens now or later.
                _specialistPending = false;
                // Deferred while the effect is still running, so a second charge
                // can't be spent while the first is still live.
                if (_inActive)
                {
                    _refundAfterUse = true;
                }
                else
                {
                    RefundCharge();
                }
                break;
        }
    }

    private void RefundCharge()
    {
        // Adds one charge up to MaxCharges. Reaching the cap clears the cooldown: with max 2,
        // going from 1 to 2 sets the end to 0, while going from 0 to 1 leaves the timer running.
        _charges = Mathf.Min(MaxCharges, _charges + 1);
        if (_charges >= MaxCharges)
        {
            _cooldownEnd = 0f;
        }
    }

    // === Host event dispatch ==================================================
    public void ShowFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
    {
        // Each known effect has a fixed colour and last argument. Boom always lasts 0.5 s and
        // Steps always uses a 0.6 radius; any other effect goes to ShowThirdWaveFx.
        switch (fx)
        {
            case ClassHost.Fx.ZeroG:
                ClassFx.Show(pos, radius, seconds, new Color(0.88f, 0.38f, 1f, 0.9f), 0f);
                break;
            case ClassHost.Fx.Beacon:
                ClassFx.Show(pos, radius, seconds, new Color(0.28f, 0.9f, 0.37f, 0.95f), 1.2f);
                break;
            case ClassHost.Fx.Breach:
                ClassFx.Show(pos, radius, seconds, new Color(1f, 0.37f, 0.12f, 0.95f), 3f);
                break;
            case ClassHost.Fx.Boom:
                ClassFx.Show(pos, radius, 0.5f, new Color(1f, 0.6f, 0.2f, 1f), 0f);
                break;
            case ClassHost.Fx.Steps:
                ClassFx.Show(pos, 0.6f, seconds, new Color(0.28f, 0.9f, 0.37f, 0.7f), 0f);
                break;
            case ClassHost.Fx.Bet:
                ClassFx.Show(pos, radius, seconds, new Color(1f, 0.18f, 0.6f, 0.9f), 2f);
                break;
            default:
                ShowThirdWaveFx(fx, pos, radius, seconds);
                break;
        }
    }

    private void TickAltPassives(PlayerAvatar local, string id, float now)
    {
        if (id == "survivor")
        {
            float adren = Mathf.Clamp(ClassStat("survivor.alt_adren"), 0f, 40f);
            PlayerHealth health = local.playerHealth;
            // Integer compare for below 30 percent health: 29 of 100 qualifies, 30 does not.
            if (adren > 0f && health != null && Game.Health(health) * 100 < Game.MaxHealth(health) * 30)
            {
                _stats.AddDyn(Stat.MoveSpeed, adren);
            }
        }
        else if (id == "scout")
        {
            float sw = Mathf.Clamp(ClassStat("scout.alt_wind"), 0f, 60f);
            PlayerController pc = PlayerController.instance;
            // Second Wind needs sprinting with energy at 0.5 or less and the 30 s timer ready. It
            // refills energy to sw percent of starting energy, so start 40 with sw 50 gives 20.
            if (sw > 0f && pc != null && now >= _windReadyAt && Game.Get<bool>(pc, "sprinting", false))
            {
                float cur = Game.Get<float>(pc, "EnergyCurrent", 0f);
                float start = Game.Get<float>(pc, "EnergyStart", 0f);
                if (start > 0f && cur <= 0.5f)
                {
                    Game.Set(pc, "EnergyCurrent", start * sw / 100f);
                    _windReadyAt = now + 30f;
                    Toast("Second Wind", ParseColor(Current?.color ?? "#FFFFFF"), 1.5f);
                }
            }
        }
    }

    private void OnClassKey(KeyCode k)
    {
        ModConfig cfg = Plugin.Cfg;
        // Only the four class keys are stored; a later press overwrites one that has not run yet.
        if (k == cfg.HandOffKey.Value || k == cfg.MimicSwapKey.Value || k == cfg.CartFollowKey.Value || k == cfg.CallOutKey.Value)
        {
            _queuedClassKey = k;
        }
    }

    private void RunQueuedClassKey()
    {
        // The key is taken and cleared first so it runs only once. The checks are separate ifs, so
        // if two settings share a key, every matching action runs.
        KeyCode k = _queuedClassKey;
        _queuedClassKey = KeyCode.None;
        if (k == KeyCode.None)
        {
            return;
        }

        if (k == Plugin.Cfg.HandOffKey.Value)
        {
            HandOff();
        }
        if (k == Plugin.Cfg.MimicSwapKey.Value)
        {
            MimicSwap();
        }
        if (k == Plugin.Cfg.CartFollowKey.Value)
        {
            ToggleCartFollow();
        }
        if (k == Plugin.Cfg.CallOutKey.Value)
        {
            TryCallOut();
        }
    }

    private void OnClassPad()
    {
        // Pad chords run their actions at once, with no queue, and each matching chord fires.
        if (!Pad.Connected)
        {
            return;
        }

        ModConfig cfg = Plugin.Cfg;
        if (Pad.ChordDown(cfg.PadHandOffButton.Value))
        {
            HandOff();
        }
        if (Pad.ChordDown(cfg.PadMimicSwapButton.Value))
        {
            MimicSwap();
        }
        if (Pad.ChordDown(cfg.PadCartFollowButton.Value))
        {
            ToggleCartFollow();
        }
        if (Pad.ChordDown(cfg.PadCallOutButton.Value))
        {
            TryCallOut();
        }
    }

    private void ToggleCartFollow()
    {
        if (CurrentId != "cartwright")
        {
            return;
        }

        // The toggle needs cartwright.follow learned.
        if (ClassStat("cartwright.follow") <= 0f)
        {
            Toast("Loyal Cart isn't learned yet", Color.gray, 3f);
            return;
        }

        // The state flips locally and goes to the host, and the HUD text is set to match; zeroing
        // _nextHudBuild forces a HUD rebuild.
        _cartFollowOn = !_cartFollowOn;
        SendCartFollow();
        _cartState = _cartFollowOn ? "following" : "follow off";
        _nextHudBuild = 0f;
        Toast(_cartFollowOn ? "Loyal Cart: following" : "Loyal Cart: follow off - the cart stays put",
            ParseColor(Current?.color ?? "#FFFFFF"), 3f);
        MenuSound(UiSound.Click);
    }

    private void SendCartFollow()
    {
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || CurrentId != "cartwright")
        {
            return;
        }

        // The payload is 1 for following and 0 for off; no view id is needed.
        Net.SendClassAction(ClassHost.Act.CartFollow, local.transform.position,
            new[] { _cartFollowOn ? 1f : 0f }, 0, false);
    }

    // === Quartermaster ========================================================
    private void HandOff()
    {
        if (CurrentId != "quartermaster")
        {
            return;
        }

        PlayerAvatar local = Game.LocalPlayer();
        PhysGrabObject held = Game.HeldComponent<PhysGrabObject>();
        if (local == null || held == null)
        {
            Toast("Hold an item to hand it off", Color.gray, 3f);
            return;
        }

        // Range is clamped to 1–12 m. The target is a point 1 m above each teammate's position,
        // measured from the camera, or from about eye height when there is no camera.
        float range = Mathf.Clamp(ClassStat("quartermaster.handoff"), 1f, 12f);
        Camera cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.5f;
        Vector3 dir = cam != null ? cam.transform.forward : local.transform.forward;
        PlayerAvatar pick = null;
        // A dot product above 0.9 keeps only teammates within roughly 26 degrees of the view
        // direction; the most centred one wins.
        float bestDot = 0.9f;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || p == local || !Game.IsAlive(p))
            {
                continue;
            }

            Vector3 to = p.transform.position + Vector3.up - eye;
            if (to.sqrMagnitude > range * range)
            {
                continue;
            }

            float dot = Vector3.Dot(dir, to.normalized);
            if (dot > bestDot)
            {
                bestDot = dot;
                pick = p;
            }
        }

        if (pick == null)
        {
            Toast("Look at a teammate to hand off", Color.gray, 3f);
            return;
        }

        // The payload carries the target's actor number and the range, and the held object goes as
        // its view id.
        Net.SendClassAction(ClassHost.Act.HandOff, local.transform.position, new[] { Game.ActorNumber(pick), range },
            ClassHost.ViewId(held), false);
        MenuSound(UiSound.Click);
    }

    // === Undertaker HUD ===========================================================
    private List<(string text, Color col)> HeadSenseLines(Color col)
    {
        // Results are cached for 0.5 s of unscaled time, and the same shared list is returned to
        // every caller.
        if (Time.unscaledTime - _headLinesAt < 0.5f)
        {
            return _headLines;
        }

        _headLinesAt = Time.unscaledTime;

        float senseRange = ClassStat("undertaker.head_sense");
        PlayerAvatar local = Game.LocalPlayer();
        // With no sense range, no local player or outside a level, the list and its signature are
        // cleared.
        if (senseRange <= 0f || local == null || !Game.InLevel())
        {
            _headLines.Clear();
            _headLinesSig = 0;
            return _headLines;
        }

        // Unscaled time keeps the 0.5 s rescan steady under any time scale; the lines
        // are only rebuilt when their signature changes.
        int sig = 17;
        var found = new List<(string name, float dist, Vector3 pos)>();
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || p == local || !Game.Get<bool>(p, "deadSet", false))
            {
                continue;
            }

            PlayerDeathHead head = Game.DeathHead(p);
            if (head == null)
            {
                continue;
            }

            Vector3 pos = head.transform.position;
            float dist = Vector3.Distance(pos, local.transform.position);
            // Heads with y above 1000 are skipped, and so are heads beyond sense range.
            if (pos.y > 1000f || dist > senseRange)
            {
                continue;
            }

            string name = Game.Get<string>(p, "playerName", "teammate");
            found.Add((name, dist, pos));
            // Distance is rounded before it enters the signature, so going from 12.3 m to 12.4 m
            // keeps the old lines, while going from 12.4 m to 12.6 m rebuilds them.
            sig = sig * 31 + name.GetHashCode();
            sig = sig * 31 + Mathf.RoundToInt(dist);
            sig = sig * 31 + Direction(pos).GetHashCode();
        }

        if (sig == _headLinesSig)
        {
            return _headLines;
        }

        _headLinesSig = sig;
        _headLines.Clear();
        foreach ((string name, float dist, Vector3 pos) in found)
        {
            // Distance is shown in whole metres, followed by the direction text.
            _headLines.Add(($"Head: {name} {dist:0}m {Direction(pos)}", col));
        }

        return _headLines;
    }
}
