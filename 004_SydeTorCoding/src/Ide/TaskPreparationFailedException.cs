namespace SydeTor.Coding.Ide;

/// <summary>
/// A task whose preparation was refused, with the recovery the caller can take (for a
/// <see cref="TaskCreationException"/>, its code: refresh a stale choice, inspect a pending one).
/// </summary>
public class TaskPreparationFailedException(string message, string? recovery) : InvalidOperationException(message)
{
    /// <summary>What the caller can do about it; null when nothing but a retry helps.</summary>
    public string? Recovery { get; } = recovery;
}
