/*
 * Keeps the scene-lifetime state for class abilities on one MonoBehaviour: a Pilot record per
 * steered cart with its Viz drawing and Passage log, timed area records such as Field, Beacon,
 * Charge, Echo, Sensor and Zone, tracked items (Floater, Thrown, PerkThrow, Dispatched, Bet,
 * Policy), enemy Fight and Pacified records, and cart Hitch links. Almost every field is an
 * instance dictionary keyed by an int or long id, a list of small mutable records, or a
 * preallocated buffer that is reused rather than reallocated. The static fields are shared by
 * every ClassHost and outlive any single one. Act and Fx give byte-sized numbers to ability
 * actions and effects.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    /// <summary>Class behaviour that has to live somewhere enemies and carts are allowed to feel:
    /// the scene hosts it.</summary>
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>
        /// A HashSet, so adding an id that is already present changes nothing; the same holds for
        /// _followOff, _prospected, _dropGuardUsed, _entered and the other int sets.
        /// </summary>
        private readonly HashSet<int> _carefulUsed = new HashSet<int>();
        /// <summary>
        /// The value is an unnamed tuple, so its parts are read as Item1 and Item2; _jumpTrack,
        /// _calmSeen, _seenCarts and _stillCheck also hold unnamed tuples and are read by position.
        /// </summary>
        private readonly Dictionary<int, (float, float)> _ghostAt = new Dictionary<int, (float, float)>();
        private readonly Dictionary<int, int> _lastHp = new Dictionary<int, int>();
        private readonly List<Vector3> _enemyPos = new List<Vector3>();
        /// <summary>
        /// Starts at -1, a value Time.time never takes, so it cannot match a real time stamp before
        /// it is first assigned.
        /// </summary>
        private float _enemyPosAt = -1f;
        private readonly HashSet<int> _followOff = new HashSet<int>();
        private readonly List<Vector3> _centered = new List<Vector3>();
        private readonly List<bool> _centeredGate = new List<bool>();
        /// <summary>
        /// Also starts at -1, a value no distance or elapsed time can take.
        /// </summary>
        private float _planGap = -1f;
        /// <summary>
        /// Keyed by Pilot, which overrides neither Equals nor GetHashCode, so lookups match by
        /// reference: a new Pilot made for the same cart is a different key. _passing and
        /// _wideTicks are keyed the same way.
        /// </summary>
        private readonly Dictionary<Pilot, Viz> _viz = new Dictionary<Pilot, Viz>();
        private readonly Dictionary<PhysGrabCart, Pilot> _pilots = new Dictionary<PhysGrabCart, Pilot>();
        private readonly List<PhysGrabCart> _pilotGone = new List<PhysGrabCart>();
        /// <summary>
        /// Allocated once and reused; its length of 16 caps how many results can be written into it
        /// at a time.
        /// </summary>
        private readonly RaycastHit[] _rayHits = new RaycastHit[16];
        private readonly List<Collider> _colBuf = new List<Collider>();
        private readonly float[] _sides = new float[3];
        /// <summary>
        /// Mover is a class, so a value fetched from this dictionary is the stored object itself,
        /// and changing its fields changes the entry without writing it back.
        /// </summary>
        private readonly Dictionary<int, Mover> _movers = new Dictionary<int, Mover>();
        private readonly Vector3[] _leg = new Vector3[2];
        private readonly Dictionary<PhysGrabCart, (Vector3, float)> _seenCarts = new Dictionary<PhysGrabCart, (Vector3, float)>();
        private readonly Dictionary<Pilot, Passage> _passing = new Dictionary<Pilot, Passage>();
        private readonly Dictionary<Pilot, int> _wideTicks = new Dictionary<Pilot, int>();
        /// <summary>
        /// Starts as the shared empty array rather than null, so a loop over it before the first
        /// assignment does nothing instead of throwing; _batteries, _extractions, _hinges,
        /// _drillEps and _chuteEps start the same way.
        /// </summary>
        private PhysGrabCart[] _carts = Array.Empty<PhysGrabCart>();
        private ItemBattery[] _batteries = Array.Empty<ItemBattery>();
        private Transform[] _extractions = Array.Empty<Transform>();
        private readonly List<Field> _fields = new List<Field>();
        private readonly List<Beacon> _beacons = new List<Beacon>();
        private readonly List<Charge> _charges = new List<Charge>();
        private readonly List<Floater> _floats = new List<Floater>();
        private readonly List<Thrown> _thrown = new List<Thrown>();
        private readonly List<Bet> _bets = new List<Bet>();
        private readonly List<Zone> _zones = new List<Zone>();
        /// <summary>
        /// Holds Unity object references by int key; a destroyed Unity object compares equal to
        /// null under Unity's overloaded == while its entry stays in the dictionary until removed,
        /// which applies to every dictionary and list here that stores components.
        /// </summary>
        private readonly Dictionary<int, PhysGrabObject> _held = new Dictionary<int, PhysGrabObject>();
        private readonly Dictionary<int, PhysGrabCart> _lastCart = new Dictionary<int, PhysGrabCart>();
        private readonly Dictionary<int, float> _stepsAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _lureAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _ramAt = new Dictionary<int, float>();
        /// <summary>
        /// The largest of the reused result buffers at 256 slots; results beyond its length do not
        /// fit.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[256];
        private readonly HashSet<PhysGrabObject> _seen = new HashSet<PhysGrabObject>();
        private readonly Dictionary<int, float> _rebootHealth = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _rebootBy = new Dictionary<int, int>();
        private readonly Dictionary<string, AbilityLedger> _memLedgers = new Dictionary<string, AbilityLedger>();
        /// <summary>
        /// Keyed by string, like _memLedgers, so lookups use the default ordinal, case-sensitive
        /// string equality.
        /// </summary>
        private readonly Dictionary<string, int> _stateSent = new Dictionary<string, int>();
        private readonly List<ItemBattery> _supplyTargets = new List<ItemBattery>();
        private readonly List<Dispatched> _dispatches = new List<Dispatched>();
        private int _padSent = -1;
        private readonly HashSet<int> _courierHeld = new HashSet<int>();
        private readonly List<ValuableObject> _padItems = new List<ValuableObject>();
        private readonly List<ValuableObject> _padLast = new List<ValuableObject>();
        private readonly Dictionary<int, float> _lastWeaponHit = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _hungerNext = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _feedbackAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _curseActAt = new Dictionary<int, float>();
        private readonly List<Fight> _fights = new List<Fight>();
        /// <summary>
        /// Keyed by long rather than int, as are _calmSeen, _resEConsUsed and _hitchCool, so keys
        /// are not limited to the int range.
        /// </summary>
        private readonly Dictionary<long, float> _badBloodAt = new Dictionary<long, float>();
        /// <summary>
        /// A Dictionary of bool rather than a set, so an id can be stored as false and still differ
        /// from an id that is absent; _neverTarget and _hingeClosed work the same way.
        /// </summary>
        private readonly Dictionary<int, bool> _neverAttack = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _neverTarget = new Dictionary<int, bool>();
        private readonly HashSet<int> _prospected = new HashSet<int>();
        private readonly Dictionary<int, (float, float)> _jumpTrack = new Dictionary<int, (float, float)>();
        private readonly Dictionary<int, float> _taxAt = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _padUsed = new Dictionary<int, int>();
        private readonly List<PerkThrow> _perkThrows = new List<PerkThrow>();
        private readonly HashSet<int> _dropGuardUsed = new HashSet<int>();
        private readonly Dictionary<int, ValueBook> _books = new Dictionary<int, ValueBook>();
        private PhysGrabHinge[] _hinges = Array.Empty<PhysGrabHinge>();
        private readonly HashSet<int> _entered = new HashSet<int>();
        private readonly Dictionary<int, float> _enteredAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _pingedAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _stunnedAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _sheepUntil = new Dictionary<int, float>();
        private readonly Dictionary<int, (Vector3, float, bool)> _stillCheck = new Dictionary<int, (Vector3, float, bool)>();
        private readonly List<Echo> _echoes = new List<Echo>();
        private readonly Dictionary<int, float> _throwAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _scavenged = new Dictionary<int, float>();
        private readonly HashSet<int> _searchedHinges = new HashSet<int>();
        private readonly HashSet<int> _rummaged = new HashSet<int>();
        private readonly Dictionary<int, int> _finds = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> _hingeClosed = new Dictionary<int, bool>();
        private readonly List<PendingFind> _pendingFinds = new List<PendingFind>();
        private readonly List<Policy> _policies = new List<Policy>();
        private readonly List<Sensor> _sensors = new List<Sensor>();
        private readonly Dictionary<int, float> _rechargeAt = new Dictionary<int, float>();
        private readonly List<ItemBattery> _rechargeFrom = new List<ItemBattery>();
        private readonly List<Pacified> _pacified = new List<Pacified>();
        private readonly Dictionary<long, (float, float)> _calmSeen = new Dictionary<long, (float, float)>();
        private readonly Dictionary<long, int> _resEConsUsed = new Dictionary<long, int>();
        private readonly Dictionary<int, float> _resETetherAt = new Dictionary<int, float>();
        private ExtractionPoint[] _drillEps = Array.Empty<ExtractionPoint>();
        private readonly Dictionary<int, int> _recallUsed = new Dictionary<int, int>();
        private readonly Dictionary<int, PhysGrabCart> _insulated = new Dictionary<int, PhysGrabCart>();
        /// <summary>
        /// Starts at int.MinValue, so an unset value never equals 0 or any small level number;
        /// _hitchLevel and _chuteLevel start the same way.
        /// </summary>
        private int _insulatedLevel = int.MinValue;
        private readonly Dictionary<int, VaultHold> _vaultHolds = new Dictionary<int, VaultHold>();
        private readonly List<Hitch> _hitches = new List<Hitch>();
        private readonly Dictionary<long, float> _hitchCool = new Dictionary<long, float>();
        private int _hitchLevel = int.MinValue;
        private ExtractionPoint[] _chuteEps = Array.Empty<ExtractionPoint>();
        private int _chuteLevel = int.MinValue;
        private readonly HashSet<int> _chutesUsed = new HashSet<int>();
        private readonly Dictionary<int, float> _chuteSeen = new Dictionary<int, float>();

        /// <summary>
        /// Static, so one list is shared by every ClassHost instance and its Passage entries
        /// outlive the host that added them until they are removed.
        /// </summary>
        private static readonly List<Passage> Done = new List<Passage>();
        /// <summary>
        /// Public and static, so any code can read or append to it, and its contents survive the
        /// destruction of this host.
        /// </summary>
        public static readonly List<string> DebugLines = new List<string>();
        /// <summary>
        /// Starts at -99, at least 99 seconds before any non-negative time value.
        /// </summary>
        public static float DebugLinesAt = -99f;
        /// <summary>
        /// Static and starts at -1; as an int bit mask, -1 has all 32 bits set, which in Unity
        /// means every layer.
        /// </summary>
        private static int _grabMask = -1;
        /// <summary>
        /// Static and keyed by ItemBattery components, so entries stay after this host is destroyed
        /// and an entry for a destroyed battery remains until removed.
        /// </summary>
        private static readonly Dictionary<ItemBattery, float> ChargeRates = new Dictionary<ItemBattery, float>();
        private static readonly List<Type> NeverAttackTypes = new List<Type>();
        private static readonly List<Type> NeverTargetTypes = new List<Type>();
        /// <summary>
        /// A static buffer of 32 slots shared by all instances, unlike the per-instance _rayHits
        /// and _overlap.
        /// </summary>
        private static readonly RaycastHit[] _losHits = new RaycastHit[32];
        /// <summary>
        /// Internal and static, so any code in the assembly can read or change it; the value is an
        /// unnamed triple of floats read as Item1 to Item3.
        /// </summary>
        internal static readonly Dictionary<int, (float, float, float)> Overclocks = new Dictionary<int, (float, float, float)>();

        /// <summary>
        /// Groups a root GameObject with two named LineRenderers and a list of further ones; Marks
        /// is readonly, so each Viz keeps one list instance and only its contents can change.
        /// </summary>
        private sealed class Viz
        {
            public GameObject Root;
            public LineRenderer Foot;
            public LineRenderer Path;
            public int Used;
            public readonly List<LineRenderer> Marks = new List<LineRenderer>();
        }

        /// <summary>
        /// A mutable per-cart record with no constructor: the initialisers below give the non-zero
        /// and non-null defaults, and every other field starts at zero, false, null or
        /// Vector3.zero.
        /// </summary>
        private sealed class Pilot
        {
            public PhysGrabCart Cart;
            public Rigidbody Rb;
            public PhysGrabObject Pgo;
            public PlayerAvatar Owner;
            public CartSt State;
            public bool AwaitOwner;
            public bool Remove;
            public int Index;
            public float PathAt;
            public float BaseSpeed;
            public float CurSpeed;
            public float End;
            public float ResumeAt;
            public float BackUntil;
            public float ProgressAt;
            public float NextSafe;
            public float NextLoad;
            public float StuckUntil;
            public Vector3 ProgressPos;
            public Vector3 LastSafe;
            public Vector3 Target;
            public Vector3 BackDir;
            public Vector3 PlannedFor;
            public bool HasSafe;
            public bool Moving;
            public bool BrakesOff;
            public bool Blocked;
            public bool Door;
            public bool LineUp;
            public float Nudge;
            public Vector3 LookAt;
            public bool Grazing;
            public bool NearWall;
            public int Reroutes;
            public float LoadMass;
            public float Boost;
            public float LogAt;
            public float LastDv;
            public float Actual;
            public float OwnerDist;
            public Vector3 ParkSpot;
            public Vector3 ParkFor;
            public Vector3 YieldSpot;
            public bool HasPark;
            public float YieldUntil;
            public bool FollowOff;
            public float FollowOffUntil;
            public Vector3 FollowOffSpot;
            public bool HasOffSpot;

            /// <summary>
            /// Only CartSt.Overdrive maps to PilotMode.Overdrive; Idle, Following, Paused and Stuck
            /// all read as Follow, so Mode cannot tell those four apart.
            /// </summary>
            public PilotMode Mode => State == CartSt.Overdrive ? PilotMode.Overdrive : PilotMode.Follow;

            /// <summary>
            /// Empty strings and empty arrays rather than null, so string compares and Length
            /// checks on a fresh Pilot work before first assignment.
            /// </summary>
            public string SentState = "";
            public Vector3[] Path = Array.Empty<Vector3>();
            public float SpeedLimit = 1f;
            public float WaitSince = -1f;
            public float StoppedAt = -99f;
            public bool[] Gate = Array.Empty<bool>();
            public float RefusedAt = -99f;
            public string RefusedWhy = "";
            /// <summary>
            /// An unnamed four-item tuple of position, float, string and int, read as Item1 to
            /// Item4.
            /// </summary>
            public readonly List<(Vector3 Pos, float At, string Kind, int Count)> EdgeSpots = new List<(Vector3 Pos, float At, string Kind, int Count)>();
            public string StopWhy = "";
            public string BlockName = "";
            /// <summary>
            /// Default box of half-width 0.6, half-length 0.8 and height 1; EmptyHalfWidth and
            /// EmptyHeight start at the same 0.6 and 1, so each pair agrees until one of them is
            /// changed.
            /// </summary>
            public float HalfWidth = 0.6f;
            public float HalfLength = 0.8f;
            public float Height = 1f;
            public float TopSpeed = 3f;
            public string Slow = "";
            public readonly List<Vector3> Trail = new List<Vector3>();
            public float DangerSince = -1f;
            public float OwnerStillSince = -1f;
            public float LootSince = -1f;
            public string GoalHud = "";
            public float EmptyHalfWidth = 0.6f;
            public float EmptyHeight = 1f;
            /// <summary>
            /// Cargo and Trail are readonly, so each Pilot keeps one list instance for its whole
            /// life and only the contents change.
            /// </summary>
            public readonly List<PhysGrabObject> Cargo = new List<PhysGrabObject>();
        }

        private sealed class Mover
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public float At;
            public float Speed;
            public float Peak;
        }

        private sealed class Passage
        {
            public bool Loaded;
            public float LoadMass;
            public float CartW;
            public float EmptyW;
            public float Start;
            public float LastNarrow;
            public float LastTick;
            public float SpeedIn;
            public int Stops;
            public int Waits;
            public int Contacts;
            public int Backups;
            public float Seconds;
            public string Level = "";
            public string Mode = "";
            /// <summary>
            /// Starts at float.MaxValue, so any real gap taken with a minimum replaces it; a
            /// Passage still holding MaxValue never recorded a gap.
            /// </summary>
            public float MinGap = float.MaxValue;
            /// <summary>
            /// A set, so the same reason recorded twice is kept once.
            /// </summary>
            public readonly HashSet<string> Reasons = new HashSet<string>();
            public string Outcome = "";
            public string Why = "";
        }

        private sealed class Field
        {
            public Vector3 Pos;
            public float Radius;
            public float End;
            public float Vuln;
            public bool Pull;
            public float NextEnemy;
        }

        /// <summary>
        /// Reached is a set of ids, so recording an id already present has no effect; Owner
        /// defaults to 0.
        /// </summary>
        private sealed class Beacon
        {
            public Vector3 Pos;
            public float Radius;
            public float End;
            public float NextPing;
            public float Bang;
            public bool Sheep;
            public int Owner;
            public readonly HashSet<int> Reached = new HashSet<int>();
        }

        private sealed class Charge
        {
            public Vector3 Pos;
            public float Radius;
            public float At;
            public float Stun;
            public int Damage;
            /// <summary>
            /// Owner defaults to -1 here, while Beacon, Echo and Sensor owners default to 0.
            /// </summary>
            public int Owner = -1;
        }

        private sealed class Floater
        {
            public PhysGrabObject Obj;
            public float End;
            public float Guard;
        }

        private sealed class Thrown
        {
            public PhysGrabObject Obj;
            public PlayerAvatar By;
            public float Start;
            public float End;
            public string Cls = "";
        }

        /// <summary>
        /// Stake is the one double among the float fields.
        /// </summary>
        private sealed class Bet
        {
            public PhysGrabObject Obj;
            public ValuableObject Val;
            public PlayerAvatar By;
            public int Actor;
            public int ViewId;
            public float Value;
            public float Start;
            public float Timer;
            public float ArmSeconds;
            public float MinMult;
            public float MaxMult;
            public float Danger;
            public float LureRadius;
            public float NextLure;
            public float NextSample;
            public float NextState;
            public float Insure;
            public float ScrapPct;
            public float Guard;
            public double Stake;
            public bool InZone;
            public bool Live;
            public float Risk;

            /// <summary>
            /// The multiplier rises linearly from MinMult to MaxMult as Risk goes from 0 to 1, then
            /// is capped by MaxMult and the configured MaxBetMultiplier. For example MinMult 1,
            /// MaxMult 3, Risk 0.5 gives 1 + 2 × 0.5 = 2; Risk 4 is clamped to 1 and gives 3, or
            /// 2.5 if the config cap is 2.5. If MaxMult is below MinMult, say 3 and 1 with Risk 0,
            /// the result is 1.
            /// </summary>
            public float Mult => Mathf.Min(
                MinMult + (MaxMult - MinMult) * Mathf.Clamp01(Risk),
                MaxMult,
                Plugin.Cfg.MaxBetMultiplier.Value);

            public string Id = "";
            public string Name = "";
            /// <summary>
            /// Applied starts at 1 and LastHp at -1, a value no non-negative health reading equals.
            /// </summary>
            public float Applied = 1f;
            public int LastHp = -1;
            public string RunKey = "";
        }

        private sealed class Zone
        {
            public Vector3 Pos;
            public float Radius;
            public float End;
            public float Loot;
        }

        private sealed class Dispatched
        {
            public PhysGrabObject Obj;
            public ValuableObject Val;
            public int Owner;
            public Vector3 Start;
            public float End;
            public float NextHum;
            public float StartValue;
            public float HumRadius;
            public float Fragile;
            public float Nudge;
            public float Refund;
            public bool Copied;
            public bool ToPad;
        }

        private sealed class Fight
        {
            public EnemyHealth Attacker;
            public EnemyHealth Target;
            public int Owner;
            public float End;
            public float HardEnd;
            public float NextHit;
            public float NextMove;
            public float NextInvestigate;
            public float NextNoise;
            public float Damage;
            public int Hits;
            public bool BadBlood;
            public bool Extended;
            public bool Copied;
            public bool Piled;
            public bool Refundable;
            public EnemyNavMeshAgent Agent;
            public float ProgressAt;
            public float NextLog;
            /// <summary>
            /// Power starts at 1 and Best at float.MaxValue, so any smaller value taken with a
            /// minimum replaces Best.
            /// </summary>
            public float Power = 1f;
            public float Best = float.MaxValue;
            public string Failed = "";
        }

        private sealed class PerkThrow
        {
            public PhysGrabObject Obj;
            public PlayerAvatar By;
            public float Start;
            public float End;
            public float StunSec;
            public float Bullseye;
            public float ThrowDmg;
            public bool Stun;
            public bool Catch;
            public bool Guided;
            public bool Done;
        }

        private sealed class ValueBook
        {
            public float Lost;
            public float Restored;
            public float Insured;
            public bool Mended;
        }

        /// <summary>
        /// Stunned and Reached are separate sets, so an id can be in one, both or neither, and
        /// repeated adds are ignored.
        /// </summary>
        private sealed class Echo
        {
            public Vector3 Pos;
            public float Radius;
            public float End;
            public float Stun;
            public float NextPulse;
            public int Owner;
            public readonly HashSet<int> Stunned = new HashSet<int>();
            public readonly HashSet<int> Reached = new HashSet<int>();
        }

        private sealed class PendingFind
        {
            public float At;
            public float ValueMult;
            public GameObject Go;
        }

        private sealed class Policy
        {
            public PhysGrabObject Obj;
            public ValuableObject Val;
            public int Owner;
            public float Moved;
            public float Required;
            public float LastValue;
            public float NextLure;
            public float NextGlow;
            public float Quiet;
            public float TaggedAt;
            public Vector3 Last;
            /// <summary>
            /// Starts at -99, at least 99 seconds before any non-negative time value.
            /// </summary>
            public float LastHeldAt = -99f;
        }

        private sealed class Sensor
        {
            public Vector3 Pos;
            public float Radius;
            public float End;
            public float NextPing;
            public float Flash;
            public int Owner;
            public bool Flashed;
        }

        private sealed class Pacified
        {
            public EnemyHealth Eh;
            public float End;
            public float Drowsy;
        }

        private sealed class VaultHold
        {
            public float Progress;
            public float Last;
            public float NextNoise;
        }

        /// <summary>
        /// Pairs two carts with the SpringJoint Joint; the fields start null.
        /// </summary>
        private sealed class Hitch
        {
            public PhysGrabCart CartA;
            public PhysGrabCart CartB;
            public SpringJoint Joint;
        }

        /// <summary>
        /// Byte-backed with every value written out, so adding or reordering members leaves the
        /// existing numbers unchanged; 12 and 21 are unassigned, and the Res groups take 30 to 41
        /// in blocks of four.
        /// </summary>
        public enum Act : byte
        {
            Investigate = 1,
            Rally = 2,
            Reboot = 3,
            CartDrive = 4,
            ZeroG = 5,
            Beacon = 6,
            Breach = 7,
            Resupply = 8,
            Bet = 9,
            HandOff = 10,
            CartFollow = 11,
            Echo = 13,
            Throw = 14,
            Mend = 15,
            Rummage = 16,
            Policy = 17,
            Watchpost = 18,
            Pacify = 19,
            Yank = 20,
            Dispatch = 22,
            Provoke = 23,
            CartRecharge = 24,
            CurseThorns = 25,
            CurseMartyr = 26,
            CurseNoise = 27,
            CartWinch = 28,
            RecallCart = 29,
            ResE1 = 30, ResE2 = 31, ResE3 = 32, ResE4 = 33,
            ResX1 = 34, ResX2 = 35, ResX3 = 36, ResX4 = 37,
            ResC1 = 38, ResC2 = 39, ResC3 = 40, ResC4 = 41,
        }

        /// <summary>
        /// Int-backed, with Idle at 0, so default(CartSt) and the State of a fresh Pilot are Idle.
        /// </summary>
        private enum CartSt
        {
            Idle = 0,
            Following = 1,
            Paused = 2,
            Overdrive = 3,
            Stuck = 4,
        }

        /// <summary>
        /// A struct, so copies are independent, and in default(FollowTarget) Hud is null rather
        /// than empty, since struct fields get no initialisers.
        /// </summary>
        private struct FollowTarget
        {
            public Vector3 Goal;
            public float StopDist;
            public bool Spot;
            public bool Hold;
            public string Hud;
        }

        /// <summary>
        /// Byte-backed with explicit values; 9 is unassigned.
        /// </summary>
        public enum Fx : byte
        {
            ZeroG = 1,
            Beacon = 2,
            Breach = 3,
            Boom = 4,
            Steps = 5,
            Bet = 6,
            Echo = 7,
            Sensor = 8,
            Policy = 10,
            Dispatch = 11,
            DispatchEnd = 12,
            Pad = 13,
            Fight = 14,
            FightHit = 15,
            FightLink = 16,
        }

        /// <summary>
        /// Derived only through Pilot.Mode, which maps CartSt onto these two values.
        /// </summary>
        private enum PilotMode
        {
            Follow = 0,
            Overdrive = 1,
        }
    }
}
