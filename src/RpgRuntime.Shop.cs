/*
 * Runs the progression and shop side of the runtime. It banks perk picks as the highest class
 * level passes milestones and keeps one rolled offer set for each banked pick. It also resets
 * per-level state when a level starts, and drives the mod shop and its bulk-buy cart. Everything
 * reads and writes the run save in _store.Data and calls MarkDirty after a change. Every paid
 * action goes through Buy with a key, a label, a price and a callback. Callbacks re-check their
 * own state because the cart may run them later from TickShop.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static RepoRPG.ShopX;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Uses the highest level among all classes, never below 1, and walks perkMilestone up in
        /// steps of PerkEvery. For example, with every = 5, milestone 0 and a top level of 12, the
        /// loop runs twice, banks up to two picks and leaves the milestone at 10. A step crossed
        /// while pending already equals the offerable count still moves the milestone, so that step
        /// banks nothing later.
        /// </summary>
        void CheckPerkMilestones()
        {
            var sd = _store.Data;
            int every = Plugin.Cfg.PerkEvery.Value;
            // A non-positive PerkEvery turns milestones off entirely, as does an empty perk list.
            if (every <= 0 || Plugin.Rpg.perks.Length == 0) return;
            int have = 1;
            foreach (var c in sd.classes) have = Mathf.Max(have, c.level);
            // Total picks = floor(class level / milestone size). Count offerable perks once.
            int offerable = 0;
            // Counted once before the loop; a pick banked inside the loop doesn't change which
            // perks are offerable, so the count stays valid.
            foreach (var p in Plugin.Rpg.perks)
                if (Perks.Offerable(sd, p)) offerable++;
            while (sd.perkMilestone + every <= have)
            {
                sd.perkMilestone += every;
                if (sd.perkPicksPending < offerable) // never offer more picks than perks left to learn
                {
                    sd.perkPicksPending++;
                    // The record holds your most perks in a single run (for the badge).
                    Account.Max("runpicks", sd.perks.Count + sd.perkPicksPending);
                    Notify(PopupKind.Perk, "Perk ready! Choose one in the menu (" + MenuPrompt + ")", null, "perkpick");
                }
            }
            // Runs even when no new pick was banked, so the offer sets stay in step with the
            // pending count and with perks learned since.
            EnsurePerkChoices();
            _store.MarkDirty();
        }

        /// <summary>Keep one offer set per banked pick, evenly weighted across classes.</summary>
        void EnsurePerkChoices()
        {
            // Keeps the rule that there is one non-empty offer set per pending pick, with sets
            // stored through PerkAlloc. The dirty flag means the save is rewritten only when a set
            // or the pending count actually changed.
            var run = _store.Data;
            var sets = PerkAlloc.Sets(run);
            bool dirty = false;
            // Never offer a perk you already have, or one we no longer ship.
            foreach (var set in sets)
                if (set.RemoveAll(id => run.perks.Contains(id) || Plugin.Rpg.Perk(id) == null) > 0) dirty = true;
            // A negative pending count is treated as zero, so every stored set is then trimmed
            // away.
            int pending = Mathf.Max(0, run.perkPicksPending);
            if (sets.Count > pending) { sets.RemoveRange(pending, sets.Count - pending); dirty = true; }
            var rng = new System.Random();
            // Set size is the configured choice count, plus one while wider_pick is active,
            // clamped to 1..6. For example, PerkChoices 3 with wider_pick gives 4 cards per set.
            int n = Mathf.Clamp(Plugin.Cfg.PerkChoices.Value + (Account.Active("wider_pick") ? 1 : 0), 1, 6);
            for (int i = 0; i < sets.Count; i++)
                if (sets[i].Count <= 0)
                {
                    // Sets that pruning emptied are re-rolled in place, so a pick keeps its
                    // position among the sets.
                    var set = RollPerkSet(run, sets, rng, n, Current?.id);
                    // An empty roll means no perk can be offered at all, so further refills would
                    // also come back empty.
                    if (set.Count == 0) break;
                    sets[i] = set;
                    dirty = true;
                }
            // Only trailing empty sets are dropped here; the pending count is lowered below to
            // match.
            while (sets.Count > 0 && sets[sets.Count - 1].Count == 0)
            {
                sets.RemoveAt(sets.Count - 1);
                dirty = true;
            }
            // The property pattern stops the loop as soon as a roll comes back empty, so it can't
            // spin when perks run out.
            while (sets.Count < pending && RollPerkSet(run, sets, rng, n, Current?.id) is { Count: > 0 } newSet)
            {
                sets.Add(newSet);
                dirty = true;
            }
            // With fewer perks than banked picks, the surplus picks are dropped rather than kept
            // without cards.
            if (sets.Count < pending)
            {
                run.perkPicksPending = sets.Count;
                dirty = true;
            }
            if (!dirty) return;
            PerkAlloc.WriteSets(run, sets);
            _store.MarkDirty();
        }

        /// <summary>One independently weighted set, nudged toward the current class but never limited to it.</summary>
        static List<string> RollPerkSet(RunSave run, List<List<string>> sets, System.Random rng, int n, string classId)
        {
            // Draws up to n ids without repeats. Perks already shown in another set are left out,
            // so sets rarely overlap.
            var set = new List<string>();
            var pool = new List<string>();
            var cursedPool = new List<string>();
            foreach (var p in Plugin.Rpg.perks)
                if (Perks.Offerable(run, p) && !sets.Exists(s => s.Contains(p.id)))
                    (p.cursed ? cursedPool : pool).Add(p.id);
            // If nothing is left outside the other sets, any offerable perk may appear again.
            if (pool.Count == 0 && cursedPool.Count == 0)
                foreach (var p in Plugin.Rpg.perks)
                    if (Perks.Offerable(run, p)) (p.cursed ? cursedPool : pool).Add(p.id);
            // There is a 5% chance per set that one card is cursed, but only when both pools have
            // entries and the set holds at least two cards.
            bool curse = cursedPool.Count > 0 && n >= 2 && pool.Count > 0 && rng.NextDouble() * 100 < 5;
            // Weighted draws use the current class id as a nudge, and each drawn id leaves the
            // pool. A pool smaller than n gives a shorter set.
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                // With a curse, the regular draws stop one short; with n = 3 that means two
                // weighted perks.
                if (curse && i == n - 1) break;
                var id = Perks.WeightedPick(pool, run, classId, rng);
                if (id == null) break;
                set.Add(id); pool.Remove(id);
            }
            if (curse)
            {
                // Preserve the set size: the cursed perk takes the last draw's place.
                string cc = cursedPool[rng.Next(cursedPool.Count)];
                // The cursed card goes to a random position from the front to the end, so it isn't
                // always last.
                set.Insert(rng.Next(set.Count + 1), cc);
            }
            return set;
        }

        /// <summary>Fresh perk cards for every banked perk pick.</summary>
        public void RollPerkChoices()
        {
            // Clears both the stored choices and the in-progress selection before rebuilding, so
            // no stale card can be confirmed.
            var sd = _store.Data;
            _perkPending.Clear();
            sd.perkChoices.Clear();
            sd.perkChoiceSets.Clear();
            EnsurePerkChoices();
            // If the rebuild produced no cards, banked picks are cleared rather than left with
            // nothing to choose.
            if (sd.perkChoices.Count == 0) sd.perkPicksPending = 0;
            _store.MarkDirty();
        }

        /// <summary>
        /// Ignored unless a pick is banked, the id is among the current cards, and no perk
        /// confirmation is already running. The id goes into slot 0 of the pending selection and is
        /// confirmed at once.
        /// </summary>
        public void PickPerk(string id)
        {
            var sd = _store.Data;
            if (sd.perkPicksPending <= 0 || !sd.perkChoices.Contains(id) || PerksBusy) return;
            _perkPending.Clear();
            _perkPending[0] = id;
            ConfirmPerks();
        }

        /// <summary>
        /// Resets everything scoped to a single level. Network requests still waiting are cancelled
        /// first, so none of them completes against the new level's state.
        /// </summary>
        public void OnLevelStart()
        {
            NetReliability.CancelAll("The level changed");
            Game.ClearSceneCache();
            Upgrades.ClearPaid();
            _extractionsThisLevel = 0;
            DepthLevelStart();
            OnLevelStartClasses();
            OnLevelStartPerks();
            OnLevelStartAttrs();
            GearOnLevelStart();
            CursesOnLevelStart();
            ShopOnLevelStart();
            OnLevelStartTeam();
            ClearPartDrops();
            // Death saves refill per level, and -1 in deathSavesLevel marks them as not yet tied
            // to any level.
            _store.Data.deathSavesUsed = 0; // a fresh level's reserves
            _store.Data.deathSavesLevel = -1;
            _deathSavesTagged = null;
            _invulnUntil = 0f;
            // A far-past damage time and -1 health samples make the first tick read fresh values
            // instead of the last level's.
            _lastDamageTime = -999f;
            _lastSeenHp = -1;
            _healSampleHp = -1; _healCount = 0; _regenAcc = 0f; _allyHealAcc.Clear();
            _levelStartTime = Time.time;
            // Let startup finish before sampling derived stats. Without this,
            // the first sample can stick as HP 100 + HpBonus even after Vitality
            // is known, leaving that max untrusted for the rest of the run.
            TrackedField.OpenRebaseWindow(6f);
            // _statsDirty forces derived stats to be recomputed once the rebase window is open.
            ResetAbilityState(false);
            _statsDirty = true;
        }

        /// <summary>
        /// Any string that ColorUtility can't parse as an HTML colour falls back to white.
        /// </summary>
        public static Color ParseColor(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        }

        // ============= THE MOD SHOP =============

        /// <summary>Current tier; the loyalty card keeps reputation at least at tier 1.</summary>
        public int ShopTier => Tier(Account.Active("loyalty_card") ? Mathf.Max(_store.Data.shopRep, TierAt[1]) : _store.Data.shopRep);

        /// <summary>
        /// Stores one random line and the unscaled time it was chosen.
        /// </summary>
        void Vendor(string[] lines)
        {
            _vendorLine = lines[UnityEngine.Random.Range(0, lines.Length)];
            _vendorLineAt = Time.unscaledTime;
        }

        /// <summary>
        /// Runs every frame. The cart and Med Patch are checked each time, while stock rotation is
        /// throttled to once per unscaled second, so pauses don't hold it back.
        /// </summary>
        void TickShop(PlayerAvatar local)
        {
            // Bulk-bought cart: one purchase every 0.6s, each through the ledger.
            if (_cartQueue.Count > 0 && Time.unscaledTime >= _nextCartBuy)
            {
                // One queued cart purchase runs per 0.6 s, and each still passes through Buy and
                // its own checks.
                _nextCartBuy = Time.unscaledTime + 0.6f;
                _cartQueue.Dequeue()();
            }
            // Passives: Med Patch heals once per level when you drop under 30% HP.
            float mp = Mathf.Clamp(_stats.Custom("shop.medpatch"), 0f, 40f);
            // Med Patch strength is clamped to 0..40 and fires at most once per level index. It
            // fires only for a living player in a level, and not while IronBodies is on.
            if (mp > 0 && Game.InLevel() && _medPatchLevel != RunInfo.LevelIndex && local.playerHealth != null
                && Game.IsAlive(local) && !Difficulty.IronBodies)
            {
                int hp = Game.Health(local.playerHealth);
                int mhp = Mathf.Max(1, Game.MaxHealth(local.playerHealth));
                // With a max of 100, HP 29 triggers and HP 30 doesn't; the max is floored at 1 to
                // keep the threshold positive.
                if (hp < mhp * 0.3f)
                {
                    _medPatchLevel = RunInfo.LevelIndex;
                    Game.HealSelf(local.playerHealth, Mathf.RoundToInt(mp), false);
                    NoteHeal(Mathf.RoundToInt(mp), HealKind.Instant, "Med Patch");
                }
            }
            if (Time.unscaledTime < _nextShopTick) return;
            _nextShopTick = Time.unscaledTime + 1f;
            var sd = _store.Data;
            bool shopLevel = Game.InShopLevel() && !Game.IsLoading();
            // The first tick in a shop scene whose level index differs from the last visit rerolls
            // the stock. RotateStock also sets _shopRotatedScene.
            if (shopLevel && !_shopRotatedScene && sd.shopVisit != RunInfo.LevelIndex) { RotateStock(); return; }
            // Marks the scene as handled, so returning to a level already visited keeps its stock.
            if (shopLevel) { _shopRotatedScene = true; return; }
            // With ShopAnywhere on, an empty stock outside the shop is filled once; it then stays
            // until the next shop visit rotates it.
            if (Plugin.Cfg.ShopAnywhere.Value && sd.shopStock.Count == 0) RotateStock();
        }

        /// <summary>
        /// Rerolls the shop for a new visit and resets every per-visit limit that goes with it.
        /// </summary>
        void RotateStock()
        {
            var sd = _store.Data;
            _shopRotatedScene = true;
            // The loyalty card keeps reputation at tier 1 or above.
            if (Account.Active("loyalty_card") && sd.shopRep < TierAt[1])
                sd.shopRep = TierAt[1];
            int tier = ShopTier;
            // Luck grows with depth, payout and tier.
            float luck = Mathf.Max(0, RunInfo.LevelIndex) * 0.5f + Mathf.Max(0f, Difficulty.Payout(false) - 1f) * 10f
                + tier * 3f + RunThreat.LuckBonus(RunThreat.Ahead) + RunShape.LuckBonus;
            var rng = new System.Random();
            // The old stock is kept before Generate replaces it so the research restock can
            // compare against it.
            var prevStock = sd.shopStock;
            // On the host the market catches up first, so the prices, the shortage cut and the
            // charge all read the same market.
            Market.HostEnsureCurrent();
            // The wishlist is passed only from tier 1 up; below that Generate receives an empty
            // wishlist.
            sd.shopStock = Generate(rng, tier, luck, sd.shopStock, tier >= 1 ? sd.wishlist : "", out bool wishlistIn);
            ResearchRestockE(sd, prevStock, rng, tier, luck);
            // Buyback, consumable limits and attunement boosts are all per visit, so they reset
            // with the new stock.
            sd.shopVisit = RunInfo.LevelIndex; sd.buyback.Clear(); sd.consBought.Clear();
            sd.consActive.Clear();  // new depot stock: last visit's drinks wore off
            sd.attuneBoosted.Clear();
            _statsDirty = true;
            _store.MarkDirty();
            Vendor(VendorBrowse);
            Notify(PopupKind.Other, "Rivet restocked the mod shop"
                + (sd.shopStock.Exists(e => e.featured && e.item != null && e.item.unique != "") ? " - a Unique is featured!" : ""),
                new Color(1f, 0.74f, 0.22f), "restock");
            if (wishlistIn) Notify(PopupKind.Loot, "Wishlist: " + WishName(sd.wishlist) + " is in the shop!", new Color(1f, 0.85f, 0.35f));
        }

        /// <summary>
        /// Clearing the rotated flag lets the next shop scene roll fresh stock.
        /// </summary>
        void ShopOnLevelStart()
        {
            _shopRotatedScene = false;
            // Buyback offers survive only while the player stays in a shop level.
            if (!Game.InShopLevel() && _store.Data.buyback.Count > 0)   // leaving for play ends the deal
            {
                _store.Data.buyback.Clear();
                _store.MarkDirty();
            }
        }

        /// <summary>
        /// Non-positive charges add nothing. Reputation gain is the charge times
        /// ShopReputationSpeed clamped to 0..5, so 120 scrap at speed 1.5 adds 180. The raw charge
        /// is still counted toward shopspent.
        /// </summary>
        void AddReputation(int charged)
        {
            if (charged <= 0) return;
            var sd = _store.Data;
            // Tiers are compared before and after, so one large purchase that skips a tier reports
            // only the tier reached.
            int before = ShopTier;
            sd.shopRep += Mathf.RoundToInt(charged * Mathf.Clamp(Plugin.Cfg.ShopReputationSpeed.Value, 0f, 5f));
            Account.Count("shopspent", charged);
            int after = ShopTier;
            if (after > before)
                Notify(PopupKind.Other, "Shop reputation: " + TierNames[after] + "! Unlocked " + TierUnlocks[after],
                    new Color(1f, 0.85f, 0.35f));
        }

        /// <summary>The one place a paid shop action is confirmed.</summary>
        void AskPurchase(string title, string body, Action act)
        {
            // Labels the confirm button "Buy", with focus on the default button.
            AskConfirm(title, body, "Buy", act);
        }

        /// <summary>A generic yes/no ask: buy, sell and remove all route through here.
        /// focusCancel puts the probe on Cancel for irreversible side effects.</summary>
        void AskConfirm(string title, string body, string okLabel, Action act, bool focusCancel = false)
        {
            // While any dialog is open the request is dropped, so it never overwrites an action
            // still awaiting confirmation.
            if (_dialogOpen) return;
            _purchaseTitle = title;
            _purchaseBody = body;
            _purchaseAction = act;
            _purchaseOk = okLabel;
            // The probe is the upper-case button text used to find the OK button, for example ">
            // BUY".
            _purchaseOkProbe = "> " + okLabel.ToUpperInvariant();
            // Destructive confirms open with Cancel under the cursor so a
            // reflexive click-click-E can't take the item.
            _purchaseFocusCancel = focusCancel;
            OpenDialog(DialogKind.Purchase);
        }

        /// <summary>
        /// Free or negative prices always pass. Otherwise scrap is compared with the discounted
        /// Shop.Price, with a 1e-6 tolerance so an exact balance counts as affordable despite float
        /// error.
        /// </summary>
        bool CanAffordShop(int price) => price <= 0 || Scrap.Mine + 1e-6 >= Shop.Price(price);

        /// <summary>Buy a panel entry through the ledger.</summary>
        void BuyEntry(ShopEntry e)
        {
            // These checks run when the entry is clicked or queued. The Buy callback re-checks
            // sold, because a cart run can reach the same entry twice.
            var sd = _store.Data;
            if (e.sold) return;   // already bought (in the cart, or a repeat queue click)
            if (!CanAffordShop(e.price)) { Vendor(VendorBroke); MenuSound(UiSound.Error); return; }
            // Consumables allow one of each id and ShopConsumablesPerLevel in total per visit.
            // Both lists are cleared by RotateStock.
            if (e.kind == "cons")
            {
                if (ShopX.Cons(e.id) == null) return;   // stale cart entry
                if (sd.consBought.Contains(e.id))
                { Toast("One of each consumable per visit", Bad); return; }
                if (sd.consBought.Count >= Plugin.Cfg.ShopConsumablesPerLevel.Value)
                { Toast("Consumable limit reached (" + Plugin.Cfg.ShopConsumablesPerLevel.Value + " per visit)", Bad); return; }
            }
            // The bag holds at most GearX.BagSize modules.
            if (e.kind == "module" && sd.moduleBag.Count >= GearX.BagSize)
            { Toast("Your module bag is full", Bad); MenuSound(UiSound.Error); return; }
            // Only the displayed item may enter the ledger label.
            string label = e.kind == "gear" ? e.item.name : e.kind == "module" ? GearX.Module(e.id)?.name ?? "module" : ShopX.Cons(e.id)?.name ?? "item";
            var entry = e;
            Buy(e.key, label + (e.featured ? " (featured)" : ""), e.price, () =>
            {
                var d = _store.Data;
                if (entry.sold) return;   // bought along the way (cart, or quick-buy)
                // Set before the item is handed over, so a later queued call for the same entry
                // leaves at the sold check.
                entry.sold = true;        // mark now so a repeat queue click can't double-buy
                if (entry.kind == "gear" && entry.item != null)
                {
                    var it = entry.item;
                    // The player gets the item they saw; the row keeps a detached copy.
                    entry.item = CloneGear(it);
                    it.uid = Guid.NewGuid().ToString("N").Substring(0, 12);
                    it.freeValue = 0;
                    // scrapIn records what this purchase actually charged, never less than zero,
                    // with free value cleared.
                    it.scrapIn = Mathf.Max(0, _lastCharged);
                    GiveGear(it, "mod shop");
                }
                else if (entry.kind == "module") AddModule(entry.id, "mod shop");
                else if (entry.kind == "cons")
                { if (!d.consBought.Contains(entry.id)) d.consBought.Add(entry.id);
                  // Listing the id in consActive is what applies the drink's effect, and
                  // _statsDirty makes stats pick it up.
                  if (!d.consActive.Contains(entry.id)) d.consActive.Add(entry.id);   // drinking = first use
                  _statsDirty = true; }
                _shopFlash[label] = Time.unscaledTime;
                Vendor(VendorBuy);
                _store.MarkDirty();
            });
        }

        /// <summary>
        /// Locking needs tier 1. Clicking a locked entry unlocks it for free, and new locks are
        /// refused once ShopMaxLocksE entries are locked.
        /// </summary>
        void LockEntry(ShopEntry e)
        {
            var sd = _store.Data;
            int locks = 0;
            foreach (var s in sd.shopStock) if (s.locked) locks++;
            if (ShopTier < 1) { Toast("Locks unlock at Customer reputation", Bad); return; }
            if (e.locked) { e.locked = false; _store.MarkDirty(); return; }
            int cap = ShopMaxLocksE;
            if (locks >= cap) { Toast("You can lock " + cap + " items at most", Bad); MenuSound(UiSound.Error); return; }
            // Whether the lock is free is read once here. UseFreeLockE runs only inside the
            // callback, so the free lock is spent only if the purchase completes.
            bool free = FreeLockReadyE;
            Buy("lock", "lock " + (e.item?.name ?? e.id), free ? 0 : Plugin.Cfg.ShopLockFee.Value, () =>
            {
                e.locked = true;
                if (free) UseFreeLockE();
                _store.MarkDirty();
            });
        }

        /// <summary>A crate (risk sometimes outweighs reward).</summary>
        public void BuyCrate(bool premium)
        {
            // With crates turned off in config the call does nothing.
            if (!Plugin.Cfg.ShopCrates.Value) return;
            Buy(premium ? "premium" : "crate", premium ? "premium mystery crate" : "mystery crate",
                ShopX.CratePrice(premium), () =>
            {
                var it = FindGear(premium ? 2 : 1, premium ? "premium mystery crate" : "mystery crate", false);
                it.freeValue = 0;
                it.scrapIn = Mathf.Max(0, _lastCharged);
                // Crates roll a module at two thirds of the normal drop chance; a configured 0.3
                // becomes 0.2.
                RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value * 2f / 3f, "crate");
                Vendor(VendorBuy);
            });
        }

        /// <summary>
        /// Buying back charges the price stored at sale time. The callback checks the entry is
        /// still listed, so a cart or repeat click can't return the item twice.
        /// </summary>
        void BuyBack(BuybackEntry b)
        {
            var x = b;
            Buy("buyback:" + b.uid, "buy back " + b.item.name, b.price, () =>
            {
                var sd = _store.Data;
                if (!sd.buyback.Contains(x)) return;   // already bought back (cart / repeat click)
                sd.buyback.Remove(x);
                var it = x.item;
                // A fresh uid keeps the returned item from clashing with anything still filed
                // under the old one.
                it.uid = Guid.NewGuid().ToString("N").Substring(0, 12);
                it.freeValue = 0;
                it.scrapIn = Mathf.Max(0, _lastCharged);
                GiveGear(it, "buyback");
            });
        }

        /// <summary>A detached copy of an item, with its own effect and module arrays.</summary>
        static GearItem CloneGear(GearItem g) => new()
        {
            uid = g.uid, name = g.name, slot = g.slot, rarity = g.rarity, unique = g.unique,
            uniqueDesc = g.uniqueDesc, effects = (EffectDef[])g.effects.Clone(), set = g.set, crafts = g.crafts,
            rarityUps = g.rarityUps, hasBase = g.hasBase, behavior = g.behavior, flavor = g.flavor,
            attune = g.attune, sockets = g.sockets, modules = (string[])g.modules.Clone(), hidden = g.hidden, freeValue = g.freeValue, scrapIn = g.scrapIn
        };

        /// <summary>After a sale in the shop, keep a copy for buyback under the item's uid.</summary>
        void NoteBuyback(GearItem g, int scrap)
        {
            // Only sales made inside a shop level are offered back.
            if (!Game.InShopLevel()) return;   // the shop is the dealer - others don't sell back
            var copy = new GearItem
            {
                uid = g.uid, name = g.name, slot = g.slot, rarity = g.rarity, unique = g.unique,
                uniqueDesc = g.uniqueDesc, effects = g.effects, set = g.set, crafts = g.crafts,
                rarityUps = g.rarityUps, hasBase = g.hasBase, behavior = g.behavior, flavor = g.flavor,
                attune = g.attune, sockets = g.sockets, modules = new string[g.sockets], hidden = g.hidden
            };
            // The copy comes back with every socket empty, so modules that were socketed at sale
            // don't return with it.
            for (int i = 0; i < copy.modules.Length; i++) copy.modules[i] = "";
            var list = _store.Data.buyback;
            list.Add(new BuybackEntry { item = copy, price = Mathf.Max(0, scrap), uid = g.uid });
            // The list holds at most 12 entries; the oldest sale is dropped first.
            if (list.Count > 12) list.RemoveAt(0);
        }

        /// <summary>
        /// Rerolls one effect line, limited by MaxCraftsPerItem, which is never below 1. The
        /// callback finds the item again by uid and quits if the item or line is gone.
        /// </summary>
        public void ServiceAffix(GearItem g, int line)
        {
            if (g.crafts >= Mathf.Max(1, Plugin.Cfg.MaxCraftsPerItem.Value))
            { Toast("This item has had all its crafts", Bad); return; }
            string uid = g.uid;
            Buy("svc:affix", "affix reroll on " + g.name, ShopX.BasePrice("svc:affix"), () =>
            {
                var it = _store.Data.FindItem(uid);
                int si = it == null ? -1 : Plugin.Rpg.SlotIndex(it.slot);
                if (it == null || si < 0 || line < 0 || line >= it.effects.Length) return;
                var pool = new List<AffixDef>(Plugin.Rpg.slots[si].affixes);
                // Every stat already on the item is excluded, the replaced line's own stat too, so
                // a reroll always yields a different stat.
                pool.RemoveAll(a => Array.Exists(it.effects, e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                if (pool.Count == 0) return;
                var rng = new System.Random();
                var ad = pool[rng.Next(pool.Count)];
                // The value is drawn evenly between min and max, then scaled by the rarity
                // multiplier. For example, min 2, max 6, a draw of 0.5 and a multiplier of 1.5
                // give 6.
                double rolled = (ad.min + (ad.max - ad.min) * rng.NextDouble()) * Gear.Rarity(it.rarity).mult;
                // Affixes whose max is at least 1.5 in size round to whole numbers, and smaller
                // ones to two decimals.
                float v = Math.Abs(ad.max) >= 1.5f ? (float)Math.Round(rolled) : (float)Math.Round(rolled, 2);
                // A roll that rounds to zero becomes 1 or -1, following the sign of max.
                if (v == 0) v = ad.max >= 0 ? 1 : -1;
                it.effects[line] = new EffectDef { stat = ad.stat, value = v };
                ClassDatabase.ResolveAll("gear " + it.name, it.effects);
                it.crafts++;
                _statsDirty = true;
                _store.MarkDirty();
                // Setting _gearSig to int.MinValue makes gear-derived state rebuild on the next
                // check.
                _gearSig = int.MinValue;
                Notify(PopupKind.Loot, "Rerolled a line on " + it.name + ": " + StatInfo.Describe((Stat)it.effects[line].StatIndex, v), RarityCol(it));
            });
        }

        /// <summary>
        /// Adds 20 attunement, at most once per item per visit. It stops one point below TierAt[2],
        /// so the top tier can't be bought.
        /// </summary>
        public void ServiceAttune(GearItem g)
        {
            if (_store.Data.attuneBoosted.Contains(g.uid)) { Toast("Once per item per visit", Bad); return; }
            if (g.attune >= GearX.TierAt[2] - 1) { Toast("Soulbound has to be earned", Bad); return; }
            string uid = g.uid;
            Buy("svc:attune", "attunement boost on " + g.name, ShopX.BasePrice("svc:attune"), () =>
            {
                var it = _store.Data.FindItem(uid);
                if (it == null) return;
                int before = GearX.Tier(it);
                it.attune = Mathf.Min(it.attune + 20, GearX.TierAt[2] - 1);   // stops one tier shy of Soulbound
                // Reaching tier 1 rolls hidden properties, but only if the item has none yet.
                if (GearX.Tier(it) >= 1 && it.hidden.Length == 0)
                    RollHidden(it);
                _store.Data.attuneBoosted.Add(it.uid);
                if (GearX.Tier(it) > before)
                    Notify(PopupKind.Loot, it.name + " is " + GearX.TierNames[GearX.Tier(it) - 1] + "!", new Color(1f, 0.85f, 0.35f));
                _statsDirty = true;
                _store.MarkDirty();
                _gearSig = int.MinValue;
            });
        }

        /// <summary>
        /// Rejected for unique items, for rarity 3 and above, for items at the MaxRarityUpgrades
        /// count, and when the parts cost can't be paid.
        /// </summary>
        public void ServicePartsUp(GearItem g)
        {
            if (g.unique != "" || g.rarity >= 3 || g.rarityUps >= Mathf.Max(0, Plugin.Cfg.MaxRarityUpgrades.Value)
                || !CanAfford(PartsUpCost)) { MenuSound(UiSound.Error); return; }
            string uid = g.uid;
            Buy("svc:partsup", "parts upgrade on " + g.name, ShopX.BasePrice("svc:partsup"), () =>
            {
                var it = _store.Data.FindItem(uid);
                // Parts are checked again because they can be spent between queuing and running;
                // on failure nothing is charged beyond what Buy already took.
                if (it == null || it.rarity >= 3 || !CanAfford(PartsUpCost))   // parts spent elsewhere since the queue: refuse
                { Toast("Parts upgrade couldn't finish (item or parts gone) - nothing changed", Bad, 4f); return; }
                for (int i = 0; i < 4; i++) Parts[i] -= PartsUpCost[i];
                int old = it.rarity, to = old + 1;
                // Effects scale by the ratio of new to old rarity multiplier, with the old one
                // floored at 0.01. For example, going from 1.2 to 1.5 gives r = 1.25, which turns
                // 8 into 10 and 0.4 into 0.5.
                float r = Gear.Rarity(to).mult / Mathf.Max(0.01f, Gear.Rarity(old).mult);
                var ups = new List<EffectDef>();
                foreach (var e in it.effects)
                    ups.Add(new EffectDef { stat = e.stat,
                        value = e.stat.StartsWith("gear.") ? e.value : (Math.Abs(e.value) >= 1.5f ? Mathf.Round(e.value * r) : (float)Math.Round(e.value * r, 2)) });
                int si = Plugin.Rpg.SlotIndex(it.slot);
                if (si >= 0)   // the stronger item may gain a new affix
                {
                    var pool = new List<AffixDef>(Plugin.Rpg.slots[si].affixes);
                    pool.RemoveAll(a => ups.Exists(e => string.Equals(e.stat, a.stat, StringComparison.OrdinalIgnoreCase)));
                    var rng = new System.Random();
                    // A new affix is added only while the item has fewer lines than the new rarity
                    // allows, and only one not already on it.
                    if (pool.Count > 0 && ups.Count < Gear.Rarity(to).affixes)
                    {
                        var ad = pool[rng.Next(pool.Count)];
                        double rolled = (ad.min + (ad.max - ad.min) * rng.NextDouble()) * Gear.Rarity(to).mult;
                        ups.Add(new EffectDef { stat = ad.stat, value = Math.Abs(ad.max) >= 1.5f ? (float)Math.Round(rolled) : (float)Math.Round(rolled, 2) });
                    }
                }
                it.effects = ups.ToArray();
                ClassDatabase.ResolveAll("gear " + it.name, it.effects);
                it.rarity = to;
                it.rarityUps++;
                // Reaching rarity 3 adds one empty socket to an item that had none.
                if (to >= 3 && it.sockets == 0) { it.sockets = 1; it.modules = new[] { "" }; }   // gains a socket
                _statsDirty = true;
                _store.MarkDirty();
                _gearSig = int.MinValue;
                Notify(PopupKind.Loot, "Upgraded " + it.name + " to " + Gear.Rarity(to).name, RarityCol(it));
            });
        }

        // ============= BULK-BUY CART =============

        void CartAdd(string label, string key, int price, Action buy)
        {
            // Entries are told apart by label, so two different items with the same label can't
            // both be added.
            if (_cart.Exists(c => c.label == label)) { Toast("Already in the cart", Color.gray); return; }
            _cart.Add((label, key, price, buy));
            MenuSound(UiSound.Click);
        }

        /// <summary>The displayed total includes any custom price discount.</summary>
        int CartTotal() { int t = 0; foreach (var c in _cart) t += Shop.Price(c.price); return t; }

        /// <summary>
        /// The whole cart must be affordable up front. Each price shown is the discounted one,
        /// matching CartTotal.
        /// </summary>
        void BuyCart()
        {
            if (_cart.Count == 0) return;
            if (Scrap.Mine + 1e-6 < CartTotal()) { Vendor(VendorBroke); MenuSound(UiSound.Error); Toast("The cart costs " + Scrap.Price(CartTotal()), Bad); return; }
            var lines = new List<string>();
            foreach (var c in _cart) lines.Add("  • " + c.label + "  " + Scrap.Price(Shop.Price(c.price)));
            AskPurchase("BUY THE CART?", $"Buy {_cart.Count} item{(_cart.Count == 1 ? "" : "s")} for {Scrap.Price(CartTotal())}?\n"
                + string.Join("\n", lines),
                () =>
                {
                    // On confirm every purchase is queued and the cart is emptied. Setting
                    // _nextCartBuy to 0 lets the first purchase run on the next TickShop.
                    foreach (var c in _cart) _cartQueue.Enqueue(c.buy);   // metered out over a few frames
                    _cart.Clear();
                    _nextCartBuy = 0f;
                });
        }
    }
}
