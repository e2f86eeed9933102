using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>A harness defect read from an error text: the exception it names and a fingerprint that repeats share.</summary>
/// <param name="ExceptionType">The exception type the text names.</param>
/// <param name="Fingerprint">The SHA-256 (hex) of the text with its ids, numbers and paths taken out.</param>
public sealed record HarnessDefect(string ExceptionType, string Fingerprint);

/// <summary>Tells a harness defect (an exception thrown by the harness's own code) from other failures.</summary>
public static partial class DefectClassifier
{
    /// <summary>The defect that <paramref name="text"/> reports, or <c>null</c> when it names no exception of the harness.</summary>
    public static HarnessDefect? FromErrorText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = ExceptionName().Match(text);
        if (!match.Success) return null;
        var normalized = Volatile().Replace(text, "#").Trim();
        return new HarnessDefect(match.Value,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(match.Value + "\n" + normalized))));
    }

    [GeneratedRegex(@"\b(?:[A-Za-z_][A-Za-z0-9_]*\.)*[A-Za-z_][A-Za-z0-9_]*Exception\b")]
    private static partial Regex ExceptionName();

    [GeneratedRegex(@"[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}|(?:[A-Za-z]:)?[\\/][^\s'""]+|\d+")]
    private static partial Regex Volatile();
}
