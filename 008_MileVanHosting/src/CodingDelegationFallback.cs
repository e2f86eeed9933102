using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Unchecked is the default (zero) value of this state.
/// </summary>
public enum CodingRefusalFallbackState
{
    Unchecked,
    Off,
    NotPreferred,
    NotConfigured,
    Unavailable,
    Configured,
    /// <summary>The name the setup projection reads a configured, reachable fallback under.</summary>
    Reachable = Configured,
}

/// <summary>
/// Narrows the configured model candidates to those eligible for delegation
/// in a conversation's task.
/// </summary>
public interface IDelegatedModelInventory
{
    /// <summary>
    /// configured is the full candidate list; the result narrows it for this conversation's task.
    /// </summary>
    Task<IReadOnlyList<SydeTor.Abstractions.LlmRouting.Decisions.ModelDecisionCandidate>> GetEligibleAsync(
        string conversationId,
        string task,
        IReadOnlyList<SydeTor.Abstractions.LlmRouting.Decisions.ModelDecisionCandidate> configured,
        CancellationToken ct);
}
