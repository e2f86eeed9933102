using System.IO.Compression;
using System.Text;
using SydeTor.Knowledge;

namespace MileVan.Tests.Knowledge;

public class LegacyWordConversionTests
{
    [Fact]
    public void A_binary_doc_becomes_a_docx_whose_text_reads_back()
    {
        // legacy.doc was written once by LibreOffice ("MS Word 97" filter) from two lines of text.
        var original = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Knowledge", "legacy.doc"));
        var scratch = Directory.CreateTempSubdirectory().FullName;

        var docx = LegacyWordConversion.Convert(original, scratch);

        using var package = new ZipArchive(new MemoryStream(docx));
        using var reader = new StreamReader(package.GetEntry("word/document.xml")!.Open());
        var text = WordEvidenceText.ReadPart(reader.ReadToEnd(), "word/document.xml");
        Assert.Contains("Invoice 4471 was paid on 3 March – “in full”.", text);
        Assert.Contains("Café receipt\ttotal $12.50", text);
        Assert.Empty(Directory.EnumerateFileSystemEntries(scratch));
    }

    [Fact]
    public void A_file_that_is_not_a_binary_doc_is_refused_before_any_scratch_work()
    {
        var scratch = Directory.CreateTempSubdirectory().FullName;

        Assert.Throws<InvalidDataException>(() => LegacyWordConversion.Convert(Encoding.UTF8.GetBytes("PK not a doc"), scratch));
        Assert.Empty(Directory.EnumerateFileSystemEntries(scratch));
    }
}
