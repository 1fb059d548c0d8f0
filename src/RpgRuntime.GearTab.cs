/*
 * Draws the gear tab of an immediate-mode menu and builds the text it shows. On each pass
 * DrawGearTab marks new items as seen and refreshes gear, then lays out two columns. The left
 * column holds the paper doll and side panel, the right column the filter buttons and inventory
 * grid, followed by the detail card and action bar entries. InspectText builds an item's
 * description once and caches it in _inspectText. BuildGearSide totals every worn stat through
 * SumGear into _gearTotals and stores the panel text in _gearSideText. Tiles that are hovered or
 * focused write _gearCompareNext during Repaint, and the next Repaint moves it into _gearCompare,
 * so the detail card follows the pointer one repaint later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using MenuLib;
using MenuLib.MonoBehaviors;
using ExitGames.Client.Photon;

namespace RepoRPG
{
    // Gear tab: paper doll, inventory filters, item inspection and the side panel.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Builds the rich-text inspection for one item and caches it in _inspectText. The cache
        /// key adds "e" when the item is worn, so uid "a1" caches as "a1" in the bag and "a1e" when
        /// equipped. A cached entry is returned as is until _inspectText is cleared, so changes to
        /// the item show only after that.
        /// </summary>
        private string InspectText(GearItem g, RunSave run)
        {
            string key = g.uid + (run.IsEquipped(g) ? "e" : "");
            if (_inspectText.TryGetValue(key, out string cached)) return cached;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            RarityDef rd = Gear.Rarity(g.rarity);
            // Starter items get no upgrade header.
            if (!Starters.Is(g)) sb.Append($"<color=#ffd75a>UPGRADE {GearUp.Pips(g)} +{g.up}/{GearUp.Max}</color>\n");
            // From tier 2 up, the line index returned by GearX.StrongestLine gets the Tempered
            // tag; -1 matches no index, so below tier 2 nothing is tagged.
            int tempered = GearX.Tier(g) >= 2 ? GearX.StrongestLine(g) : -1;
            for (int i = 0; i < g.effects.Length; i++)
            {
                var ef = g.effects[i];
                // Effects with a negative StatIndex are skipped entirely.
                if (ef.StatIndex < 0) continue;
                // Index 0 is checked first, so a base line is never also tagged cursed. Otherwise
                // the last cursedLines entries are cursed: with 5 effects and cursedLines 2,
                // indices 3 and 4 are tagged.
                string cursed = i == 0 && g.hasBase ? "  <color=#9a9ca0>(base)</color>"
                    : i >= g.effects.Length - g.cursedLines ? "  <color=#E0344B>(cursed)</color>" : "";
                if (i == tempered) cursed += "  <color=#ffd75a>(Tempered +25%)</color>";
                if (i == 0 && GearX.Tier(g) >= 3) cursed += "  <color=#ffd75a>(Soulbound +25%)</color>";
                // The shown value is the raw value times the upgrade multiplier. The tag appears
                // only above 1.001 so float noise on an unupgraded line stays hidden; for example,
                // 1.15 shows "(upgraded +15%)".
                float um = GearUp.LineMult(g, i);
                if (um > 1.001f) cursed += $"  <color=#ffd75a>(upgraded +{(um - 1f) * 100f:0}%)</color>";
                sb.Append(StatInfo.Describe((Stat)ef.StatIndex, GearUp.Shown(ef.value * um))).Append(cursed).Append('\n');
            }
            for (int i = 0; i < g.upFx.Length; i++)
            {
                var ef = g.upFx[i];
                if (ef.StatIndex < 0) continue;
                // upFxAt runs parallel to upFx and holds the pip count for each upgrade effect; if
                // it is shorter than upFx, the missing entries show +0.
                int pips = i < g.upFxAt.Length ? g.upFxAt[i] : 0;
                sb.Append(StatInfo.Describe((Stat)ef.StatIndex, GearUp.Shown(ef.value * GearUp.UpMult(g, ef))))
                  .Append($"  <color=#ffd75a>(+{pips})</color>\n");
            }
            GearBehaviorDef bh = GearX.Behavior(g.behavior);
            if (bh != null) sb.Append($"<color=#7fd8ff><b>{bh.name}:</b> {bh.desc}</color>\n");
            if (g.unique != "")
            {
                sb.Append($"<color={rd.color}><b>UNIQUE:</b> {g.uniqueDesc}</color>\n");
                if (g.flavor != "") sb.Append($"<color=#9a9ca0><i>\"{g.flavor}\"</i></color>\n");
            }
            if (Starters.Is(g)) sb.Append(Starters.Describe(g));
            if (Cursed.Is(g))
            {
                sb.Append(Cursed.Describe(g)).Append('\n');
                if (g.flavor != "") sb.Append($"<color=#9a9ca0><i>\"{g.flavor}\"</i></color>\n");
                sb.Append("<color=#9a9ca0>One cursed item can be worn at a time. Rerolls change only its normal affixes.</color>\n");
            }
            // The hidden-affix row appears when the item has a hidden affix or is still tier 0.
            // The value is revealed only from tier 1 with a valid stat; every other case shows the
            // "revealed at Bonded" placeholder.
            if (g.hidden.Length > 0 || GearX.Tier(g) == 0)
            {
                EffectDef hid = g.hidden.Length > 0 ? g.hidden[0] : null;
                if (GearX.Tier(g) >= 1 && hid != null && hid.StatIndex >= 0)
                    sb.Append($"<color=#ffd75a>Hidden affix: {StatInfo.Describe((Stat)hid.StatIndex, hid.value)}</color>\n");
                else sb.Append("<color=#9a9ca0>Hidden affix: revealed at Bonded</color>\n");
            }
            int tier = GearX.Tier(g);
            // dwells and needed drive the "next" hint. The current tier name is TierNames[tier -
            // 1], the next is TierNames[tier], and the remaining count is needed - dwells: with 3
            // of 5, it reads "in 2". When needed is 0, the hint is left out.
            var (dwells, needed) = GearX.NextTier(g);
            sb.Append($"\n<b>Attunement</b> {g.attune}" + (tier > 0 ? $"  <color=#ffd75a>{GearX.TierNames[tier - 1]}</color>" : "")
                + (needed > 0 ? $"  <color=#9a9ca0>(next: {GearX.TierNames[tier]} in {needed - dwells})</color>" : "") + "\n");
            // Lists all three milestones; milestone t is checked once the tier exceeds t.
            for (int t = 0; t < 3; t++)
                sb.Append($"<color={(tier > t ? "#73ff66" : "#9a9ca0")}>{(tier > t ? "[x]" : "[ ]")} {GearX.TierAt[t]}: {GearX.TierNames[t]} - {GearMilestoneText(t + 1)}</color>\n");
            if (g.sockets > 0)
            {
                sb.Append("\n<b>Sockets</b>\n");
                // Walks the modules array, not the socket count. Any module id that GearX.Module
                // cannot resolve is shown as an empty socket.
                for (int m = 0; m < g.modules.Length; m++)
                {
                    var md = GearX.Module(g.modules[m]);
                    sb.Append(md != null ? $"<color=#7fd8ff>{md.name}</color>: {FxLine(md.effects)}\n" : "<color=#9a9ca0>Empty socket</color>\n");
                }
            }
            var set = GearSets.Get(g.@set);
            if (set != null)
            {
                // If the set is not worn, TryGetValue leaves worn at 0, so Progress still gets a
                // count.
                GearSets.Worn(run.EquippedItems()).TryGetValue(set.id, out int worn);
                sb.Append('\n').Append(GearSets.Progress(set, worn)).Append('\n');
            }
            if (g.crafts > 0) sb.Append($"<color=#9a9ca0>Crafts: {g.crafts}/{Plugin.Cfg.MaxCraftsPerItem.Value}</color>\n");
            // The XP preview appears only when salvage grants XP, and it doubles for items that
            // have gear.studious.
            sb.Append($"<color=#9fe6c0>Salvage: +{SalvagePreview(g)} {Scrap.Short}" + (Plugin.Cfg.SalvageGivesXp.Value ? $", +{Gear.Rarity(g.rarity).salvageXp * (GearX.Has(g, "gear.studious") ? 2 : 1)} XP" : "") + "</color>\n");
            // Trailing newlines from the last appended row are trimmed before the text is cached.
            string text = sb.ToString().TrimEnd('\n');
            _inspectText[key] = text;
            return text;
        }

        /// <summary>
        /// Returns the element text for a stat id whose ordinal suffix is "_" plus one of
        /// Elements.Keys[1..5]. Entry 0 is never tested, and an id with no matching suffix returns
        /// an empty string.
        /// </summary>
        private static string ElementText(string stat)
        {
            for (int i = 1; i <= 5; i++)
                if (stat.EndsWith("_" + Elements.Keys[i], StringComparison.Ordinal))
                    return "<color=#" + ColorUtility.ToHtmlStringRGB(Elements.Colors[i]) +
                        ">Element: " + Elements.Names[i] + " (" + Elements.Status[i] +
                        ")</color> on your weapon's hits (guns, launchers, melee, supported modded weapons; not thrown objects)";
            return "";
        }

        /// <summary>
        /// Joins the effects' descriptions with ", " in three ways. Real stats go through
        /// StatInfo.Describe, "gear.elem" ids through ElementText, and any other id through
        /// ResearchEcon.ModuleText. Effects that produce no text are dropped.
        /// </summary>
        private static string FxLine(EffectDef[] fx)
        {
            List<string> parts = new List<string>();
            foreach (var e in fx)
                if (e.StatIndex >= 0) parts.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
                else if (e.stat.StartsWith("gear.elem", StringComparison.Ordinal))
                    parts.Add(ElementText(e.stat));
                else
                {
                    // A null or empty module text adds nothing to the list.
                    string s = ResearchEcon.ModuleText(e.stat);
                    if (s != null && s != "") parts.Add(s);
                }
            return string.Join(", ", parts);
        }

        // All equipped pieces; swapIn overrides the piece in its own slot.
        private void SumGear(RunSave run, float[] into, GearItem swapIn)
        {
            // Clearing first makes each call a fresh total rather than adding onto the last one.
            Array.Clear(into, 0, into.Length);
            var slots = Plugin.Rpg.slots;
            // A swap item replaces whatever sits in its own slot, even when that slot is empty.
            // This lets a caller total the worn gear as if that piece were worn.
            int swapSlot = swapIn != null ? Plugin.Rpg.SlotIndex(swapIn.slot) : -1;
            for (int i = 0; i < slots.Length; i++)
            {
                // If equipped is shorter than the slot list, the extra slots count as empty.
                var g = i == swapSlot ? swapIn
                    : (i < run.equipped.Length ? run.FindItem(run.equipped[i]) : null);
                if (g != null) GearX.AddStats(g, into, 1f);
            }
        }

        /// <summary>
        /// Rebuilds the cached side-panel text: stat totals first, then worn set progress, then
        /// notes for uniques, curses, behaviours and attuned pieces. The text goes into
        /// _gearSideText.
        /// </summary>
        private void BuildGearSide(RunSave run)
        {
            SumGear(run, _gearTotals, null);
            var sb = new System.Text.StringBuilder("<b>GEAR TOTALS</b>\n");
            int n = 0;
            // Totals within 0.0001 of zero are left out. Stats are paired two per row: an even
            // running count ends the row and an odd one adds spacing, so three stats give "A
            // B" on one row and "C     " on the next.
            for (int i = 0; i < _gearTotals.Length; i++)
                if (Mathf.Abs(_gearTotals[i]) > 0.0001f)
                    sb.Append(StatInfo.Describe((Stat)i, _gearTotals[i])).Append((++n) % 2 == 0 ? "\n" : "     ");
            if (n == 0) sb.Append("<color=#9a9ca0>Nothing equipped yet.</color>");
            sb.Append('\n');
            foreach (var kv in GearSets.Worn(run.EquippedItems()))
            {
                var set = GearSets.Get(kv.Key);
                // Set bonuses switch on at 2 and 4 worn pieces, and the label names which bonuses
                // are active.
                if (set != null) sb.Append($"\n<color={set.color}><b>{set.name} set {kv.Value}/4</b></color>" + (kv.Value >= 4 ? " (2 + 4 piece on)" : kv.Value >= 2 ? " (2 piece on)" : ""));
            }
            foreach (var g in run.EquippedItems())
            {
                if (g.unique != "")
                    sb.Append($"\n<color={Gear.Rarity(g.rarity).color}><b>{g.unique}:</b></color> {g.uniqueDesc}");
                var c = Cursed.Def(g.cursed);
                if (c != null)
                    sb.Append($"\n<color=#E0344B><b>{c.name}:</b></color> {c.benefit} <color=#FF8A8A>[!] {c.curse}</color>");
                var bh = GearX.Behavior(g.behavior);
                if (bh != null)
                    sb.Append($"\n<color=#7fd8ff><b>{bh.name}</b></color> ({g.name}): {bh.desc}");
                int t = GearX.Tier(g);
                if (t > 0) sb.Append($"\n<color=#ffd75a>{GearX.TierNames[t - 1]}</color> {g.name} ({g.attune})");
            }
            // The die note shows only when the roll was made on the current level and names an
            // upgrade.
            if (run.dieLevel == RunInfo.LevelIndex && run.dieUp != "")
                sb.Append("\n<color=#ffb21e>Gambler's Die is rolled for this level.</color>");
            _gearSideText = sb.ToString();
        }

        private void DrawGearTab(Rect area)
        {
            var run = _store.Data;
            // The count of new items is taken before MarkGearSeen, so the reveal check below can
            // tell whether new items arrived during this view.
            int watched = _newThisView.Count;
            // A probe may enter any tab in a scratch run; it must not mark real items as seen.
            if (!_probeOn) MarkGearSeen();
            // The reveal animation restarts when new items were added this view, or when new items
            // exist but the previous count was 0.
            if (_newThisView.Count > watched || (_newThisView.Count > 0 && _gearNewCount == 0))
                _gearRevealAt = Time.unscaledTime;
            _gearNewCount = _newThisView.Count;
            RefreshGear(run);
            // _gearCompare changes only on Repaint, so the event passes between repaints all see
            // the same card.
            if (Event.current.type == EventType.Repaint)
            {
                _gearCompare = _gearCompareNext != "" ? _gearCompareNext : _gearSel;
                _gearCompareNext = "";
            }
            // If the selected item is gone, for example after being salvaged, the selection and
            // module pick are cleared.
            if (_gearSel != "" && run.FindItem(_gearSel) == null) { _gearSel = ""; _modPick = -1; }

            // The left column takes 42% of the width, clamped to 340..640; a 1200-wide area gives
            // 504, and a 600-wide area gives 340.
            float split = Mathf.Clamp(area.width * 0.42f, 340f, 640f);
            Rect left = new Rect(area.x, area.y, split, area.height);
            var right = new Rect(left.xMax + 16f, area.y, area.xMax - left.xMax - 16f, area.height);
            float fy = right.y, y = left.y + SectionHeader(left, "EQUIPPED");
            // The doll takes half the column height, clamped to 230..440; the side panel gets what
            // remains below it.
            float dollH = Mathf.Clamp(left.height * 0.5f, 230f, 440f);
            Rect dollR = new Rect(left.x, y, split, dollH);
            string dollSlot = DrawPaperDoll(dollR, run);
            // The lower half is live gear math: loadouts, set progress, uniques.
            Rect playR = new Rect(left.x, dollR.yMax + 8f, split, left.yMax - dollR.yMax - 8f);
            if (playR.height > 60f) DrawGearSidePanel(playR, run);

            fy += SectionHeader(new Rect(right.x, right.y, right.width, HeaderH), $"INVENTORY  {run.inventory.Count}/{InventoryCap}");
            fy += 4f;
            string slotLbl = "Slot: " + (_gearFilter == "" ? "All" : Gear.SlotName(_gearFilter));
            string rarLbl = "Rarity: " + (_gearRarityF < 0 ? "All" : Gear.Rarity(_gearRarityF).name);
            string kindLbl = GearKinds[_gearKindF];
            string serLbl = _searching ? _gearQuery == "" ? "Type..." : _gearQuery + "_"
                : (_gearQuery != "" ? "Search: " + _gearQuery : "Search");
            string sortLbl = "Sort: " + GearSorts[_gearSort];
            // The five filter buttons fit in one row when the area is at least 750 wide; otherwise
            // they use rows of three, which takes two rows.
            int perRow = right.width >= 750f ? 5 : 3;
            float fw = (right.width - (perRow - 1) * 4f) / perRow;
            // Button i goes in column i % perRow and row i / perRow, with a 4-pixel gap between
            // buttons.
            Rect FilterRect(int i) => new Rect(right.x + (i % perRow) * (fw + 4f), fy + (i / perRow) * (BtnH + 4f), fw, BtnH);
            Rect sl = FilterRect(0), rl = FilterRect(1), kl = FilterRect(2);
            Rect se = FilterRect(3), so = FilterRect(4);
            var slots = Plugin.Rpg.slots;
            // Position 0 is "All", position k + 1 is slots[k].
            Action<int> stepSlot = d =>
            {
                int at = -1;
                for (int k = 0; k < slots.Length; k++) if (slots[k].id == _gearFilter) at = k;
                int count = slots.Length + 1;
                // Position 0 is "All" and slot k is k + 1. With 4 slots and the filter on slot 3,
                // the position is 4, and +1 wraps to 0, which is All. The second modulo fixes
                // negative steps: from All, -1 gives -1 % 5 = -1, which becomes 4, which is
                // slots[3].
                int next = ((at + 1 + d) % count + count) % count;
                _gearFilter = next == 0 ? "" : slots[next - 1].id;
            };
            Action slotNext = () => stepSlot(1), slotPrev = () => stepSlot(-1);
            // The rarity filter cycles All → 2 → 3 → 4 → All, and rarPrev goes the opposite way;
            // rarities 0 and 1 cannot be picked here.
            Action rarNext = () => _gearRarityF = _gearRarityF < 0 ? 2 : _gearRarityF + 1 > 4 ? -1 : _gearRarityF + 1;
            Action rarPrev = () => _gearRarityF = _gearRarityF < 0 ? 4 : _gearRarityF - 1 < 2 ? -1 : _gearRarityF - 1;
            Action kindNext = () => _gearKindF = (_gearKindF + 1) % GearKinds.Length;
            Action kindPrev = () => _gearKindF = (_gearKindF + GearKinds.Length - 1) % GearKinds.Length;
            Action sortNext = () => _gearSort = (_gearSort + 1) % GearSorts.Length;
            Action sortPrev = () => _gearSort = (_gearSort + GearSorts.Length - 1) % GearSorts.Length;
            if (Btn(sl, slotLbl, true)) slotNext();
            // Registers the previous and next steps for the slot button, alongside the click that
            // steps forward.
            AdjustHandlers(sl, slotPrev, slotNext, null);
            if (Btn(rl, rarLbl, true)) rarNext();
            AdjustHandlers(rl, rarPrev, rarNext, null);
            if (Btn(kl, kindLbl, true)) kindNext();
            AdjustHandlers(kl, kindPrev, kindNext, null);
            // The search button clears a finished query when one exists and typing is off;
            // otherwise it turns typing on or off.
            if (Btn(se, serLbl, true)) { if (_gearQuery != "" && !_searching) _gearQuery = ""; else _searching = !_searching; }
            if (Btn(so, sortLbl, true)) sortNext();
            AdjustHandlers(so, sortPrev, sortNext, null);
            // Integer division gives the filter row count: 4 / 5 + 1 = 1 row, and 4 / 3 + 1 = 2
            // rows. Adding 8 and taking 4 leaves a 4-pixel gap below the buttons.
            float ry = fy + (4 / perRow + 1) * (BtnH + 4f) + 8f - 4f;
            DrawGearGrid(new Rect(right.x, ry, right.width, right.yMax - ry), run);
            var cardA = run.FindItem(_gearCompare);
            ShowDetail(GearDetail(run, cardA));
            var sel = run.FindItem(_gearSel);
            if (sel != null)
            {
                var it = sel;
                // The action reads the worn state when it runs, not when it is registered, so it
                // does whatever is right at that moment.
                BarAct(run.IsEquipped(it) ? "Unequip" : "Equip", BtnKind.Primary, true,
                    () => { if (run.IsEquipped(it)) Unequip(it); else Equip(it); }, false, "");
            }

            BarAct("Salvage all Common/Uncommon", BtnKind.Danger, true, AskSalvageBulk, true);
            BarNote($"[{KeyName(Plugin.Cfg.SalvageKey.Value)}] salvages the selected item");

            // The doll click is applied after the grid is drawn, so the filter takes effect on the
            // next pass. Clicking the filtered slot again clears the filter, and the grid scrolls
            // back to the top.
            if (dollSlot != null)
            {
                _gearFilter = dollSlot == _gearFilter ? "" : dollSlot;
                _gearScroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Lays out up to four slot tiles in two columns around a central body box and returns the
        /// id of the clicked slot, or null.
        /// </summary>
        private string DrawPaperDoll(Rect r, RunSave run)
        {
            var slots = Plugin.Rpg.slots;
            // The body takes 26% of the width, clamped to 90..170, and the two tile columns share
            // the rest less 16 pixels of gaps.
            float bodyW = Mathf.Clamp(r.width * 0.26f, 90f, 170f);
            float colW = (r.width - bodyW - 16f) / 2f;
            float rowH = (r.height - 8f) / 2f;
            Rect body = new Rect(r.x + colW + 8f, r.y, bodyW, r.height);
            Box(body, false, false, true);
            DrawSemibot(Inset(body, 8f), run);
            string clicked = null;
            for (int i = 0; i < slots.Length && i < 4; i++)
            {
                string sid = slots[i].id;
                // Core and servos go in the right column, as does any slot from index 2 on other
                // than plating and weapon. Plating and servos go in the bottom row. The result:
                // weapon top-left, core top-right, plating bottom-left, servos bottom-right.
                bool center = sid == "core" || sid == "servos" || i >= 2 && sid != "plating" && sid != "weapon";
                bool wide = sid == "plating" || sid == "servos";
                Rect tile = new Rect(center ? body.xMax + 8f : r.x, wide ? r.y + rowH + 8f : r.y, colW, rowH);
                GearItem g = i < run.equipped.Length ? run.FindItem(run.equipped[i]) : null;
                bool hov = Hover(tile);
                bool selTile = _gearFilter == sid;
                Box(tile, selTile || (g != null && _gearSel == g.uid), hov, g == null && !hov);
                if (g == null)
                {
                    int waiting = 0;
                    // Counts the bag items for this slot, so the empty-slot placeholder can offer
                    // to show them.
                    foreach (var it in run.inventory) if (it.slot == sid) waiting++;
                    Placeholder(Inset(tile, 12f), sid, "NO " + slots[i].name.ToUpperInvariant(),
                        SlotDesc(slots[i]).ToUpperInvariant(), ConfirmGlyph(),
                        waiting > 0 ? $"SHOW {waiting} IN INVENTORY" : "NONE IN INVENTORY YET", waiting > 0);
                }
                else DrawSlotTile(tile, slots[i], g);
                if (Clicked(tile))
                {
                    clicked = sid;
                    // An equipped item inspects too; taking it off is the explicit
                    // Unequip action.
                    if (g != null) { _gearSel = g.uid; _modPick = -1; }
                }

                // A focused worn tile offers Unequip as its secondary action.
                if (g != null && IsFocused(tile)) SecondaryAction(tile, "Unequip", () => Unequip(g));
                // Hover counts only outside pad mode, while focus counts in both modes. The id is
                // written only during Repaint, so DrawGearTab can pick it up on the next repaint.
                if (g != null && ((hov && !_padMode) || IsFocused(tile)) && Event.current.type == EventType.Repaint)
                    _gearCompareNext = g.uid;
            }

            return clicked;
        }

        private void DrawSlotTile(Rect r, SlotDef slot, GearItem g)
        {
            Color rc = RarityCol(g);
            // Items of rarity 3 and above get a thicker border.
            Border(r, new Color(rc.r, rc.g, rc.b, 0.9f), g.rarity >= 3 ? 3f : 2f);
            // Uniques get an outer glow unless Reduced is set. Its alpha is 0.3 ± 0.25, so it
            // pulses between 0.05 and 0.55.
            if (g.unique != "" && !Reduced)
                Border(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f),
                    new Color(rc.r, rc.g, rc.b, 0.3f + 0.25f * Mathf.Sin(Time.unscaledTime * 2.5f)), 2f);
            if (Cursed.Is(g)) CursedFrame(r, Time.unscaledTime);
            FlashGear(r, g.uid);
            Rect inner = Inset(r, 10f);
            // The icon is 44 pixels, or 36% of the inner height if that is smaller.
            float ic = Mathf.Min(44f, inner.height * 0.36f);
            DrawSlotIcon(new Rect(inner.x, inner.y, ic, ic), slot.id, rc);
            float tx = inner.x + ic + 8f, tw = inner.xMax - tx;
            Label(new Rect(tx, inner.y, tw, LineH(_smallLine) + 2f),
                $"<color=#9a9ca0>{slot.name.ToUpperInvariant()}</color>  <color={Cursed.RarityHex(g)}>{Cursed.RarityName(g).ToUpperInvariant()}</color>", _smallLine);
            // The title height is capped at two body lines, so long names cannot push the stat
            // lines off the tile.
            float nameH = Mathf.Min(TextH(GearUp.Title(g).ToUpperInvariant(), _bodyB, tw), LineH(_bodyB) * 2f);
            ShadowLabel(new Rect(tx, inner.y + LineH(_smallLine) + 2f, tw, nameH + 2f), GearUp.Title(g).ToUpperInvariant(), _bodyB, rc);
            // Stat lines start 4 pixels below whichever is taller: the icon or the two header
            // labels.
            float fx = Mathf.Max(inner.y + ic, inner.y + LineH(_smallLine) + 2f + nameH) + 4f;
            var lines = Lines(g);
            float lh = LineH(_smallLine);
            // Counts how many stat lines fit above a bottom band of 14 pixels kept for the
            // attunement bar; never less than 0.
            int maxLines = Mathf.Max(0, Mathf.FloorToInt((inner.yMax - 14f - fx) / lh));
            // When lines overflow, the last visible row becomes a count of the lines not shown,
            // including that row. With 6 lines and room for 4, rows 0 to 2 show and row 3 reads
            // "+3 more".
            for (int i = 0; i < lines.Count && i < maxLines; i++)
                Label(new Rect(inner.x, fx + i * lh, inner.width, lh + 2f),
                    i == maxLines - 1 && lines.Count > maxLines ? $"<color=#9a9ca0>+{lines.Count - i} more</color>" : lines[i], _smallLine);
            // The attunement bar is shortened to leave room at the right for the socket squares.
            DrawAttuneBar(new Rect(inner.x, inner.yMax - 8f, inner.width - (g.sockets > 0 ? g.sockets * 14f + 6f : 0f), 6f), g);
            for (int s = 0; s < g.sockets; s++)
            {
                // Socket squares are right-aligned; a socket shows a filled centre when its module
                // id is not empty.
                Rect sox = new Rect(inner.xMax - (g.sockets - s) * 14f, inner.yMax - 11f, 11f, 11f);
                Fill(sox, new Color(0f, 0f, 0f, 0.7f));
                if (s < g.modules.Length && g.modules[s] != "")
                    Fill(new Rect(sox.x + 2f, sox.y + 2f, 7f, 7f), new Color(0.5f, 0.85f, 1f));
                Border(sox, new Color(0.5f, 0.85f, 1f, 0.8f), 1f);
            }
        }
        /// <summary>
        /// Fills the bar with dwells / needed, so 3 of 5 fills 0.6. When needed is 0 the bar is
        /// full. From tier 3 the bar uses a brighter gold.
        /// </summary>
        private void DrawAttuneBar(Rect r, GearItem g)
        {
            var (dwells, needed) = GearX.NextTier(g);
            float frac = needed > 0 ? (float)dwells / needed : 1f;

            Bar(r, frac, GearX.Tier(g) >= 3 ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.7f, 0.12f));

        }

        /// <summary>
        /// _gearFlash maps an item uid to its flash start time. The border fades over 1.5 seconds,
        /// so at 0.75 seconds its alpha is 0.5. Once the flash is over, the entry is removed.
        /// </summary>
        private void FlashGear(Rect r, string uid)
        {
            if (!_gearFlash.TryGetValue(uid, out float t)) return;
            float age = (Time.unscaledTime - t) / 1.5f;
            if (age >= 1f) { _gearFlash.Remove(uid); return; }
            Border(r, new Color(1f, 0.85f, 0.35f, 1f - age), 4f);
        }

        // A box-drawn semibot on a 10 x 16 unit grid; each part takes the rarity
        // colour of the gear worn in its slot.
        private void DrawSemibot(Rect r, RunSave run)
        {
            // u is the largest unit at which the 10 × 16 grid fits in r, and the origin centres
            // the figure in the box.
            float u = Mathf.Min(r.width / 10f, r.height / 16f);
            float ox = r.center.x - 5f * u, oy = r.center.y - 8f * u;
            Color Of(string slot)
            {
                int i = Plugin.Rpg.SlotIndex(slot);
                GearItem g = i >= 0 && i < run.equipped.Length ? run.FindItem(run.equipped[i]) : null;
                // A slot with nothing worn is drawn faint white.
                return g == null ? new Color(1f, 1f, 1f, 0.12f) : RarityCol(g);
            }
            void Part(float x, float top, float w, float h, Color col) =>
                Fill(new Rect(ox + x * u, oy + top * u, w * u, h * u), col);
            Color clamp = new Color(0.62f, 0.66f, 0.7f, 0.85f), slate = new Color(0.08f, 0.09f, 0.1f, 0.9f);
            // Head with visor and eyes.
            Part(3f, 0.5f, 4f, 3.6f, clamp);
            Part(3.6f, 1.6f, 2.8f, 1.1f, slate);
            Part(4.1f, 1.9f, 0.6f, 0.5f, Accent);
            Part(5.3f, 1.9f, 0.6f, 0.5f, Accent);
            // Neck and torso, banded by plating, with the core in its middle.
            Part(4.6f, 4.1f, 0.8f, 0.6f, clamp);
            Part(2.5f, 4.7f, 5f, 5.2f, clamp);
            Part(2.5f, 4.7f, 5f, 0.5f, Of("plating"));
            Part(2.5f, 9.4f, 5f, 0.5f, Of("plating"));
            Part(4.3f, 6.3f, 1.4f, 1.4f, Of("core"));
            // Arms; the weapon sits in the right hand.
            Part(0.9f, 4.9f, 1.4f, 4.6f, clamp);
            Part(7.7f, 4.9f, 1.4f, 4.6f, clamp);
            Part(7.5f, 8.6f, 1.8f, 1.6f, Of("weapon"));
            // Legs standing on servos.
            Part(3f, 10.1f, 1.6f, 4.6f, clamp);
            Part(5.4f, 10.1f, 1.6f, 4.6f, clamp);
            Part(2.8f, 14.2f, 2f, 0.9f, Of("servos"));
            Part(5.2f, 14.2f, 2f, 0.9f, Of("servos"));
        }

        /// <summary>
        /// Splits the panel into a scrolling totals area on top and a fixed block of loadout and
        /// crafting controls at the bottom.
        /// </summary>
        private void DrawGearSidePanel(Rect r, RunSave run)
        {
            Box(r, false, false);
            Rect body = Inset(r, 10f);
            // The action block fits two button rows, 4-pixel gaps and one small label line.
            float actionH = 2f * BtnH + 4f + LineH(_smallLine) + 4f;
            Rect actions = new Rect(body.x, body.yMax - actionH, body.width, actionH);
            Rect totals = new Rect(body.x, body.y, body.width, actions.y - 8f - body.y);
            // The totals scroll is drawn only if more than 30 pixels remain above the action
            // block.
            if (totals.height > 30f)
            {
                // The scroll content height is the measured height of the cached side text at the
                // scroll view's width.
                float th = TextH(_gearSideText, _small, ScrollW(totals));
                _gearSideScroll = BeginScroll(ScrollGearSide, totals, _gearSideScroll,
                    new Rect(0f, 0f, ScrollW(totals), th + 4f));
                Label(new Rect(0f, 0f, ScrollW(totals), th + 2f), _gearSideText, _small);
                EndScroll();
            }

            bool canLoad = LoadoutSwapAllowed;
            // Six buttons with five 4-pixel gaps share the width. Loadout i puts its Equip button
            // at i × 2 × (bw2 + 4) and its Save button right after it.
            float bw2 = (actions.width - 20f) / 6f;
            for (int i = 0; i < 3; i++)
            {
                var lo = LoadoutAt(i);
                Rect load = new Rect(actions.x + i * 2f * (bw2 + 4f), actions.y, bw2, BtnH);
                Rect save = new Rect(load.xMax + 4f, actions.y, bw2, BtnH);
                // Equip needs loadout swaps to be allowed here and a saved loadout that holds
                // items; Save is always enabled.
                if (Btn(load, $"Equip {i + 1}", canLoad && lo.uids.Length > 0)) ApplyLoadout(i);
                if (Btn(save, $"Save {i + 1}", true)) SaveLoadout(i);
            }

            var bag = run.moduleBag;
            var mods = new List<GearModuleDef>(GearX.AllModules);
            // The choice is clamped into range for the label, so a stale index still names a real
            // module.
            string crLbl = mods.Count > 0 ? mods[Mathf.Clamp(_craftModChoice, 0, mods.Count - 1)].name : "-";
            Label(new Rect(actions.x, actions.y + BtnH + 4f, actions.width, LineH(_smallLine) + 2f),
                $"<color=#7fd8ff>MODULE BAG {bag.Count}/{GearX.BagSize}</color>  " + (canLoad ? "" : "<color=#9a9ca0>(loadouts swap in the truck / shop)</color>"), _smallLine);
            float ey = actions.y + BtnH + 8f + LineH(_smallLine), hw = (actions.width - 4f) / 2f;
            bool priced = Plugin.Cfg.CraftingParts.Value;
            // Both craft buttons need the CraftingParts setting and enough parts for their own
            // cost.
            if (Btn(new Rect(actions.x, ey, hw, BtnH), "Craft module (2S+1C)", priced && CanAfford(ModuleRandomCost))) CraftModule(null);
            Rect chooser = new Rect(actions.x + hw + 4f, ey, hw, BtnH);
            // Stepping wraps around the module list, and an empty list keeps the choice at 0.
            Action cNext = () => _craftModChoice = mods.Count == 0 ? 0 : (_craftModChoice + 1) % mods.Count;
            Action cPrev = () => _craftModChoice = mods.Count == 0 ? 0 : (_craftModChoice + mods.Count - 1) % mods.Count;
            if (Btn(chooser, "Craft " + crLbl + " (1P)", priced && CanAfford(ModuleChosenCost) && mods.Count > 0))
                CraftModule(mods[Mathf.Clamp(_craftModChoice, 0, mods.Count - 1)].id);
            AdjustHandlers(chooser, cPrev, cNext, null);
            // On a pad, a focused chooser uses its secondary action to step to the next module,
            // while its main action crafts.
            if (IsFocused(chooser)) SecondaryAction(chooser, "Next module", cNext);
        }
    }
}
