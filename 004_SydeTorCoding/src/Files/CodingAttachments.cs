using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Coding.Files;

/// <summary>Checks on attached files: their media type, the limits of a batch, and that a stored copy is still the file recorded.</summary>
public static class CodingAttachments
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".pdf"] = "application/pdf", [".zip"] = "application/zip",
        [".json"] = "application/json", [".md"] = "text/markdown", [".txt"] = "text/plain", [".csv"] = "text/csv",
        [".html"] = "text/html", [".xml"] = "application/xml", [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
    };

    /// <summary>
    /// The media type of a file from its first bytes (PNG, JPEG, GIF, WebP, PDF, ZIP signatures), else from
    /// its name's extension, else text/plain for UTF-8 text without NUL bytes, else application/octet-stream.
    /// </summary>
    public static string MediaType(string name, ReadOnlySpan<byte> header)
    {
        if (header.StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return "image/png";
        if (header.StartsWith((byte[])[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8)) return "image/gif";
        if (header.Length >= 12 && header.StartsWith("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        if (header.StartsWith("%PDF-"u8)) return "application/pdf";
        var byName = ByExtension.GetValueOrDefault(Path.GetExtension(name));
        // A signature outranks the name, and a name claiming an image or PDF without its signature is not trusted.
        if (header.StartsWith("PK\u0003\u0004"u8)) return byName is { } zip && zip.StartsWith("application/", StringComparison.Ordinal) ? zip : "application/zip";
        if (byName is not null && !byName.StartsWith("image/", StringComparison.Ordinal) && byName != "application/pdf") return byName;
        return header.IndexOf((byte)0) < 0 && IsUtf8(header) ? "text/plain" : "application/octet-stream";
    }

    /// <summary>Throws when the files break the count, total or per-file limits.</summary>
    public static void ValidateBatch(IReadOnlyList<CodingAttachment> files, CodingAttachmentOptions limits)
    {
        limits.ValidateBatch(files.Count, files.Aggregate(0L, (total, file) => checked(total + file.Length)));
        foreach (var file in files) limits.ValidateFile(file.Length);
    }

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> unless the stored copy exists as a plain file with the
    /// recorded length and SHA-256, and (when given) within the per-file limit.
    /// </summary>
    public static async Task VerifyAsync(CodingAttachment file, CancellationToken ct = default, CodingAttachmentOptions? limits = null)
    {
        var info = new FileInfo(file.LocalPath);
        if (!info.Exists || info.LinkTarget is not null || info.Length != file.Length)
            throw new InvalidDataException($"The attachment {file.Name} is missing or changed. Reattach the original file.");
        limits?.ValidateFile(info.Length);
        await using var input = new FileStream(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
        if (input.Length != file.Length || !digest.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The attachment {file.Name} changed. Reattach the original file.");
    }

    /// <summary>Whether the bytes decode as UTF-8, allowing a character cut off at the end of a header.</summary>
    private static bool IsUtf8(ReadOnlySpan<byte> bytes)
    {
        for (var trim = 0; trim <= Math.Min(3, bytes.Length); trim++)
        {
            try { _ = new UTF8Encoding(false, true).GetCharCount(bytes[..^trim]); return true; }
            catch (DecoderFallbackException) { }
        }
        return false;
    }
}
