/*
 * Draws the host's preset list, the preset naming panel and the host setting rows, and turns their
 * button presses into staged edits, value steps and preset storage calls. Host edits go into
 * _hostPending through HostSet, which drops an entry once it equals the scheduled value, or the
 * live value when none is scheduled. HostShown
 * reads values back in this order: pending value, then scheduled value, then live value. Load,
 * save, rename and delete call HostSettings and then keep _loadedPreset in step, matching names
 * case-insensitively. The naming panel takes a name by keyboard, using the shared _searching flag,
 * or by a letter grid, and Enter/Esc are resolved on the frame after typing ends. Per-entry
 * strings and delegates are cached in dictionaries keyed by config entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // === Host & Presets pages ==============================================================
        // Host edits are staged in _hostPending and only sent with Apply. A preset is a saved snapshot of
        // the current settings (pending changes included); loading one fills the pending page.

        // === Preset list =======================================================================

        private float DrawPresetList(Rect area, float y, bool locked) {
            // The list is fetched again on every draw, so rows added or removed by the actions
            // below show up on the next frame.
            List<HostSettings.PresetInfo> list = HostSettings.PresetList();
            // With no presets, only the _presetEmpty text is drawn, and y moves down by its height
            // plus 8.
            if (list.Count == 0) {
                float emptyH = TextH(_presetEmpty, _small, area.width);
                Label(new Rect(area.x, y, area.width, emptyH + 2f), _presetEmpty, _small);
                return y + emptyH + 8f;
            }
            float bw = PresetBtnW;
            // Five buttons plus four 4px gaps between them, which is where the 16 comes from.
            float btnsW = 5f * bw + 16f;
            float rowW = area.width - ScrollbarW - 6f;
            // narrow: the five buttons go on their own line under the name
            bool stacked = rowW - btnsW - S4 < Mathf.Max(220f, rowW * 0.25f);
            // In stacked mode the buttons shrink so all five fit across the row. For example, if
            // rowW minus S4 is 416, bw becomes at most (416 - 16) / 5 = 80.
            if (stacked) bw = Mathf.Min(bw, (rowW - S4 - 16f) / 5f);
            float rowH = PresetRowH(stacked);
            float contentH = list.Count * (rowH + 4f);
            // The view shows the whole list but is capped at 42% of the space left below y, and is
            // never shorter than one row. For example, with 600 px left the cap is 252, so a list
            // needing 400 px scrolls.
            float viewH = Mathf.Min(contentH, Mathf.Max(rowH + 4f, (area.yMax - y) * 0.42f));
            Rect view = new Rect(area.x, y, area.width, viewH);
            // Row width is taken again from the actual view rect through ScrollW, replacing the
            // estimate used above to choose the layout.
            rowW = ScrollW(view);
            _presetScroll = BeginScroll(ScrollPresets, view, _presetScroll, new Rect(0f, 0f, rowW, contentH));
            string def = HostSettings.DefaultName;
            float ry = 0f;
            for (int i = 0; i < list.Count; i++) {
                HostSettings.PresetInfo p = list[i];
                Rect row = new Rect(0f, ry, rowW, rowH);
                // Case-insensitive, so a stored default written in different casing still marks
                // the row.
                bool isDef = string.Equals(def, p.Name, StringComparison.OrdinalIgnoreCase);
                bool isLoaded = string.Equals(_loadedPreset, p.Name, StringComparison.OrdinalIgnoreCase);
                // Row strings are rebuilt only when they are missing or the default/loaded flags
                // changed, so the rich-text concatenation doesn't run every frame.
                if (p.UiTitle == null || p.UiDef != isDef || p.UiLoaded != isLoaded) PresetTexts(p, isDef, isLoaded);
                Box(row, isLoaded, false, !p.Valid);
                // Title width is the full row when stacked; otherwise room is kept for the buttons
                // plus a 36 px margin.
                float tw = stacked ? rowW - S4 : rowW - btnsW - 36f;
                Label(new Rect(row.x + PadIn, row.y + 2f, tw, LineH(_body) + 2f), p.UiTitle, _body);
                Label(new Rect(row.x + PadIn, row.y + 2f + LineH(_body), tw, LineH(_small) + 2f), p.UiSubtitle, _small);
                // Stacked rows put the buttons under the two text lines; otherwise the buttons are
                // centred vertically in the row.
                float by = stacked ? row.y + LineH(_body) + LineH(_small) + 6f : row.y + (rowH - BtnH) / 2f;
                float bx = stacked ? row.x + PadIn : row.xMax - PadIn - btnsW;
                string name = p.Name;
                // Slot k sits k button widths plus 4 px gaps to the right of bx, so the buttons
                // keep fixed positions whether or not slots 0-3 are drawn.
                Rect Slot(int k) { return new Rect(bx + k * (bw + 4f), by, bw, BtnH); }
                // Invalid presets get no Load, Overwrite, Rename or default button; Delete stays
                // in slot 4.
                if (p.Valid) {
                    if (Btn(Slot(0), "Load", true)) LoadPreset(name);
                    // name is a per-iteration local, so the confirm callback saves into this row's
                    // preset and not the last row drawn.
                    if (Btn(Slot(1), "Overwrite", true))
                        AskConfirm("OVERWRITE PRESET?", "Save the current settings into '" + name + "'? Its old values can't be recovered.",
                            "Overwrite", () => DoSavePreset(name), true);
                    if (Btn(Slot(2), "Rename", true)) OpenPresetEdit(PresetEdit.Rename, name);
                    if (Btn(Slot(3), isDef ? "Clear default" : "Set default", true)) {
                        // An empty name clears the default.
                        HostSettings.SetDefault(isDef ? "" : name);
                        PresetNote(isDef ? "No default preset" : "'" + name + "' is the default: it's applied when you host a new lobby", true, 6f);
                    }
                }
                if (Btn(Slot(4), "Delete", true))
                    AskConfirm("DELETE PRESET?", "Delete preset '" + name + "'? This can't be undone.",
                        "Delete", () => DoDeletePreset(name), true);
                // Advances by the same rowH + 4 used for contentH, so the scroll content fits the
                // rows exactly.
                ry += rowH + 4f;
            }
            EndScroll();
            return y + viewH + 8f;
        }

        /// <summary>
        /// Builds the title and second line for one row and records the flags they were built for,
        /// which DrawPresetList compares to decide when to rebuild.
        /// </summary>
        private static void PresetTexts(HostSettings.PresetInfo p, bool isDef, bool isLoaded) {
            // Angle brackets become look-alike characters so a preset name can't open rich-text
            // tags in the label.
            string nm = p.Name.Replace("<", "‹").Replace(">", "›");
            p.UiDef = isDef;
            p.UiLoaded = isLoaded;
            p.UiTitle = !p.Valid
                ? "<b>" + nm + "</b>  <color=#ff9999>INVALID</color>"
                : "<b>" + nm + "</b>" + (isDef ? "  <color=#ffcc66>DEFAULT</color>" : "") + (isLoaded ? "  <color=#8cf2bf>LOADED</color>" : "");
            p.UiSubtitle = p.Valid
                ? "<color=#9a9ca0>Saved " + p.Saved + "  ·  " + p.Detail + "</color>"
                : "<color=#ff9999>" + p.Detail.Replace("<", "‹") + "</color><color=#9a9ca0>  ·  saved " + p.Saved + "  ·  only Delete is possible</color>";
        }

        // === Preset chain ======================================================================

        private void LoadPreset(string name) {
            if (!CanEditHost) return;
            // Load writes the preset's values into _hostPending; a negative result means the
            // preset couldn't be read.
            int loaded = HostSettings.Load(name, _hostPending);
            // Search results are marked dirty before the failure check, so this happens whether or
            // not the load succeeded.
            HostSearchDirty();
            if (loaded < 0) {
                PresetNote("Couldn't read preset '" + name + "'", false, 4f);
                MenuSound(UiSound.Error);
                return;
            }
            // Uses the stored name from Find so the LOADED tag keeps the list's casing, falling
            // back to the name passed in.
            _loadedPreset = HostSettings.Find(name)?.Name ?? name;
            // True only when nothing is left pending after the load.
            _presetApplied = _hostPending.Count == 0;
            _stCount = -1;
        }

        private void DoSavePreset(string name) {
            if (!CanEditHost) return;
            // Cleaned before saving, so the saved name, _loadedPreset and the note all use the
            // form HostSettings stores.
            name = HostSettings.CleanName(name);
            // Saves the current settings with the pending changes included.
            if (!HostSettings.Save(name, _hostPending)) {
                PresetNote("Couldn't save preset '" + name + "' (see the log)", false, 4f);
                MenuSound(UiSound.Error);
                return;
            }
            // The Overwrite button in the list saves without the naming panel open, so the panel
            // is closed only when it is showing.
            if (_presetEdit != PresetEdit.None) ClosePresetEdit();
            _presetsOpen = true;
            _loadedPreset = name;
            _presetApplied = _hostPending.Count == 0;
            PresetNote("Saved preset '" + name + "'", true, 4f);
        }

        private void DoDeletePreset(string name) {
            if (!CanEditHost) return;
            if (!HostSettings.Delete(name)) {
                PresetNote("Couldn't delete preset '" + name + "' (see the log)", false, 4f);
                MenuSound(UiSound.Error);
                return;
            }
            // A deleted preset can't stay marked as loaded.
            if (string.Equals(_loadedPreset, name, StringComparison.OrdinalIgnoreCase)) _loadedPreset = "";
            PresetNote("Deleted preset '" + name + "'", true, 4f);
        }

        private void DoRenamePreset(string from, string to, bool replace) {
            if (!CanEditHost) return;
            // The replaced preset's stored name is looked up before the rename, because afterwards
            // Find(to) would return the renamed preset instead.
            string replaced = replace ? HostSettings.Find(to)?.Name : null;
            if (!HostSettings.Rename(from, to, replace)) {
                PresetNote("Couldn't rename '" + from + "' (see the log)", false, 4f);
                MenuSound(UiSound.Error);
                return;
            }
            // Cleaned after the rename succeeds, so _loadedPreset and the note use the cleaned
            // name.
            to = HostSettings.CleanName(to);
            // A loaded preset that was overwritten by the rename no longer exists, so the marker
            // is cleared.
            if (replaced != null && string.Equals(_loadedPreset, replaced, StringComparison.OrdinalIgnoreCase)) _loadedPreset = "";
            // This must run after the previous line: if the loaded preset is 'from', the marker
            // moves to the new name, and running the clear afterwards could wipe it when 'to'
            // matches the replaced name.
            if (string.Equals(_loadedPreset, from, StringComparison.OrdinalIgnoreCase)) _loadedPreset = to;
            ClosePresetEdit();
            PresetNote("Renamed '" + from + "' to '" + to + "'", true, 4f);
        }

        /// <summary>
        /// One label per PresetLetters character, so grid index k maps both to PresetKeys[k] and to
        /// PresetLetters[k] in DrawPresetNamer.
        /// </summary>
        private static string[] BuildPresetKeys() {
            string[] keys = new string[PresetLetters.Length];
            for (int i = 0; i < keys.Length; i++) keys[i] = PresetLetters[i].ToString();
            return keys;
        }

        private void OpenPresetEdit(PresetEdit kind, string from) {
            _presetEdit = kind;
            _presetFrom = from;
            // A rename starts from the old name; a new preset starts empty.
            _presetName = kind == PresetEdit.Rename ? from : "";
            _presetNamerTitle = kind == PresetEdit.Rename
                ? "Rename preset '" + from + "' to:"
                : "Name for the new preset (the current settings, including pending changes):";
            _presetCaps = false;
            // Grid focus is requested only for a controller in pad mode; any other device starts
            // keyboard typing straight away.
            _presetFocusPending = _padMode && _promptDevice == NavDevice.Pad;
            if (_promptDevice != NavDevice.Pad) StartPresetTyping();
            MenuSound(UiSound.Click);
        }

        private void StartPresetTyping() {
            // Ends any numeric edit and enters the shared search typing mode. _searchEnd is
            // cleared so a key left over from an earlier search isn't read as Enter or Esc.
            CancelNumEdit();
            _searching = true;
            _presetTyping = true;
            _searchEnd = KeyCode.None;
        }

        private void ClosePresetEdit() {
            // _searching is cleared only when this panel started typing, so a search that belongs
            // to something else keeps running.
            if (_presetTyping) _searching = false;
            _presetTyping = false;
            _presetEdit = PresetEdit.None;
            _presetName = "";
        }

        private void CommitPresetName() {
            // A name that cleans to empty is refused with an error note and sound.
            string name = HostSettings.CleanName(_presetName);
            if (name == "") {
                PresetNote("Type a name first", false, 4f);
                MenuSound(UiSound.Error);
                return;
            }
            if (_presetEdit == PresetEdit.Rename) {
                string from = _presetFrom;
                // Ordinal comparison: an unchanged name just closes the panel. A case-only change
                // such as "boss" to "Boss" goes on, and because Find then returns the same preset,
                // the clash check below lets it through as a plain rename.
                if (string.Equals(name, from, StringComparison.Ordinal)) {
                    ClosePresetEdit();
                    return;
                }
                HostSettings.PresetInfo clash = HostSettings.Find(name);
                // Only a clash with a different preset asks for a replace; the confirm callback
                // renames with replace set.
                if (clash != null && !string.Equals(clash.Name, from, StringComparison.OrdinalIgnoreCase)) {
                    AskConfirm("REPLACE PRESET?", "A preset named '" + clash.Name + "' already exists. Rename '" + from + "' to '" + name
                        + "' and replace it? This can't be undone.", "Replace", () => DoRenamePreset(from, name, true), true);
                    return;
                }
                DoRenamePreset(from, name, false);
                return;
            }
            // Saving a new name over an existing preset asks first; the callback captures the
            // cleaned name.
            HostSettings.PresetInfo existing = HostSettings.Find(name);
            if (existing != null) {
                AskConfirm("OVERWRITE PRESET?", "A preset named '" + existing.Name
                    + "' already exists. Overwrite it with the current settings? Its old values can't be recovered.",
                    "Overwrite", () => DoSavePreset(name), true);
                return;
            }
            DoSavePreset(name);
        }

        /// <summary>
        /// True when the text has at least one letter or digit. This gates the Save/Rename button,
        /// so a name like "- _" can't be committed.
        /// </summary>
        private static bool HasNameChars(string s) {
            for (int i = 0; i < s.Length; i++) if (char.IsLetterOrDigit(s[i])) return true;
            return false;
        }

        // keyboard entry: letters capitalise at the start of each word (CAPS switch for all caps), up to 24 characters
        private void PresetType(char c) {
            // Typing past 24 characters only plays an error sound.
            if (_presetName.Length >= 24) { MenuSound(UiSound.Error); return; }
            // Example: after "Boss" plus a space, 'r' becomes 'R'; after "Boss R", 'X' becomes
            // 'x'. Characters that aren't letters are added unchanged.
            bool up = _presetCaps || _presetName.Length == 0 || _presetName[_presetName.Length - 1] == ' ';
            _presetName += char.IsLetter(c) ? (up ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)) : c;
        }

        // Keyboard edits the draft in a naming box; controller or WASD edits it with the letter grid below.
        private float DrawPresetNamer(Rect area, float y) {
            // Enter/Esc resolved HERE, so they don't also exit entry mode one frame later below
            if (_presetTyping && !_searching) {
                _presetTyping = false;
                // The end key counts only if typing ended on this frame or the previous one; an
                // older key is ignored.
                KeyCode end = Time.frameCount - _searchEndFrame <= 1 ? _searchEnd : KeyCode.None;
                _searchEnd = KeyCode.None;
                if (end == KeyCode.Return || end == KeyCode.KeypadEnter) {
                    CommitPresetName();
                    // Commit can leave the panel open, for example on an empty name or while a
                    // confirm dialog is showing. In that case drawing continues below.
                    if (_presetEdit == PresetEdit.None) return y;  // committed and closed
                } else if (end == KeyCode.Escape) {
                    ClosePresetEdit();
                    return y;
                }
            }

            float pad = PadIn;
            float w = area.width - 2f * pad;

            float keyW = Mathf.Max(BtnH * 1.1f, TextW("> W", _btn) + S4);
            // Columns are as many keys as fit the width, clamped to 6-18. Example: w 700 and keyW
            // 60 give (704) / 64 = 11 columns.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + 4f) / (keyW + 4f)), 6, 18);
            // Ceiling division, so a partial last row still counts. Example: 40 keys at 11 columns
            // gives 4 rows.
            int rows = (PresetKeys.Length + cols - 1) / cols;
            float hintH = TextH(PresetNamerHint, _small, w);
            // The box height adds up the same pieces the cy advances below add: title, field,
            // hint, key rows and the bottom button row. The two must stay in step or the bottom
            // row falls outside the box.
            float h = 2f * pad + LineH(_body) + 4f + BtnH + 4f + hintH + 8f + rows * (BtnH + 4f) + BtnH;
            Rect box = new Rect(area.x, y, area.width, h);
            Box(box, false, false, false);
            float x = box.x + pad;
            float cy = box.y + pad;
            Label(new Rect(x, cy, w, LineH(_body) + 2f), _presetNamerTitle, _body);
            cy += LineH(_body) + 4f;

            // the name as a naming box: click it to start or stop typing
            if (!ReferenceEquals(_presetFieldFor, _presetName) || _presetFieldTyping != _presetTyping) {
                _presetFieldFor = _presetName;
                _presetFieldTyping = _presetTyping;
                string nm = _presetName.Replace("<", "‹");
                _presetField = _presetTyping ? (nm == "" ? "<color=#9a9ca0>Type a name...</color>" : nm + "_")
                                             : (nm == "" ? "<color=#9a9ca0>(no name yet - click here to type)</color>" : nm);
            }
            Rect fld = new Rect(x, cy, Mathf.Min(w, 520f), BtnH);
            bool hov = Hover(fld);
            Box(fld, _presetTyping, hov, false);
            Label(new Rect(fld.x + pad, fld.y + (BtnH - LineH(_body)) / 2f - 1f, fld.width - S4,
                LineH(_body) + 2f), _presetField, _body);
            // A click toggles typing. Stopping this way clears the flags directly, with no Enter
            // or Esc, so nothing is committed.
            if (Clicked(fld)) {
                if (_presetTyping) { _searching = false; _presetTyping = false; }
                else StartPresetTyping();
            }
            cy += BtnH + 4f;
            Label(new Rect(x, cy, w, hintH + 2f), PresetNamerHint, _small);
            cy += hintH + 8f;

            for (int k = 0; k < PresetKeys.Length; k++) {
                int row_i = k / cols, col_i = k % cols;
                Rect rb = new Rect(x + col_i * (keyW + 4f), cy + row_i * (BtnH + 4f), keyW, BtnH);
                // Controller focus is placed on the first key during Repaint, once its rect is
                // final, and the flag is cleared so this happens only once.
                if (k == 0 && _presetFocusPending && Event.current.type == EventType.Repaint) {
                    _focusKey = KeyFor(rb);
                    _presetFocusPending = false;
                }
                if (Btn(rb, PresetKeys[k], true)) PresetType(PresetLetters[k]);
            }
            cy += rows * (BtnH + 4f);
            float sx = x;
            float wide = Mathf.Max(keyW * 2f, TextW("> SPACE", _btn) + S4);
            // Space is disabled on an empty draft, so a name can't start with a space; Delete and
            // Clear are disabled when there is nothing to remove.
            if (RowBtn("Space", wide, _presetName.Length > 0)) PresetType(' ');
            if (RowBtn("-", keyW, true)) PresetType('-');
            if (RowBtn("_", keyW, true)) PresetType('_');
            if (RowBtn(_presetCaps ? "Caps: on" : "Caps: off",
                Mathf.Max(wide, TextW("> CAPS: OFF", _btn) + S4), true)) _presetCaps = !_presetCaps;
            if (RowBtn("Delete", Mathf.Max(wide, TextW("> DELETE", _btn) + S4),
                _presetName.Length > 0)) _presetName = _presetName.Substring(0, _presetName.Length - 1);
            if (RowBtn("Clear", wide, _presetName.Length > 0)) _presetName = "";

            // Save (Rename when retitling) / Cancel, at the right edge of the same row
            float commit = Mathf.Max(140f, TextW("> CANCEL", _btn) + S4);
            // Save and Cancel are pushed to the box's right edge but kept at least 8 px past the
            // last edit button.
            sx = Mathf.Max(sx + 8f, box.xMax - pad - 2f * commit - 4f);
            // If they would run past the right edge, the right edge wins.
            if (sx + 2f * commit + 4f > box.xMax - pad + 0.5f) sx = box.xMax - pad - 2f * commit - 4f;
            if (RowBtn(_presetEdit == PresetEdit.Rename ? "Rename" : "Save", commit, HasNameChars(_presetName))) {
                // Typing flags are cleared first, so the Enter/Esc branch at the top doesn't run
                // on the next frame.
                if (_presetTyping) { _searching = false; _presetTyping = false; }
                CommitPresetName();
            }
            if (RowBtn("Cancel", commit, true)) {
                ClosePresetEdit();
                MenuSound(UiSound.Back);
            }
            return box.yMax + 8f;

            // one button on the bottom row, laid left to right
            bool RowBtn(string label, float bw, bool enabled) {
                Rect rb = new Rect(sx, cy, bw, BtnH);
                sx += bw + 4f;
                return Btn(rb, label, enabled);
            }
        }

        // === Host control deck view =============================================================

        // Tooltip text: documented effect and shipped default. Built once per entry.
        private string HostDesc(ConfigEntryBase e) {
            // Cached in _hostDesc. A missing description contributes nothing to the string, so the
            // default text still shows.
            if (!_hostDesc.TryGetValue(e, out string d))
                _hostDesc[e] = d = "<color=#9a9ca0>" + e.Description?.Description
                    + "  Default: " + HostSettings.TomlOf(e, e.DefaultValue) + "</color>";
            return d;
        }

        // the row's description, or its search-highlighted version while a search is active
        private string RowDesc(ConfigEntryBase e) {
            // Item3 holds the highlighted description; DrawHostRow uses Item1 and Item2 as titles.
            return _hsActive && _hsHighlights.TryGetValue(e, out var m) ? m.Item3 : HostDesc(e);
        }

        // the control column and the label column of a host row
        private void HostRowGeom(float rowW, out float cw, out float lw) {
            // The control column takes 38% of the row, capped at 360 px. Example: rowW 800 gives
            // cw 304, and the label gets 800 - 304 - S4 - 8.
            cw = Mathf.Min(360f, rowW * 0.38f);
            lw = rowW - cw - S4 - 8f;
        }

        private static bool IsWhole(double v) {
            return Math.Abs(v - Math.Round(v)) < 1e-6;
        }

        private static NumSpec SpecOf(ConfigEntryBase e) {
            var s = new NumSpec();
            if (e.SettingType.IsEnum) {
                // Enum specs carry only their value list, with no range or step.
                s.EnumValues = Enum.GetValues(e.SettingType);
                return s;
            }
            // Types other than int, float and enum get an empty spec.
            if (e.SettingType != typeof(int) && e.SettingType != typeof(float)) return s;
            // without AcceptableValues the range is [min(0, def), max(10, |def| * 10, def)]
            double def = 0;
            // If the default can't be converted, def stays 0.
            try { def = Convert.ToDouble(e.DefaultValue, CultureInfo.InvariantCulture); } catch { }
            try {
                var av = e.Description?.AcceptableValues;
                if (av != null) {   // int and float descriptions are different generics; look both up
                    var t = av.GetType();
                    // Reading MinValue and MaxValue by name works for any acceptable-range
                    // generic, whatever its value type.
                    object mi = t.GetProperty("MinValue")?.GetValue(av), ma = t.GetProperty("MaxValue")?.GetValue(av);
                    if (mi != null && ma != null) {
                        s.Lo = Convert.ToDouble(mi, CultureInfo.InvariantCulture);
                        s.Hi = Convert.ToDouble(ma, CultureInfo.InvariantCulture);
                        // Bounds that are equal or inverted are treated as no range.
                        s.Ranged = s.Hi > s.Lo;
                    }
                }
            } catch { s.Ranged = false; }
            // Examples: def 5 gives [0, 50], def -3 gives [-3, 30], and def 0.5 gives [0, 10].
            if (!s.Ranged) { s.Lo = Math.Min(0, def); s.Hi = Math.Max(Math.Max(10, Math.Abs(def) * 10), def); }
            // steps: whole numbers step by integers, bigger ranges faster; everything else takes the
            // smallest FineSteps entry giving at most ~100 steps across the range
            double span = s.Hi - s.Lo;
            // A float counts as whole when its bounds and default are whole and the span is at
            // least 20, for example 0-100 with default 50.
            s.Whole = e.SettingType == typeof(int) || (IsWhole(s.Lo) && IsWhole(s.Hi) && IsWhole(def) && span >= 20);
            // Example: a span of 500 steps by 5, and a span of 3000 steps by 10.
            if (s.Whole) s.Step = span <= 200 ? 1 : span <= 1000 ? 5 : span <= 5000 ? 10 : span <= 20000 ? 50 : 100;
            else {
                // Example: a span of 2 wants 0.02 and takes the first FineSteps entry at or above
                // it; if no entry is large enough, the step stays 10.
                double want = span / 100.0;
                s.Step = 10;
                foreach (var f in FineSteps) if (f >= want - 1e-9) { s.Step = f; break; }
            }
            return s;
        }

        private float HostRowH(ConfigEntryBase e, float rowW) {
            HostRowGeom(rowW, out _, out float lw);
            // Must match DrawHostRow's layout: one button line plus the description wrapped to the
            // label width.
            return BtnH + Mathf.Max(LineH(_small), TextH(RowDesc(e), _small, lw)) + 4f;
        }

        // the row's actions and title strings, built once per entry
        private HostRowActs ActsOf(ConfigEntryBase e) {
            // Built once per entry; the delegates capture e, so the same instances are reused on
            // every frame.
            if (_hostActs.TryGetValue(e, out var a)) return a;
            a = new HostRowActs { Spec = SpecOf(e) };
            a.Dec = () => HostStep(e, -1);
            a.Inc = () => HostStep(e, 1);
            a.Reset = () => HostSet(e, e.DefaultValue);
            a.Commit = d => HostCommit(e, d);
            // when the value takes effect: green = now, amber = next level, orange = next run
            var when = HostSettings.TimingOf(e);
            string tag = when == HostSettings.When.Now ? "<color=#8cf2bf>NOW</color>"
                       : when == HostSettings.When.NextLevel ? "<color=#ffcc66>NEXT LEVEL</color>"
                       : "<color=#ff9f80>NEXT RUN</color>";
            a.Tag = tag;
            a.Title = "<b>" + Spaced(e.Definition.Key) + "</b>  " + tag;
            a.TitlePending = a.Title + "  <color=#ffb21e>(pending)</color>";
            _hostActs[e] = a;
            return a;
        }

        // What the control shows: what the host will see after Apply (pending or countdown), else the live value
        private object HostShown(ConfigEntryBase e) {
            // Pending wins over scheduled, and scheduled wins over live, so the control shows what
            // the host will end up with.
            return _hostPending.TryGetValue(e, out var p) ? p
                 : HostSettings.IsScheduled(e, out var s) ? s
                 : e.BoxedValue;
        }

        // Stage a value; back at its current value means no change, so nothing queues.
        private void HostSet(ConfigEntryBase e, object v) {
            if (!CanEditHost) return;
            // Compares boxed values, so stepping back to the scheduled value, or the live value when
            // none is scheduled (boxed 5 against boxed 5), removes the pending entry.
            if (Equals(v, DifficultyPresets.Effective(e))) _hostPending.Remove(e); else _hostPending[e] = v;
        }

        // the acceptable values when there are any, otherwise the spec's range widened to hold the current value
        private static void RangeNow(NumSpec s, double cur, out double lo, out double hi) {
            // Example: unranged [0, 50] with a current value of 80 gives [0, 80], so an existing
            // value outside the range isn't pulled back.
            lo = s.Ranged ? s.Lo : Math.Min(s.Lo, cur);
            hi = s.Ranged ? s.Hi : Math.Max(s.Hi, cur);
        }

        // one notch: number rows move clean steps inside their ranges, bools toggle, enums walk their own list
        private void HostStep(ConfigEntryBase e, int dir) {
            var s = ActsOf(e).Spec;
            var v = HostShown(e);
            // Bools toggle whichever way dir points.
            if (v is bool b) { HostSet(e, !b); return; }
            if (v is int i) {
                RangeNow(s, i, out double lo, out double hi);
                // The stepped value is rounded back to int before it is staged.
                HostSet(e, (int)Math.Round(StepFrom(i, s.Step, dir, lo, hi)));
                return;
            }
            if (v is float f) {
                RangeNow(s, f, out double lo, out double hi);
                HostSet(e, (float)StepFrom(f, s.Step, dir, lo, hi));
                return;
            }
            if (v is Enum ev && s.EnumValues != null && s.EnumValues.Length > 0) {
                int c = s.EnumValues.Length;
                int i0 = Array.IndexOf(s.EnumValues, ev);
                // Wraps both ways: index 0 with dir -1 gives ((-1) % c + c) % c = c - 1. A value
                // not in the list is treated as index 0.
                HostSet(e, s.EnumValues.GetValue((((i0 < 0 ? 0 : i0) + dir) % c + c) % c));
            }
        }

        // typed value: round to the step, clamp to the range (a whole-number setting stays whole), a
        // far-off number lands on what's allowed with a note saying where it landed
        private void HostCommit(ConfigEntryBase e, double d) {
            var s = ActsOf(e).Spec;
            var v = HostShown(e);
            // Only int and float values can be typed; anything else is ignored.
            if (!(v is int) && !(v is float)) return;
            RangeNow(s, Convert.ToDouble(v, CultureInfo.InvariantCulture), out double lo, out double hi);
            // Whole settings round to an integer and others to 4 decimals, then the value is
            // clamped. Example: range 0-50, typed 73.2 on a whole setting gives 73, then 50.
            double c = Math.Max(lo, Math.Min(hi, s.Whole ? Math.Round(d) : Math.Round(d, 4)));
            if (v is int) HostSet(e, (int)Math.Round(c)); else HostSet(e, (float)c);
            // The note appears only when the clamp moved the rounded value by more than 1e-6, not
            // for rounding alone.
            if (Math.Abs(c - (s.Whole ? Math.Round(d) : Math.Round(d, 4))) > 1e-6)
                PresetNote(Spaced(e.Definition.Key) + ": " + d.ToString("0.####", CultureInfo.InvariantCulture)
                    + " is outside " + lo.ToString("0.####", CultureInfo.InvariantCulture) + " - "
                    + hi.ToString("0.####", CultureInfo.InvariantCulture) + ", set to "
                    + c.ToString("0.####", CultureInfo.InvariantCulture), false, 4f);
        }

        // displayed text and its bold shell for a host option value, cached per shown value
        private static string ShownTextOf(HostRowActs a, object v) {
            // Cached for the last value shown. Equals compares boxed values, so the same number in
            // a new box still hits the cache.
            if (a.ShownFor != null && a.ShownFor.Equals(v)) return a.ShownText;
            a.ShownFor = v;
            a.ShownText = v is bool bb ? (bb ? "On" : "Off")
                        : v is int iv ? iv.ToString(CultureInfo.InvariantCulture)
                        : v is float fv ? (a.Spec.Whole && IsWhole(fv) ? fv.ToString("0", CultureInfo.InvariantCulture)
                                                                      : fv.ToString("0.####", CultureInfo.InvariantCulture))
                        : (v?.ToString() ?? "");
            a.ShownBold = "<b>" + a.ShownText + "</b>";
            return a.ShownText;
        }

        private void DrawHostRow(Rect r, ConfigEntryBase e, bool edit) {
            HostRowActs a = ActsOf(e);
            bool pending = _hostPending.ContainsKey(e);
            object shown = HostShown(e);
            // The details panel is filled only when DetailHit returns true. The third argument
            // mixes the section, the shown value and the pending flag, so it changes whenever any
            // of them changes.
            if (DetailHit(r, e.Definition.Key, e.Definition.Section.GetHashCode() ^ shown.GetHashCode() ^ (pending ? 1540483477 : 0))) {
                DetailInfo det = _tabDetail;
                det.Type = "Host setting · " + e.Definition.Section + (a.Tag != "" ? " · " + StripRich(a.Tag) : "");
                det.Name = StripRich(a.Title != "" ? a.Title : Spaced(e.Definition.Key));
                if (pending) det.Status.Add((UiStatus.Pending, "Pending: Apply to send it"));
                else if (!Equals(e.BoxedValue, e.DefaultValue)) det.Status.Add((UiStatus.Selected, "Changed from default"));
                if (!edit) det.Status.Add((UiStatus.Locked, "Set by the host"));
                det.Now = e.Description?.Description + "\n<color=#9a9ca0>Now: " + FmtSetting(e.BoxedValue) + "</color>";
                if (pending) det.Next.Add((Spaced(e.Definition.Key), FmtSetting(e.BoxedValue), FmtSetting(shown), true));
                det.Needs = "Default: " + FmtSetting(e.DefaultValue) + ". [" + e.Definition.Section + "] " + e.Definition.Key + " in the host's config.";
            }
            Box(r, pending, false, !edit);
            HostRowGeom(r.width, out float cw, out float lw);
            ValueTuple<string, string, string> hl = default;
            bool highlighted = _hsActive && _hsHighlights.TryGetValue(e, out hl);
            Rect titleRect = new Rect(r.x + PadIn, r.y + 2f, lw, BtnH);
            string title = highlighted ? (pending ? hl.Item2 : hl.Item1) : (pending ? a.TitlePending : a.Title);
            Label(titleRect, title ?? "", _body);
            Label(new Rect(r.x + PadIn, r.y + BtnH - 4f, lw, r.height - BtnH - 4f + 2f), RowDesc(e), _small);
            Rect ctl = new Rect(r.xMax - PadIn - cw, r.y + 4f, cw, BtnH);
            string text = ShownTextOf(a, shown);
            // Read-only rows show the value in bold and are still registered for focus, so
            // controller navigation can reach them.
            if (!edit) {
                Label(ctl, a.ShownBold, _body);
                RegisterFocus(ctl);
                return;
            }
            float resetW = Mathf.Max(90f, TextW("> RESET", _btn) + S4);
            Rect resetRect = new Rect(ctl.xMax - resetW, ctl.y, resetW, BtnH);
            Rect valueRect = new Rect(ctl.x, ctl.y, cw - resetW - 4f, BtnH);
            // Compared against the shown value, so a pending change back to the default already
            // counts as at default.
            bool atDefault = Equals(shown, e.DefaultValue);
            if (shown is bool) {
                if (Btn(valueRect, text, true)) a.Inc();
                AdjustHandlers(valueRect, a.Dec, a.Inc, null);
                if (!atDefault) SecondaryAction(valueRect, "Reset", a.Reset);
            } else if (shown is int || shown is float) {
                double cur = Convert.ToDouble(shown, CultureInfo.InvariantCulture);
                RangeNow(a.Spec, cur, out double lo, out double hi);
                // Dec or Inc is passed as null at the end of the range, which switches that
                // direction off; the 1e-9 tolerance absorbs float error.
                Stepper(valueRect, text, cur > lo + 1e-9 ? a.Dec : null, cur < hi - 1e-9 ? a.Inc : null, a.Commit, text, null,
                    true, "Reset", atDefault ? null : a.Reset);
            } else if (shown is Enum && a.Spec.EnumValues != null) {
                // Enum rows get no commit callback, so their values can be stepped but not typed.
                Stepper(valueRect, text, a.Dec, a.Inc, null, "", a.Inc, true, "Reset", atDefault ? null : a.Reset);
            } else {
                // Types with no step or typed entry are shown only.
                Label(valueRect, "<b>" + text + "</b>  <color=#9a9ca0>(edit in the config file)</color>", _small);
            }
            if (Btn(resetRect, "Reset", !atDefault)) a.Reset();
        }

        // "BossHealthPercent" -> "Boss Health Percent"
        private static string Spaced(string key) {
            var sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++) {
                // A space goes before an uppercase letter only when the previous character isn't
                // uppercase, so "MaxHP" becomes "Max HP" and the capitals stay together.
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1])) sb.Append(' ');
                sb.Append(key[i]);
            }
            return sb.ToString();
        }
    }
}
