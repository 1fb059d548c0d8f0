/*
 * Lays out the right-hand detail panel, rows of action buttons, the pending-action bar under the
 * sheet, arrow steppers with hold-to-repeat and typed numeric entry, and the Votes tab. DetailHit
 * stages hovered content into _tabDetail once per new target, and TabDetail hands it back for the
 * current tab or falls back to an empty state. BarAct fills _barActs from the reusable _barPool,
 * and DrawActionBar later places those entries left and right around a note. ArrowBtn and
 * HoldEvents share the hold fields _holdKey, _holdSince, _holdNext and _holdSeen. Stepper,
 * NumEditKey and CommitNumEdit share the open-entry fields _numEditKey, _numEditText and
 * _numCommit.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>Measured height of whatever a detail panel draws. Every label is one measured height;
        /// the gaps between blocks are constants.</summary>
        private float DetailBody(DetailInfo d, float x, float y0, float w, bool draw)
        {
            // y is a running cursor and the result is y minus y0, so a measuring pass (draw false)
            // and a drawing pass (draw true) produce the same layout and the same height.
            float y = y0;
            float small = LineH(_smallLine), head = LineH(_metaB);
            // Both helpers advance y even when not drawing, which keeps measurement identical to
            // drawing. Head adds 4 px below the bold line, and Text uses the wrapped height from
            // TextH for width w.
            void Head(string t) { if (draw) ShadowLabel(new Rect(x, y, w, head + 2f), t, _metaB, ClassTheme.Cur.AccentText, 1f); y += head + 4f; }
            void Text(string t) { float hh = TextH(t, _small, w); if (draw) Label(new Rect(x, y, w, hh + 2f), t, _small); y += hh; }

            // Each optional block is skipped entirely when empty, including its header and its
            // trailing 16 px gap.
            if (d.Now != "") { Head("DOES NOW"); Text(d.Now); y += 16f; }
            // The block appears if there are rows or only a note; with neither, nothing is drawn
            // or reserved.
            if (d.Next.Count > 0 || d.NextNote != "")
            {
                Head("CHANGES NEXT");
                if (d.NextNote != "") { Text(d.NextNote); y += 4f; }
                foreach (var k in d.Next)
                {
                    // Each entry is a tuple: the left text, an optional middle text, the next
                    // value, and a flag choosing StAvail (true) or DangerCol (false) as the next
                    // value's colour.
                    string from = k.Item1, at = k.Item2, to = k.Item3;
                    // For middle "Lv 3" and next "12" the tail reads "Lv 3  →  " followed by the
                    // coloured "12"; with an empty middle it starts with just "→  ".
                    string tail = (at != "" ? at + "  →  " : "→  ") + "<color=#" + ColorUtility.ToHtmlStringRGB(k.Item4 ? StAvail : DangerCol) + ">" + to + "</color>";
                    float tw = TextW(tail, _smallLine);
                    // The entry uses one row only if the left text, an 8 px gap and the tail fit
                    // in w. For example, with w 300, a 150 px left text and a 140 px tail (298 px)
                    // share a row, while a 145 px tail (303 px) makes both wrap onto separate
                    // lines, the tail indented by three spaces.
                    if (TextW(from, _smallLine) + 8f + tw <= w)
                    {
                        // The left label's rect is narrowed by the tail width plus the gap, so it
                        // cannot run under the right-aligned tail.
                        if (draw) { Label(new Rect(x, y, w - tw - 8f, small + 2f), from, _smallLine); Label(new Rect(x + w - tw, y, tw + 2f, small + 2f), tail, _smallLine); }
                        y += small + 4f;
                    }
                    else { Text(from); Text("   " + tail); y += 4f; }
                }
                // The list ends with PadIn rather than the 16 px gap the other blocks use.
                y += PadIn;
            }
            if (d.Needs != "") { Head("NEEDS"); Text(d.Needs); y += 16f; }
            // Custom content counts only when both a callback and a positive height are given; its
            // full CustomH is reserved even on a measuring pass.
            if (d.Custom != null && d.CustomH > 0f)
            {
                if (draw) d.Custom(new Rect(x, y, w, d.CustomH));
                y += d.CustomH + 8f;
            }
            // Returns the height used, not the end position.
            return y - y0;
        }

        /// <summary>Height of the action buttons laid out at full width, wrapping to another row when
        /// they don't fit.</summary>
        private float ActionsH(List<UiAction> acts, float w)
        {
            // An empty list takes no space rather than one row of BtnH.
            if (acts.Count == 0) return 0f;
            int rows = 1; float rw = 0f;
            foreach (var a in acts)
            {
                // Each button is capped at the full width, so a single over-long label still
                // occupies exactly one row.
                float s = Mathf.Min(w, BtnW(a.Label));
                // A row only wraps once it already holds a button. For example, with w 200 and
                // three 90 px buttons, rw goes 0, 94, 188; the third gives 188 + 90 > 200 and
                // starts row 2, for a height of 2 * BtnH + 4.
                if (rw > 0f && rw + s > w) { rows++; rw = 0f; }
                // The 4 px gap is added after every button, so the fit test includes the gap after
                // the previous one.
                rw += s + 4f;
            }
            // Rows are separated by 4 px with no gap after the last row.
            return rows * BtnH + (rows - 1) * 4f;
        }

        /// <summary>
        /// Uses the same cap, wrap test and 4 px gaps as ActionsH, so drawn rows match the measured
        /// height; the two must change together.
        /// </summary>
        private void DrawActions(Rect r, List<UiAction> acts)
        {
            float x = r.x, y = r.y;
            foreach (var a in acts)
            {
                float s = Mathf.Min(r.width, BtnW(a.Label));
                if (x > r.x && x + s > r.xMax) { x = r.x; y += BtnH + 4f; }
                Rect b = new Rect(x, y, s, BtnH);
                // A clicked action runs its Run callback only when one is set.
                if (UBtn(b, a.Label, a.Kind, a.Enabled)) a.Run?.Invoke();
                // The reason a disabled action can't run is shown as a tip only during Repaint,
                // and only when the button is focused or, outside pad mode, under the mouse.
                if (!a.Enabled && a.Why != "" && Event.current.type == EventType.Repaint
                    && (IsFocused(b) || (!_padMode && b.Contains(Event.current.mousePosition))))
                    SetTip(b, a.Label.ToUpperInvariant(), a.Why);
                x += s + 4f;
            }
        }

        /// <summary>
        /// Strings without '&lt;' are returned untouched, which skips the RichTags regex.
        /// </summary>
        private static string StripRich(string s) { return s.IndexOf('<') < 0 ? s : RichTags.Replace(s, ""); }

        /// <summary>True once per hover of a different target; its content is staged into
        /// <c>_tabDetail</c>. Keyboard and pad focus count as hover too.</summary>
        private bool DetailHit(Rect r, string id, int ver = 0)
        {
            // Detail is only staged during Repaint, and never while _probeOn is set or _tplOn is
            // off.
            if (_probeOn || !_tplOn || Event.current.type != EventType.Repaint) return false;
            // In pad mode only focus counts and the mouse position is ignored.
            if (!IsFocused(r) && (_padMode || !r.Contains(Event.current.mousePosition))) return false;
            string tab = TabNames[_tab];
            // The (tab, id, ver) triple de-duplicates hover, so later frames over the same target
            // return false. A new ver, such as a changed text hash in the Votes tab, stages again
            // for the same id.
            if (_tabDetailTab == tab && _tabDetailId == id && _tabDetailVer == ver) return false;
            _tabDetailTab = tab; _tabDetailId = id; _tabDetailVer = ver;
            // Begin gets a key joining all three parts, for example "Votes|route|42".
            _tabDetail.Begin(tab + "|" + id + "|" + ver.ToString());
            return true;
        }

        /// <summary>
        /// Clearing tab and id makes TabDetail show the empty state, and lets the next DetailHit on
        /// the same target stage again because the tab no longer matches.
        /// </summary>
        private void DetailClear() { _tabDetailTab = _tabDetailId = ""; }

        /// <summary>This tab's staged detail, or its empty state if nothing is staged.</summary>
        private DetailInfo TabDetail(string emptyTitle, string emptyText)
        {
            // Staged detail is used only if it was staged on the current tab and has a name, so
            // detail hovered on another tab never leaks here.
            if (_tabDetailTab == TabNames[_tab] && _tabDetail.Name != "") return _tabDetail;
            // The empty state is rebuilt only when its texts change, so repeated calls with the
            // same texts leave it as it is.
            if (_tabEmpty.EmptyTitle != emptyTitle || _tabEmpty.EmptyText != emptyText)
            {
                _tabEmpty.Begin("empty");
                _tabEmpty.EmptyTitle = emptyTitle;
                _tabEmpty.EmptyText = emptyText;
            }
            return _tabEmpty;
        }

        /// <summary>Pending-action bar beneath the sheet: Undo, Reset, Confirm aligned right, and whatever
        /// the tab needs to say about them on the left. Collected while the widgets draw; laid out after
        /// the tab content so both edges settle.</summary>
        private void PendingActs(string summary, bool has, bool busy, Action confirm, Action reset)
        {
            // All three buttons are disabled when nothing is pending or while applying; Undo also
            // needs CanUndo.
            bool ok = has && !busy;
            BarAct("Undo", BtnKind.Secondary, ok && CanUndo, UndoLast, true, "Nothing to undo.");
            BarAct("Reset", BtnKind.Secondary, ok, reset, true, "Nothing to reset.");
            // While busy the Confirm label becomes "Applying..." and the button stays disabled.
            BarAct(busy ? "Applying..." : "Confirm", BtnKind.Primary, ok, confirm, true, "Nothing to confirm yet.");
            // The summary becomes the left-side note that DrawActionBar fits between the buttons.
            BarNote(summary);
        }

        private void BarAct(string label, BtnKind kind, bool enabled, Action run, bool right = false, string why = "")
        {
            // Pool entries are reused by index and overwritten on reuse, so a UiAction kept from
            // an earlier call changes along with its slot.
            if (_barUsed >= _barPool.Count) _barPool.Add(new UiAction());
            UiAction a = _barPool[_barUsed++];
            a.Label = label; a.Kind = kind; a.Enabled = enabled; a.Run = run; a.Right = right; a.Why = why;
            _barActs.Add(a);
        }

        private void BarNote(string text) { _barNote = text; }

        private void DrawActionBar(Rect r)
        {
            ClassTheme.Palette pl = ClassTheme.Cur;
            // Dim background with a 1 px line along the top edge.
            Fill(r, pl.PanelDim);
            Fill(new Rect(r.x, r.y, r.width, 1f), pl.Line);
            // Buttons are centred vertically in the bar.
            float y = r.y + (r.height - BtnH) / 2f;
            float x = r.x + 8f;
            float xr = r.xMax - 8f;
            // Left-aligned actions are placed left to right in the order they were added, each
            // followed by an 8 px gap.
            foreach (UiAction a in _barActs)
            {
                if (a.Right) continue;
                float w = BtnW(a.Label);
                Rect br = new Rect(x, y, w, BtnH);
                if (UBtn(br, a.Label, a.Kind, a.Enabled)) a.Run?.Invoke();
                if (!a.Enabled && a.Why != "" && Event.current.type == EventType.Repaint
                    && (IsFocused(br) || (!_padMode && br.Contains(Event.current.mousePosition))))
                    SetTip(br, a.Label.ToUpperInvariant(), a.Why);
                x += w + 8f;
            }
            // Right-aligned actions are walked in reverse from the right edge, so they still read
            // in the order added. PendingActs' Undo, Reset, Confirm show in that order, with
            // Confirm at the far right.
            for (int i = _barActs.Count - 1; i >= 0; i--)
            {
                UiAction a = _barActs[i];
                if (!a.Right) continue;
                float w = BtnW(a.Label);
                Rect br = new Rect(xr - w, y, w, BtnH);
                if (UBtn(br, a.Label, a.Kind, a.Enabled)) a.Run?.Invoke();
                if (!a.Enabled && a.Why != "" && Event.current.type == EventType.Repaint
                    && (IsFocused(br) || (!_padMode && br.Contains(Event.current.mousePosition))))
                    SetTip(br, a.Label.ToUpperInvariant(), a.Why);
                xr -= w + 8f;
            }
            // The note takes the gap between the last left button and the leftmost right button,
            // and only when that gap exceeds 60 px.
            if (_barNote != "" && xr - x > 60f)
            {
                float line = LineH(_smallLine);
                // A note that fits in the gap minus 16 px is drawn with its rich tags. Otherwise
                // it is stripped of tags and shortened by FitWidth under a "barnote|" key.
                string txt = TextW(_barNote, _smallLine) <= xr - x - 16f
                    ? _barNote : FitWidth("barnote|" + _barNote, StripRich(_barNote), _smallLine, xr - x - 16f);
                Label(new Rect(x + 8f, r.y + (r.height - line) / 2f - 1f, xr - x - 16f, line + 2f), txt, _smallLine);
            }
        }

        // ---------------------------------------------------------------
        // Shared chrome
        // ---------------------------------------------------------------

        /// <summary>Delay before the next repeat of a held arrow: steady for the first second, then
        /// speeding up over the next two.</summary>
        private static float RepeatGap(float held)
        {
            // The gap is 0.11 s for the first second, then eases toward 0.025 s. At 0.5 s held it
            // is 0.11; at 2 s it is 0.0675 (halfway); from 3 s on it stays 0.025.
            return held < 1f ? 0.11f : Mathf.Lerp(0.11f, 0.025f, Mathf.Clamp01((held - 1f) / 2f));
        }

        /// <summary>Ends a held arrow on mouse release, or when no arrow claimed the hold during a repaint.</summary>
        private void HoldEvents(bool begin)
        {
            Event e = Event.current;
            if (begin)
            {
                // rawType is read so that a release another control has already used still ends
                // the hold.
                if (e.rawType == EventType.MouseUp) _holdKey = 0;
                return;
            }
            if (e.type != EventType.Repaint) return;
            // If no ArrowBtn holding that key drew during this repaint, for example because it
            // scrolled away or the tab changed, the hold is dropped. The flag is then reset for
            // the next repaint.
            if (!_holdSeen) _holdKey = 0;
            _holdSeen = false;
        }

        /// <summary>
        /// At least 50 px, at least BtnH, and wide enough for the arrow glyph plus S4.
        /// </summary>
        private float ArrowW { get { return Mathf.Max(50f, Mathf.Max(BtnH, TextW("▸", _btn) + S4)); } }

        private void ArrowBtn(Rect r, bool right, Action act, Action dec, Action inc)
        {
            // A null act means disabled: the arrow is drawn muted, and a click plays the error
            // sound.
            bool bOk = act != null;
            bool hov = Hover(r);
            bool hot = hov && bOk;
            // The hold is matched by KeyFor of this rect, so only the arrow that started it shows
            // as held and repeats.
            bool hold = _holdKey != 0 && _holdKey == KeyFor(r);
            Box(r, hold, hov && (bOk || _padMode), !bOk);
            ShadowLabel(r, right ? "▸" : "◂", _btn, !bOk ? TextMuted : (hot || hold ? Accent : TextMain), 2f);
            // Both arrows of a stepper pass the same dec and inc handlers here.
            AdjustHandlers(r, dec, inc);
            // While a dialog is open, controls outside it still draw but take no input.
            if (_dialogOpen && !_inDialog) return;
            Event e = Event.current;
            float now = Time.unscaledTime;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                // The press is used even when disabled, so it doesn't fall through to controls
                // underneath.
                e.Use();
                if (!bOk) { MenuSound(UiSound.Error); return; }
                act();
                MenuSound(UiSound.Tick);
                // A press acts once immediately and starts the hold. The first repeat waits
                // RepeatFirst, and later ones wait RepeatGap of the time held so far.
                _holdKey = KeyFor(r);
                _holdSince = now;
                _holdNext = now + RepeatFirst;
                return;
            }
            else if (e.type == EventType.Repaint && hold)
            {
                // Marks the hold as claimed so HoldEvents keeps it.
                _holdSeen = true;
                if (!bOk) { _holdKey = 0; return; }
                // Repeats happen only while the pointer is over the arrow; moving off pauses
                // without ending the hold. _holdNext is measured from now, so a long frame yields
                // one step, not a catch-up burst.
                if (r.Contains(e.mousePosition) && now >= _holdNext)
                {
                    act(); MenuSound(UiSound.Tick); _holdNext = now + RepeatGap(now - _holdSince);
                }
            }
            if (bOk)
            {
                // Pad activation steps once per activation and does not repeat.
                if (PadActivated(r)) act();
            }
            else PadRefused(r);
        }

        private void StartNumEdit(int key, string start, Action<double> commit)
        {
            // Opening an entry turns _searching off.
            _searching = false;
            // With _numEditFresh set, the first typed character or Backspace replaces the whole
            // seed instead of editing it. _numEditShown carries a trailing "_" as the cursor.
            _numEditKey = key; _numEditText = start; _numEditShown = start + "_"; _numEditFresh = true;
            _numCommit = commit;
            MenuSound(UiSound.Click);
        }

        private void CancelNumEdit() { _numEditKey = 0; _numCommit = null; _numEditText = _numEditShown = ""; }

        private void CommitNumEdit()
        {
            // The callback is taken before CancelNumEdit clears it.
            Action<double> commit = _numCommit;
            // A comma is accepted as the decimal point, so "1,5" parses as 1.5.
            string t = _numEditText.Trim().Replace(',', '.');
            CancelNumEdit();
            // An empty entry or a lone "-" or "." closes silently, with no commit and no sound.
            if (commit == null || t == "" || t == "-" || t == ".") { return; }
            double v;
            // Parsing is culture-independent. Unparsable text such as "1.2.3", or a NaN or
            // infinite result, plays the error sound, and the entry is already closed by then.
            if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v))
            {
                commit(v);
                MenuSound(UiSound.Tick);
            }
            else MenuSound(UiSound.Error);
        }

        /// <summary>Key handling for an open numeric entry: digits, sign, dot, Backspace edit, Enter/Esc
        /// apply/cancel. Other keys are swallowed while the entry is open.</summary>
        private bool NumEditKey(Event e)
        {
            // Only KeyDown is handled; returning false leaves the event to the caller.
            if (_numEditKey == 0 || e.type != EventType.KeyDown) return false;
            // Closing the menu or opening a dialog discards the entry without committing it.
            if (!_menuOpen || _dialogOpen) { CancelNumEdit(); return false; }
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { CommitNumEdit(); e.Use(); return true; }
            if (e.keyCode == KeyCode.Escape) { CancelNumEdit(); MenuSound(UiSound.Back); e.Use(); return true; }
            if (e.keyCode == KeyCode.Backspace)
            {
                // Backspace on the untouched seed clears it entirely rather than removing one
                // character.
                if (_numEditFresh) _numEditText = "";
                else if (_numEditText.Length > 0) _numEditText = _numEditText.Substring(0, _numEditText.Length - 1);
                _numEditFresh = false;
            }
            else if (e.character != 0 &&
                     (char.IsDigit(e.character) || e.character == '.' || e.character == ',' || e.character == '-'))
            {
                if (_numEditFresh) _numEditText = "";
                _numEditFresh = false;
                // Input is capped at 12 characters; signs and dots may go anywhere, and validity
                // is checked only on commit.
                if (_numEditText.Length < 12) _numEditText += e.character;
            }
            else if (e.keyCode == KeyCode.None && e.character == 0) return false;
            _numEditShown = _numEditText + "_";
            e.Use();
            return true;
        }

        /// <summary>Value with ◂ / ▸ at the ends. With <paramref name="commit"/> the middle opens a typed
        /// entry seeded with <paramref name="editText"/>; otherwise <paramref name="click"/> makes it a
        /// plain button. <paramref name="secondary"/> adds an extra action on the value.</summary>
        private void Stepper(Rect r, string value, Action dec, Action inc, Action<double> commit = null,
                             string editText = "", Action click = null, bool enabled = true,
                             string secondaryLabel = "", Action secondary = null)
        {
            // When disabled, every handler is nulled, so the arrows and the value draw muted and
            // refuse input.
            if (!enabled) { inc = dec = null; commit = null; click = null; }
            // Each arrow takes at most a third of the width so the value keeps room.
            float aw = Mathf.Min(r.width / 3f, ArrowW);
            Rect lr = new Rect(r.x, r.y, aw, r.height);
            Rect rr = new Rect(r.xMax - aw, r.y, aw, r.height);
            // The value sits between the arrows with 4 px gaps and is never narrower than 10 px.
            Rect vr = new Rect(lr.xMax + 4f, r.y, Mathf.Max(10f, rr.x - 4f - (lr.xMax + 4f)), r.height);
            ArrowBtn(lr, false, dec, dec, inc);
            int key = KeyFor(vr);
            bool edit = _numEditKey != 0 && _numEditKey == key;
            Event e = Event.current;
            // A mouse press elsewhere commits the open entry rather than cancelling it.
            if (edit && e.rawType == EventType.MouseDown && !vr.Contains(e.mousePosition))
            { CommitNumEdit(); edit = false; }     // another control is taking that press

            bool hv = Hover(vr);
            bool clickable = commit != null || click != null;
            Box(vr, edit, hv && (clickable || _padMode), !enabled);
            ShadowLabel(vr, edit ? _numEditShown : value, _btn,
                edit ? Accent : !enabled ? TextMuted : hv && clickable ? Accent : TextMain, 2f);
            AdjustHandlers(vr, dec, inc);
            // The secondary action is offered only when the stepper is enabled.
            if (secondary != null && enabled) { SecondaryAction(vr, secondaryLabel, secondary); }
            if (clickable && !edit)
            {
                if (!_dialogOpen || _inDialog)
                {
                    // An invisible button over the value rect detects mouse clicks.
                    bool mouse = GUI.Button(vr, GUIContent.none, GUIStyle.none);
                    if (mouse) MenuSound(true);
                    bool pad = !mouse && PadActivated(vr);
                    // A mouse click always opens typed entry when commit is set; pad activation
                    // does so only if the last prompt device wasn't the pad. For example, with
                    // commit set, click null and the pad as device, activation plays the error
                    // sound.
                    bool typeIn = commit != null && (mouse || _promptDevice != NavDevice.Pad);
                    if (mouse || pad)
                    {
                        if (typeIn) StartNumEdit(key, editText, commit);
                        else if (click != null) click();
                        else MenuSound(UiSound.Error);
                    }
                }
            }
            else if (!clickable) PadRefused(vr);
            // The right arrow is drawn after the value.
            ArrowBtn(rr, true, inc, dec, inc);
        }

        /// <summary>Next multiple of <paramref name="step"/> above or below <paramref name="v"/>, clamped
        /// to the range.</summary>
        private static double StepFrom(double v, double step, int dir, double lo, double hi)
        {
            // A non-positive step is treated as 1.
            if (step <= 0) { step = 1; }
            double i = v / step;
            // The 1e-6 nudge makes a value already on the grid move a full step. For 0.3 with step
            // 0.1, i is 2.9999999999999996: up gives floor(3.0000009) + 1 = 4, which is 0.4, and
            // down gives 3 - 1 = 2, which is 0.2. Off-grid, 0.25 goes up to 0.3 and down to 0.2.
            double next = dir > 0 ? Math.Floor(i + 1e-6) + 1d : Math.Ceiling(i - 1e-6) - 1d;
            // Rounding to 4 places removes products such as 0.30000000000000004.
            next = Math.Round(next * step, 4);
            // Clamped to the range; if lo exceeds hi, the result is lo.
            return Math.Max(lo, Math.Min(hi, next));
        }

        /// <summary>
        /// Maps a notice anchor to a vote row id. Boon and milestone both map to "run", matching
        /// the run row carrying both notices; unknown anchors give "".
        /// </summary>
        private static string VoteIdFor(string anchor)
        {
            switch (anchor)
            {
                case "route": return "route";
                case "heat": return "heat";
                case "boon": case "milestone": return "run";
                case "drill": return "drill";
                case "sponsor": return "sponsor";
                case "team": return "team";
                default: return "";
            }
        }

        // ---------------------------------------------------------------
        // Votes tab
        // ---------------------------------------------------------------

        private void DrawVotesTab(Rect area)
        {
            // Vote rows are rebuilt on every call.
            BuildVoteRows();
            // A selection whose vote no longer exists is cleared; "team" is exempt because the
            // contract box draws it, not a row.
            if (_voteSel != "" && _voteSel != "team" && !_voteRows.Exists(v => v.Id == _voteSel))
                _voteSel = "";

            float y = area.y;
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "VOTES AND CHOICES",
                "Route, heat, boons, milestone rewards, team contracts and crew votes");
            // The box is given the cursor separately and returns the new cursor; a larger value
            // means it drew something.
            float grew = DrawTeamContractBox(new Rect(area.x, 0, area.width, 0), y);
            bool showDetail = grew > y;
            y = grew;

            // The empty state shows only when there are no rows and the contract box drew nothing.
            if (_voteRows.Count == 0 && !showDetail)
            {
                EmptyState(new Rect(area.x, y, area.width, area.yMax - y), "list", "Nothing to vote on right now",
                    "Route, heat and boon votes open in the shop between levels, team contracts at the start of a level, and milestone rewards when the team reaches one.", "");
                ShowDetail(TabDetail("No votes", "Votes and choices show here when they open."));
                return;
            }

            float rowH = Mathf.Max(BtnH, LineH(_bodyB) + 16f);
            foreach (VoteRow v in _voteRows)
            {
                Rect row = new Rect(area.x, y, area.width, rowH);
                bool open = _voteSel == v.Id;
                bool hov = Hover(row);
                // Icon: decided shows Maxed, rows with Mine set show Selected, others show Info.
                UiStatus sv = v.Done ? UiStatus.Maxed : v.Mine ? UiStatus.Selected : UiStatus.Info;
                Card(row, open, hov && !open, false, v.Col);
                float sz = Mathf.Round(LineH(_smallLine) * 0.9f);
                StatusIcon(new Rect(row.x + PadIn, row.y + (rowH - sz) / 2f, sz, sz), sv);
                // Decided rows keep their own button label; an open row shows Close.
                string act = v.Done ? v.Btn : open ? "Close" : v.Btn;
                float bw = BtnW(act, 120f);
                Rect b = new Rect(row.xMax - bw - 4f, row.y + 2f, bw, rowH - 4f);
                float tx = row.x + PadIn + sz + 8f;
                Label(new Rect(tx, row.y + (rowH - LineH(_smallLine)) / 2f, b.x - tx - 8f, LineH(_smallLine) + 2f), v.Text, _smallLine);
                // The version is the hash of the row text, so a change in that text re-stages the
                // detail while the pointer stays on the row or its button.
                if (DetailHit(row, v.Id, v.Text.GetHashCode()) || DetailHit(b, v.Id, v.Text.GetHashCode()))
                {
                    DetailInfo d = _tabDetail;
                    // Text before the first double space is the name, the rest is the current state.
                    string txt = StripRich(v.Text);
                    int dp = txt.IndexOf("  ", StringComparison.Ordinal);
                    // The split requires the double space after the start; "Heat  3 votes" gives
                    // the name "Heat" and the state "3 votes".
                    d.Name = dp > 0 ? txt.Substring(0, dp).Trim() : txt;
                    // "Your choice" applies only to an undecided run row with Mine set whose
                    // button is neither Vote nor Change.
                    d.Type = v.Id == "run" && v.Mine && v.Btn != "Vote" && v.Btn != "Change" ? "Your choice" : v.Done ? "Decided" : "Team vote";
                    d.Status.Add(v.Done ? (UiStatus.Maxed, "Decided") : v.Mine ? (UiStatus.Pending, "Waiting for you") : (UiStatus.Selected, "You've voted"));
                    d.Now = dp > 0 ? txt.Substring(dp).Trim() : "";
                    d.NextNote = v.Done ? "" : "Open it to see every option and pick one. Changing your vote is fine until it closes.";
                    string id = v.Id;
                    // The id is copied to a local so the callback toggles this row; it also resets
                    // the panel scroll.
                    if (!v.Done) d.Act(open ? "Close" : "Open", BtnKind.Primary, true, () => { _voteSel = _voteSel == id ? "" : id; _voteScroll = Vector2.zero; });
                }
                if (Btn(b, act))
                {
                    // The button of a decided row records RunShape.Cur.RouteFor in _routeSeenFor
                    // instead of opening a panel.
                    if (v.Done) { _routeSeenFor = RunShape.Cur.RouteFor; MenuSound(UiSound.Tick); }
                    else { _voteSel = open ? "" : v.Id; _voteScroll = Vector2.zero; MenuSound(UiSound.Click); }
                }
                else if (!v.Done && Clicked(row)) { _voteSel = open ? "" : v.Id; _voteScroll = Vector2.zero; }
                // The run row carries both the milestone and the boon notice.
                if (!open && v.Mine && !v.Done)
                {
                    // The run row highlights both the milestone and the boon notices.
                    if (v.Id == "run") { NoticeHighlight("milestone", row, b); NoticeHighlight("boon", row, b); }
                    else NoticeHighlight(v.Id, row, b);
                }
                // Rows are separated by 4 px.
                y += rowH + 4f;
            }

            // The open vote's panel goes underneath the rows.
            Rect panel = new Rect(area.x, y + 8f, area.width, area.yMax - y - 8f);
            // The detail panel is filled before the vote panel is drawn, with a hint as its empty
            // state.
            ShowDetail(TabDetail("Point at a vote", "What it decides and whether it's waiting for you show here. Open it to vote."));
            // No panel is drawn for no selection or for "team", or when less than 40 px remains.
            if (_voteSel == "" || _voteSel == "team" || panel.height < 40f) return;
            // Whether to scroll is decided from the height measured on the previous call; that
            // height is corrected at the end of this call.
            bool scroll = _voteContentH > panel.height;
            float pw = scroll ? ScrollW(panel) : panel.width;
            if (scroll) _voteScroll = BeginScroll(ScrollVotes, panel, _voteScroll, new Rect(0, 0, pw, _voteContentH));
            // Inside the scroll view, coordinates are local, so the content rect starts at 0,0.
            Rect pr = scroll ? new Rect(0, 0, pw, _voteContentH) : panel;
            float oy0 = pr.y;
            float oy = oy0;

            // Each panel draws from oy and returns the cursor after it; an id with no panel leaves
            // oy unchanged.
            if (_voteSel == "run") oy = DrawRunShapePanel(pr, oy);
            else if (_voteSel == "route") oy = DrawRoutePanel(pr, oy);
            else if (_voteSel == "heat") oy = DrawHeatPanel(pr, oy);
            else if (_voteSel == "drill" || _voteSel == "sponsor") oy = DrawVotePanelC(pr, oy, _voteSel);

            if (scroll) EndScroll();
            float h = oy - oy0;
            // A panel that drew nothing, or an id with no panel, clears the selection.
            if (h <= 0f) { _voteSel = ""; return; }
            // Changes of a pixel or less are ignored, so the scroll decision doesn't flip on tiny
            // differences.
            if (Mathf.Abs(h - _voteContentH) > 1f) _voteContentH = h;
        }
    }
}
