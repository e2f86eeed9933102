using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Coding.Secrets;
using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Moves secret material the user is about to paste into chat out of the chat.
///
/// The agent loop sees <c>{{secret:name}}</c> references and never raw values.
/// This class handles the <c>/secret</c>, <c>/secrets</c> and <c>/forget</c>
/// commands, and replaces pasted credentials with vault references before the
/// text is sent on. A raw value is never logged and never echoed back.
/// </summary>
public sealed partial class SecretIntake
{
    /// <summary>
    /// <c>/secret</c>, <c>/secrets</c> (lists) and <c>/forget</c>.
    /// Nothing else: an unrecognised slash sequence is ordinary message text.
    /// </summary>
    [GeneratedRegex(@"^\s*/(?<cmd>secrets?|forget)(?:\s+(?<rest>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex CommandPattern();

    private readonly ISecretVault vault;
    private readonly IEnumerable<CredentialIntakeBinding>? bindings;
    private readonly Microsoft.Extensions.Logging.ILogger<SecretIntake> _logger;

    public SecretIntake(ISecretVault vault, Microsoft.Extensions.Logging.ILogger<SecretIntake>? logger = null, IEnumerable<CredentialIntakeBinding>? bindings = null)
    {
        this.vault = vault;
        this.bindings = bindings;
        this._logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SecretIntake>.Instance;
    }

    public ISecretVault Vault => vault;

    /// <summary>True when <paramref name="text"/> starts with a recognised slash command.</summary>
    public static bool IsCommand(string? text) =>
        !string.IsNullOrWhiteSpace(text) && CommandPattern().IsMatch(text);

    /// <summary>
    /// Runs a supported slash command, or reports that the text is not a
    /// command. Never passes a raw value to <see cref="SecretIntakeOutcome.Message"/>.
    /// </summary>
    public async Task<SecretIntakeOutcome> HandleCommandAsync(string? text, CancellationToken ct = default)
    {
        // Null text is matched as empty, which never matches, so null comes back as a pass-through
        // and does not throw.
        var m = CommandPattern().Match(text ?? "");
        if (!m.Success) { return SecretIntakeOutcome.PassThrough(text); }

        var command = m.Groups["cmd"].Value.ToLowerInvariant();
        var rest = m.Groups["rest"].Success ? m.Groups["rest"].Value.Trim() : "";

        if (command == "secrets")
        {
            var entries = await vault.ListAsync(ct).ConfigureAwait(false);
            var listing = entries.Count == 0
                ? "No secrets stored yet. Save one with /secret <name> <value>, paste an API key into Settings, or import a password CSV."
                : string.Join("\n", entries.Select(Describe));
            return new SecretIntakeOutcome("", Array.Empty<string>(), HandledAsCommand: true, Message: listing);
        }

        if (command == "forget")
        {
            if (rest.Length == 0)
            {
                return new SecretIntakeOutcome("", Array.Empty<string>(), HandledAsCommand: true, Message: "Usage: /forget <name>");
            }
            var removed = await vault.DeleteAsync(rest, ct).ConfigureAwait(false);
            return new SecretIntakeOutcome(
                "",
                Array.Empty<string>(),
                HandledAsCommand: true,
                Message: removed ? $"Forgot {SecretNames.Normalize(rest)}." : $"No secret named {rest}.");
        }

        // /secret <name> [value...]
        if (rest.Length == 0)
        {
            return new SecretIntakeOutcome("", Array.Empty<string>(), HandledAsCommand: true,
                Message: "Usage: /secret <name> <value>  (or /secret <name> to be prompted for the value)");
        }

        // The name ends at the first space, tab or newline, and everything after it becomes the
        // value. A value may hold spaces; for example "/secret db pass word" stores "pass word"
        // under the name db.
        var split = rest.IndexOfAny(new[] { ' ', '\t', '\n' });
        var name = split < 0 ? rest : rest[..split];
        var value = split < 0 ? "" : rest[(split + 1)..].Trim();

        if (!SecretNames.TryNormalize(name, out var normalized))
        {
            return new SecretIntakeOutcome(
                "", Array.Empty<string>(), HandledAsCommand: true,
                Message: $"'{name}' is not a usable secret name. Use letters, digits, dots, dashes.");
        }

        // An empty value stores nothing. The normalized name goes back to the caller, which
        // prompts for the value, so the value never has to be typed into chat text.
        if (value.Length == 0)
        {
            return new SecretIntakeOutcome(
                "", Array.Empty<string>(), HandledAsCommand: true, Message: null,
                PromptForValueName: normalized);
        }

        await vault.SetAsync(new SecretWriteRequest
        {
            Name = normalized,
            Value = value,
            Kind = GuessKind(normalized, value),
        }, ct).ConfigureAwait(false);

        return new SecretIntakeOutcome(
            "",
            new[] { normalized },
            HandledAsCommand: true,
            Message: $"Saved {normalized}. Reference it as {SecretReference.Placeholder(normalized)}; the value is never shown to the model.");
    }

    /// <summary>Stores one secret directly (the follow-up to a prompted <c>/secret &lt;name&gt;</c>).</summary>
    public async Task<SecretEntry> StoreAsync(string name, string value, string? kind = null, string? site = null, string? username = null, CancellationToken ct = default)
    {
        return await vault.SetAsync(new SecretWriteRequest
        {
            Name = name,
            Value = value,
            Kind = kind ?? GuessKind(name, value),
            Site = site,
            Username = username,
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces pasted credential material with vault references before the
    /// user's text is sent on.
    /// </summary>
    /// <remarks>
    /// Stored names and counts — never a raw value — are surfaced on the
    /// outcome. The intake bindings given to the constructor are passed to the
    /// scrubber. If a detected credential cannot be stored, the method fails
    /// closed by throwing an <see cref="InvalidOperationException"/>.
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// A detected credential could not be stored; the message was not sent.
    /// </exception>
    public async Task<SecretIntakeOutcome> ScrubAsync(string? text, CancellationToken ct = default, bool overwriteExisting = true)
    {
        if (string.IsNullOrWhiteSpace(text)) { return SecretIntakeOutcome.PassThrough(text); }

        // The shared intake options are copied with a with-expression, so the per-call bindings
        // and overwrite flag never change the shared preset.
        var scrubbed = await SecretMessageScrubber.ScrubAsync(vault, text!, SecretScrubOptions.MileVanIntake with
        {
            Bindings = bindings?.ToArray() ?? Array.Empty<CredentialIntakeBinding>(),
            OverwriteExisting = overwriteExisting,
        }, ct).ConfigureAwait(false);

        // When no credential is detected, the original text is returned, not the scrubber's copy,
        // so a message with nothing to scrub passes on exactly as typed.
        if (!scrubbed.CredentialsDetected)
        {
            return SecretIntakeOutcome.PassThrough(text);
        }

        // Even one unstored value stops the send. Passing the text on would put that raw value in
        // front of the model. Only the count is logged.
        if (scrubbed.UnstoredValues.Count > 0)
        {
            _logger.LogWarning(
                "{Count} typed credential(s) could not be stored in the vault; the message was not sent.",
                scrubbed.UnstoredValues.Count);
            throw new InvalidOperationException(
                "A credential in the message could not be saved to the vault, so the message was not sent.");
        }

        var names = scrubbed.StoredNames;
        var note = names.Count == 1
            ? $"Saved {names[0]} to the vault; the model sees {SecretReference.Placeholder(names[0])} instead of the value."
            : $"Saved {names.Count} secrets to the vault ({string.Join(", ", names)}); the model sees {{{{secret:name}}}} references instead of the values.";
        return new SecretIntakeOutcome(scrubbed.Text, names, HandledAsCommand: false, Message: note);
    }

    /// <summary>See <see cref="SydeTor.Agent.InstructionChat.CredentialShapeDetector.LooksLikeSecretValue"/>.</summary>
    internal static bool LooksLikeSecretValue(string value) =>
        SydeTor.Agent.InstructionChat.CredentialShapeDetector.LooksLikeSecretValue(value);

    internal static string RenameForCoding(string extractorName) =>
        SydeTor.Agent.InstructionChat.CredentialShapeDetector.RenameForVault(extractorName);

    internal static string GuessKind(string name, string value) =>
SydeTor.Coding.Secrets.SecretMessageScrubber.GuessKind(name, value);

    /// <summary>One line for <c>/secrets</c>: name, kind, optional site — never the value.</summary>
    public static string Describe(SecretEntry e)
    {
        var parts = new List<string> { e.Name, $"[{e.Kind}]" };
        // The host is shown when one can be extracted; otherwise the stored site string is shown
        // as it is.
        if (!string.IsNullOrEmpty(e.Site)) { parts.Add(SecretNames.Host(e.Site) ?? e.Site!); }
        if (!string.IsNullOrEmpty(e.UsernameHint)) { parts.Add($"user {e.UsernameHint}"); }
        // Unencrypted entries are flagged in the listing so the user can see which values sit on
        // disk without keystore protection.
        if (!e.IsEncrypted) { parts.Add("(not encrypted: no OS keystore)"); }
        return string.Join("  ", parts);
    }
}
