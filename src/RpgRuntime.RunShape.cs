/*
 * Drives the local player's side of a run's progression: class switches and re-picks, reactions to
 * each new shared run state, catch-up XP, the Lone Wolf buff, and the Shop panels for milestone
 * rewards, boon votes, routes and heat cards. OnRunShape receives the old and new RunShape state,
 * clears cached HUD and text markers, replays Note lines through ShowRunNote, resets stale local
 * votes and sets _statsDirty so ApplyRunExtras re-adds crew and Lone Wolf bonuses on the next stat
 * rebuild. Each Draw*Panel method takes a y position, draws nothing or a full panel, and returns
 * where the next panel starts. A milestone claim stays in _rsAsked until OnMilestoneTaken or
 * RetryTake removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using MenuLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Moves the current class up to toLevel by replaying XP from the start of its current level,
    /// and wipes spent attributes so they can be placed again. A negative milestone means a free
    /// re-pick, which keeps attributes and goes through ApplyRepick instead.
    /// </summary>
    private void ApplyMilestoneSwitch(int toLevel, int milestone, string fromName)
    {
        // Only ever raises the level: a toLevel at or below the current level leaves everything as
        // it is.
        if (Current == null || CurrentProgress == null || toLevel <= CurrentProgress.level) return;
        if (milestone < 0)
        {
            ApplyRepick(toLevel, fromName);
            return;
        }
        // Records which milestone the switch used before any XP is granted.
        _store.Data.switchMilestone = milestone;
        int mtgt = 0;
        // Sums the XP needed for each level from the current one up to toLevel. For example, at
        // level 3 with toLevel 5 this is XpToNext(3) + XpToNext(4).
        for (int i = CurrentProgress.level; i < toLevel; i++) mtgt += Leveling.XpToNext(i);
        // In-level XP is zeroed first; otherwise leftover progress would carry AddXp past toLevel.
        CurrentProgress.xp = 0;
        Leveling.AddXp(CurrentProgress, mtgt);
        _store.Data.attributes.Clear();
        _statsDirty = true;
        // Runs after the XP grant so that perks reached by the new level are handled.
        CheckPerkMilestones();
        Notify(PopupKind.Level, $"Milestone switch: {Current.name} starts at Lv {CurrentProgress.level} - {Leveling.AvailablePoints(CurrentProgress)} skill points and your attribute points to spend ({MenuPrompt}). Your {fromName} is on the bench.", null, "level");
        Plugin.Log.LogInfo($"[class] milestone {milestone} switch: {fromName} -> {Current.id} at level {CurrentProgress.level}.");
        // Saves at once rather than waiting for a later save, so the switch is not lost if the
        // game closes.
        _store.SaveNow();
    }

    /// <summary>
    /// Same XP replay as the milestone switch, but it clears the pending re-pick (level 0, not
    /// seen) and leaves attributes alone. Its only shown caller has already checked that toLevel is
    /// above the current level.
    /// </summary>
    private void ApplyRepick(int toLevel, string fromName)
    {
        if (Current == null || CurrentProgress == null) return;
        _store.Data.repickLevel = 0;
        _store.Data.repickSeen = false;
        int rtgt = 0;
        for (int i = CurrentProgress.level; i < toLevel; i++) rtgt += Leveling.XpToNext(i);
        CurrentProgress.xp = 0;
        Leveling.AddXp(CurrentProgress, rtgt);
        _statsDirty = true;
        CheckPerkMilestones();
        Notify(PopupKind.Level, $"Free re-pick: {Current.name} starts at Lv {CurrentProgress.level} - {Leveling.AvailablePoints(CurrentProgress)} skill points to spend ({MenuPrompt}). Your {fromName} is on the bench.", null, "level");
        Plugin.Log.LogInfo($"[migrate] free re-pick: {fromName} -> {Current.id} at level {CurrentProgress.level}.");
        _store.SaveNow();
    }

    /// <summary>
    /// Builds the rich-text guide to deep-run unlocks. An unlock's hint is shown only once it is
    /// unlocked; otherwise only the level it needs is shown. Map modifiers follow in their own
    /// section.
    /// </summary>
    private string DepthGuideText()
    {
        var sb = new StringBuilder();
        // When deep-run content is off, the builder is never used and only this grey notice is
        // returned.
        if (!RunDepth.Enabled) return "<color=#9a9ca0>Deep-run content is off in this lobby (Unlocks/Enabled).</color>";
        foreach (var u in RunDepth.Data.unlocks)
        {
            // Null entries in the unlock list are skipped rather than drawn.
            if (u == null) continue;
            int need = RunDepth.LevelOf(u.id);
            bool unlocked = RunDepth.Unlocked(u.id);
            sb.Append(unlocked
                ? $"<color=#8cf2bf><b>{u.name}</b></color>  <color=#9a9ca0>(level {need}, unlocked)</color>\n{u.hint}\n"
                : $"<color=#ffd75a><b>{u.name}</b></color>  <color=#9a9ca0>Unlocks at level {need}</color>\n");
        }
        // The modifiers heading appears only when at least one modifier exists. Locked modifiers
        // show their unlock level and hide risk and reward.
        if (RunDepth.Data.modifiers.Length > 0)
        {
            sb.Append("\n<b>MAP MODIFIERS</b>\n");
            foreach (var m in RunDepth.Data.modifiers)
                sb.Append(RunDepth.Unlocked(m.unlock)
                    ? $"<b>{m.name}</b>: {m.risk}; {m.reward}\n"
                    : $"<color=#9a9ca0>{m.name}: unlocks at level {RunDepth.LevelOf(m.unlock)}</color>\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Called with the previous and the new shared run state. The order matters: caches are cleared
    /// first, results are noted, then notes, vote resets, records and the victory exit are handled
    /// by comparing old with s.
    /// </summary>
    public void OnRunShape(RunShape.State old, RunShape.State s)
    {
        // -1 matches no run state, so the run HUD and the banner are rebuilt on their next draw.
        _rsHudFor = -1; _rsBannerFor = -1;
        _boonsTextFor = null;   // rebuild the Shop boons text
        NoteRunShapeResults(old, s);
        if (s.CrewXp != old.CrewXp || s.Boons.Length != old.Boons.Length) _statsDirty = true;     // crew %/max-health or a new boon
        foreach (string b in s.Boons) Account.SeeBoon(b);   // so the menu hint stops saying so
        // A note is shown once per Seq. A repeated state carrying the same note and Seq does not
        // replay its popups. Each non-empty line is one note.
        if (s.Note != "" && s.Seq != _rsNoteSeq)
        {
            _rsNoteSeq = s.Seq;
            foreach (var line in s.Note.Split('\n')) if (line != "") ShowRunNote(line);
        }
        // Vote choices are reset only when a new vote appears. A route vote is also reset when an
        // earlier route was already chosen, and a heat card when the offer changes to a new
        // HeatFor. Single-option offers keep the old choice.
        Notices.Poke();                  // a boon / vote / route / heat is waiting: put the mark on the HUD button
        // A new route vote reopened with a choice: the old pick is stale.
        if (s.RouteFor >= 0 && s.RouteChosen < 0 && (s.RouteFor != old.RouteFor || old.RouteChosen >= 0))
            if (s.RouteOptions.Length > 1) RunShape.MyRouteVote = -1;
        if (s.HeatFor != 0 && s.HeatFor != old.HeatFor && s.HeatOffer.Length > 1) RunShape.MyHeatVote = -1;   // a new heat card is up
        // A heat chapter cleared (the cleared round); seq 0 is the join baseline, so we only record live results.
        if (Heat.On && old.Seq > 0 && s.Milestones > old.Milestones && old.Heat > 0)
        {
            // Record returns true only for a new best, and only then does the popup appear. The
            // per-difficulty best below is recorded silently.
            if (Account.Record("heat", old.Heat))
                Notify(PopupKind.Other, $"New record: a chapter cleared at heat {old.Heat}", new Color(1f, 0.85f, 0.35f), "heat-record");
            Account.Record("heat." + DifficultyName(DifficultyPresets.Label), old.Heat);   // best per difficulty
        }
        // Victory banked: leave the now-legacy ship in a moment (only once per victory, seq > 0 so not a join echo).
        if (s.Complete && !old.Complete && old.Seq > 0)
            StartCoroutine(LeaveAfterEnd());
    }

    /// <summary>
    /// Waits 15 seconds of real time, so a paused or slowed game does not stretch the delay. It
    /// then leaves only if the run is still complete, the player is not in a level, and a
    /// RunManager exists.
    /// </summary>
    private IEnumerator LeaveAfterEnd()
    {
        // Let the victory beat land (end card, banner, sting), then go back to the main menu ourselves.
        yield return new WaitForSecondsRealtime(15f);
        if (!RunShape.Cur.Complete || Game.InLevel() || RunManager.instance == null) yield break;
        Plugin.Log.LogInfo("[season] run complete: back to the main menu.");
        // Leaving is run on RunManager's own coroutine host. A failure is logged as a warning and
        // the player stays put.
        try { RunManager.instance.StartCoroutine(RunManager.instance.LeaveToMainMenu()); }
        catch (Exception e)
        {
            // Don't fail silently: tell the player to leave by hand.
            Plugin.Log.LogWarning("[season] couldn't go back to the main menu (" + e.GetBaseException().Message + ") - leave from the game's menu.");
        }
    }

    /// <summary>
    /// A note is "kind|text", split at the first '|'. "victory|You won" gives kind "victory" and
    /// text "You won". A note with no '|', or one starting with '|', keeps the whole string as text
    /// and falls to the default case.
    /// </summary>
    private void ShowRunNote(string note)
    {
        int i = note.IndexOf('|');
        string kind = i > 0 ? note[..i] : "", text = i > 0 ? note[(i + 1)..] : note;
        switch (kind)
        {
            // Streak gains and losses share the "streak" key but differ in colour and sound.
            case "streak+":
                Notify(PopupKind.Other, text, new Color(1f, 0.72f, 0.2f), "streak");
                MenuSound(UiSound.Confirm);
                break;
            case "streak-":
                Notify(PopupKind.Other, text, new Color(1f, 0.45f, 0.38f), "streak");
                MenuSound(UiSound.Back);
                break;
            case "milestone":
                // Banner lengths differ by kind: milestone 6 s, victory 10 s, season 8 s, heat 5
                // s, crew 4 s.
                Banner(text.ToUpperInvariant(), new Color(1f, 0.85f, 0.35f), 6f);
                Notify(PopupKind.Other, text, new Color(1f, 0.85f, 0.35f));
                MenuSound(UiSound.Confirm);
                break;
            case "victory":
                Banner(text.ToUpperInvariant(), new Color(1f, 0.85f, 0.35f), 10f);
                Notify(PopupKind.Other, text, new Color(1f, 0.85f, 0.35f), "victory");
                MenuSound(UiSound.Confirm);
                break;
            // finale2 only shows a banner and plays the error sound; no popup is added.
            case "finale2":
                Banner(text.ToUpperInvariant(), new Color(1f, 0.4f, 0.3f), 6f);
                MenuSound(UiSound.Error);
                break;
            case "season":
                Banner(text.ToUpperInvariant(), new Color(0.6f, 0.9f, 1f), 8f);
                Notify(PopupKind.Other, text, new Color(0.6f, 0.9f, 1f), "season");
                MenuSound(UiSound.Confirm);
                break;
            case "heat":
                Banner(text.ToUpperInvariant(), new Color(1f, 0.55f, 0.3f), 5f);
                Notify(PopupKind.Other, text, new Color(1f, 0.55f, 0.3f), "heat");
                MenuSound(UiSound.Confirm);
                break;
            case "crew":
                Banner(text.ToUpperInvariant(), new Color(0.55f, 0.85f, 1f), 4f);
                Notify(PopupKind.Other, text, new Color(0.55f, 0.85f, 1f), "crew");
                MenuSound(UiSound.Confirm);
                break;
            case "sweep":
                // Full Sweep XP is rounded and is at least 1. With XpToNext of 250 at the current
                // level it gives 25 XP; a player at max level gets none.
                Notify(PopupKind.Other, text, new Color(0.35f, 0.82f, 1f), "sweep");
                // A Full Sweep pays 10% of the current level's XP (nothing at max level).
                if (CurrentProgress != null && CurrentProgress.level < Leveling.MaxLevel)
                    GiveXp(Mathf.Max(1, Mathf.RoundToInt(Leveling.XpToNext(CurrentProgress.level) * 0.1f)), null, "Full Sweep");
                break;
            // Unknown kinds and plain notes get a popup with no key.
            default: Notify(PopupKind.Other, text, new Color(0.6f, 0.9f, 1f)); break;
        }
    }

    /// <summary>
    /// XP multiplier for a player who trails the team. It is 1 in single player, without progress
    /// data, or when TeamLevel is not positive. Reading it also updates _behind.
    /// </summary>
    public float BehindXpMult
    {
        get
        {
            if (CurrentProgress == null || !Game.IsMultiplayer() || RunShape.TeamLevel <= 0f) { _behind = false; return 1f; }
            float gap = RunShape.TeamLevel - CurrentProgress.level;
            // A gap between 1 and 2 levels keeps whatever state _behind already has. For example,
            // team level 8 and player level 5 gives a gap of 3, so _behind turns on. At level 6.5
            // the gap is 1.5 and _behind stays on; at level 7 it turns off.
            if (gap > 2f) _behind = true; else if (gap <= 1f) _behind = false;       // hysteresis: on above 2 levels behind, off at 1 or less
            if (!_behind) return 1f;
            // The config percentage is clamped to 0–100. A setting of 25 gives a multiplier of
            // 1.25, and 150 is treated as 100, giving 2.0.
            return 1f + Mathf.Clamp(Plugin.Cfg.BehindXpBonus.Value, 0f, 100f) / 100f;
        }
    }

    /// <summary>
    /// Adds run-scoped permanent stat amounts on top of the rebuilt stats. Depth extras come first,
    /// then the crew health bonus, then Lone Wolf while it is active.
    /// </summary>
    private void ApplyRunExtras()
    {
        ApplyDepthExtras();
        // The crew health bonus is added only when positive, so zero or negative values change
        // nothing.
        if (RunShape.CrewHealthPct > 0f) _stats.AddPerm(Stat.MaxHealth, RunShape.CrewHealthPct);
        if (_loneWolf)
        {
            // These amounts match the Lone Wolf toast: 30 less damage taken, 15 more move and
            // sprint speed.
            _stats.AddPerm(Stat.DamageTaken, -30f);
            _stats.AddPerm(Stat.MoveSpeed, 15f);
            _stats.AddPerm(Stat.SprintSpeed, 15f);
        }
    }

    // Lone Wolf: last player alive gets hardier. Recomputed ~2x/sec; stat changes flag a rebuild.
    private void TickRunShape()
    {
        // The sub-ticks run every frame; only the run-state checks below are throttled.
        TickNotices();
        TickRunSummary();
        TickDepth();
        TickMigration();
        // Uses unscaled time, so the half-second interval holds while time scale changes.
        if (Time.unscaledTime < _runTickAt) return;
        _runTickAt = Time.unscaledTime + 0.5f;
        _ = BehindXpMult;                   // keeps the "behind" flag fresh between XP gains
        bool lw = false;
        // Lone Wolf needs the boon, a level in progress and a multiplayer game. A solo player
        // never qualifies.
        if (RunShape.Has("lone_wolf") && Game.InLevel() && Game.IsMultiplayer())
        {
            var local = Game.LocalPlayer();
            var all = Game.Players();
            // Needs at least two players. Any other living player cancels it, so it only applies
            // when the local player is the sole survivor.
            if (local != null && Game.IsAlive(local) && all.Count >= 2)
            {
                lw = true;
                foreach (var p in all) if (p != null && p != local && Game.IsAlive(p)) { lw = false; break; }
            }
        }
        // Only a change in state marks stats dirty, so the 0.5 s tick does not rebuild stats each
        // time. The toast appears only when Lone Wolf starts.
        if (lw != _loneWolf)
        {
            _loneWolf = lw;
            _statsDirty = true;
            if (lw) Toast("Lone Wolf: last one standing - 30% less damage, 15% faster", new Color(0.82f, 0.82f, 0.82f), 4f);
        }
    }

    // ------------------------------------------------------------------
    // Runs: level & map boons, team boon votes
    // ------------------------------------------------------------------

    // The host's answer to a milestone reward request; !ok means it was already taken.
    public void OnMilestoneTaken(int milestone, int choice, bool ok, int paid)
    {
        // Removing the milestone re-enables its buttons and makes a pending RetryTake stop early.
        _rsAsked.Remove(milestone);
        if (!ok) { Toast("That milestone reward was already taken", Bad, 3f); return; }
        // Choice 1 is the payout: the host already decided the amount, so it is only announced
        // here.
        if (choice == 1) { Notify(PopupKind.Other, $"Milestone {milestone}: +{paid} {Scrap.Short}", Scrap.Color); MenuSound(UiSound.Confirm); return; }
        var owned = new HashSet<string>();
        // Uniques already in the inventory are excluded from the roll, so a duplicate is not
        // granted.
        foreach (var it in _store.Data.inventory) if (!string.IsNullOrEmpty(it.unique)) owned.Add(it.unique);
        var u = Gear.RollUnique(new System.Random(), owned);
        // freeValue is set to the gross salvage value before the item is handed to GiveGear.
        u.freeValue = SalvageCalc.Gross(u);
        GiveGear(u, $"milestone {milestone}");
        MenuSound(UiSound.Confirm);
    }

    // ------------------------------------------------------------------
    // The Shop panel: pending milestone reward and the team boon vote
    // ------------------------------------------------------------------

    private float DrawRunShapePanel(Rect area, float y)
    {
        // Shows the owed milestone reward and the open boon or season vote. If neither is present
        // it returns y unchanged and takes no space.
        var owed = RunShape.MyOwed();
        var s = RunShape.Cur;
        bool voting = s.VoteFor != 0 && s.VoteOptions.Length != 0;
        if (owed.Count == 0 && !voting) return y;
        bool inLevel = Game.InLevel();
        var gold = new Color(1f, 0.82f, 0.3f);
        float w = area.width - S4;
        float h = S4;
        // The full height is worked out before drawing because the panel fill and border are drawn
        // before their contents.
        if (owed.Count > 0) h += LineH(_h2) + 4f + LineH(_small) + 4f + BtnH + 8f;
        float textH = 0f;
        // All cards use the tallest vote text measured at card width (a third of the inner width),
        // so buttons line up.
        if (voting)
        {
            foreach (string id in s.VoteOptions)
                textH = Mathf.Max(textH, TextH(VoteLine(s.VoteFor, id), _small, (w - 8f) / 3f - S4));
            h += LineH(_h2) + 4f + LineH(_small) + 4f + BtnH + textH + S4;
        }
        string waiting = voting ? WaitingFor("boon", s.Votes, RunShape.BoonVoted) : "";
        if (waiting != "") h += LineH(_small) + 4f;
        Rect milestoneBtn = Rect.zero, boonBtn = Rect.zero;
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.45f, 0.35f, 0.05f), 0.25f));
        Border(panel, gold, 2f);
        float cy = panel.y + PadIn, cx = panel.x + PadIn;

        if (owed.Count > 0)
        {
            // Only the oldest owed milestone gets buttons; the rest show as a "+N more" count.
            int m = owed[0];
            ShadowLabel(new Rect(cx, cy, w, LineH(_h2) + 2f), $"MILESTONE {m} REWARD" + (owed.Count > 1 ? $"  (+{owed.Count - 1} more)" : ""), _h2, gold, 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(cx, cy, w, LineH(_small) + 2f), inLevel ? "<color=#9a9ca0>Pick it in the truck or the shop.</color>" : "<color=#9a9ca0>Choose one: the other is gone once you pick.</color>", _small);
            cy += LineH(_small) + 4f;
            float half = (w - 4f) / 2f;
            // Buttons stay disabled for 10 s after asking, the same span RetryTake spends before
            // giving up. After that they re-enable even if no answer came.
            bool asked = _rsAsked.Contains(m) && Time.unscaledTime - _rsAskedAt < 10f;   // waiting on the host's answer
            int payout = RunShape.PayoutFor(m);
            milestoneBtn = new Rect(cx, cy, half, BtnH);
            // Both choices go through a confirm dialog and are blocked while in a level.
            if (Btn(milestoneBtn, "A Unique (Legendary)", !inLevel && !asked))
                AskConfirm("TAKE A UNIQUE?", $"A random Unique for one of your gear slots (one you don't have yet).\n\nThe {payout} {Scrap.Short} payout is gone once you take it.", "Take it", () => TakeMilestone(m, 0), false);
            if (Btn(new Rect(cx + half + 4f, cy, half, BtnH), $"{payout} {Scrap.Short}", !inLevel && !asked))
                AskConfirm("TAKE THE PAYOUT?", $"{payout} {Scrap.Short} now.\n\nThe Unique is gone once you take it.", "Take it", () => TakeMilestone(m, 1), false);
            cy += BtnH + 8f;
        }

        if (voting)
        {
            // A season vote reuses the boon vote fields; its options are named by Season rather
            // than by boon data.
            bool season = Season.IsSeasonVote(s.VoteFor);
            ShadowLabel(new Rect(cx, cy, w, LineH(_h2) + 2f),
                season ? "VICTORY - END THE RUN, OR KEEP GOING?" : "TEAM BOON VOTE (" + (s.VoteFrom != "" ? s.VoteFrom.ToUpperInvariant() : $"MILESTONE {s.VoteFor}") + ")",
                _h2, season ? gold : new Color(0.6f, 0.9f, 1f), 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(cx, cy, w, LineH(_small) + 2f), season
                ? $"<color=#9a9ca0>{s.Votes}/{s.Voters} voted; decided when everyone has, or when the next level starts (then it's Endless). A tie keeps the run going.</color>"
                : $"<color=#9a9ca0>One boon for the whole team, the rest of the run. {s.Votes}/{s.Voters} voted; decided when everyone has, or when the next level starts. You can change your vote.</color>", _small);
            cy += LineH(_small) + 4f;
            if (waiting != "")
            {
                Label(new Rect(cx, cy, w, LineH(_small) + 2f), waiting, _small);
                cy += LineH(_small) + 4f;
            }
            float cardW = (w - 8f) / 3f;
            // At most three options are drawn, even if more are offered.
            for (int i = 0; i < s.VoteOptions.Length && i < 3; i++)
            {
                var bd = RunShape.Boon(s.VoteOptions[i]);
                var card = new Rect(cx + i * (cardW + 4f), cy, cardW, BtnH + textH + S4);
                bool mine = RunShape.MyVote == i;
                Box(card, mine, false, false);
                Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), VoteLine(s.VoteFor, s.VoteOptions[i]), _small);
                int pick = i, voteFor = s.VoteFor;
                string name = season ? Season.OptionName(s.VoteOptions[i]) : bd?.name ?? s.VoteOptions[i];
                var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
                if (i == 0) boonBtn = btn;
                // A vote can be changed but not re-sent for the option already held. The local
                // choice is stored before the network send, so the card highlights at once.
                if (Btn(btn, mine ? "Your vote" : "Vote: " + name, !inLevel && !mine))
                {
                    Notices.ActedOn("boon");
                    RunShape.MyVote = pick;
                    Net.SendBoonVote(voteFor, pick);
                    _shopVote = "";
                    MenuSound(UiSound.Confirm);
                }
            }
        }
        // Attention marks go on the first milestone button and the first vote button; an unused
        // Rect.zero is passed when that section was not drawn.
        NoticeHighlight("milestone", panel, milestoneBtn);
        NoticeHighlight("boon", panel, boonBtn);
        return panel.yMax + 8f;
    }

    // ------------------------------------------------------------------
    // The next level's route
    // ------------------------------------------------------------------

    private float DrawRoutePanel(Rect area, float y)
    {
        // Drawn only with routes enabled, a route offered for a level, and more than one option.
        var s = RunShape.Cur;
        if (!Routes.On || s.RouteFor < 0 || s.RouteOptions.Length <= 1) return y;
        bool open = s.RouteChosen < 0;
        bool inLevel = Game.InLevel();
        // A chosen route stays visible outside a level as a record of the pick, but is hidden
        // during play.
        if (!open && inLevel) return y;
        var teal = new Color(0.55f, 0.9f, 0.75f);
        float w = area.width - S4;
        int n = Mathf.Min(3, s.RouteOptions.Length);
        // Three cards in 600 px of width, minus two 4 px gaps, are about 197 px each.
        float cardW = (w - (n - 1) * 4f) / n;
        float textH = 0f;
        foreach (string id in s.RouteOptions) textH = Mathf.Max(textH, TextH(Routes.Text(id), _small, cardW - S4));
        string waiting = open ? WaitingFor("route", s.RouteVotes, Routes.Voted) : "";
        float h = S4 + LineH(_h2) + 4f + LineH(_small) + 4f + textH + BtnH + 36f + (waiting != "" ? LineH(_small) + 4f : 0f);
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.05f, 0.3f, 0.22f), 0.25f));
        Border(panel, teal, 2f);
        float cy = panel.y + PadIn, cx = panel.x + PadIn;
        ShadowLabel(new Rect(cx, cy, w, LineH(_h2) + 2f), $"NEXT LEVEL ({s.RouteFor + 1}): CHOOSE A ROUTE", _h2, teal, 2f);
        cy += LineH(_h2) + 4f;
        // The vote count is shown against the player count with a minimum of 1. The chosen index
        // is clamped into the option range before it is named.
        string status = open
            ? $"{s.RouteVotes}/{Mathf.Max(1, Game.Players().Count)} voted; decided when everyone has, or when the next level starts. No votes = Safe; a tie goes to the safer route. You can change your vote."
            : "Chosen: <b>" + Routes.Name(s.RouteOptions[Mathf.Clamp(s.RouteChosen, 0, s.RouteOptions.Length - 1)]) + "</b>";
        Label(new Rect(cx, cy, w, LineH(_small) + 2f), "<color=#9a9ca0>" + status + "</color>", _small);
        cy += LineH(_small) + 4f;
        if (waiting != "")
        {
            Label(new Rect(cx, cy, w, LineH(_small) + 2f), waiting, _small);
            cy += LineH(_small) + 4f;
        }
        Rect firstBtn = Rect.zero;
        for (int i = 0; i < n; i++)
        {
            var card = new Rect(cx + i * (cardW + 4f), cy, cardW, textH + BtnH + 36f);
            bool mine = RunShape.MyRouteVote == i;
            bool chosen = !open && s.RouteChosen == i;
            Box(card, mine || chosen, false, false);
            if (chosen) Border(card, teal, 2f);
            Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), Routes.Text(s.RouteOptions[i]), _small);
            int pick = i, routeFor = s.RouteFor;
            // Option 0 is always labelled the Safe route.
            string label = chosen ? "Chosen" : mine ? "Your vote" : i == 0 ? "Vote: Safe" : "Vote: this route";
            var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
            if (i == 0) firstBtn = btn;
            // Voting needs an open vote and no level in progress.
            if (Btn(btn, label, open && !inLevel && !mine))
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

    // ------------------------------------------------------------------
    // The heat card vote for the next chapter
    // ------------------------------------------------------------------

    private float DrawHeatPanel(Rect area, float y)
    {
        // Hidden during a level, and when heat is off, no card is up, or only one card is offered.
        // Up to four cards are shown, and option 0 is Skip.
        var s = RunShape.Cur;
        if (!Heat.On || s.HeatFor == 0 || s.HeatOffer.Length <= 1 || Game.InLevel()) return y;
        var orange = new Color(1f, 0.55f, 0.3f);
        float w = area.width - S4;
        int n = Mathf.Min(4, s.HeatOffer.Length);
        float cardW = (w - (n - 1) * 4f) / n;
        float textH = 0f;
        // Only the cards that are drawn are measured for the shared text height.
        for (int i = 0; i < n; i++) textH = Mathf.Max(textH, TextH(Heat.Text(s.HeatOffer[i]), _small, cardW - S4));
        string waiting = WaitingFor("heat", s.HeatVotes, Heat.Voted);
        float h = S4 + LineH(_h2) + 4f + LineH(_small) + 4f + textH + BtnH + 36f + (waiting != "" ? LineH(_small) + 4f : 0f);
        var panel = new Rect(area.x, y, area.width, h);
        Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.35f, 0.12f, 0.04f), 0.25f));
        Border(panel, orange, 2f);
        float cy = panel.y + PadIn, cx = panel.x + PadIn;
        ShadowLabel(new Rect(cx, cy, w, LineH(_h2) + 2f), $"HEAT {s.Heat}: RAISE IT FOR THE NEXT CHAPTER?", _h2, orange, 2f);
        cy += LineH(_h2) + 4f;
        Label(new Rect(cx, cy, w, LineH(_small) + 2f), $"<color=#9a9ca0>{s.HeatVotes}/{Mathf.Max(1, Game.Players().Count)} voted; decided when everyone has, or when the next level starts. A card stays all run. No votes or a tie = Skip.</color>", _small);
        cy += LineH(_small) + 4f;
        if (waiting != "")
        {
            Label(new Rect(cx, cy, w, LineH(_small) + 2f), waiting, _small);
            cy += LineH(_small) + 4f;
        }
        Rect firstBtn = Rect.zero;
        for (int i = 0; i < n; i++)
        {
            var card = new Rect(cx + i * (cardW + 4f), cy, cardW, textH + BtnH + 36f);
            bool mine = RunShape.MyHeatVote == i;
            Box(card, mine, false, false);
            if (mine) Border(card, orange, 2f);
            Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), Heat.Text(s.HeatOffer[i]), _small);
            int pick = i, heatFor = s.HeatFor;
            string label = mine ? "Your vote" : i == 0 ? "Vote: Skip" : "Vote: this card";
            var btn = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
            if (i == 0) firstBtn = btn;
            // Unlike routes, no in-level check is needed here because the whole panel is hidden in
            // a level.
            if (Btn(btn, label, !mine))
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
    /// Season votes describe options through Season; every other vote uses the cached boon line.
    /// </summary>
    private string VoteLine(int voteFor, string id)
    {
        if (!Season.IsSeasonVote(voteFor)) return BoonLine(id);
        return Season.OptionText(id);
    }

    /// <summary>
    /// Lines are cached per id in _boonLines. An id with no boon data is cached as the bare id.
    /// </summary>
    private string BoonLine(string id)
    {
        if (_boonLines.TryGetValue(id, out var line)) return line;
        var bd = RunShape.Boon(id);
        line = bd == null ? id : "<b>" + bd.name + "</b>\n" + bd.desc;
        _boonLines[id] = line;
        return line;
    }

    /// <summary>
    /// Marks the milestone as asked and records when, so the panel locks its buttons before the
    /// host replies.
    /// </summary>
    private void TakeMilestone(int milestone, int choice)
    {
        _shopVote = "";
        _rsAsked.Add(milestone);
        _rsAskedAt = Time.unscaledTime;
        Net.SendMilestoneTake(milestone, choice);
        // The master client gets no retry; other clients ask once more after 5 s if no answer has
        // cleared the request.
        if (!Game.IsMaster()) StartCoroutine(RetryTake(milestone, choice));
    }

    // Ask the host once more, then give up and let the player try again.
    private IEnumerator RetryTake(int milestone, int choice)
    {
        // Resends once after 5 s. After 10 s in all, it drops the request so the buttons work
        // again, matching the panel's 10 s lock.
        yield return new WaitForSecondsRealtime(5f);
        if (!_rsAsked.Contains(milestone)) yield break;
        Net.SendMilestoneTake(milestone, choice);
        yield return new WaitForSecondsRealtime(5f);
        if (!_rsAsked.Contains(milestone)) yield break;
        _rsAsked.Remove(milestone);
        Toast("The host didn't answer: the milestone reward is still waiting, try again", Bad, 4f);
    }

    private void DrawShopBoons(Rect area)
    {
        // Rebuild the boon text only when the run state object changes (or OnRunShape clears the cache).
        if (!ReferenceEquals(_boonsTextFor, RunShape.Cur)) { _boonsTextFor = RunShape.Cur; _boonsText = BuildBoonsText(); }

        Box(area, false, false, true);
        Rect r = Inset(area, PadIn);
        float w = ScrollW(r);
        float h = TextH(_boonsText, _body, w);
        // The scroll content is at least as tall as the view, so short text still fills the box.
        _boonsScroll = BeginScroll(ScrollBoons, r, _boonsScroll, new Rect(0, 0, w, Mathf.Max(h + 4f, r.height - 2f)));
        Label(new Rect(0, 0, w, h + 2f), _boonsText, _body);
        // Only the top 40 px of the text are registered for focus.
        RegisterFocus(new Rect(0, 0, w, Mathf.Min(h, 40f)));
        EndScroll();
    }

    /// <summary>
    /// The header counts held boons against all defined boons. Held ids with no boon data are
    /// skipped in the list but still counted.
    /// </summary>
    private static string BuildBoonsText()
    {
        var s = RunShape.Cur;
        var sb = new StringBuilder();
        sb.Append($"<b>RUN BOONS</b>  <color=#9a9ca0>{s.Boons.Length} of {RunShape.Data.boons.Length}. They work for the whole team until the run ends. The codes are the ones on the HUD.</color>\n\n");
        if (s.Boons.Length == 0) sb.Append("<color=#9a9ca0>None yet. The team votes on one after each milestone, and sometimes after a boss kill.</color>\n");
        for (int i = 0; i < s.Boons.Length; i++)
        {
            var bd = RunShape.Boon(s.Boons[i]);
            if (bd == null) continue;
            // BoonFrom is checked against its length, so a shorter array just leaves the source
            // blank.
            string who = i < s.BoonFrom.Length && s.BoonFrom[i] != "" ? "  <color=#9a9ca0>· " + s.BoonFrom[i] + "</color>" : "";
            // Rarity is clamped to 0–2 before it indexes BoonRarityNames, so out-of-range values
            // show as the nearest name.
            sb.Append($"<color={bd.color}><b>[{bd.code}] {bd.name}</b></color>  <color=#9a9ca0>{BoonRarityNames[Mathf.Clamp(bd.rarity, 0, 2)]}</color>{who}\n{bd.desc}\n\n");
        }
        if (s.VoteFor != 0) sb.Append("<color=#99e6ff>A boon vote is open: see the top of the Shop tab.</color>\n");
        return sb.ToString();
    }
}
