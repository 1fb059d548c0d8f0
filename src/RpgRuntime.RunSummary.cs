/*
 * Builds the text and cards that show run progression: the crew level card, two compact HUD lines,
 * the run banner, the Account tab's recap, personal bests and history, a short run update card,
 * and a scan range check. Most builders keep their last result in a field, together with a key
 * made from the run state they read, and rebuild only when that key changes. OnRecap reads the
 * host's JSON summary, writes records, counters, history and the raw JSON to Account, and clears
 * _recapText so DrawRunsPage rebuilds it. On each arrival in the truck, TickRunSummary compares
 * the run state with the previous snapshot and sets _runCardText and _runCardStart.
 * DrawRunSummaryCard then reads those two fields to draw a fading card for 4.5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---------------------------------------------------- run shape / banner / recap UI
        private float DrawCrewCard(Rect area, float y)
        {
            // With crew levels off the card takes no space, and the caller's y comes back
            // unchanged.
            if (!Plugin.Cfg.CrewOn.Value) return y;
            int level = RunShape.CrewLevel;
            // intoLevel is the XP gained inside the current level and spanToNext is the XP that
            // level needs; a span of zero or less is treated below as max level.
            var (intoLevel, spanToNext) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
            const float S = 24f;
            // The cache key mixes XP and level; for example XP 250 at level 3 gives 300250. The
            // ladder string is rebuilt only when this key moves.
            if (_crewTextFor != RunShape.Cur.CrewXp + level * 100000)
            {
                _crewTextFor = RunShape.Cur.CrewXp + level * 100000;
                var sb = new System.Text.StringBuilder();
                // Levels 2 to 10 form one ladder: reached levels are green, the next one is bold
                // gold and the rest are grey. At level 3, for example, 2 and 3 are green, 4 is
                // gold and 5 to 10 are grey. CrewBonus must hold an entry for every index from 2
                // to 10.
                for (int l = 2; l <= 10; l++)
                {
                    string text = l + " " + RunShape.CrewBonus[l];
                    sb.Append(l <= level ? "<color=#8cf2bf>" + text + "</color>"
                        : l == level + 1 ? "<color=#ffd75a><b>" + text + "</b></color>"
                        : "<color=#9a9ca0>" + text + "</color>");
                    // Three spaces separate the entries, with none after level 10.
                    if (l < 10) sb.Append("   ");
                }
                _crewText = sb.ToString();
            }
            // The ladder is measured at the card width less S, so a wrapped ladder makes the card
            // taller.
            float w = area.width - S;
            float th = TextH(_crewText, _small, w);
            // The card height stacks the padding, the heading line, the bar with its gap, and the
            // measured ladder text.
            Rect card = new Rect(area.x, y, area.width, S + LineH(_h2) + 4f + PromptGapTight + 4f + th);
            Box(card, false, false, false);
            Color gold = new Color(0.55f, 0.85f, 1f);
            ShadowLabel(new Rect(card.x + PadIn, card.y + PadIn, w * 0.5f, LineH(_h2) + 2f),
                "CREW LEVEL " + level, _h2, gold, 2f);
            // With into 40 and span 120 at level 3, this reads "40 / 120 crew XP to level 4".
            string sub = spanToNext > 0 ? string.Format("{0} / {1} crew XP to level {2}", intoLevel, spanToNext, level + 1) : "Max crew level";
            Label(new Rect(card.x + PadIn + w * 0.5f, card.y + PadIn + 4f, w * 0.5f, LineH(_small) + 2f), "<color=#9a9ca0>" + sub
                + " · extractions, contracts, elites, bosses, milestones</color>", _small);
            float by = card.y + PadIn + LineH(_h2) + 4f;
            // The bar fill is into/span, so 40/120 fills about a third; at max level the bar is
            // full.
            Bar(new Rect(card.x + PadIn, by, w, 8f), spanToNext > 0 ? (float)intoLevel / spanToNext : 1f, gold);
            Label(new Rect(card.x + PadIn, by + PromptGapTight + 4f, w, th + 2f), _crewText, _small);
            // The next y is the card's bottom plus 8 px of spacing.
            return card.yMax + 8f;
        }

        // ------------------- the run banner / multipliers line -------------------
        private static bool RunUnderWay
        {
            // Lobby and shop count as part of a run, as well as a level.
            get { return Game.InLevel() || Game.InLobby() || Game.InShopLevel(); }
        }

        /// <summary>
        /// All the state the HUD line and the banner read is folded into one int. Weighted terms
        /// cover the level index, streak, sequence number, the in-level flag, Every and both
        /// toggles, and a large offset applies outside a run. Heat, Ascension, boon count and crew
        /// level are not terms of this key.
        /// </summary>
        private int RunShapeKey()
        {
            return (RunUnderWay ? 0 : 7_777_777) + RunInfo.LevelIndex * 1_000_003 + RunShape.Cur.Streak * 7919 + RunShape.Cur.Seq * 31 + (Game.InLevel() ? 1 : 0)
                + RunShape.Every * 2 + (Plugin.Cfg.MilestonesOn.Value ? 0 : 97) + (Plugin.Cfg.StreaksOn.Value ? 0 : 389);
        }

        /// <summary>The always-on HUD compact run-state line ("MILESTONE IN 3 · STREAK 4 +25% · BOONS 2 · HEAT 5 · CREW 3"):
        /// the chapter/milestone badge, the streak's XP% badge, the boon count, Heat, Ascension and, outside a level,
        /// the crew level. Cached on the run shape key.</summary>
        public string RunShapeHudLine()
        {
            int key = RunShapeKey();
            // The cached line comes back unchanged until RunShapeKey moves.
            if (key == _rsHudFor) return _rsHud;
            _rsHudFor = key;
            // Outside a run the empty line is cached. Because RunUnderWay is part of the key,
            // entering a run forces a rebuild.
            if (!RunUnderWay) return _rsHud = "";
            var parts = new List<string>();
            ModConfig cfg = Plugin.Cfg;
            if (cfg.MilestonesOn.Value)
            {
                // A distance of 0 means the next level is a milestone.
                int mdist = RunShape.LevelsToMilestone;
                bool atMilestone = Game.InLevel() && RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
                string chTag = Season.On ? Season.ChapterLabel(RunShape.Chapter).ToUpperInvariant() : "CHAPTER " + RunShape.Chapter;
                bool finale = Season.IsFinaleLevel(RunInfo.LevelIndex);
                // Inside a level, only a milestone level adds a tag (FINALE or MILESTONE LEVEL
                // with the chapter). Ordinary levels add nothing here.
                if (atMilestone) parts.Add((finale ? "FINALE" : "MILESTONE LEVEL") + " - " + chTag);
                else if (!Game.InLevel()) parts.Add(mdist == 0
                    ? chTag + " · NEXT LEVEL IS " + (Season.IsFinaleLevel(RunInfo.LevelIndex) ? "THE FINALE" : "A MILESTONE")
                    : string.Format("{0} · MILESTONE IN {1}", chTag, mdist + 1));
            }
            if (cfg.StreaksOn.Value && RunShape.Cur.Streak > 0)
                parts.Add(string.Format("STREAK {0} +{1:0}%", RunShape.Cur.Streak, RunShape.StreakXpPct));
            if (cfg.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
                parts.Add(string.Format("BOONS {0}", RunShape.Cur.Boons.Length));
            if (Heat.Total > 0)
                parts.Add(string.Format("HEAT {0}", Heat.Total));
            if (Ascension.Level > 0)
                parts.Add(string.Format("A{0}", Ascension.Level));
            // The crew level appears only outside a level, where the HUD has room.
            if (cfg.CrewOn.Value && !Game.InLevel())
                parts.Add(string.Format("CREW {0}", RunShape.CrewLevel));
            // If no part applies, this gives an empty string.
            return _rsHud = string.Join("  ·  ", parts);
        }

        /// <summary>The always-on HUD "BOONS U1 U2  ·  CATCH-UP +25% XP" line: the codes of the boons picked this run
        /// and the catch-up XP bonus when behind. Empty out of a run.</summary>
        public string RunBoonsHudLine()
        {
            // _behind is read once, so the key and the text below are built from the same value.
            bool behind = _behind;
            bool underWay = RunUnderWay;
            // Seq times 8 leaves the low three bits for the flags. For example, Seq 5 with boons
            // shown, behind and under way gives 40+1+2+4 = 47.
            int key = RunShape.Cur.Seq * 8 + (Plugin.Cfg.ShowBoons.Value ? 1 : 0) + (behind ? 2 : 0) + (underWay ? 4 : 0);
            if (key == _boonsHudFor) return _boonsHud;
            _boonsHudFor = key;
            if (!underWay) return _boonsHud = "";
            var sb = new System.Text.StringBuilder();
            if (Plugin.Cfg.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
            {
                sb.Append("BOONS");
                foreach (string id in RunShape.Cur.Boons)
                {
                    var b = RunShape.Boon(id);
                    // The boon's code is used when it has one. Otherwise the first two letters of
                    // the id are uppercased ("shield" gives "SH"), and ids shorter than two
                    // letters are kept as they are.
                    sb.Append(' ').Append((b != null && b.code != "") ? b.code
                        : id.Length >= 2 ? id.Substring(0, 2).ToUpperInvariant() : id);
                }
            }
            if (behind)
                sb.Append(sb.Length > 0 ? "  ·  " : "")
                    .Append(string.Format("CATCH-UP +{0:0}% XP", Mathf.Clamp(Plugin.Cfg.BehindXpBonus.Value, 0f, 100f)));
            return _boonsHud = sb.ToString();
        }

        /// <summary>The run banner line: chapter and next milestone (or finale), season state, streak, run boons,
        /// the route vote or the next level's route/modifiers, Heat and the crew level with its progress.</summary>
        public static string RunShapeBanner()
        {
            // This static version reads its cache fields through Instance and gives an empty
            // banner when no runtime exists.
            var self = Instance;
            if (self == null) return "";
            // It uses the same key as RunShapeHudLine but keeps its own cache, so the two never
            // overwrite each other.
            int key = self.RunShapeKey();
            if (key == self._rsBannerFor) return self._rsBanner;
            self._rsBannerFor = key;
            if (!RunUnderWay) return self._rsBanner = "";
            var parts = new List<string>();
            ModConfig cfg = Plugin.Cfg;
            // A negative level index means no level is known yet, and the milestone part is
            // skipped.
            if (cfg.MilestonesOn.Value && RunInfo.LevelIndex >= 0)
            {
                int dist = RunShape.LevelsToMilestone;
                string chLabel = Season.On ? Season.ChapterLabel(RunShape.Chapter) + " - " + Season.ChapterName(RunShape.Chapter) : "Chapter " + RunShape.Chapter;
                parts.Add(dist == 0
                    ? chLabel + " · next level: " + (Season.IsFinaleLevel(RunInfo.LevelIndex) ? "THE FINALE" : "milestone boss")
                    : string.Format("{0} · next milestone: {1} levels", chLabel, dist + 1));
                // Once the season is won, this shows Endless or Run won, depending on
                // Season.Endless.
                if (Season.On && Season.Won) parts.Add(Season.Endless ? "Endless" : "Run won");
            }
            if (cfg.StreaksOn.Value && RunShape.Cur.Streak > 0)
                parts.Add(string.Format("Streak {0} (+{1:0}%)", RunShape.Cur.Streak,RunShape.StreakXpPct));
            if (RunShape.Cur.Boons.Length > 0)
                parts.Add(string.Format("{0} run boon{1}", RunShape.Cur.Boons.Length,
                    RunShape.Cur.Boons.Length == 1 ? "" : "s"));
            // The vote counts as open only when the route offer is for this level index, nothing
            // is chosen yet (a negative choice) and there is more than one option. Otherwise the
            // chosen route, or failing that the level modifiers, names the next level.
            if (Routes.On && RunShape.Cur.RouteFor == RunInfo.LevelIndex && RunShape.Cur.RouteChosen < 0 && RunShape.Cur.RouteOptions.Length > 1)
            {
                // The route vote is open and nothing has been chosen yet.
                parts.Add("Route vote open (Shop tab)");
            }
            else
            {
                string route = Routes.ChosenFor(RunInfo.LevelIndex);
                // A chosen route takes precedence over the level modifiers.
                if (!string.IsNullOrEmpty(route)) parts.Add("Next level: " + Routes.Name(route));
                else if (RunDepth.HasMods)
                {
                    var names = new List<string>();
                    foreach (var m in RunDepth.LevelMods) names.Add(m.name);
                    parts.Add("Next level: " + string.Join(" + ", names));
                }
            }
            if (Heat.On)
            {
                // Heat shows when it is above zero or when a heat vote is pending (HeatFor not
                // zero); the pending vote replaces the scrap bonus text.
                if (RunShape.Cur.Heat > 0 || RunShape.Cur.HeatFor != 0)
                {
                    if (RunShape.Cur.HeatFor != 0) parts.Add(string.Format("Heat {0} · heat vote open (Shop tab)", RunShape.Cur.Heat));
                    else parts.Add(string.Format("Heat {0} (Scrap +{1:0}%)", RunShape.Cur.Heat,
                        Mathf.Min(RunShape.Cur.Heat, Heat.Data.maxRewardHeat) * Heat.Data.scrapPerHeat));
                }
            }
            if (cfg.CrewOn.Value)
            {
                var (into, span) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
                // This reads "Crew 3 (40/120)" while progressing and "Crew 3 (max)" when the span
                // is zero.
                parts.Add(span > 0 ? string.Format("Crew {0} ({1}/{2})", RunShape.CrewLevel, into, span) : "Crew " + RunShape.CrewLevel + " (max)");
            }
            return self._rsBanner = string.Join("  ·  ", parts);
        }

        /// <summary>The host's summary arrived: make it the Account tab's content, fold its
        /// lifetime bests into the local book (records beaten this run get a highlight), keep a history entry,
        /// show a notification, and (when the run wasn't won) reset the local shape state so a fresh run starts from zero.</summary>
        public void OnRecap(string json)
        {
            RunShape.Recap r;
            // An unreadable summary logs a warning and leaves the previous recap and all account
            // data untouched.
            try { r = Json.Deserialize<RunShape.Recap>(json); }
            catch (Exception e) { Plugin.Log.LogWarning("[run] the recap couldn't be read: " + e.Message); return; }
            if (r == null) return;
            _recap = r;
            // The list is cleared first, so the recap highlights only records beaten by this
            // summary.
            _recapRecords.Clear();
            // New bests; anything beaten is marked on the recap and counted in the notification.
            void Rec(string key, int v, string what)
            {
                // Account.Record returns true for a new best, and only then is the line kept, with
                // the value formatted using group separators (N0).
                if (Account.Record(key, v)) _recapRecords.Add(what + ": " + v.ToString("N0"));
            }
            string me = Game.SteamId(Game.LocalPlayer());
            RunPlayerTotals mine = null;
            // The local player's totals are found by Steam id, and the last match wins. If none
            // matches, the scrap and haul records are skipped and the history entry gets zero
            // scrap.
            foreach (var pl in r.players) if (pl.steamId == me) mine = pl;
            Rec("levels", r.levels, "Most levels cleared");
            // The per-difficulty key uses DifficultyName, so any custom label files under
            // "levels.Custom".
            Rec("levels." + DifficultyName(r.difficulty), r.levels, "Most levels on " + DifficultyName(r.difficulty));
            Rec("streak", r.bestStreak, "Best streak");
            Rec("chapter", r.chapter, "Highest chapter");
            Rec("bosses", r.bosses, "Most bosses in a run");
            // A Victory at Heat 0 isn't recorded as a heat record.
            if (r.victory && r.heat > 0)
            {
                Rec("heatwin", r.heat, "Highest heat at Victory");
                Rec("heatwin." + DifficultyName(r.difficulty), r.heat, "Highest heat at Victory on " + DifficultyName(r.difficulty));
            }
            if (r.victory)
            {
                // A win raises the overall counter and the per-difficulty counter, and also a
                // per-class counter when a class is current.
                Account.Count("wins", 1);
                Account.Count("wins." + DifficultyName(r.difficulty), 1);
                if (Current != null) Account.Count("wins.class." + Current.id, 1);
                // The counter is read after the increments, so the count shown includes this win.
                _recapRecords.Add("Season won on " + DifficultyName(r.difficulty) + " (wins: " + Account.Counter("wins") + ")");
            }
            if (mine != null)
            {
                Rec("scrap", Mathf.RoundToInt(mine.scrap), "Most Scrap in a run");
                Rec("haul", Mathf.RoundToInt(mine.bestCarryLevel), "Biggest haul carried in one level ($)");
            }
            var classNames = new List<string>();
            // The class list comes from the store's class entries; ids the Db doesn't know are
            // left out.
            foreach (var cp in _store.Data.classes)
            {
                var cd = Plugin.Db.Get(cp.classId);
                if (cd != null) classNames.Add(cd.name);
            }
            Account.AddHistory(new RunHistoryEntry
            {
                endedUtc = r.ended, difficulty = r.difficulty, classes = string.Join(", ", classNames),
                levels = r.levels, chapter = r.chapter, bestStreak = r.bestStreak, bosses = r.bosses,
                scrap = mine != null ? mine.scrap : 0f, lost = r.failed > 0 && !r.victory, won = r.victory
            });
            // Kept on disk so the recap survives a domain reload (see EnsureRecap).
            Account.Data.lastRecap = json;
            // Marking the account dirty is what gets the new records, history and stored recap
            // written.
            Account.MarkDirty();
            Notify(PopupKind.Other, (r.victory
                    ? string.Format("VICTORY: {0} levels, the finale beaten! ", r.levels)
                    : string.Format("Run over: {0} level{1}, chapter {2}. ", r.levels, r.levels == 1 ? "" : "s", r.chapter))
                + "The recap is on the Account tab (" + MenuPrompt + ")"
                + (_recapRecords.Count > 0 ? string.Format(" - {0} new record{1}!", _recapRecords.Count, _recapRecords.Count == 1 ? "" : "s") : ""),
                    new Color(1f, 0.85f, 0.35f));
            // Clearing the cached text makes DrawRunsPage rebuild it with the new recap and its
            // record highlights.
            _recapText = "";
            _historyFor = int.MinValue;
            // After a Victory the shape state is left as it is. Only a run that ended without one
            // starts again from zero.
            if (!r.victory)
                RunShape.Reset();
        }

        /// <summary>
        /// Maps a free-form difficulty label to a preset name. Any label containing "Custom" maps
        /// to Custom; otherwise it takes the first preset name found inside the label. A label with
        /// no match also falls back to Custom, so the order of DifficultyPresets.Names decides when
        /// one name contains another.
        /// </summary>
        private static string DifficultyName(string label)
        {
            if (label.Contains("Custom")) return "Custom";
            foreach (string n in DifficultyPresets.Names) if (label.Contains(n)) return n;
            return "Custom";
        }

        /// <summary>First draw after a domain reload: reseed the recap (and its text) off disk
        /// so the tab isn't empty.</summary>
        private void EnsureRecap()
        {
            // The disk copy is used only when nothing is in memory. An unreadable copy leaves the
            // recap null, so the tab shows its placeholder.
            if (_recap == null && !string.IsNullOrEmpty(Account.Data.lastRecap))
            {
                try { _recap = Json.Deserialize<RunShape.Recap>(Account.Data.lastRecap); }
                catch { _recap = null; }
                _recapText = "";
            }
        }

        /// <summary>The Account tab: this run's details, the recap of our last full run with its new records,
        /// the lifetime personal bests and the run history, scrollable.</summary>
        private void DrawRunsPage(Rect area)
        {
            // The stored recap must be reseeded before the text is built, or a fresh domain would
            // cache the placeholder.
            EnsureRecap();
            if (_recapText == "") _recapText = BuildRecapText();
            // The key combines the history count with a thousand times the record count; 20
            // entries and 8 records give 8020. The two texts rebuild only when either count
            // changes.
            int rk = (Account.Data.history != null ? Account.Data.history.Count : 0) + Account.Data.records.Count * 1000;
            if (_historyFor != rk) { _historyFor = rk; _historyText = BuildHistoryText(); _recordsText = BuildRecordsText(); }
            float w = ScrollW(area);
            string runExtra = RunDetailsText();
            string runBlock = runExtra != "" ? "<b>THIS RUN</b>\n" + runExtra : "";
            float runBlockH = runBlock != "" ? TextH(runBlock, _body, w) + PromptGapTight + 6f : 0f; // text + 16f of space
            float recapH = TextH(_recapText, _body, w);
            float recH = TextH(_recordsText, _body, w);
            float hisH = TextH(_historyText, _small, w);
            // The sum must match the y steps used below (the same 16 px gaps), or labels fall
            // outside the scroll view.
            float contentH = runBlockH + recapH + 16f + recH + 16f + hisH + 8f;
            // The content is at least the area height less 2, so a short page still fills the
            // view.
            _accountScroll = BeginScroll(ScrollAccount, area, _accountScroll, new Rect(0f, 0f, w, Mathf.Max(contentH, area.height - 2f)));
            float y0 = 0f;
            if (runBlock != "") { Label(new Rect(0f, y0, w, runBlockH), runBlock, _body); y0 += runBlockH; }
            Label(new Rect(0f, y0, w, recapH + 2f), _recapText, _body);
            float y = y0 + recapH + 16f;
            Label(new Rect(0f, y, w, recH + 2f), _recordsText, _body);
            y += recH + 16f;
            Label(new Rect(0f, y, w, hisH + 2f), _historyText, _small);
            // Only the top strip, at most 40 px high, is passed to RegisterFocus.
            RegisterFocus(new Rect(0f, 0f, w, Mathf.Min(contentH, 40f)));
            EndScroll();
        }

        private string BuildRecapText()
        {
            var r = _recap;
            // Before any run has ended, only the heading and a hint are shown.
            if (r == null) return "<b>LAST RUN</b>\n<color=#9a9ca0>No run has ended yet. When one does, its recap shows here.</color>";
            var sb = new System.Text.StringBuilder();
            // Victory adds a gold tag. The date and difficulty are grey, and the date is blank
            // when it can't be parsed.
            sb.Append(r.victory ? "<b>LAST RUN</b>  <color=#ffd75a><b>VICTORY</b></color>  <color=#9a9ca0>" : "<b>LAST RUN</b>  <color=#9a9ca0>").Append(Date(r.ended)).Append("  ·  " + r.difficulty + "</color>\n");
            sb.Append(string.Format("Levels cleared <b>{0}</b>  ·  chapter <b>{1}</b>  ·  milestones <b>{2}</b>  ·  best streak <b>{3}</b>\n",
                r.levels, r.chapter, r.milestones, r.bestStreak));
            sb.Append(string.Format("Total haul <b>${0:N0}</b>  ·  bosses <b>{1}</b>{2}  ·  elites <b>{3}</b>\n",
                r.haul, r.bosses, r.milestoneBosses > 0 ? string.Format(" ({0} milestone)", r.milestoneBosses) : "", r.elites));
            // The team's scrap is the sum over every player in the summary.
            float scrap = 0f; foreach (var pl in r.players) scrap += pl.scrap;
            sb.Append(string.Format("Scrap earned by the team <b>{0:N0}</b>\n", scrap));
            // The record highlights exist only in this session. After a reload the recap comes
            // back without them.
            if (_recapRecords.Count > 0)
            {
                sb.Append("<color=#ffd75a><b>New record!</b> ").Append(string.Join("  ·  ", _recapRecords)).Append("</color>\n");
            }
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
            DateTime t;
            // RoundtripKind keeps a UTC marker, so ToLocalTime converts to local time correctly;
            // text that fails to parse gives an empty date.
            if (!DateTime.TryParse(utc, null, DateTimeStyles.RoundtripKind, out t)) return "";
            return t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>The lifetime personal bests, kept locally (so records from before the recap existed show, too).</summary>
        private static string BuildRecordsText()
        {
            var sb = new System.Text.StringBuilder("<b>PERSONAL BESTS</b>\n");
            // The table fixes the display order. Keys with no value above zero are skipped.
            var keys = new (string k, string what)[]
            {
                ("levels", "Most levels cleared"), ("streak", "Best streak"), ("chapter", "Highest chapter"),
                ("bosses", "Most bosses in a run"), ("scrap", "Most Scrap in a run"), ("haul", "Biggest haul carried in one level ($)"),
                ("heat", "Highest heat a chapter was cleared at"), ("heatwin", "Highest heat at Victory")
            };
            bool any = false;
            foreach (var (k, what) in keys)
            {
                int v = Account.RecordOf(k);
                if (v > 0) { sb.Append(string.Format("{0}: <b>{1:N0}</b>\n", what, v)); any = true; }
            }
            // Per-difficulty bests, so a record on one difficulty can be told from one set on another.
            var byd = new List<string>();
            // Per-preset level records exist only for names in DifficultyPresets.Names, so a
            // custom run's "levels.Custom" key is shown only if Custom is in that list.
            foreach (string d in DifficultyPresets.Names)
            {
                int v = Account.RecordOf("levels." + d);
                if (v > 0) byd.Add(string.Format("{0} {1}", d, v));
            }
            // Per-difficulty best heat, cleared or at Victory.
            var hwd = new List<string>();
            foreach (string d in DifficultyPresets.Names)
            {
                // Each difficulty shows the larger of its cleared-heat and Victory-heat records; a
                // preset with 4 cleared and 6 at Victory shows 6.
                int v = Mathf.Max(Account.RecordOf("heat." + d), Account.RecordOf("heatwin." + d));
                if (v > 0) hwd.Add(string.Format("{0} {1}", d, v));
            }
            // The heat line is written before the levels line, even though it is built second.
            if (hwd.Count > 0) { sb.Append("Best heat by difficulty: ").Append(string.Join("  ·  ", hwd)).Append('\n'); any = true; }
            if (byd.Count > 0) { sb.Append("Most levels by difficulty: ").Append(string.Join("  ·  ", byd)).Append('\n'); any = true; }
            int wins = Account.Counter("wins");
            // The per-difficulty wins are looked up only when there is at least one win overall.
            if (wins > 0)
            {
                var wd = new List<string>();
                foreach (string d in DifficultyPresets.Names)
                {
                    int v = Account.Counter("wins." + d);
                    if (v > 0) wd.Add(string.Format("{0} {1}", d, v));
                }
                sb.Append(string.Format("Seasons won: <b>{0}</b>{1}\n", wins, wd.Count > 0 ? "  (" + string.Join("  ·  ", wd) + ")" : ""));
                any = true;
            }
            // If not one section had a value, a single grey "None yet." is shown instead.
            if (!any) sb.Append("<color=#9a9ca0>None yet.</color>\n");
            return sb.ToString();
        }

        private static string BuildHistoryText()
        {
            var h = Account.Data.history;
            var sb = new System.Text.StringBuilder("<b>RUN HISTORY</b>  <color=#9a9ca0>(the last 20)</color>\n");
            // A null or empty history gives just the heading and a "No runs yet." line.
            if (h == null || h.Count == 0) return sb.Append("<color=#9a9ca0>No runs yet.</color>").ToString();
            foreach (var e in h)
            {
                // Plurals are picked per entry: 1 level and 1 boss, but 2 levels and 2 bosses.
                sb.Append(string.Format("{0}  ·  {1}{2}  ·  {3} level{4}, chapter {5}  ·  streak {6}  ·  {7} boss{8}  ·  {9:N0} {10}",
                    Date(e.endedUtc), e.won ? "<color=#ffd75a>WON</color>  ·  " : "", e.difficulty,
                    e.levels, e.levels == 1 ? "" : "s", e.chapter, e.bestStreak, e.bosses, e.bosses == 1 ? "" : "es", e.scrap,
                    Scrap.Short));
                // An entry with no known classes gets no trailing class list.
                if (e.classes != "") sb.Append("  ·  " + e.classes);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The "this run" block of the Account tab; only during a run. Cached on the scaling banner line and the
        /// run's sequence number, so it rebuilds only when either changes.</summary>
        private string RunDetailsText()
        {
            // Outside a run the block is empty, and DrawRunsPage then leaves out the THIS RUN
            // section.
            if (!RunUnderWay) return "";
            string banner = PlayerScaling.Banner();
            // Boon and Ascension changes are picked up only through Seq or the banner text,
            // because they are not in this key.
            string key = banner + "|" + RunShape.Cur.Seq;
            if (key == _runDetailsFor) return _runDetails;
            _runDetailsFor = key;
            var lines = new List<string>();
            // The banner's pieces, as readable rows
            foreach (string part in banner.Split(new[] { "  ·  " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                // A grouped next-level line gets a grayed heading.
                if (p.StartsWith("Next level:", StringComparison.Ordinal) && p.Contains(" x"))
                    p = "<color=#9a9ca0>Next level:</color> " + p.Substring(11).Trim();
                lines.Add(p);
            }
            if (Plugin.Cfg.ShowBoons.Value && RunShape.Cur.Boons.Length > 0)
            {
                BoonDef b;
                var bn = new List<string>();
                // A boon the table doesn't know is listed by its raw id.
                foreach (string id in RunShape.Cur.Boons) { b = RunShape.Boon(id); bn.Add(b?.name ?? id); }
                lines.Add("Boons: " + string.Join(", ", bn));
            }
            if (Ascension.Level > 0)
            {
                lines.Add(string.Format("<color=#c79aff>Ascension {0}</color> <color=#9a9ca0>({1}) - Account > Ascension lists the modifiers</color>",
                    Ascension.Level, Ascension.RewardLine(Ascension.Level)));
            }
            string mkt = MarketDetailsLine();
            if (mkt != "") lines.Add(mkt);
            return _runDetails = string.Join("\n", lines);
        }

        /// <summary>
        /// On arriving in the truck (lobby or shop), compares the run state with the snapshot taken on the previous
        /// arrival from another level and, when something changed and the card is enabled, shows the changes on the
        /// run update card.</summary>
        private void TickRunSummary()
        {
            // The market report is ticked on every call, before the truck test.
            TickMarketReport();
            bool inTruck = (Game.InLobby() || Game.InShopLevel()) && !Game.IsLoading();
            // didReset is true only on the first tick in the truck once loading has finished, so
            // the comparison runs once per arrival.
            bool didReset = inTruck && !_wasInTruck;
            _wasInTruck = inTruck;
            // _wasInTruck is updated before this check, so an arrival skipped while the run isn't
            // ready is not retried.
            if (!didReset || !RunReady) return;
            var ch = RunShape.Cur;
            float rating = RunThreat.Rating;
            // The snapshot is five pipe-separated fields, such as "2|3.4|1|0|3". The rating keeps
            // one decimal, so smaller changes don't count.
            string snap = string.Format("{0}|{1:0.0}|{2}|{3}|{4}", RunShape.Chapter, rating, ch.Boons.Length, ch.Heat, RunShape.CrewLevel);
            var lines = new List<string>();
            // A comparison needs an earlier snapshot taken at a different level index; a second
            // arrival at the same index only refreshes the snapshot.
            if (_runSnap != "" && _runSnapLevel != RunInfo.LevelIndex)
            {
                string[] p = _runSnap.Split('|');
                // A snapshot without exactly five fields is ignored and no lines are made.
                if (p.Length == 5)
                {
                    // Fields are compared as text. A new chapter shows its name, while a new
                    // rating reads, for example, "Threat rating 3.4 → 4.1".
                    if (p[0] != RunShape.Chapter.ToString())
                        lines.Add(Season.On ? Season.ChapterLabel(RunShape.Chapter) + " - " + Season.ChapterName(RunShape.Chapter) : "Chapter " + RunShape.Chapter);
                    if (p[1] != rating.ToString("0.0")) lines.Add(string.Format("Threat rating {0} → {1:0.0}", p[1], rating));
                    if (p[2] != ch.Boons.Length.ToString()) lines.Add(string.Format("Run boons: {0}", ch.Boons.Length));
                    if (p[3] != ch.Heat.ToString()) lines.Add(string.Format("Heat {0} → {1}", p[3], ch.Heat));
                    if (p[4] != RunShape.CrewLevel.ToString()) lines.Add(string.Format("Crew level {0}", RunShape.CrewLevel));
                }
            }
            // The snapshot is refreshed even when the card is off, so the next arrival compares
            // against this one.
            _runSnap = snap;
            _runSnapLevel = RunInfo.LevelIndex;
            if (lines.Count == 0 || !Plugin.Cfg.RunSummaryCard.Value) return;
            _runCardText = string.Join("\n", lines) + "\n<color=#9a9ca0>Full run details: hold " + KeyLabel(Plugin.Cfg.TeamPanelKey.Value) + ", or Account > Runs</color>";
            // Unscaled time keeps the 4.5 s hold running while the game's time scale is changed.
            _runCardStart = Time.unscaledTime;
        }

        /// <summary>
        /// The 4.5-second run update card: centered below the banner (and the notifications), fading in and out
        /// unless reduced motion is on; hidden while the menu is open or a level loads.
        /// </summary>
        private void DrawRunSummaryCard(float vw, float vh)
        {
            // Drawing happens only on Repaint, and a negative start time means no card.
            if (_runCardStart < 0f || Event.current.type != EventType.Repaint) return;
            float age = Time.unscaledTime - _runCardStart;
            float hold = 4.5f;
            // An expired card is cleared. The menu or a load only hides it, and its time keeps
            // running.
            if (age > hold || _menuOpen || Game.IsLoading()) { if (age > hold) _runCardStart = -1f; return; }
            // The fade is the smaller of a 0.25 s fade-in and a 0.8 s fade-out; at age 4.0 that is
            // 0.5/0.8 = 0.625.
            float a = ReducedMotion ? 1f : Mathf.Min(Mathf.Clamp01(age / 0.25f), Mathf.Clamp01((hold - age) / 0.8f));
            // The width is 520 px scaled by the font multiplier, but at least 32 px narrower than
            // the view.
            float w = Mathf.Min(vw - 32f, 520f * _fontMul);
            float tw = w - S4;
            float lineH = LineH(_bodyB);
            float bodyH = TextH(_runCardText, _small, tw);
            float h = S4 + lineH + 4f + bodyH;
            // The card sits at 10% of the view height, below the banner when it shows.
            float top = vh * 0.10f + (BannerShowing ? LineH(_h2) + 16f : 0f)
                + (_nbIds.Count > 0 ? 90f * _fontMul : 0f); // below the notifications too, not drawn over them
            Rect card = new Rect((vw - w) / 2f, top, w, h);
            HudTrace.Area("run summary", card);
            Color prevC = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            // The fill is the class panel colour at 60% brightness and 0.9 alpha. GUI.color's
            // alpha then fades the whole card.
            Fill(card, new Color((ClassTheme.Cur.Panel.r * 0.6f), (ClassTheme.Cur.Panel.g * 0.6f), (ClassTheme.Cur.Panel.b * 0.6f), 0.9f));
            Border(card, Accent, 2f);
            ShadowLabel(new Rect(card.x + PadIn, card.y + PadIn, tw, lineH + 2f), "RUN UPDATE", _bodyB, Accent, 1f);
            Label(new Rect(card.x + PadIn, card.y + PadIn + lineH + 4f, tw, bodyH + 2f), _runCardText, _small);
            // GUI.color is restored, so later HUD drawing isn't faded.
            GUI.color = prevC;
        }

        /// <summary>
        /// Whether any valuable with value left lies within a radius of the local player (shrunk for a copied
        /// scan); when none does, says so and returns false.
        /// </summary>
        private bool ScanHasTargets(float radius, bool copied)
        {
            PlayerAvatar me = Game.LocalPlayer();
            if (me == null) return false;
            // A copied scan shrinks the radius by a percentage clamped to 10–100: radius 20 at 50%
            // gives 10 m.
            if (copied) radius *= Mathf.Clamp(Plugin.Cfg.ScanCopyRange.Value, 10f, 100f) / 100f;
            Vector3 pos = me.transform.position;
            foreach (var kv in Game.Valuables())
            {
                ValuableObject vo = kv.Item1;
                // Item2 is the valuable's remaining value.
                if (kv.Item2 <= 0f) continue; // no value left
                // Squared distances avoid a square root: a radius of 10 is compared against 100.
                if ((vo.transform.position - pos).sqrMagnitude > radius * radius) continue;
                // The first valuable in range ends the search.
                return true;
            }
            // The toast shows the radius actually checked, after any copy shrink.
            Toast(string.Format("Appraisal Scan: no valuables within {0:0} m - no cooldown used", radius), Color.gray, 3f);
            AbilityDiag(string.Format("scan refused: no valuables within {0:0}m", radius));
            return false;
        }
    }
}
