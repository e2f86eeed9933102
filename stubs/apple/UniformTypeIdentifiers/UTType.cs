// Stand-in for UniformTypeIdentifiers' UTType: a content type known by its file-name extension.
namespace UniformTypeIdentifiers;

/// <summary>A content type, e.g. the type of ".pdf" files.</summary>
public sealed class UTType : Foundation.NSObject
{
    private UTType(string extension) => PreferredFilenameExtension = extension;

    /// <summary>The extension that names files of this type, without the dot.</summary>
    public string PreferredFilenameExtension { get; }

    /// <summary>The type of files named with <paramref name="filenameExtension"/> (no dot).</summary>
    public static UTType CreateFromExtension(string filenameExtension) => new(filenameExtension.ToLowerInvariant());
}
