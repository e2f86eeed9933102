/*
 * Gives each test its own profile folder under the temp directory, named with a new GUID so tests
 * running side by side do not share files.
 */
using MileVan.Hosting;

namespace MileVan.Tests.Hosting;

/// <summary>A scratch MileVan profile folder, removed after the test.</summary>
internal sealed class TempProfile : IDisposable
{
    public TempProfile() => Paths = new MileVanDataPaths(Path.Combine(Path.GetTempPath(), "milevan-test-" + Guid.NewGuid().ToString("N")));

    public MileVanDataPaths Paths { get; }

    public void Dispose()
    {
        // Checked first because some tests never create the folder.
        if (Directory.Exists(Paths.RootDirectory)) Directory.Delete(Paths.RootDirectory, recursive: true);
    }
}
