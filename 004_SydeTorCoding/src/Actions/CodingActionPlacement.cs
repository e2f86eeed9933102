namespace SydeTor.Coding.Actions;

/// <summary>The surfaces an action can be pinned to.</summary>
public enum CodingActionPlacementSurface
{
    CommandPalette,
    ResultsFooter,
    ToolsRail,
    AgentTool,
    Sidebar,
    Rail = ToolsRail,
    AfterResult = ResultsFooter
}

/// <summary>When a placed action is offered on its surface.</summary>
public enum CodingActionCondition
{
    Always,
    AfterCommitsOrPushes
}

/// <summary>One pin of an action on a surface, shown when <paramref name="When"/> holds, in <paramref name="Order"/>.</summary>
public sealed record CodingActionPlacement(
    CodingActionPlacementSurface Surface,
    CodingActionCondition When = CodingActionCondition.Always,
    int Order = 0);

/// <summary>A personal replacement of an action's placements (or its hiding) for one scope and repository key.</summary>
public sealed record CodingActionPlacementOverride(
    string ActionId,
    CodingActionScope Scope,
    string? RepositoryKey,
    IReadOnlyList<CodingActionPlacement> Placements,
    bool Hidden,
    DateTimeOffset UpdatedUtc);
