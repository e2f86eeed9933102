namespace SydeTor.Agent.Procedures;

/// <summary>Keeps procedure histories, replacing one only when the caller saw its current version.</summary>
public interface IAgentProcedureStore
{
    /// <summary>The stored history for the key, or null when none is stored.</summary>
    Task<AgentProcedureHistory?> GetAsync(AgentProcedureKey key, CancellationToken ct = default);

    /// <summary>Stores <paramref name="replacement"/> when the stored version (0 when none) is <paramref name="expectedVersion"/>.</summary>
    Task<bool> CompareExchangeAsync(
        AgentProcedureKey key, long expectedVersion, AgentProcedureHistory replacement, CancellationToken ct = default);

    /// <summary>Every stored history of one agent under one profile.</summary>
    Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(string profileId, string agentId, CancellationToken ct = default);
}
