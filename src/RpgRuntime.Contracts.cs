/*
 * Runs the local player's attribute effects and the shop-board contract lifecycle inside the
 * runtime component. TickAttrs applies per-frame dynamic stat bonuses from Stats.Custom values and
 * reads timed windows that the event hooks (hit, ability, dodge, kill, revive) open in shared
 * fields; AttrDamageMult reads the same windows, and OnLevelStartAttrs clears them. Contracts are
 * rolled onto the board while the class-selection window is open. Accepting, rerolling and
 * claiming go to the host through CtSend, which numbers and records each request;
 * TickContractRequests resends a request once and then gives up, and OnContractReply applies the
 * host's answers. ContractsLevelStart activates or expires what was taken, TickContracts and CEv
 * feed progress during play, and ContractsLevelEnd settles the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
// ================================================================ Attribute layer
    // The state behind the story attributes that reach beyond a stat: Second Breath's one-use-per-level trip wire,
    // the windows opened by Thick Skin/Firm Hold/Rhythm, Patch Up's post-revive braced window, and the (airVy)
    // board for Rolling Stride. The attributes themselves are refreshed through Stats.Custom('attr.*') in ReadStats.

    private void TickAttrs(PlayerAvatar local)
    {
        // Scaled game time: every window below is an end time compared against Time.time.
        float t = Time.time;
        // A dead avatar gets no bonuses, and neither the Rolling Stride velocity record nor the
        // once-a-second Prospector scan advances.
        if (!Game.IsAlive(local)) return;
        // States that hold while a condition does, refreshed here rather than on an actor hook: jumps while
        // carrying something (Vault Up) and the window after a hit (Firm Hold).
        float vault = _stats.Custom("attr.vault");
        // The vault bonus is clamped to 0..15, so an attribute value of 20 adds 15 jump force on
        // each tick the player is carrying something.
        if (vault > 0 && Game.IsHoldingSomething())
            _stats.AddDyn(Stat.JumpForce, Mathf.Clamp(vault, 0f, 15f));
        // Firm Hold's window is opened for 3 seconds by AttrOnHit. Its grab-strength bonus is
        // capped at 20.
        if (t < _firmUntil)
            _stats.AddDyn(Stat.GrabStrength, Mathf.Clamp(_stats.Custom("attr.firm_hold"), 0f, 20f));
        // Below 20% health: Second Breath gives one free regen trip per level; Second Engine, below 40%, gives stamina back.
        var ph = local.playerHealth;
        if (ph != null)
        {
            // max is floored at 1 so the percentage thresholds never collapse to zero. With max
            // 100, hp 19 trips Second Breath (19 < 20) and hp 20 does not.
            int hp = Game.Health(ph), max = Mathf.Max(1, Game.MaxHealth(ph));
            float sb = _stats.Custom("attr.second_breath");
            // Stamping the level index is what limits Second Breath to once per level. A new level
            // rearms it without any reset, because the index no longer matches.
            if (sb > 0 && _secondBreathLevel != RunInfo.LevelIndex && hp < max * 0.2f)
            {
                _secondBreathLevel = RunInfo.LevelIndex;
                _secondBreathUntil = t + 10f;
                Toast("Second Breath", Good, 3f);
            }
            // The regen runs for 10 seconds after the trip, capped at 1 per tick.
            if (t < _secondBreathUntil) _stats.AddDyn(Stat.HealthRegen, Mathf.Clamp(sb, 0f, 1f));
            float se = _stats.Custom("attr.second_engine");
            // Second Engine has no window or once-per-level limit: it applies on every tick that
            // health is under 40%, for example 39 of 100.
            if (se > 0 && hp < max * 0.4f) _stats.AddDyn(Stat.StaminaRegen, Mathf.Clamp(se, 0f, 4f));
        }
        // Rolling Stride: a fast drop that breaks flat is turned into forward speed.
        float ps = _stats.Custom("attr.parkour");
        if (ps > 0)
        {
            var pc = PlayerController.instance;
            // The controller's rigidbody is read by its field name "rb".
            var rb = pc != null ? Game.Get<Rigidbody>(pc, "rb") : null;
            if (rb != null)
            {
                float vy = rb.linearVelocity.y;
                // A landing is detected as a change between ticks: the previous vertical velocity
                // was below -3 and the current one is above -0.5. Going from -6 to -0.2 triggers
                // it; going from -2 to 0 does not.
                if (_airVy < -3f && vy > -0.5f)
                {
                    // The third argument is the duration in seconds, as Flow, Sidestep and Bounce Back
                    // fill it with theirs.
                    AddSelfDyn(Stat.MoveSpeed, Mathf.Clamp(ps, 0f, 20f), 1.5f);
                    AddSelfDyn(Stat.SprintSpeed, Mathf.Clamp(ps, 0f, 20f), 1.5f);
                }
                // The velocity must be recorded on every tick after the check, or the next
                // comparison would use a stale value.
                _airVy = vy;
            }
        }
        // Everything below runs at most once a second; everything above runs on every tick.
        if (t < _nextAttrTick) return;
        _nextAttrTick = t + 1f;
        // Prospector highlights the valuables within its reach, once a second.
        float pr = Mathf.Clamp(_stats.Custom("attr.prospector"), 0f, 8f);
        // The reach is capped at 8 and compared against squared distance, so 8 means within 8
        // units (64 squared).
        if (pr > 0 && Game.InLevel())
        {
            var pos = local.transform.position;
            // Each entry is tracked until t + 1.6, which outlasts the 1-second rescan, so a
            // valuable still in reach is tracked again before its entry ends.
            foreach (var (o, v) in Game.Valuables())
                if (o != null && v > 0 && (o.transform.position - pos).sqrMagnitude <= pr * pr)
                    AddTracked(o, v, t + 1.6f, false, null);
        }
    }

    /// <summary>Attribute damage multiplier in effect for this local avatar right now.</summary>
    private float AttrDamageMult(PlayerAvatar local)
    {
        // The reductions multiply rather than add. Thick Skin 20 and Patch Up 10 give 0.8 × 0.9 =
        // 0.72, a 28% cut. All three at their caps give 0.7 × 0.5 × 0.7 = 0.245.
        float mult = 1f;
        float t = Time.time;
        if (t < _thickSkinUntil) mult *= 1f - Mathf.Clamp(_stats.Custom("attr.thick_skin"), 0f, 30f) / 100f;
        float sp = _stats.Custom("attr.spring"); // while tumbling
        // Spring has no window: it reads the avatar's isTumbling field on every call.
        if (sp > 0 && Game.Get<bool>(local, "isTumbling")) mult *= 1f - Mathf.Clamp(sp, 0f, 50f) / 100f;
        // Patch Up uses the percentage stored at revive time from an ally, not a local stat.
        if (t < _patchUpUntil) mult *= 1f - Mathf.Clamp(_patchUpPct, 0f, 30f) / 100f;
        return mult;
    }

    /// <summary>An enemy reached the local player: start Thick Skin's and Firm Hold's windows.</summary>
    private void AttrOnHit()
    {
        // Each hit restarts both windows at 3 seconds from now, so repeated hits extend the
        // windows rather than stacking them.
        if (_stats.Custom("attr.thick_skin") > 0) _thickSkinUntil = Time.time + 3f;
        if (_stats.Custom("attr.firm_hold") > 0) _firmUntil = Time.time + 3f;
    }

    /// <summary>
    /// True whenever the attribute is present, whether or not its window is open.
    /// </summary>
    private bool FirmHold => _stats.Custom("attr.firm_hold") > 0;

    /// <summary>An energy/active special was used: Clear Head cuts the running cooldown once per level; Flow
    /// gives a short run of speed.</summary>
    private void AttrOnAbilityUsed()
    {
        // Capped at 3 seconds of cooldown cut.
        float ch = Mathf.Clamp(_stats.Custom("attr.clear_head"), 0f, 3f);
        // The level is stamped even when no cooldown is running, so that use still spends the
        // once-per-level cut. With 5 seconds left and ch 3, the cooldown ends in 2 seconds.
        if (ch > 0 && _clearHeadLevel != RunInfo.LevelIndex) { _clearHeadLevel = RunInfo.LevelIndex; if (_cooldownEnd > Time.time) _cooldownEnd -= ch; }
        float fl = Mathf.Clamp(_stats.Custom("attr.flow"), 0f, 15f);
        // Flow adds the same amount to move and sprint speed for 4 seconds, capped at 15.
        if (fl > 0) { AddSelfDyn(Stat.MoveSpeed, fl, 4f); AddSelfDyn(Stat.SprintSpeed, fl, 4f); }
    }

    /// <summary>A dodge: Sidestep gives a short burst of speed.</summary>
    private void AttrOnDodged()
    {
        // Sidestep is capped at 40 and lasts 2 seconds.
        float sd = Mathf.Clamp(_stats.Custom("attr.sidestep"), 0f, 40f);
        if (sd > 0) { AddSelfDyn(Stat.MoveSpeed, sd, 2f); AddSelfDyn(Stat.SprintSpeed, sd, 2f); }
    }

    /// <summary>A takedown: Rhythm knocks a moment off the ready timer, at most once per 5s.</summary>
    private void AttrOnKill()
    {
        float rh = Mathf.Clamp(_stats.Custom("attr.rhythm"), 0f, 3f);
        // The 5-second gate is armed only when Rhythm is present.
        if (rh <= 0 || Time.time < _rhythmAt) return;
        // The gate is set even when no cooldown is running, so a kill while the ability is ready
        // still uses up the next 5 seconds.
        _rhythmAt = Time.time + 5f;
        if (_cooldownEnd > Time.time) _cooldownEnd -= rh;
    }

    /// <summary>A revive: when the local player is the one picked up, Bounce Back's speed burst and Patch Up's
    /// braced window from the best nearby ally; when someone else is revived nearby, Lifeblood heals.</summary>
    private void AttrOnRevived(PlayerAvatar local, PlayerAvatar revived, bool near)
    {
        // This branch returns early, so the player's own revive never triggers Lifeblood.
        if (revived == local)
        {
            float bb = Mathf.Clamp(_stats.Custom("attr.bounce_back"), 0f, 25f);
            if (bb > 0) { AddSelfDyn(Stat.MoveSpeed, bb, 5f); AddSelfDyn(Stat.SprintSpeed, bb, 5f); }
            float pct = 0f;
            // Allies within 10 units (100 squared) are checked. Their values are read with
            // ClassStats.Get and the largest wins, not the sum: allies at 12 and 25 give 25, which
            // AttrDamageMult later caps at 30.
            foreach (var p in Game.Players())
                if (p != null && p != local && (p.transform.position - local.transform.position).sqrMagnitude <= 100f)
                    pct = Mathf.Max(pct, ClassStats.Get(p, "attr.patch_up"));
            // Both the percentage and the 4-second window are overwritten, so a second revive
            // replaces the first rather than adding to it.
            if (pct > 0) { _patchUpPct = pct; _patchUpUntil = Time.time + 4f; Toast($"Patched up: {pct:0}% less damage for 4s", Good, 3f); }
            return;
        }
        // The heal is rounded, so 7.6 heals 8. It applies only when near is true, IronBodies is
        // off, and the local player is alive.
        int h = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("attr.lifeblood"), 0f, 25f));
        if (h > 0 && near && !Difficulty.IronBodies && local.playerHealth != null && Game.IsAlive(local))
        {
            Game.HealSelf(local.playerHealth, h);
            NoteHeal(h, HealKind.Instant, "Lifeblood", "");
        }
    }

    /// <summary>Feather Fall: once per level, leaves the player at the attribute's HP (returns true when caught).</summary>
    private bool AttrFeatherFall(PlayerHealth ph, int hp)
    {
        // The threshold is rounded and capped at 30 HP.
        int f = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("attr.feather"), 0f, 30f));
        // The catch is skipped when health is already at or below the threshold, or when it was
        // already used this level.
        if (f <= 0 || hp <= f || _featherLevel == RunInfo.LevelIndex) return false;
        _featherLevel = RunInfo.LevelIndex;
        // Hurting by hp − f leaves exactly f: with hp 80 and f 25 the damage is 55, leaving 25.
        // Returning true tells the caller the player was caught.
        SelfHurt(ph, hp - f);
        Toast($"Feather Fall: caught at {f} HP", Good, 3f);
        return true;
    }

    /// <summary>Resilient's regen-delay cut.</summary>
    private float RegenDelayCut => Mathf.Clamp(_stats.Custom("attr.resilient"), 0f, 3f);

    /// <summary>Per-level attribute state resets.</summary>
    public void OnLevelStartAttrs()
    {
        // Open windows from the last level are closed. The once-per-level stamps are left alone
        // because they compare against the level index.
        _thickSkinUntil = _patchUpUntil = _secondBreathUntil = _firmUntil = _rhythmAt = 0f;
        _airVy = 0f;
    }

    /// <summary>Milestone/pairing transitions -> one quiet popup per new unlock + a mint flash in the Attributes screen.</summary>
    private void AttrNoteUnlocks()
    {
        // Collects the keys of the bonuses active now for the current class.
        var act = AttrBonus.Active(_store.Data, Current?.id);
        var ids = new HashSet<string>();
        foreach (var bonus in act) ids.Add(bonus.key);
        string gen = Current?.id + "|" + RunInfo.Key;
        // A change of class or run clears the baseline. The first pass then only records what is
        // active, so bonuses that were already on produce no popups.
        if (gen != _attrKnownFor) { _attrKnownFor = gen; _attrKnownActive = null; } // this run's (class/seed) baseline: first pass just sets it
        // Later passes announce only keys missing from the previous set. Keys starting with "p:"
        // are labeled as pairings.
        if (_attrKnownActive != null) foreach (var bonus in act)
            if (!_attrKnownActive.Contains(bonus.key))
            {
                Notify(PopupKind.Level, (bonus.key.StartsWith("p:") ? "Pairing" : "Milestone") + " unlocked: " + bonus.name + " – " + bonus.desc,
                       new Color(1f, 0.85f, 0.35f));
                // The flash time uses unscaledTime, which keeps counting while Time.timeScale is
                // 0.
                _attrFlash[bonus.key] = Time.unscaledTime;
            }
        // The baseline is replaced on every pass, so a bonus that turns off and on again is
        // announced again.
        _attrKnownActive = ids;
    }

    /// <summary>Watches the game's class pick window: closes the play-as dialog when the window closes under it,
    /// reminds a classless player to choose when the window opens, and, once the level is ready, reports a pick
    /// that was dropped or tells a classless player where to pick.</summary>
    private void TickClassWindow()
    {
        // Polls at most every 0.25 seconds of unscaled time.
        if (Time.unscaledTime < _nextClassWindowCheck) return;
        _nextClassWindowCheck = Time.unscaledTime + 0.25f;
        bool open = Game.ClassPickOpen();
        // _classWindowOpen holds the previous poll's state, so this fires on the open-to-closed
        // change while the play-as dialog is still up.
        if (_classWindowOpen && !open && _dialogOpen && _dialogKind == DialogKind.PlayAs)
        {
            CloseDialog(DialogChoice.Cancel); // the pick dialog must not outlive the game's window
            // Reporting the dropped pick waits until the level is ready.
            _classPickDropped = true;
        }
        // Fires once when the window opens, only for a classless player in a ready run. In the
        // shop level it fires only when the reminder setting is on.
        if (!_classWindowOpen && open && Current == null && RunReady)
            // Only a reminder: opening the dialog is left to the player.
            if (!Game.InShopLevel() || Plugin.Cfg.ShopClassReminder.Value)
                Notify(PopupKind.Other, Pad.Connected ? "Choose your class - " + MenuPrompt
                                                       : "Choose your class - press " + MenuPrompt, Accent, key: "chooseclass");
        // Stored after both change checks, which need the previous value.
        _classWindowOpen = open;
        if (Game.LevelReady())
        {
            if (_classPickDropped)
            {
                _classPickDropped = false;
                Toast("Your class pick wasn't confirmed before the shop closed - pick again in the next shop.", Color.white, 5f);
            }
            // The once-per-level flag is not cleared in this method.
            if (Current == null && RunReady && !_classlessToldThisLevel && !Game.ClassPickOpen())
            {
                _classlessToldThisLevel = true;
                Toast("You can pick a class in the next shop.", new Color(0.8f, 0.8f, 0.8f), 4f);
            }
        }
    }

    // ================================================================ Contracts
    // Contracts taken from the shop board, checked on the frame loop and settled at level end; the events no
    // level counter covers arrive through OnContractEvent, which must never throw.

    private RunSave CtRun => _store.Data;

    /// <summary>
    /// The board shares the class-selection window: it is open exactly when that window is.
    /// </summary>
    public bool ContractBoardOpen => Game.ClassSelectionOpen();

    /// <summary>
    /// Pending accept requests count as used slots, so quick repeated accepts can't go past Slots
    /// before the host answers.
    /// </summary>
    private int CtUsedSlots => CtRun.accepted.Count + PendingAccepts();

    private int PendingAccepts()
    {
        int n = 0;
        // What 1 marks an accept request; 3 is a reroll and 4 is a claim.
        foreach (var p in _ctRequests.Values) if (p.What == 1) n++;
        return n;
    }

    /// <summary>Per-tick mid-level work, once a second: board upkeep, active-contract checks, then the scans the
    /// level counters don't cover - sprint distance for Scout, and allies in the Link radius for Engineer.</summary>
    private void TickContracts(PlayerAvatar local)
    {
        // Runs at most once per second of unscaled time.
        if (Time.unscaledTime < _ctNextTick) return;
        _ctNextTick = Time.unscaledTime + 1f;
        var run = CtRun;
        // Only the master runs the host-side board upkeep.
        if (Game.IsMaster()) TeamContracts.HostBoardTick();
        if (ContractBoardOpen)
        {
            // The board belongs to this level: anything left of an older one rolls fresh for the next shop.
            if (Game.IsMaster()) ContractHost.HostNoteBoard();
            // A board from another level rolls fresh, which resets the reroll count and shows a
            // popup. On the same level, a class change swaps only the class card.
            if (run.boardLevel != RunInfo.LevelIndex) NewBoard(reroll: false);
            else if (run.boardClass != CurrentId) RefreshClassOffer();
        }
        // Progress is checked only in the level the contracts were set up for. Clearing _ctHavePos
        // stops Scout from counting distance across the gap.
        if (!Game.InLevel() || run.contractLevel != RunInfo.LevelIndex) { _ctHavePos = false; return; }
        float elapsed = LevelElapsed;
        for (int i = 0; i < run.contracts.Count; i++)
        {
            var c = run.contracts[i];
            if (c.type != "Board") continue;
            // Ask the host again for a finished contract it hasn't paid yet; fail a timed objective whose time ran out.
            if (c.status == Contracts.Done && !c.claimed && c.kind != ContractKind.Rival) RetryClaim(c);
            if (c.status != Contracts.Active) continue;
            // The target is counted in units of 60 seconds, so a target of 3 fails once the level has run
            // longer than three of them.
            if ((c.obj == "speed" || c.obj == "speedall") && elapsed > c.target * 60f)
                FailContract(c, "out of time");
        }

        // A dead player feeds no Scout or Engineer progress, and the last position is forgotten.
        if (!Game.IsAlive(local)) { _ctHavePos = false; return; }

        // Scout: distance sprinted counts, capped per tick.
        if (CurrentId == "scout" && HasActive("cls.scout"))
        {
            var ctrl = PlayerController.instance;
            bool sprinting = ctrl != null && Game.Get<bool>(ctrl, "sprinting");
            var pos = local.transform.position;
            // Distance counts only on a sprinting tick with a known previous position, capped at
            // 15 per tick, so a 40-unit jump counts 15. The position is updated on non-sprinting
            // ticks too, so walking never counts.
            if (sprinting && _ctHavePos)
                CEv("cls.scout", Mathf.Min(15f, Vector3.Distance(pos, _ctLastPos)));
            _ctLastPos = pos; _ctHavePos = true;
        }
        // Engineer: each living ally within the Link radius counts, while Link stamina is up.
        if (CurrentId == "engineer" && HasActive("cls.engineer")
            && _stats[Stat.LinkStamina] > 0f)
        {
            // The radius is at least 1. The count is fed once per tick, so two allies in range for
            // 10 seconds feed 20.
            float r = Mathf.Max(1f, _stats[Stat.LinkRadius]);
            int near = 0;
            foreach (var p in Game.Players())
                if (p != null && p != local && Game.IsAlive(p) && (p.transform.position - local.transform.position).sqrMagnitude <= r * r)
                    near++;
            if (near > 0) CEv("cls.engineer", near);
        }
    }

    /// <summary>A finished contract the host hasn't paid: ask again, at most every 10 seconds, unless the host
    /// refused it this level or a claim for it is already waiting.</summary>
    private void RetryClaim(ContractState c)
    {
        // A claim the host refused this level is never asked again; _ctRefused is cleared at level
        // start.
        if (_ctRefused.Contains(c.uid)) return;
        // Accepts and claims share a uid, so any request still waiting for this contract blocks a
        // new claim.
        foreach (var p in _ctRequests.Values) if (p.Uid == c.uid) return; // a claim is already being asked
        if (_ctClaimRetry.TryGetValue(c.uid, out float at) && Time.unscaledTime < at) return;
        // The 10-second backoff is stamped before sending, so a failed send still waits out the
        // interval.
        _ctClaimRetry[c.uid] = Time.unscaledTime + 10f;
        SendClaim(c);
    }

    private void SendClaim(ContractState c)
    {
        // Values are captured now, so a resend carries the same claim even if the contract changes
        // in the meantime.
        string uid = c.uid; bool bonus = c.bonusState == 1;
        int tier = c.tier, kind = c.kind;
        int req = 0; // assigned by CtSend below (the closure re-sends under whatever its number becomes)
        // The lambda captures the req variable, not its value, so a resend carries the id CtSend
        // assigns. CtSend only records the request; the first send is the next line.
        req = CtSend(4, uid, () => Net.SendContractClaim(req, uid, bonus, tier, kind));
        Net.SendContractClaim(req, uid, bonus, tier, kind);
    }

    private bool HasActive(string obj)
    {
        // True if any active board contract has this objective.
        foreach (var c in CtRun.contracts)
            if (c.type == "Board" && c.status == Contracts.Active && c.obj == obj) return true;
        return false;
    }

    /// <summary>Rolls a fresh board for the current level, leaving out the contracts already taken; a reroll
    /// keeps its reroll count and shows no popup.</summary>
    private void NewBoard(bool reroll)
    {
        var run = CtRun;
        // A reroll keeps the count that OnContractReply has just incremented; a fresh board starts
        // again at 0.
        if (!reroll) run.boardRerolls = 0;
        run.boardLevel = RunInfo.LevelIndex;
        run.boardClass = CurrentId;
        var keep = new HashSet<string>();
        foreach (var c in run.accepted) keep.Add(c.id);
        // Unseeded Random each roll, with the player count floored at 1.
        var fresh = ContractBoard.Generate(new System.Random(), run, CurrentId, RunInfo.LevelIndex, Mathf.Max(1, Game.Players().Count));
        // Filtering is by definition id, not uid, so a goal already taken isn't offered again
        // under a new uid.
        fresh.RemoveAll(c => keep.Contains(c.id)); // never the same goal listed twice
        run.board = fresh;
        _store.MarkDirty();
        // The popup appears only for a fresh, non-empty board.
        if (!reroll && fresh.Count > 0)
            Notify(PopupKind.Contract, "New contracts on the board (" + MenuPrompt + ")", CtGold, key: "board");
    }

    /// <summary>The class changed since the shop opened: swap the class-offer cards to the current class's (or to
    /// none) without repricing the goals already listed - this is a correction, not a reroll.</summary>
    private void RefreshClassOffer()
    {
        var run = CtRun;
        run.boardClass = CurrentId;
        // Kind 1 cards are class offers. An empty CurrentId means classless, so no card is added
        // back.
        run.board.RemoveAll(c => c.kind == ContractKind.Class);
        if (CurrentId != "")
            foreach (var def in ContractBoard.All)
                if (def.kind == "class" && def.cls == CurrentId)
                {
                    // Multiplayer-only offers are skipped when solo, and the search moves on to
                    // the next matching definition.
                    if (Game.Players().Count < 2 && def.mp) continue;
                    // Either break ends the search, so the board carries at most one class card,
                    // placed at the front.
                    if (run.accepted.Exists(c => c.id == def.id)) break; // a repeat already taken
                    run.board.Insert(0, ContractBoard.Roll(new System.Random(), def, run, RunInfo.LevelIndex));
                    break;
                }
        _store.MarkDirty();
    }

    /// <summary>One contract request id for the next outbound packet, with a resend closure; the host's reply comes
    /// back on this id. Used by every contract packet, so numbering stays one space.</summary>
    private int CtSend(byte what, string uid, Action resend)
    {
        // Pre-increment makes the first id 1. One counter serves accepts, rerolls and claims
        // alike.
        int req = ++_ctNextReq;
        _ctRequests[req] = new CtRequest { What = what, Uid = uid, SentAt = Time.unscaledTime, Resend = resend };
        return req;
    }

    private void TickContractRequests()
    {
        if (_ctRequests.Count == 0) return;
        List<int> expired = null;
        float now = Time.unscaledTime;
        foreach (var kv in _ctRequests)
        {
            var r = kv.Value;
            // After 5 seconds without an answer, a request is resent once. After another 5 seconds
            // it expires, about 10 seconds in all.
            if (now - r.SentAt < 5f) continue;
            if (r.Tries < 1) { r.Tries++; r.SentAt = now; r.Resend(); }
            else (expired ??= new()).Add(kv.Key);
        }
        if (expired == null) return;
        foreach (int req in expired)
        {
            var r = _ctRequests[req]; _ctRequests.Remove(req);
            // The claim record is gone, so RetryClaim may ask again once its 10-second backoff
            // passes.
            Toast(r.What == 4 ? "Couldn't reach the host - contract not paid" : "Couldn't reach the host - try again", Color.gray, 3f);
        }
    }

    /// <summary>Whether this contract can be taken right now, with the reason when it can't.</summary>
    public bool CanAccept(ContractState c, out string why)
    {
        // Checks run in order and the first failure supplies the reason shown.
        why = "";
        if (!ContractBoardOpen) { why = "The board is open in the lobby and shop"; return false; }
        if (CtRun.accepted.Exists(acc => acc.uid == c.uid)) { why = "Accepted"; return false; }
        if (CtUsedSlots >= ContractBoard.Slots) { why = $"All {ContractBoard.Slots} slots used"; return false; }
        if (c.kind == ContractKind.Class && c.cls != CurrentId) { why = "For another class"; return false; }
        if (c.kind == ContractKind.Rival && Game.Players().Count < 2) { why = "Needs 2+ players"; return false; }
        // Blocks a second accept while the host hasn't answered the first.
        foreach (var p in _ctRequests.Values) if (p.Uid == c.uid) { why = "Waiting for the host"; return false; }
        return true;
    }

    /// <summary>Takes a board contract: asks the host, whose answer arrives through OnContractReply.</summary>
    public void AcceptOffer(ContractState c)
    {
        if (!CanAccept(c, out string why)) { Toast(why, Color.gray, 3f); MenuSound(UiSound.Error); return; }
        // Values are captured at accept time so the resend closure sends the same request.
        string uid = c.uid; string id = c.id; int tier = c.tier; int level = RunInfo.LevelIndex; int slots = ContractBoard.Slots;
        int req = 0;
        req = CtSend(1, uid, () => Net.SendContractAccept(req, uid, id, tier, level, slots));
        Net.SendContractAccept(req, uid, id, tier, level, slots);
    }

    /// <summary>Puts a taken contract back on the board, unstarted, while the board is still open.</summary>
    public void DropAccepted(ContractState c)
    {
        if (!ContractBoardOpen) return;
        var run = CtRun;
        // Nothing is sent unless the contract really was in the accepted list.
        if (!run.accepted.Remove(c)) return;
        Net.SendContractDrop(c.uid);
        // Dropped cards go back on the board only while it holds fewer than BoardSize + 2. A card
        // past that limit leaves both lists.
        if (run.board.Count < ContractBoard.BoardSize + 2) run.board.Add(c);
        _store.MarkDirty();
        MenuSound(UiSound.Back);
    }

    /// <summary>The current reroll price in scrap (escalates per reroll this board).</summary>
    public int RerollPrice => ContractBoard.RerollPrice(CtRun.boardLevel == RunInfo.LevelIndex ? CtRun.boardRerolls : 0);

    public void RerollBoard()
    {
        if (!ContractBoardOpen) return;
        // Refuses while an accept or a reroll is pending, since a reroll replaces the board that
        // an accept reply looks up.
        foreach (var p in _ctRequests.Values) if (p.What == 3 || p.What == 1) { Toast("Waiting for the host - try again in a moment", Color.gray, 3f); return; }
        int req = 0;
        req = CtSend(3, "", () => Net.SendContractReroll(req));
        Net.SendContractReroll(req);
    }

    /// <summary>A host's answer to one of this client's contract packets (what 1 accept / 3 reroll / 4 claim).</summary>
    public void OnContractReply(int req, byte what, bool ok, int value, string reason)
    {
        // Replies for unknown ids are ignored, including late ones for requests that
        // TickContractRequests already expired.
        if (!_ctRequests.TryGetValue(req, out var r)) return;
        _ctRequests.Remove(req);
        var run = CtRun;
        switch (what)
        {
            case 1:
                var c = run.board.Find(x => x.uid == r.Uid);
                if (!ok)
                {
                    // Known host reason codes are turned into text; any other code is shown as
                    // received.
                    string why = reason switch
                    {
                        "closed" => "the board is closed", "full" => "no free slot", "stale" => "the board changed",
                        "rivals off" => "rivals are off in this lobby", "solo" => "needs 2+ players",
                        "dup" => "already taken", _ => reason
                    };
                    Toast("Contract not accepted: " + why, Color.gray, 3f);
                    MenuSound(UiSound.Error);
                    return;
                }
                // The host granted it but the card is no longer on the board, for example after a
                // reroll or class refresh, so a drop is sent to free the host's slot.
                if (c == null) { Net.SendContractDrop(r.Uid); return; } // taken elsewhere; free the slot again
                run.board.Remove(c);
                c.status = Contracts.Active; c.progress = 0; c.level = RunInfo.LevelIndex;
                run.accepted.Add(c);
                // A kind 3 contract starts its chain only when no chain is running, resetting the
                // step, retry flag and story.
                if (c.kind == ContractKind.Chain && run.chain == "") { run.chain = c.chain; run.chainStep = 0; run.chainRetried = false; run.chainStory.Clear(); }
                _ctFlash[c.uid] = Time.unscaledTime;
                var giver = ContractBoard.Giver(c.giver);
                Notify(PopupKind.Contract, "Accepted: " + ContractBoard.Name(c)
                    + (giver != null ? " - " + giver.name + ": \"" + ContractBoard.Line(giver.accept, RunInfo.StableHash(c.uid)) + "\"" : ""), ContractBoard.GiverColor(c.giver));
                MenuSound(UiSound.Confirm); _store.MarkDirty();
                break;
            case 3:
                if (!ok)
                {
                    Toast(reason == "not enough" ? "Not enough " + Scrap.Short + " to reroll" : "Couldn't reroll: " + reason, Color.gray, 3f);
                    MenuSound(UiSound.Error);
                    return;
                }
                // The count goes up before NewBoard, which keeps it, so the next RerollPrice
                // escalates. value is the price paid, and the popup shows only when it is
                // positive.
                run.boardRerolls++;
                NewBoard(reroll: true);
                MenuSound(UiSound.Confirm);
                if (value > 0) Notify(PopupKind.Currency, $"Board rerolled (-{Scrap.Price(value)})", CtGold);
                break;
            case 4:
                var ac = run.contracts.Find(x => x.uid == r.Uid);
                // Replies for a contract that is gone or already claimed are ignored.
                if (ac == null || ac.claimed) return;
                if (!ok)
                {
                    // "paid" records the claim with 0 so it isn't paid twice. Any other refusal is
                    // remembered so RetryClaim stops, and it goes into history once.
                    if (reason == "paid") { ac.claimed = true; Paid(ac, 0); } // the host had already paid it
                    // The host refused the claim: mark it so it stops being asked, and say so once.
                    else { _ctRefused.Add(ac.uid); Notify(PopupKind.Contract, $"The host didn't pay {ContractBoard.Name(ac)} ({reason})", Color.gray); AddHistory(ac, "Not paid", reason, 0); }
                    return;
                }
                ac.claimed = true;
                Paid(ac, value);
                break;
        }
    }

    /// <summary>Level-start bookkeeping: last level's unresolved contracts fail (team ones end void), accepted ones
    /// for another level or class expire, the rest go active.</summary>
    private void ContractsLevelStart(RunSave run)
    {
        foreach (var c in run.contracts)
            if (c.type == "Board" && c.status == Contracts.Active)
            {
                // Kind 2 contracts still active end as status 2 without counting as completed or
                // failed; all others fail.
                if (c.kind == ContractKind.Rival) { c.status = Contracts.Failed; AddHistory(c, "Void", "no result", 0); } // simply ends - nothing completes or fails
                else FailContract(c, "the level ended");
            }
        var keep = new List<ContractState>();
        int expired = 0;
        foreach (var c in run.accepted)
        {
            // Taken contracts whose stamped level differs from the current index expire, as do
            // class contracts for another class.
            if (c.level != RunInfo.LevelIndex) { expired++; continue; } // rolled over without resolving
            if (c.kind == ContractKind.Class && c.cls != CurrentId) { expired++; continue; }
            // Survivors start clean: no progress, no bonus state, unclaimed, doneAt −1.
            c.status = Contracts.Active; c.progress = 0; c.bonusState = 0; c.claimed = false; c.doneAt = -1f;
            keep.Add(c);
        }
        run.accepted.Clear();
        int eps = ExtractionPointCount();
        foreach (var c in keep)
            if (c.obj == "extract" && eps > 0 && c.target > eps) c.target = eps; // can't demand what can't happen
        // The active list is replaced outright, so last level's contracts leave it.
        run.contracts = keep;
        // Per-level caches, backoffs, refusals and the Juggernaut remainder start over.
        _ctKillTimes.Clear(); _ctCopied.Clear(); _ctHavePos = false; _ctScanned.Clear(); _ctClaimRetry.Clear(); _ctPaid.Clear();
        _ctEvQueue.Clear(); _ctRefused.Clear(); _ctJugAcc = 0f;
        if (expired > 0) Notify(PopupKind.Contract, $"{expired} accepted contract{(expired == 1 ? "" : "s")} expired (for another level or class)", Color.gray);
        if (keep.Count > 0) Notify(PopupKind.Contract, $"{keep.Count} contract{(keep.Count == 1 ? "" : "s")} active ({MenuPrompt})", CtGold);
    }

    /// <summary>How many extraction points this level has (an extract objective is capped to it).</summary>
    private static int ExtractionPointCount()
    {
        // The count is read by field name and converted to int. Any failure gives 0, which leaves
        // extract targets uncapped.
        try { var rd = RoundDirector.instance; if (rd == null) return 0; object v = Game.Get<object>(rd, "extractionPoints"); return v == null ? 0 : Convert.ToInt32(v); }
        catch { return 0; }
    }

    /// <summary>Level complete: settle the active board contracts.</summary>
    private void ContractsLevelEnd()
    {
        var run = CtRun;
        // Settles only contracts set up for this level.
        if (run.contractLevel != RunInfo.LevelIndex) return;
        float elapsed = LevelElapsed;
        // Iterates a copy, so changes to run.contracts during settling don't affect the loop.
        foreach (var c in run.contracts.ToArray())
        {
            if (c.type != "Board" || c.status != Contracts.Active) continue;
            switch (c.obj)
            {
                case "speed":
                case "speedall":
                    if (elapsed <= c.target * 60f) CompleteContract(c);
                    else FailContract(c, "out of time");
                    break;
                case "unscathed":
                    // Progress counts damage taken here: with a target of 20, progress 19
                    // completes and 20 fails.
                    if (c.progress < c.target) CompleteContract(c); else FailContract(c, "too much damage");
                    break;
                case "nodeath":
                    CompleteContract(c); // you either escaped alive or you never got this contract
                    break;
                case "cls.survivor":
                    if (c.progress >= c.target) CompleteContract(c); else FailContract(c, "not enough death saves");
                    break;
                default:
                    // Kind 2 is left active. A double-bonus contract that already met its target
                    // completes; anything else still active fails.
                    if (c.kind == ContractKind.Rival) break; // settles from the host's mirror via Paid, not from here
                    if (c.bonus == "double" && c.progress >= c.target) CompleteContract(c); // already met
                    else FailContract(c, "not finished");
                    break;
            }
        }
    }

    /// <summary>Entry point for the few events no level counter covers (never throws to the caller).</summary>
    public void OnContractEvent(string key, float amount, int a, int b)
    {
        // When the "contracts" guard is off, events are ignored. Exceptions go to Guard.Fail
        // instead of the caller.
        if (!Guard.On("contracts")) return;
        try
        {
            if (key == "leveldone") { ContractsLevelEnd(); return; }
            // Juggernaut: fractional amounts add up and count in whole units.
            if (key == "cls.juggernaut") { _ctJugAcc += amount; int whole = Mathf.FloorToInt(_ctJugAcc); if (whole < 1) return; _ctJugAcc -= whole; amount = whole; }
            CEv(key, amount, a, b);
        }
        catch (Exception e) { Guard.Fail("contracts", e); }
    }

    private static bool EndType(string obj)
    {
        // True for objectives settled from the level's outcome rather than from counted events,
        // plus every "rival." objective.
        return obj == "speed" || obj == "speedall" || obj == "unscathed" || obj == "nodeath" || obj == "cls.survivor"
            || obj.StartsWith("rival.", StringComparison.Ordinal);
    }

    /// <summary>Feeds one contract event; events raised while another is being handled queue up (at most
    /// CtEvBurstLimit of them) and run right after it.</summary>
    private void CEv(string key, float amount = 1f, int a = 0, int b = 0)
    {
        // While an event is being handled, new ones queue up to CtEvBurstLimit. Extras are dropped
        // with a single warning.
        if (_ctInEv)
        {
            if (_ctEvQueue.Count < CtEvBurstLimit) _ctEvQueue.Enqueue((key, amount, a, b));
            else Game.WarnOnce("[contracts] too many contract events at once: the extra ones were dropped.");
            return;
        }
        _ctInEv = true;
        try
        {
            CEvOne(key, amount, a, b);
            int handled = 0;
            // The drain is bounded too, and events queued during it count against the same limit.
            while (_ctEvQueue.Count > 0 && handled++ < CtEvBurstLimit)
            {
                var (qKey, qAmount, qA, qB) = _ctEvQueue.Dequeue();
                CEvOne(qKey, qAmount, qA, qB);
            }
            // Anything left over is discarded so it can't run inside some later, unrelated event.
            // An exception also clears the queue, and the finally always lowers the flag so later
            // events aren't all queued.
            _ctEvQueue.Clear();
        }
        catch (Exception e) { Guard.Fail("contracts", e); _ctEvQueue.Clear(); }
        finally { _ctInEv = false; }
    }
}
