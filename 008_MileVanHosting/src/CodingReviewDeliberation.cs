using System.Text.Json;

namespace MileVan.Hosting;

/// <summary>
/// The review filed under one chat event, held open (readable, not writable) while the event is acted on,
/// so the review cannot change under the action.
/// </summary>
public sealed class CodingReviewDeliberation : IDisposable
{
    private readonly FileStream _file;

    private CodingReviewDeliberation(FileStream file, bool requiresOutcome)
    {
        _file = file;
        RequiresOutcome = requiresOutcome;
    }

    /// <summary>True when the filed review names no outcome for this event, so it cannot be attributed to it.</summary>
    public bool RequiresOutcome { get; }

    /// <summary>The review filed under <paramref name="eventId"/>; null when none was filed.</summary>
    public static CodingReviewDeliberation? Open(ChatEvidenceStore store, string eventId)
    {
        FileStream file;
        try { file = new FileStream(store.FileFor(eventId), FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(file, default);
            var root = document.RootElement;
            var attributed = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("event", out var named) && named.ValueKind == JsonValueKind.String && named.GetString() == eventId
                && root.TryGetProperty("outcome", out var outcome) && outcome.ValueKind == JsonValueKind.String;
            return new CodingReviewDeliberation(file, !attributed);
        }
        catch (JsonException)
        {
            return new CodingReviewDeliberation(file, true);
        }
    }

    public void Dispose() => _file.Dispose();
}
