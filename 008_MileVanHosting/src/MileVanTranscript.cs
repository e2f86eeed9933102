using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Files;
using SydeTor.Skills.Models;

namespace MileVan.Hosting;

/// <summary>
/// One row of the conversation: a user prompt, a tool round, the assistant's
/// words, or a notice. These are the atoms the scrollback renders and the unit
/// that scrolling selects between.
/// </summary>
public abstract class TranscriptEntry
{
    /// <summary>
    /// Ids are new on every construction, so rebuilt history never keeps an Id from before a
    /// restart.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTime AtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>A turn the user sent. Its text is the one thing that must never move.</summary>
public sealed class UserEntry : TranscriptEntry
{
    public required string Text { get; init; }
    public bool IsContinuation { get; init; }

    /// <summary>Images and files sent with the prompt, in send order.</summary>
    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = Array.Empty<CodingAttachment>();
}

/// <summary>The model's answer — prose and, when the route had them, its private notes.</summary>
public sealed class AssistantEntry : TranscriptEntry
{
    /// <summary>
    /// Streaming appends and UI reads may happen on different threads. One gate covers both
    /// builders, so a read never sees a half-replaced text.
    /// </summary>
    private readonly object _contentGate = new();
    private readonly StringBuilder _text = new();
    private readonly StringBuilder _reasoning = new();

    /// <summary>
    /// This defaults to true for live turns. Rows rebuilt from history set it to false explicitly.
    /// </summary>
    public bool IsStreaming { get; set; } = true;

    public string Text
    {
        get { lock (_contentGate) return _text.ToString(); }
    }

    public string Reasoning
    {
        get { lock (_contentGate) return _reasoning.ToString(); }
    }

    /// <summary>Which lane produced this answer, when more than one reported; a
    /// single-lane turn leaves this null so its answer appears unlabelled.</summary>
    public string? LaneName { get; set; }

    /// <summary>How long the route took to answer, when the run reported it.</summary>
    public TimeSpan? Duration { get; set; }

    public void AppendText(string delta)
    {
        lock (_contentGate) _text.Append(delta);
    }

    public void AppendReasoning(string delta)
    {
        lock (_contentGate) _reasoning.Append(delta);
    }

    public void ReplaceText(string text)
    {
        lock (_contentGate)
        {
            _text.Clear();
            _text.Append(text);
        }
    }
}

/// <summary>A tool the model invoked. Many accompany one <see cref="AssistantEntry"/>.</summary>
public sealed class ToolCallEntry : TranscriptEntry
{
    public required string ToolCallId { get; init; }
    public required string ToolName { get; init; }
    public string InputJson { get; set; } = "{}";
    public string? Result { get; set; }
    public ToolCallState State { get; set; }
    public TimeSpan? Elapsed { get; set; }

    /// <summary>Kept beside <see cref="State"/> because the scrollback and its tests
    /// read it directly; it is the same fact, not a second one.</summary>
    public bool IsError => State == ToolCallState.Failed;
}

/// <summary>Something the system did that the user should see, not something the model said.</summary>
public sealed class NoticeEntry : TranscriptEntry
{
    public required NoticeKind Kind { get; init; }
    public required string Text { get; init; }
    public string? Details { get; init; }
}

/// <summary>
/// The files a turn changed, with the pre-turn checkpoint that can take them
/// back — the answer to "did you change anything?"
/// </summary>
public sealed class TurnChangesEntry : TranscriptEntry
{
    public required string CheckpointId { get; init; }
    public required string RepositoryRoot { get; init; }
    public required IReadOnlyList<TurnFileChange> Files { get; init; }
    public bool HeadMoved { get; init; }

    /// <summary>The files are back to their pre-turn state; the row says so.</summary>
    public bool Undone { get; set; }
}

/// <summary>
/// A model-requested skill permission. This is intentionally not a NoticeEntry:
/// the user must answer it, and the transcript needs stable state when that
/// answer comes back.
/// </summary>
public sealed class PermissionEntry : TranscriptEntry
{
    public required string RequestId { get; init; }
    public string SkillName { get; init; } = "";
    public string FunctionName { get; init; } = "";
    public required string Title { get; init; }
    public required IReadOnlyList<string> Permissions { get; init; }
    public IReadOnlyList<PermissionLevel> Levels { get; init; } = Array.Empty<PermissionLevel>();
    /// <summary>
    /// Null means the request is unanswered. False is a refusal, not a pending request.
    /// </summary>
    public bool? Approved { get; set; }
    public PermissionGrantScope? Scope { get; set; }
    public bool GrantRevoked { get; set; }

    public bool IsPending => Approved is null;
}

/// <summary>One of a question's offered answers: what it is called and what choosing it means.</summary>
public sealed record QuestionOption(string Label, string? Description = null);

/// <summary>
/// A model-requested clarification. Like a permission request it is a
/// transcript row the user fills in, not something the model decides for
/// itself; the answer goes back to the route as the tool's result.
/// </summary>
public sealed class QuestionEntry : TranscriptEntry
{
    public required string RequestId { get; init; }
    public required string Question { get; init; }
    public IReadOnlyList<QuestionOption> Options { get; init; } = Array.Empty<QuestionOption>();
    public bool AllowFreeText { get; init; } = true;

