/*
 * Handles the shop side of Research for one player's run. On each restock, ResearchRestockE edits
 * run.shopStock: it places the featured deal rolled on the previous visit, adds a blueprint Unique
 * and keeps the run's single prototype listed. The Draw methods build the Research section top to
 * bottom, each taking a y position and returning the one below what it drew. Purchases go through
 * Buy, and the callbacks passed to it change the run save. Pawning goes from RequestPawnE on the
 * client, with a sequence id, to HostPawnE on the host, whose answer comes back to OnPawnResultE
 * and becomes a PawnTicket that PawnBuyBackE can later redeem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // One visible tracer per view id; entries expire after a clamped duration.
        public void OnTracerE(int viewId, float seconds)
        {
            // View id 0 is never tracked.
            if (viewId == 0) return;
            float now = Time.time;
            // Expired entries are pruned only once the map holds more than 32 ids, so small maps
            // are never scanned. The ids are collected first and removed afterwards, because
            // removing from a Dictionary while enumerating it throws.
            if (_resETracer.Count > 32)
            {
                List<int> expired = new List<int>();
                foreach (KeyValuePair<int, float> kv in _resETracer)
                    if (kv.Value < now) expired.Add(kv.Key);
                foreach (int id in expired) _resETracer.Remove(id);
            }
            // The duration is clamped before it is stored, so 10 seconds gives now + 6 and 0.1
            // gives now + 0.5. A repeat call for the same id overwrites its expiry rather than
            // adding a second entry.
            _resETracer[viewId] = now + Mathf.Clamp(seconds, 0.5f, 6f);
        }

        // ---- The market side of Research: runs on every shop restock ----

        private void ResearchRestockE(RunSave run, List<ShopEntry> prev, System.Random rng, int tier, float luck)
        {
            // With Research off nothing runs, not even the Unique bookkeeping below.
            if (!Research.On) return;
            ResearchEconSave ec = Econ(run);
            // Uniques in the inventory are recorded before the blueprint roll, so one picked up
            // this run can already be offered at this restock.
            foreach (GearItem g in run.inventory) NoteUniqueFoundE(g);

            // ----- Price Board -----
            if (Research.Has("price_board"))
            {
                // The deal placed now is the one rolled at the previous restock, so the board
                // always announces one visit ahead. The first restock after unlocking has nothing
                // to place yet.
                if (ec.nextFeatured != null)
                {
                    GearItem feat = ec.nextFeatured;
                    ResolveE(feat);
                    feat.freeValue = 0;
                    // The discount flag is carried in the stock key, and the price is derived from
                    // that key.
                    string key = ShopX.StockKey(feat, ec.nextDiscount, "");
                    ShopEntry entry = new ShopEntry
                    {
                        kind = "gear", item = feat, key = key, price = ShopX.BasePrice(key), featured = true
                    };
                    // An entry that is featured and not in prev was added by this restock, so it
                    // is replaced. Otherwise the deal goes to the front of the stock.
                    int idx = run.shopStock.FindIndex(e => e.featured && !prev.Contains(e));
                    if (idx >= 0) run.shopStock[idx] = entry;
                    else run.shopStock.Insert(0, entry);
                }
                // The next deal is rolled after the current one is placed, so the popup names what
                // the next visit will carry.
                ec.nextFeatured = RollFeaturedE(rng, tier, luck, out bool discount);
                ec.nextDiscount = discount;
                Notify(PopupKind.Other, "Price Board: next visit's featured deal is " + ec.nextFeatured.name
                                        + " (" + Cursed.RarityName(ec.nextFeatured) + ")",
                    new Color(1f, 0.85f, 0.35f), "priceboard");
            }

            // ----- Blueprints -----
            if (Research.Has("blueprints"))
            {
                AccountFile acc = Account.Data;
                // The account list is created on first use and stored back on the account.
                List<string> found = acc.uniquesFound ?? (acc.uniquesFound = new List<string>());
                if (found.Count > 0)
                {
                    GearItem bp = ShopX.MakeUnique(rng, found[rng.Next(found.Count)]);
                    if (bp != null)
                    {
                        bp.freeValue = 0;
                        string key = ShopX.StockKey(bp, false, "");
                        // FindLastIndex returns -1 when there is no gear entry with an empty
                        // section, so the +1 puts the blueprint at index 0. Otherwise it goes
                        // straight after the last such entry. The clamp keeps the index within
                        // 0..Count.
                        int at = run.shopStock.FindLastIndex(e => e.kind == "gear" && e.section == "") + 1;
                        run.shopStock.Insert(Mathf.Clamp(at, 0, run.shopStock.Count),
                            new ShopEntry { kind = "gear", item = bp, key = key, price = ShopX.BasePrice(key) });
                        Notify(PopupKind.Loot, "Blueprint Archive: " + bp.name + " is in the Gear section",
                            new Color(1f, 0.85f, 0.35f), "");
                    }
                }
            }

            // ----- Prototype Lab -----
            if (Research.Has("prototype_lab") && !ec.protoBought
                && !run.shopStock.Exists(e => !e.sold && ResearchEcon.IsProto(e.item)))
            {
                // One prototype is rolled per run and kept in ec.proto. Each restock lists it
                // again while it is unbought and no unsold prototype is already in stock. If the
                // roll returns null, the next restock tries again.
                if (ec.proto == null) ec.proto = MakePrototypeE(rng);
                if (ec.proto != null)
                {
                    // The stock entry gets its own object from CopyE instead of the stored
                    // ec.proto.
                    GearItem proto = CopyE(ec.proto);
                    ResolveE(proto);
                    proto.freeValue = 0;
                    string key = ShopX.StockKey(proto, false, "");
                    int at = run.shopStock.FindLastIndex(e => e.kind == "gear" && e.section == "") + 1;
                    run.shopStock.Insert(Mathf.Clamp(at, 0, run.shopStock.Count),
                        new ShopEntry { kind = "gear", item = proto, key = key, price = ShopX.BasePrice(key) });
                    Notify(PopupKind.Loot, "Prototype Lab: " + proto.name + " is in the Gear section",
                        new Color(0.6f, 0.9f, 1f), "");
                }
            }
            // The save is marked dirty on every restock with Research on, whether or not any
            // section added stock.
            _store.MarkDirty();
        }

        private static GearItem RollFeaturedE(System.Random rng, int tier, float luck, out bool discount)
        {
            discount = false;
            // A straight MaxRarity roll, never discounted, happens 15% of the time from tier 4 and
            // 5% below that.
            float maxChance = tier >= 4 ? 0.15f : 0.05f;
            if (rng.NextDouble() < maxChance) return Gear.RollExact(rng, Gear.MaxRarity, null, true);
            int rarity = Gear.RollRarity(rng, luck, tier >= 3 ? 3 : 1);
            // A coin flip either bumps the rarity by one, capped at MaxRarity, or keeps it and
            // sets the discount. For example, a rolled rarity of 2 becomes a full-price 3 or a
            // discounted 2.
            if (rng.NextDouble() < 0.5) rarity = Mathf.Min(rarity + 1, Gear.MaxRarity);
            else discount = true;
            return Gear.RollExact(rng, rarity, null, false);
        }

        private static GearItem MakePrototypeE(System.Random rng)
        {
            // Prototype behaviours are the pack behaviours whose id starts with "proto_", compared
            // ordinally. Null definitions are skipped.
            List<GearBehaviorDef> protos = new List<GearBehaviorDef>();
            foreach (GearBehaviorDef def in GearX.Pack.behaviors)
                if (def != null && def.id.StartsWith("proto_", StringComparison.Ordinal)) protos.Add(def);
            if (protos.Count == 0) return null;

            GearBehaviorDef pick = protos[rng.Next(protos.Count)];
            string slot = ResearchEcon.ProtoSlot(pick.id);
            // A behaviour whose mapped slot the runtime doesn't know yields no prototype this
            // time.
            if (Plugin.Rpg.SlotIndex(slot) < 0) return null;

            // The base item is rolled at rarity 3, or at MaxRarity when that is lower.
            GearItem item = Gear.RollExact(rng, Mathf.Min(3, Gear.MaxRarity), slot, false);
            List<EffectDef> effects = new List<EffectDef>(item.effects);
            GearBehaviorDef old = GearX.Behavior(item.behavior);
            // The rolled behaviour's effects are treated as the tail of the effect list. They are
            // cut off only when the list is at least that long, and then the prototype behaviour's
            // effects are appended as new EffectDef objects.
            if (old != null && effects.Count >= old.effects.Length)
                effects.RemoveRange(effects.Count - old.effects.Length, old.effects.Length);
            foreach (EffectDef fx in pick.effects)
                effects.Add(new EffectDef { stat = fx.stat, value = fx.value });
            item.effects = effects.ToArray();
            item.behavior = pick.id;
            item.name = "Prototype " + pick.name + " " + Gear.SlotName(slot);
            // Every prototype gets at least one socket, starting empty.
            if (item.sockets == 0)
            {
                item.sockets = 1;
                item.modules = new[] { "" };
            }
            ClassDatabase.ResolveAll("gear " + item.name, item.effects);
            return item;
        }

        private void NoteUniqueFoundE(GearItem g)
        {
            // Only non-cursed items that carry a unique id are recorded, and each id only once.
            if (string.IsNullOrEmpty(g.unique) || Cursed.Is(g)) return;
            AccountFile acc = Account.Data;
            List<string> found = acc.uniquesFound ?? (acc.uniquesFound = new List<string>());
            if (found.Contains(g.unique)) return;
            found.Add(g.unique);
            // The list is capped at 300 entries. Add appends, so the oldest id is the one dropped.
            if (found.Count > 300) found.RemoveAt(0);
            Account.MarkDirty();
        }

        /// <summary>
        /// Rotation Lock raises the lock limit from 2 to 3.
        /// </summary>
        private int ShopMaxLocksE => Research.Has("rotation_lock") ? 3 : 2;

        /// <summary>
        /// The free lock is ready when the visit stamped by UseFreeLockE differs from the current
        /// shopVisit, which allows one free lock per visit.
        /// </summary>
        private bool FreeLockReadyE =>
            Research.Has("rotation_lock") && Econ(_store.Data).freeLockVisit != _store.Data.shopVisit;

        private void UseFreeLockE()
        {
            Econ(_store.Data).freeLockVisit = _store.Data.shopVisit;
            _store.MarkDirty();
        }

        private bool ShopResearchAnyE()
        {
            // The checks match the ones DrawShopResearchE uses for each section, so this is true
            // exactly when that method draws at least one section.
            return Research.On && (Research.Has("price_board") || Research.Lobby("pawn_counter")
                                   || Research.Lobby("futures") || Research.Has("gun_bench")
                                   || Research.Has("fusion_forge") || Research.Has("blueprints")
                                   || Research.Has("prototype_lab"));
        }

        /// <summary>
        /// Draws a shadowed heading and, if sub is not empty, a small subtitle. It returns the y
        /// below them, with 4 units of spacing after a bare heading and 8 after a subtitle.
        /// </summary>
        private float HeadE(Rect area, float y, string title, string sub)
        {
            ShadowLabel(new Rect(area.x, y, area.width, LineH(_h2) + 2f), title, _h2, AccentSoft, 2f);
            y += LineH(_h2) + 4f;
            if (sub == "") return y;
            float h = TextH(sub, _small, area.width);
            Label(new Rect(area.x, y, area.width, h + 2f), sub, _small);
            return y + h + 8f;
        }

        private float TextE(Rect area, float y, string text)
        {
            float h = TextH(text, _small, area.width);
            Label(new Rect(area.x, y, area.width, h + 2f), text, _small);
            return y + h + 8f;
        }

        // ----- the Research section of the shop -----

        private float DrawShopResearchE(Rect area, float y)
        {
            RunSave run = _store.Data;
            ResearchEconSave ec = Econ(run);
            // Shop.OpenNow is read once here and passed to every section, so all of them agree
            // within one draw.
            bool open = Shop.OpenNow;

            if (Research.Has("price_board"))
            {
                y = HeadE(area, y, "PRICE BOARD", "");
                GearItem feat = ec.nextFeatured;
                // feat is null until the first restock after Price Board is unlocked.
                string text = feat == null
                    ? "<color=#9a9ca0>The board fills in at the next restock.</color>"
                    : "Next visit's featured deal: <color=" + Gear.Rarity(feat.rarity).color + "><b>" + feat.name
                      + "</b></color> (" + Cursed.RarityName(feat) + " " + Gear.SlotName(feat.slot)
                      + (ec.nextDiscount ? ", 25% off" : "") + ")\n<color=#9a9ca0>"
                      + string.Join(" · ", Lines(feat)) + "</color>";
                y = TextE(area, y, text);
            }
            if (Research.Lobby("pawn_counter")) y = DrawPawnE(area, y, run, ec, open);
            if (Research.Lobby("futures")) y = DrawFuturesE(area, y, run, ec, open);
            if (Research.Has("gun_bench")) y = DrawGunBenchE(area, y, run, open);
            if (Research.Has("fusion_forge")) y = DrawFusionE(area, y, run, open);
            if (Research.Has("blueprints"))
            {
                int count = Account.Data.uniquesFound?.Count ?? 0;
                y = HeadE(area, y, "BLUEPRINT ARCHIVE", "");
                y = TextE(area, y, count == 0
                    ? "<color=#9a9ca0>No Uniques on file yet. Every Unique you find is added.</color>"
                    : $"{count} Unique{(count == 1 ? "" : "s")} on file. Each visit, one of them is in your Gear section.");
            }
            if (Research.Has("prototype_lab"))
            {
                y = HeadE(area, y, "PROTOTYPE LAB", "");
                // When the behaviour lookup fails, behavior?.desc is null and the string
                // concatenation adds nothing.
                GearBehaviorDef behavior = ec.proto != null ? GearX.Behavior(ec.proto.behavior) : null;
                y = TextE(area, y, ec.protoBought
                    ? "<color=#9a9ca0>You bought this run's prototype.</color>"
                    : ec.proto != null
                        ? "This run's prototype: <b>" + ec.proto.name + "</b> (Gear section). " + behavior?.desc
                        : "<color=#9a9ca0>This run's prototype shows up at the next restock.</color>");
            }
            return y;
        }

        // ----- Pawn Counter -----

        private float DrawPawnE(Rect area, float y, RunSave run, ResearchEconSave ec, bool open)
        {
            y = HeadE(area, y, "PAWN COUNTER",
                "Pawn a gear item for 60% of its salvage value. Buy it back for 80% any time until the run ends (exact price, no discounts).");

            // Starter items and items with a salvage pending cannot be pawned.
            List<GearItem> pawnable = run.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
            // The remembered target is kept while it is still pawnable; otherwise the first
            // pawnable item is chosen. The uid is stored back, or "" when nothing qualifies.
            GearItem target = pawnable.Find(g => g.uid == _resEPawnTarget) ?? (pawnable.Count > 0 ? pawnable[0] : null);
            _resEPawnTarget = target?.uid ?? "";

            Rect row = new Rect(area.x, y, area.width, BtnH);
            Action next = () =>
            {
                List<GearItem> list = _store.Data.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
                if (list.Count == 0) return;
                int i = list.FindIndex(g => g.uid == _resEPawnTarget);
                // The cycle wraps around. When the target is not in the list, i is -1 and next
                // picks index 0. These lists leave out what the pawnable list leaves out.
                _resEPawnTarget = list[(i + 1) % list.Count].uid;
            };
            Action previous = () =>
            {
                List<GearItem> list = _store.Data.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
                if (list.Count == 0) return;
                int i = list.FindIndex(g => g.uid == _resEPawnTarget);
                // For example, i = 0 in a list of 5 moves the target to index 4.
                _resEPawnTarget = list[(i - 1 + list.Count) % list.Count].uid;
            };
            string label = target == null
                ? "Item: no gear to pawn"
                : "Item: " + target.name + " (" + Cursed.RarityName(target) + (run.IsEquipped(target) ? ", equipped" : "") + ")";
            if (Btn(row, label, target != null)) next();
            AdjustHandlers(row, previous, next, null);
            y += BtnH + 4f;

            if (target != null)
            {
                int sv = SalvagePreview(target);
                int pay = ResearchEcon.PawnPay(sv);
                int price = ResearchEcon.PawnPrice(sv);
                // Any outstanding request disables pawning for every item, not just the one being
                // waited on.
                bool waiting = _resEPawnPending.Count > 0;
                string why = !open ? "Shop closed - it opens between levels"
                    : pay <= 0 ? "Worth nothing to the pawn counter"
                    : waiting ? "Waiting for the host"
                    : "";
                string text = why == "" ? "Pawn it: +" + Scrap.Price(pay) + " (buy back " + Scrap.Price(price) + ")" : why;
                if (Btn(new Rect(area.x, y, area.width, BtnH), text, why == ""))
                {
                    AskConfirm("PAWN?", "Pawn " + target.name + " for " + Scrap.Price(pay) + "? You can buy it back for "
                                        + Scrap.Price(price) + " until the run ends."
                                        + (run.IsEquipped(target) ? " It's equipped: it will be unequipped first." : "")
                                        + " Its modules go back to your bag.",
                        "Pawn", () => RequestPawnE(target.uid), true);
                }
                y += BtnH + 8f;
            }

            // The loop walks a snapshot of ec.pawned, because PawnBuyBackE removes tickets from
            // the live list.
            foreach (PawnTicket tk in new List<PawnTicket>(ec.pawned))
            {
                int price = tk.price;
                string desc = Cursed.RarityName(tk.item) + " " + Gear.SlotName(tk.item.slot) + ": "
                              + string.Join(" · ", Lines(tk.item)) + "\n<color=#9a9ca0>Pawned for "
                              + Scrap.Price(tk.paid) + ". Exact price: " + Scrap.Price(price) + " (discounts don't apply)</color>";
                // The 1e-06 slack absorbs floating-point error in the balance. The shortfall is
                // rounded up: a price of 100 with 97.4 on hand shows 3 more needed.
                y = ShopRow(area, y, "Pawned: " + tk.item.name, desc, price, open && Scrap.Mine + 1e-06 >= price,
                    () => AskPurchase("BUY BACK?", "Buy back " + tk.item.name + " for " + Scrap.Price(price) + "?",
                        () => PawnBuyBackE(tk)),
                    Scrap.Mine + 1e-06 < price
                        ? "Need " + Scrap.Format(Math.Ceiling(price - Scrap.Mine)) + " more " + Scrap.Short
                        : "",
                    null);
            }
            return y + 8f;
        }

        private void RequestPawnE(string uid)
        {
            RunSave run = _store.Data;
            GearItem item = run.FindItem(uid);
            // Repeats the client-side filter so a stale confirm dialog cannot send an ineligible
            // item.
            if (item == null || SalvagePending(uid) || Starters.Is(item)) return;

            float now = Time.unscaledTime;
            // Requests older than 15 unscaled seconds are dropped. Then a second request for a uid
            // that is still pending is ignored.
            foreach (int id in new List<int>(_resEPawnPending.Keys))
                if (now - _resEPawnPending[id].At > 15f) _resEPawnPending.Remove(id);
            foreach (PendingPawn p in _resEPawnPending.Values)
                if (p.Uid == uid) return;

            // The host refuses equipped items, so the item is unequipped and saved before the
            // request goes out.
            if (run.IsEquipped(item)) Unequip(item);
            _store.MarkDirty();
            _store.SaveNow();

            // The sequence number identifies the request. OnPawnResultE uses it to find the
            // matching pending entry.
            int seq = ++_resEPawnSeq;
            _resEPawnPending[seq] = new PendingPawn { Uid = uid, Item = item, At = now };
            Net.SendPawnE(seq, uid);
        }

        public void OnPawnResultE(int id, bool ok, string uid, int pay, int price, string reason)
        {
            // The pending entry is removed whether the result is a success or a failure.
            _resEPawnPending.TryGetValue(id, out PendingPawn pending);
            _resEPawnPending.Remove(id);
            RunSave run = _store.Data;

            if (!ok)
            {
                // A failure with no pending entry, for example one that has expired, is dropped
                // without a message.
                if (pending == null) return;
                string why;
                switch (reason)
                {
                    case "equipped": why = "unequip it first"; break;
                    case "gone": why = "the host doesn't have that item (try again in a moment)"; break;
                    case "done": why = "it was already sold or salvaged"; break;
                    case "shop closed": why = "the shop is closed"; break;
                    case "off": why = "the Pawn Counter isn't on in this lobby"; break;
                    case "worthless": why = "it's worth nothing"; break;
                    default: why = reason; break;
                }
                Toast("Couldn't pawn " + pending.Item.name + ": " + why, Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }

            // On success, the item is looked up by uid first, with the reference saved in the
            // pending entry as the fallback.
            GearItem item = run.FindItem(uid) ?? pending?.Item;
            if (item != null)
            {
                Unequip(item);
                ModulesBackToBag(item);
                run.inventory.Remove(item);
                GearItem copy = CopyE(item);
                // The ticket's copy has every socket emptied, because the item's modules went back
                // to the bag.
                copy.modules = new string[copy.sockets];
                for (int i = 0; i < copy.modules.Length; i++) copy.modules[i] = "";
                ResearchEconSave ec = Econ(run);
                // Only one ticket is kept per uid, so a repeat result replaces the old ticket
                // instead of adding a second one.
                ec.pawned.RemoveAll(t => t.uid == uid);
                ec.pawned.Add(new PawnTicket { uid = uid, item = copy, paid = pay, price = price });
                Toast("Pawned " + item.name + " for " + Scrap.Price(pay), new Color(1f, 0.74f, 0.22f), 3f);
            }
            // The uid is marked salvaged even when no item was found, matching the host, which has
            // already added it to its own salvaged list.
            if (!run.salvaged.Contains(uid)) run.salvaged.Add(uid);
            // The gear signature is reset and the stats flagged dirty so that cached gear and stat
            // values are rebuilt without the pawned item.
            _gearSig = int.MinValue;
            _statsDirty = true;
            _store.MarkDirty();
            _store.SaveNow();
            MenuSound(UiSound.Confirm);
        }

        private void PawnBuyBackE(PawnTicket t)
        {
            Buy("buyback:pawn:" + t.uid, "buy back " + t.item.name, t.price, () =>
            {
                ResearchEconSave ec = Econ(_store.Data);
                // The callback does nothing if the ticket has already been redeemed.
                if (!ec.pawned.Contains(t)) return;
                ec.pawned.Remove(t);
                GearItem item = CopyE(t.item);
                // The returned item gets a fresh 12-character uid. The old uid stays in
                // run.salvaged, where the host would treat it as already done.
                item.uid = Guid.NewGuid().ToString("N").Substring(0, 12);
                item.freeValue = 0;
                // scrapIn records the amount actually charged, never below 0.
                item.scrapIn = Mathf.Max(0, _lastCharged);
                ResolveE(item);
                GiveGear(item, "pawn counter");
            });
        }

        internal static System.ValueTuple<bool, int, int, string> HostPawnE(int actor, string steamId,
            string uid, bool isLocal)
        {
            // The checks run in a fixed order, and the first that fails sets the reason string
            // that OnPawnResultE turns into a message. On success the tuple carries (true, pay,
            // price, "").
            if (!Research.Lobby("pawn_counter")) return System.ValueTuple.Create(false, 0, 0, "off");
            if (!Shop.OpenNow) return System.ValueTuple.Create(false, 0, 0, "shop closed");
            RpgRuntime rt = Instance;
            // The local player's run comes from this runtime's store; a remote player's comes from
            // SaveBook by steam id.
            RunSave run = isLocal
                ? rt?._store.Data
                : SaveBook.Get(RunInfo.Key, steamId);
            // Remote requests are refused while the run key is a temporary one.
            if (run == null || (RunStore.IsTempKey(RunInfo.Key) && !isLocal))
                return System.ValueTuple.Create(false, 0, 0, "not verified");
            if (run.salvaged.Contains(uid)) return System.ValueTuple.Create(false, 0, 0, "done");
            GearItem item = run.FindItem(uid);
            if (item == null) return System.ValueTuple.Create(false, 0, 0, "gone");
            if (run.IsEquipped(item)) return System.ValueTuple.Create(false, 0, 0, "equipped");
            if (Starters.Is(item)) return System.ValueTuple.Create(false, 0, 0, "worthless");
            // The scrap bonus comes from the local player's stats or, for a remote player, from
            // the actor's bonus. It feeds the salvage value from which pay and price are derived.
            float bonus = isLocal ? (rt?.StatValue(Stat.ScrapBonus) ?? 0f) : Scrap.BonusOf(actor);
            int sv = SalvageCalc.Value(item, bonus);
            int pay = ResearchEcon.PawnPay(sv);
            int price = ResearchEcon.PawnPrice(sv);
            if (pay <= 0) return System.ValueTuple.Create(false, 0, 0, "worthless");
            run.inventory.Remove(item);
            run.salvaged.Add(uid);
            // The salvaged list is trimmed to its newest 400 uids.
            if (run.salvaged.Count > 400) run.salvaged.RemoveRange(0, run.salvaged.Count - 400);
            // An empty steam id is filed under "local".
            string key = steamId == "" ? "local" : steamId;
            ResearchEcon.HostNotePawn(key, uid, price);
            double bal = SaveBook.AddScrap(RunInfo.Key, key, pay, "");
            if (!isLocal) SaveBook.MarkDirty();
            Scrap.Tell(actor, key, bal, pay, "Pawned " + item.name);
            Plugin.Log.LogInfo($"[research] pawn: {ClassClaims.NameOf(actor)} pawned {Gear.Rarity(item.rarity).name}"
                               + $" {item.name} for {pay} {Scrap.Short} (buy back {price}).");
            return System.ValueTuple.Create(true, pay, price, "");
        }

        // Host: the buy-back price of a pawned item, or -1 when no ticket is on file.
        internal static int HostPawnFallbackE(int actor, string steamId, string uid)
        {
            // The run is read locally in single player or when the actor is the local one;
            // otherwise it comes from SaveBook.
            RunSave run = (!Game.IsMultiplayer() || actor == ClassClaims.LocalActor)
                ? Instance?._store.Data : SaveBook.Get(RunInfo.Key, steamId);
            PawnTicket t = run?.econ?.pawned?.Find(x => x != null && x.uid == uid);
            if (t?.item == null) return -1;
            // A null effect array is replaced with an empty one before resolving.
            ClassDatabase.ResolveAll("pawn", t.item.effects ??= System.Array.Empty<EffectDef>());
            // The larger of the stored price and a zero-bonus recomputation is returned. A ticket
            // at 80 whose item now prices at 95 returns 95.
            return Math.Max(t.price, ResearchEcon.PawnPrice(SalvageCalc.Value(t.item, 0f)));
        }

        // ----- Futures -----

        private float DrawFuturesE(Rect area, float y, RunSave run, ResearchEconSave ec, bool open)
        {
            y = HeadE(area, y, "FUTURES",
                "Pay now for an item of the rarity you pick; it's delivered when the team clears the next milestone level. One order per visit.");
            bool milestones = Plugin.Cfg.MilestonesOn.Value;
            // The order limit is per visit: an order is on file when the stamped visit equals the
            // current shopVisit.
            bool ordered = ec.futuresVisit == run.shopVisit;
            if (ec.futures.Count > 0)
            {
                List<string> names = new List<string>();
                foreach (FuturesOrder o in ec.futures)
                    names.Add(Gear.Rarity(Mathf.Clamp(o.rarity, 0, Gear.MaxRarity)).name);
                y = TextE(area, y, "<color=#9fe6c0>On order: " + string.Join(", ", names) + "</color>");
            }
            // Rarity 0 is never offered, and a negative base price hides that tier.
            for (int r = 1; r <= Gear.MaxRarity; r++)
            {
                // A copy for the lambda: a for-loop variable is shared by all iterations, so
                // capturing r would give every row the final value.
                int rar = r;
                int price = ShopX.BasePrice("futures:" + r);
                if (price < 0) continue;
                RarityDef rd = Gear.Rarity(r);
                string why = !milestones ? "Milestones are off in this lobby"
                    : ordered ? "One order per visit (ordered)"
                    : "";
                y = ShopRow(area, y, rd.name + " futures crate",
                    "One <color=" + rd.color + ">" + rd.name + "</color> item, delivered at the next milestone.",
                    price, milestones && !ordered && open,
                    () => AskPurchase("ORDER?", "Order a " + rd.name + " futures crate for " + Scrap.Price(Shop.Price(price))
                                                + "? It's delivered when the team clears the next milestone level.",
                        () => BuyFuturesE(rar)),
                    why, null);
            }
            return y + 8f;
        }

        private void BuyFuturesE(int rarity)
        {
            RunSave run = _store.Data;
            // Checked again here because the button state comes from the last draw.
            if (Econ(run).futuresVisit == run.shopVisit)
            {
                Toast("One futures order per visit", Bad, 3f);
                return;
            }
            int price = ShopX.BasePrice("futures:" + rarity);
            if (price < 0) return;
            // The milestone count is captured at order time and stored as the order's "at" value.
            int at = RunShape.Cur.Milestones;
            Buy("futures:" + rarity, Gear.Rarity(rarity).name + " futures crate", price, () =>
            {
                RunSave cur = _store.Data;
                ResearchEconSave ec = Econ(cur);
                // The order records what was actually charged, never below 0, and stamps the visit
                // inside the callback so a purchase that fails leaves ordering open.
                ec.futures.Add(new FuturesOrder { rarity = rarity, at = at, paid = Mathf.Max(0, _lastCharged) });
                ec.futuresVisit = cur.shopVisit;
                _store.MarkDirty();
            });
        }

        // ----- Gun Bench -----

        private float DrawGunBenchE(Rect area, float y, RunSave run, bool open)
        {
            y = HeadE(area, y, "GUN BENCH",
                "Fit one mod to the guns you hold during the next level. A new mod replaces the old one.");
            foreach (string id in ResearchEcon.GunMods)
            {
                ConsumableDef cd = ShopX.Cons(id);
                if (cd == null) continue;
                int price = ShopX.BasePrice("gunbench:" + id);
                // Only the mod already fitted is disabled. Buying a different one replaces it.
                bool fitted = run.consActive.Contains(id);
                y = ShopRow(area, y, cd.name, cd.desc, price, !fitted && open,
                    () => AskPurchase("FIT?", "Fit a " + cd.name + " for " + Scrap.Price(Shop.Price(price))
                                              + "? It works on any gun you hold until the next shop visit.",
                        () => BuyGunModE(id)),
                    fitted ? "Fitted for the next level" : "", null);
            }
            return y + 8f;
        }

        private void BuyGunModE(string id)
        {
            ConsumableDef cd = ShopX.Cons(id);
            if (cd == null) return;
            Buy("gunbench:" + id, cd.name + " (Gun Bench)", ShopX.BasePrice("gunbench:" + id), () =>
            {
                RunSave run = _store.Data;
                // Every gun mod is removed before the new one is added, so at most one is active.
                run.consActive.RemoveAll(c => ResearchEcon.IsGunMod(c));
                run.consActive.Add(id);
                _statsDirty = true;
                _store.MarkDirty();
            });
        }

        // ----- Fusion Forge -----

        private static bool FusableE(GearItem g, RunSave run)
        {
            // The last condition excludes MaxRarity items because there is no higher rarity to
            // fuse them into.
            return string.IsNullOrEmpty(g.unique) && !Cursed.Is(g) && !Starters.Is(g) && !ResearchEcon.IsProto(g)
                   && !run.IsEquipped(g) && g.rarity < Gear.MaxRarity;
        }

        private float DrawFusionE(Rect area, float y, RunSave run, bool open)
        {
            y = HeadE(area, y, "FUSION FORGE",
                "Fuse three unequipped items of one slot and rarity into one new item a rarity higher (not Uniques, cursed or starter items). The least attuned three are used.");

            // The groups are rebuilt at most every 0.5 unscaled seconds instead of every frame.
            if (Time.unscaledTime >= _resEFuseAt)
            {
                _resEFuseAt = Time.unscaledTime + 0.5f;
                _resEFuseGroups.Clear();
                Dictionary<string, int> counts = new Dictionary<string, int>();
                foreach (GearItem g in run.inventory)
                {
                    if (!FusableE(g, run) || SalvagePending(g.uid)) continue;
                    // Items are grouped by a "slot|rarity" key such as "helmet|2". The key is
                    // split at the last bar, so the rarity is parsed from the final part.
                    string key = g.slot + "|" + g.rarity;
                    counts.TryGetValue(key, out int n);
                    counts[key] = n + 1;
                }
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    if (kv.Value < 3) continue;
                    int bar = kv.Key.LastIndexOf('|');
                    if (bar > 0 && int.TryParse(kv.Key.Substring(bar + 1), out int rar))
                        _resEFuseGroups.Add((kv.Key.Substring(0, bar), rar, kv.Value));
                }
                // Groups are sorted by rarity, then by slot name compared ordinally, which keeps
                // the row order stable between rebuilds.
                _resEFuseGroups.Sort((a, b) => a.Item2 != b.Item2
                    ? a.Item2.CompareTo(b.Item2)
                    : string.CompareOrdinal(a.Item1, b.Item1));
            }

            if (_resEFuseGroups.Count == 0)
                return TextE(area, y, "<color=#9a9ca0>You need three unequipped items of the same slot and rarity.</color>");

            foreach ((string slot, int rarity, int have) in _resEFuseGroups)
            {
                RarityDef from = Gear.Rarity(rarity);
                RarityDef to = Gear.Rarity(rarity + 1);
                y = ShopRow(area, y, "Fuse 3 " + from.name + " " + Gear.SlotName(slot),
                    $"You have {have}. Makes one <color={to.color}>{to.name}</color> {Gear.SlotName(slot)}.",
                    0, open, () => AskFuseE(slot, rarity), "", null);
            }
            return y + 8f;
        }

        private void AskFuseE(string slot, int rarity)
        {
            RunSave run = _store.Data;
            List<GearItem> pool = run.inventory.FindAll(g =>
                g.slot == slot && g.rarity == rarity && FusableE(g, run) && !SalvagePending(g.uid));
            if (pool.Count < 3) return;
            // The three least attuned items are used. The uids are captured so the confirm action
            // fuses exactly the items named in the prompt.
            pool.Sort((a, b) => a.attune.CompareTo(b.attune));
            List<GearItem> used = pool.GetRange(0, 3);
            List<string> names = new List<string>();
            foreach (GearItem it in used) names.Add(it.name);
            string[] uids = { used[0].uid, used[1].uid, used[2].uid };
            AskConfirm("FUSE?", "Fuse " + string.Join(", ", names) + " into one " + Gear.Rarity(rarity + 1).name + " "
                                + Gear.SlotName(slot)
                                + "? The three are used up (their modules go back to your bag). This can't be undone.",
                "Fuse", () => DoFuseE(uids), true);
        }
    }
}
