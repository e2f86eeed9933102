using System.Text.Json;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// JSON files replaced whole: a value is written to a temporary sibling, flushed and moved over the file,
/// so a reader sees the old content or the new, never a torn one. Earlier versions can be kept as backups.
/// </summary>
public static class AtomicJsonFile
{
    private static readonly JsonSerializerOptions Defaults = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the file. A file that no longer parses falls back to its newest readable backup; a missing file
    /// throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public static T? Read<T>(string path, JsonSerializerOptions? options = null)
    {
        options ??= Defaults;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
        }
        catch (JsonException)
        {
            foreach (var backup in Backups(path))
            {
                try { return JsonSerializer.Deserialize<T>(File.ReadAllText(backup), options); }
                catch (Exception ex) when (ex is JsonException or IOException) { }
            }

            throw;
        }
    }

    /// <summary>
    /// Replaces the file with <paramref name="value"/>. With <paramref name="maxBackups"/> above zero the
    /// replaced content is kept as <c>path.1</c> (newest) to <c>path.N</c>.
    /// </summary>
    public static void Write<T>(string path, T value, JsonSerializerOptions? options = null, int maxBackups = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, options ?? Defaults);
                stream.Flush(flushToDisk: true);
            }

            if (maxBackups > 0 && File.Exists(path))
            {
                for (var i = maxBackups; i > 1; i--)
                {
                    if (File.Exists(BackupPath(path, i - 1))) File.Move(BackupPath(path, i - 1), BackupPath(path, i), overwrite: true);
                }

                File.Copy(path, BackupPath(path, 1), overwrite: true);
            }

            Storage.TransientFileLock.Retry(() => File.Move(temporary, path, overwrite: true), retryAccessDenied: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string BackupPath(string path, int index) => path + "." + index;

    private static IEnumerable<string> Backups(string path)
    {
        for (var i = 1; File.Exists(BackupPath(path, i)); i++) yield return BackupPath(path, i);
    }
}
