/*
 * Draws the Classes tab of the in-game RPG menu with Unity IMGUI: a filterable, grouped, scrolling
 * class list on the left and a page for the picked class on the right. It also draws the talent
 * node widgets and builds the shared text styles and textures the drawing uses. DrawMenuContent
 * runs on every GUI event and fills rows from VisibleGroups; a click sets _viewClass. The class
 * page then takes its layout from LayoutLeft, draws the header, abilities and trees, and passes
 * the kept tip to ClassDetail for the detail panel. Class groups, node texts, passive headings,
 * the left layout and the detail panel are cached in fields keyed by their inputs, so repeated GUI
 * passes reuse them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    // ------------------------------------------ main menu: the whole screen ----

    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private void DrawMenuContent(Rect win, float w, float h)
        {
            // A tab index past the end of TabNames falls back to the first tab, so TabNames[_tab]
            // below stays in range.
            if (_tab >= TabNames.Length) _tab = 0;
            // running-game tabs need a local player with a loaded save
            if (!RunReady && TabNames[_tab] != "Settings" && TabNames[_tab] != "Guide")
            {
                // The message depends on whether a local player exists yet: none means no run at
                // all, and one without RunReady means its save is still loading.
                ShadowLabel(new Rect(win.x + 20f, win.y + h / 2f - 30f, w - 40f, 40f),
                    Game.LocalPlayer() == null ? "LOAD A SAVE OR JOIN A GAME TO SEE YOUR RUN" : "LOADING YOUR PROGRESS...",
                    _h2, Accent, 2f);
                // Nothing else is drawn for this event until the run is ready.
                return;
            }

            // Index 0 is the class browser below; every other tab is handed to DrawRpgTab.
            if (_tab != 0) { DrawRpgTab(win); return; }

            // ---- CLASSES: browse by role -> class, preview or swap ---
            float top = _rMain.y + 4f;
            var rFilter = new Rect(_rContent.x, top, 124f, BtnH);
            var rSearch = new Rect(rFilter.xMax + 4f, top, 122f, BtnH);
            // Each filter change also resets the list scroll, because the rows it scrolled over
            // change.
            Action cycleRole = () => { _roleFilter = (_roleFilter + 1) % RoleFilters.Length; _classScroll = Vector2.zero; };
            // Adding Length - 1 before the modulo steps backwards without going negative: with 5
            // filters at index 0, (0 + 5 - 1) % 5 = 4.
            Action cycleRoleBack = () => { _roleFilter = (_roleFilter + RoleFilters.Length - 1) % RoleFilters.Length; _classScroll = Vector2.zero; };
            if (Btn(rFilter, RoleFilters[_roleFilter] == "All" ? "Role: all" : RoleFilters[_roleFilter], true)) cycleRole();
            // Hands the backward and forward cycles to AdjustHandlers for this button's rect.
            AdjustHandlers(rFilter, cycleRoleBack, cycleRole);
            // second filter row: skill level · its own sort
            var rCx = new Rect(rFilter.x, top + BtnH + 4f, rFilter.width, BtnH);
            var rSort = new Rect(rSearch.x, rCx.y, rSearch.width, BtnH);
            Action cycleLevel = () => { _cxFilter = (_cxFilter + 1) % Complexity.Filters.Length; _classScroll = Vector2.zero; };
            Action cycleLevelBack = () => { _cxFilter = (_cxFilter + Complexity.Filters.Length - 1) % Complexity.Filters.Length; _classScroll = Vector2.zero; };
            // Index 0 of Complexity.Filters is treated as no skill filter.
            if (Btn(rCx, _cxFilter == 0 ? "Skill: all" : "Skill: " + Complexity.Filters[_cxFilter], true))
                cycleLevel();
            AdjustHandlers(rCx, cycleLevelBack, cycleLevel);
            Action toggleSort = () => { _cxSort = !_cxSort; _classScroll = Vector2.zero; };
            if (Btn(rSort, _cxSort ? "Sort: skill" : "Sort: role", true)) toggleSort();
            // A two-state toggle, so the same action serves both directions.
            AdjustHandlers(rSort, toggleSort, toggleSort);
            // Moves past the second filter row so the list starts below both rows.
            top += BtnH + 4f;

            // While typing, the button shows "Type..." or the query with an underscore cursor. A
            // click with a query present and typing off clears the query; any other click toggles
            // typing. Example: query "war" with typing off, click, and the query becomes "".
            if (Btn(rSearch, _searching ? (_classQuery == "" ? "Type..." : _classQuery + "_")
                                        : (_classQuery != "" ? _classQuery : "Search"), true))
            { if (_classQuery != "" && !_searching) _classQuery = ""; else _searching = !_searching; }

            // The list is 250 wide and runs from under the filter rows to the bottom of the
            // content area.
            var list = new Rect(_rContent.x, top + BtnH + 4f, 250f, _rContent.yMax - (top + BtnH + 4f));
            var groups = VisibleGroups();
            // Rows are at least 56 high, and taller when the title and subtitle lines need more
            // room.
            float rowH = Mathf.Max(56f, LineH(_h2) + LineH(_smallLine) + PadIn);
            float headH = LineH(_tabStyle) + PadIn;
            float h2g = 8f;
            // The scroll content height must match the rows drawn below: 8, plus a heading for
            // each named group, plus rowH + 6 per class. Example: one named group of 3 classes
            // with rowH 56 gives 8 + headH + 186.
            foreach (var g in groups) h2g += (g.Item1 != "" ? headH : 0f) + g.Item2.Count * (rowH + 6f);
            // Leaves room for the two-line empty message.
            if (groups.Count == 0) h2g += LineH(_body) * 2f;
            _classScroll = BeginScroll(ScrollClasses, list, _classScroll, new Rect(0, 0, 230f, h2g));
            float yRow = 6f;
            if (groups.Count == 0)
                Label(new Rect(4f, yRow, 220f, LineH(_body) * 2f),
                    "No class matches.\nChange the role or search.", _small);
            foreach (var g in groups)
            {
                foreach (var c in g.Item2)
                {
                    // The heading goes above the first class of a named group; the unnamed tail
                    // group gets none.
                    if (c == g.Item2[0] && g.Item1 != "")
                    {
                        ShadowLabel(new Rect(4f, yRow + 2f, 220f, LineH(_tabStyle) + 2f), g.Item1.ToUpperInvariant(),
                                 _tabStyle, Accent, 2f);
                        Fill(new Rect(4f, yRow + LineH(_tabStyle) + 4f, 220f, 1f), ClassTheme.Cur.Line);
                        yRow += headH;
                    }
                    var rc = new Rect(0, yRow, 228f, rowH);
                    bool sel = c == _viewClass;
                    bool hover = Hover(rc);
                    // never echo the pad ring onto the class being previewed
                    Box(rc, sel, hover && (!sel || _padMode));
                    // Null when no progress is saved for this class; the level then stays hidden.
                    ClassProgress cp = _store.Data.classes.Find(x => x.classId == c.id);
                    // Taken means another player has claimed the class; by receives their name,
                    // which may be blank.
                    bool taken; string by; taken = ClassClaims.TakenByOther(c.id, out by);
                    // A star marks a mastered class and a trailing dot the current one; a taken
                    // class is grey instead of its own colour.
                    ShadowLabel(new Rect(rc.x + PadIn, rc.y + 4f, rc.width - 24f, LineH(_h2) + 2f),
                             (Account.Mastered(c.id) ? "★ " : "") + c.name.ToUpperInvariant()
                             + (c == Current ? "  •" : ""), _h2,
                             taken ? new Color(0.45f, 0.45f, 0.48f)
                                   : ParseColor(c.color), 2f);
                    // one line: difficulty, level, flavour - the whole kit is one click away
                    var sub = new Rect(rc.x + PadIn, rc.y + 4f + LineH(_h2), rc.width - 24f, LineH(_smallLine) + 2f);
                    // The badge is drawn only on Repaint and its width is used; other event types
                    // only measure the pip width, to place the text beside it.
                    float pw = Event.current.type == EventType.Repaint
                        ? DrawComplexityBadge(sub, c, _smallLine) + 6f
                        : ComplexityPipsW(_smallLine) + 6f;
                    // A taken class shows a red TAKEN, with the claimant's name when known.
                    // Otherwise the line shows the complexity name, the level when above 1, and
                    // the class summary.
                    Label(new Rect(sub.x + pw, sub.y, sub.width - pw, sub.height),
                          taken ? "<color=#ff6152>" + (string.IsNullOrWhiteSpace(by)
                                    ? "TAKEN" : "TAKEN BY " + by.ToUpperInvariant()) + "</color>"
                                : Complexity.Name(c).ToUpperInvariant() + "  ·  "
                                  + (cp != null && cp.level > 1 ? "LV " + cp.level + "  -  " : "") + ClassSummary(c),
                          _smallLine);
                    // A click opens this class on the page and passes it to CheckCompare.
                    if (Clicked(rc)) { _viewClass = c; CheckCompare(c); }
                    // This step must match the rowH + 6 used in the height sum above.
                    yRow += rowH + 6f;
                }
            }
            EndScroll();

            // ---- class page -------------------------------------------------
            if (_viewClass == null) return;
            var vc = _viewClass;
            bool isCurrent = vc == Current;
            ClassProgress vp;
            // The current class uses its live progress. Any other class uses its saved progress,
            // or a blank one that is not added to _store here.
            if (isCurrent) vp = CurrentProgress;
            else
            {
                vp = _store.Data.classes.Find(x => x.classId == vc.id);
                if (vp == null) vp = new ClassProgress { classId = vc.id };
            }

            // The page starts 16 to the right of the list and takes the rest of the content width.
            float bx = list.xMax + 16f;
            float bw = _rContent.xMax - bx;
            float pageTop = _rMain.y; // page sits at the very top
            ApplyClassStartView(vp, isCurrent);
            // For the current class, a non-null TalentPreview is shown in place of the kept
            // progress.
            var viewprog = isCurrent ? (TalentPreview(out _) ?? vp) : vp; // preview while you wait, else the kept plan
            DrawClassPage(new Rect(bx, pageTop, bw, Mathf.Max(40f, _rContent.yMax - pageTop)),
                          vc, vp, viewprog, isCurrent, win);
            // Only the current class gets real pending flags; a previewed class passes false for
            // both, with a note saying talent points need that class in play.
            if (isCurrent)
                PendingActs(TalentSummary(TalentsBusy), TalentsHavePending, TalentsBusy,
                            () => ConfirmTalents(), () => ResetTalents());
            else
                PendingActs("Previewing " + vc.name + ": play as it to spend its talent points.",
                            false, false, () => ConfirmTalents(), () => ResetTalents());
        }

        // per-passive heading, memoized
        private string PassiveHead(PassiveDef p)
        {
            string s;
            // Built once per PassiveDef and then served from _passiveHead.
            if (!_passiveHead.TryGetValue(p, out s))
                _passiveHead[p] = s = "<color=#9a9ca0>PASSIVE</color>  <b>" + p.name.ToUpperInvariant() + "</b>";
            return s;
        }

        // Groups in GroupOrder, the rest below in their own order. The list is never reordered.
        private List<(string, List<ClassDef>)> ClassGroups()
        {
            var all = Plugin.Db.Classes;
            // The cached grouping is reused while the class count is unchanged and rebuilt only
            // when the count differs.
            if (_classGroups != null && _classGroupsCount == all.Count) return _classGroups;
            var g = new List<(string, List<ClassDef>)>();
            foreach (var gname in GroupOrder)
            {
                // Group names match case-insensitively, and classes keep their database order
                // within a group.
                var lst = all.FindAll(c => string.Equals(c.group, gname, StringComparison.OrdinalIgnoreCase));
                if (lst.Count > 0) g.Add((gname, lst));
            }
            // a class whose `group` names nothing above lands in an unheaded tail
            var rest = all.FindAll(c => Array.FindIndex(GroupOrder, gname =>
                string.Equals(gname, c.group, StringComparison.OrdinalIgnoreCase)) < 0);
            // The tail is headed "Other" only when named groups precede it; alone, it gets an
            // empty name and so no heading in the list.
            if (rest.Count > 0) g.Add((g.Count > 0 ? "Other" : "", rest));
            _classGroups = g;
            _classGroupsCount = all.Count;
            return g;
        }

        // node description, memoized
        private string NodeText(NodeDef n)
        {
            string s;
            // Served from _nodeText after the first build for this node.
            if (_nodeText.TryGetValue(n, out s)) return s;
            string body;
            // An authored description wins, with every "CAPSTONE: " removed, since capstones are
            // already marked elsewhere.
            if (!string.IsNullOrEmpty(n.desc)) body = n.desc.Replace("CAPSTONE: ", "");
            else
            {
                var parts = new List<string>();
                // Effects with a negative StatIndex are skipped; a node with no describable
                // effects gets an empty body.
                foreach (var e in n.effects) if (e.StatIndex >= 0) parts.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
                body = string.Join(", ", parts);
            }
            // Multi-rank nodes get " (per rank)" on either kind of body.
            if (n.maxRank > 1) body += " (per rank)";
            return _nodeText[n] = body;
        }

        private void DrawNode(Rect r, ClassDef c, BranchDef b, NodeDef n, ClassProgress p, ClassProgress shown, bool interactive)
        {
            // rank is what is confirmed and now is what the shown progress holds; the pending
            // points are the difference, counted only on an interactive tree. Example: confirmed
            // 1, shown 3 gives pending 2.
            int rank = p.RankOf(n.id);              // confirmed
            int now = shown.RankOf(n.id);           // as shown
            int pending = interactive ? Mathf.Max(0, now - rank) : 0;
            var block = ClassDatabase.RankUpBlock(c, b, n, shown);
            // A node is sealed only while it has no rank and is blocked by level or by a previous
            // node.
            bool sealed_ = now == 0 && (block == ClassDatabase.RankBlock.LevelTooLow
                                        || block == ClassDatabase.RankBlock.NeedsPrevious);
            bool busy = TalentsBusy;
            // Points can be added only when RankUpBlock reports no block and no talent change is
            // busy.
            bool canAdd = interactive && !busy && block == ClassDatabase.RankBlock.None;
            // Only pending points can be removed here; confirmed ranks cannot.
            bool canRemove = interactive && !busy && pending > 0;
            bool hover = Hover(r);

            Box(r, now > 0, hover && (canAdd || canRemove || _padMode), sealed_);
            // Pending points get a thick accent border, and an addable node gets a faint thin one.
            if (pending > 0) Border(r, Accent, 3f);
            else if (canAdd) Border(r, new Color(Accent.r, Accent.g, Accent.b, 0.55f), 1.5f);
            if (canRemove)
            {
                var spent = n;
                // Registers "Remove point" as this node's secondary action.
                SecondaryAction(r, "Remove point", () => TalentRemove(spent));
            }

            // sealed nodes draw dimmed
            var prev = GUI.color;
            // Sealed content draws at 82% alpha. The finally restores the colour even if drawing
            // throws, so later widgets are not left dimmed.
            if (sealed_) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.82f);
            try
            {
                // The compact tree layout draws a short node, and its detail comes from the hover
                // tip below.
                if (_treeLayoutActive) DrawCompactNode(r, c, b, n, interactive, rank, now, block);
                else DrawNodeContent(r, c, b, n, interactive, rank, now, block);
            }
            finally { GUI.color = prev; }

            // In the compact layout the tip is drawn only on Repaint while the node is hovered.
            if (_treeLayoutActive && hover && Event.current.type == EventType.Repaint)
                TipForNode(r, c, b, n, interactive, rank, now, block);

            // A non-interactive tree, or any open dialog, takes no input here.
            if (!interactive || _dialogOpen) return;
            var e = Event.current;
            // A right mouse down inside the node removes a pending point or plays the error sound.
            // Use() consumes the event so no other widget acts on it.
            if (e.type == EventType.MouseDown && e.button == 1 && r.Contains(e.mousePosition))
            {   // right button removes a pending point
                if (canRemove) { TalentRemove(n); MenuSound(UiSound.Tick); }
                else MenuSound(UiSound.Error);
                e.Use();
                return;
            }
            // A left click adds a point when allowed and otherwise plays the error sound.
            if (Clicked(r))
            {
                if (canAdd) TalentAdd(b, n);
                else MenuSound(UiSound.Error);
            }
        }

        private void DrawNodeContent(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now, ClassDatabase.RankBlock block)
        {
            // pips
            for (int k = 0; k < n.maxRank; k++)
            {
                // Pips run right to left from the right edge, 14 apart, and are centred on the
                // title line. With maxRank 3, the last pip sits at xMax - PadIn + 4 - 14.
                var pip = new Rect(r.xMax - PadIn + 4f - (n.maxRank - k) * 14f, r.y + PadIn + (LineH(_body) - 10f) / 2f, 10f, 10f);
                // A confirmed rank is solid, a pending rank is a faint fill with a border, and an
                // empty rank is a faint white square.
                if (k < rank) Fill(pip, Accent);          // confirmed
                else if (k < now) { Fill(pip, new Color(Accent.r, Accent.g, Accent.b, 0.35f)); Border(pip, Accent, 1.5f); }
                else Fill(pip, new Color(1, 1, 1, 0.15f));
            }

            string body = (n.capstone ? "<color=#ffb21e>★</color> " : "") + "<b>" + n.name.ToUpperInvariant() + "</b>";
            float innerW = r.width - PadIn * 2f;
            // The title's width leaves room for the pips on its right.
            Label(new Rect(r.x + PadIn, r.y + PadIn, innerW - n.maxRank * 14f - 4f, LineH(_body) + 2f), body, _body);

            string desc = NodeText(n);
            float y0 = r.y + PadIn + LineH(_body) + 4f;
            // The description fills the space between the title and the status line.
            Label(new Rect(r.x + PadIn, y0, innerW, r.yMax - PadIn - LineH(_smallLine) - 4f - y0), desc, _small);

            string status;
            // A pending rank change overrides the block status, but only on an interactive tree.
            if (now > rank && interactive) status = "<color=#ffb21e>RANK " + rank + " → " + now + "</color>  <color=#9a9ca0>(pending)</color>";
            else switch (block)
            {
                case ClassDatabase.RankBlock.Maxed: status = "<color=#99ff99>MAXED</color>"; break;
                case ClassDatabase.RankBlock.LevelTooLow:
                    status = "<color=#ff9999>Unlocks at level " + ClassDatabase.UnlockLevel(n) + "</color>"; break;
                case ClassDatabase.RankBlock.NeedsPrevious:
                    // Shows an empty name when RequiredNode returns null.
                    status = "<color=#ff9999>Requires " + (ClassDatabase.RequiredNode(c, b, n)?.name ?? "") + "</color>"; break;
                case ClassDatabase.RankBlock.NoPoints: status = ""; break;
                // Any other block value reads CAN ADD on an interactive tree and is blank
                // otherwise.
                default: status = interactive ? "<color=#ffb21e>▲ CAN ADD</color>" : ""; break;
            }
            // hovering (or padding onto) a multi-rank node swaps the status line for the
            // values at the rank the hover would produce - spending, refunding, or this
            // preview's rank. Singles never need it: NodeText already shows their effect
            if (n.maxRank > 1 && ((r.Contains(Event.current.mousePosition) && !_padMode) || IsFocused(r)))
            {
                string v = NodeValues(n, now);
                if (v != "") status = "<color=#d9d9d9>" + v + "</color>";
            }
            Label(new Rect(r.x + PadIn, r.yMax - PadIn - LineH(_smallLine), innerW, LineH(_smallLine) + 2f),
                  (n.capstone ? "CAPSTONE  " : "T" + n.tier + "  ") + status, _smallLine);
        }

        // ------------------------------------------------------------ shared UI pieces --

        private static Texture2D Tex(Color c)
        {
            // A 1x1 texture stretched as a flat colour. HideAndDontSave keeps it out of the
            // hierarchy and from unused-asset unloading, so it lasts until destroyed in
            // EnsureStyles.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply();
            return t;
        }

        private void EnsureStyles()
        {
            // Skips the rebuild while styles exist, the panel texture is present, the font
            // multiplier is within 0.01 of the one built, and the style version is unchanged.
            if (_stylesReady && _texPanel != null && Mathf.Abs(_builtFontMul - _fontMul) < 0.01f && _builtStyle == VanillaStyle.Version) return;
            if (_builtStyle != VanillaStyle.Version) // theme flipped at runtime: rebuild everything
            {
                _builtStyle = VanillaStyle.Version;
                // Destroys the old textures before they are recreated below, so they do not pile
                // up.
                foreach (var t in new[] { _texPanel, _texWhite, _texAccent, _texDim, _texNode, _texNodeOn,
                                          _texNodeLocked, _texBar, _texBarBg }) if (t != null) UnityEngine.Object.Destroy(t);
                _texPanel = null;
                // The font is reset only when VanillaStyle names one, so it is loaded again.
                if (VanillaStyle.FontName != "") _font = null;
                _sizeTagCache.Clear();
            }
            // A null panel texture, after the first run or the teardown above, recreates the whole
            // texture set.
            if (_texPanel == null)
            {
                _texWhite = Tex(Color.white);
                _texAccent = Tex(Accent);
                _texPanel = Tex(VanillaStyle.Panel);
                _texDim = Tex(new Color(0, 0, 0, 0.55f));
                _texNode = Tex(new Color(0.06f, 0.06f, 0.07f, 0.82f));
                _texNodeOn = Tex(new Color(0.20f, 0.14f, 0.03f, 0.85f));
                _texNodeLocked = Tex(new Color(0, 0, 0, 0.45f));
                _texBar = Tex(Accent);
                _texBarBg = Tex(new Color(0, 0, 0, 0.6f));
            }
            // The font loads once and is kept across rebuilds unless reset above.
            if (_font is null) _font = LoadFont();
            _builtFontMul = _fontMul;
            // Sized variants and cached fits depend on the old styles and multiplier, so both are
            // dropped.
            _sizedStyles.Clear();
            ClearFitCache();

            _title = qr(34, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _h2 = qr(21, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _body = qr(17, FontStyle.Normal, TextAnchor.UpperLeft, true);
            _small = qr(15, FontStyle.Normal, TextAnchor.UpperLeft, true);
            // The small text styles take the secondary text colour; the rest keep their default
            // until the palette pass below.
            _small.normal.textColor = TextSecondary;
            _btn = qr(18, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _tabStyle = qr(15, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _smallRight = qr(15, FontStyle.Bold, TextAnchor.UpperRight, false);
            _hud = qr(19, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _toast = qr(26, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _promptStyle = qr(15, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _smallLine = qr(15, FontStyle.Normal, TextAnchor.UpperLeft, false);
            _smallCenter = qr(15, FontStyle.Normal, TextAnchor.UpperCenter, false);
            _bodyB = qr(17, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _metaB = qr(15, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _bodyCenterB = qr(17, FontStyle.Bold, TextAnchor.UpperCenter, false);
            _h2Center = qr(21, FontStyle.Bold, TextAnchor.UpperCenter, false);
            _smallLine.normal.textColor = _smallCenter.normal.textColor = TextSecondary;
            _stylesReady = true;
            ApplyPaletteToStyles(); // retint any routed palette over the rebuilt styles
        }

        // After an EnsureStyles rebuild, carry the active palette onto every text style,
        // the sized variants included.
        private void ApplyPaletteToStyles()
        {
            // Before the first EnsureStyles the style fields are unset, so nothing is tinted.
            if (!_stylesReady) return;
            var p = ClassTheme.Cur;
            foreach (var s in new[] { _title, _h2, _body, _btn, _tabStyle, _smallRight,
                                      _hud, _toast, _promptStyle, _bodyB, _bodyCenterB, _h2Center, _metaB })
                if (s != null) s.normal.textColor = p.Text;
            _small.normal.textColor = _smallLine.normal.textColor = _smallCenter.normal.textColor = p.TextSec;
            // Each sized variant takes the colour of its base style: secondary for the three small
            // styles, main text for the rest.
            foreach (var kv in _sizedStyles)
                kv.Value.normal.textColor = kv.Key.Item1 == _small || kv.Key.Item1 == _smallLine
                    || kv.Key.Item1 == _smallCenter ? p.TextSec : p.Text;
            // Cached fits depend on the styles just restyled, so they are dropped.
            _fitCache.Clear();
        }

        // the class page: left column (or stacked header and ability chips) beside the talent area
        private void DrawClassPage(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shownProg, bool isCurrent, Rect win)
        {
            // another class drops the tip kept for the previous one
            if (_stripFor != vc.id) { _stripFor = vc.id; _stripTip = default(ClassTip); }
            // LayoutLeft decides between a left column beside the trees and a stacked header above
            // them.
            var layout = LayoutLeft(vc, vp, isCurrent, area);
            // _tip is cleared before drawing, so only a tip set during this pass counts. It is
            // copied to _stripTip and then cleared again, so the kept tip lasts until another tip
            // appears or the class changes.
            _tip = default(ClassTip);
            Rect trees;
            if (layout.Wide)
            {
                var left = new Rect(area.x, area.y, layout.W, area.height);
                trees = new Rect(left.xMax + 16f, area.y, area.xMax - left.xMax - 16f, area.height);
                DrawLeftColumn(left, layout, vc, vp, shownProg, isCurrent, trees.width);
            }
            else
            {
                // In the stacked layout the header comes first, then one row of ability chips, and
                // the trees take the remaining height.
                float y = DrawClassHeader(vc, vp, shownProg, isCurrent, area.x, area.y, area.width);
                y = DrawAbilityChips(new Rect(area.x, y, area.width, BtnH), vc, vp, isCurrent) + 8f;
                trees = new Rect(area.x, y, area.width, area.yMax - y);
            }
            // _showEffects swaps the trees for the talent effects view in the same area.
            if (_showEffects) DrawTalentEffects(trees, vc, vp, shownProg, isCurrent);
            else DrawTalentTrees(trees, vc, vp, shownProg, isCurrent);
            if (_tip.On) _stripTip = _tip;
            _tip = default(ClassTip);
            ShowDetail(ClassDetail(vc));
        }

        // detail panel: the kept tip in full, else the class itself; rebuilt only when either changes
        private DetailInfo ClassDetail(ClassDef vc)
        {
            var tip = _stripTip;
            var d = _classDetail;
            string title = tip.On ? tip.Title : "";
            // The built panel is reused while the title, body and foot (when a tip is shown) and
            // the class all match, and a name has been set.
            if (title == _cdTitle && (!tip.On || (tip.Body == _cdBody && tip.Foot == _cdFoot))
                && _cdClass == vc.id && d.Name != "")
                return d;
            _cdTitle = title;
            _cdBody = tip.On ? tip.Body : "";
            _cdFoot = tip.On ? tip.Foot : "";
            _cdClass = vc.id;
            // The Begin key joins the class, the title, and the lengths of the body and foot.
            d.Begin(vc.id + "|" + title + "|" + _cdBody.Length + "|" + _cdFoot.Length);
            if (!tip.On)
            {
                // With no tip, the panel shows the class itself: its complexity, name, colour,
                // description and tree themes.
                d.Type = "Class · " + Complexity.Name(vc);
                d.Name = vc.name;
                d.NameColor = ParseColor(vc.color);
                string themes = TreeThemes(vc);
                d.Now = vc.desc + (themes != "" ? "\n\n" + themes : "");
                d.NextNote = (_padMode ? "Move onto" : "Point at") + " a talent, an ability or a synergy to see it in full here.";
                return d;
            }
            // "NAME   TYPE": three spaces split the title
            string plain = StripRich(tip.Title);
            // The title is split at its first three spaces: "FIREBALL   ABILITY" gives the name
            // "FIREBALL" and the type "ABILITY". A cut at index 0 is ignored, so the whole title
            // becomes the name.
            int cut = plain.IndexOf("   ", StringComparison.Ordinal);
            if (cut > 0) { d.Name = plain.Substring(0, cut).Trim(); d.Type = plain.Substring(cut).Trim(); }
            else d.Name = plain.Trim();
            // A title with no type part falls back to the class name.
            if (d.Type == "") d.Type = vc.name;
            d.Now = tip.Body;
            d.Needs = tip.Foot;
            return d;
        }

        private void DrawClassTipIfAny(Rect win)
        {
            // The tip is drawn only when one was set during this pass.
            if (_tip.On) DrawClassTip(win);
        }

        // wide page: a left column of fixed parts and ability cards, the rest for the trees.
        // Cards shrink their description lines until everything fits; else the page stacks.
        private LeftLayout LayoutLeft(ClassDef vc, ClassProgress vp, bool isCurrent, Rect area)
        {
            // The alternate passive is counted only when the class is mastered, has an alternate
            // and the config option is on. It adds a button and a description to measure.
            bool alt = Account.Mastered(vc.id) && Account.AltDef(vc.id) != null && Plugin.Cfg.AlternatePassives.Value;
            int synergies = Synergies.For(vc.id).Count;
            // The key joins every input that changes the layout; a matching key returns the cached
            // layout unchanged.
            string key = string.Format("{0}|{1:0}|{2:0}|{3:0.00}|{4}|{5}|{6}|{7}|{8}|{9}",
                vc.id, area.width, area.height, _fontMul, _builtStyle, alt, isCurrent,
                Game.ClassPickOpen(), synergies, Account.PrestigeUsable(vc.id));
            if (_leftLayout.Key == key) return _leftLayout;
            var ll = new LeftLayout { Key = key };
            // The column takes 28% of the width, clamped to 260–400, but at least 250 times the
            // font multiplier (capped at 1.4). Example: width 1200 gives 336; at multiplier 1.6
            // the floor is 350, so the column is 350.
            float colW = Mathf.Clamp(area.width * 0.28f, 260f, 400f);
            colW = Mathf.Max(colW, 250f * Mathf.Min(_fontMul, 1.4f));
            float treesW = area.width - colW - 16f;
            // The page is wide only if the trees keep 540 × multiplier + 32. Example: width 1000
            // at multiplier 1 gives a 280 column, trees of 704 against 572, so it is wide.
            ll.Wide = treesW >= 540f * _fontMul + 32f;
            ll.W = colW;
            if (!ll.Wide) { _leftLayout = ll; return ll; }
            float textW = colW - S4;
            ll.TopH = LineH(_h2) + 4f + LineH(_smallLine) + 8f + 3f * (LineH(_smallLine) + 4f) + 4f + 8f;
            // Two buttons always, one more for the alternate passive, and one more when
            // PrestigeTight holds.
            int buttons = 2 + (alt ? 1 : 0) + (PrestigeTight(vc, treesW) ? 1 : 0);
            ll.BottomH = buttons * (BtnH + 4f) + 8f;
            float chipH = LineH(_smallLine) + 10f;
            float room = area.height - ll.TopH - ll.BottomH;
            // Full chips take a title line plus every wrapped row; compact chips take a single
            // row.
            float chipsFull = synergies == 0 ? 0f : LineH(_smallLine) + 4f + ChipRows(vc, colW) * (chipH + 4f);
            float chipsCompact = synergies == 0 ? 0f : chipH + 4f;
            // The longest description among the active, the passives and the alternate limits how
            // tall a card ever needs to be.
            float longest = TextH(vc.active.desc, _small, textW);
            foreach (var p in vc.passives) longest = Mathf.Max(longest, TextH(p.desc, _small, textW));
            var altDef = Account.AltDef(vc.id);
            if (altDef != null)
                longest = Mathf.Max(longest, TextH("Replaces " + altDef.replaces + ": " + altDef.desc, _small, textW));
            // Tries 6 description lines down to 1. The probe height is capped at the longest text
            // plus 1, so short texts reserve no spare lines. Three cards, their gaps and full
            // chips must fit in the room between the top and bottom parts.
            for (int lines = 6; lines >= 1; lines--)
            {
                float descH = Mathf.Min(TextH(LinesProbe(lines), _small, textW), longest + 1f);
                float cardH = S4 + LineH(_bodyB) + 4f + descH;
                float cards = 3f * cardH + 16f + 8f;
                if (cards + chipsFull <= room)
                {
                    ll.DescLines = lines; ll.CardH = cardH; ll.ChipsH = chipsFull;
                    _leftLayout = ll; return ll;
                }
                // At one line, compact chips are tried as the last option.
                if (lines == 1 && cards + chipsCompact <= room)
                {
                    ll.DescLines = 1; ll.CardH = cardH; ll.ChipsH = chipsCompact; ll.ChipsCompact = true;
                    _leftLayout = ll; return ll;
                }
            }
            // When nothing fits, the page falls back to the stacked layout.
            ll.Wide = false;
            _leftLayout = ll;
            return ll;
        }

        private static string LinesProbe(int k)
        {
            // Clamps k to 1–6 before indexing Probes.
            return Probes[Mathf.Clamp(k, 1, 6) - 1];
        }

        // rows the synergy chips wrap into at width w
        private int ChipRows(ClassDef vc, float w)
        {
            int rows = 0;
            // Starting past w makes the first chip open row 1.
            float x = w + 1f; // the first chip opens a row
            foreach (var s in Synergies.For(vc.id))
            {
                // A chip is never wider than the column. Example: w 300 and three 120-wide chips:
                // the first opens row 1, the second ends at 244, and the third would reach 368, so
                // it opens row 2.
                float cw = Mathf.Min(w, TextW(ChipText(vc, s), _smallLine) + 16f);
                if (x + cw > w) { rows++; x = 0f; }
                x += cw + 4f;
            }
            return rows;
        }

        private static string ChipText(ClassDef vc, SynergyDef s)
        {
            // The partner's name is appended only when the database finds the partner class.
            var partner = Plugin.Db.Get(s.PartnerOf(vc.id));
            return s.name + (partner != null ? " · " + partner.name : "");
        }
    }
}
