namespace SydeTor.Coding.Comparison;

/// <summary>One side of a comparison as asked for: its label, lane, model and whether the context engine is on.</summary>
public sealed record SideBySidePaneSpec(string Label, string LaneName, string Model, bool ContextEngineEnabled);

/// <summary>A comparison to run: its mode, the prompt and its two sides.</summary>
public sealed record SideBySideComparisonRequest(
    SideBySideComparisonMode Mode,
    string Prompt,
    SideBySidePaneSpec Left,
    SideBySidePaneSpec Right);
