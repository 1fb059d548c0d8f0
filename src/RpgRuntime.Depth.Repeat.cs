/*
 * Draws the Scrap shop tab and builds the in-level HUD lines for one partial of the runtime
 * MonoBehaviour. It also tracks per-level "depth" state and decides whether a milestone class
 * switch is on offer. The shop tab is laid out top-down with a running y cursor, and ShopRow draws
 * each purchasable row and returns the next y. The depth fields are reset in DepthLevelStart,
 * bumped by the On* event handlers, and refreshed by TickDepth every half second. _statsDirty is
 * set whenever one of them changes, and ApplyDepthExtras reads the same fields to add permanent
 * stat bonuses. DepthHudLine and the elite and held-item HUD lines are cached and refreshed on
 * change or on a half-second timer, because they are polled often.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---- Scrap tab ----
        private float DrawShopContent(Rect area)
        {
            // Read once, then used for the header note and to enable the service rows; ShopRow
            // rechecks Shop.OpenNow itself unless it is given an override.
            bool open = Shop.OpenNow;

            float hdrH = LineH(_h2);
            // The badge is at least 28 px and 7% wider than tall, so it stays a readable coin even
            // when the header font is small.
            float badge = Mathf.Max(28f, hdrH);
            // (hdrH - badge) / 2 centres the badge on the header line and goes negative when the
            // badge is taller: hdrH 24 and badge 28 give -2, plus the 2 px nudge, so y = area.y.
            CurrencyBadge(new Rect(area.x, area.y + (hdrH - badge) / 2f + 2f, badge * 1.07f, badge));
            string big = Scrap.Name.ToUpperInvariant() + "  " + Scrap.Format(Scrap.Mine);
            float bigX = area.x + badge * 1.07f + 8f;
            float bigW = TextW(big, _h2);
            ShadowLabel(new Rect(bigX, area.y, bigW + 4f, hdrH + 2f), big, _h2, Scrap.Color, 2f);

            string note = open ? "<color=#73ff66>SHOP OPEN</color> - paid with your own " + Scrap.Short + ". The team's money is never touched."
                               : "<color=#9a9ca0>SHOP CLOSED</color> - open while you're in the shop between levels.";
            float after = bigX + bigW + 16f;
            float ny = area.y + hdrH + 4f;
            // The open/closed note sits to the right of the balance when it fits on the header
            // line. Otherwise it wraps below at full width and pushes ny down by its height.
            if (after + TextW(note, _body) <= area.xMax)
                Label(new Rect(after, area.y + hdrH - LineH(_body), area.xMax - after, LineH(_body) + 2f), note, _body);
            else { float h = TextH(note, _body, area.width); Label(new Rect(area.x, ny, area.width, h + 2f), note, _body); ny += h + 4f; }
            // A ScrapSplit of 0 gives the even-split wording and any other value the half-and-half
            // wording. The discount clause is appended only when the stat is positive.
            string pct = string.Format("You earn {0:0.#}% of the money the team makes as bonus {1} ", Plugin.Cfg.ScrapPercent.Value, Scrap.Short)
                         + ((int)Plugin.Cfg.ScrapSplit.Value == 0 ? "(split evenly)" : "(half split evenly, half by the loot you carry out)") + ". "
                         + (StatValue(Stat.ShopDiscount) > 0f ? string.Format("<color=#ffb21e>Your discount: {0:0}%</color>", StatValue(Stat.ShopDiscount)) : "");
            float ph = TextH(pct, _small, area.width);
            Label(new Rect(area.x, ny, area.width, ph + 2f), pct, _small);
            // y is the layout cursor from here on; every section below draws at y and advances it,
            // and the final value becomes the returned height.
            float y = ny + ph + 16f;

            // affix/boost/upgrade service target
            var shop = _store.Data;
            // The service target is kept as a uid. If it no longer matches an item (sold, or never
            // set), the first inventory item is used, and its uid is written back so the choice
            // sticks. An empty inventory yields null.
            var svcItem = shop.FindItem(_svcTarget) ?? (shop.inventory.Count > 0 ? shop.inventory[0] : null);
            if (svcItem != null) _svcTarget = svcItem.uid;
            string svcLabel = svcItem == null ? "Target: no gear" : "Target: " + svcItem.name + " (" + Cursed.RarityName(svcItem) + ")";
            var rArea = new Rect(area.x, y, area.width, BtnH);
            // Cycles forward with wrap-around. A stale target gives FindIndex -1, so it lands on
            // index 0. Clearing _svcLine to -1 makes the line chooser below pick a valid line for
            // the new item.
            System.Action svcNext = () => { var inv = _store.Data.inventory; if (inv.Count == 0) return;
                int k = inv.FindIndex(x => x.uid == _svcTarget); _svcTarget = inv[(k + 1) % inv.Count].uid; _svcLine = -1; };
            // Backward cycle: adding inv.Count keeps the modulo non-negative, e.g. k = 0 with 3
            // items gives index 2.
            System.Action svcPrev = () => { var inv = _store.Data.inventory; if (inv.Count == 0) return;
                int k = inv.FindIndex(x => x.uid == _svcTarget); _svcTarget = inv[(k - 1 + inv.Count) % inv.Count].uid; _svcLine = -1; };
            // A click steps forward, and AdjustHandlers receives both directions for the same
            // rect.
            if (Btn(rArea, svcLabel, svcItem != null)) svcNext();
            AdjustHandlers(rArea, svcPrev, svcNext);
            y += BtnH + 8f;

            if (svcItem != null)
            {
                var lines = new List<int>();
                // When the item has a base line, effect 0 is skipped so it can never be rerolled.
                // Only effects that map to a stat (StatIndex >= 0) are offered.
                for (int i2 = svcItem.hasBase ? 1 : 0; i2 < svcItem.effects.Length; i2++)
                    if (svcItem.effects[i2].StatIndex >= 0) lines.Add(i2);
                // Keeps _svcLine pointing at a rerollable line: after a target change (-1) or a
                // stale index it falls back to the first candidate, or to -1 if there are none.
                if (!lines.Contains(_svcLine)) _svcLine = lines.Count > 0 ? lines[0] : -1;
                string lineLabel = _svcLine < 0 ? "Line: none to reroll"
                    : "Line: " + StatInfo.Describe((Stat)svcItem.effects[_svcLine].StatIndex, svcItem.effects[_svcLine].value);
                var lArea = new Rect(area.x, y, area.width, BtnH);
                System.Action lNext = () => { if (lines.Count > 0) _svcLine = lines[(lines.IndexOf(_svcLine) + 1) % lines.Count]; };
                System.Action lPrev = () => { if (lines.Count > 0) _svcLine = lines[(lines.IndexOf(_svcLine) - 1 + lines.Count) % lines.Count]; };
                if (Btn(lArea, lineLabel, lines.Count > 0)) lNext();
                AdjustHandlers(lArea, lPrev, lNext);
                y += BtnH + 8f;

                // Locals are captured instead of the fields, so the confirm callback rerolls the
                // item and line that were shown even if the _svcTarget or _svcLine fields change
                // before confirmation.
                var svc = svcItem; int line = _svcLine;
                // Enabled only while the shop is open, a rerollable line is selected and the
                // item's crafts are below MaxCraftsPerItem. Only the exhausted-crafts case gets
                // its own reason text.
                y = ShopRow(area, y, "Affix Reroll", "The chosen line rolls a new stat (counts as one of the item's crafts).", ShopX.BasePrice("svc:affix"), open && _svcLine >= 0 && svcItem.crafts < Plugin.Cfg.MaxCraftsPerItem.Value,
                    () => AskPurchase("REROLL A LINE?", "Reroll " + StatInfo.Describe((Stat)svc.effects[line].StatIndex, svc.effects[line].value)
                        + " on " + svc.name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:affix"))) + "?", () => ServiceAffix(svc, line)),
                    svcItem.crafts >= Plugin.Cfg.MaxCraftsPerItem.Value ? "This item has had all its crafts" : "");
                // attuneBoosted records items already boosted, which limits the boost to once per
                // item. The row is also disabled once attunement reaches GearX.TierAt[2] - 1.
                y = ShopRow(area, y, "Attunement Boost", "+20 attunement, once per item per visit, never past Tempered.", ShopX.BasePrice("svc:attune"), open && !shop.attuneBoosted.Contains(svcItem.uid) && svcItem.attune < GearX.TierAt[2] - 1,
                    () => AskPurchase("BOOST ATTUNEMENT?", "+20 attunement on " + svc.name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:attune"))) + "?", () => ServiceAttune(svc)),
                    shop.attuneBoosted.Contains(svcItem.uid) ? "Already boosted this visit" : (svcItem.attune >= GearX.TierAt[2] - 1 ? "Soulbound has to be earned" : ""));
                // The item must not be unique (empty unique string), must be below rarity 3, must
                // have rarity upgrades left and PartsUpCost must be affordable. The reason chain
                // below reports the first failing check in this same order.
                bool upOk = svcItem.unique == "" && svcItem.rarity < 3 && svcItem.rarityUps < Plugin.Cfg.MaxRarityUpgrades.Value && CanAfford(PartsUpCost);
                // The confirmation names the next rarity via Gear.Rarity(svc.rarity + 1), which
                // upOk keeps at most 3.
                y = ShopRow(area, y, "Parts Upgrade", "One rarity up (Epic at most), for Scrap plus 2 Core Shards. Uses the item's rarity upgrade. You have " + PartsShort() + ".", ShopX.BasePrice("svc:partsup"), open && upOk,
                    () => AskPurchase("UPGRADE WITH PARTS?", "Upgrade " + svc.name + " to " + Gear.Rarity(svc.rarity + 1).name + " for " + Scrap.Price(Shop.Price(ShopX.BasePrice("svc:partsup"))) + " and 2 Core Shards?", () => ServicePartsUp(svc)),
                    svcItem.unique != "" ? "Uniques can't be upgraded" : svcItem.rarity >= 3 ? "Already Epic or better" : svcItem.rarityUps >= Plugin.Cfg.MaxRarityUpgrades.Value ? "Its rarity upgrade is used" : !CanAfford(PartsUpCost) ? "Needs 2 Core Shards" : "");
                // Shows the item's current upgrade level out of GearUp.Max, with its pips and the
                // next-step text; the actual upgrade button is drawn by DrawUpgradeRow below.
                Label(new Rect(area.x, y, area.width, LineH(_small) + 2f), string.Format("<b>UPGRADE {0} +{1}/{2}</b>  <color=#9a9ca0>{3}. New lines at +1, +3 and +5 (pick 1 of 3), every line +15% at +2 and +4, a socket at +5.</color>",
                    GearUp.Pips(svcItem), svcItem.up, GearUp.Max, GearUp.NextText(svcItem)), _small);
                y += LineH(_small) + 4f;
                // DrawUpgradeRow returns the y below what it drew, so the cursor continues from
                // there.
                y = DrawUpgradeRow(new Rect(area.x, y, area.width, BtnH), svcItem, open, false) + 8f;
            }

            // Informational only: the module removal price is shown through Shop.Price but nothing
            // is sold here.
            Label(new Rect(area.x, y, area.width, LineH(_small) + 2f), "Module removal (" + Scrap.Price(Shop.Price(Plugin.Cfg.ModuleRemoveCost.Value))
                + ") and whole-item rerolls / upgrades are on the Gear tab's inspect card.", _small);
            y += LineH(_small) + 16f;

            // player services
            y = ShopRow(area, y, "Perk Reroll", "Swap your current perk choices for new ones. Each reroll in the same level costs more.",
                Perks.RerollBase(shop), open && shop.perkPicksPending > 0 && !PerksBusy, BuyPerkReroll,
                shop.perkPicksPending <= 0 ? "No perk pick waiting - you get one at class level milestones" : (PerksBusy ? "Applying your perk choice..." : ""));
            // A respec price of 0 or less makes respecs free. The respec rows then pass an open
            // override so they work even while the shop is closed.
            bool respecFree = Plugin.Cfg.PriceRespec.Value <= 0;
            y = ShopRow(area, y, "Skill Respec", "Refund every skill point in your current class.", Plugin.Cfg.PriceRespec.Value,
                (open || respecFree) && CurrentProgress != null && CurrentProgress.SpentPoints() > 0 && Plugin.Cfg.AllowRespec.Value, BuyRespecSkills,
                !Plugin.Cfg.AllowRespec.Value ? "Respecs are turned off by the host" : CurrentProgress == null ? "Pick a class first" : CurrentProgress.SpentPoints() <= 0 ? "No skill points spent yet - nothing to refund" : "", open || respecFree);
            y = ShopRow(area, y, "Attribute Respec", "Refund every attribute point.", Plugin.Cfg.PriceRespec.Value,
                (open || respecFree) && shop.SpentAttributePoints() > 0 && Plugin.Cfg.AllowRespec.Value, BuyRespecAttributes,
                !Plugin.Cfg.AllowRespec.Value ? "Respecs are turned off by the host" : shop.SpentAttributePoints() <= 0 ? "No attribute points spent yet - nothing to refund" : "", open || respecFree);

            // The gifting section appears only when the host allows gifting and the session is
            // multiplayer.
            if (Plugin.Cfg.AllowGifting.Value && Game.IsMultiplayer())
            {
                y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "GIFT " + Scrap.Short.ToUpperInvariant());
                // gx is a horizontal cursor. Buttons flow left to right, and shown counts the
                // other players listed.
                float gx = area.x; int shown = 0;
                foreach (var p in Game.Players())
                {
                    // Null entries and the local player are skipped, so nobody can gift to
                    // themselves.
                    if (p == null || p == Game.LocalPlayer()) continue;
                    int actor = Game.ActorNumber(p);
                    string who = ClassClaims.NameOf(actor);
                    // Each other player gets two fixed gift buttons, 10 and 50.
                    foreach (int amt in new[] { 10, 50 })
                    {
                        string lab = string.Format("{0} to {1}", amt, who);
                        float bw = Mathf.Max(196f, TextW("> " + lab.ToUpperInvariant(), _btn) + 24f);
                        // The row wraps only when the button is not already at the row start. A
                        // button wider than the area is still placed and clamped to the area width
                        // below.
                        if (gx > area.x && gx + bw > area.xMax) { gx = area.x; y += BtnH + 8f; }
                        // The 1e-6 tolerance lets a balance that is exactly the amount, give or
                        // take float rounding, still enable the button.
                        if (Btn(new Rect(gx, y, Mathf.Min(bw, area.width), BtnH), lab, Scrap.Mine + 1e-6 >= amt)) Net.Gift(actor, amt);
                        gx += bw + 8f;
                    }
                    shown++;
                }
                if (shown == 0) Label(new Rect(area.x, y, area.width, LineH(_small) + 2f), "Nobody else is here.", _small);
                // Adds the height of the last button row, or of the "Nobody else" label when no
                // one was listed.
                y += (shown == 0 ? LineH(_small) : BtnH) + 16f;
            }

            // race upgrades: show this run's class favourites, and the bonus so far
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "GAME SHOP UPGRADES");
            // The class's affinity keys are turned into display names through Upgrades.Name.
            string fav = Current == null ? "Pick a class to see its favourite upgrades."
                : Current.name + " favourites (count double): " + string.Join(", ", Array.ConvertAll(Current.affinities, Upgrades.Name));
            float favH = TextH(fav, _body, area.width);
            Label(new Rect(area.x, y, area.width, favH + 2f), fav, _body);
            y += favH + 4f;
            string how = "Every upgrade you use also gives mod XP and a small RPG bonus. Upgrades roll a rarity: Rare+ add an attribute point, Epic+ add gear, Legendary adds a perk pick. Pick one up to see exactly what it gives you.";
            float howH = TextH(how, _small, area.width);
            Label(new Rect(area.x, y, area.width, howH + 2f), how, _small);
            y += howH + 8f;
            var bonusParts = new List<string>();
            // Entries with an unknown upgrade id or a rank of 0 or less are skipped. Each stat
            // effect is scaled by rank, e.g. a value of 2 at rank 3 is described as 6.
            foreach (var nr in shop.upgradeBonus)
            {
                var u = Plugin.Rpg.Upgrade(nr.id);
                if (u == null || nr.rank <= 0) continue;
                var eff = new List<string>();
                foreach (var e in u.effects) if (e.StatIndex >= 0) eff.Add(StatInfo.Describe((Stat)e.StatIndex, e.value * nr.rank));
                bonusParts.Add(u.name + " x" + nr.rank + ": " + string.Join(", ", eff));
            }
            string bonusLine = bonusParts.Count == 0 ? "No upgrade bonuses yet this run." : "<color=#ffb21e>This run:</color> " + string.Join("   |   ", bonusParts);
            float bh = TextH(bonusLine, _small, area.width);
            Label(new Rect(area.x, y, area.width, bh + 2f), bonusLine, _small);
            // Returns the content height relative to the area's top, not an absolute y.
            return (y + bh + 8f - area.y);
        }

        /// <summary>
        /// Draws a translucent dark-green fill, a 2 px Scrap-coloured border and the currency
        /// symbol in the Scrap colour over it.
        /// </summary>
        private void CurrencyBadge(Rect r)
        {
            // A coin you can read at a glance, pinned at the top of the shop.
            Fill(r, new Color(0.06f, 0.18f, 0.12f, 0.9f));
            Border(r, Scrap.Color, 2f);
            ShadowLabel(r, Scrap.Symbol, _btn, Scrap.Color, 1f);
        }

        /// <summary>
        /// Draws one boxed shop row with its name, description, status line and buy button, and
        /// returns the y just below it plus 8 px spacing. The buy callback runs only on a click of
        /// an enabled, affordable button.
        /// </summary>
        private float ShopRow(Rect area, float y, string name, string desc, int baseK, bool enabled, Action buy,
                              string otherReason = "", bool? openOverride = null)
        {
            // baseK is a base price passed through Shop.Price, which is also what the confirm
            // dialogs quote. A resulting price of 0 or less is labelled Free.
            int price = Shop.Price(baseK);
            string tag = price > 0 ? "Buy " + Scrap.Price(price) : "Free";
            // openOverride replaces the shop-open state for this row; the respec rows pass true
            // when respecs are free.
            string reason = ShopReason(price, openOverride ?? Shop.OpenNow, otherReason);
            // A non-empty reason is appended in red. Otherwise a priced row gets a green
            // affordability line, and a free row gets no extra line.
            if (reason != "") desc = desc + "\n<color=#ff9a8a>✖ " + reason + "</color>";
            else if (price > 0) desc += "\n<color=#9fe6c0>✔ You can afford this</color>";
            // The button is at least 200 px wide, and the text column gets the remaining width
            // minus padding and a 16 px gap.
            float bw = Mathf.Max(200f, TextW("> " + tag.ToUpperInvariant(), _btn) + PadIn * 2f);
            float innerW = area.width - PadIn * 2f - bw - 16f;
            // The row is as tall as the larger of the title-plus-description stack and the button,
            // plus padding on both sides.
            float h = PadIn * 2f + Mathf.Max(LineH(_h2) + 4f + TextH(desc, _small, innerW), BtnH);
            Rect r = new Rect(area.x, y, area.width, h);
            Box(r, false, false, !enabled);
            ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, innerW, LineH(_h2) + 2f), name.ToUpperInvariant(), _h2, enabled ? TextMain : TextMuted, 2f);
            Label(new Rect(r.x + PadIn, r.y + PadIn + LineH(_h2) + 4f, innerW, TextH(desc, _small, innerW) + 2f), desc, _small);
            // Even an enabled row keeps its button disabled until the balance covers the price,
            // using the same 1e-6 tolerance as gifting.
            if (Btn(new Rect(r.xMax - PadIn - bw, r.y + (h - BtnH) / 2f, bw, BtnH), tag, enabled && (price <= 0 || Scrap.Mine + 1e-6 >= price))) buy();
            return y + h + 8f;
        }

        // ---- HUD ----
        private void BuildRpgHudLines(List<(string, Color)> lines)
        {
            // The caller's list is cleared and refilled on every call; the cached sections are
            // re-added each time.
            lines.Clear();
            // The enemy scan is throttled to twice a second, and _eliteLines holds the result
            // between scans.
            if (Time.time >= _nextEliteHud)
            {
                _nextEliteHud = Time.time + 0.5f;
                _eliteLines.Clear();
                var me = Game.LocalPlayer();
                if (me != null && Game.InLevel())
                {
                    foreach (var e in Game.LivingEnemies())
                        if (Elites.TryGet(e, out var info))
                        {
                            float d = Vector3.Distance(e.transform.position, me.transform.position);
                            // Bosses (tier 3 and up) are listed at any distance and inserted at
                            // the front. Other elites are appended only within 20 m.
                            if (info.Tier >= 3) _eliteLines.Insert(0, (string.Format("BOSS {0}: {1}{2}  {3:0}m", Bosses.NameFor(Elites.ViewId(e)), Elites.Describe(info.Mods), Elements.AffinityText(Elites.ViewId(e), info.Tier), d), new Color(1f, 0.78f, 0.25f)));
                            else if (d <= 20f) _eliteLines.Add((string.Format("{0}: {1}{2}  {3:0}m", Elites.TierName(info.Tier), Elites.Describe(info.Mods), Elements.AffinityText(Elites.ViewId(e), info.Tier), d), new Color(1f, 0.5f, 0.3f)));
                        }
                }
            }
            lines.AddRange(_eliteLines);

            var held = Game.HeldComponent<ItemUpgrade>();
            // int.MinValue marks "nothing held", so the next pickup always differs from the cached
            // id and rebuilds at once.
            if (held == null) _heldUpgradeId = int.MinValue;
            else
            {
                int id = Elites.ViewId(held);
                // The rarity honestly isn't known yet when the localised tag appears some
                // frames later; re-check this every half second until it is.
                if (id != _heldUpgradeId || Time.unscaledTime >= _heldUpgradeRefresh)
                {
                    _heldUpgradeId = id;
                    _heldUpgradeRefresh = Time.unscaledTime + 0.5f;
                    _heldUpgradeLines.Clear();
                    string key = Upgrades.GuessKey(held);
                    // With upgrade rarity turned off in config, rarity 0 is used for both the
                    // label and the reward description.
                    int rw = Plugin.Cfg.UpgradeRarity.Value ? Upgrades.Rarity(id) : 0;
                    var rw2 = Gear.Rarity(rw);
                    // The affinity mark needs both a current class and a recognised key; an empty
                    // key never counts.
                    bool fav = Current != null && key != "" && Current.HasAffinity(key);
                    // An unparseable rarity colour falls back to white.
                    if (!ColorUtility.TryParseHtmlString(rw2.color, out Color wcol)) wcol = Color.white;
                    _heldUpgradeLines.Add((rw2.name + " " + (key == "" ? "" : Upgrades.Name(key) + " ") + "upgrade" + (fav ? "  * class affinity" : ""), wcol));
                    foreach (var t in Upgrades.DescribeReward(key, rw, Current))
                        _heldUpgradeLines.Add(("  " + t, new Color(0.9f, 0.9f, 0.9f)));
                }
                lines.AddRange(_heldUpgradeLines);
            }

            var held2 = Game.HeldValuable();
            // The valuable line is added only with the ValuableRarity option on. It is dropped
            // entirely if the rarity colour fails to parse.
            if (held2 != null && Plugin.Cfg.ValuableRarity.Value)
            {
                var rw = Gear.Rarity(Gear.ValuableRarity(Elites.ViewId(held2)));
                if (ColorUtility.TryParseHtmlString(rw.color, out Color col))
                    lines.Add((string.Format("Holding: {0} valuable  ${1:N0}", rw.name, Game.Get<float>(held2, "dollarValueCurrent", 0f)), col));
            }

            // The HUD is all caps, like everything else here.
            for (int i = 0; i < lines.Count; i++) lines[i] = (lines[i].Item1.ToUpperInvariant(), lines[i].Item2);
        }

        private void DepthLevelStart()
        {
            // Every per-level counter and flag starts from zero, and _statsDirty makes their
            // bonuses be reapplied from the cleared state.
            _repoElites = 0;
            _savesThisLevel = 0;
            _debtDeaths = 0;
            _bossAlive = false;
            _alone = false;
            _statsDirty = true;
            // Resetting _depthHudFor to int.MinValue invalidates the DepthHudLine cache, so the
            // next poll rebuilds it.
            _depthHud = ""; _depthHudFor = int.MinValue;
            if (Game.InLevel() && RunDepth.HasMods)
            {
                string line = RunDepth.ModsLine();
                Banner("MAP MODIFIER: " + line.ToUpperInvariant(), new Color(1f, 0.6f, 0.25f), 6f);
                Notify(PopupKind.Other, "Map modifier: " + line, new Color(1f, 0.6f, 0.25f), "mapmod");
            }
        }

        private void OnDeathSaveUsed()
        {
            // Counted only while gear provides save_armor, and capped at 3 per level, the same cap
            // ApplyDepthExtras applies.
            if (_stats.Custom("gear.save_armor") > 0f && _savesThisLevel < 3) { _savesThisLevel++; _statsDirty = true; }
        }

        private void OnTeammateDied()
        {
            if (!Game.InLevel()) return;
            // Capped at 3. No _statsDirty here, because DebtXpMult reads the counter live.
            _debtDeaths = Mathf.Min(3, _debtDeaths + 1);
        }

        private void OnEliteDiedNear()
        {
            // Counted only with repo_luck gear, capped at 5 per level to match ApplyDepthExtras.
            if (_stats.Custom("gear.repo_luck") > 0f && _repoElites < 5) { _repoElites++; _statsDirty = true; }
        }

        private float DebtXpMult
        {
            // With 2 teammate deaths and debt_xp 25 this gives 1 + 2 * 25 / 100 = 1.5. Negative
            // debt_xp is clamped to 0, so the multiplier never drops below 1.
            get { return _debtDeaths <= 0 ? 1f : 1f + _debtDeaths * Mathf.Max(0f, _stats.Custom("gear.debt_xp")) / 100f; }
        }

        private void ApplyDepthExtras()
        {
            // Outside a level no depth bonuses are added, including the map's stamina drain.
            if (!Game.InLevel()) return;
            var drain = RunDepth.StaminaDrainPct;
            if (drain != 0f) _stats.AddPerm(Stat.StaminaDrain, drain);
            float hunter = _stats.Custom("gear.boss_hunter");
            if (hunter > 0f && _bossAlive) _stats.AddPerm(Stat.WeaponDamage, hunter);
            float luck = _stats.Custom("gear.repo_luck");
            // repo_luck 4 with 3 nearby elite kills gives GearLuck +12.
            if (luck > 0f && _repoElites > 0) _stats.AddPerm(Stat.GearLuck, luck * Mathf.Min(5, _repoElites));
            float lone = _stats.Custom("gear.lone_speed");
            // Being alone adds the same value to both walk and sprint speed.
            if (lone > 0f && _alone) { _stats.AddPerm(Stat.MoveSpeed, lone); _stats.AddPerm(Stat.SprintSpeed, lone); }
            float saves = _stats.Custom("gear.save_armor");
            // save_armor 5 after 2 death saves gives DamageTaken -10.
            if (saves > 0f && _savesThisLevel > 0) _stats.AddPerm(Stat.DamageTaken, -saves * Mathf.Min(3, _savesThisLevel));
            float danger = _stats.Custom("gear.danger_scrap");
            // danger_scrap adds to ScrapBonus only while the run has map modifiers.
            if (danger > 0f && RunDepth.HasMods) _stats.AddPerm(Stat.ScrapBonus, danger);
        }

        private void TickDepth()
        {
            // Ticks every half second on unscaled time, so the check keeps running when time scale
            // is changed.
            if (Time.unscaledTime < _depthTickAt) return;
            _depthTickAt = Time.unscaledTime + 0.5f;
            // Runs before the in-level check because unlocks are announced only in the lobby or
            // shop.
            AnnounceUnlocks();
            if (!Game.InLevel()) return;
            bool boss = false;
            // The boss scan runs only if gear uses boss_hunter; otherwise boss stays false.
            if (_stats.Custom("gear.boss_hunter") > 0f)
                foreach (var e in Game.LivingEnemies())
                    if (Elites.TryGet(e, out var info) && info.Tier >= 3) { boss = true; break; }
            bool alone = false;
            if (_stats.Custom("gear.lone_speed") > 0f)
            {
                var me = Game.LocalPlayer();
                // A dead local player is never alone. Only other living players within 15 m
                // (compared as squared distance, 225) break the condition.
                if (me != null && Game.IsAlive(me))
                {
                    alone = true;
                    foreach (var p in Game.Players())
                        if (p != null && p != me && Game.IsAlive(p)
                            && (p.transform.position - me.transform.position).sqrMagnitude < 15f * 15f) { alone = false; break; }
                }
            }
            // _statsDirty is raised only on a change, not on every tick.
            if (boss != _bossAlive || alone != _alone) { _bossAlive = boss; _alone = alone; _statsDirty = true; }
        }

        private void AnnounceUnlocks()
        {
            if (!RunDepth.Enabled || (!Game.InLobby() && !Game.InShopLevel())) return;
            // The depth check comes first, then RunReady; both must pass before the level index is
            // read.
            if (!RunReady) return;
            int cleared = RunInfo.LevelIndex;
            // Announces at most once per LevelIndex value, and marks it as handled even when
            // nothing opens at that depth.
            if (cleared == _announcedFor) return;
            _announcedFor = cleared;
            var opened = RunDepth.OpeningAt(cleared);
            if (opened.Count == 0) return;
            var names = new List<string>();
            foreach (var u in opened) names.Add(u.name);
            string line = "New deeper in the run: " + string.Join(" · ", names);
            Banner("NEW: " + string.Join(" · ", names).ToUpperInvariant(), new Color(1f, 0.82f, 0.35f), 6f);
            Notify(PopupKind.Other, line + " (the Guide has the details)", new Color(1f, 0.82f, 0.35f), "unlocks");
            MenuSound(UiSound.Confirm);
            Plugin.Log.LogInfo(string.Format("[depth] unlocked at {0} levels cleared: {1}.", cleared, string.Join(", ", names)));
        }

        public string DepthHudLine()
        {
            // Cached per change (mostly per level): polled every frame by the in-level readout.
            int key = RunInfo.LevelIndex * 2 + (Game.InLevel() ? 1 : 0);
            if (key == _depthHudFor) return _depthHud;
            _depthHudFor = key;
            _depthHud = "";
            // Empty when there are no modifiers or the game is in none of level, lobby or shop.
            if (!RunDepth.HasMods || (!Game.InLevel() && !Game.InLobby() && !Game.InShopLevel())) return _depthHud;
            var names = new List<string>();
            foreach (var m in RunDepth.LevelMods) names.Add(m.name);
            // Inside a level the modifiers are the current map's; in the lobby or shop they are
            // labelled as the next level's.
            _depthHud = (Game.InLevel() ? "MAP MODIFIER: " : "NEXT LEVEL: ") + string.Join(" + ", names);
            return _depthHud;
        }

        // ---- Milestone class switch ----
        // `toLevel`/`milestone`: where the chosen class starts, and which milestone level the
        // offer represents (-1 for a free re-pick, 0 when there's no offer for it).
        private bool MilestoneSwitch(ClassDef target, out int toLevel, out int milestone)
        {
            // Both outs are zeroed so every false return leaves them at 0, as the contract above
            // states.
            toLevel = 0;
            milestone = 0;
            // A pending free re-pick takes priority over milestone rules. RepickSwitch supplies
            // the starting level.
            if (RepickSwitch(target, out toLevel)) { milestone = -1; return true; }
            if (!Plugin.Cfg.SwitchAtMilestones.Value || Current == null || CurrentProgress == null || target == Current) return false;
            // A switch is possible only in the shop right after a milestone level, i.e. when the
            // level just cleared (LevelIndex - 1) counts as a milestone.
            if (!Game.InShopLevel() || RunInfo.LevelIndex <= 0 || !RunShape.IsMilestoneLevel(RunInfo.LevelIndex - 1)) return false;
            // Integer division, e.g. LevelIndex 10 with Every 5 gives milestone 2.
            milestone = RunInfo.LevelIndex / RunShape.Every;
            // One switch per milestone, per run.
            if (_store.Data.switchMilestone >= milestone) return false;
            var tp = _store.Data.classes.Find(x => x.classId == target.id);
            // The new class starts at SwitchShare percent of the current level, rounded, with a
            // minimum of 1 and a maximum of MaxLevel. Level 20 with a share of 50 gives 10.
            int cap = Mathf.Min(Leveling.MaxLevel, Mathf.Max(1, Mathf.RoundToInt(CurrentProgress.level * Mathf.Clamp(Plugin.Cfg.SwitchShare.Value, 0f, 100f) / 100f)));
            // No offer when the target class is already at or above that level, since switching
            // would not raise it.
            if (tp != null && tp.level >= cap) return false;
            toLevel = cap;
            return true;
        }

        private string MilestoneSwitchText(ClassDef target)
        {
            // Empty when there is no offer. Current and CurrentProgress are rechecked because the
            // re-pick path returns before the check that covers them.
            if (!MilestoneSwitch(target, out int toLevel, out int milestone) || Current == null || CurrentProgress == null) return "";
            if (milestone < 0)
                return string.Format("\n\n<color=#ffd75a><b>FREE RE-PICK</b></color>: your class was replaced in this version, so {0} starts at <b>Lv {1}</b>. ", target.name, toLevel)
                    + string.Format("You get its skill points to spend in its trees. Your {0} stays at Lv {1} on the bench. Once only.", Current.name, CurrentProgress.level);
            // The refunded attribute point count comes from Leveling.EarnedAttributePoints with a
            // null first argument and the stored data.
            int keptPoints = Leveling.EarnedAttributePoints(null, _store.Data);
            return string.Format("\n\n<color=#ffd75a><b>MILESTONE {0} SWITCH</b></color>: {1} starts at <b>Lv {2}</b> ", milestone, target.name, toLevel)
                + string.Format("({0:0}% of your {1} Lv {2}). You get its skill points to spend in the new trees, ", Plugin.Cfg.SwitchShare.Value, Current.name, CurrentProgress.level)
                + string.Format("and your attribute points are refunded ({0} to spend). Your {1} stays at Lv {2} on the bench. ", keptPoints, Current.name, CurrentProgress.level)
                + "XP toward the next level isn't carried over. Once per milestone.";
        }
    }
}
