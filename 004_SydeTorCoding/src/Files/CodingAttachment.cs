namespace SydeTor.Coding.Files;

/// <summary>
/// A file the person attached to a turn: stored under the session, identified by id and content
/// hash, and read by the model only through its local copy.
/// </summary>
public sealed record CodingAttachment(
    string Id,
    string Name,
    string LocalPath,
    string MediaType,
    long Length,
    string Sha256)
{
    /// <summary>True for image media types, which lanes send as image parts.</summary>
    public bool IsImage => MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>The file's name, as goal messages and the desktop show it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FileName => Name;
}
