/*
 * Enforces treaty rules on the battlefield and measures player power for diplomacy. Each incursion
 * scan rebuilds keep-centred treaty zones, finds combat units of other players standing in an
 * opposing zone, and queues their tribes to be sent home. Enforcement also clears AI siege targets
 * aimed across a treaty, and a move-order hook refuses marches into those zones. The same scan
 * counts the local player's combat units inside a protected coalition's zones and reports a
 * substantial force to the state machine as a broken agreement. Shared fields carry zones, recall
 * ticks, the degraded flag and the per-tick power and military caches between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SHCDESE.API;
using SHCDESE.EventAPI.Tribes;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime
{
    internal sealed partial class DiplomacyFeature
    {
        /// <summary>
        /// Caches the local player's economy and military totals for the current simulation tick,
        /// so repeated calls in one tick do no work. Economy is gold, plus each other sendable good
        /// times its frozen price, plus production value. Military is a fixed value for the lord
        /// plus, for each combat unit, its market value scaled by remaining health.
        /// </summary>
        private void CaptureV2LocalPower()
        {
            if (_v2LocalPowerTick == ReadSimulationTick()) return;
            GamePlayerManagerAPI player = GamePlayerManagerAPI.Instance;
            GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
            long economy = Math.Max(0, player.GetPlayerGold(_localPlayer));
            foreach (int id in SendableGoods)
            {
                // Gold is skipped here because the starting value of economy already holds it.
                if (id == GoldGoodId) continue;
                int amount = Math.Max(0, player.GetGoodAmount(_localPlayer, (eGoods)id));
                economy = SaturatingAdd(economy, SaturatingMultiply(amount, _frozenPrices[id]));
            }
            economy = SaturatingAdd(
                economy,
                V2ProductionEconomy(
                    new HashSet<int> { _localPlayer }));
            long military = 0;
            foreach (int unitId in units.GetAllAliveUnits())
            {
                if (!units.IsValidId(unitId) || units.GetOwner(unitId) != _localPlayer)
                    continue;
                eChimps type = units.GetType(unitId);
                // The lord adds a fixed rule value and is never priced as a combat unit.
                if (type == eChimps.Lord) { military = SaturatingAdd(military, _rules.LordMilitaryValue); continue; }
                if (!IsCombatUnit(type)) continue;
                long marketValue = Math.Max(0, units.GetUnitGoldCost(type));
                UnitGoodCosts goods = units.GetUnitGoodCosts(type);
                marketValue = SaturatingAdd(marketValue, EquipmentValue(goods.cost1));
                marketValue = SaturatingAdd(marketValue, EquipmentValue(goods.cost2));
                marketValue = SaturatingAdd(marketValue, EquipmentValue(goods.cost3));
                marketValue = SaturatingAdd(marketValue, EquipmentValue(goods.cost4));
                // A unit with no gold or equipment cost is priced from its default health.
                if (marketValue <= 0)
                    marketValue = DiplomacyBalance.UnknownUnitValue((int)units.GetDefaultHealth(type), _rules);
                // Maximum health is at least 1 so the division cannot be by zero, and current
                // health is clamped to 0..maximum. For example, value 120 at 33/100 health gives
                // ceiling(39.6) = 40.
                int maximum = Math.Max(1, units.GetMaxHealth(unitId));
                int current = Math.Max(0, Math.Min(maximum, units.GetCurrentHealth(unitId)));
                military = SaturatingAdd(
                    military,
                    decimal.ToInt64(
                        decimal.Ceiling(
                            unchecked(marketValue * (decimal)current / maximum))));
            }
            _v2LocalEconomy = economy;
            _v2LocalMilitary = military;
            // The tick is stored last, after both totals are written, so the early return at the
            // top only ever sees a finished snapshot.
            _v2LocalPowerTick = ReadSimulationTick();
        }

        /// <summary>
        /// Runs at most once per incursion scan interval and has two jobs. Inside the native
        /// inventory section it refreshes treaty zones and enforces the standoff. It then checks
        /// whether the local force has entered a protected coalition's zones with enough units and
        /// strength to break the agreement.
        /// </summary>
        private unsafe void EvaluateV2MilitaryIncursions()
        {
            if (!DiplomacyV2CombatRules.ScanDue(
                    _v2LastIncursionScanTick, ReadSimulationTick(),
                    V2IncursionScanIntervalTicks))
                return;
            // With no non-allied relation holding a treaty agreement, all standoff state is torn
            // down and nothing else runs.
            bool treatyExists = System.Linq.Enumerable.Any(_relations.Values,
                relation => relation.V2 != null && !relation.Allied &&
                    DiplomacyV2CombatRules.IsTreaty(relation.V2.Agreement));
            if (!treatyExists)
            {
                ClearV2TreatyStandoff();
                return;
            }
            int day = AbsoluteGameDay();
            List<V2WorldForceUnit> localForce = new List<V2WorldForceUnit>();
            // If the section cannot be entered the method returns before updating the scan tick,
            // so the next call tries again instead of waiting a full interval.
            if (!TryEnterNativeInventorySection(out IDisposable inventorySection))
                return;
            using (inventorySection)
            {
                _v2LastIncursionScanTick = ReadSimulationTick();
                // The degraded flag lifts once the simulation tick reaches the scheduled retry
                // tick. The subtraction form compares the two tick values directly.
                if (_v2TreatyStandoffDegraded && ReadSimulationTick() - _v2StandoffRetryTick >= 0)
                    _v2TreatyStandoffDegraded = false;
                if (_v2StandoffFaultsPending > 0)
                {
                    // Counted above but blocked by the degraded cooldown: leave a trace that
                    // the standoff is waiting out a backoff, not silently enforcing.
                    if (_v2StandoffLogLines < LogLineBudget)
                    {
                        _v2StandoffLogLines++;
                        Log("treaty_standoff", "status=retry_scheduled|faults=" +
                            _v2StandoffFaultsPending.ToString(CultureInfo.InvariantCulture));
                    }
                    _v2StandoffFaultsPending = 0;
                }
                // Zones must be rebuilt before the unit loop, because both recall decisions and
                // the later incursion checks read _v2TreatyZones.
                RefreshV2TreatyZones(day);
                GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
                GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
                Dictionary<int, V2TribeRecall> tribeRecall = new Dictionary<int, V2TribeRecall>();
                // Enumerate units in a deterministic order, and only this
                // decision thread reads world positions -- OnTribeMove reads cached zones.
                foreach (int unitId in units.GetAllAliveUnits().OrderBy(id => id))
                {
                    if (!units.IsValidId(unitId)) continue;
                    int owner = units.GetOwner(unitId);
                    eChimps type = units.GetType(unitId);
                    if (type == eChimps.Lord || !IsCombatUnit(type)) continue;
                    UnmanagedVector2<ushort> pos = units.GetCurrentWorldTilePosition(unitId);
                    // Local combat units are only collected here, with position and health-scaled
                    // value. Other players' units are checked for recall only while enforcement is
                    // active.
                    if (owner == _localPlayer)
                        localForce.Add(new V2WorldForceUnit { X = pos.X, Y = pos.Y,
                            MilitaryValue = V2MilitaryValue(units, unitId, type) });
                    else if (V2StandoffEnforceable()
                        && V2TryGetStandoffRecallHome(owner, pos.X, pos.Y, out V2TreatyZone recallHome))
                    {
                        // A tribe standing in an opposing treaty zone is recalled to its own
                        // castle; enforcement happens after this scan.
                        int tribeId = units.GetTribe(unitId);
                        GameTribe* ownerTribe;
                        // Only the first unit seen for each tribe creates a recall entry. The
                        // tribe must resolve and its owner must match the unit's owner, and its
                        // global id is kept so enforcement can confirm it is still the same tribe.
                        if (tribeId > 0 && !tribeRecall.ContainsKey(tribeId)
                            && tribes.TryGetTribeById(tribeId, out ownerTribe)
                            && ownerTribe != null
                            && ownerTribe->r_PlayerIdOwner == owner)
                            tribeRecall[tribeId] = new V2TribeRecall
                                { Owner = owner, GlobalId = ownerTribe->r_GlobalId, Home = recallHome };
                    }
                }
                // Enforcement runs inside the section because it writes native AI and tribe state.
                EnforceV2TreatyStandoff(tribeRecall);
            }
            // With fewer than four local combat units no incursion can be recorded, so the
            // coalition loop is skipped. The standoff above has already been enforced.
            if (localForce.Count < 4)
                return;
            // Coalitions are visited in ordinal id order, so messages, logs and state changes
            // happen in a stable order.
            foreach (CoalitionState coalition in _coalitions.Values.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
            {
                RelationState relation = _relations[coalition.CoalitionId];
                if (relation.V2 is null
                    || !DiplomacyV2CombatRules.TreatyProtects(
                        relation.Allied, relation.V2.Agreement,
                        relation.V2.AgreementUntilDay, day))
                    continue;
                // Only non-local-bloc zones owned by this coalition's members count, so allied
                // zones in the list never trigger an incursion.
                List<V2TreatyZone> zones = new List<V2TreatyZone>();
                foreach (V2TreatyZone zone in _v2TreatyZones)
                {
                    if (!zone.LocalBloc && Array.IndexOf(coalition.MemberPlayerIds, zone.Owner) >= 0)
                        zones.Add(zone);
                }
                if (zones.Count == 0)
                    continue;
                int activeUnits = 0;
                long activeStrength = 0;
                // Band counts are used only for the log. It reads indices 0 to 3 and also the last
                // index, so the labels match a four-entry V2IncursionBands.
                int[] closeUnits = new int[V2IncursionBands.Length];
                foreach (V2WorldForceUnit unit in localForce)
                {
                    for (int index = 0; index < V2IncursionBands.Length; index++)
                    {
                        if (zones.Any(center => DiplomacyV2CombatRules.WithinBandTiles(
                                unit.X, unit.Y, center.X, center.Y, V2IncursionBands[index])))
                            closeUnits[index]++;
                    }
                    // A unit counts as active only if V2InsideTreatyZone places it inside a zone.
                    // Being within a band is not enough.
                    if (!zones.Any(center => V2InsideTreatyZone(center, unit.X, unit.Y)))
                        continue;
                    activeUnits++;
                    activeStrength = SaturatingAdd(activeStrength, unit.MilitaryValue);
                }
                if (activeUnits > 0 || closeUnits[V2IncursionBands.Length - 1] > 0)
                {
                    // Packs the two counts into one number so a repeat observation can be
                    // detected. For example, 3 active units and 7 units in the outermost band give
                    // 300007. The entry is logged only when this value changes, up to 60 lines.
                    int observation = activeUnits * 100000 + closeUnits[V2IncursionBands.Length - 1];
                    int previousObservation;
                    if (_v2IncursionLogLines < 60 && (!_v2IncursionCountSeen.TryGetValue(
                        coalition.CoalitionId, out previousObservation)
                        || previousObservation != observation))
                    {
                        _v2IncursionLogLines++;
                        _v2IncursionCountSeen[coalition.CoalitionId] = activeUnits * 100000 + closeUnits[V2IncursionBands.Length - 1];
                        Log("incursion", "coalition=" + coalition.CoalitionId
                            + "|status=counted|units=" + activeUnits.ToString(CultureInfo.InvariantCulture)
                            + "|strength=" + activeStrength.ToString(CultureInfo.InvariantCulture)
                            + "|zones=" + zones.Count.ToString(CultureInfo.InvariantCulture)
                            + "|need_units=" + DiplomacyV2CombatRules.SubstantialForceMinimumUnits.ToString(CultureInfo.InvariantCulture)
                            + "|need_value=" + DiplomacyV2CombatRules.SubstantialForceMinimumValue.ToString(CultureInfo.InvariantCulture)
                            + "|force=" + localForce.Count.ToString(CultureInfo.InvariantCulture)
                            + "|within_18=" + closeUnits[0].ToString(CultureInfo.InvariantCulture)
                            + "|within_36=" + closeUnits[1].ToString(CultureInfo.InvariantCulture)
                            + "|within_72=" + closeUnits[2].ToString(CultureInfo.InvariantCulture)
                            + "|within_144=" + closeUnits[3].ToString(CultureInfo.InvariantCulture));
                    }
                }
                // Only a force that DiplomacyV2CombatRules.IsSubstantialForce accepts is reported
                // to the state machine, which decides whether the agreement breaks.
                if (!DiplomacyV2CombatRules.IsSubstantialForce(activeUnits, activeStrength))
                    continue;
                // The message and broken-agreement log appear only when RecordMilitaryIncursion
                // returns true.
                if (DiplomacyV2StateMachine.RecordMilitaryIncursion(
                    relation, day, coalition.Target, _rules))
                {
                    ShowMessage(Text("Eure Truppen sind in die Kernzone des Gegners eingerückt. Das Abkommen und alle Gespräche sind beendet.", "Your troops entered the enemy's inner territory. The agreement and all talks have ended."));
                    Log("agreement", "coalition=" + coalition.CoalitionId
                        + "|status=broken|actor=player_incursion"
                        + "|units=" + activeUnits.ToString(CultureInfo.InvariantCulture)
                        + "|military=" + activeStrength.ToString(CultureInfo.InvariantCulture)
                        + "|fallback_radius_local=" + DiplomacyV2CombatRules.IntimateZoneRadiusLocalTiles.ToString(CultureInfo.InvariantCulture)
                        + "|boundary=connected_castle_envelope|center=keep_door");
                }
            }
        }

        /// <summary>
        /// Rebuilds the zone list from scratch. The local player's keep is added first as local
        /// bloc. Each coalition member is then added, as local bloc if allied, or as an opposing
        /// zone if a treaty protects it on this day. Coalitions with no V2 relation are skipped.
        /// </summary>
        private void RefreshV2TreatyZones(int day)
        {
            _v2TreatyZones.Clear();
            AddV2TreatyZone(_localPlayer, true);
            foreach (CoalitionState coalition in _coalitions.Values.OrderBy(
                value => value.CoalitionId, StringComparer.Ordinal))
            {
                if (!_relations.TryGetValue(coalition.CoalitionId, out RelationState relation) || relation.V2 is null)
                    continue;
                bool localBloc = relation.Allied;
                if (!localBloc && !DiplomacyV2CombatRules.TreatyProtects(
                    relation.Allied, relation.V2.Agreement, relation.V2.AgreementUntilDay, day))
                    continue;
                foreach (int player in coalition.MemberPlayerIds)
                    AddV2TreatyZone(player, localBloc);
            }
            // Enforcement is armed only when at least one opposing zone exists; local-bloc zones
            // alone do not arm it.
            _v2TreatyStandoffActive = _v2TreatyZones.Any(zone => !zone.LocalBloc);
        }

        /// <summary>
        /// Players with an id of 0 or below, players who are not alive, and players without a valid
        /// keep centre get no zone.
        /// </summary>
        private void AddV2TreatyZone(int player, bool localBloc)
        {
            if (player <= 0 || !IsAlivePlayer(player)
                || !V2TryGetFixedKeepCenter(player, out V2WorldForceUnit center))
                return;
            _v2TreatyZones.Add(new V2TreatyZone
            {
                Owner = player, X = center.X, Y = center.Y, LocalBloc = localBloc,
                Boundary = Volatile.Read(ref _v2CastleBoundaries)[player]
            });
        }

        /// <summary>
        /// Resets everything the standoff keeps between scans: probe subject, zones, active flag,
        /// per-tribe recall ticks and pending agreement safety.
        /// </summary>
        private void ClearV2TreatyStandoff()
        {
            RestoreV2ProbeSubject("standoff_cleared");
            _v2TreatyZones.Clear();
            _v2TreatyStandoffActive = false; _v2TribeRecallTicks.Clear();
            _v2PendingAgreementSafety.Clear();
        }
        /// <summary>
        /// Enforcement needs an opposing zone from the last refresh and no pending fault backoff.
        /// </summary>
        private bool V2StandoffEnforceable()
        {
            return _v2TreatyStandoffActive && !_v2TreatyStandoffDegraded;
        }

        /// <summary>
        /// Returns true when another roster player's coalition has a V2 relation that is allied,
        /// which puts it on the local bloc, or that is protected by a treaty. The local player,
        /// unknown players and players with no coalition or no V2 relation give false.
        /// </summary>
        private bool V2TryGetTreatySide(int player, out bool localBloc)
        {
            localBloc = false;
            if (player <= 0 || player == _localPlayer || !_roster.Contains(player)) return false;
            if (!_playerCoalition.TryGetValue(player, out string coalitionId)
                || !_relations.TryGetValue(coalitionId, out RelationState relation) || relation.V2 is null)
                return false;
            if (relation.Allied) { localBloc = true; return true; }
            // Uses the last processed day, floored at 0, rather than the live game day. This lets
            // the hook and enforcement paths answer without reading the calendar.
            return DiplomacyV2CombatRules.TreatyProtects(
                relation.Allied, relation.V2.Agreement, relation.V2.AgreementUntilDay,
                Math.Max(0, _lastProcessedDay));
        }

        /// <summary>
        /// The local player is on the local bloc by definition, so it opposes a side exactly when
        /// that side is not local bloc. Any other player must be on a treaty side that differs.
        /// </summary>
        private bool V2IsOpposingTreatyPlayer(bool localBloc, int player)
        {
            return player == _localPlayer
                ? !localBloc
                : V2TryGetTreatySide(player, out bool playerBloc) && playerBloc != localBloc;
        }

        /// <summary>
        /// Returns the first zone, in list order, that belongs to the other side and contains the
        /// world point. Returns null when there is none.
        /// </summary>
        private V2TreatyZone V2FindOpposingTreatyZone(
            bool localBloc, int worldX, int worldY)
        {
            foreach (V2TreatyZone zone in _v2TreatyZones)
            {
                if (zone.LocalBloc != localBloc
                    && V2InsideTreatyZone(zone, worldX, worldY))
                    return zone;
            }
            return null;
        }

        /// <summary>
        /// A unit gets a home only if it stands in an opposing zone and its owner has a zone of its
        /// own. The answer is true only when that home centre is not itself inside an opposing
        /// zone, so a tribe is never sent to a contested keep.
        /// </summary>
        private bool V2TryGetStandoffRecallHome(
            int owner, int worldX, int worldY, out V2TreatyZone home)
        {
            home = null;
            if (!V2TryGetTreatySide(owner, out bool ownerBloc)
                || V2FindOpposingTreatyZone(ownerBloc, worldX, worldY) is null)
                return false;
            foreach (V2TreatyZone zone in _v2TreatyZones)
            {
                if (zone.Owner != owner) continue;
                home = zone;
                return V2FindOpposingTreatyZone(
                    ownerBloc, zone.X, zone.Y) is null;
            }
            return false;
        }

        /// <summary>
        /// For each roster player other than the local player that is a skirmish AI on a treaty
        /// side, clears the AI siege target if it points at an opposing player. Returns how many
        /// targets were cleared.
        /// </summary>
        private unsafe int V2ClearTreatyAiSiegeTargets()
        {
            RequireNativeDiplomacySection();
            int cleared = 0;
            GamePlayerManagerAPI players = GamePlayerManagerAPI.Instance;
            foreach (int player in _roster)
            {
                if (player == _localPlayer
                    || !V2TryGetTreatySide(player, out bool localBloc)
                    || !GameData.Instance.lastGameState.is_skirmish_player(player)
                    || !players.TryGetPlayerResourcesById(player, out GamePlayerResources* resources)
                    || resources == null) continue;
                uint target = resources->r_AISiegePlayerIdTarget;
                // Targets outside 1..8 are left alone, and the unsigned type rules out negative
                // ids.
                if (target < 1u || target > 8u
                    || !V2IsOpposingTreatyPlayer(localBloc, (int)target)) continue;
                // Only an opposing vanilla player/castle objective is changed;
                // economic and religious goals are not a combat order.
                resources->r_AISiegePlayerIdTarget = 0;
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Clears opposing AI siege targets, then sends each queued tribe back to its home keep in
        /// tribe-id order. It writes one summary log line, and any exception switches to the
        /// deferred-retry path instead of propagating.
        /// </summary>
        private unsafe void EnforceV2TreatyStandoff(
            Dictionary<int, V2TribeRecall> recall)
        {
            RequireNativeDiplomacySection();
            if (!V2StandoffEnforceable())
                return;
            try
            {
                int cleared = V2ClearTreatyAiSiegeTargets();
                int recalled = 0;
                GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
                foreach (KeyValuePair<int, V2TribeRecall> pair in recall.OrderBy(pair => pair.Key))
                {
                    // The tribe is looked up again and its owner and global id are compared with
                    // the scan's values, so a reused tribe id is not moved.
                    if (tribes is null || !tribes.TryGetTribeById(pair.Key, out GameTribe* tribe)
                        || tribe == null || !NativeDiplomacyIdentityMatches(
                            pair.Value.Owner, pair.Value.GlobalId,
                            tribe->r_PlayerIdOwner, tribe->r_GlobalId)) continue;
                    // Each tribe is recalled at most once per TreatyRecallIntervalTicks, counted
                    // from its last successful recall.
                    if (_v2TribeRecallTicks.TryGetValue(pair.Key, out long lastRecall)
                        && !DiplomacyV2CombatRules.ScanDue(lastRecall, ReadSimulationTick(),
                            DiplomacyV2CombatRules.TreatyRecallIntervalTicks)) continue;
                    // Zone coordinates are world positions, so they are divided back to tile
                    // coordinates for the move command.
                    if (tribes.IssueMoveHereCommand(
                            pair.Key, pair.Value.Home.X / WorldPositionsPerLocalTile, pair.Value.Home.Y / WorldPositionsPerLocalTile, false, 1,
                            TribeMoveType.Run))
                    {
                        // The recall tick is stored only when the command is accepted, so a
                        // refused command is retried on the next scan.
                        _v2TribeRecallTicks[pair.Key] = ReadSimulationTick();
                        recalled++;
                    }
                }
                // Takes the blocked-move count gathered by the hook since the last enforcement and
                // resets it, so each log line reports only moves blocked in between.
                int blocked = _v2StandoffMovesBlocked;
                _v2StandoffMovesBlocked = 0;
                if ((cleared > 0 || recalled > 0 || blocked > 0) && _v2StandoffLogLines < LogLineBudget)
                {
                    _v2StandoffLogLines++;
                    Log("treaty_standoff", "status=enforced|ai_targets_cleared="
                        + cleared.ToString(CultureInfo.InvariantCulture)
                        + "|tribes_recalled=" + recalled.ToString(CultureInfo.InvariantCulture)
                        + "|moves_blocked=" + blocked.ToString(CultureInfo.InvariantCulture)
                        + "|zones=" + _v2TreatyZones.Count.ToString(CultureInfo.InvariantCulture)
                        + "|tick=" + ReadSimulationTick().ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception)
            {
                DeferV2TreatyStandoffRetry();
            }
        }

        /// <summary>
        /// Hook that runs before the game issues a tribe move order. A move by a combat-led tribe
        /// on a treaty side whose target tile centre lies in an opposing zone is either redirected
        /// by the probe or refused.
        /// </summary>
        private void OnV2TribeMoveOrder(TribeIssueOrderMoveHereEventArgs e)
        {
            NoteLane(LaneNative);
            if (e is null || e.Phase != SHCDESE.EventAPI.EventHookPhase.Before) return;
            // The finally below exits the _gate monitor on every path once TryEnterCombatGate
            // succeeds, including the early returns.
            if (!TryEnterCombatGate()) return;
            try
            {
                if (!_mapActive || _mapDisabled || !V2StandoffEnforceable()) return;
                try
                {
                    // Out-of-bounds target tiles pass through untouched.
                    if (!GameTileManagerAPI.Instance.IsTileInsideMapBounds(e.TileX, e.TileY)) return;
                    int owner = TribeOwner(e.TribeId);
                    if (owner <= 0 || !V2TryGetTreatySide(owner, out bool localBloc)) return;
                    GameTribeManagerAPI tribes = GameTribeManagerAPI.Instance;
                    GameUnitManagerAPI units = GameUnitManagerAPI.Instance;
                    int leader = tribes.GetLeaderUnitId(e.TribeId);
                    // Only tribes led by a valid combat unit are restricted. Other tribes move
                    // freely.
                    if (leader <= 0 || !units.IsValidId(leader)
                        || !IsCombatUnit(units.GetType(leader))) return;
                    V2TreatyZone zone = V2FindOpposingTreatyZone(localBloc,
                        DiplomacyV2CombatRules.TileCenterWorld(e.TileX),
                        DiplomacyV2CombatRules.TileCenterWorld(e.TileY));
                    if (zone is null)
                        return;
                    // A redirect by the probe leaves the original call running, so it is neither
                    // refused nor counted.
                    if (V2ProbeRedirectMoveOrder(e, zone, localBloc))
                        return;
                    e.SkipOriginalFunction = true;
                    e.ReturnValue = 0;   // false: the march was refused, not redirected
                    _v2StandoffMovesBlocked++;
                }
                catch (Exception)
                {
                    DeferV2TreatyStandoffRetry();
                }
            }
            finally { Monitor.Exit(_gate); }
        }

        /// <summary>
        /// Turns the player's keep door tile into a zone centre using the castle boundary width.
        /// Fails when the door lies outside the map or no centre can be derived. The returned
        /// object carries a military value of 0.
        /// </summary>
        private static bool V2TryGetFixedKeepCenter(int player, out V2WorldForceUnit center)
        {
            center = null;
            UnmanagedVector2<int> door = GamePlayerManagerAPI.Instance.GetPlayerKeepDoorPosition(player);
            if (!GameTileManagerAPI.Instance.IsTileInsideMapBounds(door.X, door.Y)
                || !DiplomacyV2CombatRules.TryKeepCenter(door.X, door.Y,
                    DiplomacyCastleBoundaryBuilder.Width, out int x, out int y))
                return false;
            center = new V2WorldForceUnit { X = x, Y = y, MilitaryValue = 0 };
            return true;
        }
        /// <summary>
        /// Gives one unit the same health-scaled value as the loop in CaptureV2LocalPower: gold
        /// cost plus equipment, a default-health fallback when that is 0 or less, then
        /// ceiling(value × current / max). For example, 200 at 75/100 health gives 150.
        /// </summary>
        private long V2MilitaryValue(GameUnitManagerAPI units, int unitId, eChimps type)
        {
            long value = Math.Max(0, units.GetUnitGoldCost(type));
            UnitGoodCosts goods = units.GetUnitGoodCosts(type);
            value = SaturatingAdd(value, EquipmentValue(goods.cost1));
            value = SaturatingAdd(value, EquipmentValue(goods.cost2));
            value = SaturatingAdd(value, EquipmentValue(goods.cost3));
            value = SaturatingAdd(value, EquipmentValue(goods.cost4));
            if (value <= 0) value = DiplomacyBalance.UnknownUnitValue((int)units.GetDefaultHealth(type), _rules);
            int maximum = Math.Max(1, units.GetMaxHealth(unitId));
            int current = Math.Max(0, Math.Min(maximum, units.GetCurrentHealth(unitId)));
            return decimal.ToInt64(decimal.Ceiling(unchecked(value * (decimal)current / maximum)));
        }

        /// <summary>
        /// Maps a demand resolution to its side effects. Truce and trade pact results start
        /// agreement safety before any message. Alliance-ready results form the alliance only when
        /// joining is allowed, and other results give speech, message and log only.
        /// </summary>
        private void HandleV2DemandResolution(CoalitionState coalition, RelationState relation,
            DiplomacyV2DemandResolution resolution)
        {
            switch (resolution)
            {
                case DiplomacyV2DemandResolution.TruceFormed:
                    ActivateV2AgreementSafety(coalition);
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    ShowMessage(Text("Waffenruhe vereinbart. Nach der Wartezeit könnt Ihr Bedingungen für ein Handelsabkommen anfragen.", "Truce agreed. Once the waiting period ends, you can request terms for a trade pact."));
                    Log("agreement", "coalition=" + coalition.CoalitionId + "|kind=truce|status=formed");
                    break;
                case DiplomacyV2DemandResolution.TradePactFormed:
                    ActivateV2AgreementSafety(coalition);
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    // The days shown are the days left until AgreementUntilDay, floored at 0. For
                    // example, until day 40 on day 30 shows 10.
                    ShowMessage(string.Format(CultureInfo.InvariantCulture, Text("Handelsabkommen geschlossen: {0} Tage Schutz, höhere diplomatische Wertung Eurer Geschenke und Zugang zu Bündnisbedingungen.", "Trade pact concluded: {0} days of protection, greater diplomatic value for your gifts, and access to alliance terms."), Math.Max(0, relation.V2.AgreementUntilDay - AbsoluteGameDay())));
                    Log("agreement", "coalition=" + coalition.CoalitionId + "|kind=trade_pact|status=formed");
                    break;
                case DiplomacyV2DemandResolution.AllianceReady:
                    // When joining is refused, no alliance forms and the existing truce and trade
                    // stay as they are.
                    if (CanJoinAlliance(coalition.CoalitionId))
                        FormAlliance(coalition, "v2_terms_fulfilled");
                    else
                    {
                        PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                        ShowMessage(Text("Die Bündnisbedingungen sind erfüllt. Ein feindlicher KI-Verbund muss jedoch verbleiben; Waffenruhe und Handel gelten weiter.", "The alliance terms are fulfilled, but one hostile AI coalition must remain; truce and trade stay in force."));
                    }
                    break;
                case DiplomacyV2DemandResolution.AllianceTermsAccepted:
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    ShowMessage(DiplomacyV2StateMachine.PermanentHistoryPreventsAlliance(relation)
                        ? Text("Die Bündnisbedingungen sind erfüllt. Frühere Vertragsbrüche schließen ein Bündnis mit diesem Herrscher jedoch dauerhaft aus.", "The alliance terms are fulfilled, but earlier treaty breaches permanently rule out an alliance with this ruler.")
                        : Text("Die Bündnisbedingungen sind erfüllt. Vertrauen und Ansehen reichen für ein Bündnis noch nicht aus.", "The alliance terms are fulfilled. Trust and standing are not yet sufficient for an alliance."));
                    Log("agreement", "coalition=" + coalition.CoalitionId + "|kind=alliance_terms|status=accepted_not_ready");
                    break;
                case DiplomacyV2DemandResolution.SupportFulfilled:
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    Log("support", "coalition=" + coalition.CoalitionId + "|status=fulfilled");
                    break;
                case DiplomacyV2DemandResolution.UltimatumFulfilled:
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    ShowMessage(Text("Die letzte Forderung wurde erfüllt. Das Bündnis bleibt bestehen.", "The final demand was fulfilled. The alliance remains in force."));
                    Log("ultimatum", "coalition=" + coalition.CoalitionId + "|status=fulfilled");
                    break;
                case DiplomacyV2DemandResolution.RestitutionAccepted:
                    PlayCoalitionSpeech(coalition, "SK_THANK_GOODS", "thanks");
                    ShowMessage(Text("Die Wiedergutmachung wurde angenommen. Gespräche sind wieder möglich, doch der Vertragsbruch bleibt in Erinnerung.", "Restitution was accepted. Talks may resume, but the breach will still be remembered."));
                    Log("restitution", "coalition=" + coalition.CoalitionId + "|status=accepted");
                    break;
            }
        }
        /// <summary>
        /// Per-player military totals for players 1..8, built from alive combat units other than
        /// the lord. The cache is reused for the same day, session generation and map epoch, and
        /// when currentTick is set it must also be from the same simulation tick.
        /// </summary>
        private Dictionary<int,long> V2MilitaryByPlayer(int day,bool currentTick=false){
            if(_v2MilitaryByPlayerDay==day&&_v2MilitaryByPlayer!=null
                &&_v2MilitaryGeneration==_sessionGeneration
                &&_v2MilitaryEpoch==_mapEpoch
                &&(!currentTick||_v2MilitaryByPlayerTick==ReadSimulationTick()))return _v2MilitaryByPlayer;
            RequireNativeDiplomacySection();
            Dictionary<int,long>map=new Dictionary<int,long>();
            List<V2MilitaryPosition>positions=new List<V2MilitaryPosition>();
            Dictionary<int,int>teams=new Dictionary<int,int>();
            // Team ids are stored only for roster players in 1..8.
            foreach(int player in _roster)if(player>0&&player<=8)teams[player]=_teamPort.GetTeam(player);
            GameUnitManagerAPI units=GameUnitManagerAPI.Instance;
            // Every qualifying unit adds to its owner's total, but only units with a positive
            // value are also kept as positions.
            foreach(int unitId in units.GetAllAliveUnits()){if(!units.IsValidId(unitId))continue;int owner=units.GetOwner(unitId);if(owner<=0||owner>8)continue;eChimps type=units.GetType(unitId);if(type==eChimps.Lord||!IsCombatUnit(type))continue;long value;map.TryGetValue(owner,out value);long unitValue=V2MilitaryValue(units,unitId,type);map[owner]=SaturatingAdd(value,unitValue);if(unitValue>0L){UnmanagedVector2<ushort>at=units.GetCurrentWorldTilePosition(unitId);
                    positions.Add(new V2MilitaryPosition{
                        Owner=owner,
                        X=at.X,
                        Y=at.Y,
                        Value=unitValue});}}
            // Positions, teams, tick, generation, epoch and day are all written together with the
            // map, so later cache checks see one consistent snapshot.
            _v2MilitaryPositions=positions.ToArray();_v2MilitaryTeams=teams;
            _v2MilitaryByPlayerTick=ReadSimulationTick();
            _v2MilitaryGeneration=_sessionGeneration;_v2MilitaryEpoch=_mapEpoch;
            _v2MilitaryByPlayerDay=day;_v2MilitaryByPlayer=map;return map;
        }
        /// <summary>
        /// Returns 0 for a player id of 0 or below and for a player with no combat units. Otherwise
        /// it goes through the daily cache, ignoring the current-tick condition.
        /// </summary>
        private long V2MilitaryOf(int player, int day){long value;return player>0&&V2MilitaryByPlayer(day).TryGetValue(player,out value)?value:0L;}
        /// <summary>
        /// On alliance this only withdraws the legacy subjugation held on the relation.
        /// </summary>
        private void EvaluateV2VassalageOnAlliance(CoalitionState coalition,RelationState relation,int day)
        {
            WithdrawV2LegacyAllianceSubjugation(relation);
        }
    }
}
