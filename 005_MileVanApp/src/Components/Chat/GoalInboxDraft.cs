/*
 * Keeps composer state for sending one goal message at a time, with one shared instance per
 * mailbox and scope string. SubmitAsync validates the draft and, on first use, freezes it into a
 * GoalMessageCommand with a fresh identity and snapshots of the goal, source text and source
 * attachment ids. It then hands off to RetryAsync, which sends off the calling thread and, on
 * success, clears only the editor fields that still match what was sent. A rejection drops the
 * pending command unless an earlier attempt's outcome is unknown, and any other failure keeps it
 * for an identical resend.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Files;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Session-only Goal DM editor state. It keeps the unsent draft and the exact
/// pending command identity during navigation and admission uncertainty; deleting
/// that Code session releases it.
/// </summary>
public sealed class GoalInboxDraft
{
    /// <summary>
    /// ConditionalWeakTable ties each mailbox's dictionary to that mailbox's lifetime, so once the
    /// mailbox is unreachable its drafts can be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<IGoalMailbox,
        ConcurrentDictionary<string, GoalInboxDraft>> Drafts = new();

    /// <summary>
    /// The same mailbox and scope always return the same instance, so later calls see the same
    /// draft and pending command.
    /// </summary>
    public static GoalInboxDraft For(IGoalMailbox mailbox, string scope)
        => Drafts.GetOrCreateValue(mailbox)
            .GetOrAdd(scope, _ => new GoalInboxDraft());

    public string Text { get; set; } = "";
    public string SourceText { get; set; } = "";
    public IReadOnlyList<GoalMessageAttachment> Attachments { get; set; } = Array.Empty<GoalMessageAttachment>();
    public IReadOnlyList<string> SourceAttachmentIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> PendingSourceAttachmentIds { get; private set; } = Array.Empty<string>();
    public GoalMessageKind Kind { get; set; }
    public bool IsSending { get; private set; }
    public string? Error { get; private set; }
    public GoalInboxMessage? Saved { get; private set; }
    public GoalMessageCommand? Pending { get; private set; }
    public Guid? PendingGoalId { get; private set; }
    public string? PendingSourceText { get; private set; }

    /// <summary>
    /// Text as it was when the pending command was created; after a successful send it shows
    /// whether the user edited the composer meanwhile.
    /// </summary>
    private string _capturedDraft = "";
    /// <summary>
    /// Set by any failure other than a rejection, and cleared only when a new command identity is
    /// created.
    /// </summary>
    private bool _earlierOutcomeUnconfirmed;
    private SessionComposerDraftStore.Send? _composerSend;

    internal bool OwnsComposerSend(SessionComposerDraftStore.Send? send)
        => send != null && ReferenceEquals(send, _composerSend);

    public Task<GoalInboxMessage?> SubmitAsync(
        IGoalMailbox mailbox,
        Guid goalId,
        SessionComposerDraftStore.Send? composerSend = null)
    {
        // A send already in flight returns null without changing Error.
        if (IsSending) return Task.FromResult<GoalInboxMessage?>(null);
        // Attachment-only sends get placeholder text so validation passes; otherwise the text is
        // trimmed, so "  hi " becomes "hi".
        var text = string.IsNullOrWhiteSpace(Text) && Attachments.Count > 0
            ? "[The user sent attached files without a text message.]" : Text.Trim();
        // The limit applies after trimming, and whitespace-only text with no attachments fails
        // here.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 8_000)
        { Error = "Enter a message of 1–8000 characters. Your draft was kept."; return Task.FromResult<GoalInboxMessage?>(null); }
        // A restored/mobile pending item can retry to completion first. Changed
        // composer text, kind, attachments, or either session-source disclosure
        // is a new command and must not bypass the identity/disclosure handoff.
        if (Pending is not null && (PendingGoalId != goalId || Pending.Text != text || Pending.Kind != Kind
            || !(Pending.Attachments ?? Array.Empty<GoalMessageAttachment>()).SequenceEqual(Attachments)
            || !PendingSourceAttachmentIds.SequenceEqual(SourceAttachmentIds)))
        { Error = "Retry the pending message first. Your newer draft is kept separately."; return Task.FromResult<GoalInboxMessage?>(null); }
        // Only the first submit builds an identity; the GUID in "N" format (32 hex digits, no
        // hyphens) serves as both the command id and the origin id.
        if (Pending is null)
        {
            // Clear only before creating the first identity; composer capture and
            // source disclosure stay editable on this same Code session.
            _earlierOutcomeUnconfirmed = false;
            var id = Guid.NewGuid();
            var askId = id.ToString("N");
            Pending = new GoalMessageCommand(askId, text, Kind,
                new GoalMessageOrigin("code-ui", askId, "local-user"))
            { Attachments = Attachments.Count == 0 ? null : Attachments.ToArray() };
            PendingSourceAttachmentIds = SourceAttachmentIds.ToArray();
            PendingGoalId = goalId;
            PendingSourceText = SourceText;
            _capturedDraft = Text;
            _composerSend = composerSend;
            // The composer send is marked pending until RetryAsync completes it.
            _composerSend?.KeepPending();
        }

        // A different send passed on a later call is not adopted; it is completed as not sent, and
        // the captured send stays owned.
        if (!ReferenceEquals(composerSend, _composerSend))
            composerSend?.Complete(false, prompt: true);
        return RetryAsync(mailbox);
    }

    public async Task<GoalInboxMessage?> RetryAsync(IGoalMailbox mailbox)
    {
        // Without both a pending command and a target goal there is nothing to send.
        if (IsSending || Pending is not GoalMessageCommand command || PendingGoalId is not Guid target) return null;
        IsSending = true;
        Error = null;
        try
        {
            var saved = await Task.Run(() => mailbox.SendAsync(target, command));
            Saved = saved;
            _composerSend?.Complete(true, prompt: true);
            _composerSend = null;
            // Text is cleared only if it is unchanged since capture and its kind, attachments and
            // sources still match, so edits made during the send survive.
            if (Text == _capturedDraft && Kind == command.Kind
                && Attachments.SequenceEqual(command.Attachments ?? Array.Empty<GoalMessageAttachment>())
                && SourceAttachmentIds.SequenceEqual(PendingSourceAttachmentIds))
            { Text = ""; }
            // Attachments and source ids are cleared independently whenever they equal what was
            // sent.
            if (Attachments.SequenceEqual(command.Attachments ?? Array.Empty<GoalMessageAttachment>()))
            { Attachments = Array.Empty<GoalMessageAttachment>(); }
            if (SourceAttachmentIds.SequenceEqual(PendingSourceAttachmentIds))
                SourceAttachmentIds = Array.Empty<string>();
            // Clearing the pending state makes the next submit create a new identity.
            Pending = null; PendingGoalId = null; PendingSourceText = null; PendingSourceAttachmentIds = Array.Empty<string>();
            return saved;
        }
        catch (GoalMessageRejectedException)
        {
            // A rejected new attempt must not orphan an earlier possibly-saved
            // command. Preserve this exact identity until its receipt is known.
            if (_earlierOutcomeUnconfirmed)
            {
                // The pending command is left intact so a retry resends the same identity.
                Error = "This attempt was rejected, but an earlier delivery is still unconfirmed. The exact pending message is kept; retry it to reconcile its saved receipt before sending changes.";
                return null;
            }
            // Validation happens before a durable write; recover the composer.
            _composerSend?.Complete(false, prompt: true);
            _composerSend = null;
            Error = "The message was not admitted. Use fewer regular, unchanged files, check Settings → Attachments, then send again. Your text and files were kept.";
            // The draft text and attachments are not touched here, only the pending identity.
            Pending = null; PendingGoalId = null; PendingSourceText = null; PendingSourceAttachmentIds = Array.Empty<string>(); return null;
        }
        catch
        {
            // Any other failure leaves Pending set, so a retry resends the same command id.
            _earlierOutcomeUnconfirmed = true;
            Error = "Delivery was not confirmed. Retry this same message safely; your draft and message identity are kept.";
            return null;
        }
        finally { IsSending = false; }
    }
}
