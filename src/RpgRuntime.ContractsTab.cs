/*
 * Draws the contracts tab of the overlay panel: a row of giver-reputation and crew-level cards,
 * then a board column of offers and an active column of votes, contracts and chains, with a
 * history band at the bottom. Every selectable row goes through CtItem, which shares one pinned id
 * (_ctPin) across the frame. DrawContractsTab clears _ctPinSeen on each repaint, CtItem sets it
 * when the pinned row is drawn, and the tab drops the pin if no row claimed it. Accept and drop
 * choices are collected during the row loops and confirmed only after the scroll view ends. A
 * separate scan logs overlay-canvas text that lies over the panel's screen rectangle, and logs
 * only when that list changes.
 */
namespace RepoRPG;

using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ================================  HUD overlap diagnostics  ==============================

    // Logs the on-screen UI text of other overlay canvases that lies over the contracts
    // panel; only logs when the list changes.
    void ScanOverlaps(int frame)
    {
        // The list is a reused field, so it is emptied first and each scan reports only what it
        // finds now.
        _overlapParts.Clear();
        Canvas[] canvases;
        // If the canvas lookup throws, the scan stops without logging, and _overlapLast keeps the
        // last reported list.
        try { canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None); }
        catch { return; }
        foreach (var cv in canvases)
        {
            // Only active root canvases in screen-space overlay mode count, because only there are
            // world corners the same as screen pixels, which is what the comparison with
            // _cDiagPanelScreen needs.
            if (cv == null || !cv.isActiveAndEnabled || !cv.isRootCanvas || cv.renderMode != RenderMode.ScreenSpaceOverlay) continue;
            foreach (var rt in cv.GetComponentsInChildren<RectTransform>(false))
            {
                // After 12 matches the loop keeps walking but adds nothing more. The canvas's own
                // root transform is never reported.
                if (rt == null || rt == cv.transform || _overlapParts.Count >= 12) continue;
                string txt = TextOf(rt);
                if (txt == "") continue;
                // GetWorldCorners fills the array bottom-left, top-left, top-right, bottom-right,
                // so corners 0 and 2 give the min and max of the box.
                rt.GetWorldCorners(_hudCorners);
                var box = Rect.MinMaxRect(_hudCorners[0].x, _hudCorners[0].y, _hudCorners[2].x, _hudCorners[2].y);
                // Text is cut to 40 characters. A label at 100,200 sized 300 by 40 logs as "... at
                // 100,200 300x40".
                if (box.Overlaps(_cDiagPanelScreen))
                    _overlapParts.Add(string.Format("{0} (order {1}) / {2}: \"{3}\" at {4:0},{5:0} {6:0}x{7:0}", cv.name, cv.sortingOrder, rt.name, txt.Length > 40 ? txt.Substring(0, 40) : txt, box.x, box.y, box.width, box.height));
            }
        }
        // The whole list is compared as one string. A repeat of the same overlaps on later frames
        // logs nothing, and a change to no overlaps logs the "no other UI text" line once.
        string joined = string.Join("\n    ", _overlapParts);
        if (joined == _overlapLast) return;
        _overlapLast = joined;
        Plugin.Log.LogInfo(joined == ""
            ? $"[hud contracts] frame {frame}: no other UI text overlaps the panel"
            : $"[hud contracts] frame {frame}: other UI text overlapping the panel:\n    {joined}");
    }

    // The text of the first enabled text-like component on the transform, on one line.
    static string TextOf(RectTransform rt)
    {
        // Components are matched by type name and a string "text" property through reflection, so
        // text components from any library are found without a compile-time reference to them.
        foreach (var comp in rt.GetComponents<Component>())
        {
            if (comp == null) continue;
            // Disabled behaviours are skipped. Components that are not Behaviours have no enabled
            // state and pass this check.
            if (comp is Behaviour b && !b.isActiveAndEnabled) continue;
            var type = comp.GetType();
            if (!type.Name.Contains("Text")) continue;
            var prop = type.GetProperty("text");
            if (prop == null || prop.PropertyType != typeof(string)) continue;
            // A getter that throws is ignored, and the search moves on to the next component.
            try
            {
                // Newlines become spaces so each overlap stays on one log line. Empty text does
                // not count as a match.
                if (prop.GetValue(comp) is string s && !string.IsNullOrEmpty(s)) return s.Replace('\n', ' ');
            }
            catch { }
        }
        // An empty result tells ScanOverlaps that the transform has no visible text.
        return "";
    }

    // ================================  CONTRACTS tab  ==============================

    void DrawContractsTab(Rect area)
    {
        var run = _store.Data;
        // While probing, the seen levels are left untouched, so a level change made during a probe
        // pass is still reported later.
        if (!_probeOn)
        {
            _seenContractLevel = run.contractLevel;  // changes caused by the tab are not news
            _seenBoardLevel = run.boardLevel;
        }
        bool open = ContractBoardOpen;
        // IMGUI calls this several times per frame, once per event type. Only the Repaint pass
        // resets and re-marks _ctPinSeen, so the pin check at the end judges a full drawn frame.
        bool frame = Event.current.type == EventType.Repaint;
        if (frame) _ctPinSeen = false;
        if (_padMode) _ctPin = "";   // pad mode confirms on click; a pinned panel would swallow that

        float y = area.y;
        // Only the first queued reward is offered. If a module pick is open for that reward, it
        // replaces the whole tab and returns early, so neither the columns nor the pin check run.
        if (run.rewardQueue.Count > 0)
        {
            var r = run.rewardQueue[0];
            if (_ctModulePick == r.uid) { DrawModulePick(area, r); ShowDetail(TabDetail("Choose a module", "Pick one of the modules for this reward.")); return; }
            y = DrawRewardChoice(new Rect(area.x, y, area.width, area.yMax - y), r, run.rewardQueue.Count);
        }
        y = DrawRepRow(new Rect(area.x, y, area.width, 0f), run);

        const float gap = 16f;
        // Example: with an area 1000 wide, the board gets floor((1000-16)*0.52) = 511 and the
        // active column gets 1000-511-16 = 473.
        float w = Mathf.Floor((area.width - gap) * 0.52f);
        // BOARD column: own header, own list, own scroll.
        var boardRect = new Rect(area.x, y, w, Mathf.Max(0f, area.yMax - y));
        var midRect = new Rect(boardRect.xMax + gap, y, area.width - w - gap, boardRect.height);
        // Below 60 px of height neither column is drawn. Any pinned row then goes unseen, and the
        // check below clears the pin.
        if (boardRect.height > 60f)
        {
            DrawBoardColumn(boardRect, run, open);
            DrawActiveColumn(midRect, run, open);
        }
        // A pin whose item was not drawn this frame is dropped.
        if (frame && _ctPin != "" && !_ctPinSeen) _ctPin = "";
        ShowDetail(TabDetail("Point at a contract", "Its objective, bonus, reward and stakes show here - and Accept, Vote or Drop. Click one to keep it here."));
    }

    // A select row: hovering shows its detail, clicking pins it, a second click unpins.
    // In pad mode the click activates the row instead.
    bool CtItem(Rect r, string id, int ver, int kind, object obj, out bool activated)
    {
        // The return value drives the card highlight. activated is set only by a pad-mode click,
        // and the caller decides what it does.
        activated = false;
        bool hover = Hover(r);
        bool pinned = _ctPin == id;
        // A pinned row marks the pin as seen on every repaint, probing or not.
        if (Event.current.type == EventType.Repaint && pinned) _ctPinSeen = true;
        // Detail text is filled only on repaint and not while probing, so layout and input passes
        // do not rebuild it.
        if (Event.current.type == EventType.Repaint && !_probeOn)
        {
            if (pinned)
            {
                // A pinned row rebuilds the detail when the detail belongs to another tab, another
                // id or an older version. Because ver folds in the row's state, a pinned contract
                // refreshes as its progress changes.
                if (_tabDetailTab != TabNames[_tab] || _tabDetailId != id || _tabDetailVer != ver) CtSelect(id, ver, kind, obj);
            }
            else if (_padMode || _ctPin == "")
            {
                // PAD mode follows the 'highlight' - whatever a move landed on; mouse mode
                // follows the hover.
                if (DetailHit(r, id, ver)) CtFill(_tabDetail, kind, obj);
            }
        }
        if (Clicked(r))
        {
            if (_padMode) activated = true;
            else { _ctPin = pinned ? "" : id; if (!pinned) CtSelect(id, ver, kind, obj); }
        }
        return hover || pinned;
    }

    void CtSelect(string id, int ver, int kind, object obj)
    {
        _tabDetailTab = TabNames[_tab]; _tabDetailId = id; _tabDetailVer = ver;
        // The Begin key joins tab name, id and version, so the same row at a new version counts as
        // a new detail.
        _tabDetail.Begin(_tabDetailTab + "|" + id + "|" + ver);
        CtFill(_tabDetail, kind, obj);
    }

    void CtFill(DetailInfo d, int kind, object obj)
    {
        // Kind codes from the callers: 0 board offer, 1 running this level, 2 accepted for the
        // next level, 3 team contract, 4 chain, 5 giver card, 6 crew card, 7 history. If obj does
        // not match the expected type, the case falls through and the detail is left as filled by
        // Begin.
        switch (kind)
        {
            case 0: if (obj is ContractState c) { FillContractDetail(d, c, 0); return; } break;
            case 1: if (obj is ContractState c2) { FillContractDetail(d, c2, 1); return; } break;
            case 2: if (obj is ContractState c3) { FillContractDetail(d, c3, 2); return; } break;
            case 3: FillTeamDetail(d); return;
            case 4: if (obj is ChainDef ch) { FillChainDetail(d, ch); return; } break;
            case 5: if (obj is ContractGiverDef g) { FillGiverDetail(d, g); return; } break;
            case 6: FillCrewDetail(d); return;
            case 7: FillHistoryDetail(d); return;
        }
    }

    string Fit(string s, GUIStyle st, float w)
    {
        // Widths of 8 px or less give an empty string and are not cached.
        if (w <= 8f) return "";
        // The key packs font size and bold into one int: size 14 bold gives 29, and size 14
        // regular gives 28. Width is floored, so sub-pixel changes reuse an entry.
        var key = (s, st.fontSize * 2 + (st.fontStyle == FontStyle.Bold ? 1 : 0), Mathf.FloorToInt(w));
        if (_ctFit.TryGetValue(key, out var cached)) return cached;
        // Past 600 entries the whole cache is dropped at once, not trimmed, and refills as rows
        // are drawn.
        if (_ctFit.Count > 600) _ctFit.Clear();     // bound the cache
        string result = s;
        if (TextW(s, st) > w)
        {
            // lo ends as the longest prefix length whose trimmed form plus "..." fits in w. mid
            // rounds up so the loop always shrinks the range. If even one character with "..." is
            // too wide, lo is 0 and the result is empty.
            int lo = 0, hi = s.Length;               // longest prefix that fits, by binary search
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (TextW(s.Substring(0, mid).TrimEnd() + "...", st) <= w) lo = mid; else hi = mid - 1;
            }
            result = lo <= 0 ? "" : s.Substring(0, lo).TrimEnd() + "...";
        }
        _ctFit[key] = result;
        return result;
    }

    // The givers shown on this run; the archivist only when the lobby research allows it.
    List<ContractGiverDef> ShownGivers()
    {
        // The returned list is a shared field rebuilt on every call, so a caller's earlier result
        // is overwritten by the next call.
        _ctGivers.Clear();
        foreach (var g in ContractBoard.Data.givers)
            if (g.id != "archivist" || Research.Lobby("archivist")) _ctGivers.Add(g);
        return _ctGivers;
    }

    // =================================================================================
    //  BOARD column.
    // =================================================================================

    float DrawRepRow(Rect area, RunSave run)
    {
        var givers = ShownGivers();
        bool crewOn = Plugin.Cfg.CrewOn.Value;
        // One card per shown giver, plus a crew card drawn last (index givers.Count) when crew is
        // enabled. With none of either, the row takes no height.
        int deck = givers.Count + (crewOn ? 1 : 0);
        if (deck == 0) return area.y;
        float headH = LineH(_smallLine), barH = 4f;
        float cardH = headH + barH + 4f + 8f;
        // Cards split the width with 4 px gaps. For example, 800 px with 5 cards gives (800-16)/5
        // = 156.8 px each.
        float cardW = (area.width - (deck - 1) * 4f) / deck;
        for (int i = 0; i < deck; i++)
        {
            var card = new Rect(area.x + i * (cardW + 4f), area.y, cardW, cardH);
            bool isCrew = i == givers.Count;
            string ck;
            string name, badge; Color col; float frac; int progressCache = 0;
            if (isCrew)
            {
                int lvl = RunShape.CrewLevel; var (into, need) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
                ck = "crew"; name = "Crew"; badge = string.Format("Lv {0}", lvl);
                // Crew fill is the XP into the current level over the XP needed. When need is 0,
                // the bar shows full.
                col = new Color(0.55f, 0.85f, 1f); frac = need > 0 ? (float)into / need : 1f;
                // The row version changes whenever the level or the XP changes, so a pinned crew
                // card refreshes its detail.
                progressCache = lvl * 100000 + RunShape.Cur.CrewXp;
            }
            else
            {
                var g = givers[i]; int rep = ContractBoard.Rep(run, g.id);
                ck = "giver:" + g.id; name = g.name; badge = ContractBoard.RepTierNames[ContractBoard.RepTier(rep)];
                // Reputation is drawn on a 0 to 15 scale, so rep 6 fills 0.4 of the bar.
                col = ContractBoard.GiverColor(g.id); frac = rep / 15f; progressCache = rep;
            }
            bool hoveredNow = CtItem(card, ck, progressCache, isCrew ? 6 : 5, isCrew ? null : givers[i], out bool _hoveredAct);
            Card(card, _ctPin == ck, hoveredNow && _ctPin != ck, false, col);
            float px = card.x + 8f, pw = card.width - 16f;
            // The tier badge is drawn only when it, an 8 px gap and 30 px of name fit. Otherwise
            // the name gets the full width and the badge is left out.
            float badgeW = TextW(badge, _smallLine); bool fits = badgeW + 8f + 30f < pw;
            string nameTxt = Fit(name, _smallLine, fits ? pw - badgeW - 8f : pw);
            ShadowLabel(new Rect(px, card.y + 4f, pw, headH + 2f), nameTxt, _smallLine, TextMain);
            if (fits) Label(new Rect(card.xMax - 8f - badgeW, card.y + 4f, badgeW + 2f, headH + 2f), badge, _smallLine);
            // notch marks at 3, 6 and 10 rep
            var bar = new Rect(px, card.yMax - barH - 4f, pw, barH);
            // Each notch sits at s/15 of the bar width. On a 150 px bar the rep-3 notch is 30 px
            // in.
            Bar(bar, frac, col);
            if (!isCrew)
                foreach (int s in new[] { 3, 6, 10 })
                    Fill(new Rect(bar.x + bar.width * s / 15f - 0.5f, bar.y - 1f, 1f, bar.height + 2f), new Color(1f, 1f, 1f, 0.7f));
        }
        // The next section starts 8 px below the cards.
        return area.y + cardH + 8f;
    }

    void DrawBoardColumn(Rect r, RunSave run, bool open)
    {
        float bh = BtnH; int price = RerollPrice;
        string lbl = price > 0 ? "Reroll  " + Scrap.Price(price) : "Reroll (free)";
        float bw = Mathf.Min(r.width * 0.50f, BtnW(lbl, 110f));
        var br = new Rect(r.xMax - bw, r.y, bw, bh);
        float hh = LineH(_bodyB), hs = LineH(_smallLine);
        ShadowLabel(new Rect(r.x, r.y + (bh - hh) / 2f, r.width, hh + 2f), "BOARD", _bodyB, Accent);
        float lx = r.x + TextW("BOARD", _bodyB) + 8f;
        string sub = open ? $"Open · slots {CtUsedSlots}/{ContractBoard.Slots}" : "Closed";
        Label(new Rect(lx, r.y + (bh - hs) / 2f, Mathf.Max(0f, br.x - lx - 8f), hs + 2f), Fit(sub, _smallLine, br.x - lx - 8f), _smallLine);
        // The button is enabled when the reroll is free or the held scrap covers the price. The
        // 1e-6 absorbs float rounding in that comparison. The dialog also quotes the following
        // reroll's price, using boardRerolls + 1.
        if (open && UBtn(br, lbl, BtnKind.Secondary, price <= 0 || Scrap.Mine + 1e-6 >= price))
            AskPurchase("REROLL THE BOARD?", "New offers for " + Scrap.Price(price) + ". Contracts you already took stay.\nThe next reroll this visit costs " + Scrap.Price(ContractBoard.RerollPrice(run.boardRerolls + 1)) + ".", RerollBoard);

        // The list area starts 8 px below the header and button row.
        var outer = new Rect(r.x, r.y + bh + 8f, r.width, Mathf.Max(0f, r.yMax - r.y - bh - 8f));
        if (!open)
        {
            EmptyState(outer, "list", "The board is closed", string.Format("It opens in the lobby and in the shop between levels. Take up to {0} contracts into the next level.", ContractBoard.Slots));
            return;
        }

        // Group by giver; offers from unknown givers go last.
        var list = _ctBoardList; list.Clear();
        // Offers follow the order of the giver definitions. Offers whose giver index is below 0
        // are appended after all known givers.
        foreach (var g in ContractBoard.Data.givers)
            foreach (var c in run.board) if (c.giver == g.id) list.Add(c);
        foreach (var c in run.board) if (ContractBoard.GiverIndex(c.giver) < 0) list.Add(c);
        if (list.Count == 0) { EmptyState(outer, "list", "No offers left", "Reroll the board for new ones."); return; }

        // two lines when there is room
        float bigH = LineH(_bodyB) + 4f + LineH(_smallLine) + 16f, smallH = LineH(_bodyB) + 16f;
        float rowGap = 8f; float rowH = bigH;
        // Rows shrink in steps: first the gap drops from 8 to 4, then rows drop to one line.
        // Example: 5 offers of height 60 need 5*68-8 = 332 px. In 300 px, the 4 px gap still needs
        // 316, so the single-line height is used, and a scroll view opens if even that overflows.
        if (list.Count * (rowH + rowGap) - rowGap > outer.height) rowGap = 4f;
        if (list.Count * (rowH + rowGap) - rowGap > outer.height) rowH = smallH;
        float need = list.Count * (rowH + rowGap) - rowGap;
        bool scroll = need > outer.height;
        float rowW = scroll ? ScrollW(outer) : outer.width;
        float ry = outer.y;
        // Inside the scroll view, rows are placed in content coordinates starting at 0,0.
        if (scroll) { _ctScroll = BeginScroll(ScrollCtBoard, outer, _ctScroll, new Rect(0, 0, rowW, need)); ry = 0; }
        float rx = scroll ? 0f : outer.x;
        ContractState toAccept = null;
        foreach (var c in list)
        {
            var rowR = new Rect(rx, ry, rowW, rowH);
            bool can = CanAccept(c, out string why);
            if (DrawOfferCard(rowR, c, can, why, rowH >= bigH)) toAccept = c;
            ry += rowH + rowGap;
        }
        if (scroll) EndScroll();
        // The accept is asked only after EndScroll, so the dialog opens outside the scroll view.
        // If several cards report in one pass, the last one is used.
        if (toAccept != null) AskAccept(toAccept);
    }

    void AskAccept(ContractState c)
    {
        // CanAccept is checked again here, so a refused accept shows its reason as a toast with an
        // error sound instead of opening the dialog.
        if (!CanAccept(c, out string why)) { Toast(why, Color.gray, 3f); MenuSound(UiSound.Error); return; }
        AskPurchase("ACCEPT THIS CONTRACT?", $"{ContractBoard.Name(c)} ({StripRich(TierTag(c))})\n{ContractBoard.Objective(c)}\n\nIt is for the next level. Slots used: {CtUsedSlots + 1}/{ContractBoard.Slots}. Failing costs only reputation with the giver.", () => AcceptOffer(c));
    }

    /// <summary>
    /// Folds progress, status, bonus state and tier into the row version that CtItem compares.
    /// Progress 2, status 1, bonus 0 and tier 1 give 16+2+0+512 = 530.
    /// </summary>
    static int CtVer(ContractState c) => c.progress * 8 + c.status * 2 + c.bonusState * 64 + c.tier * 512;

    // A board offer, card-styled: giver badge, name + the tier kind, scrap, and the one
    // objective line. In pad mode a click on the card accepts when allowed.
    bool DrawOfferCard(Rect r, ContractState c, bool can, string why, bool two)
    {
        bool taken = why == "Accepted";
        // An offer that is only waiting for the host is not dimmed, although it cannot be accepted
        // yet.
        bool dim = !can && why != "Waiting for the host";
        Color giv = ContractBoard.GiverColor(c.giver);
        // Acceptability is added to the version, so a pinned offer refreshes its detail when it
        // becomes takeable or stops being takeable.
        bool hovered = CtItem(r, c.uid, CtVer(c) + (can ? 1 : 0), 0, c, out bool _hAct);
        Card(r, _ctPin == c.uid, hovered && _ctPin != c.uid, dim, giv);
        if (CtFlashing(c.uid, out float fa)) Border(r, new Color(1f, 0.85f, 0.35f, fa), 3f);
        float hh = LineH(_bodyB), hs = LineH(_smallLine);
        float txtH = two ? hh + 4f + hs : hh;
        // The giver badge is a square as tall as the text block and centred on the card's height.
        var badge = new Rect(r.x + 8f + 3f, r.y + (r.height - txtH) / 2f, txtH, txtH);
        GiverBadge(badge, c.giver);
        float nx = badge.xMax + 8f;
        float rx = r.xMax - 8f;
        // Scrap, right-aligned on the header line.
        string scrapTxt = c.kind == ContractKind.Rival ? c.rewardScrap + "+" : c.rewardScrap.ToString("N0");
        float scIconSz = Mathf.Round(hs * 0.85f), scW = TextW(scrapTxt, _metaB);
        float scX = rx - scW; float headY = r.y + 8f;
        DrawIcon(new Rect(scX - scIconSz - 4f, headY + (hh - scIconSz) / 2, scIconSz, scIconSz), "loot", Scrap.Color);
        ShadowLabel(new Rect(scX, headY + (hh - LineH(_metaB)) / 2f, scW + 2f, LineH(_metaB) + 2f), scrapTxt, _metaB, Scrap.Color);
        // The name gets the space from the text start to 8 px left of the scrap icon.
        float nw = scX - scIconSz - 4f - 8f - nx;
        ShadowLabel(new Rect(nx, headY, nw, hh + 2f), Fit(ContractBoard.Name(c).ToUpperInvariant(), _bodyB, nw), _bodyB, dim ? TextMuted : TextMain);

        string kind = CtTypeTier(c, out Color col);
        if (two)
        {
            float ky = headY + hh + 4f;
            float kw = TextW(kind, _metaB);
            ShadowLabel(new Rect(nx, ky, kw + 2f, hs + 2f), kind, _metaB, col);
            // The status is empty when the offer can be taken or has no reason, "Taken" when
            // already accepted, and otherwise the refusal reason. Its width is capped at 40% of
            // the text span.
            string stat = can || why == "" ? "" : taken ? "Taken" : why;
            float statW = stat != "" ? Mathf.Min(TextW(stat, _smallLine), (rx - nx) * 0.4f) : 0f;
            if (stat != "") Label(new Rect(rx - statW, ky, statW + 2f, LineH(_smallLine) + 2f), Fit(stat, _smallLine, statW + 1f), _smallLine);
            float chX = nx + kw + 8f, chW = rx - (stat != "" ? statW + 8f : 0f) - chX;
            // The objective is shown only when more than 30 px remain between the kind label and
            // the status.
            if (chW > 30f) Label(new Rect(chX, ky, chW, LineH(_smallLine) + 2f), Fit(StripRich(ContractBoard.Objective(c)), _smallLine, chW), _smallLine);
        }
        // Only the pad click activates; a refused one sounds an error.
        if (_hAct)
        {
            // The accept is returned only for an acceptable offer, and the board column then asks
            // for it.
            if (can) return true;
            PadRefusedNow();
        }
        return false;
    }

    void PadRefusedNow() => MenuSound(UiSound.Error);

    static string CtTypeTier(ContractState c, out Color col)
    {
        string kindName = ContractKind.Name(c.kind).ToUpperInvariant();
        // Kinds 2 and 3 have a single rank, so they get a neutral grey and no tier suffix.
        if (c.kind == ContractKind.Rival || c.kind == ContractKind.Chain)
        {
            col = new Color(0.80f, 0.82f, 0.86f); return kindName;                // single-rank kinds
        }
        // The tier is clamped to 0 to 2 before it indexes the colour and name tables, so tier 5
        // shows as tier 2. The label reads as kind, a middle dot, then the tier name.
        int tr = Mathf.Clamp(c.tier, 0, 2);
        col = ContractBoard.TierColors[tr];
        return kindName + " · " + ContractBoard.TierNames[tr].ToUpperInvariant();
    }

    // =================================================================================
    //  ACTIVE column.
    // =================================================================================

    // Votes, the active contracts and the chains, with the history line at the bottom.
    void DrawActiveColumn(Rect r, RunSave run, bool open)
    {
        // Contracts running now are listed only while in a level whose index matches
        // contractLevel.
        bool here = Game.InLevel() && run.contractLevel == RunInfo.LevelIndex;
        // Row kinds: -1 section header (title string), -2 pending-vote banner (count), -3
        // empty-state line, 1 running contract, 2 accepted for the next level, 3 team contract, 4
        // chain.
        var rows = _ctMidRows; rows.Clear();      // (viewRow kind, payload) pairs, rebuilt per frame
        bool teamBox = TeamBoxH(r.width) > 0f;

        // Sections: VOTES, ACTIVE, then CHAINS.
        BuildVoteRows();
        // Counts only votes that are this player's own and not yet finished.
        int voting = 0; foreach (var v in _voteRows) if (v.Mine && !v.Done) voting++;
        // The section header goes in with the rows it heads, so an empty column shows none.
        if (teamBox || voting > 0) rows.Add((-1, "VOTES"));
        if (teamBox) rows.Add((3, null));   // the team offer, kept above

        if (voting > 0) rows.Add((-2, voting));     // the notice banner above the lists
        rows.Add((-1, "ACTIVE"));
        int nAct = 0;
        if (here)
            foreach (var c in run.contracts) { rows.Add((1, c)); nAct++; }
        foreach (var c in run.accepted) { rows.Add((2, c)); nAct++; }
        if (nAct == 0) rows.Add((-3, null));        // the empty-state line
        // The chains overview under the lists: each one's current rank. Only when authored.
        if (ContractBoard.Data.chains.Length > 0)
        {
            rows.Add((-1, "CHAINS"));
            foreach (var ch in ContractBoard.Data.chains) rows.Add((4, ch));
        }

        // The history line sits in a band at the bottom.
        float hh = LineH(_bodyB), hs = LineH(_smallLine), browH = BtnH;
        // The history band keeps the bottom button-height strip, and the list area ends 8 px above
        // it.
        var bandR = new Rect(r.x, r.yMax - browH, r.width, browH);
        var outR = new Rect(r.x, r.y, r.width, Mathf.Max(0f, bandR.y - 8f - r.y));
        DrawHistoryLine(bandR, run);

        float headH = hh + 4f, big = 8f + hh + 4f + hs + 8f, small = 8f + hh + 8f, gap = 4f;
        // Headers always take the header height, and every other row takes the given row height.
        // Each row adds the 4 px gap.
        float Need(float bh) { float n = 0f; foreach (var row in rows) { int k = row.Item1; n += (k == -1 ? headH : bh) + gap; } return n; }
        float rowH = big;
        // Two-line rows are used when they fit, then one-line rows, and a scroll view opens if
        // even those overflow.
        if (Need(rowH) > outR.height) rowH = small;
        float total = Need(rowH);
        bool scroll = total > outR.height;
        float rowW = scroll ? ScrollW(outR) : outR.width;
        float ry = outR.y, rx = outR.x;
        if (scroll) { _ctScrollMid = BeginScroll(ScrollCtActive, outR, _ctScrollMid, new Rect(0, 0, rowW, total)); ry = 0; rx = 0; }
        ContractState toDrop = null;
        bool wide = rowH >= big;
        foreach (var row in rows)
        {
            int kind = row.Item1; object obj = row.Item2;
            if (kind == -1)
            {
                string title = (string)obj;
                // Only ACTIVE has a subtitle: the taken-slots count while the board is open, "this
                // level" while in the matching level, and otherwise none.
                string sub = title == "ACTIVE"
                    ? (open ? $"{run.accepted.Count}/{ContractBoard.Slots} taken for the next level" : here ? "this level" : "")
                    : "";
                ShadowLabel(new Rect(rx, ry, rowW, hh + 2f), title, _bodyB, Accent);
                if (sub != "")
                {
                    float tw = TextW(title, _bodyB); float mx = rx + tw + 8f;
                    Label(new Rect(mx, ry + (hh - hs) / 2f, Mathf.Max(0f, rx + rowW - mx), hs + 2f), Fit(sub, _smallLine, rx + rowW - mx), _smallLine);
                }
                ry += headH + gap;
                continue;
            }
            var rowR = new Rect(rx, ry, rowW, rowH);
            switch (kind)
            {
                case -2: DrawMoreVotesRow(rowR, (int)obj); break;
                case -3: Label(new Rect(rowR.x, rowR.y + (rowH - hs) / 2f, rowR.width, hs + 2f), Fit(open ? "No active contracts: pick one from the board." : "No active contracts: pick them from the board in the shop.", _smallLine, rowR.width), _smallLine); break;
                case 3: DrawTeamRow(rowR, wide); break;
                // A drop is only recorded here and asked after EndScroll, with the last reported
                // row winning.
                case 1: case 2: if (DrawActiveRow(rowR, (ContractState)obj, kind, open, wide)) toDrop = (ContractState)obj; break;
                case 4: DrawChainRow(rowR, (ChainDef)obj, run, wide); break;
            }
            ry += rowH + gap;
        }
        if (scroll) EndScroll();
        if (toDrop != null) AskDrop(toDrop);
    }

    void AskDrop(ContractState c)
    {
        // Confirming returns the contract to the board through DropAccepted.
        AskPurchase("DROP THIS CONTRACT?", ContractBoard.Name(c) + " goes back on the board. No cost.", () => DropAccepted(c));
    }

    // "3 more votes are waiting for you" - one row that also switches to the Votes tab.
    void DrawMoreVotesRow(Rect r, int n)
    {
        bool hover = Hover(r);
        Card(r, false, hover, false, NoticeVoteCol);
        float hs = LineH(_smallLine); float iconSz = Mathf.Round(hs * 0.9f);
        StatusIcon(new Rect(r.x + 8f, r.y + (r.height - iconSz) / 2f, iconSz, iconSz), UiStatus.Pending);
        string msg = n == 1 ? "1 more vote is waiting for you" : $"{n} more votes are waiting for you";
        float bw = BtnW("Votes", 110f);
        float lx = r.x + 8f + iconSz + 8f;
        Label(new Rect(lx, r.y + (r.height - hs) / 2f, r.xMax - bw - 8f - lx, hs + 2f), Fit(msg, _smallLine, r.xMax - bw - 8f - lx), _smallLine);
        // The button is at most BtnH tall and at least 4 px shorter than the row, and it is
        // centred vertically.
        var bb = new Rect(r.xMax - bw - 4, r.y + (r.height - Mathf.Min(BtnH, r.height - 4f)) / 2f, bw, Mathf.Min(BtnH, r.height - 4f));
        // Both the button and a click anywhere on the row switch tabs. If no tab is named "Votes",
        // IndexOf gives -1 and nothing happens.
        if (UBtn(bb, "Votes", BtnKind.Secondary) || Clicked(r))
        {
            int ti = Array.IndexOf(TabNames, "Votes");
            if (ti >= 0) SwitchTabTo(ti);
        }
    }

    void DrawTeamRow(Rect r, bool two)
    {
        var c = _tcDef;
        // An open vote this player has not cast yet.
        bool offer = TeamVoting && !_tcVoted;
        Color gi = new(1f, 0.75f, 0.3f);
        // The version mixes state, own vote, yes and no counts, and haul in hundreds, so the
        // detail refreshes as votes arrive. State 0, voted, 2 yes, 1 no and haul 350 give
        // 1+14+61+4*4099 = 16472.
        bool hovered = CtItem(r, "team", _tcState * 1000 + (_tcVoted ? 1 : 0) + _tcYesBy.Length * 7 + _tcNoBy.Length * 61 + Mathf.RoundToInt(_tcHaul / 100f) * 4099, 3, null, out bool _hAct);
        // The card is dimmed only in state 3.
        Card(r, _ctPin == "team", hovered && _ctPin != "team", _tcState == TeamContracts.Failed, gi);
        if (offer) NoticeHighlight("team", r, r);
        float hh = LineH(_bodyB), hs = LineH(_smallLine);
        float nx = r.x + 8f + 3f, rx = r.xMax - 8f;
        // States: 0 open vote, 1 accepted, 2 complete, 3 failed, and any other value declined. The
        // status chip shows the failed icon for both failed and declined.
        string stateTxt = _tcState switch { TeamContracts.Voting => _tcVoted ? "Voted" : "Vote", TeamContracts.Accepted => "Accepted", TeamContracts.Success => "Complete", TeamContracts.Failed => "Failed", _ => "Declined" };
        UiStatus chipSt = _tcState == TeamContracts.Voting ? (_tcVoted ? UiStatus.Voted : UiStatus.Pending) : _tcState == TeamContracts.Success ? UiStatus.Done : _tcState == TeamContracts.Accepted ? UiStatus.Accepted : UiStatus.Failed;
        float chipW = ChipW(stateTxt, true);
        Chip(rx - chipW, r.y + 8f + (hh - ChipH) / 2f, chipSt, stateTxt);
        float nw = rx - chipW - 8f - nx;
        ShadowLabel(new Rect(nx, r.y + 8f, nw, hh + 2f), Fit("TEAM: " + c.name.ToUpperInvariant(), _bodyB, nw), _bodyB, gi);
        if (two)
        {
            // The player count is at least 1, so the "voted" fraction always has a nonzero total.
            int players = Mathf.Max(1, Game.Players().Count), voted = _tcYesBy.Length + _tcNoBy.Length;
            // During a vote the line shows the vote count and either the level-start note or the
            // seconds left, floored at 0. After the vote it shows the haul line when there is one,
            // or else the goal.
            string goal = _tcState == TeamContracts.Voting
                ? $"{c.name}: {voted}/{players} voted" + (_tcBoardVote ? " · closes when the level starts" : $" · {Mathf.Max(0f, _tcVoteEnd - Time.time):0}s left")
                : TeamHaulLine() != "" ? TeamHaulLine() : TeamContracts.Goal(c, _tcTarget);
            Label(new Rect(nx, r.y + 8f + hh + 4f, rx - nx, hs + 2f), Fit(StripRich(goal), _smallLine, rx - nx), _smallLine);
        }
        // A pad click offers to accept an open vote; otherwise it is refused.
        if (_hAct)
        {
            // A pad click can only accept an open vote that this player has not cast. Declining is
            // left to the side panel, and any other pad click plays the error sound.
            if (offer) AskPurchase("ACCEPT THE TEAM CONTRACT?", c.name + ": " + TeamContracts.Goal(c, _tcTarget) + "\nReward: " + TeamContracts.RewardText(c, _tcScale) + "\nStakes: " + TeamContracts.LossText(c, _tcScale) + "\n\nTo decline it, use Decline in the panel on the right.", () => VoteTeam(true));
            else PadRefusedNow();
        }
    }

    /// <summary>Every module, so you pick yours instead of the chain's tier.</summary>
    private void DrawModulePick(Rect r, ContractState c)
    {
        ShadowLabel(new Rect(r.x, r.y, r.width, LineH(_h2)), "CHOOSE A MODULE", _h2, Accent, 2);
        float y = r.y + LineH(_h2) + 4;
        if (Btn(new Rect(r.x, y, Mathf.Min(220, r.width), BtnH), "Back", true)) { _ctModulePick = ""; _ctScroll = Vector2.zero; return; }
        y += BtnH + 8;
        Rect list = new Rect(r.x, y, r.width, r.yMax - y);
        float w = ScrollW(list);
        int cols = w >= 700 ? 2 : 1;
        float cellW = (w - (cols - 1) * 8f) / cols;
        List<GearModuleDef> all = new List<GearModuleDef>(GearX.AllModules);
        all.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        float cellH = S4 + LineH(_bodyB) + 4 + LineH(_small) * 2;
        int rows = (all.Count + cols - 1) / cols;
        _ctScroll = BeginScroll(ScrollCtModules, list, _ctScroll, new Rect(0, 0, w, rows * (cellH + 8)));
        GearModuleDef pick = null;
        for (int i = 0; i < all.Count; i++)
        {
            GearModuleDef md = all[i];
            Rect cell = new Rect((i % cols) * (cellW + 8), (i / cols) * (cellH + 8), cellW, cellH);
            Box(cell, false, Hover(cell), false);
            float cx = cell.x + PadIn, cwNm = cellW - S4;
            ShadowLabel(new Rect(cx, cell.y + PadIn, cwNm, LineH(_bodyB)), md.name.ToUpperInvariant(), _bodyB, new Color(0.55f, 0.85f, 1f), 1);
            string fx = FxLine(md.effects);
            Label(new Rect(cx, cell.y + PadIn + LineH(_bodyB) + 4, cwNm, Mathf.Min(LineH(_small) * 2, TextH(fx, _small, cwNm)) + 1), fx, _small);
            if (Clicked(cell)) pick = md;
        }
        EndScroll();
        if (pick != null)
        {
            GearModuleDef m = pick;
            ContractState cc = c;
            AskPurchase("TAKE THIS MODULE?", m.name + ": " + FxLine(m.effects) + "\n\nIt goes into your module bag.", () => TakeReward(cc, "module", m.id));
        }
    }
}
