/*
 * Draws the in-run shop panel and the HUD text, and keeps the per-level run-depth state that feeds
 * into stats. DrawShopContent lays rows out top to bottom by passing a running y through ShopRow
 * and the other row helpers, and returns the height it used. The service rows act on the item and
 * effect line stored in _svcTarget and _svcLine, which persist from frame to frame.
 * BuildRpgHudLines refreshes its elite lines and held-upgrade lines on half-second throttles and
 * reuses the cached results in between. Level start resets the depth counters, and the event
 * handlers and TickDepth update them and set _statsDirty; ApplyDepthExtras turns those same
 * counters into permanent stat additions, and MilestoneSwitch decides whether a class switch
 * applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    // ---------------------------------------------------------------- shop

    private float DrawShopContent(Rect area)
    {
        // Returns the height consumed, measured from area.y. Every row below advances the local y
        // by its own height plus a gap. The open flag gates every paid service; only the respec
        // rows may pass their own open state.
        var open = Shop.OpenNow;
        var headH = LineH(_h2);
        var badge = Mathf.Max(28f, headH);
        // The badge is at least 28 px tall and is centred on the header line, then nudged 2 px
        // down. With headH 24, badge is 28, so the offset is (24 - 28) / 2 + 2 = 0.
        CurrencyBadge(new Rect(area.x, area.y + (headH - badge) / 2f + 2f, badge * 1.07f, badge));
        var wallet = Scrap.Name.ToUpperInvariant() + "  " + Scrap.Format(Scrap.Mine);
        var walletX = area.x + badge * 1.07f + 8f;
        var walletW = TextW(wallet, _h2);
        ShadowLabel(new Rect(walletX, area.y, walletW + 4f, headH + 2f), wallet, _h2, Scrap.Color, 2f);

        var status = open
            ? "<color=#73ff66>SHOP OPEN</color> - paid with your own " + Scrap.Short + ". The team's money is never touched."
            : "<color=#9a9ca0>SHOP CLOSED</color> - open while you're in the shop between levels.";
        var statusX = walletX + walletW + 16f;
        var y = area.y + headH + 4f;
        // When the status fits on the header line to the right of the wallet, it is bottom-aligned
        // with the header. Otherwise it wraps into its own block below, and y grows by its wrapped
        // height.
        if (statusX + TextW(status, _body) <= area.xMax)
        {
            Label(new Rect(statusX, area.y + headH - LineH(_body), area.xMax - statusX, LineH(_body) + 2f), status, _body);
        }
        else
        {
            var statusH = TextH(status, _body, area.width);
            Label(new Rect(area.x, y, area.width, statusH + 2f), status, _body);
            y += statusH + 4f;
        }

        // A ScrapSplit of default is described as an even split; any other value means the
        // half-and-half split. The discount is appended only when the stat is positive.
        var earn = $"You earn {Plugin.Cfg.ScrapPercent.Value:0.#}% of the money the team makes as bonus {Scrap.Short} "
                 + (Plugin.Cfg.ScrapSplit.Value == default ? "(split evenly)" : "(half split evenly, half by the loot you carry out)") + ". "
                 + (StatValue(Stat.ShopDiscount) > 0f ? $"<color=#ffb21e>Your discount: {StatValue(Stat.ShopDiscount):0}%</color>" : "");
        var earnH = TextH(earn, _small, area.width);
        Label(new Rect(area.x, y, area.width, earnH + 2f), earn, _small);
        y += earnH + 16f;

        var data = _store.Data;
        // Falls back to the first inventory item when the stored uid matches nothing. The resolved
        // uid is written back so later frames and the purchase callbacks use the same item.
        var item = data.FindItem(_svcTarget) ?? (data.inventory.Count > 0 ? data.inventory[0] : null);
        if (item != null) _svcTarget = item.uid;
        var targetText = item == null ? "Target: no gear" : "Target: " + item.name + " (" + Cursed.RarityName(item) + ")";
        var targetRect = new Rect(area.x, y, area.width, BtnH);
        // FindIndex returns -1 when the target is gone, so (-1 + 1) % Count moves to the first
        // item. From the last of 3 items, (2 + 1) % 3 wraps to 0. Clearing _svcLine makes the line
        // picker reselect for the new item.
        Action nextTarget = () =>
        {
            var inv = _store.Data.inventory;
            if (inv.Count == 0) return;
            var at = inv.FindIndex(x => x.uid == _svcTarget);
            _svcTarget = inv[(at + 1) % inv.Count].uid;
            _svcLine = -1;
        };
        // Count is added before the modulo because C# % keeps the sign of a negative left side.
        // From index 0 of 3, (0 - 1 + 3) % 3 = 2, which is the last item.
        Action prevTarget = () =>
        {
            var inv = _store.Data.inventory;
            if (inv.Count == 0) return;
            var at = inv.FindIndex(x => x.uid == _svcTarget);
            _svcTarget = inv[(at - 1 + inv.Count) % inv.Count].uid;
            _svcLine = -1;
        };
        if (Btn(targetRect, targetText, item != null)) nextTarget();
        // Registers prevTarget and nextTarget as this row's backward and forward handlers,
        // alongside the plain button click that always steps forward.
        AdjustHandlers(targetRect, prevTarget, nextTarget, null);
        y += BtnH + 8f;

        if (item != null)
        {
            var lines = new List<int>();
            // Starts at index 1 when the item has a base line, so the base stat is never offered
            // for reroll. Only effects with a real StatIndex count as lines.
            for (var i = item.hasBase ? 1 : 0; i < item.effects.Length; i++)
                if (item.effects[i].StatIndex >= 0) lines.Add(i);
            // Keeps the selection valid after a target change or a reroll: it falls back to the
            // first eligible line, or to -1 when there is none.
            if (!lines.Contains(_svcLine)) _svcLine = lines.Count > 0 ? lines[0] : -1;

            var lineText = _svcLine < 0 ? "Line: none to reroll" : "Line: " + StatInfo.Describe((Stat)item.effects[_svcLine].StatIndex, item.effects[_svcLine].value);
            var lineRect = new Rect(area.x, y, area.width, BtnH);
            // IndexOf is safe here because _svcLine was just forced into lines whenever lines is
            // non-empty.
            Action nextLine = () => { if (lines.Count > 0) _svcLine = lines[(lines.IndexOf(_svcLine) + 1) % lines.Count]; };
            Action prevLine = () => { if (lines.Count > 0) _svcLine = lines[(lines.IndexOf(_svcLine) - 1 + lines.Count) % lines.Count]; };
            if (Btn(lineRect, lineText, lines.Count > 0)) nextLine();
            AdjustHandlers(lineRect, prevLine, nextLine, null);
            y += BtnH + 8f;

            // Local copies let the confirmation callbacks act on the item and line shown when the
            // row was drawn. Reading the _svcLine field instead would pick up any selection change
            // made before the player confirms.
            var gear = item;
            var line = _svcLine;
            // Enabled only when the shop is open, a line is chosen and the craft count is under
            // the cap. The reason given here covers only the craft cap; ShopRow adds the closed
            // and affordability reasons itself.
            y = ShopRow(area, y, "Affix Reroll", "The chosen line rolls a new stat (counts as one of the item's crafts).", ShopX.BasePrice("svc:affix"),
                open && _svcLine >= 0 && item.crafts < Plugin.Cfg.MaxCraftsPerItem.Value,
                () => AskPurchase("REROLL A LINE?",
                    "Reroll " + StatInfo.Describe((Stat)gear.effects[line].StatIndex, gear.effects[line].value) + " on " + gear.name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:affix"))) + "?",
                    () => ServiceAffix(gear, line)),
                item.crafts >= Plugin.Cfg.MaxCraftsPerItem.Value ? "This item has had all its crafts" : "");

            // attuneBoosted limits the boost to once per item uid. The row is disabled once
            // attunement reaches one below GearX.TierAt[2].
            y = ShopRow(area, y, "Attunement Boost", "+20 attunement, once per item per visit, never past Tempered.", ShopX.BasePrice("svc:attune"),
                open && !data.attuneBoosted.Contains(item.uid) && item.attune < GearX.TierAt[2] - 1,
                () => AskPurchase("BOOST ATTUNEMENT?",
                    "+20 attunement on " + gear.name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:attune"))) + "?",
                    () => ServiceAttune(gear)),
                data.attuneBoosted.Contains(item.uid) ? "Already boosted this visit" : item.attune >= GearX.TierAt[2] - 1 ? "Soulbound has to be earned" : "");

            // canParts also requires the Core Shard cost through CanAfford(PartsUpCost). The
            // reason chain checks the same conditions in the same order, so the first failing
            // condition is the one shown.
            var canParts = item.unique == "" && item.rarity < 3 && item.rarityUps < Plugin.Cfg.MaxRarityUpgrades.Value && CanAfford(PartsUpCost);
            y = ShopRow(area, y, "Parts Upgrade", "One rarity up (Epic at most), for Scrap plus 2 Core Shards. Uses the item's rarity upgrade. You have " + PartsShort() + ".", ShopX.BasePrice("svc:partsup"),
                open && canParts,
                () => AskPurchase("UPGRADE WITH PARTS?",
                    "Upgrade " + gear.name + " to " + Gear.Rarity(gear.rarity + 1).name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:partsup"))) + " and 2 Core Shards?",
                    () => ServicePartsUp(gear)),
                item.unique != "" ? "Uniques can't be upgraded"
                : item.rarity >= 3 ? "Already Epic or better"
                : item.rarityUps >= Plugin.Cfg.MaxRarityUpgrades.Value ? "Its rarity upgrade is used"
                : !CanAfford(PartsUpCost) ? "Needs 2 Core Shards" : "");

            Label(new Rect(area.x, y, area.width, LineH(_small) + 2f),
                $"<b>UPGRADE {GearUp.Pips(item)} +{item.up}/{GearUp.Max}</b>  <color=#9a9ca0>{GearUp.NextText(item)}. New lines at +1, +3 and +5 (pick 1 of 3), every line +15% at +2 and +4, a socket at +5.</color>", _small);
            y += LineH(_small) + 4f;
            // DrawUpgradeRow returns the y below its row, and the gap is added on top of that.
            y = DrawUpgradeRow(new Rect(area.x, y, area.width, BtnH), item, open, false) + 8f;
        }

        Label(new Rect(area.x, y, area.width, LineH(_small) + 2f), "Module removal (" + Scrap.Price(Shop.Price(Plugin.Cfg.ModuleRemoveCost.Value)) + ") and whole-item rerolls / upgrades are on the Gear tab's inspect card.", _small);
        y += LineH(_small) + 16f;

        // The price comes from Perks.RerollBase(data), which receives the run data. The row is
        // also disabled while a perk choice is still being applied.
        y = ShopRow(area, y, "Perk Reroll", "Swap your current perk choices for new ones. Each reroll in the same level costs more.", Perks.RerollBase(data),
            open && data.perkPicksPending > 0 && !PerksBusy, BuyPerkReroll,
            data.perkPicksPending <= 0 ? "No perk pick waiting - you get one at class level milestones" : PerksBusy ? "Applying your perk choice..." : "");

        // A respec price of zero or less makes both respec rows usable outside the shop.
        // respecOpen is passed as the open override so that ShopRow does not report the shop as
        // closed.
        var free = Plugin.Cfg.PriceRespec.Value <= 0;
        var respecOpen = open || free;
        y = ShopRow(area, y, "Skill Respec", "Refund every skill point in your current class.", Plugin.Cfg.PriceRespec.Value,
            respecOpen && CurrentProgress != null && CurrentProgress.SpentPoints() > 0 && Plugin.Cfg.AllowRespec.Value, BuyRespecSkills,
            !Plugin.Cfg.AllowRespec.Value ? "Respecs are turned off by the host"
            : CurrentProgress == null ? "Pick a class first"
            : CurrentProgress.SpentPoints() <= 0 ? "No skill points spent yet - nothing to refund" : "",
            respecOpen);
        y = ShopRow(area, y, "Attribute Respec", "Refund every attribute point.", Plugin.Cfg.PriceRespec.Value,
            respecOpen && data.SpentAttributePoints() > 0 && Plugin.Cfg.AllowRespec.Value, BuyRespecAttributes,
            !Plugin.Cfg.AllowRespec.Value ? "Respecs are turned off by the host"
            : data.SpentAttributePoints() <= 0 ? "No attribute points spent yet - nothing to refund" : "",
            respecOpen);

        // Gifting appears only when the host allows it and the session is multiplayer.
        if (Plugin.Cfg.AllowGifting.Value && Game.IsMultiplayer())
        {
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "GIFT " + Scrap.Short.ToUpperInvariant(), null);
            var x = area.x;
            var others = 0;
            foreach (var p in Game.Players())
            {
                if (p == null || p == Game.LocalPlayer()) continue;
                var actor = Game.ActorNumber(p);
                var who = ClassClaims.NameOf(actor);
                // Each teammate gets two fixed-amount buttons. Buttons flow left to right and wrap
                // to a new row when the next one would overrun the area. The first button of a row
                // is always placed, with its width clipped to the area.
                foreach (var amount in new[] { 10, 50 })
                {
                    var text = $"{amount} to {who}";
                    var w = Mathf.Max(196f, TextW("> " + text.ToUpperInvariant(), _btn) + S4);
                    if (x > area.x && x + w > area.xMax) { x = area.x; y += BtnH + 8f; }
                    // The small tolerance stops floating-point rounding from disabling a button
                    // when the balance equals the amount.
                    if (Btn(new Rect(x, y, Mathf.Min(w, area.width), BtnH), text, Scrap.Mine + 1e-06 >= amount)) Net.Gift(actor, amount);
                    x += w + 8f;
                }
                others++;
            }
            if (others == 0) Label(new Rect(area.x, y, area.width, LineH(_small) + 2f), "Nobody else is here.", _small);
            // Moves past the last button row, or past the "nobody" label when no one else is
            // present.
            y += (others == 0 ? LineH(_small) : BtnH) + 16f;
        }

        y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "GAME SHOP UPGRADES", null);
        // ConvertAll maps each affinity key to its display name through Upgrades.Name.
        var fav = Current == null
            ? "Pick a class to see its favourite upgrades."
            : Current.name + " favourites (count double): " + string.Join(", ", Array.ConvertAll<string, string>(Current.affinities, Upgrades.Name));
        var favH = TextH(fav, _body, area.width);
        Label(new Rect(area.x, y, area.width, favH + 2f), fav, _body);
        y += favH + 4f;

        const string howItWorks = "Every upgrade you use also gives mod XP and a small RPG bonus. Upgrades roll a rarity: Rare+ add an attribute point, Epic+ add gear, Legendary adds a perk pick. Pick one up to see exactly what it gives you.";
        var howH = TextH(howItWorks, _small, area.width);
        Label(new Rect(area.x, y, area.width, howH + 2f), howItWorks, _small);
        y += howH + 8f;

        var bonuses = new List<string>();
        // Each bonus effect is scaled by the rank of the upgrade: an effect value of 2 at rank 3
        // is described as 6. Unknown upgrade ids and ranks of zero or below are skipped.
        foreach (var nr in data.upgradeBonus)
        {
            var def = Plugin.Rpg.Upgrade(nr.id);
            if (def == null || nr.rank <= 0) continue;
            var effects = new List<string>();
            foreach (var ef in def.effects)
                if (ef.StatIndex >= 0) effects.Add(StatInfo.Describe((Stat)ef.StatIndex, ef.value * nr.rank));
            bonuses.Add($"{def.name} x{nr.rank}: {string.Join(", ", effects)}");
        }
        var run = bonuses.Count == 0 ? "No upgrade bonuses yet this run." : "<color=#ffb21e>This run:</color> " + string.Join("   |   ", bonuses);
        var runH = TextH(run, _small, area.width);
        Label(new Rect(area.x, y, area.width, runH + 2f), run, _small);
        // Converts the absolute y back into a height relative to the top of the area, including
        // the final gap.
        return y + runH + 8f - area.y;
    }

    /// <summary>
    /// A filled square showing the currency symbol in the currency colour, used beside the wallet.
    /// </summary>
    private void CurrencyBadge(Rect r)
    {
        Fill(r, new Color(0.06f, 0.18f, 0.12f, 0.9f));
        Border(r, Scrap.Color, 2f);
        ShadowLabel(r, Scrap.Symbol, _btn, Scrap.Color, 1f);
    }

    /// <summary>
    /// Prices the row through Shop.Price. When openOverride is null, the shop's real open state is
    /// used. The buy button needs both the caller's enabled flag and enough currency, and a price
    /// of zero or less counts as free and always affordable.
    /// </summary>
    private float ShopRow(Rect area, float y, string name, string desc, int baseK, bool enabled, Action buy, string otherReason = "", bool? openOverride = null)
    {
        var price = Shop.Price(baseK);
        var label = price > 0 ? "Buy " + Scrap.Price(price) : "Free";
        var reason = ShopReason(price, openOverride ?? Shop.OpenNow, otherReason);
        // The reason or the affordability note is appended before measuring, so the row height
        // includes it.
        if (reason != "") desc += "\n<color=#ff9a8a>✖ " + reason + "</color>";
        else if (price > 0) desc += "\n<color=#9fe6c0>✔ You can afford this</color>";

        var btnW = Mathf.Max(200f, TextW("> " + label.ToUpperInvariant(), _btn) + S4);
        // The description column gets whatever width is left after the button, the padding and a
        // 16 px gap.
        var descW = area.width - S4 - btnW - 16f;
        var descH = LineH(_h2) + 4f + TextH(desc, _small, descW);
        // The row is as tall as the taller of the text block and the button, plus the padding. The
        // button is centred vertically within it.
        var rowH = S4 + Mathf.Max(descH, BtnH);
        var row = new Rect(area.x, y, area.width, rowH);
        Box(row, false, false, !enabled);
        ShadowLabel(new Rect(row.x + PadIn, row.y + PadIn, descW, LineH(_h2) + 2f), name.ToUpperInvariant(), _h2, enabled ? TextMain : TextMuted, 2f);
        Label(new Rect(row.x + PadIn, row.y + PadIn + LineH(_h2) + 4f, descW, TextH(desc, _small, descW) + 2f), desc, _small);
        if (Btn(new Rect(row.xMax - PadIn - btnW, row.y + (rowH - BtnH) / 2f, btnW, BtnH), label, enabled && (price <= 0 || Scrap.Mine + 1e-06 >= price)))
            buy();
        return y + rowH + 8f;
    }

    // ---------------------------------------------------------------- hud

    private void BuildRpgHudLines(List<(string, Color)> lines)
    {
        // The caller's list is reused and refilled on every call.
        lines.Clear();

        // The elite scan is throttled to twice a second on scaled game time. Between scans, the
        // cached _eliteLines are reused.
        if (Time.time >= _nextEliteHud)
        {
            _nextEliteHud = Time.time + 0.5f;
            _eliteLines.Clear();
            var me = Game.LocalPlayer();
            if (me != null && Game.InLevel())
            {
                foreach (var e in Game.LivingEnemies())
                {
                    if (!Elites.TryGet(e, out var info)) continue;
                    var dist = Vector3.Distance(e.transform.position, me.transform.position);
                    // Bosses of tier 3 or higher are listed at any distance and inserted at the
                    // front. Lesser elites are appended only within 20 m. When several bosses are
                    // present, the last one found ends up first.
                    if (info.Tier >= 3)
                        _eliteLines.Insert(0, ($"BOSS {Bosses.NameFor(Elites.ViewId(e))}: {Elites.Describe(info.Mods)}{Elements.AffinityText(Elites.ViewId(e), info.Tier)}  {dist:0}m", new Color(1f, 0.78f, 0.25f)));
                    else if (dist <= 20f)
                        _eliteLines.Add(($"{Elites.TierName(info.Tier)}: {Elites.Describe(info.Mods)}{Elements.AffinityText(Elites.ViewId(e), info.Tier)}  {dist:0}m", new Color(1f, 0.5f, 0.3f)));
                }
            }
        }
        // The scan still runs while this setting is off; its lines are just not shown.
        if (Plugin.Cfg.HudEliteLines.Value) lines.AddRange(_eliteLines);

        var held = Game.HeldComponent<ItemUpgrade>();
        if (held == null)
        {
            // Clearing the id ensures that picking up any item, including the same one again,
            // rebuilds its lines at once.
            _heldUpgradeId = int.MinValue;
        }
        else
        {
            var id = Elites.ViewId(held);
            // Rebuilds when the held item changes, or every half second of unscaled time, so a
            // changed time scale does not stall the refresh.
            if (id != _heldUpgradeId || Time.unscaledTime >= _heldUpgradeRefresh)
            {
                _heldUpgradeId = id;
                _heldUpgradeRefresh = Time.unscaledTime + 0.5f;
                _heldUpgradeLines.Clear();
                var key = Upgrades.GuessKey(held);
                // With upgrade rarity turned off, every upgrade is described at rarity 0.
                var rarity = Plugin.Cfg.UpgradeRarity.Value ? Upgrades.Rarity(id) : 0;
                var def = Gear.Rarity(rarity);
                var affinity = Current != null && key != "" && Current.HasAffinity(key);
                // A colour string that fails to parse falls back to white rather than dropping the
                // line.
                if (!ColorUtility.TryParseHtmlString(def.color, out var color)) color = Color.white;
                _heldUpgradeLines.Add((def.name + " " + (key == "" ? "" : Upgrades.Name(key) + " ") + "upgrade" + (affinity ? "  * class affinity" : ""), color));
                foreach (var reward in Upgrades.DescribeReward(key, rarity, Current))
                    _heldUpgradeLines.Add(("  " + reward, new Color(0.9f, 0.9f, 0.9f)));
            }
            lines.AddRange(_heldUpgradeLines);
        }

        var valuable = Game.HeldValuable();
        // Unlike the upgrade line, a valuable whose rarity colour fails to parse gets no line at
        // all.
        if (valuable != null && Plugin.Cfg.ValuableRarity.Value)
        {
            var rarityDef = Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(valuable)));
            if (ColorUtility.TryParseHtmlString(rarityDef.color, out var color))
                lines.Add(($"Holding: {rarityDef.name} valuable  ${Game.Get<float>(valuable, "dollarValueCurrent", 0f):N0}", color));
        }

        // Uppercasing happens last and writes new tuples into lines, so the cached elite and
        // upgrade lists stay in their original case.
        for (var i = 0; i < lines.Count; i++)
            lines[i] = (lines[i].Item1.ToUpperInvariant(), lines[i].Item2);
    }

    // ---------------------------------------------------------------- depth

    private void DepthLevelStart()
    {
        // Resets every per-level counter. Setting _depthHudFor to int.MinValue forces DepthHudLine
        // to recompute on its next call.
        _repoElites = 0;
        _savesThisLevel = 0;
        _debtDeaths = 0;
        _bossAlive = false;
        _alone = false;
        _statsDirty = true;
        _depthHud = "";
        _depthHudFor = int.MinValue;

        // The map modifier rolled for this level, announced with a banner and a popup.
        if (Game.InLevel() && RunDepth.HasMods)
        {
            var line = RunDepth.ModsLine();
            Banner("MAP MODIFIER: " + line.ToUpperInvariant(), new Color(1f, 0.6f, 0.25f), 6f);
            Notify(PopupKind.Other, "Map modifier: " + line, new Color(1f, 0.6f, 0.25f), "mapmod");
        }
    }

    // Counts a death save for the save-armor gear effect, up to three per level.
    private void OnDeathSaveUsed()
    {
        // Only counts while the save-armor effect is equipped, and stops at three. _statsDirty is
        // set so the armor bonus can be reapplied.
        if (_stats.Custom("gear.save_armor") > 0f && _savesThisLevel < 3) { _savesThisLevel++; _statsDirty = true; }
    }

    // A dead player counts as a debt holder for the rest of the level.
    private void OnTeammateDied()
    {
        // Capped at three deaths. DebtXpMult reads this counter directly, so no stat rebuild is
        // flagged here.
        if (Game.InLevel()) _debtDeaths = Mathf.Min(3, _debtDeaths + 1);
    }

    // An elite dying near you stacks the repo-luck gear effect, up to five per level.
    private void OnEliteDiedNear()
    {
        if (_stats.Custom("gear.repo_luck") > 0f && _repoElites < 5) { _repoElites++; _statsDirty = true; }
    }

    /// <summary>
    /// With 2 deaths and a debt_xp value of 10, the result is 1 + 2 * 10 / 100 = 1.2. A negative
    /// custom value is clamped to 0, which gives 1.
    /// </summary>
    private float DebtXpMult => _debtDeaths <= 0 ? 1f : 1f + _debtDeaths * Mathf.Max(0f, _stats.Custom("gear.debt_xp")) / 100f;

    // Per-level extras from map modifiers and gear effects that lean on run state.
    private void ApplyDepthExtras()
    {
        // Outside a level, nothing is added, so every depth bonus disappears in the lobby and the
        // shop.
        if (!Game.InLevel()) return;

        // Map modifier stamina drain, signed percent.
        var mod = RunDepth.StaminaDrainPct;
        if (mod != 0f) _stats.AddPerm(Stat.StaminaDrain, mod);

        var hunter = _stats.Custom("gear.boss_hunter");
        if (hunter > 0f && _bossAlive) _stats.AddPerm(Stat.WeaponDamage, hunter);

        var luck = _stats.Custom("gear.repo_luck");
        // Adds luck once per nearby elite, up to five: with luck 2 and 3 elites, that is +6
        // GearLuck.
        if (luck > 0f && _repoElites > 0) _stats.AddPerm(Stat.GearLuck, luck * Mathf.Min(5, _repoElites));

        var lone = _stats.Custom("gear.lone_speed");
        if (lone > 0f && _alone) { _stats.AddPerm(Stat.MoveSpeed, lone); _stats.AddPerm(Stat.SprintSpeed, lone); }

        var save = _stats.Custom("gear.save_armor");
        // Damage taken is lowered per save, up to three saves: with save 4 and 2 saves, that is
        // -8.
        if (save > 0f && _savesThisLevel > 0) _stats.AddPerm(Stat.DamageTaken, -save * Mathf.Min(3, _savesThisLevel));

        var danger = _stats.Custom("gear.danger_scrap");
        if (danger > 0f && RunDepth.HasMods) _stats.AddPerm(Stat.ScrapBonus, danger);
    }

    // Runs every half second: the boss / alone checks only matter when someone carries a gear effect
    // that reads them, so they are skipped otherwise.
    private void TickDepth()
    {
        // Throttled on unscaled time to twice a second.
        if (Time.unscaledTime < _depthTickAt) return;
        _depthTickAt = Time.unscaledTime + 0.5f;

        // Announcements run before the in-level check, because they only fire in the lobby or the
        // shop.
        AnnounceUnlocks();

        if (!Game.InLevel()) return;

        var needBoss = _stats.Custom("gear.boss_hunter") > 0f;
        var boss = false;
        if (needBoss)
            foreach (var e in Game.LivingEnemies())
                if (Elites.TryGet(e, out var info) && info.Tier >= 3) { boss = true; break; }

        var needAlone = _stats.Custom("gear.lone_speed") > 0f;
        var alone = false;
        if (needAlone)
        {
            var me = Game.LocalPlayer();
            if (me != null && Game.IsAlive(me))
            {
                alone = true;
                foreach (var p in Game.Players())
                    if (p != null && p != me && Game.IsAlive(p) && (p.transform.position - me.transform.position).sqrMagnitude < 225f) { alone = false; break; }
            }
        }

        // _statsDirty is set only when one of the flags actually changes.
        if (boss != _bossAlive || alone != _alone) { _bossAlive = boss; _alone = alone; _statsDirty = true; }
    }

    // A banner and a popup the first time something new opens up at this depth, shown once per level index
    // while in the lobby or the shop.
    private void AnnounceUnlocks()
    {
        if (!RunDepth.Enabled || (!Game.InLobby() && !Game.InShopLevel()) || !RunReady) return;
        var idx = RunInfo.LevelIndex;
        // _announcedFor makes each level index announce once, even though this check runs every
        // tick.
        if (idx == _announcedFor) return;
        _announcedFor = idx;

        var opening = RunDepth.OpeningAt(idx);
        if (opening.Count == 0) return;

        var names = new List<string>();
        foreach (var u in opening) names.Add(u.name);
        var line = "New deeper in the run: " + string.Join(" · ", names);
        Banner("NEW: " + string.Join(" · ", names).ToUpperInvariant(), new Color(1f, 0.82f, 0.35f), 6f);
        Notify(PopupKind.Other, line + " (the Guide has the details)", new Color(1f, 0.82f, 0.35f), "unlocks");
        MenuSound(UiSound.Confirm);
        Plugin.Log.LogInfo($"[depth] unlocked at {idx} levels cleared: {string.Join(", ", names)}.");
    }

    // The HUD line for the current or upcoming level's map modifiers. Cached on the level it was computed for,
    // so the HUD rebuild stays cheap.
    public string DepthHudLine()
    {
        // The level index is doubled, and 1 is added while in a level, so the same index caches
        // the shop or lobby text and the in-level text separately. Index 4 gives key 8 in the shop
        // and key 9 in the level.
        var key = RunInfo.LevelIndex * 2 + (Game.InLevel() ? 1 : 0);
        if (key == _depthHudFor) return _depthHud;
        _depthHudFor = key;
        _depthHud = "";
        // Outside the level, the lobby and the shop, an empty line is cached and returned.
        if (!RunDepth.HasMods || (!Game.InLevel() && !Game.InLobby() && !Game.InShopLevel())) return _depthHud;
        // Every stacked modifier is listed, not just the one on top.
        var names = new List<string>();
        foreach (var m in RunDepth.LevelMods) names.Add(m.name);
        _depthHud = (Game.InLevel() ? "MAP MODIFIER: " : "NEXT LEVEL: ") + string.Join(" + ", names);
        return _depthHud;
    }

    // A milestone class switch in the shop after a milestone level: the new class starts at SwitchShare percent of the
    // current class's level, never lower than what it already has. A free re-pick takes precedence and reports milestone -1.
    private bool MilestoneSwitch(ClassDef target, out int toLevel, out int milestone)
    {
        toLevel = 0;
        milestone = 0;
        // A successful re-pick returns at once, before any of the milestone checks.
        if (RepickSwitch(target, out toLevel)) { milestone = -1; return true; }
        if (!Plugin.Cfg.SwitchAtMilestones.Value || Current == null || CurrentProgress == null || target == Current) return false;
        // Requires being in the shop and that the level just cleared, LevelIndex - 1, is a
        // milestone level.
        if (!Game.InShopLevel() || RunInfo.LevelIndex <= 0 || !RunShape.IsMilestoneLevel(RunInfo.LevelIndex - 1)) return false;
        // Integer division: with Every at 3 and a LevelIndex of 6, this is milestone 2.
        milestone = RunInfo.LevelIndex / RunShape.Every;
        // The stored switchMilestone allows only one switch per milestone.
        if (_store.Data.switchMilestone >= milestone) return false;
        var prior = _store.Data.classes.Find(x => x.classId == target.id);
        // The share is clamped to 0–100 percent, and the result to between 1 and MaxLevel. A Lv 20
        // class at 50 percent gives Lv 10, and a share of 0 still gives Lv 1.
        var toStart = Mathf.Min(Leveling.MaxLevel, Mathf.Max(1, Mathf.RoundToInt(CurrentProgress.level * Mathf.Clamp(Plugin.Cfg.SwitchShare.Value, 0f, 100f) / 100f)));
        if (prior != null && prior.level >= toStart) return false;            // never a downgrade
        toLevel = toStart;
        return true;
    }

    // Only mention the switch when it actually applies.
    private string MilestoneSwitchText(ClassDef target)
    {
        // Runs the full MilestoneSwitch check, so the text appears only when the switch would
        // actually be granted.
        if (!MilestoneSwitch(target, out var toLevel, out var milestone) || Current == null || CurrentProgress == null) return "";
        if (milestone < 0)
            return "\n\n" + $"<color=#ffd75a><b>FREE RE-PICK</b></color>: your class was replaced in this version, so {target.name} starts at <b>Lv {toLevel}</b>. "
                 + $"You get its skill points to spend in its trees. Your {Current.name} stays at Lv {CurrentProgress.level} on the bench. Once only.";
        // The attribute points shown as refunded come from Leveling.EarnedAttributePoints for the
        // current run data.
        var attr = Leveling.EarnedAttributePoints(null, _store.Data);
        return "\n\n" + $"<color=#ffd75a><b>MILESTONE {milestone} SWITCH</b></color>: {target.name} starts at <b>Lv {toLevel}</b> "
             + $"({Plugin.Cfg.SwitchShare.Value:0}% of your {Current.name} Lv {CurrentProgress.level}). You get its skill points to spend in the new trees, "
             + $"and your attribute points are refunded ({attr} to spend). Your {Current.name} stays at Lv {CurrentProgress.level} on the bench. "
             + "XP toward the next level isn't carried over. Once per milestone.";
    }
}
