/*
 * Builds the text for the diplomacy panel: demand lines, submission and fealty lines, action
 * labels, metric formatting and ally-order status. It also handles the save slot under the legacy
 * v1 identifier and a Harmony prefix that captures native ally commands. On save, a v1
 * compatibility projection of the current snapshot is written; on load, a v1 payload is only
 * staged, tagged with the map epoch and feature tick, and later reconciled, handed out, consumed
 * or discarded as epochs change. Ally commands go into per-player slots 1 to 8, shared with the
 * prefix through Volatile and Interlocked, and are later matched against the native order arrays.
 * PrepareV2AllyOrders must succeed before ApplyV2AllyOrders, because it resolves the patch target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R3;
using SHCDESE;
using SHCDESE.API;
using SHCDESE.API.Components.SaveData;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime
{
	internal sealed partial class DiplomacyFeature : IExtensionFeature
	{
		/// <summary>
		/// Always returns exactly four strings. A submission offer takes precedence over everything
		/// else; without a demand the panel shows fealty or general options; otherwise it shows up
		/// to three open demand items. A null stock means the amounts are not known yet, which
		/// shows as "Updating stores" rather than as a shortage.
		/// </summary>
		private string[] V2PanelDemandLines(RelationState relation, CoalitionState coalition, int player = 0, Dictionary<int, int> stock = null)
		{
			var demand = relation.Demand;
			if (DiplomacyV2Submission.HasOffer(relation.V2)) {
				// A pending acceptance already counts as accepted, so the deadline and review
				// lines go blank as soon as acceptance is under way, not only once it has
				// completed.
				var accepted = relation.V2.SubmissionAcceptancePending ||
					relation.V2.SubmissionOfferAccepted;
				return new[] {
					accepted
						? Text("Unterwerfung bestätigt", "Submission accepted")
						: Text("Unterwerfungsangebot", "Offer of submission"),
					V2FealtyTerms(relation.V2.SubmissionOfferTributeAmount),
					accepted
						? string.Empty
						: string.Format(CultureInfo.InvariantCulture,
							Text("Antwortfrist: {0} Spieltage.", "Response time: {0} game days."),
							relation.V2.SubmissionResponseDaysRemaining),
					accepted
						? string.Empty
						: Text("Angebot prüfen", "Review offer")
				};
			}
			if (demand == null) {
				// The fealty view is reached only when no demand is open; an open demand from a
				// fealty counterpart still shows the demand lines below.
				if (V2IsFealtyCounterpart(relation.V2, player)) {
					return new[] {
						Text("Lehnsverhältnis", "Fealty"),
						V2AllianceObligation(relation, AbsoluteGameDay(), player),
						V2TributeLedgerText(relation.V2),
						string.Empty
					};
				}
				return new[] {
					Text("Diplomatische Möglichkeiten", "Diplomatic options"),
					V2ActionHint(relation, coalition),
					V2PersistentHistoryText(relation.V2),
					V2RequestRolloverText(relation, player) +
						Text(" · Gezielte Geschenke bleiben möglich.",
							" · Targeted gifts remain available.")
				};
			}
			// Only items with something still due are listed, so positions shift. For example,
			// items A (remaining 0), B (5) and C (2) give the list [B, C].
			var displayLines = demand.Items
				.Where(item => item != null && item.RemainingAmount > 0)
				.Select(item => V2DemandItemPanelText(item, stock))
				.ToList();
			// Padding to three entries keeps indexes 1 and 2 valid when zero, one or two items are
			// open. Any open items after the third are not shown.
			while (displayLines.Count < 3) {
				displayLines.Add(string.Empty);
			}
			bool canFulfil = V2CanFulfilDemand(demand, stock);
			// The second slot gets the fulfilment summary only when fewer than two items are open;
			// with two or more items, the second item stays there.
			if (string.IsNullOrEmpty(displayLines[1])) {
				displayLines[1] = stock == null
					? Text("Bestand wird aktualisiert", "Updating stores")
					: canFulfil
						? Text("Das vollständige Paket liegt in Euren Lagern bereit.",
							"The complete package is available in your stores.")
						: Text("Für die vollständige Erfüllung fehlen noch Vorräte.",
							"More stores are needed to fulfil the complete package.");
			}
			// With a third open item, that item takes the last line and no action hint is shown.
			// Otherwise the hint depends on whether the stock is known and covers every open item.
			string action = string.IsNullOrEmpty(displayLines[2])
				? stock == null
					? Text("Bestand wird aktualisiert", "Updating stores")
					: canFulfil
						? Text("Mit einem Klick vollständig liefern.",
							"Deliver everything with one click.")
						: Text("Fehlende Güter senden oder zunächst einlagern.",
							"Send available goods or acquire the missing stores.")
				: displayLines[2];
			// The header pairs the demand's purpose with the days left, taken as ExpiresDay minus
			// the current absolute game day.
			return new[] {
				V2DemandPurposeName(demand.V2Purpose) + " · " + V2DurationText(
					demand.ExpiresDay - AbsoluteGameDay()),
				displayLines[0],
				displayLines[1],
				action
			};
		}

		/// <summary>
		/// The cached stock is reused only if it was captured in the same map epoch and session
		/// generation; any change of either makes it unknown (null) rather than stale.
		/// </summary>
		private Dictionary<int, int> V2DemandStockFallback()
		{
			if (_v2DemandStockLastKnown == null ||
				_v2DemandStockEpoch != Volatile.Read(ref _mapEpoch) ||
				_v2DemandStockGeneration != Volatile.Read(ref _sessionGeneration)) {
				return null;
			}
			return _v2DemandStockLastKnown;
		}

		/// <summary>
		/// Live read of the stock for the demand's open goods. If the native inventory section
		/// cannot be entered, the last known stock is returned, which may be null. If any single
		/// read fails, null is returned and the cache is left as it was. The cache is replaced only
		/// after a complete read.
		/// </summary>
		private Dictionary<int, int> V2DemandStockSnapshot(GoodsDemand demand)
		{
			if (demand == null || demand.Items == null)
			{
				return null;
			}
			var known = V2DemandStockFallback();
			if (!TryEnterNativeInventorySection(out IDisposable lease))
			{
				return known;
			}
			using (lease)
			{
				var stock = new Dictionary<int, int>();
				foreach (var item in demand.Items)
				{
					// Each good is read once even if several items name it. Goods with nothing due
					// are not read.
					if (item == null || item.RemainingAmount <= 0 ||
						stock.ContainsKey(item.GoodId))
					{
						continue;
					}
					if (!TryReadTransferAmount(_localPlayer, item.GoodId,
						out int amount))
					{
						return null;
					}
					stock.Add(item.GoodId, amount);
				}
				// The cache is stamped with the epoch and generation at the time of the read,
				// which is what V2DemandStockFallback checks.
				_v2DemandStockLastKnown = stock;
				_v2DemandStockEpoch = Volatile.Read(ref _mapEpoch);
				_v2DemandStockGeneration = Volatile.Read(ref _sessionGeneration);
				return stock;
			}
		}

		/// <summary>
		/// Produces text such as "&lt;good&gt; · delivered 2/10 · due 8 · stores 5". The store
		/// figure becomes "?" when there is no stock or the good is missing from it. inStore starts
		/// at 0 because TryGetValue is skipped when stock is null.
		/// </summary>
		private string V2DemandItemPanelText(DemandItem item, Dictionary<int, int> stock)
		{
			int inStore = 0;
			bool known = stock != null && stock.TryGetValue(item.GoodId, out inStore);
			return GoodName(item.GoodId, item.RequiredAmount) +
				Text(" · geliefert ", " · delivered ") +
				item.DeliveredAmount.ToString(CultureInfo.InvariantCulture) + "/" +
				item.RequiredAmount.ToString(CultureInfo.InvariantCulture) +
				Text(" · offen ", " · due ") +
				item.RemainingAmount.ToString(CultureInfo.InvariantCulture) +
				Text(" · Lager ", " · stores ") +
				(known ?
					inStore.ToString(CultureInfo.InvariantCulture) :
					"?");
		}

		/// <summary>
		/// True only when the stock is known, no item is null, at least one item is still due, and
		/// every due item has at least its remaining amount in store. For example, 8 due with 5 in
		/// store gives false. An all-delivered demand also gives false through anyRemaining.
		/// </summary>
		private bool V2CanFulfilDemand(GoodsDemand demand, Dictionary<int, int> stock)
		{
			if (stock == null || demand == null || demand.Items == null ||
				demand.Items.Length == 0)
			{
				return false;
			}
			bool anyRemaining = false;
			foreach (var item in demand.Items)
			{
				if (item == null)
				{
					return false;
				}
				if (item.RemainingAmount <= 0)
				{
					continue;
				}
				anyRemaining = true;
				if (!stock.TryGetValue(item.GoodId, out int inStore) ||
					inStore < item.RemainingAmount)
				{
					return false;
				}
			}
			return anyRemaining;
		}

		/// <summary>
		/// Any purpose not listed here falls back to the generic "Demand" label.
		/// </summary>
		private string V2DemandPurposeName(DiplomacyV2DemandPurpose purpose)
		{
			switch (purpose) {
			case DiplomacyV2DemandPurpose.Courtship:
				return Text("Bedingungen zur Waffenruhe", "Truce terms");
			case DiplomacyV2DemandPurpose.TradeProof:
				return Text("Bedingungen zum Handel", "Trade terms");
			case DiplomacyV2DemandPurpose.AllianceTerms:
				return Text("Bündnisbedingungen", "Alliance terms");
			case DiplomacyV2DemandPurpose.Support:
				return Text("Unterstützungsersuchen", "Support request");
			case DiplomacyV2DemandPurpose.Ultimatum:
				return Text("Ultimatum", "Ultimatum");
			case DiplomacyV2DemandPurpose.Restitution:
				return Text("Wiedergutmachung", "Restitution");
			default:
				return Text("Forderung", "Demand");
			}
		}

		/// <summary>
		/// When all four counters are zero, a fixed "no breaches" sentence is shown instead of a
		/// row of zeros.
		/// </summary>
		private string V2PersistentHistoryText(DiplomacyV2RelationState state)
		{
			if (state.BrokenAgreements == 0 && state.TreacherousAttacks == 0 &&
				state.MilitaryIncursions == 0 && state.ObservedAllianceAbandonments == 0) {
				return Text("Keine dauerhaften Vertragsbrüche vermerkt.",
					"No lasting treaty breaches are recorded.");
			}
			return Text("Vertragsgedächtnis · Brüche ", "Treaty memory · breaches ") +
				state.BrokenAgreements.ToString(CultureInfo.InvariantCulture) +
				Text(" · Vertragsbruchangriffe ", " · treaty-breaking attacks ") +
				state.TreacherousAttacks.ToString(CultureInfo.InvariantCulture) +
				Text(" · Grenzverletzungen ", " · incursions ") +
				state.MilitaryIncursions.ToString(CultureInfo.InvariantCulture) +
				Text(" · beobachteter Verrat ", " · observed betrayals ") +
				state.ObservedAllianceAbandonments.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Picks the label by fixed priority: submission offer, open demand, alliance, pending
		/// offer, envoy wait, outstanding restitution, then the current agreement kind. The first
		/// match wins. "Request supplies" applies only when the ally is a fealty counterpart and
		/// the local player is its overlord.
		/// </summary>
		private string V2PrimaryActionLabel(RelationState relation, int player = 0)
		{
			if (DiplomacyV2Submission.HasOffer(relation.V2)) {
				return !relation.V2.SubmissionAcceptancePending &&
					!relation.V2.SubmissionOfferAccepted
					? Text("Entscheidung offen", "Decision pending")
					: Text("Unterwerfung bestätigt", "Submission accepted");
			}
			if (relation.Demand != null) {
				return Text("Forderung erfüllen", "Fulfil demand");
			}
			if (relation.Allied) {
				if (V2IsFealtyCounterpart(relation.V2, player) &&
					DiplomacyV2Vassalage.OverlordOf(relation.V2) == _localPlayer) {
					return Text("Güter anfordern", "Request supplies");
				}
				return Text("Güter erbitten", "Request goods");
			}
			if (relation.PendingOffer) {
				return Text("Entscheidung offen", "Decision pending");
			}
			int negotiationWait = DiplomacyV2StateMachine.NegotiationWaitDays(
				relation, AbsoluteGameDay());
			if (negotiationWait > 0) {
				return Text("Gesandte warten", "Envoys waiting");
			}
			if (relation.V2.RestitutionOutstandingValue > 0m) {
				return Text("Wiedergutmachung", "Restitution");
			}
			switch (relation.V2.Agreement) {
			case DiplomacyV2AgreementKind.Truce:
				return Text("Handel anfragen", "Request trade");
			case DiplomacyV2AgreementKind.TradePact:
				return relation.V2.AllianceTermsFulfilled
					? Text("Bündnis prüfen", "Review alliance")
					: Text("Bündnis anfragen", "Request alliance");
			default:
				return Text("Waffenruhe erbitten", "Request truce");
			}
		}

		/// <summary>
		/// The number is rounded but the level uses the unrounded value. For example, 47.5 gives
		/// "48 (moderate)", and 19.6 gives "20 (very low)" because 19.6 &lt; 20.
		/// </summary>
		private string V2Metric(string label, decimal value)
		{
			return label + " " + V2Number(value) + " (" + V2Level(value) + ")";
		}

		private static string V2Number(decimal value)
		{
			// Rounding is away from zero, so 2.5 becomes 3 and -2.5 becomes -3, not banker's
			// rounding to 2 or -2.
			return decimal.Round(value, 0, MidpointRounding.AwayFromZero)
				.ToString("0", CultureInfo.InvariantCulture);
		}

		private static string V2SignedNumber(decimal value)
		{
			decimal rounded = decimal.Round(value, 0, MidpointRounding.AwayFromZero);
			// A plus sign is added only for positive rounded values. For example, 2.5 gives "+3",
			// 0.4 gives "0" and -0.5 gives "-1".
			return (rounded > 0m ? "+" : string.Empty) + rounded.ToString("0", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The bands are symmetric around zero: up to -35, up to -12, below 12, below 35, and
		/// above. For example, -12 gives "opponent stronger", 11.9 gives "balanced" and 12 gives
		/// "you are stronger".
		/// </summary>
		private string V2LeverageLevel(decimal value)
		{
            if (value <= -35m)
            {
                return Text("Gegner deutlich stärker", "opponent much stronger");
            }
            if (value <= -12m)
            {
                return Text("Gegner stärker", "opponent stronger");
            }
            if (value < 12m)
            {
                return Text("ausgeglichen", "balanced");
            }
            if (value < 35m)
            {
                return Text("Ihr seid stärker", "you are stronger");
            }
            return Text("Ihr seid deutlich stärker", "you are much stronger");
		}

        /// <summary>
        /// Any kind not listed here, including unknown values, is shown as "demanding".
        /// </summary>
        private string V2PersonalityName(
            DiplomacyV2PersonalityKind kind)
        {
            switch (kind)
            {
                case DiplomacyV2PersonalityKind.Honorable:
                    return Text("ehrenhaft", "honorable");
                case DiplomacyV2PersonalityKind.Mercantile:
                    return Text("händlerisch", "mercantile");
                case DiplomacyV2PersonalityKind.Wary:
                    return Text("vorsichtig", "wary");
                case DiplomacyV2PersonalityKind.Warlike:
                    return Text("kriegerisch", "warlike");
                case DiplomacyV2PersonalityKind.Opportunistic:
                    return Text("opportunistisch", "opportunistic");
                case DiplomacyV2PersonalityKind.Loyal:
                    return Text("treu", "loyal");
                default:
                    return Text("fordernd", "demanding");
            }
        }

		/// <summary>
		/// Five bands of width 20, each with an exclusive upper bound. For example, 40 gives
		/// "moderate" and 80 gives "very high".
		/// </summary>
		private string V2Level(decimal value)
		{
            if (value < 20m)
            {
                return Text("sehr gering", "very low");
            }
            if (value < 40m)
            {
                return Text("gering", "low");
            }
            if (value < 60m)
            {
                return Text("mittel", "moderate");
            }
            if (value < 80m)
            {
                return Text("hoch", "high");
            }
            return Text("sehr hoch", "very high");
		}

		private void RegisterV2LegacySaveImport()
		{
			// Registration failure throws, so the registered flag is set only after success.
			// Unregister uses the same identifier string, and the two must stay identical.
			if (!ModSaveDataAPI.Instance.RegisterModDataHandler(
				"StrongholdEuropeDE.Diplomacy.v1",
				SaveV2LegacyData,
				LoadV2LegacyData,
				null))
			{
				throw new InvalidOperationException(
					"legacy diplomacy save-data identifier is already registered");
			}
			_v2LegacySaveHandlerRegistered = true;
		}

		private void UnregisterV2LegacySaveImport()
		{
			if (!_v2LegacySaveHandlerRegistered)
			{
				return;
			}
			// The flag is cleared before the API call, so repeating the call does nothing even if
			// unregistering throws.
			_v2LegacySaveHandlerRegistered = false;
			ModSaveDataAPI.Instance.UnregisterModDataHandler(
				"StrongholdEuropeDE.Diplomacy.v1");
		}

		/// <summary>
		/// Runs under _gate. It returns null for contexts that are not save files. In the other
		/// early-exit cases, and on any exception, it writes an inactive marker with a reason
		/// instead of real data.
		/// </summary>
		private byte[] SaveV2LegacyData(SaveContext context)
		{
			NoteLane(LaneSave);
			lock (_gate) {
				if (context == null || !context.IsSaveFile) {
					return null;
				}
				if (_saveSuppressed) {
					return DiplomacySaveCodec.SerializeInactive(
						"primary_save_suppressed");
				}
				try {
					// Co-ownership covers a disabled map that still has a transfer probe or a
					// pending team recovery. It also requires at least one coalition, exactly one
					// relation per coalition and more than one roster entry. In that case a
					// recovery snapshot is saved.
					bool mapDisableCoOwnership =
						_mapDisabled && (_nativeTransferProbe != null ||
							_disabledTeamRecoveryPending) &&
						_coalitions.Count > 0 &&
						_relations.Count == _coalitions.Count &&
						_roster.Count > 1;
					// By operator precedence this reads (!active && !coOwnership) || (disabled &&
					// !coOwnership). Either condition writes the map_inactive marker unless
					// co-ownership applies.
					if (!_mapActive && !mapDisableCoOwnership ||
						(_mapDisabled && !mapDisableCoOwnership)) {
						return DiplomacySaveCodec.SerializeInactive(
							"map_inactive");
					}
					DiplomacySaveV1 snapshot;
					if (_stableSavePayload != null) {
						// Idle outer saves are byte-identical. Never advance
						// transaction progress while forming the world save.
						snapshot = DiplomacySaveV2Codec.Deserialize(
							_stableSavePayload, _rules);
					} else {
						// Called only when there is no stable payload, and before the snapshot, so
						// the snapshot includes whatever it applies.
						PumpV2HumanWarIntents(false);
						snapshot = mapDisableCoOwnership
							? SnapshotRecoverySave()
							: SnapshotSave();
					}
					// A pending transfer that is tribute, is a direct atomic transfer, or was sent
					// by another player is not put into the v1 projection; the save records the
					// marker reason instead.
					if (snapshot.PendingTransfer != null &&
						(snapshot.PendingTransfer.Purpose ==
							DiplomacyTransferPurpose.Tribute ||
						snapshot.PendingTransfer.DirectAtomicTransfer ||
						(snapshot.PendingTransfer.SenderPlayer > 0 &&
							snapshot.PendingTransfer.SenderPlayer !=
								snapshot.LocalPlayerId))) {
						return DiplomacySaveCodec.SerializeInactive(
							"requires_v2_transfer_recovery");
					}
					var projection = DiplomacySaveV2Codec
						.BuildV1CompatibilityProjection(snapshot, _rules);
					byte[] payload = DiplomacySaveCodec.Serialize(
						projection, _rules, false);
					Log("saving", "status=v1_compat_saved|bytes=" +
						payload.Length.ToString(CultureInfo.InvariantCulture));
					return payload;
				} catch (Exception exc) {
					// Only the exception type name is logged, never its message.
					Log("saving", "status=v1_compat_inactive|reason=" +
						exc.GetType().Name);
					return DiplomacySaveCodec.SerializeInactive(
						"legacy_serialize_failed");
				}
			}
		}

		/// <summary>
		/// Loading only stages the bytes; nothing is restored here. The array is cloned so later
		/// changes by the caller cannot alter the staged copy. A null payload clears the staging
		/// and resets the epoch and tick to -1.
		/// </summary>
		private void LoadV2LegacyData(byte[] payload, LoadContext context)
		{
			NoteLane(LaneSave);
			lock (_gate) {
				if (context == null || !context.IsSaveFile) {
					return;
				}
				_v2PendingLegacySavePayload = payload == null
					? null
					: (byte[])payload.Clone();
				_v2PendingLegacySaveEpoch = payload == null ? -1L : _mapEpoch;
				_v2PendingLegacySaveTick = payload == null ? -1L : _featureTicks;
				Log("saving", "status=v1_import_staged|bytes=" +
					(payload == null
						? "0"
						: payload.Length.ToString(CultureInfo.InvariantCulture)));
			}
		}

		/// <summary>
		/// A payload staged earlier but in another epoch is dropped. For example, if it was staged
		/// at tick 100 in epoch 3 and the epoch becomes 4 at tick 100, it moves to epoch 4; if that
		/// happens at tick 101, it is discarded.
		/// </summary>
		private void ReconcileV2LegacySaveEpoch()
		{
			if (_v2PendingLegacySavePayload == null ||
				_v2PendingLegacySaveEpoch == _mapEpoch) {
				return;
			}
			if (_v2PendingLegacySaveTick == _featureTicks) {
				// Staged within the same tick as the epoch change: adopt the
				// current epoch instead of discarding the payload.
				_v2PendingLegacySaveEpoch = _mapEpoch;
				return;
			}
			DiscardV2PendingLegacySave("save_load_epoch");
		}

		/// <summary>
		/// Drops a payload staged in the ending epoch on an earlier tick. One staged in the same
		/// tick moves into the new epoch.
		/// </summary>
		private void BeginV2LegacyMapEpoch(long previousEpoch)
		{
			// Payloads tagged with an epoch other than previousEpoch are left untouched by both
			// branches.
			if (_v2PendingLegacySavePayload != null &&
				_v2PendingLegacySaveEpoch == previousEpoch &&
				_v2PendingLegacySaveTick < _featureTicks) {
				DiscardV2PendingLegacySave("native_epoch");
			} else if (_v2PendingLegacySavePayload != null &&
				_v2PendingLegacySaveEpoch == previousEpoch) {
				_v2PendingLegacySaveEpoch = _mapEpoch;
			}
		}

		/// <summary>
		/// Returns the payload only when it is tagged with the current epoch. It does not clear it,
		/// so the caller must call ConsumeV2PendingLegacySave after use.
		/// </summary>
		private byte[] StageV2LegacySaveForBootstrap()
		{
			if (_v2PendingLegacySaveEpoch != _mapEpoch) {
				return null;
			}
			return _v2PendingLegacySavePayload;
		}

		/// <summary>
		/// Same reset as DiscardV2PendingLegacySave but without the stale-discard log, for a
		/// payload that was actually used.
		/// </summary>
		private void ConsumeV2PendingLegacySave()
		{
			_v2PendingLegacySavePayload = null;
			_v2PendingLegacySaveEpoch = -1L;
			_v2PendingLegacySaveTick = -1L;
		}

		private void DiscardV2PendingLegacySave(string trigger)
		{
			_v2PendingLegacySavePayload = null;
			_v2PendingLegacySaveEpoch = -1L;
			_v2PendingLegacySaveTick = -1L;
			Log("saving", "status=v1_import_stale_discarded|trigger=" +
				Safe(trigger));
		}

		/// <summary>
		/// Personalities are rebound after RestoreSave, so the restored relations and coalitions
		/// exist when SelectV2CoalitionPersonalitySignal reads them.
		/// </summary>
		private void RestoreV2LegacySave(byte[] legacyPayload)
		{
			byte[] v2 = DiplomacySaveV2Codec.MigrateLegacyPayload(
				legacyPayload, _rules);
			RestoreSave(v2);
			RebindV2MigratedPersonalities();
			Log("saving", "status=v1_import_migrated|source_bytes=" +
				legacyPayload.Length.ToString(CultureInfo.InvariantCulture) +
				"|v2_bytes=" + v2.Length.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Restores whichever payload the codec selects. Rebinding and the recovery log happen only
		/// when the codec reports that it fell back to migrating the legacy payload.
		/// </summary>
		private void RestoreV2PrimaryOrLegacySave(byte[] primaryPayload, byte[] legacyPayload)
		{
			bool migrated;
			string primaryFailure;
			byte[] loadPayload = DiplomacySaveV2Codec
				.SelectPrimaryOrLegacyLoadPayload(
					primaryPayload, legacyPayload, _rules,
					out migrated, out primaryFailure);
			RestoreSave(loadPayload);
			if (!migrated) {
				return;
			}
			RebindV2MigratedPersonalities();
			Log("saving", "status=v2_primary_recovered_from_v1|primary_failure=" +
				Safe(primaryFailure) +
				"|source_bytes=" + legacyPayload.Length.ToString(CultureInfo.InvariantCulture) +
				"|v2_bytes=" + loadPayload.Length.ToString(CultureInfo.InvariantCulture));
		}

		private void RebindV2MigratedPersonalities()
		{
			// For each coalition, a personality is chosen from the coalition's lord signal and
			// written into the matching relation. The relation is looked up by the coalition's id.
			foreach (var coalition in _coalitions.Values)
			{
				var relation = _relations[coalition.CoalitionId];
				var signal = SelectV2CoalitionPersonalitySignal(coalition);
				var personality = DiplomacyV2PersonalityCatalog.SelectForLord(signal);
				DiplomacyV2StateMachine.RebindPersonality(
					relation, personality.Kind, signal.LordId, coalition.Target);
			}
		}

		/// <summary>
		/// Clears per-map runtime state. The scan and attribution ticks go back to -1 and the local
		/// power tick to long.MinValue, so no earlier map's timing carries over.
		/// </summary>
		private void ResetV2RuntimeMapState()
		{
			ClearV2SubmissionPressure();
			ResetV2GoodsRequests();
			ResetV2GoodsOutcomes();
			_v2VassalageFaultsByCoalition.Clear();
			_v2EqualityPresentedDays.Clear();
			ResetV2SubmissionPresentation();
			_v2TributeTechnicalFaults.Clear();
			_v2IncursionLogLines = 0;
			_v2StandoffRetryTick = 0L;
			_v2StandoffFaultsPending = 0;
			_v2LocalPowerTick = long.MinValue;
			_v2LocalEconomy = 0L;
			_v2LocalMilitary = 0L;
			ClearV2DeferredNotices();
			_v2LastIncursionScanTick = -1;
			_v2LastHostileAttributionTick = -1;
			ClearV2TreatyStandoff();
			_v2TreatyStandoffDegraded = false;
			_v2StandoffMovesBlocked = 0;
			_v2StandoffLogLines = 0;
			ResetV2ProbeState();
			// Allow one missing-component diagnostic per map, never per frame.
			_v2UiPanelWarningLogged = false;
		}

		private bool PrepareV2AllyOrders(out string failure)
		{
			// Resolves the public static GameAction overload with parameters (GameActionCommand,
			// int, int, int).
			_v2AllyGameActionTarget = typeof(EngineInterface).GetMethod(
				"GameAction",
				BindingFlags.Public | BindingFlags.Static,
				null,
				new[] {
					typeof(Enums.GameActionCommand),
					typeof(int),
					typeof(int),
					typeof(int)
				},
				null);
			// The int return type is required because the prefix assigns __result through a ref
			// int. The method returns true only when both checks pass, and failure then stays
			// null.
			failure = _v2AllyGameActionTarget != null &&
				_v2AllyGameActionTarget.ReturnType == typeof(int)
					? null
					: "pinned EngineInterface.GameAction command signature is unavailable";
			return failure == null;
		}

		private void ApplyV2AllyOrders()
		{
			// Assumes PrepareV2AllyOrders succeeded, since the target comes from it. The prefix is
			// located by name as a non-public static method.
			_harmony.Patch(
				_v2AllyGameActionTarget,
				prefix: new HarmonyMethod(typeof(DiplomacyFeature).GetMethod(
					nameof(V2AllyGameActionPrefix),
					BindingFlags.NonPublic | BindingFlags.Static)));
			_v2AllyGameActionPatched = true;
		}

		private void RollbackV2AllyOrders()
		{
			if (_v2AllyGameActionPatched && _v2AllyGameActionTarget != null)
			{
				// Removes only this feature's prefix, matched by the Harmony id, from the target.
				// The flag and the order slots are cleared even when nothing was patched.
				_harmony.Unpatch(_v2AllyGameActionTarget,
					HarmonyPatchType.Prefix, _harmony.Id);
			}
			_v2AllyGameActionPatched = false;
			ClearV2AllyOrders();
		}

		private void ClearV2AllyOrders()
		{
			// Slots 1 to 8 are used, so the arrays need at least nine entries. The three slots the
			// prefix and dispatch can touch are swapped atomically; voices and status are plain
			// writes.
			for (int player = 1; player <= 8; player++)
			{
				Interlocked.Exchange(ref _v2AllyOrders[player], null);
				Interlocked.Exchange(ref _v2AllyInFlight[player], null);
				Interlocked.Exchange(ref _v2AllyReplies[player], null);
				_v2AllyVoices[player] = null;
				_v2AllyOrderStatus[player] = null;
			}
		}

		/// <summary>
		/// Harmony prefix on the native ally command. It queues game_order_ally calls for consulted
		/// players 1 to 8 (opcodes 1 to 6, 10 or 11) and skips the native
		/// call with result 0. While _v2DispatchingAllyOrder is set, calls pass through so a
		/// dispatch is not captured again.
		/// </summary>
		private static bool V2AllyGameActionPrefix(
			Enums.GameActionCommand __0,
			int __1,
			int __2,
			int __3,
			ref int __result)
		{
			// Harmony binds __0 to __3 to the original arguments by position. Returning true lets
			// the native call run unchanged.
			if (__0 != Enums.GameActionCommand.game_order_ally ||
				_v2DispatchingAllyOrder != null)
			{
				return true;
			}
			var owner = Volatile.Read(ref _activeOwner);
			// Passes through when no active owner exists, the map is inactive or disabled, the
			// consulted player is outside 1 to 8, or the opcode is not one of 1 to 6, 10 or 11.
			if (owner == null || !Volatile.Read(ref owner._mapActive) ||
				Volatile.Read(ref owner._mapDisabled) ||
				__2 < 1 || __2 > 8 ||
				((__1 < 1 || __1 > 6) &&
					__1 != 10 && __1 != 11))
			{
				return true;
			}
			owner.NoteLane(LaneUiPanel);
			// The order records requester, session generation and map epoch so that
			// V2AllyOrderIsCurrent can later reject orders from an earlier session or map. The day
			// is clamped to at least 0.
			var order = new V2AllyOrder {
				Opcode = __1,
				Consulted = __2,
				Target = __3,
				Requester = Volatile.Read(ref owner._localPlayer),
				Generation = Volatile.Read(ref owner._sessionGeneration),
				Epoch = Volatile.Read(ref owner._mapEpoch),
				RequestedDay = Math.Max(
					0, Volatile.Read(ref owner._lastProcessedDay))
			};
			// Overwrites any order already queued for the same consulted player, so the last
			// command wins.
			Interlocked.Exchange(ref owner._v2AllyOrders[__2], order);
			__result = 0;
			return false;
		}

		/// <summary>
		/// Status priority: a queued or in-flight order shows "waiting". Next comes a remembered
		/// outcome with response days left. Last comes the native order, shown only for an allied
		/// player.
		/// </summary>
		private string V2AllyOrderStatusText(int player)
		{
			if (player < 1 || player > 8 || !_mapActive || _mapDisabled)
			{
				return string.Empty;
			}
			var pending = Volatile.Read(ref _v2AllyOrders[player]) ??
				Volatile.Read(ref _v2AllyInFlight[player]);
			if (V2AllyOrderIsCurrent(pending, player))
			{
				return V2AllyOrderDescription(pending) + " · " +
					Text("wartet", "waiting") + V2AllyOrderDay(pending.RequestedDay);
			}
			var remembered = _v2AllyOrderStatus[player];
			if (V2AllyOrderIsCurrent(remembered, player) &&
				remembered.ResponseDaysRemaining > 0)
			{
				// Ended orders take precedence. After that, an accepted opcode 10 reads as
				// withdrawn, other accepted orders read as accepted, false reads as declined, and
				// null reads as unconfirmed.
				string state = remembered.EndedDay >= 0
					? Text("nicht mehr aktiv", "no longer active")
					: remembered.Opcode == 10 &&
						remembered.Accepted == true
						? Text("zurückgenommen", "withdrawn")
						: remembered.Accepted == true
							? Text("angenommen", "accepted")
							: remembered.Accepted == false
								? Text("abgelehnt", "declined")
								: Text("nicht bestätigt", "unconfirmed");
				return V2AllyOrderDescription(remembered) + " · " + state +
					V2AllyOrderDay(remembered.EndedDay >= 0
						? remembered.EndedDay
						: remembered.DispatchedDay);
			}
			int activeKind;
			int activeTarget;
			if (!IsCoalitionAllied(player) ||
				!TryReadV2NativeAllyOrder(player, out activeKind, out activeTarget))
			{
				return string.Empty;
			}
			// Native kind 1 is shown as an attack and kind 2 as defence; kind 0 shows nothing.
			switch (activeKind)
			{
			case 1:
				return V2AllyAttackDescription(player, activeTarget) + " · " +
					Text("aktiv", "active");
			case 2:
				return string.Format(CultureInfo.InvariantCulture,
					Text("{0}: Verteidigung", "{0}: Defence"),
					V2PlayerName(player)) + " · " + Text("aktiv", "active");
			default:
				return string.Empty;
			}
		}

		private bool V2AllyOrderIsCurrent(V2AllyOrder order, int player)
		{
			// An order counts only for the same consulted player, an unchanged local player, and
			// the same session generation and map epoch.
			return order != null &&
				order.Consulted == player &&
				order.Requester == _localPlayer &&
				order.Generation == _sessionGeneration &&
				order.Epoch == _mapEpoch;
		}

		private string V2AllyAttackDescription(int consulted, int target)
		{
			return string.Format(CultureInfo.InvariantCulture,
				Text("{0}: Angriff auf {1}", "{0}: Attack on {1}"),
				V2PlayerName(consulted), V2PlayerName(target));
		}

		private string V2AllyOrderDescription(V2AllyOrder order)
		{
			if (order.Opcode == 10) {
				return string.Format(CultureInfo.InvariantCulture,
					Text("{0}: Rücknahme", "{0}: Withdrawal"),
					V2PlayerName(order.Consulted));
			}
			if (order.Opcode == 11) {
				return string.Format(CultureInfo.InvariantCulture,
					Text("{0}: Verteidigung für {1}", "{0}: Defence for {1}"),
					V2PlayerName(order.Consulted), V2PlayerName(order.Requester));
			}
			return V2AllyAttackDescription(order.Consulted, order.Target);
		}

		private string V2AllyOrderDay(int day)
		{
			return string.Format(CultureInfo.InvariantCulture,
				Text(" · Tag {0}", " · Day {0}"), Math.Max(0, day));
		}

		/// <summary>
		/// Counts ResponseDaysRemaining down by one per new processed day on which the status is
		/// shown. The first showing only records the day. For example, showing on day 10, again on
		/// day 10 and then on day 12 takes 3 to 2, however many days were skipped. Nothing counts
		/// down while an order is queued or in flight.
		/// </summary>
		private void NoteV2AllyOrderStatusShown(int player)
		{
			if (player < 1 || player > 8 || !_mapActive || _mapDisabled)
			{
				return;
			}
			if (V2AllyOrderIsCurrent(Volatile.Read(ref _v2AllyOrders[player]), player) ||
				V2AllyOrderIsCurrent(Volatile.Read(ref _v2AllyInFlight[player]), player))
			{
				return;
			}
			var remembered = _v2AllyOrderStatus[player];
			if (!V2AllyOrderIsCurrent(remembered, player) || remembered.ResponseDaysRemaining <= 0)
			{
				return;
			}
			int day = Math.Max(0, _lastProcessedDay);
			if (remembered.LastVisibleDay >= 0 && day > remembered.LastVisibleDay)
			{
				remembered.ResponseDaysRemaining--;
			}
			remembered.LastVisibleDay = day;
		}

		private bool TryReadV2NativeAllyOrder(int player, out int kind, out int target)
		{
			kind = 0;
			target = 0;
			if (player < 1 || player > 8)
			{
				return false;
			}
			var gameData = GameData.Instance;
			var state = gameData == null ? null : gameData.lastGameState;
			var orders = state == null ? null : state.skirmish_order;
			// The native arrays are indexed directly by player number, so their length must exceed
			// it.
			if (orders == null || player >= orders.Length)
			{
				return false;
			}
			// kind is assigned before validation, so on a false result it may still hold an
			// out-of-range value.
			kind = orders[player];
			if (kind == 1)
			{
				var targets = state.skirmish_order_player;
				if (targets == null || player >= targets.Length)
				{
					return false;
				}
				target = targets[player];
				// For an attack, the target must be a player from 1 to 8; otherwise the order is
				// treated as unreadable.
				return target >= 1 && target <= 8;
			}
			return kind >= 0 && kind <= 2;
		}

		private void ObserveV2AllyOrderStatus(int player)
		{
			var order = _v2AllyOrderStatus[player];
			// Only accepted, not-yet-ended orders other than withdrawals (opcode 10) are tracked.
			if (!V2AllyOrderIsCurrent(order, player) || order.Accepted != true ||
				order.Opcode == 10 || order.EndedDay >= 0)
			{
				return;
			}
			int kind;
			int target;
			if (!TryReadV2NativeAllyOrder(player, out kind, out target))
			{
				return;
			}
			// A defence order (11) is active while the native kind is 2. An attack is active only
			// while kind is 1 and the target matches.
			bool active = order.Opcode == 11
				? kind == 2
				: kind == 1 && target == order.Target;
			if (active)
			{
				order.ObservedActive = true;
				return;
			}
			// An order that was never seen active is left as is. Once it has been seen active and
			// then stops, the end day is recorded and the status stays visible for three more
			// shown days, counted from the next showing.
			if (order.ObservedActive)
			{
				order.EndedDay = Math.Max(0, _lastProcessedDay);
				order.ResponseDaysRemaining = 3;
				order.LastVisibleDay = -1;
			}
		}
	}
}
