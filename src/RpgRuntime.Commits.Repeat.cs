/*
 * Runs the client side of changes that wait on the host, and draws the perks tab. TickCommits
 * retries each commit once and then gives it up, and CancelPendingRequests does the same at once
 * when the link drops; both clear the local picks and park the abandoned commits in _lateCommits,
 * keyed by commit id. The shared pending bar is laid out by DrawPendingBar and fed text by the
 * talent and perk summaries and PendingLines. DrawPerksTab picks one of three views through
 * _perkView, which is shared with the tab buttons, the empty state and DrawPerkPicks. Selections
 * and banishes go into _perkPending and _banishArmed, which the pending bar and the detail panel
 * then read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RepoRPG;
#pragma warning disable CS0618, CS0649, CS0169
namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Each commit waits out its silence period from SentAt. The first expiry resends it and
        /// restarts the clock, and the second gives it up. A claim sent at t=10 is resent at 13 and
        /// abandoned at 16; any other commit is resent at 15 and abandoned at 20.
        /// </summary>
        void TickCommits()
        {
            if (_commits.Count == 0) return;
            float now = Time.unscaledTime;
            // The list is only created when something times out, so a quiet tick allocates
            // nothing.
            List<byte> exhausted = null;
            foreach (var kv in _commits)
            {
                var c = kv.Value;
                var wait = kv.Key == Commit.Claim ? 3f : 5f;          // silence to wait before retrying: 3 s for a class claim, else 5 s
                // Unscaled time keeps pauses and time-scale changes from stretching the wait.
                if (now - c.SentAt < wait) continue;
                // Resetting SentAt makes the second wait count from the resend, not from the first
                // send.
                if (!c.Retried) { c.Retried = true; c.SentAt = now; Net.SendCommit(c.Id, kv.Key, RunInfo.Key, c.Payload); }
                else (exhausted ?? (exhausted = new List<byte>())).Add(kv.Key);   // the host stayed silent: give up.
            }
            // Removal is done in this second pass because a Dictionary cannot be changed while the
            // foreach above enumerates it.
            if (exhausted == null) return;
            foreach (var key in exhausted)
            {
                var c = _commits[key];
                // Keyed by commit id, so a later entry with the same id replaces the earlier one.
                _lateCommits[c.Id] = (key, c);      // an answer can still come in; then it is applied
                _commits.Remove(key);
                if (key == 1) _talentPending.Clear();    // leave it spendable; a retap shows once the host answers.
                if (key == 2) _perkPending.Clear();      // so may the picks, or they would sit there unanswered for good.
                // The error sound plays once per abandoned commit, so two timeouts in one tick
                // play it twice.
                MenuSound(UiSound.Error);
                if (key == 3)
                {
                    // The pick was abandoned but may still land: _lateCommits adopts the true class when it arrives.
                    ClassTrace($"5 timed out: no answer to claim #{c.Id} ({c.ClassId}) after a retry - still {Current?.id ?? "no class"}");
                    // When the database knows the claimed class id, the viewed class is set to
                    // that class record.
                    if (Plugin.Db.Get(c.ClassId) is { } dropped) _viewClass = dropped;   // unshow the candidate
                    Toast("Couldn't reach the host - class not changed. Press Play as to try again.", Bad, 5f);
                    Plugin.Log.LogWarning("[net] the host never answered a class pick: class not changed.");
                }
                else
                {
                    // No answer: the host may already have the change even though its reply was lost. Say so,
                    // and let the next answer (when it comes) put the screen right.
                    string what = "Changes not saved";
                    // Gives "Couldn't reach the host - changes not saved" for both the talents and
                    // the perks confirm.
                    Toast($"Couldn't reach the host - {what.ToLowerInvariant()}", Bad, 4f);
                    Plugin.Log.LogWarning($"[net] the host never answered a confirm ({(key == 1 ? "talents" : "perks")}): {what}.");
                }
            }
        }

        // The host refused a batched purchase and sent the reason: show it and refund.
        public void OnActionLost(string msg) { RefundCharge(); if (msg != "") { Toast(msg, UnityEngine.Color.gray, 3f); MenuSound(UiSound.Error); } }

        // The link dropped while something was waiting on the host: cancel it and refund now. The host would
        // not be able to say "no", so the answer-handlers never fire and the optimistic spend would otherwise
        // stay gone until the next level reset.
        public void CancelPendingRequests(string why)
        {
            // Tracks whether anything was actually waiting, so a drop with nothing pending shows
            // no toast and logs nothing.
            bool cancelled = false;
            if (_attrInFlight != null) { _attrInFlight = null; _attrLateOk = true; cancelled = true; }   // an answer may still arrive
            if (_commits.Count > 0)
            {
                // Only areas with a commit in flight lose their local picks; local picks in other
                // areas stay as they were.
                if (_commits.ContainsKey(Commit.Talents)) _talentPending.Clear();    // back to an allocation screen:
                if (_commits.ContainsKey(Commit.Perks)) _perkPending.Clear();       // spendable again
                // The answer may still arrive (the host can have sent it last, just as the popup opened): keep the
                // ids and adopt a true answer.
                foreach (var c in _commits) _lateCommits[c.Value.Id] = (c.Key, c.Value);
                // Caps the late table. Once it holds more than ScrollCtChains entries it is
                // emptied entirely, so the ids just parked go with the older ones.
                if (_lateCommits.Count > ScrollCtChains) _lateCommits.Clear();
                _commits.Clear();
                cancelled = true;
            }
            // The loop walks a snapshot of the keys, so it stays valid even if GiveUpBuy alters
            // _pendingBuys.
            foreach (int id in new List<int>(_pendingBuys.Keys)) { GiveUpBuy(id); cancelled = true; }
            if (!cancelled) return;
            Toast($"{why} - changes not saved", Bad, 4f);
            Plugin.Log.LogWarning($"[net] {why}: cancelled what was waiting on the host.");
        }

        /// <summary>
        /// Unlike CancelPendingRequests, this parks nothing in _lateCommits, leaves _attrInFlight
        /// and _pendingBuys alone, and shows no toast. It also resets the host check state and the
        /// play-as target.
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
        /// Lays the bar out from its right edge leftward: the confirm button, its glyph, the reset
        /// button, its glyph, then undo. The summary gets whatever width is left. Confirm and reset
        /// run the caller's callbacks, while undo always calls UndoLast. All three are enabled only
        /// when there are changes and nothing is busy, and undo also needs CanUndo.
        /// </summary>
        void DrawPendingBar(Rect bar, string summary, bool has, bool busy,
            Action confirm, Action reset)
        {
            Box(bar, false, false);
            var cfg = Plugin.Cfg;
            // Pad labels are used only when the last prompt device was a pad and a pad is still
            // connected; otherwise keyboard labels are shown.
            bool padMode = _promptDevice == NavDevice.Pad && Pad.Connected;
            string pkind = Pad.Kind;
            string resetLabel = padMode ? PadLabel(cfg.PadAttrResetButton.Value, pkind) : KeyLabel(cfg.MenuAttrResetKey.Value);
            string confirmGlyph = padMode ? PadLabel(cfg.PadAttrConfirmButton.Value, pkind) : KeyLabel(cfg.MenuAttrConfirmKey.Value);
            // Sized for the wider of the two captions, so the button keeps its width when Confirm
            // turns into Applying.
            float bw = Mathf.Max(150f, Mathf.Max(TextW("> APPLYING...", _btn), TextW("> CONFIRM", _btn)) + S4);
            // The button height is capped at the bar height minus 8, which leaves at least 4 px
            // above and below it.
            float gh = GlyphRowH, h = Mathf.Min(BtnH, bar.height - 8f);

            // One glyph SIZE for all four (the widest label), so the second glyph cannot look wider than the first.
            string a1 = KeyLabel(cfg.MenuAttrConfirmKey.Value), a2 = KeyLabel(cfg.MenuAttrResetKey.Value);
            string p1 = PadLabel(cfg.PadAttrConfirmButton.Value, pkind), p2 = PadLabel(cfg.PadAttrResetButton.Value, pkind);
            // All four possible labels are measured, so switching between keyboard and pad does
            // not shift the buttons.
            float slot = Mathf.Max(Mathf.Max(GlyphW(a1), GlyphW(a2)), Mathf.Max(GlyphW(p1), GlyphW(p2)));  // measured, not fixed sizes

            // Ignores its argument: every glyph gets the same slot width.
            float GW(string _) => slot;
            float by = bar.y + (bar.height - h) / 2f;
            // Example: with bar.xMax 1000, PadIn 16, bw 150 and slot 40, confirm starts at 834,
            // its glyph at 786, reset at 620 and the reset glyph at 572.
            var confirmBtn = new Rect(bar.xMax - PadIn - bw, by, bw, h);
            float cx = confirmBtn.x - 8f - GW(confirmGlyph);
            var resetBtn = new Rect(cx - 16f - bw, by, bw, h);
            float rx = resetBtn.x - 8f - GW(resetLabel);
            float uw = Mathf.Max(120f, TextW("> UNDO", _btn) + S4);
            var undoBtn = new Rect(rx - 16f - uw, by, uw, h);
            // At least 60 px even when the buttons leave less, so a very narrow bar can overlap
            // the summary with undo.
            float summaryMax = Mathf.Max(60f, undoBtn.x - bar.x - PadIn - 16f);

            float fs = LineH(_smallLine);
            // Text that fits on one line is vertically centred; longer text wraps in the smaller
            // style inside a 4 px margin.
            if (TextW(summary, _smallLine) <= summaryMax)
                Label(new Rect(bar.x + PadIn, bar.y + (bar.height - fs) / 2f, summaryMax, fs + 2f), summary, _smallLine);
            else Label(new Rect(bar.x + PadIn, bar.y + 4f, summaryMax, bar.height - 8f), summary, _small);

            bool ready = has && !busy;
            DrawGlyph(new Rect(rx, bar.y + (bar.height - gh) / 2f, GW(resetLabel), gh), resetLabel, ready);
            if (Btn(undoBtn, "Undo", ready && CanUndo)) UndoLast();
            if (Btn(resetBtn, "Reset", ready)) reset();
            DrawGlyph(new Rect(cx, bar.y + (bar.height - gh) / 2f, GW(confirmGlyph), gh), confirmGlyph, ready);
            if (Btn(confirmBtn, busy ? "Applying..." : "Confirm", ready)) confirm();
        }

        /// <summary>
        /// Busy wins over everything else. With no pending points or no current class, the help
        /// text is shown. Otherwise each pending node is listed as "name +ranks", and ranks whose
        /// node cannot be found in the current class are left out of the list but not out of the
        /// total.
        /// </summary>
        string TalentSummary(bool busy)
        {
            if (busy) return "<color=#73ff66><b>Applying...</b></color>";
            if (!TalentsHavePending || Current == null)
                return "<color=#9a9ca0>Click a talent (or select it) to add a point, right-click (or the remove button) to take it back, then confirm.</color>";
            var parts = new List<string>();
            foreach (var rank in _talentPending)
            {
                var node = TalentAlloc.Find(Current, rank.Key).def;
                if (node != null) parts.Add($"{node.name} +{rank.Value}");
            }
            return $"<color=#73ff66><b>{TalentPendingTotal()} pending:</b></color>  " + string.Join(", ", parts);
        }

        /// <summary>
        /// A pick whose perk id has no definition is listed by its raw id.
        /// </summary>
        string PerkSummary(bool busy)
        {
            if (busy) return "<color=#73ff66><b>Applying...</b></color>";
            if (!PerksHavePending) return "<color=#9a9ca0>Select a perk for each pick, then confirm.</color>";
            var parts = new List<string>();
            foreach (var pick in _perkPending)
                parts.Add(Plugin.Rpg.Perk(pick.Value)?.name ?? pick.Value);
            return $"<color=#73ff66><b>{_perkPending.Count} selected:</b></color>  " + string.Join(", ", parts);
        }

        // What the shared bar describes: one line per unapplied area. Settings first, then talents,
        // attributes, perks.
        List<string> PendingLines()
        {
            // Each area adds one line only when it has something pending, with "change/point/pick"
            // pluralised on a count of exactly one. The talents line also needs a current class.
            var l = new List<string>();
            if (SettingsSync.Unsaved) { int n = SettingsSync.UnsavedCount(); l.Add($"Settings: {n} change{(n == 1 ? "" : "s")} not saved"); }
            if (TalentsHavePending && Current != null) { int n = TalentPendingTotal(); l.Add($"Class: {n} talent point{(n == 1 ? "" : "s")} ({Current.name})"); }
            if (AttrHasPending) { int n = AttrPendingTotal(); l.Add($"Attributes: {n} point{(n == 1 ? "" : "s")}"); }
            if (PerksHavePending) l.Add($"Perks: {_perkPending.Count} pick{(_perkPending.Count == 1 ? "" : "s")}");
            return l;
        }

        /// <summary>
        /// Confirms in a fixed order: talents, attributes, then perks, each only if it has pending
        /// changes. Settings are not confirmed here.
        /// </summary>
        void ConfirmAll()
        {
            if (TalentsHavePending) ConfirmTalents();
            if (AttrHasPending) ConfirmAttributes();
            if (PerksHavePending) ConfirmPerks();
        }
        /// <summary>
        /// Clears only the local selections; commits already sent and unsaved settings are not
        /// touched.
        /// </summary>
        void DiscardAll() { _talentPending.Clear(); _attrPending.Clear(); _perkPending.Clear(); }

        /// <summary>
        /// With no current class or no progress, the text depends only on whether class claims are
        /// active. Otherwise it describes what is kept on the switch, warns in red when unconfirmed
        /// talent points would be discarded, and appends the milestone text for the new class.
        /// </summary>
        string PlayAsText(ClassDef def)
        {
            if (Current == null || CurrentProgress == null)
                return !ClassClaims.Active
                    ? $"You'll play {def.name} for this run."
                    : $"{def.name} will be yours for this game - nobody else can play it while you do.";
            var sb = new System.Text.StringBuilder();
            sb.Append($"You'll stop playing {Current.name}. Your {Current.name} progress (level {CurrentProgress.level}, ");
            sb.Append($"{CurrentProgress.SpentPoints()} talent points) is kept and comes back if you switch back - nothing is refunded or lost. ");
            sb.Append("Attributes, gear and perks are shared by all your classes and stay.");
            if (TalentsHavePending) sb.Append($" <color=#ff9999>Your {TalentPendingTotal()} unconfirmed talent points will be discarded.</color>");
            sb.Append(MilestoneSwitchText(def));
            return sb.ToString();
        }

        /// <summary>
        /// Read from the config on every use, so toggling it takes effect on the next frame.
        /// </summary>
        bool Reduced => Plugin.Cfg.ReducedEffects.Value;

        // ----------------------------------------------------------------------- tab 3: perk picks
        void DrawPerksTab(Rect area)
        {
            var run = _store.Data;
            bool busy = PerksBusy;
            var sets = PerkAlloc.Sets(run);
            // There can be no more usable picks than there are offer sets.
            int picks = Mathf.Min(run.perkPicksPending, sets.Count);
            if (picks > 0 && sets[0].Count == 0) picks = 0;              // pending but impossible: fail quiet
            // Local picks that no longer validate against the run are dropped. This is skipped
            // while a confirm is in flight, so picks being sent are not cleared under it.
            if (!busy && PerksHavePending && PerkAlloc.Validate(run, _perkPending) != "") _perkPending.Clear();
            if (picks > 0) NotePerkOffer(sets, picks);
            // A negative view means none has been chosen yet. The picks view with no picks falls
            // back to view 1, and view 0 is the default only while picks wait.
            if (_perkView < 0 || (_perkView == 0 && picks == 0)) _perkView = picks > 0 ? 0 : 1;   // default depends on the waiting picks

            int every = Plugin.Cfg.PerkEvery.Value;
            // The next milestone is perkMilestone plus PerkEvery; for example, milestone 10 with
            // every 5 reads "level 15". Zero or less means perks are off.
            string note = every > 0 ? $"Next pick at level {run.perkMilestone + every} of your best class this run." : "Perks are turned off by the host.";
            string line = picks > 0
                ? $"<color=#ffb21e><b>{picks} PERK PICK{(picks > 1 ? "S" : "")} READY</b></color> - select one{(picks > 1 ? " for each pick" : "")}, then confirm.  {note}"
                : note;
            float intro = TextH(line, _body, area.width);
            Label(new Rect(area.x, area.y, area.width, intro + 2f), line, _body);
            if (picks > 0) NoticeHighlight("perk", new Rect(area.x, area.y, area.width, intro + 2f));

            float y = area.y + intro + 4f;
            float tabW = Mathf.Max(150f, TextW("> ALL PERKS", _btn) + S4);
            // Three view tabs. The picks tab is disabled while no pick waits, and switching views
            // resets the scroll and leaves search.
            for (int v = 0; v < 3; v++)
            {
                var tr = new Rect(area.x + v * (tabW + 8f), y, tabW, BtnH);
                string label = v == 0 && picks > 0 ? $"{PerkViewNames[v]} ({picks})" : PerkViewNames[v];
                if (Btn(tr, label, v != 0 || picks > 0)) { _perkView = v; _perkScroll = Vector2.zero; _searching = false; }
                // A 3 px accent strip along the bottom marks the active tab.
                if (_perkView == v) Fill(new Rect(tr.x, tr.yMax - 3f, tr.width, 3f), Accent);
            }
            y += BtnH + 16f;

            var body = new Rect(area.x, y, area.width, Mathf.Max(60f, area.yMax - y));
            if (_perkView == 0) DrawPerkPicks(body, run, sets, picks, busy);
            else if (_perkView == 1) DrawOwnedPerks(body, run);
            else DrawAllPerks(body, run, sets);
            // The pending bar is drawn on every view, not just the picks view.
            PendingActs(PerkSummary(busy), PerksHavePending, busy, ConfirmPerks, ResetPerks);
            ShowDetail(TabDetail("Point at a perk", "What it does, its tags and how it evolves show here."));
        }

        // One perk's panel: its status, its text and, while it is on offer, the pick action.
        void FillPerkDetail(DetailInfo d, RunSave run, PerkDef def, bool hidden, int pick)
        {
            // A hidden perk shows only the legendary type, the locked status and the silhouette
            // text, and returns before its name or effects are read.
            bool owned = run.perks.Contains(def.id);
            bool got = Perks.IsEvolved(run, def.id);
            bool banished = run.banished.Contains(def.id);
            d.Type = hidden ? "Legendary perk" : StripRich(PerkKindLine(def));
            if (hidden)
            {
                d.Name = "? ? ?";
                d.Status.Add((UiStatus.Locked, "Not discovered"));
                d.Now = SilhouetteText;
                return;
            }
            d.Name = got ? def.evolveName : def.name;
            d.NameColor = Perks.ColorOf(def);
            // Status priority is evolved, then owned, then on offer. An owned perk shows as Off
            // when Perks.Counts rejects it.
            if (got) d.Status.Add((UiStatus.Maxed, "Evolved"));
            else if (owned) d.Status.Add(Perks.Counts(def) ? (UiStatus.Equipped, "Owned") : (UiStatus.Locked, "Off"));
            else if (pick >= 0) d.Status.Add((UiStatus.Available, "On offer"));
            // Banished and cursed are added on top of the main status, so a card can carry up to
            // three tags.
            if (banished) d.Status.Add((UiStatus.Locked, "Banished"));
            if (def.cursed) d.Status.Add((UiStatus.Cursed, ""));
            string fx = PerkFx(def);
            d.Now = (got ? def.evolveDesc + "\n<color=#9a9ca0>Evolved from " + def.name + ".</color>" : def.desc)
                + (fx != "" ? "\n<color=#9a9ca0>" + fx + "</color>" : "");
            if (def.Evolves && !got) d.NextNote = EvolveLine(run, def);
            if (pick >= 0)
            {
                var preview = Perks.PickPreview(run, def);
                if (preview.Count > 0) d.Needs = string.Join("\n", preview);
                // The closure below captures these locals, so the button acts on this pick and
                // perk.
                int p = pick; string pid = def.id;
                // Shows Unselect when this perk is already the selection for this pick; either way
                // the button calls PerkSelect, and it is disabled while perks are busy.
                d.Act(_perkPending.TryGetValue(p, out var sel) && sel == pid ? "Unselect" : "Select",
                    BtnKind.Primary, !PerksBusy, () => PerkSelect(p, pid));
            }
        }

        /// <summary>
        /// The perk's label is shown upper-case in its colour, and the tag line is added after a
        /// dot separator only when the perk has tags.
        /// </summary>
        string PerkKindLine(PerkDef p)
            => $"<color={Hex(Perks.ColorOf(p))}><b>{Perks.LabelOf(p).ToUpperInvariant()}</b></color>"
               + (p.tags.Length > 0 ? $"<color=#9a9ca0>  ·  {Perks.TagLine(p)}</color>" : "");

        // Frame in the perk's colour. Cursed and Legendary perks get a pulsing outer ring (cursed pulses
        // faster). Pulses respect reduced effects.
        void PerkFrame(Rect r, PerkDef p, float alpha)
        {
            // The border is 3 px for rarity 2 or more, or for cursed perks, and 2 px otherwise.
            // The outer ring needs rarity 3 or a curse.
            var c = Perks.ColorOf(p);
            Border(r, new Color(c.r, c.g, c.b, alpha), p.rarity >= 2 || p.cursed ? 3f : 2f);
            if (p.rarity < 3 && !p.cursed) return;
            // The pulse alpha swings between 0.05 and 0.65, twice as fast for cursed perks;
            // reduced effects hold it at 0.5.
            float pulse = Reduced ? 0.5f : 0.35f + 0.3f * Mathf.Sin(Time.unscaledTime * (p.cursed ? 5f : 2.5f));
            Border(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f),
                   new Color(c.r, c.g, c.b, pulse * alpha), 2f);
        }

        // A warm border that fades out over 1.5 seconds once a noticed card first appears.
        void FlashEdge(Rect r, Dictionary<string, float> flashes, string key)
        {
            // Cards with no entry draw nothing. The age runs from 0 to 1 over 1.5 s, so 0.75 s
            // after the card appears the border is at half opacity.
            if (!flashes.TryGetValue(key, out var born)) return;
            float age = (Time.unscaledTime - born) / 1.5f;
            // The entry is removed once the flash ends, so later frames exit at the lookup.
            if (age >= 1f) { flashes.Remove(key); return; }
            Border(r, new Color(1f, 0.85f, 0.35f, 1f - age), 4f);
        }

        // ------------------------------------------------------------ Tab 3.a: the pending pick(s)
        void DrawPerkPicks(Rect area, RunSave run, List<List<string>> sets, int picks, bool busy)
        {
            // Subtracts S4 from a card width to get the text width inside it.
            float innerOf(float eh) => eh - S4;   // inside the padding and the left stripe
            if (picks <= 0) { Label(new Rect(area.x, area.y, area.width, LineH(_body) * 2f), "No perk pick waiting.", _body); return; }

            // Height pass first: every card of a pick is one height, so the decision reads as one.
            int shown = Mathf.Min(picks, 3);
            var heights = new float[shown];
            float need = 0f;
            for (int p = 0; p < shown; p++)
            {
                var set = sets[p];
                // Card width is the scroll width minus 16 px gaps, split evenly among the cards.
                // For 3 cards in 800 px that is (800 - 32) / 3 = 256. Max(1) guards against an
                // empty set.
                float inner = innerOf((ScrollW(area) - (set.Count - 1) * 16f) / Mathf.Max(1, set.Count));
                float content = 0f;
                foreach (var name in set)
                {
                    var def = Plugin.Rpg.Perk(name);
                    if (def == null) continue;
                    float c = LineH(_smallLine) + 4f                          // kind line
                        + TextH(def.name.ToUpperInvariant(), _h2, inner) + 4f // name
                        + TextH(def.desc, _body, inner) + 4f;                 // description
                    string cfx = PerkFx(def);
                    if (cfx != "") c += TextH(cfx, _small, inner) + 4f;       // stat changes
                    // These measurements must match the drawing loop below text for text and style
                    // for style, or cards would clip or leave gaps.
                    foreach (var pv in Perks.PickPreview(run, def)) c += TextH(pv.StartsWith("Completes") ? "<color=#ffd75a><b>" + pv + "</b></color>" : "<color=#ffb21e>" + pv + "</color>", _small, inner) + 2f;  // rounds / evolve
                    content = Mathf.Max(content, c);
                }
                // Every card of a pick takes the height of its tallest content plus the bottom row
                // for select and banish.
                heights[p] = S4 + content + 8f + GlyphRowH;   // + the Select row of glyphs and buttons below it
                // The "PICK n" header only takes space when more than one pick waits.
                need += (picks > 1 ? HeaderH : 0f) + heights[p] + 16f;
            }
            // Reserves room for the reroll row and its note at the bottom of the scroll content.
            float note = BtnH + LineH(_small) * 2f + 16f;
            need += note;
            _perkScroll = BeginScroll(ScrollPerks, area, _perkScroll, new Rect(0f, 0f, ScrollW(area), need));
            float py = 0f, w = ScrollW(area);
            float now = Time.unscaledTime;
            int left = Perks.BanishesLeft(run);
            // An armed banish expires 3 s after the first click, so an old arm cannot be confirmed
            // later.
            if (_banishArmed != "" && now > _banishArmedUntil) _banishArmed = "";   // confirming arm times out
            for (int p = 0; p < shown; p++)
            {
                if (picks > 1) { ShadowLabel(new Rect(0f, py, w, LineH(_h2) + 2f), $"PICK {p + 1}", _h2, Accent, 2f); py += HeaderH; }
                var set = sets[p];
                int count = set.Count;
                float cw = (w - (count - 1) * 16f) / Mathf.Max(1, count);
                float inner = innerOf(cw);
                _perkPending.TryGetValue(p, out var chosen);
                for (int i = 0; i < count; i++)
                {
                    var def = Plugin.Rpg.Perk(set[i]);
                    if (def == null) continue;
                    // Staggered reveal: card index p*count+i starts 0.07 s after the one before it
                    // and takes 0.22 s. The third card of pick 0 starts 0.14 s after
                    // _perkRevealAt. Reduced effects show every card at once.
                    float t = Reduced ? 1f : Mathf.Clamp01((now - _perkRevealAt - (p * count + i) * 0.07f) / 0.22f);
                    var r = new Rect(i * (cw + 16f), py + (1f - t) * 14f, cw, heights[p]);   // settle 14 px
                    var prevG = GUI.color;
                    // The card fades in through GUI.color alpha, which is restored once the card
                    // is drawn.
                    GUI.color = new Color(prevG.r, prevG.g, prevG.b, prevG.a * t);
                    bool sel = chosen == def.id;
                    bool hov = Hover(r);
                    if (DetailHit(r, "pick" + p + def.id, sel ? 1 : 0)) FillPerkDetail(_tabDetail, run, def, false, p);
                    Box(r, sel, hov);
                    if (def.cursed) Fill(r, new Color(0.5f, 0f, 0.05f, 0.18f));   // blood red wash
                    PerkFrame(r, def, 1f);
                    if (sel) Border(r, Accent, 3f);
                    float ix = r.x + PadIn, iy = r.y + PadIn;
                    Label(new Rect(ix, iy, inner, LineH(_smallLine) + 2f), PerkKindLine(def), _smallLine);
                    iy += LineH(_smallLine) + 4f;
                    float nh = TextH(def.name.ToUpperInvariant(), _h2, inner);
                    ShadowLabel(new Rect(ix, iy, inner, nh + 2f), def.name.ToUpperInvariant(), _h2, sel || hov ? Accent : TextMain, 2f);
                    iy += nh + 4f;
                    float bh = TextH(def.desc, _body, inner);
                    Label(new Rect(ix, iy, inner, bh + 2f), def.desc, _body);
                    iy += bh + 4f;
                    string fx = PerkFx(def);
                    if (fx != "")
                    {
                        float fh = TextH(fx, _small, inner);
                        Label(new Rect(ix, iy, inner, fh + 2f), "<color=#9a9ca0>" + fx + "</color>", _small);
                        iy += fh + 4f;
                    }
                    foreach (var pv in Perks.PickPreview(run, def))
                    {
                        string colored = pv.StartsWith("Completes") ? "<color=#ffd75a><b>" + pv + "</b></color>" : "<color=#ffb21e>" + pv + "</color>";
                        float pvh = TextH(colored, _small, inner);
                        Label(new Rect(ix, iy, inner, pvh + 2f), colored, _small);
                        iy += pvh + 2f;
                    }

                    // Select (left) and banish (right) as tabstops sharing the card's inset, all in one row of
                    // equal height, so they are lined up and the ring reaches both.
                    var tagR = new Rect(ix, r.yMax - PadIn - GlyphRowH, Mathf.Min(Mathf.Max(130f, TextW("SELECTED", _tabStyle) + S4), inner * 0.5f), GlyphRowH);
                    // _onFill is set only while the label is drawn on the accent fill.
                    if (sel) { Fill(tagR, Accent); _onFill = true; ShadowLabel(tagR, "SELECTED", _tabStyle, TextMain, 2f); _onFill = false; }
                    else ShadowLabel(tagR, hov ? "> SELECT" : "SELECT", _small, hov ? Accent : TextMuted, 2f);

                    bool banishedCard = false;
                    if (Plugin.Cfg.PerkBanishes.Value > 0)
                    {
                        bool arming = _banishArmed == def.id;
                        string label = arming ? "Sure? Banish" : "Banish";
                        float bw = Mathf.Min(inner * 0.48f, Mathf.Max(110f, TextW("> " + label.ToUpperInvariant(), _small) + S4));
                        var brRect = new Rect(r.xMax - PadIn - bw, r.yMax - PadIn - GlyphRowH, bw, GlyphRowH);
                        // Disabled when no banishes are left or a confirm is in flight.
                        banishedCard = Btn(brRect, label, left > 0 && !busy);
                        if (banishedCard)
                        {
                            // Banishing takes two clicks: the first arms this perk for 3 s, and a
                            // second click while it is armed banishes it.
                            if (arming) { _banishArmed = ""; BanishPerk(p, def.id); }
                            else { _banishArmed = def.id; _banishArmedUntil = now + 3f; }
                        }
                    }
                    GUI.color = prevG;
                    // A click that hit the banish button this frame does not also select the card.
                    // While busy, a click only plays the error sound.
                    if (!banishedCard && Clicked(r))
                    {
                        if (busy) MenuSound(UiSound.Error);
                        else PerkSelect(p, def.id);
                    }
                }
                py += heights[p] + 16f;
            }
            if (picks > shown)
            {
                Label(new Rect(0f, py, w, LineH(_small) + 2f), $"<color=#9a9ca0>+{picks - shown} more pick{(picks - shown > 1 ? "s" : "")} after these.</color>", _small);
                py += LineH(_small) + 4f;
            }

            // The reroll: a button with its price on one side and the explanation on the other.
            int rerollPrice = Perks.RerollBase(run);
            // Free when the account has "second_opinion" active and the run has not used its free
            // reroll; otherwise the shop price is shown.
            string rerollLabel = Account.Active("second_opinion") && !run.freeRerollUsed ? "Reroll choices (free)" : "Reroll choices " + Scrap.Price(Shop.Price(rerollPrice));
            float btn = Mathf.Max(260f, TextW("> " + rerollLabel.ToUpperInvariant(), _btn) + S4);
            // Enabled only while the shop is open and nothing is in flight.
            if (Btn(new Rect(0f, py, btn, BtnH), rerollLabel, Shop.OpenNow && !busy)) BuyPerkReroll();
            string explain = (Shop.OpenNow ? "" : "Rerolls are sold in the shop between levels. ")
                + (Plugin.Cfg.PerkRerollStep.Value > 0 ? $"Each reroll this level costs {Scrap.Price(Plugin.Cfg.PerkRerollStep.Value)} more. " : "")
                + (Plugin.Cfg.PerkBanishes.Value > 0 ? $"Banishes left this run: {left}." : "Banishing is off in this lobby.");
            float wrap = btn + 16f;
            Label(new Rect(wrap, py, w - wrap, BtnH), explain, _smallLine);
            EndScroll();
        }

        void RebuildOwned(RunSave run)
        {
            // The list is rebuilt only when this key changes. It holds the counts, the sort mode,
            // whether curses are on, and the hash of the last perk, which catches a swap that
            // leaves the count unchanged.
            var key = (run.perks.Count, run.evolved.Count, _perkSort, Perks.CursedOn ? 1 : 0,
                run.perks.Count > 0 ? run.perks[run.perks.Count - 1].GetHashCode() : 0);
            if (key == _ownedKey) return;
            _ownedKey = key;
            // Account.SeePerks is called on each rebuild, not on every frame.
            Account.SeePerks(run.perks);
            _ownedList.Clear();
            foreach (var name in run.perks) if (Plugin.Rpg.Perk(name) is { } d) _ownedList.Add(d);
            if (_perkSort == 0)
                _ownedList.Sort((a, b) => a.rarity != b.rarity ? b.rarity.CompareTo(a.rarity) : string.CompareOrdinal(a.name, b.name));
            else if (_perkSort == 1)   // type, the first tag is the family
                _ownedList.Sort((a, b) =>
                {
                    // Untagged perks sort under "~", which orders after letters and digits, so
                    // they land after most tag families. Sort 2 keeps the run's own order.
                    string ta = a.tags.Length > 0 ? a.tags[0] : "~", tb = b.tags.Length > 0 ? b.tags[0] : "~";
                    int c = string.CompareOrdinal(ta, tb);
                    return c != 0 ? c : string.CompareOrdinal(a.name, b.name);
                });
        }

        void DrawOwnedPerks(Rect area, RunSave run)
        {
            RebuildOwned(run);
            // The summary side panel appears only at 760 px or more, at 34 % of the width clamped
            // to 280 to 460 px; 1000 px gives a 340 px panel.
            bool side = area.width >= 760f;
            float sw = side ? Mathf.Clamp(area.width * 0.34f, 280f, 460f) : 0f;
            var main = new Rect(area.x, area.y, area.width - sw - (side ? 16f : 0f), area.height);

            string sortLabel = "Sort: " + PerkSortNames[_perkSort];
            float sortW = Mathf.Max(200f, TextW("> " + sortLabel.ToUpperInvariant(), _btn) + S4);
            // Each click advances through the three sort modes and wraps from 2 back to 0.
            if (Btn(new Rect(main.x, main.y, sortW, BtnH), sortLabel)) { _perkSort = (_perkSort + 1) % 3; MenuSound(UiSound.Click); }
            Label(new Rect(main.x + sortW + 16f, main.y, main.width - sortW - 16f, BtnH),
                $"{_ownedList.Count} perk{(_ownedList.Count == 1 ? "" : "s")} owned this run", _smallLine);
            var list = new Rect(main.x, main.y + BtnH + 8f, main.width, main.height - BtnH - 8f);
            // With no owned perks, the empty state's button switches to the all-perks view and
            // resets its scroll.
            if (_ownedList.Count == 0)
                EmptyState(list, "crate", "No perks yet",
                    $"You get a perk pick every {Mathf.Max(1, Plugin.Cfg.PerkEvery.Value)} levels of your best class this run. " +
                    "Picks show under Picks; the ones you choose show here.",
                    "See all perks", () => { _perkView = 2; _perkScroll = Vector2.zero; });
            else DrawPerkGrid(list, run, _ownedList, true);
            if (side) DrawPerkSummary(new Rect(main.xMax + 16f, area.y, sw, area.height), run);
        }
    }
}
