/*
 * Samples the current map's tribes and tile ownership for the treaty probe's log. It also declares
 * the nested record, lease and bridge types and the static tables of this partial class.
 * SelectV2ProbeSubject picks one hostile tribe outside the local bloc and snapshots its stance and
 * attack target. ProbeV2Territory scans the tile grid once per reset and reports per-player counts
 * through LogV2Probe, which caps the line count. ResetV2ProbeState restores any probed subject
 * before rewinding every probe counter. DegradeV2Probe restores the subject, ends the probe and
 * logs the failure outside that cap.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using R3;
using UnityEngine;
using CrusaderDE;
using SHCDESE.API;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using SHCDESE.EventAPI.Tribes;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Returns the tribe to use as the probe subject, or null when the managers are missing or
        /// no tribe qualifies. A tribe qualifies when its owner is above zero and sits on the
        /// non-local treaty side, and its leader is a valid combat unit with a readable tribe
        /// record. A qualifying tribe whose leader stands inside an opposing treaty zone wins at
        /// once. Otherwise the lowest-id qualifying tribe is used. Example: tribes 4, 7 and 9
        /// qualify and only 7's leader is in a zone, so 7 is returned; with no leader in a zone, 4
        /// is returned. The method is unsafe because it reads the tribe record through a raw
        /// pointer.
        /// </summary>
        private unsafe DiplomacyFeature.V2ProbeSubject SelectV2ProbeSubject()
        {
            GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
            GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
            if (tribes == null || units == null)
            {
                return null;
            }
            List<int> tribeIds = new List<int>();
            tribes.GetAllTribes(tribeIds, new AliveState?(AliveState.Alive), new PlayerRelationship?(PlayerRelationship.Hostile), new int?(1));
            // Sorting the ids makes the fallback and the first in-zone match depend only on tribe
            // id, not on the order the manager lists them.
            tribeIds.Sort();
            DiplomacyFeature.V2ProbeSubject fallback = null;
            foreach (int tribeId in tribeIds)
            {
                int owner = this.TribeOwner(tribeId);
                bool localBloc;
                // localBloc is false past this check, so the zone lookup below is always made from that
                // side.
                if (owner > 0 && this.V2TryGetTreatySide(owner, out localBloc) && !localBloc)
                {
                    // The leader unit is checked before the tribe record is read, so a tribe
                    // without a valid combat leader is never snapshotted.
                    int leaderUnitId = tribes.GetLeaderUnitId(tribeId);
                    GameTribe* tribeRecord;
                    if (leaderUnitId > 0 && units.IsValidId(leaderUnitId) && DiplomacyFeature.IsCombatUnit(units.GetType(leaderUnitId)) && tribes.TryGetTribeById(tribeId, out tribeRecord) && tribeRecord != null)
                    {
                        // Copies the stance, the attack-nearest flag, and the target unit and
                        // owner from the native record into the Original fields. The Written and
                        // Cleared flags start false.
                        DiplomacyFeature.V2ProbeSubject candidate = new DiplomacyFeature.V2ProbeSubject
                        {
                            TribeId = tribeId,
                            Owner = owner,
                            OriginalStance = tribes.GetStance(tribeId),
                            OriginalAttackNearest = tribes.GetAttackNearestUnit(tribeId),
                            OriginalTargetUnitId = tribeRecord->r_AttackTargetUnitId,
                            OriginalTargetOwner = tribeRecord->r_AttackTargetOwnerPlayerId
                        };
                        // The leader's tile position decides whether this tribe is already in an
                        // opposing zone. Only that case ends the search early.
                        UnmanagedVector2<ushort> currentWorldTilePosition = units.GetCurrentWorldTilePosition(leaderUnitId);
                        if (this.V2FindOpposingTreatyZone(localBloc, currentWorldTilePosition.X, currentWorldTilePosition.Y) != null)
                        {
                            return candidate;
                        }
                        // Only the first qualifying tribe is kept as a fallback. Because the ids
                        // are sorted, this is the lowest one.
                        if (fallback == null)
                        {
                            fallback = candidate;
                        }
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Runs at most once between resets. The logged flag is set before any work, so an
        /// unavailable tile manager is not retried until ResetV2ProbeState clears the flag.
        /// </summary>
        private void ProbeV2Territory()
        {
            if (this._v2ProbeTerritoryLogged)
            {
                return;
            }
            this._v2ProbeTerritoryLogged = true;
            GameTileManagerAPI tiles = GameTileManagerAPI.Instance;
            int tilemapSize = GameMap.tilemapSize;
            if (tiles == null || tilemapSize <= 0)
            {
                this.LogV2Probe("stage=territory|status=unavailable");
                return;
            }
            bool aivReady = this.V2ProbeAivReady();
            // Keys in the three dictionaries are player ids 1 to 8. Players never seen on a
            // sampled tile have no entry and are reported as zero or "none".
            Dictionary<int, int> wallTiles = new Dictionary<int, int>();
            Dictionary<int, int> aivTiles = new Dictionary<int, int>();
            Dictionary<int, int[]> wallBounds = new Dictionary<int, int[]>();
            int sampled = 0;
            // Visits every second row and column, so roughly a quarter of the grid is read.
            // Example: tilemapSize 400 gives 200 × 200 = 40,000 positions. Only those with a tile
            // id of zero or more add to sampled.
            for (int i = 0; i < tilemapSize; i += 2)
            {
                for (int j = 0; j < tilemapSize; j += 2)
                {
                    // GetTileId takes the column index j first and the row index i second. The
                    // bounds below keep that x-then-y order.
                    int tileId = tiles.GetTileId(j, i);
                    if (tileId >= 0)
                    {
                        sampled++;
                        int tilePlayerOwnerId = tiles.GetTilePlayerOwnerId(tileId);
                        // Owner ids outside 1 to 8, including zero, are skipped for tile counts
                        // and bounds but still take part in the AIV tally below.
                        if (tilePlayerOwnerId > 0 && tilePlayerOwnerId <= 8)
                        {
                            int wallCount;
                            // TryGetValue leaves wallCount at zero for a first sighting, so the
                            // count starts at one.
                            wallTiles.TryGetValue(tilePlayerOwnerId, out wallCount);
                            wallTiles[tilePlayerOwnerId] = wallCount + 1;
                            int[] bounds;
                            // A new bounds array starts as the single point where the player's
                            // first tile was seen. The Min/Max lines below are then no-ops for
                            // that first tile.
                            if (!wallBounds.TryGetValue(tilePlayerOwnerId, out bounds))
                            {
                                bounds = new int[]
                                {
                                    j, i, j, i
                                };
                                wallBounds[tilePlayerOwnerId] = bounds;
                            }
                            // The bounds hold minimum x, minimum y, maximum x and maximum y. These
                            // are sampled coordinates, so they are always even.
                            bounds[0] = Math.Min(bounds[0], j);
                            bounds[1] = Math.Min(bounds[1], i);
                            bounds[2] = Math.Max(bounds[2], j);
                            bounds[3] = Math.Max(bounds[3], i);
                        }
                        // Skipped when the reflected AIV method is absent, leaving every AIV count
                        // at zero.
                        if (aivReady)
                        {
                            int aivMask = this.V2ProbeAivMask(tileId);
                            // Bit k of the mask counts for player k + 1. Example: mask 0b101 adds
                            // one tile to players 1 and 3.
                            for (int k = 0; k < 8; k++)
                            {
                                if ((aivMask & 1 << k) != 0)
                                {
                                    int aivCount;
                                    aivTiles.TryGetValue(k + 1, out aivCount);
                                    aivTiles[k + 1] = aivCount + 1;
                                }
                            }
                        }
                    }
                }
            }
            this.LogV2Probe(string.Concat(new string[]
            {
                "stage=territory|status=scanned|map=",
                tilemapSize.ToString(CultureInfo.InvariantCulture),
                "|sampled=",
                sampled.ToString(CultureInfo.InvariantCulture),
                "|aiv_api=",
                DiplomacyFeature.BoolText(aivReady)
            }));
            // Reports every roster player in ascending order, including players who own no sampled
            // tiles. Roster players outside 1 to 8 always report zero counts and "none" bounds.
            foreach (int player in from value in this._roster
            orderby value
            select value)
            {
                int wallTileCount;
                wallTiles.TryGetValue(player, out wallTileCount);
                int aivTileCount;
                aivTiles.TryGetValue(player, out aivTileCount);
                int[] playerBounds;
                // Formats the bounds as "minX,minY..maxX,maxY". Example: "10,4..88,120".
                string boundsText = wallBounds.TryGetValue(player, out playerBounds) ? (playerBounds[0].ToString(CultureInfo.InvariantCulture) + "," + playerBounds[1].ToString(CultureInfo.InvariantCulture) + ".." + playerBounds[2].ToString(CultureInfo.InvariantCulture) + "," + playerBounds[3].ToString(CultureInfo.InvariantCulture)) : "none";
                this.LogV2Probe(string.Concat(new string[]
                {
                    "stage=territory|player=",
                    player.ToString(CultureInfo.InvariantCulture),
                    "|wall_tiles=",
                    wallTileCount.ToString(CultureInfo.InvariantCulture),
                    "|wall_bounds=",
                    boundsText,
                    "|aiv_tiles=",
                    aivTileCount.ToString(CultureInfo.InvariantCulture),
                    "|alive=",
                    DiplomacyFeature.BoolText(DiplomacyFeature.IsAlivePlayer(player))
                }));
            }
        }

        /// <summary>
        /// Looks up GameTileManagerAPI.GetAIVBlockData(int) by reflection on the first call only.
        /// The resolved flag and method are static, so the outcome, success or failure, is shared
        /// by every instance and is never retried.
        /// </summary>
        private bool V2ProbeAivReady()
        {
            if (!DiplomacyFeature._v2ProbeAivResolved)
            {
                DiplomacyFeature._v2ProbeAivResolved = true;
                try
                {
                    DiplomacyFeature._v2ProbeAivMethod = typeof(GameTileManagerAPI).GetMethod("GetAIVBlockData", BindingFlags.Instance | BindingFlags.Public, null, new Type[]
                    {
                        typeof(int)
                    }, null);
                }
                catch (Exception)
                {
                    DiplomacyFeature._v2ProbeAivMethod = null;
                }
            }
            return DiplomacyFeature._v2ProbeAivMethod != null;
        }

        /// <summary>
        /// Precondition: V2ProbeAivReady has returned true. The returned value is read as an enum
        /// and widened through its underlying integer type. A null result, a non-enum result or any
        /// thrown exception yields 0, which counts as no players.
        /// </summary>
        private int V2ProbeAivMask(int tileId)
        {
            try
            {
                object mask = DiplomacyFeature._v2ProbeAivMethod.Invoke(GameTileManagerAPI.Instance, new object[]
                {
                    tileId
                });
                return (mask == null) ? 0 : Convert.ToInt32(Convert.ChangeType(mask, Enum.GetUnderlyingType(mask.GetType()), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private bool V2ProbeRedirectMoveOrder(TribeIssueOrderMoveHereEventArgs e, DiplomacyFeature.V2TreatyZone zone, bool localBloc)
        {
            return false;
        }

        /// <summary>
        /// Stops writing once _v2ProbeLogLines reaches V2ProbeMaxLogLines. The counter is only
        /// rewound by ResetV2ProbeState, so the cap applies to each map.
        /// </summary>
        private void LogV2Probe(string fields)
        {
            if (this._v2ProbeLogLines >= V2ProbeMaxLogLines)
            {
                return;
            }
            this._v2ProbeLogLines++;
            this.Log("treaty_probe", fields);
        }

        /// <summary>
        /// Marks the probe degraded and moves it to Done. Any exception from restoring the subject
        /// is swallowed, so the stage change and the log line still happen. The log goes straight
        /// to Log rather than LogV2Probe, so it is written even after the line cap is reached.
        /// Stage and exception text pass through Safe first.
        /// </summary>
        private void DegradeV2Probe(string stage, Exception exception)
        {
            this._v2ProbeDegraded = true;
            try
            {
                this.RestoreV2ProbeSubject("degraded");
            }
            catch (Exception)
            {
            }
            this._v2ProbeStage = DiplomacyFeature.V2ProbeStage.Done;
            this.Log("treaty_probe", "stage=" + DiplomacyFeature.Safe(stage) + "|status=degraded|reason=" + DiplomacyFeature.Safe(exception.GetType().Name + ":" + exception.Message));
        }

        /// <summary>
        /// The subject is restored before any field is cleared, while the probe state it may depend
        /// on is still intact.
        /// </summary>
        private void ResetV2ProbeState()
        {
            this.RestoreV2ProbeSubject("map_reset");
            this._v2ProbeStage = DiplomacyFeature.V2ProbeStage.Idle;
            // After a reset the probe is Idle, with Territory queued as the next stage.
            this._v2ProbePendingStage = DiplomacyFeature.V2ProbeStage.Territory;
            // long.MinValue marks both ticks as not yet set.
            this._v2ProbeStartedTick = long.MinValue;
            this._v2ProbeNextStageTick = long.MinValue;
            this._v2ProbeSampleIndex = 0;
            this._v2ProbeLogLines = 0;
            this._v2ProbeDegraded = false;
            // Clearing this lets ProbeV2Territory run again on the new map.
            this._v2ProbeTerritoryLogged = false;
            this._v2ProbeSeries = null;
            this._v2ProbeMoveOrdersSeen = 0;
            this._v2ProbeMoveRedirected = 0;
            this._v2ProbeMoveRepeated = 0;
            this._v2ProbeMoveLastTick.Clear();
        }

        private static readonly int[] SendableGoods = new int[]
        {
            2,
            3,
            4,
            6,
            7,
            9,
            10,
            11,
            12,
            13,
            14,
            15,
            16,
            17,
            18,
            19,
            20,
            21,
            22,
            23,
            24
        };

        private static readonly string[] StandardLordSpeechPrefixes = new string[]
        {
            "all", "all", "all", "all", "all",
            "sa", "ca", "su", "ri", "fr",
            "ph", "wa", "em", "ni", "sh",
            "ma", "ab", "je", "se", "no",
            "ka", "cn", "tr", "sg", "li",
            "cr", "ba", "bu", "sr", "sb"
        };

        /// <summary>
        /// Static, so one lock object is shared by every instance of the feature.
        /// </summary>
        private static readonly object OwnerGate = new object();

        /// <summary>
        /// Nine lane names, held in a fixed order.
        /// </summary>
        private static readonly string[] LaneNames = new string[]
        {
            "frame",
            "simulation",
            "native",
            "maploader",
            "save",
            "input",
            "ui_panel",
            "ui_dialog",
            "lifecycle"
        };

        /// <summary>
        /// Static, so one lock object is shared by every instance of the feature.
        /// </summary>
        private static readonly object NativeInventoryBindingGate = new object();

        private static readonly int[] V2IncursionBands = new int[]
        {
            18,
            36,
            72,
            144
        };

        private static readonly int[] V2ProbeSampleOffsets = new int[]
        {
            1,
            2,
            4,
            8,
            16,
            32,
            64,
            128,
            192
        };

        /// <summary>
        /// Bridges team reads and writes to GamePlayerManagerAPI. Reads call the game directly.
        /// </summary>
        private sealed class TeamPort : IDiplomacyTeamPort
        {
            public int GetTeam(int playerId)
            {
                return GamePlayerManagerAPI.Instance.GetPlayerTeam(playerId);
            }

            public void SetTeam(int playerId, int team)
            {
                // The native diplomacy section check runs before the write. If it throws,
                // SetPlayerTeam is never reached.
                DiplomacyFeature.RequireNativeDiplomacySection();
                GamePlayerManagerAPI.Instance.SetPlayerTeam(playerId, team);
            }
        }

        /// <summary>
        /// Mutable record of one goods transfer: the amounts before the transfer, what completion
        /// observed, and the rollback and progress state.
        /// </summary>
        private sealed class NativeTransferProbe
        {
            internal int SenderPlayer;
            internal int TargetPlayer;
            internal int GoodId;
            internal int Amount;
            internal int SenderBefore;
            internal int RecipientBefore;
            internal long StartedTick;
            internal bool AlliedNativeTransfer;
            internal bool CompletionObserved;
            internal bool CompletionPostInventoryExact;
            internal bool? CompletionReturnHint;
            internal int CompletionSenderAmount;
            internal int CompletionRecipientAmount;
            internal bool DirectAtomicTransfer;
            internal DiplomacyTransferPurpose Purpose;
            internal bool RollbackPending;
            internal DiplomacyTransferProgress Progress;
            /// <summary>
            /// Starts at -1 until a game day is assigned.
            /// </summary>
            internal int GameDay = -1;
        }

        /// <summary>
        /// Snapshot of the pending team transition, the guard and verification partitions, and the
        /// coalition and relation lists. The lists are readonly references created empty and filled
        /// with Add.
        /// </summary>
        private sealed class DiplomacyManagedStateMemento
        {
            internal DiplomacyPendingTeamTransition PendingTeamTransition;
            internal long PendingTransitionGeneration;
            internal string PendingTransitionFingerprint;
            internal Dictionary<int, int> TransitionGuardPartition;
            internal Dictionary<int, int> TransitionVerificationPartition;
            internal long TransitionVerificationStartedTick;
            internal readonly List<CoalitionState> Coalitions = new List<CoalitionState>();
            internal readonly List<RelationState> Relations = new List<RelationState>();
        }

        /// <summary>
        /// State for one presented yes/no or OK dialog. The callbacks, a validity check, and the
        /// generation and fingerprint it was raised under are kept alongside the popup object once
        /// shown.
        /// </summary>
        private sealed class DiplomacyDialog
        {
            internal string Title;
            internal string Message;
            internal Action Yes;
            internal Action No;
            internal Action OnPresented;
            internal Func<bool> StillValid;
            internal bool IsOk;
            internal long Generation;
            internal string Fingerprint;
            internal string DecisionKey;
            internal bool Cancelled;
            internal object PresentedPopup;
            internal Action PresentedYes;
            internal Action PresentedNo;
        }

        /// <summary>
        /// Resolves, by reflection and only once, the game members used to read the AIC array, the
        /// current day and the cursor manager. The public accessors call Require first, so none of
        /// them touches an unresolved member.
        /// </summary>
        internal static class ScriptExtenderNativeBridge
        {
            private static readonly object Gate = new object();
            private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;
            private static bool _resolved;
            private static string _failure;
            private static MethodInfo _getAicArray;
            private static PropertyInfo _aicLength;
            private static MethodInfo _aicGetValue;
            private static MethodInfo _getCursorManager;
            private static PropertyInfo _cursorIsNull;
            private static MethodInfo _getCurrentDay;

            /// <summary>
            /// Thread-safe through Gate. The first call resolves and caches the outcome, and later
            /// calls return the cached failure text or success without retrying. Returns true when
            /// the failure text is null.
            /// </summary>
            internal static bool TryResolve(out string failure)
            {
                lock (Gate)
                {
                    if (_resolved)
                    {
                        failure = _failure;
                        return _failure == null;
                    }
                    _resolved = true;
                    _failure = Resolve();
                    failure = _failure;
                    return _failure == null;
                }
            }

            /// <summary>
            /// Returns null when every member matches. Otherwise it returns the name of the first
            /// member that is missing or has the wrong shape, and stops at that point. The checks
            /// require a readable int Length, a GetValue(int) that returns InternalAIC, a non-void
            /// GetCurrentDay, and a readable bool IsNull. Any exception is turned into
            /// "Type:message".
            /// </summary>
            private static string Resolve()
            {
                try
                {
                    _getAicArray = typeof(GameAIManagerAPI).GetMethod("GetAICArray", PublicInstance, null, Type.EmptyTypes, null);
                    if (_getAicArray == null) return "GameAIManagerAPI.GetAICArray()";
                    Type arrayType = _getAicArray.ReturnType;
                    _aicLength = arrayType.GetProperty("Length", PublicInstance);
                    _aicGetValue = arrayType.GetMethod("GetValue", PublicInstance, null, new Type[] { typeof(int) }, null);
                    if (_aicLength == null || _aicLength.PropertyType != typeof(int) || !_aicLength.CanRead) return arrayType.FullName + ".Length";
                    if (_aicGetValue == null || _aicGetValue.ReturnType != typeof(InternalAIC)) return arrayType.FullName + ".GetValue(int)";
                    _getCurrentDay = typeof(GameTimeManagerAPI).GetMethod("GetCurrentDay", PublicInstance, null, Type.EmptyTypes, null);
                    if (_getCurrentDay == null || _getCurrentDay.ReturnType == typeof(void)) return "GameTimeManagerAPI.GetCurrentDay()";
                    _getCursorManager = typeof(GamePlayerManagerAPI).GetMethod("GetCursorManager", PublicInstance, null, Type.EmptyTypes, null);
                    if (_getCursorManager == null) return "GamePlayerManagerAPI.GetCursorManager()";
                    Type cursorType = _getCursorManager.ReturnType;
                    _cursorIsNull = cursorType.GetProperty("IsNull", PublicInstance);
                    if (_cursorIsNull == null || _cursorIsNull.PropertyType != typeof(bool) || !_cursorIsNull.CanRead) return cursorType.FullName + ".IsNull";
                    return null;
                }
                catch (Exception ex) { return ex.GetType().Name + ":" + ex.Message; }
            }

            /// <summary>
            /// Converts a cached resolution failure into a MissingMemberException that carries the
            /// reason.
            /// </summary>
            private static void Require()
            {
                string reason;
                if (!TryResolve(out reason)) throw new MissingMemberException("script extender memory bridge is unavailable: " + reason);
            }

            /// <summary>
            /// A null day comes back as 0. Any other return is converted to long, which throws if
            /// the value is not convertible.
            /// </summary>
            internal static long CurrentDay()
            {
                Require();
                object raw = _getCurrentDay.Invoke(GameTimeManagerAPI.Instance, null);
                return raw == null ? 0L : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Fetches the AIC array anew on each call and reads its Length.
            /// </summary>
            internal static int AicCount()
            {
                Require();
                return (int)_aicLength.GetValue(_getAicArray.Invoke(GameAIManagerAPI.Instance, null), null);
            }

            /// <summary>
            /// Fetches the array anew on each call, so the count and the element can come from
            /// different fetches. Out-of-range indexes are left to the array's own GetValue.
            /// </summary>
            internal static InternalAIC Aic(int index)
            {
                Require();
                return (InternalAIC)_aicGetValue.Invoke(_getAicArray.Invoke(GameAIManagerAPI.Instance, null), new object[] { index });
            }

            /// <summary>
            /// Uses the player manager passed in, not GamePlayerManagerAPI.Instance.
            /// </summary>
            internal static bool CursorManagerIsNull(GamePlayerManagerAPI players)
            {
                Require();
                return (bool)_cursorIsNull.GetValue(_getCursorManager.Invoke(players, null), null);
            }
        }

        /// <summary>
        /// Immutable view of which players 1 to 8 are members and which pairs protect each other.
        /// Each is held as a bitmask where bit p stands for player p.
        /// </summary>
        internal sealed class CombatProtectionSnapshot
        {
            private readonly int[] _rows;
            internal readonly long Session;
            private readonly int _members;

            internal CombatProtectionSnapshot(long session, int members, int[] rows)
            {
                Session = session;
                // Masking with 0x1FE keeps bits 1 to 8 and drops bit 0 and every higher bit.
                // Example: 0x3FF becomes 0x1FE.
                _members = members & 0x1FE;
                _rows = new int[9];
                // The rows are copied into a fresh array of nine. A shorter input leaves the
                // remaining rows at zero, a longer one is cut at nine, and a null input gives
                // all-zero rows. Later changes to the caller's array are not seen.
                if (rows != null) Array.Copy(rows, _rows, Math.Min(rows.Length, _rows.Length));
            }

            internal bool Contains(int player)
            {
                return player >= 1 && player <= 8 &&
                    (_members & (1 << player)) != 0;
            }

            /// <summary>
            /// Protection is one-way. Only first's row is checked for second's bit. Example:
            /// rows[2] = 0x20 with players 2 and 5 as members makes Protects(2,5) true, while
            /// Protects(5,2) depends on rows[5].
            /// </summary>
            internal bool Protects(int first, int second)
            {
                return first != second && Contains(first) && Contains(second) &&
                    (_rows[first] & (1 << second)) != 0;
            }

            internal bool HasProtectionFor(int player)
            {
                // True when the player's row has a bit for any member. Bits for non-members are
                // ignored.
                return Contains(player) && (_rows[player] & _members) != 0;
            }

            internal bool AnyProtection
            {
                get
                {
                    // Checks players 1 to 8 and stops at the first one with protection.
                    for (int player = 1;
                        player <= 8; player++)
                        if (HasProtectionFor(player)) return true;
                    return false;
                }
            }

            /// <summary>
            /// Session 0 with no members, so every query on it returns false.
            /// </summary>
            internal static readonly CombatProtectionSnapshot Empty =
                new CombatProtectionSnapshot(0L, 0, new int[9]);
        }

        /// <summary>
        /// Releases a monitor the creating thread already holds. The constructor does not enter it,
        /// so the caller must enter the monitor before creating the lease.
        /// </summary>
        private sealed class NativeInventoryLease : IDisposable
        {
            private object _monitor;
            private readonly int _ownerThreadId;

            internal NativeInventoryLease(object monitor)
            {
                _monitor = monitor;
                _ownerThreadId = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Dispose can be called more than once. A null monitor returns early, and
            /// Interlocked.Exchange lets only one call reach Monitor.Exit. Disposing on another
            /// thread throws before the exchange, so the lease stays held. This matches
            /// Monitor.Exit, which would also throw on a non-owning thread.
            /// </summary>
            public void Dispose()
            {
                if (Volatile.Read(ref _monitor) == null) return;
                if (Environment.CurrentManagedThreadId != _ownerThreadId)
                    throw new InvalidOperationException(
                        "Native inventory lease must be disposed on its acquiring thread.");
                object monitor = Interlocked.Exchange(ref _monitor, null);
                if (monitor != null) Monitor.Exit(monitor);
            }
        }

        /// <summary>
        /// Tracks whether a panel command can still run. _state is 0 while pending, 1 once
        /// cancelled and 2 once claimed. Cancellation happens when the view model is no longer
        /// MainViewModel.Instance or its allies panel is hidden.
        /// </summary>
        private sealed class DiplomacyPanelCommandLifetime : IDisposable
        {
            private readonly MainViewModel _viewModel;
            private int _state;
            private int _subscribed;

            internal DiplomacyPanelCommandLifetime(MainViewModel viewModel)
            {
                _viewModel = viewModel;
                // Without a view model the lifetime is cancelled at once and never subscribes.
                if (viewModel == null) { _state = 1; return; }
                // The subscribed flag is set before attaching the handler. If the
                // ObserveVisibility call right after cancels, Detach then sees 1 and unsubscribes
                // instead of leaving the handler attached.
                Volatile.Write(ref _subscribed, 1);
                viewModel.PropertyChanged += OnPropertyChanged;
                ObserveVisibility();
            }

            /// <summary>
            /// Re-checks visibility on each read, so a hidden panel is reported even if no change
            /// event arrived.
            /// </summary>
            internal bool Cancelled { get { ObserveVisibility(); return Volatile.Read(ref _state) == 1; } }

            internal bool TryClaim()
            {
                // Only a pending lifetime can move to claimed, and only one caller can do so. The
                // handler is detached after a successful claim.
                if (Cancelled || Interlocked.CompareExchange(ref _state, 2, 0) != 0) return false;
                Detach();
                return true;
            }

            private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (!ReferenceEquals(sender, _viewModel)) return;
                // A null or empty property name is treated as "all properties changed", so
                // visibility is checked again.
                if (args == null || string.IsNullOrEmpty(args.PropertyName) ||
                    args.PropertyName == "AlliesPanelVisible") ObserveVisibility();
            }

            private void ObserveVisibility()
            {
                // Acts only while pending. A claimed lifetime is not cancelled by later visibility
                // changes.
                if (Volatile.Read(ref _state) == 0 && (_viewModel == null ||
                    !ReferenceEquals(_viewModel, MainViewModel.Instance) || !_viewModel.AlliesPanelVisible))
                    Dispose();
            }

            private void Detach()
            {
                // Exchange ensures the handler is removed at most once, even when TryClaim and
                // Dispose race.
                if (Interlocked.Exchange(ref _subscribed, 0) != 0)
                    _viewModel.PropertyChanged -= OnPropertyChanged;
            }

            public void Dispose()
            {
                // Moves only pending to cancelled. A claimed lifetime keeps state 2 and so does
                // not report Cancelled.
                Interlocked.CompareExchange(ref _state, 1, 0);
                Detach();
            }
        }

        /// <summary>
        /// Immutable goods command captured from the panel. Allied is read from the relation at
        /// construction.
        /// </summary>
        private sealed class PendingGoodsCommand
        {
            internal readonly object Panel;
            internal readonly long Generation;
            internal readonly string Fingerprint;
            internal readonly int LocalPlayer, TargetPlayer, SelectionPlayer, GoodId, Amount;
            internal readonly bool Allied;
            internal readonly RelationState Relation;
            internal readonly GoodsDemand Demand, DemandQuote;
            internal readonly DiplomacyFeature.DiplomacyPanelCommandLifetime Lifetime;
            internal PendingGoodsCommand(object panel, long generation, string fingerprint, int localPlayer,
                int targetPlayer, int selectionPlayer, int goodId, int amount, RelationState relation,
                GoodsDemand demand)
            {
                Panel = panel; Generation = generation; Fingerprint = fingerprint;
                LocalPlayer = localPlayer; TargetPlayer = targetPlayer; SelectionPlayer = selectionPlayer;
                GoodId = goodId; Amount = amount; Relation = relation; Allied = relation.Allied;
                Demand = demand;
                // DemandQuote holds what CopyDemand returned at construction, while Demand keeps
                // the passed reference.
                DemandQuote = DiplomacyFeature.CopyDemand(demand);
                // The lifetime is bound to the view model current at construction. If the allies
                // panel is not visible then, the command starts out cancelled.
                Lifetime = new DiplomacyFeature.DiplomacyPanelCommandLifetime(MainViewModel.Instance);
            }
        }

        /// <summary>
        /// Outcome of a goods request for one player. LastVisibleDay starts at -1 and
        /// VisibleDaysRemaining at 3.
        /// </summary>
        private sealed class V2GoodsOutcome
        {
            internal int Player;
            internal int LastVisibleDay = -1;
            internal int VisibleDaysRemaining = 3;
            internal int Day;
            internal long Generation;
            internal long Sequence;
            internal string Fingerprint;
            internal string Reason;
            internal bool CancelledOrder;
        }

        private sealed class DeferredDiplomacySpeech
        {
            internal string Key;
            internal string CoalitionId;
            internal string MediaTag;
            internal string FileStem;
            internal long Generation;
            internal string Fingerprint;
        }

        /// <summary>
        /// Captures a relationship decision as it was offered, with the coalition, kind, contract
        /// and the generation it came from.
        /// </summary>
        private sealed class RelationshipDecisionQuote
        {
            internal DiplomacyV2RelationshipDecisionKind Kind;
            internal string CoalitionId, Fingerprint, Contract, Names;
            internal int LocalPlayer, TargetPlayer;
            internal long Generation;

            internal string Key
            {
                // Alliance offers are keyed by coalition alone, while other kinds also carry the
                // kind name and contract. Example: coalition "c7" gives "alliance_offer:c7", or
                // "relationship:c7:" followed by the kind and contract for any other kind.
                get { return Kind == DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer ?
                    "alliance_offer:" + CoalitionId :
                    "relationship:" + CoalitionId + ":" + Kind + ":" + Contract; }
            }
        }

        private sealed class V2DemandPackageLine
        {
            internal int GoodId;
            internal int Amount;
            internal int SenderBefore;
            internal int RecipientBefore;
        }

        private sealed class V2WorldForceUnit
        {
            internal int X;
            internal int Y;
            internal long MilitaryValue;
        }

        /// <summary>
        /// A treaty zone anchored at X and Y, with its owner, its bloc side and its castle
        /// boundary.
        /// </summary>
        private sealed class V2TreatyZone
        {
            internal int Owner;
            internal int X;
            internal int Y;
            internal bool LocalBloc;
            internal DiplomacyCastleBoundary Boundary;
        }

        private sealed class V2TribeRecall
        {
            internal int Owner;
            internal uint GlobalId;
            internal V2TreatyZone Home;
        }

        private sealed class V2CounterpartHit
        {
            internal int Owner;
            internal long Distance;
            internal bool Treaty;
        }

        /// <summary>
        /// State of one order sent to an ally. The day fields start at -1 until set, and
        /// ResponseDaysRemaining starts at 3.
        /// </summary>
        private sealed class V2AllyOrder
        {
            internal int Opcode, Consulted, Target, Requester, RequestedDay;
            internal long Generation, Epoch, DispatchedTick, ReplySequence;
            internal bool? Accepted;
            internal bool SupplyVoice, NativeDecision, ObservedActive;
            internal int DispatchedDay = -1, EndedDay = -1, LastVisibleDay = -1;
            internal int ResponseDaysRemaining = 3;
            internal int LordId;
        }

        /// <summary>
        /// Snapshot of a relation's agreement, taken when a treaty intent is recorded. The
        /// constructor reads relation.V2 without a null check, so both relation and V2 must be
        /// non-null.
        /// </summary>
        private sealed class V2TreatyIntentTarget
        {
            internal readonly string CoalitionId;
            internal readonly DiplomacyV2AgreementKind Agreement;
            internal readonly int UntilDay, BrokenAgreements, ManualTreatyEnds, Local;
            internal readonly long Generation, Epoch;
            internal V2TreatyIntentTarget(RelationState relation, long generation, long epoch, int local)
            {
                CoalitionId = relation.CoalitionId;
                Agreement = relation.V2.Agreement;
                UntilDay = relation.V2.AgreementUntilDay;
                BrokenAgreements = relation.V2.BrokenAgreements;
                ManualTreatyEnds = relation.V2.ManualTreatyEnds;
                Generation = generation;
                Epoch = epoch;
                Local = local;
            }

            /// <summary>
            /// Compares the coalition and the four agreement fields only. Generation, Epoch and
            /// Local are not part of the match. A null relation or V2 never matches.
            /// </summary>
            internal bool Matches(RelationState relation)
            {
                return relation != null && relation.CoalitionId == CoalitionId && relation.V2 != null &&
                    relation.V2.Agreement == Agreement && relation.V2.AgreementUntilDay == UntilDay &&
                    relation.V2.BrokenAgreements == BrokenAgreements &&
                    relation.V2.ManualTreatyEnds == ManualTreatyEnds;
            }
        }

        private sealed class V2HumanWarIntent
        {
            internal V2TreatyIntentTarget Treaty;
            internal readonly Dictionary<int, uint> SelectedTribes = new Dictionary<int, uint>();
            internal int TargetPlayer, UnitId, BuildingId, TileId, X, Y;
            internal uint TargetGlobalId;
        }

        /// <summary>
        /// Per-command scratch state: the ids under the cursor, the tribes allowed to act, and any
        /// war intent built from them.
        /// </summary>
        private sealed class V2HumanCommandFrame
        {
            internal int[] UnderCursor;
            internal readonly HashSet<int> AllowedTribes = new HashSet<int>();
            internal V2HumanWarIntent Intent;
        }

        private sealed class V2MilitaryPosition
        {
            internal int Owner, X, Y;
            internal long Value;
        }

        private sealed class V2GoodsRequest
        {
            internal object Panel;
            internal long Generation, Epoch;
            internal string Fingerprint, Coalition;
            internal int LocalPlayer, Target, Good, Amount;
            internal bool ReturnToOverview, Confirmed;
            internal DiplomacyFeature.DiplomacyPanelCommandLifetime Lifetime;
        }
        private sealed class V2GoodsRequestInvocation
        {
            internal DiplomacyFeature Owner;
            internal object Panel;
            internal string Command;
            /// <summary>
            /// PermitOriginal starts true.
            /// </summary>
            internal bool DeferExit, PermitOriginal = true;
        }
        /// <summary>
        /// Collects repeated breach notices for one coalition: first and last day, counter and
        /// detail, plus the count.
        /// </summary>
        private sealed class V2DeferredBreachNotice
        {
            internal string CoalitionId, Fingerprint, FirstDetail, LastDetail, Key;
            internal int[] Members;
            internal int FirstDay, LastDay, FirstCounter, LastCounter, Count;
            internal long Generation, Epoch;
            internal bool Enqueued;
        }

        /// <summary>
        /// A fealty command waiting to run. Execute is the action, and StillCurrent the check tied
        /// to the stored generation, fingerprint and lifetime.
        /// </summary>
        private sealed class PendingV2FealtyCommand
        {
            internal long Generation;
            internal string Fingerprint;
            internal object Panel; internal int Player, Selection; internal bool Overview;
            internal DiplomacyFeature.DiplomacyPanelCommandLifetime Lifetime;
            internal Action Execute;
            internal Func<bool> StillCurrent;
            internal string DecisionKey;
            internal long QueuedTick;
        }

        /// <summary>
        /// The probed tribe with the values read from it at selection. The Written and Cleared
        /// flags start false.
        /// </summary>
        private sealed class V2ProbeSubject
        {
            internal int TribeId;
            internal int Owner;
            internal bool StanceWritten;
            internal TribeStance OriginalStance;
            internal bool AttackNearestWritten;
            internal bool OriginalAttackNearest;
            internal bool TargetCleared;
            internal ushort OriginalTargetUnitId;
            internal uint OriginalTargetOwner;
        }
    }
}
