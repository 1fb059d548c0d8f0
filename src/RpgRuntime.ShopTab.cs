/*
 * Draws the shop tab: a reputation bar, the buy cart, the vendor line, a strip of team votes,
 * section tabs, and then either a dedicated section view or a grid of stock cards beside a detail
 * panel. DrawShopTab resets _shopShown each frame; the body sets it only when an item detail or an
 * item placeholder is shown, so every early return ends with the generic placeholder.
 * SectionEntries filters run.shopStock for the grid. ShopEntryDetail caches its panel on a hash of
 * its inputs. BuildVoteRows rebuilds the vote rows on every draw, and _shopVote names the open
 * vote view, which replaces the stock area.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace RepoRPG;
internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Filters stock for section s. Section 0 takes featured entries whatever their section field
    /// says. Section 9 takes entries marked "black" and 10 takes those marked "contra".
    /// Every other section skips entries with any section set, then picks by kind: 1 takes
    /// non-featured gear, 2 takes modules and 3 takes consumables. A featured gear entry with no
    /// section shows only in 0, but a featured module shows in both 0 and 2. Any other s returns an
    /// empty list.
    /// </summary>
    private List<ShopEntry> SectionEntries(RunSave run, int s)
    {
        var list = new List<ShopEntry>();
        foreach (var e in run.shopStock)
            if (s == 0) { if (e.featured) list.Add(e); }
            else if (s == 9 || s == 10) { if (e.section == (s == 9 ? "black" : "contra")) list.Add(e); }
            else if (e.section != "") continue;
            else if (s == 1 && e.kind == "gear" && !e.featured) list.Add(e);
            else if (s == 2 && e.kind == "module") list.Add(e);
            else if (s == 3 && e.kind == "cons") list.Add(e);
        return list;
    }

    /// <summary>
    /// Clears _shopShown before drawing so a detail left from the previous frame can't suppress the
    /// fallback. Every path in the body that leaves it null gets the generic prompt.
    /// </summary>
    private void DrawShopTab(Rect area)
    {
        _shopShown = null;
        DrawShopTabBody(area);
        if (_shopShown == null) ShowDetail(TabDetail("Point at something", "An item, a service or a vote shows in full here."));
    }

    private void DrawShopTabBody(Rect area)
    {
        var run = _store.Data;
        bool open = Shop.OpenNow;
        _tip = default;
        float btn = BtnH;
        int tier = ShopTier;
        // next is the reputation needed for the next tier, or -1 at the top tier. Every "max"
        // branch below keys off next > 0.
        int next = tier + 1 < ShopX.TierAt.Length ? ShopX.TierAt[tier + 1] : -1;

        // The cart strip takes at most 36% of the width. Below that cap it is at least 300, or
        // wide enough for a long sample label plus the Clear button.
        float cartW = Mathf.Min(area.width * 0.36f, Mathf.Max(300f, TextW("> BUY CART: 10  (9,999 SCRAP)", _btn) + TextW("> CLEAR", _btn) + S4 + 24f));
        float rw = area.x;
        float rep_w = Mathf.Max(120f, area.xMax - cartW - 16f - rw);
        string unlocks = next > 0 ? "next (" + ShopX.TierNames[tier + 1] + "): " + ShopX.TierUnlocks[tier + 1] : "every tier unlocked";
        Label(new Rect(rw, area.y + 2f, rep_w, LineH(_smallLine) + 2f),
            "<color=#ffd75a>REPUTATION: " + ShopX.TierNames[tier].ToUpperInvariant() + "</color>  "
            + (next > 0 ? string.Format("{0}/{1}", run.shopRep, next) : "max")
            + "  <color=#9a9ca0>· " + unlocks + "</color>", _smallLine);
        // The bar shows progress within the current tier. If the tier starts at 100, the next one
        // is at 250 and shopRep is 175, it fills (175-100)/(250-100) = 0.5. At max it stays full.
        float repFrac = next > 0 ? (float)(run.shopRep - ShopX.TierAt[tier]) / (next - ShopX.TierAt[tier]) : 1f;
        Bar(new Rect(rw, area.y + LineH(_smallLine) + PadIn - 4f, rep_w, 5f), repFrac, new Color(1f, 0.74f, 0.22f));

        float cx = area.xMax - cartW;
        string cartLbl = _cart.Count == 0 ? "Cart: empty" : string.Format("Buy cart: {0}  ({1})", _cart.Count, Scrap.Price(CartTotal()));
        float clearW = Mathf.Max(90f, TextW("> CLEAR", _btn) + S4);
        // Buying the cart needs items and an open shop, but clearing needs only items, so a cart
        // can be emptied while the shop is closed.
        if (Btn(new Rect(cx, area.y, cartW - clearW - 4f, btn), cartLbl, _cart.Count > 0 && open)) BuyCart();
        if (Btn(new Rect(area.xMax - clearW, area.y, clearW, btn), "Clear", _cart.Count > 0)) _cart.Clear();

        float rowY = area.y + btn + 4f;
        string openTag = open ? "<color=#73ff66>SHOP OPEN</color>" + " · restocks next shop visit" : "<color=#9a9ca0>SHOP CLOSED</color>" + " - it opens in the shop between levels";
        // The vendor line is refreshed with a browse remark once 20 unscaled seconds have passed
        // since it last changed, so it also ticks over while the game is paused.
        if (Time.unscaledTime - _vendorLineAt > 20f) Vendor(ShopX.VendorBrowse);
        Label(new Rect(area.x, rowY, area.width, LineH(_smallLine) + 2f),
            openTag + "     <color=#ffb21e><b>RIVET:</b></color> <i>\"" + _vendorLine + "\"</i>", _smallLine);
        rowY += LineH(_smallLine) + PadIn - 4f;

        // The vote strip is drawn above the sections. While a vote view is open it takes the rest
        // of the tab and returns early, which leaves the generic detail prompt showing.
        rowY = DrawShopVoteStrip(area, rowY);
        if (_shopVote != "") { DrawShopVoteView(new Rect(area.x, rowY, area.width, area.yMax - rowY)); return; }
        rowY = DrawShopSectionTabs(area, rowY, run);

        var rr = new Rect(area.x, rowY, area.width, area.yMax - rowY);
        // A locked section shows its gate text instead of content, and none of its drawers run.
        if (SectionLocked(_shopSection, out var gate)) { EmptyState(rr, "crate", ShopSections[_shopSection] + " is locked", gate, ""); return; }
        // These sections have their own drawers. Sections 0–3, 9 and 10 fall through to
        // the stock grid.
        switch (_shopSection)
        {
            case 4: DrawShopServices(rr); return;
            case 5: DrawShopCrates(rr, run, open); return;
            case 6: DrawShopBuyback(rr, run, open); return;
            case 7: DrawShopWishlist(rr, run); return;
            case 8: DrawShopBoons(rr); return;
            case 11: DrawShopMarket(rr); return;
            case 12: DrawShopResearch(rr); return;
        }

        var entries = SectionEntries(run, _shopSection);
        if (run.shopStock.Count == 0 || entries.Count == 0) { EmptyState(rr, "crate", run.shopStock.Count == 0 ? "No stock yet" : "Sold out", "Rivet restocks every time the team reaches the shop between levels."); return; }
        // Hover is cleared only on Repaint and set again by the grid on that same pass.
        // _shopHoverShown is copied only at Repaint, so the Layout and Repaint passes of a frame
        // read the same hovered card.
        if (Event.current.type == EventType.Repaint) _shopHover = -1;
        DrawShopGrid(rr, run, entries, open);
        // A hovered card wins over the selected one, and an index outside the current list counts
        // as nothing shown.
        int sh = _shopHoverShown >= 0 && _shopHoverShown < entries.Count ? _shopHoverShown : _shopSel;
        if (sh >= 0 && sh < entries.Count) { _shopShown = ShopEntryDetail(run, entries[sh], open); ShowDetail(_shopShown); }
        else { _shopShown = TabDetail("Select an item", "Its details, a comparison, and Buy, Add to cart and Lock show here."); ShowDetail(_shopShown); return; }
    }

    /// <summary>
    /// Builds the detail panel for one entry into the shared _shopDetail. Every input that can
    /// change the panel's text or buttons goes into a hash. When the hash matches the last one and
    /// the panel has a name, the cached panel is returned untouched.
    /// </summary>
    private DetailInfo ShopEntryDetail(RunSave run, ShopEntry e, bool open)
    {
        var d = _shopDetail;
        bool afford = CanAffordShop(e.price);
        bool hag = Research.Has("haggling");
        var hc = new System.HashCode();
        hc.Add(e.key); hc.Add(e.sold); hc.Add(e.locked); hc.Add(afford); hc.Add(open);
        // Scrap is floored before hashing, so fractional income doesn't force a rebuild every
        // frame. Whole-unit changes still update the affordability text.
        hc.Add(Shop.Price(e.price)); hc.Add((int)Math.Floor(Scrap.Mine));
        hc.Add(ShopTier); hc.Add(FreeLockReadyE); hc.Add(hag ? HaggleMult(e.key) : 0f);
        hc.Add(hag && HaggledThisVisit); hc.Add(_cart.Count); hc.Add(_gearSig); hc.Add(_layoutVersion);
        int sig = hc.ToHashCode();
        if (sig == _shopDetailSig && d.Name != "") return d;
        _shopDetailSig = sig;
        d.Begin(sig.ToString());

        var (name, desc, nc) = EntryLook(e);
        d.Name = name; d.NameColor = nc;
        d.Type = e.kind == "gear" && e.item != null ? Gear.SlotName(e.item.slot) + " · " + Cursed.RarityName(e.item)
            : e.kind == "module" ? "Module" : "Consumable";
        // Featured and sold or locked are separate badges. Can't-afford is skipped once sold, so a
        // sold item never shows two Locked badges.
        if (e.featured) d.Status.Add((UiStatus.New, "Featured deal"));
        if (e.sold) d.Status.Add((UiStatus.Locked, "Sold"));
        else if (e.locked) d.Status.Add((UiStatus.Selected, "Locked for next visit"));
        if (!e.sold && !afford) d.Status.Add((UiStatus.Locked, "Can't afford"));

        if (e.kind == "gear" && e.item != null)
        {
            d.Now = InspectText(e.item, run);
            // Totals are summed twice, once as now and once with this item swapped in. Only stats
            // that move by at least 0.0001 are listed. Whether a change is good flips for stats
            // where lower is better. The label comes from the after value.
            SumGear(run, _gearTotals, null);
            SumGear(run, _gearAfter, e.item);
            for (int i = 0; i < _gearTotals.Length; i++)
            {
                float cur = _gearTotals[i], sw = _gearAfter[i];
                if (Mathf.Abs(cur - sw) < 0.0001f) continue;
                var st = (Stat)i;
                bool good = LowerIsBetter(st) ? sw < cur : sw > cur;
                string curTxt = SplitStat(st, cur).Item1;
                var (swTxt, label) = SplitStat(st, sw);
                d.Next.Add((label, curTxt, swTxt, good));
            }
            d.NextNote = d.Next.Count > 0 ? "If you equip it:" : "If you equip it: no change to your stats.";
        }
        else
            d.Now = desc + (e.kind == "cons"
                    ? "\n<color=#9a9ca0>Works until the next shop visit. One of each per visit, " + Plugin.Cfg.ShopConsumablesPerLevel.Value + " different ones at most (you have " + run.consBought.Count + ").</color>"
                    : "\n<color=#9a9ca0>Goes into your module bag; slot it on the Gear tab.</color>");

        // The shortfall is rounded up: with a price of 120 and 87.4 scrap held, 32.6 is missing
        // and 33 is shown. On a closed shop the closed note replaces the shortfall.
        d.Needs = "Price: " + PriceText(e.price)
            + (!open ? "\n<color=#9a9ca0>The shop is closed: it opens between levels.</color>"
                : !afford && !e.sold ? "\n<color=#ff9a8a>Need " + Scrap.Format(Math.Ceiling(Shop.Price(e.price) - Scrap.Mine)) + " more " + Scrap.Short + ".</color>" : "");
        var ek = e;
        // Enabled only when unsold, the shop is open and it is affordable. The reason text names
        // the first of those that fails, in that order.
        d.Act(e.sold ? "Sold" : "Buy " + Scrap.Price(Shop.Price(e.price)), BtnKind.Primary, !e.sold && open && afford,
            () => AskPurchase("BUY?", "Buy " + name + " for " + Scrap.Price(Shop.Price(ek.price)) + "?", () => BuyEntry(ek)),
            e.sold ? "Already sold." : !open ? "The shop is closed." : "You can't afford it yet.");
        // Adding to the cart skips the affordability check and stores the buy action for later.
        d.Act("Add to cart", BtnKind.Secondary, !e.sold && open, () => CartAdd(name, ek.key, ek.price, () => BuyEntry(ek)), "Only while the shop is open.");
        int fee = Plugin.Cfg.ShopLockFee.Value;
        // "Unlock" wins whenever the entry is locked. Otherwise, below tier 1 the label names the
        // Customer requirement, then a ready free lock is offered before the configured fee.
        string lockTxt = e.locked ? "Unlock" : (ShopTier < 1 ? "Lock (Customer)" : (FreeLockReadyE ? "Lock for next visit (free)" : "Lock for next visit " + Scrap.Price(fee)));
        d.Act(lockTxt, BtnKind.Secondary, !e.sold && open && ShopTier >= 1, () => LockEntry(ek),
            ShopTier < 1 ? "Locking needs Customer reputation." : "Only while the shop is open.");
        if (hag)
        {
            // A multiplier other than 1 means this entry's haggle has been resolved: below 1 it
            // got cheaper, above 1 dearer. The button is disabled after any haggle this visit and
            // never offered for the "lock" key.
            bool done = HaggleMult(e.key) != 1f, haggled = HaggledThisVisit;
            string lbl = done ? (HaggleMult(e.key) < 1f ? "Haggled: -25%" : "Haggled: +10%") : (haggled ? "Haggled this visit" : "Haggle (50/50)");
            // The roll is sent over the network. Its outcome comes back through HaggleMult and
            // HaggledThisVisit, which are both in the signature, so the panel rebuilds when it
            // lands.
            d.Act(lbl, BtnKind.Secondary, !e.sold && open && !haggled && e.key != "lock",
                () => AskConfirm("HAGGLE?", "Haggle over " + name + ": a 50% chance it's 25% cheaper, a 50% chance it's 10% dearer. One haggle per shop visit.", "Haggle", () => Net.SendHaggle(ek.key)),
                "One haggle per shop visit.");
        }
        return d;
    }

    /// <summary>
    /// Returns display name, description and accent colour for an entry. For gear, a unique
    /// description wins over a behaviour line, which wins over the joined stat lines. Modules and
    /// consumables fall back to their id as the name when lookup fails, and to an empty
    /// description.
    /// </summary>
    private (string name, string desc, Color col) EntryLook(ShopEntry e)
    {
        if (e.kind == "gear" && e.item != null)
        {
            var beh = GearX.Behavior(e.item.behavior);
            string desc = e.item.unique != "" ? e.item.uniqueDesc : beh != null ? beh.name + ": " + beh.desc : string.Join(" · ", Lines(e.item));
            return (e.item.name, desc, RarityCol(e.item));
        }
        if (e.kind == "module")
        {
            var m = GearX.Module(e.id);
            return (m?.name ?? e.id, m != null ? FxLine(m.effects) : "", new Color(0.5f, 0.85f, 1f));
        }
        var c = ShopX.Cons(e.id);
        return (c?.name ?? e.id, c?.desc ?? "", new Color(0.75f, 1f, 0.6f));
    }

    /// <summary>
    /// The struck "was" price appears only when Shop.Price comes out below the base. An equal or
    /// higher price shows just the bold figure.
    /// </summary>
    private string PriceText(int basePrice)
    {
        int p = Shop.Price(basePrice);
        return p < basePrice ? "<b>" + Scrap.Price(p) + "</b>" + " <color=#9a9ca0>(was " + basePrice + ")</color>" : "<b>" + Scrap.Price(p) + "</b>";
    }

    private void DrawShopGrid(Rect r, RunSave run, List<ShopEntry> entries, bool open)
    {
        // Three columns from 760 width up, otherwise two. Card height is padding plus a bold name
        // line and two small lines with gaps.
        int cols = r.width >= 760 ? 3 : 2;
        float cw = (ScrollW(r) - (cols - 1) * 8f) / cols, inner = cw - (PadIn * 2f) - 6f, th = (PadIn * 2f) + LineH(_bodyB) + 4 + LineH(_smallLine) + 4 + LineH(_smallLine) + 4;
        // Rows round up: 7 entries in 3 columns need 3 rows. Card i sits at column i % cols and
        // row i / cols, so entry 4 lands in column 1 of row 1.
        int rows = (entries.Count + cols - 1) / cols;
        _shopGridScroll = BeginScroll(ScrollShopGrid, r, _shopGridScroll, new Rect(0, 0, ScrollW(r), rows * (th + 8f)));
        int clicked = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var cr = new Rect((i % cols) * (cw + 8f), (i / cols) * (th + 8f), cw, th);
            var (name, desc, col) = EntryLook(e);
            bool afford = CanAffordShop(e.price);
            bool hov = Hover(cr);
            Box(cr, _shopSel == i, hov, e.sold || !afford);
            Fill(new Rect(cr.x, cr.y, 5f, cr.height), col);
            // Featured cards pulse a border whose alpha swings between 0.1 and 0.7 at three
            // radians per second. With Reduced set they get a steady border instead.
            if (e.featured && !Reduced)
            {
                float p = 0.4f + 0.3f * Mathf.Sin(Time.unscaledTime * 3f);
                Border(new Rect(cr.x - 3, cr.y - 3, cr.width + 6, cr.height + 6), new Color(1f, 0.8f, 0.3f, p), 2f);
            }
            else if (e.featured) Border(cr, new Color(1f, 0.8f, 0.3f), 2f);
            // A flash recorded under this card's display name fades its border from full to zero
            // over 1.5 seconds. Two entries with the same name flash together.
            if (_shopFlash.TryGetValue(name, out float ft) && Time.unscaledTime - ft < 1.5f)
                Border(cr, new Color(1f, 0.85f, 0.35f, 1f - (Time.unscaledTime - ft) / 1.5f), 4f);
            float x = cr.x + 6 + PadIn, y = cr.y + PadIn;
            // No item ever shows a picture of itself: name, one-line description, price
            string st = (e.locked ? "<color=#7fd8ff>LOCKED</color>" + "  " : "") + (e.sold ? "<color=#9a9ca0>SOLD</color>" : "");
            ShadowLabel(new Rect(x, y, inner, LineH(_bodyB)), name.ToUpperInvariant(), _bodyB, e.sold ? TextMuted : col, 1);
            y += LineH(_bodyB) + 4;
            // The description is stripped of rich text and cut to fit one line. The cache key
            // carries the description and rounded width, so each card keeps its own line and resizing refits it.
            Label(new Rect(x, y, inner, LineH(_smallLine) + 2f), FitWidth("sl|" + desc + inner.ToString("0"), StripRich(desc), _smallLine, inner), _smallLine);
            // The price line is pinned to the card's bottom edge rather than following the
            // description.
            y = cr.yMax - PadIn - LineH(_smallLine);
            string price = e.sold ? "" : (afford ? PriceText(e.price) : "<color=#ff9a8a>Need " + Scrap.Format(Math.Ceiling(Shop.Price(e.price) - Scrap.Mine)) + " more " + Scrap.Short + "</color>");
            Label(new Rect(x, y, inner, LineH(_smallLine) + 2f), (st != "" ? st + "  " : "") + price, _smallLine);
            if (Clicked(cr)) clicked = i;
            // Hover counts a focused card, or the mouse only when not in pad mode.
            if (Event.current.type == EventType.Repaint && (IsFocused(cr) || (!_padMode && cr.Contains(Event.current.mousePosition)))) _shopHover = i;
        }
        EndScroll();
        if (Event.current.type == EventType.Repaint) _shopHoverShown = _shopHover;
        // Clicking the selected card deselects it. _shopSel is an index into the current section's
        // list, not into the whole stock.
        if (clicked >= 0) { _shopSel = clicked == _shopSel ? -1 : clicked; _shopInspectScroll = Vector2.zero; Vendor(ShopX.VendorBrowse); }
    }

    private void DrawShopCrates(Rect r, RunSave run, bool open)
    {
        // Luck adds gear luck, a bonus scaled by 10 when difficulty payout is above 1,
        // the threat bonus and the run-shape bonus. It only changes the odds shown and passed to
        // CrateOdds.
        float y = r.y, luck = _stats[Stat.GearLuck] + Mathf.Max(0f, Difficulty.Payout() - 1f) * 10f + RunThreat.LuckBonus(RunThreat.Ahead) + RunShape.LuckBonus;
        for (int k = 0; k < 2; k++)
        {
            bool premium = k == 1;
            int price = ShopX.CratePrice(premium);
            var odds = ShopX.CrateOdds(premium ? 2 : 1, luck);
            var sb = new StringBuilder(premium ? "Rare or better, guaranteed. " : "Uncommon or better, guaranteed. ");
            sb.Append("Your odds now (gear luck raises the rarer rows): ");
            // Odds rows start at the crate's guaranteed minimum rarity, 1 for the plain crate and
            // 2 for premium, so impossible rarities aren't listed.
            for (int j = premium ? 2 : 1; j < odds.Length; j++)
                sb.Append($"<color={Gear.Rarity(j).color}>{Gear.Rarity(j).name} {odds[j]:0.#}%</color>   ");
            sb.Append("\nFixed odds, shown before you buy.");
            // ShopRow returns the y below the row it drew, which stacks the two crates.
            y = ShopRow(r, y, premium ? "Premium Mystery Crate" : "Mystery Crate", sb.ToString(), price, open, () => AskPurchase("BUY A CRATE?", "Buy a " + (premium ? "Premium " : "") + "Mystery Crate for " + Scrap.Price(Shop.Price(price)) + "?", () => BuyCrate(premium)));
        }
    }

    private void DrawShopBuyback(Rect r, RunSave run, bool open)
    {
        if (run.buyback.Count == 0)
        {
            EmptyState(r, "crate", "Nothing to buy back", "Gear you salvage during this shop visit can be bought back here, for exactly what salvaging paid. The list clears when you leave the shop.");
            return;
        }
        float y = r.y;
        {
            Label(new Rect(r.x, y, r.width, LineH(_small) + 2f), "<color=#9a9ca0>Bought back for exactly what salvaging paid (no discounts). The list clears when you leave the shop. Modules stay in your bag.</color>", _small);
            y += LineH(_small) + PadIn - 4f;
        }
        // Iterates over a copy, so the loop is unaffected if the list changes while rows are
        // drawn.
        foreach (var b in new List<BuybackEntry>(run.buyback))
        {
            string desc = Cursed.RarityName(b.item) + " " + Gear.SlotName(b.item.slot) + ": " + string.Join(" · ", Lines(b.item));
            int price = b.price;
            // The 1e-06 slack lets scrap that equals the price within float error still count as
            // enough.
            y = ShopRow(r, y, b.item.name, desc + "\n<color=#9a9ca0>Exact price: " + Scrap.Price(price) + " (discounts don't apply)</color>", price, open && Scrap.Mine + 1e-06 >= price,
                () => AskPurchase("BUY BACK?", "Buy back " + b.item.name + " for " + Scrap.Price(price) + "?", () => BuyBack(b)),
                Scrap.Mine + 1e-06 < price ? "Need " + Scrap.Format(Math.Ceiling(price - Scrap.Mine)) + " more " + Scrap.Short : "");
            // No scrolling here: rows that would start below the area are not drawn.
            if (y > r.yMax) break;
        }
    }

    private void DrawShopWishlist(Rect r, RunSave run)
    {
        float y = r.y;
        Label(new Rect(r.x, y, r.width, LineH(_body) + 2f), "Wishlist: <b>" + ShopX.WishName(run.wishlist) + "</b>", _body);
        y += LineH(_body) + PadIn - 4f;
        var opts = ShopX.WishOptions();
        // An unknown wishlist value gives -1 from IndexOf and is treated as the first option.
        int cur = Mathf.Max(0, opts.IndexOf(run.wishlist));
        var br = new Rect(r.x, y, Mathf.Min(r.width, 520f), BtnH);
        // Both directions wrap. prev adds the count before the modulo, so from index 0 of 4 it
        // goes to 3 instead of a negative index. MarkDirty queues the change to be saved.
        Action next = () => { run.wishlist = opts[(cur + 1) % opts.Count]; _store.MarkDirty(); },
               prev = () => { run.wishlist = opts[(cur - 1 + opts.Count) % opts.Count]; _store.MarkDirty(); };
        if (Btn(br, "Change: " + ShopX.WishName(opts[(cur + 1) % opts.Count]), true)) next();
        // The button cycles forward. The same prev and next actions are also passed to
        // AdjustHandlers for this button's rect.
        AdjustHandlers(br, prev, next);
        y += BtnH + PadIn - 4f;
        Label(new Rect(r.x, y, r.width, TextH("Each restock, one gear slot has a 10% chance to be what you wished for: a piece of the set, or the Unique (Uniques only at Shareholder reputation, or as the featured deal). You get a pop-up when it's in.", _small, r.width) + 2f),
            "Each restock, one gear slot has a 10% chance to be what you wished for: a piece of the set, or the Unique (Uniques only at Shareholder reputation, or as the featured deal). You get a pop-up when it's in.", _small);
    }

    /// <summary>
    /// Rebuilds the vote strip rows from the run-shape state on each call. Voters is at least 1 so
    /// the counts never show a zero total.
    /// </summary>
    private void BuildVoteRows()
    {
        _voteRows.Clear();
        var sh = RunShape.Cur;
        bool inLevel = Game.InLevel();
        int voters = Mathf.Max(1, Game.Players().Count);
        var owed = RunShape.MyOwed();
        // Only the first owed milestone is named, with the rest counted. In a level the button
        // only views it.
        if (owed.Count > 0)
            _voteRows.Add(new VoteRow { Id = "run", Col = new Color(1f, 0.82f, 0.3f), Mine = true, Btn = inLevel ? "View" : "Choose",
                Text = $"<b>MILESTONE {owed[0]} REWARD</b>" + (owed.Count > 1 ? $" (+{owed.Count - 1})" : "") + (inLevel ? "  <color=#9a9ca0>pick it in the truck or shop</color>" : "  <color=#9a9ca0>a Unique or the payout</color>") });
        if (sh.VoteFor != 0 && sh.VoteOptions.Length > 0)
        {
            // MyVote below 0 means this player hasn't voted, so the row is theirs to act on. A
            // vote in range shows by name, using season names for an end-or-endless vote and boon
            // names otherwise.
            bool end = Season.IsSeasonVote(sh.VoteFor), mine = RunShape.MyVote < 0;
            string mv = RunShape.MyVote >= 0 && RunShape.MyVote < sh.VoteOptions.Length ? (end ? Season.OptionName(sh.VoteOptions[RunShape.MyVote]) : BoonName(sh.VoteOptions[RunShape.MyVote])) : "";
            _voteRows.Add(new VoteRow { Id = "run", Col = new Color(0.6f, 0.9f, 1f), Mine = mine, Btn = mine ? "Vote" : "Change",
                Text = $"<b>{(end ? "END OR ENDLESS" : "BOON VOTE")}</b>  {sh.Votes}/{Mathf.Max(1, sh.Voters)} voted" + (mv != "" ? "  <color=#9a9ca0>· your vote: " + mv + "</color>" : "") });
        }
        // Route votes need at least two options. An open vote shows only outside a level. A
        // decided route shows a dismissable row until _routeSeenFor matches this level.
        if (Routes.On && sh.RouteFor >= 0 && sh.RouteOptions.Length > 1)
        {
            if (sh.RouteChosen < 0 && !inLevel)
            {
                bool mine = RunShape.MyRouteVote < 0;
                string mv = !mine && RunShape.MyRouteVote < sh.RouteOptions.Length ? Routes.Name(sh.RouteOptions[RunShape.MyRouteVote]) : "";
                _voteRows.Add(new VoteRow { Id = "route", Col = new Color(0.55f, 0.9f, 0.75f), Mine = mine, Btn = mine ? "Vote" : "Change",
                    Text = $"<b>ROUTE VOTE (LEVEL {sh.RouteFor + 1})</b>  {sh.RouteVotes}/{voters} voted" + (mv != "" ? "  <color=#9a9ca0>· your vote: " + mv + "</color>" : "") });
            }
            else if (sh.RouteChosen >= 0 && sh.RouteChosen < sh.RouteOptions.Length && _routeSeenFor != sh.RouteFor && !inLevel)
                _voteRows.Add(new VoteRow { Id = "route-done", Col = new Color(0.55f, 0.9f, 0.75f), Done = true, Btn = "Dismiss",
                    Text = $"<b>ROUTE (LEVEL {sh.RouteFor + 1}):</b> {Routes.Name(sh.RouteOptions[sh.RouteChosen])}" });
        }
        // A heat vote also needs two offers and shows only outside a level.
        if (Heat.On && sh.HeatFor != 0 && sh.HeatOffer.Length > 1 && !inLevel)
        {
            bool mine = RunShape.MyHeatVote < 0;
            string mv = !mine && RunShape.MyHeatVote < sh.HeatOffer.Length ? Heat.Name(sh.HeatOffer[RunShape.MyHeatVote]) : "";
            _voteRows.Add(new VoteRow { Id = "heat", Col = new Color(1f, 0.55f, 0.3f), Mine = mine, Btn = mine ? "Vote" : "Change",
                Text = $"<b>HEAT VOTE (HEAT {sh.Heat})</b>  {sh.HeatVotes}/{voters} voted" + (mv != "" ? "  <color=#9a9ca0>· your vote: " + mv + "</color>" : "") });
        }
        BuildVoteRowsC(inLevel, voters);
    }

    private string BoonName(string id) { var b = RunShape.Boon(id); return b?.name ?? id; }

    /// <summary>
    /// Draws one row per vote and returns the y where shop content should start. An open vote view
    /// whose row vanished is closed first.
    /// </summary>
    private float DrawShopVoteStrip(Rect area, float y)
    {
        BuildVoteRows();
        if (_shopVote != "" && !_voteRows.Exists(v => v.Id == _shopVote)) _shopVote = "";
        if (_voteRows.Count == 0) return y;
        float h = BtnH;
        foreach (var v in _voteRows)
        {
            var cr = new Rect(area.x, y, area.width, h);
            bool active = _shopVote == v.Id;
            Fill(cr, Color.Lerp(ClassTheme.Cur.Panel, v.Col * 0.4f, 0.25f));
            Fill(new Rect(cr.x, cr.y, 5f, cr.height), v.Col);
            Border(cr, active ? v.Col : new Color(v.Col.r, v.Col.g, v.Col.b, 0.5f), active ? 2f : 1f);
            float bw = Mathf.Max(120f, TextW("> " + v.Btn.ToUpperInvariant(), _btn) + PadIn * 2f);
            var br = new Rect(cr.xMax - bw - 4f, cr.y + 2f, bw, h - 4f);
            Label(new Rect(cr.x + 12f + 4f, cr.y + (h - LineH(_smallLine)) / 2f, br.x - cr.x - PadIn * 2f, LineH(_smallLine) + 2f), v.Text, _smallLine);
            string want = active ? "Back to shop" : v.Btn;
            // Done rows record the level as seen, which drops them on the next build. Other rows
            // toggle their vote view open or shut.
            if (Btn(br, want, true))
            {
                if (v.Done) { _routeSeenFor = RunShape.Cur.RouteFor; MenuSound(UiSound.Tick); }
                else { _shopVote = active ? "" : v.Id; MenuSound(UiSound.Click); }
            }
            // Notice highlights appear only while no vote view is open and the row awaits this
            // player. The shared "run" row stands for both milestone and boon notices.
            if (_shopVote == "" && v.Mine && !v.Done)
            {
                if (v.Id == "run") { NoticeHighlight("milestone", cr, br); NoticeHighlight("boon", cr, br); }
                else NoticeHighlight(v.Id, cr, br);
            }
            y += h + 4f;
        }
        // Adds an 8 gap after the last row, less the 4 already added after it.
        return y + 8f - 4f;
    }

    /// <summary>
    /// Shows the open vote's panel under the strip. Each panel returns the y below what it drew.
    /// </summary>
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
        // A panel that drew nothing leaves y unchanged, so the view closes back to the shop.
        if (y <= body.y) { _shopVote = ""; return; }
        Label(new Rect(body.x, y, body.width, LineH(_small) + 2f), "<color=#9a9ca0>Back to the shop: the button in the strip above, or " + KeyName(Plugin.Cfg.MenuBackKey.Value) + ". The vote view closes once you've voted.</color>", _small);
    }

    /// <summary>
    /// Maps a notice anchor to the strip row that handles it. Boon and milestone share "run", and
    /// any other anchor closes the vote view.
    /// </summary>
    private void OpenShopVoteFor(string anchor) => _shopVote = anchor switch { "route" => "route", "heat" => "heat", "boon" => "run", "milestone" => "run", _ => "" };
}
