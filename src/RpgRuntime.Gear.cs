/*
 * Draws the gear tab and builds its text. That covers the item inspect card, the gear-totals
 * summary, the equipped paper doll with its slot tiles, the inventory filter bar, and the side
 * panel with loadouts and module crafting. DrawGearTab drives each frame: it marks new items as
 * seen, refreshes gear, and settles which item to compare on Repaint. It then lays out the doll
 * and side panel on the left and the filters and grid on the right, and passes the compare item to
 * the detail view. Doll tiles write _gearCompareNext during Repaint, and DrawGearTab takes it up
 * on the following Repaint. BuildGearSide uses SumGear to fill _gearTotals and stores
 * _gearSideText, which DrawGearSidePanel displays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // full item card text, cached per item and equipped state
        private string InspectText(GearItem g, RunSave run)
        {
            // The cache key is the uid, plus an "e" suffix while the item is equipped, so an item
            // has separate entries for its equipped and unequipped states. For example, uid "a1"
            // equipped gives key "a1e".
            string key = g.uid + (run.IsEquipped(g) ? "e" : "");
            string cached;
            if (_inspectText.TryGetValue(key, out cached)) return cached;

            StringBuilder sb = new StringBuilder();
            RarityDef rar = Gear.Rarity(g.rarity);
            // Starter items get no upgrade header line.
            if (!Starters.Is(g))
                sb.Append($"<color=#ffd75a>UPGRADE {GearUp.Pips(g)} +{g.up}/{GearUp.Max}</color>\n");

            // Only items at tier 2 or higher mark their strongest line as Tempered. The value -1
            // matches no index, so lower tiers show no Tempered tag.
            int tempered = GearX.Tier(g) >= 2 ? GearX.StrongestLine(g) : -1;
            for (int i = 0; i < g.effects.Length; i++)
            {
                EffectDef fx = g.effects[i];
                if (fx.StatIndex < 0) continue;
                // Index 0 counts as base when hasBase is set, and that check wins over cursed.
                // Otherwise the last cursedLines entries are cursed. With 5 effects and
                // cursedLines 2, indices 3 and 4 get the cursed tag.
                string tag = i == 0 && g.hasBase ? "  <color=#9a9ca0>(base)</color>"
                           : i >= g.effects.Length - g.cursedLines ? "  <color=#E0344B>(cursed)</color>" : "";
                if (i == tempered) tag += "  <color=#ffd75a>(Tempered +25%)</color>";
                if (i == 0 && GearX.Tier(g) >= 3) tag += "  <color=#ffd75a>(Soulbound +25%)</color>";
                // The per-line upgrade multiplier scales the shown value. The tag appears only
                // above 1.001, so a multiplier of about 1 adds no tag. A multiplier of 1.15 shows
                // "(upgraded +15%)".
                float upMult = GearUp.LineMult(g, i);
                if (upMult > 1.001f) tag += $"  <color=#ffd75a>(upgraded +{(upMult - 1f) * 100f:0}%)</color>";
                sb.Append(StatInfo.Describe((Stat)fx.StatIndex, GearUp.Shown(fx.value * upMult))).Append(tag).Append('\n');
            }
            for (int i = 0; i < g.upFx.Length; i++)
            {
                EffectDef fx = g.upFx[i];
                if (fx.StatIndex < 0) continue;
                // upFxAt runs parallel to upFx and supplies the "(+N)" suffix. If upFxAt is
                // shorter, the missing entries show as +0.
                int at = i < g.upFxAt.Length ? g.upFxAt[i] : 0;
                // Upgrade-granted lines use GearUp.UpMult for their scaling instead of the
                // per-line LineMult used above.
                sb.Append(StatInfo.Describe((Stat)fx.StatIndex, GearUp.Shown(fx.value * GearUp.UpMult(g, fx))))
                  .Append($"  <color=#ffd75a>(+{at})</color>\n");
            }

            GearBehaviorDef beh = GearX.Behavior(g.behavior);
            if (beh != null) sb.Append("<color=#7fd8ff><b>" + beh.name + ":</b> " + beh.desc + "</color>\n");
            if (g.unique != "")
            {
                sb.Append("<color=" + rar.color + "><b>UNIQUE:</b> " + g.uniqueDesc + "</color>\n");
                if (g.flavor != "") sb.Append("<color=#9a9ca0><i>\"" + g.flavor + "\"</i></color>\n");
            }
            if (Starters.Is(g)) sb.Append(Starters.Describe(g));
            if (Cursed.Is(g))
            {
                sb.Append(Cursed.Describe(g)).Append('\n');
                if (g.flavor != "") sb.Append("<color=#9a9ca0><i>\"" + g.flavor + "\"</i></color>\n");
                sb.Append("<color=#9a9ca0>One cursed item can be worn at a time. Rerolls change only its normal affixes.</color>\n");
            }
            // The hidden-affix row appears when the item has hidden effects or is at tier 0. Its
            // value is shown only at tier 1 or above with a valid first hidden stat. In every
            // other case the placeholder text is shown.
            if (g.hidden.Length != 0 || GearX.Tier(g) == 0)
            {
                EffectDef hid = g.hidden.Length != 0 ? g.hidden[0] : null;
                if (GearX.Tier(g) >= 1 && hid != null && hid.StatIndex >= 0)
                    sb.Append("<color=#ffd75a>Hidden affix: " + StatInfo.Describe((Stat)hid.StatIndex, hid.value) + "</color>\n");
                else
                    sb.Append("<color=#9a9ca0>Hidden affix: revealed at Bonded</color>\n");
            }

            int tier = GearX.Tier(g);
            // NextTier returns (current progress, amount needed). When need is 0 or less, the
            // "next" hint is left out. At tier 1 with cur 40 and need 100, the hint reads "next:
            // TierNames[1] in 60".
            ValueTuple<int, int> next = GearX.NextTier(g);
            int cur = next.Item1, need = next.Item2;
            sb.Append($"\n<b>Attunement</b> {g.attune}"
                      + (tier > 0 ? "  <color=#ffd75a>" + GearX.TierNames[tier - 1] + "</color>" : "")
                      + (need > 0 ? $"  <color=#9a9ca0>(next: {GearX.TierNames[tier]} in {need - cur})</color>" : "")
                      + "\n");
            // Three milestone rows are shown, and row t is checked once tier exceeds t.
            for (int t = 0; t < 3; t++)
                sb.Append($"<color={(tier > t ? "#73ff66" : "#9a9ca0")}>{(tier > t ? "[x]" : "[ ]")} {GearX.TierAt[t]}: {GearX.TierNames[t]} - {GearMilestoneText(t + 1)}</color>\n");

            if (g.sockets > 0)
            {
                sb.Append("\n<b>Sockets</b>\n");
                // This loop walks the modules array, not the sockets count. An entry whose module
                // lookup returns null is drawn as an empty socket.
                for (int i = 0; i < g.modules.Length; i++)
                {
                    GearModuleDef mod = GearX.Module(g.modules[i]);
                    sb.Append(mod != null ? "<color=#7fd8ff>" + mod.name + "</color>: " + FxLine(mod.effects) + "\n"
                                          : "<color=#9a9ca0>Empty socket</color>\n");
                }
            }
            SetDef set = GearSets.Get(g.@set);
            if (set != null)
            {
                int worn;
                // If none of this set is worn, TryGetValue leaves worn at 0.
                GearSets.Worn(run.EquippedItems()).TryGetValue(set.id, out worn);
                sb.Append('\n').Append(GearSets.Progress(set, worn)).Append('\n');
            }
            if (g.crafts > 0)
                sb.Append($"<color=#9a9ca0>Crafts: {g.crafts}/{Plugin.Cfg.MaxCraftsPerItem.Value}</color>\n");
            // The salvage XP part is shown only when SalvageGivesXp is on. The rarity's salvageXp
            // is doubled for items with the gear.studious effect.
            sb.Append($"<color=#9fe6c0>Salvage: +{SalvagePreview(g)} {Scrap.Short}"
                      + (Plugin.Cfg.SalvageGivesXp.Value ? $", +{Gear.Rarity(g.rarity).salvageXp * (GearX.Has(g, "gear.studious") ? 2 : 1)} XP" : "")
                      + "</color>\n");

            // Trailing newlines are trimmed before the text is cached, so the cached card ends on
            // its last line.
            string text = sb.ToString().TrimEnd('\n');
            _inspectText[key] = text;
            return text;
        }

        private static string ElementText(string stat)
        {
            // Checks element keys 1 through 5 as a "_key" suffix and skips index 0. If no key
            // matches, it returns an empty string.
            for (int i = 1; i <= 5; i++)
            {
                if (stat.EndsWith("_" + Elements.Keys[i], StringComparison.Ordinal))
                    return "<color=#" + ColorUtility.ToHtmlStringRGB(Elements.Colors[i]) + ">Element: " + Elements.Names[i]
                         + " (" + Elements.Status[i] + ")</color> on your weapon's hits (guns, launchers, melee, supported modded weapons; not thrown objects)";
            }
            return "";
        }

        /// <summary>
        /// Joins a module's effects into one comma-separated line. Stat effects use StatInfo,
        /// "gear.elem" effects use ElementText, and anything else uses ResearchEcon.ModuleText,
        /// dropping null or empty results.
        /// </summary>
        private static string FxLine(EffectDef[] fx)
        {
            List<string> parts = new List<string>();
            foreach (EffectDef e in fx)
            {
                if (e.StatIndex >= 0)
                    parts.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
                else if (e.stat.StartsWith("gear.elem", StringComparison.Ordinal))
                    parts.Add(ElementText(e.stat));
                else
                {
                    string t = ResearchEcon.ModuleText(e.stat);
                    if (t != null && t != "") parts.Add(t);
                }
            }
            return string.Join(", ", parts);
        }

        // totals of all equipped gear, optionally with one item swapped into its slot
        private void SumGear(RunSave run, float[] into, GearItem swapIn)
        {
            // The array is zeroed first because each item's stats are added into it with weight 1.
            Array.Clear(into, 0, into.Length);
            SlotDef[] slots = Plugin.Rpg.slots;
            // The swap-in item replaces whatever is equipped in its own slot, for before/after
            // comparisons. If SlotIndex gives -1, no slot is replaced.
            int swapSlot = swapIn != null ? Plugin.Rpg.SlotIndex(swapIn.slot) : -1;
            for (int i = 0; i < slots.Length; i++)
            {
                // The equipped array may be shorter than the slot list, and slots beyond it count
                // as empty.
                GearItem it = i == swapSlot ? swapIn : i < run.equipped.Length ? run.FindItem(run.equipped[i]) : null;
                if (it != null) GearX.AddStats(it, into, 1f);
            }
        }

        private void BuildGearSide(RunSave run)
        {
            SumGear(run, _gearTotals, null);
            StringBuilder sb = new StringBuilder("<b>GEAR TOTALS</b>\n");
            int shown = 0;
            for (int i = 0; i < _gearTotals.Length; i++)
            {
                // Totals within 0.0001 of zero are skipped. Shown entries are paired two per line:
                // an even count ends the line, an odd count adds spacing.
                if (Mathf.Abs(_gearTotals[i]) > 0.0001f)
                    sb.Append(StatInfo.Describe((Stat)i, _gearTotals[i])).Append(++shown % 2 == 0 ? "\n" : "     ");
            }
            if (shown == 0) sb.Append("<color=#9a9ca0>Nothing equipped yet.</color>");
            sb.Append('\n');
            // Each worn set gets a line with its count out of 4. Two pieces turn on the 2-piece
            // bonus, and four turn on both.
            foreach (KeyValuePair<string, int> kv in GearSets.Worn(run.EquippedItems()))
            {
                SetDef set = GearSets.Get(kv.Key);
                if (set != null)
                    sb.Append($"\n<color={set.color}><b>{set.name} set {kv.Value}/4</b></color>"
                              + (kv.Value >= 4 ? " (2 + 4 piece on)" : kv.Value >= 2 ? " (2 piece on)" : ""));
            }
            foreach (GearItem it in run.EquippedItems())
            {
                if (it.unique != "")
                    sb.Append("\n<color=" + Gear.Rarity(it.rarity).color + "><b>" + it.unique + ":</b></color> " + it.uniqueDesc);
                CursedDef cd = Cursed.Def(it.cursed);
                if (cd != null)
                    sb.Append("\n<color=#E0344B><b>" + cd.name + ":</b></color> " + cd.benefit + " <color=#FF8A8A>[!] " + cd.curse + "</color>");
                GearBehaviorDef beh = GearX.Behavior(it.behavior);
                if (beh != null)
                    sb.Append("\n<color=#7fd8ff><b>" + beh.name + "</b></color> (" + it.name + "): " + beh.desc);
                // Only attuned items, tier 1 and up, get a tier line with their attune value.
                int tier = GearX.Tier(it);
                if (tier > 0)
                    sb.Append($"\n<color=#ffd75a>{GearX.TierNames[tier - 1]}</color> {it.name} ({it.attune})");
            }
            // The Gambler's Die note appears only when the die was rolled on the current level
            // index and dieUp is non-empty.
            if (run.dieLevel == RunInfo.LevelIndex && run.dieUp != "")
                sb.Append("\n<color=#ffb21e>Gambler's Die is rolled for this level.</color>");
            _gearSideText = sb.ToString();
        }

        private void DrawGearTab(Rect area)
        {
            RunSave run = _store.Data;
            // The reveal timestamp restarts when MarkGearSeen added new entries, or when new items
            // exist but last frame's count was 0. Marking is skipped while _probeOn is set.
            int newBefore = _newThisView.Count;
            if (!_probeOn) MarkGearSeen();
            if (_newThisView.Count > newBefore || _newThisView.Count > 0 && _gearNewCount == 0)
                _gearRevealAt = Time.unscaledTime;
            _gearNewCount = _newThisView.Count;
            RefreshGear(run);
            // The compare item changes only on Repaint, so IMGUI's Layout and Repaint passes for a
            // frame draw the same detail. It takes the hover queued on the last Repaint, and falls
            // back to the selection.
            if (Event.current.type == EventType.Repaint)
            {
                _gearCompare = _gearCompareNext != "" ? _gearCompareNext : _gearSel;
                _gearCompareNext = "";
            }
            // A selection whose item is no longer in the run is cleared, together with the module
            // pick.
            if (_gearSel != "" && run.FindItem(_gearSel) == null)
            {
                _gearSel = "";
                _modPick = -1;
            }

            // The left column is 42% of the width, clamped to 340–640. An area 1200 wide gives
            // 504.
            float leftW = Mathf.Clamp(area.width * 0.42f, 340f, 640f);
            Rect left = new Rect(area.x, area.y, leftW, area.height);
            Rect right = new Rect(left.xMax + 16f, area.y, area.xMax - left.xMax - 16f, area.height);
            float y = left.y + SectionHeader(left, "EQUIPPED", null);
            float dollH = Mathf.Clamp(left.height * 0.5f, 230f, 440f);
            Rect doll = new Rect(left.x, y, leftW, dollH);
            string clickedSlot = DrawPaperDoll(doll, run);
            Rect side = new Rect(left.x, doll.yMax + 8f, leftW, left.yMax - doll.yMax - 8f);
            if (side.height > 60f) DrawGearSidePanel(side, run);

            float hdr = SectionHeader(new Rect(right.x, right.y, right.width, HeaderH), $"INVENTORY  {run.inventory.Count}/{InventoryCap}", null);
            float fy = right.y + hdr + 4f;
            string slotLbl = "Slot: " + (_gearFilter == "" ? "All" : Gear.SlotName(_gearFilter));
            string rarLbl = "Rarity: " + (_gearRarityF < 0 ? "All" : Gear.Rarity(_gearRarityF).name);
            string kindLbl = GearKinds[_gearKindF];
            string searchLbl = _searching ? (_gearQuery == "" ? "Type..." : _gearQuery + "_")
                                          : (_gearQuery != "" ? "Search: " + _gearQuery : "Search");
            string sortLbl = "Sort: " + GearSorts[_gearSort];
            // Filter buttons sit five to a row when the right column is at least 750 wide,
            // otherwise three. With three per row, buttons 3 and 4 wrap onto a second row. A width
            // of 600 gives buttons (600 - 8) / 3 ≈ 197 wide.
            int perRow = right.width >= 750f ? 5 : 3;
            float fw = (right.width - (perRow - 1) * 4f) / perRow;
            Rect FilterRect(int i) => new Rect(right.x + (i % perRow) * (fw + 4f), fy + (i / perRow) * (BtnH + 4f), fw, BtnH);
            Rect slotR = FilterRect(0), rarR = FilterRect(1), kindR = FilterRect(2), searchR = FilterRect(3), sortR = FilterRect(4);

            SlotDef[] slots = Plugin.Rpg.slots;
            void StepSlot(int dir)
            {
                int cur = -1;
                for (int i = 0; i < slots.Length; i++) if (slots[i].id == _gearFilter) cur = i;
                int n = slots.Length + 1;
                // Cycles through n = slots + 1 positions, where position 0 is "All" (cur = -1).
                // With 4 slots, stepping forward from index 3 gives ((3+1+1)%5+5)%5-1 = -1, which
                // is All. Stepping back from All gives 3. A filter id not found in slots counts as
                // All.
                int nxt = ((cur + 1 + dir) % n + n) % n - 1;
                _gearFilter = nxt < 0 ? "" : slots[nxt].id;
                _gearScroll = Vector2.zero;
            }
            void StepRarity(int dir)
            {
                int n = Gear.Rarities.Length + 1;
                // Rarity uses the same wrap, with -1 meaning All.
                _gearRarityF = ((_gearRarityF + 1 + dir) % n + n) % n - 1;
                _gearScroll = Vector2.zero;
            }
            void StepKind(int dir)
            {
                // Kind and sort wrap around their arrays, with no "All" entry.
                _gearKindF = (_gearKindF + dir + GearKinds.Length) % GearKinds.Length;
                _gearScroll = Vector2.zero;
            }
            void StepSort(int dir)
            {
                _gearSort = (_gearSort + dir + GearSorts.Length) % GearSorts.Length;
                _gearScroll = Vector2.zero;
            }
            Action slotNext = () => StepSlot(1), slotPrev = () => StepSlot(-1);
            Action rarNext = () => StepRarity(1), rarPrev = () => StepRarity(-1);
            Action kindNext = () => StepKind(1), kindPrev = () => StepKind(-1);
            Action sortNext = () => StepSort(1), sortPrev = () => StepSort(-1);

            // A click steps forward. The previous and next actions are also handed to
            // AdjustHandlers for the same rect.
            if (Btn(slotR, slotLbl, true)) slotNext();
            AdjustHandlers(slotR, slotPrev, slotNext, null);
            if (Btn(rarR, rarLbl, true)) rarNext();
            AdjustHandlers(rarR, rarPrev, rarNext, null);
            if (Btn(kindR, kindLbl, true)) kindNext();
            AdjustHandlers(kindR, kindPrev, kindNext, null);
            if (Btn(searchR, searchLbl, true))
            {
                // When a query is set and not being edited, a click clears it. Otherwise the click
                // toggles typing mode.
                if (_gearQuery != "" && !_searching) _gearQuery = "";
                else _searching = !_searching;
            }
            if (Btn(sortR, sortLbl, true)) sortNext();
            AdjustHandlers(sortR, sortPrev, sortNext, null);

            // The grid starts below the filter rows. Integer division gives 4/5+1 = 1 row at five
            // per row, and 4/3+1 = 2 rows at three per row.
            float gridY = fy + (4 / perRow + 1) * (BtnH + 4f) + 4f;
            DrawGearGrid(new Rect(right.x, gridY, right.width, right.yMax - gridY), run);
            ShowDetail(GearDetail(run, run.FindItem(_gearCompare)));

            GearItem sel = run.FindItem(_gearSel);
            if (sel != null)
            {
                // The closure checks IsEquipped again when clicked, so it acts on the item's state
                // at that moment, not at draw time.
                BarAct(run.IsEquipped(sel) ? "Unequip" : "Equip", BtnKind.Primary, true, () =>
                {
                    if (_store.Data.IsEquipped(sel)) Unequip(sel);
                    else Equip(sel);
                }, false, "");
            }
            BarAct("Salvage all Common/Uncommon", BtnKind.Danger, true, AskSalvageBulk, true, "");
            BarNote("[" + KeyName(Plugin.Cfg.SalvageKey.Value) + "] salvages the selected item");
            // A doll click toggles that slot's filter. The grid is already drawn for this frame,
            // so the change shows on the next draw.
            if (clickedSlot != null)
            {
                _gearFilter = clickedSlot == _gearFilter ? "" : clickedSlot;
                _gearScroll = Vector2.zero;
            }
        }

        // returns the slot id that was clicked, or null
        private string DrawPaperDoll(Rect r, RunSave run)
        {
            SlotDef[] slots = Plugin.Rpg.slots;
            // The robot figure sits in the middle, with a column of two tiles on each side. For a
            // width of 600, botW = clamp(156, 90, 170) = 156 and tileW = (600 - 156 - 16) / 2 =
            // 214.
            float botW = Mathf.Clamp(r.width * 0.26f, 90f, 170f);
            float tileW = (r.width - botW - 16f) / 2f;
            float tileH = (r.height - 8f) / 2f;
            Rect bot = new Rect(r.x + tileW + 8f, r.y, botW, r.height);
            Box(bot, false, false, true);
            DrawSemibot(Inset(bot, 8f), run);

            string clicked = null;
            // At most the first four slots get tiles.
            for (int i = 0; i < slots.Length && i < 4; i++)
            {
                string id = slots[i].id;
                // Placement follows the slot id. Weapon goes upper-left, plating lower-left, core
                // upper-right and servos lower-right. Any other id at index 2 or above goes to the
                // right, upper row.
                bool onRight = id == "core" || id == "servos" || i >= 2 && id != "plating" && id != "weapon";
                bool lower = id == "plating" || id == "servos";
                Rect tile = new Rect(onRight ? bot.xMax + 8f : r.x, lower ? r.y + tileH + 8f : r.y, tileW, tileH);
                // Equipped entries are read by the same index as the slot list.
                GearItem it = i < run.equipped.Length ? run.FindItem(run.equipped[i]) : null;
                bool hover = Hover(tile);
                bool filtered = _gearFilter == id;
                Box(tile, filtered || it != null && _gearSel == it.uid, hover, it == null && !hover);
                if (it == null)
                {
                    // Empty tiles count the inventory items for that slot to choose the hint text.
                    int owned = 0;
                    foreach (GearItem inv in run.inventory)
                        if (inv.slot == id) owned++;
                    Placeholder(Inset(tile, PadIn), id, "NO " + slots[i].name.ToUpperInvariant(), SlotDesc(slots[i]).ToUpperInvariant(),
                                ConfirmGlyph(), owned > 0 ? $"SHOW {owned} IN INVENTORY" : "NONE IN INVENTORY YET", owned > 0);
                }
                else
                {
                    DrawSlotTile(tile, slots[i], it);
                }
                // A click reports the slot id. If the tile holds an item, the click also selects
                // it and resets the module pick.
                if (Clicked(tile))
                {
                    clicked = id;
                    if (it != null)
                    {
                        _gearSel = it.uid;
                        _modPick = -1;
                    }
                }
                if (it != null && IsFocused(tile))
                {
                    GearItem item = it;
                    SecondaryAction(tile, "Unequip", () => Unequip(item));
                }
                // On Repaint, a hovered tile (outside pad mode) or a focused tile queues its item
                // as the compare target, which DrawGearTab applies on the next Repaint.
                if (it != null && (hover && !_padMode || IsFocused(tile)) && Event.current.type == EventType.Repaint)
                    _gearCompareNext = it.uid;
            }
            return clicked;
        }

        private void DrawSlotTile(Rect r, SlotDef slot, GearItem g)
        {
            Color col = RarityCol(g);
            // Items of rarity 3 and up get a 3px border instead of 2px.
            Border(r, new Color(col.r, col.g, col.b, 0.9f), g.rarity >= 3 ? 3f : 2f);
            // Unique items get a pulsing outer border unless Reduced is set. Its alpha swings
            // between 0.05 and 0.55.
            if (g.unique != "" && !Reduced)
                Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f),
                       new Color(col.r, col.g, col.b, 0.3f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.5f)), 2f);
            if (Cursed.Is(g)) CursedFrame(r, Time.unscaledTime);
            FlashGear(r, g.uid);

            Rect inner = Inset(r, 10f);
            float icon = Mathf.Min(44f, inner.height * 0.36f);
            DrawSlotIcon(new Rect(inner.x, inner.y, icon, icon), slot.id, col);
            float tx = inner.x + icon + 8f;
            float tw = inner.xMax - tx;
            Label(new Rect(tx, inner.y, tw, LineH(_smallLine) + 2f),
                  "<color=#9a9ca0>" + slot.name.ToUpperInvariant() + "</color>  <color=" + Cursed.RarityHex(g) + ">" + Cursed.RarityName(g).ToUpperInvariant() + "</color>",
                  _smallLine);
            float titleH = Mathf.Min(TextH(GearUp.Title(g).ToUpperInvariant(), _bodyB, tw), LineH(_bodyB) * 2f);
            ShadowLabel(new Rect(tx, inner.y + LineH(_smallLine) + 2f, tw, titleH + 2f), GearUp.Title(g).ToUpperInvariant(), _bodyB, col, 1f);

            // Stat lines start below whichever is taller: the icon, or the slot label plus title.
            float ly = Mathf.Max(inner.y + icon, inner.y + LineH(_smallLine) + 2f + titleH) + 4f;
            List<string> lines = Lines(g);
            float lh = LineH(_smallLine);
            // The count of lines that fit leaves 14px at the bottom for the attune bar and
            // sockets. With 100px free and a line height of 16, six lines fit.
            int fit = Mathf.Max(0, Mathf.FloorToInt((inner.yMax - 14f - ly) / lh));
            for (int i = 0; i < lines.Count && i < fit; i++)
            {
                // On overflow, the last visible row becomes a "+N more" counter that includes
                // itself. With 8 lines and room for 6, row 5 shows "+3 more".
                Label(new Rect(inner.x, ly + i * lh, inner.width, lh + 2f),
                      i == fit - 1 && lines.Count > fit ? $"<color=#9a9ca0>+{lines.Count - i} more</color>" : lines[i], _smallLine);
            }

            // The bar is shortened by 14px per socket plus 6px, so the right-aligned socket
            // squares fit beside it.
            DrawAttuneBar(new Rect(inner.x, inner.yMax - 8f, inner.width - (g.sockets > 0 ? g.sockets * 14f + 6f : 0f), 6f), g);
            for (int s = 0; s < g.sockets; s++)
            {
                Rect sock = new Rect(inner.xMax - (g.sockets - s) * 14f, inner.yMax - 11f, 11f, 11f);
                Fill(sock, new Color(0f, 0f, 0f, 0.7f));
                // A socket is drawn filled only when its module id is non-empty.
                if (s < g.modules.Length && g.modules[s] != "")
                    Fill(new Rect(sock.x + 2f, sock.y + 2f, 7f, 7f), new Color(0.5f, 0.85f, 1f));
                Border(sock, new Color(0.5f, 0.85f, 1f, 0.8f), 1f);
            }
        }

        private void DrawAttuneBar(Rect r, GearItem g)
        {
            ValueTuple<int, int> next = GearX.NextTier(g);
            int cur = next.Item1, need = next.Item2;
            // Fill is progress over need, and full when there is no next tier. Tier 3 and up use
            // the lighter gold.
            float frac = need > 0 ? (float)cur / need : 1f;
            Bar(r, frac, GearX.Tier(g) >= 3 ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.7f, 0.12f));
        }

        /// <summary>
        /// Draws a fading gold border for 1.5 seconds from the time stored for this uid. The entry
        /// is removed once the fade ends.
        /// </summary>
        private void FlashGear(Rect r, string uid)
        {
            float start;
            if (!_gearFlash.TryGetValue(uid, out start)) return;
            float t = (Time.unscaledTime - start) / 1.5f;
            if (t >= 1f)
            {
                _gearFlash.Remove(uid);
                return;
            }
            Border(r, new Color(1f, 0.85f, 0.35f, 1f - t), 4f);
        }

        // blocky robot figure tinted by the rarity of each equipped slot
        private void DrawSemibot(Rect r, RunSave run)
        {
            // The figure is laid out on a 10×16 unit grid, scaled to fit both dimensions and
            // centred in the rect.
            float u = Mathf.Min(r.width / 10f, r.height / 16f);
            float ox = r.center.x - 5f * u;
            float oy = r.center.y - 8f * u;
            Color Of(string slot)
            {
                int idx = Plugin.Rpg.SlotIndex(slot);
                GearItem it = idx >= 0 && idx < run.equipped.Length ? run.FindItem(run.equipped[idx]) : null;
                // Unequipped slots tint their parts a faint white, with alpha 0.12.
                if (it == null) return new Color(1f, 1f, 1f, 0.12f);
                return RarityCol(it);
            }
            void B(float x, float yy, float w, float h, Color c)
            {
                Fill(new Rect(ox + x * u, oy + yy * u, w * u, h * u), c);
            }
            Color body = new Color(0.62f, 0.66f, 0.7f, 0.85f);
            Color visor = new Color(0.08f, 0.09f, 0.1f, 0.9f);
            B(3f, 0.5f, 4f, 3.6f, body);
            B(3.6f, 1.6f, 2.8f, 1.1f, visor);
            B(4.1f, 1.9f, 0.6f, 0.5f, Accent);
            B(5.3f, 1.9f, 0.6f, 0.5f, Accent);
            B(4.6f, 4.1f, 0.8f, 0.6f, body);
            B(2.5f, 4.7f, 5f, 5.2f, body);
            // Slot-tinted parts are drawn after the body blocks, so they lie on top of them.
            B(2.5f, 4.7f, 5f, 0.5f, Of("plating"));
            B(2.5f, 9.4f, 5f, 0.5f, Of("plating"));
            B(4.3f, 6.3f, 1.4f, 1.4f, Of("core"));
            B(0.9f, 4.9f, 1.4f, 4.6f, body);
            B(7.7f, 4.9f, 1.4f, 4.6f, body);
            B(7.5f, 8.6f, 1.8f, 1.6f, Of("weapon"));
            B(3f, 10.1f, 1.6f, 4.6f, body);
            B(5.4f, 10.1f, 1.6f, 4.6f, body);
            B(2.8f, 14.2f, 2f, 0.9f, Of("servos"));
            B(5.2f, 14.2f, 2f, 0.9f, Of("servos"));
        }

        private void DrawGearSidePanel(Rect r, RunSave run)
        {
            Box(r, false, false, false);
            Rect inner = Inset(r, 10f);
            // The footer holds the loadout row, the module-bag label and the craft row. The text
            // area gets whatever height is left and is drawn only when taller than 30px.
            float footH = 2f * BtnH + 4f + LineH(_smallLine) + 4f;
            Rect foot = new Rect(inner.x, inner.yMax - footH, inner.width, footH);
            Rect text = new Rect(inner.x, inner.y, inner.width, foot.y - 8f - inner.y);
            if (text.height > 30f)
            {
                float th = TextH(_gearSideText, _small, ScrollW(text));
                _gearSideScroll = BeginScroll(ScrollGearSide, text, _gearSideScroll, new Rect(0f, 0f, ScrollW(text), th + 4f));
                Label(new Rect(0f, 0f, ScrollW(text), th + 2f), _gearSideText, _small);
                EndScroll();
            }

            bool canSwap = LoadoutSwapAllowed;
            // Six buttons, equip and save for each of three loadouts, share the width with five
            // 4px gaps.
            float bw = (foot.width - 20f) / 6f;
            for (int q = 0; q < 3; q++)
            {
                GearLoadout lo = LoadoutAt(q);
                // Loadout q occupies the button pair that starts at q × 2 × (bw + 4).
                Rect equipR = new Rect(foot.x + q * 2 * (bw + 4f), foot.y, bw, BtnH);
                Rect saveR = new Rect(equipR.xMax + 4f, foot.y, bw, BtnH);
                // Equip is enabled only when swapping is allowed and the loadout holds items,
                // while save is always enabled.
                if (Btn(equipR, $"Equip {q + 1}", canSwap && lo.uids.Length != 0)) ApplyLoadout(q);
                if (Btn(saveR, $"Save {q + 1}", true)) SaveLoadout(q);
            }

            List<string> bag = run.moduleBag;
            // The module list is copied on every draw. _craftModChoice is clamped whenever it is
            // used as an index.
            List<GearModuleDef> mods = new List<GearModuleDef>(GearX.AllModules);
            string modName = mods.Count > 0 ? mods[Mathf.Clamp(_craftModChoice, 0, mods.Count - 1)].name : "-";
            Label(new Rect(foot.x, foot.y + BtnH + 4f, foot.width, LineH(_smallLine) + 2f),
                  $"<color=#7fd8ff>MODULE BAG {bag.Count}/10</color>  " + (canSwap ? "" : "<color=#9a9ca0>(loadouts swap in the truck / shop)</color>"),
                  _smallLine);
            float cy = foot.y + BtnH + 8f + LineH(_smallLine);
            float cw = (foot.width - 4f) / 2f;
            bool crafting = Plugin.Cfg.CraftingParts.Value;
            // Crafting a random module needs the CraftingParts option and the means to pay
            // ModuleRandomCost.
            if (Btn(new Rect(foot.x, cy, cw, BtnH), "Craft module (2S+1C)", crafting && CanAfford(ModuleRandomCost)))
                CraftModule(null);

            Rect chosenR = new Rect(foot.x + cw + 4f, cy, cw, BtnH);
            // Next and previous wrap around the module count, and reset the choice to 0 when there
            // are no modules.
            Action nextMod = () => { _craftModChoice = mods.Count == 0 ? 0 : (_craftModChoice + 1) % mods.Count; };
            Action prevMod = () => { _craftModChoice = mods.Count == 0 ? 0 : (_craftModChoice + mods.Count - 1) % mods.Count; };
            if (Btn(chosenR, "Craft " + modName + " (1P)", crafting && CanAfford(ModuleChosenCost) && mods.Count > 0))
                CraftModule(mods[Mathf.Clamp(_craftModChoice, 0, mods.Count - 1)].id);
            AdjustHandlers(chosenR, prevMod, nextMod, null);
            // When focused, the chosen-module button also offers a secondary action that steps to
            // the next module.
            if (IsFocused(chosenR)) SecondaryAction(chosenR, "Next module", nextMod);
        }
    }
}
