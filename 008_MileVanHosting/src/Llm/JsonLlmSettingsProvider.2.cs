/*
 * Points the base JSON-file settings provider at MileVanDataPaths.SettingsPath.
 */
namespace MileVan.Hosting.Llm;

using SydeTor.LlmRouting.Services;

public sealed class JsonLlmSettingsProvider : JsonFileLlmSettingsProvider
{
    public JsonLlmSettingsProvider(MileVanDataPaths paths) : base(paths.SettingsPath)
    {
    }
}
