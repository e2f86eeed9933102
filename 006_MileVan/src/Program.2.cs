/*
 * Builds the configuration overrides for a run: the repository root under Coding:RepositoryRoot,
 * then whatever McpBridgeLocator adds from the data paths. It also supplies a host lifetime whose
 * start and stop finish at once.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using MileVan.Hosting;
using MileVan.Hosting.Mcp;

namespace MileVan;

internal class Program {
    internal static Dictionary<string, string> BuildOverrides(
        string repoRoot, MileVanDataPaths dataPaths) {
        Dictionary<string, string> overrides = new() {
            ["Coding:RepositoryRoot"] = repoRoot
        };
        McpBridgeLocator.AddOverrides(overrides, dataPaths);
        return overrides;
    }
}

internal sealed class NoopHostLifetime : IHostLifetime {
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
