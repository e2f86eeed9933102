/*
 * Flattens one WordprocessingML part into annotated plain text by a depth-first walk that writes
 * content in document order. Text, field instructions, tabs and breaks are written directly.
 * Structural, revision, hidden-run, link and note elements add bracketed markers before their
 * children and, where needed, closing markers after them. Hyperlink targets come from an optional
 * relationship-id map that the caller supplies. Paragraphs are numbered in the order they are met
 * across the whole part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SydeTor.Knowledge;

/// <summary>
/// Deterministic reader for common Word package parts.  Named wrappers keep
/// downstream reviewers away from unordered XML while preserving revisions,
/// hidden text and important semantic markers that paragraph inner-text loses.
/// </summary>
public static class WordEvidenceText
{
    /// <summary>
    /// W matches WordprocessingML elements and A matches DrawingML text runs, so text inside
    /// drawings is included.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

    public static string ReadPart(
        string xml,
        string partName,
        IReadOnlyDictionary<string, string>? hyperlinks = null)
    {
        // PreserveWhitespace keeps the leading and trailing spaces inside text runs, which would
        // otherwise merge adjacent words.
        var root = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
        var text = new StringBuilder($"[Word package part {partName}; locators are XML paragraphs, not rendered pages]\n");
        var paragraph = 0;
        // Leaf elements append their content and return without visiting children. Every other
        // element writes opening markers, recurses into each child, and then writes its closing
        // markers.
        void Read(XElement element)
        {
            if (element.Name == W + "t" || element.Name == W + "delText" || element.Name == A + "t")
            {
                text.Append(element.Value);
                return;
            }
            if (element.Name == W + "instrText" || element.Name == W + "delInstrText")
            {
                text.Append("[field instruction: ").Append(element.Value).Append(']');
                return;
            }
            if (element.Name == W + "tab")
            {
                text.Append('\t');
                return;
            }
            if (element.Name == W + "br" || element.Name == W + "cr")
            {
                text.AppendLine();
                return;
            }
            if (element.Name == W + "altChunk")
            {
                // The whole call fails rather than returning partial text when an imported chunk
                // is present.
                throw new InvalidDataException("Word document contains an imported content part requiring conversion; paragraph text alone is incomplete.");
            }
            if (element.Name == W + "hyperlink")
            {
                // The relationship id is looked up in the caller's map, and with no map or no
                // entry, no target marker is written. Execution falls through, so the link's own
                // text follows the markers.
                var id = element.Attribute(XName.Get("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"))?.Value;
                if (id != null && hyperlinks?.TryGetValue(id, out var target) == true)
                {
                    text.Append("[hyperlink target: ").Append(target).Append("] ");
                }
                var anchor = element.Attribute(W + "anchor");
                if (anchor != null) text.Append("[internal link: ").Append(anchor.Value).Append("] ");
            }
            var revisionKind = element.Name == W + "del" ? "deleted text" :
                element.Name == W + "ins" ? "inserted text" :
                element.Name == W + "moveFrom" ? "moved-from text" :
                element.Name == W + "moveTo" ? "moved-to text" : null;
            if (revisionKind != null)
            {
                // Only the author, date and id attributes are listed, for example "[revision
                // author=…; date=…; id=3] [deleted text]…[/deleted text]".
                var attrs = element.Attributes().Where(static a => a.Name == W + "author" || a.Name == W + "date" || a.Name == W + "id");
                text.Append("[revision ").Append(string.Join("; ", attrs.Select(static a => a.Name.LocalName + "=" + a.Value))).Append("] ");
                text.Append('[').Append(revisionKind).Append(']');
            }
            var vanish = element.Name == W + "r" ? element.Element(W + "rPr")?.Element(W + "vanish") : null;
            // A run is hidden when its properties contain a vanish element whose val is absent or
            // anything other than "0", "false" or "off".
            var hidden = vanish is { } h &&
                h.Attribute(W + "val")?.Value is not ("0" or "false" or "off");
            if (hidden) text.Append("[hidden run]");
            // The counter is shared across the whole part, so paragraphs inside table cells, notes
            // and comments also advance it.
            if (element.Name == W + "p") text.Append($"[paragraph {++paragraph}] ");
            if (element.Name == W + "tr") text.AppendLine("[table row]");
            if (element.Name == W + "tc") text.Append("[table cell] ");
            if (element.Name == W + "footnote" || element.Name == W + "endnote" || element.Name == W + "comment")
            {
                text.Append('[').Append(element.Name.LocalName).Append(" id=").Append(element.Attribute(W + "id")?.Value)
                    .Append(" author=").Append(element.Attribute(W + "author")?.Value).AppendLine("]");
            }
            if (element.Name == W + "footnoteReference" || element.Name == W + "endnoteReference" ||
                element.Name == W + "commentReference")
            {
                text.Append('[').Append(element.Name.LocalName).Append(" id=").Append(element.Attribute(W + "id")?.Value).Append(']');
            }
            // Closing markers are written after the children, hidden before revision, and
            // paragraphs and table cells then end their line.
            foreach (var child in element.Elements()) Read(child);
            if (hidden) text.Append("[/hidden run]");
            if (revisionKind != null) text.Append("[/").Append(revisionKind).Append(']');
            if (element.Name == W + "p" || element.Name == W + "tc") text.AppendLine();
        }
        Read(root);
        return text.ToString();
    }
}
