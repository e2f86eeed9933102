// Stand-in for b2xtranslator's OpenXmlPackage (the b2xtranslator library is served by no registry):
// an Open XML package written to one file.
namespace b2xtranslator.OpenXmlLib;

/// <summary>An Open XML package that is written to <see cref="FileName"/>.</summary>
public abstract class OpenXmlPackage
{
    /// <summary>Kinds of Word package.</summary>
    public enum DocumentType
    {
        Document
    }

    protected OpenXmlPackage(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        FileName = fileName;
    }

    /// <summary>Path the package is written to.</summary>
    public string FileName { get; }
}
