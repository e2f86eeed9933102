/*
 * Checks converting binary Word .doc files to .docx. The converted text keeps typographic
 * characters and tabs, and tracked insertions and deletions come through as marked revisions. The
 * scratch folder is left empty afterwards. Input that is not a binary .doc is refused before
 * anything is written to scratch.
 */
using System.IO.Compression;
using System.Text;
using SydeTor.Knowledge;

namespace MileVan.Tests.Knowledge;

public class LegacyWordConversionTests
{
    /// <summary>Converts a test .doc (written once by LibreOffice's "MS Word 97" filter) and reads the .docx text back.</summary>
    private static string ConvertAndRead(string name, string scratch)
    {
        // Sample files are read from a Knowledge folder beside the test assembly.
        var original = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Knowledge", name));
        var docx = LegacyWordConversion.Convert(original, scratch);
        using var package = new ZipArchive(new MemoryStream(docx));
        using var reader = new StreamReader(package.GetEntry("word/document.xml")!.Open());
        return WordEvidenceText.ReadPart(reader.ReadToEnd(), "word/document.xml");
    }

    [Fact]
    public void A_binary_doc_becomes_a_docx_whose_text_reads_back()
    {
        var scratch = Directory.CreateTempSubdirectory().FullName;

        var text = ConvertAndRead("legacy.doc", scratch);

        // The dash, curly quotes, accented letter and tab show that the text survives conversion
        // without being flattened.
        Assert.Contains("Invoice 4471 was paid on 3 March – “in full”.", text);
        Assert.Contains("Café receipt\ttotal $12.50", text);
        // Conversion removes everything it wrote to the scratch folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(scratch));
    }

    [Fact]
    public void Tracked_insertions_and_deletions_stay_revisions()
    {
        var text = ConvertAndRead("tracked.doc", Directory.CreateTempSubdirectory().FullName);

        // Revisions appear as bracketed markers, with an id and author, around the inserted or
        // deleted words.
        Assert.Contains("Kept text [revision id=1; author=Unknown] [inserted text]added words [/inserted text]", text);
        Assert.Contains("[deleted text]old words [/deleted text]end.", text);
    }

    [Fact]
    public void A_file_that_is_not_a_binary_doc_is_refused_before_any_scratch_work()
    {
        var scratch = Directory.CreateTempSubdirectory().FullName;

        // These bytes are plain text, not a binary Word file, and the scratch folder must stay
        // untouched.
        Assert.Throws<InvalidDataException>(() => LegacyWordConversion.Convert(Encoding.UTF8.GetBytes("PK not a doc"), scratch));
        Assert.Empty(Directory.EnumerateFileSystemEntries(scratch));
    }
}
