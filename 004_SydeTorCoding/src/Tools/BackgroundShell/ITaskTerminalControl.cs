namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>Interactive terminals of one task, each bound to the checkout it started in.</summary>
public interface ITaskTerminalControl
{
    Task<BackgroundShellInfo> StartTerminalAsync(
        TaskCommandBinding expected, int columns, int rows, CancellationToken ct = default);

    IReadOnlyList<BackgroundShellInfo> ListTerminals(TaskCommandBinding expected);

    /// <summary>Every terminal of the current task owner with the checkout it is bound to.</summary>
    IReadOnlyList<(TaskCommandBinding Binding, BackgroundShellInfo Terminal)> ListTerminals();

    TaskTerminalOutput ReadTerminal(TaskCommandBinding expected, string id, long cursor);

    /// <summary>Reads from <paramref name="after"/>, or all retained output when it is null.</summary>
    Task<TaskTerminalOutput> ReadTerminalOutputAsync(
        TaskCommandBinding expected, string id, long? after = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ReadTerminal(expected, id, after ?? 0));
    }

    Task WriteTerminalAsync(TaskCommandBinding expected, string id, byte[] data, CancellationToken ct = default);

    Task ResizeTerminalAsync(TaskCommandBinding expected, string id, int columns, int rows, CancellationToken ct = default);

    Task<BackgroundShellInfo> StopTerminalAsync(TaskCommandBinding expected, string id, CancellationToken ct = default);

    bool RemoveTerminal(TaskCommandBinding expected, string id);
}
