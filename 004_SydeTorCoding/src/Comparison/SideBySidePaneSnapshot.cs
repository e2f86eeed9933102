using System.Text.Json.Serialization;

namespace SydeTor.Coding.Comparison;

/// <summary>One side of a comparison: the route it ran on, its answer, its tool calls and what it used.</summary>
public sealed record SideBySidePaneSnapshot
{
    /// <summary>"Left" or "Right", or the label the comparison gave the side.</summary>
    public required string Label { get; init; }

    public string? LaneName { get; init; }

    public string? ModelDisplay { get; init; }

    public SideBySidePaneStatus Status { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>The side's answer.</summary>
    public string Text { get; init; } = "";

    public IReadOnlyList<SideBySideToolSnapshot> Tools { get; init; } = [];

    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    /// <summary>Whether the side ran with the context engine; null when it kept the default.</summary>
    public bool? ContextEngineEnabled { get; init; }

    /// <summary>How many context sources the side was given; null when not reported.</summary>
    public int? ContextSourceCount { get; init; }

    public string? Notice { get; init; }

    public string? ErrorMessage { get; init; }

    [JsonIgnore]
    public long TotalTokens => InputTokens + OutputTokens;

    /// <summary>Tool calls that finished, failed ones included.</summary>
    [JsonIgnore]
    public int CompletedToolCalls => Tools.Count(t => !t.IsRunning);

    [JsonIgnore]
    public int FailedToolCalls => Tools.Count(t => !t.IsRunning && !t.Succeeded);

    [JsonIgnore]
    public int WordCount => Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    [JsonIgnore]
    public int CharacterCount => Text.Length;
}
