namespace SydeTor.Chat.Components;

/// <summary>Presentation-only data for one structured review finding.</summary>
public sealed record ReviewFindingView(
    string Severity,
    string File,
    string SourceSide,
    int StartLine,
    int EndLine,
    string Explanation,
    string Evidence,
    string Confidence,
    string SuggestedTest);
