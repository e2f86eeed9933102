namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>One lifecycle or output change of a background shell, raised by <see cref="BackgroundShellManager.Changed"/>.</summary>
/// <param name="Owner">The owner key (task or session id) that started the shell.</param>
/// <param name="ShellId">The shell that changed.</param>
/// <param name="Kind">What changed.</param>
public sealed record BackgroundShellChange(string Owner, string ShellId, BackgroundShellChangeKind Kind);
