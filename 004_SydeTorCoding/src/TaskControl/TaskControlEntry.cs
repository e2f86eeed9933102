namespace SydeTor.Coding.TaskControl;

/// <summary>One transcript entry as a companion shows it, its text bounded.</summary>
public sealed record TaskControlEntry(string Id, string Kind, string Text, bool Truncated);
