namespace SydeTor.Agent.Catalog;

/// <summary>One progress line of a running tool call; <paramref name="Fraction"/> is 0..1 when known.</summary>
public sealed record ToolProgressUpdate(string ToolCallId, string Status, double? Fraction = null);
