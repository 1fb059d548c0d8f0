/*
 * Carries all of the mod's multiplayer traffic over one Photon event code. Each outgoing helper
 * wraps a typed payload with a fixed key and protocol number and raises it reliably to the master,
 * to the other players, to everyone or to one actor; on the host or in a solo game most helpers
 * apply the effect locally instead. OnEvent drops foreign events and peers on a different
 * protocol, and passes matching ones to NetDebug.Receive. Dispatch and its sub-handlers switch on
 * the message type and check the roles involved: some messages are only acted on by the master,
 * others only when the master sent them. They bound each value before calling the game-side
 * handlers. Requests that move scrap or change saves carry a request id and go through
 * NetReliability's Replay and Remember, so a repeated request gets the stored answer instead of a
 * second decision. Init must run before any event can arrive.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    // Message types and payloads (all are wrapped object[] on event code 150):
    //  1  EnemyEffect   [x,y,z,radius,damage,stun,markPct,markSec]  -> master applies (client request)
    //  2  TeamXp        (byte TeamXp)                               -> all apply
    //  3  RunInfo       [key,level,freshToken,contracts,runId]      -> others (master)
    //  4  RequestRunInfo()                                          -> master resends run info, settings, elites, contracts
    //  5  EliteMark     [viewId,mods,tier]                          -> others apply
    //  6  Combat        [weaponDamage,bleed,stun,lifesteal,protect,appraise,appraiseRare,appraiseRadius,noise,scrap] -> master
    //  7  Pick          (string classId)                            -> others
    //  8  AskPicks      ()                                          -> others resend their pick and state
    //  9  Settings      [keys,values,version,modVersion]            -> others (master)
    // 10  BuyRequest    [requestId,item,clientCost]                 -> master
    // 11  BuyResult     [requestId,ok,charged,reason]               -> requester
    // 12  XpDebug       (int amount)                                -> others (master's debug gift)
    // 13  PerkInventory (string[] perkIds)                          -> master
    // 14  PurchaseNotice[playerName,item,charged]                   -> all
    // 15  UpgradeUsed   [actor,key,viewId]                          -> all; that actor applies it
    // 16  Appraised     [gained,count,rarity]                       -> that actor
    // 17  Aura          [guard,guardRadius,stabilize,stabRadius,link,linkRadius,inspire,inspireRadius,inspireSpeed,inspireGrip] -> others
    // 18  AskProgress   [key,steamId]                               -> master answers 19
    // 19  SendProgress  [key,json]                                  -> the asking client
    // 20  PushProgress  [key,steamId,json]                          -> master stores it
    // 21  RequestPushes ()                                          -> others save their run now
    // 22  Balance       [balance,delta,reason]                      -> that actor ("!" reason: a failure toast)
    // 23  Gift          [toActor,amount]                            -> master moves scrap to another player
    // 24  AttrAlloc     [reqId,key,json]                            -> master answers 25
    // 25  AttrResult    [reqId,ok,why,serverJson]                   -> the asking client
    // 26  HealNotice    [amount,kind,source,ownHeal]                -> the healed player
    // 27  Commit        [reqId,type,key,payload]                    -> master answers 28
    // 28  CommitResult  [reqId,type,ok,reason,note]                 -> the asking client
    // 29  ClassAction   [act,x,y,z,values,viewId,id]                -> master answers 35
    // 30  AllyBuff      [speed,grip,guard,seconds,hp%,stam%,source] -> one player
    // 31  Notice        [kind,value,text]                           -> one player
    // 32  Fx            [kind,x,y,z,radius,seconds]                 -> others (master)
    // 33  ClassStats    [payload,grab,throw]                        -> others
    // 34  BetState      [viewId,actor,mult,remaining,armed,msg]     -> others (master)
    // 35  ActionAck     (int id)                                    -> the acting client
    // 36  ScanShared    [viewIds,seconds,x,y,z]                     -> others
    // 37  TeamHealth    [actors,hp,max,down]                        -> others (master)
    // 38  Salv          [reqId,uid,bulk]                            -> master answers 39
    // 39  SalvResult    [reqId,ok,uid,scrap,why]                    -> the asking client
    // 41-63: watch ping, gun state, hook line, highlights, call-out, parts, team contracts, curse,
    //        settings ack/ask, account summary, starter scrap, perk events, contracts, late join,
    //        scaling, run shape and research, roster.
    internal sealed class Net : IOnEventCallback
    {
        /// <summary>
        /// Every message of every type goes out on this single code. OnEvent tells this mod's
        /// events apart from other traffic on the same code only by the key at index 0 of the
        /// payload.
        /// </summary>
        const byte EventCode = 150;
        /// <summary>
        /// Written at index 0 of every wrapped payload and compared exactly on receipt. A peer
        /// whose build has a different value is treated as foreign traffic: its events are warned
        /// about and dropped, not version-checked.
        /// </summary>
        const int EventKey = 1397903431;
        /// <summary>
        /// Compared exactly on receipt, so any difference drops all of that peer's messages. An int
        /// lower than this is reported as an older build; anything else, including a non-int, is
        /// reported as newer. When the mismatched peer is the host, settings sync is blocked on
        /// this machine.
        /// </summary>
        const int ProtocolVersion = 4;
        /// <summary>
        /// Sent with every settings broadcast and quoted in mismatch warnings and popups. Nothing
        /// here compares it to a peer's value; only the protocol number decides compatibility.
        /// </summary>
        const string ModVersion = "1.0.88";

        /// <summary>
        /// These numbers are the wire format: the byte is written as the third element of the
        /// wrapper, so every peer must agree on them. No type uses 40. Types 59, 61 and 62 are
        /// families whose first payload element picks a sub-kind from the constants below.
        /// </summary>
        const byte MsgEnemyEffect = 1, MsgTeamXp = 2, MsgRunInfo = 3, MsgRequestRunInfo = 4, MsgElite = 5,
            MsgCombat = 6, MsgPick = 7, MsgAskPicks = 8, MsgSettings = 9, MsgBuyRequest = 10, MsgBuyResult = 11,
            MsgXpDebug = 12, MsgPerkInventory = 13, MsgPurchaseNotice = 14, MsgUpgradeUsed = 15, MsgAppraised = 16,
            MsgAura = 17, MsgAskProgress = 18, MsgSendProgress = 19, MsgPushProgress = 20, MsgRequestPushes = 21,
            MsgBalance = 22, MsgGift = 23, MsgAttrAlloc = 24, MsgAttrResult = 25, MsgHealNotice = 26, MsgCommit = 27,
            MsgCommitResult = 28, MsgClassAction = 29, MsgAllyBuff = 30, MsgNotice = 31, MsgFx = 32, MsgClassStats = 33,
            MsgBetState = 34, MsgActionAck = 35, MsgScanShared = 36, MsgTeamHealth = 37, MsgSalv = 38, MsgSalvResult = 39,
            MsgWatchPing = 41, MsgGunState = 42, MsgHookLine = 43, MsgHighlightStats = 44, MsgHighlightCard = 45,
            MsgCallOut = 46, MsgPartDrop = 47, MsgPartTake = 48, MsgPartGrant = 49, MsgTeamOffer = 50, MsgTeamVote = 51,
            MsgTeamState = 52, MsgCurse = 53, MsgSettingsAck = 54, MsgAskSettings = 55, MsgAccountSummary = 56,
            MsgStarterRequest = 57, MsgPerkEvent = 58, MsgContract = 59, MsgLateJoin = 60, MsgScaling = 61,
            MsgModule = 62, MsgRoster = 63;

        // Contract sub-kinds (message 59).
        const byte CAccept = 1, CDrop = 2, CReroll = 3, CClaim = 4, CReply = 5, CEvent = 6, CRival = 7, CAssist = 8;

        // Late join sub-kinds (message 60).
        const byte JoinWelcome = 1, JoinNeedModules = 2, JoinReady = 3, JoinNote = 4, JoinAnnounce = 5, JoinDestroyed = 6, JoinSpawnAsk = 7;

        // Scaling sub-kind (message 61).
        const byte ScaleTable = 1;

        // Run shape sub-kinds (message 62). Route vote / recap and heat vote / second wind share a number;
        // the direction (to the master or from it) tells them apart.
        const byte KSync = 1, KVote = 2, KTake = 3, KTook = 4, KRouteVote = 5, KRecap = 5, KHeatVote = 6, KClaim = 6,
            KVamp = 7, KFine = 8, KMarket = 20;

        // Research sub-kinds (message 62).
        const byte KMine = 21, KLobby = 22, KData = 23, KSamples = 24, KHaggle = 25, KHaggleRoll = 26, KAsc = 27, KAscWin = 28,
            KTraits = 29, KTraitWord = 30, KPawnReq = 31, KPawnRes = 32, KTracer = 33, KFieldState = 39, KCrew = 47,
            KCrewVote = 48, KUplink = 49, KTradeReq = 50, KTradeState = 51, KBorrowAsk = 52, KBorrowList = 53, KPlayerTraits = 55;

        /// <summary>
        /// Travels as a single byte in message 2 and is cast straight back on receipt, so the
        /// underlying values are part of the wire format.
        /// </summary>
        public enum TeamXp : byte
        {
            Extraction = 1,
            LevelComplete = 2,
        }

        /// <summary>
        /// The single callback target registered with Photon. Holding it lets Init detect that
        /// registration already happened.
        /// </summary>
        static Net _instance;

        /// <summary>
        /// Maps an actor number to the Time.unscaledTime of its last event that carried the right
        /// key. The entry is written before the protocol check, so a peer on a mismatched version
        /// still counts as heard. Nothing in this class removes entries.
        /// </summary>
        public static readonly Dictionary<int, float> HeardFrom = new Dictionary<int, float>();
        /// <summary>
        /// Actors the master has already warned about, and possibly removed, for a version
        /// mismatch. Because the set is static and never cleared here, each actor gets the popup
        /// and kick decision once per process.
        /// </summary>
        static readonly HashSet<int> OldVersionTold = new HashSet<int>();

        /// <summary>
        /// A second call returns at once. The instance is assigned before registration is tried, so
        /// if AddCallbackTarget throws, later calls won't retry and this machine receives no mod
        /// events.
        /// </summary>
        public static void Init()
        {
            if (_instance != null) return;
            _instance = new Net();
            try { PhotonNetwork.AddCallbackTarget(_instance); }
            catch (Exception e) { Plugin.Log.LogError("Photon callbacks unavailable: " + e.Message); }
        }

        /// <summary>
        /// True only in a multiplayer session that is also inside a Photon room. Nearly every
        /// helper branches on it to decide between raising an event and handling the effect
        /// locally.
        /// </summary>
        static bool Online => Game.IsMultiplayer() && PhotonNetwork.InRoom;

        // A message on the shared event code 150: [key, protocol, type, payload].
        // Events from other mods on the same code don't carry this key at index 0.
        static object[] Wrap(byte type, object payload) { return new object[] { EventKey, Net.ProtocolVersion, type, payload }; }

        /// <summary>
        /// Sends every message reliable. The NetMeter receiver count is an estimate: one for the
        /// master, otherwise the room's player count minus this player, never below one. A room of
        /// 4 counts 3 even for ReceiverGroup.All, which also delivers to the sender.
        /// </summary>
        static void Send(byte type, object payload, ReceiverGroup to)
        {
            if (NetMeter.On) NetMeter.Sent(type, payload, to == ReceiverGroup.MasterClient ? 1 : Mathf.Max(1, PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount - 1 : 1));
            PhotonNetwork.RaiseEvent(EventCode, Wrap(type, payload),
                new RaiseEventOptions { Receivers = to }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Addresses one actor number through TargetActors and is metered as a single receiver.
        /// Nothing here checks that the actor is still in the room.
        /// </summary>
        static void SendTo(byte type, object payload, int actor)
        {
            if (NetMeter.On) NetMeter.Sent(type, payload, 1);
            PhotonNetwork.RaiseEvent(EventCode, Wrap(type, payload),
                new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        // Clients request from the master; the host (or a solo game) applies directly.
        public static void SendEnemyEffect(Vector3 origin, float radius, int damage, float stunSeconds,
            float markPct = 0f, float markSeconds = 0f)
        {
            // The master, or a solo player, applies the area effect at once. A client can't hurt
            // enemies itself, so it ships the raw numbers to the master. Both paths clamp: the
            // master's Dispatch clamps the request, and ApplyEnemyEffect clamps again.
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                ApplyEnemyEffect(origin, radius, damage, stunSeconds, markPct, markSeconds);
                return;
            }
            Send(MsgEnemyEffect, new object[] { origin.x, origin.y, origin.z, radius, damage, stunSeconds, markPct, markSeconds }, ReceiverGroup.MasterClient);
        }

        // Save transfer: a client asks the host for its run save (answered with 19),
        // and pushes its own save to the host.
        public static void AskProgress(string key, string steamId)
        {
            // Does nothing on the host or offline. The master answers with message 19, carrying
            // the save only when the key matches its current run; the client passes its Steam ID,
            // but the master trusts the avatar's own ID when it has one.
            if (Online && !PhotonNetwork.IsMasterClient)
                Send(MsgAskProgress, new object[] { key, steamId }, ReceiverGroup.MasterClient);
        }
        public static void PushProgress(string key, string steamId, string json)
        {
            // The master ignores a push for a run key other than its current one, for a temporary
            // key, or with empty JSON. It also ignores the Steam ID sent here and looks up the
            // sender's own.
            if (Online && !PhotonNetwork.IsMasterClient)
                Send(MsgPushProgress, new object[] { key, steamId, json }, ReceiverGroup.MasterClient);
        }
        // The host asks the other players to save their run now.
        public static void RequestPushes()
        {
            // The byte payload is a placeholder. Receivers only check that the sender is the
            // master, then save their run at once, which normally leads them to push it back.
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgRequestPushes, (byte)0, ReceiverGroup.Others);
        }

        // The Steam ID of the player behind an actor, cross-checked with the one they claim.
        static string SenderSteamId(int actor, string claimed)
        {
            // Scans the player list for the avatar whose actor number matches and returns that
            // avatar's Steam ID whenever it isn't empty, logging a warning if a non-empty claim
            // differs. Example: actor 3 claims A but its avatar reports B, so B is returned and
            // logged. With no such avatar the claim comes back unchanged; every caller here that
            // passes "" treats the resulting "" as not verified.
            foreach (var players in Game.Players())
            {
                if (players == null || Game.ActorNumber(players) != actor) continue;
                string actual = Game.SteamId(players);
                if (!string.IsNullOrEmpty(actual))
                {
                    if (actual != claimed && claimed != "")
                        Plugin.Log.LogWarning($"Player {actor} claimed Steam ID {claimed} but is {actual}; using {actual}.");
                    return actual;
                }
            }
            return claimed;
        }

        // A player's visible name (Photon nickname).
        public static string PlayerNameOf(int actor) { return PlayerName(actor); }
        /// <summary>
        /// Returns "" when there's no room, no player with that number, or when the lookup throws.
        /// Used in logs, popups and heal names, where an empty name is harmless.
        /// </summary>
        static string PlayerName(int actor)
        {
            try { return PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? ""; }
            catch { return ""; }
        }

        // Class team aura.
        public static void SendAura(RpgRuntime.Aura a)
        {
            // Goes to the other players only; the local aura never comes back through here.
            // Receivers clamp every field, and a payload with six to nine values leaves the four
            // inspire fields at zero.
            if (!Online) return;
            Send(MsgAura, new object[] { a.Guard, a.GuardRadius, a.Stabilize, a.StabilizeRadius, a.Link, a.LinkRadius, a.Inspire, a.InspireRadius, a.InspireSpeed, a.InspireGrip }, ReceiverGroup.Others);
        }

        public static void BroadcastTeamXp(TeamXp kind)
        {
            // Offline the XP is applied directly. Online the event goes to All, which includes the
            // sender, so the local copy is applied when the echo reaches Dispatch. That case has
            // no sender check.
            if (!Online) { RpgRuntime.Instance?.OnTeamXp(kind); return; }
            Send(MsgTeamXp, (byte)kind, ReceiverGroup.All);
        }

        public static void BroadcastRunInfo()
        {
            // RunInfo is refreshed even offline, so the host's own values are current before
            // anything reads them. Settings are broadcast afterwards in every case, and
            // BroadcastSettings sends only from the master.
            RunInfo.RefreshAsHost();
            if (Online)
                Send(MsgRunInfo, new object[] { RunInfo.Key, RunInfo.LevelIndex, RunInfo.FreshToken, RunInfo.ContractCount, RunInfo.RunId }, ReceiverGroup.Others);
            BroadcastSettings();
        }

        public static void RequestRunInfo()
        {
            // The master answers with scaling for this sender, run info and settings for everyone,
            // elite marks, team contracts and this sender's copy of the run shape.
            if (Online && !PhotonNetwork.IsMasterClient)
                Send(MsgRequestRunInfo, (byte)0, ReceiverGroup.MasterClient);
        }

        public static void BroadcastElite(int viewId, EliteMod mods, int tier)
        {
            // The mod flags are sent as an int and cast back to EliteMod on receipt; the master
            // ignores this message.
            if (Online) Send(MsgElite, new object[] { viewId, (int)mods, tier }, ReceiverGroup.Others);
        }

        public static void SendCombat(HostDirector.Combat c)
        {
            // Only a client reports, since the host keeps its own numbers locally. The master
            // clamps every field against the config caps before storing them, so raising a cap in
            // config is the way to let higher values through.
            if (!Online || PhotonNetwork.IsMasterClient) return;
            Send(MsgCombat, new object[] { c.WeaponDamage, c.BleedOnHit, c.StunOnHit, c.Lifesteal, c.ItemProtection, c.Appraise, c.AppraiseRare, c.AppraiseRadius, c.Noise, c.ScrapBonus }, ReceiverGroup.MasterClient);
        }

        public static void SendPick(string classId)
        {
            // A null class id is sent as "", and receivers also turn non-strings into "".
            if (Online) Send(MsgPick, classId ?? "", ReceiverGroup.Others);
        }

        public static void SendRoster(string text)
        {
            // Sub-kind 1 of message 63: the roster text, sent from the master. Receivers apply it
            // only when they aren't the master and the sender is the host.
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgRoster, new object[] { (byte)1, text ?? "" }, ReceiverGroup.Others);
        }
        public static void SendRosterChoosing(bool on)
        {
            // Sub-kind 2: this player's choosing flag. Only the master acts on it, recording it
            // against the sender's actor number.
            if (Online) Send(MsgRoster, new object[] { (byte)2, on }, ReceiverGroup.MasterClient);
        }

        public static void AskPicks()
        {
            // Receivers re-announce their current class and resend their state. The handler has no
            // sender or role check, so any peer can trigger it.
            if (Online) Send(MsgAskPicks, (byte)0, ReceiverGroup.Others);
        }

        /// <summary>
        /// Master only. A positive actor gets a private copy, which is how a single client's ask is
        /// answered; the default of -1 sends to everyone else. The payload is the key and value
        /// arrays from SettingsSync.Snapshot, the settings version and the mod version. Receivers
        /// refuse more than 2000 keys and cut the mod version to 32 characters.
        /// </summary>
        public static void BroadcastSettings(int toActor = -1)
        {
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            SettingsSync.Snapshot(out string[] keys, out string[] values);
            var payload = new object[] { keys, values, SettingsSync.Version, Net.ModVersion };
            if (toActor > 0) SendTo(MsgSettings, payload, toActor);
            else Send(MsgSettings, payload, ReceiverGroup.Others);
        }

        public static void SendSettingsAck(int version, string modVersion)
        {
            // Reports which settings version and mod version this client applied. The master reads
            // a non-int version as 0 and cuts the mod string to 32 characters.
            if (Online && !PhotonNetwork.IsMasterClient)
                Send(MsgSettingsAck, new object[] { version, modVersion ?? "" }, ReceiverGroup.MasterClient);
        }

        public static void AskSettings()
        {
            // Answered by the master with a private settings broadcast to this actor only.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgAskSettings, (byte)0, ReceiverGroup.MasterClient);
        }

        // Host: removes a player (MasterClient only; does nothing otherwise).
        public static void Kick(int actor)
        {
            // Never closes the local player's own connection, and does nothing unless this machine
            // is the master. Photon exceptions are logged as warnings instead of thrown, so a
            // failed removal can't break OnEvent, which calls this.
            try
            {
                if (!Online || !PhotonNetwork.IsMasterClient) return;
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                if (p != null && !p.IsLocal) PhotonNetwork.CloseConnection(p);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[settings] couldn't remove player {actor}: {e.Message}"); }
        }

        // Shop purchase. The host makes the decision: it holds each player's wallet.
        public static void Buy(int requestId, string item, int cost)
        {
            // The host's own purchase is decided with isLocal set, which skips the rate limit and
            // takes the wallet from LocalSteamId. The result goes straight to OnBuyResult with the
            // caller's request id, and a successful buy is announced only online. A client's
            // request goes to the master, which replies with message 11 to that client alone.
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                int actor = ClassClaims.LocalActor;
                var (ok, charged, reason) = HostDecide(actor, item, cost, true);
                RpgRuntime.Instance?.OnBuyResult(requestId, ok, charged, reason);
                if (ok && Online) AnnouncePurchase(actor, item, charged);
                return;
            }
            Send(MsgBuyRequest, new object[] { requestId, item, cost }, ReceiverGroup.MasterClient);
        }

        // Empty reason if accepted; otherwise why. The host prices the item itself (haggle,
        // reroll steps) and never charges less than its own price.
        static (bool ok, int charged, string reason) HostDecide(int actor, string item, int clientCost, bool isLocal)
        {
            // An item named "buyback:" followed by an id is priced by ShopX from the id after that
            // 8-character prefix. Every other item uses the shop's base price.
            bool buyback = item.StartsWith("buyback:", StringComparison.Ordinal);
            int price = buyback ? ShopX.HostBuybackPrice(actor, item.Substring(8)) : Shop.HostBasePrice(item);
            // A zero or negative price means the host doesn't sell the item. This check runs
            // before the open check, so an unknown item is reported as such even while the shop is
            // closed.
            if (price <= 0) return (false, 0, "unknown item");
            // The haggle multiplier applies to regular items only, rounded and floored at 1.
            // Example: base 40 with a multiplier of 0.85 gives 34.
            if (!buyback) price = Mathf.Max(1, Mathf.RoundToInt(price * Haggle.HostMult(actor, item)));
            // Each reroll this actor already made adds one step, and a negative step counts as 0.
            // Example: step 5 after two rerolls adds 10.
            if (item == "perkreroll") price += Mathf.Max(0, Plugin.Cfg.PerkRerollStep.Value) * Shop.HostPerkRerolls(actor);
            if (!Shop.OpenNow) return (false, 0, "shop closed");
            // The host's own purchases never hit the rate limit; a client going too fast is
            // refused before any wallet work.
            if (!isLocal && !Shop.HostRateOk(actor)) return (false, 0, "too fast");
            string limit = ShopX.HostLimit(actor, item);
            if (limit != "") return (false, 0, limit);
            // A client can't pay less than the host allows. The charge is the larger of
            // HostPriceFor and the client's cost capped at the price. Example: price 34, client
            // sends 20, HostPriceFor gives 30, so max(30, 20) = 30 is charged; a client sending 50
            // is capped to 34. Buybacks are charged the price as it stands.
            int charged = buyback ? price : Mathf.Max(Shop.HostPriceFor(actor, price, isLocal), Mathf.Min(clientCost, price));
            // A client's Steam ID comes only from its avatar, since no claim is passed.
            string steamId = isLocal ? LocalSteamId() : SenderSteamId(actor, "");
            // A refusal after pricing still returns the computed charge, with ok false.
            if (steamId == "") return (false, charged, "not verified");
            // Nothing is recorded unless the spend succeeds. After it, the reroll count, buyback
            // removal, purchase log and market are updated in that order.
            if (!Scrap.HostTrySpend(steamId, actor, charged)) return (false, charged, "not enough");
            if (item == "perkreroll") Shop.HostNoteReroll(actor);
            if (buyback) ShopX.HostForgetBuyback(actor, item.Substring(8));
            ShopX.HostNoteBought(actor, item);
            Market.HostBought(item);
            return (true, charged, "");
        }

        static void AnnouncePurchase(int actor, string item, int charged)
        {
            // Gated by the host's ShowPurchases setting. Sent to All, so the buyer and the host
            // see the notice too.
            if (!Plugin.Cfg.ShowPurchases.Value) return;
            string name = ClassClaims.NameOf(actor);
            Send(MsgPurchaseNotice, new object[] { name, item, charged }, ReceiverGroup.All);
        }

        public static void SendAccountSummary(string s)
        {
            // Receivers keep at most 2000 characters and read anything that isn't a string as "".
            if (Online) Send(MsgAccountSummary, s ?? "", ReceiverGroup.Others);
        }
        // A client asking the host for its seed-money grant; paid once per run per player.
        static readonly HashSet<string> StarterPaid = new HashSet<string>();
        public static void SendStarterScrap(int amount)
        {
            // The host or a solo player grants to itself right away, and nothing happens without a
            // local avatar. A client's request is checked and paid by the master.
            if (!Online || PhotonNetwork.IsMasterClient) { var me = Game.LocalPlayer(); if (me != null) HostGrantStarterScrap(Game.ActorNumber(me), me, amount); return; }
            Send(MsgStarterRequest, amount, ReceiverGroup.MasterClient);
        }
        static void HostGrantStarterScrap(int actor, PlayerAvatar p, int amount)
        {
            // Both StartingUnlocks and AccountProgress must be on, and a null avatar means the
            // sender had no avatar on the master.
            if (p == null || !Plugin.Cfg.StartingUnlocks.Value || !Plugin.Cfg.AccountProgress.Value) return;
            // The key is the run key joined with the Steam ID, so each Steam ID is paid once per
            // run key, even after a reconnect; a repeat request returns silently.
            if (!StarterPaid.Add($"{RunInfo.Key}#{Game.SteamId(p)}")) return;
            // The requested amount is clamped to 0–15 before the ascension multiplier. Example: 20
            // requested with a multiplier of 2 pays Round(15 × 2) = 30.
            Scrap.HostGrant(p, Mathf.Round(Mathf.Clamp(amount, 0, 15) * Ascension.StartScrapMult), "Seed money");
        }
        /// <summary>
        /// Any non-string, null included, becomes "", so a wrongly typed field collapses to empty
        /// instead of throwing. A longer string keeps its first max characters.
        /// </summary>
        static string Cut(object o, int max) { string s = o as string ?? ""; return s.Length <= max ? s : s.Substring(0, max); }

        // A grapple hook visual on one player.
        public static void SendHookLine(int actor, Vector3 anchor, float seconds)
        {
            // Receivers draw the line only when the actor in the payload is the sender itself, and
            // clamp its duration to 0–8 seconds.
            if (Online) Send(MsgHookLine, new object[] { actor, anchor.x, anchor.y, anchor.z, seconds }, ReceiverGroup.Others);
        }
        // An overclock on one player; every machine keeps its end time.
        public static void SendGunState(int actor, float seconds, float fire, float dmg)
        {
            // The end time is computed from this machine's Time.time. Receivers compute their own
            // end from the seconds when the event arrives, so no clock needs to agree. They accept
            // only the sender's own actor and clamp seconds to 0–30, fire to 0–100 and damage to
            // 0–60.
            ClassHost.Overclocks[actor] = (Time.time + seconds, fire, dmg);
            if (Online) Send(MsgGunState, new object[] { actor, seconds, fire, dmg }, ReceiverGroup.Others);
        }

        // A bet state on an enemy, shown on every machine.
        public static void SendBetState(int viewId, int actor, float mult, float remaining, float armed, string message)
        {
            // Shown on whichever machine calls this, but forwarded only by the master; receivers
            // accept it only from the host.
            RpgRuntime.Instance?.OnBetState(viewId, actor, mult, remaining, armed, message);
            if (Online && PhotonNetwork.IsMasterClient)
                Send(MsgBetState, new object[] {
                    viewId, actor, mult, remaining, armed, message ?? "" }, ReceiverGroup.Others);
        }

        // A player's per-level class numbers.
        public static void SendClassStats(string payload, float grab, float thr)
        {
            // Any player may send its own numbers. Receivers store them against the sender, and
            // the master also reapplies that player's grab and throw.
            if (Online) Send(MsgClassStats, new object[] { payload, grab, thr }, ReceiverGroup.Others);
        }

        // A player just gained hit points from one of the mod's own healing effects.
        public static void SendHealNotice(PlayerAvatar target, int amount, RpgRuntime.HealKind kind,
            string source, bool ownHeal = false)
        {
            // A missing target or a zero or negative amount does nothing. A heal on someone else
            // counts toward the team-play Healed stat on this machine unless it is the target's
            // own heal.
            if (target == null || amount <= 0) return;
            if (!ownHeal && target != Game.LocalPlayer()) TeamPlay.Add(TeamPlay.Ev.Healed, amount);
            // The local player's heal is noted here with an empty healer name. Offline, a heal on
            // another avatar ends after the team-play count, with no notice.
            if (target == Game.LocalPlayer() || !Online) { if (target == Game.LocalPlayer()) RpgRuntime.Instance?.NoteHeal(amount, kind, source, ""); return; }
            int actor = Game.ActorNumber(target);
            // An actor number of 0 or less has no network identity to address, so nothing is sent.
            if (actor <= 0) return;
            SendTo(MsgHealNotice, new object[] { amount, (byte)kind, source, ownHeal }, actor);
        }

        /// <summary>
        /// The host or a solo player gifts from its own wallet, and a failure text is shown as a
        /// red toast. A client's gift is checked by the master, which reports a failure back as a
        /// balance message whose reason starts with "!".
        /// </summary>
        public static void Gift(int toActor, int amount)
        {
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                string fail = Scrap.HostGift(LocalSteamId(), ClassClaims.LocalActor, toActor, amount);
                if (fail != "") RpgRuntime.Instance?.Toast("Gift failed: " + fail, new Color(1f, 0.4f, 0.35f), 3f);
                return;
            }
            Send(MsgGift, new object[] { toActor, amount }, ReceiverGroup.MasterClient);
        }

        public static void BroadcastUpgradeUsed(int actor, string key, int viewId)
        {
            // Offline it applies at once. Online it goes to All, sender included; each receiver
            // applies it only when the host sent it and the payload's actor is its own.
            if (!Online) { RpgRuntime.Instance?.OnUpgradeUsed(key, viewId); return; }
            Send(MsgUpgradeUsed, new object[] { actor, key, viewId }, ReceiverGroup.All);
        }

        public static void SendAppraised(int actor, bool local, int gained, int count, int rarity)
        {
            // A local recipient or a solo game shows the result directly; anyone else gets it as
            // message 16, accepted only from the host.
            if (local || !Online) { RpgRuntime.Instance?.OnAppraised(gained, count, rarity); return; }
            SendTo(MsgAppraised, new object[] { gained, count, rarity }, actor);
        }

        public static void ReportPerks(string[] perkIds)
        {
            // Only a client reports; the master stores the list against the sender's actor and
            // ignores non-string-array payloads.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgPerkInventory, perkIds, ReceiverGroup.MasterClient);
        }

        public static void DebugGiveEveryoneXp(int amount)
        {
            // Only the master can gift XP. It applies the XP to itself, then sends it to the
            // others, who accept it only from the host.
            if (!Game.IsMaster()) return;
            RpgRuntime.Instance?.DebugXp(amount);
            if (Online) Send(MsgXpDebug, amount, ReceiverGroup.Others);
        }

        /// <summary>
        /// Offline, a missing Steam ID maps every wallet call to the fixed "local" key. Online, a
        /// missing ID returns "", which the shop and the gift path treat as not verified.
        /// </summary>
        static string LocalSteamId()
        {
            var l = Game.LocalPlayer(); string s = l == null ? "" : Game.SteamId(l); if (!string.IsNullOrEmpty(s)) return s;
            return Game.IsMultiplayer() ? "" : "local"; // a single-player session's one wallet in a fixed place
        }
        public static void SendBalance(int actor, double balance, double delta, string reason)
        {
            // Sent only online and to a non-negative actor. On receipt, a reason starting with "!"
            // is shown as a toast and the numbers are ignored; any other reason updates the
            // balance.
            if (!Online || actor < 0) return;
            SendTo(MsgBalance, new object[] { balance, delta, reason }, actor);
        }

        // Allocating attribute points; the host's copy decides.
        public static void SendAttributes(int requestId, string key, string payload)
        {
            // Only a client sends. The master replays the stored answer for a repeated request id;
            // otherwise it decides and answers with message 25.
            if (!Online || PhotonNetwork.IsMasterClient) return;
            Send(MsgAttrAlloc, new object[] { requestId, key, payload }, ReceiverGroup.MasterClient);
        }

        // A claim about to be stored; the host checks it and answers with 28.
        public static void SendCommit(int requestId, byte type, string key, string payload)
        {
            // The host or a solo player does nothing here. A client's request gets message 28
            // back, and the master drops payloads longer than 2000 characters without replying.
            if (!Online || PhotonNetwork.IsMasterClient) return;
            Send(MsgCommit, new object[] { requestId, type, key, payload }, ReceiverGroup.MasterClient);
        }

        // A class ability pressed by this player; the host handles it.
        public static void SendClassAction(ClassHost.Act act, Vector3 pos, float[] values, int viewId = 0, bool usesCharge = true)
        {
            // The host or a solo player handles the action at once, with no id, no ack and no
            // retry.
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                ClassHost.Instance?.Handle(Game.LocalPlayer(), act, pos, values, viewId);
                return;
            }
            int id = NetReliability.NextActionId();   // numbered on the client, so retries are recognised
            // Layout: act byte, position x, y and z, the value array, view id, and the action id
            // at index 6. The master reads the id only when index 6 holds an int.
            var payload = new object[] { (byte)act, pos.x, pos.y, pos.z, values, viewId, id };
            // Recorded with NetReliability before sending, so a retry has the payload even if this
            // send is lost. usesCharge stays on this machine and isn't sent.
            NetReliability.ActionSent(id, (byte)act, payload, usesCharge);
            Send(MsgClassAction, payload, ReceiverGroup.MasterClient);
        }

        // Re-sends one of this client's own requests with the same id, so the host recognises a duplicate.
        public static void ResendBuy(int id, string item, int cost)
        {
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgBuyRequest, new object[] { id, item, cost }, ReceiverGroup.MasterClient);
        }
        /// <summary>
        /// The master's replay check reads the id at index 6. Resending the same array from
        /// ActionSent is what lets a duplicate be recognised instead of handled twice.
        /// </summary>
        public static void ResendAction(object[] payload)
        {
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgClassAction, payload, ReceiverGroup.MasterClient);
        }

        // A short stat buff on another player.
        public static void SendAllyBuff(PlayerAvatar target, AllyBuff b)
        {
            // A missing target does nothing, and a local target gets the buff directly. A remote
            // target with actor 0 or less is skipped; receivers accept it only from the host and
            // clamp every field.
            if (target == null) return;
            if (!Online || target == Game.LocalPlayer()) { if (target == Game.LocalPlayer()) RpgRuntime.Instance?.OnAllyBuff(b); return; }
            int actor = Game.ActorNumber(target);
            if (actor <= 0) return;
            SendTo(MsgAllyBuff, new object[] { b.Speed, b.Grip, b.Guard, b.Duration, b.HealthPct, b.StaminaPct, b.Source ?? "" }, actor);
        }

        // A notice for one specific player only.
        public static void SendNotice(PlayerAvatar target, Notice kind, float value, string text)
        {
            // Same routing as ally buffs: direct for the local player, nothing offline for others,
            // and a targeted event accepted only from the host.
            if (target == null) return;
            if (!Online || target == Game.LocalPlayer()) { if (target == Game.LocalPlayer()) RpgRuntime.Instance?.OnClassNotice(kind, value, text); return; }
            int actor = Game.ActorNumber(target);
            if (actor <= 0) return;
            SendTo(MsgNotice, new object[] { (byte)kind, value, text ?? "" }, actor);
        }


        // Salvage: the host's copy of the save decides; the scrap comes back in answer 39.
        public static void Salvage(int requestId, string uid, bool bulk)
        {
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                // The host's salvage uses "local" whenever its own Steam ID is empty, in any
                // session. The returned triple is ok, scrap and reason, which is the order
                // OnSalvageResult takes.
                var me = Game.LocalPlayer();
                string sid0 = me == null ? "" : Game.SteamId(me);
                var r = RpgRuntime.HostSalvage(ClassClaims.LocalActor, sid0 == "" ? "local" : sid0, uid, true, bulk);
                RpgRuntime.Instance?.OnSalvageResult(requestId, r.Item1, uid, r.Item2, r.Item3);
                return;
            }
            // The master validates the uid (at most 64 characters), replays a repeated request id,
            // and answers with message 39 to this client.
            Send(MsgSalv, new object[] { requestId, uid, bulk }, ReceiverGroup.MasterClient);
        }


        // The host's own read of everyone's health.
        public static void SendTeamHealth(int[] actors, int[] hp, int[] max, int[] down)
        {
            // The caller's own display is updated first on any machine. Only the master forwards
            // it, and receivers accept it only from the host with at most 32 actors.
            RpgRuntime.Instance?.OnTeamHealth(actors, hp, max, down);      // the host's own copy too
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            Send(MsgTeamHealth, new object[] { actors, hp, max, down }, ReceiverGroup.Others);
        }

        // Enemies a scanner sees, shared with the squad.
        public static void SendScanShare(int[] viewIds, float seconds, Vector3 from)
        {
            // Goes to the others with no host check on receipt. Receivers accept at most 10 view
            // ids and attribute the scan to the sender.
            if (Online) Send(MsgScanShared, new object[] { viewIds, seconds, from.x, from.y, from.z }, ReceiverGroup.Others);
        }

        // A class visual, shown on the caller too.
        public static void SendFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
        {
            // Shown on the caller first; only the master forwards, and receivers accept it only
            // from the host with at least six values.
            RpgRuntime.Instance?.ShowFx(fx, pos, radius, seconds);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgFx, new object[] { (byte)fx, pos.x, pos.y, pos.z, radius, seconds }, ReceiverGroup.Others);
        }

        // A map marker every machine shows.
        public static void SendWatchPing(Vector3 pos, string name)
        {
            // Shown locally, then forwarded by the master. Receivers accept only the host's pings
            // and cut the name to 40 characters.
            RpgRuntime.Instance?.OnWatchPing(pos, name);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgWatchPing, new object[] { pos.x, pos.y, pos.z, name ?? "" }, ReceiverGroup.Others);
        }

        // The end-of-level highlight card: each client reports its numbers to the host,
        // which sends the card back to everyone.
        public static void SendHighlightStats(float[] values)
        {
            // Only a client reports. The master passes at most 64 values to TeamPlay.Report under
            // the sender's actor.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgHighlightStats, values, ReceiverGroup.MasterClient);
        }
        public static void SendHighlightCard(List<TeamPlay.Entry> list, float seconds)
        {
            // The caller sees the card first; only the master then sends it to everyone else.
            RpgRuntime.Instance?.ShowHighlights(list, seconds);
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            Send(MsgHighlightCard, PackCard(list, seconds), ReceiverGroup.Others);
        }
        // The card on one player's screen only.
        public static void SendHighlightCardTo(int actor, List<TeamPlay.Entry> list, float seconds)
        {
            // Sent only by the master to a positive actor. Nothing is shown on the master itself.
            if (!Online || !PhotonNetwork.IsMasterClient || actor <= 0) return;
            SendTo(MsgHighlightCard, PackCard(list, seconds), actor);
        }
        static object[] PackCard(List<TeamPlay.Entry> list, float seconds)
        {
            // Keeps only the first six entries. Payload: parallel arrays of titles, names,
            // details, classes and actor numbers, then the display seconds.
            int n = Mathf.Min(list.Count, 6);
            var t = new string[n]; var w = new string[n]; var d = new string[n]; var c = new string[n]; var a = new int[n];
            for (int i = 0; i < n; i++) { t[i] = list[i].Title; w[i] = list[i].Who; d[i] = list[i].Detail; c[i] = list[i].Cls; a[i] = list[i].Actor; }
            return new object[] { t, w, d, c, a, seconds };
        }
        // A player's call-out pointing at one spot.
        public static void SendCallOut(Vector3 pos)
        {
            // A plain float array of x, y and z. Receivers need at least three values and
            // attribute the call-out to the sender, with no host check.
            if (Online) Send(MsgCallOut, new float[] { pos.x, pos.y, pos.z }, ReceiverGroup.Others);
        }

        // A parts drop at a spot, or a player's pickup of it: all managed by the host.
        public static void SendPartDrop(int id, Vector3 pos, int[] counts, float seconds)
        {
            // Shown on the caller; only the master forwards. Receivers need at least four part
            // counts.
            RpgRuntime.Instance?.OnPartDrop(id, pos, counts, seconds);
            if (Online && PhotonNetwork.IsMasterClient)
                Send(MsgPartDrop, new object[] { id, pos.x, pos.y, pos.z, counts, seconds }, ReceiverGroup.Others);
        }
        public static void SendPartTake(int id)
        {
            // Only a client sends its pickup; the master settles it through Crafting.HostTake with
            // the sender's actor.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgPartTake, id, ReceiverGroup.MasterClient);
        }
        public static void SendPartGrant(int actor, int id, int[] counts, string reason)
        {
            var me = Game.LocalPlayer();
            // Offline, or when the actor is this machine, the grant is shown directly. Otherwise
            // it's sent to that actor, who accepts it only from the host and cuts the reason to 40
            // characters.
            if (!Online || (me != null && Game.ActorNumber(me) == actor))
                RpgRuntime.Instance?.OnPartGrant(id, counts, reason);
            else SendTo(MsgPartGrant, new object[] { id, counts, reason ?? "" }, actor);
        }

        // Team contracts: the host-drawn offer, the decided state, and a player's vote.
        public static void SendTeamOffer(object[] offer)
        {
            // The offer is shown on the caller first and forwarded only by the master.
            RpgRuntime.Instance?.OnTeamOffer(offer);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgTeamOffer, offer, ReceiverGroup.Others);
        }
        public static void SendTeamVote(bool accept)
        {
            // The host's own vote is counted with its actor number, or -1 without an avatar. A
            // client's vote is counted by the master under the sender's actor.
            if (!Online || PhotonNetwork.IsMasterClient) { var me = Game.LocalPlayer(); TeamContracts.HostVote(me != null ? Game.ActorNumber(me) : -1, accept); return; }
            Send(MsgTeamVote, accept, ReceiverGroup.MasterClient);
        }
        public static void SendTeamState(object[] state)
        {
            // State is applied locally first and forwarded only by the master; receivers accept it
            // only from the host.
            RpgRuntime.Instance?.OnTeamState(state);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgTeamState, state, ReceiverGroup.Others);
        }

        // The run's curse, chosen by the host.
        public static void SendCurse(string curse, int level)
        {
            // Applied locally, then forwarded by the master. Receivers cut the curse name to 20
            // characters and require an int level.
            RpgRuntime.Instance?.OnCurse(curse, level);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgCurse, new object[] { curse ?? "", level }, ReceiverGroup.Others);
        }

        // Perk events, to everyone (actor -1) or to one player.
        public static void SendPerkEvent(int kind, int a, int b, int toActor = -1)
        {
            // Kind 2 is never applied on the sending machine. An actor below 0 means every other
            // player; a specific actor is sent only when it isn't this machine. Example: toActor 4
            // on actor 4's own machine applies the event here (unless kind 2) and sends nothing.
            // Receivers accept only kinds 1 and 2, and kind 1 only from the host.
            var payload = new object[] { kind, a, b };
            var me = Game.LocalPlayer();
            bool forMe = toActor < 0 || (me != null && Game.ActorNumber(me) == toActor);
            if (forMe && kind != 2) RpgRuntime.Instance?.OnPerkEvent(kind, a, b);
            if (!Online) return;
            if (toActor < 0) { Send(MsgPerkEvent, payload, ReceiverGroup.Others); return; }
            if (!forMe) SendTo(MsgPerkEvent, payload, toActor);
        }

        public void OnEvent(EventData e)
        {
            // Other codes belong to other traffic and are left alone.
            if (e.Code != EventCode) return;
            var msg = e.CustomData as object[];
            // The payload must be exactly four elements, with the int key at index 0 equal to
            // EventKey and a byte type at index 2. Anything else raises the foreign-event warning
            // and is dropped.
            if (msg == null || msg.Length != 4 || !(msg[0] is int key) || key != EventKey || !(msg[2] is byte type))
            {
                Game.WarnOnce($"Network event {EventCode} from player {e.Sender} isn't RepoRPG's - another mod uses the same event code. Its events are ignored.");
                return;
            }
            // Recorded before the protocol check, so a mismatched peer still shows as heard.
            HeardFrom[e.Sender] = Time.unscaledTime;
            // Only an exact protocol match goes on to metering and NetDebug.Receive; every other
            // case below ends without any handling.
            if (msg[1] is int protocol && protocol == ProtocolVersion)
            {
                if (NetMeter.On) NetMeter.Received(type, msg[3]);
                NetDebug.Receive(e.Sender, type, msg[3]);
                return;
            }
            // Only an int protocol below this build's counts as older. A non-int is reported as
            // newer.
            bool older = msg[1] is int theirs && theirs < ProtocolVersion;
            string what = older
                ? string.Format("an older version (protocol {0}; {1} is RepoRPG's old name)", msg[1], "Semibot RPG")
                : string.Format("a newer version (protocol {0})", msg[1]);
            Game.WarnOnce($"Player {e.Sender} ({PlayerName(e.Sender)}) runs {what}; this is RepoRPG {ModVersion} (protocol {ProtocolVersion}): "
                + "their mod's messages are ignored. Everyone should use the same version.");
            // A mismatch from the host blocks settings sync here, and nothing further is done.
            if (IsFromHost(e.Sender))
            {
                SettingsSync.BlockForVersion(what);
                return;
            }
            // Only the master reacts, and only once per actor. The popup says whether the player
            // was removed, and the kick follows only when VersionMismatch is set to Kick.
            if (PhotonNetwork.IsMasterClient && OldVersionTold.Add(e.Sender))
            {
                bool kick = Plugin.Cfg.VersionMismatch.Value == MismatchMode.Kick;
                RpgRuntime.Instance?.Notify(RpgRuntime.PopupKind.Other,
                    PlayerName(e.Sender) + " runs " + (older ? "an older version (Semibot RPG?)" : "a newer version") + ": they need RepoRPG " + ModVersion + (kick ? " (removed)." : "."),
                    new Color(1f, 0.6f, 0.4f), "");
                if (kick) Kick(e.Sender);
            }
        }

        /// <summary>
        /// Many cases read their payload by direct casts, so a wrong type or a short array throws,
        /// and the outer catch turns that into one warning instead of letting it reach Photon.
        /// Cases that test with "is" patterns drop bad input quietly. Requests are handled only
        /// when this machine is the master; host-only messages require IsFromHost(sender).
        /// </summary>
        internal static void Dispatch(int sender, byte msgType, object data)
        {
            try
            {
                // Read once per message so every case sees the same role.
                bool master = PhotonNetwork.IsMasterClient;
                switch (msgType)
                {
                    case MsgEnemyEffect:
                        {
                            // Clients ask; only the master applies. The clamps mirror
                            // ApplyEnemyEffect's: radius 0–30, damage 0–200, stun 0–15, mark up to
                            // the config cap, mark seconds 0–30. A six-value payload leaves both
                            // mark fields at 0.
                            if (!master) break;
                            var d = (object[])data;
                            ApplyEnemyEffect(new Vector3((float)d[0], (float)d[1], (float)d[2]),
                                Mathf.Clamp((float)d[3], 0f, 30f), Mathf.Clamp((int)d[4], 0, 200), Mathf.Clamp((float)d[5], 0f, 15f),
                                d.Length > 6 ? Mathf.Clamp((float)d[6], 0f, Plugin.Cfg.MaxMarkDamage.Value) : 0f,
                                d.Length > 7 ? Mathf.Clamp((float)d[7], 0f, 30f) : 0f);
                            break;
                        }
                    case MsgTeamXp:
                        // No sender check; a non-byte payload throws and is caught by the outer
                        // handler.
                        RpgRuntime.Instance?.OnTeamXp((TeamXp)(byte)data);
                        break;
                    case MsgRunInfo:
                        {
                            // Ignored on the master, whose run info is its own. Elite marks are
                            // cleared before the new info is stored. Missing fields default to a
                            // fresh token of 0, 3 contracts and an empty run id.
                            if (master) break;
                            var d = (object[])data;
                            Elites.Clear();
                            RunInfo.Set((string)d[0], (int)d[1], true, d.Length > 2 ? (int)d[2] : 0, d.Length > 3 ? (int)d[3] : 3);
                            RunInfo.SetRunId(d.Length > 4 ? d[4] as string ?? "" : "");
                            break;
                        }
                    case MsgRequestRunInfo:
                        // The answer follows a fixed order: scaling to this sender if known, run
                        // info and settings to everyone, elite marks, team contracts, then this
                        // sender's run shape.
                        if (master)
                        {
                            if (PlayerScaling.Known) SendScalingTo(sender, PlayerScaling.Current);
                            BroadcastRunInfo();
                            HostDirector.Instance?.ResendElites();
                            TeamContracts.Resend();
                            RunShape.HostSendTo(sender);
                        }
                        break;
                    case MsgPick:
                        // Any peer may announce its own pick; a non-string becomes "".
                        ClassClaims.OnRemotePick(sender, data as string ?? "");
                        break;
                    case MsgSettings:
                        {
                            // Applied only on a client and only from the host. At most 2000 keys
                            // are accepted, the version defaults to 0 and the mod version is cut
                            // to 32 characters.
                            if (!master && IsFromHost(sender) && data is object[] d && d.Length >= 2
                                && d[0] is string[] keys && d[1] is string[] values && keys.Length <= 2000)
                                SettingsSync.ApplyFromHost(keys, values, d.Length > 2 && d[2] is int version ? version : 0, d.Length > 3 ? Cut(d[3], 32) : "");
                            break;
                        }
                    case MsgSettingsAck:
                        {
                            if (master && data is object[] d && d.Length >= 2)
                                HostSettings.OnAck(sender, d[0] is int version ? version : 0, Cut(d[1], 32));
                            break;
                        }
                    case MsgAskSettings:
                        // The ask is answered privately to the sender.
                        if (master) BroadcastSettings(sender);
                        break;
                    case MsgBuyRequest:
                        {
                            // Decided by the master only; the item id reads as "" when it isn't a
                            // string.
                            if (!master) break;
                            var d = (object[])data;
                            string item = d[1] as string ?? "";
                            // If this sender already sent this request id, Replay resends the
                            // remembered answer and the case ends, so a retried request can't be
                            // charged twice.
                            if (NetReliability.Replay(sender, MsgBuyRequest, (int)d[0], (v, p, x) => SendTo(v, p, x))) break;
                            // Passing false applies the rate limit and looks up the sender's Steam
                            // ID from its avatar.
                            var (ok, charged, reason) = HostDecide(sender, item, (int)d[2], false);
                            var reply = new object[] { (int)d[0], ok, charged, reason };
                            SendTo(MsgBuyResult, reply, sender);
                            // The answer is stored after it's sent, so a later retry with the same
                            // id receives it again.
                            NetReliability.Remember(sender, MsgBuyRequest, (int)d[0], MsgBuyResult, reply);
                            if (ok) AnnouncePurchase(sender, item, charged);
                            else Plugin.Log.LogInfo("Mod shop: refused " + ClassClaims.NameOf(sender) + " (" + item + "): " + reason + ".");
                            break;
                        }
                    case MsgBuyResult:
                        {
                            // Accepted only from the host. An older three-value answer is read as
                            // charged 0 with an empty reason.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            RpgRuntime.Instance?.OnBuyResult((int)d[0], (bool)d[1], d.Length > 2 ? (int)d[2] : 0, d.Length > 3 ? d[3] as string ?? "" : "");
                            break;
                        }
                    case MsgAskProgress:
                        {
                            // A save is returned only when the Steam ID is known, the current key
                            // isn't temporary and the asked key is the current one. Otherwise JSON
                            // "" goes back with the current key, which the client reads as no
                            // save. The balance follows under the same conditions, even when no
                            // save exists.
                            if (!master) break;
                            var d = (object[])data;
                            string asked = d[0] as string ?? "";
                            string steamId = SenderSteamId(sender, d[1] as string ?? "");
                            string current = RunInfo.Key;
                            RunSave save = steamId == "" || RunStore.IsTempKey(current) || asked != current ? null : SaveBook.Get(current, steamId);
                            string json = save == null ? "" : Json.Serialize(save, false);
                            // The master always answers, so the client never waits on a silent
                            // refusal.
                            SendTo(MsgSendProgress, new object[] { current, json }, sender);
                            if (save != null) Plugin.Log.LogInfo("Sent " + PlayerName(sender) + " (" + steamId + ") their saved progress.");
                            if (steamId != "" && asked == current && !RunStore.IsTempKey(current)) Scrap.HostSendBalance(steamId, sender);
                            break;
                        }
                    case MsgSendProgress:
                        {
                            // Accepted only from the host. Empty or unreadable JSON leaves the run
                            // null, and a null run still goes to OnProgressFromHost, which then
                            // keeps this client's own copy.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            string key = d[0] as string ?? "";
                            string json = d[1] as string ?? "";
                            RunSave run = null;
                            if (json != "")
                            {
                                try
                                {
                                    run = Json.Deserialize<RunSave>(json);
                                    if (run != null) RunStore.Normalize(run);
                                }
                                catch (Exception ex) { Plugin.Log.LogWarning("Progress from the host was unreadable (" + ex.Message + "); using your own copy."); }
                            }
                            RpgRuntime.Instance?.OnProgressFromHost(key, run);
                            break;
                        }
                    case MsgPushProgress:
                        {
                            // Only the master stores pushes.
                            if (!master) break;
                            var d = (object[])data;
                            string key = d[0] as string ?? "";
                            string json = d[2] as string ?? "";
                            // Pushes for another run key, for a temporary key, or with empty JSON
                            // are dropped without a reply.
                            if (key != RunInfo.Key || RunStore.IsTempKey(key) || json == "") break;
                            // The Steam ID comes from the sender's avatar only. The ID inside the
                            // payload is never read, so one player can't write into another's
                            // save.
                            string steamId = SenderSteamId(sender, "");
                            if (steamId == "") break;
                            try
                            {
                                RunSave run = Json.Deserialize<RunSave>(json);
                                if (run == null) break;
                                string runId = SaveBook.RunIdFor(key);
                                // A run-id mismatch is refused only when both ids are present; an
                                // empty id on either side is accepted.
                                if (run.runId != "" && runId != "" && run.runId != runId)
                                {
                                    Plugin.Log.LogWarning("[run] refused progress from " + PlayerName(sender) + " (" + steamId + "): it's from run '" + run.runId + "', the current run is '" + runId + "'.");
                                    break;
                                }
                                RunStore.Normalize(run);
                                RunSave stored = SaveBook.Get(key, steamId);
                                // Used death saves, salvaged and banished entries never come back through a push.
                                if (stored != null && stored.deathSavesLevel == run.deathSavesLevel && stored.deathSavesUsed > run.deathSavesUsed)
                                    run.deathSavesUsed = stored.deathSavesUsed;
                                // The stored salvaged uids are merged in, and then every inventory
                                // entry whose uid is salvaged is removed, so salvaged items can't
                                // return through a push.
                                if (stored != null)
                                    foreach (string uid in stored.salvaged)
                                        if (!run.salvaged.Contains(uid)) run.salvaged.Add(uid);
                                if (run.salvaged.Count > 0) run.inventory.RemoveAll(gi => run.salvaged.Contains(gi.uid));
                                // Banished ids are merged the same way, so a push can only add to
                                // them.
                                if (stored != null)
                                    foreach (string id in stored.banished)
                                        if (!run.banished.Contains(id)) run.banished.Add(id);
                                // Bonus points are zeroed for every class in a pushed save before
                                // it is stored.
                                foreach (ClassProgress cls in run.classes) cls.bonusPoints = 0;
                                SaveBook.Put(key, steamId, run, PlayerName(sender));
                            }
                            catch (Exception ex) { Plugin.Log.LogWarning("Progress from " + PlayerName(sender) + " was unreadable: " + ex.Message); }
                            break;
                        }
                    case MsgRequestPushes:
                        // Only the host can make clients save now.
                        if (IsFromHost(sender)) RpgRuntime.Instance?.SaveRunNow();
                        break;
                    case MsgBalance:
                        {
                            // Accepted only from the host.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            string reason = d[2] as string ?? "";
                            if (reason.StartsWith("!")) RpgRuntime.Instance?.Toast(reason.Substring(1), new Color(1f, 0.4f, 0.35f), 3f);
                            else Scrap.OnBalance(Convert.ToDouble(d[0]), Convert.ToDouble(d[1]), reason);
                            break;
                        }
                    case MsgGift:
                        {
                            // Only the master moves scrap between players.
                            if (!master) break;
                            var d = (object[])data;
                            string steamId = SenderSteamId(sender, "");
                            // The recipient actor is at index 0 and the amount at index 1. A
                            // sender without a Steam ID fails as not verified.
                            string fail = steamId == "" ? "not verified" : Scrap.HostGift(steamId, sender, (int)d[0], (int)d[1]);
                            // A failure is returned as a "!" balance message, which the client
                            // shows as a toast.
                            if (fail != "") SendTo(MsgBalance, new object[] { 0d, 0d, "!Gift failed: " + fail }, sender);
                            break;
                        }
                    case MsgAttrAlloc:
                        {
                            // Only the master allocates; payloads with fewer than three values are
                            // dropped without a reply.
                            if (!master) break;
                            var d = (object[])data;
                            if (d.Length < 3) break;
                            int reqId = (int)d[0];
                            string key = d[1] as string ?? "";
                            string payload = d[2] as string ?? "";
                            // A retried allocation gets the stored answer instead of a second
                            // decision.
                            if (NetReliability.Replay(sender, MsgAttrAlloc, reqId, (v, p, x) => SendTo(v, p, x))) break;
                            string steamId = SenderSteamId(sender, "");
                            // An empty fail string means accepted; serverJson is the host's
                            // resulting state, returned to the client either way.
                            string fail = AttributeAlloc.HostHandle(key, steamId, PlayerName(sender), payload, out string serverJson);
                            if (fail != "") Plugin.Log.LogInfo("Attributes: refused " + ClassClaims.NameOf(sender) + ": " + fail + ".");
                            var reply = new object[] { reqId, fail == "", fail, serverJson };
                            SendTo(MsgAttrResult, reply, sender);
                            NetReliability.Remember(sender, MsgAttrAlloc, reqId, MsgAttrResult, reply);
                            break;
                        }
                    case MsgAttrResult:
                        {
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            // Accepted only from the host and only with four values; non-strings
                            // read as "".
                            if (d.Length >= 4) RpgRuntime.Instance?.OnAttributesResult((int)d[0], (bool)d[1], d[2] as string ?? "", d[3] as string ?? "");
                            break;
                        }
                    case MsgCommit:
                        {
                            // Only the master decides commits, and payloads with fewer than four
                            // values get no reply.
                            if (!master) break;
                            var d = (object[])data;
                            if (d.Length < 4) break;
                            int reqId = (int)d[0];
                            byte type = (byte)d[1];
                            string key = d[2] as string ?? "";
                            string payload = d[3] as string ?? "";
                            // Oversized payloads are dropped with no reply, so the client's own
                            // retry logic decides what happens next.
                            if (payload.Length > 2000) break;
                            // For class claims, numbered trace lines follow the claim on the host:
                            // 3 on receipt, 4 on a retry or a decision.
                            if (type == Commit.Claim) RpgRuntime.ClassTrace($"3 host received claim #{reqId} for '{payload}' from {ClassClaims.NameOf(sender)} (actor {sender})");
                            if (NetReliability.Replay(sender, MsgCommit, reqId, (v, p, x) => SendTo(v, p, x)))
                            {
                                if (type == Commit.Claim) RpgRuntime.ClassTrace($"4 host: #{reqId} is a retry - same answer sent again");
                                break;
                            }
                            string steamId = SenderSteamId(sender, "");
                            string fail = Commit.HostHandle(type, key, steamId, sender, PlayerName(sender), payload, out string note);
                            if (type == Commit.Claim) RpgRuntime.ClassTrace($"4 host decided #{reqId}: {(fail == "" ? "ok - reserved for " + ClassClaims.NameOf(sender) : "refused - " + fail)}; answer sent back");
                            if (fail != "") Plugin.Log.LogInfo($"Confirm ({type}) refused for {ClassClaims.NameOf(sender)}: {fail}.");
                            // The reply echoes the request id and commit type, then ok, the reason
                            // and the host's note.
                            var reply = new object[] { reqId, type, fail == "", fail, note };
                            SendTo(MsgCommitResult, reply, sender);
                            NetReliability.Remember(sender, MsgCommit, reqId, MsgCommitResult, reply);
                            break;
                        }
                    case MsgCommitResult:
                        {
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            // Accepted only from the host with all five values; non-strings read
                            // as "".
                            if (d.Length >= 5) RpgRuntime.Instance?.OnCommitResult((int)d[0], (byte)d[1], (bool)d[2], d[3] as string ?? "", d[4] as string ?? "");
                            break;
                        }
                    case MsgClassAction:
                        {
                            // Only the master runs class actions.
                            if (!master) break;
                            var d = (object[])data;
                            if (d.Length < 6) break;
                            // The sender's avatar is looked up from the player list; if none
                            // matches, Handle receives null.
                            PlayerAvatar who = null;
                            foreach (var p in Game.Players())
                                if (p != null && Game.ActorNumber(p) == sender) who = p;
                            float[] values = d[4] as float[] ?? Array.Empty<float>();
                            // More than 12 values are dropped with no ack, so the client keeps
                            // retrying until its own limit.
                            if (values.Length > 12) break;
                            // A payload without an int id at index 6 gets id 0, which turns off
                            // both replay and ack.
                            int id = d.Length > 6 && d[6] is int actionId ? actionId : 0;
                            if (id != 0 && NetReliability.Replay(sender, MsgClassAction, id, (v, p, x) => SendTo(v, p, x))) break;
                            // The finally block sends the ack and stores it even when Handle
                            // throws, so the client stops retrying. The exception itself still
                            // reaches the outer catch and its warning.
                            try
                            {
                                ClassHost.Instance?.Handle(who, (ClassHost.Act)(byte)d[0], new Vector3((float)d[1], (float)d[2], (float)d[3]), values, (int)d[5]);
                            }
                            finally
                            {
                                if (id != 0)
                                {
                                    SendTo(MsgActionAck, id, sender);
                                    NetReliability.Remember(sender, MsgClassAction, id, MsgActionAck, id);
                                }
                            }
                            break;
                        }
                    case MsgActionAck:
                        // Accepted only from the host and only with an int id.
                        if (IsFromHost(sender) && data is int ackId) NetReliability.ActionAcked(ackId);
                        break;
                    case MsgAllyBuff:
                        {
                            // Accepted only from the host, and every value is clamped: speed 0–60,
                            // grip 0–80, guard 0–50, duration 0–60, health and stamina 0–100.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            if (d.Length >= 7)
                                RpgRuntime.Instance?.OnAllyBuff(new AllyBuff
                                {
                                    Speed = Mathf.Clamp((float)d[0], 0f, 60f),
                                    Grip = Mathf.Clamp((float)d[1], 0f, 80f),
                                    Guard = Mathf.Clamp((float)d[2], 0f, 50f),
                                    Duration = Mathf.Clamp((float)d[3], 0f, 60f),
                                    HealthPct = Mathf.Clamp((float)d[4], 0f, 100f),
                                    StaminaPct = Mathf.Clamp((float)d[5], 0f, 100f),
                                    Source = d[6] as string ?? "",
                                });
                            break;
                        }
                    case MsgNotice:
                        {
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            // Accepted only from the host with three values; the kind byte is cast
                            // straight to Notice.
                            if (d.Length >= 3) RpgRuntime.Instance?.OnClassNotice((Notice)(byte)d[0], (float)d[1], d[2] as string ?? "");
                            break;
                        }
                    case MsgSalv:
                        {
                            // Only the master salvages. It needs an int request id and a uid of at
                            // most 64 characters; anything else is dropped with no reply.
                            if (!master) break;
                            if (!(data is object[] d) || d.Length < 3 || !(d[0] is int reqId) || !(d[1] is string uid) || uid.Length > 64) break;
                            if (NetReliability.Replay(sender, MsgSalv, reqId, (v, p, x) => SendTo(v, p, x))) break;
                            string steamId = SenderSteamId(sender, "");
                            // Without a verified Steam ID the answer is a refusal. Bulk is true
                            // only when index 2 is a bool set to true.
                            var (ok, scrap, why) = steamId == "" ? (false, 0, "not verified")
                                : RpgRuntime.HostSalvage(sender, steamId, uid, false, d[2] is bool bulk && bulk);
                            var reply = new object[] { reqId, ok, uid, scrap, why };
                            SendTo(MsgSalvResult, reply, sender);
                            NetReliability.Remember(sender, MsgSalv, reqId, MsgSalvResult, reply);
                            break;
                        }
                    case MsgSalvResult:
                        {
                            // Accepted only from the host with all five values.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 5)
                                RpgRuntime.Instance?.OnSalvageResult((int)d[0], (bool)d[1], d[2] as string ?? "", (int)d[3], d[4] as string ?? "");
                            break;
                        }
                    case MsgTeamHealth:
                        {
                            // Accepted only from the host with four int arrays and at most 32
                            // actors.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 4 && d[0] is int[] actors && d[1] is int[] hp
                                && d[2] is int[] max && d[3] is int[] down && actors.Length <= 32)
                                RpgRuntime.Instance?.OnTeamHealth(actors, hp, max, down);
                            break;
                        }
                    case MsgScanShared:
                        {
                            // Any peer may share a scan. At most 10 view ids are accepted,
                            // attributed to the sender.
                            if (data is object[] d && d.Length >= 5 && d[0] is int[] ids && ids.Length <= 10)
                                RpgRuntime.Instance?.OnScanShared(sender, ids, (float)d[1], new Vector3((float)d[2], (float)d[3], (float)d[4]));
                            break;
                        }
                    case MsgFx:
                        {
                            // Accepted only from the host with six values; the kind byte is cast
                            // straight to ClassHost.Fx.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            if (d.Length >= 6) RpgRuntime.Instance?.ShowFx((ClassHost.Fx)(byte)d[0], new Vector3((float)d[1], (float)d[2], (float)d[3]), (float)d[4], (float)d[5]);
                            break;
                        }
                    case MsgWatchPing:
                        {
                            // Accepted only from the host; the label is cut to 40 characters.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 4)
                                RpgRuntime.Instance?.OnWatchPing(new Vector3((float)d[0], (float)d[1], (float)d[2]), Cut(d[3], 40));
                            break;
                        }
                    case MsgHighlightStats:
                        // Uses Game.IsMaster instead of the cached role. Stats from any sender are
                        // accepted as a float array of at most 64 values.
                        if (Game.IsMaster() && data is float[] stats && stats.Length <= 64) TeamPlay.Report(sender, stats);
                        break;
                    case MsgHighlightCard:
                        {
                            // Accepted only from the host with four string arrays.
                            if (!IsFromHost(sender) || !(data is object[] d) || d.Length < 4 || !(d[0] is string[] titles) || !(d[1] is string[] whos)
                                || !(d[2] is string[] details) || !(d[3] is string[] classes)) break;
                            // The entry count is the shortest of the four arrays, capped at 6.
                            // Example: 8 titles and 5 names give 5 entries.
                            int n = Mathf.Min(6, Mathf.Min(Mathf.Min(titles.Length, whos.Length), Mathf.Min(details.Length, classes.Length)));
                            var entries = new List<TeamPlay.Entry>(n);
                            // The actor array is optional. Entries without one get int.MinValue as
                            // their actor.
                            int[] actors = d.Length > 4 ? d[4] as int[] : null;
                            for (int i = 0; i < n; i++)
                                entries.Add(new TeamPlay.Entry { Title = Cut(titles[i], 40), Who = Cut(whos[i], 60), Detail = Cut(details[i], 80), Cls = Cut(classes[i], 24), Actor = actors != null && i < actors.Length ? actors[i] : int.MinValue });
                            // The payload's seconds are clamped to 1–30. Without them, the local
                            // HighlightSeconds setting clamped to 5–30 is used.
                            float seconds = d.Length > 5 && d[5] is float sec ? Mathf.Clamp(sec, 1f, 30f) : Mathf.Clamp(Plugin.Cfg.HighlightSeconds.Value, 5f, 30f);
                            RpgRuntime.Instance?.ShowHighlights(entries, seconds);
                            break;
                        }
                    case MsgAccountSummary:
                        // Any peer may send its summary; it is cut to 2000 characters, and a
                        // non-string becomes "".
                        Account.OnPeer(sender, Cut(data, 2000));
                        break;
                    case MsgPerkEvent:
                        {
                            // Kind 1 is accepted only from the host, kind 2 from anyone, and every
                            // other kind is dropped.
                            if (data is object[] d && d.Length >= 3 && d[0] is int kind && d[1] is int a && d[2] is int b
                                && (kind != 1 || IsFromHost(sender)) && (kind == 1 || kind == 2))
                                RpgRuntime.Instance?.OnPerkEvent(kind, a, b);
                            break;
                        }
                    case MsgStarterRequest:
                        {
                            // Only the master pays seed money.
                            if (!master) break;
                            PlayerAvatar who = null;
                            // The sender's avatar is found by actor number. Without one,
                            // HostGrantStarterScrap returns at once, and a non-int amount is
                            // ignored.
                            foreach (var p in Game.Players())
                                if (p != null && Game.ActorNumber(p) == sender) { who = p; break; }
                            if (data is int amount) HostGrantStarterScrap(sender, who, amount);
                            break;
                        }
                    case MsgPartDrop:
                        {
                            // Accepted only from the host, with an int id and at least four part
                            // counts.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 6 && d[0] is int id && d[4] is int[] counts && counts.Length >= 4)
                                RpgRuntime.Instance?.OnPartDrop(id, new Vector3((float)d[1], (float)d[2], (float)d[3]), counts, (float)d[5]);
                            break;
                        }
                    case MsgPartTake:
                        // Only the master settles pickups, and only with an int id.
                        if (master && data is int takeId) Crafting.HostTake(sender, takeId);
                        break;
                    case MsgPartGrant:
                        {
                            // Accepted only from the host; the reason is cut to 40 characters.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 3 && d[0] is int id && d[1] is int[] counts)
                                RpgRuntime.Instance?.OnPartGrant(id, counts, Cut(d[2], 40));
                            break;
                        }
                    case MsgContract:
                        OnContractMsg(sender, data, master);
                        break;
                    case MsgScaling:
                        OnPlayersMsg(sender, data);
                        break;
                    case MsgModule:
                        OnRunShapeMsg(sender, data, master);
                        break;
                    case MsgRoster:
                        {
                            // Needs at least two values and a byte sub-kind.
                            if (!(data is object[] d) || d.Length < 2 || !(d[0] is byte kind)) break;
                            // Sub-kind 1 is the host's roster text, applied only on clients;
                            // sub-kind 2 is a player's choosing flag, recorded only on the master.
                            if (kind == 1 && !master && IsFromHost(sender) && d[1] is string text) { Roster.Apply(text); break; }
                            if (kind == 2 && master && d[1] is bool on) Roster.OnChoosing(sender, on);
                            break;
                        }
                    case MsgLateJoin:
                        OnLateJoinMsg(sender, data, master);
                        break;
                    case MsgTeamOffer:
                        // Offers and states are accepted only from the host; votes only on the
                        // master with a bool.
                        if (IsFromHost(sender) && data is object[] offer) RpgRuntime.Instance?.OnTeamOffer(offer);
                        break;
                    case MsgTeamVote:
                        if (master && data is bool accept) TeamContracts.HostVote(sender, accept);
                        break;
                    case MsgTeamState:
                        if (IsFromHost(sender) && data is object[] state) RpgRuntime.Instance?.OnTeamState(state);
                        break;
                    case MsgCurse:
                        {
                            // Accepted only from the host with an int level; the curse name is cut
                            // to 20 characters.
                            if (IsFromHost(sender) && data is object[] d && d.Length >= 2 && d[1] is int level)
                                RpgRuntime.Instance?.OnCurse(Cut(d[0], 20), level);
                            break;
                        }
                    case MsgCallOut:
                        {
                            // Any peer may call out; at least three floats are needed.
                            if (data is float[] p && p.Length >= 3) RpgRuntime.Instance?.OnCallOut(sender, new Vector3(p[0], p[1], p[2]));
                            break;
                        }
                    case MsgHookLine:
                        {
                            // The actor in the payload must be the sender, so a player can only
                            // draw its own hook; the duration is clamped to 0–8 seconds.
                            if (data is object[] d && d.Length >= 5 && d[0] is int actor && actor == sender)
                                HookFx.Show(actor, new Vector3((float)d[1], (float)d[2], (float)d[3]), Mathf.Clamp((float)d[4], 0f, 8f));
                            break;
                        }
                    case MsgGunState:
                        {
                            // The actor must be the sender. The end time uses this machine's
                            // Time.time plus the clamped seconds.
                            if (data is object[] d && d.Length >= 4 && d[0] is int actor && actor == sender)
                                ClassHost.Overclocks[actor] = (Time.time + Mathf.Clamp((float)d[1], 0f, 30f), Mathf.Clamp((float)d[2], 0f, 100f), Mathf.Clamp((float)d[3], 0f, 60f));
                            break;
                        }
                    case MsgBetState:
                        {
                            // Accepted only from the host with six values.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            if (d.Length >= 6) RpgRuntime.Instance?.OnBetState((int)d[0], (int)d[1], (float)d[2], (float)d[3], (float)d[4], d[5] as string ?? "");
                            break;
                        }
                    case MsgClassStats:
                        {
                            // Any player may report its own numbers, stored under the sender. The
                            // master also reapplies that sender's grab and throw.
                            var d = (object[])data;
                            if (d.Length < 3) break;
                            ClassStats.OnRemote(sender, d[0] as string ?? "", (float)d[1], (float)d[2]);
                            if (master) ClassHost.Instance?.ApplyGrabThrow(sender);
                            break;
                        }
                    case MsgHealNotice:
                        {
                            var d = (object[])data;
                            if (d.Length < 4) break;
                            // No sender check, so every value is bounded: amount 0–1000, the kind
                            // byte capped at 2, source 40 characters. A player's own heal shows no
                            // healer name.
                            int amount = Mathf.Clamp((int)d[0], 0, 1000);
                            var kind = (RpgRuntime.HealKind)Math.Min((byte)d[1], (byte)2);
                            string source = Cut(d[2], 40);
                            bool ownHeal = d[3] is bool own && own;
                            RpgRuntime.Instance?.NoteHeal(amount, kind, source, ownHeal ? "" : PlayerName(sender));
                            break;
                        }
                    case MsgAura:
                        {
                            // Fewer than six values drops the aura; the inspire fields need all
                            // ten.
                            var d = (object[])data;
                            if (d.Length < 6) break;
                            bool inspire = d.Length >= 10;
                            RpgRuntime.Instance?.OnAura(sender, new RpgRuntime.Aura
                            {
                                Guard = Mathf.Clamp((float)d[0], 0f, Plugin.Cfg.MaxShieldWall.Value),
                                GuardRadius = Mathf.Clamp((float)d[1], 0f, 25f),
                                Stabilize = Mathf.Clamp((float)d[2], 0f, Plugin.Cfg.MaxStabilize.Value),
                                StabilizeRadius = Mathf.Clamp((float)d[3], 0f, 25f),
                                Link = Mathf.Clamp((float)d[4], 0f, 10f),
                                LinkRadius = Mathf.Clamp((float)d[5], 0f, 25f),
                                Inspire = inspire ? Mathf.Clamp((float)d[6], 0f, 100f) : 0f,
                                InspireRadius = inspire ? Mathf.Clamp((float)d[7], 0f, 25f) : 0f,
                                InspireSpeed = inspire ? Mathf.Clamp((float)d[8], 0f, 40f) : 0f,
                                InspireGrip = inspire ? Mathf.Clamp((float)d[9], 0f, 60f) : 0f,
                            });
                            break;
                        }
                    case MsgAppraised:
                        {
                            // Accepted only from the host; the three values are read by direct
                            // casts.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            RpgRuntime.Instance?.OnAppraised((int)d[0], (int)d[1], (int)d[2]);
                            break;
                        }
                    case MsgUpgradeUsed:
                        {
                            // Accepted only from the host, and applied only on the machine whose
                            // actor matches the payload.
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            if ((int)d[0] == ClassClaims.LocalActor) RpgRuntime.Instance?.OnUpgradeUsed(d[1] as string ?? "", (int)d[2]);
                            break;
                        }
                    case MsgPerkInventory:
                        // Only the master stores perk lists, and only from a string array.
                        if (master && data is string[] perks) Shop.HostSetReportedPerks(sender, perks);
                        break;
                    case MsgPurchaseNotice:
                        {
                            // Accepted only from the host; a missing name or item reads as "?".
                            if (!IsFromHost(sender)) break;
                            var d = (object[])data;
                            RpgRuntime.Instance?.OnPurchaseNotice(d[0] as string ?? "?", d[1] as string ?? "?", (int)d[2]);
                            break;
                        }
                    case MsgXpDebug:
                        // Applied only on clients, only from the host.
                        if (!master && IsFromHost(sender)) RpgRuntime.Instance?.DebugXp((int)data);
                        break;
                    case MsgAskPicks:
                        // No sender or role check. A machine with no current class announces a
                        // null id.
                        ClassClaims.AnnounceLocal(RpgRuntime.Instance?.Current?.id);
                        RpgRuntime.Instance?.ResendState();
                        break;
                    case MsgElite:
                        {
                            // Ignored on the master, which keeps its own elite marks.
                            if (master) break;
                            var d = (object[])data;
                            Elites.Set((int)d[0], (EliteMod)(int)d[1], (int)d[2]);
                            break;
                        }
                    case MsgCombat:
                        {
                            // Only the master stores combat numbers. Weapon damage is clamped to
                            // −90–300 and noise to −50 up to the config cap. Payloads with only
                            // four values leave every later field at 0.
                            if (!master) break;
                            var d = (object[])data;
                            HostDirector.Instance?.SetCombat(sender, new HostDirector.Combat
                            {
                                WeaponDamage = Mathf.Clamp((float)d[0], -90f, 300f),
                                BleedOnHit = Mathf.Clamp((float)d[1], 0f, 100f),
                                StunOnHit = Mathf.Clamp((float)d[2], 0f, 100f),
                                Lifesteal = Mathf.Clamp((float)d[3], 0f, Plugin.Cfg.MaxLifesteal.Value),
                                ItemProtection = d.Length > 4 ? Mathf.Clamp((float)d[4], 0f, Plugin.Cfg.MaxHeldItemProtection.Value) : 0f,
                                Appraise = d.Length > 5 ? Mathf.Clamp((float)d[5], 0f, Plugin.Cfg.MaxAppraiseBonus.Value) : 0f,
                                AppraiseRare = d.Length > 6 ? Mathf.Clamp((float)d[6], 0f, Plugin.Cfg.MaxAppraiseBonus.Value) : 0f,
                                AppraiseRadius = d.Length > 7 ? Mathf.Clamp((float)d[7], 0f, 30f) : 0f,
                                Noise = d.Length > 8 ? Mathf.Clamp((float)d[8], -50f, Plugin.Cfg.MaxNoiseReduction.Value) : 0f,
                                ScrapBonus = d.Length > 9 ? Mathf.Clamp((float)d[9], 0f, Plugin.Cfg.MaxScrapBonus.Value) : 0f,
                            });
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Only the exception type name is logged, not its message.
                Game.WarnOnce($"Ignoring a RepoRPG message (type {msgType}) from player {sender} that couldn't be read: {e.GetType().Name}");
            }
        }

        /// <summary>
        /// False when there's no master or when the lookup throws, so a host-only message is
        /// dropped rather than trusted.
        /// </summary>
        static bool IsFromHost(int sender)
        {
            try { return PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber; }
            catch { return false; }
        }

        /// <summary>
        /// Clamps to the same bounds Dispatch uses, so the host's own direct call is bounded too.
        /// Range is tested with squared distances and the edge counts as inside. Example: radius 5,
        /// an enemy offset by (3, 4, 0) gives 25, which isn't greater than 25, so it's hit.
        /// </summary>
        static void ApplyEnemyEffect(Vector3 origin, float radius, int damage, float stun, float markPct = 0f, float markSeconds = 0f)
        {
            radius = Mathf.Clamp(radius, 0f, 30f);
            damage = Mathf.Clamp(damage, 0, 200);
            stun = Mathf.Clamp(stun, 0f, 15f);
            markPct = Mathf.Clamp(markPct, 0f, Plugin.Cfg.MaxMarkDamage.Value);
            markSeconds = Mathf.Clamp(markSeconds, 0f, 30f);
            float radiusSq = radius * radius;
            foreach (EnemyHealth enemy in Game.LivingEnemies())
            {
                Vector3 offset = enemy.transform.position - origin;
                if (offset.sqrMagnitude > radiusSq) continue;
                // A mark needs both a percentage and a duration above zero.
                if (markPct > 0f && markSeconds > 0f) HostDirector.Instance?.Mark(enemy, markPct, markSeconds);
                if (stun > 0f) Game.StunEnemy(enemy, stun);
                // Within about 0.1 units of the origin the knockback direction falls back to
                // straight up, since normalizing a near-zero offset gives no usable direction.
                if (damage > 0) Game.HurtEnemy(enemy, damage, offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.up);
            }
            // Runs even when no enemy was in range.
            ClassHost.Instance?.OnAreaHit(origin, radius, damage, stun);
        }

        // Contracts: requests go to the master, which answers with a reply (kind 5).
        public static void SendContractAccept(int reqId, string uid, string id, int tier, int level, int slots)
        {
            // The host or a solo player decides at once, and the reply's number is always 0 for an
            // accept.
            if (!Online || PhotonNetwork.IsMasterClient) { string fail = ContractHost.HostAccept(ClassClaims.LocalActor, uid, id, tier, level, slots); RpgRuntime.Instance?.OnContractReply(reqId, CAccept, fail == "", 0, fail); return; }
            // Layout: sub-kind, request id, uid, contract id, tier, level, slots. The master cuts
            // the uid to 16 and the id to 48 characters.
            Send(MsgContract, new object[] { CAccept, reqId, uid, id, tier, level, slots }, ReceiverGroup.MasterClient);
        }
        public static void SendContractDrop(string uid)
        {
            // Drops get no reply on either path.
            if (!Online || PhotonNetwork.IsMasterClient) { ContractHost.HostDrop(ClassClaims.LocalActor, uid); return; }
            Send(MsgContract, new object[] { CDrop, uid }, ReceiverGroup.MasterClient);
        }
        public static void SendContractReroll(int reqId)
        {
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                // The host's reroll charges its own wallet through LocalSteamId; a client's is
                // charged through the Steam ID of its avatar.
                var (ok, free, why) = ContractHost.HostReroll(ClassClaims.LocalActor, LocalSteamId());
                RpgRuntime.Instance?.OnContractReply(reqId, CReroll, ok, free, why);
                return;
            }
            Send(MsgContract, new object[] { CReroll, reqId }, ReceiverGroup.MasterClient);
        }
        public static void SendContractClaim(int reqId, string uid, bool bonus, int tier, int kind)
        {
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                // The reply's number carries the scrap paid.
                var (ok, scrap, why) = ContractHost.HostClaim(ClassClaims.LocalActor, uid, bonus, tier, kind);
                RpgRuntime.Instance?.OnContractReply(reqId, CClaim, ok, scrap, why);
                return;
            }
            Send(MsgContract, new object[] { CClaim, reqId, uid, bonus, tier, kind }, ReceiverGroup.MasterClient);
        }

        // A progress event for the player who earned it.
        static readonly Dictionary<int, float> AssistAt = new Dictionary<int, float>();
        /// <summary>
        /// An actor of 0 or less is dropped once the local case is ruled out. Receivers accept the
        /// event only from the host and clamp the amount to 0–1000000.
        /// </summary>
        public static void SendContractEvent(int actor, string key, float amount, int a = 0, int b = 0)
        {
            var me = Game.LocalPlayer();
            if (!Online || (me != null && Game.ActorNumber(me) == actor)) { RpgRuntime.Instance?.OnContractEvent(key, amount, a, b); return; }
            if (actor <= 0) return;
            SendTo(MsgContract, new object[] { CEvent, key, amount, a, b }, actor);
        }

        // A rival result for one player.
        public static void SendRivalResult(int actor, string id, int result, int scrap, string standing)
        {
            var me = Game.LocalPlayer();
            // Receivers accept it only from the host and cut the id to 48 and the standing to 120
            // characters.
            if (!Online || (me != null && Game.ActorNumber(me) == actor)) { RpgRuntime.Instance?.OnRivalResult(id, result, scrap, standing); return; }
            SendTo(MsgContract, new object[] { CRival, id, result, scrap, standing ?? "" }, actor);
        }
        public static void SendContractAssist(int actor, string key, float amount)
        {
            var me = Game.LocalPlayer();
            // Never sent to this machine's own actor, and nothing happens offline.
            if (me != null && Game.ActorNumber(me) == actor) return;
            if (!Online || actor <= 0) return;
            SendTo(MsgContract, new object[] { CAssist, key, amount }, actor);
        }
        /// <summary>
        /// Requests are handled only on the master and go through replay; replies, events and rival
        /// results are accepted only from the host; assists come from any sender.
        /// </summary>
        static void OnContractMsg(int sender, object data, bool master)
        {
            if (!(data is object[] d) || d.Length < 2 || !(d[0] is byte kind)) return;
            switch (kind)
            {
                case CAccept: if (master)
                    {
                        // Malformed requests are dropped without a reply.
                        if (d.Length < 7 || !(d[1] is int rid) || !(d[4] is int tier) || !(d[5] is int level) || !(d[6] is int slots)) return;
                        // A retried request gets the decision already made.
                        if (NetReliability.Replay(sender, MsgContract, rid, (v, p, x) => SendTo(v, p, x))) return;
                        string fail = ContractHost.HostAccept(sender, Cut(d[2] as string, 16), Cut(d[3] as string, 48), tier, level, slots);
                        // Every reply shares one layout: sub-kind 5, request id, the answered
                        // sub-kind, ok, a number, and the reason.
                        var reply = new object[] { CReply, rid, CAccept, fail == "", 0, fail };
                        SendTo(MsgContract, reply, sender);
                        NetReliability.Remember(sender, MsgContract, rid, MsgContract, reply);
                    } break;
                // The uid is cut to 16 characters and no answer is sent.
                case CDrop: if (master) ContractHost.HostDrop(sender, Cut(d[1] as string, 16)); break;
                case CReroll: if (master) {
                        if (!(d[1] is int rrid)) return;
                        if (NetReliability.Replay(sender, MsgContract, rrid, (v, p, x) => SendTo(v, p, x))) return;
                        // The wallet is the Steam ID of the sender's avatar. An unverified sender
                        // passes "", and HostReroll decides what that means.
                        var (rok, rfree, rwhy) = ContractHost.HostReroll(sender, SenderSteamId(sender, ""));
                        var rep = new object[] { CReply, rrid, CReroll, rok, rfree, rwhy }; SendTo(MsgContract, rep, sender); NetReliability.Remember(sender, MsgContract, rrid, MsgContract, rep);
                    } break;
                case CClaim: if (master) {
                        // Needs the request id, a bool bonus flag, and int tier and kind.
                        if (d.Length < 6 || !(d[1] is int crid) || !(d[3] is bool cb) || !(d[4] is int ctier) || !(d[5] is int ckind)) break;
                        if (NetReliability.Replay(sender, MsgContract, crid, (v, p, x) => SendTo(v, p, x))) return;
                        var (cok, cscrap, cwhy) = ContractHost.HostClaim(sender, Cut(d[2] as string, 16), cb, ctier, ckind);
                        var crep = new object[] { CReply, crid, CClaim, cok, cscrap, cwhy }; SendTo(MsgContract, crep, sender); NetReliability.Remember(sender, MsgContract, crid, MsgContract, crep);
                    } break;
                // The reason is cut to 40 characters.
                case CReply: if (IsFromHost(sender)) { if (d.Length < 6 || !(d[1] is int rid) || !(d[2] is byte rk) || !(d[3] is bool rok) || !(d[4] is int rfree)) break; RpgRuntime.Instance?.OnContractReply(rid, rk, rok, rfree, Cut(d[5] as string, 40)); } break;
                // The key is cut to 32 characters and the amount clamped to 0–1000000.
                case CEvent: if (IsFromHost(sender)) { if (d.Length < 5 || !(d[2] is float famt) || !(d[3] is int fa) || !(d[4] is int fb)) break; RpgRuntime.Instance?.OnContractEvent(Cut(d[1] as string, 32), Mathf.Clamp(famt, 0f, 1000000f), fa, fb); } break;
                case CRival: if (IsFromHost(sender)) { if (d.Length < 5 || !(d[2] is int rr) || !(d[3] is int rs)) break; RpgRuntime.Instance?.OnRivalResult(Cut(d[1] as string, 48), rr, rs, Cut(d[4] as string, 120)); } break;
                case CAssist: {
                        // Assists carry no host check, so they are bounded in three ways: one
                        // accepted key, one credit per sender every half second, and an amount of
                        // 0–100.
                        if (d.Length < 3 || !(d[2] is float amt)) return;
                        if (Cut(d[1] as string, 32) != "cls.juggernaut") return; // the only key accepted as an assist
                        if (AssistAt.TryGetValue(sender, out float t0) && Time.unscaledTime - t0 < 0.5f) return; // one swing reads as several hits
                        AssistAt[sender] = Time.unscaledTime;
                        RpgRuntime.Instance?.OnContractEvent("cls.juggernaut", Mathf.Clamp(amt, 0f, 100f), 0, 0);
                    } break;
            }
        }

        // Late join: the host welcomes a joiner, answers its requests, and announces it to the others.
        public static void SendLateJoinWelcome(int actor, int where)
        {
            // Only a positive actor can be welcomed; the receiver accepts it only from the host.
            if (!Online || actor <= 0) return;
            SendTo(MsgLateJoin, new object[] { JoinWelcome, where }, actor);
        }
        public static void SendLateJoinNeedModules()
        {
            // Joiner requests go only from a client to the master, which hands them to
            // LateJoinHost with the sender's actor.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgLateJoin, new object[] { JoinNeedModules }, ReceiverGroup.MasterClient);
        }
        public static void SendLateJoinReady()
        {
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgLateJoin, new object[] { JoinReady }, ReceiverGroup.MasterClient);
        }
        public static void SendLateJoinSpawnAsk(bool stuck)
        {
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgLateJoin, new object[] { JoinSpawnAsk, stuck }, ReceiverGroup.MasterClient);
        }
        /// <summary>
        /// Receivers accept it only from the host and clamp the catch-up level to 0–200.
        /// </summary>
        public static void SendLateJoinNote(int actor, int where, float pickSeconds, int catchUpLevel, float shield)
        {
            if (!Online || actor <= 0) return;
            SendTo(MsgLateJoin, new object[] { JoinNote, where, pickSeconds, catchUpLevel, shield }, actor);
        }
        public static void SendLateJoinAnnounce(string name, int where, int exceptActor)
        {
            // The host always shows its own toast, even offline.
            RpgRuntime.Instance?.OnLateJoinAnnounce(name, where);             // the host's own toast
            if (!Online) return;
            // Each other player gets a targeted copy except the joiner itself.
            foreach (Player p in PhotonNetwork.PlayerListOthers)
                if (p != null && p.ActorNumber != exceptActor)
                    SendTo(MsgLateJoin, new object[] { JoinAnnounce, name ?? "", where }, p.ActorNumber);
        }
        public static void SendLateJoinDestroyed(int actor, int[] objects, int[] hinges)
        {
            // Sent only online to a positive actor; receivers treat missing arrays as empty.
            if (!Online || actor <= 0) return;
            SendTo(MsgLateJoin, new object[] { JoinDestroyed, objects, hinges }, actor);
        }
        static void OnLateJoinMsg(int sender, object data, bool master)
        {
            // Every sub-kind needs a byte at index 0; unknown sub-kinds are ignored.
            if (!(data is object[] d) || d.Length < 1 || !(d[0] is byte kind)) return;
            switch (kind)
            {
                case JoinWelcome:
                    if (IsFromHost(sender) && d.Length > 1 && d[1] is int where) RpgRuntime.Instance?.OnLateJoinWelcome(where);
                    break;
                case JoinNeedModules:
                    if (master) LateJoinHost.OnModulesAsked(sender);
                    break;
                case JoinReady:
                    if (master) LateJoinHost.OnJoinerReady(sender);
                    break;
                case JoinSpawnAsk:
                    // The stuck flag counts only when a bool true is sent.
                    if (master) LateJoinHost.OnSpawnAsked(sender, d.Length > 1 && d[1] is bool s && s);
                    break;
                case JoinNote:
                    if (IsFromHost(sender) && d.Length >= 5 && d[1] is int w && d[2] is float ps && d[3] is int cu && d[4] is float sh)
                        RpgRuntime.Instance?.OnLateJoinNote(w, ps, Mathf.Clamp(cu, 0, 200), sh);
                    break;
                case JoinAnnounce:
                    if (IsFromHost(sender) && d.Length >= 3 && d[2] is int aw) RpgRuntime.Instance?.OnLateJoinAnnounce(Cut(d[1] as string, 40), aw);
                    break;
                case JoinDestroyed:
                    if (IsFromHost(sender) && d.Length >= 3) RpgRuntime.Instance?.OnLateJoinDestroyed(d[1] as int[] ?? new int[0], d[2] as int[] ?? new int[0]);
                    break;
            }
        }

        // Difficulty scaling: the host's coefficients.
        public static void SendScaling(PlayerScaling.Values v)
        {
            // Only the master sends scaling, to everyone else.
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            Send(MsgScaling, Pack(v), ReceiverGroup.Others);
        }
        public static void SendScalingTo(int actor, PlayerScaling.Values v)
        {
            // Private copy for one positive actor, used when a client asks for run info.
            if (!Online || !PhotonNetwork.IsMasterClient || actor <= 0) return;
            SendTo(MsgScaling, Pack(v), actor);
        }
        /// <summary>
        /// Layout: sub-kind, player count, eight floats in a fixed order, then the boss flag. The
        /// receiver maps floats by position, so the order here and in OnPlayersMsg must match.
        /// </summary>
        static object[] Pack(PlayerScaling.Values v)
        {
            return new object[] { ScaleTable,
                v.Players, new[] { v.Monsters, v.Health, v.Damage, v.Valuables, v.Haul, v.Elites, v.Economy, v.Threat }, v.BossExtra };
        }
        /// <summary>
        /// Accepted only from the host with at least seven floats. The player count is clamped to
        /// 1–20, each multiplier to 0.25–4, and economy to 0.25–6.
        /// </summary>
        static void OnPlayersMsg(int sender, object data)
        {
            if (!(data is object[] d) || d.Length < 4 || !(d[0] is byte kind)) return;
            switch (kind)
            {
                case ScaleTable:
                    if (!IsFromHost(sender) || !(d[1] is int p) || !(d[2] is float[] f) || f.Length < 7 || !(d[3] is bool boss)) return;
                    PlayerScaling.FromHost(new PlayerScaling.Values
                    {
                        Players = Mathf.Clamp(p, 1, 20),
                        Monsters = ClampMult(f[0], 4f), Health = ClampMult(f[1], 4f), Damage = ClampMult(f[2], 4f), Valuables = ClampMult(f[3], 4f), Haul = ClampMult(f[4], 4f), Elites = ClampMult(f[5], 4f), Economy = ClampMult(f[6], 6f),
                        BossExtra = boss,
                        // Without an eighth value the shared threat rating stays.
                        Threat = f.Length >= 8 && !float.IsNaN(f[7]) ? Mathf.Clamp(f[7], 0f, 20f) : RunThreat.Rating,
                    });
                    break;
            }
        }
        /// <summary>
        /// NaN becomes a neutral 1, and other values are kept inside 0.25 and the given upper
        /// bound. Example: 0.1 becomes 0.25, and 9 with a bound of 4 becomes 4.
        /// </summary>
        static float ClampMult(float x, float hi) { return float.IsNaN(x) ? 1f : Mathf.Clamp(x, 0.25f, hi); }

        // Research: point totals flow to the master, grants and shared state come from it.
        public static void SendResearchMine(string csv)
        {
            // Only a client reports its totals, as comma-separated text. The master accepts them
            // below 2000 characters.
            if (Online && !PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KMine, csv ?? "" }, ReceiverGroup.MasterClient);
        }
        public static void SendResearchLobby(string csv, int actor)
        {
            // Applied on the calling machine first; only the master forwards, privately to a
            // positive actor or else to all others.
            Research.ApplyLobby(csv);
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            var payload = new object[] { KLobby, csv ?? "" };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }
        public static void SendResearchData(PlayerAvatar p, float amount, string reason)
        {
            if (p == null) return;
            // The local player receives directly; offline, other players get nothing. Remote
            // players are reached only with a positive actor number.
            if (!Online || p == Game.LocalPlayer()) { if (p == Game.LocalPlayer()) Research.Receive(amount, reason); return; }
            int actor = Game.ActorNumber(p);
            if (actor > 0) SendTo(MsgModule, new object[] { KData, amount, reason ?? "" }, actor);
        }
        public static void SendSamples(int level, int[] ids, int actor = -1)
        {
            // Applied locally first; receivers accept at most 8 ids, and only from the host.
            ResearchSamples.Apply(level, ids);
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            var payload = new object[] { KSamples, level, ids };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }
        // Haggle rolls are made by the host and the value travels with the answer.
        public static void SendHaggle(string key)
        {
            // The host rolls for itself. A client gets the host's roll back with the key, so every
            // price is computed from a value the host chose.
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                float v = Haggle.HostRoll(ClassClaims.LocalActor, key);
                RpgRuntime.Instance?.OnHaggled(key, v);
                return;
            }
            Send(MsgModule, new object[] { KHaggle, key ?? "" }, ReceiverGroup.MasterClient);
        }
        // Ascension level, host-owned.
        public static void SendAscension(int level, int actor)
        {
            // Applied locally on any caller; forwarded only by the master, to one positive actor
            // or to everyone else.
            Ascension.Apply(level);
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            var payload = new object[] { KAsc, level };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }
        public static void SendAscensionWin(PlayerAvatar p, int level)
        {
            if (p == null) return;
            // The local winner gets it directly with its current class id; a remote winner needs a
            // positive actor number.
            if (!Online || p == Game.LocalPlayer()) { if (p == Game.LocalPlayer()) Ascension.OnWin(level, RpgRuntime.Instance?.CurrentId ?? ""); return; }
            int actor = Game.ActorNumber(p);
            if (actor > 0) SendTo(MsgModule, new object[] { KAscWin, level }, actor);
        }
        // Elements rolled by the host, shown on every machine.
        public static void SendElements(int[] ids, byte[] packed)
        {
            // Applied locally first; receivers accept at most 64 ids, and only from the host.
            Elements.Apply(ids, packed);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KTraits, ids, packed }, ReceiverGroup.Others);
        }
        public static void SendElementCombo(int viewId, string word)
        {
            // Shown on the caller; only the master forwards, and receivers cut the word to 20
            // characters.
            RpgRuntime.Instance?.OnElementCombo(viewId, word);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KTraitWord, viewId, word ?? "" }, ReceiverGroup.Others);
        }

        // Players' elements: actor -> packed byte.
        public static void SendPlayerElements(int[] actors, byte[] elems)
        {
            // Applied locally; receivers accept at most 32 actors, and only from the host.
            Elements.ApplyPlayers(actors, elems);
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KPlayerTraits, actors, elems }, ReceiverGroup.Others);
        }
        /// <summary>
        /// A case returns true as soon as the sender's role matches, even when the payload is
        /// malformed and nothing is applied. Otherwise the result is whether the kind lies in
        /// 21–30.
        /// </summary>
        static bool OnResearchMsg(int sender, object[] d, byte kind, bool master)
        {
            switch (kind)
            {
                case KAsc:
                    if (IsFromHost(sender)) { if (d.Length > 1 && d[1] is int ld) Ascension.Apply(ld); return true; }
                    break;
                case KAscWin:
                    if (IsFromHost(sender)) { if (d.Length > 1 && d[1] is int lw) Ascension.OnWin(lw, RpgRuntime.Instance?.CurrentId ?? ""); return true; }
                    break;
                case KTraits:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is int[] ti && d[2] is byte[] tp && ti.Length <= 64) Elements.Apply(ti, tp); return true; }
                    break;
                case KTraitWord:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is int tv) RpgRuntime.Instance?.OnElementCombo(tv, Cut(d[2] as string, 20)); return true; }
                    break;
                case KMine:
                    if (master) { if (d.Length > 1 && d[1] is string csv && csv.Length < 2000) Research.HostOnReported(sender, csv); return true; }
                    break;
                case KLobby:
                    if (IsFromHost(sender)) { if (d.Length > 1 && d[1] is string csv && csv.Length < 2000) Research.ApplyLobby(csv); return true; }
                    break;
                case KData:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is float v) Research.Receive(v, Cut(d[2] as string, 60)); return true; }
                    break;
                case KSamples:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is int lv && d[2] is int[] sid && sid.Length <= 8) ResearchSamples.Apply(lv, sid); return true; }
                    break;
                case KHaggle:
                    // Keys longer than 120 characters, or malformed requests, get no reply. A
                    // valid request always gets the host's roll back.
                    if (master) { if (!(d.Length >= 2 && d[1] is string key && key.Length <= 120)) return true; float roll = Haggle.HostRoll(sender, key); SendTo(MsgModule, new object[] { KHaggleRoll, key, roll }, sender); return true; }
                    break;
                case KHaggleRoll:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is string key && d[2] is float v) RpgRuntime.Instance?.OnHaggled(key, v); return true; }
                    break;
            }
            return kind >= KMine && kind <= KTraitWord;
        }
        // The cargo market: the host rolls it, every client shows it.
        public static void SendMarket(Market.State s, int actor)
        {
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            var payload = new object[] { KMarket, s.Mult, s.Prev, s.Event ?? "", s.EventItem ?? "",
                new[] { s.EventCat, s.EventSec, s.EventFrom, s.EventUntil, s.ReqCat, s.ReqNeed, s.ReqHave, s.ReqReward, s.ReqLevel, s.Seq },
                s.ReqGiver ?? "", s.DemandKeys, s.DemandMult };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }

        // The run's shape: streaks, milestones, votes and heat, owned by the host.
        public static void SendRunShape(RunShape.State s, int actor)
        {
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            // Seventeen ints in one array. The eleventh packs flags: 1 season won, 2 endless, 4
            // complete; a won season that is also complete sends 5. Strings and int arrays follow
            // in a fixed order that KSync reads by position.
            var payload = new object[] { KSync, new[] { s.Streak, s.BestStreak, s.Milestones, s.VoteFor, s.Votes, s.Voters, s.SecondWindLevel, s.Seq, s.CrewXp, s.TeamLevel10, (s.SeasonWon ? 1 : 0) | (s.Endless ? 2 : 0) | (s.Complete ? 4 : 0), s.RouteFor, s.RouteChosen, s.RouteVotes, s.Heat, s.HeatFor, s.HeatVotes }, s.Boons, s.VoteOptions, s.Owed, s.Note, s.BoonFrom, s.VoteFrom, s.RouteOptions, s.HeatCards, s.HeatOffer, s.BoonBy, s.RouteBy, s.HeatBy };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }
        public static void SendHeatVote(int milestone, int option)
        {
            // On the master the vote is counted directly; otherwise it's sent only online.
            if (Game.IsMaster()) { RunShape.HostHeatVote(ClassClaims.LocalActor, milestone, option); return; }
            if (Online) Send(MsgModule, new object[] { KHeatVote, milestone, option }, ReceiverGroup.MasterClient);
        }
        public static void SendRouteVote(int levelIndex, int option)
        {
            // The host counts its own vote directly; a client's is counted under its actor. Route
            // votes share sub-kind 5 with recaps.
            if (Game.IsMaster()) { RunShape.HostRouteVote(ClassClaims.LocalActor, levelIndex, option); return; }
            if (Online) Send(MsgModule, new object[] { KRouteVote, levelIndex, option }, ReceiverGroup.MasterClient);
        }
        public static void SendBoonVote(int milestone, int option)
        {
            if (Game.IsMaster()) { RunShape.HostVote(ClassClaims.LocalActor, milestone, option); return; }   // the host counts its own click directly
            if (Online) Send(MsgModule, new object[] { KVote, milestone, option }, ReceiverGroup.MasterClient);
        }
        public static void SendMilestoneTake(int milestone, int choice)
        {
            // A non-negative result means success, and the balance shown is the result floored at
            // 0.
            if (Game.IsMaster()) { int r = RunShape.HostTake(ClassClaims.LocalActor, Game.SteamId(Game.LocalPlayer()), milestone, choice); RpgRuntime.Instance?.OnMilestoneTaken(milestone, choice, r >= 0, Mathf.Max(0, r)); return; }
            if (Online) Send(MsgModule, new object[] { KTake, milestone, choice }, ReceiverGroup.MasterClient);
        }
        public static void SendRecap(string json)
        {
            // Shares sub-kind 5 with route votes: clients treat a 5 from the host as a recap,
            // while the master treats a 5 as a vote.
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KRecap, json }, ReceiverGroup.Others);
        }
        // A heal claim for an elite, settled by the host.
        public static void SendVampHeal(int eliteId)
        {
            // The heal is settled on the master only.
            if (Game.IsMaster()) { HostDirector.Instance?.VampHeal(eliteId); return; }
            if (Online) Send(MsgModule, new object[] { KVamp, eliteId }, ReceiverGroup.MasterClient);
        }
        // A failed contract's fine, taken by the host from this player.
        public static void SendContractFine(int scrap)
        {
            var me = Game.LocalPlayer();
            // Nothing happens for a zero or negative fine. The host takes at most 2000 scrap.
            if (scrap <= 0) return;
            if (Game.IsMaster()) { if (me != null) Scrap.HostTake(me, Mathf.Clamp(scrap, 0, 2000), "Auditor contract failed"); return; }
            if (Online) Send(MsgModule, new object[] { KFine, scrap }, ReceiverGroup.MasterClient);
        }
        public static void SendSecondWind(int level)
        {
            // Shares sub-kind 6 with heat votes; the master tells them apart by payload length,
            // two values for a second wind.
            if (Game.IsMaster()) { RunShape.HostClaimSecondWind(level); return; }
            if (Online) Send(MsgModule, new object[] { KClaim, level }, ReceiverGroup.MasterClient);
        }
        /// <summary>
        /// A non-array gives an empty array. At most max items are kept, each cut to len
        /// characters, and null items become "".
        /// </summary>
        static string[] ReadStrings(object o, int max, int len)
        {
            if (!(o is string[] a)) return Array.Empty<string>();
            int n = Mathf.Min(a.Length, max);
            var r = new string[n];
            for (int i = 0; i < n; i++) r[i] = Cut(a[i], len);
            return r;
        }
        static void OnRunShapeMsg(int sender, object data, bool master)
        {
            // Needs a byte sub-kind at index 0. Ranges 21–30, 31–38, 39–46 and 47–54 go to the
            // research handlers before the switch below.
            if (!(data is object[] d) || d.Length < 1 || !(d[0] is byte k)) return;
            if (k >= KMine && k <= KTraitWord) { OnResearchMsg(sender, d, k, master); return; }   // 21-30
            if (k >= KPawnReq && k <= 38) { OnResearchMsgE(sender, d, k, master); return; }     // 31-38
            if (k >= KFieldState && k <= 46) { OnResearchMsgX(sender, d, k, master); return; }  // 39-46
            if (k >= KCrew && k <= 54) { OnResearchMsgC(sender, d, k, master); return; }        // 47-54
            if (k == KPlayerTraits)
            { if (IsFromHost(sender) && d.Length > 2 && d[1] is int[] pa && d[2] is byte[] pe && pa.Length <= 32) Elements.ApplyPlayers(pa, pe); return; }
            switch (k)
            {
                case KSync:
                    // Accepted only from the host with at least six values and eight ints. Values
                    // are clamped and flags decoded from bits 1, 2 and 4. Voters is never below 1.
                    // Fields a shorter payload lacks take defaults: -1 for routes, 0 for counters,
                    // empty arrays for lists.
                    if (IsFromHost(sender)) { if (d.Length < 6 || !(d[1] is int[] i)) return; if (i.Length < 8) return; RunShape.Apply(new RunShape.State { Streak = Mathf.Clamp(i[0], 0, 10000), BestStreak = Mathf.Clamp(i[1], 0, 10000), Milestones = Mathf.Clamp(i[2], 0, 1000), VoteFor = Mathf.Clamp(i[3], 0, 100000), Votes = Mathf.Clamp(i[4], 0, 64), Voters = Mathf.Clamp(i[5], 1, 64), SecondWindLevel = i[6], Seq = i[7], Boons = ReadStrings(d[2], 40, 40), VoteOptions = ReadStrings(d[3], 3, 40), Owed = ReadStrings(d[4], 400, 80), Note = Cut(d[5], 300), CrewXp = i.Length > 8 ? Mathf.Clamp(i[8], 0, 1000000) : 0, TeamLevel10 = i.Length > 9 ? Mathf.Clamp(i[9], 0, 10000) : 0, BoonFrom = d.Length > 6 ? ReadStrings(d[6], 40, 60) : Array.Empty<string>(), VoteFrom = d.Length > 7 ? Cut(d[7], 60) : "", SeasonWon = i.Length > 10 && (i[10] & 1) != 0, Endless = i.Length > 10 && (i[10] & 2) != 0, Complete = i.Length > 10 && (i[10] & 4) != 0, RouteFor = i.Length > 11 ? Mathf.Clamp(i[11], -1, 100000) : -1, RouteChosen = i.Length > 12 ? Mathf.Clamp(i[12], -1, 8) : -1, RouteVotes = i.Length > 13 ? Mathf.Clamp(i[13], 0, 64) : 0, RouteOptions = d.Length > 8 ? ReadStrings(d[8], 4, 60) : Array.Empty<string>(), Heat = i.Length > 14 ? Mathf.Clamp(i[14], 0, 1000) : 0, HeatFor = i.Length > 15 ? Mathf.Clamp(i[15], 0, 100000) : 0, HeatVotes = i.Length > 16 ? Mathf.Clamp(i[16], 0, 64) : 0, HeatCards = d.Length > 9 ? ReadStrings(d[9], 40, 40) : Array.Empty<string>(), HeatOffer = d.Length > 10 ? ReadStrings(d[10], 6, 40) : Array.Empty<string>(), BoonBy = d.Length > 11 && d[11] is int[] bb ? bb : Array.Empty<int>(), RouteBy = d.Length > 12 && d[12] is int[] rb ? rb : Array.Empty<int>(), HeatBy = d.Length > 13 && d[13] is int[] hb ? hb : Array.Empty<int>() }); }
                    return;
                case KVote:
                    // Counted on the master under the sender's actor.
                    if (master) { if (d.Length < 3 || !(d[1] is int m) || !(d[2] is int opt)) return; RunShape.HostVote(sender, m, opt); } return;
                case KHeatVote: // also KClaim
                    if (master)
                    {
                        // Three values with two ints is a heat vote; exactly two values with an
                        // int is a second-wind claim.
                        if (d.Length >= 3 && d[1] is int m && d[2] is int opt) RunShape.HostHeatVote(sender, m, opt);
                        else if (d.Length == 2 && d[1] is int level) RunShape.HostClaimSecondWind(level);
                    }
                    return;
                case KRouteVote: // also KRecap
                    // On the master a 5 is a route vote. On a client it's a recap from the host,
                    // refused at 60000 characters or more.
                    if (master) { if (d.Length < 3 || !(d[1] is int li) || !(d[2] is int opt)) return; RunShape.HostRouteVote(sender, li, opt); }
                    else if (IsFromHost(sender)) { if (d.Length < 2 || !(d[1] is string json) || json.Length >= 60000) return; RpgRuntime.Instance?.OnRecap(json); }
                    return;
                case KTake:
                    // The choice is clamped to 0 or 1 before the take. The reply echoes milestone
                    // and choice, ok when the result is non-negative, and the result floored at 0.
                    if (master) { if (d.Length < 3 || !(d[1] is int m) || !(d[2] is int c)) return; var who = ContractHost.PlayerOf(sender); int res = RunShape.HostTake(sender, Game.SteamId(who), m, Mathf.Clamp(c, 0, 1)); SendTo(MsgModule, new object[] { KTook, m, c, res >= 0, Mathf.Max(0, res) }, sender); } return;
                case KTook:
                    if (IsFromHost(sender)) { if (d.Length < 5 || !(d[1] is int m) || !(d[2] is int c) || !(d[3] is bool ok) || !(d[4] is int bal)) return; RpgRuntime.Instance?.OnMilestoneTaken(m, c, ok, bal); } return;
                case KVamp:
                    if (master) { if (d.Length < 2 || !(d[1] is int viewId)) return; HostDirector.Instance?.VampHeal(viewId); } return;
                case KFine:
                    // The fine is taken from the sender's avatar, capped at 2000; nothing is taken
                    // when the sender has none.
                    if (master) { var who = ContractHost.PlayerOf(sender); if (d.Length >= 2 && d[1] is int fs) { if (who != null) Scrap.HostTake(who, Mathf.Clamp(fs, 0, 2000), "Auditor contract failed"); } } return;
                default: if (k == KMarket && IsFromHost(sender))
                    {
                        // Needs nine values and at least ten ints. Demand multipliers whose count
                        // differs from the keys are replaced by zeros.
                        if (d.Length < 9 || !(d[1] is float[] mu) || !(d[2] is float[] pr) || !(d[5] is int[] mi) || mi.Length < 10) return;
                        var dk = ReadStrings(d[7], 64, 40); var dm = d[8] as float[] ?? Array.Empty<float>();
                        Market.Apply(new Market.State { Mult = mu, Prev = pr, Event = Cut(d[3], 40), EventItem = Cut(d[4], 80),
                            EventCat = mi[0], EventSec = mi[1], EventFrom = mi[2], EventUntil = mi[3], ReqCat = mi[4], ReqNeed = Mathf.Clamp(mi[5], 0, 20), ReqHave = Mathf.Clamp(mi[6], 0, 99), ReqReward = Mathf.Clamp(mi[7], 0, 10000), ReqLevel = mi[8], Seq = mi[9], ReqGiver = Cut(d[6], 60),
                            DemandKeys = dk, DemandMult = dm.Length == dk.Length ? dm : new float[dk.Length] });
                    } break; // the cargo market
            }
        }
        // Crew state, votes, uplinks, trades and borrowing.
        public static void SendCrewState(ResearchCrew.State s, int actor)
        {
            // An actor of 0 or less updates the host's own copy and broadcasts. A positive actor
            // only sends a private copy.
            if (actor <= 0) ResearchCrew.Apply(s); // the host's own copy
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            // List fields are joined with commas, and Csv splits them back on receipt.
            var payload = new object[] { KCrew, string.Join(",", s.Drills), s.DrillFor, string.Join(",", s.DrillOffer),
                s.DrillVotes, s.Sponsor ?? "", string.Join(",", s.SponsorOffer), s.SponsorVotes, s.Voters, s.SponsorLine ?? "", s.DrillBy, s.SponsorBy };
            if (actor > 0) SendTo(MsgModule, payload, actor);
            else Send(MsgModule, payload, ReceiverGroup.Others);
        }
        public static void SendCrewVote(int which, int forId, int option)
        {
            if (Game.IsMaster()) { ResearchCrew.HostVote(ClassClaims.LocalActor, which, forId, option); return; }
            // Counted on the master under the sender's actor, or directly on the host.
            if (Online) Send(MsgModule, new object[] { KCrewVote, which, forId, option }, ReceiverGroup.MasterClient);
        }
        public static void SendUplink(int kind, Vector3 pos, string label)
        {
            // No host check on receipt; anyone may place an uplink marker, and the label is cut to
            // 40 characters.
            if (Online) Send(MsgModule, new object[] { KUplink, kind, pos.x, pos.y, pos.z, label ?? "" }, ReceiverGroup.Others);
        }
        public static void SendTradeRequest(int op, int a, string s)
        {
            // The host's own trade request is handled at once; a client's must carry text of at
            // most 40 characters.
            if (!Online || PhotonNetwork.IsMasterClient) { RpgRuntime.HostTradeRequest(ClassClaims.LocalActor, op, a, s ?? ""); return; }
            Send(MsgModule, new object[] { KTradeReq, op, a, s ?? "" }, ReceiverGroup.MasterClient);
        }
        public static void SendTradeState(int actor, int id, int state, int other, string otherName, string itemJson, string removeUid, string text)
        {
            // Receivers accept it only from the host with item JSON under 20000 characters.
            if (!Online || actor <= 0) return;
            SendTo(MsgModule, new object[] { KTradeState, id, state, other, otherName ?? "", itemJson ?? "", removeUid ?? "", text ?? "" }, actor);
        }
        public static void SendBorrowAsk()
        {
            // The host builds its own list directly; a client's ask is answered privately with at
            // most 32 entries accepted.
            if (!Online || PhotonNetwork.IsMasterClient) { RpgRuntime.Instance?.OnBorrowListC(ResearchCrew.HostBorrowList(ClassClaims.LocalActor)); return; }
            Send(MsgModule, new object[] { KBorrowAsk }, ReceiverGroup.MasterClient);
        }
        /// <summary>
        /// Empty or non-string gives an empty array; "a,b" gives two items.
        /// </summary>
        static string[] Csv(object o) { string s = o as string ?? ""; return s == "" ? Array.Empty<string>() : s.Split(','); }
        static bool OnResearchMsgC(int sender, object[] d, byte kind, bool master)
        {
            switch (kind)
            {
                case KCrew:
                    // Needs ten values; the two voter lists are optional int arrays.
                    if (IsFromHost(sender)) { if (d.Length > 9 && d[2] is int df && d[4] is int dv && d[7] is int sv && d[8] is int vo) ResearchCrew.Apply(new ResearchCrew.State { Drills = Csv(d[1]), DrillFor = df, DrillOffer = Csv(d[3]), DrillVotes = dv, Sponsor = Cut(d[5], 40), SponsorOffer = Csv(d[6]), SponsorVotes = sv, Voters = vo, SponsorLine = Cut(d[9], 200), DrillBy = d.Length > 10 && d[10] is int[] db ? db : Array.Empty<int>(), SponsorBy = d.Length > 11 && d[11] is int[] sb ? sb : Array.Empty<int>() }); return true; }
                    break;
                case KCrewVote:
                    if (master) { if (d.Length > 3 && d[1] is int which && d[2] is int forId && d[3] is int opt) ResearchCrew.HostVote(sender, which, forId, opt); return true; }
                    break;
                case KUplink:
                    if (d.Length > 5 && d[1] is int u2 && d[2] is float ux && d[3] is float uy && d[4] is float uz) RpgRuntime.Instance?.OnUplinkC(sender, u2, new Vector3(ux, uy, uz), Cut(d[5], 40));
                    return true;
                case KTradeReq:
                    if (master) { if (d.Length > 3 && d[1] is int top && d[2] is int ta && d[3] is string ts && ts.Length <= 40) RpgRuntime.HostTradeRequest(sender, top, ta, ts); return true; }
                    break;
                case KTradeState:
                    if (IsFromHost(sender)) { if (d.Length > 7 && d[1] is int ti && d[2] is int ts && d[3] is int to && d[5] is string ji && ji.Length < 20000) RpgRuntime.Instance?.OnTradeC(ti, ts, to, Cut(d[4], 40), ji, Cut(d[6], 40), Cut(d[7], 160)); return true; }
                    break;
                case KBorrowAsk:
                    if (master) { SendTo(MsgModule, new object[] { KBorrowList, ResearchCrew.HostBorrowList(sender) }, sender); return true; }
                    break;
                case KBorrowList:
                    if (IsFromHost(sender)) { if (d.Length > 1 && d[1] is string[] ll && ll.Length <= 32) RpgRuntime.Instance?.OnBorrowListC(ll); return true; }
                    break;
            }
            return kind >= KCrew && kind <= 54;
        }

        // Pawn requests and tracers. A request carries an item reference; the host
        // looks up the sender's save itself.
        internal static string ResSteamIdE(int actor)
        {
            if (!Online || actor == ClassClaims.LocalActor) { var me = Game.LocalPlayer(); string s = me == null ? "" : Game.SteamId(me); return string.IsNullOrEmpty(s) ? "local" : s; }
            string id = SenderSteamId(actor, ""); return id != "" ? id : "?" + actor;      // unverifiable: requests are refused
        }
        public static void SendPawnE(int requestId, string uid)
        {
            // The host decides its own pawn at once; a client gets the decision back as sub-kind
            // 32.
            if (!Online || PhotonNetwork.IsMasterClient)
            {
                var (ok, cost, port, why) = RpgRuntime.HostPawnE(ClassClaims.LocalActor, ResSteamIdE(ClassClaims.LocalActor), uid, true);
                RpgRuntime.Instance?.OnPawnResultE(requestId, ok, uid, cost, port, why);
                return;
            }
            Send(MsgModule, new object[] { KPawnReq, requestId, uid }, ReceiverGroup.MasterClient);
        }
        public static void SendTracerE(int viewId, float seconds)
        {
            // Shown locally first; forwarded only by the master.
            RpgRuntime.Instance?.OnTracerE(viewId, seconds);          // the host's own copy
            if (Online && PhotonNetwork.IsMasterClient) Send(MsgModule, new object[] { KTracer, viewId, seconds }, ReceiverGroup.Others);
        }
        static bool OnResearchMsgE(int sender, object[] d, byte kind, bool master)
        {
            switch (kind)
            {
                case KPawnReq:
                    if (master)
                    {
                        // Malformed requests, or uids longer than 64 characters, get no reply.
                        if (!(d.Length >= 3 && d[1] is int ep && d[2] is string epu && epu.Length <= 64)) { return true; }
                        string rid2 = SenderSteamId(sender, "");
                        // Unverified senders are refused; the reply carries request id, ok, uid,
                        // cost, port and reason.
                        var (ok, cost, port, why) = rid2 == "" ? (false, 0, 0, "not verified") : RpgRuntime.HostPawnE(sender, rid2, epu, false);
                        SendTo(MsgModule, new object[] { KPawnRes, ep, ok, epu, cost, port, why }, sender);
                        return true;
                    }
                    break;
                case KPawnRes:
                    if (IsFromHost(sender)) { if (d.Length > 6 && d[1] is int ep && d[2] is bool ok && d[4] is int cost && d[5] is int port) RpgRuntime.Instance?.OnPawnResultE(ep, ok, Cut(d[3], 64), cost, port, Cut(d[6], 40)); return true; }
                    break;
                case KTracer:
                    if (IsFromHost(sender)) { if (d.Length > 2 && d[1] is int tv && d[2] is float tsec) RpgRuntime.Instance?.OnTracerE(tv, tsec); return true; }
                    break;
            }
            return kind >= KPawnReq && kind <= 38;
        }
        // The field network state, overwritten on every machine.
        public static void SendFieldState(int level, int[] ids, byte[] kinds, float[] extra)
        {
            // The host applies its own state through ApplyHostLocal; the parameters only feed the
            // message.
            FieldResearch.ApplyHostLocal();                                   // the host's own screen
            if (!Online || !PhotonNetwork.IsMasterClient) return;
            Send(MsgModule, new object[] { KFieldState, level, ids, kinds, extra }, ReceiverGroup.Others);
        }
        static bool OnResearchMsgX(int sender, object[] d, byte kind, bool master)
        {
            switch (kind)
            {
                case KFieldState:
                    if (IsFromHost(sender))
                    {
                        // Accepted only from the host with at most 64 ids, one kind byte per id,
                        // and at most 16 extra values.
                        if (d.Length > 4 && d[1] is int lvl && d[2] is int[] fi && d[3] is byte[] fk && d[4] is float[] fe
                            && fi.Length <= 64 && fk.Length == fi.Length && fe.Length <= 16)
                            FieldResearch.Apply(lvl, fi, fk, fe);
                        return true;
                    }
                    break;
            }
            return kind >= KFieldState && kind <= 46;
        }
    }
}
