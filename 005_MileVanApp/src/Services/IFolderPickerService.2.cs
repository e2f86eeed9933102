/*
 * Declares folder picking: check IsSupported, then request a folder path that may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MileVan.App.Services;

public interface IFolderPickerService
{
    bool IsSupported { get; }

    Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default);
}
