namespace SydeTor.Coding.Files;

/// <summary>How a previewed file is shown: rendered Markdown or HTML, an image, a PDF, or plain text (code, CSV, logs).</summary>
public enum CodingFilePreviewKind
{
    Text,
    Markdown,
    Html,
    Image,
    Pdf,
}

/// <summary>One read file: its full path, name and size, how to show it, its text (text kinds) or a data URL (images and PDF).</summary>
public sealed record CodingFilePreview(string Path, string Name, long Bytes, CodingFilePreviewKind Kind, string? Text, string? DataUrl);

/// <summary>One entry of a folder listing.</summary>
public sealed record CodingFileItem(string Path, string Name, bool IsDirectory);

/// <summary>Reads a file for the side preview and lists folders to browse to one.</summary>
public static class CodingFilePreviews
{
    /// <summary>The largest text file shown.</summary>
    public const long MaxTextBytes = 2 * 1024 * 1024;

    /// <summary>The largest image or PDF shown.</summary>
    public const long MaxBinaryBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Reads <paramref name="path"/>: images and PDF (by their signature) as a base64 data URL, UTF-8 text as text
    /// (Markdown and HTML by their extension). Throws <see cref="IOException"/> for a file over the limits or
    /// of another binary type.
    /// </summary>
    public static async Task<CodingFilePreview> ReadAsync(string path, CancellationToken ct)
    {
        var full = System.IO.Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists) throw new FileNotFoundException("The file does not exist.", full);
        var header = new byte[16];
        int read;
        await using (var stream = info.OpenRead())
            read = await stream.ReadAsync(header, ct).ConfigureAwait(false);
        var mediaType = CodingAttachments.MediaType(info.Name, header.AsSpan(0, read));
        if (mediaType.StartsWith("image/", StringComparison.Ordinal) || mediaType == "application/pdf")
        {
            if (info.Length > MaxBinaryBytes) throw new IOException($"The file is larger than {MaxBinaryBytes / (1024 * 1024)} MB.");
            var bytes = await File.ReadAllBytesAsync(full, ct).ConfigureAwait(false);
            var kind = mediaType == "application/pdf" ? CodingFilePreviewKind.Pdf : CodingFilePreviewKind.Image;
            return new(full, info.Name, info.Length, kind, null, $"data:{mediaType};base64,{Convert.ToBase64String(bytes)}");
        }
        if (!mediaType.StartsWith("text/", StringComparison.Ordinal) && mediaType is not ("application/json" or "application/xml"))
            throw new IOException("This file is not text, an image or a PDF.");
        if (info.Length > MaxTextBytes) throw new IOException($"The file is larger than {MaxTextBytes / (1024 * 1024)} MB.");
        var text = await File.ReadAllTextAsync(full, ct).ConfigureAwait(false);
        var textKind = System.IO.Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".md" or ".markdown" => CodingFilePreviewKind.Markdown,
            ".html" or ".htm" => CodingFilePreviewKind.Html,
            _ => CodingFilePreviewKind.Text,
        };
        return new(full, info.Name, info.Length, textKind, text, null);
    }

    /// <summary>The folders, then the files, of <paramref name="directory"/>, each by name; hidden entries (a leading dot) are left out.</summary>
    public static IReadOnlyList<CodingFileItem> ListDirectory(string directory)
    {
        var folder = new DirectoryInfo(directory);
        return folder.EnumerateFileSystemInfos()
            .Where(entry => !entry.Name.StartsWith('.'))
            .Select(entry => new CodingFileItem(entry.FullName, entry.Name, entry is DirectoryInfo))
            .OrderBy(item => !item.IsDirectory)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The files that a tool call's input names (as <see cref="Ide.ToolFileReferences"/> finds them), each once.</summary>
    public static IEnumerable<string> References(string inputJson) =>
        Ide.ToolFileReferences.Extract(inputJson, null).Select(target => target.Path);
}
