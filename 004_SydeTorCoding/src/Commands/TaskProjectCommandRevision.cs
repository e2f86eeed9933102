namespace SydeTor.Coding.Commands;

/// <summary>
/// A saved project command of one task: its revision (counting saves), the project metadata it was reviewed
/// against, the physical folder it was saved for, and the reviewed definition.
/// </summary>
public sealed record SavedTaskProjectCommand(
    long Revision,
    string MetadataFingerprint,
    string DirectoryIdentity,
    TaskProjectCommandDefinition Definition);

/// <summary>
/// What a task's project command is now: the discovered candidate, the store key it is saved under, the saved
/// revision (0 when only discovered) and definition, and whether it must be saved again before it runs (its
/// project file or folder changed since the review, or it was never saved).
/// </summary>
public sealed record TaskProjectCommandRevision(
    ProjectCommandCandidate Candidate,
    string Key,
    long Revision,
    TaskProjectCommandDefinition Definition,
    bool RequiresSave)
{
    /// <summary>
    /// The revision of <paramref name="candidate"/> given its saved entry, if any. A saved entry needs a new save
    /// when the project metadata or the physical folder under <paramref name="workingDirectory"/> differs from
    /// the review.
    /// </summary>
    public static TaskProjectCommandRevision Observe(
        ProjectCommandCandidate candidate, string key, SavedTaskProjectCommand? entry, string workingDirectory)
    {
        if (entry is null) return new(candidate, key, 0, TaskProjectCommandDefinition.From(candidate), true);
        bool moved;
        try { moved = entry.Definition.ObserveDirectory(workingDirectory).Identity != entry.DirectoryIdentity; }
        catch (ArgumentException) { moved = true; }
        return new(candidate, key, entry.Revision, entry.Definition,
            moved || entry.MetadataFingerprint != candidate.MetadataFingerprint);
    }

    /// <summary>Throws unless this is still the revision <paramref name="expected"/> was read at, for the same command.</summary>
    public void RequireBaseline(TaskProjectCommandRevision expected)
    {
        if (expected.Key != Key || expected.Revision != Revision)
            throw new InvalidOperationException("The saved command changed. Review the latest revision.");
    }

    /// <summary>Throws unless the command was saved and its review still holds.</summary>
    public void RequireRunnable()
    {
        if (Revision == 0)
            throw new InvalidOperationException("Review and save this command before running it.");
        if (RequiresSave)
            throw new InvalidOperationException("The project file or folder changed since the review. Review and save the command again.");
    }
}
