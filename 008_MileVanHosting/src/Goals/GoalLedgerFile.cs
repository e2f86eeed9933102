using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Agent.Continual;

namespace MileVan.Hosting.Goals;

/// <summary>
/// A goal ledger kept as one JSON file beside the goal store (<c>results.json</c>, <c>reports.json</c>):
/// changes are serialised in the process and published whole, and only a goal's current worker writes.
/// </summary>
internal sealed class GoalLedgerFile<T>(MileVanDataPaths paths, FileCodingGoalStore goals, string name) where T : class, new()
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private readonly string _path = Path.Combine(paths.RootDirectory, "goals", name);

    /// <summary>The saved contents; empty when nothing was saved.</summary>
    public T Read() =>
        File.Exists(_path) ? AtomicJsonFile.Read<T>(_path, Json) ?? throw new InvalidDataException($"The goal ledger {name} is unreadable.") : new T();

    /// <summary>
    /// Applies <paramref name="change"/> and saves, once the goal's worker has shown its live lease in this
    /// conversation.
    /// </summary>
    public async Task<TResult> ChangeAsync<TResult>(Guid goalId, string conversationId, string leaseToken, Func<T, TResult> change,
        CancellationToken ct)
    {
        var goal = await goals.GetAsync(goalId, ct).ConfigureAwait(false);
        if (goal is null || goal.ConversationId != conversationId || goal.Status != ContinualObjectiveStatus.Running ||
            string.IsNullOrEmpty(leaseToken) || goal.LeaseToken != leaseToken || !(goal.LeaseExpiresAtUtc > DateTimeOffset.UtcNow))
            throw new UnauthorizedAccessException("Only this goal's current worker can record to its ledger.");
        var gate = Gates.GetOrAdd(_path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var contents = Read();
            var result = change(contents);
            AtomicJsonFile.Write(_path, contents, Json);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Throws unless <paramref name="evidence"/> is absent or a JSON object.</summary>
    public static void RequireEvidenceObject(string? evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence)) return;
        try
        {
            using var document = JsonDocument.Parse(evidence);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return;
        }
        catch (JsonException)
        {
        }
        throw new ArgumentException("evidence must be a JSON object.");
    }
}
