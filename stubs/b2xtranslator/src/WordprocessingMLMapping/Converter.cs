// Stand-in for b2xtranslator's WordprocessingML Converter (the b2xtranslator library is served by
// no registry): maps the main text of a parsed .doc into a .docx, paragraph by paragraph, keeping
// tabs, breaks, field results and revision-marked insertions and deletions.
using System.Xml.Linq;
using b2xtranslator.DocFileFormat;
using b2xtranslator.OpenXmlLib.WordprocessingML;

namespace b2xtranslator.WordprocessingMLMapping;

/// <summary>Converts a Word 97-2003 document into WordprocessingML.</summary>
public static class Converter
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>Writes the main text of <paramref name="document"/> into <paramref name="docx"/> and saves it.</summary>
    public static void Convert(WordDocument document, WordprocessingDocument docx)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(docx);
        var runs = CharacterRuns(document);
        var body = new XElement(W + "body");
        var paragraph = new XElement(W + "p");
        var revision = 0;
        XElement? run = null;
        (bool Deleted, bool Inserted) runMarks = default;
        // Field nesting: true while a level is still in its field code (before the separator).
        var fields = new Stack<bool>();
        var length = Math.Min(document.CcpText, document.Text.Count);
        for (var cp = 0; cp < length; cp++)
        {
            var c = document.Text[cp];
            switch (c)
            {
                case '\u0013': fields.Push(true); continue;
                case '\u0014': if (fields.Count > 0) { fields.Pop(); fields.Push(false); } continue;
                case '\u0015': if (fields.Count > 0) fields.Pop(); continue;
            }
            if (fields.Count > 0 && fields.Peek())
                continue;
            if (c is '\r' or '\u0007')
            {
                body.Add(paragraph);
                paragraph = new XElement(W + "p");
                run = null;
                continue;
            }
            object? content = c switch
            {
                '\t' => new XElement(W + "tab"),
                '\u000B' => new XElement(W + "br"),
                '\u000C' => new XElement(W + "br", new XAttribute(W + "type", "page")),
                '\u001E' => "\u2011",
                _ when c < ' ' => null,
                _ => c.ToString()
            };
            if (content is null)
                continue;
            var marks = MarksAt(document, runs, cp);
            if (run is null || marks != runMarks)
            {
                run = new XElement(W + "r");
                runMarks = marks;
                paragraph.Add(marks.Deleted ? Revision("del", ++revision, run)
                    : marks.Inserted ? Revision("ins", ++revision, run)
                    : run);
            }
            if (content is string text)
            {
                var name = marks.Deleted ? "delText" : "t";
                if (run.LastNode is XElement { } last && last.Name == W + name)
                    last.Value += text;
                else
                    run.Add(new XElement(W + name, new XAttribute(XNamespace.Xml + "space", "preserve"), text));
            }
            else
            {
                run.Add(content);
            }
        }
        if (paragraph.HasElements || !body.HasElements)
            body.Add(paragraph);
        docx.Save(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
    }

    private static XElement Revision(string kind, int id, XElement run) => new(W + kind,
        new XAttribute(W + "id", id), new XAttribute(W + "author", "Unknown"), run);

    /// <summary>Every formatted run: its byte range in the WordDocument stream and its properties.</summary>
    private static List<(int Start, int End, CharacterPropertyExceptions Properties)> CharacterRuns(WordDocument document)
    {
        var runs = new List<(int, int, CharacterPropertyExceptions)>();
        foreach (var page in document.AllChpxFkps)
        {
            for (var i = 0; i < page.grpchpx.Length; i++)
            {
                if (page.grpchpx[i] is { } properties)
                    runs.Add((page.rgfc[i], page.rgfc[i + 1], properties));
            }
        }
        return runs;
    }

    /// <summary>The revision marks of the character at <paramref name="cp"/>; the last modifier of each kind wins.</summary>
    private static (bool Deleted, bool Inserted) MarksAt(
        WordDocument document, List<(int Start, int End, CharacterPropertyExceptions Properties)> runs, int cp)
    {
        if (document.PieceTable.PieceOf(cp) is not { } piece)
            return default;
        var fc = piece.FcOf(cp);
        var run = runs.FindLast(r => fc >= r.Start && fc < r.End);
        if (run.Properties is null)
            return default;
        bool Flag(SinglePropertyModifier.OperationCode code) =>
            run.Properties.grpprl.LastOrDefault(p => p.OpCode == code) is { Arguments: [1] };
        return (Flag(SinglePropertyModifier.OperationCode.sprmCFRMarkDel), Flag(SinglePropertyModifier.OperationCode.sprmCFRMarkIns));
    }
}
