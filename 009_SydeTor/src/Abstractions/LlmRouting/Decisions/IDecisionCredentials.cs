namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>Reads the decision model's key by its vault name.</summary>
public interface IDecisionCredentials
{
    /// <summary>The secret saved under <paramref name="name"/>.</summary>
    Task<string> ResolveAsync(string name, CancellationToken ct);
}
