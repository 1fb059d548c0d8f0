/*
 * Builds the run-progress text and panels: the crew level card, the compact HUD lines, the run
 * banner, the Runs page (live details, last-run recap, personal bests, history), the short "run
 * update" card, and the start of a valuables scan. Most builders cache their string together with
 * an int or string key made from the state they read, and rebuild only when that key changes.
 * OnRecap is where a finished run enters the account: it stores the parsed recap and new-record
 * lines, then clears _recapText and _historyFor so the next DrawRunsPage rebuilds every section.
 * TickRunSummary writes _runCardText and _runCardStart, which DrawRunSummaryCard then reads each
 * repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    /// <summary>
    /// Draws the crew card at y and returns the y for the next element, which is 8 below the card.
    /// When crew is turned off, it draws nothing and returns y unchanged.
    /// </summary>
    private float DrawCrewCard(Rect area, float y)
    {
        if (!Plugin.Cfg.CrewOn.Value)
        {
            return y;
        }

        int level = RunShape.CrewLevel;
        (int into, int gap) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
        // The tier strip is rebuilt only when CrewXp + level * 100000 changes. For example, 250 XP
        // at level 3 gives the key 300250.
        if (_crewTextFor != RunShape.Cur.CrewXp + level * 100000)
        {
            _crewTextFor = RunShape.Cur.CrewXp + level * 100000;
            var sb = new StringBuilder();
            // Builds nine segments for levels 2 to 10, so CrewBonus is indexed up to 10. For
            // example, at level 3, segments 2 and 3 get the "reached" colour, 4 is bold as the
            // next tier, and 5 to 10 are greyed.
            for (int k = 2; k <= 10; k++)
            {
                string seg = $"{k} {RunShape.CrewBonus[k]}";
                sb.Append(k <= level
                    ? "<color=#8cf2bf>" + seg + "</color>"
                    : k == level + 1 ? "<color=#ffd75a><b>" + seg + "</b></color>" : "<color=#9a9ca0>" + seg + "</color>");
                if (k < 10)
                {
                    sb.Append("   ");
                }
            }
            _crewText = sb.ToString();
        }

        float w = area.width - 2 * PadIn;
        float txtH = TextH(_crewText, _small, w);
        // The card height adds up the stacked pieces: padding on both sides, the heading line, the
        // bar row with its spacing, and the measured height of the tier text.
        var r = new Rect(area.x, y, area.width, 2 * PadIn + LineH(_h2) + 4f + PromptGapTight + 4f + txtH);
        Box(r, false, false, false);
        var cyan = new Color(0.55f, 0.85f, 1f);
        ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, w * 0.5f, LineH(_h2) + 2f), $"CREW LEVEL {level}", _h2, cyan, 2f);
        // A gap of 0 from CrewProgress means max level. The bar is then drawn full rather than
        // dividing by zero. For example, into 120 and gap 400 fill 0.3 of it.
        string sub = gap > 0 ? $"{into} / {gap} crew XP to level {level + 1}" : "Max crew level";
        Label(new Rect(r.x + PadIn + w * 0.5f, r.y + PadIn + 4f, w * 0.5f, LineH(_small) + 2f), "<color=#9a9ca0>" + sub + " · extractions, contracts, elites, bosses, milestones</color>", _small);
        float barY = r.y + PadIn + LineH(_h2) + 4f;
        Bar(new Rect(r.x + PadIn, barY, w, 8f), gap > 0 ? (float)into / gap : 1f, cyan);
        Label(new Rect(r.x + PadIn, barY + PromptGapTight + 4f, w, txtH + 2f), _crewText, _small);
        return r.yMax + 8f;
    }

    private static bool RunUnderWay => Game.InLevel() || Game.InLobby() || Game.InShopLevel();

    /// <summary>
    /// Adds the run-state inputs into one int, each scaled by its own multiplier, with flat offsets
    /// for being out of a run and for the two toggles being off. Both the HUD line and the banner
    /// compare against it. For example: in a level, LevelIndex 2, streak 0, Seq 5, Every 3, both
    /// toggles on gives 2000006 + 155 + 1 + 6 = 2000168.
    /// </summary>
    private int RunShapeKey() =>
        (RunUnderWay ? 0 : 7777777) + RunInfo.LevelIndex * 1000003 + RunShape.Cur.Streak * 7919 +
        RunShape.Cur.Seq * 31 +
        (Game.InLevel() ? 1 : 0) + RunShape.Every * 2 + (Plugin.Cfg.MilestonesOn.Value ? 0 : 97) + (Plugin.Cfg.StreaksOn.Value ? 0 : 389);

    public string RunShapeHudLine()
    {
        int key = RunShapeKey();
        if (key == _rsHudFor)
        {
            return _rsHud;
        }

        // The key is stored before the out-of-run return, so the empty result is cached too.
        _rsHudFor = key;
        if (!RunUnderWay)
        {
            _rsHud = "";
            return _rsHud;
        }

        var bits = new List<string>();
        ModConfig c = Plugin.Cfg;
        if (c.MilestonesOn.Value)
        {
            // A left of 0 means the next level is the milestone. Otherwise the countdown shows
            // left + 1, so a left of 2 reads "MILESTONE IN 3".
            int left = RunShape.LevelsToMilestone;
            bool milestone = Game.InLevel() && RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
            string label = Season.On ? Season.ChapterLabel(RunShape.Chapter).ToUpperInvariant() : $"CHAPTER {RunShape.Chapter}";
            bool finale = Season.IsFinaleLevel(RunInfo.LevelIndex);
            // Inside a milestone level it names the finale or the milestone. Between levels it
            // shows the countdown. During an ordinary level no chapter text is added.
            if (milestone)
            {
                bits.Add(finale ? "FINALE - " + label : "MILESTONE LEVEL - " + label);
            }
            else if (!Game.InLevel())
            {
                bits.Add(left == 0 ? label + " · NEXT LEVEL IS " + (Season.IsFinaleLevel(RunInfo.LevelIndex) ? "THE FINALE" : "A MILESTONE")
                    : $"{label} · MILESTONE IN {left + 1}");
            }
        }

        if (c.StreaksOn.Value && RunShape.Cur.Streak > 0)
        {
            bits.Add($"STREAK {RunShape.Cur.Streak} +{RunShape.StreakXpPct:0}%");
        }

        if (c.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
        {
            bits.Add($"BOONS {RunShape.Cur.Boons.Length}");
        }

        if (Heat.Total > 0)
        {
            bits.Add($"HEAT {Heat.Total}");
        }

        if (Ascension.Level > 0)
        {
            bits.Add($"A{Ascension.Level}");
        }

        // Crew level is shown only outside levels.
        if (c.CrewOn.Value && !Game.InLevel())
        {
            bits.Add($"CREW {RunShape.CrewLevel}");
        }

        // Joining an empty list gives "", so the HUD line disappears when nothing applies.
        _rsHud = string.Join("  ·  ", bits);
        return _rsHud;
    }

    public string RunBoonsHudLine()
    {
        // _behind is read once, so the key and the text both use the same value.
        bool behind = _behind;
        bool under = RunUnderWay;
        // Seq is shifted by 8 and the three flags fill the low bits: ShowBoons is 1, behind is 2,
        // in a run is 4. For example, Seq 3 with boons shown, not behind, in a run gives 24 + 1 +
        // 4 = 29.
        int key = RunShape.Cur.Seq * 8 + (Plugin.Cfg.ShowBoons.Value ? 1 : 0) + (behind ? 2 : 0) + (under ? 4 : 0);
        if (key == _boonsHudFor)
        {
            return _boonsHud;
        }

        _boonsHudFor = key;
        if (!under)
        {
            _boonsHud = "";
            return _boonsHud;
        }

        var sb = new StringBuilder();
        if (Plugin.Cfg.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
        {
            sb.Append("BOONS");
            foreach (string id in RunShape.Cur.Boons)
            {
                BoonDef d = RunShape.Boon(id);
                // Uses the boon's short code when it has a non-empty one. Otherwise it uses the
                // id's first two letters in upper case, or the whole id when it is shorter than
                // two characters. For example, "shield" with no definition gives "SH".
                sb.Append(' ').Append(d != null && d.code != "" ? d.code : id.Length >= 2 ? id.Substring(0, 2).ToUpperInvariant() : id);
            }
        }

        if (behind)
        {
            // The separator is added only when the boons part wrote something. The bonus is
            // clamped to 0–100 and shown without decimals, so 25.4 reads "+25%".
            sb.Append(sb.Length > 0 ? "  ·  " : "").Append($"CATCH-UP +{Mathf.Clamp(Plugin.Cfg.BehindXpBonus.Value, 0f, 100f):0}% XP");
        }

        _boonsHud = sb.ToString();
        return _boonsHud;
    }

    /// <summary>
    /// Static entry point: with no runtime instance it returns "". It shares RunShapeKey with the
    /// HUD line but keeps its own cache fields.
    /// </summary>
    public static string RunShapeBanner()
    {
        RpgRuntime rt = Instance;
        if (rt == null)
        {
            return "";
        }

        int key = rt.RunShapeKey();
        if (key == rt._rsBannerFor)
        {
            return rt._rsBanner;
        }

        rt._rsBannerFor = key;
        if (!RunUnderWay)
        {
            rt._rsBanner = "";
            return rt._rsBanner;
        }

        var parts = new List<string>();
        ModConfig c = Plugin.Cfg;
        // The chapter and milestone part is added only once LevelIndex is non-negative.
        if (c.MilestonesOn.Value && RunInfo.LevelIndex >= 0)
        {
            int left = RunShape.LevelsToMilestone;
            string ch = Season.On ? Season.ChapterLabel(RunShape.Chapter) + " - " + Season.ChapterName(RunShape.Chapter) : $"Chapter {RunShape.Chapter}";
            // A left of 0 announces the finale or a milestone boss. Otherwise it says how many
            // levels remain, so a left of 1 reads "next milestone: 2 levels".
            parts.Add(left == 0 ? ch + " · next level: " + (Season.IsFinaleLevel(RunInfo.LevelIndex) ? "THE FINALE" : "milestone boss") : $"{ch} · next milestone: {left + 1} levels");
            if (Season.On && Season.Won)
            {
                parts.Add(Season.Endless ? "Endless" : "Run won");
            }
        }

        if (c.StreaksOn.Value && RunShape.Cur.Streak > 0)
        {
            parts.Add($"Streak {RunShape.Cur.Streak} (+{RunShape.StreakXpPct:0}%)");
        }

        if (RunShape.Cur.Boons.Length > 0)
        {
            parts.Add($"{RunShape.Cur.Boons.Length} run boon{(RunShape.Cur.Boons.Length == 1 ? "" : "s")}");
        }

        // The route this level follows, if the party has chosen one (or voted on
        // it). Shown only while it still describes the upcoming level - otherwise
        // what it's an option FOR is already behind you.
        if (Routes.On && RunShape.Cur.RouteFor == RunInfo.LevelIndex && RunShape.Cur.RouteChosen < 0 && RunShape.Cur.RouteOptions.Length > 1)
        {
            parts.Add("Route vote open (Shop tab)");
        }
        else
        {
            // With no open vote, a route chosen for this level index names the next level. Failing
            // that, the level's map modifiers are listed joined by " + ".
            string rid = Routes.ChosenFor(RunInfo.LevelIndex);
            if (rid != null && rid != "")
            {
                parts.Add("Next level: " + Routes.Name(rid));
            }
            else if (RunDepth.HasMods)
            {
                // Show what the level that's about to start is made of.
                var names = new List<string>();
                foreach (MapModifierDef m in RunDepth.LevelMods)
                {
                    names.Add(m.name);
                }

                parts.Add("Next level: " + string.Join(" + ", names));
            }
        }

        // Heat is shown when it is positive or a heat vote is pending (HeatFor non-zero). The
        // scrap bonus is min(Heat, maxRewardHeat) * scrapPerHeat. For example, heat 5 with a cap
        // of 3 and 10 per heat shows +30%.
        if (Heat.On && (RunShape.Cur.Heat > 0 || RunShape.Cur.HeatFor != 0))
        {
            parts.Add(RunShape.Cur.HeatFor != 0
                ? $"Heat {RunShape.Cur.Heat} · heat vote open (Shop tab)"
                : $"Heat {RunShape.Cur.Heat} (Scrap +{Mathf.Min(RunShape.Cur.Heat, Heat.Data.maxRewardHeat) * Heat.Data.scrapPerHeat:0}%)");
        }

        if (c.CrewOn.Value)
        {
            (int into, int gap) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
            parts.Add(gap > 0 ? $"Crew {RunShape.CrewLevel} ({into}/{gap})" : $"Crew {RunShape.CrewLevel} (max)");
        }

        rt._rsBanner = string.Join("  ·  ", parts);
        return rt._rsBanner;
    }

    /// <summary>
    /// Takes the end-of-run recap as JSON. If it can't be parsed, or parses to null, the method
    /// returns before any account or cached state changes. Otherwise it records bests, counts wins,
    /// adds a history entry, saves the JSON, notifies the player, invalidates the Runs page caches
    /// and, on a loss, resets the run shape.
    /// </summary>
    public void OnRecap(string json)
    {
        // End of run: fold its totals into the account record.
        void Rec(string key, int v, string what)
        {
            // Only submissions that Account.Record reports true for are listed as new records on
            // the recap card and counted in the notification.
            if (Account.Record(key, v))
            {
                _recapRecords.Add($"{what}: {v:N0}");
            }
        }

        RunShape.Recap r;
        try
        {
            r = Json.Deserialize<RunShape.Recap>(json);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[run] the recap couldn't be read: {e.Message}");
            return;
        }

        if (r == null)
        {
            return;
        }

        _recap = r;
        _recapRecords.Clear();
        // Finds the local player's totals by Steam id; if more than one entry matches, the last
        // one is used. When none match, mine stays null, the scrap and haul records are skipped,
        // and history scrap is 0.
        string me = Game.SteamId(Game.LocalPlayer());
        RunPlayerTotals mine = null;
        foreach (RunPlayerTotals p in r.players)
        {
            if (p.steamId == me)
            {
                mine = p;
            }
        }

        // Fold the run into the account: personal bests first, then the history entry.
        Rec("levels", r.levels, "Most levels cleared");
        // Per-difficulty keys append the normalised difficulty name, for example "levels.Custom".
        Rec("levels." + DifficultyName(r.difficulty), r.levels, "Most levels on " + DifficultyName(r.difficulty));
        Rec("streak", r.bestStreak, "Best streak");
        Rec("chapter", r.chapter, "Highest chapter");
        Rec("bosses", r.bosses, "Most bosses in a run");
        // Heat records are submitted only for victories with positive heat.
        if (r.victory && r.heat > 0)
        {
            Rec("heatwin", r.heat, "Highest heat at Victory");
            Rec("heatwin." + DifficultyName(r.difficulty), r.heat, "Highest heat at Victory on " + DifficultyName(r.difficulty));
        }

        if (r.victory)
        {
            Account.Count("wins", 1);
            Account.Count("wins." + DifficultyName(r.difficulty), 1);
            if (Current != null)
            {
                // The per-class win counter is bumped only when a current class is set.
                Account.Count("wins.class." + Current.id, 1);
            }

            _recapRecords.Add($"Season won on {DifficultyName(r.difficulty)} (wins: {Account.Counter("wins")})");
        }

        if (mine != null)
        {
            // Totals are rounded to ints for the record store, so 1234.6 scrap becomes 1235.
            Rec("scrap", Mathf.RoundToInt(mine.scrap), "Most Scrap in a run");
            Rec("haul", Mathf.RoundToInt(mine.bestCarryLevel), "Biggest haul carried in one level ($)");
        }

        var classes = new List<string>();
        // Lists every class in the stored progress that the definition database still knows.
        // Unknown ids are left out.
        foreach (ClassProgress c in _store.Data.classes)
        {
            ClassDef d = Plugin.Db.Get(c.classId);
            if (d != null)
            {
                classes.Add(d.name);
            }
        }

        // A run counts as lost only when something failed and it wasn't a victory. A run with no
        // failures and no victory is marked neither won nor lost.
        Account.AddHistory(new RunHistoryEntry
        {
            endedUtc = r.ended,
            difficulty = r.difficulty,
            classes = string.Join(", ", classes),
            levels = r.levels,
            chapter = r.chapter,
            bestStreak = r.bestStreak,
            bosses = r.bosses,
            scrap = mine != null ? mine.scrap : 0f,
            lost = r.failed > 0 && !r.victory,
            won = r.victory,
        });
        // The raw JSON is kept so EnsureRecap can rebuild the recap whenever _recap is null.
        Account.Data.lastRecap = json;
        Account.MarkDirty();

        Notify(
            PopupKind.Other,
            (r.victory
                ? $"VICTORY: {r.levels} levels, the finale beaten! "
                : $"Run over: {r.levels} level{(r.levels == 1 ? "" : "s")}, chapter {r.chapter}. ") +
            "The recap is on the Account tab (" + MenuPrompt + ")" +
            (_recapRecords.Count > 0 ? $" - {_recapRecords.Count} new record{(_recapRecords.Count == 1 ? "" : "s")}!" : ""),
            new Color(1f, 0.85f, 0.35f),
            "");

        // -1 can never equal the history key, which is a sum of counts and so never negative. The
        // next DrawRunsPage therefore rebuilds the recap, history and records text.
        _recapText = ""; // rebuild
        _historyFor = -1;
        if (!r.victory)
        {
            // Run shape state is reset only after a loss. After a victory it is left as it is.
            RunShape.Reset();
        }
    }

    /// <summary>
    /// Maps a free-form difficulty label to a preset name. Any label containing "Custom" wins
    /// first. After that, the first name in DifficultyPresets.Names contained in the label is used,
    /// so list order decides when two names could match. No match also gives "Custom".
    /// </summary>
    private static string DifficultyName(string label)
    {
        if (label.Contains("Custom"))
        {
            return "Custom";
        }

        foreach (string key in DifficultyPresets.Names)
        {
            if (label.Contains(key))
            {
                return key;
            }
        }

        return "Custom";
    }

    private void EnsureRecap()
    {
        // Loads from the saved JSON only when nothing is in memory. A parse failure leaves _recap
        // null, and the card shows its placeholder text.
        if (_recap == null && !string.IsNullOrEmpty(Account.Data.lastRecap))
        {
            try
            {
                _recap = Json.Deserialize<RunShape.Recap>(Account.Data.lastRecap);
            }
            catch
            {
                _recap = null;
            }

            _recapText = "";
        }
    }

    private void DrawRunsPage(Rect area)
    {
        EnsureRecap();
        if (_recapText == "")
        {
            _recapText = BuildRecapText();
        }

        // A null history counts as 0. The key is entries + records * 1000, so 5 entries and 12
        // records give 12005.
        int histCount = Account.Data.history?.Count ?? 0;
        if (_historyFor != histCount + Account.Data.records.Count * 1000)
        {
            _historyFor = histCount + Account.Data.records.Count * 1000;
            _historyText = BuildHistoryText();
            _recordsText = BuildRecordsText();
        }

        float w = ScrollW(area);
        string live = RunDetailsText();
        string liveText = live != "" ? "<b>THIS RUN</b>\n" + live : "";
        // The 16-unit gap after the live section is counted only when that section exists.
        float liveH = liveText != "" ? TextH(liveText, _body, w) + 16f : 0f;
        float recapH = TextH(_recapText, _body, w);
        float recordsH = TextH(_recordsText, _body, w);
        float histH = TextH(_historyText, _small, w);
        float total = liveH + recapH + 16f + recordsH + 16f + histH + 8f;
        // The content height is at least the view height minus 2, so a short page still fills the
        // scroll area.
        _accountScroll = BeginScroll(ScrollAccount, area, _accountScroll, new Rect(0, 0, w, Mathf.Max(total, area.height - 2f)));
        float y = 0f;
        if (liveText != "")
        {
            Label(new Rect(0f, y, w, liveH), liveText, _body);
            y += liveH;
        }

        Label(new Rect(0f, y, w, recapH + 2f), _recapText, _body);
        y += recapH + 16f;
        Label(new Rect(0f, y, w, recordsH + 2f), _recordsText, _body);
        y += recordsH + 16f;
        Label(new Rect(0f, y, w, histH + 2f), _historyText, _small);
        // Nothing on this page is clickable - the whole thing's a report - so the
        // focus band is just the top strip, not the whole page.
        RegisterFocus(new Rect(0f, 0f, w, Mathf.Min(total, 40f)));
        EndScroll();
    }

    // The recap card - the end of a run, kept (Account.lastRecap) until the next
    // one overwrites it.
    private string BuildRecapText()
    {
        RunShape.Recap r = _recap;
        if (r == null)
        {
            return "<b>LAST RUN</b>\n<color=#9a9ca0>No run has ended yet. When one does, its recap shows here.</color>";
        }

        var sb = new StringBuilder();
        sb.Append(r.victory
            ? $"<b>LAST RUN</b>  <color=#ffd75a><b>VICTORY</b></color>  <color=#9a9ca0>{Date(r.ended)}  ·  {r.difficulty}</color>\n"
            : $"<b>LAST RUN</b>  <color=#9a9ca0>{Date(r.ended)}  ·  {r.difficulty}</color>\n");
        sb.Append($"Levels cleared <b>{r.levels}</b>  ·  chapter <b>{r.chapter}</b>  ·  milestones <b>{r.milestones}</b>  ·  best streak <b>{r.bestStreak}</b>\n");
        sb.Append($"Total haul <b>${r.haul:N0}</b>  ·  bosses <b>{r.bosses}</b>{(r.milestoneBosses > 0 ? $" ({r.milestoneBosses} milestone)" : "")}  ·  elites <b>{r.elites}</b>\n");
        // Team scrap is the sum over every player entry in the recap.
        float scrapTot = 0f;
        foreach (RunPlayerTotals p in r.players)
        {
            scrapTot += p.scrap;
        }

        sb.Append($"Scrap earned by the team <b>{scrapTot:N0}</b>\n");
        if (_recapRecords.Count > 0)
        {
            sb.Append("<color=#ffd75a><b>New record!</b> " + string.Join("  ·  ", _recapRecords) + "</color>\n");
        }

        // Each moment and MVP line is prefixed with a bullet. The moments block ends with a
        // newline so the MVPs heading starts on its own line.
        if (r.moments.Count > 0)
        {
            sb.Append("\n<color=#ffcc66>BEST MOMENTS</color>\n").Append(string.Join("\n", r.moments.ConvertAll(m => "  • " + m))).Append('\n');
        }

        if (r.mvps.Count > 0)
        {
            sb.Append("\n<color=#ffcc66>MVPS</color>\n").Append(string.Join("\n", r.mvps.ConvertAll(m => "  • " + m)));
        }

        return sb.ToString();
    }

    private static string Date(string utc)
    {
        // RoundtripKind keeps a UTC marker in the stored string, so ToLocalTime converts from UTC.
        // Text that doesn't parse gives an empty date rather than throwing.
        if (!DateTime.TryParse(utc, null, DateTimeStyles.RoundtripKind, out DateTime d))
        {
            return "";
        }

        return d.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    // The account's personal bests - everything the game remembers across runs.
    private static string BuildRecordsText()
    {
        var sb = new StringBuilder("<b>PERSONAL BESTS</b>\n");
        (string key, string what)[] rows =
        {
            ("levels", "Most levels cleared"),
            ("streak", "Best streak"),
            ("chapter", "Highest chapter"),
            ("bosses", "Most bosses in a run"),
            ("scrap", "Most Scrap in a run"),
            ("haul", "Biggest haul carried in one level ($)"),
            ("heat", "Highest heat a chapter was cleared at"),
            ("heatwin", "Highest heat at Victory"),
        };
        // Rows are listed in fixed order, and zero values are skipped. "None yet" appears only if
        // no row, difficulty list or win count wrote anything.
        bool any = false;
        foreach ((string key, string what) in rows)
        {
            int v = Account.RecordOf(key);
            if (v > 0)
            {
                sb.Append($"{what}: <b>{v:N0}</b>\n");
                any = true;
            }
        }

        // Per-difficulty bests, so a No Mercy record isn't buried under an Easy one.
        var byDiff = new List<string>();
        foreach (string dn in DifficultyPresets.Names)
        {
            int best = Account.RecordOf("levels." + dn);
            if (best > 0)
            {
                byDiff.Add($"{dn} {best}");
            }
        }

        var heatByDiff = new List<string>();
        foreach (string dn in DifficultyPresets.Names)
        {
            // Per difficulty, this shows the larger of the chapter-cleared heat record and the
            // victory heat record.
            int vh = Mathf.Max(Account.RecordOf("heat." + dn), Account.RecordOf("heatwin." + dn));
            if (vh > 0)
            {
                heatByDiff.Add($"{dn} {vh}");
            }
        }

        if (heatByDiff.Count > 0)
        {
            sb.Append("Best heat by difficulty: ").Append(string.Join("  ·  ", heatByDiff)).Append('\n');
            any = true;
        }

        if (byDiff.Count > 0)
        {
            sb.Append("Most levels by difficulty: ").Append(string.Join("  ·  ", byDiff)).Append('\n');
            any = true;
        }

        // The per-difficulty win breakdown is built only when the overall win count is positive.
        int wins = Account.Counter("wins");
        if (wins > 0)
        {
            var winByDiff = new List<string>();
            foreach (string dn in DifficultyPresets.Names)
            {
                int dw = Account.Counter("wins." + dn);
                if (dw > 0)
                {
                    winByDiff.Add($"{dn} {dw}");
                }
            }

            sb.Append($"Seasons won: <b>{wins}</b>{(winByDiff.Count > 0 ? "  (" + string.Join("  ·  ", winByDiff) + ")" : "")}\n");
            any = true;
        }

        if (!any)
        {
            sb.Append("<color=#9a9ca0>None yet.</color>\n");
        }

        return sb.ToString();
    }

    // The runs kept in the account's history.
    private static string BuildHistoryText()
    {
        List<RunHistoryEntry> h = Account.Data.history;
        var sb = new StringBuilder("<b>RUN HISTORY</b>  <color=#9a9ca0>(the last 20)</color>\n");
        if (h == null || h.Count == 0)
        {
            return sb.Append("<color=#9a9ca0>No runs yet.</color>").ToString();
        }

        // Entries are printed in the order they are stored, one line each. Plurals are chosen per
        // count, and the class list is appended only when non-empty.
        foreach (RunHistoryEntry e in h)
        {
            sb.Append($"{Date(e.endedUtc)}  ·  {(e.won ? "<color=#ffd75a>WON</color>  ·  " : "")}{e.difficulty}  ·  {e.levels} level{(e.levels == 1 ? "" : "s")}, chapter {e.chapter}  ·  streak {e.bestStreak}  ·  {e.bosses} boss{(e.bosses == 1 ? "" : "es")}  ·  {e.scrap:N0} {Scrap.Short}" +
                      (e.classes != "" ? "  ·  " + e.classes : "") + "\n");
        }

        return sb.ToString();
    }

    // What the current run looks like, for the Runs page.
    private string RunDetailsText()
    {
        if (!RunUnderWay)
        {
            return "";
        }

        // The cache key is the scaling banner text plus Seq, so either one changing rebuilds the
        // details.
        string banner = PlayerScaling.Banner();
        string now = banner + "|" + RunShape.Cur.Seq;
        if (now == _runDetailsFor)
        {
            return _runDetails;
        }

        _runDetailsFor = now;
        var parts = new List<string>();
        foreach (string raw in banner.Split(new[] { "  ·  " }, StringSplitOptions.RemoveEmptyEntries))
        {
            string s = raw.Trim();
            // "Next level:" is 11 characters, so Substring(11) keeps only what follows the label.
            // The label is greyed when the rest contains " x".
            if (s.StartsWith("Next level:", StringComparison.Ordinal) && s.Contains(" x"))
            {
                s = "<color=#9a9ca0>Next level:</color> " + s.Substring(11).Trim();
            }

            parts.Add(s);
        }

        if (Plugin.Cfg.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
        {
            var names = new List<string>();
            foreach (string id in RunShape.Cur.Boons)
            {
                // Falls back to the raw id when no boon definition is found.
                names.Add(RunShape.Boon(id)?.name ?? id);
            }

            parts.Add("Boons: " + string.Join(", ", names));
        }

        if (Ascension.Level > 0)
        {
            parts.Add($"<color=#c79aff>Ascension {Ascension.Level}</color> <color=#9a9ca0>({Ascension.RewardLine(Ascension.Level)}) - Account > Ascension lists the modifiers</color>");
        }

        string m = MarketDetailsLine();
        if (m != "")
        {
            parts.Add(m);
        }

        _runDetails = string.Join("\n", parts);
        return _runDetails;
    }

    // ----- run-start summary card ------------------------------------------------

    // On arriving in the truck or the shop: if the chapter, threat rating, boons,
    // heat or crew level changed since the last level, it queues a card for a few seconds.
    private void TickRunSummary()
    {
        // The market report ticks every frame, before any of the early returns below.
        TickMarketReport();
        // Just arrived in the truck or the shop. Never during a level load.
        bool inPhase = (Game.InLobby() || Game.InShopLevel()) && !Game.IsLoading();
        // Edge detection: entered is true only on the first tick in the truck or shop outside
        // loading. _wasInTruck updates every tick, so each arrival fires once.
        bool entered = inPhase && !_wasInTruck;
        _wasInTruck = inPhase;
        if (!entered || !RunReady)
        {
            return;
        }

        RunShape.State cur = RunShape.Cur;
        float rating = RunThreat.Rating;
        // Five pipe-separated fields. Rating is rounded to one decimal, so chapter 2, rating 3.46,
        // 1 boon, heat 0 and crew 4 give "2|3.5|1|0|4".
        string snapKey = $"{RunShape.Chapter}|{rating:0.0}|{cur.Boons.Length}|{cur.Heat}|{RunShape.CrewLevel}";

        var changed = new List<string>();
        // Compares only against an earlier snapshot taken at a different level index. The first
        // arrival just records, and re-entering at the same level index produces no card.
        if (_runSnap != "" && _runSnapLevel != RunInfo.LevelIndex)
        {
            string[] old = _runSnap.Split('|');
            // A snapshot without exactly five fields is ignored rather than misread.
            if (old.Length == 5)
            {
                if (old[0] != RunShape.Chapter.ToString())
                {
                    changed.Add(Season.On ? Season.ChapterLabel(RunShape.Chapter) + " - " + Season.ChapterName(RunShape.Chapter) : $"Chapter {RunShape.Chapter}");
                }

                if (old[1] != $"{rating:0.0}")
                {
                    changed.Add($"Threat rating {old[1]} → {rating:0.0}");
                }

                if (old[2] != cur.Boons.Length.ToString())
                {
                    changed.Add($"Run boons: {cur.Boons.Length}");
                }

                if (old[3] != cur.Heat.ToString())
                {
                    changed.Add($"Heat {old[3]} → {cur.Heat}");
                }

                if (old[4] != RunShape.CrewLevel.ToString())
                {
                    changed.Add($"Crew level {RunShape.CrewLevel}");
                }
            }
        }

        // The snapshot is saved even when the card is turned off, so the next comparison uses this
        // arrival.
        _runSnap = snapKey;
        _runSnapLevel = RunInfo.LevelIndex;
        if (changed.Count == 0 || !Plugin.Cfg.RunSummaryCard.Value)
        {
            return;
        }

        _runCardText = string.Join("\n", changed) + "\n<color=#9a9ca0>Full run details: hold " + KeyLabel(Plugin.Cfg.TeamPanelKey.Value) + ", or Account > Runs</color>";
        // Unscaled time keeps the card's lifetime independent of the time scale.
        _runCardStart = Time.unscaledTime;
    }

    private void DrawRunSummaryCard(float vw, float vh)
    {
        const float life = 4.5f;
        // The card is drawn only on Repaint events; a start time below 0 means no card is queued.
        if (_runCardStart < 0f || Event.current.type != EventType.Repaint)
        {
            return;
        }

        float age = Time.unscaledTime - _runCardStart;
        if (age > life || _menuOpen || Game.IsLoading())
        {
            // The card is cleared only once it expires. While the menu is open or loading, it is
            // hidden but its clock keeps running.
            if (age > life)
            {
                _runCardStart = -1f;
            }

            return;
        }

        // Fades in over 0.25 s and out over the last 0.8 s, using whichever is lower. At age 4.1,
        // (4.5 − 4.1) / 0.8 gives alpha 0.5.
        float a = ReducedMotion ? 1f : Mathf.Min(Mathf.Clamp01(age / 0.25f), Mathf.Clamp01((life - age) / 0.8f));

        float cw = Mathf.Min(vw - 32f, 520f * _fontMul);
        float innerW = cw - 2 * PadIn;
        float headH = LineH(_bodyB);
        float bodyH = TextH(_runCardText, _small, innerW);
        float ch = 2 * PadIn + headH + 4f + bodyH;
        // Starts 10% down the screen and moves further down for a showing banner and for each
        // active notification stack.
        float cy = vh * 0.1f + (BannerShowing ? LineH(_h2) + 16f : 0f) + (_nbIds.Count > 0 ? 90f * _fontMul : 0f);
        Rect card = new Rect((vw - cw) / 2f, cy, cw, ch);
        // GUI.color is saved and restored so the fade alpha doesn't carry over into later drawing.
        Color prevG = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, a);
        Fill(card, new Color(ClassTheme.Cur.Panel.r * 0.6f, ClassTheme.Cur.Panel.g * 0.6f, ClassTheme.Cur.Panel.b * 0.6f, 0.9f));
        Border(card, Accent, 2f);
        ShadowLabel(new Rect(card.x + PadIn, card.y + PadIn, innerW, headH + 2f), "RUN UPDATE", _bodyB, Accent, 1f);
        Label(new Rect(card.x + PadIn, card.y + PadIn + headH + 4f, innerW, bodyH + 2f), _runCardText, _small);
        GUI.color = prevG;
    }

    /// <summary>
    /// Collects valuables worth more than 0 within radius of the local player and sorts them by
    /// value. It then resets tracking state and fills the tracked set from that pool. With no local
    /// player it does nothing.
    /// </summary>
    private void StartScan(int count, float radius, float duration, bool copied)
    {
        PlayerAvatar lp = Game.LocalPlayer();
        if (lp == null)
        {
            return;
        }

        // Copied scans are shorter-ranged.
        if (copied)
        {
            // Copied scans scale the radius by a clamped 10–100%, so a setting of 50 halves it.
            radius *= Mathf.Clamp(Plugin.Cfg.ScanCopyRange.Value, 10f, 100f) / 100f;
        }

        // Markers vanish a few seconds after the detector stops, rather than
        // right at the end of it.
        float linger = copied ? 0f : Mathf.Clamp(Plugin.Cfg.ScanLingerSeconds.Value + ClassStat("appraiser.scan_linger"), 0f, 10f);
        // Duration is at least 1 s. For example, a 0.5 s scan with 3 s linger tracks for 4 s.
        float till = Time.time + Mathf.Max(duration, 1f) + linger;

        Vector3 at = lp.transform.position;
        _scanPool.Clear();
        foreach ((ValuableObject v, float val) in Game.Valuables())
        {
            if (val <= 0f)
            {
                continue;
            }

            // Compares squared distances, so no square root is needed.
            if ((v.transform.position - at).sqrMagnitude > radius * radius)
            {
                continue;
            }

            PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
            _scanPool.Add(new PoolItem { Obj = v, Pgo = pgo, ImpactDetector = DetOf(pgo), Value = val });
        }

        // Sorted from highest value down, so filling from the pool takes the most valuable items
        // first.
        _scanPool.Sort((a, b) => b.Value.CompareTo(a.Value));

        _tracked.Clear();
        _scanWant = Mathf.Max(1, count);
        _scanTill = till;
        // && binds tighter than ||, so sharing is on when the config says so, or when this is an
        // own scan and the class share stat is positive.
        _scanSharing = Plugin.Cfg.ShareScanMarkers.Value || !copied && ClassStat("appraiser.scan_share") > 0f;
        _scanCopied = copied;
        // The cart set is refreshed before the in-cart count below, and the next cart check is
        // scheduled 0.25 s later.
        RefreshCartSet(_inCarts);
        _cartCheckAt = Time.time + 0.25f;

        int inCart = 0;
        // This count is used only for the diagnostic line.
        foreach (PoolItem it in _scanPool)
        {
            if (InCart(it.Pgo, it.ImpactDetector))
            {
                inCart++;
            }
        }

        FillFromPool(at, out _);
        AbilityDiag($"scan: tracking {_tracked.Count} of {_scanPool.Count} valuables within {radius:0}m ({inCart} in carts, skipped) for {till - Time.time:0.#}s");
    }
}
