/*
 * Walks a ZIP archive and every ZIP nested inside it depth first, yielding each file member's
 * bytes with a locator path only after its length and CRC-32 match the directory record. ReadAsync
 * keeps a stack of frames, one open archive per nesting level with a cursor to its next entry. A
 * member named .zip becomes a new frame instead of being yielded. ReadTextAsync passes each
 * yielded member to a caller-supplied reader and joins the results between bracketed markers,
 * failing as a whole if any member cannot be read.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Knowledge;

/// <summary>Auditable, nested-aware ZIP traversal. Returned bytes are produced only after total and per-member CRC verification.</summary>
[SuppressMessage("Design", "CA1031")]
public static class ArchiveEvidence
{
    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial used by ZIP, one entry per byte value, each
    /// built by eight shift-and-xor steps.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(static i =>
    {
        var value = (uint)i;
        for(var bit = 0; bit < 8; bit++)
            value = (value & 1) == 0 ? value >> 1 : (value >> 1) ^ 0xedb88320u;
        return value;
    }).ToArray();

    public static bool IsArchive(string name) => string.Equals(Path.GetExtension(name), ".zip", StringComparison.OrdinalIgnoreCase);

    public static async IAsyncEnumerable<ArchiveEvidenceMember> ReadAsync(byte[] original, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var stack = new Stack<Frame>();
        try
        {
            ct.ThrowIfCancellationRequested();
            stack.Push(new(original, []));
            // The top frame is always the innermost open archive, so a nested archive's members
            // come out before its parent's later entries.
            while(stack.TryPeek(out var frame))
            {
                ct.ThrowIfCancellationRequested();
                if(frame.Next == frame.Archive.Entries.Count)
                {
                    stack.Pop().Dispose();
                    continue;
                }
                var entry = frame.Archive.Entries[frame.Next++];
                // Entries whose name ends in a slash and that hold no data are skipped; a
                // slash-named entry with bytes is still read.
                if(entry.FullName.EndsWith('/') && entry.Length == 0) continue;
                byte[] buffer;
                try
                {
                    await using var source = entry.Open();
                    await using var output = new MemoryStream();
                    await source.CopyToAsync(output, ct).ConfigureAwait(false);
                    buffer = output.ToArray();
                    if(buffer.Length != entry.Length || Crc32(buffer) != entry.Crc32)
                        throw new InvalidDataException("Archive member length or CRC does not match its directory record.");
                }
                catch(Exception ex) when(ex is not OperationCanceledException)
                {
                    // Next was already incremented, so the ordinal here and in the locator is
                    // one-based: the first entry reports 1.
                    throw new InvalidDataException($"Cannot read archive entry {frame.Next}: {System.Text.Json.JsonSerializer.Serialize(entry.FullName)}.", ex);
                }
                var location = frame.Location.Append(new(frame.Next, entry.FullName, Convert.ToHexStringLower(SHA256.HashData(buffer)))).ToArray();
                if(IsArchive(entry.FullName))
                {
                    // Building a frame parses the nested central directory, which throws
                    // InvalidDataException for bytes that are not a readable ZIP.
                    try { stack.Push(new(buffer, location)); }
                    catch(InvalidDataException ex) { throw new InvalidDataException($"Nested archive is unreadable: {System.Text.Json.JsonSerializer.Serialize(location)}.", ex); }
                    continue;
                }
                // If the consumer stops early or an exception escapes, the finally block disposes
                // every frame still on the stack.
                yield return new(location, buffer);
            }
        }
        finally
        {
            while(stack.TryPop(out var frame)) frame.Dispose();
        }
    }

    public static async Task<string> ReadTextAsync(
        byte[] original,
        Func<ArchiveEvidenceMember, CancellationToken, Task<string>> readMember,
        CancellationToken ct = default)
    {
        var text = new StringBuilder("[ZIP archive: member names and ordinals are container locators, not rendered page numbers.]\n");
        var members = 0;
        await foreach(var member in ReadAsync(original, ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            text.AppendLine($"[Archive member: {member.Locator}]");
            try
            {
                // Zero-byte members get a fixed placeholder without calling readMember; every
                // other member's text comes from the callback.
                var body = member.Bytes.Length == 0 ? "[Empty member: zero original bytes]" : await readMember(member, ct).ConfigureAwait(false);
                // Blank output counts as a failure, so an unreadable member cannot pass as an
                // empty one.
                if(string.IsNullOrWhiteSpace(body)) throw new InvalidDataException("Member produced no readable content.");
                text.AppendLine(body).AppendLine("[End archive member]");
                members++;
            }
            catch(Exception ex) when(ex is not OperationCanceledException)
            {
                // A corrupt/unsupported companion must not make the parent candidate indistinguishable from a valid archive with no text.
                throw new InvalidDataException($"Archive review is incomplete at {member.Locator}: {ex.Message}", ex);
            }
        }
        if(members == 0) text.AppendLine("[Archive contains no file members]");
        return text.ToString();
    }

    private static uint Crc32(byte[] bytes)
    {
        // Standard CRC-32: start at all ones, fold in each byte through the table, then invert the
        // result.
        var value = uint.MaxValue;
        foreach(var b in bytes) value = CrcTable[(value ^ b) & 0xff] ^ (value >> 8);
        return ~value;
    }

    /// <summary>
    /// One nesting level: a read-only ZipArchive over the member's bytes, its locator path, and
    /// Next, the index of the entry to read next.
    /// </summary>
    private sealed class Frame : IDisposable
    {
        private readonly MemoryStream stream;
        public ZipArchive Archive { get; }
        public ArchiveMemberLocation[] Location { get; }
        public int Next { get; set; }
        public Frame(byte[] bytes, ArchiveMemberLocation[] location)
        {
            stream = new(bytes, false);
            // If the bytes are not a valid archive, the stream is disposed before rethrowing,
            // because Dispose is never reached for a half-built frame.
            try { Archive = new(stream, ZipArchiveMode.Read, leaveOpen: true); }
            catch { stream.Dispose(); throw; }
            Location = location;
        }
        public void Dispose() { Archive.Dispose(); stream.Dispose(); }
    }
}
