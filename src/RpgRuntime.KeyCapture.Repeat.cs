/*
 * Draws shared IMGUI pieces for the RepoRPG menu, handles rebinding of keys and pad button chords,
 * draws the game's cursor over the mod's panels and checks death heads in a level. Layout threads
 * a running y through ref parameters or return values, and FlowBegin/FlowCell declare widths that
 * FlowRow turns into rects in _flowR. Rebinding is a small state machine: BindRow sets _rebind and
 * _rebindStarted, then CaptureKey or CapturePad consume input until a value is saved through
 * SettingsSync.SaveLocalChange or a timeout clears _rebind. Cursor cover runs once per repaint:
 * BeginCursorCover resets, NoteCursorCover records panel rects, and DrawGameCursorOnTop draws
 * last. HeadCheck runs as a coroutine 8 s and 12 s into a level to log, repair and relink heads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using MenuLib;
using MenuLib.Structs;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---------------------------------------------------------------- shared UI

        private void SectionWithReset(Rect area, ref float y, string title, string note, Action reset)
        {
            // Each call overwrites _ctlReset, so it always holds the reset action of the most
            // recently started section.
            _ctlReset = reset;
            // SectionHeader returns the height it used; the extra 4 px keeps the first row off the
            // header.
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), title, note) + 4f;
        }

        private void DrawHostSettings(Rect area, ref float y)
        {
            var c = Plugin.Cfg;
            // Outside multiplayer the first test is already true, so a single player counts as
            // host without a master check.
            var isHost = !Game.IsMultiplayer() || Game.IsMaster();
            var title = "HOST SETTINGS";
            var note = isHost
                ? "<color=#ffb21e>HOST ONLY</color> - you're the host: change these in the config file (mod manager > Config editor > rpgmod.semibotrpg)"
                : "<color=#9a9ca0>HOST ONLY - set by the host, shown for reference</color>";
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), title, note);
            // The values are read fresh on every draw; "0.##" drops trailing zeros, so an XP
            // multiplier of 1.5 shows "1.5" and 2.0 shows "2".
            var txt = "XP x" + c.XpMultiplier.Value.ToString("0.##")
                + "   ·   Max level " + c.MaxLevel.Value
                + "   ·   Skill points per level " + c.PointsPerLevel.Value
                + "   ·   " + Scrap.Short + " bonus " + c.ScrapPercent.Value.ToString("0.#") + "% (" + c.ScrapSplit.Value + ")"
                + "   ·   Respecs " + (c.AllowRespec.Value ? "on" : "off")
                + "   ·   Class picks: lobby & shop only   ·   Elites " + (c.EliteEnemies.Value ? "on" : "off");
            // The grey tag is wrapped around the text for non-hosts, and the same wrapped string
            // is both measured and drawn, so the height matches what is shown.
            var col = isHost ? "" : "<color=#9a9ca0>";
            var h = TextH(isHost ? txt : col + txt + "</color>", _small, area.width);
            Label(new Rect(area.x, y, area.width, h + 2f), isHost ? txt : col + txt + "</color>", _small);
            y += h + 16f;
        }

        /// <summary>
        /// KeyCode.None reads as UNBOUND; any other key shows its enum name upper-cased, e.g.
        /// LeftShift becomes LEFTSHIFT.
        /// </summary>
        private static string KeyName(KeyCode k) { return k == KeyCode.None ? "UNBOUND" : k.ToString().ToUpperInvariant(); }

        private void Toggle(Rect r, string name, ConfigEntry<bool> entry, bool enabled = true)
        {
            // The value is read once before drawing, and step assigns !on rather than flipping the
            // current value, so two calls in the same frame land on the same result instead of
            // toggling back.
            var on = entry.Value;
            NoteSetting(r, name, entry);
            Action step = () => SettingsSync.SaveLocalChange(() => entry.Value = !on);
            // The settings-row style draws the whole row itself, so the plain button path is
            // skipped.
            if (_setRowsMode) { SettingRowToggle(r, name, entry, on, enabled, step); return; }
            if (Btn(r, name + (on ? ": on" : ": off"), enabled)) step();
            // Both adjust directions get the same step, so left or right each flip the toggle.
            if (enabled) AdjustHandlers(r, step, step);
        }

        /// <summary>
        /// DefaultValue is an object, so it is cast back to T; this only works when the stored
        /// default really is a T.
        /// </summary>
        private static void Reset<T>(ConfigEntry<T> e) { e.Value = (T)e.DefaultValue; }

        // pad buttons in words, so a chord reads the way it is pressed ("VIEW + D-PAD UP") instead of as Unity's lowercase config names
        private static string PadButtons(string chord)
        {
            // An empty or whitespace chord reads as "?" instead of an empty label.
            if (string.IsNullOrWhiteSpace(chord)) return "?";
            var parts = chord.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string w;
                // Each part is trimmed and lower-cased before matching, so "select+a" and " Select
                // + A" both read "VIEW + A"; names outside the list are just upper-cased.
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "select": w = "VIEW"; break;
                    case "start": w = "MENU"; break;
                    case "ls": w = "L-STICK"; break;
                    case "rs": w = "R-STICK"; break;
                    case "up": w = "D-PAD UP"; break;
                    case "down": w = "D-PAD DOWN"; break;
                    case "left": w = "D-PAD LEFT"; break;
                    case "right": w = "D-PAD RIGHT"; break;
                    default: w = parts[i].Trim().ToUpperInvariant(); break;
                }
                parts[i] = w;
            }
            return string.Join(" + ", parts);
        }

        // "HOLD VIEW + D-PAD RIGHT" while a held chord opens the menu, a plain key name without a pad
        public string MenuPrompt
        {
            get
            {
                // Without a pad the key's enum name is shown as-is, not upper-cased like KeyName.
                if (!Pad.Connected) return Plugin.Cfg.MenuKey.Value.ToString();
                // "HOLD " is added only when the hold time is above 0.01 s; e.g. 0.5 s with
                // "select+right" gives "HOLD VIEW + D-PAD RIGHT".
                return (Plugin.Cfg.PadMenuHoldSeconds.Value > 0.01f ? "HOLD " : "") + PadButtons(Plugin.Cfg.PadMenuButton.Value);
            }
        }

        public string AbilityPrompt
        {
            get { return Pad.Connected ? PadButtons(Plugin.Cfg.PadAbilityButton.Value) : Plugin.Cfg.AbilityKey.Value.ToString(); }
        }

        private float BindRow(Rect area, float y, string label, string current, Rebind which)
        {
            // live means this row is the one currently capturing input.
            var live = _rebind == which;
            string val;
            // While capturing, the value area shows a prompt instead of the binding; the Back row
            // leaves out ESC because CaptureKey binds Escape there instead of cancelling, and a
            // pad row shows the buttons gathered so far.
            if (!live) val = current;
            else if (IsKeyRebind(which)) val = which == Rebind.KeyBack ? "PRESS A KEY...  (WAIT TO CANCEL)" : "PRESS A KEY...  (ESC OR WAIT TO CANCEL)";
            else val = _padCapture.Count > 0 ? PrettyChord(string.Join("+", _padCapture)) + "  - RELEASE TO SAVE" : "PRESS BUTTON(S)...  (WAIT TO CANCEL)";
            var lab = label.ToUpperInvariant();
            // The button fits the longer of its two labels plus S4, and is never narrower than 170
            // px.
            var w = Mathf.Max(170f, Mathf.Max(TextW("> REBIND", _btn), TextW("> CANCEL", _btn)) + S4);
            var valW = area.width - S4 - w - 16f;
            // The label column is clamped to 45-60% of the value area; e.g. valW 500 and a 150 px
            // label give max(225, min(300, 166)) = 225.
            var labX = Mathf.Max(valW * 0.45f, Mathf.Min(valW * 0.6f, TextW(lab, _bodyB) + 16f));
            // Two rows when the name or the longest value can't fit beside the button: the name on line one, the value under it
            var longestVal = Mathf.Max(TextW(current, _h2), Mathf.Max(TextW("PRESS A KEY...  (ESC OR WAIT TO CANCEL)", _h2),
                TextW("PRESS BUTTON(S)...  (WAIT TO CANCEL)", _h2)));
            // The test uses the longest prompt as well as the current value, so the row keeps its
            // layout when capture starts instead of jumping.
            var stack = TextW(lab, _bodyB) + 16f > labX || longestVal > valW - labX;
            var lh = LineH(_bodyB); var vh = LineH(_h2);
            var contentH = stack ? lh + 4f + vh : Mathf.Max(vh, BtnH);
            var rowH = S4 + Mathf.Max(contentH, BtnH);
            var rect = new Rect(area.x, y, area.width, rowH);
            Box(rect, live);
            // topY centres the stacked or single-line content vertically in the row.
            var topY = rect.y + (rowH - contentH) / 2f;
            if (stack)
            {
                ShadowLabel(new Rect(rect.x + PadIn, topY, valW, lh + 2f), lab, _bodyB, TextMain, 1f);
                ShadowLabel(new Rect(rect.x + PadIn, topY + lh + 4f, valW, vh + 2f), val, _h2, live ? Accent : TextMain, 2f);
            }
            else
            {
                ShadowLabel(new Rect(rect.x + PadIn, rect.y + (rowH - lh) / 2f, labX - 16f, lh + 2f), lab, _bodyB, TextMain, 1f);
                ShadowLabel(new Rect(rect.x + PadIn + labX, rect.y + (rowH - vh) / 2f, valW - labX, vh + 2f), val, _h2, live ? Accent : TextMain, 2f);
            }
            var br = new Rect(rect.xMax - PadIn - w, rect.y + (rowH - BtnH) / 2f, w, BtnH);
            // Both the row and its button register the hover note; the ConfigEntryBase cast lets
            // ?? fall back from a key entry to a pad entry of a different type.
            NoteSetting(rect, label, (ConfigEntryBase)KeyEntry(which) ?? PadEntry(which), current);
            NoteSetting(br, label, (ConfigEntryBase)KeyEntry(which) ?? PadEntry(which), current);
            if (live) { if (Btn(br, "Cancel")) _rebind = Rebind.None; }
            else if (Btn(br, "Rebind"))
            {
                _rebind = which;
                // This start time drives CaptureKey's grace periods and both capture timeouts.
                _rebindStarted = Time.unscaledTime;
                // Capture state is reset so buttons from an earlier attempt can't join the new
                // chord.
                _padCapture.Clear();
                _padCaptureArmed = false;
                _padActivate = false; // a stick deflection held from moving the menu cursor can't record as the captured chord
            }
            return y + rowH + 8f;
        }

        // ------------------------------------------------------ wrapping rows (grid / class-list branch)

        // Cells are declared (FlowCell), then FlowRow lays them out into rects: stacked setting rows in the
        // settings style, wrapping buttons inside one box otherwise.
        private void FlowBegin() { _flowW.Clear(); }
        /// <summary>
        /// The returned index addresses this cell's rect in _flowR once FlowRow has run.
        /// </summary>
        private int FlowCell(float width) { _flowW.Add(width); return _flowW.Count - 1; }
        private Rect FlowRow(Rect area, ref float y)
        {
            _flowR.Clear();
            // In the settings style declared widths are ignored: each cell gets a full-width row
            // SettingRowH tall, 4 px apart.
            if (_setRowsMode)
            {
                var sh = SettingRowH; var y0 = y;
                for (int i = 0; i < _flowW.Count; i++) { _flowR.Add(new Rect(area.x, y, area.width, sh)); y += sh + 4f; }
                return new Rect(area.x, y0, area.width, y - y0);
            }
            // Otherwise cells are packed left to right on BtnH-high lines inside a padded box.
            var x0 = area.x + PadIn; var r1 = area.xMax - PadIn; var x = x0; var cy = y + PadIn; var hh = BtnH;
            foreach (var declared in _flowW)
            {
                // A cell wider than the inner width is shrunk to fit it.
                var w = Mathf.Min(declared, r1 - x0);
                // Wrapping only happens past the first cell of a line, so a full-width cell never
                // forces an empty line; e.g. inner width 600 with three 250 px cells puts two on
                // line one (x 0 and 266) and wraps the third, since 532 + 250 > 600.
                if (x > x0 && x + w > r1) { x = x0; cy += hh + 8f; }
                _flowR.Add(new Rect(x, cy, w, hh));
                x += w + 16f;
            }
            // The box spans from the starting y to the last line plus padding, and y is moved past
            // it for the caller.
            var box = new Rect(area.x, y, area.width, cy + hh + PadIn - y);
            Box(box);
            y = box.yMax;
            return box;
        }

        // a toggle's width: its label as a button, padded out
        private float ToggleW(string name)
        {
            // Measured with the longer ": OFF" suffix so the width fits either state, and never
            // under 150 px.
            return Mathf.Max(150f, TextW("> " + name.ToUpperInvariant() + ": OFF", _btn) + S4);
        }

        // WIDEST value widens every cell so the '<' stays put while the number changes - the wide part still GROWS to fit a longer value
        private float ValueGroupW(string label, string widest)
        {
            // Label, gap, left arrow, the value at the wider of its two fonts, padding, then the
            // right arrow.
            return TextW(label, _bodyB) + 8f + ArrowW + 4f + Mathf.Max(TextW(widest, _btn), TextW(widest, _h2)) + 16f + 4f + ArrowW;
        }

        private void FlowLabel(Rect r, string text)
        {
            // Settings-style labels take the class theme's accent colour, other labels the main
            // text colour.
            ShadowLabel(new Rect(r.x, r.y + (r.height - LineH(_bodyB)) / 2f, r.width, LineH(_bodyB) + 2f), text, _bodyB, _setRowsMode ? ClassTheme.Cur.AccentText : TextMain, 1f);
        }

        // One number setting as one control: the label, then a stepper for the value; on the settings tabs a setting row with the stepper at its right.
        private void ValueGroup(Rect g, string label, string value, Action dec, Action inc,
            Action<double> commit = null, string editText = "", Action click = null)
        {
            var labelW = TextW(label, _bodyB);
            NoteSetting(g, label, SettingByLabel(label));
            if (_setRowsMode)
            {
                // The settings style gives the stepper a share of the row's right side.
                var widest = Mathf.Min(g.width * 0.38f, Mathf.Max(220f, TextW(value, _h2) + 2f * ArrowW + 32f));
                var availW = g.width - widest - 8f;
                var label2 = new Rect(g.x, g.y, availW, g.height);
                SettingRowFrame(label2, g, NiceLabel(label), SettingByLabel(label));
                var stepRect = new Rect(g.xMax - 8f - widest, g.y + (g.height - BtnH) / 2f, widest, BtnH);
                Stepper(stepRect, value, dec, inc, commit, editText, click);
                return;
            }
            FlowLabel(new Rect(g.x, g.y, labelW, g.height), label);
            // The stepper keeps at least 90 px even when that runs past the group's right edge.
            var stepRect2 = new Rect(g.x + labelW + 8f, g.y, Mathf.Max(90f, g.width - labelW - 8f), g.height);
            Stepper(stepRect2, value, dec, inc, commit, editText, click);
        }

        // a typed value: snapped into the range it was given, never saved half-applied
        private void SetTyped(double typed, double lo, double hi, int decimals, Action<double> set)
        {
            // Clamping comes before rounding; e.g. 150 typed into a 0-100 range with 0 decimals
            // saves 100.
            var v = Math.Round(Math.Max(lo, Math.Min(hi, typed)), decimals);
            SettingsSync.SaveLocalChange(() => set(v));
            // Any difference left by clamping or rounding shows the toast with the range and the
            // saved value.
            if (Math.Abs(v - typed) > 1e-6)
                Toast(string.Format("Out of range ({0:0.##} - {1:0.##}): set to {2:0.##}", lo, hi, v), Bad, 2.5f);
        }

        private float Note(Rect area, float y, string text)
        {
            var h = TextH(text, _small, area.width);
            Label(new Rect(area.x, y, area.width, h + 2f), text, _small);
            // Returns the y for whatever is drawn next, 8 px below the note.
            return y + h + 8f;
        }

        private bool CaptureKey(KeyCode key)
        {
            // Returning false tells the caller no key rebind is active and the key was not
            // consumed; every path below returns true.
            if (!IsKeyRebind(_rebind)) return false;
            // held is seconds since Rebind was pressed; e.g. Space 0.4 s after is swallowed as the
            // confirm press, while Q at 0.4 s is bound.
            var held = Time.unscaledTime - _rebindStarted;
            var confirmKey = key == Plugin.Cfg.MenuConfirmKey.Value || key == KeyCode.Space || key == KeyCode.KeypadEnter;
            if (held < 0.2f || (confirmKey && held < 0.6f)) return true; // the key that opened the row, or the confirm that just pressed Rebind
            // Escape cancels every key rebind except Back, where it is accepted as the new key.
            if (key == KeyCode.Escape && _rebind != Rebind.KeyBack)
            {
                _rebind = Rebind.None;
                MenuSound(UiSound.Back);
                return true;
            }
            // Only the menu and ability keys may take a navigation key; for other rows the key is
            // refused and capture stays open.
            if (_rebind != Rebind.KeyMenu && _rebind != Rebind.KeyAbility && IsNavKey(key))
            {
                Toast(key + " moves the selection - pick another key", Bad);
                MenuSound(UiSound.Error);
                return true;
            }
            var entry = KeyEntry(_rebind);
            // The save runs only when the row has a key entry; the toast, sound and end of capture
            // follow either way.
            if (entry != null) SettingsSync.SaveLocalChange(() => entry.Value = key);
            Toast("Bound to " + key, Accent);
            MenuSound(UiSound.Confirm);
            _rebind = Rebind.None;
            return true;
        }

        private void RebindTimeout()
        {
            // Key captures end 8 s after they start; pad captures time out inside CapturePad after
            // 6 s.
            if (IsKeyRebind(_rebind) && Time.unscaledTime - _rebindStarted > 8f) { _rebind = Rebind.None; MenuSound(UiSound.Back); }
        }

        // Capture mode: waits until no pad button is held, then collects every button held until all are let go and
        // saves them as one chord; 6 s without a chord cancels.
        private bool CapturePad()
        {
            if (!IsPadRebind(_rebind)) return false;
            // Until armed, nothing is recorded, so the button that pressed Rebind can't become
            // part of the chord.
            if (!_padCaptureArmed)
            {
                var anyDown = false;
                foreach (var name in Pad.ButtonNames) if (Pad.Held(name)) { anyDown = true; break; }
                if (!anyDown) _padCaptureArmed = true;
                else if (Time.unscaledTime - _rebindStarted > 6f) _rebind = Rebind.None;
                return true;
            }
            var anyHeld = false;
            // Buttons build up across frames, so holding A and then adding B records both.
            foreach (var name in Pad.ButtonNames) { if (Pad.Held(name)) { _padCapture.Add(name); anyHeld = true; } }
            // The chord is saved on the first frame where every button is released after at least
            // one was seen.
            if (!anyHeld && _padCapture.Count > 0)
            {
                var chord = string.Join("+", _padCapture);
                var entry = PadEntry(_rebind);
                if (entry != null) SettingsSync.SaveLocalChange(() => entry.Value = chord);
                MenuSound(UiSound.Confirm);
                Toast("Bound to " + PrettyChord(chord), Accent);
                _rebind = Rebind.None; _padCapture.Clear();
                _menuHoldFired = true; // the chord released frames ago; its first action waits for a fresh press
                _navRepeatAt = Time.unscaledTime + 0.3f; // and no stray menu tick follows through the nav delay
            }
            else if (!anyHeld && Time.unscaledTime - _rebindStarted > 6f) _rebind = Rebind.None;
            return true;
        }

        // ---------------------------------------------------------------- game cursor on top of our panels

        // Called at the top of each repaint: clears the rects recorded last pass and, unless our menu is open,
        // looks up the game's cursor (at most once a second) and covers it only while it is showing.
        private void BeginCursorCover()
        {
            // Only the repaint pass resets, so layout and input passes don't wipe the rects being
            // recorded.
            if (Event.current.type != EventType.Repaint) return;
            _cursorCover.Clear();
            _cursorCoverOn = false;
            if (_menuOpen) return;
            // The lookup runs at most once a second, but on every repaint while no cursor mesh is
            // known.
            if (Time.unscaledTime >= _nextCursorLook || _gameCursorMesh == null)
            {
                _nextCursorLook = Time.unscaledTime + 1f;
                FindGameCursor();
            }
            // The cover is on only while the game's cursor object is active.
            _cursorCoverOn = _gameCursorMesh != null && _gameCursorMesh.activeInHierarchy;
        }

        // Records a drawn, mostly opaque panel rect in screen coordinates for this repaint's cursor pass.
        private void NoteCursorCover(Rect r, Color c)
        {
            // Faint (alpha below 0.25) or tiny rects are skipped, and at most 256 are kept per
            // repaint.
            if (!_cursorCoverOn || c.a < 0.25f || r.width < 6f || r.height < 6f || Event.current.type != EventType.Repaint) return;
            if (_cursorCover.Count >= 256) return;
            // GUI.matrix maps the rect to screen coordinates; min/max keep it valid if the matrix
            // flips an axis.
            var m = GUI.matrix;
            var p0 = m.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            var p1 = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            _cursorCover.Add(Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.y, p1.y), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.y, p1.y)));
        }

        // Called from the OnGUI pass after RepoRPG's panels have all been drawn, so
        // the game's cursor image tops everything that lies under it right here.
        private void DrawGameCursorOnTop()
        {
            if (!_cursorCoverOn || Event.current.type != EventType.Repaint || _cursorCover.Count == 0) return;
            var m = Event.current.mousePosition;
            var covered = false;
            foreach (var r in _cursorCover) if (r.Contains(m)) { covered = true; break; }
            // The cursor is redrawn only when it sits over one of the recorded panels.
            if (!covered) return;
            // The cursor is 1/36 of screen height and at least 20 px; e.g. 1080 px tall gives 30
            // px.
            var size = Mathf.Max(20f, Screen.height / 36f);
            var prev = GUI.color;
            if (_gameCursorTex != null)
            {
                GUI.color = _gameCursorCol;
                // Aspect is the sub-rect's pixel width over its pixel height; e.g. UV 0.5 x 0.25
                // on a 64 x 128 texture gives 32 / 32 = 1.
                var aspect = _gameCursorUv.height > 0f ? _gameCursorUv.width * _gameCursorTex.width / Mathf.Max(1f, _gameCursorUv.height * _gameCursorTex.height) : 1f;
                GUI.DrawTextureWithTexCoords(new Rect(m.x, m.y, size * aspect, size), _gameCursorTex, _gameCursorUv);
            }
            else
            {
                // The fallback arrow texture is built once and cached.
                if (_arrowTex == null) _arrowTex = BuildCursorTexture();
                GUI.color = new Color(1f, 0.85f, 0.3f);
                GUI.DrawTexture(new Rect(m.x, m.y, size, size), _arrowTex);
            }
            // GUI.color is restored so later drawing keeps its own tint.
            GUI.color = prev;
        }

        // Finds the game's cursor mesh and pulls its image + sub-rect + tint via
        // reflection, since its UI types can't be referenced here. Without an
        // image the drawn arrow is used instead.
        private void FindGameCursor()
        {
            try
            {
                // The reflected fields are cached once the type is found; if it isn't, the lookup
                // tries again a second later.
                if (_mcInst == null)
                {
                    var t = AccessTools.TypeByName("MenuCursor");
                    if (t == null) return;
                    _mcInst = AccessTools.Field(t, "instance");
                    _mcMesh = AccessTools.Field(t, "mesh");
                }
                var inst = _mcInst?.GetValue(null);
                var mesh = inst != null ? _mcMesh?.GetValue(inst) as GameObject : null;
                // An unchanged mesh keeps the image already read; a new one clears the texture and
                // reads again.
                if (mesh == _gameCursorMesh) return;
                _gameCursorMesh = mesh;
                _gameCursorTex = null;
                if (mesh == null) return;
                ReadCursorImage(mesh);
                // The outcome is logged only for the first mesh found.
                if (!_gameCursorLooked)
                {
                    _gameCursorLooked = true;
                    Plugin.Log.LogInfo("[ui] game cursor: " + (_gameCursorTex != null
                        ? string.Format("image {0} ({1}x{2})", _gameCursorTex.name, _gameCursorTex.width, _gameCursorTex.height)
                        : "no image found, a drawn arrow is used") + " - drawn on top of RepoRPG's panels.");
                }
            }
            catch (Exception e) { Game.WarnOnce("Game cursor lookup failed: " + e.GetBaseException().Message); }
        }

        private void ReadCursorImage(GameObject mesh)
        {
            // Inactive children are included, and the first usable Image sprite, RawImage texture
            // or renderer main texture wins.
            foreach (var c in mesh.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                Type t = c.GetType();
                if (t.Name == "Image")
                {
                    var sprite = AccessTools.Property(t, "sprite")?.GetValue(c) as Sprite;
                    if (sprite != null && sprite.texture != null)
                    {
                        _gameCursorTex = sprite.texture;
                        var r = sprite.textureRect;
                        // The sprite's pixel rect becomes normalized UVs; e.g. a 32 x 32 sprite at
                        // (64, 0) in a 128 x 128 texture gives (0.5, 0, 0.25, 0.25).
                        _gameCursorUv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
                        ReadColor(c, t);
                        return;
                    }
                }
                else if (t.Name == "RawImage")
                {
                    var tex = AccessTools.Property(t, "texture")?.GetValue(c) as Texture;
                    if (tex != null)
                    {
                        _gameCursorTex = tex;
                        // A RawImage without a readable uvRect uses the whole texture.
                        _gameCursorUv = AccessTools.Property(t, "uvRect")?.GetValue(c) is Rect uv ? uv : new Rect(0, 0, 1, 1);
                        ReadColor(c, t);
                        return;
                    }
                }
                else if (c is Renderer r3 && r3.sharedMaterial != null && r3.sharedMaterial.mainTexture != null)
                {
                    _gameCursorTex = r3.sharedMaterial.mainTexture;
                    _gameCursorUv = new Rect(0, 0, 1, 1);
                    // A renderer's tint is taken only when its material has a _Color property.
                    if (r3.sharedMaterial.HasProperty("_Color")) _gameCursorCol = r3.sharedMaterial.color;
                    return;
                }
            }
        }

        private void ReadColor(Component c, Type type)
        {
            var col = AccessTools.Property(type, "color")?.GetValue(c);
            // Nearly transparent colours are ignored so the cursor isn't redrawn invisible; the
            // previous colour stays.
            if (col is Color co && co.a > 0.05f) _gameCursorCol = co;
        }

        // Whether the local player is currently down: dead, or the spectate camera is up.
        // Cheap client-side reads, refreshed 5x/s.
        private bool LocalDown()
        {
            var now = Time.unscaledTime;
            // Between checks the cached value is returned, so callers can ask every frame.
            if (now < _downCheckAt) return _down;
            _downCheckAt = now + 0.2f;
            var was = _down;
            var pa = Game.LocalPlayer();
            // Down only counts inside a level: the player is not alive, or a spectate camera
            // instance exists.
            _down = Game.InLevel() && pa != null && (!Game.IsAlive(pa) || SpectateCamera.instance != null);
            if (_down != was)
            {
                // Any change forces the HUD to refresh.
                _hudForce = true;
                if (!_down) _nextHudBuild = 0f; // back from the dead: rebuild the bars now
                if (DeathDiag) Plugin.Log.LogInfo(_down ? "[death] HUD: class block hidden (dead / spectating)." : "[death] HUD: back (revived or left the level).");
            }
            return _down;
        }

        // A line at the top of the screen while down: the key the death head calls out with
        // (Plugin.Cfg.CallOutKey), and under it whom you're spectating.
        private void DrawDownLine(float vw, float vh)
        {
            if (Event.current.type != EventType.Repaint || !Plugin.Cfg.ShowHud.Value) return;
            var key = Plugin.Cfg.CallOutKey.Value;
            // An unbound call-out key hides the whole line, including the spectate target.
            if (key == KeyCode.None) return;
            // The text is rebuilt only when the key changes, not every repaint.
            if (key != _downKey) { _downKey = key; _downText = "Your death head can call out:  " + key.ToString().ToUpperInvariant(); }
            var h = LineH(_smallCenter) + 4f;
            // The line is at most 640 px scaled by the font multiplier, and leaves 16 px each side
            // on narrow screens.
            var w = Mathf.Min(vw - 32f, 640f * _fontMul);
            ShadowLabel(new Rect((vw - w) / 2f, vh * 0.04f, w, h), _downText, _smallCenter, TextSecondary, 2f);
            var target = SpectatedLine();
            // The second line is drawn only when SpectatedLine returns a non-empty string.
            if (target != "") ShadowLabel(new Rect((vw - w) / 2f, vh * 0.04f + h, w, h), target, _smallCenter, TextMain, 2f);
        }

        // Once the level has settled (8 s in), check that every player has a death head. If one is
        // missing, log the head objects and players, repair them, then look again 4 s later so the
        // log says whether the repair worked.
        public void StartHeadCheck()
        {
            if (!Game.InLevel()) return;
            // Each call starts a separate coroutine on this MonoBehaviour.
            StartCoroutine(HeadCheck());
        }

        private IEnumerator HeadCheck()
        {
            yield return new WaitForSeconds(8f);
            if (!Game.InLevel()) yield break;
            // The level index is kept so the follow-up can stop if a new level began during the
            // wait.
            var level = RunInfo.LevelIndex;
            // With no heads missing nothing is listed or repaired.
            if (HeadReport("8s in") == 0) yield break;
            // Each step has its own try, so a failed listing still lets the repair run.
            try { DescribeHeads(); } catch (Exception e) { Plugin.Log.LogWarning("[death] head list failed: " + e.GetBaseException().Message); }
            try { RepairHeads(); } catch (Exception e) { Plugin.Log.LogWarning("[death] head repair failed: " + e.GetBaseException().Message); }
            yield return new WaitForSeconds(4f);
            if (!Game.InLevel() || RunInfo.LevelIndex != level) yield break;
            // Relink failures are ignored; the second report still says what state the heads ended
            // in.
            try { RelinkHeads(); } catch { }
            HeadReport("after the repair");
        }

        private static int HeadReport(string when)
        {
            // The list holds every player's status, not only missing ones; count alone counts the
            // missing.
            var missing = new List<string>();
            var count = 0;
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                var head = Game.DeathHead(p);
                var ok = head != null;
                if (!ok) count++;
                missing.Add((Game.Get<string>(p, "playerName", "?")) + (p == Game.LocalPlayer() ? " (you)" : "")
                    + ": " + (ok ? (head.gameObject.activeSelf ? "ok" : "ok (disabled)") : "MISSING"));
            }
            // The warning is used only when at least one head is missing; otherwise the full list
            // is logged as info.
            if (count > 0) Plugin.Log.LogWarning(string.Format("[death] ({0}) {1} player(s) have no death head this level: {2}. Their deaths can't spectate or be revived (the game makes heads at level start).", when, count, string.Join(", ", missing.ToArray())));
            else Plugin.Log.LogInfo("[death] (" + when + ") death heads: " + string.Join(", ", missing.ToArray()) + ".");
            return count;
        }

        private static void DescribeHeads()
        {
            // Inactive heads are included so disabled ones still show up in the listing.
            var heads = UnityEngine.Object.FindObjectsByType<PlayerDeathHead>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var parts = new List<string>();
            foreach (var h in heads)
            {
                if (h == null) continue;
                var av = Game.Get<PlayerAvatar>(h, "playerAvatar");
                var view = h.GetComponent<PhotonView>();
                // A head without a PhotonView is listed with view 0.
                parts.Add(string.Format("view {0} {1} -> {2}", view != null ? view.ViewID : 0, h.gameObject.activeSelf ? "active" : "inactive", av != null ? Game.Get<string>(av, "playerName", "?") : "no owner"));
            }
            var avatars = new List<string>();
            foreach (var p in Game.Players()) if (p != null) avatars.Add(Game.Get<string>(p, "playerName", "?") + " steam '" + Game.Get<string>(p, "steamID", "") + "'");
            Plugin.Log.LogWarning("[death] head objects in the scene: " + (parts.Count == 0 ? "none" : string.Join("; ", parts.ToArray()))
                + ". Players: " + string.Join("; ", avatars.ToArray()) + ". "
                + string.Format("Level generated {0}, {1}.", Game.Get<bool>(LevelGenerator.Instance, "Generated"), Game.IsMaster() ? "host" : "client"));
        }

        private static int RelinkHeads()
        {
            var fixed_ = 0;
            // A head whose avatar has lost its link gets linked back; avatars that still have a
            // head are skipped, and the count of relinks is returned.
            foreach (var h in UnityEngine.Object.FindObjectsByType<PlayerDeathHead>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var av = h != null ? Game.Get<PlayerAvatar>(h, "playerAvatar") : null;
                if (av == null) continue;
                if (Game.DeathHead(av) != null) continue;
                Game.Set<PlayerDeathHead>(av, "playerDeathHead", h);
                fixed_++;
                Plugin.Log.LogInfo("[death] relinked " + Game.Get<string>(av, "playerName", "?") + "'s death head.");
            }
            return fixed_;
        }
    }
}
