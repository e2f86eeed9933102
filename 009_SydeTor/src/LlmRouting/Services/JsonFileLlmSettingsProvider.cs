using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Provider settings kept in one JSON file, {"providers":[...]}, rewritten whole under a lock.</summary>
public class JsonFileLlmSettingsProvider : ILlmSettingsProvider
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Settings kept at <paramref name="path"/>; a missing file reads as no rows.</summary>
    public JsonFileLlmSettingsProvider(string path) => _path = path;

    /// <inheritdoc />
    public async Task<List<LlmProviderSettings>> GetAllProviderSettingsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return Read().Providers; }
        finally { _gate.Release(); }
    }

    /// <inheritdoc />
    public async Task<LlmProviderSettings?> GetProviderSettingsAsync(string providerName) =>
        (await GetAllProviderSettingsAsync().ConfigureAwait(false))
        .FirstOrDefault(p => p.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));

    /// <inheritdoc />
    public async Task<ProviderSaveResult> SaveProviderAsync(LlmProviderSettings settings, ProviderSaveSource source = ProviderSaveSource.ExplicitUserAction)
    {
        if (string.IsNullOrWhiteSpace(settings.ProviderName))
            return new ProviderSaveResult(false, "A provider row needs a provider name.");
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var document = Read();
            document.Providers.RemoveAll(p => p.ProviderName.Equals(settings.ProviderName, StringComparison.OrdinalIgnoreCase));
            document.Providers.Add(settings);
            Write(document);
            return new ProviderSaveResult(true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Hands a key kept in this file to <paramref name="adoptIfAbsent"/>, and removes it from the file once that
    /// reports it adopted; nothing happens when no key is kept.</summary>
    public async Task TryConsumeProviderApiKeyAsync(string providerName, Func<string, Task<bool>> adoptIfAbsent)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var document = Read();
            var row = document.Providers.FirstOrDefault(p => p.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));
            if (row?.ApiKey is not { Length: > 0 } key) return;
            if (!await adoptIfAbsent(key).ConfigureAwait(false)) return;
            row.ApiKey = null;
            Write(document);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Removes a key kept in this file and calls <paramref name="clearAuthoritative"/> under the same lock;
    /// true when either held a key.</summary>
    public async Task<bool> ClearProviderApiKeyAsync(string providerName, Func<Task<bool>> clearAuthoritative)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var document = Read();
            var row = document.Providers.FirstOrDefault(p => p.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));
            var hadKey = !string.IsNullOrEmpty(row?.ApiKey);
            if (hadKey)
            {
                row!.ApiKey = null;
                Write(document);
            }

            return await clearAuthoritative().ConfigureAwait(false) || hadKey;
        }
        finally { _gate.Release(); }
    }

    private SettingsDocument Read() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<SettingsDocument>(File.ReadAllText(_path), Json) ?? new SettingsDocument()
            : new SettingsDocument();

    private void Write(SettingsDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(document, Json));
        File.Move(temp, _path, overwrite: true);
    }

    private sealed class SettingsDocument
    {
        public List<LlmProviderSettings> Providers { get; set; } = [];
    }
}
