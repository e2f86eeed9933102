namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Where a local model request stands in the queue.</summary>
public enum LocalLlmRuntimeQueuePhase
{
    /// <summary>Waiting behind another request of this app.</summary>
    WaitingInProcess,
    /// <summary>Waiting behind another app on this device.</summary>
    WaitingForDevice,
    /// <summary>Has the model.</summary>
    Running,
}

/// <summary>How a local request is scheduled.</summary>
public enum LocalLlmSchedulingClass
{
    /// <summary>A person waits on it.</summary>
    Interactive,
    /// <summary>A short model choice, served first.</summary>
    Discovery,
    /// <summary>Nobody waits on it.</summary>
    Background,
}

/// <summary>What a local request does on the runtime.</summary>
public enum LocalLlmWorkloadKind
{
    /// <summary>Generates text.</summary>
    Generation,
    /// <summary>Builds a search index.</summary>
    SearchIndexing,
    /// <summary>Reads images.</summary>
    ImageProcessing,
}

/// <summary>What kind of work a model request serves.</summary>
public enum LlmWorkloadKind
{
    /// <summary>A conversation turn.</summary>
    Conversation,
    /// <summary>Processing data.</summary>
    DataProcessing,
    /// <summary>Upkeep.</summary>
    Maintenance,
}

/// <summary>One request in the local runtime queue.</summary>
public sealed record LocalLlmRuntimeQueueItem
{
    /// <summary>The request's id.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>The process that made it.</summary>
    public int ProcessId { get; init; } = Environment.ProcessId;
    /// <summary>The session or job that made it.</summary>
    public string OwnerId { get; init; } = "";
    /// <summary>The app that made it.</summary>
    public string Application { get; init; } = "";
    /// <summary>The provider.</summary>
    public string Provider { get; init; } = "";
    /// <summary>The model.</summary>
    public string Model { get; init; } = "";
    /// <summary>Where it stands.</summary>
    public LocalLlmRuntimeQueuePhase Phase { get; init; }
    /// <summary>When it joined the queue.</summary>
    public DateTimeOffset QueuedUtc { get; init; }
    /// <summary>When it entered its phase.</summary>
    public DateTimeOffset PhaseStartedUtc { get; init; }
    /// <summary>When it gives up waiting, if it does.</summary>
    public DateTimeOffset? AdmissionDeadlineUtc { get; init; }
    /// <summary>How it is scheduled.</summary>
    public LocalLlmSchedulingClass SchedulingClass { get; init; }
    /// <summary>What it does on the runtime.</summary>
    public LocalLlmWorkloadKind Kind { get; init; }
    /// <summary>What kind of work it serves.</summary>
    public LlmWorkloadKind Workload { get; init; }
    /// <summary>Whether a person waits on it.</summary>
    public LlmInteractivity Interactivity { get; init; }
}

/// <summary>The local runtime queue as read now; partial when some holders could not be read.</summary>
public sealed class LocalLlmRuntimeQueueSnapshot(IReadOnlyList<LocalLlmRuntimeQueueItem> items, bool isPartial)
{
    /// <summary>The requests, running first, then by arrival.</summary>
    public IReadOnlyList<LocalLlmRuntimeQueueItem> Items { get; } = items;

    /// <summary>Whether the list may be incomplete.</summary>
    public bool IsPartial { get; } = isPartial;
}

/// <summary>Takes turns on the local model runtime, one request at a time, and shows who waits.</summary>
public interface ILocalLlmRuntimeManager
{
    /// <summary>Waits for the runtime and holds it until the returned slot is disposed.</summary>
    Task<IDisposable> EnterAsync(LocalLlmRuntimeQueueItem request, CancellationToken ct = default);

    /// <summary>The queue as it stands.</summary>
    Task<LocalLlmRuntimeQueueSnapshot> GetQueueSnapshotAsync(CancellationToken ct = default);
}
