using SydeTor.Abstractions.Context;

namespace SydeTor.Coding.Context;

/// <summary>
/// Re-reads the workspace files a coding pack cites. A source stays only while its file is
/// there, within the size bound and byte-for-byte the version it was read at; items citing a
/// source that went are dropped with it.
/// </summary>
public sealed class CodingContextSourceRevalidationService : IContextSourceRevalidationService
{
    private readonly long _maxFileBytes;

    /// <summary>Files larger than <paramref name="maxFileBytes"/> no longer validate.</summary>
    public CodingContextSourceRevalidationService(long maxFileBytes) => _maxFileBytes = maxFileBytes;

    /// <inheritdoc />
    public async Task<ContextPack> RevalidateAsync(ContextPack pack, CancellationToken ct = default)
    {
        var kept = new List<ContextSource>();
        foreach (var source in pack.Sources)
        {
            ct.ThrowIfCancellationRequested();
            if (await StillValidAsync(source, ct).ConfigureAwait(false)) kept.Add(source);
        }
        var keptIds = kept.Select(static s => s.Id).ToHashSet(StringComparer.Ordinal);
        var items = pack.Items.Where(i => i.SourceIds.All(keptIds.Contains)).ToList();
        return pack with
        {
            Sources = kept,
            Items = items,
            Coverage = pack.Coverage with { SourceValidation = kept.Count == pack.Sources.Count ? "validated" : "changed" }
        };
    }

    private async Task<bool> StillValidAsync(ContextSource source, CancellationToken ct)
    {
        // Only local files can be read again; any other source cannot be proved current.
        if (source.Kind is not ("markdown" or "skill" or "workspace-file") || source.Uri is not { Length: > 0 } path
            || source.SourceVersion is null || !File.Exists(path))
            return false;
        if (new FileInfo(path).Length > _maxFileBytes) return false;
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        return string.Equals(CodingContextPackEngine.Digest(bytes), source.SourceVersion, StringComparison.OrdinalIgnoreCase);
    }
}
