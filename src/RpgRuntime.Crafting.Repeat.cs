/*
 * Handles item crafting, gear upgrades and the Host settings tab. For crafting, OpenCraft picks
 * the item, DrawCraftDialog shows the line and recipe picker every GUI pass, and DoCraft checks
 * the item again with CraftBlock before it edits a clone and swaps the clone into the saved
 * inventory. Gear upgrades show a cost row and a confirm dialog, then spend parts in the purchase
 * callback. The shared _craftUid, _craftLine and _craftPick fields carry state from one call to
 * the next. The host part works out the header text, the lobby version pause and how long a
 * joining client waits for the host's settings.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ----- Item crafting: open the CRAFT dialog for a gear item. ------------
        private static string RecipeName(Recipe r) { switch (r) { case Recipe.Legendary: return "Upgrade to Legendary"; case Recipe.Upgrade: return "Upgrade rarity"; case Recipe.Raise: return "Raise a stat"; default: return "Reroll a stat line"; } }

        // Can the account pay this parts cost?
        private bool CanAfford(int[] cost)
        {
            // Only the first four entries are compared, so both Parts and cost must hold at least
            // four counts. A cost of {2,0,1,0} passes only when the first part is at least 2 and
            // the third is at least 1.
            int[] p = Parts;
            for (int i = 0; i < 4; i++) if (p[i] < cost[i]) return false;
            return true;
        }

        /// <summary>
        /// Finds the slot's affix definition for a stat, matching the name without regard to case.
        /// Returns null when the slot is unknown or the stat is not in that slot's pool, and
        /// callers use the null to tell fixed lines apart from craftable ones.
        /// </summary>
        private static AffixDef AffixFor(GearItem g, string stat)
        {
            int slot = Plugin.Rpg.SlotIndex(g.slot);
            if (slot < 0) return null;
            foreach (AffixDef af in Plugin.Rpg.slots[slot].affixes)
                if (string.Equals(af.stat, stat, StringComparison.OrdinalIgnoreCase)) return af;
            return null;
        }

        // The editable lines (a stat on the affix pool) an upgrade or reroll can touch.
        private List<int> CraftLines(GearItem g)
        {
            // Lines whose stat is missing from the slot pool are left out, so an item can have
            // effects that no reroll or raise can pick.
            List<int> ls = new List<int>();
            for (int i = 0; i < g.effects.Length; i++) if (AffixFor(g, g.effects[i].stat) != null) ls.Add(i);
            return ls;
        }

        // Why a recipe can't run on this item right now (empty string = it can).
        private string CraftBlock(GearItem g, Recipe r, int line)
        {
            // The checks run in a fixed order and the first failure gives the message: host
            // switch, craft cap, parts, then the recipe rules.
            if (!Plugin.Cfg.CraftingParts.Value) return "crafting is off on this host";
            // The cap is at least 1, so a config value of 0 or less still allows one craft, even
            // though the message shows the raw config value.
            if (g.crafts >= Mathf.Max(1, Plugin.Cfg.MaxCraftsPerItem.Value))
                return "this item has had its " + Plugin.Cfg.MaxCraftsPerItem.Value + " crafts";
            if (!CanAfford(Cost(r))) return "not enough parts";
            List<int> ls = CraftLines(g);
            // Reroll and Raise return from this branch before the Unique and rarity-upgrade
            // checks, so Unique items can still have their lines rerolled or raised.
            if (r == Recipe.Reroll || r == Recipe.Raise)
            {
                if (ls.Count == 0 || !ls.Contains(line)) return "no stat line to change";
                if (r == Recipe.Raise)
                {
                    EffectDef e = g.effects[line];
                    // The ceiling is the affix maximum scaled by the item's current rarity.
                    // Comparing absolute values with a 0.001 tolerance covers negative affixes and
                    // rounded values. For example, max 10 at mult 1.5 gives a ceiling of 15, so a
                    // line at 15 is blocked.
                    float max = AffixFor(g, e.stat).max * Gear.Rarity(g.rarity).mult;
                    if (Mathf.Abs(e.value) >= Mathf.Abs(max) - 0.001f) return "that stat is already at its maximum";
                }
                return "";
            }
            if (!string.IsNullOrEmpty(g.unique)) return "uniques can't be upgraded";
            // The limit is clamped to at least 0, so a config value of 0 turns off rarity upgrades
            // for every item.
            if (g.rarityUps >= Mathf.Max(0, Plugin.Cfg.MaxRarityUpgrades.Value))
                return "this item's rarity upgrade is used";
            if (r == Recipe.Upgrade)
            {
                // Upgrade is for steps below Epic only. The Epic step has its own Legendary
                // recipe.
                if (g.rarity >= Gear.MaxRarity - 1) return g.rarity >= Gear.MaxRarity ? "already Legendary" : "Epic to Legendary needs the Legendary recipe";
                return "";
            }
            // Every recipe not caught above is Legendary here, and it needs exactly the rarity one
            // below MaxRarity.
            if (g.rarity != Gear.MaxRarity - 1) return "only Epic items";
            return "";
        }

        // Apply a craft: spend parts, mutate the item, count it, notify.
        private void DoCraft(string uid, Recipe r, int line)
        {
            RunSave st = _store.Data;
            int i = st.inventory.FindIndex(x => x.uid == uid);
            if (i < 0) { Toast("That item is gone", Color.gray, 3f); return; }
            GearItem keep = st.inventory[i];
            // The check runs again here because parts, the craft count or the item itself may have
            // changed since the dialog enabled the button.
            string block = CraftBlock(keep, r, line);
            if (block != "") { Toast("Can't craft: " + block, Color.gray, 3f); MenuSound(UiSound.Error); return; }
            System.Random rng = new System.Random();
            // All changes go to a clone, and the inventory entry is replaced only at the end. An
            // early return, such as an empty reroll pool, leaves both the item and the parts as
            // they were.
            GearItem g = Clone(keep);
            RarityDef rd = Gear.Rarity(g.rarity);
            switch (r)
            {
                case Recipe.Reroll:
                    {
                        // New stat: a different affix from this slot's pool (not one the item already has on another line).
                        int slot = Plugin.Rpg.SlotIndex(g.slot);
                        List<AffixDef> pool = new List<AffixDef>(Plugin.Rpg.slots[slot].affixes);
                        // Only stats on the other lines are removed. The rerolled line's own stat
                        // stays in the pool, so a reroll can keep the same stat with a fresh
                        // value.
                        pool.RemoveAll(a => Array.Exists(g.effects, e => !ReferenceEquals(e, g.effects[line])
                            && string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                        if (pool.Count == 0) { Toast("Nothing else to roll for that slot", Color.gray, 3f); return; }
                        AffixDef af = pool[rng.Next(pool.Count)];
                        g.effects[line] = new EffectDef { stat = af.stat, value = RollValue(af, rd.mult, rng) };
                        break;
                    }
                case Recipe.Raise:
                    {
                        // Same stat, up by a quarter of its range, capped at the rarity's maximum (a negative
                        // maximum caps from below).
                        EffectDef e = g.effects[line];
                        AffixDef af = AffixFor(g, e.stat);
                        float hi = af.max * rd.mult;
                        // The step is a quarter of the affix range scaled by rarity. For min 2,
                        // max 10 and mult 1.5, the ceiling is 15 and the step is 12 × 1.5 / 4 = 3,
                        // so 13 becomes 16 and is capped to 15.
                        float v = e.value + (af.max - af.min) * rd.mult / 4f;
                        v = hi >= 0f ? Mathf.Min(v, hi) : Mathf.Max(v, hi);
                        // The rounding follows RollValue's rule: whole numbers when the affix
                        // maximum's size is at least 1.5, two decimals otherwise.
                        g.effects[line] = new EffectDef { stat = e.stat, value = Mathf.Abs(af.max) >= 1.5f ? Mathf.Round(v) : (float)Math.Round(v, 2) };
                        break;
                    }
                // Both Upgrade and Legendary use this branch. Their only difference is the rarity
                // CraftBlock requires.
                default:
                    {
                        // Next rarity: every line scales up, new lines fill up to the new rarity's count, and
                        // an item at rarity 3 or more gets its first socket.
                        int up = Mathf.Min(g.rarity + 1, Gear.MaxRarity);
                        // Each line is scaled by the ratio of the new multiplier to the old one,
                        // and the old one is floored at 0.01 to keep the division safe. Going from
                        // 1.5 to 2.0, the factor is 1.333, so 12 becomes 16 and 0.3 becomes 0.4.
                        float factor = Gear.Rarity(up).mult / Mathf.Max(0.01f, rd.mult);
                        var list = new List<EffectDef>();
                        foreach (EffectDef e in g.effects)
                            list.Add(new EffectDef { stat = e.stat, value = Mathf.Abs(e.value) >= 1.5f ? Mathf.Round(e.value * factor) : (float)Math.Round(e.value * factor, 2) });
                        int slot = Plugin.Rpg.SlotIndex(g.slot);
                        List<AffixDef> pool = new List<AffixDef>(Plugin.Rpg.slots[slot].affixes);
                        // Every stat already on the item is removed, so new lines never repeat a
                        // stat. Filling stops early if the pool runs out before the new rarity's
                        // line count is reached.
                        pool.RemoveAll(a => Array.Exists(g.effects, e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                        while (list.Count < Gear.Rarity(up).affixes && pool.Count > 0)
                        {
                            int at = rng.Next(pool.Count);
                            list.Add(new EffectDef { stat = pool[at].stat, value = RollValue(pool[at], Gear.Rarity(up).mult, rng) });
                            pool.RemoveAt(at);
                        }
                        g.effects = list.ToArray();
                        g.rarity = up;
                        g.rarityUps++;
                        // The socket is added only when the item has none. The modules array gets
                        // one empty entry so its length matches the single socket.
                        if (up >= 3 && g.sockets == 0) { g.sockets = 1; g.modules = new string[] { "" }; }
                        break;
                    }
            }
            // Effects built in the switch are resolved again so their stat lookups are filled in
            // before the item is stored.
            ClassDatabase.ResolveAll("gear " + g.name, g.effects);
            int[] cost = Cost(r); int[] p = Parts;
            // The cost is subtracted in place on the array Parts returns, and only after the craft
            // has succeeded.
            for (int k = 0; k < 4; k++) p[k] -= cost[k];
            g.crafts++;
            Account.Count("crafts", 1);
            // The clone takes the original's inventory position, so its order is kept.
            st.inventory[i] = g;
            // The item was replaced by a fresh copy: flag a stat refresh.
            _statsDirty = true;
            _store.MarkDirty();
            // The save is written right away, so a craft that has been paid for is not lost if the
            // session ends.
            _store.SaveNow();
            RarityDef nd = Gear.Rarity(g.rarity);
            Notify(PopupKind.Loot, "Crafted: " + RecipeName(r) + " on " + g.name + " (" + g.crafts + "/" + Plugin.Cfg.MaxCraftsPerItem.Value + ")", ParseColor(nd.color));
            MenuSound(UiSound.Confirm);
        }

        // One affix roll: a value in the affix's range times the rarity scale, rounded ( whole numbers for
        // large affixes, 2 decimals otherwise ), never zero.
        private static float RollValue(AffixDef af, float mult, System.Random rng)
        {
            // The value is drawn evenly between min and max, then scaled by the multiplier. For
            // min 1, max 5, mult 1.2 and a draw of 0.5, the value is 3 × 1.2 = 3.6, which rounds
            // to 4.
            double raw = (af.min + (af.max - af.min) * rng.NextDouble()) * mult;
            float v = Math.Abs(af.max) >= 1.5f ? (float)Math.Round(raw) : (float)Math.Round(raw, 2);
            if (v != 0) return v;
            // A result that rounds to zero becomes 1, or -1 when the affix maximum is negative,
            // whatever the affix scale.
            return af.max < 0 ? -1f : 1f;
        }

        // Deep copy through JSON, with empty arrays where the copy has none.
        private static GearItem Clone(GearItem g)
        {
            // Serializing and then deserializing gives a copy that shares no objects with the
            // original, so DoCraft can change it freely.
            GearItem n = Json.Deserialize<GearItem>(Json.Serialize(g, false));
            // Null effect arrays become empty arrays before resolving, so later code can loop over
            // them without null checks.
            ClassDatabase.ResolveAll("gear " + n.name, n.effects ?? (n.effects = Array.Empty<EffectDef>()));
            ClassDatabase.ResolveAll("gear " + n.name, n.hidden ?? (n.hidden = Array.Empty<EffectDef>()));
            if (n.modules == null) n.modules = Array.Empty<string>();
            if (n.upFx == null) n.upFx = Array.Empty<EffectDef>();
            if (n.upFxAt == null) n.upFxAt = Array.Empty<int>();
            if (n.upOffer == null) n.upOffer = Array.Empty<EffectDef>();
            // The clone runs the same resolve steps a stored item gets, so it is ready to use in
            // the inventory.
            GearUp.Resolve(n);
            return n;
        }

        // ===== Item crafting dialog

        // Open the CRAFT dialog for an item.
        private void OpenCraft(GearItem g)
        {
            if (!Plugin.Cfg.CraftingParts.Value) { Toast("Crafting is off on this host", Color.gray, 3f); return; }
            if (Starters.Is(g)) { Toast("Starter items can't be crafted", Color.gray, 3f); return; }
            // The dialog saves only the uid, and every frame looks the item up again, so a sold or
            // removed item closes the dialog.
            _craftUid = g.uid;
            List<int> ls = CraftLines(g);
            // The first craftable line is preselected. When there is none, 0 is stored and the
            // picker shows "No stat lines".
            _craftLine = ls.Count > 0 ? ls[0] : 0;
            _craftPick = null;                         // the picker ( every recipe, its cost and whether it is locked )
            OpenDialog(DialogKind.Craft, null);
        }

        // The dialog body: pick a stat line ( << / >> keys ), pick a recipe, confirm, or back out picking.
        private void DrawCraftDialog(Rect win)
        {
            // This runs on every GUI event, so the layout and the lookups are done again on each
            // call.
            GearItem g = _store.Data.FindItem(_craftUid);
            if (g == null) { CloseDialog(DialogChoice.Cancel); return; }
            float pad = S4;
            // The width grows with the font scale up to 1.4. At a scale of 1.2 the dialog is 864
            // wide, but never wider than the window minus a 40 margin.
            float w = Mathf.Min(Mathf.Max(720f, 720f * Mathf.Min(_fontMul, 1.4f)), win.width - 40f);
            float innerW = w - 2 * pad;
            List<int> lines = CraftLines(g);
            RarityDef rd = Gear.Rarity(g.rarity);
            string head = "<color=" + rd.color + "><b>" + rd.name + " " + g.name + "</b></color>   Crafts " + g.crafts + "/" + Plugin.Cfg.MaxCraftsPerItem.Value
                + "   Rarity upgrades " + g.rarityUps + "/" + Plugin.Cfg.MaxRarityUpgrades.Value + "\nYour parts: " + Crafting.Describe(Parts);
            string detail;
            if (_craftPick.HasValue)
            {
                Recipe r = _craftPick.Value;
                // The stat text is shown only for line recipes, and only while the chosen line is
                // still craftable. Otherwise it shows "?".
                string what = r == Recipe.Reroll || r == Recipe.Raise
                    ? (lines.Contains(_craftLine) ? StatInfo.Describe((Stat)g.effects[_craftLine].StatIndex, g.effects[_craftLine].value) : "?") : "";
                detail = "<b>" + RecipeName(r) + "</b>" + (what != "" ? " on \"" + what + "\"" : "") + " for " + Crafting.Describe(Cost(r)) + "?\n"
                    + (r == Recipe.Raise ? "The line goes up by a quarter of its range."
                        : r == Recipe.Reroll ? "The line rolls a new stat and value."
                        : "The item becomes " + Gear.Rarity(Mathf.Min(g.rarity + 1, Gear.MaxRarity)).name + "; its stats scale up.")
                    + " This can't be undone.";
            }
            else detail = lines.Count > 0 ? "Pick a stat line (left / right), then a recipe." : "This item has no stat lines a recipe can change.";

            float headH = LineH(_title), headTextH = TextH(head, _body, innerW), detailH = TextH(detail, _body, innerW);
            int rows = 2;
            // Both modes use two button rows, so the height is the sum of the padding, the
            // measured text blocks and those rows.
            float boxH = 2 * pad + headH + 8f + headTextH + 8f + detailH + 16f + rows * (BtnH + 8f);
            Rect box = new Rect(win.x + (win.width - w) / 2f, win.y + (win.height - boxH) / 2f, w, boxH);
            Fill(win, new Color(0f, 0f, 0f, 0.55f)); Fill(box, ClassTheme.Cur.Panel); Fill(new Rect(box.x, box.y, box.width, 3f), Accent); Border(box, ClassTheme.Cur.Line, 1f);
            float y = box.y + pad;
            ShadowLabel(new Rect(box.x + pad, y, innerW, headH + 2f), "CRAFT", _title, Accent, 3f);
            y += headH + 8f;
            Label(new Rect(box.x + pad, y, innerW, headTextH + 2f), head, _body);
            y += headTextH + 8f;
            Label(new Rect(box.x + pad, y, innerW, detailH + 2f), detail, _body);
            y += detailH + 16f;
            // The confirm view has two columns of buttons (Craft and Back stack in the first). The
            // picker uses three: the line picker and Close in column 0, and the recipes in columns
            // 1 and 2.
            float bw = _craftPick.HasValue ? (innerW - 8f) / 2f : (innerW - 16f) / 3f;
            Rect Cell(int col, int row) { return new Rect(box.x + pad + col * (bw + 8f), y + row * (BtnH + 8f), bw, BtnH); }

            if (_craftPick.HasValue)
            {
                // Keyboard focus is set once, during a repaint, to the first button. Clearing
                // _dialogFocusSet when switching views sets it again.
                if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(Cell(0, 0)); _dialogFocusSet = true; }
                Recipe r = _craftPick.Value;
                if (Btn(Cell(0, 0), "Craft"))
                {
                    // The uid and line are copied into locals before CloseDialog, so DoCraft gets
                    // the values picked in the dialog whatever closing does to the fields.
                    string uid = _craftUid;
                    int line = _craftLine;
                    CloseDialog(DialogChoice.Cancel);
                    DoCraft(uid, r, line);
                }
                else if (Btn(Cell(0, 1), "Back")) { _craftPick = null; _dialogFocusSet = false; }
            }
            else
            {
                // ( one button's label: the line picker's ) - cycled with << / >>
                Rect picker = Cell(0, 0);
                // The index is -1 when _craftLine is not a craftable line. Next then wraps to the
                // first line, and Prev counts from that position.
                int li = lines.IndexOf(_craftLine);
                string linePick = lines.Count == 0 ? "No stat lines" : "Line: " + StatInfo.Describe((Stat)g.effects[_craftLine].StatIndex, g.effects[_craftLine].value);
                // Wrapping uses modulo. With lines {0,2,3}, moving next from 3 goes back to 0 and
                // moving prev from 0 goes to 3.
                Action next = () => { if (lines.Count == 0) return; _craftLine = lines[(li + 1) % lines.Count]; MenuSound(UiSound.Tick); };
                Action prev = () => { if (lines.Count == 0) return; _craftLine = lines[(li + lines.Count - 1) % lines.Count]; MenuSound(UiSound.Tick); };
                if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(picker); _dialogFocusSet = true; }
                // The picker button is enabled only when there is more than one line to cycle
                // through.
                if (Btn(picker, linePick, lines.Count > 1)) next();
                AdjustHandlers(picker, prev, next, null);
                // Returning right after closing stops the recipe buttons from being drawn for an
                // item whose dialog is already closed.
                if (Btn(Cell(0, 1), "Close")) { CloseDialog(DialogChoice.Cancel); return; }
                Recipe[] all = { Recipe.Reroll, Recipe.Raise, Recipe.Upgrade, Recipe.Legendary };
                for (int i = 0; i < 4; i++)
                {
                    Recipe r = all[i];
                    string block = CraftBlock(g, r, _craftLine);
                    int[] cost = Cost(r);
                    string price = "";
                    // The price lists only the part types with a nonzero cost. {2,0,1,0} becomes
                    // the first short name after 2 and the third after 1.
                    for (int k = 0; k < 4; k++) if (cost[k] > 0) price += " " + cost[k] + Crafting.Short[k];
                    // The four recipes form a 2×2 grid: i/2 picks the column after the picker, and
                    // i%2 picks the row. A recipe that CraftBlock blocks is drawn greyed out.
                    if (Btn(Cell(1 + i / 2, i % 2), RecipeName(r) + ":" + price, block == "")) { _craftPick = r; _dialogFocusSet = false; }
                }
            }
        }

        // ===== Gear upgrade ( upgrade a held RPG item with Scrap + crafting parts )

        // One item's upgrade row: the Scrap + parts cost in the label, the next level in the hover tooltip
        // of a greyed-out button; when the next level adds a line, a pick of the offered lines
        // ( compact = true packs two buttons a row ).
        private float DrawUpgradeRow(Rect r, GearItem g, bool shopOpen, bool compact = false)
        {
            // There are three states: the upgrade is unavailable (a greyed box with the reason), a
            // new-line pick is open for this item, or the normal cost button. Each state returns
            // the bottom edge for the caller's layout.
            if (!GearUp.CanUpgrade(g, out string why))
            {
                Box(r, false, false, true);
                Label(new Rect(r.x + 8, r.y + (r.height - LineH(_smallLine)) / 2f, r.width - 16, LineH(_smallLine) + 2),
                    "<color=#9a9ca0>Upgrade: " + why + "</color>", _smallLine);
                return r.yMax;
            }
            // The offer grid shows only for the item whose uid is in _upPickUid, so just one row
            // at a time can be in picking mode.
            if (_upPickUid == g.uid && GearUp.AddsLine(g))
            {
                // New line: pick one of the offered stats.
                EffectDef[] offers = GearUp.Offers(g);
                // The extra cell is the Back button. In compact mode the cells wrap two to a row,
                // so three offers fill two rows.
                int cols = offers.Length + 1;
                int per = compact ? 2 : cols;
                float cw = (r.width - (per - 1) * 4f) / per;
                Rect Cell(int c) { return new Rect(r.x + (c % per) * (cw + 4f), r.y + (c / per) * (r.height + 4f), cw, r.height); }
                for (int i = 0; i < offers.Length; i++)
                {
                    EffectDef e = offers[i];
                    string label = e.StatIndex >= 0 ? StatInfo.Describe((Stat)e.StatIndex, e.value) : e.stat;
                    EffectDef pick = e;
                    // Offer buttons work only while the shop is open, and a click goes straight to
                    // the confirm dialog with the chosen line.
                    if (Btn(Cell(i), label, shopOpen)) AskGearUp(g, pick);
                }
                Rect last = Cell(offers.Length);
                if (Btn(last, "Back")) _upPickUid = "";
                return last.yMax;
            }
            int cost = Shop.Price(ShopX.BasePrice(GearUp.PriceKey(g)));
            int[] parts = GearUp.PartsFor(g);
            // The full label adds the next-level text after its first colon, so it needs NextText
            // to contain a colon.
            string label2 = compact ? "Upgrade +" + (g.up + 1) : "Upgrade +" + (g.up + 1) + "  ·  " + Scrap.Price(cost) + " + " + Crafting.Describe(parts) + "  ·  " + GearUp.NextText(g).Substring(GearUp.NextText(g).IndexOf(':') + 1).Trim();
            // The small 1e-6 tolerance lets a Scrap balance that is exactly equal pass despite
            // float rounding.
            bool ok = CanAfford(parts) && Scrap.Mine + 1e-6 >= cost;
            if (Btn(r, label2, shopOpen && ok))
            {
                // Upgrades that add a line first switch the row into picking mode. Other upgrades
                // go straight to confirmation.
                if (GearUp.AddsLine(g)) { _upPickUid = g.uid; MenuSound(UiSound.Tick); }
                else AskGearUp(g, null);
            }
            // A greyed-out button gets the reason as a hover tooltip.
            if (!(shopOpen && ok) && Hover(r) && Event.current.type == EventType.Repaint)
            {
                // The tooltip reason is chosen in order: shop closed first, then missing parts,
                // then missing Scrap.
                string need = !shopOpen ? "in the shop" : !CanAfford(parts) ? "needs " + Crafting.Describe(parts) : "needs " + Scrap.Price(cost);
                SetTip(r, "UPGRADE +" + (g.up + 1), GearUp.NextText(g), "<color=#ff9a8a>Available " + need + ".</color>");
            }
            return r.yMax;
        }

        /// <summary>
        /// Builds a before-and-after preview and asks for confirmation. The payment and upgrade
        /// happen inside the purchase callback, not here.
        /// </summary>
        private void AskGearUp(GearItem g, EffectDef line)
        {
            if (!GearUp.CanUpgrade(g, out string why)) { Toast(why, Color.gray, 3f); return; }
            string key = GearUp.PriceKey(g);
            int cost = Shop.Price(ShopX.BasePrice(key));
            int[] parts = GearUp.PartsFor(g);
            System.Text.StringBuilder body = new System.Text.StringBuilder();
            int lvl = g.up + 1;
            // A line is added only when a pick was given and this level adds lines. Otherwise the
            // preview is applied with no line.
            bool addLine = line != null && GearUp.AddsLine(g);
            // The preview is a new GearItem holding the fields the upgrade reads, so applying it
            // leaves the stored item's level alone.
            GearItem after = new GearItem { slot = g.slot, rarity = g.rarity, unique = g.unique, cursed = g.cursed, cursedLines = g.cursedLines, hasBase = g.hasBase,
                sockets = g.sockets, effects = g.effects, upFx = g.upFx, upFxAt = g.upFxAt, upSteps = g.upSteps, up = g.up, modules = g.modules };
            GearUp.Apply(after, addLine ? line : null, 0);
            body.Append("<b>+" + g.up + " → +" + lvl + "</b>\n");
            for (int i = 0; i < g.effects.Length; i++)
            {
                EffectDef e = g.effects[i];
                if (e.StatIndex < 0) continue;
                // Current and next values use each line's multiplier on this item and on the
                // preview. The green arrow shows only when they differ by more than 0.001.
                float cur = GearUp.Shown(e.value * GearUp.LineMult(g, i));
                float nxt = GearUp.Shown(e.value * GearUp.LineMult(after, i));
                body.Append(StatInfo.Describe((Stat)e.StatIndex, cur));
                if (Mathf.Abs(nxt - cur) > 0.001f) body.Append("  →  <color=#73ff66>" + StatInfo.Describe((Stat)e.StatIndex, nxt) + "</color>");
                body.Append('\n');
            }
            foreach (EffectDef e in g.upFx)                              // lines added by earlier upgrades
            {
                if (e.StatIndex < 0) continue;
                float cur = GearUp.Shown(e.value * GearUp.UpMult(g, e));
                float nxt = GearUp.Shown(e.value * GearUp.UpMult(after, e));
                body.Append(StatInfo.Describe((Stat)e.StatIndex, cur));
                if (Mathf.Abs(nxt - cur) > 0.001f) body.Append("  →  <color=#73ff66>" + StatInfo.Describe((Stat)e.StatIndex, nxt) + "</color>");
                body.Append('\n');
            }
            if (addLine && line.StatIndex >= 0) body.Append("<color=#73ff66>New line: " + StatInfo.Describe((Stat)line.StatIndex, line.value) + "</color>\n");
            else if (GearUp.IsLineLevel(lvl)) body.Append("<color=#ffd75a>No room for another line: every line gets stronger instead.</color>\n");
            if (after.sockets > g.sockets) body.Append("<color=#73ff66>+1 socket</color>\n");
            body.Append("\nKeeps its set, sockets and modules, attunement, and any Unique or cursed effect.\n");
            body.Append("Cost: " + Scrap.Price(cost) + " and " + Crafting.Describe(parts));
            string uid = g.uid;
            EffectDef pick = line;
            AskConfirm("UPGRADE " + g.name.ToUpperInvariant() + " TO +" + lvl + "?", body.ToString(), "Upgrade", () =>
                Buy(key, "upgrade +" + lvl + " on " + g.name, ShopX.BasePrice(key), () =>
                {
                    GearItem item = _store.Data.FindItem(uid);
                    // The callback runs later, so the item is found again by uid. It must still be
                    // at the level the dialog showed and the parts must still be affordable, which
                    // stops a double or outdated upgrade.
                    if (item == null || item.up != lvl - 1 || !CanAfford(parts))
                    { Toast("The upgrade couldn't finish (item or parts changed) - nothing was upgraded", new Color(1f, 0.5f, 0.4f), 4f); return; }
                    int[] p = Parts;
                    for (int i = 0; i < 4; i++) p[i] -= parts[i];
                    // _lastCharged, the Scrap recorded for this purchase, is passed to the
                    // upgrade. The preview passed 0.
                    GearUp.Apply(item, pick, _lastCharged);
                    _upPickUid = "";
                    _statsDirty = true;
                    _store.MarkDirty();
                    _store.SaveNow();
                    MenuSound(UiSound.Confirm);
                    Notify(PopupKind.Loot, "Upgraded: " + GearUp.Title(item), RarityCol(item));
                    Plugin.Log.LogInfo("[gear] upgraded " + item.name + " to +" + item.up + " (" + (pick != null && item.upFx.Length > 0 ? "new line " + item.upFx[item.upFx.Length - 1].stat : "lines +" + GearUpStepPct() + "%") + ", " + _lastCharged + " Scrap, " + Crafting.Describe(parts) + ").");
                }), false);
        }

        /// <summary>
        /// When the gear pack defines no upgrades, a default GearUpgradeDef provides the step
        /// percentage.
        /// </summary>
        private static float GearUpStepPct() { return (GearX.Pack.upgrades ?? new GearUpgradeDef()).step; }

        // ----- Host settings console ( the Host tab ) -------------------------

        private bool CanEditHost => !Game.IsMultiplayer() || Game.IsMaster();

        public bool HostHasPending => _hostPending.Count > 0;

        // The host runs another version: say so and pause the mod in this lobby.
        public void OnVersionMismatch(string hostVersion)
        {
            // An older host gets one message and a newer host another. Both pause the mod in this
            // lobby.
            bool older = SettingsSync.IsOlder(hostVersion);
            Notify(PopupKind.Other, older
                    ? "The host runs an older version (" + hostVersion + "; Semibot RPG is RepoRPG's old name). Ask them to update to RepoRPG 1.0.88. The mod is paused in this lobby."
                    : "The host runs RepoRPG " + hostVersion + ", you run 1.0.88. The mod is paused in this lobby - everyone needs the same version.",
                new Color(1f, 0.5f, 0.4f), "version");
            Banner(older ? "REPORPG PAUSED: THE HOST NEEDS TO UPDATE" : "REPORPG PAUSED: HOST HAS VERSION " + hostVersion.ToUpperInvariant(), new Color(1f, 0.5f, 0.4f), 10f);
        }

        public void OnHostSettingsUpdated(int changes)
        {
            Notify(PopupKind.Other, "Host updated settings (" + changes + " change" + (changes == 1 ? "" : "s") + ") - open the menu's Host tab to view them",
                new Color(1f, 0.8f, 0.35f), "hostsettings");
        }

        // A joining player waits for the host's settings, asking again every 3 s; after 20 s it uses its own values.
        private bool WaitingForHostSettings()
        {
            // The host or a singleplayer game never waits, and the timer and the timeout notice
            // are reset for the next join.
            if (!Game.IsMultiplayer() || Game.IsMaster()) { _settingsWaitSince = -1f; _settingsTimeoutSaid = false; return false; }
            if (SettingsSync.VersionBlocked) return true;                  // mod paused: keep waiting without asking again
            // Once the host's settings are in force, waiting stops and the start time is cleared.
            if (SettingsSync.Overridden) { _settingsWaitSince = -1f; return false; }
            float now = Time.unscaledTime;
            // The first waiting call records the start time and schedules the first request 3 s
            // later. Starting at t = 100, requests go out at 103, 106 and so on up to 118.
            if (_settingsWaitSince < 0f) { _settingsWaitSince = now; _nextSettingsAsk = now + 3f; }
            // _settingsWaitSince is not reset here, so after the timeout every call returns false
            // until the client becomes host or leaves multiplayer.
            if (now - _settingsWaitSince > 20f)            // the host may not run the mod: don't block forever
            {
                if (!_settingsTimeoutSaid)
                {
                    _settingsTimeoutSaid = true;
                    Plugin.Log.LogWarning("[settings] no host settings after 20 s (the host may not have RepoRPG): using your own values.");
                }
                return false;
            }
            if (now >= _nextSettingsAsk)
            {
                _nextSettingsAsk = now + 3f;
                // Each request asks for both the settings and the run info.
                Net.AskSettings();
                Net.RequestRunInfo();
            }
            return true;
        }

        // The Host tab: the header ( rebuilt twice a second or on a width change ), the difficulty strip,
        // then the body.
        private void DrawHostTab(Rect area)
        {
            bool edit = CanEditHost;
            // Editing is blocked while a transition runs or while a level is loading. The body
            // receives this flag along with the edit rights.
            bool blocked = _transitioning || (Game.InLevel() && Game.IsLoading());
            // The header is costly to build and measure, so it is cached and rebuilt only after
            // 0.5 s or when the width changes by more than half a unit.
            if (Time.unscaledTime - _hostHeadAt >= 0.5f || Mathf.Abs(area.width - _hostHeadW) > 0.5f)
            {
                _hostHeadAt = Time.unscaledTime;
                _hostHeadW = area.width;
                _hostHead = BuildHostHead(edit);
                _hostHeadH = TextH(_hostHead, _body, area.width);
            }
            string head = _hostHead;
            float headH = _hostHeadH;
            Label(new Rect(area.x, area.y, area.width, headH + 2f), head, _body);
            float y = area.y + headH + 8f;
            // The difficulty selector returns the next free y, and the body is drawn from there.
            y = DrawDifficultySelector(area, y, false);
            ShowDetail(TabDetail("Point at a setting", "What it does, when it applies and its default show here."));
            DrawHostTabBody(area, edit, blocked, y);
        }

        // The header text: the role / status line, then this level's scaling, the run's threat and the
        // lobby-size note when they apply.
        private string BuildHostHead(bool edit)
        {
            // Editors see either the settings version with how many players confirmed it, or a
            // singleplayer note. Other players see a version pause message or a read-only notice.
            string head = edit
                ? (Game.IsMultiplayer()
                    ? "You're the host: these rules apply to everyone. Settings version " + SettingsSync.Version + ", confirmed by " + HostSettings.AckedCount(SettingsSync.Version) + " player(s)."
                    : "Your settings (singleplayer). In a lobby the host's apply to everyone.")
                : (SettingsSync.VersionBlocked
                    ? "<color=#ff9999>Paused: the host runs RepoRPG " + SettingsSync.HostModVersion + ", you run 1.0.88.</color>"
                    : "<color=#9a9ca0>[LOCKED] Set by host - read only. Your own config file is never changed.</color>");
            // The per-level scaling note is added only in a level once the player scaling is
            // known.
            string dep = Game.InLevel() && PlayerScaling.Known ? PlayerScaling.DescribeCurrent() : "";
            if (dep != "") head += "\n<color=#ffcc66>This level: " + dep + "</color>";
            string thr = RunThreat.BannerText();
            if (thr != "") head += "\n<color=#ff8c4d>" + thr + "</color>";
            // Another mod controls the lobby size: say so.
            if (BigLobby.StandDown)
                head += "\n<color=#9a9ca0>Lobby size is controlled by " + BigLobby.OtherModName + "; Players/MaxPlayers is ignored.</color>";
            return head;
        }
    }
}
