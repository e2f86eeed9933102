using System.Text.RegularExpressions;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Credentials;

namespace SydeTor.Missions;

/// <summary>
/// Resolves <c>{{secret:name}}</c> references against the credential store.
///
/// A program that connects out — <c>gh</c>, <c>curl</c>, a <c>git</c> push — cannot read the credential
/// store, so without this an agent must put a live token into the command text, where it would travel in
/// the conversation transcript. The token lives in the vault and the command text carries only the reference.
///
/// An unresolved reference is never swallowed silently: a name with no matching stored credential fails
/// the call.
/// </summary>
public sealed partial class ShellSecretReferences
{
    /// <summary>
    /// Allows whitespace around "secret", the colon and the name. The name is any run of characters
    /// other than '}' and whitespace, matched without regard to case.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*secret\s*:\s*(?<name>[^}\s]+)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SecretReferencePattern();

    private ICredentialStore? _store;
    /// <summary>
    /// Caches each lookup, including misses stored as null or empty, so each name is fetched once
    /// per command. Scrub uses this cache to find the values to replace.
    /// </summary>
    private readonly Dictionary<string, string?> _cache;
        /// <summary>The stored name each reference that resolved actually bound to — differs from
        /// the written name when the lookup went through relaxed (separator-free) matching.</summary>
        private readonly Dictionary<string, string> _storedNames;
    private readonly List<string> _missing;
    private bool _sawReference;

    public ShellSecretReferences(ICredentialStore? store)
    {
        _store = store;
        _cache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        _storedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _missing = [];
    }

    /// <summary>
    /// Replaces every reference with its stored secret. Strings without a reference are returned
    /// untouched, so call once per argument.
    /// </summary>
    public async Task<string?> ExpandAsync(string? text, CancellationToken ct)
    {
        // Fast path: text with no "{{" skips the regex and returns the same instance.
        if (string.IsNullOrEmpty(text) || !text.Contains("{{", StringComparison.Ordinal))
        {
            return text;
        }

        var matches = SecretReferencePattern().Matches(text);
        if (matches.Count == 0)
        {
            return text;
        }
        // This flag tells ThrowIfMissingAsync to run its checks, including the check that a vault
        // exists.
        _sawReference = true;

        var expanded = new System.Text.StringBuilder(text.Length);
        var last = 0;
        foreach (Match match in matches)
        {
            var name = match.Groups["name"].Value;
            if (!_cache.TryGetValue(name, out var value))
            {
                value = _store is null ? null : await _store.GetAsync(name, ct);
                if (!string.IsNullOrEmpty(value))
                {
                    _storedNames[name] = name;
                }
                else if (_store is not null)
                {
                    // The exact lookup missed; agents often write a stored name with different separators
                    // or quoting. A match is accepted only when exactly one stored name folds to the same
                    // canonical form: an ambiguous reference must not silently pick a value.
                    value = await TryRelaxedAsync(name, ct);
                }

                _cache[name] = value;
                // Each missing name is recorded once, ignoring case, for the error message.
                if (string.IsNullOrEmpty(value) && !_missing.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    _missing.Add(name);
                }
            }

            expanded.Append(text, last, match.Index - last);
            // An unresolved reference stays in place so the failure path can name it and tell the agent
            // which stored credentials are actually available.
            expanded.Append(string.IsNullOrEmpty(value) ? match.Value : value);
            last = match.Index + match.Length;
        }
        expanded.Append(text, last, text.Length - last);
        return expanded.ToString();
    }

    /// <summary>
    /// Matches a reference against the stored names with every non-alphanumeric character removed, so
    /// <c>path/"name"</c> finds <c>path\"name"</c>. Returns null unless exactly one name folds to the
    /// same credential — zero is the normal miss, two is ambiguous.
    /// </summary>
    private async Task<string?> TryRelaxedAsync(string name, CancellationToken ct)
    {
        var wanted = Canonical(name);
        // A name made only of punctuation folds to nothing and must not match every other such
        // name.
        if (wanted.Length == 0)
        {
            return null;
        }

        var names = await _store!.ListNamesAsync(ct);
        var candidates = names.Where(n => Canonical(n) == wanted).ToList();
        // Zero candidates is an ordinary miss; two or more means the reference is ambiguous, so no
        // value is chosen.
        if (candidates.Count != 1)
        {
            return null;
        }
        var value = await _store.GetAsync(candidates[0], ct);
        if (!string.IsNullOrEmpty(value))
        {
            _storedNames[name] = candidates[0];
        }
        return value;
    }

    private static string Canonical(string name) =>
        new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());


    /// <summary>
    /// Throws when a reference named no stored secret, listing what *is* stored. Called after
    /// expansion so the failure happens before any process starts.
    /// </summary>
    public async Task ThrowIfMissingAsync(CancellationToken ct)
    {
        if (!_sawReference)
        {
            return;
        }
        if (_store is null)
        {
            throw new InvalidOperationException("This host has no credential vault, so {{secret:name}} references cannot be resolved. Retry without secret references.");
        }
        if (_missing.Count == 0)
        {
            return;
        }

        var available = await _store.ListNamesAsync(ct);
        var hint = available.Count == 0
            ? "No credentials are stored yet; ask the user to save the one you need to their credential vault (never to paste it into the chat)."
            : "Stored credential names: " + string.Join(", ", available.Take(50)) + ". Use one of these as {{secret:<that-name>}}, or ask the user to save the missing one to their credential vault.";
        throw new InvalidOperationException("No stored credential named " + string.Join(", ", _missing) + ". " + hint);
    }

    /// <summary>
    /// Refuses the whole command when any referenced credential is not bound to <paramref name="host"/>.
    /// A secret with no binding anywhere is refused too.
    /// </summary>
    public async Task ThrowIfNotBoundToHostAsync(string host, CancellationToken ct)
    {
        // Only references that resolved have stored names, so a command that uses no credentials
        // passes.
        if (_storedNames.Count == 0 || _store is null)
        {
            return;
        }
        var refused = new List<string>();
        // Two references that bound to the same stored credential are checked once.
        foreach (var stored in _storedNames.Values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var boundTo = await _store.GetBoundHostsAsync(stored, ct);
            if (!CredentialHostBinding.Allows(boundTo, host))
            {
                refused.Add(boundTo.Count == 0
                    ? stored + " is not bound to any host"
                    : stored + " is bound to " + string.Join(", ", boundTo.Select(b => CredentialHostBinding.HostOf(b) ?? b)));
            }
        }
        if (refused.Count == 0)
        {
            return;
        }
        throw new UnauthorizedAccessException($"Not sent: a credential may only go to the host it is bound to, and '{host}' is not one ({string.Join("; ", refused)}). " +
                                              "Bind the credential to this host first: register the API as a service whose base URL is on this host and that uses the credential, or have the user set the credential's site in their credential vault.");
    }

    public string Scrub(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }
        // Longest first, so a secret that contains another secret's value is not half-replaced.
        foreach (var (name, value) in _cache.Where(p => !string.IsNullOrEmpty(p.Value) && p.Value!.Length >= 4)
                                          .OrderByDescending(p => p.Value!.Length))
        {
            text = text.Replace(value!, "{{secret:" + name + "}}", StringComparison.Ordinal);
        }
        return text;
    }
}
