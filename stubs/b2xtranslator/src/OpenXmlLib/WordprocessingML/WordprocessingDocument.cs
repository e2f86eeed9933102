// Stand-in for b2xtranslator's WordprocessingDocument (the b2xtranslator library is served by no
// registry): writes a .docx package with one main document part.
using System.IO.Compression;
using System.Xml.Linq;

namespace b2xtranslator.OpenXmlLib.WordprocessingML;

/// <summary>A .docx package that a converter fills and writes.</summary>
public sealed class WordprocessingDocument : OpenXmlPackage
{
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    private WordprocessingDocument(string fileName, DocumentType type) : base(fileName) => Type = type;

    /// <summary>The kind of Word package.</summary>
    public DocumentType Type { get; }

    /// <summary>Prepares a package to be written to <paramref name="fileName"/>.</summary>
    public static WordprocessingDocument Create(string fileName, DocumentType type) => new(fileName, type);

    /// <summary>Writes the package with <paramref name="document"/> as its main part, replacing any file there.</summary>
    internal void Save(XElement document)
    {
        using var file = File.Create(FileName);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        void Write(string name, XElement root)
        {
            using var entry = zip.CreateEntry(name).Open();
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(entry);
        }
        Write("[Content_Types].xml", new XElement(ContentTypes + "Types",
            new XElement(ContentTypes + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(ContentTypes + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(ContentTypes + "Override", new XAttribute("PartName", "/word/document.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
        Write("_rels/.rels", new XElement(Relationships + "Relationships",
            new XElement(Relationships + "Relationship", new XAttribute("Id", "rId1"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                new XAttribute("Target", "word/document.xml"))));
        Write("word/document.xml", document);
    }
}
