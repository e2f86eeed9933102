namespace SydeTor.Agent.Communication;

/// <summary>How goal messages are shown to the working goal.</summary>
public static class GoalMessaging
{
    /// <summary>
    /// What a worker may know of a message's attachments: name, type, size, hash and whether the local copy
    /// is usable. The local path is never shown; an attachment issue marks every copy unusable.
    /// </summary>
    public static IReadOnlyList<object> AttachmentEvidence(IReadOnlyList<GoalMessageAttachment>? attachments, string? attachmentIssue) =>
        attachments is null
            ? []
            : attachments.Select(attachment => (object)new
            {
                id = attachment.Id,
                fileName = attachment.FileName,
                mediaType = attachment.MediaType,
                length = attachment.Length,
                sha256 = attachment.Sha256,
                available = attachmentIssue is null,
            }).ToArray();
}
