using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Native;

/// <summary>Which of a turn's tools the bridge offers: all of them, or only those that change nothing (plan mode).</summary>
public enum HostToolProfile
{
    Full = 0,
    Plan = 1
}

/// <summary>One tool as the proxy advertises it: its bridged name, description, input schema and whether it only reads.</summary>
public sealed record HostToolManifest(string Name, string Description, JsonNode InputSchema, bool ReadOnly);

/// <summary>An image a tool returned, as base64 with its media type.</summary>
public sealed record HostToolImage(string Base64, string MediaType);

/// <summary>A tool's answer over the bridge: its text, any images, and whether it failed.</summary>
public sealed record HostToolResult(string Text, IReadOnlyList<HostToolImage> Images, bool IsError);

/// <summary>What the host's guard says about one call.</summary>
public sealed record HostToolDecision(bool Allowed, bool RequiresApproval = false, string? BlockReason = null);

/// <summary>
/// The host side the broker relays to: which conversations have a turn running, their tools, and
/// the guard every call passes.
/// </summary>
public interface IHostToolBridgeHost
{
    /// <summary>The profile of the conversation's running turn, or null when it has none.</summary>
    HostToolProfile? Admit(string conversationId);

    /// <summary>The tools the conversation's turn may call.</summary>
    Task<IReadOnlyList<ToolDescriptor>> ToolsAsync(string conversationId, CancellationToken ct);

    /// <summary>Marks a bridged call as running for the conversation until disposed.</summary>
    IDisposable BeginCall(string conversationId);

    /// <summary>The guard's decision on one call.</summary>
    Task<HostToolDecision> InspectAsync(ToolInvocationRequest request, CancellationToken ct);
}

/// <summary>Maps catalog tools to the names and manifests the bridge advertises.</summary>
internal static class HostToolBridgeCatalog
{
    private static readonly System.Text.Json.JsonSerializerOptions ToolJson =
        SydeTor.Agent.ToolUseEngine.ToolUseAgentEngine.CreateToolJsonOptions();

    /// <summary>
    /// The tools the profile offers, by bridged name: a tool id with every character outside
    /// letters, digits, '_' and '-' replaced by '_' (<c>code.grep</c> becomes <c>code_grep</c>).
    /// Plan mode keeps only tools that change nothing whatever their input.
    /// </summary>
    public static IReadOnlyDictionary<string, ToolDescriptor> Select(IReadOnlyList<ToolDescriptor> tools, HostToolProfile profile)
    {
        var selected = new Dictionary<string, ToolDescriptor>(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            if (profile == HostToolProfile.Plan && !IsReadOnly(tool))
                continue;
            selected.TryAdd(Name(tool.ToolId), tool);
        }
        return selected;
    }

    /// <summary>
    /// The manifest advertised for <paramref name="tool"/> under <paramref name="name"/>: its own input schema, else its
    /// input type's, as an object schema (MCP takes no other).
    /// </summary>
    public static HostToolManifest Manifest(string name, ToolDescriptor tool) => new(
        name,
        tool.Description,
        (tool.InputSchema is { } schema
            ? JsonNode.Parse(schema.GetRawText())
            : System.Text.Json.Schema.JsonSchemaExporter.GetJsonSchemaAsNode(ToolJson, tool.InputType, new() { TreatNullObliviousAsNonNullable = true }))
            as JsonObject ?? new JsonObject { ["type"] = "object" },
        IsReadOnly(tool));

    private static string Name(string toolId) =>
        new(toolId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());

    private static bool IsReadOnly(ToolDescriptor tool) =>
        tool.ResolveSideEffect is null
        && tool.SideEffect is ToolSideEffect.None or ToolSideEffect.ReadOnly or ToolSideEffect.Read;
}
