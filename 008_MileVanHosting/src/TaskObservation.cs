/*
 * Builds a read-only snapshot of one task's state label and transcript from its on-disk stores. A
 * task the workspace catalog marks deleted returns a fixed Deleted result before any store is
 * opened.
 */
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting;

/// <summary>
/// Saved state and transcript of a task, read from its transcript journal, its saved
/// job, or its conversation turns, in that order.
/// </summary>
public sealed record TaskObservation(
    string State,
    IReadOnlyList<SavedTranscriptEntry> Entries)
{
    public string State { get; init; } = State;
    public IReadOnlyList<SavedTranscriptEntry> Entries { get; init; } = Entries;

    public static TaskObservation Read(MileVanDataPaths paths, string taskId)
    {
        if (WorkspaceSessionCatalog.IsDeleted(paths, taskId))
        {
            return new TaskObservation("Deleted", []);
        }

        var job = new FileConversationJobStore(paths).Load(taskId);
        var journal = new FileTranscriptJournal(paths);
        // The transcript comes from the journal whenever that file exists, even if it holds no
        // entries. Otherwise it comes from the saved job's entries if there are any, or else it is
        // rebuilt from the stored conversation turns. OfType drops entries that From could not
        // convert.
        var entries = journal.Exists(taskId)
            ? journal.Load(taskId).Entries
                .Select(SavedTranscriptEntry.From)
                .OfType<SavedTranscriptEntry>()
                .ToList()
            : job?.Entries is { Count: > 0 } saved
                ? saved
                : TranscriptHistory.Build(
                      new FileConversationStore(paths, null).ObserveTurns(taskId),
                      [])
                      .Select(SavedTranscriptEntry.From)
                      .OfType<SavedTranscriptEntry>()
                      .ToList();
        // A job saved as Running is reported as last saved while running, not as running. A
        // missing job yields No saved job.
        return new TaskObservation(job?.State == "Running" ? "Last saved while running" : job?.State ?? "No saved job", entries);
    }
}
