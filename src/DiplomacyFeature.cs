/*
 * Holds the state of the diplomacy feature and the steps that construct it and prepare it. The
 * constructor rejects null dependencies and loads the rule set. Prepare then validates the rules,
 * checks the native engine file against a stored size and digest, resolves the allies-panel and
 * popup members by reflection, confirms that the map event streams and the native bridge are
 * present, and prepares combat safety. Any failure stops preparation with a message, except an
 * engine digest mismatch, which only logs a warning. The other parts of this partial class share
 * the fields declared here, and they rely on the reflected members being resolved, which Prepare
 * must do first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using CrusaderDE;
using HarmonyLib;
using SHCDESE;
using SHCDESE.EventAPI;
using StrongholdEuropeDE.Runtime.Save;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Set while a dialog callback is running, so that code which checks it can tell it is
        /// being re-entered from inside that callback.
        /// </summary>
        private bool _dialogCallbackInProgress;
        /// <summary>
        /// A tick value before which dialog work should not be retried. It is compared against the
        /// feature's own tick counters, not wall-clock time.
        /// </summary>
        private long _dialogRetryNotBeforeTick;
        private Exception _saveFailurePending;
        private bool _saveSuppressed;
        /// <summary>
        /// A common prefix for the structured runtime log lines of this feature. The pipe-separated
        /// key=value shape lets log lines be filtered by lane.
        /// </summary>
        private const string RuntimeLogPrefix = "SEDE_RUNTIME_V2|lane=diplomacy_v2";
        /// <summary>
        /// The number of ticks allowed for checking a native transfer after it is issued.
        /// </summary>
        private const int NativeTransferVerificationTicks = 30;
        /// <summary>
        /// The expected byte size of the native engine file. Prepare passes it to
        /// Hashing.Sha256FileStable together with the path that is checked.
        /// </summary>
        private const long NativeEngineSize = 3450880L;
        /// <summary>
        /// The expected SHA-256 digest of the native engine file, compared ordinally and
        /// case-sensitively against the computed digest. A mismatch only produces a warning.
        /// </summary>
        private const string NativeEngineSha256 =
            "1e6d4c2e10cc35a7b8082a7e2bcd8bb20680ebeda803d9b943257b948145cb2b";
        /// <summary>
        /// The path of the engine file relative to the game root, written with forward slashes.
        /// Prepare replaces them with the platform separator before combining.
        /// </summary>
        private const string NativeEngineRelativePath =
            "Stronghold Crusader Definitive Edition_Data/Plugins/x86_64/CrusaderDE.dll";
        /// <summary>
        /// The number of lanes. It sizes the five per-lane arrays below, so every lane constant
        /// must stay in the range 0 to LaneCount-1.
        /// </summary>
        private const int LaneCount = 9;
        /// <summary>
        /// The lane indices identify the execution contexts whose thread use is tracked per lane.
        /// There are nine, numbered 0 to 8.
        /// </summary>
        private const int LaneFrame = 0;
        private const int LaneSimulation = 1;
        private const int LaneNative = 2;
        private const int LaneMapLoader = 3;
        private const int LaneSave = 4;
        private const int LaneInput = 5;
        private const int LaneUiPanel = 6;
        private const int LaneUiDialog = 7;
        private const int LaneLifecycle = 8;

        /// <summary>
        /// Static, so every instance of the feature shares one value, including the static patch
        /// methods that have no instance of their own.
        /// </summary>
        private static DiplomacyFeature _activeOwner;

        /// <summary>
        /// The Harmony instance and the three log callbacks are supplied by the constructor, which
        /// checks that none of them is null.
        /// </summary>
        private readonly Harmony _harmony;
        private readonly Action<string> _info;
        private readonly Action<string> _warning;
        private readonly Action<string> _error;
        private readonly DiplomacyRules _rules;
        /// <summary>
        /// A queue of pending diplomacy dialogs waiting to be shown.
        /// </summary>
        private readonly DiplomacyDialogQueue<DiplomacyDialog> _dialogQueue = new DiplomacyDialogQueue<DiplomacyDialog>();
        /// <summary>
        /// A lock object kept private, so no outside code can take the same lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly TeamPort _teamPort = new TeamPort();
        private readonly List<int> _roster = new List<int>();
        /// <summary>
        /// Coalition and relation states keyed by string, with ordinal comparison, so keys match
        /// only when they are identical character for character, case included.
        /// </summary>
        private readonly Dictionary<string, CoalitionState> _coalitions =
            new Dictionary<string, CoalitionState>(StringComparer.Ordinal);
        private readonly Dictionary<string, RelationState> _relations =
            new Dictionary<string, RelationState>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a player id to the key of the coalition that player belongs to.
        /// </summary>
        private readonly Dictionary<int, string> _playerCoalition = new Dictionary<int, string>();
        private readonly Dictionary<int, int> _capturedLordIds = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _frozenPrices = new Dictionary<int, int>();
        /// <summary>
        /// A snapshot of each player's team from before diplomacy changed any team assignment.
        /// </summary>
        private readonly Dictionary<int, int> _originalTeamPartition = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _ownedOriginalTeams = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _ownedAssignedTeams = new Dictionary<int, int>();
        private readonly List<int> _visiblePlayers = new List<int>();
        private readonly Dictionary<string, string> _coalitionValueLogSignatures =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _inactiveCoalitionsLogged =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// These reflected allies-panel members are null until Prepare resolves them, so code that
        /// patches or reads them must run only after Prepare succeeds.
        /// </summary>
        private MethodInfo _buttonTarget;
        private MethodInfo _getAllyListTarget;
        private MethodInfo _updateAlliesTarget;
        private MethodInfo _rolloverTarget;
        private FieldInfo _selectedGoodsField;
        private FieldInfo _selectedGoodsAmountField;
        private FieldInfo _allyField;
        private FieldInfo _numAlliesField;
        private FieldInfo _currentAllyField;
        /// <summary>
        /// Subscriptions to the map start, load, save-load and unload streams. Prepare only checks
        /// that these streams exist, so these fields stay null after it.
        /// </summary>
        private IDisposable _mapStartSubscription;
        private IDisposable _mapLoadSubscription;
        private IDisposable _saveLoadSubscription;
        private IDisposable _mapUnloadSubscription;
        /// <summary>
        /// Becomes true only at the end of a fully successful Prepare. Once it is set, later
        /// Prepare calls return at once without checking anything again.
        /// </summary>
        private bool _prepared;
        private bool _applied;
        private bool _buttonPatchApplied;
        private bool _rosterPatchApplied;
        private bool _updatePatchApplied;
        private bool _rolloverPatchApplied;
        private bool _saveHandlerRegistered;
        private bool _mapActive;
        private bool _mapDisabled;
        private bool _mapFailureLatched;
        private bool _disabledTeamRecoveryPending;
        private string _deferredDisableStage;
        private Exception _deferredDisableException;
        private bool _deferredDisableExpectedTeardown;
        private long _deferredDisableEpoch;
        private bool _deferredPortraitRestore;
        private bool _mapBootstrapPending;
        private string _mapBootstrapTrigger;
        private long _mapBootstrapNotBeforeTick;
        private long _featureTicks;
        /// <summary>
        /// Fingerprints of the current map and roster, kept as strings so that a change can be
        /// detected by comparing them.
        /// </summary>
        private string _mapFingerprint;
        private string _legacyMapFingerprint;
        private string _rosterFingerprint;
        private int _localPlayer;
        private byte[] _pendingSavePayload;
        /// <summary>
        /// -1 means no pending save payload has been staged for any epoch or tick yet.
        /// </summary>
        private long _pendingSaveEpoch = -1L;
        private long _pendingSaveStagedFeatureTick = -1L;
        private long _mapEpoch;
        private long _mapBootstrapEpoch;
        /// <summary>
        /// Starts at long.MinValue, so the first map start counts as long ago no matter what the
        /// tick counter reads.
        /// </summary>
        private long _lastMapStartFeatureTick = long.MinValue;
        private bool _epochOpenedByMapLoad;
        private int _selectedVisibleIndex;
        private int _pendingGoodsTarget;
        private NativeTransferProbe _nativeTransferProbe;
        private DiplomacyPendingPackage _pendingPackage;
        private long _inventoryRecoveryRetryTick;
        private DiplomacySaveV1 _inventoryRecoveryBaseState;
        private bool _inventoryRestorePending;
        private bool _goodsTransfersUnavailable;
        private readonly Stopwatch _gateWatch = new Stopwatch();
        private long _lastObservedNativeDay = -1L;
        /// <summary>
        /// Starts at LogLineBudget (40). The constant is declared further down, which is fine for a
        /// constant used in a field initializer.
        /// </summary>
        private int _uiStepBudget = LogLineBudget;
        private int _rareStepBudget = 200;
        private int _transferRollbackAttempts;
        /// <summary>
        /// Goods-transfer rollbacks are abandoned after 10 attempts, counted by
        /// _transferRollbackAttempts.
        /// </summary>
        private const int GoodsTransferRollbackGiveUp = 10;
        private int _packageRollbackAttempts;
        private long _packageRollbackRetryTick;
        private int _lastProcessedDay = -1;
        private bool _transferBookkeepingInProgress;
        private byte[] _stableSavePayload;
        private string _stableSaveReason;
        /// <summary>
        /// A nullable bool. Null is a third state, separate from the true and false results of a
        /// check.
        /// </summary>
        private bool? _nativeEnemyTransferSupported;
        private long _simulationTicks;
        private long _logSequence;
        private long _sessionGeneration;
        private bool _uiExtensionWarningLogged;
        private bool _uiRefreshDegradedLogged;
        private string _uiRosterSignature;
        private object _portraitLayoutPanel;
        private bool _portraitLayoutApplied;
        private long _gateStepStartTicks;
        private string _gateWorstStep;
        private double _gateWorstMilliseconds;
        private bool _gateWorstLogged;
        private bool _uiRefreshInProgress;
        private bool _uiCycleLogged;
        private int _simulationThreadId;
        /// <summary>
        /// Per-lane arrays indexed by the lane constants. Each has LaneCount entries, so indices
        /// run from 0 to 8.
        /// </summary>
        private readonly int[] _laneThread = new int[LaneCount];
        private readonly int[] _laneEntries = new int[LaneCount];
        private readonly int[] _laneThreadDrift = new int[LaneCount];
        private readonly int[] _laneSecondThread = new int[LaneCount];
        private readonly int[] _laneStackAlign = new int[LaneCount];
        private int _laneReportPending;
        private long _laneNextReportTimestamp;
        /// <summary>
        /// -1 means the stack alignment for that context has not been recorded yet.
        /// </summary>
        private int _frameStackAlign = -1;
        private int _simulationStackAlign = -1;
        private int _detourStackAlign = -1;
        private int _frameThreadId;
        private int _detourThreadId;
        private int _combatGateSkipsLogged;
        private int _combatSnapshotBlocksLogged;
        private int _combatSnapshotFaultsLogged;
        private long _combatGateSkipLogAt;
        private bool _laneSimulationLogged;
        private bool _laneDetourLogged;
        /// <summary>
        /// Native OS thread ids, filled in through GetCurrentThreadId, which can differ from
        /// managed thread ids.
        /// </summary>
        private uint _frameNativeThreadId;
        private uint _simulationNativeThreadId;
        private uint _detourNativeThreadId;
        /// <summary>
        /// Starts as CombatProtectionSnapshot.Empty rather than null, so reads before the first
        /// snapshot still get a value.
        /// </summary>
        private CombatProtectionSnapshot _combatProtectionSnapshot = CombatProtectionSnapshot.Empty;
        private string _detourLaneName;
        /// <summary>
        /// Static and volatile, so a write from one thread is visible to reads on other threads
        /// without a lock.
        /// </summary>
        private static volatile bool _nativeThreadIdWarm;
        private const int FireUnitFootprintPaddingWorld = 8;
        private const int GroundFireProjectileRiskRadiusWorld = 16;
        /// <summary>
        /// The number of world positions per local tile. For example, the 16-unit projectile risk
        /// radius spans 16 / 8 = 2 tiles.
        /// </summary>
        private const int WorldPositionsPerLocalTile = 8;
        private DiplomacyPendingTeamTransition _pendingTeamTransition;
        private long _pendingTransitionGeneration;
        private string _pendingTransitionFingerprint;
        private Dictionary<int, int> _transitionGuardPartition;
        private Dictionary<int, int> _transitionVerificationPartition;
        private long _transitionVerificationStartedTick;
        private int _transitionBlockedCombatEvents;
        private Exception _combatSafetyFault;
        private bool _rollbackGuardActive;
        private Dictionary<int, int> _rollbackGuardBeforePartition;
        private Dictionary<int, int> _rollbackGuardAfterPartition;
        private int _combatSnapshotBlocks;
        private int _combatSnapshotFaults;
        /// <summary>
        /// The number of milliseconds to wait for the combat gate before the attempt is counted as
        /// a skip.
        /// </summary>
        private const int CombatGateWaitMilliseconds = 5;
        private int _combatGateSkips;
        private IDisposable _diplomacyTribeOrderSubscription;
        private IDisposable _diplomacyProjectileSpawnSubscription;
        private IDisposable _diplomacySpawnFireSubscription;
        private IDisposable _diplomacyMeleeDamageSubscription;
        private IDisposable _diplomacyProjectileDamageSubscription;
        private IDisposable _diplomacyBuildingDamageSubscription;
        private IDisposable _diplomacyAiAttackSubscription;
        private IDisposable _diplomacyAiDefendSubscription;
        private IDisposable _diplomacyReceivedGoodsSubscription;
        private IDisposable _diplomacyTribeMoveSubscription;
        private static object _nativeInventoryMonitor;
        private PendingGoodsCommand _pendingGoodsCommand;
        private MethodInfo _gameOverTarget;
        private bool _gameOverPatchApplied;

        /// <summary>
        /// A fixed array of 9 entries, so any player index used with it must lie between 0 and 8.
        /// </summary>
        private readonly V2GoodsOutcome[] _v2GoodsOutcomes = new V2GoodsOutcome[9];
        private readonly Queue<DeferredDiplomacySpeech> _deferredSpeech = new Queue<DeferredDiplomacySpeech>();
        private readonly HashSet<string> _deferredSpeechKeys =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _v2PendingAgreementSafety =
            new HashSet<string>(StringComparer.Ordinal);
        private long _v2GoodsOutcomeSequence;
        /// <summary>
        /// Goods outcomes older than 14 days count as too old.
        /// </summary>
        private const int V2GoodsOutcomeMaximumAgeDays = 14;
        /// <summary>
        /// Incursion scans are spaced at least 32 ticks apart. The -1 start for
        /// _v2LastIncursionScanTick marks that no scan has run yet.
        /// </summary>
        private const int V2IncursionScanIntervalTicks = 32;
        private long _v2LastIncursionScanTick = -1L;
        private bool _v2LegacySaveHandlerRegistered;
        private byte[] _v2PendingLegacySavePayload;
        private long _v2PendingLegacySaveEpoch = -1L;
        private long _v2PendingLegacySaveTick = -1L;
        private long _v2LocalEconomy;
        private long _v2LocalMilitary;
        private long _v2LocalPowerTick = long.MinValue;
        private long _v2LastHostileAttributionTick = -1L;
        private bool _v2TreatyStandoffActive;
        private bool _v2TreatyStandoffDegraded;
        private readonly List<V2TreatyZone> _v2TreatyZones = new List<V2TreatyZone>();
        private readonly Dictionary<int, long> _v2TribeRecallTicks = new Dictionary<int, long>();
        private long _v2StandoffRetryTick;
        private int _v2StandoffFaultsPending;
        private int _v2IncursionLogLines;
        private int _v2StandoffMovesBlocked;
        private int _v2StandoffLogLines;
        private bool _v2UiPanelWarningLogged;
        private Dictionary<int, long> _v2MilitaryByPlayer;
        private int _v2MilitaryByPlayerDay = -1;
        private const int V2VassalageFaultLimit = 3;
        private readonly Dictionary<string, int> _v2VassalageFaultsByCoalition =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _v2IncursionCountSeen =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Internal reason strings, so other types in the assembly can match these two reasons
        /// against the same text.
        /// </summary>
        internal const string VassalRebellionReason = "vassal_rebellion";
        internal const string TributeDefaultReason = "tribute_default";
        /// <summary>
        /// The per-category log line budget. It also seeds _uiStepBudget.
        /// </summary>
        private const int LogLineBudget = 40;
        private int _v2VassalOrdersSeen;
        private int _v2VassalOrdersForced;
        private int _v2VassalOrdersMismatched;
        private int _v2VassalOrderLogLines;
        private int _v2VassalOrderFaults;
        private const int V2VassalOrderFaultLogLimit = 3;
        private const int V2OverviewRowCount = 7;
        private bool _v2OverviewVisible;
        private Dictionary<int, int> _v2DemandStockLastKnown;
        private long _v2DemandStockEpoch = -1L;
        private long _v2DemandStockGeneration = -1L;
        /// <summary>
        /// Five parallel arrays of 9 entries each, indexed by player slot, for different stages of
        /// ally orders.
        /// </summary>
        private readonly V2AllyOrder[] _v2AllyOrders = new V2AllyOrder[9];
        private readonly V2AllyOrder[] _v2AllyInFlight = new V2AllyOrder[9];
        private readonly V2AllyOrder[] _v2AllyReplies = new V2AllyOrder[9];
        private readonly V2AllyOrder[] _v2AllyVoices = new V2AllyOrder[9];
        private readonly V2AllyOrder[] _v2AllyOrderStatus = new V2AllyOrder[9];
        private long _v2AllyReplySequence;
        /// <summary>
        /// The number of ticks to wait for an ally reply.
        /// </summary>
        private const long V2AllyReplyWaitTicks = 256L;
        /// <summary>
        /// Marked ThreadStatic, so each thread sees its own value. A field initializer would run on
        /// only one thread, which is why it is left at its default of null.
        /// </summary>
        [ThreadStatic]
        private static V2AllyOrder _v2DispatchingAllyOrder;
        private MethodInfo _v2AllyGameActionTarget;
        private bool _v2AllyGameActionPatched;
        /// <summary>
        /// ThreadStatic, with one command frame per thread. It starts as null on every thread.
        /// </summary>
        [ThreadStatic]
        private static V2HumanCommandFrame _v2HumanCommandFrame;
        private MethodInfo _v2TroopSelectionTarget;
        private MethodInfo _v2PreDllActionsTarget;
        private MethodInfo _v2RunTarget;
        private V2TreatyIntentTarget[] _v2TreatyIntentTargets = new V2TreatyIntentTarget[9];
        private readonly V2HumanWarIntent[] _v2HumanWarIntents = new V2HumanWarIntent[9];
        /// <summary>
        /// Not readonly, unlike most arrays here, so the whole array can be replaced, not only its
        /// elements.
        /// </summary>
        private DiplomacyCastleBoundary[] _v2CastleBoundaries =
            new DiplomacyCastleBoundary[9];
        private long _v2CastleEpoch = -1L;
        private DiplomacyCastleBoundaryBuilder _v2CastleBuilder;
        private long _v2CastleNextScanTick;
        private int _v2CastleRefreshRequested;
        private bool _v2CastleSnapshotReady;
        private IDisposable _v2CastleSpawn;
        private IDisposable _v2CastleWall;
        private IDisposable _v2CastleDelete;
        private IDisposable _v2CastleBulldoze;
        private int _v2AllianceSelectedPlayer;
        private long _v2AllianceUiGeneration = -1L;
        private V2MilitaryPosition[] _v2MilitaryPositions;
        private Dictionary<int, int> _v2MilitaryTeams;
        private long _v2MilitaryByPlayerTick = long.MinValue;
        private long _v2MilitaryGeneration = -1L;
        private long _v2MilitaryEpoch = -1L;
        private long _v2MilitaryFailedTick = long.MinValue;
        private long _v2MilitaryFailedGeneration = -1L;
        private long _v2MilitaryFailedEpoch = -1L;
        private int _v2MilitaryFailedDay = -1;
        private long _v2SubmissionQuoteReviewTick = long.MinValue;
        private readonly Dictionary<string, int> _v2SubmissionVerifiedQuotes =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private V2GoodsRequest _v2GoodsRequest;
        /// <summary>
        /// ThreadStatic, so each thread keeps its own goods-request invocation, and it starts as
        /// null on every thread.
        /// </summary>
        [ThreadStatic]
        private static V2GoodsRequestInvocation _v2GoodsRequestInvocation;
        private readonly int[] _v2VassalRequestCancelGood = new int[9];
        private readonly int[] _v2VassalRequestCancelAmount = new int[9];
        private readonly List<V2DeferredBreachNotice> _v2DeferredBreachNotices = new List<V2DeferredBreachNotice>();
        private V2DeferredBreachNotice _v2BreachNoticeInFlight;
        private readonly Dictionary<string, int> _v2BreachNoticeCounters =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private IDisposable _v2VassalRequestSubscription;
        private long _v2VassalRequestBlockedPairs;
        private readonly Dictionary<string, int> _v2EqualityPresentedDays =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _v2SubmissionPresentedDays =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Queue<string> _v2FealtyAnswerOrder = new Queue<string>();
        private readonly Dictionary<string, PendingV2FealtyCommand> _v2FealtyAnswers =
            new Dictionary<string, PendingV2FealtyCommand>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _v2TributeTechnicalFaults =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private PendingV2FealtyCommand _pendingV2FealtyCommand;
        /// <summary>
        /// Fealty commands expire after 600 ticks.
        /// </summary>
        private const long V2FealtyCommandExpiryTicks = 600L;

        private const int V2ProbeWindowTicks = 192;
        private const int V2ProbeCooldownTicks = 64;
        private const int V2ProbeMaxLogLines = 120;
        /// <summary>
        /// A compile-time constant, so probe code that depends on it is decided when the code is
        /// compiled, not at run time.
        /// </summary>
        private const bool V2ProbeEnabled = false;
        private DiplomacyFeature.V2ProbeStage _v2ProbeStage;
        /// <summary>
        /// The first probe stage to run is Territory.
        /// </summary>
        private DiplomacyFeature.V2ProbeStage _v2ProbePendingStage = DiplomacyFeature.V2ProbeStage.Territory;
        private V2ProbeSubject _v2ProbeSubject;
        private int _v2ProbeSampleIndex;
        private int _v2ProbeLogLines;
        private bool _v2ProbeDegraded;
        private bool _v2ProbeTerritoryLogged;
        private int _v2ProbeStageAttempts;
        /// <summary>
        /// The number of attempts allowed for each probe stage.
        /// </summary>
        private const int V2ProbeMaxStageAttempts = 3;
        private string _v2ProbeSeries;
        private int _v2ProbeMoveOrdersSeen;
        private int _v2ProbeMoveRedirected;
        private int _v2ProbeMoveRepeated;
        private long _v2ProbeStartedTick = long.MinValue;
        /// <summary>
        /// Static, so the result of resolving the probe method is shared by every instance. The
        /// flag separates "not resolved yet" from "resolved to null".
        /// </summary>
        private static bool _v2ProbeAivResolved;
        private static MethodInfo _v2ProbeAivMethod;
        private long _v2ProbeNextStageTick = long.MinValue;
        private readonly Dictionary<int, long> _v2ProbeMoveLastTick = new Dictionary<int, long>();

        /// <summary>
        /// Imports the kernel32 function that returns the native id of the calling OS thread.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// A fixed feature identifier.
        /// </summary>
        public string Id
        {
            get { return "gameplay.diplomacy.v2"; }
        }

        /// <summary>
        /// Builds a new array on every read. The claims reserve the four allies-panel hooks that
        /// Prepare resolves, the game-over hook, one UI element in the allies-panel XAML, and one
        /// feature-wide hook.
        /// </summary>
        public IReadOnlyList<ExtensionLeaseClaim> ExclusiveClaims
        {
            get
            {
                return new[]
                {
                    ExtensionLeaseClaim.Hook(
                        "CrusaderDE.HUD_AlliesPanel.GetAllyList:diplomacy"),
                    ExtensionLeaseClaim.Hook(
                        "CrusaderDE.HUD_AlliesPanel.UpdateAllies:diplomacy"),
                    ExtensionLeaseClaim.Hook(
                        "CrusaderDE.HUD_AlliesPanel.ButtonClicked:diplomacy"),
                    ExtensionLeaseClaim.Hook(
                        "CrusaderDE.HUD_AlliesPanel.MouseEnterRolloverHandler:diplomacy"),
                    ExtensionLeaseClaim.Hook(
                        "GameData.Scenarios.setGameOverState:diplomacy"),
                    ExtensionLeaseClaim.UiElement(
                        "Assets/GUI/XAMLResources/HUD_AlliesPanel.xaml",
                        "EuropeDiplomacyVanillaExtension"),
                    ExtensionLeaseClaim.Hook(
                        "StrongholdEuropeDE.Diplomacy.v2"),
                };
            }
        }

        /// <summary>
        /// Each argument is checked before any field is assigned, so a null argument throws
        /// ArgumentNullException naming the first null parameter, and no partly built instance
        /// escapes.
        /// </summary>
        internal DiplomacyFeature(
            Harmony harmony,
            Action<string> info,
            Action<string> warning,
            Action<string> error)
        {
            if (harmony == null)
            {
                throw new ArgumentNullException("harmony");
            }
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (warning == null)
            {
                throw new ArgumentNullException("warning");
            }
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }
            _harmony = harmony;
            _info = info;
            _warning = warning;
            _error = error;
            // The rule set is loaded here, but it is not validated until Prepare calls
            // _rules.Validate.
            _rules = RulesFromGeneratedContract();
        }

        public bool Prepare(out string failure)
        {
            // Runs before the already-prepared check, so repeated Prepare calls still reach it.
            NoteLane(LaneLifecycle);
            if (_prepared)
            {
                failure = null;
                return true;
            }

            // Validate returns null when the rules are valid and a message when they are not. That
            // message becomes part of the failure text.
            string rulesFailure = _rules.Validate();
            if (rulesFailure != null)
            {
                failure = "generated diplomacy rules are invalid: " + rulesFailure;
                return false;
            }
            // Combines the game root with the relative engine path after converting separators,
            // then normalizes the result with GetFullPath.
            string expectedEngine = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                BepInEx.Paths.GameRootPath,
                NativeEngineRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // Engine verification only gives advice. A digest mismatch and any exception from
            // hashing both log a warning, and Prepare goes on to the checks below.
            try
            {
                string actualDigest = Hashing.Sha256FileStable(expectedEngine, NativeEngineSize);
                if (!string.Equals(actualDigest, NativeEngineSha256, StringComparison.Ordinal))
                {
                    // Logs only the first 12 characters of the computed digest.
                    _warning("SEDE_RUNTIME_V2|lane=diplomacy_v2|event=compatibility|"
                        + "status=unverified_engine|digest=" + actualDigest.Substring(0, 12));
                }
            }
            catch (Exception ex)
            {
                // The exception type and message are passed through Safe before they are logged.
                _warning("SEDE_RUNTIME_V2|lane=diplomacy_v2|event=compatibility|"
                    + "status=unverified_engine|reason="
                    + Safe(ex.GetType().Name + ":" + ex.Message));
            }

            // throwOnError is false, so a missing type gives null and a normal failure result
            // instead of an exception.
            Type panelType = typeof(MainViewModel).Assembly.GetType(
                "CrusaderDE.HUD_AlliesPanel", false);
            if (panelType == null)
            {
                failure = "pinned HUD_AlliesPanel type is unavailable";
                return false;
            }
            // Requires a public instance overload that takes exactly one string parameter. Any
            // other signature gives null.
            _buttonTarget = panelType.GetMethod(
                "ButtonClicked",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            // Requires a public instance overload that takes a two-dimensional int array.
            _getAllyListTarget = panelType.GetMethod(
                "GetAllyList",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(int[,]) },
                null);
            // A non-public instance method looked up by name only. The check below requires its
            // return type to be void.
            _updateAlliesTarget = panelType.GetMethod(
                "UpdateAllies",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _rolloverTarget = panelType.GetMethod(
                "MouseEnterRolloverHandler",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Each field is looked up by name here. The combined check below also requires its
            // exact type: int for the goods and ally counters, and int[] for the ally field.
            _selectedGoodsField = panelType.GetField(
                "selectedGoods",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _selectedGoodsAmountField = panelType.GetField(
                "selectedGoodsAmount",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _allyField = panelType.GetField(
                "ally",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _numAlliesField = panelType.GetField(
                "num_allies",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _currentAllyField = panelType.GetField(
                "curr_ally",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Looked up only so that the check below can require it to exist. It is not stored in
            // a field.
            MethodInfo findName = panelType.GetMethod(
                "FindName",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            MethodInfo updateGoods = panelType.GetMethod(
                "UpdateGoods",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo hudAlliesPanelField = typeof(MainViewModel).GetField(
                "HUDAlliesPanel",
                BindingFlags.Instance | BindingFlags.Public);
            MethodInfo goodsIconMethod = typeof(MainViewModel).GetMethod(
                "getAlliesGoodsIcon",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(int) },
                null);
            // SingleOrDefault gives null when no public instance setAlliesFace takes seven
            // parameters, and it throws if more than one does.
            MethodInfo allyFaceMethod = typeof(MainViewModel).GetMethods(
                BindingFlags.Instance | BindingFlags.Public)
                .SingleOrDefault(candidate => candidate.Name == "setAlliesFace"
                    && candidate.GetParameters().Length == 7);
            // The popup type may be missing. In that case both popup method lookups below
            // short-circuit to null instead of dereferencing it.
            Type confirmationPopup = typeof(MainViewModel).Assembly.GetType(
                "CrusaderDE.HUD_ConfirmationPopup", false);
            // Requires the exact six-parameter static signature: string, Action, Action, string,
            // bool, bool.
            MethodInfo showConfirmation = confirmationPopup == null
                ? null
                : confirmationPopup.GetMethod(
                    "ShowConfirmationMessage",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(string), typeof(Action), typeof(Action), typeof(string),
                        typeof(bool), typeof(bool) },
                    null);
            MethodInfo showOk = confirmationPopup == null
                ? null
                : confirmationPopup.GetMethod(
                    "ShowConfirmationOKMessage",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(string), typeof(Action), typeof(string), typeof(bool) },
                    null);
            // The feature's own static Harmony patch methods, found by name. If one is renamed,
            // the lookup gives null and preparation fails.
            MethodInfo buttonPrefix = typeof(DiplomacyFeature).GetMethod(
                "AlliesButtonPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo buttonPostfix = typeof(DiplomacyFeature).GetMethod(
                "AlliesButtonPostfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo listPrefix = typeof(DiplomacyFeature).GetMethod(
                "AlliesGetAllyListPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo updatePostfix = typeof(DiplomacyFeature).GetMethod(
                "AlliesUpdatePostfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo rolloverPrefix = typeof(DiplomacyFeature).GetMethod(
                "AlliesRolloverPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            // A single combined check: every reflected member must be present, each method target
            // must return void, and each field must have the expected type. Fields assigned above
            // stay set even when this check fails, but _prepared stays false.
            if (_buttonTarget == null
                || _buttonTarget.ReturnType != typeof(void)
                || _getAllyListTarget == null
                || _getAllyListTarget.ReturnType != typeof(void)
                || _updateAlliesTarget == null
                || _updateAlliesTarget.ReturnType != typeof(void)
                || _rolloverTarget == null
                || _rolloverTarget.ReturnType != typeof(void)
                || _selectedGoodsField == null || _selectedGoodsField.FieldType != typeof(int)
                || _selectedGoodsAmountField == null
                || _selectedGoodsAmountField.FieldType != typeof(int)
                || _allyField == null || _allyField.FieldType != typeof(int[])
                || _numAlliesField == null || _numAlliesField.FieldType != typeof(int)
                || _currentAllyField == null || _currentAllyField.FieldType != typeof(int)
                || findName == null
                || updateGoods == null
                || hudAlliesPanelField == null
                || goodsIconMethod == null
                || allyFaceMethod == null
                || showConfirmation == null
                || showOk == null
                || buttonPrefix == null
                || buttonPostfix == null
                || listPrefix == null
                || updatePostfix == null
                || rolloverPrefix == null)
            {
                failure = "pinned HUD_AlliesPanel diplomacy surface is unavailable";
                return false;
            }
            // Only checks that the four map streams exist. Nothing subscribes to them here.
            if (MapLoaderR3EventHooks.OnStartMap.Observable == null
                || MapLoaderR3EventHooks.OnLoadMap.Observable == null
                || MapLoaderR3EventHooks.OnLoadSave.Observable == null
                || MapLoaderR3EventHooks.OnUnloadMap.Observable == null)
            {
                failure = "diplomacy map/day event streams are unavailable";
                return false;
            }
            string bridgeFailure;
            // TryResolve supplies its own failure text, which is added after the fixed prefix.
            if (!ScriptExtenderNativeBridge.TryResolve(out bridgeFailure))
            {
                failure = "script extender bridge unavailable: " + bridgeFailure;
                return false;
            }
            // PrepareCombatSafety sets failure itself, so its message is returned unchanged.
            if (!PrepareCombatSafety(out failure))
            {
                return false;
            }
            // This is reached only after every check above has passed.
            _prepared = true;
            failure = null;
            return true;
        }
    }
}
