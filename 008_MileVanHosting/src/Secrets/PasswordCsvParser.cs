/*
 * Turns password-export CSV text into credentials. ReadRows splits the text into rows of fields,
 * and Parse treats the first row as a header, trimming and lowercasing its names. Each field is
 * located by the first alias in its list that the header contains, and only a password column is
 * required. A later row becomes an ImportedCredential when it has a password and either a URL or a
 * label. All-blank rows are ignored, and every other failing row is counted as skipped. Malformed
 * quoting, an empty file or a missing password column returns a refused result with no entries.
 */
using System.Text;

namespace MileVan.Hosting.Secrets;

/// <summary>What <see cref="PasswordCsvParser.Parse"/> read: the logins, the rows left out and the export's format, or why it refused the file.</summary>
public sealed record PasswordCsvParseResult(IReadOnlyList<ImportedCredential> Entries, int SkippedRows, string DetectedFormat, string? Error)
{
    /// <summary>False when the whole file was refused.</summary>
    public bool Success => Error is null;
}

/// <summary>
/// Reads the CSV exports of browsers and password managers (Chrome, Edge, Firefox, Bitwarden,
/// 1Password, LastPass) by their header row. Rows without a password are skipped.
/// </summary>
public static class PasswordCsvParser
{
    /// <summary>
    /// Alias order decides ties: when a header holds both "url" and "origin", the url column is
    /// used, whatever their positions.
    /// </summary>
    private static readonly string[] LabelColumns = ["name", "title", "login_name"];
    private static readonly string[] UrlColumns = ["url", "login_uri", "website", "origin", "uri"];
    private static readonly string[] UserColumns = ["username", "login_username", "user", "email", "login"];
    private static readonly string[] PasswordColumns = ["password", "login_password", "pass"];
    private static readonly string[] NoteColumns = ["note", "notes", "extra", "comment", "comments"];

    /// <summary>Parses <paramref name="csv"/>.</summary>
    public static PasswordCsvParseResult Parse(string csv)
    {
        List<List<string>> rows;
        try
        {
            rows = ReadRows(csv);
        }
        catch (FormatException ex)
        {
            return Refused(ex.Message);
        }
        if (rows.Count == 0) return Refused("The CSV is empty.");

        var header = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // IndexOf finds the leftmost column with that name, so a duplicated header name uses its
        // first column.
        int Column(string[] names) => names.Select(n => header.IndexOf(n)).FirstOrDefault(i => i >= 0, -1);
        var password = Column(PasswordColumns);
        if (password < 0) return Refused("No password column found; this does not look like a password export.");
        int label = Column(LabelColumns), url = Column(UrlColumns), user = Column(UserColumns), note = Column(NoteColumns);

        var entries = new List<ImportedCredential>();
        var skipped = 0;
        foreach (var row in rows.Skip(1))
        {
            // A blank line yields a single empty field; it is passed over without counting as
            // skipped.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // An out-of-range index, including -1 for an absent column, and a whitespace cell both
            // read as null, so short rows are tolerated.
            string? Cell(int index) => index >= 0 && index < row.Count && !string.IsNullOrWhiteSpace(row[index]) ? row[index] : null;
            var secret = Cell(password);
            // For example, a row with a password and a username but no URL and no label is
            // skipped.
            if (secret is null || Cell(url) is null && Cell(label) is null)
            {
                skipped++;
                continue;
            }
            // URL and username are trimmed, while the password, label and note keep their exact
            // text.
            entries.Add(new ImportedCredential(Cell(label), Cell(url)?.Trim(), Cell(user)?.Trim(), secret, Cell(note)));
        }
        return new PasswordCsvParseResult(entries, skipped, Format(header), null);
    }

    /// <summary>
    /// The checks run in order and the first match wins, so a header holding "login_password",
    /// "name" and "url" reports Bitwarden.
    /// </summary>
    private static string Format(List<string> header) =>
        header.Contains("login_password") ? "Bitwarden"
        : header.Contains("httprealm") || header.Contains("formactionorigin") ? "Firefox"
        : header.Contains("grouping") || header.Contains("extra") ? "LastPass"
        : header.Contains("title") ? "1Password"
        : header.Contains("name") && header.Contains("url") ? "Chrome/Edge"
        : "generic";

    private static PasswordCsvParseResult Refused(string error) => new([], 0, "unknown", error);

    /// <summary>RFC 4180 rows: quoted fields may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> ReadRows(string csv)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // Only a leading byte-order mark is removed.
        var text = csv.TrimStart('\uFEFF');
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote adds one quote character, and a single quote
                // closes the field.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                // CRLF counts as one break, and a lone CR or LF each ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
            }
            else field.Append(c);
        }
        if (quoted) throw new FormatException("The CSV ends inside a quoted field.");
        // Keeps a final row that has no trailing newline, while a trailing newline adds no extra
        // empty row.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
