namespace SydeTor.Knowledge;

/// <summary>A parsed assistant-memory snapshot; see <see cref="AiMemorySnapshotContract.Parse"/>.</summary>
/// <param name="Coverage">What memory the assistant could access, in its own words.</param>
/// <param name="Items">Distinct items, ordered by normalized statement.</param>
/// <param name="Sha256">Hash of the canonical snapshot, independent of item order.</param>
public sealed record AiMemorySnapshot(string Coverage, IReadOnlyList<AiMemorySnapshotItem> Items, string Sha256);
