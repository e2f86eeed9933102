/*
 * Keeps uploaded attachments and test-run artifacts on disk, in one folder per session under the
 * "attachments" folder of the sessions directory. ImportAsync streams an upload into a new
 * GUID-named folder and enforces size limits while it writes. It then hashes the stored file and
 * returns its metadata, and a failed import removes the file and folder it made. Test reports and
 * command output are accepted only when their SHA-256 matches the evidence, and they are published
 * by a non-overwriting move from a temp file into the session's "test-reports" folder, named by
 * run id. Reads check path shape, age, size and digest again, and both writes and a startup hosted
 * service prune old or excess artifacts.
 */
using System.Security.Cryptography;
using SydeTor.Abstractions.IO;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding;
using SydeTor.Coding.Files;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Durable, session-owned attachment and test-report storage.
/// </summary>
public sealed class AttachmentStore : ICodingTestReportArtifacts
{
    /// <summary>
    /// When null, each chunk written by ImportAsync is checked against a default-constructed
    /// CodingAttachmentOptions instead.
    /// </summary>
    private readonly CodingAttachmentOptions? _limits;
    private readonly MileVanDataPaths _paths;
    /// <summary>
    /// Size caps: 4 MiB for a stored test report and 64 KiB for captured command output, used both
    /// when retaining and when reading back.
    /// </summary>
    private const int MaxTestReportBytes = 4 * 1024 * 1024;
    private const int MaxTestOutputBytes = 64 * 1024;
    /// <summary>
    /// Given to the count-based pruning pass, per pattern, in each test-report folder.
    /// </summary>
    private const int MaxReportsPerTask = 12;
    /// <summary>
    /// Artifacts last written earlier than now minus this age are rejected on read and passed to
    /// the age-based pruning pass.
    /// </summary>
    private static readonly TimeSpan MaxReportAge = TimeSpan.FromDays(7);

    public AttachmentStore(MileVanDataPaths paths, CodingAttachmentOptions? limits = null)
    {
        _paths = paths;
        _limits = limits;
    }

    /// <summary>
    /// The id is validated before it becomes a path segment, so an invalid id returns false and
    /// touches nothing. Otherwise the result is whatever the tree delete reports.
    /// </summary>
    public bool DeleteConversation(string conversationId)
    {
        if (!StorageIds.IsValid(conversationId)) return false;
        var directory = Path.Combine(_paths.SessionsDirectory, "attachments", conversationId);
        return ManagedScratch.TryDeleteTree(directory);
    }

