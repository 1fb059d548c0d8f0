/*
 * Declares the data holders, layout records and enums that the rest of the runtime class works
 * with; apart from one reset method they carry no behavior. The classes set their string fields to
 * empty strings and their collections to empty instances, so a fresh object has no null text or
 * lists. The structs leave their strings null until assigned. The enums number their members
 * implicitly from zero, so the first member is the default of any unassigned field of that type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private sealed partial class HudBlock
        {
            /// <summary>
            /// The readonly modifier only fixes the list reference, so callers fill and empty this
            /// list in place rather than replacing it.
            /// </summary>
            public readonly List<(string, Color)> Lines = new List<(string, Color)>();
            public string Shape = "";
            public float StyleFor = -1f;
        }

        /// <summary>
        /// A new item has Kind set to Head, the first GKind member, until assigned, and Color
        /// starts as white rather than the all-zero transparent color.
        /// </summary>
        private sealed class GItem
        {
            public GKind Kind;
            public float Height;
            public string Text = "";
            public string Meaning = "";
            public string Target = "";
            public Color Color = Color.white;
        }

        /// <summary>
        /// One instance can be refilled repeatedly through Clear, because its three lists are
        /// readonly and can only be emptied in place.
        /// </summary>
        private sealed class HcData
        {
            public int LevelNum;
            public float Xp;
            public int AbMode;
            public float CdTotal;
            public float BuffTotal;
            public bool Locked;
            public int RunChips;
            public string Message = "";
            public Color MessageCol = Color.white;
            public string Name = "";
            public string Initial = "";
            public string Level = "";
            public string Scrap = "";
            public string ClassId = "";
            public Color Col = Color.white;
            public Color ColText = Color.white;
            public string Key = "";
            public string Ability = "";
            public string State = "";
            public string Extra = "";
            public int MaxCh = 1;
            public string CopyInitial = "";
            public Color CopyCol = Color.white;
            public readonly List<(string Text, Color Col)> Chips = new List<(string Text, Color Col)>();
            public readonly List<(string Text, Color Col)> Lines = new List<(string Text, Color Col)>();
            public readonly List<HcKey> Keys = new List<HcKey>();

            /// <summary>
            /// Resets the text, numeric, flag and list fields on the same instance. The four Color
            /// fields (MessageCol, Col, ColText, CopyCol) keep their last values, so a refill must
            /// set them again. MaxCh goes back to 1 rather than 0, matching its initializer.
            /// </summary>
            public void Clear()
            {
                Message = "";
                Name = Initial = Level = Scrap = ClassId = Key = Ability = State = Extra = "";
                LevelNum = 0;
                Xp = 0f;
                AbMode = 0;
                CdTotal = BuffTotal = 0f;
                MaxCh = 1;
                Locked = false;
                CopyInitial = "";
                RunChips = 0;
                Chips.Clear();
                Lines.Clear();
                Keys.Clear();
            }
        }

        /// <summary>
        /// A new entry starts with Retried false and Id and SentAt at zero, with empty Payload and
        /// ClassId strings.
        /// </summary>
        private sealed class InFlight
        {
            public int Id;
            public float SentAt;
            public bool Retried;
            public string Payload = "";
            public string ClassId = "";
        }

        /// <summary>
        /// A new popup starts inactive, with Kind Xp (the first PopupKind member) and Y at -1.
        /// Total is a double, while Amount and Count are ints.
        /// </summary>
        private sealed class Popup
        {
            public bool Active;
            public PopupKind Kind;
            public Color Color;
            public int Amount;
            public int Count;
            public double Total;
            public float Start;
            public float End;
            public long Seq;
            public bool Fading;
            public string Key = "";
            public string Label = "";
            public string Text = "";
            public float Y = -1f;
        }

        private sealed class RosterLine
        {
            public Color RightCol;
            public Color Icon;
            public bool Picked;
            public bool Choosing;
            public bool Self;
            public bool Host;
            public string Name = "";
            public string Right = "";
        }

        private sealed class Plate
        {
            public float NextSight;
            public bool Seen;
            public Color Col;
            public int For = -1;
            public string Text = "";
        }

        private sealed class TeamLine
        {
            public Color Col;
            public float Xp;
            public bool Self;
            public string Name = "";
            public string Cls = "";
            public string Badges = "";
        }

        /// <summary>
        /// Rends and Filters start as shared empty arrays, so code can loop over a new entry's
        /// arrays before they are filled. Bounds is a value type with no null state, so HasBounds
        /// records separately whether it has been set.
        /// </summary>
        private sealed class Tracked
        {
            public ValuableObject Obj;
            public Color Col;
            public float Value;
            public float Until;
            public Bounds Bounds;
            public bool HasBounds;
            public bool OwnScan;
            public PhysGrabObject Pgo;
            public Component ImpactDetector;
            public Renderer[] Rends = Array.Empty<Renderer>();
            public MeshFilter[] Filters = Array.Empty<MeshFilter>();
            public string Tag = "";
            public string MarketTag = "";
        }

        /// <summary>
        /// Object references start null and Value starts at zero until assigned.
        /// </summary>
        private sealed class PoolItem { public ValuableObject Obj; public PhysGrabObject Pgo; public Component ImpactDetector; public float Value; }

        /// <summary>
        /// Scale starts at 1, while Cd, Cdr, Power, HealPower, Dur, Radius and Charges all start at
        /// zero.
        /// </summary>
        private sealed class AbilityNums
        {
            public float Cd;
            public float Cdr;
            public float Power;
            public float HealPower;
            public float Dur;
            public float Radius;
            public int Charges;
            public bool CdrCapped;
            public float Scale = 1f;
            public readonly List<(string, float)> Acts = new List<(string, float)>();
            public readonly List<string> Riders = new List<string>();
        }

        /// <summary>
        /// Max starts at 100, CriticalSince at -1 and LastCriticalPop at -99, rather than the zero
        /// default of the other numeric fields.
        /// </summary>
        private sealed class Mate
        {
            public int Actor;
            public int Hp;
            public bool Down;
            public PlayerAvatar Avatar;
            public int Max = 100;
            public string Name = "";
            public string BarText = "";
            public string ListText = "";
            public float CriticalSince = -1f;
            public float LastCriticalPop = -99f;
        }

        /// <summary>
        /// Because this is a public struct, assigning or passing an Aura copies every field, so
        /// changing the copy leaves the stored value as it was. Most effects come as a strength and
        /// radius pair, for example Guard with GuardRadius.
        /// </summary>
        public struct Aura
        {
            public float Guard;
            public float GuardRadius;
            public float Stabilize;
            public float StabilizeRadius;
            public float Link;
            public float LinkRadius;
            public float Inspire;
            public float InspireRadius;
            public float InspireSpeed;
            public float InspireGrip;
            public float At;
            public int Actor;
        }

        /// <summary>
        /// This is a struct, so a stored mark must be copied out, changed and written back to
        /// update its Count or Total.
        /// </summary>
        private struct CartMark
        {
            public PhysGrabCart Cart;
            public int Count;
            public float Total;
        }

        /// <summary>
        /// Off is member 0, so an unassigned ChargeState reads as Off.
        /// </summary>
        private enum ChargeState { Off, Ready, Full, NoBattery }

        private struct ClassTip
        {
            public bool On;
            public Vector2 Min;
            public Vector2 Max;
            public string Title;
            public string Body;
            public string Foot;
        }

        /// <summary>
        /// Confirm is member 0, so a DialogChoice field that is never assigned reads as Confirm.
        /// </summary>
        private enum DialogChoice { Confirm, Discard, Cancel }

        private enum DialogKind { Leave, PlayAs, Salvage, Compare, Craft, HostApply, Purchase }

        /// <summary>
        /// Target is null in a default-constructed mark.
        /// </summary>
        private struct ElemMark
        {
            public Transform Target;
            public Elements.Shown State;
        }

        private struct FocusItem
        {
            public int Key;
            public Rect Screen;
            public int ScrollId;
            public Rect Local;
        }

        /// <summary>
        /// Head is member 0, the default of GItem.Kind, and Space is the last member, at 11.
        /// </summary>
        private enum GKind { Head, Text, Bullet, Tip, Note, Term, Goto, Walk, Filter, ClassRow, Row, Space }

        /// <summary>
        /// Backed by byte, so each value fits in one byte: OverTime is 0, Instant 1 and Revive 2.
        /// </summary>
        public enum HealKind : byte { OverTime, Instant, Revive }

        private enum HookAim { None, Item, Ledge, Floor, Wall, Ceiling, Invalid }

        private enum HostChecks { Unknown, Yes, No }

        /// <summary>
        /// Each member is a distinct power of two, so members combine with bitwise OR and are
        /// tested with AND. For example, Changed | Now is 5, and ANDing 5 with Pending gives 0. No
        /// member is named for zero, so an empty set is simply (HostChip)0.
        /// </summary>
        [Flags]
        private enum HostChip
        {
            Changed = 1,
            Pending = 2,
            Now = 4,
            NextLevel = 8,
            NextRun = 16,
        }

        private struct LeftLayout
        {
            public string Key;
            public bool Wide;
            public float W;
            public int DescLines;
            public float CardH;
            public float ChipsH;
            public float TopH;
            public float BottomH;
            public bool ChipsCompact;
        }

        /// <summary>
        /// Mouse is member 0, so it is the default device.
        /// </summary>
        private enum NavDevice { Mouse, Keyboard, Pad }

        /// <summary>
        /// In a default Ping, Name is null rather than empty, and Pos is the zero vector.
        /// </summary>
        private struct Ping
        {
            public Vector3 Pos;
            public string Name;
            public float Until;
        }

        public enum PopupKind { Xp, Level, Loot, Contract, Perk, Other, Currency }

        private enum PresetEdit { None, New, Rename }

        private enum PullPhase { Travel, Cling, Kick }

        /// <summary>
        /// None is member 0. Members 1 to 20 are the Key entries and members 21 to 40 are the
        /// matching Pad entries in the same order. PadMainL (41) and PadMainR (42) have no Key
        /// counterpart.
        /// </summary>
        private enum Rebind
        {
            None,
            KeyMenu,
            KeyAbility,
            KeyConfirm,
            KeyBack,
            KeyTabL,
            KeyTabR,
            KeySecondary,
            KeyAttrConfirm,
            KeyAttrReset,
            KeyHum,
            KeyHandOff,
            KeyMimicSwap,
            KeyCartFollow,
            KeySalvage,
            KeyCallOut,
            KeyHighlights,
            KeyNotice,
            KeyClassView,
            KeyTeamPanel,
            KeyNoticeDismiss,
            PadMenu,
            PadAbility,
            PadConfirm,
            PadBack,
            PadTabL,
            PadTabR,
            PadSecondary,
            PadAttrConfirm,
            PadAttrReset,
            PadHum,
            PadHandOff,
            PadMimicSwap,
            PadCartFollow,
            PadSalvage,
            PadCallOut,
            PadHighlights,
            PadNotice,
            PadClassView,
            PadTeamPanel,
            PadNoticeDismiss,
            PadMainL,
            PadMainR,
        }

        /// <summary>
        /// Internal rather than private, so code elsewhere in the assembly can name recipes. Reroll
        /// is member 0.
        /// </summary>
        internal enum Recipe { Reroll, Raise, Upgrade, Legendary }

        /// <summary>
        /// A struct, so a default ResLayout has a null Key, zero sizes and Scroll false.
        /// </summary>
        private struct ResLayout
        {
            public string Key;
            public float RowH;
            public float Gap;
            public float Pad;
            public bool Scroll;
            public float ContentH;
        }

        private enum SearchAct { None, Type, Clear, Keys }

        private struct Threat
        {
            public EnemyHealth Eh;
            public string Text;
            public Color Col;
        }

        private struct TimedBuff
        {
            public float Speed;
            public float Grip;
            public float Guard;
            public float Until;
            public string Source;
        }

        /// <summary>
        /// A struct, so a default TreeLayout has a null Key, zero sizes and both flags false.
        /// </summary>
        private struct TreeLayout
        {
            public string Key;
            public int EffectLines;
            public bool Status;
            public float Pad;
            public float NodeH;
            public float Gap;
            public float HeadH;
            public float ContentH;
            public bool Scroll;
        }

        internal enum UiSound { Hover, Click, Confirm, Back, Error, Tick, Toggle }

        private enum UndoKind : byte { Talent, Attribute }

        /// <summary>
        /// PlayerMap and UiMap are nullable, so each can hold true, false or no value at all, and
        /// they start with no value. The other fields start false, zero or null.
        /// </summary>
        private struct VanillaState
        {
            public bool MenuOpen;
            public bool PageVisible;
            public bool MenuOnlyPage;
            public bool TextInput;
            public bool ChatActive;
            public bool Disable;
            public string Page;
            public int ChatState;
            public bool? PlayerMap;
            public bool? UiMap;
            public float InputLock;
            public float MoveLock;
            public float ExceptLock;
            public float IncludeLock;
            public float EscLock;
            public float DisableTimer;
        }

        /// <summary>
        /// In a default VoteRow, Id, Text and Btn are null rather than empty strings, and Mine and
        /// Done are false.
        /// </summary>
        private struct VoteRow
        {
            public string Id;
            public string Text;
            public string Btn;
            public bool Mine;
            public bool Done;
            public Color Col;
        }
    }
}
