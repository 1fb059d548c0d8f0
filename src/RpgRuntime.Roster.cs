/*
 * Draws the lobby class roster, the held-key team panel and floating teammate tags with IMGUI, and
 * formats tab labels plus attribute, perk and shop text. Roster and team lines are cached and
 * rebuilt only when Roster.Version, the font multiplier or the sort setting changes. Each frame
 * those cached lines are laid out in one or two columns sized to the viewport. Panels avoid the
 * game's own Canvas text: CollectVanillaRects gathers screen rects of native text, and RosterX and
 * SafeTop move panels left or down past them, rescanning at most every half second. Nameplates
 * keep per-actor text and line-of-sight results in _plates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
namespace RepoRPG
{
    // Everything the player can interact with lives here: HUD, the RPG window, vote dialogs,
    // trades, class pickers.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // --- IMGUI --------------------------------------------------------------
        private void BuildRosterLines()
        {
            // Stamps the roster version and font multiplier so DrawLobbyRoster can tell when this
            // cached list is stale.
            _rosterFor = Roster.Version;
            _rosterMul = _fontMul;
            _rosterLines.Clear();
            _rosterSyn.Clear();
            // In single-player every row counts as the local player, so the "(you)" tag and Self
            // flag never depend on actor numbers there.
            int localA = ClassClaims.LocalActor, picked = 0;
            List<string> classes = new List<string>();
            foreach (Roster.Row r in Roster.Rows)
            {
                bool self = r.Actor == localA || !Game.IsMultiplayer();
                RosterLine line = new RosterLine { Name = r.Name + (self ? "  (you)" : ""), Self = self, Host = r.Host, Picked = r.Class != "", Choosing = r.Choosing };
                if (line.Picked)
                {
                    picked++;
                    // classes holds each picked class once; the synergy pass below only tests
                    // membership.
                    if (!classes.Contains(r.Class)) classes.Add(r.Class);
                    line.Icon = ClassReadable(r.Class);
                    line.Right = ClassName(r.Class) + (r.Level > 0 ? $"  Lv {r.Level}" : "");
                    line.RightCol = line.Icon;
                }
                else if (r.Choosing)
                {
                    line.Right = "Choosing..."; line.RightCol = Accent; line.Icon = Accent;
                }
                else
                {
                    line.Right = "No class yet"; line.RightCol = Neutral; line.Icon = Warn;
                }
                _rosterLines.Add(line);
            }
            // Rows without a class sort first, so players still choosing or unassigned sit on top;
            // ties fall back to case-insensitive name order.
            _rosterLines.Sort((a, b) => a.Picked != b.Picked ? (a.Picked ? 1 : -1) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _rosterHeader = $"CLASSES   {picked}/{Roster.Rows.Count} picked";
            int synergyCount = 0;
            // Only synergies whose two classes are both present and for which Synergies.Locked is
            // false are counted. The first four get a line and the rest collapse into one line, so
            // 6 matches give 4 lines plus "+2 more".
            foreach (SynergyDef s in Synergies.All)
            {
                if (!classes.Contains(s.a) || !classes.Contains(s.b) || Synergies.Locked(s)) continue;
                if (++synergyCount <= 4) _rosterSyn.Add($"Synergy: {ClassName(s.a)} + {ClassName(s.b)}");
            }
            if (synergyCount > 4) _rosterSyn.Add($"+{synergyCount - 4} more synergies");
        }
        private void DrawLobbyRoster(float vw, float vh)
        {
            if (!RosterVisible() || Roster.Rows.Count == 0) { _rosterSelfRect = Rect.zero; return; }
            // Rebuilds the cached lines when the roster version changed or the font multiplier
            // moved by more than 0.01.
            if (_rosterFor != Roster.Version || Mathf.Abs(_rosterMul - _fontMul) > 0.01f) BuildRosterLines();

            GUIStyle f = _smallLine;
            float lh = LineH(f) + 6 * _fontMul;
            float pad = PadIn;
            float colW = 320 * _fontMul;
            float headH = LineH(_hud) + 6f, synH = _rosterSyn.Count * (LineH(f) + 2) + (_rosterSyn.Count > 0 ? 6 : 0);
            int total = _rosterLines.Count;
            // Rows per column fit the list into 56% of the viewport height after header, synergy
            // lines and padding, never fewer than one. Example: vh 1000, headH 30, synH 0, pad 10,
            // lh 26 gives floor((560 - 30 - 20) / 26) = 19.
            int maxRows = Mathf.Max(1, Mathf.FloorToInt((vh * 0.56f - headH - synH - 2 * pad) / lh));
            // A second column appears when the list overflows one column.
            int cols = total > maxRows ? 2 : 1;
            int showing = Mathf.Min(total, maxRows * cols);
            // rows counts rows per column: 25 shown in 2 columns gives 13.
            int rows = Mathf.CeilToInt(showing / (float)cols);
            float wantW = Mathf.Min(vw * 0.48f, cols * colW + 2 * pad);
            float wantH = headH + rows * lh + synH + 2 * pad;
            // RosterX picks a horizontal spot at the panel's preferred height; the final y is then
            // pushed below overlays and game text by SafeTop.
            float x = RosterX(vw, vh, wantW, Mathf.Max(vh / 2f - wantH / 2f, vh * TopRightY), wantH);
            float y = Mathf.Max(vh / 2f - wantH / 2f, SafeTop(x, x + wantW, vw, vh, 18));
            // Caps y so the panel's bottom stays 8 px above the viewport bottom, unless that would
            // lift it above the TopRightY line.
            y = Mathf.Min(y, Mathf.Max(vh * TopRightY, vh - wantH - 8));
            Rect area = new Rect(x, y, wantW, wantH);

            // Painting happens only on Repaint, but the row rects below are computed on every
            // event so the MouseDown test uses the same geometry.
            if (Event.current.type == EventType.Repaint)
            {
                Fill(area, RosterBg);
                // The border takes the local player's class color at 0.85 alpha, or Neutral when
                // no class is chosen.
                Color mine = Current != null ? ClassReadable(Current.id) : Neutral;
                Border(area, new Color(mine.r, mine.g, mine.b, 0.85f));
                ShadowLabel(new Rect(area.x + pad, area.y + pad, wantW - 2 * pad, headH), _rosterHeader, _hud, TextMain);
            }

            // Two columns when the list is long so it still fits.
            _rosterSelfRect = Rect.zero;
            float colInner = (wantW - 2 * pad) / cols, dot = 10f * _fontMul;
            for (int i = 0; i < showing; i++)
            {
                RosterLine ln = _rosterLines[i];
                // Column-major placement: with rows = 13, index 15 lands in column 1, row 2.
                int col = cols == 1 ? 0 : i / rows, row = cols == 1 ? i : i % rows;
                // When rows are cut, the last visible slot becomes a count that includes itself:
                // 30 lines with 25 shown reads "+6 more".
                if (i == showing - 1 && showing < total) ln = new RosterLine { Name = $"+{total - showing + 1} more", Right = "", Icon = Neutral };
                Rect r = new Rect(area.x + pad + col * colInner, area.y + pad + headH + row * lh, colInner - 6, lh);
                // Records the local player's row for the click test below; it stays zero when that
                // row is not among those shown.
                if (ln.Self) _rosterSelfRect = r;
                if (Event.current.type == EventType.Repaint)
                {
                    if (ln.Self && r.Contains(Event.current.mousePosition)) Fill(r, new Color(1f, 1f, 1f, 0.08f));
                    Rect dr = new Rect(r.x, r.y + (lh - dot) / 2f, dot, dot);
                    // Picked and choosing rows get a colored square; players without a class get a
                    // "!" in Warn color instead.
                    if (ln.Picked || ln.Choosing) Fill(dr, ln.Icon);
                    else ShadowLabel(new Rect(dr.x - 2, r.y, dot + 6, lh), "!", f, Warn);
                    // The name width is capped at half the column so the class text on the right
                    // keeps room.
                    float nameW = Mathf.Min(colInner * 0.5f, TextW(ln.Name, f) + 4);
                    Color nc = ln.Picked || ln.Choosing ? TextMain : TextSecondary;
                    ShadowLabel(new Rect(dr.xMax + 6, r.y, nameW, lh), ln.Name, f, nc);
                    float rx = dr.xMax + 6 + nameW;
                    // A HOST tag shifts the class text right by the tag's measured width plus
                    // spacing.
                    if (ln.Host) { ShadowLabel(new Rect(rx + 4, r.y, 48 * _fontMul, lh), "HOST", f, Accent); rx += 4 + TextW("HOST", f) + 4; }
                    ShadowLabel(new Rect(rx + 6, r.y, r.xMax - rx - 6, lh), ln.Right, f, ln.RightCol);
                }
            }
            if (Event.current.type == EventType.Repaint)
            {
                // Synergy lines start just below the last row of the fuller column.
                float sy = area.y + pad + headH + rows * lh + 6;
                foreach (string syn in _rosterSyn) { ShadowLabel(new Rect(area.x + pad, sy, wantW - 2 * pad, LineH(f)), syn, f, Accent); sy += LineH(f) + 2; }
            }
            // Tap your row to open your class/status window. Consuming the click keeps it from
            // selecting the first option behind it on the same press.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && _rosterSelfRect.width > 0 && _rosterSelfRect.Contains(Event.current.mousePosition))
            {
                Event.current.Use();
                SetMenuOpen(true);
                // Tab and viewed class are reset only if _menuOpen is true after the call; the
                // viewed class keeps its previous value when the player has no class.
                if (_menuOpen) { _tab = 0; _viewClass = Current ?? _viewClass; }
            }
        }
        private float RosterX(float vw, float vh, float w, float y, float h)
        {
            // The first candidate is flush right with an S4 margin.
            float right = vw - w - S4;
            // Within half a second of the last search the cached x is reused, clamped so a wider
            // panel still fits on screen.
            if (Time.unscaledTime < _nextRosterAvoid && _rosterX >= 0) return Mathf.Min(_rosterX, right);
            _nextRosterAvoid = Time.unscaledTime + 0.5f;
            CollectVanillaRects();
            float x = right;
            // Steps left by S4 at most 40 times and never past 40% of the viewport width, taking
            // the first x whose rect overlaps no collected game text; if none is free it falls
            // back to the right edge.
            for (int guard = 0; guard < 40 && x > vw * 0.4f; guard++, x -= S4)
            {
                Rect trial = new Rect(x, y, w, h); bool hit = false;
                foreach (Rect v in _vanillaRects) if (v.Overlaps(trial)) { hit = true; break; }
                if (!hit) { _rosterX = x; return x; }
            }
            _rosterX = right; return right;
        }
        private float SafeTop(float x0, float x1, float vw, float vh, float minTop)
        {
            // Starts at minTop and raises the floor below every overlay or game text that shares
            // the horizontal span.
            float top = minTop;
            if (x1 > vw * TopRightX) top = Mathf.Max(top, vh * TopRightY); // above our overlays' floor
            if (_rightRect.width > 0 && x1 > _rightRect.x) top = Mathf.Max(top, _rightRect.yMax + 8);
            if (BannerShowing) top = Mathf.Max(top, BannerRect(vw, vh).yMax + 8);
            if (Time.unscaledTime >= _nextSafeScan) { _nextSafeScan = Time.unscaledTime + 0.5f; CollectVanillaRects(); }
            // Only game rects in the upper 40% of the screen that overlap the span [x0, x1] count.
            foreach (Rect v in _vanillaRects)
                if (v.y < vh * 0.4f && v.xMax > x0 && v.x < x1) top = Mathf.Max(top, v.yMax + 8);
            // The result never goes below mid-screen, however crowded the top is.
            return Mathf.Min(top, vh * 0.5f);
        }
        private void CollectVanillaRects()
        {
            _vanillaRects.Clear();
            // Rects are divided by the UI scale to match the overlay's coordinates; the 0.01 floor
            // avoids a division by zero.
            float s = Mathf.Max(0.01f, _lastUiScale);
            try
            {
                foreach (Canvas root in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    // Only active root canvases in screen space are scanned; world-space canvases
                    // are skipped.
                    if (root == null || !root.isActiveAndEnabled || !root.isRootCanvas || root.renderMode == RenderMode.WorldSpace) continue;
                    Camera cam = root.renderMode == RenderMode.ScreenSpaceCamera ? root.worldCamera : null;
                    // Native RectTransform coordinates live in the canvas' reference camera space, not the overlay window's.
                    float refX = 1f, refY = 1f;
                    // For a Screen Space Camera canvas drawn into a render texture, points are
                    // rescaled from the camera's pixel size to the screen, so a 960-wide texture
                    // on a 1920-wide screen doubles x.
                    if (cam != null && cam.targetTexture != null && cam.pixelWidth > 0 && cam.pixelHeight > 0)
                    {
                        refX = (float)Screen.width / cam.pixelWidth;
                        refY = (float)Screen.height / cam.pixelHeight;
                    }
                    foreach (RectTransform r in root.GetComponentsInChildren<RectTransform>(false))
                    {
                        // Only elements for which TextOf returns non-empty text count as
                        // obstacles; bare panels and images are ignored.
                        if (r == null || r == root.transform || TextOf(r) == "") continue;
                        r.GetWorldCorners(_rosterCorners);
                        // World corners 0 and 2 are bottom-left and top-right; a null camera
                        // yields overlay screen coordinates.
                        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _rosterCorners[0]);
                        Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, _rosterCorners[2]);
                        float x0 = Mathf.Min(a.x, b.x) * refX, x1 = Mathf.Max(a.x, b.x) * refX;
                        float y0 = Mathf.Min(a.y, b.y) * refY, y1 = Mathf.Max(a.y, b.y) * refY;
                        // Skips degenerate rects and any covering more than a quarter of the
                        // screen, which would otherwise block every candidate spot.
                        if (x1 - x0 < 1 || y1 - y0 < 1 || (x1 - x0) * (y1 - y0) > Screen.width * Screen.height * 0.25f) continue;
                        // Screen y grows upward, so the GUI top is Screen.height - y1.
                        _vanillaRects.Add(new Rect(x0 / s, (Screen.height - y1) / s, (x1 - x0) / s, (y1 - y0) / s));
                        // Stops after about 400 rects to bound the scan's cost on busy UIs.
                        if (_vanillaRects.Count > 400) return;
                    }
                }
            }
            catch { }
        }

        // Walls and doors block the line and hide the plate; loose physics props and other players never do.
        private static bool SightClear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; float n = d.magnitude;
            // Points closer than 0.1 count as visible, which also keeps the division by n below
            // away from zero.
            if (n < 0.1f) return true;
            // The ray stops 0.2 short of the target point and ignores triggers; results land in
            // the shared PlateHits buffer.
            int hits = Physics.RaycastNonAlloc(from, d / n, PlateHits, n - 0.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider c = PlateHits[i].collider;
                if (c == null) continue;
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue; // physics props: not walls
                // Any collider under a player avatar is skipped too; the first remaining hit
                // blocks sight.
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                return false;
            }
            return true;
        }
        private void DrawNameplates(float vw, float vh)
        {
            // Needs at least two roster rows, and paints only on Repaint.
            if (!Plugin.Cfg.Nameplates.Value || Event.current.type != EventType.Repaint || Roster.Rows.Count < 2) return;
            if (!Game.InLevel() && !Game.InShopLevel() && !Game.InLobby() || Game.IsLoading()) return;
            Camera cam = Camera.main; PlayerAvatar self = Game.LocalPlayer();
            if (cam == null || self == null) return;
            EnsureScanTextures();
            // The configured range is clamped to at least 5 and at most 60.
            float range = Mathf.Clamp(Plugin.Cfg.NameplateRange.Value, 5f, 60f);
            float s = Mathf.Max(0.01f, _lastUiScale);
            bool through = Plugin.Cfg.NameplatesThroughWalls.Value;
            GUIStyle sl = ScanStyle(); float szh = LineH(sl) + 2;
            // When team health is shown, living players' plates are raised by this gap so the name
            // sits above the bar.
            float hpGap = SeesTeamHealth ? szh + PromptGapTight * _fontMul + 4 : 0; // between name and bar
            Vector3 camPos = cam.transform.position; float now = Time.unscaledTime;
            foreach (PlayerAvatar pa in Game.Players())
            {
                if (pa == null || pa == self) continue;
                int actor = Game.ActorNumber(pa);
                Roster.Row row = Roster.Of(actor);
                if (row == null || row.Class == "") continue; // unclaimed: no plate
                bool alive = Game.IsAlive(pa);
                Vector3 at;
                if (alive) at = pa.transform.position + Vector3.up * 2.1f;
                else
                {
                    PlayerDeathHead head = Game.DeathHead(pa);
                    if (head == null || !head.gameObject.activeInHierarchy) continue; // dead and gone: no floating tag
                    at = head.transform.position + Vector3.up * 0.5f;
                }
                float dist = Vector3.Distance(camPos, at);
                if (dist > range) continue;
                // One Plate per actor number keeps text, color and sight results across frames.
                Plate pl = _plates.TryGetValue(actor, out Plate p) ? p : _plates[actor] = new Plate();
                // Line of sight is re-tested at most every 0.2 s per player and reused in between;
                // the test is skipped entirely when plates show through walls.
                if (!through && now >= pl.NextSight) { pl.NextSight = now + 0.2f; pl.Seen = SightClear(camPos, at); }
                if (!through && !pl.Seen) continue;
                // Example: roster version 7 gives 14 for a living player and 15 for a downed one.
                int ver = Roster.Version * 2 + (alive ? 0 : 1); // downing someone changes the suffix, so rebuild
                if (pl.For != ver) { pl.For = ver; pl.Text = ClassName(row.Class) + (row.Level > 0 ? $" Lv {row.Level}" : "") + (alive ? "" : " - Down"); pl.Col = ClassReadable(row.Class); }
                Vector3 head2 = Game.ToScreen(cam, at);
                // A point behind the camera (z <= 0) gets no plate.
                if (head2.z <= 0) continue;
                // Converts screen coordinates to GUI space by dividing by the UI scale and
                // flipping y.
                float cx = head2.x / s, top = (Screen.height - head2.y) / s - (alive ? hpGap : 0);
                if (cx < 0 || cx > vw || top < 0 || top > vh) continue;
                // Fades linearly over the last quarter of range: with range 20 a plate is full at
                // 15, half at 17.5 and gone at 20.
                float fade = 1f - Mathf.Clamp01((dist - range * 0.75f) / (range * 0.25f));
                if (fade <= 0.02f) continue;
                _measure.text = pl.Text; float tw = sl.CalcSize(_measure).x + 10;
                Rect nr = AvoidHud(new Rect(cx - tw / 2f, top - szh, tw, szh), vw, vh);
                // Keep plates out of the top-right HUD corner.
                if (nr.xMax > vw * 0.6f && nr.y < vh * 0.3f) continue;
                if (BannerShowing && nr.Overlaps(BannerRect(vw, vh))) continue;
                ShadowLabel(nr, pl.Text, sl, new Color(pl.Col.r, pl.Col.g, pl.Col.b, fade));
            }
            // Past 40 cached actors the whole cache is dropped and refilled on later frames.
            if (_plates.Count > 40) _plates.Clear();
        }
        private bool TeamPanelHeld()
        {
            // Suppressed while the menu, a dialog, chat or loading is active, or when
            // VanillaPageUp is true.
            if (!Plugin.Cfg.TeamPanel.Value || _menuOpen || _dialogOpen || Game.IsLoading() || ChatIsOpen() || VanillaPageUp()) return false;
            // Held through a keyboard key tracked in _held, or a gamepad chord when a pad is
            // connected.
            return _held.Contains(Plugin.Cfg.TeamPanelKey.Value) || Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadTeamPanelButton.Value);
        }
        private void BuildTeamLines()
        {
            // Stores the version and sort used so DrawTeamPanel can detect when these lines are
            // stale.
            _teamFor = Roster.Version; _teamSort = Plugin.Cfg.TeamPanelSort.Value;
            _teamPanelLines.Clear();
            List<Roster.Row> players = new List<Roster.Row>(Roster.Rows);
            // Level sort puts the highest level first, then name; any other setting keeps Join
            // order.
            if (_teamSort == TeamSort.Level) players.Sort((a, b) => b.Level != a.Level ? b.Level.CompareTo(a.Level) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            else players.Sort((a, b) => a.Join.CompareTo(b.Join));
            foreach (Roster.Row row in players)
            {
                bool mine = row.Actor == ClassClaims.LocalActor || !Game.IsMultiplayer();
                List<string> badges = new List<string>();
                if (row.Mastered) badges.Add("★");
                if (row.Unspent > 0) badges.Add($"+{row.Unspent} pts");
                if (row.Down) badges.Add("DOWN");
                _teamPanelLines.Add(new TeamLine
                {
                    Name = row.Name + (mine ? " (you)" : ""), Self = mine, Xp = row.Xp,
                    Cls = row.Class != "" ? ClassName(row.Class) + (row.Level > 0 ? $"  Lv {row.Level}" : "") : row.Choosing ? "Choosing..." : "No class yet",
                    Col = row.Class != "" ? ClassReadable(row.Class) : Neutral,
                    Badges = string.Join("  ", badges),
                });
            }
        }
        private string SpectatedLine()
        {
            // Cached per spectated player and roster version
            try
            {
                SpectateCamera cam = SpectateCamera.instance;
                PlayerAvatar who = cam != null ? Game.Get<PlayerAvatar>(cam, "player") : null;
                if (who == null) return "";
                Roster.Row row = Roster.Of(Game.ActorNumber(who));
                // The key combines spectated actor and roster version, so the line is rebuilt only
                // when either changes.
                string key = Game.ActorNumber(who) + ":" + Roster.Version;
                if (key != _specFor) { _specFor = key; _specLine = row == null ? "" : "Spectating " + row.Name + (row.Class != "" ? "  ·  " + ClassName(row.Class) + (row.Level > 0 ? $" Lv {row.Level}" : "") : ""); }
                return _specLine;
            }
            catch { return ""; }
        }
        private void DrawTeamPanel(float vw, float vh)
        {
            // Drawn only while the panel key is held and only on Repaint; unlike the lobby roster
            // it handles no clicks.
            if (Event.current.type != EventType.Repaint || !TeamPanelHeld() || Roster.Rows.Count == 0) return;
            // Rebuilds when the roster changed or the configured sort differs from the one the
            // lines were built with.
            if (_teamFor != Roster.Version || _teamSort != Plugin.Cfg.TeamPanelSort.Value) BuildTeamLines();

            GUIStyle f = _smallLine;
            float lh = LineH(f) + 8 * _fontMul;
            float pad = PadIn, colW = 440 * _fontMul;
            string subTitle = SpectatedLine();
            float headH = LineH(_hud) + 6 + (subTitle != "" ? LineH(f) + 4 : 0);
            int total = _teamPanelLines.Count;
            // A second column is used once the team is longer than 10, regardless of
            // whether one column would fit.
            int cols = total > 10 ? 2 : 1;
            string detail = RunDetailsText();
            float wantW = Mathf.Min(vw * 0.6f, cols * colW + 2 * pad);
            // The top is searched for the panel's centered span and is at least 8% down the
            // screen.
            float top = SafeTop((vw - wantW) / 2, (vw + wantW) / 2, vw, vh, vh * 0.08f);
            // span runs from that top to 6% above the viewport bottom.
            float span = vh - top - vh * 0.06f;
            // The run details height is measured wrapped to the inner width, plus 10 for the
            // separator and gap.
            float detH = detail == "" ? 0 : TextH(detail, _small, wantW - 2 * pad) + 8 + 2;
            // Rows per column fill the span after header, details and padding, never fewer than
            // one.
            int maxRows = Mathf.Max(1, Mathf.FloorToInt((span - headH - detH - 2 * pad) / lh));
            int showing = Mathf.Min(total, maxRows * cols);
            int rows = Mathf.CeilToInt(showing / (float)cols);
            float wantH = headH + rows * lh + detH + 2 * pad;
            // Centered on screen, but never above the safe top.
            Rect area = new Rect((vw - wantW) / 2, Mathf.Max(top, (vh - wantH) / 2), wantW, wantH);
            Fill(area, RosterBg); Border(area, Current != null ? ClassReadable(Current.id) : Neutral);
            ShadowLabel(new Rect(area.x + pad, area.y + pad, wantW - 2 * pad, LineH(_hud)), $"TEAM   {total} player{(total == 1 ? "" : "s")}", _hud, TextMain);
            if (subTitle != "") ShadowLabel(new Rect(area.x + pad, area.y + pad + LineH(_hud) + 4, wantW - 2 * pad, LineH(f)), subTitle, f, Accent);

            float colInner = (wantW - 2 * pad) / cols, dot = 10f * _fontMul, barH = 3 * _fontMul;
            for (int i = 0; i < showing; i++)
            {
                TeamLine ln = _teamPanelLines[i];
                int col = cols == 1 ? 0 : i / rows, row = cols == 1 ? i : i % rows;
                Rect r = new Rect(area.x + pad + col * colInner, area.y + pad + headH + row * lh, colInner - 8, lh);
                if (ln.Self) Fill(r, new Color(1f, 1f, 1f, 0.06f));
                // The color square is centered in the space above the XP bar.
                Fill(new Rect(r.x, r.y + (lh - barH - dot) / 2f, dot, dot), ln.Col);
                // The name takes the fraction 0.36 of the column; class text fills what
                // remains after the badges.
                float ring = colInner * 0.36f, ringH = lh - barH - 2;
                ShadowLabel(new Rect(r.x + dot + 6, r.y, ring, ringH), ln.Name, f, TextMain);
                float badgeW = TextW(ln.Badges, f) + 4;
                ShadowLabel(new Rect(r.x + dot + 6 + ring, r.y, r.width - dot - 6 - ring - badgeW, ringH), ln.Cls, f, ln.Col);
                if (ln.Badges != "") ShadowLabel(new Rect(r.xMax - badgeW, r.y, badgeW, ringH), ln.Badges, f, Warn);
                Rect bar = new Rect(r.x + dot + 6, r.yMax - barH - 2, r.width - dot - 6, barH);
                Fill(bar, new Color(1f, 1f, 1f, 0.12f));
                // Xp scales the bar width directly, so 0.5 fills half of it.
                if (ln.Xp > 0) Fill(new Rect(bar.x, bar.y, bar.width * ln.Xp, barH), new Color(ln.Col.r, ln.Col.g, ln.Col.b, 0.9f));
            }
            if (detail != "")
            {
                // Run details sit at the bottom of the panel under a thin separator line.
                float dy = area.yMax - pad - detH + 8;
                Fill(new Rect(area.x + pad, dy - 4 - 1, wantW - 2 * pad, 1), new Color(1f, 1f, 1f, 0.15f));
                Label(new Rect(area.x + pad, dy, wantW - 2 * pad, detH - 8), detail, _small);
            }
        }

        /// <summary>
        /// The debug tab list is used only while DebugAvailable is true.
        /// </summary>
        private string[] TabNames => DebugAvailable ? TabsDebug : TabsBase;
        // Pending counts live on the tab itself instead of needing a trip through the menu.
        private string TabLabel(int t)
        {
            string n = TabNames[t];
            int pending = 0;
            // Counts appear only when RunReady is true: Class uses available points, Attributes
            // available attribute points, Perks pending picks, with negatives clipped to 0.
            if (RunReady) pending = n switch
            {
                "Class" => CurrentProgress != null ? Math.Max(0, Leveling.AvailablePoints(CurrentProgress)) : 0,
                "Attributes" => Math.Max(0, Leveling.AvailableAttributePoints(CurrentProgress, _store.Data)),
                "Perks" => _store.Data.perkPicksPending,
                _ => 0,
            };
            // A 1-9 number prefix is shown unless prompts target a connected gamepad; tabs past
            // the ninth get none. A third tab named Perks with one pending pick reads "3 Perks
            // (1)".
            string num = _promptDevice != NavDevice.Pad || !Pad.Connected ? (t < 9 ? $"{t + 1} " : "") : "";
            // When TabHasPending is true, a dot marker replaces the count.
            if (TabHasPending(n)) return num + n + " •";
            return pending <= 0 ? num + n : $"{num}{n} ({pending})";
        }
        private void DrawRpgTab(Rect win)
        {
            Rect content = _rContent;
            // An out-of-range tab index, possible when the tab list shrinks, falls back to the
            // first tab.
            if (_tab >= TabNames.Length) _tab = 0;
            // SettingsSync.Record is true only while the Settings tab is shown and _probeOn is
            // false.
            SettingsSync.Record = TabNames[_tab] == "Settings" && !_probeOn;
            switch (TabNames[_tab])
            {
                case "Attributes": DrawAttributesTab(content); break;
                case "Gear": DrawGearTab(content); break;
                case "Perks": DrawPerksTab(content); break;
                case "Contracts": DrawContractsTab(content); break;
                case "Votes": DrawVotesTab(content); break;
                case "Shop": DrawShopTab(content); break;
                case "Settings": DrawControlsTab(content); break;
                case "Account": DrawAccountTab(content); break;
                case "Research": DrawResearchTab(content); break;
                case "Host": DrawHostTab(content); break;
                case "Guide": DrawGuideTab(content); break;
                case "Debug": DrawDebugTab(content); break;
            }
        }
        private static string AttrEffects(AttributeDef a, float points)
        {
            List<string> s = new List<string>();
            // Each effect with a valid stat index is described with its value scaled by points;
            // value 0.5 at 4 points is described as 2.
            foreach (EffectDef ef in a.effects) if (ef.StatIndex >= 0) s.Add(StatInfo.Describe((Stat)ef.StatIndex, ef.value * points));
            return string.Join(", ", s);
        }
        // Built once per part instead of every frame
        private string AttrDetail(string part, Func<string> build)
        {
            // build runs only the first time a part is asked for; later calls return the cached
            // string unchanged.
            if (!_attrDetail.TryGetValue(part, out string s)) _attrDetail[part] = s = build();
            return s;
        }
        private string AttributeSummary(int pendingTotal, bool busy)
        {
            // With nothing pending, shows the usage hint instead of a summary.
            if (pendingTotal == 0) return "<color=#9a9ca0>Choose points with + / - (or left / right), then confirm.</color>";
            List<string> parts = new List<string>();
            foreach (AttributeDef a in Plugin.Rpg.attributes) { int n = AttrPendingOf(a.id); if (n > 0) parts.Add($"{a.name} +{n}"); }
            // Lists each attribute with pending points, prefixed by "Applying..." while busy or by
            // the pending total otherwise.
            return (busy ? "<color=#73ff66><b>Applying...</b></color>  " : $"<color=#73ff66><b>{pendingTotal} pending:</b></color>  ") + string.Join(", ", parts);
        }
        private void DrawGlyph(Rect r, string g, bool enabled)
        {
            Color ink = enabled ? GlyphColor(g) : TextMuted;
            // Disabled glyphs use TextMuted for both border and text.
            Fill(r, new Color(0, 0, 0, 0.6f)); Border(r, ink, 2f);
            ShadowLabel(r, g, _tabStyle, ink, 1f);
        }
        private string RespecLabel()
        {
            // With a price of zero or less the label is plain "Respec" without a cost.
            int shop = Shop.Price(Plugin.Cfg.PriceRespec.Value);
            return shop <= 0 ? "Respec" : $"Respec {Scrap.Price(shop)}";
        }
        // Cached by perk id so rows don't rebuild their effect string every frame
        private string PerkFx(PerkDef p)
        {
            // The cache is keyed by perk id and never cleared here.
            if (_perkFx.TryGetValue(p.id, out string fx)) return fx;
            List<string> s = new List<string>();
            foreach (EffectDef ef in p.effects) if (ef.StatIndex >= 0) s.Add(StatInfo.Describe((Stat)ef.StatIndex, ef.value));
            return _perkFx[p.id] = string.Join(", ", s);
        }
        private void DrawShopServices(Rect area)
        {
            // The scroll height is the content height measured on the last repaint
            float h = _shopContentH;
            // Scrolls only when the last measured content height exceeds the area.
            bool scrolled = area.height < h;
            if (scrolled) { _shopScroll = BeginScroll(ScrollShop, area, _shopScroll, new Rect(0, 0, ScrollW(area), h)); area = new Rect(0, 0, ScrollW(area), h); }
            float used = DrawShopContent(area);
            if (scrolled) EndScroll();
            // The height is measured on Repaint and used on the next frame, so the scroll decision
            // lags one frame after the content changes.
            if (Event.current.type == EventType.Repaint) _shopContentH = Mathf.Ceil(used);
        }
    }
}
