/*
 * Handles a host-run gear trade between two players and the client-side research features: gear
 * procs checked each frame, additions to the shop restock, and the shop and HUD drawing.
 * HostTradeRequest runs only on the master and keeps at most one open trade in _trade. Once the
 * receiver accepts with an item of their own, it swaps the two items between the players' saves.
 * TickResearchE runs every frame and splits its work into 0.1s, 0.5s and 1s passes, which share
 * the _resE fields. Econ normalizes the run's economy record the first time it sees each run save,
 * and the restock, the slow tick, the shop panel and the free-lock members all go through it.
 * ResearchRestockE rolls next visit's featured deal and remembered prototype, and
 * DrawShopResearchE later reads both.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // Each request: one guard, one operation (an offer, an accept, a cancel; the receiver
        // cancelling is a decline).

        internal static void HostTradeRequest(int actor, int op, int a, string s)
        {
            // Only the master mutates saves, so a call on any other client does nothing.
            if (!Game.IsMaster()) return;
            HostTradeTick();                                   // expired offers are dropped here
            string name = ClassClaims.NameOf(actor);
            // Op 0 makes an offer, op 1 accepts it, and any other op value is treated as a cancel
            // or decline.
            switch (op)
            {
                case 0:                                        // OFFER: a = receiver, s = offered item uid
                    {
                        // The checks run in order and the first failure supplies the message, with
                        // an empty string meaning every check passed. Only one trade can be open
                        // lobby-wide, so a second offer is refused while _trade is set. Offering
                        // to yourself, or to an actor with no player, reads as an absent teammate.
                        string err = !Research.On ? "research is off in this lobby"
                            : Game.InLevel() ? "trades happen in the shop"
                            : _trade != null ? "another trade is open right now (try again in a moment)"
                            : (a == actor || ContractHost.PlayerOf(a) == null) ? "that teammate isn't here"
                            : "";
                        // The saves are looked up only after the basic checks pass, so a failed
                        // check never touches them.
                        var actorSave = err == "" ? HostRunOf(actor) : null;
                        var partner = err == "" ? HostRunOf(a) : null;
                        if (err == "" && (actorSave == null || partner == null))  // no snapshot from an actor
                            err = "the host can't see the gear yet (try again in a moment)";
                        var item = actorSave?.FindItem(s);             // the offerer's save is the source of truth
                        // A uid that isn't in the offerer's save leaves item null; TradeBlock
                        // still runs on it, and the null check below supplies the fallback message
                        // if TradeBlock returns empty.
                        if (err == "" && actorSave != null) err = TradeBlock(actorSave, item);
                        if (err != "" || item == null)
                        {
                            TellTrade(actor, 0, 4, a, "", "", "", err != "" ? err : "that item can't be traded");
                            return;
                        }
                        // The pre-incremented _tradeSeq gives each offer a new id, which accept
                        // and cancel must quote back. The deadline uses unscaledTime so time
                        // scaling can't stretch it.
                        var offer = new GearTrade { Id = ++_tradeSeq, From = actor, To = a,
                            FromUid = item.uid, FromName = name, ToName = ClassClaims.NameOf(a),
                            Until = UnityEngine.Time.unscaledTime + TradeSeconds };
                        _trade = offer;
                        // Both sides get the same serialized item. The receiver's message carries
                        // the offerer's actor and name, and the offerer's carries the receiver's.
                        string json = Json.Serialize(item, false);
                        TellTrade(a, offer.Id, 1, actor, offer.FromName, json, "", "");
                        TellTrade(actor, offer.Id, 2, a, offer.ToName, json, "", "");
                        Plugin.Log.LogInfo($"[trade] {offer.FromName} offers {item.name} to {offer.ToName} (trade {offer.Id}).");
                        break;
                    }

                case 1:                                        // ACCEPT: a = trade id, s = receiver's item uid
                    {
                        var offer = _trade;
                        // Only the named receiver can accept, and only for the open trade's id. A
                        // stale or foreign accept gets an error reply and leaves the trade open.
                        if (offer == null || offer.Id != a || actor != offer.To)
                        { TellTrade(actor, a, 4, 0, "", "", "", "that trade is no longer open"); return; }
                        // A level starting between offer and accept cancels the trade instead of
                        // completing it.
                        if (Game.InLevel()) { CancelTrade(offer, "a level started"); return; }
                        var giverSave = HostRunOf(offer.From);
                        var receiverSave = HostRunOf(offer.To);
                        if (giverSave == null || receiverSave == null)     // both saves must be visible to the host
                        { CancelTrade(offer, "the host can't see the gear"); return; }
                        var given = giverSave.FindItem(offer.FromUid);
                        var back = receiverSave.FindItem(s);
                        // The giver's item is checked first. If it is blocked, the receiver's item
                        // is not checked, and the prefix tells the players which side blocked the
                        // trade.
                        string why = TradeBlock(giverSave, given);
                        if (why != "") why = "the offered item: " + why;
                        else { why = TradeBlock(receiverSave, back); if (why != "") why = "your item: " + why; }
                        if (why != "" || given == null || back == null)
                        { CancelTrade(offer, why != "" ? why : "an item is missing"); return; }
                        // Both clones are made before either original is removed, so each copy
                        // comes from a save that still holds the item.
                        var gave = CloneTradeGear(given);          // the receiver's copy comes from the giver's own save
                        var got = CloneTradeGear(back);            // and the giver's copy from the receiver's save
                        giverSave.inventory.Remove(given);
                        // Each removed original's uid goes into that save's salvaged list, at most
                        // once, before the incoming clone is added.
                        if (!giverSave.salvaged.Contains(given.uid)) giverSave.salvaged.Add(given.uid);
                        giverSave.inventory.Add(got);
                        receiverSave.inventory.Remove(back);
                        if (!receiverSave.salvaged.Contains(back.uid)) receiverSave.salvaged.Add(back.uid);
                        receiverSave.inventory.Add(gave);
                        // The trade is cleared only after both swaps are done; every earlier
                        // return goes through CancelTrade instead.
                        _trade = null;
                        // The save book is marked dirty only when at least one party is not a
                        // local actor.
                        if (!IsLocalActor(offer.From) || !IsLocalActor(offer.To)) SaveBook.MarkDirty();
                        Plugin.Log.LogInfo($"[trade] {offer.FromName} gave {given.name}, {offer.ToName} gave {back.name} (trade {offer.Id}).");
                        // Each party gets the item they received plus the uid of the item they
                        // gave up.
                        TellTrade(offer.From, offer.Id, 3, offer.To, offer.ToName, Json.Serialize(got, false), given.uid, "");
                        TellTrade(offer.To, offer.Id, 3, offer.From, offer.FromName, Json.Serialize(gave, false), back.uid, "");
                        break;
                    }

                default:                                       // CANCEL (either party; a = trade id)
                    {
                        var offer = _trade;
                        // Unlike a bad accept, a cancel for a stale id, or from someone outside
                        // the trade, is dropped without a reply.
                        if (offer == null || offer.Id != a || (actor != offer.From && actor != offer.To)) return;
                        CancelTrade(offer, actor == offer.From
                            ? name + " cancelled the offer" : name + " declined");
                        break;
                    }
            }
        }
        // ---------------- Research: shop stations, the frame ticks, decoys/flashes, spotter ----------------

        private ResearchEconSave Econ(RunSave run)
        {
            // A run with no economy record gets an empty one attached, so the result is never
            // null.
            var e = run.econ ?? (run.econ = new ResearchEconSave());
            // Normalization runs once per run object. _resEEconFor remembers the last run it was
            // done for, so a different save object triggers it again, but the same object does
            // not.
            if (!ReferenceEquals(_resEEconFor, run))
            {
                _resEEconFor = run;
                e.pawned ??= new List<PawnTicket>();
                e.pawned.RemoveAll(t => t == null || t.item == null);   // a ticket with no item can't be sold later
                e.futures ??= new List<FuturesOrder>();
                e.futures.RemoveAll(f => f == null);
                // A null ticket uid becomes empty. Each remembered item then goes through ResolveE
                // so its effects are resolved before use.
                foreach (var t in e.pawned) { t.uid ??= ""; ResolveE(t.item); }
                if (e.nextFeatured != null) ResolveE(e.nextFeatured);
                if (e.proto != null) ResolveE(e.proto);
            }
            return e;
        }

        private static void ResolveE(GearItem g)
        {
            // Null strings and arrays become empty so later code can read them without null
            // checks. Both effect lists are then resolved under the label "gear " plus the item
            // name.
            g.modules ??= Array.Empty<string>(); g.behavior ??= ""; g.unique ??= ""; g.set ??= ""; g.name ??= ""; g.slot ??= "";
            g.cursed ??= ""; g.starter ??= "";
            ClassDatabase.ResolveAll("gear " + g.name, g.effects ?? (g.effects = Array.Empty<EffectDef>()));
            ClassDatabase.ResolveAll("gear " + g.name, g.hidden ?? (g.hidden = Array.Empty<EffectDef>()));
        }

        private static GearItem CopyE(GearItem g)
        {
            // On top of CloneGear, the copy takes the source's cursed, cursedLines and starter
            // values.
            var copy = CloneGear(g);
            copy.cursed = g.cursed;                  // the bought copy must carry the marks,
            copy.cursedLines = g.cursedLines;        // and equipping rebuilds scaled effects from these
            copy.starter = g.starter;
            return copy;
        }
        // ---------------- Frame work ----------------

        private void TickResearchE(PlayerAvatar local)
        {
            // The gun bench ticks every frame, before the 0.1s throttle below.
            GunBench.Tick();
            float now = Time.time;
            // Everything after this runs at most once per 0.1s of scaled time.
            if (now < _resEFast) return;
            _resEFast = now + 0.1f;
            // The economy pass runs once per unscaled second and sits before the in-level check,
            // so futures are also delivered outside levels.
            if (Time.unscaledTime >= _resESlow) { _resESlow = Time.unscaledTime + 1f; TickEconSlowE(); }   // futures + the lobby's prototype
            // Out of a level, while loading or when dead, the held object and spotter text are
            // cleared so they don't carry over.
            if (local == null || !Game.InLevel() || Game.IsLoading() || !Game.IsAlive(local))
            { _resEHeld = null; _resESpotText = ""; return; }

            // ---- per-level reset ----
            int level = RunInfo.LevelIndex;
            // A change of level index re-arms the once-per-level triggers and restarts the
            // cooldown clocks. The Capacitor's first refund comes its interval after level start:
            // a stat of 2 clamps to 30s, and a stat of 60 gives 60s.
            if (_resELevel != level)
            {
                _resELevel = level;
                _resESmoke = _resEDecoy = _resEFlash = _resESecondWind = false;
                _resEStill = _resESprint = 0f;
                _resEStaticAt = _resEMedicAt = now;
                _resECapAt = now + Mathf.Clamp(GearStat("gear.proto_capacitor"), 30f, 300f);
                _resELastPos = local.transform.position;
            }

            // ---- Tether: release on drop; Hasty: boost on grabbing a valuable ----
            var grabber = PhysGrabber.instance;
            // An object counts as held only while the grabber's grabbed flag is true.
            var held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
            // This block runs only when the held object changes, so grabbing and releasing are
            // each handled once.
            if (held != _resEHeld)
            {
                // Released: a tethered target is let go
                if (_resEHeld != null && held == null && GearStat("gear.tether") > 0f)
                {
                    // A view id of 0 means there is no network id to send, so no release action
                    // goes out.
                    int viewId = ClassHost.ViewId(_resEHeld);
                    if (viewId != 0) Net.SendClassAction(ClassHost.Act.ResE1, _resEHeld.transform.position, Array.Empty<float>(), viewId);
                }
                float hasty = Mathf.Clamp(GearStat("gear.hasty"), 0f, 25f);
                // The valuable check also looks at parents, so grabbing a child collider of a
                // valuable counts. The boost lasts 3s and has a 3s cooldown.
                if (held != null && hasty > 0f && now >= _resEHastyAt && (held.GetComponent<ValuableObject>() != null || held.GetComponentInParent<ValuableObject>() != null))
                {
                    _resEHastyAt = now + 3f;
                    AddSelfDyn(Stat.MoveSpeed, hasty, 3f);
                    AddSelfDyn(Stat.SprintSpeed, hasty, 3f);
                }
                _resEHeld = held;
            }

            // ---- Prototype Surge: the first sprint start of each 20s window ----
            var pc = PlayerController.instance;
            bool sprinting = pc != null && Game.Get<bool>(pc, "sprinting", false);
            float surge = Mathf.Clamp(GearStat("gear.proto_surge"), 0f, 40f);
            // Only the start of a sprint triggers the surge, because _resEWasSprint holds the
            // previous pass. A surge at t=5 makes the next one possible from t=25.
            if (sprinting && !_resEWasSprint && surge > 0f && now >= _resESurgeAt)
            {
                _resESurgeAt = now + 20f;
                AddSelfDyn(Stat.SprintSpeed, surge, 3f);
                Toast("Surge!", new Color(0.6f, 0.9f, 1f), 3f);
            }
            _resEWasSprint = sprinting;

            // ---- Item Spotter: what the center reticle is on, every 200ms, own client ----
            if (now >= _resESpot)
            {
                // With the spotter stat at zero the text is cleared, so the HUD stops drawing it.
                _resESpot = now + 0.2f;
                _resESpotText = GearStat("gear.spotter") > 0f ? SpotE() : "";
            }

            // The remaining checks run every 0.5s and depend on that step size.
            if (now < _resEHalf) return;
            _resEHalf = now + 0.5f;
            TickArsenalHalfE(local, now, sprinting, pc);
        }

        private string SpotE()
        {
            var cam = Camera.main;
            if (cam == null) return "";
            var t = cam.transform;
            // The ray starts 0.3m ahead of the camera, reaches 12m, hits every layer and ignores
            // triggers.
            if (!Physics.Raycast(t.position + t.forward * 0.3f, t.forward, out var hit, 12f, ~0, QueryTriggerInteraction.Ignore) || hit.collider == null)
                return "";
            var v = hit.collider.GetComponentInParent<ValuableObject>();
            if (v == null) return "";
            float value = Game.Get<float>(v, "dollarValueCurrent", 0f);
            if (value <= 0f) return "";                 // spent/broken haul reads as nothing
            // N0 adds group separators and rounds to whole dollars, so 1234.6 shows as "$1,235".
            return "$" + value.ToString("N0");
        }
        // ---- the 0.5s half: momentum/stillness, low-health triggers, enemy-range triggers, Capacitor ----
        private void TickArsenalHalfE(PlayerAvatar local, float now, bool sprinting, PlayerController pc)
        {
            Vector3 pos = local.transform.position;
            // Each pass adds 0.5s to the still timer when the player moved less than 0.1m, and any
            // larger move resets it. A value of 1.5 therefore means three quiet passes.
            if ((pos - _resELastPos).sqrMagnitude < 0.01f) _resEStill += 0.5f; else _resEStill = 0f;
            _resELastPos = pos;
            // The sprint timer adds up the same way and drops to zero as soon as sprinting stops.
            _resESprint = sprinting ? _resESprint + 0.5f : 0f;

            float steady = Mathf.Clamp(GearStat("gear.steady"), 0f, 30f);
            // The buff lasts 0.5s and is renewed each pass, so it ends about one pass after the
            // player moves.
            if (steady > 0f && _resEStill >= 1.5f) AddSelfDyn(Stat.DamageTaken, -steady, 0.5f);
            float momentum = Mathf.Clamp(GearStat("gear.momentum"), 0f, 25f);
            if (momentum > 0f && _resESprint >= 3f) AddSelfDyn(Stat.SprintSpeed, momentum, 0.5f);

            var hp = local.playerHealth;
            bool alive = hp != null;
            // Max health is floored at 1, so the percentage thresholds below stay meaningful.
            int health = alive ? Game.Health(hp) : 0, maxHealth = alive ? Mathf.Max(1, Game.MaxHealth(hp)) : 1;

            if (alive)
            {
                float wind = Mathf.Clamp(GearStat("gear.second_wind"), 0f, 100f);
                // Second Wind fires once per level, below 35% health. It restores wind percent of
                // the starting energy, capped at the start: start 40, current 10 and wind 25 give
                // min(40, 20) = 20.
                if (wind > 0f && !_resESecondWind && health < maxHealth * 0.35f && pc != null)
                {
                    _resESecondWind = true;
                    float start = Game.Get<float>(pc, "EnergyStart", 0f);
                    float cur = Game.Get<float>(pc, "EnergyCurrent", 0f);
                    Game.Set(pc, "EnergyCurrent", Mathf.Min(start, cur + start * wind / 100f));
                    Toast("Second Wind", new Color(0.6f, 0.9f, 1f), 3f);
                }
                // The smoke canister fires once per level, the first time health drops below half.
                if (GearStat("shop.smoke") > 0f && !_resESmoke && health < maxHealth * 0.5f)
                { _resESmoke = true; Net.SendClassAction(ClassHost.Act.ResE2, pos, new float[] { Research.EKindSmoke }, 0); Toast("Smoke Canister!", new Color(0.8f, 0.8f, 0.85f), 3f); }

                float procBulwark = Mathf.Clamp(GearStat("gear.proto_bulwark"), 0f, 40f);
                // Bulwark has no once-per-level flag and is renewed every pass while health stays
                // under 30%.
                if (procBulwark > 0f && health < maxHealth * 0.3f) AddSelfDyn(Stat.DamageTaken, -procBulwark, 0.5f);
                float mender = Mathf.Clamp(GearStat("gear.proto_mender"), 0f, 5f);
                // After 3s still, each pass heals round(mender/2), at least 1. Mender 5 rounds
                // half to even and gives 2, and mender 1 gives 0, raised to 1.
                if (mender > 0f && _resEStill >= 3f && health < maxHealth && !Difficulty.IronBodies)
                    Game.HealSelf(hp, Mathf.Max(1, Mathf.RoundToInt(mender / 2f)), false);
            }

            bool wantDecoy = GearStat("shop.decoy") > 0f && !_resEDecoy;
            bool wantFlash = GearStat("shop.flash") > 0f && !_resEFlash;
            float staticCore = Mathf.Clamp(GearStat("gear.proto_static"), 0f, 3f);
            bool wantStatic = staticCore > 0f && now >= _resEStaticAt;
            // The nearest-enemy distance is only worked out when some trigger could fire. It is
            // kept squared, so 36, 9 and 16 mean 6m, 3m and 4m.
            if (wantDecoy || wantFlash || wantStatic)
            {
                float nearSqr = float.MaxValue;
                foreach (var e in Game.LivingEnemies())
                {
                    float d = (e.transform.position - pos).sqrMagnitude;
                    if (d < nearSqr) nearSqr = d;
                }
                if (wantDecoy && nearSqr <= 36f)            // 6m: one throw per level
                {
                    _resEDecoy = true;
                    var cam = Camera.main;
                    var fwd = cam != null ? cam.transform.forward : local.transform.forward;
                    // The decoy lands 10m ahead on the horizontal plane. When the flattened camera
                    // direction is almost zero, as when looking straight up or down, the avatar's
                    // forward is used instead.
                    fwd.y = 0f;                              // flat in front
                    if (fwd.sqrMagnitude < 0.01f) fwd = local.transform.forward;
                    Net.SendClassAction(ClassHost.Act.ResE2, pos + fwd.normalized * 10f, new float[] { Research.EKindPing }, 0);
                    Toast("Decoy Whistle thrown", new Color(0.8f, 0.85f, 1f), 3f);
                }
                if (wantFlash && nearSqr <= 9f)             // 3m
                {
                    _resEFlash = true;
                    Net.SendClassAction(ClassHost.Act.ResE2, pos, new float[] { Research.EKindFlash }, 0);
                    Toast("Flash Charge!", new Color(1f, 1f, 0.8f), 3f);
                }
                if (wantStatic && nearSqr <= 16f)           // 4m, on a cooldown
                {
                    // Static Field has a 4m radius with the clamped core value as its strength,
                    // then a 20s cooldown.
                    _resEStaticAt = now + 20f;
                    Net.SendEnemyEffect(pos, 4f, 0, staticCore, 0f, 0f);
                    Toast("Static Field", new Color(0.6f, 0.9f, 1f), 3f);
                }
            }

            float badge = Mathf.Clamp(GearStat("gear.proto_medic"), 0f, 3f);
            if (badge > 0f && now >= _resEMedicAt && !Difficulty.IronBodies)
            {
                // Every 4s, each living teammate within 8m and below max health is healed by the
                // rounded badge value. This is skipped under IronBodies.
                _resEMedicAt = now + 4f;
                foreach (var mate in Game.Players())
                {
                    if (mate == null || mate == local || !Game.IsAlive(mate) || mate.playerHealth == null) continue;
                    if ((mate.transform.position - pos).sqrMagnitude > 64f) continue;   // 8m of you
                    if (Game.Health(mate.playerHealth) < Game.MaxHealth(mate.playerHealth))
                        Game.HealOther(mate.playerHealth, Mathf.RoundToInt(badge), false, false);
                }
            }

            float capacitor = Mathf.Clamp(GearStat("gear.proto_capacitor"), 0f, 3f);
            if (capacitor > 0f && now >= _resECapAt)
            {
                // The timer rearms even when no charge is refunded, so a full charge bar wastes
                // that cycle.
                _resECapAt = now + Mathf.Clamp(GearStat("gear.proto_capacitor"), 30f, 300f);
                if (Current != null && _charges < MaxCharges) { RefundCharge(); Toast("Capacitor: +1 ability charge", new Color(1f, 0.74f, 0.22f), 3f); }
            }

        }

        // ---- 1s: futures delivery + the lobby's prototype ----
        private void TickEconSlowE()
        {
            var run = _store.Data;
            var e = Econ(run);
            // Futures are delivered only when the run's sequence is positive and nothing is
            // loading.
            if (e.futures.Count > 0 && RunShape.Cur.Seq > 0 && !Game.IsLoading())
            {
                var rng = new System.Random();
                // The loop walks backwards so RemoveAt doesn't skip the next order.
                for (int i = e.futures.Count - 1; i >= 0; i--)
                {
                    var order = e.futures[i];
                    // An order with at 2 waits until Milestones reaches 3.
                    if (RunShape.Cur.Milestones <= order.at) continue;                  // stay pending until one more level ends
                    e.futures.RemoveAt(i);
                    // A new unseeded Random is made each pass, and the stored rarity is clamped to
                    // the valid range before rolling.
                    GearItem item = Gear.RollExact(rng, Mathf.Clamp(order.rarity, 0, Gear.MaxRarity), null, false);
                    item.freeValue = 0;                                                 // paid for: inventory caps apply
                    // scrapIn records the price paid, floored at zero.
                    item.scrapIn = Mathf.Max(0, order.paid);
                    GiveGear(item, "Futures crate");
                    _store.MarkDirty();
                }
            }
            // protoBought latches once a prototype turns up in the inventory or as a sold shop
            // entry, and it is never cleared here.
            if (!e.protoBought && e.proto != null
                && (run.inventory.Exists(g => ResearchEcon.IsProto(g))
                    || run.shopStock.Exists(s => s.sold && ResearchEcon.IsProto(s.item))))
            { e.protoBought = true; _store.MarkDirty(); }                               // once bought, the lobby prototype is not offered again
        }

        // ---- drawing and the copy ----

        private void DrawResearchHudE(float vw, float vh)
        {
            // Drawing happens only on Repaint events and only inside a level.
            if (Event.current.type != EventType.Repaint || !Game.InLevel()) return;
            if (_resESpotText != "")
            {
                float w = 240f, h = LineH(_bodyCenterB) + 2f;
                // The spotter value is centred horizontally, 28 units below the middle of the
                // screen.
                ShadowLabel(new Rect(vw / 2f - w / 2f, vh / 2f + 28f, w, h), _resESpotText, _bodyCenterB, new Color(1f, 0.85f, 0.35f), 2f);
            }
            if (_resETracer.Count == 0) return;
            var cam = Camera.main;
            if (cam == null) return;
            // The UI scale is floored at 0.01 so the divisions below can't blow up.
            float now = Time.time, scale = Mathf.Max(0.01f, _lastUiScale), lh = LineH(_smallCenter) + 2f;
            foreach (var e in Game.LivingEnemies())
            {
                // Only enemies with a mark that hasn't expired are drawn.
                if (e == null || !_resETracer.TryGetValue(Elites.ViewId(e), out float deadline) || now > deadline) continue;
                var s = Game.ToScreen(cam, BossCenter(e));
                // A non-positive depth means the point is behind the camera.
                if (s.z <= 0f) continue;
                // Screen coordinates start at the bottom left, while GUI ones start at the top
                // left and are divided by the UI scale.
                float sx = s.x / scale, sy = (Screen.height - s.y) / scale;
                if (sx < 0f || sx > vw || sy < 0f || sy > vh) continue;
                // The box shrinks with distance: depth 10 gives 70, clamped to between 26 and 110.
                float size = Mathf.Clamp(700f / Mathf.Max(1f, s.z), 26f, 110f);
                Border(new Rect(sx - size / 2f, sy - size / 2f, size, size), TracerCol, 2f);
                ShadowLabel(new Rect(sx - 70f, sy - size / 2f - lh, 140f, lh), "MARKED", _smallCenter, TracerCol, 2f);
            }
        }

        // A level started: clear the marks, the held object and the spotter text
        private void ResearchLevelStartClientE() { _resETracer.Clear(); _resEHeld = null; _resESpotText = ""; }

        // A host-sent mark on an enemy; expired entries are swept once the map passes 32
        public void OnTracerE(int viewId, float seconds)
        {
            // A view id of 0 can't name an enemy, so it is ignored.
            if (viewId == 0) return;
            float now = Time.time;
            // Expired marks are only swept once there are more than 32, so live marks can push the
            // count past 32.
            if (_resETracer.Count > 32)
            {
                var dead = new List<int>();
                foreach (var kv in _resETracer) if (kv.Value < now) dead.Add(kv.Key);
                foreach (var id in dead) _resETracer.Remove(id);
            }
            // A repeat mark replaces the deadline, and the duration is clamped to between 0.5s and
            // 6s.
            _resETracer[viewId] = now + Mathf.Clamp(seconds, 0.5f, 6f);
        }
        private void ResearchRestockE(RunSave run, List<ShopEntry> prev, System.Random rng, int tier, float luck)
        {
            // With research off the stock is left as rolled and nothing is saved here.
            if (!Research.On) return;
            var e = Econ(run);
            // Every owned item goes through NoteUniqueFoundE, which records new Uniques on the
            // account.
            foreach (var g in run.inventory) NoteUniqueFoundE(g);       // Uniques already owned count too
            if (Research.Has("price_board"))
            {
                if (e.nextFeatured != null)             // this visit's deal is never free: it's what was announced
                {
                    var f = e.nextFeatured;
                    ResolveE(f);
                    f.freeValue = 0;
                    string key = ShopX.StockKey(f, e.nextDiscount, "");
                    var entry = new ShopEntry { kind = "gear", item = f, key = key, price = ShopX.BasePrice(key), featured = true };
                    // An entry marked featured that isn't in prev is this roll's featured entry
                    // and gets replaced in place. If there is none, the announced deal goes to the
                    // front.
                    int at = run.shopStock.FindIndex(s => s.featured && !prev.Contains(s));   // replace this roll's featured entry in place
                    if (at >= 0) run.shopStock[at] = entry;
                    else run.shopStock.Insert(0, entry);
                }
                // The next visit's deal is rolled only after this visit's deal is placed, so the
                // board always announces one visit ahead.
                e.nextFeatured = RollFeaturedE(rng, tier, luck, out bool discount);
                e.nextDiscount = discount;
                Notify(PopupKind.Other, "Price Board: next visit's featured deal is " + e.nextFeatured.name + " (" + Cursed.RarityName(e.nextFeatured) + ")",
                    new Color(1f, 0.85f, 0.35f), "priceboard");
            }
            if (Research.Has("blueprints"))
            {
                var uniques = Account.Data.uniquesFound ??= new List<string>();
                if (uniques.Count > 0)
                {
                    // One stored Unique id is picked at random from the account's list.
                    var uid = uniques[rng.Next(uniques.Count)];
                    var blueprint = ShopX.MakeUnique(rng, uid);
                    if (blueprint != null)
                    {
                        blueprint.freeValue = 0;                    // bought: inventory caps apply at buy time
                        string key = ShopX.StockKey(blueprint, false, "");
                        // The entry goes right after the last plain gear entry. With none,
                        // FindLastIndex gives -1 and the insert lands at index 0.
                        int at = run.shopStock.FindLastIndex(s => s.kind == "gear" && s.section == "") + 1;
                        run.shopStock.Insert(Mathf.Clamp(at, 0, run.shopStock.Count),
                            new ShopEntry { kind = "gear", item = blueprint, key = key, price = ShopX.BasePrice(key) });
                        Notify(PopupKind.Loot, "Blueprint Archive: " + blueprint.name + " is in the Gear section",
                            new Color(1f, 0.85f, 0.35f), "");
                    }
                }
            }
            if (Research.Has("prototype_lab") && !e.protoBought)
            {
                // A prototype is added only when no unsold prototype is already in stock, so the
                // same one isn't listed twice.
                bool visible = run.shopStock.Exists(s => !s.sold && ResearchEcon.IsProto(s.item));
                if (!visible)
                {
                    if (e.proto == null) e.proto = MakePrototypeE(rng);      // once per lobby, remembered like the featured deal
                    if (e.proto != null)
                    {
                        // The stock gets a copy, so later changes to the entry don't touch the
                        // remembered e.proto.
                        var proto = CopyE(e.proto);
                        ResolveE(proto);
                        proto.freeValue = 0;
                        string key = ShopX.StockKey(proto, false, "");
                        int at = run.shopStock.FindLastIndex(s => s.kind == "gear" && s.section == "") + 1;
                        run.shopStock.Insert(Mathf.Clamp(at, 0, run.shopStock.Count),
                            new ShopEntry { kind = "gear", item = proto, key = key, price = ShopX.BasePrice(key) });
                        Notify(PopupKind.Loot, "Prototype Lab: " + proto.name + " is in the Gear section",
                            new Color(0.6f, 0.9f, 1f), "");
                    }
                }
            }
            // The save is marked dirty on every restock while research is on, whether or not
            // anything was added.
            _store.MarkDirty();
        }

        // ---- Price Board shaping ----
        // Otherwise: 50% one rarity up, 50% the same rarity at a discount.

        private static GearItem RollFeaturedE(System.Random rng, int tier, float luck, out bool discount)
        {
            // The chance of an exotic is 15% from tier 4 up and 5% below. That roll uses the
            // maximum rarity with the last argument true, and never sets a discount.
            discount = false;
            float wExotic = tier >= 4 ? 0.15f : 0.05f;
            if (rng.NextDouble() < wExotic) return Gear.RollExact(rng, Gear.MaxRarity, null, true);
            // The third argument is 3 from tier 3 up and 1 below. The upgrade is capped at the
            // maximum rarity, so an item already at the top just keeps it.
            int rarity = Gear.RollRarity(rng, luck, tier >= 3 ? 3 : 1);
            if (rng.NextDouble() < 0.5) rarity = Mathf.Min(rarity + 1, Gear.MaxRarity);
            else discount = true;
            return Gear.RollExact(rng, rarity, null, false);
        }

        // ---- Prototype Lab ----
        private static GearItem MakePrototypeE(System.Random rng)
        {
            // The pool holds every non-null behavior in the pack whose id starts with proto_,
            // matched ordinally.
            var pool = new List<GearBehaviorDef>();
            foreach (var b in GearX.Pack.behaviors)
                if (b != null && b.id.StartsWith("proto_", StringComparison.Ordinal)) pool.Add(b);
            if (pool.Count == 0) return null;
            var behavior = pool[rng.Next(pool.Count)];
            string slot = ResearchEcon.ProtoSlot(behavior.id);
            if (Plugin.Rpg.SlotIndex(slot) < 0) return null;     // the pack's slot is gone
            // replace the picked slot's normal behavior lines with the prototype's: same slot, same rarity, different procs
            var proto = Gear.RollExact(rng, Mathf.Min(3, Gear.MaxRarity), slot, false);
            var effects = new List<EffectDef>(proto.effects);
            var old = GearX.Behavior(proto.behavior);
            // This removes the base behavior's lines from the end of the effects list. When the
            // list is shorter than those lines, nothing is removed.
            if (old != null && effects.Count >= old.effects.Length)
                effects.RemoveRange(effects.Count - old.effects.Length, old.effects.Length);
            // New EffectDefs copy only stat and value from the behavior's lines, so the pack's own
            // definitions are not shared.
            foreach (var e in behavior.effects) effects.Add(new EffectDef { stat = e.stat, value = e.value });
            proto.effects = effects.ToArray();
            proto.behavior = behavior.id;
            proto.name = "Prototype " + behavior.name + " " + Gear.SlotName(slot);
            // A prototype always has at least one socket, filled with an empty module.
            if (proto.sockets == 0) { proto.sockets = 1; proto.modules = new[] { "" }; }
            ClassDatabase.ResolveAll("gear " + proto.name, proto.effects);
            return proto;
        }

        // ---- owned upgrades ----
        private void NoteUniqueFoundE(GearItem g)
        {
            // Cursed items and items without a unique id are not recorded.
            if (string.IsNullOrEmpty(g.unique) || Cursed.Is(g)) return;
            var list = Account.Data.uniquesFound ??= new List<string>();
            if (list.Contains(g.unique)) return;
            list.Add(g.unique);
            // The list keeps at most 300 ids; past that the oldest one is dropped.
            if (list.Count > 300) list.RemoveAt(0);
            Account.MarkDirty();
        }

        /// <summary>
        /// The free lock comes from the rotation_lock research, which also raises the lock limit
        /// from 2 to 3.
        /// </summary>
        private int ShopMaxLocksE => Research.Has("rotation_lock") ? 3 : 2;
        /// <summary>
        /// A free lock is ready while the stored visit differs from the current shop visit.
        /// UseFreeLockE stamps the current visit to use it up.
        /// </summary>
        private bool FreeLockReadyE => Research.Has("rotation_lock")
            && Econ(_store.Data).freeLockVisit != _store.Data.shopVisit;          // one free lock per visit

        private void UseFreeLockE() { Econ(_store.Data).freeLockVisit = _store.Data.shopVisit; _store.MarkDirty(); }

        // ---- shop section ----
        private bool ShopResearchAnyE()
        {
            // The section shows when any one of these features is active; pawn_counter and futures
            // are checked through Lobby rather than Has.
            return Research.On && (Research.Has("price_board") || Research.Lobby("pawn_counter") || Research.Lobby("futures")
                || Research.Has("gun_bench") || Research.Has("fusion_forge") || Research.Has("blueprints") || Research.Has("prototype_lab"));
        }

        private float HeadE(Rect area, float y, string title, string sub)
        {
            // HeadE returns the y below what it drew, and the sub text is only drawn when it is
            // not empty.
            ShadowLabel(new Rect(area.x, y, area.width, LineH(_h2) + 2f), title, _h2, AccentSoft, 2f);
            y += LineH(_h2) + 4f;
            if (sub == "") return y;
            float th = TextH(sub, _small, area.width);
            Label(new Rect(area.x, y, area.width, th + 2f), sub, _small);
            return y + th + 8f;
        }

        private float TextE(Rect area, float y, string text)
        {
            // TextE wraps text to the area width in the small style and returns the y below it
            // plus an 8-unit gap.
            float th = TextH(text, _small, area.width);
            Label(new Rect(area.x, y, area.width, th + 2f), text, _small);
            return y + th + 8f;
        }

        private float DrawShopResearchE(Rect area, float y)
        {
            var run = _store.Data;
            var e = Econ(run);
            // Each sub-drawer gets the same open flag and returns its new y.
            bool open = Shop.OpenNow;

            // Price Board: this visit's stock has already rolled, so it announces next visit's featured deal
            if (Research.Has("price_board"))
            {
                y = HeadE(area, y, "PRICE BOARD", "");
                // The text is rich text with color tags and shows the deal's rarity color, slot,
                // any 25% discount and its stat lines.
                string info = e.nextFeatured == null ? "<color=#9a9ca0>The board fills in at the next restock.</color>"
                    : "Next visit's featured deal: <color=" + Gear.Rarity(e.nextFeatured.rarity).color + "><b>" + e.nextFeatured.name + "</b></color> (" + Cursed.RarityName(e.nextFeatured) + " " + Gear.SlotName(e.nextFeatured.slot)
                      + (e.nextDiscount ? ", 25% off" : "") + ")\n<color=#9a9ca0>" + string.Join(" · ", Lines(e.nextFeatured)) + "</color>";
                y = TextE(area, y, info);
            }

            if (Research.Lobby("pawn_counter")) y = DrawPawnE(area, y, run, e, open);
            if (Research.Lobby("futures")) y = DrawFuturesE(area, y, run, e, open);
            if (Research.Has("gun_bench")) y = DrawGunBenchE(area, y, run, open);
            if (Research.Has("fusion_forge")) y = DrawFusionE(area, y, run, open);

            if (Research.Has("blueprints"))
            {
                int found = Account.Data.uniquesFound?.Count ?? 0;
                y = HeadE(area, y, "BLUEPRINT ARCHIVE", "");
                y = TextE(area, y, found == 0 ? "<color=#9a9ca0>No Uniques on file yet. Every Unique you find is added.</color>"
                    : found + " Unique" + (found == 1 ? "" : "s") + " on file. Each visit, one of them is in your Gear section.");
            }
            if (Research.Has("prototype_lab"))
            {
                y = HeadE(area, y, "PROTOTYPE LAB", "");
                // The behavior is looked up for its description, and a null behavior adds nothing
                // to the text.
                var b = e.proto != null ? GearX.Behavior(e.proto.behavior) : null;   // from the current pack
                y = TextE(area, y, e.protoBought ? "<color=#9a9ca0>You bought this run's prototype.</color>"
                                                   : (e.proto != null ? "This run's prototype: <b>" + e.proto.name + "</b> (Gear section). " + b?.desc
                                                                        : "<color=#9a9ca0>This run's prototype shows up at the next restock.</color>"));
            }
            // The returned y sits below the last section drawn, or is unchanged if no feature is
            // active.
            return y;
        }
    }
}
