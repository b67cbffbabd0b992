/*
 * Saves and restores the V2 diplomacy state as one binary envelope. The envelope holds the base
 * payload produced by DiplomacySaveCodec, followed by the V2-only data: the native day anchor, the
 * transfer and package journals, one advanced block per relation, and a SHA-256 trailer. Serialize
 * validates first, writes the base envelope, then the body in ordinal coalition order, and appends
 * the digest last. Deserialize checks size and trailer before parsing, reads each field only when
 * the payload's schema version carries it, upgrades older schemas, and checks the digest again. It
 * then validates, normalizes completed demands, and validates once more. Migration from V1
 * payloads, choice between the primary and a V1 fallback at load, and a V1-compatible projection
 * that rejects state V1 cannot hold complete the save and load paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// All members are static, and the only shared state is the two readonly magic arrays. Each
    /// call builds its own streams and its own SHA256 instance, so calls do not depend on one
    /// another's order.
    /// </summary>
    internal static class DiplomacySaveV2Codec
    {
        /// <summary>
        /// Every new field needs its own numbered branch in ReadAdvanced, appended after the last
        /// one.
        /// </summary>
        internal const int SchemaVersion = 12;
        /// <summary>
        /// Deserialize rejects any schema below this value or above SchemaVersion. A schema-2
        /// payload is read through ReadAdvanced's early return and then filled in by
        /// UpgradeSchema2State.
        /// </summary>
        private const int MinimumSupportedSchemaVersion = 2;
        /// <summary>
        /// The size in bytes of a SHA-256 digest. Together with ChecksumMagic it makes the fixed
        /// 36-byte trailer that ends every payload.
        /// </summary>
        private const int ChecksumLength = 32;
        /// <summary>
        /// Upper bound on the embedded base envelope's length prefix. Deserialize also requires the
        /// prefix to fit in the bytes that are left, so a corrupt length cannot make the reader
        /// allocate or read past the payload.
        /// </summary>
        private const int MaximumBasePayloadBytes = 65536;
        /// <summary>
        /// Applied to the whole payload including the trailer, once in Serialize after the digest
        /// is appended and once in Deserialize before any parsing, so both sides enforce the same
        /// ceiling.
        /// </summary>
        private const int MaximumPayloadBytes = 131072;
        /// <summary>
        /// Coalition ids in the body must be 1 to 256 UTF-8 bytes. WriteText and ReadText both
        /// enforce this, so an id that cannot be written also cannot be read.
        /// </summary>
        private const int MaximumTextBytes = 256;
        /// <summary>
        /// This one limit serves three counts: the gift-memory list read per relation, the line
        /// count of a pending package in ReadPackage, and the line count checked in
        /// ValidatePackage.
        /// </summary>
        private const int MaximumGiftMemories = 21;
        /// <summary>
        /// Leading signature written first by Serialize and compared byte for byte before anything
        /// else is parsed. The trailing NUL is part of the compared bytes.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SEDE-DIP-V2\0");
        /// <summary>
        /// Tag written just before the digest. Deserialize requires it at the fixed trailer offset,
        /// so a payload cut short or padded fails before the body is parsed.
        /// </summary>
        private static readonly byte[] ChecksumMagic = Encoding.ASCII.GetBytes("SHA2");

        /// <summary>
        /// The inactive marker format belongs to the V1 codec. V1 and V2 slots can therefore hold
        /// the same marker, and Deserialize and SelectPrimaryOrLegacyLoadPayload both test for it
        /// first.
        /// </summary>
        internal static byte[] SerializeInactive(string reason)
        {
            return DiplomacySaveCodec.SerializeInactive(reason);
        }

        internal static bool IsInactive(byte[] payload)
        {
            return DiplomacySaveCodec.IsInactive(payload);
        }

        /// <summary>
        /// Copies only the fields the base envelope carries. PendingTransfer, PendingPackage and
        /// NativeDayAnchor are left out because the V2 body writes them itself. Deserialize depends
        /// on this: from schema 7 it rejects a base envelope that holds a transfer. Coalitions,
        /// Relations and the partitions are the same references as in the source, not copies.
        /// </summary>
        private static DiplomacySaveV1 BaseEnvelopeSeed(DiplomacySaveV1 source)
        {
            return new DiplomacySaveV1
            {
                SchemaVersion = source.SchemaVersion,
                MapFingerprint = source.MapFingerprint,
                RosterFingerprint = source.RosterFingerprint,
                LocalPlayerId = source.LocalPlayerId,
                LastProcessedDay = source.LastProcessedDay,
                FrozenPrices = source.FrozenPrices,
                Coalitions = source.Coalitions,
                Relations = source.Relations,
                TeamPartition = source.TeamPartition,
                OriginalTeamPartition = source.OriginalTeamPartition,
                PendingTeamTransition = source.PendingTeamTransition
            };
        }

        /// <summary>
        /// Writes a presence flag and then the fields in a fixed order that ReadModernTransfer
        /// mirrors. Any field added here must be read at the same position and gated on a new
        /// schema version there.
        /// </summary>
        private static void WriteModernTransfer(BinaryWriter writer, DiplomacyPendingTransfer transfer)
        {
            // A null transfer takes exactly one false byte, so the reader can tell "no journal"
            // apart from a journal whose fields are all zero.
            writer.Write(transfer != null);
            if (transfer == null)
            {
                return;
            }
            writer.Write(transfer.SenderPlayer);
            writer.Write(transfer.TargetPlayer);
            writer.Write(transfer.GoodId);
            writer.Write(transfer.Amount);
            writer.Write(transfer.SenderBefore);
            writer.Write(transfer.RecipientBefore);
            writer.Write(transfer.AlliedNativeTransfer);
            // The purpose is stored as its underlying int. ValidateModernTransfer later rejects
            // values that are not defined in the enum.
            writer.Write((int)transfer.Purpose);
            writer.Write(transfer.DirectAtomicTransfer);
            writer.Write(transfer.GameDay);
            writer.Write(transfer.RollbackPending);
            WriteProgress(writer, transfer.Progress);
        }

        /// <summary>
        /// Reads a transfer in write order. For schemas below 8 the rollback flag and progress
        /// checkpoint are absent, and they keep the values the object is constructed with.
        /// </summary>
        private static DiplomacyPendingTransfer ReadModernTransfer(BinaryReader reader, int schemaVersion)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            // C# runs object initializers in textual order, so the ReadInt32 and ReadBoolean calls
            // consume bytes in exactly the order WriteModernTransfer wrote them. Reordering these
            // assignments would shift every field that follows.
            DiplomacyPendingTransfer transfer = new DiplomacyPendingTransfer
            {
                SenderPlayer = reader.ReadInt32(),
                TargetPlayer = reader.ReadInt32(),
                GoodId = reader.ReadInt32(),
                Amount = reader.ReadInt32(),
                SenderBefore = reader.ReadInt32(),
                RecipientBefore = reader.ReadInt32(),
                AlliedNativeTransfer = reader.ReadBoolean(),
                Purpose = (DiplomacyTransferPurpose)reader.ReadInt32(),
                DirectAtomicTransfer = reader.ReadBoolean(),
                GameDay = reader.ReadInt32()
            };
            // Schema 8 added these two fields to the end of the record. A schema-7 transfer ends
            // after GameDay, and the next byte belongs to whatever follows in the stream.
            if (schemaVersion >= 8)
            {
                transfer.RollbackPending = reader.ReadBoolean();
                transfer.Progress = ReadProgress(reader);
            }
            return transfer;
        }

        /// <summary>
        /// Writes a nullable checkpoint as a presence flag, then four touched/observed booleans,
        /// then two after-balances. ReadProgress reads the same six values in the same order.
        /// </summary>
        private static void WriteProgress(BinaryWriter writer, DiplomacyTransferProgress p)
        {
            writer.Write(p != null);
            if (p == null)
            {
                return;
            }
            writer.Write(p.SenderTouched); writer.Write(p.RecipientTouched);
            writer.Write(p.SenderObserved); writer.Write(p.RecipientObserved);
            writer.Write(p.SenderAfter); writer.Write(p.RecipientAfter);
        }

        /// <summary>
        /// Returns null when the flag is false. Otherwise it reads the four booleans and two ints
        /// in the order WriteProgress wrote them. Whether the values are consistent is left to
        /// ValidateProgress.
        /// </summary>
        private static DiplomacyTransferProgress ReadProgress(BinaryReader reader)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            return new DiplomacyTransferProgress
            {
                SenderTouched = reader.ReadBoolean(), RecipientTouched = reader.ReadBoolean(),
                SenderObserved = reader.ReadBoolean(), RecipientObserved = reader.ReadBoolean(),
                SenderAfter = reader.ReadInt32(), RecipientAfter = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Writes a presence flag, the header, the line count and then each line through
        /// WriteModernTransfer. Each line therefore carries its own presence flag and its progress
        /// block.
        /// </summary>
        private static void WritePackage(BinaryWriter writer, DiplomacyPendingPackage p)
        {
            writer.Write(p != null);
            if (p == null)
            {
                return;
            }
            writer.Write(p.SenderPlayer); writer.Write(p.TargetPlayer); writer.Write(p.GameDay);
            writer.Write(p.RollbackPending); writer.Write(p.Lines.Count);
            foreach (DiplomacyPendingTransfer line in p.Lines)
            {
                WriteModernTransfer(writer, line);
            }
        }

        /// <summary>
        /// Only Deserialize calls this, and only for schema 8 and above. Every line is therefore
        /// read with its rollback flag and progress fields.
        /// </summary>
        private static DiplomacyPendingPackage ReadPackage(BinaryReader reader, int schemaVersion)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            DiplomacyPendingPackage p = new DiplomacyPendingPackage
            {
                SenderPlayer = reader.ReadInt32(), TargetPlayer = reader.ReadInt32(),
                GameDay = reader.ReadInt32(), RollbackPending = reader.ReadBoolean()
            };
            int lineCount = reader.ReadInt32();
            // The count is bounded before the loop, so a corrupt value cannot drive a long read.
            // For example, 0 or 22 throws, and 1 to 21 is accepted.
            if (lineCount < 1 || lineCount > MaximumGiftMemories)
            {
                throw new InvalidDataException("V2 package line count is invalid");
            }
            for (int index = 0; index < lineCount; index++)
            {
                // A line whose presence flag is false is added as null. ValidatePackage later
                // rejects null lines.
                p.Lines.Add(ReadModernTransfer(reader, schemaVersion));
            }
            return p;
        }

        /// <summary>
        /// Runs only for schemas below 7. A stored vassal contract is kept only if the relation is
        /// allied, the vassalage and tribute parts are both active, and both parties are the local
        /// player or members of the relation's coalition. Every other contract is cleared without a
        /// release. A kept contract gets its role recomputed, and its equality request is dropped
        /// if it falls outside the valid window.
        /// </summary>
        private static void NormalizeLegacyVassalContracts(DiplomacySaveV1 save)
        {
            foreach (RelationState relation in save.Relations)
            {
                DiplomacyV2RelationState state = relation.V2;
                if (state == null)
                {
                    continue;
                }
                // Single throws InvalidOperationException when a relation's coalition is missing
                // or duplicated. IsPayloadFormatFailure treats that exception as bad data.
                CoalitionState coalition = save.Coalitions.Single(c => c.CoalitionId == relation.CoalitionId);
                // Example: local player 1, vassal 1, overlord 4, coalition members {4, 5}. Both
                // parties qualify, so partiesInRoster is true. With overlord 6 instead, it would
                // be false and the contract would be cleared.
                bool partiesInRoster = (state.VassalPlayerId == save.LocalPlayerId ||
                    coalition.MemberPlayerIds.Contains(state.VassalPlayerId)) &&
                    (state.VassalOverlordPlayerId == save.LocalPlayerId ||
                    coalition.MemberPlayerIds.Contains(state.VassalOverlordPlayerId));
                if (!relation.Allied || !DiplomacyV2Vassalage.IsActive(state) ||
                    !DiplomacyV2Tribute.IsActive(state) || !partiesInRoster)
                {
                    DiplomacyV2Vassalage.ClearWithoutRelease(state);
                    DiplomacyV2Tribute.Clear(state);
                    continue;
                }
                // The role is derived again from the two party ids and the local player. This
                // keeps it equal to the value ValidateVassalContract later expects from RoleFor.
                state.VassalRole = DiplomacyV2Vassalage.RoleFor(state.VassalPlayerId,
                    state.VassalOverlordPlayerId, save.LocalPlayerId);
                // A request day of -1 means no request. A real request is cleared if the contract
                // term had not elapsed by that day, or if the day lies beyond LastProcessedDay.
                // ValidateVassalContract would reject either case.
                if (state.VassalEqualityRequestedDay >= 0 &&
                    (!DiplomacyV2Vassalage.TermElapsed(state, state.VassalEqualityRequestedDay) ||
                     state.VassalEqualityRequestedDay > save.LastProcessedDay))
                {
                    DiplomacyV2Vassalage.ClearEqualityResponse(state);
                }
            }
        }

        /// <summary>
        /// Validation runs before any bytes are produced, so an invalid state throws instead of
        /// being written. The layout is: magic, schema, base length, base bytes, native day anchor,
        /// transfer, package, relation count, and one block per relation (id, advanced state,
        /// demand purpose, urgency). The "SHA2" tag and the digest follow.
        /// </summary>
        internal static byte[] Serialize(DiplomacySaveV1 state, DiplomacyRules rules = null)
        {
            ValidateAdvanced(state);
            // The base part comes from the V1 codec, called with its third argument set to true.
            // Deserialize passes true to the same codec's reader for schema 9 and above.
            byte[] baseEnvelope = DiplomacySaveCodec.Serialize(BaseEnvelopeSeed(state), rules, true);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(SchemaVersion);
                // The length prefix lets Deserialize cut the base bytes out exactly and hand them
                // to the V1 codec without parsing them itself.
                writer.Write(baseEnvelope.Length);
                writer.Write(baseEnvelope);
                writer.Write(state.NativeDayAnchor);
                WriteModernTransfer(writer, state.PendingTransfer);
                WritePackage(writer, state.PendingPackage);
                writer.Write(state.Relations.Count);
                // Ordering by ordinal CoalitionId makes the output bytes, and so the digest,
                // independent of list order. Deserialize matches blocks by id, so it accepts any
                // order.
                foreach (RelationState relation in state.Relations.OrderBy(value => value.CoalitionId, StringComparer.Ordinal))
                {
                    WriteText(writer, relation.CoalitionId);
                    WriteAdvanced(writer, relation.V2);
                    // A relation without a demand writes None and urgency 0. Deserialize requires
                    // exactly those two values when the base relation has no demand.
                    writer.Write((int)(relation.Demand == null ? DiplomacyV2DemandPurpose.None : relation.Demand.V2Purpose));
                    writer.Write(relation.Demand == null ? 0 : relation.Demand.V2Urgency);
                }
                // The flush makes every buffered byte reach the stream before ToArray. The digest
                // then covers everything from the magic through the last relation block.
                writer.Flush();
                byte[] bodyBytes = stream.ToArray();
                byte[] digest;
                using (SHA256 sha = SHA256.Create())
                {
                    digest = sha.ComputeHash(bodyBytes);
                }
                // The tag and digest are written after the hash is taken, so the digest covers
                // only the body.
                writer.Write(ChecksumMagic);
                writer.Write(digest);
                writer.Flush();
                // The check comes after the trailer is appended, so the limit applies to the same
                // total length that Deserialize bounds.
                if (stream.Length > MaximumPayloadBytes)
                {
                    throw new InvalidDataException("diplomacy V2 save payload is oversized");
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Checks the payload in this order: inactive marker, size, trailer, magic, schema, base
        /// envelope, body fields gated by schema, migrations for older schemas, exact trailer
        /// position, then validation. Any failure throws, and no partially read state is returned.
        /// </summary>
        internal static DiplomacySaveV1 Deserialize(byte[] payload, DiplomacyRules rules = null)
        {
            if (IsInactive(payload))
            {
                throw new InvalidDataException("diplomacy V2 save is explicitly inactive");
            }
            // The smallest accepted payload is the magic plus 12 bytes (the schema, base length
            // and relation count ints) plus the 36-byte trailer. The base length check later also
            // demands at least one base byte.
            if (payload == null || payload.Length < Magic.Length + 3 * sizeof(int) +
                ChecksumMagic.Length + ChecksumLength || payload.Length > MaximumPayloadBytes)
            {
                throw new InvalidDataException("diplomacy V2 save payload size is invalid");
            }
            // Example: for a 500-byte payload, trailerStart is 464. The tag occupies bytes 464 to
            // 467, the digest 468 to 499, and the hash covers bytes 0 to 463.
            int trailerStart = payload.Length - ChecksumMagic.Length - ChecksumLength;
            byte[] suppliedMagic = new byte[ChecksumMagic.Length];
            Buffer.BlockCopy(payload, trailerStart, suppliedMagic, 0, suppliedMagic.Length);
            byte[] suppliedDigest = new byte[ChecksumLength];
            Buffer.BlockCopy(payload, trailerStart + ChecksumMagic.Length, suppliedDigest, 0, suppliedDigest.Length);
            byte[] expectedDigest;
            using (SHA256 sha = SHA256.Create())
            {
                // The digest is checked before parsing, so a corrupted body is rejected before any
                // length or count inside it is trusted.
                expectedDigest = sha.ComputeHash(payload, 0, trailerStart);
            }
            if (!suppliedMagic.SequenceEqual(ChecksumMagic) || !suppliedDigest.SequenceEqual(expectedDigest))
            {
                throw new InvalidDataException("diplomacy V2 save checksum mismatch");
            }
            // The stream is opened read-only over the caller's array.
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                {
                    throw new InvalidDataException("diplomacy V2 save magic mismatch");
                }
                int schema = reader.ReadInt32();
                if (schema < MinimumSupportedSchemaVersion || schema > SchemaVersion)
                {
                    throw new InvalidDataException("diplomacy V2 save schema mismatch");
                }
                int length = reader.ReadInt32();
                // The length must also fit in the remaining bytes. ReadBytes could otherwise
                // return fewer bytes, which the check just after also catches.
                if (length < 1 || length > MaximumBasePayloadBytes || length > stream.Length - stream.Position)
                {
                    throw new InvalidDataException("diplomacy V2 base payload length is invalid");
                }
                byte[] baseEnvelope = reader.ReadBytes(length);
                if (baseEnvelope.Length != length)
                {
                    throw new EndOfStreamException();
                }
                // The base part is decoded by the V1 codec with its third argument set to true
                // only for schema 9 and above. Serialize always passes true.
                DiplomacySaveV1 state = DiplomacySaveCodec.Deserialize(baseEnvelope, rules, schema >= 9);
                // Below schema 7 the body has no native day anchor and no transfer journal, so any
                // transfer comes from the base envelope. From schema 7 on, the base must hold
                // none, which matches BaseEnvelopeSeed, so a journal can exist in only one place.
                if (schema >= 7)
                {
                    if (state.PendingTransfer != null)
                    {
                        throw new InvalidDataException("V7 transfer journal must have one canonical representation");
                    }
                    state.NativeDayAnchor = reader.ReadInt64();
                    state.PendingTransfer = ReadModernTransfer(reader, schema);
                }
                if (schema >= 8)
                {
                    state.PendingPackage = ReadPackage(reader, schema);
                }
                // The body must describe exactly as many relations as the base holds, and between
                // 1 and 7.
                int relationCount = reader.ReadInt32();
                if (relationCount != state.Relations.Count || relationCount < 1 || relationCount > 7)
                {
                    throw new InvalidDataException("diplomacy V2 relationship count is invalid");
                }
                // ToDictionary throws ArgumentException on duplicate or null coalition ids in the
                // base. IsPayloadFormatFailure counts that as bad data.
                Dictionary<string, RelationState> relations = state.Relations.ToDictionary(
                    relation => relation.CoalitionId,
                    StringComparer.Ordinal);
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                for (int index = 0; index < relationCount; index++)
                {
                    string coalitionId = ReadText(reader);
                    RelationState relation;
                    // The seen set rejects a repeated id, and the lookup rejects an id the base
                    // does not know. Together with the equal count, each base relation receives
                    // exactly one advanced block.
                    if (!seen.Add(coalitionId) || !relations.TryGetValue(coalitionId, out relation))
                    {
                        throw new InvalidDataException("diplomacy V2 relationship identity is invalid");
                    }
                    relation.V2 = ReadAdvanced(reader, schema);
                    DiplomacyV2DemandPurpose envelopePurpose = (DiplomacyV2DemandPurpose)reader.ReadInt32();
                    int envelopeUrgency = reader.ReadInt32();
                    // Purpose and urgency have no place on an absent demand, so any value other
                    // than None and 0 is rejected instead of being dropped.
                    if (relation.Demand == null)
                    {
                        if (envelopePurpose != DiplomacyV2DemandPurpose.None || envelopeUrgency != 0)
                        {
                            throw new InvalidDataException("diplomacy V2 idle demand metadata is invalid");
                        }
                    }
                    else
                    {
                        relation.Demand.V2Purpose = envelopePurpose;
                        relation.Demand.V2Urgency = envelopeUrgency;
                    }
                }
                // Upgrades run after every relation is read, because they need the whole save:
                // coalitions, LastProcessedDay and the other relations. They run from the oldest
                // schema step up.
                if (schema == 2)
                {
                    UpgradeSchema2State(state);
                }
                if (schema < 7)
                {
                    NormalizeLegacyVassalContracts(state);
                }
                if (schema < 9)
                {
                    foreach (RelationState legacy in state.Relations)
                    {
                        DiplomacyV2Vassalage.RestoreLegacyEqualityResponse(legacy.V2, state.LastProcessedDay);
                    }
                }
                // After the last relation block the reader must stand exactly at trailerStart,
                // with exactly 36 bytes left. A body that ends early, or bytes left between body
                // and trailer, fails here.
                long bodyLength = stream.Position;
                if (bodyLength != trailerStart || stream.Length - bodyLength != ChecksumMagic.Length + ChecksumLength)
                {
                    throw new InvalidDataException("diplomacy V2 save checksum trailer is missing");
                }
                // Reads the trailer through the reader and compares the digest over the length
                // actually consumed. Given the position check above, this matches the earlier
                // comparison over trailerStart.
                byte[] trailer = reader.ReadBytes(ChecksumMagic.Length);
                byte[] digest = reader.ReadBytes(ChecksumLength);
                byte[] expected;
                using (SHA256 sha = SHA256.Create())
                {
                    // The checked cast throws OverflowException if the position ever exceeded int
                    // range. That exception is an ArithmeticException, so loading treats it as bad
                    // data.
                    expected = sha.ComputeHash(payload, 0, checked((int)bodyLength));
                }
                if (!trailer.SequenceEqual(ChecksumMagic) || digest.Length != ChecksumLength || !digest.SequenceEqual(expected))
                {
                    throw new InvalidDataException("diplomacy V2 save checksum mismatch");
                }
                // Validation runs before and after NormalizeCompletedDemands. The resolver only
                // sees state that already satisfies the V2 rules, and its output has to satisfy
                // them too. Null rules are replaced by a default DiplomacyRules.
                ValidateAdvanced(state);
                NormalizeCompletedDemands(state, rules ?? new DiplomacyRules());
                ValidateAdvanced(state);
                return state;
            }
        }

        /// <summary>
        /// Existing demands get a V2 purpose when migrated. Allied relations get an Ultimatum with
        /// urgency 3, and their relationship is put into the warned ultimatum stage on the last
        /// processed day. Non-allied relations get AllianceTerms with urgency 2. The final Serialize
        /// call runs the full V2 validation on the result.
        /// </summary>
        internal static byte[] MigrateLegacyPayload(byte[] legacyPayload, DiplomacyRules rules = null)
        {
            // The legacy payload is decoded with the flag set to false. The projection check then
            // runs with importingOriginalLegacy set from the legacy codec, which lets an original
            // legacy save keep a PlayerBreakOne transition.
            DiplomacySaveV1 state = DiplomacySaveCodec.Deserialize(legacyPayload, rules, false);
            ValidateV1CompatibilityProjection(
                state,
                rules,
                DiplomacySaveCodec.IsOriginalLegacyPayload(legacyPayload));
            // Built once so the loop can look up each relation's coalition by ordinal id.
            // Duplicate coalition ids throw ArgumentException here.
            Dictionary<string, CoalitionState> coalitions = state.Coalitions.ToDictionary(
                coalition => coalition.CoalitionId,
                StringComparer.Ordinal);
            foreach (RelationState relation in state.Relations)
            {
                CoalitionState coalition = coalitions[relation.CoalitionId];
                // V2 state is created from the legacy relation and coalition before the demand
                // metadata is set. The assignments below then overwrite fields that this call may
                // have set.
                DiplomacyV2StateMachine.InitializeFromLegacy(relation, coalition, state.LastProcessedDay);
                if (relation.Demand != null)
                {
                    relation.Demand.V2Purpose = relation.Allied ? DiplomacyV2DemandPurpose.Ultimatum : DiplomacyV2DemandPurpose.AllianceTerms;
                    relation.Demand.V2Urgency = relation.Allied ? 3 : 2;
                    if (relation.Allied)
                    {
                        relation.V2.MaintenanceWarningLevel = 2;
                        relation.V2.Stage = DiplomacyV2NegotiationStage.Ultimatum;
                        relation.V2.LastEvent = DiplomacyV2EventKind.AllianceWarned;
                        relation.V2.LastEventDay = state.LastProcessedDay;
                    }
                }
            }
            return Serialize(state, rules);
        }

        /// <summary>
        /// Returns the payload bytes to use, not the decoded state. Each candidate is fully
        /// deserialized only as a test. An inactive primary throws outside the try, so it never
        /// falls back to V1. Only exceptions that IsPayloadFormatFailure accepts cause a fallback;
        /// any other exception propagates unchanged.
        /// </summary>
        internal static byte[] SelectPrimaryOrLegacyLoadPayload(byte[] primaryPayload, byte[] legacyPayload, DiplomacyRules rules, out bool usedLegacy, out string primaryFailureKind)
        {
            usedLegacy = false;
            primaryFailureKind = null;
            if (IsInactive(primaryPayload))
            {
                throw new InvalidDataException("primary diplomacy save is explicitly inactive");
            }
            try
            {
                Deserialize(primaryPayload, rules);
                return primaryPayload;
            }
            catch (Exception first) when (IsPayloadFormatFailure(first))
            {
                // Records only the exception type name of the primary failure, such as
                // InvalidDataException or EndOfStreamException, for the caller to report.
                primaryFailureKind = first.GetType().Name;
                if (legacyPayload == null || legacyPayload.Length == 0)
                {
                    // The primary failure is kept as the inner exception, so the cause is not lost
                    // when no fallback exists.
                    throw new InvalidDataException("diplomacy V2 save is corrupt and no V1 fallback exists", first);
                }
                try
                {
                    // The migrated bytes are deserialized again before use. The returned fallback
                    // therefore passes the same load path as a primary payload.
                    byte[] migratedFallback = MigrateLegacyPayload(legacyPayload, rules);
                    Deserialize(migratedFallback, rules);
                    usedLegacy = true;
                    return migratedFallback;
                }
                catch (Exception second) when (IsPayloadFormatFailure(second))
                {
                    // When both candidates fail, both exceptions are kept in an
                    // AggregateException, primary first and fallback second.
                    throw new InvalidDataException(
                        "both diplomacy V2 save and V1 fallback are corrupt",
                        new AggregateException(first, second));
                }
            }
        }

        /// <summary>
        /// Builds a plain V1 state from a V2 state for writing as the fallback save. It first
        /// refuses anything V1 cannot hold; those messages tell the caller to write an inactive
        /// marker instead. It then passes a cloned seed through the V1 codec, clamps per-relation
        /// locks and grace, maps demands and goodwill, and checks the result with
        /// ValidateV1CompatibilityProjection.
        /// </summary>
        internal static DiplomacySaveV1 BuildV1CompatibilityProjection(DiplomacySaveV1 source, DiplomacyRules rules = null)
        {
            rules = rules ?? new DiplomacyRules();
            ValidateAdvanced(source);
            if (source.Relations.Any(relation => relation.V2 != null &&
                    (relation.V2.SubmissionOfferAccepted || relation.V2.SubmissionAcceptancePending ||
                     DiplomacyV2VassalActions.HasPending(relation.V2) ||
                     DiplomacyV2RelationshipDecisions.HasPending(relation.V2))))
            {
                throw new InvalidDataException("V1 fallback cannot represent an accepted submission; write an inactive marker");
            }
            if (source.PendingPackage != null)
            {
                throw new InvalidDataException("V1 fallback cannot represent package recovery; write an inactive marker");
            }
            // A transfer is kept only if it is a plain gift with no rollback and no checkpoint,
            // and its sender is either 0 or the local player. ValidateAdvanced above has already
            // rejected negative senders.
            if (source.PendingTransfer != null)
            {
                if (source.PendingTransfer.RollbackPending || source.PendingTransfer.Progress != null ||
                    source.PendingTransfer.Purpose != DiplomacyTransferPurpose.Gift ||
                    (source.PendingTransfer.SenderPlayer > 0 &&
                     source.PendingTransfer.SenderPlayer != source.LocalPlayerId))
                {
                    throw new InvalidDataException("V1 fallback cannot represent this transfer; write an inactive marker");
                }
            }
            // Only AI breaks caused by tribute default or vassal rebellion are refused. An AI
            // break with any other reason passes into the projection.
            if (source.PendingTeamTransition != null &&
                source.PendingTeamTransition.Kind == DiplomacyTeamTransitionKind.AiBreak &&
                (source.PendingTeamTransition.Reason == "tribute_default" ||
                 source.PendingTeamTransition.Reason == "vassal_rebellion"))
            {
                throw new InvalidDataException("V1 fallback cannot represent this alliance-break cause; write an inactive marker");
            }

            // A round trip through the V1 codec produces a fresh object that holds only what V1
            // can encode. The source is left untouched.
            DiplomacySaveV1 projection = DiplomacySaveCodec.Deserialize(
                DiplomacySaveCodec.Serialize(BuildProjectionSeed(source), rules, false),
                rules,
                false);
            Dictionary<string, RelationState> sourceRelations = source.Relations.ToDictionary(
                relation => relation.CoalitionId,
                StringComparer.Ordinal);
            Dictionary<string, CoalitionState> coalitions = projection.Coalitions.ToDictionary(
                coalition => coalition.CoalitionId,
                StringComparer.Ordinal);
            foreach (RelationState relation in projection.Relations)
            {
                RelationState original = sourceRelations[relation.CoalitionId];
                DiplomacyV2RelationState advanced = original.V2;
                CoalitionState coalition = coalitions[relation.CoalitionId];
                // Each lock and grace window is capped relative to LastProcessedDay. For example,
                // with LastProcessedDay 40 and BreakLockDays 10, a V2 lock until day 90 becomes
                // 50, and a lock until day 45 stays. The checked sums throw on int overflow.
                relation.SpontaneousOfferBlockedUntilDay = Math.Min(
                    relation.SpontaneousOfferBlockedUntilDay, checked(
                    projection.LastProcessedDay + rules.BreakLockDays));
                relation.RelationshipBlockedUntilDay = Math.Min(
                    relation.RelationshipBlockedUntilDay, checked(
                    projection.LastProcessedDay + rules.BreakLockDays));
                relation.AllianceGraceUntilDay = Math.Min(
                    relation.AllianceGraceUntilDay, checked(
                    projection.LastProcessedDay + rules.StartingAllianceGraceDays));
                // An allied relation keeps its demand only for Support or Ultimatum purposes. A
                // non-allied relation keeps it only for AllianceTerms. Every other demand is
                // dropped.
                bool fallbackDemand = original.Demand != null && (original.Allied ?
                    original.Demand.V2Purpose == DiplomacyV2DemandPurpose.Support ||
                    original.Demand.V2Purpose == DiplomacyV2DemandPurpose.Ultimatum :
                    original.Demand.V2Purpose == DiplomacyV2DemandPurpose.AllianceTerms);
                if (!fallbackDemand)
                {
                    relation.Demand = null;
                }
                else if (original.Demand.Complete)
                {
                    // The completed demand is dropped, and goodwill is raised to at least a share
                    // of the target. For example, with target 1000 and UltimatumRestorePercent 60,
                    // an allied relation gets at least 600, and a non-allied relation gets at
                    // least 1000.
                    relation.Demand = null;
                    if (original.Allied)
                    {
                        relation.Goodwill = Math.Max(
                            relation.Goodwill,
                            coalition.Target * rules.UltimatumRestorePercent / 100m);
                    }
                    else
                    {
                        relation.Goodwill = Math.Max(relation.Goodwill, coalition.Target);
                    }
                }
                else
                {
                    // An open demand is re-dated so that ExpiresDay equals IssuedDay plus the
                    // standard lifetime, which is the rule ValidateV1CompatibilityProjection
                    // checks. If an AI break for this coalition is pending, the expiry lands on
                    // the break day. For example, break day 30 with a lifetime of 12 gives issued
                    // 18 and expires 30.
                    relation.Demand.IsUltimatum = relation.Allied;
                    bool aiBreakPending = projection.PendingTeamTransition != null &&
                        projection.PendingTeamTransition.Kind == DiplomacyTeamTransitionKind.AiBreak &&
                        string.Equals(projection.PendingTeamTransition.CoalitionId, relation.CoalitionId, StringComparison.Ordinal);
                    int lifetime = relation.Allied ? rules.UltimatumLifetimeDays : rules.DemandLifetimeDays;
                    relation.Demand.IssuedDay = aiBreakPending
                        ? Math.Max(0, projection.PendingTeamTransition.GameDay - lifetime)
                        : projection.LastProcessedDay;
                    relation.Demand.ExpiresDay = aiBreakPending
                        ? projection.PendingTeamTransition.GameDay
                        : checked(projection.LastProcessedDay + lifetime);
                }
                // Read from the original relation, because the projection clone carries no V2
                // state.
                bool historyPreventsAlliance = DiplomacyV2StateMachine.PermanentHistoryPreventsAlliance(original);
                bool allianceReady = advanced.AllianceTermsFulfilled || original.PendingOffer ||
                    (original.Demand != null &&
                     original.Demand.V2Purpose == DiplomacyV2DemandPurpose.AllianceTerms &&
                     original.Demand.Complete);
                if (!relation.Allied && historyPreventsAlliance)
                {
                    // A relation whose history forbids alliance is held at a quarter of the target
                    // and locked. For example, target 1000 caps goodwill at 250, and both locks
                    // extend to at least LastProcessedDay plus BreakLockDays.
                    relation.Goodwill = Math.Min(
                        relation.Goodwill,
                        coalition.Target * 0.25m);
                    relation.RelationshipBlockedUntilDay = Math.Max(
                        relation.RelationshipBlockedUntilDay,
                        checked(projection.LastProcessedDay + rules.BreakLockDays));
                    relation.SpontaneousOfferBlockedUntilDay = Math.Max(
                        relation.SpontaneousOfferBlockedUntilDay,
                        relation.RelationshipBlockedUntilDay);
                }
                else if (!relation.Allied && !allianceReady && relation.Goodwill >= coalition.Target)
                {
                    // A non-allied relation without alliance readiness is kept just below the
                    // target. For example, target 1000 gives 999.99, and a target below 0.01 gives
                    // 0.
                    relation.Goodwill = Math.Max(0m, coalition.Target - 0.01m);
                }
            }
            // The finished projection is checked with importingOriginalLegacy set to false, so no
            // PlayerBreakOne transition is allowed here. BuildProjectionSeed has already dropped
            // it.
            ValidateV1CompatibilityProjection(projection, rules, false);
            return projection;
        }

        /// <summary>
        /// Rejects a V1 state that still holds V2-only content: submission acceptance or pending V2
        /// actions and decisions, anything the V1 validator refuses, locks past the short lock,
        /// demand expiries other than the standard lifetime, and transition kinds whose numeric
        /// value exceeds 3. The one exception is PlayerBreakOne when importing an original legacy
        /// save.
        /// </summary>
        internal static void ValidateV1CompatibilityProjection(
            DiplomacySaveV1 projection,
            DiplomacyRules rules = null,
            bool importingOriginalLegacy = false)
        {
            rules = rules ?? new DiplomacyRules();
            if (projection.Relations.Any(relation => relation.V2 != null &&
                (relation.V2.SubmissionOfferAccepted || relation.V2.SubmissionAcceptancePending ||
                 DiplomacyV2VassalActions.HasPending(relation.V2) ||
                 DiplomacyV2RelationshipDecisions.HasPending(relation.V2))))
            {
                throw new InvalidDataException("V1 compatibility projection cannot represent an accepted submission");
            }
            DiplomacySaveCodec.Validate(projection, rules, false);
            // Example: with LastProcessedDay 40 and BreakLockDays 10, any offer or relationship
            // lock after day 50 counts as a V2-length lock.
            int shortLock = checked(projection.LastProcessedDay + rules.BreakLockDays);
            foreach (RelationState relation in projection.Relations)
            {
                if (relation.SpontaneousOfferBlockedUntilDay > shortLock ||
                    relation.RelationshipBlockedUntilDay > shortLock)
                {
                    throw new InvalidDataException("V1 compatibility projection contains a V2-length lock");
                }
                if (relation.Demand != null)
                {
                    // The expiry must equal IssuedDay plus the ultimatum or ordinary demand
                    // lifetime exactly. A deadline set by V2 is detected by any difference from
                    // that sum.
                    int expected = checked(relation.Demand.IssuedDay +
                        (relation.Demand.IsUltimatum ? rules.UltimatumLifetimeDays : rules.DemandLifetimeDays));
                    if (relation.Demand.ExpiresDay != expected)
                    {
                        throw new InvalidDataException("V1 compatibility projection contains a V2 deadline");
                    }
                }
            }
            if (projection.PendingTeamTransition != null &&
                (int)projection.PendingTeamTransition.Kind > 3)
            {
                if (!importingOriginalLegacy ||
                    projection.PendingTeamTransition.Kind != DiplomacyTeamTransitionKind.PlayerBreakOne)
                {
                    throw new InvalidDataException("V1 compatibility projection contains a V2 transition");
                }
            }
        }

        /// <summary>
        /// Builds the V1 seed for the projection. Relations are cloned so that later edits leave
        /// the source alone, the transfer is carried over, and a pending PlayerBreakOne transition
        /// is dropped. Coalitions and partitions are shared by reference.
        /// </summary>
        private static DiplomacySaveV1 BuildProjectionSeed(DiplomacySaveV1 source)
        {
            return new DiplomacySaveV1
            {
                SchemaVersion = source.SchemaVersion,
                MapFingerprint = source.MapFingerprint,
                RosterFingerprint = source.RosterFingerprint,
                LocalPlayerId = source.LocalPlayerId,
                LastProcessedDay = source.LastProcessedDay,
                FrozenPrices = source.FrozenPrices,
                Coalitions = source.Coalitions,
                Relations = source.Relations.Select(CloneProjectionSeedRelation).ToList(),
                TeamPartition = source.TeamPartition,
                OriginalTeamPartition = source.OriginalTeamPartition,
                PendingTransfer = source.PendingTransfer,
                PendingTeamTransition = source.PendingTeamTransition != null &&
                    source.PendingTeamTransition.Kind == DiplomacyTeamTransitionKind.PlayerBreakOne
                        ? null : source.PendingTeamTransition
            };
        }

        /// <summary>
        /// Copies only the V1 fields of a relation. V2 state and the V2 demand metadata are left
        /// out, so the V1 codec never sees them.
        /// </summary>
        private static RelationState CloneProjectionSeedRelation(RelationState source)
        {
            return new RelationState
            {
                CoalitionId = source.CoalitionId,
                Goodwill = source.Goodwill,
                LastGiftDay = source.LastGiftDay,
                LastProcessedDay = source.LastProcessedDay,
                LastOfferAttemptDay = source.LastOfferAttemptDay,
                OfferAttemptCounter = source.OfferAttemptCounter,
                GiftValueSinceOfferAttempt = source.GiftValueSinceOfferAttempt,
                SpontaneousOfferBlockedUntilDay = source.SpontaneousOfferBlockedUntilDay,
                RelationshipBlockedUntilDay = source.RelationshipBlockedUntilDay,
                AllianceGraceUntilDay = source.AllianceGraceUntilDay,
                Demand = CloneProjectionSeedDemand(source.Demand),
                PendingOffer = source.PendingOffer,
                PendingOfferIssuedDay = source.PendingOfferIssuedDay,
                Allied = source.Allied,
                StartingAlliance = source.StartingAlliance
            };
        }

        /// <summary>
        /// Deep-copies a demand and requires at least one item and no null items. A null demand
        /// stays null.
        /// </summary>
        private static GoodsDemand CloneProjectionSeedDemand(GoodsDemand source)
        {
            if (source == null)
            {
                return null;
            }
            if (source.Items == null || source.Items.Length < 1 || source.Items.Any(item => item == null))
            {
                throw new InvalidDataException("diplomacy V2 demand items are incomplete");
            }
            DemandItem[] items = source.Items.Select(item => new DemandItem
            {
                GoodId = item.GoodId,
                UnitValue = item.UnitValue,
                RequiredAmount = item.RequiredAmount,
                DeliveredAmount = item.DeliveredAmount
            }).ToArray();
            if (source.Complete)
            {
                // A completed demand is copied with its first item's delivered amount set one
                // below the required amount, with a floor of 0. For example, required 5 becomes
                // delivered 4.
                items[0].DeliveredAmount = Math.Max(0, items[0].RequiredAmount - 1);
            }
            return new GoodsDemand
            {
                IssuedDay = source.IssuedDay,
                ExpiresDay = source.ExpiresDay,
                IsUltimatum = source.IsUltimatum,
                Items = items
            };
        }

        /// <summary>
        /// Only Deserialize calls this, after validation. It hands each relation whose demand
        /// reports Complete, together with the coalition target and LastProcessedDay, to
        /// ResolveCompletedDemand. Relations without a complete demand are left as they are.
        /// </summary>
        private static void NormalizeCompletedDemands(
            DiplomacySaveV1 state,
            DiplomacyRules rules)
        {
            Dictionary<string, CoalitionState> coalitions = state.Coalitions.ToDictionary(
                coalition => coalition.CoalitionId,
                StringComparer.Ordinal);
            foreach (RelationState relation in state.Relations)
            {
                if (relation.Demand != null && relation.Demand.Complete)
                {
                    CoalitionState coalition = coalitions[relation.CoalitionId];
                    DiplomacyV2StateMachine.ResolveCompletedDemand(
                        relation,
                        state.LastProcessedDay,
                        coalition.Target,
                        rules);
                }
            }
        }

        /// <summary>
        /// Checks the whole V2 state. It first checks the shape and coalition ids. Each relation
        /// then goes through the state-machine, vassal, action, decision, submission and fealty
        /// checks, with any failure wrapped to name the coalition. Save-wide checks follow:
        /// alliance authorization, transfer, package and AI-break cause. The native day anchor must
        /// be -1 or fit in 32 unsigned bits.
        /// </summary>
        internal static void ValidateAdvanced(DiplomacySaveV1 state)
        {
            if (state == null || state.Coalitions == null || state.Relations == null ||
                state.NativeDayAnchor < -1 || state.NativeDayAnchor > 0xffffffffL)
            {
                throw new InvalidDataException("diplomacy V2 save shape is incomplete");
            }
            Dictionary<string, CoalitionState> coalitions;
            try
            {
                // Duplicate ids throw ArgumentException and a null id throws
                // ArgumentNullException. Both are rewrapped as InvalidDataException.
                coalitions = state.Coalitions.ToDictionary(
                    coalition => coalition.CoalitionId,
                    StringComparer.Ordinal);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("diplomacy V2 coalition identities are invalid", exception);
            }
            foreach (RelationState relation in state.Relations)
            {
                CoalitionState coalition;
                // A null relation, or one whose id names no coalition, fails before any
                // per-relation check runs.
                if (relation == null || !coalitions.TryGetValue(relation.CoalitionId, out coalition))
                {
                    throw new InvalidDataException("diplomacy V2 relation has no coalition");
                }
                try
                {
                    DiplomacyV2StateMachine.ValidateAdvanced(relation, coalition, state.LastProcessedDay);
                    ValidateVassalContract(
                        relation,
                        coalition,
                        state.LocalPlayerId,
                        state.LastProcessedDay);
                    DiplomacyV2VassalActions.Validate(
                        relation,
                        state.LocalPlayerId,
                        state.LastProcessedDay);
                    DiplomacyV2RelationshipDecisions.Validate(
                        relation,
                        coalition,
                        state.LocalPlayerId,
                        state.LastProcessedDay);
                    // A submission offer needs a coalition with exactly one member, who must be
                    // the offering player. That player must not be local and must be in the team
                    // partition. An accepted offer also needs a pending FormAlliance transition
                    // for the same coalition with the reason "submission_offer".
                    if (DiplomacyV2Submission.HasOffer(relation.V2))
                    {
                        var advanced = relation.V2;
                        if (coalition.MemberPlayerIds.Length != 1 ||
                            coalition.MemberPlayerIds[0] != advanced.SubmissionOfferPlayerId ||
                            advanced.SubmissionOfferPlayerId == state.LocalPlayerId ||
                            !state.TeamPartition.ContainsKey(advanced.SubmissionOfferPlayerId))
                        {
                            throw new InvalidDataException("submission requires exactly one named AI party");
                        }
                        if (advanced.SubmissionOfferAccepted &&
                            (state.PendingTeamTransition == null ||
                             state.PendingTeamTransition.Kind != DiplomacyTeamTransitionKind.FormAlliance ||
                             state.PendingTeamTransition.CoalitionId != relation.CoalitionId ||
                             state.PendingTeamTransition.Reason != "submission_offer"))
                        {
                            throw new InvalidDataException("accepted submission requires its matching team transaction");
                        }
                    }
                    // A value of 0 means no fealty offer is pending. Any other overlord must be a
                    // non-local member of the coalition who is also in the team partition.
                    if (relation.V2.PendingVassalOverlordPlayerId != 0 &&
                        (relation.V2.PendingVassalOverlordPlayerId == state.LocalPlayerId ||
                         !coalition.MemberPlayerIds.Contains(relation.V2.PendingVassalOverlordPlayerId) ||
                         !state.TeamPartition.ContainsKey(relation.V2.PendingVassalOverlordPlayerId)))
                    {
                        throw new InvalidDataException("pending fealty offer has no named coalition party");
                    }
                }
                catch (Exception exception)
                {
                    throw new InvalidDataException(
                        "diplomacy V2 advanced relation is invalid: " + relation.CoalitionId,
                        exception);
                }
            }
            // These run only after every relation has passed its own checks. They look up
            // relations by coalition id and assume each relation has a V2 state.
            ValidatePendingAllianceAuthorization(state, coalitions);
            ValidateModernTransfer(state);
            ValidatePackage(state);
            // The AI break cause comes from the reason string. Any reason other than the two
            // tribute and vassal causes is checked as a failed support ultimatum.
            DiplomacyPendingTeamTransition pending = state.PendingTeamTransition;
            if (pending != null && pending.Kind == DiplomacyTeamTransitionKind.AiBreak)
            {
                DiplomacyV2BreachKind breach =
                    pending.Reason == "tribute_default" ? DiplomacyV2BreachKind.TributeDefault :
                    pending.Reason == "vassal_rebellion" ? DiplomacyV2BreachKind.VassalRebellion :
                    DiplomacyV2BreachKind.FailedSupportUltimatum;
                // Single throws InvalidOperationException if the transition names no relation or
                // several. Loading treats that exception as bad data.
                RelationState relation = state.Relations.Single(r => r.CoalitionId == pending.CoalitionId);
                if (!DiplomacyV2StateMachine.CanCommitAllianceBreak(relation, pending.GameDay, breach))
                {
                    throw new InvalidDataException("V2 AI break is not authorized by its stated cause");
                }
            }
        }

        /// <summary>
        /// The vassalage and tribute active flags must agree. An inactive contract must hold the
        /// sentinel values: -1 for parties and days, 0 for amounts. The cooldown sum and the
        /// due-day sum are done in long arithmetic, so large days cannot overflow int.
        /// </summary>
        private static void ValidateVassalContract(
            RelationState relation,
            CoalitionState coalition,
            int local,
            int day)
        {
            // The state is dereferenced without a null check. The state-machine validation that
            // runs first for this relation sees it before this method does.
            DiplomacyV2RelationState s = relation.V2;
            bool active = DiplomacyV2Vassalage.IsActive(s);
            // Every counter must lie between 0 and 1,000,000, and the role must be a defined enum
            // value. For example, on day 100 the next allowed equality day may be at most 100 plus
            // EqualityRequestCooldownDays. Vassalage and tribute must be both active or both
            // inactive.
            if (!Enum.IsDefined(typeof(DiplomacyV2VassalRole), s.VassalRole) ||
                s.TributePaidCycles < 0 || s.TributeDefaults < 0 ||
                s.VassalReleases < 0 || s.VassalRebellions < 0 ||
                s.TributePaidCycles > 1000000 || s.TributeDefaults > 1000000 ||
                s.VassalReleases > 1000000 || s.VassalRebellions > 1000000 ||
                s.VassalEqualityNextAllowedDay < 0 || s.VassalEqualityNextAllowedDay > (long)day + DiplomacyV2Vassalage.EqualityRequestCooldownDays ||
                active != DiplomacyV2Tribute.IsActive(s))
            {
                throw new InvalidDataException("V2 vassal and tribute contract is inconsistent");
            }
            // A reassessment flag needs an active contract paid in the gold good, with at least
            // one paid or defaulted cycle to base the reassessment on.
            if (s.TributeReassessmentPending &&
                (!active || s.TributeGoodId != DiplomacyV2Tribute.GoldGoodId ||
                 (s.TributePaidCycles == 0 && s.TributeDefaults == 0)))
            {
                throw new InvalidDataException("V2 tribute reassessment has no completed gold period");
            }
            if (!active)
            {
                if (s.VassalPlayerId != -1 ||
                    s.VassalOverlordPlayerId != -1 ||
                    s.VassalSinceDay != -1 ||
                    s.VassalEqualityRequestedDay != -1 ||
                    s.VassalStrengthEdgeDays != 0 || s.VassalEqualityNextAllowedDay != 0 ||
                    s.TributeGoodId != 0 || s.TributeAmount != 0 || s.TributeIntervalDays != 0 ||
                    s.TributeNextDueDay != -1 || s.TributeMissedCycles != 0)
                {
                    throw new InvalidDataException("V2 inactive contract retains active obligations");
                }
                return;
            }
            // An active contract needs an allied relation with an Alliance agreement, and two
            // distinct positive party ids that are each local or coalition members. The role must
            // match RoleFor, and the start day must fall between 0 and today. An equality request
            // needs an elapsed term. The tribute good must be in the fixed id list, the amount
            // between 1 and 1,000,000, the interval within tribute bounds, the next due day within
            // one interval of today, and missed cycles within MissedCyclesUntilBreak.
            if (!relation.Allied ||
                s.Agreement != DiplomacyV2AgreementKind.Alliance ||
                s.VassalPlayerId <= 0 || s.VassalOverlordPlayerId <= 0 ||
                s.VassalPlayerId == s.VassalOverlordPlayerId ||
                (s.VassalPlayerId != local && !coalition.MemberPlayerIds.Contains(s.VassalPlayerId)) ||
                (s.VassalOverlordPlayerId != local && !coalition.MemberPlayerIds.Contains(s.VassalOverlordPlayerId)) ||
                s.VassalRole != DiplomacyV2Vassalage.RoleFor(s.VassalPlayerId, s.VassalOverlordPlayerId, local) ||
                s.VassalSinceDay < 0 || s.VassalSinceDay > day ||
                s.VassalStrengthEdgeDays < 0 || s.VassalEqualityRequestedDay < -1 ||
                s.VassalEqualityRequestedDay > day ||
                (s.VassalEqualityRequestedDay >= 0 &&
                    !DiplomacyV2Vassalage.TermElapsed(s, s.VassalEqualityRequestedDay)) ||
                !new[] { 2, 3, 4, 6, 7, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 }.Contains(s.TributeGoodId) ||
                s.TributeAmount < 1 || s.TributeAmount > 1000000 ||
                s.TributeIntervalDays < DiplomacyV2Tribute.MinimumIntervalDays || s.TributeIntervalDays > DiplomacyV2Tribute.MaximumIntervalDays ||
                s.TributeNextDueDay < 0 || s.TributeNextDueDay > (long)day + s.TributeIntervalDays ||
                s.TributeMissedCycles < 0 || s.TributeMissedCycles > DiplomacyV2Tribute.MissedCyclesUntilBreak)
            {
                throw new InvalidDataException("V2 active vassal contract has invalid parties, dates or terms");
            }
        }

        /// <summary>
        /// Checks the single transfer journal. Shape, parties, amounts and checkpoints are always
        /// checked. A journal awaiting rollback stops there. Otherwise a gift must come from the
        /// local player to a coalition member with a matching allied flag, and any other purpose
        /// must pay exactly what a contract names as due today from vassal to overlord.
        /// </summary>
        private static void ValidateModernTransfer(DiplomacySaveV1 state)
        {
            DiplomacyPendingTransfer t = state.PendingTransfer;
            if (t == null)
                return;
            // A sender of 0 stands for the local player. For example, with SenderPlayer 0 and
            // local player 1, every check below uses 1.
            int sender = t.SenderPlayer == 0 ? state.LocalPlayerId : t.SenderPlayer;
            // A journal that is not rolling back cannot coexist with a pending team transition.
            // The recipient check is written as a subtraction so it cannot overflow. For example,
            // RecipientBefore at int.MaxValue minus 5 allows an amount up to 5. GameDay may be -1
            // or any day up to LastProcessedDay.
            if ((!t.RollbackPending && state.PendingTeamTransition != null) ||
                 (t.SenderPlayer < 0 ||
                  state.TeamPartition == null || !state.TeamPartition.ContainsKey(sender) ||
                  !state.TeamPartition.ContainsKey(t.TargetPlayer) || sender == t.TargetPlayer ||
                  !state.FrozenPrices.ContainsKey(t.GoodId) ||
                  t.Amount < 1 || t.Amount > 1000000 || t.SenderBefore < t.Amount ||
                  t.RecipientBefore < 0 || t.RecipientBefore > int.MaxValue - t.Amount ||
                  !Enum.IsDefined(typeof(DiplomacyTransferPurpose), t.Purpose) ||
                  t.GameDay < -1 || t.GameDay > state.LastProcessedDay))
            {
                throw new InvalidDataException("V2 transfer parties, amount or purpose are invalid");
            }
            ValidateProgress(t);
            if (t.RollbackPending)
                return;
            if (t.Purpose == DiplomacyTransferPurpose.Gift)
            {
                // SingleOrDefault gives null when the target is in no coalition and throws
                // InvalidOperationException when the target is in more than one.
                CoalitionState coalition = state.Coalitions.SingleOrDefault(c => c.MemberPlayerIds.Contains(t.TargetPlayer));
                if (sender != state.LocalPlayerId || coalition == null ||
                    t.AlliedNativeTransfer != state.Relations.Single(r => r.CoalitionId == coalition.CoalitionId).Allied)
                {
                    throw new InvalidDataException("V2 gift journal relationship is invalid");
                }
            }
            else
            {
                // The transfer is matched against any relation whose active contract names this
                // sender as vassal and this target as overlord. Two such relations make
                // SingleOrDefault throw.
                RelationState contract = state.Relations.SingleOrDefault(r =>
                    DiplomacyV2Vassalage.IsActive(r.V2) && r.V2.VassalPlayerId == sender &&
                    r.V2.VassalOverlordPlayerId == t.TargetPlayer);
                if (contract == null || !contract.Allied || !t.AlliedNativeTransfer ||
                    !t.DirectAtomicTransfer || t.GameDay != state.LastProcessedDay ||
                    !DiplomacyV2Tribute.IsDue(contract.V2, t.GameDay) ||
                    t.GoodId != contract.V2.TributeGoodId || t.Amount != contract.V2.TributeAmount)
                {
                    throw new InvalidDataException("V2 tribute journal is not authorized by a due contract");
                }
            }
        }

        /// <summary>
        /// Checkpoint rules: only direct atomic transfers may carry progress, the after-balances
        /// are never negative, observing a side requires touching it, touching the recipient
        /// requires touching the sender, and an unobserved side keeps its after-balance at 0. For
        /// example, SenderTouched, SenderObserved and SenderAfter 40 pass, while RecipientTouched
        /// without SenderTouched fails.
        /// </summary>
        private static void ValidateProgress(DiplomacyPendingTransfer t)
        {
            DiplomacyTransferProgress p = t.Progress;
            if (p == null)
                return;
            if (!t.DirectAtomicTransfer || p.SenderAfter < 0 || p.RecipientAfter < 0 ||
                (p.SenderObserved && !p.SenderTouched) ||
                (p.RecipientObserved && !p.RecipientTouched) ||
                (p.RecipientTouched && !p.SenderTouched) ||
                (!p.SenderObserved && p.SenderAfter != 0) ||
                (!p.RecipientObserved && p.RecipientAfter != 0))
            {
                throw new InvalidDataException("V2 transfer checkpoints are invalid");
            }
        }

        /// <summary>
        /// A package excludes a single transfer journal, and its sender must be the local player; a
        /// sender of 0 is not accepted here, unlike the transfer check. Each line must repeat the
        /// package's parties and day, be a direct atomic gift with progress, carry a distinct
        /// priced good, and set its rollback flag only when the package sets its own.
        /// </summary>
        private static void ValidatePackage(DiplomacySaveV1 state)
        {
            DiplomacyPendingPackage p = state.PendingPackage;
            if (p == null)
                return;
            if (state.PendingTransfer != null ||
                ((!p.RollbackPending && state.PendingTeamTransition != null) ||
                 p.SenderPlayer != state.LocalPlayerId ||
                 p.TargetPlayer == p.SenderPlayer || !state.TeamPartition.ContainsKey(p.TargetPlayer) ||
                 p.GameDay < 0 || p.GameDay > state.LastProcessedDay ||
                 p.Lines == null || p.Lines.Count < 1 || p.Lines.Count > MaximumGiftMemories))
            {
                throw new InvalidDataException("V2 package identity or shape is invalid");
            }
            CoalitionState coalition = state.Coalitions.SingleOrDefault(c => c.MemberPlayerIds.Contains(p.TargetPlayer));
            if (coalition == null)
            {
                throw new InvalidDataException("V2 package target is outside the coalition roster");
            }
            RelationState relation = state.Relations.Single(r => r.CoalitionId == coalition.CoalitionId);
            // HashSet.Add returns false for a good already seen, so two lines for the same good
            // fail.
            HashSet<int> lineGoods = new HashSet<int>();
            foreach (DiplomacyPendingTransfer t in p.Lines)
            {
                if (t == null || !lineGoods.Add(t.GoodId) || !state.FrozenPrices.ContainsKey(t.GoodId) ||
                    t.SenderPlayer != p.SenderPlayer || t.TargetPlayer != p.TargetPlayer ||
                    t.GameDay != p.GameDay ||
                    t.Purpose != DiplomacyTransferPurpose.Gift ||
                    !t.DirectAtomicTransfer || t.Progress == null ||
                    t.Amount < 1 || t.Amount > 1000000 ||
                    t.SenderBefore < t.Amount || t.RecipientBefore < 0 ||
                    t.RecipientBefore > int.MaxValue - t.Amount || (t.RollbackPending && !p.RollbackPending))
                {
                    throw new InvalidDataException("V2 package line is invalid");
                }
                ValidateProgress(t);
                // When the package is not rolling back, each line must match an item of the
                // relation's open demand with the same good, and its amount must equal that item's
                // RemainingAmount. For example, a line of 6 passes only if such an item reports 6
                // remaining.
                if (!p.RollbackPending &&
                (t.AlliedNativeTransfer != relation.Allied || relation.Demand == null ||
                 !relation.Demand.Items.Any(i => i != null && i.GoodId == t.GoodId &&
                     i.RemainingAmount == t.Amount)))
                {
                    throw new InvalidDataException("V2 package is not bound to its unfulfilled demand");
                }
            }
        }

        /// <summary>
        /// Checks only FormAlliance transitions. A "submission_offer" reason needs CanCommitOffer.
        /// The transition is then authorized by a pending offer, by CanFormAlliance at the
        /// coalition target, by completed alliance terms with no restitution left, at least two
        /// fulfilled demands and no history block, or by an accepted submission offer.
        /// </summary>
        private static void ValidatePendingAllianceAuthorization(
            DiplomacySaveV1 state,
            IReadOnlyDictionary<string, CoalitionState> coalitions)
        {
            DiplomacyPendingTeamTransition transition = state.PendingTeamTransition;
            if (transition == null || transition.Kind != DiplomacyTeamTransitionKind.FormAlliance)
            {
                return;
            }
            // Single throws InvalidOperationException unless exactly one relation carries the
            // transition's coalition id. The coalition lookup throws if that id is missing from
            // the dictionary.
            RelationState relation = state.Relations.Single(
                value => string.Equals(value.CoalitionId, transition.CoalitionId, StringComparison.Ordinal));
            CoalitionState coalition = coalitions[transition.CoalitionId];
            if (transition.Reason == "submission_offer" && !DiplomacyV2Submission.CanCommitOffer(relation))
            {
                throw new InvalidDataException("submission transition has no accepted offer");
            }
            bool advancedTerms = relation.Demand != null &&
                relation.Demand.Complete &&
                relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.AllianceTerms &&
                relation.V2.RestitutionOutstandingValue == 0m &&
                relation.V2.FulfilledDemands >= 2 &&
                !DiplomacyV2StateMachine.PermanentHistoryPreventsAlliance(relation);
            if (!relation.PendingOffer &&
                !DiplomacyV2StateMachine.CanFormAlliance(relation, coalition.Target) &&
                !advancedTerms &&
                !(transition.Reason == "submission_offer" &&
                  DiplomacyV2Submission.HasOffer(relation.V2) &&
                  relation.V2.SubmissionOfferAccepted))
            {
                throw new InvalidDataException("pending V2 alliance transition is not authorized by the advanced relationship state");
            }
        }

        /// <summary>
        /// Schema 2 stored only the first block of advanced fields. This derives every later field
        /// from those fields and from the V1 relation. Example: 3 fulfilled, 1 missed and 1 broken
        /// give reliability 50 + 21 - 8 - 12 = 51, breach points 8, a trust ceiling of 100 - 4.16 =
        /// 95.84, and trust capped at that ceiling.
        /// </summary>
        private static void UpgradeSchema2State(DiplomacySaveV1 state)
        {
            foreach (RelationState relation in state.Relations)
            {
                DiplomacyV2RelationState advanced = relation.V2;
                advanced.Reliability = Clamp100(50m + advanced.FulfilledDemands * 7m
                    - advanced.MissedDemands * 8m - advanced.BrokenAgreements * 12m);
                advanced.BreachPoints = Math.Min(250, advanced.BrokenAgreements * 8);
                // The ceiling never drops below 65. At the breach cap of 250 the formula gives
                // -30, which is raised to 65.
                advanced.TrustCeiling = Math.Max(65m, 100m - advanced.BreachPoints * 0.52m);
                advanced.Trust = Math.Min(advanced.Trust, advanced.TrustCeiling);
                // Schema 2 kept only one last event. That event fills whichever of the positive
                // and negative days it belongs to. When it is not positive, the positive day falls
                // back to the last gift day, and the negative day falls back to -1.
                advanced.LastPositiveEventDay = IsPositiveEvent(advanced.LastEvent)
                    ? advanced.LastEventDay : relation.LastGiftDay;
                advanced.LastNegativeEventDay = IsNegativeEvent(advanced.LastEvent)
                    ? advanced.LastEventDay : -1;
                advanced.LastNegotiationRequestDay = relation.LastOfferAttemptDay;
                // Only whether a hostile act ever happened is known, so the count is 1 or 0.
                advanced.HostileActs = advanced.LastHostileActDay >= 0 ? 1 : 0;
                // Example: leverage 40 gives threat 62. Three common enemies give dependency 24, a
                // negative count gives 0, and 13 gives 104, capped at 100.
                advanced.StrategicThreat = Clamp100(50m + advanced.StrategicLeverage * 0.30m);
                advanced.StrategicDependency = Math.Min(100m, Math.Max(0, advanced.CommonEnemyCoalitions) * 8m);
                advanced.CoalitionValue = 50m;
                advanced.LastSupportDay = relation.Allied ? relation.LastGiftDay : -1;
                advanced.LastGiftCategory = advanced.LastGiftGoodId <= 0
                    ? DiplomacyV2GoodCategory.Other
                    : DiplomacyV2StateMachine.GoodCategory(advanced.LastGiftGoodId);
                advanced.LifetimeCreditedGiftValue = Math.Max(0m, relation.Goodwill);
                // Terms count as fulfilled if the relation is allied, has a pending offer, is at
                // the AllianceReady stage, or has a completed AllianceTerms demand. A non-allied
                // relation with fulfilled terms is credited at least 3 fulfilled demands.
                advanced.AllianceTermsFulfilled = relation.Allied || relation.PendingOffer ||
                    advanced.Stage == DiplomacyV2NegotiationStage.AllianceReady ||
                    (relation.Demand != null &&
                     relation.Demand.V2Purpose == DiplomacyV2DemandPurpose.AllianceTerms &&
                     relation.Demand.Complete);
                if (advanced.AllianceTermsFulfilled && !relation.Allied)
                {
                    advanced.FulfilledDemands = Math.Max(3, advanced.FulfilledDemands);
                }
                // The gift memory is rebuilt from the single last gift. With no last gift good it
                // stays empty. The consecutive count is at least 1, and the values are floored at
                // 0.
                advanced.GiftMemory = new List<DiplomacyV2GiftMemory>();
                if (advanced.LastGiftGoodId > 0)
                {
                    advanced.GiftMemory.Add(new DiplomacyV2GiftMemory
                    {
                        GoodId = advanced.LastGiftGoodId,
                        LastGiftDay = relation.LastGiftDay,
                        ConsecutiveCount = Math.Max(1, advanced.RepeatedGiftCount),
                        RecentRawValue = Math.Max(0m, advanced.LastCreditedGiftValue),
                        LifetimeCreditedValue = Math.Max(0m, advanced.LastCreditedGiftValue)
                    });
                }
            }
        }

        /// <summary>
        /// The two classifiers do not cover every event kind. An event in neither list sets neither
        /// day in UpgradeSchema2State.
        /// </summary>
        private static bool IsPositiveEvent(DiplomacyV2EventKind kind)
        {
            return kind == DiplomacyV2EventKind.GiftReceived ||
                kind == DiplomacyV2EventKind.DemandFulfilled ||
                kind == DiplomacyV2EventKind.TruceFormed ||
                kind == DiplomacyV2EventKind.TradePactFormed ||
                kind == DiplomacyV2EventKind.AllianceFormed;
        }

        private static bool IsNegativeEvent(DiplomacyV2EventKind kind)
        {
            return kind == DiplomacyV2EventKind.DemandMissed ||
                kind == DiplomacyV2EventKind.AllianceWarned ||
                kind == DiplomacyV2EventKind.AllianceBroken ||
                kind == DiplomacyV2EventKind.AgreementBrokenByPlayer ||
                kind == DiplomacyV2EventKind.OfferRejected;
        }

        /// <summary>
        /// Lists the exceptions that loading treats as a bad payload and that let
        /// SelectPrimaryOrLegacyLoadPayload try the V1 fallback. These include end of stream,
        /// malformed UTF-8, duplicate keys, Single lookups and checked overflows, through their
        /// base types. Any other type propagates to the caller.
        /// </summary>
        private static bool IsPayloadFormatFailure(Exception exception)
        {
            return exception is InvalidDataException ||
                exception is IOException ||
                exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is ArithmeticException ||
                exception is CryptographicException;
        }

        private static decimal Clamp100(decimal value)
        {
            return Math.Max(0m, Math.Min(100m, value));
        }

        /// <summary>
        /// Always writes the field list of the current SchemaVersion. The order must match what
        /// ReadAdvanced reads for that version, including where the relationship decision fields
        /// and the rule version sit after the vassal and submission groups.
        /// </summary>
        private static void WriteAdvanced(BinaryWriter writer, DiplomacyV2RelationState state)
        {
            writer.Write((int)state.Personality);
            writer.Write(state.PrimaryLordId);
            WriteDecimal(writer, state.Trust);
            WriteDecimal(writer, state.Gratitude);
            WriteDecimal(writer, state.Respect);
            WriteDecimal(writer, state.Grudge);
            writer.Write((int)state.Stage);
            writer.Write((int)state.Agreement);
            writer.Write(state.AgreementUntilDay);
            writer.Write(state.LastStrategicDay);
            writer.Write(state.LastInteractionDay);
            writer.Write(state.LastHostileActDay);
            writer.Write(state.LastGiftGoodId);
            writer.Write(state.RepeatedGiftCount);
            writer.Write(state.FulfilledDemands);
            writer.Write(state.MissedDemands);
            writer.Write(state.BrokenAgreements);
            writer.Write(state.MaintenanceDueDay);
            writer.Write(state.MaintenanceWarningLevel);
            WriteDecimal(writer, state.StrategicLeverage);
            WriteDecimal(writer, state.LastCreditedGiftValue);
            writer.Write((int)state.LastEvent);
            writer.Write(state.LastEventDay);
            WriteDecimal(writer, state.Reliability);
            WriteDecimal(writer, state.TrustCeiling);
            WriteDecimal(writer, state.PositiveMomentum);
            WriteDecimal(writer, state.NegativeMomentum);
            writer.Write(state.LastPositiveEventDay);
            writer.Write(state.LastNegativeEventDay);
            writer.Write(state.LastNegotiationRequestDay);
            writer.Write(state.NegotiationRequestsWithoutGift);
            writer.Write(state.FailedNegotiations);
            writer.Write(state.ConsecutiveMissedDemands);
            writer.Write(state.HostileActs);
            writer.Write(state.ManualTreatyEnds);
            writer.Write(state.TreacherousAttacks);
            writer.Write(state.MilitaryIncursions);
            writer.Write(state.AllianceAbandonments);
            writer.Write(state.ObservedAllianceAbandonments);
            writer.Write(state.BreachPoints);
            writer.Write(state.LastMilitaryIncursionDay);
            WriteDecimal(writer, state.RestitutionOutstandingValue);
            writer.Write(state.AllianceTermsFulfilled);
            WriteDecimal(writer, state.StrategicThreat);
            WriteDecimal(writer, state.StrategicDependency);
            WriteDecimal(writer, state.CoalitionValue);
            writer.Write(state.CommonEnemyCoalitions);
            writer.Write(state.HostileCoalitions);
            writer.Write(state.PlayerAllianceCount);
            WriteDecimal(writer, state.MaintenanceCredit);
            WriteDecimal(writer, state.SupportValueSinceMaintenance);
            writer.Write(state.LastSupportDay);
            writer.Write(state.FulfilledSupportStreak);
            writer.Write(state.UltimatumsIssued);
            writer.Write(state.VariedGiftStreak);
            writer.Write((int)state.LastGiftCategory);
            WriteDecimal(writer, state.LifetimeCreditedGiftValue);
            writer.Write(state.TributeGoodId);
            writer.Write(state.TributeAmount);
            writer.Write(state.TributeIntervalDays);
            writer.Write(state.TributeNextDueDay);
            writer.Write(state.TributeMissedCycles);
            writer.Write(state.TributePaidCycles);
            writer.Write(state.TributeDefaults);
            writer.Write((int)state.VassalRole);
            writer.Write(state.VassalPlayerId);
            writer.Write(state.VassalOverlordPlayerId);
            writer.Write(state.VassalSinceDay);
            writer.Write(state.VassalEqualityRequestedDay);
            writer.Write(state.VassalStrengthEdgeDays);
            writer.Write(state.VassalReleases);
            writer.Write(state.VassalRebellions);
            writer.Write(state.VassalEqualityNextAllowedDay);
            writer.Write(state.PendingVassalOverlordPlayerId);
            writer.Write(state.PendingVassalTributeAmount);
            writer.Write(state.PendingVassalOfferDay);
            writer.Write(state.SubmissionPressureDays);
            writer.Write(state.SubmissionLastComparedDay);
            writer.Write(state.SubmissionNextOfferDay);
            writer.Write(state.SubmissionOfferPlayerId);
            writer.Write(state.SubmissionOfferLordId);
            writer.Write(state.SubmissionOfferTributeAmount);
            writer.Write(state.SubmissionOfferCreatedDay);
            writer.Write(state.SubmissionResponseDaysRemaining);
            writer.Write(state.SubmissionOfferAccepted);
            writer.Write(state.VassalEqualityResponseDaysRemaining);
            writer.Write(state.VassalEqualityLastResponseDay);
            writer.Write(state.SubmissionNextDemandDay);
            writer.Write((int)state.SubmissionOfferOrigin);
            writer.Write(state.TributeReassessmentPending);
            writer.Write(state.SubmissionAcceptancePending);
            writer.Write((int)state.PendingVassalAction);
            writer.Write(state.PendingVassalActionVassalPlayerId);
            writer.Write(state.PendingVassalActionOverlordPlayerId);
            writer.Write(state.PendingVassalActionSinceDay);
            writer.Write(state.PendingVassalActionRequestDay);
            writer.Write(state.PendingVassalActionQuoteAmount);
            writer.Write(state.PendingVassalActionReleaseCount);
            writer.Write((int)state.PendingRelationshipDecision);
            writer.Write(state.PendingRelationshipDecisionPlayerId);
            writer.Write(state.PendingRelationshipDecisionDay);
            WriteRelationshipContract(writer, state.PendingRelationshipDecisionContract);
            writer.Write(state.SubmissionPressureRuleVersion);
            writer.Write(state.ImportedFromV1);
            writer.Write(state.MigrationSourceVersion);
            // A null list is written as count 0, and the memories are sorted by GoodId so that
            // equal states give equal bytes. The count is not bounded here, but ReadAdvanced
            // rejects more than MaximumGiftMemories.
            DiplomacyV2GiftMemory[] memories = (state.GiftMemory ?? new List<DiplomacyV2GiftMemory>())
                .OrderBy(memory => memory.GoodId).ToArray();
            writer.Write(memories.Length);
            foreach (DiplomacyV2GiftMemory memory in memories)
            {
                writer.Write(memory.GoodId);
                writer.Write(memory.LastGiftDay);
                writer.Write(memory.ConsecutiveCount);
                WriteDecimal(writer, memory.RecentRawValue);
                WriteDecimal(writer, memory.LifetimeCreditedValue);
            }
        }

        /// <summary>
        /// A null contract is written as length -1. Otherwise the ASCII bytes are length-prefixed
        /// and must not exceed the decision module's maximum.
        /// </summary>
        private static void WriteRelationshipContract(BinaryWriter writer, string value)
        {
            if (value == null)
            {
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            if (bytes.Length > DiplomacyV2RelationshipDecisions.MaximumContractBytes)
            {
                throw new InvalidDataException("Relationship contract too long");
            }
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// A length of -1 means null. Any other length must be between 1 and the maximum, the bytes
        /// must all be present, and no byte may exceed 127.
        /// </summary>
        private static string ReadRelationshipContract(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length == -1)
            {
                return null;
            }
            if (length < 1 || length > DiplomacyV2RelationshipDecisions.MaximumContractBytes)
            {
                throw new InvalidDataException("Relationship contract length is invalid");
            }
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length || bytes.Any(b => b > 127))
            {
                throw new InvalidDataException("Relationship contract bytes are invalid");
            }
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Reads fields in groups gated by schema version. The first group is always present.
        /// Schema 3 and later add the reliability and strategy block, 4 adds tribute, and 5 adds
        /// vassalage, with extra fields at 6 through 10. Schema 11 adds the relationship decision,
        /// and 12 adds the rule version. Import flags and gift memory come last in every schema
        /// from 3 on.
        /// </summary>
        private static DiplomacyV2RelationState ReadAdvanced(BinaryReader reader, int schemaVersion)
        {
            DiplomacyV2RelationState state = new DiplomacyV2RelationState
            {
                Personality = (DiplomacyV2PersonalityKind)reader.ReadInt32(),
                PrimaryLordId = reader.ReadInt32(),
                Trust = ReadDecimal(reader),
                Gratitude = ReadDecimal(reader),
                Respect = ReadDecimal(reader),
                Grudge = ReadDecimal(reader),
                Stage = (DiplomacyV2NegotiationStage)reader.ReadInt32(),
                Agreement = (DiplomacyV2AgreementKind)reader.ReadInt32(),
                AgreementUntilDay = reader.ReadInt32(),
                LastStrategicDay = reader.ReadInt32(),
                LastInteractionDay = reader.ReadInt32(),
                LastHostileActDay = reader.ReadInt32(),
                LastGiftGoodId = reader.ReadInt32(),
                RepeatedGiftCount = reader.ReadInt32(),
                FulfilledDemands = reader.ReadInt32(),
                MissedDemands = reader.ReadInt32(),
                BrokenAgreements = reader.ReadInt32(),
                MaintenanceDueDay = reader.ReadInt32(),
                MaintenanceWarningLevel = reader.ReadInt32(),
                StrategicLeverage = ReadDecimal(reader),
                LastCreditedGiftValue = ReadDecimal(reader),
                LastEvent = (DiplomacyV2EventKind)reader.ReadInt32(),
                LastEventDay = reader.ReadInt32()
            };
            // Schema 2 blocks end right after the first group, with no import flags and no gift
            // memory. UpgradeSchema2State builds the missing values after all relations are read.
            if (schemaVersion < 3)
            {
                return state;
            }
            state.Reliability = ReadDecimal(reader);
            state.TrustCeiling = ReadDecimal(reader);
            state.PositiveMomentum = ReadDecimal(reader);
            state.NegativeMomentum = ReadDecimal(reader);
            state.LastPositiveEventDay = reader.ReadInt32();
            state.LastNegativeEventDay = reader.ReadInt32();
            state.LastNegotiationRequestDay = reader.ReadInt32();
            state.NegotiationRequestsWithoutGift = reader.ReadInt32();
            state.FailedNegotiations = reader.ReadInt32();
            state.ConsecutiveMissedDemands = reader.ReadInt32();
            state.HostileActs = reader.ReadInt32();
            state.ManualTreatyEnds = reader.ReadInt32();
            state.TreacherousAttacks = reader.ReadInt32();
            state.MilitaryIncursions = reader.ReadInt32();
            state.AllianceAbandonments = reader.ReadInt32();
            state.ObservedAllianceAbandonments = reader.ReadInt32();
            state.BreachPoints = reader.ReadInt32();
            state.LastMilitaryIncursionDay = reader.ReadInt32();
            state.RestitutionOutstandingValue = ReadDecimal(reader);
            state.AllianceTermsFulfilled = reader.ReadBoolean();
            state.StrategicThreat = ReadDecimal(reader);
            state.StrategicDependency = ReadDecimal(reader);
            state.CoalitionValue = ReadDecimal(reader);
            state.CommonEnemyCoalitions = reader.ReadInt32();
            state.HostileCoalitions = reader.ReadInt32();
            state.PlayerAllianceCount = reader.ReadInt32();
            state.MaintenanceCredit = ReadDecimal(reader);
            state.SupportValueSinceMaintenance = ReadDecimal(reader);
            state.LastSupportDay = reader.ReadInt32();
            state.FulfilledSupportStreak = reader.ReadInt32();
            state.UltimatumsIssued = reader.ReadInt32();
            state.VariedGiftStreak = reader.ReadInt32();
            state.LastGiftCategory = (DiplomacyV2GoodCategory)reader.ReadInt32();
            state.LifetimeCreditedGiftValue = ReadDecimal(reader);
            if (schemaVersion >= 4)
            {
                state.TributeGoodId = reader.ReadInt32();
                state.TributeAmount = reader.ReadInt32();
                state.TributeIntervalDays = reader.ReadInt32();
                state.TributeNextDueDay = reader.ReadInt32();
                state.TributeMissedCycles = reader.ReadInt32();
                state.TributePaidCycles = reader.ReadInt32();
                state.TributeDefaults = reader.ReadInt32();
            }
            if (schemaVersion >= 5)
            {
                // Schema 5 stored the role but not the party ids. For that schema, the ids keep
                // their constructed values until the normalization below runs.
                state.VassalRole = (DiplomacyV2VassalRole)reader.ReadInt32();
                if (schemaVersion >= 6)
                {
                    state.VassalPlayerId = reader.ReadInt32();
                    state.VassalOverlordPlayerId = reader.ReadInt32();
                }
                state.VassalSinceDay = reader.ReadInt32();
                state.VassalEqualityRequestedDay = reader.ReadInt32();
                state.VassalStrengthEdgeDays = reader.ReadInt32();
                state.VassalReleases = reader.ReadInt32();
                state.VassalRebellions = reader.ReadInt32();
                if (schemaVersion >= 7)
                {
                    state.VassalEqualityNextAllowedDay = reader.ReadInt32();
                }
                if (schemaVersion >= 8)
                {
                    state.PendingVassalOverlordPlayerId = reader.ReadInt32();
                    state.PendingVassalTributeAmount = reader.ReadInt32();
                    state.PendingVassalOfferDay = reader.ReadInt32();
                }
                if (schemaVersion >= 9)
                {
                    state.SubmissionPressureDays = reader.ReadInt32();
                    state.SubmissionLastComparedDay = reader.ReadInt32();
                    state.SubmissionNextOfferDay = reader.ReadInt32();
                    state.SubmissionOfferPlayerId = reader.ReadInt32();
                    state.SubmissionOfferLordId = reader.ReadInt32();
                    state.SubmissionOfferTributeAmount = reader.ReadInt32();
                    state.SubmissionOfferCreatedDay = reader.ReadInt32();
                    state.SubmissionResponseDaysRemaining = reader.ReadInt32();
                    state.SubmissionOfferAccepted = reader.ReadBoolean();
                    state.VassalEqualityResponseDaysRemaining = reader.ReadInt32();
                    state.VassalEqualityLastResponseDay = reader.ReadInt32();
                    if (schemaVersion >= 10)
                    {
                        state.SubmissionNextDemandDay = reader.ReadInt32();
                        state.SubmissionOfferOrigin = (DiplomacyV2SubmissionOfferOrigin)reader.ReadInt32();
                        state.TributeReassessmentPending = reader.ReadBoolean();
                        state.SubmissionAcceptancePending = reader.ReadBoolean();
                        state.PendingVassalAction = (DiplomacyV2VassalActionKind)reader.ReadInt32();
                        state.PendingVassalActionVassalPlayerId = reader.ReadInt32();
                        state.PendingVassalActionOverlordPlayerId = reader.ReadInt32();
                        state.PendingVassalActionSinceDay = reader.ReadInt32();
                        state.PendingVassalActionRequestDay = reader.ReadInt32();
                        state.PendingVassalActionQuoteAmount = reader.ReadInt32();
                        state.PendingVassalActionReleaseCount = reader.ReadInt32();
                    }
                    else
                    {
                        // Schema 9 saves have neither field. The origin is inferred: an offer
                        // player of 0 means None, and any other value means AiOffer.
                        // The next demand day copies the next offer day.
                        state.SubmissionOfferOrigin = state.SubmissionOfferPlayerId == 0
                            ? DiplomacyV2SubmissionOfferOrigin.None
                            : DiplomacyV2SubmissionOfferOrigin.AiOffer;
                        state.SubmissionNextDemandDay = state.SubmissionNextOfferDay;
                    }
                }
                // Contracts from schemas 5 and 6 are normalized once all their vassal fields are
                // read. Deserialize later runs NormalizeLegacyVassalContracts on them with the
                // whole save available.
                if (schemaVersion < 7)
                {
                    DiplomacyV2Vassalage.Normalize(state);
                    DiplomacyV2Tribute.Normalize(state);
                }
            }
            if (schemaVersion >= 11)
            {
                state.PendingRelationshipDecision = (DiplomacyV2RelationshipDecisionKind)reader.ReadInt32();
                state.PendingRelationshipDecisionPlayerId = reader.ReadInt32();
                state.PendingRelationshipDecisionDay = reader.ReadInt32();
                state.PendingRelationshipDecisionContract = ReadRelationshipContract(reader);
            }
            // Saves from schema 12 on carry the rule version here. Older saves restart submission
            // pressure instead: the days are set to 0 and the last compared day to -1, even for
            // schemas 9 to 11, which did read both values earlier.
            if (schemaVersion >= 12)
            {
                state.SubmissionPressureRuleVersion = reader.ReadInt32();
            }
            else
            {
                state.SubmissionPressureDays = 0;
                state.SubmissionLastComparedDay = -1;
            }
            state.ImportedFromV1 = reader.ReadBoolean();
            state.MigrationSourceVersion = reader.ReadInt32();
            // The count is checked before the list is allocated, so a corrupt value cannot size
            // it. For example, -1 or 22 throws.
            int memoryCount = reader.ReadInt32();
            if (memoryCount < 0 || memoryCount > MaximumGiftMemories)
            {
                throw new InvalidDataException("diplomacy V2 gift-memory count is invalid");
            }
            state.GiftMemory = new List<DiplomacyV2GiftMemory>(memoryCount);
            for (int i = 0; i < memoryCount; i++)
            {
                state.GiftMemory.Add(new DiplomacyV2GiftMemory
                {
                    GoodId = reader.ReadInt32(),
                    LastGiftDay = reader.ReadInt32(),
                    ConsecutiveCount = reader.ReadInt32(),
                    RecentRawValue = ReadDecimal(reader),
                    LifetimeCreditedValue = ReadDecimal(reader)
                });
            }
            return state;
        }

        /// <summary>
        /// decimal.GetBits returns four ints: three for the 96-bit integer and one holding scale
        /// and sign. Each decimal therefore takes 16 bytes, and ReadDecimal rebuilds it exactly.
        /// </summary>
        private static void WriteDecimal(BinaryWriter writer, decimal value)
        {
            foreach (int part in decimal.GetBits(value))
            {
                writer.Write(part);
            }
        }

        /// <summary>
        /// The decimal constructor throws ArgumentException when the flags word holds a scale above
        /// 28 or reserved bits. That is reported as InvalidDataException.
        /// </summary>
        private static decimal ReadDecimal(BinaryReader reader)
        {
            try
            {
                return new decimal(new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException("diplomacy V2 decimal is invalid", exception);
            }
        }

        /// <summary>
        /// A null value becomes the empty string. That gives zero bytes and is rejected, so every
        /// written id has 1 to 256 UTF-8 bytes.
        /// </summary>
        private static void WriteText(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length < 1 || bytes.Length > MaximumTextBytes)
            {
                throw new InvalidDataException("diplomacy V2 text length is invalid");
            }
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadText(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 1 || length > MaximumTextBytes)
            {
                throw new InvalidDataException("diplomacy V2 text length is invalid");
            }
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8 raises
            // DecoderFallbackException, which is an ArgumentException, instead of being replaced
            // silently. An id that does not decode cleanly therefore cannot match a base coalition
            // id by accident.
            UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
            return strictUtf8.GetString(bytes);
        }
    }
}
