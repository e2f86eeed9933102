using SydeTor.LlmRouting.Services;

namespace MileVan.Hosting.Llm;

/// <summary>File-backed LLM settings provider — a thin subclass of the shared <see cref="JsonFileLlmSettingsProvider"/>
/// pinning it to <see cref="MileVanDataPaths.SettingsPath"/>.</summary>
public sealed class JsonLlmSettingsProvider : JsonFileLlmSettingsProvider
{
    /// <summary>
    /// Everything is inherited from the base provider; only the settings file location is fixed
    /// here.
    /// </summary>
    public JsonLlmSettingsProvider(MileVanDataPaths paths) : base(paths.SettingsPath) { }
}
