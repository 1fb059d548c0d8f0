/*
 * Draws the host's settings tab: a grouped, collapsible list of settings with a cached search and
 * filter, and, while editing, an action bar for applying, discarding and managing named presets.
 * DrawHostTabBody is the entry point. When editing it first draws DrawHostActions (buttons, status
 * line, then either the preset namer or the preset list), then RefreshHostSearch, which rebuilds
 * the filter caches only when an input changed, then DrawHostSearch, and finally a measuring pass
 * and a drawing pass inside one scroll view. Pending edits live in _hostPending, keyed by config
 * entry. Preset actions change that set together with _loadedPreset and _presetApplied, and they
 * mark the search dirty or force a status rebuild by setting _stCount to -1. The preset name box
 * reuses the search box, and _presetTyping says which of the two owns it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using System.Linq;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---------- Host tab body ----------

        private void DrawHostTabBody(Rect area, bool edit, bool locked, float y)
        {
            // In edit mode the action bar sits above the search box, and DrawHostActions returns
            // the y just below everything it drew.
            if (edit) y = DrawHostActions(area, locked, y);
            else
            {
                // Leaving edit mode closes an open preset namer, which also gives the shared
                // search box back to the settings query.
                if (_presetEdit != PresetEdit.None) ClosePresetEdit();
                // At most six recent changes are listed, then a count of the rest; for example,
                // nine changes show six names and "and 3 more".
                if (SettingsSync.LastChanges.Count > 0)
                {
                    // The host's most recent setting changes.
                    var changed = "<color=#ffcc66>Last change from the host:</color> "
                                  + string.Join("  ·  ",
                                        SettingsSync.LastChanges.GetRange(0, Mathf.Min(6, SettingsSync.LastChanges.Count)))
                                  + (SettingsSync.LastChanges.Count > 6 ? $"  and {SettingsSync.LastChanges.Count - 6} more" : "");
                    // The label is clipped to three small lines so a long change list can't push
                    // the settings off screen.
                    var h = Mathf.Min(TextH(changed, _small, area.width), LineH(_small) * 3f);
                    Label(new Rect(area.x, y, area.width, h + 2), changed, _small);
                    y += h + 8f;
                }
            }

            // The same list instance is passed to RefreshHostSearch, which compares it by
            // reference to decide whether its cache is still valid.
            var groups = HostSettings.Entries();

            // Search. The filter rebuilds the list when the query or the filters change, the pending set changes,
            // or the accent changes color.
            RefreshHostSearch(groups, edit);
            // Draws the box, the chips, the match count and, when toggled on, the on-screen keys,
            // and returns the y below them.
            y = DrawHostSearch(area, y, edit);
            var searching = _hsActive;

            // Pass 1: how tall things are, so the scroll view has the right scrollbar.
            var vw = ScrollW(area);
            // This pass must mirror the drawing pass exactly: 8 after each BtnH header, each row's
            // height plus 4, and a trailing 8 per open group. If the two diverge, the scrollbar no
            // longer matches the content.
            float total = 0;
            foreach (var (group, groupDesc, entries) in groups)
            {
                if (searching && !_hsGroupCount.ContainsKey(group)) continue; // no settings in this group matched
                total += BtnH + 8f;
                // While searching, a group is open unless it is in _hsClosed; otherwise it is open
                // only if it is in _hostOpen. Collapsing a group during a search therefore leaves
                // the normal open state untouched.
                if (!(searching ? !_hsClosed.Contains(group) : _hostOpen.Contains(group))) continue;
                foreach (var e in entries)
                {
                    if (searching && !_hsVisible.Contains(e)) continue;
                    total += HostRowH(e, vw - PadIn) + 4f;
                }
                total += 8f;
            }

            // The view keeps at least one button's height even when the search area used up most
            // of the space.
            var view = new Rect(area.x, y, area.width, Mathf.Max(BtnH, area.yMax - y));
            // With no matches the empty message replaces the list, and the method returns before
            // BeginScroll, so no EndScroll is owed.
            if (searching && _hsFound == 0) { DrawHostSearchEmpty(view); return; }
            // The content is at least as tall as the view, so a short list still fills the scroll
            // area.
            _hostScroll = BeginScroll(ScrollHost, view,
                                      _hostScroll, new Rect(0f, 0f, vw, Mathf.Max(total, view.height - 2f)));
            float gy = 0f;
            foreach (var (group, groupDesc, entries) in groups)
            {
                // Per-group 'Reset group' only while editing and not searching.
                var resetW = edit && !searching ? Mathf.Max(170f, TextW("> RESET GROUP", _btn) + S4) : 0f;
                var gr = new Rect(0f, gy, vw - (resetW > 0f ? resetW + 8f : 0f), BtnH);

                bool open;
                if (searching)
                {
                    // A group gets a label only when it has matches; _hsGroupCount, used by the
                    // first pass, is filled in the same step, so both passes skip the same groups.
                    if (!_hsGroupLabels.TryGetValue(group, out var lbl)) continue;
                    open = !_hsClosed.Contains(group);
                    // The labels are built during the rebuild with the arrow and match count
                    // already in them, so the button text only flips between open and closed.
                    if (Btn(gr, open ? lbl.Item1 : lbl.Item2)) { if (open) _hsClosed.Add(group); else _hsClosed.Remove(group); }
                }
                else
                {
                    open = _hostOpen.Contains(group);
                    // The pending count per group is recounted every frame from _hostPending.
                    int pend = 0;
                    foreach (var e in entries)
                        if (_hostPending.ContainsKey(e)) pend++;
                    if (Btn(gr, $"{(open ? "▾" : "▸")} {group}  ({entries.Count}){(pend > 0 ? $"  · {pend} pending" : "")}  -  {groupDesc}"))
                    {
                        if (open) _hostOpen.Remove(group); else _hostOpen.Add(group);
                    }
                    // Reset group compares each entry's effective value (a scheduled value if one
                    // is waiting, otherwise the current value) with its default. When they are
                    // equal, any pending edit is dropped; otherwise the default is queued.
                    // Example: current 5 with default 3 queues 3, while current 3 with a pending 7
                    // just removes the 7.
                    if (edit && Btn(new Rect(vw - resetW, gy, resetW, BtnH), "Reset group"))
                        foreach (var e in entries)
                            if (Equals(HostSettings.IsScheduled(e, out var sv) ? sv : e.BoxedValue, e.DefaultValue)) _hostPending.Remove(e);
                            else _hostPending[e] = e.DefaultValue;
                }
                gy += BtnH + 8f;

                // A closed group shows only its header button.
                if (!open) continue;
                // Rows of an open group are indented.
                foreach (var e in entries)
                {
                    if (searching && !_hsVisible.Contains(e)) continue;
                    // The row height uses the same indented width as the measuring pass, so both
                    // passes agree.
                    var rh = HostRowH(e, vw - PadIn);
                    DrawHostRow(new Rect(PadIn, gy, vw - PadIn, rh), e, edit);
                    gy += rh + 4f;
                }
                gy += 8f;
            }

            EndScroll();
        }

        // ---------- 'Everything' search ----------

        private void HostSearchDirty()
        {
            // The next RefreshHostSearch rebuilds even though the query is unchanged. This is
            // needed after the pending set changes, because the Modified and Pending chips depend
            // on it.
            _hsDirty = true;
        }

        // The setting's searchable text, computed once per setting. The value is left out since it changes.
        private SearchDoc DocOf(ConfigEntryBase e, string group, string groupDesc)
        {
            // Cached per entry in _hsDocs. The key appears both spaced and raw so either form
            // matches, together with section, group, group description and description text.
            if (_hsDocs.TryGetValue(e, out var d)) return d;
            d = TextSearch.Doc(Spaced(e.Definition.Key) + " " + e.Definition.Key + " " + e.Definition.Section + " "
                               + group + " " + groupDesc + " " + e.Description?.Description, true);
            _hsDocs[e] = d;
            return d;
        }

        /// <summary>
        /// Recomputes the visible entries, per-group counts and labels, highlighted texts and the
        /// count and empty messages. It does nothing when the query instance, chips, accent,
        /// pending state and group list are all unchanged.
        /// </summary>
        private void RefreshHostSearch(List<(string, string, List<ConfigEntryBase>)> groups, bool edit)
        {
            // The Pending bit is cleared outside edit mode, so a filter the user can't see never
            // hides rows.
            if (!edit) _hostChips &= ~(int)HostChip.Pending; // the chip only shows while editing
            // Search is off when the query has no letter or digit and no chip is set, so a query
            // of only spaces or dashes counts as empty. On switching off, the scroll saved at the
            // start is restored and collapsed search groups are forgotten.
            if (!HasNameChars(_hostQuery) && _hostChips == 0)
            {
                // Search off: restore the scroll position from before the search.
                if (_hsWasActive) { _hostScroll = _hostScrollSaved; _hsClosed.Clear(); }
                _hsWasActive = _hsActive = false;
                return;
            }
            // On the first frame of a search the normal scroll position is saved and the list
            // jumps to the top.
            if (!_hsWasActive)
            {
                _hostScrollSaved = _hostScroll;
                _hostScroll = Vector2.zero;
            }
            _hsWasActive = _hsActive = true;

            var clr = Accent;
            var recolor = clr != _hsAccentFor;
            // The query is compared by reference, not content. Each newly assigned string triggers
            // a rebuild, and a null query also counts as changed because the pattern fails.
            var changed = !(_hostQuery is string q && ReferenceEquals(q, _hsQueryFor)) || _hostChips != _hsChipsFor;
            // With the Pending chip on and nothing pending but results still listed (for example
            // after an apply cleared the pending set), a rebuild is forced so the list empties.
            if ((_hostChips & (int)HostChip.Pending) != 0 && _hostPending.Count == 0 && _hsFound > 0) _hsDirty = true;
            if (!changed && !recolor && !_hsDirty && ReferenceEquals(groups, _hsListFor)) return;

            // The hex accent colours the match highlights, which is why a colour change alone
            // forces a rebuild.
            if (recolor) { _hsAccentFor = clr; _hsHex = VanillaStyle.Hex(clr); }
            // A new query or filter scrolls to the top; a rebuild caused only by dirtiness or
            // recolouring keeps the position.
            if (changed) _hostScroll = Vector2.zero;
            _hsQueryFor = _hostQuery;
            _hsChipsFor = _hostChips;
            _hsListFor = groups;
            _hsDirty = false;

            // ---- Rebuild the filtered list. ----
            var toks = TextSearch.Tokens(_hostQuery);
            _hsVisible.Clear();
            _hsGroupCount.Clear();
            _hsGroupLabels.Clear();
            _hsHighlights.Clear();
            // Only the three timing bits. An entry passes when the chip for its timing is among
            // those set, and no timing filtering happens when none are set.
            var chips = _hostChips & (int)(HostChip.Hot | HostChip.Level | HostChip.Host);
            foreach (var (group, groupDesc, entries) in groups)
            {
                int n = 0;
                foreach (var e in entries)
                {
                    // The filters combine with AND: text tokens, then Modified (shown value
                    // differs from default), then Pending, then timing. The timing chips combine
                    // with OR among themselves.
                    if (toks.Length > 0 && !TextSearch.Matches(DocOf(e, group, groupDesc), toks)) continue;
                    if ((_hostChips & (int)HostChip.Modified) != 0 && Equals(HostShown(e), e.DefaultValue)) continue;
                    if ((_hostChips & (int)HostChip.Pending) != 0 && !_hostPending.ContainsKey(e)) continue;
                    if (chips != 0)
                    {
                        var when = HostSettings.TimingOf(e);
                        // NextLevel maps to the Level chip, Now to Hot, and any other timing to
                        // Host.
                        var ci = when == HostSettings.When.NextLevel ? HostChip.Level
                                 : when == HostSettings.When.Now ? HostChip.Hot : HostChip.Host;
                        if ((chips & (int)ci) == 0) continue;
                    }
                    _hsVisible.Add(e);
                    n++;
                    // Highlighted texts are built only when there are text tokens; filtering by
                    // chips alone stores none.
                    if (toks.Length > 0)
                    {
                        var t = ActsOf(e);
                        var ltxt = "<b>" + TextSearch.Highlight(Spaced(e.Definition.Key), toks, _hsHex) + "</b>  " + t.Tag;
                        var dtx = "<color=#9a9ca0>" + TextSearch.Highlight(e.Description?.Description ?? "", toks, _hsHex)
                                  + "  Default: " + HostSettings.TomlOf(e, e.DefaultValue) + "</color>";
                        // The tuple holds the label, the label with a pending tag, and the
                        // description followed by the default value.
                        _hsHighlights[e] = (ltxt, ltxt + "  <color=#ffb21e>(pending)</color>", dtx);
                    }
                }
                // Groups without matches get no count and no label, which is how both drawing
                // passes skip them.
                if (n == 0) continue;
                _hsGroupCount[group] = n;
                var count = n == 1 ? "1 setting" : $"{n} settings";
                _hsGroupLabels[group] = ("▾ " + group + "  (" + count + ")", "▸ " + group + "  (" + count + ")");
            }
            _hsFound = _hsVisible.Count;
            // The count and empty messages are formatted here once per rebuild rather than on
            // every frame.
            _hsCountText = _hsFound == 1 ? "1 setting found" : $"{_hsFound} settings found";
            var query = _hostQuery.Trim();
            // For example, the query "speed" with a chip set gives "No settings match 'speed' with
            // these filters."
            _hsEmptyText = query != ""
                ? $"No settings match '{query}'{(_hostChips != 0 ? " with these filters." : ".")}"
                : "No settings match these filters.";
        }

        private float DrawHostSearch(Rect area, float y, bool edit)
        {
            // The box edits the settings query only when focused and not held by the preset namer.
            var typing = _searching && !_presetTyping; // the box belongs to the preset name while that's open

            var boxW = Mathf.Clamp(area.width * 0.34f, 260f, 520f);
            var sb = new Rect(area.x, y, Mathf.Min(boxW, area.width), BtnH);
            switch (SearchBox(sb, _hostQuery, typing, "Search settings..."))
            {
                case SearchAct.Type:
                    // Taking focus for the query cancels number editing, takes the box from the
                    // preset namer and hides the on-screen keys. Because typing was false while
                    // the namer held the box, _searching ends up true.
                    CancelNumEdit();                // one text input at a time
                    if (_presetTyping) _presetTyping = false; // closes the preset namer's side of the shared box
                    _osk = false;
                    _searching = !typing;
                    break;
                // Toggles the on-screen keys and drops text focus; _oskFocusPending asks the keys
                // to take focus once drawn.
                case SearchAct.Keys: _osk = !_osk; _oskFocusPending = _osk; _searching = false; break;
                case SearchAct.Clear: _hostQuery = ""; break;
            }

            // Filter chips: to the right of the box, wrapping onto further rows when they don't fit.
            const float sc = S4;
            // cx is the pen position, left the wrap margin and row the current chip row's y.
            var cx = sb.xMax + 8f; var left = cx; var row = y;
            // A chip wraps only when it isn't first in its row; a first chip that is too wide is
            // clamped instead, so wrapping can't loop. Example: with left 600, an xMax of 900 and
            // chips 150 wide, the chips sit at 600 and 754, and the next would reach 908, so it
            // wraps to 600 on the next row.
            for (int i = 0; i < HostChips.Length; i++)
            {
                var (bit, label) = HostChips[i];
                if (bit == HostChip.Pending && !edit) continue; // the Pending chip only while editing
                var cw = TextW(label, _btn) + sc + 10f;
                if (cx > left && cx + cw > area.xMax) { cx = left; row += BtnH + 4f; }
                if (Chip(new Rect(cx, row, Mathf.Min(cw, area.xMax - cx), BtnH), label, (_hostChips & (int)bit) != 0))
                {
                    // Toggling the bit is enough, because the next RefreshHostSearch sees
                    // _hostChips differ from _hsChipsFor.
                    _hostChips ^= (int)bit;
                    MenuSound(UiSound.Click);
                }
                cx += cw + 4f;
            }
            var next = row + BtnH;
            // The count goes beside the last chip if it fits; otherwise it goes on its own line
            // below, and the returned y grows to match.
            if (_hsActive)
            {
                var tw = TextW(_hsCountText, _body);
                if (cx + 8f + tw <= area.xMax)
                    Label(new Rect(cx + 8f, row + (BtnH - LineH(_body)) / 2f - 1f, tw + 4f, LineH(_body) + 2f), _hsCountText, _body);
                else
                {
                    Label(new Rect(left, next + 4f, area.xMax - left, LineH(_body) + 2f), _hsCountText, _body);
                    next += 4f + LineH(_body);
                }
            }
            y = next + 8f;

            if (_osk) y = DrawSearchKeys(area, y, ref _hostQuery, 40);

            return y;
        }

        private bool Chip(Rect r, string label, bool on)
        {
            // A chip is drawn as a box and uses the accent colour when on or hovered. It reports a
            // click for the caller to toggle.
            var hov = Hover(r);
            Box(r, on, hov);
            ShadowLabel(r, ChipText(label), _btn, on || hov ? Accent : TextMain);
            return Clicked(r);
        }

        private string ChipText(string label)
        {
            // Uppercase labels are cached per label string, so no new string is allocated each
            // frame.
            if (!_chipUpper.TryGetValue(label, out var up)) _chipUpper[label] = up = label.ToUpperInvariant();
            return up;
        }

        private void DrawHostSearchEmpty(Rect view)
        {
            Label(new Rect(view.x, view.y + 8f, view.width, TextH(_hsEmptyText, _body, view.width) + 2f),
                  _hsEmptyText, _body);
            var clearW = Mathf.Max(220, TextW("> CLEAR SEARCH", _btn) + S4);
            if (Btn(new Rect(view.x, view.y + 8f + TextH(_hsEmptyText, _body, view.width) + 8f, clearW, BtnH), "Clear search"))
            {
                // Clearing the query and chips makes the next refresh end the search and restore
                // the saved scroll. _searchFocusReq asks for focus to return to the box.
                _hostQuery = ""; _hostChips = 0; _osk = false; _searchFocusReq = true;
            }
        }

        // ---------- Host actions + presets ----------

        private float DrawHostActions(Rect area, bool locked, float y)
        {
            // Rebuilds the button labels and status text only when one of their inputs changed.
            RefreshHostStatus(locked);
            // Four buttons share the width, each at most 220 wide.
            var bw = Mathf.Min(220f, (area.width - S4) / 4f);
            var apply = new Rect(area.x, y, bw, BtnH);
            var discard = new Rect(apply.xMax + 8f, y, bw, BtnH);
            var save = new Rect(discard.xMax + 8f, y, bw, BtnH);
            var presets = new Rect(save.xMax + 8f, y, bw, BtnH);

            // Apply is disabled while locked or when nothing is pending, and it opens a
            // confirmation dialog instead of applying directly.
            if (Btn(apply, _applyLabel, _hostPending.Count > 0 && !locked))
                OpenDialog(DialogKind.HostApply, null);
            if (Btn(discard, "Discard", (_hostPending.Count > 0)))
            {
                _hostPending.Clear();
                HostSearchDirty();
                if (!_presetApplied) _loadedPreset = ""; // pending changes are gone: forget the loaded preset unless it's applied
                MenuSound(UiSound.Back);
            }
            // Save and Presets are disabled while the namer is open, so the two panels can't
            // overlap.
            if (Btn(save, "Save preset", _presetEdit == PresetEdit.None))
                OpenPresetEdit(PresetEdit.New, "");
            if (Btn(presets, _presetsLabel, _presetEdit == PresetEdit.None))
            {
                _presetsOpen = !_presetsOpen;
                MenuSound(UiSound.Click);
            }
            y += BtnH;

            // Status on the buttons' own row while it fits, otherwise below them.

            if (_hostStatus != "")
            {
                // The status goes after the buttons when it fits on that row; otherwise it wraps
                // below at full width and pushes y down.
                var sx = presets.xMax + 16f; var sw = area.xMax - sx;
                if (TextW(_hostStatus, _small) <= sw)
                    Label(new Rect(sx, presets.y + (BtnH - LineH(_small)) / 2f - 1f, sw, LineH(_small) + 2f), _hostStatus, _small);
                else
                {
                    var h = TextH(_hostStatus, _small, area.width);
                    Label(new Rect(area.x, y + 4f, area.width, h + 2f), _hostStatus, _small);
                    y += h + 4f;
                }
            }
            y += 8f;

            // The namer takes the space of the preset list while it is open.
            if (_presetEdit != PresetEdit.None) y = DrawPresetNamer(area, y);
            else if (_presetsOpen) y = DrawPresetList(area, y, locked);
            return y;
        }

        // The status line and the button labels rebuild only when one of their inputs changes.

        private void RefreshHostStatus(bool locked)
        {
            // The notice uses unscaled time, so a paused or slowed game doesn't hold it on screen.
            // When it expires, noteLive flips and the status rebuilds.
            bool noteLive = _presetNote != "" && Time.unscaledTime < _presetNoteUntil;
            int pend = _hostPending.Count, sched = HostSettings.Scheduled, pcount = HostSettings.PresetCount;
            // Eight inputs form the cache key. _loadedPreset is compared by reference, so
            // assigning a new but equal string still rebuilds. Because the count is never
            // negative, setting _stCount to -1 always forces a rebuild.
            if (pend == _stCount && sched == _stSched && ReferenceEquals(_loadedPreset, _stName)
                && _presetApplied == _stApplied && locked == _stLocked && noteLive == _stNote
                && pcount == _stPresets && _presetsOpen == _stOpen) return;
            _stCount = pend; _stSched = sched; _stName = _loadedPreset; _stApplied = _presetApplied;
            _stLocked = locked; _stNote = noteLive; _stPresets = pcount; _stOpen = _presetsOpen;
            _applyLabel = pend > 0 ? $"Apply ({pend})" : "Apply";
            _presetsLabel = _presetsOpen ? "Hide presets" : $"Presets ({pcount}) ▾";
            // The notice and status share one line: join the parts that are set.
            var sb = new StringBuilder();
            // Joins parts with a dot separator, and only between parts that are present.
            void Part(string s) { if (sb.Length > 0) sb.Append("  ·  "); sb.Append(s); }
            if (noteLive) Part(_presetNoteGood ? $"<color=#8cf2bf>{_presetNote}</color>" : $"<color=#ff9999>{_presetNote}</color>");
            var cs = pend == 1 ? "1 change" : $"{pend} changes";
            // The preset and pending cases exclude each other, and so do locked and scheduled. For
            // example, preset 'Fast' with 2 pending while locked reads "Preset 'Fast': 2 changes
            // pending - press Apply · Can't apply while...".
            if (_loadedPreset != "" && pend > 0)
                Part($"<color=#ffcc66>Preset '{_loadedPreset}': {cs} pending - press Apply</color>");
            else if (_loadedPreset != "")
                Part($"<color=#8cf2bf>Preset '{_loadedPreset}' loaded</color>");
            else if (pend > 0)
                Part($"<color=#ffcc66>{cs} pending - press Apply</color>");
            if (locked) Part("<color=#ffcc66>Can't apply while a level is loading or changing</color>");
            else if (sched > 0) Part($"<color=#ffcc66>{sched} waiting for the next level / run</color>");
            _hostStatus = sb.ToString();
        }

        // Host tab notice, shown on the status line for a few seconds. A new message replaces the previous one.
        public void PresetNote(string text, bool good, float seconds = 4f)
        {
            _presetNote = text;
            _presetNoteGood = good;
            _presetNoteUntil = Time.unscaledTime + seconds;
            // Invalidates the status cache so the notice appears on the next frame.
            _stCount = -1;
        }

        // A host default preset was applied when this lobby was hosted - tell the host (notice line + popup).
        public void OnDefaultPresetApplied(string name, int changes)
        {
            _loadedPreset = name;   // the queued settings ARE this preset, so its row gets the loaded highlight below
            _presetApplied = true;
            PresetNote($"Default preset '{name}' applied ({changes} change{(changes == 1 ? "" : "s")})", true, 8f);
            Notify(PopupKind.Other, $"Default preset '{name}' applied to your lobby ({changes} change{(changes == 1 ? "" : "s")})",
                   new Color(0.55f, 0.95f, 0.75f), "defaultpreset");
        }

        // Row height; the two-line layout puts the buttons under the name when they won't fit beside it.
        private float PresetRowH(bool twoLine)
        {
            // Two-line rows stack title, subtitle, a 6 gap, the button row and 4. One-line rows
            // are as tall as the taller of a button plus 6 and the two text lines.
            return twoLine ? LineH(_body) + LineH(_small) + 6f + BtnH + 4f
                : Mathf.Max(BtnH + 6f, LineH(_body) + LineH(_small) + 6f);
        }

        /// <summary>
        /// Buttons are wide enough for the longest label with its prefix, and at least 96.
        /// </summary>
        private float PresetBtnW => Mathf.Max(96f, Mathf.Max(TextW("> CLEAR DEFAULT", _btn), TextW("> OVERWRITE", _btn)) + S4);
        private float DrawPresetList(Rect area, float y, bool locked)
        {
            var presets = HostSettings.PresetList();
            if (presets.Count == 0)
            {
                var eh = TextH(_presetEmpty, _small, area.width);
                Label(new Rect(area.x, y, area.width, eh + 2f), _presetEmpty, _small);
                return y + eh + 8f;
            }

            var bw = PresetBtnW;
            // Five buttons plus four gaps of 8.
            float acts = 5f * bw + 32f;
            var vw = area.width - ScrollbarW - 6f;
            // Rows switch to two lines when the text space beside the buttons would drop below 220
            // or a quarter of the width. The buttons then shrink so all five fit across one row.
            bool twoLine = vw - S4 - acts < Mathf.Max(220f, vw * 0.25f);
            if (twoLine) bw = Mathf.Min(bw, (vw - S4 - 32f) / 5f);
            var rowH = PresetRowH(twoLine);
            var total = presets.Count * (rowH + 4f);
            // The list takes at most 42% of the remaining height, at least one row and never more
            // than its content.
            var maxH = Mathf.Min(total, Mathf.Max(rowH + 4f, (area.yMax - y) * 0.42f));
            var areaR = new Rect(area.x, y, area.width, maxH);
            // The width is recomputed from the final area, because the scrollbar depends on the
            // height.
            vw = ScrollW(areaR);
            _presetScroll = BeginScroll(ScrollPresets, areaR, _presetScroll, new Rect(0f, 0f, vw, total));

            var def = HostSettings.DefaultName;
            float ry = 0f;
            for (int i = 0; i < presets.Count; i++)
            {
                var p = presets[i];
                var rr = new Rect(0f, ry, vw, rowH);
                // Default and loaded names match case-insensitively, as Find does.
                bool isDef = string.Equals(def, p.Name, StringComparison.OrdinalIgnoreCase);
                bool isLoaded = string.Equals(_loadedPreset, p.Name, StringComparison.OrdinalIgnoreCase);
                // Texts are recomposed only when missing or when the default / loaded state changed.
                if (p.UiTitle == null || p.UiDef != isDef || p.UiLoaded != isLoaded)
                    PresetTexts(p, isDef, isLoaded);

                Box(rr, isLoaded, false, !p.Valid);   // highlighted when loaded, marked when invalid
                var textW = twoLine ? vw - S4 : vw - acts - 36f;
                Label(new Rect(rr.x + PadIn, rr.y + 2f, textW, LineH(_body) + 2f), p.UiTitle, _body);
                Label(new Rect(rr.x + PadIn, rr.y + 2f + LineH(_body), textW, LineH(_small) + 2f), p.UiSubtitle, _small);

                LoadDeleteRow(rr, rowH, bw, twoLine, locked, p.Name, isDef, p.Valid);
                ry += rowH + 4f;
            }
            EndScroll();
            return y + maxH + 8f;
        }

        // Display-only texts of one preset, rebuilt when its default / loaded state changes rather than every frame.
        private static void PresetTexts(HostSettings.PresetInfo p, bool isDef, bool isLoaded)
        {
            // Angle brackets become lookalike characters, so a preset name can't open rich-text
            // tags.
            var name = p.Name.Replace("<", "‹").Replace(">", "›");
            p.UiDef = isDef;
            p.UiLoaded = isLoaded;
            p.UiTitle = !p.Valid ? $"<b>{name}</b>  <color=#ff9999>INVALID</color>"
                : $"<b>{name}</b>" + (isDef ? "  <color=#ffcc66>DEFAULT</color>" : "") + (isLoaded ? "  <color=#8cf2bf>LOADED</color>" : "");
            // Escape rich text in the error detail before display.
            p.UiSubtitle = p.Valid
                ? $"<color=#9a9ca0>Saved {p.Saved}  ·  {p.Detail}</color>"
                : $"<color=#ff9999>{p.Detail.Replace("<", "‹")}</color><color=#9a9ca0>  ·  saved {p.Saved}  ·  only Delete is possible</color>";
        }

        private void LoadDeleteRow(Rect rr, float rowH, float bw, bool twoLine, bool locked, string name, bool isDef, bool valid)
        {
            // Two-line rows put the buttons under the texts; one-line rows right-align them and
            // centre them vertically.
            float by = twoLine ? rr.y + LineH(_body) + LineH(_small) + 6f : rr.y + (rowH - BtnH) / 2f;
            float bxCur = twoLine ? rr.x + PadIn : rr.xMax - PadIn - (5f * bw + 32f);
            // Load, Overwrite, Rename and Set default appear only for valid presets, but x still
            // advances, so Delete keeps the fifth slot either way.
            if (valid && Btn(new Rect(bxCur, by, bw, BtnH), "Load")) LoadPreset(name);
            bxCur += bw + 8;
            if (valid && Btn(new Rect(bxCur, by, bw, BtnH), "Overwrite"))
                AskConfirm("OVERWRITE PRESET?", $"Save the current settings into '{name}'? Its old values can't be recovered.", "Overwrite",
                           () => DoSavePreset(name));
            bxCur += bw + 8;
            if (valid && Btn(new Rect(bxCur, by, bw, BtnH), "Rename"))
                OpenPresetEdit(PresetEdit.Rename, name);
            bxCur += bw + 8;
            if (valid && Btn(new Rect(bxCur, by, bw, BtnH), isDef ? "Clear default" : "Set default"))
            {
                // An empty name clears the default.
                HostSettings.SetDefault(isDef ? "" : name);
                PresetNote(isDef ? "No default preset" : $"'{name}' is the default: it's applied when you host a new lobby", true, 6f);
            }
            bxCur += bw + 8;
            if (Btn(new Rect(bxCur, by, bw, BtnH), "Delete"))
                AskConfirm("DELETE PRESET?", $"Delete preset '{name}'? This can't be undone.", "Delete", () => DoDeletePreset(name));
        }

        private void LoadPreset(string name)
        {
            if (!CanEditHost) return;
            // Load fills _hostPending from the preset; a negative result means the preset couldn't
            // be read.
            var n = HostSettings.Load(name, _hostPending);
            HostSearchDirty();
            if (n < 0) { PresetNote($"Couldn't read preset '{name}'", false); MenuSound(UiSound.Error); return; }
            // Find supplies the stored spelling, so the case-insensitive row match and the status
            // show the saved name.
            _loadedPreset = HostSettings.Find(name)?.Name ?? name;
            _presetApplied = _hostPending.Count == 0;   // nothing pending: the current settings already are this preset
            _stCount = -1;                              // refresh the status line
        }

        private void DoSavePreset(string name)
        {
            if (!CanEditHost) return;
            // The name is cleaned first, so the stored name and _loadedPreset agree.
            name = HostSettings.CleanName(name);
            // The pending set is passed, so the saved preset includes pending changes, as the
            // namer title says.
            if (!HostSettings.Save(name, _hostPending))
            {
                PresetNote($"Couldn't save preset '{name}' (see the log)", false);
                MenuSound(UiSound.Error);
                return;
            }
            // Closing the namer and opening the list makes the new or updated row visible.
            if (_presetEdit != PresetEdit.None) ClosePresetEdit();
            _presetsOpen = true;
            _loadedPreset = name;
            _presetApplied = _hostPending.Count == 0;
            PresetNote($"Saved preset '{name}'", true);
        }

        private void DoDeletePreset(string name)
        {
            if (!CanEditHost) return;
            if (!HostSettings.Delete(name)) { PresetNote($"Couldn't delete preset '{name}' (see the log)", false); MenuSound(UiSound.Error); return; }
            // Forgets the loaded preset if it was the one deleted, so no row or status refers to
            // it.
            if (string.Equals(_loadedPreset, name, StringComparison.OrdinalIgnoreCase)) _loadedPreset = "";
            PresetNote($"Deleted preset '{name}'", true);
        }

        private void DoRenamePreset(string from, string to, bool replace)
        {
            if (!CanEditHost) return;
            // When replacing, remember the name of the preset that goes away.
            var onDst = replace ? HostSettings.Find(to)?.Name : null;
            if (!HostSettings.Rename(from, to, replace)) { PresetNote($"Couldn't rename '{from}' (see the log)", false); MenuSound(UiSound.Error); return; }
            // The target is cleaned as the store would clean it, so _loadedPreset matches the
            // saved name.
            to = HostSettings.CleanName(to);
            // The replaced check runs before the rename check. With "A" loaded, renaming "B" onto
            // "A" clears it; with "B" loaded, the same rename moves the loaded name to "A".
            if (onDst != null && string.Equals(_loadedPreset, onDst, StringComparison.OrdinalIgnoreCase))
                _loadedPreset = ""; // the loaded preset was replaced
            if (string.Equals(_loadedPreset, from, StringComparison.OrdinalIgnoreCase)) _loadedPreset = to;
            ClosePresetEdit();
            PresetNote($"Renamed '{from}' to '{to}'", true);
        }

        // ---------- Save / Rename preset naming box ----------

        private static string[] BuildPresetKeys()
        {
            // One string per preset letter, for the on-screen keys.
            var k = new string[PresetLetters.Length];
            for (int i = 0; i < k.Length; i++) k[i] = PresetLetters[i].ToString();
            return k;
        }

        private void OpenPresetEdit(PresetEdit kind, string from)
        {
            _presetEdit = kind;
            _presetFrom = from;
            // A rename starts with the old name filled in; a new preset starts empty.
            _presetName = kind == PresetEdit.Rename ? from : "";
            _presetNamerTitle = kind == PresetEdit.Rename ? $"Rename preset '{from}' to:"
                : "Name for the new preset (the current settings, including pending changes):";
            _presetCaps = false;
            _presetFocusPending = _padMode && _promptDevice == NavDevice.Pad; // pad: seed the keyboard's cursor on the first key
            // Keyboard and mouse start typing into the name box right away.
            if (_promptDevice != NavDevice.Pad) StartPresetTyping();
            MenuSound(UiSound.Click);
        }

        // Reuse the Search box as the name box. Cancels any open number edit first.
        private void StartPresetTyping()
        {
            CancelNumEdit();
            _searching = true;
            _presetTyping = true;
            _searchEnd = KeyCode.None;
        }

        private void ClosePresetEdit()
        {
            // Together with the check in DrawHostSearch, this keeps the search box from being left
            // focused by the namer.
            if (_presetTyping) _searching = false;  // only close the box if the name box was using it
            _presetTyping = false;
            _presetEdit = PresetEdit.None;
            _presetName = "";
        }

        private void CommitPresetName()
        {
            // A name that cleans to empty is rejected before any store call.
            var name = HostSettings.CleanName(_presetName);
            if (name == "") { PresetNote("Type a name first", false); MenuSound(UiSound.Error); return; }

            if (_presetEdit == PresetEdit.Rename)
            {
                var from = _presetFrom;
                // An identical name closes without work. A change in case only, such as "fast" to
                // "Fast", still renames, and because Find returns the same preset no replace
                // prompt appears.
                if (string.Equals(name, from, StringComparison.Ordinal)) { ClosePresetEdit(); return; }
                var onto = HostSettings.Find(name);
                // Only a different preset holding the target name asks for confirmation; the
                // rename then replaces it.
                if (onto != null && !string.Equals(onto.Name, from, StringComparison.OrdinalIgnoreCase))
                {
                    var other = onto.Name;
                    AskConfirm("REPLACE PRESET?", $"A preset named '{other}' already exists. Rename '{from}' to '{name}' and replace it? This can't be undone.",
                               "Replace", () => DoRenamePreset(from, name, true));
                }
                else DoRenamePreset(from, name, false);
            }
            else
            {
                // A name already in use asks before overwriting; the action is then a save under
                // the same name.
                var existing = HostSettings.Find(name);
                if (existing != null)
                {
                    var other = existing.Name;
                    AskConfirm("OVERWRITE PRESET?", $"A preset named '{other}' already exists. Overwrite it with the current settings? Its old values can't be recovered.",
                               "Overwrite", () => DoSavePreset(name));
                }
                else DoSavePreset(name);
            }
        }

        private static bool HasNameChars(string s)
        {
            // True as soon as any letter or digit appears, so punctuation or spaces alone don't
            // count as a name or query.
            for (int i = 0; i < s.Length; i++) if (char.IsLetterOrDigit(s[i])) return true;
            return false;
        }

        private void PresetType(char c)
        {
            // Names are limited to 24 characters, and more input only plays the error sound.
            if (_presetName.Length >= 24) { MenuSound(UiSound.Error); return; }
            // Letters are capitalised at the start, after a space or with caps on, and lowercased
            // otherwise; typing h, i, space, t gives "Hi T". Other characters are added as typed.
            bool cap = _presetCaps || _presetName.Length == 0 || _presetName[_presetName.Length - 1] == ' ';
            _presetName += char.IsLetter(c) ? (cap ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)).ToString() : c.ToString();
        }
    }
}
