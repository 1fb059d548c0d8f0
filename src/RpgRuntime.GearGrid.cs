/*
 * Draws the gear inventory grid and the gear detail column, and runs the guide tab with its topic
 * search and first-run walkthrough. DrawGearGrid lays out the already filtered tiles. It records
 * which item is hovered or focused for the comparison, and it toggles the selection. GearDetail
 * turns that selection into a reused DetailInfo, signed by a hash so it is rebuilt only when
 * something it shows changes; its buttons and drawer look the item up again by uid when used.
 * Equipping always goes through EquipFx so cursed gear is confirmed first. On the guide side, the
 * topic list is filtered once per query, summaries are cached per topic and config version, and
 * MaybeShowGuide and FinishGuide open and close the walkthrough around the GuideSeen setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG {
internal sealed partial class RpgRuntime : MonoBehaviour {
    /// <summary>
    /// Draws the tiles in _gearItems; when that list is empty it checks run.inventory to tell an
    /// empty inventory apart from filters that hide every item.
    /// </summary>
    private void DrawGearGrid(Rect r, RunSave run) {
        if (_gearItems.Count == 0) {
            // ts is -1 when there is no Shop tab, and then the empty state gets no button text and
            // a null action.
            int ts = Array.IndexOf(TabNames, "Shop");
            if (run.inventory.Count == 0) {
                EmptyState(r, "crate", "No gear yet",
                    "Bosses, elites and crates drop gear. Contracts can reward it too, and the shop sells it between levels.",
                    ts >= 0 ? "Open the shop" : "", ts >= 0
                        ? () => SwitchTabTo(ts) : (Action)null);
            } else {
                EmptyState(r, "crate", "Nothing matches", "No item fits this slot, rarity, kind and search together.",
                    "Clear the filters", () => {
                        // Resets every filter and the search together and scrolls back to the top,
                        // so the restored list starts at its first tile.
                        _gearFilter = "";
                        _gearRarityF = -1;
                        _gearKindF = 0;
                        _gearQuery = "";
                        _searching = false;
                        _gearScroll = Vector2.zero;
                    });
            }
            return;
        }
        // Three columns at 900 px or wider, else two; the 8 px gutters are taken out before
        // splitting, e.g. a scroll width of 908 with 3 columns gives (908 - 16) / 3 ≈ 297 px per
        // tile.
        int cols = r.width >= 900f ? 3 : 2;
        float cw = (ScrollW(r) - (cols - 1) * 8f) / cols;
        float innerW = cw - S4 - 6f;
        float rowH = S4 + LineH(_bodyB) + 4f + LineH(_smallLine) + 4f + PromptGapTight;
        // Rounds up, so 7 items in 3 columns gives (7 + 2) / 3 = 3 rows.
        int rows = (_gearItems.Count + cols - 1) / cols;
        // Mouse hover only counts outside pad mode and while the pointer is over the grid.
        bool hover = !_padMode && r.Contains(Event.current.mousePosition);
        // Content height is every row plus its 8 px gap, so the scroll range covers the last row.
        _gearScroll = BeginScroll(ScrollGear, r, _gearScroll, new Rect(0f, 0f, ScrollW(r), rows * (rowH + 8f)));
        float now = Time.unscaledTime;
        GearItem picked = null;
        for (int i = 0; i < _gearItems.Count; i++) {
            GearItem gg = _gearItems[i];
            bool fresh = _newThisView.Contains(gg.uid);
            // Cascade: newly arrived tiles fade and rise in, 50 ms apart.
            float rev = Reduced || !fresh ? 1f : Mathf.Clamp01((now - _gearRevealAt - i * 0.05f) / 0.3f);
            // Column is i % cols and row i / cols; while a fresh tile reveals, it sits lower by (1
            // - rev) * 10 and reaches its slot when rev hits 1.
            Rect rr = new Rect((i % cols) * (cw + 8f), (i / cols) * (rowH + 8f) + (1f - rev) * 10f, cw, rowH);
            Color oldC = GUI.color;
            // The reveal also scales the tile's alpha; the colour saved in oldC is put back after
            // the sockets are drawn.
            GUI.color = new Color(oldC.r, oldC.g, oldC.b, oldC.a * rev);
            bool eq = run.IsEquipped(gg);
            bool selI = _gearSel == gg.uid;
            bool hov = Hover(rr);
            Color rc = RarityCol(gg);
            Box(rr, selI || eq, hov);
            Fill(new Rect(rr.x, rr.y, 5f, rr.height), rc);
            // Only fresh max-rarity tiles get the halo, and never with Reduced set; its alpha
            // swings between 0.05 and 0.65.
            if (gg.rarity >= Gear.MaxRarity && fresh && !Reduced) {
                Border(new Rect(rr.x - 3f, rr.y - 3f, rr.width + 6f, rr.height + 6f), new Color(rc.r, rc.g, rc.b, 0.35f + 0.3f * Mathf.Sin(now * 3f)), 2f);
            } // pulsing halo
            if (gg.unique != "") Border(rr, new Color(rc.r, rc.g, rc.b, 0.8f), 2f);
            if (Cursed.Is(gg)) CursedFrame(rr, now);
            FlashGear(rr, gg.uid);
            float tx = rr.x + 6f + PadIn, ty = rr.y + PadIn;
            ShadowLabel(new Rect(tx, ty, innerW, LineH(_bodyB)), (fresh ? "◆ NEW  " : "") + GearUp.Title(gg).ToUpperInvariant(), _bodyB, rc);
            ty += LineH(_bodyB) + 4f;
            Label(new Rect(tx, ty, innerW, LineH(_smallLine) + 2f),
                "<color=#9a9ca0>" + Cursed.RarityName(gg) + " " + Gear.SlotName(gg.slot) + "</color>"
                + (eq ? "  <color=#7fb8ff>Equipped</color>" : "")
                + (Cursed.Is(gg) ? "  <color=#E0344B>[!] Cursed</color>"
                    : gg.unique != "" ? "  <color=#ffd75a>Unique</color>" : "")
                + (gg.behavior != "" ? "  <color=#7fd8ff>Behavior</color>" : ""), _smallLine);
            // The attunement bar is shortened by sockets * PadIn + 4 so the socket squares fit to
            // its right.
            DrawAttuneBar(new Rect(tx, rr.yMax - PadIn - 6f, innerW - (gg.sockets > 0 ? gg.sockets * PadIn + 4f : 0f), 6f), gg);
            // Sockets along the card's bottom edge, filled when a module is socketed (visual only;
            // which socket a module sits in is data, editable from the upgrade drawer).
            for (int s = 0; s < gg.sockets; s++) {
                // Sockets are right-aligned: socket s sits (sockets - s) * PadIn from the text
                // column's right edge, e.g. with 3 sockets the offsets are 3, 2 and 1 times PadIn.
                Rect sk = new Rect(tx + innerW - (gg.sockets - s) * PadIn, rr.yMax - PadIn - 9f, 9f, 9f);
                // An index past the end of modules counts as empty, so a modules array shorter
                // than sockets does not throw.
                bool filled = s < gg.modules.Length && gg.modules[s] != "";
                Fill(sk, filled ? new Color(0.50f, 0.85f, 1f) : new Color(0f, 0f, 0f, 0.7f));
                Border(sk, new Color(0.50f, 0.85f, 1f, 0.8f), 1f);
            }
            GUI.color = oldC;
            // Comparison follows focus (mouse OR gamepad) into the detail pane; the equipped
            // item's own view shows its stats only.
            if (((hover && rr.Contains(Event.current.mousePosition)) || IsFocused(rr)) && Event.current.type == EventType.Repaint) _gearCompareNext = gg.uid;
            // The click is only recorded here and applied after EndScroll, so the selection does
            // not change mid-loop.
            if (Clicked(rr)) picked = gg;
            // Shortcut while the tile holds focus; the detail column carries the same button.
            if (IsFocused(rr)) {
                GearItem g2 = gg; // per-iteration for lambda capture
                SecondaryAction(rr, eq ? "Unequip" : "Equip", () => {
                    // Equipped state is read again from _store.Data at press time instead of using
                    // eq from this frame.
                    if (_store.Data.IsEquipped(g2)) Unequip(g2);
                    else EquipFx(g2);
                });
            }
        }
        EndScroll();
        if (picked != null) {
            // Clicking the selected tile clears the selection, and any pick closes the module
            // picker.
            _gearSel = _gearSel == picked.uid ? "" : picked.uid;
            _modPick = -1;
        }
    }

    private void EquipFx(GearItem g) {
        // Cursed gear goes through a blocking confirm that names what it does; equipping
        // skips straight through unless cursed, so nothing else has to know about curses.
        if (Cursed.Is(g)) AskEquipCursed(g, () => EquipFxNow(g));
        else EquipFxNow(g);
    }
    // Solid frame inside a pulsing outer frame, for curse-locked gear.
    private void CursedFrame(Rect r, float now) {
        Color f = Cursed.Frame;
        Border(r, new Color(f.r, f.g, f.b, 0.95f), 2f);
        // With Reduced set the outer frame holds at 0.4 alpha; otherwise it swings between 0 and
        // 0.5.
        float pulse = Reduced ? 0.4f : 0.25f + 0.25f * Mathf.Sin(now * 2f);
        Border(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), new Color(f.r, f.g, f.b, pulse), 2f);
    }
    private void EquipFxNow(GearItem g) {
        Equip(g);
        // Stamps the equip time under the item's uid in _gearFlash, then plays the confirm sound
        // and shows a loot popup in the item's rarity colour.
        _gearFlash[g.uid] = Time.unscaledTime;
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Loot, "Equipped " + g.name, RarityCol(g));
    }

    // Everything the detail column shows for the selected item, in one model.
    // A null item clears the column.
    private DetailInfo GearDetail(RunSave run, GearItem g) {
        // Always the same cached instance, filled in place, so callers receive one object across
        // frames.
        DetailInfo d = _gearDetail;
        if (g == null) {
            // Only resets when the column still shows an item or has no empty text yet, so
            // repeated null frames cost nothing.
            if (d.Name != "" || d.EmptyTitle == "") {
                d.Begin("");
                d.EmptyTitle = "Select an item";
                d.EmptyText = "Its lines, modules, a comparison and its actions show here.";
            }
            // Drops the stored signature so the next selected item is not taken as already built.
            _gearDetailSig = int.MinValue;
            return d;
        }
        bool eq = run.IsEquipped(g), shop = Shop.OpenNow, starter = Starters.Is(g);
        int rerollCost = Shop.Price(Plugin.Cfg.PriceGearReroll.Value);
        int rarityCost = Shop.Price(Plugin.Cfg.PriceGearUpgrade.Value);
        // upCost is 0 when the item can't be upgraded; the price is only looked up when an upgrade
        // is allowed.
        int upCost = GearUp.CanUpgrade(g, out string gateReason) ? Shop.Price(ShopX.BasePrice(GearUp.PriceKey(g))) : 0;
        // Signed over everything the detail shows (module drawer included): any flip
        // rebuilds the column on the next frame instead of freezing a bad frame.
        int sig;
        unchecked {
            System.HashCode h = new System.HashCode();
            h.Add(g.uid); h.Add(_gearSig); h.Add(eq); h.Add(shop);
            // Scrap is floored, so only whole-number changes to the balance trigger a rebuild.
            h.Add((int)Math.Floor(Scrap.Mine)); h.Add(SalvagePending(g.uid)); h.Add(_modPick);
            h.Add(_upPickUid == g.uid); h.Add(g.up); h.Add(run.moduleBag.Count);
            h.Add(_newThisView.Contains(g.uid));
            // Every part count is hashed, so gaining or spending any part changes the signature.
            foreach (int p in run.parts) h.Add(p);
            h.Add(_layoutVersion);
            sig = h.ToHashCode();
        }
        // A hit also needs a non-empty Name, so a column left empty by a null item is always
        // rebuilt.
        if (sig == _gearDetailSig && d.Name != "") return d;
        _gearDetailSig = sig;
        d.Begin(sig.ToString());
        string uid = g.uid;
        d.Type = Gear.SlotName(g.slot) + " · " + Cursed.RarityName(g);
        d.Name = GearUp.Title(g); d.NameColor = RarityCol(g);
        if (eq) d.Status.Add((UiStatus.Equipped, ""));
        if (_newThisView.Contains(g.uid)) d.Status.Add((UiStatus.New, ""));
        if (Cursed.Is(g)) d.Status.Add((UiStatus.Cursed, ""));
        // Statuses are ranked: Starter lock, then Maxed, then Available only if the item can
        // upgrade, the shop is open, the parts are affordable and scrap covers the cost. The 1e-6
        // lets a balance of 49.9999995 pay a cost of 50.
        if (starter) d.Status.Add((UiStatus.Locked, "Starter"));
        else if (g.up >= GearUp.Max) d.Status.Add((UiStatus.Maxed, "+" + GearUp.Max));
        else if (GearUp.CanUpgrade(g, out _) && shop && CanAfford(GearUp.PartsFor(g)) && Scrap.Mine + 1e-6 >= upCost)
            d.Status.Add((UiStatus.Available, "Upgrade +" + (g.up + 1)));

        d.Now = InspectText(g, run);

        // The comparison only shows for unequipped items: totals are summed once without g and
        // once with it, and each differing stat becomes a row.
        if (!eq) {
            SumGear(run, _gearTotals, null);
            SumGear(run, _gearAfter, g);
            for (int i = 0; i < _gearTotals.Length; i++) {
                float before = _gearTotals[i], after = _gearAfter[i];
                // Changes below 0.0001 are treated as no change and get no row.
                if (Mathf.Abs(before - after) < 0.0001f) continue;
                Stat q = (Stat)i;
                bool better = LowerIsBetter(q) ? after < before : after > before;
                // The old value takes only the text part of SplitStat; the label comes from the
                // after split.
                string o = SplitStat(q, before).Item1;
                var (n, label) = SplitStat(q, after);
                d.Next.Add((label, o, n, better));
            }
            var sets = new System.Text.StringBuilder();
            foreach (var (name, on) in GearSets.CompareChange(run, g))
                sets.Append("<color=" + (on ? "#73ff66" : "#ff6a5a") + ">" + name + "</color>\n");
            // Says no change only when there is neither a stat row nor a set change; set lines
            // turn green when a set would switch on and red when it would switch off.
            d.NextNote = "If you equip it" + (d.Next.Count == 0 && sets.Length == 0 ? ": no change to your stats." : ":")
                + (sets.Length > 0 ? "\n" + sets.ToString().TrimEnd('\n') : "");
        } else if (!starter && g.up < GearUp.Max) d.NextNote = GearUp.NextText(g);

        if (starter) d.Needs = "Starter items can't be upgraded, rerolled or crafted.";
        else if (GearUp.CanUpgrade(g, out string why)) {
            d.Needs = string.Format("Upgrade +{0}: {1} + {2}", g.up + 1, Scrap.Price(upCost), Crafting.Describe(GearUp.PartsFor(g))) + (shop ? "" : " (in the shop)");
        } else if (g.up < GearUp.Max) d.Needs = "Upgrade: " + why;

        // Drawer height in button rows: the open offer picker takes (offers + 2) / 2 rows (3
        // offers → 2), sockets take one row, and the module picker takes ceil(modules / 2).
        // Example: 3 offers, sockets and 3 modules give 2 + 1 + 2 = 5 rows.
        int rows = (_upPickUid == g.uid && GearUp.AddsLine(g) ? (GearUp.Offers(g).Length + 2) / 2 : 1)
            + (g.sockets > 0 ? 1 : 0) + (_modPick >= 0 ? (DistinctModules(run).Count + 1) / 2 : 0);
        // The trailing 4 px gap below the last row is removed.
        d.CustomH = rows * (BtnH + 4f) - 4f;
        d.Custom = (r) => {
            GearItem now = _store.Data.FindItem(uid); // re-resolved per layout pass
            if (now != null) DrawGearControls(r, _store.Data, now);
            // If the item is gone, nothing is drawn, but the reserved height is still returned.
            return r.height;
        };
        // Every action captures only the uid and looks the item up again when pressed; a missing
        // item makes it do nothing.
        d.Act(eq ? "Unequip" : "Equip",
            BtnKind.Primary, true, () => {
            GearItem now = _store.Data.FindItem(uid);
            if (now == null) return;
            if (_store.Data.IsEquipped(now)) Unequip(now);
            else EquipFx(now);
        }, "");
        // While a salvage is pending the label changes and the button is disabled, so it can't be
        // asked twice.
        d.Act(SalvagePending(g.uid) ? "Salvaging..." : "Salvage +" + SalvagePreview(g),
            BtnKind.Danger, !SalvagePending(g.uid), () => {
            GearItem now = _store.Data.FindItem(uid);
            if (now != null) AskSalvage(now);
        }, "");
        // Reroll passes false to BuyGearReroll and Rarity up passes true; both need the shop open
        // and a non-starter item.
        d.Act("Reroll " + Scrap.Price(rerollCost), BtnKind.Secondary, shop && !starter,
            () => {
            GearItem now = _store.Data.FindItem(uid);
            if (now != null) BuyGearReroll(now, false);
            }, starter ? "Starter items can't be rerolled." : "Only while the shop is open.");
        // Rarity up is only offered below Gear.MaxRarity.
        if (g.rarity < Gear.MaxRarity) d.Act("Rarity up " + Scrap.Price(rarityCost), BtnKind.Secondary, shop && !starter,
            () => {
            GearItem now = _store.Data.FindItem(uid);
            if (now != null) BuyGearReroll(now, true);
            }, starter ? "Starter items can't be upgraded." : "Only while the shop is open.");
        // Craft only appears when the CraftingParts setting is on; _craftTarget is set before
        // OpenCraft runs.
        if (Plugin.Cfg.CraftingParts.Value) d.Act("Craft", BtnKind.Secondary, !starter,
            () => {
            GearItem now = _store.Data.FindItem(uid);
            if (now != null) { _craftTarget = now.uid; OpenCraft(now); }
            }, "Starter items can't be crafted.");
        return d;
    }

    // Distinct modules in the bag, in bag order.
    private List<string> DistinctModules(RunSave run) {
        // Reuses one list, so the result is overwritten by the next call; e.g. a bag of a, b, a, c
        // gives a, b, c.
        _distinctMods.Clear();
        foreach (var mid in run.moduleBag) if (!_distinctMods.Contains(mid)) _distinctMods.Add(mid);
        return _distinctMods;
    }

    // Upgrade, socket and module-pick rows, drawn in the detail column for the selected gear item.
    private void DrawGearControls(Rect r, RunSave run, GearItem g) {
        bool shop = Shop.OpenNow;
        // DrawUpgradeRow returns the y below the upgrade row, and the socket row starts 4 px under
        // it.
        float y = DrawUpgradeRow(new Rect(r.x, r.y, r.width, BtnH), g, shop, true) + 4f;
        // Socket row: each socket filled or offering "socket a module", removal with scrap.
        if (g.sockets > 0) {
            // Sockets share the width evenly, e.g. 300 px over 3 sockets gives (300 - 8) / 3 ≈ 97
            // px each.
            float w = (r.width - (g.sockets - 1) * 4f) / g.sockets;
            int rcost = Shop.Price(Plugin.Cfg.ModuleRemoveCost.Value);
            // Stops at the shorter of sockets and modules, so a short modules array is never
            // indexed past its end.
            for (int i = 0; i < g.sockets && i < g.modules.Length; i++) {
                Rect rr = new Rect(r.x + i * (w + 4f), y, w, BtnH);
                GearModuleDef md = GearX.Module(g.modules[i]);
                if (md == null) {
                    // An empty socket can only be filled with a non-empty module bag; pressing it
                    // again closes the picker for that socket.
                    if (Btn(rr, _modPick == i ? "Pick a module..." : "Socket " + (i + 1) + ": slot module", run.moduleBag.Count > 0)) _modPick = _modPick == i ? -1 : i;
                } else if (Btn(rr, "Remove " + md.name + (rcost > 0 ? " " + Scrap.Price(rcost) : ""), rcost <= 0 || shop)) RemoveModule(g, i);
            }
            y += BtnH + 4f;
        }
        // Module picker (while a socket is being filled): modules the player owns, 2 per row.
        if (_modPick >= 0 && _modPick < g.modules.Length) {
            List<string> owned = DistinctModules(run);
            if (owned.Count == 0) { _modPick = -1; return; }
            float pw = (r.width - 4f) / 2f;
            for (int i = 0; i < owned.Count; i++) {
                GearModuleDef md = GearX.Module(owned[i]);
                // Unknown module ids are skipped but keep their grid position i, leaving that cell
                // empty.
                if (md == null) continue;
                Rect rr = new Rect(r.x + (i % 2) * (pw + 4f), y + (i / 2) * (BtnH + 4f), pw, BtnH);
                // Slotting a module also closes the picker.
                if (Btn(rr, md.name, true)) { SlotModule(g, _modPick, md.id); _modPick = -1; }
                // Module effect on focus (gamepad) and hover (mouse).
                if (Event.current.type == EventType.Repaint && (IsFocused(rr) || (!_padMode && rr.Contains(Event.current.mousePosition))))
                    SetTip(rr, md.name.ToUpperInvariant(), FxLine(md.effects), "");
            }
        }
    }

    /// <summary>
    /// Keeps the current topic when asked from the Guide tab itself, otherwise jumps to the topic
    /// for that tab. It always leaves the walkthrough, and does nothing without a Guide tab.
    /// </summary>
    private void OpenHelpFor(string tab) {
        int gi = Array.IndexOf(TabNames, "Guide");
        if (gi < 0) return;
        if (tab != "Guide") SelectGuideTopic(Guide.TopicForTab(tab));
        _guideWalk = false;
        SwitchTabTo(gi);
    }

    // First run: open the guide on its walkthrough until it has been seen.
    private void MaybeShowGuide() {
        // Once GuideSeen is set, the walkthrough never opens by itself; the tab is set directly
        // through _tab.
        if (Plugin.Cfg.GuideSeen.Value) return;
        int gi = Array.IndexOf(TabNames, "Guide");
        if (gi < 0) return;
        SelectGuideTopic("start");
        _guideWalk = true;
        _guideStep = 0;
        _tab = gi;
    }

    private void FinishGuide() {
        // Marks the guide as seen so MaybeShowGuide returns early from now on, then moves to the
        // Class tab when Current is null.
        if (!Plugin.Cfg.GuideSeen.Value) Plugin.Cfg.GuideSeen.Value = true;
        _guideWalk = false;
        int ci = Array.IndexOf(TabNames, "Class");
        if (ci >= 0 && Current == null) SwitchTabTo(ci);
    }

    private void SelectGuideTopic(string id) {
        // An unknown id falls back to the first topic; without topics nothing changes. Picking the
        // current topic again keeps its scroll position.
        GuideTopic g = Guide.Get(id) ?? (Guide.Topics.Count > 0 ? Guide.Topics[0] : null);
        if (g == null) return;
        if (_guideTopic == g.id) return;
        _guideTopic = g.id;
        _helpScroll = Vector2.zero;
    }

    /// <summary>The query field of the active tab; on Host, the preset name
    /// while it is being typed.</summary>
    private ref string SearchTarget() {
        // A tab index out of range gives "" and falls through to the class query.
        string t = _tab < TabNames.Length ? TabNames[_tab] : "";
        if (t == "Guide") return ref _guideQuery;
        // On Host, the preset name takes the typing while a preset is being typed.
        if (t == "Host") return ref _presetTyping ? ref _presetName : ref _hostQuery;
        if (t == "Perks") return ref _perkQuery;
        if (t == "Gear") return ref _gearQuery;
        return ref _classQuery; // Class
    }

    // Filtered once per typed character, never per IMGUI layout pass.
    private List<GuideTopic> VisibleTopics() {
        // Keyed by the raw query text, so the list is rebuilt only when the query changes.
        if (_gVisible != null && _gVisibleKey == _guideQuery) return _gVisible;
        _gVisibleKey = _guideQuery;
        string q = _guideQuery.Trim().ToLowerInvariant();
        List<GuideTopic> r = new List<GuideTopic>();
        if (q == "") r.AddRange(Guide.Topics);
        else {
            string[] toks = TextSearch.Tokens(q);
            // Title substring matches come first, then token matches over the other topics; e.g.
            // searching "perk" lists topics with "perk" in their title before those that match
            // only in their text.
            foreach (var g in Guide.Topics)
                if (g.title.ToLowerInvariant().Contains(q)) r.Add(g);
            foreach (var g in Guide.Topics) {
                // Skips topics already added by title, so no topic is listed twice.
                if (r.Contains(g)) continue;
                if (!_guideDocs.TryGetValue(g, out var d))
                    _guideDocs[g] = d = TextSearch.Doc(g.title + " " + g.Haystack, true);
                if (TextSearch.Matches(d, toks)) r.Add(g);
            }
        }
        _gVisible = r;
        return r;
    }

    // Summary actions (open the matching tab); cached so the model's identity
    // is a cheap equality check between frames.
    private DetailInfo GuideDetail() {
        DetailInfo d = _guideDetail;
        GuideTopic g = Guide.Get(_guideTopic);
        if (g == null) {
            if (d.EmptyTitle == "") { d.Begin(""); d.EmptyTitle = "Pick a topic"; d.EmptyText = "Its summary shows here."; }
            return d;
        }
        // Rebuilt only when the topic or the config version changes.
        if (_guideDetailFor == g.id && _guideDetailCfg == _cfgVersion && d.Name != "") return d;
        _guideDetailFor = g.id;
        _guideDetailCfg = _cfgVersion;
        d.Begin(g.id + "|" + _cfgVersion);
        d.Type = "Guide"; d.Name = g.title;
        d.Now = ResolveGuide(g.summary);
        // A tab whose name equals the topic's title or id, ignoring case, gets an open button, but
        // never the Guide tab itself.
        int tgi = Array.FindIndex(TabNames, n => string.Equals(n, g.title, StringComparison.OrdinalIgnoreCase)
            || string.Equals(n, g.id, StringComparison.OrdinalIgnoreCase));
        if (tgi >= 0 && TabNames[tgi] != "Guide") { d.Act("Open the " + TabNames[tgi] + " tab", BtnKind.Secondary, true, () => SwitchTabTo(tgi), ""); }
        return d;
    }

    private void DrawGuideTab(Rect area) {
        // Count config changes so the cached guide detail is rebuilt.
        if (!_cfgHooked) {
            _cfgHooked = true;
            try { Plugin.Instance.Config.SettingChanged += (_, __) => _cfgVersion++; }
            catch { }
        }
        // On first entry the last topic the player viewed is restored from the settings.
        if (_guideTopic == "") SelectGuideTopic(Plugin.Cfg.LastGuideTopic.Value);
        if (Guide.Topics.Count == 0) { Label(area, "The guide data couldn't be loaded (see the log).", _body); return; }

        // Left: a search box over the topic list; right: the walkthrough or
        // the selected page (detail column beside it).
        float catW = Mathf.Clamp(area.width * 0.27f, 220f, 360f);
        Rect cat = new Rect(area.x, area.y, catW, area.height);
        Rect main = new Rect(area.x + catW + 16f, area.y, area.width - catW - 16f, area.height);

        switch (SearchBox(new Rect(cat.x, cat.y, cat.width, BtnH), _guideQuery, _searching, "Search the guide...")) {
            // Type toggles text entry and hides the keypad; Keys toggles the keypad and asks for
            // keypad focus.
            case SearchAct.Type: _osk = false; _searching = !_searching; break;
            case SearchAct.Keys: _osk = !_osk; _oskFocusPending = _osk; _searching = false; break;
            case SearchAct.Clear: _guideQuery = ""; break;
        }
        float top = cat.y + BtnH + 8f;
        // The on-screen keypad pushes the topic list down.
        if (_osk) top = DrawSearchKeys(new Rect(cat.x, top, cat.width, 0f), top, ref _guideQuery, 40);

        List<GuideTopic> vis = VisibleTopics();
        // When a search hides the selected topic, the first match is selected instead.
        if (vis.Count > 0 && _guideQuery != "" && !vis.Exists(t => t.id == _guideTopic)) SelectGuideTopic(vis[0].id);
        float cRowH = BtnH;
        Rect catArea = new Rect(cat.x, top, cat.width, cat.yMax - top);
        // The content is at least as tall as the visible area.
        float catTotalH = Mathf.Max(catArea.height, vis.Count * (cRowH + 4f));
        _guideCatScroll = BeginScroll(ScrollGuideCats, catArea, _guideCatScroll, new Rect(0f, 0f, ScrollW(catArea), catTotalH));
        float cy = 0f;
        if (vis.Count == 0) Label(new Rect(4f, 4f, ScrollW(catArea) - 8f, LineH(_small) * 2f), "Nothing matches. Try another word.", _small);
        foreach (var t in vis) {
            Rect rr = new Rect(0f, cy, ScrollW(catArea), cRowH);
            // No topic shows as selected while the walkthrough is open.
            bool sel = t.id == _guideTopic && !_guideWalk;
            bool hov = Hover(rr);
            Box(rr, sel, hov);
            float sw = cRowH - 12f;
            Rect sq = new Rect(rr.x + 8f, rr.y + 6f, sw, sw);
            Fill(sq, sel ? Accent : ClassTheme.Cur.PanelHi);
            ShadowLabel(sq, t.icon, _smallCenter, sel ? ClassTheme.Cur.OnAccent : AccentSoft);
            ShadowLabel(new Rect(sq.xMax + 8f, rr.y, rr.width - sw - 22f, cRowH), t.title, _smallLine, sel ? Accent : TextMain, 2f);
            if (Clicked(rr)) { SelectGuideTopic(t.id); _guideWalk = false; _searching = false; }
            // Gamepad: highlighting a topic opens it.
            if (_padMode && hov && _guideTopic != t.id && Event.current.type == EventType.Repaint) { SelectGuideTopic(t.id); _guideWalk = false; }
            cy += cRowH + 4f;
        }
        EndScroll();

        // The selected page is the detail column shell (stats slot = description);
        // the walkthrough owns the whole area instead.
        ShowDetail(GuideDetail());
        if (_guideWalk) { DrawGuideWalkthrough(main); return; }
        GuideTopic g = Guide.Get(_guideTopic);
        if (g == null) return;
        EnsureGuideView(g, ScrollW(new Rect(0f, 0f, main.width, 10f)));
        float headH = LineH(_h2);
        ShadowLabel(new Rect(main.x, main.y, main.width, headH + 2f), g.title.ToUpperInvariant(), _h2, Accent, 2f);
        string body = "<b>" + ResolveGuide(g.summary) + "</b>";
        float bodyH = TextH(body, _body, main.width);
        Label(new Rect(main.x, main.y + headH + 4f, main.width, bodyH + 2f), body, _body);
        float topC = main.y + headH + 4f + bodyH + 8f;
        Fill(new Rect(main.x, topC - 3f, main.width, 1f), ClassTheme.Cur.Line);

        Rect sub = new Rect(main.x, topC, main.width, main.yMax - topC);
        // The scroll content is at least the view height minus 2, even when _gTotalH is smaller.
        _helpScroll = BeginScroll(ScrollHelp, sub, _helpScroll, new Rect(0f, 0f, ScrollW(sub), Mathf.Max(_gTotalH, sub.height - 2f)));
        DrawGuideItems(ScrollW(sub));
        EndScroll();
    }

    // One step at a time over the content area, with step dots and
    // Skip / Back / Next buttons (Back disabled on the first step).
    private void DrawGuideWalkthrough(Rect area) {
        GuideStep[] steps = Guide.Data.walkthrough;
        // An empty walkthrough ends the walkthrough mode at once.
        if (steps.Length == 0) { _guideWalk = false; return; }
        // Clamped so a stale step index can't go past the last step.
        _guideStep = Mathf.Clamp(_guideStep, 0, steps.Length - 1);
        GuideStep st = steps[_guideStep];

        float panelW = Mathf.Min(760f, area.width), innerW = panelW - S4;
        string body = ResolveGuide(st.text);
        float headH = LineH(_h2), bodyH = TextH(body, _body, innerW);
        float panelH = S4 + headH + 8f + bodyH + 16f + BtnH;
        // The panel's height is cut to the area, so a long step text can run past the panel.
        Rect panel = new Rect(area.x, area.y, panelW, Mathf.Min(panelH, area.height));
        Box(panel, false, false);
        ShadowLabel(new Rect(panel.x + PadIn, panel.y + PadIn, panel.width - S4, headH + 2f), st.title, _h2, Accent, 2f);
        Label(new Rect(panel.x + PadIn, panel.y + PadIn + headH + 8f, panel.width - S4, bodyH + 2f), body, _body);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < steps.Length; i++) sb.Append(i == _guideStep ? "● " : "○ ");
        Rect dotR = new Rect(panel.x + PadIn, panel.yMax - PadIn - BtnH, 140f, BtnH);
        Label(dotR, sb.ToString(), _body);
        const float gap = 8f;
        // Three buttons share the space left beside the dots, up to 170 px each, and are laid out
        // right to left from Next.
        float bw = Mathf.Min(170f, (panel.width - S4 - 150f - 16f) / 3f);
        bool last = _guideStep == steps.Length - 1;
        Rect nextR = new Rect(panel.xMax - PadIn - bw, panel.yMax - PadIn - BtnH, bw, BtnH);
        Rect backR = new Rect(nextR.x - gap - bw, nextR.y, bw, BtnH);
        Rect skipR = new Rect(backR.x - gap - bw, nextR.y, bw, BtnH);
        // On the last step Skip reads Close, and both end the walkthrough through FinishGuide.
        if (Btn(skipR, last ? "Close" : "Skip", true)) FinishGuide();
        if (Btn(backR, "Back", _guideStep > 0)) _guideStep--;
        if (Btn(nextR, last ? "Start playing" : "Next", true)) {
            if (last) FinishGuide(); else _guideStep++;
        }
    }
}
}
