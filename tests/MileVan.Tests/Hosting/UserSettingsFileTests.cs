/*
 * Checks that lane settings and a coding section written through one settings-file object are read
 * back by a second object over the same data folder, so the values travel through the file and not
 * through memory.
 */
using MileVan.Hosting;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Routing;

namespace MileVan.Tests.Hosting;

public sealed class UserSettingsFileTests : IDisposable
{
    /// <summary>
    /// Unique per test instance and removed in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "milevan-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Lanes_and_computer_settings_written_by_one_view_are_read_by_another()
    {
        var paths = new MileVanDataPaths(_root);
        var settings = new UserSettingsFile(paths);
        settings.WriteLanes(new CodingLaneOptions { DefaultLane = "local", Lanes = [new CodingLane("local", "Ollama", "qwen3")] });
        settings.WriteCodingSection("Computer", new CodingComputerOptions { Enabled = true, Width = 1024 });

        var reread = new UserSettingsFile(paths);
        Assert.Equal("qwen3", Assert.Single(reread.ReadLanes().Lanes).Model);
        Assert.Equal("local", reread.ReadLanes().DefaultLane);
        var computer = reread.ReadCodingSection<CodingComputerOptions>("Computer");
        Assert.True(computer.Enabled);
        // Height was never written yet reads as 800, so unwritten members come back with a
        // default.
        Assert.Equal((1024, 800), (computer.Width, computer.Height));
    }
}
