/*
 * Draws the perk screens with immediate-mode GUI: the pick screen lays offered perk sets out as
 * rows of cards with select and banish buttons and a reroll footer, the owned list adds a side
 * summary of tag counts and evolutions, and the pool view filters and searches every perk. Each
 * screen first measures its content heights, then opens a scroll region of exactly that size and
 * draws with the same measurements, so the measuring and drawing code must change together. The
 * owned and pool lists are rebuilt only when a tuple key of counts and filter values changes. The
 * pick screen and both lists share one scroll position under scroll id 4. The helpers at the end
 * build a fixed popup pool, gate popup kinds by config, and map kinds and XP reasons to colours
 * and labels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Hosts all UI and gameplay logic. Only exists on the host.
    // IMGUI drawn directly on screen – no UI Canvas needed.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---- Pure draw steps -------------------------------------

        // One offered perk per column, one row per pick. The detail opens per card.
        void DrawPerkPicks(Rect area, RunSave run, List<List<string>> sets, int picks, bool busy)
        {
            // Takes padding off both sides of a card width to get its text width; the measuring
            // pass and the drawing pass both use it, so their heights agree.
            float innerOf(float ec) => ec - PadIn * 2;
            // With no picks waiting, only the message is drawn and sets is never indexed, so sets
            // may be shorter than picks here.
            if (picks <= 0)
            {
                Label(new Rect(area.x, area.y, area.width, LineH(_body) * 2), "No perk pick waiting.", _body);
                return;
            }
            // At most three picks are drawn; any others only count toward the note under the rows.
            // sets is indexed directly, so it must hold at least this many entries.
            int shown = Mathf.Min(picks, 3);
            // Row heights first, then the scroll is sized exactly. Within a pick every
            // card sits at the same height, because a choice you compare only makes
            // sense that way.
            float[] rowH = new float[shown];
            float content = 0f;
            for (int p = 0; p < shown; p++)
            {
                var set = sets[p];
                // Card width is the scroll width minus a 16 px gap between cards, split evenly,
                // then padded. For example, a 1000 px width with 3 cards gives (1000 - 32) / 3 ≈
                // 322.7 before padding. Max(1, ...) keeps an empty set from dividing by zero.
                float w0 = innerOf((ScrollW(area) - (set.Count - 1) * 16f) / Mathf.Max(1, set.Count));
                float tip = 0f;
                foreach (var id in set)
                {
                    var d0 = Plugin.Rpg.Perk(id);
                    // An id with no definition adds no height and draws no card, but it still
                    // takes a column, because the width divides by set.Count.
                    if (d0 == null) continue;
                    // Mirrors the draw steps below: kind line, upper-case name, description and
                    // the 4 px gaps between them. Any spacing changed there must also change here,
                    // or the card outgrows its row.
                    float hh = LineH(_smallLine) + 4 + TextH(d0.name.ToUpperInvariant(), _h2, w0) + 4 + TextH(d0.desc, _body, w0) + 4;
                    string fx = PerkFx(d0);
                    if (fx != "") hh += TextH(fx, _small, w0) + 4;
                    foreach (string q in Perks.PickPreview(run, d0)) hh += TextH(q.StartsWith("Completes") ? $"<color=#ffd75a><b>{q}</b></color>" : $"<color=#ffb21e>{q}</color>", _small, w0) + 2;
                    // The row takes the tallest card's height, so every card in one pick lines up.
                    tip = Mathf.Max(tip, hh);
                }
                // Adds top and bottom padding, an 8 px gap and the button row that sits at the
                // card's bottom edge.
                rowH[p] = PadIn * 2 + tip + 8 + GlyphRowH;
                // The pick header is only counted when there is more than one pick, and the 16 px
                // matches the gap added after each drawn row.
                content += (picks > 1 ? HeaderH : 0f) + rowH[p] + 16;
            }
            // The footer holds the reroll button and up to two lines of small meta text.
            float foot = BtnH + LineH(_small) * 2 + 16;
            content += foot;
            _perkScroll = BeginScroll(ScrollPerks, area, _perkScroll, new Rect(0, 0, ScrollW(area), content));

            float py = 0f;
            float w = ScrollW(area);
            float now = Time.unscaledTime;
            int left = Perks.BanishesLeft(run);
            // An armed banish lapses after its three-second window. Clearing it here means the
            // next Banish click arms again instead of banishing.
            if (_banishArmed != "" && now > _banishArmedUntil) _banishArmed = "";
            for (int ps = 0; ps < shown; ps++)
            {
                if (picks > 1)
                {
                    ShadowLabel(new Rect(0, py, w, LineH(_h2) + 2), $"PICK {ps + 1}", _h2, Accent);
                    py += HeaderH;
                }
                var set = sets[ps];
                int n = set.Count;
                float gap = 16f;
                float ec = (w - (n - 1) * gap) / Mathf.Max(1, n);
                // Padding insets what each card may draw; the card keeps its full size.
                float inner = innerOf(ec);
                // mark is the id already chosen for this pick index, or null when nothing is
                // chosen yet.
                string mark; _perkPending.TryGetValue(ps, out mark);
                for (int j = 0; j < n; j++)
                {
                    var d = Plugin.Rpg.Perk(set[j]);
                    if (d == null) continue;
                    // Staggered reveal: each card's index across all rows, ps * n + j, starts 0.07
                    // s later and then fades in over 0.22 s. For example, the third card of the
                    // second pick with n = 3 has index 5, starts 0.35 s after _perkRevealAt and is
                    // fully shown at 0.57 s.
                    float appear = Reduced ? 1f
                        : Mathf.Clamp01((now - _perkRevealAt - (ps * n + j) * 0.07f) / 0.22f);
                    // While it appears, the card slides up from 14 px below its row.
                    Rect r = new(j * (ec + gap), py + (1f - appear) * 14f, ec, rowH[ps]);
                    Color prev = GUI.color;
                    // Scales the current alpha by the reveal. It is restored to prev after the
                    // card's buttons, before the card-wide click check.
                    GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * appear);
                    bool chosen = mark == d.id;
                    bool hot = Hover(r);
                    // The detail key joins the pick index and the id, so the same perk offered in
                    // two picks gets two separate entries. The pick index is also passed through
                    // to the detail.
                    if (DetailHit(r, "pick" + ps + d.id, chosen ? 1 : 0)) FillPerkDetail(_tabDetail, run, d, false, ps);
                    Box(r, chosen, hot, false);
                    if (d.cursed) Fill(r, new Color(0.5f, 0f, 0.05f, 0.18f));
                    PerkFrame(r, d, 1f);
                    if (chosen) Border(r, Accent, 3f);
                    float x = r.x + PadIn, yy = r.y + PadIn;
                    // Kind is its own line so a long hook can run the full width instead
                    // of being cut off where it reaches the kind on the right.
                    Label(new Rect(x, yy, inner, LineH(_smallLine) + 2), PerkKindLine(d), _smallLine);
                    yy += LineH(_smallLine) + 4;
                    float nh = TextH(d.name.ToUpperInvariant(), _h2, inner);
                    ShadowLabel(new Rect(x, yy, inner, nh + 2), d.name.ToUpperInvariant(), _h2, chosen || hot ? Accent : TextMain);
                    yy += nh + 4;
                    float dh = TextH(d.desc, _body, inner);
                    Label(new Rect(x, yy, inner, dh + 2), d.desc, _body);
                    yy += dh + 4;
                    string fx = PerkFx(d);
                    if (fx != "")
                    {
                        float fh = TextH(fx, _small, inner);
                        Label(new Rect(x, yy, inner, fh + 2), $"<color=#9a9ca0>{fx}</color>", _small);
                        yy += fh + 4;
                    }
                    foreach (string pv in Perks.PickPreview(run, d))
                    {
                        // Amber, not green: green already means "good" on these cards,
                        // and the whole point of this line is that it wants noticing.
                        string txt = pv.StartsWith("Completes")
                            ? $"<color=#ffd75a><b>{pv}</b></color>"
                            : $"<color=#ffb21e>{pv}</color>";
                        float ph = TextH(txt, _small, inner);
                        Label(new Rect(x, yy, inner, ph + 2), txt, _small);
                        yy += ph + 2;
                    }

                    // SELECTED / Banish sit INSIDE the border, above the bottom edge,
                    // on a single row.
                    {
                        // The SELECTED box is at least 130 px or the text width plus 24, but never
                        // more than half the inner width, which leaves the right half for Banish.
                        Rect b = new Rect(x, r.yMax - PadIn - GlyphRowH, Mathf.Min(Mathf.Max(130f, TextW("SELECTED", _tabStyle) + 24f), inner * 0.5f), GlyphRowH);
                        if (chosen) { Fill(b, Accent); _onFill = true; ShadowLabel(b, "SELECTED", _tabStyle, TextMain); _onFill = false; }
                        else ShadowLabel(b, (hot ? "> SELECT" : "SELECT"), _small, hot ? Accent : TextMuted);
                        bool hitBanish = false;
                        // The Banish button only exists when the lobby config allows at least one
                        // banish.
                        if (Plugin.Cfg.PerkBanishes.Value > 0)
                        {
                            bool armed = _banishArmed == d.id;
                            string label = armed ? "Sure? Banish" : "Banish";
                            // Banish width is capped at 48% of the inner width and right-aligned.
                            // With the select box capped at 50%, the two never overlap.
                            float bw = Mathf.Min(inner * 0.48f, Mathf.Max(110f, TextW("> " + label.ToUpperInvariant(), _small) + 24f));
                            Rect q = new Rect(r.xMax - PadIn - bw, r.yMax - PadIn - GlyphRowH, bw, GlyphRowH);
                            // Two-click confirm: the first click arms this perk for three seconds,
                            // and a second click inside that window banishes it. Only one id is
                            // stored, so arming another card disarms this one. The button is
                            // disabled when no banishes are left or while busy.
                            if (Btn(q, label, left > 0 && !busy)) { hitBanish = true; if (armed) { _banishArmed = ""; BanishPerk(ps, d.id); } else { _banishArmed = d.id; _banishArmedUntil = now + 3f; } }
                        }
                        GUI.color = prev;
                        // Whatever part of the card is left, picks it.
                        if (!hitBanish && Clicked(r))
                        {
                            // While busy, a click only plays the error sound and the selection
                            // stays unchanged.
                            if (busy) MenuSound(UiSound.Error);
                            else PerkSelect(ps, d.id);
                        }
                    }
                }
                py += rowH[ps] + 16;
            }
            if (picks > shown)
            {
                // Appends "s" when more than one pick is left, e.g. picks = 5 gives "+2 more picks
                // after these."
                Label(new Rect(0, py, w, LineH(_small) + 2), $"<color=#9a9ca0>+{picks - shown} more pick{(picks - shown > 1 ? "s" : "")} after these.</color>", _small);
                py += LineH(_small) + 4;
            }
            int cost = Perks.RerollBase(run);
            // The free label only applies while the second_opinion account option is active and
            // this run's free reroll is unused. Otherwise the base cost goes through Shop.Price
            // and is formatted as a price.
            bool last = Account.Active("second_opinion") && !run.freeRerollUsed;
            string rr = last ? "Reroll choices (free)" : "Reroll choices " + Scrap.Price(Shop.Price(cost));
            float rw = Mathf.Max(260f, TextW("> " + rr.ToUpperInvariant(), _btn) + PadIn * 2);
            // Rerolling needs the shop to be open and nothing to be busy.
            if (Btn(new Rect(0, py, rw, BtnH), rr, Shop.OpenNow && !busy)) BuyPerkReroll();
            // Meta text is built from up to three optional sentences, so each enabled rule
            // explains itself and disabled ones add nothing.
            string meta = (Shop.OpenNow ? "" : "Rerolls are sold in the shop between levels. ")
                + (Plugin.Cfg.PerkRerollStep.Value > 0 ? $"Each reroll this level costs {Scrap.Price(Plugin.Cfg.PerkRerollStep.Value)} more. " : "")
                + (Plugin.Cfg.PerkBanishes.Value > 0 ? $"Banishes left this run: {left}." : "Banishing is off in this lobby.");
            float mx = rw + 16;
            Label(new Rect(mx, py, w - mx, BtnH), meta, _smallLine);
            EndScroll();
        }

        // Everything owned this run, with a summary panel beside it.
        void RebuildOwned(RunSave run)
        {
            // The list is rebuilt only when this key changes: perk and evolution counts, the sort
            // mode, the cursed flag, or the hash of the last perk id. On other frames the cached
            // list is reused.
            var key = (run.perks.Count, run.evolved.Count, _perkSort, Perks.CursedOn ? 1 : 0, run.perks.Count > 0 ? run.perks[^1].GetHashCode() : 0);
            if (key == _ownedKey) return;
            _ownedKey = key;
            // Runs only on a rebuild, not every frame, and hands all of the run's perks to
            // Account.SeePerks.
            Account.SeePerks(run.perks);
            _ownedList.Clear();
            foreach (var id in run.perks) { var p = Plugin.Rpg.Perk(id); if (p != null) _ownedList.Add(p); }
            // Sort 0 orders by rarity, highest first, then by name. Sort 1 orders by first tag,
            // and untagged perks use "~", which comes after letters in ordinal order. Sort 2 keeps
            // the order of run.perks.
            if (_perkSort == 0)
                _ownedList.Sort((a, b) => a.rarity != b.rarity ? b.rarity.CompareTo(a.rarity) : string.CompareOrdinal(a.name, b.name));
            else if (_perkSort == 1)
                _ownedList.Sort((a, b) =>
                {
                    string ta = a.tags.Length > 0 ? a.tags[0] : "~", tb = b.tags.Length > 0 ? b.tags[0] : "~";
                    int c = string.CompareOrdinal(ta, tb);
                    return c != 0 ? c : string.CompareOrdinal(a.name, b.name);
                });
        }

        void DrawOwnedPerks(Rect area, RunSave run)
        {
            RebuildOwned(run);
            // The side panel only appears from 760 px wide. It takes 34% of the width, clamped to
            // 280–460 px: 1000 px gives 340, and 760 px gives 258.4, which clamps up to 280.
            bool side = area.width >= 760f;
            float sideW = side ? Mathf.Clamp(area.width * 0.34f, 280f, 460f) : 0f;
            Rect cols = new Rect(area.x, area.y, area.width - sideW - (side ? 16f : 0f), area.height);

            string sortLabel = "Sort: " + PerkSortNames[_perkSort];
            float sw = Mathf.Max(200f, TextW("> " + sortLabel.ToUpperInvariant(), _btn) + 24f);
            // Cycles the sort through 0, 1, 2. The next frame's key differs, so the list is
            // rebuilt.
            if (Btn(new Rect(cols.x, cols.y, sw, BtnH), sortLabel, true)) { _perkSort = (_perkSort + 1) % 3; MenuSound(UiSound.Click); }
            Label(new Rect(cols.x + sw + 16f, cols.y, cols.width - sw - 16f, BtnH), $"{_ownedList.Count} perk{(_ownedList.Count == 1 ? "" : "s")} owned this run", _smallLine);

            Rect view = new Rect(cols.x, cols.y + BtnH + 8f, cols.width, cols.height - BtnH - 8f);
            // The empty-state action switches to the pool view and resets the scroll, because
            // every view shares _perkScroll.
            if (_ownedList.Count == 0)
                EmptyState(view, "crate", "No perks yet", $"You get a perk pick every {Mathf.Max(1, Plugin.Cfg.PerkEvery.Value)} levels of your best class this run. Picks show under Picks; the ones you choose show here.", "See all perks", () => { _perkView = 2; _perkScroll = Vector2.zero; });
            else DrawPerkGrid(view, run, _ownedList, true, null);

            if (side) DrawPerkSummary(new Rect(cols.xMax + 16f, area.y, sideW, area.height), run);
        }

        void DrawPerkSummary(Rect r, RunSave run)
        {
            Box(r, false, false, true);
            Rect inner = new Rect(r.x + PadIn, r.y + PadIn, r.width - PadIn * 2, r.height - PadIn * 2);
            var cnt = Perks.TagCounts(run.perks);
            float ew = ScrollW(inner);
            float head = LineH(_bodyB) + 4;
            // The evolution lines are built before measuring, so the exact strings that are
            // measured are the ones drawn.
            List<string> evoColor;
            if (!Perks.EvolveOn) evoColor = new List<string> { "<color=#9a9ca0>Evolutions are turned off by the host.</color>" };
            else if (run.evolved.Count == 0) evoColor = new List<string> { "<color=#9a9ca0>None yet. Perks with a challenge show their progress on their card.</color>" };
            else
            {
                evoColor = new List<string>();
                foreach (var id in run.evolved)
                {
                    var p = Plugin.Rpg.Perk(id); if (p == null) continue;
                    evoColor.Add($"<color=#ffd75a><b>{p.evolveName}</b></color> (from {p.name}): {p.evolveDesc}");
                }
            }
            // A long run can stack a great deal of text here, so the panel scrolls and
            // its height is measured up front: one block per tag, one line per evolution.
            float content = head + (Perks.TagsOn ? 0f : TextH("<color=#9a9ca0>Tag bonuses are turned off by the host.</color>", _small, ew) + 4);
            // Per tag: header plus 2, an 8 px bar slot, the x3 and x5 lines, then 8 more. This
            // matches the draw loop below.
            foreach (var t in Perks.Tags)
                content += LineH(_bodyB) + 2 + 8 + TextH("x3: " + t.threeDesc, _small, ew) + TextH("x5: " + t.fiveDesc, _small, ew) + 8;
            content += 4 + head;
            foreach (var s in evoColor) content += TextH(s, _small, ew) + 4;
            _perkSideScroll = BeginScroll(ScrollPerkSide, inner, _perkSideScroll, new Rect(0, 0, ew, content + 4));
            float py = 0f;
            ShadowLabel(new Rect(0, py, ew, LineH(_bodyB) + 2), "TAG BONUSES", _bodyB, Accent, 1f);
            py += LineH(_bodyB) + 4;
            if (!Perks.TagsOn)
            {
                string off = "<color=#9a9ca0>Tag bonuses are turned off by the host.</color>";
                float hh = TextH(off, _small, ew);
                Label(new Rect(0, py, ew, hh + 2), off, _small);
                py += hh + 4;
            }
            foreach (var t in Perks.Tags)
            {
                // A tag the run has none of is missing from the counts and reads as 0.
                cnt.TryGetValue(t.tag, out int c);
                // Bonus states count as reached only while tag bonuses are on; the counts
                // themselves still show when they are off.
                bool a = Perks.TagsOn && c >= 3, b = Perks.TagsOn && c >= 5;
                float rowH = LineH(_bodyB);
                // Whole-row flash for a tag that just crossed its threshold, so the
                // 3-piece bonus lighting up is visible from across the screen rather
                // than being one colour in a list.
                FlashEdge(new Rect(0, py, ew, rowH + 10 + 2 * LineH(_small)), _tagFlash, t.tag);
                // Below 3 the counter reads against 3, from 3 against 5, and it caps at 5/5. For
                // example 2 gives "2/3", 4 gives "4/5" and 7 gives "5/5".
                string ct = c >= 5 ? "5/5" : (c >= 3 ? $"{c}/5" : $"{c}/3");
                float ctw = TextW(ct, _bodyB) + 4;
                ShadowLabel(new Rect(0, py, ew - ctw - 8, rowH), t.tag.ToUpperInvariant(), _bodyB, c > 0 ? TextMain : TextMuted, 1f);
                ShadowLabel(new Rect(ew - ctw, py, ctw, rowH), ct, _bodyB, a ? Good : TextSecondary, 1f);
                py += rowH + 2;
                // The bar fills c / 5, clamped to 1. It turns gold at five and uses the Good
                // colour at three.
                Bar(new Rect(0, py, ew, 6), Mathf.Clamp01(c / 5f), b ? new Color(1f, 0.85f, 0.35f) : (a ? Good : Accent));
                py += 8;
                string l3 = (a ? "<color=#73ff66>" : "<color=#9a9ca0>") + $"x3: {t.threeDesc}</color>";
                string l5 = (b ? "<color=#73ff66>" : "<color=#9a9ca0>") + $"x5: {t.fiveDesc}</color>";
                float h3 = TextH(l3, _small, ew), h5 = TextH(l5, _small, ew);
                Label(new Rect(0, py, ew, h3 + 1), l3, _small); py += h3;
                Label(new Rect(0, py, ew, h5 + 1), l5, _small); py += h5 + 8;
            }
            py += 4;
            ShadowLabel(new Rect(0, py, ew, LineH(_bodyB) + 2), "EVOLVED", _bodyB, Accent, 1f);
            py += LineH(_bodyB) + 4;
            foreach (var s in evoColor)
            {
                float hh = TextH(s, _small, ew);
                Label(new Rect(0, py, ew, hh + 1), s, _small);
                py += hh + 4;
            }
            EndScroll();
        }

        // Everything in the perk pool, owned ones first, with evolution progress and why
        // each card is greyed out.

        // Legendary perks you don't own and haven't seen yet show as a silhouette.
        static bool IsSilhouette(RunSave run, PerkDef p)
            => p.rarity >= (int)PerkRarity.Legendary && !p.cursed
            && !run.perks.Contains(p.id) && !Account.SeenPerk(p.id);

        /// <summary>
        /// The key includes the account's seen-perk count, so a newly seen legendary drops its
        /// silhouette and is filtered again. It also includes the query, so each keystroke
        /// refilters.
        /// </summary>
        void RebuildAll(RunSave run, List<List<string>> sets)
        {
            var key = (run.perks.Count, run.banished.Count, _perkRarityF, _perkTagF, _perkOwnF, Account.Data.seenPerks.Count, _perkQuery);
            if (key == _allKey) return;
            _allKey = key;
            _allList.Clear();
            string q = _perkQuery.Trim().ToLowerInvariant();
            foreach (var p in Plugin.Rpg.perks)
            {
                bool owned = run.perks.Contains(p.id), banished = run.banished.Contains(p.id);
                // Rarity filter: -1 shows all, 0 to Legendary shows one rarity with cursed perks
                // excluded, and Legendary + 1 shows only cursed perks.
                if (_perkRarityF >= 0 && _perkRarityF <= (int)PerkRarity.Legendary && (p.cursed || p.rarity != _perkRarityF)) continue;
                if (_perkRarityF == (int)PerkRarity.Legendary + 1 && !p.cursed) continue;
                if (_perkTagF >= 0 && !Perks.HasTag(p, Perks.TagNames[_perkTagF])) continue;
                // Ownership filter: 0 shows all, 1 owned, 2 not owned, 3 banished.
                if (_perkOwnF == 1 && !owned) continue;
                if (_perkOwnF == 2 && owned) continue;
                if (_perkOwnF == 3 && !banished) continue;
                // A silhouette only matches the word "legendary", so a search cannot reveal a
                // hidden perk's name or text. Other perks match on name, description, tags and
                // label, lower-cased.
                if (q != "" && !(IsSilhouette(run, p) ? "legendary" : (p.name + " " + p.desc + " " + string.Join(" ", p.tags) + " " + Perks.LabelOf(p))).ToLowerInvariant().Contains(q)) continue;
                _allList.Add(p);
            }
            // Owned perks come first, then rarity from highest, then name in ordinal order.
            _allList.Sort((a, b) =>
            {
                bool oa = run.perks.Contains(a.id), ob = run.perks.Contains(b.id);
                if (oa != ob) return oa ? -1 : 1;   // owned first
                if (a.rarity != b.rarity) return b.rarity.CompareTo(a.rarity);
                return string.CompareOrdinal(a.name, b.name);
            });
        }

        void DrawAllPerks(Rect area, RunSave run, List<List<string>> sets)
        {
            RebuildAll(run, sets);
            // The owned count covers the whole pool and ignores the filters.
            int owned = 0; foreach (var p in Plugin.Rpg.perks) if (run.perks.Contains(p.id)) owned++;

            // The whole pool is on one screen: filters at the top, every perk under
            // them, sorted by what you have then what you could still get.
            float py = area.y;
            py += SectionHeader(new Rect(area.x, py, area.width, HeaderH), "ALL PERKS", $"{owned}/{Plugin.Rpg.perks.Length} OWNED") + 4;
            string rnm = "Rarity: " + (_perkRarityF < 0 ? "All" : _perkRarityF == (int)PerkRarity.Legendary + 1 ? "Cursed" : Perks.RarityNames[_perkRarityF]);
            string tnm = "Tag: " + (_perkTagF < 0 ? "All" : Perks.TagNames[_perkTagF]);
            string onm = "Show: " + PerkOwnNames[_perkOwnF];
            string snm = _searching
                ? (_perkQuery == "" ? "Type to search..." : _perkQuery + "_")
                : (_perkQuery != "" ? "Search: " + _perkQuery : "Search");
            // Four equal buttons share the width less three 8 px gaps.
            float slot = (area.width - 24f) / 4f;
            // Steps through -1, each rarity, then the cursed value at Legendary + 1, and wraps
            // back to -1.
            if (Btn(new Rect(area.x               , py, slot, BtnH), rnm, true)) _perkRarityF = _perkRarityF >= (int)PerkRarity.Legendary + 1 ? -1 : _perkRarityF + 1;
            if (Btn(new Rect(area.x + 1 * (slot + 8), py, slot, BtnH), tnm, true)) _perkTagF = _perkTagF >= Perks.TagNames.Length - 1 ? -1 : _perkTagF + 1;
            if (Btn(new Rect(area.x + 2 * (slot + 8), py, slot, BtnH), onm, true)) _perkOwnF = (_perkOwnF + 1) % PerkOwnNames.Length;
            // With a query present and no typing in progress, a click clears the query. Otherwise
            // it switches typing on or off.
            if (Btn(new Rect(area.x + 3 * (slot + 8), py, slot, BtnH), snm, true)) { if (_perkQuery != "" && !_searching) _perkQuery = ""; else _searching = !_searching; }
            py += BtnH + 8;
            var view = new Rect(area.x, py, area.width, area.yMax - py);
            // The empty-state action resets every filter and the search, so the pool shows in full
            // again.
            if (_allList.Count == 0) { EmptyState(view, "crate", "Nothing matches", "No perk has this rarity, tag and search together.", "Clear the filters", () => { _perkRarityF = -1; _perkTagF = -1; _perkOwnF = 0; _perkQuery = ""; _searching = false; }); return; }
            DrawPerkGrid(view, run, _allList, false, sets);
        }

        // The first sentence of a perk, for the grid cards. Cached because the
        // grid draws every listed perk every frame, and this strips its rich-text
        // markup before scanning for a full stop.
        string PerkSummaryLine(PerkDef p)
        {
            if (_perkSummary.TryGetValue(p.id, out string s)) return s;
            string raw = StripRich(p.desc);
            // Cuts at the first ". " and keeps the full stop: "Hit harder. Stacks." gives "Hit
            // harder.". If there is no match, or it is at index 0, the whole stripped text is
            // kept.
            int cut = raw.IndexOf(". ", StringComparison.Ordinal);
            s = cut > 0 ? raw.Substring(0, cut + 1) : raw;
            _perkSummary[p.id] = s;
            return s;
        }

        void DrawPerkGrid(Rect view, RunSave run, List<PerkDef> list, bool owned, List<List<string>> sets)
        {
            float lh = LineH(_smallLine);
            // Every grid row has the same height, so a row's position is just its index times rowH
            // + 4.
            float rowH = Mathf.Max(BtnH - 4, LineH(_bodyB) + 16) + 4;
            float inner = ScrollW(view);
            // The content is never shorter than the view less 2 px, even for short lists.
            _perkScroll = BeginScroll(ScrollPerks, view, _perkScroll, new Rect(0, 0, inner, Mathf.Max(view.height - 2, list.Count * (rowH + 4))));
            float tag = Mathf.Round(lh * 1.1f);
            // Tags at one size, status chip at its own — the chip is a different
            // element, not one that overflowed into the next line.
            float icons = 3 * (tag + 2);
            // The name column is 30% of the width, clamped to 150–300 px.
            float nameW = Mathf.Clamp(inner * 0.3f, 150f, 300f);
            for (int ig = 0; ig < list.Count; ig++)
            {
                PerkDef d = list[ig];
                Rect r = new(0, ig * (rowH + 4), inner, rowH);
                bool has = run.perks.Contains(d.id);
                bool banished = run.banished.Contains(d.id);
                // A perk counts as offered only when it is not owned and some pick set lists it.
                // sets is null on the owned view, so nothing there is offered.
                bool offered = !has && sets != null && sets.Exists(s => s.Contains(d.id));
                bool silhouette = IsSilhouette(run, d);
                bool ev = Perks.IsEvolved(run, d.id);
                bool hot = Hover(r);
                // The flags are packed as bits (owned 1, evolved 2, silhouette 4, offered 8), so
                // one number passed to DetailHit changes when any of them does.
                int chipState = (has ? 1 : 0) + (ev ? 2 : 0) + (silhouette ? 4 : 0) + (offered ? 8 : 0);
                // Passes the index of the first pick set that lists the perk, or -1 when it is not
                // on offer.
                if (DetailHit(r, d.id, chipState)) FillPerkDetail(_tabDetail, run, d, silhouette, offered && sets != null ? sets.FindIndex(s => s.Contains(d.id)) : -1);
                bool off = has && !Perks.Counts(d);
                Color rc = silhouette ? new Color(0.5f, 0.5f, 0.5f) : Perks.ColorOf(d);
                // A card that is neither owned nor on offer is dimmed, and its rarity colour drops
                // to half alpha.
                Card(r, false, hot, !has && !offered, new Color(rc.r, rc.g, rc.b, (has || offered) ? 1f : 0.5f));
                if (d.cursed && !silhouette) Fill(r, new Color(0.5f, 0f, 0.05f, 0.12f));
                // The grid's only cue for a perk that just went off, since nothing is
                // pressed and there is no detail panel open over it.
                FlashEdge(r, _perkFlash, d.id);
                float y = r.y + (rowH - 4 - lh) / 2;
                float x = r.x + 12;
                if (!silhouette)
                {
                    for (int t = 0; t < d.tags.Length && t < 3; t++)
                    {
                        Rect g = new(x + t * (tag + 2), r.y + (rowH - 4 - tag) / 2, tag, tag);
                        Fill(g, ClassTheme.Cur.PanelHi);
                        DrawIcon(Inset(g, 3), d.tags[t], TextSecondary);
                    }
                }
                x += icons + 4;
                // Status priority: silhouette, evolved, off, owned, offered, banished, else no
                // chip. The label on the next line follows the same order.
                UiStatus? gs = silhouette ? UiStatus.Locked
                    : ev ? UiStatus.Maxed : off ? UiStatus.Locked : has ? UiStatus.Equipped
                    : offered ? UiStatus.Available : banished ? (UiStatus?)UiStatus.Locked : null;
                string sl = silhouette ? "Not found" : ev ? "Evolved" : off ? "Off" : has ? "Owned" : offered ? "On offer" : banished ? "Banished" : "";
                float sw = gs != null ? ChipW(sl, true) : 0f;
                if (gs != null) Chip(r.xMax - 8 - sw, r.y + (rowH - 4 - ChipH) / 2, gs.Value, sl);
                string nm = silhouette ? "? ? ?" : ev ? d.evolveName.ToUpperInvariant() : d.name.ToUpperInvariant();
                // The name width is capped so the name stops 8 px before the status chip.
                float nw = Mathf.Min(nameW, r.xMax - 8 - sw - 8 - x);
                // The fit cache key includes the id and the rounded width, so a resized column
                // gets a new fitted string.
                ShadowLabel(new Rect(x, r.y + (rowH - 4 - LineH(_bodyB)) / 2, nw, LineH(_bodyB) + 2), FitWidth("pn|" + d.id + nw.ToString("0"), nm, _bodyB, nw), _bodyB,
                    silhouette ? TextMuted : TextMain, 1f);
                // The summary always starts after the full name column, even when the name was
                // narrowed for the chip.
                float dx = x + nameW + 8;
                float dw = r.xMax - 8 - sw - 16 - dx;
                // The summary is dropped when less than 40 px is left for it.
                if (dw > 40)
                {
                    string line = silhouette ? "A Legendary perk you haven't been offered yet"
                        : ev ? StripRich(d.evolveDesc) : PerkSummaryLine(d);
                    // One line, cut to the space that is actually left.
                    Label(new Rect(dx, y, dw, lh + 2), FitWidth("ps|" + d.id + dw.ToString("0"), line, _smallLine, dw), _smallLine);
                }
                // Only owned, not yet evolved perks that can evolve get a progress bar, and only
                // while evolutions are on. The target is at least 1, so progress 3 of 10 fills
                // 0.3.
                if (d.Evolves && Perks.EvolveOn && has && !run.evolved.Contains(d.id))
                    Bar(new Rect(r.x + 6, r.yMax - 5, r.width - 12, 3), (float)Perks.Progress(run, d.id) / Mathf.Max(1, d.evolveTarget),
                        new Color(1f, 0.7f, 0.12f));
            }
            EndScroll();
        }

        /// <summary>
        /// Returns one of three states: evolutions off, already evolved, or the target text.
        /// Progress is only shown for owned perks, in N0 format, e.g. " (1,200/5,000)" under an
        /// English culture.
        /// </summary>
        string EvolveLine(RunSave run, PerkDef p)
        {
            if (!Perks.EvolveOn) return "<color=#9a9ca0>Evolves (turned off by the host)</color>";
            if (run.evolved.Contains(p.id)) return $"<color=#ffd75a>Evolved: {p.evolveDesc}</color>";
            string prog = run.perks.Contains(p.id) ? $" ({Perks.Progress(run, p.id):N0}/{p.evolveTarget:N0})" : "";
            return $"<color=#ffb21e>Evolves into {p.evolveName}:</color> <color=#9a9ca0>{p.evolveHow}{prog} – {p.evolveDesc}</color>";
        }

        // ==================== Popups ==========================
        // One pool of eight popups, made once.
        static Popup[] CreatePool()
        {
            // Eight entries are made up front and reused; this pool never grows.
            var a = new Popup[8];
            for (int i = 0; i < 8; i++) a[i] = new Popup();
            return a;
        }

        /// <summary>
        /// The master popup switch overrides every per-kind setting. Kinds that are not listed fall
        /// under the PopupOther setting.
        /// </summary>
        static bool KindEnabled(PopupKind k)
        {
            var c = Plugin.Cfg;
            if (!c.PopupsEnabled.Value) return false;
            return k switch
            {
                PopupKind.Xp => c.PopupXp.Value,
                PopupKind.Level => c.PopupLevel.Value,
                PopupKind.Loot => c.PopupLoot.Value,
                PopupKind.Contract => c.PopupContracts.Value,
                PopupKind.Perk => c.PopupPerks.Value,
                PopupKind.Currency => c.PopupCurrency.Value,
                _ => c.PopupOther.Value
            };
        }

        /// <summary>
        /// Currency popups take the Scrap colour, and kinds that are not listed use PopOther.
        /// </summary>
        static Color KindColor(PopupKind k) => k switch
        {
            PopupKind.Currency => Scrap.Color,
            PopupKind.Perk => PopPerk,
            PopupKind.Contract => PopContract,
            PopupKind.Level => PopLevel,
            PopupKind.Xp => PopXp,
            _ => PopOther
        };

        // One place for the reason text, so the XP log and the popup it spawns can
        // never disagree about what something is called.
        static (string one, string many) XpLabel(string reason) => reason switch
        {
            "kill" => ("Monster killed", "Monsters killed"),
            "revive" => ("Revived teammate", "Revived teammates"),
            "extraction" => ("Extraction complete", "Extractions complete"),
            "level complete" => ("Level complete", "Level complete"),
            "contract" => ("Contract reward", "Contract rewards"),
            "salvage" => ("Salvaged gear", "Salvaged gear"),
            "upgrade" => ("Shop upgrade used", "Shop upgrades used"),
            "debug" => ("Debug", "Debug"),
            _ => reason.EndsWith(" kill") ? (reason[..^5] + " killed", reason[..^5] + "s killed") : (Capital(reason), Capital(reason))
        };
        /// <summary>
        /// Upper-cases only the first character, and returns null or empty input unchanged. XpLabel
        /// uses it for unknown reasons, so "bonus" becomes "Bonus".
        /// </summary>
        static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

        private void PopupXpGain(int amount, string reason)
        {
            _xpPulseUntil = Time.unscaledTime + 0.6f;   // the top-right bar pulses whether or not the text is on
            if (!KindEnabled(PopupKind.Xp)) return;
            var p = Merge("xp:" + reason, PopupKind.Xp, PopXp);
            p.Amount += amount;
            var (one, many) = XpLabel(reason);
            p.Text = p.Count > 1 ? "+" + p.Amount + " XP – " + many + " (x" + p.Count + ")" : "+" + p.Amount + " XP – " + one;
        }

        // Public for callers in other parts. Repeats of one reason merge into a single growing popup.
        public void PopupScrap(double amount, string reason)
        {
            if (!KindEnabled(PopupKind.Currency)) return;
            var p = Merge("scrap:" + reason, PopupKind.Currency, Scrap.Color);
            if (p.Count == 1) p.Total = 0; // new group, not a continuation of an old total
            p.Total += amount;
            var whole = p.Total >= 10 ? Scrap.Format(p.Total) : p.Total.ToString("0.#");
            p.Text = "+" + whole + " " + Scrap.Short + " – " + reason + (p.Count > 1 ? " (x" + p.Count + ")" : "");
        }

        public void Notify(PopupKind kind, string text, Color? color = null, string key = "")
        {
            if (!KindEnabled(kind)) return;
            Merge(key == "" ? "" : kind + ":" + key, kind, color ?? KindColor(kind)).Text = text;
        }

        // Returns the slot to write the text into (new, or the one absorbing a repeat).
        private Popup Merge(string key, PopupKind kind, Color color)
        {
            var now = Time.unscaledTime;
            var cfg = Plugin.Cfg;
            var life = Mathf.Clamp(cfg.PopupDuration.Value, 1f, 10f);
            Popup p = null;
            if (key != "")
                foreach (var q in _popups)
                    if (q.Active && !q.Fading && q.Key == key && q.End - now > 0.45f) { p = q; break; }
            if (p != null)
            {
                // Refresh in place: the line stays put and just counts upward a beat longer.
                p.Count++;
            }
            else
            {
                p = FreeSlot(now);
                p.Active = true;
                p.Key = key;
                p.Kind = kind;
                p.Amount = 0;
                p.Count = 1;
                p.Start = now;
                p.Y = -1f;          // snap to the target on the first draw
                p.Fading = false;
            }

            p.Color = color;
            p.End = now + life;
            p.Seq = ++_popupSeq;
            LimitStack(now);
            return p;
        }

        private Popup FreeSlot(float now)
        {
            // Slots free themselves as lifetimes lapse. Failing that, recycle the oldest.
            Popup oldest = null;
            foreach (var q in _popups)
            {
                if (!q.Active || q.End <= now) { q.Active = false; return q; }
                if (oldest == null || q.Seq < oldest.Seq) oldest = q;
            }

            return oldest;
        }

        // The cap counts lines, not slots, so a sustained drip cannot fill the ring.
        // Lines past it keep their slot (and their Y) but exit quickly instead of re-rising.
        private void LimitStack(float now)
        {
            var cap = Mathf.Clamp(Plugin.Cfg.PopupMaxStack.Value, 1, 8);
            for (var guard = 0; guard <= 8; guard++)
            {
                var lines = 0;
                Popup oldest = null;
                foreach (var q in _popups)
                {
                    if (!q.Active || q.Fading || q.End - now <= 0.35f) continue;
                    lines++;
                    if (oldest == null || q.Seq < oldest.Seq) oldest = q;
                }

                if (lines <= cap || oldest == null) return;
                // Finish it soon rather than cutting it off mid-read.
                oldest.End = Mathf.Min(oldest.End, now + 0.35f);
                oldest.Fading = true;
            }
        }

        // Drawn on Repaint only. Newest first, so the latest line sits nearest the anchor and older ones stack upward.
        private void DrawPopups(float vw, float vh, float anchorTop)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_menuOpen)
            {
                // unscaledTime keeps running while the menu is open, so every lifetime is shifted forward instead.
                var dt = Time.unscaledDeltaTime;
                foreach (var p in _popups)
                    if (p.Active) { p.Start += dt; p.End += dt; }
                return;
            }

            var now = Time.unscaledTime;
            _drawOrder.Clear();
            foreach (var p in _popups)
            {
                if (!p.Active) continue;
                if (now >= p.End) { p.Active = false; continue; }
                _drawOrder.Add(p);
            }

            if (_drawOrder.Count == 0) return;
            _drawOrder.Sort(static (a, b) => b.Seq.CompareTo(a.Seq)); // newest first: index 0 nearest the gauge
            var hud = _hud;
            var lineH = 28 * _fontMul;
            var w = Mathf.Min(560 * _fontMul, vw - 48f);
            var gap = 10f;
            // Above the anchor (or the bottom edge without one), and above any game UI found in the popups' column.
            var floor = (anchorTop > 0 ? anchorTop : vh - 20f) - gap;
            if (_blockedTopPx > 0) floor = Mathf.Min(floor,
                _blockedTopPx / Mathf.Max(0.01f, _lastUiScale) - gap);
            var still = Plugin.Cfg.ReducedEffects.Value;
            var lerpK = 14f * Mathf.Min(0.1f, Time.unscaledDeltaTime); // frame-rate independent, and capped against long stalls
            for (var i = 0; i < _drawOrder.Count; i++)
            {
                var p = _drawOrder[i];
                var target = floor - (i + 1) * lineH;
                if (p.Y < 0 || still) p.Y = target; else p.Y += (target - p.Y) * Mathf.Min(1f, lerpK); // "still" reads the toggle live
                var age = Mathf.Clamp01((now - p.Start) / 0.18f);
                var life = Mathf.Clamp01((p.End - now) / 0.4f);
                var alpha = Mathf.Min(age, life);
                var slide = still ? 0f : (1f - age) * (1f - age) * -28f;
                var c = p.Color;
                ShadowLabel(new Rect(PopupX + slide, p.Y, w, lineH), p.Text, hud, new Color(c.r, c.g, c.b, c.a * alpha),
                    2f);
            }
        }

        // Finds visible game UI in the popups' column, so the stack can rise above it.
        private void ScanBlockingUi(float hudTopPx)
        {
            // About once a second: scanning every canvas each frame is too costly.
            var now = Time.unscaledTime;
            if (now < _nextBlockScan) return;
            _nextBlockScan = now + 1f;
            var any = false;
            foreach (var p in _popups)
                if (p.Active) { any = true; break; }

            if (_nlShown) any = true;
            if (!any) { _blockedTopPx = -1f; return; }
            var sw = Screen.width;
            var sh = Screen.height;
            var s = Mathf.Max(0.01f, _lastUiScale);
            var pad = S4 * s;
            var lineTop = pad;
            var lineBottom = pad + Mathf.Min(560 * _fontMul, sw / s - 48f) * s;
            var lines = Mathf.Clamp(Plugin.Cfg.PopupMaxStack.Value, 1, 8);
            var lineH = lines * 28 * _fontMul * s + 10f * s;
            var bottom = hudTopPx > 0 ? hudTopPx : sh - 20f * s; // popups grow upward from here
            var lowest = -1f;
            try
            {
                // Each hit moves the stack up, which can bring other UI into range:
                // repeat until nothing moves, at most four passes.
                for (var pass = 0; pass < 4; pass++)
                {
                    var more = false;
                    foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    {
                        if (canvas == null || !canvas.isActiveAndEnabled ||
                            canvas.renderMode == RenderMode.WorldSpace || !canvas.isRootCanvas) continue;
                        var cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
                        canvas.GetComponentsInChildren(false, _canvasRenderers);
                        foreach (var cr in _canvasRenderers)
                        {
                            // Only what is actually seen: a live renderer with real opacity. Many game canvases
                            // stay active while hidden by fading their graphics away.
                            if (cr == null || cr.cull || cr.GetInheritedAlpha() < 0.05f) continue;
                            if (cr.transform is not RectTransform rt || !ScreenRect(rt, cam, sw, sh, out var r)) continue;
                            if (r.width < 2 || r.height < 2 || r.width > sw * 0.6f || r.height > sh * 0.5f) continue;
                            if (r.xMax < lineTop || r.xMin > lineBottom) continue; // not in the popups' column
                            var bottomY = sh - r.yMax; // screen Y is bottom-up; GUI Y is top-down
                            if (sh - r.yMin <= bottom - lineH || bottomY >= bottom) continue;
                            bottom = bottomY - 6f * s;
                            lowest = bottom;
                            more = true;
                        }
                    }

                    if (!more) break;
                }
            }
            catch
            {
                lowest = -1f;
            }

            // A block too near the top would push the stack off screen; it is ignored then.
            _blockedTopPx = lowest > sh * 0.45f ? lowest : -1f;
        }

        // World-space corners give the extents; the camera maps them to pixels, and a render
        // texture adds one more scale factor. The game's UI runs through that path.
        private bool ScreenRect(RectTransform rt, Camera cam, float sw, float sh, out Rect r)
        {
            rt.GetWorldCorners(_corners);
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            for (var i = 0; i < 4; i++)
            {
                var p = cam == null ? _corners[i] : cam.WorldToScreenPoint(_corners[i]);
                if (cam != null && cam.targetTexture != null)
                {
                    p.x *= sw / Mathf.Max(1, cam.targetTexture.width);
                    p.y *= sh / Mathf.Max(1, cam.targetTexture.height);
                }

                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxY = Mathf.Max(maxY, p.y);
            }

            r = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return maxX > minX && maxY > minY;
        }
    }
}
