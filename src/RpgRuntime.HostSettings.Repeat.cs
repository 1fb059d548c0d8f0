/*
 * Runs the IMGUI panels for naming presets and editing host config entries, the dialog that sends
 * those edits, and per-tick crew research helpers. Host edits never touch a config entry directly:
 * HostSet stores them in _hostPending, HostShown shows the pending value first, then any scheduled
 * value, then the live one, and the apply dialog hands a copy of the pending map to
 * HostSettings.Apply. Per-entry text, delegates and number specs are cached in _hostDesc and
 * _hostActs, so each frame reuses them. The crew helpers run host checks once a second and return
 * multipliers that combine run shapes, crew drills and class synergies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Photon.Pun;
using Photon.Realtime;
using MenuLib;
using MenuLib.MonoBehaviors;
using Object = UnityEngine.Object;
using UnityObject = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ============================== PRESET NAMER ==============================
        private float DrawPresetNamer(Rect area, float y)
        {
            // Typing has just ended (_searching was cleared while _presetTyping is still set), so
            // the key that ended it is handled here once.
            if (_presetTyping && !_searching)
            {
                _presetTyping = false;
                // The recorded end key counts only if it was pressed this frame or the one before;
                // an older key is treated as none.
                KeyCode end = Time.frameCount - _searchEndFrame <= 1 ? _searchEnd : KeyCode.None;
                // Clearing the key means a second pass in the same frame cannot act on it again.
                _searchEnd = KeyCode.None;
                if (end == KeyCode.Return || end == KeyCode.KeypadEnter)
                {
                    CommitPresetName();
                    // If the commit left the editor open, fall through and draw the namer again;
                    // if it closed the editor, draw nothing.
                    if (_presetEdit == PresetEdit.None)
                    {
                        return y;
                    }
                }
                else if (end == KeyCode.Escape)
                {
                    ClosePresetEdit();
                    return y;
                }
            }

            float pad = PadIn;
            float innerW = area.width - 2f * pad;
            // Key width fits the widest single-letter label with a focus marker, and is at least
            // 1.1 button heights.
            float keyW = Mathf.Max(BtnH * 1.1f, TextW("> W", _btn) + S4);
            // Column count fills the inner width with 4 px gaps, clamped to 6..18; for example
            // innerW 600 and keyW 50 give floor(604 / 54) = 11 columns.
            int cols = Mathf.Clamp(Mathf.FloorToInt((innerW + 4f) / (keyW + 4f)), 6, 18);
            // Ceiling division: for example 26 keys in 11 columns give (26 + 10) / 11 = 3 rows.
            int rows = (PresetKeys.Length + cols - 1) / cols;
            float hintH = TextH(PresetNamerHint, _small, innerW);
            // The box height must equal the sum of the cy steps below: title, name field, hint,
            // key grid, and the closing row of special and action buttons.
            float boxH = 2f * pad + LineH(_body) + 4f + BtnH + 4f + hintH + 8f + rows * (BtnH + 4f) + BtnH;
            Rect box = new Rect(area.x, y, area.width, boxH);
            Box(box, false, false, false);

            float x = box.x + pad;
            float cy = box.y + pad;
            Label(new Rect(x, cy, innerW, LineH(_body) + 2f), _presetNamerTitle, _body);
            cy += LineH(_body) + 4f;

            // The field text is rebuilt only when the name string instance or the typing state
            // changes; each edit assigns a new string, so reference comparison is enough to detect
            // it.
            if (!ReferenceEquals(_presetFieldFor, _presetName) || _presetFieldTyping != _presetTyping)
            {
                _presetFieldFor = _presetName;
                _presetFieldTyping = _presetTyping;
                // '<' is swapped for a look-alike so a typed name cannot open a rich-text tag in
                // the label. While typing, a trailing underscore acts as the caret.
                string safe = _presetName.Replace("<", "‹");
                _presetField = _presetTyping
                    ? (safe == "" ? "<color=#9a9ca0>Type a name...</color>" : safe + "_")
                    : (safe == "" ? "<color=#9a9ca0>(no name yet - click here to type)</color>" : safe);
            }

            Rect field = new Rect(x, cy, Mathf.Min(innerW, 520f), BtnH);
            bool hover = Hover(field);
            Box(field, _presetTyping, hover, false);
            Label(new Rect(field.x + PadIn, field.y + (BtnH - LineH(_body)) / 2f - 1f, field.width - S4, LineH(_body) + 2f), _presetField, _body);
            // Clicking the field toggles typing: it ends typing if active, otherwise starts it.
            if (Clicked(field))
            {
                if (_presetTyping)
                {
                    _searching = false;
                    _presetTyping = false;
                }
                else
                {
                    StartPresetTyping();
                }
            }
            cy += BtnH + 4f;

            Label(new Rect(x, cy, innerW, hintH + 2f), PresetNamerHint, _small);
            cy += hintH + 8f;

            for (int k = 0; k < PresetKeys.Length; k++)
            {
                int row = k / cols;
                int col = k % cols;
                Rect key = new Rect(x + col * (keyW + 4f), cy + row * (BtnH + 4f), keyW, BtnH);
                // The first key takes keyboard focus once, on a Repaint event, so its rect is the
                // one actually drawn.
                if (k == 0 && _presetFocusPending && Event.current.type == EventType.Repaint)
                {
                    _focusKey = KeyFor(key);
                    _presetFocusPending = false;
                }
                // PresetKeys holds the button labels and PresetLetters the characters they type;
                // both are indexed by k and must stay the same length.
                if (Btn(key, PresetKeys[k], true))
                {
                    PresetType(PresetLetters[k]);
                }
            }
            cy += rows * (BtnH + 4f);

            float sx = x;
            float wideW = Mathf.Max(keyW * 2f, TextW("> SPACE", _btn) + S4);
            // Space is disabled on an empty name, so a name cannot start with a space.
            if (PresetRowBtn("Space", wideW, _presetName.Length > 0, ref sx, cy))
            {
                PresetType(' ');
            }
            if (PresetRowBtn("-", keyW, true, ref sx, cy))
            {
                PresetType('-');
            }
            if (PresetRowBtn("_", keyW, true, ref sx, cy))
            {
                PresetType('_');
            }
            if (PresetRowBtn(_presetCaps ? "Caps: on" : "Caps: off", Mathf.Max(wideW, TextW("> CAPS: OFF", _btn) + S4), true, ref sx, cy))
            {
                _presetCaps = !_presetCaps;
            }
            if (PresetRowBtn("Delete", Mathf.Max(wideW, TextW("> DELETE", _btn) + S4), _presetName.Length > 0, ref sx, cy))
            {
                // Removes the last character; the button is only enabled while the name is
                // non-empty.
                _presetName = _presetName.Substring(0, _presetName.Length - 1);
            }
            if (PresetRowBtn("Clear", wideW, _presetName.Length > 0, ref sx, cy))
            {
                _presetName = "";
            }

            float actW = Mathf.Max(140f, TextW("> CANCEL", _btn) + S4);
            // The two action buttons sit against the right edge, but never start less than 8 px
            // after the special keys. If that pushes them past the edge, they snap back to the
            // right edge even though they then overlap.
            sx = Mathf.Max(sx + 8f, box.xMax - pad - 2f * actW - 4f);
            if (sx + 2f * actW + 4f > box.xMax - pad + 0.5f)
            {
                sx = box.xMax - pad - 2f * actW - 4f;
            }
            // Save or Rename is enabled only when HasNameChars accepts the name.
            if (PresetRowBtn(_presetEdit == PresetEdit.Rename ? "Rename" : "Save", actW, HasNameChars(_presetName), ref sx, cy))
            {
                // Typing is ended before the commit, so the end-key branch at the top does not run
                // again next frame.
                if (_presetTyping)
                {
                    _searching = false;
                    _presetTyping = false;
                }
                CommitPresetName();
            }
            if (PresetRowBtn("Cancel", actW, true, ref sx, cy))
            {
                ClosePresetEdit();
                MenuSound(UiSound.Back);
            }
            // Returns the y just below the box plus an 8 px gap, for the caller's next element.
            return box.yMax + 8f;
        }

        // ============================== HOST SETTINGS ROWS ==============================
        private string HostDesc(ConfigEntryBase e)
        {
            // Built once per entry and cached: the description in grey, followed by the default
            // value as TOML text.
            if (!_hostDesc.TryGetValue(e, out string desc))
            {
                _hostDesc[e] = desc = "<color=#9a9ca0>" + e.Description?.Description + "  Default: " + HostSettings.TomlOf(e, e.DefaultValue) + "</color>";
            }
            return desc;
        }

        private string RowDesc(ConfigEntryBase e)
        {
            // While host search is active, a highlighted entry uses the third tuple item, its
            // highlighted description, instead of the plain one.
            if (!_hsActive || !_hsHighlights.TryGetValue(e, out (string, string, string) hl))
            {
                return HostDesc(e);
            }
            return hl.Item3;
        }

        private void HostRowGeom(float rowW, out float cw, out float lw)
        {
            // The control column takes 38% of the row, capped at 360 px, and the label gets the
            // rest minus gaps. For example, rowW 800 gives cw 304 and lw = 800 - 304 - S4 - 8.
            cw = Mathf.Min(360f, rowW * 0.38f);
            lw = rowW - cw - S4 - 8f;
        }

        private float HostRowH(ConfigEntryBase e, float rowW)
        {
            HostRowGeom(rowW, out float cw, out float lw);
            // Row height is the title button height plus the wrapped description, which is never
            // shorter than one small line.
            return BtnH + Mathf.Max(LineH(_small), TextH(RowDesc(e), _small, lw)) + 4f;
        }

        /// <summary>
        /// Cached per entry, so the closures and rich-text titles are allocated once instead of
        /// every frame.
        /// </summary>
        private HostRowActs ActsOf(ConfigEntryBase e)
        {
            if (_hostActs.TryGetValue(e, out HostRowActs acts))
            {
                return acts;
            }
            // Every delegate captures the entry, so each row's buttons route back into HostStep,
            // HostSet and HostCommit for that entry.
            acts = new HostRowActs { Spec = SpecOf(e) };
            acts.Dec = () => HostStep(e, -1);
            acts.Inc = () => HostStep(e, 1);
            acts.Reset = () => HostSet(e, e.DefaultValue);
            acts.Commit = d => HostCommit(e, d);

            string tag;
            switch (HostSettings.TimingOf(e))
            {
                case HostSettings.When.NextLevel:
                    tag = "<color=#ffcc66>NEXT LEVEL</color>";
                    break;
                case HostSettings.When.Now:
                    tag = "<color=#8cf2bf>NOW</color>";
                    break;
                // Any timing other than NextLevel or Now is labelled NEXT RUN.
                default:
                    tag = "<color=#ff9f80>NEXT RUN</color>";
                    break;
            }
            acts.Tag = tag;
            acts.Title = "<b>" + Spaced(e.Definition.Key) + "</b>  " + tag;
            acts.TitlePending = acts.Title + "  <color=#ffb21e>(pending)</color>";
            _hostActs[e] = acts;
            return acts;
        }

        private static bool IsWhole(double v)
        {
            // Whole means within 1e-6 of the nearest integer, which absorbs float noise such as
            // 2.9999999.
            return Math.Abs(v - Math.Round(v)) < 1e-06;
        }

        /// <summary>
        /// Enum entries get only their value list. Types other than int and float get an empty
        /// spec. Numbers get bounds, a whole-number flag and a step size.
        /// </summary>
        private static NumSpec SpecOf(ConfigEntryBase e)
        {
            NumSpec spec = new NumSpec();
            if (e.SettingType.IsEnum)
            {
                spec.EnumValues = Enum.GetValues(e.SettingType);
                return spec;
            }
            if (e.SettingType != typeof(int) && e.SettingType != typeof(float))
            {
                return spec;
            }

            double def = 0d;
            try
            {
                // A default that cannot be converted leaves def at 0.
                def = Convert.ToDouble(e.DefaultValue, CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            try
            {
                // The range is read through reflection on the MinValue and MaxValue properties, so
                // any range type exposing those properties works, whatever its value type.
                AcceptableValueBase range = e.Description?.AcceptableValues;
                if (range != null)
                {
                    Type rangeType = range.GetType();
                    object min = rangeType.GetProperty("MinValue")?.GetValue(range);
                    object max = rangeType.GetProperty("MaxValue")?.GetValue(range);
                    if (min != null && max != null)
                    {
                        spec.Lo = Convert.ToDouble(min, CultureInfo.InvariantCulture);
                        spec.Hi = Convert.ToDouble(max, CultureInfo.InvariantCulture);
                        // A range whose maximum does not exceed its minimum is treated as no range
                        // at all.
                        spec.Ranged = spec.Hi > spec.Lo;
                    }
                }
            }
            catch
            {
                // Any reflection or conversion failure also falls back to an unranged spec.
                spec.Ranged = false;
            }

            if (!spec.Ranged)
            {
                // Without a range, the bounds are guessed from the default. For example, def 3
                // gives Lo 0 and Hi 30; def -5 gives Lo -5 and Hi 50.
                spec.Lo = Math.Min(0d, def);
                spec.Hi = Math.Max(Math.Max(10d, Math.Abs(def) * 10d), def);
            }

            double span = spec.Hi - spec.Lo;
            // A float counts as whole only if both bounds and the default are integers and the
            // span is at least 20; int entries are always whole.
            spec.Whole = e.SettingType == typeof(int) || (IsWhole(spec.Lo) && IsWhole(spec.Hi) && IsWhole(def) && span >= 20d);
            if (spec.Whole)
            {
                // The whole-number step grows with the span. For example, span 30 gives 1, span
                // 500 gives 5, and span 8000 gives 50.
                spec.Step = span <= 200d ? 1 : span <= 1000d ? 5 : span <= 5000d ? 10 : span <= 20000d ? 50 : 100;
            }
            else
            {
                // A fractional step is the first FineSteps value of at least a hundredth of the
                // span, or 10 if none is large enough. For example, span 2 needs a step of at
                // least 0.02.
                double target = span / 100d;
                spec.Step = 10d;
                foreach (double step in FineSteps)
                {
                    if (step >= target - 1e-09)
                    {
                        spec.Step = step;
                        break;
                    }
                }
            }
            return spec;
        }

        /// <summary>
        /// Priority: a pending local edit, then a value already scheduled for a later level or run,
        /// then the live config value.
        /// </summary>
        private object HostShown(ConfigEntryBase e)
        {
            if (_hostPending.TryGetValue(e, out object pending))
            {
                return pending;
            }
            if (HostSettings.IsScheduled(e, out object scheduled))
            {
                return scheduled;
            }
            return e.BoxedValue;
        }

        /// <summary>
        /// Edits are ignored while the host cannot be edited. Setting the value back to its current
        /// effective value drops the pending entry, so _hostPending only ever holds real changes.
        /// </summary>
        private void HostSet(ConfigEntryBase e, object v)
        {
            if (!CanEditHost)
            {
                return;
            }
            if (object.Equals(v, HostSettings.IsScheduled(e, out object scheduled) ? scheduled : e.BoxedValue))
            {
                _hostPending.Remove(e);
                return;
            }
            _hostPending[e] = v;
        }

        /// <summary>
        /// An unranged spec is widened to include the current value, so a value outside the guessed
        /// bounds can still be stepped.
        /// </summary>
        private static void RangeNow(NumSpec s, double cur, out double lo, out double hi)
        {
            lo = s.Ranged ? s.Lo : Math.Min(s.Lo, cur);
            hi = s.Ranged ? s.Hi : Math.Max(s.Hi, cur);
        }

        private void HostStep(ConfigEntryBase e, int dir)
        {
            NumSpec spec = ActsOf(e).Spec;
            object cur = HostShown(e);
            // A bool is toggled whatever the direction.
            if (cur is bool flag)
            {
                HostSet(e, !flag);
            }
            else if (cur is int whole)
            {
                RangeNow(spec, whole, out double lo, out double hi);
                // The stepped result is rounded back to int before it is stored.
                HostSet(e, (int)Math.Round(StepFrom(whole, spec.Step, dir, lo, hi)));
            }
            else if (cur is float real)
            {
                RangeNow(spec, real, out double lo, out double hi);
                HostSet(e, (float)StepFrom(real, spec.Step, dir, lo, hi));
            }
            else if (cur is Enum option)
            {
                if (spec.EnumValues != null && spec.EnumValues.Length > 0)
                {
                    int count = spec.EnumValues.Length;
                    int index = Array.IndexOf(spec.EnumValues, option);
                    // Enum values wrap around, and an unknown current value counts as index 0. For
                    // example, with 3 values, index 2 and dir +1 give (2 + 1 + 3) % 3 = 0, and
                    // index 0 with dir -1 gives 2.
                    HostSet(e, spec.EnumValues.GetValue(((index < 0 ? 0 : index) + dir + count) % count));
                }
            }
        }

        /// <summary>
        /// Applies a typed number: non-numeric entries are ignored, and the value is rounded to a
        /// whole number or 4 decimals, then clamped to the current range.
        /// </summary>
        private void HostCommit(ConfigEntryBase e, double d)
        {
            NumSpec spec = ActsOf(e).Spec;
            object cur = HostShown(e);
            if (!(cur is int) && !(cur is float))
            {
                return;
            }
            RangeNow(spec, Convert.ToDouble(cur, CultureInfo.InvariantCulture), out double lo, out double hi);
            // Example: range 0..30, whole, typed 42.6; it rounds to 43 and clamps to 30.
            double set = Math.Max(lo, Math.Min(hi, spec.Whole ? Math.Round(d) : Math.Round(d, 4)));
            if (cur is int)
            {
                HostSet(e, (int)Math.Round(set));
            }
            else
            {
                HostSet(e, (float)set);
            }
            // A note appears only when clamping changed the rounded value; in the example it reads
            // "42.6 is outside 0 - 30, set to 30".
            if (Math.Abs(set - (spec.Whole ? Math.Round(d) : Math.Round(d, 4))) > 1e-06)
            {
                PresetNote(Spaced(e.Definition.Key) + ": " + d.ToString("0.####", CultureInfo.InvariantCulture)
                    + " is outside " + lo.ToString("0.####", CultureInfo.InvariantCulture)
                    + " - " + hi.ToString("0.####", CultureInfo.InvariantCulture)
                    + ", set to " + set.ToString("0.####", CultureInfo.InvariantCulture), false, 4f);
            }
        }

        /// <summary>
        /// The text is cached against the last value shown, and ShownBold is refreshed together
        /// with ShownText so the two stay in step.
        /// </summary>
        private static string ShownTextOf(HostRowActs a, object v)
        {
            if (a.ShownFor != null && a.ShownFor.Equals(v))
            {
                return a.ShownText;
            }
            a.ShownFor = v;
            string text;
            if (v is bool flag)
            {
                text = flag ? "On" : "Off";
            }
            else if (v is int whole)
            {
                text = whole.ToString(CultureInfo.InvariantCulture);
            }
            else if (v is float real)
            {
                // A whole-number float spec prints integral floats without decimals; anything else
                // prints up to 4 decimals.
                text = a.Spec.Whole && IsWhole(real)
                    ? real.ToString("0", CultureInfo.InvariantCulture)
                    : real.ToString("0.####", CultureInfo.InvariantCulture);
            }
            else
            {
                text = v?.ToString() ?? "";
            }
            a.ShownText = text;
            a.ShownBold = "<b>" + a.ShownText + "</b>";
            return a.ShownText;
        }

        private void DrawHostRow(Rect r, ConfigEntryBase e, bool edit)
        {
            HostRowActs acts = ActsOf(e);
            bool pending = _hostPending.ContainsKey(e);
            object shown = HostShown(e);

            // The detail key mixes the section, the shown value and the pending flag, so the
            // detail panel is rebuilt when any of them changes.
            if (DetailHit(r, e.Definition.Key, e.Definition.Section.GetHashCode() ^ shown.GetHashCode() ^ (pending ? 1540483477 : 0)))
            {
                DetailInfo info = _tabDetail;
                info.Type = "Host setting · " + e.Definition.Section + (acts.Tag != "" ? " · " + StripRich(acts.Tag) : "");
                info.Name = StripRich(acts.Title != "" ? acts.Title : Spaced(e.Definition.Key));
                if (pending)
                {
                    info.Status.Add((UiStatus.Pending, "Pending: Apply to send it"));
                }
                else if (!object.Equals(e.BoxedValue, e.DefaultValue))
                {
                    info.Status.Add((UiStatus.Selected, "Changed from default"));
                }
                if (!edit)
                {
                    info.Status.Add((UiStatus.Locked, "Set by the host"));
                }
                // Now always reports the live value. When an edit is pending, Next shows live to
                // shown.
                info.Now = e.Description?.Description + "\n<color=#9a9ca0>Now: " + FmtSetting(e.BoxedValue) + "</color>";
                if (pending)
                {
                    info.Next.Add((Spaced(e.Definition.Key), FmtSetting(e.BoxedValue), FmtSetting(shown), true));
                }
                info.Needs = "Default: " + FmtSetting(e.DefaultValue) + ". [" + e.Definition.Section + "] " + e.Definition.Key + " in the host's config.";
            }

            Box(r, pending, false, !edit);
            HostRowGeom(r.width, out float cw, out float lw);
            (string, string, string) hl = default;
            bool highlighted = _hsActive && _hsHighlights.TryGetValue(e, out hl);
            Rect titleRect = new Rect(r.x + PadIn, r.y + 2f, lw, BtnH);
            string title = highlighted ? (pending ? hl.Item2 : hl.Item1) : (pending ? acts.TitlePending : acts.Title);
            if (title == null)
            {
                title = "";
            }
            Label(titleRect, title, _body);
            Label(new Rect(r.x + PadIn, r.y + BtnH - 4f, lw, r.height - BtnH - 4f + 2f), RowDesc(e), _small);

            Rect ctrl = new Rect(r.xMax - PadIn - cw, r.y + 4f, cw, BtnH);
            string text = ShownTextOf(acts, shown);
            // A read-only row shows the bold value and still registers for focus, so keyboard
            // navigation can reach it.
            if (!edit)
            {
                Label(ctrl, acts.ShownBold, _body);
                RegisterFocus(ctrl);
                return;
            }

            float resetW = Mathf.Max(90f, TextW("> RESET", _btn) + S4);
            Rect resetRect = new Rect(ctrl.xMax - resetW, ctrl.y, resetW, BtnH);
            Rect valueRect = new Rect(ctrl.x, ctrl.y, cw - resetW - 4f, BtnH);
            bool isDefault = object.Equals(shown, e.DefaultValue);

            if (shown is bool)
            {
                if (Btn(valueRect, text, true))
                {
                    acts.Inc();
                }
                AdjustHandlers(valueRect, acts.Dec, acts.Inc, null);
                if (!isDefault)
                {
                    SecondaryAction(valueRect, "Reset", acts.Reset);
                }
            }
            else if (shown is int || shown is float)
            {
                double cur = Convert.ToDouble(shown, CultureInfo.InvariantCulture);
                RangeNow(acts.Spec, cur, out double lo, out double hi);
                // The decrement and increment actions are dropped at the range ends, with a 1e-9
                // tolerance. Commit lets a value be typed in.
                Stepper(valueRect, text, cur > lo + 1e-09 ? acts.Dec : null, cur < hi - 1e-09 ? acts.Inc : null, acts.Commit, text, null, true, "Reset", isDefault ? null : acts.Reset);
            }
            else if (shown is Enum && acts.Spec.EnumValues != null)
            {
                // Enums wrap, so both directions are always offered. There is no typed entry, and
                // the primary action steps forward.
                Stepper(valueRect, text, acts.Dec, acts.Inc, null, "", acts.Inc, true, "Reset", isDefault ? null : acts.Reset);
            }
            else
            {
                // Other setting types, such as strings, are shown but cannot be edited here.
                Label(valueRect, "<b>" + text + "</b>  <color=#9a9ca0>(edit in the config file)</color>", _small);
            }

            if (Btn(resetRect, "Reset", !isDefault))
            {
                acts.Reset();
            }
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a non-uppercase one:
        /// "MaxHealthBonus" becomes "Max Health Bonus", but "XPGain" stays as it is.
        /// </summary>
        private static string Spaced(string key)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1]))
                {
                    sb.Append(' ');
                }
                sb.Append(key[i]);
            }
            return sb.ToString();
        }

        private void DrawHostApplyDialog(Rect win)
        {
            float pad = S4;
            // The dialog is 760 px scaled by the font multiplier (capped at 1.4), but never wider
            // than the window minus 40.
            float w = Mathf.Min(Mathf.Max(760f, 760f * Mathf.Min(_fontMul, 1.4f)), win.width - 40f);
            float innerW = w - 2f * pad;
            StringBuilder lines = new StringBuilder();
            int n = 0;
            foreach (KeyValuePair<ConfigEntryBase, object> p in _hostPending)
            {
                // At most 18 changes are listed. For example, 20 pending changes give 18 lines
                // plus "...and 2 more".
                if (n++ >= 18)
                {
                    lines.Append(string.Format("  ...and {0} more\n", _hostPending.Count - 18));
                    break;
                }
                lines.Append("  • <b>" + Spaced(p.Key.Definition.Key) + "</b>: " + p.Key.GetSerializedValue() + " → " + HostSettings.TomlOf(p.Key, p.Value)
                    + "  <color=#9a9ca0>(" + HostSettings.TimingLabel(HostSettings.EffectiveTiming(p.Key)) + ")</color>\n");
            }

            // The difficulty line appears only when the pending set matches a preset.
            int preset = DifficultyPresets.PendingPreset(_hostPending);
            string presetLine = preset >= 0 ? "<b>Difficulty: " + DifficultyPresets.Names[preset] + "</b>\n" : "";
            string intro = Game.IsMultiplayer()
                ? "These go to every player in the lobby and are saved to your config:\n"
                : "Saved to your config:\n";
            string body = presetLine + intro + lines.ToString();

            float titleH = LineH(_title);
            // The body height is capped at the window height minus 200.
            float bodyH = Mathf.Min(TextH(body, _body, innerW), win.height - 200f);
            float h = 2f * pad + titleH + 8f + bodyH + 16f + BtnH;
            Rect box = new Rect(win.x + (win.width - w) / 2f, win.y + (win.height - h) / 2f, w, h);
            Fill(win, new Color(0f, 0f, 0f, 0.55f));
            Fill(box, ClassTheme.Cur.Panel);
            Fill(new Rect(box.x, box.y, box.width, 3f), Accent);
            Border(box, ClassTheme.Cur.Line, 1f);
            ShadowLabel(new Rect(box.x + pad, box.y + pad, innerW, titleH + 2f),
                string.Format("APPLY {0} CHANGE{1}?", _hostPending.Count, _hostPending.Count == 1 ? "" : "S"), _title, Accent, 3f);
            Label(new Rect(box.x + pad, box.y + pad + titleH + 8f, innerW, bodyH + 2f), body, _body);

            float bw = (innerW - 8f) / 2f;
            Rect apply = new Rect(box.x + pad, box.yMax - pad - BtnH, bw, BtnH);
            // The Apply button takes focus once per dialog, on a Repaint event.
            if (!_dialogFocusSet && Event.current.type == EventType.Repaint)
            {
                _focusKey = KeyFor(apply);
                _dialogFocusSet = true;
            }
            // Applying is blocked during a transition or while a level is loading.
            bool blocked = _transitioning || (Game.InLevel() && Game.IsLoading());
            if (Btn(apply, "Apply", !blocked))
            {
                // The pending map is copied and cleared before the dialog closes and Apply runs,
                // so the UI holds no stale pending edits afterwards. HostSearchDirty then
                // refreshes search results for the new values.
                Dictionary<ConfigEntryBase, object> changes = new Dictionary<ConfigEntryBase, object>(_hostPending);
                _hostPending.Clear();
                CloseDialog(DialogChoice.Cancel);
                HostSettings.Apply(changes);
                HostSearchDirty();
                _presetApplied = true;
                PresetNote(string.Format("Applied {0} change{1}", changes.Count, changes.Count == 1 ? "" : "s")
                    + (HostSettings.Scheduled > 0 ? " - some wait for the next level / run" : ""), true, 4f);
                return;
            }
            if (Btn(new Rect(apply.xMax + 8f, apply.y, bw, BtnH), "Cancel", true))
            {
                CloseDialog(DialogChoice.Cancel);
            }
        }

        // ======================== RESEARCH: CREW ========================
        private void TickResearchC(PlayerAvatar local)
        {
            // Throttled to once a second of unscaled time, so it keeps running while time scale is
            // altered.
            float now = Time.unscaledTime;
            if (now < _crewNextTick)
            {
                return;
            }
            _crewNextTick = now + 1f;
            if (Game.IsMaster())
            {
                // Only the master client runs the crew check and the trade tick, each wrapped by
                // PatchGuard under its label.
                PatchGuard.Run("research crew", ResearchCrew.HostCheck);
                PatchGuard.Run("gear trade", HostTradeTick);
            }
            // An active trade is cleared 10 seconds after its deadline passes.
            if (_tradeState != 0 && now > _tradeUntil + 10f)
            {
                ClearTrade();
            }
        }

        private void ResearchLevelStartClientC()
        {
            ClearTrade();
        }

        private float ResearchXpMultC()
        {
            // Bonuses multiply: quick_study and study_hall together give 1.1 × 1.06 = 1.166, and
            // the study_group synergy adds its value in percent, clamped to 0..30.
            float mult = 1f;
            if (RunShape.Has("quick_study"))
            {
                mult *= 1.1f;
            }
            if (ResearchCrew.HasDrill("study_hall"))
            {
                mult *= 1.06f;
            }
            string cls = CurrentId;
            if (cls == "physicist" || cls == "appraiser")
            {
                PlayerAvatar me = Game.LocalPlayer();
                if (me != null && Synergies.Has(me, "study_group"))
                {
                    mult *= 1f + Mathf.Clamp(Synergies.V("study_group"), 0f, 30f) / 100f;
                }
            }
            return mult;
        }

        private float ResearchDamageMultC(PlayerAvatar me, string c)
        {
            float mult = 1f;
            if (c == "warden" || c == "juggernaut")
            {
                if (Synergies.Has(me, "iron_wall"))
                {
                    // iron_wall reduces damage by its value in percent, clamped to 0..20.
                    mult *= 1f - Mathf.Clamp(Synergies.V("iron_wall"), 0f, 20f) / 100f;
                }
            }
            if (ResearchCrew.HasDrill("tight_formation"))
            {
                Vector3 pos = me.transform.position;
                foreach (PlayerAvatar other in Game.Players())
                {
                    if (other != null && other != me && Game.IsAlive(other))
                    {
                        // Another living player within 8 units (squared distance 64) applies the
                        // 6% reduction once, however many are near.
                        if ((other.transform.position - pos).sqrMagnitude <= 64f)
                        {
                            mult *= 0.94f;
                            break;
                        }
                    }
                }
            }
            return mult;
        }

        private float ResearchCooldownMultC(string cls)
        {
            float mult = 1f;
            if (cls == "medic" || cls == "scout")
            {
                PlayerAvatar me = Game.LocalPlayer();
                if (me != null && Synergies.Has(me, "quick_patch"))
                {
                    // quick_patch shortens cooldowns by its value in percent, clamped to 0..30.
                    // quick_draw then multiplies by a further 0.94.
                    mult *= 1f - Mathf.Clamp(Synergies.V("quick_patch"), 0f, 30f) / 100f;
                }
            }
            if (ResearchCrew.HasDrill("quick_draw"))
            {
                mult *= 0.94f;
            }
            return mult;
        }

        public void OnCrewStateC(ResearchCrew.State old, ResearchCrew.State s)
        {
            // Clearing _resCrewFor forces the crew view to rebuild from the new state.
            _resCrewFor = null;
            // A drill notice fires only when a new crew level's drill offer appears.
            if (s.DrillFor != 0 && s.DrillFor != old.DrillFor && s.DrillOffer.Length != 0)
            {
                Notify(PopupKind.Other, string.Format("Crew level {0}: vote on a crew drill (Shop tab)", s.DrillFor), new Color(0.45f, 0.85f, 1f), "crewdrill");
            }
            // The sponsor notice fires only when offers first appear and no sponsor has been
            // chosen.
            if (s.Sponsor == "" && s.SponsorOffer.Length != 0 && old.SponsorOffer.Length == 0)
            {
                Notify(PopupKind.Other, "Sponsors: vote on the run's sponsor (Shop tab)", new Color(1f, 0.82f, 0.4f), "sponsor");
            }
        }

        private void BuildVoteRowsC(bool inLevel, int players)
        {
            // Vote rows exist only between levels and while research is on.
            if (inLevel || !Research.On)
            {
                return;
            }
            ResearchCrew.State cur = ResearchCrew.Cur;
            if (cur.DrillFor != 0 && cur.DrillOffer.Length != 0)
            {
                // A negative vote index means no vote has been cast yet. The bounds check keeps a
                // stale index from reading past the offer list.
                bool open = ResearchCrew.MyDrillVote < 0;
                string mine = !open && ResearchCrew.MyDrillVote < cur.DrillOffer.Length ? ResearchCrew.DrillName(cur.DrillOffer[ResearchCrew.MyDrillVote]) : "";
                _voteRows.Add(new VoteRow
                {
                    Id = "drill",
                    Col = DrillCol,
                    Mine = open,
                    Btn = open ? "Vote" : "Change",
                    Text = string.Format("<b>CREW DRILL (CREW LEVEL {0})</b>  {1}/{2} voted", cur.DrillFor, cur.DrillVotes, players)
                        + (mine != "" ? "  <color=#9a9ca0>· your vote: " + mine + "</color>" : "")
                });
            }
            if (cur.Sponsor == "" && cur.SponsorOffer.Length != 0)
            {
                bool open = ResearchCrew.MySponsorVote < 0;
                string mine = !open && ResearchCrew.MySponsorVote < cur.SponsorOffer.Length ? ResearchCrew.SponsorName(cur.SponsorOffer[ResearchCrew.MySponsorVote]) : "";
                _voteRows.Add(new VoteRow
                {
                    Id = "sponsor",
                    Col = SponsorCol,
                    Mine = open,
                    Btn = open ? "Vote" : "Change",
                    Text = string.Format("<b>SPONSOR VOTE</b>  {0}/{1} voted", cur.SponsorVotes, players)
                        + (mine != "" ? "  <color=#9a9ca0>· your vote: " + mine + "</color>" : "")
                });
            }
        }

        private string CrewOptionText(bool drill, string id)
        {
            if (drill)
            {
                ResearchCrew.Drill def = ResearchCrew.DrillDef(id);
                if (def == null)
                {
                    return id;
                }
                return "<b>" + def.Name + "</b>\n" + def.Desc;
            }
            // The sponsor's goal target depends on the current player count. The pay line shows
            // 150 scaled by the sponsor's multiplier and rounded.
            int target = ResearchCrew.TargetFor(id, Game.Players().Count);
            float pay = ResearchCrew.SponsorMult(id);
            return "<b>" + ResearchCrew.SponsorName(id) + "</b>\n" + ResearchCrew.SponsorGoal(id, target)
                + "\n<color=#9a9ca0>Pays " + Scrap.Price(Mathf.RoundToInt(150f * pay)) + " each and Research Data at the run's end (half at half way).</color>";
        }
    }
}
