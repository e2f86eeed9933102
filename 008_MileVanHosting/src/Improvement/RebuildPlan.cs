namespace MileVan.Hosting.Improvement;

/// <summary>
/// How milevan rebuilds itself after the self-improvement branches are merged.
/// Swarm decides the RepositoryRoot, ExecutablePath, Layout, BuildCommand and BuildArguments:
///   - self-hosted host  => dotnet build the host <c>.csproj</c> (RepositoryRoot is the repo);
///   - installed          => dotnet build the whole repo, then kill + start the tool;
///   - unknown            => not possible (we report that, we do not guess).
/// </summary>
public sealed record RebuildPlan(
    bool Possible, string Message, string? RepositoryRoot, string? ExecutablePath, string Layout, string? BuildCommand, IReadOnlyList<string>? BuildArguments)
{
    /// <summary>
    /// When not possible, only Message is returned; otherwise BuildArguments must be non-null.
    /// Arguments containing a space are wrapped in quotes, so "a b" becomes "\"a b\"", but embedded
    /// quotes are not escaped.
    /// </summary>
    public string Describe() => Possible is false ? Message
        : $"{BuildCommand} " + string.Join(' ', BuildArguments!.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
}
