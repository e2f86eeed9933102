/*
 * Checks rendering a filing draft to Word and PDF. The Word package's text reads back with the
 * case number, and each paragraph is followed by its cited pinpoint. Its styles hold run and
 * paragraph defaults in the document defaults. The PDF, drawn with the machine's DejaVu fonts,
 * reads back with its text and one page record per page, and a font from a different family is
 * refused.
 */
using System.IO.Compression;
using System.Xml.Linq;
using SydeTor.Knowledge;
using UglyToad.PdfPig;

namespace MileVan.Tests.Knowledge;

public class FilingDocumentTests
{
    /// <summary>
    /// Only the first paragraph cites c1, so it is the one expected to end with that citation's
    /// pinpoint.
    /// </summary>
    private static FilingProposal Draft() => new(
        Court: "Superior Court of the County",
        CaseNumber: "24-CV-0117",
        Caption: "Dana Reyes v. Northwind Rentals",
        FilingType: "Complaint for Return of Deposit",
        FilingParty: "Dana Reyes",
        Capacity: "Plaintiff",
        Relief: "Return of the deposit",
        Paragraphs:
        [
            new("p1", "Facts", "The landlord kept the full deposit of $1,200 after move-out.", "fact", ["c1"]),
            new("p2", "Facts", "No itemized statement was sent within 21 days.", "fact", []),
        ],
        Citations: [new("c1", "document", "lease.pdf", "v1", 0, 10, "deposit", "Lease § 4")],
        Requirements: [],
        Arguments: [],
        Exhibits: [],
        Layout: new FilingLayout("DejaVu Sans", 24, 12240, 15840, 1440, 1440, 1440, 1440, 480, NumberLines: true),
        FilerContactLines: ["Dana Reyes, in pro per"]);

    [Fact]
    public void A_word_filing_reads_back_with_its_text_and_pinpoints()
    {
        var bytes = FilingWordDocument.Render(Draft());

        using var package = new ZipArchive(new MemoryStream(bytes));
        using var reader = new StreamReader(package.GetEntry("word/document.xml")!.Open());
        // The main document part is read as text the same way evidence documents are read.
        var text = WordEvidenceText.ReadPart(reader.ReadToEnd(), "word/document.xml");
        Assert.Contains("Case No. 24-CV-0117", text);
        // The citation's label follows the paragraph text in parentheses.
        Assert.Contains("The landlord kept the full deposit of $1,200 after move-out. (Lease § 4)", text);
    }

    [Fact]
    public void A_word_filings_paragraph_defaults_sit_in_its_document_defaults()
    {
        using var package = new ZipArchive(new MemoryStream(FilingWordDocument.Render(Draft())));
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var styles = XDocument.Load(package.GetEntry("word/styles.xml")!.Open()).Root!;

        // The defaults must appear in this order: run properties first, then paragraph properties.
        Assert.Equal(["rPrDefault", "pPrDefault"], styles.Element(w + "docDefaults")!.Elements().Select(e => e.Name.LocalName));
    }

    [Fact]
    public async Task A_pdf_filing_in_the_callers_font_reads_back_with_its_text()
    {
        var draft = Draft();
        // The fonts are read for the layout's own family, so the PDF is drawn in the caller's
        // font.
        var fonts = await new MachineFontSource().ReadAsync(draft.Layout!.FontFamily);

        var result = FilingPdfDocument.Render(draft, fonts);

        using var pdf = PdfDocument.Open(result.Bytes);
        // Page text is read without word spaces, so it is compared with spaces removed.
        var text = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
        Assert.Contains("ComplaintforReturnofDeposit", text);
        Assert.Contains("Noitemizedstatementwassentwithin21days.", text);
        // The renderer reports one entry for each page it wrote.
        Assert.Equal(pdf.NumberOfPages, result.Pages.Count);
    }

    [Fact]
    public async Task A_font_of_another_family_is_refused_rather_than_substituted()
    {
        var fonts = await new MachineFontSource().ReadAsync("DejaVu Sans");

        // The regular DejaVu Sans face is checked against a request for another family and must be
        // rejected.
        Assert.Throws<InvalidDataException>(() => FilingPdfDocument.CheckFont(fonts.Regular, "Times New Roman", bold: false));
    }

    /// <summary>Reads a family's regular and bold faces from the machine's DejaVu fonts (fonts-dejavu-core, which .ci/run installs).</summary>
    private sealed class MachineFontSource : IFilingFontSource
    {
        public Task<FilingPdfDocument.Fonts> ReadAsync(string family, CancellationToken ct = default)
        {
            // Spaces are dropped from the family name to form the file stem, so DejaVu Sans maps
            // to DejaVuSans.ttf and DejaVuSans-Bold.ttf.
            var stem = Path.Combine("/usr/share/fonts/truetype/dejavu", family.Replace(" ", ""));
            return Task.FromResult(new FilingPdfDocument.Fonts(File.ReadAllBytes(stem + ".ttf"), File.ReadAllBytes(stem + "-Bold.ttf")));
        }
    }
}
