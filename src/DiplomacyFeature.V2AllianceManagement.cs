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
	/// Scans the 800x800 tile grid in slices across ticks and then builds castle geometry. It runs
	/// only while some non-allied relation has V2 state or a treaty standoff is active.
	/// </summary>
	private unsafe void TickV2CastleBoundaries()
	{
		if (!_mapActive || _mapDisabled || (!_v2TreatyStandoffActive && !_relations.Values.Any((RelationState r) => r.V2 != null && !r.Allied)))
		{
			return;
		}
		try
		{
			// A new map epoch drops the old boundaries and any scan still in progress, so zones
			// from the previous map are never mixed in.
			if (_v2CastleEpoch != _mapEpoch)
			{
				ClearV2CastleBoundaries();
				_v2CastleEpoch = _mapEpoch;
			}
			// With no scan in progress, a new scan starts only when the 128-tick cooldown has
			// passed or a refresh has been requested.
			if (_v2CastleBuilder == null && ReadSimulationTick() < _v2CastleNextScanTick && Volatile.Read(ref _v2CastleRefreshRequested) == 0)
			{
				return;
			}
			// A cursor at 640000 means every tile has been observed. The geometry phase then runs
			// in steps of 8192 and does not enter the native section.
			if (_v2CastleBuilder != null && _v2CastleBuilder.NativeCursor >= 640000)
			{
				_v2CastleBuilder.StepGeometry(8192);
				if (_v2CastleBuilder.Complete)
				{
					// Readers get a clone published with a volatile write, so they never share the
					// builder's own array.
					Volatile.Write(ref _v2CastleBoundaries, (DiplomacyCastleBoundary[])_v2CastleBuilder.Result.Clone());
					_v2CastleSnapshotReady = true;
					_v2CastleBuilder = null;
					// After a finished scan the next one waits 128 simulation ticks.
					_v2CastleNextScanTick = ReadSimulationTick() + 128;
				}
				return;
			}
			// Tile and building reads need the native section. If it cannot be entered, the cursor
			// stays where it is and the slice is retried on a later tick.
			if (!TryEnterNativeInventorySection(out var nativeSection))
			{
				return;
			}
			using (nativeSection)
			{
				GameTileManagerAPI gameTileManagerAPI = GameTileManagerAPI.Instance;
				DiplomacyCastleBoundaryBuilder diplomacyCastleBoundaryBuilder = _v2CastleBuilder;
				if (diplomacyCastleBoundaryBuilder == null)
				{
					// There are nine slots indexed by player id 1..8, and slot 0 is unused. A keep
					// door outside the map leaves its slot null.
					DiplomacyCastleBoundary.Point?[] keepDoors = new DiplomacyCastleBoundary.Point?[9];
					foreach (int rosterPlayer in _roster)
					{
						UnmanagedVector2<int> keepDoor = GamePlayerManagerAPI.Instance.GetPlayerKeepDoorPosition(rosterPlayer);
						if (gameTileManagerAPI.IsTileInsideMapBounds(keepDoor.X, keepDoor.Y))
						{
							keepDoors[rosterPlayer] = new DiplomacyCastleBoundary.Point(keepDoor.X, keepDoor.Y);
						}
					}
					diplomacyCastleBoundaryBuilder = new DiplomacyCastleBoundaryBuilder(keepDoors);
					_v2CastleBuilder = diplomacyCastleBoundaryBuilder;
					// The refresh flag is cleared only once a new builder exists. A request that
					// arrives during this scan therefore triggers another scan afterwards.
					Interlocked.Exchange(ref _v2CastleRefreshRequested, 0);
				}
				GameBuildingManagerAPI instance = GameBuildingManagerAPI.Instance;
				// At most 4096 tiles are read per tick. A full pass of 640000 tiles takes 157
				// ticks (640000 / 4096 = 156.25).
				int num = Math.Min(640000, diplomacyCastleBoundaryBuilder.NativeCursor + 4096);
				while (diplomacyCastleBoundaryBuilder.NativeCursor < num)
				{
					int num2 = diplomacyCastleBoundaryBuilder.NativeCursor++;
					// Tiles are read row by row: index 801 gives x = 1, y = 1.
					int num3 = num2 % DiplomacyCastleBoundaryBuilder.Width;
					int num4 = num2 / DiplomacyCastleBoundaryBuilder.Width;
					if (!gameTileManagerAPI.IsTileInsideMapBounds(num3, num4))
					{
						continue;
					}
					int tileId = gameTileManagerAPI.GetTileId(num3, num4);
					if (!gameTileManagerAPI.IsValidTileId(tileId))
					{
						continue;
					}
					int num5 = 0;
					int tileBuildingId = gameTileManagerAPI.GetTileBuildingId(tileId);
					GameBuilding* building = null;
					// A live castle structure decides the owner first. Otherwise the tile owner
					// counts only when flag bit 0x100 is set and 0x2 is clear.
					if (tileBuildingId > 0 && instance.IsValidId(tileBuildingId) && instance.TryGetBuildingById(tileBuildingId, ref building) && building != null && building->r_AliveState == AliveState.Alive && V2IsCastleStructure(building->r_BuildingType))
					{
						num5 = building->r_PlayerIdOwner;
					}
					else if (((int)gameTileManagerAPI.GetTilePropertyFlag(tileId) & 0x102) == 256)
					{
						num5 = gameTileManagerAPI.GetTilePlayerOwnerId(tileId);
					}
					// Only owners 1..8 are recorded. A value of 0 means the tile adds nothing.
					if (num5 >= 1 && num5 <= 8)
					{
						diplomacyCastleBoundaryBuilder.Observe(num3, num4, num5);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// On failure the partial scan is discarded and the next attempt waits 128 ticks. The
			// last published boundary array is left as it was.
			_v2CastleBuilder = null;
			_v2CastleNextScanTick = ReadSimulationTick() + 128;
			_v2CastleSnapshotReady = false;
			V2NoteVassalOrderFault("castle_boundary", ex);
		}
	}

	/// <summary>
	/// A point is in the zone if it lies within the intimate radius of the zone centre or inside
	/// the castle boundary, when one exists.
	/// </summary>
	private static bool V2InsideTreatyZone(V2TreatyZone zone, int worldX, int worldY)
	{
		return DiplomacyV2CombatRules.InsideZone(worldX, worldY, zone.X, zone.Y, DiplomacyV2CombatRules.IntimateZoneSquaredRadiusWorld) || (zone.Boundary != null && zone.Boundary.ContainsWorld(worldX, worldY));
	}

	/// <summary>
	/// When another roster player has the same name, compared without case, the player number is
	/// added so the two can be told apart.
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
		// Skirmish players use their computer name and others use the platform name. A missing
		// game state or a blank name falls back to "Unknown ruler".
		string text = ((lastGameState == null) ? null : (lastGameState.is_skirmish_player(player) ? OnScreenText.getComputerName((int)lastGameState.computer_register[player], (int)lastGameState.computer_names[player]) : Platform_Multiplayer.Instance.getPlayerName(player, fCopyPlayer: false)));
		if (!string.IsNullOrWhiteSpace(text))
		{
			return text.Trim();
		}
		return Text("Unbekannter Herrscher", "Unknown ruler");
	}

	/// <summary>
	/// A member must be another live player, in a coalition that is allied with V2 state, and
	/// listed among that coalition's members.
	/// </summary>
	private bool TryV2AllianceMember(int player, out CoalitionState coalition, out RelationState relation)
	{
		coalition = null;
		relation = null;
		if (player == _localPlayer || player < 1 || player > 8 || !_mapActive || _mapDisabled || !IsAlivePlayer(player) || !_playerCoalition.TryGetValue(player, out var value) || !_coalitions.TryGetValue(value, out coalition) || !_relations.TryGetValue(value, out relation) || !relation.Allied || relation.V2 == null)
		{
			return false;
		}
		return coalition.MemberPlayerIds.Contains(player);
	}

	/// <summary>
	/// This fails when the player is not in _visiblePlayers, because the vanilla panel selects
	/// allies by that index.
	/// </summary>
	private bool V2SelectAllianceMember(object panel, int player)
	{
		if (!TryV2AllianceMember(player, out var _, out var _))
		{
			return false;
		}
		int num = _visiblePlayers.IndexOf(player);
		if (num < 0)
		{
			return false;
		}
		_v2AllianceSelectedPlayer = player;
		_v2AllianceUiGeneration = _sessionGeneration;
		_selectedVisibleIndex = num;
		_currentAllyField.SetValue(panel, num);
		_updateAlliesTarget.Invoke(panel, null);
		return true;
	}

	/// <summary>
	/// Selection is tried in order: the requested player, then the last selected player, then the
	/// first visible member.
	/// </summary>
	private void V2OpenAllianceOverview(object panel, int selectedPlayer)
	{
		_v2OverviewVisible = true;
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

	/// <summary>
	/// A refresh failure, including a missing control, is passed to DegradeUiRefresh instead of
	/// escaping to the UI.
	/// </summary>
	private void RefreshV2AllianceManagement(object panel)
	{
		try
		{
			RefreshV2AllianceManagementCore(panel);
		}
		catch (Exception failure)
		{
			DegradeUiRefresh("alliance_refresh", panel, failure);
		}
	}

	/// <summary>
	/// A missing control throws, which aborts the whole refresh.
	/// </summary>
	private object V2AllianceUiElement(object panel, string name)
	{
		object obj = FindElement(panel, name);
		if (obj == null)
		{
			throw new MissingMemberException("Alliance view control is missing: " + name);
		}
		return obj;
	}

	private void SetV2AllianceText(object panel, string name, string text)
	{
		object obj = V2AllianceUiElement(panel, name);
		SetProperty(obj, "Text", text);
		SetProperty(obj, "ToolTip", text);
	}

	private void RefreshV2AllianceManagementCore(object panel)
	{
		// Members are distinct and sorted by player id, so the rows keep a stable order between
		// refreshes.
		int[] array = (from p in _coalitions.Values.SelectMany((CoalitionState c) => c.MemberPlayerIds).Distinct()
				orderby p
				select p).Where((int p) => TryV2AllianceMember(p, out var _, out var _))
			.ToArray();
		// A new session or a selection that has left the alliance falls back to the first member.
		// With no members this gives 0, which no lookup accepts.
		if (_v2AllianceUiGeneration != _sessionGeneration || !array.Contains(_v2AllianceSelectedPlayer))
		{
			_v2AllianceSelectedPlayer = array.FirstOrDefault();
			_v2AllianceUiGeneration = _sessionGeneration;
		}
		int day = Math.Max(0, _lastProcessedDay);
		SetV2AllianceText(panel, "CrusaderDiplomacyV2Ruler", Text("Euer Bündnis", "Your alliance"));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewTitle", string.Format(CultureInfo.InvariantCulture, Text("Verbündete: {0} · Vasallen: {1}", "Allies: {0} · Vassals: {1}"), array.Length, array.Count((int p) => TryV2AllianceMember(p, out var _, out var relation) && V2IsFealtyCounterpart(relation.V2, p) && DiplomacyV2Vassalage.OverlordOf(relation.V2) == _localPlayer)));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewHeader", Text("Herrscher", "Ruler"));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceRoleHeader", Text("Rolle", "Role"));
		SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceDutyHeader", Text("Pflichten und Befehle", "Obligations and orders"));
		// There are seven fixed row slots, one for each player other than the local one. Rows past
		// the member count are hidden.
		for (int i = 0; i < V2OverviewRowCount; i++)
		{
			string arg = (i + 1).ToString(CultureInfo.InvariantCulture);
			object obj = V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceMember" + arg);
			bool flag = i < array.Length;
			SetVisibilityIfPresent(V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceRow" + arg), flag);
			if (flag)
			{
				int num = array[i];
				if (TryV2AllianceMember(num, out var _, out var relation2))
				{
					string text = (V2IsFealtyCounterpart(relation2.V2, num) ? V2VassalRoleText(relation2.V2) : Text("Verbündeter", "Ally"));
					string text2 = V2AllianceObligation(relation2, day, num);
					string text3 = V2AllyOrderStatusText(num);
					if (!string.IsNullOrEmpty(text3))
					{
						text2 = text3 + " · " + text2;
					}
					if (obj != null)
					{
						SetProperty(obj, "IsEnabled", true);
						SetProperty(obj, "IsChecked", num == _v2AllianceSelectedPlayer);
						// The session generation is part of the command, so a click carried over
						// from an earlier session is ignored.
						SetProperty(obj, "CommandParameter", "Diplomacy:AllianceSelect:" + num.ToString(CultureInfo.InvariantCulture) + ":" + _sessionGeneration.ToString(CultureInfo.InvariantCulture));
						SetProperty(obj, "ToolTip", V2PlayerName(num) + " · " + text + " · " + text2);
					}
					SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewRow" + arg, V2PlayerName(num));
					SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceRole" + arg, text);
					SetV2AllianceText(panel, "CrusaderDiplomacyV2AllianceDuty" + arg, text2);
					// Only skirmish orders 1 and 2 have an icon. Any other value clears the icon.
					int skirmishOrder = GameData.Instance.lastGameState.skirmish_order[num];
					object obj2 = V2AllianceUiElement(panel, "CrusaderDiplomacyV2AllianceOrder" + arg);
					string name = "Source";
					object value;
					switch (skirmishOrder)
					{
					default:
						value = null;
						break;
					case 2:
						value = GetAlliesGoodsIcon(-4);
						break;
					case 1:
						value = GetAlliesGoodsIcon(-3);
						break;
					}
					SetProperty(obj2, name, value);
				}
			}
		}
		// relation3 is only used where num2 is true.
		bool num2 = TryV2AllianceMember(_v2AllianceSelectedPlayer, out var _, out var relation3);
		System.Collections.Generic.Dictionary<int, int> dictionary = (num2 ? V2DemandStockSnapshot(relation3.Demand) : null);
		bool flag2 = num2 && V2CanFulfilDemand(relation3.Demand, dictionary);
		// While a goods command is pending, its status replaces the footer, and outcome and order
		// notes are not added.
		string text4 = ((!HasPendingGoodsCommand) ? (num2 ? (V2PlayerName(_v2AllianceSelectedPlayer) + " · " + V2AllianceObligation(relation3, day, _v2AllianceSelectedPlayer)) : Text("Noch keine Verbündeten. Waffenruhe und Handel begründen kein Bündnis.", "No allies yet. A truce or trade pact does not establish an alliance.")) : PendingGoodsCommandStatusText());
		if (!HasPendingGoodsCommand)
		{
			MainViewModel instance = MainViewModel.Instance;
			// An outcome or order status counts as shown only while both the overview and the
			// vanilla allies view are on screen.
			bool visible = _v2OverviewVisible && instance != null && instance.AlliesPanelVisible && instance.Allies_MainViewVis;
			string text5 = V2ShownGoodsOutcome(num2 ? _v2AllianceSelectedPlayer : 0, visible);
			if (!string.IsNullOrEmpty(text5))
			{
				text4 = text5 + " · " + text4;
			}
			else if (num2)
			{
				if (visible)
				{
					NoteV2AllyOrderStatusShown(_v2AllianceSelectedPlayer);
				}
				string text6 = V2AllyOrderStatusText(_v2AllianceSelectedPlayer);
				if (!string.IsNullOrEmpty(text6))
				{
					text4 = text6 + " · " + text4;
				}
			}
		}
		if (num2 && V2IsFealtyCounterpart(relation3.V2, _v2AllianceSelectedPlayer))
		{
			text4 = text4 + " · " + V2TributeLedgerText(relation3.V2);
		}
		SetV2AllianceText(panel, "CrusaderDiplomacyV2OverviewFooter", text4);
		object obj3 = V2AllianceUiElement(panel, "CrusaderDiplomacyV2OverviewFooter");
		if (obj3 != null)
		{
			SetProperty(obj3, "ToolTip", text4);
		}
		// The two arrays are parallel by index. Slots 1 and 4 are relabelled for fealty below.
		string[] array2 = new string[7] { "Send", "RequestGoods", "Fulfill", "Orders", "Fealty", "Break", "Decline" };
		string[] array3 = new string[7]
		{
			Text("Güter senden", "Send goods"),
			Text("Güter erbitten", "Request goods"),
			Text("Forderung erfüllen", "Fulfil demand"),
			Text("Befehle", "Orders"),
			Text("Lehnsverhältnis", "Fealty"),
			Text("Bündnis lösen", "End alliance"),
			Text("Forderung ablehnen", "Decline demand")
		};
		if (num2 && V2IsFealtyCounterpart(relation3.V2, _v2AllianceSelectedPlayer))
		{
			bool flag3 = DiplomacyV2Vassalage.OverlordOf(relation3.V2) == _localPlayer;
			array3[1] = (flag3 ? Text("Güter anfordern", "Request supplies") : array3[1]);
			array3[4] = (flag3 ? Text("Vasallen freilassen", "Release vassal") : Text("Gleichstellung fordern", "Request equal standing"));
		}
		for (int j = 0; j < array2.Length; j++)
		{
			object obj4 = V2AllianceUiElement(panel, "CrusaderDiplomacyV2Alliance" + array2[j]);
			object obj5 = V2AllianceUiElement(panel, "CrusaderDiplomacyV2Alliance" + array2[j] + "Label");
			// Every action needs a valid selection and no pending goods command. Fealty also needs
			// no pending vassal action, and a vassal may use it only when equality may be
			// requested.
			bool flag4 = (num2 && !HasPendingGoodsCommand && (array2[j] != "Fulfill" || flag2) && (array2[j] != "RequestGoods" || V2CanRequestGoodsFrom(_v2AllianceSelectedPlayer)) && (!(array2[j] == "Fealty") || (!DiplomacyV2VassalActions.HasPending(relation3.V2) && (DiplomacyV2Vassalage.VassalOf(relation3.V2) != _localPlayer || DiplomacyV2Vassalage.CanRequestEquality(relation3.V2, day)))));
			if (array2[j] == "Decline")
			{
				// Decline has its own rule and ignores the checks above.
				flag4 = num2 && !HasPendingGoodsCommand && relation3.Demand != null;
			}
			// Fealty is shown only to a fealty counterpart and Decline only when a demand exists.
			// Other actions are always visible.
			bool flag5 = (array2[j] != "Fealty" || (num2 && V2IsFealtyCounterpart(relation3.V2, _v2AllianceSelectedPlayer))) && (array2[j] != "Decline" || (num2 && relation3.Demand != null));
			SetVisibilityIfPresent(obj4, flag5);
			SetVisibilityIfPresent(obj5, flag5);
			if (obj4 != null)
			{
				SetProperty(obj4, "IsEnabled", flag4);
				SetProperty(obj4, "ToolTip", num2 && array2[j] == "Fulfill" && relation3.Demand != null ? V2DemandText(relation3.Demand) : (num2 && array2[j] == "RequestGoods" && !V2CanRequestGoodsFrom(_v2AllianceSelectedPlayer) ? Text("Als Vasall könnt Ihr keine Güter fordern.", "As a vassal, you cannot request goods.") : (num2 && array2[j] == "Fealty" ? V2VassalPrimaryHint(relation3.V2) : array3[j])));
				SetProperty(obj4, "CommandParameter", "Diplomacy:AllianceAction:" + array2[j] + ":" + _v2AllianceSelectedPlayer.ToString(CultureInfo.InvariantCulture) + ":" + _sessionGeneration.ToString(CultureInfo.InvariantCulture));
			}
			if (obj5 != null)
			{
				SetProperty(obj5, "Text", array3[j]);
				// Disabled labels are dimmed to 0.48 opacity.
				SetNumericProperty(obj5, "Opacity", flag4 ? 1.0 : 0.48);
			}
		}
	}

	/// <summary>
	/// When this player has no outcome, the general outcome for player 0 is used. Once noted as
	/// shown, the text is read again because the noting can change it.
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

	private string V2AllianceObligation(RelationState relation, int day, int player)
	{
		DiplomacyV2RelationState diplomacyV2RelationState = relation.V2;
		List<string> list = new List<string>();
		if (relation.Demand != null)
		{
			list.Add(V2DemandText(relation.Demand));
		}
		if (V2IsFealtyCounterpart(diplomacyV2RelationState, player) && DiplomacyV2Tribute.IsActive(diplomacyV2RelationState))
		{
			// The local player pays when they are the vassal and receives otherwise. A due tribute
			// shows the grace days left, and one not yet due shows the days until it is due.
			string item = ((DiplomacyV2Vassalage.VassalOf(diplomacyV2RelationState) != _localPlayer) ? Text("Ihr erhaltet", "You receive") : Text("Ihr zahlt", "You pay")) + " " + diplomacyV2RelationState.TributeAmount.ToString(CultureInfo.InvariantCulture) + " " + GoodName(diplomacyV2RelationState.TributeGoodId, diplomacyV2RelationState.TributeAmount) + " · " + ((!DiplomacyV2Tribute.IsDue(diplomacyV2RelationState, day)) ? V2DurationText(DiplomacyV2Tribute.DaysUntilDue(diplomacyV2RelationState, day)) : V2GraceText(DiplomacyV2Tribute.DaysUntilGraceDeadline(diplomacyV2RelationState, day)));
			list.Add(item);
		}
		if (diplomacyV2RelationState.RestitutionOutstandingValue > 0m)
		{
			list.Add(Text("Wiedergutmachung offen", "restitution due"));
		}
		if (list.Count != 0)
		{
			return string.Join(" · ", list);
		}
		return Text("Keine offene Pflicht", "No obligation due");
	}

	private string V2TributeLedgerText(DiplomacyV2RelationState state)
	{
		if (state == null || !DiplomacyV2Tribute.IsActive(state))
		{
			return string.Empty;
		}
		return string.Format(CultureInfo.InvariantCulture, Text("Alle {0} Tage · Zahlungen: {1} · Ausfälle: {2} · In Folge: {3}", "Every {0} days · Payments: {1} · Defaults: {2} · Consecutive: {3}"), state.TributeIntervalDays, state.TributePaidCycles, state.TributeDefaults, state.TributeMissedCycles);
	}

	private void V2HandleDeclineDemand(object panel, int player)
	{
		if (TryV2AllianceMember(player, out var coalition, out var relation2) && relation2.Demand != null)
		{
			V2DeclineDemandNow(coalition, relation2, player);
		}
	}

	private void V2HandleDeclineDemandForPlayer(int player)
	{
		if (_playerCoalition.TryGetValue(player, out var value) && _relations.TryGetValue(value, out var relation) && _coalitions.TryGetValue(value, out var coalition) && relation.V2 != null && relation.Demand != null)
		{
			V2DeclineDemandNow(coalition, relation, player);
		}
	}

	private void V2DeclineDemandNow(CoalitionState coalition, RelationState relation, int player)
	{
		int num = Math.Max(0, _lastProcessedDay);
		bool num2 = DiplomacyV2StateMachine.DemandIsUltimatum(relation);
		// The coalition target is raised to at least 1.
		int num3 = Math.Max(1, coalition.Target);
		if (DiplomacyV2StateMachine.DeclineDemand(relation, num, num3))
		{
			Log("demand", "coalition=" + coalition.CoalitionId + "|status=declined|player=" + player.ToString(CultureInfo.InvariantCulture) + "|ultimatum=" + BoolText(num2));
			CancelPendingGoodsCommand("demand_declined");
			ShowMessage(V2PlayerName(player) + ": " + Text("Die Forderung wurde zurückgewiesen.", "The demand has been rejected."));
		}
	}

	/// <summary>
	/// Every command starting with "Diplomacy:Alliance" is consumed by returning true, even when it
	/// is ignored. Only this branch returns false.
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
		string[] array = command.Split(':');
		// Select has the form Diplomacy:AllianceSelect:player:generation and Action has the form
		// Diplomacy:AllianceAction:name:player:generation. In both, the player is second to last
		// and the generation is last.
		bool flag = array.Length == 4 && array[1] == "AllianceSelect";
		bool flag2 = array.Length == 5 && array[1] == "AllianceAction";
		if (!flag && !flag2)
		{
			return true;
		}
		// NumberStyles.None rejects signs and whitespace. A wrong generation drops the command.
		if (!int.TryParse(array[array.Length - 2], NumberStyles.None, CultureInfo.InvariantCulture, out var result) || !long.TryParse(array[array.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out var result2) || result2 != _sessionGeneration)
		{
			return true;
		}
		if (!TryV2AllianceMember(result, out var coalition, out var relation))
		{
			return true;
		}
		if (flag)
		{
			CancelPendingGoodsCommand("alliance_selection");
			if (!V2SelectAllianceMember(panel, result))
			{
				return true;
			}
			RefreshV2AllianceManagement(panel);
			return true;
		}
		// Actions apply only to the currently selected row.
		if (result != _v2AllianceSelectedPlayer)
		{
			return true;
		}
		string a = array[2];
		if (a == "Fulfill")
		{
			if (relation.Demand != null)
			{
				QueueGoodsCommand(panel, result, 0, 0, relation.Demand);
			}
		}
		else if (a == "Decline")
		{
			V2HandleDeclineDemand(panel, result);
		}
		else if (a == "Fealty")
		{
			V2HandleFealtyAction(result);
		}
		else if (a == "Break")
		{
			ConfirmPlayerBreakOne(result);
		}
		else
		{
			if (a == "RequestGoods")
			{
				if (!V2CanRequestGoodsFrom(result))
				{
					return true;
				}
				BeginV2GoodsRequest(panel, result, returnToOverview: true);
				return true;
			}
			// An unknown action name only redraws the view.
			if (!(a == "Send") && !(a == "Orders"))
			{
				RefreshV2AllianceManagement(panel);
				return true;
			}
			// Send and Orders hand over to the vanilla panel. The ally is selected there, the
			// overview is closed, and the vanilla button handler runs.
			int num = _visiblePlayers.IndexOf(result);
			if (num < 0)
			{
				return true;
			}
			CancelPendingGoodsCommand("alliance_action");
			_pendingGoodsTarget = 0;
			_selectedVisibleIndex = num;
			_currentAllyField.SetValue(panel, num);
			_v2OverviewVisible = false;
			_updateAlliesTarget.Invoke(panel, null);
			RefreshVanillaDiplomacyUi(panel);
			_buttonTarget.Invoke(panel, new object[1] { a });
			return true;
		}
		RefreshV2AllianceManagement(panel);
		return true;
	}

	private void V2HandleFealtyAction(int player)
	{
		if (!_playerCoalition.TryGetValue(player, out var coalitionId) || !_relations.TryGetValue(coalitionId, out var relation))
		{
			return;
		}
		// The stamp records the relation state at queue time. The guard lets the queued action run
		// only if the coalition and its fealty state are unchanged.
		string stamp = V2FealtyActionStamp(relation);
		QueueV2FealtyCommand(CurrentAlliesPanel(), player, delegate
		{
			V2HandleFealtyActionNow(player);
		}, null, () => _playerCoalition.TryGetValue(player, out var value) && value == coalitionId && _relations.TryGetValue(coalitionId, out var value2) && V2FealtyActionStamp(value2) == stamp);
	}

	private static string V2FealtyActionStamp(RelationState relation)
	{
		DiplomacyV2RelationState diplomacyV2RelationState = relation.V2;
		if (diplomacyV2RelationState == null)
		{
			// Without V2 state the stamp is empty, so it matches only another relation that also
			// has no V2 state.
			return string.Empty;
		}
		return string.Join(":", relation.Allied.ToString(), diplomacyV2RelationState.Agreement.ToString(), diplomacyV2RelationState.VassalRole.ToString(), DiplomacyV2Vassalage.VassalOf(diplomacyV2RelationState).ToString(CultureInfo.InvariantCulture), DiplomacyV2Vassalage.OverlordOf(diplomacyV2RelationState).ToString(CultureInfo.InvariantCulture), diplomacyV2RelationState.SubmissionOfferPlayerId.ToString(CultureInfo.InvariantCulture), diplomacyV2RelationState.SubmissionOfferCreatedDay.ToString(CultureInfo.InvariantCulture), diplomacyV2RelationState.SubmissionOfferOrigin.ToString(), diplomacyV2RelationState.SubmissionOfferAccepted.ToString(), diplomacyV2RelationState.SubmissionOfferTributeAmount.ToString(CultureInfo.InvariantCulture));
	}

	private void V2HandleFealtyActionNow(int player)
	{
		RequireNativeDiplomacySection();
		// When TryHandleV2VassalPrimary handles the action, nothing further is done.
		if (!IsAlivePlayer(_localPlayer) || !IsAlivePlayer(player) || TryHandleV2VassalPrimary(player) || !_playerCoalition.TryGetValue(player, out var value) || !_relations.TryGetValue(value, out var relation) || !_coalitions.TryGetValue(value, out var coalition) || relation.V2 == null)
		{
			return;
		}
		if (DiplomacyV2Vassalage.IsActive(relation.V2) && !V2IsFealtyCounterpart(relation.V2, player))
		{
			ShowMessage(V2PlayerName(player) + " · " + string.Format(CultureInfo.InvariantCulture, Text("Dieser Bündnispartner ist an diesem Lehnsverhältnis nicht beteiligt. Vasall: {0}; Lehnsherr: {1}.", "This ally is not a party to this fealty. Vassal: {0}; overlord: {1}."), V2PlayerName(DiplomacyV2Vassalage.VassalOf(relation.V2)), V2PlayerName(DiplomacyV2Vassalage.OverlordOf(relation.V2))));
			return;
		}
		int num = Math.Max(0, _lastProcessedDay);
		if (DiplomacyV2Submission.HasOffer(relation.V2))
		{
			if (ReviewV2SubmissionOffer(coalition, relation, num))
			{
				AskV2SubmissionOffer(coalition, relation);
			}
			return;
		}
		TryV2LordIdentity(player, out var localStanding);
		int standing = 0;
		// With localStanding 0 the pressure check is skipped and standing stays 0.
		if (localStanding != 0 && !TryV2SubmissionPressureBand(player, localStanding, num, out standing))
		{
			ShowMessage(V2PlayerName(player) + ": " + Text("Die militärische Lage wird noch geprüft.", "The military situation is still being assessed."));
			return;
		}
		DiplomacyV2SubmissionAssessment diplomacyV2SubmissionAssessment = DiplomacyV2Submission.Assess(relation, num, localStanding, coalition.MemberPlayerIds.Length, CanJoinAlliance(value), standing, DiplomacyV2SubmissionOfferOrigin.PlayerDemand);
		if (diplomacyV2SubmissionAssessment.Availability == DiplomacyV2SubmissionAvailability.OfferPending)
		{
			AskV2SubmissionOffer(coalition, relation);
			return;
		}
		if (!diplomacyV2SubmissionAssessment.CanAttempt)
		{
			ShowMessage(V2PlayerName(player) + ": " + V2FealtyAvailabilityText(diplomacyV2SubmissionAssessment.Availability, relation, num));
			return;
		}
		DiplomacyV2SubmissionAttemptResult diplomacyV2SubmissionAttemptResult = DiplomacyV2Submission.TryAttempt(relation, player, localStanding, V2TributeQuoteForPlayer(player), num, _mapFingerprint, DiplomacyV2SubmissionOfferOrigin.PlayerDemand, standing);
		if (diplomacyV2SubmissionAttemptResult == DiplomacyV2SubmissionAttemptResult.Offered)
		{
			PresentV2NewSubmissionOffer(coalition, relation);
		}
		else if (diplomacyV2SubmissionAttemptResult == DiplomacyV2SubmissionAttemptResult.Refused)
		{
			Log("vassalage", "coalition=" + value + "|status=submission_demand_refused|lord=" + localStanding.ToString(CultureInfo.InvariantCulture));
			// The wait shown is the next demand day minus today.
			ShowMessage(V2PlayerName(player) + ": " + Text("Forderung abgelehnt.", "Demand refused.") + " " + Text("Eine erneute Forderung ist möglich — ", "You may demand submission again — ") + V2DurationText(relation.V2.SubmissionNextDemandDay - num));
		}
	}
}
