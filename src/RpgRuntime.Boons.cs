/*
 * Client-side handling of the shared run state: OnRunShape reacts to each new state by dropping
 * cached text, flagging stats for a rebuild, showing run notes, clearing local route and heat
 * picks, recording heat clears and scheduling the return to the main menu. The Draw methods stack
 * the milestone reward, boon or victory vote, route and heat panels downward, each returning the y
 * below itself. Their buttons send votes or milestone takes through Net, and the host's answer
 * arrives in OnMilestoneTaken. TickRunShape works out Lone Wolf and the behind-the-crew flag on a
 * half-second cadence, and ApplyRunExtras turns those flags into stat changes when stats rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG;

// Run shape on the client: the milestone Unique/payout choice, the team's boon,
// route and heat votes, the run notes, and the boons list in the shop.
internal sealed partial class RpgRuntime
{
    // A milestone class switch: the new class starts at the reached level with its points to spend again.
    private void ApplyMilestoneSwitch(int toLevel, int milestone, string fromName)
    {
        // Only moves upward: a target at or below the current level does nothing.
        if (Current == null || CurrentProgress == null || toLevel <= CurrentProgress.level) return;
        // A negative milestone means a free re-pick, which keeps the attribute allocation.
        if (milestone < 0) { ApplyRepick(toLevel, fromName); return; }
        _store.Data.switchMilestone = milestone;
        int xp = 0;
        // Sums the XP of every level step from the current level up to toLevel; from level 3 to 5
        // that is XpToNext(3) + XpToNext(4).
        for (int lv = CurrentProgress.level; lv < toLevel; lv++) xp += Leveling.XpToNext(lv);
        // Partial XP toward the next level is dropped first, so only the summed per-level amounts
        // are added through AddXp.
        CurrentProgress.xp = 0;
        Leveling.AddXp(CurrentProgress, xp);
        // Clearing attributes is what sets this apart from ApplyRepick: every attribute point
        // becomes unspent again, as the notice says.
        _store.Data.attributes.Clear();
        _statsDirty = true;
        // Runs after the level jump so that any perk milestones passed by the jump are handled.
        CheckPerkMilestones();
        Notify(PopupKind.Level, $"Milestone switch: {Current.name} starts at Lv {CurrentProgress.level} - {Leveling.AvailablePoints(CurrentProgress)} skill points and your attribute points to spend ({MenuPrompt}). Your {fromName} is on the bench.", null, "level");
        Plugin.Log.LogInfo($"[class] milestone {milestone} switch: {fromName} -> {Current.id} at level {CurrentProgress.level}.");
        // Saved at once rather than on a later save.
        _store.SaveNow();
    }
    // A free re-pick: the new class starts at the reached level, attributes kept.
    private void ApplyRepick(int toLevel, string fromName)
    {
        if (Current == null || CurrentProgress == null) return;
        // Clears the stored re-pick level and seen flag before the level jump is applied.
        _store.Data.repickLevel = 0;
        _store.Data.repickSeen = false;
        int xp = 0;
        for (int lv = CurrentProgress.level; lv < toLevel; lv++) xp += Leveling.XpToNext(lv);
        CurrentProgress.xp = 0;
        Leveling.AddXp(CurrentProgress, xp);
        _statsDirty = true;
        CheckPerkMilestones();
        Notify(PopupKind.Level, $"Free re-pick: {Current.name} starts at Lv {CurrentProgress.level} - {Leveling.AvailablePoints(CurrentProgress)} skill points to spend ({MenuPrompt}). Your {fromName} is on the bench.", null, "level");
        Plugin.Log.LogInfo($"[migrate] free re-pick: {fromName} -> {Current.id} at level {CurrentProgress.level}.");
        _store.SaveNow();
    }
    // The deep-run guide: every unlock with its level, then the map modifiers.
    private string DepthGuideText()
    {
        var sb = new StringBuilder();
        // With deep-run content off, the guide is this one grey line and the builder stays unused.
        if (!RunDepth.Enabled) return "<color=#9a9ca0>Deep-run content is off in this lobby (Unlocks/Enabled).</color>";
        foreach (DepthUnlockDef unlock in RunDepth.Data.unlocks)
        {
            if (unlock == null) continue;
            int at = RunDepth.LevelOf(unlock.id);
            // Unlocked entries show name, level and hint; locked ones show only the level, so a
            // hint stays hidden until it is reached.
            sb.Append(RunDepth.Unlocked(unlock.id)
                ? $"<color=#8cf2bf><b>{unlock.name}</b></color>  <color=#9a9ca0>(level {at}, unlocked)</color>\n{unlock.hint}\n"
                : $"<color=#ffd75a><b>{unlock.name}</b></color>  <color=#9a9ca0>Unlocks at level {at}</color>\n");
        }
        // The modifiers header is added only when modifiers exist; locked modifiers show their
        // unlock level instead of risk and reward.
        if (RunDepth.Data.modifiers.Length != 0)
        {
            sb.Append("\n<b>MAP MODIFIERS</b>\n");
            foreach (MapModifierDef mod in RunDepth.Data.modifiers)
                sb.Append(RunDepth.Unlocked(mod.unlock)
                    ? "<b>" + mod.name + "</b>: " + mod.risk + "; " + mod.reward + "\n"
                    : $"<color=#9a9ca0>{mod.name}: unlocks at level {RunDepth.LevelOf(mod.unlock)}</color>\n");
        }
        return sb.ToString();
    }
    public void OnRunShape(RunShape.State old, RunShape.State s)
    {
        // -1 and null never match a real key, so the HUD, banner and boon text are all rebuilt
        // from the new state; DrawShopBoons compares _boonsTextFor by reference.
        _rsHudFor = -1; _rsBannerFor = -1; _boonsTextFor = null;       // rebuild off the fresh state
        // Stats are rebuilt only when crew XP or the number of boons changed; other state changes
        // leave them as they are.
        if (s.CrewXp != old.CrewXp || s.Boons.Length != old.Boons.Length) _statsDirty = true;
        // Every held boon is reported to Account on each update, including ones already seen.
        foreach (string b in s.Boons) Account.SeeBoon(b);
        // Seq stops a note from showing twice when a state with the same sequence number arrives
        // again.
        if (s.Note != "" && s.Seq != _rsNoteSeq)
        {
            _rsNoteSeq = s.Seq;
            foreach (string line in s.Note.Split('\n')) if (line != "") ShowRunNote(line);  // one share can carry several notes
        }
        Notices.Poke();
        // a new route or heat vote opened: the local pick starts empty
        if (s.RouteFor >= 0 && s.RouteChosen < 0 && (s.RouteFor != old.RouteFor || old.RouteChosen >= 0)
            && s.RouteOptions.Length > 1) { RunShape.MyRouteVote = -1; }
        // Same reset for heat, keyed on a changed HeatFor with at least two cards.
        if (s.HeatFor != 0 && s.HeatFor != old.HeatFor && s.HeatOffer.Length > 1) { RunShape.MyHeatVote = -1; }
        // a chapter just cleared at heat N: record it
        if (Heat.On && old.Seq > 0 && s.Milestones > old.Milestones && old.Heat > 0)
        {
            // Only a new overall record shows a notification; the per-difficulty record is saved
            // silently.
            if (Account.Record("heat", old.Heat)) Notify(PopupKind.Other, $"New record: a chapter cleared at heat {old.Heat}", new Color(1f, 0.85f, 0.35f), "heat-record");
            Account.Record("heat." + DifficultyName(DifficultyPresets.Label), old.Heat);
        }
        // the run is complete: after a short wait everyone goes back to the main menu
        if (s.Complete && !old.Complete && old.Seq > 0) StartCoroutine(LeaveAfterEnd());
    }
    private System.Collections.IEnumerator LeaveAfterEnd()
    {
        // Real-time wait, so a changed time scale doesn't stretch the 15 seconds.
        yield return new WaitForSecondsRealtime(15f);
        // After the wait the run must still be complete and the player outside a level, otherwise
        // nothing happens.
        if (!RunShape.Cur.Complete || Game.InLevel() || RunManager.instance == null) yield break;
        Plugin.Log.LogInfo("[season] run complete: back to the main menu.");
        try { RunManager.instance.StartCoroutine(RunManager.instance.LeaveToMainMenu()); }
        catch (Exception e) { Plugin.Log.LogWarning("[season] couldn't go back to the main menu (" + (e.GetBaseException().Message) + ") - leave from the game's menu."); }
    }
    // A run note is "kind|text": streak+/streak-, milestone, victory, finale2, season,
    // heat, crew and sweep get their own banner, toast and sound; anything else is a plain toast.
    private void ShowRunNote(string note)
    {
        int bar = note.IndexOf('|');
        // Needs a '|' past the first character: "heat|Heat 3" gives kind "heat" and text "Heat 3",
        // while a note without a bar, or starting with one, has an empty kind and goes to the
        // default toast.
        string kind = bar > 0 ? note.Substring(0, bar) : "", text = bar > 0 ? note.Substring(bar + 1) : note;
        switch (kind)
        {
            case "streak+": Notify(PopupKind.Other, text, new Color(1f, 0.72f, 0.2f), "streak"); MenuSound(UiSound.Confirm); break;
            case "streak-": Notify(PopupKind.Other, text, new Color(1f, 0.45f, 0.38f), "streak"); MenuSound(UiSound.Back); break;
            case "milestone":
                Banner(text.ToUpperInvariant(), new Color(1f, 0.85f, 0.35f), 6f); Notify(PopupKind.Other, text, new Color(1f, 0.85f, 0.35f)); MenuSound(UiSound.Confirm); break;
            case "victory":
                Banner(text.ToUpperInvariant(), new Color(1f, 0.85f, 0.35f), 10f); Notify(PopupKind.Other, text, new Color(1f, 0.85f, 0.35f), "victory"); MenuSound(UiSound.Confirm); break;
            case "finale2": Banner(text.ToUpperInvariant(), new Color(1f, 0.4f, 0.3f), 6f); MenuSound(UiSound.Error); break;
            case "season": Banner(text.ToUpperInvariant(), new Color(0.6f, 0.9f, 1f), 8f); Notify(PopupKind.Other, text, new Color(0.6f, 0.9f, 1f), "season"); MenuSound(UiSound.Confirm); break;
            case "heat": Banner(text.ToUpperInvariant(), new Color(1f, 0.55f, 0.3f), 5f); Notify(PopupKind.Other, text, new Color(1f, 0.55f, 0.3f), "heat"); MenuSound(UiSound.Confirm); break;
            case "crew": Banner(text.ToUpperInvariant(), new Color(0.55f, 0.85f, 1f), 4f); Notify(PopupKind.Other, text, new Color(0.55f, 0.85f, 1f), "crew"); MenuSound(UiSound.Confirm); break;
            case "sweep":       // a full sweep: a tenth of the next level's XP, unless at the level cap
                Notify(PopupKind.Other, text, new Color(0.35f, 0.82f, 1f), "sweep");
                // At the level cap the sweep shows only the notice, with no XP.
                if (CurrentProgress != null && CurrentProgress.level < Leveling.MaxLevel)
                    GiveXp(Mathf.Max(1, Mathf.RoundToInt(Leveling.XpToNext(CurrentProgress.level) * 0.1f)), null, "Full Sweep");
                break;
            default: Notify(PopupKind.Other, text, new Color(0.6f, 0.9f, 1f)); break;
        }
    }
    public float BehindXpMult
    {
        // behind-the-crew bonus: on once this client is more than 2 levels under the
        // team, off again within 1 level; the bonus percent comes from the config
        get
        {
            // Single player, no progress or an unknown team level turns the bonus off, and the
            // flag with it.
            if (CurrentProgress == null || !Game.IsMultiplayer() || RunShape.TeamLevel <= 0f) { _behind = false; return 1f; }
            float behind = RunShape.TeamLevel - CurrentProgress.level;
            // Hysteresis: with a team level of 7.5, level 5 is 2.5 behind and turns it on, level 6
            // (1.5 behind) keeps it on, level 6.5 (1.0 behind) turns it off; between 1 and 2 the
            // flag keeps its last value.
            if (behind > 2f) _behind = true; else if (behind <= 1f) _behind = false;
            if (!_behind) return 1f;
            // The config percent is clamped to 0-100, so 25 gives a 1.25 multiplier and 150 is
            // capped at 2.
            return 1f + Mathf.Clamp(Plugin.Cfg.BehindXpBonus.Value, 0f, 100f) / 100f;
        }
    }
    // the run's stat extras: deep-run ones, the crew health bonus, and Lone Wolf
    private void ApplyRunExtras()
    {
        ApplyDepthExtras();
        if (RunShape.CrewHealthPct > 0f) _stats.AddPerm(Stat.MaxHealth, RunShape.CrewHealthPct);
        // These values are the ones the Lone Wolf toast in TickRunShape announces.
        if (_loneWolf) { _stats.AddPerm(Stat.DamageTaken, -30f); _stats.AddPerm(Stat.MoveSpeed, 15f); _stats.AddPerm(Stat.SprintSpeed, 15f); }
    }
    // Run shape, slow tick. Lone Wolf: the last one standing in a level, which isn't
    // sent, so each client works it out itself.
    private void TickRunShape()
    {
        TickNotices();
        TickRunSummary();
        TickDepth();
        TickMigration();
        // The four ticks above run on every call; the rest runs at most every half second of real
        // time.
        if (Time.unscaledTime < _runTickAt) return;
        _runTickAt = Time.unscaledTime + 0.5f;
        // Reading the property only refreshes _behind, so the flag follows level changes even when
        // no XP is being awarded.
        _ = BehindXpMult;
        bool lone = false;
        if (RunShape.Has("lone_wolf") && Game.InLevel() && Game.IsMultiplayer())
        {
            PlayerAvatar lp = Game.LocalPlayer();
            var pls = Game.Players();
            // Needs a living local player and at least two players; any other living player clears
            // the flag.
            if (lp != null && Game.IsAlive(lp) && pls.Count >= 2)
            {
                lone = true;
                foreach (PlayerAvatar p in pls) if (p != null && p != lp && Game.IsAlive(p)) { lone = false; break; }
            }
        }
        // Stats are rebuilt whenever the flag flips, in either direction, but only gaining it
        // shows a toast.
        if (lone != _loneWolf)
        {
            _loneWolf = lone; _statsDirty = true;
            if (lone) Toast("Lone Wolf: last one standing - 30% less damage, 15% faster", new Color(0.82f, 0.82f, 0.82f), 4f);
        }
    }
    // The host's answer to a milestone take: choice 1 is the scrap payout,
    // otherwise a random Unique the player doesn't own yet.
    public void OnMilestoneTaken(int milestone, int choice, bool ok, int paid)
    {
        // Removing the milestone ends the panel's wait and makes RetryTake stop at its next check.
        _rsAsked.Remove(milestone);
        if (!ok) { Toast("That milestone reward was already taken", Bad); return; }
        if (choice == 1)
        {
            Notify(PopupKind.Other, "Milestone " + milestone + ": +" + paid + " " + Scrap.Short, Scrap.Color);
            MenuSound(UiSound.Confirm);
            return;
        }
        var owned = new HashSet<string>();
        // Uniques already in the inventory are passed to RollUnique so that it can skip them.
        foreach (GearItem g in _store.Data.inventory) if (!string.IsNullOrEmpty(g.unique)) owned.Add(g.unique);
        GearItem it = Gear.RollUnique(new System.Random(), owned);
        // The new item's freeValue is its gross salvage value.
        it.freeValue = SalvageCalc.Gross(it);
        GiveGear(it, "milestone " + milestone);
        MenuSound(UiSound.Confirm);
    }
    // The milestone reward (Unique or payout) and the team boon / victory vote, drawn
    // from y down; returns the y below the panel.
    private float DrawRunShapePanel(Rect area, float y)
    {
        List<int> owed = RunShape.MyOwed();
        RunShape.State s = RunShape.Cur;
        bool voting = s.VoteFor != 0 && s.VoteOptions.Length != 0;
        // Nothing is drawn and y comes back unchanged when no reward is owed and no vote is open.
        if (owed.Count == 0 && !voting) return y;
        bool inLevel = Game.InLevel();
        Color gold = new Color(1f, 0.82f, 0.3f);
        float w = area.width - S4;
        float h = S4;
        // The full height is summed before drawing so the fill and border cover every section
        // drawn below.
        if (owed.Count > 0) h += LineH(_h2) + 4f + LineH(_small) + 4f + BtnH + 8f;
        float optionH = 0f;
        if (voting)
        {
            foreach (string option in s.VoteOptions)
                optionH = Mathf.Max(optionH, TextH(VoteLine(s.VoteFor, option), _small, (w - 8f) / 3f - S4));
            h += LineH(_h2) + 4f + LineH(_small) + 4f + BtnH + optionH + S4;
        }
        string waiting = voting ? WaitingFor("boon", s.Votes, RunShape.BoonVoted) : "";
        if (waiting != "") h += LineH(_small) + 4f;
        Rect uniqueBtn = Rect.zero, firstVoteBtn = Rect.zero;
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.45f, 0.35f, 0.05f), 0.25f));
        Border(panel, gold, 2f);
        float cy = panel.y + PadIn, x = panel.x + PadIn;
        if (owed.Count > 0)
        {
            // Only the first owed milestone is offered; the title counts the others.
            int m = owed[0];
            ShadowLabel(new Rect(x, cy, w, LineH(_h2) + 2f), $"MILESTONE {m} REWARD" + (owed.Count > 1 ? $"  (+{owed.Count - 1} more)" : ""), _h2, gold, 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(x, cy, w, LineH(_small) + 2f), inLevel ? "<color=#9a9ca0>Pick it in the truck or the shop.</color>" : "<color=#9a9ca0>Choose one: the other is gone once you pick.</color>", _small);
            cy += LineH(_small) + 4f;
            float half = (w - 4f) / 2f;
            // The buttons stay disabled for 10 seconds after asking, or until OnMilestoneTaken
            // answers, the same 10 seconds after which RetryTake gives up.
            bool waitingOnHost = _rsAsked.Contains(m) && Time.unscaledTime - _rsAskedAt < 10f;
            int payout = RunShape.PayoutFor(m);
            uniqueBtn = new Rect(x, cy, half, BtnH);
            // In a level both buttons are disabled; each choice goes through a confirm dialog
            // before TakeMilestone runs.
            if (Btn(uniqueBtn, "A Unique (Legendary)", !inLevel && !waitingOnHost))
                AskConfirm("TAKE A UNIQUE?", $"A random Unique for one of your gear slots (one you don't have yet).\n\nThe {payout} {Scrap.Short} payout is gone once you take it.", "Take it", () => TakeMilestone(m, 0), false);
            if (Btn(new Rect(x + half + 4f, cy, half, BtnH), $"{payout} {Scrap.Short}", !inLevel && !waitingOnHost))
                AskConfirm("TAKE THE PAYOUT?", $"{payout} {Scrap.Short} now.\n\nThe Unique is gone once you take it.", "Take it", () => TakeMilestone(m, 1), false);
            cy += BtnH + 8f;
        }
        if (voting)
        {
            // The one vote slot carries either a boon vote or the season victory vote, and the
            // title, option names and card texts follow that choice.
            bool victory = Season.IsSeasonVote(s.VoteFor);
            string title = victory ? "VICTORY - END THE RUN, OR KEEP GOING?"
                : "TEAM BOON VOTE (" + (s.VoteFrom != "" ? s.VoteFrom.ToUpperInvariant() : $"MILESTONE {s.VoteFor}") + ")";
            ShadowLabel(new Rect(x, cy, w, LineH(_h2) + 2f), title, _h2, victory ? gold : new Color(0.6f, 0.9f, 1f), 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(x, cy, w, LineH(_small) + 2f), victory
                ? $"<color=#9a9ca0>{s.Votes}/{s.Voters} voted; decided when everyone has, or when the next level starts (then it's Endless). A tie keeps the run going.</color>"
                : $"<color=#9a9ca0>One boon for the whole team, the rest of the run. {s.Votes}/{s.Voters} voted; decided when everyone has, or when the next level starts. You can change your vote.</color>", _small);
            cy += LineH(_small) + 4f;
            if (waiting != "")
            {
                Label(new Rect(x, cy, w, LineH(_small) + 2f), waiting, _small);
                cy += LineH(_small) + 4f;
            }
            float colW = (w - 8f) / 3f;
            // At most three options are drawn.
            for (int i = 0; i < s.VoteOptions.Length && i < 3; i++)
            {
                BoonDef boon = RunShape.Boon(s.VoteOptions[i]);
                var card = new Rect(x + i * (colW + 4f), cy, colW, BtnH + optionH + S4);
                bool mine = RunShape.MyVote == i;
                Box(card, mine, false, false);
                Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, optionH + 2f), VoteLine(s.VoteFor, s.VoteOptions[i]), _small);
                int pick = i, voteFor = s.VoteFor;
                string name = victory ? Season.OptionName(s.VoteOptions[i]) : boon?.name ?? s.VoteOptions[i];
                var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
                if (i == 0) firstVoteBtn = btn;
                // A vote can be changed: the button is disabled only for the current pick and
                // inside a level.
                if (Btn(btn, mine ? "Your vote" : "Vote: " + name, !inLevel && !mine))
                {
                    Notices.ActedOn("boon");
                    // The local pick is set right away, before the host confirms.
                    RunShape.MyVote = pick;
                    Net.SendBoonVote(voteFor, pick);
                    // _shopVote is cleared after each send here, as in the route, heat and
                    // milestone handlers.
                    _shopVote = "";
                    MenuSound(UiSound.Confirm);
                }
            }
        }
        // Each highlight points at the first button of its section, or nothing when that section
        // isn't shown.
        NoticeHighlight("milestone", panel, uniqueBtn);
        NoticeHighlight("boon", panel, firstVoteBtn);
        return panel.yMax + 8f;
    }
    // The route vote for the next level; once chosen it stays visible outside the level.
    private float DrawRoutePanel(Rect area, float y)
    {
        RunShape.State s = RunShape.Cur;
        // Hidden when routes are off, no route vote exists or there is only one option.
        if (!Routes.On || s.RouteFor < 0 || s.RouteOptions.Length <= 1) return y;
        bool open = s.RouteChosen < 0;
        bool inLevel = Game.InLevel();
        // An open vote shows in a level with its buttons disabled; a decided one shows only
        // between levels.
        if (!open && inLevel) return y;
        Color teal = new Color(0.55f, 0.9f, 0.75f);
        float w = area.width - S4;
        int count = Mathf.Min(3, s.RouteOptions.Length);
        // Column width: with w = 600 and three options, (600 - 8) / 3 ≈ 197.3.
        float colW = (w - (count - 1) * 4f) / count;
        float textH = 0f;
        foreach (string route in s.RouteOptions) textH = Mathf.Max(textH, TextH(Routes.Text(route), _small, colW - S4));
        string waiting = open ? WaitingFor("route", s.RouteVotes, Routes.Voted) : "";
        // Height is padding, title, status, the tallest card text, the button, 36 of card padding,
        // and the waiting line when present.
        float h = S4 + LineH(_h2) + 4f + LineH(_small) + 4f + textH + BtnH + 36f + (waiting != "" ? LineH(_small) + 4f : 0f);
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.05f, 0.3f, 0.22f), 0.25f));
        Border(panel, teal, 2f);
        float cy = panel.y + PadIn, x = panel.x + PadIn;
        ShadowLabel(new Rect(x, cy, w, LineH(_h2) + 2f), $"NEXT LEVEL ({s.RouteFor + 1}): CHOOSE A ROUTE", _h2, teal, 2f);
        cy += LineH(_h2) + 4f;
        string status = open
            ? $"{s.RouteVotes}/{Mathf.Max(1, Game.Players().Count)} voted; decided when everyone has, or when the next level starts. No votes = Safe; a tie goes to the safer route. You can change your vote."
            : "Chosen: <b>" + Routes.Name(s.RouteOptions[Mathf.Clamp(s.RouteChosen, 0, s.RouteOptions.Length - 1)]) + "</b>";
        Label(new Rect(x, cy, w, LineH(_small) + 2f), "<color=#9a9ca0>" + status + "</color>", _small);
        cy += LineH(_small) + 4f;
        if (waiting != "")
        {
            Label(new Rect(x, cy, w, LineH(_small) + 2f), waiting, _small);
            cy += LineH(_small) + 4f;
        }
        Rect firstBtn = Rect.zero;
        for (int i = 0; i < count; i++)
        {
            var card = new Rect(x + i * (colW + 4f), cy, colW, textH + BtnH + 36f);
            bool mine = RunShape.MyRouteVote == i;
            bool chosen = !open && s.RouteChosen == i;
            Box(card, mine || chosen, false, false);
            if (chosen) Border(card, teal, 2f);
            Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), Routes.Text(s.RouteOptions[i]), _small);
            int pick = i, routeFor = s.RouteFor;
            // Option 0 is labelled Safe, the route the status line says wins with no votes or on a
            // tie.
            string caption = chosen ? "Chosen" : mine ? "Your vote" : i == 0 ? "Vote: Safe" : "Vote: this route";
            var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
            if (i == 0) firstBtn = btn;
            // Buttons work only while the vote is open, outside a level, and not on the current
            // pick.
            if (Btn(btn, caption, open && !inLevel && !mine))
            {
                Notices.ActedOn("route");
                RunShape.MyRouteVote = pick;
                Net.SendRouteVote(routeFor, pick);
                _shopVote = "";
                MenuSound(UiSound.Confirm);
            }
        }
        NoticeHighlight("route", panel, firstBtn);
        return panel.yMax + 8f;
    }
    // The heat card vote for the next chapter, outside the level only.
    private float DrawHeatPanel(Rect area, float y)
    {
        RunShape.State s = RunShape.Cur;
        // Heat voting shows only outside a level, with heat on, a vote open and at least two
        // cards.
        if (!Heat.On || s.HeatFor == 0 || s.HeatOffer.Length <= 1 || Game.InLevel()) return y;
        Color orange = new Color(1f, 0.55f, 0.3f);
        float w = area.width - S4;
        // Up to four cards, one more than the route and boon panels allow.
        int count = Mathf.Min(4, s.HeatOffer.Length);
        float colW = (w - (count - 1) * 4f) / count;
        float textH = 0f;
        for (int i = 0; i < count; i++) textH = Mathf.Max(textH, TextH(Heat.Text(s.HeatOffer[i]), _small, colW - S4));
        string waiting = WaitingFor("heat", s.HeatVotes, Heat.Voted);
        float h = S4 + LineH(_h2) + 4f + LineH(_small) + 4f + textH + BtnH + 36f + (waiting != "" ? LineH(_small) + 4f : 0f);
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.35f, 0.12f, 0.04f), 0.25f));
        Border(panel, orange, 2f);
        float cy = panel.y + PadIn, x = panel.x + PadIn;
        ShadowLabel(new Rect(x, cy, w, LineH(_h2) + 2f), $"HEAT {s.Heat}: RAISE IT FOR THE NEXT CHAPTER?", _h2, orange, 2f);
        cy += LineH(_h2) + 4f;
        Label(new Rect(x, cy, w, LineH(_small) + 2f), $"<color=#9a9ca0>{s.HeatVotes}/{Mathf.Max(1, Game.Players().Count)} voted; decided when everyone has, or when the next level starts. A card stays all run. No votes or a tie = Skip.</color>", _small);
        cy += LineH(_small) + 4f;
        if (waiting != "")
        {
            Label(new Rect(x, cy, w, LineH(_small) + 2f), waiting, _small);
            cy += LineH(_small) + 4f;
        }
        Rect firstBtn = Rect.zero;
        for (int i = 0; i < count; i++)
        {
            var card = new Rect(x + i * (colW + 4f), cy, colW, textH + BtnH + 36f);
            bool mine = RunShape.MyHeatVote == i;
            Box(card, mine, false, false);
            if (mine) Border(card, orange, 2f);
            Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), Heat.Text(s.HeatOffer[i]), _small);
            int pick = i, heatFor = s.HeatFor;
            // Card 0 is the Skip choice, the one the status line names as the result of no votes
            // or a tie.
            string caption = mine ? "Your vote" : i == 0 ? "Vote: Skip" : "Vote: this card";
            var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
            if (i == 0) firstBtn = btn;
            // Only the current pick is disabled; the in-level case was already excluded above.
            if (Btn(btn, caption, !mine))
            {
                Notices.ActedOn("heat");
                RunShape.MyHeatVote = pick;
                Net.SendHeatVote(heatFor, pick);
                _shopVote = "";
                MenuSound(UiSound.Confirm);
            }
        }
        NoticeHighlight("heat", panel, firstBtn);
        return panel.yMax + 8f;
    }
    /// <summary>
    /// Season victory options use the season text; anything else is treated as a boon id.
    /// </summary>
    private string VoteLine(int voteFor, string id) => Season.IsSeasonVote(voteFor) ? Season.OptionText(id) : BoonLine(id);
    // a boon's card text, cached per id
    private string BoonLine(string id)
    {
        // Built once per id; an unknown id caches the id itself as its text.
        if (_boonLines.TryGetValue(id, out string line)) return line;
        BoonDef boon = RunShape.Boon(id);
        line = boon == null ? id : "<b>" + boon.name + "</b>\n" + boon.desc;
        _boonLines[id] = line;
        return line;
    }
    // Ask the host for a milestone reward; a joiner asks again if no answer comes.
    private void TakeMilestone(int milestone, int choice)
    {
        _shopVote = "";
        _rsAsked.Add(milestone);
        _rsAskedAt = Time.unscaledTime;
        Net.SendMilestoneTake(milestone, choice);
        // Only a joiner starts the retry; the host sends once.
        if (!Game.IsMaster()) StartCoroutine(RetryTake(milestone, choice));
    }
    private System.Collections.IEnumerator RetryTake(int milestone, int choice)
    {
        // From the first send: a resend at 5 seconds, and the wait is given up at 10, matching the
        // panel's 10-second button lock.
        yield return new WaitForSecondsRealtime(5f);
        if (!_rsAsked.Contains(milestone)) yield break;
        Net.SendMilestoneTake(milestone, choice);
        yield return new WaitForSecondsRealtime(5f);
        if (!_rsAsked.Contains(milestone)) yield break;
        _rsAsked.Remove(milestone);
        Toast("The host didn't answer: the milestone reward is still waiting, try again", Bad, 4f);
    }
    // The shop's Boons tab: the run's boons as one scrolling text, rebuilt when the state changes.
    private void DrawShopBoons(Rect area)
    {
        // The text is rebuilt whenever Cur is a different object from the one it was built for;
        // OnRunShape also nulls the marker.
        if (!ReferenceEquals(_boonsTextFor, RunShape.Cur))
        {
            _boonsTextFor = RunShape.Cur;
            _boonsText = BuildBoonsText();
        }
        Box(area, false, false, true);
        Rect inner = Inset(area, PadIn);
        float textW = ScrollW(inner);
        float textH = TextH(_boonsText, _body, textW);
        // The content is at least the view height minus 2, so short text still fills the scroll
        // view.
        _boonsScroll = BeginScroll(ScrollBoons, inner, _boonsScroll, new Rect(0f, 0f, textW, Mathf.Max(textH + 4f, inner.height - 2f)));
        Label(new Rect(0f, 0f, textW, textH + 2f), _boonsText, _body);
        // Registers the top of the text, at most 40 high, with RegisterFocus.
        RegisterFocus(new Rect(0f, 0f, textW, Mathf.Min(textH, 40f)));
        EndScroll();
    }
    private static string BuildBoonsText()
    {
        RunShape.State s = RunShape.Cur;
        var sb = new StringBuilder();
        // The count compares boons held with boons defined.
        sb.Append($"<b>RUN BOONS</b>  <color=#9a9ca0>{s.Boons.Length} of {RunShape.Data.boons.Length}. They work for the whole team until the run ends. The codes are the ones on the HUD.</color>\n\n");
        if (s.Boons.Length == 0) sb.Append("<color=#9a9ca0>None yet. The team votes on one after each milestone, and sometimes after a boss kill.</color>\n");
        for (int i = 0; i < s.Boons.Length; i++)
        {
            BoonDef boon = RunShape.Boon(s.Boons[i]);
            // An unknown boon id is skipped in the list, though the header count still includes
            // it.
            if (boon == null) continue;
            // BoonFrom runs parallel to Boons; the length check covers a shorter array, and an
            // empty entry shows no source.
            string from = i < s.BoonFrom.Length && s.BoonFrom[i] != "" ? "  <color=#9a9ca0>· " + s.BoonFrom[i] + "</color>" : "";
            sb.Append("<color=" + boon.color + "><b>[" + boon.code + "] " + boon.name + "</b></color>  <color=#9a9ca0>"
                + BoonRarityNames[Mathf.Clamp(boon.rarity, 0, 2)] + "</color>" + from + "\n" + boon.desc + "\n\n");
        }
        // Only a reminder is added here; the vote itself is drawn by DrawRunShapePanel.
        if (s.VoteFor != 0) sb.Append("<color=#99e6ff>A boon vote is open: see the top of the Shop tab.</color>\n");
        return sb.ToString();
    }
}
