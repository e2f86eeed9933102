namespace SydeTor.Coding.RepositorySearch;

/// <summary>The C# project files of a checkout, by path from its top folder; <see cref="More"/> when some were left off.</summary>
public sealed record RepositoryCSharpProjects(IReadOnlyList<string> Paths, bool More);

/// <summary>Whether a hit declares its symbol or uses it.</summary>
public enum RepositorySymbolRole
{
    Definition,
    Reference,
}

/// <summary>Where to go from a hit: the symbol's declarations, or every use of it.</summary>
public enum RepositorySymbolAction
{
    Definition,
    References,
}

/// <summary>A place in a saved C# file: its path from the checkout's top folder, and the 1-based line and column.</summary>
public sealed record RepositorySymbolLocation(string Path, int Line, int Column);

/// <summary>The source a symbol result was read from: the checkout, the project and a fingerprint of its saved C# files.</summary>
public sealed record RepositorySymbolRevision(RepositoryIndexSource Source, string ProjectPath, string Fingerprint);

/// <summary>One symbol hit: its name, display signature, role and place, and whether its uses can be looked up.</summary>
public sealed record RepositorySymbolHit(string Name, string Signature, RepositorySymbolRole Role, RepositorySymbolLocation Location, bool CanFindReferences);

/// <summary>
/// A symbol search or navigation: the revision checked, when, how many saved files it read, whether the
/// project compiled with errors, the hits and whether more were found than are shown.
/// </summary>
public sealed record RepositorySymbolResult(
    RepositorySymbolRevision Revision,
    DateTimeOffset CheckedAt,
    int SourceFiles,
    bool HasCompilerErrors,
    IReadOnlyList<RepositorySymbolHit> Hits,
    bool More);
