/*
 * Draws and drives part of the mod's screen layer from one MonoBehaviour's OnGUI passes and
 * coroutines. Settings rows and flow cells are laid out each GUI pass; pressing a row's button
 * stores the target in _rebind, and CaptureKey, CapturePad and RebindTimeout later read that
 * shared state, save the result through SettingsSync.SaveLocalChange and reset _rebind to None.
 * The cursor cover needs a fixed order within each Repaint pass: BeginCursorCover clears and arms
 * it, every panel reports its rect through NoteCursorCover, and DrawGameCursorOnTop runs last.
 * LocalDown and DrawDownLine cover the dead or spectating HUD. StartHeadCheck runs a delayed
 * coroutine that reports, relinks and, on the host, recreates missing death heads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // The prompt for the menu key: the keyboard key, or the controller chord (with HOLD when
        // the menu needs a held press) while a controller is connected.
        public string MenuPrompt
        {
            get
            {
                // With no controller connected the keyboard key's KeyCode name is shown.
                if (!Pad.Connected) return Plugin.Cfg.MenuKey.Value.ToString();
                // Any hold time above 0.01 s adds the HOLD prefix. For example, a 0.5 s hold on a
                // chord gives "HOLD " followed by the chord's PrettyChord-style text from
                // PadButtons.
                return (Plugin.Cfg.PadMenuHoldSeconds.Value > 0.01f ? "HOLD " : "") + PadButtons(Plugin.Cfg.PadMenuButton.Value);
            }
        }

        // The prompt for the ability key, keyboard or controller.
        public string AbilityPrompt
        {
            get
            {
                if (!Pad.Connected) return Plugin.Cfg.AbilityKey.Value.ToString();
                return PadButtons(Plugin.Cfg.PadAbilityButton.Value);
            }
        }

        //============================================================================================
        // Settings form widgets
        //============================================================================================

        private float BindRow(Rect area, float y, string label, string current, Rebind which)
        {
            // A row is active only while the shared _rebind holds its own Rebind value, so at most
            // one row shows the capture prompt at a time.
            bool active = _rebind == which;
            // The KeyBack prompt leaves out ESC because CaptureKey does not treat Escape as a
            // cancel for that rebind. Pad rebinds show the buttons captured so far, matching
            // CapturePad, which saves when everything is released.
            string val = active
                ? (IsKeyRebind(which) ? (which == Rebind.KeyBack ? "PRESS A KEY...  (WAIT TO CANCEL)" : "PRESS A KEY...  (ESC OR WAIT TO CANCEL)")
                   : _padCapture.Count > 0 ? PrettyChord(string.Join("+", _padCapture)) + "  - RELEASE TO SAVE" : "PRESS BUTTON(S)...  (WAIT TO CANCEL)")
                : current;

            string labelText = label.ToUpperInvariant();
            // The button is wide enough for the longer of its two captions plus S4 padding, and
            // never narrower than 170 px.
            float btnW = Mathf.Max(170f, Mathf.Max(TextW("> REBIND", _btn), TextW("> CANCEL", _btn)) + S4);
            // Space left for the label and value columns after the button, S4 padding and a 16 px
            // margin.
            float valueW = area.width - S4 - btnW - 16f;
            // Wide content gets a second line instead of overlapping.
            float namW = Mathf.Max(valueW * 0.35f, Mathf.Min(valueW * 0.6f, TextW(labelText, _bodyB) + 16f));
            // Both capture prompts are measured alongside the current value, so the row keeps the
            // same layout when a rebind starts.
            float wVal = Mathf.Max(TextW(current, _h2), Mathf.Max(TextW("PRESS A KEY...  (ESC OR WAIT TO CANCEL)", _h2),
                TextW("PRESS BUTTON(S)...  (WAIT TO CANCEL)", _h2)));
            // The name column is clamped between 35% and 60% of valueW. For example, with valueW
            // 500 and a label 120 px wide, namW = max(175, min(300, 136)) = 175. The label fits,
            // so the row stacks only if the widest value text is over 325 px.
            bool stack = TextW(labelText, _bodyB) + 16f > namW || wVal > valueW - namW;
            float hB = LineH(_bodyB), hH = LineH(_h2);
            // A stacked row holds the label line, a 4 px gap and the value line. A single-line row
            // is as tall as the taller of the value line and the button.
            float contentH = stack ? (hB + 4f + hH) : Mathf.Max(hH, BtnH);
            // The row adds S4 padding and is never shorter than the button.
            float rowH = S4 + Mathf.Max(contentH, BtnH);

            Rect row = new Rect(area.x, y, area.width, rowH);
            Box(row, active, false, false);

            // The stacked block is centered vertically in the row. The single-line branch centers
            // each label on its own height instead.
            float contentY = row.y + (rowH - contentH) / 2f;
            if (stack)
            {
                ShadowLabel(new Rect(row.x + 12f, contentY, valueW, hB + 2f), labelText, _bodyB, TextMain, 1f);
                ShadowLabel(new Rect(row.x + 12f, contentY + hB + 4f, valueW, hH + 2f), val, _h2, active ? Accent : TextMain, 2f);
            }
            else
            {
                ShadowLabel(new Rect(row.x + 12f, row.y + (rowH - hB) / 2f, namW - 16f, hB + 2f), labelText, _bodyB, TextSecondary, 1f);
                ShadowLabel(new Rect(row.x + 12f + namW, row.y + (rowH - hH) / 2f, valueW - namW, hH + 2f), val, _h2, active ? Accent : TextMain, 2f);
            }

            Rect btn = new Rect(row.xMax - 12f - btnW, row.y + (rowH - BtnH) / 2f, btnW, BtnH);
            // Both the row and its button are passed to NoteSetting, with the keyboard entry or,
            // when KeyEntry gives null, the pad entry.
            NoteSetting(row, label, KeyEntry(which) ?? (ConfigEntryBase)PadEntry(which), current);
            NoteSetting(btn, label, KeyEntry(which) ?? (ConfigEntryBase)PadEntry(which), current);
            if (active)
            {
                // Cancel only clears _rebind; nothing is saved.
                if (Btn(btn, "Cancel"))
                {
                    _rebind = Rebind.None;
                }
            }
            else
            {
                if (Btn(btn, "Rebind"))
                {
                    // Starting a rebind resets every capture field. The start time drives
                    // CaptureKey's grace window and both timeouts. Clearing the chord and
                    // disarming pad capture make CapturePad wait until the press that hit this
                    // button is released.
                    _rebind = which;
                    _rebindStarted = Time.unscaledTime;
                    _padCapture.Clear();
                    _padCaptureArmed = false;
                    _padActivate = false;
                }
            }
            // The next row starts 8 px below this one.
            return y + rowH + 8f;
        }

        // ---------- Flow area: self-wrapping rows of buttons and setting labels ----------
        // Consecutive Btn / ToggleButton / ValueGroup calls build one flow; FlowRow draws them left
        // to right, wrapping onto new rows at the panel width, and draws the panel box behind.
        private void FlowBegin() { _flowW.Clear(); }
        /// <summary>
        /// The returned index is where this cell's rect will sit in _flowR after FlowRow, because
        /// FlowRow fills _flowR in the same order as _flowW.
        /// </summary>
        private int FlowCell(float width) { _flowW.Add(width); return _flowW.Count - 1; }

        private Rect FlowRow(Rect area, ref float y)
        {
            // The rect list is rebuilt on every call, so cell indexes are valid only for the flow
            // just laid out.
            _flowR.Clear();
            // In settings-rows mode each cell gets a full-width row with a 4 px gap and no panel
            // box. For example, three cells with a 40 px row height move y down 132 px and return
            // a rect 132 px tall.
            if (_setRowsMode)
            {
                float rowH = SettingRowH;
                float startY = y;
                for (int i = 0; i < _flowW.Count; i++)
                {
                    _flowR.Add(new Rect(area.x, y, area.width, rowH));
                    y += rowH + 4f;
                }
                return new Rect(area.x, startY, area.width, y - startY);
            }
            // Flow mode keeps a 12 px inset on both sides of the panel.
            float left = area.x + 12f, right = area.xMax - 12f;
            float x = left, py = y + 12f, rh = BtnH;
            foreach (float nw in _flowW)
            {
                // A cell wider than the inner width is shrunk to fit it.
                float w = Mathf.Min(nw, right - left);
                // A cell wraps only when it isn't first on its row, so an oversized cell never
                // leaves an empty row. For example, with left 12 and right 412, cells of 250 and
                // 250 px: the second starts at 278, 278 + 250 > 412, so it moves to the next row,
                // BtnH + 8 px lower.
                if (x > left && x + w > right) { x = left; py += rh + 8f; }
                _flowR.Add(new Rect(x, py, w, rh));
                x += w + 16f;
            }
            // The box runs from the starting y to the last row's bottom plus 12 px. It is drawn
            // after all rects are known, and y is moved to its bottom edge.
            Rect panel = new Rect(area.x, y, area.width, py + rh + 12f - y);
            Box(panel, false, false, false);
            y = panel.yMax;
            return panel;
        }

        // Width of a toggle button showing its name and state.
        private float ToggleW(string name) => Mathf.Max(150f,
            TextW("> " + name.ToUpperInvariant() + ": OFF", _btn) + S4);
        // Width of a label with its value between two arrows, one flow cell.
        private float ValueGroupW(string label, string widest) => TextW(label, _bodyB) + 8f + ArrowW + 4f +
            Mathf.Max(TextW(widest, _btn), TextW(widest, _h2)) + 16f + 4f + ArrowW;

        // A setting's name label, vertically centered in its column.
        private void FlowLabel(Rect r, string text) => ShadowLabel(
            new Rect(r.x, r.y + (r.height - LineH(_bodyB)) / 2f, r.width, LineH(_bodyB) + 2f),
            text, _bodyB, _setRowsMode ? ClassTheme.Cur.AccentText : TextMain, 1f);

        // A setting's label with a value stepper (arrows around the value, typed entry through commit).
        // In the settings form the value goes to the row's right edge, label at the left.
        private void ValueGroup(Rect g, string label, string value,
            Action dec, Action inc, Action<double> commit = null, string editText = "", Action click = null)
        {
            // The game's own two-column form: label at the left, value at the right edge,
            // card per setting (the game's form style).
            float lw = TextW(label, _bodyB);
            // The setting entry is found by the label text, so the label must match what
            // SettingByLabel looks up.
            NoteSetting(g, label, SettingByLabel(label));
            if (_setRowsMode)
            {
                // In rows mode the value column is at most 38% of the row and otherwise at least
                // 220 px. For example, an 800 px row caps it at 304. A 100 px value with 30 px
                // arrows needs 192, so the column is 220.
                float vw = Mathf.Min(g.width * 0.38f, Mathf.Max(220f, TextW(value, _h2) + 2f * ArrowW + 32f));
                // The label frame takes whatever width the value column leaves, minus an 8 px gap.
                Rect frameLabel = new Rect(g.x, g.y, g.width - vw - 8f, g.height);
                SettingRowFrame(frameLabel, g, NiceLabel(label), SettingByLabel(label));
                Stepper(new Rect(g.xMax - 8f - vw, g.y + (g.height - BtnH) / 2f, vw, BtnH),
                    value, dec, inc, commit, editText, click, labelled: true);
                return;
            }
            // Flow mode puts the label at its measured width. The stepper starts 8 px after it and
            // is at least 90 px wide, even when that runs past the cell.
            FlowLabel(new Rect(g.x, g.y, lw, g.height), label);
            Rect q = new Rect(g.x + lw + 8f, g.y, Mathf.Max(90f, g.width - lw - 8f), g.height);
            Stepper(q, value, dec, inc, commit, editText, click, labelled: true);
        }

        // Validated typed value for a textbox: clamped to bounds and rounded to
        // the field's own precision (so the saved value equals exactly what the box shows);
        // saved through the host when a host is applying changes.
        private void SetTyped(double typed, double lo, double hi, int decimals, Action<double> set)
        {
            // The value is clamped first, then rounded to the field's decimals. For example, with
            // range 0-10 and one decimal, typed 12.34 becomes 10.
            double v = Math.Round(Math.Max(lo, Math.Min(hi, typed)), decimals);
            // The closure captures the final v, so whatever SaveLocalChange runs writes the
            // clamped, rounded value.
            SettingsSync.SaveLocalChange(() => set(v));
            // The toast appears whenever the stored value differs from what was typed by more than
            // one millionth.
            if (Math.Abs(v - typed) > 0.000001)
            {
                Toast(string.Format("Out of range ({0:0.##} - {1:0.##}): set to {2:0.##}", lo, hi, v), Bad, 2.5f);
            }
        }

        // Word-wrapped hint/status text; returns the y below it.
        private float Note(Rect area, float y, string text)
        {
            // The height comes from TextH wrapping the text to the area's width. The label gets 2
            // px extra, and the next item starts 8 px lower.
            float h = TextH(text, _small, area.width);
            Label(new Rect(area.x, y, area.width, h + 2f), text, _small);
            return y + h + 8f;
        }

        // While a key rebind is active, OnGUI (only those frames) polls for the next ordinary key. The
        // caller consumes the event while this returns true so the captured key is neither recorded as a
        // normal input nor still triggering its gameplay action.
        private bool CaptureKey(KeyCode key)
        {
            // Returns false when no key rebind is active, so the caller handles the key as normal
            // input.
            if (!IsKeyRebind(_rebind)) return false;

            float since = Time.unscaledTime - _rebindStarted;
            // The confirm keys may still be down from pressing "> REBIND".
            bool confirmKey = key == Plugin.Cfg.MenuConfirmKey.Value || key == KeyCode.Space || key == KeyCode.KeypadEnter;
            // These presses are swallowed but the rebind stays open. Any key in the first 0.2 s is
            // ignored, and confirm keys until 0.6 s. For example, Space at 0.4 s is ignored, while
            // a letter at 0.4 s gets bound.
            if (since < 0.2f || (confirmKey && since < 0.6f)) return true; // ignore the press that opened rebind
            // For the KeyBack rebind Escape is not a cancel and goes on to the checks below like
            // any other key.
            if (key == KeyCode.Escape && _rebind != Rebind.KeyBack)
            {
                _rebind = Rebind.None;
                MenuSound(UiSound.Back);
                return true; // cancel rebinding
            }
            // Only the menu and ability bindings may take navigation keys. Any other rebind
            // rejects them with a toast and keeps waiting for another key.
            if (_rebind != Rebind.KeyMenu && _rebind != Rebind.KeyAbility && IsNavKey(key))
            {
                Toast(string.Format("{0} moves the selection - pick another key", key), Bad, 3f);
                MenuSound(UiSound.Error);
                return true;
            }

            KeyCode k = key;
            ConfigEntry<KeyCode> entry = KeyEntry(_rebind);
            // The key is saved only when KeyEntry maps the current rebind to a config entry.
            if (entry != null)
            {
                SettingsSync.SaveLocalChange(() => entry.Value = k);
            }
            Toast(string.Format("Bound to {0}", k), Accent, 3f);
            MenuSound(UiSound.Confirm);
            // Ending the rebind still returns true, so the captured key's event is consumed on
            // this frame too.
            _rebind = Rebind.None;
            return true;
        }
        private void RebindTimeout()
        {
            // Only key rebinds expire here, 8 s after they start. Pad rebinds have their own 6 s
            // limit in CapturePad.
            if (IsKeyRebind(_rebind) && Time.unscaledTime - _rebindStarted > 8f)
            {
                _rebind = Rebind.None;
                MenuSound(UiSound.Back);
            }
        }

        // The controller twin of CaptureKey. Capture arms only once the button that opened the
        // rebind is released, and holding a chord accumulates it: buttons are added as they are
        // pressed, and letting go saves what was seen. With nothing captured after six seconds
        // it gives up.
        private bool CapturePad()
        {
            // Returns false when no pad rebind is active.
            if (!IsPadRebind(_rebind)) return false;
            if (!_padCaptureArmed)
            {
                bool any = false;
                // Every known button is checked, so any held button keeps capture disarmed.
                foreach (string b in Pad.ButtonNames) if (Pad.Held(b)) { any = true; break; }
                if (!any) _padCaptureArmed = true;                                    // wait out the opening press
                else if (Time.unscaledTime - _rebindStarted > 6f) _rebind = Rebind.None; // still held; give up
                return true;
            }
            // While armed, every button held on this frame is added to the capture.
            bool held = false;
            foreach (string b in Pad.ButtonNames)
            {
                if (Pad.Held(b)) { _padCapture.Add(b); held = true; }
            }
            // The chord is saved only once no button at all is held, so letting go of one of two
            // held buttons keeps capturing.
            if (!held && _padCapture.Count > 0)
            {
                // Button names are joined with "+", the form PrettyChord formats for display. For
                // example, buttons X and Y held together are stored as "X+Y".
                string chord = string.Join("+", _padCapture);
                ConfigEntry<string> entry = PadEntry(_rebind);
                if (entry != null) SettingsSync.SaveLocalChange(() => entry.Value = chord);
                MenuSound(UiSound.Confirm);
                Toast("Bound to " + PrettyChord(chord), Accent, 3f);
                _rebind = Rebind.None;
                _padCapture.Clear();
                // The release that completed the binding would otherwise reach the menu as
                // a press: swallow it.
                _menuHoldFired = true;
                // Navigation repeat is also held off for 0.3 s after the save.
                _navRepeatAt = Time.unscaledTime + 0.3f;
            }
            else if (!held && Time.unscaledTime - _rebindStarted > 6f)
            {
                _rebind = Rebind.None;
            }
            // Returns true on every frame of a pad rebind, including the frame that ends it.
            return true;
        }

        //============================================================================================
        // Game's cursor drawn on top of the HUD's panels
        //============================================================================================

        // Where the HUD's bordered panels are this frame, gathered during the Repaint pass; the
        // game's cursor above one is re-drawn on top of it at the end of the pass.
        private void BeginCursorCover()
        {
            // Only the Repaint pass touches the list, so Layout and input passes in the same frame
            // leave it as it is.
            if (Event.current.type != EventType.Repaint) return;
            _cursorCover.Clear();
            // Not while this mod's own menu is open.
            _cursorCoverOn = false;
            if (_menuOpen) return;
            // While no cursor mesh is known, the lookup runs on every Repaint pass. Once one is
            // found, it runs at most once a second.
            if (Time.unscaledTime >= _nextCursorLook || _gameCursorMesh == null)
            {
                _nextCursorLook = Time.unscaledTime + 1f;
                FindGameCursor();
            }
            // Covering stays off unless the game's cursor object exists and is active in the
            // hierarchy.
            _cursorCoverOn = _gameCursorMesh != null && _gameCursorMesh.activeInHierarchy;
        }

        // The HUD panel's rect in screen space, so the cursor can be drawn over it.
        private void NoteCursorCover(Rect r, Color c)
        {
            // Faint panels with alpha under 0.25 and panels under 6 px on either side are not
            // recorded.
            if (!_cursorCoverOn || c.a < 0.25f || r.width < 6f || r.height < 6f
                || Event.current.type != EventType.Repaint) return;
            // At most 256 panels are kept per frame.
            if (_cursorCover.Count >= 256) return;
            // Corners go through the current GUI.matrix, and min and max are taken so a scaled or
            // flipped matrix still gives a proper rect. For example, a 2x scale maps
            // (10,10)-(30,30) to (20,20)-(60,60).
            Matrix4x4 m = GUI.matrix;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            _cursorCover.Add(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)));
        }

        // The game's own cursor over the HUD: the HUD's panels cover it, so the game's
        // cursor image is re-drawn above any panel it is over.
        private void DrawGameCursorOnTop()
        {
            // Nothing is drawn unless the cover is on and at least one panel was recorded in this
            // Repaint pass.
            if (!_cursorCoverOn || Event.current.type != EventType.Repaint || _cursorCover.Count == 0) return;
            Vector2 p = Event.current.mousePosition;
            bool over = false;
            foreach (Rect r in _cursorCover) if (r.Contains(p)) { over = true; break; }
            if (!over) return;

            // The cursor is 1/36 of the screen height and at least 20 px tall. For example, a 1080
            // px screen gives 30 px.
            float h = Mathf.Max(20f, Screen.height / 36f);
            Color saved = GUI.color;
            if (_gameCursorTex != null)
            {
                GUI.color = _gameCursorCol;
                // The aspect ratio uses the UV rect scaled to texture pixels. For example, a 0.25
                // x 0.125 UV region of a 256 x 256 texture is 64 x 32 px, so the cursor is 2h
                // wide. Max(1, ...) guards against dividing by zero.
                float aspect = _gameCursorUv.height > 0 ? _gameCursorUv.width * _gameCursorTex.width
                    / Mathf.Max(1f, _gameCursorUv.height * _gameCursorTex.height) : 1f;
                GUI.DrawTextureWithTexCoords(new Rect(p.x, p.y, h * aspect, h), _gameCursorTex, _gameCursorUv);
            }
            else
            {
                // No image found on the game's cursor: the drawn arrow (yellow).
                if (_arrowTex == null) _arrowTex = BuildCursorTexture();
                GUI.color = new Color(1f, 0.85f, 0.3f);
                GUI.DrawTexture(new Rect(p.x, p.y, h, h), _arrowTex);
            }
            // GUI.color is restored so later GUI drawing isn't tinted.
            GUI.color = saved;
        }

        // The game's cursor mesh, read by reflection from MenuCursor.instance; looked up again
        // at most once a second, since the object can be replaced between levels.
        private void FindGameCursor()
        {
            try
            {
                // The reflected fields are cached after the first success. If the MenuCursor type
                // isn't found, the lookup is simply tried again on a later call.
                if (_mcInst == null)
                {
                    Type t = HarmonyLib.AccessTools.TypeByName("MenuCursor");
                    if (t == null) return;
                    _mcInst = HarmonyLib.AccessTools.Field(t, "instance");
                    _mcMesh = HarmonyLib.AccessTools.Field(t, "mesh");
                }
                object cursor = _mcInst?.GetValue(null);
                GameObject mesh = cursor != null ? _mcMesh?.GetValue(cursor) as GameObject : null;
                // The same mesh as before keeps the image already read.
                if (mesh == _gameCursorMesh) return;
                _gameCursorMesh = mesh;
                // The old image is dropped, so a new mesh with no readable image falls back to the
                // drawn arrow.
                _gameCursorTex = null;
                if (mesh == null) return;
                ReadCursorImage(mesh);
                // The cursor's image, or the arrow fallback, is logged only for the first mesh
                // found.
                if (!_gameCursorLooked)
                {
                    _gameCursorLooked = true;
                    Plugin.Log.LogInfo("[ui] game cursor: " + (_gameCursorTex != null
                        ? $"image {_gameCursorTex.name} ({_gameCursorTex.width}x{_gameCursorTex.height})"
                        : "no image found, a drawn arrow is used") + " - drawn on top of RepoRPG's panels.");
                }
            }
            catch (Exception ex)
            {
                // Reflection errors are reported through WarnOnce and leave the previous cursor
                // state in place.
                Game.WarnOnce("Game cursor lookup failed: " + ex.GetBaseException().Message);
            }
        }

        // The cursor's art: a UI.Image's sprite texture (its rect, so a sprite sheet still works),
        // a RawImage's texture, or a renderer's main texture.
        private void ReadCursorImage(GameObject mesh)
        {
            // Inactive children are searched too, and the first component that gives a texture
            // wins.
            foreach (Component c in mesh.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                Type t = c.GetType();
                // Matching is by the type's short name, so any component type named Image or
                // RawImage takes these branches.
                if (t.Name == "Image")
                {
                    Sprite s = HarmonyLib.AccessTools.Property(t, "sprite")?.GetValue(c) as Sprite;
                    if (s != null && s.texture != null)
                    {
                        _gameCursorTex = s.texture;
                        Rect u = s.textureRect;
                        // The sprite's pixel rect becomes normalized UVs, so only this sprite's
                        // part of a sheet is drawn. For example, x = 64 in a 256 px texture gives
                        // 0.25.
                        _gameCursorUv = new Rect(u.x / s.texture.width, u.y / s.texture.height,
                            u.width / s.texture.width, u.height / s.texture.height);
                        ReadColor(c, t);
                        return;
                    }
                }
                else if (t.Name == "RawImage")
                {
                    Texture tx = HarmonyLib.AccessTools.Property(t, "texture")?.GetValue(c) as Texture;
                    if (tx != null)
                    {
                        _gameCursorTex = tx;
                        // The RawImage's uvRect is used when it reads as a Rect; otherwise the
                        // whole texture.
                        _gameCursorUv = HarmonyLib.AccessTools.Property(t, "uvRect")?.GetValue(c) is Rect ur ? ur : new Rect(0, 0, 1, 1);
                        ReadColor(c, t);
                        return;
                    }
                }
                else if (c is Renderer r && r.sharedMaterial != null && r.sharedMaterial.mainTexture != null)
                {
                    _gameCursorTex = r.sharedMaterial.mainTexture;
                    _gameCursorUv = new Rect(0, 0, 1, 1);
                    // A renderer's tint is taken only when its material has a _Color property.
                    if (r.sharedMaterial.HasProperty("_Color")) _gameCursorCol = r.sharedMaterial.color;
                    return;
                }
            }
        }

        private void ReadColor(Component c, Type type)
        {
            // A tint is adopted only if its alpha is above 0.05. Otherwise the previous colour is
            // kept, so a near-invisible tint can't hide the redrawn cursor.
            if (HarmonyLib.AccessTools.Property(type, "color")?.GetValue(c) is Color col && col.a > 0.05f)
                _gameCursorCol = col;
        }

        //============================================================================================
        // Local player down / spectating (read-only)
        //============================================================================================
        // The local player counts as down while dead or while the game's spectate camera is up.
        // Checked five times a second; a change forces a HUD rebuild. LocalDown only hides this
        // mod's class HUD block.
        private bool LocalDown()
        {
            float now = Time.unscaledTime;
            // Between checks the cached state is returned.
            if (now < _downCheckAt) return _down;
            _downCheckAt = now + 0.2f;
            bool was = _down;
            PlayerAvatar me = Game.LocalPlayer();
            // The player is down only inside a level with a known local player, and only when that
            // player is not alive or a SpectateCamera instance exists.
            _down = Game.InLevel() && me != null && (!Game.IsAlive(me) || SpectateCamera.instance != null);
            if (_down != was)
            {
                // Any change forces a HUD rebuild. Coming back alive also zeroes _nextHudBuild so
                // the next rebuild isn't delayed.
                _hudForce = true;
                if (!_down) _nextHudBuild = 0f; // rebuild the columns for the alive view
                if (DeathDiag) Plugin.Log.LogInfo(_down
                    ? "[death] HUD: class block hidden (dead / spectating)."
                    : "[death] HUD: back (revived or left the level).");
            }
            return _down;
        }

        // While down: the death head's call-out key near the top of the screen and, under it,
        // what is being spectated.
        private void DrawDownLine(float vw, float vh)
        {
            // Drawn only in the Repaint pass and only while the HUD setting is on.
            if (Event.current.type != EventType.Repaint || !Plugin.Cfg.ShowHud.Value) return;
            KeyCode callOut = Plugin.Cfg.CallOutKey.Value;
            // With no call-out key bound and no controller connected, there is nothing to show.
            if (callOut == KeyCode.None && !Pad.Connected) return;
            // The glyph is checked four times a second. The text is rebuilt only when the glyph
            // changes, so most frames reuse the same string.
            if (Time.unscaledTime >= _downNext || _downText == "")
            {
                _downNext = Time.unscaledTime + 0.25f;
                string glyph = KeyGlyph(callOut, Plugin.Cfg.PadCallOutButton.Value);
                if (glyph != _downGlyph)
                {
                    _downGlyph = glyph;
                    _downText = "Your death head can call out:  " + glyph;
                }
            }
            float lineH = LineH(_smallCenter) + 4f;
            // The line is at most 640 px scaled by _fontMul, with at least 16 px of margin on each
            // side.
            float w = Mathf.Min(vw - 32f, 640f * _fontMul);
            // The call-out line sits 4% down the view. The spectate line goes one line lower, and
            // only when SpectatedLine returns text.
            ShadowLabel(new Rect((vw - w) / 2f, vh * 0.04f, w, lineH), _downText, _smallCenter, TextSecondary, 2f);
            string spectated = SpectatedLine();
            if (spectated != "")
            {
                ShadowLabel(new Rect((vw - w) / 2f, vh * 0.04f + lineH, w, lineH), spectated, _smallCenter, TextMain, 2f);
            }
        }

        //============================================================================================
        // Level start health check (death heads)
        //============================================================================================
        // Backstop for levels that come up without every player's death head: the heads are
        // reported once the level has settled; if any are missing they are listed, relinked or
        // (host only) remade, and checked again.
        public void StartHeadCheck()
        {
            // Outside a level nothing starts. Each call starts its own check coroutine.
            if (!Game.InLevel()) return;
            StartCoroutine(HeadCheck());
        }

        // 8 seconds in: normally nothing is missing and this exits after logging how it looked. Only
        // if heads are missing does it run the restore; that path blocks (FindObjectsByType, object
        // instantiation), so it runs well after load instead of on the map-load frame.
        private IEnumerator HeadCheck()
        {
            yield return new WaitForSeconds(8f);
            if (!Game.InLevel()) yield break;
            // The level index is kept so any later wait can stop if a new level has loaded.
            int level = RunInfo.LevelIndex;
            // The client normally gets the host's heads by 8 seconds; if any are still missing
            // there, wait up to 30s in and only then report them as missing.
            if (!Game.IsMaster())
            {
                // Clients poll once a second until 30 s or until no head is missing. For example,
                // if the heads arrive at 12 s, the loop ends with waited at 12 and the client logs
                // "12s".
                float waited = 8f;
                while (waited < 30f && MissingHeads() > 0)
                {
                    yield return new WaitForSeconds(1f);
                    waited += 1f;
                    if (!Game.InLevel() || RunInfo.LevelIndex != level) yield break;
                }
                if (MissingHeads() == 0)
                {
                    Plugin.Log.LogInfo($"[death] every death head here {waited:0}s after the level started (client).");
                    yield break;
                }
            }
            // A report with nothing missing ends the check.
            if (HeadReport(Game.IsMaster() ? "8s in" : "30s in") == 0) yield break;
            // Listing and repair each have their own try, so a failed listing doesn't stop the
            // repair.
            try { DescribeHeads(); } catch (Exception ex) { Plugin.Log.LogWarning("[death] head list failed: " + ex.GetBaseException().Message); }
            try { RepairHeads(); } catch (Exception ex) { Plugin.Log.LogWarning("[death] head repair failed: " + ex.GetBaseException().Message); }
            // Four seconds later heads that appeared meanwhile are relinked, and a final report
            // shows what is still missing.
            yield return new WaitForSeconds(4f);
            if (!Game.InLevel() || RunInfo.LevelIndex != level) yield break;
            try { RelinkHeads(); } catch { }
            HeadReport("after the repair");
        }

        private static int MissingHeads()
        {
            int missing = 0;
            foreach (PlayerAvatar p in Game.Players())
            {
                // Null entries in the player list are not counted.
                if (p != null && Game.DeathHead(p) == null) missing++;
            }
            return missing;
        }

        // Logs this client's view of the heads once and returns how many players (you included)
        // have no head to point at.
        private static int HeadReport(string when)
        {
            List<string> lines = new List<string>();
            int missing = 0;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                PlayerDeathHead head = Game.DeathHead(p);
                bool ok = head != null;
                if (!ok) missing++;
                // Each entry reads like "Name (you): ok", "ok (disabled)" for an inactive head, or
                // "MISSING".
                lines.Add($"{Game.Get(p, "playerName", "?")}" + (p == Game.LocalPlayer() ? " (you)" : "")
                    + $": {(ok ? (head!.gameObject.activeSelf ? "ok" : "ok (disabled)") : "MISSING")}");
            }
            if (missing > 0)
            {
                // A warning only when something is missing; otherwise the same list is logged as
                // info.
                Plugin.Log.LogWarning($"[death] ({when}) {missing} player(s) have no death head this level: " + string.Join(", ", lines) + ". Their deaths can't spectate or be revived (the game makes heads at level start).");
            }
            else
            {
                Plugin.Log.LogInfo($"[death] ({when}) death heads: " + string.Join(", ", lines) + ".");
            }
            return missing;
        }

        // Logs every head object in the scene: activity (including inactive ones, which the game's
        // lookup can skip) and who each points at, plus this client's view of its players.
        private static void DescribeHeads()
        {
            // Inactive heads are included, and each shows the PhotonView ID, or 0 without one,
            // plus the owner the head points at.
            var all = UnityEngine.Object.FindObjectsByType<PlayerDeathHead>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            List<string> heads = new List<string>();
            foreach (PlayerDeathHead h in all)
            {
                if (h == null) continue;
                PlayerAvatar owner = Game.Get<PlayerAvatar>(h, "playerAvatar", null);
                int view = h.GetComponent<PhotonView>()?.ViewID ?? 0;
                heads.Add($"view {view} {(h.gameObject.activeSelf ? "active" : "inactive")} -> {(owner != null ? Game.Get(owner, "playerName", "?") : "no owner")}");
            }
            var players = new List<string>();
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p != null) players.Add($"{Game.Get(p, "playerName", "?")} steam '{Game.Get(p, "steamID", "")}'");
            }
            Plugin.Log.LogWarning("[death] head objects in the scene: " + (heads.Count == 0 ? "none" : string.Join("; ", heads))
                + ". Players: " + string.Join("; ", players)
                + $". Level generated {Game.Get(LevelGenerator.Instance, "Generated", false)}, {(Game.IsMaster() ? "host" : "client")}.");
        }

        // Points players at their existing head objects. Safe for clients and host.
        private static int RelinkHeads()
        {
            int done = 0;
            var all = UnityEngine.Object.FindObjectsByType<PlayerDeathHead>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (PlayerDeathHead h in all)
            {
                // Each head's own playerAvatar field decides which player it belongs to. Players
                // that already resolve to a head are left alone.
                PlayerAvatar p = h != null ? Game.Get<PlayerAvatar>(h, "playerAvatar", null) : null;
                if (p == null || Game.DeathHead(p) != null) continue;
                Game.Set(p, "playerDeathHead", h);
                done++;
                Plugin.Log.LogInfo("[death] relinked " + Game.Get(p, "playerName", "?") + "'s death head.");
            }
            return done;
        }

        // Relinks first; the master then makes fresh heads for whoever is still missing.
        private static void RepairHeads()
        {
            // Relinking first means a head that already exists is reused rather than duplicated.
            RelinkHeads();
            if (!Game.IsMaster())
            {
                // Clients: relinking is all that's needed; the host owns object creation.
                return;
            }
            LevelGenerator lg = LevelGenerator.Instance;
            // The prefab is read from the LevelGenerator's field. AssetManager's instance supplies
            // the position new heads are parked at.
            GameObject prefab = lg != null ? Game.Get<GameObject>(lg, "PlayerDeathHeadPrefab", null) : null;
            object asset = null;
            try
            {
                asset = HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("AssetManager"), "instance")?.GetValue(null);
            }
            catch { }
            // Creation needs both the prefab and the AssetManager instance; without either, the
            // missing heads stay missing.
            if (prefab == null || asset == null)
            {
                Plugin.Log.LogWarning("[death] can't make missing heads: the game's head prefab wasn't found.");
                return;
            }
            // Falls back to the world origin when the field can't be read.
            Vector3 parkAt = Game.Get<Vector3>(asset, "physDisabledPosition", Vector3.zero);
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || Game.DeathHead(p) != null) continue;
                // In multiplayer the head is made with PhotonNetwork.Instantiate using the
                // prefab's name, which PUN resolves through its prefab pool. Single player uses a
                // plain local Instantiate.
                GameObject go = Game.IsMultiplayer()
                    ? PhotonNetwork.Instantiate(prefab!.name, parkAt, Quaternion.identity, 0, null)
                    : UnityEngine.Object.Instantiate(prefab, parkAt, Quaternion.identity);
                PlayerDeathHead? head = go != null ? go.GetComponent<PlayerDeathHead>() : null;
                if (head == null)
                {
                    Plugin.Log.LogWarning("[death] the new head object has no PlayerDeathHead.");
                    continue;
                }
                // Both sides are linked, so Game.DeathHead and RelinkHeads see the new head at
                // once.
                Game.Set(head, "playerAvatar", p);          // the game's own fields
                Game.Set(p, "playerDeathHead", head);
                Plugin.Log.LogWarning("[death] made a missing death head for " + Game.Get<string>(p, "playerName", "?") + " (the game's level start didn't).");
            }
        }

        //============================================================================================

        // Extra death/HUD logging, switched by the HUD diagnostics setting.
        private static bool DeathDiag => Plugin.Cfg.HudDiagnostics.Value;

        // The local player's death is logged at once and again 1.5 and 5.5 seconds later.
        private void LogDeathSequence(PlayerAvatar me)
        {
            Plugin.Log.LogInfo("[death] local player died: " + DeathState(me));
            StartCoroutine(DeathFollowUp(me));
        }

        private IEnumerator DeathFollowUp(PlayerAvatar me)
        {
            // The waits add up: 1.5 s, then 4 s more, giving the 1.5 s and 5.5 s log stamps that
            // the label picks from the wait value.
            foreach (float wait in new float[] { 1.5f, 4f })
            {
                yield return new WaitForSeconds(wait);
                // Stops once the avatar is destroyed (Unity null) or the level is left.
                if (me == null || !Game.InLevel()) yield break;
                Plugin.Log.LogInfo($"[death] +{(wait > 2f ? 5.5f : 1.5f):0.#}s: {DeathState(me)}");
            }
        }

        // What the game's late teardown (and spectating) decides on: death head state, the avatar's
        // own flags, whether something else took over the main camera. Reads only, every detail
        // guarded.
        private static string DeathState(PlayerAvatar me)
        {
            // Every read sits in one try, so any failure returns an "unreadable" line instead of
            // throwing into the coroutine.
            try
            {
                PlayerDeathHead head = Game.DeathHead(me);
                SpectateCamera sc = SpectateCamera.instance;
                Camera cam = Camera.main;
                return $"death head {(head != null ? (head.gameObject.activeInHierarchy ? "active" : "inactive") : "MISSING")}, "
                    + $"deadSet {Game.Get(me, "deadSet", false)}, disabled {Game.Get(me, "isDisabled", false)}, avatar active {me.gameObject.activeInHierarchy}, "
                    + $"spectate camera {(sc != null ? "on" : "off")}, "
                    + $"main camera {(cam != null ? cam.name : "none")}, "
                    + $"player controller {(PlayerController.instance != null && Game.Get<Component>(PlayerController.instance, "playerAvatarScript", null) != null ? "ok" : "MISSING")}";
            }
            catch (Exception ex)
            {
                return "unreadable (" + ex.GetBaseException().Message + ")";
            }
        }
    }
}
