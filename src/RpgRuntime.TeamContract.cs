/*
 * Tracks the team contract that the host broadcasts, and lets the local player vote on it and
 * collect its result. OnTeamState copies each snapshot into the _tc fields and pays out once, when
 * the state moves into complete (2) or failed (3). The key hold and the card buttons both go
 * through VoteTeam, which sends a single vote. The HUD lines and the card read the same fields,
 * and TeamBoxH must match DrawTeamContractBox's height maths. The file also holds the synergy
 * multipliers, the throttled help markers for dead players, and a per-level reset in
 * OnLevelStartTeam.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using MenuLib;
using MenuLib.MonoBehaviors;
using Object = UnityEngine.Object;

namespace RepoRPG;

// ------------------------------------------------------------
//  Runtime: run RPG state, hooks, HUD.
// ------------------------------------------------------------
internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// The state codes, as the card shows them, are 0 voting, 1 accepted, 2 complete, 3 failed and
    /// any other value declined.
    /// </summary>
    public void OnTeamState(object[] d)                                 // [state, contractId, yes, votes, until, participants, message, level, yesActors, noActors, haul, need]
    {
        // A snapshot with fewer than seven entries or wrongly typed first entries is dropped
        // whole, and the previous state stays.
        if (d is not { Length: >= 7 } || d[0] is not int s0 || d[1] is not string cid) return;
        // The definition is looked up only when the id changes, and an unknown id returns before
        // any state is touched.
        if (_tcDef == null || _tcDef.id != cid)
        {
            var td = TeamContracts.Get(cid);
            if (td == null) return;
            _tcDef = td;
        }
        // Entries past index 6 are optional: a shorter snapshot keeps the previous level and reads
        // the missing lists and haul values as empty or zero.
        if (d.Length > 7 && d[7] is int tl) _tcLevel = tl;
        // The old state is captured before it is overwritten so that NoteTeamResult, the popup and
        // the payout can tell a real transition from a repeat.
        int old = _tcState;
        _tcState = s0;
        NoteTeamResult(old, s0);
        _tcYes = d[2] is int ty ? ty : 0;
        _tcVotes = d[3] is int tv ? tv : 0;
        // A negative deadline marks a board vote while voting, and the clamp turns it into "now".
        // For example, 45 gives Time.time + 45 and -1 gives Time.time, while anything above 180 is
        // capped at 180 seconds.
        float until = Convert.ToSingle(d[4]);
        _tcBoardVote = until < 0f && s0 == TeamContracts.Voting;
        _tcVoteEnd = Time.time + Mathf.Clamp(until, 0f, 180f);
        // Missing arrays become empty, so later IndexOf calls never get null.
        _tcParticipants = d[5] as int[] ?? Array.Empty<int>();
        _tcYesBy = d.Length > 8 ? d[8] as int[] ?? Array.Empty<int>() : Array.Empty<int>();
        _tcNoBy = d.Length > 9 ? d[9] as int[] ?? Array.Empty<int>() : Array.Empty<int>();
        // Haul and need are read only when boxed as float; a boxed int here reads as 0.
        _tcHaul = d.Length > 10 && d[10] is float th ? th : 0f;
        _tcNeed = d.Length > 11 && d[11] is float tn ? tn : 0f;
        // The voted flag is only ever set here, never cleared, so a vote still on its way is not
        // unlocked by a snapshot that predates it.
        var me = Game.LocalPlayer();
        if (me != null && (Array.IndexOf(_tcYesBy, Game.ActorNumber(me)) >= 0 || Array.IndexOf(_tcNoBy, Game.ActorNumber(me)) >= 0))
            _tcVoted = true;

        var msg = d[6] as string ?? "";
        // The popup fires only on a state change with a non-empty message, cut to 80 characters,
        // in red for failure.
        if (msg != "" && old != s0)
            Notify(PopupKind.Contract, msg.Length > 80 ? msg.Substring(0, 80) : msg,
                s0 == TeamContracts.Failed ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.8f, 0.35f), "teamcontract");
        // Paying only on the transition into 2 or 3 keeps repeated snapshots from paying again,
        // and ApplyTeamResult guards a second time with _tcRewarded.
        if ((s0 == TeamContracts.Success || s0 == TeamContracts.Failed) && old != s0) ApplyTeamResult(s0 == TeamContracts.Success);
        _contractSig = "";
        Notices.Poke();
    }

    /// <summary>
    /// Returns false when there is no local player, so late joiners and spectators count as outside
    /// the contract.
    /// </summary>
    private bool IsTeamParticipant()
    {
        var me = Game.LocalPlayer();
        return me != null && Array.IndexOf(_tcParticipants, Game.ActorNumber(me)) >= 0;
    }

    // Each participant resolves their own reward.
    private void ApplyTeamResult(bool won)
    {
        // Runs at most once per contract, because _tcRewarded is cleared only by a full level
        // reset. Players who are not in the participant list get neither reward nor loss.
        if (_tcDef == null || _tcRewarded || !IsTeamParticipant()) return;
        _tcRewarded = true;
        var c = _tcDef;
        if (won)
        {
            // A gear value below zero means the contract gives no gear; the piece is rolled with a
            // fresh Random and its freeValue is set to its gross salvage.
            if (c.gear >= 0)
            {
                var tg = Gear.RollExact(new System.Random(), c.gear);
                tg.freeValue = SalvageCalc.Gross(tg);
                GiveGear(tg, "team contract");
            }
            if (c.attr > 0) { _store.Data.bonusAttributePoints += c.attr; Notify(PopupKind.Level, $"+{c.attr} attribute point (team contract)"); }
            // Parts are scaled by _tcScale and are given on every win.
            AddParts(TeamContracts.ScaledParts(c, _tcScale), "team contract");
            Banner("TEAM CONTRACT COMPLETE: " + c.name.ToUpperInvariant(), new Color(0.55f, 1f, 0.55f), 5f);
            Account.Count("teamwins");
        }
        else Banner("TEAM CONTRACT FAILED: " + c.name.ToUpperInvariant(), new Color(1f, 0.45f, 0.4f), 5f);
        string teamGiver = ContractBoard.TeamGiver(c.id);
        // An empty giver id skips reputation. A win adds the tier-1 amount and a loss takes away
        // one point.
        if (teamGiver != "") ChangeRep(teamGiver, won ? ContractBoard.TierRep[1] : -1, "team contract " + c.name);
        // Both dirty flags are needed: one makes the stats recompute and the other makes the store
        // save.
        _statsDirty = true;
        _store.MarkDirty();
    }

    /// <summary>
    /// The global curse is always set, but only non-hosts copy it into their save, and an empty
    /// curse never overwrites the saved one.
    /// </summary>
    public void OnCurse(string curse, int level)
    {
        TeamContracts.SetCurse(curse, level);
        var cd = _store?.Data;
        if (cd != null && curse != "" && !Game.IsMaster())
        {
            cd.curse = curse;                                       // persisted too: the host's
            cd.curseLevel = level;                                  // memory record dies with them
        }
        // The popup shows only when the curse is for the current level, so a curse sent for
        // another level stays silent.
        if (curse != "" && level == RunInfo.LevelIndex)
            Notify(PopupKind.Other, "Cursed this level: " + curse + " - " + TeamContracts.CurseDesc(curse), new Color(1f, 0.45f, 0.4f), "curse");
        _contractSig = "";
    }

    private void TeamContractLevelReset()
    {
        // The host's record outlives a disconnect: rejoining is almost always the
        // same level, and the rebroadcast alone can be lost (the rejoiner may not be
        // fully initialized yet when the host resends) or arrive as stale duplicates.
        // Until the re-sync for THIS level lands, keep what we have so the offer
        // can't be wiped or restart its vote clock on every duplicate.
        if (_tcDef != null && _tcLevel == RunInfo.LevelIndex && _tcState >= 0)
        {
            _tcHoldStart = -1f;                                 // a cross-level hold never carries over
            return;
        }
        // Full reset: a new offer may then arrive, start its own vote clock and pay out once.
        _tcDef = null; _tcState = -1; _tcVoted = false; _tcRewarded = false;
        _tcParticipants = Array.Empty<int>();
        _tcHoldStart = -1f;
    }

    /// <summary>
    /// Voting is open only in state 0, for the current level, while in a level or on class
    /// selection.
    /// </summary>
    private bool TeamVoting => _tcDef != null && _tcState == TeamContracts.Voting && _tcLevel == RunInfo.LevelIndex
                               && (Game.InLevel() || Game.ClassSelectionOpen());

    // Accept / decline / waiting roster, one name per player.
    private string TeamVoters()
    {
        // Maps actor numbers to display names and joins them with commas.
        string Names(int[] f) { var l = new List<string>(); foreach (int a in f) l.Add(ClassClaims.NameOf(a)); return string.Join(", ", l); }
        var weg = new List<string>();
        if (_tcState == TeamContracts.Voting)      // accept/decline both count - "waiting" must mean no answer at all
        {
            // Only players who have neither accepted nor declined count as waiting; null entries
            // are skipped. The waiting list is built only while voting.
            foreach (var p in Game.Players()) { if (p == null) continue; int a = Game.ActorNumber(p); if (Array.IndexOf(_tcYesBy, a) >= 0 || Array.IndexOf(_tcNoBy, a) >= 0) continue; weg.Add(ClassClaims.NameOf(a)); }
        }
        var parts = new List<string>();
        if (_tcYesBy.Length > 0) parts.Add("<color=#73ff66>Accept:</color> " + Names(_tcYesBy));
        if (_tcNoBy.Length > 0) parts.Add("<color=#ff7a6b>Decline:</color> " + Names(_tcNoBy));
        if (weg.Count > 0) parts.Add("<color=#ffd75a>Waiting:</color> " + string.Join(", ", weg));
        // Empty sections are left out, and the result is an empty string when nobody is listed.
        return string.Join("   ", parts);
    }

    private string TeamVoteCount()
    {
        // The player count is at least 1. The yes count comes from the name lists when either is
        // filled, and otherwise from the bare _tcYes total. For example, with 4 players, lists
        // empty and _tcYes 3, it reads Accept 3, Decline 0, Waiting 1.
        int n = Mathf.Max(1, Game.Players().Count), no = _tcNoBy.Length;
        int yes = _tcYesBy.Length > 0 || no > 0 ? _tcYesBy.Length : _tcYes;
        return $"Accept {yes} · Decline {no} · Waiting {Mathf.Max(0, n - yes - no)} (of {n})";
    }

    private string TeamHaulLine()
    {
        // Only the big_haul contract with a positive target has a haul line.
        if (_tcDef == null || _tcDef.id != "big_haul" || _tcNeed <= 0f) return "";
        return $"Hauled ${_tcHaul:N0} / ${_tcNeed:N0} ({_tcTarget}% of the level's goal)";
    }

    private static string VoteRuleText()
    {
        // Any mode other than Unanimous or Host is described as a majority vote.
        return Plugin.Cfg.TeamVoteMode.Value switch
        {
            TeamVote.Unanimous => "everyone must accept",
            TeamVote.Host      => "the host decides",
            _                  => "majority decides",
        };
    }

    // Accept/decline. Hold the call-out key to accept; Contracts → Team card has the buttons.
    private void VoteTeam(bool accept)
    {
        // The flag is set before sending, so a double click or a held key sends exactly one vote.
        if (!TeamVoting || _tcVoted) return;
        _tcVoted = true;                                // the card locks while we wait for the round trip
        Notices.ActedOn("team");                        // the red target clears the moment you answer
        Net.SendTeamVote(accept);
        Toast(accept ? "You voted to accept " + _tcDef.name : "You voted to decline " + _tcDef.name,
            accept ? new Color(0.55f, 1f, 0.55f) : Color.gray, 2.5f);
    }

    private void TickTeamVoteHold(PlayerAvatar local)
    {
        // Any blocking condition restarts the hold, so it must be one second of unbroken holding.
        if (!TeamVoting || _tcVoted || _menuOpen || !Game.IsAlive(local) || ChatOpen.Value())
        { _tcHoldStart = -1f; return; }
        bool held = _held.Contains(Plugin.Cfg.CallOutKey.Value)
                    || (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadCallOutButton.Value));
        if (!held) { _tcHoldStart = -1f; return; }
        // Unscaled time keeps a changed time scale from stretching or shrinking the one-second
        // hold.
        if (_tcHoldStart < 0f) _tcHoldStart = Time.unscaledTime;
        if (Time.unscaledTime - _tcHoldStart >= 1f)
        {
            // The timer is cleared before voting; VoteTeam then sets _tcVoted, and the gate above
            // stops any repeat.
            _tcHoldStart = -1f;
            VoteTeam(true);
        }
    }

    private void TeamContractHudLines(List<(string text, Color col)> lines)
    {
        // The curse line is added even when there is no contract or it belongs to another level.
        string curse = TeamContracts.CurseNow;
        if (curse != "")
            lines.Add(("CURSED: " + curse.ToUpperInvariant() + " - " + TeamContracts.CurseDesc(curse).ToUpperInvariant(), new Color(1f, 0.45f, 0.4f)));
        // A declined contract (state 4) or one from another level adds no team lines.
        if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || _tcState == TeamContracts.Declined) return;
        var c = new Color(1f, 0.8f, 0.35f);
        string st = _tcState switch
        {
            TeamContracts.Voting => "TEAM: " + _tcDef.name.ToUpperInvariant() + "  (" + TeamVoteCount().ToUpperInvariant() + ")",
            TeamContracts.Accepted => "TEAM: " + _tcDef.name.ToUpperInvariant() + (IsTeamParticipant() ? "" : "  (NOT IN IT)"),
            TeamContracts.Success => "[done] TEAM: " + _tcDef.name.ToUpperInvariant(),
            _ => "[failed] TEAM: " + _tcDef.name.ToUpperInvariant(),
        };
        // Grey for failed, green for complete, and gold for voting or accepted.
        lines.Add((st, _tcState == TeamContracts.Failed ? new Color(0.6f, 0.6f, 0.6f) : _tcState == TeamContracts.Success ? new Color(0.6f, 1f, 0.6f) : c));
        if (_tcState == TeamContracts.Voting || _tcState == TeamContracts.Accepted)
            lines.Add((TeamContracts.Goal(_tcDef, _tcTarget).ToUpperInvariant(), new Color(0.95f, 0.85f, 0.6f)));
        string haul = TeamHaulLine();
        // While voting, the HUD leaves out the haul line; the card still shows it.
        if (haul != "" && _tcState != TeamContracts.Voting) lines.Add((_tcDef.name.ToUpperInvariant() + ": " + haul.ToUpperInvariant(), c));
        if (_tcState == TeamContracts.Voting) lines.Add((_tcVoted ? "VOTE SENT" : "HOLD [" + KeyLabel(Plugin.Cfg.CallOutKey.Value) + "] TO ACCEPT, OR CONTRACTS TAB", c));
    }

    // Full card body.
    private string TeamBoxBody()
    {
        // The definition is used without a null check; both callers return early when it is null.
        var c = _tcDef;
        string status = _tcState switch
        {
            TeamContracts.Voting => "VOTING: " + TeamVoteCount() + "  ·  "
               + (_tcBoardVote ? "closes when the level starts"
                  : $"{Mathf.Max(0f, _tcVoteEnd - Time.time):0}s left") + "  ·  " + VoteRuleText(),
            TeamContracts.Accepted => IsTeamParticipant() ? "ACCEPTED - you're in" : "ACCEPTED - you joined after the vote: no reward, no loss",
            TeamContracts.Success => "<color=#73ff66>COMPLETE</color>",
            TeamContracts.Failed => "<color=#ff6152>FAILED</color>",
            _ => "<color=#9a9ca0>DECLINED - discarded: no reward, no stakes</color>",
        };
        string haul = TeamHaulLine();
        // The haul line goes above the status in every state except declined.
        if (haul != "" && (_tcState == TeamContracts.Accepted || _tcState == TeamContracts.Voting || _tcState == TeamContracts.Success || _tcState == TeamContracts.Failed))
            status = "<color=#ffd75a>" + haul + "</color>\n" + status;
        string giver = ContractBoard.Giver(ContractBoard.TeamGiver(c.id))?.name ?? "";
        // The waiting-for line is added only while voting and only when WaitingFor returns text.
        return "<b>" + TeamContracts.Goal(c, _tcTarget) + "</b>" + (giver != "" ? "  <color=#9a9ca0>(" + giver + ")</color>" : "")
             + "\n<color=#ffb21e>REWARD</color>  " + TeamContracts.RewardText(c, _tcScale) + " (everyone in it)"
             + "\n<color=#ff7a6b>STAKES</color>  " + TeamContracts.LossText(c, _tcScale)
             + "\n" + status
             + (TeamVoters() != "" ? "\n" + TeamVoters() : "")
             + (_tcState == TeamContracts.Voting ? WaitingFor("team", _tcVotes, TeamContracts.Voted) is { Length: > 0 } teamWg ? "\n" + teamWg : "" : "");
    }

    // HUD/menu layout height; 0 = no card, so HUD stacking skips it.
    private float TeamBoxH(float w)
    {
        // The visibility check and height maths must match DrawTeamContractBox, or stacked HUD
        // cards overlap or leave gaps.
        if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || (!Game.InLevel() && !Game.ClassSelectionOpen())) return 0f;
        float bw = Mathf.Max(160f, TextW("> DECLINE", _btn) + 24f);
        bool hotV = TeamVoting && !_tcVoted;
        // While the buttons show, the text loses the button column plus 8 px, and the box grows to
        // at least 24 + 2·BtnH + 8 so both buttons fit.
        float tw = w - 24f - (hotV ? bw + 8f : 0f);
        float thH = LineH(_h2) + 4f + TextH(TeamBoxBody(), _small, tw);
        return Mathf.Max(24f + thH, hotV ? 24f + 2f * BtnH + 8f : 0f);
    }

    // Small red card; accept / decline buttons appear while you can still answer.
    private float DrawTeamContractBox(Rect area, float y)
    {
        // When hidden, y is returned unchanged so the next card starts in the same place.
        if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || (!Game.InLevel() && !Game.ClassSelectionOpen())) return y;
        var c = _tcDef;
        string body = TeamBoxBody();
        float bw = Mathf.Max(160f, TextW("> DECLINE", _btn) + 24f);
        bool hot = TeamVoting && !_tcVoted;
        float tw = area.width - 24f - (hot ? bw + 8f : 0f);
        float lh = LineH(_h2), thGui = TextH(body, _small, tw);
        // Same formula as TeamBoxH, worked out from the same body string.
        float th = Mathf.Max(24f + lh + 4f + thGui, hot ? 24f + 2f * BtnH + 8f : 0f);
        var box = new Rect(area.x, y, area.width, th);
        var red = new Color(1f, 0.75f, 0.3f);
        Fill(box, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.6f, 0.15f, 0.1f), 0.18f));
        Border(box, red, 2f);
        ShadowLabel(new Rect(box.x + 12f, box.y + 12f, tw, lh + 2f), "TEAM CONTRACT: " + c.name.ToUpperInvariant(), _h2, red);
        Label(new Rect(box.x + 12f, box.y + 12f + lh + 4f, tw, thGui + 2f), body, _small);
        if (hot)
        {
            // Accept sits at the top right, with Decline 8 px below it in the same column.
            var bullet = new Rect(box.xMax - 12f - bw, box.y + 12f, bw, BtnH);
            if (Btn(bullet, "Accept", true)) VoteTeam(true);
            if (Btn(new Rect(bullet.x, bullet.yMax + 8f, bw, BtnH), "Decline", true)) VoteTeam(false);
            NoticeHighlight("team", box, bullet);
        }
        // Adds a 16 px gap below the card for the next item.
        return y + th + 16f;
    }

    /// <summary>
    /// Only the juggernaut/reinforced and gunsmith/kill_zone pairs give a duration, clamped to 0–5
    /// s; everything else is 0.
    /// </summary>
    private float SynergyDuration(PlayerAvatar local, string cls)
    {
        if (cls == "juggernaut" && Synergies.Has(local, "reinforced")) return Mathf.Clamp(Synergies.V("reinforced"), 0f, 5f);
        if (cls == "gunsmith" && Synergies.Has(local, "kill_zone")) return Mathf.Clamp(Synergies.V("kill_zone"), 0f, 5f);
        return 0f;
    }

    /// <summary>
    /// The synergy and research cooldown factors multiply together.
    /// </summary>
    private float SynergyCooldownMult(string cls) => SynergyCooldownMultBase(cls) * ResearchCooldownMultC(cls);
    private float SynergyCooldownMultBase(string cls)
    {
        var me = Game.LocalPlayer();
        if (me == null) return 1f;
        // The reduction is capped at 30 %. For example, a value of 20 gives 0.8, and 50 is clamped
        // to 0.7.
        if (cls == "mimic" && Synergies.Has(me, "spare_parts")) return 1f - Mathf.Clamp(Synergies.V("spare_parts"), 0f, 30f) / 100f;
        if (cls == "grappler" && Synergies.Has(me, "free_runners")) return 1f - Mathf.Clamp(Synergies.V("free_runners"), 0f, 30f) / 100f;
        return 1f;
    }

    private float SynergyHealMult(PlayerAvatar local, PlayerAvatar target)
    {
        // Only the medic gets a heal bonus. The first matching rule wins, so the triage bonus
        // never stacks with the class synergies.
        if (CurrentId != "medic") return 1f;
        float surgeon = Mathf.Clamp(ClassStat("medic.alt_triage"), 0f, 80f);
        // Multiplying both sides tests health below 30 % without dividing: 25 of 100 gives 2500 <
        // 3000, so triage 40 returns 1.4.
        if (surgeon > 0f && target.playerHealth != null && Game.Health(target.playerHealth) * 100f < Game.MaxHealth(target.playerHealth) * 30f) return 1f + surgeon / 100f;
        string targetClass = ClassStats.ClassOf(target);
        if (targetClass == "juggernaut" && Synergies.Has(local, "frontline_care")) return 1f + Mathf.Clamp(Synergies.V("frontline_care"), 0f, 50f) / 100f;
        if (targetClass == "bloodbound" && Synergies.Has(local, "transfusion")) return 1f + Mathf.Clamp(Synergies.V2("transfusion"), 0f, 50f) / 100f;
        return 1f;
    }

    private float SynergyDamageMult(PlayerAvatar me)
    {
        float mult = 1f;
        var cls = CurrentId;
        // Bonuses multiply together: shoulder cuts damage by up to 20 %, and scar_bond cuts up to
        // 20 % more.
        if (cls == "juggernaut" || cls == "brute") { if (Synergies.Has(me, "shoulder")) mult *= 1f - Mathf.Clamp(Synergies.V("shoulder"), 0f, 20f) / 100f; }
        if (cls == "bloodbound" || cls == "survivor")
        {
            // The health percentage is tested against V2 as a threshold. For example, 30/100 is 30
            // %, below a threshold of 40, so the V reduction applies; Max(1, …) stops a divide by
            // zero.
            if (Synergies.Has(me, "scar_bond") && me.playerHealth != null && Game.Health(me.playerHealth) * 100f / Mathf.Max(1, Game.MaxHealth(me.playerHealth)) < Synergies.V2("scar_bond"))
                mult *= 1f - Mathf.Clamp(Synergies.V("scar_bond"), 0f, 20f) / 100f;
        }
        mult *= ResearchDamageMultC(me, cls);
        return mult;
    }

    private float MisdirectionSeconds()
    {
        var me = Game.LocalPlayer();
        // Only a phantom with misdirection qualifies; the first other ventriloquist found talking
        // gives the seconds, clamped to 0–3.
        if (me == null || CurrentId != "phantom" || !Synergies.Has(me, "misdirection")) return 0f;
        foreach (var p in Game.Players())
        {
            if (p == null || p == me || ClassStats.ClassOf(p) != "ventriloquist") continue;
            var vc = Game.Get<object>(p, "voiceChat", null);
            if (vc != null && Game.Get(vc, "isTalking", false)) return Mathf.Clamp(Synergies.V("misdirection"), 0f, 3f);
        }
        return 0f;
    }

    // The free_runners synergy widens a scout's momentum cap.
    private int MomentumCap()
    {
        // The stat is rounded and kept within 0–12. The scout bonus applies only when the base cap
        // is above zero and still stops at 12: base 10 plus 3 gives 12.
        int cap = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.MomentumMax]), 0, 12);
        var me = Game.LocalPlayer();
        if (cap > 0 && CurrentId == "scout" && me != null && Synergies.Has(me, "free_runners"))
            cap = Mathf.Min(12, cap + Mathf.RoundToInt(Mathf.Clamp(Synergies.V2("free_runners"), 0f, 3f)));
        return cap;
    }

    private void NotTodayOnRevived(PlayerAvatar local)
    {
        // Survivor only, and at most once per level.
        if (CurrentId != "survivor" || _notTodayUsed || !Synergies.Has(local, "not_today")) return;
        // Fires only after every Last Stand save is spent, and only when the stat grants at least
        // one.
        if (Mathf.FloorToInt(_stats[Stat.DeathSaves]) <= 0 || DeathSavesLeft > 0) return;
        _notTodayUsed = true; _notTodaySaves = 1;
        Toast("Not Today: Last Stand is ready again", new Color(1f, 0.85f, 0.3f), 3f);
    }

    // Fresh-level state.
    private void OnLevelStartTeam()
    {
        // Per-level state is cleared, and the team contract may survive the reset in
        // TeamContractLevelReset.
        _notTodaySaves = 0;
        _notTodayUsed = false;
        _callOutsThisDeath = 0;
        _nextCallOut = 0f;
        _callOuts.Clear();
        _callOutSeen.Clear();
        _card = null;
        _synLines.Clear();
        _synSig = "";
        TeamPlay.NewLevel();
        TeamContracts.NewLevel();
        Synergies.NewLevel();
        TeamContractLevelReset();
    }

    // Per-death reset of the call-out count.
    public void OnLocalDiedTeam() => _callOutsThisDeath = 0;

    // ------------------------------------------------------------
    //  Call-outs: a dead player asks for revive help.
    private void TryCallOut()
    {
        // Call-outs are allowed only while dead in a loaded level, with a death head to mark.
        var me = Game.LocalPlayer();
        if (me == null || _menuOpen || !Plugin.Cfg.CallOuts.Value) return;
        if (!Game.InLevel() || Game.IsLoading() || _transitioning) return;
        if (Game.IsAlive(me) || ChatOpen.Value()) return;
        var head = Game.DeathHead(me);
        if (head == null) return;
        float now = Time.time;
        // The limit is clamped to 1–10 per death, and OnLocalDiedTeam resets the count.
        int max = Mathf.Clamp(Plugin.Cfg.CallOutMax.Value, 1, 10);
        if (_callOutsThisDeath >= max) { Toast("No call-outs left until you're revived", Color.gray, 2f); return; }
        if (now < _nextCallOut) { Toast($"Call out again in {_nextCallOut - now:0} s", Color.gray, 1.5f); return; }
        _callOutsThisDeath++;
        // The cooldown is clamped to 3–60 s, which is longer than OnCallOut's 2.5 s per-player
        // guard, so the local echo is never dropped as spam.
        _nextCallOut = now + Mathf.Clamp(Plugin.Cfg.CallOutCooldown.Value, 3f, 60f);
        Vector3 pos = head.transform.position;
        Net.SendCallOut(pos);
        OnCallOut(Game.ActorNumber(me), pos);                 // local echo
        Toast($"You called for help ({max - _callOutsThisDeath} left)", new Color(1f, 0.5f, 0.4f), 2f);
    }

    /// <summary>
    /// The caller must be a known player who is still dead when the message arrives.
    /// </summary>
    public void OnCallOut(int actor, Vector3 pos)
    {
        if (!Plugin.Cfg.CallOuts.Value || !Game.InLevel() || Game.IsLoading()) return;
        PlayerAvatar who = null;
        foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == actor) { who = p; break; }
        if (who == null || Game.IsAlive(who)) return;
        float now = Time.time;
        // The time is stored only for accepted call-outs; _callOutLast is not cleared at level
        // start.
        if (_callOutLast.TryGetValue(actor, out float last) && now - last < 2.5f) return;   // anti-spam, per player
        _callOutLast[actor] = now;
        // Each player keeps one marker, and when there are ten the oldest is dropped.
        _callOuts.RemoveAll(c => c.Actor == actor);            // one marker per player
        if (_callOuts.Count >= 10) _callOuts.RemoveAt(0);
        string nm = Game.Get<string>(who, "playerName", "?");
        // A marker lasts six seconds unless its player is revived sooner.
        _callOuts.Add(new CallOut { Actor = actor, Name = nm, Pos = pos, Until = now + 6f });
        // The local player uses their own unlocked flare setting, and others use the Flare flag of
        // their peer record, which is false when it is missing.
        bool flare = who == Game.LocalPlayer() ? Account.Has("flare_callout") && Account.Data.flareCallout : (Account.PeerOf(actor)?.Flare ?? false);
        ClassFx.Show(pos, flare ? 1.8f : 1.3f, 6f, flare ? new Color(1f, 0.95f, 0.6f) : new Color(1f, 0.35f, 0.3f));
        // _callOutSeen is cleared only at level start, so each caller gets one popup per level.
        if (who != Game.LocalPlayer() && _callOutSeen.Add(actor))             // one popup/sound per caller
            Notify(PopupKind.Other, nm + " is calling for help!", new Color(1f, 0.5f, 0.4f), "callout:" + actor);
    }

    private void DrawCallOuts(float vw, float vh)
    {
        if (_callOuts.Count == 0) return;
        var cam = Camera.main; var me = Game.LocalPlayer();
        if (cam == null || me == null) return;
        float now = Time.time;
        float dpiC = Mathf.Max(0.01f, _lastUiScale);
        float fs = 24f * _fontMul;
        // The loop runs backwards so that removing expired or revived markers doesn't skip
        // entries.
        for (int i = _callOuts.Count - 1; i >= 0; i--)
        {
            var c = _callOuts[i];
            PlayerAvatar who = null; foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == c.Actor) { who = p; break; }
            if (now >= c.Until || who == null || Game.IsAlive(who)) { _callOuts.RemoveAt(i); continue; }
            var head = Game.DeathHead(who);
            // The marker follows the death head while it exists.
            if (head != null) c.Pos = head.transform.position;
            var s = Game.ToScreen(cam, c.Pos + Vector3.up * 0.6f);
            // Screen coordinates are divided by the UI scale and y is flipped to GUI space.
            var p2 = new Vector2(s.x / dpiC, (Screen.height - s.y) / dpiC);
            // A point behind the camera (negative z) is mirrored in x and pinned near the bottom,
            // so the label points the right way.
            if (s.z < 0f) { p2.x = vw - p2.x; p2.y = vh - 40f; }
            // The label is held 90 px from the sides and 60 px from the top and bottom.
            p2.x = Mathf.Clamp(p2.x, 90f, vw - 90f); p2.y = Mathf.Clamp(p2.y, 60f, vh - 60f);
            float dist = Vector3.Distance(me.transform.position, c.Pos);
            string txt = $"HELP: {c.Name}  {dist:0}m";
            // The label blinks on a 0.5 s cycle, bright for 0.35 s and dim for 0.15 s; the
            // reduced-effect settings keep it fully bright.
            bool pulse = Plugin.Cfg.ReducedEffects.Value || Plugin.Cfg.ReducedMotion.Value || Mathf.Repeat(now * 2f, 1f) < 0.7f;
            var col = new Color(1f, 0.45f, 0.4f, pulse ? 1f : 0.6f);
            _measure.text = txt;
            float tw = _smallRight.CalcSize(_measure).x + 16f;
            ShadowLabel(new Rect(p2.x - tw / 2f, p2.y - fs / 2f, tw, fs), Plugin.Cfg.ColorblindMode.Value ? "(!) " + txt : txt, _smallCenter, col);
        }
    }

    // ------------------------------------------------------------
    //  Synergy passives: HUD lines for the active synergies.
    private void UpdateSynergyLines(float now)
    {
        // Runs at most every half second.
        if (now < _synNext) return;
        _synNext = now + 0.5f;
        var me = Game.LocalPlayer();
        // When the synergy HUD is off or the player is outside a level, null is passed instead of
        // the local player.
        Synergies.ActiveFor(Plugin.Cfg.SynergyHud.Value && Game.InLevel() ? me : null, _synActive);
        var sb = new System.Text.StringBuilder();
        // The ids joined with '|' form a signature, so the lines are rebuilt only when the active
        // set changes.
        foreach (var s in _synActive) sb.Append(s.id).Append('|');
        string sig = sb.ToString();
        if (sig == _synSig) return;
        _synSig = sig;
        _synLines.Clear();
        foreach (var s in _synActive)
        {
            // At most three lines are kept, each coloured with both classes' colours, white when a
            // class has no colour.
            if (_synLines.Count >= 3) return;
            _synLines.Add(("Synergy: " + s.name, ParseColor(Plugin.Db.Get(s.a)?.color ?? "#FFFFFF"), ParseColor(Plugin.Db.Get(s.b)?.color ?? "#FFFFFF")));
        }
    }
}
