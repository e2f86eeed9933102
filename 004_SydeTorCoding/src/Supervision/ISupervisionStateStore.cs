namespace SydeTor.Coding.Supervision;

/// <summary>The durable supervision record and the one writer path to it.</summary>
public interface ISupervisionStateStore
{
    /// <summary>The current record.</summary>
    Task<SupervisionState> ReadAsync(CancellationToken ct = default);

    /// <summary>Applies <paramref name="edit"/> under the store's lock; a null result writes nothing.</summary>
    Task<SupervisionState> UpdateAsync(Func<SupervisionState, SupervisionState?> edit, CancellationToken ct = default);
}
