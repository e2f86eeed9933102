/*
 * Applies an audit's verdict to a context pack without running a search. RepairAsync returns the
 * pack unchanged when it has no items or the audit has no issues. Otherwise BuildPlanFromAudit
 * turns the audit's issues into lists of item ids to remove or demote. ApplyPlan then drops item
 * ids the pack does not contain and applies the removals, demotions and promotions. It re-sorts
 * the items, keeps only the sources the remaining items still cite, and re-estimates the token
 * count. All work is synchronous, and each call returns an already completed task.
 */
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>
/// Applies a <see cref="ContextPackAuditResult"/> mechanically. The audit judgment is expressed
/// through item roles (remove/demote/prioritize); this service never fabricates a source, item text,
/// or evidence target, and it runs no search.
/// </summary>
public sealed class DeterministicContextPackRepairService : IContextPackRepairService
{
    public Task<ContextPack> RepairAsync(
        ContextPackRequest request,
        ContextPack pack,
        ContextPackAuditResult audit,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(audit);

        // Returns the caller's own pack instance when there is nothing to repair, so no plan is
        // built.
        if (pack.Items.Count == 0 || audit.Issues.Count == 0)
            return Task.FromResult(pack);

        var plan = BuildPlanFromAudit(audit);
        return Task.FromResult(ApplyPlan(pack, plan));
    }

    public static ContextPackRepairPlan BuildPlanFromAudit(ContextPackAuditResult audit)
    {
        ArgumentNullException.ThrowIfNull(audit);

        // Sets only the remove and demote lists, so prioritization happens only when a caller
        // passes its own plan to ApplyPlan. Ids are trimmed, blank ones are dropped, and
        // duplicates that differ only in case collapse into one.
        return new ContextPackRepairPlan
        {
            RemoveItemIds = audit.Issues
                .Where(issue => string.Equals(issue.SuggestedAction, "remove-item", StringComparison.OrdinalIgnoreCase))
                .Select(issue => issue.ItemId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            DemoteItemIds = audit.Issues
                .Where(issue => string.Equals(issue.SuggestedAction, "demote-item", StringComparison.OrdinalIgnoreCase))
                .Select(issue => issue.ItemId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    public static ContextPack ApplyPlan(ContextPack pack, ContextPackRepairPlan plan)
    {
        ArgumentNullException.ThrowIfNull(pack);
        if (plan is null || pack.Items.Count == 0)
            return pack;

        // Items with blank ids are left out of this set, so a plan can never target them.
        var validItemIds = pack.Items
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Ids that match no item in the pack are discarded here, so stale audit ids have no
        // effect.
        var removeIds = CleanIds(plan.RemoveItemIds, validItemIds);
        var demoteIds = CleanIds(plan.DemoteItemIds, validItemIds);
        var prioritizeIds = CleanIds(plan.PrioritizeItemIds, validItemIds);

        if (removeIds.Count == 0 && demoteIds.Count == 0 && prioritizeIds.Count == 0)
            return pack;

        // Never remove every item; fall back to no removal rather than produce an empty grounding packet.
        var removable = pack.Items.Any(item => !removeIds.Contains(item.Id))
            ? removeIds
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // If the removal set was emptied because it covered every item, and there are no demotions
        // or promotions, the pack comes back unchanged. For example, items A and B with remove {A,
        // B} return the original pack.
        if (removable.Count == 0 && demoteIds.Count == 0 && prioritizeIds.Count == 0)
            return pack;

        // Removal is applied before demotion, so an id that is both removed and demoted is simply
        // removed. After that, the sort puts prioritized items first, then orders by relevance,
        // confidence, actionability and newest ObservedAt. Ordinal Id is the final tiebreak, which
        // keeps the output order deterministic.
        var items = pack.Items
            .Where(item => !removable.Contains(item.Id))
            .Select(item =>
            {
                // Demotion is checked before prioritization, so an id in both sets is demoted yet
                // still sorts first. For example, a relevance of 0.8 becomes 0.464, and 0.01 would
                // become 0.0058 but is clamped up to 0.01.
                if (demoteIds.Contains(item.Id))
                {
                    return item with
                    {
                        Relevance = Math.Clamp(item.Relevance * 0.58, 0.01, 1.0),
                        Tags = AppendTag(item.Tags, "audit-demoted")
                    };
                }

                if (prioritizeIds.Contains(item.Id))
                {
                    // Raises relevance to at least 0.9. For example, 0.5 becomes 0.9, 0.95 stays
                    // 0.95, and 1.3 is clamped to 1.0.
                    return item with
                    {
                        Relevance = Math.Clamp(Math.Max(item.Relevance, 0.9), 0.01, 1.0),
                        Tags = AppendTag(item.Tags, "audit-prioritized")
                    };
                }

                return item;
            })
            .OrderByDescending(item => prioritizeIds.Contains(item.Id))
            .ThenByDescending(item => item.Relevance)
            .ThenByDescending(item => item.Confidence)
            .ThenByDescending(item => item.IsActionable)
            .ThenByDescending(item => item.ObservedAt)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();

        // For duplicate source ids, differing only in case or not, the first source wins.
        var sourceById = pack.Sources
            .Where(source => !string.IsNullOrWhiteSpace(source.Id))
            .GroupBy(source => source.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Keeps sources in the order the sorted items first cite them. Sources that no remaining
        // item cites are dropped, including ones no item cited before the repair.
        var usedSourceIds = items
            .SelectMany(item => item.SourceIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(sourceById.ContainsKey)
            .Select(id => sourceById[id])
            .ToArray();

        // Recomputes the token estimate from the total text length of the remaining items.
        return pack with
        {
            Items = items,
            Sources = usedSourceIds,
            EstimatedTokens = ContextPackTrimmer.EstimateTokens(items.Sum(item => item.Text.Length))
        };
    }

    /// <summary>
    /// A null candidate list yields an empty set. Ids are trimmed before they are checked against
    /// the pack.
    /// </summary>
    private static HashSet<string> CleanIds(IEnumerable<string>? candidateIds, HashSet<string> validIds)
    {
        if (candidateIds is null)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return candidateIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Where(validIds.Contains)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> AppendTag(IReadOnlyList<string> tags, string tag)
    {
        // Returns the same list if the tag is already present under any casing, so repeated
        // repairs never duplicate it.
        if (!tags.Any(existing => existing.Equals(tag, StringComparison.OrdinalIgnoreCase)))
            return tags.Concat([tag]).ToArray();

        return tags;
    }
}
