/*
 * Works out which goods each coalition needs from its living members' AI settings and stock, and
 * drives goods transfers through one in-flight journal (_nativeTransferProbe) alongside a pending
 * demand package. ProcessDay refreshes the active coalitions and passes CoalitionNeeds into the V2
 * state machine for each one, then handles outcomes, tribute and vassalage. A transfer starts in
 * StartTransfer or StartAlliedNativeTransferProbe, which record sender and recipient amounts
 * inside the native inventory section. VerifyNativeTransferProbe later confirms the transfer,
 * rolls it back or falls back to the atomic path, and CompleteVerifiedNativeTransfer commits the
 * bookkeeping inside a stable save section. A new transfer is refused while a probe, package or
 * team transition is open, and rollback failures lock transfers through _goodsTransfersUnavailable
 * until the journal settles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SHCDESE.API;
using SHCDESE.Interop;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature : IExtensionFeature
    {
        /// <summary>
        /// Adds up a relative need per good id over every living member. AddNeed contributes
        /// deficit shares from the AI thresholds, and AddProductionAndRecruitmentNeeds contributes
        /// flat 0.25 shares. Each total becomes one GoodNeed priced from _frozenPrices.
        /// </summary>
        private List<GoodNeed> CoalitionNeeds(CoalitionState coalition)
        {
            // Keys are good ids and values are summed shares, so two members short of the same
            // good push that good's total higher.
            var totals = new Dictionary<int, decimal>();
            foreach (var player in coalition.MemberPlayerIds)
            {
                // Dead members add neither needs nor receivable goods.
                if (!IsAlivePlayer(player))
                {
                    continue;
                }

                // The AI settings are looked up through the lord id captured for this player, not
                // through the player id itself.
                var aic = ScriptExtenderNativeBridge.Aic(_capturedLordIds[player]);
                // May be null when the probe fails or finds nothing besides gold. A null set turns
                // off the receivable filter in AddNeed and AddFlatNeed.
                var receivable = ReceivableGoods(player, aic);
                AddNeed(totals, player, (int)eGoods.Apple, aic.buy_apples_at, receivable);
                AddNeed(totals, player, (int)eGoods.Cheese, aic.buy_cheese_at, receivable);
                AddNeed(totals, player, (int)eGoods.Bread, aic.buy_bread_at, receivable);
                AddNeed(totals, player, (int)eGoods.Wheat, aic.buy_wheat_at, receivable);
                AddNeed(totals, player, (int)eGoods.Hops, aic.buy_hops_at, receivable);
                AddNeed(totals, player, (int)eGoods.Wood, aic.trade_wood_at, receivable);
                AddNeed(totals, player, (int)eGoods.Stone, aic.trade_stone_at, receivable);
                // Iron takes its target from trade_resources_at.
                AddNeed(totals, player, (int)eGoods.Iron, aic.trade_resources_at, receivable);
                AddNeed(totals, player, (int)eGoods.Flour, aic.trade_flour_at, receivable);
                AddNeed(totals, player, (int)eGoods.Ale, aic.trade_ale_at, receivable);
                AddNeed(totals, player, (int)eGoods.Pitch, aic.trade_pitch_at, receivable);
                // For gold the target is base_gold_reserves, which AddNeed compares with the
                // player's gold rather than with a stored good amount.
                AddNeed(totals, player, (int)eGoods.Gold, aic.base_gold_reserves, receivable);
                // All eight weapon and armour goods share the larger of the two settings. For
                // example, trade_weapons_at 5 and buy_weapons 10 give each of them a target of 10.
                var weaponsThreshold = Math.Max(aic.trade_weapons_at, aic.buy_weapons);
                foreach (var good in new[]
                         {
                             eGoods.Bow, eGoods.Crossbow, eGoods.Spear, eGoods.Pike,
                             eGoods.Mace, eGoods.Sword, eGoods.LeatherArmour, eGoods.Armour
                         })
                {
                    // Each weapon good is measured against its own stock, so with a target of 10,
                    // holding 4 bows gives a bow share of 0.6 while holding 10 pikes adds nothing
                    // for pikes.
                    AddNeed(totals, player, (int)good, weaponsThreshold, receivable);
                }
                // Flat shares are added on top of the deficit shares already in totals for the
                // same good.
                AddProductionAndRecruitmentNeeds(totals, player, aic, receivable);
            }

            // Makes sure the returned list is never empty, so the state machine gets at least one
            // entry even when every member is fully stocked or dead.
            if (totals.Count == 0)
            {
                // Without any need, fall back to a gold need.
                totals[(int)eGoods.Gold] = 1M;
            }

            // One entry per good, in the dictionary's enumeration order.
            return totals.Select(entry => new GoodNeed
            {
                GoodId = entry.Key,
                RelativeNeed = entry.Value,
                UnitValue = _frozenPrices[entry.Key]
            }).ToList();
        }

        /// <summary>
        /// Builds the set of goods this player can make use of. It holds gold, every sendable good
        /// the player currently has, the goods made by the player's active buildings, and the food
        /// goods the AI is set to buy. It returns null when only gold was found or when any game
        /// API call throws.
        /// </summary>
        private HashSet<int> ReceivableGoods(int player, InternalAIC aic)
        {
            try
            {
                var goods = new HashSet<int>();
                // Gold goes in first, so the final count > 1 test means at least one non-gold good
                // was found.
                goods.Add((int)eGoods.Gold);
                var players = GamePlayerManagerAPI.Instance;
                for (var index = 0; index < SendableGoods.Length; index = checked(index + 1))
                {
                    var good = SendableGoods[index];
                    // Gold is skipped here because it is already in the set, and AddNeed reads its
                    // amount through GetPlayerGold instead.
                    if (good != (int)eGoods.Gold && players.GetGoodAmount(player, (eGoods)good) > 0)
                    {
                        goods.Add(good);
                    }
                }
                var buildings = GameBuildingManagerAPI.Instance;
                foreach (var building in buildings.GetAllAliveBuildings())
                {
                    // Only buildings this player owns and that are not sleeping count.
                    if (buildings.GetOwner(building) == player && !buildings.IsSleeping(building))
                    {
                        var produced = (int)buildings.GetCurrentlyProducedGood(building);
                        // A building whose current product is not sendable adds nothing.
                        if (IsSendableGood(produced))
                        {
                            goods.Add(produced);
                        }
                    }
                }
                AddBuyThresholdGood(goods, (int)eGoods.Apple, aic.buy_apples_at);
                AddBuyThresholdGood(goods, (int)eGoods.Cheese, aic.buy_cheese_at);
                AddBuyThresholdGood(goods, (int)eGoods.Bread, aic.buy_bread_at);
                AddBuyThresholdGood(goods, (int)eGoods.Wheat, aic.buy_wheat_at);
                AddBuyThresholdGood(goods, (int)eGoods.Hops, aic.buy_hops_at);
                // For example, {Gold} gives null and so no filtering, while {Gold, Wood} is
                // returned and restricts needs to those two goods.
                return goods.Count > 1 ? goods : null;
            }
            catch (Exception error)
            {
                // Only the exception type name is logged. Returning null lets needs be computed
                // without a filter instead of failing the day.
                Log("needs", "status=receivable_probe_failed|player=" + player.ToString(CultureInfo.InvariantCulture) + "|reason=" + Safe(error.GetType().Name));
                return null;
            }
        }

        /// <summary>
        /// Any threshold of zero or more makes the food good receivable. AddNeed ignores a target
        /// of zero or less, so a threshold of exactly 0 adds receivability but no deficit share.
        /// </summary>
        private static void AddBuyThresholdGood(HashSet<int> receivable, int goodId, int threshold)
        {
            if (threshold >= 0 && IsSendableGood(goodId))
            {
                receivable.Add(goodId);
            }
        }

        /// <summary>
        /// Adds flat 0.25 shares for the goods the AI workshops are set to make, for the good costs
        /// of troops named in the AI recruitment fields, and for each good being produced by the
        /// player's active buildings.
        /// </summary>
        private void AddProductionAndRecruitmentNeeds(
            Dictionary<int, decimal> totals,
            int player,
            InternalAIC aic,
            HashSet<int> receivable)
        {
            // The workshop settings go through NormalizeProducedGood first. AddFlatNeed then drops
            // the result if it is not a sendable, receivable good.
            AddFlatNeed(totals, NormalizeProducedGood(aic.blacksmiths_make), receivable);
            AddFlatNeed(totals, NormalizeProducedGood(aic.fletchers_make), receivable);
            AddFlatNeed(totals, NormalizeProducedGood(aic.poleturners_make), receivable);

            // Uses reflection to pick the public int fields whose names match the troop prefixes
            // or the _troop suffix, and reads each value as a unit id. Ordinal sorting by name
            // fixes the order, because GetFields does not guarantee one.
            foreach (var field in typeof(InternalAIC)
                .GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(field => field.FieldType == typeof(int)
                    && (field.Name.StartsWith("defensive_troops", StringComparison.Ordinal)
                        || field.Name.StartsWith("harrasment_troops", StringComparison.Ordinal)
                        || field.Name.StartsWith("siege_wall_troops", StringComparison.Ordinal)
                        || field.Name.EndsWith("_troop", StringComparison.Ordinal)))
                .OrderBy(field => field.Name, StringComparer.Ordinal))
            {
                // The FieldType filter above ensures the boxed value unboxes to int.
                AddRecruitmentNeeds(totals, (int)field.GetValue(aic), receivable);
            }

            var buildings = GameBuildingManagerAPI.Instance;
            // Counted once per building, so three active mills making flour add 0.75 to flour.
            foreach (var building in buildings.GetAllAliveBuildings())
            {
                if (buildings.GetOwner(building) == player && !buildings.IsSleeping(building))
                {
                    AddFlatNeed(totals, (int)buildings.GetCurrentlyProducedGood(building), receivable);
                }
            }
        }

        /// <summary>
        /// Adds 0.25 for each of the unit's four cost slots once the troop value passes the range,
        /// enum and combat-unit checks. Slots that are not sendable goods are dropped by
        /// AddFlatNeed. A good that appears in two slots adds 0.5.
        /// </summary>
        private static void AddRecruitmentNeeds(
            Dictionary<int, decimal> totals,
            int troopType,
            HashSet<int> receivable)
        {
            // Zero or negative values mean no troop is set. Values above the ushort range are
            // rejected before the enum cast.
            if (troopType <= 0 || troopType > ushort.MaxValue)
            {
                return;
            }
            var unit = (eChimps)troopType;
            // Enum.IsDefined rejects numbers with no named unit, so garbage field values add
            // nothing.
            if (!Enum.IsDefined(typeof(eChimps), unit) || !IsCombatUnit(unit))
            {
                return;
            }
            var costs = GameUnitManagerAPI.Instance.GetUnitGoodCosts(unit);
            AddFlatNeed(totals, (int)costs.cost1, receivable);
            AddFlatNeed(totals, (int)costs.cost2, receivable);
            AddFlatNeed(totals, (int)costs.cost3, receivable);
            AddFlatNeed(totals, (int)costs.cost4, receivable);
        }

        /// <summary>
        /// Adds need = deficit / desired, which always lies in (0, 1] because stock is clamped at
        /// zero. For example, desired 100 and current 40 give a deficit of 60 and a need of 0.6.
        /// Empty or negative stock gives 1.
        /// </summary>
        private void AddNeed(
            Dictionary<int, decimal> totals,
            int player,
            int goodId,
            int desired,
            HashSet<int> receivable)
        {
            // A target of zero or less means the AI asks for none of this good.
            if (!IsSendableGood(goodId) || desired <= 0)
            {
                return;
            }
            // A null receivable set lets every sendable good through.
            if (receivable != null && !receivable.Contains(goodId))
            {
                return;
            }
            // Negative readings are clamped to zero, so a negative stock counts as empty.
            var current = goodId == (int)eGoods.Gold
                ? Math.Max(0, GamePlayerManagerAPI.Instance.GetPlayerGold(player))
                : Math.Max(0, GamePlayerManagerAPI.Instance.GetGoodAmount(player, (eGoods)goodId));
            // desired is positive and current is never negative here, so the subtraction cannot
            // overflow.
            var deficit = Math.Max(0, desired - current);
            if (deficit <= 0)
            {
                return;
            }
            var need = (decimal)deficit / Math.Max(1, desired);
            // When the key is missing, existing stays 0, so the first share starts the total.
            totals.TryGetValue(goodId, out var existing);
            // Summed per-good shares stay finite and can exceed one for multi-need goods.
            totals[goodId] = existing + need;
        }

        /// <summary>
        /// Adds a fixed 0.25 regardless of stock, after the same sendable and receivable filter
        /// used by AddNeed.
        /// </summary>
        private static void AddFlatNeed(
            Dictionary<int, decimal> totals,
            int goodId,
            HashSet<int> receivable)
        {
            if (!IsSendableGood(goodId)
                || (receivable != null && !receivable.Contains(goodId)))
            {
                return;
            }
            totals.TryGetValue(goodId, out var existing);
            // A good that blacksmiths are set to make and that a troop also costs reaches 0.5,
            // plus any deficit share from AddNeed.
            totals[goodId] = existing + 0.25M;
        }

        /// <summary>
        /// Handles each day number once. It cancels blocked enemy demands, refreshes every active
        /// coalition, rebuilds their strategic contexts, and then runs the per-coalition phases
        /// through RunDayPhases with a commit action and an outcome handler. The combat protection
        /// snapshot is published last.
        /// </summary>
        private void ProcessDay(int day)
        {
            // A repeated or older day returns before any side effect.
            if (day <= _lastProcessedDay)
            {
                return;
            }
            CancelBlockedEnemyDemands();

            // Ordinal ordering by id keeps the processing and log order the same whatever the
            // dictionary order is.
            var coalitions = _coalitions.Values
                .OrderBy(value => value.CoalitionId, StringComparer.Ordinal)
                .ToArray();
            // Every active coalition is refreshed before any strategic context is rebuilt in the
            // second pass.
            foreach (var coalition in coalitions.Where(value =>
                         value.MemberPlayerIds.Any(IsAlivePlayer)))
            {
                RefreshCoalition(coalition);
            }
            foreach (var coalition in coalitions.Where(value =>
                         value.MemberPlayerIds.Any(IsAlivePlayer)))
            {
                RefreshV2StrategicContext(coalition, day);
            }
            DiplomacyRuntimeSafety.RunDayPhases(
                coalitions,
                coalition =>
                {
                    var state = _relations[coalition.CoalitionId];
                    // A coalition with no living member still advances through ProcessInactiveDay
                    // but gets no needs. HashSet.Add returns true only the first time, so the
                    // inactive line is logged once per stretch of inactivity.
                    if (!coalition.MemberPlayerIds.Any(IsAlivePlayer))
                    {
                        DiplomacyV2StateMachine.ProcessInactiveDay(state, day, coalition.Target);
                        if (_inactiveCoalitionsLogged.Add(coalition.CoalitionId))
                        {
                            Log("coalition", "coalition=" + coalition.CoalitionId + "|status=inactive|reason=no_living_members");
                        }
                        return false;
                    }
                    // Removing the id lets the inactive line be logged again if the coalition
                    // later loses all its members.
                    _inactiveCoalitionsLogged.Remove(coalition.CoalitionId);
                    // Needs are recomputed here from the current inventories, just before each
                    // coalition's step.
                    return DiplomacyV2StateMachine.ProcessDay(
                        state,
                        day,
                        coalition.Target,
                        coalition.SendGoodsMargin,
                        CoalitionNeeds(coalition),
                        _rules);
                },
                () => _lastProcessedDay = day,
                (coalition, expired) =>
                {
                    // Takes the current entry by id instead of the one held in the sorted array,
                    // so earlier phases that replaced the entry are seen.
                    coalition = _coalitions[coalition.CoalitionId];
                    if (!coalition.MemberPlayerIds.Any(IsAlivePlayer))
                    {
                        return;
                    }
                    var state = _relations[coalition.CoalitionId];
                    HandleV2DayOutcome(coalition, state, day, expired);
                    // Tribute and vassalage are skipped for this coalition while a team transition
                    // is open after outcome handling.
                    if (_pendingTeamTransition == null)
                    {
                        ProcessV2Tribute(coalition, state, day);
                        // Re-read so vassalage works on the entries as they stand after tribute.
                        coalition = _coalitions[coalition.CoalitionId];
                        state = _relations[coalition.CoalitionId];
                        // The strength reads need the native section, as tribute does.
                        if (!TryEnterNativeInventorySection(out var vassalSection)) return;
                        // When the section cannot be entered, vassalage is skipped for this
                        // coalition today. The using block releases the section after vassalage.
                        using (vassalSection) ProcessV2Vassalage(coalition, state, day);
                    }
                });
            // Published after all coalitions have finished their phases.
            PublishCombatProtectionSnapshot();
        }

        /// <summary>
        /// Retries rolling back a demand package at most once every 60 feature ticks. A busy
        /// inventory is not counted as an attempt. After GoodsTransferRollbackGiveUp counted
        /// failures the package is dropped.
        /// </summary>
        private void RetryPendingPackageRollback()
        {
            var pending = _pendingPackage;
            if (pending == null || !pending.RollbackPending)
            {
                // With nothing to roll back, the counter is reset so a later package starts from
                // zero attempts.
                _packageRollbackAttempts = 0;
                return;
            }
            if (_featureTicks < _packageRollbackRetryTick)
            {
                return;
            }
            // unchecked lets the tick sum wrap instead of throwing.
            _packageRollbackRetryTick = unchecked(_featureTicks + 60);
            var reason = AbortV2PendingPackage();
            if (reason == null)
            {
                _packageRollbackAttempts = 0;
                Log("demand_package", "status=rolled_back|reason=retry");
                return;
            }
            // A busy section is not a failure, so it does not count toward giving up.
            if (reason == "native_inventory_busy")
            {
                return;
            }
            _packageRollbackAttempts = checked(_packageRollbackAttempts + 1);
            if (_packageRollbackAttempts < GoodsTransferRollbackGiveUp)
            {
                return;
            }
            Log(
                "demand_package",
                "status=rollback_abandoned|reason=" + Safe(reason)
                + "|attempts=" + _packageRollbackAttempts.ToString(CultureInfo.InvariantCulture));
            _pendingPackage = null;
            _packageRollbackAttempts = 0;
            // Transfers are unlocked only when no probe journal is still open; otherwise
            // RejectUnavailableGoodsTransfer lifts the lock once everything settles.
            if (_nativeTransferProbe == null)
            {
                _goodsTransfersUnavailable = false;
                Log("transfer", "status=transfers_resumed|reason=package_abandoned");
            }
        }

        /// <summary>
        /// True while any restore, probe journal or demand package is still open.
        /// </summary>
        private bool HasUnsettledTransfer()
        {
            return _inventoryRestorePending
                || _nativeTransferProbe != null
                || _pendingPackage != null;
        }

        /// <summary>
        /// Lifts the transfer lock as soon as nothing is unsettled, then returns true, with a
        /// message, only if transfers are still locked.
        /// </summary>
        private bool RejectUnavailableGoodsTransfer()
        {
            if (_goodsTransfersUnavailable && !HasUnsettledTransfer())
            {
                _goodsTransfersUnavailable = false;
                _transferRollbackAttempts = 0;
                Log("transfer", "status=transfers_resumed|reason=journal_settled");
            }
            if (!_goodsTransfersUnavailable)
            {
                return false;
            }
            ShowMessage(Text(
                "Gütersendungen sind für diese Partie gesperrt; die übrige Diplomatie läuft weiter.",
                "Goods transfers are locked for this match; the rest of diplomacy remains active."));
            Log("transfer", "status=rejected|reason=transfers_disabled");
            return true;
        }

        /// <summary>
        /// Marks both open journals for rollback on every call, even when transfers are already
        /// locked. The log line and message appear only on the first lock.
        /// </summary>
        private void DisableGoodsTransfers(string reason)
        {
            if (_nativeTransferProbe != null)
            {
                _nativeTransferProbe.RollbackPending = true;
            }
            if (_pendingPackage != null)
            {
                _pendingPackage.RollbackPending = true;
            }
            if (_goodsTransfersUnavailable)
            {
                return;
            }
            _goodsTransfersUnavailable = true;
            Log("transfer", "status=transfers_disabled|reason=" + Safe(reason));
            ShowMessage(Text(
                "Die Gütersendung konnte nicht sicher abgeglichen werden. Weitere Sendungen sind für diese Partie gesperrt; die übrige Diplomatie läuft weiter.",
                "The goods transfer could not be reconciled safely. Further transfers are locked for this match; the rest of diplomacy remains active."));
        }

        /// <summary>
        /// Prepares a journal for a transfer to an allied player. It does not issue a game action
        /// itself. Returns true only when the journal was created.
        /// </summary>
        private bool StartAlliedNativeTransferProbe(int targetPlayer, int goodId, int amount)
        {
            if (RejectUnavailableGoodsTransfer())
            {
                return false;
            }
            // Only one probe, package or team transition may be open at a time.
            if (_nativeTransferProbe != null || _pendingPackage != null || _pendingTeamTransition != null)
            {
                ShowMessage(_nativeTransferProbe != null
                    ? Text("Eine Gütersendung wird noch geprüft.", "A goods transfer is still being verified.")
                    : Text("Eine Beziehungsänderung wird noch abgeschlossen.", "A relationship change is still being completed."));
                Log("transfer", "status=rejected|reason=" + (_nativeTransferProbe != null ? "probe_busy" : "team_transition_busy"));
                return false;
            }
            // The target must be allied, in a coalition, alive and not the local player, and the
            // amount must be between 1 and 1,000,000.
            if (!IsCoalitionAllied(targetPlayer)
                || !_playerCoalition.ContainsKey(targetPlayer)
                || !IsSendableGood(goodId)
                || amount <= 0
                || amount > 1_000_000
                || !IsAlivePlayer(targetPlayer)
                || targetPlayer == _localPlayer)
            {
                ShowMessage(Text("Ungültige Gütersendung.", "Invalid goods transfer."));
                Log("transfer", "status=rejected|reason=invalid_allied_input");
                return false;
            }
            // amountInvalid separates bad amounts from a busy inventory section. The busy case
            // returns false with no message.
            if (!TryPrepareNativeTransferProbe(targetPlayer, goodId, amount, true, out var amountInvalid))
            {
                if (amountInvalid)
                {
                    ShowMessage(Text("Nicht genügend Güter.", "Not enough goods."));
                    Log("transfer", "status=rejected|reason=allied_amount_bounds");
                }
                return false;
            }
            Log("transfer", "status=native_allied_started|target=" + targetPlayer.ToString(CultureInfo.InvariantCulture)
                + "|good=" + goodId.ToString(CultureInfo.InvariantCulture)
                + "|amount=" + amount.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Handles transfers to non-allied players. It uses the native game action as a canary
        /// while that path is allowed, and otherwise the atomic transfer, staging a journal that
        /// VerifyNativeTransferProbe then commits.
        /// </summary>
        private void StartTransfer(int targetPlayer, int goodId, int amount)
        {
            if (RejectUnavailableGoodsTransfer())
            {
                return;
            }
            if (_nativeTransferProbe != null || _pendingPackage != null || _pendingTeamTransition != null)
            {
                ShowMessage(_nativeTransferProbe != null
                    ? Text("Eine Gütersendung wird noch geprüft.", "A goods transfer is still being verified.")
                    : Text("Eine Beziehungsänderung wird noch abgeschlossen.", "A relationship change is still being completed."));
                Log("transfer", "status=rejected|reason=" + (
                    _nativeTransferProbe != null ? "probe_busy" : "team_transition_busy"));
                return;
            }
            // Allied targets are rejected here; they go through StartAlliedNativeTransferProbe.
            if (!IsSendableGood(goodId)
                || amount <= 0
                || amount > 1_000_000
                || !IsAlivePlayer(targetPlayer)
                || targetPlayer == _localPlayer
                || !_playerCoalition.ContainsKey(targetPlayer)
                || IsCoalitionAllied(targetPlayer))
            {
                ShowMessage(Text("Ungültige Gütersendung.", "Invalid goods transfer."));
                Log("transfer", "status=rejected|reason=invalid_input|target="
                    + targetPlayer.ToString(CultureInfo.InvariantCulture)
                    + "|good=" + goodId.ToString(CultureInfo.InvariantCulture)
                    + "|amount=" + amount.ToString(CultureInfo.InvariantCulture)
                    + "|alive=" + IsAlivePlayer(targetPlayer));
                return;
            }
            // _nativeEnemyTransferSupported is null until tested, true after a confirmed native
            // transfer and false after a failed one. Only false turns off this branch.
            if (GeneratedDiplomacyContract.IsolatedCanary
                && _nativeEnemyTransferSupported != false
                && !IsCoalitionAllied(targetPlayer))
            {
                // A first attempt while the result is still unknown is logged as the canary.
                var startedFresh = !_nativeEnemyTransferSupported.HasValue;
                if (!TryPrepareNativeTransferProbe(targetPlayer, goodId, amount, false, out var amountInvalid))
                {
                    if (amountInvalid)
                    {
                        ShowMessage(Text("Nicht genügend Güter.", "Not enough goods."));
                        Log("transfer", "status=rejected|reason=enemy_canary_amount_bounds");
                    }
                    return;
                }
                // The journal was prepared before this call, so the before-amounts predate the
                // game action. The outcome is judged later in VerifyNativeTransferProbe.
                EngineInterface.GameAction(
                    Enums.GameActionCommand.TransferGoods,
                    targetPlayer,
                    goodId,
                    amount);
                Log("transfer", "status=" + (startedFresh ? "native_canary_started" : "native_enemy_started")
                    + "|target=" + targetPlayer.ToString(CultureInfo.InvariantCulture)
                    + "|good=" + goodId.ToString(CultureInfo.InvariantCulture)
                    + "|amount=" + amount.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (!TryAtomicTransfer(targetPlayer, goodId, amount, out var transferReason))
            {
                // A busy inventory section ends the attempt with no message.
                if (transferReason == "native_inventory_busy")
                {
                    return;
                }
                // A failed rollback inside the atomic transfer locks further transfers.
                if (transferReason != null
                    && transferReason.IndexOf("rollback_failed", StringComparison.Ordinal) >= 0)
                {
                    DisableGoodsTransfers("atomic_rollback:" + transferReason);
                    return;
                }
                // Capacity clamping gets its own message; every other failure gets the generic
                // one.
                ShowMessage(transferReason != null
                    && transferReason.StartsWith("recipient_capacity_clamped", StringComparison.Ordinal)
                    ? Text(
                        "Der Empfänger kann diese Menge nicht lagern. Die Sendung wurde vollständig zurückgenommen.",
                        "The recipient cannot store that amount. The transfer was rolled back in full.")
                    : Text("Die Gütersendung ist fehlgeschlagen.", "The goods transfer failed."));
                Log("transfer", "status=failed_closed|reason=" + Safe(transferReason)
                    + "|target=" + targetPlayer.ToString(CultureInfo.InvariantCulture)
                    + "|good=" + goodId.ToString(CultureInfo.InvariantCulture)
                    + "|amount=" + amount.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // A successful atomic transfer must leave a journal; its absence throws.
            var probe = _nativeTransferProbe
                ?? throw new InvalidOperationException("atomic transfer completed without a recovery journal");
            // Marks the transfer as confirmed with exact amounts so VerifyNativeTransferProbe goes
            // straight to commit. For example, sender 50 and recipient 10 with amount 20 record 30
            // and 30.
            probe.CompletionObserved = true;
            probe.CompletionPostInventoryExact = true;
            probe.CompletionSenderAmount = probe.SenderBefore - probe.Amount;
            probe.CompletionRecipientAmount = probe.RecipientBefore + probe.Amount;
            Log("transfer", "status=atomic_staged|target=" + targetPlayer.ToString(CultureInfo.InvariantCulture)
                + "|good=" + goodId.ToString(CultureInfo.InvariantCulture)
                + "|amount=" + amount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Inside the native inventory section, checks that the sender holds the amount and that
        /// the recipient's total would not overflow. It then stores the recovery base state and a
        /// journal with the before-amounts, the start tick and the day. If the section cannot be
        /// entered it returns false with amountInvalid still false.
        /// </summary>
        private bool TryPrepareNativeTransferProbe(
            int targetPlayer,
            int goodId,
            int amount,
            bool allied,
            out bool amountInvalid)
        {
            amountInvalid = false;
            if (!TryEnterNativeInventorySection(out var inventoryLock))
            {
                return false;
            }
            using (inventoryLock)
            {
                if (!TryReadTransferAmount(_localPlayer, goodId, out var senderBefore)
                    || !TryReadTransferAmount(targetPlayer, goodId, out var recipientBefore)
                    || senderBefore < amount
                    || recipientBefore > int.MaxValue - amount)
                {
                    amountInvalid = true;
                    return false;
                }
                // The recovery base state is captured before the journal is set.
                _inventoryRecoveryBaseState = CaptureInventoryRecoveryBaseState();
                _nativeTransferProbe = new NativeTransferProbe
                {
                    SenderPlayer = _localPlayer,
                    TargetPlayer = targetPlayer,
                    GoodId = goodId,
                    Amount = amount,
                    SenderBefore = senderBefore,
                    RecipientBefore = recipientBefore,
                    StartedTick = ReadSimulationTick(),
                    AlliedNativeTransfer = allied,
                    GameDay = _lastProcessedDay
                };
                return true;
            }
        }

        /// <summary>
        /// Falls back to the local player when there is no probe or no positive sender id.
        /// </summary>
        private int ProbeSender(NativeTransferProbe probe)
        {
            return probe == null || probe.SenderPlayer <= 0 ? _localPlayer : probe.SenderPlayer;
        }

        /// <summary>
        /// Advances the open journal. A journal marked for rollback is retried every 60 feature
        /// ticks. A confirmed one is committed by transport kind. Otherwise it waits
        /// NativeTransferVerificationTicks simulation ticks, then aborts and logs the deltas. After
        /// a clean abort, an allied transfer is retried on the atomic path; an enemy transfer marks
        /// the native path unsupported.
        /// </summary>
        private void VerifyNativeTransferProbe()
        {
            var probe = _nativeTransferProbe;
            if (probe == null)
            {
                return;
            }
            if (probe.RollbackPending)
            {
                if (_featureTicks >= _inventoryRecoveryRetryTick)
                {
                    _inventoryRecoveryRetryTick = unchecked(_featureTicks + 60);
                    var rollbackReason = AbortNativeTransferProbe();
                    if (rollbackReason == null)
                    {
                        _transferRollbackAttempts = 0;
                        return;
                    }
                    // Each non-busy failure keeps transfers locked and counts one attempt; a busy
                    // section does neither.
                    if (rollbackReason != "native_inventory_busy")
                    {
                        DisableGoodsTransfers(rollbackReason);
                        _transferRollbackAttempts = checked(_transferRollbackAttempts + 1);
                        if (_transferRollbackAttempts >= GoodsTransferRollbackGiveUp)
                        {
                            Log("transfer", "status=rollback_abandoned|reason=" + Safe(rollbackReason)
                                + "|attempts=" + _transferRollbackAttempts.ToString(CultureInfo.InvariantCulture));
                            // Giving up drops the journal. Transfers unlock only when no demand
                            // package is still open.
                            _nativeTransferProbe = null;
                            _transferRollbackAttempts = 0;
                            if (_pendingPackage == null)
                            {
                                _goodsTransfersUnavailable = false;
                                Log("transfer", "status=transfers_resumed|reason=rollback_abandoned");
                            }
                        }
                    }
                }
                return;
            }

            if (probe.CompletionObserved && probe.CompletionPostInventoryExact)
            {
                if (probe.DirectAtomicTransfer)
                {
                    CompleteVerifiedNativeTransfer(probe, "atomic");
                    return;
                }
                if (probe.AlliedNativeTransfer)
                {
                    Log("transfer", "status=native_allied_confirmed|proof=post_inventory|return_hint="
                        + NullableBoolText(probe.CompletionReturnHint));
                    CompleteVerifiedNativeTransfer(probe, "native_allied");
                    return;
                }
                // Recorded as supported, so later enemy transfers keep using the native path.
                _nativeEnemyTransferSupported = true;
                Log("transfer", "status=native_canary_passed|proof=post_inventory|return_hint="
                    + NullableBoolText(probe.CompletionReturnHint));
                CompleteVerifiedNativeTransfer(probe, "native");
                return;
            }
            // unchecked subtraction stays correct if the tick counter wraps. An observed
            // completion without exact amounts skips the wait and is treated as failed.
            if (!probe.CompletionObserved && unchecked(ReadSimulationTick() - probe.StartedTick) < NativeTransferVerificationTicks)
            {
                return;
            }

            // If the section is busy, verification is tried again on a later call.
            if (!TryEnterNativeInventorySection(out var inventoryLock))
            {
                return;
            }
            int senderAfter;
            int recipientAfter;
            using (inventoryLock)
            {
                // These post-amounts are used only in the failure log below.
                senderAfter = GoodAmount(ProbeSender(probe), probe.GoodId);
                recipientAfter = GoodAmount(probe.TargetPlayer, probe.GoodId);
            }
            // Every unconfirmed transfer is aborted, whatever the amounts show.
            var rollback = AbortNativeTransferProbe();
            if (rollback == "native_inventory_busy")
            {
                return;
            }
            // The journal is cleared only after a clean abort; after a failed abort it stays open.
            if (rollback == null)
            {
                _nativeTransferProbe = null;
            }
            if (probe.AlliedNativeTransfer)
            {
                // Deltas are after minus before. For example, sender 50 to 30 and recipient 10 to
                // 10 log -20 and 0.
                Log("transfer", "status=native_allied_failed|sender_delta="
                    + (senderAfter - probe.SenderBefore).ToString(CultureInfo.InvariantCulture)
                    + "|recipient_delta=" + (recipientAfter - probe.RecipientBefore).ToString(CultureInfo.InvariantCulture)
                    + "|post_sender_delta=" + (probe.CompletionSenderAmount - probe.SenderBefore).ToString(CultureInfo.InvariantCulture)
                    + "|post_recipient_delta=" + (probe.CompletionRecipientAmount - probe.RecipientBefore).ToString(CultureInfo.InvariantCulture)
                    + "|return_hint=" + NullableBoolText(probe.CompletionReturnHint)
                    + "|rollback=" + Safe(rollback ?? "ok"));
                if (rollback != null)
                {
                    DisableGoodsTransfers("native_allied_rollback:" + rollback);
                    return;
                }
                // Only after a clean rollback is the same amount sent again through the atomic
                // path.
                if (TryAtomicTransfer(
                        probe.TargetPlayer,
                        probe.GoodId,
                        probe.Amount,
                        out var fallbackReason))
                {
                    // The atomic success leaves a new journal, which is staged like in
                    // StartTransfer and committed at once.
                    var directProbe = _nativeTransferProbe;
                    directProbe.CompletionObserved = true;
                    directProbe.CompletionPostInventoryExact = true;
                    directProbe.CompletionSenderAmount = directProbe.SenderBefore - directProbe.Amount;
                    directProbe.CompletionRecipientAmount = directProbe.RecipientBefore + directProbe.Amount;
                    Log("transfer", "status=atomic_allied_fallback_staged|target="
                        + directProbe.TargetPlayer.ToString(CultureInfo.InvariantCulture)
                        + "|good=" + directProbe.GoodId.ToString(CultureInfo.InvariantCulture)
                        + "|amount=" + directProbe.Amount.ToString(CultureInfo.InvariantCulture));
                    CompleteVerifiedNativeTransfer(directProbe, "atomic_allied_fallback");
                }
                else
                {
                    if (fallbackReason != null
                        && fallbackReason.IndexOf("rollback_failed", StringComparison.Ordinal) >= 0)
                    {
                        DisableGoodsTransfers("atomic_allied_fallback:" + fallbackReason);
                        return;
                    }
                    Log("transfer", "status=atomic_allied_fallback_failed|reason=" + Safe(fallbackReason));
                    ShowMessage(Text(
                        "Die Gütersendung ist fehlgeschlagen.",
                        "The goods transfer failed."));
                }
            }
            else
            {
                // Once false, StartTransfer stops using the native canary for enemy targets.
                _nativeEnemyTransferSupported = false;
                Log("transfer", "status=native_canary_failed|sender_delta="
                    + (senderAfter - probe.SenderBefore).ToString(CultureInfo.InvariantCulture)
                    + "|recipient_delta=" + (recipientAfter - probe.RecipientBefore).ToString(CultureInfo.InvariantCulture)
                    + "|post_sender_delta=" + (probe.CompletionSenderAmount - probe.SenderBefore).ToString(CultureInfo.InvariantCulture)
                    + "|post_recipient_delta=" + (probe.CompletionRecipientAmount - probe.RecipientBefore).ToString(CultureInfo.InvariantCulture)
                    + "|return_hint=" + NullableBoolText(probe.CompletionReturnHint)
                    + "|rollback=" + Safe(rollback ?? "ok"));
                if (rollback != null)
                {
                    DisableGoodsTransfers("native_canary_rollback:" + rollback);
                    return;
                }
                ShowMessage(Text(
                    "Die Gütersendung wurde sicher abgebrochen. Weitere Sendungen verwenden den direkten Transfer.",
                    "The goods transfer was safely aborted. Further transfers use the direct path."));
            }
        }

        /// <summary>
        /// Commits the ledger bookkeeping for a confirmed transfer inside a stable save section. If
        /// bookkeeping throws, it restores the managed state memento, marks the probe for rollback,
        /// closes the section, tries the inventory abort and rethrows the wrapped error. The gift
        /// outcome is cleared only on success.
        /// </summary>
        private void CompleteVerifiedNativeTransfer(NativeTransferProbe probe, string transport)
        {
            if (probe.RollbackPending)
            {
                throw new InvalidOperationException("rollback cannot grant a transfer");
            }
            // Taken before any bookkeeping change, so a failure can restore the managed state.
            var memento = CaptureManagedStateMemento();
            var transferSectionOpen = false;
            try
            {
                // Ledger bookkeeping must stay atomic against a game-thread partial save.
                BeginStableSaveSection("transfer_bookkeeping", null);
                // The flag ensures EndStableSaveSection runs only once: the catch block ends the
                // section and clears the flag, and finally ends it only if it is still open.
                transferSectionOpen = true;
                CommitTransferBookkeeping(probe, transport);
                // The journal and base state are cleared, and the lock lifted, only after
                // bookkeeping succeeded.
                _nativeTransferProbe = null;
                _inventoryRecoveryBaseState = null;
                _goodsTransfersUnavailable = false;
            }
            catch (Exception error)
            {
                RestoreManagedStateMemento(memento);
                // Once set, the guard at the top of this method refuses any later attempt to grant
                // this probe.
                probe.RollbackPending = true;
                if (transferSectionOpen)
                {
                    EndStableSaveSection();
                    transferSectionOpen = false;
                }
                var rollback = AbortNativeTransferProbe();
                if (rollback != null)
                {
                    // A failed inventory abort locks transfers, leaving the rollback to the later
                    // retry paths.
                    DisableGoodsTransfers("bookkeeping_rollback_pending");
                }
                throw new InvalidOperationException(
                    "native transfer bookkeeping failed"
                    + (rollback == null ? "" : ";rollback=" + rollback),
                    error);
            }
            finally
            {
                if (transferSectionOpen)
                {
                    EndStableSaveSection();
                }
                // Runs on both success and failure paths.
                PublishCombatProtectionSnapshot();
            }
            // Only the sender's own transfer may retire the sender's outcome fact.
            if (probe.Purpose == DiplomacyTransferPurpose.Gift
                && ProbeSender(probe) == _localPlayer)
            {
                ClearV2GoodsOutcome(probe.TargetPlayer);
            }
        }
    }
}
