namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A provider that can say what a model was seen to do (tools, images, structured output, context).</summary>
public interface ILlmModelCapabilityEvidenceProvider
{
    /// <summary>What is known of <paramref name="model"/>, or null when nothing is.</summary>
    Task<LlmModelCapabilityEvidence?> GetModelCapabilityEvidenceAsync(string model, CancellationToken ct = default);
}

/// <summary>What a model was seen to do, where, on which artifact and when.</summary>
public sealed record LlmModelCapabilityEvidence
{
    /// <summary>The provider.</summary>
    public string Provider { get; init; } = "";

    /// <summary>The model.</summary>
    public string Model { get; init; } = "";

    /// <summary>The endpoint the model was seen at.</summary>
    public string Endpoint { get; init; } = "";

    /// <summary>The exact artifact, for a local model.</summary>
    public string ArtifactDigest { get; init; } = "";

    /// <summary>Makes tool calls.</summary>
    public bool? SupportsToolUse { get; init; }

    /// <summary>Takes images.</summary>
    public bool? SupportsVision { get; init; }

    /// <summary>Follows a JSON schema.</summary>
    public bool? SupportsStructuredOutput { get; init; }

    /// <summary>The context window, in tokens.</summary>
    public int? MaxContextTokens { get; init; }

    /// <summary>Where the evidence came from.</summary>
    public string Source { get; init; } = "";

    /// <summary>When it was seen.</summary>
    public DateTimeOffset ObservedAtUtc { get; init; }
}
