/*
 * Draws three parts of the mod's IMGUI overlay: a timed highlights card, a radial ability ring
 * built from cached procedural textures, and the account tab with its unlock list. It also handles
 * unlock and mastery announcements, account summary sends in multiplayer and the one-time starter
 * grants for a run. The card fades using _cardShownAt and _cardUntil, and its prompt string is
 * cached under a binding key. The ring keeps _ringWasReady and _ringLastCharges between repaints
 * to detect the moment it becomes ready. SendAccountSummarySoon and TickAccountSummary share
 * _summaryAt, and ShowRunsPage and DrawAccountTab share _accountPage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lays the card out top-down: title, one row per entry, a time bar, then the prompt. It
        /// sizes itself from the styles' line heights and clips rows that would run into the bar
        /// area.
        /// </summary>
        private void DrawHighlightsCard(float vw, float vh)
        {
            // Draws only during Repaint, so the layout pass and input events never paint the card.
            if (_card == null || Event.current.type != EventType.Repaint)
                return;
            float now = Time.unscaledTime;
            // Alpha is the smaller of a 0.25s fade-in and a 0.6s fade-out, or a flat 1 with
            // reduced effects. Shown at 10.0 and due at 20.0: at 10.1 the fade-in gives 0.4, and
            // at 19.7 the fade-out gives 0.5.
            float a = Plugin.Cfg.ReducedEffects.Value
                ? 1f
                : Mathf.Clamp01(Mathf.Min((now - _cardShownAt) / 0.25f, (_cardUntil - now) / 0.6f));
            if (a <= 0f)
                return;

            // The key holds the device, the bound button or key and the font scale, so the prompt
            // text is rebuilt only when one of them changes.
            string hk = (Pad.Connected ? "pad" + Pad.Kind + Plugin.Cfg.PadHighlightsButton.Value : "kb" +
                Plugin.Cfg.HighlightsKey.Value.ToString()) + _fontMul;
            if (hk != _cardPromptKey)
            {
                _cardPromptKey = hk;
                string hh = Pad.Connected
                    ? PadLabel(Plugin.Cfg.PadHighlightsButton.Value, Pad.Kind)
                    : KeyLabel(Plugin.Cfg.HighlightsKey.Value);
                _cardPrompt = "[" + hh + "] hide  ·  hold [" + hh + "] to keep it up";
            }
            // Width is capped so the card does not balloon.
            const float Pad0 = PadIn * 1f;
            // Example: with _fontMul 1.2 the width is 720, and on a 640-wide view it is cut to 608
            // to leave 16px each side.
            float cw = 600f * _fontMul;
            cw = Mathf.Min(cw, vw - 32f);
            // Row height from the LINES THE ROW CONTAINS, not a fixed orb multiple.
            // Title line + stats line + a few px of breathing room.
            float rowH = LineH(_bodyB) + LineH(_smallLine) + 8f;
            float titleH = LineH(_h2Center) + PromptGapTight;
            float hintH = LineH(_smallCenter) + 14f;
            // The height is the sum of title, rows, hint and padding. Below, the top is 12% of the
            // view clamped to 40..120 (1080 high gives 129.6, so 120), and the height is capped at
            // 70% of the view.
            float ch = titleH + _card.Count * rowH + hintH + Pad0;
            Rect card = new Rect((vw - cw) / 2f, Mathf.Clamp(vh * 0.12f, 40f, 120f), cw,
                Mathf.Min(ch, vh * 0.7f));

            // The caller's GUI.color is saved here and put back at the end, because every draw
            // below tints through it.
            Color oldC = GUI.color;
            Color panelCol = ClassTheme.Cur.Panel;
            GUI.color = new Color(1f, 1f, 1f, 0.94f * a);
            GUI.DrawTexture(card, _texPanel);
            // The accent frame covers the top and both sides only.
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, 1f * a);
            GUI.DrawTexture(new Rect(card.x, card.y, card.width, 3f), _texWhite);
            GUI.DrawTexture(new Rect(card.x, card.y, 2f, card.height), _texWhite);
            GUI.DrawTexture(new Rect(card.xMax - 2f, card.y, 2f, card.height), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);

            ShadowLabel(new Rect(card.x, card.y + 6f, card.width, titleH), "HIGHLIGHTS", _h2Center,
                ClassTheme.Readable(Accent, panelCol, 3f), 2f);
            // ty is the running top of the next row.
            float ty = card.y + titleH + 2f;
            // Each row draws a coloured orb of THAT pick's class colour, so the eye finds
            // who did what without reading.
            float orb = rowH - PromptGapTight;
            foreach (var e in _card)
            {
                // An empty class id skips the lookup, so the row falls back to TextMain for its
                // colour and "?" for its tag.
                ClassDef rc = e.Cls != "" ? Plugin.Db.Get(e.Cls) : null;
                Color cc = rc != null ? ParseColor(rc.color) : TextMain;
                Color readable = ClassTheme.Readable(cc, panelCol, 4.5f);
                Rect orbR = new Rect(card.x + Pad0, ty + 4f, orb, orb);
                // The orb is a fill at 35% of the class colour with a 2px border in the full
                // colour.
                GUI.color = new Color(cc.r * 0.35f, cc.g * 0.35f, cc.b * 0.35f, 0.95f * a);
                GUI.DrawTexture(orbR, _texWhite);
                GUI.color = new Color(cc.r, cc.g, cc.b, 1f * a);
                GUI.DrawTexture(new Rect(orbR.x, orbR.y, orbR.width, 2f), _texWhite);
                GUI.DrawTexture(new Rect(orbR.x, orbR.yMax - 2f, orbR.width, 2f), _texWhite);
                GUI.DrawTexture(new Rect(orbR.x, orbR.y, 2f, orbR.height), _texWhite);
                GUI.DrawTexture(new Rect(orbR.xMax - 2f, orbR.y, 2f, orbR.height), _texWhite);
                GUI.color = new Color(1f, 1f, 1f, a);
                // The tag is the first two letters of the class name in upper case, or one letter
                // when the name is that short.
                string tag = rc != null
                    ? rc.name.Substring(0, Mathf.Min(2, rc.name.Length)).ToUpperInvariant()
                    : "?";
                // The tag is centred vertically in the orb, and its colour is picked against the
                // same darkened fill drawn beneath it.
                ShadowLabel(new Rect(orbR.x, orbR.y + (orbR.height - LineH(_bodyB)) / 2f, orbR.width,
                    LineH(_bodyB)), tag, _bodyCenterB,
                    ClassTheme.OnFill(new Color(cc.r * 0.35f, cc.g * 0.35f, cc.b * 0.35f)), 1f);
                float tx = orbR.xMax + 8f;
                // rw is the text column width, from 8px right of the orb to the card's inner
                // padding.
                float rw = card.xMax - Pad0 - tx;
                ShadowLabel(new Rect(tx, ty + 2f, rw, LineH(_bodyB)), e.Title.ToUpperInvariant(), _bodyB,
                    ClassTheme.Readable(AccentSoft, panelCol, 4.5f), 2f);
                string who = rc != null ? e.Who + "  (" + rc.name + ")" : e.Who;
                // Left label gets the column's share; the right one takes the rest.
                float leftW = rw * 0.45f;
                ShadowLabel(new Rect(tx, ty + 2f + LineH(_bodyB), leftW, LineH(_smallLine)), who, _smallLine,
                    readable, 2f);
                ShadowLabel(new Rect(tx + leftW, ty + 2f + LineH(_bodyB), rw - leftW, LineH(_smallLine)),
                    e.Detail, _smallRight,
                    ClassTheme.Readable(TextSecondary, panelCol, 4.5f), 2f);
                ty += rowH;
                // The check runs after the row is drawn, so the first row always appears. Example:
                // yMax 500, hintH 40, rowH 50 and ty 420 gives 470 > 460, so the loop stops.
                if (ty + rowH > card.yMax - hintH)
                    break;   // never let a lobby this big run off the card
            }
            // Remaining-time bar under the rows.
            float rem = _cardPaused ? 1f : Mathf.Clamp01((_cardUntil - now) / Mathf.Max(0.1f, _cardSecs));
            // The bar sits at the top of the hint strip, inset by the padding on both sides.
            Rect bar = new Rect(card.x + Pad0, card.yMax - hintH + 2f, card.width - Pad0 * 2f, 4f);
            GUI.color = new Color(0f, 0f, 0f, 0.5f * a);
            GUI.DrawTexture(bar, _texWhite);
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, 1f * a);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * rem, bar.height), _texWhite);
            GUI.color = new Color(1f, 1f, 1f, a);
            ShadowLabel(new Rect(card.x, bar.yMax + 2f, card.width, LineH(_smallCenter)), _cardPrompt,
                _smallCenter, ClassTheme.Readable(TextMuted, panelCol, 4.5f), 2f);
            // Puts back the colour saved at the start.
            GUI.color = oldC;
        }

        // ---------- radial slot ring ----------
        // Cached sweep textures: an arc of N of the ring's steps, growing clockwise
        // from the top the way a cooldown clock does.
        private static Texture2D Arc(int steps)
        {
            // Steps are clamped so the cache holds at most ArcSteps+1 textures. A destroyed
            // texture compares equal to null under Unity's rules, so it is rebuilt.
            steps = Mathf.Clamp(steps, 0, ArcSteps);
            if (ArcTex.TryGetValue(steps, out Texture2D have) && have != null)
                return have;
            // HideAndDontSave keeps the generated texture out of the hierarchy and out of scene
            // unloading. Clamp stops edge pixels wrapping.
            var t = new Texture2D(RingTexSize, RingTexSize, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[RingTexSize * RingTexSize];
            // c is the pixel centre. The band runs from RingInner of the size out to half the
            // size.
            float c = (RingTexSize - 1) / 2f;
            float outerR = 0.5f * RingTexSize;
            float innerR = RingInner * RingTexSize;
            float arc = (steps / (float)ArcSteps) * Mathf.PI * 2f;
            for (int y = 0; y < RingTexSize; y++)
            {
                for (int x = 0; x < RingTexSize; x++)
                {
                    float dx = x - c;
                    float dy = y - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Soft 1px edges both sides (no hard ring artefact).
                    float ringA = Mathf.Clamp01(outerR - r) * Mathf.Clamp01(r - innerR);
                    // Clockwise from 12 o'clock, antialiased by the same distance trick.
                    float ang = Mathf.Atan2(dx, dy);   // 0 at top, + clockwise
                    // Wraps the angle into 0..2π so it can be compared with the swept arc
                    // directly.
                    if (ang < 0f)
                        ang += Mathf.PI * 2f;
                    // The angular distance is multiplied by the radius to turn it into roughly a
                    // pixel distance. At r = 50, a pixel 0.01 rad inside the edge gets 0.5.
                    float sweepA = Mathf.Clamp01((arc - ang) * r);
                    // A full ring ignores the sweep so no seam shows where the angle wraps. Zero
                    // steps gives arc 0 and a fully transparent texture.
                    byte a = (byte)(255f * Mathf.Clamp01(ringA * (steps >= ArcSteps ? 1f : sweepA)));
                    px[y * RingTexSize + x] = new Color32(255, 255, 255, a);
                }
            }
            t.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU-side pixel copy. The pixels are never read
            // back.
            t.Apply(false, true);
            // Cached under the clamped step count, the same key used in the lookup above.
            ArcTex[steps] = t;
            return t;
        }

        /// <summary>
        /// A filled circle one third of the texture size in radius, with a 1px soft edge. It is
        /// built once and backs the ring's disc and both chips.
        /// </summary>
        private static Texture2D Disc()
        {
            if (_discTex != null)
                return _discTex;
            var t = new Texture2D(RingTexSize, RingTexSize, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[RingTexSize * RingTexSize];
            float c = (RingTexSize - 1) / 2f;
            float r0 = 0.33f * RingTexSize;
            for (int y = 0; y < RingTexSize; y++)
                for (int x = 0; x < RingTexSize; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    px[y * RingTexSize + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(r0 - d)));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return _discTex = t;
        }

        /// <summary>
        /// A 64px radial glow whose alpha falls as the square of distance. Halfway out, f is 0.25,
        /// giving alpha 63.
        /// </summary>
        private static Texture2D Glow()
        {
            if (_glowTex != null)
                return _glowTex;
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[S * S];
            float c = (S - 1) / 2f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float f = Mathf.Clamp01(1f - d);
                    f = f * f;   // soft falloff, strongest at the centre
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(255f * f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return _glowTex = t;
        }

        /// <summary>
        /// Turns a fraction of a full turn into a cached arc texture, rotated so it starts at
        /// startFrac.
        /// </summary>
        private void DrawArc(Rect r, float startFrac, float frac, Color col)
        {
            if (frac <= 0.001f || Event.current.type != EventType.Repaint)
                return;
            // Rounding picks the nearest cached step, and the minimum of 1 keeps a small positive
            // fraction visible.
            int steps = Mathf.Clamp(Mathf.RoundToInt(frac * ArcSteps), 1, ArcSteps);
            Texture2D tex = Arc(steps);
            Matrix4x4 oldM = GUI.matrix;
            Color oldC = GUI.color;
            // The rotation is about the rect centre in degrees, so 0.25 starts the arc a quarter
            // turn round. The matrix is restored afterwards so later draws are not rotated.
            if (startFrac > 0.0001f)
                GUIUtility.RotateAroundPivot(startFrac * 360f, r.center);
            // The colour's alpha is multiplied by the current GUI alpha, so an outer fade still
            // applies.
            GUI.color = new Color(col.r, col.g, col.b, col.a * oldC.a);
            GUI.DrawTexture(r, tex);
            GUI.matrix = oldM;
            GUI.color = oldC;
        }

        private void DrawTex(Rect r, Texture2D tex, Color col)
        {
            Color oldC = GUI.color;
            // Same alpha multiplication as DrawArc, so nested fades combine.
            GUI.color = new Color(col.r, col.g, col.b, col.a * oldC.a);
            GUI.DrawTexture(r, tex);
            GUI.color = oldC;
        }

        // Whole seconds until the last three, then one decimal.
        // Cached by key so the string is only rebuilt when the shown value changes.
        private string RingTime(float left)
        {
            // Below 3s the key is negative tenths of a second, and above it whole seconds. 2.43
            // gives -25 and shows "2.5", while 7.2 gives 8 and shows "8".
            int key = left < 3f
                ? -Mathf.CeilToInt(left * 10f)
                : Mathf.CeilToInt(left);
            if (key == _ringTimeKey)
                return _ringTimeText;
            _ringTimeKey = key;
            _ringTimeText = key < 0
                ? (-key / 10f).ToString("0.0", CultureInfo.InvariantCulture)
                : key.ToString();
            return _ringTimeText;
        }

        private void CenterText(Rect r, string text, Color col, float sizeFrac)
        {
            // A sizeFrac of zero or less picks the size from the text length: 4 or more chars use
            // 0.28, 3 use 0.33 and shorter text uses 0.42. At height 64, "2.5" gets 21.
            float frac = sizeFrac > 0f
                ? sizeFrac
                : (text.Length >= 4 ? 0.28f : (text.Length == 3 ? 0.33f : 0.42f));
            int size = Mathf.Max(8, Mathf.RoundToInt(r.height * frac));
            // The style is cached and rebuilt only when the size changes, not once per frame.
            if (_ringNum == null || _ringNumSize != size)
            {
                _ringNum = new GUIStyle(_smallCenter)
                {
                    fontSize = size,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Overflow   // numbers never clip
                };
                _ringNumSize = size;
            }
            // The text is placed in the middle 70% of the rect. Overflow clipping lets wide digits
            // spill past it.
            Rect t = new Rect(r.x + r.width * 0.15f, r.y + r.height * 0.15f, r.width * 0.7f, r.height * 0.7f);
            ShadowLabel(t, text, _ringNum, col, 1f);
        }

        // A tick drawn as two thick bars at the ring's centre.
        private void DrawCheck(Rect r, Color col)
        {
            // The stroke thickness is 9% of the width, at least 2px. Both arms are rotated about
            // their own left-middle point.
            float s = r.width;
            float th = Mathf.Max(2f, s * 0.09f);
            Vector2 c = r.center;
            Matrix4x4 oldM = GUI.matrix;
            Rect l = new Rect(c.x - s * 0.2f, c.y + s * 0.02f, s * 0.17f, th);
            GUIUtility.RotateAroundPivot(45f, new Vector2(l.x, l.y + th / 2f));
            Fill(l, col);
            // The matrix is restored between arms so the second rotation does not stack on the
            // first.
            GUI.matrix = oldM;
            Rect sh = new Rect(c.x - s * 0.09f, c.y + s * 0.13f, s * 0.32f, th);
            GUIUtility.RotateAroundPivot(-50f, new Vector2(sh.x, sh.y + th / 2f));
            Fill(sh, col);
            GUI.matrix = oldM;
        }

        /// <summary>
        /// Draws one ability as a disc split into charge segments, with a buff countdown, a
        /// cooldown sweep, a centre readout and corner chips. Buff and cooldown use Time.time,
        /// while pulses use the passed now.
        /// </summary>
        private void DrawAbilityRing(Rect r, HcData d, bool reduced, float now)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            Color col = d.ColText;
            float t = Time.time;
            // max is at least 1, which keeps seg = 1/max finite. charges is clamped into 0..max.
            int max = Mathf.Max(1, d.MaxCh);
            int charges = Mathf.Clamp(Charges, 0, max);
            bool locked = d.Locked;
            bool buffing = !locked && _buffEnd > t && d.BuffTotal > 0.05f;
            float left = Mathf.Max(0f, _cooldownEnd - t);
            bool ready = !locked && !buffing && charges > 0;

            // "It just turned on" bookkeeping: records the time of each transition
            // (ready, or a charge gained) rather than a per-frame flag.
            if ((ready && !_ringWasReady) || (charges > _ringLastCharges && _ringLastCharges >= 0 && !locked))
            {
                _ringReadyPulse = now;
                if (Plugin.Cfg.AbilityReadySound.Value && _ringLastCharges >= 0)
                    MenuSound(UiSound.Tick);
            }
            // Stored every repaint so the next call compares against this frame.
            _ringWasReady = ready;
            _ringLastCharges = charges;

            Color ghost = new Color(0.5f, 0.52f, 0.56f);
            Color brightRing = Color.Lerp(col, Color.white, 0.45f);

            // Pulse strength, fading out over 0.7s after a transition.
            float rp = reduced ? 0f : Mathf.Clamp01(1f - (now - _ringReadyPulse) / 0.7f);

            // Ready glow behind the ring, brighter and larger while the pulse runs.
            if (ready && !reduced)
            {
                float wash = 0.28f + 0.35f * rp;
                // The glow stays centred and grows from 1.6x the ring size to 2.0x at full pulse.
                Rect grow = new Rect(r.x - r.width * (0.3f + 0.2f * rp),
                    r.y - r.height * (0.3f + 0.2f * rp),
                    r.width * (1.6f + 0.4f * rp),
                    r.height * (1.6f + 0.4f * rp));
                DrawTex(grow, Glow(), new Color(col.r, col.g, col.b, wash));
            }

            // Background disc and the dim segments.
            DrawTex(r, Disc(), locked ? new Color(0.22f, 0.23f, 0.25f, 0.95f) : new Color(0.06f, 0.07f, 0.08f, 0.92f));
            // A gap of 0.035 turn appears only with multiple charges. With max 3, seg is 0.333 and
            // segDraw is 0.298, and segments start at 0.0175, 0.351 and 0.684.
            float gap = max > 1 ? 0.035f : 0f;
            float seg = 1f / max;
            float segDraw = seg - gap;
            Color dimSeg = locked ? new Color(0.4f, 0.41f, 0.44f, 0.5f) : new Color(1f, 1f, 1f, 0.16f);
            for (int i = 0; i < max; i++)
                DrawArc(r, (i * seg) + gap / 2f, segDraw, dimSeg);

            if (!locked)
            {
                if (buffing)
                {
                    // While buffing, a ring in the class colour counts down.
                    float frac = Mathf.Clamp01((_buffEnd - t) / d.BuffTotal);
                    DrawArc(r, 0f, frac, brightRing);
                }
                else
                {
                    // Buff done: each charge is one segment. The incoming
                    // charge's segment sweeps up over its cooldown.
                    Color litSeg = Color.Lerp(col, Color.white, 0.6f * rp);
                    for (int i = 0; i < charges; i++)
                        DrawArc(r, (i * seg) + gap / 2f, segDraw, litSeg);
                    if (charges < max && left > 0f && d.CdTotal > 0f)
                    {
                        // Example: CdTotal 10 and 4s left gives 0.6 of the next segment swept.
                        float cdFrac = Mathf.Clamp01(1f - left / d.CdTotal);
                        DrawArc(r, (charges * seg) + gap / 2f, segDraw * cdFrac,
                            new Color(col.r, col.g, col.b, 0.85f));
                    }
                }
            }

            // The readout: a cross when locked, buff or cooldown seconds while
            // something decays, a tick when ready.
            bool showSec = Plugin.Cfg.AbilityRingSeconds.Value;
            // Whichever timer is running feeds the readout. A locked ability has none.
            float decaying = locked
                ? 0f
                : (buffing ? Mathf.Max(0f, _buffEnd - t) : (charges < max && left > 0f ? left : 0f));
            // Checked in order: cross, seconds, tick. With the seconds option off while something
            // decays, the centre is left empty.
            if (locked)
                CenterText(r, "✖", ghost, 0.42f);
            else if (decaying > 0.05f && showSec)
                CenterText(r, RingTime(decaying),
                    buffing ? brightRing : TextMain,
                    0f);
            else if (ready && decaying <= 0.05f)
                DrawCheck(r, Color.Lerp(col, Color.white, 0.35f));

            // Charge count: a class-tinted chip off the corner.
            // This is the number that tells you you have spare casts.
            float chip = Mathf.Max(12f * _fontMul, r.width * 0.42f);
            if (max > 1 && !locked)
            {
                // The count badge overlaps the bottom-right edge and is shown only with more than
                // one charge.
                Rect badge = new Rect(r.xMax - chip * 0.62f, r.yMax - chip * 0.62f, chip * 0.85f, chip * 0.85f);
                DrawTex(badge, Disc(), charges > 0 ? col : new Color(0.3f, 0.3f, 0.32f));
                ShadowLabel(new Rect(badge.x, badge.y + (badge.height - LineH(_smallCenter)) / 2f, badge.width,
                        LineH(_smallCenter)), charges.ToString(), _smallCenter,
                    charges > 0 ? ClassTheme.Readable(Color.black, col, 4.5f) : TextMain, 0f);
            }
            // Copied-ability cue, top corner.
            if (d.CopyInitial != "")
            {
                Rect mark = new Rect(r.x - chip * 0.3f, r.y - chip * 0.3f, chip, chip);
                DrawTex(mark, Disc(), d.CopyCol);
                ShadowLabel(new Rect(mark.x, mark.y + (mark.height - LineH(_smallCenter)) / 2f, mark.width,
                        LineH(_smallCenter)), d.CopyInitial, _smallCenter,
                    ClassTheme.Readable(Color.black, d.CopyCol, 4.5f), 0f);
            }
        }

        public void OnUnlockEarned(UnlockDef u)
        {
            // Returns without any popup while a level is loading.
            if (Game.InLevel() && Game.IsLoading())
                return;
            // The last argument "unlock:" plus the id is a per-unlock key passed to Notify.
            Notify(PopupKind.Level, "Unlocked: " + u.name + " - " + u.gives, new Color(1f, 0.82f, 0.35f), "unlock:" + u.id);
            Banner("UNLOCKED: " + u.name.ToUpperInvariant(), new Color(1f, 0.82f, 0.35f), 4f);
            MenuSound(UiSound.Confirm);
            // The account summary is sent soon after so other players see the new unlock.
            SendAccountSummarySoon();
        }

        // --- achievements ---
        // Announces a mastered class through the shared Notify queue and a banner.
        public void OnMastered(string cls)
        {
            ClassDef c = Plugin.Db.Get(cls);
            // An unknown class id returns silently.
            if (c == null)
                return;
            Notify(PopupKind.Level, "★ " + c.name + " mastered! Its alternate passive and prestige tree unlock on your next run.",
                ParseColor(c.color), "mastery:" + cls);
            Banner("★ " + c.name.ToUpperInvariant() + " MASTERED", ParseColor(c.color), 5f);
            MenuSound(UiSound.Confirm);
        }

        public void SendAccountSummarySoon()
        {
            // Schedules a summary send about a second from now.
            _summaryAt = Time.unscaledTime + 1f;
        }

        // In multiplayer, sends the account summary when due: sooner after a player
        // joins or leaves, and again every minute after that.
        private void TickAccountSummary()
        {
            if (!Game.IsMultiplayer())
                return;
            int n = Game.Players().Count;
            if (n != _summaryPlayers)
            {
                _summaryPlayers = n;
                // Min keeps an earlier due time. A player count change pulls the send to within
                // 2s.
                _summaryAt = Mathf.Min(_summaryAt, Time.unscaledTime + 2f);
            }
            if (Time.unscaledTime < _summaryAt)
                return;
            // After sending, the next send is set 60s out unless a join, leave or
            // SendAccountSummarySoon moves it.
            _summaryAt = Time.unscaledTime + 60f;
            string summary = Account.Summary();
            _summarySent = summary;
            Net.SendAccountSummary(summary);
        }

        // Hands out the active starter unlocks once per run, when in a level.
        private void GiveStarterUnlocks(RunSave run)
        {
            // Does nothing outside a level or if this run already received its starter unlocks.
            if (run.starterGiven || !Game.InLevel())
                return;
            // The flag is set before any grant, and MarkDirty at the end saves it with the run.
            run.starterGiven = true;
            if (Account.Active("starter_kit"))
            {
                // An unseeded System.Random takes its seed from the clock, so each run rolls a
                // different kit.
                GearItem kit = Gear.RollExact(new System.Random(), 1, null, true);
                kit.freeValue = SalvageCalc.Gross(kit);
                GiveGear(kit, "Starter kit");
            }
            if (Account.Active("field_kit"))
                AddParts(new[] { 3, 1, 0, 0 }, "Field kit");
            if (Account.Active("seed_money"))
                Net.SendStarterScrap(15);
            _store.MarkDirty();
        }

        // With alt colours unlocked and switched on, a mastered class takes its own
        // hue rotated a fixed step; otherwise its plain class colour.
        private string ThemeColorFor(ClassDef c)
        {
            if (c == null)
                return "";
            if (!Account.Data.altColours || !Account.Has("alt_colours") || !Account.Mastered(c.id))
                return c.color;
            // Example: hue 0.95 + 0.12 wraps to 0.07 via Repeat. Saturation and value are kept.
            Color.RGBToHSV(ParseColor(c.color), out float h, out float s, out float val);
            return "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(Mathf.Repeat(h + 0.12f, 1f), s, val));
        }

        // The gold frame shows when it is unlocked and switched on.
        private bool GoldFrame
        {
            get { return Account.Has("gold_frame") && Account.Data.goldFrame; }
        }

        private void DrawAccountTab(Rect area)
        {
            string[] names = AccountPages;
            // Button width assumes five tabs, capped at 220px.
            float aw = Mathf.Min(220f, (area.width - 32f) / 5f);
            for (int i = 0; i < names.Length; i++)
                if (Btn(new Rect(area.x + i * (aw + 8f), area.y, aw, BtnH), (i == _accountPage ? "▸ " : "") + names[i], true))
                {
                    // A new page starts scrolled to the top.
                    _accountPage = i;
                    _accountScroll = Vector2.zero;
                }
            float ay = area.y + BtnH + 8f;
            string summary = Account.Enabled
                ? string.Format(
                    "Mastered {0}/{1}   ·   Unlocks {2}/{3}   ·   Levels finished {4}   ·   {5}   ·   Payout tier: {6}{7} (x{8:0.##})",
                    Account.MasteredCount, Plugin.Db.Classes.Count, Account.Data.unlocks.Count, Account.Unlocks.Count,
                    Account.Counter("levels"), DifficultyPresets.Label, Difficulty.Tier,
                    Difficulty.ActiveMods().Count > 0 ? " + " + string.Join(", ", Difficulty.ActiveMods()) : "",
                    Difficulty.Payout(false))
                : "<color=#ffcc66>Account progress is off on this host: nothing is earned in this lobby (your account is kept).</color>";
            float ah = TextH(summary, _small, area.width);
            Label(new Rect(area.x, ay, area.width, ah + 2f), summary, _small);
            ay += ah + 8f;
            Rect body = new Rect(area.x, ay, area.width, area.yMax - ay);
            // Default detail text while nothing is pointed at.
            ShowDetail(TabDetail("Point at something", "An unlock or a class's mastery shows in full here."));
            // Pages 0 to 3 are fixed, and any other index falls through to the ascension page.
            if (_accountPage == 0)
            {
                DrawUnlocks(body);
                return;
            }
            if (_accountPage == 1)
            {
                DrawMastery(body);
                return;
            }
            if (_accountPage == 2)
            {
                DrawStyle(body);
                return;
            }
            if (_accountPage == 3)
            {
                DrawRunsPage(body);
                return;
            }
            DrawAscensionPage(body);
        }

        public void ShowRunsPage()
        {
            // Opens the runs page directly and resets scrolling, as the tab button does.
            _accountPage = 3;
            _accountScroll = Vector2.zero;
        }

        private void DrawUnlocks(Rect area)
        {
            string[] filters = new[] { "All", "Earned", "Not yet" };
            float fw = Mathf.Min(160f, (area.width - 16f) / 3f);
            for (int i = 0; i < 3; i++)
                if (Btn(new Rect(area.x + i * (fw + 8f), area.y, fw, BtnH), (i == _unlockFilter ? "▸ " : "") + filters[i], true))
                    _unlockFilter = i;
            float ly = area.y + BtnH + 8f;
            // The list is shown in the unlock file's own order, filtered.
            var shown = new List<UnlockDef>();
            // Filter 1 keeps earned unlocks, 2 keeps unearned ones and 0 keeps all.
            foreach (UnlockDef u in Account.Unlocks)
            {
                bool done = Account.Has(u.id);
                if (_unlockFilter == 1 && !done) continue;
                if (_unlockFilter == 2 && done) continue;
                shown.Add(u);
            }
            // Two columns above 900px. rows rounds up, so 5 unlocks in 2 columns make 3 rows.
            int cols = area.width > 900f ? 2 : 1;
            float cw = (area.width - 24f - (cols - 1) * 8f) / cols;
            // Card height from the fonts' own line heights.
            float rh = 24f + LineH(_bodyB) + 2f * LineH(_small) + 14f;
            int rows = (shown.Count + cols - 1) / cols;
            Rect view = new Rect(area.x, ly, area.width, area.yMax - ly);
            // The content is at least the view height, and BeginScroll receives 11 as an id.
            _accountScroll = BeginScroll(11, view, _accountScroll,
                new Rect(0f, 0f, area.width - 24f, Mathf.Max(view.height - 2f, rows * (rh + 8f))));
            for (int idx = 0; idx < shown.Count; idx++)
            {
                UnlockDef u = shown[idx];
                Rect r = new Rect((idx % cols) * (cw + 8f), (idx / cols) * (rh + 8f), cw, rh);
                bool have = Account.Has(u.id);
                bool hover = Hover(r);
                // The number folds earned state and counter into one value: counter 7 gives 14
                // unearned and 15 earned.
                if (DetailHit(r, u.id, (have ? 1 : 0) + Account.Value(u.counter) * 2))
                {
                    DetailInfo d = _tabDetail;
                    d.Type = "Unlock" + (u.kind != "" ? " · " + u.kind : "");
                    d.Name = u.name;
                    d.Status.Add(have ? (UiStatus.Maxed, "Earned") : (UiStatus.Locked, "Not yet"));
                    d.Now = u.gives;
                    // Progress is capped at the target so the readout never goes past it.
                    int have_p = Mathf.Min(Account.Value(u.counter), u.target);
                    d.Needs = have
                        ? "Earned " + Account.EarnedAt(u.id) + "."
                        : string.Format("{0}: {1:N0}/{2:N0}.", u.how, have_p, u.target);
                }
                Box(r, have, hover, !have);
                Color gold = new Color(1f, 0.82f, 0.35f);
                ShadowLabel(new Rect(r.x + 12f, r.y + 10f, r.width - 24f, LineH(_bodyB) + 2f),
                    (have ? "★ " : "") + u.name.ToUpperInvariant(), _bodyB, have ? gold : TextMuted, 2f);
                Label(new Rect(r.x + 12f, r.y + 12f + LineH(_bodyB), r.width - 24f, LineH(_small) + 2f), u.gives, _small);
                int p = Mathf.Min(Account.Value(u.counter), u.target);
                string line = have
                    ? "<color=#8cf2bf>Earned " + Account.EarnedAt(u.id) + "</color>"
                    : string.Format("<color=#9a9ca0>{0}: {1:N0}/{2:N0}</color>", u.how, p, u.target);
                Label(new Rect(r.x + 12f, r.y + 12f + LineH(_bodyB) + LineH(_small), r.width - 24f, LineH(_small) + 2f), line, _small);
                if (!have)
                    Bar(new Rect(r.x + 12f, r.yMax - 8f, r.width - 24f, 4f),
                        u.target > 0 ? p / (float)u.target : 0f, Accent);
            }
            EndScroll();
        }
    }
}
