namespace SydeTor.Abstractions.LlmRouting;

/// <summary>What a provider's catalog says about one model.</summary>
public sealed record LlmCatalogModel(string Id)
{
    /// <summary>The reasoning efforts the model takes, e.g. low, medium, high.</summary>
    public IReadOnlyList<string>? ReasoningEfforts { get; init; }

    /// <summary>Whether the model takes tool definitions.</summary>
    public bool SupportsTools { get; init; }

    /// <summary>The context window, in tokens.</summary>
    public int? ContextTokens { get; init; }

    /// <summary>US dollars per million input tokens.</summary>
    public decimal? InputPricePerMillionUsd { get; init; }

    /// <summary>US dollars per million output tokens.</summary>
    public decimal? OutputPricePerMillionUsd { get; init; }
}
