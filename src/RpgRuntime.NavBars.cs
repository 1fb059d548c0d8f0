/*
 * Checks and draws the menu's layout in IMGUI. During a layout check, ProbeRegion,
 * ProbeScrollBegin/End and ProbeText record screen-space rectangles as each tab draws and file
 * findings through LcIssue. CheckRegions then tests the recorded regions against the window and
 * against each other, and FinishLayoutCheck writes the report and hands over to the HUD probe.
 * DrawNavBars draws the group row and the active group's tab row, and switches tabs through
 * SwitchMainTo and SwitchSub, which share the per-group memory in _navLastSub. LayoutTemplate
 * places the frame's regions, and RefreshContextBar rebuilds the bar's text only when a hash of
 * its inputs changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Wraps up a layout check: writes the report, logs and announces the result. If the
        /// check was stopped because the menu closed, the HUD part is skipped.
        /// </summary>
        private void FinishLayoutCheck(bool abandoned)
        {
            // This is the number of stored lines, which LcIssue caps at 2000, while the per-kind
            // counts from ByKind keep growing past that cap.
            int total = _lcIssues.Count;
            var report = new StringBuilder();
            // The whole report is built in memory before any write is tried, so a failed write
            // still leaves the summary, the log and the toast below intact.
            report.AppendLine($"RepoRPG {Plugin.Version} layout check, {DateTime.Now:yyyy-MM-dd HH:mm}" +
                              (abandoned ? " (STOPPED: the menu closed)" : ""));
            report.AppendLine("Tabs: " + string.Join(", ", TabNames) + " (each in the state it was in when the check ran).");
            // Each entry of CheckSizes is a tuple, and its third item is the label used here for
            // that window size.
            report.AppendLine("Sizes: " +
                string.Join(", ", Array.ConvertAll(CheckSizes, s => s.Item3)) +
                ". Text scales: 75%, 100%, 150%, 200%.");
            report.AppendLine($"Texts checked: {_lcTexts:N0}. Issues: {total}" +
                              (total > 0 ? " (" + string.Join(", ", ByKind()) + ")" : "") + ".");
            report.AppendLine();
            // Every stored line goes into the file; the log below gets only the first 60.
            foreach (string line in _lcIssues) report.AppendLine(line);

            // The path stays "" when the write fails, and the summary uses that to decide whether
            // to point at the report file.
            string path = "";
            try
            {
                // Paths.ConfigPath is BepInEx's config folder, which is why the summary names
                // BepInEx/config as the report's location.
                path = Path.Combine(Paths.ConfigPath, "RepoRPG_layout_check.txt");
                File.WriteAllText(path, report.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[layout] couldn't write the report: " + ex.Message);
                path = "";
            }

            // Example: a stopped check with 3 issues gives "Stopped. 3 issues: 2 overflow, 1
            // regions." followed by the report location, with the kinds in _lcByKind's enumeration
            // order.
            LayoutCheckSummary = (abandoned ? "Stopped. " : "")
                + (total == 0
                    ? $"No issues ({_lcTexts:N0} texts checked)."
                    : $"{total} issues: " + string.Join(", ", ByKind()) + ".")
                + (path != "" ? " Report: BepInEx/config/RepoRPG_layout_check.txt" : "");
            Plugin.Log.LogInfo("[layout] " + LayoutCheckSummary);
            // The log is capped at 60 lines. With 75 issues it logs 60 of them and then "... and
            // 15 more in the report file."
            for (int i = 0; i < _lcIssues.Count && i < 60; i++) Plugin.Log.LogInfo("[layout] " + _lcIssues[i]);
            if (_lcIssues.Count > 60) Plugin.Log.LogInfo($"[layout] ... and {_lcIssues.Count - 60} more in the report file.");

            Toast(total == 0 ? "Layout check: no issues" : $"Layout check: {total} issues (see the report)",
                  total == 0 ? Good : Bad, 3f);

            // _lcStep is set to -1 on both paths, before the HUD probe is started.
            _lcStep = -1;
            if (!abandoned)
            {
                // The HUD part of the check runs once the menu is closed; tell the player.
                StartHudProbe(1.5f, true);
                Toast("Close the menu: the HUD part of the check runs then", Accent, 3f);
            }
        }

        /// <summary>
        /// Formats each kind as "count kind", for example "4 overflow", in the dictionary's
        /// enumeration order.
        /// </summary>
        private List<string> ByKind()
        {
            var list = new List<string>();
            foreach (var kv in _lcByKind) list.Add($"{kv.Value} {kv.Key}");
            return list;
        }

        /// <summary>Files one finding, counting the same problem once per tab/size/text-scale it shows up in.</summary>
        private void LcIssue(string kind, string what)
        {
            // The key holds only kind, tab and description, not size or scale. A finding repeated
            // at other sizes or scales is therefore counted once, and its line keeps the first
            // size and scale seen. Descriptions that embed measured pixels differ between sizes,
            // so those still count separately.
            string key = $"{kind}|{_lcTab}|{what}";
            string line = $"[{kind}] {_lcTab} @ {_lcSize}, text {_lcScale * 100:0}%: {what}";
            // HashSet.Add returns false for a key it already holds, so a repeat neither counts nor
            // adds a line.
            if (!_lcSeen.Add(key)) return;
            // For a kind not seen before, TryGetValue leaves n at 0, so the first hit stores 1.
            _lcByKind.TryGetValue(kind, out int n);
            _lcByKind[kind] = n + 1;
            // Only the first 2000 findings are stored as lines; later ones still raise their
            // kind's count.
            if (_lcIssues.Count < 2000) _lcIssues.Add(line);
        }

        private static Rect ToScreen(Rect r)
        {
            // GUI space has y down from the screen's top-left; screen space points are whatever
            // IMGUI's own conversion says they are, so takes the conversion instead of redoing it.
            Vector2 a = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y));
            // The far corner is converted on its own, rather than adding width and height to the
            // first, so the size also picks up any scaling the conversion applies.
            Vector2 b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        private void ProbeRegion(string name, Rect r)
        {
            // Outside a check _probeOn is false and this returns at once, so drawing code can call
            // it every frame.
            if (!_probeOn) return;
            _lcRegion = name;
            // An empty name clears the current region. Its default rect has zero width, so
            // ProbeText then skips the outside-region test. Entries are keyed by name, so a later
            // region with the same name replaces the earlier rect.
            _lcRegionScreen = name != "" ? ToScreen(r) : default;
            if (name != "") _lcRegions[name] = _lcRegionScreen;
        }

        private void ProbeScrollBegin(Rect view)
        {
            // Scroll views form a stack: nested views push, and ProbeText tests against the
            // innermost one, the last entry. Each Begin needs a matching End.
            if (_probeOn) _lcScrolls.Add(ToScreen(view));
        }

        private void ProbeScrollEnd()
        {
            // An End with nothing on the stack is ignored rather than throwing.
            if (_probeOn && _lcScrolls.Count > 0) _lcScrolls.RemoveAt(_lcScrolls.Count - 1);
        }

        private static string LcShort(string text)
        {
            // ColorTags' pattern and the bold and italic tags are stripped, and newlines become
            // spaces, so the report line stays on one line. Text longer than 48 characters
            // keeps its first 48 characters plus "...".
            string s = ColorTags.Replace(text, "").Replace("<b>", "").Replace("</b>", "").Replace("<i>", "").Replace("</i>", "").Replace('\n', ' ');
            return s.Length <= 48 ? s : s.Substring(0, 48) + "...";
        }

        /// <summary>Checks where one piece of text actually lands. Read-only: never moves anything.</summary>
        private void ProbeText(Rect r, string text, GUIStyle st)
        {
            // Empty text and zero-size boxes return before _lcTexts is incremented, so they don't
            // count as checked.
            if (!_probeOn || string.IsNullOrEmpty(text) || r.width <= 0f || r.height <= 0f) return;
            _lcTexts++;
            Rect screen = ToScreen(r);

            // Off the top or bottom of its scrolling list: that's the list doing its job.
            Rect view = _lcScrolls.Count > 0 ? _lcScrolls[_lcScrolls.Count - 1] : default;
            // A text entirely above or below the innermost scroll view is counted but not checked.
            // Merely touching an edge counts as outside, since the test uses <= and >=.
            if (_lcScrolls.Count > 0 && (screen.yMax <= view.y || screen.y >= view.yMax)) return;

            float scale = GUI.matrix.m00;            // the applied text-scale multiplier
            // Example: fontSize 14 at scale 0.75 is 10.5px. A fontSize of 0 gives 0px, and the px
            // > 0f test then skips the minimum check.
            float px = st.fontSize * scale;
            float min = MinReadablePx();
            // The 0.75px slack means that with a 12px minimum, 11.3px passes and 11.2px is filed.
            if (px > 0f && px < min - 0.75f)
                LcIssue("below minimum", $"\"{LcShort(text)}\" is {px:0.#}px, the minimum here is {min:0.#}px");

            // _measure is a single content object reused for every measurement, so it must be set
            // before each CalcHeight or CalcSize call.
            _measure.text = text;
            if (st.wordWrap)
            {
                // Wrapped text is measured at the box's own width, so only height can overflow; it
                // gets 3px of slack.
                float need = st.CalcHeight(_measure, r.width);
                if (need > r.height + 3f)
                    LcIssue("overflow", $"\"{LcShort(text)}\" needs {need:0}px of height, its box has {r.height:0}");
            }
            else
            {
                // Unwrapped text gets 3px of width slack, so 103px fits a 100px box and 104px
                // doesn't. Height gets 6px and is checked only when the width fits, so each text
                // files at most one overflow.
                Vector2 need = st.CalcSize(_measure);
                if (need.x > r.width + 3f)
                    LcIssue("overflow", $"\"{LcShort(text)}\" needs {need.x:0}px of width, its box has {r.width:0}");
                else if (need.y > r.height + 6f)
                    LcIssue("overflow", $"\"{LcShort(text)}\" needs {need.y:0}px of height, its box has {r.height:0}");
            }

            // Sideways: a row cut off by the width of its own scrolling list.
            if (_lcScrolls.Count > 0 && (screen.x < view.x - 1f || screen.xMax > view.xMax + 1f))
                LcIssue("clipped", $"\"{LcShort(text)}\" runs past the side of its scrolling list");

            // This runs only while a named region with width is current. Inside a scroll view only
            // horizontal containment is tested, for the reason noted below.
            if (_lcRegion != "" && _lcRegionScreen.width > 0f)
            {
                Rect rr = _lcRegionScreen;
                bool inside = screen.x >= rr.x - 1f && screen.xMax <= rr.xMax + 1f
                              && (_lcScrolls.Count > 0              // a list scrolls rows past its top and bottom
                                  || (screen.y >= rr.y - 1f && screen.yMax <= rr.yMax + 1f));
                if (!inside) LcIssue("outside region", $"\"{LcShort(text)}\" is drawn outside the {_lcRegion}");
            }
        }

        /// <summary>After a tab is drawn: does the window fit the screen, does every region have room
        /// and stay inside the window, and do any regions overlap?</summary>
        private void CheckRegions(Rect screenGui)
        {
            // Both the screen and the menu window are taken to screen space, so they compare with
            // the same 1px slack used everywhere in this check.
            Rect win = ToScreen(screenGui);
            Rect w = ToScreen(_menuWin);
            if (w.x < win.x - 1f || w.y < win.y - 1f || w.xMax > win.xMax + 1f || w.yMax > win.yMax + 1f)
                LcIssue("regions", "the menu window is bigger than the screen");

            // The control prompts have no region of their own, so their reserved strip stands in.
            Rect prompts = ToScreen(new Rect(_menuWin.x, _menuWin.yMax - _promptStripH, _menuWin.width, _promptStripH));
            _lcRegions["Control prompts"] = prompts;

            // The keys are copied into a list so the pair loop can index them and compare each
            // pair once.
            var names = new List<string>(_lcRegions.Keys);
            foreach (string n in names)
            {
                Rect rr = _lcRegions[n];
                // A region with no room is filed and skipped for the bounds test. It stays in the
                // overlap loop, where its zero size can never give an overlap over 1px.
                if (rr.width <= 0f || rr.height <= 0f) { LcIssue("regions", $"the {n} has no room ({rr.width:0}x{rr.height:0})"); continue; }
                if (rr.x < w.x - 1f || rr.y < w.y - 1f || rr.xMax > w.xMax + 1f || rr.yMax > w.yMax + 1f)
                    LcIssue("regions", $"the {n} leaves the menu window");
            }
            // j starts at i + 1, so each unordered pair is tested once. The overlap rect takes the
            // larger minimum and the smaller maximum on each axis. Disjoint regions give a zero or
            // negative size and fail the > 1 test; for example, x ranges 0..100 and 99..200 share
            // 1px, which is not reported.
            for (int i = 0; i < names.Count; i++)
            for (int j = i + 1; j < names.Count; j++)
            {
                Rect a = _lcRegions[names[i]], b = _lcRegions[names[j]];
                Rect ov = Rect.MinMaxRect(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));
                if (ov.width > 1f && ov.height > 1f)
                    LcIssue("regions", $"the {names[i]} and the {names[j]} overlap ({ov.width:0}x{ov.height:0}px)");
            }
        }


        // ---------------- Top nav: main groups and their sub-tabs ----------------

        /// <summary>How tall the two-row nav is: the main row plus the active group's sub row.</summary>
        private float NavSubH => Mathf.Max(30f, LineH(_tabStyle) + 16f);
        /// <summary>
        /// LayoutTemplate and the "Tab bar" probe region both use this as the height of the nav.
        /// </summary>
        private float NavBarsH => NavMainH + NavSubH;

        /// <summary>
        /// A linear search over every group's tab list. A tab listed in no group falls into the
        /// last group.
        /// </summary>
        private static int GroupOf(string tab)
        {
            for (int g = 0; g < NavGroups.Length; g++)
                if (Array.IndexOf(NavGroups[g].Item2, tab) >= 0) return g;
            return NavGroups.Length - 1;
        }

        /// <summary>
        /// Example: a tab in the group named G gives "G › tab". An empty tab gives "" without any
        /// group lookup.
        /// </summary>
        private static string TabPath(string tab) => tab == "" ? "" : NavGroups[GroupOf(tab)].Item1 + " › " + tab;

        /// <summary>
        /// Returns the shared _navSubs list, cleared on each call, so a result from an earlier call
        /// changes at the next one. Indexes follow the group's listing order, and tabs missing from
        /// TabNames are left out.
        /// </summary>
        private List<int> SubsOf(int g)
        {
            _navSubs.Clear();
            foreach (string t in NavGroups[g].Item2)
            {
                int i = Array.IndexOf(TabNames, t);
                if (i >= 0) _navSubs.Add(i);
            }
            return _navSubs;
        }

        /// <summary>Moves to another main group, landing on the tab last used there (wrapping at the
        /// ends like everything else here).</summary>
        private void SwitchMainTo(int g)
        {
            // The double modulo wraps both ways; with 4 groups, -1 becomes ((-1 % 4) + 4) % 4 = 3.
            g = ((g % NavGroups.Length) + NavGroups.Length) % NavGroups.Length;
            var subs = SubsOf(g);
            if (subs.Count == 0) return;
            // A remembered tab is used only if one was stored (>= 0) and it is still in the group;
            // otherwise the group's first tab is used.
            int target = (_navLastSub[g] >= 0 && subs.Contains(_navLastSub[g])) ? _navLastSub[g] : subs[0];
            SwitchTabTo(target);
        }

        private void SwitchMain(int delta) =>
            SwitchMainTo(GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class") + delta);

        /// <summary>Cycles the sub-tabs of the group you're in (wraps inside the group).</summary>
        private void SwitchSub(int delta)
        {
            var subs = SubsOf(GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class"));
            // With fewer than two tabs in the group there is nothing to cycle.
            if (subs.Count < 2) return;
            // If _tab isn't in this group, IndexOf gives -1, clamped to 0. Example: with 3 tabs at
            // position 0 and delta -1, ((0 - 1) % 3 + 3) % 3 = 2, the last tab.
            int i = Mathf.Max(0, subs.IndexOf(_tab));
            SwitchTabTo(subs[((i + delta) % subs.Count + subs.Count) % subs.Count]);
        }

        private void NoteNavTab(int t)
        {
            // Out-of-range tab indexes are ignored. Otherwise the tab becomes its group's
            // remembered tab, which SwitchMainTo returns to.
            if (t < 0 || t >= TabNames.Length) return;
            _navLastSub[GroupOf(TabNames[t])] = t;
        }

        /// <summary>How many things on a tab want attention: its important notices, plus unspent
        /// skill or attribute points.</summary>
        private int TabBadge(string tab)
        {
            // Important notices are counted for any tab. Unspent points are added only during a
            // run, for "Class" (which also needs CurrentProgress) and "Attributes", and negative
            // point counts are clamped to 0.
            int n = 0;
            foreach (var nt in Notices.Active) if (nt.Tab == tab && nt.Important) n++;
            if (RunReady && tab == "Class" && CurrentProgress != null)
                n += Mathf.Max(0, Leveling.AvailablePoints(CurrentProgress));
            else if (RunReady && tab == "Attributes")
                n += Mathf.Max(0, Leveling.AvailableAttributePoints(CurrentProgress, _store.Data));
            return n;
        }

        /// <summary>Whether a tab has something new: new gear, or new contracts.</summary>
        private bool TabNew(string tab) =>
            (tab == "Gear" && GearHasNew()) || (tab == "Contracts" && ContractsNew());

        private static Texture2D NavIcon(int g)
        {
            // Builds a white S×S texture whose alpha is the shape's coverage, once per group, and
            // caches it in _navTex, which has room for four groups.
            const int S = 40;
            if (_navTex == null) _navTex = new Texture2D[4];
            if (_navTex[g] != null) return _navTex[g];
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (InNavIcon(g, (x + (sx + 0.5f) / 3f) / S, 1f - (y + (sy + 0.5f) / 3f) / S)) hits++;
                    // Integer math: 9 hits give alpha 255, 5 give 141, and 0 gives fully
                    // transparent.
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(255 * hits / 9));
                }
            t.SetPixels32(px);
            // No mipmaps, and makeNoLongerReadable is true, so the CPU copy of the pixels is
            // released after upload.
            t.Apply(false, true);
            return _navTex[g] = t;
        }

        /// <summary>Whether a point (0..1 each way, y up) lies inside the icon of main group g.</summary>
        private static bool InNavIcon(int g, float x, float y)
        {
            // Every case is a test on the unit square. Shapes are built from discs, ellipses and
            // rectangles, and cut-outs return false first.
            switch (g)
            {
                case 0:
                    float bx = x - 0.5f, by = y - 0.3f;
                    // 0.04 is the radius 0.2 squared.
                    if (bx * bx + by * by <= 0.04f) return true;                   // a disc below
                    // An ellipse of radius 0.4 centred at (0.5, 0.95); the y limits keep only the
                    // part between 0.55 and 0.95.
                    float hx = (x - 0.5f) / 0.4f, hy = (y - 0.95f) / 0.4f;
                    return y <= 0.95f && y >= 0.55f && hx * hx + hy * hy <= 1f;    // a half-disc above

                case 1:
                    if (x < 0.1f || x > 0.9f || y < 0.2f || y > 0.88f) return false;  // the outline
                    if (y > 0.4f && y < 0.47f) return false;                           // a gap across
                    return !(x > 0.45f && x < 0.55f && y > 0.47f && y < 0.62f); // a notch cut out

                case 2:
                    if (x >= 0.16f && x <= 0.26f && y >= 0.08f && y <= 0.94f) return true;  // a pole
                    return x > 0.26f && y >= 0.12f && y <= 0.56f && x <= 0.86f - Mathf.Abs(y - 0.34f) * 0.6f;  // a flag

                default: // a toothed ring
                    float dx = x - 0.5f, dy = y - 0.5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // cos(8θ) has eight peaks around the circle, so the outer radius switches
                    // between 0.46 and 0.36 to form eight teeth, with a hole of radius 0.15
                    // in the middle.
                    float outer = Mathf.Cos(Mathf.Atan2(dy, dx) * 8f) > 0.3f ? 0.46f : 0.36f;
                    return r <= outer && r >= 0.15f;
            }
        }

        private void DrawNavBars(Rect win)
        {
            ClassTheme.Palette pal = ClassTheme.Cur;
            float winW = win.width;

            // Main bar: title, close and help buttons, and the big groups.
            ShadowLabel(new Rect(win.x + 22f, win.y + 8f, 220f, 40f), "REPORPG", _title, Accent, 3f);
            // The close button closes the menu directly; the help button opens help for the
            // current tab, or "Class" when _tab is out of range.
            if (Btn(new Rect(win.x + winW - NavMainH - 20f, win.y + 8f, 52f, NavMainH - 16f), "X", true))
                SetMenuOpen(false);
            if (Btn(new Rect(win.x + winW - 128f, win.y + 8f, 52f, NavMainH - 16f), "?", true))
                OpenHelpFor(_tab < TabNames.Length ? TabNames[_tab] : "Class");

            // The probe region spans both nav rows, so texts in either row are checked against it.
            ProbeRegion("Tab bar", new Rect(win.x, win.y, win.width, NavBarsH));
            int active = GroupOf(_tab < TabNames.Length ? TabNames[_tab] : "Class");
            // On a connected pad, the number glyphs are dropped from the group cells.
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;

            // Groups fill everything between the title and the buttons.
            float x0 = win.x + 22f + TextW("REPORPG", _title) + S4;
            // The groups share the space from the end of the title to 140px short of the right
            // edge. Example: x0 = 300, gw = 1500 and 4 groups give 296, capped to 240px per cell.
            float gw = win.x + winW - 140f;
            float cellW = Mathf.Min(240f, (gw - x0) / NavGroups.Length - 4f);
            float rowH = LineH(_tabStyle);

            for (int g = 0; g < NavGroups.Length; g++)
            {
                var subs = SubsOf(g);
                if (subs.Count == 0) continue;
                var cell = new Rect(x0 + g * (cellW + 4f), win.y + 6f, cellW, 44f);
                bool act = g == active, hov = Hover(cell) && !act;
                int badge = 0; bool anyNew = false, anyPend = false;
                // A group's badge is the sum of its tabs' badges, and its dot and pending marks
                // show if any of its tabs has one.
                foreach (int s in subs) { badge += TabBadge(TabNames[s]); anyNew |= TabNew(TabNames[s]); anyPend |= TabHasPending(TabNames[s]); }
                Fill(cell, act ? pal.Panel : hov ? pal.PanelHi : Color.clear);
                if (act) Fill(new Rect(cell.x, cell.yMax - 3f, cell.width, 3f), Accent);

                // Shortcut glyph, group icon, then the group name, centered as one group.
                string label = NavGroups[g].Item1.ToUpperInvariant() + (anyPend ? " •" : "");
                string idx = pad ? "" : (g + 1).ToString();
                float idxW = idx != "" ? Mathf.Max(rowH, TextW(idx, _smallCenter) + 8f) : 0f;
                float nameW = TextW(label, _tabStyle);
                string b = badge > 0 ? badge.ToString() : "";
                float badgeW = b != "" ? Mathf.Max(rowH * 0.9f, TextW(b, _small) + 6f) : 0f;
                float iconW = Mathf.Round(rowH * 0.95f);
                // The width of glyph, icon, name and badge with their 8px gaps. Example: a 240px
                // cell with groupW 200 starts at cell.x + 20. A group wider than its cell starts
                // 8px in and runs past the right edge, which is why the name is clipped.
                float groupW = (idxW > 0f ? idxW + 8f : 0f) + iconW + 8f + nameW + (badgeW > 0f ? 8f + badgeW : 0f);
                float sx = cell.x + Mathf.Max(8f, (cell.width - groupW) / 2f);
                float sy = cell.y + (cell.height - rowH) / 2f;
                if (idxW > 0f)
                {
                    var ir = new Rect(sx, sy, idxW, rowH);
                    Border(ir, TextMuted, 1f);
                    Label(ir, idx, _smallCenter);
                    sx += idxW + 8f;
                }

                var col = act ? ClassTheme.Cur.AccentText : hov ? Accent : TextSecondary;
                // The icon is drawn only on Repaint. It is tinted with the state colour but keeps
                // the current GUI alpha, and the previous colour is restored afterwards.
                if (Event.current.type == EventType.Repaint)
                {
                    var prev = GUI.color;
                    GUI.color = new Color(col.r, col.g, col.b, prev.a);
                    GUI.DrawTexture(new Rect(sx, cell.y + (cell.height - iconW) / 2f, iconW, iconW), NavIcon(g), ScaleMode.ScaleToFit, true);
                    GUI.color = prev;
                }
                sx += iconW + 8f;
                ShadowLabel(new Rect(sx, sy, Mathf.Min(nameW + 2f, cell.xMax - sx), rowH + 2f), label, _tabStyle,
                    act ? TextMain : hov ? Accent : TextSecondary, 2f);                        // clipped to the cell
                sx += nameW + 8f;
                if (badgeW > 0f)
                    NavBadge(new Rect(sx, cell.y + (cell.height - rowH * 0.9f) / 2f, badgeW, rowH * 0.9f), b);
                if (anyNew && !act)
                {
                    var nd = new Rect(cell.xMax - 12f, cell.y + 6f, 8f, 8f);
                    Fill(nd, StNew); Border(nd, Color.black, 1f);
                }
                // A click on the active group does nothing; a click elsewhere goes through
                // SwitchMainTo and lands on that group's remembered tab.
                if (Clicked(cell) && !act) SwitchMainTo(g);
            }

            // Sub bar: the active group's own tabs, with the tab-switch shortcut glyphs on either side.
            var strip = new Rect(win.x + 1f, win.y + NavMainH, win.width - 2f, NavSubH);
            Fill(strip, pal.Panel);
            Fill(new Rect(strip.x, strip.yMax - 1f, strip.width, 1f), pal.Line);
            var shown = SubsOf(active);
            float x = strip.x + 16f;
            string leftG = pad ? PadLabel(Plugin.Cfg.PadTabLeftButton.Value, Pad.Kind) : KeyLabel(Plugin.Cfg.MenuTabLeftKey.Value);
            string rightG = pad ? PadLabel(Plugin.Cfg.PadTabRightButton.Value, Pad.Kind) : KeyLabel(Plugin.Cfg.MenuTabRightKey.Value);
            // The glyph height is capped at 6px less than the strip.
            float h = Mathf.Min(GlyphRowH, strip.height - 6f);
            // The side glyphs appear only when the group has at least two tabs, matching
            // SwitchSub, which does nothing below two.
            if (shown.Count > 1)
            {
                float lw = GlyphW(leftG);
                DrawGlyph(new Rect(x, strip.y + (strip.height - h) / 2f, lw, h), leftG, true);
                x += lw + 8f;
            }
            for (int k = 0; k < shown.Count; k++)
            {
                int i = shown[k];
                string name = TabNames[i];
                string sLabel = name.ToUpperInvariant() + (TabHasPending(name) ? " •" : "");
                int bg = TabBadge(name);
                string b = bg > 0 ? bg.ToString() : "";
                float badgeW = b != "" ? Mathf.Max(rowH * 0.9f, TextW(b, _small) + 6f) : 0f;
                float nameW = TextW(sLabel, _tabStyle);
                // Each tab gets 16px of padding on both sides of its name, plus room for a badge
                // and its gap when there is one.
                var r = new Rect(x, strip.y, nameW + 32f + (badgeW > 0f ? badgeW + 8f : 0f), strip.height);
                bool act = i == _tab, hov = Hover(r) && !act;
                if (hov) Fill(r, pal.PanelHi);
                ShadowLabel(new Rect(r.x + 16f, r.y + (r.height - rowH) / 2f, nameW + 2f, rowH + 2f), sLabel, _tabStyle,
                    act ? ClassTheme.Cur.AccentText : hov ? Accent : TextSecondary, 2f);
                if (badgeW > 0f)
                    NavBadge(new Rect(r.x + 16f + nameW + 8f, r.y + (r.height - rowH * 0.9f) / 2f, badgeW, rowH * 0.9f), b);
                if (act) Fill(new Rect(r.x + 8f, r.yMax - 3f, r.width - 16f, 3f), Accent);
                if (TabNew(name) && !act)
                {
                    var nd = new Rect(r.xMax - PromptGapTight, r.y + 5f, 7f, 7f);
                    Fill(nd, StNew); Border(nd, Color.black, 1f);
                }
                if (act && _padMode && _focusKey == KeyFor(r))  // pad focus: white ring, since the active tint would hide it
                    Border(new Rect(r.x - 2f, r.y + 1f, r.width + 4f, r.height - 2f), Color.white, 2f);
                // Stores each tab's rect key by tab index; indexes past the end of _tabKeys are
                // skipped.
                if (i < _tabKeys.Length) _tabKeys[i] = KeyFor(r);
                if (Clicked(r) && !act) SwitchTabTo(i);
                x = r.xMax + 4f;
            }
            if (shown.Count > 1)
            {
                float rw = GlyphW(rightG);
                DrawGlyph(new Rect(x + 4f, strip.y + (strip.height - h) / 2f, rw, h), rightG, true);
            }
            // Example: the second of three tabs reads "G · 2 of 3". If _tab isn't in this group,
            // IndexOf gives -1 and the position shows as 1.
            string pos = string.Format("{0} · {1} of {2}", NavGroups[active].Item1, Mathf.Max(1, shown.IndexOf(_tab) + 1), shown.Count);
            float plw = TextW(pos, _smallLine);
            Label(new Rect(strip.xMax - 16f - plw, strip.y + (strip.height - LineH(_smallLine)) / 2f, plw + 2f, LineH(_smallLine) + 2f), pos, _smallLine);
        }

        /// <summary>A filled, outlined pill with a count.</summary>
        private void NavBadge(Rect r, string text)
        {
            Fill(r, StPend);
            Border(r, Color.black, 1f);
            BadgeText(r, text);
        }

        // ---------------- Template layout: tab bar, context bar, content, detail, actions ----------------

        private bool TabUsesTemplate(string tab) => TemplateTabs.Contains(tab);

        /// <summary>
        /// Example: a 1000px window gives 270, raised to 330; 1400 gives 378; 1800 gives 486,
        /// capped at 420.
        /// </summary>
        private static float DetailWidth(float winW) => Mathf.Round(Mathf.Clamp(winW * 0.27f, 330f, 420f));

        private float CtxBarH => LineH(_smallLine) + 16f;
        private float ActionBarH => BtnH + 16f;

        /// <summary>Places the template regions for a tab and resets the per-frame detail and action bar state.</summary>
        private void LayoutTemplate(Rect win, string tab)
        {
            // The regions are stacked top to bottom: nav rows, context bar, an 8px gap, then the
            // main area down to _contentBottom.
            _rTabs = new Rect(win.x, win.y, win.width, NavBarsH);
            _rCtx = new Rect(win.x + 1f, _rTabs.yMax, win.width - 2f, CtxBarH);
            float top = _rCtx.yMax + 8f;
            // The template applies only to template tabs, and only once a run is ready, except for
            // "Settings", which uses it either way.
            _tplOn = TabUsesTemplate(tab) && (RunReady || tab == "Settings");
            float bottom = _contentBottom;
            if (_tplOn)
            {
                _rActions = new Rect(win.x + 16f, bottom - ActionBarH, win.width - 32f, ActionBarH);
                bottom = _rActions.y - 8f;
            }
            else
            {
                _rActions = Rect.zero;
            }
            // Main is at least 40px tall, even when the action bar pushes the bottom above the
            // top.
            _rMain = new Rect(win.x + 16f, top, win.width - 32f, Mathf.Max(40f, bottom - top));
            if (_tplOn)
            {
                float dw = DetailWidth(win.width);
                _rDetail = new Rect(_rMain.xMax - dw, _rMain.y, dw, _rMain.height);
                // The detail panel takes the right side of main; content gets the rest, less a
                // 16px gap.
                _rContent = new Rect(_rMain.x, _rMain.y, _rMain.width - dw - 16f, _rMain.height);
            }
            else
            {
                _rDetail = Rect.zero;
                _rContent = _rMain;
            }
            if (!_probeOn)
                _tabRowBottom = GUIUtility.GUIToScreenPoint(new Vector2(0f, _rMain.y)).y;
            // Per-frame detail and action-bar state is reset here, so layout must run before the
            // tab draws.
            _detailShown = null;
            _barActs.Clear();
            _barUsed = 0;
            _barNote = "";
        }

        /// <summary>Rebuilds the context bar's class, level, XP and resource items, but only when
        /// something it shows has changed.</summary>
        private void RefreshContextBar()
        {
            ClassProgress prog = CurrentProgress;
            RunSave save = RunReady ? _store.Data : null;
            int scrap = RunReady ? (int)Math.Floor(Scrap.Mine) : 0;
            int skillPts = prog != null ? Leveling.AvailablePoints(prog) : 0;
            int attrPts = save != null ? Leveling.AvailableAttributePoints(null, save) : 0;
            int data = Research.On ? Mathf.FloorToInt(Research.Mine.data) : -1;
            int need = Notices.ImportantCount;

            // The hash combines every input the bar shows, plus _layoutVersion, so a layout change
            // also forces a rebuild while an unchanged frame returns early.
            var sig = new HashCode();
            sig.Add(Current?.id);
            sig.Add(prog != null ? prog.level : 0);
            sig.Add(prog != null ? prog.xp : 0);
            sig.Add(scrap);
            sig.Add(skillPts);
            sig.Add(attrPts);
            sig.Add(data);
            sig.Add(need);
            sig.Add(RunReady);
            sig.Add(_layoutVersion);
            int hash = sig.ToHashCode();
            if (hash == _ctxSig) return;
            _ctxSig = hash;

            _ctxItems.Clear();
            if (Current == null || prog == null)
            {
                // Without a class or progress, the bar shows "No class" during a run and
                // "Loading..." otherwise, with the level, XP and bar fill cleared.
                _ctxClass = RunReady ? "No class" : "Loading...";
                _ctxLevel = _ctxXp = "";
                _ctxXpFrac = 0f;
                _ctxClassCol = TextSecondary;
            }
            else
            {
                _ctxClass = Current.name;
                _ctxClassCol = ParseColor(Current.color);
                _ctxLevel = $"Lv {prog.level}";
                bool max = prog.level >= Leveling.MaxLevel;
                // toNext is at least 1, so the division is safe. Example: 150 XP of 500 needed
                // gives 0.3, shown as "30% to Lv" followed by the next level.
                int toNext = max ? 1 : Mathf.Max(1, Leveling.XpToNext(prog.level));
                _ctxXpFrac = max ? 1f : Mathf.Clamp01((float)prog.xp / toNext);
                _ctxXp = max ? "Max level" : $"{Mathf.RoundToInt(_ctxXpFrac * 100f)}% to Lv {prog.level + 1}";
            }

            if (RunReady)
            {
                // Each item pairs its text with the tab it stands for. Items are added only during
                // a run, and Data only when research is on, since data is -1 otherwise.
                _ctxItems.Add(($"{Scrap.Short} <b>{scrap:N0}</b>", "Shop"));
                _ctxItems.Add(($"Skill pts <b>{skillPts}</b>", "Class"));
                _ctxItems.Add(($"Attribute pts <b>{attrPts}</b>", "Attributes"));
                if (data >= 0)
                    _ctxItems.Add(($"Data <b>{data:N0}</b>", "Research"));
            }
            _ctxNeed = need;
        }
    }
}
