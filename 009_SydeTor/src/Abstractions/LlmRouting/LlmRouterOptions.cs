namespace SydeTor.Abstractions.LlmRouting;

/// <summary>How one call is routed and sampled.</summary>
public sealed class LlmRouterOptions
{
    /// <summary>What kind of caller made the request, for the usage ledger.</summary>
    public string? SourceType { get; init; }

    /// <summary>The provider to use instead of the routed one.</summary>
    public string? OverrideProvider { get; init; }

    /// <summary>The model to use instead of the routed one.</summary>
    public string? OverrideModel { get; init; }

    /// <summary>Who chose the override.</summary>
    public LlmOverrideProvenance OverrideProvenance { get; init; } = LlmOverrideProvenance.Automatic;

    /// <summary>The most tokens the answer may take; null leaves it to the provider.</summary>
    public int? MaxTokens { get; init; }

    /// <summary>Sampling temperature; null leaves it to the provider.</summary>
    public float? Temperature { get; init; }

    /// <summary>Cancels the provider call.</summary>
    public CancellationToken RequestCancellationToken { get; init; }

    /// <summary>Whether a person waits on the answer.</summary>
    public LlmInteractivity Interactivity { get; init; } = LlmInteractivity.Interactive;
}
