/*
 * Defines validated records that describe diplomacy events. A reference carries optional numeric
 * details whose present values must fall in fixed ranges. An event bundles kind, session, day,
 * speaker, audience, coalition, reason and reference, and it can only be built through Create,
 * which returns null instead of throwing on any bad input. CanonicalName maps each supported kind
 * to a fixed dotted lowercase string and yields null for any other kind, which Create then
 * rejects.
 */
namespace StrongholdEuropeDE.Runtime {
    internal sealed class DiplomacyPresentationReference {
        internal readonly string Kind;
        /// <summary>
        /// Null means the detail does not apply; Valid checks only the values that are present.
        /// </summary>
        internal readonly int? StartedDay, Sequence, GoodId, Amount, IntervalDays, DueDay;
        internal readonly int? OtherPlayerId, PayerPlayerId, RecipientPlayerId;
        internal DiplomacyPresentationReference(string kind,
            int? startedDay = null, int? sequence = null,
            int? goodId = null, int? amount = null,
            int? intervalDays = null, int? dueDay = null,
            int? otherPlayerId = null, int? payerPlayerId = null,
            int? recipientPlayerId = null) {
            Kind = kind;
            StartedDay = startedDay;
            Sequence = sequence;
            GoodId = goodId;
            Amount = amount;
            IntervalDays = intervalDays;
            DueDay = dueDay;
            OtherPlayerId = otherPlayerId;
            PayerPlayerId = payerPlayerId;
            RecipientPlayerId = recipientPlayerId;
        }
        /// <summary>
        /// Kind must not be blank. Days, sequence, good id and amount must be zero or more,
        /// IntervalDays at least 1, and player ids 1 to 8. A reference with only a Kind is valid.
        /// </summary>
        internal bool Valid {
            get {
                return !string.IsNullOrWhiteSpace(Kind) &&
                    (!StartedDay.HasValue || StartedDay.Value >= 0) &&
                    (!Sequence.HasValue || Sequence.Value >= 0) &&
                    (!GoodId.HasValue || GoodId.Value >= 0) &&
                    (!Amount.HasValue || Amount.Value >= 0) &&
                    (!IntervalDays.HasValue || IntervalDays.Value > 0) &&
                    (!DueDay.HasValue || DueDay.Value >= 0) &&
                    (!OtherPlayerId.HasValue || OtherPlayerId.Value >= 1 && OtherPlayerId.Value <= 8) &&
                    (!PayerPlayerId.HasValue || PayerPlayerId.Value >= 1 && PayerPlayerId.Value <= 8) &&
                    (!RecipientPlayerId.HasValue || RecipientPlayerId.Value >= 1 && RecipientPlayerId.Value <= 8);
            }
        }
    }

    internal sealed class DiplomacyPresentationEvent {
        internal const int ContractVersion = 1;
        internal readonly DiplomacyPresentationEventKind Kind;
        internal readonly string Name;
        internal readonly long SessionGeneration;
        internal readonly int LogicalDay, SpeakerPlayerId, AudiencePlayerId;
        internal readonly int? SpeakerLordId;
        internal readonly string CoalitionId, Reason;
        internal readonly DiplomacyPresentationReference Reference;
        /// <summary>
        /// Private, so every instance has passed the checks in Create.
        /// </summary>
        private DiplomacyPresentationEvent(DiplomacyPresentationEventKind kind,
            string name, long session, int day, int speaker, int? lord,
            int audience, string coalition, string reason,
            DiplomacyPresentationReference reference) {
            Kind = kind; Name = name; SessionGeneration = session; LogicalDay = day; SpeakerPlayerId = speaker; SpeakerLordId = lord;
            AudiencePlayerId = audience; CoalitionId = coalition; Reason = reason; Reference = reference;
        }
        /// <summary>
        /// Session must be positive, day zero or more, both players 1 to 8, and a present lord id
        /// positive. Example: an audience of 9, a blank reason or a reference with IntervalDays 0
        /// each yield null.
        /// </summary>
        internal static DiplomacyPresentationEvent Create(DiplomacyPresentationEventKind kind, long session, int day,
            int speakerPlayerId, int? speakerLordId, int audiencePlayerId,
            string coalitionId, string reason, DiplomacyPresentationReference reference) {
            string name = CanonicalName(kind);
            if (name == null || session <= 0 || day < 0 || speakerPlayerId < 1 || speakerPlayerId > 8 ||
                (speakerLordId.HasValue && speakerLordId.Value <= 0) || audiencePlayerId < 1 || audiencePlayerId > 8 ||
                string.IsNullOrWhiteSpace(coalitionId) || string.IsNullOrWhiteSpace(reason) ||
                reference == null || !reference.Valid) {
                return null;
            }
            return new DiplomacyPresentationEvent(kind, name, session, day, speakerPlayerId,
                speakerLordId, audiencePlayerId, coalitionId, reason, reference);
        }
        /// <summary>
        /// The strings do not depend on enum member names, so renaming a member does not change
        /// them.
        /// </summary>
        internal static string CanonicalName(DiplomacyPresentationEventKind kind) {
            switch (kind) {
                case DiplomacyPresentationEventKind.AllianceOffered: return "alliance.offered";
                case DiplomacyPresentationEventKind.AllianceFormed: return "alliance.formed";
                case DiplomacyPresentationEventKind.AllianceBroken: return "alliance.broken";
                case DiplomacyPresentationEventKind.TruceFormed: return "truce.formed";
                case DiplomacyPresentationEventKind.TradePactFormed: return "trade_pact.formed";
                case DiplomacyPresentationEventKind.SupportRequested: return "support.requested";
                case DiplomacyPresentationEventKind.SupportFulfilled: return "support.fulfilled";
                case DiplomacyPresentationEventKind.UltimatumIssued: return "ultimatum.issued";
                case DiplomacyPresentationEventKind.UltimatumFulfilled: return "ultimatum.fulfilled";
                case DiplomacyPresentationEventKind.SubmissionOffered: return "submission.offered";
                case DiplomacyPresentationEventKind.SubmissionDeclined: return "submission.declined";
                case DiplomacyPresentationEventKind.FealtyEstablished: return "fealty.established";
                case DiplomacyPresentationEventKind.FealtyReleased: return "fealty.released";
                case DiplomacyPresentationEventKind.EqualityRequested: return "equality.requested";
                case DiplomacyPresentationEventKind.EqualityGranted: return "equality.granted";
                case DiplomacyPresentationEventKind.EqualityRefused: return "equality.refused";
                case DiplomacyPresentationEventKind.TributePaid: return "tribute.paid";
                case DiplomacyPresentationEventKind.TributeDefaulted: return "tribute.defaulted";
                case DiplomacyPresentationEventKind.RestitutionAccepted: return "restitution.accepted";
                default: return null;
            }
        }
    }
}
