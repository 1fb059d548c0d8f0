/*
 * Host-side rules for the class abilities, the bets and the value-loss guard. A per-player
 * AbilityLedger tracks, for each run, the resupply charges used and bought, the batteries already
 * supplied, the bets used and any locked bet stake. LedgerFor finds or creates that ledger, resets
 * the per-level counters when the level changes, and takes any stake that no live bet still holds.
 * Resupply and PlaceBet check the ledger, refuse or spend, change it, then push the HUD line
 * through SendAbilityState, which TickAbilityStates also re-sends when its hash changes. Live bets
 * sit in _bets, which TickBets advances each tick and which OnExtracting, SettleExpired or
 * SettleLost resolve, each releasing the stake through ClearStake.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    /// <summary>Host-side runtime for the class abilities (Resupply, Hand-off, Double or Nothing), Cartwright's
    /// insurance and the passive value-loss protection.</summary>
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>Id scrap and the ledger map are keyed by: the Steam id when there is one (lobby-wide, like ladders),
        /// an actor-number in a LAN / P2P lobby with no Steam id, "local" in singleplayer.</summary>
        private static string LedgerId(PlayerAvatar p)
        {
            // A Steam id wins even in multiplayer, so a player keeps one ledger whatever their
            // actor number. Only without one does the key split into "local" or "actor:N".
            string sid = Game.SteamId(p);
            if (!string.IsNullOrEmpty(sid)) return sid;
            if (!Game.IsMultiplayer()) return "local";
            return "actor:" + Game.ActorNumber(p);
        }

        private AbilityLedger LedgerFor(PlayerAvatar p, out string id)
        {
            id = LedgerId(p);
            // Temporary run keys never go to SaveBook and fall through to the in-memory map. That
            // map's key joins the run key and the ledger id, so two runs never share a memory
            // ledger.
            AbilityLedger l = RunStore.IsTempKey(RunInfo.Key) ? null : SaveBook.Ledger(RunInfo.Key, id, Game.Get(p, "playerName", ""));
            string memKey = RunInfo.Key + "|" + id;
            // The new ledger is stored before it is used, so later calls get the same instance and
            // changes to it persist.
            if (l == null && !_memLedgers.TryGetValue(memKey, out l)) _memLedgers[memKey] = l = new AbilityLedger();
            // A Double-or-Nothing stake that outlived its bet (player left / app closed before it settled) is lost
            // forfeiture: take it once on first contact. Suppressed while the player still has a live bet.
            bool stakeAlive = false;
            foreach (Bet x in _bets) if (x.Id == id) { stakeAlive = true; break; }
            // A stake above zero with no matching entry in _bets is taken, then zeroed and marked
            // dirty, so it is taken only once.
            if (l.betStake > 0 && !stakeAlive)
            {
                TakeScrap(id, Game.ActorNumber(p), l.betStake, "Unsettled bet");
                l.betStake = 0; SaveBook.MarkDirty();
            }
            // On a level change the per-level counters reset, for example going from level 3 to 4
            // zeroes supplyUsed, supplyBought, the supplied set and betsUsed. betStake is not
            // reset here; the forfeiture above handles it.
            if (l.level != RunInfo.LevelIndex) { l.level = RunInfo.LevelIndex; l.supplyUsed = 0; l.supplyBought = 0; l.supplied.Clear(); l.betsUsed = 0; SaveBook.MarkDirty(); }
            return l;
        }

        private static void TakeScrap(string id, int actor, double amount, string reason)
        {
            // Empty and actor-keyed ids return without taking anything, so LAN players without a
            // Steam id lose no Scrap on a forfeited or lost bet.
            if (id == "" || id.StartsWith("actor:")) return; // no spendable balance behind an actor key
            Scrap.HostTakeId(id, actor, amount, reason);
        }

        /// <summary>The Mimic's share of each class's power: 10%-100% of the effect.</summary>
        private static float CopyScale(PlayerAvatar p)
        {
            // The stat is clamped to 10-100 and then divided by 100: a stat of 35 gives 0.35, 0
            // gives 0.1 and 250 gives 1.
            return Mathf.Clamp(ClassStats.Get(p, "mimic.copy_power"), 10f, 100f) / 100f;
        }

        private static int SupplyCharges(PlayerAvatar p)
        {
            int baseN = Plugin.Cfg.ResupplyCharges.Value;
            // A Mimic gets the base count scaled by its copy share, floored, and at least 1: with
            // base 3, a copy of 0.35 gives floor(1.05) = 1 and 0.7 gives floor(2.1) = 2.
            if (ClassStats.ClassOf(p) == "mimic") return Mathf.Max(1, Mathf.FloorToInt(baseN * CopyScale(p)));
            // The +0.001 keeps a stat such as 1.9999 from flooring to 1. The extra is clamped to
            // 0-3, so base 3 with a stat of 2 gives 5.
            return baseN + Mathf.Clamp(Mathf.FloorToInt(ClassStats.Get(p, "quartermaster.supply_extra") + 0.001f), 0, 3);
        }

        private static int BetUses(PlayerAvatar p)
        {
            int baseN = Plugin.Cfg.BetUsesPerLevel.Value;
            // Mimics get the configured base uses with no gambler bonus and no copy scaling.
            if (ClassStats.ClassOf(p) == "mimic") return baseN;
            return baseN + Mathf.Clamp(Mathf.FloorToInt(ClassStats.Get(p, "gambler.bet_uses") + 0.001f), 0, 3);
        }

        /// <summary>Scrap price of the next resupply past the charge budget, rising each buy; -1 when buying isn't allowed.</summary>
        private int SupplyPrice(AbilityLedger l)
        {
            if (!Plugin.Cfg.ResupplyBuyWithScrap.Value) return -1;
            // The price rises linearly with buys this level: with price 100 and step 50, the third
            // buy (supplyBought = 2) costs 200. supplyBought resets in LedgerFor on a new level.
            return Plugin.Cfg.ResupplyScrapPrice.Value + Plugin.Cfg.ResupplyScrapPriceStep.Value * l.supplyBought;
        }

        /// <summary>The class HUD's one feed: left|max|buyPrice|betLeft|betMax|level, pushed on change and on request.</summary>
        private void SendAbilityState(PlayerAvatar p, AbilityLedger l)
        {
            string cls = ClassStats.ClassOf(p);
            int supMax = SupplyCharges(p), betMax = BetUses(p);
            // The remaining counts are floored at 0, so over-use shows 0 left. The buy price field
            // is -1 when buying is off.
            string v = $"{Mathf.Max(0, supMax - l.supplyUsed)}|{supMax}|{SupplyPrice(l)}|{Mathf.Max(0, betMax - l.betsUsed)}|{betMax}|{l.level}";
            // The hash of the line XOR the class hash is stored per ledger id and actor, so
            // TickAbilityStates resends when either the numbers or the player's class change.
            _stateSent[LedgerId(p) + "#" + Game.ActorNumber(p)] = v.GetHashCode() ^ cls.GetHashCode();
            Net.SendNotice(p, Notice.AbilityState, 0f, v);
        }

        /// <summary>Push the ability line to Quartermasters, Gamblers and Mimics whenever it changed.</summary>
        private void TickAbilityStates(List<PlayerAvatar> players)
        {
            foreach (PlayerAvatar p in players)
            {
                if (p == null) continue;
                string cls = ClassStats.ClassOf(p);
                // The ledger is fetched before the class filter, so LedgerFor's level reset and
                // stake forfeiture run for every player on each tick, not only the three ability
                // classes.
                AbilityLedger l = LedgerFor(p, out string id);
                if (cls != "quartermaster" && cls != "gambler" && cls != "mimic") continue;
                int supMax = SupplyCharges(p), betMax = BetUses(p);
                string v = $"{Mathf.Max(0, supMax - l.supplyUsed)}|{supMax}|{SupplyPrice(l)}|{Mathf.Max(0, betMax - l.betsUsed)}|{betMax}|{l.level}";
                // The line is built exactly as in SendAbilityState. A missing entry or a different
                // hash triggers a send.
                if (!_stateSent.TryGetValue(id + "#" + Game.ActorNumber(p), out int h) || h != (v.GetHashCode() ^ cls.GetHashCode()))
                    SendAbilityState(p, l);
            }
        }

        /// <summary>Ability didn't fire: optional reason text, then a refund notice to the client.</summary>
        private static void Refuse(PlayerAvatar p, string why)
        {
            if (why != "") Net.SendNotice(p, Notice.Text, 0f, why);
            // The refund notice is sent even when no reason text is given.
            Net.SendNotice(p, Notice.RefundAbility, 0f, "");
        }

        // ----- item identity -----

        /// <summary>The game's display name for a physics object, falling back to its cleaned-up object name.</summary>
        private static string ItemName(Component c)
        {
            try
            {
                // ItemAttributes is looked up by name on the object, then on its parents by a type
                // resolved from Assembly-CSharp. If that type is not found, the parent search
                // looks for a Transform instead.
                Component a = c.GetComponent("ItemAttributes") ?? c.GetComponentInParent(Type.GetType("ItemAttributes, Assembly-CSharp") ?? typeof(Transform));
                string n = a != null ? Game.Get(a, "itemName", "") : "";
                // The second source is the itemName on the attributes' "item" object, used when
                // the attributes carry no name of their own.
                if (n == "" && a != null) { var it = Game.Get<object>(a, "item", null); if (it != null) n = Game.Get(it, "itemName", ""); }
                if (n != "") return n;
            }
            catch { }
            // Any exception in the reflective lookup ends here: "Item Flashlight(Clone)" becomes
            // "Flashlight".
            return c.gameObject.name.Replace("(Clone)", "").Replace("Item ", "").Trim();
        }

        // ----- Quartermaster: Resupply -----

        private void Resupply(PlayerAvatar from, Vector3 pos, float radius, float staminaPct)
        {
            ModConfig cfg = Plugin.Cfg;
            bool mimic = ClassStats.ClassOf(from) == "mimic";
            float copy = mimic ? CopyScale(from) : 1f;
            AbilityLedger l = LedgerFor(from, out string lid);
            int charges = SupplyCharges(from);
            int buyPrice = 0;
            // Once the free charges are used up, every further use is a purchase.
            bool buying = l.supplyUsed >= charges;
            if (buying)
            {
                buyPrice = SupplyPrice(l);
                if (buyPrice < 0) { Refuse(from, "Resupply: no charges left this level"); SendAbilityState(from, l); return; }
                // This balance check only decides whether to go on, and the tiny epsilon lets a
                // balance equal to the price pass. The actual spend happens later, once targets
                // are known.
                if (Scrap.HostBalance(lid) + 1e-6 < buyPrice) { Refuse(from, "Resupply: out of charges - another costs " + Scrap.Price(buyPrice)); SendAbilityState(from, l); return; }
            }
            // The restore is the base plus the quartermaster bonus (not for Mimics), capped at the
            // maximum, then scaled by the copy share. For example, base 40 plus a bonus of 20 is
            // capped at 50; a Mimic with copy 0.5 and base 40 gets 20.
            float restorePct = Mathf.Min(cfg.ResupplyRestorePercent.Value + (mimic ? 0f : Mathf.Max(0f, ClassStats.Get(from, "quartermaster.supply_restore"))), cfg.ResupplyMaxRestorePercent.Value) * copy;
            RefreshScene();
            List<PlayerAvatar> within = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && Game.IsAlive(p) && (p.transform.position - pos).sqrMagnitude <= radius * radius) within.Add(p);
            _supplyTargets.Clear();
            int alreadyDrained = 0;
            foreach (ItemBattery b in _batteries)
            {
                // Skips missing, unchargeable and nearly full (99.5% or more) batteries.
                if (b == null || b.isUnchargable || b.batteryLife >= 99.5f) continue;
                bool near = false;
                // A battery counts when it is within 3 m of any living player in range (9 is 3
                // squared).
                foreach (PlayerAvatar p in within) if ((b.transform.position - p.transform.position).sqrMagnitude < 9f) { near = true; break; }
                if (!near) continue; // deliberately no LOS requirement: the burst fills the room
                // Batteries this player already supplied this level are skipped and only counted,
                // so the refusal can say why.
                if (l.supplied.Contains(ViewId(b).ToString())) { alreadyDrained++; continue; }
                _supplyTargets.Add(b);
            }
            if (_supplyTargets.Count == 0)
            {
                // Refusing here leaves both the charge and the Scrap untouched.
                Refuse(from, alreadyDrained > 0 ? "Resupply: those items were already resupplied this level" : "Resupply: no drained batteries in reach");
                return;
            }
            if (buying)
            {
                // Spend before mutating: server-authoritative and atomic, so a short balance restores nothing.
                if (buyPrice > 0 && !Scrap.HostTrySpend(lid, Game.ActorNumber(from), buyPrice)) { Refuse(from, "Resupply: not enough Scrap"); return; }
                l.supplyBought++;
            }
            else l.supplyUsed++;
            List<string> names = new List<string>();
            foreach (ItemBattery b in _supplyTargets)
            {
                // The view id is recorded, so the same battery cannot be supplied again by this
                // player this level.
                l.supplied.Add(ViewId(b).ToString());
                float before = b.batteryLife;
                // Ammo Crate synergy: extra restore on guns when held.
                float r = Synergies.Has(from, "ammo_crate") && b.GetComponent<ItemGun>() != null
                    ? restorePct * (1f + Synergies.V("ammo_crate") / 100f) : restorePct;
                // Capped at 100: a battery at 80 with a restore of 40 lands at 100, and the popup
                // shows +20.
                float target = Mathf.Min(100f, before + r);
                if (before <= 0.5f) b.ChargeBattery(gameObject, 0.01f); // host-local spark; the assignment below owns the value
                b.batteryLife = target;
                names.Add($"{ItemName(b)} +{Mathf.RoundToInt(target - before)}%");
            }
            SaveBook.MarkDirty();
            // Everyone within range gets the stamina buff, including the caster.
            if (staminaPct > 0f) foreach (PlayerAvatar p in within) Net.SendAllyBuff(p, new AllyBuff { StaminaPct = staminaPct, Source = "Resupply" });
            // Quartermaster contracts: one tick per living ally reached.
            int allies = 0;
            // The caster is excluded, so only allies who were reached count toward contracts.
            foreach (PlayerAvatar p in within) if (p != from) allies++;
            if (allies > 0) ContractHost.NoteClassEvent(from, "quartermaster", allies);
            string price = buyPrice > 0 ? " (" + Scrap.Price(buyPrice) + ")" : "";
            Net.SendNotice(from, Notice.Popup, 0f, "Resupplied" + price + ": " + string.Join(", ", names));
            SendAbilityState(from, l);
        }

        // ----- Quartermaster: Hand-off -----

        private void HandOff(PlayerAvatar from, int viewId, int toActor, float range)
        {
            PhysGrabObject obj = HeldBy(from);
            // The client's view id must match the object actually held on the host.
            if (obj == null || ViewId(obj) != viewId) { Net.SendNotice(from, Notice.Text, 0f, "Hand-off: hold the item first"); return; }
            // Enemies, carts, anything under a player, and objects with neither ItemAttributes nor
            // ValuableObject are rejected.
            if (obj.GetComponent<EnemyRigidbody>() != null || obj.GetComponent<PhysGrabCart>() != null ||
                obj.GetComponentInParent<PlayerAvatar>() != null ||
                (obj.GetComponent<ItemAttributes>() == null && obj.GetComponent<ValuableObject>() == null)) { Net.SendNotice(from, Notice.Text, 0f, "Hand-off: only items and valuables"); return; }
            // Reach is the smaller of the requested range and the stat, clamped to 0-12 m.
            range = Mathf.Min(range, Mathf.Clamp(ClassStats.Get(from, "quartermaster.handoff"), 0f, 12f));
            PlayerAvatar to = null;
            // If several players match the actor, the last one wins.
            foreach (PlayerAvatar p in Game.Players()) if (p != null && Game.ActorNumber(p) == toActor) to = p;
            if (to == null || !Game.IsAlive(to) || (to.transform.position - from.transform.position).sqrMagnitude > range * range)
            { Net.SendNotice(from, Notice.Text, 0f, "Hand-off: no teammate in reach"); return; }
            Vector3 a = from.transform.position + Vector3.up * 1.4f, t = to.transform.position + Vector3.up * 1.2f;
            // Sight runs from the giver's chest height to the receiver's; any hit on something
            // that is not part of a player blocks the hand-off.
            if (Physics.Linecast(a, t, out RaycastHit h, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) && h.collider != null && h.collider.GetComponentInParent<PlayerAvatar>() == null)
            { Net.SendNotice(from, Notice.Text, 0f, "Hand-off: they're out of sight"); return; }
            // The grab is the authority's to end - a forged release from a client is refused host-side, so the host
            // releases ON the client's behalf before it physically moves the object.
            try {
                PhysGrabber g = from.physGrabber;
                if (g != null)
                {
                    // The local player and singleplayer release directly; a remote giver's grabber
                    // is told by an RPC to its owner.
                    if (from == Game.LocalPlayer() || !Game.IsMultiplayer()) g.ReleaseObject(viewId, 0.5f);
                    else if (g.photonView != null && g.photonView.Owner != null) g.photonView.RPC("ReleaseObjectRPC", g.photonView.Owner, false, 0.5f, viewId);
                }
            } catch (Exception e) { Game.WarnOnce("Hand-off release failed: " + e.GetBaseException().Message); }
            // The move is deferred to a coroutine so it runs after the release.
            StartCoroutine(HandOffMove(obj, to));
        }

        private System.Collections.IEnumerator HandOffMove(PhysGrabObject obj, PlayerAvatar to)
        {
            yield return new WaitForSeconds(0.25f);
            // The object or the receiver may be destroyed during the wait, which ends the move.
            if (obj == null || to == null) yield break;
            // The object lands 0.8 m in front of the receiver at 1.2 m up, and its velocity is
            // zeroed so it does not carry momentum from the giver.
            Vector3 dest = to.transform.position + to.transform.forward * 0.8f + Vector3.up * 1.2f;
            try
            {
                obj.Teleport(dest, obj.transform.rotation);
                if (obj.rb != null) obj.rb.linearVelocity = Vector3.zero;
            }
            catch (Exception e) { Game.WarnOnce("Hand-off failed: " + e.GetBaseException().Message); }
        }

        // ----- Gambler: Double or Nothing -----

        private void PlaceBet(PlayerAvatar by, int viewId)
        {
            ModConfig cfg = Plugin.Cfg;
            PhysGrabObject obj = HeldBy(by);
            if (obj == null || ViewId(obj) != viewId) { Refuse(by, ""); return; } // quiet: an empty-handed X press isn't worth a message
            ValuableObject v = obj.GetComponent<ValuableObject>();
            if (v == null) { Refuse(by, "Hold a valuable to bet on it"); return; }
            AbilityLedger l = LedgerFor(by, out string lid);
            foreach (Bet x in _bets)
            {
                if (x.Obj == obj) { Refuse(by, "Already marked"); return; } // this valuable already carries a bet
                if (x.Id == lid) { Refuse(by, "You already have a bet running"); return; } // one live bet per player
            }
            if (l.betsUsed >= BetUses(by)) { Refuse(by, "Double or Nothing: already used this level"); SendAbilityState(by, l); return; }
            bool mimic = ClassStats.ClassOf(by) == "mimic";
            float ClsG(string stat) => mimic ? 0f : ClassStats.Get(by, "gambler." + stat);
            float copy = mimic ? CopyScale(by) : 1f;
            float dollars = Game.Get(v, "dollarValueCurrent", 0f);
            // The maximum is the configured max plus the gambler bonus (0-1.5), capped by the
            // global cap and never below the minimum. For example, 2.0 + 0.5 under a cap of 3
            // gives 2.5.
            float mn = cfg.BetMinMultiplier.Value, mx = Mathf.Max(mn, Mathf.Min(cfg.BetMaxMultiplier.Value + Mathf.Clamp(ClsG("bet_maxmult"), 0f, 1.5f), Plugin.Cfg.MaxBetMultiplier.Value));
            // Only the part above 1 is scaled: a max of 2.5 with copy 0.4 becomes 1.6.
            mn = 1f + (mn - 1f) * copy; mx = 1f + (mx - 1f) * copy; // the copy scales the bet's reach
            // Insider Tip is added after the copy scaling and still respects the global cap.
            if (Synergies.Has(by, "insider_tip")) mx = Mathf.Min(mx + Synergies.V("insider_tip"), Plugin.Cfg.MaxBetMultiplier.Value);
            float insure = Mathf.Clamp(ClsG("bet_insure"), 0f, 90f);
            // Hedged Bet shrinks the uninsured part: insurance 20 with hedge 50 gives 100 - 80 *
            // 0.5 = 60, capped at 90.
            if (Synergies.Has(by, "hedged_bet")) insure = Mathf.Min(90f, 100f - (100f - insure) * (1f - Mathf.Clamp(Synergies.V("hedged_bet"), 0f, 90f) / 100f));
            // Stake: a share of what the trip is worth, paid only on a loss.
            double stake = Scrap.FromDollars(dollars) * cfg.BetLossPercent.Value / 100.0 * (1.0 - insure / 100.0);
            stake = Math.Min(stake, Scrap.HostBalance(lid) * cfg.BetLossCapPercent.Value / 100.0); // capped: one bad trip can't gut a full balance
            // The stake is floored to whole Scrap and never negative; a balance of 50 with a 20%
            // cap limits it to 10.
            stake = Math.Max(0, Math.Floor(stake));
            Bet b = new Bet { Obj = obj, Val = v, By = by, Id = lid, Actor = Game.ActorNumber(by), ViewId = viewId,
                Name = Game.Get(by, "playerName", "The Gambler"), Value = dollars,
                Start = Time.time, Timer = Mathf.Clamp(cfg.BetTimerSeconds.Value * (1f + Mathf.Clamp(ClsG("bet_timer"), -60f, 100f) / 100f), 20f, 900f), ArmSeconds = cfg.BetArmSeconds.Value,
                MinMult = mn, MaxMult = mx,
                LureRadius = cfg.BetLureRadius.Value * (1f + Mathf.Clamp(ClsG("bet_lure"), -50f, 200f) / 100f), Insure = insure, ScrapPct = Mathf.Clamp(ClsG("bet_scrap"), 0f, 50f), Guard = Mathf.Clamp(ClsG("bet_guard"), 0f, 90f),
                Stake = stake, LastHp = by.playerHealth != null ? Game.Health(by.playerHealth) : -1, RunKey = RunInfo.Key,
                NextLure = Time.time + 1f };
            _bets.Add(b);
            // The stake is locked in the ledger, so if the bet vanishes unsettled, LedgerFor takes
            // it on next contact.
            l.betsUsed++; l.betStake = stake; SaveBook.MarkDirty();
            Net.SendNotice(by, Notice.Text, 0f, $"Bet placed on ${dollars:N0} - {Scrap.Price((int)stake)} at stake. Get it out in {b.Timer:0}s!");
            Net.SendBetState(b.ViewId, b.Actor, b.Mult, b.Timer, 0f, "");
            SendAbilityState(by, l);
        }

        private void TickBets(float now)
        {
            ModConfig cfg = Plugin.Cfg;
            // Iterates backwards because the settle methods remove bets from _bets mid-loop.
            for (int i = _bets.Count - 1; i >= 0; i--)
            {
                Bet b = _bets[i];
                if (b.Obj == null || b.Val == null) { SettleLost(b, "Your marked valuable is gone"); continue; }
                // A gambler who left loses the bet with no reason text.
                if (b.By == null || !Game.Players().Contains(b.By)) { SettleLost(b, ""); continue; }
                float el = now - b.Start;
                object rv = Game.Get<object>(b.Val, "roomVolumeCheck", null);
                // A missing room volume check counts as out of the zone.
                b.InZone = rv != null && Game.Get(rv, "inExtractionPoint", false);
                // Expiry is checked before sampling, so an expired bet gains no more danger.
                if (el >= b.Timer) { SettleExpired(b); continue; }
                Vector3 p = b.Obj.transform.position;
                if (now >= b.NextSample)
                {
                    b.NextSample = now + 1f;
                    // Once per second, danger rises by 1 if any living enemy is within 10 m,
                    // counted at most once per sample.
                    foreach (EnemyHealth e in Game.LivingEnemies()) if ((e.transform.position - p).sqrMagnitude <= 10f * 10f) { b.Danger++; break; }
                    if (b.By.playerHealth != null)
                    {
                        int hp = Game.Health(b.By.playerHealth);
                        // Damage adds a fifth of the health lost: 20 damage adds 4.
                        if (b.LastHp >= 0 && hp < b.LastHp) b.Danger += (b.LastHp - hp) / 5f; // taking hits counts
                        b.LastHp = hp;
                    }
                }
                if (now >= b.NextLure && b.LureRadius > 0)
                {
                    b.NextLure = now + cfg.BetLureEvery.Value;
                    Investigate(p, b.LureRadius);
                    Net.SendFx(Fx.Bet, p, 0.8f, 1f);
                }
                // Risk is half the elapsed share plus danger over the threshold, clamped to 0-1.
                // Half the time gone (0.25) and danger 3 of 12 (0.25) give 0.5.
                float rampPart = 0.5f * Mathf.Min(el, b.Timer) / b.Timer;
                float dangerPart = b.Danger / Mathf.Max(1f, cfg.BetDangerForMax.Value);
                b.Risk = Mathf.Clamp01(rampPart + dangerPart);
                bool live = el >= b.ArmSeconds;
                b.Live = b.InZone && live;
                // The multiplier applies only once armed and while in a zone; otherwise the
                // valuable is kept at x1.
                float want = b.Live ? b.Mult : 1f;
                if (Mathf.Abs(want - b.Applied) > 0.01f)
                {
                    float cur = Game.Get(b.Val, "dollarValueCurrent", 0f);
                    // The current value is divided by the applied factor before the new one is
                    // applied: 1000 at x1.5 moved to x2 becomes 1333.33.
                    Game.SetValuableValue(b.Val, cur / b.Applied * want);
                    b.Applied = want;
                }
                if (now >= b.NextState)
                {
                    b.NextState = now + 1f;
                    // The progress argument is 1 once live, otherwise the arming share: 3 s of 6
                    // gives 0.5.
                    Net.SendBetState(b.ViewId, b.Actor, b.Mult, Mathf.Max(0, b.Timer - el), live ? 1f : (el / Mathf.Max(0.1f, b.ArmSeconds)), "");
                    Plugin.Log.LogInfo($"[bet] {b.Name}: active, {Mathf.Max(0, b.Timer - el):0}s left of {b.Timer:0}, x" + b.Mult.ToString("0.00") + " (cap x" + b.MaxMult.ToString("0.00") + ", risk " + b.Risk.ToString("0.00") + "), " + (b.InZone ? "in an extraction zone" : "out of the zone") + (b.Live ? ", live on the haul" : "") + ".");
                }
            }
        }

        /// <summary>The round extracted, so any bet whose valuable made it onto the haul list pays out.</summary>
        public void OnExtracting()
        {
            if (!Host) return;
            for (int i = _bets.Count - 1; i >= 0; i--)
            {
                Bet b = _bets[i];
                if (b.Obj == null || b.Val == null) continue;
                // A bet out of the zone is left running, to be settled by TickBets.
                if (!b.InZone) continue; // stepped out before the haul was taken - settled at a later tick
                var haul = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
                if (haul == null) continue; // list unobservable this round - leave the bet running
                if (!haul.Contains(b.Val.gameObject) && !haul.Contains(b.Obj.gameObject)) continue; // not counted - leave it running
                _bets.RemoveAt(i);
                // The stake is released before the live check, so a void bet also frees it.
                ClearStake(b);
                if (!b.Live) { Net.SendBetState(b.ViewId, b.Actor, 1f, 0f, 0f, b.Name + "'s bet was void - extracted before it was live"); continue; }
                float dollars = Game.Get(b.Val, "dollarValueCurrent", 0f);
                // The side bet pays on the value at placement: $2000 at 10% pays FromDollars(200).
                if (b.ScrapPct > 0 && b.By != null) Scrap.HostGrant(b.By, Scrap.FromDollars(b.Value * b.ScrapPct / 100f), "Side Bet");
                // The raised value is not undone here, so the multiplied value counted in the haul
                // is the win.
                Net.SendBetState(b.ViewId, b.Actor, b.Applied, 0f, 1f, $"{b.Name} won the bet! x{b.Applied:0.0} - ${dollars:N0}");
                TeamPlay.HostBest(b.Actor, TeamPlay.Ev.BetWon, dollars);
                ContractHost.NoteClassEvent(b.Actor, "gambler", 1f);
            }
        }

        private void SettleExpired(Bet b)
        {
            _bets.Remove(b);
            // The stake is cleared only for a bet from the current run.
            if (b.RunKey == RunInfo.Key) ClearStake(b);
            // Divides out the applied multiplier so the valuable returns to its unbet value.
            if (b.Val != null && b.Applied > 1.001f) { float cur = Game.Get(b.Val, "dollarValueCurrent", 0f); Game.SetValuableValue(b.Val, cur / b.Applied); }
            b.Applied = 1f;
            Plugin.Log.LogInfo($"[bet] {b.Name}: EXPIRED at 0s (x{b.Mult:0.00} reached, {(b.InZone ? "in" : "out of")} the zone) - bonus lost, no Scrap taken.");
            Net.SendBetState(b.ViewId, b.Actor, 1f, 0f, 0f, b.Name + "'s Double or Nothing expired - the bonus is lost");
        }

        /// <summary>One live bet per player, one locked stake: release it once the bet resolves either way.</summary>
        private void ClearStake(Bet b)
        {
            // An empty id or another run's bet leaves the ledger alone.
            if (b.Id == "" || b.RunKey != RunInfo.Key) return;
            AbilityLedger l = RunStore.IsTempKey(RunInfo.Key) ? null : SaveBook.Ledger(RunInfo.Key, b.Id, "");
            // Same lookup as LedgerFor, but it never creates a ledger.
            if (l == null) _memLedgers.TryGetValue(RunInfo.Key + "|" + b.Id, out l);
            if (l != null) { l.betStake = 0; SaveBook.MarkDirty(); }
        }

        private void SettleLost(Bet b, string why)
        {
            _bets.Remove(b);
            // A bet from another run only sends a notice: no stake is taken and no value is
            // restored.
            if (b.RunKey != RunInfo.Key) { Net.SendBetState(b.ViewId, b.Actor, 0f, 0f, 0f, b.Name + "'s bet was lost"); return; }
            ClearStake(b);
            if (b.Val != null && b.Applied > 1.001f) { float cur = Game.Get(b.Val, "dollarValueCurrent", 0f); Game.SetValuableValue(b.Val, cur / b.Applied); }
            // The value is restored first, then the stake is taken through TakeScrap, which skips
            // actor-keyed ids.
            if (b.Stake > 0) TakeScrap(b.Id, b.Actor, b.Stake, "Lost bet");
            string msg = (why != "" ? why + ". " : "") + b.Name + " lost the bet" + (b.Stake > 0 ? " (-" + Scrap.Price((int)b.Stake) + ")" : "");
            Net.SendBetState(b.ViewId, b.Actor, 0f, 0f, 0f, msg);
        }

        /// <summary>Host: any valuable that ceases to exist loses an active bet on it and may pay Cartwright insurance.</summary>
        public void OnValuableDestroyed(PhysGrabObject obj)
        {
            if (!Host || obj == null) return;
            PolicyOnDestroyed(obj);
            for (int i = _bets.Count - 1; i >= 0; i--)
                if (_bets[i].Obj == obj) SettleLost(_bets[i], "The marked valuable broke");
            ValuableObject val = obj.GetComponent<ValuableObject>();
            Component det = Game.Get<Component>(obj, "impactDetector", null);
            // Insurance pays only when the object was flagged in a cart. Each Cartwright within 8
            // m is paid separately: a $1000 valuable at 20% grants FromDollars(200) to each.
            if (val != null && det != null && Game.Get(det, "inCart", false))
                foreach (PlayerAvatar p in Game.Players())
                    if (p != null && ClassStats.ClassOf(p) == "cartwright" && (p.transform.position - obj.transform.position).sqrMagnitude <= 8f * 8f)
                    {
                        float pct = Mathf.Clamp(ClassStats.Get(p, "cartwright.insurance"), 0f, 50f);
                        if (pct > 0f) Scrap.HostGrant(p, Scrap.FromDollars(Game.Get(val, "dollarValueOriginal", 0f) * pct / 100f), "Insurance");
                    }
        }

        /// <summary>Multiplier on a valuable's value loss: cart guard, Physicist's held guard, floaters, a bet's guard,
        /// zones, and the perk, gear and third-wave factors. Clamped to 0-1.5.</summary>
        public float ValueLossFactor(Component detector)
        {
            if (detector == null) return 1f;
            PhysGrabObject obj = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (obj == null) return 1f;
            float f = 1f;
            float g = CartGuard(obj);
            // The guards multiply: a cart guard of 50 and a bet guard of 20 give 0.5 * 0.8 = 0.4.
            if (g > 0f) f *= 1f - g / 100f;
            // Physicist's held guard on whoever is holding the object.
            if (obj.playerGrabbing != null)
                foreach (PhysGrabber gr in obj.playerGrabbing)
                {
                    PlayerAvatar pa = gr != null ? gr.playerAvatar : null;
                    // Each grabbing Physicist applies its own guard of 0-90%.
                    if (pa != null && ClassStats.ClassOf(pa) == "physicist") f *= 1f - Mathf.Clamp(ClassStats.Get(pa, "physicist.held_guard"), 0f, 90f) / 100f;
                }
            // Temporary protection floaters on this object.
            foreach (var fl in _floats) if (fl.Obj == obj) f *= 1f - fl.Guard / 100f;
            foreach (Bet b in _bets) if (b.Obj == obj) f *= 1f - b.Guard / 100f;
            Vector3 pos = obj.transform.position;
            float resguard = 0f;
            // Only the strongest zone covering the object counts; zones do not stack.
            foreach (Zone z in _zones) if ((z.Pos - pos).sqrMagnitude <= z.Radius * z.Radius) resguard = Mathf.Max(resguard, z.Loot);
            f *= 1f - resguard / 100f;
            f *= PerkLossFactor(obj);
            f *= GearLossFactor(obj);
            // The third-wave factor is applied last, then the result is clamped to 0-1.5.
            return Mathf.Clamp(f * ThirdWaveLossFactor(detector), 0f, 1.5f);
        }

        public static int ViewId(Component c)
        {
            if (c == null) return 0;
            PhotonView v = c.GetComponent<PhotonView>() ?? c.GetComponentInParent<PhotonView>();
            // 0 stands for no id, both for a null component and for one with no PhotonView.
            return v != null ? v.ViewID : 0;
        }

        /// <summary>Monster Lure pull: sends enemies to investigate a spot, with HostDirector's stealth gate bypassed
        /// for the duration of the call.</summary>
        public static void Investigate(Vector3 pos, float radius)
        {
            // A radius of zero or less does nothing and leaves the stealth flag untouched.
            if (radius <= 0f) return;
            HostDirector.BypassStealth = true;
            try { EnemyDirector.instance?.SetInvestigate(pos, radius, false); }
            catch (Exception e) { Game.WarnOnce("Monster lure failed: " + e.GetBaseException().Message); }
            finally { HostDirector.BypassStealth = false; }
        }

        /// <summary>Host: apply a remote player's class grab and throw strength to their grabber on this machine.</summary>
        public void ApplyGrabThrow(int actor)
        {
            if (!Host) return;
            ClassStats.Entry e = ClassStats.Of(actor);
            if (e == null) return;
            foreach (PlayerAvatar p in Game.Players())
            {
                // The local player's grabber is never changed here, only remote players'.
                if (p == null || Game.ActorNumber(p) != actor || p == Game.LocalPlayer() || p.physGrabber == null) continue;
                if (e.Grab > 0f) p.physGrabber.grabStrength = e.Grab;
                // Grab is applied only when positive, and Throw only when it is not NaN.
                if (!float.IsNaN(e.Throw)) p.physGrabber.throwStrength = e.Throw;
            }
        }
    }
}
