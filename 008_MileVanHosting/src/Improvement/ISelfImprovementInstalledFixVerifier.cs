using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Hosting seam for the "Installed fix verified" presentation block: returns
/// a presentation-safe check summary string when the installed build's
/// evidence backs the item's claimed fix, or null otherwise.
/// </summary>
public interface ISelfImprovementInstalledFixVerifier
{
    /// <summary>
    /// Null means no "Installed fix verified" block; a string is shown as-is.
    /// </summary>
    Task<string?> VerifyAsync(SelfImprovementItem item, CancellationToken ct = default);
}
