// Stand-in for b2xtranslator's PieceTable (the b2xtranslator library is served by no registry):
// reads the piece table of a Word 97-2003 document's CLX and assembles the document text from it.
using System.Buffers.Binary;
using System.Text;

namespace b2xtranslator.DocFileFormat;

/// <summary>One piece of document text: a CP range stored at a byte offset of the WordDocument stream.</summary>
public sealed class PieceDescriptor
{
    /// <summary>Encoding of the piece: <see cref="Encoding.Latin1"/> for compressed (8-bit) pieces, UTF-16LE otherwise.</summary>
    public Encoding encoding;

    internal PieceDescriptor(int cpStart, int cpEnd, int fc, bool compressed)
    {
        CpStart = cpStart;
        CpEnd = cpEnd;
        Fc = fc;
        Compressed = compressed;
        encoding = compressed ? Encoding.Latin1 : Encoding.Unicode;
    }

    /// <summary>First character position, inclusive.</summary>
    internal int CpStart { get; }

    /// <summary>Last character position, exclusive.</summary>
    internal int CpEnd { get; }

    /// <summary>Byte offset of the piece in the WordDocument stream.</summary>
    internal int Fc { get; }

    /// <summary>Whether the piece holds one byte a character.</summary>
    internal bool Compressed { get; }

    /// <summary>Byte offset of <paramref name="cp"/>, which must lie in this piece.</summary>
    internal int FcOf(int cp) => Fc + (cp - CpStart) * (Compressed ? 1 : 2);
}

/// <summary>The piece table (PlcPcd) of a Word document.</summary>
public sealed class PieceTable
{
    internal PieceTable(byte[] tableStream, int fcClx, int lcbClx)
    {
        if (lcbClx <= 0 || fcClx < 0 || (long)fcClx + lcbClx > tableStream.Length)
            throw new InvalidDataException("The document has no readable piece table.");
        var clx = tableStream.AsSpan(fcClx, lcbClx);
        var at = 0;
        // Skip the Prc entries (0x01, cbGrpprl, grpprl) that precede the Pcdt.
        while (at < clx.Length && clx[at] == 0x01)
            at += 3 + BinaryPrimitives.ReadInt16LittleEndian(clx[(at + 1)..]);
        if (at + 5 > clx.Length || clx[at] != 0x02)
            throw new InvalidDataException("The document's CLX has no piece table.");
        var lcb = BinaryPrimitives.ReadInt32LittleEndian(clx[(at + 1)..]);
        var plc = clx.Slice(at + 5, Math.Min(lcb, clx.Length - at - 5));
        // A PlcPcd holds n + 1 CPs (4 bytes each) and n Pcds (8 bytes each).
        var count = (plc.Length - 4) / 12;
        for (var i = 0; i < count; i++)
        {
            var cpStart = BinaryPrimitives.ReadInt32LittleEndian(plc[(i * 4)..]);
            var cpEnd = BinaryPrimitives.ReadInt32LittleEndian(plc[((i + 1) * 4)..]);
            var fcCompressed = BinaryPrimitives.ReadUInt32LittleEndian(plc[((count + 1) * 4 + i * 8 + 2)..]);
            var compressed = (fcCompressed & 0x4000_0000) != 0;
            var fc = (int)(fcCompressed & 0x3FFF_FFFF);
            Pieces.Add(new PieceDescriptor(cpStart, cpEnd, compressed ? fc / 2 : fc, compressed));
        }
    }

    /// <summary>The pieces in CP order.</summary>
    public List<PieceDescriptor> Pieces { get; } = [];

    /// <summary>Decodes every piece with its current <see cref="PieceDescriptor.encoding"/>, in CP order.</summary>
    public List<char> GetAllChars(Stream wordDocumentStream)
    {
        ArgumentNullException.ThrowIfNull(wordDocumentStream);
        var chars = new List<char>();
        foreach (var piece in Pieces)
        {
            var length = (piece.CpEnd - piece.CpStart) * (piece.Compressed ? 1 : 2);
            if (length <= 0)
                continue;
            var bytes = new byte[length];
            wordDocumentStream.Position = piece.Fc;
            wordDocumentStream.ReadExactly(bytes);
            chars.AddRange(piece.encoding.GetChars(bytes));
        }
        return chars;
    }

    /// <summary>The piece holding <paramref name="cp"/>, or null.</summary>
    internal PieceDescriptor? PieceOf(int cp) => Pieces.Find(p => cp >= p.CpStart && cp < p.CpEnd);
}
