namespace SydeTor.Agent.Continual;

/// <summary>Who an objective works for: the authority its turns run under and whether anyone watches them.</summary>
/// <param name="AuthorityId">The authority that started the objective (for example milevan-cli).</param>
/// <param name="Unattended">Whether its turns run with nobody watching.</param>
public sealed record ContinualObjectiveAuthority(string AuthorityId, bool Unattended)
{
    /// <summary>The authority of an objective that a person started without naming one.</summary>
    public static ContinualObjectiveAuthority User { get; } = new("user", false);
}
