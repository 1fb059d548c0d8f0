/*
 * Tracks which class each Photon actor has picked, so that with duplicates turned off clients can
 * see a class is taken and the host can refuse a second claim. Picks is keyed by actor number and
 * is filled by local announces and by pick messages from other players. Tick re-sends the local
 * pick every 30 seconds and every 2 seconds drops actors no longer in the room, telling the other
 * systems that they left.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal static class ClassClaims
{
    public static int LocalActor
    {
        // Returns -1 when there is no local player or Photon throws, a value that matches no real
        // actor.
        get { try { return PhotonNetwork.LocalPlayer?.ActorNumber ?? -1; } catch { return -1; } }
    }

    public static bool Active => Game.IsMultiplayer() && PhotonNetwork.InRoom;

    /// <summary>The lowest-numbered other player currently claiming the class, or -1.</summary>
    public static int OtherOwner(string classId)
    {
        int best = -1;
        int local = LocalActor;
        foreach (var kv in Picks)
        {
            // Skips the local entry, other classes and players who have left. Taking the lowest
            // actor number gives every client the same owner: actors 2 and 5 both on one class
            // gives 2.
            if (kv.Key == local || kv.Value != classId || !InRoom(kv.Key)) continue;
            if (best < 0 || kv.Key < best) best = kv.Key;
        }

        return best;
    }

    /// <summary>Duplicates-off check on the picking client (cosmetic).</summary>
    public static bool TakenByOther(string classId, out string ownerName)
    {
        ownerName = "";
        if (!Active || string.IsNullOrEmpty(classId) || Plugin.Cfg.AllowDuplicates.Value) return false;
        int owner = OtherOwner(classId);
        if (owner < 0) return false;
        ownerName = NameOf(owner);
        return true;
    }

    /// <summary>The host owns the truth: dedupe at announce time (first come keeps the class; order is arrival order).</summary>
    public static bool HostTryClaim(int actor, string classId, out string ownerName)
    {
        ownerName = "";
        // With duplicates allowed or outside a room, the claim is accepted without being recorded.
        if (!Active || Plugin.Cfg.AllowDuplicates.Value) return true;
        foreach (var kv in Picks)
        {
            // The first other in-room holder found blocks the claim, so only an unblocked claim is
            // stored in Picks.
            if (kv.Key == actor || kv.Value != classId || !InRoom(kv.Key)) continue;
            ownerName = NameOf(kv.Key);
            return false;
        }

        Picks[actor] = classId;
        return true;
    }

    /// <summary>True when this client also picked the class but a lower-numbered player owns it: bounce off it.</summary>
    public static bool LostTieFor(string classId, out string ownerName)
    {
        ownerName = "";
        if (!Active || string.IsNullOrEmpty(classId) || Plugin.Cfg.AllowDuplicates.Value) return false;
        int owner = OtherOwner(classId);
        // Only a lower-numbered owner makes this client back off. With local actor 3, an owner of
        // 2 returns true and an owner of 4 returns false.
        if (owner < 0 || owner > LocalActor) return false;
        ownerName = NameOf(owner);
        return true;
    }

    public static string NameOf(int actor)
    {
        try
        {
            var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (p != null && !string.IsNullOrEmpty(p.NickName)) return p.NickName;
        }
        catch { }

        return "another player";
    }

    public static void Reset()
    {
        Picks.Clear();
        _nextAnnounce = 0f;
        Roster.Clear();
    }

    public static string ClassOf(int actor)
    {
        // The local player's class comes from the runtime rather than from Picks, and so does
        // every lookup outside a room.
        if (!Active || actor == LocalActor) return RpgRuntime.Instance?.CurrentId ?? "";
        return Picks.TryGetValue(actor, out var c) ? c : "";
    }

    public static void OnRemotePick(int actor, string classId)
    {
        if (actor == LocalActor) return;
        // An empty id means that actor cleared its pick.
        if (string.IsNullOrEmpty(classId)) Picks.Remove(actor);
        else Picks[actor] = classId;
        RpgRuntime.Instance?.OnClaimsUpdated();
    }

    public static void AnnounceLocal(string classId)
    {
        int local = LocalActor;
        // While not connected (-1), no local record is kept, but the pick is still sent.
        if (local >= 0)
        {
            if (string.IsNullOrEmpty(classId)) Picks.Remove(local);
            else Picks[local] = classId;
        }

        _nextAnnounce = Time.unscaledTime + 30f; // RPC'd picks satisfy the heartbeat too
        Net.SendPick(classId ?? "");
    }

    public static void Tick(string currentClassId)
    {
        if (!Active) return;

        if (Time.unscaledTime >= _nextAnnounce) AnnounceLocal(currentClassId);

        if (Time.unscaledTime >= _nextPrune)
        {
            _nextPrune = Time.unscaledTime + 2f;
            // Departed actors are collected first because Picks cannot be changed while its keys
            // are being enumerated.
            Gone.Clear();
            foreach (int a in Picks.Keys)
                if (a != LocalActor && !InRoom(a)) Gone.Add(a);
            foreach (int a in Gone)
            {
                Picks.Remove(a);
                Shop.HostForget(a);
                ClassStats.Forget(a);
                ClassHost.Instance?.OnPlayerLeft(a);
                TeamPlay.PlayerLeft(a);
                ContractHost.PlayerLeft(a);
                HostSettings.Forget(a);
                Account.Forget(a);
                Roster.PlayerLeft(a);
            }

            // The runtime is refreshed only when someone was actually removed.
            if (Gone.Count > 0) RpgRuntime.Instance?.OnClaimsUpdated();
        }
    }

    private static bool InRoom(int actor)
    {
        // If Photon throws, the actor counts as present, so a failed lookup never prunes a pick or
        // hides a claim.
        try { return PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null; }
        catch { return true; }
    }

    private static readonly Dictionary<int, string> Picks = new();
    private static readonly List<int> Gone = new();
    private static float _nextAnnounce, _nextPrune;
}
