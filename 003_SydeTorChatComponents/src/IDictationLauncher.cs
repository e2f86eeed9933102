namespace SydeTor.Chat;

/// <summary>
/// A host's own speech recognizer. It dictates into the focused element itself, so the caller
/// focuses the target before starting it and never stops it.
/// </summary>
public interface IDictationLauncher
{
    /// <summary>Whether the host recognizer can be started now.</summary>
    bool IsAvailable { get; }

    /// <summary>How to start dictation by hand when <see cref="StartAsync"/> could not.</summary>
    string ManualHint { get; }

    /// <summary>Starts the host recognizer; false when it did not start.</summary>
    Task<bool> StartAsync();
}
