namespace SydeTor.Coding.Tools.BackgroundShell;

/// <summary>Commands the user runs for one task in its checkout.</summary>
public interface ITaskCommandControl
{
    /// <summary>The task whose commands this controls.</summary>
    string TaskId { get; }

    /// <summary>Changes of this task's shells.</summary>
    event Action<BackgroundShellChange>? Changed;

    /// <summary>The task checkout a command would start in now.</summary>
    Task<TaskCommandBinding> ReadBindingAsync(CancellationToken ct = default);

    /// <summary>Starts <paramref name="command"/> if the checkout is still <paramref name="expected"/>.</summary>
    Task<BackgroundShellInfo> StartAsync(TaskCommandBinding expected, string command, CancellationToken ct = default);

    IReadOnlyList<BackgroundShellInfo> List();

    Task<TaskCommandOutput> ReadOutputAsync(string id, string? search = null, CancellationToken ct = default);

    BackgroundShellInfo Stop(string id);

    bool Remove(string id);
}
