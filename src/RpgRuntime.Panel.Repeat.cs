/*
 * Builds and draws the menu's bottom strip of input prompts, and holds pending talent, perk and
 * class-pick changes until they are applied here or answered by the host. BuildPrompts fills the
 * shared _prompts list. PromptStripHeight builds it in maximal mode to reserve the strip's height,
 * and DrawPadHints rebuilds it for the current state and lays it out with the same row metrics.
 * Pending edits live in _talentPending and _perkPending. The Confirm methods validate them, then
 * either apply them directly when DecideLocally holds or hand them to Send, which records one
 * in-flight request per commit type in _commits. OnCommitResult matches host answers by type and
 * id before applying or rejecting them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private bool TalentsHavePending => _talentPending.Count > 0;
        private bool PerksHavePending => _perkPending.Count > 0;

        /// <summary>
        /// A commit type counts as busy from Send until OnCommitResult removes its entry, so edits
        /// to that part are refused while a request waits.
        /// </summary>
        private bool TalentsBusy => _commits.ContainsKey(Commit.Talents);
        private bool PerksBusy => _commits.ContainsKey(Commit.Perks);
        private bool ClaimBusy => _commits.ContainsKey(Commit.Claim);

        /// <summary>Build the bottom strip: every action this tab responds
        /// to, as label-above-button chips. <paramref name="maximal"/>
        /// lists every action regardless of state, for the height probe
        /// (so the strip measures for its worst case, never for the
        /// moment).</summary>
        private void BuildPrompts(bool maximal)
        {
            // _prompts is shared with PromptRows and DrawPadHints, so the most recent BuildPrompts
            // call decides what the next measure or draw sees.
            _prompts.Clear();
            var c = Plugin.Cfg;
            // Pad glyphs are used only when the pad was the last navigation device and is still
            // connected; otherwise keyboard labels are shown.
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            string kind = Pad.Kind;
            // G yields a one-glyph array, either the pad chord's label or the key's label,
            // depending on pad.
            string[] G(string padChord, KeyCode key) => pad
                ? new[] { PadLabel(padChord, kind) }
                : new[] { KeyLabel(key) };

            _prompts.Add((pad ? new[] { PadLabel("up", kind) } : new[] { "WASD" }, "Move"));
            // With a dialog open only move, select and cancel are offered, but maximal mode skips
            // this early return so the height probe still sees the full list.
            if (_dialogOpen && !maximal)
            {
                _prompts.Add((G(c.PadConfirmButton.Value, c.MenuConfirmKey.Value), "Select"));
                _prompts.Add((G(c.PadBackButton.Value, c.MenuBackKey.Value), "Cancel"));
                return;
            }
            // Adjust is offered only in pad mode while the focused row is the one that set
            // _adjustKey; an _adjustKey of 0 means no row can be adjusted.
            bool attr = maximal ||
                (_adjustKey != 0 && _adjustKey == _focusKey && _padMode);
            if (attr)
                _prompts.Add((pad ? new[] { "D-PAD L/R" } : new[] { "A/D" }, "Adjust"));
            // The confirm button reads "Confirm" only while adjusting a row that supplied an
            // _adjConfirm callback; otherwise it reads "Select".
            _prompts.Add((G(c.PadConfirmButton.Value, c.MenuConfirmKey.Value),
                          maximal || (attr && _adjConfirm != null) ? "Confirm" : "Select"));
            _prompts.Add((G(c.PadBackButton.Value, c.MenuBackKey.Value), "Back"));
            _prompts.Add((pad
                ? new[] { PadLabel(c.PadMainTabLeftButton.Value, kind),
                          PadLabel(c.PadMainTabRightButton.Value, kind) }
                : new[] { "1-4" }, "Main tabs"));
            _prompts.Add((pad
                ? new[] { PadLabel(c.PadTabLeftButton.Value, kind),
                          PadLabel(c.PadTabRightButton.Value, kind) }
                : new[] { KeyLabel(c.MenuTabLeftKey.Value), KeyLabel(c.MenuTabRightKey.Value) },
                "Sub-tabs"));
            // The secondary action appears only while its owning row (_secondaryKey) has focus in
            // pad mode, and it uses that row's own label.
            if (maximal || (_secondaryAction != null && _secondaryKey == _focusKey && _padMode))
                _prompts.Add((G(c.PadSecondaryButton.Value, c.MenuSecondaryKey.Value),
                              maximal ? "Action" : _secondaryLabel));
            // An out-of-range tab index yields an empty name, which TabHasPending maps to false.
            string curTab = _tab < TabNames.Length ? TabNames[_tab] : "";
            if (maximal || TabHasPending(curTab))
            {
                _prompts.Add((G(c.PadAttrConfirmButton.Value, c.MenuAttrConfirmKey.Value), "Apply"));
                // reuse is true when the Reset binding is the same as the secondary binding that
                // is already shown, so Reset gets no second chip for one button. Pad names are
                // compared trimmed and lower-cased, so " Y" and "y" count as equal.
                bool reuse = !maximal &&
                    (_secondaryAction != null && _secondaryKey == _focusKey && _padMode &&
                     (pad
                        ? c.PadAttrResetButton.Value.Trim().ToLowerInvariant() ==
                          c.PadSecondaryButton.Value.Trim().ToLowerInvariant()
                        : c.MenuAttrResetKey.Value == c.MenuSecondaryKey.Value));
                if (!reuse)
                    _prompts.Add((G(c.PadAttrResetButton.Value, c.MenuAttrResetKey.Value), "Reset"));
                // Undo has a keyboard binding only, so it never appears on the pad strip.
                if (!pad && (maximal || CanUndo))
                    _prompts.Add((new[] { KeyLabel(c.MenuUndoKey.Value) }, "Undo"));
            }
            // The class-view toggle names the view it switches to: "Trees" while effects are
            // showing, "Effects" otherwise.
            if (maximal || (curTab == "Class" && RunReady)) _prompts.Add((G(c.PadClassViewButton.Value, c.MenuClassViewKey.Value),
                          maximal ? "Effects" : _showEffects ? "Trees" : "Effects"));
            if (!pad && (maximal || curTab == "Guide")) _prompts.Add((new[]
                             {_searching ? "ENTER" : KeyLabel(c.MenuSecondaryKey.Value)},
                          _searching ? "Done searching" : "Search guide"));
            // The Host tab's search prompts depend on state: while typing a search on keyboard, it
            // offers finish, jump to results and clear; otherwise it offers the pad button or "/"
            // and CTRL+F to start searching.
            if (!maximal && curTab == "Host" && !_presetTyping)
            {
                if (_searching && !pad)
                {
                    _prompts.Add((new[] { "ENTER" }, "Done"));
                    _prompts.Add((new[] { "DOWN" }, "Results"));
                    _prompts.Add((new[] { "ESC" }, "Clear"));
                }
                else if (!_searching)
                    _prompts.Add((pad ? new[] { PadLabel(c.PadSearchButton.Value, kind) }
                        : new[] { "/", "CTRL+F" }, "Search"));
            }
            if (!maximal && curTab == "Guide" && !_searching && pad)
                _prompts.Add((new[] { PadLabel(c.PadSearchButton.Value, kind) }, "Search"));
            // A non-zero _numEditKey means a number field is being typed into, so ENTER and ESC
            // get their own prompts.
            if (!pad && !maximal && _numEditKey != 0)
                { _prompts.Add((new[] { "ENTER" }, "Set value"));
                  _prompts.Add((new[] { "ESC" }, "Cancel")); }
            if (!pad && !maximal && curTab == "Host" && _searching &&
                _presetEdit != PresetEdit.None)
                { _prompts.Add((new[] { "ENTER" }, "Save name"));
                  _prompts.Add((new[] { "ESC" }, "Cancel")); }
            if (!pad && (maximal || !_dialogOpen))
                _prompts.Add((new[] { "5-9" }, "Gear, Shop, Votes, Contracts, Settings"));
            // Scroll is offered only when at least one scroll view has registered a height.
            if (maximal || _scrollViewHeights.Count > 0)
                _prompts.Add((pad ? new[] { PadLabel("rs", kind) } : new[] { "WHEEL" }, "Scroll"));
        }

        /// <summary>
        /// Face-button glyphs get their pad family's color. Any other glyph falls back to Accent,
        /// including joined chords such as "LB+A" and keyboard keys.
        /// </summary>
        private static Color GlyphColor(string g)
        {
            switch (g)
            {
                case "A": return new Color(0.45f, 0.85f, 0.3f);         // green
                case "B": return new Color(0.95f, 0.35f, 0.3f);         // red
                case "X": return new Color(0.35f, 0.6f, 1f);            // blue
                case "Y": return new Color(1f, 0.85f, 0.25f);           // yellow
                case "CROSS": return new Color(0.45f, 0.6f, 1f);
                case "CIRCLE": return new Color(1f, 0.4f, 0.4f);
                case "SQUARE": return new Color(0.95f, 0.5f, 0.85f);
                case "TRIANGLE": return new Color(0.4f, 0.9f, 0.7f);
                default: return Accent;
            }
        }

        /// Width of one action glyph: compact chip, scaled for the
        /// prompt font and clamped to the standing minimum.
        private float GlyphW(string g)
        {
            // _measure is reused for every measurement, so its text is overwritten on each call.
            _measure.text = g;
            // Text width plus 14 units of padding scaled by _fontMul, never narrower than
            // PromptRowH, so a one-letter glyph is at least as wide as it is tall.
            return Mathf.Max(PromptRowH, _tabStyle.CalcSize(_measure).x + 14f * _fontMul);
        }
        private float LabelW(string label)
        {
            _measure.text = label.ToUpperInvariant();
            return _promptStyle.CalcSize(_measure).x + 2f;
        }

        /// <summary>
        /// Each glyph adds its width plus 4, then 4 more before the label. Example: glyphs of 30
        /// and 30 with a 60-wide label give 34 + 34 + 4 + 60 = 132. DrawPadHints advances x by the
        /// same amounts, so this must stay in step with it.
        /// </summary>
        private float PromptW((string[] g, string label) p)
        {
            float w = 0f;
            foreach (var g in p.g) w += GlyphW(g) + 4f;
            return w + 4f + LabelW(p.label);
        }

        /// Rows the bottom strip wraps into at this width, and the
        /// gap that layout wants. The loose gap (spread the row) only
        /// exists while it keeps the strip one line; when there's no
        /// room left to grow, the tight gap gets tried before the
        /// wrap does.
        private int PromptRows(float width, out float gap)
        {
            // Gaps fall only between prompts, so n prompts need n - 1 gaps. Example: total 900, n
            // = 8, width 1000 gives 900 + 22 * 7 = 1054 > 1000, so the tight gap is tried next.
            float total = 0f;
            foreach (var p in _prompts) total += PromptW(p);
            int n = _prompts.Count;
            // Loose gap: one line, spread out.
            gap = 22f;
            if (total + gap * (n - 1) <= width) return 1;
            // Tight gap: still one line, buttons closer together.
            gap = PromptGapTight;
            if (total + gap * (n - 1) <= width) return 1;
            // Greedy wrap: a prompt starts a new row when it would overflow and is not already
            // first on its row. A single prompt wider than the width therefore still takes one row
            // by itself.
            int rows = 1;
            float x = 0f;
            foreach (var p in _prompts)
            {
                float w = PromptW(p);
                if (x > 0f && x + w > width) { rows++; x = 0f; }
                // The gap is added after every prompt, so x already includes the spacing before
                // the next one when it is tested for overflow.
                x += w + gap;
            }
            return rows;
        }

        private float PromptStripHeight(Rect win)
        {
            // Measuring the maximal list keeps the strip height fixed as menu state changes. It
            // leaves _prompts holding that list until the next BuildPrompts call.
            BuildPrompts(maximal: true);
            // 44 is 22 units of margin on each side; DrawPadHints starts rows at strip.x + 22 to
            // match.
            float usable = win.width - 44f;
            int rows = PromptRows(usable, out float gap);
            // Rows plus 6 units between rows plus 18 of vertical padding, 9 of which is the top
            // offset DrawPadHints uses. Example: 2 rows give 2 * PromptRowH + 6 + 18.
            _promptStripH = rows * PromptRowH + (rows - 1) * 6f + 18f;
            return _promptStripH;
        }

        private void DrawPadHints(Rect win)
        {
            // Only the repaint pass draws the strip.
            if (Event.current.type != EventType.Repaint) return;
            var p = ClassTheme.Cur;
            // The strip is pinned to the window bottom using the height PromptStripHeight last
            // stored, so that must run before drawing or the strip uses a stale height.
            var strip = new Rect(win.x, win.yMax - _promptStripH,
                                 win.width, _promptStripH);
            Fill(strip, p.Bg);
            // A 1-unit accent line at 35% alpha marks the strip's top edge.
            Fill(
                new Rect(strip.x, strip.y, strip.width, 1f),
                new Color(p.Accent.r, p.Accent.g, p.Accent.b, 0.35f));
            BuildPrompts(maximal: false);
            // Same row metrics PromptStripHeight reserved.
            float usable = strip.width - 44f;
            // Only the gap is needed here. The loop below repeats PromptRows' wrap rule so the
            // drawn rows match the rows that were measured.
            PromptRows(usable, out float gap);
            float rowH = PromptRowH;
            float wrapLeft = strip.x + 22f;
            float x = wrapLeft;
            float y = strip.y + 9f;
            foreach (var e in _prompts)
            {
                float w = PromptW(e);
                // As in PromptRows, only a prompt that is not first on its row can wrap.
                if (x > wrapLeft && x + w > wrapLeft + usable)
                {
                    x = wrapLeft;
                    y += rowH + 6f;
                }
                foreach (var g in e.g)
                {
                    float gw = GlyphW(g);
                    var chip = new Rect(x, y, gw, rowH);
                    Fill(chip, p.Panel);
                    // The glyph's color is used for both the chip border and its text.
                    Border(chip, GlyphColor(g), 2f);
                    ShadowLabel(chip, g, _tabStyle,
                        GlyphColor(g), 1f);
                    x += gw + 4f;
                }
                float lw = LabelW(e.label);
                ShadowLabel(new Rect(x + 4f, y, lw + 2f, rowH),
                    e.label.ToUpperInvariant(), _promptStyle, TextMain, 1f);
                // The advance equals PromptW plus the gap, keeping drawing and measuring aligned.
                x += 4f + lw + gap;
            }
        }

        // ------------------------------------------------------------------
        // Buttons
        // ------------------------------------------------------------------

        private static string PadLabel(string chord, string kind)
        {
            // A pad chord is one chip glyph: names track the pad
            // family, and chords are joined with '+'.
            if (string.IsNullOrWhiteSpace(chord)) return "?";
            // Each '+'-separated part is mapped on its own. Example: "lb+a" gives "L1+CROSS" on a
            // PlayStation pad and "LB+A" otherwise; Steam Deck renames only the shoulders and
            // triggers. Unknown names are upper-cased, a blank chord gives "?", and any direction
            // gives "D-PAD", which is why the Move prompt shows D-PAD.
            var parts = chord.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string n = parts[i].Trim().ToLowerInvariant();
                bool sony = kind == "PlayStation";
                bool deck = kind == "Steam Deck";
                parts[i] = n switch
                {
                    "a" => sony ? "CROSS" : "A",
                    "b" => sony ? "CIRCLE" : "B",
                    "x" => sony ? "SQUARE" : "X",
                    "y" => sony ? "TRIANGLE" : "Y",
                    "lb" => sony || deck ? "L1" : "LB",
                    "rb" => sony || deck ? "R1" : "RB",
                    "lt" => sony || deck ? "L2" : "LT",
                    "rt" => sony || deck ? "R2" : "RT",
                    "select" => sony ? "SHARE" : "VIEW",
                    "start" => sony ? "OPTIONS" : "MENU",
                    "ls" => sony ? "L3" : "L-STICK",
                    "rs" => sony ? "R3 / R-STICK" : "R-STICK",
                    "up" or "down" or "left" or "right" => "D-PAD",
                    _ => n.ToUpperInvariant(),
                };
            }
            return string.Join("+", parts);
        }

        /// <summary>
        /// A few keys get short names; every other key uses its enum name upper-cased, e.g.
        /// KeyCode.Alpha1 shows as "ALPHA1".
        /// </summary>
        private static string KeyLabel(KeyCode k)
        {
            return k switch
            {
                KeyCode.Return => "ENTER",
                KeyCode.Escape => "ESC",
                KeyCode.Backspace => "BKSP",
                KeyCode.Space => "SPACE",
                KeyCode.LeftShift => "SHIFT",
                KeyCode.RightShift => "SHIFT",
                KeyCode.Tab => "TAB",
                _ => k.ToString().ToUpperInvariant(),
            };
        }

        // ------------------------------------------------------------------
        // Pending changes
        // ------------------------------------------------------------------

        private int TalentPendingTotal()
        {
            // Sums pending ranks across all nodes, e.g. {n1: 2, n2: 1} gives 3.
            int total = 0;
            foreach (int n in _talentPending.Values) total += n;
            return total;
        }

        /// Whether this game applies its own changes (no host to ask).
        private bool DecideLocally =>
            !Game.IsMultiplayer() || Game.IsMaster() || RunStore.IsTempKey(RunInfo.Key) ||
            _hostChecks == HostChecks.No;

        /// <summary>
        /// Maps a tab name to its pending flag; any other tab has nothing to apply.
        /// </summary>
        private bool TabHasPending(string tab) => tab switch
        {
            "Class" => TalentsHavePending,
            "Attributes" => AttrHasPending,
            "Perks" => PerksHavePending,
            "Host" => HostHasPending,
            _ => false,
        };

        /// <summary>
        /// The Host tab's pending edits are not counted here.
        /// </summary>
        private bool AnyPending => TalentsHavePending || AttrHasPending || PerksHavePending;

        private void ConfirmTab(string tab)
        {
            switch (tab)
            {
                case "Class": ConfirmTalents(); break;
                case "Attributes": ConfirmAttributes(); break;
                case "Perks": ConfirmPerks(); break;
                // Host edits are not applied directly: they go through a confirmation dialog, and
                // only when there are edits and the host settings can be edited.
                case "Host":
                    if (HostHasPending && CanEditHost)
                        OpenDialog(DialogKind.HostApply, null);
                    break;
            }
        }

        private void ResetTab(string tab)
        {
            switch (tab)
            {
                case "Class": ResetTalents(); break;
                case "Attributes": ResetAttributes(); break;
                case "Perks": ResetPerks(); break;
                // Host edits are discarded silently, with no sound and no error when empty, unlike
                // the other tabs.
                case "Host": _hostPending.Clear(); break;
            }
        }

        private int Send(byte type, string payload, string classId = "")
        {
            // Each request gets a fresh id above the previous one. Assigning _commits[type]
            // replaces any earlier request of that type, so an answer to the older id no longer
            // matches in OnCommitResult.
            int id = ++_commitSeq;
            _commits[type] = new InFlight
            {
                Id = id,
                SentAt = Time.unscaledTime,
                Payload = payload,
                ClassId = classId,
            };
            Net.SendCommit(id, type, RunInfo.Key, payload);
            return id;
        }

        // ------------------------------------------------------------------
        // Talents
        // ------------------------------------------------------------------

        private ClassProgress TalentPreview(out Dictionary<string, int> applied)
        {
            // When there is no class, or nothing is pending, applied refers to _talentPending
            // itself rather than to a copy.
            applied = _talentPending;
            if (Current == null || CurrentProgress == null) return null;
            // Pending ranks belong to one class; viewing a different current class discards them.
            if (_talentPendingClass != Current.id)
            {
                _talentPending.Clear();
                _talentPendingClass = Current.id;
            }
            if (_talentPending.Count == 0) return CurrentProgress;
            // Simulate returns the pending ranks that fit, along with the progress they would
            // produce.
            applied = TalentAlloc.Simulate(Current, CurrentProgress, _talentPending,
                                           out ClassProgress preview, out _);
            return preview;
        }

        private void TalentAdd(BranchDef b, NodeDef n)
        {
            if (TalentsBusy || Current == null || CurrentProgress == null)
            {
                MenuSound(UiSound.Error);
                return;
            }
            ClassProgress preview = TalentPreview(out _);
            // The rank-up check runs against the preview, so ranks already pending count toward
            // this node's requirements; a default result means nothing blocks it.
            if (preview == null || ClassDatabase.RankUpBlock(Current, b, n, preview) != default)
            {
                MenuSound(UiSound.Error);
                return;
            }
            _talentPendingClass = Current.id;
            // A node with no pending ranks reads as 0, so the first add stores 1.
            _talentPending.TryGetValue(n.id, out int have);
            _talentPending[n.id] = have + 1;
            PushUndo(UndoKind.Talent, n.id);
        }

        private void TalentRemove(NodeDef n)
        {
            if (TalentsBusy || Current == null || CurrentProgress == null ||
                !_talentPending.TryGetValue(n.id, out int have))
            {
                MenuSound(UiSound.Error);
                return;
            }
            if (have <= 1) _talentPending.Remove(n.id);
            else _talentPending[n.id] = have - 1;
            // Drop whatever no longer fits once this rank is gone.
            var kept = TalentAlloc.Simulate(Current, CurrentProgress, _talentPending, out _, out _);
            _talentPending.Clear();
            foreach (var kv in kept) _talentPending[kv.Key] = kv.Value;
        }

        private void ResetTalents()
        {
            if (TalentsBusy || !TalentsHavePending)
            {
                MenuSound(UiSound.Error);
                return;
            }
            _talentPending.Clear();
            MenuSound(UiSound.Back);
        }

        private void ConfirmTalents()
        {
            if (TalentsBusy || !TalentsHavePending || Current == null || CurrentProgress == null)
            {
                MenuSound(UiSound.Error);
                return;
            }
            // The allocation is simulated again at confirm time; an empty why means it is
            // accepted.
            var applied = TalentAlloc.Simulate(Current, CurrentProgress, _talentPending,
                                               out ClassProgress after, out string why);
            if (why != "")
            {
                TalentsRejected(why);
                return;
            }
            if (DecideLocally)
            {
                // Locally, each touched node takes its rank from the simulated progress.
                foreach (var kv in applied)
                    CurrentProgress.SetRank(kv.Key, after.RankOf(kv.Key));
                _talentPending.Clear();
                TalentsApplied();
                return;
            }
            // The save is flushed before sending. Pending is cleared at once, and TalentsBusy
            // blocks new edits until the host answers.
            _store.SaveNow();
            // The payload is the class id, '|', then the encoded ranks; ApplyTalentResult reads
            // the host's result in the same shape.
            Send(Commit.Talents, Current.id + "|" + AttributeAlloc.Encode(applied), Current.id);
            _talentPending.Clear();
        }

        private void TalentsApplied()
        {
            _store.MarkDirty();
            _statsDirty = true;
            MenuSound(UiSound.Confirm);
            Notify(PopupKind.Other, "Talents updated", Accent, "");
        }

        private void TalentsRejected(string reason)
        {
            _talentPending.Clear();
            MenuSound(UiSound.Error);
            Toast("Talents not applied: " + reason, Bad, 4f);
            Plugin.Log.LogInfo("Talents refused: " + reason + ".");
        }

        // ------------------------------------------------------------------
        // Perks
        // ------------------------------------------------------------------

        private void PerkSelect(int pick, string perkId)
        {
            if (PerksBusy)
            {
                MenuSound(UiSound.Error);
                return;
            }
            // A perk can fill one pick at a time.
            foreach (var kv in new List<KeyValuePair<int, string>>(_perkPending))
                if (kv.Key != pick && kv.Value == perkId)
                    _perkPending.Remove(kv.Key);
            // Choosing the perk a pick already holds clears that pick, so selecting acts as a
            // toggle.
            if (_perkPending.TryGetValue(pick, out string had) && had == perkId)
            {
                _perkPending.Remove(pick);
                return;
            }
            _perkPending[pick] = perkId;
        }

        private void ResetPerks()
        {
            if (PerksBusy || !PerksHavePending)
            {
                MenuSound(UiSound.Error);
                return;
            }
            _perkPending.Clear();
            MenuSound(UiSound.Back);
        }

        private void ConfirmPerks()
        {
            if (PerksBusy || !PerksHavePending)
            {
                MenuSound(UiSound.Error);
                return;
            }
            // A copy is taken so that clearing _perkPending does not empty the picks that are
            // validated, sent or reported.
            var picks = new Dictionary<int, string>(_perkPending);
            RunSave save = _store.Data;
            string why = PerkAlloc.Validate(save, picks);
            if (why != "")
            {
                PerksRejected(why);
                return;
            }
            if (DecideLocally)
            {
                PerkAlloc.Apply(save, picks);
                _perkPending.Clear();
                PerksApplied(picks.Values);
                return;
            }
            // As with talents, the save is flushed and pending cleared right away; PerksBusy holds
            // until the answer arrives.
            _store.SaveNow();
            Send(Commit.Perks, PerkAlloc.Encode(picks), "");
            _perkPending.Clear();
        }

        private void PerksApplied(IEnumerable<string> ids)
        {
            _nextPerkReport = 0f;
            _statsDirty = true;
            MenuSound(UiSound.Confirm);
            var got = new List<string>(ids);
            // The ids are copied into a list because the sequence is walked more than once.
            Account.SeePerks(got);
            foreach (string id in got)
            {
                PerkDef perk = Plugin.Rpg.Perk(id);
                if (perk == null) continue;
                Notify(PopupKind.Perk,
                    (perk.cursed ? "Cursed perk" : Perks.RarityName(perk.rarity) + " perk") + ": " + perk.name,
                    Perks.ColorOf(perk), "");
                _perkFlash[id] = Time.unscaledTime;
            }
            // Announce tag tiers these perks newly reached.
            RunSave save = _store.Data;
            // The perks owned before this change are the current perks minus every entry whose id
            // is in got. Comparing tag tiers before and after finds tiers reached only now.
            var before = new List<string>(save.perks);
            before.RemoveAll(got.Contains);
            var hadTags = Perks.ActiveTags(before);
            foreach (var (tag, tier, _, desc) in Perks.ActiveTags(save.perks))
            {
                // A tag tier is old if the earlier set has the same tag object at the same tier.
                if (hadTags.Exists(x => ReferenceEquals(x.Item1, tag) && x.Item2 == tier)) continue;
                Notify(PopupKind.Perk, $"Tag bonus: {tag.tag} x{tier} – {desc}",
                    new Color(1f, 0.85f, 0.35f), "");
                _tagFlash[tag.tag] = Time.unscaledTime;
            }
            EnsurePerkChoices();
            _store.SaveNow();
        }

        private void PerksRejected(string reason)
        {
            _perkPending.Clear();
            MenuSound(UiSound.Error);
            Toast("Perks not applied: " + reason, Bad, 4f);
            Plugin.Log.LogInfo("Perk pick refused: " + reason + ".");
        }

        // ------------------------------------------------------------------
        // Class picks
        // ------------------------------------------------------------------

        private void AskPlayAs(ClassDef def)
        {
            // Checks that would refuse the pick are run before the PlayAs dialog opens, so the
            // dialog is never shown for a class that is already taken or while switching is not
            // allowed.
            if (ClassClaims.TakenByOther(def.id, out string owner))
            {
                Toast("Taken by " + owner, Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            if (!CanSwitchClass(out string why))
            {
                Toast(why, Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            _playAsTarget = def;
            OpenDialog(DialogKind.PlayAs, null);
        }

        public void RequestClass(ClassDef def)
        {
            // ClassTrace steps are numbered 1 to 6 to follow one class pick from confirm, through
            // the host, to the switch.
            ClassTrace(string.Format("1 confirm pressed: {0} (we are {1}, claims {2}, actor {3}, run '{4}')",
                def.id,
                Game.IsMaster() ? "the host" : Game.IsMultiplayer() ? "a client" : "singleplayer",
                ClassClaims.Active ? "on" : "off",
                ClassClaims.LocalActor,
                RunInfo.Key));
            if (ClassClaims.TakenByOther(def.id, out string owner))
            {
                ClassTrace("1 refused here: taken by " + owner);
                Toast("Taken by " + owner, Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            if (!CanSwitchClass(out string why))
            {
                ClassTrace("1 refused here: " + why);
                Toast(why, Bad, 3f);
                return;
            }
            // Only one class pick can wait for the host; further confirms are dropped without a
            // sound.
            if (ClaimBusy)
            {
                ClassTrace("1 ignored: a pick is already waiting for the host");
                return;
            }
            // The pick is decided here when lobby claims are off, when we are the host, or when
            // the host's mod has been found not to check. A host also records its claim in the
            // shared claim table and can still be refused there.
            if (!ClassClaims.Active || Game.IsMaster() || _hostChecks == HostChecks.No)
            {
                if (Game.IsMaster() && ClassClaims.Active &&
                    !ClassClaims.HostTryClaim(ClassClaims.LocalActor, def.id, out owner))
                {
                    ClassTrace("4 host (us): refused - taken by " + owner);
                    Toast("Taken by " + owner, Bad, 3f);
                    MenuSound(UiSound.Error);
                    return;
                }
                ClassTrace("2-5 decided here (" +
                    (Game.IsMaster() ? "we are the host"
                        : !ClassClaims.Active ? "no lobby claims"
                        : "the host's mod can't check") + "): ok");
                TakeClass(def);
                return;
            }
            // The class id is stored with the request so OnCommitResult can find the class when
            // the answer comes back.
            int id = Send(Commit.Claim, def.id, def.id);
            ClassTrace(string.Format("2 sent to host: request #{0}, Photon event {1} (message {2}), class {3}",
                id, NetCodes.Event, NetCodes.Commit, def.id));
        }

        private void TakeClass(ClassDef def)
        {
            // Pending talents belong to the old class and are discarded.
            _talentPending.Clear();
            // The milestone check and fromName are taken before SelectClass, while Current is
            // still the old class.
            bool milestone = MilestoneSwitch(def, out int msLevel, out int msNum);
            string fromName = Current?.name ?? "";
            SelectClass(def.id, true);
            // The milestone switch runs only if the class really changed, through PatchGuard.Run
            // with its label.
            if (milestone && ReferenceEquals(Current, def))
                PatchGuard.Run("milestone class switch",
                    () => ApplyMilestoneSwitch(msLevel, msNum, fromName));
            _viewClass = def;
            // _viewClass is set even when the switch failed, so the menu still shows the class
            // that was asked for.
            if (!ReferenceEquals(Current, def))
            {
                ClassTrace("6 FAILED: asked for " + def.id + ", playing " +
                           (Current?.id ?? "none") + " after setting it");
                return;
            }
            MenuSound(UiSound.Confirm);
        }

        // ------------------------------------------------------------------
        // Host answers
        // ------------------------------------------------------------------

        public void OnCommitResult(int id, byte type, bool ok, string reason, string result)
        {
            // Any answer shows that the host's mod checks commits, so later picks are sent to it
            // instead of being decided here.
            _hostChecks = HostChecks.Yes;
            // A confirm that arrived after we gave up waiting still counts.
            if ((!_commits.TryGetValue(type, out InFlight sent) && ok) && type != Commit.Claim &&
                _lateCommits.TryGetValue(id, out var late) && late.Item1 == type)
            {
                _lateCommits.Remove(id);
                _commits[type] = late.Item2;
                Plugin.Log.LogInfo("[net] a late confirm from the host was applied (" +
                                   (type == Commit.Talents ? "talents" : "perks") + ").");
            }
            if (type == Commit.Claim)
                ClassTrace(string.Format("5 answer from host for #{0}: {1} (waiting for #{2})",
                    id,
                    ok ? "ok" : "refused - " + reason,
                    _commits.TryGetValue(type, out InFlight waiting) ? waiting.Id.ToString() : "none"));
            // Answers whose id no longer matches are dropped. A stale accepted claim re-announces
            // the class actually being played.
            if (!_commits.TryGetValue(type, out sent) || sent.Id != id)
            {
                if (type == Commit.Claim)
                    ClassTrace("5 ignored: an old or given-up request");
                if (type == Commit.Claim && ok)
                    ClassClaims.AnnounceLocal(Current?.id);
                return;
            }
            // The entry is removed before handling, so the type is free again on rejection as well
            // as on success.
            _commits.Remove(type);
            if (type == Commit.Claim)
            {
                ClassDef def = Plugin.Db.Get(sent.ClassId);
                if (!ok || def == null)
                {
                    MenuSound(UiSound.Error);
                    if (def != null) _viewClass = def;
                    // Reasons beginning "taken by " are reworded with the owner kept; Substring(9)
                    // skips "taken by " including its space, so "taken by P2" becomes "Taken by
                    // P2".
                    Toast((reason.StartsWith("taken by")
                              ? "Taken by " + reason.Substring(9)
                              : "Couldn't take that class: " + (def == null ? "unknown class" : reason))
                          + " - you're still on " + (Current?.name ?? "No class"), Bad, 4f);
                    return;
                }
                TakeClass(def);
                return;
            }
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
            // The host's perk result is decoded and checked again against this game's save. A
            // result that fails is logged and ignored, and local pending was already cleared when
            // it was sent.
            var picks = PerkAlloc.Decode(result);
            if (picks != null && PerkAlloc.Validate(_store.Data, picks) == "")
            {
                PerkAlloc.Apply(_store.Data, picks);
                PerksApplied(picks.Values);
                return;
            }
            Plugin.Log.LogWarning("The host applied perk picks (" + result +
                                  ") that don't match this game's choices; ignored.");
        }

        private void ApplyTalentResult(string result)
        {
            // bar > 0 requires a non-empty class id before the '|'. The result lands on that
            // class's stored progress, not on Current, so it still applies after a class switch.
            int bar = result.IndexOf('|');
            ClassDef def = bar > 0 ? Plugin.Db.Get(result.Substring(0, bar)) : null;
            ClassProgress prog = def != null ? _store.ProgressFor(def.id) : null;
            Dictionary<string, int> ranks = bar > 0 ? AttributeAlloc.Decode(result.Substring(bar + 1)) : null;
            if (def == null || prog == null || ranks == null) return;
            foreach (var kv in ranks)
            {
                // Unknown nodes are skipped, and each value is clamped to 0..maxRank before
                // SetRank, e.g. 5 on a node with maxRank 3 stores 3.
                NodeDef node = TalentAlloc.Find(def, kv.Key).Item2;
                if (node != null)
                    prog.SetRank(node.id, Mathf.Clamp(kv.Value, 0, node.maxRank));
            }
            TalentsApplied();
        }

    }
}
