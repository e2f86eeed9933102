namespace MileVan.Hosting.Secrets;

/// <summary>Outcome of <see cref="PasswordCsvImportService.Import"/>.
/// Carries counts and names only — never a secret value — so it is safe
/// to log, test against and show in UI.</summary>
public sealed record PasswordImportSummary(
    /// <summary>Records that did not exist before this import.</summary>
    int Added,
    /// <summary>Existing, non-forgotten records whose username or password changed.</summary>
    int Updated,
    /// <summary>Records whose username and password were already current.</summary>
    int Unchanged,
    /// <summary>Rows ignored because a mandatory column was empty.</summary>
    int SkippedRows,
    /// <summary>Detected export format, for diagnostics only.</summary>
    string DetectedFormat,
    /// <summary>Credential names.</summary>
    IReadOnlyList<string> Names,
    /// <summary>Non-null when the whole file was rejected, with a user-displayable reason. No secret value is ever included.</summary>
    string? Error)
{
    /// <summary>False when the whole file was rejected.</summary>
    public bool Success => Error is null;

    /// <summary>
    /// Counts only records that were written; unchanged and skipped rows are excluded. For example,
    /// 3 new and 2 updated give 5.
    /// </summary>
    public int Imported => Added + Updated;
    /// <summary>
    /// On rejection the error text replaces the summary. Otherwise a count of 1 uses the singular,
    /// so 1 login and 2 rows are worded correctly.
    /// </summary>
    public string Describe()
        => Error ??
        $"Imported {Imported} login{(Imported == 1 ? "" : "s")} from a {DetectedFormat} export " +
        $"({Added} new, {Updated} updated, {Unchanged} unchanged, {SkippedRows} row{(SkippedRows == 1 ? "" : "s")} skipped).";
}
