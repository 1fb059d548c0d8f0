/*
 * Draws the menu's top chrome, the templated page layout and its detail panel, and runs the layout
 * probe's checks on drawn text and regions. Each frame, LayoutTemplate splits the window into
 * rects and clears the per-frame selection and action-bar state, so ShowDetail has to be called
 * after it and before DrawDetailPanel reads the selection. DrawNavBars finds groups and tabs
 * through GroupOf and SubsOf, and SubsOf refills one shared list on every call. Switching groups
 * goes back to the sub-tab recorded by NoteNavTab in _navLastSub. The context bar rebuilds its
 * strings only when a hash of its inputs changes. The probe checks report through LcIssue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Menu chrome: the two-row nav bars, the context bar, the templated layout with its detail panel, and the layout
    /// probe's text and region checks.
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ==================== layout probe ====================

        /// <summary>Checks one drawn text for size, overflow, clipping by its scroll list and leaving its region.</summary>
        private void ProbeText(Rect r, string text, GUIStyle st)
        {
            // Nothing is counted or checked while the probe is off, for empty text, or for a
            // zero-size rect.
            if (!_probeOn || string.IsNullOrEmpty(text) || r.width <= 0f || r.height <= 0f)
            {
                return;
            }
            // The count goes up before the scroll-visibility test, so texts scrolled out of view
            // are still counted as probed.
            _lcTexts++;
            // Scroll clips and regions are kept in screen coordinates, so the text rect is
            // converted to match; the innermost open scroll list is the last entry.
            Rect screen = ToScreen(r);
            Rect clip = _lcScrolls.Count > 0 ? _lcScrolls[_lcScrolls.Count - 1] : default(Rect);
            // A text lying wholly above or below the visible band of its scroll list gets no
            // further checks; a partly visible text goes on.
            if (_lcScrolls.Count > 0 && (screen.yMax <= clip.y || screen.y >= clip.yMax))
            {
                return;
            }
            // m00 is the GUI matrix's x scale, so font size times scale is the on-screen size,
            // e.g. 14 at scale 0.8 gives 11.2px.
            float scale = GUI.matrix.m00;
            float px = st.fontSize * scale;
            float minPx = MinReadablePx();
            // The 0.75px slack absorbs rounding, so with a 12px minimum only sizes under 11.25px
            // are reported; a style with font size 0 gives px 0 and is skipped.
            if (px > 0f && px < minPx - 0.75f)
            {
                LcIssue("below minimum", string.Format("\"{0}\" is {1:0.#}px, the minimum here is {2:0.#}px", LcShort(text), px, minPx));
            }
            // One shared content object carries the text into CalcHeight and CalcSize.
            _measure.text = text;
            if (st.wordWrap)
            {
                // With wrapping the width is fixed by the box, so only height can overflow, with
                // 3px of tolerance.
                float needH = st.CalcHeight(_measure, r.width);
                if (needH > r.height + 3f)
                {
                    LcIssue("overflow", string.Format("\"{0}\" needs {1:0}px of height, its box has {2:0}", LcShort(text), needH, r.height));
                }
            }
            else
            {
                // Width is checked first with 3px of tolerance and height only when the width
                // fits, with a looser 6px, so at most one overflow is reported here.
                Vector2 size = st.CalcSize(_measure);
                if (size.x > r.width + 3f)
                {
                    LcIssue("overflow", string.Format("\"{0}\" needs {1:0}px of width, its box has {2:0}", LcShort(text), size.x, r.width));
                }
                else if (size.y > r.height + 6f)
                {
                    LcIssue("overflow", string.Format("\"{0}\" needs {1:0}px of height, its box has {2:0}", LcShort(text), size.y, r.height));
                }
            }
            // Horizontal spill past the innermost scroll clip is reported when it is more than 1px
            // on either side.
            if (_lcScrolls.Count > 0 && (screen.x < clip.x - 1f || screen.xMax > clip.xMax + 1f))
            {
                LcIssue("clipped", "\"" + LcShort(text) + "\" runs past the side of its scrolling list");
            }
            // Region containment is checked only while a named region with positive width is set.
            if (_lcRegion != "" && _lcRegionScreen.width > 0f)
            {
                Rect region = _lcRegionScreen;
                // Inside a scroll list only horizontal containment counts, because scrolled
                // content may extend past the region vertically.
                bool inside = screen.x >= region.x - 1f && screen.xMax <= region.xMax + 1f
                    && (_lcScrolls.Count > 0 || (screen.y >= region.y - 1f && screen.yMax <= region.yMax + 1f));
                if (!inside)
                {
                    LcIssue("outside region", "\"" + LcShort(text) + "\" is drawn outside the " + _lcRegion);
                }
            }
        }

        /// <summary>Checks that the menu fits the screen, each region has room and stays in the menu, and no two regions overlap.</summary>
        private void CheckRegions(Rect screenGui)
        {
            // The menu window and the screen are compared in screen coordinates with 1px of slack
            // on each edge.
            Rect screen = ToScreen(screenGui);
            Rect win = ToScreen(_menuWin);
            if (win.x < screen.x - 1f || win.y < screen.y - 1f || win.xMax > screen.xMax + 1f || win.yMax > screen.yMax + 1f)
            {
                LcIssue("regions", "the menu window is bigger than the screen");
            }
            // The prompt strip along the bottom of the window is recomputed on every call and
            // written over any earlier entry, so it always takes part in the overlap checks.
            _lcRegions["Control prompts"] = ToScreen(new Rect(_menuWin.x, _menuWin.yMax - _promptStripH, _menuWin.width, _promptStripH));
            // A copy of the keys gives the pairwise loop indexed access in a fixed order.
            var names = new List<string>(_lcRegions.Keys);
            foreach (string name in names)
            {
                Rect region = _lcRegions[name];
                // A region with no area is reported and then skips the window test; it can never
                // pass the overlap threshold below.
                if (region.width <= 0f || region.height <= 0f)
                {
                    LcIssue("regions", string.Format("the {0} has no room ({1:0}x{2:0})", name, region.width, region.height));
                }
                else if (region.x < win.x - 1f || region.y < win.y - 1f || region.xMax > win.xMax + 1f || region.yMax > win.yMax + 1f)
                {
                    LcIssue("regions", "the " + name + " leaves the menu window");
                }
            }
            // Each unordered pair is tested once because j starts after i, e.g. 4 regions give 6
            // tests.
            for (int i = 0; i < names.Count; i++)
            {
                for (int j = i + 1; j < names.Count; j++)
                {
                    Rect first = _lcRegions[names[i]];
                    Rect second = _lcRegions[names[j]];
                    // For disjoint rects these max/min edges give a negative width or height, so
                    // the test below fails; a 1px shared edge, e.g. x 0–100 against 99–200, is
                    // also not reported.
                    Rect overlap = Rect.MinMaxRect(Mathf.Max(first.x, second.x), Mathf.Max(first.y, second.y),
                        Mathf.Min(first.xMax, second.xMax), Mathf.Min(first.yMax, second.yMax));
                    if (overlap.width > 1f && overlap.height > 1f)
                    {
                        LcIssue("regions", string.Format("the {0} and the {1} overlap ({2:0}x{3:0}px)", names[i], names[j], overlap.width, overlap.height));
                    }
                }
            }
        }

        // ==================== nav bars ====================

        private float NavSubH { get { return Mathf.Max(30f, LineH(_tabStyle) + 16f); } }
        private float NavBarsH { get { return NavMainH + NavSubH; } }

        /// <summary>The nav group holding a tab; a tab in no group falls into the last one.</summary>
        private static int GroupOf(string tab)
        {
            // The first group listing the tab wins if a name appears in more than one.
            for (int g = 0; g < NavGroups.Length; g++)
            {
                if (Array.IndexOf(NavGroups[g].Item2, tab) >= 0)
                {
                    return g;
                }
            }
            // Unknown names, including ones absent from every group, go to the last group.
            return NavGroups.Length - 1;
        }

        private static string TabPath(string tab)
        {
            // An empty tab name gives an empty path, not a group name.
            if (tab == "")
            {
                return "";
            }
            return NavGroups[GroupOf(tab)].Item1 + " › " + tab;
        }

        /// <summary>Tab indices of a group's sub-tabs, in a shared list that the next call refills.</summary>
        private List<int> SubsOf(int g)
        {
            // The same list instance is cleared and returned each time, so a caller holding it
            // sees its contents replaced by the next SubsOf call.
            _navSubs.Clear();
            foreach (string name in NavGroups[g].Item2)
            {
                // Group entries missing from TabNames are dropped, so a group can yield fewer
                // indices than names; order follows the group's listing.
                int index = Array.IndexOf(TabNames, name);
                if (index >= 0)
                {
                    _navSubs.Add(index);
                }
            }
            return _navSubs;
        }

        private void SwitchMainTo(int g)
        {
            // Wraps in both directions: with 4 groups, -1 becomes ((-1 % 4) + 4) % 4 = 3 and 4
            // becomes 0.
            g = (g % NavGroups.Length + NavGroups.Length) % NavGroups.Length;
            List<int> subs = SubsOf(g);
            // A group with no existing tabs is not entered, and the switch does nothing rather
            // than moving on to another group.
            if (subs.Count == 0)
            {
                return;
            }
            // Goes back to the sub-tab last noted for this group if it still belongs to it; a
            // negative entry or a stale one falls back to the group's first tab.
            int target = _navLastSub[g] >= 0 && subs.Contains(_navLastSub[g]) ? _navLastSub[g] : subs[0];
            SwitchTabTo(target);
        }

        private void SwitchMain(int delta)
        {
            // An out-of-range _tab is treated as the Class tab's group; the delta's wrap-around is
            // left to SwitchMainTo.
            SwitchMainTo(GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class") + delta);
        }

        private void SwitchSub(int delta)
        {
            List<int> subs = SubsOf(GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class"));
            // With fewer than two sub-tabs there is nothing to cycle.
            if (subs.Count < 2)
            {
                return;
            }
            // If the current tab is not in the group, cycling starts from index 0. With 3 tabs at
            // index 0 and delta -1, ((-1 % 3) + 3) % 3 = 2 wraps to the last tab.
            int at = Mathf.Max(0, subs.IndexOf(_tab));
            SwitchTabTo(subs[((at + delta) % subs.Count + subs.Count) % subs.Count]);
        }

        private void NoteNavTab(int t)
        {
            // Out-of-range indices are ignored, so _navLastSub only ever holds valid tab indices.
            if (t < 0 || t >= TabNames.Length)
            {
                return;
            }
            // Stored per group and read back by SwitchMainTo.
            _navLastSub[GroupOf(TabNames[t])] = t;
        }

        /// <summary>Important notices for the tab plus the points still to spend on it.</summary>
        private int TabBadge(string tab)
        {
            // Important notices count only when their tab name matches exactly.
            int count = 0;
            foreach (ActionNotice notice in Notices.Active)
            {
                if (notice.Tab == tab && notice.Important)
                {
                    count++;
                }
            }
            // Unspent points are added only while a run is ready, and negative point counts are
            // clamped to 0.
            if (RunReady)
            {
                if (tab == "Class" && CurrentProgress != null)
                {
                    count += Mathf.Max(0, Leveling.AvailablePoints(CurrentProgress));
                }
                else if (tab == "Attributes")
                {
                    count += Mathf.Max(0, Leveling.AvailableAttributePoints(CurrentProgress, _store.Data));
                }
            }
            return count;
        }

        private bool TabNew(string tab)
        {
            // Only Gear and Contracts can show the "new" dot.
            return (tab == "Gear" && GearHasNew()) || (tab == "Contracts" && ContractsNew());
        }

        /// <summary>A group's icon, rasterised once with 3x3 supersampling and cached.</summary>
        private static Texture2D NavIcon(int g)
        {
            // All groups share one lazily created cache of four textures; HideAndDontSave keeps
            // them out of saved scenes and out of scene unloads.
            if (_navTex == null)
            {
                _navTex = new Texture2D[4];
            }
            if (_navTex[g] != null)
            {
                return _navTex[g];
            }
            // A white 40×40 mask whose alpha holds coverage; the colour comes from GUI.color when
            // it is drawn.
            var tex = new Texture2D(40, 40, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[40 * 40];
            for (int row = 0; row < 40; row++)
            {
                for (int col = 0; col < 40; col++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Nine samples per pixel at sub-pixel offsets 1/6, 1/2 and 5/6.
                            // Texture row 0 is the bottom row, so y is flipped to make unit-space
                            // y run top to bottom as in GUI coordinates.
                            if (InNavIcon(g, (col + (sx + 0.5f) / 3f) / 40f, 1f - (row + (sy + 0.5f) / 3f) / 40f))
                            {
                                hits++;
                            }
                        }
                    }
                    // Alpha is coverage, e.g. 5 of 9 hits gives 255*5/9 = 141 with integer
                    // division.
                    pixels[row * 40 + col] = new Color32(255, 255, 255, (byte)(255 * hits / 9));
                }
            }
            tex.SetPixels32(pixels);
            // No mipmap update is requested, and the CPU-side pixel copy is released because the
            // mask is never rewritten.
            tex.Apply(false, true);
            return _navTex[g] = tex;
        }

        /// <summary>Icon shapes in unit space: a bust, a book, a flag, and a gear for everything else.</summary>
        private static bool InNavIcon(int g, float x, float y)
        {
            float dx, dy;
            switch (g)
            {
                // Head: a circle of radius 0.2 (0.04 squared) centred at (0.5, 0.3).
                case 0:
                    dx = x - 0.5f;
                    dy = y - 0.3f;
                    if (dx * dx + dy * dy <= 0.04f)
                    {
                        return true;
                    }
                    // Shoulders: a disc of radius 0.4 centred at (0.5, 0.95), cut to y 0.55–0.95,
                    // which is its upper half.
                    dx = (x - 0.5f) / 0.4f;
                    dy = (y - 0.95f) / 0.4f;
                    return y <= 0.95f && y >= 0.55f && dx * dx + dy * dy <= 1f;
                case 1:
                    // Cover: a rectangle x 0.1–0.9, y 0.2–0.88, with a horizontal gap at y
                    // 0.4–0.47.
                    if (x < 0.1f || x > 0.9f || y < 0.2f || y > 0.88f)
                    {
                        return false;
                    }
                    if (y > 0.4f && y < 0.47f)
                    {
                        return false;
                    }
                    // A slot x 0.45–0.55 is also cut just below that gap.
                    return !(x > 0.45f && x < 0.55f && y > 0.47f && y < 0.62f);
                case 2:
                    // Pole: x 0.16–0.26, nearly full height.
                    if (x >= 0.16f && x <= 0.26f && y >= 0.08f && y <= 0.94f)
                    {
                        return true;
                    }
                    // Cloth to the right of the pole: its right edge reaches 0.86 at y 0.34 and
                    // falls to about 0.73 at y 0.12 and 0.56.
                    return x > 0.26f && y >= 0.12f && y <= 0.56f && x <= 0.86f - Mathf.Abs(y - 0.34f) * 0.6f;
                default:
                    // Ring with inner radius 0.15; cos(8θ) above 0.3 gives eight teeth out to
                    // 0.46, with 0.36 between them.
                    dx = x - 0.5f;
                    dy = y - 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float outer = Mathf.Cos(Mathf.Atan2(dy, dx) * 8f) > 0.3f ? 0.46f : 0.36f;
                    return dist <= outer && dist >= 0.15f;
            }
        }

        /// <summary>The title, close and help buttons, the main group row, and the sub-tab row of the current group.</summary>
        private void DrawNavBars(Rect win)
        {
            ClassTheme.Palette pal = ClassTheme.Cur;
            float w = win.width;
            // The title's measured width later sets where the group row starts.
            ShadowLabel(new Rect(win.x + 22f, win.y + 8f, 220f, 40f), "REPORPG", _title, Accent, 3f);
            if (Btn(new Rect(win.x + w - 70f, win.y + 8f, 52f, 34f), "X", true))
            {
                SetMenuOpen(false);
            }
            if (Btn(new Rect(win.x + w - 128f, win.y + 8f, 52f, 34f), "?", true))
            {
                // Help opens for the current tab, with the same Class fallback as navigation.
                OpenHelpFor(_tab < TabNames.Length ? TabNames[_tab] : "Class");
            }
            // Registers both nav rows as the probe's "Tab bar" region.
            ProbeRegion("Tab bar", new Rect(win.x, win.y, win.width, NavBarsH));
            int group = GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class");
            // Pad styling applies only when prompts target the pad and one is connected; number
            // boxes are hidden then.
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            float left = win.x + 22f + TextW("REPORPG", _title) + S4;
            float right = win.x + w - 140f;
            // Cells split the space between title and buttons, minus a 4px gap, capped at 240.
            // E.g. left 300, right 1100 and 4 groups give 800/4 − 4 = 196.
            float cellW = Mathf.Min(240f, (right - left) / NavGroups.Length - 4f);
            float lineH = LineH(_tabStyle);
            float iconSize = Mathf.Round(lineH * 0.95f);

            for (int g = 0; g < NavGroups.Length; g++)
            {
                // Empty groups draw nothing, but their slot stays reserved because x comes from g.
                List<int> subs = SubsOf(g);
                if (subs.Count == 0)
                {
                    continue;
                }
                Rect cell = new Rect(left + g * (cellW + 4f), win.y + 6f, cellW, 44f);
                bool current = g == group;
                bool hover = Hover(cell) && !current;
                int badge = 0;
                bool isNew = false;
                bool pending = false;
                // A group's badge is the sum over its tabs; "new" and pending are set if any tab
                // has them.
                foreach (int t in subs)
                {
                    badge += TabBadge(TabNames[t]);
                    isNew |= TabNew(TabNames[t]);
                    pending |= TabHasPending(TabNames[t]);
                }
                Fill(cell, current ? pal.Panel : hover ? pal.PanelHi : Color.clear);
                if (current)
                {
                    Fill(new Rect(cell.x, cell.yMax - 3f, cell.width, 3f), Accent);
                }
                string caption = NavGroups[g].Item1.ToUpperInvariant() + (pending ? " •" : "");
                // The box shows the group's 1-based position.
                string number = pad ? "" : (g + 1).ToString();
                float numberW = number != "" ? Mathf.Max(lineH, TextW(number, _smallCenter) + 8f) : 0f;
                float captionW = TextW(caption, _tabStyle);
                string badgeText = badge > 0 ? badge.ToString() : "";
                float badgeW = badgeText != "" ? Mathf.Max(lineH * 0.9f, TextW(badgeText, _small) + 6f) : 0f;
                // Content is centred in the cell; if it is wider than the cell, it starts 8px in
                // from the left instead.
                float total = (numberW > 0f ? numberW + 8f : 0f) + iconSize + 8f + captionW + (badgeW > 0f ? 8f + badgeW : 0f);
                float x = cell.x + Mathf.Max(8f, (cell.width - total) / 2f);
                float y = cell.y + (cell.height - lineH) / 2f;
                if (numberW > 0f)
                {
                    Rect numberBox = new Rect(x, y, numberW, lineH);
                    Border(numberBox, TextMuted, 1f);
                    Label(numberBox, number, _smallCenter);
                    x += numberW + 8f;
                }
                Color iconColor = current ? ClassTheme.Cur.AccentText : hover ? Accent : TextSecondary;
                // The icon is drawn only on Repaint, tinted with the incoming alpha kept so outer
                // fades still apply.
                if (Event.current.type == EventType.Repaint)
                {
                    Color prev = GUI.color;
                    GUI.color = new Color(iconColor.r, iconColor.g, iconColor.b, prev.a);
                    GUI.DrawTexture(new Rect(x, cell.y + (cell.height - iconSize) / 2f, iconSize, iconSize), NavIcon(g), ScaleMode.ScaleToFit, true);
                    GUI.color = prev;
                }
                x += iconSize + 8f;
                // The caption rect is cut off at the cell's right edge.
                ShadowLabel(new Rect(x, y, Mathf.Min(captionW + 2f, cell.xMax - x), lineH + 2f), caption, _tabStyle,
                    current ? TextMain : hover ? Accent : TextSecondary, 2f);
                x += captionW + 8f;
                if (badgeW > 0f)
                {
                    NavBadge(new Rect(x, cell.y + (cell.height - lineH * 0.9f) / 2f, badgeW, lineH * 0.9f), badgeText);
                }
                if (isNew && !current)
                {
                    Rect dot = new Rect(cell.xMax - 12f, cell.y + 6f, 8f, 8f);
                    Fill(dot, StNew);
                    Border(dot, Color.black, 1f);
                }
                // Clicking another group goes to that group's remembered sub-tab.
                if (Clicked(cell) && !current)
                {
                    SwitchMainTo(g);
                }
            }

            // The sub-tab row sits directly under the main row, whose height is NavMainH.
            Rect bar = new Rect(win.x + 1f, win.y + NavMainH, win.width - 2f, NavSubH);
            Fill(bar, pal.Panel);
            Fill(new Rect(bar.x, bar.yMax - 1f, bar.width, 1f), pal.Line);
            List<int> tabs = SubsOf(group);
            float tx = bar.x + 16f;
            string leftGlyph = pad ? PadLabel(Plugin.Cfg.PadTabLeftButton.Value, Pad.Kind) : KeyLabel(Plugin.Cfg.MenuTabLeftKey.Value);
            string rightGlyph = pad ? PadLabel(Plugin.Cfg.PadTabRightButton.Value, Pad.Kind) : KeyLabel(Plugin.Cfg.MenuTabRightKey.Value);
            float glyphH = Mathf.Min(GlyphRowH, bar.height - 6f);
            // Tab-switch glyphs appear only with two or more tabs, matching SwitchSub doing
            // nothing otherwise.
            if (tabs.Count > 1)
            {
                float glyphW = GlyphW(leftGlyph);
                DrawGlyph(new Rect(tx, bar.y + (bar.height - glyphH) / 2f, glyphW, glyphH), leftGlyph, true);
                tx += glyphW + 8f;
            }
            for (int i = 0; i < tabs.Count; i++)
            {
                int t = tabs[i];
                string name = TabNames[t];
                string caption = name.ToUpperInvariant() + (TabHasPending(name) ? " •" : "");
                int badge = TabBadge(name);
                string badgeText = badge > 0 ? badge.ToString() : "";
                float badgeW = badgeText != "" ? Mathf.Max(lineH * 0.9f, TextW(badgeText, _small) + 6f) : 0f;
                float captionW = TextW(caption, _tabStyle);
                // 16px padding on each side of the caption, plus the badge and its 8px gap when
                // there is one.
                Rect cell = new Rect(tx, bar.y, captionW + 32f + (badgeW > 0f ? badgeW + 8f : 0f), bar.height);
                bool current = t == _tab;
                bool hover = Hover(cell) && !current;
                if (hover)
                {
                    Fill(cell, pal.PanelHi);
                }
                ShadowLabel(new Rect(cell.x + 16f, cell.y + (cell.height - lineH) / 2f, captionW + 2f, lineH + 2f), caption, _tabStyle,
                    current ? ClassTheme.Cur.AccentText : hover ? Accent : TextSecondary, 2f);
                if (badgeW > 0f)
                {
                    NavBadge(new Rect(cell.x + 16f + captionW + 8f, cell.y + (cell.height - lineH * 0.9f) / 2f, badgeW, lineH * 0.9f), badgeText);
                }
                if (current)
                {
                    Fill(new Rect(cell.x + 8f, cell.yMax - 3f, cell.width - 16f, 3f), Accent);
                }
                if (TabNew(name) && !current)
                {
                    Rect dot = new Rect(cell.xMax - 10f, cell.y + 5f, 7f, 7f);
                    Fill(dot, StNew);
                    Border(dot, Color.black, 1f);
                }
                // In pad mode the focus ring is drawn only on the current tab, and only while
                // focus rests on its cell.
                if (current && _padMode && _focusKey == KeyFor(cell))
                {
                    Border(new Rect(cell.x - 2f, cell.y + 1f, cell.width + 4f, cell.height - 2f), Color.white, 2f);
                }
                // Each drawn tab's focus key is stored by tab index; the bound check covers a key
                // array shorter than TabNames.
                if (t < _tabKeys.Length)
                {
                    _tabKeys[t] = KeyFor(cell);
                }
                if (Clicked(cell) && !current)
                {
                    SwitchTabTo(t);
                }
                tx = cell.xMax + 4f;
            }
            if (tabs.Count > 1)
            {
                float glyphW = GlyphW(rightGlyph);
                DrawGlyph(new Rect(tx + 4f, bar.y + (bar.height - glyphH) / 2f, glyphW, glyphH), rightGlyph, true);
            }
            // E.g. "Group · 2 of 3"; if the current tab is not in the list, IndexOf gives -1 and
            // the display floors at "1 of N".
            string where = string.Format("{0} · {1} of {2}", NavGroups[group].Item1, Mathf.Max(1, tabs.IndexOf(_tab) + 1), tabs.Count);
            float whereW = TextW(where, _smallLine);
            Label(new Rect(bar.xMax - 16f - whereW, bar.y + (bar.height - LineH(_smallLine)) / 2f, whereW + 2f, LineH(_smallLine) + 2f), where, _smallLine);
        }

        private void NavBadge(Rect r, string text)
        {
            // Badges use the pending status colour with a black outline.
            Fill(r, StPend);
            Border(r, Color.black, 1f);
            BadgeText(r, text);
        }

        // ==================== templated layout ====================

        private bool TabUsesTemplate(string tab)
        {
            return TemplateTabs.Contains(tab);
        }

        private static float DetailWidth(float winW)
        {
            // 27% of the window width rounded, held to 330–420, e.g. 1400 → 378, 1000 → 330, 2000
            // → 420.
            return Mathf.Round(Mathf.Clamp(winW * 0.27f, 330f, 420f));
        }

        private float CtxBarH { get { return LineH(_smallLine) + 16f; } }
        private float ActionBarH { get { return BtnH + 16f; } }

        /// <summary>Splits the window into nav bars, context bar, content, detail panel and action bar, and resets the per-frame selection.</summary>
        private void LayoutTemplate(Rect win, string tab)
        {
            _rTabs = new Rect(win.x, win.y, win.width, NavBarsH);
            _rCtx = new Rect(win.x + 1f, _rTabs.yMax, win.width - 2f, CtxBarH);
            float top = _rCtx.yMax + 8f;
            // The template needs the tab to be listed and a run to be ready, except Settings,
            // which is templated without a run.
            _tplOn = TabUsesTemplate(tab) && (RunReady || tab == "Settings");
            float bottom = _contentBottom;
            if (_tplOn)
            {
                // The action bar sits at the bottom of the content area, and the main area ends
                // 8px above it.
                _rActions = new Rect(win.x + 16f, bottom - ActionBarH, win.width - 32f, ActionBarH);
                bottom = _rActions.y - 8f;
            }
            else
            {
                _rActions = Rect.zero;
            }
            // Main height never drops below 40 however small the window is.
            _rMain = new Rect(win.x + 16f, top, win.width - 32f, Mathf.Max(40f, bottom - top));
            if (_tplOn)
            {
                float detailW = DetailWidth(win.width);
                // The detail panel takes the right edge of the main area, and content gets the
                // rest minus a 16px gap.
                _rDetail = new Rect(_rMain.xMax - detailW, _rMain.y, detailW, _rMain.height);
                _rContent = new Rect(_rMain.x, _rMain.y, _rMain.width - detailW - 16f, _rMain.height);
            }
            else
            {
                _rDetail = Rect.zero;
                _rContent = _rMain;
            }
            if (!_probeOn)
            {
                // The tab-row bottom in screen space is updated only outside probe passes.
                _tabRowBottom = GUIUtility.GUIToScreenPoint(new Vector2(0f, _rMain.y)).y;
            }
            // Clears the per-frame selection and action-bar state; any ShowDetail call must come
            // after this in the same frame.
            _detailShown = null;
            _barActs.Clear();
            _barUsed = 0;
            _barNote = "";
        }

        // ==================== context bar ====================

        /// <summary>Rebuilds the context bar's texts only when one of the values behind them changed.</summary>
        private void RefreshContextBar()
        {
            ClassProgress progress = CurrentProgress;
            RunSave save = RunReady ? _store.Data : null;
            // Scrap is floored so fractional gains do not change the signature.
            int scrap = RunReady ? (int)Math.Floor(Scrap.Mine) : 0;
            int skillPts = progress != null ? Leveling.AvailablePoints(progress) : 0;
            int attrPts = save != null ? Leveling.AvailableAttributePoints(null, save) : 0;
            // -1 marks research as off, which differs from zero data and leaves the Data item out.
            int data = Research.On ? Mathf.FloorToInt(Research.Mine.data) : -1;
            int need = Notices.ImportantCount;
            // Every displayed value and _layoutVersion go into the signature, so a layout change
            // also forces a rebuild.
            var hash = default(HashCode);
            hash.Add(Current?.id);
            hash.Add(progress != null ? progress.level : 0);
            hash.Add(progress != null ? progress.xp : 0);
            hash.Add(scrap);
            hash.Add(skillPts);
            hash.Add(attrPts);
            hash.Add(data);
            hash.Add(need);
            hash.Add(RunReady);
            hash.Add(_layoutVersion);
            int sig = hash.ToHashCode();
            // With an unchanged signature the previous strings are kept and no formatting runs.
            if (sig == _ctxSig)
            {
                return;
            }
            _ctxSig = sig;
            _ctxItems.Clear();
            if (Current == null || progress == null)
            {
                // Without a class the label reads "No class" once a run is ready and "Loading..."
                // before that.
                _ctxClass = RunReady ? "No class" : "Loading...";
                _ctxLevel = _ctxXp = "";
                _ctxXpFrac = 0f;
                _ctxClassCol = TextSecondary;
            }
            else
            {
                _ctxClass = Current.name;
                _ctxClassCol = ParseColor(Current.color);
                _ctxLevel = string.Format("Lv {0}", progress.level);
                bool max = progress.level >= Leveling.MaxLevel;
                // toNext is at least 1 to avoid dividing by zero, and max level shows a full bar.
                // E.g. 120 xp of 400 gives 0.3, "30% to Lv n+1".
                int toNext = max ? 1 : Mathf.Max(1, Leveling.XpToNext(progress.level));
                _ctxXpFrac = max ? 1f : Mathf.Clamp01((float)progress.xp / toNext);
                _ctxXp = max ? "Max level" : string.Format("{0}% to Lv {1}", Mathf.RoundToInt(_ctxXpFrac * 100f), progress.level + 1);
            }
            if (RunReady)
            {
                // Each item pairs its text with the tab it opens; list order decides which items
                // drop first when space runs out.
                _ctxItems.Add((string.Format("{0} <b>{1:N0}</b>", Scrap.Short, scrap), "Shop"));
                _ctxItems.Add((string.Format("Skill pts <b>{0}</b>", skillPts), "Class"));
                _ctxItems.Add((string.Format("Attribute pts <b>{0}</b>", attrPts), "Attributes"));
                if (data >= 0)
                {
                    _ctxItems.Add((string.Format("Data <b>{0:N0}</b>", data), "Research"));
                }
            }
            _ctxNeed = need;
        }

        private void DrawContextBar(Rect r)
        {
            RefreshContextBar();
            ClassTheme.Palette pal = ClassTheme.Cur;
            Fill(r, pal.PanelDim);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), pal.Line);
            float lineH = LineH(_smallLine);
            // Text is nudged up 1px from true centre.
            float y = r.y + (r.height - lineH) / 2f - 1f;
            float x = r.x + 16f;
            float icon = Mathf.Round(lineH * 0.8f);
            float classW = TextW(_ctxClass, _metaB);
            float levelW = TextW(_ctxLevel, _smallLine);
            // The class cell covers icon, name and level as one click target for the Class tab.
            Rect classCell = new Rect(x, r.y, icon + 4f + classW + 8f + levelW, r.height);
            StatusIcon(new Rect(x, r.y + (r.height - icon) / 2f, icon, icon), UiStatus.Selected, _ctxClassCol);
            ShadowLabel(new Rect(x + icon + 4f, y, classW + 2f, lineH + 2f), _ctxClass, _metaB, TextMain, 1f);
            Label(new Rect(x + icon + 4f + classW + 8f, y, levelW + 2f, lineH + 2f), _ctxLevel, _smallLine);
            CtxJump(classCell, "Class");
            x = classCell.xMax + 16f;
            if (_ctxXp != "")
            {
                // The XP bar is 9% of the bar width, at most 140px, filled by the cached fraction.
                float barW = Mathf.Min(140f, r.width * 0.09f);
                Fill(new Rect(x, r.center.y - 2f, barW, 4f), pal.PanelHi);
                Fill(new Rect(x, r.center.y - 2f, barW * _ctxXpFrac, 4f), Accent);
                x += barW + 8f;
                float xpW = TextW(_ctxXp, _smallLine);
                Label(new Rect(x, y, xpW + 2f, lineH + 2f), _ctxXp, _smallLine);
                x += xpW + S4;
            }
            // Right-hand limit for items; the "need you" cell is placed against it and the limit
            // moves to its left.
            float limit = r.xMax - 16f;
            if (_ctxNeed > 0)
            {
                string needText = string.Format("<b>{0}</b> need you", _ctxNeed);
                float needW = TextW(needText, _smallLine);
                Rect needCell = new Rect(limit - needW - icon - 4f, r.y, needW + icon + 4f, r.height);
                StatusIcon(new Rect(needCell.x, r.y + (r.height - icon) / 2f, icon, icon), UiStatus.Pending, null);
                Label(new Rect(needCell.x + icon + 4f, y, needW + 2f, lineH + 2f), needText, _smallLine);
                if (Clicked(needCell))
                {
                    // Opens the tab of the notice chosen by NoticeToOpen and focuses that notice;
                    // a missing notice or unknown tab does nothing.
                    ActionNotice notice = NoticeToOpen();
                    int index = notice != null ? Array.IndexOf(TabNames, notice.Tab) : -1;
                    if (index >= 0)
                    {
                        SwitchTabTo(index);
                        FocusNotice(notice);
                    }
                }
                limit = needCell.x - 16f;
            }
            foreach (var (text, tab) in _ctxItems)
            {
                float textW = TextW(text, _smallLine);
                // The first item that does not fit ends the row; later, shorter items are not
                // drawn.
                if (x + textW > limit)
                {
                    return;
                }
                Rect cell = new Rect(x, r.y, textW, r.height);
                Label(new Rect(x, y, textW + 2f, lineH + 2f), text, _smallLine);
                CtxJump(cell, tab);
                x += textW + S4;
            }
        }

        /// <summary>Underlines a context bar item on hover and opens its tab on click.</summary>
        private void CtxJump(Rect r, string tab)
        {
            // Unknown tab names make the cell inert.
            int index = Array.IndexOf(TabNames, tab);
            if (index < 0)
            {
                return;
            }
            // Neither the hover underline nor the click apply to the tab that is already open.
            if (Hover(r) && index != _tab)
            {
                Fill(new Rect(r.x, r.yMax - 3f, r.width, 2f), Accent);
            }
            if (Clicked(r) && index != _tab)
            {
                SwitchTabTo(index);
            }
        }

        // ==================== detail panel ====================

        private void ShowDetail(DetailInfo d)
        {
            _detailShown = d;
        }

        /// <summary>The selected item in full, fading in when the selection changes, or an empty state when nothing is selected.</summary>
        private void DrawDetailPanel(Rect r)
        {
            DetailInfo info = _detailShown;
            Box(r, false, false, false);
            Rect inner = Inset(r, PadIn);
            // With no selection or an empty name an empty state is drawn, using the item's own
            // empty title and text when given.
            if (info == null || info.Name == "")
            {
                EmptyState(r, "crate",
                    info != null && info.EmptyTitle != "" ? info.EmptyTitle : "Nothing selected",
                    info != null && info.EmptyText != "" ? info.EmptyText : "Point at something, or select it, to see it in full here.",
                    "", null);
                return;
            }
            // A new key scrolls back to the top and restarts the fade.
            if (_detailScrollKey != info.Key)
            {
                _detailScrollKey = info.Key;
                _detailScroll = Vector2.zero;
                _detailChangedAt = Time.unscaledTime;
            }
            Color prev = GUI.color;
            float fade = DetailFade();
            if (fade < 1f)
            {
                // Alpha starts at 25% and reaches full at fade 1, e.g. fade 0.5 gives 0.625 of the
                // prior alpha.
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * (0.25f + 0.75f * fade));
            }
            // The finally block restores the colour even if content drawing throws.
            try
            {
                DrawDetailContent(r, inner, info);
            }
            finally
            {
                GUI.color = prev;
            }
        }

        private void DrawDetailContent(Rect panel, Rect inner, DetailInfo info)
        {
            float y = inner.y;
            if (info.Type != "")
            {
                Label(new Rect(inner.x, y, inner.width, LineH(_smallLine) + 2f), info.Type.ToUpperInvariant(), _smallLine);
                y += LineH(_smallLine) + 4f;
            }
            string name = info.Name.ToUpperInvariant();
            // The name wraps to at most two h2 lines plus 4px; taller names are cut.
            float nameH = Mathf.Min(TextH(name, H2Wrap, inner.width), LineH(_h2) * 2f + 4f);
            ShadowLabel(new Rect(inner.x, y, inner.width, nameH + 2f), name, H2Wrap, info.NameColor ?? TextMain, 2f);
            y += nameH + 4f;
            if (info.Status.Count > 0)
            {
                y += ChipRow(new Rect(inner.x, y, inner.width, 0f), info.Status) + 8f;
            }
            Fill(new Rect(inner.x, y, inner.width, 1f), ClassTheme.Cur.Line);
            y += 8f;
            float actionsH = ActionsH(info.Actions, inner.width);
            // Actions are pinned to the bottom of the inner rect, and the body fills the space
            // above with a 16px gap when actions exist.
            Rect actions = new Rect(inner.x, inner.yMax - actionsH, inner.width, actionsH);
            Rect body = new Rect(inner.x, y, inner.width, Mathf.Max(0f, actions.y - (actionsH > 0f ? 16f : 0f) - y));
            // A measuring pass (draw false) decides the layout: within 0.5px of the body height it
            // is drawn in place, otherwise it scrolls if the body is over 20px tall; if not, only
            // the actions are drawn.
            if (DetailBody(info, 0f, 0f, body.width, false) <= body.height + 0.5f)
            {
                DetailBody(info, body.x, body.y, body.width, true);
            }
            else if (body.height > 20f)
            {
                // Measured again at the scroll view's inner width, because a different wrap width
                // changes the height.
                float innerW = ScrollW(body);
                float innerH = DetailBody(info, 0f, 0f, innerW, false);
                _detailScroll = BeginScroll(ScrollDetail, body, _detailScroll, new Rect(0f, 0f, innerW, innerH + 4f));
                DetailBody(info, 0f, 0f, innerW, true);
                EndScroll();
            }
            DrawActions(actions, info.Actions);
        }
    }
}
