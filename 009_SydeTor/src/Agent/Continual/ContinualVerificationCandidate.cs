namespace SydeTor.Agent.Continual;

/// <summary>An output saved as a possible final answer, to be verified before the objective completes.</summary>
/// <param name="Output">The saved output.</param>
/// <param name="SavedAtUtc">When it was saved.</param>
/// <param name="Provenance">Where it came from (<c>execution-checkpoint</c> for a worker's checkpoint).</param>
public sealed record ContinualVerificationCandidate(string Output, DateTimeOffset SavedAtUtc, string Provenance)
{
    /// <summary>What the verifier asked to correct, when it refused the candidate.</summary>
    public string? Correction { get; init; }
}
