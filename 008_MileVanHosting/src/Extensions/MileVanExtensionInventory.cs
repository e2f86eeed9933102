using SydeTor.Coding.Extensions;

namespace MileVan.Hosting.Extensions;

/// <summary>Everything a self-contained checkout can make active — commands, skills, user-level hooks, repository owned hooks — separated by source (Gate 6).</summary>
public sealed record MileVanExtensionInventory(
    IReadOnlyList<CustomCommand> Commands,
    IReadOnlyList<CodingSkill> Skills,
    IReadOnlyList<CodingHook> UserHooks,
    RepoHookInspection RepositoryHooks);
