using System.Text;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>What an update of a client configuration file did. <see cref="Added"/>, <see cref="Updated"/> and <see cref="Changed"/> name the same written state, <see cref="NoChangeNeeded"/> the unchanged one.</summary>
public enum McpClientConfigWriteOutcome
{
    Written,
    Unchanged,
    Refused,
    Failed,
    Added = Written,
    Updated = Written,
    Changed = Written,
    NoChangeNeeded = Unchanged
}

/// <summary>A client configuration file as read: its text (null when missing), raw bytes, line ending, or why it could not be read.</summary>
public sealed record McpClientConfigSnapshot(string Path, bool Exists, string? Content, byte[] Bytes, string NewLine, string? Problem = null);

/// <summary>What an edit function asks the store to do with the file.</summary>
public sealed record McpClientConfigEdit
{
    private McpClientConfigEdit(McpClientConfigWriteOutcome outcome, string? content, string? problem)
    {
        Outcome = outcome;
        Content = content;
        Problem = problem;
    }

    public McpClientConfigWriteOutcome Outcome { get; }

    public string? Content { get; }

    public string? Problem { get; }

    /// <summary>Write <paramref name="content"/> in place of the file.</summary>
    public static McpClientConfigEdit Changed(string content) => new(McpClientConfigWriteOutcome.Written, content, null);

    /// <summary>Leave the file as it is.</summary>
    public static McpClientConfigEdit Unchanged() => new(McpClientConfigWriteOutcome.Unchanged, null, null);

    /// <summary>Leave the file and report <paramref name="problem"/>.</summary>
    public static McpClientConfigEdit Refused(string problem) => new(McpClientConfigWriteOutcome.Refused, null, problem);
}

/// <summary>The result of <see cref="McpClientConfigFileStore.Update"/>; <see cref="Problem"/> is safe to show.</summary>
public sealed record McpClientConfigWriteResult(McpClientConfigWriteOutcome Outcome, string? Problem = null);

/// <summary>
/// Reads and rewrites an MCP client's JSON configuration file. An update reads, edits and writes
/// under a lock file beside the target, and replaces the file by an atomic move, so concurrent
/// writers never lose each other's changes and readers never see half a file.
/// </summary>
public sealed class McpClientConfigFileStore
{
    private const int MaxBytes = 4 << 20;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Creates a store for the client <paramref name="clientName"/>, which names it in messages.</summary>
    public McpClientConfigFileStore(string clientName) => ClientName = clientName;

    public string ClientName { get; }

    /// <summary>Reads the file; a missing file is an empty snapshot, an oversized or non-UTF-8 file a snapshot with a problem.</summary>
    public McpClientConfigSnapshot Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new(path, false, null, [], Environment.NewLine);
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaxBytes)
                return new(path, true, null, bytes, "\n", $"The {ClientName} configuration file is too large.");
            var text = StrictUtf8.GetString(bytes);
            if (text.Length > 0 && text[0] == '\uFEFF')
                text = text[1..];
            return new(path, true, text, bytes, text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n");
        }
        catch (DecoderFallbackException)
        {
            return new(path, true, null, [], "\n", $"The {ClientName} configuration file is not UTF-8 text.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(path, true, null, [], "\n", $"The {ClientName} configuration file could not be read ({ex.GetType().Name}).");
        }
    }

    /// <summary>Applies <paramref name="edit"/> to the current file under the lock and writes what it returns.</summary>
    public McpClientConfigWriteResult Update(string path, Func<McpClientConfigSnapshot, McpClientConfigEdit> edit)
    {
        try
        {
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
            Directory.CreateDirectory(directory);
            using var lease = AcquireLock(path + ".lock");
            var snapshot = Read(path);
            if (snapshot.Problem is not null)
                return new(McpClientConfigWriteOutcome.Failed, snapshot.Problem);
            var change = edit(snapshot);
            if (change.Outcome != McpClientConfigWriteOutcome.Written)
                return new(change.Outcome, change.Problem);
            if (change.Content == snapshot.Content)
                return new(McpClientConfigWriteOutcome.Unchanged);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, StrictUtf8.GetBytes(change.Content ?? ""));
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            return new(McpClientConfigWriteOutcome.Written);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(McpClientConfigWriteOutcome.Failed, $"The {ClientName} configuration file could not be saved ({ex.GetType().Name}).");
        }
    }

    /// <summary>An exclusive lock file, retried for about five seconds before the contention error is let through.</summary>
    private static FileStream AcquireLock(string lockPath)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(50);
            }
        }
    }
}
