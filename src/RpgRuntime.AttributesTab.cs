/*
 * Draws the attributes tab of the in-game menu, where attribute points are queued, previewed and
 * confirmed. DrawAttributesTab lays out a header strip, a scrolling list of category groups with
 * one row per attribute, and a side panel, then hands a detail card to ShowDetail. Points added
 * with the row buttons or the detail card only go into the pending queue (_attrPending) until
 * ConfirmAttributes runs, and every figure shown adds committed and pending points together.
 * AttrDetail and DrawAttrSide share one set of cached texts (_sNow, _sMiles, _sPairs, _sTotals and
 * the rest), which BuildAttrSideTexts rebuilds whenever the focused attribute or _attrCacheKey
 * changes. _attrFocus carries the highlighted attribute from one frame to the next.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    private void DrawAttributesTab(UnityEngine.Rect area)
    {
        var run = _store.Data;
        bool busy = AttrBusy;
        // A queue that AttributeAlloc.Validate rejects with a non-empty message is dropped whole
        // rather than trimmed. While an apply is in flight (busy), the queue is left untouched.
        if (!busy && AttrHasPending && AttributeAlloc.Validate(run, _attrPending) != "") _attrPending.Clear();
        RefreshAttrCache(run);
        int pendTotal = AttrPendingTotal();
        // Points still free to queue are the available points minus those already queued. For
        // example, 6 available with 2 pending leaves 4, and at 0 every "+" button is disabled.
        int avail = Leveling.AvailableAttributePoints(CurrentProgress, run)-pendTotal;
        string pendTag = pendTotal > 0 ? $"   <color=#73ff66>({pendTotal} {(busy ? "applying..." : "pending")})</color>" : "";
        string after = _attrTitleAfter != _attrTitleNow ? $"Build: {_attrTitleNow} → <color=#ffd75a>{_attrTitleAfter}</color>" : $"Build: <color=#ffd75a>{_attrTitleNow}</color>";
        // The respec button is at least 200 wide, or wider if its upper-cased label needs it, and
        // the header label gives up that width plus a 16 gap.
        float respecW = Mathf.Max(200f, TextW("> "+RespecLabel().ToUpperInvariant(), _btn) + S4);
        float stripH = Mathf.Max(LineH(_body) + 2f, BtnH - 4f);
        Label(new Rect(area.x, area.y, area.width - respecW - 16f, stripH),
            $"Attribute points to spend: <b>{avail}</b>{pendTag}    <color=#9a9ca0>Spent: {run.SpentAttributePoints()}</color>     {after}", _body);
        // The reset is offered only when the host allows it and points have been spent. The
        // pending queue is cancelled first so queued points are not carried into the reset build.
        if (Plugin.Cfg.AllowRespec.Value && run.SpentAttributePoints() > 0 && Btn(new Rect(area.xMax - respecW, area.y - 4f, respecW, BtnH), RespecLabel(), !busy))
        {
            CancelPending();
            BuyRespecAttributes();
        }

        string rule = CurrentProgress == null
            ? "<color=#ffcc66>Pick a class first - attribute points come from class levels.</color>"
            : $"<color=#9a9ca0>{Plugin.Cfg.AttributePointsPerLevel.Value} per class level, plus contract rewards. Reset every run. Milestones at 5 / 10 / 15 points; <color=#ffb21e>★</color> = favored by your class (each milestone a point sooner).</color>";
        Label(new Rect(area.x, area.y + stripH, area.width, LineH(_small) + 2f), rule, _small);
        float top = area.y + stripH + LineH(_small) + 8f;

        // The list takes 56% of the width but never less than 480 or more than the whole area. For
        // example, 1000 wide gives 560 for the list and 424 for the side panel. At 700 wide the
        // list takes 480 and the side panel gets 204, which the 220 check below hides.
        float sideW = Mathf.Min(area.width, Mathf.Max(480f, area.width * 0.56f));
        var left = new Rect(area.x, top, sideW, area.yMax - top);
        var side = new Rect(left.xMax + 16f, top, area.xMax - left.xMax - 16f, area.yMax - top);
        // Each row must fit a title line, a 4px gap, the 8px bar with 4px spacing, and a small
        // note line, and is never shorter than 70.
        float rowH = Mathf.Max(70f, S4 + LineH(_h2) + 4f + 8f + 4f + LineH(_smallLine));
        float headerH = HeaderH + 4f;
        float gap = 8f;
        float btnW = Mathf.Max(64f, TextW("> +", _btn) + S4);
        float btnH = Mathf.Min(BtnH, rowH - 8f);
        var cats = new List<(string name, List<AttributeDef> list)>();
        // Categories keep the order of AttrCategories. Any attribute whose category is not listed
        // there is collected into a trailing "Other" group.
        foreach (string c in AttrCategories) cats.Add((c, new List<AttributeDef>()));
        var other = new List<AttributeDef>();
        foreach (var a in Plugin.Rpg.attributes)
        {
            int ci = Array.IndexOf(AttrCategories, a.category);
            if (ci >= 0) cats[ci].list.Add(a);
            else other.Add(a);
        }
        if (other.Count > 0) cats.Add(("Other", other));
        // This height must match the drawing loop exactly: a header, then rowH plus gap for each
        // row, then 8 after every non-empty group. Empty groups are skipped in both places.
        float contentH = 0f;
        foreach (var c in cats)
            if (c.list.Count > 0) contentH += headerH + c.list.Count * (rowH + gap) + 8f;
        // A null confirm action makes the adjuster offer no confirm while nothing is queued or an
        // apply is running.
        var confirmAttrs = AttrHasPending && !busy ? new Action(ConfirmAttributes) : null;
        AttributeDef attrHover = null;
        string classId = Current?.id;
        _attrScroll = BeginScroll(ScrollAttributes, left, _attrScroll, new Rect(0f, 0f, ScrollW(left), contentH));
        {
            float y = 0f;
            float inner = ScrollW(left);
            // Header positions are recorded in scroll-content coordinates so the sticky-header
            // pass after EndScroll can find which group is scrolled past.
            _attrHeads.Clear();
            foreach (var (catName, list) in cats)
            {
                if (list.Count == 0) continue;
                _attrHeads.Add((y, catName));
                ShadowLabel(new Rect(0f, y + 4f, inner, LineH(_h2) + 2f), catName.ToUpperInvariant(), _h2, Accent, 2f);
                y += headerH;
                foreach (var a in list)
                {
                    var r = new Rect(0f, y, inner, rowH);
                    int have = run.AttributePoints(a.id), pend = AttrPendingOf(a.id);
                    bool favored = AttrBonus.IsFavored(classId, a.id);
                    // "+" needs a free point, room below maxPoints after counting pending points,
                    // a chosen class, and no apply in progress. "-" only takes back pending
                    // points, never confirmed ones.
                    bool canUp = !busy && avail > 0 && have + pend < a.maxPoints && CurrentProgress != null;
                    bool canDown = !busy && pend > 0;
                    Action rm2 = canDown ? () => AttrRemovePending(a) : null;
                    Action add2 = canUp ? () => AttrAddPending(a) : null;
                    // The buttons are centred vertically in the row. For example, rowH 70 with a
                    // 52-high button starts them 9 below the row top.
                    float bw = btnH, bx_ = r.y + (rowH - bw) / 2f;
                    var steppers = new Rect(r.xMax - PadIn - btnW, bx_, btnW, bw);
                    var minus = new Rect(steppers.x - 4f - btnW, bx_, btnW, bw);
                    // The adjuster covers the row left of the "-" button. While it is active, the
                    // row becomes this frame's hover and so the focused attribute.
                    bool adjusting = Adjuster(new Rect(r.x, r.y, minus.x - 4f - r.x, r.height), rm2, add2, confirmAttrs);
                    if (adjusting) attrHover = a;
                    Box(r, have > 0, adjusting && _attrFocus == a, false);
                    if (favored) Fill(new Rect(r.xMax - 4f, r.y, 4f, r.height), new Color(1f, 0.7f, 0.12f, 0.85f));
                    if (pend > 0)
                    {
                        Border(r, Good, 2f);
                        Fill(new Rect(r.x, r.y, 5f, r.height), Good);
                    }
                    string pt = pend > 0 ? $"<color=#ffb21e>{have}</color> → <color=#73ff66>{have + pend}</color>/{a.maxPoints}" : $"<color=#ffb21e>{have}</color>/{a.maxPoints}";
                    float leftW = minus.x - r.x - S4;
                    ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, leftW, LineH(_h2) + 2f),
                        a.name.ToUpperInvariant() + (favored ? " <color=#ffb21e>★</color>" : "") + "  " + pt, _h2, TextMain, 2f);
                    var soft = new Rect(r.x + PadIn, r.y + PadIn + LineH(_h2) + 4f, Mathf.Max(80f, leftW), 8f);
                    // The divisor is at least 1 so an attribute with maxPoints 0 does not divide
                    // by zero.
                    float den = Mathf.Max(1f, a.maxPoints);
                    // The bar is first filled to committed plus pending points. When points are
                    // pending, the committed part is painted over it, so only the queued share
                    // stays green. For example, have 3, pend 2, max 10 gives a 50% bar whose first
                    // 30% is accent, or orange when past the soft cap.
                    Bar(soft, (have + pend) / den, pend > 0 ? Good : Accent);
                    if (pend > 0) Fill(new Rect(soft.x, soft.y, soft.width * have / den, soft.height), have > a.softCap && a.softCap > 0 ? new Color(1f, 0.55f, 0.2f) : Accent);
                    else if (have > a.softCap && a.softCap > 0) Fill(new Rect(soft.x, soft.y, soft.width * have / den, soft.height), new Color(1f, 0.55f, 0.2f));
                    // The soft-cap marker is drawn only when the cap lies strictly between 0 and
                    // maxPoints.
                    if (a.softCap > 0 && a.softCap < a.maxPoints)
                        Fill(new Rect(soft.x + soft.width * a.softCap / den - 1f, soft.y - 3f, 2f, soft.height + 6f), TextMain);
                    string strip = "";
                    foreach (var ms in AttrBonus.MilestonesOf(a.id))
                    {
                        // A milestone's threshold depends on the class, so favored attributes
                        // reach each milestone sooner.
                        int need = AttrBonus.Needed(classId, ms);
                        // "On" counts confirmed points only, while "next" means the queued points
                        // would reach the milestone. Both stay false while milestones are
                        // disabled.
                        bool on = AttrBonus.MilestonesOn && have >= need;
                        bool next = AttrBonus.MilestonesOn && !on && have + pend >= need;
                        // Ticks for thresholds above maxPoints are pinned to the end of the bar.
                        float mx = soft.x + soft.width * Mathf.Min(need, a.maxPoints) / den;
                        var tick = new Rect(mx - 5f, soft.y - 2f, 10f, soft.height + 4f);
                        Fill(tick, new Color(0f, 0f, 0f, 0.8f));
                        Fill(new Rect(tick.x + 2f, tick.y + 2f, tick.width - 4f, tick.height - 4f), on ? new Color(1f, 0.85f, 0.35f) : next ? Good : new Color(1f, 1f, 1f, 0.25f));
                        // The note shows the first milestone, in MilestonesOf order, that is not
                        // yet on.
                        if (strip == "" && !on) strip = next ? $"<color=#ffd75a>NEW: {ms.name}</color>" : $"Next: {ms.name} at {need}";
                    }
                    FlashAttrRow(r, a.id);
                    var pnote = new Rect(soft.x, soft.yMax + 4f, leftW, LineH(_smallLine) + 2f);
                    // The disabled message replaces any milestone note. "All milestones reached"
                    // appears only when every milestone is on.
                    if (!AttrBonus.MilestonesOn) strip = "Milestones are turned off by the host";
                    else if (strip == "") strip = "<color=#ffd75a>All milestones reached</color>";
                    Label(pnote, "<color=#9a9ca0>" + strip + "</color>", _smallLine);

                    // Clicking a stepper also moves focus to its attribute, so the side panel
                    // follows the click.
                    if (Btn(minus, "-", canDown)) { AttrRemovePending(a); _attrFocus = a; }
                    AdjustHandlers(minus, rm2, add2, confirmAttrs);
                    if (Btn(steppers, "+", canUp)) { AttrAddPending(a); _attrFocus = a; }
                    AdjustHandlers(steppers, rm2, add2, confirmAttrs);
                    // Hover is checked only on Repaint. In pad mode, the focused control key is
                    // matched against either button instead of the mouse position.
                    if (Event.current.type == EventType.Repaint)
                    {
                        bool on;
                        if (_padMode) on = KeyFor(minus) == _focusKey || KeyFor(steppers) == _focusKey;
                        else on = minus.Contains(Event.current.mousePosition) || steppers.Contains(Event.current.mousePosition);
                        if (on) attrHover = a;
                    }
                    y += rowH + gap;
                }
                y += 8f;
            }
        }
        EndScroll();
        // After the scroll view ends, the header of the group being scrolled through is drawn
        // pinned at the top of the list. That group is the last one whose header lies above the
        // scroll position plus half a header. For example, headers at 0 and 300 with scroll 160
        // pin the first header. The pinned copy is skipped when the real header sits within half a
        // pixel of the top.
        if (Event.current.type == EventType.Repaint && _attrHeads.Count > 0)
        {
            float sc = _attrScroll.y;
            int cat = -1;
            for (int i = 0; i < _attrHeads.Count; i++)
                if (_attrHeads[i].y < sc + headerH * 0.5f) cat = i;
            if (cat >= 0 && Mathf.Abs(_attrHeads[cat].y - sc) > 0.5f)
            {
                var stick = new Rect(left.x, left.y, ScrollW(left), headerH);
                Fill(stick, ClassTheme.Cur.Panel);
                Fill(new Rect(stick.x, stick.yMax - 1f, stick.width, 1f), ClassTheme.Cur.Line);
                ShadowLabel(new Rect(stick.x, stick.y + 4f, ScrollW(left), LineH(_h2) + 2f), _attrHeads[cat].name.ToUpperInvariant(), _h2, Accent, 2f);
            }
        }
        // Focus order: this frame's hover first, then the previous focus, then the first defined
        // attribute.
        if (attrHover != null) _attrFocus = attrHover;
        if (_attrFocus == null) _attrFocus = Plugin.Rpg.attributes.Length > 0 ? Plugin.Rpg.attributes[0] : null;
        PendingActs(AttributeSummary(pendTotal, busy), AttrHasPending, busy, ConfirmAttributes, ResetAttributes);
        // The side panel is skipped when narrower than 220, but the detail card is still built.
        if (side.width >= 220f) DrawAttrSide(side, run);

        ShowDetail(AttrDetail(run, avail, busy));
    }

    private DetailInfo AttrDetail(RunSave run, int avail, bool busy)
    {
        // The DetailInfo object is reused across frames and rebuilt only when its signature
        // changes.
        var di = _attrDetailInfo;
        var fa = _attrFocus;
        if (fa == null)
        {
            // The empty-state text is set once, while EmptyTitle is still empty.
            if (di.EmptyTitle == "") { di.Begin(""); di.EmptyTitle = "Select an attribute"; di.EmptyText = "What it gives, its milestones and pairings show here."; }
            return di;
        }
        // This key changes when either the focused attribute or the attribute cache key changes.
        // DrawAttrSide computes the same key, so whichever runs first in a frame rebuilds the
        // shared texts.
        int skey = fa.id.GetHashCode() * 31 + _attrCacheKey;
        if (skey != _attrSideKey) { _attrSideKey = skey; BuildAttrSideTexts(run, fa); }
        // The signature also covers free points, busy state and layout version, so any of these
        // changing forces a rebuild. An unchanged signature with a filled-in name returns the
        // cached card.
        int sig = skey * 397 + avail * 7 + (busy ? 1 : 0) + _layoutVersion * 7919;
        if (sig == _attrDetailSig && di.Name != "") return di;
        _attrDetailSig = sig;
        di.Begin(sig.ToString());
        int have = run.AttributePoints(fa.id), pend = AttrPendingOf(fa.id);
        int total = have + pend;
        di.Type = $"{fa.category} · " + (pend > 0 ? $"{have} → {total}/{fa.maxPoints} points" : $"{have}/{fa.maxPoints} points");
        di.Name = fa.name;
        if (pend > 0) di.Status.Add((UiStatus.Pending, $"+{pend} pending"));
        if (total >= fa.maxPoints) di.Status.Add((UiStatus.Maxed, ""));
        if (AttrBonus.IsFavored(Current?.id, fa.id)) di.Status.Add((UiStatus.Selected, "Suggested for your class"));
        var body = new System.Text.StringBuilder();
        // The card uses the long form of each milestone and pairing tuple, which is the first
        // item.
        body.Append(fa.desc).Append('\n').Append(_sNow);
        body.Append("\n\n<b>MILESTONES</b>  <color=#9a9ca0>" + _sMilesSum + "</color>");
        foreach (var (line, _) in _sMiles) body.Append('\n').Append(line);
        body.Append("\n\n<b>PAIRINGS</b>  <color=#9a9ca0>" + _sPairsSum + "</color>");
        foreach (var (line, _) in _sPairs) body.Append('\n').Append(line);
        di.Now = body.ToString();
        di.NextNote = (_sAfter != "" ? _sAfter + "\n" : "") + _sNext;
        di.Needs = total >= fa.maxPoints ? "Maxed." :
            CurrentProgress == null ? "Pick a class first: attribute points come from class levels." : $"1 attribute point per point (you have {avail} to spend).";
        // These conditions match the row's "+" check, so both controls enable together.
        bool plus = !busy && avail > 0 && total < fa.maxPoints && CurrentProgress != null;
        di.Act("+1 point", BtnKind.Secondary, plus, () => AttrAddPending(fa), avail <= 0 ? "No attribute points left." : "Maxed.");
        di.Act("Take one back", BtnKind.Secondary, !busy && pend > 0, () => AttrRemovePending(fa), "Only points not confirmed yet can be taken back.");
        return di;
    }
    /// <summary>
    /// Flashes a fading border on a row when a flash key belongs to it. A key belongs to a row if
    /// it is one of its "m:" milestone keys or the "p:" key of a pairing that involves the
    /// attribute.
    /// </summary>
    private void FlashAttrRow(Rect r, string attrId)
    {
        foreach (var kv in _attrFlash)
        {
            bool mine = kv.Key.StartsWith("m:" + attrId);
            if (!mine && kv.Key.StartsWith("p:"))
                foreach (var pr in AttrBonus.PairingsOf(attrId))
                    if (kv.Key == "p:" + pr.id) { mine = true; break; }
            if (!mine) continue;
            // The border fades out over 1.5 seconds of unscaled time. For example, 0.75 seconds
            // after the flash it is drawn at alpha 0.5.
            float t = (Time.unscaledTime - kv.Value) / 1.5f;
            if (t < 1f) Border(r, new Color(1f, 0.85f, 0.35f, 1f - t), 4f);
        }
    }

    /// <summary>
    /// Builds the cached texts shared by the detail card and side panel: the current, after-confirm
    /// and next-point effects, milestone and pairing lines as (long, short) pairs, and the totals
    /// list.
    /// </summary>
    private void BuildAttrSideTexts(RunSave run, AttributeDef fa)
    {
        string classId = Current?.id;
        int have = run.AttributePoints(fa.id), pend = AttrPendingOf(fa.id), after = have + pend;
        _sNow = "<color=#99ff99><b>Now:</b> " + (have > 0 ? AttrEffects(fa, fa.EffectivePoints(have))
            : "nothing yet") + "</color>";
        _sAfter = pend > 0 ? "<color=#73ff66><b>After confirm:</b> " + AttrEffects(fa, fa.EffectivePoints(after)) + "</color>" : "";
        if (after >= fa.maxPoints) _sNext = "<b>Maxed.</b>";
        else
        {
            // The value of one more point is the change in effective points it brings. A gain
            // below 0.999 means the soft cap is scaling it down; for example, 0.5 shows "(50%,
            // past the soft cap)".
            float gain = fa.EffectivePoints(after + 1) - fa.EffectivePoints(after);
            _sNext = "<b>Next point:</b> " + AttrEffects(fa, gain)
                + (gain < 0.999f ? $" <color=#ffb21e>({gain * 100f:0}%, past the soft cap)</color>" : "");
        }
        _sMiles.Clear();
        _sPairs.Clear();
        _sTotals.Clear();
        int mAct = 0, mTot = 0;
        foreach (var ms in AttrBonus.MilestonesOf(fa.id))
        {
            int need = AttrBonus.Needed(classId, ms);
            // Milestone keys are "m:" followed by the attribute and threshold, the form looked up
            // in the now and after-confirm active sets.
            string key = "m:" + ms.attr + ms.at;
            bool on = _attrActiveNow.Contains(key);
            // "NEW" marks an entry that is not active now but becomes active once the pending
            // points are confirmed.
            bool nw = !on && _attrActiveAfter.Contains(key);
            mTot++;
            if (on) mAct++;
            string col = on ? "#73ff66" : nw ? "#ffd75a" : "#9a9ca0";
            string box = on ? "[x]" : "[  ]";
            _sMiles.Add(($"<color={col}>{box}  {need} - <b>{ms.name}</b>{(nw ? " (NEW)" : "")}:</color> {ms.desc}",
                $"<color={col}>{box}  {need} - <b>{ms.name}</b>{(nw ? " (NEW)" : "")}</color>"));
        }
        if (!AttrBonus.MilestonesOn) _sMiles.Add(("<color=#9a9ca0>(turned off by the host)</color>", "<color=#9a9ca0>(off)</color>"));
        _sMilesSum = !AttrBonus.MilestonesOn ? "<color=#9a9ca0>(off)</color>"
            : $"{mAct} of {mTot} reached";
        int pAct = 0, pTot = 0;
        foreach (var pr in AttrBonus.PairingsOf(fa.id))
        {
            var otherA = AttributeAlloc.Find(pr.a);
            var otherB = AttributeAlloc.Find(pr.b);
            string key = "p:" + pr.id;
            bool on = _attrActiveNow.Contains(key);
            bool nw = !on && _attrActiveAfter.Contains(key);
            pTot++;
            if (on) pAct++;
            string col = on ? "#73ff66" : nw ? "#ffd75a" : "#9a9ca0";
            // Each side of a pairing is capped at its threshold, so 7 points against a threshold
            // of 5 reads 5/5.
            int pa = Mathf.Min(AttrPtsAfter(run, pr.a), pr.at);
            int pb = Mathf.Min(AttrPtsAfter(run, pr.b), pr.at);
            _sPairs.Add(($"<color={col}><b>{pr.name}</b>{(nw ? " (NEW)" : "")}:</color> {otherA?.name} {pa}/{pr.at} + {otherB?.name} {pb}/{pr.at} - {pr.desc}",
                $"<color={col}><b>{pr.name}</b>{(nw ? " (NEW)" : "")}:</color> {ShortAttr(otherA?.name ?? "")} {pa}/{pr.at} + {ShortAttr(otherB?.name ?? "")} {pb}/{pr.at}"));
        }
        // "None." is added first when there are no pairings, and the disabled note may follow it.
        if (_sPairs.Count == 0) _sPairs.Add(("<color=#9a9ca0>None.</color>", "<color=#9a9ca0>None.</color>"));
        if (!AttrBonus.PairingsOn) _sPairs.Add(("<color=#9a9ca0>(turned off by the host)</color>", "<color=#9a9ca0>(off)</color>"));
        _sPairsSum = !AttrBonus.PairingsOn ? "<color=#9a9ca0>(off)</color>"
            : pTot == 0 ? "<color=#9a9ca0>None.</color>" : $"{pAct} of {pTot} active";
        // Totals use points after pending, and any entry not in the current active set is tagged
        // NEW.
        foreach (var t in AttrBonus.Active(id => AttrPtsAfter(run, id), classId))
        {
            string hl = _attrActiveNow.Contains(t.key) ? $"<color=#73ff66><b>{t.name}</b></color>" : $"<color=#ffd75a><b>NEW {t.name}</b></color>";
            _sTotals.Add((hl + ": " + t.desc, hl));
        }
        if (_sTotals.Count == 0) _sTotals.Add(("<color=#9a9ca0>Nothing yet: reach 5 points in an attribute for its first milestone.</color>",
            "<color=#9a9ca0>Nothing yet.</color>"));
        // The long forms are joined into one string so the side panel can measure it and draw it
        // as a single label.
        _sTotalsText = string.Join("\n", _sTotals.ConvertAll(t => t.Item1));
    }
    private void DrawAttrSide(Rect side, RunSave run)
    {
        if (_attrFlash.Count > 0)
        {
            // Flash entries older than 1.6 seconds are collected first and removed afterwards,
            // because the dictionary cannot be changed while it is being enumerated. The limit is
            // just past the 1.5-second fade.
            List<string> dead = null;
            foreach (var kv in _attrFlash)
                if (Time.unscaledTime - kv.Value > 1.6f) (dead ??= new List<string>()).Add(kv.Key);
            if (dead != null) foreach (var d in dead) _attrFlash.Remove(d);
        }
        if (_attrFocus == null) return;
        var fa = _attrFocus;
        int skey = fa.id.GetHashCode() * 31 + _attrCacheKey;
        if (skey != _attrSideKey) { _attrSideKey = skey; BuildAttrSideTexts(run, fa); }

        float hh = Mathf.Max(100f, 7f * LineH(_smallLine) + 4f + 18f);
        // The radar takes half the panel height, but never less than room for seven small lines
        // and never more than 260, unless that minimum is itself larger.
        float topH = Mathf.Clamp(side.height * 0.5f, hh, Mathf.Max(260f, hh));
        var top = new Rect(side.x, side.y, side.width, topH);
        Box(top, false, false, true);
        var card = Inset(top, 8f);
        // Clipping lets the radar draw in card-local coordinates. The finally block keeps the GUI
        // clip stack balanced even if drawing throws.
        GUI.BeginClip(card);
        try { DrawAttrRadar(new Rect(0f, 0f, card.width, card.height), run); }
        finally { GUI.EndClip(); }

        float sy = top.yMax + 8f;
        var bottom = new Rect(side.x, sy, side.width, side.yMax - sy);
        // The totals section is dropped when less than 60 remains below the radar, and its list is
        // dropped under 20.
        if (bottom.height < 60f) return;
        Box(bottom, false, false, false);
        var inner = Inset(bottom, 12f);
        float th = LineH(_bodyB);
        ShadowLabel(new Rect(inner.x, inner.y, inner.width, th + 2f), "TOTAL EFFECTS", _bodyB, Accent, 1f);
        var flist = new Rect(inner.x, inner.y + th + 4f, inner.width, inner.height - th - 4f);
        if (flist.height < 20f) return;
        float ch = TextH(_sTotalsText, _small, ScrollW(flist));
        // Text that fits is drawn as a plain label, so the scroll view is only used for overflow.
        if (ch <= flist.height) { Label(new Rect(flist.x, flist.y, flist.width, ch + 2f), _sTotalsText, _small); return; }
        _attrSideScroll = BeginScroll(ScrollAttrSide, flist, _attrSideScroll, new Rect(0f, 0f, ScrollW(flist), ch + 4f));
        Label(new Rect(0f, 0f, ScrollW(flist), ch + 2f), _sTotalsText, _small);
        EndScroll();
    }
    private static string ShortAttr(string name)
    {
        // Returns the first word of the name, so "Heavy Lifting" becomes "Heavy". A name with no
        // space, or one that starts with a space, is returned whole.
        int i = name.IndexOf(' ');
        return i > 0 ? name.Substring(0, i) : name;
    }
}
