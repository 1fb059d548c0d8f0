/*
 * Draws the Research tab and runs the research features that act in a level, and also holds the
 * shop's haggle prices and the lobby class roster panel. For the tree, ResColumn groups projects
 * into cached per-branch lists, and LayoutResearch picks a box size. DrawResearchTree then draws
 * prerequisite lines and nodes, and ResearchDetail fills a signature-cached side panel for the
 * project in _resSel. The node clicks, the auto-scroll, the detail panel and the bottom bar all
 * read and write _resSel. TickResearch runs each frame for the delayed revive, progress ticks,
 * sample waypoints and the cart winch, whose target it shares with DrawResearchPrompts. The roster
 * panel places itself with RosterX and SafeTop, which share the _vanillaRects list that
 * CollectVanillaRects fills by scanning UI canvases.
 */
using BepInEx;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoRPG
{
    /// <summary>
    /// The Research tab: a tech tree of permanent upgrades bought with Data, one
    /// branch per column, every node selectable, with the selected one's details in
    /// the right panel. Also the shop's haggling and the lobby class roster.
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Builds a branch's list once and returns the same cached list object on later calls.
        /// DrawResearchTree looks nodes up by index in it, so callers must not change it.
        /// </summary>
        List<ResearchDef> ResColumn(string branch)
        {
            if (_resCols.TryGetValue(branch, out var c)) return c;
            c = new List<ResearchDef>();
            // Branch ids are matched exactly. A branch with no projects yields an empty list,
            // which is cached too.
            foreach (var d in Research.File.projects)
                if (d.branch == branch) c.Add(d);
            // tier first, definition order keeps a tier's own order
            c.Sort((a, b) => a.tier != b.tier ? a.tier.CompareTo(b.tier)
                : Array.IndexOf(Research.File.projects, a).CompareTo(Array.IndexOf(Research.File.projects, b)));
            // The list is cached only after sorting, so later callers always get it in tier order.
            _resCols[branch] = c;
            return c;
        }

        // Picks the node box height and gap so the busiest column fits the panel.
        ResLayout LayoutResearch(Rect r, int rows)
        {
            // The key changes with the panel size (rounded to whole units), the busiest column's
            // row count, the font multiplier and the built style. Any of these changing forces a
            // new layout, and otherwise the cached one is reused.
            var key = $"{r.width:0}|{r.height:0}|{rows}|{_fontMul:0.00}|{_builtStyle}";
            if (_resL.Key == key) return _resL;
            float small = LineH(_smallLine);
            // This header height must match the one DrawResearchTree computes, because both place
            // the first row at this offset.
            float head = LineH(_bodyB) + 4 + 2;
            float budget = r.height - head;
            var l = new ResLayout { Key = key };
            // The pad and gap pairs run from roomiest to tightest, and the first pair whose column
            // fits the budget wins.
            var sizes = new[] { (9f, 10f), (7f, 8f), (6f, 6f), (5f, 4f), (4f, 3f), (3f, 2f) };
            foreach (var (pad, gap) in sizes)
            {
                float rowH = small + 2 * pad;
                // Worked example with small = 14, budget = 300 and rows = 8. Pair (9,10) gives
                // 8×32 + 7×10 = 326, which is too tall. Pair (7,8) gives 8×28 + 7×8 = 280, which
                // fits. The gap then grows to min(8 + 20/7, 22) ≈ 10.86.
                if (rows * rowH + (rows - 1) * gap <= budget)
                {
                    // a short column still spreads over the panel height
                    float g = rows > 1 ? Mathf.Min(gap + (budget - rows * rowH - (rows - 1) * gap) / (rows - 1), 22f) : gap;
                    // When the column fits, the content height is just the panel height and no
                    // scroll view is used. The rows > 1 check on the previous line avoids dividing
                    // by zero for a single row.
                    l.RowH = rowH; l.Gap = g; l.Pad = pad; l.Scroll = false;
                    l.ContentH = r.height; _resL = l; return l;
                }
            }
            // too many: the columns scroll at the thinnest box that still reads
            l.Pad = 4; l.RowH = small + 8; l.Gap = 4; l.Scroll = true;
            // The scroll content height is the header plus every box and gap, plus an 8-unit
            // bottom margin. For example, 20 rows at small = 14 give head + 20×22 + 19×4 + 8.
            l.ContentH = head + rows * l.RowH + (rows - 1) * l.Gap + 8;
            _resL = l; return l;
        }

        void DrawResearchTree(Rect r)
        {
            var branches = Research.File.branches;
            // Both counts are clamped to at least 1. This keeps the column width division from
            // dividing by zero with no branches, and gives the layout one row when every column is
            // empty.
            int cols = Mathf.Max(1, branches.Length), rows = 1;
            foreach (var b in branches) rows = Mathf.Max(rows, ResColumn(b.id).Count);
            var L = LayoutResearch(r, rows);
            float head = LineH(_bodyB) + 4 + 2;

            float ox = r.x, oy = r.y, ow = r.width;
            if (L.Scroll)
            {
                // The view auto-scrolls only when the selection changes. Remembering the last
                // target lets the player scroll freely without the view snapping back every frame.
                if (_resSel != _resScrolledTo)
                {
                    _resScrolledTo = _resSel;
                    var nn = Research.Def(_resSel);
                    if (nn != null)
                    {
                        int at = ResColumn(nn.branch).IndexOf(nn);
                        // These are content coordinates, the same formula as Row with the origin
                        // at 0, because inside the scroll view positions start at zero.
                        float ny = head + at * (L.RowH + L.Gap), ne = ny + L.RowH;
                        // The view moves just enough to bring the selected box into view, keeping
                        // a 4-unit margin above or below it.
                        if (ny < _resScroll.y) _resScroll.y = ny - 4;
                        else if (ne > _resScroll.y + r.height) _resScroll.y = ne - r.height + 4;
                    }
                }
                // BeginScroll switches to content coordinates, which is why the origin and width
                // are reset right after it.
                _resScroll = BeginScroll(ScrollResearch, r, _resScroll, new Rect(0, 0, ScrollW(r), L.ContentH));
                ox = 0; oy = 0; ow = ScrollW(r);
            }

            const float ColGap = 16f;
            // For example, an 800-wide area with 3 columns gives (800 − 32) / 3 = 256 per column.
            float colW = (ow - (cols - 1) * ColGap) / cols;
            // requirement lines run down the indent on the left, in one of three lanes
            float lane = 5f;
            // The indent of 3×5 + 6 = 21 leaves room for three line lanes left of the boxes.
            float indent = 3 * lane + 6;

            for (int ci = 0; ci < cols; ci++)
            {
                float x = ox + ci * (colW + ColGap);
                ShadowLabel(new Rect(x, oy, colW, LineH(_bodyB) + 2),
                    branches[ci].name.ToUpperInvariant(), _bodyB, Accent, 1f);
                Fill(new Rect(x, oy + LineH(_bodyB) + 1, colW, 2), new Color(Accent.r, Accent.g, Accent.b, 0.40f));
                var nodes = ResColumn(branches[ci].id);
                float top = oy + head;
                // Row positions use the same step as the auto-scroll calculation, so changing one
                // requires changing the other.
                Rect Row(int i) => new Rect(x + indent, top + i * (L.RowH + L.Gap), colW - indent, L.RowH);

                // Lines are drawn before any node, so the boxes paint over their ends.
                for (int i = 0; i < nodes.Count; i++)
                    foreach (var e in nodes[i].requires)
                    {
                        // A "*" requirement draws no line.
                        if (e == "*") continue;
                        // An entry such as "a|b" lists alternatives, and each one found in this
                        // column gets its own line.
                        foreach (string alt in e.Split('|'))
                        {
                            int pi = nodes.FindIndex(q => q.id == alt);
                            // Lines are drawn only to an earlier node in the same column.
                            // Requirements in other branches, or below the child, get no line.
                            if (pi < 0 || pi >= i) continue;
                            Rect p = Row(pi), c = Row(i);
                            // A line turns teal once its prerequisite is done, and is otherwise
                            // faint white.
                            Color lc = Research.Done(alt) ? ResTeal : new Color(1f, 1f, 1f, 0.22f);
                            // The lane comes from the parent's index modulo 3, so lines from
                            // neighbouring parents sit 5 units apart. For example, index 4 uses
                            // lane 1, at x + 7.
                            float lx = x + 2 + pi % 3 * lane;
                            float py = p.center.y, cy = c.center.y;
                            // These three fills form a bracket: out from the lane to the parent
                            // box, down the lane, then across into the child box.
                            Fill(new Rect(lx, py - 1, p.x - lx, 2), lc);
                            Fill(new Rect(lx, py - 1, 2, cy - py + 2), lc);
                            Fill(new Rect(lx, cy - 1, c.x - lx, 2), lc);
                        }
                    }
                for (int i = 0; i < nodes.Count; i++) DrawResearchNode(Row(i), nodes[i], L);
            }
            if (L.Scroll) EndScroll();
        }

        void DrawResearchNode(Rect r, ResearchDef d, ResLayout L)
        {
            var st2 = Research.StateOf(d);
            bool sel = _resSel == d.id;
            bool inDev = st2 == Research.Status.InDev;
            bool hov = Hover(r);
            // The 0.001 slack lets a float Data balance that equals the cost count as affordable
            // despite rounding.
            bool afford = Research.Mine.data + 0.001f >= Research.Cost(d);

            // tints
            var accent = st2 == Research.Status.Done ? ResTeal
                : st2 == Research.Status.Active ? ResActive
                : st2 == Research.Status.Available ? Accent
                : ResLocked;

            var savedColor = GUI.color;
            // In-development nodes are drawn at 55% of the current alpha. The finally block
            // restores the colour, so an exception cannot leave later GUI dimmed.
            if (inDev) GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * 0.55f);
            try
            {
                // Locked and in-development nodes both get the locked box style. Hover highlight
                // is off for in-development nodes.
                Box(r, sel, hov && !inDev, st2 == Research.Status.Locked | inDev);
                if (!inDev) Fill(new Rect(r.x, r.y, 3, r.height), accent);
                if (st2 == Research.Status.Done)
                    Fill(new Rect(r.x + 3, r.y, r.width - 3, r.height),
                        new Color(accent.r, accent.g, accent.b, 0.12f));
                if (sel) Border(r, Accent, 2f);

                string tag;
                switch (st2)
                {
                    case Research.Status.Done: tag = "DONE"; break;
                    case Research.Status.Active: tag = "IN PROGRESS"; break;
                    case Research.Status.InDev: tag = "SOON"; break;
                    // Only available nodes show their price and level count. The other states show
                    // a fixed word.
                    case Research.Status.Available: tag = $"{Research.Cost(d)} · {Research.Levels(d)} LV"; break;
                    default: tag = "LOCKED"; break;
                }
                // The price pill is teal when the player can afford it and reddish when not. The
                // other states use the state tint.
                var tagColor = st2 == Research.Status.Available
                    ? (afford ? ResTeal : new Color(1f, 0.6f, 0.55f)) : accent;
                float lh = LineH(_smallLine);
                float tagW = TextW(tag, _smallLine) + 12;
                // The pill sits against the right padding, vertically centred, sized to its text
                // plus 12.
                var pill = new Rect(r.xMax - L.Pad - tagW, r.y + (r.height - lh - 2) / 2, tagW, lh + 2);
                Fill(pill, new Color(tagColor.r, tagColor.g, tagColor.b, inDev ? 0.1f : 0.18f));
                Label(new Rect(pill.x + 6, pill.y, tagW - 8, lh + 2),
                    "<color=#" + ColorUtility.ToHtmlStringRGB(tagColor) + ">" + tag + "</color>", _smallLine);

                // scope dots: three for lobby-wide, one for personal
                float dotSz = Mathf.Round(lh * 0.42f);
                // Any scope other than "lobby" is drawn and described as personal.
                bool lobby = d.scope == "lobby";
                // Three dots with 2-unit spacing need 3 × size + 4 of width.
                float dotsW = lobby ? dotSz * 3 + 4 : dotSz;
                var dots = new Rect(pill.x - 8 - dotsW, r.y + (r.height - dotSz) / 2, dotsW, dotSz);
                var dotTint = GUI.color;
                // The dots use 75% of the current alpha, so they also pick up the in-development
                // dimming.
                GUI.color = new Color(1f, 1f, 1f, dotTint.a * 0.75f);
                if (lobby)
                    for (int i = 0; i < 3; i++)
                        GUI.DrawTexture(new Rect(dots.x + i * (dotSz + 2), dots.y, dotSz, dotSz), Disc());
                else GUI.DrawTexture(dots, Disc());
                GUI.color = dotTint;
                // The tooltip area is the dots widened by 4 on each side, at full row height.
                var dotRect = new Rect(dots.x - 4, r.y, dots.width + 8, r.height);
                if (!_padMode && dotRect.Contains(Event.current.mousePosition) && Event.current.type == EventType.Repaint)
                    SetTip(dotRect, lobby ? LobbyWord().ToUpperInvariant() : "PERSONAL",
                        lobby ? ScopeLobbyText() : "Only for you, in any lobby you play in.", "");

                // The name area ends 6 units before the dots, so long names never run under them.
                float nameX = r.x + 9, nameW = dots.x - 6 - nameX;
                string label = $"<color=#9a9ca0>T{d.tier}</color>  <b>{d.name}</b>";
                // When the rich label is too wide, a plain version without colour or bold tags is
                // fitted to the width instead.
                if (TextW(label, _smallLine) > nameW)
                    label = FitWidth("rn|" + d.id + nameW.ToString("0"), $"T{d.tier}  {d.name}", _smallLine, nameW);
                Label(new Rect(nameX, r.y + (r.height - lh - 2) / 2, nameW, lh + 2), label, _smallLine);
            }
            finally
            {
                GUI.color = savedColor;
            }

            // click + keyboard focus
            if (Clicked(r)) { _resSel = d.id; MenuSound(UiSound.Tick); }
            // With gamepad navigation, moving focus onto a node selects it without a click.
            if (_padMode && IsFocused(r)) _resSel = d.id;
            // With nothing selected, the first available node drawn becomes the selection. Drawing
            // goes column by column, top to bottom.
            if (_resSel == "" && st2 == Research.Status.Available) _resSel = d.id;

            if (st2 == Research.Status.Available || st2 == Research.Status.Done)
                NoticeHighlight("research", r, r);
        }

        /// <summary>
        /// The wording follows the lobby research rule in the config.
        /// </summary>
        static string LobbyWord() => Plugin.Cfg.ResearchLobby.Value == ResearchLobbyRule.Anyone
            ? "Lobby-wide (anyone's counts)" : "Lobby-wide (host decides)";

        static string ScopeLobbyText() => "Works for everyone in the lobby once the host has it"
            + (Plugin.Cfg.ResearchLobby.Value == ResearchLobbyRule.Anyone
                ? " (in this lobby: once anyone has it)." : ". Your own counts when you host.");

        /// <summary>
        /// Rebuilds the detail panel only when a hash of everything it shows changes, and otherwise
        /// returns the same object.
        /// </summary>
        DetailInfo ResearchDetail()
        {
            var d = _resDetail;
            var def = Research.Def(_resSel);
            if (def == null)
            {
                // The empty state is written once and not rebuilt on every frame without a
                // selection.
                if (d.Name != "" || d.EmptyTitle == "")
                {
                    d.Begin(""); d.EmptyTitle = "Select a project";
                    d.EmptyText = "What it unlocks, what it costs and what it needs show here.";
                }
                // Resetting the signature makes the next selected project always rebuild.
                _resDetailSig = int.MinValue; return d;
            }
            var st = Research.StateOf(def);
            bool can = Research.CanStart(def, out string why);
            var node = Research.Mine;
            // Data is hashed floored, so fractional gains don't trigger rebuilds. Active projects'
            // progress and _layoutVersion are included because the text depends on them.
            var hash = new HashCode();
            hash.Add(def.id); hash.Add((int)st); hash.Add(can); hash.Add(why);
            hash.Add(Mathf.FloorToInt(node.data)); hash.Add(Research.Slots);
            hash.Add(node.active.Count);
            foreach (var a in node.active) { hash.Add(a.id); hash.Add(a.progress); }
            hash.Add(Research.Lobby(def.id));
            hash.Add(_layoutVersion);
            int sig = hash.ToHashCode();
            if (sig == _resDetailSig && d.Name != "") return d;
            _resDetailSig = sig;
            d.Begin(sig.ToString());
            bool lob = def.scope == "lobby";
            d.Type = Research.BranchName(def.branch) + " · Tier " + def.tier + " · " + (lob ? LobbyWord() : "Personal");
            d.Name = def.name;
            switch (st)
            {
                case Research.Status.Done: d.Status.Add((UiStatus.Maxed, "Done")); break;
                case Research.Status.Active:
                    // Progress comes from the matching active entry. If none matches, the status
                    // text has no numbers.
                    string prog = ""; foreach (var a in node.active) if (a.id == def.id) prog = $" {a.progress}/{a.need}";
                    d.Status.Add((UiStatus.Pending, $"In progress{prog}")); break;
                case Research.Status.InDev: d.Status.Add((UiStatus.InDev, "")); break;
                case Research.Status.Locked: d.Status.Add((UiStatus.Locked, "")); break;
                // The default case covers Available. A project that is available but can't be
                // started shows as locked with a reason.
                default: d.Status.Add(can ? (UiStatus.Available, "") : (UiStatus.Locked, "Can't start yet")); break;
            }
            d.Status.Add((UiStatus.Selected, lob ? "Lobby-wide" : "Personal"));
            if (st == Research.Status.Done)
            {
                // A done lobby-scope project adds a note when Research.Lobby reports it for this
                // lobby.
                d.Now = def.unlock + (lob && Research.Lobby(def.id) ? "\n<color=#9a9ca0>Active in this lobby.</color>" : "");
            }
            else { d.Now = "Not researched yet."; d.NextNote = def.unlock; }
            // Only the requirement text is used here; the returned bool is ignored.
            Research.Unlocked(def, out var reqs);
            // Requirements are listed only for locked projects with a non-empty list.
            string needs = st == Research.Status.Locked && reqs != "" ? "Requires " + reqs + ".\n" : "";
            string cost = $"{Research.Cost(def)} Data (you have {Mathf.FloorToInt(node.data)}) · takes {Research.Levels(def)} levels cleared, in any run";
            // The in-development note takes precedence. The red reason shows only for an available
            // project that can't start and has a reason.
            string note = st == Research.Status.InDev ? "\n<color=#ffd75a>Coming in a later update.</color>"
                : st == Research.Status.Available && !can && why != "" ? "\n<color=#ff9a8a>" + why + "</color>" : "";
            d.Needs = st == Research.Status.Done ? "" : needs + cost + note;
            // The panel's actions match the bottom bar built in DrawResearchTab.
            if (st == Research.Status.Active) d.Act("Cancel (half back)", BtnKind.Danger, true, () => AskCancelResearch(def), "");
            else if (st != Research.Status.Done && st != Research.Status.InDev)
                d.Act("Start research", BtnKind.Primary, can, () => AskStartResearch(def), why);
            return d;
        }

        void AskStartResearch(ResearchDef d)
        {
            // Research.Start decides at confirm time and returns whether it started, so the Data
            // check happens again when the player confirms.
            AskConfirm($"START {d.name.ToUpperInvariant()}?",
                $"{d.unlock}\n\nCosts {Research.Cost(d)} Data now ({Mathf.FloorToInt(Research.Mine.data)} available) and finishes after {Research.Levels(d)} levels cleared, in any run.",
                "Start", () =>
                {
                    if (Research.Start(d)) { Toast("Researching " + d.name, ResTeal, 3f); MenuSound(UiSound.Confirm); }
                    else MenuSound(UiSound.Error);
                }, false);
        }

        void AskCancelResearch(ResearchDef d)
        {
            // The refund shown uses integer division, so a cost of 75 shows 37.
            AskConfirm($"CANCEL {d.name.ToUpperInvariant()}?",
                $"You get {Research.Cost(d) / 2} Data back and its progress is lost.",
                "Cancel it", () => { Research.Cancel(d.id); MenuSound(UiSound.Back); }, false);
        }

        public void OnHaggled(string key, float mult)
        {
            // A multiplier of zero or less means this visit's haggle was already used, and nothing
            // changes.
            if (mult <= 0f) { Toast("You've already haggled this visit", UnityEngine.Color.gray, 3f); MenuSound(UiSound.Error); return; }
            // The multiplier is remembered per item key so HaggleMult can report it.
            _haggled[key] = mult;
            foreach (var o in _store.Data.shopStock)
                if (o.key == key && !o.sold) o.price = Mathf.Max(1, Mathf.RoundToInt(o.price * mult));
            Toast(mult < 1f ? $"Haggled: 25% off!" : "Haggling backfired: 10% more",
                mult < 1f ? new UnityEngine.Color(0.45f, 1f, 0.5f) : new UnityEngine.Color(1f, 0.6f, 0.5f), 3f);
            MenuSound(mult < 1f ? UiSound.Confirm : UiSound.Error);
        }
        float HaggleMult(string key)
        {
            // The haggle record is cleared whenever the level index changes, so one shop visit
            // equals one level.
            if (_haggleLevel != RunInfo.LevelIndex) { _haggleLevel = RunInfo.LevelIndex; _haggled.Clear(); }
            return _haggled.TryGetValue(key, out var m) ? m : 1f;
        }
        /// <summary>
        /// HaggleMult is called only for its reset side effect before the count is checked.
        /// </summary>
        bool HaggledThisVisit { get { HaggleMult(""); return _haggled.Count > 0; } }

        /// <summary>
        /// True while the menu shows the tab named "Class" and no class is chosen yet.
        /// </summary>
        public bool ChoosingClass => _menuOpen && Current == null && _tab >= 0 && _tab < TabNames.Length && TabNames[_tab] == "Class";

        Color ClassReadable(string cls)
        {
            if (_readableClass.TryGetValue(cls, out var c)) return c;
            var def = Plugin.Db.Get(cls);
            // Class colours are adjusted for 4.5 contrast against a near-black background. Unknown
            // classes fall back to TextMain, and both results are cached per id.
            c = def != null ? ClassTheme.Readable(ParseColor(def.color), new Color(0.05f, 0.05f, 0.06f), 4.5f)
                : TextMain;
            _readableClass[cls] = c;
            return c;
        }
        static string ClassName(string cls) => Plugin.Db.Get(cls)?.name ?? "";

        // ---- lobby roster panel ----

        bool RosterVisible()
        {
            // The roster is hidden behind menus, dialogs and loading screens. In the lobby it
            // needs the hint page or a lobby-only page. Otherwise it shows only in the shop with
            // its config option on and no vanilla page up.
            if (!Plugin.Cfg.LobbyRoster.Value || _menuOpen || _dialogOpen || Game.IsLoading()) return false;
            if (Game.InLobbyMenu()) return _hintPageOk || Game.LobbyPageOnly();
            return Plugin.Cfg.RosterInShop.Value && Game.InShopLevel() && !VanillaPageUp();
        }

        void BuildRosterLines()
        {
            // The roster version and font multiplier are recorded so DrawLobbyRoster rebuilds when
            // either changes.
            _rosterFor = Roster.Version; _rosterMul = _fontMul;
            _rosterLines.Clear();
            _rosterSyn.Clear();
            int self = ClassClaims.LocalActor;
            int picked = 0;
            var classes = new List<string>();
            foreach (var r in Roster.Rows)
            {
                // In single player every row counts as the local player.
                bool isSelf = r.Actor == self || !Game.IsMultiplayer();
                var ln = new RosterLine { Name = r.Name + (isSelf ? "  (you)" : ""), Self = isSelf,
                    Host = r.Host, Picked = r.Class != "", Choosing = r.Choosing };
                if (ln.Picked)
                {
                    picked++;
                    // A distinct list of picked classes feeds the synergy check below.
                    if (!classes.Contains(r.Class)) classes.Add(r.Class);
                    ln.Icon = ClassReadable(r.Class);
                    ln.Right = ClassName(r.Class) + (r.Level > 0 ? $"  Lv {r.Level}" : "");
                    ln.RightCol = ln.Icon;
                }
                else if (r.Choosing) { ln.Right = "Choosing..."; ln.RightCol = Accent; ln.Icon = Accent; }
                else { ln.Right = "No class yet"; ln.RightCol = Neutral; ln.Icon = Warn; }
                _rosterLines.Add(ln);
            }
            // players still without a class first, then by name
            _rosterLines.Sort((a, b) => a.Picked != b.Picked
                ? a.Picked ? 1 : -1 : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // The header counts picked players against all rows.
            _rosterHeader = $"CLASSES   {picked}/{Roster.Rows.Count} picked";
            int syn = 0;
            // All matching, unlocked synergies are counted, but only the first four get a line.
            // Six matches give four lines plus "+2 more synergies".
            foreach (var s in Synergies.All)
                if (classes.Contains(s.a) && classes.Contains(s.b) && !Synergies.Locked(s))
                    if (++syn <= 4) _rosterSyn.Add("Synergy: " + ClassName(s.a) + " + " + ClassName(s.b));
            if (syn > 4) _rosterSyn.Add($"+{syn - 4} more synergies");
        }

        void DrawLobbyRoster(float vw, float vh)
        {
            // The self rect is cleared so a hidden panel leaves no click target.
            if (!RosterVisible() || Roster.Rows.Count == 0) { _rosterSelfRect = Rect.zero; return; }
            if (_rosterFor != Roster.Version || Mathf.Abs(_rosterMul - _fontMul) > 0.01f) BuildRosterLines();

            var line = _smallLine;
            float lh = LineH(line) + 6 * _fontMul, pad = PadIn, colW = 320 * _fontMul;
            float head = LineH(_hud) + 6;
            float synH = _rosterSyn.Count * (LineH(line) + 2) + (_rosterSyn.Count > 0 ? 6 : 0);
            int n = _rosterLines.Count;
            // Rows per column are sized to fit 56% of the screen height after the header, synergy
            // lines and padding, with at least one row.
            int cap = Mathf.Max(1, Mathf.FloorToInt((vh * 0.56f - head - synH - 2 * pad) / lh));   // rows per column that fit
            int cols = n > cap ? 2 : 1;
            // There are at most two columns, and rows beyond twice the cap are cut. For example, n
            // = 15 and cap = 6 give 2 columns, 12 shown and 6 rows.
            int shown = Mathf.Min(n, cap * cols), rows = Mathf.CeilToInt(shown / (float)cols);
            float w = Mathf.Min(vw * 0.48f, cols * colW + 2 * pad);
            float ph = head + rows * lh + synH + 2 * pad;
            float yy = vh / 2 - ph / 2;
            // Horizontal placement is tested at a y no higher than the top-right limit.
            float x = RosterX(vw, vh, w, Mathf.Max(yy, vh * TopRightY), ph);
            yy = Mathf.Max(yy, SafeTop(x, x + w, vw, vh, 18f));
            // SafeTop can push the panel down, but it is then capped to stay on screen. That cap
            // never goes above the top-right limit.
            yy = Mathf.Min(yy, Mathf.Max(vh * TopRightY, vh - ph - 8f));
            var panel = new Rect(x, yy, w, ph);

            // Painting happens only in Repaint, while row rects and click handling run for every
            // event type.
            if (Event.current.type == EventType.Repaint)
            {
                Fill(panel, RosterBg);
                var border = Current != null ? ClassReadable(Current.id) : Neutral;
                Border(panel, new Color(border.r, border.g, border.b, 0.85f), 2f);
                ShadowLabel(new Rect(panel.x + pad, panel.y + pad, w - 2 * pad, head), _rosterHeader, _hud, TextMain, 2f);
            }

            _rosterSelfRect = Rect.zero;
            float colW2 = (panel.width - 2 * pad) / cols;
            float rowH = lh;
            float dotR = 10 * _fontMul;

            for (int i = 0; i < shown; i++)
            {
                var row = _rosterLines[i];
                // Rows fill column by column: i / rows picks the column and i % rows picks the
                // row.
                int col = cols == 1 ? 0 : i / rows, rr = cols == 1 ? i : i % rows;
                // The last visible slot becomes a count that includes itself. For example, 15
                // players with 12 shown gives "+4 more".
                if (i == shown - 1 && shown < n) row = new RosterLine { Name = $"+{n - shown + 1} more",
                    Right = "", Icon = Neutral };
                var rowR = new Rect(panel.x + pad + col * colW2, panel.y + pad + head + rr * rowH, colW2 - 6, rowH);
                // The self rect is set outside the Repaint check, so the MouseDown pass below can
                // hit-test it.
                if (row.Self) _rosterSelfRect = rowR;
                if (Event.current.type == EventType.Repaint)
                {
                    if (row.Self && rowR.Contains(Event.current.mousePosition))
                        Fill(rowR, new Color(1f, 1f, 1f, 0.08f));     // the click hint on hover
                    var dotR2 = new Rect(rowR.x, rowR.y + (rowH - dotR) / 2, dotR, dotR);
                    if (row.Picked || row.Choosing) Fill(dotR2, row.Icon);
                    else ShadowLabel(new Rect(dotR2.x - 2, rowR.y, dotR + 6, rowH), "!", line, Warn, 2f);
                    // Names take at most half the column, leaving room for the class text on the
                    // right.
                    float nw = Mathf.Min(colW2 * 0.5f, TextW(row.Name, line) + 4);
                    var nameCol = row.Picked || row.Choosing ? TextMain : TextSecondary;
                    ShadowLabel(new Rect(dotR2.xMax + 6, rowR.y, nw, rowH), row.Name, line, nameCol, 2f);
                    float nameEnd = dotR2.xMax + 6 + nw;
                    // The HOST tag moves the class text right by the tag's width plus spacing.
                    if (row.Host) { ShadowLabel(new Rect(nameEnd + 4, rowR.y, 48 * _fontMul, rowH), "HOST", line, Accent, 2f); nameEnd += 4 + TextW("HOST", line) + 4; }
                    ShadowLabel(new Rect(nameEnd + 6, rowR.y, rowR.xMax - nameEnd - 6, rowH), row.Right, line, row.RightCol, 2f);
                }
            }
            if (Event.current.type == EventType.Repaint)
            {
                // Synergy lines start just below the last row.
                float sy = panel.y + pad + head + rows * rowH + 6;
                foreach (var s in _rosterSyn) { ShadowLabel(new Rect(panel.x + pad, sy, w - 2 * pad, LineH(line)), s, line, Accent, 2f); sy += LineH(line) + 2; }
            }

            // only a click on your own name opens the class tab
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0
                && _rosterSelfRect.width > 0 && _rosterSelfRect.Contains(Event.current.mousePosition))
            {
                // The click is consumed so nothing underneath also reacts to it.
                Event.current.Use();
                SetMenuOpen(true);
                // The tab and viewed class change only if the menu actually opened. With no
                // current class, the viewed class stays as it was.
                if (_menuOpen) { _tab = 0; _viewClass = Current ?? _viewClass; }
            }
        }

        /// <summary>Rightmost x where the panel clears every vanilla UI rect, so the panel
        /// slides left but never down. The result is cached for half a second.</summary>
        float RosterX(float vw, float vh, float w, float y, float h)
        {
            // The search starts flush right, S4 from the screen edge.
            float baseX = vw - w - S4;
            // Within half a second the last result is reused, clamped to baseX in case the panel
            // got wider.
            if (Time.unscaledTime < _nextRosterAvoid && _rosterX >= 0f)
                return Mathf.Min(_rosterX, baseX);
            _nextRosterAvoid = Time.unscaledTime + 0.5f;

            CollectVanillaRects();
            float x = baseX;
            // The panel steps left by S4 at most 40 times and stops once x reaches 40% of the
            // width. If every probe overlaps, it falls back to flush right.
            for (int i = 0; i < 40 && x > vw * 0.4f; i++, x -= S4)
            {
                var probe = new Rect(x, y, w, h);
                bool hit = false;
                foreach (var vr in _vanillaRects)
                    if (vr.Overlaps(probe)) { hit = true; break; }
                if (!hit) { _rosterX = x; return x; }
            }
            _rosterX = baseX;
            return baseX;
        }

        float SafeTop(float x0, float x1, float vw, float vh, float minTop)
        {
            float top = minTop;
            // The minimum top is raised below the top-right limit, the right panel and the banner
            // when the panel reaches into their area.
            if (x1 > vw * TopRightX) top = Mathf.Max(top, vh * TopRightY);
            if (_rightRect.width > 0f && x1 > _rightRect.x) top = Mathf.Max(top, _rightRect.yMax + 8);
            if (BannerShowing) top = Mathf.Max(top, BannerRect(vw, vh).yMax + 8);

            // A rescan happens at most every half second. RosterX also calls CollectVanillaRects,
            // and both read the same list.
            if (Time.unscaledTime >= _nextSafeScan)
            {
                _nextSafeScan = Time.unscaledTime + 0.5f;
                CollectVanillaRects();
            }
            foreach (var vr in _vanillaRects)
                if (vr.y < vh * 0.4f && vr.xMax > x0 && vr.x < x1)
                    top = Mathf.Max(top, vr.yMax + 8);
            // The result never goes below half the screen height.
            return Mathf.Min(top, vh * 0.5f);
        }

        // Screen rects (in GUI units) of every visible vanilla UI element that shows text.
        void CollectVanillaRects()
        {
            _vanillaRects.Clear();
            // The UI scale is clamped so the later division can't divide by zero.
            float scale = Mathf.Max(0.01f, _lastUiScale);
            try
            {
                foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    // Only active root canvases drawn in screen space are scanned; world-space
                    // canvases are skipped.
                    if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas
                        || canvas.renderMode == RenderMode.WorldSpace) continue;
                    // Overlay canvases pass a null camera, so corner positions are used as screen
                    // positions.
                    var cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
                    float sx = 1f, sy = 1f;
                    // A camera rendering to a texture has its pixel positions stretched to the
                    // full screen size.
                    if (cam != null && cam.targetTexture != null && cam.pixelWidth > 0 && cam.pixelHeight > 0)
                    {
                        sx = (float)Screen.width / cam.pixelWidth;
                        sy = (float)Screen.height / cam.pixelHeight;
                    }
                    foreach (var rt in canvas.GetComponentsInChildren<RectTransform>(false))
                    {
                        // Elements for which TextOf gives an empty string are skipped.
                        if (rt == null || rt == canvas.transform || TextOf(rt) == "") continue;
                        // Corners 0 and 2 are the bottom-left and top-right of the rect.
                        rt.GetWorldCorners(_rosterCorners);
                        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _rosterCorners[0]);
                        Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, _rosterCorners[2]);
                        float xMin = Mathf.Min(a.x, b.x) * sx, xMax = Mathf.Max(a.x, b.x) * sx;
                        float yMin = Mathf.Min(a.y, b.y) * sy, yMax = Mathf.Max(a.y, b.y) * sy;
                        // skip slivers and full-screen backdrops
                        if (xMax - xMin < 1f || yMax - yMin < 1f
                            || (xMax - xMin) * (yMax - yMin) > Screen.width * Screen.height * 0.25f) continue;
                        // Unity screen y runs upward while GUI y runs downward, hence
                        // Screen.height − yMax. Dividing by the UI scale converts to GUI units.
                        _vanillaRects.Add(new Rect(xMin / scale, (Screen.height - yMax) / scale,
                            (xMax - xMin) / scale, (yMax - yMin) / scale));
                        // The scan stops once the list passes 400 entries.
                        if (_vanillaRects.Count > 400) return;
                    }
                }
            }
            catch
            {
            }
        }

        private void TickResearch(PlayerAvatar local)
        {
            // Ascension: a delayed revive leaves the player at 75% health
            {
                // A positive time means a revive is pending. Setting it to −1 first makes it fire
                // only once.
                if (_ascReviveAt > 0f && Time.time >= _ascReviveAt)
                {
                    _ascReviveAt = -1f;
                    if (local != null && local.playerHealth != null && Game.IsAlive(local))
                    {
                        int cur = Game.Health(local.playerHealth);
                        // For example, 80 health becomes 60. At 1 health the result is still 1,
                        // which is not lower, so nothing changes.
                        int to75 = Mathf.Max(1, Mathf.RoundToInt(cur * 0.75f));
                        if (to75 < cur)
                        {
                            SetHealthDirect(local, to75);
                            Toast("Ascension: Slow Recovery", new Color(0.8f, 0.6f, 1f), 3f);
                        }
                    }
                }
            }
            // The revive check above runs even when research is off; everything below does not.
            if (!Research.On)
            {
                return;
            }

            TickResearchE(local);
            TickResearchX(local);
            TickResearchC(local);
            float now = Time.unscaledTime;
            // Progress ticks every two seconds of unscaled time.
            if (now >= _nextResearchTick)
            {
                _nextResearchTick = now + 2f;
                Research.TickProgress();
            }

            // The host ticks the research samples
            if (Game.IsMaster())
            {
                ResearchSamples.HostTick();
            }

            // Outside a level, or when dead, the winch target is cleared so no prompt or pull
            // remains.
            if (local == null || !Game.InLevel() || !Game.IsAlive(local))
            {
                _winchCart = null;
                return;
            }

            // Sample waypoints: the scanner range widens with Scanner Array
            // or in the Appraiser role
            if (ResearchSamples.Live.Count > 0 && now >= _nextScannerPing)
            {
                _nextScannerPing = now + 1f;
                // Squared distances are compared: 25 m with Scanner Array or the appraiser class,
                // 10 m otherwise.
                float rangeSq = Research.Has("sample_scanner") || CurrentId == "appraiser" ? 25f * 25f : 10f * 10f;
                foreach (ValuableObject v in ResearchSamples.Live)
                {
                    if (v != null && (v.transform.position - local.transform.position).sqrMagnitude <= rangeSq)
                    {
                        // Each sample's mark key is built from its instance id.
                        AddWorldMark("sample:" + v.GetInstanceID(), v.transform.position + Vector3.up * 0.8f, "RESEARCH SAMPLE", ResTeal, 1.3f);
                    }
                }
            }

            // Cart Winch: hold interact on a cart you are looking at, 3 to 10 m away
            if (!Research.Has("cart_winch"))
            {
                return;
            }

            // Four times a second, an 11 m ray from the camera picks a cart. The 3 to 10 m check
            // uses the cart-to-player distance, not the hit distance.
            if (Time.time >= _nextWinchLook)
            {
                _nextWinchLook = Time.time + 0.25f;
                _winchCart = null;
                Camera cam = Camera.main;
                if (cam != null && !Game.IsHoldingSomething() && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit rh, 11f, -1, QueryTriggerInteraction.Ignore))
                {
                    PhysGrabCart cart = rh.collider != null ? rh.collider.GetComponentInParent<PhysGrabCart>() : null;
                    float d = cart != null ? Vector3.Distance(cart.transform.position, local.transform.position) : 0f;
                    if (cart != null && d >= 3f && d <= 10f)
                    {
                        _winchCart = cart;
                    }
                }
            }

            bool holding = false;
            try
            {
                // If reading input throws, the winch counts as not held.
                holding = _winchCart != null && !_menuOpen && SemiFunc.InputHold(InputKey.Interact);
            }
            catch
            {
            }

            // While held, one pull request goes out every 0.25 s at most.
            if (holding && Time.time - _winchSentAt >= 0.25f)
            {
                _winchSentAt = Time.time;
                int vid = Elites.ViewId(_winchCart);
                // The host or a single player runs the winch locally. Clients send the cart's view
                // id, and nothing is sent when it is 0.
                if (Game.IsMaster() || !Game.IsMultiplayer())
                {
                    ClassHost.Instance?.HostWinchLocal(local, _winchCart);
                }
                else if (vid != 0)
                {
                    Net.SendClassAction(ClassHost.Act.CartWinch, local.transform.position, Array.Empty<float>(), vid);
                }
            }
        }

        private void DrawResearchPrompts(float vw, float vh)
        {
            // The prompt is drawn only while a winch target is set and the upgrade is owned.
            if (Event.current.type != EventType.Repaint || _menuOpen || _winchCart == null || !Research.Has("cart_winch"))
            {
                return;
            }

            string hint = "[Hold " + InteractKey() + "] Reel in cart";
            float gap = LineH(_smallCenter) + 2f;
            ShadowLabel(new Rect(0, vh * 0.6f + gap * 1.6f, vw, gap), hint, _smallCenter, TextMain, 1f);
        }

        public void OnResearchFinished(ResearchDef d)
        {
            if (d != null)
            {
                // The notify key is shared by all finished projects.
                Notify(PopupKind.Other, "Research finished: " + d.name + " - " + d.unlock, ResTeal, "research");
                Notices.Poke();
            }
        }

        private void ResearchLevelEndLine()
        {
            if (!Research.On)
            {
                return;
            }

            // Data gained counts only if it was recorded for the current level.
            float gained = _resLevelFor == RunInfo.LevelIndex ? _resLevelData : 0f;
            int left = ResearchSamples.Left;
            // Nothing is shown when the level earned no Data and left no samples behind.
            if (gained <= 0f && left <= 0)
            {
                return;
            }

            string line = string.Format("Level research: +{0:0} Data ({1} now)", gained, Mathf.FloorToInt(Research.Mine.data))
                          + (left > 0 ? string.Format(" · {0} sample{1} left behind", left, left == 1 ? "" : "s") : "");
            Notify(PopupKind.Currency, line, ResTeal, "researchlevel");
            Plugin.Log.LogInfo("[research] " + line);
        }

        public void OnResearchData(float amount, string reason)
        {
            // The per-level total restarts when the level index changes, matching what
            // ResearchLevelEndLine reads.
            if (_resLevelFor != RunInfo.LevelIndex)
            {
                _resLevelFor = RunInfo.LevelIndex;
                _resLevelData = 0f;
            }

            _resLevelData += amount;
            Notify(PopupKind.Currency, string.Format("+{0:0} Research Data ({1})", amount, reason), ResTeal, "researchdata");
            Notices.Poke();
        }

        private void ProvideResearchNotices(List<ActionNotice> into)
        {
            if (!Research.On)
            {
                return;
            }

            ResearchSave s = Research.Mine;
            // One notice covers all unseen finished projects. Its id comes from the first of them.
            if (s.unseen.Count > 0)
            {
                ResearchDef d = Research.Def(s.unseen[0]);
                into.Add(new ActionNotice { Id = "research.done." + s.unseen[0], Title = s.unseen.Count > 1 ? s.unseen.Count + " research projects finished" : "Research finished: " + (d != null ? d.name : null), Tab = "Research", Anchor = "research", Kind = NoticeKind.Minor, Short = "RESEARCH" });
            }

            // The start notice appears only with a free lab slot, and only once, at the first
            // project that can start.
            if (s.active.Count < Research.Slots)
            {
                foreach (ResearchDef d in Research.File.projects)
                {
                    if (Research.CanStart(d, out _))
                    {
                        into.Add(new ActionNotice { Id = "research.start", Title = "Enough Data to start research", Short = "DATA", Tab = "Research", Anchor = "research", Kind = NoticeKind.Minor });
                        break;
                    }
                }
            }
        }

        private void DrawResearchTab(Rect area)
        {
            ResearchSave bank = Research.Mine;
            // Opening the tab marks finished projects as seen and saves, except while _probeOn is
            // set.
            if (bank.unseen.Count > 0 && !_probeOn)
            {
                bank.unseen.Clear();
                Account.MarkDirty();
                Notices.Poke();
            }

            if (!Research.On)
            {
                EmptyState(area, "crate", "Research is off",
                    "The host has turned research off in this lobby. Your Data and finished projects are kept for lobbies that have it on.", "",
                    null);
                return;
            }

            float y = area.y;
            // The header shows slot use, the done count against all projects, and the scope
            // legend.
            string head = string.Format("<color=#9a9ca0>Lab slots {0}/{1}  ·  {2}/{3} done  ·  Kept across runs  ·  One dot: Personal, three: {4}</color>", bank.active.Count, Research.Slots, bank.done.Count, Research.File.projects.Length, LobbyWord());
            float hh = TextH(head, _small, area.width);
            Label(new Rect(area.x, y, area.width, hh + 2f), head, _small);
            y += hh + 4f;
            foreach (ResearchActive a in bank.active)
            {
                ResearchDef d = Research.Def(a.id);
                if (d != null)
                {
                    Rect prog = new Rect(area.x, y, area.width, BtnH);
                    Fill(prog, new Color(0f, 0f, 0f, 0.35f));
                    // The bar's fill is progress over need, with need clamped to at least 1.
                    Fill(new Rect(prog.x, prog.yMax - 4f, prog.width * Mathf.Clamp01((float)a.progress / Mathf.Max(1, a.need)), 4f), ResTeal);
                    Label(new Rect(prog.x + 12f, prog.y + (BtnH - LineH(_smallLine)) / 2f, prog.width - 24f, LineH(_smallLine) + 2f), string.Format("<b>RESEARCHING:</b> {0}  <color=#40f2d9>{1}/{2} levels</color>  <color=#9a9ca0>· {3}</color>", d.name, a.progress, a.need, d.unlock), _smallLine);
                    y += BtnH + 4f;
                }
            }

            // The recall button appears only in a level once Recall Beacon is done.
            if (Research.Has("recall_beacon") && Game.InLevel())
            {
                if (Btn(new Rect(area.x, y, Mathf.Min(area.width, 420f * _fontMul), BtnH), "Recall Beacon: call an empty cart", true))
                {
                    PlayerAvatar lp = Game.LocalPlayer();
                    if (lp != null)
                    {
                        Net.SendClassAction(ClassHost.Act.RecallCart, lp.transform.position);
                    }
                }

                y += BtnH + 4f;
            }

            // Each helper draws its own rows and returns the next free y.
            y = DrawResearchToolsX(area, y);
            y = DrawResearchTabC(area, y);
            y += 4f;
            // The tree fills the room above the detail panel so every
            // project can scroll into view
            DrawResearchTree(new Rect(area.x, y, area.width, area.yMax - y));
            // The detail panel is built from the same _resSel the tree just updated this frame.
            ShowDetail(ResearchDetail());
            ResearchDef sel = Research.Def(_resSel);
            // The bottom bar repeats the detail panel's start and cancel actions for the selected
            // project.
            if (sel != null)
            {
                Research.Status st = Research.StateOf(sel);
                if (st == Research.Status.Active)
                {
                    BarAct("Cancel (half back)", BtnKind.Danger, true, () => AskCancelResearch(sel));
                }
                else if (st != Research.Status.Done && st != Research.Status.InDev)
                {
                    bool ok = Research.CanStart(sel, out string why);
                    BarAct("Start research", BtnKind.Primary, ok, () => AskStartResearch(sel), false, why);
                }
            }

            // The "Parallel Lab adds a second" hint shows only while there is one slot.
            BarNote(string.Format("{0} lab slot{1}", Research.Slots, Research.Slots == 1 ? "" : "s") + (Research.Slots == 1 ? " · Parallel Lab adds a second" : ""));
        }
    }
}
