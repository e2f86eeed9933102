/*
 * Turns a legacy binary Word document held in memory into the bytes of a docx package using the
 * b2xtranslator libraries. Convert checks the leading signature and parses the storage. It then
 * rewrites the parsed state in two passes before handing it to the converter.
 * DecodeCompressedPieces swaps Latin1 pieces to CompressedWordEncoding and rebuilds the text.
 * NormalizeRevisionFlags reduces each of two opcodes to at most one explicit setting per property
 * group. Both passes recurse into the glossary, and the converter writes into a uniquely named
 * directory under scratchRoot that a finally block removes.
 */
using System.IO.Compression;
using System.Text;
using b2xtranslator.DocFileFormat;
using b2xtranslator.OpenXmlLib.WordprocessingML;
using b2xtranslator.StructuredStorage.Reader;
using b2xtranslator.WordprocessingMLMapping;

namespace SydeTor.Knowledge;

/// <summary>Converts legacy Word evidence without shelling out or leaving scratch files.</summary>
public static class LegacyWordConversion
{
    public static byte[] Convert(
        byte[] original,
        string scratchRoot,
        CancellationToken ct = default
    )
    {
        ct.ThrowIfCancellationRequested();
        // Input whose first eight bytes differ from this fixed signature is rejected before any
        // parsing or directory creation.
        var signature = new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 };
        if (!original.AsSpan().StartsWith(signature))
            throw new InvalidDataException(
                "The file is not a binary Word document; its actual format needs conversion."
            );

        // Registering the code-pages provider makes non-default code pages available to Encoding
        // lookups during parsing.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A fresh Guid per call stops concurrent conversions that share one scratchRoot from
        // colliding.
        var directory = Path.Combine(scratchRoot, "legacy-word-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            using var stream = new MemoryStream(original, writable: false);
            using var storage = new StructuredStorageReader(stream);
            var document = new WordDocument(storage);
            // Both passes change the parsed document in place and must finish before
            // Converter.Convert reads it.
            DecodeCompressedPieces(document, ct);
            NormalizeRevisionFlags(document, ct);

            ct.ThrowIfCancellationRequested();
            var converted = Path.Combine(directory, "converted.docx");
            Converter.Convert(
                document,
                WordprocessingDocument.Create(
                    converted,
                    b2xtranslator.OpenXmlLib.OpenXmlPackage.DocumentType.Document
                )
            );

            ct.ThrowIfCancellationRequested();
            return File.ReadAllBytes(converted);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike; on success the result is
            // already in memory from ReadAllBytes.
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
    }

    static void DecodeCompressedPieces(WordDocument document, CancellationToken ct)
    {
        foreach (var piece in document.PieceTable.Pieces)
        {
            ct.ThrowIfCancellationRequested();
            // Only pieces set to Latin1 are switched; every other piece keeps its encoding.
            if (piece.encoding.CodePage == Encoding.Latin1.CodePage)
                piece.encoding = CompressedWordEncoding.Instance;
        }

        // The text was decoded with the earlier encodings, so it is read again from the piece
        // table after the swap.
        document.Text = document.PieceTable.GetAllChars(document.WordDocumentStream);
        if (document.Glossary is { } glossary)
            DecodeCompressedPieces(glossary, ct);
    }

    static void NormalizeRevisionFlags(WordDocument document, CancellationToken ct)
    {
        foreach (
            var properties in document
                .AllChpxFkps.SelectMany(page => page.grpchpx)
                .OfType<CharacterPropertyExceptions>()
        )
        {
            ct.ThrowIfCancellationRequested();
            foreach (var code in new[] { 0x0800, 0x0801 })
            {
                var modifiers = properties
                    .grpprl.Where(p => (int)p.OpCode == code)
                    .ToArray();
                if (modifiers.Length == 0)
                    continue;
                // Each occurrence must have exactly one argument of 0 or 1; anything else aborts
                // the conversion instead of guessing.
                if (modifiers.Any(p => p.Arguments.Length != 1 || p.Arguments[0] > 1))
                    throw new InvalidDataException(
                        "Binary Word revision flags inherit a style; an explicit revision-aware conversion is required."
                    );

                // The last occurrence wins. With arguments 1 then 0, the opcode is removed
                // entirely. With 0 then 1, a single copy carrying 1 goes to the front of the list.
                var effective = modifiers[^1];
                properties.grpprl.RemoveAll(p => (int)p.OpCode == code);
                if (effective.Arguments[0] == 1)
                    properties.grpprl.Insert(0, effective);
            }
        }

        if (document.Glossary is { } glossary)
            NormalizeRevisionFlags(glossary, ct);
    }
}

/// <summary>
/// Decode-only single-byte encoding: each byte yields exactly one char, so character counts always
/// equal byte counts.
/// </summary>
internal sealed class CompressedWordEncoding : Encoding
{
    internal static readonly CompressedWordEncoding Instance = new();

    /// <summary>
    /// Each listed byte maps to its own character; every other byte becomes the char with the same
    /// numeric value.
    /// </summary>
    static char Decode(byte value) =>
        value switch
        {
            0x82 => '‚',
            0x83 => 'ƒ',
            0x84 => '„',
            0x85 => '…',
            0x86 => '†',
            0x87 => '‡',
            0x88 => 'ˆ',
            0x89 => '‰',
            0x8a => 'Š',
            0x8b => '‹',
            0x8c => 'Œ',
            0x91 => '‘',
            0x92 => '’',
            0x93 => '“',
            0x94 => '”',
            0x95 => '•',
            0x96 => '–',
            0x97 => '—',
            0x98 => '˜',
            0x99 => '™',
            0x9a => 'š',
            0x9b => '›',
            0x9c => 'œ',
            0x9f => 'Ÿ',
            _ => (char)value,
        };

    public override int GetCharCount(byte[] bytes, int index, int count)
    {
        // The discarded span only enforces the bounds check on index and count.
        _ = bytes.AsSpan(index, count);
        return count;
    }

    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
    {
        var source = bytes.AsSpan(byteIndex, byteCount);
        // The destination span is sized by byteCount, so a char array too short from charIndex
        // throws instead of being overrun.
        var destination = chars.AsSpan(charIndex, byteCount);
        for (var i = 0; i < source.Length; i++)
            destination[i] = Decode(source[i]);
        return byteCount;
    }

    public override int GetMaxCharCount(int byteCount) =>
        byteCount >= 0
            ? byteCount
            : throw new ArgumentOutOfRangeException(nameof(byteCount));

    /// <summary>
    /// Encoding direction is unsupported: all three byte-side overrides throw.
    /// </summary>
    public override int GetByteCount(char[] chars, int index, int count) =>
        throw new NotSupportedException("Evidence decoder is read-only.");

    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) =>
        throw new NotSupportedException("Evidence decoder is read-only.");

    public override int GetMaxByteCount(int charCount) =>
        throw new NotSupportedException("Evidence decoder is read-only.");
}
