namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A provider's model ids, where they came from, and the details known of some of them.</summary>
public sealed record LlmModelCatalog(IReadOnlyList<string> Models, string Source)
{
    /// <summary>What is known of each model, where the server says.</summary>
    public IReadOnlyList<LlmCatalogModel> Details { get; init; } = [];

    /// <summary>The reasoning efforts each model id takes, by model id.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ReasoningEfforts { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Why the list could not be read, when it could not.</summary>
    public string? UnavailableReason { get; init; }
}
