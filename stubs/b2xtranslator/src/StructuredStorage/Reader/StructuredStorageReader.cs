// Stand-in for b2xtranslator's StructuredStorageReader (the b2xtranslator library is served by no
// registry): opens an OLE compound file through OpenMcdf and hands out its streams.
using OpenMcdf;

namespace b2xtranslator.StructuredStorage.Reader;

/// <summary>Reads the streams of an OLE compound file (a binary Office document).</summary>
public sealed class StructuredStorageReader : IDisposable
{
    private readonly RootStorage _root;

    /// <summary>Opens the compound file in <paramref name="stream"/>; the stream stays open.</summary>
    /// <exception cref="InvalidDataException">The stream is not a compound file.</exception>
    public StructuredStorageReader(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            _root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        }
        catch (Exception ex) when (ex is FormatException or IOException or ArgumentException)
        {
            throw new InvalidDataException("The file is not a readable compound file.", ex);
        }
    }

    /// <summary>Whether the root storage holds a stream named <paramref name="name"/>.</summary>
    internal bool HasStream(string name) => _root.TryGetEntryInfo(name, out var entry) && entry.Type == EntryType.Stream;

    /// <summary>The whole content of the root-level stream <paramref name="name"/>.</summary>
    /// <exception cref="InvalidDataException">No such stream.</exception>
    internal byte[] GetStream(string name)
    {
        if (!_root.TryOpenStream(name, out var stream))
            throw new InvalidDataException($"The compound file has no '{name}' stream.");
        using (stream)
        {
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }

    public void Dispose() => _root.Dispose();
}
