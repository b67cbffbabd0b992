/*
 * Maintains the V2 alliance layer. It builds castle boundaries over several simulation ticks,
 * names players, checks alliance membership, and drives the alliance overview panel, its commands,
 * demand declines and fealty actions. The boundary tick first scans map tiles in slices while it
 * holds the native inventory section, then finishes the geometry in further slices and publishes a
 * copied result. The panel refresh writes row and button command parameters that carry a player id
 * and `_sessionGeneration`, and the command handler parses these back. Commands whose generation
 * is stale, whose player has left the alliance, or whose player is not the current selection are
 * swallowed without effect. Selection state is shared across these methods through
 * `_v2AllianceSelectedPlayer`, `_v2AllianceUiGeneration` and `_v2OverviewVisible`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using CrusaderDE;
using HarmonyLib;
using R3;
using SHCDESE;
using SHCDESE.API;
using SHCDESE.Interop;
using SHCDESE.Interop.Enums;
using UnityEngine;

namespace StrongholdEuropeDE.Runtime;

internal sealed partial class DiplomacyFeature : IExtensionFeature
{
	/// <summary>
	/// Advances an incremental castle-boundary build by one slice per call. It runs only while a
	/// map is active and enabled, and only when a treaty standoff is active or some non-allied
	/// relation carries V2 state. With 4096 tiles per tick, the 640000 tile indices take 157 ticks
	/// to read. Geometry then runs in further ticks of 8192 steps each.
	/// </summary>
	private unsafe void TickV2CastleBoundaries()
	{
		if (!_mapActive || _mapDisabled || (!_v2TreatyStandoffActive && !_relations.Values.Any((RelationState r) => r.V2 != null && !r.Allied)))
		{
			return;
		}
		try
		{
			// A new map epoch invalidates every boundary from the previous map, so they are
			// cleared before any new scan starts.
			if (_v2CastleEpoch != _mapEpoch)
			{
				ClearV2CastleBoundaries();
				_v2CastleEpoch = _mapEpoch;
			}
			// Idle case: no build is in progress, the 128-tick backoff has not expired, and nobody
			// requested a refresh.
			if (_v2CastleBuilder == null && ReadSimulationTick() < _v2CastleNextScanTick && Volatile.Read(ref _v2CastleRefreshRequested) == 0)
			{
				return;
			}
			// Once the cursor has passed every tile, only geometry work remains, and it needs no
			// native section. The result is published as a clone through `Volatile.Write`, so
			// readers see either the old array or the complete new one.
			if (_v2CastleBuilder != null && _v2CastleBuilder.NativeCursor >= 640000)
			{
				_v2CastleBuilder.StepGeometry(8192);
				if (_v2CastleBuilder.Complete)
				{
					Volatile.Write(ref _v2CastleBoundaries, (DiplomacyCastleBoundary[])_v2CastleBuilder.Result.Clone());
					_v2CastleSnapshotReady = true;
					_v2CastleBuilder = null;
					_v2CastleNextScanTick = ReadSimulationTick() + 128;
				}
				return;
			}
			// Tile reads need the native inventory section; if it cannot be entered now, the same
			// slice is retried on a later tick.
			if (!TryEnterNativeInventorySection(out var nativeSection))
			{
				return;
			}
			using (nativeSection)
			{
				GameTileManagerAPI tiles = GameTileManagerAPI.Instance;
				DiplomacyCastleBoundaryBuilder builder = _v2CastleBuilder;
				if (builder == null)
				{
					// Indexed directly by player id, so slot 0 stays unused and ids 1 to 8 fit. A
					// keep door outside the map leaves its slot null.
					DiplomacyCastleBoundary.Point?[] keepDoors = new DiplomacyCastleBoundary.Point?[9];
					foreach (int rosterPlayer in _roster)
					{
						UnmanagedVector2<int> keepDoor = GamePlayerManagerAPI.Instance.GetPlayerKeepDoorPosition(rosterPlayer);
						if (tiles.IsTileInsideMapBounds(keepDoor.X, keepDoor.Y))
						{
							keepDoors[rosterPlayer] = new DiplomacyCastleBoundary.Point(keepDoor.X, keepDoor.Y);
						}
					}
					builder = new DiplomacyCastleBoundaryBuilder(keepDoors);
					_v2CastleBuilder = builder;
					// The refresh flag is cleared only when a build starts. A request raised
					// during a scan therefore triggers another scan once this one completes.
					Interlocked.Exchange(ref _v2CastleRefreshRequested, 0);
				}
				GameBuildingManagerAPI buildings = GameBuildingManagerAPI.Instance;
				int stop = Math.Min(640000, builder.NativeCursor + 4096);
				while (builder.NativeCursor < stop)
				{
					int index = builder.NativeCursor++;
					// Tile indices are row-major: index = y * Width + x.
					int x = index % DiplomacyCastleBoundaryBuilder.Width;
					int y = index / DiplomacyCastleBoundaryBuilder.Width;
					if (!tiles.IsTileInsideMapBounds(x, y))
					{
						continue;
					}
					int tileId = tiles.GetTileId(x, y);
					if (!tiles.IsValidTileId(tileId))
					{
						continue;
					}
					int owner = 0;
					int tileBuildingId = tiles.GetTileBuildingId(tileId);
					GameBuilding* building = null;
					// A live castle structure on the tile decides the owner. Only when there is
					// none does the tile's own ownership flag apply.
					if (tileBuildingId > 0 && buildings.IsValidId(tileBuildingId) && buildings.TryGetBuildingById(tileBuildingId, ref building) && building != null && building->r_AliveState == AliveState.Alive && V2IsCastleStructure(building->r_BuildingType))
					{
						owner = building->r_PlayerIdOwner;
					}
					else if (((int)tiles.GetTilePropertyFlag(tileId) & 0x102) == (int)TilePropertyFlag.HasOwner)
					{
						owner = tiles.GetTilePlayerOwnerId(tileId);
					}
					if (owner >= 1 && owner <= 8)
					{
						builder.Observe(x, y, owner);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// On failure the partial build is dropped and the next scan waits 128 ticks. The
			// previously published boundary array is left in place; only the ready flag is
			// cleared.
			_v2CastleBuilder = null;
			_v2CastleNextScanTick = ReadSimulationTick() + 128;
			_v2CastleSnapshotReady = false;
			V2NoteVassalOrderFault("castle_boundary", ex);
		}
	}

	/// <summary>
	/// A point counts as inside if it lies within the intimate radius of the zone centre, or inside
	/// the zone's boundary polygon when one exists.
	/// </summary>
	private static bool V2InsideTreatyZone(V2TreatyZone zone, int worldX, int worldY)
	{
		return DiplomacyV2CombatRules.InsideZone(worldX, worldY, zone.X, zone.Y, DiplomacyV2CombatRules.IntimateZoneSquaredRadiusWorld) || (zone.Boundary != null && zone.Boundary.ContainsWorld(worldX, worldY));
	}

	/// <summary>
	/// Returns the player's base name, adding "Player N" only when another roster player has the
	/// same name ignoring case. For example, if players 3 and 5 share one AI name, player 3 shows
	/// as "Name · Player 3". Ids outside 1 to 8 get the generic unknown-ruler text.
	/// </summary>
	private string V2PlayerName(int player)
	{
		if (player < 1 || player > 8)
		{
			return Text("Unbekannter Herrscher", "Unknown ruler");
		}
		EngineInterface.PlayState lastGameState = GameData.Instance?.lastGameState;
		string name = V2PlayerBaseName(lastGameState, player);
		if (_roster.Any((int other) => other != player && other >= 1 && other <= 8 && string.Equals(name, V2PlayerBaseName(lastGameState, other), StringComparison.OrdinalIgnoreCase)))
		{
			return name + " · " + string.Format(CultureInfo.InvariantCulture, Text("Spieler {0}", "Player {0}"), player);
		}
		return name;
	}

	private string V2PlayerBaseName(EngineInterface.PlayState lastGameState, int player)
	{
		// Skirmish players take their computer name from the register and name tables; other
		// players are asked for their multiplayer name. A missing game state gives null, which
		// falls through to the unknown-ruler text.
		string name = ((lastGameState == null) ? null : (lastGameState.is_skirmish_player(player) ? OnScreenText.getComputerName(lastGameState.computer_register[player], lastGameState.computer_names[player]) : Platform_Multiplayer.Instance.getPlayerName(player, fCopyPlayer: false)));
		if (!string.IsNullOrWhiteSpace(name))
		{
			return name.Trim();
		}
		return Text("Unbekannter Herrscher", "Unknown ruler");
	}

	/// <summary>
	/// Succeeds only for a living non-local player in 1 to 8 whose coalition, relation and V2 state
	/// all exist and whose relation is allied. The out values can be partly filled on failure, so
	/// read them only after a true result.
	/// </summary>
	private bool TryV2AllianceMember(int player, out CoalitionState coalition, out RelationState relation)
	{
		coalition = null;
		relation = null;
		if (player == _localPlayer || player < 1 || player > 8 || !_mapActive || _mapDisabled || !IsAlivePlayer(player) || !_playerCoalition.TryGetValue(player, out var coalitionId) || !_coalitions.TryGetValue(coalitionId, out coalition) || !_relations.TryGetValue(coalitionId, out relation) || !relation.Allied || relation.V2 == null)
		{
			return false;
		}
		// Membership is checked against the coalition's own member list as well, not just the
		// player-to-coalition map.
		return coalition.MemberPlayerIds.Contains(player);
	}

	/// <summary>
	/// Selection needs a valid alliance member who is also in `_visiblePlayers`. The member's index
	/// there is pushed into the vanilla panel's current-ally field, and its update routine is
	/// invoked so both views agree.
	/// </summary>
	private bool V2SelectAllianceMember(object panel, int player)
	{
		if (!TryV2AllianceMember(player, out var _, out var _))
		{
			return false;
		}
		int index = _visiblePlayers.IndexOf(player);
		if (index < 0)
		{
			return false;
		}
		_v2AllianceSelectedPlayer = player;
		_v2AllianceUiGeneration = _sessionGeneration;
		_selectedVisibleIndex = index;
		_currentAllyField.SetValue(panel, index);
		_updateAlliesTarget.Invoke(panel, null);
		return true;
	}

	private void V2OpenAllianceOverview(object panel, int selectedPlayer)
	{
		_v2OverviewVisible = true;
		// Falls back from the requested player to the previous selection, then to the first
		// visible member that qualifies. If none qualifies, the overview still opens with nothing
		// selected.
		if (!V2SelectAllianceMember(panel, selectedPlayer) && !V2SelectAllianceMember(panel, _v2AllianceSelectedPlayer))
		{
			foreach (int visiblePlayer in _visiblePlayers)
			{
				if (V2SelectAllianceMember(panel, visiblePlayer))
				{
					break;
				}
			}
		}
	}

	private void RefreshV2AllianceManagement(object panel)
	{
		try
		{
			// Any failure, including a missing control, is handed to `DegradeUiRefresh` instead of
			// propagating.
			RefreshV2AllianceManagementCore(panel);
		}
		catch (Exception failure)
		{
			DegradeUiRefresh("alliance_refresh", panel, failure);
		}
	}

	private object V2AllianceUiElement(object panel, string name)
	{
		object element = FindElement(panel, name);
		if (element == null)
		{
			// Missing controls are reported by throwing, which the refresh wrapper catches.
			throw new MissingMemberException("Alliance view control is missing: " + name);
		}
		return element;
	}

	private void SetV2AllianceText(object panel, string name, string text)
	{
		object element = V2AllianceUiElement(panel, name);
		SetProperty(element, "Text", text);
		SetProperty(element, "ToolTip", text);
	}

	private void RefreshV2AllianceManagementCore(object panel)
	{
		// Collects each player from every coalition once, sorts them ascending so row order is
		// stable, and keeps only current alliance members.
		int[] members = (from p in _coalitions.Values.SelectMany((CoalitionState c) => c.MemberPlayerIds).Distinct()
				orderby p
				select p).Where((int p) => TryV2AllianceMember(p, out var _, out var _))
			.ToArray();
		// The selection resets after a session change or when the selected player is no longer a
		// member. With no members, `FirstOrDefault` yields 0, which never passes the membership
		// check.
		if (_v2AllianceUiGeneration != _sessionGeneration || !members.Contains(_v2AllianceSelectedPlayer))
		{
			_v2AllianceSelectedPlayer = members.FirstOrDefault();
			_v2AllianceUiGeneration = _sessionGeneration;
		}
		int day = Math.Max(0, _lastProcessedDay);
		SetV2AllianceText(panel, "CrusaderDiplomacyV2Ruler", Text("Euer Bündnis", "Your alliance"));
		// The vassal count includes only members in a fealty relation where the local player is
		// the overlord.
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewTitle", string.Format(CultureInfo.InvariantCulture, Text("Verbündete: {0} · Vasallen: {1}", "Allies: {0} · Vassals: {1}"), members.Length, members.Count((int p) => TryV2AllianceMember(p, out var _, out var relation) && V2IsFealtyCounterpart(relation.V2, p) && DiplomacyV2Vassalage.OverlordOf(relation.V2) == _localPlayer)));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewHeader", Text("Herrscher", "Ruler"));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceRoleHeader", Text("Rolle", "Role"));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceDutyHeader", Text("Pflichten und Befehle", "Obligations and orders"));
		// Only the first `V2OverviewRowCount` members get rows; later members are not listed.
		for (int i = 0; i < V2OverviewRowCount; i++)
		{
			string row = (i + 1).ToString(CultureInfo.InvariantCulture);
			object memberButton = V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceMember" + row);
			bool hasMember = i < members.Length;
			SetVisibilityIfPresent(V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceRow" + row), hasMember);
			if (hasMember)
			{
				int member = members[i];
				if (TryV2AllianceMember(member, out var _, out var memberRelation))
				{
					string role = (V2IsFealtyCounterpart(memberRelation.V2, member) ? V2VassalRoleText(memberRelation.V2) : Text("Verbündeter", "Ally"));
					string duty = V2AllianceObligation(memberRelation, day, member);
					string orderStatus = V2AllyOrderStatusText(member);
					if (!string.IsNullOrEmpty(orderStatus))
					{
						duty = orderStatus + " · " + duty;
					}
					if (memberButton != null)
					{
						SetProperty(memberButton, "IsEnabled", true);
						SetProperty(memberButton, "IsChecked", member == _v2AllianceSelectedPlayer);
						// Four colon-separated parts, matching what `TryHandleV2AllianceUiCommand`
						// parses for a selection.
						SetProperty(memberButton, "CommandParameter", "Diplomacy:AllianceSelect:" + member.ToString(CultureInfo.InvariantCulture) + ":" + _sessionGeneration.ToString(CultureInfo.InvariantCulture));
						SetProperty(memberButton, "ToolTip", V2PlayerName(member) + " · " + role + " · " + duty);
					}
					SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewRow" + row, V2PlayerName(member));
					SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceRole" + row, role);
					SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceDuty" + row, duty);
					int skirmishOrder = GameData.Instance.lastGameState.skirmish_order[member];
					object orderElement = V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceOrder" + row);
					object icon;
					// Order values 1 and 2 each map to a fixed goods icon; any other value clears
					// the icon.
					switch (skirmishOrder)
					{
					default:
						icon = null;
						break;
					case 2:
						icon = GetAlliesGoodsIcon(-4);
						break;
					case 1:
						icon = GetAlliesGoodsIcon(-3);
						break;
					}
					SetProperty(orderElement, "Source", icon);
				}
			}
		}
		// selectedRelation is only used where hasSelection is true.
		bool hasSelection = TryV2AllianceMember(_v2AllianceSelectedPlayer, out var _, out var selectedRelation);
		System.Collections.Generic.Dictionary<int, int> stock = (hasSelection ? V2DemandStockSnapshot(selectedRelation.Demand) : null);
		bool canFulfil = hasSelection && V2CanFulfilDemand(selectedRelation.Demand, stock);
		// A pending goods command's status replaces the whole footer. Otherwise the footer shows
		// the selected member's obligations, or the no-allies text when nothing is selected.
		string footer = ((!HasPendingGoodsCommand) ? (hasSelection ? (V2PlayerName(_v2AllianceSelectedPlayer) + " · " + V2AllianceObligation(selectedRelation, day, _v2AllianceSelectedPlayer)) : Text("Noch keine Verbündeten. Waffenruhe und Handel begründen kein Bündnis.", "No allies yet. A truce or trade pact does not establish an alliance.")) : PendingGoodsCommandStatusText());
		if (!HasPendingGoodsCommand)
		{
			MainViewModel viewModel = MainViewModel.Instance;
			// Counts as on screen only when the overview flag and both vanilla panel visibility
			// flags are set. Only then are outcomes and order statuses marked as shown.
			bool visible = _v2OverviewVisible && viewModel != null && viewModel.AlliesPanelVisible && viewModel.Allies_MainViewVis;
			// A goods outcome takes precedence over the selected member's order status in the
			// footer.
			string outcome = V2ShownGoodsOutcome(hasSelection ? _v2AllianceSelectedPlayer : 0, visible);
			if (!string.IsNullOrEmpty(outcome))
			{
				footer = outcome + " · " + footer;
			}
			else if (hasSelection)
			{
				if (visible)
				{
					NoteV2AllyOrderStatusShown(_v2AllianceSelectedPlayer);
				}
				string selectedOrderStatus = V2AllyOrderStatusText(_v2AllianceSelectedPlayer);
				if (!string.IsNullOrEmpty(selectedOrderStatus))
				{
					footer = selectedOrderStatus + " · " + footer;
				}
			}
		}
		if (hasSelection && V2IsFealtyCounterpart(selectedRelation.V2, _v2AllianceSelectedPlayer))
		{
			footer = footer + " · " + V2TributeLedgerText(selectedRelation.V2);
		}
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewFooter", footer);
		object footerElement = V2AllianceUiElement(panel, "CrusaderDiplomacyV2OverviewFooter");
		if (footerElement != null)
		{
			SetProperty(footerElement, "ToolTip", footer);
		}
		// `actions` and `labels` are parallel by index. Each action name also forms the control
		// names "CrusaderDiplomacyV2Alliance{action}" and "...{action}Label".
		string[] actions = new string[7] { "Send", "RequestGoods", "Fulfill", "Orders", "Fealty", "Break", "Decline" };
		string[] labels = new string[7]
		{
			Text("Güter senden", "Send goods"),
			Text("Güter erbitten", "Request goods"),
			Text("Forderung erfüllen", "Fulfil demand"),
			Text("Befehle", "Orders"),
			Text("Lehnsverhältnis", "Fealty"),
			Text("Bündnis lösen", "End alliance"),
			Text("Forderung ablehnen", "Decline demand")
		};
		if (hasSelection && V2IsFealtyCounterpart(selectedRelation.V2, _v2AllianceSelectedPlayer))
		{
			bool isOverlord = DiplomacyV2Vassalage.OverlordOf(selectedRelation.V2) == _localPlayer;
			// For an overlord the labels change to requesting supplies and releasing the vassal. A
			// vassal sees a request for equal standing instead.
			labels[1] = (isOverlord ? Text("Güter anfordern", "Request supplies") : labels[1]);
			labels[4] = (isOverlord ? Text("Vasallen freilassen", "Release vassal") : Text("Gleichstellung fordern", "Request equal standing"));
		}
		for (int j = 0; j < actions.Length; j++)
		{
			object button = V2AllianceUiElement(panel, "CrusaderDiplomacyV2Alliance" + actions[j]);
			object label = V2AllianceUiElement(panel, "CrusaderDiplomacyV2Alliance" + actions[j] + "Label");
			// Every action needs a selection and no pending goods command. Fulfil also needs
			// enough stock for the demand, and request-goods needs permission. Fealty needs no
			// pending vassal action and, when the local player is the vassal, an equality request
			// that is currently allowed.
			bool enabled = (hasSelection && !HasPendingGoodsCommand && (actions[j] != "Fulfill" || canFulfil) && (actions[j] != "RequestGoods" || V2CanRequestGoodsFrom(_v2AllianceSelectedPlayer)) && (!(actions[j] == "Fealty") || (!DiplomacyV2VassalActions.HasPending(selectedRelation.V2) && (DiplomacyV2Vassalage.VassalOf(selectedRelation.V2) != _localPlayer || DiplomacyV2Vassalage.CanRequestEquality(selectedRelation.V2, day)))));
			if (actions[j] == "Decline")
			{
				// Decline ignores the general rule and depends only on whether a demand is open.
				enabled = hasSelection && !HasPendingGoodsCommand && selectedRelation.Demand != null;
			}
			// Fealty is shown only for a fealty counterpart, and Decline only while a demand is
			// open.
			bool shown = (actions[j] != "Fealty" || (hasSelection && V2IsFealtyCounterpart(selectedRelation.V2, _v2AllianceSelectedPlayer))) && (actions[j] != "Decline" || (hasSelection && selectedRelation.Demand != null));
			SetVisibilityIfPresent(button, shown);
			SetVisibilityIfPresent(label, shown);
			if (button != null)
			{
				SetProperty(button, "IsEnabled", enabled);
				SetProperty(button, "ToolTip", hasSelection && actions[j] == "Fulfill" && selectedRelation.Demand != null ? V2DemandText(selectedRelation.Demand) : (hasSelection && actions[j] == "RequestGoods" && !V2CanRequestGoodsFrom(_v2AllianceSelectedPlayer) ? Text("Als Vasall könnt Ihr keine Güter fordern.", "As a vassal, you cannot request goods.") : (hasSelection && actions[j] == "Fealty" ? V2VassalPrimaryHint(selectedRelation.V2) : labels[j])));
				// Five colon-separated parts; `parts[2]` carries the action when the command comes
				// back.
				SetProperty(button, "CommandParameter", "Diplomacy:AllianceAction:" + actions[j] + ":" + _v2AllianceSelectedPlayer.ToString(CultureInfo.InvariantCulture) + ":" + _sessionGeneration.ToString(CultureInfo.InvariantCulture));
			}
			if (label != null)
			{
				SetProperty(label, "Text", labels[j]);
				// Disabled actions keep their label visible but dim it to 0.48 opacity.
				SetNumericProperty(label, "Opacity", enabled ? 1.0 : 0.48);
			}
		}
	}

	/// <summary>
	/// Looks up the player's goods outcome first and falls back to the general outcome under id 0.
	/// When the panel is visible, the outcome is marked as shown and the text is read again, so the
	/// returned text reflects any change that marking makes.
	/// </summary>
	private string V2ShownGoodsOutcome(int player, bool visible)
	{
		string text = V2GoodsOutcomeText(player);
		if (string.IsNullOrEmpty(text) && player != 0)
		{
			player = 0;
			text = V2GoodsOutcomeText(0);
		}
		if (visible && !string.IsNullOrEmpty(text))
		{
			NoteV2GoodsOutcomeShown(player);
			return V2GoodsOutcomeText(player);
		}
		return text;
	}

	/// <summary>
	/// Joins the open demand, any active tribute line and outstanding restitution with " · ". The
	/// fallback text is used only when none applies.
	/// </summary>
	private string V2AllianceObligation(RelationState relation, int day, int player)
	{
		DiplomacyV2RelationState state = relation.V2;
		List<string> parts = new List<string>();
		if (relation.Demand != null)
		{
			parts.Add(V2DemandText(relation.Demand));
		}
		if (V2IsFealtyCounterpart(state, player) && DiplomacyV2Tribute.IsActive(state))
		{
			// Tribute direction depends on whether the local player is the vassal. The line shows
			// days until the next payment, or the remaining grace days once the payment is due.
			string tribute = ((DiplomacyV2Vassalage.VassalOf(state) != _localPlayer) ? Text("Ihr erhaltet", "You receive") : Text("Ihr zahlt", "You pay")) + " " + state.TributeAmount.ToString(CultureInfo.InvariantCulture) + " " + GoodName(state.TributeGoodId, state.TributeAmount) + " · " + ((!DiplomacyV2Tribute.IsDue(state, day)) ? V2DurationText(DiplomacyV2Tribute.DaysUntilDue(state, day)) : V2GraceText(DiplomacyV2Tribute.DaysUntilGraceDeadline(state, day)));
			parts.Add(tribute);
		}
		if (state.RestitutionOutstandingValue > 0m)
		{
			parts.Add(Text("Wiedergutmachung offen", "restitution due"));
		}
		if (parts.Count != 0)
		{
			return string.Join(" · ", parts);
		}
		return Text("Keine offene Pflicht", "No obligation due");
	}

	private string V2TributeLedgerText(DiplomacyV2RelationState state)
	{
		if (state == null || !DiplomacyV2Tribute.IsActive(state))
		{
			// An inactive or missing tribute yields an empty string, which the footer still
			// appends after its separator.
			return string.Empty;
		}
		return string.Format(CultureInfo.InvariantCulture, Text("Alle {0} Tage · Zahlungen: {1} · Ausfälle: {2} · In Folge: {3}", "Every {0} days · Payments: {1} · Defaults: {2} · Consecutive: {3}"), state.TributeIntervalDays, state.TributePaidCycles, state.TributeDefaults, state.TributeMissedCycles);
	}

	/// <summary>
	/// Declines only for a full alliance member, using the same checks as the overview rows.
	/// </summary>
	private void V2HandleDeclineDemand(object panel, int player)
	{
		if (TryV2AllianceMember(player, out var coalition, out var relation) && relation.Demand != null)
		{
			V2DeclineDemandNow(coalition, relation, player);
		}
	}

	/// <summary>
	/// Looks the relation up directly and requires only V2 state and an open demand. It skips the
	/// alliance, alive and map checks.
	/// </summary>
	private void V2HandleDeclineDemandForPlayer(int player)
	{
		if (_playerCoalition.TryGetValue(player, out var coalitionId) && _relations.TryGetValue(coalitionId, out var relation) && _coalitions.TryGetValue(coalitionId, out var coalition) && relation.V2 != null && relation.Demand != null)
		{
			V2DeclineDemandNow(coalition, relation, player);
		}
	}

	private void V2DeclineDemandNow(CoalitionState coalition, RelationState relation, int player)
	{
		int day = Math.Max(0, _lastProcessedDay);
		// Read before `DeclineDemand` runs, so the log records the demand as it was.
		bool ultimatum = DiplomacyV2StateMachine.DemandIsUltimatum(relation);
		// The coalition target is clamped to at least 1 before it reaches the state machine.
		int target = Math.Max(1, coalition.Target);
		// Side effects happen only when the state machine reports that the decline took effect.
		if (DiplomacyV2StateMachine.DeclineDemand(relation, day, target))
		{
			Log("demand", "coalition=" + coalition.CoalitionId + "|status=declined|player=" + player.ToString(CultureInfo.InvariantCulture) + "|ultimatum=" + BoolText(ultimatum));
			CancelPendingGoodsCommand("demand_declined");
			ShowMessage(V2PlayerName(player) + ": " + Text("Die Forderung wurde zurückgewiesen.", "The demand has been rejected."));
		}
	}

	/// <summary>
	/// Returns false only for commands without the alliance prefix, so other handlers can take
	/// them. Every alliance command is consumed, even one that is ignored as stale or malformed.
	/// </summary>
	private bool TryHandleV2AllianceUiCommand(object panel, string command)
	{
		if (!command.StartsWith("Diplomacy:Alliance", StringComparison.Ordinal))
		{
			return false;
		}
		if (!_v2OverviewVisible || panel != CurrentAlliesPanel())
		{
			return true;
		}
		string[] parts = command.Split(':');
		bool isSelect = parts.Length == 4 && parts[1] == "AllianceSelect";
		bool isAction = parts.Length == 5 && parts[1] == "AllianceAction";
		if (!isSelect && !isAction)
		{
			return true;
		}
		// The player is the second-to-last part and the generation is the last.
		// `NumberStyles.None` rejects signs and whitespace. For example,
		// "Diplomacy:AllianceAction:Fulfill:3:7" targets player 3 and is dropped unless
		// `_sessionGeneration` is 7.
		if (!int.TryParse(parts[parts.Length - 2], NumberStyles.None, CultureInfo.InvariantCulture, out var player) || !long.TryParse(parts[parts.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out var generation) || generation != _sessionGeneration)
		{
			return true;
		}
		if (!TryV2AllianceMember(player, out var coalition, out var relation))
		{
			return true;
		}
		if (isSelect)
		{
			// Changing the selection abandons any pending goods command, which was aimed at the
			// previous member.
			CancelPendingGoodsCommand("alliance_selection");
			if (!V2SelectAllianceMember(panel, player))
			{
				return true;
			}
			RefreshV2AllianceManagement(panel);
			return true;
		}
		// Actions are accepted only for the member currently selected in the overview.
		if (player != _v2AllianceSelectedPlayer)
		{
			return true;
		}
		string action = parts[2];
		if (action == "Fulfill")
		{
			if (relation.Demand != null)
			{
				QueueGoodsCommand(panel, player, 0, 0, relation.Demand);
			}
		}
		else if (action == "Decline")
		{
			V2HandleDeclineDemand(panel, player);
		}
		else if (action == "Fealty")
		{
			V2HandleFealtyAction(player);
		}
		else if (action == "Break")
		{
			ConfirmPlayerBreakOne(player);
		}
		else
		{
			if (action == "RequestGoods")
			{
				if (!V2CanRequestGoodsFrom(player))
				{
					return true;
				}
				BeginV2GoodsRequest(panel, player, returnToOverview: true);
				return true;
			}
			// Unknown action names just redraw the overview.
			if (!(action == "Send") && !(action == "Orders"))
			{
				RefreshV2AllianceManagement(panel);
				return true;
			}
			// Send and Orders hand over to the vanilla allies panel. The pending command is
			// cancelled, the member is selected there, the overview is hidden and the vanilla
			// button handler is invoked with the action name.
			int index = _visiblePlayers.IndexOf(player);
			if (index < 0)
			{
				return true;
			}
			CancelPendingGoodsCommand("alliance_action");
			_pendingGoodsTarget = 0;
			_selectedVisibleIndex = index;
			_currentAllyField.SetValue(panel, index);
			_v2OverviewVisible = false;
			_updateAlliesTarget.Invoke(panel, null);
			RefreshVanillaDiplomacyUi(panel);
			_buttonTarget.Invoke(panel, new object[1] { action });
			return true;
		}
		// Fulfil, Decline, Fealty and Break all end here with a redraw of the overview.
		RefreshV2AllianceManagement(panel);
		return true;
	}

	/// <summary>
	/// Queues the fealty action instead of running it now. The final delegate compares the player's
	/// current coalition and relation stamp with the ones captured here, and fails once either
	/// changes.
	/// </summary>
	private void V2HandleFealtyAction(int player)
	{
		if (!_playerCoalition.TryGetValue(player, out var coalitionId) || !_relations.TryGetValue(coalitionId, out var relation))
		{
			return;
		}
		string stamp = V2FealtyActionStamp(relation);
		QueueV2FealtyCommand(CurrentAlliesPanel(), player, delegate
		{
			V2HandleFealtyActionNow(player);
		}, null, () => _playerCoalition.TryGetValue(player, out var currentCoalitionId) && currentCoalitionId == coalitionId && _relations.TryGetValue(coalitionId, out var currentRelation) && V2FealtyActionStamp(currentRelation) == stamp);
	}

	/// <summary>
	/// Returns an empty stamp without V2 state. Otherwise it joins every field that shapes a fealty
	/// decision, so any change to alliance, roles or the submission offer changes the stamp.
	/// </summary>
	private static string V2FealtyActionStamp(RelationState relation)
	{
		DiplomacyV2RelationState state = relation.V2;
		if (state == null)
		{
			return string.Empty;
		}
		return string.Join(":", relation.Allied.ToString(), state.Agreement.ToString(), state.VassalRole.ToString(), DiplomacyV2Vassalage.VassalOf(state).ToString(CultureInfo.InvariantCulture), DiplomacyV2Vassalage.OverlordOf(state).ToString(CultureInfo.InvariantCulture), state.SubmissionOfferPlayerId.ToString(CultureInfo.InvariantCulture), state.SubmissionOfferCreatedDay.ToString(CultureInfo.InvariantCulture), state.SubmissionOfferOrigin.ToString(), state.SubmissionOfferAccepted.ToString(), state.SubmissionOfferTributeAmount.ToString(CultureInfo.InvariantCulture));
	}

	private void V2HandleFealtyActionNow(int player)
	{
		// Called when the queued command runs; the native diplomacy section must be held before
		// any state is read.
		RequireNativeDiplomacySection();
		// Stops if either player is dead or if the vassal-primary path already handled the
		// request.
		if (!IsAlivePlayer(_localPlayer) || !IsAlivePlayer(player) || TryHandleV2VassalPrimary(player) || !_playerCoalition.TryGetValue(player, out var coalitionId) || !_relations.TryGetValue(coalitionId, out var relation) || !_coalitions.TryGetValue(coalitionId, out var coalition) || relation.V2 == null)
		{
			return;
		}
		// In an active fealty that does not involve this ally, the message names the actual vassal
		// and overlord.
		if (DiplomacyV2Vassalage.IsActive(relation.V2) && !V2IsFealtyCounterpart(relation.V2, player))
		{
			ShowMessage(V2PlayerName(player) + " · " + string.Format(CultureInfo.InvariantCulture, Text("Dieser Bündnispartner ist an diesem Lehnsverhältnis nicht beteiligt. Vasall: {0}; Lehnsherr: {1}.", "This ally is not a party to this fealty. Vassal: {0}; overlord: {1}."), V2PlayerName(DiplomacyV2Vassalage.VassalOf(relation.V2)), V2PlayerName(DiplomacyV2Vassalage.OverlordOf(relation.V2))));
			return;
		}
		int day = Math.Max(0, _lastProcessedDay);
		// An existing offer is reviewed first and presented again only if the review allows it; no
		// new attempt is made.
		if (DiplomacyV2Submission.HasOffer(relation.V2))
		{
			if (ReviewV2SubmissionOffer(coalition, relation, day))
			{
				AskV2SubmissionOffer(coalition, relation);
			}
			return;
		}
		TryV2LordIdentity(player, out var lord);
		int pressureBand = 0;
		// With lord 0 the pressure check is skipped and pressureBand stays 0.
		if (lord != 0 && !TryV2SubmissionPressureBand(player, lord, day, out pressureBand))
		{
			ShowMessage(V2PlayerName(player) + ": " + Text("Die militärische Lage wird noch geprüft.", "The military situation is still being assessed."));
			return;
		}
		// The assessment uses the coalition size, whether it can take a new member, and the
		// pressure band, with the origin fixed as a player demand.
		DiplomacyV2SubmissionAssessment assessment = DiplomacyV2Submission.Assess(relation, day, lord, coalition.MemberPlayerIds.Length, CanJoinAlliance(coalitionId), pressureBand, DiplomacyV2SubmissionOfferOrigin.PlayerDemand);
		if (assessment.Availability == DiplomacyV2SubmissionAvailability.OfferPending)
		{
			AskV2SubmissionOffer(coalition, relation);
			return;
		}
		if (!assessment.CanAttempt)
		{
			ShowMessage(V2PlayerName(player) + ": " + V2FealtyAvailabilityText(assessment.Availability, relation, day));
			return;
		}
		// Only an offered or refused result produces feedback here; other results change nothing
		// visible.
		DiplomacyV2SubmissionAttemptResult attempt = DiplomacyV2Submission.TryAttempt(relation, player, lord, V2TributeQuoteForPlayer(player), day, _mapFingerprint, DiplomacyV2SubmissionOfferOrigin.PlayerDemand, pressureBand);
		if (attempt == DiplomacyV2SubmissionAttemptResult.Offered)
		{
			PresentV2NewSubmissionOffer(coalition, relation);
		}
		else if (attempt == DiplomacyV2SubmissionAttemptResult.Refused)
		{
			Log("vassalage", "coalition=" + coalitionId + "|status=submission_demand_refused|lord=" + lord.ToString(CultureInfo.InvariantCulture));
			// The retry delay is the relation's next allowed demand day minus today.
			ShowMessage(V2PlayerName(player) + ": " + Text("Forderung abgelehnt.", "Demand refused.") + " " + Text("Eine erneute Forderung ist möglich — ", "You may demand submission again — ") + V2DurationText(relation.V2.SubmissionNextDemandDay - day));
		}
	}
}
