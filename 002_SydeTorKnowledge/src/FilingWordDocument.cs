/*
 * Renders a FilingProposal as a minimal WordprocessingML package held in memory and returns its
 * bytes. Render first builds the body in a fixed order: contact lines, court, then a caption
 * block. The caption is a two-cell table or stacked paragraphs. Then come the body paragraphs with
 * their headings and the closing section properties. Styles and a page-number footer are built
 * separately. All parts are zipped together with the content types and relationship files that
 * link document.xml to styles.xml and footer1.xml.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace SydeTor.Knowledge;

public static class FilingWordDocument
{
    /// <summary>
    /// WordprocessingML main namespace, used for every element and attribute built by Element and
    /// Value.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Relationships namespace, used for r:id attributes. It is also the prefix of every
    /// relationship Type URI.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private static XElement Element(string name, params object[] values) => new(W + name, values);
    private static XElement Value(string name, object value) => Element(name, new XAttribute(W + "val", value));
    /// <summary>
    /// xml:space="preserve" keeps leading and trailing spaces in the run text.
    /// </summary>
    private static XElement Text(string value) => Element("r", Element("t", new XAttribute(XNamespace.Xml + "space", "preserve"), value));

    public static byte[] Render(FilingProposal draft)
    {
        // A missing layout throws before any part is built, since page size, fonts and spacing all
        // come from it.
        var layout = draft.Layout ?? throw new ArgumentException("Filing layout is required.");
        // Ordinal, case-sensitive lookup by citation id. Duplicate ids make ToDictionary throw.
        var citations = draft.Citations.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var body = Element("body");
        XElement Para(string text, string style = "Normal", XElement? target = null)
        {
            // Line-number suppression is the inverse of NumberLines, so paragraphs are suppressed
            // only when line numbering is off.
            var paragraph = Element("p", Element("pPr", Value("pStyle", style), Value("suppressLineNumbers", !layout.NumberLines)));
            // CRLF and lone CR are normalised to LF. Each line becomes its own run, with a break
            // between runs inside one paragraph. For example, "a\r\nb" gives run "a", a break,
            // then run "b".
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    paragraph.Add(Element("r", Element("br")));
                }
                paragraph.Add(Text(lines[i]));
            }
            (target ?? body).Add(paragraph);
            return paragraph;
        }

        // A null contact list is treated as empty.
        foreach (var line in draft.FilerContactLines ?? [])
        {
            Para(line, "Contact");
        }
        Para(draft.Court, "Court");
        if (layout.SplitCaption)
        {
            // Half the text width between the margins, by integer division. With width 12240 and
            // margins of 1440 each, the result is (12240-1440-1440)/2 = 4680, so both columns are
            // 4680. An odd width drops one twip.
            var rightWidth = (layout.PageWidthTwips - layout.LeftMarginTwips - layout.RightMarginTwips) / 2;
            var leftWidth = rightWidth;
            var fileNumberCell = Element("tc", Element("tcPr", Element("tcW", new XAttribute(W + "w", rightWidth), new XAttribute(W + "type", "dxa"))));
            // The XElement copy constructor deep-copies the cell while it holds only tcPr. The
            // copy must happen before Para fills fileNumberCell, or the caption would also appear
            // in titleCell.
            var titleCell = new XElement(fileNumberCell);
            // The left cell gets the caption; the right cell gets the case number and the filing
            // type.
            Para(draft.Caption, "Caption", fileNumberCell);
            Para("Case No. " + draft.CaseNumber, "Caption", titleCell);
            Para(draft.FilingType, "Title", titleCell);
            // Only an inside vertical border is drawn, so the table shows a single line between
            // the two cells.
            body.Add(Element("tbl",
                Element("tblPr", Element("tblW", new XAttribute(W + "w", leftWidth + rightWidth), new XAttribute(W + "type", "dxa")),
                    Element("tblBorders", Element("insideV", new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 4)))),
                Element("tblGrid", Element("gridCol", new XAttribute(W + "w", leftWidth)), Element("gridCol", new XAttribute(W + "w", rightWidth))),
                Element("tr", fileNumberCell, titleCell)));
        }
        else
        {
            Para(draft.Caption, "Caption");
            Para("Case No. " + draft.CaseNumber, "Caption");
            Para(draft.FilingType, "Title");
        }

        // A heading is emitted only when it differs from the previous paragraph's heading and is
        // not blank. A blank heading still resets the tracker. For headings "A","A","","A",
        // heading A is printed before the first and the fourth paragraph.
        string? heading = null;
        foreach (var paragraph in draft.Paragraphs)
        {
            if (paragraph.Heading != heading && !string.IsNullOrWhiteSpace(paragraph.Heading))
            {
                Para(paragraph.Heading, "Heading1");
            }
            heading = paragraph.Heading;
            // An unknown citation id throws KeyNotFoundException. Pinpoints join with "; " inside
            // parentheses, e.g. " (Ex. 1 at 2; Ex. 3 at 4)". When a paragraph has no citations,
            // nothing is appended.
            var refs = string.Join("; ", paragraph.CitationIds.Select(id => citations[id].Pinpoint));
            Para(paragraph.Text + (refs.Length == 0 ? "" : " (" + refs + ")"));
        }

        // Section properties are added last to the body. The footerReference id "footer" must
        // match the relationship Id written in document.xml.rels.
        var sectionProperties = Element("sectPr",
            Element("footerReference", new XAttribute(W + "type", "default"), new XAttribute(R + "id", "footer")),
            Element("pgSz", new XAttribute(W + "w", layout.PageWidthTwips), new XAttribute(W + "h", layout.PageHeightTwips)),
            Element("pgMar", new XAttribute(W + "top", layout.TopMarginTwips), new XAttribute(W + "bottom", layout.BottomMarginTwips),
                new XAttribute(W + "left", layout.LeftMarginTwips), new XAttribute(W + "right", layout.RightMarginTwips), new XAttribute(W + "header", 360), new XAttribute(W + "footer", 360), new XAttribute(W + "gutter", 0)));
        if (layout.NumberLines)
        {
            // Line numbers count every line, sit 240 twips from the text and restart on each page.
            sectionProperties.Add(Element("lnNumType", new XAttribute(W + "countBy", 1), new XAttribute(W + "distance", 240), new XAttribute(W + "restart", "newPage")));
        }
        body.Add(sectionProperties);
        // The document defaults carry the font family for all four script slots and the size in
        // half-points. Paragraph spacing uses the auto line rule with no space after.
        var styles = Element("styles", new XAttribute(XNamespace.Xmlns + "w", W),
            Element("docDefaults", Element("rPrDefault", Element("rPr",
                Element("rFonts", new XAttribute(W + "ascii", layout.FontFamily), new XAttribute(W + "hAnsi", layout.FontFamily), new XAttribute(W + "eastAsia", layout.FontFamily), new XAttribute(W + "cs", layout.FontFamily)),
                Value("sz", layout.FontHalfPoints), Value("szCs", layout.FontHalfPoints))),
            Element("pPrDefault", Element("pPr", Value("widowControl", true), Element("spacing", new XAttribute(W + "line", layout.LineSpacing), new XAttribute(W + "lineRule", "auto"), new XAttribute(W + "after", 0))))),
            Element("style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", "Normal"), new XAttribute(W + "default", "1"), Value("name", "Normal")),
            Style("Title", "Title", bold: true, centered: true, caption: true), Style("Caption", "Caption", caption: true),
            Style("Court", "Court", centered: true, caption: true), Style("Contact", "Contact", caption: true),
            Style("Heading1", "heading 1", bold: true));
        // The footer suppresses line numbers and centres "Page " followed by a PAGE field. The "1"
        // is placeholder text until the field is updated.
        var footer = Element("ftr", new XAttribute(XNamespace.Xmlns + "w", W), Element("p", Element("pPr", Value("suppressLineNumbers", true), Value("jc", "center")), Text("Page "),
            Element("fldSimple", new XAttribute(W + "instr", "PAGE"), Text("1"))));
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive at the end of this block finishes the zip before ToArray reads it.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Write(string name, XElement root)
            {
                using var entry = zip.CreateEntry(name).Open();
                new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(entry);
            }
            // Default entries cover .rels and .xml files; Overrides give the three Word parts
            // their specific content types.
            Write("[Content_Types].xml", new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Types",
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement((XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                Content("/word/document.xml", "document.main"), Content("/word/styles.xml", "styles"), Content("/word/footer1.xml", "footer")));
            // The package-level relationship points to the main document part.
            Write("_rels/.rels", Relationships(("document", "officeDocument", "word/document.xml")));
            Write("word/_rels/document.xml.rels", Relationships(("styles", "styles", "styles.xml"), ("footer", "footer", "footer1.xml")));
            Write("word/document.xml", Element("document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), body));
            Write("word/styles.xml", styles);
            Write("word/footer1.xml", footer);
        }
        return stream.ToArray();

        // Every custom style is based on Normal and keeps its paragraph with the next one. Caption
        // styles use CaptionLineSpacing instead of LineSpacing. Only Court receives
        // CourtSpaceBeforeTwips before it. Bold is written explicitly, including false.
        XElement Style(string id, string name, bool bold = false, bool centered = false, bool caption = false) => Element("style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", id), Value("name", name), Value("basedOn", "Normal"),
            Element("pPr", Value("keepNext", true), Element("spacing", new XAttribute(W + "line", caption ? layout.CaptionLineSpacing : layout.LineSpacing), new XAttribute(W + "lineRule", "auto"), new XAttribute(W + "before", id == "Court" ? layout.CourtSpaceBeforeTwips : 0)), Value("jc", centered ? "center" : "left")), Element("rPr", Value("b", bold)));
    }

    /// <summary>
    /// Expands a short type into a full content type. For example, "styles" becomes
    /// application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml.
    /// </summary>
    private static XElement Content(string part, string type) => new(
        (XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types" + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", $"application/vnd.openxmlformats-officedocument.wordprocessingml.{type}+xml"));
    private static XElement Relationships(params (string Id, string Type, string Target)[] relationships)
    {
        XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        // Each relationship Type is the R namespace plus "/" and the short type, e.g.
        // ".../relationships/footer".
        return new XElement(rel + "Relationships", relationships.Select(r => new XElement(rel + "Relationship", new XAttribute("Id", r.Id), new XAttribute("Type", R.NamespaceName + "/" + r.Type), new XAttribute("Target", r.Target))));
    }
}
