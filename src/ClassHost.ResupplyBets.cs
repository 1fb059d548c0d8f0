/*
 * Runs host-side class abilities off per-player ledgers. Resupply and PlaceBet check and bump
 * ledger counters, mark the save dirty, and push the panel numbers through SendAbilityState, which
 * TickAbilityStates resends only when a hashed signature changes. Bets live in the shared _bets
 * list: PlaceBet adds one, TickBets advances it every tick, and it leaves through exactly one of
 * OnExtracting, SettleExpired or SettleLost, each of which clears the ledger stake. Every refusal
 * sends a refund notice so the client gets its ability use back. ValueLossFactor multiplies all
 * protections into one factor, and the remaining methods sync team health, apply grab and throw to
 * remote players, and purge per-actor caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class ClassHost : MonoBehaviour
    {
        // État des ledgers (charges) envoyé au panneau d'abilities du joueur
        private void SendAbilityState(PlayerAvatar p, AbilityLedger l)
        {
            // The payload joins remaining supply charges, total charges, SupplyPrice, remaining
            // bets, total bets and level with pipes, and each remaining count is floored at 0.
            var cls = ClassStats.ClassOf(p); var supTotal = SupplyCharges(p); var betTotal = BetUses(p);
            string payload = Math.Max(0, supTotal - l.supplyUsed) + "|" + supTotal + "|" + SupplyPrice(l)
                + "|" + Math.Max(0, betTotal - l.betsUsed) + "|" + betTotal + "|" + l.level;
            // The signature, keyed by ledger id plus actor number, is the payload hash XORed with
            // the class hash. TickAbilityStates uses the same formula, so a change of class alone
            // also causes a resend.
            _stateSent[LedgerId(p) + "#" + Game.ActorNumber(p)] = payload.GetHashCode() ^ cls.GetHashCode();
            Net.SendNotice(p, Notice.AbilityState, 0, payload);
        }
        private void TickAbilityStates(List<PlayerAvatar> players)
        {
            foreach (var p in players)
            {
                if (p == null) continue;
                var cls = ClassStats.ClassOf(p);
                var l = LedgerFor(p, out var id);
                // Only these three classes get ability-state updates here; any other class is
                // skipped without touching _stateSent.
                if (cls != "quartermaster" && cls != "gambler" && cls != "mimic") continue;
                var supTotal = SupplyCharges(p); var betTotal = BetUses(p);
                var payload = Math.Max(0, supTotal - l.supplyUsed) + "|" + supTotal + "|" + SupplyPrice(l)
                    + "|" + Math.Max(0, betTotal - l.betsUsed) + "|" + betTotal + "|" + l.level;
                // Resends when no signature exists for this ledger-and-actor key or when it
                // differs. A rejoin under a new actor number makes a new key, so that player
                // always gets a fresh send.
                if (!_stateSent.TryGetValue(id + "#" + Game.ActorNumber(p), out var sig) || sig != (payload.GetHashCode() ^ cls.GetHashCode()))
                    SendAbilityState(p, l);
            }
        }
        // Refus : message éventuel + remboursement de l'ability côté client
        private static void Refuse(PlayerAvatar p, string why)
        {
            // An empty reason sends only the refund, which PlaceBet uses when the held item does
            // not match the request.
            if (why != "") Net.SendNotice(p, Notice.Text, 0, why);
            Net.SendNotice(p, Notice.RefundAbility, 0, "");
        }
        // Nom de l'item visé (ItemAttributes.itemName), sinon le nom du GameObject nettoyé
        private static string ItemName(Component c)
        {
            try
            {
                // ItemAttributes is looked up by type name on the component first, then on its
                // parents; if that type cannot be resolved, the parent search looks for a
                // Transform instead.
                Component a = c.GetComponent("ItemAttributes");
                if (a == null) a = c.GetComponentInParent(Type.GetType("ItemAttributes, Assembly-CSharp") ?? typeof(Transform));
                var n = a != null ? Game.Get<string>(a, "itemName", "") : "";
                // When itemName is empty, the nested item object's itemName is tried next.
                if (n == "" && a != null) { var item = Game.Get<object>(a, "item", null); if (item != null) n = Game.Get<string>(item, "itemName", ""); }
                if (n != "") return n;
            }
            catch { }
            // Also reached if any lookup throws. Removes the clone suffix and then the "Item "
            // prefix, so "Item Gun(Clone)" becomes "Gun".
            return c.gameObject.name.Replace("(Clone)", "").Replace("Item ", "").Trim();
        }

        // =================== Quartermaster : Réapprovisionnement =================
        // Charges gratuites persistées dans le ledger ; au-delà, achat en Scrap.
        private void Resupply(PlayerAvatar from, Vector3 pos, float radius, float staminaPct)
        {
            var cfg = Plugin.Cfg;
            bool mimic = ClassStats.ClassOf(from) == "mimic"; // mimic : tout au prorata de la classe imitée
            // A mimic gets only the base restore, without the quartermaster talent, and the whole
            // result is multiplied by CopyScale.
            float scale = mimic ? CopyScale(from) : 1f;
            var led = LedgerFor(from, out var id);
            var supTotal = SupplyCharges(from);
            // Free charges are used first; once supplyUsed reaches SupplyCharges, every further
            // use is bought at SupplyPrice.
            var price = 0; bool priced = led.supplyUsed >= supTotal;
            if (priced)
            {
                price = SupplyPrice(led);
                // A negative price means no more charges can be bought this level; the panel is
                // resent so the client shows the real count.
                if (price < 0) { Refuse(from, "Resupply: no charges left this level"); SendAbilityState(from, led); return; }
                // The 1e-6 tolerance keeps a balance equal to the price from failing on float
                // rounding. The Scrap is only checked here and spent later, once there is
                // something to refill, so a refused use costs nothing.
                if (Scrap.HostBalance(id) + 1e-6 < price) { Refuse(from, "Resupply: out of charges - another costs " + Scrap.Price(price)); SendAbilityState(from, led); return; }
            }
            // Base plus talent, capped at the max, then scaled: base 40, talent 15 and cap 50 give
            // 50; a mimic with scale 0.5 gets min(40, 50) * 0.5 = 20.
            float restore = Mathf.Min(cfg.ResupplyRestorePercent.Value + (mimic ? 0 : Mathf.Max(0f, ClassStats.Get(from, "quartermaster.supply_restore"))), cfg.ResupplyMaxRestorePercent.Value) * scale;
            RefreshScene(); // la caisse vient de tomber : ses batteries d'usine doivent exister
            var recruits = new List<PlayerAvatar>();
            // Recruits are living players within radius of the drop point, compared on squared
            // distance; the caller counts if in range.
            foreach (var vp in Game.Players())
                if (vp != null && Game.IsAlive(vp) && (vp.transform.position - pos).sqrMagnitude <= radius * radius) recruits.Add(vp);
            // d'abord les piles déjà servies ce niveau : "déjà fait", signalé à part du "rien à rendre"
            _supplyTargets.Clear();
            var already = 0;
            foreach (var b in _batteries)
            {
                // Skips unchargeable batteries and those at or above 99.5 percent, which count as
                // full.
                if (b == null || b.isUnchargable || b.batteryLife >= 99.5f) continue;
                bool near = false;
                // A battery qualifies when it is within 3 units of any recruit (9 is 3 squared).
                foreach (var p in recruits) if ((b.transform.position - p.transform.position).sqrMagnitude < 9f) { near = true; break; }
                if (!near) continue;
                // Batteries are recorded in the ledger by their PhotonView id as text, so each is
                // refilled at most once per ledger; the skipped ones are counted to choose the
                // refusal message.
                if (led.supplied.Contains(ViewId(b).ToString())) { already++; continue; }
                _supplyTargets.Add(b);
            }
            // Refusing here happens before any charge is consumed or any Scrap is spent.
            if (_supplyTargets.Count == 0) { Refuse(from, already > 0 ? "Resupply: those items were already resupplied this level" : "Resupply: no drained batteries in reach"); return; }
            if (priced)
            {
                // A price of 0 skips the spend but still counts as a bought charge.
                if (price > 0 && !Scrap.HostTrySpend(id, Game.ActorNumber(from), price)) { Refuse(from, "Resupply: not enough Scrap"); return; }
                led.supplyBought++; // acheté : AJOUTÉ aux gratuits dispo (SupplyCharges)
            }
            else led.supplyUsed++; // consommé
            var lines = new List<string>();
            foreach (var b in _supplyTargets)
            {
                led.supplied.Add(ViewId(b).ToString());
                var was = b.batteryLife;
                // synergie Ammo Crate : les ARMES servies gagnent un bonus de restauration
                float gain = Synergies.Has(from, "ammo_crate") && b.GetComponent<ItemGun>() != null ? restore * (1f + Synergies.V("ammo_crate") / 100f) : restore;
                // Capped at 100, so the reported gain can be smaller: 90 plus 30 is reported as
                // +10.
                var nu = Mathf.Min(100f, was + gain);
                // batterie VIDE : on la réveille d'abord par ChargeBattery
                if (was <= 0.5f) b.ChargeBattery(gameObject, 0.01f);
                // Assigned after the ChargeBattery call, so this direct value is the one that
                // stands.
                b.batteryLife = nu;
                lines.Add(ItemName(b) + " +" + Mathf.RoundToInt(nu - was) + "%");
            }
            // Persists the counter change and the new supplied ids.
            SaveBook.MarkDirty();
            // The stamina buff reaches every recruit, the caller included when in range.
            if (staminaPct > 0f) foreach (var p in recruits) Net.SendAllyBuff(p, new AllyBuff { StaminaPct = staminaPct, Source = "Resupply" });
            // The caller is excluded from the quest count, so resupplying only oneself records
            // nothing.
            var others = 0; foreach (var p in recruits) if (p != from) others++;
            if (others > 0)
                ContractHost.NoteClassEvent(from, "quartermaster", others); // quête : 1 unité par équipier servi
            // The price appears in the popup only when Scrap was actually spent.
            Net.SendNotice(from, Notice.Popup, 0, "Resupplied" + (price > 0 ? " (" + Scrap.Price(price) + ")" : "") + ": " + string.Join(", ", lines));
            SendAbilityState(from, led);
        }

        // =================== Quartermaster : Remise ======================
        // Transfert d'un OBJET tenu vers un équipier : l'objet est relâché puis téléporté
        // juste devant lui.
        private void HandOff(PlayerAvatar from, int viewId, int toActor, float range)
        {
            var obj = HeldBy(from);
            // The view id in the request must match what the host sees the player holding.
            if (obj == null || ViewId(obj) != viewId) { Net.SendNotice(from, Notice.Text, 0, "Hand-off: hold the item first"); return; }
            // Rejects enemies, carts and anything under a player avatar, and requires
            // ItemAttributes or ValuableObject.
            if (obj.GetComponent<EnemyRigidbody>() != null || obj.GetComponent<PhysGrabCart>() != null || obj.GetComponentInParent<PlayerAvatar>() != null || (obj.GetComponent<ItemAttributes>() == null && obj.GetComponent<ValuableObject>() == null)) { Net.SendNotice(from, Notice.Text, 0, "Hand-off: only items and valuables"); return; }
            // garde-fou CÔTÉ HÔTE (un client peut forcer la requête) : portée plafonnée, le LOS aussi
            range = Mathf.Min(range, Mathf.Clamp(ClassStats.Get(from, "quartermaster.handoff"), 0f, 12f));
            PlayerAvatar to = null;
            // Finds the receiver by actor number; if several match, the last one wins.
            foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == toActor) to = p;
            // Squared distance against the capped range; with a talent of 0 the range is 0, so
            // effectively no one qualifies.
            if (to == null || !Game.IsAlive(to) || (to.transform.position - from.transform.position).sqrMagnitude > range * range) { Net.SendNotice(from, Notice.Text, 0, "Hand-off: no teammate in reach"); return; }
            // Line of sight runs from about chest height of the giver to the receiver on the
            // Default layer, ignoring triggers. A hit on anything under a player avatar, such as
            // either player's own collider, does not block.
            Vector3 a = from.transform.position + Vector3.up * 1.4f, b = to.transform.position + Vector3.up * 1.2f;
            if (Physics.Linecast(a, b, out var linkHit, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
                && linkHit.collider != null && linkHit.collider.GetComponentInParent<PlayerAvatar>() == null)
            { Net.SendNotice(from, Notice.Text, 0, "Hand-off: they're out of sight"); return; }
            try
            {
                // Releases the grab first: directly for the host's own player or in single player,
                // otherwise by RPC to the owner of the grabber's view.
                var grabber = from.physGrabber;
                if (grabber != null)
                {
                    if (from == Game.LocalPlayer() || !Game.IsMultiplayer()) grabber.ReleaseObject(viewId, 0.5f);
                    else if (grabber.photonView != null && grabber.photonView.Owner != null)
                        grabber.photonView.RPC("ReleaseObjectRPC", grabber.photonView.Owner, false, 0.5f, viewId);
                }
            }
            catch (Exception e) { Game.WarnOnce("Hand-off release failed: " + e.GetBaseException().Message); }
            // The move starts even when the release threw.
            StartCoroutine(HandOffMove(obj, to));
        }

        private IEnumerator HandOffMove(PhysGrabObject obj, PlayerAvatar to)
        {
            yield return new WaitForSeconds(0.25f); // on laisse le relâchement aboutir avant la téléportation
            // re-vérif après l'attente : l'objet ou le destinataire peut avoir disparu entre-temps
            if (obj == null || to == null) yield break;
            // Target point is 0.8 in front of the receiver and 1.2 up.
            var pos = to.transform.position + to.transform.forward * 0.8f + Vector3.up * 1.2f;
            // Velocity is zeroed after the teleport so momentum left from the release does not
            // carry the item away.
            try { obj.Teleport(pos, obj.transform.rotation); if (obj.rb != null) obj.rb.linearVelocity = Vector3.zero; }
            catch (Exception e) { Game.WarnOnce("Hand-off failed: " + e.GetBaseException().Message); }
        }

        // =================== Gambler : Double or Nothing ===================
        // Pari sur un valuable tenu : multiplicateur appliqué tant qu'il est armé et dans la
        // zone d'extraction ; gagné s'il est extrait, sinon la mise (Scrap) est perdue.
        private void PlaceBet(PlayerAvatar by, int viewId)
        {
            var cfg = Plugin.Cfg;
            var obj = HeldBy(by);
            // A mismatch sends only the refund, with no message.
            if (obj == null || ViewId(obj) != viewId) { Refuse(by, ""); return; }
            var val = obj.GetComponent<ValuableObject>();
            if (val == null) { Refuse(by, "Hold a valuable to bet on it"); return; }
            var led = LedgerFor(by, out var id);
            // One bet per valuable, and one running bet per ledger id.
            foreach (var x in _bets) { if (x.Obj == obj) { Refuse(by, "Already marked"); return; } if (x.Id == id) { Refuse(by, "You already have a bet running"); return; } }
            // Checked after the duplicate checks, so a player with a running bet sees that reason
            // first.
            if (led.betsUsed >= BetUses(by)) { Refuse(by, "Double or Nothing: already used this level"); SendAbilityState(by, led); return; }
            bool mimic = ClassStats.ClassOf(by) == "mimic"; // mimic : gain au prorata de la classe imitée
            // Tg returns 0 for a mimic, so every gambler talent term below drops out.
            float Tg(string stat) => mimic ? 0f : ClassStats.Get(by, "gambler." + stat); // mimic : talents off
            float scale = mimic ? CopyScale(by) : 1f;
            var baseVal = Game.Get<float>(val, "dollarValueCurrent", 0f);
            // uiMax is the config max plus the talent (clamped 0 to 1.5), capped at
            // MaxBetMultiplier and never below uiMin.
            float uiMin = cfg.BetMinMultiplier.Value, uiMax = Mathf.Max(uiMin, Mathf.Min(cfg.BetMaxMultiplier.Value + Mathf.Clamp(Tg("bet_maxmult"), 0f, 1.5f), Plugin.Cfg.MaxBetMultiplier.Value));
            // Scale shrinks only the part above x1: a max of 3 at scale 0.5 becomes 2.
            uiMin = 1f + (uiMin - 1f) * scale; uiMax = 1f + (uiMax - 1f) * scale;
            // synergie Insider Tip : +mult, bornée par la mult dure MaxBetMultiplier
            if (Synergies.Has(by, "insider_tip")) uiMax = Mathf.Min(uiMax + Synergies.V("insider_tip"), Plugin.Cfg.MaxBetMultiplier.Value);
            float insure = Mathf.Clamp(Tg("bet_insure"), 0f, 90f); // assurance de perte + synergie Hedged Bet
            // Hedged Bet cuts the uninsured share: insure 20 and V 50 give 100 - 80 * 0.5 = 60,
            // capped at 90.
            if (Synergies.Has(by, "hedged_bet")) insure = Mathf.Min(90f, 100f - (100f - insure) * (1f - Mathf.Clamp(Synergies.V("hedged_bet"), 0f, 90f) / 100f));
            // Stake is the value in Scrap times BetLossPercent, reduced by insurance. For example,
            // 100 Scrap at 50 percent with 60 insure gives 20. It is then capped at
            // BetLossCapPercent of the balance, floored to whole Scrap and kept at 0 or more.
            double stake = Scrap.FromDollars(baseVal) * cfg.BetLossPercent.Value / 100d * (1d - insure / 100d);
            stake = Math.Min(stake, Scrap.HostBalance(id) * cfg.BetLossCapPercent.Value / 100d);
            stake = Math.Max(0, Math.Floor(stake));
            // The timer is the config seconds scaled by the talent percent (clamped -60 to 100)
            // and held between 20 and 900 s; the lure radius scales the same way, clamped -50 to
            // 200.
            var bet = new Bet { Obj = obj, Val = val, By = by, Id = id, Actor = Game.ActorNumber(by),
                ViewId = viewId, Name = Game.Get<string>(by, "playerName", "The Gambler"),
                Value = baseVal, Start = Time.time, Timer = Mathf.Clamp(cfg.BetTimerSeconds.Value * (1f + Mathf.Clamp(Tg("bet_timer"), -60f, 100f) / 100f), 20f, 900f),
                ArmSeconds = cfg.BetArmSeconds.Value, MinMult = uiMin, MaxMult = uiMax,
                LureRadius = cfg.BetLureRadius.Value * (1f + Mathf.Clamp(Tg("bet_lure"), -50f, 200f) / 100f), Insure = insure,
                ScrapPct = Mathf.Clamp(Tg("bet_scrap"), 0f, 50f), // bonus en scrap au gain
                Guard = Mathf.Clamp(Tg("bet_guard"), 0f, 90f), // protection de valeur de l'objet parié
                Stake = stake,
                LastHp = by.playerHealth != null ? Game.Health(by.playerHealth) : -1, RunKey = RunInfo.Key };
            bet.NextLure = Time.time + 1f; // premier appel tôt pour attirer les monstres
            _bets.Add(bet);
            led.betsUsed++;
            // betStake keeps the amount at risk in the ledger until a settle path clears it.
            led.betStake = stake;
            SaveBook.MarkDirty();
            Net.SendNotice(by, Notice.Text, 0, string.Format("Bet placed on ${0:N0} - {1} at stake. Get it out in {2:0}s!", baseVal, Scrap.Price((int)stake), bet.Timer));
            Net.SendBetState(bet.ViewId, bet.Actor, bet.Mult, bet.Timer, 0, "");
            SendAbilityState(by, led);
        }

        private void TickBets(float now)
        {
            var cfg = Plugin.Cfg;
            // Iterates backwards because the settle calls remove the current bet from _bets.
            for (int i = _bets.Count - 1; i >= 0; i--)
            {
                var b = _bets[i];
                // A missing object or valuable is a loss, so the stake is taken.
                if (b.Obj == null || b.Val == null) { SettleLost(b, "Your marked valuable is gone"); continue; }
                if (b.By == null || !Game.Players().Contains(b.By)) { SettleLost(b, ""); continue; } // porteur déconnecté/retiré : le pari est perdu proprement
                float elapsed = now - b.Start;
                var volumeCheck = Game.Get<object>(b.Val, "roomVolumeCheck", null);
                // InZone is refreshed every tick from the valuable's room volume check, and
                // OnExtracting requires it.
                b.InZone = volumeCheck != null && Game.Get<bool>(volumeCheck, "inExtractionPoint", false);
                // Expiry is checked before any scoring and, unlike a loss, takes no Scrap.
                if (elapsed >= b.Timer) { SettleExpired(b); continue; }
                Vector3 objPos = b.Obj.transform.position;
                // Danger is sampled once per second: +1 if any living enemy is within 10 units
                // (100 is 10 squared), plus health lost divided by 5, so 15 damage adds 3.
                if (now >= b.NextSample)
                {
                    b.NextSample = now + 1f;
                    foreach (var m in Game.LivingEnemies())
                        if ((m.transform.position - objPos).sqrMagnitude <= 100f) { b.Danger++; break; }
                    if (b.By.playerHealth != null)
                    {
                        int hp = Game.Health(b.By.playerHealth);
                        if (b.LastHp >= 0 && hp < b.LastHp) b.Danger += (b.LastHp - hp) / 5f;
                        b.LastHp = hp;
                    }
                }
                // appât périodique des monstres vers l'objet parié
                if (now >= b.NextLure && b.LureRadius > 0f)
                {
                    b.NextLure = now + cfg.BetLureEvery.Value;
                    Investigate(objPos, b.LureRadius);
                    Net.SendFx(Fx.Bet, objPos, 0.8f, 1f);
                }
                // score de risque sur [0,1] : 50% temps passé + dégâts/ennemis près
                b.Risk = Mathf.Clamp01(0.5f * Mathf.Min(elapsed, b.Timer) / b.Timer + b.Danger / Mathf.Max(1f, cfg.BetDangerForMax.Value));
                bool armed = elapsed >= b.ArmSeconds;
                b.Live = b.InZone && armed; // le multiplicateur ne s'applique qu'en zone, après armement
                // Applied is the factor currently baked into the valuable's value. A switch
                // divides out the old factor and multiplies in the new one, so 1000 at x1 becomes
                // 2000 at x2 and returns to 1000 on leaving the zone.
                float wanted = b.Live ? b.Mult : 1f;
                // The 0.01 threshold avoids rewriting the value on tiny multiplier changes.
                if (Mathf.Abs(wanted - b.Applied) > 0.01f)
                {
                    float cur = Game.Get<float>(b.Val, "dollarValueCurrent", 0f);
                    Game.SetValuableValue(b.Val, cur / b.Applied * wanted);
                    b.Applied = wanted;
                }
                // Client state and a log line go out at most once per second; progress is the
                // arming fraction until armed, then 1.
                if (now >= b.NextState)
                {
                    b.NextState = now + 1f;
                    Net.SendBetState(b.ViewId, b.Actor, b.Mult, Mathf.Max(0, b.Timer - elapsed), armed ? 1f : elapsed / Mathf.Max(0.1f, b.ArmSeconds), "");
                    Plugin.Log.LogInfo(string.Format("[bet] {0}: active, {1:0}s left of {2:0}, x{3:0.00} (cap x{4:0.00}, risk {5:0.00}), ",
                        b.Name, Mathf.Max(0, b.Timer - elapsed), b.Timer, b.Mult, b.MaxMult, b.Risk) + (b.InZone ? "in an extraction zone" : "out of the zone") + (b.Live ? ", live on the haul" : "") + ".");
                }
            }
        }

        // Extraction : un pari dont l'objet fait partie du butin extrait est réglé
        public void OnExtracting()
        {
            if (!Host) return;
            for (int i = _bets.Count - 1; i >= 0; i--)
            {
                var b = _bets[i];
                // Only bets whose valuable is in an extraction zone, and found in the round's haul
                // list under either GameObject, are settled here.
                if (b.Obj == null || b.Val == null || !b.InZone) continue;
                var haul = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
                if (haul == null) continue;
                if (!haul.Contains(b.Val.gameObject) && !haul.Contains(b.Obj.gameObject)) continue;
                _bets.RemoveAt(i);
                ClearStake(b); // sortie (gagnée ou pas) = action finie : la mise n'est plus un risque
                // A bet extracted before it went live is void: no Scrap is taken and no win is
                // recorded.
                if (!b.Live) { Net.SendBetState(b.ViewId, b.Actor, 1f, 0, 0, b.Name + "'s bet was void - extracted before it was live"); continue; }
                // This amount already includes the multiplier that TickBets applied.
                var amount = Game.Get<float>(b.Val, "dollarValueCurrent", 0f);
                // Side Bet Scrap is a share of the value at bet time, not of the multiplied value.
                if (b.ScrapPct > 0f && b.By != null) Scrap.HostGrant(b.By, Scrap.FromDollars(b.Value * b.ScrapPct / 100f), "Side Bet");
                Net.SendBetState(b.ViewId, b.Actor, b.Applied, 0, 1, string.Format("{0} won the bet! x{1:0.0} - ${2:N0}", b.Name, b.Applied, amount));
                TeamPlay.HostBest(b.Actor, TeamPlay.Ev.BetWon, amount);
                ContractHost.NoteClassEvent(b.Actor, "gambler", 1f);
            }
        }

        // Timer écoulé = pari manqué : l'objet revient à sa valeur de base, pas de Scrap pris.
        private void SettleExpired(Bet b)
        {
            _bets.Remove(b);
            // The stake is cleared only for a bet from the current run.
            if (b.RunKey == RunInfo.Key) ClearStake(b);
            // Divides out the applied factor to restore the pre-bet value; skipped when the factor
            // is effectively 1.
            if (b.Val != null && b.Applied > 1.001f) { var cur = Game.Get<float>(b.Val, "dollarValueCurrent", 0f); Game.SetValuableValue(b.Val, cur / b.Applied); }
            b.Applied = 1f;
            Plugin.Log.LogInfo(string.Format("[bet] {0}: EXPIRED at 0s (x{1:0.00} reached, {2} the zone) - bonus lost, no Scrap taken.", b.Name, b.Mult, b.InZone ? "in" : "out of"));
            Net.SendBetState(b.ViewId, b.Actor, 1f, 0, 0, b.Name + "'s Double or Nothing expired - the bonus is lost");
        }
        // Le pari est fini = la mise est retirée du ledger du run courant.
        private void ClearStake(Bet b)
        {
            // Bets with an empty id or from another run leave every ledger untouched.
            if (b.Id == "" || b.RunKey != RunInfo.Key) return;
            // Temporary run keys have no saved ledger, so the in-memory ledger keyed by run key
            // and id is used.
            var l = RunStore.IsTempKey(RunInfo.Key) ? null : SaveBook.Ledger(RunInfo.Key, b.Id, "");
            if (l == null) _memLedgers.TryGetValue(RunInfo.Key + "|" + b.Id, out l);
            if (l != null) { l.betStake = 0; SaveBook.MarkDirty(); }
        }

        private void SettleLost(Bet b, string why)
        {
            _bets.Remove(b);
            if (b.RunKey != RunInfo.Key) { Net.SendBetState(b.ViewId, b.Actor, 0, 0, 0, b.Name + "'s bet was lost"); return; } // run déjà close : rien à ramener
            ClearStake(b);
            if (b.Val != null && b.Applied > 1.001f) { var cur = Game.Get<float>(b.Val, "dollarValueCurrent", 0f); Game.SetValuableValue(b.Val, cur / b.Applied); } // retour arrière : FACTEUR inverse
            // Only a loss within the current run takes the stake, and only a positive one.
            if (b.Stake > 0) TakeScrap(b.Id, b.Actor, b.Stake, "Lost bet");
            var text = (why != "" ? why + ". " : "") + b.Name + " lost the bet" + (b.Stake > 0 ? " (-" + Scrap.Price((int)b.Stake) + ")" : "");
            Net.SendBetState(b.ViewId, b.Actor, 0, 0, 0, text);
        }

        public void OnValuableDestroyed(PhysGrabObject obj)
        {
            if (!Host || obj == null) return;
            // Policy handling runs before the bets on this object are settled.
            PolicyOnDestroyed(obj);
            // Backwards because SettleLost removes entries.
            for (int i = _bets.Count - 1; i >= 0; i--)
                if (_bets[i].Obj == obj) SettleLost(_bets[i], "The marked valuable broke");
            var v = obj.GetComponent<ValuableObject>();
            // assurance : valuable brisé EN caisse = indemnité au Cartwright proche (en scrap)
            var det = Game.Get<Component>(obj, "impactDetector", null);
            // Applies only when the impact detector reports the item in a cart. Each cartwright
            // within 8 units (64 is 8 squared) gets 0 to 50 percent of the original dollar value,
            // converted to Scrap.
            if (v != null && det != null && Game.Get<bool>(det, "inCart", false))
                foreach (var p in Game.Players())
                    if (p != null && ClassStats.ClassOf(p) == "cartwright" && (p.transform.position - obj.transform.position).sqrMagnitude <= 64f)
                    { var pc = Mathf.Clamp(ClassStats.Get(p, "cartwright.insurance"), 0f, 50f); if (pc > 0f) Scrap.HostGrant(p, Scrap.FromDollars(Game.Get<float>(v, "dollarValueOriginal", 0f) * pc / 100f), "Insurance"); }
        }

        public float ValueLossFactor(Component detector)
        {
            // 1 means normal loss. Each protection multiplies in (1 - pct/100), so 50 and 20
            // percent give 0.5 * 0.8 = 0.4.
            if (detector == null) return 1f;
            var o = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (o == null) return 1f;
            float loss = 1f;
            float guard = CartGuard(o);
            if (guard > 0f) loss *= 1f - guard / 100f;
            // Physicien : les mains qui le portent
            if (o.playerGrabbing != null) foreach (var g in o.playerGrabbing)
            {
                var hp = g != null ? g.playerAvatar : null;
                if (hp != null && ClassStats.ClassOf(hp) == "physicist") loss *= 1f - Mathf.Clamp(ClassStats.Get(hp, "physicist.held_guard"), 0f, 90f) / 100f;
            }
            foreach (var f in _floats) if (f.Obj == o) loss *= 1f - f.Guard / 100f;
            foreach (var b in _bets) if (b.Obj == o) loss *= 1f - b.Guard / 100f;
            // zone sûre : plus l'effet est fort, moins l'objet perd de valeur
            Vector3 px = o.transform.position; float zoneProtect = 0f;
            // Only the strongest covering zone counts; overlapping zones do not add up.
            foreach (var z in _zones) if ((z.Pos - px).sqrMagnitude <= z.Radius * z.Radius) zoneProtect = Mathf.Max(zoneProtect, z.Loot);
            loss *= 1f - zoneProtect / 100f;
            loss *= PerkLossFactor(o);
            loss *= GearLossFactor(o);
            // The third-wave factor comes last, and the result is clamped to 0 to 1.5, so the loss
            // can rise above normal.
            return Mathf.Clamp(loss * ThirdWaveLossFactor(detector), 0f, 1.5f);
        }
        public static int ViewId(Component c)
        {
            // Returns 0 when there is no component or no PhotonView on it or its parents; callers
            // compare ids against this.
            if (c == null) return 0;
            var p = c.GetComponent<PhotonView>() ?? c.GetComponentInParent<PhotonView>();
            return p != null ? p.ViewID : 0;
        }
        // Attire les monstres vers une position
        public static void Investigate(Vector3 pos, float radius)
        {
            if (radius <= 0f) return;
            // BypassStealth is on only for this call and is reset in finally, even if the call
            // throws.
            HostDirector.BypassStealth = true;
            try { EnemyDirector.instance?.SetInvestigate(pos, radius, false); }
            catch (Exception e) { Game.WarnOnce("Monster lure failed: " + e.GetBaseException().Message); }
            finally { HostDirector.BypassStealth = false; }
        }
        // Grab/throw de classe, appliqués aux joueurs distants sur l'hôte
        public void ApplyGrabThrow(int actor)
        {
            if (!Host) return;
            var e = ClassStats.Of(actor); if (e == null) return;
            foreach (var p in Game.Players())
            {
                // Skips the host's own player; only remote avatars with this actor number change.
                if (p == null || Game.ActorNumber(p) != actor || p == Game.LocalPlayer() || p.physGrabber == null) continue;
                // A grab of 0 or less, or a NaN throw, leaves the current value untouched.
                if (e.Grab > 0f) p.physGrabber.grabStrength = e.Grab;
                if (!float.IsNaN(e.Throw)) p.physGrabber.throwStrength = e.Throw;
            }
        }

        // Santé de l'équipe : envoyée à chaque changement (au plus 4 fois/s), sinon rafraîchie toutes les 2 s
        void TickTeamHealth(List<PlayerAvatar> players, float now)
        {
            // Runs at most every 0.25 s.
            if (now < _teamHealthNext) return;
            _teamHealthNext = now + 0.25f;
            int n = 0; foreach (var p in players) if (p != null) n++;
            int[] actor = new int[n], hp = new int[n], max = new int[n], down = new int[n];
            // sig is a rolling hash with multiplier 31 over actor, hp, max and down for each
            // player, wrapping under unchecked.
            int i = 0, sig = 17;
            foreach (var p in players)
            {
                if (p == null) continue;
                actor[i] = Game.ActorNumber(p);
                var h = p.playerHealth;
                hp[i] = h != null ? Game.Health(h) : 0;
                // A player without a health component reports 0 of 100.
                max[i] = h != null ? Game.MaxHealth(h) : 100;
                down[i] = Game.IsAlive(p) ? 0 : 1;
                sig = unchecked(sig * 31 + actor[i]); sig = unchecked(sig * 31 + hp[i]); sig = unchecked(sig * 31 + max[i]); sig = unchecked(sig * 31 + down[i]);
                i++;
            }
            // Sends when the hash changed or when the 2 s full-refresh time has passed.
            if (sig == _teamHealthSig && now < _teamHealthFull) return;
            _teamHealthSig = sig; _teamHealthFull = now + 2f;
            Net.SendTeamHealth(actor, hp, max, down);
        }
        // Départ d'un joueur : on purge les caches par acteur
        public void OnPlayerLeft(int actor)
        {
            Research.OnPlayerLeft(actor);
            // Clears the held-item, last-cart and follow-off entries for this actor.
            _held.Remove(actor); _lastCart.Remove(actor); _followOff.Remove(actor);
            ThirdWavePlayerLeft(actor);
        }

        /// <summary>
        /// volumeType as text, or empty when absent.
        /// </summary>
        static string SizeOf(ValuableObject v) => Game.Get<object>(v, "volumeType", null)?.ToString() ?? "";
        static bool SmallOrMedium(string size) => size == "Tiny" || size == "Small" || size == "Medium";
        private static PlayerAvatar PlayerOf(int actor)
        {
            // First match by actor number, or null.
            foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == actor) return p;
            return null;
        }
    }
}
