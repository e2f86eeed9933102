namespace SydeTor.Coding.Agents;

/// <summary>
/// One changed path in a checkout, as <c>git status</c> shows it: the staged and working-tree change codes
/// (<c>.</c> for none) and whether the file is untracked.
/// </summary>
public sealed record TaskWorktreeSnapshotFile(string Path, char Staged, char Working, bool Untracked);

/// <summary>The current changes of the source checkout at <paramref name="SourceCommit"/>, offered for copying into a new worktree.</summary>
public sealed record TaskWorktreeSnapshotPreview(string SourcePath, string SourceCommit, IReadOnlyList<TaskWorktreeSnapshotFile> Files);

/// <summary>What to copy from a previewed snapshot: all tracked changes, and the <paramref name="Untracked"/> files chosen.</summary>
public sealed record TaskWorktreeSnapshotSelection(TaskWorktreeSnapshotPreview Preview, IReadOnlyList<string> Untracked);
