/*
 * Tracks the player's class, talent and perk requests to the host and draws the menus that queue
 * them. `_commits` holds at most one in-flight request per change type: 1 for talents, 2 for perks
 * and 3 for a class claim. `TickCommits` resends a silent request once and then gives up on it,
 * parking it in `_lateCommits`. `OnCommitResult` matches each answer to the live request by id,
 * and it can still take up a parked one. The drawing half lays out the shared pending-changes bar,
 * the performance preset row and steppers, and the perk tab with its detail panel.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using static RepoRPG.Plugin;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Handles the host's answer to one request. The answer is acted on only if its id matches
        /// the request currently waiting for that type, or a parked late request of the same type.
        /// A class answer takes or refuses the class. Talent and perk answers carry the values the
        /// host stored, and those values overwrite the local ones.
        /// </summary>
        public void OnCommitResult(int id, byte type, bool ok, string reason, string result)
        {
            // A refusal is logged before any matching, so even refusals for stale requests leave a
            // trace.
            if (!ok) LoopTrace.Note($"a change was REFUSED by the host (type {type}): {reason}");
            // Any answer at all, even a stale or refused one, shows that the host is answering
            // requests; `DropAllPending` resets this to `Unknown`.
            _hostChecks = HostChecks.Yes;
            // A confirm that arrives after we gave up on it still counts, as long as it's for the same kind of change.
            if (!_commits.TryGetValue(type, out InFlight f) && ok && type != Commit.Claim
                && _lateCommits.TryGetValue(id, out var late) && late.Item1 == type)
            {
                // Putting the parked request back into `_commits` lets the id check below pass, so
                // the late answer is handled exactly like a timely one.
                _lateCommits.Remove(id);
                _commits[type] = late.Item2;
                f = late.Item2;
                Plugin.Log.LogInfo($"[net] a late confirm from the host was applied ({(type == Commit.Talents ? "talents" : "perks")}).");
            }
            if (type == Commit.Claim)
                ClassTrace($"5 answer from host for #{id}: {(ok ? "ok" : "refused - " + reason)} (waiting for #{(_commits.TryGetValue(type, out InFlight waiting) ? waiting.Id.ToString() : "none")})");
            // Only the newest request of a type counts. For example, if #7 was replaced by #8, an
            // answer for #7 ends here and changes nothing.
            if (!_commits.TryGetValue(type, out f) || f.Id != id)
            {
                if (type == Commit.Claim) ClassTrace("5 ignored: an old or given-up request");
                // An ok answer to an abandoned class claim re-announces the class actually held,
                // which may be none, rather than switching to the claimed one.
                if (type == Commit.Claim && ok) ClassClaims.AnnounceLocal(Current?.id);
                return;
            }
            // The slot is freed before the answer is acted on, so a refusal leaves the player able
            // to send a new request straight away.
            _commits.Remove(type);
            if (type == Commit.Claim)
            {
                ClassDef d = Db.Get(f.ClassId);
                if (!ok || d == null)
                {
                    MenuSound(UiSound.Error);
                    // Keeps the refused class on screen so the player can press Play as again.
                    if (d != null) _viewClass = d;
                    // A reason beginning "taken by" is reworded by dropping its first 9
                    // characters, e.g. "taken by X" becomes "Taken by X".
                    Toast((reason.StartsWith("taken by") ? "Taken by " + reason.Substring(9)
                              : "Couldn't take that class: " + (d == null ? "unknown class" : reason))
                          + " - you're still on " + (Current?.name ?? "No class"), Bad, 4f);
                    return;
                }
                TakeClass(d);
                return;
            }
            // Refusals of talents or perks go to their own rollback handlers; anything that is not
            // type 1 is treated as perks.
            if (!ok)
            {
                if (type == Commit.Talents) TalentsRejected(reason);
                else PerksRejected(reason);
                return;
            }
            if (type == Commit.Talents)
            {
                ApplyTalentResult(result);
                return;
            }
            // The perk result is decoded into pick index to perk id, then checked against this
            // client's own offers before anything is applied; `Validate` returns an empty string
            // on success.
            Dictionary<int, string> picks = PerkAlloc.Decode(result);
            if (picks != null && PerkAlloc.Validate(_store.Data, picks) == "")
            {
                PerkAlloc.Apply(_store.Data, picks);
                PerksApplied(picks.Values);
                return;
            }
            // A result that fails decoding or validation leaves local perks untouched, even though
            // the host has applied it.
            Plugin.Log.LogWarning($"The host applied perk picks ({result}) that don't match this game's choices; ignored.");
        }

        // The host's answer is "classId|ranks": the ranks it actually stored for that class.
        void ApplyTalentResult(string result)
        {
            // The result is split at the first bar; `sep > 0` also rejects an empty class id. For
            // "cls|ranks", sep is 3, so the class is "cls" and the ranks are read after the bar. A
            // result with no bar, an unknown class or ranks that fail to decode returns without
            // changing anything.
            int sep = result.IndexOf('|');
            ClassDef cls = sep > 0 ? Db.Get(result.Substring(0, sep)) : null;
            ClassProgress prog = cls != null ? _store.ProgressFor(cls.id) : null;
            Dictionary<string, int> ranks = sep > 0 ? AttributeAlloc.Decode(result.Substring(sep + 1)) : null;
            if (cls == null || prog == null || ranks == null) return;
            foreach (KeyValuePair<string, int> kv in ranks)
            {
                // Ranks are keyed by node key and looked up in that class's tree, and unknown keys
                // are skipped. Each value is clamped to the range 0 to maxRank, so a host rank of
                // 7 on a node with maxRank 5 is stored as 5.
                NodeDef n = TalentAlloc.Find(cls, kv.Key).node;
                if (n != null) prog.SetRank(n.id, Mathf.Clamp(kv.Value, 0, n.maxRank));
            }
            TalentsApplied();
        }

        /// <summary>
        /// Times out waiting requests using unscaled time, so pausing or slowing the game does not
        /// stretch the wait. Class claims wait 3 s and talents or perks wait 5 s. The first timeout
        /// resends the same id and payload and restarts the clock; the second gives up. For
        /// example, a talent request sent at t=10 is resent at t=15 and abandoned at t=20.
        /// </summary>
        void TickCommits()
        {
            if (_commits.Count == 0) return;
            float now = Time.unscaledTime;
            // Expired types are collected first because removing from `_commits` while looping
            // over it would throw.
            List<byte> due = null;
            foreach (KeyValuePair<byte, InFlight> kv in _commits)
            {
                InFlight f = kv.Value;
                float wait = kv.Key == Commit.Claim ? 3f : 5f;
                if (now - f.SentAt < wait) continue;
                if (!f.Retried)
                {
                    f.Retried = true;
                    f.SentAt = now;
                    Net.SendCommit(f.Id, kv.Key, RunInfo.Key, f.Payload);
                    continue;
                }
                (due ?? (due = new List<byte>())).Add(kv.Key);
            }
            if (due == null) return;
            foreach (byte type in due)
            {
                InFlight f = _commits[type];
                // The abandoned request stays reachable by id, so an answer that arrives
                // afterwards can still be applied by `OnCommitResult`.
                _lateCommits[f.Id] = (type, f);
                _commits.Remove(type);
                // The queued choices of that type are dropped, so the player starts from what is
                // actually saved.
                if (type == Commit.Talents) _talentPending.Clear();
                if (type == Commit.Perks) _perkPending.Clear();
                MenuSound(UiSound.Error);
                if (type == Commit.Claim)
                {
                    ClassTrace($"5 timed out: no answer to claim #{f.Id} ({f.ClassId}) after a retry - still {Current?.id ?? "no class"}");
                    ClassDef d = Db.Get(f.ClassId);
                    if (d != null) _viewClass = d;
                    Toast("Couldn't reach the host - class not changed. Press Play as to try again.", Bad, 5f);
                    Plugin.Log.LogWarning("[net] the host never answered a class pick: class not changed.");
                    continue;
                }
                string noun = "Changes not saved";
                Toast($"Couldn't reach the host - {noun.ToLowerInvariant()}", Bad, 4f);
                Plugin.Log.LogWarning(
                    $"[net] the host never answered a confirm ({(type == Commit.Talents ? "talents" : "perks")}): {noun}.");
            }
        }

        /// <summary>
        /// The charge is always refunded; an empty message means the loss is silent, with no toast
        /// and no sound.
        /// </summary>
        public void OnActionLost(string msg)
        {
            RefundCharge();
            if (msg == "") return;
            Toast(msg, Color.gray, 3f);
            MenuSound(UiSound.Error);
        }

        // Gives up on everything still waiting for the host; an answer that turns up later can still be applied.
        public void CancelPendingRequests(string why)
        {
            // Attribute requests are tracked separately: clearing `_attrInFlight` and setting
            // `_attrLateOk` lets a late attribute answer still be taken.
            bool cancelled = false;
            if (_attrInFlight != null)
            {
                _attrInFlight = null;
                _attrLateOk = true;
                cancelled = true;
            }
            if (_commits.Count > 0)
            {
                if (_commits.ContainsKey(Commit.Talents)) _talentPending.Clear();
                if (_commits.ContainsKey(Commit.Perks)) _perkPending.Clear();
                foreach (KeyValuePair<byte, InFlight> kv in _commits)
                    _lateCommits[kv.Value.Id] = (kv.Key, kv.Value);
                // The parked map is capped by clearing it entirely once it holds more than 20
                // entries, so late answers for everything parked before then are ignored.
                if (_lateCommits.Count > 20) _lateCommits.Clear();
                _commits.Clear();
                cancelled = true;
            }
            // Loops over a copy of the keys so that `GiveUpBuy` can change `_pendingBuys` without
            // breaking the loop.
            foreach (int buy in new List<int>(_pendingBuys.Keys))
            {
                GiveUpBuy(buy, "");
                cancelled = true;
            }
            // The toast and log appear only if something was actually waiting.
            if (!cancelled) return;
            Toast(why + " - changes not saved", Bad, 4f);
            Plugin.Log.LogWarning("[net] " + why + ": cancelled what was waiting on the host.");
        }

        /// <summary>
        /// Unlike `CancelPendingRequests`, nothing is parked in `_lateCommits`, so any answer that
        /// arrives later falls into the ignored branch of `OnCommitResult`. Host-check state and
        /// the Play as target are also reset.
        /// </summary>
        void DropAllPending()
        {
            _talentPending.Clear();
            _perkPending.Clear();
            _commits.Clear();
            _hostChecks = HostChecks.Unknown;
            _playAsTarget = null;
        }

        /// <summary>
        /// Perks of rarity 2 or higher, and cursed perks, get a 3 px border instead of 2 px. Rarity
        /// 3 or higher, or cursed, adds a second ring 3 px outside the frame. That ring's alpha
        /// pulses between 0.05 and 0.65, twice as fast on cursed perks, and stays fixed at 0.5 with
        /// reduced effects on.
        /// </summary>
        void PerkFrame(Rect r, PerkDef p, float alpha)
        {
            Color c = Perks.ColorOf(p);
            Border(r, new Color(c.r, c.g, c.b, alpha), p.rarity >= 2 || p.cursed ? 3f : 2f);
            if (p.rarity < 3 && !p.cursed) return;
            float pulse = Reduced ? 0.5f : 0.35f + 0.3f * Mathf.Sin(Time.unscaledTime * (p.cursed ? 5f : 2.5f));
            Border(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f),
                new Color(c.r, c.g, c.b, pulse * alpha), 2f);
        }

        /// <summary>
        /// A flash fades linearly over 1.5 seconds, so halfway through its alpha is 0.5.
        /// The entry is removed once it expires, so each key flashes once per stamp.
        /// </summary>
        void FlashEdge(Rect r, Dictionary<string, float> flashes, string key)
        {
            if (!flashes.TryGetValue(key, out float at)) return;
            float age = (Time.unscaledTime - at) / 1.5f;
            if (age >= 1f) { flashes.Remove(key); return; }
            Border(r, new Color(1f, 0.85f, 0.35f, 1f - age), 4f);
        }

        /// <summary>
        /// Lays out the bar from right to left: Confirm sits at the right edge, then its glyph 8 px
        /// before it, then a 16 px gap, Reset, its glyph, another 16 px gap and Undo. All remaining
        /// width goes to the summary. Pad glyphs are shown only when the last input device was a
        /// pad that is still connected.
        /// </summary>
        void DrawPendingBar(Rect bar, string summary, bool has, bool busy, Action confirm, Action reset)
        {
            Box(bar, false, false, false);
            ModConfig cfg = Plugin.Cfg;
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            string kind = Pad.Kind;
            string resetG = pad ? PadLabel(cfg.PadAttrResetButton.Value, kind) : KeyLabel(cfg.MenuAttrResetKey.Value);
            string applyG = pad ? PadLabel(cfg.PadAttrConfirmButton.Value, kind) : KeyLabel(cfg.MenuAttrConfirmKey.Value);

            // The width fits the longer of the two labels, so the button keeps its size when it
            // switches between Confirm and Applying.
            float btnW = Mathf.Max(150f, Mathf.Max(TextW("> APPLYING...", _btn), TextW("> CONFIRM", _btn)) + 24f);
            float glyphRow = GlyphRowH;
            float btnH = Mathf.Min(BtnH, bar.height - 8f);
            // One slot width for the glyph in front of every button, not width-calibrated per button.
            string glyphReset = KeyLabel(cfg.MenuAttrResetKey.Value);
            string glyphApply = KeyLabel(cfg.MenuAttrConfirmKey.Value);
            string padReset = PadLabel(cfg.PadAttrResetButton.Value, kind);
            string padApply = PadLabel(cfg.PadAttrConfirmButton.Value, kind);
            // The slot is the widest of all four keyboard and pad glyphs, so the buttons stay put
            // when the player changes device.
            float glyphSlot = Mathf.Max(Mathf.Max(GlyphW(glyphReset), GlyphW(glyphApply)),
                                        Mathf.Max(GlyphW(padReset), GlyphW(padApply)));
            // Returns the shared slot whatever glyph it is given.
            float GW(string g) => glyphSlot;

            float by = bar.y + (bar.height - btnH) / 2f;
            var applyBtn = new Rect(bar.xMax - PadIn - btnW, by, btnW, btnH);
            float applyGlyphX = applyBtn.x - 8f - GW(applyG);
            var resetBtn = new Rect(applyGlyphX - 16f - btnW, by, btnW, btnH);
            float resetGlyphW = GW(resetG);
            float resetGlyphX = resetBtn.x - 8f - resetGlyphW;
            float undoW2 = Mathf.Max(120f, TextW("> UNDO", _btn) + 24f);
            var undoBtn = new Rect(resetGlyphX - 16f - undoW2, by, undoW2, btnH);
            float sumLine = LineH(_smallLine);
            // The summary never gets less than 60 px, even when the buttons leave less room than
            // that.
            float sumW = Mathf.Max(60f, undoBtn.x - bar.x - PadIn - 16f);

            // One line while it fits, measured in the font we'll draw it in; only a long multi-change summary
            // falls back to wrapping inside the two lines the row has.
            if (TextW(summary, _smallLine) <= sumW)
                Label(new Rect(bar.x + PadIn, bar.y + (bar.height - sumLine) / 2f, sumW, sumLine + 2f),
                    summary, _smallLine);
            else
                Label(new Rect(bar.x + PadIn, bar.y + 4f, sumW, bar.height - 8f), summary, _small);

            // Every action is disabled while nothing is pending or a request is in flight; Undo
            // also needs undo history.
            bool canAct = has && !busy;
            DrawGlyph(new Rect(resetGlyphX, bar.y + (bar.height - glyphRow) / 2f, resetGlyphW, glyphRow), resetG, canAct);
            if (Btn(undoBtn, "Undo", canAct && CanUndo)) UndoLast();
            if (Btn(resetBtn, "Reset", canAct)) reset();
            DrawGlyph(new Rect(applyGlyphX, bar.y + (bar.height - glyphRow) / 2f, GW(applyG), glyphRow), applyG, canAct);
            if (Btn(applyBtn, busy ? "Applying..." : "Confirm", canAct)) confirm();
        }

        /// <summary>
        /// Builds a line such as "3 pending: name +2, name +1". Nodes that are not found in the
        /// current class are left out of the list, but the count comes from `TalentPendingTotal`.
        /// </summary>
        string TalentSummary(bool busy)
        {
            if (busy) return "<color=#73ff66><b>Applying...</b></color>";
            if (!TalentsHavePending || Current == null)
                return "<color=#9a9ca0>Click a talent (or select it) to add a point, right-click (or the remove button) to take it back, then confirm.</color>";
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in _talentPending)
            {
                NodeDef n = TalentAlloc.Find(Current, kv.Key).node;
                if (n != null) parts.Add($"{n.name} +{kv.Value}");
            }
            return $"<color=#73ff66><b>{TalentPendingTotal()} pending:</b></color>  " + string.Join(", ", parts);
        }

        /// <summary>
        /// Shows the raw perk id when the perk definition can't be found.
        /// </summary>
        string PerkSummary(bool busy)
        {
            if (busy) return "<color=#73ff66><b>Applying...</b></color>";
            if (!PerksHavePending) return "<color=#9a9ca0>Select a perk for each pick, then confirm.</color>";
            var parts = new List<string>();
            foreach (KeyValuePair<int, string> kv in _perkPending)
                parts.Add(Plugin.Rpg.Perk(kv.Value)?.name ?? kv.Value);
            return $"<color=#73ff66><b>{_perkPending.Count} selected:</b></color>  " + string.Join(", ", parts);
        }

        /// <summary>Everything waiting to be confirmed, one line each.</summary>
        List<string> PendingLines()
        {
            // Gives one line per kind of change. Counts are pluralised by hand, so 1 gives "1
            // change" and 2 gives "2 changes". Talents are listed only while a class is held.
            var lines = new List<string>();
            if (SettingsSync.Unsaved)
            {
                int n = SettingsSync.UnsavedCount();
                lines.Add($"Settings: {n} change{(n == 1 ? "" : "s")} not saved");
            }
            if (TalentsHavePending && Current != null)
            {
                int n = TalentPendingTotal();
                lines.Add($"Class: {n} talent point{(n == 1 ? "" : "s")} ({Current.name})");
            }
            if (AttrHasPending)
            {
                int n = AttrPendingTotal();
                lines.Add($"Attributes: {n} point{(n == 1 ? "" : "s")}");
            }
            if (PerksHavePending) lines.Add($"Perks: {_perkPending.Count} pick{(_perkPending.Count == 1 ? "" : "s")}");
            return lines;
        }

        /// <summary>
        /// Each kind is sent only if it has something queued; unsaved settings are not handled
        /// here.
        /// </summary>
        void ConfirmAll()
        {
            if (TalentsHavePending) ConfirmTalents();
            if (AttrHasPending) ConfirmAttributes();
            if (PerksHavePending) ConfirmPerks();
        }

        /// <summary>
        /// Clears only the local queues; requests already waiting in `_commits` are unaffected.
        /// </summary>
        void DiscardAll()
        {
            _talentPending.Clear();
            _attrPending.Clear();
            _perkPending.Clear();
        }

        string PlayAsText(ClassDef def)
        {
            // With no class held, the text depends on whether class claims are active, i.e.
            // whether the class becomes exclusive to this player.
            if (Current == null || CurrentProgress == null)
                return ClassClaims.Active
                    ? $"{def.name} will be yours for this game - nobody else can play it while you do."
                    : $"You'll play {def.name} for this run.";
            var sb = new System.Text.StringBuilder();
            sb.Append($"You'll stop playing {Current.name}. Your {Current.name} progress (level {CurrentProgress.level}, ");
            sb.Append($"{CurrentProgress.SpentPoints()} talent points) is kept and comes back if you switch back - nothing is refunded or lost. ");
            sb.Append("Attributes, gear and perks are shared by all your classes and stay.");
            // Queued talent points are the only thing a switch throws away, so they get the red
            // warning.
            if (TalentsHavePending)
                sb.Append($" <color=#ff9999>Your {TalentPendingTotal()} unconfirmed talent points will be discarded.</color>");
            sb.Append(MilestoneSwitchText(def));
            return sb.ToString();
        }

        // -- performance preferences --

        void DrawPerfSettings(Rect area, ref float y)
        {
            ModConfig cfg = Plugin.Cfg;

            // The section's reset restores the Medium preset.
            SectionWithReset(area, ref y, "PERFORMANCE", "For slower computers. Only for you, and only how things look: gameplay is the same", () => PerfVis.Apply(PerfPreset.Medium, false));
            PerfPreset p = cfg.PerfPreset.Value;
            PerfPreset cur = PerfVis.Matching();
            float rowH = SettingRowH, sw = area.width;
            var rowArea = new Rect(area.x, y, sw, rowH);
            Card(rowArea, false, false, false);
            float lh = LineH(_bodyB), labW = Mathf.Clamp(sw * 0.2f, 110f, 200f);
            ShadowLabel(new Rect(rowArea.x + PadIn, rowArea.y + (rowH - lh) / 2f, labW, lh + 2f), "PRESET", _bodyB, TextMain);
            float rx = rowArea.x + PadIn + labW, ph = BtnH - 4f, py = rowArea.y + (rowH - ph) / 2f;
            foreach (PerfPreset pp in PerfButtons)
            {
                string name = pp.ToString();
                float w = BtnW(name, 90f);
                // Buttons that would overflow the row stop the loop, so a narrow window hides the
                // trailing presets.
                if (rx + w > rowArea.xMax - PadIn) break;
                var pr = new Rect(rx, py, w, ph);
                // Auto is lit only when Auto is the saved preset. Any other button is lit only
                // when the saved preset is not Auto and the current values match it. For example,
                // Auto saved with values equal to Medium lights Auto alone.
                bool active = pp == PerfPreset.Auto ? p == PerfPreset.Auto : p != PerfPreset.Auto && cur == pp;
                NoteSetting(pr, "Performance: " + name);
                // Clicking the preset that is already lit does nothing.
                if (UBtn(pr, name, active ? BtnKind.Selected : BtnKind.Plain) && !active)
                {
                    PerfVis.Apply(pp);
                    MenuSound(UiSound.Confirm);
                    Toast("Performance: " + name, Good, 2f);
                }
                rx += w + 8f;
            }
            // The Custom chip appears only when the values match no preset, and only if it fits
            // after the buttons.
            if (p != PerfPreset.Auto && cur == PerfPreset.Custom && rx + ChipW("Custom", true) < rowArea.xMax - PadIn)
                Chip(rx, rowArea.y + (rowH - ChipH) / 2f, UiStatus.Pending, "Custom");
            y += rowH + 4f;
            string desc = p == PerfPreset.Auto
                ? "Auto: " + (cfg.PerfAutoPicked.Value != "" ? "picked " + cfg.PerfAutoPicked.Value + "." : "it picks after your first minute in a level.")
                : PerfVis.Describe(cur == PerfPreset.Custom ? PerfPreset.Custom : cur);
            y = Note(area, y, desc);

            HudGroup(area, ref y, "THE MOST EXPENSIVE VISUALS", "Each on its own (changing one makes the preset Custom)");
            HudToggles(area, ref y, new[]
            {
                ("Reduced effects", cfg.ReducedEffects, true),
                ("Outlines on scanned loot", cfg.HudScanOutlines, true),
                ("Light beams", cfg.HudBeams, true)
            });

            // Each flow cell is sized for its widest value text, so a cell does not resize as its
            // value changes.
            FlowBegin();
            int cC = FlowCell(ValueGroupW("ELEMENT VISUALS", "REDUCED"));
            int cN = FlowCell(ValueGroupW("NAMEPLATE RANGE", "60 M"));
            int cRg = FlowCell(ValueGroupW("HEALTH BAR RANGE", "120 M"));
            int cFx = FlowCell(ValueGroupW("FLOOR RINGS", "12"));
            FlowRow(area, ref y);
            ElementVfx cev = cfg.ElementVfx.Value;
            // Both steppers start from `cev`, the value read when the row was drawn, and wrap
            // around the three options using modulo 3.
            Action enh = () => SettingsSync.SaveLocalChange(() => cfg.ElementVfx.Value = (ElementVfx)(((int)cev + 1) % 3));
            Action eprv = () => SettingsSync.SaveLocalChange(() => cfg.ElementVfx.Value = (ElementVfx)(((int)cev + 2) % 3));
            // Stepping it right by two is stepping it once to the left, round the three-value cycle.
            ValueGroup(_flowR[cC], "ELEMENT VISUALS", cev.ToString().ToUpperInvariant(), eprv, enh, null, "", enh);
            PerfStep(_flowR[cN], "NAMEPLATE RANGE", cfg.NameplateRange, 5f, 60f, 5f, " M");
            PerfStep(_flowR[cRg], "HEALTH BAR RANGE", cfg.PerfBarRange, 10f, 120f, 5f, " M");
            int cfl = cfg.PerfFxRings.Value;
            // Floor rings range from 4 to 12; a null action at either end disables that arrow.
            ValueGroup(_flowR[cFx], "FLOOR RINGS", cfl.ToString(),
                cfl > 4 ? () => SettingsSync.SaveLocalChange(() => cfg.PerfFxRings.Value = cfl - 1) : (Action)null,
                cfl < 12 ? () => SettingsSync.SaveLocalChange(() => cfg.PerfFxRings.Value = cfl + 1) : (Action)null);
            y = Note(area, y, "Reduced effects also makes the HUD refresh 3 times a second instead of 7, and stops menu animations. Debug > PerfProbe measures what RepoRPG costs on your computer (BepInEx/config/RepoRPG_perf.txt).");
            y += 16f;
        }

        /// <summary>
        /// The shown value is clamped to min to max even if the config holds something outside that
        /// range. The 0.01 tolerance absorbs float error, so with a range of 5 to 60 in steps of 5,
        /// a value of 60 offers no plus and 55 steps up to exactly 60.
        /// </summary>
        void PerfStep(Rect r, string label, ConfigEntry<float> e, float min, float max, float step, string unit)
        {
            float v = Mathf.Clamp(e.Value, min, max);
            ValueGroup(r, label, $"{v:0}{unit}",
                v > min + 0.01f ? () => SettingsSync.SaveLocalChange(() => e.Value = Mathf.Max(min, v - step)) : (Action)null,
                v < max - 0.01f ? () => SettingsSync.SaveLocalChange(() => e.Value = Mathf.Min(max, v + step)) : (Action)null);
        }

        /// <summary>
        /// Read on every use, so a change to the setting takes effect on the next frame drawn.
        /// </summary>
        bool Reduced => Plugin.Cfg.ReducedEffects.Value;

        void DrawPerksTab(Rect area)
        {
            RunSave run = _store.Data;
            bool busy = PerksBusy;
            // Re-check the pending picks against the offers we have now, and drop them if they no longer match.
            List<List<string>> sets = PerkAlloc.Sets(run);
            // The host's count, but only if there are offers to show: a pending count with no set would
            // otherwise read as a permanent "offer pending".
            int pending = Mathf.Min(run.perkPicksPending, sets.Count);
            // An empty first offer set means nothing can be shown, so there are no picks.
            if (pending > 0 && sets[0].Count == 0) pending = 0;
            // Stale picks are dropped only while no request is in flight, so picks already sent
            // keep their state until the host answers.
            if (!busy && PerksHavePending && PerkAlloc.Validate(run, _perkPending) != "") _perkPending.Clear();
            if (pending > 0) NotePerkOffer(sets, pending);
            // An unset view, or the picks view with nothing to pick, falls back to picks when
            // there are any and to owned perks (view 1) otherwise.
            if (_perkView < 0 || (_perkView == 0 && pending == 0)) _perkView = pending > 0 ? 0 : 1;

            // How many levels between perk picks.
            int every = Plugin.Cfg.PerkEvery.Value;
            // With a milestone of 10 and a pick every 5 levels, this reads "level 15"; a value of
            // 0 or less means perks are off.
            string head = every > 0 ? $"Next pick at level {run.perkMilestone + every} of your best class this run."
                                    : "Perks are turned off by the host.";
            string notice = pending > 0
                ? $"<color=#ffb21e><b>{pending} PERK PICK{(pending > 1 ? "S" : "")} READY</b></color> - select one{(pending > 1 ? " for each pick" : "")}, then confirm.  {head}"
                : head;
            float noticeH = TextH(notice, _body, area.width);
            Label(new Rect(area.x, area.y, area.width, noticeH + 2f), notice, _body);
            if (pending > 0)
                NoticeHighlight("perk", new Rect(area.x, area.y, area.width, noticeH + 2f));
            float ty = area.y + noticeH + 4f;

            float tabW = Mathf.Max(150f, TextW("> ALL PERKS", _btn) + 24f);
            // There are three view tabs; the first is disabled unless picks are pending, and the
            // selected one gets a 3 px accent underline.
            for (int i = 0; i < 3; i++)
            {
                var tr = new Rect(area.x + i * (tabW + 8f), ty, tabW, BtnH);
                string view = i == 0 && pending > 0 ? $"{PerkViewNames[i]} ({pending})" : PerkViewNames[i];
                if (Btn(tr, view, i != 0 || pending > 0))
                {
                    _perkView = i;
                    _perkScroll = Vector2.zero;
                    _searching = false;
                }
                if (_perkView == i) Fill(new Rect(tr.x, tr.yMax - 3f, tr.width, 3f), Accent);
            }
            ty += BtnH + 16f;

            // The body keeps at least 60 px of height even when the header fills the area.
            var body = new Rect(area.x, ty, area.width, Mathf.Max(60f, area.yMax - ty));
            if (_perkView == 0) DrawPerkPicks(body, run, sets, pending, busy);
            else if (_perkView == 1) DrawOwnedPerks(body, run);
            else DrawAllPerks(body, run, sets);

            PendingActs(PerkSummary(busy), PerksHavePending, busy, ConfirmPerks, ResetPerks);
            ShowDetail(TabDetail("Point at a perk", "What it does, its tags and how it evolves show here."));
        }

        void FillPerkDetail(DetailInfo d, RunSave run, PerkDef def, bool hidden, int pick)
        {
            // An undiscovered perk shows only its silhouette and returns before its name, colour,
            // effects or actions are filled in.
            bool owned = run.perks.Contains(def.id), evolved = Perks.IsEvolved(run, def.id), banished = run.banished.Contains(def.id);
            d.Type = hidden ? "Legendary perk" : StripRich(PerkKindLine(def));
            if (hidden)
            {
                d.Name = "? ? ?";
                d.Status.Add((UiStatus.Locked, "Not discovered"));
                d.Now = SilhouetteText;
                return;
            }
            d.Name = evolved ? def.evolveName : def.name;
            d.NameColor = Perks.ColorOf(def);
            // Only one main status is shown: evolved wins over owned, which wins over on offer. An
            // owned perk that `Perks.Counts` rejects shows as Off.
            if (evolved) d.Status.Add((UiStatus.Maxed, "Evolved"));
            else if (owned) d.Status.Add(Perks.Counts(def) ? (UiStatus.Equipped, "Owned") : (UiStatus.Locked, "Off"));
            else if (pick >= 0) d.Status.Add((UiStatus.Available, "On offer"));
            if (banished) d.Status.Add((UiStatus.Locked, "Banished"));
            if (def.cursed) d.Status.Add((UiStatus.Cursed, ""));

            string fx = PerkFx(def);
            d.Now = (evolved ? def.evolveDesc + "\n<color=#9a9ca0>Evolved from " + def.name + ".</color>" : def.desc)
                    + (fx != "" ? "\n<color=#9a9ca0>" + fx + "</color>" : "");
            if (def.Evolves && !evolved) d.NextNote = EvolveLine(run, def);
            // A pick of 0 or more means this perk is offered at that pick index; a negative pick
            // means browsing only, with no action.
            if (pick >= 0)
            {
                // What taking it would change, shown ahead of time.
                List<string> effect = Perks.PickPreview(run, def);
                if (effect.Count > 0) d.Needs = string.Join("\n", effect);
                // The index and id are copied into locals for the button's closure.
                int pi = pick;
                string perkId = def.id;
                bool selected = _perkPending.TryGetValue(pi, out string cur) && cur == perkId;
                // The same button selects or unselects for that pick and is disabled while perks
                // are being applied.
                d.Act(selected ? "Unselect" : "Select", BtnKind.Primary, !PerksBusy, () => PerkSelect(pi, perkId));
            }
        }

        // The kind, in the perk's own colour, then the tags.
        string PerkKindLine(PerkDef p)
            => $"<color={Hex(Perks.ColorOf(p))}><b>{Perks.LabelOf(p).ToUpperInvariant()}</b></color>"
               + (p.tags.Length > 0 ? $"<color=#9a9ca0>  ·  {Perks.TagLine(p)}</color>" : "");
    }
}
