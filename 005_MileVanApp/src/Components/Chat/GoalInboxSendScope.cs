using System.Runtime.CompilerServices;
using MileVan.Hosting.Goals;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

/// <summary>The UI-owned goal conversation captured when a send begins.</summary>
public sealed record GoalInboxSendScope(
    string ConversationId,
    IGoalMailbox Mailbox,
    GoalInboxDraft Draft,
    Guid? FallbackGoalId,
    bool UsesInbox,
    string RawText,
    GoalMessageKind Kind,
    IReadOnlyList<CodingAttachment> Files,
    IReadOnlyList<string> Lanes,
    SessionComposerDraftStore.Send? ComposerSend = null)
{
    /// <summary>Whether callbacks from the in-flight work still own the visible goal UI.</summary>
    public bool IsCurrent(string conversationId, IGoalMailbox mailbox) =>
        ConversationId == conversationId && ReferenceEquals(Mailbox, mailbox);

    /// <summary>
    /// Handled is false only when no goal can be chosen or a leading file reference was accepted
    /// elsewhere; every other outcome is handled here, with a warning whenever nothing was saved.
    /// </summary>
    public async Task<GoalInboxSendResult> SendAsync(
        string text,
        Func<Task<bool>>? isLeadingFile = null)
    {
        // The contact listing runs on the thread pool rather than the caller's context.
        var contacts = await Task.Run(() => Mailbox.ListAsync());
        var route = GoalMessageRouting.Resolve(
            text,
            contacts,
            Lanes,
            Files.Count > 0);
        if (route.Error is not null)
        {
            // `/lane:<missing>/path/to/file` borrows routing syntax. Ask the
            // app to retry this scope as an ordinary composer file reference;
            // there is no draft to preserve until something actually sends.
            if (route.MayBeFileReference && !UsesInbox && isLeadingFile is not null)
                return await isLeadingFile()
                    ? new GoalInboxSendResult(false, null, null)
                    : new GoalInboxSendResult(true, null, route.Error!);

            // Any other routing error consumes the send and reports why, so nothing is delivered.
            return new GoalInboxSendResult(true, null, route.Error!);
        }
        // Goal Chat deliberately has no outer composer route. A leading `@`
        // here belongs to freeform markdown and must never change which goal
        // receives the message without an explicit recipient or Enter target.
        // GoalMessageRouting also rejects `@label`; this path only preserves an
        // explicit `@goal:handle`.
        if (route.Contact is null &&
            text.StartsWith('@') && UsesInbox)
            return new GoalInboxSendResult(true, null,
                "Choose a provider with /lane, or address a goal with " +
                "@goal:handle. This message was not sent and your model " +
                "choice is unchanged.");

        var target = route.Contact?.GoalId ?? FallbackGoalId;
        // With no explicit recipient and no fallback goal, the caller keeps the message.
        if (target is null) return new(false, null, null);

        // A file-only message has a transport-safe body. Hosted control text
        // persists the same fallback, while echoing the empty text in the team
        // inbox would render an unexplained, empty operator message.
        var body = Files.Count > 0 && string.IsNullOrWhiteSpace(RawText)
            ? "[The user sent attached files without a text message.]"
            : route.Text;
        // Ids are compared in order, so the same files staged in a different order count as a new
        // draft.
        var sourceFileIds = Files.Select(f => f.Id).ToArray();

        // Block switching while the same draft retries, but only while the text
        // and file set still match it; a new draft is never trapped.
        if (Draft.Pending is not null &&
            (Draft.PendingGoalId != target ||
             Draft.Pending.Text != body.Trim() ||
             Draft.Pending.Kind != Kind ||
             !Draft.PendingSourceAttachmentIds.SequenceEqual(sourceFileIds)))
            return new(true, null,
                "Retry the pending message first. Your newer draft and " +
                "files were kept separately.") { Pending = true };

        // A retry must reuse the saved paths; reading the possibly-changed
        // source bytes again would record one outcome for two identities.
        var attachments = Draft.Pending?.Attachments ?? (Files.Count == 0
            ? Array.Empty<GoalMessageAttachment>()
            : await Task.Run(() => Mailbox is IGoalAttachmentMailbox local
                ? local.PrepareAttachmentsAsync(target.Value, Files)
                : throw new InvalidOperationException(
                    "This inbox does not support local attachment references.")));
        // The draft is overwritten only after attachments are prepared, so a failed preparation
        // leaves the earlier draft intact.
        Draft.SourceText = RawText;
        Draft.Text = body;
        Draft.Kind = Kind;
        Draft.Attachments = attachments;
        Draft.SourceAttachmentIds = sourceFileIds;
        // A null result means nothing was stored; Pending then reports whether the draft still
        // holds an undelivered note.
        var saved = await Draft.SubmitAsync(Mailbox, target.Value, ComposerSend);
        return new(true, saved, saved is null
                ? Draft.Error ?? "The message is being saved. Your draft was kept."
                : null)
        {
            Pending = Draft.Pending is not null
        };
    }

    /// <summary>Files still staged once this claimed attempt succeeds.</summary>
    public IReadOnlyList<CodingAttachment> RemainingFiles(
        IReadOnlyList<CodingAttachment> current) =>
        current
            .Where(file => Files.All(sent => sent.Id != file.Id))
            .ToArray();
}

/// <summary>
/// Handled false tells the caller to process the send itself; Saved is null whenever the message
/// was not stored.
/// </summary>
public sealed record GoalInboxSendResult(
    bool Handled,
    GoalInboxMessage? Saved,
    string? Warning)
{
    /// <summary>The note remains to be delivered after this submit attempt.</summary>
    public bool Pending { get; init; }
}
