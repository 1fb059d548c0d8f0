/*
 * Draws the perk screens: a scrolling side summary of tag bonuses and evolutions, and a filtered,
 * sorted list of every perk with status chips and evolve progress. DrawAllPerks calls RebuildAll
 * to refresh the cached _allList only when its key tuple changes, then passes that list to
 * DrawPerkGrid, which lays out one row per perk inside a scroll view. The filter fields
 * (_perkRarityF, _perkTagF, _perkOwnF, _perkQuery, _searching) are shared by the filter buttons,
 * the rebuild and the empty-state reset. Perk summary lines are cached per id in _perkSummary.
 * Further helpers build an eight-slot popup pool, map popup kinds to config switches and colours,
 * and turn XP reasons into readable wording.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Heights are measured first and must match the drawing passes below step for step, or the
    /// scroll canvas ends up shorter or longer than what is drawn.
    /// </summary>
    private void DrawPerkSummary(Rect r, RunSave run)
    {
        Box(r);
        var inner = new Rect(r.x + PadIn, r.y + PadIn, r.width - S4, r.height - S4);
        var cnt = Perks.TagCounts(run.perks);
        var w = ScrollW(inner);
        var tagHead = LineH(_bodyB) + 4f;
        // The evolved lines are built once and reused, both to measure the canvas height and to
        // draw.
        var evolved = new List<string>();
        if (!Perks.EvolveOn)
            evolved.Add("<color=#9a9ca0>Evolutions are turned off by the host.</color>");
        else if (run.evolved.Count == 0)
            evolved.Add("<color=#9a9ca0>None yet. Perks with a challenge show their progress on their card.</color>");
        else
            foreach (var id in run.evolved)
            {
                var pd = Plugin.Rpg.Perk(id);
                // Ids with no matching definition are skipped, so they take no height and draw
                // nothing.
                if (pd != null) evolved.Add("<color=#ffd75a><b>" + pd.evolveName + "</b></color> (from " + pd.name + "): " + pd.evolveDesc);
            }

        // Content height up front so the canvas fits and its own scroll can track it.
        var total = tagHead + (Perks.TagsOn ? 0f : TextH("<color=#9a9ca0>Tag bonuses are turned off by the host.</color>", _small, w) + 4f);
        // Each tag's height mirrors the drawing loop: header line plus 2, bar plus gap (8), the x3
        // and x5 lines, then 8 px of spacing.
        foreach (var tg in Perks.Tags)
            total += LineH(_bodyB) + 2f + 8f + TextH("x3: " + tg.threeDesc, _small, w) + TextH("x5: " + tg.fiveDesc, _small, w) + 8f;
        // 4 px gap plus the EVOLVED header, matching the steps before the evolved lines are drawn.
        total += 4f + tagHead;
        foreach (var ln in evolved) total += TextH(ln, _small, w) + 4f;

        _perkSideScroll = BeginScroll(ScrollPerkSide, inner, _perkSideScroll, new Rect(0f, 0f, w, total + 4f));
        var y0 = 0f;
        ShadowLabel(new Rect(0f, y0, w, LineH(_bodyB) + 2f), "TAG BONUSES", _bodyB, Accent);
        y0 += tagHead;
        if (!Perks.TagsOn)
        {
            const string t = "<color=#9a9ca0>Tag bonuses are turned off by the host.</color>";
            var th = TextH(t, _small, w);
            Label(new Rect(0f, y0, w, th + 2f), t, _small);
            y0 += th + 4f;
        }

        foreach (var tag in Perks.Tags)
        {
            // A tag missing from the counts leaves c at its default of 0.
            cnt.TryGetValue(tag.tag, out var c);
            // Both flags need tag bonuses enabled, so with tags off the counts still show but no
            // line turns green.
            var maxed3 = Perks.TagsOn && c >= 3;
            var maxed5 = Perks.TagsOn && c >= 5;
            var lineH = LineH(_bodyB);
            FlashEdge(new Rect(0f, y0, w, lineH + 10f + 2f * LineH(_small)), _tagFlash, tag.tag);
            // Shows progress toward the next threshold: c=2 gives "2/3", c=4 gives "4/5", and any
            // c of 5 or more gives "5/5".
            var counted = c >= 5 ? "5/5" : c >= 3 ? c + "/5" : c + "/3";
            var cw = TextW(counted, _bodyB) + 4f;
            ShadowLabel(new Rect(0f, y0, w - cw - 8f, lineH), tag.tag.ToUpperInvariant(), _bodyB, c > 0 ? TextMain : TextMuted);
            ShadowLabel(new Rect(w - cw, y0, cw, lineH), counted, _bodyB, maxed3 ? Good : TextSecondary);
            y0 += lineH + 2f;
            // Fill is c/5 clamped to 0..1, so c=4 fills 0.8; the bar is gold at 5 or more, green
            // at 3 or 4, and accent below that.
            Bar(new Rect(0f, y0, w, 6f), Mathf.Clamp01(c / 5f), maxed5 ? new Color(1f, 0.85f, 0.35f) : maxed3 ? Good : Accent);
            y0 += 8f;
            var l3 = (maxed3 ? "<color=#73ff66>" : "<color=#9a9ca0>") + "x3: " + tag.threeDesc + "</color>";
            var l5 = (maxed5 ? "<color=#73ff66>" : "<color=#9a9ca0>") + "x5: " + tag.fiveDesc + "</color>";
            var h3 = TextH(l3, _small, w);
            var h5 = TextH(l5, _small, w);
            Label(new Rect(0f, y0, w, h3 + 1f), l3, _small);
            y0 += h3;
            Label(new Rect(0f, y0, w, h5 + 1f), l5, _small);
            y0 += h5 + 8f; // a few px of breathing room between tags
        }

        y0 += 4f;
        ShadowLabel(new Rect(0f, y0, w, LineH(_bodyB) + 2f), "EVOLVED", _bodyB, Accent);
        y0 += tagHead;
        foreach (var ln in evolved)
        {
            var th = TextH(ln, _small, w);
            Label(new Rect(0f, y0, w, th + 1f), ln, _small);
            y0 += th + 4f;
        }

        EndScroll();
    }

    // The drafting pool. Rebuilt on a key change, not per frame.
    // Rarity, class and ownership, so a wanted perk does not mean paging 65 rows.
    private void RebuildAll(RunSave run, List<List<string>> sets)
    {
        // The key holds counts rather than contents, plus the filters and the query, so any change
        // to those triggers a rebuild.
        var key = (run.perks.Count, run.banished.Count, _perkRarityF, _perkTagF, _perkOwnF, Account.Data.seenPerks.Count,
            _perkQuery);
        if (key == _allKey) return; // hover, scroll and tooltips repaint without rebuilding or re-sorting the whole pool
        _allKey = key;
        _allList.Clear();
        // An empty query after trimming skips the text test entirely.
        var q = _perkQuery.Trim().ToLowerInvariant();
        foreach (var p in Plugin.Rpg.perks)
        {
            var owned = run.perks.Contains(p.id);
            var gone = run.banished.Contains(p.id);
            // Rarity filter: -1 shows all, 0 to 3 keep non-cursed perks of exactly that rarity.
            if (_perkRarityF >= 0 && _perkRarityF <= 3 && (p.cursed || p.rarity != _perkRarityF)) continue;
            if (_perkRarityF == 4 && !p.cursed) continue;   // the filters agree: the last one means cursed
            if (_perkTagF >= 0 && !Perks.HasTag(p, Perks.TagNames[_perkTagF])) continue;
            // Ownership filter: 0 shows all, 1 only owned, 2 only unowned, 3 only banished.
            if (_perkOwnF == 1 && !owned) continue;
            if (_perkOwnF == 2 && owned) continue;
            if (_perkOwnF == 3 && !gone) continue;
            // Silhouetted perks are matched only against "legendary", so their name, description
            // and tags are never searched.
            if (q != "" && !(IsSilhouette(run, p) ? "legendary" : (p.name + " " + p.desc + " " + string.Join(" ", p.tags) + " " + Perks.LabelOf(p)).ToLowerInvariant()).Contains(q)) continue;
            _allList.Add(p);
        }

        // Non-cursed perks come before cursed ones, then higher rarity first, then names in
        // ordinal order; a rarity-3 "B" sorts before a rarity-1 "A".
        _allList.Sort(static (a, b) => a.cursed != b.cursed ? (a.cursed ? 1 : -1) : a.rarity != b.rarity ? b.rarity.CompareTo(a.rarity) : string.CompareOrdinal(a.name, b.name));
    }

    /// <summary>
    /// A perk is hidden when it is rarity 3 or higher, not cursed, not owned in this run and not
    /// yet seen on the account.
    /// </summary>
    private static bool IsSilhouette(RunSave run, PerkDef p) => p.rarity >= 3 && !p.cursed && !run.perks.Contains(p.id) &&
                                                                !Account.SeenPerk(p.id);

    private void DrawAllPerks(Rect area, RunSave run, List<List<string>> sets)
    {
        RebuildAll(run, sets);
        // Counted over the whole catalogue rather than the filtered list, so the header shows
        // overall progress whatever the filters are.
        var owned = 0;
        foreach (var x in Plugin.Rpg.perks)
            if (run.perks.Contains(x.id)) owned++;

        var py = area.y;
        py += SectionHeader(new Rect(area.x, py, area.width, HeaderH), "ALL PERKS", owned + "/" + Plugin.Rpg.perks.Length + " OWNED") + 4f;
        var rar = "Rarity: " + (_perkRarityF < 0 ? "All" : _perkRarityF == 4 ? "Cursed" : Perks.RarityNames[_perkRarityF]);
        var tag = "Tag: " + (_perkTagF < 0 ? "All" : Perks.TagNames[_perkTagF]);
        var own = "Show: " + PerkOwnNames[_perkOwnF];
        var src = _searching ? _perkQuery == "" ? "Type to search..." : _perkQuery + "_" :
            _perkQuery != "" ? "Search: " + _perkQuery : "Search";
        var bw = (area.width - S4) / 4f; // 4 * bw + 3 * gap8 = width
        // Rarity cycles -1, 0, 1, 2, 3, 4 and back to -1; the tag filter cycles -1 through the
        // last tag index.
        if (Btn(new Rect(area.x, py, bw, BtnH), rar)) _perkRarityF = _perkRarityF >= 4 ? -1 : _perkRarityF + 1;
        if (Btn(new Rect(area.x + (bw + 8f), py, bw, BtnH), tag)) _perkTagF = _perkTagF >= Perks.TagNames.Length - 1 ? -1 : _perkTagF + 1;
        if (Btn(new Rect(area.x + 2f * (bw + 8f), py, bw, BtnH), own)) _perkOwnF = (_perkOwnF + 1) % PerkOwnNames.Length;
        if (Btn(new Rect(area.x + 3f * (bw + 8f), py, bw, BtnH), src))
        {
            // With a query set and typing closed, a click clears the query; otherwise it toggles
            // typing, so a click while typing closes the field and keeps the query.
            if (_perkQuery != "" && !_searching) _perkQuery = ""; // clear first, then close
            else _searching = !_searching;
        }
        py += BtnH + 8f;
        var view = new Rect(area.x, py, area.width, area.yMax - py);
        if (_allList.Count == 0)
        {
            EmptyState(view, "crate", "Nothing matches", "No perk has this rarity, tag and search together.",
                "Clear the filters",
                () =>
                {
                    // Resetting every filter changes the rebuild key, so the next frame refills
                    // the list.
                    _perkRarityF = -1;
                    _perkTagF = -1;
                    _perkOwnF = 0;
                    _perkQuery = "";
                    _searching = false;
                });
            return;
        }

        DrawPerkGrid(view, run, _allList, false, sets);
    }

    // First sentence of the description, cached per perk.
    private string PerkSummaryLine(PerkDef p)
    {
        // Example: "Deal more damage. Stacks." gives "Deal more damage."; text with no ". " after
        // its first character is used whole.
        if (_perkSummary.TryGetValue(p.id, out var line)) return line;
        var plain = StripRich(p.desc);
        var dot = plain.IndexOf(". ", StringComparison.Ordinal);
        line = dot > 0 ? plain.Substring(0, dot + 1) : plain;
        _perkSummary[p.id] = line;
        return line;
    }

    private void DrawPerkGrid(Rect view, RunSave run, List<PerkDef> list, bool owned, List<List<string>> sets)
    {
        var smallH = LineH(_smallLine);
        // Row height is the larger of BtnH-4 and the bold line plus 16, plus 4; rows are spaced
        // rowH+4 apart.
        var rowH = Mathf.Max(BtnH - 4f, LineH(_bodyB) + 16f) + 4f;
        var w = ScrollW(view);
        // Content is at least the view height minus 2, so short lists still fill the view.
        _perkScroll = BeginScroll(ScrollPerks, view, _perkScroll, new Rect(0f, 0f, w, Mathf.Max(view.height - 2f, list.Count * (rowH + 4f))));
        var icon = Mathf.Round(smallH * 1.1f);
        var iconsW = 3f * (icon + 2f);
        var nameW = Mathf.Clamp(w * 0.3f, 150f, 300f);
        for (var i = 0; i < list.Count; i++)
        {
            var def = list[i];
            var row = new Rect(0f, i * (rowH + 4f), w, rowH);
            var has = run.perks.Contains(def.id);
            var gone = run.banished.Contains(def.id);
            // A perk counts as on offer only when it is not owned and some offered set contains
            // it; a null sets means nothing is offered.
            var offered = !has && sets != null && sets.Exists(st => st.Contains(def.id));
            var hidden = IsSilhouette(run, def);
            var evolved = Perks.IsEvolved(run, def.id);
            var hover = Hover(row);
            // Owned, evolved, hidden and offered are packed into separate bits (1, 2, 4, 8), so
            // every combination gives a distinct value; FindIndex passes the offering set's index,
            // or -1.
            if (DetailHit(row, def.id, (has ? 1 : 0) + (evolved ? 2 : 0) + (hidden ? 4 : 0) + (offered ? 8 : 0)))
                FillPerkDetail(_tabDetail, run, def, hidden,
                    offered && sets != null ? sets.FindIndex(st => st.Contains(def.id)) : -1);

            var off = has && !Perks.Counts(def);
            var tint = hidden ? new Color(0.5f, 0.5f, 0.5f) : Perks.ColorOf(def);
            // Perks that are neither owned nor offered get half-alpha tint.
            Card(row, false, hover, !has && !offered, new Color(tint.r, tint.g, tint.b, has || offered ? 1f : 0.5f));
            if (def.cursed && !hidden) Fill(row, new Color(0.5f, 0f, 0.05f, 0.12f));
            FlashEdge(row, _perkFlash, def.id);
            var textY = row.y + (rowH - 4f - smallH) / 2f;
            var x = row.x + 4f + 8f;
            // Up to three tag icons; hidden perks draw none, but x still advances by iconsW, so
            // the columns stay aligned.
            if (!hidden)
                for (var t = 0; t < def.tags.Length && t < 3; t++)
                {
                    var box = new Rect(x + t * (icon + 2f), row.y + (rowH - 4f - icon) / 2f, icon, icon);
                    Fill(box, ClassTheme.Cur.PanelHi);
                    DrawIcon(Inset(box, 3f), def.tags[t], TextSecondary);
                }

            x += iconsW + 4f;
            // Priority runs hidden, evolved, off, owned, offered, banished; a perk matching none
            // of these gets no chip, and the label below follows the same order.
            UiStatus? status = hidden ? UiStatus.Locked : evolved ? UiStatus.Maxed : off ? UiStatus.Locked :
                has ? UiStatus.Equipped : offered ? UiStatus.Available : gone ? UiStatus.Locked : (UiStatus?)null;
            var label = hidden ? "Not found" : evolved ? "Evolved" : off ? "Off" : has ? "Owned" : offered ? "On offer" : gone ? "Banished" : "";
            var chipW = status.HasValue ? ChipW(label, true) : 0f;
            if (status.HasValue) Chip(row.xMax - 8f - chipW, row.y + (rowH - 4f - ChipH) / 2f, status.Value, label);
            var title = hidden ? "? ? ?" : evolved ? def.evolveName.ToUpperInvariant() : def.name.ToUpperInvariant();
            // The title is capped at nameW and at the space left before the chip.
            var titleW = Mathf.Min(nameW, row.xMax - 8f - chipW - 8f - x);
            ShadowLabel(new Rect(x, row.y + (rowH - 4f - LineH(_bodyB)) / 2f, titleW, LineH(_bodyB) + 2f),
                FitWidth("pn|" + def.id + titleW.ToString("0"), title, _bodyB, titleW), _bodyB, hidden ? TextMuted : TextMain);
            var descX = x + nameW + 8f;
            var descW = row.xMax - 8f - chipW - 16f - descX;
            // The description column is drawn only when more than 40 px remain.
            if (descW > 40f)
            {
                var desc = hidden ? "A Legendary perk you haven't been offered yet" :
                    evolved ? StripRich(def.evolveDesc) : PerkSummaryLine(def);
                Label(new Rect(descX, textY, descW, smallH + 2f),
                    FitWidth("ps|" + def.id + descW.ToString("0"), desc, _smallLine, descW), _smallLine);
            }

            // The bar shows only for owned, evolvable perks not yet evolved while evolution is on;
            // Max(1, ...) keeps the divisor at least 1 when the target is 0.
            if (def.Evolves && Perks.EvolveOn && has && !run.evolved.Contains(def.id))
                Bar(new Rect(row.x + 6f, row.yMax - 5f, row.width - 12f, 3f),
                    (float)Perks.Progress(run, def.id) / Mathf.Max(1, def.evolveTarget), new Color(1f, 0.7f, 0.12f));
        }

        EndScroll();
    }

    private string EvolveLine(RunSave run, PerkDef p)
    {
        if (!Perks.EvolveOn) return "<color=#9a9ca0>Evolves (turned off by the host)</color>";
        if (run.evolved.Contains(p.id)) return "<color=#ffd75a>Evolved: " + p.evolveDesc + "</color>";
        // Progress is shown only for owned perks, with group separators, such as " (1,234/5,000)".
        var progress = run.perks.Contains(p.id)
            ? string.Format(" ({0:N0}/{1:N0})", Perks.Progress(run, p.id), p.evolveTarget)
            : "";
        return "<color=#ffb21e>Evolves into " + p.evolveName + ":</color> <color=#9a9ca0>" + p.evolveHow + progress + " – " +
               p.evolveDesc + "</color>";
    }

    // Overlay stack: a fixed ring of reusable popup slots.
    private static Popup[] CreatePool()
    {
        // Eight fresh popup slots are created up front.
        var a = new Popup[8];
        for (var i = 0; i < 8; i++) a[i] = new Popup();
        return a;
    }

    private static bool KindEnabled(PopupKind k)
    {
        var c = Plugin.Cfg;
        // The master switch turns every kind off before any per-kind setting is checked.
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
    /// Kinds not listed fall back to PopOther.
    /// </summary>
    private static Color KindColor(PopupKind k) => k switch
    {
        PopupKind.Currency => Scrap.Color,
        PopupKind.Perk => PopPerk,
        PopupKind.Contract => PopContract,
        PopupKind.Level => PopLevel,
        PopupKind.Xp => PopXp,
        _ => PopOther
    };

    // XP reasons: fixed keys and "<enemy> kill" map to readable wording, the rest is capitalised.
    private static (string one, string many) XpLabel(string reason)
    {
        // Fixed reasons match exactly and are case-sensitive.
        switch (reason)
        {
            case "kill": return ("Monster killed", "Monsters killed");
            case "revive": return ("Revived teammate", "Revived teammates");
            case "extraction": return ("Extraction complete", "Extractions complete");
            case "level complete": return ("Level complete", "Level complete");
            case "contract": return ("Contract reward", "Contract rewards");
            case "salvage": return ("Salvaged gear", "Salvaged gear");
            case "upgrade": return ("Shop upgrade used", "Shop upgrades used");
            case "debug": return ("Debug", "Debug");
        }

        // Checked after the switch, so a bare "kill" is already handled; "Goblin kill" becomes
        // "Goblin killed" and "Goblins killed".
        if (reason.EndsWith(" kill"))
        {
            var name = reason[..^5];
            return (name + " killed", name + "s killed");
        }

        // Any other reason is capitalised and used for both singular and plural, so "bonus"
        // becomes "Bonus".
        return (Capital(reason), Capital(reason));
    }

    /// <summary>
    /// Null or empty input is returned unchanged; otherwise only the first character is
    /// upper-cased.
    /// </summary>
    private static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