    /// <summary>What the question is for — shown under the title when given.</summary>
    public string? Context { get; init; }

    /// <summary>Whether more than one option may be chosen at once.</summary>
    public bool AllowMultiple { get; init; }

    /// <summary>The choices ticked so far. The transcript keeps these with the row so
    /// a repaint, a collapse, or a busy dock never forgets what was chosen.</summary>
    public IReadOnlyList<string> Selected { get; set; } = Array.Empty<string>();
    public string? Answer { get; set; }
    /// <summary>
    /// Null means the question is unanswered, the same convention PermissionEntry uses.
    /// </summary>
    public bool? Answered { get; set; }

    public bool IsPending => Answered is null;
}

/// <summary>
/// Rebuilds a transcript from a resumed thread. When saved
/// <see cref="ChatTurnInfo"/> rows exist they say what each prompt asked and what
/// the model concluded; without them the chat message list is the fallback.
/// </summary>
public static class TranscriptHistory
{
    /// <summary>What an interrupted call is recorded as: its outcome is not known.</summary>
    public const string InterruptedToolResult = "Outcome unknown: no saved result. Inspect the workspace before retrying.";

    /// <summary>What the transcript says when a turn ends without a conclusion.</summary>
    public const string InterruptedTurnNotice =
        "No answer was recorded for this turn: the app was closed, or the turn was stopped, before it finished.";

    /// <summary>
    /// Closes what an interruption left open. A running or unknown tool row the
    /// log answered resolves to that answer; calls the log holds but the rows
    /// do not are added with an unknown outcome. When calls were recovered, or
    /// the transcript ends on a prompt or a tool call, a notice says the turn
    /// never finished.
    /// </summary>
    public static IReadOnlyList<TranscriptEntry> ReconcileInterruptedTools(
        List<TranscriptEntry> entries, IReadOnlyList<ChatMessage> transcript,
        int fromMessage = 0, bool addInterruptedNotice = true)
    {
        // Results are indexed across the whole log, so a call can be answered by a message outside
        // the scanned range.
        var answered = IndexResults(transcript);
        var recorded = new HashSet<string>(StringComparer.Ordinal);

        var reconciled = new List<TranscriptEntry>();
        // Every existing row's id is recorded, even rows that are already settled, so recovery
        // never duplicates a card.
        foreach (var card in entries.OfType<ToolCallEntry>())
        {
            recorded.Add(card.ToolCallId);
            // Only a Running or Unknown row can be resolved. A Succeeded or Failed row keeps its
            // state even if the log disagrees.
            if (card.State is not (ToolCallState.Running or ToolCallState.Unknown)
                || !answered.TryGetValue(card.ToolCallId, out var result))
                continue;
            card.Result = result.Content;
            card.State = result.IsError ? ToolCallState.Failed : ToolCallState.Succeeded;
            reconciled.Add(card);
        }

        // The last real user prompt starts the last turn; everything after it
        // belongs to this one.
        int lastUser = -1;
        for (int j = transcript.Count - 1; j >= 0; j--)
        {
            if (IsAuthenticUserMessage(transcript[j]))
            {
                lastUser = j;
                break;
            }
        }

        // The calls the store knows about but the rows do not.
        var recovered = new List<TranscriptEntry>();
        // The scan starts at whichever is later, fromMessage or the last authentic prompt. A
        // negative fromMessage counts as 0, and with no prompt the scan uses fromMessage alone.
        int fromIndex = Math.Max(Math.Max(0, fromMessage), lastUser);
        for (int i = fromIndex; i < transcript.Count; i++)
        {
            foreach (var use in transcript[i].Parts.OfType<ToolUsePart>())
            {
                // An empty id can't be matched, so it is skipped. HashSet.Add returning false also
                // drops a second use of the same id.
                if (string.IsNullOrEmpty(use.Id) || !recorded.Add(use.Id))
                    continue;
                // Recovered calls are stamped with the current time because the log here carries
                // no timestamp for them.
                recovered.Add(Card(use, answered, DateTime.UtcNow));
            }
        }

        // Only when the turn never concluded: a recovered call, or a transcript
        // whose last entry is still a prompt or a tool call.
        if (addInterruptedNotice && (recovered.Count > 0
            || entries.Count > 0 && entries[entries.Count - 1] is UserEntry or ToolCallEntry))
            recovered.Add(new NoticeEntry
            {
                Kind = NoticeKind.Info,
                Text = InterruptedTurnNotice,
            });

        // The caller's list is changed in place. The return value holds only the rows that were
        // resolved or added, for repainting.
        entries.AddRange(recovered);
        return [.. reconciled, .. recovered];
    }

