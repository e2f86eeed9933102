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

    /// <summary>
    /// Whether every attachment reference is whole: a 32-digit id, a bare file name, a full local path, a media
    /// type, a size and a SHA-256; no list (or an empty one) is valid.
    /// </summary>
    public static bool AreValidAttachments(IReadOnlyList<GoalMessageAttachment>? attachments) =>
        attachments is null || attachments.All(attachment => attachment is not null &&
            Guid.TryParseExact(attachment.Id, "N", out _) &&
            !string.IsNullOrWhiteSpace(attachment.FileName) &&
            attachment.FileName.IndexOfAny(['/', '\\']) < 0 &&
            !string.IsNullOrWhiteSpace(attachment.LocalPath) && Path.IsPathFullyQualified(attachment.LocalPath) &&
            !string.IsNullOrWhiteSpace(attachment.MediaType) &&
            attachment.Length >= 0 &&
            attachment.Sha256 is { Length: 64 } hash && hash.All(char.IsAsciiHexDigit));
}
