using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>A class notice for one player (Net.SendNotice), sent on the wire as a byte.</summary>
    public enum Notice : byte
    {
        Text, Popup, Banner, BloodCost, Slip, CurseHurt, CurseState, CursedDrop, AbilityState, Refund, RefundAbility,
        RefundPart, Courier, CartState, Chain, DispatchStart, DispatchLanded
    }

    /// <summary>How much an action notice wants the player, in rising order (Important = Urgent and up: votes and choices).</summary>
    public enum NoticeKind { Minor, Choice, Vote, Urgent = Choice }

    /// <summary>A timed buff the host gives a player (Net.SendAllyBuff): % speed, grip and guard for Duration seconds,
    /// plus one-off health / stamina restores (% of max).</summary>
    internal sealed class AllyBuff
    {
        public float Speed, Grip, Guard, Duration, HealthPct, StaminaPct;
        public string Source = "";
    }

    /// <summary>An elite's modifiers, one bit each (sent as an int).</summary>
    [Flags]
    public enum EliteMod
    {
        None = 0, Armored = 1, Regenerating = 2, Swift = 4, Unstoppable = 8, Enraged = 16, Relentless = 32, Stalwart = 64,
        Brutish = 128, Vampiric = 256, Juggernaut = 512, Shielded = 1024, Warlord = 2048
    }

    /// <summary>A chip / icon state. The icon cache has one slot per shape (values 0..8), so the vote and contract
    /// states share the shape that reads the same: done as the star, accepted as the tick, failed as the warning.</summary>
    public enum UiStatus
    {
        Available, Locked, Maxed, Pending, Selected, Equipped, New, Cursed, InDev,
        Complete = Maxed, Done = Maxed, Accepted = Equipped, Failed = Cursed, Voted = Selected, Info = InDev
    }

    /// <summary>A button's look (UBtn): Primary is filled, Danger edged in red, the rest plain.</summary>
    public enum BtnKind { Default, Primary, Secondary, Danger, Plain, Selected }

    /// <summary>What the detail panel shows for the selected thing: heading, status chips, what it does now, what
    /// changes next, what it needs, an optional custom block and the action buttons. Reused: Begin clears it.</summary>
    internal sealed class DetailInfo
    {
        public string Key = "", Type = "", Name = "";
        public Color? NameColor;
        public readonly List<(UiStatus, string)> Status = new List<(UiStatus, string)>();
        public string Now = "", NowHead = "DOES NOW";
        public readonly List<(string, string, string, bool)> Next = new List<(string, string, string, bool)>();
        public string NextHead = "CHANGES NEXT", NextNote = "";
        public string Needs = "", NeedsHead = "NEEDS";
        public Func<Rect, float> Custom;
        public float CustomH;
        public string EmptyTitle = "", EmptyText = "";
        public readonly List<UiAction> Actions = new List<UiAction>();

        public void Begin(string key)
        {
            Key = key ?? ""; Type = Name = Now = NextNote = Needs = EmptyTitle = EmptyText = "";
            NowHead = "DOES NOW"; NextHead = "CHANGES NEXT"; NeedsHead = "NEEDS";
            NameColor = null; Custom = null; CustomH = 0f;
            Status.Clear(); Next.Clear(); Actions.Clear();
        }

        public void Act(string label, BtnKind kind, bool enabled, Action action, string why = "")
            => Actions.Add(new UiAction { Label = label, Kind = kind, Enabled = enabled, Run = action, Why = why ?? "" });
    }

    /// <summary>One vote card on the Votes tab. By holds (actor, option) pairs.</summary>
    internal sealed class VCard
    {
        public string Id = "", Kind = "", Title = "", Icon = "", Deadline = "", Rules = "", Anchor = "";
        public Color Col = Color.white;
        public readonly List<VOpt> Opts = new List<VOpt>();
        public int Votes, Voters = 1;
        public int[] By = Array.Empty<int>();
        public bool Personal, Mine, Public;
    }

    /// <summary>One option of a vote card: its name, short line, full text, and whether it's the player's pick.</summary>
    internal sealed class VOpt
    {
        public string Name = "", Short = "", Full = "", Why = "";
        public bool Mine, Chosen, Enabled = true;
    }

    /// <summary>A decided vote, kept for the recent results list; Phase is when it was decided.</summary>
    internal sealed class VResult
    {
        public string Text = "", Detail = "";
        public int Phase;
    }

    /// <summary>One class key hint on the HUD card: the key's glyph, the tool's name, and its state.</summary>
    internal sealed class HcKey
    {
        public string Glyph = "", Label = "", State = "";
        public bool On, Usable = true, HasState;
    }

    /// <summary>Brought in with `using static RepoRPG.Ui` by the runtime's screens.</summary>
    internal static class Ui
    {
    }
}
