namespace SydeTor.LlmRouting.Services;

/// <summary>Loads the models Model Scout may recommend, each with what is known of it.</summary>
public interface IModelScoutCandidateSource
{
    /// <summary>The candidates for <paramref name="request"/>.</summary>
    Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>What a recommendation is for: an optional provider or exact model, the person's wording of the
/// models they prefer, and the expected size of the work.</summary>
public sealed record ModelScoutRecommendationRequest
{
    /// <summary>Only this provider's models.</summary>
    public string? Provider { get; init; }

    /// <summary>Only this model.</summary>
    public string? ExactModel { get; init; }

    /// <summary>The preferred models in the person's words, e.g. "sonnet or gpt-5".</summary>
    public string? ModelRequest { get; init; }

    /// <summary>Expected input tokens.</summary>
    public int EstimatedInputTokens { get; init; }

    /// <summary>Expected output tokens.</summary>
    public int EstimatedOutputTokens { get; init; }
}

/// <summary>How a candidate's capability score is known.</summary>
public enum ModelScoutCapabilityEvidenceKind
{
    /// <summary>The provider says so.</summary>
    Advertised,
    /// <summary>A test showed it.</summary>
    Measured,
}

/// <summary>One model Model Scout may recommend.</summary>
public sealed record ModelScoutCandidate
{
    /// <summary>The provider.</summary>
    public string Provider { get; init; } = "";

    /// <summary>The model.</summary>
    public string Model { get; init; } = "";

    /// <summary>How capable the model is taken to be, 0 to 100.</summary>
    public decimal CapabilityScore { get; init; }

    /// <summary>How the score is known.</summary>
    public ModelScoutCapabilityEvidenceKind CapabilityEvidenceKind { get; init; }

    /// <summary>Whether it can be used now.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Whether it runs on this machine.</summary>
    public bool IsLocal { get; init; }

    /// <summary>Whether a subscription CLI serves it.</summary>
    public bool IsSubscription { get; init; }

    /// <summary>Makes tool calls, where known.</summary>
    public bool? SupportsToolUse { get; init; }

    /// <summary>Takes images, where known.</summary>
    public bool? SupportsVision { get; init; }

    /// <summary>Follows a JSON schema, where known.</summary>
    public bool? SupportsStructuredOutput { get; init; }

    /// <summary>The context window, where known.</summary>
    public int? MaxContextTokens { get; init; }

    /// <summary>US dollars per thousand input tokens, where known.</summary>
    public decimal? InputCostPer1K { get; init; }

    /// <summary>US dollars per thousand output tokens, where known.</summary>
    public decimal? OutputCostPer1K { get; init; }

    /// <summary>The request's estimated cost, where the prices are known.</summary>
    public decimal? EstimatedCostUsd { get; init; }

    /// <summary>Where the score came from.</summary>
    public string CapabilityEvidenceSource { get; init; } = "";

    /// <summary>Where the capabilities came from.</summary>
    public string EvidenceSource { get; init; } = "";

    /// <summary>The artifact the evidence is about.</summary>
    public string? EvidenceVersion { get; init; }

    /// <summary>When the evidence was seen.</summary>
    public DateTime EvidenceTimestampUtc { get; init; }

    /// <summary>Whether the evidence is about the model as it is now.</summary>
    public bool IsEvidenceCurrent { get; init; }
}

/// <summary>Reads the person's wording of preferred models.</summary>
public static class ModelScoutModelRequests
{
    private static readonly string[] Separators = [",", ";", " or ", " then ", "\n"];

    /// <summary>The place of the first preference (in the order written) that names <paramref name="model"/> or
    /// "provider/model", or int.MaxValue when none does.</summary>
    public static int PreferenceIndex(string modelRequest, string provider, string model)
    {
        var preferences = modelRequest.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < preferences.Length; i++)
        {
            var wanted = preferences[i];
            if (model.Contains(wanted, StringComparison.OrdinalIgnoreCase)
                || $"{provider}/{model}".Equals(wanted, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return int.MaxValue;
    }
}
