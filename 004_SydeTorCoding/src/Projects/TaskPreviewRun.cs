namespace SydeTor.Coding.Projects;

/// <summary>
/// One running preview: the task binding, the launch that started the app's process, the loopback origin
/// it serves and the address the preview browser opened.
/// </summary>
/// <param name="Binding">The task checkout.</param>
/// <param name="Invocation">The launch.</param>
/// <param name="ProcessId">The app's process.</param>
/// <param name="ProcessStartedUtc">When that process started.</param>
/// <param name="Origin">The app's loopback origin, such as <c>http://127.0.0.1:5173</c>.</param>
/// <param name="Document">The address the browser opened.</param>
public sealed record TaskPreviewRun(
    TaskPreviewBinding Binding,
    Guid Invocation,
    int ProcessId,
    DateTimeOffset ProcessStartedUtc,
    string Origin,
    string Document)
{
    /// <summary>This run; a preview reopened for the same task is another run.</summary>
    public Guid RunId { get; init; } = Guid.NewGuid();

    /// <summary>The loopback endpoint that answered the readiness probe.</summary>
    public string? ListenerId { get; init; }

    /// <summary>When that endpoint first answered.</summary>
    public DateTimeOffset? ListenerStartedUtc { get; init; }
}
