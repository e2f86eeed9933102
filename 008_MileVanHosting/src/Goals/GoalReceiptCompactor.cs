/*
 * Records that describe goal receipt compaction: one goal's result with receipt and byte counts,
 * log sizes before and after, and held-receipt counts by retention hold, plus a run summary and a
 * store file entry.
 */
using SydeTor.Agent.Continual;
using System;
using System.Collections.Generic;

namespace MileVan.Hosting.Goals;

public sealed record GoalReceiptCompactionResult(
    Guid GoalId, ContinualReceiptRetentionHold GoalHold, int ReceiptsCompacted, long BytesCompacted,
    long LogBytesBefore, long LogBytesAfter, bool LogRewritten,
    IReadOnlyDictionary<ContinualReceiptRetentionHold, int> Held)
{
    /// <summary>
    /// A rewritten log counts as a change even when zero receipts were compacted.
    /// </summary>
    public bool Changed => ReceiptsCompacted > 0 || LogRewritten;
}

public sealed record GoalCompactionRun(
    DateTimeOffset AtUtc, Guid GoalId, int Receipts, long BytesCompacted, long LogBytesBefore, long LogBytesAfter,
    string Policy);

public sealed record GoalStoreFile(string Path, long Bytes, string Kind);
