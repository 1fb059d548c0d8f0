/*
 * Draws the attributes tab: a scrolling list of attribute rows grouped by category, where the
 * player queues point changes as pending adds before confirming them, plus a side column with a
 * build radar and a total-effects card, and a detail card for the focused attribute.
 * DrawAttributesTab runs on each GUI event; it drops stranded pending points, refreshes the cache,
 * then draws rows whose +/- buttons call AttrAddPending and AttrRemovePending. Hovering or
 * clicking a row sets _attrFocus, which both the side column and AttrDetail read. Both of those
 * compare the same _attrSideKey, so whichever runs first calls BuildAttrSideTexts and the other
 * reuses its cached strings. _attrFlash maps flash keys to start times; FlashAttrRow paints fading
 * borders from it and DrawAttrSide prunes entries that have finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepoRPG.Patches;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using static RepoRPG.Plugin;
using static RepoRPG.Ui;


namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lays out the header, the sectioned row list, the sticky section header, the pending bar,
        /// the side column and the detail card, in that order. Several steps act only on Repaint,
        /// so the same pass also handles the input events in between.
        /// </summary>
        private void DrawAttributesTab(Rect area)
        {
            RunSave run = _store.Data;
            bool busy = AttrBusy;
            if (!busy)
            {
                // Only while no confirm is being applied: a non-empty message from Validate means
                // the queued points no longer fit the save, so the whole queue is dropped rather
                // than trimmed.
                string stranded = AttrHasPending ? AttributeAlloc.Validate(run, _attrPending) : "";
                if (stranded != "") { _attrPending.Clear(); }
            }
            // The cache is refreshed before the counts and build titles below are read.
            RefreshAttrCache(run);
            int pending = AttrPendingTotal();
            // Pending points are taken off here, so this is what further + presses may still
            // spend; with 6 available and 2 queued it shows 4.
            int avail = Leveling.AvailableAttributePoints(CurrentProgress, run) - pending;
            string pendingNote = pending > 0 ? $"   <color=#73ff66>({pending} {(busy ? "applying..." : "pending")})</color>" : "";
            string build = _attrTitleAfter != _attrTitleNow
                ? "Build: " + _attrTitleNow + " → <color=#ffd75a>" + _attrTitleAfter + "</color>"
                : "Build: <color=#ffd75a>" + _attrTitleNow + "</color>";

            // The respec button is at least 200 wide, or wider to fit its uppercased label with
            // the "> " prefix plus S4 padding; the header label gets what is left minus a 16 px
            // gap.
            float respecW = Mathf.Max(200f, TextW("> " + RespecLabel().ToUpperInvariant(), _btn) + S4);
            float headerH = Mathf.Max(LineH(_body) + 2f, BtnH - 4f);
            Label(new Rect(area.x, area.y, area.width - respecW - 16f, headerH),
                $"Attribute points to spend: <b>{avail}</b>{pendingNote}    <color=#9a9ca0>Spent: {run.SpentAttributePoints()}</color>     {build}", _body);
            // Shown only when respec is allowed and some points are spent; on press the pending
            // queue is cancelled before the respec is bought.
            if (Plugin.Cfg.AllowRespec.Value && run.SpentAttributePoints() > 0 && Btn(new Rect(area.xMax - respecW, area.y - 4f, respecW, BtnH), RespecLabel(), !busy))
            {
                CancelPending();
                BuyRespecAttributes();
            }

            string subtitle = CurrentProgress == null
                ? "<color=#ffcc66>Pick a class first - attribute points come from class levels.</color>"
                : $"<color=#9a9ca0>{Plugin.Cfg.AttributePointsPerLevel.Value} per class level, plus contract rewards. Reset every run. Milestones at 5 / 10 / 15 points; <color=#ffb21e>★</color> = favored by your class (each milestone a point sooner).</color>";
            Label(new Rect(area.x, area.y + headerH, area.width, LineH(_small) + 2f), subtitle, _small);

            float top = area.y + headerH + LineH(_small) + 8f;
            // Example: a 1000 wide area gives 560, a 700 wide one gives 480, and a 400 wide one is
            // capped at 400, leaving no room for the side column.
            float listW = Mathf.Min(area.width, Mathf.Max(480f, area.width * 0.56f));           // never squeeze the rows below ~480
            Rect listArea = new Rect(area.x, top, listW, area.yMax - top);
            Rect side = new Rect(listArea.xMax + 16f, top, area.xMax - listArea.xMax - 16f, area.yMax - top);

            // rows show a second line of milestone info, so they are taller than the generic 70
            float rowH = Mathf.Max(70f, S4 + LineH(_h2) + 4f + 8f + 4f + LineH(_smallLine));
            float sectionH = HeaderH + 4f;
            const float gap = 8f;
            // Button height is capped at rowH - 8 so a vertically centred button keeps at least 4
            // px above and below it.
            float btnW = Mathf.Max(64f, TextW("> +", _btn) + S4), btnH = Mathf.Min(BtnH, rowH - 8f);

            // one block per category, in the catalog's fixed order; anything outside those categories
            // gets its own section at the end rather than vanishing
            List<(string name, List<AttributeDef> items)> sections = new();
            foreach (string c in AttrCategories) { sections.Add((c, new List<AttributeDef>())); }
            List<AttributeDef> other = null;
            foreach (AttributeDef a in Plugin.Rpg.attributes)
            {
                // sections was filled in AttrCategories order, so the category's index in that
                // array is also its index in sections.
                int i = Array.IndexOf(AttrCategories, a.category);
                if (i >= 0) { sections[i].items.Add(a); continue; }
                if (other == null) { other = new List<AttributeDef>(); }
                other.Add(a);
            }
            if (other != null) { sections.Add(("Other", other)); }

            // This total must match how far the draw loop below advances y: one header, rowH + gap
            // per row and 8 px after each section, with empty sections skipped in both places.
            // Three rows give sectionH + 3 * (rowH + 8) + 8.
            float contentH = 0f;
            foreach ((string _, List<AttributeDef> s3) in sections)
            {
                if (s3.Count == 0) { continue; }
                contentH += sectionH + s3.Count * (rowH + gap) + 8f;
            }

            // With nothing pending, or a confirm already in flight, the row handlers get no
            // confirm action.
            Action confirm = AttrHasPending && !busy ? (Action)ConfirmAttributes : null; // same path as Enter
            AttributeDef hovered = null;

            string progId = Current?.id;                       // favored-by-class flags on the rows
            _attrScroll = BeginScroll(ScrollAttributes, listArea, _attrScroll, new Rect(0, 0, ScrollW(listArea), contentH));
            float y = 0f;
            float rowW = ScrollW(listArea);
            _attrHeads.Clear();                                // recorded in draw order, which runs top to bottom; the loop below relies on that
            foreach ((string cat, List<AttributeDef> items) in sections)
            {
                if (items.Count == 0) { continue; }
                // Heading positions are in scroll content space, which is what the sticky-header
                // pass compares against the scroll offset.
                _attrHeads.Add((y, cat));
                ShadowLabel(new Rect(0, y + 4f, rowW, LineH(_h2) + 2f), cat.ToUpperInvariant(), _h2, Accent, 2f);
                y += sectionH;
                foreach (AttributeDef attr in items)
                {
                    Rect r = new Rect(0, y, rowW, rowH);
                    int points = run.AttributePoints(attr.id);
                    int add = AttrPendingOf(attr.id);
                    bool favored = AttrBonus.IsFavored(progId, attr.id);
                    // A point can be added only when idle, with points left to spend, with the
                    // confirmed plus queued total still below the maximum, and with a class
                    // picked.
                    bool can = !busy && avail > 0 && points + add < attr.maxPoints && CurrentProgress != null;
                    bool canRemove = !busy && add > 0;
                    // The plus and minus lambdas capture cap.
                    AttributeDef cap = attr;
                    Action minus = canRemove ? (Action)(() => AttrRemovePending(cap)) : null;
                    Action plus = can ? (Action)(() => AttrAddPending(cap)) : null;

                    const float btnGap = 4f;
                    // Both buttons are centred vertically: plus sits PadIn in from the right edge,
                    // and minus sits 4 px to its left. The hover bar covers everything to the left
                    // of minus.
                    float by = r.y + (rowH - btnH) / 2f;
                    Rect plusR = new Rect(r.xMax - PadIn - btnW, by, btnW, btnH);
                    Rect minusR = new Rect(plusR.x - btnGap - btnW, by, btnW, btnH);
                    Rect bar = new Rect(r.x, r.y, minusR.x - btnGap - r.x, r.height);
                    // Adjuster returns whether the bar is hovered, and a hovered bar makes its
                    // attribute the focus.
                    bool barHover = Adjuster(bar, minus, plus, confirm);
                    if (barHover) { hovered = attr; }
                    Box(r, points > 0, barHover && _attrFocus == attr, false);
                    if (favored) { Fill(new Rect(r.xMax - 4f, r.y, 4f, r.height), new Color(1f, 0.70f, 0.12f, 0.85f)); }
                    if (add > 0)
                    {
                        // pending: frame the row and mark its left edge
                        Border(r, Good, 2f);
                        Fill(new Rect(r.x, r.y, 5f, r.height), Good);
                    }

                    string pts = add > 0
                        ? $"<color=#ffb21e>{points}</color> → <color=#73ff66>{points + add}</color>/{attr.maxPoints}"
                        : $"<color=#ffb21e>{points}</color>/{attr.maxPoints}";
                    // size the name bar to stop short of the buttons
                    float labelW = minusR.x - r.x - S4;
                    ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, labelW, LineH(_h2) + 2f),
                        attr.name.ToUpperInvariant() + (favored ? " <color=#ffb21e>★</color>" : "") + "  " + pts, _h2, TextMain, 2f);
                    Rect barRect = new Rect(r.x + PadIn, r.y + PadIn + LineH(_h2) + 4f, Mathf.Max(80f, labelW), 8f);
                    // max is at least 1, so the fractions below never divide by zero when
                    // maxPoints is 0.
                    float max = Mathf.Max(1f, attr.maxPoints);
                    // When points are queued, the whole after-confirm length is drawn in Good and
                    // the confirmed part is painted over it, leaving the queued part as a green
                    // tail. With 4 points, 2 queued and a maximum of 10, the bar is green up to
                    // 60% and in the accent colour up to 40%.
                    Bar(barRect, (points + add) / max, add > 0 ? Good : Accent);
                    if (add > 0)
                    {
                        // The confirmed part turns orange once it is past a positive soft cap.
                        Fill(new Rect(barRect.x, barRect.y, barRect.width * points / max, barRect.height), points > attr.softCap && attr.softCap > 0 ? new Color(1f, 0.55f, 0.2f) : Accent);
                    }
                    else if (points > attr.softCap && attr.softCap > 0)
                    {
                        Fill(new Rect(barRect.x, barRect.y, barRect.width * points / max, barRect.height), new Color(1f, 0.55f, 0.2f));
                    }
                    // The tick is drawn only when the soft cap falls strictly inside the bar.
                    if (attr.softCap > 0 && attr.softCap < attr.maxPoints)
                    {
                        Fill(new Rect(barRect.x + barRect.width * attr.softCap / max - 1f, barRect.y - 3f, 2f, barRect.height + 6f), TextMain); // soft cap tick
                    }
                    // milestone markers
                    string nextMs = "";
                    foreach (AttrMilestone m in AttrBonus.MilestonesOf(attr.id))
                    {
                        int need = AttrBonus.Needed(progId, m);
                        // reached means the confirmed points already meet the class-adjusted need;
                        // nowHit means only the queued points get there. Both are false while
                        // milestones are off.
                        bool reached = AttrBonus.MilestonesOn && points >= need;              // own this milestone for real
                        bool nowHit = AttrBonus.MilestonesOn && !reached && points + add >= need; // confirm turns it on
                        // The marker is clamped to the bar's end when the need exceeds maxPoints,
                        // and the -5 centres the 10 px marker on its point.
                        Rect mk = new Rect(barRect.x + barRect.width * Mathf.Min(need, attr.maxPoints) / max - 5f, barRect.y - 2f, 10f, barRect.height + 4f);
                        Fill(mk, new Color(0f, 0f, 0f, 0.8f));                               // black plate under the marker
                        Fill(new Rect(mk.x + 2f, mk.y + 2f, mk.width - 4f, mk.height - 4f),
                            reached ? new Color(1f, 0.85f, 0.35f) : nowHit ? Good : new Color(1f, 1f, 1f, 0.25f));
                        // The hint names the first milestone, in MilestonesOf order, that is not
                        // yet reached.
                        if (nextMs == "" && !reached)
                        {
                            nextMs = nowHit ? $"<color=#ffd75a>NEW: {m.name}</color>" : $"Next: {m.name} at {need}";
                        }
                    }
                    FlashAttrRow(r, attr.id);                                   // a freshly reached milestone or pairing flashes around its row
                    // These two texts replace whatever the loop chose.
                    if (!AttrBonus.MilestonesOn) { nextMs = "Milestones are turned off by the host"; }
                    else if (nextMs == "") { nextMs = "<color=#ffd75a>All milestones reached</color>"; }
                    Label(new Rect(barRect.x, barRect.yMax + 4f, labelW, LineH(_smallLine) + 2f),
                        "<color=#9a9ca0>" + nextMs + "</color>", _smallLine);

                    // The buttons are drawn after Adjuster, and each also gets the row's minus,
                    // plus and confirm handlers, so those inputs still work while a button has
                    // focus.
                    bool minusPressed = Btn(minusR, "-", canRemove);
                    if (minusPressed) { AttrRemovePending(attr); _attrFocus = attr; }
                    AdjustHandlers(minusR, minus, plus, confirm);
                    bool plusPressed = Btn(plusR, "+", can);
                    if (plusPressed) { AttrAddPending(attr); _attrFocus = attr; }
                    AdjustHandlers(plusR, minus, plus, confirm);
                    // On Repaint, a hovered button (mouse) or a focused button (pad mode) also
                    // focuses its row.
                    if (Event.current.type == EventType.Repaint && (_padMode ? _focusKey == KeyFor(minusR) || _focusKey == KeyFor(plusR) : minusR.Contains(Event.current.mousePosition) || plusR.Contains(Event.current.mousePosition))) { hovered = attr; }

                    // Same per-row step as in the contentH total.
                    y += rowH + gap;
                }
                y += 8f;
            }
            EndScroll();
            // sticky header: pin the section the list is scrolled into, painted over the list so the rows pass UNDER it
            if (Event.current.type == EventType.Repaint && _attrHeads.Count > 0)
            {
                // Picks the last heading that starts above scroll + half a header height. With
                // headings at 0 and 400 and sectionH 40, a scroll of 390 picks the second, since
                // 400 < 410.
                float scroll = _attrScroll.y;
                int current = -1;
                for (int i = 0; i < _attrHeads.Count; i++)
                {
                    if (_attrHeads[i].y < scroll + sectionH * 0.5f) { current = i; }
                }
                // The strip is skipped when the real heading already sits within 0.5 px of the
                // top.
                if (current >= 0 && Mathf.Abs(_attrHeads[current].y - scroll) > 0.5f)
                {
                    Rect strip = new Rect(listArea.x, listArea.y, rowW, sectionH);
                    Fill(strip, ClassTheme.Cur.Panel);
                    Fill(new Rect(strip.x, strip.yMax - 1f, strip.width, 1f), ClassTheme.Cur.Line);
                    ShadowLabel(new Rect(strip.x, strip.y + 4f, rowW, LineH(_h2) + 2f), _attrHeads[current].name.ToUpperInvariant(), _h2, Accent, 2f);
                }
            }
            // hover/click both select: either becomes the side card's subject
            if (hovered != null) { _attrFocus = hovered; }
            // With nothing focused, the first catalog attribute becomes the focus.
            if (_attrFocus == null && Plugin.Rpg.attributes.Length > 0) { _attrFocus = Plugin.Rpg.attributes[0]; }

            PendingActs(AttributeSummary(pending, busy), AttrHasPending, busy, ConfirmAttributes, ResetAttributes);
            if (side.width >= 220f) { DrawAttrSide(side, run); }

            // The detail card is built after the focus is settled for this pass.
            ShowDetail(AttrDetail(run, avail, busy));
        }

        /// <summary>Detail card for the focused attribute; rebuilt only when its inputs change.</summary>
        private DetailInfo AttrDetail(RunSave run, int avail, bool busy)
        {
            DetailInfo info = _attrDetailInfo;
            AttributeDef a = _attrFocus;
            if (a == null)
            {
                // The empty-state texts are set only once, while EmptyTitle is still empty.
                if (info.EmptyTitle == "") { info.Begin(""); info.EmptyTitle = "Select an attribute"; info.EmptyText = "What it gives, its milestones and pairings show here."; }
                return info;
            }
            // Uses the same key formula as DrawAttrSide, so the side texts are rebuilt only when
            // the focused attribute or the cache key changes.
            int key = a.id.GetHashCode() * 31 + _attrCacheKey;
            if (key != _attrSideKey) { _attrSideKey = key; BuildAttrSideTexts(run, a); }
            // The signature also folds in the spendable count, the busy flag and the layout
            // version. When it matches and a name was already filled in, the card built earlier is
            // returned unchanged.
            int sig = key * 397 + avail * 7 + (busy ? 1 : 0) + _layoutVersion * 7919;
            // The Name check forces a full build after the card was left in its empty state.
            if (sig == _attrDetailSig && info.Name != "") { return info; }
            _attrDetailSig = sig;

            info.Begin(sig.ToString());
            int current = run.AttributePoints(a.id), add = AttrPendingOf(a.id), after = current + add;
            info.Type = a.category + " · " + (add > 0 ? $"{current} → {after}/{a.maxPoints} points" : $"{current}/{a.maxPoints} points");
            info.Name = a.name;
            if (add > 0) { info.Status.Add((UiStatus.Pending, $"+{add} pending")); }
            if (after >= a.maxPoints) { info.Status.Add((UiStatus.Maxed, "")); }
            if (AttrBonus.IsFavored(Current?.id, a.id)) { info.Status.Add((UiStatus.Selected, "Suggested for your class")); }
            StringBuilder sb = new StringBuilder();
            sb.Append(a.desc).Append('\n').Append(_sNow);
            sb.Append("\n\n<b>MILESTONES</b>  <color=#9a9ca0>" + _sMilesSum + "</color>");
            // Only the long form of each milestone line is used here; the short form is ignored.
            foreach ((string m, string _) in _sMiles) { sb.Append('\n').Append(m); }
            sb.Append("\n\n<b>PAIRINGS</b>  <color=#9a9ca0>" + _sPairsSum + "</color>");
            foreach ((string p, string _) in _sPairs) { sb.Append('\n').Append(p); }
            info.Now = sb.ToString();
            info.NextNote = (_sAfter != "" ? _sAfter + "\n" : "") + _sNext;
            // Explains the cost, or says why no more points can be added.
            info.Needs = after >= a.maxPoints ? "Maxed." : CurrentProgress == null ? "Pick a class first: attribute points come from class levels." : $"1 attribute point per point (you have {avail} to spend).";
            bool canPlus = !busy && avail > 0 && after < a.maxPoints && CurrentProgress != null;
            AttributeDef cap = a;
            // The last argument is the reason shown when the action is disabled: no points left,
            // or otherwise maxed.
            info.Act("+1 point", BtnKind.Secondary, canPlus, () => AttrAddPending(cap), avail <= 0 ? "No attribute points left." : "Maxed.");
            info.Act("Take one back", BtnKind.Secondary, !busy && add > 0, () => AttrRemovePending(cap), "Only points not confirmed yet can be taken back.");
            return info;
        }

        private void FlashAttrRow(Rect r, string attrId)
        {
            foreach (KeyValuePair<string, float> kv in _attrFlash)
            {
                // Milestone flash keys start with "m:" plus the attribute id. Pairing keys are
                // "p:" plus the pairing id and are matched against this attribute's pairings.
                bool mine = kv.Key.StartsWith("m:" + attrId);            // own milestone
                if (!mine && kv.Key.StartsWith("p:"))
                {
                    foreach (AttrPairing pr in AttrBonus.PairingsOf(attrId)) { if (kv.Key == "p:" + pr.id) { mine = true; break; } }
                }
                if (!mine) { continue; }
                // The flash lasts 1.5 s. At 0.75 s age is 0.5, so the border is drawn at half
                // alpha.
                float age = (Time.unscaledTime - kv.Value) / 1.5f;        // 0 → 1 over the flash
                if (age >= 1f) { continue; }
                Border(r, new Color(1f, 0.85f, 0.35f, 1f - age), 4f);
            }
        }

        /// <summary>Builds the cached side texts for one attribute: now / after confirm / next point, milestones,
        /// pairings and the running total of active bonuses.</summary>
        private void BuildAttrSideTexts(RunSave run, AttributeDef fa)
        {
            string progId = Current?.id;
            int curPts = run.AttributePoints(fa.id), addPts = AttrPendingOf(fa.id), afterPts = curPts + addPts;
            // EffectivePoints turns raw points into effect strength; the now and after-confirm
            // lines both go through it.
            _sNow = "<color=#99ff99><b>Now:</b> " + (curPts > 0 ? AttrEffects(fa, fa.EffectivePoints(curPts)) : "nothing yet") + "</color>";
            _sAfter = addPts > 0 ? "<color=#73ff66><b>After confirm:</b> " + AttrEffects(fa, fa.EffectivePoints(afterPts)) + "</color>" : "";
            if (afterPts >= fa.maxPoints)
            {
                _sNext = "<b>Maxed.</b>";
            }
            else
            {
                // The gain from one more point is the difference in effective points. Below 0.999
                // the soft cap is cutting it, so a gain of 0.5 shows "(50%, past the soft cap)".
                float gain = fa.EffectivePoints(afterPts + 1) - fa.EffectivePoints(afterPts);
                _sNext = "<b>Next point:</b> " + AttrEffects(fa, gain) + (gain < 0.999f ? $" <color=#ffb21e>({gain * 100f:0}%, past the soft cap)</color>" : "");
            }

            // --- milestones ---
            _sMiles.Clear(); _sPairs.Clear(); _sTotals.Clear();
            int reached = 0, total = 0;
            foreach (AttrMilestone m in AttrBonus.MilestonesOf(fa.id))
            {
                int need = AttrBonus.Needed(progId, m);
                // Same "m:" prefix format as the keys FlashAttrRow matches. Whether a milestone is
                // active comes from the cached now and after-confirm sets, not from counting
                // points here.
                string mk = "m:" + m.attr + m.at;
                bool hit = _attrActiveNow.Contains(mk);
                bool hitAfter = !hit && _attrActiveAfter.Contains(mk);            // this confirm turns it on
                total++;
                if (hit) { reached++; }
                string col = hit ? "#73ff66" : hitAfter ? "#ffd75a" : "#9a9ca0";
                string tag = hit ? "[x]" : "[  ]";
                // Each entry holds a long form with the description and a short form without it.
                _sMiles.Add(($"<color={col}>{tag}  {need} - <b>{m.name}</b>{(hitAfter ? " (NEW)" : "")}:</color> {m.desc}",
                    $"<color={col}>{tag}  {need} - <b>{m.name}</b>{(hitAfter ? " (NEW)" : "")}</color>"));
            }
            if (!AttrBonus.MilestonesOn) { _sMiles.Add(("<color=#9a9ca0>(turned off by the host)</color>", "<color=#9a9ca0>(off)</color>")); }
            _sMilesSum = !AttrBonus.MilestonesOn ? "<color=#9a9ca0>(off)</color>" : $"{reached} of {total} reached";

            // --- pairings ---
            int pActive = 0, pTotal = 0;
            foreach (AttrPairing p in AttrBonus.PairingsOf(fa.id))
            {
                // Either attribute may not be found, so their names are read with ?. and may print
                // as blank.
                AttributeDef a2 = AttributeAlloc.Find(p.a), b2 = AttributeAlloc.Find(p.b);
                string pk = "p:" + p.id;
                bool hit = _attrActiveNow.Contains(pk);
                bool hitAfter = !hit && _attrActiveAfter.Contains(pk);
                pTotal++;
                if (hit) { pActive++; }
                string col = hit ? "#73ff66" : hitAfter ? "#ffd75a" : "#9a9ca0";
                // Displayed points are clamped to the pairing threshold, so a side past it shows
                // as at/at.
                int ap = Mathf.Min(AttrPtsAfter(run, p.a), p.at), bp = Mathf.Min(AttrPtsAfter(run, p.b), p.at);
                _sPairs.Add(($"<color={col}><b>{p.name}</b>{(hitAfter ? " (NEW)" : "")}:</color> {a2?.name} {ap}/{p.at} + {b2?.name} {bp}/{p.at} - {p.desc}",
                    $"<color={col}><b>{p.name}</b>{(hitAfter ? " (NEW)" : "")}:</color> {ShortAttr(a2?.name ?? "")} {ap}/{p.at} + {ShortAttr(b2?.name ?? "")} {bp}/{p.at}"));
            }
            if (_sPairs.Count == 0) { _sPairs.Add(("<color=#9a9ca0>None.</color>", "<color=#9a9ca0>None.</color>")); }
            if (!AttrBonus.PairingsOn) { _sPairs.Add(("<color=#9a9ca0>(turned off by the host)</color>", "<color=#9a9ca0>(off)</color>")); }
            _sPairsSum = !AttrBonus.PairingsOn ? "<color=#9a9ca0>(off)</color>" : pTotal == 0 ? "<color=#9a9ca0>None.</color>" : $"{pActive} of {pTotal} active";

            // --- running total of the active bonuses ---
            foreach ((string bid, string name, string eff, EffectDef[] _) in AttrBonus.Active(id => AttrPtsAfter(run, id), progId))
            {
                string nm = _attrActiveNow.Contains(bid) ? "<color=#73ff66><b>" + name + "</b></color>" : "<color=#ffd75a><b>NEW " + name + "</b></color>";
                _sTotals.Add((nm + ": " + eff, nm));
            }
            if (_sTotals.Count == 0)
            {
                _sTotals.Add(("<color=#9a9ca0>Nothing yet: reach 5 points in an attribute for its first milestone.</color>", "<color=#9a9ca0>Nothing yet.</color>"));
            }
            // The total-effects card shows the long forms, one per line.
            _sTotalsText = string.Join("\n", _sTotals.ConvertAll(t => t.Item1));
        }

        /// <summary>The attributes side column: the build radar on top, the total effects card below
        /// (scrolling only when the text does not fit).</summary>
        private void DrawAttrSide(Rect side, RunSave run)
        {
            // drop flashes that have run their course
            if (_attrFlash.Count > 0)
            {
                List<string> expired = null;
                foreach (KeyValuePair<string, float> kv in _attrFlash)
                {
                    // Pruned after 1.6 s, just past the 1.5 s flash length. Keys are collected
                    // first and removed after the loop, not during the enumeration.
                    if (Time.unscaledTime - kv.Value > 1.6f)
                    {
                        if (expired == null) { expired = new List<string>(); }
                        expired.Add(kv.Key);
                    }
                }
                if (expired != null)
                {
                    foreach (string stale in expired) { _attrFlash.Remove(stale); }
                }
            }
            // Pruning runs even when nothing is focused.
            if (_attrFocus == null) { return; }

            AttributeDef focus = _attrFocus;
            int key = focus.id.GetHashCode() * 31 + _attrCacheKey;
            if (key != _attrSideKey) { _attrSideKey = key; BuildAttrSideTexts(run, focus); }

            // The radar needs room for seven small lines plus margins, and at least 100 px. Its
            // height is half the side column, clamped between that minimum and 260 (or the minimum
            // if larger), so a side column 800 tall gives a 260 tall radar.
            float radarMin = Mathf.Max(100f, 7f * LineH(_smallLine) + 4f + 18f);
            float radarH = Mathf.Clamp(side.height * 0.5f, radarMin, Mathf.Max(260f, radarMin));
            Rect radarCard = new Rect(side.x, side.y, side.width, radarH);
            Box(radarCard, false, false, true);
            Rect radarArea = Inset(radarCard, 8f);
            // The clip lets the radar draw from a local 0,0 origin, and the finally block keeps
            // the GUI clip stack balanced even if drawing throws.
            GUI.BeginClip(radarArea);
            try
            {
                DrawAttrRadar(new Rect(0f, 0f, radarArea.width, radarArea.height), run);
            }
            finally
            {
                GUI.EndClip();
            }

            Rect totals = new Rect(side.x, radarCard.yMax + 8f, side.width, side.yMax - radarCard.yMax - 8f);
            // The totals card is skipped when there is too little height left for it.
            if (totals.height < 60f) { return; }
            Box(totals, false, false, false);
            Rect inner = Inset(totals, PadIn);
            float titleH = LineH(_bodyB);
            ShadowLabel(new Rect(inner.x, inner.y, inner.width, titleH + 2f), "TOTAL EFFECTS", _bodyB, Accent, 1f);
            Rect list = new Rect(inner.x, inner.y + titleH + 4f, inner.width, inner.height - titleH - 4f);
            if (list.height < 20f) { return; }
            float textH = TextH(_sTotalsText, _small, ScrollW(list));
            // Text that fits is drawn as a plain label; only taller text gets its own scroll view.
            if (textH <= list.height)
            {
                Label(new Rect(list.x, list.y, list.width, textH + 2f), _sTotalsText, _small);
                return;
            }
            _attrSideScroll = BeginScroll(ScrollAttrSide, list, _attrSideScroll, new Rect(0f, 0f, ScrollW(list), textH + 4f));
            Label(new Rect(0f, 0f, ScrollW(list), textH + 2f), _sTotalsText, _small);
            EndScroll();
        }

        /// <summary>First word of an attribute name, for the compact pairing lines.</summary>
        private static string ShortAttr(string name)
        {
            // A name with no space, or one that starts with a space, is returned whole; "Iron
            // Will" gives "Iron".
            int space = name.IndexOf(' ');
            if (space <= 0) { return name; }
            return name.Substring(0, space);
        }
    }
}
