/*
 * Draws parts of the in-game overlay with Unity IMGUI and keeps a few account chores running on
 * timers. ShowHighlights only queues entries. TickHighlightsCard moves the queue onto the live
 * card once the shop level is up, then handles hold, tap-to-hide and timeout, and
 * DrawHighlightsCard paints the card on repaint events. The ability ring is built from generated
 * textures (an arc per step count, a disc, a glow) that are created once, cached in static fields
 * and tinted through GUI.color. Unlocks and mastery raise popups and banners, and account totals
 * go to the lobby on a timer that SendAccountSummarySoon and roster changes pull forward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static RepoRPG.Plugin;
using MLColors = MenuLib.Structs.Colors;
using GUILayout = UnityEngine.GUILayout;
using Events = UnityEngine.Event;
using EventType = UnityEngine.EventType;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Refreshes the lines first, then stacks them downward from the HUD offset. If the stack
        /// would run past the bottom edge it is moved to end just above the contracts box, or above
        /// the offset baseline when that box has no height yet. Each line is a right-aligned label
        /// in a fixed-width column, with two colour bars just left of where its text actually
        /// starts.
        /// </summary>
        private void DrawSynergyLines(float vw, float vh)
        {
            UpdateSynergyLines(Time.unscaledTime);
            if (_synLines.Count == 0) return;
            float lh = 20f * _fontMul, colW = 520f * _fontMul, barW = 7f * _fontMul;
            // Keeps the configured offset within 0 to 600 pixels, whatever the config holds.
            float off = Mathf.Clamp(Cfg.ContractsHudOffset.Value, 0f, 600f);
            float top = vh - S4 - off + 2f;
            // Example at font scale 1: three lines at 20px need 60px, so when top + 60 would pass
            // vh - 2 the block is lifted to end 4px above the contracts box.
            if (top + _synLines.Count * lh > vh - 2f)
                top = (_contractsRect.height > 0f ? _contractsRect.y : vh - S4 - off) - _synLines.Count * lh - 4f;
            var old = GUI.color;
            foreach (var (text, col, colB) in _synLines)
            {
                _measure.text = text;
                // Measures the real text width so the bars sit against the text. It is capped at
                // colW because the label rect is only colW wide.
                float w = Mathf.Min(colW, _smallRight.CalcSize(_measure).x + 4f);
                float x = vw - S4 - w;
                // The label fills the whole column but is right-aligned, so its text ends at vw -
                // S4 and starts at x.
                ShadowLabel(new Rect(vw - S4 - colW, top, colW, lh), text, _smallRight, new Color(0.92f, 0.92f, 0.92f), 2f);
                // Two bars barW wide and 1.6 times as tall, centred in the line: col on the
                // outside, colB 3px nearer the text.
                GUI.color = col;  GUI.DrawTexture(new Rect(x - barW * 2f - 6f, top + (lh - barW * 1.6f) / 2f, barW, barW * 1.6f), _texWhite);
                GUI.color = colB; GUI.DrawTexture(new Rect(x - barW - 3f, top + (lh - barW * 1.6f) / 2f, barW, barW * 1.6f), _texWhite);
                // Restores the tint after each line so the next label and later HUD draws are not
                // coloured.
                GUI.color = old;
                top += lh;
            }
        }

        /// <summary>Most of a round happens where nobody is looking: someone else's kill chain
        /// and what your own avatar chained are shown on the side for a few seconds.</summary>
        public void ShowHighlights(List<TeamPlay.Entry> entries, float seconds)
        {
            // Nothing is queued when highlights are off or there are no entries.
            if (!Cfg.Highlights.Value || entries == null || entries.Count == 0) return;
            // The list is kept by reference and shown later by TickHighlightsCard. A card already
            // on screen is dropped two lines down, so a new batch replaces it.
            _cardWaiting = entries; // ride it out through the level load — the results wait for no one (b64)
            // Keeps the lifetime between 1 and 30 seconds.
            _cardWaitingSecs = Mathf.Clamp(seconds, 1f, 30f);
            _card = null;
            var me = Game.LocalPlayer();
            // Without a local player the actor is int.MinValue, so no entry is counted as ours.
            int myActor = (me != null) ? Game.ActorNumber(me) : int.MinValue;
            // Counts at most once per level index. A second call in the same level replaces the
            // card but adds nothing to the "highlights" counter, which rises by one per entry
            // whose actor is the local player.
            if (_cardCountedLevel != RunInfo.LevelIndex)
            {
                _cardCountedLevel = RunInfo.LevelIndex;
                foreach (var e in entries) if (e.Actor == myActor) Account.Count("highlights", 1);
            }
        }

        /// <summary>
        /// Runs every frame. It moves a queued card onto the screen, reads the highlights key, and
        /// ends the card on a tap, a scene change or its deadline.
        /// </summary>
        private void TickHighlightsCard()
        {
            if (_card == null && _cardWaiting == null) return;
            // Opening the menu throws away both the queued card and the one on screen.
            if (_menuOpen) { _card = null; _cardWaiting = null; return; }
            float now = Time.unscaledTime;
            if (_cardWaiting != null)
            {
                // Returns with the queue intact, so the card waits as many frames as the shop
                // takes to appear.
                if (!Game.InShopLevel() || Game.IsLoading() || _transitioning) return; // wait until the shop is up, not the lobby (b64)
                // Moving the card onto the screen resets the fade start, lifetime, deadline and
                // key tracking, so nothing carries over from an earlier card.
                _card = _cardWaiting; _cardWaiting = null;
                _cardShownAt = now;
                _cardSecs = _cardWaitingSecs;
                _cardUntil = now + _cardSecs; _cardKeyDownAt = -1f; _cardPaused = false;
            }
            if (_card == null) return;
            // Leaving the shop or starting a transition removes a card that is up.
            if (!Game.InShopLevel() || _transitioning) { _card = null; return; }
            // Input counts only while chat is closed: the keyboard key held in _held, or the pad
            // chord when a pad is connected.
            bool held = !ChatOpen.Value() && (_held.Contains(Cfg.HighlightsKey.Value)
                                              || (Pad.Connected && Pad.ChordHeld(Cfg.PadHighlightsButton.Value)));
            if (held)
            {
                // Notes when the press began. It stays set until release.
                if (_cardKeyDownAt < 0f) _cardKeyDownAt = now;
                // Once the press lasts 0.35s, the bar shows full and the deadline is kept at
                // least 1.5s ahead every frame. The card stays up while held and lingers about
                // 1.5s after release.
                if (now - _cardKeyDownAt >= 0.35f)
                {
                    // Past the first beat it's a promise, not a toggle (b23)
                    _cardPaused = true; _cardUntil = Mathf.Max(_cardUntil, now + 1.5f);
                }
            }
            else if (_cardKeyDownAt >= 0f)
            {
                // On release, a press shorter than 0.35s counts as a tap. Either way the
                // pause ends.
                bool tapped = (now - _cardKeyDownAt) < 0.35f;
                _cardKeyDownAt = -1f; _cardPaused = false;
                // A tap within 0.3s of the card appearing is ignored. A longer tap hides it at
                // once.
                if (tapped && now - _cardShownAt > 0.3f) { _card = null; return; } // hold-and-release is not a dismissal (b15)
            }
            // Without a tap the card ends at its deadline, which holding may have pushed back.
            if (now >= _cardUntil) _card = null;
        }

        private void DrawHighlightsCard(float vw, float vh)
        {
            // Draws only on repaint events, and only while a card is live and its HUD setting is
            // on.
            if (_card == null || Events.current.type != EventType.Repaint || !Cfg.HudHighlights.Value) return;
            float now = Time.unscaledTime;
            // Fades in over 0.25s and out over the last 0.6s, taking the smaller of the two. For
            // example, 0.1s after showing gives 0.4 and 0.3s before the end gives 0.5. Reduced
            // effects gives full opacity throughout.
            float a = Cfg.ReducedEffects.Value ? 1f : Mathf.Clamp01(Mathf.Min((now - _cardShownAt) / 0.25f, (_cardUntil - now) / 0.6f));
            if (a <= 0f) return;
            // The key changing is the whole story here, not a one-letter label beside a sentence
            // that still says "Q" -- and that label only exists while the card is up (e46).
            string key = (Pad.Connected ? "pad" + Pad.Kind + Cfg.PadHighlightsButton.Value : "kb" + Cfg.HighlightsKey.Value.ToString()) + _fontMul;
            if (key != _cardPromptKey)
            {
                _cardPromptKey = key;
                string k = Pad.Connected ? PadLabel(Cfg.PadHighlightsButton.Value, Pad.Kind) : KeyLabel(Cfg.HighlightsKey.Value);
                _cardPrompt = "[" + k + "] hide  ·  hold [" + k + "] to keep it up";
            }
            // Sized to its own rows, not the whole screen -- a card spanning the full height read
            // as filler the moment it could have been honest (b15).
            float pad = 12f;
            // One row holds a bold title line and a small line, plus 8px of spacing.
            float rowH = LineH(_bodyB) + LineH(_smallLine) + 8f;
            float barH = LineH(_smallCenter) + 14f;
            float w = Mathf.Min(600f * _fontMul, vw - 32f);
            float headerH = LineH(_h2Center) + 10f;
            // Height is the header, one row per entry, the timer bar with its prompt, and padding.
            float h = headerH + _card.Count * rowH + barH + pad;
            // The top sits at 12% of screen height, kept between 40 and 120px. Height is capped at
            // 70% of the screen; rows that don't fit are cut off by the break in the loop.
            var rect = new Rect((vw - w) / 2f, Mathf.Clamp(vh * 0.12f, 40f, 120f), w, Mathf.Min(h, vh * 0.7f));
            var panel = ClassTheme.Cur.Panel;
            var oldC = GUI.color;
            // Panel at 94% opacity, multiplied by the fade.
            GUI.color = new Color(1f, 1f, 1f, 0.94f * a); GUI.DrawTexture(rect, _texPanel);
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, a);
            // Accent frame: a 3px top bar and 2px side rails, with no bottom edge.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 3f), _texWhite);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 2f, rect.height), _texWhite);
            GUI.DrawTexture(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);
            ShadowLabel(new Rect(rect.x, rect.y + 6f, rect.width, headerH), "HIGHLIGHTS", _h2Center, ClassTheme.Readable(Accent, panel, 3f), 2f);

            float y = rect.y + headerH + 2f;
            // The class badge is a square 10px shorter than the row.
            float slot = rowH - 10f;
            foreach (var e in _card)
            {
                // An empty class id gives no class. The row then shows "?" and the plain text
                // colour.
                var cls = e.Cls != "" ? Plugin.Db.Get(e.Cls) : null;
                var accentC = cls != null ? ParseColor(cls.color) : TextMain;
                var accent = ClassTheme.Readable(accentC, panel);
                var slotRect = new Rect(rect.x + pad, y + 4f, slot, slot);
                // The badge fill is the class colour at 35% brightness, with a 2px full-colour
                // border drawn below.
                GUI.color = new Color(accentC.r * 0.35f, accentC.g * 0.35f, accentC.b * 0.35f, 0.95f * a);
                GUI.DrawTexture(slotRect, _texWhite);
                GUI.color = new Color(accentC.r, accentC.g, accentC.b, a);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.y, slotRect.width, 2f), _texWhite);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.yMax - 2f, slotRect.width, 2f), _texWhite);
                GUI.DrawTexture(new Rect(slotRect.x, slotRect.y, 2f, slotRect.height), _texWhite);
                GUI.DrawTexture(new Rect(slotRect.xMax - 2f, slotRect.y, 2f, slotRect.height), _texWhite);
                GUI.color = new Color(1f, 1f, 1f, a);
                // Names can be one letter -- the old two-character slice printed a single class
                // as "D." (v0.5.2).
                string initial = cls != null ? cls.name[..Mathf.Min(2, cls.name.Length)].ToUpperInvariant() : "?";
                // The initial's colour is picked by OnFill against the same darkened fill the
                // badge uses.
                ShadowLabel(new Rect(slotRect.x, slotRect.y + (slotRect.height - LineH(_bodyB)) / 2f, slotRect.width, LineH(_bodyB)),
                            initial, _bodyCenterB, ClassTheme.OnFill(new Color(accentC.r * 0.35f, accentC.g * 0.35f, accentC.b * 0.35f)), 1f);

                float tx = slotRect.xMax + 8f;
                float tw = rect.xMax - pad - tx;
                ShadowLabel(new Rect(tx, y + 2f, tw, LineH(_bodyB)), e.Title.ToUpperInvariant(), _bodyB,
                            ClassTheme.Readable(AccentSoft, panel), 2f);
                string who = cls != null ? e.Who + "  (" + cls.name + ")" : e.Who;
                // The name and class take 45% of the text width on the left. The detail is
                // right-aligned in the other 55%.
                float whoW = tw * 0.45f;
                ShadowLabel(new Rect(tx, y + 2f + LineH(_bodyB), whoW, LineH(_smallLine)), who, _smallLine, accent, 2f);
                ShadowLabel(new Rect(tx + whoW, y + 2f + LineH(_bodyB), tw - whoW, LineH(_smallLine)), e.Detail, _smallRight, ClassTheme.Readable(TextSecondary, panel), 2f);
                y += rowH;
                // Stops once the next row would reach into the timer bar area.
                if (y + rowH > rect.yMax - barH) break;
            }
            // The sweep is the card's own lifetime, not a calendar: it used to carry a 15-second
            // stamp from build time and drained out behind an open menu (b15).
            float frac = _cardPaused ? 1f : Mathf.Clamp01((_cardUntil - now) / Mathf.Max(0.1f, _cardSecs));
            // A 4px track: dark underlay first, then the accent fill over the remaining fraction.
            var bar = new Rect(rect.x + pad, rect.yMax - barH + 2f, rect.width - 2f * pad, 4f);
            GUI.color = new Color(0f, 0f, 0f, 0.5f * a); GUI.DrawTexture(bar, _texWhite);
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, a);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * frac, bar.height), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);
            ShadowLabel(new Rect(rect.x, bar.yMax + 2f, rect.width, LineH(_smallCenter)), _cardPrompt, _smallCenter, ClassTheme.Readable(TextMuted, panel), 2f);
            GUI.color = oldC;
        }

        /// <summary>A ring arc covering <paramref name="steps"/> of <see cref="ArcSteps"/> per turn,
        /// softened at its edges. Cached per step count.</summary>
        private static Texture2D Arc(int steps)
        {
            // Out-of-range counts are clamped, so every cache key is between 0 and ArcSteps.
            steps = Mathf.Clamp(steps, 0, ArcSteps);
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
            if (ArcTex.TryGetValue(steps, out var cached) && cached != null) return cached;
            const int size = RingTexSize;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];
            // The ring runs from about 34.6px to 48px radius on a 96px texture. The two Clamp01
            // factors give each edge a 1px ramp.
            float c = (size - 1) / 2f, outer = RingOuter * size, inner = RingInner * size;
            // The sweep in radians: ArcSteps/4 steps gives π/2, a quarter turn.
            float span = steps / (float)ArcSteps * Mathf.PI * 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float ring = Mathf.Clamp01(outer - dist) * Mathf.Clamp01(dist - inner);
                    // Atan2(dx, dy) measures from the +y axis toward +x, so on screen the sweep
                    // starts at twelve o'clock and runs clockwise. A quarter arc ends at three
                    // o'clock.
                    float ang = Mathf.Atan2(dx, dy);
                    if (ang < 0f) ang += Mathf.PI * 2f;
                    // ~1px of travel at the sweep's end, so its edge is soft rather than aliased
                    float gauge = Mathf.Clamp01((span - ang) * dist);
                    // A full ring skips the gauge, which would otherwise cut a seam where the
                    // angle wraps to zero.
                    byte a = (byte)(255f * Mathf.Clamp01(ring * (steps >= ArcSteps ? 1f : gauge)));
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            // Uploads without mipmaps and frees the CPU-side pixel copy.
            t.SetPixels32(px); t.Apply(false, true);
            ArcTex[steps] = t;
            return t;
        }

        private static Texture2D Disc()
        {
            if (_discTex != null) return _discTex;
            const int size = RingTexSize;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            // Radius about 31.7px, inside the arc's inner edge at the same rect size, so the well
            // sits within the ring.
            float c = (size - 1) / 2f, r = 0.33f * size;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Alpha falls from 1 to 0 over the last pixel of radius, giving a soft edge.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(r - d)));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return _discTex = t;
        }

        /// <summary>A soft point-glow -- drawn behind the ring to mean "charged".</summary>
        private static Texture2D Glow()
        {
            if (_glowTex != null) return _glowTex;
            const int size = 64;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance is normalised to the half-size, so 0 is the centre and 1 the edge.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // Squared falloff: halfway out, alpha is 0.25.
                    float a = Mathf.Clamp01(1f - d); a *= a;
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(255f * a));
                }
            t.SetPixels32(px); t.Apply(false, true);
            return _glowTex = t;
        }

        /// <summary>
        /// Both fractions are parts of a full turn. startFrac rotates the arc and frac sets its
        /// length.
        /// </summary>
        private void DrawArc(Rect r, float startFrac, float frac, Color col)
        {
            if (frac <= 0.001f || Events.current.type != EventType.Repaint) return;
            // The length is rounded to whole steps, with at least one step, so any frac above
            // 0.001 draws something.
            var tex = Arc(Mathf.Clamp(Mathf.RoundToInt(frac * ArcSteps), 1, ArcSteps));
            var old = GUI.matrix;
            var oldC = GUI.color;
            // Rotates around the rect's centre. The saved matrix is put back after drawing, since
            // rotations add up on GUI.matrix.
            if (startFrac > 0.0001f) GUIUtility.RotateAroundPivot(startFrac * 360f, r.center);
            // Multiplies by the current GUI alpha so enclosing fades still apply.
            GUI.color = new Color(col.r, col.g, col.b, col.a * oldC.a);
            GUI.DrawTexture(r, tex);
            GUI.matrix = old;
            GUI.color = oldC;
        }

        private void DrawTex(Rect r, Texture2D tex, Color col)
        {
            var oldC = GUI.color;
            GUI.color = new Color(col.r, col.g, col.b, col.a * oldC.a);
            GUI.DrawTexture(r, tex);
            GUI.color = oldC;
        }

        // The centre timer changes digits a few times a second, not 60: the text is only
        // rebuilt when the shown value changes.
        private string RingTime(float left)
        {
            // Example: 2.34s gives ceil(23.4) = 24, stored as -24 and shown as "2.4". 7.2s gives
            // 8, shown as "8". Negative keys never collide with whole seconds.
            int whole = left < 3f ? -Mathf.CeilToInt(left * 10f) : Mathf.CeilToInt(left); // last 3s: tenths, counted as negatives
            if (whole == _ringTimeKey) return _ringTimeText;
            _ringTimeKey = whole;
            _ringTimeText = whole < 0
                ? (-whole / 10f).ToString("0.0", CultureInfo.InvariantCulture)
                : whole.ToString();
            return _ringTimeText;
        }

        private void CenterText(Rect r, string text, Color col, float sizeFrac = 0f)
        {
            // Two- and three-char readouts ("12", "30s") need the room a single digit didn't (b40)
            float frac = sizeFrac > 0f ? sizeFrac : (text.Length >= 4 ? 0.28f : (text.Length == 3 ? 0.33f : 0.42f));
            int fs = Mathf.Max(8, Mathf.RoundToInt(r.height * frac));
            // One style is cached and rebuilt only when the font size changes.
            if (_ringNum == null || _ringNumSize != fs)
            {
                _ringNum = new GUIStyle(_smallCenter)
                { fontSize = fs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
                _ringNumSize = fs;
            }
            // The box, not the glyph: MiddleCenter centres inside the rect, so shrinking text in a
            // full-size rect just floats it in the middle of nothing (renderer/10).
            var box = new Rect(r.x + r.width * 0.15f, r.y + r.height * 0.15f, r.width * 0.7f, r.height * 0.7f);
            ShadowLabel(box, text, _ringNum, col, 1f);
        }

        /// <summary>A tick, drawn in two strokes: no font here carries a checkmark, and a filled
        /// slab read as a capital L (renderer/10). Exact corners, so it stays crisp at any size.</summary>
        private void DrawCheck(Rect r, Color col)
        {
            // Line thickness is 9% of the width, never under 2px.
            float s = r.width, th = Mathf.Max(2f, s * 0.09f);
            Vector2 c = r.center;
            var old = GUI.matrix;
            var shortArm = new Rect(c.x - s * 0.20f, c.y + s * 0.02f, s * 0.17f, th);
            // Each arm rotates about the left end of its centre line. The matrix is restored
            // between arms so the second rotation doesn't stack on the first.
            GUIUtility.RotateAroundPivot(45f, new Vector2(shortArm.x, shortArm.y + th / 2f));
            Fill(shortArm, col);
            GUI.matrix = old;
            var longArm = new Rect(c.x - s * 0.09f, c.y + s * 0.13f, s * 0.32f, th);
            // The long arm tilts the other way, 50 degrees, from near where the short arm ends.
            GUIUtility.RotateAroundPivot(-50f, new Vector2(longArm.x, longArm.y + th / 2f));
            Fill(longArm, col);
            GUI.matrix = old;
        }

        /// <summary>The ability as a proper ring: the number of casts banked (as wedges), and the
        /// wait -- as a filling arc, with the seconds at its centre (b35).</summary>
        private void DrawAbilityRing(Rect r, RpgRuntime.HcData d, bool reduced, float now)
        {
            if (Events.current.type != EventType.Repaint) return;
            if (HudTrace.Recording) HudTrace.Note("ring", r, d.ColText, "ability circle");
            var col = d.ColText;
            float gameNow = Time.time;
            // At least one slot, so the slot width below never divides by zero.
            int mx = Mathf.Max(1, d.MaxCh);
            int ch = Mathf.Clamp(Charges, 0, mx);
            bool locked = d.Locked;
            // A buff counts only when it is running on the game clock and its total is over 0.05s.
            bool buffing = !locked && _buffEnd > gameNow && d.BuffTotal > 0.05f;
            float cd = Mathf.Max(0f, _cooldownEnd - gameNow);
            // Ready needs a banked charge, no lock and no buff running.
            bool ready = !locked && !buffing && ch > 0;

            // A new cast banked: flare, and the game's tick says "there it is" exactly once (b35)
            if ((ready && !_ringWasReady) || (ch > _ringLastCharges && _ringLastCharges >= 0 && !locked))
            {
                _ringReadyPulse = now;
                if (Cfg.AbilityReadySound.Value && _ringLastCharges >= 0) MenuSound(UiSound.Tick);
            }
            _ringWasReady = ready;
            _ringLastCharges = ch;

            var dim = new Color(0.5f, 0.52f, 0.56f);
            var colHi = Color.Lerp(col, Color.white, 0.45f);

            // The points of light fade out (drawn before the disc, so the disc hides their inner
            // half and the light reads as radiating past the ring's edge): the live cue, the rest
            // is quiet.
            float flare = reduced ? 0f : Mathf.Clamp01(1f - (now - _ringReadyPulse) / 0.7f);
            if (ready && !reduced)
            {
                // Glow alpha runs from 0.28 to 0.63. The glow rect shrinks from 2.0 to 1.6 times
                // the ring's size, staying centred on it.
                float a = 0.28f + 0.35f * flare;
                var gr = new Rect(r.x - r.width * (0.30f + 0.20f * flare), r.y - r.height * (0.30f + 0.20f * flare),
                                  r.width * (1.6f + 0.4f * flare), r.height * (1.6f + 0.4f * flare));
                DrawTex(gr, Glow(), new Color(col.r, col.g, col.b, a));
            }

            // The well: the ring's interior, a notch darker than the instrument itself.
            DrawTex(r, Disc(), locked ? new Color(0.22f, 0.23f, 0.25f, 0.95f) : new Color(0.06f, 0.07f, 0.08f, 0.92f));

            // Gauge: cast slots around the wall. Unbanked ones show as faint notches (they do the
            // same job as numbers once you know what they mean) and the banked as solid wedges;
            // while one is cooling its wedge fills back in with it (b35).
            float gap = mx > 1 ? 0.035f : 0f, slot = 1f / mx, seg = slot - gap;
            var notch = locked ? new Color(0.4f, 0.41f, 0.44f, 0.5f) : new Color(1f, 1f, 1f, 0.16f);
            // Faint notches for every slot go down first, under the banked wedges.
            for (int i = 0; i < mx; i++) DrawArc(r, i * slot + gap / 2f, seg, notch);
            if (!locked)
            {
                if (buffing)
                {
                    // While buffing, one arc from the top drains with the buff's remaining share.
                    DrawArc(r, 0f, Mathf.Clamp01((_buffEnd - gameNow) / d.BuffTotal), colHi);
                }
                else
                {
                    var bright = Color.Lerp(col, Color.white, 0.6f * flare);
                    for (int i = 0; i < ch; i++) DrawArc(r, i * slot + gap / 2f, seg, bright);
                    // The next slot fills with recovery: CdTotal 10 with 4s left draws 60% of a
                    // wedge.
                    if (ch < mx && cd > 0f && d.CdTotal > 0f)
                        DrawArc(r, ch * slot + gap / 2f, seg * Mathf.Clamp01(1f - cd / d.CdTotal), new Color(col.r, col.g, col.b, 0.85f));
                }
            }

            // The wait as a number at the ring's centre (the setting decides whether it's shown);
            // once ready, a tick says so (the arc and its flare already do that job)
            bool showSec = Cfg.AbilityRingSeconds.Value;
            // The time shown is the buff's remainder, or the cooldown while a slot is empty, and
            // otherwise 0.
            float secLeft = locked ? 0f : buffing ? Mathf.Max(0f, _buffEnd - gameNow) : (ch < mx && cd > 0f ? cd : 0f);
            // Locked always shows a dim ✖. The tick when ready appears whether or not seconds are
            // shown.
            if (locked) CenterText(r, "✖", dim);
            else if (secLeft > 0.05f && showSec) CenterText(r, RingTime(secLeft), buffing ? colHi : TextMain);
            else if (ready && secLeft <= 0.05f) DrawCheck(r, Color.Lerp(col, Color.white, 0.35f));

            // Badge size is 42% of the ring's width, but never under 12px at font scale 1.
            float badge = Mathf.Max(12f * _fontMul, r.width * 0.42f);
            // How many are banked, sitting on the ring's edge where the gauge counts up under it
            // (bottom-right -- the copy icon takes top-left)
            if (mx > 1 && !locked)
            {
                // The count badge is 85% of badge size and overlaps the ring's bottom-right edge.
                // It is drawn only for multi-charge abilities.
                var nb = new Rect(r.xMax - badge * 0.62f, r.yMax - badge * 0.62f, badge * 0.85f, badge * 0.85f);
                DrawTex(nb, Disc(), ch > 0 ? col : new Color(0.3f, 0.3f, 0.32f));
                ShadowLabel(new Rect(nb.x, nb.y + (nb.height - LineH(_smallCenter)) / 2f, nb.width, LineH(_smallCenter)), ch.ToString(),
                    _smallCenter, ch > 0 ? ClassTheme.Readable(Color.black, col) : TextMain, 0f);
            }

            // Copycat carries whose slot it's echoing
            if (d.CopyInitial != "")
            {
                // The copy badge overhangs the top-left by 30% of its size, with its initial
                // readable on CopyCol.
                var ir = new Rect(r.x - badge * 0.3f, r.y - badge * 0.3f, badge, badge);
                DrawTex(ir, Disc(), d.CopyCol);
                ShadowLabel(new Rect(ir.x, ir.y + (ir.height - LineH(_smallCenter)) / 2f, ir.width, LineH(_smallCenter)), d.CopyInitial,
                    _smallCenter, ClassTheme.Readable(Color.black, d.CopyCol), 0f);
            }
        }

        // ---------------- account: unlocks, mastery, the kit screen ----------------

        /// <summary>A new unlock crossed the line: say so (once) where you're looking.</summary>
        public void OnUnlockEarned(UnlockDef u)
        {
            // Unlocks reported while in a level that is still loading raise no popup, banner or
            // sound.
            if (Game.InLevel() && Game.IsLoading()) return; // a page-cache replay after a level load isn't fresh news (b65)
            // Gold popup and banner for the unlock, followed by a confirm sound.
            Notify(PopupKind.Level, "Unlocked: " + u.name + " - " + u.gives, new Color(1f, 0.82f, 0.35f), "unlock:" + u.id);
            Banner("UNLOCKED: " + u.name.ToUpperInvariant(), new Color(1f, 0.82f, 0.35f));
            MenuSound(UiSound.Confirm);
            // Totals change with an unlock, so the lobby summary is pulled forward.
            SendAccountSummarySoon();
        }

        public void OnMastered(string cls)
        {
            // An unknown class id does nothing.
            var c = Plugin.Db.Get(cls); if (c == null) return;
            Notify(PopupKind.Level, "★ " + c.name + " mastered! Its alternate passive and prestige tree unlock on your next run.",
                   ParseColor(c.color), "mastery:" + cls);
            Banner("★ " + c.name.ToUpperInvariant() + " MASTERED", ParseColor(c.color), 5f);
            MenuSound(UiSound.Confirm);
        }

        // Ride-along totals for the room's aggregate counter: re-sent every trade-cadence
        // interval, sooner when asked for here or when the roster changes
        public void SendAccountSummarySoon() { _summaryAt = Time.unscaledTime + 1f; }

        /// <summary>Account totals the room sums for its "Runs won" / best-floor counters: no shared
        /// DB, everything rides in the lobby where the players already are (dd38b66).</summary>
        private void TickAccountSummary()
        {
            // Nothing is sent outside multiplayer.
            if (!Game.IsMultiplayer()) return;
            int n = Game.Players().Count;
            // A roster change brings the send to within 2s but never pushes a sooner one back.
            if (n != _summaryPlayers) { _summaryPlayers = n; _summaryAt = Mathf.Min(_summaryAt, Time.unscaledTime + 2f); }
            if (Time.unscaledTime < _summaryAt) return;
            // The next send is scheduled before this one goes out, so the 60s cadence
            // holds whatever the send does.
            _summaryAt = Time.unscaledTime + 60f;
            string s = Account.Summary();
            _summarySent = s;
            Net.SendAccountSummary(s);
        }

        /// <summary>The starter kit and field kit are earned with this run's account: granted once,
        /// when there's a real player and a sane moment (not between level transitions).</summary>
        private void GiveStarterUnlocks(RunSave run)
        {
            // Runs once per run save, and only while in a level. The flag is set before any grant.
            if (run.starterGiven || !Game.InLevel()) return;
            run.starterGiven = true;
            if (Account.Active("starter_kit"))
            {
                // A fresh unseeded System.Random, so each grant rolls independently.
                var g = Gear.RollExact(new System.Random(), 1);
                g.freeValue = SalvageCalc.Gross(g);
                GiveGear(g, "Starter kit");
            }
            // Each perk is checked on its own, so any mix of the three can apply.
            if (Account.Active("field_kit")) AddParts(new[] { 3, 1, 0, 0 }, "Field kit");
            if (Account.Active("seed_money")) Net.SendStarterScrap(15);
            // Flags the store after run.starterGiven and the grants change it.
            _store.MarkDirty();
        }

        /// <summary>Mastery's cosmetic for one class: the full palette's hue turned a little over a
        /// tenth of the wheel, deterministic, so a mastered class is instantly told apart from all its
        /// unmastered twins in a lobby without a "that's a new skin" popup (v0.9.4).</summary>
        private string ThemeColorFor(ClassDef c)
        {
            // A null class gives an empty string.
            if (c == null) return "";
            // The shift needs all three: the setting on, the alt_colours unlock owned, and this
            // class mastered. Otherwise the class's own colour is returned.
            if (!(Account.Data.altColours && Account.Has("alt_colours") && Account.Mastered(c.id))) return c.color;
            Color.RGBToHSV(ParseColor(c.color), out float h, out float s, out float v);
            // Hue moves 0.12 of the wheel and wraps: 0.95 becomes 0.07. Saturation and value stay
            // the same, and the result is "#RRGGBB".
            return "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(Mathf.Repeat(h + 0.12f, 1f), s, v));
        }

        /// <summary>True when the Gold Frame unlock is owned and switched on.</summary>
        private bool GoldFrame => Account.Has("gold_frame") && Account.Data.goldFrame;

        /// <summary>The account tab: one button per page, the account summary line, then the
        /// selected page.</summary>
        private void DrawAccountTab(Rect area)
        {
            // Pages: what you've unlocked, what you've mastered, and how it reskins your stuff (v0.7.0)
            string[] pages = AccountPages;
            // Buttons are at most 220px wide, or a fifth of the width minus 32, with 8px between.
            // A 1032px area gives 200px.
            float pw = Mathf.Min(220f, (area.width - 32f) / 5f);
            for (int i = 0; i < pages.Length; i++)
                if (Btn(new Rect(area.x + i * (pw + 8f), area.y, pw, BtnH), (i == _accountPage ? "▸ " : "") + pages[i], true))
                { _accountPage = i; _accountScroll = Vector2.zero; } // the other page has its own runway: top, not here

            float y = area.y + BtnH + 8f;
            // With account progress on, shows mastery, unlocks, levels, difficulty tier, active
            // mods and the payout multiplier. Otherwise it shows a notice that nothing is earned
            // on this host.
            string sum = Account.Enabled
                ? string.Format("Mastered {0}/{1}   ·   Unlocks {2}/{3}   ·   Levels finished {4}   ·   {5}   ·   Payout tier: {6}{7} (x{8:0.##})",
                                Account.MasteredCount, Plugin.Db.Classes.Count,
                                Account.Data.unlocks.Count, Account.Unlocks.Count, Account.Counter("levels"),
                                DifficultyPresets.Label, Difficulty.Tier,
                                Difficulty.ActiveMods().Count > 0 ? " + " + string.Join(", ", Difficulty.ActiveMods()) : "",
                                Difficulty.Payout())
                : "<color=#ffcc66>Account progress is off on this host: nothing is earned in this lobby (your account is kept).</color>";
            // The summary is measured at full width so a wrapped line pushes the page down instead
            // of overlapping it.
            float sh = TextH(sum, _small, area.width);
            Label(new Rect(area.x, y, area.width, sh + 2f), sum, _small);
            y += sh + 8f;
            var bodyR = new Rect(area.x, y, area.width, area.yMax - y);
            // Sets the default detail text every draw, before the page is drawn.
            ShowDetail(TabDetail("Point at something", "An unlock or a class's mastery shows in full here."));
            // Pages 0 to 3 are matched by index. Any other value falls through to the ascension
            // page.
            if (_accountPage == 0) { DrawUnlocks(bodyR); return; }
            if (_accountPage == 1) { DrawMastery(bodyR); return; }
            if (_accountPage == 2) { DrawStyle(bodyR); return; }
            if (_accountPage == 3) { DrawRunsPage(bodyR); return; }
            DrawAscensionPage(bodyR);
        }

        /// <summary>Selects the runs page: the Settings tab's hand-off, so a player who notices
        /// something off goes straight to what it's about (e43).</summary>
        public void ShowRunsPage()
        {
            // Index 3 is the runs page in DrawAccountTab. The scroll is reset so the page opens at
            // its top.
            _accountPage = 3;
            _accountScroll = Vector2.zero;
        }
    }
}
