/*
 * Draws the menu's screen-space pieces with Unity IMGUI, placing every rect by hand from measured
 * text widths on each GUI event. The context bar and detail panel draw from cached fields (the
 * _ctx values refreshed first, _detailShown, _tabDetail), and DetailBody both measures and draws
 * so layout and scrolling agree. Actions for the shared bar are queued with BarAct into _barActs
 * from a reused pool, then placed by DrawActionBar. Steppers pair two ArrowBtn controls, whose
 * hold-repeat is tracked through _holdKey and bracketed by HoldEvents, with a typed-entry field
 * whose state lives in the _numEdit fields and receives keys through NumEditKey. Vote cards and
 * options come from pools reset per build, and VoteSig folds everything they show into one hash so
 * any change can trigger a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>Screen-space layout: the context bar, the detail panel, the action bar, steppers and vote cards.</summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lays the strip out left to right, with pad as the running x: class chip, optional XP bar
        /// and text, then jump items. The "need you" chip is anchored to the right edge instead.
        /// RefreshContextBar runs first so the cached _ctx fields are current for this event.
        /// </summary>
        void DrawContextBar(Rect r)
        {
            RefreshContextBar();
            var pal = ClassTheme.Cur;
            Fill(r, pal.PanelDim);
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), pal.Line);
            float lh = LineH(_smallLine);
            // Centres one small line vertically in the strip, raised by one pixel.
            float ty = r.y + (r.height - lh) / 2 - 1;
            float pad = r.x + 16;

            float icon = Mathf.Round(lh * 0.8f);
            float clsW = TextW(_ctxClass, _metaB);
            float lvlW = TextW(_ctxLevel, _smallLine);
            // The rect spans icon, 4px gap, class name, 8px gap and level text, so the whole group
            // is a single jump target for the Class tab.
            var classR = new Rect(pad, r.y, icon + 4 + clsW + 8 + lvlW, r.height);
            StatusIcon(new Rect(pad, r.y + (r.height - icon) / 2, icon, icon), UiStatus.Selected, _ctxClassCol);
            ShadowLabel(new Rect(pad + icon + 4, ty, clsW + 2, lh + 2), _ctxClass, _metaB, TextMain, 1f);
            Label(new Rect(pad + icon + 4 + clsW + 8, ty, lvlW + 2, lh + 2), _ctxLevel, _smallLine);
            CtxJump(classR, "Class");
            pad = classR.xMax + 16;

            // An empty XP string hides both the bar and its text.
            if (_ctxXp != "")
            {
                // The bar is 9% of the strip's width, capped at 140: a 1200-wide strip gets 108, a
                // 2000-wide one gets 140.
                float barW = Mathf.Min(140f, r.width * 0.09f);
                Fill(new Rect(pad, r.center.y - 2, barW, 4), pal.PanelHi);
                // The filled part is barW scaled by _ctxXpFrac, drawn over the PanelHi track.
                Fill(new Rect(pad, r.center.y - 2, barW * _ctxXpFrac, 4), Accent);
                pad += barW + 8;
                float w = TextW(_ctxXp, _smallLine);
                Label(new Rect(pad, ty, w + 2, lh + 2), _ctxXp, _smallLine);
                pad += w + S4;
            }

            // right is the limit the left-growing items may not cross; the chip below moves it
            // inward.
            float right = r.xMax - 16;
            if (_ctxNeed > 0)
            {
                string text = "<b>" + _ctxNeed + "</b> need you";
                float w = TextW(text, _smallLine);
                var chip = new Rect(right - w - icon - 4, r.y, w + icon + 4, r.height);
                StatusIcon(new Rect(chip.x, r.y + (r.height - icon) / 2, icon, icon), UiStatus.Pending);
                Label(new Rect(chip.x + icon + 4, ty, w + 2, lh + 2), text, _smallLine);
                if (Clicked(chip))
                {
                    // Nothing happens when there is no notice or its tab is not in TabNames, since
                    // ti is then -1.
                    var n = NoticeToOpen();
                    int ti = n != null ? Array.IndexOf(TabNames, n.Tab) : -1;
                    if (ti >= 0)
                    {
                        SwitchTabTo(ti);
                        FocusNotice(n);
                    }
                }
                right = chip.x - 16;
            }

            // The loop stops at the first item that would cross right, so every later item is
            // dropped, even a shorter one that would still fit.
            foreach (var (text, tab) in _ctxItems)
            {
                float w = TextW(text, _smallLine);
                if (pad + w > right) break;
                var itemR = new Rect(pad, r.y, w, r.height);
                Label(new Rect(pad, ty, w + 2, lh + 2), text, _smallLine);
                CtxJump(itemR, tab);
                pad += w + S4;
            }
        }

        /// <summary>Hover underlines a jumpable entry; clicking it jumps to the tab the entry belongs to.</summary>
        void CtxJump(Rect r, string tab)
        {
            // An unknown tab gives neither underline nor click, and the tab already shown ignores
            // both.
            int ti = Array.IndexOf(TabNames, tab);
            if (ti < 0) return;
            if (Hover(r) && ti != _tab) Fill(new Rect(r.x, r.yMax - 3, r.width, 2), Accent);
            if (Clicked(r) && ti != _tab) SwitchTabTo(ti);
        }

        /// <summary>Sets the record the middle column's detail panel shows.</summary>
        void ShowDetail(DetailInfo d) => _detailShown = d;

        /// <summary>
        /// Shows an empty state when there is no record or its name is empty, preferring the
        /// record's own empty title and text when set. A new key resets the scroll and stamps the
        /// change time before drawing.
        /// </summary>
        void DrawDetailPanel(Rect r)
        {
            var d = _detailShown;
            Box(r);
            var inner = Inset(r, PadIn);
            if (d == null || d.Name == "")
            {
                EmptyState(r, "crate",
                    d != null && d.EmptyTitle != "" ? d.EmptyTitle : "Nothing selected",
                    d != null && d.EmptyText != "" ? d.EmptyText
                        : "Point at something, or select it, to see it in full here.");
                return;
            }
            if (_detailScrollKey != d.Key)
            {
                _detailScrollKey = d.Key;
                _detailScroll = Vector2.zero;
                _detailChangedAt = Time.unscaledTime;
            }

            // The alpha multiplier is 0.25 + 0.75 × fade, so fade 0.5 draws at 0.625 of the
            // current alpha. The finally block restores GUI.color even if drawing throws, so later
            // controls are not left tinted.
            var c = GUI.color;
            float fade = DetailFade();
            if (fade < 1)
                GUI.color = new Color(c.r, c.g, c.b, c.a * (0.25f + 0.75f * fade));
            try { DrawDetailContent(r, inner, d); }
            finally { GUI.color = c; }
        }

        void DrawDetailContent(Rect r, Rect inner, DetailInfo d)
        {
            float y = inner.y;
            if (d.Type != "")
            {
                Label(new Rect(inner.x, y, inner.width, LineH(_smallLine) + 2), d.Type.ToUpperInvariant(), _smallLine);
                y += LineH(_smallLine) + 4;
            }
            string heading = d.Name.ToUpperInvariant();
            // The heading is capped at two h2 lines plus 4, so a very long name cannot push the
            // body out of the panel.
            float nameH = Mathf.Min(TextH(heading, H2Wrap, inner.width), LineH(_h2) * 2 + 4);
            ShadowLabel(new Rect(inner.x, y, inner.width, nameH + 2), heading, H2Wrap, d.NameColor ?? TextMain, 2f);
            y += nameH + 4;
            if (d.Status.Count > 0)
                y += ChipRow(new Rect(inner.x, y, inner.width, 0), d.Status) + PadIn * 2 / 3;

            Fill(new Rect(inner.x, y, inner.width, 1), ClassTheme.Cur.Line);
            y += PadIn * 2 / 3;

            // The action row sits at the bottom of the panel.
            float acts = ActionsH(d.Actions, inner.width);
            // The action row is anchored to the inner bottom. The body takes what is left above
            // it, minus a PadIn×4/3 gap when actions exist, and never goes negative.
            var ar = new Rect(inner.x, inner.yMax - acts, inner.width, acts);
            var body = new Rect(inner.x, y, inner.width, Mathf.Max(0, ar.y - (acts > 0 ? PadIn * 4 / 3 : 0) - y));

            // Measure first: if the record fits, it draws straight into the panel;
            if (DetailBody(d, 0, 0, body.width, false) <= body.height + 0.5f)
                DetailBody(d, body.x, body.y, body.width, true);
            // ...otherwise it scrolls, with the bar's width reserved up front.
            else if (body.height > 20)
            {
                float sw = ScrollW(body);
                // Height is measured again at the narrower scroll width, since tighter wrapping
                // can make the content taller.
                float ch = DetailBody(d, 0, 0, sw, false);
                _detailScroll = BeginScroll(ScrollDetail, body, _detailScroll, new Rect(0, 0, sw, ch + 4));
                DetailBody(d, 0, 0, sw, true);
                EndScroll();
            }
            DrawActions(ar, d.Actions);
        }

        /// <summary>Lays out a record's body at a given origin and width, drawing it only when asked; returns its height.</summary>
        float DetailBody(DetailInfo d, float x, float y0, float w, bool draw)
        {
            // The local Head and Text advance the captured y whether or not they draw, which keeps
            // the measured height equal to the drawn one. Sections run in order: Now, the Next
            // list, Needs, then the Custom callback.
            float y = y0;
            float small = LineH(_smallLine);
            float head = LineH(_metaB);
            void Head(string t)
            {
                if (draw) ShadowLabel(new Rect(x, y, w, head + 2), t, _metaB, ClassTheme.Cur.AccentText, 1f);
                y += head + 4;
            }
            void Text(string t)
            {
                float h = TextH(t, _small, w);
                if (draw) Label(new Rect(x, y, w, h + 2), t, _small);
                y += h;
            }

            if (d.Now != "") { Head(d.NowHead); Text(d.Now); y += PadIn * 4 / 3; }
            if (d.Next.Count > 0 || d.NextNote != "")
            {
                Head(d.NextHead);
                if (d.NextNote != "") { Text(d.NextNote); y += 4; }
                foreach (var (status, name, result, keep) in d.Next)
                {
                    // The right side reads "name → result", or "→ result" without a name, with the
                    // result coloured StAvail when kept and DangerCol otherwise, through a
                    // rich-text hex tag.
                    string right = (name != "" ? name + "  →  " : "→  ")
                        + "<color=#" + ColorUtility.ToHtmlStringRGB(keep ? StAvail : DangerCol) + ">" + result + "</color>";
                    float rw = TextW(right, _smallLine);
                    // When status, an 8px gap and the right side fit in w, they share one row.
                    // Otherwise they wrap as two text blocks, the second indented by three spaces.
                    if (TextW(status, _smallLine) + 8 + rw <= w)
                    {
                        if (draw)
                        {
                            Label(new Rect(x, y, w - rw - 8, small + 2), status, _smallLine);
                            Label(new Rect(x + w - rw, y, rw + 2, small + 2), right, _smallLine);
                        }
                        y += small + 4;
                    }
                    else { Text(status); Text("   " + right); y += 4; }
                }
                y += PadIn;
            }
            if (d.Needs != "") { Head(d.NeedsHead); Text(d.Needs); y += PadIn * 4 / 3; }
            // Custom is drawn only when both the callback and a positive height are set, and it
            // reserves CustomH plus 8.
            if (d.Custom != null && d.CustomH > 0)
            {
                if (draw) d.Custom(new Rect(x, y, w, d.CustomH));
                y += d.CustomH + 8;
            }
            return y - y0;
        }

        /// <summary>Height the panel's action row needs at a given width - zero without actions.</summary>
        float ActionsH(List<UiAction> acts, float w)
        {
            // Simulates the wrapping that DrawActions performs, so the two must stay in step or
            // the row will overlap the body. For w=300 and three 120-wide buttons, cx goes
            // 0→124→248, the third overflows, and the height is 2×BtnH+4.
            if (acts.Count == 0) return 0;
            int rows = 1;
            float cx = 0;
            foreach (var a in acts)
            {
                float aw = Mathf.Min(w, BtnW(a.Label));
                if (cx > 0 && cx + aw > w) { rows++; cx = 0; }
                cx += aw + 4;
            }
            return rows * BtnH + (rows - 1) * 4;
        }

        /// <summary>Lays a panel's actions out in a row along its foot, wrapping
        /// to a new row when they don't fit side by side.</summary>
        void DrawActions(Rect r, List<UiAction> acts)
        {
            float x = r.x, y = r.y;
            foreach (var a in acts)
            {
                float aw = Mathf.Min(r.width, BtnW(a.Label));
                // Wraps only when the row already has a button, so a button wider than the row
                // gets a row of its own, with its width capped to fit.
                if (x > r.x && x + aw > r.xMax) { x = r.x; y += BtnH + 4; }
                var rect = new Rect(x, y, aw, BtnH);
                if (UBtn(rect, a.Label, a.Kind, a.Enabled)) a.Run?.Invoke();
                // A disabled action with a reason shows it as a tooltip on repaint when focused,
                // or when hovered by mouse outside pad mode.
                if (!a.Enabled && a.Why != "" && Event.current.type == EventType.Repaint
                    && (IsFocused(rect) || (!_padMode && rect.Contains(Event.current.mousePosition))))
                    SetTip(rect, a.Label.ToUpperInvariant(), a.Why);
                x += aw + 4;
            }
        }

        /// <summary>
        /// Runs the RichTags replacement only when the string contains '&lt;'.
        /// </summary>
        static string StripRich(string s) => s.IndexOf('<') >= 0 ? RichTags.Replace(s, "") : s;

        /// <summary>True when the hovered or focused entry's record needs (re)building into the tab's detail;
        /// only checked on repaint, and only when the entry, its tab or its version changed.</summary>
        bool DetailHit(Rect r, string id, int ver = 0)
        {
            // Returns false outside repaint, and unless the rect is focused or, outside pad mode,
            // holds the mouse.
            if (_probeOn || !_tplOn || Event.current.type != EventType.Repaint) return false;
            if (!IsFocused(r) && (_padMode || !r.Contains(Event.current.mousePosition))) return false;
            string tab = TabNames[_tab];
            // The same tab, id and version as the last build returns false, so a record is rebuilt
            // once per change rather than on every repaint. Begin is keyed "tab|id|ver".
            if (_tabDetailTab == tab && _tabDetailId == id && _tabDetailVer == ver) return false;
            _tabDetailTab = tab;
            _tabDetailId = id;
            _tabDetailVer = ver;
            _tabDetail.Begin(tab + "|" + id + "|" + ver);
            return true;
        }

        /// <summary>
        /// Emptying the tab and id makes the next DetailHit rebuild even for the same entry.
        /// </summary>
        void DetailClear() => _tabDetailTab = _tabDetailId = "";

        /// <summary>The current tab's record, or an empty one carrying the given message.</summary>
        DetailInfo TabDetail(string emptyTitle, string emptyText)
        {
            // The built record is returned only when it was built for the current tab and has a
            // name. Otherwise _tabEmpty is returned, re-begun only when the messages change.
            if (_tabDetailTab == TabNames[_tab] && _tabDetail.Name != "") return _tabDetail;
            if (_tabEmpty.EmptyTitle != emptyTitle || _tabEmpty.EmptyText != emptyText)
            {
                _tabEmpty.Begin("empty");
                _tabEmpty.EmptyTitle = emptyTitle;
                _tabEmpty.EmptyText = emptyText;
            }
            return _tabEmpty;
        }

        /// <summary>The shared undo/reset/confirm actions for pending changes, with a summary note.</summary>
        void PendingActs(string summary, bool has, bool busy, Action confirm, Action reset)
        {
            // All three actions are gated on pending changes with nothing applying, Undo also
            // needs CanUndo, and all three go to the right.
            bool live = has && !busy;
            BarAct("Undo", BtnKind.Secondary, live && CanUndo, UndoLast, true, "Nothing to undo.");
            BarAct("Reset", BtnKind.Secondary, live, reset, true, "Nothing to reset.");
            BarAct(busy ? "Applying..." : "Confirm", BtnKind.Primary, live, confirm, true, "Nothing to confirm yet.");
            BarNote(summary);
        }

        void BarAct(string label, BtnKind kind, bool enabled, Action run, bool right = false, string noHint = "", bool danger = false)
        {
            // Reuses UiAction objects from _barPool by the _barUsed index, adding one only when
            // the pool is exhausted.
            if (_barUsed >= _barPool.Count) _barPool.Add(new UiAction());
            var a = _barPool[_barUsed++];
            a.Label = label;
            a.Kind = danger ? BtnKind.Danger : kind;
            a.Enabled = enabled;
            a.Run = run;
            a.Right = right;
            a.Why = noHint;
            _barActs.Add(a);
        }

        void BarNote(string text) => _barNote = text;

        /// <summary>The shared action bar: left actions from the left edge, right actions
        /// from the right edge inward, and the note in the room between them.</summary>
        void DrawActionBar(Rect r)
        {
            var pal = ClassTheme.Cur;
            Fill(r, pal.PanelDim);
            Fill(new Rect(r.x, r.y, r.width, 1), pal.Line);
            float by = r.y + (r.height - BtnH) / 2;
            float left = r.x + 8;
            float right = r.xMax - 8;

            void Draw(UiAction a, Rect rect)
            {
                if (UBtn(rect, a.Label, a.Kind, a.Enabled)) a.Run?.Invoke();
                if (!a.Enabled && a.Why != "" && Event.current.type == EventType.Repaint
                    && (IsFocused(rect) || (!_padMode && rect.Contains(Event.current.mousePosition))))
                    SetTip(rect, a.Label.ToUpperInvariant(), a.Why);
            }

            // Left actions go in queue order from the left edge, each followed by an 8px gap.
            foreach (var a in _barActs)
            {
                if (a.Right) continue;
                float w = BtnW(a.Label);
                Draw(a, new Rect(left, by, w, BtnH));
                left += w + 8;
            }
            // Right actions are walked from last to first, so the last one queued sits at the
            // right edge. Undo, Reset and Confirm therefore read left to right as queued.
            for (int i = _barActs.Count - 1; i >= 0; i--)
            {
                var a = _barActs[i];
                if (!a.Right) continue;
                float w = BtnW(a.Label);
                Draw(a, new Rect(right - w, by, w, BtnH));
                right -= w + 8;
            }

            // The note shows only when more than 60px remain between the groups. A note too long
            // for the room is trimmed by FitWidth, measured on its text without tags.
            if (_barNote != "" && right - left > 60)
            {
                float lh = LineH(_smallLine);
                float room = right - left - 16;
                string note = TextW(_barNote, _smallLine) <= room
                    ? _barNote
                    : FitWidth("barnote|" + _barNote, StripRich(_barNote), _smallLine, room);
                Label(new Rect(left + 8, r.y + (r.height - lh) / 2 - 1, room, lh + 2), note, _smallLine);
            }
        }

        /// <summary>Gap between a held arrow's repeats: steady for the first second, then speeding up over the next two.</summary>
        static float RepeatGap(float held) => held < 1 ? 0.11f : Mathf.Lerp(0.11f, 0.025f, Mathf.Clamp01((held - 1) / 2));

        /// <summary>Called before (true) and after (false) the controls draw: a mouse-up ends a hold,
        /// and a hold whose button wasn't drawn this repaint is dropped.</summary>
        void HoldEvents(bool begin)
        {
            var e = Event.current;
            if (begin)
            {
                // rawType still reports the mouse-up after another control has used the event, so
                // a release anywhere ends the hold.
                if (e.rawType == EventType.MouseUp) _holdKey = 0;
                return;
            }
            if (e.type != EventType.Repaint) return;
            // _holdSeen is set only by the held arrow during repaint, so a hold whose button was
            // not drawn, for example after a tab change, is dropped.
            if (!_holdSeen) _holdKey = 0;
            _holdSeen = false;
        }

        /// <summary>
        /// The arrow is at least 50 wide, at least BtnH, and at least the glyph width plus S4.
        /// </summary>
        float ArrowW => Mathf.Max(50, Mathf.Max(BtnH, TextW("▸", _btn) + S4));

        /// <summary>An arrow button: a click acts once, and holding it repeats for as long as it stays pressed.
        /// The hold is tracked by the control's key rather than its slot, so a list re-sorting under the pointer
        /// doesn't carry the repeats over to another row's control.</summary>
        void ArrowBtn(Rect r, bool right, Action act, Action dec, Action inc)
        {
            // A null act makes the arrow inert: a muted glyph, the error sound on click, and pad
            // refusal.
            bool on = act != null;
            bool roll = Hover(r);
            bool comfortable = roll && (on || _padMode);
            bool live = _holdKey != 0 && _holdKey == KeyFor(r);
            Box(r, live, comfortable, !on);
            ShadowLabel(r, right ? "▸" : "◂", _btn, !on ? TextMuted : roll || live ? Accent : TextMain, 2f);
            AdjustHandlers(r, dec, inc);
            // Drawing has already happened, so under an open dialog the arrow still shows but
            // takes no input.
            if (_dialogOpen && !_inDialog) return; // A dialog is open over it: no input.
            var e = Event.current;
            float now = Time.unscaledTime;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                e.Use();
                if (!on) { MenuSound(UiSound.Error); return; }
                act();
                MenuSound(UiSound.Tick);
                // The hold is keyed to this control. The first repeat comes after RepeatFirst, and
                // later ones come at RepeatGap of the time held.
                _holdKey = KeyFor(r); _holdSince = now; _holdNext = now + RepeatFirst;
                return;
            }
            if (e.type == EventType.Repaint && live)
            {
                _holdSeen = true;
                if (!on) { _holdKey = 0; return; }
                // Repeats fire only while the pointer stays inside. Leaving pauses the hold
                // without ending it, and since _holdNext is kept, coming back after it is due
                // fires at once.
                if (r.Contains(e.mousePosition) && now >= _holdNext)
                {
                    act();
                    MenuSound(UiSound.Tick);
                    _holdNext = now + RepeatGap(now - _holdSince);
                }
            }
            // Pad activation acts once per press, with no repeat.
            if (on) { if (PadActivated(r)) act(); }
            else PadRefused(r);
        }

        /// <summary>Starts typing a number into a stepper's field; the commit gets the parsed value.</summary>
        void StartNumEdit(int key, string start, Action<double> commit)
        {
            // Clears search so typed keys go to the field. The trailing underscore is the caret,
            // and the fresh flag makes the first key replace the starting text.
            _searching = false;
            _numEditKey = key;
            _numEditText = start;
            _numEditShown = start + "_";
            _numEditFresh = true;
            _numCommit = commit;
            MenuSound(UiSound.Click);
        }

        void CancelNumEdit()
        {
            _numEditKey = 0;
            _numCommit = null;
            _numEditText = _numEditShown = "";
        }

        void CommitNumEdit()
        {
            var commit = _numCommit;
            // A comma becomes a dot and parsing uses the invariant culture, so "1,5" and "1.5"
            // both give 1.5. The edit is closed before the callback runs, so the callback sees no
            // edit in progress.
            string text = _numEditText.Trim().Replace(',', '.');
            CancelNumEdit();
            // A lone minus or dot counts as empty input: the edit closes with no change and no
            // sound.
            if (commit == null || text == "" || text == "-" || text == ".") return; // Nothing typed: cleared, no change.
            // Text that fails to parse, or parses to NaN or infinity, plays the error sound and
            // commits nothing.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && !double.IsNaN(v) && !double.IsInfinity(v))
            {
                commit(v);
                MenuSound(UiSound.Tick);
            }
            else MenuSound(UiSound.Error);
        }

        bool NumEditKey(Event e)
        {
            // Returns true when the key was consumed, and handles only KeyDown events while a
            // field is being edited.
            if (_numEditKey == 0 || e.type != EventType.KeyDown) return false;
            if (!_menuOpen || _dialogOpen) { CancelNumEdit(); return false; } // Nothing gets to type into a menu that isn't taking input.
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { CommitNumEdit(); e.Use(); return true; }
            if (e.keyCode == KeyCode.Escape) { CancelNumEdit(); MenuSound(UiSound.Back); e.Use(); return true; } // Nothing committed.
            if (e.keyCode == KeyCode.Backspace)
            {
                if (_numEditFresh) _numEditText = ""; // First key after the field's clicked: editing starts clean.
                else if (_numEditText.Length > 0)
                    _numEditText = _numEditText.Substring(0, _numEditText.Length - 1);
                _numEditFresh = false;
            }
            else if (e.character != 0 && (char.IsDigit(e.character) || e.character == '.' || e.character == ','
                || e.character == '-'))
            {
                if (_numEditFresh) _numEditText = ""; // The first key replaces the shown number rather than appending to it.
                _numEditFresh = false;
                // Typed text is capped at 12 characters; further characters are
                // ignored but still consumed.
                if (_numEditText.Length < 12) _numEditText += e.character;
            }
            else if (e.keyCode == KeyCode.None && e.character == 0)
                return false;
            _numEditShown = _numEditText + "_";
            e.Use();
            return true;
        }

        /// <param name="click">Run on a tap of the value when it isn't typed in.</param>
        void Stepper(Rect r, string value, Action dec, Action inc, Action<double> commit = null, string editText = "", Action click = null,
            bool enabled = true, string secondaryLabel = "", Action secondary = null, bool labelled = false)
        {
            // Disabling nulls every callback, so the arrows and the field draw inert.
            if (!enabled) { inc = dec = null; commit = null; click = null; }
            // Each arrow gets at most a third of the width, and the value field between them keeps
            // at least 10px.
            float arrowW = Mathf.Min(r.width / 3f, ArrowW);
            var dec_ = new Rect(r.x, r.y, arrowW, r.height);
            var inc_ = new Rect(r.xMax - arrowW, r.y, arrowW, r.height);
            var prompt = new Rect(dec_.xMax + 4, r.y, Mathf.Max(10, inc_.x - 4 - (dec_.xMax + 4)), r.height);
            ArrowBtn(dec_, false, dec, dec, inc);
            // The field is identified by its prompt rect's key, and it counts as editing only
            // while that key matches the open edit.
            int key = KeyFor(prompt);
            bool editing = _numEditKey != 0 && _numEditKey == key;
            // Clicking away from a field being typed into commits it.
            var ev = Event.current;
            // A mouse-down outside the field commits the typed value, checked on rawType so it
            // also counts when another control used the click.
            if (editing && ev.rawType == EventType.MouseDown && !prompt.Contains(ev.mousePosition))
            { CommitNumEdit(); editing = false; }
            bool roll = Hover(prompt);
            bool comfortable = roll && (commit != null || click != null || _padMode);
            Box(prompt, editing, comfortable, !enabled);
            ShadowLabel(prompt, editing ? _numEditShown : value, _btn, editing ? Accent : !enabled ? TextMuted : roll && (commit != null || click != null) ? Accent : TextMain, 2f);
            AdjustHandlers(prompt, dec, inc);
            if (secondary != null && enabled) SecondaryAction(prompt, secondaryLabel, secondary);
            if ((commit != null || click != null) && !editing)
            {
                if (!_dialogOpen || _inDialog)
                {
                    // An invisible button over the value detects clicks.
                    bool clicked = GUI.Button(prompt, GUIContent.none, GUIStyle.none);
                    if (clicked) MenuSound(true);
                    bool byPad = !clicked && PadActivated(prompt);
                    // A mouse click always starts typed entry when commit exists. Pad activation
                    // starts it only when the prompt device is not a pad, and otherwise runs
                    // click, or plays the error sound if there is none.
                    bool numeric = commit != null && (clicked || _promptDevice != NavDevice.Pad);
                    if (clicked || byPad)
                    {
                        if (numeric) StartNumEdit(key, editText, commit);
                        else if (click != null) click();
                        else MenuSound(UiSound.Error);
                    }
                }
            }
            else if (commit == null && click == null) PadRefused(prompt);
            ArrowBtn(inc_, true, inc, dec, inc);
        }

        // The next step up or down from v, on the step grid, clamped to [lo, hi].
        static double StepFrom(double v, double step, int dir, double lo, double hi)
        {
            // A step of zero or less is treated as 1.
            if (step <= 0) step = 1;
            double q = v / step;
            // The 1e-6 nudge makes an on-grid value move a full step. With v=0.3 and step 0.1, q
            // is just under 3, so floor(q+1e-6)+1=4 gives 0.4, where a plain floor would give 0.3
            // again. Off-grid values snap: v=0.25 going down gives ceil(2.5−1e-6)−1=2, so 0.2.
            double n = dir > 0 ? (Math.Floor(q + 1e-6) + 1) * step : (Math.Ceiling(q - 1e-6) - 1) * step;
            n = Math.Round(n, 4); // kills the accumulated binary error (3 × 0.1 ≠ 0.3)
            return Math.Max(lo, Math.Min(hi, n));
        }

        /// <summary>
        /// Most anchors map to a vote id of the same name, "boon" maps to "run", and any other
        /// anchor gives an empty id.
        /// </summary>
        static string VoteIdFor(string anchor) => anchor switch
        {
            "route" => "route",
            "heat" => "heat",
            "boon" => "run",
            "milestone" => "milestone",
            "drill" => "drill",
            "sponsor" => "sponsor",
            "team" => "team",
            _ => ""
        };

        VCard NewCard()
        {
            // Reuses the pooled card at index _vCards.Count and resets every field, so nothing
            // carries over from an earlier build. Voters starts at 1, and Public follows the
            // VotesShowWho setting.
            int i = _vCards.Count;
            while (_vPool.Count <= i) _vPool.Add(new VCard());
            var c = _vPool[i];
            c.Id = c.Kind = c.Title = c.Icon = c.Deadline = c.Rules = c.Anchor = "";
            c.Opts.Clear();
            c.Votes = 0;
            c.Voters = 1;
            c.By = Array.Empty<int>();
            c.Personal = c.Mine = false;
            c.Public = Plugin.Cfg.VotesShowWho.Value;
            _vCards.Add(c);
            return c;
        }

        VOpt NewOpt(VCard c, string name, string shortLine, string full, bool mine, bool enabled = true, string why = "")
        {
            while (_vOptPool.Count <= _vOptUsed) _vOptPool.Add(new VOpt());
            var o = _vOptPool[_vOptUsed++];
            o.Name = name; o.Short = shortLine; o.Full = full; o.Mine = mine;
            o.Chosen = false; o.Enabled = enabled; o.Why = why;
            c.Opts.Add(o);
            return o;
        }

        /// <summary>Everything the vote cards show, in one number: any change here - what's on offer, what the run's settled on, what you've asked for, who's voting - rebuilds the cards.</summary>
        int VoteSig()
        {
            // RunShape.Cur and ResearchCrew.Cur contribute identity hashes, so swapping either
            // object changes the signature while changing one in place does not. The yes and no
            // voter lists contribute only their lengths, so a swap of voters that keeps both
            // counts leaves it unchanged.
            var sig = new HashCode();
            sig.Add(RuntimeHelpers.GetHashCode(RunShape.Cur));
            sig.Add(RuntimeHelpers.GetHashCode(ResearchCrew.Cur));
            sig.Add(RunShape.MyVote);
            sig.Add(RunShape.MyRouteVote);
            sig.Add(RunShape.MyHeatVote);
            sig.Add(ResearchCrew.MyDrillVote);
            sig.Add(ResearchCrew.MySponsorVote);
            sig.Add(_tcState);
            sig.Add(_tcVoted);
            sig.Add(_tcLevel);
            sig.Add(_tcYesBy.Length);
            sig.Add(_tcNoBy.Length);
            sig.Add(_tcDef?.id);
            sig.Add(Game.InLevel());
            sig.Add(Game.Players().Count);
            sig.Add(_rsAsked.Count);
            sig.Add(RunInfo.LevelIndex);
            sig.Add(Plugin.Cfg.VotesShowWho.Value);
            sig.Add(Game.ClassSelectionOpen());
            return sig.ToHashCode();
        }
    }
}
