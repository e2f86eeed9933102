namespace SydeTor.Coding.Memory;

/// <summary>The outcome of applying or discarding a proposal, with a message for the person.</summary>
public sealed record RepoMemoryProposalResult(bool Ok, string Message);

/// <summary>Review actions on repository memory proposals: apply (append the entry to the repository file) or discard.</summary>
public static class RepoMemoryProposals
{
    /// <summary>True when both paths name the same repository root (full path, trailing separators ignored).</summary>
    public static bool SameRoot(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(Normalize(left), Normalize(right), comparison);
    }

    /// <summary>
    /// Appends the proposal's entry to its repository file and marks it applied. Refused while repo
    /// memory is off, when the proposal is closed or changed since <paramref name="expectedVersion"/>,
    /// or when its path leaves the repository.
    /// </summary>
    public static async Task<RepoMemoryProposalResult> ApplyAsync(IRepoMemoryProposalStore store, Guid id, long expectedVersion, RepoMemoryOptions options, CancellationToken ct = default)
    {
        if (!options.Enabled)
            return new(false, "Repository memory is off (Coding:RepoMemory:Enabled).");
        var proposal = await store.GetAsync(id, ct).ConfigureAwait(false);
        if (proposal is null)
            return new(false, "The proposal no longer exists; the list was refreshed.");
        if (proposal.Version != expectedVersion || proposal.Status != RepoMemoryProposalStatus.Proposed)
            return new(false, "The proposal changed since it was listed; the list was refreshed.");
        if (proposal.Entry.Length > options.MaxEntryCharacters)
            return new(false, $"The entry is longer than {options.MaxEntryCharacters} characters.");

        var root = Normalize(proposal.RepositoryRoot);
        var target = Path.GetFullPath(Path.Combine(root, proposal.RelativePath));
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return new(false, "The proposal's file is outside its repository.");

        var updated = await store.SetStatusAsync(id, expectedVersion, RepoMemoryProposalStatus.Applied, null, ct).ConfigureAwait(false);
        if (updated is null)
            return new(false, "The proposal changed since it was listed; the list was refreshed.");

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var existing = File.Exists(target) ? await File.ReadAllTextAsync(target, ct).ConfigureAwait(false) : "";
        var separator = existing.Length == 0 || existing.EndsWith('\n') ? "" : "\n";
        await File.AppendAllTextAsync(target, separator + proposal.Entry.TrimEnd() + "\n", ct).ConfigureAwait(false);
        return new(true, $"Added to {proposal.RelativePath}.");
    }

    /// <summary>Marks the proposal discarded; nothing in the repository changes.</summary>
    public static async Task<RepoMemoryProposalResult> DiscardAsync(IRepoMemoryProposalStore store, Guid id, long expectedVersion, CancellationToken ct = default)
    {
        var updated = await store.SetStatusAsync(id, expectedVersion, RepoMemoryProposalStatus.Discarded, "Discarded by you.", ct).ConfigureAwait(false);
        return updated is null
            ? new(false, "The proposal changed or no longer exists; the list was refreshed.")
            : new(true, "Proposal discarded.");
    }

    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
