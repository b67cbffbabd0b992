/*
 * Lets the local player command AI allies through per-ally order slots for players 1 to 8, and
 * turns the player's own attack commands on treaty partners into treaty breaches. PumpV2AllyOrders
 * claims each queued order, checks it, and sends it to the engine as an AI_Order game action
 * inside the native inventory section. It then publishes replies into a sequence-ordered slot,
 * logs them, and queues a spoken answer. The Harmony patches on TroopSelection, preDLLCallActions
 * and run capture a right-click command aimed at a treaty-protected player as a war intent.
 * PumpV2HumanWarIntents turns that intent into a broken agreement, and
 * AllowV2CapturedHumanTribeOrder approves the matching tribe orders once per frame. Four building
 * event subscriptions only raise a castle-refresh flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using R3;
using UnityEngine;
using SHCDESE.API;
using SHCDESE.EventAPI;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Runs three passes over slots 1 to 8, where the slot index is the consulted ally. The
        /// first pass retires or dispatches orders. The second, gated by CanPresentDiplomacyUi,
        /// takes the published replies. The third plays any queued voice answers.
        /// </summary>
        void PumpV2AllyOrders()
        {
            for (var consulted = 1; consulted <= 8; consulted++)
            {
                // An in-flight order is one already sent to the engine that is waiting for its
                // reply window. Each clear uses CompareExchange, so an order that replaced this
                // one in the meantime is never removed by mistake.
                var inFlight = Volatile.Read(ref _v2AllyInFlight[consulted]);
                if (inFlight != null)
                {
                    if (!V2AllyOrderIsCurrent(inFlight, consulted) || !_mapActive || _mapDisabled)
                    {
                        // A stale in-flight order is dropped with no reply, because the session,
                        // map or ally state it belonged to no longer holds.
                        Interlocked.CompareExchange(ref _v2AllyInFlight[consulted], null, inFlight);
                        continue;
                    }
                    // While an order waits for its reply window, no new order for this ally is
                    // dispatched.
                    if (ReadSimulationTick() - inFlight.DispatchedTick < V2AllyReplyWaitTicks) continue;
                    // Once the window has passed, the order is released. It is published as its
                    // own reply only if nothing newer arrived, and it carries whatever Accepted
                    // value it holds, which the log shows as unconfirmed when null. For example,
                    // with a 100-tick window and dispatch at tick 500, the order still waits at
                    // tick 599 and is released at tick 600.
                    Interlocked.CompareExchange(ref _v2AllyInFlight[consulted], null, inFlight);
                    if (Volatile.Read(ref _v2AllyReplies[consulted]) == null)
                        PublishV2AllyOrderReply(inFlight);
                }
                var order = Volatile.Read(ref _v2AllyOrders[consulted]);
                if (order == null) continue;
                // Orders from an earlier session generation or map epoch, or from another
                // requester, are discarded and never answered.
                if (!_mapActive || _mapDisabled || order.Generation != _sessionGeneration ||
                    order.Epoch != _mapEpoch || order.Requester != _localPlayer)
                {
                    Interlocked.CompareExchange(ref _v2AllyOrders[consulted], null, order);
                    continue;
                }
                // While a team transition or inventory restore is pending, the order stays queued
                // for a later pump.
                if (_pendingTeamTransition != null || _inventoryRestorePending) continue;
                // Break, not continue: if the native section is busy, no later ally could enter
                // it either. The reply pass below still runs.
                if (!TryEnterNativeInventorySection(out var section)) break;
                using (section)
                {
                    // Claims the order. If another thread replaced or cleared the slot after it
                    // was read, this pass leaves it alone.
                    if (!ReferenceEquals(Interlocked.CompareExchange(ref _v2AllyOrders[consulted], null, order), order))
                        continue;
                    // A negative last processed day is clamped to 0. DispatchedTick starts the
                    // reply window checked above.
                    order.DispatchedDay = Math.Max(0, _lastProcessedDay);
                    order.DispatchedTick = ReadSimulationTick();
                    try
                    {
                        // The consulted player must be alive and allied in the coalition. For
                        // opcodes 1 to 6, the target must also be a living player in slots 1 to 8.
                        // A failed check is answered as declined without calling the engine.
                        if (!IsAlivePlayer(order.Consulted) || !IsCoalitionAllied(order.Consulted) ||
                            (order.Opcode >= 1 && order.Opcode <= 6 &&
                             (order.Target < 1 || order.Target > 8 || !IsAlivePlayer(order.Target))))
                        {
                            order.Accepted = false;
                            PublishV2AllyOrderReply(order);
                            continue;
                        }
                        order.LordId = (int)GamePlayerManagerAPI.Instance.GetAILord(order.Consulted);
                        // For attack-range opcodes, AuthorizeV2AllyAttack may break a treaty with
                        // the target before the engine receives the order.
                        if (order.Opcode >= 1 && order.Opcode <= 6)
                            AuthorizeV2AllyAttack(order);
                        // Every order except a withdrawal is tracked in flight before the call, so
                        // the reply window covers it even if a native decision arrives during the
                        // call.
                        if (order.Opcode != 10)
                            Volatile.Write(ref _v2AllyInFlight[consulted], order);
                        // Holds the order only for the duration of the native call; the finally
                        // block clears it even when the call throws.
                        _v2DispatchingAllyOrder = order;
                        int result = EngineInterface.GameAction(Enums.GameActionCommand.AI_Order,
                            order.Opcode, order.Consulted, order.Target);
                        // A withdrawal is answered by the action's own result.
                        if (order.Opcode == 10)
                        {
                            order.Accepted = result != 0;
                            PublishV2AllyOrderReply(order);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed dispatch is reported as unconfirmed. Its in-flight entry is
                        // removed so the reply window does not publish it a second time.
                        order.Accepted = null;
                        Interlocked.CompareExchange(ref _v2AllyInFlight[consulted], null, order);
                        PublishV2AllyOrderReply(order);
                        V2NoteVassalOrderFault("dispatch", ex);
                    }
                    finally
                    {
                        _v2DispatchingAllyOrder = null;
                    }
                }
            }

            // Without a presentable diplomacy UI, replies stay in their slots and are neither
            // logged nor voiced until a later pump.
            if (!CanPresentDiplomacyUi) return;
            for (var consulted = 1; consulted <= 8; consulted++)
            {
                // Exchange takes the reply and empties the slot in one step, so a reply published
                // concurrently is not lost.
                var reply = Interlocked.Exchange(ref _v2AllyReplies[consulted], null);
                if (reply == null)
                {
                    ObserveV2AllyOrderStatus(consulted);
                    continue;
                }
                // Replies from an earlier session or map, or that arrive while the map is
                // inactive, are dropped silently.
                if (!V2AllyOrderIsCurrent(reply, consulted) || !_mapActive || _mapDisabled) continue;
                if (reply.NativeDecision && !IsCoalitionAllied(consulted)) continue;
                var pendingOrder = Volatile.Read(ref _v2AllyInFlight[consulted]);
                // A native decision settles a pending managed order when both are defences, or
                // both are non-defences aimed at the same target. The chained == compares whether
                // each opcode is 11. For example, a pending attack on player 3 is cleared by a
                // native attack decision on 3, but it is kept when the native decision is a
                // defence.
                if (pendingOrder != null && reply.NativeDecision && pendingOrder.Opcode == 11 ==
                    (reply.Opcode == 11) && (reply.Opcode == 11 || pendingOrder.Target == reply.Target))
                {
                    Interlocked.CompareExchange(ref _v2AllyInFlight[consulted], null, pendingOrder);
                }
                // Keeps only the latest reply per ally, whatever its outcome, for
                // ObserveV2AllyOrderStatus.
                _v2AllyOrderStatus[consulted] = reply;
                ObserveV2AllyOrderStatus(consulted);
                Log("ally_order",
                    "consulted=" + consulted.ToString(CultureInfo.InvariantCulture) +
                    "|target=" + reply.Target.ToString(CultureInfo.InvariantCulture) +
                    "|requester=" + reply.Requester.ToString(CultureInfo.InvariantCulture) +
                    "|kind=" + (reply.Opcode == 11 ? "defend" : reply.Opcode == 10 ? "withdraw" : "attack") +
                    "|origin=" + (reply.NativeDecision ? "native_evaluation" : "managed_dispatch") +
                    "|day=" + reply.DispatchedDay.ToString(CultureInfo.InvariantCulture) +
                    "|status=" + (reply.Accepted.HasValue
                        ? (reply.Accepted.Value ? "accepted" : "declined")
                        : "unconfirmed"));
                // Only replies with a known outcome are voiced. A newer reply replaces an unplayed
                // voice for the same ally.
                if (reply.SupplyVoice && reply.Accepted.HasValue)
                    _v2AllyVoices[consulted] = reply;
            }
            for (var consulted = 1; consulted <= 8; consulted++)
            {
                var voice = _v2AllyVoices[consulted];
                if (voice != null && PlayV2AllyOrderReply(voice))
                    _v2AllyVoices[consulted] = null;
            }
        }

        /// <summary>
        /// Returns false only when the native section cannot be entered, so the voice stays queued
        /// and is retried on the next pump. A stale reply, a dead ally or a failed lord lookup
        /// returns true, which discards the voice.
        /// </summary>
        bool PlayV2AllyOrderReply(V2AllyOrder reply)
        {
            var defence = reply.Opcode == 11;
            // Only Accepted == true selects the positive line. The pump queues voices only when
            // Accepted has a value, so false is the practical refusal case.
            var speechKey = reply.Accepted == true
                ? (defence ? "SK_WILL_SEND_TROOPS" : "SK_WILL_ATTACK_ENEMY")
                : (defence ? "SK_CANT_HELP" : "SK_CANT_ATTACK");
            var standardSuffix = reply.Accepted == true
                ? (defence ? "helpsent" : "willattack")
                : (defence ? "nohelp" : "noattack");
            int lord;
            if (!TryEnterNativeInventorySection(out var section)) return false;
            try
            {
                using (section)
                {
                    if (!V2AllyOrderIsCurrent(reply, reply.Consulted) || !IsAlivePlayer(reply.Consulted))
                        return true;
                    lord = (int)GamePlayerManagerAPI.Instance.GetAILord(reply.Consulted);
                }
            }
            catch (Exception ex) { V2NoteVassalOrderFault("reply_identity", ex); return true; }
            // Lords 30 to 37 use a key of the form "*slot*key" built from the consulted slot
            // number. Other lords use a wav path whose prefix comes from
            // StandardLordSpeechPrefixes, or "all" when the lord is outside the table. For
            // example, a lord with prefix P accepting a defence plays fx\speech\P_helpsent_01.wav.
            var speech = lord >= 30 && lord <= 37
                ? "*" + reply.Consulted.ToString(CultureInfo.InvariantCulture) + "*" + speechKey
                : "fx\\speech\\" +
                  (lord >= 0 && lord < StandardLordSpeechPrefixes.Length
                      ? StandardLordSpeechPrefixes[lord]
                      : "all") +
                  "_" + standardSuffix + "_01.wav";
            // Speech is played after the native section has been left. A missing SFXManager just
            // skips playback, and the voice still counts as handled.
            try { if (!ReferenceEquals(SFXManager.instance, null)) SFXManager.instance.playSpeech(1, speech, 1.0f, false, false); }
            catch (Exception ex) { V2NoteVassalOrderFault("reply", ex); }
            return true;
        }

        /// <summary>
        /// Publishes a reply without locking, so the slot only ever moves to a higher sequence. A
        /// sequence is assigned once, with 0 meaning none yet, so republishing the same order keeps
        /// its number. If the slot already holds sequence 7, publishing 5 does nothing and
        /// publishing 9 replaces it. The loop retries when another publisher changed the slot
        /// between the read and the swap.
        /// </summary>
        void PublishV2AllyOrderReply(V2AllyOrder reply)
        {
            if (reply.ReplySequence == 0L)
                reply.ReplySequence = Interlocked.Increment(ref _v2AllyReplySequence);
            while (true)
            {
                var current = Volatile.Read(ref _v2AllyReplies[reply.Consulted]);
                if (current != null && current.ReplySequence >= reply.ReplySequence) return;
                if (ReferenceEquals(
                    Interlocked.CompareExchange(ref _v2AllyReplies[reply.Consulted], reply, current),
                    current)) return;
            }
        }

        /// <summary>
        /// Records a decision made by the native AI as a reply, marked NativeDecision. Defence
        /// decisions become opcode 11 aimed at the requester, and attack decisions become opcode 1.
        /// Shared fields are read with Volatile.Read. Calls for another requester, an inactive map,
        /// a slot outside 1 to 8, or an attack without a valid target are ignored.
        /// </summary>
        void NoteV2AllyOrderDecision(bool defend, int consulted, int requester, int target,
            bool accepted, bool supplyVoice)
        {
            if (consulted < 1 || consulted > 8 || requester != Volatile.Read(ref _localPlayer) ||
                !Volatile.Read(ref _mapActive) || Volatile.Read(ref _mapDisabled) ||
                (!defend && (target < 1 || target > 8))) return;
            var day = Math.Max(0, Volatile.Read(ref _lastProcessedDay));
            PublishV2AllyOrderReply(new V2AllyOrder
            {
                Opcode = defend ? 11 : 1,
                Consulted = consulted,
                Requester = requester,
                Target = defend ? requester : target,
                NativeDecision = true,
                Accepted = accepted,
                SupplyVoice = supplyVoice,
                RequestedDay = day,
                DispatchedDay = day,
                Generation = Volatile.Read(ref _sessionGeneration),
                Epoch = Volatile.Read(ref _mapEpoch)
            });
        }

        /// <summary>
        /// Acts only when the target's coalition has a non-allied relation whose treaty still
        /// protects requester against target. In that case it records a treacherous-attack breach
        /// and drops the coalition's pending agreement safety. It then queues a breach notice,
        /// rebuilds treaty zones and republishes the combat protection snapshot. In every other
        /// case it does nothing.
        /// </summary>
        void AuthorizeV2AllyAttack(V2AllyOrder order)
        {
            var consulted = order.Consulted;
            var requester = order.Requester;
            var target = order.Target;
            if (requester != _localPlayer || !IsCoalitionAllied(consulted) || !IsAlivePlayer(target) ||
                !_playerCoalition.TryGetValue(target, out var targetCoalition) ||
                !_relations.TryGetValue(targetCoalition, out var relation) ||
                relation.Allied || !V2TreatyProtectsPlayers(requester, target)) return;
            DiplomacyV2StateMachine.BreakAgreementByPlayer(relation, Math.Max(0, _lastProcessedDay),
                _coalitions[targetCoalition].Target, DiplomacyV2BreachKind.TreacherousAttack, _rules);
            _v2PendingAgreementSafety.Remove(targetCoalition);
            QueueV2BreachNotice(targetCoalition, target,
                "command=ally_attack|consulted=" + consulted.ToString(CultureInfo.InvariantCulture) +
                "|target_player=" + target.ToString(CultureInfo.InvariantCulture));
            RefreshV2TreatyZones(Math.Max(0, _lastProcessedDay));
            PublishCombatProtectionSnapshot();
        }

        /// <summary>
        /// Resolves the three exact engine overloads by reflection and checks their return types.
        /// It must succeed before ApplyV2HumanOrders, which patches these methods, and failure
        /// names the reason for the caller.
        /// </summary>
        bool PrepareV2HumanOrders(out string failure)
        {
            _v2TroopSelectionTarget = typeof(EngineInterface).GetMethod("TroopSelection",
                BindingFlags.Public | BindingFlags.Static, null, new[] {
                typeof(int), typeof(bool), typeof(bool), typeof(int[]), typeof(bool), typeof(bool),
                typeof(int[]), typeof(int), typeof(int), typeof(bool), typeof(int[])
            }, null);
            _v2PreDllActionsTarget = typeof(EditorDirector).GetMethod("preDLLCallActions",
                BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }, null);
            _v2RunTarget = typeof(EngineInterface).GetMethod("run", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(bool) }, null);
            // Every method must be found and have its expected return type; one mismatch fails the
            // whole preparation.
            failure = _v2TroopSelectionTarget != null && _v2TroopSelectionTarget.ReturnType == typeof(void) &&
                _v2PreDllActionsTarget != null && _v2PreDllActionsTarget.ReturnType == typeof(void) &&
                _v2RunTarget != null && _v2RunTarget.ReturnType == typeof(int)
                ? null : "pinned managed human-order signatures are unavailable";
            return failure == null;
        }

        void ApplyV2HumanOrders()
        {
            var bindings = BindingFlags.Static | BindingFlags.NonPublic;
            // The TroopSelection prefix opens a command frame, and the preDLLCallActions postfix
            // fills it with an intent. The run prefix and finalizer clear the frame around each
            // engine run.
            _harmony.Patch(_v2TroopSelectionTarget, prefix:
                new HarmonyMethod(typeof(DiplomacyFeature).GetMethod(nameof(V2TroopSelectionPrefix), bindings)));
            _harmony.Patch(_v2PreDllActionsTarget, postfix:
                new HarmonyMethod(typeof(DiplomacyFeature).GetMethod(nameof(V2PreDllActionsPostfix), bindings)));
            _harmony.Patch(_v2RunTarget,
                prefix: new HarmonyMethod(typeof(DiplomacyFeature).GetMethod(nameof(V2RunBegin), bindings)),
                finalizer: new HarmonyMethod(typeof(DiplomacyFeature).GetMethod(nameof(V2RunEnd), bindings)));
        }

        /// <summary>
        /// Removes only this instance's patches of each kind, checking each target for null, and
        /// then clears the captured state.
        /// </summary>
        void RollbackV2HumanOrders()
        {
            if (_v2TroopSelectionTarget != null) _harmony.Unpatch(_v2TroopSelectionTarget, HarmonyPatchType.Prefix, _harmony.Id);
            if (_v2PreDllActionsTarget != null) _harmony.Unpatch(_v2PreDllActionsTarget, HarmonyPatchType.Postfix, _harmony.Id);
            if (_v2RunTarget != null)
            {
                _harmony.Unpatch(_v2RunTarget, HarmonyPatchType.Prefix, _harmony.Id);
                _harmony.Unpatch(_v2RunTarget, HarmonyPatchType.Finalizer, _harmony.Id);
            }
            ClearV2HumanOrders();
        }

        void ClearV2HumanOrders()
        {
            // The arrays have nine entries so player numbers 1 to 8 index them directly; entry 0
            // stays unused.
            Volatile.Write(ref _v2TreatyIntentTargets, new V2TreatyIntentTarget[9]);
            for (var i = 1; i <= 8; i++) Interlocked.Exchange(ref _v2HumanWarIntents[i], null);
            _v2HumanCommandFrame = null;
        }

        /// <summary>
        /// Builds a fresh array of the players whose coalition treaty currently protects them and
        /// swaps it in whole, so readers never see a half-filled array. When the map is inactive or
        /// disabled, every entry is null.
        /// </summary>
        void PublishV2TreatyIntentSnapshot()
        {
            var targets = new V2TreatyIntentTarget[9];
            if (_mapActive && !_mapDisabled)
            {
                foreach (var player in _playerCoalition)
                {
                    if (player.Key < 1 || player.Key > 8 ||
                        !_relations.TryGetValue(player.Value, out var relation) ||
                        relation.V2 == null ||
                        !DiplomacyV2CombatRules.TreatyProtects(
                            relation.Allied, relation.V2.Agreement, relation.V2.AgreementUntilDay,
                            Math.Max(0, _lastProcessedDay))) continue;
                    // Each entry records the session generation, map epoch and local player, so a
                    // later intent can be checked against the state it was captured in.
                    targets[player.Key] = new V2TreatyIntentTarget(relation,
                        _sessionGeneration, _mapEpoch, _localPlayer);
                }
            }
            Volatile.Write(ref _v2TreatyIntentTargets, targets);
        }

        static void V2RunBegin() { _v2HumanCommandFrame = null; }
        /// <summary>
        /// Returns the exception unchanged, so it still propagates after the frame is cleared.
        /// </summary>
        static Exception V2RunEnd(Exception __exception)
        {
            _v2HumanCommandFrame = null;
            return __exception;
        }

        /// <summary>
        /// Each call resets the frame. Only command clicks continue: with the SH1 RTS control
        /// setting, __0 must be RightClick; otherwise __2 must be true. A true __4 or __5 ends the
        /// call. The cursor id array is cloned, or replaced with an empty one when null, so later
        /// engine changes cannot alter it.
        /// </summary>
        static void V2TroopSelectionPrefix(int __0, bool __2, bool __4, bool __5, int[] __6)
        {
            _v2HumanCommandFrame = null;
            if (!(ConfigSettings.Settings_SH1RTSControls
                ? __0 == (int)TroopSelectionMode.RightClick : __2) || __4 || __5) return;
            var owner = Volatile.Read(ref _activeOwner);
            if (owner == null || !Volatile.Read(ref owner._mapActive) || Volatile.Read(ref owner._mapDisabled)) return;
            owner.NoteLane(LaneInput);
            _v2HumanCommandFrame = new V2HumanCommandFrame
            {
                UnderCursor = __6 == null ? new int[0] : (int[])__6.Clone()
            };
        }

        /// <summary>
        /// Captures the intent only for a frame opened by the prefix and only while the native
        /// diplomacy section is held. Any exception discards the frame, so no tribe order is
        /// approved from it.
        /// </summary>
        static void V2PreDllActionsPostfix(ref int __0, ref int __1)
        {
            var frame = _v2HumanCommandFrame;
            if (frame == null) return;
            var owner = Volatile.Read(ref _activeOwner);
            if (owner == null || !IsNativeDiplomacySectionHeld) return;
            owner.NoteLane(LaneInput);
            try { owner.CaptureV2HumanWarIntent(frame, __0, __1); }
            catch { _v2HumanCommandFrame = null; }
        }

        /// <summary>
        /// Resolves the clicked target in this order: the first living unit under the cursor, else
        /// a living building on the tile, else the tile's owner when the tile has one. It records
        /// an intent only when the target player has a treaty entry and the local player has at
        /// least one selected, living, controllable combat unit.
        /// </summary>
        unsafe void CaptureV2HumanWarIntent(V2HumanCommandFrame frame, int x, int y)
        {
            var tiles = GameTileManagerAPI.Instance;
            if (!tiles.IsTileInsideMapBounds(x, y)) return;
            var targets = Volatile.Read(ref _v2TreatyIntentTargets);
            var units = GameUnitManagerAPI.Instance;
            int targetPlayer = 0, unitId = 0, buildingId = 0; uint targetGlobal = 0U;
            GameUnit* unit = null;
            foreach (var candidate in frame.UnderCursor)
            {
                if (units.IsValidId(candidate) && units.TryGetUnitById(candidate, ref unit) &&
                    unit != null && unit->r_AliveState == AliveState.Alive)
                {
                    targetPlayer = units.GetOwner(candidate);
                    unitId = candidate;
                    targetGlobal = unit->r_GlobalId;
                    break;
                }
            }
            var tileId = tiles.GetTileId(x, y);
            if (!tiles.IsValidTileId(tileId)) return;
            GameBuilding* tileBuilding = null;
            if (unitId == 0)
            {
                buildingId = tiles.GetTileBuildingId(tileId);
                var buildings = GameBuildingManagerAPI.Instance;
                if (buildingId > 0 && buildings.IsValidId(buildingId) &&
                    buildings.TryGetBuildingById(buildingId, ref tileBuilding) &&
                    tileBuilding != null && tileBuilding->r_AliveState == AliveState.Alive)
                {
                    targetPlayer = tileBuilding->r_PlayerIdOwner;
                    targetGlobal = tileBuilding->r_GlobalId;
                }
                else if ((tiles.GetTilePropertyFlag(tileId) & TilePropertyFlag.HasOwner) != 0)
                {
                    // Resets the building id so a tile-owner target whose building id was invalid
                    // or dead is not matched as a building later.
                    buildingId = 0;
                    targetPlayer = tiles.GetTilePlayerOwnerId(tileId);
                }
            }
            // Targets outside slots 1 to 8, players with no treaty entry, or entries whose local
            // player is outside 1 to 8 produce no intent.
            if (targetPlayer < 1 || targetPlayer > 8 || targets[targetPlayer] == null ||
                targets[targetPlayer].Local < 1 || targets[targetPlayer].Local > 8) return;
            var target = targets[targetPlayer];
            var intent = new V2HumanWarIntent
            {
                Treaty = target,
                TargetPlayer = targetPlayer,
                UnitId = unitId,
                BuildingId = buildingId,
                TargetGlobalId = targetGlobal,
                TileId = tileId,
                X = x,
                Y = y
            };

            var selected = false;
            var tribes = GameTribeManagerAPI.Instance;
            GameUnit* selectedUnit = null;
            foreach (var candidate in units.GetAllAliveUnits())
            {
                // A unit counts as selected only when it is owned by, controllable by and selected
                // by the local player, and is a combat unit.
                if (!units.IsValidId(candidate) || !units.TryGetUnitById(candidate, ref selectedUnit) ||
                    selectedUnit == null || selectedUnit->r_AliveState != AliveState.Alive ||
                    units.GetOwner(candidate) != target.Local ||
                    selectedUnit->r_ControllableForPlayerId != target.Local ||
                    selectedUnit->r_UnitSelected2 != target.Local ||
                    !IsCombatUnit(units.GetType(candidate))) continue;
                selected = true;
                var tribeId = selectedUnit->r_TribeId;
                // Records each selected unit's tribe with its global id, so a reused tribe id can
                // be rejected when tribe orders are checked.
                if (tribeId > 0 && tribes.IsValidId(tribeId) &&
                    tribes.TryGetTribeById(tribeId, out var selectedTribe) && selectedTribe != null &&
                    selectedTribe->r_PlayerIdOwner == target.Local)
                    intent.SelectedTribes[tribeId] = selectedTribe->r_GlobalId;
            }
            if (!selected) return;
            frame.Intent = intent;
            Interlocked.Exchange(ref _v2HumanWarIntents[targetPlayer], intent);
            // TryEnter avoids blocking inside the engine call. If the gate is held, the intent
            // stays queued in its slot for a later PumpV2HumanWarIntents call.
            if (!Monitor.TryEnter(_gate)) return;
            try { PumpV2HumanWarIntents(); }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Takes every queued intent and breaks the agreement only if the captured treaty still
        /// matches the current session, map, local player, coalition and relation and still
        /// protects the target. An intent that fails any check is discarded. Passing false for
        /// publishProtection leaves the snapshot publication to the caller.
        /// </summary>
        void PumpV2HumanWarIntents(bool publishProtection = true)
        {
            var changed = false;
            for (var player = 1; player <= 8; player++)
            {
                var intent = Interlocked.Exchange(ref _v2HumanWarIntents[player], null);
                if (intent == null) continue;
                var target = intent.Treaty;
                if (!_mapActive || _mapDisabled || target.Generation != _sessionGeneration ||
                    target.Epoch != _mapEpoch || target.Local != _localPlayer ||
                    !_playerCoalition.TryGetValue(player, out var coalition) ||
                    coalition != target.CoalitionId ||
                    !_relations.TryGetValue(coalition, out var relation) ||
                    !target.Matches(relation) || relation.V2 == null ||
                    !DiplomacyV2CombatRules.TreatyProtects(
                        relation.Allied, relation.V2.Agreement, relation.V2.AgreementUntilDay,
                        Math.Max(0, _lastProcessedDay))) continue;
                DiplomacyV2StateMachine.BreakAgreementByPlayer(relation, Math.Max(0, _lastProcessedDay),
                    _coalitions[coalition].Target, DiplomacyV2BreachKind.TreacherousAttack, _rules);
                _v2PendingAgreementSafety.Remove(coalition);
                QueueV2BreachNotice(coalition, player, "command=human_release|target_player=" + player);
                changed = true;
            }
            if (changed && publishProtection) PublishCombatProtectionSnapshot();
        }

        /// <summary>
        /// Approves a tribe order only when it matches the intent captured for the current frame,
        /// and only once per tribe per frame through AllowedTribes. The tribe must be one recorded
        /// as selected, with the same global id and still owned by the local player.
        /// </summary>
        unsafe bool AllowV2CapturedHumanTribeOrder(SHCDESE.EventAPI.Tribes.TribeIssueOrderWithTargetEventArgs e)
        {
            var frame = _v2HumanCommandFrame;
            var intent = frame?.Intent;
            if (intent == null ||
                intent.Treaty.Generation != Volatile.Read(ref _sessionGeneration) ||
                intent.Treaty.Epoch != Volatile.Read(ref _mapEpoch) ||
                Volatile.Read(ref _mapDisabled) || !Volatile.Read(ref _mapActive) ||
                intent.Treaty.Local != Volatile.Read(ref _localPlayer) ||
                !IsNativeDiplomacySectionHeld || frame.AllowedTribes.Contains(e.TribeId)) return false;
            if (!intent.SelectedTribes.TryGetValue(e.TribeId, out var globalId) ||
                !GameTribeManagerAPI.Instance.TryGetTribeById(e.TribeId, out var tribe) ||
                tribe == null || tribe->r_GlobalId != globalId ||
                tribe->r_PlayerIdOwner != intent.Treaty.Local) return false;

            bool aimedUnit, aimedBuilding, aimedTile;
            // The intent's target kind decides which commands count as aimed. A unit needs a
            // UnitTarget with the unit and its global id, a building needs one of the building
            // commands with the building and its global id, and a tile needs a tile command with
            // its id.
            if (intent.UnitId > 0)
            {
                aimedUnit = e.AICommand == TribeAICommand.UnitTarget &&
                    e.TargetValue1 == intent.UnitId && e.TargetValue2 == (int)intent.TargetGlobalId;
                aimedBuilding = false;
                aimedTile = false;
            }
            else if (intent.BuildingId > 0)
            {
                aimedUnit = false;
                aimedBuilding = (e.AICommand == TribeAICommand.BuildingMove ||
                        e.AICommand == TribeAICommand.BuildingDemolish ||
                        e.AICommand == TribeAICommand.BuildingOrder) &&
                    e.TargetValue1 == intent.BuildingId && e.TargetValue2 == (int)intent.TargetGlobalId;
                aimedTile = false;
            }
            else
            {
                aimedUnit = false;
                aimedBuilding = false;
                aimedTile = (e.AICommand == TribeAICommand.TileTarget ||
                        e.AICommand == TribeAICommand.TileMove) &&
                    e.TargetValue1 == intent.TileId;
            }
            // A map-coordinate target or move at the clicked x and y is accepted whatever the
            // target kind.
            if (!aimedUnit && !aimedBuilding && !aimedTile &&
                !((e.AICommand == TribeAICommand.MapXYTarget ||
                   e.AICommand == TribeAICommand.MapXYMove) &&
                  e.TargetValue1 == intent.X && e.TargetValue2 == intent.Y)) return false;
            frame.AllowedTribes.Add(e.TribeId);
            return true;
        }

        void ApplyV2CastleBoundaryEvents()
        {
            // Each of the four building events only sets the refresh flag to 1, and only in its
            // After phase; ClearV2CastleBoundaries resets it to 0.
            _v2CastleSpawn = BuildingR3EventHooks.OnBuildingSpawn.Observable.Subscribe(e =>
            {
                if (e.Phase == SHCDESE.EventAPI.EventHookPhase.After) Interlocked.Exchange(ref _v2CastleRefreshRequested, 1);
            });
            _v2CastleWall = BuildingR3EventHooks.OnBuildWall.Observable.Subscribe(e =>
            {
                if (e.Phase == SHCDESE.EventAPI.EventHookPhase.After) Interlocked.Exchange(ref _v2CastleRefreshRequested, 1);
            });
            _v2CastleDelete = BuildingR3EventHooks.OnBuildingDelete.Observable.Subscribe(e =>
            {
                if (e.Phase == SHCDESE.EventAPI.EventHookPhase.After) Interlocked.Exchange(ref _v2CastleRefreshRequested, 1);
            });
            _v2CastleBulldoze = BuildingR3EventHooks.OnWallBulldoze.Observable.Subscribe(e =>
            {
                if (e.Phase == SHCDESE.EventAPI.EventHookPhase.After) Interlocked.Exchange(ref _v2CastleRefreshRequested, 1);
            });
        }

        /// <summary>
        /// Disposes the four subscriptions before clearing the boundaries, so no event can raise
        /// the flag after the clear.
        /// </summary>
        void RollbackV2CastleBoundaryEvents()
        {
            Dispose(ref _v2CastleSpawn);
            Dispose(ref _v2CastleWall);
            Dispose(ref _v2CastleDelete);
            Dispose(ref _v2CastleBulldoze);
            ClearV2CastleBoundaries();
        }

        /// <summary>
        /// Resets to having no snapshot: an empty nine-slot boundary array, epoch -1, next scan
        /// tick 0, the ready flag false and no refresh request.
        /// </summary>
        void ClearV2CastleBoundaries()
        {
            _v2CastleBuilder = null;
            Volatile.Write(ref _v2CastleBoundaries, new DiplomacyCastleBoundary[9]);
            _v2CastleEpoch = -1L;
            _v2CastleNextScanTick = 0L;
            _v2CastleSnapshotReady = false;
            Interlocked.Exchange(ref _v2CastleRefreshRequested, 0);
        }

        /// <summary>
        /// Matches inclusive id ranges plus two single ids. For example, id 45 and id 61 match, and
        /// id 49 does not.
        /// </summary>
        static bool V2IsCastleStructure(eStructs type)
        {
            var id = (int)type;
            return (id >= 40 && id <= 48) ||
                   id == 60 || id == 61 ||
                   (id >= 71 && id <= 78) ||
                   (id >= 127 && id <= 134);
        }
    }
}
