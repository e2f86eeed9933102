using System.Text.Json;

namespace SydeTor.Coding.SelfImprovement;

public interface ISelfImprovementBacklog
{
    /// <summary>
    /// Lists every backlog item.
    /// </summary>
    Task<IReadOnlyList<SelfImprovementItem>> ListAsync(CancellationToken ct = default);

    Task<SelfImprovementItem> GetAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Creates the item when the fingerprint is unknown and updates it otherwise, so a repeat
    /// report merges instead of duplicating. The bool tells which branch ran.
    /// </summary>
    Task<(SelfImprovementItem, bool)> UpsertByFingerprintAsync(
        string fingerprint,
        Func<SelfImprovementItem> create,
        Func<SelfImprovementItem, SelfImprovementItem> update,
        CancellationToken ct = default);

    /// <summary>
    /// change maps the current item to its replacement (null keeps it); a non-null expectedRevision guards the
    /// update.
    /// </summary>
    Task<SelfImprovementItem> UpdateAsync(
        string id,
        Func<SelfImprovementItem, SelfImprovementItem?> change,
        long? expectedRevision = null,
        CancellationToken ct = default);

    /// <summary>
    /// The bool result reports whether the delete succeeded.
    /// </summary>
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}
