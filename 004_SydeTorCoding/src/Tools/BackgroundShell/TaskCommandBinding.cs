using SydeTor.Coding.Agents;

namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>
/// The task checkout a command is started for, as read when the command was prepared. Bindings compare by
/// value, so a reopened task (new owner generation) or a moved checkout gives an unequal binding.
/// </summary>
public sealed record TaskCommandBinding(
    string TaskId,
    Guid OwnerGeneration,
    string WorkingDirectory,
    DateTime CreatedUtc,
    string RepositoryRoot,
    string? WorkingRoot,
    TaskWorktreeBinding? Worktree,
    string DirectoryIdentity);
