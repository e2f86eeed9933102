namespace SydeTor.RemoteControl.Agent;

/// <summary>Credentials a desktop interaction fills in by slot name, read at the moment it runs.</summary>
public interface IDesktopSecretSlots
{
    /// <summary>The slots this host can fill.</summary>
    IReadOnlyCollection<string> SlotNames { get; }

    /// <summary>The value for <paramref name="slot"/>, or null when the slot is unknown or empty.</summary>
    Task<string?> ResolveAsync(string slot, CancellationToken ct);
}
