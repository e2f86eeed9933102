/*
 * Turns a goal's saved tool receipts and its last answer into ledger entries, newest first. Each
 * receipt is classified in a fixed order: unsettled outcome, then error, then outside action, then
 * a test-like tool name, then read versus edit. Its result (or the compacted excerpt) gives a
 * one-line summary and up to five links, and only edit entries get file paths, read from the
 * call's input JSON. Entries sort by receipt sequence, and the answer takes the highest key so it
 * always comes first.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Turns a goal's receipts, and its last answer, into ledger entries, newest first.</summary>
public sealed partial class CodingGoalLedgerBuilder
{
    /// <summary>
    /// Input property names that hold a single file path, matched ignoring case; a "paths" array is
    /// read separately in Files.
    /// </summary>
    private static readonly string[] PathFields = ["path", "file", "filePath", "target"];

    /// <summary>
    /// The goal's entries: one per tool call (reads only with <paramref name="includeObservations"/>) and one
    /// for its last answer, newest first.
    /// </summary>
    public IReadOnlyList<CodingGoalLedgerEntry> Build(ContinualObjectiveSnapshot goal, bool includeObservations)
    {
        ArgumentNullException.ThrowIfNull(goal);
        // Each entry carries its sort key, the receipt Sequence, so the final order does not
        // depend on the order of goal.Receipts.
        var entries = new List<(long Order, CodingGoalLedgerEntry Entry)>();
        foreach (var receipt in goal.Receipts)
        {
            // The whole receipt list is passed because NeedsInspection judges one receipt against
            // the others.
            var kind = KindOf(receipt, goal.Receipts);
            // Filtering comes after classification, so a read-only call that failed or is
            // unsettled still shows as Failed or Uncertain.
            if (kind == CodingGoalLedgerKind.Observation && !includeObservations) continue;
            // With neither a full result nor an excerpt, the entry has a null summary and no
            // links.
            var result = receipt.Result ?? receipt.CompactedResult?.Excerpt;
            // The key joins attempt and call id, for example "3/call_7", so a call id reused in
            // another attempt stays distinct.
            entries.Add((receipt.Sequence, new CodingGoalLedgerEntry(
                receipt.Attempt + "/" + receipt.ToolCallId,
                receipt.Attempt,
                receipt.CompletedAtUtc ?? receipt.StartedAtUtc,
                kind,
                receipt.ToolName,
                FirstLine(result),
                receipt.LocalProcessCompleted || receipt.HostResolution?.Outcome == ContinualReceiptResolutionOutcome.Done,
                Links(result),
                kind == CodingGoalLedgerKind.Edit ? Files(receipt.InputJson) : [])));
        }
        // The answer's order key is long.MaxValue, so it sorts ahead of every receipt; it is never
        // marked host-verified.
        if (!string.IsNullOrWhiteSpace(goal.LastOutput))
            entries.Add((long.MaxValue, new CodingGoalLedgerEntry("response/" + goal.AttemptCount, goal.AttemptCount, goal.UpdatedAtUtc,
                CodingGoalLedgerKind.Response, "Answer", FirstLine(goal.LastOutput), false, Links(goal.LastOutput), [])));
        // OrderByDescending is stable, so receipts with equal sequences keep their original
        // relative order.
        return entries.OrderByDescending(entry => entry.Order).Select(entry => entry.Entry).ToArray();
    }

    private static CodingGoalLedgerKind KindOf(ContinualToolReceipt receipt, IReadOnlyList<ContinualToolReceipt> receipts)
    {
        // Check order decides ties: an unsettled outcome wins over an error, an error over an
        // outside action, and the name check over read/edit.
        if (ContinualReceiptResolutionPolicy.NeedsInspection(receipt, receipts)) return CodingGoalLedgerKind.Uncertain;
        if (receipt.IsError) return CodingGoalLedgerKind.Failed;
        if (receipt.SideEffect == ContinualSideEffectClass.ExternalAction) return CodingGoalLedgerKind.Delivery;
        var name = receipt.ToolName.ToLowerInvariant();
        // A plain substring test on the lowercased name, so any name containing one of these
        // words, even inside a longer word, counts as Test.
        if (name.Contains("test") || name.Contains("build") || name.Contains("shell") || name.Contains("exec") || name.Contains("run"))
            return CodingGoalLedgerKind.Test;
        return receipt.SideEffect == ContinualSideEffectClass.ReadOnly ? CodingGoalLedgerKind.Observation : CodingGoalLedgerKind.Edit;
    }

    private static string? FirstLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Leading blank lines are trimmed first, Split stops after the first newline, and the
        // second Trim drops a trailing "\r"; longer lines are cut to 200 characters.
        var line = text.Trim().Split('\n', 2)[0].Trim();
        return line.Length <= 200 ? line : line[..200];
    }

    /// <summary>
    /// Trailing '.', ',', ')' and ';' are stripped in any combination, duplicates removed by exact
    /// text, and the first five kept in match order; label and URL are the same string.
    /// </summary>
    private static IReadOnlyList<CodingGoalLedgerLink> Links(string? text) =>
        text is null
            ? []
            : UrlPattern().Matches(text).Select(match => match.Value.TrimEnd('.', ',', ')', ';')).Distinct(StringComparer.Ordinal).Take(5)
                .Select(url => new CodingGoalLedgerLink(url, url)).ToArray();

    private static IReadOnlyList<string> Files(string? inputJson)
    {
        // Empty input, a non-object root, or JSON that fails to parse all give no files rather
        // than an error.
        if (string.IsNullOrWhiteSpace(inputJson)) return [];
        try
        {
            using var document = JsonDocument.Parse(inputJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return [];
            var files = new List<string>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A "path"-like property counts only when its value is a string; other value kinds
                // are skipped silently.
                if (PathFields.Contains(property.Name, StringComparer.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                    files.Add(property.Value.GetString()!);
                else if (property.Name.Equals("paths", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Array)
                    files.AddRange(property.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!));
            }
            // Empty strings are dropped and duplicates removed by exact, case-sensitive text,
            // keeping first-seen order.
            return files.Where(file => file.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Stops at whitespace, quotes and angle brackets, so a URL inside HTML or a quoted string ends
    /// at the delimiter.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s""'<>]+")]
    private static partial Regex UrlPattern();
}
