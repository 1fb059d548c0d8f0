/*
 * Draws the menu's search box and on-screen key board, the key shortcuts that move focus to the
 * box, the settings screen (category column, toggle rows, detail panel and action bar), and the
 * shop research section with its lock reasons. Focus hand-offs are done by setting flags such as
 * _searchFocusReq and _oskFocusPending, which the next Repaint turns into a _focusKey. Settings
 * rows register their category through CtlCat while drawing, and DrawSettingsSide copies that list
 * into _ctlCatsShown. NoteSetting records the hovered or focused row in the _setPick fields, and
 * SettingsDetail builds the side panel from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Search box pieces: a magnifier and a clear X.
        private Texture2D SearchIcon()
        {
            // The texture is built once and kept in _texSearch, so every later call returns the
            // same object.
            if (_texSearch != null) return _texSearch;
            // This is a 32x32 white mask with no mipmaps, so the icon's shape lives entirely in
            // the alpha channel. Bilinear filtering with clamped edges lets it scale to any icon
            // size without wrapping artefacts.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[32 * 32];
            for (int row = 0; row < 32; row++)
                for (int col = 0; col < 32; col++)
                {
                    // Each pixel is sampled at its centre, so pixel (0,0) is measured at (0.5,
                    // 0.5).
                    float px = col + 0.5f, py = row + 0.5f;
                    // Lens ring around (13, 13), handle from (20, 20) to (29, 29).
                    float ring = 1f - Mathf.Clamp01(Mathf.Abs(Vector2.Distance(new Vector2(px, py), new Vector2(13, 13)) - 9f) - 1.6f);
                    // t projects the pixel onto the handle's diagonal and clamps it to the
                    // segment. For pixel centre (25.5, 25.5), t = 11/18 ≈ 0.61, so along = 25.5
                    // and the nearest handle point is the pixel itself. Separately, the ring is
                    // fully opaque within 1.6 of radius 9 and fades out over the next pixel.
                    float t = Mathf.Clamp01((px - 20f + (py - 20f)) / 18f);
                    float along = 20f + 9f * t;
                    // The handle is opaque within 2.2 of its nearest point on the diagonal and
                    // fades to zero one pixel further out.
                    float handle = 1f - Mathf.Clamp01(Vector2.Distance(new Vector2(px, py), new Vector2(along, along)) - 2.2f);
                    // The rows are flipped because Unity texture data starts at the bottom row
                    // while this loop counts from the top. That flip puts the handle at the lower
                    // right on screen. Alpha is the larger of the two shapes, so where ring and
                    // handle overlap they merge without doubling.
                    pixels[(31 - row) * 32 + col] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Max(ring, handle) * 255f));
                }
            tex.SetPixels32(pixels);
            // Passing true drops the CPU-side pixel copy after upload, so the texture cannot be
            // read back or edited afterwards.
            tex.Apply(false, true);
            // This flag keeps the texture out of saved scenes and stops scene unloads from
            // destroying the cached instance.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return _texSearch = tex;
        }
        /// <summary>
        /// Returns the single action taken this frame: Type on a mouse click, Pad or Typing on a
        /// controller press, Clear from the X button, or None. The box only draws and reports;
        /// callers act on the result.
        /// </summary>
        private SearchAct SearchBox(Rect r, string query, bool typing, string placeholder)
        {
            SearchAct act = SearchAct.None;
            bool hasQ = query.Length > 0;
            // The clear button reserves width only while there is text. The main box then shrinks
            // by that width plus a 4-pixel gap.
            float clearW = hasQ ? Mathf.Max(BtnH, TextW("> X", _btn) + S4) : 0;
            Rect main = new Rect(r.x, r.y, r.width - (hasQ ? clearW + 4 : 0), r.height);
            bool hov = Hover(main);
            // The box stays highlighted while text is being typed or while the on-screen board is
            // open.
            Box(main, typing || _osk, hov, false);
            float ic = Mathf.Round(r.height * 0.55f);
            Rect iconR = new Rect(main.x + PadIn, main.y + (main.height - ic) / 2, ic, ic);
            Color pre = GUI.color;
            GUI.color = typing || _osk ? Accent : hov ? AccentSoft : TextMuted;
            GUI.DrawTexture(iconR, SearchIcon(), ScaleMode.ScaleToFit, true);
            GUI.color = pre;
            // The display string is rebuilt only when the query or placeholder reference, or the
            // typing flag, changes. A new string with the same text still triggers a rebuild, but
            // an unchanged one costs no allocation per frame.
            if (!ReferenceEquals(query, _sbFor) || typing != _sbTyping || !ReferenceEquals(placeholder, _sbPlaceholder))
            {
                _sbFor = query; _sbTyping = typing; _sbPlaceholder = placeholder;
                // A trailing underscore acts as a caret. An empty query shows just "_" while
                // typing, and otherwise the placeholder in grey rich text.
                _sbShown = hasQ ? (typing ? query + "_" : query)
                    : typing ? "_" : "<color=#9a9ca0>" + placeholder + "</color>";
            }
            Rect txtR = new Rect(iconR.xMax + PadIn, main.y + (main.height - LineH(_body)) / 2 - 1, main.xMax - iconR.xMax - S4, LineH(_body) + 2);
            Label(txtR, _sbShown, _body);
            int key = KeyFor(main);
            // The box's key is kept so that SearchToResults can start moving focus from the box.
            _searchBoxKey = key;
            // A pending focus request is consumed only during Repaint, when this frame's key is
            // known. Other event types leave the request waiting.
            if (_searchFocusReq && Event.current.type == EventType.Repaint)
            { _focusKey = key; _searchFocusReq = false; }
            // While a dialog is open, the box ignores input unless it is itself being drawn inside
            // that dialog.
            if (!_dialogOpen || _inDialog)
            {
                // A mouse click gives Type. A controller press gives Pad only when the last prompt
                // device was a pad, and Typing otherwise.
                if (GUI.Button(main, GUIContent.none, GUIStyle.none)) { MenuSound(true); act = SearchAct.Type; }
                else if (PadActivated(main)) act = _promptDevice == NavDevice.Pad ? SearchAct.Keys : SearchAct.Type;
            }
            // The X button sits 4 pixels to the right of the shrunken box, spanning the full
            // height.
            if (hasQ && Btn(new Rect(main.xMax + 4, r.y, clearW, r.height), "X")) act = SearchAct.Clear;
            return act;
        }
        /// <summary>
        /// Draws the letter board starting at y and edits query in place, never letting it grow
        /// past maxLen. It returns the y just below the panel plus an 8-pixel gap, so the caller
        /// can keep stacking content.
        /// </summary>
        private float DrawSearchKeys(Rect area, float y, ref string query, int maxLen)
        {
            float pad = PadIn, gap = 4, inner = area.width - 2 * pad;
            float colW = Mathf.Max(BtnH * 1.1f, TextW("> W", _btn) + S4);
            // The extra gap on each side allows for the last column having no trailing gap. For
            // example, inner 400, gap 4 and colW 50 give floor(404/54) = 7 columns, and the result
            // is clamped to 4..18.
            int per = Mathf.Clamp(Mathf.FloorToInt((inner + gap) / (colW + gap)), 4, 18);
            // When the minimum of 4 columns would overflow, the columns shrink so that exactly per
            // of them fill the inner width.
            if (per * (colW + gap) - gap > inner) colW = (inner - (per - 1) * gap) / per;
            // This is ceiling division: 10 keys at 4 per row need 3 rows.
            int letterRows = (PresetKeys.Length + per - 1) / per;
            float defW = Mathf.Max(colW * 2f, TextW("> DELETE", _btn) + S4);
            int defKeys = 4;
            // Estimates how many rows the four wide keys wrap into, at least one. The Max(1f, …)
            // guards against dividing by a zero or negative width.
            int defRows = Mathf.Max(1, Mathf.CeilToInt(defKeys * (defW + gap) / Mathf.Max(1f, inner + gap)));
            // The panel height covers padding on both sides plus every row and its gap, less the
            // one trailing gap.
            float panH = pad * 2 + letterRows * (BtnH + gap) + defRows * (BtnH + gap) - gap;
            Rect panel = new Rect(area.x, y, area.width, panH);
            Box(panel, false, false);
            float bx = panel.x + pad, yy = panel.y + pad;
            for (int i = 0; i < PresetKeys.Length; i++)
            {
                int row = i / per, col = i % per;
                Rect r = new Rect(bx + col * (colW + gap), yy + row * (BtnH + gap), colW, BtnH);
                // After the board is opened from a pad, the first letter key takes focus on the
                // next Repaint so the controller lands on the board.
                if (i == 0 && _oskFocusPending && Event.current.type == EventType.Repaint)
                { _focusKey = KeyFor(r); _oskFocusPending = false; }
                // The button shows PresetKeys[i] but appends PresetLetters[i] lowercased. Presses
                // are ignored once the query reaches maxLen.
                if (Btn(r, PresetKeys[i]) && query.Length < maxLen)
                    query += char.ToLowerInvariant(PresetLetters[i]);
            }
            yy += letterRows * (BtnH + gap);
            float nx = bx;
            for (int i = 0; i < defKeys; i++)
            {
                // The 0.5-pixel tolerance keeps float rounding from wrapping a key that fits
                // exactly.
                if (nx + defW > panel.xMax - pad + 0.5f)
                { nx = bx; yy += BtnH + gap; }
                Rect r = new Rect(nx, yy, defW, BtnH);
                nx += defW + gap;
                switch (i)
                {
                    // Space is disabled on an empty query, which prevents a leading space, and
                    // also at the length limit.
                    case 0: if (Btn(r, "Space", query.Length > 0 && query.Length < maxLen)) query += " "; break;
                    case 1: if (Btn(r, "Delete", query.Length > 0)) query = query.Substring(0, query.Length - 1); break;
                    case 2: if (Btn(r, "Clear", query.Length > 0)) query = ""; break;
                    case 3:
                        // Done closes the board and asks the search box to take focus again on the
                        // next Repaint.
                        if (Btn(r, "Done"))
                        {
                            _osk = false; _searchFocusReq = true;
                        }
                        break;
                }
            }
            return panel.yMax + 8;
        }
        // Keyboard-only players: press a key, get focus on the box.
        private bool SearchShortcutKey(Event e)
        {
            // The shortcut is ignored while a dialog, a key rebind or a number edit is active, so
            // a "/" typed there is not taken away from it.
            if (!_menuOpen || _dialogOpen || _rebind != Rebind.None || _numEditKey != 0)
                return false;
            // "/" or ctrl+F, only on the search screens.
            bool slash = !e.control && (e.keyCode == KeyCode.Slash || e.keyCode == KeyCode.KeypadDivide);
            bool ctrlF = e.control && e.keyCode == KeyCode.F;
            if (!slash && !ctrlF) return false;
            // The key is consumed only on tabs that draw a search box. Elsewhere it is left for
            // other handlers.
            if (!TabHasSearch) return false;
            FocusSearch(false);
            return true;
        }
        private bool TabHasSearch
        {
            get
            {
                // An out-of-range tab index yields an empty name, which reports no search.
                string t = _tab < TabNames.Length ? TabNames[_tab] : "";
                return t == "Host" || t == "Guide";
            }
        }
        // Open the editor on a keyboard, the pad's key board on a pad.
        private void FocusSearch(bool pad)
        {
            // Any number being edited is cancelled first, and preset typing is turned off, so only
            // one text input is ever active.
            CancelNumEdit();
            if (_presetTyping) { _presetTyping = false; _searching = false; }
            _searchFocusReq = true;
            // A pad opens the on-screen board with typing off. A keyboard does the opposite, so
            // the two input modes never run together.
            if (pad)
            {
                _searching = false; _osk = true; _oskFocusPending = true;
            }
            else
            {
                _osk = false; _searching = true;
            }
            MenuSound(UiSound.Click);
        }
        // Leave the search box with the results one step down.
        private void SearchToResults()
        {
            // Typing stops and navigation switches to focus mode in pad style, so arrow keys move
            // between controls.
            _searching = false;
            EnterFocusMode(NavDevice.Keyboard);
            _padMode = true;
            // Focus is placed on the box first, so one step down lands on the first control below
            // it. If the box has not been drawn yet (key 0), the move starts from the current
            // focus.
            if (_searchBoxKey != 0) _focusKey = _searchBoxKey;
            MoveFocus(new Vector2(0, 1));
        }
        /// <summary>
        /// Categories register in drawing order, and each name's index is the count at the time of
        /// its call. The call returns true only for the selected index: with _ctlCat = 2, the third
        /// call returns true and records its name in _ctlCurName.
        /// </summary>
        private bool CtlCat(string name)
        {
            _ctlCats.Add(name);
            _ctlOn = _ctlCats.Count - 1 == _ctlCat;
            if (_ctlOn) _ctlCurName = name;
            return _ctlOn;
        }
        private bool CtlShowing(string name)
        {
            // Reads the list copied by DrawSettingsSide rather than the one being filled this
            // pass. It gives false when the selected index is past the end.
            return _ctlCat < _ctlCatsShown.Count && _ctlCatsShown[_ctlCat] == name;
        }
        // Setting by the inspector label, for hover previews.
        private BepInEx.Configuration.ConfigEntryBase SettingByLabel(string label)
        {
            // The label map is built lazily on first use and then kept. Keys are the upper-case
            // labels as drawn, and an unknown label yields null.
            if (_setByLabel == null)
            {
                var cfg = Plugin.Cfg;
                _setByLabel = new Dictionary<string, BepInEx.Configuration.ConfigEntryBase>
                {
                    ["TEXT SIZE"] = cfg.UiTextScale, ["HUD SIZE"] = cfg.HudScale, ["LIST"] = cfg.NoticeListPos,
                    ["CLASS TAB"] = cfg.ClassTabStart, ["RUN STATUS"] = cfg.RunLineMode,
                    ["AUTO-HIDE"] = cfg.NoticeAutoHide, ["ASK BEFORE SALVAGE"] = cfg.SalvageConfirm,
                    ["DURATION"] = cfg.PopupDuration, ["MAX SHOWN"] = cfg.PopupMaxStack,
                    ["FEEDBACK"] = cfg.HealFeedback, ["BIG HEAL"] = cfg.LargeHealThreshold,
                    ["MENU BUTTON HOLD TIME"] = cfg.PadMenuHoldSeconds, ["ELEMENT VISUALS"] = cfg.ElementVfx,
                    ["NAMEPLATE RANGE"] = cfg.NameplateRange, ["HEALTH BAR RANGE"] = cfg.PerfBarRange,
                    ["FLOOR RINGS"] = cfg.PerfFxRings, ["HUD CARD"] = cfg.HudCardShow,
                    ["CLASS LINES"] = cfg.HudClassLines, ["CONTRACTS PANEL"] = cfg.HudContracts,
                    ["HEALING POP-UPS"] = cfg.HealFeedback,
                };
            }
            return _setByLabel.TryGetValue(label, out var e) ? e : null;
        }
        private void NoteSetting(Rect r, string label, BepInEx.Configuration.ConfigEntryBase entry = null,
            string boundTo = "")
        {
            // The pick is recorded only on Repaint and never during a probe pass, so hidden
            // measuring layouts do not change it.
            if (_probeOn || Event.current.type != EventType.Repaint) return;
            // A row counts when it has focus, or, outside pad mode, when the mouse is over it.
            if (!IsFocused(r) && (_padMode || !r.Contains(Event.current.mousePosition))) return;
            // Nothing is rewritten while the same label, entry, binding and category are still
            // picked.
            if (ReferenceEquals(label, _setPickRaw) && ReferenceEquals(entry, _setPickEntry)
                && boundTo == _setPickBound && _setPickCat == _ctlCurName) return;
            _setPickRaw = label; _setPickBound = boundTo;
            // An all-caps label becomes sentence case, so "TEXT SIZE" becomes "Text size".
            // One-letter and mixed-case labels stay as they are.
            _setPickLabel = label.Length > 1 && label == label.ToUpperInvariant()
                ? label.Substring(0, 1) + label.Substring(1).ToLowerInvariant() : label;
            _setPickEntry = entry; _setPickCat = _ctlCurName;
            _setPickExtra = boundTo != "" ? "Bound to: " + boundTo : "";
        }
        // A setting's current value, written out.
        private static string FmtSetting(object v)
        {
            // Floats and doubles keep at most two decimals in invariant culture: 1.5 becomes "1.5"
            // and 0.333 becomes "0.33". Null and empty strings show "-", and KeyCode.None shows
            // "Unbound".
            return v switch
            {
                null => "-",
                bool b => b ? "On" : "Off",
                float f => f.ToString("0.##", CultureInfo.InvariantCulture),
                double d => d.ToString("0.##", CultureInfo.InvariantCulture),
                KeyCode k => k == KeyCode.None ? "Unbound" : k.ToString(),
                string t => t == "" ? "-" : t,
                _ => v.ToString() ?? "-",
            };
        }
        private void DrawSettingsSide(Rect side)
        {
            // This snapshots the categories registered while the rows were drawn. CtlShowing and
            // the loop below read this copy.
            _ctlCatsShown.Clear();
            _ctlCatsShown.AddRange(_ctlCats);
            float catH = Mathf.Max(BtnH - 4, LineH(_bodyB) + 16);
            float y = side.y;
            // If all cards plus their 4-pixel gaps overflow the column, they share its height
            // instead. With height 300 and 10 categories, each card gets 26, but never less than a
            // line plus 4.
            if (_ctlCatsShown.Count > 0 && _ctlCatsShown.Count * (catH + 4) > side.height)
                catH = Mathf.Max(LineH(_bodyB) + 4, side.height / _ctlCatsShown.Count - 4);
            for (int i = 0; i < _ctlCatsShown.Count; i++)
            {
                Rect r = new Rect(side.x, y, side.width, catH);
                // Cards that would end below the column are not drawn.
                if (r.yMax > side.yMax) break;
                bool on = i == _ctlCat, hv = Hover(r);
                Card(r, on, hv && !on, false);
                float ic = Mathf.Round(LineH(_bodyB) * 0.95f);
                DrawIcon(new Rect(r.x + PadIn, r.y + (catH - ic) / 2, ic, ic),
                    _ctlCatsShown[i], on ? ClassTheme.Cur.AccentText : TextSecondary);
                float tx = r.x + PadIn + ic + 8;
                ShadowLabel(new Rect(tx, r.y + (catH - LineH(_bodyB)) / 2, r.xMax - PadIn - tx,
                    LineH(_bodyB) + 2), _ctlCatsShown[i].ToUpperInvariant(), _bodyB,
                    on ? ClassTheme.Cur.AccentText : TextMain);
                // Selecting a different category scrolls its list back to the top. Clicking the
                // current one does nothing.
                if (Clicked(r) && i != _ctlCat)
                {
                    _ctlCat = i; _controlsScroll = Vector2.zero; MenuSound(UiSound.Tick);
                }
                y += catH + 4;
            }
            // The unsaved counter is drawn only when there are changes and a line still fits below
            // the cards.
            int unsaved = SettingsSync.Unsaved ? SettingsSync.UnsavedCount() : 0;
            if (unsaved > 0 && y + LineH(_smallLine) <= side.yMax)
            {
                float lh = LineH(_smallLine), ic = Mathf.Round(lh * 0.8f);
                y += 8;
                StatusIcon(new Rect(side.x, y + (lh - ic) / 2, ic, ic), UiStatus.Pending);
                Label(new Rect(side.x + ic + 4, y, side.width - ic - 4, lh + 2),
                    $"{unsaved} change{(unsaved == 1 ? "" : "s")} not saved", _smallLine);
            }
        }
        /// <summary>
        /// A row is at least a button high, and grows when bold text plus 16 pixels of padding is
        /// taller.
        /// </summary>
        private float SettingRowH => Mathf.Max(BtnH, LineH(_bodyB) + 16);
        private string NiceLabel(string label)
        {
            // Results are cached per label, using the same all-caps to sentence-case rule as
            // NoteSetting.
            if (_niceLabel.TryGetValue(label, out string n)) return n;
            n = label.Length > 1 && label == label.ToUpperInvariant()
                ? label.Substring(0, 1) + label.Substring(1).ToLowerInvariant() : label;
            _niceLabel[label] = n;
            return n;
        }
        // The setting's description, cut to its first sentence.
        private string SettingSummary(BepInEx.Configuration.ConfigEntryBase e)
        {
            // Summaries are cached per entry, and a null entry yields an empty string.
            if (e == null) return "";
            if (_setSummary.TryGetValue(e, out string s)) return s;
            string d = e.Description?.Description ?? "";
            int lead = d.IndexOf(": ", StringComparison.Ordinal);
            // A leading "Name: " prefix is dropped only when its colon falls within the first
            // 24 characters.
            if (lead > 0 && lead < 24) d = d.Substring(lead + 2);
            // Text is cut at the first ". ", then trailing dots are trimmed and the first letter
            // capitalized. "shows xp. Also more." becomes "Shows xp".
            int dot = d.IndexOf(". ", StringComparison.Ordinal);
            if (dot > 0) d = d.Substring(0, dot);
            d = d.TrimEnd('.');
            if (d.Length > 0) d = char.ToUpperInvariant(d[0]) + d.Substring(1);
            _setSummary[e] = d;
            return d;
        }
        // The row card with its name and description, shared by all
        // settings types.
        private void SettingRowFrame(Rect left, Rect row, string name, BepInEx.Configuration.ConfigEntryBase e)
        {
            bool rowHov = Hover(row);
            // A row counts as changed only while unsaved edits exist and its saved original
            // differs from the current value.
            bool changed = e != null && SettingsSync.Unsaved
                && SettingsSync.OriginalOf(e) is { } og && !Equals(og, e.BoxedValue);
            Card(row, false, rowHov, false);
            // The name column scales with the row width, clamped between 150 and 260
            // pixels.
            float nameW = Mathf.Clamp(row.width * 0.3f, 150f, 260f);
            float lh = LineH(_bodyB), sh = LineH(_smallLine);
            // The fit-cache key includes the rounded width, so text is refitted whenever the row
            // is resized.
            ShadowLabel(new Rect(left.x + PadIn, row.y + (row.height - lh) / 2, nameW, lh + 2),
                FitWidth("sn|" + name + nameW.ToString("0"), name.ToUpperInvariant(), _bodyB, nameW),
                _bodyB, TextMain);
            float descX = left.x + PadIn + nameW + 8, right = left.xMax - 8;
            // The Changed chip takes space from the right edge before the description width is
            // measured.
            if (changed)
            {
                float cw = ChipW("Changed", true);
                Chip(right - cw, row.y + (row.height - ChipH) / 2, UiStatus.Pending, "Changed");
                right -= cw + 8;
            }
            string summary1 = SettingSummary(e); float descW = right - descX;
            // The description is drawn only when it is non-empty and its space exceeds 50.
            if (summary1 != "" && descW > 50f)
                Label(new Rect(descX, row.y + (row.height - sh) / 2, descW, sh + 2),
                    FitWidth("ss|" + name + descW.ToString("0"), summary1, _smallLine, descW),
                    _smallLine);
        }
        private void SettingRowToggle(Rect r, string name, BepInEx.Configuration.ConfigEntry<bool> entry,
            bool on, bool enabled, Action flip)
        {
            // The switch column is at least 64 pixels wide, or wider when "OFF" plus 52 pixels
            // needs more.
            float sw = Mathf.Max(64f, TextW("OFF", _smallLine) + 52f);
            Rect left = new Rect(r.x, r.y, r.width - sw - 8, r.height);
            SettingRowFrame(left, r, name, entry);

            // The switch is at most 22 high, with a width of 1.9 times its height. The knob is
            // inset 3 pixels and sits right when on and left when off.
            float h = Mathf.Round(Mathf.Min(22f, r.height - PadIn));
            float tw = h * 1.9f;
            Rect tog = new Rect(r.xMax - PadIn - tw, r.y + (r.height - h) / 2, tw, h);
            var pal = ClassTheme.Cur;
            Fill(tog, !enabled ? pal.PanelDim : on ? Accent : pal.PanelHi);
            Border(tog, pal.Line);
            float kn = h - 6;
            Fill(new Rect(on ? tog.xMax - 3 - kn : tog.x + 3, tog.y + 3, kn, kn),
                on ? pal.OnAccent : TextMuted);
            string label = on ? "ON" : "OFF";
            float lw = TextW(label, _smallLine);
            Label(new Rect(tog.x - 8 - lw, r.y + (r.height - LineH(_smallLine)) / 2, lw + 2,
                LineH(_smallLine) + 2), label, _smallLine);

            // A disabled row plays the error sound on click and skips all other handlers.
            if (!enabled) { if (Clicked(r)) MenuSound(UiSound.Error); return; }
            if (Clicked(r)) flip();
            // Both adjust directions call flip, so either left or right toggles the value.
            AdjustHandlers(r, flip, flip);
        }
        // Detail for the highlighted setting in the side panel: what it
        // does, whether it has unsaved changes, and its default.
        private DetailInfo SettingsDetail()
        {
            // The same DetailInfo object is reused across frames. The no-pick state is rebuilt
            // only when the panel still holds a setting or lacks its empty title.
            DetailInfo d = _setDetail;
            if (_setPickLabel == "")
            {
                if (d.Name != "" || d.EmptyTitle == "")
                {
                    d.Begin("");
                    d.EmptyTitle = "Select a setting";
                    d.EmptyText = "What it does, its default and what you changed show here.";
                }
                return d;
            }
            var entry = _setPickEntry;
            object value = entry?.BoxedValue;
            object og = entry != null ? SettingsSync.OriginalOf(entry) : null;
            bool pending = entry != null && og != null && !Equals(og, value);
            // The signature covers every input shown. History.Count changes after an undo and
            // _layoutVersion after a relayout, so either one forces a rebuild.
            var hash = new HashCode();
            hash.Add(_setPickLabel); hash.Add(_setPickCat); hash.Add(_setPickExtra);
            hash.Add(FmtSetting(value)); hash.Add(pending);
            hash.Add(SettingsSync.History.Count); hash.Add(_layoutVersion);
            int sig = hash.ToHashCode();
            // The panel is rebuilt only when the signature changes or it has no name.
            if (sig == _setDetailSig && d.Name != "") return d;
            _setDetailSig = sig;
            d.Begin(_setDetailSig.ToString());
            // Host-synced entries are labelled as host settings and get no Default button.
            bool synced = entry != null && SettingsSync.IsSynced(entry.Definition);
            d.Type = "Setting · " + _setPickCat + " · " + (synced ? "host setting" : "your game only");
            d.Name = _setPickLabel;
            if (pending) d.Status.Add((UiStatus.Pending, "Changed, not saved"));
            string desc = entry?.Description?.Description ?? "";
            // Description, binding line and grey current value are joined with line breaks. With
            // no description, the label and a full stop stand in.
            d.Now = (desc != "" ? desc : _setPickLabel + ".")
                + (_setPickExtra != "" ? "\n" + _setPickExtra : "")
                + (entry != null ? "\n<color=#9a9ca0>Now: " + FmtSetting(value) + "</color>" : "");
            if (pending) d.Next.Add((_setPickLabel, FmtSetting(og), FmtSetting(value), true));
            if (entry != null)
                d.Needs = "Default: " + FmtSetting(entry.DefaultValue)
                    + ". Saved in the config file under [" + entry.Definition.Section + "] " + entry.Definition.Key + ".";
            if (entry != null && !synced)
            {
                // The entry is copied to a local so the closure keeps this pick even after
                // _setPickEntry changes.
                var e2 = entry;
                // The Default button is disabled when the value already equals the default. The
                // reset runs through SaveLocalChange.
                d.Act("Default", BtnKind.Secondary, !Equals(entry.DefaultValue, value),
                    () => SettingsSync.SaveLocalChange(() => e2.BoxedValue = e2.DefaultValue),
                    "Already the default.");
            }
            return d;
        }
        // Action bar: Save saves everything, Undo takes back the last
        // change, Reset section and Reset all put your own values back
        // to their defaults, Undo gets them back.
        private void SettingsActionBar()
        {
            bool unsaved = SettingsSync.Unsaved;
            // Save and Undo are enabled only while there are unsaved changes.
            BarAct("Save", BtnKind.Primary, unsaved, () =>
            {
                SettingsSync.SaveAll(); MenuSound(UiSound.Confirm); Toast("Settings saved", Good, 3f);
            }, noHint: "Nothing changed yet.");
            BarAct("Undo", BtnKind.Secondary, unsaved, () =>
            {
                SettingsSync.UndoLast(); MenuSound(UiSound.Back);
            }, noHint: "Nothing to undo.");
            // The section's reset action comes from the drawn category. With no reset action, the
            // button is disabled.
            var reset = _ctlReset;
            BarAct("Reset section", BtnKind.Secondary, reset != null, () =>
            {
                if (reset != null) { SettingsSync.SaveLocalChange(reset); MenuSound(UiSound.Back); }
            }, noHint: "This section has nothing to reset.");
            // Reset all always asks for confirmation first. On confirm it also cancels any key
            // rebind in progress.
            BarAct("Reset all", BtnKind.Danger, true, () =>
                AskConfirm("RESET ALL SETTINGS?",
                    "Every one of your own settings and key bindings goes back to its default. Undo takes it back until you save.",
                    "Reset all", () =>
                    {
                        SettingsSync.SaveLocalChange(ResetAllSettings);
                        _rebind = Rebind.None; MenuSound(UiSound.Back);
                    }, focusCancel: true),
                danger: true);
            int n = unsaved ? SettingsSync.UnsavedCount() : 0;
            BarNote(n > 0
                ? $"{n} change{(n == 1 ? "" : "s")} not saved · they apply now, Undo takes them back"
                : "Your own settings: they only change your game");
        }
        private static void ResetAllSettings()
        {
            // Each Reset call returns one config entry to its default, and HudVis.ResetAll handles
            // the HUD visibility settings. The whole call is wrapped in SaveLocalChange by the
            // caller.
            var cfg = Plugin.Cfg;
            Reset(cfg.MenuKey); Reset(cfg.AbilityKey);
            Reset(cfg.PadMenuButton); Reset(cfg.PadAbilityButton); Reset(cfg.PadMenuHoldSeconds);
            Reset(cfg.MenuConfirmKey); Reset(cfg.MenuBackKey); Reset(cfg.MenuTabLeftKey);
            Reset(cfg.MenuTabRightKey); Reset(cfg.MenuSecondaryKey);
            Reset(cfg.PadConfirmButton); Reset(cfg.PadBackButton); Reset(cfg.PadTabLeftButton);
            Reset(cfg.PadTabRightButton); Reset(cfg.PadSecondaryButton);
            Reset(cfg.PadMainTabLeftButton); Reset(cfg.PadMainTabRightButton);
            Reset(cfg.MenuAttrConfirmKey); Reset(cfg.MenuAttrResetKey);
            Reset(cfg.PadAttrConfirmButton); Reset(cfg.PadAttrResetButton);
            Reset(cfg.HumKey); Reset(cfg.HandOffKey); Reset(cfg.MimicSwapKey);
            Reset(cfg.CartFollowKey); Reset(cfg.PadCartFollowButton); Reset(cfg.SalvageKey); Reset(cfg.PadSalvageButton);
            Reset(cfg.PadHumButton); Reset(cfg.PadHandOffButton); Reset(cfg.PadMimicSwapButton);
            Reset(cfg.CallOutKey); Reset(cfg.PadCallOutButton);
            Reset(cfg.HighlightsKey); Reset(cfg.PadHighlightsButton);
            Reset(cfg.TeamPanelKey); Reset(cfg.PadTeamPanelButton);
            Reset(cfg.NoticeCycleKey); Reset(cfg.PadNoticeCycleButton);
            Reset(cfg.NoticeDismissKey); Reset(cfg.PadNoticeDismissButton);
            Reset(cfg.MenuClassViewKey); Reset(cfg.PadClassViewButton);
            Reset(cfg.UiTextScale); Reset(cfg.FitTextToBoxes); Reset(cfg.MaxTextGrow); Reset(cfg.ReducedEffects);
            Reset(cfg.PopupsEnabled);
            Reset(cfg.PopupXp); Reset(cfg.PopupLevel); Reset(cfg.PopupLoot);
            Reset(cfg.PopupContracts); Reset(cfg.PopupPerks); Reset(cfg.PopupOther);
            Reset(cfg.PopupCurrency);
            Reset(cfg.PopupDuration);
            Reset(cfg.PopupMaxStack); Reset(cfg.HealFeedback); Reset(cfg.HealSounds); Reset(cfg.LargeHealThreshold);
            Reset(cfg.MenuUndoKey);
            Reset(cfg.HudScale); Reset(cfg.ColorblindMode); Reset(cfg.ReducedMotion);
            Reset(cfg.ShowHud); Reset(cfg.UiSounds); Reset(cfg.HudCompact); Reset(cfg.NameplateRange);
            HudVis.ResetAll();
            Reset(cfg.PopupResearch);
            Reset(cfg.PerfPreset); Reset(cfg.PerfBarRange); Reset(cfg.PerfFxRings); Reset(cfg.ElementVfx);
            Reset(cfg.NoticeListPos); Reset(cfg.ClassTabStart); Reset(cfg.NoticeAutoHide); Reset(cfg.SalvageConfirm);
        }
        // Research unlocks, scrolling when taller than the area.
        private void DrawShopResearch(Rect area)
        {
            // Whether to scroll depends on the height measured on the previous Repaint. Inside the
            // scroll view, coordinates start at (0, 0).
            bool scrolled = area.height < _shopResH;
            Rect inner = area;
            if (scrolled)
            {
                _shopResScroll = BeginScroll(ScrollShopResearch, area, _shopResScroll,
                    new Rect(0, 0, ScrollW(area), _shopResH));
                inner = new Rect(0, 0, ScrollW(area), _shopResH);
            }
            float y = inner.y;
            // Each research group is drawn only when it has something to show, and each one
            // returns the y where the next begins.
            if (ShopResearchAnyE())
                y = DrawShopResearchE(inner, y);
            if (ShopResearchAnyC())
                y = DrawShopResearchC(inner, y);
            if (scrolled) EndScroll();
            // Getting the height is just laying it out again: same
            // rendering, so no extra work in normal use.
            if (Event.current.type == EventType.Repaint)
                _shopResH = Mathf.Max(40f, Mathf.Ceil(y - inner.y));
        }
        // Locked tabs say why they are locked.
        private bool SectionLocked(int s, out string why)
        {
            // Checks run in order and the first match supplies the reason: section 2 at tier 1
            // gives "Unlocks at Regular reputation". An open section returns false with an empty
            // reason.
            why = "";
            int tier = ShopTier;
            if (s == 2 && tier < 2) { why = "Unlocks at Regular reputation"; return true; }
            if (s == 7 && tier < 1) { why = "Unlocks at Customer reputation"; return true; }
            if (s == 5 && !Plugin.Cfg.ShopCrates.Value)
            { why = "Crates are turned off in this lobby"; return true; }
            if (s == 9 && !RunDepth.Unlocked("blackmarket"))
            {
                why = RunDepth.Enabled ? $"Unlocks at level {RunDepth.LevelOf("blackmarket")}"
                    : "Deep-run content is off in this lobby"; return true;
            }
            if (s == 11 && !Market.On)
            { why = "The market is turned off in this lobby"; return true; }
            if (s == 12 && !ShopResearchAnyE() && !ShopResearchAnyC())
            {
                why = Research.On ? "Research unlocks (Pawn Counter, Futures, Gun Bench, Gear Exchange) show here"
                    : "Research is turned off in this lobby"; return true;
            }
            if (s == 10 && !RunDepth.Unlocked("contraband"))
            {
                why = RunDepth.Enabled ? $"Unlocks at level {RunDepth.LevelOf("contraband")}"
                    : "Deep-run content is off in this lobby"; return true;
            }
            return false;
        }
    }
}
