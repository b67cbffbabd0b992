/*
 * Builds the V2 diplomacy detail panel for a selected player and attributes the local player's
 * hostile acts near a world position to rival diplomatic counterparts. RefreshV2DetailPanel looks
 * up every named UI element, falls back to the native detail view when data or elements are
 * missing, and otherwise fills texts, tooltips and button states from the relation's V2 state. It
 * finishes by calling RefreshV2OverviewPanel, which switches between the overview and details tabs
 * through the shared _v2OverviewVisible flag; HideV2DetailPanel and NotifyV2UiFallback clear that
 * flag. Hostile-act attribution is rate-limited, scans both live units and owned territory tiles
 * within a radius, and reports each offending owner once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections.Concurrent;
using BepInEx;
using CrusaderDE;
using HarmonyLib;
using UnityEngine;
using R3;

namespace StrongholdEuropeDE.Runtime {
    internal sealed partial class DiplomacyFeature : IExtensionFeature {
        /// <summary>
        /// Records an unprotected hostile act against every counterpart owner that has a unit or
        /// territory tile within riskRadius of the target. It only acts for the local player, and
        /// at most once per HostileAttributionIntervalTicks; calls inside the interval are dropped
        /// rather than queued.
        /// </summary>
        private void V2AttributeHostileActNearWorldTarget(int sourcePlayer, int worldTileX, int worldTileY, int riskRadius) {
            // The API check comes before the rate limit so a call made while units cannot be read
            // does not use up the interval.
            if (sourcePlayer != _localPlayer || SHCDESE.API.GameUnitManagerAPI.Instance == null) return;
            const int worldTileSize = 6400;
            if (!_roster.Contains(sourcePlayer) || worldTileX < 0 || worldTileX >= worldTileSize || worldTileY < 0 || worldTileY >= worldTileSize) return;
            // The timestamp is updated only after the bounds and scan-due checks pass, so rejected
            // calls do not push the next allowed scan back.
            if (!DiplomacyV2CombatRules.ScanDue(_v2LastHostileAttributionTick, ReadSimulationTick(), DiplomacyV2CombatRules.HostileAttributionIntervalTicks)) return;
            _v2LastHostileAttributionTick = ReadSimulationTick();
            var hits = new List<V2CounterpartHit>();
            // requireActiveTreaty is false, so counterparts with and without a protecting treaty
            // are all collected; the treaty flag on each hit is not consulted here.
            V2ScanDiplomaticCounterparts(sourcePlayer, worldTileX, worldTileY, riskRadius, false, hits);
            var reported = new HashSet<int>();
            // The scan can return the same owner several times, once for each unit and each tile
            // in range. The HashSet keeps only the first, so an owner with three units nearby is
            // recorded once per call.
            foreach (var hit in hits) if (reported.Add(hit.Owner)) V2RecordUnprotectedHostileAct(sourcePlayer, hit.Owner);
        }

        /// <summary>
        /// Appends to hits every unit and territory tile within riskRadius of a world position
        /// whose owner is on the other side of the local diplomatic bloc from sourcePlayer and has
        /// a non-allied V2 relation. It returns false without touching hits when the source is not
        /// in the roster, the position lies outside 0..6399 or the unit API is unavailable, and
        /// true once the scan has run, even if nothing was found.
        /// </summary>
        private bool V2ScanDiplomaticCounterparts(int sourcePlayer, int worldTileX, int worldTileY, int riskRadius, bool requireActiveTreaty, List<V2CounterpartHit> hits) {
            const int worldTileSize = 6400;
            if (!_roster.Contains(sourcePlayer) || worldTileX < 0 || worldTileX >= worldTileSize || worldTileY < 0 || worldTileY >= worldTileSize) return false;
            // Clamps the radius to 0..6400 and squares it in long so squared distances can be
            // compared without overflow. For example, a radius of -5 becomes 0, so only a unit
            // exactly on the spot or a tile containing the spot matches. A radius of 10000 becomes
            // 6400, giving 40,960,000.
            int radius = Math.Max(0, Math.Min(riskRadius, worldTileSize));
            long squaredRadius = (long)radius * radius;
            var units = new List<int>();
            var api = SHCDESE.API.GameUnitManagerAPI.Instance;
            if (api == null) return false;
            api.GetAllUnits(units, SHCDESE.Interop.Enums.AliveState.Alive, null, SHCDESE.Interop.Enums.PlayerRelationship.None, 1);
            // Sorting the unit ids makes the order of unit hits independent of the order
            // GetAllUnits returns them.
            units.Sort();
            // Only pairs that straddle the bloc line count. If both players are in the local bloc,
            // or both are outside it, the owner is skipped.
            bool sourceIsLocalBloc = V2IsLocalDiplomaticBlocPlayer(sourcePlayer);
            foreach (var unit in units) {
                int owner = UnitOwner(unit);
                bool ownerIsLocalBloc = V2IsLocalDiplomaticBlocPlayer(owner);
                if (owner <= 0 || owner == sourcePlayer || sourceIsLocalBloc == ownerIsLocalBloc) continue;
                // The relation is always looked up on the player outside the local bloc, because
                // _playerCoalition and _relations are keyed from the local side's view of the
                // other coalitions.
                int relationPlayer = sourceIsLocalBloc ? owner : sourcePlayer;
                string coalitionId;
                RelationState relationship;
                // Skips owners with no coalition, no relation entry, an alliance or no V2 state.
                // Allied coalitions are therefore never reported as counterparts, whether or not a
                // treaty exists.
                if (!_playerCoalition.TryGetValue(relationPlayer, out coalitionId) || !_relations.TryGetValue(coalitionId, out relationship) || relationship.Allied || relationship.V2 == null) continue;
                bool protectsPlayers = V2TreatyProtectsPlayers(sourcePlayer, owner);
                // When requireActiveTreaty is set, only owners protected by a treaty with the
                // source pass; otherwise the flag is just stored on the hit.
                if (requireActiveTreaty && !protectsPlayers) continue;
                var position = api.GetCurrentWorldTilePosition(unit);
                // Squared Euclidean distance from the unit's current world tile to the target. A
                // unit at (105, 100) with the target at (100, 100) gives 25, which is inside a
                // radius of 5.
                long deltaX = (long)position.X - worldTileX; long deltaY = (long)position.Y - worldTileY;
                long distance = (deltaX * deltaX) + (deltaY * deltaY);
                if (distance <= squaredRadius) hits.Add(new V2CounterpartHit { Owner = owner, Distance = distance, Treaty = protectsPlayers });
            }
            // Converts the clamped world-space bounding square of the radius into a range of local
            // tiles by integer division, so the loop visits only tiles that can overlap the
            // circle.
            int minTileX = Math.Max(0, worldTileX - radius) / WorldPositionsPerLocalTile;
            int maxTileX = Math.Min(worldTileSize - 1, worldTileX + radius) / WorldPositionsPerLocalTile;
            int minTileY = Math.Max(0, worldTileY - radius) / WorldPositionsPerLocalTile;
            int maxTileY = Math.Min(worldTileSize - 1, worldTileY + radius) / WorldPositionsPerLocalTile;
            // The territory pass repeats the ownership and relation filters of the unit pass. A
            // player can therefore appear both through units and through land.
            for (int tileY = minTileY; tileY <= maxTileY; tileY++) for (int tileX = minTileX; tileX <= maxTileX; tileX++) {
                int owner = TileOwner(tileX, tileY);
                bool ownerIsLocalBloc = V2IsLocalDiplomaticBlocPlayer(owner);
                if (owner <= 0 || owner == sourcePlayer || sourceIsLocalBloc == ownerIsLocalBloc) continue;
                int relationPlayer = sourceIsLocalBloc ? owner : sourcePlayer;
                string coalitionId;
                RelationState relationship;
                if (!_playerCoalition.TryGetValue(relationPlayer, out coalitionId) || !_relations.TryGetValue(coalitionId, out relationship) || relationship.Allied || relationship.V2 == null) continue;
                bool protectsPlayers = V2TreatyProtectsPlayers(sourcePlayer, owner);
                if (requireActiveTreaty && !protectsPlayers) continue;
                // Each tile is treated as a box from left to left+7 and top to top+7 in world
                // positions, and distance is measured to the nearest point of that box.
                long left = (long)tileX * WorldPositionsPerLocalTile, right = left + 7, top = (long)tileY * WorldPositionsPerLocalTile, bottom = top + 7;
                // The distance on each axis is zero when the target lies inside the box's span.
                // For example, with the target at x 100 and a box spanning 104..111, distanceX is
                // 4; with the target at 106 it is 0.
                long distanceX = worldTileX < left ? left - worldTileX : worldTileX > right ? worldTileX - right : 0L;
                long distanceY = worldTileY < top ? top - worldTileY : worldTileY > bottom ? worldTileY - bottom : 0L;
                long distance = (distanceX * distanceX) + (distanceY * distanceY);
                if (distance <= squaredRadius) hits.Add(new V2CounterpartHit { Owner = owner, Distance = distance, Treaty = protectsPlayers });
            }
            return true;
        }

        /// <summary>
        /// True as soon as any relation has a treaty that still protects it on _lastProcessedDay;
        /// it returns false for an empty relation table.
        /// </summary>
        private bool V2AnyActiveTreaty() {
            foreach (RelationState relation in _relations.Values) {
                if (V2HasBreakableAgreement(relation)) return true;
            }
            return false;
        }

        /// <summary>
        /// Null-safe check that delegates to DiplomacyV2CombatRules.TreatyProtects with the
        /// alliance flag, the agreement kind, its end day and _lastProcessedDay, not
        /// AbsoluteGameDay.
        /// </summary>
        private bool V2HasBreakableAgreement(RelationState relation) {
            return relation != null && relation.V2 != null && DiplomacyV2CombatRules.TreatyProtects(relation.Allied, relation.V2.Agreement, relation.V2.AgreementUntilDay, _lastProcessedDay);
        }

        /// <summary>
        /// Opens a confirmation for ending the agreement with the selected player's coalition.
        /// Nothing is shown when the player has no coalition or no decision quote can be captured.
        /// </summary>
        private void ConfirmV2BreakAgreement(int selectedPlayer) {
            string coalitionId;
            if (!_playerCoalition.TryGetValue(selectedPlayer, out coalitionId)) return;
            // The quote is captured before the dialog opens. Confirming stages exactly this quote,
            // not a fresh one.
            RelationshipDecisionQuote quote = CaptureRelationshipDecision(coalitionId, selectedPlayer, DiplomacyV2RelationshipDecisionKind.EndAgreement);
            if (quote == null) return;
            // The last delegate re-checks, under _gate, that the captured quote is still the
            // current decision for its key. Cancelling does nothing.
            ShowConfirmation(quote.Names + " · " + Text("Abkommen aufkündigen", "End agreement"), () => StageRelationshipDecision(quote, true), delegate { }, quote.Names + " · " + Text("Der Gegner wird den Vertragsbruch lange in Erinnerung behalten.", "The opponent will remember this breach for a long time."), null, quote.Key, () => { lock (_gate) return IsCurrentRelationshipDecision(quote); });
        }


        /// <summary>
        /// Chooses the agreement line for the panel in a fixed order of precedence. For allies, the
        /// order is: fealty role, ultimatum, support request, active vassalage, then a countdown to
        /// the next maintenance review. For everyone else, the order is: running truce, running
        /// trade pact, suspended talks, and finally the displayed negotiation stage. player
        /// defaults to 0 for callers without a selected player.
        /// </summary>
        private string V2StatusText(RelationState relation, CoalitionState coalition, int player = 0) {
            DiplomacyV2RelationState state = relation.V2;
            if (state == null) return Text("unbekannt", "unknown");
            int day = AbsoluteGameDay();
            // Demand countdowns subtract today from ExpiresDay. V2DurationText clamps an overdue
            // demand to 0 days.
            if (relation.Allied) {
                if (V2IsFealtyCounterpart(state, player)) return V2VassalRoleText(state);
                if (relation.Demand != null && relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum) return Text("Bündnis unter Vorbehalt — ", "Alliance at risk — ") + V2DurationText(relation.Demand.ExpiresDay - day);
                if (relation.Demand != null) return Text("Bündnis · Unterstützung erbeten — ", "Alliance · support requested — ") + V2DurationText(relation.Demand.ExpiresDay - day);
                if (DiplomacyV2Vassalage.IsActive(state)) return Text("verbündet", "allied");
                return Text("Bündnis — nächste Prüfung ", "Alliance — next review ") + V2DurationText(state.MaintenanceDueDay - day);
            }
            // An agreement counts as running only while AgreementUntilDay is later than today. A
            // truce ending on day 12, viewed on day 9, shows 3 days remaining. On day 12 it falls
            // through to the checks below.
            if (state.Agreement == DiplomacyV2AgreementKind.Truce && state.AgreementUntilDay > day) return Text("Waffenruhe — ", "Truce — ") + V2DurationText(state.AgreementUntilDay - day);
            if (state.Agreement == DiplomacyV2AgreementKind.TradePact && state.AgreementUntilDay > day) return Text("Handelsabkommen — ", "Trade pact — ") + V2DurationText(state.AgreementUntilDay - day);
            // A suspension counts only after the running agreements, so a live truce hides a
            // simultaneous suspension.
            if (day < relation.RelationshipBlockedUntilDay) return Text("Gespräche ausgesetzt — ", "Talks suspended — ") + V2DurationText(relation.RelationshipBlockedUntilDay - day);
            // Any stage not listed, including Unknown, is shown as distrustful. AllianceReady
            // additionally depends on whether the coalition may still join an alliance.
            switch (DiplomacyV2StateMachine.DisplayStage(relation, day)) {
                case DiplomacyV2NegotiationStage.Hostile: return Text("feindselig", "hostile");
                case DiplomacyV2NegotiationStage.Contact: return Text("gesprächsbereit", "willing to talk");
                case DiplomacyV2NegotiationStage.Negotiating: return state.Agreement == DiplomacyV2AgreementKind.Truce ? Text("Waffenruhe", "truce") : Text("in Verhandlung", "negotiating");
                case DiplomacyV2NegotiationStage.Trusted: return state.Agreement == DiplomacyV2AgreementKind.TradePact ? Text("Handelspartner", "trade partner") : Text("vertrauensvoll", "trusted");
                case DiplomacyV2NegotiationStage.AllianceReady: return CanJoinAlliance(coalition.CoalitionId) ? Text("bündnisbereit", "ready to ally") : Text("Bündnis nicht möglich", "alliance unavailable");
                case DiplomacyV2NegotiationStage.Allied: return Text("verbündet", "allied");
                case DiplomacyV2NegotiationStage.Ultimatum: return Text("warnt Euch", "warning you");
                default: return Text("misstrauisch", "distrustful");
            }
        }

        /// <summary>
        /// One-line ruler profile built from the personality name and the trust, respect and grudge
        /// levels. It returns a fixed text when there is no V2 state.
        /// </summary>
        private string V2RelationshipSummary(RelationState relation) {
            DiplomacyV2RelationState state = relation.V2;
            if (state == null) return Text("Beziehung unbekannt", "Relationship unknown");
            return Text("Herrscher: ", "Ruler: ") + V2PersonalityName(state.Personality) + Text(" · Vertrauen ", " · trust ") + V2Level(state.Trust) + Text(" · Respekt ", " · respect ") + V2Level(state.Respect) + Text(" · Groll ", " · grudge ") + V2Level(state.Grudge);
        }

        /// <summary>
        /// Picks the hint under the panel in order of precedence: pending goods command, open
        /// demand, submission offer, pending alliance offer, alliance summary, negotiation wait,
        /// outstanding restitution, then the next step for the current agreement. The first match
        /// wins.
        /// </summary>
        private string V2ActionHint(RelationState relation, CoalitionState coalition) {
            if (HasPendingGoodsCommand) return PendingGoodsCommandStatusText();
            if (relation.Demand != null) return V2DemandText(relation.Demand);
            if (DiplomacyV2Submission.HasOffer(relation.V2)) return relation.V2.SubmissionAcceptancePending || relation.V2.SubmissionOfferAccepted ? Text("Unterwerfung bestätigt", "Submission accepted") : Text("Entscheidung offen", "Decision pending");
            if (relation.PendingOffer) return Text("Entscheidung offen", "Decision pending");
            if (relation.Allied) return V2RelationshipSummary(relation);
            // The wait is computed against AbsoluteGameDay. Exactly 1 day uses the singular text;
            // 3 days formats as "Talks in 3 days".
            int waitDays = DiplomacyV2StateMachine.NegotiationWaitDays(relation, AbsoluteGameDay());
            if (!relation.Allied && waitDays > 0) return waitDays == 1 ? Text("Gespräche in 1 Tag", "Talks in 1 day") : string.Format(CultureInfo.InvariantCulture, Text("Gespräche in {0} Tagen", "Talks in {0} days"), waitDays);
            // Outstanding restitution outranks the agreement ladder, so no truce or trade step is
            // suggested while any restitution value remains.
            if (relation.V2.RestitutionOutstandingValue > 0m) return Text("Nächster Schritt: Bedingungen zur Wiedergutmachung anfragen.", "Next step: request terms for restitution.");
            switch (relation.V2.Agreement) {
                case DiplomacyV2AgreementKind.None:
                    return relation.V2.Stage == DiplomacyV2NegotiationStage.Unknown
                        ? Text("Nächster Schritt: Benötigte Güter senden, um Gesprächsbereitschaft zu schaffen.", "Next step: send needed goods to open talks.")
                        : Text("Nächster Schritt: Bedingungen für eine Waffenruhe anfragen.", "Next step: request terms for a truce.");
                case DiplomacyV2AgreementKind.Truce:
                    return Text("Nächster Schritt: Bedingungen für ein Handelsabkommen anfragen.", "Next step: request terms for a trade pact.");
                case DiplomacyV2AgreementKind.TradePact:
                    // A trade pact that can form an alliance still depends on CanJoinAlliance. The
                    // alternative text says at least one hostile AI coalition has to remain.
                    if (DiplomacyV2StateMachine.CanFormAlliance(relation, coalition.Target)) return CanJoinAlliance(coalition.CoalitionId) ? Text("Der Verbund ist zu einem Bündnis bereit.", "The coalition is ready for an alliance.") : Text("Mindestens ein feindlicher KI-Verbund muss verbleiben.", "At least one hostile AI coalition must remain.");
                    return relation.V2.AllianceTermsFulfilled
                        ? (DiplomacyV2StateMachine.PermanentHistoryPreventsAlliance(relation)
                            ? Text("Die Bedingungen sind erfüllt; frühere Vertragsbrüche verhindern dieses Bündnis dauerhaft.", "Terms are fulfilled; earlier treaty breaches permanently prevent this alliance.")
                            : Text("Die Bedingungen sind erfüllt. Benötigte Güter senden, um Vertrauen und Ansehen weiter zu festigen.", "Terms are fulfilled. Send needed goods to strengthen trust and standing."))
                        : Text("Nächster Schritt: Bündnisbedingungen anfragen und Vertrauen festigen.", "Next step: request alliance terms and strengthen trust.");
            }
            // Reached for agreement kinds other than None, Truce and TradePact.
            return V2RelationshipSummary(relation);
        }

        /// <summary>
        /// Formats a demand as a prefix chosen by its purpose, the list of outstanding goods, and
        /// the time left. Demands without a known purpose fall back to Ultimatum or Demand,
        /// depending on IsUltimatum.
        /// </summary>
        private string V2DemandText(GoodsDemand demand) {
            string prefix;
            switch (demand.V2Purpose) {
                case DiplomacyV2DemandPurpose.Courtship: prefix = Text("Bedingung zur Waffenruhe: ", "Truce terms: "); break;
                case DiplomacyV2DemandPurpose.TradeProof: prefix = Text("Handelsbedingung: ", "Trade terms: "); break;
                case DiplomacyV2DemandPurpose.AllianceTerms: prefix = Text("Bündnisbedingung: ", "Alliance terms: "); break;
                case DiplomacyV2DemandPurpose.Support: prefix = Text("Erbetene Unterstützung: ", "Requested support: "); break;
                case DiplomacyV2DemandPurpose.Ultimatum: prefix = Text("Letzte Forderung: ", "Final demand: "); break;
                case DiplomacyV2DemandPurpose.Restitution: prefix = Text("Wiedergutmachung: ", "Restitution: "); break;
                default: prefix = demand.IsUltimatum ? Text("Ultimatum: ", "Ultimatum: ") : Text("Forderung: ", "Demand: "); break;
            }
            // Null items and fully paid items are left out. Remaining amounts of 20 and 5 become
            // "20 <name> · 5 <name>", with each name taken from GoodName for that amount. A fully
            // paid demand leaves this part empty.
            string goods = string.Join(" · ", demand.Items.Where(item => item != null && item.RemainingAmount > 0).Select(item => item.RemainingAmount.ToString(CultureInfo.InvariantCulture) + " " + GoodName(item.GoodId, item.RemainingAmount)));
            // Expired demands show 0 days rather than a negative count.
            int daysLeft = Math.Max(0, demand.ExpiresDay - AbsoluteGameDay());
            return prefix + goods + " — " + V2DurationText(daysLeft);
        }

        private string V2DemandProgressText(GoodsDemand demand) {
            return Text("Lieferung verbucht. Offen: ", "Delivery recorded. Due: ") + V2DemandText(demand);
        }

        private string V2DemandPackageHint() {
            return Text("Bezahlt die offenen Positionen dieser Forderung.", "Pays the outstanding items in this demand.");
        }

        /// <summary>
        /// Negative day counts are clamped to 0. Exactly 1 uses the singular text, and every other
        /// value, including 0, uses the plural format.
        /// </summary>
        private string V2GraceText(int days) {
            int clampedDays = Math.Max(0, days);
            return clampedDays == 1
                ? Text("Schonfrist: 1 Tag", "Grace: 1 day")
                : string.Format(CultureInfo.InvariantCulture, Text("Schonfrist: {0} Tage", "Grace: {0} days"), clampedDays);
        }

        /// <summary>
        /// Same clamping as the grace text. For example, -3 becomes "0 days remaining" and 1
        /// becomes "1 day remaining".
        /// </summary>
        private string V2DurationText(int days) {
            int clampedDays = Math.Max(0, days);
            return clampedDays == 1
                ? Text("Noch 1 Tag", "1 day remaining")
                : string.Format(CultureInfo.InvariantCulture, Text("Noch {0} Tage", "{0} days remaining"), clampedDays);
        }

        /// <summary>
        /// Tooltip for the primary button. It follows the same precedence as V2ActionHint but names
        /// the action. Unlike the hint, it accepts a null relation or missing V2 state.
        /// </summary>
        private string V2RequestRolloverText(RelationState relation, int player = 0) {
            if (relation != null && relation.Demand != null) return Text("Forderung vollständig erfüllen", "Fulfil complete demand");
            if (relation == null || relation.V2 == null) return Text("Bedingungen anfragen", "Request terms");
            if (DiplomacyV2Submission.HasOffer(relation.V2)) return relation.V2.SubmissionAcceptancePending || relation.V2.SubmissionOfferAccepted ? Text("Unterwerfung bestätigt", "Submission accepted") : Text("Entscheidung offen", "Decision pending");
            if (relation.PendingOffer) return Text("Eine Bündnisentscheidung ist bereits offen.", "An alliance decision is already pending.");
            // Allies can only be asked for goods when V2CanRequestGoodsFrom allows it for the
            // selected player; otherwise the vassal text is shown.
            if (relation.Allied) return V2CanRequestGoodsFrom(player) ? Text("Güter vom Verbündeten erbitten", "Request goods from ally") : Text("Als Vasall könnt Ihr keine Güter fordern.", "As a vassal, you cannot request goods.");
            int waitDays = DiplomacyV2StateMachine.NegotiationWaitDays(relation, AbsoluteGameDay()); if (!relation.Allied && waitDays > 0) return Text("Wartezeit: ", "Waiting period: ") + V2DurationText(waitDays);
            if (relation.V2.RestitutionOutstandingValue > 0m) return Text("Wiedergutmachung anfragen", "Request restitution terms");
            switch (relation.V2.Agreement) {
                case DiplomacyV2AgreementKind.None: return Text("Waffenruhe anfragen", "Request truce terms");
                case DiplomacyV2AgreementKind.Truce: return Text("Handelsabkommen anfragen", "Request trade terms");
                case DiplomacyV2AgreementKind.TradePact: return relation.V2.AllianceTermsFulfilled ? Text("Bündnisbereitschaft prüfen", "Review alliance readiness") : Text("Bündnisbedingungen anfragen", "Request alliance terms");
                // Covers agreement kinds other than None, Truce and TradePact.
                default: return Text("Unterstützung leisten", "Provide support");
            }
        }

        /// <summary>
        /// Clears the overview flag even when no panel is passed, then shows the native detail in
        /// place of the V2 container if the panel is present.
        /// </summary>
        private void HideV2DetailPanel(object panel) {
            _v2OverviewVisible = false;
            if (panel == null) return;
            SetVisibilityIfPresent(FindElement(panel, "CrusaderDiplomacyV2Panel"), false);
            SetVisibilityIfPresent(FindElement(panel, "CrusaderDiplomacyNativeDetail"), true);
        }

        /// <summary>
        /// Syncs the overview and details tab toggles with _v2OverviewVisible and shows the
        /// matching sub-panel. Alliance management is refreshed only when the overview is actually
        /// showing.
        /// </summary>
        private void RefreshV2OverviewPanel(object panel) {
            UiStep("v2_overview");
            object overviewButton = FindElement(panel, "CrusaderDiplomacyV2OverviewButton");
            object overviewLabel = FindElement(panel, "CrusaderDiplomacyV2OverviewLabel");
            object detailsButton = FindElement(panel, "CrusaderDiplomacyV2DetailsButton");
            object overviewPanel = FindElement(panel, "CrusaderDiplomacyV2OverviewPanel");
            object detailsPanel = FindElement(panel, "CrusaderDiplomacyV2DetailsPanel");
            SetVisibilityIfPresent(overviewButton, true);
            SetVisibilityIfPresent(overviewLabel, true);
            if (overviewButton != null) SetProperty(overviewButton, "IsChecked", _v2OverviewVisible);
            // The two toggles are always set to opposite states, so exactly one tab appears
            // checked.
            if (detailsButton != null) SetProperty(detailsButton, "IsChecked", !_v2OverviewVisible);
            SetTextIfPresent(panel, "CrusaderDiplomacyV2DetailsLabel", Text("Details", "Details"));
            if (overviewLabel != null) SetProperty(overviewLabel, "Text", Text("Bündnis", "Alliance"));
            // The overview counts as selected only if its panel exists. Otherwise the details
            // sub-panel is shown even when the flag is set.
            bool overviewSelected = overviewPanel != null && _v2OverviewVisible;
            SetVisibilityIfPresent(detailsPanel, !overviewSelected);
            // A missing overview panel hides the whole V2 container and falls back to the native
            // view. Because RefreshV2DetailPanel ends with this call, the overview element is
            // needed for the detail view to stay visible.
            if (overviewPanel == null) { HideV2DetailPanel(panel); NotifyV2UiFallback(); return; }
            SetVisibility(overviewPanel, overviewSelected);
            if (!overviewSelected) return;
            RefreshV2AllianceManagement(panel);
        }

        private void SetTextIfPresent(object panel, string name, string text) {
            object element = FindElement(panel, name);
            if (element != null) SetProperty(element, "Text", text);
        }

        /// <summary>
        /// Renders the full V2 detail view for selectedPlayer, or switches to the native detail
        /// when data or required elements are missing. The decline-demand button and its label are
        /// optional; every other looked-up element is required.
        /// </summary>
        private void RefreshV2DetailPanel(object panel, RelationState relation, CoalitionState coalition, int selectedPlayer) {
            // In overview mode, only the containers are swapped and the overview is rendered,
            // skipping all detail texts. If any of the three containers is missing, it falls
            // through to the normal detail render.
            if (_v2OverviewVisible) {
                object overviewPanel = FindElement(panel, "CrusaderDiplomacyV2OverviewPanel");
                object details = FindElement(panel, "CrusaderDiplomacyV2Panel");
                object native = FindElement(panel, "CrusaderDiplomacyNativeDetail");
                if (overviewPanel != null && details != null && native != null) { SetVisibility(native, false); SetVisibility(details, true); RefreshV2OverviewPanel(panel); return; }
            }
            // The stock snapshot is taken once and used for both the send-enabled check and the
            // tooltip below. It can be null, which the tooltip reports as updating.
            Dictionary<int, int> sourceStores = V2DemandStockSnapshot(relation == null ? null : relation.Demand);
            UiStep("v2_find");
            object v2Panel = FindElement(panel, "CrusaderDiplomacyV2Panel");
            object nativePanel = FindElement(panel, "CrusaderDiplomacyNativeDetail");
            object ruler = FindElement(panel, "CrusaderDiplomacyV2Ruler");
            object agreement = FindElement(panel, "CrusaderDiplomacyV2Agreement");
            object attitudeTitle = FindElement(panel, "CrusaderDiplomacyV2AttitudeTitle");
            object attitudeLine1 = FindElement(panel, "CrusaderDiplomacyV2AttitudeLine1");
            object attitudeLine2 = FindElement(panel, "CrusaderDiplomacyV2AttitudeLine2");
            object gratitude = FindElement(panel, "CrusaderDiplomacyV2Gratitude");
            object respect = FindElement(panel, "CrusaderDiplomacyV2Respect");
            object reliability = FindElement(panel, "CrusaderDiplomacyV2Reliability");
            object trustCeiling = FindElement(panel, "CrusaderDiplomacyV2TrustCeiling");
            object strategicTitle = FindElement(panel, "CrusaderDiplomacyV2StrategicTitle");
            object strategicLine1 = FindElement(panel, "CrusaderDiplomacyV2StrategicLine1");
            object strategicLine2 = FindElement(panel, "CrusaderDiplomacyV2StrategicLine2");
            object threat = FindElement(panel, "CrusaderDiplomacyV2Threat");
            object dependency = FindElement(panel, "CrusaderDiplomacyV2Dependency");
            object commonEnemies = FindElement(panel, "CrusaderDiplomacyV2CommonEnemies");
            object allianceCount = FindElement(panel, "CrusaderDiplomacyV2AllianceCount");
            object demandTitle = FindElement(panel, "CrusaderDiplomacyV2DemandTitle");
            object demandLine1 = FindElement(panel, "CrusaderDiplomacyV2DemandLine1");
            object demandLine2 = FindElement(panel, "CrusaderDiplomacyV2DemandLine2");
            object actionHint = FindElement(panel, "CrusaderDiplomacyV2ActionHint");
            object primaryButton = FindElement(panel, "CrusaderDiplomacyV2Primary");
            object primaryLabel = FindElement(panel, "CrusaderDiplomacyV2PrimaryLabel");
            object sendButton = FindElement(panel, "CrusaderDiplomacyV2Send");
            object sendLabel = FindElement(panel, "CrusaderDiplomacyV2SendLabel");
            object ordersButton = FindElement(panel, "CrusaderDiplomacyV2Orders");
            object ordersLabel = FindElement(panel, "CrusaderDiplomacyV2OrdersLabel");
            object breakButton = FindElement(panel, "CrusaderDiplomacyV2Break");
            object declineDemandButton = FindElement(panel, "CrusaderDiplomacyV2DeclineDemand");
            object declineDemandLabel = FindElement(panel, "CrusaderDiplomacyV2DeclineDemandLabel");
            object breakLabel = FindElement(panel, "CrusaderDiplomacyV2BreakLabel");
            // The decline-demand button and label are deliberately left out of this list, so their
            // absence does not force the fallback.
            object[] v2Elements = new[] { v2Panel, nativePanel, ruler, agreement, attitudeTitle, attitudeLine1, attitudeLine2, gratitude, respect, reliability, trustCeiling, strategicTitle, strategicLine1, strategicLine2, threat, dependency, commonEnemies, allianceCount, demandTitle, demandLine1, demandLine2, actionHint, primaryButton, primaryLabel, sendButton, sendLabel, ordersButton, ordersLabel, breakButton, breakLabel };
            // Missing data and missing elements both show the native panel, but only missing
            // elements log and show the fallback message.
            if (relation == null || relation.V2 == null || coalition == null || selectedPlayer <= 0 || v2Elements.Any(element => element == null)) {
                SetVisibilityIfPresent(v2Panel, false); SetVisibilityIfPresent(nativePanel, true); if (v2Elements.Any(element => element == null)) NotifyV2UiFallback(); return;
            }
            UiStep("v2_texts");
            DiplomacyV2RelationState state = relation.V2;
            SetV2DetailText(ruler, V2PlayerName(selectedPlayer));
            SetProperty(ruler, "ToolTip", V2PlayerName(selectedPlayer));
            SetV2DetailText(agreement, V2StatusText(relation, coalition, selectedPlayer));
            SetV2DetailText(attitudeTitle, Text("Haltung", "Attitude"));
            SetV2DetailText(attitudeLine1, V2Metric(Text("Vertrauen", "Trust"), state.Trust));
            SetV2DetailText(gratitude, V2Metric(Text("Dankbarkeit", "Gratitude"), state.Gratitude));
            SetV2DetailText(respect, V2Metric(Text("Respekt", "Respect"), state.Respect));
            SetV2DetailText(attitudeLine2, V2Metric(Text("Groll", "Grudge"), state.Grudge));
            SetV2DetailText(reliability, V2Metric(Text("Verlässlichkeit", "Reliability"), state.Reliability));
            SetV2DetailText(trustCeiling, Text("Vertrauensgrenze ", "Trust ceiling ") + V2Number(state.TrustCeiling));
            SetV2DetailText(strategicTitle, Text("Strategische Lage", "Strategic situation"));
            SetV2DetailText(strategicLine1, Text("Machtbilanz ", "Power balance ") + V2SignedNumber(state.StrategicLeverage) + " (" + V2LeverageLevel(state.StrategicLeverage) + ")");
            // This overwrites the visible text without the leverage level. The tooltip set on the
            // line above keeps the level in parentheses.
            SetProperty(strategicLine1, "Text", Text("Machtbilanz ", "Power balance ") + V2SignedNumber(state.StrategicLeverage));
            SetV2DetailText(threat, Text("Bedrohung ", "Threat ") + V2Number(state.StrategicThreat));
            SetV2DetailText(dependency, Text("Abhängigkeit ", "Dependency ") + V2Number(state.StrategicDependency));
            SetV2DetailText(strategicLine2, Text("Koalitionswert ", "Coalition value ") + V2Number(state.CoalitionValue));
            // Shown as common enemy coalitions over hostile coalitions, for example "Common
            // enemies 2/5".
            SetV2DetailText(commonEnemies, Text("Gemeinsame Gegner ", "Common enemies ") + state.CommonEnemyCoalitions.ToString(CultureInfo.InvariantCulture) + "/" + state.HostileCoalitions.ToString(CultureInfo.InvariantCulture));
            SetV2DetailText(allianceCount, Text("Eure Bündnisse ", "Your alliances ") + state.PlayerAllianceCount.ToString(CultureInfo.InvariantCulture));
            UiStep("v2_demand");
            // V2PanelDemandLines supplies at least four entries: the title, two detail lines and
            // the default hint.
            string[] lines = V2PanelDemandLines(relation, coalition, selectedPlayer, sourceStores);
            SetV2DetailText(demandTitle, lines[0]);
            SetV2DetailText(demandLine1, lines[1]);
            SetV2DetailText(demandLine2, lines[2]);
            // A pending goods command replaces the default hint.
            string hint = HasPendingGoodsCommand ? PendingGoodsCommandStatusText() : lines[3];
            CrusaderDE.MainViewModel viewModel = CrusaderDE.MainViewModel.Instance;
            // Ally orders count as visible only outside overview mode, with no pending command,
            // and when the main view model reports both the allies panel and its main view as
            // visible.
            bool allyOrdersVisible = !_v2OverviewVisible && !HasPendingGoodsCommand && viewModel != null && viewModel.AlliesPanelVisible && viewModel.Allies_MainViewVis;
            string shownOutcome = HasPendingGoodsCommand ? string.Empty : V2ShownGoodsOutcome(selectedPlayer, allyOrdersVisible);
            // When ally orders are visible and no goods outcome is waiting, the ally order status
            // is marked as shown for this player.
            if (allyOrdersVisible && string.IsNullOrEmpty(shownOutcome)) NoteV2AllyOrderStatusShown(selectedPlayer);
            string allyOrderStatus = V2AllyOrderStatusText(selectedPlayer);
            // A shown goods outcome takes priority as the hint prefix. The ally order status is
            // used only when there is no outcome and no pending command.
            if (!string.IsNullOrEmpty(shownOutcome)) hint = shownOutcome + " · " + hint;
            else if (!HasPendingGoodsCommand && !string.IsNullOrEmpty(allyOrderStatus)) hint = allyOrderStatus + " · " + hint;
            SetV2DetailText(actionHint, hint);
            SetProperty(actionHint, "ToolTip", hint);
            bool allied = relation.Allied;
            // The break button is offered for any alliance, or for a non-allied relation whose
            // treaty currently protects it.
            bool breakableAgreement = allied || V2HasBreakableAgreement(relation);
            int blockedWaitDays = DiplomacyV2StateMachine.NegotiationWaitDays(relation, AbsoluteGameDay());
            // With an open demand, the button depends on whether the snapshot covers the full
            // package. Allies depend on whether goods may be requested. Other relations need no
            // pending offer and no negotiation wait.
            bool canSendRequest = relation.Demand != null ? V2CanFulfilDemand(relation.Demand, sourceStores) : (allied ? V2CanRequestGoodsFrom(selectedPlayer) : (!relation.PendingOffer && blockedWaitDays == 0));
            UiStep("v2_buttons");
            RefreshV2ExtraFealtyAction(panel, relation);
            // An open submission offer disables the primary action in every case. This is applied
            // after the fealty extra action has been refreshed.
            if (DiplomacyV2Submission.HasOffer(state)) canSendRequest = false;
            SetProperty(primaryButton, "IsEnabled", canSendRequest);
            // A disabled primary button dims its label to 0.48 opacity.
            SetNumericProperty(primaryLabel, "Opacity", canSendRequest ? 1.0 : 0.48);
            UiStep("v2_tooltip");
            SetProperty(primaryButton, "ToolTip", V2RequestRolloverText(relation, selectedPlayer));
            // This replaces the rollover tooltip for an open demand that cannot be fully paid.
            // Because of the ternary, a null snapshot shows only the updating text. Otherwise the
            // missing-stores sentence is joined to the advice to send or store goods.
            if (relation.Demand != null && !canSendRequest && !DiplomacyV2Submission.HasOffer(state)) SetProperty(primaryButton, "ToolTip", sourceStores == null ? Text("Bestand wird aktualisiert", "Updating stores") : Text("Für die vollständige Erfüllung fehlen noch Vorräte.", "More stores are needed to fulfil the complete package.") + " " + Text("Fehlende Güter senden oder zunächst einlagern.", "Send available goods or acquire the missing stores."));
            // Declining is offered whenever a demand is open and no submission offer exists. It is
            // disabled, but still visible, while a goods command is pending.
            bool canDeclineDemand = relation.Demand != null && !DiplomacyV2Submission.HasOffer(state);
            SetVisibilityIfPresent(declineDemandButton, canDeclineDemand);
            SetVisibilityIfPresent(declineDemandLabel, canDeclineDemand);
            if (declineDemandButton != null) { SetProperty(declineDemandButton, "IsEnabled", canDeclineDemand && !HasPendingGoodsCommand); SetProperty(declineDemandButton, "ToolTip", Text("Die Forderung zurückweisen. Das kostet Ansehen, aber nie das Bündnis.", "Reject the demand. It costs standing, never the alliance.")); }
            SetV2DetailText(declineDemandLabel, Text("Forderung ablehnen", "Decline demand"));
            SetV2DetailText(primaryLabel, V2PrimaryActionLabel(relation, selectedPlayer));
            SetV2DetailText(sendLabel, Text("Güter senden", "Send goods"));
            SetV2DetailText(ordersLabel, Text("Befehle", "Orders"));
            SetV2DetailText(breakLabel, allied ? Text("Bündnis lösen", "End alliance") : Text("Abkommen lösen", "End agreement"));
            UiStep("v2_visibility");
            // Orders appear only for allies. The break controls follow breakableAgreement, and the
            // separate EuropeDiplomacyBreak element is always hidden while this view is shown.
            SetVisibility(ordersButton, allied);
            SetVisibility(ordersLabel, allied);
            SetVisibility(breakButton, breakableAgreement);
            SetVisibility(breakLabel, breakableAgreement);
            SetVisibilityIfPresent(FindElement(panel, "EuropeDiplomacyBreak"), false);
            SetVisibility(nativePanel, false);
            SetVisibility(v2Panel, true);
            // Ends by syncing the overview tabs. This can still switch back to the native view if
            // the overview panel is missing.
            RefreshV2OverviewPanel(panel);
        }

        /// <summary>
        /// Mirrors every detail text into the element's tooltip.
        /// </summary>
        private static void SetV2DetailText(object element, string text) {
            SetProperty(element, "Text", text); SetProperty(element, "ToolTip", text);
        }

        /// <summary>
        /// Clears overview mode on every call, but logs and shows the message only the first time,
        /// because _v2UiPanelWarningLogged is never reset here.
        /// </summary>
        private void NotifyV2UiFallback() {
            _v2OverviewVisible = false;
            if (_v2UiPanelWarningLogged) return;
            _v2UiPanelWarningLogged = true;
            Log("ui_integration", "status=v2_detail_degraded|reason=display_unavailable");
            ShowMessage(Text("Die Diplomatieansicht ist nicht verfügbar. Die Grundansicht bleibt geöffnet; Bündnis- und Lehnsverwaltung fehlen.", "The diplomacy view is unavailable. The basic view remains open; alliance and fealty management are unavailable."));
        }
    }
}