    public async Task<CodingAttachment> ImportAsync(
        string conversationId, string fileName, Stream source, CancellationToken ct = default)
    {
        if (!StorageIds.IsValid(conversationId))
            throw new ArgumentException("Invalid session id.", nameof(conversationId));
        // Backslashes become slashes so GetFileName drops directory parts on any platform, e.g.
        // "dir\\sub\\a.txt" becomes "a.txt".
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        name = new string(name.Where(c => !char.IsControl(c) && !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        if (string.IsNullOrWhiteSpace(name)) name = "attachment";
        // Keeps the last 160 characters so the extension survives; a 200-character name loses its
        // first 40.
        if (name.Length > 160) name = name[^160..];
        // A fresh GUID folder per import means two uploads with the same name never collide.
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_paths.SessionsDirectory, "attachments", conversationId, id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "file-" + name);
        try
        {
            // CreateNew makes the open fail rather than overwrite an existing file.
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920]; int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    (_limits ?? new CodingAttachmentOptions()).ValidateFile(output.Length + read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            // The file is reopened so the media-type sniff and the digest come from the bytes
            // actually stored.
            await using var input = File.OpenRead(path);
            var length = input.Length;
            var header = new byte[16];
            // Up to 16 header bytes feed media-type detection; count is smaller for shorter files,
            // and only that many bytes are passed on.
            var count = await input.ReadAsync(header, ct).ConfigureAwait(false);
            // Rewinds after the header read so the hash covers the whole file from the first byte.
            input.Position = 0;
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
            return new CodingAttachment(
                id, name, path, CodingAttachments.MediaType(name, header.AsSpan(0, count)), length, digest);
        }
        catch
        {
            // Removes the partial file and its per-import folder, then rethrows the original
            // exception.
            File.Delete(path); Directory.Delete(folder); throw;
        }
    }

    private string AttachmentRoot => Path.Combine(_paths.SessionsDirectory, "attachments");

    /// <summary>
    /// Stores the raw report as "&lt;runId&gt;.report" under the 4 MiB cap. It is accepted only if
    /// it hashes to the evidence's RawReportSha256.
    /// </summary>
    async Task<string?> ICodingTestReportArtifacts.RetainAsync(
        string conversationId, CodingTestEvidence evidence, ReadOnlyMemory<byte> report, CancellationToken ct)
        => await RetainTestArtifactAsync(conversationId, evidence.RunId, evidence.RawReportSha256,
            report, ".report", MaxTestReportBytes, ct).ConfigureAwait(false);

    /// <summary>
    /// Stores command output as "&lt;runId&gt;.output" under the 64 KiB cap, checked against
    /// CommandOutputSha256.
    /// </summary>
    async Task<string?> ICodingTestReportArtifacts.RetainOutputAsync(
        string conversationId, CodingTestEvidence evidence, ReadOnlyMemory<byte> output, CancellationToken ct)
        => await RetainTestArtifactAsync(conversationId, evidence.RunId, evidence.CommandOutputSha256,
            output, ".output", MaxTestOutputBytes, ct).ConfigureAwait(false);

    /// <summary>
    /// Returns the run id in "N" form as the artifact id, or null without writing when the session
    /// id is invalid, the run id is empty, the content is empty or over maxBytes, or the digest
    /// differs. Convert.ToHexString yields uppercase hex, so the expected digest must be uppercase
    /// to match.
    /// </summary>
    private async Task<string?> RetainTestArtifactAsync(string conversationId, Guid runId, string digest,
        ReadOnlyMemory<byte> content, string extension, int maxBytes, CancellationToken ct)
    {
        if (!StorageIds.IsValid(conversationId) || runId == Guid.Empty || content.Length == 0
            || content.Length > maxBytes
            || digest != Convert.ToHexString(SHA256.HashData(content.Span))) return null;
        // The persistence lease keeps an in-flight capture from being swept or tombstoned under its feet.
        using var lease = new FileTaskOwnership(_paths).Write(conversationId);
        var folder = TestReportDirectory(conversationId);
        // Ancestors are checked before CreateDirectory so no folder is created through a reparse
        // point, and the created folder itself is checked right after.
        if (!PlainAncestors(folder)) return null;
        Directory.CreateDirectory(folder);
        if (!PlainPath(folder)) return null;
        // Pruning before the write makes room under the per-task count limit.
        Prune(folder);
        var id = runId.ToString("N");
        var path = Path.Combine(folder, id + extension);
        // A unique stage name per call lets concurrent retains for the same run write without
        // clashing.
        var stage = Path.Combine(folder, $"{id}-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true))
            {
                await output.WriteAsync(content, ct).ConfigureAwait(false);
                // Flush(true) asks the OS to push the bytes to disk before the file is moved into
                // place.
                output.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            // Because overwrite is false, a second retain for the same run id throws instead of
            // replacing the first artifact.
            File.Move(stage, path, overwrite: false);
            Prune(folder);
            return id;
        }
        finally { File.Delete(stage); }
    }

    internal Task<byte[]?> ReadTestReportAsync(
        string conversationId, CodingTestEvidence evidence, CancellationToken ct)
        => ReadTestArtifactAsync(conversationId, evidence.RunId, evidence.ReportArtifactId, evidence.RawReportSha256,
            ".report", MaxTestReportBytes, ct);

    internal Task<byte[]?> ReadTestCommandOutputAsync(
        string conversationId, CodingTestEvidence evidence, CancellationToken ct)
        => ReadTestArtifactAsync(conversationId, evidence.RunId, evidence.CommandOutputArtifactId,
            evidence.CommandOutputSha256, ".output", MaxTestOutputBytes, ct);

    /// <summary>
    /// Null unless the artifact id equals the run id in "N" form, the digest is 64 characters and
    /// the session is not marked deleted.
    /// </summary>
    private async Task<byte[]?> ReadTestArtifactAsync(string conversationId, Guid runId, string? artifact,
        string? digest, string extension, int maxBytes, CancellationToken ct)
    {
        if (!StorageIds.IsValid(conversationId) || artifact != runId.ToString("N")
            || digest is not { Length: 64 } || WorkspaceSessionCatalog.IsDeleted(_paths, conversationId)) return null;
        var path = Path.Combine(TestReportDirectory(conversationId), artifact + extension);
        try
        {
            if (!PlainPath(path)) return null;
            var info = new FileInfo(path);
            // Stale, empty or oversized files are refused from metadata before any bytes are read.
            if (info.LastWriteTimeUtc < DateTime.UtcNow - MaxReportAge || info.Length == 0
                || info.Length > maxBytes) return null;
            // FileShare.Delete lets pruning remove the file while this read holds it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 16 * 1024, useAsync: true);
            // Length is checked again on the open handle because the file may change between the
            // FileInfo check and the open.
            if (stream.Length == 0 || stream.Length > maxBytes) return null;
            var bytes = new byte[checked((int)stream.Length)];
            await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
            // Bytes are returned only if the digest matches and the session is still not deleted
            // after the read.
            return stream.Length == bytes.Length
                && Convert.ToHexString(SHA256.HashData(bytes)) == digest
                && !WorkspaceSessionCatalog.IsDeleted(_paths, conversationId)
                ? bytes : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Sweeps the test-report scratch folder, then prunes the test-report folder of every validly
    /// named session directory that is not a reparse point. I/O and access errors end the pass
    /// silently.
    /// </summary>
    internal void PruneTestReports()
    {
        try
        {
            ManagedScratch.Sweep(Path.Combine(_paths.SessionsDirectory, "test-report-scratch"));
            if (!Directory.Exists(AttachmentRoot) || !PlainPath(AttachmentRoot)) return;
            foreach (var session in new DirectoryInfo(AttachmentRoot).EnumerateDirectories())
            {
                if ((session.Attributes & FileAttributes.ReparsePoint) != 0
                    || !StorageIds.IsValid(session.Name)) continue;
                var folder = TestReportDirectory(session.Name);
                if (Directory.Exists(folder) && PlainPath(folder)) Prune(folder);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string TestReportDirectory(string conversationId)
        => Path.Combine(AttachmentRoot, conversationId, "test-reports");
    /// <summary>
    /// Walks up from folder until it reaches RootDirectory, or the filesystem root if no exact
    /// match occurs. Missing entries report attributes of -1 and pass, so a folder not yet created
    /// is allowed. Any existing entry that is not a directory, or that is a reparse point, fails.
    /// </summary>
    private bool PlainAncestors(string folder)
    {
        for (var d = new DirectoryInfo(folder); d is not null && d.FullName != _paths.RootDirectory; d = d.Parent)
        {
            var a = d.Attributes;
            if (a != (FileAttributes)(-1) && ((a & FileAttributes.Directory) == 0
                || (a & FileAttributes.ReparsePoint) != 0)) return false;
        }
        return true;
    }
    /// <summary>
    /// True only when the resolved physical path equals the given path ordinally and the path
    /// itself is not a reparse point.
    /// </summary>
    private static bool PlainPath(string path)
        => string.Equals(path, PhysicalPathIdentity.Resolve(path), StringComparison.Ordinal)
           && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    /// <summary>
    /// Reports and output each get an age pass (count 0, MaxReportAge) and a count pass
    /// (MaxReportsPerTask, zero age). Leftover stage files get a one-day age pass.
    /// </summary>
    private static void Prune(string folder)
    {
        try
        {
            ManagedScratch.PruneFiles(folder, "*.report", 0, MaxReportAge);
            ManagedScratch.PruneFiles(folder, "*.report", MaxReportsPerTask, TimeSpan.Zero);
            ManagedScratch.PruneFiles(folder, "*.output", 0, MaxReportAge);
            ManagedScratch.PruneFiles(folder, "*.output", MaxReportsPerTask, TimeSpan.Zero);
            ManagedScratch.PruneFiles(folder, "*.tmp", 0, TimeSpan.FromDays(1));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Runs one prune pass on a thread-pool task at host start; stopping does nothing.
/// </summary>
internal sealed class TestReportAttachmentCleanup(AttachmentStore attachments) : Microsoft.Extensions.Hosting.IHostedService
{
    public Task StartAsync(CancellationToken ct) => Task.Run(attachments.PruneTestReports, ct);
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
