using System.Text.Json;

namespace SydeTor.HarnessLearning;

/// <summary>Reads saved harness experiment reports (one JSON file each).</summary>
public static class HarnessReportReader
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Every report saved in <paramref name="directory"/> (its <c>*.json</c> files), oldest first; none when it does not exist.</summary>
    public static async Task<IReadOnlyList<HarnessExperimentReport>> ReadHistoryAsync(string directory, CancellationToken ct = default)
    {
        if (!Directory.Exists(directory))
            return [];
        List<HarnessExperimentReport> reports = [];
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            reports.Add(await ReadFileAsync(file, ct).ConfigureAwait(false));
        return reports.OrderBy(r => r.StartedAt).ToList();
    }

    /// <summary>The report in <paramref name="file"/>.</summary>
    /// <exception cref="JsonException">The file is not a complete report (no id, workload, baseline or trials).</exception>
    public static async Task<HarnessExperimentReport> ReadFileAsync(string file, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(file);
        var report = await JsonSerializer.DeserializeAsync<HarnessExperimentReport>(stream, Json, ct).ConfigureAwait(false);
        return report is { Id: var id, Workload: { Length: > 0 }, BaselineRevisionId: { Length: > 0 }, Trials: not null } && id != Guid.Empty
            ? report
            : throw new JsonException($"{Path.GetFileName(file)} is not a complete harness experiment report.");
    }
}
