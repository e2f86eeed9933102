using System.Text.Json;

namespace SydeTor.HarnessLearning;

/// <summary>Keeps harness experiment reports in a folder, one <c>&lt;id&gt;.json</c> file each.</summary>
/// <param name="directory">The folder the reports are kept in.</param>
/// <param name="retain">How many reports to keep (the newest); null keeps all.</param>
public sealed class FileHarnessExperimentHistory(string directory, int? retain)
{
    /// <summary>Saves <paramref name="report"/> (replacing a saved report with its id), then drops the oldest beyond the number kept.</summary>
    public async Task AppendAsync(HarnessExperimentReport report, CancellationToken ct = default)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, report.Id.ToString("N") + ".json");
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(report, HarnessReportReader.Json), ct).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
        if (retain is not { } keep)
            return;
        var saved = await HarnessReportReader.ReadHistoryAsync(directory, ct).ConfigureAwait(false);
        foreach (var old in saved.Take(Math.Max(0, saved.Count - keep)))
            File.Delete(Path.Combine(directory, old.Id.ToString("N") + ".json"));
    }
}
