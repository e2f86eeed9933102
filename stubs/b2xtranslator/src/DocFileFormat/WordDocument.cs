// Stand-in for b2xtranslator's WordDocument (the b2xtranslator library is served by no registry):
// reads the FIB, piece table, text and character formatting of a Word 97-2003 binary document.
using System.Buffers.Binary;
using b2xtranslator.StructuredStorage.Reader;

namespace b2xtranslator.DocFileFormat;

/// <summary>A parsed Word 97-2003 (.doc) document.</summary>
public sealed class WordDocument
{
    /// <summary>Reads the document in <paramref name="reader"/>.</summary>
    /// <exception cref="InvalidDataException">The file is no Word 97-2003 document, or is encrypted.</exception>
    public WordDocument(StructuredStorageReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        if (!reader.HasStream("WordDocument"))
            throw new InvalidDataException("The compound file holds no Word document.");
        var word = reader.GetStream("WordDocument");
        if (word.Length < 0x200 || BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC)
            throw new InvalidDataException("The Word document has no valid file information block.");
        if (BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(2)) < 0x00C1)
            throw new InvalidDataException("Word documents older than Word 97 are not supported.");
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x0A));
        if ((flags & 0x0100) != 0)
            throw new InvalidDataException("The Word document is encrypted.");
        var table = reader.GetStream((flags & 0x0200) != 0 ? "1Table" : "0Table");

        // FibBase (32 bytes), then csw and FibRgW, then cslw and FibRgLw, then cbRgFcLcb and the FC/LCB pairs.
        var csw = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(32));
        var rgLw = 32 + 2 + csw * 2 + 2;
        CcpText = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(rgLw + 3 * 4));
        var cslw = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(rgLw - 2));
        var rgFcLcb = rgLw + cslw * 4 + 2;
        (int Fc, int Lcb) Pair(int index) => (
            BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(rgFcLcb + index * 8)),
            BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(rgFcLcb + index * 8 + 4)));

        WordDocumentStream = new MemoryStream(word, writable: false);
        var clx = Pair(33);
        PieceTable = new PieceTable(table, clx.Fc, clx.Lcb);
        Text = PieceTable.GetAllChars(WordDocumentStream);

        var bteChpx = Pair(12);
        if (bteChpx.Lcb >= 12 && (long)bteChpx.Fc + bteChpx.Lcb <= table.Length)
        {
            // PlcBteChpx: n + 1 FCs, then n page numbers (low 22 bits) of 512-byte pages.
            var count = (bteChpx.Lcb - 4) / 8;
            for (var i = 0; i < count; i++)
            {
                var pn = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(bteChpx.Fc + (count + 1) * 4 + i * 4)) & 0x3F_FFFF;
                if ((long)pn * 512 + 512 <= word.Length)
                    AllChpxFkps.Add(new FormattedDiskPageCHPX(word.AsSpan(pn * 512, 512)));
            }
        }
    }

    /// <summary>The WordDocument stream, which the pieces' byte offsets point into.</summary>
    public Stream WordDocumentStream { get; }

    /// <summary>The piece table.</summary>
    public PieceTable PieceTable { get; }

    /// <summary>Every character of the document (main text first, then footnotes, headers and the rest).</summary>
    public List<char> Text { get; set; }

    /// <summary>
    /// The AutoText glossary of a template. This stand-in reads the main document only, so it is
    /// always null here.
    /// </summary>
    public WordDocument? Glossary { get; }

    /// <summary>Every character formatted disk page, in file order.</summary>
    public List<FormattedDiskPageCHPX> AllChpxFkps { get; } = [];

    /// <summary>Characters of the main text, counted from CP 0.</summary>
    internal int CcpText { get; }
}
