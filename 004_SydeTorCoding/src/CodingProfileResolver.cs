/*
 * Builds a conversation's resolved profile: a snapshot of identity, prompt and limits taken from
 * CodingOptions, plus the catalog tools that pass two filters. Deny patterns come from the
 * conversation's active permissions when present, otherwise from the configured rules. A non-empty
 * deny list also appends the trimmed, non-blank patterns to the system prompt.
 */
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Prompting;

namespace SydeTor.Coding;

public sealed class CodingProfileResolver : IProfileResolver
{
    private ICapabilityCatalog _catalog;
    private IOptions<CodingOptions> _options;
    private readonly ActiveCodingPermissions? _activePermissions;

    public CodingProfileResolver(
        ICapabilityCatalog catalog,
        IOptions<CodingOptions> options,
        ActiveCodingPermissions? activePermissions = null)
    {
        _catalog = catalog;
        _options = options;
        _activePermissions = activePermissions;
    }

    public Task<ResolvedProfile> ResolveAsync(
        string conversationId,
        Guid? explicitProfileId = null,
        CancellationToken ct = default)
    {
        var options = _options.Value;
        var activeDeny = _activePermissions?.Get(conversationId)?.Deny;
        // An active entry's Deny replaces the configured list outright, even when it is empty, so
        // it can lift a configured deny for that conversation.
        var deny = activeDeny is null ? options.Permissions.Deny : activeDeny;
        var snapshot = new AgentProfileSnapshot
        {
            Id = options.ProfileId,
            Name = options.ProfileName,
            SystemPrompt = CodingSystemPrompt.Build(options),
            EnabledToolIds = options.EnabledToolIds,
            MaxIterations = options.MaxIterations,
            HardTimeout = options.HardTimeout
        };

        var tools = _catalog.All();
        if (options.EnabledToolIds.Count > 0)
        {
            // Ids match ignoring case, so an enabled id "Code.Grep" keeps the catalog tool
            // "code.grep".
            var enabled = new HashSet<string>(options.EnabledToolIds, StringComparer.OrdinalIgnoreCase);
            tools = tools.Where(t => enabled.Contains(t.ToolId)).ToList();
        }

        if (deny.Count > 0)
        {
            // A tool is dropped only when a deny pattern matches its id and it is either declared
            // read-only or has a ResolveSideEffect; a tool with a fixed non-read-only side effect
            // stays.
            tools = tools.Where(t => (t.SideEffect != ToolSideEffect.ReadOnly &&
                                      t.ResolveSideEffect is null) ||
                                     !deny.Any(p =>
                                         CodingPermissionPolicy.Matches(p, t.ToolId))).ToList();
            snapshot = snapshot with
            {
                SystemPrompt = snapshot.SystemPrompt +
                    "\n\nThe person turned these tools off (Coding:Permissions:Deny): " +
                    string.Join(", ", deny.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())) +
                    ". Do not try to reach the same effect another way; work without them or say what you need."
            };
        }

        return Task.FromResult(new ResolvedProfile(snapshot, tools));
    }
}
