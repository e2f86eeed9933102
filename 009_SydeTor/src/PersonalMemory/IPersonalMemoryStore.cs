using SydeTor.Agent.Runtime;

namespace SydeTor.PersonalMemory;

/// <summary>Durable per-scope memory documents. Writers serialize through <see cref="PersonalMemoryWriteGate"/>.</summary>
public interface IPersonalMemoryStore
{
    /// <summary>The scope's document, or <see cref="PersonalMemoryDocument.Empty"/> when it has none.</summary>
    Task<PersonalMemoryDocument> ReadAsync(MemoryScope scope, CancellationToken ct = default);

    /// <summary>Replaces the scope's document.</summary>
    Task WriteAsync(MemoryScope scope, PersonalMemoryDocument document, CancellationToken ct = default);

    /// <summary>Every scope that has a document.</summary>
    Task<IReadOnlyList<MemoryScope>> ListScopesAsync(CancellationToken ct = default);
}

/// <summary>Whether memory is switched on for a scope (for example by the person's preference).</summary>
public interface IPersonalMemoryAvailability
{
    ValueTask<bool> IsEnabledAsync(MemoryScope scope, CancellationToken ct = default);
}

/// <summary>The turn that a tool call or context request belongs to.</summary>
public interface IPersonalMemoryTurnContextProvider
{
    /// <summary>The running turn of the request's conversation, or the ambient turn when no request is given.</summary>
    MemoryTurnContext? Resolve(ContextInjectionRequest? request);
}

/// <summary>One process-wide lock around memory read-modify-write cycles, shared by every host in the process.</summary>
public sealed class PersonalMemoryWriteGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Waits for the gate; disposing the result releases it.</summary>
    public async Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        return new Release(_gate);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                gate.Release();
        }
    }
}

/// <summary>Personal memory settings (section <c>PersonalMemory</c>).</summary>
public sealed class PersonalMemoryOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Provider and model of the lane used for model-assisted extraction; both unset means deterministic capture only.</summary>
    public string? RouteProvider { get; set; }

    public string? RouteModel { get; set; }

    /// <summary>Most facts kept per scope; the oldest unsuppressed inferred ones go first.</summary>
    public int MaxFacts { get; set; } = 500;

    /// <summary>Longest fact text, in characters.</summary>
    public int MaxFactCharacters { get; set; } = 500;

    /// <summary>How many facts a recall returns at most.</summary>
    public int MaxRecall { get; set; } = 8;
}
