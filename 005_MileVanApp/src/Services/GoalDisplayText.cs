using SydeTor.Coding.Observability;

namespace MileVan.App.Services;

/// <summary>Desktop natural-language presentation that intentionally remains outside the engine.</summary>
public static class GoalDisplayText
{
    /// <summary>
    /// Uses the first line of the preferred text, or of the fallback when the preferred text is blank.
    /// </summary>
    public static string Title(string? preferred, string? fallback = null)
    {
        var text = string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        if (string.IsNullOrWhiteSpace(text)) return "Ongoing work";
        // This takes the first non-empty line.
        var line = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // Whitespace runs collapse to single spaces, e.g. "fix \t  bug" becomes "fix bug".
        var title = string.Join(' ', GoalProgressView.Text(line, 1000).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return title.Length != 0 ? Preview(title, 88) : "Ongoing work";
    }

    public static string Preview(string? value, int maximum = 280)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(value);
        // The maximum counts text elements, not UTF-16 chars.
        if (boundaries.Length <= maximum) return value;
        // Keep previews on a word boundary without
        // slicing through a surrogate pair or combining sequence.
        var cut = boundaries[maximum];
        // This searches from cut - 1 back to the start.
        var wordBoundary = value.LastIndexOf(' ', cut - 1, cut);
        // The cut backs up to a space only if that keeps two thirds. With cut 90, a space at index
        // 60 or later is used.
        if (wordBoundary >= cut * 2 / 3) cut = wordBoundary;
        return value[..cut].TrimEnd() + "…";
    }
}
