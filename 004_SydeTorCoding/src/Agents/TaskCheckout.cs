namespace SydeTor.Coding.Agents;

/// <summary>A git checkout a task can start from or work in: its folder, the ref checked out and its commit.</summary>
public sealed record TaskCheckout(string Path, string Ref, string Commit);
