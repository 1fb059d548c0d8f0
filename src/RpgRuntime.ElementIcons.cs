/*
 * Draws parts of the in-game menu and HUD with Unity's immediate-mode GUI. It covers a grid of
 * host debug buttons, the difficulty preset chips, screen-space element icons over marked objects
 * with timed particle puffs, the held-weapon element hint, and the filtered, sorted gear list with
 * its cached card text. The drawing methods run inside IMGUI events, since they read
 * Event.current. Fields of the partial class act as caches: the element mark list is keyed to
 * Elements.Version, the difficulty status string to its inputs, and the gear list to a signature
 * that gates rebuilding. Picking a preset only loads values into the pending host settings, and
 * the settings tab offers a Review & apply dialog for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lays out the buttons four per row and reports each action's outcome in a 'Last:' line,
        /// which persists between frames through _dbgFeatureResult.
        /// </summary>
        private void DrawDebugFeatures(Rect area)
        {
            // Three 14-unit gaps sit between four columns, hence the 42 taken from the width; for
            // a width of 842, each button is 200 wide.
            float bw = (area.width - 42f) / 4f, bh = 52f;
            int n = 0;
            Rect Next()
            {
                // Each call takes the next cell in row-major order, so the sixth call (n = 5)
                // lands in column 1 of row 1.
                var rr = new Rect(area.x + (n % 4) * (bw + 14f), area.y + (n / 4) * (bh + 14f), bw, bh);
                n++;
                return rr;
            }
            // Logs which action the host used, then stores and logs the result text shown below
            // the grid.
            void Say(string what, string result)
            {
                DebugLog(what);
                _dbgFeatureResult = result;
                Plugin.Log.LogInfo("[debug] " + result);
            }
            var me0 = Game.LocalPlayer();
            Vector3 center = me0 != null ? me0.transform.position : Vector3.zero;
            // Actions that need a position in the world are disabled outside a level or without a
            // local player.
            bool inRun = Game.InLevel() && me0 != null;

            if (Btn(Next(), "Nearest valuable -> research sample", inRun && Research.On))
                Say("research sample", ResearchSamples.DebugNearest(center));
            if (Btn(Next(), "Nearest monster -> boss", inRun))
                Say("boss", Bosses.DebugPromoteNearest(center));
            if (Btn(Next(), "Start next market event", Market.On))
                Say("market event", Market.DebugNextEvent());
            if (Btn(Next(), "Element particles: " + Elements.Names[_dbgFxElem], inRun))
            {
                // Places the burst 1.2 units up and 1.5 units ahead of the player, so it appears
                // in view.
                Vector3 spot = center + Vector3.up * 1.2f + (me0 != null ? me0.transform.forward * 1.5f : Vector3.zero);
                ElementFx.Burst(spot, _dbgFxElem, 20, 0.5f, false);
                // The burst is requested either way; the message explains when settings hide it,
                // treating an ElementVfx value of 0 as Full.
                Say("element particles", (int)Plugin.Cfg.ElementVfx.Value != 0 ? "Element particles are hidden: Elements/Vfx isn't Full"
                    : Plugin.Cfg.ReducedEffects.Value ? "Element particles are hidden: Reduced effects is on"
                    : Elements.Names[_dbgFxElem] + " particles in front of you");
                // Cycles 1 to 5 across clicks: 5 becomes 1 and 1 becomes 2, so the next click
                // shows the next element.
                _dbgFxElem = _dbgFxElem % 5 + 1;
            }
            if (Btn(Next(), "Starter items again (me)", Current != null))
                Say("starter", DebugStarterAgain());

            // Enabled only while a class is current, accounts are on and that class is not yet
            // mastered.
            if (Btn(Next(), "Master this class (account)", Current != null && Account.Enabled && !Account.Mastered(CurrentId)))
            {
                Account.OnClassXp(CurrentId, 0, 30);
                // Saves the account right away, matching the warning below that this button writes
                // the account save.
                Account.SaveNow();
                Say("mastery", Current.name + " mastered: prestige tree and alt passive unlocked");
            }
            if (Btn(Next(), "Ascension win, next level (everyone)", Ascension.On))
                Say("ascension win", Ascension.DebugWinNext());
            if (Btn(Next(), "HUD probe (in 3 s)", true))
            {
                DebugLog("hud probe");
                // Closes the menu, as the result text states, before the probe starts recording 3
                // seconds later.
                StartHudProbe(3f, false);
                SetMenuOpen(false);
                _dbgFeatureResult = "HUD probe: recording in 3 s (menu closed)";
            }
            if (Btn(Next(), "Spawn cursed item", true))
            {
                DebugLog("cursed");
                // Passes the player position as x|y|z with invariant culture, so the decimal
                // separator is always a point and cannot clash with the bar; an empty string is
                // sent when there is no local player.
                OnCursedDrop(me0 != null ? center.x.ToString(CultureInfo.InvariantCulture) + "|"
                    + center.y.ToString(CultureInfo.InvariantCulture) + "|" + center.z.ToString(CultureInfo.InvariantCulture) : "");
                _dbgFeatureResult = "Cursed item offered";
            }

            // (n + 3) / 4 rounds the button count up to whole rows: ten buttons give three rows,
            // so the result line starts below the last row.
            float ly = area.y + (((n + 3) / 4)) * (bh + 14f) + 6f;
            // The result line takes space only after some action has run.
            if (_dbgFeatureResult != "")
            {
                Label(new Rect(area.x, ly, area.width, 28f), "<color=#ffd75a>Last:</color> " + _dbgFeatureResult, _body);
                ly += 34f;
            }
            Label(new Rect(area.x, ly, area.width, area.yMax - ly),
                "Class abilities (Instigator Provoke, Gunsmith Overclock, Courier drop pad, Grappler hook, Cartwright cart) are on the Class & ability page: pick the class, Switch to it, then Run its active. Mastery and Ascension wins write your account save (and Ascension, every player's) - use a test profile.",
                _small);
        }
        private static void DebugLog(string what)
        {
            Plugin.Log.LogInfo("[debug] host used: " + what);
        }
        private float DrawDifficultySelector(Rect area, float y, bool settingsTab)
        {
            bool host = CanEditHost;
            int curPreset = DifficultyPresets.PendingPreset(_hostPending);
            // A negative pending preset makes the chips highlight the base preset instead.
            int viewed = curPreset >= 0 ? curPreset : DifficultyPresets.Base;
            string cur = DifficultyPresets.Label;
            // The status markup is rebuilt only when the label, the pending preset or the pending
            // count changes; PickDifficulty sets the cached count to -1 to force a rebuild.
            if (cur != _diffStatusFor || curPreset != _diffStatusPending || _hostPending.Count != _diffStatusCount)
            {
                _diffStatusFor = cur; _diffStatusPending = curPreset; _diffStatusCount = _hostPending.Count;
                // A pending preset is reported as changes when it differs from the base or the
                // current settings are custom; otherwise the current label shows, amber when
                // custom and green otherwise.
                _diffStatus = curPreset >= 0 && (curPreset != DifficultyPresets.Base || DifficultyPresets.Custom)
                        ? "<color=#ffcc66>" + DifficultyPresets.Names[curPreset] + ": " + _hostPending.Count
                          + " change" + (_hostPending.Count == 1 ? "" : "s") + " pending - press Apply</color>  <color=#9a9ca0>(now: " + cur + ")</color>"
                    : DifficultyPresets.Custom ? "<color=#ffcc66>" + cur + "</color>" : "<color=#8cf2bf>" + cur + "</color>";
            }
            float chipX = area.x + (TextW("DIFFICULTY", _bodyB) + 8f);
            ShadowLabel(new Rect(area.x, y + (BtnH - LineH(_bodyB)) / 2f, chipX - area.x, LineH(_bodyB) + 2f), "DIFFICULTY", _bodyB, TextMain);
            float bx = chipX, by = y;
            int hover = -1;
            for (int i = 0; i < DifficultyPresets.Count; i++)
            {
                string name = DifficultyPresets.Names[i];
                float w = Mathf.Max(110f, TextW(ChipText(name), _btn) + S4 + 10f);
                // Wraps to a new row when a chip would pass the right edge, but never before the
                // first chip of a row. A chip wider than the area therefore gets a row of its own
                // and is clipped to the remaining width.
                if (bx > chipX && bx + w > area.xMax) { bx = chipX; by += BtnH + 4f; }
                var r = new Rect(bx, by, Mathf.Min(w, area.xMax - bx), BtnH);
                bool active = i == viewed;
                bool hov = Hover(r);
                if (hov) hover = i;
                // For non-hosts, inactive chips are muted, and the hover highlight only appears
                // for the host.
                Box(r, active, hov && host, !host && !active);
                ShadowLabel(r, ChipText(name), _btn, !host && !active ? TextMuted : (active || (hov && host)) ? Accent : TextMain, 2f);
                if (host) { if (Clicked(r)) PickDifficulty(i, settingsTab); }
                else if (GUI.Button(r, GUIContent.none, GUIStyle.none) || PadActivated(r)) MenuSound(UiSound.Error);
                bx += w + 4f;
            }
            // Stored only on Repaint, so other event passes such as Layout or input reuse the last
            // drawn hover instead of resetting it.
            if (Event.current.type == EventType.Repaint) _diffHover = hover;
            float yn = by + BtnH;
            float sw = TextW(_diffStatus, _body);
            // The status sits right of the last chip when it fits; otherwise it wraps at full
            // width under the chips and pushes the following text down.
            if (bx + 8f + sw <= area.xMax)
                Label(new Rect(bx + 8f, by + (BtnH - LineH(_body)) / 2f - 1f, sw + 4f, LineH(_body) + 2f), _diffStatus, _body);
            else
            {
                float sh = TextH(_diffStatus, _body, area.width);
                Label(new Rect(area.x, yn + 4f, area.width, sh + 2f), _diffStatus, _body);
                yn += 4f + sh;
            }
            int shown = _diffHover >= 0 ? _diffHover : viewed;
            // Clamped so that an out-of-range stored index still picks a valid blurb; a hovered
            // chip's blurb takes priority over the viewed preset's.
            string blurb = DifficultyPresets.Blurbs[Mathf.Clamp(shown, 0, DifficultyPresets.Count - 1)];
            float h1 = TextH(blurb, _small, area.width);
            Label(new Rect(area.x, yn + 4f, area.width, h1 + 2f), blurb, _small);
            yn += 4f + h1;
            string timing = host ? DiffTimingHost : DiffTimingClient;
            float h2 = TextH(timing, _small, area.width);
            Label(new Rect(area.x, yn, area.width, h2 + 2f), timing, _small);
            yn += h2;
            // Only the settings tab offers this button, and only to the host with changes pending.
            if (settingsTab && host && _hostPending.Count > 0)
            {
                yn += 4f;
                float w = Mathf.Max(260f, TextW("> REVIEW & APPLY", _btn) + S4);
                // Applying is blocked during a transition or while a level is loading.
                bool locked = _transitioning || (Game.InLevel() && Game.IsLoading());
                if (Btn(new Rect(area.x, yn, w, BtnH), "Review & apply", !locked)) OpenDialog(DialogKind.HostApply);
                yn += BtnH;
            }
            // Returns the y where the next section should start, with 16 units of spacing.
            return yn + 16f;
        }
        private void PickDifficulty(int i, bool settingsTab)
        {
            // Rechecks host rights, so a call without them changes nothing.
            if (!CanEditHost) return;
            int changed = DifficultyPresets.LoadInto(i, _hostPending);
            HostSearchDirty();
            // A count of -1 never equals a real pending count, so the selector's status line
            // rebuilds on the next draw.
            _loadedPreset = "";
            _diffStatusCount = -1;
            // 'Already on' appears only when the load changed nothing and nothing else is pending.
            // For example, 0 changes with 3 pending still shows '0 changes - press Apply'.
            string msg = changed == 0 && _hostPending.Count == 0
                ? "Already on " + DifficultyPresets.Names[i]
                : DifficultyPresets.Names[i] + " loaded: " + changed + " change" + (changed == 1 ? "" : "s") + " - press Apply";
            // The settings tab shows a 3-second toast; elsewhere the note stays for 5 seconds.
            if (settingsTab) Toast(msg, Accent, 3f);
            else PresetNote(msg, true, 5f);
        }
        public void OnElementCombo(int viewId, string word)
        {
            var pv = PhotonView.Find(viewId);
            // Ignores views no longer found and empty words.
            if (pv == null || word == "") return;
            // Floats the word 2.3 units above the object, under a key built from its view ID.
            AddWorldMark("combo:" + viewId, pv.transform.position + Vector3.up * 2.3f, word, new Color(1f, 0.95f, 0.6f), 1.2f);
        }
        // === world element marks (Vfx Full) ==================================
        private void DrawElementIcons(float vw, float vh)
        {
            // Runs only on Repaint inside a level. The glow tick comes before the icon setting
            // check, so held-weapon particles still run with icons turned off.
            if (!Elements.On || Event.current.type != EventType.Repaint || !Game.InLevel()) return;
            TickElementGlow();
            if (!Plugin.Cfg.HudElementIcons.Value) return;
            if (Elements.Live.Count == 0) return;
            // The mark list is rebuilt only when Elements.Version changes; entries whose view
            // cannot be found stay out until the next version.
            if (_elemMarksFor != Elements.Version)
            {
                _elemMarksFor = Elements.Version;
                _elemMarks.Clear();
                foreach (var sh in Elements.Live)
                {
                    var pv = PhotonView.Find(sh.ViewId);
                    if (pv != null) _elemMarks.Add(new ElemMark { Target = pv.transform, State = sh });
                }
            }
            var cam = Camera.main;
            if (cam == null) return;
            EnsureScanTextures();
            // Screen positions are divided by the UI scale to get GUI units, and the floor avoids
            // division by zero.
            float s = Mathf.Max(0.01f, _lastUiScale);
            float sq = Mathf.Max(12f, 15f * _fontMul);
            float lh = LineH(_smallCenter);
            // Puffs fire at most every half second, and only when ElementVfx is 0.
            bool puff = (int)Plugin.Cfg.ElementVfx.Value == 0 && Time.time >= _nextElemPuff;
            if (puff) _nextElemPuff = Time.time + 0.5f;
            int spawned = 0;
            foreach (var m in _elemMarks)
            {
                if (m.Target == null) continue;
                var w = m.Target.position + Vector3.up * 1.9f;
                // Marks more than 35 units from the camera are skipped, compared as squared
                // distances.
                if ((w - cam.transform.position).sqrMagnitude > 35f * 35f) continue;
                // 24 caps the bursts per puff, so a crowded scene spawns a bounded
                // number.
                if (puff && spawned < 24)
                {
                    // Picks the lowest set element bit: bits 0b10100 give order 3, so each mark
                    // bursts one element even when several are set.
                    int order = (m.State.Bits & 1) != 0 ? 1 : (m.State.Bits & 2) != 0 ? 2 : (m.State.Bits & 4) != 0 ? 3 : (m.State.Bits & 8) != 0 ? 4 : (m.State.Bits & 16) != 0 ? 5 : 0;
                    if (order > 0)
                    {
                        // Frozen targets use the larger arguments, 12 and 0.7 instead of 7 and
                        // 0.45.
                        ElementFx.Burst(m.Target.position + Vector3.up * 0.9f, order,
                            m.State.Frozen ? 12 : 7, m.State.Frozen ? 0.7f : 0.45f, false);
                        spawned++;
                    }
                }
                var p = Game.ToScreen(cam, w);
                // A non-positive z means the point is behind the camera.
                if (p.z <= 0) continue;
                // Screen y grows upward while GUI y grows downward, so y is flipped before
                // scaling.
                float sx = p.x / s, sy = (Screen.height - p.y) / s;
                if (sx < 0f || sx > vw || sy < 0f || sy > vh) continue;
                // Element e uses bit 1 << (e - 1), and the count centres the row. With bits
                // 0b10100 (elements 3 and 5) and sq 15, the row is 38 wide and starts 19 left of
                // the mark.
                int n = 0; for (int e = 1; e <= 5; e++) if ((m.State.Bits & (1 << (e - 1))) != 0) n++;
                float x = sx - (n * (sq + 4f)) / 2f;
                for (int e = 1; e <= 5; e++)
                {
                    if ((m.State.Bits & (1 << (e - 1))) == 0) continue;
                    var rr = new Rect(x, sy - sq, sq, sq);
                    DrawElementShape(rr, e);
                    // Only elements 1, 3, 4 and 5 have a counter, so element 2 never shows a
                    // number; counts of 1 are hidden.
                    int turns = e == 1 ? m.State.Burn : e == 3 ? m.State.Chill : e == 4 ? m.State.Rot : e == 5 ? m.State.Weaken : 0;
                    if (turns > 1)
                        ShadowLabel(new Rect(rr.x, rr.yMax - lh * 0.4f, rr.width + 6f, lh), turns.ToString(),
                            _smallCenter, Color.white);
                    x += sq + 4f;
                }
                // The frozen border wraps the whole icon row with a 3-unit margin.
                if (m.State.Frozen)
                    Border(new Rect(sx - (n * (sq + 4f)) / 2f - 3f, sy - sq - 3f, n * (sq + 4f) + 2f, sq + 6f),
                        new Color(0.90f, 0.97f, 1.00f, 0.9f), 2f);
            }
        }
        private void DrawElementShape(Rect r, int e)
        {
            // Elements.Colors is indexed by element number, 1 to 5 here.
            var col = Elements.Colors[e];
            var oldc = GUI.color;
            // A dark ring around the shape
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Disc());
            GUI.color = col;
            // Shapes 1 and 2 are skipped when their textures are not loaded; 3 is an inset disc, 4
            // a smaller square and 5 an arc.
            switch (e)
            {
                case 1: if (_texTri != null) GUI.DrawTexture(r, _texTri); break;
                case 2: if (_texDiamond != null) GUI.DrawTexture(r, _texDiamond); break;
                case 3: GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), Disc()); break;
                case 4: GUI.DrawTexture(new Rect(r.x + r.width * 0.15f, r.y + r.height * 0.15f, r.width * 0.7f, r.height * 0.7f), _texWhite); break;
                case 5: GUI.DrawTexture(r, Arc(72)); break;
            }
            // Restores the caller's tint, so later GUI drawing is not coloured.
            GUI.color = oldc;
        }
        private void TickElementGlow()
        {
            // Throttled to once every 0.35 seconds, and only when ElementVfx is 0.
            if (Time.time < _nextElemGlow || (int)Plugin.Cfg.ElementVfx.Value != 0) return;
            _nextElemGlow = Time.time + 0.35f;
            var me = Game.LocalPlayer();
            foreach (var pp in Game.Players())
            {
                if (pp == null || !Game.IsAlive(pp)) continue;
                // The local player's element comes from Elements.Of; other players' come from
                // PlayerElem, keyed by actor number, with 0 meaning none.
                int e = pp == me ? Elements.Of(pp) : (Elements.PlayerElem.TryGetValue(Game.ActorNumber(pp), out int q) ? q : 0);
                if (e == 0) continue;
                var held = HeldWeapon(pp, out bool sup);
                // Only a held, supported weapon glows; empty hands and other objects are skipped.
                if (held == null || !sup) continue;
                ElementFx.Burst(held.transform.position, e, 5, 0.2f, true);
            }
        }
        private static PhysGrabObject HeldWeapon(PlayerAvatar p, out bool supported)
        {
            supported = false;
            var grabber = p.physGrabber;
            // Reads the grabber's 'grabbed' flag and grabbed object by member name, passing false
            // and null as the defaults.
            var held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
            if (held == null) return null;
            // Supported means overclockable or containing an ItemMelee; supported stays false
            // whenever nothing is held.
            supported = OverclockWeapons.Supported(held, out _) || held.GetComponentInChildren<ItemMelee>() != null;
            return held;
        }
        private bool WeaponLike(PhysGrabObject held)
        {
            int id = held.GetInstanceID();
            // Results are cached by instance ID, so the component scan runs once per object.
            if (_weaponLike.TryGetValue(id, out bool like)) return like;
            like = false;
            foreach (var mb in held.GetComponentsInChildren<MonoBehaviour>())
            {
                if (mb == null) continue;
                string tn = mb.GetType().Name;
                // Matches component type names case-insensitively, so any class whose name
                // contains Gun, Melee, Weapon or Launcher counts.
                if (tn.IndexOf("Gun", StringComparison.OrdinalIgnoreCase) >= 0
                    || tn.IndexOf("Melee", StringComparison.OrdinalIgnoreCase) >= 0
                    || tn.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0
                    || tn.IndexOf("Launcher", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    like = true;
                    break;
                }
            }
            // Wipes the cache once it passes 256 entries to bound its size; entries are simply
            // recomputed afterwards.
            if (_weaponLike.Count > 256) _weaponLike.Clear();
            _weaponLike[id] = like;
            return like;
        }
        private void DrawElementHeld(float vw, float vh)
        {
            // Clears the hint while the menu is open or outside a level, so it does not linger.
            if (!Elements.On || _menuOpen || !Game.InLevel()) { _elemHeldText = ""; return; }
            // Recomputed twice a second on unscaled time, so it still updates when game time is
            // slowed or stopped; draws in between reuse the stored text.
            if (Time.unscaledTime >= _elemHeldNext)
            {
                _elemHeldNext = Time.unscaledTime + 0.5f;
                _elemHeldText = "";
                var me = Game.LocalPlayer(); int elem = Elements.Of(me);
                if (me != null && elem != 0 && Game.IsAlive(me))
                {
                    var held = HeldWeapon(me, out bool sup);
                    // A supported weapon shows the element and its status in the element colour,
                    // an unsupported weapon-like item shows a grey note, and anything else shows
                    // nothing.
                    if (held != null && sup)
                    {
                        _elemHeldText = Elements.Names[elem].ToUpperInvariant() + "  ·  " + Elements.Status[elem];
                        _elemHeldColor = Elements.Colors[elem];
                    }
                    else if (held != null && WeaponLike(held))
                    {
                        _elemHeldText = Elements.Names[elem] + ": not supported on this weapon";
                        _elemHeldColor = new Color(0.75f, 0.75f, 0.78f);
                    }
                }
            }
            if (_elemHeldText == "" || Event.current.type != EventType.Repaint) return;
            float lh = LineH(_smallCenter) + 2f;
            ShadowLabel(new Rect(0f, vh * 0.6f + lh * 2.8f, vw, lh), _elemHeldText, _smallCenter, _elemHeldColor);
        }
        /// <summary>
        /// Clamped so that an out-of-range index still names an element.
        /// </summary>
        private string DbgElemName => Elements.Names[Mathf.Clamp(_dbgElem, 1, 5)];
        /// <summary>
        /// Steps through 1 to 5 and wraps, so repeated clicks hand out each element in turn.
        /// </summary>
        private void DbgNextElem() { _dbgElem = _dbgElem % 5 + 1; }
        private void DebugGiveCoating()
        {
            var run = _store.Data;
            // Removes every existing coating first, so only one coat_ entry is active after this.
            run.consActive.RemoveAll(x => x.StartsWith("coat_", StringComparison.Ordinal));
            run.consActive.Add("coat_" + Elements.Keys[_dbgElem]);
            // Marks the stats for recomputation and the run store as dirty.
            _statsDirty = true; _store.MarkDirty();
            Toast(DbgElemName + " Coating on (until the next shop)", Elements.Colors[_dbgElem], 3f);
            Plugin.Log.LogInfo("[elements] debug: " + DbgElemName + " coating given.");
            DbgNextElem();
        }
        private void DebugGiveElementModule()
        {
            AddModule(ElemModIds[_dbgElem], "debug");
            Plugin.Log.LogInfo("[elements] debug: " + DbgElemName + " module given.");
            DbgNextElem();
        }
        private void DebugGiveElementAffix()
        {
            var rng = new System.Random();
            string id = ElemBehaviorIds[_dbgElem];
            // Rolls up to 400 max-rarity weapons, looking for the element's behavior. On failure
            // the element is not advanced, so the next click retries it.
            for (int i = 0; i < 400; i++)
            {
                var g = Gear.RollExact(rng, Gear.MaxRarity, "weapon", false);
                if (g.behavior != id) continue;
                // Sets the free value to the gross salvage value before handing the item over.
                g.freeValue = SalvageCalc.Gross(g);
                GiveGear(g, "debug");
                Plugin.Log.LogInfo("[elements] debug: " + DbgElemName + " Weapon Module given (" + g.name + ").");
                DbgNextElem();
                return;
            }
            Toast("Couldn't roll that affix (is it in gear.json?)", Color.gray, 3f);
        }
        // === gear inventory ===================================================
        private static string SlotDesc(SlotDef s)
        {
            // Uses the slot's own description, then the fallback table, then generic text.
            if (!string.IsNullOrEmpty(s.desc)) return s.desc;
            return SlotDescFallback.TryGetValue(s.id, out string x) ? x : "Gear for this slot.";
        }
        private static bool LowerIsBetter(Stat s) => s == Stat.DamageTaken || s == Stat.StaminaDrain || s == Stat.HoldingStaminaDrain;
        private static (string value, string name) SplitStat(Stat s, float v)
        {
            // Splits the description at its first space: 'A B C' gives ('A', 'B C'), and text with
            // no space becomes the value with an empty name.
            string t = StatInfo.Describe(s, v); int i = t.IndexOf(' ');
            return i >= 0 ? (t.Substring(0, i), t.Substring(i + 1)) : (t, "");
        }
        /// <summary>
        /// Focus only counts in pad mode, and while a dialog is open, only for controls drawn
        /// inside it.
        /// </summary>
        private bool IsFocused(Rect r) { return _padMode && KeyFor(r) == _focusKey && (!_dialogOpen || _inDialog); }
        /// <summary>
        /// Cursed items take the cursed text colour over their rarity colour.
        /// </summary>
        private static Color RarityCol(GearItem g) { return Cursed.Is(g) ? Cursed.Text : ParseColor(Gear.Rarity(g.rarity).color); }
        private int GearSignature(RunSave run)
        {
            unchecked
            {
                // Combines every input the list depends on, so RefreshGear can skip rebuilding
                // when none has changed.
                var sig = new HashCode();
                sig.Add(_gearFilter); sig.Add(_gearSort); sig.Add(_gearRarityF); sig.Add(_gearKindF); sig.Add(_gearQuery);
                foreach (var g in run.inventory)
                {
                    sig.Add(g.uid); sig.Add(g.rarity); sig.Add(g.attune); sig.Add(g.up);
                    // The identity hash changes when an item object is replaced, even if its uid,
                    // rarity and attunement stay the same.
                    sig.Add(RuntimeHelpers.GetHashCode(g));
                    foreach (var m in g.modules) sig.Add(m);
                }
                foreach (var e in run.equipped) sig.Add(e);
                // Also folds in the module bag size, die level and new-item count, so a change in
                // any of them forces a rebuild.
                sig.Add(run.moduleBag.Count); sig.Add(run.dieLevel); sig.Add(_newThisView.Count);
                return sig.ToHashCode();
            }
        }
        private bool KindMatch(GearItem g)
        {
            // Kind filter codes: 1 is set items, 2 uniques, 3 new this view, 4 items with a
            // behavior, 5 tier 1 or higher, 6 cursed; any other value passes everything.
            switch (_gearKindF)
            {
                case 1: return GearSets.Get(g.set) != null;
                case 2: return !string.IsNullOrEmpty(g.unique);
                case 3: return _newThisView.Contains(g.uid);
                case 4: return g.behavior != "";
                case 5: return GearX.Tier(g) >= 1;
                case 6: return Cursed.Is(g);
                default: return true;
            }
        }
        private void RefreshGear(RunSave run)
        {
            int sig = GearSignature(run);
            if (sig == _gearSig) return;
            _gearSig = sig;
            _gearItems.Clear();
            // The query is trimmed and lowercased to match the lowercased search text.
            string q = _gearQuery.Trim().ToLowerInvariant();
            foreach (var g in run.inventory)
            {
                // An empty slot filter and a negative rarity filter both mean any.
                if (_gearFilter != "" && g.slot != _gearFilter) continue;
                if (_gearRarityF >= 0 && g.rarity != _gearRarityF) continue;
                if (!KindMatch(g)) continue;
                if (q != "" && !SearchHay(g).Contains(q)) continue;
                _gearItems.Add(g);
            }
            // Newest position before a stable copy exists, so the sort stays O(n log n).
            var order = new Dictionary<GearItem, int>();
            for (int i = 0; i < run.inventory.Count; i++) order[run.inventory[i]] = i;
            // The modulo keeps any stored sort index within the list of sort names.
            switch (GearSorts[_gearSort % GearSorts.Length])
            {
                // Ties fall back to Cmp, because List.Sort is not stable.
                case "Slot": _gearItems.Sort((a, b) => a.slot != b.slot ? string.CompareOrdinal(a.slot, b.slot) : Cmp(a, b)); break;
                // Newest puts later inventory positions first, so the last item in the inventory
                // leads.
                case "Newest": _gearItems.Sort((a, b) => order[b].CompareTo(order[a])); break;
                case "Attunement": _gearItems.Sort((a, b) => b.attune != a.attune ? b.attune.CompareTo(a.attune) : Cmp(a, b)); break;
                default: _gearItems.Sort(Cmp); break;
            }
            _gearRowText.Clear(); _inspectText.Clear(); _rowLabels.Clear(); // signature changed: rebuild from the new pool once
            BuildGearSide(run);
        }
        private string SearchHay(GearItem g)
        {
            // Builds one lowercased haystack of title, rarity, slot, curse texts, set name, unique
            // text, behavior and stat lines, so a single substring search covers them all. For
            // example, 'set' matches every set item because ' set' is appended.
            var hay = new System.Text.StringBuilder(GearUp.Title(g)).Append(' ')
                .Append(Cursed.RarityName(g)).Append(' ').Append(Gear.SlotName(g.slot));
            var c = Cursed.Def(g.cursed);
            if (c != null) hay.Append(" cursed ").Append(c.benefit).Append(' ').Append(c.curse);
            var set = GearSets.Get(g.set);
            if (set != null) hay.Append(' ').Append(set.name).Append(" set");
            if (g.unique != "") hay.Append(" unique ").Append(g.uniqueDesc);
            var bh = GearX.Behavior(g.behavior);
            if (bh != null) hay.Append(' ').Append(bh.name).Append(' ').Append(bh.desc);
            // Effects with a negative stat index have no stat line and are left out, as in Lines.
            foreach (var e in g.effects)
                if (e.StatIndex >= 0) hay.Append(' ').Append(StatInfo.Describe((Stat)e.StatIndex, e.value));
            return hay.ToString().ToLowerInvariant();
        }
        private static List<string> Lines(GearItem g)
        {
            var lines = new List<string>();
            foreach (var e in g.effects)
                if (e.StatIndex >= 0) lines.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
            return lines;
        }
        private string CardText(GearItem g)
        {
            // Cached by uid; RefreshGear clears this cache whenever the gear signature changes.
            if (_gearRowText.TryGetValue(g.uid, out string cached)) return cached;
            // Stat lines share the first line, joined by a middle dot; behavior, unique and curse
            // each start a new line.
            string text = string.Join("  ·  ", Lines(g));
            var bh = GearX.Behavior(g.behavior);
            if (bh != null) text += "\n<color=#7fd8ff><b>" + bh.name + "</b></color>";
            if (g.unique != "") text += "\n<color=" + Gear.Rarity(g.rarity).color + "><b>UNIQUE</b></color>";
            var c = Cursed.Def(g.cursed);
            if (c != null) text += "\n<color=#E0344B><b>CURSED</b></color>  <color=#FF8A8A>[!] " + c.curse + "</color>";
            var set = GearSets.Get(g.set);
            // The set name goes on the end of the last line rather than on a line of its own.
            if (set != null) text += "  <color=" + set.color + ">" + set.name + " set</color>";
            _gearRowText[g.uid] = text;
            return text;
        }
    }
}
