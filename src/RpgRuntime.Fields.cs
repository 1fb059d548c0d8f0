/*
 * Declares the private per-instance state of the RpgRuntime MonoBehaviour and no methods:
 * counters, timestamps, strings, flags, TrackedField wrappers and many collections, loosely
 * grouped under short comments and reachable from every method of the class. Field initializers
 * run when Unity constructs the component, before any of its Unity callbacks, so every collection
 * here, and the popup array from CreatePool, already exists by then. Most collections are readonly
 * references, so only their contents change. Arrays such as the cart lists can be reassigned and
 * start empty. Fields without an initializer keep the C# defaults of 0, false or null, and a few
 * start at deliberate values such as -1, 1 or -1e9.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Shop state.
        private int _supplyLeft;
        private int _supplyPrice;
        // Bet state.
        private int _betLeft;
        private int _limitsLevel;
        /// <summary>
        /// Holds one BetMark per int key, because Dictionary keys are unique. A second write to the
        /// same key through the indexer replaces the first entry, while Add with an existing key
        /// throws ArgumentException.
        /// </summary>
        private readonly Dictionary<int, BetMark> _betMarks = new();
        /// <summary>
        /// This is a List rather than a set, so it keeps insertion order and can hold the same int
        /// more than once, unlike the keys of _betMarks above.
        /// </summary>
        private readonly List<int> _betGone = new();

        // Cart Controls bindings.
        private float _ccHoldStart;
        private float _ccSentAt;
        private float _ccHold;
        /// <summary>
        /// Starts as the shared empty array rather than null, so Length and foreach are valid
        /// before the first real assignment. The field is not readonly, so later code can replace
        /// the whole array instead of editing it.
        /// </summary>
        private PhysGrabCart[] _ccCarts = Array.Empty<PhysGrabCart>();
        private readonly List<ItemBattery> _ccBatteries = new();
        private readonly List<CartMark> _ccMarks = new();
        /// <summary>
        /// Has no initializer, so it is null until assigned. This matters to null checks and string
        /// calls, unlike the fields in this class that start as "".
        /// </summary>
        private string _ccKey;

        /// <summary>
        /// The two buffers below are separate readonly dictionaries of float by string key. Each
        /// keeps one instance for the component's lifetime and can only be refilled in place, never
        /// swapped for a new dictionary.
        /// </summary>
        private readonly Dictionary<string, float> _classStatsBuf = new();
        private readonly Dictionary<string, float> _setStatsBuf = new();

        private float _sentGrab;
        private float _sentThrow;

        private readonly List<TimedBuff> _buffs = new();
        /// <summary>
        /// Each entry is a tuple whose named elements Stat, Value and Until can be read by name
        /// instead of Item1 to Item3. Until is a float like the other time fields here.
        /// </summary>
        private readonly List<(Stat Stat, float Value, float Until)> _selfDyn = new();
        private float _lastInspireSent;
        /// <summary>
        /// Uses the same empty-array start as _ccCarts, so it can be iterated safely before
        /// anything is stored.
        /// </summary>
        private PhysGrabCart[] _cartsNear = Array.Empty<PhysGrabCart>();

        /// <summary>
        /// Holds ten slots with indexes 0 to 9, all null at first. _copyFrom below has the same
        /// length, so any index valid in one array is valid in the other.
        /// </summary>
        private readonly string[] _copies = new string[10];
        private readonly string[] _copyFrom = new string[10];
        private int _copyCandidate;
        /// <summary>
        /// Has two slots, indexes 0 and 1. Each starts as (0, 0f) because arrays of value types are
        /// zero-filled at creation.
        /// </summary>
        private readonly (int charges, float end)[] _slotState = new (int charges, float end)[2];
        private float _lastCopyLook;

        /// <summary>
        /// Starts as "" rather than null, so comparisons and string members work on it before the
        /// first assignment.
        /// </summary>
        private string _cartState = "";
        private bool _cartFollowOn;

        private readonly List<(string, Color)> _headLines = new();
        private float _headLinesAt;

        private readonly Pull _aimPlan = new();

        private readonly List<NewMark> _marks = new();

        /// <summary>
        /// Each entry is its own Vector3 array, so entries may differ in length, and an entry can
        /// be an empty array.
        /// </summary>
        private readonly List<Vector3[]> _dbgPaths = new();

        private HookAim _hookTextAim;
        private int _hookTextDist;
        private string _hookTextWhy;
        private string _hookTextCling;
        private string _hookText;
        private string _hookAimWhy = "";

        private readonly List<Ping> _pings = new();

        private readonly List<Threat> _threats = new();

        private int _clearHeadLevel;
        private int _secondBreathLevel;
        private int _featherLevel;
        private string _attrKnownFor;
        private readonly Dictionary<string, float> _attrFlash = new();

        private readonly Dictionary<int, CtRequest> _ctRequests = new();
        private int _ctNextReq;
        private readonly List<float> _ctKillTimes = new();
        private readonly HashSet<string> _ctCopied = new();
        private readonly Dictionary<string, float> _ctFlash = new();
        private readonly Dictionary<string, float> _ctClaimRetry = new();
        private readonly HashSet<string> _ctRefused = new();
        private readonly HashSet<int> _ctScanned = new();
        private string _ctModulePick = "";
        /// <summary>
        /// Items leave this first-in, first-out queue in the order they were added. Each item is an
        /// unnamed (string, float, int, int) tuple read as Item1 to Item4, and calling Dequeue on
        /// an empty queue throws InvalidOperationException.
        /// </summary>
        private readonly Queue<(string, float, int, int)> _ctEvQueue = new();
        private readonly HashSet<string> _ctPaid = new();

        /// <summary>
        /// Starting at -1 keeps this value below any non-negative level. A first real level of 0
        /// therefore still differs from the start value, since 0 != -1.
        /// </summary>
        private int _hollowLevel = -1;
        private float _hollowAt;
        private float _odLastEnergy;
        /// <summary>
        /// Starts at 1, the neutral factor, so a product using it is unchanged until the field is
        /// set. For example 50 * 1 = 50, whereas the default of 0 would make the product 0.
        /// </summary>
        private float _parasiteMult = 1f;
        private int _hurtSource;
        private int _neverDieLevel;
        private int _windLevel;
        /// <summary>
        /// Starts at -1e9, so the current time minus this value is about a billion until a real
        /// start is stored. For example 12 - (-1e9) is roughly 1e9, far beyond any short duration.
        /// </summary>
        private float _sprintStart = -1e9f;
        private int _vigilLevel;
        private int _freeFirstLevel;
        private int _bellLevel;
        private readonly Dictionary<string, float> _gearFlash = new();
        private int _chargedLevel;
        private readonly Dictionary<string, float> _perkFlash = new();
        private readonly Dictionary<string, float> _tagFlash = new();
        private float _perkRevealAt;
        private int _ghostLevel;

        private readonly Dictionary<int, int> _angelUsed = new();       // targetViewID → perkLevel

        private readonly RunStore _store = new();
        private float _waitForHostSince;
        private readonly StatSheet _stats = new();
        private bool _statsDirty;
        /// <summary>
        /// Each TrackedField names a component type and a member by string. This entry adds
        /// Additive mode and the HealthReady method group as its delegate.
        /// </summary>
        private readonly TrackedField _maxHealth = new(typeof(PlayerHealth), "maxHealth", TrackedField.Mode.Additive, HealthReady);
        /// <summary>
        /// Move, sprint and crouch also pass PcOverridden after PcReady. Jump force, extra jumps
        /// and energy pass only PcReady after the mode.
        /// </summary>
        private readonly TrackedField _move = new(typeof(PlayerController), "MoveSpeed", TrackedField.Mode.Additive, PcReady, PcOverridden);
        /// <summary>
        /// Only the sprint entry adds a lambda. It reads playerOriginalSprintSpeed from the
        /// controller through Game.Get&lt;float&gt;, with 0f passed as the final argument.
        /// </summary>
        private readonly TrackedField _sprint = new(typeof(PlayerController), "SprintSpeed", TrackedField.Mode.Additive, PcReady, PcOverridden, pc => Game.Get<float>(pc, "playerOriginalSprintSpeed", 0f));
        private readonly TrackedField _crouch = new(typeof(PlayerController), "CrouchSpeed", TrackedField.Mode.Additive, PcReady, PcOverridden);
        private readonly TrackedField _jumpForce = new(typeof(PlayerController), "JumpForce", TrackedField.Mode.Additive, PcReady);
        private readonly TrackedField _jumpExtra = new(typeof(PlayerController), "ExtraJumps", TrackedField.Mode.Additive, PcReady);
        private readonly TrackedField _energyMax = new(typeof(PlayerController), "EnergyStart", TrackedField.Mode.Additive, PcReady);
        /// <summary>
        /// The three PhysGrabber entries pass just the type and the member name, so mode and
        /// delegates are whatever TrackedField uses when they are omitted.
        /// </summary>
        private readonly TrackedField _grabStrength = new(typeof(PhysGrabber), "grabStrength");
        private readonly TrackedField _grabRange = new(typeof(PhysGrabber), "grabRange");
        private readonly TrackedField _throw = new(typeof(PhysGrabber), "throwStrength");

        private int _charges;
        private float _lastDamageTime;
        private int _lastSeenHp;
        /// <summary>
        /// Holds one float per int key. Reading a missing key through the indexer throws
        /// KeyNotFoundException, so a first read needs TryGetValue or a prior write.
        /// </summary>
        private readonly Dictionary<int, float> _allyHealAcc = new();
        /// <summary>
        /// Entries are unnamed (Vector3, float, float) tuples, read as Item1 to Item3.
        /// </summary>
        private readonly List<(Vector3, float, float)> _scanHits = new();
        private string _askKey;
        private string _gotKey;
        private string _fellBackKey;
        private int _mirrorLevel;
        private int _crescendoLevel;
        private int _xpCapNoted;

        // ---- Shop purchase resolution ----
        private readonly Dictionary<int, PendingBuy> _pendingBuys = new();
        /// <summary>
        /// This map has the same PendingBuy value type as _pendingBuys but is a separate
        /// dictionary, so one int id can be present in both without clashing.
        /// </summary>
        private readonly Dictionary<int, PendingBuy> _lateBuys = new();
        /// <summary>
        /// Starts at 0. In C#'s default unchecked arithmetic, incrementing past int.MaxValue wraps
        /// to int.MinValue.
        /// </summary>
        private int _nextBuyId;

        /// <summary>
        /// This is a float, unlike the int level fields elsewhere in the class, so it can hold
        /// fractional values.
        /// </summary>
        private float _medPatchLevel;
        private string _vendorLine;

        /// <summary>
        /// Each entry carries a label, key, price and an Action. The delegate runs only when
        /// invoked, so storing it in this list executes nothing.
        /// </summary>
        private readonly List<(string label, string key, int price, Action buy)> _cart = new();
        /// <summary>
        /// Dequeue hands back the Actions in the order Enqueue added them, and calling Dequeue on
        /// an empty queue throws InvalidOperationException.
        /// </summary>
        private readonly Queue<Action> _cartQueue = new();
        private readonly Dictionary<string, float> _shopFlash = new();
        private string _purchaseTitle;
        private string _purchaseBody;
        /// <summary>
        /// These two start as "" rather than null, unlike _purchaseTitle and _purchaseBody just
        /// above, which start null.
        /// </summary>
        private string _purchaseOk = "";
        private string _purchaseOkProbe = "";

        private readonly Dictionary<int, Aura> _auras = new();
        private int _guardActor;
        private float _lastDodgeRefund;

        /// <summary>
        /// Starts at -1f, a value that no reading of zero or above can be mistaken for.
        /// </summary>
        private float _stDiagStartE = -1f;
        private int _vuScene;
        private string _vuWhy = "";
        private readonly Dictionary<string, float> _vuSince = new();
        private readonly Dictionary<string, int> _vuDone = new();

        private string _banner = "";
        private Color _bannerColor;
        private string _bossShown;
        private readonly HashSet<string> _bossRewarded = new();

        private readonly List<WorldMark> _worldMarks = new();
        private readonly Dictionary<int, PartDrop> _partDrops = new();

        private string _craftUid = "";
        private string _craftTarget;
        private string _upPickUid = "";

        // Settings page state. Not part of any save.
        private readonly Dictionary<ConfigEntryBase, object> _hostPending = new();
        /// <summary>
        /// Each value is stored as object for its BepInEx ConfigEntryBase key, so value types are
        /// boxed and must be cast back to the entry's setting type when read.
        /// </summary>
        private readonly HashSet<string> _hostOpen = new();
        private string _presetName = "";
        private string _presetFrom;
        private string _loadedPreset = "";
        private string _presetNote = "";
        private float _settingsWaitSince;
        private string _hostHead = "";
        private float _hostHeadAt;
        private float _hostHeadW;
        private string _hostQuery = "";
        private int _hsChipsFor;
        private Color _hsAccentFor;
        private string _hsHex;
        private string _hsCountText = "";
        private string _hsEmptyText = "";
        private readonly HashSet<ConfigEntryBase> _hsVisible = new();
        private readonly Dictionary<string, int> _hsGroupCount = new();
        private readonly Dictionary<string, (string, string)> _hsGroupLabels = new();
        private readonly HashSet<string> _hsClosed = new();
        /// <summary>
        /// Holds one SearchDoc per config entry, keyed by the same ConfigEntryBase references as
        /// the visible set above.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, SearchDoc> _hsDocs = new();
        private readonly Dictionary<ConfigEntryBase, (string, string, string)> _hsHighlights = new();
        private readonly Dictionary<string, string> _chipUpper = new();
        private string _hostStatus = "";
        private string _applyLabel = "";
        private string _presetsLabel = "";
        private string _stName;
        /// <summary>
        /// Three int fields are declared on one line, and all start at 0.
        /// </summary>
        private int _stCount, _stSched, _stPresets;
        private string _presetEmpty = "";
        private string _presetNamerTitle = "";
        private string _presetField;
        private string _presetFieldFor;
        private readonly Dictionary<ConfigEntryBase, string> _hostDesc = new();
        private readonly Dictionary<ConfigEntryBase, HostRowActs> _hostActs = new();
        private readonly Dictionary<int, float> _uplinkLast = new();

        /// <summary>
        /// Starts negative, so it cannot equal any non-negative timestamp until it is assigned.
        /// </summary>
        private float _borrowAskedAt = -1f;
        private readonly List<(string, string)> _borrowOpts = new();

        private string _resCrewText = "";
        private string _tradeOtherName;
        private string _tradeItemText = "";
        private readonly List<GearItem> _tradeItems = new();
        private readonly List<PlayerAvatar> _tradeMates = new();
        private readonly Dictionary<string, string> _tradeText = new();
        private int _resELevel = -1;
        private string _resESpotText = "";
        private readonly Dictionary<int, float> _resETracer = new();
        private string _resEPawnTarget;
        /// <summary>
        /// The named elements place, fusePid and n let each tuple be read by name rather than as
        /// Item1 to Item3.
        /// </summary>
        private readonly List<(string place, int fusePid, int n)> _resEFuseGroups = new();
        private readonly Dictionary<int, PendingPawn> _resEPawnPending = new();
        private int _resEPawnSeq;

        private ExtractionPoint[] _rxEps = Array.Empty<ExtractionPoint>();
        private readonly HashSet<int> _rxLit = new();
        private readonly Dictionary<int, PendingSalvage> _pendingSalvage = new();
        private int _salvageSeq;

        private int _tcState;
        private int _tcLevel;
        private float _tcScale;
        /// <summary>
        /// These three int arrays start empty rather than null. Since the fields are not readonly,
        /// they can be replaced with arrays of any length.
        /// </summary>
        private int[] _tcParticipants = Array.Empty<int>();
        private int[] _tcYesBy = Array.Empty<int>();
        private int[] _tcNoBy = Array.Empty<int>();
        private float _tcHoldStart;

        private readonly List<CallOut> _callOuts = new();
        private readonly HashSet<int> _callOutSeen = new();
        private readonly Dictionary<int, float> _callOutLast = new();

        private readonly List<SynergyDef> _synActive = new();
        private readonly List<(string, Color, Color)> _synLines = new();
        private string _synSig;

        private int _cardCountedLevel;
        private float _cardKeyDownAt;
        private string _cardPrompt = "";
        private string _cardPromptKey;

        private float _ringReadyPulse;
        private int _ringTimeKey;
        private string _ringTimeText;
        private int _ringNumSize;
        private int _ringLastCharges;

        private float _summaryAt;
        private string _summarySent;
        private string _ascText = "";
        private int _ascTextFor;

        private int _attrRequestId;
        private string _attrRunKey;
        private int _attrCacheKey;
        private readonly HashSet<string> _attrActiveNow = new();
        private readonly HashSet<string> _attrActiveAfter = new();
        private readonly List<string> _attrTotalLines = new();
        private string _attrTitleNow;
        private string _attrTitleAfter;
        private readonly DetailInfo _attrDetailInfo = new();
        private int _attrDetailSig;
        private readonly List<(float y, string name)> _attrHeads = new();
        private int _attrSideKey;

        private string _sNow;
        private string _sAfter = "";
        private string _sNext;
        private readonly List<(string, string)> _sMiles = new();
        private readonly List<(string, string)> _sPairs = new();
        private readonly List<(string, string)> _sTotals = new();
        private string _sMilesSum;
        private string _sPairsSum;
        private string _sTotalsText = "";

        private int _radarKey;
        private readonly List<BossMark> _bossMarks = new();

        private string _hudTraceClass;
        /// <summary>
        /// Starts at 0 like any int field with no initializer, until a frame number is stored.
        /// </summary>
        private int _menuClosedFrame;           // frame the RPG menu last closed
        private bool _cursorVisibleBefore;
        private readonly List<(string, Color, float, float)> _toasts = new();

        /// <summary>
        /// A key can be in this HashSet only once, so adding a KeyCode that is already held makes
        /// HashSet.Add return false and changes nothing.
        /// </summary>
        private readonly HashSet<KeyCode> _held = new();
        private readonly Dictionary<KeyCode, float> _keyDownAt = new();

        private readonly List<Behaviour> _esDisabled = new();

        private float _hudTopY;
        private float _lastUiScale;
        private float _lastGrow;
        private float _builtFontMul;
        private int _builtStyle;
        private float _fontMul;
        private float _lastFontMul;
        private readonly List<(string, Color)> _hudLeft = new();
        private readonly List<(string, Color)> _hudLeftNext = new();
        private string _classBlockDiag;
        private readonly Dictionary<PassiveDef, string> _passiveHead = new();
        private int _classGroupsCount;
        private readonly Dictionary<NodeDef, string> _nodeText = new();
        private int _paletteApplied;
        private string _stripFor;
        private readonly DetailInfo _classDetail = new();
        private string _cdTitle;
        private string _cdBody = "";
        private string _cdFoot = "";
        private string _cdClass;
        private bool _classTalents;
        private readonly Dictionary<ClassDef, string> _treeThemes = new();
        private readonly List<int> _cols = new();
        private readonly Dictionary<string, string> _fitText = new();
        private readonly HudBlock _contractsBlock = new();
        private readonly HudBlock _rightBlock = new();
        private string _contractSig = "";
        private string _contractLevelKey;
        private float _contractLastHave;
        /// <summary>
        /// This one StringBuilder lives as long as the component, because the readonly field never
        /// receives a new instance. Text from a previous use stays in it unless it is cleared.
        /// </summary>
        private readonly StringBuilder _sigSb = new();
        private readonly List<(string, Color)> _teamLines = new();
        private float _rightTop;
        /// <summary>
        /// Holds four Vector3 entries, all zero at creation. The readonly field keeps this same
        /// array, so each fill overwrites the previous corners; the other four-entry corner arrays
        /// in the class behave alike.
        /// </summary>
        private readonly Vector3[] _rtCorners = new Vector3[4];
        private string _cDiagLast;
        private int _cDiagFrame;
        private string _overlapLast;
        private readonly List<string> _overlapParts = new();
        private readonly Vector3[] _hudCorners = new Vector3[4];
        private readonly HashSet<string> _padCapture = new();
        private float _controlsContentH;
        private readonly List<float> _flowW = new();
        private readonly List<Rect> _flowR = new();
        private readonly List<Rect> _cursorCover = new();
        private Rect _gameCursorUv;
        private Color _gameCursorCol;
        private string _downText = "";
        private readonly Dictionary<string, float> _dbgCustom = new();

        private int _diffHover;
        private string _diffStatus = "";
        private string _diffStatusFor;
        private int _diffStatusPending;
        private int _diffStatusCount;

        private readonly List<ElemMark> _elemMarks = new();
        private int _elemMarksFor;
        private readonly Dictionary<int, bool> _weaponLike = new();
        private string _elemHeldText = "";
        private Color _elemHeldColor;
        private int _dbgElem = 1;

        private string _gearFilter = "";
        private int _gearRarityF = -1;
        private string _gearQuery = "";
        private string _gearCompare = "";
        private string _gearCompareNext = "";
        private string _gearSel = "";
        private int _gearSig;
        private readonly List<GearItem> _gearItems = new();
        private readonly Dictionary<string, string> _gearRowText = new();
        private readonly Dictionary<string, string[]> _rowLabels = new();
        private readonly Dictionary<string, string> _inspectText = new();
        /// <summary>
        /// Both arrays take their length from StatInfo.Count when the component is constructed.
        /// That gives one zero-filled slot for each index 0 to Count-1.
        /// </summary>
        private readonly float[] _gearTotals = new float[StatInfo.Count];
        private readonly float[] _gearAfter = new float[StatInfo.Count];
        private string _gearSideText = "";
        private int _modPick;
        private float _gearRevealAt;
        private readonly DetailInfo _gearDetail = new();
        private int _gearDetailSig;
        private readonly List<string> _distinctMods = new();

        private string _guideTopic = "";
        private string _guideQuery = "";
        private readonly List<GItem> _gItems = new();
        private string _gKey;
        private string _gVisibleKey;
        private readonly Dictionary<GuideTopic, SearchDoc> _guideDocs = new();
        private readonly DetailInfo _guideDetail = new();
        private string _guideDetailFor;
        private int _guideDetailCfg;

        private int _healSampleHp;
        private float _healLastAt;

        private readonly HcData _hc = new();
        private readonly StringBuilder _hcSb = new();
        private string _hcSig;
        private float _hcShownH;
        private readonly List<Rect> _hcChipRects = new();
        private readonly List<Rect> _hcLineRects = new();
        private float _hcLayoutMul;
        /// <summary>
        /// Has five slots, each starting at 0f. The bool array below is also five long, so indexes
        /// 0 to 4 are valid in both and its slots start false.
        /// </summary>
        private readonly float[] _hcRowSince = new float[5];
        private readonly bool[] _hcRowOn = new bool[5];
        private int _hcLastLevel;
        private string _hcLastClass;
        private float _hcLeftX;
        private readonly List<CanvasRenderer> _hcRenderers = new();
        private readonly List<(string, Color)> _runChips = new();
        private string _runChipsFor;
        private readonly HashSet<char> _hudExtra = new();
        private string _hudExtraText = "";
        /// <summary>
        /// Value tuple keys compare element by element, so adding (14, FontStyle.Bold) twice stores
        /// it only once.
        /// </summary>
        private readonly HashSet<(int, FontStyle)> _hudSizes = new();
        private bool _prewarmDirty;
        private float _noPlayerSince;
        private float _hudBadSince;
        private int _diagThemeAt;
        private readonly Dictionary<string, string> _digitShape = new();
        private readonly StringBuilder _shapeSb = new();
        private readonly Dictionary<GUIStyle, float> _lineH = new();
        /// <summary>
        /// In these tuple keys, the int and string elements compare by value. The GUIStyle element
        /// compares by whatever equality GUIStyle defines.
        /// </summary>
        private readonly Dictionary<(GUIStyle, string, int), float> _textHCache = new();
        private readonly Dictionary<(GUIStyle, string), float> _textWCache = new();
        private readonly Dictionary<(GUIStyle, int, int, bool), (GUIStyle, float, int)> _fitLines = new();

        private int _marketTextSeq;
        private int _marketReportLevel = -1;
        private string _marketText = "";

        private string _hintKey;
        private string _hintLabel = "";
        private string _hintGlyph = "";
        private bool _hintPageOk;
        private string _bannerShown;

        private readonly List<ActionNotice> _nArrived = new();
        private readonly List<ActionNotice> _nClosed = new();
        private readonly List<string> _nbIds = new();
        private float _nbStart;
        private float _nlLastTop;
        private int _nbBuilt;
        private int _nbSecond;
        private string _nbTitle = "";
        private readonly List<string> _nbLines = new();
        private Color _nbColor;
        private readonly List<ActionNotice> _nbNow = new();
        private int _nlBuilt;
        private int _nlSecond;
        private int _nlContext;
        private string _nlSelBuilt;
        private readonly List<(string, Color, bool)> _nlRows = new();
        private string _nlHead = "";
        private string _nlFoot = "";
        private readonly HashSet<string> _nDismissed = new();
        private readonly HashSet<string> _nRecalled = new();
        private readonly List<string> _nlRowIds = new();
        private readonly List<(Rect, string)> _nlXRects = new();
        private float _nDismissDownAt;
        private string _nSelId = "";
        private string _noticeFocus = "";
        /// <summary>
        /// Each string key maps to a named pair, sig and text. Assigning a new tuple to an entry
        /// replaces both parts at once.
        /// </summary>
        private readonly Dictionary<string, (string sig, string text)> _waitCache = new();

        private readonly List<FocusItem> _focusItems = new();
        private readonly List<FocusItem> _focusBuilding = new();
        private readonly HashSet<int> _focusKeysThisPass = new();
        private readonly Dictionary<int, float> _scrollViewHeights = new();
        private readonly Dictionary<int, Rect> _scrollViewScreen = new();
        private NavDevice _promptDevice;
        private float _navHeldSince;
        private float _menuHoldStart;
        private readonly Dictionary<int, int> _tabFocus = new();
        /// <summary>
        /// Its length comes from TabsDebug.Length at construction, with one int per entry, all
        /// starting at 0.
        /// </summary>
        private readonly int[] _tabKeys = new int[TabsDebug.Length];
        private readonly HashSet<KeyCode> _kbPressed = new();
        private string _secondaryLabel;
        private readonly List<(string[], string)> _prompts = new();
        private float _promptStripH;

        private readonly Dictionary<string, int> _talentPending = new();
        private string _talentPendingClass;
        private readonly Dictionary<int, string> _perkPending = new();
        /// <summary>
        /// A byte key allows at most 256 distinct keys, 0 to 255. In unchecked code, casting an int
        /// such as 256 to byte gives 0, so a wrapped number would reuse an existing key.
        /// </summary>
        private readonly Dictionary<byte, InFlight> _commits = new();
        private int _commitSeq;
        /// <summary>
        /// Each value pairs a byte, the same key type as _commits, with an InFlight, stored under
        /// an int key.
        /// </summary>
        private readonly Dictionary<int, (byte, InFlight)> _lateCommits = new();

        private int _perkView;
        private int _perkRarityF = -1;
        private int _perkTagF;
        private string _perkQuery = "";
        private string _banishArmed = "";
        private readonly List<PerkDef> _ownedList = new();
        private readonly List<PerkDef> _allList = new();
        /// <summary>
        /// These are value tuples of five and seven elements. Two keys are equal only when every
        /// element matches, so (1,2,3,4,5) differs from (1,2,3,4,6).
        /// </summary>
        private (int, int, int, int, int) _ownedKey;
        private (int, int, int, int, int, int, string) _allKey;
        private readonly Dictionary<string, string> _perkSummary = new();

        /// <summary>
        /// The pool is built by CreatePool() in the field initializer, so it exists before Awake or
        /// any other Unity message reaches the component.
        /// </summary>
        private readonly Popup[] _popups = CreatePool();
        private readonly List<Popup> _drawOrder = new();
        private float _blockedTopPx;
        private readonly List<CanvasRenderer> _canvasRenderers = new();
        private readonly Vector3[] _corners = new Vector3[4];

        private string _classQuery = "";
        private int _searchEndFrame;
        private string _visibleKey;
        private readonly Dictionary<string, string> _classSummary = new();
        private readonly Dictionary<string, string> _synLineCache = new();
        private readonly Dictionary<(NodeDef, int), string> _nodeValueText = new();
        private float _tabSwitchedAt;
        /// <summary>
        /// List keeps insertion order, so the most recently added (UndoKind, string) entry sits at
        /// index Count-1, and an empty list has none.
        /// </summary>
        private readonly List<(UndoKind, string)> _undo = new();

        private readonly HashSet<string> _seenGear = new();
        private readonly HashSet<string> _newThisView = new();
        private int _seenContractLevel;
        private string _seenRunKey;
        private int _seenBoardLevel;

        private string _resSel = "";
        private readonly Dictionary<string, float> _haggled = new();
        private int _haggleLevel;
        private float _ascReviveAt;
        private int _resLevelFor;
        private string _resScrolledTo;
        private readonly Dictionary<string, List<ResearchDef>> _resCols = new();
        private readonly DetailInfo _resDetail = new();
        private int _resDetailSig;

        private readonly Dictionary<string, Color> _readableClass = new();
        private readonly List<RosterLine> _rosterLines = new();
        private readonly List<string> _rosterSyn = new();
        private string _rosterHeader = "";
        private int _rosterFor;
        private float _rosterX;
        private readonly List<Rect> _vanillaRects = new();
        private readonly Vector3[] _rosterCorners = new Vector3[4];
        private readonly Dictionary<int, Plate> _plates = new();
        private readonly List<TeamLine> _teamPanelLines = new();
        private int _teamFor;
        private string _specFor;
        private string _specLine;
        private readonly List<(string, Color)> _eliteLines = new();

        // ---- Relics ----
        private int _heldUpgradeId;
        private readonly List<(string, Color)> _heldUpgradeLines = new();

        private readonly Dictionary<string, int> _attrPending = new();  // attr token → last sent level
        private readonly Dictionary<string, string> _attrDetail = new();

        private readonly Dictionary<string, string> _perkFx = new();
        private string _svcTarget = "";
        private int _svcLine;
        private float _shopContentH;
        private readonly List<(string, Color)> _hudRight = new();

        private int _announcedFor = -1;
        private string _depthHud;
        private int _depthHudFor;
        private int _rsNoteSeq;
        private readonly HashSet<int> _rsAsked = new();
        private readonly Dictionary<string, string> _boonLines = new();
        private string _boonsText = "", _crewText = "";
        private int _crewTextFor;
        private string _rsHud = "", _rsBanner = "";
        private int _rsHudFor, _rsBannerFor;
        private string _boonsHud;
        private int _boonsHudFor;

        // # Run summary
        private readonly List<string> _recapRecords = new();
        private string _recapText = "";
        private string _historyText = "";
        private string _recordsText = "";
        private int _historyFor;
        private string _runDetailsFor;
        private string _runDetails;
        private string _runSnap = "";
        private int _runSnapLevel;
        /// <summary>
        /// Starts at -1f, like the other unset times in the class, so it differs from any
        /// non-negative time.
        /// </summary>
        private float _runCardStart = -1f;
        private string _runCardText = "";

        private readonly List<PoolItem> _scanPool = new();
        private PhysGrabCart[] _carts = Array.Empty<PhysGrabCart>();
        /// <summary>
        /// Unlike most collections here, these two sets are not readonly, so the fields themselves
        /// can be reassigned and not just their contents.
        /// </summary>
        private HashSet<int> _inCarts = new();
        private HashSet<int> _inCartsNext = new();
        private readonly List<int> _shareIds = new();
        private readonly List<Tracked> _tracked = new();
        private readonly List<Rect> _keepClear = new();

        private string _sbShown = "";
        private string _sbFor;
        private string _sbPlaceholder;
        private readonly List<string> _ctlCats = new();
        private readonly List<string> _ctlCatsShown = new();
        private string _ctlCurName;
        private string _setPickLabel = "";
        private string _setPickCat;
        private string _setPickExtra = "";
        private string _setPickRaw;
        private string _setPickBound;
        private readonly DetailInfo _setDetail = new();
        private int _setDetailSig;
        private readonly Dictionary<ConfigEntryBase, string> _setSummary = new();
        private readonly Dictionary<string, string> _niceLabel = new();

        private float _shopResH;
        private int _shopSel;
        private int _shopHover;
        private int _shopHoverShown;
        private readonly DetailInfo _shopDetail = new();
        private int _shopDetailSig;
        private string _shopVote = "";
        private int _routeSeenFor;
        private readonly List<VoteRow> _voteRows = new();
        private string _effectsSig;
        private readonly List<(string, GUIStyle, float)> _effectsLines = new();

        /// <summary>
        /// A Dictionary does not promise any enumeration order, while the Mate list below keeps
        /// whatever order items were added in.
        /// </summary>
        private readonly Dictionary<int, Mate> _mates = new();
        private readonly List<Mate> _mateOrder = new();
        private float _matesAt;
        private readonly List<string> _triageDiag = new();
        private int _moreN;
        private string _moreText = "";

        private int _hoverId;
        private int _hoverIdThisFrame;
        private readonly Dictionary<string, string> _shadowText = new();
        private readonly Dictionary<(GUIStyle, int), GUIStyle> _sizedStyles = new();
        private readonly Dictionary<(GUIStyle, string, int, int), GUIStyle> _fitCache = new();
        private readonly GUIContent _measure = new();
        /// <summary>
        /// Keyed by a (Color, bool) pair, so the same color with a different flag is a separate
        /// entry.
        /// </summary>
        private readonly Dictionary<(Color, bool), Color> _readable = new();
        private int _readableVersion;
        private readonly Dictionary<string, string> _sizeTagCache = new();
        private int _tagVersion;
        private float _confirmAt;
        private float _detailChangedAt;

        /// <summary>
        /// Starts at -1, one before index 0, so a single increment brings it to 0.
        /// </summary>
        private int _lcStep = -1;
        private string _lcSize;
        private string _lcTab;
        private readonly List<string> _lcIssues = new();
        private readonly HashSet<string> _lcSeen = new();
        private readonly Dictionary<string, int> _lcByKind = new();
        private string _lcRegion = "";
        private readonly List<Rect> _lcScrolls = new();
        private readonly Dictionary<string, Rect> _lcRegions = new();

        /// <summary>
        /// Its length comes from NavGroups.Length at construction, with one zero-filled int per
        /// entry.
        /// </summary>
        private readonly int[] _navLastSub = new int[NavGroups.Length];
        private readonly List<int> _navSubs = new();
        private int _ctxSig;
        private string _ctxClass = "";
        private string _ctxLevel = "";
        private string _ctxXp = "";
        private Color _ctxClassCol;
        private readonly List<(string, string)> _ctxItems = new();
        private string _detailScrollKey;
        private readonly DetailInfo _tabDetail = new();
        private readonly DetailInfo _tabEmpty = new();
        private string _tabDetailTab;
        private string _tabDetailId;
        private readonly List<UiAction> _barActs = new();
        private readonly List<UiAction> _barPool = new();
        private string _barNote = "";
        private string _numEditText = "";
        /// <summary>
        /// Both edit strings start as "" rather than null, so string operations on them are valid
        /// from the start.
        /// </summary>
        private string _numEditShown = "";
        private string _voteSel = "";
        /// <summary>
        /// Starts at 0f like every float field without an initializer.
        /// </summary>
        private float _voteContentH;
    }
}
