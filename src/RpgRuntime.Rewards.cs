/*
 * Turns gameplay events into rewards and runs the between-levels shop for this client. OnTeamXp
 * handles the extraction and level-complete events: it pays XP, parts, contract progress, gear and
 * heals. Found gear goes through FindGear into GiveGear, which salvages the weakest spare pieces
 * when the stash is over its cap. Shop purchases are recorded in _pendingBuys under a fresh id and
 * sent to the host. OnBuyResult then runs the purchase's callback once the host confirms;
 * TickPendingBuys retries once and then moves the order to _lateBuys. _lastCharged holds the
 * confirmed charge, and it must be set before the callback runs because the crate and reroll
 * callbacks read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using static RepoRPG.Ui;
using ExitGames.Client.Photon;

namespace RepoRPG
{
    sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---- gameplay ----

        /// <summary>Direct heal after a delay, reported as a revive heal.</summary>
        System.Collections.IEnumerator HealAfter(PlayerAvatar p, int amount, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The target is checked after the wait, not before, because within the delay the
            // avatar may have been destroyed or died.
            if (p != null && p.playerHealth != null && Game.IsAlive(p))
            {
                Game.HealOther(p.playerHealth, amount);
                Net.SendHealNotice(p, amount, HealKind.Instant, "Revive");
            }
        }
        public void OnTeamXp(Net.TeamXp kind)
        {
            // A repeated LevelComplete within 2 seconds of the last one is dropped, but only if
            // nothing came in between. Example: LevelComplete at t=10 sets the window to t=12, so
            // another at t=11 is ignored. If an Extraction arrives at t=10.5, _lastTeamXp changes
            // and a LevelComplete at t=11 still pays.
            if (kind == Net.TeamXp.LevelComplete && kind == _lastTeamXp && Time.time < _teamXpDedupeUntil) { return; }
            if (kind == Net.TeamXp.LevelComplete) { _teamXpDedupeUntil = Time.time + 2f; }
            _lastTeamXp = kind;
            if (kind == Net.TeamXp.Extraction)
            {
                // The pay multiplier is falloff to the power of this level's earlier extractions,
                // held up by the floor; both settings are clamped to 0..1. Example: falloff 0.8
                // and floor 0.5 give 1, 0.8, 0.64 and 0.512, then 0.5 from the fifth extraction
                // on.
                float pay = Mathf.Max(Mathf.Clamp01(Plugin.Cfg.ExtractionXpFloor.Value),
                    Mathf.Pow(Mathf.Clamp01(Plugin.Cfg.ExtractionXpFalloff.Value), _extractionsThisLevel));
                // Head Start: the first extraction of a sortie comes back charged.
                if (_extractionsThisLevel == 0 && RunShape.Has("head_start") && Current != null && _charges < MaxCharges)
                {
                    // Clearing the cooldown end along with the refill makes the charges usable at
                    // once.
                    _charges = MaxCharges; _cooldownEnd = 0f;
                    Toast("Head Start: " + ActiveName() + " recharged", new Color(0.66f, 0.55f, 1f), 3f);
                }
                // The counter goes up only after the pay and Head Start checks, so the first
                // extraction uses an exponent of 0 and gets full pay. Example: ExtractionXp 100 at
                // pay 0.64 gives 64 XP; Max(1, …) keeps a tiny result from rounding to 0.
                _extractionsThisLevel++;
                GiveXp(Mathf.Max(1, Mathf.RoundToInt(Plugin.Cfg.ExtractionXp.Value * pay)), Stat.ExtractXp, "extraction");
                RewardContracts(Contracts.Progress(_store.Data.contracts, "Haul", 1));
                CEv("extract", 1f, 0, 0);
                AddParts(new int[] { 1, 0, 0, 0 }, "extraction");
                // Random.value times 100 gives a roll from 0 to 100, compared against the
                // configured percent plus the GearFind stat. The perk.scrapper custom stat turns
                // on the higher-rarity reroll in FindGear.
                if (!RunDepth.NoExtractGear && UnityEngine.Random.value * 100f < Plugin.Cfg.GearChanceOnExtraction.Value + _stats[Stat.GearFind])
                    FindGear(0, "extraction", _stats.Custom("perk.scrapper") > 0f);
                PerkOnExtraction();
                AttuneAdd(2);
                // The heal is 0 under IronBodies. Otherwise the stat, the salvage_line bonus of 6
                // and the research bonus are added, capped and rounded. Example: 4 + 6 + 0 = 10
                // with a cap of 8 heals 8.
                int heal = Difficulty.IronBodies ? 0 : Mathf.RoundToInt(Mathf.Min(_stats[Stat.ExtractionHeal] + (RunShape.Has("salvage_line") ? 6f : 0f) + ResearchCrew.ExtractionHealBonus, Plugin.Cfg.MaxExtractionHeal.Value));
                var lp = Game.LocalPlayer();
                // Only the local player is healed here, and only while alive; NoteHeal records it
                // under the "Extraction" label.
                if (heal > 0 && lp != null && lp.playerHealth != null && Game.IsAlive(lp)) { Game.HealSelf(lp.playerHealth, heal); NoteHeal(heal, HealKind.Instant, "Extraction"); }
            }
            else
            {
                // Every event that is not an extraction is paid as a level completion.
                GiveXp(Plugin.Cfg.LevelCompleteXp.Value, Stat.LevelXp, "level complete");
                AttuneAdd(10);
                Account.Count("levels");
                if ((int)Difficulty.Tier >= 3) Account.Count("brutal");
                // The level's elapsed time, measured from _levelStartTime, is passed in so
                // contracts can judge the clear.
                RewardContracts(Contracts.LevelCompleted(_store.Data.contracts, Time.time - _levelStartTime));
                PatchGuard.Run("contracts level end", ContractsLevelEnd);
                PatchGuard.Run("research level end", ResearchLevelEndLine);
                // level-complete reward, plus the route's clear reward (gear or parts)
                FindGear(0, "level reward");
                // A route reward of kind "gear" has its value rounded and clamped to a rarity
                // floor of 0..3. Kind "parts" is clamped to 0..20 and goes into the first parts
                // slot. Any other kind, or no reward, gives nothing.
                RouteRewardDef rr = Routes.ClearReward(RunInfo.LevelIndex);
                if (rr != null && rr.kind == "gear") FindGear(Mathf.Clamp(Mathf.RoundToInt(rr.value), 0, 3), "route: " + rr.name);
                else if (rr != null && rr.kind == "parts") AddParts(new int[] { Mathf.Clamp(Mathf.RoundToInt(rr.value), 0, 20), 0, 0, 0 }, "route: " + rr.name);
            }
        }

        /// <summary>
        /// Pays out the contracts that a Contracts call reported as finished. The whole batch gets
        /// 2 parts per contract and one account count; each contract then gets its own popup, XP,
        /// optional gear and attribute points. An empty list changes nothing and does not mark the
        /// save. Example: 3 finished contracts give 6 parts.
        /// </summary>
        void RewardContracts(List<ContractState> done)
        {
            if (done.Count > 0 && Game.InLevel()) TeamPlay.Add(TeamPlay.Ev.Contracts, done.Count);
            if (done.Count > 0) AddParts(new int[] { 2 * done.Count, 0, 0, 0 }, "contract");
            if (done.Count > 0) Account.Count("contracts", done.Count);
            foreach (ContractState st in done)
            {
                Notify(PopupKind.Contract, "Contract complete: " + Contracts.Title(st));
                Research.OnContractDone(Contracts.Title(st));
                GiveXp(st.rewardXp, null, "contract");
                // A negative gear floor means the contract gives no gear.
                if (st.rewardGearFloor >= 0) FindGear(st.rewardGearFloor, "contract");
                if (st.rewardAttributePoints > 0) { _store.Data.bonusAttributePoints += st.rewardAttributePoints;
                    Notify(PopupKind.Contract, string.Format("+{0} attribute point (contract)", st.rewardAttributePoints)); }
            }
            // The save is marked once after the loop, which covers the attribute points written
            // straight into the save data.
            if (done.Count > 0) _store.MarkDirty();
        }

        /// <summary>
        /// Rolls one piece of gear and hands it to GiveGear, which stores and saves it. Luck adds
        /// up gear stats, the difficulty payout, threat, run shape and ascension. A payout above 1
        /// adds 10 luck per whole unit over 1, so a payout of 1.5 adds 5.
        /// </summary>
        GearItem FindGear(int rarityFloor, string source, bool scrapper = false)
        {
            var rng = new System.Random();
            float luck = _stats[Stat.GearLuck] + Mathf.Max(0, Difficulty.Payout(false) - 1) * 10f + RunThreat.LuckBonus(RunThreat.Fixed) + RunShape.LuckBonus + Ascension.Luck;
            GearItem g = Gear.Roll(rng, luck, rarityFloor);
            // Scrapper rolls a second time only while the rarity is below both 3 and MaxRarity.
            // The new floor is one higher, so the result is at least one tier better.
            if (scrapper && g.rarity < Mathf.Min(3, Gear.MaxRarity)) g = Gear.Roll(rng, luck, g.rarity + 1);   // Scrapper: rolls again one rarity higher
            // lucky_break has a 10% chance to raise the piece exactly one rarity, keeping its
            // slot.
            if (RunShape.Has("lucky_break") && g.rarity < Gear.MaxRarity && rng.NextDouble() < 0.1) g = Gear.RollExact(rng, g.rarity + 1, g.slot, true);
            // Set pieces: individually found gear of rare+ can join a set.
            if (g.rarity >= 2 && rng.NextDouble() * 100 < Plugin.Cfg.SetPieceChance.Value) GearSets.MakeSetPiece(g, rng);
            // The piece starts with its gross salvage value; the crate purchase later sets it back
            // to 0.
            g.freeValue = SalvageCalc.Gross(g);
            return GiveGear(g, source);
        }

        GearItem GiveGear(GearItem item, string source)
        {
            var d = _store.Data;
            d.inventory.Add(item);
            NoteUniqueFoundE(item); if (item.rarity >= 2) { PerkBump("rarefinds"); }
            // Each pass salvages the lowest-scoring spare piece until the stash fits. The score is
            // the rarity, plus 10 for a set piece. Example: a plain rarity-1 piece (score 1) goes
            // before a rarity-0 set piece (score 10). On a tie the earliest piece in the list is
            // kept as the choice, because equal scores are skipped. Equipped, soulbound, cursed
            // and starter pieces are never chosen, and neither is the item just added.
            while (d.inventory.Count > InventoryCap)
            {
                GearItem worst = null;
                foreach (GearItem g in d.inventory)
                {
                    if (d.IsEquipped(g) || ReferenceEquals(g, item) || GearX.Soulbound(g) || Cursed.Is(g) || Starters.Is(g)) continue;

                    // set pieces count as ten tiers higher, so they are salvaged last
                    if (worst != null && (g.rarity + (g.set != "" ? 10 : 0)) >= (worst.rarity + (worst.set != "" ? 10 : 0))) continue;

                    worst = g;
                }

                // Without this break the loop would never end once every remaining piece is
                // protected.
                if (worst == null) break;   // nothing may be salvaged: let the stash exceed the cap
                // Passing true makes Salvage show the "Inventory full" popup.
                Salvage(worst, true);
            }
            RarityDef def = Gear.Rarity(item.rarity);
            SetDef set = GearSets.Get(item.set);
            // Cursed pieces are stored and saved like any other, but without a "Found" popup.
            if (!Cursed.Is(item))
                Notify(PopupKind.Loot, "Found " + def.name + " " + item.name + (set != null ? " [" + set.name + " set]" : "") + " (" + source + ")", ParseColor(def.color));
            _store.MarkDirty();
            _store.SaveNow();   // a gift that vanishes if the game is closed right after isn't a gift
            return item;
        }

        public void Equip(GearItem g)
        {
            // A negative slot index means the slot is unknown, and the call does nothing. Starter
            // gear can only be worn by the class whose id matches g.starter.
            int slotIndex = Plugin.Rpg.SlotIndex(g.slot);
            if (slotIndex < 0) return;
            if (Starters.Is(g) && g.starter != CurrentId)
            {
                ClassDef owner = Plugin.Db.Get(g.starter);
                Toast(g.name + ": " + (owner != null ? owner.name : g.starter) + " only", new Color(1f, 0.6f, 0.4f), 3f);
                return;
            }
            if (Cursed.Is(g))   // one cursed piece at a time: the one worn comes off
            {
                GearItem other = OtherCursedWorn(g);
                if (other != null) Unequip(other);
            }
            // The new uid overwrites the slot. The piece it replaces stays in the inventory, and
            // stats are rebuilt later because of _statsDirty.
            _store.Data.equipped[slotIndex] = g.uid;
            _store.MarkDirty();
            _statsDirty = true;
        }

        public void Unequip(GearItem g)
        {
            string[] eq = _store.Data.equipped;
            // Every slot holding this uid is cleared. If the piece is not worn, nothing changes,
            // but the save is still marked.
            for (int i = 0; i < eq.Length; i++) if (eq[i] == g.uid) eq[i] = "";
            _store.MarkDirty();
            _statsDirty = true;
        }

        public void Salvage(GearItem g, bool quiet = false)
        {
            // The piece is unequipped and its modules are returned first, so the equipped array
            // never points at a uid that is no longer in the inventory.
            Unequip(g);
            ModulesBackToBag(g);
            _store.Data.inventory.Remove(g);
            // XP is the rarity's salvageXp, doubled by gear.studious. For a quartermaster it then
            // rises by the class stat, clamped to 0..100 percent. Example: 20 doubled to 40, with
            // a 25% bonus, gives 50.
            int xp = Gear.Rarity(g.rarity).salvageXp * (GearX.Has(g, "gear.studious") ? 2 : 1);
            if (CurrentId == "quartermaster")
            {
                xp = Mathf.RoundToInt(xp * (1f + Mathf.Clamp(ClassStat("quartermaster.salvage"), 0f, 100f) / 100f));
            }

            if (quiet) Notify(PopupKind.Loot, "Inventory full: salvaged " + g.name);
            GiveXp(xp, null, "salvage");
            _store.MarkDirty();
        }

        public void RespecAttributes()
        {
            // If respecs are disabled in the config, the call does nothing.
            if (!Plugin.Cfg.AllowRespec.Value) return;
            _attrPending.Clear();   // leftover hand-outs would re-add the points just refunded
            _attrInFlight = null;
            _attrKnownActive = null;
            _attrLateOk = false;
            // Only the spent attributes are cleared; bonusAttributePoints from contracts and
            // upgrades stays as it is.
            _store.Data.attributes.Clear();
            _store.MarkDirty();
            _statsDirty = true;
            Toast("Attribute points refunded", Color.white, 3f);
        }

        // ---- accessors for patches ----
        public static float ItemProtectionCap { get { return Mathf.Min(95f, Plugin.Cfg.MaxHeldItemProtection.Value + ActiveCapExtra); } }
        /// <summary>
        /// Like ItemProtectionCap, the config value plus ActiveCapExtra sits under a fixed ceiling.
        /// Example: 70 + 15 = 85 is held to 80.
        /// </summary>
        public static float ShieldWallCap { get { return Mathf.Min(80f, Plugin.Cfg.MaxShieldWall.Value + ActiveCapExtra); } }
        /// <summary>
        /// Builds the clamped combat values that the patches read. Each stat has its own range;
        /// Noise may go down to -50.
        /// </summary>
        public HostDirector.Combat LocalCombat()
        {
            // Item Protection: permanent and dynamic parts up to the config cap,
            // temp buffs on top, all under the active cap
            float pip = Mathf.Clamp(Mathf.Clamp(_stats.Perm(Stat.HeldItemProtection) + _stats.Dyn(Stat.HeldItemProtection), 0f, Plugin.Cfg.MaxHeldItemProtection.Value)
                + Mathf.Max(0f, _stats.Temp(Stat.HeldItemProtection)), 0f, ItemProtectionCap);

            // Example for item protection: permanent 30 plus dynamic 20 is held to a config cap of
            // 40; a temporary 10 brings it to 50, and that is then held under ItemProtectionCap.
            return new HostDirector.Combat
            {
                WeaponDamage = _stats[Stat.WeaponDamage],
                BleedOnHit = _stats[Stat.BleedOnHit],
                StunOnHit = _stats[Stat.StunOnHit],
                Lifesteal = Mathf.Min(_stats[Stat.Lifesteal], Plugin.Cfg.MaxLifesteal.Value),
                ItemProtection = pip,
                Appraise = Mathf.Clamp(_stats[Stat.AppraiseValue], 0f, Plugin.Cfg.MaxAppraiseBonus.Value),
                AppraiseRare = Mathf.Clamp(_stats[Stat.AppraiseRareBonus], 0f, Plugin.Cfg.MaxAppraiseBonus.Value),
                AppraiseRadius = Mathf.Clamp(_stats[Stat.AppraiseRadius], 0f, 30f),
                Noise = Mathf.Clamp(_stats[Stat.NoiseReduction], -50f, Plugin.Cfg.MaxNoiseReduction.Value),
                ScrapBonus = Mathf.Clamp(_stats[Stat.ScrapBonus], 0f, Plugin.Cfg.MaxScrapBonus.Value),
            };
        }
        /// <summary>
        /// Returns the raw combined stat, without the clamps LocalCombat applies.
        /// </summary>
        public float StatValue(Stat s) { return _stats[s]; }
        public float StaminaRegenBonus
        {
            get
            {
                // With no class chosen there is no regen bonus, even if stats exist.
                if (Current == null) return 0f;
                // The stat and _linkRegen are added, scaled, then clamped. Example: (10 + 2) × 0.5
                // = 6, under a max of 5, gives 5.
                return Mathf.Clamp((_stats[Stat.StaminaRegen] + _linkRegen) * Plugin.Cfg.StaminaRegenBonusScale.Value, 0f, Plugin.Cfg.MaxStaminaRegenBonus.Value);
            }
        }
        public float LevelElapsed { get { return Time.time - _levelStartTime; } }

        public void SaveRunNow() { _store.SaveNow(); }

        public void OnSettingsChanged()
        {
            _statsDirty = true;
            // Stats are only flagged here and rebuilt later; the milestone check runs at once.
            CheckPerkMilestones();
        }

        // ---- shop ----

        public void Buy(string itemKey, string label, int baseCostK, Action onPaid)
        {
            // A free item is paid for at once with _lastCharged set to 0, even while the shop is
            // closed. Only paid items need the shop open and a host answer.
            int cost = Shop.Price(baseCostK);
            if (cost <= 0) { _lastCharged = 0; onPaid(); return; }
            if (!Shop.OpenNow) { Toast("The mod shop is open while you're in the shop between levels", Color.gray); return; }

            // An order with the same label already waiting is not sent twice. Both respecs use the
            // item key "respec" but have different labels, so they can be pending together.
            foreach (PendingBuy pw in _pendingBuys.Values)
                if (pw.Label == label) return;   // already on its way
            int id = ++_nextBuyId;
            _pendingBuys[id] = new PendingBuy
            {
                Label = label, OnPaid = onPaid, SentAt = Time.unscaledTime,
                Item = itemKey, Cost = cost,
            };

            // The host answers through OnBuyResult with this same id.
            Net.Buy(id, itemKey, cost);
        }

        /// <summary>Retries slow buys once, then gives up on them.</summary>
        void TickPendingBuys()
        {
            // Each wait is 5 seconds of unscaled time. The first timeout resends the order and
            // restarts the clock; the second gives up, so an order waits about 10 seconds in all.
            // Resends and give-ups are collected first because GiveUpBuy removes entries from the
            // dictionary being looped over.
            if (_pendingBuys.Count == 0) return;
            List<int> lost = null, retry = null;
            float now = Time.unscaledTime;
            foreach (KeyValuePair<int, PendingBuy> kv in _pendingBuys)
            {
                PendingBuy w = kv.Value;
                if (now - w.SentAt < 5f) continue;
                if (!w.Retried) { w.Retried = true; w.SentAt = now; (retry ?? (retry = new List<int>())).Add(kv.Key); }
                else (lost ?? (lost = new List<int>())).Add(kv.Key);
            }
            if (retry != null)
                foreach (int id in retry)
                {
                    PendingBuy w = _pendingBuys[id];
                    Net.ResendBuy(id, w.Item, w.Cost);
                }

            if (lost == null) return;
            foreach (int id in lost) GiveUpBuy(id, "Couldn't reach the host");
        }

        void GiveUpBuy(int id, string why)
        {
            PendingBuy w;
            if (!_pendingBuys.TryGetValue(id, out w)) return;
            _pendingBuys.Remove(id);
            // A given-up order is kept in _lateBuys so a late success can still be applied. Past
            // 20 entries the whole list is cleared, so very old orders can no longer be applied.
            _lateBuys[id] = w;
            if (_lateBuys.Count > 20) _lateBuys.Clear();
            // An empty reason shows no toast; ClearPendingBuys uses it that way.
            if (why != "") Toast(why + " - " + w.Label + " not bought", Color.gray, 3f);
            Plugin.Log.LogWarning(string.Format("[net] purchase '{0}' (#{1}) got no answer from the host ({2}).", w.Label, id, why));
        }

        public void ClearPendingBuys()
        {
            // The keys are copied because GiveUpBuy removes entries while the loop runs.
            foreach (int id in new List<int>(_pendingBuys.Keys)) GiveUpBuy(id, "");
        }

        public void OnBuyResult(int id, bool ok, int charged, string reason)
        {
            PendingBuy w;
            if (!_pendingBuys.TryGetValue(id, out w))
            {
                // The host may answer after the shop stopped waiting. If it still took
                // the order, apply it now rather than leave the player charged with nothing.
                PendingBuy p;
                // Only a late success is applied. A late refusal, or an id known to neither list,
                // is dropped without a message.
                if (ok && _lateBuys.TryGetValue(id, out p))
                {
                    _lateBuys.Remove(id);
                    _lastCharged = charged > 0 ? charged : p.Cost;
                    p.OnPaid();
                    if (!p.Item.StartsWith("buyback:")) AddReputation(_lastCharged);
                    Notify(PopupKind.Other, "Bought after all: " + p.Label + (charged > 0 ? " (-" + Scrap.Price(charged) + ")" : ""), new Color(1f, 0.7f, 0.12f));
                    _store.SaveNow();
                }
                return;
            }
            _pendingBuys.Remove(id);
            if (!ok)
            {
                // Known host reasons are turned into readable text. Any other reason is treated as
                // a lack of scrap, and when the host sends a charge, that price is shown with it.
                string why = reason == "shop closed" ? "the shop is closed"
                    : (reason == "too fast" ? "slow down a moment"
                    : (reason == "unknown item" ? "the host's mod version doesn't sell that"
                    : (reason == "not verified" ? "the host couldn't confirm who you are yet - try again in a moment"
                    : (charged > 0 ? "not enough " + Scrap.Short + " (" + Scrap.Price(charged) + ")" : "not enough " + Scrap.Short))));
                Toast("Couldn't buy " + w.Label + ": " + why, new Color(1f, 0.4f, 0.35f), 3f);
                MenuSound(UiSound.Error);
                return;
            }
            // If the host reports no charge, the locally computed cost is used. This must be set
            // before OnPaid, because the crate and reroll callbacks copy _lastCharged into
            // scrapIn.
            _lastCharged = charged > 0 ? charged : w.Cost;
            w.OnPaid();
            // Buying back salvaged gear earns no reputation.
            if (!w.Item.StartsWith("buyback:")) AddReputation(_lastCharged);
            Notify(PopupKind.Other, "Bought: " + w.Label + (charged > 0 ? " (-" + Scrap.Price(charged) + ")" : ""), new Color(1f, 0.7f, 0.12f));
            MenuSound(UiSound.Confirm);
            _store.SaveNow();
        }

        // announces another player's purchase
        public void OnPurchaseNotice(string who, string item, int charged)
        {
            // Item keys are mapped to text, and any unknown key is shown as it is. The length of
            // "cons:" is 5, so Substring(5) leaves the consumable id; an unknown id reads "a
            // consumable".
            string what = item == "crate" ? "a gear crate"
                : item == "premium" ? "a premium crate"
                : item == "reroll" ? "a gear reroll"
                : item == "upgrade" ? "a gear upgrade"
                : item == "perkreroll" ? "a perk reroll"
                : item == "respec" ? "a respec"
                : item == "moduleremove" ? "a module removal"
                : item == "module" ? "a module"
                : item == "lock" ? "a stock lock"
                : item == "svc:affix" ? "an affix reroll"
                : item == "svc:attune" ? "an attunement boost"
                : item == "svc:partsup" ? "a parts upgrade"
                : (item.StartsWith("stock:") ? "gear from Rivet"
                : (item.StartsWith("cons:") ? (ShopX.Cons(item.Substring(5))?.name ?? "a consumable")
                : (item.StartsWith("buyback:") ? "back salvaged gear" : item)));
            Notify(PopupKind.Other, who + " bought " + what + " (" + Scrap.Price(charged) + ")");
        }

        // Reports the perk list at most once every 60s.
        void TickPerkReport()
        {
            // Unscaled time keeps the report rate steady while the game is paused or slowed.
            if (Time.unscaledTime < _nextPerkReport) return;
            _nextPerkReport = Time.unscaledTime + 60f;
            Net.ReportPerks(_store.Data.perks.ToArray());
        }

        // Respecs, gear crates, perk reroll
        public void BuyRespecSkills() { Buy("respec", "skill respec", Plugin.Cfg.PriceRespec.Value, Respec); }
        /// <summary>
        /// Shares the "respec" key with the skill respec, so both use the host's respec price.
        /// </summary>
        public void BuyRespecAttributes() { Buy("respec", "attribute respec", Plugin.Cfg.PriceRespec.Value, RespecAttributes); }

        public void BuyGearCrate(bool premium)
        {
            // A premium crate has a rarity floor of 2, a normal one 1, and each rolls a module
            // drop at two-thirds of the configured chance. FindGear has already saved the piece
            // with a free value. Zeroing that and setting scrapIn here reach disk through the
            // SaveNow that OnBuyResult makes after the callback.
            Buy(premium ? "premium" : "crate",
                premium ? "premium gear crate" : "gear crate",
                premium ? Plugin.Cfg.PricePremiumCrate.Value : Plugin.Cfg.PriceGearCrate.Value,
                () => { GearItem made = FindGear(premium ? 2 : 1, premium ? "premium crate" : "gear crate"); RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value * 2f / 3f, "crate"); made.freeValue = 0; made.scrapIn = Mathf.Max(0, _lastCharged); }); // a bought piece has no free value
        }

        public void BuyPerkReroll()
        {
            // Second Opinion: one free reroll per run
            if (Account.Active("second_opinion") && !_store.Data.freeRerollUsed)
            {
                _store.Data.freeRerollUsed = true;
                RollPerkChoices();
                _store.MarkDirty();
                Toast("Second opinion: free perk reroll", Accent, 3f);
                return;
            }
            // The price is worked out from the save as it stands when the reroll is bought.
            Buy("perkreroll", "perk reroll", Perks.RerollBase(_store.Data), () =>
            {
                RunSave s = _store.Data;
                // The count starts again on a new level. Example: two rerolls on level 3 leave a
                // count of 2, and the first one on level 4 makes it 1.
                if (s.rerollLevel != RunInfo.LevelIndex) { s.rerollLevel = RunInfo.LevelIndex; s.rerollCount = 0; }
                s.rerollCount++;
                RollPerkChoices();
                _perkRevealAt = Time.unscaledTime;
            });
        }

        /// <summary>Banish one unchosen perk.</summary>
        public void BanishPerk(int pick, string id)
        {
            RunSave s = _store.Data;
            PerkDef p = Plugin.Rpg.Perk(id);
            // A missing perk, or a perk flow that is busy, makes the call do nothing.
            if (p == null || PerksBusy) return;
            if (Perks.BanishesLeft(s) <= 0)
            {
                Toast(Plugin.Cfg.PerkBanishes.Value <= 0 ? "Banishing is off in this lobby" : "No banishes left this run", Bad);
                MenuSound(UiSound.Error);
                return;
            }
            var sets = PerkAlloc.Sets(s);
            // The pick must be a valid board index, and the perk must actually be offered in that
            // set.
            if (pick < 0 || pick >= sets.Count || !sets[pick].Contains(id)) return;
            s.banished.Add(id);
            // Picks queued for the banished perk are dropped. The list is copied because entries
            // are removed during the loop.
            foreach (var kv in new List<KeyValuePair<int, string>>(_perkPending))
                if (kv.Value == id) _perkPending.Remove(kv.Key);   // a banished pick would be unpickable anyway
            int at = sets[pick].IndexOf(id);
            sets[pick].RemoveAt(at);
            // keep the board full: one replacement in the same slot
            var fill = RollPerkSet(s, sets, new System.Random(), 1, Current?.id);
            // The replacement goes back in the same position; Min guards against a set that got
            // shorter. If no replacement can be rolled, the set stays one shorter.
            if (fill.Count > 0) sets[pick].Insert(Mathf.Min(at, sets[pick].Count), fill[0]);
            PerkAlloc.WriteSets(s, sets);
            EnsurePerkChoices();
            _store.MarkDirty();
            _store.SaveNow();
            Notify(PopupKind.Perk, "Banished: " + p.name + " (never offered again this run)", Perks.CursedColor);
            MenuSound(UiSound.Back);
        }

        public void BuyGearReroll(GearItem g, bool upgrade)
        {
            // A piece already at MaxRarity can't be upgraded, and the call does nothing.
            if (upgrade && g.rarity >= Gear.MaxRarity) return;
            if (Starters.Is(g)) { Toast("Starter items can't be rerolled or upgraded", Color.white, 3f); return; }
            string uid = g.uid;
            int price = Shop.Price(upgrade ? Plugin.Cfg.PriceGearUpgrade.Value : Plugin.Cfg.PriceGearReroll.Value);
            // The cost box shows the Shop.Price of the base value, the same base that Buy prices
            // again.
            string what = (upgrade ? "Upgrades to " + Gear.Rarity(g.rarity + 1).name + " and rerolls" : "Rerolls") + ": " + GearX.RandomAffixCount(g) + " affix" + (GearX.RandomAffixCount(g) == 1 ? "" : "es") + (upgrade ? " (the base stat grows with the rarity)" : "");
            string msg = what + "\nKeeps: " + RerollKeeps(g) + "\n\nCost: " + Scrap.Price(price);
            AskConfirm((upgrade ? "RARITY UP: " : "REROLL ") + g.name.ToUpperInvariant() + "?", msg, upgrade ? "Rarity up" : "Reroll", () =>
            {
                Buy(upgrade ? "upgrade" : "reroll", (upgrade ? "upgrade " : "reroll ") + g.name,
                    upgrade ? Plugin.Cfg.PriceGearUpgrade.Value : Plugin.Cfg.PriceGearReroll.Value, () =>
                {
                    var d = _store.Data;
                    // The piece is looked up again by uid, because by the time the host confirms
                    // it may have been salvaged or replaced. If it is gone, a floor-1 gear roll is
                    // given for the scrap already paid.
                    int i = d.inventory.FindIndex(x => x.uid == uid);
                    if (i < 0) { Toast("That item is gone - bought a gear crate roll instead", Color.gray); FindGear(1, "refund"); return; }
                    GearItem oldG = d.inventory[i];
                    // An upgrade goes one rarity up, never past MaxRarity; a plain reroll keeps
                    // the rarity.
                    GearItem fresh = GearX.Reroll(oldG, new System.Random(), upgrade ? Mathf.Min(oldG.rarity + 1, Gear.MaxRarity) : oldG.rarity);
                    // A negative freeValue means Reroll left it unset, so the old piece's gross
                    // salvage value is used.
                    if (fresh.freeValue < 0) fresh.freeValue = SalvageCalc.Gross(oldG);   // carries over the old piece's value
                    // Scrap spent adds up across rerolls. Example: 300 already in plus 150 charged
                    // now gives 450.
                    fresh.scrapIn = oldG.scrapIn + Mathf.Max(0, _lastCharged);
                    d.inventory[i] = fresh;
                    _statsDirty = true;
                    _store.MarkDirty(); _store.SaveNow();
                    Plugin.Log.LogInfo(string.Format("[gear] {0} {1} -> {2}: set '{3}', sockets {4} [{5}], attune {6}, unique '{7}'.", upgrade ? "upgraded" : "rerolled", oldG.name, fresh.name, fresh.set, fresh.sockets, string.Join(",", fresh.modules), fresh.attune, fresh.unique));
                    RarityDef def2 = Gear.Rarity(fresh.rarity);
                    Notify(PopupKind.Loot, (upgrade ? "Upgraded" : "Rerolled") + ": " + def2.name + " " + fresh.name, ParseColor(def2.color));
                    string before = string.Join("\n", Lines(oldG));
                    string after = string.Join("\n", Lines(fresh));
                    AskConfirm("REROLL RESULT", "<b>BEFORE</b> - " + oldG.name + "\n" + before + "\n\n<b>NOW</b> - " + fresh.name + "\n<color=#73ff66>" + after + "</color>" + "\n\n<color=#9a9ca0>Kept: " + RerollKeeps(fresh) + "</color>", "OK", () => { });
                });
            }, false);
        }

        /// <summary>What a reroll always keeps. Shared by the cost box and the before/after box.</summary>
        static string RerollKeeps(GearItem g)
        {
            List<string> kept = new List<string>();
            SetDef s = GearSets.Get(g.set);
            if (s != null) kept.Add(s.name);
            if (g.unique != "") kept.Add("its Unique effect and name");
            if (g.sockets > 0)
            {
                int filled = 0;
                foreach (string m in g.modules) if (!string.IsNullOrEmpty(m)) filled++;
                kept.Add(g.sockets + " socket" + (g.sockets == 1 ? "" : "s") + (filled > 0 ? (" with " + filled + " module" + (filled == 1 ? "" : "s")) : ""));
            }
            if (g.attune > 0) kept.Add("attunement");
            if (g.hasBase) kept.Add("base stat");
            // The percent shown is the step count times the pack's upgrade step; if the pack has
            // no upgrade settings, a default GearUpgradeDef is used.
            if (g.up > 0) kept.Add("upgrade level +" + g.up + (g.upSteps > 0 ? " and its +" + (g.upSteps * (GearX.Pack.upgrades ?? new GearUpgradeDef()).step).ToString("0") + "%" : "") + (g.upFx.Length > 0 ? " (its upgrade lines roll again on a reroll)" : ""));
            if (g.crafts > 0) kept.Add("crafting");
            // With nothing to list, only "slot and rarity" is returned; otherwise that phrase ends
            // the list.
            return kept.Count == 0 ? "slot and rarity" : string.Join(", ", kept.ToArray()) + ", slot and rarity";
        }

        /// <summary>Shows what appraisal added to a sale.</summary>
        public void OnAppraised(int gained, int count, int bestRarity)
        {
            // Nothing is shown when appraisal added no value or no items.
            if (gained <= 0 || count <= 0) return;
            // Example: one rarity-2 item reads "a <rarity name> item", while three items read "3
            // items".
            string was = count == 1 ? (bestRarity >= 2 ? "a " + Gear.Rarity(bestRarity).name + " item" : "1 item") : count + " items";
            Notify(PopupKind.Loot, "Appraised " + was + ": +$" + gained.ToString("N0") + " value", new Color(0.94f, 0.63f, 0.82f));   // pink
        }

        /// <summary>Called per upgrade item used.</summary>
        public void OnUpgradeUsed(string key, int viewId)
        {
            if (string.IsNullOrEmpty(key)) return;
            RunSave d = _store.Data;
            // With upgrade rarity off, every upgrade counts as tier 0.
            int tier = Plugin.Cfg.UpgradeRarity.Value ? Upgrades.Rarity(viewId) : 0;
            bool match = Current != null && Current.HasAffinity(key);
            RarityDef rdef = Gear.Rarity(tier);
            // Class affinity doubles both the ranks added and the XP. Ranks are added to an
            // existing entry for the key, or a new entry is made for it.
            int ranks = match ? 2 : 1;
            bool exists = false;
            foreach (NodeRank nr in d.upgradeBonus)
                if (nr.id == key) { nr.rank += ranks; exists = true; break; }
            if (!exists) d.upgradeBonus.Add(new NodeRank { id = key, rank = ranks });

            _statsDirty = true;
            Notify(PopupKind.Loot, rdef.name + " " + Upgrades.Name(key) + " upgrade" + (match ? " – class affinity x2!" : ""), ParseColor(rdef.color));
            if (Current == null) Toast("Pick a class (" + MenuPrompt + ") to earn XP from upgrades", Color.gray, 4f);
            // Example: UpgradeXp 50 with a tier multiplier of 1.5 and an affinity match gives 150
            // XP.
            int gainedXp = Mathf.RoundToInt(Plugin.Cfg.UpgradeXp.Value * Upgrades.XpMultiplier(tier) * (match ? 2f : 1f));
            GiveXp(gainedXp, null, "upgrade");
            // The tier bonuses stack: tier 2 and up gives an attribute point, tier 3 and up also
            // rare-floor gear, and tier 4 and up also a perk pick.
            if (tier >= 2) { d.bonusAttributePoints++; Notify(PopupKind.Level, "+1 attribute point (upgrade)"); }
            if (tier >= 3) FindGear(2, "upgrade bonus");
            if (tier >= 4)
            {
                d.perkPicksPending++;
                // Records the largest number of perks held plus picks pending in a run.
                Account.Max("runpicks", d.perks.Count + d.perkPicksPending);
                EnsurePerkChoices();
                Notify(PopupKind.Perk, "Perk pick! Choose one in the menu (" + MenuPrompt + ")", null, "perkpick");
            }
            // Saved once at the end, after every bonus above has been applied.
            _store.SaveNow();
        }

    }
}
