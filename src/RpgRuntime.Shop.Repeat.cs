/*
 * Runs the mod shop and the class signature mechanics for the local player. The shop code
 * regenerates stock from a reputation tier and a luck score, and clears the per-visit lists when
 * it does. It passes each purchase to Buy as a callback, which re-finds items by uid and re-checks
 * live state before changing anything. Buyback entries are recorded only inside the shop level and
 * dropped on entering any other level. The signature code rebuilds dynamic stat bonuses each frame
 * in TickSignature from momentum, frenzy, rally and shadowstep timers. It also folds nearby auras,
 * received per actor through OnAura, into readouts and a damage multiplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Photon.Pun;
using Photon.Realtime;
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Concurrent;

namespace RepoRPG
{
    /// <summary>
    /// Per-frame RPG logic: mod shop trading and services, and the class signature
    /// mechanics (momentum, frenzy, scars, auras).
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Luck grows with level, payout and tier: at level index 4, payout 1.2 and tier 2 it is
        /// 4*0.5 + 0.2*10 + 2*3 = 10, plus the threat and run-shape bonuses.
        /// </summary>
        private void RotateStock()
        {
            var data = _store.Data;
            _shopRotatedScene = true;
            // The loyalty card lifts reputation to the tier-1 threshold before ShopTier is read,
            // so the card takes effect on this same rotation.
            if (Account.Active("loyalty_card") && data.shopRep < ShopX.TierAt[1])
                data.shopRep = ShopX.TierAt[1];
            int tier = ShopTier;                                      // shop level pays for better bazaar stock
            float luck = Mathf.Max(0, RunInfo.LevelIndex) * 0.5f + Mathf.Max(0f, Difficulty.Payout(false) - 1f) * 10f
                       + tier * 3f + RunThreat.LuckBonus(RunThreat.Ahead) + RunShape.LuckBonus;
            var rng = new System.Random();
            // The previous stock is handed both to Generate and to ResearchRestockE, so it is kept
            // before shopStock is replaced.
            var old = data.shopStock;
            // The wishlist only takes part from tier 1 upward; below that an empty string is
            // passed and wishFound decides the extra notice.
            data.shopStock = ShopX.Generate(rng, tier, luck, data.shopStock, tier >= 1 ? data.wishlist : "", out var wishFound);
            ResearchRestockE(data, old, rng, tier, luck);
            data.shopVisit = RunInfo.LevelIndex;                      // rotate once per visit...
            data.buyback.Clear();                                     // stock changed -> old buybacks stale
            // fresh shop = fresh offerings: the once-per-visit electives reset with the stock
            data.consBought.Clear(); data.consActive.Clear();
            data.attuneBoosted.Clear();
            // Clearing consActive removes consumable effects, so stats are flagged for recompute
            // along with the save.
            _statsDirty = true; _store.MarkDirty();
            Vendor(ShopX.VendorBrowse);
            // The "Unique is featured" suffix needs a featured entry with a non-null item whose
            // unique is non-empty.
            Notify(PopupKind.Other, "Rivet restocked the mod shop" + (data.shopStock.Exists(e => e.featured && e.item != null && e.item.unique != "") ? " - a Unique is featured!" : ""), new Color(1f, 0.74f, 0.22f), "restock");
            if (wishFound) Notify(PopupKind.Loot, "Wishlist: " + ShopX.WishName(data.wishlist) + " is in the shop!", new Color(1f, 0.85f, 0.35f));
        }

        /// <summary>
        /// Clearing the rotated flag lets the next shop scene rotate again. Buyback is wiped only
        /// when the new level is not a shop, and only if there is something to clear.
        /// </summary>
        private void ShopOnLevelStart()
        {
            _shopRotatedScene = false;
            if (!Game.InShopLevel() && _store.Data.buyback.Count > 0)
            { _store.Data.buyback.Clear(); _store.MarkDirty(); }      // buyback lives only through its visit
        }

        /// <summary>
        /// The gain is charged times the config speed clamped to 0..5, then rounded: 120 charged at
        /// speed 1.5 adds 180. The raw charged amount, not the scaled one, goes to the "shopspent"
        /// counter.
        /// </summary>
        private void AddReputation(int charged)
        {
            if (charged <= 0) return;
            var data = _store.Data; int before = ShopTier;
            data.shopRep += Mathf.RoundToInt(charged
                * Mathf.Clamp(Plugin.Cfg.ShopReputationSpeed.Value, 0f, 5f));
            Account.Count("shopspent", charged);
            // Only one notice is shown, naming the final tier, even if a single purchase crosses
            // several tiers.
            int after = ShopTier;
            if (after > before) Notify(PopupKind.Other,
                "Shop reputation: " + ShopX.TierNames[after] + "! Unlocked " + ShopX.TierUnlocks[after],
                new Color(1f, 0.85f, 0.35f));
        }

        private void AskPurchase(string title, string body, Action act)
            => AskConfirm(title, body, "Buy", act);

        /// <summary>
        /// The request is dropped while any dialog is open. The dialog reads the stored title,
        /// body, action and labels; the probe for "Buy" becomes "&gt; BUY".
        /// </summary>
        private void AskConfirm(string title, string body, string okLabel, Action act, bool focusCancel = false)
        {
            if (_dialogOpen) return;
            _purchaseTitle = title; _purchaseBody = body; _purchaseAction = act;
            _purchaseOk = okLabel; _purchaseOkProbe = "> " + okLabel.ToUpperInvariant();
            _purchaseFocusCancel = focusCancel;
            OpenDialog(DialogKind.Purchase);
        }

        /// <summary>
        /// A price of zero or less is always affordable. Otherwise the adjusted Shop.Price is
        /// compared, with a 1e-6 allowance for float rounding in Scrap.Mine.
        /// </summary>
        private bool CanAffordShop(int price) => price <= 0 || Scrap.Mine + 1e-6 >= Shop.Price(price);

        private void BuyEntry(ShopEntry e)
        {
            var data = _store.Data;
            if (e.sold) return;
            if (!CanAffordShop(e.price)) { Vendor(ShopX.VendorBroke); MenuSound(UiSound.Error); return; }
            // Consumables have two limits: each id once per visit, and a per-visit total from
            // config. Both lists are emptied by RotateStock.
            if (e.kind == "cons")
            {
                if (ShopX.Cons(e.id) == null) return;
                if (data.consBought.Contains(e.id)) { Toast("One of each consumable per visit", Bad, 3f); return; }
                if (data.consBought.Count >= Plugin.Cfg.ShopConsumablesPerLevel.Value)
                { Toast("Consumable limit reached (" + Plugin.Cfg.ShopConsumablesPerLevel.Value + " per visit)", Bad, 3f); return; }
            }
            if (e.kind == "module" && data.moduleBag.Count >= GearX.BagSize)
            { Toast("Your module bag is full", Bad, 3f); MenuSound(UiSound.Error); return; }
            // The label names gear by its item, modules and consumables by their definitions, and
            // falls back to "module" or "item". Without the featured suffix it also keys
            // _shopFlash.
            string label = e.kind == "gear" ? e.item.name : (e.kind == "module" ? (GearX.Module(e.id)?.name ?? "module") : (ShopX.Cons(e.id)?.name ?? "item"));
            Buy(e.key, label + (e.featured ? " (featured)" : ""), e.price, () =>
            {
                var d = _store.Data;
                if (e.sold) return;           // double-fire / stock verdict
                e.sold = true;
                if (e.kind == "gear" && e.item != null)
                {
                    // The entry keeps a clone for display while the original goes to the player
                    // with a fresh 12-character uid, so the two never share a uid or the effects
                    // and modules arrays.
                    var bought = e.item; e.item = CloneGear(bought);
                    bought.uid = Guid.NewGuid().ToString("N").Substring(0, 12);
                    // scrapIn takes _lastCharged clamped at zero, and freeValue is zeroed on the
                    // given item.
                    bought.freeValue = 0; bought.scrapIn = Mathf.Max(0, _lastCharged);
                    GiveGear(bought, "mod shop");
                }
                else if (e.kind == "module") AddModule(e.id, "mod shop");
                else if (e.kind == "cons")
                {
                    // The Contains checks keep the per-visit lists free of duplicates if the
                    // callback runs more than once.
                    if (!d.consBought.Contains(e.id)) d.consBought.Add(e.id);
                    if (!d.consActive.Contains(e.id)) d.consActive.Add(e.id);
                    _statsDirty = true;
                }
                _shopFlash[label] = Time.unscaledTime;
                Vendor(ShopX.VendorBuy);
                _store.MarkDirty();
            });
        }

        /// <summary>
        /// Locks are counted before the checks. The tier gate comes first, so below Customer
        /// reputation even unlocking is refused.
        /// </summary>
        private void LockEntry(ShopEntry e)
        {
            var data = _store.Data;
            int locked = 0; foreach (var it in data.shopStock) if (it.locked) locked++;
            if (ShopTier < 1) { Toast("Locks unlock at Customer reputation", Bad, 3f); return; }
            if (e.locked) { e.locked = false; _store.MarkDirty(); return; }   // unlocking is free
            // The cap applies only to new locks, because unlocking returns above.
            int maxLocks = ShopMaxLocksE;
            if (locked >= maxLocks) { Toast("You can lock " + maxLocks + " items at most", Bad, 3f); MenuSound(UiSound.Error); return; }
            // Whether the lock is free is decided when the purchase is asked for. The free lock is
            // consumed only if that decision was free.
            bool freeLock = FreeLockReadyE;
            Buy("lock", "lock " + (e.item?.name ?? e.id), freeLock ? 0 : Plugin.Cfg.ShopLockFee.Value, () =>
            {
                e.locked = true;
                if (freeLock) UseFreeLockE();
                _store.MarkDirty();
            });
        }

        /// <summary>
        /// A premium crate asks FindGear for level 2 instead of 1. The module chance is two-thirds
        /// of the configured drop chance, so 0.3 becomes 0.2.
        /// </summary>
        public void BuyCrate(bool premium)
        {
            if (!Plugin.Cfg.ShopCrates.Value) return;
            Buy(premium ? "premium" : "crate", premium ? "premium mystery crate" : "mystery crate", ShopX.CratePrice(premium), () =>
            {
                var g = FindGear(premium ? 2 : 1, premium ? "premium mystery crate" : "mystery crate");
                g.freeValue = 0; g.scrapIn = Mathf.Max(0, _lastCharged);
                RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value * 2f / 3f, "crate");
                Vendor(ShopX.VendorBuy);
            });
        }

        /// <summary>
        /// The key includes the entry uid, so different buyback entries don't collide under one
        /// purchase key.
        /// </summary>
        private void BuyBack(BuybackEntry b)
        {
            Buy("buyback:" + b.uid, "buy back " + b.item.name, b.price, () =>
            {
                var data = _store.Data;
                if (!data.buyback.Contains(b)) return;      // a second in-flight buyback already claimed it
                data.buyback.Remove(b);
                // The item gets a fresh uid and its scrap tracking is reset before it is handed
                // back.
                var g = b.item; g.uid = Guid.NewGuid().ToString("N").Substring(0, 12); g.freeValue = 0; g.scrapIn = Mathf.Max(0, _lastCharged);
                GiveGear(g, "buyback");
            });
        }

        /// <summary>
        /// Only the effects and modules arrays are copied. Every other field, hidden included, is
        /// assigned as-is.
        /// </summary>
        private static GearItem CloneGear(GearItem g) => new GearItem
        {
            uid = g.uid, name = g.name, slot = g.slot, rarity = g.rarity, unique = g.unique, uniqueDesc = g.uniqueDesc,
            effects = (EffectDef[])g.effects.Clone(), set = g.set, crafts = g.crafts, rarityUps = g.rarityUps,
            hasBase = g.hasBase, behavior = g.behavior, flavor = g.flavor, attune = g.attune,
            sockets = g.sockets, modules = (string[])g.modules.Clone(), hidden = g.hidden,
            freeValue = g.freeValue, scrapIn = g.scrapIn,
        };

        /// <summary>
        /// The graveyard copy keeps the item's stats but gets an empty module array sized to its
        /// socket count. The list keeps the newest 12 by dropping index 0. The price is clamped at
        /// zero.
        /// </summary>
        private void NoteBuyback(GearItem g, int scrap)
        {
            if (!Game.InShopLevel()) return;                 // returns are only taken in the shop
            var grave = new GearItem
            {
                uid = g.uid, name = g.name, slot = g.slot, rarity = g.rarity, unique = g.unique, uniqueDesc = g.uniqueDesc,
                effects = g.effects, set = g.set, crafts = g.crafts, rarityUps = g.rarityUps, hasBase = g.hasBase,
                behavior = g.behavior, flavor = g.flavor, attune = g.attune, sockets = g.sockets,
                modules = new string[g.sockets], hidden = g.hidden          // a graveyard returns the bare frame
            };
            for (int i = 0; i < grave.modules.Length; i++) grave.modules[i] = "";
            var bb = _store.Data.buyback;
            bb.Add(new BuybackEntry { item = grave, price = Mathf.Max(0, scrap), uid = g.uid });
            if (bb.Count > 12) bb.RemoveAt(0);
        }

        // === Shop services (on one of your items) ===
        public void ServiceAffix(GearItem g, int line)
        {
            if (g.crafts >= Mathf.Max(1, Plugin.Cfg.MaxCraftsPerItem.Value))
            { Toast("This item has had all its crafts", Bad, 3f); return; }
            var uid = g.uid;
            Buy("svc:affix", "affix reroll on " + g.name, ShopX.BasePrice("svc:affix"), () =>
            {
                var it = _store.Data.FindItem(uid); int slot = it == null ? -1 : Plugin.Rpg.SlotIndex(it.slot);
                if (it == null || slot < 0 || line < 0 || line >= it.effects.Length) return;
                var pool = new List<AffixDef>(Plugin.Rpg.slots[slot].affixes);
                // Stats already on the item are excluded, including the line being replaced, so
                // the new stat differs from every current line. If none remain, nothing changes.
                pool.RemoveAll(a => Array.Exists(it.effects, e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                if (pool.Count == 0) return;
                var rng = new System.Random(); var nd = pool[rng.Next(pool.Count)];
                // The roll is uniform between min and max, times the rarity multiplier. For
                // example, min 2, max 6 and a roll of 0.5 give 4; with a 1.5 multiplier that is 6.
                // When |max| is at least 1.5 it rounds to a whole number, otherwise to two
                // decimals.
                double raw = (nd.min + (nd.max - nd.min) * rng.NextDouble()) * Gear.Rarity(it.rarity).mult;
                float val = Math.Abs(nd.max) >= 1.5f ? (float)Math.Round(raw) : (float)Math.Round(raw, 2);
                if (val == 0f) val = nd.max >= 0 ? 1f : -1f;                  // never a dead line
                it.effects[line] = new EffectDef { stat = nd.stat, value = val };
                // Resetting _gearSig to int.MinValue alongside the dirty flags marks the gear as
                // changed. Each reroll spends one craft.
                ClassDatabase.ResolveAll("gear " + it.name, it.effects); it.crafts++; _statsDirty = true; _store.MarkDirty(); _gearSig = int.MinValue;
                Notify(PopupKind.Loot, "Rerolled a line on " + it.name + ": " + StatInfo.Describe((Stat)it.effects[line].StatIndex, val), RarityCol(it));
            });
        }

        /// <summary>
        /// attuneBoosted is emptied by RotateStock, so the limit is per item per shop rotation. The
        /// boost cap sits one point below the third tier threshold.
        /// </summary>
        public void ServiceAttune(GearItem g)
        {
            if (_store.Data.attuneBoosted.Contains(g.uid))
            { Toast("Once per item per visit", Bad, 3f); return; }
            if (g.attune >= GearX.TierAt[2] - 1)
            { Toast("Soulbound has to be earned", Bad, 3f); return; }
            var uid = g.uid;
            Buy("svc:attune", "attunement boost on " + g.name, ShopX.BasePrice("svc:attune"), () =>
            {
                var it = _store.Data.FindItem(uid); if (it == null) return;
                int oldTier = GearX.Tier(it);
                // The boost is +20, clamped to the cap: with a cap of 99, an attune of 85 ends at
                // 99.
                it.attune = Mathf.Min(it.attune + 20, GearX.TierAt[2] - 1);
                // Hidden traits are rolled once, the first time the item reaches tier 1 or above
                // without any.
                if (GearX.Tier(it) >= 1 && it.hidden.Length == 0)
                    RollHidden(it);
                _store.Data.attuneBoosted.Add(it.uid);
                if (GearX.Tier(it) > oldTier)
                    Notify(PopupKind.Loot, it.name + " is " + GearX.TierNames[GearX.Tier(it) - 1] + "!", new Color(1f, 0.85f, 0.35f));
                _statsDirty = true; _store.MarkDirty(); _gearSig = int.MinValue;
            });
        }

        /// <summary>
        /// Uniques, rarity 3 and up, items at the configured upgrade limit, and players short on
        /// parts are refused up front.
        /// </summary>
        public void ServicePartsUp(GearItem g)
        {
            if (g.unique != "" || g.rarity >= 3 || g.rarityUps >= Mathf.Max(0, Plugin.Cfg.MaxRarityUpgrades.Value) || !CanAfford(PartsUpCost))
            { MenuSound(UiSound.Error); return; }
            var uid = g.uid;
            Buy("svc:partsup", "parts upgrade on " + g.name, ShopX.BasePrice("svc:partsup"), () =>
            {
                var it = _store.Data.FindItem(uid);
                // Re-validate AND spend in the same frame, against live state.
                if (it == null || it.rarity >= 3 || !CanAfford(PartsUpCost))
                { Toast("Parts upgrade couldn't finish (item or parts gone) - nothing changed", Bad, 4f); return; }
                // Four part kinds are deducted by index from PartsUpCost.
                for (int i = 0; i < 4; i++) Parts[i] -= PartsUpCost[i];
                // f is the ratio of the new to the old rarity multiplier, with the old one floored
                // at 0.01. Going from 1.2 to 1.5 gives f = 1.25, so a 4 becomes 5 and a 0.4
                // becomes 0.5. Stats starting with "gear." keep their value.
                int nr = it.rarity + 1; float f = Gear.Rarity(nr).mult / Mathf.Max(0.01f, Gear.Rarity(it.rarity).mult);
                var ns = new List<EffectDef>();
                foreach (var e in it.effects) ns.Add(new EffectDef { stat = e.stat,
                    value = e.stat.StartsWith("gear.") ? e.value
                        : (Math.Abs(e.value) >= 1.5f ? Mathf.Round(e.value * f) : (float)Math.Round(e.value * f, 2)) });
                int slot = Plugin.Rpg.SlotIndex(it.slot);
                if (slot >= 0)
                {
                    var pool = new List<AffixDef>(Plugin.Rpg.slots[slot].affixes);
                    pool.RemoveAll(a => ns.Exists(e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                    var rng = new System.Random();
                    // One extra affix is added only if an unused affix exists and the line count
                    // is below the new rarity's affix count. It uses the same roll and rounding as
                    // a reroll.
                    if (pool.Count > 0 && ns.Count < Gear.Rarity(nr).affixes)
                    {
                        var nd = pool[rng.Next(pool.Count)];
                        double raw = (nd.min + (nd.max - nd.min) * rng.NextDouble()) * Gear.Rarity(nr).mult;
                        ns.Add(new EffectDef { stat = nd.stat, value = Math.Abs(nd.max) >= 1.5f ? (float)Math.Round(raw) : (float)Math.Round(raw, 2) });
                    }
                }
                // Reaching rarity 3 with no sockets grants one empty socket.
                it.effects = ns.ToArray(); ClassDatabase.ResolveAll("gear " + it.name, it.effects); it.rarity = nr; it.rarityUps++; if (nr >= 3 && it.sockets == 0) { it.sockets = 1; it.modules = new[] { "" }; }
                _statsDirty = true; _store.MarkDirty(); _gearSig = int.MinValue;
                Notify(PopupKind.Loot, "Upgraded " + it.name + " to " + Gear.Rarity(nr).name, RarityCol(it));
            });
        }

        // === Bulk buying ===
        private void CartAdd(string label, string key, int price, Action buy)
        {
            if (_cart.Exists(c => c.label == label)) { Toast("Already in the cart", Color.gray, 3f); return; }
            _cart.Add((label, key, price, buy));
            MenuSound(UiSound.Click);
        }
        /// <summary>
        /// The total sums adjusted shop prices, matching what CanAffordShop compares against.
        /// </summary>
        private int CartTotal() { int t = 0; foreach (var c in _cart) t += Shop.Price(c.price); return t; }

        private void BuyCart()
        {
            if (_cart.Count == 0) return;
            // Affordability is checked once, when asking. On confirm, the buy actions are queued
            // to run one at a time, and _nextCartBuy is reset to zero.
            if (Scrap.Mine + 1e-6 < CartTotal())
            { Vendor(ShopX.VendorBroke); MenuSound(UiSound.Error); Toast("The cart costs " + Scrap.Price(CartTotal()), Bad, 3f); return; }
            var names = new List<string>();
            foreach (var c in _cart) names.Add("  • " + c.label + "  " + Scrap.Price(Shop.Price(c.price)));
            AskPurchase("BUY THE CART?", "Buy " + _cart.Count + " item" + (_cart.Count == 1 ? "" : "s") + " for " + Scrap.Price(CartTotal()) + "?\n" + string.Join("\n", names), () =>
            {
                foreach (var c in _cart) _cartQueue.Enqueue(c.buy);   // each charges in order; leftovers stay put
                _cart.Clear(); _nextCartBuy = 0f;
            });
        }

        // === Class signatures ===
        private void ResetSignature()
        {
            _momentum = 0; _frenzy = 0; _frenzyEnd = 0f; _shadowstepEnd = 0f; _scar = 0f;
            _rallyEnd = 0f; _saveHeal = 0; _saveHealAt = 0f;
            _stats.ClearDyn();
        }

        /// <summary>
        /// Momentum needs both MomentumPower and a cap above zero, or it is zeroed. While
        /// sprinting, the first stack comes 1s after the sprint starts and another each second up
        /// to the cap. After 1s plus grace without sprinting, all stacks drop: with a grace of 2,
        /// that is 3s after stopping.
        /// </summary>
        private void TickSignature(PlayerAvatar local)
        {
            float now = Time.time;
            float power = _stats[Stat.MomentumPower];
            int cap = MomentumCap();
            if (power > 0f && cap > 0)
            {
                var pc = PlayerController.instance;
                bool sprinting = pc != null && Game.Get<bool>(pc, "sprinting", false);
                if (sprinting)
                {
                    if (!_wasSprinting) _momentumNext = now + 1f;
                    _lastSprint = now;
                    if (_momentum < cap && now >= _momentumNext) { _momentum++; _momentumNext = now + 1f; }
                }
                else if (_momentum > 0 && now - _lastSprint > 1f + _stats[Stat.MomentumGrace]) _momentum = 0;
                _wasSprinting = sprinting;
                if (_momentum > cap) _momentum = cap;
            }
            else _momentum = 0;
            if (_frenzy > 0 && now >= _frenzyEnd) _frenzy = 0;

            // The dynamic layer is cleared and rebuilt every tick, so each bonus below lasts only
            // while its condition holds.
            _stats.ClearDyn();
            if (_momentum > 0) _stats.AddDyn(Stat.SprintSpeed, _momentum * power);
            if (_frenzy > 0)
            {
                // Each frenzy stack adds FrenzyPower to throw strength and weapon damage, and 2 to
                // move and sprint speed: 3 stacks at power 5 give +15 damage and +6 speed.
                float fp = _frenzy * _stats.Perm(Stat.FrenzyPower);
                _stats.AddDyn(Stat.ThrowStrength, fp);
                _stats.AddDyn(Stat.WeaponDamage, fp);
                _stats.AddDyn(Stat.MoveSpeed, _frenzy * 2f);
                _stats.AddDyn(Stat.SprintSpeed, _frenzy * 2f);
            }
            if (now < _rallyEnd)
            {
                float rally = _stats.Custom("survivor.save_speed");
                _stats.AddDyn(Stat.MoveSpeed, rally);
                _stats.AddDyn(Stat.SprintSpeed, rally);
            }
            // The Last Stand heal set by OnDeathSave lands here once its 0.3s delay has passed,
            // and only when a PlayerHealth exists.
            if (_saveHeal > 0 && now >= _saveHealAt && local.playerHealth != null)
            {
                Game.HealSelf(local.playerHealth, _saveHeal, false);
                NoteHeal(_saveHeal, HealKind.Instant, "Last Stand", "");
                _saveHeal = 0;
            }
            if (now < _shadowstepEnd)
            {
                float step = _stats[Stat.ShadowstepSpeed];
                _stats.AddDyn(Stat.MoveSpeed, step);
                _stats.AddDyn(Stat.SprintSpeed, step);
            }

            float dynWeapon = _stats.Dyn(Stat.WeaponDamage);
            // A weapon-damage change above 0.01 resets _nextCombatSend to zero.
            if (Mathf.Abs(dynWeapon - _lastDynWeapon) > 0.01f) { _lastDynWeapon = dynWeapon; _nextCombatSend = 0f; }

            // Auras are sampled every 0.5s. The strongest in-range guard and link win rather than
            // summing, and they are capped by the shield-wall config and 10.
            if (now >= _nextAuraLook)
            {
                _nextAuraLook = now + 0.5f;
                _guardedBy = 0f; _linkRegen = 0f;
                foreach (var (aura, dist) in NearbyAuras(local))
                {
                    if (aura.Guard > 0f && dist <= aura.GuardRadius) _guardedBy = Mathf.Max(_guardedBy, aura.Guard);
                    if (aura.Link > 0f && dist <= aura.LinkRadius) _linkRegen = Mathf.Max(_linkRegen, aura.Link);
                }
                _guardedBy = Mathf.Min(_guardedBy, Plugin.Cfg.MaxShieldWall.Value);
                _linkRegen = Mathf.Min(_linkRegen, 10f);
            }
        }

        /// <summary>
        /// The cap is clamped to 0..8. Every call refreshes the 15s timer, even at the cap. The
        /// brute event fires only on the call that first reaches the cap.
        /// </summary>
        private void AddFrenzy()
        {
            int max = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.FrenzyMax]), 0, 8);
            if (max <= 0 || _stats[Stat.FrenzyPower] <= 0f) return;
            bool grew = _frenzy < max;
            _frenzy = Mathf.Min(max, _frenzy + 1);
            _frenzyEnd = Time.time + 15f;
            if (grew && _frenzy == max && CurrentId == "brute") CEv("cls.brute", 1f, 0, 0);
            if (grew) Toast("Frenzy x" + _frenzy, new Color(1f, 0.35f, 0.3f), 1.5f);
        }

        private void OnDodged()
        {
            // Shadowstep lasts 3s plus misdirection seconds, and only if the ShadowstepSpeed stat
            // is positive.
            if (_stats[Stat.ShadowstepSpeed] > 0f) _shadowstepEnd = Time.time + 3f + MisdirectionSeconds();
            PartsOnDodge();
            AttrOnDodged();
            GearOnDodged();
            // A positive phantom.alt_after gives full noise reduction for up to 4s after a dodge.
            float quiet = Mathf.Clamp(ClassStat("phantom.alt_after"), 0f, 4f);
            if (quiet > 0f) { AddSelfDyn(Stat.NoiseReduction, 100f, quiet); _nextCombatSend = 0f; }
            float refund = _stats[Stat.DodgeRefund];
            // The refund cuts the active cooldown end by the DodgeRefund amount, at most once per
            // second, and only while a cooldown end is set.
            if (refund > 0f && _cooldownEnd > 0f && Time.time - _lastDodgeRefund >= 1f)
            {
                _lastDodgeRefund = Time.time;
                _cooldownEnd -= refund;
            }
        }

        /// <summary>
        /// Reductions multiply: 10% scar and a 20% guard give 0.9 * 0.8 = 0.72. Stabilize counts
        /// only below 30% of max health. The strongest guard's percentage and actor are stored in
        /// _guardPct and _guardActor.
        /// </summary>
        private float SignatureDamageMult(PlayerAvatar local, PlayerHealth ph)
        {
            float mult = 1f;
            if (_stats[Stat.ScarTissue] > 0f)
                mult *= 1f - Mathf.Clamp(_scar, 0f, Plugin.Cfg.MaxScarTissue.Value) / 100f;
            int maxHp = Game.MaxHealth(ph);
            bool low = maxHp > 0 && Game.Health(ph) < maxHp * 0.3f;
            float guard = 0f, stabilize = 0f;
            _guardActor = -1;
            foreach (var (aura, dist) in NearbyAuras(local))
            {
                if (aura.Guard > 0f && dist <= aura.GuardRadius && aura.Guard > guard) { guard = aura.Guard; _guardActor = aura.Actor; }
                if (low && aura.Stabilize > 0f && dist <= aura.StabilizeRadius) stabilize = Mathf.Max(stabilize, aura.Stabilize);
            }
            _guardPct = Mathf.Clamp(guard, 0f, Plugin.Cfg.MaxShieldWall.Value);
            mult *= 1f - _guardPct / 100f;
            mult *= 1f - Mathf.Clamp(stabilize, 0f, Plugin.Cfg.MaxStabilize.Value) / 100f;
            return mult;
        }

        /// <summary>
        /// Adds one ScarTissue stat's worth of scar.
        /// </summary>
        private void AddScar() => AddScar(_stats[Stat.ScarTissue]);

        /// <summary>
        /// Nothing accrues without the ScarTissue stat. The total is capped at the lower of
        /// ScarTissueMax and the config maximum.
        /// </summary>
        private void AddScar(float amount)
        {
            if (amount <= 0f || _stats[Stat.ScarTissue] <= 0f) return;
            float cap = Mathf.Min(_stats[Stat.ScarTissueMax], Plugin.Cfg.MaxScarTissue.Value);
            _scar = Mathf.Min(cap, _scar + amount);
        }

        /// <summary>
        /// Sets momentum to MomentumMax clamped to 0..12, which TickSignature then trims to the
        /// current cap. Resetting _lastSprint starts the grace window fresh.
        /// </summary>
        private void FillMomentum()
        {
            _momentum = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.MomentumMax]), 0, 12);
            _lastSprint = Time.time;
        }

        private void OnDeathSave()
        {
            // The heal is clamped to 0..60 and delayed 0.3s. A positive save speed starts a 5s
            // rally that TickSignature turns into move and sprint bonuses.
            int heal = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("survivor.save_heal"), 0f, 60f));
            if (heal > 0) { _saveHeal = heal; _saveHealAt = Time.time + 0.3f; }
            if (_stats.Custom("survivor.save_speed") > 0f) _rallyEnd = Time.time + 5f;
        }

        /// <summary>
        /// Each value is clamped before it is sent, with radii held to 25. Inspire is nonzero only
        /// for the herald class.
        /// </summary>
        public Aura LocalAura() => new Aura
        {
            Guard = Mathf.Clamp(_stats[Stat.GuardAura], 0f, Plugin.Cfg.MaxShieldWall.Value),
            GuardRadius = Mathf.Clamp(_stats[Stat.GuardRadius], 0f, 25f),
            Stabilize = Mathf.Clamp(_stats[Stat.StabilizeAura], 0f, Plugin.Cfg.MaxStabilize.Value),
            StabilizeRadius = Mathf.Clamp(_stats[Stat.AuraRadius], 0f, 25f),
            Link = Mathf.Clamp(_stats[Stat.LinkStamina], 0f, 10f),
            LinkRadius = Mathf.Clamp(_stats[Stat.LinkRadius], 0f, 25f),
            Inspire = CurrentId == "herald" ? Mathf.Clamp(_inspire, 0f, 100f) : 0f,
            InspireRadius = Mathf.Clamp(ClassStat("herald.inspire_radius"), 0f, 25f),
            InspireSpeed = Mathf.Clamp(ClassStat("herald.inspire_speed"), 0f, 40f),
            InspireGrip = Mathf.Clamp(ClassStat("herald.inspire_grip"), 0f, 60f),
        };

        /// <summary>
        /// An all-zero aura is sent once after a nonzero one, so peers drop it through OnAura.
        /// Further zero auras are not sent.
        /// </summary>
        private void SendAuraIfNeeded()
        {
            var aura = LocalAura();
            bool any = aura.Guard > 0f || aura.Stabilize > 0f || aura.Link > 0f || aura.Inspire > 0f;
            if (!any && !_auraSentNonZero) return;
            _auraSentNonZero = any;
            Net.SendAura(aura);
        }

        /// <summary>
        /// The aura is stamped with the receive time and the sender's actor. An all-zero aura
        /// removes that actor's entry rather than storing it.
        /// </summary>
        public void OnAura(int actor, Aura a)
        {
            a.At = Time.time;
            a.Actor = actor;
            if (a.Guard <= 0f && a.Stabilize <= 0f && a.Link <= 0f && a.Inspire <= 0f) { _auras.Remove(actor); return; }
            _auras[actor] = a;
        }

        /// <summary>
        /// Evaluated lazily. Null players, the local player and the dead are skipped, as are auras
        /// older than 90s. Each result is paired with the distance to the local player.
        /// </summary>
        private IEnumerable<(Aura, float)> NearbyAuras(PlayerAvatar local)
        {
            if (_auras.Count == 0) yield break;
            foreach (var p in Game.Players())
            {
                if (p == null || p == local || !Game.IsAlive(p)) continue;
                int actor = Game.ActorNumber(p);
                if (_auras.TryGetValue(actor, out var aura) && !(Time.time - aura.At > 90f))
                    yield return (aura, Vector3.Distance(p.transform.position, local.transform.position));
            }
        }

        /// <summary>
        /// A momentum line appears only when momentum is active, and turns brighter at the cap.
        /// Other lines appear only while their effect is running.
        /// </summary>
        private void SignatureHudLines(List<(string, Color)> lines)
        {
            int cap = MomentumCap();
            if (cap > 0 && _stats[Stat.MomentumPower] > 0f)
                lines.Add((string.Format("Momentum {0}/{1}  (+{2:0}% sprint)", _momentum, cap, _momentum * _stats[Stat.MomentumPower]),
                    _momentum >= cap ? new Color(0.4f, 0.85f, 1f) : new Color(0.6f, 0.75f, 0.85f)));
            if (_frenzy > 0)
                lines.Add((string.Format("Frenzy x{0}  {1:0}s", _frenzy, Mathf.Max(0f, _frenzyEnd - Time.time)), new Color(1f, 0.4f, 0.35f)));
            if (Time.time < _shadowstepEnd)
                lines.Add((string.Format("Shadowstep  {0:0.0}s", _shadowstepEnd - Time.time), new Color(0.7f, 0.75f, 0.95f)));
            if (_stats[Stat.ScarTissue] > 0f && _scar > 0f)
                lines.Add((string.Format("Scar Tissue  -{0:0.#}% damage", _scar), new Color(0.65f, 0.8f, 0.45f)));
            if (_guardedBy > 0f)
                lines.Add((string.Format("Shield Wall  -{0:0}% damage", _guardedBy), new Color(1f, 0.75f, 0.35f)));
            if (_linkRegen > 0f)
                lines.Add((string.Format("Power Link  +{0:0.#} stamina/s", _linkRegen), new Color(0.7f, 0.6f, 1f)));
            NewClassHudLines(lines);
        }
    }
}
