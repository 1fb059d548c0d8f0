/*
 * Draws the class screen of the menu and builds the text styles and textures it uses.
 * DrawMenuContent runs on every GUI event: it draws the filter, sort and search buttons and the
 * grouped class list, then hands the selected class to DrawClassPage. DrawClassPage sizes its left
 * column with LayoutLeft, draws the talent trees through DrawNode and DrawNodeContent, and feeds
 * any hovered tip into ClassDetail for the detail pane. Many results are cached in fields (groups,
 * node text, layout, detail), each keyed on the inputs that can change it. EnsureStyles must run
 * before drawing, and it ends by calling ApplyPaletteToStyles so colours follow the current theme.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Runs once per IMGUI event, so layout and hit-testing go through the same code as
        /// painting. Tab 0 is the class screen, and every other tab is handed to DrawRpgTab.
        /// </summary>
        private void DrawMenuContent(Rect win, float w, float h)
        {
            // Clamps a stale tab index, for example one kept after the tab list got shorter, so
            // TabNames[_tab] below stays in range.
            if (_tab >= TabNames.Length)
            {
                _tab = 0;
            }
            // Before a run is ready, only Settings and Guide can be used; every other tab shows a
            // wait message instead.
            if (!RunReady && TabNames[_tab] != "Settings" && TabNames[_tab] != "Guide")
            {
                ShadowLabel(new Rect(win.x + 20f, win.y + h / 2f - 30f, w - 40f, 40f),
                    Game.LocalPlayer() == null ? "LOAD A SAVE OR JOIN A GAME TO SEE YOUR RUN" : "LOADING YOUR PROGRESS...",
                    _h2, Accent, 2f);
                return;
            }
            if (_tab != 0)
            {
                DrawRpgTab(win);
                return;
            }

            float top = _rMain.y + 4f;
            Rect roleRect = new Rect(_rContent.x, top, 124f, BtnH);
            Rect searchRect = new Rect(roleRect.xMax + 4f, top, 122f, BtnH);
            // Each step lambda also resets the list scroll, because the filtered list changes
            // length and the old offset may point past its end.
            Action roleNext = () =>
            {
                _roleFilter = (_roleFilter + 1) % RoleFilters.Length;
                _classScroll = Vector2.zero;
            };
            Action rolePrev = () =>
            {
                // Adding Length before the modulo keeps the index non-negative: with 4 filters,
                // going back from 0 gives (0+4-1)%4 = 3.
                _roleFilter = (_roleFilter + RoleFilters.Length - 1) % RoleFilters.Length;
                _classScroll = Vector2.zero;
            };
            if (Btn(roleRect, RoleFilters[_roleFilter] == "All" ? "Role: all" : RoleFilters[_roleFilter], true))
            {
                roleNext();
            }
            // Passes the same step lambdas to AdjustHandlers, so the click and AdjustHandlers
            // reuse one piece of code for each direction.
            AdjustHandlers(roleRect, rolePrev, roleNext, null);

            Rect skillRect = new Rect(roleRect.x, top + BtnH + 4f, roleRect.width, BtnH);
            Rect sortRect = new Rect(searchRect.x, skillRect.y, searchRect.width, BtnH);
            Action skillNext = () =>
            {
                _cxFilter = (_cxFilter + 1) % Complexity.Filters.Length;
                _classScroll = Vector2.zero;
            };
            Action skillPrev = () =>
            {
                _cxFilter = (_cxFilter + Complexity.Filters.Length - 1) % Complexity.Filters.Length;
                _classScroll = Vector2.zero;
            };
            if (Btn(skillRect, _cxFilter == 0 ? "Skill: all" : "Skill: " + Complexity.Filters[_cxFilter], true))
            {
                skillNext();
            }
            AdjustHandlers(skillRect, skillPrev, skillNext, null);

            Action toggleSort = () =>
            {
                _cxSort = !_cxSort;
                _classScroll = Vector2.zero;
            };
            if (Btn(sortRect, _cxSort ? "Sort: skill" : "Sort: role", true))
            {
                toggleSort();
            }
            // The sort has only two states, so the back and forward actions are the same toggle.
            AdjustHandlers(sortRect, toggleSort, toggleSort, null);

            top += BtnH + 4f;
            // While typing, an underscore stands in as a caret, and a placeholder shows when the
            // query is empty. When not typing, the query itself or "Search" is shown.
            string searchText = _searching
                ? (_classQuery == "" ? "Type..." : _classQuery + "_")
                : (_classQuery != "" ? _classQuery : "Search");
            if (Btn(searchRect, searchText, true))
            {
                // A click on a search that is idle and holds a query clears it. Any other click
                // turns typing mode on or off.
                if (_classQuery != "" && !_searching)
                {
                    _classQuery = "";
                }
                else
                {
                    _searching = !_searching;
                }
            }

            // The list starts one button row below the second filter row and fills the rest of the
            // content height.
            Rect listRect = new Rect(_rContent.x, top + BtnH + 4f, 250f, _rContent.yMax - (top + BtnH + 4f));
            List<(string, List<ClassDef>)> groups = VisibleGroups();
            // Rows are at least 56 units tall, and taller when the name line plus the summary line
            // need more room at a larger font.
            float rowH = Mathf.Max(56f, LineH(_h2) + LineH(_smallLine) + PadIn);
            float headH = LineH(_tabStyle) + PadIn;
            // The scroll content height must match the drawing loop below exactly: a header for
            // each named group, plus one row and a 6-unit gap for each class. An empty list
            // reserves two body lines for the hint instead.
            float contentH = 8f;
            foreach ((string, List<ClassDef>) group in groups)
            {
                contentH += (group.Item1 != "" ? headH : 0f) + group.Item2.Count * (rowH + 6f);
            }
            if (groups.Count == 0)
            {
                contentH += LineH(_body) * 2f;
            }

            _classScroll = BeginScroll(ScrollClasses, listRect, _classScroll, new Rect(0f, 0f, 230f, contentH));
            float y = 6f;
            if (groups.Count == 0)
            {
                Label(new Rect(4f, y, 220f, LineH(_body) * 2f), "No class matches.\nChange the role or search.", _small);
            }
            foreach ((string, List<ClassDef>) group in groups)
            {
                foreach (ClassDef c in group.Item2)
                {
                    // The group header is drawn just before the group's first class. A group named
                    // "" (the only group, with no named ones) gets no header.
                    if (ReferenceEquals(c, group.Item2[0]) && group.Item1 != "")
                    {
                        ShadowLabel(new Rect(4f, y + 2f, 220f, LineH(_tabStyle) + 2f), group.Item1.ToUpperInvariant(), _tabStyle, Accent, 2f);
                        Fill(new Rect(4f, y + LineH(_tabStyle) + 4f, 220f, 1f), ClassTheme.Cur.Line);
                        y += headH;
                    }
                    Rect row = new Rect(0f, y, 228f, rowH);
                    bool selected = ReferenceEquals(c, _viewClass);
                    bool hover = Hover(row);
                    // Selected rows are not shown as hovered, except in pad mode, where hover
                    // marks the focus.
                    Box(row, selected, hover && (!selected || _padMode), false);
                    ClassProgress progress = _store.Data.classes.Find(x => x.classId == c.id);
                    string takenBy;
                    bool taken = ClassClaims.TakenByOther(c.id, out takenBy);
                    // The name gets a star when the class is mastered and a trailing dot when it
                    // is the current class. It is greyed out when another player has claimed the
                    // class.
                    ShadowLabel(new Rect(row.x + PadIn, row.y + 4f, row.width - S4, LineH(_h2) + 2f),
                        (Account.Mastered(c.id) ? "★ " : "") + c.name.ToUpperInvariant() + (ReferenceEquals(c, Current) ? "  •" : ""),
                        _h2, taken ? new Color(0.45f, 0.45f, 0.48f) : ParseColor(c.color), 2f);
                    Rect line = new Rect(row.x + PadIn, row.y + 4f + LineH(_h2), row.width - S4, LineH(_smallLine) + 2f);
                    // The badge is drawn only on Repaint and gives back its width. Other events
                    // use a measured width, so the label beside it sits at the same x on every
                    // event.
                    float badgeW = Event.current.type == EventType.Repaint
                        ? DrawComplexityBadge(line, c, _smallLine, false) + 6f
                        : ComplexityPipsW(_smallLine) + 6f;
                    Label(new Rect(line.x + badgeW, line.y, line.width - badgeW, line.height),
                        taken
                            ? "<color=#ff6152>" + (string.IsNullOrWhiteSpace(takenBy) ? "TAKEN" : "TAKEN BY " + takenBy.ToUpperInvariant()) + "</color>"
                            : Complexity.Name(c).ToUpperInvariant() + "  ·  " + (progress != null && progress.level > 1 ? string.Format("LV {0}  -  ", progress.level) : "") + ClassSummary(c),
                        _smallLine);
                    if (Clicked(row))
                    {
                        _viewClass = c;
                        // Selecting a row only sets the viewed class; it does not switch the class
                        // being played.
                        CheckCompare(c);
                    }
                    y += rowH + 6f;
                }
            }
            EndScroll();

            if (_viewClass == null)
            {
                return;
            }
            ClassDef viewed = _viewClass;
            bool isCurrent = ReferenceEquals(viewed, Current);
            ClassProgress viewedProgress;
            if (!isCurrent)
            {
                // A class with no saved progress gets a blank ClassProgress just for display. It
                // is not added to the saved list.
                viewedProgress = _store.Data.classes.Find(x => x.classId == viewed.id);
                if (viewedProgress == null)
                {
                    viewedProgress = new ClassProgress { classId = viewed.id };
                }
            }
            else
            {
                viewedProgress = CurrentProgress;
            }
            float pageX = listRect.xMax + 16f;
            float pageW = _rContent.xMax - pageX;
            float pageY = _rMain.y;
            // This runs on every frame with the viewed progress and whether it is the current
            // class.
            ApplyClassStartView(viewedProgress, isCurrent);
            ClassProgress shown;
            if (!isCurrent)
            {
                shown = viewedProgress;
            }
            else
            {
                Dictionary<string, int> pending;
                // For the current class, the page shows the talent preview with pending points
                // applied. It falls back to the committed progress when there is no preview.
                shown = TalentPreview(out pending) ?? viewedProgress;
            }
            DrawClassPage(new Rect(pageX, pageY, pageW, Mathf.Max(40f, _rContent.yMax - pageY)), viewed, viewedProgress, shown, isCurrent, win);
            if (isCurrent)
            {
                // Only the current class gets live confirm and reset controls. The other branch
                // passes false for pending and busy, with only an explanation text.
                PendingActs(TalentSummary(TalentsBusy), TalentsHavePending, TalentsBusy, ConfirmTalents, ResetTalents);
                return;
            }
            PendingActs("Previewing " + viewed.name + ": play as it to spend its talent points.", false, false, ConfirmTalents, ResetTalents);
        }

        /// <summary>
        /// Builds the rich-text heading for a passive once and caches it for each PassiveDef, so
        /// the upper-case conversion and string joins don't run on every frame.
        /// </summary>
        private string PassiveHead(PassiveDef p)
        {
            string head;
            if (!_passiveHead.TryGetValue(p, out head))
            {
                _passiveHead[p] = head = "<color=#9a9ca0>PASSIVE</color>  <b>" + p.name.ToUpperInvariant() + "</b>";
            }
            return head;
        }

        /// <summary>
        /// Groups classes in the order of GroupOrder, matching group names without regard to case.
        /// Classes outside GroupOrder, including those with no group, go into a final "Other"
        /// group, or into an unnamed group if no named group exists. The cache is rebuilt only when
        /// the class count changes.
        /// </summary>
        private List<(string, List<ClassDef>)> ClassGroups()
        {
            List<ClassDef> classes = Plugin.Db.Classes;
            // A change that keeps the number of classes the same, such as a class moving to
            // another group, does not rebuild the cache.
            if (_classGroups != null && _classGroupsCount == classes.Count)
            {
                return _classGroups;
            }
            List<(string, List<ClassDef>)> groups = new List<(string, List<ClassDef>)>();
            foreach (string groupName in GroupOrder)
            {
                List<ClassDef> members = classes.FindAll(c => string.Equals(c.group, groupName, StringComparison.OrdinalIgnoreCase));
                if (members.Count > 0)
                {
                    groups.Add((groupName, members));
                }
            }
            List<ClassDef> rest = classes.FindAll(c =>
                Array.FindIndex(GroupOrder, g => string.Equals(g, c.group, StringComparison.OrdinalIgnoreCase)) < 0);
            if (rest.Count > 0)
            {
                groups.Add((groups.Count > 0 ? "Other" : "", rest));
            }
            _classGroups = groups;
            _classGroupsCount = classes.Count;
            return groups;
        }

        /// <summary>
        /// Gives a node's one-line description and caches it for each NodeDef. A written
        /// description is used with its "CAPSTONE: " prefix removed; otherwise the text is built
        /// from the node's stat effects.
        /// </summary>
        private string NodeText(NodeDef n)
        {
            string cached;
            if (_nodeText.TryGetValue(n, out cached))
            {
                return cached;
            }
            string text;
            if (!string.IsNullOrEmpty(n.desc))
            {
                text = n.desc.Replace("CAPSTONE: ", "");
            }
            else
            {
                List<string> parts = new List<string>();
                foreach (EffectDef effect in n.effects)
                {
                    // Effects with a negative StatIndex have no stat to describe and are left out.
                    // A node with none of these yields an empty text.
                    if (effect.StatIndex >= 0)
                    {
                        parts.Add(StatInfo.Describe((Stat)effect.StatIndex, effect.value));
                    }
                }
                text = string.Join(", ", parts);
            }
            // Multi-rank nodes add " (per rank)", so listed values read as the amount gained for
            // each rank.
            if (n.maxRank > 1)
            {
                text += " (per rank)";
            }
            _nodeText[n] = text;
            return text;
        }

        /// <summary>
        /// Draws one talent node and handles its input. Here p is the committed progress and shown
        /// is the preview, so now - rank is the count of points added but not yet confirmed.
        /// Example: rank 1, now 3 gives pending 2, which can be removed with a right-click.
        /// </summary>
        private void DrawNode(Rect r, ClassDef c, BranchDef b, NodeDef n, ClassProgress p, ClassProgress shown, bool interactive)
        {
            int rank = p.RankOf(n.id);
            int now = shown.RankOf(n.id);
            // Pending points count only on the interactive page; a previewed class never shows any
            // as pending.
            int pending = interactive ? Mathf.Max(0, now - rank) : 0;
            ClassDatabase.RankBlock block = ClassDatabase.RankUpBlock(c, b, n, shown);
            // A node is drawn as locked only when it has no shown rank and is blocked by level or
            // by a required node. A node that is maxed or out of points is not dimmed.
            bool locked = now == 0 && (block == ClassDatabase.RankBlock.LevelTooLow || block == ClassDatabase.RankBlock.NeedsPrevious);
            bool busy = TalentsBusy;
            // Adding and removing are both blocked while talents are busy, so the preview cannot
            // change mid-operation.
            bool canAdd = interactive && !busy && block == ClassDatabase.RankBlock.None;
            bool canRemove = interactive && !busy && pending > 0;
            bool hover = Hover(r);
            Box(r, now > 0, hover && (canAdd || canRemove || _padMode), locked);
            if (pending > 0)
            {
                // A thick accent border marks pending points; a faint thin border marks a node
                // that can take a point now.
                Border(r, Accent, 3f);
            }
            else if (canAdd)
            {
                Border(r, new Color(Accent.r, Accent.g, Accent.b, 0.55f), 1.5f);
            }
            if (canRemove)
            {
                SecondaryAction(r, "Remove point", () => TalentRemove(n));
            }
            // The tint is put back in the finally block, so an exception inside the content
            // drawing cannot leave later GUI dimmed.
            Color saved = GUI.color;
            if (locked)
            {
                GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * 0.82f);
            }
            try
            {
                if (_treeLayoutActive)
                {
                    DrawCompactNode(r, c, b, n, interactive, rank, now, block);
                }
                else
                {
                    DrawNodeContent(r, c, b, n, interactive, rank, now, block);
                }
            }
            finally
            {
                GUI.color = saved;
            }
            if (_treeLayoutActive && hover && Event.current.type == EventType.Repaint)
            {
                // The compact layout has no room for status text, so it shows details in a tooltip
                // while hovered, drawn on Repaint only.
                TipForNode(r, c, b, n, interactive, rank, now, block);
            }
            // Input is ignored for pages that only preview, and while a dialog is open over the
            // menu.
            if (!interactive || _dialogOpen)
            {
                return;
            }
            Event ev = Event.current;
            // A right-click removes one pending point, or plays an error sound. The event is used
            // up either way, so no other control handles the same click.
            if (ev.type == EventType.MouseDown && ev.button == 1 && r.Contains(ev.mousePosition))
            {
                if (canRemove)
                {
                    TalentRemove(n);
                    MenuSound(UiSound.Tick);
                }
                else
                {
                    MenuSound(UiSound.Error);
                }
                ev.Use();
                return;
            }
            if (Clicked(r))
            {
                if (canAdd)
                {
                    TalentAdd(b, n);
                    return;
                }
                // A left-click on a node that cannot take a point plays the error sound, so the
                // click is not silently ignored.
                MenuSound(UiSound.Error);
            }
        }

        /// <summary>
        /// Draws the full-size node card: rank pips in the top-right, the title, the description,
        /// and a status line at the bottom.
        /// </summary>
        private void DrawNodeContent(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now, ClassDatabase.RankBlock block)
        {
            for (int pip = 0; pip < n.maxRank; pip++)
            {
                // Pips are laid out from the right edge in 14-unit steps. With maxRank 3, pips 0,
                // 1 and 2 sit 42, 28 and 14 units left of the anchor, so the last pip is always in
                // the same place.
                Rect pipRect = new Rect(r.xMax - PadIn + 4f - (n.maxRank - pip) * 14, r.y + PadIn + (LineH(_body) - 10f) / 2f, 10f, 10f);
                // Committed ranks are solid, pending ranks up to now are faint with an outline,
                // and the rest are dim white.
                if (pip < rank)
                {
                    Fill(pipRect, Accent);
                }
                else if (pip < now)
                {
                    Fill(pipRect, new Color(Accent.r, Accent.g, Accent.b, 0.35f));
                    Border(pipRect, Accent, 1.5f);
                }
                else
                {
                    Fill(pipRect, new Color(1f, 1f, 1f, 0.15f));
                }
            }
            string title = (n.capstone ? "<color=#ffb21e>★</color> " : "") + "<b>" + n.name.ToUpperInvariant() + "</b>";
            float textW = r.width - S4;
            // The title width leaves out the pip strip (14 units for each pip plus 4), so long
            // names don't run under the pips.
            Label(new Rect(r.x + PadIn, r.y + PadIn, textW - n.maxRank * 14 - 4f, LineH(_body) + 2f), title, _body);
            string desc = NodeText(n);
            float descY = r.y + PadIn + LineH(_body) + 4f;
            // The description fills the space between the title and the status line at the bottom.
            Label(new Rect(r.x + PadIn, descY, textW, r.yMax - PadIn - LineH(_smallLine) - 4f - descY), desc, _small);

            string status;
            // Pending points take priority over the block reason, so a node just maxed by the
            // preview still reads as pending.
            if (now > rank && interactive)
            {
                status = string.Format("<color=#ffb21e>RANK {0} → {1}</color>  <color=#9a9ca0>(pending)</color>", rank, now);
            }
            else
            {
                switch (block)
                {
                    case ClassDatabase.RankBlock.Maxed:
                        status = "<color=#99ff99>MAXED</color>";
                        break;
                    case ClassDatabase.RankBlock.LevelTooLow:
                        status = string.Format("<color=#ff9999>Unlocks at level {0}</color>", ClassDatabase.UnlockLevel(n));
                        break;
                    case ClassDatabase.RankBlock.NeedsPrevious:
                        // The null-conditional means a missing required node gives "Requires "
                        // with no name instead of an exception.
                        status = "<color=#ff9999>Requires " + ClassDatabase.RequiredNode(c, b, n)?.name + "</color>";
                        break;
                    case ClassDatabase.RankBlock.NoPoints:
                        status = "";
                        break;
                    default:
                        status = interactive ? "<color=#ffb21e>▲ CAN ADD</color>" : "";
                        break;
                }
            }
            if (n.maxRank > 1)
            {
                // For multi-rank nodes, pointing at the card with the mouse (not in pad mode) or
                // having pad focus on it replaces the status with the rank values, if there are
                // any.
                if ((r.Contains(Event.current.mousePosition) && !_padMode) || IsFocused(r))
                {
                    string values = NodeValues(n, now);
                    if (values != "")
                    {
                        status = "<color=#d9d9d9>" + values + "</color>";
                    }
                }
            }
            Label(new Rect(r.x + PadIn, r.yMax - PadIn - LineH(_smallLine), textW, LineH(_smallLine) + 2f),
                (n.capstone ? "CAPSTONE  " : string.Format("T{0}  ", n.tier)) + status, _smallLine);
        }

        /// <summary>
        /// Makes a 1×1 texture of a single colour for style backgrounds and fills. HideAndDontSave
        /// keeps it out of the scene and off scene unloads, so it has to be destroyed explicitly,
        /// as EnsureStyles does.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            Texture2D tex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds styles only when they are missing or stale: when no panel texture exists, when
        /// the font multiplier has moved by 0.01 or more, or when VanillaStyle.Version has changed.
        /// </summary>
        private void EnsureStyles()
        {
            if (_stylesReady && _texPanel != null && Mathf.Abs(_builtFontMul - _fontMul) < 0.01f && _builtStyle == VanillaStyle.Version)
            {
                return;
            }
            // A style version change destroys every cached texture and clears the size-tag cache.
            // It drops the font only when a font name is set, so the next step loads it again.
            if (_builtStyle != VanillaStyle.Version)
            {
                _builtStyle = VanillaStyle.Version;
                foreach (Texture2D tex in new Texture2D[] { _texPanel, _texWhite, _texAccent, _texDim, _texNode, _texNodeOn, _texNodeLocked, _texBar, _texBarBg })
                {
                    if (tex != null)
                    {
                        Destroy(tex);
                    }
                }
                _texPanel = null;
                if (VanillaStyle.FontName != "")
                {
                    _font = null;
                }
                _sizeTagCache.Clear();
            }
            if (_texPanel == null)
            {
                _texWhite = Tex(Color.white);
                _texAccent = Tex(Accent);
                _texPanel = Tex(VanillaStyle.Panel);
                _texDim = Tex(new Color(0f, 0f, 0f, 0.55f));
                _texNode = Tex(new Color(0.06f, 0.06f, 0.07f, 0.82f));
                _texNodeOn = Tex(new Color(0.2f, 0.14f, 0.03f, 0.85f));
                _texNodeLocked = Tex(new Color(0f, 0f, 0f, 0.45f));
                _texBar = Tex(Accent);
                _texBarBg = Tex(new Color(0f, 0f, 0f, 0.6f));
            }
            // The font is loaded only when no reference is held. A multiplier change on its own
            // keeps the font that is already loaded.
            if (ReferenceEquals(_font, null))
            {
                _font = LoadFont();
            }
            _builtFontMul = _fontMul;
            // Sized style copies and fit measurements depend on the old base styles and sizes, so
            // they are cleared before the base styles are made again.
            _sizedStyles.Clear();
            ClearFitCache();
            GUIStyle rp(int size, FontStyle fs, TextAnchor anchor, bool wrap) => MakeStyle(size, fs, anchor, wrap);
            _title = rp(34, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _h2 = rp(21, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _body = rp(17, FontStyle.Normal, TextAnchor.UpperLeft, true);
            _small = rp(15, FontStyle.Normal, TextAnchor.UpperLeft, true);
            _small.normal.textColor = TextSecondary;
            _btn = rp(18, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _tabStyle = rp(15, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _smallRight = rp(15, FontStyle.Bold, TextAnchor.UpperRight, false);
            _hud = rp(19, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _toast = rp(26, FontStyle.Bold, TextAnchor.MiddleCenter, false);
            _promptStyle = rp(15, FontStyle.Bold, TextAnchor.MiddleLeft, false);
            _smallLine = rp(15, FontStyle.Normal, TextAnchor.UpperLeft, false);
            _smallCenter = rp(15, FontStyle.Normal, TextAnchor.UpperCenter, false);
            _bodyB = rp(17, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _metaB = rp(15, FontStyle.Bold, TextAnchor.UpperLeft, false);
            _bodyCenterB = rp(17, FontStyle.Bold, TextAnchor.UpperCenter, false);
            _h2Center = rp(21, FontStyle.Bold, TextAnchor.UpperCenter, false);
            // These colours are set again by ApplyPaletteToStyles at the end, which overrides them
            // with the theme colours.
            _smallLine.normal.textColor = _smallCenter.normal.textColor = TextSecondary;
            _stylesReady = true;
            ApplyPaletteToStyles();
        }

        /// <summary>
        /// Recolours every style from the current ClassTheme palette without rebuilding it. It does
        /// nothing until EnsureStyles has run once.
        /// </summary>
        private void ApplyPaletteToStyles()
        {
            if (!_stylesReady)
            {
                return;
            }
            ClassTheme.Palette palette = ClassTheme.Cur;
            foreach (GUIStyle style in new GUIStyle[] { _title, _h2, _body, _btn, _tabStyle, _smallRight, _hud, _toast, _promptStyle, _bodyB, _bodyCenterB, _h2Center, _metaB })
            {
                if (style != null)
                {
                    style.normal.textColor = palette.Text;
                }
            }
            _small.normal.textColor = _smallLine.normal.textColor = _smallCenter.normal.textColor = palette.TextSec;
            // Sized copies are keyed by (source style, size). Each one takes the secondary colour
            // if its source is one of the small styles, and the main colour otherwise.
            foreach (KeyValuePair<(GUIStyle, int), GUIStyle> entry in _sizedStyles)
            {
                GUIStyle source = entry.Key.Item1;
                entry.Value.normal.textColor = source == _small || source == _smallLine || source == _smallCenter ? palette.TextSec : palette.Text;
            }
            // Cached fit results are cleared after recolouring.
            _fitCache.Clear();
        }

        /// <summary>
        /// Draws a class page: a left column next to the trees when wide, or a stacked header and
        /// ability chips above them when narrow. The chosen tip is kept for the detail pane.
        /// </summary>
        private void DrawClassPage(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shownProg, bool isCurrent, Rect win)
        {
            // Changing to another class drops the kept tip, so a talent from the previous class is
            // not shown in the detail pane.
            if (_stripFor != vc.id)
            {
                _stripFor = vc.id;
                _stripTip = default(ClassTip);
            }
            LeftLayout layout = LayoutLeft(vc, vp, isCurrent, area);
            // _tip is cleared before the trees draw, so only a tip set this frame counts. The last
            // tip seen is kept in _stripTip, so the pane keeps showing it after the pointer
            // leaves.
            _tip = default(ClassTip);
            Rect treeRect;
            if (layout.Wide)
            {
                Rect left = new Rect(area.x, area.y, layout.W, area.height);
                treeRect = new Rect(left.xMax + 16f, area.y, area.xMax - left.xMax - 16f, area.height);
                DrawLeftColumn(left, layout, vc, vp, shownProg, isCurrent, treeRect.width);
            }
            else
            {
                float y = DrawClassHeader(vc, vp, shownProg, isCurrent, area.x, area.y, area.width);
                y = DrawAbilityChips(new Rect(area.x, y, area.width, BtnH), vc, vp, isCurrent) + 8f;
                treeRect = new Rect(area.x, y, area.width, area.yMax - y);
            }
            if (_showEffects)
            {
                DrawTalentEffects(treeRect, vc, vp, shownProg, isCurrent);
            }
            else
            {
                DrawTalentTrees(treeRect, vc, vp, shownProg, isCurrent);
            }
            if (_tip.On)
            {
                _stripTip = _tip;
            }
            _tip = default(ClassTip);
            ShowDetail(ClassDetail(vc));
        }

        /// <summary>
        /// Builds the detail pane's content. With no tip it shows the class description; with a tip
        /// it shows that item. The stored copy is returned unchanged when the title, body, foot and
        /// class all match the last call.
        /// </summary>
        private DetailInfo ClassDetail(ClassDef vc)
        {
            ClassTip tip = _stripTip;
            DetailInfo detail = _classDetail;
            string title = tip.On ? tip.Title : "";
            if (title == _cdTitle && (!tip.On || (tip.Body == _cdBody && tip.Foot == _cdFoot)) && _cdClass == vc.id && detail.Name != "")
            {
                return detail;
            }
            _cdTitle = title;
            _cdBody = tip.On ? tip.Body : "";
            _cdFoot = tip.On ? tip.Foot : "";
            _cdClass = vc.id;
            // The Begin key joins the class id, the title, and the body and foot lengths.
            detail.Begin(vc.id + "|" + title + "|" + _cdBody.Length.ToString() + "|" + _cdFoot.Length.ToString());
            if (!tip.On)
            {
                detail.Type = "Class · " + Complexity.Name(vc);
                detail.Name = vc.name;
                detail.NameColor = ParseColor(vc.color);
                string themes = TreeThemes(vc);
                detail.Now = vc.desc + (themes != "" ? "\n\n" + themes : "");
                detail.NextNote = (_padMode ? "Move onto" : "Point at") + " a talent, an ability or a synergy to see it in full here.";
                return detail;
            }
            string plain = StripRich(tip.Title);
            // A tip title holds a name and a type label separated by three spaces. For example,
            // "Fireball   Active" splits into name "Fireball" and type "Active". With no separator
            // the type falls back to the class name.
            int split = plain.IndexOf("   ", StringComparison.Ordinal);
            if (split > 0)
            {
                detail.Name = plain.Substring(0, split).Trim();
                detail.Type = plain.Substring(split).Trim();
            }
            else
            {
                detail.Name = plain.Trim();
            }
            if (detail.Type == "")
            {
                detail.Type = vc.name;
            }
            detail.Now = tip.Body;
            detail.Needs = tip.Foot;
            return detail;
        }

        private void DrawClassTipIfAny(Rect win)
        {
            if (_tip.On)
            {
                DrawClassTip(win);
            }
        }

        /// <summary>
        /// Decides whether the page can use the wide two-column form and how tall the left column's
        /// cards and chips are. The result is cached under a key of every input that changes the
        /// layout.
        /// </summary>
        private LeftLayout LayoutLeft(ClassDef vc, ClassProgress vp, bool isCurrent, Rect area)
        {
            bool hasAlt = Account.Mastered(vc.id) && Account.AltDef(vc.id) != null && Plugin.Cfg.AlternatePassives.Value;
            int synergyCount = Synergies.For(vc.id).Count;
            string key = string.Format("{0}|{1:0}|{2:0}|{3:0.00}|{4}|{5}|{6}|{7}|{8}|{9}",
                vc.id, area.width, area.height, _fontMul, _builtStyle, hasAlt, isCurrent, Game.ClassPickOpen(), synergyCount, Account.PrestigeUsable(vc.id));
            if (_leftLayout.Key == key)
            {
                return _leftLayout;
            }
            LeftLayout layout = new LeftLayout { Key = key };
            // Worked example: an area 1200 wide gives 336 (inside the 260–400 clamp), and the
            // right side gets 1200 - 336 - 16 = 848. At font multiplier 1 that passes the 540 + 32
            // = 572 test, so the layout is wide.
            float leftW = Mathf.Clamp(area.width * 0.28f, 260f, 400f);
            // Larger fonts widen the column, but the effect stops at a multiplier of 1.4.
            leftW = Mathf.Max(leftW, 250f * Mathf.Min(_fontMul, 1.4f));
            float rightW = area.width - leftW - 16f;
            layout.Wide = rightW >= 540f * _fontMul + 32f;
            layout.W = leftW;
            if (!layout.Wide)
            {
                _leftLayout = layout;
                return layout;
            }
            float textW = leftW - S4;
            // The top block has a name line, a summary line and three info lines, each with its
            // spacing.
            layout.TopH = LineH(_h2) + 4f + LineH(_smallLine) + 8f + 3f * (LineH(_smallLine) + 4f) + 4f + 8f;
            // There are two button rows at the bottom, plus one for alternate passives and one
            // when the prestige controls need a row of their own.
            int buttonRows = 2 + (hasAlt ? 1 : 0) + (PrestigeTight(vc, rightW) ? 1 : 0);
            layout.BottomH = buttonRows * (BtnH + 4f) + 8f;
            float chipH = LineH(_smallLine) + 10f;
            float room = area.height - layout.TopH - layout.BottomH;
            float chipsFull = synergyCount == 0 ? 0f : LineH(_smallLine) + 4f + ChipRows(vc, leftW) * (chipH + 4f);
            float chipsCompact = synergyCount == 0 ? 0f : chipH + 4f;
            // descMax is the tallest card description. Cards are never made taller than it, even
            // when more probe lines are allowed.
            float descMax = TextH(vc.active.desc, _small, textW);
            foreach (PassiveDef passive in vc.passives)
            {
                descMax = Mathf.Max(descMax, TextH(passive.desc, _small, textW));
            }
            AltPassiveDef alt = Account.AltDef(vc.id);
            if (alt != null)
            {
                descMax = Mathf.Max(descMax, TextH("Replaces " + alt.replaces + ": " + alt.desc, _small, textW));
            }
            // Tries description heights from 6 lines down to 1 and takes the first where three
            // cards and the full synergy chips fit. At 1 line it also tries one compact chip row.
            // If nothing fits, it falls back to the narrow layout.
            for (int lines = 6; lines >= 1; lines--)
            {
                float descH = Mathf.Min(TextH(LinesProbe(lines), _small, textW), descMax + 1f);
                float cardH = S4 + LineH(_bodyB) + 4f + descH;
                float cardsH = 3f * cardH + 16f + 8f;
                if (cardsH + chipsFull <= room)
                {
                    layout.DescLines = lines;
                    layout.CardH = cardH;
                    layout.ChipsH = chipsFull;
                    _leftLayout = layout;
                    return layout;
                }
                if (lines == 1 && cardsH + chipsCompact <= room)
                {
                    layout.DescLines = 1;
                    layout.CardH = cardH;
                    layout.ChipsH = chipsCompact;
                    layout.ChipsCompact = true;
                    _leftLayout = layout;
                    return layout;
                }
            }
            layout.Wide = false;
            _leftLayout = layout;
            return layout;
        }

        /// <summary>
        /// Returns the probe text for k lines, with k clamped to 1–6, so a value outside that range
        /// cannot index past Probes.
        /// </summary>
        private static string LinesProbe(int k)
        {
            return Probes[Mathf.Clamp(k, 1, 6) - 1];
        }

        /// <summary>
        /// Counts how many rows of synergy chips fit in width w, with each chip capped at w. x
        /// starts past w so the first chip always opens row 1. Example with w 300 and three
        /// 120-wide chips: x ends at 124, then 248, and the third chip overflows (368), giving 2
        /// rows. No synergies give 0.
        /// </summary>
        private int ChipRows(ClassDef vc, float w)
        {
            int rows = 0;
            float x = w + 1f;
            foreach (SynergyDef synergy in Synergies.For(vc.id))
            {
                float chipW = Mathf.Min(w, TextW(ChipText(vc, synergy), _smallLine) + 16f);
                if (x + chipW > w)
                {
                    rows++;
                    x = 0f;
                }
                x += chipW + 4f;
            }
            return rows;
        }

        /// <summary>
        /// The chip label is the synergy name, followed by the partner class's name when that class
        /// is found.
        /// </summary>
        private static string ChipText(ClassDef vc, SynergyDef d)
        {
            ClassDef partner = Plugin.Db.Get(d.PartnerOf(vc.id));
            return d.name + (partner != null ? " · " + partner.name : "");
        }
    }
}
