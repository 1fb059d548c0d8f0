using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        private void DrawGearGrid(Rect r, RunSave run)
        {
            if (_gearItems.Count == 0)
            {
                int toShop = Array.IndexOf(TabNames, "Shop");
                if (run.inventory.Count == 0)
                {
                    EmptyState(r, "crate",
                        "No gear yet",
                        "Bosses, elites and crates drop gear. Contracts can reward it too, and the shop sells it between levels.",
                        toShop >= 0 ? "Open the shop" : "", toShop >= 0 ? (Action)(() => SwitchTabTo(toShop)) : null);
                }
                else
                {
                    EmptyState(r, "crate", "Nothing matches", "No item fits this slot, rarity, kind and search together.",
                        "Clear the filters", delegate
                        { _gearFilter = ""; _gearRarityF = -1; _gearKindF = 0; _gearQuery = ""; _searching = false; _gearScroll = Vector2.zero; });
                }
                return;
            }
            // Three columns from 900px up, two below, so each card stays wide
            // enough for its stat lines.
            int cols = r.width >= 900f ? 3 : 2;
            float cellW = (ScrollW(r) - (cols - 1) * 8f) / cols;
            float line = cellW - S4 - 6f;
            float row = S4 + LineH(_bodyB) + 4f + LineH(_smallLine) + 4f + PromptGapTight;
            int rows = (_gearItems.Count + cols - 1) / cols;
            bool hover = !_padMode && r.Contains(Event.current.mousePosition);
            _gearScroll = BeginScroll(ScrollGear, r, _gearScroll,
                new Rect(0, 0, ScrollW(r), rows * (row + 8f)));
            float now = Time.unscaledTime;
            GearItem clicked = null;
            for (int i = 0; i < _gearItems.Count; i++)
            {
                GearItem g = _gearItems[i];
                bool fresh = _newThisView.Contains(g.uid);
                float t = Reduced || !fresh ? 1f
                    : Mathf.Clamp01((now - _gearRevealAt - i * 0.05f) / 0.3f);
                Rect cell = new Rect((i % cols) * (cellW + 8f),
                    (i / cols) * (row + 8f) + (1f - t) * 10f, cellW, row);
                Color saveC = GUI.color;
                GUI.color = new Color(saveC.r, saveC.g, saveC.b, saveC.a * t);
                bool eq = run.IsEquipped(g);
                bool sel = _gearSel == g.uid;
                bool hov = Hover(cell);
                Color rc = RarityCol(g);
                Box(cell, sel || eq, hov, false);
                Fill(new Rect(cell.x, cell.y, 5f, cell.height), rc);
                if (g.rarity >= Gear.MaxRarity && fresh && !Reduced)
                {
                    float pulse = 0.35f + 0.3f * Mathf.Sin(now * 3f);
                    Border(new Rect(cell.x - 3f, cell.y - 3f, cell.width + 6f, cell.height + 6f),
                        new Color(rc.r, rc.g, rc.b, pulse), 2f);
                }
                if (g.unique != "") Border(cell, new Color(rc.r, rc.g, rc.b, 0.8f), 2f);
                if (Cursed.Is(g)) CursedFrame(cell, now);
                FlashGear(cell, g.uid);
                float lx = cell.x + 6f + PadIn, ly = cell.y + PadIn;
                ShadowLabel(new Rect(lx, ly, line, LineH(_bodyB)), (fresh ? "◆ NEW  " : "") + GearUp.Title(g).ToUpperInvariant(), _bodyB, rc, 1f);
                ly += LineH(_bodyB) + 4f;
                Label(new Rect(lx, ly, line, LineH(_smallLine) + 2f),
                    "<color=#9a9ca0>" + Cursed.RarityName(g) + " " + Gear.SlotName(g.slot) + "</color>"
                    + (eq ? "  <color=#7fb8ff>Equipped</color>" : "")
                    + (Cursed.Is(g) ? "  <color=#E0344B>[!] Cursed</color>"
                       : g.unique != "" ? "  <color=#ffd75a>Unique</color>" : "")
                    + (g.behavior != "" ? "  <color=#7fd8ff>Behavior</color>" : ""), _smallLine);
                DrawAttuneBar(new Rect(lx, cell.yMax - PadIn - 6f, line - (g.sockets > 0 ? g.sockets * PadIn + 4f : 0f), 6f), g);
                // Socket pips at the card's right end, filled cyan where they
                // hold a module.
                for (int k = 0; k < g.sockets; k++)
                {
                    Rect pip = new Rect(lx + line - (g.sockets - k) * PadIn, cell.yMax - PadIn - 9f, 9f, 9f);
                    Fill(pip, k < g.modules.Length && g.modules[k] != ""
                        ? new Color(0.5f, 0.85f, 1f) : new Color(0, 0, 0, 0.7f));
                    Border(pip, new Color(0.5f, 0.85f, 1f, 0.8f), 1f);
                }
                GUI.color = saveC;
                if ((hover && cell.Contains(Event.current.mousePosition) ||
                    IsFocused(cell)) && Event.current.type == EventType.Repaint)
                    _gearCompareNext = g.uid;
                if (Clicked(cell)) clicked = g;
                if (IsFocused(cell))
                {
                    SecondaryAction(cell, run.IsEquipped(g) ? "Unequip" : "Equip", () =>
                    {
                        if (_store.Data.IsEquipped(g)) Unequip(g);
                        else EquipFx(g);
                    });
                }
            }
            EndScroll();
            if (clicked != null)
            {
                _gearSel = _gearSel == clicked.uid ? "" : clicked.uid;
                _modPick = -1;
            }
        }
        // Equip a gear item, asking first when it's cursed. One choke point so
        // the grid, the detail panel and the shortcut all confirm the same way.
        private void EquipFx(GearItem g)
        {
            if (!Cursed.Is(g)) { EquipFxNow(g); return; }
            AskEquipCursed(g, () => EquipFxNow(g));
        }
        // The cursed card's frame: one steady red border, and a wider ring
        // that pulses unless motion is reduced.
        private void CursedFrame(Rect r, float now)
        {
            Color red = Cursed.Frame;
            Border(r, new Color(red.r, red.g, red.b, 0.95f), 2f);
            float pulse = Reduced ? 0.4f : 0.25f + 0.25f * Mathf.Sin(now * 2f);
            Border(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f),
                new Color(red.r, red.g, red.b, pulse), 2f);
        }
        private void EquipFxNow(GearItem g)
        {
            Equip(g); _gearFlash[g.uid] = Time.unscaledTime;
            MenuSound(UiSound.Confirm);
            Notify(PopupKind.Loot, "Equipped " + g.name, RarityCol(g), "");
        }
        // Fill the shared detail layout from the selected gear item. Its power
        // lines double as the comparison against what it would replace.
        private DetailInfo GearDetail(RunSave run, GearItem g)
        {
            DetailInfo d = _gearDetail;
            if (g == null)
            {
                if (d.Name != "" || d.EmptyTitle == "")
                {
                    d.Begin("");
                    d.EmptyTitle = "Select an item";
                    d.EmptyText = "Its lines, modules, a comparison and its actions show here.";
                }
                _gearDetailSig = int.MinValue;
                return d;
            }
            bool eq = run.IsEquipped(g);
            bool shop = Shop.OpenNow;
            bool start = Starters.Is(g);
            int reroll = Shop.Price(Plugin.Cfg.PriceGearReroll.Value);
            int rarityUp = Shop.Price(Plugin.Cfg.PriceGearUpgrade.Value);
            string nextT;
            // Fingerprint everything the detail depends on. The stats and the
            // what-if comparison are recomputed from the run's full inventory,
            // so that recompute is the expensive part.
            int pU = GearUp.CanUpgrade(g, out nextT) ? Shop.Price(ShopX.BasePrice(GearUp.PriceKey(g))) : 0;
            System.HashCode h = new System.HashCode();
            h.Add(g.uid); h.Add(_gearSig); h.Add(eq); h.Add(shop);
            h.Add((int)Math.Floor(Scrap.Mine)); h.Add(SalvagePending(g.uid));
            h.Add(_modPick); h.Add(_upPickUid == g.uid); h.Add(g.up);
            h.Add(run.moduleBag.Count); h.Add(_newThisView.Contains(g.uid));
            foreach (int part in run.parts) h.Add(part);
            h.Add(_layoutVersion);
            int sig = h.ToHashCode();
            if (sig == _gearDetailSig && d.Name != "") return d;
            _gearDetailSig = sig;
            d.Begin(sig.ToString());

            // Captured once per build, so the closures below act on the item
            // that was actually shown rather than whatever happens to be
            // selected by the time one is clicked.
            string want = g.uid;

            d.Type = Gear.SlotName(g.slot) + " · " + Cursed.RarityName(g);
            d.Name = GearUp.Title(g);
            d.NameColor = RarityCol(g);
            if (eq) d.Status.Add((UiStatus.Equipped, ""));
            if (_newThisView.Contains(g.uid)) d.Status.Add((UiStatus.New, ""));
            if (Cursed.Is(g)) d.Status.Add((UiStatus.Cursed, ""));
            if (start) d.Status.Add((UiStatus.Locked, "Starter"));
            else if (g.up >= GearUp.Max)
                d.Status.Add((UiStatus.Maxed, string.Format("+{0}", GearUp.Max)));
            else if (GearUp.CanUpgrade(g, out _) && shop && CanAfford(GearUp.PartsFor(g))
                && Scrap.Mine + 1e-6 >= Shop.Price(ShopX.BasePrice(GearUp.PriceKey(g))))
                d.Status.Add((UiStatus.Available, string.Format("Upgrade +{0}", g.up + 1)));

            d.Now = InspectText(g, run);

            if (!eq)
            {
                SumGear(run, _gearTotals, null);
                SumGear(run, _gearAfter, g);
                for (int s = 0; s < _gearTotals.Length; s++)
                {
                    float before = _gearTotals[s], after = _gearAfter[s];
                    if (Mathf.Abs(before - after) < 1e-4f) continue;
                    Stat st = (Stat)s;
                    bool good = LowerIsBetter(st) ? after < before : after > before;
                    (string l1, string n) = SplitStat(st, before);
                    (string l2, string n2) = SplitStat(st, after);
                    d.Next.Add((n2, l1, l2, good));
                }
                // Any gear set this item completes or breaks is listed with
                // the comparison, since the stat numbers don't show it.
                var sets = new StringBuilder();
                foreach ((string text, bool completes) in GearSets.CompareChange(run, g))
                    sets.Append("<color=" + (completes ? "#73ff66" : "#ff6a5a") + ">" + text + "</color>\n");
                d.NextNote = "If you equip it" + (d.Next.Count == 0 && sets.Length == 0 ? ": no change to your stats." : ":")
                    + (sets.Length > 0 ? "\n" + sets.ToString().TrimEnd('\n') : "");
            }
            else if (!start && g.up < GearUp.Max) d.NextNote = GearUp.NextText(g);

            if (start) d.Needs = "Starter items can't be upgraded, rerolled or crafted.";
            else
            {
                string blocked;
                if (GearUp.CanUpgrade(g, out blocked))
                    d.Needs = string.Format("Upgrade +{0}: {1} + {2}", g.up + 1,
                        Scrap.Price(pU), Crafting.Describe(GearUp.PartsFor(g)))
                        + (shop ? "" : " (in the shop)");
                else if (g.up < GearUp.Max) d.Needs = "Upgrade: " + blocked;
            }

            int actionRows = (_upPickUid == g.uid && GearUp.AddsLine(g) ? (GearUp.Offers(g).Length + 2) / 2 : 1)
                + (g.sockets > 0 ? 1 : 0)
                + (_modPick >= 0 ? (DistinctModules(run).Count + 1) / 2 : 0);
            d.CustomH = actionRows * (BtnH + 4f) - 4f;
            d.Custom = delegate(Rect r)
            {
                // Resolve the live item inside, since d.Custom is only drawn
                // for the current selection anyway, and this keeps the drawing
                // off whichever instance the outer capture grabbed.
                GearItem live = _store.Data.FindItem(want);
                if (live != null) DrawGearControls(r, _store.Data, live);
                return r.height;
            };

            d.Act(eq ? "Unequip" : "Equip", BtnKind.Primary, true, delegate
            {
                GearItem cur = _store.Data.FindItem(want);
                if (cur == null) return;
                if (_store.Data.IsEquipped(cur)) Unequip(cur); else EquipFx(cur);
            });
            d.Act(SalvagePending(g.uid) ? "Salvaging..." : string.Format("Salvage +{0}", SalvagePreview(g)), BtnKind.Danger, !SalvagePending(g.uid),
                delegate { GearItem cur = _store.Data.FindItem(want); if (cur != null) AskSalvage(cur); });
            d.Act("Reroll " + Scrap.Price(reroll), BtnKind.Secondary, shop && !start,
                delegate { GearItem cur = _store.Data.FindItem(want); if (cur != null) BuyGearReroll(cur, false); },
                start ? "Starter items can't be rerolled." : "Only while the shop is open.");
            if (g.rarity < Gear.MaxRarity)
                d.Act("Rarity up " + Scrap.Price(rarityUp), BtnKind.Secondary, shop && !start,
                    delegate { GearItem cur = _store.Data.FindItem(want); if (cur != null) BuyGearReroll(cur, true); },
                    start ? "Starter items can't be upgraded." : "Only while the shop is open.");
            if (Plugin.Cfg.CraftingParts.Value)
                d.Act("Craft", BtnKind.Secondary, !start, delegate
                {
                    GearItem cur = _store.Data.FindItem(want);
                    if (cur != null) { _craftTarget = cur.uid; OpenCraft(cur); }
                }, "Starter items can't be crafted.");
            return d;
        }
        // The modules this save owns, once each and in the order they were
        // found. Drawn into the detail's action area while one is slotting.
        private List<string> DistinctModules(RunSave run)
        {
            _distinctMods.Clear();
            foreach (string id in run.moduleBag)
                if (!_distinctMods.Contains(id)) _distinctMods.Add(id);
            return _distinctMods;
        }
        // Rows: upgrade actions, then slots, then (when picking) owned modules.
        private void DrawGearControls(Rect r, RunSave run, GearItem g)
        {
            bool shop = Shop.OpenNow;
            float y = DrawUpgradeRow(new Rect(r.x, r.y, r.width, BtnH), g, shop, true) + 4f;
            if (g.sockets > 0)
            {
                float cw = (r.width - (g.sockets - 1) * 4f) / g.sockets;
                int removeFee = Shop.Price(Plugin.Cfg.ModuleRemoveCost.Value);
                for (int k = 0; k < g.sockets && k < g.modules.Length; k++)
                {
                    Rect b = new Rect(r.x + k * (cw + 4f), y, cw, BtnH);
                    GearModuleDef m = GearX.Module(g.modules[k]);
                    if (m == null)
                    {
                        if (Btn(b, _modPick == k ? "Pick a module..." : string.Format("Socket {0}: slot module", k + 1), run.moduleBag.Count > 0))
                            _modPick = _modPick == k ? -1 : k;
                    }
                    else if (Btn(b, "Remove " + m.name + (removeFee > 0 ? " " + Scrap.Price(removeFee) : ""),
                        removeFee <= 0 || shop)) RemoveModule(g, k);
                }
                y += BtnH + 4f;
            }
            if (_modPick >= 0 && _modPick < g.modules.Length)
            {
                List<string> owned = DistinctModules(run);
                if (owned.Count == 0) { _modPick = -1; return; }
                // Your module stash, two to a row. Hover a name for its effect.
                float cw = (r.width - 4f) / 2f;
                for (int i = 0; i < owned.Count; i++)
                {
                    GearModuleDef m = GearX.Module(owned[i]);
                    if (m == null) continue;
                    Rect b = new Rect(r.x + (i % 2) * (cw + 4f), y + (i / 2) * (BtnH + 4f), cw, BtnH);
                    if (Btn(b, m.name, true)) { SlotModule(g, _modPick, m.id); _modPick = -1; }
                    if (Event.current.type == EventType.Repaint && (IsFocused(b) ||
                        (!_padMode && b.Contains(Event.current.mousePosition))))
                        SetTip(b, m.name.ToUpperInvariant(), FxLine(m.effects));
                }
            }
        }
        // Open the guide on a given inventory tab. That tab's own help topic
        // gets selected on arrival; a tab with no mapped topic just puts the
        // guide on its first topic.
        private void OpenHelpFor(string tab)
        {
            int g = Array.IndexOf(TabNames, "Guide");
            if (g < 0) return;
            if (tab != "Guide") SelectGuideTopic(Guide.TopicForTab(tab));
            _guideWalk = false;
            SwitchTabTo(g);
        }
        // First launch opens the guide straight into the walkthrough.
        private void MaybeShowGuide()
        {
            if (Plugin.Cfg.GuideSeen.Value) return;
            int g = Array.IndexOf(TabNames, "Guide");
            if (g < 0) return;
            SelectGuideTopic("start"); _guideWalk = true; _guideStep = 0;
            _tab = g;
        }
        private void FinishGuide()
        {
            if (!Plugin.Cfg.GuideSeen.Value) Plugin.Cfg.GuideSeen.Value = true;
            _guideWalk = false;
            // With no run going, move on to the Class tab.
            int to = Array.IndexOf(TabNames, "Class");
            if (to >= 0 && Current == null) SwitchTabTo(to);
        }
        // Select one guide topic, falling back to the first when the id is
        // unknown, and scroll its page back to the top.
        private void SelectGuideTopic(string id)
        {
            GuideTopic t = Guide.Get(id) ?? (Guide.Topics.Count > 0 ? Guide.Topics[0] : null);
            if (t == null) return;
            if (_guideTopic == t.id) return;
            _guideTopic = t.id; _helpScroll = Vector2.zero;
        }
        // The text the search box writes into on the current tab.
        private ref string SearchTarget()
        {
            string loc = _tab < TabNames.Length ? TabNames[_tab] : "";
            if (loc == "Guide") return ref _guideQuery;
            if (loc == "Host")
                // Host has two boxes; _presetTyping says which one is being
                // typed into.
                return ref (_presetTyping ? ref _presetName : ref _hostQuery);
            if (loc == "Perks") return ref _perkQuery;
            if (loc == "Gear") return ref _gearQuery;
            return ref _classQuery;
        }
        // Every topic whose title or text mentions the box contents.
        private List<GuideTopic> VisibleTopics()
        {
            if (_gVisible != null && _gVisibleKey == _guideQuery) return _gVisible;
            _gVisibleKey = _guideQuery;
            string q = _guideQuery.Trim().ToLowerInvariant();
            var shown = new List<GuideTopic>();
            if (q == "") shown.AddRange(Guide.Topics);
            else
            {
                string[] words = TextSearch.Tokens(q);
                // Title matches first, then everything that merely mentions the words.
                foreach (GuideTopic t in Guide.Topics) if (t.title.ToLowerInvariant().Contains(q)) shown.Add(t);
                foreach (GuideTopic t in Guide.Topics)
                {
                    if (shown.Contains(t)) continue;
                    if (!_guideDocs.TryGetValue(t, out SearchDoc d))
                        _guideDocs[t] = d = TextSearch.Doc(t.title + " " + t.Haystack, true);
                    if (TextSearch.Matches(d, words)) shown.Add(t);
                }
            }
            _gVisible = shown;
            return shown;
        }
        // The selected guide topic in the shared layout, or an empty state
        // when there is none. Cached against the config version too, since
        // a topic's summary can be built from live settings.
        private DetailInfo GuideDetail()
        {
            DetailInfo d = _guideDetail;
            GuideTopic t = Guide.Get(_guideTopic);
            if (t == null)
            {
                if (d.EmptyTitle == "")
                {
                    d.Begin("");
                    d.EmptyTitle = "Pick a topic";
                    d.EmptyText = "Its summary shows here.";
                }
                return d;
            }
            if (_guideDetailFor == t.id && _guideDetailCfg == _cfgVersion && d.Name != "") return d;
            _guideDetailFor = t.id; _guideDetailCfg = _cfgVersion;
            d.Begin(t.id + "|" + _cfgVersion);
            d.Type = "Guide";
            d.Name = t.title;
            d.Now = ResolveGuide(t.summary);
            // A topic covering another inventory tab can jump straight to it.
            int tabAt = Array.FindIndex(TabNames,
                n => string.Equals(n, t.title, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, t.id, StringComparison.OrdinalIgnoreCase));
            if (tabAt >= 0 && TabNames[tabAt] != "Guide")
            {
                int to = tabAt;
                d.Act("Open the " + TabNames[tabAt] + " tab", BtnKind.Secondary, true, () => SwitchTabTo(to));
            }
            return d;
        }
        private void DrawGuideTab(Rect area)
        {
            // Count config changes so the cached guide text is rebuilt when a
            // setting changes.
            if (!_cfgHooked)
            {
                _cfgHooked = true;
                try { Plugin.Instance.Config.SettingChanged +=
                    (_, _) => _cfgVersion++; } catch { }
            }

            if (_guideTopic == "") SelectGuideTopic(Plugin.Cfg.LastGuideTopic.Value);
            if (Guide.Topics.Count == 0)
            {
                Label(area, "The guide data couldn't be loaded (see the log).", _body);
                return;
            }

            float left = Mathf.Clamp(area.width * 0.27f, 220f, 360f);
            Rect list = new Rect(area.x, area.y, left, area.height);
            Rect text = new Rect(area.x + left + 16f, area.y, area.width - left - 16f, area.height);

            SearchAct gact = SearchBox(new Rect(list.x, list.y, list.width, BtnH),
                _guideQuery, _searching, "Search the guide...");
            if (gact == SearchAct.Type) { _osk = false; _searching = !_searching; }
            else if (gact == SearchAct.Keys) { _osk = !_osk; _oskFocusPending = _osk; _searching = false; }
            else if (gact == SearchAct.Clear) _guideQuery = "";
            float top = list.y + BtnH + 8f;
            if (_osk) top = DrawSearchKeys(new Rect(list.x, top, list.width, 0f), top, ref _guideQuery, 40);
            var visible = VisibleTopics();
            // A query that hides the open topic moves the selection to the
            // first one it still lists.
            if (visible.Count > 0 && _guideQuery != "" && !visible.Exists(t => t.id == _guideTopic))
                SelectGuideTopic(visible[0].id);
            float rowH = BtnH;
            Rect listView = new Rect(list.x, top, list.width, list.yMax - top);
            float contentH = Mathf.Max(listView.height, visible.Count * (rowH + 4f));
            _guideCatScroll = BeginScroll(ScrollGuideCats, listView, _guideCatScroll,
                new Rect(0, 0, ScrollW(listView), contentH));
            float ly = 0f;
            if (visible.Count == 0)
                Label(new Rect(4f, 4f, ScrollW(listView) - 8f, LineH(_small) * 2f),
                    "Nothing matches. Try another word.", _small);
            for (int gi = 0; gi < visible.Count; gi++)
            {
                GuideTopic t = visible[gi];
                Rect row = new Rect(0, ly, ScrollW(listView), rowH);
                // The walkthrough's own highlight must not also light the
                // topic open behind it.
                bool cur = t.id == _guideTopic && !_guideWalk;
                bool hov = Hover(row);
                Box(row, cur, hov, false);
                float iw = rowH - PadIn;
                Rect icon = new Rect(row.x + 8f, row.y + 6f, iw, iw);
                Fill(icon, cur ? Accent : ClassTheme.Cur.PanelHi);
                ShadowLabel(icon, t.icon, _smallCenter, cur ? ClassTheme.Cur.OnAccent : AccentSoft, 1f);
                ShadowLabel(new Rect(icon.xMax + 8f, row.y, row.width - iw - 22f, rowH),
                    t.title, _smallLine, cur ? Accent : TextMain, 2f);
                if (Clicked(row))
                {
                    SelectGuideTopic(t.id); _guideWalk = false; _searching = false;
                }
                // Walking the list beside the open topic keeps the pane in
                // step without waiting for a click first.
                if (_padMode && hov && _guideTopic != t.id && Event.current.type == EventType.Repaint)
                {
                    SelectGuideTopic(t.id); _guideWalk = false;
                }
                ly += rowH + 4f;
            }
            EndScroll();
            ShowDetail(GuideDetail());

            if (_guideWalk) { DrawGuideWalkthrough(text); return; }

            GuideTopic topic = Guide.Get(_guideTopic);
            if (topic == null) return;
            float txtW = ScrollW(new Rect(0, 0, text.width, 10f));
            EnsureGuideView(topic, txtW);
            float hh = LineH(_h2);
            ShadowLabel(new Rect(text.x, text.y, text.width, hh + 2f), topic.title.ToUpperInvariant(), _h2, Accent, 2f);
            string body = "<b>" + ResolveGuide(topic.summary) + "</b>";
            float bh = TextH(body, _body, text.width);
            Label(new Rect(text.x, text.y + hh + 4f, text.width, bh + 2f), body, _body);
            float iy = text.y + hh + 4f + bh + 8f;
            Fill(new Rect(text.x, iy - 3f, text.width, 1f), ClassTheme.Cur.Line);
            Rect items = new Rect(text.x, iy, text.width, text.yMax - iy);
            // The page is a flat block sized to its own entries, and grows a
            // scrollbar only for the rare topic still taller than the space.
            _helpScroll = BeginScroll(ScrollHelp, items, _helpScroll,
                new Rect(0, 0, ScrollW(items), Mathf.Max(_gTotalH, items.height - 2f)));
            DrawGuideItems(ScrollW(items));
            EndScroll();
        }
        // The first-run tour: one short screen per step, pinned to the top of
        // the text area rather than sat in the middle.
        private void DrawGuideWalkthrough(Rect area)
        {
            var steps = Guide.Data.walkthrough;
            if (steps.Length == 0) { _guideWalk = false; return; }
            _guideStep = Mathf.Clamp(_guideStep, 0, steps.Length - 1);
            GuideStep s = steps[_guideStep];

            float w = Mathf.Min(760f, area.width);
            string body = ResolveGuide(s.text);
            float hh = LineH(_h2);
            float bh = TextH(body, _body, w - PadIn * 2f);
            float h = PadIn * 2f + hh + 8f + bh + 16f + BtnH;
            Rect box = new Rect(area.x, area.y, w, Mathf.Min(h, area.height));
            Box(box, false, false, false);

            ShadowLabel(new Rect(box.x + PadIn, box.y + PadIn, box.width - PadIn * 2f, hh + 2f),
                s.title, _h2, Accent, 2f);
            Label(new Rect(box.x + PadIn, box.y + PadIn + hh + 8f, box.width - PadIn * 2f, bh + 2f),
                body, _body);

            var dots = new StringBuilder();
            for (int i = 0; i < steps.Length; i++) dots.Append(i == _guideStep ? "● " : "○ ");
            Label(new Rect(box.x + PadIn, box.yMax - PadIn - BtnH, 140f, BtnH), dots.ToString(), _body);

            float bw = Mathf.Min(170f, (box.width - PadIn * 2f - 150f - 16f) / 3f);
            bool last = _guideStep == steps.Length - 1;
            Rect next = new Rect(box.xMax - PadIn - bw, box.yMax - PadIn - BtnH, bw, BtnH);
            Rect back = new Rect(next.x - 8f - bw, next.y, bw, BtnH);
            Rect skip = new Rect(back.x - 8f - bw, next.y, bw, BtnH);
            if (Btn(skip, last ? "Close" : "Skip", true)) FinishGuide();
            if (Btn(back, "Back", _guideStep > 0)) _guideStep--;
            if (Btn(next, last ? "Start playing" : "Next", true))
            {
                if (last) FinishGuide();
                else _guideStep++;
            }
        }
    }
}
