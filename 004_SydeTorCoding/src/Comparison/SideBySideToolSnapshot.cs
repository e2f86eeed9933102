namespace SydeTor.Coding.Comparison;

/// <summary>One tool call a side of a comparison made.</summary>
public sealed record SideBySideToolSnapshot(string ToolName, bool IsRunning, bool Succeeded, string? Summary = null);
