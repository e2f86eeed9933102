using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using SydeTor.Agent.InstructionChat;
using SydeTor.Coding.Secrets;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// The front door for secrets: the <c>/secret</c> command (save one without the
/// model and without a file), and the inbound scrub that routes any typed
/// credential into the vault before the message leaves the host.
/// </summary>
/// <remarks>
/// Two layers, by design. The scrub catches pasted credentials; the command is
/// how a user files one deliberately, including the more reliable use of
/// naming them. Neither shows a value: the command takes it from the user and
/// gives back only a name.
/// </remarks>
public sealed partial class SecretIntake
{
    private readonly ISecretVault _vault;
    private readonly IEnumerable<CredentialIntakeBinding>? _bindings;
    private readonly ILogger<SecretIntake> _logger;

    /// <summary>
    /// The logger falls back to a no-op. With no bindings, the scrub runs with an empty binding
    /// list.
    /// </summary>
    public SecretIntake(
        ISecretVault vault,
        ILogger<SecretIntake>? logger = null,
        IEnumerable<CredentialIntakeBinding>? bindings = null)
    {
        _vault = vault;
        _bindings = bindings;
        _logger = logger ?? NullLogger<SecretIntake>.Instance;
    }

    /// <summary>/secret [--site <host>] NAME value  ·  /secret NAME  ·  /secrets</summary>
    [GeneratedRegex(@"^\s*/(?<cmd>secrets?|forget)(?:\s+(?<rest>.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex CommandPattern();

    /// <summary>The vault itself. Other surfaces (the Settings API) read from it.</summary>
    public ISecretVault Vault => _vault;

    /// <summary>
    /// Whether a user message is one of the secret commands. Those are handled
    /// here and never reach the model.
    /// </summary>
    public static bool IsCommand(string? text) =>
        !string.IsNullOrWhiteSpace(text) && CommandPattern().IsMatch(text);

    /// <summary>
    /// Handles <c>/secret</c>, <c>/secrets</c> and <c>/forget</c>, returning the
    /// reply for the user instead of the command text.
    /// </summary>
    public async Task<SecretIntakeOutcome> HandleCommandAsync(string text, CancellationToken ct = default)
    {
        // A text that is not a command comes back unchanged, so calling this without checking
        // IsCommand first does no harm.
        var match = CommandPattern().Match(text);
        if (!match.Success)
        {
            return SecretIntakeOutcome.PassThrough(text);
        }

        // The pattern ignores case, so "/Secret" and "/SECRETS" both arrive here; lowering them
        // lets the switch match exactly.
        var command = match.Groups["cmd"].Value.ToLowerInvariant();
        // The rest group is absent for a bare "/secrets" or "/forget", so it becomes an empty
        // string.
        var rest = match.Groups["rest"].Success ? match.Groups["rest"].Value.Trim() : "";

        switch (command)
        {
            case "secrets":
            {
                var entries = await _vault.ListAsync(ct).ConfigureAwait(false);
                var listing = entries.Count == 0
                    ? "No secrets stored yet. Save one with /secret <name> <value>, paste an API key into Settings, or import a password CSV."
                    : string.Join("\n", entries.Select(Describe));
                // An empty text takes the place of the command text, and the listing is built only
                // from Describe, so no value reaches the reply.
                return new SecretIntakeOutcome("", [], true, listing);
            }

            case "forget":
                if (rest.Length == 0)
                {
                    return new SecretIntakeOutcome("", [], true, "Usage: /forget <name>");
                }
                // The delete uses the argument as typed. The reply gives the normalized name on
                // success and the typed one otherwise.
                var removed = await _vault.DeleteAsync(rest, ct).ConfigureAwait(false);
                return new SecretIntakeOutcome("", [], true,
                    removed ? $"Forgot {SecretNames.Normalize(rest)}." : $"No secret named {rest}.");

            // Only "secret" reaches this branch, because the pattern allows just secret, secrets
            // and forget.
            default: // "secret"
            {
                // --site names the only host the secret may be sent to. Without
                // it the first host the secret is sent to is the one it is bound to.
                if (!TryTakeSite(ref rest, out var site, out var siteProblem))
                {
                    return new SecretIntakeOutcome("", [], true, siteProblem);
                }
                if (rest.Length == 0)
                {
                    return new SecretIntakeOutcome("", [], true, SecretUsage);
                }

                // The name ends at the first space, tab or newline, and the trimmed remainder is
                // the value. For example, "GH_TOKEN  abc def" gives the name "GH_TOKEN" and the
                // value "abc def", so a value may contain spaces.
                var space = rest.IndexOfAny(new[] { ' ', '\t', '\n' });
                var name = space < 0 ? rest : rest[..space];
                var value = space < 0 ? "" : rest[(space + 1)..].Trim();

                if (!SecretNames.TryNormalize(name, out var normalized))
                {
                    return new SecretIntakeOutcome("", [], true,
                        $"'{name}' is not a usable secret name. Use letters, digits, dots, dashes.");
                }

                // No value: a value should never be pasted into the chat, so
                // offer the masked prompt instead of rejecting the command.
                if (value.Length == 0)
                {
                    // With --site and no value, an existing entry gets the site without replacing
                    // a site it already has. If that fails, the caller still gets the prompt
                    // outcome below.
                    if (site is not null && await _vault.TrySetSiteAsync(normalized, site, overwriteExisting: false, ct).ConfigureAwait(false))
                    {
                        return new SecretIntakeOutcome("", [], true,
                            $"{normalized} may now be sent to {site}. Its value was not changed.");
                    }
                    // No reply text is returned, only the normalized name and site, so the value
                    // can be taken through the masked prompt.
                    return new SecretIntakeOutcome("", [], true, null, normalized, site);
                }

                // The kind is guessed here as well; StoreAsync would make the same guess from a
                // null kind.
                await StoreAsync(normalized, value,
                    kind: GuessKind(normalized, value), site: site, ct: ct).ConfigureAwait(false);
                // Only the normalized name is returned as stored, never the value.
                return new SecretIntakeOutcome("", [normalized], true, SavedMessage(normalized, site));
            }
        }
    }

    public static string SavedMessage(string name, string? site)
        => $"Saved {name}. Reference it as {SecretReference.Placeholder(name)}; the value is never shown to the model. "
           + (site is null
               ? "It will be bound to the first host it is sent to."
               : $"It may be sent only to {site}.");

    /// <summary>
    /// Removes a leading <c>--site &lt;host&gt;</c> or <c>--site=&lt;host&gt;</c>
    /// from the command's arguments. The host is validated, not trusted, since
    /// it becomes the vault's site key.
    /// </summary>
    private static bool TryTakeSite(ref string rest, out string? site, out string? problem)
    {
        site = null;
        problem = null;

        // The check ignores case, so "--SITE" is taken as the flag too.
        if (!rest.StartsWith("--site", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 6 is the length of "--site", so the tail is whatever follows it.
        var tail = rest[6..];
        string host;
        // For "=api.example.com GH v", the host is "api.example.com" and rest becomes "GH v".
        if (tail.StartsWith('='))
        {
            var stop = tail.IndexOfAny(new[] { ' ', '\t', '\n' });
            host = stop < 0 ? tail[1..] : tail[1..stop];
            rest = stop < 0 ? "" : tail[stop..].Trim();
        }
        else if (tail.Length > 0 && char.IsWhiteSpace(tail[0]))
        {
            // For "  api.example.com GH v", leading blanks are skipped, the host is
            // "api.example.com" and rest becomes "GH v".
            var trimmed = tail.TrimStart();
            var stop = trimmed.IndexOfAny(new[] { ' ', '\t', '\n' });
            host = stop < 0 ? trimmed : trimmed[..stop];
            rest = stop < 0 ? "" : trimmed[stop..].Trim();
        }
        else
        {
            return true; // "--siteish" or similar: not this flag
        }

        // A host that does not parse rejects the whole command, so nothing is saved without the
        // site the user asked for.
        site = SecretNames.Host(host);
        if (site is null)
        {
            problem = $"'{host}' is not a host. Use a host such as api.example.com.";
        }
        return site is not null;
    }

    /// <summary>
    /// Stores one secret directly, for surfaces that are not chat: the remote
    /// client's settings view, and import. No prose ends up between the caller
    /// and the file, which is the whole point of not routing this through the
    /// model.
    /// </summary>
    /// <param name="kind">
    /// How the value is used; guessed from the name and value when not given.
    /// </param>
    /// <param name="username">
    /// The account a password belongs to.
    /// </param>
    public async Task<SecretEntry> StoreAsync(
        string name,
        string value,
        string? kind = null,
        string? site = null,
        string? username = null,
        CancellationToken ct = default)
        => await _vault.SetAsync(new SecretWriteRequest
        {
            Name = name,
            Value = value,
            Kind = kind ?? GuessKind(name, value),
            Site = site,
            Username = username,
        }, ct).ConfigureAwait(false);

    /// <summary>
    /// The scrub plus the outcome notice, for a turn that is about to be stored.
    /// </summary>
    /// <param name="overwriteExisting">
    /// False when the turn was authored by something with no grounds to replace a
    /// value, such as a tool reading a document: a credential pasted there
    /// must not be able to displace a value the user set here or in a
    /// settings panel. The scrub still runs, and a pasted credential still files
    /// itself: it just never replaces an existing value.
    /// </param>
    public async Task<SecretIntakeOutcome> ScrubAsync(
        string text,
        CancellationToken ct = default,
        bool overwriteExisting = true)
    {
        // Blank text has nothing to scrub and passes through as is.
        if (string.IsNullOrWhiteSpace(text))
        {
            return SecretIntakeOutcome.PassThrough(text);
        }

        // The bindings are copied to an array on every call; none given means an empty array.
        var result = await SecretMessageScrubber.ScrubAsync(
            _vault, text,
            SecretScrubOptions.MileVanIntake with
            {
                Bindings = _bindings is null ? Array.Empty<CredentialIntakeBinding>() : _bindings.ToArray(),
                OverwriteExisting = overwriteExisting,
            },
            ct).ConfigureAwait(false);

        // When nothing is detected, the original text goes on, not the scrubber's copy.
        if (!result.CredentialsDetected)
        {
            return SecretIntakeOutcome.PassThrough(text);
        }

        // One unstored value fails the whole turn, even if others in the same message were stored.
        // Only the count is logged.
        if (result.UnstoredValues.Count > 0)
        {
            // The value is neither stored nor sent: throwing here fails the turn.
            _logger.LogWarning(
                "{Count} typed credential(s) could not be stored in the vault; the message was not sent.",
                result.UnstoredValues.Count);
            throw new InvalidOperationException(
                "A credential in the message could not be saved to the vault, so the message was not sent.");
        }

        var names = result.StoredNames;
        // With one name the notice gives its exact placeholder. With several, the doubled braces
        // in the interpolated string print the generic form "{{secret:name}}".
        var notice = names.Count == 1
            ? $"Saved {names[0]} to the vault; the model sees {SecretReference.Placeholder(names[0])} instead of the value."
            : $"Saved {names.Count} secrets to the vault ({string.Join(", ", names)}); the model sees {{{{secret:name}}}} references instead of the values.";

        // Unlike the commands, this outcome is not marked handled, and it carries the scrubbed
        // text in place of the original.
        return new SecretIntakeOutcome(result.Text, names, false, notice);
    }

    /// <summary>Whether a value has the shape of a credential.</summary>
    internal static bool LooksLikeSecretValue(string value)
        => CredentialShapeDetector.LooksLikeSecretValue(value);

    /// <summary>
    /// The vault's name for a credential the scrub extracted, given the
    /// extractor's name for it.
    /// </summary>
    internal static string RenameForCoding(string extractorName)
        => CredentialShapeDetector.RenameForVault(extractorName);

    /// <summary>
    /// A guess at how a secret is used, from its name and value.
    /// </summary>
    internal static string GuessKind(string name, string value)
        => SecretMessageScrubber.GuessKind(name, value);

    /// <summary>
    /// The vault row for the user's messages: the name, what it is, where it may
    /// go, and the account it belongs to. Never a value.
    /// </summary>
    public static string Describe(SecretEntry e)
    {
        // The value is never read. The site is shown as its parsed host, or as stored when it does
        // not parse.
        var parts = new List<string> { e.Name, $"[{e.Kind}]" };
        if (!string.IsNullOrEmpty(e.Site)) parts.Add(SecretNames.Host(e.Site) ?? e.Site);
        if (!string.IsNullOrEmpty(e.UsernameHint)) parts.Add($"user {e.UsernameHint}");
        // This flag marks an entry the vault holds without encryption.
        if (!e.IsEncrypted) parts.Add("(not encrypted: no OS keystore)");
        return string.Join("  ", parts);
    }

    private const string SecretUsage =
        "Usage: /secret [--site <host>] <name> <value>  (or /secret <name> to be prompted for the value). --site names the only host the secret may be sent to; without it, the first host it is sent to is remembered.";
}
