/*
 * Finds identifier-like references and currency amounts in source text, line by line, and turns
 * each into a key made of a kind prefix and a canonical form. Each occurrence is stored as a hit
 * with a citation that carries about 170 characters of context on each side and, where known, a
 * PDF page. Add must get each source version's passages in order, because a trailing line with no
 * newline is held back and joined to the next passage. Location maps an offset back to a page
 * using the recorded markers. Connections reports keys whose hits span more than one distinct
 * original or version.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SydeTor.Knowledge;

public sealed partial class EvidenceConnectionIndex
{
    /// <summary>
    /// Matches three identifier shapes or a $, € or £ amount. The identifier shapes are letters
    /// then four or more digits, letters then a separator and three or more digits, or four or more
    /// digits then a separator and alphanumerics. IgnoreCase lets lowercase text match too. The
    /// lookarounds drop matches that touch a letter or digit, and trailing @, so pieces of words
    /// and email addresses are skipped.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d])(?:(?<id>[A-Z]{1,12}\d{4,}(?:[-–/]\d{2,})*|[A-Z]{1,12}[-–/]\d{3,}(?:[-–/][A-Z\d]{2,})*|\d{4,}[-–/][A-Z\d]{3,}(?:[-–/][A-Z\d]{2,})*)|(?<money>[$€£]\s*(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d{2})?)(?![\d,]|\.\d))(?![\p{L}\d@])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex References();

    /// <summary>
    /// A line starting "[PDF page N" sets the current page for the lines after it.
    /// </summary>
    [GeneratedRegex(@"^\[PDF page (?<page>[0-9]+)\b", RegexOptions.CultureInvariant)]
    private static partial Regex PdfLocator();

    /// <summary>
    /// Bracketed cid tags, bare cid: references and http(s) URLs; any reference overlapping one of
    /// these is ignored.
    /// </summary>
    [GeneratedRegex(@"(?:\[cid:[^\]\r\n]*\]|(?:cid:|https?://)[^\s<>""\]]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TransportReferences();

    /// <summary>
    /// Occurrences per key, in the order Add found them; a key exists only once it has at least one
    /// hit.
    /// </summary>
    private readonly Dictionary<string, List<EvidenceConnectionHit>> _hits = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets Connections limit its result to the keys seen in one source.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _sourceToKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Canonical text and kind for each key; TryAdd keeps the first seen.
    /// </summary>
    private readonly Dictionary<string, (string Canonical, string Kind)> _labels = new(StringComparer.Ordinal);
    /// <summary>
    /// Last page seen, keyed by source and version, so it survives across passages.
    /// </summary>
    private readonly Dictionary<string, string?> _lastPage = new(StringComparer.Ordinal);
    /// <summary>
    /// Page marker start offsets per source; within one version they grow in reading order.
    /// </summary>
    private readonly Dictionary<string, List<(string Version, int End, string Page)>> _pages = new(StringComparer.Ordinal);
    /// <summary>
    /// Unfinished final line of the previous passage, with its absolute start offset.
    /// </summary>
    private (string Source, string Version, int Start, string Text)? _pendingLine;

    public void Add(EvidenceTraversal.Passage passage, string originalBytes, CancellationToken ct = default)
    {
        string text = passage.Text;
        int baseOffset = passage.Start;
        if (_pendingLine is { } pending)
        {
            // A held line can only be joined to the passage that directly follows it in the same
            // source version.
            if (pending.Source != passage.SourceId || pending.Version != passage.Version ||
                pending.Start + pending.Text.Length != passage.Start)
                throw new InvalidOperationException("Connection passages must be supplied in original order.");
            baseOffset = pending.Start;
            text = pending.Text + text;
            _pendingLine = null;
        }
        int lineStart = 0;
        // The page carries over between passages of one source version, so lines after a page marker
        // in an earlier passage still get that page.
        string pageKey = passage.SourceId.Length.ToString(CultureInfo.InvariantCulture) + ":" + passage.SourceId + passage.Version;
        string? currentPage = _lastPage.TryGetValue(pageKey, out string? lastPage) ? lastPage : null;
        while (lineStart < text.Length)
        {
            ct.ThrowIfCancellationRequested();
            int directEnd = text.IndexOf('\n', lineStart);
            // Only the passage whose End reaches Total may end on a line with no newline; any
            // earlier one defers it.
            if (directEnd < 0 && passage.End < passage.Total)
            {
                _pendingLine = (passage.SourceId, passage.Version, baseOffset + lineStart, text[lineStart..]);
                break;
            }
            int lineEnd = directEnd < 0 ? text.Length : directEnd;
            string line = text[lineStart..lineEnd];
            Match pageMatch = PdfLocator().Match(line);
            if (pageMatch.Success)
            {
                currentPage = pageMatch.Groups["page"].Value;
                _lastPage[pageKey] = currentPage;
                if (!_pages.TryGetValue(passage.SourceId, out var pages))
                    _pages[passage.SourceId] = pages = [];
                pages.Add((passage.Version, baseOffset + lineStart, currentPage));
            }
            else if (!line.StartsWith("[Original file SHA-256:", StringComparison.Ordinal))
            {
                var transportMatches = TransportReferences().Matches(line);
                foreach(Match match in References().Matches(line))
                {
                    // Two spans overlap when each one starts before the other ends.
                    bool transport = transportMatches
                        .Any(tag => tag.Index < match.Index + match.Length && match.Index < tag.Index + tag.Length);
                    if (transport)
                        continue;
                    bool money = match.Groups["money"].Success;
                    string kind = money ? "Amount" : "Identifier";
                    // Replacing the en dash makes "AB–1234" and "AB-1234" the same key.
                    string canonical = match.Value.Replace("–", "-", StringComparison.Ordinal).ToUpperInvariant();
                    if (kind == "Amount")
                    {
                        // AsSpan(1) drops the one-character currency sign. "$1,234" parses to 1234
                        // and becomes "$1234.00", the same key as "$1234.00" written directly.
                        if (!decimal.TryParse(match.Value.AsSpan(1).Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out decimal value))
                            continue;
                        canonical = match.Value[0] + value.ToString("0.00", CultureInfo.InvariantCulture);
                    }
                    else if (!IsMeaningfulIdentifier(canonical))
                        continue;
                    string key = kind + ":" + canonical;
                    // The context window is clipped to the line. The surrogate checks widen it by
                    // one character so a UTF-16 pair is never split.
                    int before = Math.Max(0, match.Index - 170);
                    int after = Math.Min(line.Length, match.Index + match.Length + 170);
                    if (before > 0 && char.IsLowSurrogate(line[before])) before--;
                    if (after < line.Length && char.IsLowSurrogate(line[after])) after++;
                    var citation = new EvidenceConnectionCitation(passage.SourceId, passage.Version,
                        baseOffset + lineStart + before, baseOffset + lineStart + after, line[before..after],
                        currentPage is null ? null : "PDF page " + currentPage);
                    if (!_hits.TryGetValue(key, out var collection))
                        _hits[key] = collection = [];
                    if (!_sourceToKeys.TryGetValue(passage.SourceId, out var sourceKeys))
                        _sourceToKeys[passage.SourceId] = sourceKeys = new(StringComparer.Ordinal);
                    sourceKeys.Add(key);
                    _labels.TryAdd(key, (canonical, kind));
                    // Offsets are absolute: the line's base plus the match position.
                    collection.Add(new(citation, originalBytes, baseOffset + lineStart + match.Index, baseOffset + lineStart + match.Index + match.Length));
                }
            }
            // Skips the newline; when the last passage has no newline, lineEnd equals text.Length
            // and the loop ends.
            lineStart = lineEnd + 1;
        }
    }

    public string? Location(string source, string version, int offset)
    {
        if (!_pages.TryGetValue(source, out var pages)) return null;
        // Picks the last marker of this version at or before the offset. With no marker the
        // default tuple has a null Page, so the result is null.
        var match = pages.Where(item => item.Version == version && item.End <= offset).LastOrDefault();
        return match.Page is null ? null : "PDF page " + match.Page;
    }

    /// <summary>
    /// An unknown key gives an empty list, not an exception.
    /// </summary>
    public IReadOnlyList<EvidenceConnectionHit> Hits(string key)
        => _hits.TryGetValue(key, out var value) ? value : [];

    public IReadOnlyList<EvidenceConnection> Connections(string? source = null)
    {
        IEnumerable<string> keys = source is null
            ? _hits.Keys
            : (_sourceToKeys.TryGetValue(source, out var sourceKeys) ? sourceKeys : []);
        return keys.Select(key =>
        {
            var hits = _hits[key];
            var label = _labels[key];
            // Distinct originals are counted, falling back to the version string when
            // OriginalBytes is null.
            int availableVersions = hits.Select(hit => hit.OriginalBytes ?? hit.Citation.Version)
                .Distinct(StringComparer.Ordinal)
                .Count();
            // Parses the number after "PDF page ", with 0 for hits that have no page. Max cannot
            // throw here because every key has a hit.
            int deepestPage = hits.Select(hit =>
            {
                string? location = hit.Citation.Location;
                return location is not null
                    && int.TryParse(location.AsSpan("PDF page ".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int page) ? page : 0;
            }).Max();
            // Results keep only Sources above one. They are sorted by Sources descending, then
            // identifiers before amounts, then deeper page first, then key ordinal.
            return new EvidenceConnection(key, label.Canonical, label.Kind, availableVersions, hits.Count, deepestPage);
        })
            .Where(item => item.Sources > 1)
            .OrderByDescending(item => item.Sources)
            .ThenBy(item => item.Kind == "Identifier" ? 0 : 1)
            .ThenByDescending(item => item.DeepestPage)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Counts the leading letters of the uppercased text. Without a separator, it allows at most 5
    /// letters and at least 5 digits, and 6 digits when there are 5 letters. So "INV12345" passes,
    /// while "INV1234" and "ABCDE12345" fail. With a separator, "ABCD/1234" fails but "ABC/1234"
    /// passes. With no letters, a year pair like "2019-2020" fails.
    /// </summary>
    internal static bool IsMeaningfulIdentifier(string canonical)
    {
        if (string.IsNullOrWhiteSpace(canonical) || canonical.Length < 5) return false;
        int letters = 0;
        while (letters < canonical.Length && char.IsLetter(canonical[letters])) letters++;
        bool compound = canonical.IndexOfAny(['-', '/']) >= 0;
        if (letters > 0)
        {
            string prefix = canonical[..letters];
            if (NoiseIdentifierPrefixes.Contains(prefix)) return false;
            if (!compound)
            {
                int digits = canonical.Length - letters;
                if (letters > 5 || digits < 5) return false;
                if (letters == 5 && digits < 6) return false;
            }
            else
            {
                if (letters > 5) return false;
                if (canonical.Contains('/') && letters > 3 && !canonical.Contains('-')) return false;
            }
        }
        else if (canonical.Length == 9 && canonical[4] is '-' or '/' &&
                 int.TryParse(canonical.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int left) &&
                 int.TryParse(canonical.AsSpan(5, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int right) &&
                 left is >= 1900 and <= 2099 && right is >= 1900 and <= 2099) return false;
        return true;
    }

    /// <summary>
    /// Compared ordinally against the exact run of leading letters, which is already uppercase.
    /// </summary>
    private static readonly HashSet<string> NoiseIdentifierPrefixes = new(StringComparer.Ordinal)
    {
        "DATED", "DATE", "PAGE", "PAGES", "LINE", "LINES", "PHONE", "FAX", "TEL", "EXT",
        "SUITE", "STE", "BOX", "UNIT", "APT", "FLOOR", "BLDG", "ROOM", "FILE", "COPY",
        "DRAFT", "ITEM", "PART", "RULE", "CODE", "FORM", "YEAR", "MONTH", "WEEK", "DAYS",
        "TIME", "TOTAL", "NET", "TAX", "FEE", "CHECK", "PAID", "DUE", "SENT", "FROM",
        "MAIL", "EMAIL", "COUNTER", "SIGNED", "FILED", "ENTER", "ORDER", "STATE", "COUNTY",
        "CITY", "ZIP", "USA", "NORTH", "SOUTH", "EAST", "WEST", "ROAD", "AVE", "BLVD",
        "STREET", "DRIVE", "LANE", "COURT", "HTTP", "HTTPS", "UTF", "ISO", "MIME", "JAN",
        "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "SEPT", "OCT", "NOV", "DEC",
        "JANUARY", "FEBRUARY", "MARCH", "APRIL", "JUNE", "JULY", "AUGUST", "SEPTEMBER",
        "OCTOBER", "NOVEMBER", "DECEMBER", "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN",
        "ARIZONA", "CALIFORNIA", "COLORADO", "FLORIDA", "GEORGIA", "ILLINOIS", "INDIANA",
        "MICHIGAN", "MINNESOTA", "NEVADA", "NEWYORK", "OREGON", "TEXAS", "UTAH", "VIRGINIA",
        "WASHINGTON"
    };
}
