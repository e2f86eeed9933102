using System.Text.Json;

namespace MileVan.Hosting.Goals;

/// <summary>
/// Keeps the record of which installed app roots actually started, under the install root, so a replaced root is
/// retired only after its successor ran.
/// </summary>
public static class HostedGeneratedAppRetirementService
{
    /// <summary>The record's file under <c>installRoot</c>.</summary>
    public const string StartsFileName = "repair-starts.json";

    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Records that <paramref name="app"/>, selected by a repair, started with <paramref name="expectedIdentity"/>.</summary>
    public static async Task RecordRepairStartedAsync(string installRoot, GeneratedApp app, string? expectedIdentity, CancellationToken ct = default)
    {
        var directory = Path.Combine(installRoot, "self-improvement");
        var file = Path.Combine(directory, StartsFileName);
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(directory);
            var starts = File.Exists(file)
                ? JsonSerializer.Deserialize<List<RepairStart>>(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false), GeneratedAppOut.ManifestJson) ?? []
                : [];
            // One entry per app root: a later start of the same root replaces the earlier one.
            starts.RemoveAll(s => string.Equals(s.Root, app.Root, StringComparison.Ordinal));
            starts.Add(new RepairStart(app.Root, app.ManifestPath, app.ArtifactHashes, expectedIdentity, DateTime.UtcNow));
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(starts, GeneratedAppOut.ManifestJson), ct).ConfigureAwait(false);
            File.Move(temporary, file, true);
        }
        finally { Gate.Release(); }
    }

    /// <summary>One recorded start of a repair-selected app root.</summary>
    public sealed record RepairStart(string Root, string ManifestPath, IReadOnlyDictionary<string, string>? ArtifactHashes,
        string? ExpectedIdentity, DateTime StartedUtc);
}
