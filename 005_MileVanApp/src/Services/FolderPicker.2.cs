namespace MileVan.App.Services;

public sealed record FolderPickerRequest(string Title, string? InitialDirectory = null);

/// <summary>Reports no folder: picking is not supported here.</summary>
public sealed class NoOpFolderPickerService : IFolderPickerService
{
    public bool IsSupported => false;
    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default) => Task.FromResult<string?>(null);
}
