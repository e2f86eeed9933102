using SydeTor.Secrets;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Imports a password-manager CSV export into the vault as individually
/// stored <c>password</c> entries, one per site, so the model only ever holds
/// opaque secret references.
///
/// Tolerant by design: entries without a usable name are skipped rather than
/// failing the whole import, and a CSV the parser refuses comes back as a
/// failed summary with its reason. The importer never deletes the source file
/// and never logs a password.
/// </summary>
public sealed class PasswordCsvImporter
{
    private readonly ISecretVault vault;

    public PasswordCsvImporter(ISecretVault vault)
    {
        this.vault = vault;
    }

    /// <summary>
    /// Reads <paramref name="path"/> and imports it. I/O failures come back
    /// as a summary (<see cref="PasswordImportSummary.Error"/>) rather than an
    /// exception.
    /// </summary>
    public async Task<PasswordImportSummary> ImportFileAsync(string path, CancellationToken ct = default)
    {
        // Checking first gives a plain message for a missing file; the catch below still covers a
        // file that vanishes or is locked after this check.
        if (!File.Exists(path))
        {
            return Failed($"File not found: {path}");
        }
        string csv;
        try
        {
            csv = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed($"Could not read the CSV: {ex.Message}");
        }
        return await ImportTextAsync(csv, ct).ConfigureAwait(false);
    }

    /// <summary>Imports CSV <paramref name="csv"/> text into the vault.</summary>
    public async Task<PasswordImportSummary> ImportTextAsync(string csv, CancellationToken ct = default)
    {
        // A parse failure returns before any vault call, so a rejected CSV leaves the vault
        // untouched.
        var parsed = PasswordCsvParser.Parse(csv);
        if (!parsed.Success)
        {
            return Failed(parsed.Error);
        }

        int added = 0, updated = 0, unchanged = 0;
        var names = new List<string>();

        foreach (var entry in parsed.Entries)
        {
            // Cancellation is checked once per entry, so entries written before a cancel stay in
            // the vault; the import is not rolled back.
            ct.ThrowIfCancellationRequested();
            string name;
            try
            {
                // An entry without a usable name is skipped.
                name = entry.SuggestedName;
            }
            catch (ArgumentException)
            {
                continue;
            }

            var existing = await vault.GetLoginAsync(name, ct).ConfigureAwait(false);
            // An entry counts as unchanged only when both password and username match ordinally; a
            // difference in either one rewrites the whole entry, including site and notes.
            if (existing is not null
                && string.Equals(existing.Password, entry.Password, StringComparison.Ordinal)
                && string.Equals(existing.Username ?? "", entry.Username ?? "", StringComparison.Ordinal))
            {
                unchanged++;
                continue;
            }

            await vault.SetAsync(new SecretWriteRequest
            {
                Name = name,
                Value = entry.Password,
                Kind = "password",
                Site = entry.Url,
                Username = entry.Username,
                Notes = BuildNotes(entry),
            }, ct).ConfigureAwait(false);
            names.Add(name);
            // The counters split on whether the name existed before the write, so added plus
            // updated always equals the number of names returned.
            if (existing is null) { added++; } else { updated++; }
        }

        return new PasswordImportSummary(added, updated, unchanged, parsed.SkippedRows, parsed.DetectedFormat, names, null);
    }

    // Keep the export's own note next to the login, prefixed with its label.
    // Never contains the password itself.
    private static string? BuildNotes(ImportedCredential entry)
    {
        // A label and a note give two lines, with the label first; when only one is present it is
        // returned alone, and when neither is present the result is null.
        var label = string.IsNullOrWhiteSpace(entry.Label) ? null : $"Imported login: {entry.Label.Trim()}";
        var notes = string.IsNullOrWhiteSpace(entry.Notes) ? null : entry.Notes.Trim();
        if (label is not null && notes is not null) { return $"{label}\n{notes}"; }
        return label ?? notes;
    }

    private static PasswordImportSummary Failed(string? error) =>
        new(0, 0, 0, 0, "unknown", Array.Empty<string>(), error);
}
