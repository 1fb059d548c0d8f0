/*
 * Tracks and shows each ability's remaining uses per level for the quartermaster and gambler
 * classes. OnAbilityState takes a pipe-separated status message and stores the supply and bet
 * counters along with the level index they belong to. LimitsKnown compares that stored index with
 * the current level, so values from a previous level are ignored until a new message arrives.
 * AbilityLimitText then picks the stored counters or the configured defaults to build the heads-up
 * display suffix, and ResupplyAllowedLocally uses the same counters to refuse a resupply before
 * anything is sent. The many other fields hold per-instance state for the rest of this partial
 * MonoBehaviour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Total resupply charges for the level, read from field 1 of the state message. It is the
    /// denominator of the quartermaster display text, but only while LimitsKnown holds.
    /// </summary>
    private int _supplyCharges;

    /// <summary>
    /// Total bet uses for the level, read from field 4 of the state message. It is the gambler
    /// denominator, but only while LimitsKnown holds.
    /// </summary>
    private int _betUses;

    private ChargeState _ccState;

    private float _ccNextScan;

    private float _ccGunLife;

    private bool _ccWaitRelease;

    private float _ccCartsAt;

    private static MethodInfo _keyStringM;

    private static FieldInfo _imField;

    private static bool _keyStringLooked;

    private float _ccKeyAt;

    private float _classStatsSendAt;

    private float _nextGripCheck;

    private float _pendingHealthPct;

    private float _pendingHealthAt;

    private float _inspire;

    private float _nextInspireSend;

    private float _nextNearCheck;

    private bool _talking;

    private bool _monsterNear;

    private float _pactEnd;

    private float _pactDrain;

    private float _drainAcc;

    private float _lastBloodWeapon;

    private float _nextCartLook;

    /// <summary>
    /// Strongest inspire speed and grip from allies' auras. It is recomputed every 0.5 s but
    /// re-added to _stats on every tick.
    /// </summary>
    private (float speed, float grip) _inspireFromAllies;

    private float _nextAudienceCheck;

    private bool _audience;

    private bool _whisperTalk;

    private float _nextVoiceDraw;

    private bool _inspireWasFull;

    private float _rallyRefund;

    private int _copySlot;

    private float _copyTimer;

    private float _nextCopyLook;

    private bool _freshUsed;

    private float _gambleCheckAt;

    private float _bloodAcc;

    private bool _inActive;

    private bool _refundAfterUse;

    private float _windReadyAt;

    private KeyCode _queuedClassKey;

    private int _headLinesSig;

    private Pull _pull;

    private int _hookChain;

    private const float WallStandoff = 0.45f;

    private const float CeilingDrop = 2.05f;

    private const float MantleReach = 1.5f;

    private EnemyHealth _provokeDbgTarget;

    private float _provokeDbgUntil;

    private int _padCount;

    private int _padSlots;

    private float _padValue;

    private float _routeUntil;

    private Vector3 _padPos;

    private float _padUntil;

    private float _nextWalkAway;

    private bool _fightNear;

    private int _heldSizeFor;

    private bool _heldSmall;

    private HookAim _hookAim;

    private float _hookAimDist;

    private float _nextHookAim;

    private bool _reachTarget;

    private float _rummageStart;

    private float _rummageEnd;

    private float _rummageCount;

    private Vector3 _rummagePos;

    private float _nextThrow;

    private bool _voiceThrown;

    private float _nextThreat;

    private float _thickSkinUntil;

    private float _patchUpUntil;

    private float _patchUpPct;

    private float _secondBreathUntil;

    private float _firmUntil;

    private float _rhythmAt;

    private float _nextAttrTick;

    private float _airVy;

    private HashSet<string> _attrKnownActive;

    private bool _classWindowOpen;

    private bool _classPickDropped;

    private bool _classlessToldThisLevel;

    private float _nextClassWindowCheck;

    private float _ctNextTick;

    private Vector3 _ctLastPos;

    private bool _ctHavePos;

    private float _ctJugAcc;

    private bool _ctInEv;

    private const int CtEvBurstLimit = 64;

    private static bool _curseNoJump;

    private static bool _curseNoCrouch;

    internal static bool CurseInputBypass;

    private int _hungerStacks;

    private float _noGrabUntil;

    private float _riftReadyAt;

    private float _curseHurtAcc;

    private float _nextCurseSlow;

    private float _lastThorns;

    private bool _curseHolding;

    private bool _noGrabToast;

    private bool _selfHurt;

    private bool _fallHandled;

    private RunSave _deathSavesTagged;

    private float _nextHoldCheck;

    private float _nextVigil;

    private float _airImpulseVy;

    private float _prevVy;

    private bool _holdingValuable;

    private bool _gearWasSprinting;

    private bool _featherFree;

    /// <summary>
    /// As a public const, the value 3 is copied into any referencing code at compile time, so any
    /// change needs those callers rebuilt as well.
    /// </summary>
    public const int LoadoutCount = 3;

    private bool _ljJoining;

    private float _ljSince;

    private float _ljNextAsk;

    private int _ljAsks;

    private bool _ljToldSlow;

    private float _ljWatchUntil;

    private float _ljWatchStart;

    private float _ljWatchNext;

    private float _ljSpawnAskAt;

    private int _ljSpawnAsks;

    private bool _ljSawSpawn;

    private bool _ljToldBlock;

    private bool _ljToldSettings;

    private bool _ljToldData;

    private bool _ljToldSnap;

    private int _perkRevealKey;

    private int _encoreCount;

    private float _nextPerkTick;

    private float _sprintSampled;

    private bool _teamNear;

    private float _levelStartTime;

    private float _nextCombatSend;

    private float _settingsDirtyAt;

    private int _extractionsThisLevel;

    private PlayerHealth _hpFilledFor;

    /// <summary>
    /// A static field, so one value is shared by every live RpgRuntime instance, not kept per
    /// instance.
    /// </summary>
    internal static bool KillHit;

    private float _cooldownEnd;

    private float _buffEnd;

    private float _buffTotal;

    private float _hotEnd;

    private float _hotPerSecond;

    private float _hotAcc;

    private float _scanEnd;

    private float _scanRadius;

    private int _scanCount;

    private float _invulnUntil;

    private float _regenAcc;

    private float _nextAuraPulse;

    private float _teamXpDedupeUntil;

    private Net.TeamXp _lastTeamXp;

    private float _nextSense;

    private int _senseCount;

    private float _senseNearest;

    private float _askSince;

    private float _askNext;

    private RunSave _gotData;

    private bool _reloadFromHost;

    private float _bulwarkReadyAt;

    private bool _specialistPending;

    private int _lastCharged;

    /// <summary>
    /// Public consts like this one and MaxGrabBonus are baked into callers at compile time, in the
    /// same way as LoadoutCount.
    /// </summary>
    public const float ActiveCapExtra = 25f;

    public const float MaxGrabBonus = 150f;

    private float _nextPerkReport;

    private bool _shopRotatedScene;

    private float _nextShopTick;

    private float _nextCartBuy;

    private float _vendorLineAt;

    private bool _purchaseFocusCancel;

    private Action _purchaseAction;

    private int _momentum;

    private int _frenzy;

    private float _momentumNext;

    private float _lastSprint;

    private float _frenzyEnd;

    private float _shadowstepEnd;

    private float _scar;

    private bool _wasSprinting;

    private float _lastDynWeapon;

    private bool _auraSentNonZero;

    private float _nextAuraLook;

    private float _guardedBy;

    private float _linkRegen;

    private float _guardPct;

    private const float FrenzySeconds = 15f;

    private const float ShadowstepSeconds = 3f;

    private float _rallyEnd;

    private float _saveHealAt;

    private int _saveHeal;

    private float _stDiagAt;

    private float _stDiagStartT;

    private float _stDiagFrames;

    private float _vuUntil;

    private float _vuNext;

    private float _vuStart;

    private int _vuSceneSerial;

    private bool _vuSnap;

    private static Type _menuManagerType;

    private static Type _inputManagerType;

    private static Type _chatManagerType;

    private static FieldInfo _mmInst;

    private static FieldInfo _mmState;

    private static FieldInfo _mmPage;

    private static FieldInfo _mmText;

    private static FieldInfo _pageIndex;

    private static FieldInfo _imInst;

    private static FieldInfo _imActions;

    private static FieldInfo _imMove;

    private static FieldInfo _imExcept;

    private static FieldInfo _imInclude;

    private static FieldInfo _chatInst;

    private static FieldInfo _chatActive;

    private static FieldInfo _chatState;

    private static FieldInfo _gdEsc;

    private static FieldInfo _gdDisable;

    private static FieldInfo _gdDisableTimer;

    private static FieldInfo _pcInput;

    private static PropertyInfo _actPlayer;

    private static PropertyInfo _actUi;

    private static MethodInfo _closeAll;

    private static MethodInfo _toPlayer;

    private static bool _vuResolved;

    private float _bannerUntil;

    private float _migrateTickAt;

    private float _nextPartCheck;

    private int _craftLine;

    private Recipe? _craftPick;

    private Vector2 _hostScroll;

    private bool _presetsOpen;

    private Vector2 _presetScroll;

    private PresetEdit _presetEdit;

    private bool _presetTyping;

    private bool _presetCaps;

    private bool _presetApplied;

    private bool _presetNoteGood;

    private float _presetNoteUntil;

    private float _nextSettingsAsk;

    private bool _settingsTimeoutSaid;

    private float _hostHeadH;

    private const int HostChipTiming = 28;

    private int _hostChips;

    private bool _hsActive;

    private bool _hsWasActive;

    private bool _hsDirty;

    private Vector2 _hostScrollSaved;

    private object _hsQueryFor;

    private object _hsListFor;

    private int _hsFound;

    private bool _stApplied;

    private bool _stLocked;

    private bool _stNote;

    private bool _stOpen;

    private bool _presetFieldTyping;

    private bool _presetFocusPending;

    /// <summary>
    /// Holds the 26 uppercase letters followed by the ten digits, 36 characters in all, so a valid
    /// index into it runs from 0 to 35.
    /// </summary>
    private const string PresetLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// The text sits inside a Unity rich-text color tag, so a style drawn without rich text would
    /// show the tag literally.
    /// </summary>
    private const string PresetNamerHint = "<color=#9a9ca0>Keyboard: type the name, Enter saves, Esc cancels (click the box to stop typing). Controller / WASD: pick the letters below.</color>";

    private const int ScrollHost = 10;

    private const int ScrollPresets = 25;

    private float _crewNextTick;

    private float _uplinkNext;

    private bool _borrowOpen;

    private bool _borrowGot;

    private ResearchCrew.State _resCrewFor;

    private int _tradeId;

    private byte _tradeState;

    private float _tradeUntil;

    private int _tradeMate;

    private int _tradeItem;

    private const float TradeSeconds = 60f;

    private static GearTrade _trade;

    private static int _tradeSeq;

    private RunSave _resEEconFor;

    private float _resEFast;

    private float _resEHalf;

    private float _resESlow;

    private float _resESpot;

    private bool _resESmoke;

    private bool _resEDecoy;

    private bool _resEFlash;

    private bool _resESecondWind;

    private bool _resEWasSprint;

    private float _resEStill;

    private float _resESprint;

    private float _resEHastyAt;

    private float _resESurgeAt;

    private float _resEStaticAt;

    private float _resECapAt;

    private float _resEMedicAt;

    private Vector3 _resELastPos;

    private PhysGrabObject _resEHeld;

    private float _resEFuseAt;

    private float _rxNextMarks;

    private float _rxNextLook;

    private float _rxVaultSent;

    private float _rxVaultHold;

    private float _rxLevelAt;

    private float _rxNextEps;

    private int _rxDimKey;

    private int _rxDroneKey;

    private ValuableObject _rxVault;

    private GearItem _salvageAsk;

    private List<GearItem> _salvageAskBulk;

    private TeamContractDef _tcDef;

    private int _tcTarget;

    private int _tcYes;

    private int _tcVotes;

    private float _tcHaul;

    private float _tcNeed;

    private float _tcVoteEnd;

    private bool _tcBoardVote;

    private bool _tcVoted;

    private bool _tcRewarded;

    private int _notTodaySaves;

    private bool _notTodayUsed;

    private int _callOutsThisDeath;

    private float _nextCallOut;

    private float _synNext;

    private List<TeamPlay.Entry> _card;

    private List<TeamPlay.Entry> _cardWaiting;

    private float _cardWaitingSecs;

    private float _cardUntil;

    private float _cardShownAt;

    private float _cardSecs;

    private bool _cardPaused;

    private const int ArcSteps = 72;

    private const int RingTexSize = 96;

    /// <summary>
    /// The inner radius is smaller than the outer one, 0.36 against 0.5, a ratio of 0.72, so the
    /// space between them forms a band.
    /// </summary>
    private const float RingOuter = 0.5f;

    private const float RingInner = 0.36f;

    private static Texture2D _discTex;

    private static Texture2D _glowTex;

    private GUIStyle _ringNum;

    private bool _ringWasReady;

    private int _accountPage;

    private int _unlockFilter;

    private Vector2 _accountScroll;

    private const int ScrollAccount = 11;

    private int _summaryPlayers;

    private Vector2 _ascScroll;

    private const int ScrollAscension = 28;

    private Dictionary<string, int> _attrInFlight;

    private float _attrSentAt;

    private bool _attrLateOk;

    private bool _attrRetried;

    private bool _dialogOpen;

    private bool _inDialog;

    private bool _dialogFocusSet;

    private Action _dialogAfter;

    private int _dialogReturnFocus;

    private Vector2 _attrSideScroll;

    private const int ScrollAttrSide = 13;

    private Texture2D _radarTex;

    private Rect _radarRect;

    private float _bossScanAt;

    private float _bossHpAt;

    private float _bossRingAt;

    private bool _hudForce;

    private bool _menuOpen;

    private Texture2D _cursorTex;

    private CursorLockMode _cursorLockBefore;

    private ClassDef _viewClass;

    private Vector2 _classScroll;

    private Vector2 _treeScroll;

    private bool _abilityKeyQueued;

    private bool _stylesReady;

    private GUIStyle _title;

    private GUIStyle _h2;

    private GUIStyle _body;

    private GUIStyle _small;

    private GUIStyle _btn;

    private GUIStyle _tabStyle;

    private GUIStyle _smallRight;

    private GUIStyle _hud;

    private GUIStyle _toast;

    private GUIStyle _promptStyle;

    private GUIStyle _smallLine;

    private GUIStyle _smallCenter;

    private GUIStyle _bodyB;

    private GUIStyle _bodyCenterB;

    private GUIStyle _h2Center;

    private Texture2D _texPanel;

    private Texture2D _texDim;

    private Texture2D _texNode;

    private Texture2D _texNodeOn;

    private Texture2D _texNodeLocked;

    private Texture2D _texBar;

    private Texture2D _texBarBg;

    /// <summary>
    /// Together with VH this gives 1600 by 900, a 16:9 ratio.
    /// </summary>
    private const float VW = 1600f;

    private const float VH = 900f;

    private bool _toldChatBlocks;

    private static Type _esType;

    private static bool _esLooked;

    private float _esNextScan;

    private static FieldInfo _mbHovering;

    private static MethodInfo _mbHoverEnd;

    private static PropertyInfo _mehHovering;

    private float _menuOpenedAt;

    private Rect _menuWin;

    private bool _lastFit;

    public const float MinTextPx = 14f;

    private const float SmallestFont = 15f;

    private float _nextHudBuild;

    private bool _hudRebuild;

    private int _classBlockRebuilds;

    private List<(string, List<ClassDef>)> _classGroups;

    private bool _contrastChecked;

    private float _contentBottom;

    private LeftLayout _leftLayout;

    private ClassTip _stripTip;

    private const float TreeMinW = 180f;

    private bool _classViewSet;

    private bool _prestigeTab;

    private TreeLayout _treeLayout;

    private bool _treeLayoutActive;

    private ClassTip _tip;

    private int _cxFilter;

    private bool _cxSort;

    /// <summary>
    /// Static, so the count is shared across all RpgRuntime instances, not stored per instance.
    /// </summary>
    private static int _instances;

    private float _contractNextCheck;

    private float _contractsAlpha;

    private float _teamLinesNext;

    private const float RightTopMin = 44f;

    private float _rightTopNext;

    private float _rightHighAt;

    private int _cDiagDraws;

    private int _cDiagFontAt;

    private float _cDiagNextScan;

    private float _cDiagNextInstances;

    private Rect _cDiagPanelScreen;

    private Vector2 _ctScroll;

    private Vector2 _ctScrollMid;

    private const int ScrollCtBoard = 18;

    private const int ScrollCtActive = 19;

    private const int ScrollCtModules = 23;

    /// <summary>
    /// The Ctk constants run 0 to 7 without gaps, each a distinct integer key.
    /// </summary>
    private const int CtkOffer = 0;

    private const int CtkActive = 1;

    private const int CtkNext = 2;

    private const int CtkTeam = 3;

    private const int CtkChain = 4;

    private const int CtkGiver = 5;

    private const int CtkCrew = 6;

    private const int CtkHistory = 7;

    private bool _ctPinSeen;

    private Rebind _rebind;

    private float _rebindStarted;

    private bool _padCaptureArmed;

    private Vector2 _controlsScroll;

    private bool _cursorCoverOn;

    private float _nextCursorLook;

    private GameObject _gameCursorMesh;

    private Texture _gameCursorTex;

    private bool _gameCursorLooked;

    private Texture2D _arrowTex;

    private static FieldInfo _mcInst;

    private static FieldInfo _mcMesh;

    private float _downCheckAt;

    private bool _down;

    private float _downNext;

    private List<string> _treeCheck;

    private int _debugPage;

    private int _dbgClass;

    private int _dbgStat;

    /// <summary>
    /// Like the client variant below, this is wrapped in a rich-text color tag and needs rich text
    /// enabled to show as intended.
    /// </summary>
    private const string DiffTimingHost = "<color=#9a9ca0>Loads as pending changes (press Apply). In a run: XP rates and monsters change from the next level, point and perk gains from the next run. The payout tier and run modifiers stack on top.</color>";

    private const string DiffTimingClient = "<color=#9a9ca0>Set by the host. In a run, XP rates and monsters change from the next level, point and perk gains from the next run.</color>";

    private float _nextElemGlow;

    private float _nextElemPuff;

    private float _elemHeldNext;

    private int _gearKindF;

    private int _gearSort;

    private int _craftModChoice;

    private int _gearNewCount;

    private Vector2 _gearInspectScroll;

    private Vector2 _gearSideScroll;

    private const int ScrollGearInspect = 14;

    private const int ScrollGearSide = 15;

    private const int ScrollGuideCats = 9;

    private Vector2 _helpScroll;

    private Vector2 _guideCatScroll;

    private int _guideRole;

    private bool _guideWalk;

    private int _guideStep;

    private static int _cfgVersion;

    private static bool _cfgHooked;

    private float _gTotalH;

    private float _gNextStats;

    private List<GuideTopic> _gVisible;

    private Dictionary<string, ConfigEntryBase> _cfgCache;

    private int _healCount;

    private float _healNextSample;

    private float _healGlow;

    private Rect _healthUiRect;

    private float _nextHealthUiLook;

    private Component _healthUi;

    private float _hcW;

    private float _hcH;

    private Rect _hcChipsR;

    private Rect _hcIdR;

    private Rect _hcXpR;

    private Rect _hcAbR;

    private Rect _hcLinesR;

    private bool _hcLayoutCompact;

    private float _hcLevelFlashUntil;

    private float _hcLift;

    private float _hcNextAvoid;

    private float _hcLiftHighAt;

    private bool _hcEmpty;

    private Rect _hcKeysR;

    private bool _hpForLayout;

    /// <summary>
    /// Holds printable ASCII from space through tilde, followed by a few typographic symbols such
    /// as the bullet, arrow, star, dashes and curly quotes.
    /// </summary>
    private const string HudChars = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~·•→★×–—…‘’“”";

    private bool _inHud;

    private bool _fontHooked;

    private bool _hudHadClass;

    private Font _prewarmedFont;

    private int _diagFontRebuilds;

    private int _diagHides;

    private int _diagHolds;

    private int _diagReloads;

    private float _diagNext;

    private const float PadIn = 12f;

    private const float GapLine = 4f;

    private const float GapItem = 8f;

    private const float GapSection = 16f;

    private int _layoutVersion;

    private GUIStyle _smallCenterWrap;

    private GUIStyle _smallCenterWrapFrom;

    private const int ScrollMarket = 27;

    private Vector2 _marketScroll;

    private bool _hintDot;

    private int _hintCount;

    private float _hintW;

    private float _nextHintDotCheck;

    private float _nextHintPageCheck;

    private float _bannerW;

    private float _bannerH;

    private float _bannerMul;

    private static bool _transitioning;

    private static bool _sceneLoadedSinceTransition;

    private bool _discardedNotice;

    private bool _blockedNoticeShown;

    private float _nTickAt;

    private bool _nRegistered;

    private int _nContext;

    private bool _nbFinal;

    private bool _nlShown;

    private float _nlWidth;

    /// <summary>
    /// The leading U+0001 is a non-printing character, which keeps this id apart from any readable
    /// row text.
    /// </summary>
    private const string MinorRowId = "\u0001minor";

    private bool _nDismissAllDone;

    private float _noticeFocusAt;

    private float _tabRowBottom;

    private int _focusKey;

    private bool _padMode;

    private NavDevice _device;

    private bool _padActivate;

    private int _currentScrollId;

    private float _navRepeatAt;

    private Vector2 _lastMouse;

    private bool _menuHoldFired;

    private int _lastHoverKey;

    private Rect _lastFocusScreen;

    private bool _hasLastFocus;

    private bool _kbShift;

    private int _adjustKey;

    private Action _adjDec;

    private Action _adjInc;

    private Action _adjConfirm;

    private int _secondaryKey;

    private Action _secondaryAction;

    /// <summary>
    /// Every Scroll constant in the class is a distinct integer id: 1 to 19, 23 to 30, 40 and 41. A
    /// new id must pick an unused value to stay distinct.
    /// </summary>
    private const int ScrollClasses = 1;

    private const int ScrollTree = 2;

    private const int ScrollGear = 3;

    private const int ScrollPerks = 4;

    private const int ScrollControls = 5;

    private const int ScrollShop = 6;

    private const int ScrollAttributes = 7;

    private const int ScrollHelp = 8;

    private const float PromptGap = 22f;

    private const float PromptGapTight = 10f;

    private const float PromptPad = 22f;

    private HostChecks _hostChecks;

    private ClassDef _playAsTarget;

    private DialogKind _dialogKind;

    private int _perkSort;

    private int _perkOwnF;

    private Vector2 _perkSideScroll;

    private float _banishArmedUntil;

    private const int ScrollPerkSide = 12;

    private const string SilhouetteText = "<color=#9a9ca0>Not discovered yet. A Legendary perk shows here once it has been offered to you.</color>";

    private const int PoolSize = 8;

    private long _popupSeq;

    private float _xpPulseUntil;

    private float _nextBlockScan;

    private int _roleFilter;

    private bool _searching;

    private KeyCode _searchEnd;

    private List<(string, List<ClassDef>)> _visibleGroups;

    private ClassDef _comparePick;

    private ClassDef _compareA;

    private ClassDef _compareB;

    private bool _tabMemoryRestored;

    private float _nextResearchTick;

    private float _nextScannerPing;

    private float _nextWinchLook;

    private float _winchSentAt;

    private PhysGrabCart _winchCart;

    private float _resLevelData;

    private ResLayout _resL;

    private Vector2 _resScroll;

    private const int ScrollResearch = 29;

    private float _rosterMul;

    private Rect _rosterSelfRect;

    private float _nextRosterAvoid;

    private const float TopRightX = 0.6f;

    private const float TopRightY = 0.3f;

    private float _nextSafeScan;

    private TeamSort _teamSort;

    private int _tab;

    private Vector2 _gearScroll;

    private Vector2 _perkScroll;

    private float _nextEliteHud;

    private float _heldUpgradeRefresh;

    private Vector2 _attrScroll;

    private AttributeDef _attrFocus;

    private Vector2 _shopScroll;

    private int _repoElites;

    private int _savesThisLevel;

    private int _debtDeaths;

    private bool _bossAlive;

    private bool _alone;

    private float _depthTickAt;

    private bool _behind;

    private bool _loneWolf;

    private float _runTickAt;

    private float _rsAskedAt;

    private const int ScrollBoons = 26;

    private Vector2 _boonsScroll;

    private RunShape.State _boonsTextFor;

    private RunShape.Recap _recap;

    private bool _wasInTruck;

    private int _scanWant;

    private float _scanTill;

    private float _cartCheckAt;

    private float _cartListAt;

    private bool _scanSharing;

    private Material _outlineMat;

    private MaterialPropertyBlock _outlineMpb;

    private Texture2D _texTri;

    private Texture2D _texDiamond;

    private float _scanHudAt;

    private bool _scanCopied;

    private Rect _contractsRect;

    private Rect _rightRect;

    private GUIStyle _scanStyle;

    private GUIStyle _scanStyleFrom;

    private bool _osk;

    private bool _oskFocusPending;

    private bool _searchFocusReq;

    private int _searchBoxKey;

    private bool _sbTyping;

    private Texture2D _texSearch;

    private int _ctlCat;

    private bool _ctlOn;

    private Action _ctlReset;

    private ConfigEntryBase _setPickEntry;

    private Dictionary<string, ConfigEntryBase> _setByLabel;

    private bool _setRowsMode;

    private Vector2 _shopResScroll;

    private const int ScrollShopResearch = 30;

    private int _shopSection;

    private Vector2 _shopGridScroll;

    private Vector2 _shopInspectScroll;

    private const int ScrollShopGrid = 16;

    private const int ScrollShopInspect = 17;

    private DetailInfo _shopShown;

    private int _shopSecFirst;

    private int _effectsSplit;

    private float _effectsLeftH;

    private float _effectsRightH;

    private bool _effectsTwoCols;

    private Vector2 _effectsScroll;

    private const int ScrollEffects = 24;

    private float _effectsH;

    private int _statsVersion;

    private float _mateAvatarsAt;

    private bool _mateOrderDirty;

    private Rect _triageRect;

    private float _triageDiagAt;

    private bool _triageDiagOn;

    private Font _font;

    private Texture2D _texWhite;

    private Texture2D _texAccent;

    private bool _onFill;

    private static MethodInfo _clickMethod;

    private static MethodInfo _hoverMethod;

    private static bool _soundLookupDone;

    private static FieldInfo _mmInstance;

    private const float ConfirmPopTime = 0.7f;

    private const float DetailFadeTime = 0.12f;

    private const int IconN = 40;

    private const float S1 = 4f;

    private const float S2 = 8f;

    private const float S3 = 16f;

    private const float S4 = 24f;

    private GUIStyle _metaB;

    private GUIStyle _h2Wrap;

    private GUIStyle _h2WrapFrom;

    private static Texture2D[] _statusTex;

    private const int ShapeN = 48;

    private static bool _probeOn;

    private static int _probeW;

    private static int _probeH;

    private float _lcScale;

    private int _lcTexts;

    private Rect _lcRegionScreen;

    private const float NavMainH = 50f;

    private static Texture2D[] _navTex;

    private Rect _rTabs;

    private Rect _rCtx;

    private Rect _rMain;

    private Rect _rContent;

    private Rect _rDetail;

    private Rect _rActions;

    private bool _tplOn;

    private float _ctxXpFrac;

    private int _ctxNeed;

    private DetailInfo _detailShown;

    private Vector2 _detailScroll;

    private const int ScrollDetail = 40;

    private int _tabDetailVer;

    private int _barUsed;

    private const float RepeatFirst = 0.35f;

    private int _holdKey;

    private float _holdSince;

    private float _holdNext;

    private bool _holdSeen;

    private int _numEditKey;

    private bool _numEditFresh;

    private Action<double> _numCommit;

    private Vector2 _voteScroll;

    private const int ScrollVotes = 41;

    private int _vOptUsed;

    private bool _vtPinSeen;

    /// <summary>
    /// The Vk constants run 0 to 2 without gaps.
    /// </summary>
    private const int VkCard = 0;

    private const int VkOpt = 1;

    private const int VkResult = 2;

    /// <summary>
    /// True only when the last state message was for the current level. For example, if limits
    /// arrived for level index 3 and the run is now at index 4, this is false, and the display
    /// falls back to the configured defaults until a message for index 4 is received.
    /// </summary>
    private bool LimitsKnown => _limitsLevel == RunInfo.LevelIndex;

    /// <summary>
    /// Expects six pipe-separated integers in this order: supply left, supply charges, supply
    /// price, bets left, bet uses and level index. For example, "1|3|250|2|3|4" stores 1 of 3
    /// charges left at price 250, 2 of 3 bets left, for level index 4.
    /// </summary>
    private void OnAbilityState(string text)
    {
        string[] parts = text.Split('|');
        // A message with fewer than six fields is dropped whole, so every stored counter keeps its
        // previous value. Fields beyond the sixth are ignored.
        if (parts.Length < 6)
        {
            return;
        }

        // Each TryParse writes straight into its field, and a field that fails to parse becomes 0.
        // A bad level field would therefore set the level to 0, making LimitsKnown true only at
        // level index 0.
        int.TryParse(parts[0], out _supplyLeft);
        int.TryParse(parts[1], out _supplyCharges);
        int.TryParse(parts[2], out _supplyPrice);
        int.TryParse(parts[3], out _betLeft);
        int.TryParse(parts[4], out _betUses);
        int.TryParse(parts[5], out _limitsLevel);
        // Zeroing the next-build time puts it in the past, so a time-gated HUD rebuild runs at its
        // next check and the new counts appear without waiting out the usual interval.
        _nextHudBuild = 0f;
    }

    /// <summary>
    /// Only the bet marks and the cart state string are reset. The supply and bet counters and the
    /// stored level stay as they are, and they only lose effect when LimitsKnown turns false on a
    /// level change.
    /// </summary>
    private void ClearAbilityLimits()
    {
        _betMarks.Clear();
        _cartState = "";
    }

    /// <summary>
    /// Returns the class id whose limits apply: an empty string with no class, the copied class for
    /// a mimic, or the player's own class otherwise. The result drives the switch in
    /// AbilityLimitText.
    /// </summary>
    private string EffectiveAbilityClass()
    {
        if (Current == null)
        {
            return "";
        }

        // A mimic shows the limits of whatever class it has copied, and an empty id when MimicCopy
        // returns null, so a mimic with no copy shows no limit text.
        if (Current.id == "mimic")
        {
            return MimicCopy()?.id ?? "";
        }

        return Current.id;
    }

    /// <summary>
    /// Returns the bet mark owned by the local actor, or null if there is none. In single player
    /// the actor check is bypassed, so the first entry the dictionary enumerates is returned
    /// whatever its Actor; Dictionary gives no ordering guarantee, so this is only predictable when
    /// a single entry exists.
    /// </summary>
    private BetMark MyBet()
    {
        int me = ClassClaims.LocalActor;
        foreach (KeyValuePair<int, BetMark> pair in _betMarks)
        {
            if (pair.Value.Actor == me || !Game.IsMultiplayer())
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the per-level suffix for the ability display. Each non-empty result starts with two
    /// spaces, and classes other than quartermaster and gambler, including a mimic with no copy,
    /// get an empty string.
    /// </summary>
    private string AbilityLimitText()
    {
        switch (EffectiveAbilityClass())
        {
            case "quartermaster":
            {
                // When the level's limits are unknown, the total is estimated as the configured
                // charges plus the class stat, the latter only for a real quartermaster, so a
                // mimic copying one gets the base count only. Adding 0.001 before flooring keeps a
                // stat stored as 1.9999 from dropping to 1. Example: config 2 and stat 1 give 3.
                int total = LimitsKnown
                    ? _supplyCharges
                    : Plugin.Cfg.ResupplyCharges.Value
                      + (Current?.id == "quartermaster"
                          ? Mathf.FloorToInt(ClassStat("quartermaster.supply_extra") + 0.001f)
                          : 0);
                // With unknown limits nothing is assumed used, so left equals total. The example
                // above prints "  3/3 this level".
                int left = LimitsKnown ? _supplyLeft : total;
                string text = $"  {left}/{total} this level";
                // The price suffix shows only when every charge is spent, the counts are current
                // and the price is not negative. A negative price means no paid charge is offered,
                // the same case ResupplyAllowedLocally blocks.
                if (left == 0 && LimitsKnown && _supplyPrice >= 0)
                {
                    text += "  - next " + Scrap.Price(_supplyPrice);
                }

                return text;
            }
            case "gambler":
            {
                BetMark bet = MyBet();
                // An active bet replaces the usage count with its multiplier to one decimal and
                // its remaining time rounded up. For example, Mult 1.5 and Remaining 7.2 print "
                // x1.5  8s", with "  (arming)" added while Armed is below 1.
                if (bet != null)
                {
                    return string.Format("  x{0:0.0}  {1}s", bet.Mult, Mathf.CeilToInt(bet.Remaining))
                        + (bet.Armed < 1f ? "  (arming)" : "");
                }

                // With no bet running, this falls back to used-per-level counts. Unknown limits
                // show the configured uses as both left and total, for example "  3/3 this level"
                // for a setting of 3.
                int uses = LimitsKnown ? _betUses : Plugin.Cfg.BetUsesPerLevel.Value;
                int left = LimitsKnown ? _betLeft : uses;
                return $"  {left}/{uses} this level";
            }
            default:
                return "";
        }
    }

    /// <summary>
    /// Refuses a resupply only when the current level's counters show zero charges left and no paid
    /// charge (negative price). In that case it shows a grey toast for 3 seconds and plays the
    /// error sound. If the limits are unknown for this level, it always allows the attempt.
    /// </summary>
    private bool ResupplyAllowedLocally()
    {
        if (LimitsKnown && _supplyLeft == 0 && _supplyPrice < 0)
        {
            Toast("Resupply: no charges left this level", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }

        return true;
    }
}
