namespace SydeTor.Coding.Ide;

/// <summary>An existing checkout offered for a new task, with the identity it was offered under.</summary>
public sealed record TaskCreationCheckout(string Path, string Ref, string Commit, string Identity);
