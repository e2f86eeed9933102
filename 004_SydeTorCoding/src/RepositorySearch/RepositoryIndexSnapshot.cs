namespace SydeTor.Coding.RepositorySearch;

/// <summary>
/// One saved local file index of a repository checkout: the files it holds with their hashes, and what was
/// left out and why. <see cref="Revision"/> changes with every commit of a new snapshot; <see cref="RefreshedAt"/>
/// is when the files were read.
/// </summary>
public sealed record RepositoryIndexSnapshot(
    int Schema,
    string Revision,
    RepositoryIndexSource Source,
    string InventoryHash,
    IReadOnlyList<RepositoryIndexedFile> Files,
    IReadOnlyList<RepositoryExclusionGroup> Exclusions,
    DateTimeOffset? RefreshedAt = null);

/// <summary>
/// The checkout an index describes: its cache key (a SHA-256 of its identity), working folder, and the branch
/// (a full ref, null when HEAD is detached) and commit (null while unborn) it was at.
/// </summary>
public sealed record RepositoryIndexSource(string Key, string WorkingRoot, string? Branch = null, string? Commit = null);

/// <summary>One indexed file: its path relative to the working folder, content hash and size in bytes.</summary>
public sealed record RepositoryIndexedFile(string RelativePath, string Sha256, long Length);

/// <summary>How many files one reason left out, with a few example paths.</summary>
public sealed record RepositoryExclusionGroup(RepositoryFileExclusion Reason, int Count, IReadOnlyList<string> Examples);
