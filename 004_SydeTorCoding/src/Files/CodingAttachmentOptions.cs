namespace SydeTor.Coding.Files;

/// <summary>
/// Attachment size limits (Coding:AttachmentLimits). Zero or less means no limit for that value.
/// </summary>
public sealed class CodingAttachmentOptions
{
    /// <summary>Largest single file, in bytes.</summary>
    public long MaxFileBytes { get; set; } = 20 * 1024 * 1024;

    /// <summary>Largest total of one turn's files, in bytes.</summary>
    public long MaxTotalBytes { get; set; } = 50 * 1024 * 1024;

    /// <summary>Most files one turn may carry.</summary>
    public int MaxFiles { get; set; } = 10;

    /// <summary>Most characters of a text file's content passed to the model.</summary>
    public int MaxTextCharacters { get; set; } = 200_000;

    /// <summary>Throws when the limits contradict one another.</summary>
    public void Validate()
    {
        if (MaxFileBytes > 0 && MaxTotalBytes > 0 && MaxFileBytes > MaxTotalBytes)
            throw new InvalidOperationException("The per-file limit is larger than the total limit.");
    }

    /// <summary>Throws when one file is over the per-file limit.</summary>
    public void ValidateFile(long bytes)
    {
        if (MaxFileBytes > 0 && bytes > MaxFileBytes)
            throw new InvalidOperationException(
                $"The file is {Describe(bytes)}; attachments may be at most {Describe(MaxFileBytes)} each.");
    }

    /// <summary>Throws when a batch is over the file-count or total-size limit.</summary>
    public void ValidateBatch(int count, long totalBytes)
    {
        if (MaxFiles > 0 && count > MaxFiles)
            throw new InvalidOperationException($"At most {MaxFiles} files can be attached to one message.");
        if (MaxTotalBytes > 0 && totalBytes > MaxTotalBytes)
            throw new InvalidOperationException(
                $"The attachments add up to {Describe(totalBytes)}; the limit is {Describe(MaxTotalBytes)}.");
    }

    private static string Describe(long bytes) => bytes >= 1024 * 1024
        ? $"{bytes / 1048576d:0.#} MB"
        : $"{Math.Max(1, bytes / 1024)} KB";
}
