/*
 * Manages one pending relationship decision per relation: ending an alliance, ending a truce or
 * trade pact, or answering an alliance offer. Contract turns the relation's diplomatic state and
 * the coalition roster into a pipe-separated stamp. Stage stores a decision only when the caller's
 * stamp equals a freshly built one, and Matches later checks that the live state still yields it.
 * Validate checks a stored decision and its stamp against each other and throws on any mismatch.
 * Clear and CopyPendingDecision always handle the four pending fields together.
 */
namespace StrongholdEuropeDE.Runtime {
    using System;
    using System.Linq;
    using System.Globalization;

    internal static class DiplomacyV2RelationshipDecisions {
        internal const int MaximumContractBytes = 512;
        internal static bool HasPending(DiplomacyV2RelationState s) {
            return s != null && s.PendingRelationshipDecision != DiplomacyV2RelationshipDecisionKind.None;
        }
        internal static void CopyPendingDecision(DiplomacyV2RelationState source, DiplomacyV2RelationState destination) {
            if (source == null) {
                throw new ArgumentNullException(nameof(source));
            }

            if (destination == null) {
                throw new ArgumentNullException(nameof(destination));
            }

            destination.PendingRelationshipDecision =
                source.PendingRelationshipDecision;
            destination.PendingRelationshipDecisionPlayerId =
                source.PendingRelationshipDecisionPlayerId;
            destination.PendingRelationshipDecisionDay =
                source.PendingRelationshipDecisionDay;
            destination.PendingRelationshipDecisionContract =
                source.PendingRelationshipDecisionContract;
        }
        /// <summary>
        /// Writes the cleared values None, 0, -1 and null, which Validate requires whenever no
        /// decision is pending.
        /// </summary>
        internal static void Clear(DiplomacyV2RelationState s) {
            s.PendingRelationshipDecision = DiplomacyV2RelationshipDecisionKind.None;
            s.PendingRelationshipDecisionPlayerId = 0;
            s.PendingRelationshipDecisionDay = -1;
            s.PendingRelationshipDecisionContract = null;
        }
        /// <summary>
        /// EndAgreement needs a truce or trade pact that lasts past day, the same test as
        /// TreatyProtects. Offer answers need an unallied pair with a pending offer. None and any
        /// other kind are never eligible.
        /// </summary>
        internal static bool Eligible(RelationState r, DiplomacyV2RelationshipDecisionKind kind, int day) {
            if (r == null || r.V2 == null) {
                return false;
            }
            switch (kind) {
                case DiplomacyV2RelationshipDecisionKind.EndAlliance: return r.Allied;
                case DiplomacyV2RelationshipDecisionKind.EndAgreement:
                    return !r.Allied &&
                        (r.V2.Agreement == DiplomacyV2AgreementKind.Truce ||
                         r.V2.Agreement == DiplomacyV2AgreementKind.TradePact) &&
                        r.V2.AgreementUntilDay > day;
                case DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer:
                case DiplomacyV2RelationshipDecisionKind.RejectAllianceOffer:
                    return !r.Allied && r.PendingOffer;
            }
            return false;
        }
        /// <summary>
        /// Sorts members by player id and writes them as player:team pairs, pairing
        /// MemberPlayerIds[i] with OriginalTeams[i]. Player 5 on team 2 and player 2 on team 1 give
        /// "2:1,5:2". Since the roster holds no pipe, it stays one stamp field.
        /// </summary>
        private static string Roster(CoalitionState c) {
            return string.Join(",", c.MemberPlayerIds.Select((p, i) => new { Player = p, Team = c.OriginalTeams[i] }).OrderBy(x => x.Player).Select(x => x.Player.ToString(CultureInfo.InvariantCulture) + ":" + x.Team.ToString(CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Returns null when the relation belongs to another coalition, the roster arrays differ in
        /// length, or player is local or not a member. Otherwise the stamp is 20 invariant-culture
        /// integers plus the roster, 21 fields in all, with field 0 the format version 1. The offer
        /// fields read -1, 0, 0 unless kind is an offer answer.
        /// </summary>
        internal static string Contract(RelationState r, CoalitionState c, int local, int player, DiplomacyV2RelationshipDecisionKind kind = DiplomacyV2RelationshipDecisionKind.None) {
            if (r == null || r.V2 == null || c == null || r.CoalitionId != c.CoalitionId || c.MemberPlayerIds == null || c.OriginalTeams == null ||
                c.MemberPlayerIds.Length != c.OriginalTeams.Length || !c.MemberPlayerIds.Contains(player) || player == local) {
                return null;
            }
            var s = r.V2;
            bool offer = kind == DiplomacyV2RelationshipDecisionKind.AcceptAllianceOffer ||
                kind == DiplomacyV2RelationshipDecisionKind.RejectAllianceOffer;
            int[] fields = {
                1,
                local,
                player,
                r.Allied ? 1 : 0,
                c.Allied ? 1 : 0,
                r.StartingAlliance ? 1 : 0,
                c.StartingAlly ? 1 : 0,
                r.AllianceGraceUntilDay,
                offer ? r.PendingOfferIssuedDay : -1,
                offer ? r.OfferAttemptCounter : 0,
                offer ? r.SpontaneousOfferBlockedUntilDay : 0,
                (int)s.Agreement,
                s.AgreementUntilDay,
                s.BrokenAgreements,
                s.ManualTreatyEnds,
                (int)s.VassalRole,
                s.VassalPlayerId,
                s.VassalOverlordPlayerId,
                s.VassalSinceDay,
                s.VassalReleases
            };
            return string.Join("|", fields.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "|" + Roster(c);
        }
        /// <summary>
        /// The ordinal comparison with a stamp rebuilt now refuses a quote taken before any stamped
        /// field changed. It also refuses a null stamp from Contract and a second decision while
        /// one is pending.
        /// </summary>
        internal static bool Stage(RelationState r, CoalitionState c, int local, int player, int day, DiplomacyV2RelationshipDecisionKind kind, string contract) {
            if (!Eligible(r, kind, day) || HasPending(r.V2) || string.IsNullOrEmpty(contract) ||
                !string.Equals(contract, Contract(r, c, local, player, kind), StringComparison.Ordinal)) {
                return false;
            }
            r.V2.PendingRelationshipDecision = kind;
            r.V2.PendingRelationshipDecisionPlayerId = player;
            r.V2.PendingRelationshipDecisionDay = day;
            r.V2.PendingRelationshipDecisionContract = contract;
            return true;
        }
        /// <summary>
        /// False once any stamped field has changed or the decision is no longer eligible on day.
        /// Example: an EndAgreement staged on day 10 for a treaty lasting until day 12 stops
        /// matching on day 12.
        /// </summary>
        internal static bool Matches(RelationState r, CoalitionState c, int local, int day) {
            return r != null && HasPending(r.V2) && Eligible(r, r.V2.PendingRelationshipDecision, day) &&
                string.Equals(r.V2.PendingRelationshipDecisionContract, Contract(r, c, local, r.V2.PendingRelationshipDecisionPlayerId, r.V2.PendingRelationshipDecision), StringComparison.Ordinal);
        }
        /// <summary>
        /// Unlike Matches, this does not rebuild the stamp from the live relation. It checks the
        /// stamp against itself, the roster, the local player and the decision, and throws
        /// InvalidOperationException instead of repairing anything.
        /// </summary>
        internal static void Validate(RelationState r, CoalitionState c, int local, int day) {
            var s = r.V2;
            if (!HasPending(s)) {
                if (s.PendingRelationshipDecisionPlayerId != 0 ||
                    s.PendingRelationshipDecisionDay != -1 ||
                    s.PendingRelationshipDecisionContract != null) {
                    throw new InvalidOperationException("Inactive relationship decision has data");
                }

                return;
            }
            if (!Enum.IsDefined(typeof(DiplomacyV2RelationshipDecisionKind),
                    s.PendingRelationshipDecision) ||
                s.PendingRelationshipDecisionPlayerId == local ||
                !c.MemberPlayerIds.Contains(s.PendingRelationshipDecisionPlayerId) ||
                s.PendingRelationshipDecisionDay < 0 ||
                s.PendingRelationshipDecisionDay > day) {
                throw new InvalidOperationException("Relationship decision identity is invalid");
            }
            string contract = s.PendingRelationshipDecisionContract;
            const int wireFieldCount = 21;
            if (string.IsNullOrEmpty(contract) ||
                contract.Length > MaximumContractBytes) {
                throw new InvalidOperationException(
                    "Relationship contract stamp length is invalid");
            }
            string[] parts = contract.Split('|');
            if (parts.Length != wireFieldCount ||
                parts[20] != Roster(c)) {
                throw new InvalidOperationException(
                    "Relationship contract roster is invalid");
            }

            int[] numbers = new int[wireFieldCount - 1];
            for (int index = 0; index < numbers.Length; index++) {
                // Only an optional sign and digits are parsed, and the ToString round trip rejects
                // forms such as "+5", "007" or "-0", so each number has one accepted spelling.
                // Fields 8, 16, 17 and 18 may be -1, while all others must be zero or more.
                if (!int.TryParse(
                        parts[index],
                        NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture,
                        out numbers[index]) ||
                    numbers[index].ToString(CultureInfo.InvariantCulture)
                        != parts[index] ||
                    numbers[index] < (index == 8 || index == 16 ||
                        index == 17 || index == 18 ? -1 : 0)) {
                    throw new InvalidOperationException(
                        "Relationship contract number is invalid");
                }
            }

            // Fields 3 to 6 are flags limited to 0 or 1. Fields 11 and 15 must be defined enum
            // values, and the vassal player ids in 16 and 17 may not exceed 8.
            if (numbers[0] != 1 ||
                numbers[1] != local ||
                numbers[2] != s.PendingRelationshipDecisionPlayerId ||
                numbers.Skip(3).Take(4).Any(x => x != 0 && x != 1) ||
                !Enum.IsDefined(typeof(DiplomacyV2AgreementKind), numbers[11]) ||
                !Enum.IsDefined(typeof(DiplomacyV2VassalRole), numbers[15]) ||
                numbers[16] > 8 ||
                numbers[17] > 8) {
                throw new InvalidOperationException(
                    "Relationship contract identity is invalid");
            }

            bool endsAlliance =
                s.PendingRelationshipDecision ==
                DiplomacyV2RelationshipDecisionKind.EndAlliance;
            bool endsAgreement =
                s.PendingRelationshipDecision ==
                DiplomacyV2RelationshipDecisionKind.EndAgreement;
            // Each kind must quote the state it could be staged from. Ending an alliance needs
            // both alliance flags set and an Alliance agreement. Ending an agreement needs both
            // flags clear and a truce or trade pact lasting past the decision day. An offer answer
            // needs both flags clear and an offer issued no later than the decision day.
            bool invalidShape = endsAlliance
                ? numbers[3] != 1 || numbers[4] != 1 ||
                    numbers[11] != (int)DiplomacyV2AgreementKind.Alliance
                : endsAgreement
                    ? numbers[3] != 0 || numbers[4] != 0 ||
                        (((int)DiplomacyV2AgreementKind.Truce != numbers[11] &&
                        (int)DiplomacyV2AgreementKind.TradePact != numbers[11]) ||
                        numbers[12] <= s.PendingRelationshipDecisionDay)
                    : numbers[3] != 0 || numbers[4] != 0 || numbers[8] < 0 ||
                        numbers[8] > s.PendingRelationshipDecisionDay;
            if (invalidShape) {
                throw new InvalidOperationException(
                    "Relationship decision does not match its quoted contract");
            }

            // An offer answer must quote at least one offer attempt. Contract ends must carry the
            // -1, 0, 0 that Contract writes for kinds other than offer answers.
            bool offerAnswer = !endsAlliance && !endsAgreement;
            if (offerAnswer) {
                if (numbers[9] < 1) {
                    throw new InvalidOperationException(
                        "Alliance answer has no quoted offer attempt");
                }
            } else if (numbers[8] != -1 || numbers[9] != 0 || numbers[10] != 0) {
                throw new InvalidOperationException(
                    "Contract end contains unrelated offer identity");
            }
        }
    }
}
