using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// A folder where local apps publish their loopback endpoints (<c>&lt;app&gt;.json</c>) and keep their
/// tokens (<c>&lt;app&gt;.token</c>), both readable by the current user only.
/// </summary>
public sealed class LoopbackDiscoveryDirectory(string directory)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The folder the records are kept in.</summary>
    public string Directory { get; } = Path.GetFullPath(directory);

    /// <summary>The token kept for <paramref name="app"/>, created with <paramref name="create"/> on first use.</summary>
    public string GetOrCreateToken(string app, Func<string> create)
    {
        var path = PathFor(app, ".token");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } existing) return existing;
        var token = create();
        WritePrivate(path, token);
        return token;
    }

    /// <summary>Publishes <paramref name="endpoint"/> under its app name; false when the record cannot be written.</summary>
    public bool Publish(AppControlEndpoint endpoint)
    {
        try
        {
            WritePrivate(PathFor(endpoint.App, ".json"), JsonSerializer.Serialize(endpoint, Json));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a loopback endpoint at <paramref name="path"/> under the token kept for <paramref name="app"/> and publishes
    /// the record <paramref name="record"/> makes from its URL and token; null, the endpoint closed again, when the record
    /// cannot be written.
    /// </summary>
    public (LoopbackJsonEndpoint Endpoint, AppControlEndpoint Record)? Serve(string app, string path,
        Func<JsonObject, CancellationToken, Task<LoopbackJsonResult>> handler, ILogger logger, Func<string, string, AppControlEndpoint> record)
    {
        var token = GetOrCreateToken(app, () => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        var endpoint = new LoopbackJsonEndpoint(path, token, handler, logger);
        endpoint.Start();
        var published = record(endpoint.Url, token) with { ProcessStartUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime() };
        if (Publish(published)) return (endpoint, published);
        endpoint.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return null;
    }

    /// <summary>Removes the record of <paramref name="app"/> when <paramref name="processId"/> published it.</summary>
    public void Withdraw(string app, int processId)
    {
        var path = PathFor(app, ".json");
        if (Read(path) is { } record && record.ProcessId == processId) File.Delete(path);
    }

    /// <summary>The record of <paramref name="app"/> when its process still runs; <c>null</c> otherwise.</summary>
    public AppControlEndpoint? Find(string app)
    {
        var record = Read(PathFor(app, ".json"));
        return record is not null && IsRunning(record) ? record : null;
    }

    private static bool IsRunning(AppControlEndpoint record)
    {
        try
        {
            using var process = Process.GetProcessById(record.ProcessId);
            if (process.HasExited) return false;
            // A reused PID belongs to a process that started after the record's.
            return record.ProcessStartUtc is not { } started
                || (process.StartTime.ToUniversalTime() - started.UtcDateTime).Duration() < TimeSpan.FromSeconds(1);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static AppControlEndpoint? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppControlEndpoint>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string PathFor(string app, string extension)
    {
        if (string.IsNullOrWhiteSpace(app) || app.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || app.Contains(".."))
            throw new ArgumentException("The app name cannot name a file.", nameof(app));
        return Path.Combine(Directory, app + extension);
    }

    private void WritePrivate(string path, string text)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temporary, options))
        using (var writer = new StreamWriter(stream))
            writer.Write(text);
        File.Move(temporary, path, overwrite: true);
    }
}
