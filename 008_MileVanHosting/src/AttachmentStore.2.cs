/*
 * Copies an uploaded stream into its own folder under the sessions directory. It then reopens the
 * saved file to detect its media type from the first bytes and to compute a SHA-256 hex hash, and
 * returns these with the cleaned name, path and length. The file name is cut down to its last
 * segment and stripped of characters that file names cannot hold. The size limit is checked chunk
 * by chunk during the copy, and a failure after the folder exists removes the partial file and the
 * folder before the exception is rethrown.
 */
using System.Security.Cryptography;
using SydeTor.Coding.Files;

namespace MileVan.Hosting;

/// <summary>
/// Session-scoped attachment files.
/// </summary>
public sealed class AttachmentStore
{
    private readonly MileVanDataPaths _paths;
    private readonly CodingAttachmentOptions _limits;

    public AttachmentStore(MileVanDataPaths paths, CodingAttachmentOptions? limits = null)
    {
        _paths = paths;
        _limits = limits ?? new CodingAttachmentOptions();
    }

    public async Task<CodingAttachment> ImportAsync(
        string conversationId, string fileName, Stream source, CancellationToken ct = default)
    {
        if (!StorageIds.IsValid(conversationId))
            throw new ArgumentException("Invalid session id.", nameof(conversationId));
        // Backslashes become slashes first, so a Windows-style path keeps only its last segment on
        // any OS; for example "C:\docs\a.txt" gives "a.txt".
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        name = new string(name.Where(c => !char.IsControl(c) && !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        if (string.IsNullOrWhiteSpace(name)) name = "attachment";
        // Keeps the last 160 characters, so an extension at the end of the name survives
        // truncation.
        if (name.Length > 160) name = name[^160..];
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_paths.SessionsDirectory, "attachments", conversationId, id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "file-" + name);
        try
        {
            await using (var output = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    // Passes the size the file would reach with this chunk before the chunk is
                    // written; for example, 81920 bytes already written plus 5000 just read gives
                    // 86920.
                    _limits.ValidateFile(output.Length + read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }

                await output.FlushAsync(ct).ConfigureAwait(false);
            }

            await using var input = File.OpenRead(path);
            var length = input.Length;
            var header = new byte[16];
            var count = await input.ReadAsync(header, ct).ConfigureAwait(false);
            // Rewinds after reading the header so the hash covers the whole file; count can be
            // below 16 for small files, and only that many bytes are passed on.
            input.Position = 0;
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
            return new CodingAttachment(
                id, name, path, CodingAttachments.MediaType(name, header.AsSpan(0, count)), length, hash);
        }
        catch
        {
            File.Delete(path);
            Directory.Delete(folder);
            throw;
        }
    }
}
