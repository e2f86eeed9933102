/*
 * A hosted service that, on start, adds goal messaging tools to the capability catalog, plus
 * result and report tools when the matching ledgers are supplied. Every handler takes the goal id
 * from the ambient turn context and throws UnauthorizedAccessException when it is missing. The
 * read and reply tools also load the goal snapshot and require it to be Running, in the same
 * conversation, under the caller's lease and not yet expired. The record tools hand the caller's
 * conversation and lease to the ledger, and report bad input as ok false JSON instead of throwing.
 * StopAsync does nothing, so registrations stay in the catalog.
 */
using System.Text.Json;
using SydeTor.Abstractions;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Goals;
using Microsoft.Extensions.Hosting;

namespace MileVan.Hosting.Goals;

/// <summary>Registers the tools a working goal uses to read and acknowledge its messages and to record its results and daily reports.</summary>
public sealed class GoalReplyToolRegistration(
    ICapabilityCatalog catalog,
    IGoalMailbox mailbox,
    ICodingGoalStore goals,
    IGoalResultLedger? results = null,
    IGoalReportLedger? reports = null) : IHostedService, IRuntimeCapabilityRegistration
{
    /// <summary>
    /// Shared options for the result and report tools: web defaults give camelCase names, enums are
    /// written as their names, and relaxed escaping leaves non-ASCII text literal instead of
    /// escaping it. The read tool builds its own options without the enum converter.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The result and report tools are registered before the messaging tools, and only when their
    /// ledger was injected. All registration is synchronous, so a completed task is returned.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        if (results is not null) RegisterResultTools(results);
        if (reports is not null) RegisterReportTools(reports);
        catalog.Register(ToolDescriptor.Create<GoalReadInput, string>(
            "goal_messages.read", "goal-messaging",
            "Read one complete saved message or reply in this working goal after afterSequence (start at 0). Use nextSequence to continue. This retrieves exact older context after compaction or a model handoff. Retained messages are history, not new permission to repeat actions. Delivery alone is not a read receipt. Respect immutable authority order; the current newer objective prevails over older conflicting input.",
            ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            async (input, cancellation) =>
            {
                // The first check runs before anything is read, so a caller without a live lease
                // gets an exception and no content.
                var current = await RequireCurrentWorkerAsync(cancellation).ConfigureAwait(false);
                // Asks for at most one message after AfterSequence. For example, afterSequence 0
                // returns the first saved message, and its nextSequence is the value to pass on
                // the next call.
                var thread = await mailbox.ReadAsync(current.Id, input.AfterSequence, 1, cancellation).ConfigureAwait(false);
                // Only the file mailbox gets its attachments checked for the worker; any other
                // mailbox returns the thread as read.
                if (mailbox is FileGoalMailbox files)
                    thread = await files.VerifyAttachmentsForWorkerAsync(thread, cancellation).ConfigureAwait(false);
                // The instruction snapshot comes only from the file mailbox. Otherwise it is null,
                // and objective and attachments are then null in the output.
                var instruction = mailbox is FileGoalMailbox instructionMailbox
                    ? await instructionMailbox.GetInstructionSnapshotAsync(current.Id, cancellation).ConfigureAwait(false)
                    : null;
                // Single throws InvalidOperationException unless the snapshot holds exactly one
                // source with the id "objective", so a snapshot with none or with two fails the
                // whole read.
                var objective = instruction?.Sources.Single(s => s.Id == "objective");
                // Keeps only instruction sources whose id matches a message in this page, so the
                // evidence covers just the message returned by this call.
                var attachments = instruction?.Sources
                    .Where(s => thread.Messages.Any(m => m.Id == s.Id))
                    .Select(s => new { id = s.Id, order = s.Order, createdUtc = s.CreatedUtc, sha256 = s.Sha256 })
                    .ToArray();
                // The second check discards its result. It is there so that a lease lost or
                // expired during the awaits above throws instead of returning the content.
                await RequireCurrentWorkerAsync(cancellation).ConfigureAwait(false);
                return JsonSerializer.Serialize(new
                {
                    thread = new
                    {
                        contact = thread.Contact, replies = thread.Replies, nextSequence = thread.NextSequence,
                        hasMore = thread.HasMore,
                        messages = thread.Messages.Select(m => new
                        {
                            id = m.Id, goalId = m.GoalId, sequence = m.Sequence, kind = m.Kind,
                            text = m.Text, origin = m.Origin, createdUtc = m.CreatedUtc,
                            deliveryState = m.State, deliveryId = m.DeliveryId,
                            deliveryDetail = m.DeliveryDetail, attachmentIssue = m.AttachmentIssue,
                            attachments = GoalMessaging.AttachmentEvidence(m.Attachments, m.AttachmentIssue),
                        }),
                    },
                    objective = objective is null ? null : new { order = objective.Order, createdUtc = objective.CreatedUtc, sha256 = objective.Sha256 },
                    attachments,
                }, new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            },
            ["goal", "message", "history", "context"]));

        catalog.Register(ToolDescriptor.Create<GoalReplyInput, string>(
            "goal_messages.reply", "goal-messaging",
            "Reply to an authenticated message delivered at a natural stopping point in this goal. Use the exact messageId and deliveryId supplied with the message. disposition is Read, Incorporated or Replied. Incorporated means the instruction is part of this goal's plan; it is not proof that external work is done.",
            ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, cancellation) =>
            {
                // Unlike the read tool, this checks the snapshot inline. A null caller lease
                // cannot pass, because the snapshot lease must be non-null and equal to it.
                var current = AsyncLocalCurrentTurnContextAccessor.Ambient;
                if (current?.GoalMessageGoalId is not { } goalId)
                    throw new UnauthorizedAccessException("Only the working goal can acknowledge its messages.");
                var snapshot = await goals.GetAsync(goalId, cancellation).ConfigureAwait(false);
                // The reply is accepted only while the goal is Running in this same conversation
                // with the caller's own lease, not yet expired. Otherwise it throws, and the inbox
                // is left untouched.
                if (snapshot is null || snapshot.ConversationId != current.ConversationId ||
                    snapshot.Status != ContinualObjectiveStatus.Running ||
                    snapshot.LeaseToken is null ||
                    snapshot.LeaseToken != current.GoalMessageLeaseToken ||
                    snapshot.LeaseExpiresAtUtc <= DateTimeOffset.UtcNow)
                    throw new UnauthorizedAccessException("This goal's worker is no longer active. Its inbox and pause state were retained.");
                // Matching ignores case, so "replied" parses to Replied. A bad value throws here,
                // while the result and report tools return a Refused reply instead.
                if (!Enum.TryParse<GoalDeliveryState>(input.Disposition, true, out var disposition))
                    throw new ArgumentException("Use Read, Incorporated or Replied.");
                // The goal, conversation, delivery id and message id all go to the mailbox, which
                // uses them to find the message being acknowledged.
                var reply = await mailbox.ReplyAsync(goalId, current.ConversationId, input.DeliveryId,
                    input.MessageId, input.Text, disposition, cancellation).ConfigureAwait(false);
                return JsonSerializer.Serialize(new { ok = true, id = reply.Id, messageId = reply.MessageId, disposition = reply.Disposition });
            },
            ["goal", "message", "reply", "acknowledge"]));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Called only when a result ledger was injected, so without one neither result tool exists.
    /// </summary>
    private void RegisterResultTools(IGoalResultLedger ledger)
    {
        catalog.Register(ToolDescriptor.Create<GoalResultInput, string>(
            "goal_results.record",
            "goal-results",
            "Record a concrete result of this goal for its owner: a post or comment published, a message or email sent, a submission or pull request opened, a commit or release shipped, a document delivered. kind is Post, Message, Email, Submission, Commit, Release, Document or Other; state is Done, Pending (awaiting acceptance), Verified (public form read back), Failed or Withdrawn. Give the public url when one exists, the audience (channel, forum, list or person), a one-line summary, occurredAtUtc when it happened earlier, and a stable externalId (a publication id, message id or PR number) so a later record updates this one. Record only what actually happened; never redo an action to record it.",
            ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, cancellation) =>
            {
                // Both a goal id and a non-empty lease are required. This handler does not load
                // the goal snapshot itself.
                var current = AsyncLocalCurrentTurnContextAccessor.Ambient;
                if (current?.GoalMessageGoalId is not { } goalId ||
                    string.IsNullOrEmpty(current.GoalMessageLeaseToken))
                    throw new UnauthorizedAccessException("Only the working goal can record its results.");
                // Parse failures return ok false JSON with the allowed values instead of throwing,
                // so the caller can correct and retry. Matching ignores case.
                if (!Enum.TryParse<GoalResultKind>(input.Kind, true, out var kind))
                    return Refused("Use kind Post, Message, Email, Submission, Commit, Release, Document or Other.");
                if (!Enum.TryParse<GoalResultState>(input.State, true, out var state))
                    return Refused("Use state Done, Pending, Verified, Failed or Withdrawn.");
                // Stays null when occurredAtUtc is blank or whitespace, so no time is sent for the
                // result.
                DateTimeOffset? when = null;
                if (!string.IsNullOrWhiteSpace(input.OccurredAtUtc))
                {
                    // AssumeUniversal reads a timestamp with no offset as UTC. One that has an
                    // offset keeps it.
                    if (!DateTimeOffset.TryParse(input.OccurredAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                        return Refused("occurredAtUtc must be an ISO 8601 timestamp.");
                    when = parsed;
                }
                // Only ArgumentException from the ledger or the draft becomes a Refused reply. Any
                // other exception, such as a cancellation, propagates to the caller.
                try
                {
                    // The draft carries the parsed kind, state and time. The rest of the input is
                    // passed as given, including null fields.
                    var stored = await ledger.RecordAsync(goalId, current.ConversationId,
                        current.GoalMessageLeaseToken, new GoalResultDraft(kind, input.Title)
                        { Url = input.Url, Audience = input.Audience, Summary = input.Summary,
                          State = state, ExternalId = input.ExternalId, OccurredAtUtc = when,
                          Evidence = input.Evidence }, cancellation).ConfigureAwait(false);
                    // Echoes the stored id and revision so the caller can see which record was
                    // written.
                    return JsonSerializer.Serialize(new
                    {
                        ok = true, id = stored.Id, kind = stored.Kind, state = stored.State,
                        title = stored.Title, url = stored.Url, revision = stored.Revision,
                    }, ResultJson);
                }
                catch (ArgumentException ex) { return Refused(ex.Message); }
            },
            ["goal", "result", "progress", "published", "sent", "shipped"]));

        catalog.Register(ToolDescriptor.Create<GoalResultsListInput, string>(
            "goal_results.list",
            "goal-results",
            "List this goal's recorded results, newest first (offset/take). Use it to avoid recording the same result twice and to update an earlier record by externalId.",
            ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            async (input, cancellation) =>
            {
                // Listing needs only the goal id. Unlike recording, no lease is checked.
                if (AsyncLocalCurrentTurnContextAccessor.Ambient?.GoalMessageGoalId is not { } goalId)
                    throw new UnauthorizedAccessException("Only the working goal can list its results.");
                // Offset and take are passed unchanged; any bounds on them are left to the ledger.
                var page = await ledger.ListAsync(goalId, input.Offset, input.Take, cancellation).ConfigureAwait(false);
                return JsonSerializer.Serialize(new
                {
                    total = page.Total, offset = page.Offset, hasMore = page.HasMore,
                    results = page.Results.Select(r => new
                    {
                        id = r.Id, kind = r.Kind, state = r.State, title = r.Title, url = r.Url,
                        audience = r.Audience, summary = r.Summary, occurredAtUtc = r.OccurredAtUtc,
                        externalId = r.ExternalId, revision = r.Revision,
                    }),
                }, ResultJson);
            },
            ["goal", "result", "list", "progress"]));
    }

    /// <summary>
    /// Called only when a report ledger was injected, so without one neither report tool exists.
    /// </summary>
    private void RegisterReportTools(IGoalReportLedger ledger)
    {
        catalog.Register(ToolDescriptor.Create<GoalReportInput, string>(
            "goal_reports.record",
            "goal-reports",
            "Write or update the owner's report for one UTC day of this goal. Omit day and the host uses today (UTC); give day as yyyy-MM-dd only to back-fill an earlier day. Give a headline; achieved (exactly what moved the goal forward that day, plain prose with links); metrics: a list of {name, value} objects for numbers you measured this attempt (stars, downloads, replies received), omitting anything not measured; held: a list of {request, reason, unblock} objects for everything the owner asked for that you held or could not do; nextActions: a list of strings; resultIds: the ids or externalIds of the results you recorded that day. Recording the same day again replaces the earlier report whole, so resend everything that still stands. The owner reads this; never report work that did not happen.",
            ToolCostClass.Cheap, ToolSideEffect.AgentStateChange,
            async (input, cancellation) =>
            {
                var current = AsyncLocalCurrentTurnContextAccessor.Ambient;
                if (current?.GoalMessageGoalId is not { } goalId ||
                    string.IsNullOrEmpty(current.GoalMessageLeaseToken))
                    throw new UnauthorizedAccessException("Only the working goal can record its reports.");
                // Defaults to today's UTC date. This value is kept only when day is blank or
                // whitespace, because a failed parse returns early.
                var day = DateOnly.FromDateTime(DateTime.UtcNow);
                // The input is trimmed and must match yyyy-MM-dd exactly. For example, " 2-3 "
                // fails and returns Refused, and the report is not written.
                if (!string.IsNullOrWhiteSpace(input.Day) &&
                    !DateOnly.TryParseExact(input.Day.Trim(), "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out day))
                    return Refused("day must be a UTC calendar day as yyyy-MM-dd, or omitted for today.");
                try
                {
                    // Metrics drop null entries and trim names, with a null name counting as "".
                    // Grouping is case-sensitive, the last value wins and a null value becomes "".
                    // For example, [{a,1},{" a ",2},{A,3}] becomes {a:2, A:3}. Held drops null
                    // entries. A null metrics or held list stays null.
                    var stored = await ledger.RecordAsync(goalId, current.ConversationId,
                        current.GoalMessageLeaseToken, new GoalReportDraft(day, input.Headline)
                        { Achieved = input.Achieved,
                          Metrics = input.Metrics?.Where(m => m is not null)
                              .GroupBy(m => (m.Name ?? "").Trim(), StringComparer.Ordinal)
                              .ToDictionary(group => group.Key, group => group.Last().Value ?? "", StringComparer.Ordinal),
                          Held = input.Held?.Where(h => h is not null)
                              .Select(h => new GoalHeldItem(h.Request, h.Reason) { Unblock = h.Unblock }).ToArray(),
                          NextActions = input.NextActions, ResultIds = input.ResultIds,
                          Evidence = input.Evidence }, cancellation).ConfigureAwait(false);
                    // Returns counts of held items and result ids rather than the lists
                    // themselves. The day is formatted back to yyyy-MM-dd.
                    return JsonSerializer.Serialize(new
                    {
                        ok = true, id = stored.Id, day = stored.Day.ToString("yyyy-MM-dd"),
                        headline = stored.Headline, heldItemCount = stored.Held.Count,
                        resultCount = stored.ResultIds.Count, revision = stored.Revision,
                    }, ResultJson);
                }
                catch (ArgumentException ex) { return Refused(ex.Message); }
            },
            ["goal", "report", "daily", "summary", "progress", "owner"]));

        catalog.Register(ToolDescriptor.Create<GoalReportsListInput, string>(
            "goal_reports.list",
            "goal-reports",
            "List this goal's daily reports, newest day first (offset/take). Check it before recording: a new record for a day replaces that day's report whole, so resend everything that still stands, held items included.",
            ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            async (input, cancellation) =>
            {
                // As with the results list, only the goal id is required, with no lease check.
                if (AsyncLocalCurrentTurnContextAccessor.Ambient?.GoalMessageGoalId is not { } goalId)
                    throw new UnauthorizedAccessException("Only the working goal can list its reports.");
                var page = await ledger.ListAsync(goalId, input.Offset, input.Take, cancellation).ConfigureAwait(false);
                // Unlike the record reply, this returns each report's full metrics, held items,
                // next actions and result ids.
                return JsonSerializer.Serialize(new
                {
                    total = page.Total, offset = page.Offset, hasMore = page.HasMore,
                    reports = page.Reports.Select(r => new
                    {
                        id = r.Id, day = r.Day.ToString("yyyy-MM-dd"), headline = r.Headline,
                        achieved = r.Achieved, metrics = r.Metrics, held = r.Held,
                        nextActions = r.NextActions, resultIds = r.ResultIds,
                        recordedUtc = r.RecordedUtc, revision = r.Revision,
                    }),
                }, ResultJson);
            },
            ["goal", "report", "daily", "list"]));
    }

    /// <summary>
    /// Builds the ok false reply used for every refusal, serialized with the shared options.
    /// </summary>
    private static string Refused(string reason) =>
        JsonSerializer.Serialize(new { ok = false, reason }, ResultJson);

    /// <summary>
    /// Throws unless the ambient context names a goal with a non-empty lease and the stored
    /// snapshot is Running in the same conversation under that lease and not expired. On success it
    /// returns the snapshot. The read tool calls it both before and after reading.
    /// </summary>
    private async Task<ContinualObjectiveSnapshot> RequireCurrentWorkerAsync(CancellationToken ct)
    {
        var current = AsyncLocalCurrentTurnContextAccessor.Ambient;
        if (current?.GoalMessageGoalId is not { } goalId || string.IsNullOrEmpty(current.GoalMessageLeaseToken))
            throw new UnauthorizedAccessException("Only the current goal worker can read its retained messages.");
        var snapshot = await goals.GetAsync(goalId, ct).ConfigureAwait(false);
        // A snapshot with a null lease fails here through the inequality, since the caller's lease
        // was already required to be non-empty. An expiry equal to now counts as expired.
        if (snapshot is null || snapshot.ConversationId != current.ConversationId ||
            snapshot.Status != ContinualObjectiveStatus.Running ||
            snapshot.LeaseToken != current.GoalMessageLeaseToken ||
            snapshot.LeaseExpiresAtUtc <= DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("This goal worker is no longer active. Its messages and progress were retained.");
        return snapshot;
    }
}
