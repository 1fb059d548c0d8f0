/*
 * Declares the state a ClassHost keeps: byte-backed Act and Fx enums that number actions and
 * effects, small mutable record classes for each kind of effect (many carrying an End value), and
 * the Pilot record with its CartSt state for steering a PhysGrabCart. Most instance state sits in
 * lists of those records or in dictionaries keyed by int, long, PhysGrabCart or Pilot, with
 * fixed-size arrays allocated once. A few members are static and so are shared by every ClassHost
 * instance: _grabMask, ChargeRates, Overclocks and the two Type lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class ClassHost : MonoBehaviour
{
	/// <summary>
	/// Backed by byte, so every member value must stay within 0–255. Members without an initializer
	/// take the previous value plus one, so inserting or reordering a member shifts every later
	/// value: Rally is 2, CartFollow 11, Yank 20, and ResC4 ends at 41.
	/// </summary>
	public enum Act : byte
	{
		/// <summary>
		/// Numbering starts at 1, so default(Act), which is 0, matches no member.
		/// </summary>
		Investigate = 1,
		Rally,
		Reboot,
		CartDrive,
		ZeroG,
		Beacon,
		Breach,
		Resupply,
		Bet,
		HandOff,
		CartFollow,
		/// <summary>
		/// Pinned to 13, leaving 12 unassigned; Throw through Yank follow as 14 to 20.
		/// </summary>
		Echo = 13,
		Throw,
		Mend,
		Rummage,
		Policy,
		Watchpost,
		Pacify,
		Yank,
		/// <summary>
		/// Pinned to 22, leaving 21 unassigned; the members from Provoke onward run 23 to 41.
		/// </summary>
		Dispatch = 22,
		Provoke,
		CartRecharge,
		CurseThorns,
		CurseMartyr,
		CurseNoise,
		CartWinch,
		RecallCart,
		ResE1,
		ResE2,
		ResE3,
		ResE4,
		ResX1,
		ResX2,
		ResX3,
		ResX4,
		ResC1,
		ResC2,
		ResC3,
		ResC4
	}

	/// <summary>
	/// Pilot.Mode reads this: Overdrive maps to PilotMode.Overdrive and each of the other four
	/// states maps to PilotMode.Follow.
	/// </summary>
	private enum CartSt
	{
		Idle,
		Following,
		Paused,
		Overdrive,
		Stuck
	}

	/// <summary>
	/// A struct, so assigning or passing it copies all five fields; changing a copy leaves the
	/// original unchanged.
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
	/// Byte-backed like Act and also starting at 1. Policy is pinned to 10, so 9 is unassigned:
	/// Sensor is 8, and Dispatch through FightLink run 11 to 16.
	/// </summary>
	public enum Fx : byte
	{
		ZeroG = 1,
		Beacon,
		Breach,
		Boom,
		Steps,
		Bet,
		Echo,
		Sensor,
		Policy = 10,
		Dispatch,
		DispatchEnd,
		Pad,
		Fight,
		FightHit,
		FightLink
	}

	/// <summary>
	/// Stored per Pilot in _viz. Foot and Path are single LineRenderers, while Marks is a growable
	/// list kept alongside the Used count.
	/// </summary>
	private sealed class Viz
	{
		public GameObject Root;

		public LineRenderer Foot;

		public LineRenderer Path;

		public readonly List<LineRenderer> Marks = new List<LineRenderer>();

		public int Used;
	}

	private enum PilotMode
	{
		Follow,
		Overdrive
	}

	/// <summary>
	/// Record for one steered cart; _pilots maps a PhysGrabCart to its Pilot. Size fields start at
	/// a 0.6 half-width, 0.8 half-length and 1 height, and the Empty variants start equal to
	/// HalfWidth and Height.
	/// </summary>
	private sealed class Pilot
	{
		/// <summary>
		/// Derived on every read from State rather than stored, so it can never disagree with
		/// State.
		/// </summary>
		public PilotMode Mode => (State != CartSt.Overdrive) ? PilotMode.Follow : PilotMode.Overdrive;

		public string SentState = "";

		/// <summary>
		/// Path and Gate start as empty arrays instead of null, so Length and foreach work before
		/// anything is assigned.
		/// </summary>
		public Vector3[] Path = Array.Empty<Vector3>();

		public float SpeedLimit = 1f;

		public float WaitSince = -1f;

		public float StoppedAt = -99f;

		public bool[] Gate = Array.Empty<bool>();

		public string StopWhy = "";

		public string BlockName = "";

		public float HalfWidth = 0.6f;

		public float HalfLength = 0.8f;

		public float Height = 1f;

		public float TopSpeed = 3f;

		public string Slow = "";

		/// <summary>
		/// Trail and Cargo are readonly references: the lists can be emptied and refilled but not
		/// replaced.
		/// </summary>
		public readonly List<Vector3> Trail = new List<Vector3>();

		public float DangerSince = -1f;

		public float OwnerStillSince = -1f;

		public float LootSince = -1f;

		public string GoalHud = "";

		public float EmptyHalfWidth = 0.6f;

		public float EmptyHeight = 1f;

		public readonly List<PhysGrabObject> Cargo = new List<PhysGrabObject>();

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
	}

	/// <summary>
	/// Held in _movers under an int key; plain fields with no behaviour of their own.
	/// </summary>
	private sealed class Mover
	{
		public Vector3 Pos;

		public Vector3 Vel;

		public float At;

		public float Speed;

		public float Peak;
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
	/// Reached is a set, so adding the same int twice records it once per beacon.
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

	/// <summary>
	/// Owner starts at -1 here, while Beacon, Echo, Sensor, Dispatched, Fight and Policy leave
	/// theirs at the int default of 0.
	/// </summary>
	private sealed class Charge
	{
		public Vector3 Pos;

		public float Radius;

		public float At;

		public float Stun;

		public int Damage;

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
	/// Applied starts at 1 and LastHp at -1; Id, Name and RunKey start empty rather than null.
	/// </summary>
	private sealed class Bet
	{
		public string Id = "";

		public string Name = "";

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

		public float Applied = 1f;

		public int LastHp = -1;

		public string RunKey = "";

		public float Risk;

		/// <summary>
		/// Interpolates from MinMult to MaxMult by Risk clamped to 0..1, then caps at MaxMult and
		/// the configured MaxBetMultiplier. With MinMult 1, MaxMult 3 and Risk 0.5 the blend is 1 +
		/// 2 × 0.5 = 2; a Risk of 4 clamps to 1 and gives 3; a configured cap of 1.5 makes either
		/// result 1.5. The config value is read on every access, so a change applies at once.
		/// </summary>
		public float Mult => Mathf.Min(new float[3]
		{
			MinMult + (MaxMult - MinMult) * Mathf.Clamp01(Risk),
			MaxMult,
			Plugin.Cfg.MaxBetMultiplier.Value
		});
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

	/// <summary>
	/// Power starts at 1 and Best at float.MaxValue, so any finite value is less than or equal to
	/// Best; Failed starts empty.
	/// </summary>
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

		public float Power = 1f;

		public float Best = float.MaxValue;

		public float ProgressAt;

		public float NextLog;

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
	/// Stunned and Reached are separate sets, so an int can be in one without the other.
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

	private sealed class Hitch
	{
		public PhysGrabCart CartA;

		public PhysGrabCart CartB;

		public SpringJoint Joint;
	}

	private readonly HashSet<int> _carefulUsed = new HashSet<int>();

	/// <summary>
	/// Each int key maps to a named tuple of when and dv, so both values are replaced together on
	/// assignment.
	/// </summary>
	private readonly Dictionary<int, (float when, float dv)> _ghostAt = new Dictionary<int, (float, float)>();

	private readonly Dictionary<int, int> _lastHp = new Dictionary<int, int>();

	private readonly List<Vector3> _enemyPos = new List<Vector3>();

	private float _enemyPosAt = -1f;

	private readonly HashSet<int> _followOff = new HashSet<int>();

	private readonly List<Vector3> _centered = new List<Vector3>();

	private readonly List<bool> _centeredGate = new List<bool>();

	/// <summary>
	/// Pilot does not override Equals or GetHashCode, so this dictionary matches by reference: a
	/// new Pilot object gets its own entry even for the same cart.
	/// </summary>
	private readonly Dictionary<Pilot, Viz> _viz = new Dictionary<Pilot, Viz>();

	private readonly Dictionary<PhysGrabCart, Pilot> _pilots = new Dictionary<PhysGrabCart, Pilot>();

	private readonly List<PhysGrabCart> _pilotGone = new List<PhysGrabCart>();

	/// <summary>
	/// Fixed-size arrays allocated once with the host: _rayHits holds at most 16 hits, _sides three
	/// floats and _leg two points.
	/// </summary>
	private readonly RaycastHit[] _rayHits = new RaycastHit[16];

	private readonly List<Collider> _colBuf = new List<Collider>();

	private readonly float[] _sides = new float[3];

	private readonly Dictionary<int, Mover> _movers = new Dictionary<int, Mover>();

	private readonly Vector3[] _leg = new Vector3[2];

	private readonly Dictionary<PhysGrabCart, (Vector3 pos, float at)> _seenCarts = new Dictionary<PhysGrabCart, (Vector3, float)>();

	/// <summary>
	/// Static, so shared by every ClassHost; -1 is an int with all bits set.
	/// </summary>
	private static int _grabMask = -1;

	private PhysGrabCart[] _carts = Array.Empty<PhysGrabCart>();

	/// <summary>
	/// Static and keyed by ItemBattery, so every ClassHost shares these entries and they outlive
	/// any single host.
	/// </summary>
	private static readonly Dictionary<ItemBattery, float> ChargeRates = new Dictionary<ItemBattery, float>();

	private ItemBattery[] _batteries = Array.Empty<ItemBattery>();

	private Transform[] _extractions = Array.Empty<Transform>();

	private readonly List<Field> _fields = new List<Field>();

	private readonly List<Beacon> _beacons = new List<Beacon>();

	private readonly List<Charge> _charges = new List<Charge>();

	private readonly List<Floater> _floats = new List<Floater>();

	private readonly List<Thrown> _thrown = new List<Thrown>();

	private readonly List<Bet> _bets = new List<Bet>();

	private readonly List<Zone> _zones = new List<Zone>();

	private readonly Dictionary<int, PhysGrabObject> _held = new Dictionary<int, PhysGrabObject>();

	private readonly Dictionary<int, PhysGrabCart> _lastCart = new Dictionary<int, PhysGrabCart>();

	private readonly Dictionary<int, float> _stepsAt = new Dictionary<int, float>();

	private readonly Dictionary<int, float> _lureAt = new Dictionary<int, float>();

	private readonly Dictionary<int, float> _ramAt = new Dictionary<int, float>();

	/// <summary>
	/// Sized for at most 256 colliders per fill.
	/// </summary>
	private readonly Collider[] _overlap = new Collider[256];

	private readonly HashSet<PhysGrabObject> _seen = new HashSet<PhysGrabObject>();

	private readonly Dictionary<int, float> _rebootHealth = new Dictionary<int, float>();

	private readonly Dictionary<int, int> _rebootBy = new Dictionary<int, int>();

	private readonly Dictionary<string, AbilityLedger> _memLedgers = new Dictionary<string, AbilityLedger>();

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

	/// <summary>
	/// Internal and static, so code anywhere in the assembly can read or change it; each int maps
	/// to a named mult, scale and except triple.
	/// </summary>
	internal static readonly Dictionary<int, (float mult, float scale, float except)> Overclocks = new Dictionary<int, (float, float, float)>();

	private readonly List<Fight> _fights = new List<Fight>();

	private readonly Dictionary<long, float> _badBloodAt = new Dictionary<long, float>();

	private readonly Dictionary<int, bool> _neverAttack = new Dictionary<int, bool>();

	/// <summary>
	/// The Type lists are static and shared; _neverAttack and _neverTarget are per-host
	/// dictionaries from int to bool.
	/// </summary>
	private static readonly List<Type> NeverAttackTypes = new List<Type>();

	private readonly Dictionary<int, bool> _neverTarget = new Dictionary<int, bool>();

	private static readonly List<Type> NeverTargetTypes = new List<Type>();

	private readonly HashSet<int> _prospected = new HashSet<int>();

	private readonly Dictionary<int, (float, float)> _jumpTrack = new Dictionary<int, (float, float)>();

	private readonly Dictionary<int, float> _taxAt = new Dictionary<int, float>();

	private readonly Dictionary<int, int> _padUsed = new Dictionary<int, int>();

	private readonly List<PerkThrow> _perkThrows = new List<PerkThrow>();

	private readonly HashSet<int> _dropGuardUsed = new HashSet<int>();

	private readonly Dictionary<int, ValueBook> _books = new Dictionary<int, ValueBook>();

	private PhysGrabHinge[] _hinges = Array.Empty<PhysGrabHinge>();

	private readonly HashSet<int> _entered = new HashSet<int>();

	private readonly Dictionary<int, float> _pingedAt = new Dictionary<int, float>();

	private readonly Dictionary<int, float> _stunnedAt = new Dictionary<int, float>();

	private readonly Dictionary<int, float> _sheepUntil = new Dictionary<int, float>();

	private readonly Dictionary<int, (Vector3 at, float since, bool clear)> _stillCheck = new Dictionary<int, (Vector3, float, bool)>();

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

	private readonly Dictionary<long, (float position, float since)> _calmSeen = new Dictionary<long, (float, float)>();

	private readonly Dictionary<long, int> _resEConsUsed = new Dictionary<long, int>();

	private readonly Dictionary<int, float> _resETetherAt = new Dictionary<int, float>();

	private ExtractionPoint[] _drillEps = Array.Empty<ExtractionPoint>();

	private readonly Dictionary<int, int> _recallUsed = new Dictionary<int, int>();

	private readonly Dictionary<int, PhysGrabCart> _insulated = new Dictionary<int, PhysGrabCart>();

	/// <summary>
	/// _insulatedLevel, _hitchLevel and _chuteLevel start at int.MinValue, so comparing one to any
	/// other int reports a difference.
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
}
