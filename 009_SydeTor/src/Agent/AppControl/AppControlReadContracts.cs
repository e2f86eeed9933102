using System.Text.Json;

namespace SydeTor.Agent.AppControl;

/// <summary>What an app's own tool finder declares about its tools.</summary>
public static class AppControlReadContracts
{
    /// <summary>
    /// True when the finder's reply (<c>{"tools":[{"id":...,"readOnly":true}]}</c>) lists
    /// <paramref name="tool"/> with <c>readOnly</c> true; any other reply is no declaration.
    /// </summary>
    public static bool DeclaresReadOnly(string discovery, string tool)
    {
        try
        {
            using var document = JsonDocument.Parse(discovery);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.Array
                && tools.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.Object
                    && t.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == tool
                    && t.TryGetProperty("readOnly", out var readOnly) && readOnly.ValueKind == JsonValueKind.True);
        }
        catch (JsonException) { return false; }
    }
}
