/*
 * Creates a fork through the catalog's publish callback. The callback refuses when the source job
 * is running or the store is not file-based, then copies turns, transcript and journal to the fork
 * id and closes with an info notice. If anything throws and the catalog holds no entry for the
 * fork, the fork's transcript, conversation and journal data are removed before rethrowing.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.History;
namespace MileVan.Hosting;
public sealed class ConversationForkService(
    WorkspaceSessionCatalog catalog, FileAgentSessionStore transcripts,
    IConversationStore conversations, FileTranscriptJournal journal,
    FileConversationJobStore jobs)
{
    public async Task<WorkspaceSessionInfo> ForkAsync(string sourceId, CancellationToken ct = default)
    {
        // Captured inside the callback so the catch block knows which fork id to clean up.
        WorkspaceSessionInfo? target = null;
        try
        {
            return await catalog.PublishForkAsync(sourceId, async (source, fork) =>
            {
                target = fork;
                if (jobs.Load(sourceId)?.State == "Running")
                    throw new InvalidOperationException("Stop the current turn before forking this conversation.");
                if (conversations is not FileConversationStore store)
                    throw new NotSupportedException("This conversation store does not support forking.");
                var model = await transcripts.LoadAsync(sourceId, ct).ConfigureAwait(false);
                var history = ConversationFork.CopyTranscript(model);
                var turns = await conversations.LoadTurnsAsync(sourceId, ct).ConfigureAwait(false);
                await store.ImportForkAsync(fork.Id, fork.Title, turns, ct).ConfigureAwait(false);
                await transcripts.AppendRangeAsync(fork.Id, history, ct).ConfigureAwait(false);
                // An existing journal is copied after a clear marker carrying the history count,
                // keeping only user, assistant, tool-call and notice entries. Without one, journal
                // entries are rebuilt from turns and transcript.
                if (journal.Exists(sourceId))
                {
                    var contents = journal.Load(sourceId);
                    journal.AppendClear(fork.Id, history.Count);
                    journal.AppendRange(fork.Id, contents.Entries.Where(e =>
                        e is UserEntry or AssistantEntry or ToolCallEntry or NoticeEntry));
                }
                else journal.AppendRange(fork.Id, TranscriptHistory.Build(turns, history));
                journal.Append(fork.Id, new NoticeEntry
                {
                    Kind = NoticeKind.Info,
                    Text = "Forked conversation. Earlier messages and tool results are historical; verify current "
                        + "workspace state before continuing. The original chat and working files are unchanged."
                });
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Cleanup runs only when the catalog has no entry for the fork, so a published fork is
            // never deleted here. These calls take no token, so cancellation cannot cut them
            // short.
            if (target is not null && await catalog.GetAsync(target.Id).ConfigureAwait(false) is null)
            {
                await transcripts.ClearAsync(target.Id).ConfigureAwait(false);
                await conversations.DeleteAsync(target.Id).ConfigureAwait(false);
                journal.Delete(target.Id);
            }
            throw;
        }
    }
}
