/*
 * Runs the local player's progression effects from the game loop and the gear menus: death saves
 * and lethal falls, worn-gear triggers on sprinting, kills, abilities and downed teammates, cursed
 * drops, module sockets, loadouts and the late-join wait. Once-a-level limits work by storing a
 * level index in a field or in the save data and comparing it with RunInfo.LevelIndex. Gear
 * changes follow one pattern: edit _store.Data, set _statsDirty, call MarkDirty and often SaveNow,
 * and set _gearSig to int.MinValue. The fall, gear and late-join ticks are called repeatedly from
 * elsewhere in the class. Kills, saves and ability uses come in through hooks such as GearOnKill
 * and TryDeathSave.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>Sets the local avatar's health directly and tells the other players.</summary>
    private void SetHealthDirect(PlayerAvatar local, int now)
    {
        // With no PlayerHealth nothing happens, and _lastSeenHp is not updated either.
        var ph = local.playerHealth;
        if (ph == null) return;
        try
        {
            // The health field is written directly rather than through a heal or hurt call. The
            // stats manager is then told the value, and in multiplayer the other clients get it
            // along with max health.
            Game.Set(ph, "health", now);
            StatsManager.instance?.SetPlayerHealth(Game.SteamId(local), now, persistent: false);
            var pv = Game.Get<Photon.Pun.PhotonView>(ph, "photonView");
            if (Game.IsMultiplayer() && pv != null)
                pv.RPC("UpdateHealthRPC", Photon.Pun.RpcTarget.Others, now, Game.MaxHealth(ph), false);
        }
        catch (Exception e) { Game.WarnOnce($"Set health failed: {e.GetBaseException().Message}"); }
        // Recorded even when the write above threw, since it sits outside the try.
        _lastSeenHp = now;
    }

    private static bool Allowed(CursedDef d)
    {
        // An empty unlock always passes, asc20 needs a won ascension of 20 or more, and any other
        // unlock value never passes.
        return d.unlock == "" || (d.unlock == "asc20" && Ascension.HighestWon >= 20);
    }

    private void OnCursedDrop(string at)
    {
        // With no cursed kinds defined nothing drops.
        if (Cursed.Count == 0) return;
        var s = _store.Data;
        var have = new HashSet<string>();
        foreach (var i in s.inventory)
            if (Cursed.Is(i)) have.Add(i.cursed);
        // Prefer something you don't already own; unlocked kinds only.
        var pool = new List<CursedDef>();
        foreach (var d in Cursed.All) if (!have.Contains(d.id) && Allowed(d)) pool.Add(d);
        // If every unlocked kind is already owned, duplicates are allowed: owning both of two
        // unlocked kinds makes this second pass offer both again.
        if (pool.Count == 0) foreach (var d in Cursed.All) if (Allowed(d)) pool.Add(d);
        // Still empty means no kind is unlocked, so nothing drops.
        if (pool.Count == 0) return;
        // A fresh Random picks the kind and is passed to Cursed.Make for the item's own rolls.
        var rng = new System.Random();
        var def = pool[rng.Next(pool.Count)];
        var item = Cursed.Make(rng, def);
        // freeValue is set from the gross salvage value before the item is handed over.
        item.freeValue = SalvageCalc.Gross(item);
        GiveGear(item, "boss");
        Plugin.Log.LogInfo($"[cursed] dropped for you: {def.name} ({Gear.SlotName(def.slot)}).");
        Notify(PopupKind.Loot, $"CURSED DROP: {def.name} - {def.benefit} But: {def.curse}", Cursed.Text, "cursed");
        Banner($"CURSED: {def.name.ToUpperInvariant()}", Cursed.Text, 5f);
        MenuSound(UiSound.Error);
        // Mark the drop spot with a beam.
        if (Cursed.TryParsePos(at, out var spot)) ClassFx.Beam(spot, 14f, Cursed.Frame);
    }

    /// <summary>The cursed item currently worn in another slot, if any (besides <paramref name="except"/>).</summary>
    private GearItem OtherCursedWorn(GearItem except)
    {
        // Matches by reference, so except must be the same GearItem object held in the save data.
        foreach (var i in _store.Data.EquippedItems())
            if (i != except && Cursed.Is(i)) return i;
        return null;
    }

    private void AskEquipCursed(GearItem g, Action equip)
    {
        // def is null for an unknown cursed id, and the flavor line is then left out.
        var def = Cursed.Def(g.cursed);
        var other = OtherCursedWorn(g);
        var text = Cursed.Describe(g)
            + (def != null && def.flavor != "" ? $"\n\n<color=#9a9ca0><i>\"{def.flavor}\"</i></color>" : "")
            + (other != null ? $"\n\n<color=#ffd75a>This takes off {other.name}: only one cursed item can be worn at a time.</color>" : "")
            + "\n\n<color=#9a9ca0>You can take it off again at any time.</color>";
        // The equip action is only passed to the confirm dialog; this method never equips anything
        // itself.
        AskConfirm($"EQUIP {g.name.ToUpperInvariant()}?", text, "Equip", equip);
    }

    /// <summary>At most one cursed item worn: keep the first found, drop any extra (migration safety net).</summary>
    private void EnforceOneCursed()
    {
        // Slots are scanned in array order. The lowest-numbered slot holding a cursed item keeps
        // it, and every later cursed slot is emptied with a toast.
        var slots = _store.Data.equipped;
        bool kept = false;
        for (int i = 0; i < slots.Length; i++)
        {
            var eq = _store.Data.FindItem(slots[i]);
            if (!Cursed.Is(eq)) continue;
            if (kept) { slots[i] = ""; _store.MarkDirty(); _statsDirty = true; Toast($"Only one cursed item at a time: {eq.name} taken off", Cursed.Text, 3f); }
            kept = true;
        }
    }

    private bool TryHealPercent(float pct)
    {
        var local = Game.LocalPlayer();
        // Returns false without healing when there is no health component or Iron Bodies is on;
        // TryDeathSave relies on that result.
        if (local?.playerHealth == null || Difficulty.IronBodies) return false;
        // pct is a percent of max health, clamped to 0..100 and rounded: 35 on a 120 max gives 42.
        var heal = Mathf.RoundToInt(Game.MaxHealth(local.playerHealth) * Mathf.Clamp(pct, 0f, 100f) / 100f);
        // The heal is handed to the HealAfter coroutine with 0.8f, so true means a heal was
        // started, not that it was applied.
        StartCoroutine(HealAfter(local, heal, 0.8f));
        return true;
    }

    /// <summary>
    /// Death-save charges spent on the current level. A move to an earlier level, or a different
    /// save, starts the count over.
    /// </summary>
    private int DeathSavesUsedThisLevel
    {
        get
        {
            var s = _store.Data;
            var idx = RunInfo.LevelIndex;
            // The stored level differs from the current one, so the code decides here whether the
            // used count carries over.
            if (s.deathSavesLevel != idx)
            {
                // Forward means this same save object was seen before and the level index went up.
                // With a stored level of 3, a move to 4 on the same save keeps the used count; a
                // move to 2, or a newly loaded save, resets it.
                bool forward = ReferenceEquals(_deathSavesTagged, s) && idx > s.deathSavesLevel;
                // -1 marks a count not yet tied to a level, and it is adopted without a reset.
                if (s.deathSavesLevel != -1 && !forward) s.deathSavesUsed = 0;
                s.deathSavesLevel = idx;
            }
            // This getter writes to the save data, so reading it is what ties the count to the
            // current level and save.
            _deathSavesTagged = s;
            return s.deathSavesUsed;
        }
    }

    private int DeathSavesLeft
    {
        get
        {
            // Charges are the floored DeathSaves stat plus _notTodaySaves, minus those used this
            // level, minus Ascension.BossLevelSaves on boss levels, and never below zero. With a
            // stat of 5.7, 1 extra, 2 used and no boss: 5 + 1 - 2 = 4.
            int banked = Mathf.Max(0, Mathf.FloorToInt(_stats[Stat.DeathSaves]) + _notTodaySaves
                - DeathSavesUsedThisLevel - (Bosses.IsBossLevel(RunInfo.LevelIndex) ? Ascension.BossLevelSaves : 0));
            // Hardcore caps the charges at one save's cost minus what was used, so with SaveCost 2
            // and 2 used the 4 above drops to 0.
            if (Difficulty.Hardcore) banked = Mathf.Min(banked, Mathf.Max(0, Difficulty.SaveCost - DeathSavesUsedThisLevel));
            // Integer division turns charges into whole saves: 4 charges at cost 2 is 2 saves, and
            // 3 charges is 1.
            return banked / Difficulty.SaveCost;
        }
    }

    /// <summary>
    /// Spends a death save; each one costs <see cref="Difficulty.SaveCost"/> charges. With none left,
    /// the team's Second Wind boon covers the level once.
    /// </summary>
    /// <param name="source">what killed us ("enemy" or "fall")</param>
    private bool TryDeathSave(string source)
    {
        bool wind = false;
        // Each read of DeathSavesLeft also runs the level bookkeeping in DeathSavesUsedThisLevel.
        if (DeathSavesLeft <= 0)
        {
            // Out of personal saves: a Second Wind, if the team started with one, covers the level once.
            int li = RunInfo.LevelIndex;
            // Second Wind is refused when the run lacks it, when RunShape records it as used on
            // this level, or when this client used it here. The send tells the others it was
            // taken.
            if (!RunShape.Has("second_wind") || RunShape.Cur.SecondWindLevel == li || _windLevel == li) return false;
            wind = true; _windLevel = li; Net.SendSecondWind(li);
        }
        var s = _store.Data;
        // Second Wind spends no charges, while a normal save spends a full SaveCost.
        if (wind) { } else { s.deathSavesUsed += Difficulty.SaveCost; }
        // Survivor's cap_never heal fires once a level. The level is only marked when
        // TryHealPercent actually started a heal.
        if (_neverDieLevel != RunInfo.LevelIndex && ClassStat("survivor.cap_never") > 0f && TryHealPercent(ClassStat("survivor.cap_never")))
            _neverDieLevel = RunInfo.LevelIndex;
        // The window is 2.5 s plus save_window clamped to 0..5, so 2.5 to 7.5 s; ResolveFall
        // checks it.
        _invulnUntil = Time.time + 2.5f + Mathf.Clamp(_stats.Custom("survivor.save_window"), 0f, 5f);
        // The class, perk and gear save hooks then run; GearOnDeathSave adds attunement and any
        // save stun.
        OnDeathSave();
        PerkOnDeathSave();
        GearOnDeathSave(Game.LocalPlayer());
        CEv("deathsave", 1, 0, 0);
        // Read after spending, so the toast shows what remains.
        int left = DeathSavesLeft;
        Toast(wind ? "Second Wind! The team's run boon saved you (once a level)"
            : source == "fall" ? $"Death save! Caught your fall ({left} left this level)"
            : $"Death save! ({left} left this level)", new Color(1f, 0.85f, 0.30f), 3f);
        MenuSound(UiSound.Confirm);
        _store.MarkDirty();
        _store.SaveNow(); // a crash mid-level must not refund the charge
        Plugin.Log.LogInfo($"Death save used ({source}); {left} left this level.");
        OnDeathSaveUsed();
        return true;
    }

    /// <summary>
    /// Lethal falls: once the body sinks below the band, the fall is resolved once, and re-armed
    /// when the body is back above it.
    /// </summary>
    private void TickFallGuard(PlayerAvatar local)
    {
        // With lethal falls off, or outside a level, the guard stays armed so a later fall is
        // still caught.
        if (!Plugin.Cfg.LethalFalls.Value || !Game.InLevel()) { _fallHandled = false; return; }
        float y = local.transform.position.y;
        if (y > -50f) { _fallHandled = false; return; }   // back above the band: re-arm for the next fall
        if (_fallHandled) return;
        // Between -90 and -50 the body is still falling; nothing happens until it passes -90.
        if (y > -90f) return;
        var ph = local.playerHealth;
        // A dead body, or a moment when the game ignores hurt, returns without setting
        // _fallHandled, so the fall is checked again on the next tick.
        if (ph == null || !Game.IsAlive(local)) return;
        if (GameIgnoresHurt(local, ph)) return;
        // Set before resolving, so a fall is handled at most once until the body is back above
        // -50.
        _fallHandled = true;
        ResolveFall(ph);
    }

    /// <summary>
    /// Resolves a fall: a death save if any is banked, else Feather-Fall, else the fall itself.
    /// </summary>
    private void ResolveFall(PlayerHealth ph)
    {
        // Inside the window from a recent death save the fall does nothing. Because _fallHandled
        // is already set, it is not retried until the guard re-arms.
        if (Time.time < _invulnUntil) return;
        int hp = Game.Health(ph);
        // A save leaves the player at 1 health: at 80 health it deals 79, and at 1 health it deals
        // nothing. Without a save, a true AttrFeatherFall ends it; otherwise the hurt equals the
        // full health.
        if (TryDeathSave("fall")) { if (hp > 1) SelfHurt(ph, hp - 1); }
        else if (AttrFeatherFall(ph, hp)) return;   // attribute feather: negates the fall's terminal damage
        else SelfHurt(ph, hp);
    }

    /// <summary>
    /// Whether the game is ignoring damage right now: its own invincibility timer, a death it has
    /// already called, god mode, or any game state other than the main one. A hit in any of those
    /// changes nothing, so it shouldn't spend a save.
    /// </summary>
    private static bool GameIgnoresHurt(PlayerAvatar local, PlayerHealth ph)
    {
        if (Game.Get(ph, "invincibleTimer", 0f) > 0f || Game.Get(local, "deadSet", false) || Game.Get(ph, "godMode", false)) return true;
        var gd = GameDirector.instance;
        // With no GameDirector instance the state check is skipped and the hit counts.
        return gd != null && gd.currentState != GameDirector.gameState.Main;
    }
    private void SelfHurt(PlayerHealth ph, int amount)
    {
        // Zero or negative amounts are ignored, which covers the hp - 1 case at 1 health.
        if (amount <= 0) return;
        // _selfHurt marks the Hurt call as coming from here, and finally clears it even if Hurt
        // throws.
        _selfHurt = true;
        try { ph.Hurt(amount, false, -1); }
        catch (Exception e) { Game.WarnOnce($"Fall damage failed: {e.GetBaseException().Message}"); }
        finally { _selfHurt = false; }
    }

    /// <summary>
    /// Gear effect totals are read by key from _stats' custom values.
    /// </summary>
    private float GearStat(string key) => _stats.Custom(key);

    private void TickGear(PlayerAvatar local)
    {
        // A dead player resets the sprint edge and both curse movement locks, and no gear or curse
        // effect runs.
        if (!Game.IsAlive(local)) { _gearWasSprinting = false; _curseNoJump = _curseNoCrouch = false; return; }
        TickCurses(local);
        float now = Time.time;
        var pc = PlayerController.instance;
        bool sprinting = pc != null && Game.Get(pc, "sprinting", false);
        // Only the rising edge of sprinting restarts the timer, so a held sprint keeps its start
        // time.
        if (sprinting && !_gearWasSprinting) _sprintStart = now;
        _gearWasSprinting = sprinting;

        // Featherlight: the first seconds of each sprint drain no stamina.
        float ff = GearStat("gear.featherlight");
        // The free window is the featherlight value clamped to 0..4 s, so 2.5 means no drain for
        // the first 2.5 s of each sprint. _featherFree keeps the result for the rest of the class.
        _featherFree = ff > 0f && sprinting && now - _sprintStart < Mathf.Clamp(ff, 0f, 4f);
        if (_featherFree) _stats.AddDyn(Stat.StaminaDrain, -100f);
        // Rocket boots: +jump force while sprinting
        float rocket = GearStat("gear.rocket");
        // Applied only while sprinting, capped at 40.
        if (rocket > 0f && sprinting) _stats.AddDyn(Stat.JumpForce, Mathf.Clamp(rocket, 0f, 40f));

        // Valuable courier: +move speed while carrying a valuable; the held object is checked every 0.25 s.
        float carry = GearStat("gear.carry_speed");
        if (carry > 0f)
        {
            // Between checks the cached _holdingValuable is reused, so the bonus can lag a grab or
            // drop by up to 0.25 s.
            if (now >= _nextHoldCheck)
            {
                _nextHoldCheck = now + 0.25f;
                var pg = PhysGrabber.instance;
                // Only an object carrying a ValuableObject component counts.
                var held = pg != null && Game.Get(pg, "grabbed", false) ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject") : null;
                _holdingValuable = held != null && held.GetComponent<ValuableObject>() != null;
            }
            // One bonus, clamped to 0..20, goes to both walk and sprint speed.
            if (_holdingValuable) { float bonus = Mathf.Clamp(carry, 0f, 20f); _stats.AddDyn(Stat.MoveSpeed, bonus); _stats.AddDyn(Stat.SprintSpeed, bonus); }
        }

        // Air speed: a sharp upward kick while vertical motion is still under way grants a brief speed burst
        float air = GearStat("gear.air_speed");
        if (air > 0f && pc != null)
        {
            var rb = Game.Get<Rigidbody>(pc, "rb");
            if (rb != null)
            {
                // _airImpulseVy is a smoothed vertical speed that moves 20% toward the current
                // value each tick; _prevVy is the last tick's raw value.
                float vy = rb.linearVelocity.y;
                // The burst fires when the smoothed speed is above 0.6 in either direction and vy
                // rose by more than 3 since the last tick. Smoothed 1.0, previous 0.5 and now 4.0
                // gives a rise of 3.5, which fires it.
                if (Mathf.Abs(_airImpulseVy) > 0.6f && vy - _prevVy > 3f)
                { float bonus = Mathf.Clamp(air, 0f, 30f); AddSelfDyn(Stat.MoveSpeed, bonus, 1.5f); AddSelfDyn(Stat.SprintSpeed, bonus, 1.5f); }
                // Updated after the test, so the kick being tested is not yet part of the
                // smoothing.
                _airImpulseVy = Mathf.Lerp(_airImpulseVy, vy, 0.2f); _prevVy = vy;
            }
        }

        // Everything below runs at most every 0.5 s; returning here skips only RollDie and
        // Vigilant.
        if (now < _nextVigil) return;
        _nextVigil = now + 0.5f;
        // RollDie returns at once after this level's roll, so calling it here only matters while
        // no roll has happened.
        if (Game.InLevel()) RollDie();

        // Vigilant: +move speed while enemies are within 8 m (once a level)
        float vig = GearStat("gear.vigilant");
        // Vigilant triggers once a level, on the first living enemy found within 8 m (squared
        // distance 64), for 3 s.
        if (vig > 0f && _vigilLevel != RunInfo.LevelIndex && Game.InLevel())
        {
            foreach (var e in Game.LivingEnemies())
                if ((e.transform.position - local.transform.position).sqrMagnitude <= 8 * 8)
                { _vigilLevel = RunInfo.LevelIndex; float bonus = Mathf.Clamp(vig, 0f, 30f); AddSelfDyn(Stat.MoveSpeed, bonus, 3f); AddSelfDyn(Stat.SprintSpeed, bonus, 3f); Toast("Vigilant!", new Color(0.6f, 0.9f, 1f), 3f); break; }
        }
    }

    private void GearOnLevelStart()
    {
        // Clears sprint and carry state so none of it carries over from the last level.
        _sprintStart = -1f; _gearWasSprinting = false; _holdingValuable = false;
        RollDie();
    }

    /// <summary>The Gambler's Die: once a level, one effect on the body doubles and another halves.</summary>
    private void RollDie()
    {
        var s = _store.Data;
        // dieLevel is kept in the save data, so the roll for a level is remembered with it.
        if (s.dieLevel == RunInfo.LevelIndex) return;
        // Picks are keyed uid#index, so the die works across any number of items rather than four fixed slots.
        bool die = false;
        var pool = new List<string>();
        foreach (var g in s.EquippedItems())
        {
            if (GearX.Has(g, "gear.die")) die = true;
            // Only lines that map to a stat (StatIndex 0 or more) can be picked.
            for (int k = 0; k < g.effects.Length; k++) if (g.effects[k].StatIndex >= 0) pool.Add($"{g.uid}#{k}");
        }
        // If no die is worn, or there are fewer than two lines, nothing is recorded and the next
        // call tries again.
        if (!die || pool.Count < 2) return;
        var r = new System.Random();
        s.dieLevel = RunInfo.LevelIndex;
        // b is drawn from one fewer slot and shifted past a, so the two picks always differ. With
        // 5 lines and a = 2, b = 2 becomes 3 and b = 1 stays 1.
        int a = r.Next(pool.Count), b = r.Next(pool.Count - 1); if (b >= a) b++;
        s.dieUp = pool[a]; s.dieDown = pool[b];
        _statsDirty = true;
        _store.MarkDirty();
        Notify(PopupKind.Loot, "Gambler's Die rolled: one gear line doubled, one halved this level", new Color(1f, 0.74f, 0.22f));
    }

    /// <summary>A vendor ability was spent.</summary>
    private void GearOnAbilityUsed()
    {
        // The echo curse's noise is scaled by the curse value and sent from the player's position.
        float noisy = Curse("echo");
        var me = Game.LocalPlayer();                            // echo curse: using an ability makes noise
        if (noisy > 0f && me != null) Net.SendClassAction(ClassHost.Act.CurseNoise, me.transform.position, new[] { 14f * noisy });

        // Charged: the first shop ability each level refunds 30% of its cooldown timer
        if (GearStat("gear.charged") > 0f && _chargedLevel != RunInfo.LevelIndex && _cooldownEnd > Time.time)
        { _chargedLevel = RunInfo.LevelIndex; _cooldownEnd -= CooldownSeconds() * 0.30f; }
        // Charged, just above, moves the cooldown end earlier by 30% of CooldownSeconds() only
        // while a cooldown is running, so a 20 s cooldown ends 6 s sooner. Chrono Core is tracked
        // apart from Charged, so both can fire on the same first use.
        if (GearStat("gear.free_first") > 0f && _freeFirstLevel != RunInfo.LevelIndex)
        { _freeFirstLevel = RunInfo.LevelIndex; RefundCharge(); Toast("Chrono Core: that one was free", new Color(1f, 0.74f, 0.22f), 3f); }
    }
    private void GearOnKill(PlayerAvatar local)
    {
        // Each kill gives 1 attunement point before the kill effects run.
        AttuneAdd(1);
        // Siphon restores a percent of EnergyStart, capped at EnergyStart: 10 with a maximum of
        // 100 adds 10 energy.
        float siphon = Mathf.Clamp(GearStat("gear.siphon"), 0f, 25f);
        var pc = PlayerController.instance;
        if (siphon > 0f && pc != null)
        {
            float max = Game.Get<float>(pc, "EnergyStart");
            Game.Set(pc, "EnergyCurrent", Mathf.Min(max, Game.Get<float>(pc, "EnergyCurrent") + max * siphon / 100f));
        }
        // Leech Coil heals each other living player within 6 m by the rounded value. It never
        // heals the killer and is off under Iron Bodies.
        int leech = Mathf.RoundToInt(Mathf.Clamp(GearStat("gear.kill_heal"), 0f, 10f));
        if (leech > 0 && !Difficulty.IronBodies)
            foreach (var o in Game.Players())
                if (o != null && o != local && Game.IsAlive(o) && o.playerHealth != null &&
                    (o.transform.position - local.transform.position).sqrMagnitude <= 6 * 6)
                {
                    Game.HealOther(o.playerHealth, leech);
                    Net.SendHealNotice(o, leech, HealKind.Instant, "Leech Coil", false);
                }
    }
    private void GearOnDeathSave(PlayerAvatar me)
    {
        // A death save gives 5 attunement points, five times a kill.
        AttuneAdd(5);
        float stun = Mathf.Clamp(GearStat("gear.save_stun"), 0f, 3f);
        // The stun is clamped to 0..3 and sent as an enemy effect at the player's position.
        if (stun > 0f && me != null) Net.SendEnemyEffect(me.transform.position, 4, 0, stun, 0f, 0f);
    }
    private void GearOnDodged()
    {
        // Like the save stun, but clamped to 0..2 and sent with a different effect kind.
        float stun = Mathf.Clamp(GearStat("gear.dodge_stun"), 0f, 2f);
        var me = Game.LocalPlayer();
        if (stun > 0f && me != null) Net.SendEnemyEffect(me.transform.position, 3, 0, stun, 0f, 0f);
    }
    private void GearOnTeammateDown(PlayerAvatar who)
    {
        var me = Game.LocalPlayer();
        float bell = Mathf.Clamp(GearStat("gear.bell"), 0f, 4f);
        // The bell rings once a level, for a teammate who goes down within 10 m while the local
        // player is alive in a level.
        if (bell <= 0 || me == null || who == me || !Game.IsAlive(me) || _bellLevel == RunInfo.LevelIndex || !Game.InLevel()) return;
        if ((who.transform.position - me.transform.position).sqrMagnitude > 10 * 10) return;
        _bellLevel = RunInfo.LevelIndex;
        Net.SendEnemyEffect(who.transform.position, 6, 0, bell, 0f, 0f);
        Toast("Shepherd's Bell rang", new Color(1f, 0.85f, 0.4f), 3f);
    }

    /// <summary>Attunement: worn gear levels up with use (kills/survival), each rank a real upgrade.</summary>
    private void AttuneAdd(int points)
    {
        if (points <= 0) return;
        var s = _store.Data;
        // Points are scaled by the attunement speed setting, clamped to 0..5, and rounded. 5
        // points at 1.5 gives 8, while 1 point at 0.4 rounds to 0 and changes nothing.
        int gain = Mathf.RoundToInt(points * Mathf.Clamp(Plugin.Cfg.AttunementSpeed.Value, 0f, 5f));
        if (gain <= 0) return;
        bool changed = false;
        foreach (var g in s.EquippedItems())
        {
            int before = GearX.Tier(g);
            // Every worn item gains the same amount, capped at 9999.
            g.attune = Mathf.Min(g.attune + gain, 9999);
            int after = GearX.Tier(g);
            changed = true;
            if (after > before)
            {
                // The hidden affix is rolled on reaching tier 1 or above if the item has none yet,
                // so skipping a tier still rolls it.
                if (after >= 1 && g.hidden.Length == 0) RollHidden(g);
                // TierNames starts at tier 1, hence after - 1.
                Notify(PopupKind.Loot, $"{g.name} is {GearX.TierNames[after - 1]}! {GearMilestoneText(after)}", new Color(1f, 0.85f, 0.35f));
                _gearFlash[g.uid] = Time.unscaledTime;
                MenuSound(UiSound.Confirm);
                _statsDirty = true;
            }
        }
        if (changed) { _store.MarkDirty(); _gearSig = int.MinValue; }
    }

    /// <summary>
    /// Tier 3 and above share the last message.
    /// </summary>
    private static string GearMilestoneText(int tier) => tier switch
    { 1 => "A hidden affix appears.", 2 => "Its strongest affix gets +25%.", _ => "Base stat +25%, and it's never auto-salvaged." };

    private static void RollHidden(GearItem it)
    {
        // one extra affix the item doesn't already have, seeded from the item's uid
        int si = Plugin.Rpg.SlotIndex(it.slot);
        // An item whose slot is unknown gets no hidden affix.
        if (si < 0) return;
        var pool = new List<AffixDef>(Plugin.Rpg.slots[si].affixes);
        // Stats the item already rolls are removed, compared case-insensitively, so the hidden
        // affix never repeats one of them.
        pool.RemoveAll(a => Array.Exists(it.effects, e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
        if (pool.Count == 0) return;
        var r = new System.Random(it.uid.GetHashCode());
        var a = pool[r.Next(pool.Count)];
        // The value is a uniform roll between the affix's min and max, times the rarity
        // multiplier, then halved. A 2..6 affix rolling its midpoint with a 1.2 multiplier gives 4
        // × 1.2 × 0.5 = 2.4.
        float v = (float)((a.min + (a.max - a.min) * r.NextDouble()) * Gear.Rarity(it.rarity).mult * 0.5);
        // Affixes whose max is 1.5 or more in size are rounded to whole numbers, so 2.4 becomes 2;
        // smaller ones are rounded to two decimals.
        v = Mathf.Abs(a.max) >= 1.5f ? Mathf.Round(v) : (float)Math.Round(v, 2);
        // A value that rounds to zero becomes 1 or -1, following the sign of max.
        if (v == 0) v = a.max >= 0 ? 1 : -1;
        // Replaces any hidden affix, then passes it to ClassDatabase.ResolveAll with a label
        // naming the item.
        it.hidden = new[] { new EffectDef { stat = a.stat, value = v } };
        ClassDatabase.ResolveAll("gear " + it.name, it.hidden);
    }

    /// <summary>Universal Data Core: add one module to the bag (used by drops and for brand-new characters).</summary>
    public void AddModule(string id, string source)
    {
        var m = GearX.Module(id);
        // An unknown module id is dropped with no notice.
        if (m == null) return;
        var bag = _store.Data.moduleBag;
        // When the bag is full the module is lost with a notice, and the bag never grows past
        // GearX.BagSize.
        if (bag.Count >= GearX.BagSize) { Notify(PopupKind.Loot, $"Module bag full: {m.name} was lost", Bad); return; }
        bag.Add(id); _store.MarkDirty();
        Notify(PopupKind.Loot, $"Module: {m.name} ({source})", new Color(0.55f, 0.85f, 1f));
    }

    private void RollModuleDrop(float chance, string source)
    {
        // chance is a percent: with 25, a drop happens when Random.value is below 0.25.
        if (UnityEngine.Random.value * 100f >= chance) return;
        var pool = new List<GearModuleDef>(GearX.AllModules);
        if (Elements.On && UnityEngine.Random.value < 0.35f)    // bias toward the run's element while it's on
        {
            // While elements are on, 35% of rolls offer only ids ending in _mod, as long as at
            // least one exists.
            var tagged = pool.FindAll(x => x.id.EndsWith("_mod", StringComparison.Ordinal));
            if (tagged.Count > 0) pool = tagged;
        }
        if (pool.Count > 0) AddModule(pool[UnityEngine.Random.Range(0, pool.Count)].id, source);
    }

    private void ModulesBackToBag(GearItem g)
    {
        // Each filled socket goes back to the bag while there is room; otherwise its module is
        // lost with a notice. The socket is emptied either way, and nothing is saved or marked
        // dirty here.
        for (int i = 0; i < g.modules.Length; i++) if (!string.IsNullOrEmpty(g.modules[i]))
        {
            if (_store.Data.moduleBag.Count < GearX.BagSize) _store.Data.moduleBag.Add(g.modules[i]);
            else Notify(PopupKind.Loot, $"Module bag full: {GearX.Module(g.modules[i])?.name ?? "a module"} was lost", Bad);
            g.modules[i] = "";
        }
    }

    public void SlotModule(GearItem g, int socket, string id)
    {
        var bag = _store.Data.moduleBag;
        // Rejects a socket out of range, a socket already filled, or an id not in the bag.
        if (socket < 0 || socket >= g.modules.Length || g.modules[socket] != "" || !bag.Contains(id)) { MenuSound(UiSound.Error); return; }
        // Remove takes out one copy, so duplicate modules in the bag stay.
        bag.Remove(id); g.modules[socket] = id;
        _statsDirty = true; _store.MarkDirty(); _store.SaveNow(); _gearSig = int.MinValue;
        _gearFlash[g.uid] = Time.unscaledTime;
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Loot, $"Slotted {GearX.Module(id)?.name} into {g.name}", new Color(0.55f, 0.85f, 1f));
    }

    /// <summary>Takes a module out of its socket for a fee and puts it back in the bag.</summary>
    public void RemoveModule(GearItem g, int socket)
    {
        // An empty or out-of-range socket does nothing and costs nothing.
        if (socket < 0 || socket >= g.modules.Length || g.modules[socket] == "") return;
        // The bag is checked before buying, so no fee is asked when the module could not go back.
        if (_store.Data.moduleBag.Count >= GearX.BagSize) { Toast("Your module bag is full", Bad, 3f); MenuSound(UiSound.Error); return; }
        // Only the uid is captured. The action passed to Buy finds the item again and re-checks
        // the socket before moving the module.
        string uid = g.uid;
        Buy("moduleremove", $"remove module from {g.name}", Plugin.Cfg.ModuleRemoveCost.Value, () =>
        {
            var gi = _store.Data.FindItem(uid);
            if (gi == null || socket >= gi.modules.Length || gi.modules[socket] == "") return;
            _store.Data.moduleBag.Add(gi.modules[socket]); gi.modules[socket] = "";
            _statsDirty = true; _store.MarkDirty(); _store.SaveNow(); _gearSig = int.MinValue;
        });
    }

    public void CraftModule(string chosen)  // null = random module
    {
        // The cost is a four-entry array, matched index by index with Parts below.
        var cost = chosen == null ? ModuleRandomCost : ModuleChosenCost;
        // Crafting needs the crafting parts setting on and enough of every part.
        if (!Plugin.Cfg.CraftingParts.Value || !CanAfford(cost)) { Toast("Not enough parts", Color.gray, 3f); MenuSound(UiSound.Error); return; }
        if (_store.Data.moduleBag.Count >= GearX.BagSize) { Toast("Your module bag is full", Bad, 3f); MenuSound(UiSound.Error); return; }
        string id = chosen ?? "";
        // A null choice picks uniformly from all modules; if none are defined, nothing is spent.
        if (id == "") { var all = new List<GearModuleDef>(GearX.AllModules); if (all.Count == 0) return; id = all[UnityEngine.Random.Range(0, all.Count)].id; }
        // Each of the four part counts is reduced by its cost before the module is added.
        var parts = Parts; for (int i = 0; i < 4; i++) parts[i] -= cost[i];
        AddModule(id, "crafted");
        _store.SaveNow();
        MenuSound(UiSound.Confirm);
    }

    /// <summary>True when switching loadouts is allowed right now (outside a level, or while the shop is open).</summary>
    public static bool LoadoutSwapAllowed => !Game.InLevel() || Shop.OpenNow;

    private GearLoadout LoadoutAt(int i)
    {
        // Pads the list to at least three loadouts, named Loadout 1, 2 and 3, before indexing.
        var ls = _store.Data.loadouts; while (ls.Count < 3) ls.Add(new GearLoadout { name = $"Loadout {ls.Count + 1}" }); return ls[i];
    }

    public void SaveLoadout(int i)
    {
        // The equipped uids are cloned, so later equip changes leave the saved loadout as it was.
        var ls = LoadoutAt(i); ls.uids = (string[])_store.Data.equipped.Clone(); _store.MarkDirty(); _store.SaveNow();
        MenuSound(UiSound.Confirm); Notify(PopupKind.Other, $"{ls.name} saved");
    }

    public void ApplyLoadout(int i)
    {
        if (!LoadoutSwapAllowed) { Toast("Loadouts swap in the truck or the shop, not mid-level", Bad, 3f); MenuSound(UiSound.Error); return; }
        var s = _store.Data; var ls = LoadoutAt(i);
        // An empty loadout is refused rather than unequipping everything.
        if (ls.uids.Length == 0) { Toast($"{ls.name} is empty - save one first", Color.gray, 3f); MenuSound(UiSound.Error); return; }
        int missing = 0;
        for (int k = 0; k < s.equipped.Length; k++)
        {
            // Slots past the loadout's length are emptied. A uid no longer in the inventory is
            // counted as gone and its slot left empty, so one missing item shows "(1 item gone)".
            string u = k < ls.uids.Length ? ls.uids[k] : "";
            if (u != "" && s.FindItem(u) == null) { missing++; u = ""; }
            s.equipped[k] = u;
        }
        // only one cursed item at a time
        EnforceOneCursed();
        _statsDirty = true; _store.MarkDirty(); _store.SaveNow(); _gearSig = int.MinValue;
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Other, $"{ls.name} equipped{(missing > 0 ? $" ({missing} item{(missing == 1 ? "" : "s")} gone)" : "")}");
    }
    /// <summary>Public entry for the manager's welcome packet: start waiting for the world.</summary>
    public void OnLateJoinWelcome(int where)
    {
        // Resets all late-join state so TickLateJoinJoiner starts a fresh wait from now.
        _ljJoining = true; _ljSince = Time.unscaledTime; _ljNextAsk = 0f; _ljAsks = 0; _ljToldSlow = false;
        StartUnstickWatch("a late join", 180f);
        // where 2 is mid-level, 1 is the shop, and any other value is the truck.
        Plugin.Log.LogInfo($"[late join] joined {(where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck")}: building the scene.");
    }

    /// <summary>Joiner's part of the late join: wait for the scene on the main thread, signal it ready.</summary>
    private void TickLateJoinJoiner()
    {
        if (!_ljJoining) return;
        float wait = Time.unscaledTime - _ljSince;
        // The wait gives up after 5 s when ForceWaitTimeouts is on, and otherwise after
        // 150 seconds.
        if (wait > (Plugin.Cfg.ForceWaitTimeouts.Value ? 5f : 150f))
        {
            // The scene never finished. Stop waiting: nothing of this mod's depends on it any more.
            _ljJoining = false;
            Plugin.Log.LogWarning($"[late join] stopped waiting for the level to build after {wait:0} s; nothing of RepoRPG's waits on it any more.");
            return;
        }
        // Ready = the level is generated, the game is in its main state, and the local player exists.
        var lg = LevelGenerator.Instance;
        bool generated = lg != null && Game.Get(lg, "Generated", false);
        // Any exception while reading the game state counts as not live.
        bool live = false; try { var gd = GameDirector.instance; live = gd != null && gd.currentState == GameDirector.gameState.Main; } catch { }
        // Ready is reported once, then StartJoinWatch takes over the later steps.
        if (generated && live && Game.LocalPlayer() != null)
        {
            _ljJoining = false;
            Net.SendLateJoinReady();
            Plugin.Log.LogInfo($"[late join] step 1/4: scene built after {wait:0.0} s.");
            StartJoinWatch();
            return;
        }
        // While the level isn't generated, ask the host for the level modules every few seconds, up to 8 times.
        if (lg != null && !generated && wait > 3f && _ljAsks < 8 && Time.unscaledTime >= _ljNextAsk && !LateJoinHost.OtherModInstalled)
        { _ljAsks++; _ljNextAsk = Time.unscaledTime + 4f; Net.SendLateJoinNeedModules(); }
        // The slow-build warning and toast fire once per join, after 40 s, or after 2 s with
        // ForceWaitTimeouts on.
        if (wait > (Plugin.Cfg.ForceWaitTimeouts.Value ? 2f : 40f) && !_ljToldSlow)
        {
            _ljToldSlow = true;
            // The level module count is only for the log; if the lookup fails it stays 0.
            int mods = 0; try { mods = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Length; } catch { }
            Plugin.Log.LogWarning($"[late join] the level is taking long to build here ({wait:0} s): {mods} level modules here, generated: {generated}, game state live: {live}" + (LateJoinHost.OtherModInstalled ? $"; joining is handled by {LateJoinHost.OtherModName}, which rebuilds the level from the room." : "."));
            Toast("Still building the level... if it doesn't load, leave and join again in the truck or shop.", Color.white, 8f);
        }
    }
}
