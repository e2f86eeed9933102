using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.Coding.Routing;

/// <summary>
/// One execution lane: a named provider and model a coding turn can be routed to. Lanes are tried
/// in <see cref="Priority"/> order; a native lane hands the turn to a provider's own CLI agent.
/// </summary>
public sealed record CodingLane(string Name, string Provider, string Model)
{
    /// <summary>Provider ids of native CLI agents end with this suffix (CodexNative, ClaudeCodeNative...).</summary>
    public const string NativeProviderSuffix = "Native";

    /// <summary>Human description shown next to the lane.</summary>
    public string? Description { get; init; }

    /// <summary>Lower values are tried first.</summary>
    public int Priority { get; init; }

    /// <summary>Tried first when another lane declines a request.</summary>
    public bool PreferOnDecline { get; init; }

    /// <summary>The model is known to refuse less often than the default lanes.</summary>
    public bool ReducedRefusal { get; init; }

    /// <summary>Where the lane's model runs, as its reviewed endpoint tells.</summary>
    public CodingModelLocation ModelLocation { get; init; }

    /// <summary>Group the lane is listed under in pickers (for example "Venice API"), or null.</summary>
    public string? SelectionGroup { get; init; }

    /// <summary>The exact installed model artifact the lane is bound to, when it is one.</summary>
    public OllamaArtifactBinding? ArtifactBinding { get; init; }

    /// <summary>Key under which lanes that share one backend share their health, or null for the lane alone.</summary>
    public string? HealthKey { get; init; }

    /// <summary>The key a health tracker files this lane under: <see cref="HealthKey"/>, else the lane name.</summary>
    public string HealthKeyOrName => string.IsNullOrWhiteSpace(HealthKey) ? Name : HealthKey;

    /// <summary>Whether the lane can start a turn now; the route status sets it when it lists the lanes.</summary>
    public CodingRouteAvailability Availability { get; init; }

    /// <summary>The route on this computer proven to serve the lane's model, or null when none is.</summary>
    public CodingLocalInferenceRoute? LocalInferenceRoute { get; init; }

    /// <summary>True when the provider runs its own CLI agent loop instead of the harness's.</summary>
    public bool IsNative => Provider.EndsWith(NativeProviderSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Provider and model as one route text, e.g. <c>Venice/qwen3</c>; the provider alone when no model is set.</summary>
    public string Route => string.IsNullOrWhiteSpace(Model) ? Provider : Provider + "/" + Model;

    /// <summary>The label a picker shows: the selection group when there is one, else the lane name.</summary>
    public string SelectionLabel => string.IsNullOrWhiteSpace(SelectionGroup) ? Name : SelectionGroup;
}
