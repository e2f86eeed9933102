namespace SydeTor.Coding.Checkpoints;

/// <summary>One file a turn changed, by its repository-relative path.</summary>
public sealed record TurnFileChange(string Path, TurnFileChangeKind Kind);
