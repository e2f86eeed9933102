/*
 * Forks a conversation by copying its turns, transcript and journal under the fork's id, inside
 * the callback that catalog.PublishForkAsync hands the source and fork to. A running job on the
 * source, or a conversation store other than FileConversationStore, stops the fork before anything
 * is written. On any failure, data under the fork id is removed if the catalog has no entry for
 * that id, and the exception is rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.History;

namespace MileVan.Hosting;

/// <summary>Copies an independent thread without shortening the source.</summary>
public sealed class ConversationForkService
{
    private WorkspaceSessionCatalog catalog;
    private FileAgentSessionStore transcripts;
    private IConversationStore conversations;
    private FileTranscriptJournal journal;
    private FileConversationJobStore jobs;

    public ConversationForkService(
        WorkspaceSessionCatalog catalog,
        FileAgentSessionStore transcripts,
        IConversationStore conversations,
        FileTranscriptJournal journal,
        FileConversationJobStore jobs)
    {
        this.catalog = catalog;
        this.transcripts = transcripts;
        this.conversations = conversations;
        this.journal = journal;
        this.jobs = jobs;
    }

    public async Task<WorkspaceSessionInfo> ForkAsync(string sourceId, CancellationToken ct = default)
    {
        // Set by the callback so the catch block knows which fork id to clean up. It stays null if
        // the failure happens before the callback runs, and then nothing is deleted.
        WorkspaceSessionInfo? target = null;
        try
        {
            return await catalog.PublishForkAsync(sourceId, async (source, fork) =>
            {
                target = fork;
                // This check comes before any write, so refusing a fork during a running turn
                // leaves no partial data under the fork id.
                if (jobs.Load(sourceId)?.State == "Running")
                {
                    throw new InvalidOperationException("Stop the current turn before forking this conversation.");
                }
                if (conversations is not FileConversationStore store)
                {
                    throw new NotSupportedException("This conversation store does not support forking.");
                }
                var history = await transcripts.LoadAsync(sourceId, ct).ConfigureAwait(false);
                // The fork gets its own copy of the transcript entries, and the source transcript
                // is only read.
                var copiedHistory = SydeTor.Coding.History.ConversationFork.CopyTranscript(history);
                var turns = await conversations.LoadTurnsAsync(sourceId, ct).ConfigureAwait(false);
                await store.ImportForkAsync(fork.Id, fork.Title, turns, ct).ConfigureAwait(false);
                await transcripts.AppendRangeAsync(fork.Id, copiedHistory, ct).ConfigureAwait(false);
                if (journal.Exists(sourceId))
                {
                    var journaled = journal.Load(sourceId);
                    // The clear marker records the copied transcript count, and the filtered
                    // source entries follow it. Only user, assistant, tool call and notice entries
                    // are carried over.
                    journal.AppendClear(fork.Id, copiedHistory.Count);
                    journal.AppendRange(
                        fork.Id,
                        journaled.Entries.Where(e => e is UserEntry or AssistantEntry or ToolCallEntry or NoticeEntry));
                }
                else
                {
                    // When the source has no journal, the fork's journal is rebuilt from the
                    // stored turns and the copied transcript.
                    journal.AppendRange(fork.Id, TranscriptHistory.Build(turns, copiedHistory));
                }
                journal.Append(fork.Id, new NoticeEntry
                {
                    Kind = NoticeKind.Info,
                    Text = "Forked conversation. Earlier messages and tool results are historical; verify current workspace state before continuing. The original chat and working files are unchanged.",
                });
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Cleanup runs only when the catalog has no entry for the fork id, so a fork the
            // catalog still lists keeps its data. CancellationToken.None lets cleanup finish even
            // after ct was cancelled.
            if (target is not null
                && await catalog.GetAsync(target.Id, CancellationToken.None).ConfigureAwait(false) is null)
            {
                await transcripts.ClearAsync(target.Id).ConfigureAwait(false);
                await conversations.DeleteAsync(target.Id, CancellationToken.None).ConfigureAwait(false);
                journal.Delete(target.Id);
            }
            throw;
        }
    }
}
