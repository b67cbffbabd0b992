/*
 * Encodes and decodes the diplomacy save state as a bounded binary payload, and rejects any state
 * that breaks its cross-field rules. Serialize validates first, writes a deterministic body in
 * sorted order, appends a SHA-256 trailer and enforces the size cap. Deserialize reads the same
 * layout back, verifies the trailer and runs the same Validate. Payloads with the legacy prefix
 * carry no original-team section or checksum, so their original-team baseline is rebuilt from
 * coalition data. A separate inactive form is a prefix, a short reason and their hash, and
 * Deserialize refuses it with its own error.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Holds no mutable state; each call creates its own streams and SHA256 instance, and the
    /// static arrays below are only read.
    /// </summary>
    internal static class DiplomacySaveCodec
    {
        /// <summary>
        /// Prefix of the current format, whose body ends with the original-team section and a
        /// checksum trailer. It differs from the legacy prefix in its twelfth byte, so
        /// IsOriginalLegacyPayload never matches a current payload.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SEDE-DIP-V1C\0");
        /// <summary>
        /// Prefix of older payloads that end right after the pending team transition, with no
        /// original-team section and no checksum.
        /// </summary>
        private static readonly byte[] OriginalLegacyMagic = Encoding.ASCII.GetBytes("SEDE-DIP-V1\0");
        /// <summary>
        /// Tag written just before OriginalTeamPartition in current payloads; Deserialize requires
        /// it before reading that section.
        /// </summary>
        private static readonly byte[] OriginalTeamsMagic = Encoding.ASCII.GetBytes("OTM1");
        /// <summary>
        /// Tag that opens the trailer and is followed by the 32-byte SHA-256 of every byte before
        /// the tag.
        /// </summary>
        private static readonly byte[] ChecksumMagic = Encoding.ASCII.GetBytes("SHA2");
        /// <summary>
        /// Prefix of the inactive marker built by SerializeInactive; it is 18 bytes long.
        /// </summary>
        private static readonly byte[] InactiveMagic = Encoding.ASCII.GetBytes("SEDE-DIP-INACTIVE\0");
        /// <summary>
        /// Good ids that may appear in prices, demands and transfers. Validate requires
        /// FrozenPrices to hold exactly these 21 keys, no more and no fewer.
        /// </summary>
        private static readonly HashSet<int> SendableGoods = new HashSet<int> { 2, 3, 4, 6, 7, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };
        /// <summary>
        /// Size in bytes of a SHA-256 digest.
        /// </summary>
        private const int ChecksumLength = 32;
        /// <summary>
        /// Upper bound for a whole payload, enforced after writing and before reading.
        /// </summary>
        private const int MaximumPayloadBytes = 65536;

        /// <summary>
        /// Builds the inactive marker from the prefix, the UTF-8 reason cut to at most 128 UTF-16
        /// characters, and the SHA-256 of both. A null reason is stored as the text inactive.
        /// </summary>
        internal static byte[] SerializeInactive(string reason)
        {
            // Truncation counts characters before encoding, so the reason can exceed 128 bytes,
            // but at no more than three bytes per character it stays within the 512 bytes
            // IsInactive allows.
            var safeReason = Encoding.UTF8.GetBytes((reason ?? "inactive").Substring(0, Math.Min(128, (reason ?? "inactive").Length)));
            var body = new byte[InactiveMagic.Length + safeReason.Length];
            Buffer.BlockCopy(InactiveMagic, 0, body, 0, InactiveMagic.Length);
            Buffer.BlockCopy(safeReason, 0, body, InactiveMagic.Length, safeReason.Length);
            // The checksum covers prefix and reason, which is the same range IsInactive hashes
            // again.
            using (var sha = SHA256.Create()) { var checksum = sha.ComputeHash(body); return body.Concat(checksum).ToArray(); }
        }

        /// <summary>
        /// Recognises only a complete inactive marker: the known prefix, a reason section of 0 to
        /// 512 bytes and a trailing hash that matches. Any other input, including null, returns
        /// false instead of throwing.
        /// </summary>
        internal static bool IsInactive(byte[] payload)
        {
            // The length bounds are 18+32 = 50 to 18+512+32 = 562 bytes; outside them, or with
            // another prefix, no hash is computed.
            if (payload == null || payload.Length < InactiveMagic.Length + ChecksumLength || payload.Length > InactiveMagic.Length + 512 + ChecksumLength || !payload.Take(InactiveMagic.Length).SequenceEqual(InactiveMagic)) return false;
            // Hashes everything except the last 32 bytes and compares the result with those bytes.
            using (var sha = SHA256.Create()) return sha.ComputeHash(payload, 0, payload.Length - ChecksumLength).SequenceEqual(payload.Skip(payload.Length - ChecksumLength));
        }

        /// <summary>
        /// Validates first, so an invalid state throws before any byte is written;
        /// allowV2SubmissionJournal only affects that validation. Output order is prefix, header,
        /// pairs, coalitions, relations, pending operations, the original-team section, then the
        /// checksum trailer.
        /// </summary>
        internal static byte[] Serialize(DiplomacySaveV1 state, DiplomacyRules rules = null, bool allowV2SubmissionJournal = false)
        {
            Validate(state, rules, allowV2SubmissionJournal);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                // Validate has already required this to be 1.
                writer.Write(state.SchemaVersion);
                WriteText(writer, state.MapFingerprint);
                WriteText(writer, state.RosterFingerprint);
                writer.Write(state.LocalPlayerId);
                writer.Write(state.LastProcessedDay);
                // Pairs are written sorted by key, so equal dictionaries give equal bytes whatever
                // their insertion order.
                WritePairs(writer, state.FrozenPrices);
                WritePairs(writer, state.TeamPartition);
                writer.Write(state.Coalitions.Count);
                // Coalitions and relations are written in ordinal id order so the bytes, and with
                // them the checksum, do not depend on list order; after a round trip the lists
                // come back in this sorted order.
                foreach (var coalition in state.Coalitions.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
                {
                    WriteText(writer, coalition.CoalitionId);
                    // Member ids and original teams keep their list order because the two arrays
                    // are paired by index.
                    WriteInts(writer, coalition.MemberPlayerIds);
                    WriteInts(writer, coalition.OriginalTeams);
                    writer.Write(coalition.SendGoodsMargin);
                    writer.Write(coalition.Economy);
                    writer.Write(coalition.Military);
                    writer.Write(coalition.Target);
                    writer.Write(coalition.StartingAlly);
                    writer.Write(coalition.Allied);
                }
                writer.Write(state.Relations.Count);
                foreach (var relation in state.Relations.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
                {
                    WriteText(writer, relation.CoalitionId);
                    // Decimals are stored as their four GetBits integers, which keeps the scale.
                    WriteDecimal(writer, relation.Goodwill);
                    writer.Write(relation.LastGiftDay);
                    writer.Write(relation.LastProcessedDay);
                    writer.Write(relation.LastOfferAttemptDay);
                    writer.Write(relation.OfferAttemptCounter);
                    WriteDecimal(writer, relation.GiftValueSinceOfferAttempt);
                    writer.Write(relation.SpontaneousOfferBlockedUntilDay);
                    writer.Write(relation.RelationshipBlockedUntilDay);
                    writer.Write(relation.AllianceGraceUntilDay);
                    writer.Write(relation.Allied);
                    writer.Write(relation.StartingAlliance);
                    writer.Write(relation.PendingOffer);
                    writer.Write(relation.PendingOfferIssuedDay);
                    WriteDemand(writer, relation.Demand);
                }
                // Each pending operation is preceded by a presence flag.
                WritePendingTransfer(writer, state.PendingTransfer);
                WritePendingTeamTransition(writer, state.PendingTeamTransition);
                // Everything from here up to the checksum is absent from legacy payloads.
                writer.Write(OriginalTeamsMagic);
                WritePairs(writer, state.OriginalTeamPartition);
                // Flush puts every body byte into the stream before ToArray captures the range
                // that gets hashed.
                writer.Flush();
                var body = stream.ToArray();
                using (var sha = SHA256.Create())
                {
                    var checksum = sha.ComputeHash(body);
                    // The trailer is appended after the hashed snapshot, so the checksum covers
                    // the body but neither the tag nor itself.
                    writer.Write(ChecksumMagic);
                    writer.Write(checksum);
                }
                writer.Flush();
                // The cap is checked on the final bytes, trailer included; an oversized state
                // throws instead of returning a payload that Deserialize would refuse by length.
                if (stream.Length > MaximumPayloadBytes) throw new InvalidDataException("diplomacy save payload is oversized");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads either layout, chosen by prefix, and returns only a state that has passed
        /// Validate. Structural problems raise InvalidDataException. A payload that ends inside a
        /// number or string surfaces as the reader's EndOfStreamException, and malformed UTF-8 in a
        /// string throws because the decoder is created to throw on invalid bytes.
        /// </summary>
        internal static DiplomacySaveV1 Deserialize(byte[] payload, DiplomacyRules rules = null, bool allowV2SubmissionJournal = false)
        {
            // Checked before the size test so an inactive marker gets its own message instead of a
            // magic mismatch.
            if (IsInactive(payload)) throw new InvalidDataException("diplomacy save is explicitly inactive");
            // The lower bound is the 12-byte legacy prefix plus four bytes.
            if (payload == null || payload.Length < OriginalLegacyMagic.Length + 4 || payload.Length > MaximumPayloadBytes)
                throw new InvalidDataException("diplomacy save payload size is invalid");
            // Only the legacy prefix is tested here; anything without it must carry the current
            // prefix or fail the magic check below.
            var originalLegacy = IsOriginalLegacyPayload(payload);
            var expectedMagic = originalLegacy ? OriginalLegacyMagic : Magic;
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true), true))
            {
                // ReadBytes returns fewer bytes on a short payload, which also fails this
                // comparison.
                if (!reader.ReadBytes(expectedMagic.Length).SequenceEqual(expectedMagic)) throw new InvalidDataException("diplomacy save magic mismatch");
                // The read caps on pairs, 24 prices and 8 team entries, only bound allocation;
                // Validate applies the exact rules later.
                var state = new DiplomacySaveV1
                {
                    SchemaVersion = reader.ReadInt32(),
                    MapFingerprint = ReadText(reader),
                    RosterFingerprint = ReadText(reader),
                    LocalPlayerId = reader.ReadInt32(),
                    LastProcessedDay = reader.ReadInt32(),
                    FrozenPrices = ReadPairs(reader, 24),
                    TeamPartition = ReadPairs(reader, 8)
                };
                // Up to 8 records are read here, while Validate accepts at most 7 coalitions.
                var coalitions = ReadCount(reader, 8, "coalitions");
                for (var i = 0; i < coalitions; i++)
                {
                    state.Coalitions.Add(new CoalitionState
                    {
                        CoalitionId = ReadText(reader),
                        MemberPlayerIds = ReadInts(reader, 8),
                        OriginalTeams = ReadInts(reader, 8),
                        SendGoodsMargin = reader.ReadInt32(),
                        Economy = reader.ReadInt64(),
                        Military = reader.ReadInt64(),
                        Target = reader.ReadInt32(),
                        StartingAlly = ReadBoolean(reader),
                        Allied = ReadBoolean(reader)
                    });
                }
                var relations = ReadCount(reader, 8, "relations");
                for (var i = 0; i < relations; i++)
                {
                    state.Relations.Add(new RelationState
                    {
                        CoalitionId = ReadText(reader),
                        Goodwill = ReadDecimal(reader),
                        LastGiftDay = reader.ReadInt32(),
                        LastProcessedDay = reader.ReadInt32(),
                        LastOfferAttemptDay = reader.ReadInt32(),
                        OfferAttemptCounter = reader.ReadInt32(),
                        GiftValueSinceOfferAttempt = ReadDecimal(reader),
                        SpontaneousOfferBlockedUntilDay = reader.ReadInt32(),
                        RelationshipBlockedUntilDay = reader.ReadInt32(),
                        AllianceGraceUntilDay = reader.ReadInt32(),
                        Allied = ReadBoolean(reader),
                        StartingAlliance = ReadBoolean(reader),
                        PendingOffer = ReadBoolean(reader),
                        PendingOfferIssuedDay = reader.ReadInt32(),
                        Demand = ReadDemand(reader)
                    });
                }
                // Fields are read in exactly the order Serialize writes them, so any reordering on
                // one side must be mirrored on the other.
                state.PendingTransfer = ReadPendingTransfer(reader);
                state.PendingTeamTransition = ReadPendingTeamTransition(reader);
                if (originalLegacy)
                {
                    // Legacy payloads have no trailer, so the stream must end exactly here.
                    if (stream.Position != stream.Length) throw new InvalidDataException("original diplomacy V1 save has trailing data");
                    // Rebuilds OriginalTeamPartition before validation, because Validate requires
                    // it and legacy bytes do not contain it.
                    RestoreOriginalLegacyBaseline(state);
                    // Legacy states are validated without the V2 submission journal allowance.
                    Validate(state, rules);
                    return state;
                }
                if (!reader.ReadBytes(OriginalTeamsMagic.Length).SequenceEqual(OriginalTeamsMagic))
                    throw new InvalidDataException("diplomacy save original-team extension is missing");
                state.OriginalTeamPartition = ReadPairs(reader, 8);
                // The hashed body ends at the current position, just before the trailer tag.
                var bodyLength = stream.Position;
                var remaining = stream.Length - bodyLength;
                // Exactly the 4-byte tag plus the 32-byte hash must remain, so neither extra
                // trailing bytes nor a short trailer is accepted.
                if (remaining != ChecksumMagic.Length + ChecksumLength)
                    throw new InvalidDataException("diplomacy save checksum trailer is missing");
                var trailerMagic = reader.ReadBytes(ChecksumMagic.Length);
                var checksum = reader.ReadBytes(ChecksumLength);
                byte[] expected;
                // The hash is recomputed over the raw payload bytes, not over a re-serialization
                // of the state.
                using (var sha = SHA256.Create()) expected = sha.ComputeHash(payload, 0, checked((int)bodyLength));
                if (!trailerMagic.SequenceEqual(ChecksumMagic) || checksum.Length != ChecksumLength || !checksum.SequenceEqual(expected))
                    throw new InvalidDataException("diplomacy save checksum mismatch");
                // Cross-field rules are checked only once the checksum has matched.
                Validate(state, rules, allowV2SubmissionJournal);
                return state;
            }
        }

        /// <summary>
        /// True for any input that starts with the legacy prefix, whatever follows; null and
        /// shorter arrays return false.
        /// </summary>
        internal static bool IsOriginalLegacyPayload(byte[] payload)
        {
            return payload != null &&
                   payload.Length >= OriginalLegacyMagic.Length &&
                   payload.Take(OriginalLegacyMagic.Length).SequenceEqual(OriginalLegacyMagic);
        }

        /// <summary>
        /// Maps each coalition member to its original team from the index-paired arrays. The local
        /// player gets the team shared by the starting-ally coalitions, or 0 when there are none.
        /// Example: members {3, 5} with teams {2, 2} marked StartingAlly, plus member {4} with team
        /// {0}, give 3→2, 5→2, 4→0 and local→2.
        /// </summary>
        private static void RestoreOriginalLegacyBaseline(DiplomacySaveV1 state)
        {
            // Checked here because the local id is used as a dictionary key before Validate runs.
            if (state.LocalPlayerId < 1 || state.LocalPlayerId > 8)
                throw new InvalidDataException("original diplomacy V1 local player is invalid");
            var originalTeams = new Dictionary<int, int>();
            var startingTeam = 0;
            foreach (var coalition in state.Coalitions)
            {
                // A length mismatch would misalign the index-paired arrays read below.
                if (coalition.MemberPlayerIds.Length == 0 ||
                    coalition.MemberPlayerIds.Length != coalition.OriginalTeams.Length)
                    throw new InvalidDataException("original diplomacy V1 coalition baseline is invalid");
                for (var i = 0; i < coalition.MemberPlayerIds.Length; i++)
                {
                    var playerId = coalition.MemberPlayerIds[i];
                    // The local player must not be a coalition member, and no player may be in two
                    // coalitions.
                    if (playerId == state.LocalPlayerId || originalTeams.ContainsKey(playerId))
                        throw new InvalidDataException("original diplomacy V1 coalition roster overlaps");
                    originalTeams.Add(playerId, coalition.OriginalTeams[i]);
                }
                // Only starting-ally coalitions decide the local player's original team.
                if (!coalition.StartingAlly) continue;
                var team = coalition.OriginalTeams[0];
                // All starting-ally coalitions must share one team from 1 to 8, and each must be
                // uniform on that team.
                if (team < 1 || team > 8 || coalition.OriginalTeams.Any(value => value != team) ||
                    (startingTeam != 0 && startingTeam != team))
                    throw new InvalidDataException("original diplomacy V1 starting alliance is inconsistent");
                startingTeam = team;
            }
            // The local player cannot already be a key, because the loop rejects it as a member.
            originalTeams.Add(state.LocalPlayerId, startingTeam);
            state.OriginalTeamPartition = originalTeams;
        }

        /// <summary>
        /// Throws InvalidDataException on the first broken rule and returns nothing otherwise. The
        /// checks run in order: rules, header and sizes, prices and partitions, each coalition,
        /// roster completeness, each relation, agreement between relations and coalitions, then the
        /// current partition and the two pending operations. A null rules argument means a default
        /// DiplomacyRules.
        /// </summary>
        internal static void Validate(DiplomacySaveV1 state, DiplomacyRules rules = null, bool allowV2SubmissionJournal = false)
        {
            rules = rules ?? new DiplomacyRules();
            // A non-null string from rules.Validate is the reason the rules are rejected.
            var rulesError = rules.Validate();
            if (rulesError != null) throw new InvalidDataException("diplomacy save rules are invalid: " + rulesError);
            if (state == null || state.SchemaVersion != 1) throw new InvalidDataException("diplomacy save schema mismatch");
            ValidateText(state.MapFingerprint, "map fingerprint");
            ValidateText(state.RosterFingerprint, "roster fingerprint");
            // Player ids run from 1 to 8, at most 7 coalitions face the local player, and each
            // coalition must have exactly one relation.
            if (state.LocalPlayerId < 1 || state.LocalPlayerId > 8 || !DiplomacyLogicalClock.IsValidSavedDay(state.LastProcessedDay) || state.FrozenPrices == null || state.FrozenPrices.Count < 1 || state.FrozenPrices.Count > 24 || state.TeamPartition == null || state.TeamPartition.Count < 2 || state.TeamPartition.Count > 8 || state.OriginalTeamPartition == null || state.OriginalTeamPartition.Count < 2 || state.OriginalTeamPartition.Count > 8 || state.Coalitions == null || state.Coalitions.Count < 1 || state.Coalitions.Count > 7 || state.Relations == null || state.Relations.Count != state.Coalitions.Count)
                throw new InvalidDataException("diplomacy save top-level shape is invalid");
            // The original partition must cover exactly the players of the current one.
            if (!SendableGoods.SetEquals(state.FrozenPrices.Keys) || !state.TeamPartition.ContainsKey(state.LocalPlayerId) || !new HashSet<int>(state.OriginalTeamPartition.Keys).SetEquals(state.TeamPartition.Keys))
                throw new InvalidDataException("diplomacy save price or local-team roster is incomplete");
            foreach (var price in state.FrozenPrices)
            {
                if (price.Key < 1 || price.Key > 24 || price.Value < 1 || price.Value > 100000)
                    throw new InvalidDataException("diplomacy price is invalid");
            }
            foreach (var team in state.TeamPartition)
            {
                // Team 0 is allowed; the alliance checks below never treat 0 as a team shared with
                // anyone.
                if (team.Key < 1 || team.Key > 8 || team.Value < 0 || team.Value > 8)
                    throw new InvalidDataException("diplomacy team partition is invalid");
            }
            foreach (var team in state.OriginalTeamPartition)
            {
                if (team.Key < 1 || team.Key > 8 || team.Value < 0 || team.Value > 8)
                    throw new InvalidDataException("diplomacy original team partition is invalid");
            }
            // ids collects coalition ids for the later match against relation ids;
            // coalitionPlayers ensures that no player belongs to two coalitions.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var coalitionPlayers = new HashSet<int>();
            foreach (var coalition in state.Coalitions)
            {
                if (coalition == null) throw new InvalidDataException("diplomacy coalition is null");
                ValidateText(coalition.CoalitionId, "coalition id");
                // The stored Target must equal a fresh DiplomacyBalance.CalculateTarget from the
                // same economy, military, margin and rules, so a change to the rules or to any of
                // those inputs invalidates a saved target.
                if (!ids.Add(coalition.CoalitionId) || coalition.MemberPlayerIds == null || coalition.OriginalTeams == null ||
                    coalition.MemberPlayerIds.Length < 1 || coalition.MemberPlayerIds.Length > 7 ||
                    coalition.OriginalTeams.Length != coalition.MemberPlayerIds.Length ||
                    coalition.MemberPlayerIds.Distinct().Count() != coalition.MemberPlayerIds.Length ||
                    coalition.MemberPlayerIds.Any(value => value < 1 || value > 8) ||
                    coalition.OriginalTeams.Any(value => value < 0 || value > 8) ||
                    coalition.SendGoodsMargin < 0 || coalition.SendGoodsMargin > 100 || coalition.Economy < 0 || coalition.Military < 0 ||
                    coalition.Target < rules.TargetMinimum || coalition.Target > rules.TargetMaximum ||
                    coalition.Target != DiplomacyBalance.CalculateTarget(coalition.Economy, coalition.Military, coalition.SendGoodsMargin, rules))
                    throw new InvalidDataException("diplomacy coalition shape is invalid");
                foreach (var id in coalition.MemberPlayerIds)
                {
                    // Each member must be a known player who is not local and was not seen in an
                    // earlier coalition.
                    if (id == state.LocalPlayerId || !coalitionPlayers.Add(id) || !state.TeamPartition.ContainsKey(id))
                        throw new InvalidDataException("diplomacy coalition player partition is invalid");
                }
                for (var i = 0; i < coalition.MemberPlayerIds.Length; i++)
                {
                    // The indexer cannot miss: the original partition has the same keys as the
                    // current one, which contains every member.
                    if (state.OriginalTeamPartition[coalition.MemberPlayerIds[i]] != coalition.OriginalTeams[i])
                        throw new InvalidDataException("diplomacy coalition original teams differ from the saved baseline");
                }
                var originalLocalTeam = state.OriginalTeamPartition[state.LocalPlayerId];
                // A coalition is a starting ally exactly when the local player had a nonzero
                // original team and every member shared it. Example: local original team 2 with
                // member teams {2, 2} gives true, and {2, 0} gives false.
                var startingAlly = originalLocalTeam > 0 && coalition.OriginalTeams.All(team => team == originalLocalTeam);
                if (coalition.StartingAlly != startingAlly)
                    throw new InvalidDataException("diplomacy starting alliance differs from the saved original team baseline");
                // Runs last because it reads MemberPlayerIds and OriginalTeams, which are only
                // known to be well-formed at this point.
                ValidateCoalitionIdentity(coalition);
            }
            // Together with the checks above, this means the current partition holds only the
            // local player and coalition members. Example: coalitions of 2, 2 and 3 players need
            // exactly 8 partition entries.
            if (coalitionPlayers.Count + 1 != state.TeamPartition.Count)
                throw new InvalidDataException("diplomacy coalition roster is incomplete");
            var relationIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var relation in state.Relations)
            {
                if (relation == null) throw new InvalidDataException("diplomacy relation is null");
                ValidateText(relation.CoalitionId, "relation coalition id");
                // Day fields use -1 for none. Blocked-until days reach at most 365 days ahead, and
                // grace reaches at most StartingAllianceGraceDays ahead. A pending offer excludes
                // an alliance and a demand and must match the last offer attempt day; without a
                // pending offer the issued day must be -1. A demand is an ultimatum exactly when
                // the relation is allied.
                if (!relationIds.Add(relation.CoalitionId) || relation.Goodwill < 0 || relation.GiftValueSinceOfferAttempt < 0 || relation.OfferAttemptCounter < 0 ||
                    relation.LastGiftDay < -1 || relation.LastProcessedDay < -1 || relation.LastOfferAttemptDay < -1 ||
                    relation.LastProcessedDay != state.LastProcessedDay ||
                    relation.LastGiftDay > state.LastProcessedDay || relation.LastOfferAttemptDay > state.LastProcessedDay ||
                    relation.SpontaneousOfferBlockedUntilDay < 0 || relation.RelationshipBlockedUntilDay < 0 || relation.AllianceGraceUntilDay < 0 ||
                    relation.SpontaneousOfferBlockedUntilDay > state.LastProcessedDay + 365 ||
                    relation.RelationshipBlockedUntilDay > state.LastProcessedDay + 365 ||
                    relation.AllianceGraceUntilDay > state.LastProcessedDay + rules.StartingAllianceGraceDays ||
                    (relation.StartingAlliance && !relation.Allied) ||
                    (relation.PendingOffer && (relation.Allied || relation.Demand != null || relation.OfferAttemptCounter < 1 || relation.PendingOfferIssuedDay < 0 || relation.PendingOfferIssuedDay > state.LastProcessedDay || relation.LastOfferAttemptDay != relation.PendingOfferIssuedDay)) ||
                    (!relation.PendingOffer && relation.PendingOfferIssuedDay != -1) ||
                    (relation.Demand != null && relation.Demand.IsUltimatum != relation.Allied))
                    throw new InvalidDataException("diplomacy relation shape is invalid");
                // The two flags relax the demand checks only for the coalition named by a matching
                // pending transition: a complete demand for FormAlliance, and an expired one for
                // AiBreak.
                ValidateDemand(
                    relation.Demand,
                    state.LastProcessedDay,
                    state.FrozenPrices,
                    rules,
                    state.PendingTeamTransition != null &&
                        state.PendingTeamTransition.Kind == DiplomacyTeamTransitionKind.FormAlliance &&
                        string.Equals(state.PendingTeamTransition.CoalitionId, relation.CoalitionId, StringComparison.Ordinal),
                    state.PendingTeamTransition != null &&
                        state.PendingTeamTransition.Kind == DiplomacyTeamTransitionKind.AiBreak &&
                        string.Equals(state.PendingTeamTransition.CoalitionId, relation.CoalitionId, StringComparison.Ordinal));
            }
            // Equal counts and unique ids on both sides make this a one-to-one match.
            if (!ids.SetEquals(relationIds)) throw new InvalidDataException("diplomacy relation roster mismatch");
            // Ids are unique by now, so ToDictionary cannot meet a duplicate key.
            var coalitionsById = state.Coalitions.ToDictionary(coalition => coalition.CoalitionId, StringComparer.Ordinal);
            foreach (var relation in state.Relations)
            {
                var coalition = coalitionsById[relation.CoalitionId];
                if (coalition.Allied != relation.Allied || (relation.StartingAlliance && !coalition.StartingAlly))
                    throw new InvalidDataException("diplomacy coalition relation state is inconsistent");
            }
            // The V1 layout has no field for this, so a state carrying one is refused instead of
            // having it dropped without notice.
            if (state.PendingPackage != null)
                throw new InvalidDataException("V1 cannot represent a package recovery journal");
            // At most one of a transfer or a team transition may be in flight.
            if (state.PendingTransfer != null && state.PendingTeamTransition != null)
                throw new InvalidDataException("diplomacy save cannot contain concurrent native operations");
            // These three run last because they rely on coalitionsById and on the roster checks
            // above.
            ValidateCurrentTeamPartition(state, coalitionsById);
            ValidatePendingTransfer(state, coalitionsById);
            ValidatePendingTeamTransition(state, coalitionsById, allowV2SubmissionJournal);
        }

        /// <summary>
        /// Checks that the current native teams agree with the relations. Each coalition must sit
        /// on one team and share the local player's nonzero team exactly when allied, and
        /// non-allied coalitions on nonzero teams each need their own team. Example: with the local
        /// player on team 1, an ally on 1 and hostiles on 2 and 3 pass, but two hostiles both on 2
        /// fail. Any number of hostiles may sit on team 0.
        /// </summary>
        private static void ValidateCurrentTeamPartition(DiplomacySaveV1 state, IReadOnlyDictionary<string, CoalitionState> coalitionsById)
        {
            var localTeam = state.TeamPartition[state.LocalPlayerId];
            var hostileNativeTeams = new HashSet<int>();
            foreach (var relation in state.Relations)
            {
                var coalition = coalitionsById[relation.CoalitionId];
                // The indexer cannot miss, because Validate has tied every member to a partition
                // entry.
                var correspondingTeams = coalition.MemberPlayerIds.Select(player => state.TeamPartition[player]).ToArray();
                if (correspondingTeams.Distinct().Count() != 1) throw new InvalidDataException("saved team partition splits an original coalition");
                var hasAllianceTeam = localTeam > 0 && correspondingTeams[0] > 0 && correspondingTeams[0] == localTeam;
                if (hasAllianceTeam != relation.Allied)
                    throw new InvalidDataException("saved native teams contradict diplomacy relations");
                if (!relation.Allied && correspondingTeams[0] > 0 && !hostileNativeTeams.Add(correspondingTeams[0]))
                    throw new InvalidDataException("saved native teams merge hostile coalitions");
            }
        }

        /// <summary>
        /// Writes a presence flag, then the fields. An empty coalition id is stored as "-" and an
        /// empty reason as "unspecified", because WriteText rejects empty text.
        /// </summary>
        private static void WritePendingTeamTransition(BinaryWriter writer, DiplomacyPendingTeamTransition transition)
        {
            writer.Write(transition != null);
            if (transition == null) return;
            writer.Write((int)transition.Kind);
            WriteText(writer, string.IsNullOrEmpty(transition.CoalitionId) ? "-" : transition.CoalitionId);
            writer.Write(transition.GameDay);
            WriteText(writer, string.IsNullOrEmpty(transition.Reason) ? "unspecified" : transition.Reason);
            WritePairs(writer, transition.ExpectedPartition);
            WritePairs(writer, transition.TargetPartition);
        }

        private static DiplomacyPendingTeamTransition ReadPendingTeamTransition(BinaryReader reader)
        {
            // Kind is cast without a range check here; Validate rejects undefined values with
            // Enum.IsDefined.
            if (!ReadBoolean(reader)) return null;
            var kind = (DiplomacyTeamTransitionKind)reader.ReadInt32();
            var coalitionId = ReadText(reader);
            var day = reader.ReadInt32();
            var reason = ReadText(reader);
            var expected = ReadPairs(reader, 8);
            var target = ReadPairs(reader, 8);
            // Turns the "-" placeholder back into a null coalition id, while an "unspecified"
            // reason is kept as read.
            return new DiplomacyPendingTeamTransition
            {
                Kind = kind,
                CoalitionId = coalitionId == "-" ? null : coalitionId,
                GameDay = day,
                Reason = reason,
                ExpectedPartition = expected,
                TargetPartition = target
            };
        }

        /// <summary>
        /// Checks a pending transition against the state it must start from and the relation it
        /// changes, then passes it to ValidatePendingTransitionTarget.
        /// </summary>
        private static void ValidatePendingTeamTransition(
            DiplomacySaveV1 state,
            IReadOnlyDictionary<string, CoalitionState> coalitionsById,
            bool allowV2SubmissionJournal)
        {
            var transition = state.PendingTeamTransition;
            if (transition == null) return;
            // The day must equal the last processed day. Sorted by key, the expected partition
            // must match the current one pair for pair, since KeyValuePair equality compares both
            // key and team. Target teams must run from 1 to 8, so every player ends up on a real
            // team.
            if (!Enum.IsDefined(typeof(DiplomacyTeamTransitionKind), transition.Kind) ||
                transition.GameDay < 0 || transition.GameDay != state.LastProcessedDay ||
                transition.ExpectedPartition == null || transition.TargetPartition == null ||
                !new HashSet<int>(transition.ExpectedPartition.Keys).SetEquals(state.TeamPartition.Keys) ||
                !new HashSet<int>(transition.TargetPartition.Keys).SetEquals(state.TeamPartition.Keys) ||
                transition.ExpectedPartition.Any(entry => entry.Value < 0 || entry.Value > 8) ||
                transition.TargetPartition.Any(entry => entry.Value < 1 || entry.Value > 8) ||
                !transition.ExpectedPartition.OrderBy(entry => entry.Key).SequenceEqual(state.TeamPartition.OrderBy(entry => entry.Key)))
                throw new InvalidDataException("diplomacy pending team transition is invalid");
            ValidateText(transition.Reason, "pending transition reason");
            // A break-all names no coalition and needs at least one alliance; every other kind
            // must name a known coalition.
            if (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakAll)
            {
                if (!string.IsNullOrEmpty(transition.CoalitionId)) throw new InvalidDataException("player break transition has a coalition");
                if (!state.Relations.Any(relation => relation.Allied))
                    throw new InvalidDataException("player break transition has no alliance to end");
            }
            else if (string.IsNullOrEmpty(transition.CoalitionId) || !coalitionsById.ContainsKey(transition.CoalitionId))
                throw new InvalidDataException("diplomacy pending transition coalition is invalid");
            if (transition.Kind != DiplomacyTeamTransitionKind.PlayerBreakAll)
            {
                // Single cannot fail, because relation ids were matched one-to-one with coalition
                // ids.
                var relation = state.Relations.Single(value => string.Equals(value.CoalitionId, transition.CoalitionId, StringComparison.Ordinal));
                // FormAlliance needs a relation that is not yet allied; both single-coalition
                // break kinds need an allied one.
                if ((transition.Kind == DiplomacyTeamTransitionKind.FormAlliance && relation.Allied) ||
                    (transition.Kind == DiplomacyTeamTransitionKind.AiBreak && !relation.Allied) ||
                    (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakOne && !relation.Allied))
                    throw new InvalidDataException("diplomacy pending transition relation is inconsistent");
                var coalition = coalitionsById[transition.CoalitionId];
                // A "submission_offer" transition is accepted only when the V2 journal is allowed
                // and the relation either has no V2 data or DiplomacyV2Submission.CanCommitOffer
                // accepts it.
                var v2OfferCanRecover = allowV2SubmissionJournal &&
                    transition.Reason == "submission_offer" &&
                    (relation.V2 == null || DiplomacyV2Submission.CanCommitOffer(relation));
                if (transition.Reason == "submission_offer" && !v2OfferCanRecover)
                    throw new InvalidDataException("submission journal requires its V2 envelope");
                if (transition.Kind == DiplomacyTeamTransitionKind.FormAlliance)
                {
                    // This checks that some other coalition stays non-allied. An alliance that
                    // would leave no hostile coalition is rejected.
                    var hostileCoalitionRemains = state.Relations.Any(candidate => !candidate.Allied && !string.Equals(candidate.CoalitionId, transition.CoalitionId, StringComparison.Ordinal));
                    // Any one of a pending offer, goodwill at or above the target, or a completed
                    // demand that is not an ultimatum allows the alliance; a recoverable V2 offer
                    // is the alternative.
                    var decisionAuthorized = relation.PendingOffer || relation.Goodwill >= coalition.Target ||
                        (relation.Demand != null && !relation.Demand.IsUltimatum && relation.Demand.Complete);
                    if (!hostileCoalitionRemains || !(decisionAuthorized || v2OfferCanRecover))
                        throw new InvalidDataException("pending alliance transition is not authorized");
                }
                // Unless the reason is one of the two listed, an AI break needs an uncompleted
                // ultimatum whose expiry day has been reached. Example: an ultimatum expiring on
                // day 40 allows a break on day 40 but not on day 39.
                if (transition.Kind == DiplomacyTeamTransitionKind.AiBreak &&
                    transition.Reason != "tribute_default" && transition.Reason != "vassal_rebellion" &&
                    (relation.Demand == null || !relation.Demand.IsUltimatum || relation.Demand.Complete || transition.GameDay < relation.Demand.ExpiresDay))
                    throw new InvalidDataException("pending AI break has no expired ultimatum");
            }
            ValidatePendingTransitionTarget(state, transition);
        }

        /// <summary>
        /// Applies the transition to each coalition's allied flag and checks the target partition
        /// against the result, in the same way ValidateCurrentTeamPartition checks the current one.
        /// Target teams are all 1 to 8, so every hostile coalition needs its own team. Example:
        /// PlayerBreakAll with three coalitions needs four distinct teams, one for the local player
        /// and one for each coalition.
        /// </summary>
        private static void ValidatePendingTransitionTarget(DiplomacySaveV1 state, DiplomacyPendingTeamTransition transition)
        {
            var localTarget = transition.TargetPartition[state.LocalPlayerId];
            var relationsById = state.Relations.ToDictionary(relation => relation.CoalitionId, StringComparer.Ordinal);
            var hostileNativeTeams = new HashSet<int>();
            foreach (var coalition in state.Coalitions)
            {
                var teams = coalition.MemberPlayerIds.Select(player => transition.TargetPartition[player]).ToArray();
                if (teams.Distinct().Count() != 1) throw new InvalidDataException("pending transition splits an original coalition");
                var allied = relationsById[coalition.CoalitionId].Allied;
                // Only the named coalition becomes allied; the other flags stay as saved.
                if (transition.Kind == DiplomacyTeamTransitionKind.FormAlliance && string.Equals(transition.CoalitionId, coalition.CoalitionId, StringComparison.Ordinal)) allied = true;
                // A break-all clears every alliance, while the single-coalition breaks clear only
                // the named one.
                if (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakAll ||
                    (transition.Kind == DiplomacyTeamTransitionKind.AiBreak && string.Equals(transition.CoalitionId, coalition.CoalitionId, StringComparison.Ordinal)) ||
                    (transition.Kind == DiplomacyTeamTransitionKind.PlayerBreakOne && string.Equals(transition.CoalitionId, coalition.CoalitionId, StringComparison.Ordinal)))
                    allied = false;
                if ((teams[0] == localTarget) != allied)
                    throw new InvalidDataException("pending transition target contradicts relation state");
                if (!allied && !hostileNativeTeams.Add(teams[0])) throw new InvalidDataException("pending transition merges hostile coalitions");
            }
        }

        /// <summary>
        /// Writes a presence flag and six fields in the order ReadPendingTransfer reads them.
        /// </summary>
        private static void WritePendingTransfer(BinaryWriter writer, DiplomacyPendingTransfer transfer)
        {
            writer.Write(transfer != null);
            if (transfer == null) return;
            writer.Write(transfer.TargetPlayer);
            writer.Write(transfer.GoodId);
            writer.Write(transfer.Amount);
            writer.Write(transfer.SenderBefore);
            writer.Write(transfer.RecipientBefore);
            writer.Write(transfer.AlliedNativeTransfer);
        }

        private static DiplomacyPendingTransfer ReadPendingTransfer(BinaryReader reader)
        {
            if (!ReadBoolean(reader)) return null;
            return new DiplomacyPendingTransfer
            {
                TargetPlayer = reader.ReadInt32(),
                GoodId = reader.ReadInt32(),
                Amount = reader.ReadInt32(),
                SenderBefore = reader.ReadInt32(),
                RecipientBefore = reader.ReadInt32(),
                AlliedNativeTransfer = ReadBoolean(reader)
            };
        }

        /// <summary>
        /// Requires a pending gift to name a non-local target inside a coalition, a sendable good,
        /// and an amount from 1 to 1,000,000 that the sender held. Its allied-native flag must
        /// match the target's relation.
        /// </summary>
        private static void ValidatePendingTransfer(DiplomacySaveV1 state, IReadOnlyDictionary<string, CoalitionState> coalitionsById)
        {
            var transfer = state.PendingTransfer;
            if (transfer == null) return;
            // Only the fields in WritePendingTransfer are stored. A transfer that needs
            // RollbackPending, Progress, a Purpose other than Gift, or a sender other than the
            // local player is rejected instead of being saved partially. RecipientBefore plus
            // Amount must fit in an int.
            if (transfer.TargetPlayer < 1 || transfer.RollbackPending || transfer.Progress != null || transfer.Purpose != DiplomacyTransferPurpose.Gift ||
                transfer.SenderPlayer < 0 || (transfer.SenderPlayer > 0 && transfer.SenderPlayer != state.LocalPlayerId) ||
                transfer.TargetPlayer > 8 || transfer.TargetPlayer == state.LocalPlayerId || !SendableGoods.Contains(transfer.GoodId) ||
                transfer.Amount < 1 || transfer.Amount > 1000000 || transfer.SenderBefore < transfer.Amount ||
                transfer.RecipientBefore < 0 || transfer.RecipientBefore > int.MaxValue - transfer.Amount)
                throw new InvalidDataException("diplomacy pending transfer is invalid");
            // After Validate's roster checks each player is in at most one coalition, so
            // SingleOrDefault finds either none or one.
            var targetCoalition = coalitionsById.Values.SingleOrDefault(coalition => coalition.MemberPlayerIds.Contains(transfer.TargetPlayer));
            if (targetCoalition == null) throw new InvalidDataException("diplomacy pending transfer target is not in the roster");
            var relation = state.Relations.Single(value => string.Equals(value.CoalitionId, targetCoalition.CoalitionId, StringComparison.Ordinal));
            if (transfer.AlliedNativeTransfer != relation.Allied)
                throw new InvalidDataException("diplomacy pending transfer relation is inconsistent");
        }

        /// <summary>
        /// Writes a presence flag, the two days, the ultimatum flag, the item count and each item
        /// in array order.
        /// </summary>
        private static void WriteDemand(BinaryWriter writer, GoodsDemand demand)
        {
            writer.Write(demand != null);
            if (demand == null) return;
            writer.Write(demand.IssuedDay);
            writer.Write(demand.ExpiresDay);
            writer.Write(demand.IsUltimatum);
            // Validate has already required Items to hold 1 to 3 entries.
            writer.Write(demand.Items.Length);
            foreach (var item in demand.Items)
            {
                writer.Write(item.GoodId);
                writer.Write(item.UnitValue);
                writer.Write(item.RequiredAmount);
                writer.Write(item.DeliveredAmount);
            }
        }

        private static GoodsDemand ReadDemand(BinaryReader reader)
        {
            if (!ReadBoolean(reader)) return null;
            var demand = new GoodsDemand { IssuedDay = reader.ReadInt32(), ExpiresDay = reader.ReadInt32(), IsUltimatum = ReadBoolean(reader) };
            // The count is capped at 3 and zero is refused, matching the 1 to 3 items Validate
            // requires.
            var count = ReadCount(reader, 3, "demand items");
            if (count < 1) throw new InvalidDataException("diplomacy demand is empty");
            demand.Items = new DemandItem[count];
            for (var i = 0; i < count; i++)
            {
                demand.Items[i] = new DemandItem
                {
                    GoodId = reader.ReadInt32(),
                    UnitValue = reader.ReadInt32(),
                    RequiredAmount = reader.ReadInt32(),
                    DeliveredAmount = reader.ReadInt32()
                };
            }
            return demand;
        }

        /// <summary>
        /// Rejects a demand that is malformed, or already expired or complete, unless the matching
        /// flag allows it. Example: a demand issued on day 10 and expiring on day 40 counts as
        /// expired when the last processed day is 40, and fails unless allowExpiredForPendingBreak
        /// is set.
        /// </summary>
        private static void ValidateDemand(GoodsDemand demand, int lastProcessedDay, IReadOnlyDictionary<int, int> frozenPrices, DiplomacyRules rules, bool allowCompleteForPendingAlliance, bool allowExpiredForPendingBreak)
        {
            if (demand == null) return;
            // Expiry must fall 1 to 365 days after issue, and each item's unit value must equal
            // the frozen price of its good.
            if (demand.IssuedDay < 0 || demand.IssuedDay > lastProcessedDay ||
                (lastProcessedDay >= demand.ExpiresDay && !allowExpiredForPendingBreak) ||
                demand.ExpiresDay <= demand.IssuedDay || demand.ExpiresDay > demand.IssuedDay + 365 || demand.Items == null ||
                demand.Items.Length < 1 || demand.Items.Length > 3 ||
                demand.Items.Any(item =>
                    item == null || !SendableGoods.Contains(item.GoodId) || item.UnitValue < 1 ||
                    !frozenPrices.ContainsKey(item.GoodId) || frozenPrices[item.GoodId] != item.UnitValue ||
                    item.RequiredAmount < 1 || item.RequiredAmount > rules.TargetMaximum ||
                    item.DeliveredAmount < 0 || item.DeliveredAmount > item.RequiredAmount) ||
                demand.Items.Select(item => item.GoodId).Distinct().Count() != demand.Items.Length ||
                (demand.Complete && !allowCompleteForPendingAlliance))
                throw new InvalidDataException("diplomacy demand shape is invalid");
        }

        /// <summary>
        /// Accepts two id forms. "team:N" needs N from 1 to 8 with every original team equal to N;
        /// "player:N" needs a single member N whose original team is 0. Example: "team:3" with
        /// original teams {3, 3} passes, and with {3, 0} it fails.
        /// </summary>
        private static void ValidateCoalitionIdentity(CoalitionState coalition)
        {
            int parsed;
            if (coalition.CoalitionId.StartsWith("team:", StringComparison.Ordinal) &&
                int.TryParse(coalition.CoalitionId.Substring("team:".Length), out parsed) &&
                parsed >= 1 && parsed <= 8 && coalition.OriginalTeams.All(team => team == parsed))
                return;
            if (coalition.CoalitionId.StartsWith("player:", StringComparison.Ordinal) &&
                int.TryParse(coalition.CoalitionId.Substring("player:".Length), out parsed) &&
                coalition.MemberPlayerIds.Length == 1 && coalition.MemberPlayerIds[0] == parsed &&
                coalition.OriginalTeams[0] == 0)
                return;
            throw new InvalidDataException("diplomacy coalition identity is inconsistent");
        }

        /// <summary>
        /// Writes the count, then the pairs by ascending key so the output does not depend on
        /// dictionary order.
        /// </summary>
        private static void WritePairs(BinaryWriter writer, IReadOnlyDictionary<int, int> values)
        {
            writer.Write(values.Count);
            foreach (var item in values.OrderBy(item => item.Key)) { writer.Write(item.Key); writer.Write(item.Value); }
        }

        /// <summary>
        /// Reads up to maximum pairs and rejects a repeated key, which Serialize never writes.
        /// </summary>
        private static Dictionary<int, int> ReadPairs(BinaryReader reader, int maximum)
        {
            var count = ReadCount(reader, maximum, "integer pairs");
            var result = new Dictionary<int, int>();
            for (var i = 0; i < count; i++)
            {
                var key = reader.ReadInt32();
                var value = reader.ReadInt32();
                if (result.ContainsKey(key)) throw new InvalidDataException("diplomacy save repeats a key");
                result.Add(key, value);
            }
            return result;
        }

        /// <summary>
        /// Order is kept because callers pair these arrays by index.
        /// </summary>
        private static void WriteInts(BinaryWriter writer, int[] values)
        {
            writer.Write(values.Length);
            foreach (var value in values) writer.Write(value);
        }

        /// <summary>
        /// The count is capped before the array is allocated.
        /// </summary>
        private static int[] ReadInts(BinaryReader reader, int maximum)
        {
            var count = ReadCount(reader, maximum, "integer array");
            var result = new int[count];
            for (var i = 0; i < count; i++) result[i] = reader.ReadInt32();
            return result;
        }

        /// <summary>
        /// GetBits yields four ints: the 96-bit integer in three parts and a flags word holding
        /// sign and scale.
        /// </summary>
        private static void WriteDecimal(BinaryWriter writer, decimal value)
        {
            foreach (var bits in decimal.GetBits(value)) writer.Write(bits);
        }

        /// <summary>
        /// Only 0 and 1 are accepted, which is what BinaryWriter writes for a bool, so each state
        /// has a single byte encoding.
        /// </summary>
        private static bool ReadBoolean(BinaryReader reader)
        {
            var value = reader.ReadByte();
            if (value > 1) throw new InvalidDataException("diplomacy save boolean is not canonical");
            return value == 1;
        }

        /// <summary>
        /// The decimal constructor throws an ArgumentException when the flags word is invalid.
        /// </summary>
        private static decimal ReadDecimal(BinaryReader reader)
        {
            return new decimal(new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
        }

        /// <summary>
        /// Writes length-prefixed UTF-8 through BinaryWriter after applying the same text rules the
        /// reader enforces.
        /// </summary>
        private static void WriteText(BinaryWriter writer, string value)
        {
            ValidateText(value, "text");
            writer.Write(value);
        }

        /// <summary>
        /// Applies the same rules on read, so a payload cannot bring in text that Serialize would
        /// refuse.
        /// </summary>
        private static string ReadText(BinaryReader reader)
        {
            var value = reader.ReadString();
            ValidateText(value, "text");
            return value;
        }

        /// <summary>
        /// Text must be 1 to 128 UTF-16 characters long, with no control characters and no '|'.
        /// </summary>
        private static void ValidateText(string value, string label)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 128 || value.Any(character => char.IsControl(character) || character == '|'))
                throw new InvalidDataException(label + " is not canonical");
        }

        /// <summary>
        /// Rejecting negative counts and counts above maximum keeps a corrupt count from driving a
        /// large allocation or a long loop.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int maximum, string label)
        {
            var count = reader.ReadInt32();
            if (count < 0 || count > maximum) throw new InvalidDataException(label + " count is invalid");
            return count;
        }
    }
}
