using SydeTor.Agent.Catalog;

namespace SydeTor.Coding.Settings;

/// <summary>
/// The tools through which the agent reads and changes the app's own settings:
/// <c>settings.read</c>, <c>settings.update</c> and <c>settings.use_current_defaults</c>.
/// </summary>
public static class AgentSettingsTools
{
    /// <summary>A read: the documents whose id or description holds <see cref="Query"/>, or all.</summary>
    public sealed record ReadInput(string? Query = null);

    /// <summary>The documents read.</summary>
    public sealed record ReadOutput(IReadOnlyList<AgentSettingsDocument> Documents);

    /// <summary>No input.</summary>
    public sealed record DefaultsInput;

    /// <summary>The tools over <paramref name="host"/>.</summary>
    public static IReadOnlyList<ToolDescriptor> Create(IAgentSettingsHost host) =>
    [
        ToolDescriptor.Create<ReadInput, ReadOutput>("settings.read", "settings",
            "Read the app's settings documents: each one's id, values, JSON schema, revision and when a change applies. Optional query filters by document.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly,
            async (input, ct) => new ReadOutput(await host.ReadAsync(input.Query, ct).ConfigureAwait(false)),
            ["settings", "preferences", "configuration"], idempotent: true),
        ToolDescriptor.Create<SettingsUpdateInput, SettingsChangeResult>("settings.update", "settings",
            "Change one settings document. Name the document id and the revision settings.read gave; changes are partial, omitted fields stay, null clears a nullable field.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            host.UpdateAsync,
            ["settings", "preferences", "configuration", "change"]),
        ToolDescriptor.Create<DefaultsInput, SettingsChangeResult>("settings.use_current_defaults", "settings",
            "Make the active session's model, provider and reasoning choice the saved defaults.",
            ToolCostClass.Free, ToolSideEffect.AgentStateChange,
            (_, ct) => host.UseCurrentDefaultsAsync(ct),
            ["settings", "default model", "defaults"]),
    ];
}
