namespace SydeTor.Agent.Communication;

/// <summary>A file attached to a goal message: an immutable stored copy, named by its id, size and hash.</summary>
/// <param name="Id">The stored copy's id (32 hex digits).</param>
/// <param name="FileName">The file name shown to the reader.</param>
/// <param name="LocalPath">The full path of the stored copy.</param>
/// <param name="MediaType">The file's media type.</param>
/// <param name="Length">The length in bytes.</param>
/// <param name="Sha256">The SHA-256 of the bytes, hex.</param>
public sealed record GoalMessageAttachment(
    string Id, string FileName, string LocalPath, string MediaType, long Length, string Sha256);
