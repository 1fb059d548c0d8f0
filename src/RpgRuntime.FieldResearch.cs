/*
 * Runs the client side of field research, gear fusion, salvage, class starter pieces and team
 * contract offers, plus the host's own salvage check. Each frame TickResearchX drives the host
 * research ticks, the once-per-level blackout, the world marks from MarksX and the vault-crack
 * hold; DrawResearchHudX and DrawResearchToolsX draw from the same _rx fields. Salvage goes from
 * AskSalvage or AskSalvageBulk through the dialog to RequestSalvage, which records a pending entry
 * under a sequence id. TickPendingSalvage then retries or drops that entry, and OnSalvageResult
 * settles it. HostSalvage prices each piece from the host's own save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    /// Fuse three unequipped pieces of the same slot and rarity into one piece a
    /// rarity higher. If any of them changed since the menu was opened, nothing is used.
    private void DoFuseE(string[] uids)
    {
        // Every uid is checked against the live save before anything is touched, so one stale or
        // mismatched piece stops the whole fusion with nothing removed.
        RunSave save = _store.Data;
        List<GearItem> parts = new();
        foreach (string uid in uids)
        {
            GearItem g = save.FindItem(uid);
            // A piece fails if it is gone, not fusable, already out for salvage, or different in
            // slot or rarity from the first accepted piece, which sets the reference for the rest.
            if (g == null || !FusableE(g, save) || SalvagePending(uid)
                || (parts.Count > 0 && (g.slot != parts[0].slot || g.rarity != parts[0].rarity)))
            {
                Toast("Fusion stopped: one of the items changed. Nothing was used.", Bad);
                return;
            }
            parts.Add(g);
        }
        // Fewer or more than three uids pass the loop without a toast but stop here, still before
        // anything is removed.
        if (parts.Count != 3) return;
        int value = 0, scrapIn = 0;
        foreach (GearItem g in parts)
        {
            // A negative freeValue means no value was stamped, so the gross salvage value is used
            // instead; parts worth 40 and 40 plus one stamped at 25 give 105.
            value += g.freeValue < 0 ? SalvageCalc.Gross(g) : g.freeValue;
            // Negative scrapIn entries count as zero, so they never reduce the carried total.
            scrapIn += Mathf.Max(0, g.scrapIn);
        }
        // Parts are dismantled only after both sums are taken: modules go back to the bag, the
        // piece leaves the inventory, and its uid joins the salvaged list that HostSalvage checks.
        foreach (GearItem g in parts)
        {
            ModulesBackToBag(g);
            save.inventory.Remove(g);
            if (!save.salvaged.Contains(g.uid)) save.salvaged.Add(g.uid);
        }
        // The new piece keeps the slot and goes one rarity up, capped at Gear.MaxRarity, so three
        // pieces already at the cap fuse into one of the same rarity.
        GearItem fused = Gear.RollExact(new System.Random(), Mathf.Min(parts[0].rarity + 1, Gear.MaxRarity), parts[0].slot, false);
        fused.freeValue = Mathf.Min(SalvageCalc.Gross(fused), value);  // the fused piece never frees more than its parts did
        // The scrap put into all three parts carries over to the fused piece as one sum.
        fused.scrapIn = scrapIn;
        _statsDirty = true;
        // Marking stats dirty and setting the gear signature to int.MinValue makes the next
        // comparison see a change.
        _gearSig = int.MinValue;
        GiveGear(fused, "Fusion Forge");
        MenuSound(UiSound.Confirm);
    }

    // ---- field research ----------------------------------------------------
    private static int LevelKeyX()
    {
        // The LevelGenerator's instance id stands for the current level, and 0 when there is none;
        // callers store it to run once-per-level work such as the blackout and the survey drone.
        LevelGenerator gen = LevelGenerator.Instance;
        if (gen == null) return 0;
        return gen.GetInstanceID();
    }

    private void ResearchLevelStartClientX()
    {
        // The timestamp set here delays the blackout, and the vault target, hold time, chute
        // refresh time and lit set all restart empty for the new level.
        _rxLevelAt = Time.time;
        _rxVault = null;
        _rxVaultHold = 0f;
        _rxNextEps = 0f;
        _rxLit.Clear();
        // Only non-host clients reset FieldResearch here; the host keeps its own state.
        if (!Game.IsMaster()) FieldResearch.ClientReset();
    }

    /// Per frame: host-side research ticks, the blackout, world marks, and holding
    /// the interact key on a vault to crack it.
    private void TickResearchX(PlayerAvatar local)
    {
        // The hitch and dumbwaiter ticks run on the host every frame, even before the level is
        // ready.
        if (Game.IsMaster() && ClassHost.Instance != null)
        {
            ClassHost.Instance.TickHitchX();
            ClassHost.Instance.TickDumbwaiterX();
        }
        // Until the level is ready the vault target is dropped, so no crack hold carries across a
        // load.
        if (!Game.LevelReady())
        {
            _rxVault = null;
            return;
        }
        float now = Time.time;
        int levelKey = LevelKeyX();
        // The blackout runs once per level key and waits until more than 4 s after level start; a
        // level started at t=10 dims on the first frame after t=14.
        if (levelKey != _rxDimKey && now - _rxLevelAt > 4f && FieldResearch.LevelHas("blackout"))
        {
            _rxDimKey = levelKey;
            DimLightsX();
        }
        // Marks are rebuilt at most once per second.
        if (now >= _rxNextMarks)
        {
            _rxNextMarks = now + 1f;
            MarksX(local);
        }
        // Without a living local player or the vault_cracking lobby research, any crack in
        // progress is reset.
        if (local == null || !Game.IsAlive(local) || !Research.Lobby("vault_cracking"))
        {
            _rxVault = null;
            _rxVaultHold = 0f;
            return;
        }
        // The look ray runs four times a second: 3 m from the camera, ignoring triggers, only when
        // nothing is held, and the hit's parent ValuableObject counts only if field research sees
        // it as kind 2, the crackable vault.
        if (now >= _rxNextLook)
        {
            _rxNextLook = now + 0.25f;
            _rxVault = null;
            Camera cam = Camera.main;
            if (cam != null && !Game.IsHoldingSomething()
                && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 3f, -1, QueryTriggerInteraction.Ignore))
            {
                ValuableObject v = hit.collider != null ? hit.collider.GetComponentInParent<ValuableObject>() : null;
                if (v != null && FieldResearch.SeenAs(v, 2)) _rxVault = v;
            }
        }
        bool holding = false;
        // Reading input is wrapped so that an exception counts as not holding.
        try
        {
            holding = _rxVault != null && !_menuOpen && SemiFunc.InputHold((InputKey)2);
        }
        catch { }
        // Letting go resets the local progress counter to zero, so the hold has to be unbroken.
        if (!holding)
        {
            _rxVaultHold = 0f;
            return;
        }
        // Hold time grows every frame for the HUD, but the class action with the vault's view id
        // goes out at most every 0.25 s, so a 6 s hold sends about 24 messages.
        _rxVaultHold += Time.deltaTime;
        if (now - _rxVaultSent >= 0.25f)
        {
            _rxVaultSent = now;
            Net.SendClassAction(ClassHost.Act.ResX3, local.transform.position, Array.Empty<float>(), ClassHost.ViewId(_rxVault), false);
        }
    }

    /// World marks for what field research revealed this level, plus the chutes
    /// (idle extraction points) when the dumbwaiter is researched.
    private void MarksX(PlayerAvatar local)
    {
        // There is nothing to mark unless the field research data belongs to this level or the
        // dumbwaiter research adds chutes.
        if (local == null || (FieldResearch.SeenLevel != RunInfo.LevelIndex && !Research.Lobby("dumbwaiter"))) return;
        Vector3 me = local.transform.position;
        if (FieldResearch.SeenLevel == RunInfo.LevelIndex)
        {
            FieldResearch.Resolve();
            foreach (FieldResearch.Shown s in FieldResearch.Seen)
            {
                Vector3 at;
                // Kind 8 follows a live enemy and is placed near its centre, and is skipped once
                // the enemy is inactive; other kinds use their transform, and kind 9 is never
                // marked here.
                if (s.Kind == 8)
                {
                    if (s.Eh == null || !s.Eh.gameObject.activeInHierarchy) continue;
                    at = BossCenter(s.Eh) + Vector3.up * 0.6f;
                }
                else
                {
                    if (s.T == null || s.Kind == 9) continue;
                    at = s.T.position + Vector3.up * (s.Kind == 7 ? 1.2f : 0.8f);
                }
                // The mark radius depends on kind: 45 m for kind 8, 20 m for kinds 6 and 7, and 35
                // m otherwise, compared on squared distance, so 35 m becomes 1225.
                float range = s.Kind == 8 ? 45f : s.Kind == 7 || s.Kind == 6 ? 20f : 35f;
                if ((at - me).sqrMagnitude > range * range) continue;
                string label;
                Color col;
                switch (s.Kind)
                {
                    case 1: label = "SUPPLY DROP"; col = RxGreen; break;
                    case 2: label = "VAULT: hold " + InteractKey() + " 6 s to crack (loud)"; col = RxGold; break;
                    case 3: label = "VAULT (cracked)"; col = RxGold; break;
                    case 4: label = "NEST CORE"; col = RxRed; break;
                    case 5: label = "ANOMALY SAMPLE"; col = RxPurple; break;
                    case 6: label = "INSULATED CART"; col = RxBlue; break;
                    case 7: label = "HITCHED"; col = RxBlue; break;
                    case 8: label = "NEST GUARD"; col = RxRed; break;
                    default: continue;
                }
                // The key joins kind and id, so each revealed object keeps one stable mark.
                AddWorldMark("rx:" + s.Kind + ":" + s.Id, at, label, col, 1.3f);
                // Vaults, nest cores and anomaly samples also get a small light, once per
                // transform: the HashSet add returns false for one already lit, and the set is
                // cleared at level start.
                if ((s.Kind == 2 || s.Kind == 4 || s.Kind == 5)
                    && s.T != null && _rxLit.Add(s.T.GetInstanceID()))
                    AddLightX(s.T, col);
            }
            // 1600 is 40 m squared, and the second drop pad is shown only to a courier.
            if (FieldResearch.SeenPad && CurrentId == "courier"
                && (FieldResearch.SeenPadPos - me).sqrMagnitude < 1600f)
                AddWorldMark("rx:pad2", FieldResearch.SeenPadPos + Vector3.up * 0.4f, "DROP PAD 2", CourierCol, 1.3f);
            if (FieldResearch.SeenAnomaly
                && (FieldResearch.SeenAnomalyPos - me).sqrMagnitude < 1600f)
                AddWorldMark("rx:anomaly", FieldResearch.SeenAnomalyPos + Vector3.up * 2f, "ANOMALY: LOW GRAVITY", RxPurple, 1.3f);
        }
        // Chute marks need the dumbwaiter research whether or not field research covers this
        // level.
        if (!Research.Lobby("dumbwaiter")) return;
        // The extraction point list is refreshed every 3 s instead of on each mark pass; a failed
        // search leaves an empty array.
        if (Time.time >= _rxNextEps)
        {
            _rxNextEps = Time.time + 3f;
            try
            {
                _rxEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            }
            catch
            {
                _rxEps = Array.Empty<ExtractionPoint>();
            }
        }
        RoundDirector rd = RoundDirector.instance;
        // The active extraction point is read from RoundDirector by field name and left out of the
        // chute marks.
        ExtractionPoint active = rd != null && Game.Get<bool>(rd, "extractionPointActive", false)
            ? Game.Get<ExtractionPoint>(rd, "extractionPointCurrent", null)
            : null;
        foreach (ExtractionPoint ep in _rxEps)
        {
            if (ep == null || ep == active) continue;
            // 625 is 25 m squared.
            if ((ep.transform.position - me).sqrMagnitude > 625f) continue;
            int view = ClassHost.ViewId(ep);
            // When field research covers this level, a used chute is no longer marked; otherwise
            // every idle point in range is.
            if (FieldResearch.SeenLevel != RunInfo.LevelIndex || !FieldResearch.ChuteUsed(view))
                AddWorldMark("rx:chute:" + view, ep.transform.position + Vector3.up * 1.2f, "CHUTE: drop one valuable here", RxBlue, 1.3f);
        }
    }

    private static void AddLightX(Transform t, Color col)
    {
        try
        {
            // The light is parented to the object, so it moves with it and is destroyed with it;
            // any failure is swallowed, and the mark stays without a light.
            GameObject go = new GameObject("RepoRPG Research Light");
            go.transform.SetParent(t, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = col;
            light.range = 2.5f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
        }
        catch { }
    }

    /// Blackout: every lamp in the level drops to 30% of its original intensity.
    private static void DimLightsX()
    {
        // Lamps without a light component are skipped. Intensity is taken from originalIntensity
        // (default 1), so a second call stays at 30% instead of compounding; 2.0 becomes 0.6.
        int dimmed = 0;
        try
        {
            foreach (PropLight lamp in UnityEngine.Object.FindObjectsByType<PropLight>(FindObjectsSortMode.None))
            {
                if (lamp == null || Game.Get<Light>(lamp, "lightComponent", null) == null) continue;
                lamp.SetIntensity(Game.Get<float>(lamp, "originalIntensity", 1f) * 0.3f);
                dimmed++;
            }
        }
        catch (Exception e)
        {
            // A failure partway through keeps the lamps already dimmed and warns once, and the
            // count logged below includes only those.
            Game.WarnOnce($"Blackout: couldn't dim the lights ({e.GetBaseException().Message}).");
        }
        Plugin.Log.LogInfo($"[research] Blackout: {dimmed} lamps dimmed.");
    }

    private void DrawResearchHudX(float vw, float vh)
    {
        // The label draws only on Repaint events, and only while a vault is targeted and no menu
        // is open.
        if (Event.current.type != EventType.Repaint || _menuOpen || _rxVault == null) return;
        // After 0.05 s of holding, progress is shown capped at 6.0 even if the hold runs longer;
        // before that, the prompt is shown.
        string text = _rxVaultHold > 0.05f
            ? $"Cracking the vault... {Mathf.Min(_rxVaultHold, 6f):0.0} / 6 s (monsters hear it)"
            : "[Hold " + InteractKey() + "] Crack the vault (6 s, loud)";
        float lineH = LineH(_smallCenter) + 2f;
        // The label sits 2.8 line heights below the 60% mark of the screen height.
        ShadowLabel(new Rect(0f, vh * 0.6f + lineH * 2.8f, vw, lineH), text, _smallCenter, RxGold, 1f);
    }

    /// Buttons for the researched field tools, side by side; returns the next y.
    private float DrawResearchToolsX(Rect area, float y)
    {
        if (!Game.InLevel()) return y;
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || !Game.IsAlive(local)) return y;
        // Twin pads needs both the research and the courier class.
        bool pads = Research.Has("twin_pads") && CurrentId == "courier";
        bool cart = Research.Has("insulated_cart");
        bool drone = Research.Has("survey_drone");
        int count = (pads ? 1 : 0) + (cart ? 1 : 0) + (drone ? 1 : 0);
        if (count == 0) return y;
        // Buttons share the width with 8 px gaps, each capped at 420 times the font scale; a 900
        // px area with three tools at scale 1 gives (900 - 16) / 3 ≈ 294.7.
        float w = Mathf.Min(420f * _fontMul, (area.width - (count - 1) * 8f) / count);
        float x = area.x;
        if (pads)
        {
            if (Btn(new Rect(x, y, w, BtnH), "Twin Pads: put Drop Pad 2 here", true))
                Net.SendClassAction(ClassHost.Act.ResX1, local.transform.position, Array.Empty<float>(), 0, false);
            x += w + 8f;
        }
        if (cart)
        {
            if (Btn(new Rect(x, y, w, BtnH), "Insulated Cart: the nearest cart", true))
                Net.SendClassAction(ClassHost.Act.ResX2, local.transform.position, Array.Empty<float>(), 0, false);
            x += w + 8f;
        }
        if (drone)
        {
            // The drone button is disabled once the stored level key matches the current level.
            bool used = _rxDroneKey == LevelKeyX();
            if (Btn(new Rect(x, y, w, BtnH), used ? "Survey Drone: used this level" : "Survey Drone: mark what's ahead", !used))
                LaunchDroneX(local);
        }
        // The next row starts one button height plus 4 px below this one.
        return y + BtnH + 4f;
    }

    /// Survey Drone: marks up to 14 valuables within 22 m that lie ahead (or very
    /// close) and aren't in a cart, nearest first, for 10 s. Once per level.
    private void LaunchDroneX(PlayerAvatar local)
    {
        Camera cam = Camera.main;
        // Forward is flattened onto the ground plane, and a near-zero result, such as when looking
        // straight down, falls back to world forward.
        Vector3 fwd = cam != null ? cam.transform.forward : local.transform.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
        Vector3 me = local.transform.position;
        // The cart set is refreshed only when no scan window is still open.
        if (_scanTill <= Time.time) RefreshCartSet(_inCarts);
        List<(ValuableObject v, float value, float dist)> found = new();
        foreach ((ValuableObject v, float value) in Game.Valuables())
        {
            if (value <= 0f) continue;
            Vector3 off = v.transform.position - me;
            float dist = off.magnitude;
            if (dist > 22f) continue;
            Vector3 flat = new Vector3(off.x, 0f, off.z);
            // Beyond 5 m a valuable must lie within about 75.5 degrees of forward (dot 0.25);
            // within 5 m, direction is ignored.
            if (dist > 5f && flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, fwd) < 0.25f) continue;   // not ahead
            PhysGrabObject grab = v.GetComponent<PhysGrabObject>();
            // Valuables sitting in a cart are left out.
            if (!InCart(grab, DetOf(grab))) found.Add((v, value, dist));
        }
        if (found.Count == 0)
        {
            Toast("Survey Drone: nothing found ahead", ResTeal);
            return;
        }
        // Nearest first, so of 20 finds the closest 14 are tracked until 10 s from now.
        found.Sort((a, b) => a.dist.CompareTo(b.dist));
        float until = Time.time + 10f;
        int marked = Mathf.Min(14, found.Count);
        for (int i = 0; i < marked; i++)
            AddTracked(found[i].v, found[i].value, until, false, null, null);
        // The level key is stamped only after marks are placed, so an empty scan leaves the drone
        // usable.
        _rxDroneKey = LevelKeyX();
        _scanHudAt = 0f;
        Toast($"Survey Drone: {marked} valuable{(marked == 1 ? "" : "s")} marked for 10 s", ResTeal);
        Plugin.Log.LogInfo($"[research] Survey Drone: {marked} valuables marked.");
    }

    // ---- funding (v3.7.9): salvage CHOICE --------------------------------
    public bool SalvagePending(string uid)
    {
        // A linear scan of the pending requests by uid; this check hides rows and blocks repeat
        // requests everywhere it is used.
        foreach (PendingSalvage p in _pendingSalvage.Values)
            if (p.Uid == uid) return true;
        return false;
    }

    /// Scrap a piece frees right now, with the same scrap bonus and Scavenger
    /// bonus the host applies.
    public int SalvagePreview(GearItem g)
        => SalvageCalc.Value(g, _stats[Stat.ScrapBonus]
                                + (CurrentId == "scavenger" ? ClassStat("scavenger.salvage") : 0f));

    /// Salvage this piece - pieces that need a confirm open the dialog first.
    public void AskSalvage(GearItem g)
    {
        if (SalvagePending(g.uid)) return;                   // don't ask again mid-request
        // Pieces that need a confirm open the dialog with the bulk list cleared, because
        // DoSalvageAsk prefers the bulk list whenever it is set.
        if (SalvageCalc.NeedsConfirm(g))
        {
            _salvageAsk = g;
            _salvageAskBulk = null;
            OpenSalvageDialog();
            return;
        }
        RequestSalvage(g, false);                            // the rest goes straight through
    }

    /// Salvage every unequipped Common and Uncommon piece, behind one confirm
    /// unless the SalvageConfirm setting is "none".
    public void AskSalvageBulk()
    {
        // Rarities 0 and 1 are collected, skipping worn pieces and pieces already pending.
        List<GearItem> junk = new();
        foreach (GearItem g in _store.Data.inventory)
            if (g.rarity <= 1
                && !_store.Data.IsEquipped(g)
                && !SalvagePending(g.uid)) junk.Add(g);
        if (junk.Count == 0) { Toast("No unequipped Common or Uncommon gear", Color.gray); return; }
        _salvageAsk = null;
        _salvageAskBulk = junk;
        // The setting is trimmed and lowercased before comparing, so " None " also skips the
        // dialog.
        if (Plugin.Cfg.SalvageConfirm.Value.Trim().ToLowerInvariant() == "none") { DoSalvageAsk(); return; }
        OpenSalvageDialog();
    }

    /// Text of the salvage dialog: the value, the set bonus you'd lose, uniques,
    /// attunement progress, and modules going back to the bag.
    private string SalvageDialogText(out string title)
    {
        if (_salvageAskBulk != null)
        {
            // The bulk total adds up the same preview each single piece would show.
            int scrap = 0; foreach (GearItem g in _salvageAskBulk) scrap += SalvagePreview(g);
            title = "SALVAGE ALL COMMON / UNCOMMON?";
            return $"Salvage {_salvageAskBulk.Count} item{(_salvageAskBulk.Count == 1 ? "" : "s")} " +
                   $"for +{scrap} {Scrap.Short}" +
                   (Plugin.Cfg.SalvageGivesXp.Value ? " (and their salvage XP)" : "") + "? Equipped gear is kept.";
        }
        GearItem g2 = _salvageAsk;
        title = "SALVAGE?";
        if (g2 == null) return "";
        string notes = "";
        SetDef set = GearSets.Get(g2.set);
        if (set != null)
        {
            // A set with nothing worn leaves worn at 0.
            GearSets.Worn(_store.Data.EquippedItems()).TryGetValue(set.id, out int worn);
            notes = $" <color=#ffcc66>This is part of the {set.name} set (you wear {worn}/4).</color>";
            // The lost-bonus warning shows only for a worn piece at exactly 2 or 4 worn, the
            // counts this text treats as bonus thresholds.
            if (_store.Data.IsEquipped(g2) && (worn == 2 || worn == 4))
                notes += $" <color=#ff9999>You'll lose the {set.name} {worn}-piece bonus.</color>";
        }
        if (!string.IsNullOrEmpty(g2.unique))
            notes += " <color=#ffcc66>This is a Unique - you may not find another.</color>";
        // Tier names are indexed from tier 1, so tier 1 reads TierNames[0].
        int tier = GearX.Tier(g2);
        if (tier >= 1)
            notes += $" <color=#ffcc66>It's {GearX.TierNames[tier - 1]} ({g2.attune} attunement) - that progress is lost.</color>";
        // Empty module slots are not counted.
        int kept = 0; foreach (string uid in g2.modules) if (!string.IsNullOrEmpty(uid)) kept++;
        if (kept > 0) notes += $" Its {kept} module{(kept == 1 ? "" : "s")} go back to your bag.";
        return $"Salvage {Cursed.RarityName(g2)} {g2.name} for +{SalvagePreview(g2)} {Scrap.Short}?" + notes +
               (_store.Data.IsEquipped(g2) ? " It's equipped: it will be unequipped first." : "") +
               " This can't be undone.";
    }

    private void DoSalvageAsk()
    {
        // Bulk pieces go out flagged as bulk, which the host uses for its "Salvaged gear" message;
        // both selections are then cleared so the dialog can't send them again.
        if (_salvageAskBulk != null) foreach (GearItem g in _salvageAskBulk) RequestSalvage(g, true);
        else if (_salvageAsk != null) RequestSalvage(_salvageAsk, false);
        _salvageAsk = null; _salvageAskBulk = null;
    }

    /// Ask the host to salvage one held piece by uid; the host frees the scrap.
    /// The request is recorded as pending so the menu hides the row and it is
    /// never asked for twice.
    private void RequestSalvage(GearItem g, bool bulk)
    {
        RunSave save = _store.Data;
        // A piece that is gone or already pending is ignored.
        if (save.FindItem(g.uid) == null || SalvagePending(g.uid)) return;
        if (save.IsEquipped(g)) Unequip(g);                  // a worn piece can't be scrapped unseen
        // The save is written before the request goes out, so an unequip here persists even if no
        // answer comes.
        _store.MarkDirty();
        _store.SaveNow();
        // Ids come from a rising counter, so a reply or a resend finds exactly its own entry.
        int id = ++_salvageSeq;
        _pendingSalvage[id] = new PendingSalvage
            { Uid = g.uid, Name = g.name, Rarity = g.rarity, SentAt = Time.unscaledTime, Bulk = bulk };
        _rowLabels.Remove(g.uid);
        Net.Salvage(id, g.uid, bulk);
    }

    /// No answer from the host in 5 s (it might be mid-transition or running an
    /// older build): ask once more, then give up and leave the item right where
    /// it was (nothing changed either side - the loss can't stack up).
    private void TickPendingSalvage()
    {
        // Unscaled time keeps the timeouts running while game time is slowed or paused.
        if (_pendingSalvage.Count == 0) return;
        float now = Time.unscaledTime;
        List<int> givenUp = null, resend = null;
        // The first timeout marks the entry retried and restarts its clock; a second timeout gives
        // up, so an unanswered request lasts about 10 s.
        foreach (KeyValuePair<int, PendingSalvage> kv in _pendingSalvage)
        {
            if (now - kv.Value.SentAt < 5f) continue;        // still waiting
            if (!kv.Value.Retried)
            {
                kv.Value.Retried = true;
                kv.Value.SentAt = now;
                (resend ??= new List<int>()).Add(kv.Key);
            }
            else (givenUp ??= new List<int>()).Add(kv.Key);
        }
        // Removals wait until after the loop, because a Dictionary can't be changed while it is
        // being enumerated.
        if (resend != null) foreach (int id in resend)
            Net.Salvage(id, _pendingSalvage[id].Uid, _pendingSalvage[id].Bulk);
        if (givenUp == null) return;
        foreach (int id in givenUp)
        {
            PendingSalvage p = _pendingSalvage[id];
            _pendingSalvage.Remove(id);
            _rowLabels.Remove(p.Uid);                        // it's visible again in the bag
            Toast($"Couldn't reach the host - {p.Name} not salvaged", Color.gray);
            Plugin.Log.LogWarning($"[net] salvage of {p.Name} (#{id}) got no answer from the host: nothing changed.");
        }
    }

    /// What came back from the host for a salvage request. A successful reply
    /// also settles a piece we no longer have on record as pending.
    public void OnSalvageResult(int id, bool ok, string uid, int scrap, string reason)
    {
        // The entry is removed whether or not it was found, so a late duplicate reply finds
        // nothing pending.
        _pendingSalvage.TryGetValue(id, out PendingSalvage p);
        _pendingSalvage.Remove(id);
        RunSave save = _store.Data;
        GearItem g = save.FindItem(uid);
        _rowLabels.Remove(uid);
        if (!ok)
        {
            // the host refused (a human reason, and "already done" settles it)
            if (p == null) return;
            // Known host reasons become readable text; any other reason is shown as the host sent
            // it.
            string why = reason switch
            {
                "equipped" => "unequip it first",
                "gone" => "the host doesn't have that item (try again in a moment)",
                "done" => "it was already salvaged",
                _ => reason,
            };
            // "done" means the host already credited the piece, so a local copy still in the bag
            // is dropped to match, its modules back in the bag as on a success.
            if (reason == "done" && g != null) { ModulesBackToBag(g); save.inventory.Remove(g); _gearRowText.Remove(uid); _store.MarkDirty(); }
            Toast($"Couldn't salvage {p.Name}: {why}", new Color(1f, 0.4f, 0.35f));
            MenuSound(UiSound.Error);
            return;
        }
        // a Studious piece gives twice the salvage XP
        bool studious = g != null && GearX.Has(g, "gear.studious");
        if (g != null) NoteBuyback(g, scrap);                // the sell-back window
        if (g != null)
        {
            // The piece is unequipped and its modules are returned before it leaves the inventory.
            Unequip(g); ModulesBackToBag(g); save.inventory.Remove(g); _gearRowText.Remove(uid);
        }
        // The uid is recorded even when the piece wasn't found locally.
        if (!save.salvaged.Contains(uid)) save.salvaged.Add(uid);
        // Salvage XP needs the pending entry, because that is where the rarity comes from.
        if (Plugin.Cfg.SalvageGivesXp.Value && p != null)
        {
            int g2 = Gear.Rarity(p.Rarity).salvageXp;        // v3.7.11: same bonus as the host credit
            // The quartermaster bonus is clamped to 0-100 percent: 10 base XP with 25 gives 12.5,
            // which Mathf.RoundToInt rounds to 12, or 24 for a Studious piece.
            if (CurrentId == "quartermaster")
                g2 = Mathf.RoundToInt(g2 * (1f + Mathf.Clamp(ClassStat("quartermaster.salvage"), 0f, 100f) / 100f));
            if (studious) g2 *= 2;
            GiveXp(g2, null, "salvage");
        }
        if (p != null) PartsOnSalvage(p.Rarity);             // v3.12: a scavenged part is still made of parts
        Account.Count("salvages", 1);
        _store.MarkDirty();
        _store.SaveNow();                                    // the bag shrinks durably
        MenuSound(UiSound.Confirm);
    }

    /// HOST SIDE (2026-10-22): credit a held piece's scrap to the sender's scrap
    /// balance. The host computes the value itself from its OWN copy of the piece -
    /// the client never says how rare it was. Returns (ok, scrapGranted, reason) for
    /// the reply; reason is what the menu shows in the toast - empty on success.
    public static (bool ok, int scrap, string reason) HostSalvage(int actor, string steamId, string uid, bool isLocal, bool bulk)
    {
        RpgRuntime rt = Instance;
        // The local player's save is the runtime's own; remote saves come from SaveBook by run key
        // and id, and remote salvage is refused under a temporary run key.
        RunSave save = isLocal ? rt?._store.Data : SaveBook.Get(RunInfo.Key, steamId);
        if (save == null || (RunStore.IsTempKey(RunInfo.Key) && !isLocal)) return (false, 0, "not verified");
        if (save.salvaged.Contains(uid)) return (false, 0, "done");          // sent twice (retry/resend) - credit once
        if (TradeLocked(uid)) return (false, 0, "it's in a gear trade right now");   // v3.5.11 item dupe close
        GearItem g = save.FindItem(uid);
        if (g == null) return (false, 0, "gone");
        if (save.IsEquipped(g)) return (false, 0, "equipped");           // someone's mash-key race - belt and braces
        // The scrap bonus is the host's view: its own stats for itself and Scrap.BonusOf for
        // others, plus a scavenger bonus clamped to 0-30 taken from ClassStats for that actor.
        float scrapBonus = isLocal ? rt?.StatValue(Stat.ScrapBonus) ?? 0f : Scrap.BonusOf(actor);
        if (isLocal)
        {
            if (rt != null && rt.CurrentId == "scavenger")
                scrapBonus += Mathf.Clamp(rt.ClassStat("scavenger.salvage"), 0f, 30f);
        }
        else if (ClassStats.Of(actor) is { ClassId: "scavenger" } cs
                 && cs.Stats.TryGetValue("scavenger.salvage", out float sr))
            scrapBonus += Mathf.Clamp(sr, 0f, 30f);
        int scrap = SalvageCalc.Value(g, scrapBonus);
        // The sale is noted with the shop before the piece leaves the save.
        ShopX.HostNoteSalvage(actor, uid, scrap);
        if (!isLocal) save.inventory.Remove(g); // the local piece leaves in OnSalvageResult, after its buyback copy and modules
        save.salvaged.Add(uid);
        // The salvaged list keeps only the newest 400 uids and drops the oldest from the front, so
        // 403 entries lose their first 3.
        if (save.salvaged.Count > 400) save.salvaged.RemoveRange(0, save.salvaged.Count - 400);
        string who = steamId == "" ? "local" : steamId;
        // Zero scrap leaves the book alone and only reads the current balance for the message.
        double balance = scrap > 0 ? SaveBook.AddScrap(RunInfo.Key, who, scrap) : Scrap.HostBalance(who);
        // Remote saves are flagged so SaveBook writes them.
        if (!isLocal) SaveBook.MarkDirty();
        Scrap.Tell(actor, who, balance, scrap, bulk ? "Salvaged gear" : $"Salvaged {g.name}");
        Plugin.Log.LogInfo($"Salvage: {ClassClaims.NameOf(actor)} salvaged {Gear.Rarity(g.rarity).name} {g.name} for {scrap} {Scrap.Short}.");
        return (true, scrap, "");
    }

    // ---- smaller fixes (feature work 2026-10-22) -------------------------
    private void OpenSalvageDialog()
    {
        OpenDialog(DialogKind.Salvage);                      // v3.12: the same counting text drives the dialog and the button
    }

    /// "My class didn't give me my item" (2026-10-22): resets the piece to the
    /// current class right away when that's possible - in a level or the shop, not
    /// emptying into an item that never arrives.
    private string DebugStarterAgain()
    {
        // Returns the text shown to the player for each outcome.
        if (Current == null) return "pick a class first";
        if (!Starters.GearOn && !Starters.ToolsOn) return "starter items are off (Starters/Gear, Starters/Tools)";
        RunSave save = _store.Data;
        // The bag is walked backwards so RemoveAt doesn't skip entries, and starter pieces of
        // every class are removed.
        for (int i = save.inventory.Count - 1; i >= 0; i--)
        {
            GearItem g = save.inventory[i];
            if (!Starters.Is(g)) continue;
            if (save.IsEquipped(g)) Unequip(g);
            save.inventory.RemoveAt(i);
        }
        // Clearing starterFor makes EnsureStarterGear treat the current class as not yet served.
        save.starterFor = "";
        Starters.DebugResetTools();
        EnsureStarterGear();
        _store.MarkDirty();
        // Outside a level or the shop, EnsureStarterGear returned early, so the piece has to wait.
        if (!Game.InLevel() && !Game.InShopLevel())
            return "Starter reset: the piece comes in the next level or shop";
        return Starters.Def(Current.id) != null ? "Starter piece given; tools spawn in a few seconds (in a level)" : "This class has no starter items";
    }

    /// A class starter piece never lives past its class. In a level or the shop,
    /// once per class: starter pieces stamped for another class are dropped
    /// (unequipped first if worn), and the current class's piece is handed over
    /// and worn when its slot is free.
    private void EnsureStarterGear()
    {
        // Skipped under a temporary run key and outside a level or the shop.
        if (!Starters.GearOn || Current == null
            || (!Game.InLevel() && !Game.InShopLevel()) || RunStore.IsTempKey(RunInfo.Key)) return;
        RunSave save = _store.Data;
        // starterFor is the once-per-class stamp.
        if (save.starterFor == Current.id) return;
        StarterDef def = Starters.Def(Current.id);
        for (int i = save.inventory.Count - 1; i >= 0; i--)
        {
            GearItem g = save.inventory[i];
            // Only starter pieces stamped for another class are removed.
            if (!Starters.Is(g) || g.starter == Current.id) continue;
            if (save.IsEquipped(g)) Unequip(g);
            save.inventory.RemoveAt(i);
        }
        // The stamp is set before a piece is made, so a class with no definition, or a Make that
        // returns null, is not tried again.
        save.starterFor = Current.id;
        _store.MarkDirty();
        if (def == null) return;
        foreach (GearItem g in save.inventory)
            if (g.starter == Current.id) return;             // already has this class's piece
        GearItem piece = Starters.Make(def);
        if (piece == null) return;
        GiveGear(piece, "class starter");
        // The piece is worn automatically only when its slot index is in range and empty;
        // otherwise it stays in the bag.
        int slot = Plugin.Rpg.SlotIndex(piece.slot);
        if (slot >= 0 && slot < save.equipped.Length && string.IsNullOrEmpty(save.equipped[slot]))
            Equip(piece);
        _statsDirty = true;
    }

    /// <summary>
    /// Null when there is no store yet.
    /// </summary>
    public RunSave HostRun => _store?.Data;
    /// Client side: a gear-trade answer changed our save - bucket and bag recount.
    public void MarkRunDirty() => _store.MarkDirty();

    /// A host contract was validated: put its offer on the screen for the given
    /// seconds (a negative value means a board vote) and stamp the level so stale
    /// outcomes aren't reported.
    /// `d` = { id, target, level, seconds, scale } (v3.11 scale).
    public void OnTeamOffer(object[] d)
    {
        // A malformed payload is dropped silently: fewer than five entries, or the wrong types for
        // id, target or level.
        if (d == null || d.Length < 5 || d[0] is not string id
            || d[1] is not int target || d[2] is not int lvl) return;
        TeamContractDef def = TeamContracts.Get(id);
        if (def == null) return;                                  // unknown to us - no offer card
        // The vote and reward flags reset only for a different contract or level, so a repeat of
        // the same offer keeps them.
        if (_tcDef == null || _tcLevel != lvl || _tcDef.id != id) { _tcVoted = false; _tcRewarded = false; }
        _tcDef = def;
        _tcTarget = target;
        _tcLevel = lvl;
        // Convert.ToSingle accepts any numeric type for the seconds and the scale.
        float seconds = Convert.ToSingle(d[3]);
        _tcBoardVote = seconds < 0f;
        // A negative duration marks a board vote and clamps to 0, so the vote end is now; positive
        // durations are capped at 180 s.
        _tcVoteEnd = Time.time + Mathf.Clamp(seconds, 0f, 180f);
        // The scale is clamped to 0.1-10.
        _tcScale = Mathf.Clamp(Convert.ToSingle(d[4]), 0.1f, 10f);
        // The offer state is raised to at least 0, and a later state is left as it is.
        if (_tcState < 0) _tcState = TeamContracts.Voting;
        Notices.Poke();
    }

}
