using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>One login read from a password-manager CSV export.</summary>
public sealed record ImportedCredential(string? Label, string? Url, string? Username, string Password, string? Notes)
{
    /// <summary>
    /// The vault name for the login: the site's host (<c>github.com</c>), else its label.
    /// </summary>
    /// <exception cref="ArgumentException">Neither the site nor the label gives a usable name.</exception>
    public string SuggestedName
    {
        get
        {
            var host = SecretNames.Host(Url);
            if (host is not null && SecretNames.TryNormalize(host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host, out var fromHost)) return fromHost;
            var label = new string((Label ?? "").Trim().Select(c => char.IsWhiteSpace(c) ? '-' : c).ToArray());
            return SecretNames.Normalize(label);
        }
    }
}
