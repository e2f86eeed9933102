using System.Text;
using System.Xml;

namespace MileVan.Hosting.Secrets;

/// <summary>
/// Read CFBundleExecutable from an Apple bundle's Info.plist — either
/// the original XML encoding or the binary one (<c>bplist00</c>) Apple
/// bundlers normally ship.
/// </summary>
/// <remarks>
/// This parser follows Apple's bplist v00 layout: a 32-byte trailer holding
/// the offset/reference widths, the object count and the offset-table
/// position; a dictionary of string keys (indices packed to the
/// reference width) mapping to string-valued objects; strings
/// either ASCII (<c>0x5x</c> + count) or UTF-16BE (<c>0x6x</c> +
/// count), both with an optional 4-bit count and <c>0x1n</c> 2^n
/// length extension.
/// </remarks>
internal static class AppleBundleExecutable
{
    /// <summary>Hard ceiling on bundled Info.plist size; anything
    /// larger is malformed or hostile, not a real bundle.</summary>
    private const long MaxPropertyListBytes = 1024L * 1024L;

    internal static string? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // An empty file or one over 1 MiB is rejected before it is read into memory.
            if (info.Length is <= 0 or > MaxPropertyListBytes) return null;

            var bytes = File.ReadAllBytes(path);
            // Binary lists begin with the 8-byte magic; anything else is parsed as XML.
            if (bytes.AsSpan().StartsWith("bplist00"u8)) return ReadBinary(bytes);

            using var stream = new MemoryStream(bytes);
            // DTDs are ignored and no resolver is set, so the document cannot pull in external
            // entities or files.
            using var reader = XmlReader.Create(stream, new()
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreWhitespace = true,
                IgnoreComments = true
            });

            var document = System.Xml.Linq.XDocument.Load(reader);
            var dict = document.Root?.Element("dict");
            var key = dict?.Elements("key").Where(k => k.Value == "CFBundleExecutable").ToArray();
            // The key must appear exactly once and be followed directly by a string element; a
            // duplicate or a non-string value yields null.
            if (key is not { Length: 1 } || key[0].NextNode is not System.Xml.Linq.XElement value || value.Name.LocalName != "string") return null;
            return value.Value;
        }
        catch (Exception ex) when (ex is IOException or XmlException or InvalidDataException or OverflowException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Parse a binary property list for the executable leaf.</summary>
    /// <remarks>
    /// The comparison must match the XML path's ordinal string equality, not
    /// ordinal case-insensitive equality. Otherwise a bundle can carry
    /// CFBundleExecutable and cfbundleexecutable — two distinct leaves an
    /// attacker could choose between. A repeated key rejects the list.
    /// </remarks>
    private static string? ReadBinary(byte[] bytes)
    {
        // Needs at least the 8-byte header plus the 32-byte trailer.
        if (bytes.Length < 32 + 8) return null;
        var trailer = bytes.Length - 32;

        // Trailer bytes 6 and 7 hold the offset and reference widths; bytes 8, 16 and 24 hold
        // three 8-byte big-endian values.
        int offsetSize = bytes[trailer + 6];
        int refSize = bytes[trailer + 7];
        if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8) return null;

        ulong count = ReadUInt(trailer + 8, 8);
        ulong rootId = ReadUInt(trailer + 16, 8);
        ulong table = ReadUInt(trailer + 24, 8);

        if (count == 0 || count > 4096 || rootId >= count) return null;
        // The offset table must end before the trailer. For example, 10 objects with 2-byte
        // offsets need 20 bytes between the table and the trailer.
        if (table > (ulong)trailer || (ulong)((long)count * offsetSize) > (ulong)trailer - table) return null;

        int rootOffset = ObjectAt(rootId);
        int rootMarker = bytes[rootOffset++];
        if (rootMarker >> 4 != 0xD) return null; // root is a dictionary

        // Keys are refSize-wide object ids, followed by the same number of value ids, so the whole
        // block spans entries * refSize * 2 bytes and must end before the table.
        int entries = Count(ref rootOffset, rootMarker);
        if (entries > 4096 || (ulong)(rootOffset + (long)entries * refSize * 2) > table) return null;

        string? value = null;
        var found = false;
        for (var i = 0; i < entries; i++)
        {
            var keyId = ReadUInt(rootOffset + i * refSize, refSize);
            // Ordinal, case-sensitive match, the same as the XML path; a key that is not a string
            // also fails to match.
            if (ReadString(keyId) != "CFBundleExecutable")
                continue;
            // A second matching key rejects the whole list.
            if (found) return null;

            found = true;
            var valueId = ReadUInt(rootOffset + (entries + i) * refSize, refSize);
            value = ReadString(valueId);
        }
        return value;

        int ObjectAt(ulong id)
        {
            if (id >= count) throw new InvalidDataException();
            var offset = ReadUInt(checked((int)(table + id * (ulong)offsetSize)), offsetSize);
            // An offset below 8 would point into the header.
            if (offset < 8 || offset >= table) throw new InvalidDataException();
            return checked((int)offset);
        }

        // Read a big-endian unsigned integer, checked against the end of the data.
        ulong ReadUInt(int at, int size)
        {
            if (at < 0 || at > bytes.Length - size) throw new InvalidDataException();
            ulong result = 0;
            for (var i = 0; i < size; i++) result = result << 8 | bytes[at + i];
            return result;
        }

        // Decode a binary-plist count, with the 0x1x extension form.
        int Count(ref int cursor, int marker)
        {
            int small = marker & 0x0F;
            if (small != 0x0F) return small;
            if ((ulong)cursor >= table) throw new InvalidDataException();

            var sizeMarker = bytes[cursor++];
            // Only widths of 1, 2, 4 or 8 bytes (exponent 0 to 3) are accepted; for example 0x12
            // means a 4-byte count.
            if (sizeMarker >> 4 != 0x1 || (sizeMarker & 0x0F) > 3) throw new InvalidDataException();

            int width = 1 << (sizeMarker & 0x0F);
            var length = ReadUInt(cursor, width);
            cursor += width;
            return checked((int)length);
        }

        string? ReadString(ulong id)
        {
            int offset = ObjectAt(id);
            int marker = bytes[offset++];
            int type = marker >> 4;
            if (type is not (0x5 or 0x6)) return null;

            // UTF-16 counts are in code units, so the byte length is twice the count.
            int length = checked(Count(ref offset, marker) * (type == 0x6 ? 2 : 1));
            if ((ulong)offset + (ulong)length > table) throw new InvalidDataException();

            return type == 0x6
                ? Encoding.BigEndianUnicode.GetString(bytes, offset, length)
                : Encoding.ASCII.GetString(bytes, offset, length);
        }
    }
}
