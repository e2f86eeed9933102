/*
 * Declares two positional records, compared by value, describing a transferred file and the
 * receipt of a completed transfer.
 */
using System;

namespace MileVan.Hosting.Goals;

public sealed record CodingGoalTransferFile(string RelativePath, string Sha256, long Length);

/// <summary>
/// Construction performs no validation, so any counts or version pass through unchanged.
/// </summary>
public sealed record CodingGoalTransferReceipt(
    string TransferId,
    Guid GoalId,
    string ConversationId,
    string SourceProfile,
    string DestinationProfile,
    string SnapshotDigest,
    long DestinationVersion,
    int CopiedFiles,
    int PreservedConversations,
    DateTimeOffset CompletedAtUtc);
