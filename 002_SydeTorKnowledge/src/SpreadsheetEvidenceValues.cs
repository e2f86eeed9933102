/*
 * Turns a raw spreadsheet cell value and its number format into a readable date, time-of-day or
 * elapsed-time description, or null when the format is not temporal. A small table supplies format
 * strings for built-in format ids. TemporalInterpretation first splits the format into semicolon
 * sections, picks one by bracketed conditions or by the sign of the value, and reduces that
 * section to lowercase tokens. It then classifies the section by its h, s, y, d and m letters and
 * converts the serial value from the 1900 or 1904 date system. Results are plain descriptive
 * strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SydeTor.Knowledge;

/// <summary>
/// Small deterministic conversions used by spreadsheet enrichment.  The IDs and
/// examples follow ECMA-376 and Microsoft's documented built-in date table.
/// </summary>
public static class SpreadsheetEvidenceValues
{
    /// <summary>
    /// Any id outside the listed date and time ids returns null, including every general and
    /// numeric format id.
    /// </summary>
    public static string? BuiltInFormat(uint id) => id switch
    {
        14 => "mm-dd-yy", 15 => "d-mmm-yy", 16 => "d-mmm", 17 => "mmm-yy",
        18 => "h:mm AM/PM", 19 => "h:mm:ss AM/PM", 20 => "h:mm", 21 => "h:mm:ss",
        22 => "m/d/yy h:mm", 45 => "mm:ss", 46 => "[h]:mm:ss", 47 => "mmss.0",
        _ => null
    };

    public static string? TemporalInterpretation(string? raw, string? format, bool date1904)
    {
        // A blank format, a raw value that does not parse with the invariant culture, or NaN or
        // infinity all give null.
        if (string.IsNullOrWhiteSpace(format) || !double.TryParse(raw, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            return null;
        }
        var sections = new System.Collections.Generic.List<string>();
        var part = new StringBuilder();
        var literal = false;
        // A backslash copies itself and the next character, quotes toggle literal mode, and only
        // semicolons outside quotes start a new section. "0;[Red]-0" yields two sections.
        for (var i = 0; i < format.Length; i++)
        {
            var c = format[i];
            if (c == '\\' && i + 1 < format.Length)
            {
                part.Append(c).Append(format[++i]);
            }
            else if (c == '"')
            {
                literal = !literal;
                part.Append(c);
            }
            else if (c == ';' && !literal)
            {
                sections.Add(part.ToString());
                part.Clear();
            }
            else
            {
                part.Append(c);
            }
        }
        sections.Add(part.ToString());
        // Each section keeps only its first bracketed comparison, such as "[<1]". Colour brackets
        // do not match.
        var conditions = System.Linq.Enumerable.Select(sections, static s =>
            Regex.Match(s, @"\[(<=|>=|<>|=|<|>)(-?\d+(?:\.\d+)?)\]", RegexOptions.CultureInvariant)).ToArray();
        string? selected = null;
        if (conditions.Any(static c => c.Success))
        {
            // Only the first three sections are tested. A section without a condition is taken as
            // the fallback once reached, and if nothing matches, selected stays null and the
            // method returns null. With "[<1]h:mm;[h]:mm", the value 0.5 picks the first section.
            for (var i = 0; i < Math.Min(3, sections.Count); i++)
            {
                if (!conditions[i].Success) { selected = sections[i]; break; }
                var threshold = double.Parse(conditions[i].Groups[2].Value, CultureInfo.InvariantCulture);
                var matches = conditions[i].Groups[1].Value switch
                {
                    "<" => value < threshold,
                    ">" => value > threshold,
                    "<=" => value <= threshold,
                    ">=" => value >= threshold,
                    "<>" => value != threshold,
                    _ => value == threshold
                };
                if (matches) { selected = sections[i]; break; }
            }
        }
        else
        {
            // Without conditions, a negative value uses the second section and zero uses the
            // third, when those exist; otherwise the first. "yyyy-mm-dd;;" with 0 selects an empty
            // section, which has no tokens and yields null.
            selected = sections[value < 0 && sections.Count > 1 ? 1 : value == 0 && sections.Count > 2 ? 2 : 0];
        }
        if (selected == null) return null;
        var tokens = new StringBuilder();
        var quoted = false;
        var hasElapsed = false;
        for (var i = 0; i < selected.Length; i++)
        {
            var c = selected[i];
            if (c == '"') { quoted = !quoted; continue; }
            if (quoted) continue;
            // Quoted text is dropped, and '*', '\' and '_' are skipped together with the character
            // after them.
            if (c is '*' or '\\' or '_') { i++; continue; }
            if (c == '[')
            {
                // An unclosed bracket makes the format unreadable, so the method returns null.
                // Only all-h, all-m or all-s bracket contents such as [h] or [mm] are kept, as
                // elapsed tokens.
                var end = selected.IndexOf(']', i + 1);
                if (end < 0) return null;
                var token = selected[(i + 1)..end].ToLowerInvariant();
                if (Regex.IsMatch(token, @"^(h+|m+|s+)$"))
                {
                    hasElapsed = true;
                    tokens.Append(token);
                }
                i = end;
            }
            else
            {
                tokens.Append(char.ToLowerInvariant(c));
            }
        }
        var normalized = tokens.ToString();
        var hasTime = normalized.Contains('h') || normalized.Contains('s');
        // 'm' counts as a month only when no h or s is present, so "h:mm" is a time and "mm-dd-yy"
        // is a date.
        var hasDate = normalized.Contains('y') || normalized.Contains('d') || (normalized.Contains('m') && !hasTime);
        try
        {
            // Elapsed formats take precedence over date and time: 1.5 becomes "elapsed time
            // 1.12:00:00".
            if (hasElapsed) return "elapsed time " + TimeSpan.FromDays(value).ToString("c", CultureInfo.InvariantCulture);
            if (hasDate)
            {
                if (value < 0) return "date cannot be interpreted as a supported Excel calendar date";
                if (!date1904 && value < 1) return "Excel day zero is not a calendar date";
                // In the 1900 system, serial 60 is reported as the fictitious leap day instead of
                // being converted.
                if (!date1904 && Math.Floor(value) == 60) return "1900-02-29 (Excel fictitious leap day, not a real calendar date)";
                // Below 60 the epoch 1899-12-31 maps 1 to 1900-01-01. From 61 the epoch 1899-12-30
                // absorbs the fake day, so 61 maps to 1900-03-01. In the 1904 system, 0 maps to
                // 1904-01-01.
                var epoch = date1904 ? new DateTime(1904, 1, 1) :
                    value < 60 ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30);
                var date = epoch.AddDays(value);
                // A format with time letters, or a fractional serial, produces a full timestamp
                // with seven fractional-second digits; otherwise only the date is shown.
                var pattern = hasTime || value != Math.Floor(value) ? "yyyy-MM-dd'T'HH:mm:ss.fffffff" : "yyyy-MM-dd";
                return "date " + date.ToString(pattern, CultureInfo.InvariantCulture);
            }
            // Only the fractional part is used: 2.75 gives "time of day 18:00:00".
            if (hasTime) return "time of day " + TimeSpan.FromDays(value - Math.Floor(value)).ToString("c", CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // Serials too large for DateTime.AddDays or TimeSpan.FromDays are reported as a
            // message instead of an exception.
            return "temporal value is outside the representable range";
        }
        // Reached when the section has no date, time or elapsed tokens, as with "0.00".
        return null;
    }
}
