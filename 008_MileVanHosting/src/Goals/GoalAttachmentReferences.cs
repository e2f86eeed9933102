/*
 * Checks that goal message attachments are stored copies inside the sessions attachment tree and
 * that their contents still match, copying them into the target conversation when they come from
 * another one. PrepareAsync turns incoming attachments into references, VerifyAsync checks
 * references and records a size-and-time stamp for each file, and Recheck compares those stamps
 * later. Each step goes through ValidatePath, which enforces the directory layout and rejects
 * linked paths.
 */
using System.Security.Cryptography;
using SydeTor.Agent.Communication;
using SydeTor.Coding.Files;

namespace MileVan.Hosting.Goals;

sealed class GoalAttachmentReferences(MileVanDataPaths paths)
{
    private string Root => Path.Combine(paths.SessionsDirectory, "attachments");
    /// <summary>
    /// Read anew from the settings file on every access; VerifyAsync copies it to a local so one
    /// batch is checked against one set of limits.
    /// </summary>
    private CodingAttachmentOptions Limits => new UserSettingsFile(paths)
        .ReadCodingSection<CodingAttachmentOptions>("AttachmentLimits");
    internal async Task<IReadOnlyList<GoalMessageAttachment>> PrepareAsync(string conversation,
        IReadOnlyList<CodingAttachment> files, CancellationToken ct)
    {
        CodingAttachments.ValidateBatch(files, Limits);
        var result = new List<GoalMessageAttachment>();
        foreach (var file in files)
        {
            var reference = new GoalMessageAttachment(file.Id, file.FileName, file.LocalPath,
                file.MediaType, file.Length, file.Sha256);
            // The first check takes the conversation id from the path itself, and the second,
            // after the content hash check, requires the path to still sit under that same
            // conversation.
            var sourceConversation = ValidatePath(reference);
            await CodingAttachments.VerifyAsync(file, ct, Limits).ConfigureAwait(false);
            ValidatePath(reference, sourceConversation);
            // An attachment already stored in the target conversation is used as is. One from
            // another conversation is imported as a new copy with its own id and path, and the
            // copy's length and SHA-256 must equal the verified original or the whole call fails.
            if (sourceConversation != conversation)
                await using (var input = new FileStream(file.LocalPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 81920, true))
                {
                    var copy = await new AttachmentStore(paths, Limits)
                        .ImportAsync(conversation, file.FileName, input, ct).ConfigureAwait(false);
                    if (copy.Length != file.Length || !copy.Sha256.Equals(file.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("An attachment changed while it was copied. Reattach the original file.");
                    reference = new(copy.Id, copy.FileName, copy.LocalPath, copy.MediaType,
                        copy.Length, copy.Sha256);
                }
            result.Add(reference);
        }
        return result.ToArray();
    }
    internal async Task<Verified[]> VerifyAsync(IReadOnlyList<GoalMessageAttachment> files,
        string conversation, CancellationToken ct)
    {
        // A null list gets past this check only if AreValidAttachments accepts it, and is then
        // treated as empty; the total length is summed in checked arithmetic, so an overflowing
        // sum throws OverflowException instead of wrapping.
        if (!GoalMessaging.AreValidAttachments(files))
            throw new InvalidDataException("Invalid attachment references. Reattach the original files.");
        var references = files ?? [];
        var limits = Limits;
        limits.ValidateBatch(references.Count, references.Aggregate(0L, (total, f) => checked(total + f.Length)));
        var verified = new List<Verified>();
        foreach (var file in references)
        {
            ValidatePath(file, conversation);
            // The stamp is taken before hashing and compared after it, so a change to length,
            // modified time or creation time during verification is rejected; the stamp is kept in
            // Verified for Recheck.
            var before = Stamp(file.LocalPath);
            await CodingAttachments.VerifyAsync(new(file.Id, file.FileName, file.LocalPath, file.MediaType,
                file.Length, file.Sha256), ct, limits).ConfigureAwait(false);
            ValidatePath(file, conversation);
            if (before != Stamp(file.LocalPath))
                throw new InvalidDataException("An attachment changed during verification. Reattach the original file.");
            verified.Add(new(file, before));
        }
        return verified.ToArray();
    }
    /// <summary>
    /// Repeats only the path and stamp checks, not the hash, against the stamps VerifyAsync
    /// recorded; any difference throws.
    /// </summary>
    internal void Recheck(IEnumerable<Verified> verified, string conversation)
    {
        foreach (var item in verified)
        {
            ValidatePath(item.Reference, conversation);
            if (item.Stamp != Stamp(item.Reference.LocalPath))
                throw new InvalidDataException("An attachment changed after verification. Reattach the original file.");
        }
    }
    /// <summary>
    /// Returns the conversation segment of the path; with conversation null the file may sit in any
    /// valid conversation folder.
    /// </summary>
    private string ValidatePath(GoalMessageAttachment file, string? conversation = null)
    {
        // The id must be a 32-digit hex Guid in N format, and the file name must have no directory
        // part; backslashes become slashes first so a name like a\b.txt fails on every platform.
        if (!GoalMessaging.AreValidAttachments([file]) || !Guid.TryParseExact(file.Id, "N", out _)
            || Path.GetFileName(file.FileName.Replace('\\', '/')) != file.FileName)
            throw new InvalidDataException("Invalid attachment identity. Reattach the original file.");
        var full = Path.GetFullPath(file.LocalPath);
        // Example: Root /s/attachments and LocalPath /s/attachments/c1/<id>/file-a.txt give [c1,
        // <id>, file-a.txt]. A path outside Root yields .. segments and fails the three-part
        // match, and the ordinal comparison with the full path demands that LocalPath is already
        // absolute and normalized.
        var relative = Path.GetRelativePath(Root, full).Split(Path.DirectorySeparatorChar);
        if (relative.Length != 3 || !StorageIds.IsValid(relative[0]) || relative[1] != file.Id
            || relative[2] != "file-" + file.FileName || (conversation is not null && relative[0] != conversation)
            || !string.Equals(full, file.LocalPath, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Attachments must be immutable copies in this goal's Code conversation. Reattach the file here.");
        // Walks from the file up through each ancestor, rejecting any reparse point such as a
        // symbolic link or junction, and stops at the data root; if that root is never met, the
        // walk ends where GetDirectoryName returns null.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Linked attachment paths cannot be delivered. Reattach a regular file.");
            if (current == paths.RootDirectory) break;
        }
        return relative[0];
    }
    /// <summary>
    /// The record compares by value, so != in the callers compares length and both UTC times field
    /// by field.
    /// </summary>
    private static FileStamp Stamp(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("An attachment is missing. Reattach the original file.");
        return new(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
    }
    internal sealed record Verified(GoalMessageAttachment Reference, FileStamp Stamp);
    internal sealed record FileStamp(long Length, DateTime Modified, DateTime Created);
}
