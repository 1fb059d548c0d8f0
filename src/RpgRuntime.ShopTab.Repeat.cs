/*
 * Builds the shop screen piece by piece in Unity's event-driven GUI. Each draw call can both paint
 * and react to clicks. ShopEntryDetail fills one shared inspector detail for the entry picked in
 * the card grid, and it rebuilds only when a hash of everything it shows changes. The grid, crate,
 * buyback and wishlist sections each lay out rows from the current run save and route purchases
 * through confirmation prompts. The vote strip rebuilds its row list on every draw, and its
 * buttons set _shopVote, which DrawShopVoteView uses to choose a panel. The section tab row either
 * stretches all tabs to fit or scrolls a window of them between arrow buttons.
 */
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Fills the inspector for one stock entry and returns the same _shopDetail object every
        /// time, so a rebuild overwrites whatever a caller got before.
        /// </summary>
        private DetailInfo ShopEntryDetail(RunSave run, ShopEntry e, bool open)
        {
            var d = _shopDetail;
            bool canShop = CanAffordShop(e.price);
            bool haggleShown = Research.Has("haggling");
            // The whole state is the key, so any change rebuilds once.
            var hc = new System.HashCode();
            hc.Add(e.key); hc.Add(e.sold); hc.Add(e.locked); hc.Add(canShop); hc.Add(open);
            // Scrap is floored so that fractional income does not change the signature every
            // frame; only a change of a whole unit forces a rebuild.
            hc.Add(Shop.Price(e.price)); hc.Add((int)Math.Floor(Scrap.Mine));
            // Without the haggling research the haggle multiplier is hashed as 0, so haggle
            // changes the player can't see don't cause rebuilds.
            hc.Add(ShopTier); hc.Add(FreeLockReadyE); hc.Add(haggleShown ? HaggleMult(e.key) : 0f);
            hc.Add(haggleShown && HaggledThisVisit); hc.Add(_cart.Count); hc.Add(_gearSig); hc.Add(_layoutVersion);
            int sig = hc.ToHashCode();
            // A matching signature is trusted only after the detail has a name, so a detail that
            // was never built is still filled even if its signature happens to match.
            if (sig == _shopDetailSig && d.Name != "") return d;
            _shopDetailSig = sig;
            d.Begin(sig.ToString());

            string name, desc; Color nameColor;
            (name, desc, nameColor) = EntryLook(e);
            d.Name = name; d.NameColor = nameColor;
            // Gear shows slot and rarity. Any other kind that isn't a module is labelled
            // Consumable.
            d.Type = e.kind == "gear" && e.item != null
                ? Gear.SlotName(e.item.slot) + " · " + Cursed.RarityName(e.item)
                : e.kind == "module" ? "Module" : "Consumable";
            if (e.featured) d.Status.Add((UiStatus.New, "Featured deal"));
            if (e.sold) d.Status.Add((UiStatus.Locked, "Sold"));
            else if (e.locked) d.Status.Add((UiStatus.Selected, "Locked for next visit"));
            // This is checked apart from the lock state, so a locked entry can also show "Can't
            // afford".
            if (!e.sold && !canShop) d.Status.Add((UiStatus.Locked, "Can't afford"));

            if (e.kind == "gear" && e.item != null)
            {
                d.Now = InspectText(e.item, run);
                // The stats are summed twice, without the item and then with it equipped, and the
                // two arrays are compared stat by stat.
                SumGear(run, _gearTotals, null);
                SumGear(run, _gearAfter, e.item);
                for (int i = 0; i < _gearTotals.Length; i++)
                {
                    float a = _gearTotals[i], b = _gearAfter[i];
                    // Differences under 0.0001 count as no change, so float noise in the sums adds
                    // no rows.
                    if (Mathf.Abs(a - b) < 0.0001f) continue;
                    // For stats where lower is better, a drop counts as an improvement. For
                    // example, a=10 and b=8 gives better=true.
                    int s = i; bool better = LowerIsBetter((Stat)i) ? b < a : b > a;
                    string was = SplitStat((Stat)s, a).text;
                    var (amt, label) = SplitStat((Stat)s, b);
                    d.Next.Add((label, was, amt, better));
                }
                d.NextNote = d.Next.Count > 0 ? "If you equip it:" : "If you equip it: no change to your stats.";
            }
            else
            {
                // Every entry that isn't gear with an item gets the consumable note if its kind is
                // "cons", and the module-bag note otherwise.
                d.Now = desc + (e.kind == "cons"
                    ? "\n<color=#9a9ca0>Works until the next shop visit. One of each per visit, "
                        + Plugin.Cfg.ShopConsumablesPerLevel.Value + " different ones at most (you have " + run.consBought.Count + ").</color>"
                    : "\n<color=#9a9ca0>Goes into your module bag; slot it on the Gear tab.</color>");
            }
            // The shortfall is rounded up. With a price of 120 after markdown and 97.4 scrap held,
            // it reads "Need 23 more".
            d.Needs = "Price: " + PriceText(e.price)
                + (!open ? "\n<color=#9a9ca0>The shop is closed: it opens between levels.</color>"
                         : (!canShop && !e.sold ? "\n<color=#ff9a8a>Need " + Scrap.Format(Math.Ceiling(Shop.Price(e.price) - Scrap.Mine))
                                                  + " more " + Scrap.Short + ".</color>" : ""));

            // The entry is copied into a local so the button closures capture it rather than the
            // parameter.
            var entry = e;
            // Buying needs the entry unsold, the shop open and enough scrap. The disabled reason
            // reports the first of these checks that fails, in that order.
            d.Act(e.sold ? "Sold" : "Buy " + Scrap.Price(Shop.Price(e.price)), BtnKind.Primary,
                !e.sold && open && canShop,
                () => AskPurchase("BUY?", "Buy " + name + " for " + Scrap.Price(Shop.Price(entry.price)) + "?",
                    () => BuyEntry(entry)),
                e.sold ? "Already sold." : !open ? "The shop is closed." : "You can't afford it yet.");
            // Adding to the cart doesn't check affordability; only sold and open matter.
            d.Act("Add to cart", BtnKind.Secondary, !e.sold && open,
                () => CartAdd(name, entry.key, entry.price, () => BuyEntry(entry)), "Only while the shop is open.");
            int unitLock = Plugin.Cfg.ShopLockFee.Value;
            // The label cascade is: a locked entry offers Unlock, below reputation tier 1 the
            // label names the tier needed, and otherwise the label shows a free lock if one is
            // ready or the configured fee.
            string lockLabel = e.locked ? "Unlock"
                : ShopTier < 1 ? "Lock (Customer)"
                : FreeLockReadyE ? "Lock for next visit (free)" : "Lock for next visit " + Scrap.Price(unitLock);
            d.Act(lockLabel, BtnKind.Secondary, !e.sold && open && ShopTier >= 1,
                () => LockEntry(entry), ShopTier < 1 ? "Locking needs Customer reputation." : "Only while the shop is open.");
            if (haggleShown)
            {
                bool changed = HaggleMult(e.key) != 1f, used = HaggledThisVisit;
                // The label text is fixed by direction only: any multiplier below 1 reads -25% and
                // any above 1 reads +10%.
                string hl = changed ? (HaggleMult(e.key) < 1f ? "Haggled: -25%" : "Haggled: +10%")
                    : used ? "Haggled this visit" : "Haggle (50/50)";
                // Haggling is offered once per visit and never for the entry keyed "lock".
                d.Act(hl, BtnKind.Secondary, !e.sold && open && !used && e.key != "lock",
                    () => AskConfirm("HAGGLE?", "Haggle over " + name + ": a 50% chance it's 25% cheaper, a 50% chance it's 10% dearer. One haggle per shop visit.", "Haggle",
                        () => Net.SendHaggle(entry.key)),
                    "One haggle per shop visit.");
            }
            return d;
        }

        // One shared reading of a stock entry (grid cards and the inspector both use it).
        private (string name, string desc, Color col) EntryLook(ShopEntry e)
        {
            // For gear, a unique description wins, then the behaviour's name and text, and finally
            // the joined stat lines.
            if (e.kind == "gear" && e.item != null)
            {
                var beh = GearX.Behavior(e.item.behavior);
                string desc = e.item.unique != "" ? e.item.uniqueDesc
                    : beh != null ? beh.name + ": " + beh.desc : string.Join(" · ", Lines(e.item));
                return (e.item.name, desc, RarityCol(e.item));
            }
            if (e.kind == "module")
            {
                var m = GearX.Module(e.id);
                // An unknown module id shows the id itself as its name and an empty description.
                return (m?.name ?? e.id, m != null ? FxLine(m.effects) : "", new Color(0.5f, 0.85f, 1f));
            }
            // Everything that is neither gear with an item nor a module is looked up as a
            // consumable, falling back to the id.
            var cs = ShopX.Cons(e.id);
            return (cs?.name ?? e.id, cs?.desc ?? "", new Color(0.75f, 1f, 0.6f));
        }

        // The price line under a title: the marked-down value, with the base price after it.
        private string PriceText(int basePrice)
        {
            int p = Shop.Price(basePrice);
            // The old price shows only for a markdown. With a base of 100 and Shop.Price giving
            // 80, it reads "80 (was 100)"; a markup shows just the new price.
            return p < basePrice
                ? "<b>" + Scrap.Price(p) + "</b> <color=#9a9ca0>(was " + basePrice + ")</color>"
                : "<b>" + Scrap.Price(p) + "</b>";
        }

        // Sale cards: 2 or 3 columns under one scroll. The two lines under the title are single-line
        // ellipsised.
        private void DrawShopGrid(Rect r, RunSave run, List<ShopEntry> entries, bool open)
        {
            // The column count comes from the full rect width. The card width comes from the
            // scroll width less 8px gaps, so 800px across 3 columns gives (800-16)/3 ≈ 261.
            int cols = r.width >= 760f ? 3 : 2;
            float cw = (ScrollW(r) - (cols - 1) * 8f) / cols;
            float inW = cw - S4 - 6f;
            // A card's height is the padding plus one bold line and two small lines, with a 4px
            // gap after each.
            float cardH = S4 + LineH(_bodyB) + 4f + LineH(_smallLine) + 4f + LineH(_smallLine) + 4f;
            // The row count rounds up, so 7 entries in 3 columns make 3 rows.
            int rows = (entries.Count + cols - 1) / cols;
            _shopGridScroll = BeginScroll(ScrollShopGrid, r, _shopGridScroll,
                new Rect(0f, 0f, ScrollW(r), rows * (cardH + 8f)));
            int clicked = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                var cr = new Rect((i % cols) * (cw + 8f), (i / cols) * (cardH + 8f), cw, cardH);
                var (name, desc, col) = EntryLook(e);
                bool afford = CanAffordShop(e.price);
                bool hot = Hover(cr);
                // Cards are drawn dimmed when sold or unaffordable.
                Box(cr, _shopSel == i, hot, e.sold || !afford);
                Fill(new Rect(cr.x, cr.y, 5f, cr.height), col);
                // Featured cards pulse their border alpha between 0.1 and 0.7 unless Reduced is
                // set; in that case they get a steady border.
                if (e.featured && !Reduced)
                    Border(new Rect(cr.x - 3f, cr.y - 3f, cr.width + 6f, cr.height + 6f),
                        new Color(1f, 0.8f, 0.3f, 0.4f + 0.3f * Mathf.Sin(Time.unscaledTime * 3f)), 2f);
                else if (e.featured) Border(cr, new Color(1f, 0.8f, 0.3f), 2f);
                // The flash is keyed by entry name and fades linearly to nothing over 1.5 seconds
                // from the recorded time.
                if (_shopFlash.TryGetValue(name, out float fl) && Time.unscaledTime - fl < 1.5f)
                    Border(cr, new Color(1f, 0.85f, 0.35f, 1f - (Time.unscaledTime - fl) / 1.5f), 4f);
                float px = cr.x + 6f + PadIn, py = cr.y + PadIn;
                string tag = (e.locked ? "<color=#7fd8ff>LOCKED</color>  " : "") + (e.sold ? "<color=#9a9ca0>SOLD</color>" : "");
                ShadowLabel(new Rect(px, py, inW, LineH(_bodyB)), name.ToUpperInvariant(), _bodyB,
                    e.sold ? TextMuted : col);
                py += LineH(_bodyB) + 4f;
                Label(new Rect(px, py, inW, LineH(_smallLine) + 2f),
                    FitWidth("sl|" + e.key + inW.ToString("0"), StripRich(desc), _smallLine, inW), _smallLine);
                // The price line is anchored to the card's bottom edge, whatever height the text
                // above it takes.
                py = cr.yMax - PadIn - LineH(_smallLine);
                string stateLine = e.sold ? "" : (afford ? PriceText(e.price) : "<color=#ff9a8a>Need " + Scrap.Format(Math.Ceiling(Shop.Price(e.price) - Scrap.Mine)) + " more " + Scrap.Short + "</color>");
                Label(new Rect(px, py, inW, LineH(_smallLine) + 2f), (tag != "" ? tag + "  " : "") + stateLine, _smallLine);
                if (Clicked(cr)) clicked = i;
                // Hover is recorded only during Repaint, from pad focus or, outside pad mode, from
                // the mouse position.
                if (Event.current.type == EventType.Repaint && (IsFocused(cr) || (!_padMode && cr.Contains(Event.current.mousePosition)))) _shopHover = i;
            }
            EndScroll();
            // The shown hover takes whatever _shopHover holds after the loop; this method never
            // clears it.
            if (Event.current.type == EventType.Repaint) _shopHoverShown = _shopHover;
            if (clicked >= 0)
            {
                // Clicking the selected card again deselects it (-1) and empties the inspector.
                _shopSel = clicked == _shopSel ? -1 : clicked;    // clicks inspect; cart/buy live on the inspector
                _shopInspectScroll = Vector2.zero;
                Vendor(ShopX.VendorBrowse);
            }
        }

        // The two crates: labelled mystery boxes, one row each, with the odds line and Buy prompts.
        private void DrawShopCrates(Rect r, RunSave run, bool open)
        {
            float y = r.y;
            // Payout above 1 adds 10 luck per whole unit, so a payout of 1.3 adds 3, on top of
            // gear luck and the threat and shape bonuses.
            float luck = _stats[Stat.GearLuck] + Mathf.Max(0f, Difficulty.Payout(false) - 1f) * 10f + RunThreat.LuckBonus(RunThreat.Ahead) + RunShape.LuckBonus;
            for (int c = 0; c < 2; c++)
            {
                bool premium = c == 1;
                int price = ShopX.CratePrice(premium);
                // The luck figure lifts the rarer rows; the odds shown are the ones rolled.
                float[] odds = ShopX.CrateOdds(premium ? 2 : 1, luck);
                var oddsLine = new System.Text.StringBuilder(premium ? "Rare or better, guaranteed. " : "Uncommon or better, guaranteed. ");
                oddsLine.Append("Your odds now (gear luck raises the rarer rows): ");
                for (int i = premium ? 2 : 1; i < odds.Length; i++)
                    oddsLine.Append(string.Format("<color={0}>{1} {2:0.#}%</color>   ", Gear.Rarity(i).color, Gear.Rarity(i).name, odds[i]));
                oddsLine.Append("\nFixed odds, shown before you buy.");
                // ShopRow returns the y below the row it drew, which becomes the start of the next
                // crate.
                y = ShopRow(r, y, premium ? "Premium Mystery Crate" : "Mystery Crate", oddsLine.ToString(),
                    price, open, () => AskPurchase("BUY A CRATE?", "Buy a " + (premium ? "Premium " : "") + "Mystery Crate for " + Scrap.Price(Shop.Price(price)) + "?",
                        () => BuyCrate(premium)));
            }
        }

        // Buyback: exact back-prices for gear sold this visit
        private void DrawShopBuyback(Rect r, RunSave run, bool open)
        {
            // Returning early here shows the empty state and skips the explanatory header.
            if (run.buyback.Count == 0)
            {
                EmptyState(r, "crate", "Nothing to buy back", "Gear you salvage during this shop visit can be bought back here, for exactly what salvaging paid. The list clears when you leave the shop.");
                return;
            }
            float y = r.y;
            Label(new Rect(r.x, y, r.width, LineH(_small) + 2f), "<color=#9a9ca0>Bought back for exactly what salvaging paid (no discounts). The list clears when you leave the shop. Modules stay in your bag.</color>", _small);
            y += LineH(_small) + 8f;
            // The loop walks a copy of the list, so a change to run.buyback during drawing doesn't
            // break the enumeration.
            foreach (var e in new List<BuybackEntry>(run.buyback))
            {
                var eCap = e;                              // per-iteration closure
                string desc = Cursed.RarityName(e.item) + " " + Gear.SlotName(e.item.slot) + ": " + string.Join(" · ", Lines(e.item));
                int price = e.price;
                // A 1e-6 tolerance lets a float scrap total that equals the price pass the
                // affordability check.
                y = ShopRow(r, y, e.item.name, desc + "\n<color=#9a9ca0>Exact price: " + Scrap.Price(price) + " (discounts don't apply)</color>",
                    price, open && Scrap.Mine + 1e-6 >= price, () => AskPurchase("BUY BACK?", "Buy back " + eCap.item.name + " for " + Scrap.Price(price) + "?", () => BuyBack(eCap)),
                    Scrap.Mine + 1e-6 < price ? "Need " + Scrap.Format(Math.Ceiling(price - Scrap.Mine)) + " more " + Scrap.Short : "");
                // There is no scroll here, so rows stop once one ends past the rect's bottom.
                if (y > r.yMax) break;
            }
        }

        // Wishlist: pick one, and restocks may roll what you wished for
        private void DrawShopWishlist(Rect r, RunSave run)
        {
            float y = r.y;
            string cur = "Wishlist: <b>" + ShopX.WishName(run.wishlist) + "</b>";
            Label(new Rect(r.x, y, r.width, LineH(_body) + 2f), cur, _body);
            y += LineH(_body) + 8f;
            var opts = ShopX.WishOptions();
            // A wishlist value missing from the options gives -1, which is clamped to 0, so
            // cycling starts from the first option.
            int cur2 = Mathf.Max(0, opts.IndexOf(run.wishlist));
            var br = new Rect(r.x, y, Mathf.Min(r.width, 520f), BtnH);
            // Both directions wrap. With 4 options and index 0, forward gives index 1 and backward
            // gives index 3.
            Action cy = () => { run.wishlist = opts[(cur2 + 1) % opts.Count]; _store.MarkDirty(); };
            Action cp = () => { run.wishlist = opts[(cur2 - 1 + opts.Count) % opts.Count]; _store.MarkDirty(); };
            // The button names the option it will switch to, not the current one.
            if (Btn(br, "Change: " + ShopX.WishName(opts[(cur2 + 1) % opts.Count]), true)) cy();
            AdjustHandlers(br, cp, cy);
            y += BtnH + 8f;
            Label(new Rect(r.x, y, r.width, TextH("Each restock, one gear slot has a 10% chance to be what you wished for: a piece of the set, or the Unique (Uniques only at Shareholder reputation, or as the featured deal). You get a pop-up when it's in.", _small, r.width) + 2f), "Each restock, one gear slot has a 10% chance to be what you wished for: a piece of the set, or the Unique (Uniques only at Shareholder reputation, or as the featured deal). You get a pop-up when it's in.", _small);
        }

        private void BuildVoteRows()
        {
            // The row list is cleared and rebuilt from live run state on every call.
            _voteRows.Clear();
            var sh0 = RunShape.Cur;
            bool lvl = Game.InLevel();
            // The player count is at least 1, so the "voted" totals never show a denominator of 0.
            int pn = Mathf.Max(1, Game.Players().Count);
            var owed = RunShape.MyOwed();
            // Milestone rows share the boon vote's "run" view.
            if (owed.Count > 0)
            {
                // Only the first owed milestone is named; any further ones appear as a "(+n)"
                // count.
                _voteRows.Add(new VoteRow { Id = "run", Col = new Color(1f, 0.82f, 0.3f), Mine = true,
                    Btn = lvl ? "View" : "Choose",
                    Text = "<b>MILESTONE " + owed[0] + " REWARD</b>" + (owed.Count > 1 ? " (+" + (owed.Count - 1) + ")" : "")
                        + (lvl ? "  <color=#9a9ca0>pick it in the truck or shop</color>" : "  <color=#9a9ca0>a Unique or the payout</color>") });
            }
            // A boon or season vote shares the Id "run" with the milestone row, so both rows open
            // the same panel.
            if (sh0.VoteFor != 0 && sh0.VoteOptions.Length > 0)
            {
                // The row counts as the player's own (Mine) only while they haven't voted (MyVote
                // < 0).
                bool seasonV = Season.IsSeasonVote(sh0.VoteFor); bool me = RunShape.MyVote < 0;
                // The current vote is named only when its index is inside the option list.
                string line = RunShape.MyVote >= 0 && RunShape.MyVote < sh0.VoteOptions.Length
                    ? (seasonV ? Season.OptionName(sh0.VoteOptions[RunShape.MyVote]) : BoonName(sh0.VoteOptions[RunShape.MyVote])) : "";
                _voteRows.Add(new VoteRow { Id = "run", Col = new Color(0.6f, 0.9f, 1f), Mine = me, Btn = me ? "Vote" : "Change",
                    Text = "<b>" + (seasonV ? "END OR ENDLESS" : "BOON VOTE") + "</b>  " + sh0.Votes + "/" + Mathf.Max(1, sh0.Voters) + " voted"
                        + (line != "" ? "  <color=#9a9ca0>· your vote: " + line + "</color>" : "") });
            }
            // A route vote needs at least two options.
            if (Routes.On && sh0.RouteFor >= 0 && sh0.RouteOptions.Length > 1)
            {
                // The open route vote row appears only outside a level and while no route has been
                // chosen.
                if (sh0.RouteChosen < 0 && !lvl)
                {
                    bool me = RunShape.MyRouteVote < 0;
                    string line = !me && RunShape.MyRouteVote < sh0.RouteOptions.Length ? Routes.Name(sh0.RouteOptions[RunShape.MyRouteVote]) : "";
                    _voteRows.Add(new VoteRow { Id = "route", Col = new Color(0.55f, 0.9f, 0.75f), Mine = me, Btn = me ? "Vote" : "Change",
                        Text = "<b>ROUTE VOTE (LEVEL " + (sh0.RouteFor + 1) + ")</b>  " + sh0.RouteVotes + "/" + pn + " voted" + (line != "" ? "  <color=#9a9ca0>· your vote: " + line + "</color>" : "") });
                }
                else if (sh0.RouteChosen >= 0 && sh0.RouteChosen < sh0.RouteOptions.Length && _routeSeenFor != sh0.RouteFor && !lvl)
                    _voteRows.Add(new VoteRow { Id = "route-done", Col = new Color(0.55f, 0.9f, 0.75f), Done = true, Btn = "Dismiss",
                        Text = "<b>ROUTE (LEVEL " + (sh0.RouteFor + 1) + "):</b> " + Routes.Name(sh0.RouteOptions[sh0.RouteChosen]) });
            }
            // A heat row needs the heat feature on, an offer of more than one option, and no level
            // in progress.
            if (Heat.On && sh0.HeatFor != 0 && sh0.HeatOffer.Length > 1 && !lvl)
            {
                bool me = RunShape.MyHeatVote < 0;
                string line = !me && RunShape.MyHeatVote < sh0.HeatOffer.Length ? Heat.Name(sh0.HeatOffer[RunShape.MyHeatVote]) : "";
                _voteRows.Add(new VoteRow { Id = "heat", Col = new Color(1f, 0.55f, 0.3f), Mine = me, Btn = me ? "Vote" : "Change",
                    Text = "<b>HEAT VOTE (HEAT " + sh0.Heat + ")</b>  " + sh0.HeatVotes + "/" + pn + " voted" + (line != "" ? "  <color=#9a9ca0>· your vote: " + line + "</color>" : "") });
            }
            BuildVoteRowsC(lvl, pn);
        }
        private string BoonName(string id) { return RunShape.Boon(id)?.name ?? id; }

        // The strip: each open vote as one row with its own button.
        private float DrawShopVoteStrip(Rect area, float y)
        {
            BuildVoteRows();
            // A selected vote whose row is gone closes its view.
            if (_shopVote != "" && !_voteRows.Exists(v => v.Id == _shopVote)) _shopVote = "";
            if (_voteRows.Count == 0) return y;
            float rowH = BtnH;
            foreach (var v in _voteRows)
            {
                var r = new Rect(area.x, y, area.width, rowH);
                bool sel = _shopVote == v.Id;
                Fill(r, Color.Lerp(ClassTheme.Cur.Panel, v.Col * 0.4f, 0.25f));
                Fill(new Rect(r.x, r.y, 5f, r.height), v.Col);
                Border(r, sel ? v.Col : new Color(v.Col.r, v.Col.g, v.Col.b, 0.5f), sel ? 2f : 1f);
                // The button is at least 120px wide, otherwise its uppercase label width plus
                // padding.
                float bw = Mathf.Max(120f, TextW("> " + v.Btn.ToUpperInvariant(), _btn) + S4);
                var bb = new Rect(r.xMax - bw - 4f, r.y + 2f, bw, rowH - 4f);
                // The row text runs up to the button's left edge, less padding.
                Label(new Rect(r.x + PadIn + 4f, r.y + (rowH - LineH(_smallLine)) / 2f, bb.x - r.x - S4, LineH(_smallLine) + 2f), v.Text, _smallLine);
                string bl = sel ? "Back to shop" : v.Btn;
                if (Btn(bb, bl, true))
                {
                    // A Done row's button dismisses it by storing the current route level. Other
                    // rows toggle their view open or shut.
                    if (v.Done) { _routeSeenFor = RunShape.Cur.RouteFor; MenuSound(UiSound.Tick); }
                    else { _shopVote = sel ? "" : v.Id; MenuSound(UiSound.Click); }
                }
                // Highlights show only while no vote view is open, and only on rows still awaiting
                // the player.
                if (_shopVote == "" && v.Mine && !v.Done)
                {
                    // The "run" row answers to both the milestone and boon highlights, matching
                    // how OpenShopVoteFor maps those anchors.
                    if (v.Id == "run") { NoticeHighlight("milestone", r, bb); NoticeHighlight("boon", r, bb); }
                    else NoticeHighlight(v.Id, r, bb);
                }
                y += rowH + 4f;
            }
            // The last row's 4px gap is swapped for an 8px gap below the strip.
            return y + 8f - 4f;
        }

        private void DrawShopVoteView(Rect body)
        {
            float y = body.y;
            switch (_shopVote)
            {
                case "run": y = DrawRunShapePanel(body, y); break;
                case "route": y = DrawRoutePanel(body, y); break;
                case "heat": y = DrawHeatPanel(body, y); break;
                case "drill": case "sponsor": y = DrawVotePanelC(body, y, _shopVote); break;
            }
            // A panel that returns y unchanged drew nothing, and an unknown id draws nothing too;
            // either way the view closes.
            if (y <= body.y) { _shopVote = ""; return; }
            Label(new Rect(body.x, y, body.width, LineH(_small) + 2f), "<color=#9a9ca0>Back to the shop: the button in the strip above, or " + KeyName(Plugin.Cfg.MenuBackKey.Value) + ". The vote view closes once you've voted.</color>", _small);
        }

        // Opens a strip vote from its anchor (boon and milestone both open the run panel).
        private void OpenShopVoteFor(string anchor)
        {
            // Only route, heat, boon and milestone open a view; any other anchor clears the
            // selection.
            _shopVote = anchor == "route" ? "route" : anchor == "heat" ? "heat" : (anchor == "boon" || anchor == "milestone") ? "run" : "";
        }

        private int _shopSecSeen = -1;   // section last brought into view; -1 before the first draw

        // Section nav: every section gets its own tab. When the tabs don't fit, the row scrolls
        // with arrow buttons and brings a newly selected section into view.
        private float DrawShopSectionTabs(Rect area, float y, RunSave run)
        {
            int n = ShopSections.Length;
            float pad = S4;
            var tabW = new float[n];
            float need = 0f;
            // Each tab is at least 90px. Its width is measured with " ✖" included, so locked and
            // unlocked tabs are sized alike.
            for (int k = 0; k < n; k++) { tabW[k] = Mathf.Max(90f, TextW("> " + SectionLabel(k, run).ToUpperInvariant() + " ✖", _btn) + pad); need += tabW[k] + 4f; }
            need -= 4f;
            // When all tabs fit, the leftover width is split equally among them.
            if (need <= area.width)
            {
                float extra = (area.width - need) / n, tx = area.x;
                for (int k = 0; k < n; k++) { DrawSectionTab(new Rect(tx, y, tabW[k] + extra, BtnH), k, run); tx += tabW[k] + extra + 4f; }
                return y + BtnH + 8f;
            }
            // In scroll mode an arrow button sits at each end, and the tabs share what remains
            // between them.
            float arrow = BtnH, inner = area.width - 2f * (arrow + 4f);
            _shopSecFirst = Mathf.Clamp(_shopSecFirst, 0, n - 1);
            // The selection is pulled into view only on the draw where it changed, so scrolling
            // with the arrows isn't undone on the next frame.
            bool selMoved = _shopSection != _shopSecSeen;
            _shopSecSeen = _shopSection;
            if (selMoved && _shopSection < _shopSecFirst) _shopSecFirst = _shopSection;
            int last = LastFitting(tabW, _shopSecFirst, inner);
            // The window slides right one tab at a time until the selected tab falls within the
            // fitting range.
            while (selMoved && _shopSection > last && _shopSecFirst < n - 1) { _shopSecFirst++; last = LastFitting(tabW, _shopSecFirst, inner); }
            if (Btn(new Rect(area.x, y, arrow, BtnH), "‹", _shopSecFirst > 0)) _shopSecFirst--;
            if (Btn(new Rect(area.xMax - arrow, y, arrow, BtnH), "›", last < n - 1)) _shopSecFirst++;
            float raw = 0f;
            for (int k = _shopSecFirst; k <= last; k++) raw += tabW[k] + 4f;
            // raw includes a trailing 4px gap, so adding 4 back gives the true spare width, which
            // is split over the visible tabs.
            float extra2 = last >= _shopSecFirst ? Mathf.Max(0f, (inner - raw + 4f) / (last - _shopSecFirst + 1)) : 0f;
            float x = area.x + arrow + 4f;
            for (int k = _shopSecFirst; k <= last; k++)
            {
                DrawSectionTab(new Rect(x, y, tabW[k] + extra2, BtnH), k, run);
                x += tabW[k] + extra2 + 4f;
            }
            return y + BtnH + 8f;
        }

        /// <summary>
        /// Returns the last tab index that fits from first within inner. The first tab always
        /// counts, even if it is too wide on its own.
        /// </summary>
        private static int LastFitting(float[] widths, int first, float inner)
        {
            float acc = 0f; int last = first;
            for (int k = first; k < widths.Length; k++)
            {
                // Only the candidate's width is tested, not the gap after it. With widths
                // 100,120,150 and inner 250, accumulation reaches 104 and then 228, and 228+150
                // breaks, giving last=1.
                if (acc + widths[k] > inner && k > first) break;
                acc += widths[k] + 4f;
                last = k;
            }
            return last;
        }

        // A section's tab title; Buyback shows how many entries it holds.
        private string SectionLabel(int i, RunSave run)
        {
            // Index 6 is the Buyback section, and it shows a count only when the list has entries.
            return i == 6 && run.buyback.Count > 0
                ? ShopSections[i] + " (" + run.buyback.Count + ")"
                : ShopSections[i];
        }

        private void DrawSectionTab(Rect br, int i, RunSave run)
        {
            bool locked = SectionLocked(i, out var reason);
            string label = SectionLabel(i, run);
            // Switching section clears the card selection and resets the grid scroll; section 0
            // also plays the featured vendor line.
            if (Btn(br, locked ? label + " ✖" : label, true) && _shopSection != i) { _shopSection = i; _shopSel = -1; _shopGridScroll = Vector2.zero;
                if (i == 0) Vendor(ShopX.VendorFeatured); }
            if (_shopSection == i) Fill(new Rect(br.x, br.yMax - 3f, br.width, 3f), Accent);
            // A locked tab explains its reason in a tooltip on hover or focus, set only during
            // Repaint.
            if (locked && Event.current.type == EventType.Repaint && ((!_padMode && br.Contains(Event.current.mousePosition)) || IsFocused(br)))
                SetTip(br, ShopSections[i].ToUpperInvariant() + " (LOCKED)", reason, "");
        }

        /// <summary>
        /// The value lives in EffectsPrefs rather than a field, so reads and writes go through that
        /// store.
        /// </summary>
        private bool _showEffects
        {
            get { return EffectsPrefs.Get(); }
            set { EffectsPrefs.Set(value); }
        }

        // Whole numbers print bare, anything else with up to two decimals.
        private static string FormatNumber(float v)
        {
            // Within 0.005 of a whole number it prints bare, so 2.004 gives "2" and 1.256 gives
            // "1.26". The invariant culture keeps the decimal point the same in every locale.
            return Mathf.Abs(v - Mathf.Round(v)) < 0.005f
                ? Mathf.Round(v).ToString("0", CultureInfo.InvariantCulture)
                : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

    }
}
