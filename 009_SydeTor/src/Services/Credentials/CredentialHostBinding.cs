namespace SydeTor.Services.Credentials;

/// <summary>Matches a credential's bound sites against the host a call would send it to.</summary>
public static class CredentialHostBinding
{
    /// <summary>The host of a binding, written as a bare host or a URL; null when it names none.</summary>
    public static string? HostOf(string binding)
    {
        if (string.IsNullOrWhiteSpace(binding))
            return null;
        var text = binding.Trim();
        if (Uri.TryCreate(text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text, UriKind.Absolute, out var uri) &&
            uri.Host.Length > 0)
            return uri.Host.ToLowerInvariant();
        return null;
    }

    /// <summary>True when one of <paramref name="boundTo"/> names the same host as <paramref name="host"/>.</summary>
    public static bool Allows(IReadOnlyList<string> boundTo, string host)
    {
        var wanted = HostOf(host);
        return wanted is not null && boundTo.Any(binding => HostOf(binding) == wanted);
    }
}
