namespace SydeTor.Coding.Ide;

/// <summary>An open session a selection may go to: its repository, last activity and whether it is top-level.</summary>
public sealed record IdeSessionCandidate(string Id, string RepositoryRoot, DateTime LastActivityUtc, bool TopLevel);

/// <summary>Chooses the session an editor selection goes to.</summary>
public static class IdeSessionRouter
{
    /// <summary>
    /// The session whose repository holds <paramref name="file"/>: the preferred one when it does, else the
    /// top-level session of the innermost such repository with the latest activity; null when none holds it.
    /// </summary>
    public static IdeSessionCandidate? Choose(IReadOnlyList<IdeSessionCandidate> candidates, string file, string? preferredId)
    {
        var holding = candidates.Where(c => EditorPathPolicy.IsUnder(file, c.RepositoryRoot)).ToList();
        return holding.FirstOrDefault(c => c.Id == preferredId)
            ?? holding.Where(c => c.TopLevel)
                .OrderByDescending(c => Path.GetFullPath(c.RepositoryRoot).Length)
                .ThenByDescending(c => c.LastActivityUtc)
                .FirstOrDefault();
    }
}
