/*
 * Implements the vassalage side of the diplomacy feature: status texts for submission
 * availability, a pressure band measured around a rival's keep, goods requests to allies driven
 * through the native allies panel, blocking of goods requests made by vassals, batched notices for
 * broken agreements, and queued fealty commands. Long-lived records (goods request, breach notice,
 * fealty command) capture the session generation, map epoch and map fingerprint when they are
 * created, and each is checked again against the live values before it acts. Work that touches
 * native inventory waits while an inventory restore, transfer probe, package or team transition is
 * pending, and runs inside TryEnterNativeInventorySection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StrongholdEuropeDE.Core;
using StrongholdEuropeDE.EventAPI.Diplomacy;

namespace StrongholdEuropeDE.Runtime {
    internal sealed partial class DiplomacyFeature {
        /// <summary>
        /// Maps each availability state to a German/English pair through Text. Two states add the
        /// time left as a difference of days: blocked until day 12 with day 9 gives
        /// V2DurationText(3), and OfferCooldown counts down to SubmissionNextDemandDay the same
        /// way. Any state without its own case falls to the generic no-offer text.
        /// </summary>
        private string V2FealtyAvailabilityText(DiplomacyV2SubmissionAvailability availability,RelationState relation,int day){
            switch(availability){
                case DiplomacyV2SubmissionAvailability.ActiveFealty:return V2VassalRoleText(relation.V2);
                case DiplomacyV2SubmissionAvailability.OfferCommitting:return Text("Die angenommene Unterwerfung wird noch vollzogen.","The accepted submission is still being completed.");
                case DiplomacyV2SubmissionAvailability.OtherDecisionPending:return Text("Zuerst muss das bereits offene Angebot entschieden werden.","The existing offer must be resolved first.");
                case DiplomacyV2SubmissionAvailability.CoalitionHasMultipleMembers:return Text("Dieser Fürst gehört einem gemeinsamen KI-Team an. Einzelne Teammitglieder können sich nicht unterwerfen.","This ruler belongs to a shared AI team. Individual team members cannot submit.");
                case DiplomacyV2SubmissionAvailability.EqualAlliance:return Text("Ihr seid gleichberechtigte Verbündete. Ein Bündnis begründet keine Lehnspflicht.","You are equal allies. An alliance does not create fealty.");
                case DiplomacyV2SubmissionAvailability.ActiveTreaty:return Text("Das laufende Abkommen verhindert ein Unterwerfungsangebot.","The current agreement prevents a submission offer.");
                case DiplomacyV2SubmissionAvailability.NegotiationPending:return Text("Eine offene Forderung muss zunächst erfüllt oder beendet werden.","An outstanding demand must first be fulfilled or ended.");
                case DiplomacyV2SubmissionAvailability.RelationshipBlocked:return Text("Gespräche ausgesetzt — ","Talks suspended — ")+V2DurationText(relation.RelationshipBlockedUntilDay-day);
                case DiplomacyV2SubmissionAvailability.LordUnknown:return Text("Die Identität dieses Herrschers ist noch nicht verfügbar.","This ruler's identity is not available yet.");
                case DiplomacyV2SubmissionAvailability.LordNeverSubmits:return Text("Unterwerfung ausgeschlossen.","Will never submit.");
                case DiplomacyV2SubmissionAvailability.LordNotEligible:return Text("Für diesen Herrscher ist keine Unterwerfungsentscheidung verfügbar.","A submission decision is not available for this ruler.");
                case DiplomacyV2SubmissionAvailability.NoRemainingOpponent:return Text("Ein weiterer lebender Gegner muss verbleiben.","Another living enemy must remain.");
                case DiplomacyV2SubmissionAvailability.OfferCooldown:return Text("Eine erneute Forderung ist möglich — ","You may demand submission again — ")+V2DurationText(relation.V2.SubmissionNextDemandDay-day);
                case DiplomacyV2SubmissionAvailability.AwaitingDailyAssessment:return Text("Die aktuelle Lage wird beim nächsten diplomatischen Tageswechsel bewertet.","The current situation will be assessed at the next diplomatic day change.");
                case DiplomacyV2SubmissionAvailability.PressureNotEstablished:return Text("Militärisch nicht ausreichend unterlegen.","Insufficient military disadvantage.");
                case DiplomacyV2SubmissionAvailability.PressureDeveloping:return Text("Hält dem Druck noch stand.","Still resisting the pressure.");
                case DiplomacyV2SubmissionAvailability.AwaitingOffer:return Text("Die erforderlichen Drucktage sind beobachtet; die Angebotsprüfung steht noch aus.","The required days of pressure have been observed; the offer assessment is pending.");
                default:return Text("Derzeit liegt kein Unterwerfungsangebot vor.","There is currently no submission offer.");
            }
        }
        /// <summary>
        /// Sets the cached military snapshot and the failure marker back to sentinel values
        /// (long.MinValue, -1) that cannot match a real tick, generation or epoch. The next capture
        /// therefore recomputes instead of reusing stale data. Verified quotes are cleared too.
        /// </summary>
        private void ClearV2SubmissionPressure(){
            _v2MilitaryPositions=null;_v2MilitaryTeams=null;_v2MilitaryByPlayerTick=long.MinValue;_v2MilitaryGeneration=_v2MilitaryEpoch=-1;_v2MilitaryFailedTick=long.MinValue;_v2MilitaryFailedGeneration=_v2MilitaryFailedEpoch=-1;_v2MilitaryFailedDay=-1;
            _v2SubmissionQuoteReviewTick=long.MinValue;_v2SubmissionVerifiedQuotes.Clear();
        }
        /// <summary>
        /// Wraps the capture so any exception yields band 0 and false, and is recorded as a
        /// "submission_pressure" fault instead of reaching the caller.
        /// </summary>
        private bool TryV2SubmissionPressureBand(int player,int lord,int day,out int band){
            try{return CaptureV2SubmissionPressureBand(player,lord,day,out band);
            }catch(Exception ex){band=0;V2NoteVassalOrderFault("submission_pressure",ex);return false;}
        }
        /// <summary>
        /// Computes the pressure band for the local player against player. It sums local and enemy
        /// military value inside the treaty zone around that player's fixed keep, adds the
        /// whole-map totals, and passes everything to DiplomacyV2Submission.PressureBand. Returning
        /// false leaves band at 0.
        /// </summary>
        private bool CaptureV2SubmissionPressureBand(int player,int lord,int day,out int band){
            RequireNativeDiplomacySection();band=0;
            // Only real opponents qualify: slots 1 to 8, never the local player.
            if(player<1||player>8||player==_localPlayer)return false;
            // The castle snapshot must exist and belong to the current map epoch, or the zone
            // boundaries could come from another map.
            if(!_v2CastleSnapshotReady||_v2CastleEpoch!=_mapEpoch)return false;
            long tick=ReadSimulationTick();
            // If the totals query already threw at this same tick, day, generation and epoch, it
            // is not retried, so a repeating failure costs one exception per tick.
            if(_v2MilitaryFailedTick==tick&&_v2MilitaryFailedDay==day&&_v2MilitaryFailedGeneration==_sessionGeneration&&_v2MilitaryFailedEpoch==_mapEpoch)return false;
            V2WorldForceUnit keep;
            if(!V2TryGetFixedKeepCenter(player,out keep))return false;
            Dictionary<int,long> totals;
            try{totals=V2MilitaryByPlayer(day,true);
            }catch{_v2MilitaryFailedTick=tick;_v2MilitaryFailedDay=day;_v2MilitaryFailedGeneration=_sessionGeneration;_v2MilitaryFailedEpoch=_mapEpoch;throw;}
            // Positions and teams must be populated once the totals have been read; without them
            // there is nothing to sum.
            if(_v2MilitaryPositions==null||_v2MilitaryTeams==null)return false;
            int team;if(!_v2MilitaryTeams.TryGetValue(player,out team))return false;
            // The boundary array is read with Volatile.Read, and a player index beyond its length
            // leaves the boundary null.
            DiplomacyCastleBoundary boundary=null;var boundaries=System.Threading.Volatile.Read(ref _v2CastleBoundaries);
            if(boundaries!=null&&player<boundaries.Length)boundary=boundaries[player];
            V2TreatyZone zone=new V2TreatyZone{Owner=player,X=keep.X,Y=keep.Y,Boundary=boundary};
            int localCount=0;long localValue=0,enemyValue=0;
            // Units of the local player inside the zone add to the local count and value. Units of
            // the target, or of any player sharing its nonzero team, add to enemy value. Everyone
            // else's units are ignored. SaturatingAdd keeps large sums from wrapping negative.
            foreach(V2MilitaryPosition entry in _v2MilitaryPositions){
                if(!V2InsideTreatyZone(zone,entry.X,entry.Y))continue;
                if(entry.Owner==_localPlayer){localCount++;localValue=SaturatingAdd(localValue,entry.Value);continue;}
                int enemyTeam;
                if(entry.Owner==player||(team>0&&_v2MilitaryTeams.TryGetValue(entry.Owner,out enemyTeam)&&enemyTeam==team))enemyValue=SaturatingAdd(enemyValue,entry.Value);
            }
            // A player missing from totals reads as 0, because TryGetValue leaves the out value at
            // its default.
            long localTotal,targetTotal;totals.TryGetValue(_localPlayer,out localTotal);totals.TryGetValue(player,out targetTotal);
            band=DiplomacyV2Submission.PressureBand(lord,localTotal,targetTotal,localCount,localValue,enemyValue);
            return true;
        }
        /// <summary>
        /// Does nothing while an inventory restore, transfer probe, package or team transition is
        /// pending. Otherwise it suspends upkeep for every active vassalage and withdraws leftover
        /// pending submission offers.
        /// </summary>
        private void NormalizeV2VassalDemands(){
            if(_inventoryRestorePending||_nativeTransferProbe!=null||_pendingPackage!=null||_pendingTeamTransition!=null)return;
            foreach(RelationState relation in _relations.Values){
                if(relation.V2!=null&&DiplomacyV2Vassalage.IsActive(relation.V2))DiplomacyV2StateMachine.SuspendVassalMaintenance(relation);
                WithdrawV2LegacyAllianceSubjugation(relation);
            }
        }
        private void WithdrawV2LegacyAllianceSubjugation(RelationState relation){
            // Acts only when no vassalage is active yet an overlord id is still pending. It clears
            // that offer, cancels the dialog keyed "subjugation:" plus the coalition id, and logs
            // the withdrawal.
            if(_inventoryRestorePending||_nativeTransferProbe!=null||_pendingPackage!=null||_pendingTeamTransition!=null||relation==null||relation.V2==null||DiplomacyV2Vassalage.IsActive(relation.V2)||relation.V2.PendingVassalOverlordPlayerId==0)return;
            DiplomacyV2Vassalage.ClearPendingOffer(relation.V2);
            CancelDiplomacyDialog("subjugation:"+relation.CoalitionId);
            Log("vassalage","coalition="+relation.CoalitionId+"|status=legacy_alliance_submission_withdrawn|reason=no_hostile_siege");
        }
        private void ResetV2GoodsRequests(){
            // The field is cleared before Dispose, so any code reached during disposal already
            // sees no active request.
            V2GoodsRequest request=_v2GoodsRequest;_v2GoodsRequest=null;
            if(request!=null)request.Lifetime.Dispose();
        }
        /// <summary>
        /// Marks the button call as this object's own invocation so that
        /// TryHandleV2GoodsRequestCommand can recognise commands raised during it. The previous
        /// marker is restored in finally, which lets calls nest.
        /// </summary>
        private void InvokeV2OriginalGoodsButton(object panel,string command,bool deferExit=false){
            V2GoodsRequestInvocation previous=_v2GoodsRequestInvocation;
            _v2GoodsRequestInvocation=new V2GoodsRequestInvocation{Owner=this,Panel=panel,Command=command,DeferExit=deferExit};
            try{_buttonTarget.Invoke(panel,new object[]{command});
            }finally{_v2GoodsRequestInvocation=previous;}
        }
        /// <summary>
        /// Opens the allies panel's request-goods view for target. Any earlier request is dropped
        /// first, and nothing happens unless the map is live, the panel is the current visible
        /// allies panel, the target is a requestable ally and it appears in the visible player
        /// list.
        /// </summary>
        private void BeginV2GoodsRequest(object panel,int target,bool returnToOverview){
            ResetV2GoodsRequests();
            if(!CanPresentDiplomacyUi||!_mapActive||_mapDisabled||_mapBootstrapPending||panel==null||panel!=CurrentAlliesPanel()||target<1||target>8||target==_localPlayer||!V2CanRequestGoodsFrom(target)||!CrusaderDE.MainViewModel.Instance.AlliesPanelVisible||!IsCoalitionAllied(target))return;
            int targetIndex=_visiblePlayers.IndexOf(target);if(targetIndex<0)return;
            CancelPendingGoodsCommand("request_goods");_pendingGoodsTarget=0;_selectedVisibleIndex=targetIndex;
            _currentAllyField.SetValue(panel,targetIndex);_v2OverviewVisible=false;
            // The panel selection is written through its field and then refreshed. If the refresh
            // does not leave target selected, the request is abandoned before any view is changed.
            _updateAlliesTarget.Invoke(panel,null);
            if(SelectedPlayer(panel)!=target)return;
            CrusaderDE.MainViewModel viewModel=CrusaderDE.MainViewModel.Instance;
            viewModel.Allies_OrdersViewVis=false;viewModel.Allies_SendGoodsViewVis=false;viewModel.Allies_NoAlliesViewVis=false;
            InvokeV2OriginalGoodsButton(panel,"Request");
            // The request captures session, map, coalition and local player, so
            // V2GoodsRequestCurrent can later reject it if any of these change.
            _v2GoodsRequest=new V2GoodsRequest{Panel=panel,Generation=_sessionGeneration,Epoch=_mapEpoch,Fingerprint=_mapFingerprint,Coalition=_playerCoalition[target],LocalPlayer=_localPlayer,Target=target,ReturnToOverview=returnToOverview,Lifetime=new DiplomacyPanelCommandLifetime(viewModel)};
            RefreshVanillaDiplomacyUi(panel);
        }
        /// <summary>
        /// Returns true when the command is intercepted, with handledReturn carrying the value
        /// reported for it; false lets the panel's own handling run. Commands raised during this
        /// object's own button invocation are checked first.
        /// </summary>
        private bool TryHandleV2GoodsRequestCommand(object panel,string param,out bool handledReturn){
            handledReturn=true;if(string.IsNullOrEmpty(param))return false;
            V2GoodsRequestInvocation invocation=_v2GoodsRequestInvocation;
            if(invocation!=null&&ReferenceEquals(invocation.Owner,this)&&invocation.Panel==panel){
                // PermitOriginal is a one-shot pass: the matching command runs the original once
                // and the flag is cleared.
                if(invocation.PermitOriginal&&invocation.Command==param){invocation.PermitOriginal=false;handledReturn=false;return true;}
                // With DeferExit set, an "Exit" raised by the invoked button is swallowed so the
                // panel stays open while the dispatch finishes.
                if(invocation.DeferExit&&param=="Exit")return true;
                if(param=="ConfirmGoods")return true;
            }
            if(!_mapActive||_mapDisabled||_mapBootstrapPending){ResetV2GoodsRequests();return false;}
            V2GoodsRequest request=_v2GoodsRequest;
            // With no request active, only a ConfirmGoods from the visible request-goods view is
            // swallowed; every other command proceeds normally.
            if(request==null)return param=="ConfirmGoods"&&CrusaderDE.MainViewModel.Instance!=null&&CrusaderDE.MainViewModel.Instance.Allies_RequestGoodsViewVis;
            // Commands from a different panel are swallowed while a request is bound to another
            // panel.
            if(panel!=request.Panel)return true;
            if(param=="Back"){ResetV2GoodsRequests();ReturnFromV2GoodsRequest(request);return true;}
            // Navigation commands abandon the request and still run: Exit, Send, Orders, Request,
            // any "Diplomacy:" command, or a single digit 0 to 5.
            if(param=="Exit"||param=="Send"||param=="Orders"||param=="Request"||param.StartsWith("Diplomacy:",StringComparison.Ordinal)||(param.Length==1&&param[0]>='0'&&param[0]<='5')){
                ResetV2GoodsRequests();return false;
            }
            if(!V2GoodsRequestCurrent(request)){
                // A stale request is dropped; only its confirm and cancel commands are swallowed.
                ResetV2GoodsRequests();return param=="ConfirmGoods"||param=="CancelGoods";
            }
            // The first confirm reads good and amount from the panel fields. A good that cannot be
            // sent or an amount of 0 or less is swallowed without confirming. Later confirms only
            // pump the dispatch again.
            if(param=="ConfirmGoods"){
                if(!request.Confirmed){
                    int good=(int)_selectedGoodsField.GetValue(panel);
                    int amount=(int)_selectedGoodsAmountField.GetValue(panel);
                    if(!IsSendableGood(good)||amount<=0)return true;
                    request.Good=good;request.Amount=amount;request.Confirmed=true;
                }
                PumpV2GoodsRequests();return true;
            }
            // Cancel clears the confirmed good and amount, then lets the panel run its own cancel.
            if(param=="CancelGoods"){request.Confirmed=false;request.Good=request.Amount=0;return false;}
            // After confirmation, commands starting with "G" or "X" are replaced by the waiting
            // message, so the stored choice stays unchanged.
            if(request.Confirmed&&(param.StartsWith("G",StringComparison.Ordinal)||param.StartsWith("X",StringComparison.Ordinal))){
                PresentV2GoodsRequestWaiting(request);return true;
            }
            return false;
        }
        /// <summary>
        /// True only if every captured value still matches the live state: session, map, local
        /// player, lifetime not cancelled, panel, target selection, coalition, alliance and
        /// permission. The goods and request views must be visible with the send view hidden. An
        /// exception degrades the UI refresh and counts as not current.
        /// </summary>
        private bool V2GoodsRequestCurrent(V2GoodsRequest request){
            try{string coalition;CrusaderDE.MainViewModel vm=CrusaderDE.MainViewModel.Instance;
                return _mapActive&&!_mapDisabled&&!_mapBootstrapPending&&request.Generation==_sessionGeneration&&request.Epoch==_mapEpoch&&string.Equals(request.Fingerprint,_mapFingerprint,StringComparison.Ordinal)&&request.LocalPlayer==_localPlayer&&!request.Lifetime.Cancelled&&request.Panel==CurrentAlliesPanel()&&!_v2OverviewVisible&&SelectedPlayer(request.Panel)==request.Target&&_playerCoalition.TryGetValue(request.Target,out coalition)&&coalition==request.Coalition&&IsCoalitionAllied(request.Target)&&V2CanRequestGoodsFrom(request.Target)&&vm!=null&&vm.Allies_GoodsViewVis&&vm.Allies_RequestGoodsViewVis&&!vm.Allies_SendGoodsViewVis;
            }catch(Exception ex){DegradeUiRefresh("goods_request_selection",request.Panel,ex);return false;}
        }
        /// <summary>
        /// Dispatches a confirmed request through the native ConfirmGoods button. While blocked it
        /// shows the waiting message and tries again on a later pump.
        /// </summary>
        private void PumpV2GoodsRequests(){
            V2GoodsRequest request=_v2GoodsRequest;if(request==null)return;
            if(!V2GoodsRequestCurrent(request)){ResetV2GoodsRequests();return;}
            if(!request.Confirmed||!CanPresentDiplomacyUi)return;
            if(_inventoryRestorePending||_nativeTransferProbe!=null||_pendingPackage!=null||_pendingTeamTransition!=null){
                PresentV2GoodsRequestWaiting(request);return;
            }
            IDisposable section;
            if(!TryEnterNativeInventorySection(out section)){PresentV2GoodsRequestWaiting(request);return;}
            bool claimed=false;
            try{
                using(section){
                    // Inside the inventory section everything is checked again, and both players
                    // must be alive and on the same native team. A failed check drops the request.
                    if(!V2GoodsRequestCurrent(request)||!V2CanRequestGoodsFrom(request.Target)||!IsAlivePlayer(request.LocalPlayer)||!IsAlivePlayer(request.Target)||_teamPort.GetTeam(request.LocalPlayer)!=_teamPort.GetTeam(request.Target)||!IsSendableGood(request.Good)||request.Amount<=0){ResetV2GoodsRequests();return;}
                    // TryClaim guards the dispatch through the request's lifetime; if the claim
                    // fails the request is dropped without dispatch.
                    if(!request.Lifetime.TryClaim()){ResetV2GoodsRequests();return;}
                    claimed=true;
                    // The field is cleared before the button call, so the intercept hook triggered
                    // by it sees no active request.
                    _v2GoodsRequest=null;_pendingGoodsTarget=0;
                    _selectedGoodsField.SetValue(request.Panel,request.Good);
                    _selectedGoodsAmountField.SetValue(request.Panel,request.Amount);
                    // The stored choice is written back into the panel fields, and the button is
                    // invoked with DeferExit so a closing "Exit" from it is swallowed.
                    InvokeV2OriginalGoodsButton(request.Panel,"ConfirmGoods",true);
                }
            }catch(Exception ex){
                ResetV2GoodsRequests();DegradeUiRefresh("goods_request_dispatch",request.Panel,ex);
            }finally{if(claimed)ReturnFromV2GoodsRequest(request);}
        }
        /// <summary>
        /// Hides the confirm control and shows, for example, "20 " plus the good's name, a colon
        /// and the waiting text for a request of amount 20. It does nothing unless the request is
        /// still current.
        /// </summary>
        private void PresentV2GoodsRequestWaiting(V2GoodsRequest request){
            if(!CanPresentDiplomacyUi||!V2GoodsRequestCurrent(request))return;
            try{CrusaderDE.MainViewModel.Instance.Allies_GoodConfirmVis=false;
                CrusaderDE.MainViewModel.Instance.AlliesGoods_Info=request.Amount.ToString(CultureInfo.InvariantCulture)+" "+GoodName(request.Good,request.Amount)+": "+Text("Die Bitte wartet auf das Spiel. Zurück oder Schließen bricht sie ab.","The request is waiting for the game. Back or Close cancels it.");
            }catch(Exception ex){DegradeUiRefresh("goods_request_pending",request.Panel,ex);}
        }
        private void ReturnFromV2GoodsRequest(V2GoodsRequest request){
            // Navigates back only if the same session, map and visible allies panel are still in
            // place. Unlike V2GoodsRequestCurrent, it does not require the target to stay
            // selected.
            if(!CanPresentDiplomacyUi||!_mapActive||_mapDisabled||_mapBootstrapPending||request.Generation!=_sessionGeneration||request.Epoch!=_mapEpoch||!string.Equals(request.Fingerprint,_mapFingerprint,StringComparison.Ordinal)||request.Panel!=CurrentAlliesPanel()||CrusaderDE.MainViewModel.Instance==null||!CrusaderDE.MainViewModel.Instance.AlliesPanelVisible)return;
            try{InvokeV2OriginalGoodsButton(request.Panel,"Back");
                // After "Back" the alliance overview is reopened on the target when the request
                // began there.
                if(request.ReturnToOverview)V2OpenAllianceOverview(request.Panel,request.Target);
                RefreshVanillaDiplomacyUi(request.Panel);
            }catch(Exception ex){DegradeUiRefresh("goods_request_return",request.Panel,ex);}
        }
        /// <summary>
        /// Packs an 8 by 8 requester/requested matrix into one long. The shift applies after the
        /// arithmetic, so requester 3 and requested 5 give bit (2*8)+4 = 20, and 8/7 give bit 62.
        /// Out-of-range or self pairs give 0, which blocks nothing.
        /// </summary>
        private static long V2GoodsRequestPairBit(int requester,int requestedPlayer){
            if(requester<1||requester>8||requestedPlayer<1||requestedPlayer>8||requester==requestedPlayer)return 0;
            return 1L<<(requester-1)*8+requestedPlayer-1;
        }
        private bool V2VassalRequestForbidden(int requester,int requestedPlayer){
            // A player who is the vassal in any allied, active vassalage may not request goods
            // from any other valid player.
            if(V2GoodsRequestPairBit(requester,requestedPlayer)==0)return false;
            foreach(RelationState relation in _relations.Values)if(relation.Allied&&DiplomacyV2Vassalage.IsActive(relation.V2)&&DiplomacyV2Vassalage.VassalOf(relation.V2)==requester)return true;
            return false;
        }
        /// <summary>
        /// V2CanRequestGoodsFrom applies that rule to the local player.
        /// PublishV2VassalRequestSnapshot fills each vassal's whole row of pair bits (the self pair
        /// adds 0), or publishes 0 when the map is not live. It writes with Volatile.Write, which
        /// pairs with the Volatile.Read in the native hook.
        /// </summary>
        private bool V2CanRequestGoodsFrom(int player){return player>=1&&player<=8&&player!=_localPlayer&&!V2VassalRequestForbidden(_localPlayer,player);}        private void PublishV2VassalRequestSnapshot(){long bits=0;if(_mapActive&&!_mapDisabled&&!_mapBootstrapPending)foreach(RelationState relation in _relations.Values)if(relation.Allied&&DiplomacyV2Vassalage.IsActive(relation.V2))for(int target=1;target<=8;target++)bits|=V2GoodsRequestPairBit(DiplomacyV2Vassalage.VassalOf(relation.V2),target);System.Threading.Volatile.Write(ref _v2VassalRequestBlockedPairs,bits);}
        private void OnV2NativeGoodsRequest(SHCDESE.EventAPI.Player.PlayerAIRequestGoodsEventArgs request){
            if(request==null||request.Phase!=SHCDESE.EventAPI.EventHookPhase.Before)return;
            // The event's TargetPlayerId is passed as requester and SourcePlayerId as requested
            // player. Only the Before phase can skip the original function.
            long bit=V2GoodsRequestPairBit(request.TargetPlayerId,request.SourcePlayerId);
            if((System.Threading.Volatile.Read(ref _v2VassalRequestBlockedPairs)&bit)!=0)request.SkipOriginalFunction=true;
        }
        /// <summary>
        /// Clears the published mask and the per-requester memory of cancelled requests.
        /// </summary>
        private void ResetV2VassalGoodsRequests(){
            System.Threading.Volatile.Write(ref _v2VassalRequestBlockedPairs,0);
            Array.Clear(_v2VassalRequestCancelGood,0,_v2VassalRequestCancelGood.Length);
            Array.Clear(_v2VassalRequestCancelAmount,0,_v2VassalRequestCancelAmount.Length);
        }
        /// <summary>
        /// Cancels goods requests that vassals have already placed toward the local player, as read
        /// from the last native game state.
        /// </summary>
        private void PumpV2VassalGoodsRequests(){
            if(!_mapActive||_mapDisabled||_mapBootstrapPending||_inventoryRestorePending||_nativeTransferProbe!=null||_pendingPackage!=null||_pendingTeamTransition!=null)return;
            IDisposable section;if(!TryEnterNativeInventorySection(out section))return;
            using(section){
                EngineInterface.PlayState state=GameData.Instance==null?null:GameData.Instance.lastGameState;
                if(state==null||state.skirmish_player_requesting_type==null||state.skirmish_player_requesting_amount==null)return;
                // Both native arrays are indexed by player number; a slot beyond either array's
                // length is skipped.
                for(int requester=1;requester<=8;requester++){if(requester>=state.skirmish_player_requesting_type.Length||requester>=state.skirmish_player_requesting_amount.Length)continue;
                    int good=state.skirmish_player_requesting_type[requester],amount=state.skirmish_player_requesting_amount[requester];
                    // When the requester is not blocked, or no request is open, its memory is
                    // reset so a later request is seen as new.
                    if(!V2VassalRequestForbidden(requester,_localPlayer)||good<=0||amount<=0){_v2VassalRequestCancelGood[requester]=0;_v2VassalRequestCancelAmount[requester]=0;continue;}
                    // A cancel action is sent once for each new good/amount pair and is not
                    // repeated on every pump. Exceptions from the game action are ignored.
                    if(_v2VassalRequestCancelGood[requester]!=good||_v2VassalRequestCancelAmount[requester]!=amount){_v2VassalRequestCancelGood[requester]=good;_v2VassalRequestCancelAmount[requester]=amount;try{EngineInterface.GameAction(Enums.GameActionCommand.PLAYER_REQUEST_CANCEL,requester,0,0);}catch{}}
                }
            }
        }        private void QueueV2BreachNotice(string coalitionId,int targetPlayer,string detail){
            // Records a broken agreement for the coalition of targetPlayer, for display later. It
            // acts only when the BrokenAgreements counter exceeds the last counter noticed for
            // that coalition. Example: noticed at 2, counter now 3, so the notice is queued or
            // merged and 3 is stored.
            RelationState relation;CoalitionState coalition;int day;V2DeferredBreachNotice notice;
            if(!_mapActive||_mapDisabled||string.IsNullOrEmpty(coalitionId)||!_relations.TryGetValue(coalitionId,out relation)||relation.V2==null||!_coalitions.TryGetValue(coalitionId,out coalition)||coalition.MemberPlayerIds==null||!coalition.MemberPlayerIds.Contains(targetPlayer))return;
            int counter=relation.V2.BrokenAgreements;int notified;if(counter<=0||(_v2BreachNoticeCounters.TryGetValue(coalitionId,out notified)&&counter<=notified))return;
            // _lastProcessedDay is clamped to 0 so the day shown is never negative.
            day=Math.Max(0,_lastProcessedDay);
            notice=_v2DeferredBreachNotices.Find(item=>item.CoalitionId==coalitionId&&item.Generation==_sessionGeneration&&item.Epoch==_mapEpoch);
            // Members are limited to slots 1 to 8, deduplicated and sorted. The first breach seeds
            // both first and last fields.
            if(notice==null){notice=new V2DeferredBreachNotice{CoalitionId=coalitionId,Members=coalition.MemberPlayerIds.Where(player=>player>=1&&player<=8).Distinct().OrderBy(player=>player).ToArray(),Generation=_sessionGeneration,Epoch=_mapEpoch,Fingerprint=_mapFingerprint,FirstDay=day,LastDay=day,FirstCounter=counter,LastCounter=counter,FirstDetail=detail,LastDetail=detail,Count=1};_v2DeferredBreachNotices.Add(notice);}
            else{
                // Later breaches in the same session and map merge into one notice: the last
                // fields advance and Count saturates at int.MaxValue.
                notice.LastDay=day;notice.LastCounter=counter;notice.LastDetail=detail;
                if(notice.Count<int.MaxValue)notice.Count++;
            }
            _v2BreachNoticeCounters[coalitionId]=counter;
        }
        /// <summary>
        /// A notice stays valid only in the same session and map while the coalition's counter has
        /// not fallen below LastCounter.
        /// </summary>
        private bool IsCurrentV2BreachNotice(V2DeferredBreachNotice notice){RelationState relation;return notice!=null&&_mapActive&&!_mapDisabled&&notice.Generation==_sessionGeneration&&notice.Epoch==_mapEpoch&&string.Equals(notice.Fingerprint,_mapFingerprint,StringComparison.Ordinal)&&_relations.TryGetValue(notice.CoalitionId,out relation)&&relation.V2!=null&&relation.V2.BrokenAgreements>=notice.LastCounter;}
        /// <summary>
        /// Called from both dialog callbacks, it releases the in-flight slot under _gate only if
        /// that slot still holds this notice.
        /// </summary>
        private void CompleteV2BreachNotice(V2DeferredBreachNotice notice){lock(_gate)if(ReferenceEquals(_v2BreachNoticeInFlight,notice))_v2BreachNoticeInFlight=null;} 
        private void ClearV2DeferredNotices(){
            // Detaches the in-flight notice first, then cancels its dialog if a key was assigned.
            V2DeferredBreachNotice retired=_v2BreachNoticeInFlight;_v2BreachNoticeInFlight=null;
            _v2DeferredBreachNotices.Clear();_v2BreachNoticeCounters.Clear();if(retired!=null&&retired.Key!=null)CancelDiplomacyDialog(retired.Key);
        }
        /// <summary>
        /// Moves deferred notices into the dialog queue, one at a time. A notice stays in flight
        /// until its dialog completes or leaves the queue.
        /// </summary>
        private void FlushV2DeferredNotice(){
            V2DeferredBreachNotice notice=_v2BreachNoticeInFlight;
            // A stale in-flight notice is dropped and its dialog is cancelled; stale queued
            // notices are pruned next.
            if(notice!=null&&!IsCurrentV2BreachNotice(notice)){_v2BreachNoticeInFlight=null;if(notice.Key!=null)CancelDiplomacyDialog(notice.Key);notice=null;}
            _v2DeferredBreachNotices.RemoveAll(item=>!IsCurrentV2BreachNotice(item));
            if(!CanPresentDiplomacyUi||!_mapActive||_mapDisabled)return;
            if(notice!=null&&notice.Enqueued){
                // An enqueued notice whose key is still queued blocks the next one. Once the key
                // is gone, the slot is freed.
                if(_dialogQueue.ContainsKey(notice.Key))return;
                _v2BreachNoticeInFlight=null;notice=null;
            }
            if(notice==null){
                if(_v2DeferredBreachNotices.Count==0)return;
                notice=_v2DeferredBreachNotices[0];_v2DeferredBreachNotices.RemoveAt(0);
                // The key joins generation, epoch, coalition and the first and last counters, so
                // each batch has its own dialog key.
                notice.Key="breach_notice:"+notice.Generation.ToString(CultureInfo.InvariantCulture)+":"+notice.Epoch.ToString(CultureInfo.InvariantCulture)+":"+notice.CoalitionId+":"+notice.FirstCounter.ToString(CultureInfo.InvariantCulture)+":"+notice.LastCounter.ToString(CultureInfo.InvariantCulture);
                _v2BreachNoticeInFlight=notice;
            }
            if(_dialogQueue.ContainsKey(notice.Key)){notice.Enqueued=true;return;}
            V2DeferredBreachNotice captured=notice;
            try{string members=string.Join(", ",notice.Members.Select(V2PlayerName).ToArray());
                // A single breach names its day; a merged batch shows its count and its day range.
                string detail=notice.Count==1?string.Format(CultureInfo.InvariantCulture,Text("Euer Angriff hat das Abkommen mit {0} gebrochen (Tag {1}).","Your attack broke the agreement with {0} (day {1})."),members,notice.FirstDay):string.Format(CultureInfo.InvariantCulture,Text("Eure Angriffe haben {0} Abkommen mit {1} gebrochen (Tag {2}–{3}).","Your attacks broke {0} agreements with {1} (days {2}–{3})."),notice.Count,members,notice.FirstDay,notice.LastDay);
                // The still-current check runs under _gate when the queue asks, so a dialog can be
                // dropped if the breach becomes stale.
                bool accepted=EnqueueDiplomacyDialog(Text("Abkommen gebrochen","Agreement broken"),delegate{CompleteV2BreachNotice(captured);},delegate{CompleteV2BreachNotice(captured);},detail,true,null,notice.Key,()=>{lock(_gate)return IsCurrentV2BreachNotice(captured);});
                notice.Enqueued=accepted||_dialogQueue.ContainsKey(notice.Key);
                if(notice.Enqueued)Log("agreement","coalition="+notice.CoalitionId+"|status=broken|actor=player_attack|events="+notice.Count.ToString(CultureInfo.InvariantCulture)+"|first_counter="+notice.FirstCounter.ToString(CultureInfo.InvariantCulture)+"|last_counter="+notice.LastCounter.ToString(CultureInfo.InvariantCulture)+(string.IsNullOrEmpty(notice.FirstDetail)?"":"|first="+notice.FirstDetail)+(string.IsNullOrEmpty(notice.LastDetail)?"":"|last="+notice.LastDetail));
            }catch{notice.Enqueued=_dialogQueue.ContainsKey(notice.Key);}
        }
        /// <summary>
        /// Detaches the panel-bound command before disposing its lifetime.
        /// </summary>
        private void CancelV2FealtyCommand(){PendingV2FealtyCommand command=_pendingV2FealtyCommand;_pendingV2FealtyCommand=null;if(command!=null&&command.Lifetime!=null)command.Lifetime.Dispose();}
        /// <summary>
        /// A panel-bound command is refused while another one is pending. A command with no panel
        /// answers a decision and needs a decisionKey, otherwise ArgumentException is thrown. It
        /// cancels any panel-bound command, and a repeat for the same key replaces the stored
        /// command but keeps the key's original place in the order.
        /// </summary>
        private void QueueV2FealtyCommand(object panel,int player,Action execute,string decisionKey=null,Func<bool> stillCurrent=null){
            if(panel!=null&&_pendingV2FealtyCommand!=null)return;
            PendingV2FealtyCommand command=new PendingV2FealtyCommand{Generation=_sessionGeneration,Fingerprint=_mapFingerprint,Panel=panel,Player=player,Overview=_v2OverviewVisible,Selection=panel==null?0:SelectedPlayer(panel),Execute=execute,DecisionKey=decisionKey,StillCurrent=stillCurrent,QueuedTick=_featureTicks,Lifetime=panel==null?null:new DiplomacyPanelCommandLifetime(CrusaderDE.MainViewModel.Instance)};
            if(panel==null){if(string.IsNullOrEmpty(decisionKey))throw new ArgumentException("decisionKey");CancelV2FealtyCommand();if(!_v2FealtyAnswers.ContainsKey(decisionKey))_v2FealtyAnswerOrder.Enqueue(decisionKey);_v2FealtyAnswers[decisionKey]=command;}else _pendingV2FealtyCommand=command;
            PumpV2FealtyCommand();
        }
        private void RemoveV2FealtyCommand(PendingV2FealtyCommand command){
            // Dequeue removes the head of the order, so an answer must be removed only when its
            // key is first in _v2FealtyAnswerOrder.
            if(command.Panel!=null){CancelV2FealtyCommand();return;}
            _v2FealtyAnswerOrder.Dequeue();_v2FealtyAnswers.Remove(command.DecisionKey);
        }
    }
}
