namespace SydeTor.Coding.RepositorySearch;

/// <summary>
/// One saved local file index of a repository checkout: the files it holds with their hashes, and what was
/// left out and why. <see cref="Revision"/> changes with every commit of a new snapshot.
/// </summary>
public sealed record RepositoryIndexSnapshot(
    int Schema,
    string Revision,
    RepositoryIndexSource Source,
    string InventoryHash,
    IReadOnlyList<RepositoryIndexedFile> Files,
    IReadOnlyList<RepositoryExclusionGroup> Exclusions);

/// <summary>The checkout an index describes: its cache key (a SHA-256 of its identity) and working folder.</summary>
public sealed record RepositoryIndexSource(string Key, string WorkingRoot);

/// <summary>One indexed file: its path relative to the working folder, content hash and size in bytes.</summary>
public sealed record RepositoryIndexedFile(string RelativePath, string Sha256, long Length);

/// <summary>How many files one reason left out, with a few example paths.</summary>
public sealed record RepositoryExclusionGroup(RepositoryFileExclusion Reason, int Count, IReadOnlyList<string> Examples);
