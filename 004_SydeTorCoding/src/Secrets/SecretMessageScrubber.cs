using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Agent.InstructionChat;
using SydeTor.Secrets;

namespace SydeTor.Coding.Secrets;

/// <summary>What <see cref="SecretMessageScrubber.ScrubAsync"/> did to a message.</summary>
/// <param name="Text">The message with each filed value replaced by its <c>{{secret:name}}</c> reference.</param>
/// <param name="StoredNames">The vault names the values were filed under, in order.</param>
/// <param name="UnstoredValues">Values found that the vault would not take; they are still in <paramref name="Text"/>.</param>
public sealed record SecretScrubResult(string Text, IReadOnlyList<string> StoredNames, IReadOnlyList<string> UnstoredValues)
{
    /// <summary>True when the message held anything shaped like a credential.</summary>
    public bool CredentialsDetected => StoredNames.Count > 0 || UnstoredValues.Count > 0;
}

/// <summary>
/// Moves credentials out of a chat message into the vault, leaving <c>{{secret:name}}</c>
/// references in their place, so the model never sees a value.
/// </summary>
public static class SecretMessageScrubber
{
    /// <summary>Finds the credentials in <paramref name="text"/>, files each in <paramref name="vault"/> and references it.</summary>
    public static async Task<SecretScrubResult> ScrubAsync(ISecretVault vault, string text, SecretScrubOptions options, CancellationToken ct = default)
    {
        var found = CredentialShapeDetector.Detect(text)
            .Select(c => (Name: CredentialShapeDetector.RenameForVault(c.ExtractorName), c.Value, c.Index))
            .Concat(FindBound(text, options.Bindings))
            .GroupBy(c => c.Index).Select(g => g.Last())
            .OrderBy(c => c.Index)
            .ToList();

        var stored = new List<string>();
        var unstored = new List<string>();
        var references = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value, _) in found)
        {
            if (references.ContainsKey(value)) continue;
            try
            {
                var filed = await FileAsync(vault, name, value, options.OverwriteExisting, ct).ConfigureAwait(false);
                references[value] = SecretReference.Placeholder(filed);
                if (!stored.Contains(filed, StringComparer.Ordinal)) stored.Add(filed);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Data.Common.DbException or System.Security.Cryptography.CryptographicException)
            {
                unstored.Add(value);
            }
        }

        var scrubbed = new StringBuilder(text);
        foreach (var (_, value, index) in found.OrderByDescending(c => c.Index))
        {
            if (references.TryGetValue(value, out var reference)) scrubbed.Remove(index, value.Length).Insert(index, reference);
        }
        return new SecretScrubResult(scrubbed.ToString(), stored, unstored);
    }

    /// <summary>A guess at how a secret is used, from its name and value.</summary>
    public static string GuessKind(string name, string value)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("pass") || n.Contains("pwd")) return SecretKinds.Password;
        if (n.Contains("token") || value.StartsWith("gh", StringComparison.Ordinal) && value.Contains('_') || value.StartsWith("xox", StringComparison.Ordinal) || value.StartsWith("eyJ", StringComparison.Ordinal)) return SecretKinds.Token;
        if (n.Contains("key") || n.Contains("api") || n.StartsWith("llm.", StringComparison.Ordinal) || value.StartsWith("sk-", StringComparison.Ordinal) || value.StartsWith("AIza", StringComparison.Ordinal)) return SecretKinds.ApiKey;
        return SecretKinds.Generic;
    }

    private static async Task<string> FileAsync(ISecretVault vault, string name, string value, bool overwrite, CancellationToken ct)
    {
        var request = new SecretWriteRequest { Name = name, Value = value, Kind = GuessKind(name, value) };
        if (overwrite)
        {
            await vault.SetAsync(request, ct).ConfigureAwait(false);
            return name;
        }
        for (var n = 1; ; n++)
        {
            var candidate = n == 1 ? name : name + "-" + n;
            if (await vault.TryCreateAsync(request with { Name = candidate }, ct).ConfigureAwait(false)) return candidate;
            if (string.Equals(await vault.GetValueAsync(candidate, ct).ConfigureAwait(false), value, StringComparison.Ordinal)) return candidate;
        }
    }

    /// <summary>"&lt;alias&gt; [api] key|token [is|:|=] value" for each binding, where the value has a credential's shape.</summary>
    private static IEnumerable<(string Name, string Value, int Index)> FindBound(string text, IReadOnlyList<CredentialIntakeBinding> bindings)
    {
        foreach (var binding in bindings)
        {
            foreach (var alias in binding.Aliases.OrderByDescending(a => a.Length))
            {
                var pattern = new Regex(
                    Regex.Escape(alias) + @"(?:\s+search)?(?:\s+api)?\s+(?:key|token)\b(?:\s+is|\s*[:=])?\s*[""']?(?<value>[^\s""']+)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                foreach (Match match in pattern.Matches(text))
                {
                    var value = match.Groups["value"];
                    if (CredentialShapeDetector.LooksLikeSecretValue(value.Value)) yield return (binding.SecretName, value.Value, value.Index);
                }
            }
        }
    }
}
