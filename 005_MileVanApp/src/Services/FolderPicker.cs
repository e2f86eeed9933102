namespace MileVan.App.Services;

/// <summary>Request for a native repository folder picker.</summary>
public sealed record FolderPickerRequest(string Title, string? InitialDirectory = null);

/// <summary>
/// Folder picker for hosts without a native one. Always returns null.
/// </summary>
public sealed class NoOpFolderPickerService : IFolderPickerService
{
    /// <summary>
    /// Hosts can use this to hide the picker. PickFolderAsync yields null, which RepositoryOpener
    /// treats as nothing chosen.
    /// </summary>
    public bool IsSupported => false;

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default)
        => Task.FromResult<string?>(null);
}
