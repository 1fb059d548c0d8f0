/*
 * Runs the per-frame field research work on each client and draws four research shop pages.
 * TickResearchX runs the host-only hitch and dumbwaiter ticks. It dims the lamps once per
 * generated level when blackout research is present, and rebuilds the world marks once a second
 * through MarksX. It also lets the local player hold interact on a vault seen on the field map,
 * which repeats a class action to the host. Pawning is a round trip: RequestPawnE records a
 * pending entry and sends the request, HostPawnE checks and sells on the host, and OnPawnResultE
 * turns the item into a pawn ticket. Futures, Gun Bench and buy-back purchases go through Buy,
 * whose callbacks write into the run save and mark it dirty.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // ===== Field research: Pawn Counter, Futures, Gun Bench, Fusion Forge =====
        private void ResearchLevelStartClientX() { _rxLevelAt = Time.time; _rxVault = null; _rxVaultHold = 0f; _rxNextEps = 0f; _rxLit.Clear(); if (!Game.IsMaster()) FieldResearch.ClientReset(); }
        private void TickResearchX(PlayerAvatar local)
        {
            // The host ticks come before the level-ready check, so they keep running while a level
            // is still loading.
            if (Game.IsMaster() && ClassHost.Instance != null) { ClassHost.Instance.TickHitchX(); ClassHost.Instance.TickDumbwaiterX(); }
            // Clearing the target here means a vault from an earlier level can never be sent once
            // a new level is loading.
            if (!Game.LevelReady()) { _rxVault = null; return; }
            float now = Time.time;
            int key = LevelKeyX();
            // Dimming waits until 4 seconds after level start (_rxLevelAt is set when the level
            // starts). _rxDimKey then stores this level's generator id, so it runs only once per
            // generated level. For example, a level started at t=10 dims on the first tick after
            // t=14.
            if (key != _rxDimKey && now - _rxLevelAt > 4f && FieldResearch.LevelHas("blackout")) { _rxDimKey = key; DimLightsX(); }
            // Marks are rebuilt at most once per second, not every frame.
            if (now >= _rxNextMarks) { _rxNextMarks = now + 1f; MarksX(local); }
            // longer vault cracking: hold interact on a sealed vault that shows on the field map (so a vault found normally is untouched)
            if (local == null || !Game.IsAlive(local) || !Research.Lobby("vault_cracking")) { _rxVault = null; _rxVaultHold = 0f; return; }
            // The look target is refreshed every 0.25 s. Between refreshes, _rxVault keeps the
            // last hit.
            if (now >= _rxNextLook)
            {
                _rxNextLook = now + 0.25f; _rxVault = null;
                Camera cam = Camera.main;
                // The ray has 3 m of reach, hits all layers (-1) and ignores triggers. It is
                // skipped while the player is holding an object, so carrying something never
                // selects a vault.
                if (cam != null && !Game.IsHoldingSomething() && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 3f, -1, QueryTriggerInteraction.Ignore))
                {
                    var obj = hit.collider != null ? hit.collider.GetComponentInParent<ValuableObject>() : null;
                    // Only valuables listed in the field data as kind 2 qualify; in MarksX that
                    // kind carries the "hold to crack" label.
                    if (obj != null && FieldResearch.SeenAs(obj, 2)) _rxVault = obj;
                }
            }
            bool holding = false;
            // An exception from the input call leaves holding false. An open menu also blocks the
            // hold.
            try { holding = _rxVault != null && !_menuOpen && SemiFunc.InputHold(InputKey.Interact); } catch { }
            // Letting go resets the held time to zero, so partial progress is not kept.
            if (!holding) { _rxVaultHold = 0f; return; }
            _rxVaultHold += Time.deltaTime;
            // While the key is held, the request is repeated at most every 0.25 s. It carries the
            // player position, no float arguments, and the vault's view id.
            if (now - _rxVaultSent >= 0.25f) { _rxVaultSent = now; Net.SendClassAction(ClassHost.Act.ResX3, ((UnityEngine.Component)local).transform.position, Array.Empty<float>(), ClassHost.ViewId(_rxVault)); }
        }
        private void MarksX(PlayerAvatar local)
        {
            // Nothing is drawn unless the field data belongs to the current level or the lobby has
            // dumbwaiter research; the chute part below needs only the latter.
            if (local == null || (FieldResearch.SeenLevel != RunInfo.LevelIndex && !Research.Lobby("dumbwaiter"))) return;
            Vector3 mine = ((UnityEngine.Component)local).transform.position;
            // field marks for the upgrades this client got over the net (host-placed: drops, vaults, nest, carts, guards, anomaly)
            if (FieldResearch.SeenLevel == RunInfo.LevelIndex)
            {
                FieldResearch.Resolve();
                foreach (var s in FieldResearch.Seen)
                {
                    Vector3 at;
                    // Kind 8 follows a live entity: it is skipped when the entity is missing or
                    // inactive, and marked 0.6 m above BossCenter. For the other kinds, kind 9 and
                    // entries without a transform get no mark. Kind 7 sits 1.2 m above its
                    // transform and the rest 0.8 m.
                    if (s.Kind == 8) { if (s.Eh == null || !((UnityEngine.Component)s.Eh).gameObject.activeInHierarchy) continue; at = BossCenter(s.Eh) + Vector3.up * 0.6f; }
                    else if (s.T == null || s.Kind == 9) continue;
                    else at = s.T.position + Vector3.up * (s.Kind == 7 ? 1.2f : 0.8f);
                    // Visibility radius is 45 m for kind 8, 20 m for kinds 6 and 7, and 35 m
                    // otherwise. The check compares squared distances: a kind 7 entry 30 m away
                    // gives 900 > 400 and is skipped.
                    float fence = s.Kind == 8 ? 45f : (s.Kind == 7 || s.Kind == 6 ? 20f : 35f);
                    if ((at - mine).sqrMagnitude > fence * fence) continue;
                    string label; Color col;
                    // Any kind without a label falls to default and gets no mark.
                    switch (s.Kind)
                    {
                        case 1: label = "SUPPLY DROP"; col = RxGreen; break;
                        case 2: label = "VAULT: hold " + InteractKey() + " 6 s to crack (loud)"; col = RxGold; break;
                        case 3: label = "VAULT (cracked)"; col = RxGold; break;
                        case 4: label = "NEST CORE"; col = RxRed; break;
                        case 5: label = "ANOMALY SAMPLE"; col = RxPurple; break;
                        case 6: label = "INSULATED CART"; col = RxBlue; break;
                        case 7: label = "HITCHED"; col = RxBlue; break;
                        case 8: label = "NEST GUARD"; col = RxRed; break;
                        default: continue;
                    }
                    // The mark key combines kind and id, so the same entry gives the same key on
                    // every refresh. _rxLit.Add returns false for a transform already lit, so each
                    // vault, core or sample gets one light per level; _rxLit is cleared at level
                    // start.
                    AddWorldMark("rx:" + s.Kind + ":" + s.Id, at, label, col);
                    // vaults, nest cores and anomaly samples light up with a coloured glow
                    if ((s.Kind == 2 || s.Kind == 4 || s.Kind == 5) && s.T != null && _rxLit.Add(s.T.GetInstanceID())) AddLightX(s.T, col);
                }
                // The second drop pad is shown only to the courier class, within 40 m.
                if (FieldResearch.SeenPad && CurrentId == "courier" && (FieldResearch.SeenPadPos - mine).sqrMagnitude < 40f * 40f)
                    AddWorldMark("rx:pad2", FieldResearch.SeenPadPos + Vector3.up * 0.4f, "DROP PAD 2", CourierCol);
                // The anomaly mark shows within 40 m and floats 2 m above its position.
                if (FieldResearch.SeenAnomaly && (FieldResearch.SeenAnomalyPos - mine).sqrMagnitude < 40f * 40f)
                    AddWorldMark("rx:anomaly", FieldResearch.SeenAnomalyPos + Vector3.up * 2f, "ANOMALY: LOW GRAVITY", RxPurple);
            }
            // Dumbwaiter chutes: every extraction point but the active one, refreshed every few seconds
            if (!Research.Lobby("dumbwaiter")) return;
            // Extraction points are searched for again at most every 3 s rather than scanning the
            // scene each second. If the search throws, the empty array makes the loop below do
            // nothing.
            if (Time.time >= _rxNextEps)
            {
                _rxNextEps = Time.time + 3f;
                try { _rxEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
                catch { _rxEps = Array.Empty<ExtractionPoint>(); }
            }
            RoundDirector director = RoundDirector.instance;
            // The active point is read from the director's fields by name. It is null when there
            // is no director or no point is active, and then every point in range is a chute
            // candidate.
            ExtractionPoint current = director != null && Game.Get<bool>(director, "extractionPointActive", false) ? Game.Get<ExtractionPoint>(director, "extractionPointCurrent", null) : null;
            foreach (ExtractionPoint ep in _rxEps)
            {
                if (ep == null || ep == current) continue;
                // Chutes are marked only within 25 m.
                if ((ep.transform.position - mine).sqrMagnitude > 25f * 25f) continue;
                int v = ClassHost.ViewId(ep);
                // A chute already used is hidden only when the field data is for this level;
                // otherwise the used list is not consulted.
                if (FieldResearch.SeenLevel == RunInfo.LevelIndex && FieldResearch.ChuteUsed(v)) continue;
                // Keyed by view id, so each extraction point keeps its own mark.
                AddWorldMark("rx:chute:" + v, ep.transform.position + Vector3.up * 1.2f, "CHUTE: drop one valuable here", RxBlue);
            }
        }
        /// <summary>
        /// Adds a glow light as a child of the target. Exceptions are swallowed, so a failed light
        /// never breaks the mark pass.
        /// </summary>
        private static void AddLightX(Transform t, Color col)
        {
            try
            {
                var go = new GameObject("RepoRPG Research Light");
                // worldPositionStays is false, so the light sits at the target's origin and moves
                // with it.
                go.transform.SetParent(t, false);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = col;
                light.range = 2.5f;
                light.intensity = 2.2f;
                // This is a small point light of 2.5 m range with no shadows.
                light.shadows = LightShadows.None;
            }
            catch { }
        }
        /// <summary>
        /// Sets each lamp that has a light component to 30% of its stored original intensity. For
        /// example, 1.5 becomes 0.45. Working from the original rather than the current value means
        /// a second call does not dim further.
        /// </summary>
        private static void DimLightsX()
        {
            int dimmed = 0;
            try
            {
                // If the scan throws partway, the lamps already dimmed stay dimmed. A warning is
                // issued once, and the count logged below covers only the lamps done.
                foreach (PropLight pl in UnityEngine.Object.FindObjectsByType<PropLight>(FindObjectsSortMode.None))
                {
                    if (pl == null || Game.Get<Light>(pl, "lightComponent", null) == null) continue;
                    pl.SetIntensity(Game.Get<float>(pl, "originalIntensity", 1f) * 0.3f);
                    dimmed++;
                }
            }
            catch (Exception e) { Game.WarnOnce("Blackout: couldn't dim the lights (" + e.GetBaseException().Message + ")."); }
            Plugin.Log.LogInfo("[research] Blackout: " + dimmed + " lamps dimmed.");
        }

        // =============================================================
        //  Pawn Counter
        // =============================================================

        private float DrawPawnE(Rect area, float y, RunSave run, ResearchEconSave ec, bool open)
        {
            y = HeadE(area, y, "PAWN COUNTER", "Pawn a gear item for 60% of its salvage value. Buy it back for 80% any time until the run ends (exact price, no discounts).");
            // Starter items and items with a salvage already pending can never be pawned.
            var pawnable = run.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
            // Keeps the selected item while it is still pawnable, otherwise falls back to the
            // first one. With nothing pawnable the target becomes null and the stored uid empty.
            GearItem target = pawnable.Find(g => g.uid == _resEPawnTarget) ?? (pawnable.Count > 0 ? pawnable[0] : null);
            _resEPawnTarget = target?.uid ?? "";
            var pickRect = new Rect(area.x, y, area.width, BtnH);
            // Next and previous query the live inventory at click time and wrap with modulo. With
            // three items and the first selected, previous gives (0-1+3)%3 = 2. If the stored uid
            // is gone, FindIndex returns -1 and next lands on index 0.
            Action next = () =>
            {
                var list = _store.Data.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
                if (list.Count == 0) return;
                int i = list.FindIndex(g => g.uid == _resEPawnTarget);
                _resEPawnTarget = list[(i + 1) % list.Count].uid;
            };
            Action prev = () =>
            {
                var list = _store.Data.inventory.FindAll(g => !Starters.Is(g) && !SalvagePending(g.uid));
                if (list.Count == 0) return;
                int i = list.FindIndex(g => g.uid == _resEPawnTarget);
                _resEPawnTarget = list[(i - 1 + list.Count) % list.Count].uid;
            };
            // Clicking the picker advances to the next item. AdjustHandlers wires the same step in
            // both directions.
            if (Btn(pickRect, target == null ? "Item: no gear to pawn" : "Item: " + target.name + " (" + Cursed.RarityName(target) + (run.IsEquipped(target) ? ", equipped" : "") + ")", target != null)) next();
            AdjustHandlers(pickRect, prev, next, null);
            y += BtnH + 4f;
            if (target != null)
            {
                int value = SalvagePreview(target);
                int pay = ResearchEcon.PawnPay(value);
                int price = ResearchEcon.PawnPrice(value);
                // Any request still in flight locks all pawning until the host answers or the 15 s
                // timeout in RequestPawnE drops it.
                bool waiting = _resEPawnPending.Count > 0;
                // The lock reasons are checked in order: shop closed, then worthless, then
                // waiting. An empty reason enables the button.
                string lockReason = !open ? "Shop closed - it opens between levels" : pay <= 0 ? "Worth nothing to the pawn counter" : waiting ? "Waiting for the host" : "";
                string label = lockReason == "" ? "Pawn it: +" + Scrap.Price(pay) + " (buy back " + Scrap.Price(price) + ")" : lockReason;
                GearItem item = target;
                // The confirm dialog comes first, and the captured item's uid is sent only when it
                // is accepted.
                if (Btn(new Rect(area.x, y, area.width, BtnH), label, lockReason == ""))
                    AskConfirm("PAWN?", "Pawn " + item.name + " for " + Scrap.Price(pay) + "? You can buy it back for " + Scrap.Price(price) + " until the run ends."
                        + (run.IsEquipped(item) ? " It's equipped: it will be unequipped first." : "") + " Its modules go back to your bag.", "Pawn", () => RequestPawnE(item.uid), true);
                y += BtnH + 8f;
            }
            // Iterates over a copy because a buy-back callback removes its ticket from ec.pawned.
            foreach (PawnTicket t in new List<PawnTicket>(ec.pawned))
            {
                PawnTicket tk = t;
                int price = t.price;
                string desc = Cursed.RarityName(t.item) + " " + Gear.SlotName(t.item.slot) + ": " + string.Join(" · ", Lines(t.item))
                    + "\n<color=#9a9ca0>Pawned for " + Scrap.Price(t.paid) + ". Exact price: " + Scrap.Price(price) + " (discounts don't apply)</color>";
                // The 1e-6 slack absorbs floating rounding in the balance. The shortfall is
                // rounded up: price 50 with 47.3 on hand shows "Need 3".
                y = ShopRow(area, y, "Pawned: " + t.item.name, desc, price, open && Scrap.Mine + 1e-6 >= price,
                    () => AskPurchase("BUY BACK?", "Buy back " + tk.item.name + " for " + Scrap.Price(price) + "?", () => PawnBuyBackE(tk)),
                    Scrap.Mine + 1e-6 < price ? "Need " + Scrap.Format(Math.Ceiling(price - Scrap.Mine)) + " more " + Scrap.Short : "", null);
            }
            return y + 8f;
        }

        /// <summary>Send a pawn request to the host; the item is held as pending until the host answers.</summary>
        private void RequestPawnE(string uid)
        {
            var run = _store.Data;
            GearItem item = run.FindItem(uid);
            // Stale uids, items pending salvage and starter items are refused locally before
            // anything is sent.
            if (item == null || SalvagePending(uid) || Starters.Is(item)) return;
            float now = Time.unscaledTime;
            // Pending entries older than 15 s of unscaled time are dropped, so a lost reply
            // doesn't lock the counter forever. The keys are copied because removing entries while
            // enumerating the dictionary throws.
            foreach (int k in new List<int>(_resEPawnPending.Keys)) if (now - _resEPawnPending[k].At > 15f) _resEPawnPending.Remove(k);
            foreach (PendingPawn p in _resEPawnPending.Values) if (p.Uid == uid) return;      // already in flight
            // The host refuses equipped items ("equipped"), so the item is unequipped and the save
            // written before the request goes out.
            if (run.IsEquipped(item)) Unequip(item);
            _store.MarkDirty();
            _store.SaveNow();
            // Each request gets a new increasing id, which the reply carries back so OnPawnResultE
            // can find its pending entry.
            int id = ++_resEPawnSeq;
            _resEPawnPending[id] = new PendingPawn { Uid = uid, Item = item, At = now };
            Net.SendPawnE(id, uid);
        }

        /// <summary>Client side of the pawn reply: on success the item is gone from the inventory, credited to the pawned page, and (if it
        /// had one) unequipped; on failure the pending marker is cleared so the item can be picked again.</summary>
        public void OnPawnResultE(int id, bool ok, string uid, int pay, int price, string reason)
        {
            // An unknown id leaves p null. The entry is removed whatever the outcome.
            _resEPawnPending.TryGetValue(id, out PendingPawn p);
            _resEPawnPending.Remove(id);
            var run = _store.Data;
            if (!ok)
            {
                // A failure that matches no pending entry is dropped without a message.
                if (p == null) return;
                // Known host reason codes get friendly text; any other reason is shown as sent.
                Toast("Couldn't pawn " + p.Item.name + ": " + (reason == "equipped" ? "unequip it first" : reason == "gone" ? "the host doesn't have that item (try again in a moment)" : reason == "done" ? "it was already sold or salvaged" : reason == "shop closed" ? "the shop is closed" : reason == "off" ? "the Pawn Counter isn't on in this lobby" : reason == "worthless" ? "it's worth nothing" : reason), Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            // The item is looked up by uid, falling back to the object kept in the pending entry.
            GearItem item = run.FindItem(uid) ?? (p != null ? p.Item : null);
            if (item != null)
            {
                Unequip(item);
                ModulesBackToBag(item);
                run.inventory.Remove(item);
                // The ticket keeps a copy with every socket emptied, since its modules went back
                // to the bag; the array length equals the socket count.
                GearItem snap = CopyE(item);
                snap.modules = new string[snap.sockets];
                for (int i = 0; i < snap.modules.Length; i++) snap.modules[i] = "";
                var econ = Econ(run);
                // Removing any older ticket first keeps one ticket per uid.
                econ.pawned.RemoveAll(t => t.uid == uid);
                econ.pawned.Add(new PawnTicket { uid = uid, item = snap, paid = pay, price = price });
                Toast("Pawned " + item.name + " for " + Scrap.Price(pay), new Color(1f, 0.74f, 0.22f), 3f);
            }
            // marked salvaged too: a later salvage order for the same item finds it already gone
            if (!run.salvaged.Contains(uid)) run.salvaged.Add(uid);
            // Resetting the gear signature and setting the stats flag marks cached gear and stats
            // as stale after the inventory change.
            _gearSig = int.MinValue; _statsDirty = true;
            _store.MarkDirty(); _store.SaveNow();
            MenuSound(UiSound.Confirm);
        }

        /// <summary>Buy a pawned item back at its ticket price; it returns as a fresh copy.</summary>
        private void PawnBuyBackE(PawnTicket t)
        {
            PawnTicket tk = t;   // snapshot: the callback runs after a frame round-trip
            // The callback checks that the ticket is still listed, so a repeated purchase can't
            // give the item twice. The copy gets a new 12-character uid from a GUID, no free
            // value, and the amount actually charged as its scrap input (never below zero).
            Buy("buyback:pawn:" + t.uid, "buy back " + t.item.name, t.price,
                () => { var econ = Econ(_store.Data); if (econ.pawned.Contains(tk)) { econ.pawned.Remove(tk); GearItem g = CopyE(tk.item); g.uid = Guid.NewGuid().ToString("N").Substring(0, 12); g.freeValue = 0; g.scrapIn = Mathf.Max(0, _lastCharged); ResolveE(g); GiveGear(g, "pawn counter"); } });
        }

        /// <summary>Host: one pawn order (a local buy or a question a client's mod asked over the wire): refused unless the lobby has the
        /// Pawn Counter and the shop is open; the item must still be unsalvaged and unequipped; it's sold for the pawn price (the buy-back
        /// price it becomes for its owner's run only).</summary>
        internal static (bool ok, int pay, int price, string reason) HostPawnE(int actor, string steamId, string uid, bool isLocal)
        {
            // The checks run in order: feature off, shop closed, no verified save, already gone
            // through salvage, missing, equipped, starter, worthless. Each refusal returns its
            // reason code unchanged.
            if (!Research.Lobby("pawn_counter")) return (false, 0, 0, "off");
            if (!Shop.OpenNow) return (false, 0, 0, "shop closed");
            // A local order uses this instance's store; a client's order reads the host's save
            // book by Steam id.
            var run = isLocal ? (Instance?._store.Data) : SaveBook.Get(RunInfo.Key, steamId);
            // Under a temporary run key only local orders are accepted.
            if (run == null || (RunStore.IsTempKey(RunInfo.Key) && !isLocal)) return (false, 0, 0, "not verified");
            if (run.salvaged.Contains(uid)) return (false, 0, 0, "done");     // double wish / already sold / already pawned
            GearItem item = run.FindItem(uid);
            if (item == null) return (false, 0, 0, "gone");
            if (run.IsEquipped(item)) return (false, 0, 0, "equipped");
            if (Starters.Is(item)) return (false, 0, 0, "worthless");
            // Scrap bonus: the host's own stat for a local pawn, the actor's bonus for a client's
            float scrapBonus = isLocal ? (Instance?.StatValue(Stat.ScrapBonus) ?? 0f) : Scrap.BonusOf(actor);
            int value = SalvageCalc.Value(item, scrapBonus);
            int pay = ResearchEcon.PawnPay(value);
            int price = ResearchEcon.PawnPrice(value);
            // A zero or negative pay is refused after valuation, so a zero-value item is never
            // removed.
            if (pay <= 0) return (false, 0, 0, "worthless");
            // The item is removed and its uid listed as salvaged, so a repeated request is
            // answered "done".
            run.inventory.Remove(item);
            run.salvaged.Add(uid);
            // The salvaged list is capped at 400 by dropping the oldest uids: with 405 entries,
            // the first 5 go.
            if (run.salvaged.Count > 400) run.salvaged.RemoveRange(0, run.salvaged.Count - 400);
            // An empty Steam id is filed under "local" for the ticket note and the scrap balance.
            string who = steamId == "" ? "local" : steamId;
            ResearchEcon.HostNotePawn(who, uid, price);
            double bal = SaveBook.AddScrap(RunInfo.Key, who, pay);
            // Only the client path marks the save book dirty here.
            if (!isLocal) SaveBook.MarkDirty();
            Scrap.Tell(actor, who, bal, pay, "Pawned " + item.name);
            Plugin.Log.LogInfo("[research] pawn: " + ClassClaims.NameOf(actor) + " pawned " + Gear.Rarity(item.rarity).name + " " + item.name + " for " + pay + " " + Scrap.Short + " (buy back " + price + ").");
            return (true, pay, price, "");
        }

        /// <summary>Host: the buy-back price of a pawned item from the owner's run, at least the current rate's price; -1 if there's no ticket.</summary>
        internal static int HostPawnFallbackE(int actor, string steamId, string uid)
        {
            // A non-local actor in multiplayer is read from the save book; otherwise the local
            // store is used.
            var run = (Game.IsMultiplayer() && actor != ClassClaims.LocalActor) ? SaveBook.Get(RunInfo.Key, steamId) : Instance?._store.Data;
            PawnTicket tk = run?.econ?.pawned?.Find(x => x != null && x.uid == uid);
            if (tk == null || tk.item == null) return -1;
            // A null effects array is replaced with an empty one before the effects are resolved.
            GearItem snap = tk.item; ClassDatabase.ResolveAll("pawn", snap.effects ?? (snap.effects = Array.Empty<EffectDef>()));
            // The fallback price is the higher of the ticket price and today's price at zero scrap
            // bonus. A ticket of 40 with a current price of 55 returns 55.
            return Mathf.Max(tk.price, ResearchEcon.PawnPrice(SalvageCalc.Value(tk.item, 0)));
        }

        // =============================================================
        //  Futures
        // =============================================================

        /// <summary>Futures: pay now for a crate of a chosen rarity, delivered at the next milestone. One order per visit.</summary>
        private float DrawFuturesE(Rect area, float y, RunSave run, ResearchEconSave ec, bool open)
        {
            y = HeadE(area, y, "FUTURES", "Pay now for an item of the rarity you pick; it's delivered when the team clears the next milestone level. One order per visit.");
            // Ordering is disabled while milestones are off in the config.
            bool on = Plugin.Cfg.MilestonesOn.Value;
            // The visit counter stored at order time equal to the current one means this visit
            // already ordered.
            bool ordered = ec.futuresVisit == run.shopVisit;       // one order per visit
            if (ec.futures.Count > 0)
            {
                var names = new List<string>();
                // The rarity is clamped only for display, so an out-of-range saved order still
                // shows a name.
                foreach (var o in ec.futures) names.Add(Gear.Rarity(Mathf.Clamp(o.rarity, 0, Gear.MaxRarity)).name);
                y = TextE(area, y, "<color=#9fe6c0>On order: " + string.Join(", ", names) + "</color>");
            }
            // Rarities start at 1. A negative base price means that rarity isn't offered and its
            // row is skipped.
            for (int rarity = 1; rarity <= Gear.MaxRarity; rarity++)
            {
                int price = ShopX.BasePrice("futures:" + rarity);
                if (price < 0) continue;
                RarityDef rd = Gear.Rarity(rarity);
                // Copied for the closure, since the loop variable changes after the row is drawn.
                int rar = rarity;
                string lockReason = !on ? "Milestones are off in this lobby" : ordered ? "One order per visit (ordered)" : "";
                y = ShopRow(area, y, rd.name + " futures crate", "One <color=" + rd.color + ">" + rd.name + "</color> item, delivered at the next milestone.",
                    price, on && !ordered && open, () => AskPurchase("ORDER?", "Order a " + rd.name + " futures crate for " + Scrap.Price(Shop.Price(price)) + "? It's delivered when the team clears the next milestone level.",
                        () => BuyFuturesE(rar)), lockReason, null);
            }
            return y + 8f;
        }
        private void BuyFuturesE(int rarity)
        {
            RunSave run = _store.Data;
            // Checked again at purchase time, because the row may have been drawn before an order
            // was placed.
            if (Econ(run).futuresVisit == run.shopVisit) { Toast("One futures order per visit", Bad, 3f); return; }
            int price = ShopX.BasePrice("futures:" + rarity);
            if (price < 0) return;
            int at = RunShape.Cur.Milestones;          // deliver at the next milestone after the last one reached
            Buy("futures:" + rarity, Gear.Rarity(rarity).name + " futures crate", price, () =>
            {
                RunSave r = _store.Data;
                ResearchEconSave ec = Econ(r);
                // Records the rarity, the target milestone and the amount actually charged (never
                // below zero), then stamps this visit as used.
                ec.futures.Add(new FuturesOrder { rarity = rarity, at = at, paid = Mathf.Max(0, _lastCharged) });
                ec.futuresVisit = r.shopVisit;
                _store.MarkDirty();
            });
        }

        // =============================================================
        //  Gun Bench
        // =============================================================

        private float DrawGunBenchE(Rect area, float y, RunSave run, bool open)
        {
            y = HeadE(area, y, "GUN BENCH", "Fit one mod to the guns you hold during the next level. A new mod replaces the old one.");
            foreach (string mod in ResearchEcon.GunMods)
            {
                var c = ShopX.Cons(mod); if (c == null) continue;
                int price = ShopX.BasePrice("gunbench:" + mod);
                // An already fitted mod shows as locked. Buying a different bench mod replaces it
                // in BuyGunModE.
                bool has = run.consActive.Contains(mod);
                string id = mod;
                y = ShopRow(area, y, c.name, c.desc, price, !has && open, () => AskPurchase("FIT?", "Fit a " + c.name + " for " + Scrap.Price(Shop.Price(price)) + "? It works on any gun you hold until the next shop visit.", () => BuyGunModE(id)),
                    has ? "Fitted for the next level" : "", null);
            }
            return y + 8f;
        }
        private void BuyGunModE(string id)
        {
            var mod = ShopX.Cons(id); if (mod == null) return;
            Buy("gunbench:" + id, mod.name + " (Gun Bench)", ShopX.BasePrice("gunbench:" + id), () =>
            {
                RunSave run = _store.Data;
                run.consActive.RemoveAll(c => ResearchEcon.IsGunMod(c));   // one bench mod at a time: buying one replaces any other fitted bench mod
                run.consActive.Add(id);
                _statsDirty = true; _store.MarkDirty();
            });
        }

        // =============================================================
        //  Fusion Forge (three unequipped items of one slot+rarity fused into one random item a rarity up)
        // =============================================================

        private static bool FusableE(GearItem g, RunSave run) { return string.IsNullOrEmpty(g.unique) && !Cursed.Is(g) && !Starters.Is(g) && !ResearchEcon.IsProto(g) && !run.IsEquipped(g) && g.rarity < Gear.MaxRarity; }
        private float DrawFusionE(Rect area, float y, RunSave run, bool open)
        {
            y = HeadE(area, y, "FUSION FORGE", "Fuse three unequipped items of one slot and rarity into one new item a rarity higher (not Uniques, cursed or starter items). The least attuned three are used.");
            if (Time.unscaledTime >= _resEFuseAt)
            {
                // regrouped at most every half second, not every frame
                _resEFuseAt = Time.unscaledTime + 0.5f;
                _resEFuseGroups.Clear();
                // Counts fusable items that have no salvage pending, keyed as slot|rarity.
                var counts = new Dictionary<string, int>();
                foreach (var g in run.inventory)
                    if (FusableE(g, run) && !SalvagePending(g.uid)) { string k = g.slot + "|" + g.rarity; counts.TryGetValue(k, out int n); counts[k] = n + 1; }
                // Only groups with at least three items become rows.
                foreach (var kv in counts) if (kv.Value >= 3)
                {
                    // Splits at the last bar, so the rarity is always the final field.
                    int bar = kv.Key.LastIndexOf('|'); int rr;
                    if (bar > 0 && int.TryParse(kv.Key.Substring(bar + 1), out rr)) _resEFuseGroups.Add((kv.Key.Substring(0, bar), rr, kv.Value));
                }
                // Groups are ordered by rarity, then by slot name ordinal.
                _resEFuseGroups.Sort((a, b) => a.rarity != b.rarity ? a.rarity.CompareTo(b.rarity) : string.CompareOrdinal(a.slot, b.slot));
            }
            if (_resEFuseGroups.Count == 0) return TextE(area, y, "<color=#9a9ca0>You need three unequipped items of the same slot and rarity.</color>");
            foreach (var grp in _resEFuseGroups)
            {
                string slot = grp.slot; int rarity = grp.rarity, n2 = grp.n;
                // FusableE excludes top-rarity items, so rarity + 1 is always a valid rarity here.
                RarityDef rd = Gear.Rarity(rarity), next = Gear.Rarity(rarity + 1);
                // Price 0: fusing costs nothing and is only gated by the shop being open.
                y = ShopRow(area, y, "Fuse 3 " + rd.name + " " + Gear.SlotName(slot),
                    "You have " + n2 + ". Makes one <color=" + next.color + ">" + next.name + "</color> " + Gear.SlotName(slot) + ".", 0, open,
                    () => AskFuseE(slot, rarity), "", null);
            }
            return y + 8f;
        }
        /// <summary>Confirm-and-fuse entry point: the least attuned three eligible items of the group, for the modal to name
        /// (uids collected before the prompt, re-checked right before the use).</summary>
        private void AskFuseE(string slot, int rarity)
        {
            var run = _store.Data;
            // Applies the same filter as the grouping, but on the live inventory at click time.
            var all = run.inventory.FindAll(g => g.slot == slot && g.rarity == rarity && FusableE(g, run) && !SalvagePending(g.uid));
            if (all.Count < 3) return;
            // Ascending attunement, so the three least attuned items are used.
            all.Sort((a, b) => a.attune.CompareTo(b.attune));
            var pick = all.GetRange(0, 3);
            var names = new List<string>();
            foreach (var it in pick) names.Add(it.name);
            // Only the uids are captured; DoFuseE looks the items up again after the prompt.
            string[] uids = { pick[0].uid, pick[1].uid, pick[2].uid };
            AskConfirm("FUSE?", "Fuse " + string.Join(", ", names) + " into one " + Gear.Rarity(rarity + 1).name + " " + Gear.SlotName(slot) + "? The three are used up"
                + " (their modules go back to your bag). This can't be undone.", "Fuse", () => DoFuseE(uids), true);
        }
        private void DoFuseE(string[] uids)
        {
            var run = _store.Data;
            var pick = new List<GearItem>();
            foreach (string uid in uids)
            {
                GearItem it = run.FindItem(uid);
                // Each item must still exist, be fusable, have no salvage pending and share the
                // first item's slot and rarity. Any mismatch aborts before anything changes.
                if (it == null || !FusableE(it, run) || SalvagePending(uid) || (pick.Count > 0 && (it.slot != pick[0].slot || it.rarity != pick[0].rarity)))
                { Toast("Fusion stopped: one of the items changed. Nothing was used.", Bad, 3f); return; }
                pick.Add(it);
            }
            if (pick.Count != 3) return;
            int paid = 0, charged = 0;
            // For example, free values 10, -1 (gross 12) and 8 give paid = 30.
            foreach (var it in pick) { paid += it.freeValue < 0 ? SalvageCalc.Gross(it) : it.freeValue; charged += Mathf.Max(0, it.scrapIn); }   // the three used-ups' save credit fuels the new item too
            foreach (var it in pick)
            {
                ModulesBackToBag(it);
                run.inventory.Remove(it);
                // Fused uids are listed as salvaged like pawned ones.
                if (!run.salvaged.Contains(it.uid)) run.salvaged.Add(it.uid);
            }
            // A new random source is made for each fusion. The rarity is one up, clamped to the
            // maximum, in the shared slot.
            GearItem fresh = Gear.RollExact(new System.Random(), Mathf.Min(pick[0].rarity + 1, Gear.MaxRarity), pick[0].slot, false);
            // The free value is capped at the new item's own gross: a gross of 25 with paid 30
            // gives 25.
            fresh.freeValue = Mathf.Min(SalvageCalc.Gross(fresh), paid);
            fresh.scrapIn = charged;
            _statsDirty = true; _gearSig = int.MinValue;
            GiveGear(fresh, "Fusion Forge");
            MenuSound(UiSound.Confirm);
        }

        // =============================================================
        //  Level key: changes with each generated level
        // =============================================================

        private static int LevelKeyX() { LevelGenerator lg = LevelGenerator.Instance; return lg == null ? 0 : lg.GetInstanceID(); }

    }
}
