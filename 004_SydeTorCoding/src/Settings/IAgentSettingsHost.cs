/*
 * Contract for reading agent settings documents with an optional query, applying an update, and
 * switching to current defaults.
 */
using SydeTor.Coding.Secrets;
using SydeTor.LlmRouting;

namespace SydeTor.Coding.Settings;

public interface IAgentSettingsHost
{
    Task<IReadOnlyList<AgentSettingsDocument>> ReadAsync(string? query, CancellationToken ct);
    Task<SettingsChangeResult> UpdateAsync(SettingsUpdateInput input, CancellationToken ct);
    Task<SettingsChangeResult> UseCurrentDefaultsAsync(CancellationToken ct);
}