    public static List<TranscriptEntry> Build(
        IReadOnlyList<ChatTurnInfo> turns,
        IReadOnlyList<ChatMessage> transcript)
    {
        var answered = IndexResults(transcript);

        // Each user prompt with the tool calls from the replies it started.
        List<(string Prompt, List<ToolUsePart> Calls)> chapters = [];
        // Messages before the first authentic prompt belong to no chapter, so their tool calls are
        // never shown.
        foreach (var message in transcript)
        {
            if (IsAuthenticUserMessage(message))
                chapters.Add((Text(message).Trim(), []));
            else if (chapters.Count != 0)
                chapters[^1].Calls.AddRange(message.Parts.OfType<ToolUsePart>());
        }

        var entries = new List<TranscriptEntry>();
        // Without turn rows the view comes from messages alone. Chapters run in the same order as
        // prompts, so reply indexes them one to one.
        if (turns.Count == 0)
        {
            var reply = 0;
            for (var i = 0; i < transcript.Count; i++)
            {
                var message = transcript[i];
                if (IsAuthenticUserMessage(message))
                {
                    entries.Add(new UserEntry { Text = Text(message) });
                    foreach (var call in chapters[reply++].Calls)
                        entries.Add(Card(call, answered, DateTime.UtcNow));
                }
                else if (reply != 0 && message.Role == ChatRole.Assistant)
                {
                    var text = Text(message);
                    if (text.Length == 0)
                        continue;

                    var entry = new AssistantEntry { IsStreaming = false };
                    entry.ReplaceText(text);
                    foreach (var reasoning in message.Parts.OfType<ReasoningPart>())
                        entry.AppendReasoning(reasoning.Text);
                    entries.Add(entry);
                }
            }

            return entries;
        }

        var searchFrom = 0;
        foreach (var turn in turns)
        {
            entries.Add(new UserEntry
            {
                Text = turn.UserText,
                IsContinuation = turn.IsContinuation,
                AtUtc = turn.CreatedUtc,
            });

            // The next chapter that reports the same prompt text. Only the
            // matched chapter's calls render, under this prompt and with this
            // turn's time.
            var match = -1;
            // Matching moves forward only, so a repeated prompt text binds to the next unused
            // chapter rather than to the first. A turn with no match keeps searchFrom, so later
            // turns can still match.
            for (var i = searchFrom; i < chapters.Count; i++)
            {
                if (!string.Equals(chapters[i].Prompt, turn.UserText.Trim(), StringComparison.Ordinal))
                    continue;
                match = i;
                break;
            }

            if (match >= 0)
            {
                foreach (var call in chapters[match].Calls)
                    entries.Add(Card(call, answered, turn.CreatedUtc));
                searchFrom = match + 1;
            }

            if (turn.AssistantText is not null)
            {
                // An answer carries its completion time when one was saved, and otherwise the
                // turn's start time.
                var entry = new AssistantEntry { IsStreaming = false, AtUtc = turn.CompletedUtc ?? turn.CreatedUtc };
                entry.ReplaceText(turn.AssistantText);
                if (!string.IsNullOrEmpty(turn.ReasoningContent))
                    entry.AppendReasoning(turn.ReasoningContent);
                entries.Add(entry);
            }
        }

        return entries;
    }

    private static bool IsAuthenticUserMessage(ChatMessage message)
    {
        // Tool results travel as user-role messages, so any message that carries one is excluded
        // here.
        if (message.Role != ChatRole.User || message.Parts.OfType<ToolResultPart>().Any())
            return false;

        // Engine continuations enter the transcript as ordinary user-role
        // messages; they are not the user's own prompts.
        return !EngineAuthoredNotice.IsEngineAuthored(Text(message));
    }

    private static Dictionary<string, ToolResultPart> IndexResults(IReadOnlyList<ChatMessage> transcript)
    {
        var results = new Dictionary<string, ToolResultPart>(StringComparer.Ordinal);
        foreach (var result in transcript.SelectMany(m => m.Parts.OfType<ToolResultPart>()))
            results[result.ToolUseId ?? string.Empty] = result;
        return results;
    }

    private static ToolCallEntry Card(
        ToolUsePart call,
        Dictionary<string, ToolResultPart> results,
        DateTime atUtc)
    {
        var card = new ToolCallEntry
        {
            ToolCallId = call.Id ?? string.Empty,
            ToolName = call.Name ?? string.Empty,
            InputJson = call.Input?.ToJsonString() ?? "{}",
            AtUtc = atUtc,
        };

        if (results.TryGetValue(card.ToolCallId, out var result))
        {
            card.Result = result.Content;
            card.State = result.IsError ? ToolCallState.Failed : ToolCallState.Succeeded;
        }
        else
        {
            // A call with no recorded result was interrupted, not failed: its
            // outcome is unknown.
            card.Result = InterruptedToolResult;
            card.State = ToolCallState.Unknown;
        }

        return card;
    }

    private static string Text(ChatMessage message) =>
        string.Concat(message.Parts.OfType<TextPart>().Select(p => p.Text));
}
