using SydeTor.Agent.Procedures;

namespace SydeTor.Coding.Projects;

/// <summary>A procedure store that re-checks, just before writing, that the write is still allowed.</summary>
public interface ICheckoutPreparationCommitStore : IAgentProcedureStore
{
    /// <summary>Replaces the history like <see cref="IAgentProcedureStore.CompareExchangeAsync"/>, only while <paramref name="check"/> holds.</summary>
    Task<bool> CompareExchangeCheckedAsync(
        AgentProcedureKey key, long version, AgentProcedureHistory replacement,
        Func<CancellationToken, Task<bool>> check, CancellationToken ct);
}
