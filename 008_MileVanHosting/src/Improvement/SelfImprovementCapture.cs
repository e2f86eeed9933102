using System.Text.Json.Nodes;

namespace MileVan.Hosting.Improvement;

/// <summary>Recognises the moments of a session that are worth a self-improvement diagnostic.</summary>
public static class SelfImprovementCapture
{
    /// <summary>
    /// The reason the model gave when it declined the request through <c>harness.decline</c>;
    /// null for any other tool or a call without a reason.
    /// </summary>
    public static string? DeclineReason(string toolName, JsonObject? input)
    {
        if (!string.Equals(toolName, "harness.decline", StringComparison.Ordinal) || input is null)
            return null;
        var reason = input.FirstOrDefault(p => string.Equals(p.Key, "reason", StringComparison.OrdinalIgnoreCase)).Value;
        return reason is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
    }
}
