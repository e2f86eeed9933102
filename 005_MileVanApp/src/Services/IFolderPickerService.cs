using System.Collections.Concurrent;
using Microsoft.JSInterop;

namespace MileVan.App.Services;
 
/// <summary>Reads one native folder selection from the desktop shell.</summary>
public interface IFolderPickerService
{
    /// <summary>Whether this host can show its native folder chooser.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Shows the native chooser and returns the selected absolute directory.
    /// Returns <see langword="null"/> when the user cancels.
    /// </summary>
    Task<string?> PickFolderAsync(
        FolderPickerRequest request,
        CancellationToken ct = default);
}
