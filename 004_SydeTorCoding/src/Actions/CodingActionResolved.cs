namespace SydeTor.Coding.Actions;

/// <summary>An action as listed: its definition with the placements in effect, personal hiding and the project approval state.</summary>
public sealed record CodingActionResolved(
    CodingActionDefinition Definition,
    IReadOnlyList<CodingActionPlacement> EffectivePlacements,
    bool HasPersonalOverride,
    bool Hidden,
    bool NeedsRepoApproval,
    string ContentSha256)
{
    public string Id => Definition.Id;

    public string Name => Definition.Name;

    public string? Description => Definition.Description;

    public CodingActionScope Scope => Definition.Scope;

    public CodingActionKind Kind => Definition.Kind;

    public bool IsDefaultInstalled => Definition.IsDefaultInstalled;

    /// <summary>Whether the action runs from the composer as <c>/id</c> (its id is its slash name): any action not hidden.</summary>
    public bool SupportsSlash => !Hidden;

    /// <summary>The first effective placement on <paramref name="surface"/>, or null when the action is not pinned there.</summary>
    public CodingActionPlacement? FindPlacement(CodingActionPlacementSurface surface)
        => EffectivePlacements.FirstOrDefault(p => p.Surface == surface);

    /// <summary>
    /// Whether the action is offered on <paramref name="surface"/> now: it is not hidden and one of its placements
    /// there holds in <paramref name="context"/> (after commits or pushes: once the work has left changes behind).
    /// </summary>
    public bool MatchesSurface(CodingActionPlacementSurface surface, CodingActionSurfaceContext context)
        => !Hidden && EffectivePlacements.Any(p => p.Surface == surface && p.When switch
        {
            CodingActionCondition.AfterCommitsOrPushes => context.HasPostWorkChanges,
            _ => true,
        });
}
