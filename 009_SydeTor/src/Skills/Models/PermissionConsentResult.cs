namespace SydeTor.Skills.Models;

/// <summary>The person's answer to a <see cref="PermissionConsentRequest"/>.</summary>
public sealed record PermissionConsentResult
{
    public bool Approved { get; init; }
    public PermissionGrantScope Scope { get; init; }

    /// <summary>An earlier grant answered the request without asking.</summary>
    public bool AlreadyGranted { get; init; }
}
