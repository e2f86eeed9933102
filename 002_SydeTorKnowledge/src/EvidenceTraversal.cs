/*
 * Pages through a set of source texts with resumable cursors. Manifest fingerprints the scope and
 * the ordered source list. Encode Base64-encodes a Position that carries this manifest, and Resume
 * checks it, rejecting cursors from a changed source set. Slice and SliceToBudget cut a passage at
 * a UTF-16 offset without splitting a surrogate pair. Each passage is stamped with the fingerprint
 * of the whole text, so Verifies can later check it against the original.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Knowledge;

namespace SydeTor.Knowledge;

public static class EvidenceTraversal
{
    public sealed record Position(string Manifest, int Source, int Offset);

    public sealed record Passage(
        string SourceId, string Version, int Start, int End, int Total, string Text);

    public static string Fingerprint(string text)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // Lowercase hex of a SHA-256 digest, always 64 characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string Manifest(
        string scope,
        IEnumerable<(string Identity, string Version)> sources)
    {
        // Source order is part of the hash, so the same sources listed in another order give a
        // different manifest.
        return Fingerprint(JsonSerializer.Serialize(new
        {
            scope,
            sources = sources.Select(s => new { identity = s.Identity, version = s.Version }),
        }));
    }

    public static string Encode(Position position)
    {
        return Convert.ToBase64String(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(position)));
    }

    public static Position Resume(string? cursor, string manifest, int sourceCount)
    {
        if (cursor is null)
        {
            return new(manifest, 0, 0);
        }

        Position next;
        try
        {
            // A JSON literal null deserializes to null and is turned into a FormatException, so it
            // gets the same invalid-cursor error.
            next = JsonSerializer.Deserialize<Position>(Convert.FromBase64String(cursor))
                ?? throw new FormatException();
        }
        catch (Exception exception)
            when (exception is FormatException or JsonException)
        {
            throw new ArgumentException("Invalid evidence cursor. Restart the review.",
                nameof(cursor));
        }

        if (next.Manifest != manifest)
        {
            throw new InvalidOperationException(
                "Evidence or access scope changed. Restart the review against the current sources.");
        }

        // Offset gets only a lower bound here; Slice rejects an offset past the end of the text.
        if (next.Source < 0 || next.Source >= sourceCount || next.Offset < 0)
        {
            throw new ArgumentException("Evidence cursor is outside this source set.", nameof(cursor));
        }

        return next;
    }

    public static Passage Slice(string sourceId, string text, int offset, int chars)
    {
        if (offset < 0 || offset > text.Length || chars <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // The long sum avoids int overflow when offset plus chars exceeds int.MaxValue.
        int end = (int)Math.Min(text.Length, (long)offset + chars);
        // Steps back one char rather than end between a high and a low surrogate. With chars 1 at
        // a pair, end drops back to offset and the next check throws.
        if (end < text.Length && end > offset && char.IsHighSurrogate(text[end - 1])
            && char.IsLowSurrogate(text[end]))
        {
            end--;
        }
        if (end == offset && offset < text.Length)
        {
            throw new ArgumentException("Page budget cannot hold the next Unicode character.", nameof(chars));
        }

        // Version hashes the full text, not the slice.
        return new(sourceId, Fingerprint(text), offset, end, text.Length, text[offset..end]);
    }

    public static T FitPage<T>(
        int requestedCount,
        Func<int, T> create,
        Func<T, int> measure,
        int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(requestedCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        // Halves the count until the page fits, e.g. 10, 5, 2, 1. The first page that fits is
        // returned, so it may hold fewer items than requested.
        int count = requestedCount;
        while (true)
        {
            T page = create(count);
            if (measure(page) <= capacity)
            {
                return page;
            }

            if (count <= 1)
            {
                throw new InvalidOperationException(
                    "One inventory item exceeds the response capacity; no items were omitted. "
                    + "Inspect that item's metadata locally.");
            }
            count /= 2;
        }
    }

    public static Passage SliceToBudget(
        string sourceId,
        string text,
        int offset,
        int chars,
        Func<Passage, int> measure,
        int capacity)
    {
        ArgumentNullException.ThrowIfNull(measure);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Passage page = Slice(sourceId, text, offset, chars);
        while (measure(page) > capacity)
        {
            int length = page.End - offset;
            if (length <= 1)
            {
                throw new ArgumentException("Response budget cannot hold the next source character.", nameof(capacity));
            }
            // Halves the current length: offset 100 and End 140 give 120. It then steps back one
            // char if that point would split a surrogate pair.
            int smaller = offset + length / 2;
            if (char.IsHighSurrogate(text[smaller - 1]) && char.IsLowSurrogate(text[smaller]))
            {
                smaller--;
            }
            if (smaller == offset)
            {
                throw new ArgumentException("Response budget cannot hold the next Unicode character.", nameof(capacity));
            }
            page = page with { End = smaller, Text = text[offset..smaller] };
        }

        return page;
    }

    /// <summary>
    /// If the source text has changed, the passage fails on the fingerprint or the length before
    /// the substring comparison.
    /// </summary>
    public static bool Verifies(Passage passage, string original) =>
        passage.Version == Fingerprint(original)
        && passage.Total == original.Length
        && passage.Start >= 0
        && passage.End >= passage.Start
        && passage.End <= original.Length
        && original[passage.Start..passage.End] == passage.Text;
}
