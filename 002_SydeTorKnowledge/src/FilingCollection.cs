using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Knowledge;

/// <summary>Host-verified original inventory and explicit collection decisions.</summary>
public static class FilingCollection
{
    /// <summary>Adds duplicate decisions only where a reviewed or directly excluded original
    /// has the same current bytes. That original remains the auditable source.</summary>
    public static IReadOnlyList<FilingCollectionDecision> CompleteDuplicates(
        IReadOnlyList<FilingCollectionFile> files,
        IReadOnlyList<FilingCollectionDecision> decisions)
    {
        // A null decision list counts as empty. The copy keeps the caller's decisions in their
        // order, and new duplicate decisions are appended after them.
        var result = (decisions ?? []).ToList();
        // Decisions are grouped by source so that a source with several decisions shows up as an
        // array longer than one, and then no longer counts as directly excluded.
        var proposed = result.GroupBy(d => d.Source, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // Files with a blank hash are never paired, and hashes are compared ordinally, so hex
        // strings that differ only in case do not match.
        foreach (var group in files.Where(f => !string.IsNullOrWhiteSpace(f.Sha256))
                                   .GroupBy(f => f.Sha256, StringComparer.Ordinal))
        {
            // The original prefers reviewed files, because descending order on a bool puts true
            // first, and then the ordinally smallest identity. For example, in a group of B
            // (reviewed) and A (excluded with a reason), B is chosen; in a group of C and A, both
            // excluded, A is chosen.
            var original = group
                .Where(f => f.Reviewed || (proposed.TryGetValue(f.Identity, out var p) &&
                    p.Length == 1 && p[0].Disposition == "excluded" &&
                    !string.IsNullOrWhiteSpace(p[0].Reason)))
                .OrderByDescending(f => f.Reviewed).ThenBy(f => f.Identity, StringComparer.Ordinal)
                .FirstOrDefault();
            if (original is null)
                continue;
            // The original never receives a decision here, because it is either reviewed or
            // already has one. Files that already have any decision keep it.
            foreach (var duplicate in group.Where(f => !f.Reviewed && !proposed.ContainsKey(f.Identity)))
                result.Add(new FilingCollectionDecision(duplicate.Identity, "duplicate",
                    "Host verified identical original bytes.", original.Identity));
        }
        return result;
    }

    public static IReadOnlyList<FilingIssue> Validate(
        IReadOnlyList<FilingCollectionFile> files,
        IReadOnlyList<FilingCollectionDecision> decisions)
    {
        var issues = new List<FilingIssue>();
        // Identities must be unique, because ToDictionary throws on a repeated key.
        var originals = files.ToDictionary(f => f.Identity, StringComparer.Ordinal);
        var proposed = (decisions ?? System.Array.Empty<FilingCollectionDecision>()).GroupBy(d => d.Source, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // This uses the same test as CompleteDuplicates, so the duplicates generated there point
        // at targets that pass this check.
        bool ReviewedOrDirectlyExcluded(FilingCollectionFile target) => target.Reviewed ||
            (proposed.TryGetValue(target.Identity, out var p) && p.Length == 1 &&
             p[0].Disposition == "excluded" && !string.IsNullOrWhiteSpace(p[0].Reason));

        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file.Sha256))
                issues.Add(new(file.Identity, "Current original bytes were not verified."));
            // A reviewed file with any decision at all is flagged, and its other checks are
            // skipped.
            if (file.Reviewed)
            {
                if (proposed.ContainsKey(file.Identity))
                    issues.Add(new(file.Identity, "Reviewed evidence cannot also be excluded."));
                continue;
            }
            // Both a missing decision and more than one decision fail here.
            if (!proposed.TryGetValue(file.Identity, out var matches) || matches.Length != 1)
            {
                issues.Add(new(file.Identity, "This attachment has no unique collection decision. Review it or explain its exclusion."));
                continue;
            }
            var decision = matches[0];
            // The reason is required for both dispositions. CompleteDuplicates fills it in for the
            // decisions it generates.
            if (string.IsNullOrWhiteSpace(decision.Reason))
                issues.Add(new(file.Identity, "An exclusion reason is required."));
            if (decision.Disposition == "duplicate")
            {
                // The target must itself be reviewed or directly excluded, so a duplicate of a
                // duplicate fails. Equal hashes with a nonblank file hash also guarantee that the
                // target's hash is nonblank.
                if (decision.DuplicateOf is null || !originals.TryGetValue(decision.DuplicateOf, out var target) ||
                    !ReviewedOrDirectlyExcluded(target) || target.Identity == file.Identity ||
                    string.IsNullOrWhiteSpace(file.Sha256) || target.Sha256 != file.Sha256)
                    issues.Add(new(file.Identity, "A duplicate must match current bytes of a reviewed attachment or a directly excluded original requiring independent audit; chains and names are insufficient."));
            }
            else if (decision.Disposition != "excluded")
                issues.Add(new(file.Identity, "Use excluded or duplicate; relevant originals must be linked and reviewed."));
        }
        // These keys come from decisions whose source matches no file in the inventory.
        foreach (var extra in proposed.Keys.Where(k => !originals.ContainsKey(k)))
            issues.Add(new(extra, "Collection decision is outside the current attachment inventory."));
        return issues;
    }
}
