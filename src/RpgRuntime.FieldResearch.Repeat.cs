/*
 * Runs the gear salvage round trip, the research tool buttons and survey drone, class starter
 * gear, and the client mirror of team contracts and level curses. A salvage starts in AskSalvage
 * or AskSalvageBulk, which stash the choice in _salvageAsk or _salvageAskBulk for the confirm
 * dialog. DoSalvageAsk turns that choice into RequestSalvage calls, each recording a
 * PendingSalvage under a rising id before Net.Salvage sends it. HostSalvage checks and pays on the
 * host, OnSalvageResult applies the answer locally, and TickPendingSalvage resends or drops
 * requests left unanswered. OnTeamOffer and OnTeamState fill the _tc fields that the vote, result
 * and reset methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// The bonus is the ScrapBonus stat, plus the scavenger.salvage class stat only while the
    /// current class id is "scavenger". The same sum serves single rows and the bulk total.
    /// </summary>
    public int SalvagePreview(GearItem g)                          // half value plus the flat bonus (class + relics), min 1
        => SalvageCalc.Value(g, _stats[Stat.ScrapBonus] + (CurrentId == "scavenger" ? ClassStat("scavenger.salvage") : 0f));

    public bool SalvagePending(string uid)
    {
        // Pending requests are keyed by request id rather than uid, so finding a uid needs a scan
        // over every entry.
        foreach (var p in _pendingSalvage.Values) if (p.Uid == uid) return true;
        return false;
    }

    public void AskSalvage(GearItem g)
    {
        // A second click on an item already in flight does nothing, so one item never has two
        // requests.
        if (SalvagePending(g.uid)) return;
        // Items that SalvageCalc flags wait for the dialog. Clearing the bulk batch makes
        // DoSalvageAsk take the single-item branch. Unflagged items go straight out as a non-bulk
        // request.
        if (SalvageCalc.NeedsConfirm(g))
        {
            _salvageAsk = g; _salvageAskBulk = null;
            OpenSalvageDialog();
            return;
        }
        RequestSalvage(g, false);
    }

    // Bag-wide batch: every unequipped Common/Uncommon item not already in flight.
    public void AskSalvageBulk()
    {
        // The batch is a snapshot taken now. When the dialog is confirmed, RequestSalvage checks
        // each item again against the bag and the pending set.
        var batch = new List<GearItem>();
        foreach (var g in _store.Data.inventory)
            if (g.rarity <= 1 && !_store.Data.IsEquipped(g) && !SalvagePending(g.uid)) batch.Add(g);
        if (batch.Count == 0) { Toast("No unequipped Common or Uncommon gear", Color.gray, 3f); return; }
        _salvageAsk = null; _salvageAskBulk = batch;
        // A SalvageConfirm value of "none", in any case and with outer spaces ignored, sends the
        // batch at once without a dialog.
        if (Plugin.Cfg.SalvageConfirm.Value.Trim().ToLowerInvariant() == "none") { DoSalvageAsk(); return; }
        OpenSalvageDialog();
    }

    /// <summary>
    /// Both branches set the title through the out parameter. The bulk body adds up the preview of
    /// each item, so three items previewing 4, 4 and 7 read "+15".
    /// </summary>
    private string SalvageDialogText(out string title)
    {
        if (_salvageAskBulk != null)
        {
            int total = 0;
            foreach (var g in _salvageAskBulk) total += SalvagePreview(g);
            title = "SALVAGE ALL COMMON / UNCOMMON?";
            return $"Salvage {_salvageAskBulk.Count} item{(_salvageAskBulk.Count == 1 ? "" : "s")} for +{total} {Scrap.Short}"
                + (Plugin.Cfg.SalvageGivesXp.Value ? " (and their salvage XP)" : "") + "? Equipped gear is kept.";
        }
        var item = _salvageAsk;
        title = "SALVAGE?";
        // With nothing stashed the body is empty, but the title is already set because the out
        // value must be assigned.
        if (item == null) return "";
        string extra = "";
        var set = GearSets.Get(item.set);
        if (set != null)
        {
            // TryGetValue leaves worn at 0 when no piece of the set is worn.
            GearSets.Worn(_store.Data.EquippedItems()).TryGetValue(set.id, out int worn);
            extra = $" <color=#ffcc66>This is part of the {set.name} set (you wear {worn}/4).</color>";
            // The bonus warning shows only for a worn item when exactly 2 or 4 pieces are worn.
            // With 3 worn, taking one off still leaves 2.
            if (_store.Data.IsEquipped(item) && (worn == 2 || worn == 4))
                extra += $" <color=#ff9999>You'll lose the {set.name} {worn}-piece bonus.</color>";
        }
        if (!string.IsNullOrEmpty(item.unique)) extra += " <color=#ffcc66>This is a Unique - you may not find another.</color>";
        int tier = GearX.Tier(item);
        // Tier 1 maps to the first entry of TierNames, hence the minus one.
        if (tier >= 1) extra += $" <color=#ffcc66>It's {GearX.TierNames[tier - 1]} ({item.attune} attunement) - that progress is lost.</color>";
        int mods = 0;
        // Empty module slots are skipped, so only filled ones are counted and named as going back
        // to the bag.
        foreach (var m in item.modules) if (!string.IsNullOrEmpty(m)) mods++;
        if (mods > 0) extra += $" Its {mods} module{(mods == 1 ? "" : "s")} go back to your bag.";
        return $"Salvage {Cursed.RarityName(item)} {item.name} for +{SalvagePreview(item)} {Scrap.Short}?" + extra
            + (_store.Data.IsEquipped(item) ? " It's equipped: it will be unequipped first." : "") + " This can't be undone.";
    }

    private void DoSalvageAsk()
    {
        // Bulk items go out flagged as bulk and a single item unflagged. Both fields are cleared
        // afterwards, so a repeated confirm sends nothing.
        if (_salvageAskBulk != null) { foreach (var g in _salvageAskBulk) RequestSalvage(g, true); }
        else if (_salvageAsk != null) RequestSalvage(_salvageAsk, false);
        _salvageAsk = null; _salvageAskBulk = null;
    }

    // Sends the request to the host; the item stays in the bag until the answer arrives.
    private void RequestSalvage(GearItem g, bool bulk)
    {
        var run = _store.Data;
        // Items no longer in the bag, or already awaiting an answer, are skipped. This covers bulk
        // entries that changed while the dialog was open.
        if (run.FindItem(g.uid) == null || SalvagePending(g.uid)) return;
        // HostSalvage refuses equipped items, so the item comes off here before the request is
        // sent.
        if (run.IsEquipped(g)) Unequip(g);
        _store.MarkDirty();
        _store.SaveNow();
        // The pre-increment makes the first request id 1. Ids keep rising for the session, so a
        // late answer cannot match a newer request.
        int id = ++_salvageSeq;
        _pendingSalvage[id] = new PendingSalvage { Uid = g.uid, Name = g.name, Rarity = g.rarity, SentAt = Time.unscaledTime, Bulk = bulk };
        // Dropping the cached row label makes the bag row be rebuilt while the request is pending.
        _rowLabels.Remove(g.uid);
        Net.Salvage(id, g.uid, bulk);
    }

    // Unanswered requests are sent once more after 5 s, then given up.
    private void TickPendingSalvage()
    {
        // With nothing pending, the tick returns before reading the clock or allocating anything.
        if (_pendingSalvage.Count == 0) return;
        float now = Time.unscaledTime;
        // Both lists are created only when needed, through ??=. Resends and drops are gathered
        // first and applied after the loop, because removing from a dictionary while enumerating
        // it throws.
        List<int> failed = null, resend = null;
        foreach (var kv in _pendingSalvage)
        {
            // A request sent at t=0 is resent at the first tick at or after 5 s, with its clock
            // restarted. It is dropped at the first tick at or after 10 s.
            if (now - kv.Value.SentAt < 5f) continue;
            if (!kv.Value.Retried)
            {
                kv.Value.Retried = true; kv.Value.SentAt = now;
                (resend ??= new List<int>()).Add(kv.Key);
            }
            else (failed ??= new List<int>()).Add(kv.Key);
        }
        if (resend != null)
            foreach (int id in resend) Net.Salvage(id, _pendingSalvage[id].Uid, _pendingSalvage[id].Bulk);
        if (failed == null) return;
        // A dropped request only loses its pending entry and label. The item was never removed
        // locally, so it stays in the bag.
        foreach (int id in failed)
        {
            var p = _pendingSalvage[id];
            _pendingSalvage.Remove(id);
            _rowLabels.Remove(p.Uid);
            Toast("Couldn't reach the host - " + p.Name + " not salvaged", Color.gray, 3f);
            Plugin.Log.LogWarning($"[net] salvage of {p.Name} (#{id}) got no answer from the host: nothing changed.");
        }
    }

    private void DrawResearchHudX(float vw, float vh)
    {
        // Text is drawn only on Repaint events, with the menu closed and a vault target present.
        if (Event.current.type != EventType.Repaint || _menuOpen || _rxVault == null) return;
        // The shown hold time is capped at 6, so a 7.3 s hold reads "6.0 / 6 s".
        string line = _rxVaultHold > 0.05f
            ? string.Format("Cracking the vault... {0:0.0} / 6 s (monsters hear it)", Mathf.Min(_rxVaultHold, 6f))
            : "[Hold " + InteractKey() + "] Crack the vault (6 s, loud)";
        var W = _smallCenter;
        float lh = LineH(W) + 2f;
        // The row sits 60% down the screen plus 2.8 line heights.
        ShadowLabel(new Rect(0, vh * 0.6f + lh * 2.8f, vw, lh), line, W, RxGold, 1f);
    }

    // Class tools and the survey drone. Rows continue the caller's layout and the y below them is returned.
    private float DrawResearchToolsX(Rect area, float y)
    {
        // Without a level, or with no live local player, no rows are drawn and y comes back
        // unchanged.
        if (!Game.InLevel()) return y;
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || !Game.IsAlive(local)) return y;
        // Twin Pads is offered only to the courier class, even when the research is owned.
        bool twin = Research.Has("twin_pads") && CurrentId == "courier";
        bool cart = Research.Has("insulated_cart");
        bool drone = Research.Has("survey_drone");
        int n = (twin ? 1 : 0) + (cart ? 1 : 0) + (drone ? 1 : 0);
        if (n == 0) return y;
        // Buttons share the width with 8 px gaps, capped at 420 scaled by the font factor. For
        // example, a 900 px area with 3 buttons gives (900 - 16) / 3 ≈ 294.7 each, below the cap.
        float bw = Mathf.Min(420f * _fontMul, (area.width - (n - 1) * 8f) / n);
        float x = area.x;
        if (twin)
        {
            if (Btn(new Rect(x, y, bw, BtnH), "Twin Pads: put Drop Pad 2 here", true))
                Net.SendClassAction(ClassHost.Act.ResX1, local.transform.position);
            x += bw + 8f;
        }
        if (cart)
        {
            if (Btn(new Rect(x, y, bw, BtnH), "Insulated Cart: the nearest cart", true))
                Net.SendClassAction(ClassHost.Act.ResX2, local.transform.position);
            x += bw + 8f;
        }
        if (drone)
        {
            // The drone counts as used once _rxDroneKey equals the current level key, and the
            // button is then disabled.
            bool used = _rxDroneKey == LevelKeyX();
            if (Btn(new Rect(x, y, bw, BtnH), used ? "Survey Drone: used this level" : "Survey Drone: mark what's ahead", !used))
                LaunchDroneX(local);
        }
        // The returned y moves down by one button height plus 4 px only when at least one row was
        // drawn.
        return y + BtnH + 4f;
    }

    // Marks valuables up to 22 m ahead along the aim; the nearest go to the marker pool for 10 s.
    private void LaunchDroneX(PlayerAvatar local)
    {
        var cam = Camera.main;
        // The aim is flattened to horizontal. If the camera looks almost straight down, so the
        // flat vector is near zero, the fallback is world forward.
        Vector3 fwd = cam != null ? cam.transform.forward : local.transform.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
        Vector3 pos = local.transform.position;
        // The cart membership set is refreshed first if its scan window has expired, so InCart
        // below reads current data.
        if (_scanTill <= Time.time) RefreshCartSet(_inCarts);
        var hits = new List<(ValuableObject v, float val, float dist)>();
        foreach (var e in Game.Valuables())
        {
            var v = e.v;
            if (e.val <= 0) continue;
            Vector3 d = v.transform.position - pos; float dist = d.magnitude;
            if (dist > 22f) continue;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            // Within 5 m, valuables count in any direction. Farther out they need a flat bearing
            // whose dot product with the aim is at least 0.25, which is about 75.5° either side.
            if (dist > 5f && flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, fwd) < 0.25f) continue;
            // valuables already in a cart are skipped
            var pgx = v.GetComponent<PhysGrabObject>();
            if (InCart(pgx, DetOf(pgx))) continue;
            hits.Add((v, e.val, dist));
        }
        if (hits.Count == 0) { Toast("Survey Drone: nothing found ahead", ResTeal, 3f); return; }
        // Nearest first, so the marker limit keeps the closest finds.
        hits.Sort((a, b) => a.dist.CompareTo(b.dist));
        float until = Time.time + 10f;
        int take = Mathf.Min(Research.DroneMarkers, hits.Count);
        for (int k = 0; k < take; k++) AddTracked(hits[k].v, hits[k].val, until, false, null, null);
        // The level is marked used only after something was marked. An empty sweep returns earlier
        // and leaves the drone available.
        _rxDroneKey = LevelKeyX(); _scanHudAt = 0f;
        Toast($"Survey Drone: {take} valuable{(take == 1 ? "" : "s")} marked for 10 s", ResTeal, 3f);
        Plugin.Log.LogInfo($"[research] Survey Drone: {take} valuables marked.");
    }

    // The host's answer to a salvage request.
    public void OnSalvageResult(int id, bool ok, string uid, int scrap, string reason)
    {
        // p is null when the id is unknown, for example an answer that arrives after
        // TickPendingSalvage gave up on the request.
        _pendingSalvage.TryGetValue(id, out var p);
        _pendingSalvage.Remove(id);
        var run = _store.Data;
        var g = run.FindItem(uid);
        _rowLabels.Remove(uid);
        if (!ok)
        {
            // A refusal for a request no longer pending is ignored silently.
            if (p == null) return;
            string why = reason switch { "equipped" => "unequip it first", "gone" => "the host doesn't have that item (try again in a moment)", "done" => "it was already salvaged", _ => reason };
            // "done" means the host already salvaged the item, so any local copy is removed and
            // its modules go back to the bag.
            if (reason == "done" && g != null) { ModulesBackToBag(g); run.inventory.Remove(g); _gearRowText.Remove(uid); _store.MarkDirty(); }
            Toast("Couldn't salvage " + p.Name + ": " + why, new Color(1f, 0.4f, 0.35f), 3f);
            MenuSound(UiSound.Error);
            return;
        }
        // SalvageGivesXp honors Studious Mind as "every source of XP": the popup doubles with
        // the grant, matching what the progress bar receives.
        bool studious = g != null && GearX.Has(g, "gear.studious");
        if (g != null) NoteBuyback(g, scrap);   // value remembered for the buy-back
        // A success applies even when p is null, so a late answer still removes the item. XP and
        // parts below need p, because they use its stored rarity.
        if (g != null) { Unequip(g); ModulesBackToBag(g); run.inventory.Remove(g); _gearRowText.Remove(uid); }
        if (!run.salvaged.Contains(uid)) run.salvaged.Add(uid);
        if (Plugin.Cfg.SalvageGivesXp.Value && p != null)
        {
            int sxp = Gear.Rarity(p.Rarity).salvageXp;
            if (CurrentId == "quartermaster")
                sxp = Mathf.RoundToInt(sxp * (1f + Mathf.Clamp(ClassStat("quartermaster.salvage"), 0f, 100f) / 100f));
            if (studious) sxp *= 2;
            GiveXp(sxp, null, "salvage");
        }
        if (p != null) PartsOnSalvage(p.Rarity);
        Account.Count("salvages");
        _store.MarkDirty();
        _store.SaveNow();
        MenuSound(UiSound.Confirm);
    }

    // Host side: checks the item against the sender's stored run, removes it and pays the scrap.
    public static (bool ok, int scrap, string reason) HostSalvage(int actor, string steamId, string uid, bool isLocal, bool bulk)
    {
        var rt = Instance;
        // The local player's run is the live store. A remote player's run comes from SaveBook
        // under the run key and their Steam id.
        RunSave run = isLocal ? ((object)rt != null ? rt._store.Data : null) : SaveBook.Get(RunInfo.Key, steamId);
        // && binds tighter than ||, so a missing run always fails, while a temporary key fails
        // only for remote senders.
        if (run == null || RunStore.IsTempKey(RunInfo.Key) && !isLocal) return (false, 0, "not verified");
        // The checks run in order: already salvaged, trade lock, missing item, worn item. The
        // reason strings match the cases OnSalvageResult translates.
        if (run.salvaged.Contains(uid)) return (false, 0, "done");
        if (TradeLocked(uid)) return (false, 0, "it's in a gear trade right now");
        var g = run.FindItem(uid);
        if (g == null) return (false, 0, "gone");
        if (run.IsEquipped(g)) return (false, 0, "equipped");
        // A local player's bonus comes from the live stats. A remote player's comes from
        // Scrap.BonusOf(actor).
        float bonus = isLocal ? rt?.StatValue(Stat.ScrapBonus) ?? 0f : Scrap.BonusOf(actor);
        if (isLocal)
        {
            if (rt != null && rt.CurrentId == "scavenger")
                bonus += Mathf.Clamp(rt.ClassStat("scavenger.salvage"), 0f, 30f);
        }
        else
        {
            var cs = ClassStats.Of(actor);
            // The remote scavenger stat uses the same 0–30 clamp as the local one.
            if (cs != null && cs.ClassId == "scavenger" && cs.Stats.TryGetValue("scavenger.salvage", out float sv))
                bonus += Mathf.Clamp(sv, 0f, 30f);
        }
        int scrap = SalvageCalc.Value(g, bonus);
        ShopX.HostNoteSalvage(actor, uid, scrap);
        run.inventory.Remove(g);
        run.salvaged.Add(uid);
        // Only the 400 newest salvaged uids are kept. At 401 entries, the oldest one is dropped.
        if (run.salvaged.Count > 400) run.salvaged.RemoveRange(0, run.salvaged.Count - 400);
        // An empty Steam id belongs to the local player and is booked under "local".
        string who = steamId == "" ? "local" : steamId;
        // Scrap is added only when positive. Otherwise the current balance is read, so Tell still
        // reports a figure.
        double balance = scrap > 0 ? SaveBook.AddScrap(RunInfo.Key, who, scrap, "") : Scrap.HostBalance(who);
        // Only remote runs mark SaveBook dirty, because the local run is saved by the client path
        // in OnSalvageResult.
        if (!isLocal) SaveBook.MarkDirty();
        Scrap.Tell(actor, who, balance, scrap, bulk ? "Salvaged gear" : "Salvaged " + g.name);
        Plugin.Log.LogInfo($"Salvage: {ClassClaims.NameOf(actor)} salvaged {Gear.Rarity(g.rarity).name} {g.name} for {scrap} {Scrap.Short}.");
        return (true, scrap, "");
    }

    private void OpenSalvageDialog() => OpenDialog(DialogKind.Salvage, null);

    private void EnsureStarterGear()
    {
        if (!Starters.GearOn || Current == null) return;
        if (!Game.InLevel() && !Game.InShopLevel()) return;        // no gear churn outside a level or the shop
        if (RunStore.IsTempKey(RunInfo.Key)) return;               // scratch side: the stored run is never touched
        var run = _store.Data;
        // Once starterFor matches the current class, the swap has already run for it and the
        // method stops.
        if (run.starterFor == Current.id) return;
        var def = Starters.Def(Current.id);
        // Swap: drop any OTHER class's whites (worn ones come off first so the counts below stay true).
        for (int i = run.inventory.Count - 1; i >= 0; i--)
        {
            var g = run.inventory[i];
            if (!Starters.Is(g) || g.starter == Current.id) continue;
            if (run.IsEquipped(g)) Unequip(g);
            run.inventory.RemoveAt(i);
        }
        // starterFor is recorded before the def check, so a class with no starter is not processed
        // again.
        run.starterFor = Current.id; _store.MarkDirty();
        if (def == null) return;                                    // pick was cleared: plain run again
        // If this class's starter is already in the bag, none is added.
        foreach (var x in run.inventory)
            if (x.starter == Current.id) return;                    // already has this class's whites
        var g2 = Starters.Make(def);
        if (g2 == null) return;
        GiveGear(g2, "class starter");
        int si = Plugin.Rpg.SlotIndex(g2.slot);
        // The new item is equipped only when its slot index is valid and that slot is empty, so
        // worn gear is never replaced.
        if (si >= 0 && si < run.equipped.Length && string.IsNullOrEmpty(run.equipped[si])) Equip(g2);
        _statsDirty = true;
    }

    public RunSave HostRun => _store?.Data;

    public void MarkRunDirty() => _store.MarkDirty();

    public void OnTeamOffer(object[] d)
    {
        // The payload is [contract id, target, level, vote seconds, scale]. A short or mistyped
        // payload is ignored.
        if (d == null || d.Length < 5 || !(d[0] is string id) || !(d[1] is int tgt) || !(d[2] is int lvl)) return;
        var def = TeamContracts.Get(id);
        if (def == null) return;
        // A new contract or level re-opens voting and payout. A repeat of the same offer keeps
        // them.
        if (_tcDef == null || _tcLevel != lvl || _tcDef.id != id) { _tcVoted = false; _tcRewarded = false; }
        _tcDef = def; _tcTarget = tgt; _tcLevel = lvl;
        float vs = Convert.ToSingle(d[3]);
        // Negative vote seconds mark a board vote. The clamp to 0–180 then puts the end time at
        // now.
        _tcBoardVote = vs < 0f;
        _tcVoteEnd = Time.time + Mathf.Clamp(vs, 0f, 180f);
        _tcScale = Mathf.Clamp(Convert.ToSingle(d[4]), 0.1f, 10f);
        // The state moves to Voting only from none (below 0), so a repeat offer leaves a running
        // state alone.
        if (_tcState < 0) _tcState = TeamContracts.Voting;
        Notices.Poke();
    }

    // int[] answers on the wire + cumulative haul riding at the end + the log line.
    public void OnTeamState(object[] d)
    {
        // Entries 0–6 are required: state, id, yes count, vote seconds, participants, and log
        // text. Entries 7–11 (level, accept list, decline list, haul, need) are optional and read
        // as empty or 0 when absent.
        if (d == null || d.Length < 7 || !(d[0] is int st) || !(d[1] is string sid)) return;
        if (_tcDef == null || _tcDef.id != sid)
        {
            var found = TeamContracts.Get(sid);
            if (found == null) return;
            _tcDef = found;
        }
        // The host's reopen carries the level so a board contract survives a restart
        if (d.Length > 7 && d[7] is int lvl) _tcLevel = lvl;
        int prev = _tcState; _tcState = st;
        _tcYes = d[2] is int yy ? yy : 0;
        _tcVotes = d[3] is int vv ? vv : 0;
        float vs = Convert.ToSingle(d[4]);
        _tcBoardVote = vs < 0f && st == TeamContracts.Voting;
        _tcVoteEnd = Time.time + Mathf.Clamp(vs, 0f, 180f);
        _tcParticipants = d[5] as int[] ?? Array.Empty<int>();
        _tcYesBy = d.Length > 8 ? (d[8] as int[] ?? Array.Empty<int>()) : Array.Empty<int>();
        _tcNoBy = d.Length > 9 ? (d[9] as int[] ?? Array.Empty<int>()) : Array.Empty<int>();
        _tcHaul = d.Length > 10 && d[10] is float hl ? hl : 0f;
        _tcNeed = d.Length > 11 && d[11] is float nd ? nd : 0f;
        var local = Game.LocalPlayer();
        // _tcVoted turns true once the local actor appears in either list. Nothing here sets it
        // back to false.
        if (local != null && (Array.IndexOf(_tcYesBy, Game.ActorNumber(local)) >= 0 || Array.IndexOf(_tcNoBy, Game.ActorNumber(local)) >= 0)) _tcVoted = true;
        string line = d[6] as string ?? "";
        // The popup fires only on a state change and is cut to 80 characters. State 3 is shown in
        // red.
        if (line != "" && prev != st)
            Notify(PopupKind.Contract, line.Length > 80 ? line.Substring(0, 80) : line,
                st == 3 ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.8f, 0.35f), "teamcontract");
        // States 2 and 3 settle the contract as won and failed. The payout runs only on the change
        // into them, not on repeats.
        if (st == 2 || st == 3) { if (prev != st) ApplyTeamResult(st == 2); }
        _contractSig = "";                      // reopen the bulletin next level even if it reads the same
        Notices.Poke();
    }
    private bool IsTeamParticipant()
    {
        var local = Game.LocalPlayer();
        return local != null && Array.IndexOf(_tcParticipants, Game.ActorNumber(local)) >= 0;
    }
    // One-shot payout mirroring the host: reward parts + loot to participants, reputation to the giver.
    private void ApplyTeamResult(bool won)
    {
        // _tcRewarded keeps this to one payout until OnTeamOffer or TeamContractLevelReset clears
        // it. Non-participants return early, including the reputation change.
        if (_tcDef == null || _tcRewarded || !IsTeamParticipant()) return;
        _tcRewarded = true; var def = _tcDef;
        if (won)
        {
            // rewards scaled by the mirrored multiplier
            if (def.gear >= 0)
            {
                var ig = Gear.RollExact(new System.Random(), def.gear);
                // The rolled item's freeValue is set to its gross salvage value.
                ig.freeValue = SalvageCalc.Gross(ig);
                GiveGear(ig, "team contract");
            }
            if (def.attr > 0) { _store.Data.bonusAttributePoints += def.attr; Notify(PopupKind.Level, $"+{def.attr} attribute point (team contract)"); }
            AddParts(TeamContracts.ScaledParts(def, _tcScale), "team contract");
            Banner("TEAM CONTRACT COMPLETE: " + def.name.ToUpperInvariant(), new Color(0.55f, 1f, 0.55f), 5f);
            Account.Count("teamwins");
        }
        else Banner("TEAM CONTRACT FAILED: " + def.name.ToUpperInvariant(), new Color(1f, 0.45f, 0.4f), 5f);
        // Reputation goes to the contract's giver, win or lose.
        var giver = ContractBoard.TeamGiver(def.id);
        // A win gives TierRep[1]. A loss costs 1. An empty giver gets nothing.
        if (giver != "") ChangeRep(giver, won ? ContractBoard.TierRep[1] : -1, "team contract " + def.name);
        _statsDirty = true; _store.MarkDirty();
    }

    // Curse sync, kept on TeamContracts. "" = this level is uncursed.
    public void OnCurse(string curse, int level)
    {
        TeamContracts.SetCurse(curse, level);
        var run = _store?.Data;
        // Clients copy the curse into their run, while the master does not. An empty curse never
        // overwrites a stored one.
        if (run != null && curse != "" && !Game.IsMaster()) { run.curse = curse; run.curseLevel = level; }
        // The popup shows only when the curse is for the level now being played.
        if (curse != "" && level == RunInfo.LevelIndex)
            Notify(PopupKind.Other, "Cursed this level: " + curse + " - " + TeamContracts.CurseDesc(curse), new Color(1f, 0.45f, 0.4f), "curse");
        _contractSig = "";
    }

    // Client mirror housekeeping: clear a program that ended on an earlier level (win/fail by
    // level end, and anything whose level has come and gone), and re-allow the level's payout.
    private void TeamContractLevelReset()
    {
        // A program still running on this level is kept.
        if (_tcDef != null && _tcLevel == RunInfo.LevelIndex && _tcState >= 0) { _tcHoldStart = -1f; return; }
        // All other cases clear the mirror and re-allow voting and payout.
        _tcDef = null; _tcState = -1; _tcVoted = false; _tcRewarded = false;
        _tcParticipants = Array.Empty<int>(); _tcHoldStart = -1f;
    }

    // ---------------- Voting ----------------
    private bool TeamVoting => _tcDef != null && _tcState == TeamContracts.Voting && _tcLevel == RunInfo.LevelIndex
        && (Game.InLevel() || Game.ClassSelectionOpen());

    private string TeamVoters()
    {
        // Names is a local helper that turns actor numbers into a comma-separated list of names.
        string Names(int[] ids) { var n = new List<string>(); foreach (int id in ids) n.Add(ClassClaims.NameOf(id)); return string.Join(", ", n); }
        var waiting = new List<string>();
        // Waiting names are listed only during Voting: players found in neither the accept nor the
        // decline list.
        if (_tcState == TeamContracts.Voting) foreach (var p in Game.Players())
        {
            if (p == null) continue;
            int actor = Game.ActorNumber(p);
            if (Array.IndexOf(_tcYesBy, actor) < 0 && Array.IndexOf(_tcNoBy, actor) < 0) waiting.Add(ClassClaims.NameOf(actor));
        }
        var parts = new List<string>();
        if (_tcYesBy.Length > 0) parts.Add("<color=#73ff66>Accept:</color> " + Names(_tcYesBy));
        if (_tcNoBy.Length > 0) parts.Add("<color=#ff7a6b>Decline:</color> " + Names(_tcNoBy));
        if (waiting.Count > 0) parts.Add("<color=#ffd75a>Waiting:</color> " + string.Join(", ", waiting));
        return string.Join("   ", parts);
    }
    private string TeamVoteCount()
    {
        int players = Mathf.Max(1, Game.Players().Count);
        // The per-player accept list counts when either list has entries. When both are empty, the
        // host's tally is used. With 4 players, 2 accepting and 1 declining, 1 is waiting.
        int yes = _tcYesBy.Length > 0 || _tcNoBy.Length > 0 ? _tcYesBy.Length : _tcYes;
        return $"Accept {yes} · Decline {_tcNoBy.Length} · Waiting {Mathf.Max(0, players - yes - _tcNoBy.Length)} (of {players})";
    }
    // "Big Haul" progress line from the mirrored haul counter
    private string TeamHaulLine()
    {
        // Only the big_haul contract with a positive need gets a line. !(x > 0f) also rejects NaN.
        if (_tcDef == null || _tcDef.id != "big_haul" || !(_tcNeed > 0f)) return "";
        return $"Hauled ${_tcHaul:N0} / ${_tcNeed:N0} ({_tcTarget}% of the level's goal)";
    }

    // The live vote rule, as plain words for the Contracts window's intro.
    private static string VoteRuleText() =>
        Plugin.Cfg.TeamVoteMode.Value == TeamVote.Host ? "the host decides"
        : Plugin.Cfg.TeamVoteMode.Value == TeamVote.Unanimous ? "everyone must accept" : "majority decides";
    private void VoteTeam(bool accept)
    {
        // Each player votes once per offer, whether by button or by hold.
        if (!TeamVoting || _tcVoted) return;
        _tcVoted = true; Notices.ActedOn("team");
        Net.SendTeamVote(accept);
        Toast(accept ? "You voted to accept " + _tcDef.name : "You voted to decline " + _tcDef.name,
            accept ? new Color(0.55f, 1f, 0.55f) : Color.gray, 2.5f);
    }

    // Hold the Call Out key to agree. Only while voting and nothing else owns the key (menu/chat).
    private void TickTeamVoteHold(PlayerAvatar local)
    {
        // Any blocking condition resets the hold timer, so an interrupted hold starts over.
        if (!TeamVoting || _tcVoted || _menuOpen || !Game.IsAlive(local) || ChatOpen.Value())
        { _tcHoldStart = -1f; return; }
        bool held = _held.Contains(Plugin.Cfg.CallOutKey.Value) || (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadCallOutButton.Value));
        if (!held) { _tcHoldStart = -1f; return; }
        if (_tcHoldStart < 0f) _tcHoldStart = Time.unscaledTime;
        // One second of continuous hold, on unscaled time, casts an accept vote and clears the
        // timer.
        if (Time.unscaledTime - _tcHoldStart >= 1f) { _tcHoldStart = -1f; VoteTeam(true); }
    }
}
