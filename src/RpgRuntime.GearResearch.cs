/*
 * Runs the research-lab side of the runtime: the gear exchange panel with its host-side trade
 * protocol, upkeep of the research economy save, the timed gear perks and the in-level HUD. A
 * trade goes from DrawGearExchange through Net.SendTradeRequest to HostTradeRequest on the master.
 * The master keeps the single open GearTrade in _trade, rechecks both items with TradeBlock and
 * swaps fresh clones. TellTrade hands each outcome straight to OnTradeC for the host's own player,
 * or sends it over the network to anyone else. TickResearchE drives the rest every frame on its
 * own timers: a 1 s economy pass, 0.1 s perk checks, a 0.2 s spotter raycast and a 0.5 s pass in
 * TickArsenalHalfE. DrawResearchHudE paints the spotter text and tracer marks that these ticks
 * fill in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
// Research lab, part E: gear trading between teammates, the research
// economy upkeep (pawn tickets, futures), the gear perk ticks and the
// research HUD/tracers.
namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Draws the exchange panel at y and returns the y where the next panel starts. The panel
        /// has three modes chosen by _tradeState: 1 means a teammate's offer is waiting for our
        /// answer, 2 means our own offer is waiting, anything else means no trade is open. The
        /// whole height is measured before anything is drawn, so the background box can be painted
        /// first and the contents drawn on top of it.
        /// </summary>
        private float DrawGearExchange(Rect area, float y)
        {
            Color accent = new(0.55f, 0.9f, 0.75f);
            float w = area.width - 24f;
            Rect c = new(area.x + 12f, 0f, w, 0f);
            RefreshTradeLists();
            float now = Time.unscaledTime;
            // Counts the cycler and button rows that each branch below adds: an incoming offer has
            // one item picker plus Accept/Decline, a pending offer has only Cancel, and the idle
            // panel has the teammate picker, the item picker and Offer.
            int rows = _tradeState == 1 ? 2 : _tradeState == 2 ? 1 : 3;
            string text = _tradeState == 1
                ? "<b>" + _tradeOtherName + "</b> offers you:\n" + _tradeItemText
                : _tradeState == 2
                    ? string.Format("Waiting for <b>{0}</b> to answer ({1:0} s). You offered:\n{2}",
                        _tradeOtherName, Mathf.Max(0f, _tradeUntil - now), _tradeItemText)
                    : "Swap one item for one item with a teammate. Both confirm; the host moves both at once. "
                      + "Equipped, class starter and soulbound items can't be traded; socketed modules go with the item.";
            float textH = TextH(text, _small, w);
            // Must add up to the same increments the drawing code below adds to cy. If a row is
            // added or removed without updating this, the box will no longer match its contents.
            float h = 24f + LineH(_h2) + 4f + textH + 4f + rows * (BtnH + 4f);
            Rect panel = new(area.x, y, area.width, h);
            Box(panel, false);
            Fill(new Rect(panel.x, panel.y, 5f, panel.height), accent);
            float cy = panel.y + 12f;
            ShadowLabel(new Rect(c.x, cy, w, LineH(_h2) + 2f), "GEAR EXCHANGE", _h2, accent, 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(c.x, cy, w, textH + 2f), text, _small);
            cy += textH + 4f;

            // Only the x and width of this rect matter; TradeCycle receives the row's y separately
            // and returns the y below what it drew.
            Rect cc = new(c.x, 0f, w, 0f);  // width only
            if (_tradeState == 1)
            {
                string mine = _tradeItems.Count > 0 ? TradeItemText(_tradeItems[_tradeItem])
                    : "<color=#9a9ca0>nothing you can trade (unequip something first)</color>";
                cy = TradeCycle(cc, cy, "You give:", mine, ref _tradeItem, _tradeItems.Count);
                float half = (w - 4f) / 2f;
                // Buttons stay disabled during a level, because the host turns down every trade
                // step while a level runs.
                bool go = _tradeItems.Count > 0 && !Game.InLevel();
                // The extra index check keeps _tradeItems[_tradeItem] in range if the list shrank
                // after the picker was drawn.
                if (Btn(new Rect(c.x, cy, half, BtnH), "Accept the trade", go) && _tradeItem < _tradeItems.Count)
                {
                    GearItem give = _tradeItems[_tradeItem];
                    string uid = give.uid, name = give.name;
                    // These values are copied into locals so the confirm callback sends the item
                    // and trade id that were on screen at click time, even if the trade fields
                    // change or are cleared before the player confirms.
                    string other = _tradeOtherName; int id = _tradeId;
                    AskConfirm("TRADE GEAR?", "You give " + name + " to " + other
                        + " and get their item. This can't be undone.", "Trade", () =>
                    {
                        // Op 1 is accept: a is the trade id and s is the uid of the item we give
                        // back. Nothing local changes here; the swap waits for the host's state-3
                        // reply in OnTradeC.
                        Net.SendTradeRequest(1, id, uid);
                        MenuSound(UiSound.Confirm);
                    });
                }
                if (Btn(new Rect(c.x + half + 4f, cy, half, BtnH), "Decline", true))
                {
                    // Op 2 declines. The panel is cleared locally at once rather than waiting for
                    // the host's cancel message, which OnTradeC can then take without harm.
                    Net.SendTradeRequest(2, _tradeId, "");
                    ClearTrade();
                    MenuSound(UiSound.Back);
                }
                cy += BtnH + 4f;
            }
            else if (_tradeState == 2)
            {
                if (Btn(new Rect(c.x, cy, Mathf.Min(w, 300f * _fontMul), BtnH), "Cancel the offer", true))
                {
                    Net.SendTradeRequest(2, _tradeId, "");
                    ClearTrade();
                    MenuSound(UiSound.Back);
                }
                cy += BtnH + 4f;
            }
            else
            {
                string mate = _tradeMates.Count > 0 ? Game.Get<string>(_tradeMates[_tradeMate], "playerName", "?")
                    : "<color=#9a9ca0>no teammate here</color>";
                cy = TradeCycle(cc, cy, "Teammate:", mate, ref _tradeMate, _tradeMates.Count);
                string mine = _tradeItems.Count > 0 ? TradeItemText(_tradeItems[_tradeItem])
                    : "<color=#9a9ca0>nothing you can trade (unequip something first)</color>";
                cy = TradeCycle(cc, cy, "You give:", mine, ref _tradeItem, _tradeItems.Count);
                bool go = _tradeMates.Count > 0 && _tradeItems.Count > 0 && !Game.InLevel();
                // Op 0 offer: the recipient is sent as a Photon actor number, which is why the
                // teammate's avatar is turned into an actor here.
                if (Btn(new Rect(c.x, cy, Mathf.Min(w, 300f * _fontMul), BtnH), "Offer the trade", go) && go)
                {
                    GearItem give = _tradeItems[_tradeItem];
                    int to = Game.ActorNumber(_tradeMates[_tradeMate]);
                    string uid = give.uid, name = give.name;
                    string other = Game.Get<string>(_tradeMates[_tradeMate], "playerName", "?");
                    AskConfirm("OFFER A TRADE?", "Offer " + name + " to " + other
                        + ". They pick one of their items to give back and confirm; nothing moves until they do (60 s).", "Offer", () =>
                    {
                        Net.SendTradeRequest(0, to, uid);
                        MenuSound(UiSound.Confirm);
                    });
                }
                cy += BtnH + 4f;
            }
            return panel.yMax + 8f;
        }

        // MOST CLIENTS (not the host): outcome of a trade. SAVE: the
        // swapped item goes in from the host's own copy; TOAST: text.
        internal void OnTradeC(int id, int state, int other, string otherName,
            string itemJson, string removeUid, string text)
        {
            // Stays null when no item came with the message (cancels send "") or when the JSON
            // can't be read. Both cases still go on below, so the trade state is always updated.
            GearItem item = null;
            if (itemJson != "")
            {
                // garbled item -> keep the trade going without one
                try { item = Json.Deserialize<GearItem>(itemJson); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("[trade] unreadable item: " + ex.Message); }
            }
            // State 1 reaches the recipient of an offer and state 2 reaches the offerer. Both keep
            // the offered item's text and start a local 60 s countdown that is only shown on
            // screen; the host's own timer is what cancels the trade.
            if (state == 1 || state == 2)
            {
                _tradeId = id;
                _tradeState = (byte)state;
                _tradeOtherName = otherName;
                _tradeItemText = item != null ? TradeItemText(item) : "?";
                _tradeUntil = Time.unscaledTime + 60f;
                if (state == 1)
                {
                    Notify(PopupKind.Other, otherName + " offers you a gear trade (Shop tab, Research)",
                        new Color(0.55f, 0.9f, 0.75f), "geartrade");
                    MenuSound(UiSound.Tick);
                }
            }
            else if (state == 3)
            {
                // State 3 means the host finished the swap. removeUid is the item this player gave
                // and item is the fresh clone they receive.
                RunSave st = _store.Data;
                GearItem given = removeUid != "" ? st.FindItem(removeUid) : null;
                string givenName = given != null ? given.name : null;
                if ((givenName ?? "") == "")
                {
                    givenName = "";
                }
                string basis = givenName;
                // On the host's own player this lookup usually finds nothing, because
                // HostTradeRequest already took the item out of the same live save. Removal is
                // then skipped, so nothing is removed twice.
                if (given != null)
                {
                    Unequip(given);
                    st.inventory.Remove(given);
                }
                _gearRowText.Remove(removeUid);
                // Adding the given uid to salvaged copies the host's soft-consume rule, so that
                // uid can't be offered again even if an old copy turns up.
                if (removeUid != "" && !st.salvaged.Contains(removeUid))
                {
                    st.salvaged.Add(removeUid);
                }
                // Skipped when the uid is already in the inventory. This covers the host's own
                // player, whose clone the host has already added, and a repeated message, so the
                // item never appears twice.
                if (item != null && item.uid != "" && st.FindItem(item.uid) == null)
                {
                    // Null arrays become empty ones, so code that reads effects, modules or hidden
                    // can loop over them without a null check.
                    if (item.effects == null)
                    {
                        item.effects = System.Array.Empty<EffectDef>();
                    }
                    if (item.modules == null)
                    {
                        item.modules = System.Array.Empty<string>();
                    }
                    if (item.hidden == null)
                    {
                        item.hidden = System.Array.Empty<EffectDef>();
                    }
                    st.inventory.Add(item);
                }
                _statsDirty = true;
                _store.MarkDirty();
                // Saves at once rather than only marking the save dirty, so the swap is on disk
                // even if the session ends right after.
                _store.SaveNow();
                ClearTrade();
                BepInEx.Logging.ManualLogSource log = Plugin.Log;
                log.LogInfo("[trade] done with " + otherName + ": gave "
                    + (basis != "" ? basis : removeUid) + ", got "
                    + (item?.name ?? "?") + ".");
                Notify(PopupKind.Other, "Trade done: you got " + (item?.name ?? "an item")
                    + " from " + otherName, new Color(0.55f, 0.9f, 0.75f));
                MenuSound(UiSound.Confirm);
            }
            else
            {
                // State 4 (or anything else) is a cancel or refusal. An id of 0 comes from an
                // offer the host rejected before a trade existed. Matching the open id, or having
                // no open trade, also clears the panel, so a late cancel for an older trade does
                // not wipe a newer one.
                if (id == 0 || id == _tradeId || _tradeState == 0)
                {
                    ClearTrade();
                }
                if (text != "")
                {
                    Toast("Gear trade: " + text, new Color(1f, 0.6f, 0.45f));
                }
            }
        }

        // === HOST: trade state ==========================================

        private static bool TradeLocked(string uid)
        {
            // True while the open trade offers this uid, and for 2 s after its deadline. The extra
            // time covers the gap before HostTradeTick actually cancels the expired trade.
            return _trade != null && Time.unscaledTime < _trade.Until + 2f && _trade.FromUid == uid;
        }

        // The host's view of a loadout: its own run on its own actor, the
        // saved loadout of a joiner. Null = can't see it yet.
        private static bool IsLocalActor(int actor)
        {
            // In single player every actor counts as local, so HostRunOf then always uses the live
            // store.
            return !Game.IsMultiplayer() || actor == ClassClaims.LocalActor;
        }

        /// <summary>
        /// Gives the host the RunSave to change for an actor. The local actor gets the live store.
        /// A remote player gets their entry in SaveBook, looked up by run key and Steam id. Null is
        /// returned when the avatar or its Steam id is missing, or when the run key is temporary,
        /// and callers then refuse or cancel the trade.
        /// </summary>
        private static RunSave HostRunOf(int actor)
        {
            if (IsLocalActor(actor))
            {
                return Instance?._store.Data;
            }
            PlayerAvatar p = ContractHost.PlayerOf(actor);
            string id = p != null ? Game.SteamId(p) : "";
            return id == "" || RunStore.IsTempKey(RunInfo.Key) ? null : SaveBook.Get(RunInfo.Key, id);
        }

        /// <summary>
        /// Returns a player-facing reason why g can't be traded, or "" when it can. The checks run
        /// in order and the first one that fails wins. The null check comes first, so run is only
        /// searched for a real item.
        /// </summary>
        private static string TradeBlock(RunSave run, GearItem g)
        {
            if (g == null)
            {
                return "the host doesn't have that item (try again in a moment)";
            }
            if (run.salvaged.Contains(g.uid))
            {
                return "that item was salvaged";
            }
            if (run.IsEquipped(g))
            {
                return "unequip it first";
            }
            if (Starters.Is(g))
            {
                return "class starter items can't be traded";
            }
            if (GearX.Soulbound(g))
            {
                return "soulbound items can't be traded";
            }
            return "";
        }

        /// <summary>
        /// Sends a trade outcome to one actor. The local actor is called directly, because the host
        /// can't send to itself over the network, and everyone else gets it through
        /// Net.SendTradeState. Both paths end in OnTradeC.
        /// </summary>
        private static void TellTrade(int actor, int id, int state, int other, string otherName,
            string itemJson, string removeUid, string text)
        {
            if (IsLocalActor(actor))
            {
                Instance?.OnTradeC(id, state, other, otherName, itemJson, removeUid, text);
            }
            else
            {
                Net.SendTradeState(actor, id, state, other, otherName, itemJson, removeUid, text);
            }
        }

        /// <summary>
        /// Clears _trade only when t is still the open trade, so cancelling an older reference
        /// can't drop a newer one. Both sides always get a state-4 message with the reason.
        /// </summary>
        private static void CancelTrade(GearTrade t, string why)
        {
            if (_trade == t)
            {
                _trade = null;
            }
            TellTrade(t.From, t.Id, 4, t.To, t.ToName, "", "", why);
            TellTrade(t.To, t.Id, 4, t.From, t.FromName, "", "", why);
            Plugin.Log.LogInfo("[trade] " + t.FromName + " -> " + t.ToName + " cancelled: " + why + ".");
        }

        // HOST: cancel a trade that ran out of time, got interrupted by
        // a level, or lost a participant.
        private static void HostTradeTick()
        {
            // Runs at the start of every host trade request. The checks are ordered: timeout wins
            // over a level start, which wins over a missing player, and one call cancels at most
            // once.
            GearTrade t = _trade;
            if (t == null)
            {
                return;
            }
            if (Time.unscaledTime >= t.Until)
            {
                CancelTrade(t, "no answer in time");
            }
            else if (Game.InLevel())
            {
                CancelTrade(t, "a level started");
            }
            else if (ContractHost.PlayerOf(t.From) == null || ContractHost.PlayerOf(t.To) == null)
            {
                CancelTrade(t, "a player left");
            }
        }

        private static GearItem CloneTradeGear(GearItem g)
        {
            // A serialize/deserialize round trip gives a separate copy. The copy gets a fresh uid
            // made of the first 12 hex digits of a new GUID. The new uid is needed because the
            // original uid goes into the giver's salvaged list, and TradeBlock refuses salvaged
            // uids. Keeping the same uid would make the received item untradeable and could
            // collide with the recipient's records.
            GearItem c = Json.Deserialize<GearItem>(Json.Serialize(g, false));
            c.uid = System.Guid.NewGuid().ToString("N").Substring(0, 12);
            return c;
        }

        // HOST: a trade step from a client (actor = sender). op 0 offer
        // (a = recipient actor), 1 accept (a = trade id, s = their item),
        // 2 decline/cancel (a = trade id).
        internal static void HostTradeRequest(int actor, int op, int a, string s)
        {
            // Only the master runs trades; on other machines the call does nothing.
            if (!Game.IsMaster())
            {
                return;
            }
            // Expired or broken trades are cleared first, so a stale _trade doesn't block a new
            // offer with "another trade is open".
            HostTradeTick();
            string who = ClassClaims.NameOf(actor);
            if (op == 0)
            {
                // The first condition that holds sets the refusal reason. Offering to yourself
                // counts as an absent teammate. Only one trade can be open in the whole lobby.
                string why = !Research.On ? "research is off in this lobby"
                    : Game.InLevel() ? "trades happen in the shop"
                    : _trade != null ? "another trade is open right now (try again in a moment)"
                    : a == actor || ContractHost.PlayerOf(a) == null ? "that teammate isn't here"
                    : "";
                // Both saves are loaded only when nothing has refused the offer yet, so a refused
                // offer never touches SaveBook.
                RunSave fr = why == "" ? HostRunOf(actor) : null;
                RunSave tr = why == "" ? HostRunOf(a) : null;
                if (why == "" && (fr == null || tr == null))
                {
                    why = "the host can't see the gear yet (try again in a moment)";
                }
                GearItem gear = fr?.FindItem(s);
                if (why == "" && fr != null)
                {
                    why = TradeBlock(fr, gear);
                }
                // gear == null is checked again for the case where the offerer's save is missing:
                // then why already holds a reason and TradeBlock never ran.
                if (why != "" || gear == null)
                {
                    TellTrade(actor, 0, 4, a, "", "", "", why != "" ? why : "that item can't be traded");
                    return;
                }
                // The trade keeps only the offerer's item uid. The recipient's item is chosen when
                // they accept, which is why the host validates it then.
                GearTrade t = new()
                {
                    Id = ++_tradeSeq, From = actor, To = a, FromUid = gear.uid,
                    FromName = who, ToName = ClassClaims.NameOf(a),
                    Until = Time.unscaledTime + TradeSeconds,
                };
                _trade = t;
                string json = Json.Serialize(gear, false);
                // The recipient gets state 1 and the offerer gets state 2. Both receive the same
                // item JSON, so each panel shows what is on offer.
                TellTrade(a, t.Id, 1, actor, t.FromName, json, "", "");
                TellTrade(actor, t.Id, 2, a, t.ToName, json, "", "");
                Plugin.Log.LogInfo(string.Format("[trade] {0} offers {1} to {2} (trade {3}).",
                    t.FromName, gear.name, t.ToName, t.Id));
            }
            else if (op == 1)
            {
                GearTrade t = _trade;
                // Only the recipient can accept, and only the currently open trade id. A late
                // accept for a replaced or expired trade gets a state-4 reply addressed to that
                // id.
                if (t == null || t.Id != a || actor != t.To)
                {
                    TellTrade(actor, a, 4, 0, "", "", "", "that trade is no longer open");
                    return;
                }
                if (Game.InLevel())
                {
                    CancelTrade(t, "a level started");
                    return;
                }
                RunSave from = HostRunOf(t.From);
                RunSave to = HostRunOf(t.To);
                if (from == null || to == null)
                {
                    CancelTrade(t, "the host can't see the gear");
                    return;
                }
                // Both items are checked again at accept time, because either player may have
                // equipped, salvaged or lost the item since the offer. The first reason found is
                // prefixed with whose item it is.
                GearItem give = from.FindItem(t.FromUid);
                GearItem take = to.FindItem(s);
                string why = TradeBlock(from, give);
                if (why != "")
                {
                    why = "the offered item: " + why;
                }
                else
                {
                    why = TradeBlock(to, take);
                    if (why != "")
                    {
                        why = "your item: " + why;
                    }
                }
                if (why != "" || give == null || take == null)
                {
                    CancelTrade(t, why != "" ? why : "an item is missing");
                    return;
                }
                // Each side keeps no original: both originals are removed and their uids marked
                // salvaged, and each side gets a clone with a new uid. For example, A offers uid X
                // and B gives uid Y: A loses X, gets Y' and salvages X; B loses Y, gets X' and
                // salvages Y.
                GearItem mine = CloneTradeGear(give);   // goes to the recipient
                GearItem yours = CloneTradeGear(take);  // goes to the offerer
                from.inventory.Remove(give);            // soft consume (salvage rule)
                if (!from.salvaged.Contains(give.uid))
                {
                    from.salvaged.Add(give.uid);
                }
                from.inventory.Add(yours);
                to.inventory.Remove(take);
                if (!to.salvaged.Contains(take.uid))
                {
                    to.salvaged.Add(take.uid);
                }
                to.inventory.Add(mine);
                // The trade is closed before anyone is told, so a repeated accept finds nothing
                // open.
                _trade = null;
                // Only remote players' saves live in SaveBook. The host's own live save is written
                // by OnTradeC, which calls SaveNow on state 3.
                if (!IsLocalActor(t.From) || !IsLocalActor(t.To))
                {
                    SaveBook.MarkDirty();
                }
                Plugin.Log.LogInfo(string.Format("[trade] {0} gave {1}, {2} gave {3} (trade {4}).",
                    t.FromName, give.name, t.ToName, take.name, t.Id));
                // Each side gets the clone it receives and the uid it gave, so OnTradeC can remove
                // the original and add the clone on that player's own copy.
                TellTrade(t.From, t.Id, 3, t.To, t.ToName, Json.Serialize(yours, false), give.uid, "");
                TellTrade(t.To, t.Id, 3, t.From, t.FromName, Json.Serialize(mine, false), take.uid, "");
            }
            else
            {
                GearTrade t = _trade;
                // Cancel requests from anyone but the two participants, or for an old trade id,
                // are ignored without a reply.
                if (t == null || t.Id != a || (actor != t.From && actor != t.To))
                {
                    return;
                }
                CancelTrade(t, actor == t.From ? who + " cancelled the offer" : who + " declined");
            }
        }

        // === RESEARCH ECONOMY ===========================================
        private ResearchEconSave Econ(RunSave run)
        {
            // Creates the economy save when it is missing. The cleanup below runs once per RunSave
            // instance, tracked by reference in _resEEconFor, so calling this every second does
            // not repeat the work. A newly loaded save is cleaned again.
            var e = run.econ ?? (run.econ = new ResearchEconSave());
            if (!ReferenceEquals(_resEEconFor, run))
            {
                _resEEconFor = run;
                e.pawned ??= new List<PawnTicket>();
                // Tickets with no item and null orders are dropped, so later loops can read t.item
                // and f without checks.
                e.pawned.RemoveAll(t => t == null || t.item == null);
                e.futures ??= new List<FuturesOrder>();
                e.futures.RemoveAll(f => f == null);
                foreach (PawnTicket t in e.pawned)
                {
                    t.uid ??= "";
                    ResolveE(t.item);
                }
                if (e.nextFeatured != null)
                {
                    ResolveE(e.nextFeatured);
                }
                if (e.proto != null)
                {
                    ResolveE(e.proto);
                }
            }
            return e;
        }

        /// <summary>
        /// Replaces null strings with "" and null effect arrays with empty ones, then resolves the
        /// effect definitions, labelled with the gear name. This makes items loaded from older or
        /// partial JSON usable.
        /// </summary>
        private static void ResolveE(GearItem g)
        {
            g.modules ??= Array.Empty<string>();
            g.behavior ??= "";
            g.unique ??= "";
            g.@set ??= "";
            g.name ??= "";
            g.slot ??= "";
            g.cursed ??= "";
            g.starter ??= "";
            ClassDatabase.ResolveAll("gear " + g.name, g.effects ?? (g.effects = Array.Empty<EffectDef>()));
            ClassDatabase.ResolveAll("gear " + g.name, g.hidden ?? (g.hidden = Array.Empty<EffectDef>()));
        }

        /// <summary>
        /// A gear copy that also carries the cursed, cursedLines and starter fields over onto the
        /// clone.
        /// </summary>
        private static GearItem CopyE(GearItem g)
        {
            GearItem c = CloneGear(g);
            c.cursed = g.cursed;
            c.cursedLines = g.cursedLines;
            c.starter = g.starter;
            return c;
        }

        private void TickResearchE(PlayerAvatar local)
        {
            // GunBench ticks every frame. Everything after it is throttled on game time
            // (Time.time) in steps of 0.1 s, 0.2 s and 0.5 s.
            GunBench.Tick();
            float t = Time.time;
            // --- every 0.1 s: held-valuable tether/Hasty, Surge edge ----
            if (t < _resEFast)
            {
                return;
            }
            _resEFast = t + 0.1f;
            // The economy pass runs once per real second. It sits before the in-level checks, so
            // futures and the prototype flag also update in the shop.
            if (Time.unscaledTime >= _resESlow)
            {
                _resESlow = Time.unscaledTime + 1f;
                TickEconSlowE();
            }
            // Outside a living, loaded level the held item and spotter text are reset, so a
            // release or a stale readout can't carry over into the next level.
            if (local == null || !Game.InLevel() || Game.IsLoading() || !Game.IsAlive(local))
            {
                _resEHeld = null;
                _resESpotText = "";
                return;
            }
            int lvl = RunInfo.LevelIndex;
            // On a new level the once-per-level perk flags reset, the timers restart, and the
            // first capacitor proc is set for level start plus the clamped stat. A stat of 45
            // fires after 45 s; a stat of 10 is raised to 30 s.
            if (_resELevel != lvl)
            {
                _resELevel = lvl;
                _resESmoke = _resEDecoy = _resEFlash = _resESecondWind = false;
                _resEStill = _resESprint = 0f;
                _resEStaticAt = _resEMedicAt = t;
                _resECapAt = t + Mathf.Clamp(GearStat("gear.proto_capacitor"), 30f, 300f);
                _resELastPos = local.transform.position;
            }
            var grab = PhysGrabber.instance;
            PhysGrabObject held = grab != null && Game.Get<bool>(grab, "grabbed", false)
                ? Game.Get<PhysGrabObject>(grab, "grabbedPhysGrabObject", null) : null;
            // Perk effects here run only when the held object changes, not every tick.
            if (held != _resEHeld)
            {
                // Tether fires on release: something was held last tick and nothing is held now.
                // The host gets the released object's position and view id; a view id of 0 means
                // no networked object, and nothing is sent.
                if (_resEHeld != null && held == null && GearStat("gear.tether") > 0f)
                {
                    int vid = ClassHost.ViewId(_resEHeld);
                    if (vid != 0)
                    {
                        Net.SendClassAction(ClassHost.Act.ResE1, _resEHeld.transform.position,
                            Array.Empty<float>(), vid);
                    }
                }
                float hasty = Mathf.Clamp(GearStat("gear.hasty"), 0f, 25f);
                // Hasty only counts when the valuable is the thing held.
                bool valuable = held != null && hasty > 0f && t >= _resEHastyAt
                    && (held.GetComponent<ValuableObject>() != null
                        || held.GetComponentInParent<ValuableObject>() != null);
                if (valuable)
                {
                    _resEHastyAt = t + 3f;
                    AddSelfDyn(Stat.MoveSpeed, hasty, 3f);
                    AddSelfDyn(Stat.SprintSpeed, hasty, 3f);
                }
                _resEHeld = held;
            }
            PlayerController pc = PlayerController.instance;
            bool sprint = pc != null && Game.Get<bool>(pc, "sprinting", false);
            float surge = Mathf.Clamp(GearStat("gear.proto_surge"), 0f, 40f);
            // Surge fires on the rising edge of sprinting (not sprinting last tick, sprinting
            // now), at most every 20 s, so holding sprint does not retrigger it.
            if (sprint && !_resEWasSprint && surge > 0f && t >= _resESurgeAt)
            {
                _resESurgeAt = t + 20f;
                AddSelfDyn(Stat.SprintSpeed, surge, 3f);
                Toast("Surge!", new Color(0.6f, 0.9f, 1f));
            }
            _resEWasSprint = sprint;
            // ~5 Hz raycast for the threat spotter readout.
            if (t >= _resESpot)
            {
                _resESpot = t + 0.2f;
                _resESpotText = GearStat("gear.spotter") > 0f ? SpotE() : "";
            }
            if (t < _resEHalf)
            {
                return;
            }
            _resEHalf = t + 0.5f;
            TickArsenalHalfE(local, t, sprint, pc);
        }

        // Spotter readout: ValuableObject in the crosshair + its value.
        private string SpotE()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return "";
            }
            Transform tr = cam.transform;
            // The ray starts 0.3 units in front of the camera and reaches 12 units. It tests every
            // layer (-1) and ignores triggers, so trigger volumes don't hide the valuable behind
            // them.
            if (!Physics.Raycast(tr.position + tr.forward * 0.3f, tr.forward, out RaycastHit hit, 12f,
                    -1, QueryTriggerInteraction.Ignore) || hit.collider == null)
            {
                return "";
            }
            ValuableObject v = hit.collider.GetComponentInParent<ValuableObject>();
            if (v == null)
            {
                return "";
            }
            float val = Game.Get<float>(v, "dollarValueCurrent", 0f);
            // Written as a negated comparison, so NaN is also rejected along with zero and
            // negative values.
            if (!(val > 0f))
            {
                return "";
            }
            // N0 rounds to whole dollars with the current culture's group separators; 12345.6
            // shows as $12,346 in an English culture.
            return "$" + val.ToString("N0");
        }

        private void TickArsenalHalfE(PlayerAvatar local, float now, bool sprinting, PlayerController pc)
        {
            Vector3 pos = local.transform.position;
            // --- motion tracking (Steady/Momentum) ----------------------
            if ((pos - _resELastPos).sqrMagnitude < 0.01f)
            {
                _resEStill += 0.5f;
            }
            else
            {
                _resEStill = 0f;
            }
            _resELastPos = pos;
            _resESprint = sprinting ? _resESprint + 0.5f : 0f;
            float steady = Mathf.Clamp(GearStat("gear.steady"), 0f, 30f);
            if (steady > 0f && _resEStill >= 1.5f)
            {
                // Buffs here last 0.5 s, the same as this tick's period, so they stay on without
                // gaps while the condition holds and stop within one tick after it ends.
                AddSelfDyn(Stat.DamageTaken, -steady, 0.5f);
            }
            float momentum = Mathf.Clamp(GearStat("gear.momentum"), 0f, 25f);
            // Momentum needs 3 s of unbroken sprinting, which means six half-second ticks in a
            // row.
            if (momentum > 0f && _resESprint >= 3f)
            {
                AddSelfDyn(Stat.SprintSpeed, momentum, 0.5f);
            }
            PlayerHealth ph = local.playerHealth;
            int hp = ph != null ? Game.Health(ph) : 0;
            // Max health is at least 1, so the percentage checks below have a positive base.
            int maxHp = ph != null ? Mathf.Max(1, Game.MaxHealth(ph)) : 1;
            // --- Second Wind (once per level, <35% HP) ------------------
            if (ph != null)
            {
                float wind = Mathf.Clamp(GearStat("gear.second_wind"), 0f, 100f);
                // Once per level, below 35% health. With max 100 it fires at 34 HP or less. With
                // wind 50, EnergyStart 100 and EnergyCurrent 20, energy becomes min(100, 20 + 50)
                // = 70.
                if (wind > 0f && !_resESecondWind && hp < maxHp * 0.35f && pc != null)
                {
                    _resESecondWind = true;
                    float start = Game.Get<float>(pc, "EnergyStart", 0f);
                    float cur = Game.Get<float>(pc, "EnergyCurrent", 0f);
                    Game.Set(pc, "EnergyCurrent", Mathf.Min(start, cur + start * wind / 100f));
                    Toast("Second Wind", new Color(0.6f, 0.9f, 1f));
                }
                if (GearStat("shop.smoke") > 0f && !_resESmoke && hp < maxHp * 0.5f)
                {
                    _resESmoke = true;
                    // The float payload picks the effect for ResE2: 1 goes with the smoke toast
                    // here, 2 with the decoy and 3 with the flash.
                    Net.SendClassAction(ClassHost.Act.ResE2, pos, new float[] { Research.EKindSmoke }, 0);
                    Toast("Smoke Canister!", new Color(0.8f, 0.8f, 0.85f));
                }
                // --- Bulwark (under 30% HP) -----------------------------
                float bulwark = Mathf.Clamp(GearStat("gear.proto_bulwark"), 0f, 40f);
                if (bulwark > 0f && hp < maxHp * 0.3f)
                {
                    AddSelfDyn(Stat.DamageTaken, -bulwark, 0.5f);
                }
                // --- Mender (standing still) ----------------------------
                float mender = Mathf.Clamp(GearStat("gear.proto_mender"), 0f, 5f);
                if (mender > 0f && _resEStill >= 3f && hp < maxHp && !Difficulty.IronBodies)
                {
                    // Heals every half second while the player has been still for 3 s.
                    // Mathf.RoundToInt rounds halves to even, so mender 3 heals 2 and mender 1
                    // heals 1 (the Max keeps it at least 1).
                    Game.HealSelf(ph, Mathf.Max(1, Mathf.RoundToInt(mender / 2f)));
                }
            }
            // --- nearest-enemy reader: decoy, flash, static field -------
            bool decoy = GearStat("shop.decoy") > 0f && !_resEDecoy;
            bool flash = GearStat("shop.flash") > 0f && !_resEFlash;
            float staticS = Mathf.Clamp(GearStat("gear.proto_static"), 0f, 3f);
            bool staticOn = staticS > 0f && now >= _resEStaticAt;
            if (decoy || flash || staticOn)
            {
                // Squared distances are compared, so the ranges below are 6, 3 and 4 units. With
                // no living enemies nearest stays at MaxValue and none of the three fires.
                float nearest = float.MaxValue;
                foreach (EnemyHealth e in Game.LivingEnemies())
                {
                    float d = (e.transform.position - pos).sqrMagnitude;
                    if (d < nearest)
                    {
                        nearest = d;
                    }
                }
                if (decoy && nearest <= 36f)
                {
                    _resEDecoy = true;
                    Camera cam = Camera.main;
                    // The decoy lands 10 units ahead on the horizontal plane. When the player
                    // looks almost straight up or down, the flattened vector is nearly zero, so
                    // the body's forward is used instead.
                    Vector3 fwd = cam != null ? cam.transform.forward : local.transform.forward;
                    fwd.y = 0f;
                    if (fwd.sqrMagnitude < 0.01f)
                    {
                        fwd = local.transform.forward;
                    }
                    Net.SendClassAction(ClassHost.Act.ResE2, pos + fwd.normalized * 10f, new float[] { Research.EKindPing }, 0);
                    Toast("Decoy Whistle thrown", new Color(0.8f, 0.85f, 1f));
                }
                if (flash && nearest <= 9f)
                {
                    _resEFlash = true;
                    Net.SendClassAction(ClassHost.Act.ResE2, pos, new float[] { Research.EKindFlash }, 0);
                    Toast("Flash Charge!", new Color(1f, 1f, 0.8f));
                }
                if (staticOn && nearest <= 16f)
                {
                    // Static Field is not once per level; it re-arms 20 s after each trigger.
                    _resEStaticAt = now + 20f;
                    Net.SendEnemyEffect(pos, 4f, 0, staticS, 0f, 0f);
                    Toast("Static Field", new Color(0.6f, 0.9f, 1f));
                }
            }
            // Field Medic
            float medic = Mathf.Clamp(GearStat("gear.proto_medic"), 0f, 3f);
            // Every 4 s, heals each other living teammate within 8 units (64 squared) who is below
            // max health by the rounded stat.
            if (medic > 0f && now >= _resEMedicAt && !Difficulty.IronBodies)
            {
                _resEMedicAt = now + 4f;
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || p == local || !Game.IsAlive(p) || p.playerHealth == null)
                    {
                        continue;
                    }
                    if ((p.transform.position - pos).sqrMagnitude > 64f)
                    {
                        continue;
                    }
                    if (Game.Health(p.playerHealth) < Game.MaxHealth(p.playerHealth))
                    {
                        Game.HealOther(p.playerHealth, Mathf.RoundToInt(medic));
                    }
                }
            }
            // Capacitor proc: refunds one ability charge
            float capG = GearStat("gear.proto_capacitor");
            if (capG > 0f && now >= _resECapAt)
            {
                // The timer re-arms even when no charge can be refunded, so a proc that lands
                // while charges are full is used up.
                _resECapAt = now + Mathf.Clamp(capG, 30f, 300f);
                if (Current != null && _charges < MaxCharges)
                {
                    RefundCharge();
                    Toast("Capacitor: +1 ability charge", new Color(1f, 0.74f, 0.22f));
                }
            }
        }

        private void TickEconSlowE()
        {
            RunSave run = _store.Data;
            ResearchEconSave e = Econ(run);
            // Futures orders mature at their milestone.
            if (e.futures.Count > 0 && RunShape.Cur.Seq > 0 && !Game.IsLoading())
            {
                var rng = new System.Random();
                // Loops backwards, so RemoveAt doesn't skip the next order.
                for (int i = e.futures.Count - 1; i >= 0; i--)
                {
                    FuturesOrder o = e.futures[i];
                    // An order matures once the run's milestone count passes its at value. The
                    // gear is rolled at the clamped rarity, is worth nothing on sale, and keeps
                    // the price paid as its scrap value.
                    if (RunShape.Cur.Milestones > o.at)
                    {
                        e.futures.RemoveAt(i);
                        GearItem g = Gear.RollExact(rng,
                            Mathf.Clamp(o.rarity, 0, Gear.MaxRarity), null, false);
                        g.freeValue = 0;
                        g.scrapIn = Mathf.Max(0, o.paid);
                        GiveGear(g, "Futures crate");
                        _store.MarkDirty();
                    }
                }
            }
            // Prototype bought: a proto in the inventory or sold from the stock flips the flag.
            if (!e.protoBought && e.proto != null
                && (run.inventory.Exists(g => ResearchEcon.IsProto(g))
                    || run.shopStock.Exists(s => s.sold && ResearchEcon.IsProto(s.item))))
            {
                e.protoBought = true;
                _store.MarkDirty();
            }
        }

        // === RESEARCH DRAW LAYER + TRACERS (HUD only) ==================

        private void DrawResearchHudE(float vw, float vh)
        {
            // Drawing only on Repaint avoids drawing twice per frame for layout and input events.
            if (Event.current.type != EventType.Repaint || !Game.InLevel())
            {
                return;
            }
            if (_resESpotText != "")
            {
                float w = 240f, h = LineH(_bodyCenterB) + 2f;
                ShadowLabel(new Rect(vw / 2f - w / 2f, vh / 2f + 28f, w, h),
                    _resESpotText, _bodyCenterB, new Color(1f, 0.85f, 0.35f), 2f);
            }
            if (_resETracer.Count == 0)
            {
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            float now = Time.time, ui = Mathf.Max(0.01f, _lastUiScale);
            float bl = LineH(_smallCenter) + 2f;
            foreach (EnemyHealth e in Game.LivingEnemies())
            {
                // _resETracer maps an enemy view id to the game time when its mark ends. Expired
                // entries are skipped here rather than removed.
                if (e == null || !_resETracer.TryGetValue(Elites.ViewId(e), out float until) || until < now)
                {
                    continue;
                }
                Vector3 sp = Game.ToScreen(cam, BossCenter(e));
                // A non-positive depth means the point is behind the camera, and its projected
                // position would be mirrored.
                if (sp.z <= 0f)
                {
                    continue;
                }
                // Screen space has its origin at the bottom left while GUI space has it at the top
                // left, so y is flipped and both axes are divided by the UI scale.
                float x = sp.x / ui, y = (Screen.height - sp.y) / ui;
                if (x < 0f || x > vw || y < 0f || y > vh)
                {
                    continue;
                }
                // The box shrinks with depth: 700/10 gives 70 at 10 units, and a depth of 3 would
                // give 233, which is clamped to 110.
                float s = Mathf.Clamp(700f / Mathf.Max(1f, sp.z), 26f, 110f);
                Border(new Rect(x - s / 2f, y - s / 2f, s, s), TracerCol, 2f);
                ShadowLabel(new Rect(x - 70f, y - s / 2f - bl, 140f, bl), "MARKED", _smallCenter, TracerCol, 2f);
            }
        }

        // A new level started: drop the tracer marks, the held item and
        // the spotter readout.
        private void ResearchLevelStartClientE()
        {
            // Run on the client at each level start, so marks, the held reference and the readout
            // don't carry over between levels.
            _resETracer.Clear();
            _resEHeld = null;
            _resESpotText = "";
        }
    }
}
