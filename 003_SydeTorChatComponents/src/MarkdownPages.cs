using System;
using System.Collections.Generic;
using System.Threading;
namespace SydeTor.Chat.Components;

// Page brackets for very long assistant messages.  The written markdown is
// left verbatim; a page only breaks right after a blank line that has no '>'
// just after it, and never between the two halves of a surrogate pair.
public static class MarkdownPages
{
    // Separate the source into whole pages of roughly pageCharacters each.
    // Every character of source belongs to exactly one page; each page's
    // information is its absolute offset in source plus its length.
    public static IReadOnlyList<Page> Create(
        string source,
        int pageCharacters = 24000,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // At least 2, so stepping back off a surrogate pair still leaves a page of one or more
        // characters; an empty page would never advance start.
        if (pageCharacters < 2) throw new ArgumentOutOfRangeException(nameof(pageCharacters));
        List<Page> result = new();
        int start = 0;
        // Being a do-while, an empty source still yields one page (0, 0).
        do {
            cancellationToken.ThrowIfCancellationRequested();
            // The long sum stops start + pageCharacters from overflowing: with int.MaxValue the
            // window just ends at source.Length.
            int end = (int)Math.Min(source.Length, (long)start + pageCharacters);
            if (end < source.Length) {
                int breakAt = 0;
                // A later match overwrites breakAt, so the page ends at the last qualifying blank
                // line in the window.
                for (int i = start; i < end - 1; i++) {
                    int after = source[i] == '\n' && source[i + 1] == '\n'
                        ? i + 2 : i + 3 < end && source.AsSpan(i, 4).SequenceEqual("\r\n\r\n")
                            ? i + 4 : 0;
                    if (after > 0 && after <= end && (after == source.Length || source[after] != '>'))
                        breakAt = after;
                }
                // Without a usable blank line, the page is cut at the window's end.
                if (breakAt > start) end = breakAt;
                if (end > start && char.IsHighSurrogate(source[end - 1]) && char.IsLowSurrogate(source[end]))
                    end--;
            }
            result.Add(new Page(start, end - start));
            start = end;
        } while (start < source.Length);
        return result;
    }
    public sealed record Page(int Start, int Length)
    {
        public string Read(string source)
            => source.Substring(Start, Length);
    }
}
