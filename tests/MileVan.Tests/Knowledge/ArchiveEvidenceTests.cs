/*
 * Checks reading text out of zip archives, including a zip held inside another. Each member's text
 * comes from a caller-supplied extractor, and the result carries a locator naming every level. A
 * member whose extracted text is blank makes the whole read fail.
 */
using System.IO.Compression;
using System.Text;
using SydeTor.Knowledge;

namespace MileVan.Tests.Knowledge;

public class ArchiveEvidenceTests
{
    private static byte[] Zip(params (string Name, byte[] Bytes)[] members)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and disposing
        // the archive first writes its central directory, so ToArray returns a complete zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in members)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task Text_is_read_from_a_zip_inside_a_zip_with_its_nested_locator()
    {
        var inner = Zip(("receipt.txt", Encoding.UTF8.GetBytes("Hotel receipt: $310.40")));
        var outer = Zip(("cover.txt", Encoding.UTF8.GetBytes("Expense packet")), ("receipts.zip", inner));

        // The extractor simply decodes each member's bytes as UTF-8.
        var text = await ArchiveEvidence.ReadTextAsync(outer, (member, _) => Task.FromResult(Encoding.UTF8.GetString(member.Bytes)));

        Assert.Contains("Expense packet", text);
        Assert.Contains("Hotel receipt: $310.40", text);
        Assert.Contains("\"Name\":\"receipts.zip\"", text);
        Assert.Contains("\"Name\":\"receipt.txt\"", text);
    }

    [Fact]
    public async Task A_member_that_yields_no_text_makes_the_review_incomplete()
    {
        var outer = Zip(("scan.txt", Encoding.UTF8.GetBytes("\u0001")));

        // The extractor returns only whitespace, which counts as no text and fails the whole read
        // instead of skipping the member.
        await Assert.ThrowsAsync<InvalidDataException>(() => ArchiveEvidence.ReadTextAsync(outer, (_, _) => Task.FromResult(" ")));
    }
}
