namespace SydeTor.Coding.RepositorySearch;

/// <summary>Keeps the latest local file index of each repository checkout between runs.</summary>
public interface IRepositoryFileIndexCache
{
    /// <summary>The saved index under <paramref name="key"/>, or null when none is usable.</summary>
    Task<RepositoryIndexSnapshot?> ReadAsync(string key, CancellationToken ct);

    /// <summary>Saves <paramref name="snapshot"/> only when the saved revision is still <paramref name="expectedRevision"/>.</summary>
    Task<bool> TryCommitAsync(RepositoryIndexSnapshot snapshot, string expectedRevision, CancellationToken ct);
}
