/*
 * Renders a filing proposal into a PDF with embedded regular and bold TrueType faces, then reopens
 * the built bytes to prove what was written. Render checks the layout and both fonts through
 * CheckFont and converts twip geometry to points. It lays out contact lines, the court heading, a
 * split or stacked caption, headings and numbered paragraphs, then adds page labels. Its local
 * functions share page, y and lineNumber, so NewPage must run before Measure or Put. Each page's
 * extracted letters are then compared, ignoring whitespace, with the composed text and markers,
 * and the whole document with ExpectedText.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Names;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Writer;

namespace SydeTor.Knowledge;

public static class FilingPdfDocument
{
    public sealed record Fonts(byte[] Regular, byte[] Bold);
    /// <summary>
    /// Page is 1-based; Lines counts only body lines written through Put, not line-number or page
    /// markers.
    /// </summary>
    public sealed record PageProof(int Page, string Text, int Lines);
    public sealed record Result(byte[] Bytes, IReadOnlyList<PageProof> Pages);

    /// <summary>
    /// Every layout, font, glyph, fit or verification failure surfaces as InvalidDataException;
    /// cancellation is checked on each new page, wrap step, paragraph and page label.
    /// </summary>
    public static Result Render(FilingProposal draft, Fonts fonts, CancellationToken ct = default)
    {
        var layout = draft.Layout ?? throw new InvalidDataException("A checked layout is required.");
        // Both faces are parsed and checked before anything is embedded, so a rejected font never
        // reaches the builder.
        TrueTypeFont regular = CheckFont(fonts.Regular, layout.FontFamily, false);
        TrueTypeFont bold = CheckFont(fonts.Bold, layout.FontFamily, true);
        using var builder = new PdfDocumentBuilder();
        var regularId = builder.AddTrueTypeFont(fonts.Regular);
        var boldId = builder.AddTrueTypeFont(fonts.Bold);
        // Twips convert at 20 per point, e.g. 12240 twips wide gives 612 points; right and top
        // become coordinates from the page's left and bottom edges.
        double width = layout.PageWidthTwips / 20d, height = layout.PageHeightTwips / 20d;
        double left = layout.LeftMarginTwips / 20d, right = width - layout.RightMarginTwips / 20d;
        double top = height - layout.TopMarginTwips / 20d, bottom = layout.BottomMarginTwips / 20d;
        double size = layout.FontHalfPoints / 2d;
        // The taller of the two faces sets one baseline grid for regular and bold text alike.
        double lineHeight = Math.Max(Metrics(regular), Metrics(bold));
        if (lineHeight < size || !double.IsFinite(lineHeight)) throw new InvalidDataException("Invalid font line metrics.");
        if (size <= 0 || right <= left || top - bottom < size * 2 || layout.LineSpacing <= 0 || layout.CaptionLineSpacing <= 0)
            throw new InvalidDataException("The selected layout cannot contain text.");
        // The tuples are value types, so Put replaces the last entry with an updated copy to bump
        // Lines; Markers collects line numbers and page labels that sit outside the body.
        var pages = new List<(PdfPageBuilder Page, StringBuilder Text, List<string> Markers, int Lines)>();
        PdfPageBuilder? page = null;
        double y = 0; int lineNumber = 0;
        // Duplicate citation ids throw here, and a paragraph citing an unknown id throws on lookup
        // below.
        var citations = draft.Citations.ToDictionary(c => c.Id, StringComparer.Ordinal);
        double Metrics(TrueTypeFont font)
        {
            var metrics = font.TableRegister.HorizontalHeaderTable;
            // Worked example: ascent 1825, descent -443, line gap 87, 2048 units per em at 12 pt
            // gives 12 × 2355 / 2048 ≈ 13.8 points.
            return size * (metrics.Ascent - metrics.Descent + metrics.LineGap) / font.TableRegister.HeaderTable.UnitsPerEm;
        }
        // The first baseline sits one font size below the top margin, and line numbering restarts
        // on every page.
        void NewPage() { ct.ThrowIfCancellationRequested(); page = builder.AddPage(width, height); y = top - size; lineNumber = 0; pages.Add(new(page, new(), new(), 0)); }
        double Measure(string text, PdfDocumentBuilder.AddedFont font)
        {
            // Glyph 0 is the missing-glyph slot, so any character the face cannot draw fails here
            // instead of rendering as a box.
            TrueTypeFont face = font.Equals(boldId) ? bold : regular;
            foreach (var rune in text.EnumerateRunes())
                if (!face.TableRegister.CMapTable.TryGetGlyphIndex(rune.Value, out var glyph) || glyph == 0) throw new InvalidDataException($"The selected font has no glyph for U+{rune.Value:X4}.");
            var measured = page!.MeasureText(text, size, new PdfPoint(0, 0), font);
            // Width is the farther of the last letter's baseline end and the rightmost glyph box;
            // empty text measures 0.
            return measured.Count == 0 ? 0 : Math.Max(measured[^1].EndBaseLine.X, measured.Max(l => l.BoundingBox.Right));
        }
        List<string> Wrap(string text, PdfDocumentBuilder.AddedFont font, double available)
        {
            var lines = new List<string>();
            // Line endings are unified and tabs become single spaces; each hard line wraps
            // separately and an empty one stays an empty line.
            foreach (var rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
            {
                var remainder = rawLine;
                if (remainder.Length == 0) { lines.Add(""); continue; }
                while (remainder.Length > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    if (Measure(remainder, font) <= available) { lines.Add(remainder); break; }
                    var boundaries = new List<int> { 0 };
                    // Offsets mark every rune start plus the end, so "ab😀" yields 0, 1, 2, 4 and
                    // no cut can split a surrogate pair.
                    foreach (var rune in remainder.EnumerateRunes()) boundaries.Add(boundaries[^1] + rune.Utf16SequenceLength);
                    int lo = 0, hi = boundaries.Count - 1;
                    // Binary search for the longest rune prefix that fits; mid rounds up so lo
                    // always advances and the loop ends.
                    while (lo < hi) { int mid = lo + (hi - lo + 1) / 2; if (Measure(remainder[..boundaries[mid]], font) <= available) lo = mid; else hi = mid - 1; }
                    int count = boundaries[lo];
                    if (count == 0) throw new InvalidDataException("A character cannot fit the selected text column.");
                    // Searches backward over the whole fitting prefix; a space at index 0 or none
                    // means a hard cut at count. Example: "alpha beta gamma" fitting 12 chars
                    // breaks at the space at 10, giving "alpha beta" and then "gamma".
                    int break_ = remainder.LastIndexOf(' ', count - 1, count);
                    int cut = break_ > 0 ? break_ : count;
                    if (cut < remainder.Length && char.IsHighSurrogate(remainder[cut - 1])) cut--;
                    if (cut == 0) throw new InvalidDataException("A complete character cannot fit the selected text column.");
                    // Leading spaces are trimmed so continuation lines start flush with the
                    // margin.
                    lines.Add(remainder[..cut]); remainder = remainder[cut..].TrimStart(' ');
                }
            }
            return lines;
        }
        void Put(string text, double x, double baseline, PdfDocumentBuilder.AddedFont font)
        {
            page!.AddText(text, size, new(x, baseline), font);
            pages[^1].Text.Append(text); pages[^1] = pages[^1] with { Lines = pages[^1].Lines + 1 };
        }
        void Paragraph(string text, bool isBold, int lineSpacing, bool centered = false, bool keepNext = false, bool number = false)
        {
            var font = isBold ? boldId : regularId;
            var lines = Wrap(text, font, right - left);
            // Spacing is in 240ths of a line: 240 single, 480 double, so 13.8 at 480 advances 27.6
            // points.
            double advance = lineHeight * lineSpacing / 240;
            if (advance < size) throw new InvalidDataException("The selected line spacing would overlap text.");
            // A keep-with-next paragraph starts a new page unless it and two more lines fit above
            // the bottom margin.
            if (keepNext && y - advance * (lines.Count + 2) < bottom) NewPage();
            for (int index = 0; index < lines.Count; index++)
            {
                // The 0.3 × size allowance leaves room for descenders below the last baseline.
                if (y - size * .3 < bottom) NewPage();
                // Lines that fit from the current baseline, e.g. y 100, bottom 72, size 12,
                // advance 14 gives floor(24.4 / 14) + 1 = 2.
                int fit = (int)Math.Floor((y - bottom - size * .3) / advance) + 1;
                int remaining = lines.Count - index;
                // Avoids a lone first line at a page foot and, when three lines remain but two
                // fit, moves all three so one line is not stranded on the next page.
                if ((index == 0 && remaining > 1 && fit == 1) || (remaining == 3 && fit == 2)) NewPage();
                string line = lines[index];
                if (number)
                {
                    string marker = (++lineNumber).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Numbers are right-aligned 12 points left of the body margin, where
                    // verification treats them as markers.
                    double markerX = left - 12 - Measure(marker, regularId);
                    if (markerX < 0) throw new InvalidDataException("The left margin has no room for line numbering.");
                    page!.AddText(marker, size, new(markerX, y), regularId);
                    pages[^1].Markers.Add(marker);
                }
                Put(line, centered ? left + (right - left - Measure(line, font)) / 2 : left, y, font);
                y -= advance;
            }
        }
        // Computed from the draft alone so the final check compares the PDF against content
        // independent of layout.
        string expectedText = ExpectedText(draft);
        NewPage();
        foreach (string contact in draft.FilerContactLines ?? []) Paragraph(contact, false, layout.CaptionLineSpacing);
        y -= layout.CourtSpaceBeforeTwips / 20d;
        // Requires room for roughly three lines after the spacing so the court heading and caption
        // can begin on this page.
        if (y - lineHeight * 3 < bottom) throw new InvalidDataException("The selected space before the court heading leaves no room for the caption.");
        Paragraph(draft.Court, false, layout.CaptionLineSpacing, true);
        if (layout.SplitCaption)
        {
            // Caption and case/filing-type columns split at the page centre with an 8 point gutter
            // on each side.
            double divider = (left + right) / 2;
            var captionLines = Wrap(draft.Caption, regularId, divider - left - 8);
            var sideLines = Wrap("Case No. " + draft.CaseNumber, regularId, right - divider - 8).Select(t => (Text: t, Bold: false))
                .Concat(Wrap(draft.FilingType, boldId, right - divider - 8).Select(t => (Text: t, Bold: true))).ToArray();
            double advance = lineHeight * layout.CaptionLineSpacing / 240d;
            double captionHeight = Math.Max(captionLines.Count, sideLines.Length) * advance;
            // A caption taller than an empty page's body would never fit, so it fails rather than
            // paging.
            if (captionHeight > top - bottom - size) throw new InvalidDataException("The caption does not fit its selected page geometry.");
            if (y - captionHeight < bottom) NewPage();
            double captionTop = y;
            foreach (string captionLine in captionLines) { Put(captionLine, left, y, regularId); y -= advance; }
            // Both columns start from the same top baseline.
            y = captionTop;
            foreach (var side in sideLines) { Put(side.Text, divider + 8, y, side.Bold ? boldId : regularId); y -= advance; }
            // The rule runs from one size above the first baseline to just below the last line,
            // since captionTop - captionHeight + advance is that line's baseline.
            page!.DrawLine(new(divider, captionTop + size), new(divider, captionTop - captionHeight + advance - size * .2), .5);
            // Leaves one blank advance below the taller column.
            y = captionTop - captionHeight - advance;
        }
        else
        {
            Paragraph(draft.Caption, false, layout.CaptionLineSpacing);
            Paragraph("Case No. " + draft.CaseNumber, false, layout.CaptionLineSpacing);
            Paragraph(draft.FilingType, true, layout.CaptionLineSpacing, true);
        }
        string? previousHeading = null;
        foreach (var item in draft.Paragraphs)
        {
            ct.ThrowIfCancellationRequested();
            // A heading prints only when it changes and is not blank, and is kept with the
            // paragraph that follows.
            if (item.Heading != previousHeading && !string.IsNullOrWhiteSpace(item.Heading))
                Paragraph(item.Heading, true, layout.LineSpacing, keepNext: true);
            previousHeading = item.Heading;
            string marker = string.Join("; ", item.CitationIds.Select(id => citations[id].Pinpoint));
            Paragraph(item.Text + (marker.Length == 0 ? "" : " (" + marker + ")"), false, layout.LineSpacing, number: layout.NumberLines);
        }
        // Labels are added after layout so every page exists; they are centred at half the bottom
        // margin, below the body area.
        for (int index = 0; index < pages.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            string marker = "Page " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            double markerWidth = Measure(marker, regularId);
            if (bottom < size * 2) throw new InvalidDataException("The bottom margin has no room for page numbering.");
            pages[index].Page.AddText(marker, size, new((width - markerWidth) / 2, bottom / 2), regularId);
            pages[index].Markers.Add(marker);
        }
        var bytes = builder.Build();
        // Reopening the built bytes checks what a reader actually extracts, not what was
        // requested.
        using var document = PdfDocument.Open(bytes);
        if (document.NumberOfPages != pages.Count) throw new InvalidDataException("The rendered page inventory changed.");
        var proofs = new List<PageProof>();
        var all = new StringBuilder();
        for (int index = 0; index < pages.Count; index++)
        {
            var pdfPage = document.GetPage(index + 1);
            // Body letters start at or right of the left margin and at or above the bottom margin;
            // line numbers and page labels fall outside this set.
            var expected = pdfPage.Letters.Where(l => l.StartBaseLine.X >= left - .1 && l.StartBaseLine.Y >= bottom).ToArray();
            if (expected.Any(l => l.BoundingBox.Left < left - .5 || l.BoundingBox.Right > right + .5 || l.BoundingBox.Bottom < bottom - .5 || l.BoundingBox.Top > top + .5))
                throw new InvalidDataException("Rendered text crosses the selected margins.");
            string text = string.Concat(expected.Select(l => l.Value));
            // Whitespace is stripped because extracted spacing differs from the composed strings.
            if (Normalize(text) != Normalize(pages[index].Text.ToString()))
                throw new InvalidDataException("Rendered page text differs from the composed text.");
            var unexpected = string.Concat(pdfPage.Letters.Except(expected).Select(l => l.Value));
            // Letters outside the body must match the recorded markers, in order, and nothing
            // else.
            if (Normalize(unexpected) != Normalize(string.Concat(pages[index].Markers)))
                throw new InvalidDataException("Unexpected content appears outside the body.");
            all.Append(text); proofs.Add(new PageProof(index + 1, text, pages[index].Lines));
        }
        // Catches any paragraph, heading or caption text dropped across page boundaries.
        if (Normalize(all.ToString()) != Normalize(expectedText)) throw new InvalidDataException("The PDF does not contain every filing paragraph.");
        return new Result(bytes, proofs);
    }

    /// <summary>
    /// Mirrors Render's order and heading rule without layout, so both must change together.
    /// </summary>
    private static string ExpectedText(FilingProposal draft)
    {
        var text = new StringBuilder();
        foreach (string line in draft.FilerContactLines ?? [])
            text.Append(line);
        text.Append(draft.Court).Append(draft.Caption).Append("Case No. ").Append(draft.CaseNumber).Append(draft.FilingType);
        var citations = draft.Citations.ToDictionary(c => c.Id, StringComparer.Ordinal);
        string? previous = null;
        foreach (var paragraph in draft.Paragraphs)
        {
            if (paragraph.Heading != previous && !string.IsNullOrWhiteSpace(paragraph.Heading)) text.Append(paragraph.Heading);
            previous = paragraph.Heading; text.Append(paragraph.Text);
            string id = string.Join("; ", paragraph.CitationIds.Select(id => citations[id].Pinpoint));
            if (id.Length > 0) text.Append(" (").Append(id).Append(')');
        }
        return text.ToString();
    }

    /// <summary>Accepts a font only when PDF metadata and the built-in font program permit embedding.</summary>
    public static TrueTypeFont CheckFont(byte[] bytes, string family, bool bold)
    {
        var font = TrueTypeFontParser.Parse(new TrueTypeDataBytes(bytes));
        var tables = font.TableRegister;
        if (tables.NameTable?.NameRecords is null || tables.Os2Table is null) throw new InvalidDataException("The selected font has no complete family and embedding metadata.");
        // The family matches either the name table's family name or a typographic family record
        // (name ID 16).
        bool nameOk = string.Equals(tables.NameTable.FontFamilyName, family, StringComparison.OrdinalIgnoreCase) || tables.NameTable.NameRecords.Any(n => n is not null && n.NameId == 16 && string.Equals(n.Value, family, StringComparison.OrdinalIgnoreCase));
        // A match through name ID 16 alone also requires the normal width class 5.
        bool widthOk = string.Equals(tables.NameTable.FontFamilyName, family, StringComparison.OrdinalIgnoreCase) || tables.Os2Table.WidthClass == 5;
        // Regular must weigh 400 and bold 700, and the italic bit of fsSelection must be clear.
        if (!nameOk || !widthOk || tables.Os2Table.WeightClass != (bold ? 700 : 400) || (tables.Os2Table.FontSelectionFlags & 1) != 0) throw new InvalidDataException("The selected font family/style is unavailable; substitution is not permitted.");
        // The fsType mask rejects restricted-licence embedding (bit 1), no-subsetting (bit 8) and
        // bitmap-only embedding (bit 9).
        if ((tables.Os2Table.TypeFlags & 0b11_0000_0010) != 0) throw new InvalidDataException("The selected font does not permit this PDF embedding mode.");
        using var test = new PdfDocumentBuilder();
        IReadOnlyList<string> reasons = Array.Empty<string>();
        // PdfPig's own embedding check must also pass; its reasons are reported in the error.
        if (!test.CanUseTrueTypeFont(bytes, out reasons)) throw new InvalidDataException("The selected font cannot be embedded: " + string.Join("; ", reasons));
        return font;
    }

    /// <summary>
    /// Removes every whitespace character so comparisons ignore line breaks and spacing from
    /// extraction.
    /// </summary>
    private static string Normalize(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
}
