/*
 * Applies the local player's gear effects, reacts to gameplay events, and handles gear attunement,
 * modules, loadouts and the client side of a late join. TickGear runs timed checks that add stat
 * bonuses from worn gear. The hooks react to level start, ability casts, kills, death saves,
 * dodges and downed teammates. Once-per-level effects store RunInfo.LevelIndex in a field and skip
 * when it already matches. Changes to gear set _statsDirty, mark the store dirty and reset
 * _gearSig to int.MinValue. For a late join, OnLateJoinWelcome starts TickLateJoinJoiner, which
 * calls StartJoinWatch once the scene is live, and TickJoinWatch then checks the new player for 30
 * s.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoRPG {
internal sealed partial class RpgRuntime {

    /// <summary>
    /// Non-positive amounts do nothing. _selfHurt is true only during the Hurt call, and the
    /// finally block clears it even when Hurt throws, so the flag cannot stay set after a failure.
    /// </summary>
    private void SelfHurt(PlayerHealth ph, int amount) {
        if (amount <= 0) return;
        _selfHurt = true;
        try { ph.Hurt(amount, false, -1, false); }
        catch (Exception e) { Game.WarnOnce("Fall damage failed: " + e.GetBaseException().Message); }
        finally { _selfHurt = false; }
    }

    /// <summary>
    /// Returns the summed custom stat for a gear key. Every caller treats a value of zero or less
    /// as "gear not worn".
    /// </summary>
    private float GearStat(string key) { return _stats.Custom(key); }

    /// <summary>
    /// When the player is dead, sprint tracking and the no-jump and no-crouch curse flags are
    /// cleared so nothing carries over to the next life. The AddDyn bonuses below are re-added on
    /// each tick in which their conditions hold.
    /// </summary>
    private void TickGear(PlayerAvatar local) {
        if (!Game.IsAlive(local)) { _gearWasSprinting = false; _curseNoJump = _curseNoCrouch = false; return; }

        TickCurses(local);
        float t = Time.time;
        PlayerController mc = PlayerController.instance;
        bool sprint = mc != null && Game.Get<bool>(mc, "sprinting", false);
        // The sprint start time is recorded only on the tick where sprinting begins, so the
        // feather window counts from that moment.
        if (sprint && !_gearWasSprinting) _sprintStart = t;
        _gearWasSprinting = sprint;

        // Feather & Rocket: a free-sprint window right after the sprint starts, and an
        // extra jump force while sprinting.
        float feather = GearStat("gear.featherlight");
        // The feather value is a window length in seconds, capped at 4. Example: feather 2, sprint
        // started at t=10, so sprinting is free until t=12.
        _featherFree = feather > 0f && sprint && t - _sprintStart < Mathf.Clamp(feather, 0f, 4f);
        if (_featherFree)
            _stats.AddDyn(Stat.StaminaDrain, -100f);
        float rocket = GearStat("gear.rocket");
        // The rocket bonus is added only while sprinting and is clamped to 0..40.
        if (rocket > 0f && sprint) _stats.AddDyn(Stat.JumpForce, Mathf.Clamp(rocket, 0f, 40f));

        // Carry speed: +speed while holding a valuable.
        float carry = GearStat("gear.carry_speed");
        if (carry > 0f) {
            // The held-object lookup runs at most every 0.25 s. Between checks, the cached
            // _holdingValuable decides the bonus.
            if (t >= _nextHoldCheck) {
                _nextHoldCheck = t + 0.25f;
                PhysGrabber g = PhysGrabber.instance;
                PhysGrabObject held = g != null && Game.Get<bool>(g, "grabbed", false)
                    ? Game.Get<PhysGrabObject>(g, "grabbedPhysGrabObject", null) : null;
                // The held object only counts when it has a ValuableObject component. Any other
                // grabbed object gives no carry bonus.
                _holdingValuable = held != null && held.GetComponent<ValuableObject>() != null;
            }
            if (_holdingValuable) {
                float k = Mathf.Clamp(carry, 0f, 20f);
                _stats.AddDyn(Stat.MoveSpeed, k);
                _stats.AddDyn(Stat.SprintSpeed, k);
            }
        }

        // Air speed: a short speed bonus when an upward impulse lands.
        float airBonus = GearStat("gear.air_speed");
        if (airBonus > 0f && mc != null) {
            Rigidbody rb = Game.Get<Rigidbody>(mc, "rb", null);
            if (rb != null) {
                float vy = rb.linearVelocity.y;
                float dv = vy - _prevVy;
                // Triggers when the smoothed vertical speed has magnitude above 0.6 and vy jumped
                // by more than 3 since the last tick. Example: _airImpulseVy -1, previous vy -1,
                // current vy 3, so dv = 4 and the bonus fires.
                if (Mathf.Abs(_airImpulseVy) > 0.6f && dv > 3f) {
                    float b = Mathf.Clamp(airBonus, 0f, 30f);
                    // Unlike the per-tick AddDyn calls above, this bonus goes through AddSelfDyn
                    // with 1.5 as its last argument.
                    AddSelfDyn(Stat.MoveSpeed, b, 1.5f);
                    AddSelfDyn(Stat.SprintSpeed, b, 1.5f);
                }
                // After the check, the smoothed value moves 20% of the way toward the current vy,
                // so the test above only uses earlier ticks.
                _airImpulseVy = Mathf.Lerp(_airImpulseVy, vy, 0.2f);
                _prevVy = vy;
            }
        }

        // Everything below runs at most every 0.5 s, including the die roll and the Vigilant scan.
        if (t < _nextVigil) return;
        _nextVigil = t + 0.5f;
        // RollDie guards itself per level, so calling it every half second only costs an early
        // return once it has rolled.
        if (Game.InLevel()) RollDie();

        // Vigilant: once per level, +speed when a living monster comes within 8 m.
        float vigil = GearStat("gear.vigilant");
        if (vigil > 0f && _vigilLevel != RunInfo.LevelIndex && Game.InLevel()) {
            foreach (EnemyHealth e in Game.LivingEnemies()) {
                // 64 is 8 m squared. The first living enemy in range marks the level as used,
                // grants a 3-second bonus and ends the tick.
                if ((e.transform.position - local.transform.position).sqrMagnitude > 64f) continue;
                _vigilLevel = RunInfo.LevelIndex;
                float b = Mathf.Clamp(vigil, 0f, 30f);
                AddSelfDyn(Stat.MoveSpeed, b, 3f);
                AddSelfDyn(Stat.SprintSpeed, b, 3f);
                Toast("Vigilant!", new Color(0.6f, 0.9f, 1f), 3f);
                return;
            }
        }
    }

    // ------------------------------ event hooks ------------------------------

    private void GearOnLevelStart() {
        // -1 puts the feather window in the past until a new sprint starts.
        _sprintStart = -1f;
        _gearWasSprinting = false;
        _holdingValuable = false;
        RollDie();
    }

    // The Gambler's Die: once per level, one worn gear line is doubled and another halved.
    private void RollDie() {
        // The roll is kept in the run save (dieLevel, dieUp, dieDown), so it survives a reload
        // within the same level.
        RunSave save = _store.Data;
        if (save.dieLevel == RunInfo.LevelIndex) return;
        bool hasDie = false;
        List<string> lines = new List<string>();
        foreach (GearItem g in save.EquippedItems()) {
            if (GearX.Has(g, "gear.die")) hasDie = true;
            // Only effects with a resolved stat index count as lines. Each line is keyed as item
            // uid, "#", effect index, for example "abc#2".
            for (int i = 0; i < g.effects.Length; i++)
                if (g.effects[i].StatIndex >= 0) lines.Add(g.uid + "#" + i);
        }
        // Without the die, or with fewer than two lines, dieLevel stays unset, so TickGear keeps
        // retrying every half second during the level.
        if (!hasDie || lines.Count < 2) return;
        System.Random rng = new System.Random();
        save.dieLevel = RunInfo.LevelIndex;
        // The two picks always differ. down is drawn from count-1 values and then moved past up.
        // Example: count 4, up 1: a draw of 0 stays 0, and draws of 1 and 2 become 2 and 3.
        int up = rng.Next(lines.Count);
        int down = rng.Next(lines.Count - 1);
        if (down >= up) down++;
        save.dieUp = lines[up];
        save.dieDown = lines[down];
        // Stats are recomputed so the doubled and halved lines take effect.
        _statsDirty = true;
        _store.MarkDirty();
        Notify(PopupKind.Loot, "Gambler's Die rolled: one gear line doubled, one halved this level", new Color(1f, 0.74f, 0.22f), "");
    }

    private void GearOnAbilityUsed() {
        // The echo curse sends a noise at the caster's position with strength 14 × echo, for
        // example 14 at echo 1.
        float echo = Curse("echo");
        PlayerAvatar local = Game.LocalPlayer();
        if (echo > 0f && local != null)
            Net.SendClassAction(ClassHost.Act.CurseNoise, local.transform.position, new float[] { 14f * echo }, 0, false);

        // Charged Core: once per level, a cast cuts the running cooldown.
        if (GearStat("gear.charged") > 0f && _chargedLevel != RunInfo.LevelIndex && _cooldownEnd > Time.time) {
            // Applies only while a cooldown is still running. It cuts 30% of the full cooldown
            // length, so a 20 s cooldown loses 6 s. Charged Core and Chrono Core can both trigger
            // on the same cast.
            _chargedLevel = RunInfo.LevelIndex;
            _cooldownEnd -= CooldownSeconds() * 0.3f;
        }
        // Chrono Core: the first cast of each level is refunded.
        if (GearStat("gear.free_first") > 0f && _freeFirstLevel != RunInfo.LevelIndex) {
            // The level is marked before the refund, so each level refunds only one cast.
            _freeFirstLevel = RunInfo.LevelIndex;
            RefundCharge();
            Toast("Chrono Core: that one was free", new Color(1f, 0.74f, 0.22f), 3f);
        }
    }

    private void GearOnKill(PlayerAvatar local) {
        // Each kill adds 1 attunement point to every equipped item, scaled by the configured
        // speed.
        AttuneAdd(1);

        // Leech Coil: restore some used energy, and teammates near the kill heal a little.
        float siphon = Mathf.Clamp(GearStat("gear.siphon"), 0f, 25f);
        PlayerController mc = PlayerController.instance;
        if (siphon > 0f && mc != null) {
            float start = Game.Get<float>(mc, "EnergyStart", 0f);
            float cur = Game.Get<float>(mc, "EnergyCurrent", 0f);
            // Restores siphon percent of the starting energy, never above the start. Example:
            // start 40, current 10, siphon 25 gives 10 + 10 = 20.
            Game.Set<float>(mc, "EnergyCurrent", Mathf.Min(start, cur + start * siphon / 100f));
        }
        // The heal is rounded to a whole number in 0..10. The IronBodies difficulty turns it off
        // entirely.
        int heal = Mathf.RoundToInt(Mathf.Clamp(GearStat("gear.kill_heal"), 0f, 10f));
        if (heal > 0 && !Difficulty.IronBodies) {
            foreach (PlayerAvatar p in Game.Players()) {
                if (p == null || p == local || !Game.IsAlive(p) || p.playerHealth == null)
                    continue;
                // 36 is 6 m squared, measured from the local player. The local player, dead
                // players and players without health are skipped.
                if ((p.transform.position - local.transform.position).sqrMagnitude <= 36f) {
                    Game.HealOther(p.playerHealth, heal, false, false);
                    Net.SendHealNotice(p, heal, HealKind.Instant, "Leech Coil", false);
                }
            }
        }
    }

    private void GearOnDeathSave(PlayerAvatar me) {
        // A death save gives 5 attunement points. The stun is clamped to 0..3 s and hits enemies
        // within 4 m.
        AttuneAdd(5);
        float stun = Mathf.Clamp(GearStat("gear.save_stun"), 0f, 3f);
        if (stun > 0f && me != null)
            Net.SendEnemyEffect(me.transform.position, 4f, 0, stun, 0f, 0f);
    }

    private void GearOnDodged() {
        // The dodge stun is clamped to 0..2 s and reaches 3 m around the local player.
        float stun = Mathf.Clamp(GearStat("gear.dodge_stun"), 0f, 2f);
        PlayerAvatar local = Game.LocalPlayer();
        if (stun > 0f && local != null)
            Net.SendEnemyEffect(local.transform.position, 3f, 0, stun, 0f, 0f);
    }

    // Shepherd's Bell: a teammate within 10 m went down - ring once per level.
    private void GearOnTeammateDown(PlayerAvatar who) {
        // The bell needs the gear, a living local player who is not the downed one, an unused
        // level and an active level.
        PlayerAvatar local = Game.LocalPlayer();
        float ring = Mathf.Clamp(GearStat("gear.bell"), 0f, 4f);
        if (ring <= 0f || local == null || who == local || !Game.IsAlive(local)
            || _bellLevel == RunInfo.LevelIndex || !Game.InLevel()) return;
        // 100 is 10 m squared. The level is marked as used only after this distance check passes,
        // so a teammate downed too far away does not use up the bell.
        if ((who.transform.position - local.transform.position).sqrMagnitude > 100f) return;
        _bellLevel = RunInfo.LevelIndex;
        // The stun radius is 6 m, centred on the downed teammate rather than on the local player.
        Net.SendEnemyEffect(who.transform.position, 1.5f + 4.5f, 0, ring, 0f, 0f);
        Toast("Shepherd's Bell rang", new Color(1f, 0.85f, 0.4f), 3f);
    }

    // ------------------------------ attunement ------------------------------

    private void AttuneAdd(int points) {
        // gain = round(points × configured speed), with the speed clamped to 0..5. Example: 5
        // points at speed 1.2 gives 6. A speed of 0 makes the gain 0, and the method returns
        // early.
        if (points <= 0) return;
        RunSave save = _store.Data;
        int gain = Mathf.RoundToInt(points * Mathf.Clamp(Plugin.Cfg.AttunementSpeed.Value, 0f, 5f));
        if (gain <= 0) return;
        bool changed = false;
        foreach (GearItem it in save.EquippedItems()) {
            int before = GearX.Tier(it);
            // Attunement is capped at 9999, so the tier stops rising there.
            it.attune = Mathf.Min(it.attune + gain, 9999);
            int after = GearX.Tier(it);
            // Any equipped item marks the save as changed, even when no tier goes up.
            changed = true;
            if (after <= before) continue;
            // Reaching tier 1 or higher rolls a hidden affix only if the item has none yet.
            // TierNames is indexed by tier minus one.
            if (after >= 1 && it.hidden.Length == 0) RollHidden(it);
            Notify(PopupKind.Loot, it.name + " is " + GearX.TierNames[after - 1] + "! " + GearMilestoneText(after), new Color(1f, 0.85f, 0.35f), "");
            _gearFlash[it.uid] = Time.unscaledTime;
            MenuSound(UiSound.Confirm);
            _statsDirty = true;
        }
        if (changed) {
            _store.MarkDirty();
            // The cached gear signature is reset to int.MinValue so it no longer matches.
            _gearSig = int.MinValue;
        }
    }

    /// <summary>
    /// Tier 1 and tier 2 have their own lines. Every other tier gets the default text.
    /// </summary>
    private static string GearMilestoneText(int tier) {
        switch (tier) {
            case 1: return "A hidden affix appears.";
            case 2: return "Its strongest affix gets +25%.";
            default: return "Base stat +25%, and it's never auto-salvaged.";
        }
    }

    // The hidden affix: a slot affix the item doesn't already carry, at half strength,
    // picked deterministically from the item's id.
    private static void RollHidden(GearItem it) {
        // An item whose slot is not found gets no hidden affix.
        int slot = Plugin.Rpg.SlotIndex(it.slot);
        if (slot < 0) return;
        List<AffixDef> pool = new List<AffixDef>(Plugin.Rpg.slots[slot].affixes);
        // Affixes whose stat the item already carries are removed from the pool, comparing names
        // case-insensitively. If none remain, no hidden affix is created.
        pool.RemoveAll(a => Array.Exists(it.effects, e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
        if (pool.Count == 0) return;
        // The generator is seeded from the uid's hash, so the same uid gives the same pick and
        // value within a run of the process.
        System.Random rng = new System.Random(it.uid.GetHashCode());
        AffixDef pick = pool[rng.Next(pool.Count)];
        // The value is a random point between min and max, times the rarity multiplier, halved.
        // Example: min 2, max 6, draw 0.5, multiplier 1.2 gives 4 × 1.2 × 0.5 = 2.4.
        float value = (float)((pick.min + (pick.max - pick.min) * rng.NextDouble()) * Gear.Rarity(it.rarity).mult * 0.5);
        // When |max| is at least 1.5, the value is rounded to a whole number, so 2.4 becomes 2.
        // Otherwise it keeps two decimals.
        value = Mathf.Abs(pick.max) >= 1.5f ? Mathf.Round(value) : (float)Math.Round(value, 2);
        // A value that rounds to zero becomes ±1, taking the sign of max, so the affix never has
        // zero effect.
        if (value == 0f) value = pick.max >= 0f ? 1f : -1f;
        it.hidden = new EffectDef[] { new EffectDef { stat = pick.stat, value = value } };
        ClassDatabase.ResolveAll("gear " + it.name, it.hidden);
    }

    // ------------------------------ modules ------------------------------

    public void AddModule(string id, string source) {
        // Unknown ids are ignored. When the bag is full, the module is lost with a notice. This
        // method marks the save dirty but does not save at once.
        GearModuleDef def = GearX.Module(id);
        if (def == null) return;
        List<string> bag = _store.Data.moduleBag;
        if (bag.Count >= GearX.BagSize) {
            Notify(PopupKind.Loot, "Module bag full: " + def.name + " was lost", Bad, "");
            return;
        }
        bag.Add(id);
        _store.MarkDirty();
        Notify(PopupKind.Loot, "Module: " + def.name + " (" + source + ")", new Color(0.55f, 0.85f, 1f), "");
    }

    private void RollModuleDrop(float chance, string source) {
        // chance is a percentage. Example: chance 15 drops a module when the roll falls below 15
        // out of 100.
        if (Random.value * 100f >= chance) return;
        List<GearModuleDef> pool = new List<GearModuleDef>(GearX.AllModules);
        // With elements on, 35% of drops are limited to ids ending in "_mod", if any exist.
        if (Elements.On && Random.value < 0.35f) {
            List<GearModuleDef> elemental = pool.FindAll(x => x.id.EndsWith("_mod", StringComparison.Ordinal));
            if (elemental.Count > 0) pool = elemental;
        }
        if (pool.Count > 0) AddModule(pool[Random.Range(0, pool.Count)].id, source);
    }

    /// <summary>
    /// Each filled socket goes back to the bag while there is room. Otherwise that module is lost
    /// with a notice. The socket is cleared in both cases.
    /// </summary>
    private void ModulesBackToBag(GearItem g) {
        for (int i = 0; i < g.modules.Length; i++) {
            if (string.IsNullOrEmpty(g.modules[i])) continue;
            if (_store.Data.moduleBag.Count < GearX.BagSize)
                _store.Data.moduleBag.Add(g.modules[i]);
            else
                Notify(PopupKind.Loot, "Module bag full: " + (GearX.Module(g.modules[i])?.name ?? "a module") + " was lost", Bad, "");
            g.modules[i] = "";
        }
    }

    public void SlotModule(GearItem g, int socket, string id) {
        List<string> bag = _store.Data.moduleBag;
        // The socket must be in range and hold "", and the bag must contain the id. Any failure
        // only plays the error sound.
        if (socket < 0 || socket >= g.modules.Length || g.modules[socket] != "" || !bag.Contains(id)) {
            MenuSound(UiSound.Error);
            return;
        }
        bag.Remove(id);
        g.modules[socket] = id;
        _statsDirty = true;
        _store.MarkDirty();
        // The save is written at once, so a crash cannot keep both the bag copy and the socketed
        // copy.
        _store.SaveNow();
        _gearSig = int.MinValue;
        _gearFlash[g.uid] = Time.unscaledTime;
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Loot, "Slotted " + GearX.Module(id)?.name + " into " + g.name, new Color(0.55f, 0.85f, 1f), "");
    }

    public void RemoveModule(GearItem g, int socket) {
        // Bag space is checked before paying, so a paid removal has somewhere to put the module.
        if (socket < 0 || socket >= g.modules.Length || g.modules[socket] == "") return;
        if (_store.Data.moduleBag.Count >= GearX.BagSize) {
            Toast("Your module bag is full", Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        string uid = g.uid;
        // The purchase runs a callback. It finds the item again by uid and re-checks the socket,
        // because the item or socket may have changed before the callback runs.
        Buy("moduleremove", "remove module from " + g.name, Plugin.Cfg.ModuleRemoveCost.Value, () => {
            GearItem item = _store.Data.FindItem(uid);
            if (item == null || socket >= item.modules.Length || item.modules[socket] == "") return;
            _store.Data.moduleBag.Add(item.modules[socket]);
            item.modules[socket] = "";
            _statsDirty = true;
            _store.MarkDirty();
            _store.SaveNow();
            _gearSig = int.MinValue;
        });
    }

    public void CraftModule(string chosen) {
        // A null choice uses the random cost. A non-null choice uses the chosen cost.
        int[] cost = chosen == null ? ModuleRandomCost : ModuleChosenCost;
        if (!Plugin.Cfg.CraftingParts.Value || !CanAfford(cost)) {
            Toast("Not enough parts", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        if (_store.Data.moduleBag.Count >= GearX.BagSize) {
            Toast("Your module bag is full", Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        string id = chosen ?? "";
        // An empty string is also filled with a random module.
        if (id == "") {
            List<GearModuleDef> all = new List<GearModuleDef>(GearX.AllModules);
            if (all.Count == 0) return;
            id = all[Random.Range(0, all.Count)].id;
        }
        int[] parts = Parts;
        // Each of the four part counts is reduced in place. AddModule then succeeds because bag
        // space was checked above.
        for (int i = 0; i < 4; i++) parts[i] -= cost[i];
        AddModule(id, "crafted");
        _store.SaveNow();
        MenuSound(UiSound.Confirm);
    }

    // ------------------------------ loadouts ------------------------------

    public static bool LoadoutSwapAllowed {
        // Loadouts can be swapped outside a level, or inside one while the shop is open.
        get { return !Game.InLevel() || Shop.OpenNow; }
    }

    /// <summary>
    /// The list is padded to at least three loadouts named "Loadout 1" to "Loadout 3" before
    /// indexing.
    /// </summary>
    private GearLoadout LoadoutAt(int i) {
        List<GearLoadout> list = _store.Data.loadouts;
        while (list.Count < 3)
            list.Add(new GearLoadout { name = string.Format("Loadout {0}", list.Count + 1) });
        return list[i];
    }

    public void SaveLoadout(int i) {
        GearLoadout lo = LoadoutAt(i);
        // A copy is stored so later equips do not change the saved loadout.
        lo.uids = (string[])_store.Data.equipped.Clone();
        _store.MarkDirty();
        _store.SaveNow();
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Other, lo.name + " saved", null, "");
    }

    public void ApplyLoadout(int i) {
        if (!LoadoutSwapAllowed) {
            Toast("Loadouts swap in the truck or the shop, not mid-level", Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        RunSave save = _store.Data;
        GearLoadout lo = LoadoutAt(i);
        if (lo.uids.Length == 0) {
            Toast(lo.name + " is empty - save one first", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        int gone = 0;
        // Slots past the end of the loadout are emptied. Uids whose items no longer exist are
        // emptied and counted as gone.
        for (int s = 0; s < save.equipped.Length; s++) {
            string uid = s < lo.uids.Length ? lo.uids[s] : "";
            if (uid != "" && save.FindItem(uid) == null) {
                gone++;
                uid = "";
            }
            save.equipped[s] = uid;
        }
        // The cursed-item rule is enforced after the slots are rewritten, because a loadout can
        // bring back any set of items.
        EnforceOneCursed();
        _statsDirty = true;
        _store.MarkDirty();
        _store.SaveNow();
        _gearSig = int.MinValue;
        MenuSound(UiSound.Confirm);
        // The gone count is added to the message, for example " (2 items gone)" or " (1 item
        // gone)".
        Notify(PopupKind.Other, lo.name + " equipped" + (gone > 0 ? string.Format(" ({0} item{1} gone)", gone, gone == 1 ? "" : "s") : ""), null, "");
    }

    // ------------------------------ late join ------------------------------

    public void OnLateJoinWelcome(int where) {
        // Resets the joiner state that TickLateJoinJoiner polls. where 2 means mid-level, 1 the
        // shop, anything else the truck.
        _ljJoining = true;
        _ljSince = Time.unscaledTime;
        _ljNextAsk = 0f;
        _ljAsks = 0;
        _ljToldSlow = false;
        StartUnstickWatch("a late join", 180f);
        Plugin.Log.LogInfo("[late join] joined " + (where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck") + ": building the scene.");
    }

    private void TickLateJoinJoiner() {
        // Waits up to 150 s, or 5 s with forced timeouts, then gives up and only logs a warning.
        if (!_ljJoining) return;
        float waited = Time.unscaledTime - _ljSince;
        float limit = Plugin.Cfg.ForceWaitTimeouts.Value ? 5f : 150f;
        if (waited > limit) {
            _ljJoining = false;
            Plugin.Log.LogWarning(string.Format("[late join] stopped waiting for the level to build after {0:0} s; nothing of RepoRPG's waits on it any more.", waited));
            return;
        }
        LevelGenerator gen = LevelGenerator.Instance;
        bool generated = gen != null && Game.Get<bool>(gen, "Generated", false);
        bool live = false;
        try {
            GameDirector gd = GameDirector.instance;
            // The scene counts as live only in the Main game state. An exception here is swallowed
            // and leaves live false.
            live = gd != null && gd.currentState == GameDirector.gameState.Main;
        } catch { }
        // Needs a generated level, a live state and a local player. It then tells the host, logs
        // step 1 and hands over to the join watch.
        if (generated && live && Game.LocalPlayer() != null) {
            _ljJoining = false;
            Net.SendLateJoinReady();
            Plugin.Log.LogInfo(string.Format("[late join] step 1/4: scene built after {0:0.0} s.", waited));
            StartJoinWatch();
            return;
        }
        // After 3 s without generation, the host is asked for level modules at most 8 times, 4 s
        // apart. This is skipped when the other late-join mod is installed.
        if (gen != null && !generated && waited > 3f && _ljAsks < 8 && Time.unscaledTime >= _ljNextAsk && !LateJoinHost.OtherModInstalled) {
            _ljAsks++;
            _ljNextAsk = Time.unscaledTime + 4f;
            Net.SendLateJoinNeedModules();
        }
        // The slow-build warning and toast appear once, after 40 s, or 2 s with forced timeouts.
        if (waited > (Plugin.Cfg.ForceWaitTimeouts.Value ? 2f : 40f) && !_ljToldSlow) {
            _ljToldSlow = true;
            int modules = 0;
            try { modules = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Length; } catch { }
            Plugin.Log.LogWarning(string.Format("[late join] the level is taking long to build here ({0:0} s): {1} level modules here, generated: {2}, game state live: {3}", waited, modules, generated, live)
                + (LateJoinHost.OtherModInstalled ? "; joining is handled by " + LateJoinHost.OtherModName + ", which rebuilds the level from the room." : "."));
            Toast("Still building the level... if it doesn't load, leave and join again in the truck or shop.", Color.white, 8f);
        }
    }

    /// <summary>
    /// Opens a 30 s watch window and clears every once-only flag. It also closes the menu and
    /// restores tracked fields and the sprint drain settings so the new player starts able to move.
    /// </summary>
    private void StartJoinWatch() {
        float now = Time.unscaledTime;
        _ljWatchStart = now;
        _ljWatchUntil = now + 30f;
        _ljWatchNext = 0f;
        _ljSpawnAskAt = 0f;
        _ljSpawnAsks = 0;
        _ljSawSpawn = _ljToldBlock = _ljToldSettings = _ljToldData = _ljToldSnap = false;
        StartUnstickWatch("a late join", 90f);
        ForceCloseMenu("late join: the player starts free to move");
        foreach (TrackedField f in AllTracked) f.Restore();
        SprintDrain.RpgMult = 1f;
        SprintDrain.FloorExempt = false;
        _statsDirty = true;
    }

    private void TickJoinWatch() {
        // A zero end time means no watch is running.
        if (_ljWatchUntil <= 0f) return;
        float now = Time.unscaledTime;
        if (now >= _ljWatchUntil) {
            _ljWatchUntil = 0f;
            Plugin.Log.LogInfo("[late join] join check finished.");
            return;
        }
        if (now < _ljWatchNext) return;
        // The checks run every 0.5 s until the window ends.
        _ljWatchNext = now + 0.5f;
        float since = now - _ljWatchStart;
        PlayerAvatar local = Game.LocalPlayer();
        PlayerController mc = PlayerController.instance;
        if (local == null || mc == null) return;

        // Steps 3 and 4 are each logged once, when host settings and run data arrive.
        if (!_ljToldSettings && SettingsSync.Overridden) {
            _ljToldSettings = true;
            Plugin.Log.LogInfo(string.Format("[late join] step 3/4: host settings in ({0:0.0} s).", since));
        }
        if (!_ljToldData && RunReady) {
            _ljToldData = true;
            Plugin.Log.LogInfo(string.Format("[late join] step 4/4: RepoRPG data in ({0:0.0} s, class {1}).", since, Current != null ? Current.name : "none"));
        }

        bool spawned = Game.Get<bool>(local, "spawned", false);
        // A single snapshot of the player's state is logged 5 s into the watch.
        if (since > 5f && !_ljToldSnap) {
            _ljToldSnap = true;
            string why;
            Plugin.Log.LogInfo(string.Format("[late join] 5 s check: spawned {0}, disabled {1}, input lock {2:0.0} s, ", spawned, Game.Get<bool>(local, "isDisabled", false), Game.Get<float>(mc, "InputDisableTimer", 0f))
                + string.Format("move speed {0:0.0}, chat open {1}, menu open {2}, menu can open: {3}, ", Game.Get<float>(mc, "MoveSpeed", 0f), ChatIsOpen(), MenuOpen, CanOpenMenu(out why) ? "yes" : why)
                + string.Format("level state {0}, spectating {1}; the game: {2}.", GameDirector.instance != null ? GameDirector.instance.currentState.ToString() : "?", SpectateCamera.instance != null, VanillaStateLine()));
        }

        if (!spawned) {
            // After 6 s without spawning, the host is asked to spawn the player, up to 3 times, 5
            // s apart. The unsafe-spawn requests below share the same counter.
            if (since > 6f && _ljSpawnAsks < 3 && now >= _ljSpawnAskAt) {
                _ljSpawnAsks++;
                _ljSpawnAskAt = now + 5f;
                Plugin.Log.LogWarning(string.Format("[late join] not spawned {0:0} s after the scene was built: asking the host to spawn us (try {1}).", since, _ljSpawnAsks));
                Net.SendLateJoinSpawnAsk(false);
            }
            return;
        }

        Vector3 pos = local.transform.position;
        if (!_ljSawSpawn) {
            // After a spawn request, the new spot is only judged once the 5 s wait is over.
            // Because the first wait time is 0, the first spawn is judged at once.
            if (now < _ljSpawnAskAt) return;
            _ljSawSpawn = true;
            RaycastHit hit;
            // Casts a 3 m ray down from 0.5 m above the feet. The hit distance minus 0.5 is the
            // height above ground.
            bool ground = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, 3f, -5, QueryTriggerInteraction.Ignore);
            bool inside = BigLobby.Blocked(pos);
            Plugin.Log.LogInfo(string.Format("[late join] step 2/4: spawned at {0} after {1:0.0} s; ground below: {2}, inside something: {3}.",
                pos, since, ground ? string.Format("yes ({0:0.0} m)", hit.distance - 0.5f) : "NO", inside ? "YES" : "no"));
            // The spot is unsafe when there is no ground, when the player is inside something, or
            // when the player is below -40. Clearing _ljSawSpawn makes the new spot get judged
            // again.
            if ((!ground || inside || pos.y < -40f) && _ljSpawnAsks < 3) {
                _ljSpawnAsks++;
                _ljSpawnAskAt = now + 5f;
                _ljSawSpawn = false;
                Plugin.Log.LogWarning("[late join] the spawn spot isn't safe: asking the host for another one.");
                Net.SendLateJoinSpawnAsk(true);
            }
            return;
        }

        // Blockers are gathered every half second after 5 s. _ljToldBlock is set only when
        // something is found, so the check repeats until then or until the window closes.
        if (since > 5f && !_ljToldBlock) {
            List<string> blocks = new List<string>();
            if (Game.Get<bool>(local, "isDisabled", false))
                blocks.Add("the game has the avatar disabled (dead / spectating)");
            if (Game.Get<float>(mc, "InputDisableTimer", 0f) > 0f)
                blocks.Add("the game's player input lock is on (a vanilla menu page counts as open, or something holds it)");
            if (Game.Get<float>(mc, "kinematicTimer", 0f) > 0.5f)
                blocks.Add("the game's kinematic lock is on");
            if (MenuBlocksGame)
                blocks.Add("the RepoRPG menu is open");
            if (ChatIsOpen())
                blocks.Add("the game's chat is open (typing)");
            try {
                if (SpectateCamera.instance != null) blocks.Add("the game has us spectating (as if dead)");
            } catch { }
            try {
                GameDirector gd = GameDirector.instance;
                if (gd != null && gd.currentState != GameDirector.gameState.Main)
                    blocks.Add(string.Format("the game's level state is {0}", gd.currentState));
            } catch { }
            string why;
            if (!CanOpenMenu(out why))
                blocks.Add("the RepoRPG menu can't open (" + why + ")");
            float speed = Game.Get<float>(mc, "MoveSpeed", 0f);
            // Written as !(speed > 0) so that a NaN speed also counts as blocked.
            if (!(speed > 0f))
                blocks.Add(string.Format("move speed is {0}", speed));
            if (blocks.Count > 0) {
                _ljToldBlock = true;
                Plugin.Log.LogWarning(string.Format("[late join] {0:0} s in, movement may be blocked: {1}. The game: {2}.", since, string.Join("; ", blocks), VanillaStateLine()));
                // Blocked movement is fixed by closing the RepoRPG menu and, if speed is not
                // positive, restoring the tracked fields.
                if (MenuBlocksGame) ForceCloseMenu("late join: unblock movement");
                if (!(speed > 0f))
                    foreach (TrackedField f in AllTracked) f.Restore();
            }
        }
    }

    /// <summary>
    /// Object and hinge views are destroyed by view id in the same way. Ids with no view here are
    /// skipped and not counted.
    /// </summary>
    public void OnLateJoinDestroyed(int[] objects, int[] hinges) {
        int removed = 0;
        foreach (int id in objects) {
            PhotonView view = PhotonView.Find(id);
            if (view != null) {
                Destroy(view.gameObject);
                removed++;
            }
        }
        foreach (int id in hinges) {
            PhotonView view = PhotonView.Find(id);
            if (view != null) {
                Destroy(view.gameObject);
                removed++;
            }
        }
        if (removed > 0)
            Plugin.Log.LogInfo(string.Format("[late join] removed {0} objects destroyed before we joined.", removed));
    }

    public bool LateJoinShielded {
        // The shield is active while game time is before _ljShieldUntil.
        get { return Time.time < _ljShieldUntil; }
    }
}
}
