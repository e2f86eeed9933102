namespace MileVan.Hosting.Settings;

/// <summary>Shell facts used to explain whether a saved change can affect running work.</summary>
public sealed class SettingsActivation
{
    /// <summary>
    /// True when the host coordinator reloads queue-crossing defaults between
    /// prompts; false means the runtime binding is the opened repository.
    /// </summary>
    public bool AppliesWhenIdle { get; set; }

    /// <summary>
    /// The message depends on AppliesWhenIdle: changes apply after queued work finishes when it is
    /// true, or when the repository is reopened when it is false.
    /// </summary>
    public string Message =>
        AppliesWhenIdle
            ? "Saved. Runtime changes apply automatically after active work and queued messages finish."
            : "Saved. Runtime changes apply when the repository is reopened (or the console restarts).";

    event Action? reloadRequested;

    /// <summary>
    /// Explicit accessors wrap the private delegate, so only RequestReload can raise the event.
    /// </summary>
    public event Action? ReloadRequested { add => reloadRequested += value; remove => reloadRequested -= value; }

    public void RequestReload() => reloadRequested?.Invoke();
}
