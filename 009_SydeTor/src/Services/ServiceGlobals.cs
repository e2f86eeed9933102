using System.Text.Json;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services;

/// <summary>What a C# service's code sees: its input and the host's web, file, progress and cancellation access.</summary>
public sealed class ServiceGlobals
{
    /// <summary>The call's arguments.</summary>
    public required JsonElement Input { get; init; }

    /// <summary>HTTP access.</summary>
    public required ServiceWeb Web { get; init; }

    /// <summary>File access inside the workspace.</summary>
    public required ServiceFiles Files { get; init; }

    /// <summary>Progress notes for the person.</summary>
    public required IProgress<string> Progress { get; init; }

    /// <summary>The call's cancellation.</summary>
    public CancellationToken Cancellation { get; init; }
}

/// <summary>A service's HTTP access.</summary>
public sealed class ServiceWeb(IServiceHttpClient http, CancellationToken ct)
{
    /// <summary>The body of a GET; a failed status throws.</summary>
    public async Task<string> GetStringAsync(string url)
    {
        using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The JSON body of a GET.</summary>
    public async Task<JsonElement> GetJsonAsync(string url)
    {
        using var document = JsonDocument.Parse(await GetStringAsync(url).ConfigureAwait(false));
        return document.RootElement.Clone();
    }
}

/// <summary>A service's file access, confined to the workspace.</summary>
public sealed class ServiceFiles(IServiceFileWorkspace workspace)
{
    /// <summary>A file's text.</summary>
    public string ReadText(string path) => File.ReadAllText(workspace.Resolve(path));

    /// <summary>Writes a file's text, creating its folder.</summary>
    public void WriteText(string path, string text)
    {
        var full = workspace.Resolve(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>The files of a folder, relative to the workspace.</summary>
    public IReadOnlyList<string> List(string path = ".") =>
        [.. Directory.EnumerateFiles(workspace.Resolve(path)).Select(f => Path.GetRelativePath(workspace.Root, f)).Order(StringComparer.Ordinal)];
}
