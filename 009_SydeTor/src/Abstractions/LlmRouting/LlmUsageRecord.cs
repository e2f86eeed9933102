namespace SydeTor.Abstractions.LlmRouting;

/// <summary>One provider call in the usage ledger.</summary>
public sealed class LlmUsageRecord
{
    /// <summary>When the call was made (UTC).</summary>
    public DateTime RequestTimestamp { get; set; } = DateTime.UtcNow;

    /// <summary>The kind of work the call did.</summary>
    public string? FunctionType { get; set; }

    /// <summary>The provider that answered.</summary>
    public string? Provider { get; set; }

    /// <summary>The model that answered.</summary>
    public string? Model { get; set; }

    /// <summary>Input tokens.</summary>
    public int InputTokens { get; set; }

    /// <summary>Output tokens.</summary>
    public int OutputTokens { get; set; }

    /// <summary>Input and output tokens.</summary>
    public int TotalTokens { get; set; }

    /// <summary>Estimated cost in US dollars.</summary>
    public decimal EstimatedCost { get; set; }

    /// <summary>Whether the call succeeded.</summary>
    public bool Success { get; set; } = true;

    /// <summary>The prompt, where a ledger keeps it.</summary>
    public string? PromptText { get; set; }

    /// <summary>The answer, where a ledger keeps it.</summary>
    public string? ResponseText { get; set; }
}
