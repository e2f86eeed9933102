namespace SydeTor.Agent.Runtime;

/// <summary>Decides the profile and tools a conversation's turn runs with.</summary>
public interface IProfileResolver
{
    Task<ResolvedProfile> ResolveAsync(string conversationId, Guid? explicitProfileId = null, CancellationToken ct = default);
}
