/*
 * Checks that UnifiedDiff.Parse splits CRLF diff text into lines and classifies each one as meta,
 * hunk, context, delete or add, dropping the one-character marker from body lines.
 */
using SydeTor.Chat.Components;
using SydeTor.Chat.MessageViews;

namespace MileVan.Tests.ChatComponents;

public sealed class UnifiedDiffTests
{
    [Fact]
    public void Parse_ClassifiesHeadersHunksAndChangedLines()
    {
        var lines = UnifiedDiff.Parse(
            "diff --git a/f.txt b/f.txt\r\nindex 1..2 100644\r\n--- a/f.txt\r\n+++ b/f.txt\r\n@@ -1,3 +1,3 @@\r\n keep\r\n--- old\r\n+new\r\n\\ No newline at end of file\r\n");

        // Inside the hunk, "--- old" counts as a deletion that keeps its two remaining dashes,
        // while the same prefix before the hunk is a header; the trailing CRLF adds no empty final
        // line.
        Assert.Equal(
            [
                new DiffLine(DiffLineKind.Meta, "diff --git a/f.txt b/f.txt"),
                new DiffLine(DiffLineKind.Meta, "index 1..2 100644"),
                new DiffLine(DiffLineKind.Meta, "--- a/f.txt"),
                new DiffLine(DiffLineKind.Meta, "+++ b/f.txt"),
                new DiffLine(DiffLineKind.Hunk, "@@ -1,3 +1,3 @@"),
                new DiffLine(DiffLineKind.Context, "keep"),
                new DiffLine(DiffLineKind.Delete, "-- old"),
                new DiffLine(DiffLineKind.Add, "new"),
                new DiffLine(DiffLineKind.Meta, "\\ No newline at end of file"),
            ],
            lines);
    }
}
