// Stand-in for b2xtranslator's character property types (the b2xtranslator library is served by no
// registry): the CHPX grpprl of a Word 97-2003 document, parsed into single property modifiers.
using System.Buffers.Binary;

namespace b2xtranslator.DocFileFormat;

/// <summary>One property modifier (Prl): its sprm and operand bytes.</summary>
public sealed class SinglePropertyModifier
{
    /// <summary>Sprm values this stand-in names; any other sprm keeps its numeric value.</summary>
    public enum OperationCode : ushort
    {
        /// <summary>Character deleted with revision marking on.</summary>
        sprmCFRMarkDel = 0x0800,

        /// <summary>Character inserted with revision marking on.</summary>
        sprmCFRMarkIns = 0x0801
    }

    internal SinglePropertyModifier(ushort sprm, byte[] arguments)
    {
        OpCode = (OperationCode)sprm;
        Arguments = arguments;
    }

    public OperationCode OpCode { get; }

    /// <summary>The operand bytes (for a variable-length operand, without its size byte).</summary>
    public byte[] Arguments { get; }
}

/// <summary>The character properties that differ from the style for one run of text (a Chpx).</summary>
public sealed class CharacterPropertyExceptions
{
    internal CharacterPropertyExceptions(ReadOnlySpan<byte> grpprlBytes)
    {
        var at = 0;
        while (at + 2 <= grpprlBytes.Length)
        {
            var sprm = BinaryPrimitives.ReadUInt16LittleEndian(grpprlBytes[at..]);
            at += 2;
            // The spra (top three bits) gives the operand size; 6 means a size byte comes first.
            var size = (sprm >> 13) switch
            {
                0 or 1 => 1,
                2 or 4 or 5 => 2,
                3 => 4,
                7 => 3,
                _ => at < grpprlBytes.Length ? grpprlBytes[at++] : 0
            };
            if (at + size > grpprlBytes.Length)
                break;
            grpprl.Add(new SinglePropertyModifier(sprm, grpprlBytes.Slice(at, size).ToArray()));
            at += size;
        }
    }

    /// <summary>The property modifiers, in file order; later ones win.</summary>
    public List<SinglePropertyModifier> grpprl = [];
}

/// <summary>One 512-byte character formatted disk page (ChpxFkp).</summary>
public sealed class FormattedDiskPageCHPX
{
    internal FormattedDiskPageCHPX(ReadOnlySpan<byte> page)
    {
        var runs = page[511];
        rgfc = new int[runs + 1];
        for (var i = 0; i <= runs; i++)
            rgfc[i] = BinaryPrimitives.ReadInt32LittleEndian(page[(i * 4)..]);
        grpchpx = new CharacterPropertyExceptions?[runs];
        for (var i = 0; i < runs; i++)
        {
            // A zero word offset means the run has the style's properties only.
            var offset = page[(runs + 1) * 4 + i] * 2;
            if (offset != 0)
                grpchpx[i] = new CharacterPropertyExceptions(page.Slice(offset + 1, Math.Min(page[offset], 511 - offset - 1)));
        }
    }

    /// <summary>Byte offsets (FCs) bounding the runs: run i covers [rgfc[i], rgfc[i + 1]).</summary>
    public int[] rgfc;

    /// <summary>The properties of each run; null where the run has none of its own.</summary>
    public CharacterPropertyExceptions?[] grpchpx;
}
