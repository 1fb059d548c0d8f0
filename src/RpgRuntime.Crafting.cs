/*
 * Crafting recipes and the crafting dialog that spends the four part counters on gear.
 * DrawCraftDialog lets the player pick a stat line and a recipe, using CraftBlock to grey out
 * recipes that can't run. The Craft button hands the chosen uid, recipe and line to DoCraft, which
 * checks CraftBlock again and applies the recipe to a JSON clone of the item. Only after that
 * succeeds does it write the clone back, deduct Cost from Parts, count the craft and save.
 * DrawUpgradeRow draws the separate scrap-and-parts upgrade button through GearUp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    /// <summary>
    /// Returns a new four-entry array of part counts, indexed like Parts, so the spare_parts
    /// decrement never builds up across calls. For example, Reroll {3,1,0,0} becomes {2,1,0,0} and
    /// the Legendary recipe {0,0,2,1} becomes {0,0,1,1}.
    /// </summary>
    private static int[] Cost(Recipe r)
    {
        int[] cost = r switch
        {
            Recipe.Reroll => new[] { 3, 1, 0, 0 },
            Recipe.Raise => new[] { 0, 2, 0, 0 },
            Recipe.Upgrade => new[] { 0, 2, 1, 0 },
            _ => new[] { 0, 0, 2, 1 },
        };
        // The "spare_parts" run shape takes one off every cost above one.
        if (RunShape.Has("spare_parts"))
            for (int i = 0; i < cost.Length; i++) if (cost[i] > 1) cost[i]--;
        return cost;
    }

    private static string RecipeName(Recipe r) => r switch { Recipe.Reroll => "Reroll a stat line", Recipe.Raise => "Raise a stat",
        Recipe.Upgrade => "Upgrade rarity", _ => "Upgrade to Legendary" };

    /// <summary>
    /// True only when every one of the four part counters covers its entry in cost. Parts always
    /// has at least four entries.
    /// </summary>
    private bool CanAfford(int[] cost)
    {
        int[] p = Parts;
        for (int i = 0; i < 4; i++) if (p[i] < cost[i]) return false;
        return true;
    }

    /// <summary>The slot's allowed effect of that stat, when the item has it (crafting keeps a line on the
    /// item's own stat, so capped narrow items never pick up an effect they couldn't normally have).</summary>
    private static AffixDef AffixFor(GearItem g, string stat)
    {
        // A slot that isn't found gives null, and so does a stat the slot has no affix for. The
        // first affix whose stat matches, ignoring case, wins.
        int si = Plugin.Rpg.SlotIndex(g.slot);
        if (si < 0) return null;
        foreach (AffixDef af in Plugin.Rpg.slots[si].affixes)
            if (string.Equals(af.stat, stat, StringComparison.OrdinalIgnoreCase)) return af;
        return null;
    }

    /// <summary>Indices of the item's effects that have a slot affix (its craftable lines).</summary>
    private List<int> CraftLines(GearItem g)
    {
        var list = new List<int>();
        for (int i = 0; i < g.effects.Length; i++) if (AffixFor(g, g.effects[i].stat) != null) list.Add(i);
        return list;
    }

    /// <summary>
    /// Returns "" when the craft may run, or else the reason to show. The checks run in order: host
    /// switch, craft cap, parts, then the recipe's own rules, so only the first failing reason is
    /// reported. Math.Max(1, ...) lets a cap of zero or less still allow one craft.
    /// </summary>
    private string CraftBlock(GearItem g, Recipe r, int line)
    {
        if (!Plugin.Cfg.CraftingParts.Value) return "crafting is off on this host";
        if (g.crafts >= Math.Max(1, Plugin.Cfg.MaxCraftsPerItem.Value)) return $"this item has had its {Plugin.Cfg.MaxCraftsPerItem.Value} crafts";
        if (!CanAfford(Cost(r))) return "not enough parts";
        List<int> lines = CraftLines(g);
        switch (r)
        {
            case Recipe.Reroll:
            case Recipe.Raise:
                // Contains also fails when the list is empty. The line must be one of the item's
                // craftable indices.
                if (lines.Count == 0 || !lines.Contains(line)) return "no stat line to change";
                if (r == Recipe.Raise)
                {
                    EffectDef e = g.effects[line];
                    AffixDef af = AffixFor(g, e.stat);
                    // Raise is blocked within 0.001 of the scaled cap. With max 10 and a rarity
                    // mult of 1.5 the cap is 15, so a value of 14.9995 already counts as maxed.
                    if (Mathf.Abs(e.value) >= Mathf.Abs(af.max * Gear.Rarity(g.rarity).mult) - 0.001f)
                        return "that stat is already at its maximum";
                }
                return "";
            case Recipe.Upgrade:
                if (!string.IsNullOrEmpty(g.unique)) return "uniques can't be upgraded";
                if (g.rarityUps >= Mathf.Max(0, Plugin.Cfg.MaxRarityUpgrades.Value)) return "this item's rarity upgrade is used";
                // Upgrade only goes up to Epic. An item one step below MaxRarity has to use the
                // Legendary recipe instead.
                if (g.rarity >= Gear.MaxRarity - 1) return g.rarity >= Gear.MaxRarity ? "already Legendary" : "Epic to Legendary needs the Legendary recipe";
                return "";
            default: // Legendary
                if (!string.IsNullOrEmpty(g.unique)) return "uniques can't be upgraded";
                if (g.rarityUps >= Mathf.Max(0, Plugin.Cfg.MaxRarityUpgrades.Value)) return "this item's rarity upgrade is used";
                // Legendary accepts exactly the rarity one below MaxRarity and no other.
                if (g.rarity != Gear.MaxRarity - 1) return "only Epic items";
                return "";
        }
    }

    /// <summary>
    /// The item is looked up by uid again because the inventory may have changed while the dialog
    /// was open. CraftBlock is rechecked for the same reason.
    /// </summary>
    private void DoCraft(string uid, Recipe r, int line)
    {
        RunSave run = _store.Data;
        int idx = run.inventory.FindIndex(x => x.uid == uid);
        if (idx < 0) { Toast("That item is gone", Color.gray, 3f); return; }
        GearItem g = run.inventory[idx];
        string why = CraftBlock(g, r, line);
        if (why != "") { Toast("Can't craft: " + why, Color.gray, 3f); MenuSound(UiSound.Error); return; }
        var rng = new System.Random();
        // Every change is made on this copy. If the Reroll pool turns out empty, the early return
        // leaves the saved item and the parts untouched.
        GearItem gi = Clone(g);
        // This is the rarity before crafting. Reroll and Raise scale by its mult, and Upgrade
        // divides by it.
        RarityDef was = Gear.Rarity(gi.rarity);
        switch (r)
        {
            case Recipe.Reroll:
            {
                int si = Plugin.Rpg.SlotIndex(gi.slot);
                var pool = new List<AffixDef>(Plugin.Rpg.slots[si].affixes);
                // Stats held by the item's other lines are dropped from the pool. The current
                // line's own stat stays in, so a reroll can land on the same stat with a new
                // value.
                pool.RemoveAll(af => Array.Exists(gi.effects, e => !ReferenceEquals(e, gi.effects[line]) && string.Equals(e.stat, af.stat, StringComparison.OrdinalIgnoreCase)));
                if (pool.Count == 0) { Toast("Nothing else to roll for that slot", Color.gray, 3f); return; }
                AffixDef af2 = pool[rng.Next(pool.Count)];
                gi.effects[line] = new EffectDef { stat = af2.stat, value = RollValue(af2, was.mult, rng) };
                break;
            }
            case Recipe.Raise:
            {
                // A quarter of the stat's range toward its max.
                EffectDef e = gi.effects[line];
                AffixDef af3 = AffixFor(gi, e.stat);
                // With min 2, max 10 and mult 1.5, the bump is 8*1.5/4 = 3 and the top is 15. A
                // value of 13 becomes 16 and is then clamped to 15. When the top is negative, the
                // clamp uses Max instead of Min.
                float bump = (af3.max - af3.min) * was.mult / 4f;
                float top = af3.max * was.mult;
                float v = e.value + bump;
                v = top >= 0 ? Mathf.Min(v, top) : Mathf.Max(v, top);
                // The rounding rule matches RollValue: affixes with |max| of at least 1.5 round to
                // whole numbers, and smaller ones round to two decimals.
                gi.effects[line] = new EffectDef { stat = e.stat, value = Mathf.Abs(af3.max) >= 1.5f ? Mathf.Round(v) : (float)Math.Round(v, 2) };
                break;
            }
            default: // Upgrade / Legendary: up one rarity, values scaled, new stat lines up to the rarity's count
            {
                int nr = Mathf.Min(gi.rarity + 1, Gear.MaxRarity);
                // Existing values are scaled by the ratio of the new mult to the old one, and the
                // 0.01 floor avoids dividing by zero. For example, going from mult 1.0 to 1.25
                // turns 8 into 10. Here the rounding is chosen by each value's own size, not by
                // the affix max.
                float scale = Gear.Rarity(nr).mult / Mathf.Max(0.01f, was.mult);
                var list = new List<EffectDef>();
                foreach (EffectDef e in gi.effects)
                    list.Add(new EffectDef { stat = e.stat, value = Mathf.Abs(e.value) >= 1.5f ? Mathf.Round(e.value * scale) : (float)Math.Round(e.value * scale, 2) });
                int si = Plugin.Rpg.SlotIndex(gi.slot);
                var pool = new List<AffixDef>(Plugin.Rpg.slots[si].affixes);
                pool.RemoveAll(af => list.Exists(e => string.Equals(e.stat, af.stat, StringComparison.OrdinalIgnoreCase)));
                // New lines, each with a stat the item doesn't already have, are added until the
                // new rarity's affix count is reached or the pool runs out.
                while (list.Count < Gear.Rarity(nr).affixes && pool.Count > 0)
                {
                    int k = rng.Next(pool.Count);
                    list.Add(new EffectDef { stat = pool[k].stat, value = RollValue(pool[k], Gear.Rarity(nr).mult, rng) });
                    pool.RemoveAt(k);
                }
                gi.effects = list.ToArray();
                gi.rarity = nr;
                gi.rarityUps++;
                // An item reaching rarity 3 or higher with no sockets gets one socket with an
                // empty module entry.
                if (nr >= 3 && gi.sockets == 0) { gi.sockets = 1; gi.modules = new[] { "" }; }
                break;
            }
        }
        // The changed lines go through the same ResolveAll call that Clone applies to loaded
        // lines.
        ClassDatabase.ResolveAll("gear " + gi.name, gi.effects);
        int[] cost = Cost(r);
        int[] p = Parts;
        // Parts returns the saved array itself, so this in-place subtraction changes the run save
        // directly.
        for (int i = 0; i < 4; i++) p[i] -= cost[i];
        gi.crafts++;
        Account.Count("crafts", 1);
        run.inventory[idx] = gi;
        _statsDirty = true;
        _store.MarkDirty();
        // The craft is written to disk right away instead of waiting for a later save of the dirty
        // store.
        _store.SaveNow();
        RarityDef nd = Gear.Rarity(gi.rarity);
        Notify(PopupKind.Loot, $"Crafted: {RecipeName(r)} on {gi.name} ({gi.crafts}/{Plugin.Cfg.MaxCraftsPerItem.Value})", ParseColor(nd.color));
        MenuSound(UiSound.Confirm);
    }

    private static float RollValue(AffixDef af, float mult, System.Random rng)
    {
        // Draws a value uniformly between min and max, then multiplies it by the rarity mult.
        double raw = (af.min + (af.max - af.min) * rng.NextDouble()) * mult;
        float v = Math.Abs(af.max) >= 1.5f ? (float)Math.Round(raw) : (float)Math.Round(raw, 2);
        // A roll that rounds to exactly zero becomes 1, or -1 when max is negative, so a line
        // never holds 0.
        return v != 0f ? v : (af.max >= 0f ? 1f : -1f);
    }

    /// <summary>Deep copy through a JSON round trip.</summary>
    private static GearItem Clone(GearItem g)
    {
        // The round trip can leave arrays null, so each one gets an empty default. The effect
        // arrays are resolved again, and GearUp.Resolve runs last on the finished copy.
        GearItem c = Json.Deserialize<GearItem>(Json.Serialize(g, false));
        c.effects ??= Array.Empty<EffectDef>();
        ClassDatabase.ResolveAll("gear " + c.name, c.effects);
        c.hidden ??= Array.Empty<EffectDef>();
        ClassDatabase.ResolveAll("gear " + c.name, c.hidden);
        c.modules ??= Array.Empty<string>();
        c.upFx ??= Array.Empty<EffectDef>();
        c.upFxAt ??= Array.Empty<int>();
        c.upOffer ??= Array.Empty<EffectDef>();
        GearUp.Resolve(c);
        return c;
    }

    private void OpenCraft(GearItem g)
    {
        if (!Plugin.Cfg.CraftingParts.Value) { Toast("Crafting is off on this host", Color.gray, 3f); return; }
        if (Starters.Is(g)) { Toast("Starter items can't be crafted", Color.gray, 3f); return; }
        _craftUid = g.uid;
        List<int> lines = CraftLines(g);
        // The dialog starts on the first craftable line. With no craftable lines it falls back to
        // index 0, and CraftBlock then rejects the line recipes.
        _craftLine = lines.Count > 0 ? lines[0] : 0;
        _craftPick = null;
        OpenDialog(DialogKind.Craft);
    }

    /// <summary>
    /// Redrawn every GUI pass. The dialog has two modes: with no _craftPick it shows the line
    /// picker plus four recipe buttons in three rows, and with a pick it shows a single Craft/Back
    /// confirm row. The box height is computed from that row count.
    /// </summary>
    private void DrawCraftDialog(Rect win)
    {
        GearItem g = _store.Data.FindItem(_craftUid);
        if (g == null) { CloseDialog(DialogChoice.Cancel); return; }
        float pad = S4;
        // The 720 px width grows with the font multiplier up to 1.4, which gives 1008 px. It is
        // then limited to the window width minus 40.
        float w = Mathf.Min(Mathf.Max(720f, 720f * Mathf.Min(_fontMul, 1.4f)), win.width - 40f);
        float cw = w - 2 * pad;
        List<int> lines = CraftLines(g);
        RarityDef rd = Gear.Rarity(g.rarity);
        string head = $"<color={rd.color}><b>{rd.name} {g.name}</b></color>   Crafts {g.crafts}/{Plugin.Cfg.MaxCraftsPerItem.Value}" +
                      $"   Rarity upgrades {g.rarityUps}/{Plugin.Cfg.MaxRarityUpgrades.Value}\nYour parts: {Crafting.Describe(Parts)}";
        string line2;
        if (_craftPick != null)
        {
            string stat = _craftPick == Recipe.Reroll || _craftPick == Recipe.Raise
                ? (lines.Contains(_craftLine) ? StatInfo.Describe((Stat)g.effects[_craftLine].StatIndex, g.effects[_craftLine].value) : "?") : "";
            line2 = $"<b>{RecipeName(_craftPick.Value)}</b>{(stat != "" ? " on \"" + stat + "\"" : "")} for {Crafting.Describe(Cost(_craftPick.Value))}?\n" +
                    (_craftPick == Recipe.Raise ? "The line goes up by a quarter of its range."
                    : _craftPick == Recipe.Reroll ? "The line rolls a new stat and value."
                    : "The item becomes " + Gear.Rarity(Mathf.Min(g.rarity + 1, Gear.MaxRarity)).name + "; its stats scale up.") + " This can't be undone.";
        }
        else line2 = lines.Count > 0 ? "Pick a stat line (left / right), then a recipe." : "This item has no stat lines a recipe can change.";
        float header = LineH(_title);
        float hh = TextH(head, _body, cw);
        float h2 = TextH(line2, _body, cw);
        int rows = _craftPick != null ? 1 : 3;
        float h = 2 * pad + header + 8f + hh + 8f + h2 + 16f + rows * (BtnH + 8f);
        Rect box = new Rect(win.x + (win.width - w) / 2f, win.y + (win.height - h) / 2f, w, h);
        Fill(win, new Color(0, 0, 0, 0.55f));
        Fill(box, ClassTheme.Cur.Panel);
        Fill(new Rect(box.x, box.y, box.width, 3f), Accent);
        Border(box, ClassTheme.Cur.Line);
        float y = box.y + pad;
        ShadowLabel(new Rect(box.x + pad, y, cw, header + 2f), "CRAFT", _title, Accent);
        y += header + 8f;
        Label(new Rect(box.x + pad, y, cw, hh + 2f), head, _body);
        y += hh + 8f;
        Label(new Rect(box.x + pad, y, cw, h2 + 2f), line2, _body);
        y += h2 + 16f;
        float bw = (cw - 8f) / 2f;
        Rect Cell(int row, int col) => new Rect(box.x + pad + col * (bw + 8f), y + row * (BtnH + 8f), bw, BtnH);
        if (_craftPick != null)
        {
            Recipe pick = _craftPick.Value;
            Rect doIt = Cell(0, 0);
            // Keyboard focus goes to the first button once, on a repaint. Clearing _dialogFocusSet
            // when the mode changes makes it move again.
            if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(doIt); _dialogFocusSet = true; }
            // The uid and line are copied before CloseDialog runs, so DoCraft gets the values
            // chosen here. The return stops drawing the closed dialog.
            if (Btn(doIt, "Craft", true)) { string u = _craftUid; int li = _craftLine; CloseDialog(DialogChoice.Cancel); DoCraft(u, pick, li); return; }
            if (Btn(Cell(0, 1), "Back", true)) { _craftPick = null; _dialogFocusSet = false; }
            return;
        }
        Rect lineBtn = Cell(0, 0);
        // When _craftLine isn't in the list, cur is -1, so next goes to lines[0]. With three lines
        // and cur 0, prev picks lines[2] and next picks lines[1].
        int cur = lines.IndexOf(_craftLine);
        string lineText = lines.Count == 0 ? "No stat lines" : "Line: " + StatInfo.Describe((Stat)g.effects[_craftLine].StatIndex, g.effects[_craftLine].value);
        System.Action prev = () => { if (lines.Count == 0) return; _craftLine = lines[(cur - 1 + lines.Count) % lines.Count]; MenuSound(UiSound.Tick); };
        System.Action next = () => { if (lines.Count == 0) return; _craftLine = lines[(cur + 1) % lines.Count]; MenuSound(UiSound.Tick); };
        if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(lineBtn); _dialogFocusSet = true; }
        // Cycling is enabled only with two or more lines, which keeps the modulo away from an
        // empty list.
        if (Btn(lineBtn, lineText, lines.Count > 1)) next();
        AdjustHandlers(lineBtn, prev, next);
        if (Btn(Cell(0, 1), "Close", true)) { CloseDialog(DialogChoice.Cancel); return; }
        Recipe[] rs = { Recipe.Reroll, Recipe.Raise, Recipe.Upgrade, Recipe.Legendary };
        for (int i = 0; i < 4; i++)
        {
            Recipe r = rs[i];
            string why = CraftBlock(g, r, _craftLine);
            int[] c = Cost(r);
            string costText = "";
            // Only non-zero parts are listed, each as its count followed by that part's
            // Crafting.Short label.
            for (int k = 0; k < 4; k++) if (c[k] > 0) costText += $" {c[k]}{Crafting.Short[k]}";
            // The buttons fill rows 1 and 2 in two columns: Reroll and Raise on the first row,
            // Upgrade and Legendary on the second. Each is enabled only when CraftBlock returns
            // "".
            if (Btn(Cell(1 + i / 2, i % 2), RecipeName(r) + ":" + costText, why == ""))
            {
                _craftPick = r;
                _dialogFocusSet = false;
            }
        }
    }

    /// <summary>
    /// Returns the bottom y of what it drew so the caller can stack rows. There are three states:
    /// blocked, which shows a grey reason; picking among the new-line offers for the item whose uid
    /// is in _upPickUid; or the plain upgrade button.
    /// </summary>
    private float DrawUpgradeRow(Rect r, GearItem g, bool shopOpen, bool compact = false)
    {
        if (!GearUp.CanUpgrade(g, out string why))
        {
            Box(r, false, false, true);
            Label(new Rect(r.x + 8f, r.y + (r.height - LineH(_smallLine)) / 2f, r.width - 16f, LineH(_smallLine) + 2f),
                "<color=#9a9ca0>Upgrade: " + why + "</color>", _smallLine);
            return r.yMax;
        }
        if (_upPickUid == g.uid && GearUp.AddsLine(g))
        {
            EffectDef[] offers = GearUp.Offers(g);
            int count = offers.Length + 1;
            // Compact mode wraps two cells per row. Otherwise every cell sits on one row. With
            // three offers there are four cells, so compact mode puts cell 3 in column 1 of row 1.
            int per = compact ? 2 : count;
            float w = (r.width - (per - 1) * 4f) / per;
            Rect Cell(int q) => new Rect(r.x + q % per * (w + 4f), r.y + q / per * (r.height + 4f), w, r.height);
            for (int i = 0; i < offers.Length; i++)
            {
                EffectDef offer = offers[i];
                string text = offer.StatIndex >= 0 ? StatInfo.Describe((Stat)offer.StatIndex, offer.value) : offer.stat;
                if (Btn(Cell(i), text, shopOpen)) AskGearUp(g, offer);
            }
            Rect back = Cell(offers.Length);
            if (Btn(back, "Back", true)) _upPickUid = "";
            return back.yMax;
        }
        int price = Shop.Price(ShopX.BasePrice(GearUp.PriceKey(g)));
        int[] parts = GearUp.PartsFor(g);
        string label = compact
            ? $"Upgrade +{g.up + 1}"
            : $"Upgrade +{g.up + 1}  ·  {Scrap.Price(price)} + {Crafting.Describe(parts)}  ·  {GearUp.NextText(g).Substring(GearUp.NextText(g).IndexOf(':') + 1).Trim()}";
        // The 1e-6 tolerance keeps a scrap total equal to the price from failing on float error.
        bool affordable = CanAfford(parts) && Scrap.Mine + 1e-6 >= price;
        if (Btn(r, label, shopOpen && affordable))
        {
            // Items that add a line go into offer-pick mode first. Others go straight to AskGearUp
            // with no offer.
            if (GearUp.AddsLine(g)) { _upPickUid = g.uid; MenuSound(UiSound.Tick); }
            else AskGearUp(g, null);
        }
        if (!shopOpen || !affordable)
        {
            // The tooltip names the first missing requirement: shop first, then parts, then scrap.
            string where = !shopOpen ? "in the shop" : !CanAfford(parts) ? "needs " + Crafting.Describe(parts) : "needs " + Scrap.Price(price);
            if (Hover(r) && Event.current.type == EventType.Repaint)
                SetTip(r, $"UPGRADE +{g.up + 1}", GearUp.NextText(g), "<color=#ff9a8a>Available " + where + ".</color>");
        }
        return r.yMax;
    }
}
