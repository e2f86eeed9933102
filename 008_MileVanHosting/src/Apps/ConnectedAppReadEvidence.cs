/*
 * Decides whether a connected-app tool call may be treated as read-only by checking it against
 * earlier tool-discovery receipts. It reads the app and tool names from the call's input JSON and
 * keeps only discovery receipts that finished before the call in the same objective and attempt.
 * It walks them newest first and lets the first discovery for that app that lists the tool decide
 * the answer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MileVan.Hosting.Apps;

public static class ConnectedAppReadEvidence
{
    /// <summary>True only if an earlier, completed, read-only tool discovery for the same app,
    /// finished before this call started, lists exactly one matching tool marked read-only.
    /// A malformed discovery result does not authorize the call.</summary>
    public static bool WasAdvertisedReadOnly(
        SydeTor.Agent.Continual.ContinualToolReceipt call,
        IReadOnlyList<SydeTor.Agent.Continual.ContinualToolReceipt> receipts)
    {
        if (!string.Equals(call.ToolName, "apps.call_tool", StringComparison.Ordinal) || call.InputJson is null) return false;
        try
        {
            // Any JsonException from parsing the call input or a receipt's input or result is
            // caught below and yields false.
            using var arguments = JsonDocument.Parse(call.InputJson);
            var app = String(arguments.RootElement, "app");
            var tool = String(arguments.RootElement, "tool");
            if (app is not { Length: > 0 } || tool is not { Length: > 0 }) return false;
            // Newest first, so a later discovery for the app replaces older ones.
            foreach (var observed in receipts.Where(item =>
                         item.ToolName == "apps.find_tools" &&
                         item.ObjectiveId == call.ObjectiveId && item.Attempt == call.Attempt &&
                         item.Sequence < call.Sequence && item.CompletedAtUtc is { } completed && completed <= call.StartedAtUtc &&
                         item.State == SydeTor.Agent.Continual.ContinualToolReceiptState.Completed && item.WasDispatched &&
                         !item.IsError && item.SideEffect == SydeTor.Agent.Continual.ContinualSideEffectClass.ReadOnly &&
                         item.InputJson is not null && item.Result is not null).OrderByDescending(item => item.Sequence))
            {
                using var observedInput = JsonDocument.Parse(observed.InputJson!);
                // A discovery whose input has no string "app" gets null here and is skipped like
                // one for another app.
                if (String(observedInput.RootElement, "app") != app) continue;
                using var result = JsonDocument.Parse(observed.Result!);
                // A malformed result from the newest discovery for this app ends the search with
                // false, without falling back to older receipts.
                if (result.RootElement.ValueKind != JsonValueKind.Object || !result.RootElement.TryGetProperty("tools", out var tools) || tools.ValueKind != JsonValueKind.Array) return false;
                // Two matches are enough to reject duplicates. For example, ids ["x","x"] give
                // Length 2 and false.
                var matches = tools.EnumerateArray().Where(item => String(item, "id") == tool).Take(2).ToArray();
                if (matches.Length == 0) continue;
                // When "sideEffect" is absent, the readOnly flag alone decides. Any string other
                // than "ReadOnly" denies the call.
                return matches.Length == 1 && matches[0].TryGetProperty("readOnly", out var readOnly) &&
                    readOnly.ValueKind == JsonValueKind.True && String(matches[0], "sideEffect") is null or "ReadOnly";
            }
        }
        catch (JsonException) { return false; }
        // Reached when no qualifying discovery for this app lists the tool.
        return false;
    }

    /// <summary>
    /// Returns null when the element is not an object, or when the property is missing or not a
    /// JSON string.
    /// </summary>
    private static string? String(JsonElement value, string property) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var match) && match.ValueKind == JsonValueKind.String ? match.GetString() : null;
}
