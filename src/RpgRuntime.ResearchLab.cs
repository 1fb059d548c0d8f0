/*
 * Runs the research lab each frame and draws its menu. TickResearch applies a delayed health cut,
 * advances research progress every two seconds, lets the host tick the sample pool, outlines
 * nearby samples, and aims and fires the cart winch. The tab gives each branch its own column,
 * with prerequisite wires and a detail pane. The tree layout is cached by pane size and font
 * settings, and the detail pane by a hash signature. Data awards add up per level index for the
 * end-of-level line, haggle multipliers reset whenever the level index changes, and class colours
 * are cached per class id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private void TickResearch(PlayerAvatar local)
        {
            // The Ascension revive: a one-time health cut shortly after the revive.
            if (_ascReviveAt > 0f && Time.time >= _ascReviveAt)
            {
                // Cleared to -1 before any checks, so the cut is tried once even if the player is
                // dead or nothing needs cutting, and the > 0 test stays false until _ascReviveAt
                // is set again.
                _ascReviveAt = -1f;
                if (local != null && local.playerHealth != null && Game.IsAlive(local))
                {
                    var h = Game.Health(local.playerHealth);
                    // Keeps 75% of current health, rounded, but never below 1. For example, 40
                    // health becomes 30, while 1 health stays 1, which the next test skips because
                    // it is not below 1.
                    var held = Mathf.Max(1, Mathf.RoundToInt(h * 0.75f));
                    if (held < h)
                    {
                        // Sets the lowered health directly rather than through the healing path.
                        SetHealthDirect(local, held);       // Direct or it routes back through the incoming-healing curse
                        Toast("Ascension: Slow Recovery", new Color(0.8f, 0.6f, 1f), 3f);
                    }
                }
            }

            if (!Research.On) return;                       // the feature is off: nothing below ticks or draws

            TickResearchE(local);
            TickResearchX(local);
            TickResearchC(local);

            // Every 2 s (wall clock) the count projects tick.
            var t = Time.unscaledTime;
            // _nextResearchTick is set from the current time rather than incremented, so a long
            // stall produces one tick, not a burst of missed ones.
            if (t >= _nextResearchTick)
            {
                _nextResearchTick = t + 2f;
                Research.TickProgress();
            }

            // Host only: the research sample pool.
            if (Game.IsMaster()) ResearchSamples.HostTick();

            // With no avatar, outside a level, or when dead, the aimed cart is dropped so the
            // prompt and the reel never act on a stale target. Everything below assumes a live
            // local avatar.
            if (local == null || !Game.InLevel() || !Game.IsAlive(local))
            {
                _winchCart = null;
                return;
            }

            // Outline the unrecovered samples within 25 m with Sample Scanner (or as the appraiser), 10 m otherwise.
            if (ResearchSamples.Live.Count > 0 && t >= _nextScannerPing)
            {
                // Samples are re-marked once a second under a key built from each instance id, so
                // repeated pings use the same key for the same sample.
                _nextScannerPing = t + 1f;
                // The distance test compares squared values, so no square root is needed. With the
                // 10 m fallback, a sample passes when its squared distance is at most 100.
                var range = Research.Has("sample_scanner") || CurrentId == "appraiser" ? 25f : 10f;
                foreach (var v in ResearchSamples.Live)
                    if (v != null && (v.transform.position - local.transform.position).sqrMagnitude <= range * range)
                        AddWorldMark("sample:" + v.GetInstanceID(), v.transform.position + Vector3.up * 0.8f, "RESEARCH SAMPLE", ResTeal, 1.3f);
            }

            if (Research.Has("cart_winch"))
            {
                // The winch re-aims four times a second; between looks, _winchCart keeps the last
                // cart found.
                if (Time.time >= _nextWinchLook)
                {
                    _nextWinchLook = Time.time + 0.25f;
                    _winchCart = null;
                    var cam = Camera.main;
                    // Casts 11 m from the main camera along its view, on all layers, ignoring
                    // triggers, and never while the player is holding something.
                    if (cam != null && !Game.IsHoldingSomething() &&
                        Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 11f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        // GetComponentInParent lets a hit on any child collider of a cart resolve
                        // to the cart itself.
                        var c = hit.collider != null ? hit.collider.GetComponentInParent<PhysGrabCart>() : null;
                        var d = c != null ? Vector3.Distance(c.transform.position, local.transform.position) : 0f;
                        // The distance is measured from the avatar, not the camera, and only carts
                        // 3 to 10 m away qualify. A cart at 2 m or 10.5 m leaves _winchCart null.
                        if (c != null && d >= 3f && d <= 10f) _winchCart = c;
                    }
                }
                bool held = false;
                // Any exception from the input query is swallowed and leaves held false.
                try { held = _winchCart != null && !_menuOpen && SemiFunc.InputHold(InputKey.Interact); } catch { }
                // While the key is held, a pull is sent at most every 0.25 s instead of every
                // frame.
                if (held && Time.time - _winchSentAt >= 0.25f)
                {
                    _winchSentAt = Time.time;
                    var vr = Elites.ViewId(_winchCart);
                    // The host or a single player applies the pull locally. A client sends it with
                    // the cart's view id, and nothing is sent when that id is 0.
                    if (Game.IsMaster() || !Game.IsMultiplayer()) ClassHost.Instance?.HostWinchLocal(local, _winchCart);
                    else if (vr != 0) Net.SendClassAction(ClassHost.Act.CartWinch, local.transform.position, Array.Empty<float>(), vr);
                }
            }
            else _winchCart = null;
        }

        private void DrawResearchPrompts(float vw, float vh)
        {
            // Draws only on repaint events and only while the menu is closed.
            if (Event.current.type != EventType.Repaint || _menuOpen) return;
            if (_winchCart != null && Research.Has("cart_winch"))
            {
                var wt = "[Hold " + InteractKey() + "] Reel in cart";
                // Centred across the full width, placed at 60% of the view height plus 1.6 line
                // heights.
                var wl = LineH(_smallCenter) + 2f;
                ShadowLabel(new Rect(0f, vh * 0.6f + wl * 1.6f, vw, wl), wt, _smallCenter, TextMain, 1f);
            }
        }

        public void OnResearchFinished(ResearchDef d)
        {
            if (d == null) return;
            // Uses "research" as the popup key.
            Notify(PopupKind.Other, "Research finished: " + d.name + " - " + d.unlock,
                ResTeal, "research");
            // Poked after the popup, since a finished project can also change the notices built in
            // ProvideResearchNotices.
            Notices.Poke();
        }

        /// <summary>Once, when a run level's results show: the Data it earned plus how many samples it left behind.</summary>
        private void ResearchLevelEndLine()
        {
            if (!Research.On) return;
            // Data counts only if it was earned for the current level index; a total left over
            // from an earlier level reads as 0.
            var earned = _resLevelFor == RunInfo.LevelIndex ? _resLevelData : 0f;
            var left = ResearchSamples.Left;
            // With nothing earned and nothing left behind there is no line. With +12 earned and 1
            // sample left, the line reads "Level research: +12 Data (N now) · 1 sample left
            // behind".
            if (earned <= 0f && left <= 0) return;
            var s = string.Format("Level research: +{0:0} Data ({1} now){2}", earned, Mathf.FloorToInt(Research.Mine.data),
                left > 0 ? string.Format(" · {0} sample{1} left behind", left, left == 1 ? "" : "s") : "");
            Notify(PopupKind.Currency, s, ResTeal, "researchlevel");
            Plugin.Log.LogInfo("[research] " + s);
        }

        public void OnResearchData(float amount, string reason)
        {
            if (_resLevelFor != RunInfo.LevelIndex)         // first award of a new run/level: a fresh count
            {
                _resLevelFor = RunInfo.LevelIndex;
                _resLevelData = 0f;
            }
            // Adds the amount unchecked; the per-level total is only ever reset by the index
            // change above.
            _resLevelData += amount;
            Notify(PopupKind.Currency, string.Format("+{0:0} Research Data ({1})", amount, reason),
                ResTeal, "researchdata");
            Notices.Poke();
        }

        private void ProvideResearchNotices(List<ActionNotice> into)
        {
            if (!Research.On) return;
            var r = Research.Mine;
            // All unseen finished projects share one notice. Its id comes from the first one, and
            // its title counts them once there are two or more.
            if (r.unseen.Count > 0)
            {
                var d0 = Research.Def(r.unseen[0]);
                into.Add(new ActionNotice
                {
                    Id = "research.done." + r.unseen[0],
                    Title = r.unseen.Count > 1 ? r.unseen.Count + " research projects finished" : "Research finished: " + (d0 != null ? d0.name : null),
                    Tab = "Research", Anchor = "research", Kind = NoticeKind.Minor, Short = "RESEARCH",
                });
            }
            // The "research.start" notice appears at most once, and only when a lab slot is free;
            // the loop stops at the first startable project.
            if (r.active.Count < Research.Slots)
                foreach (var d in Research.File.projects)
                    if (Research.CanStart(d, out _))
                    { into.Add(new ActionNotice
                    {
                        Id = "research.start", Title = "Enough Data to start research", Short = "DATA",
                        Tab = "Research", Anchor = "research", Kind = NoticeKind.Minor,
                    }); break; }
        }

        private void DrawResearchTab(Rect area)
        {
            var r = Research.Mine;
            // Opening the tab marks every finished project as seen, unless _probeOn is set. This
            // runs before the Research.On check, so it also clears when research is off.
            if (r.unseen.Count > 0 && !_probeOn) { r.unseen.Clear(); Account.MarkDirty(); Notices.Poke(); }
            if (!Research.On)
            {
                EmptyState(area, "crate", "Research is off",
                    "The host has turned research off in this lobby. Your Data and finished projects are kept for lobbies that have it on.");
                return;
            }
            float y = area.y;
            var sub = "<color=#9a9ca0>Lab slots " + r.active.Count + "/" + Research.Slots +
                      "  ·  " + r.done.Count + "/" + Research.File.projects.Length + " done  ·  " +
                      "Kept across runs  ·  One dot: Personal, three: " + LobbyWord() + "</color>";
            var sh = TextH(sub, _small, area.width);
            Label(new Rect(area.x, y, area.width, sh + 2f), sub, _small); y += sh + 4f;

            // One bar per active project. Its fill is progress over need, with need at least 1 so
            // a zero never divides; 2 of 5 levels fills 40% of the width.
            foreach (var a in r.active)
            {
                var d = Research.Def(a.id);
                if (d == null) continue;
                var b = new Rect(area.x, y, area.width, BtnH);
                Fill(b, new Color(0f, 0f, 0f, 0.35f));
                Fill(new Rect(b.x, b.yMax - 4f, b.width * Mathf.Clamp01(a.progress / (float)Mathf.Max(1, a.need)), 4f), ResTeal);
                Label(new Rect(b.x + PadIn, b.y + (BtnH - LineH(_smallLine)) / 2f, b.width - 24f, LineH(_smallLine) + 2f),
                    "<b>RESEARCHING:</b> " + d.name + "  <color=#40f2d9>" + a.progress + "/" + a.need + " levels</color>" +
                    "  <color=#9a9ca0>· " + d.unlock + "</color>", _smallLine);
                y += BtnH + 4f;
            }

            // Offered only inside a level once the project is done. The request is always sent as
            // a class action, whoever hosts.
            if (Research.Has("recall_beacon") && Game.InLevel())
            {
                if (Btn(new Rect(area.x, y, Mathf.Min(area.width, 420f * _fontMul), BtnH),
                    "Recall Beacon: call an empty cart", true))
                {
                    var l = Game.LocalPlayer();
                    if (l != null) Net.SendClassAction(ClassHost.Act.RecallCart, l.transform.position, Array.Empty<float>());
                }
                y += BtnH + 4f;
            }

            // Each section returns the next free y, so the order of these calls sets their
            // vertical order.
            y = DrawResearchToolsX(area, y);
            y = DrawResearchTabC(area, y);
            y += 4f;

            DrawResearchTree(new Rect(area.x, y, area.width, area.yMax - y));

            // The detail pane is requested every draw, but ResearchDetail rebuilds it only when
            // its signature changes.
            ShowDetail(ResearchDetail());
            var sel = Research.Def(_resSel);
            if (sel != null)
            {
                var st = Research.StateOf(sel);
                // An active project offers Cancel. Locked and available ones offer Start, enabled
                // only when CanStart passes, with why as the reason.
                if (st == Research.Status.Active)
                    BarAct("Cancel (half back)", BtnKind.Danger, true, () => AskCancelResearch(sel));
                else if (st != Research.Status.Done && st != Research.Status.InDev)
                    BarAct("Start research", BtnKind.Primary, Research.CanStart(sel, out var why), () => AskStartResearch(sel), false, why);
            }
            BarNote(Research.Slots + " lab slot" + (Research.Slots == 1 ? "" : "s") +
                    (Research.Slots == 1 ? " · Parallel Lab adds a second" : ""));
        }

        /// <summary>
        /// Built once per branch id and reused from _resCols. It sorts by tier, then by position in
        /// the project file, because List.Sort is not stable and the index tiebreak keeps file
        /// order.
        /// </summary>
        private List<ResearchDef> ResColumn(string branch)
        {
            if (_resCols.TryGetValue(branch, out var list)) return list;
            list = new List<ResearchDef>();
            foreach (var d in Research.File.projects) if (d.branch == branch) list.Add(d);
            list.Sort((a, b) => a.tier != b.tier ? a.tier.CompareTo(b.tier)
                : Array.IndexOf(Research.File.projects, a).CompareTo(Array.IndexOf(Research.File.projects, b)));
            _resCols[branch] = list;
            return list;
        }

        // The roomiest row layout that fits the pane without scrolling; when none fits, the tree scrolls.
        private ResLayout LayoutResearch(Rect r, int rows)
        {
            // The cache key combines rounded pane size, row count, font multiplier and
            // _builtStyle, and any change to these rebuilds the layout.
            var key = r.width.ToString("0") + "|" + r.height.ToString("0") + "|" + rows + "|" + _fontMul.ToString("0.00") + "|" + _builtStyle;
            if (_resL.Key == key) return _resL;
            var line = LineH(_smallLine);
            // Header height is the branch title line plus 4 px for the rule under it and 2 px of
            // margin.
            var hdr = LineH(_bodyB) + 4f + 2f;
            var avail = r.height - hdr;
            var L = new ResLayout { Key = key };
            // Pad and gap shrink together.
            foreach (var s in new[] { (9f, 10f), (7f, 8f), (6f, 6f), (5f, 4f), (4f, 3f), (3f, 2f) })
            {
                // Example: with a 20 px line, 5 rows and 200 px available, (9,10) needs 230 and
                // (7,8) needs 202, while (6,6) needs 184 and fits.
                var rh = line + 2f * s.Item1;
                if (rows * rh + (rows - 1) * s.Item2 <= avail)
                {
                    // Spare height goes to the gaps, capped at 22 px.
                    L.RowH = rh;
                    // In that example, the 16 spare pixels spread over 4 gaps give a gap of 10. A
                    // single row has no gaps, so nothing is divided.
                    L.Gap = rows > 1 ? Mathf.Min(s.Item2 + (avail - rows * rh - (rows - 1) * s.Item2) / (rows - 1), 22f) : s.Item2;
                    L.Pad = s.Item1;
                    L.Scroll = false;
                    L.ContentH = r.height;
                    _resL = L;
                    return L;
                }
            }
            L.Pad = 4f;                                     // scrolling: tight rows
            L.RowH = line + 8f;
            L.Gap = 4f;
            L.Scroll = true;
            // Content height covers the header, every row and gap, and an 8 px bottom margin.
            L.ContentH = hdr + rows * L.RowH + (rows - 1) * L.Gap + 8f;
            _resL = L;
            return L;
        }

        private void DrawResearchTree(Rect r)
        {
            var branches = Research.File.branches;
            // At least 1, so the column width never divides by zero when the file has no branches.
            var n = Mathf.Max(1, branches.Length);
            var rows = 1;
            // Every column shares the height of the tallest one, so the same row index lines up
            // across branches.
            foreach (var br in branches) rows = Mathf.Max(rows, ResColumn(br.id).Count);
            var L = LayoutResearch(r, rows);                // a column taller than the pane scrolls
            var hdr = LineH(_bodyB) + 4f + 2f;
            var viewX = r.x;
            var viewY = r.y;
            var viewW = r.width;
            if (L.Scroll)
            {
                // Runs only when the selection changes, so manual scrolling is not pulled back
                // every frame. Row positions are in content coordinates, and a 4 px margin is
                // kept.
                if (_resSel != _resScrolledTo)              // a freshly selected project is scrolled into view
                {
                    _resScrolledTo = _resSel;
                    var sd = Research.Def(_resSel);
                    if (sd != null)
                    {
                        var i = ResColumn(sd.branch).IndexOf(sd);
                        var top = hdr + i * (L.RowH + L.Gap);
                        var bot = top + L.RowH;
                        if (top < _resScroll.y) _resScroll.y = top - 4f;
                        else if (bot > _resScroll.y + r.height) _resScroll.y = bot - r.height + 4f;
                    }
                }
                // Inside the scroll view, drawing is relative to the content origin, so the view
                // origin becomes 0,0 and the width becomes the scroll width.
                _resScroll = BeginScroll(ScrollResearch, r, _resScroll, new Rect(0f, 0f, ScrollW(r), L.ContentH));
                viewX = 0f;
                viewY = 0f;
                viewW = ScrollW(r);
            }
            // Columns share the width equally, with 16 px gutters between them.
            var colW = (viewW - (n - 1) * 16f) / n;
            var bd = 5f;                                    // branch-wire slots, one lane apiece on each row's left
            // The indent reserves three wire lanes plus 6 px, so wires run left of the row boxes.
            var indent = 3 * bd + 6f;
            for (var bi = 0; bi < n; bi++)
            {
                var x = viewX + bi * (colW + 16f);
                ShadowLabel(new Rect(x, viewY, colW, LineH(_bodyB) + 2f), branches[bi].name.ToUpperInvariant(),
                    _bodyB, Accent, 1f);
                Fill(new Rect(x, viewY + LineH(_bodyB) + 1f, colW, 2f), new Color(Accent.r, Accent.g, Accent.b, 0.4f));
                var col = ResColumn(branches[bi].id);
                var top = viewY + hdr;
                Rect Row(int k) => new Rect(x + indent, top + k * (L.RowH + L.Gap), colW - indent, L.RowH);
                for (var ri = 0; ri < col.Count; ri++)
                    foreach (var rq in col[ri].requires)
                    {
                        if (rq == "*") continue;
                        // Requirements separated by | are alternatives, and each gets its own
                        // wire. Only prerequisites in the same column and above the row are drawn,
                        // so other requirements get no wire.
                        var alts = rq.Split('|');
                        for (var a = 0; a < alts.Length; a++)
                        {
                            var alt = alts[a];
                            var pj = col.FindIndex(q => q.id == alt);
                            if (pj < 0 || pj >= ri) continue;
                            var ra = Row(pj);
                            var rb = Row(ri);
                            var wire = Research.Done(alt) ? ResTeal : new Color(1f, 1f, 1f, 0.22f);
                            // The lane is the parent row modulo 3, so parents in neighbouring rows
                            // use different lanes; a parent on row 4 uses lane 1, at x + 7.
                            var vx = x + 2f + pj % 3 * bd;
                            var ay = ra.center.y;
                            var by = rb.center.y;
                            // Three segments: from the lane to the parent's left edge, down the
                            // lane, then into the child's left edge.
                            Fill(new Rect(vx, ay - 1f, ra.x - vx, 2f), wire);
                            Fill(new Rect(vx, ay - 1f, 2f, by - ay + 2f), wire);
                            Fill(new Rect(vx, by - 1f, rb.x - vx, 2f), wire);
                        }
                    }
                // Nodes are drawn after all wires, so the boxes cover the wire ends.
                for (var ri = 0; ri < col.Count; ri++) DrawResearchNode(Row(ri), col[ri], L);
            }
            if (L.Scroll) EndScroll();
        }

        private void DrawResearchNode(Rect r, ResearchDef d, ResLayout L)
        {
            var st = Research.StateOf(d);
            var sel = _resSel == d.id;
            var indev = st == Research.Status.InDev;
            var hover = Hover(r);
            // The 0.001 tolerance keeps float rounding from blocking an exact payment.
            var canPay = Research.Mine.data + 0.001f >= Research.Cost(d);
            var frame = st == Research.Status.Done ? ResTeal : st == Research.Status.Active ? ResActive :
                        st == Research.Status.Available ? Accent : ResLocked;
            // In-development rows draw faded.
            var rowA = GUI.color;
            // Fades by scaling the current alpha; the finally block restores GUI.color even if
            // drawing throws.
            if (indev) GUI.color = new Color(rowA.r, rowA.g, rowA.b, rowA.a * 0.55f);
            try
            {
                Box(r, sel, hover && !indev, st == Research.Status.Locked || indev); if (!indev) Fill(new Rect(r.x, r.y, 3f, r.height), frame);
                if (st == Research.Status.Done) Fill(new Rect(r.x + 3f, r.y, r.width - 3f, r.height), new Color(frame.r, frame.g, frame.b, 0.12f));
                if (sel) Border(r, Accent, 2f);
                var right = st == Research.Status.Done ? "DONE" : st == Research.Status.Active ? "IN PROGRESS" :
                            indev ? "SOON" : st == Research.Status.Available ? Research.Cost(d) + " · " + Research.Levels(d) + " LV" : "LOCKED";
                // An available project's badge turns reddish when the Data on hand can't cover its
                // cost.
                var rc = st == Research.Status.Available ? (canPay ? ResTeal : new Color(1f, 0.6f, 0.55f)) : frame;
                var rs = LineH(_smallLine);
                var rw = TextW(right, _smallLine) + 12f;
                // The badge is right-aligned inside the row padding and centred vertically.
                var badge = new Rect(r.xMax - L.Pad - rw, r.y + (r.height - rs - 2f) / 2f, rw, rs + 2f);
                Fill(badge, new Color(rc.r, rc.g, rc.b, indev ? 0.10f : 0.18f));
                Label(new Rect(badge.x + 6f, badge.y, rw - 8f, rs + 2f),
                    "<color=#" + ColorUtility.ToHtmlStringRGB(rc) + ">" + right + "</color>", _smallLine);
                // Personal vs lobby-wide: one dot or three, with a tooltip naming which.
                var pip = Mathf.Round(rs * 0.42f);
                var lob = d.scope == "lobby";
                var pw = lob ? pip * 3f + 4f : pip;
                var pr = new Rect(badge.x - 8f - pw, r.y + (r.height - pip) / 2f, pw, pip);
                var pa = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, pa.a * 0.75f);
                if (lob) for (var k = 0; k < 3; k++) GUI.DrawTexture(new Rect(pr.x + k * (pip + 2f), pr.y, pip, pip), Disc());
                else GUI.DrawTexture(pr, Disc());
                GUI.color = pa;
                var ht = new Rect(pr.x - 4f, r.y, pr.width + 8f, r.height);
                // The tooltip is set only on repaint while the mouse is over the pips, and never
                // in pad mode.
                if (!_padMode && ht.Contains(Event.current.mousePosition) && Event.current.type == EventType.Repaint)
                    SetTip(ht, lob ? LobbyWord().ToUpperInvariant() : "PERSONAL",
                        lob ? ScopeLobbyText() : "Only for you, in any lobby you play in.");
                var nx = r.x + 9f;
                var nw = pr.x - 6f - nx;
                var name = "<color=#9a9ca0>T" + d.tier + "</color>  <b>" + d.name + "</b>";
                // When the rich name is too wide, a tag-free version is fitted to the width,
                // cached under a key of the id and the width.
                if (TextW(name, _smallLine) > nw) name = FitWidth("rn|" + d.id + nw.ToString("0"),
                    "T" + d.tier + "  " + d.name, _smallLine, nw);
                Label(new Rect(nx, r.y + (r.height - rs - 2f) / 2f, nw, rs + 2f), name, _smallLine);
            }
            finally { GUI.color = rowA; }
            // A click or pad focus selects the node. While nothing is selected, the first
            // available node drawn claims the selection.
            if (Clicked(r)) { _resSel = d.id; MenuSound(UiSound.Tick); }
            if (_padMode && IsFocused(r)) _resSel = d.id;
            if (_resSel == "" && st == Research.Status.Available) _resSel = d.id;
            if (st == Research.Status.Available || st == Research.Status.Done) NoticeHighlight("research", r, r);
        }

        private static string LobbyWord()
        {
            return Plugin.Cfg.ResearchLobby.Value == ResearchLobbyRule.Anyone ? "Lobby-wide (anyone's counts)" : "Lobby-wide (host decides)";
        }

        private static string ScopeLobbyText()
        {
            return "Works for everyone in the lobby once the host has it" +
                   (Plugin.Cfg.ResearchLobby.Value == ResearchLobbyRule.Anyone
                       ? " (in this lobby: once anyone has it)."
                       : ". Your own counts when you host.");
        }

        // Pure lookup, cached by identity + dynamic state so repaint does not rebuild every frame ; rebuilt only on change.
        private DetailInfo ResearchDetail()
        {
            // Always returns the same _resDetail object and rebuilds it in place.
            var info = _resDetail;
            var d = Research.Def(_resSel);
            if (d == null)
            {
                // Resets to the empty prompt only when a project was last shown or the prompt was
                // never set. MinValue makes the next selection rebuild.
                if (info.Name != "" || info.EmptyTitle == "") { info.Begin(""); info.EmptyTitle = "Select a project"; info.EmptyText = "What it unlocks, what it costs and what it needs show here."; }
                _resDetailSig = int.MinValue;
                return info;
            }
            var st = Research.StateOf(d);
            var can = Research.CanStart(d, out var why);
            var cache = Research.Mine;
            unchecked
            {
                var sh = new HashCode();
                // The signature covers everything shown below. Data is floored, so fractional
                // gains don't force a rebuild, and _layoutVersion catches layout changes.
                sh.Add(d.id); sh.Add((int)st); sh.Add(can); sh.Add(why);
                sh.Add(Mathf.FloorToInt(cache.data)); sh.Add(Research.Slots); sh.Add(cache.active.Count);
                foreach (var a in cache.active) { sh.Add(a.id); sh.Add(a.progress); }
                sh.Add(Research.Lobby(d.id));
                sh.Add(_layoutVersion);
                var sig = sh.ToHashCode();
                // A cleared Name forces a rebuild even when the signature matches.
                if (sig == _resDetailSig && info.Name != "") return info;
                _resDetailSig = sig;
            }
            info.Begin(_resDetailSig.ToString());
            var lobby = d.scope == "lobby";
            info.Type = Research.BranchName(d.branch) + " · Tier " + d.tier + " · " + (lobby ? LobbyWord() : "Personal");
            info.Name = d.name;
            switch (st)
            {
                case Research.Status.Done: info.Status.Add((UiStatus.Maxed, "Done")); break;
                case Research.Status.Active:
                {
                    var prog = "";
                    foreach (var a in cache.active) if (a.id == d.id) prog = " " + a.progress + "/" + a.need;
                    info.Status.Add((UiStatus.Pending, "In progress" + prog)); break;
                }
                case Research.Status.InDev: info.Status.Add((UiStatus.InDev, "")); break;
                case Research.Status.Locked: info.Status.Add((UiStatus.Locked, "")); break;
                // The remaining state is Available, shown as locked with a reason when CanStart
                // fails.
                default: info.Status.Add(can ? (UiStatus.Available, "") : (UiStatus.Locked, "Can't start yet")); break;
            }
            info.Status.Add((UiStatus.Selected, lobby ? "Lobby-wide" : "Personal"));
            if (st == Research.Status.Done) info.Now = d.unlock + (lobby && Research.Lobby(d.id) ? "\n<color=#9a9ca0>Active in this lobby.</color>" : "");
            else { info.Now = "Not researched yet."; info.NextNote = d.unlock; }
            // Called only for its reason text, which is shown only while the project is locked.
            Research.Unlocked(d, out var shy);
            var prereq = st == Research.Status.Locked && shy != "" ? "Requires " + shy + ".\n" : "";
            var cost = prereq + (Research.Cost(d) + " Data (you have " + Mathf.FloorToInt(cache.data) + ")") +
                       " · takes " + Research.Levels(d) + " levels cleared, in any run";
            var gate = st == Research.Status.Available && !can && why != "" ? "\n<color=#ff9a8a>" + why + "</color>" :
                       st == Research.Status.InDev ? "\n<color=#ffd75a>Coming in a later update.</color>" : "";
            info.Needs = st == Research.Status.Done ? "" : cost + gate;
            if (st == Research.Status.Active) info.Act("Cancel (half back)", BtnKind.Danger, true, () => AskCancelResearch(d));
            else if (st != Research.Status.Done && st != Research.Status.InDev) info.Act("Start research", BtnKind.Primary, can, () => AskStartResearch(d), why);
            return info;
        }

        private void AskStartResearch(ResearchDef d)
        {
            AskConfirm("START " + d.name.ToUpperInvariant() + "?",
                d.unlock + "\n\nCosts " + Research.Cost(d) + " Data now (" + Mathf.FloorToInt(Research.Mine.data) +
                " available) and finishes after " + Research.Levels(d) + " levels cleared, in any run.",
                "Start", () =>
                {
                    if (Research.Start(d))
                    {
                        Toast("Researching " + d.name, ResTeal, 3f);
                        MenuSound(UiSound.Confirm);
                    }
                    else MenuSound(UiSound.Error);
                });
        }

        private void AskCancelResearch(ResearchDef d)
        {
            AskConfirm("CANCEL " + d.name.ToUpperInvariant() + "?",
                "You get " + (Research.Cost(d) / 2) + " Data back and its progress is lost.",
                "Cancel it", () => { Research.Cancel(d.id); MenuSound(UiSound.Back); });
        }

        public void OnHaggled(string key, float mult)
        {
            // A multiplier of zero or less means this visit was already haggled; nothing is stored
            // or repriced.
            if (mult <= 0f)
            {
                Toast("You've already haggled this visit", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            // Reprices unsold stock with this key, rounded and never below 1. A price of 10 times
            // 0.75 gives 7.5, which rounds to 8, and 10 times 1.1 gives 11.
            _haggled[key] = mult;
            foreach (var e in _store.Data.shopStock)
                if (e.key == key && !e.sold) e.price = Mathf.Max(1, Mathf.RoundToInt(e.price * mult));
            // The toast text is fixed and takes any multiplier below 1 as a discount.
            Toast(mult < 1f ? "Haggled: 25% off!" : "Haggling backfired: 10% more",
                mult < 1f ? new Color(0.45f, 1f, 0.5f) : new Color(1f, 0.6f, 0.5f), 3f);
            MenuSound(mult < 1f ? UiSound.Confirm : UiSound.Error);
        }

        private float HaggleMult(string key)
        {
            // _haggled is cleared the first time it is read in a new level, so stored multipliers
            // last one level index.
            if (_haggleLevel != RunInfo.LevelIndex) { _haggleLevel = RunInfo.LevelIndex; _haggled.Clear(); }
            return _haggled.TryGetValue(key, out var m) ? m : 1f;
        }

        /// <summary>
        /// HaggleMult("") is called only for its reset, so an entry from an earlier level never
        /// counts.
        /// </summary>
        private bool HaggledThisVisit { get { HaggleMult(""); return _haggled.Count > 0; } }

        public bool ChoosingClass =>
            _menuOpen && Current == null && _tab >= 0 && _tab < TabNames.Length && TabNames[_tab] == "Class";

        private Color ClassReadable(string cls)
        {
            // Cached per class id. An unknown class falls back to TextMain, and that fallback is
            // cached too.
            if (_readableClass.TryGetValue(cls, out var c)) return c;
            var def = Plugin.Db.Get(cls);
            // The class colour is adjusted against a near-black background, with 4.5 as the ratio
            // argument.
            c = def != null ? ClassTheme.Readable(ParseColor(def.color), new Color(0.05f, 0.05f, 0.06f), 4.5f) : TextMain;
            _readableClass[cls] = c;
            return c;
        }

        private static string ClassName(string cls)
        {
            return Plugin.Db.Get(cls)?.name ?? "";
        }

        private bool RosterVisible()
        {
            // Never shown while the config is off, a menu or dialog is open, or the game is
            // loading.
            if (!Plugin.Cfg.LobbyRoster.Value || _menuOpen || _dialogOpen || Game.IsLoading()) return false;
            // In the lobby menu, the roster needs the hint page or a lobby-only page.
            if (Game.InLobbyMenu()) return _hintPageOk || Game.LobbyPageOnly();
            // Elsewhere, it shows only in the shop level with RosterInShop on and the vanilla page
            // down.
            return Plugin.Cfg.RosterInShop.Value && Game.InShopLevel() && !VanillaPageUp();
        }
    }
}
