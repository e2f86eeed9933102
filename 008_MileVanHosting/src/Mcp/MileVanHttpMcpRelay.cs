using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using CoreHttp = SydeTor.Mcp.Core.HttpMcpRelay;
using SydeTor.Coding;
using SydeTor.Secrets;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// Stdio-owned access to one configured HTTP endpoint. The process writes only MCP
/// protocol messages; every failure is reported on standard error.
/// </summary>
public static class MileVanHttpMcpRelay
{
    /// <summary>
    /// Returns 0 on a normal end or host cancellation and 1 on any other failure.
    /// </summary>
    public static async Task<int> RunAsync(
        MileVanDataPaths paths, string serverName, CancellationToken ct = default)
    {
        try
        {
            // Server names are matched exactly here, case included; more than one match throws and
            // ends as a failure.
            var launch = new ExternalMcpServersFile(paths).Read().Servers
                .SingleOrDefault(s => s.Name == serverName)?.ToLaunch();
            if (launch?.Url is null || McpHttpLaunch.ValidationProblem(launch) is not null)
                throw new InvalidOperationException();

            var services = new ServiceCollection().AddLogging();
            MileVanHostComposer.AddMileVanSecrets(services, paths);
            using var provider = services.BuildServiceProvider();
            var vault = provider.GetRequiredService<ISecretVault>();
            var bearer = await McpHttpLaunch.ResolveBearerAsync(
                launch, vault, ct).ConfigureAwait(false);
            var relay = await CoreHttp.ConnectAsync(
                new Uri(launch.Url), bearer, ct).ConfigureAwait(false);
            // The relay is disposed after the stdio server, since the server is disposed first in
            // the inner block.
            await using (relay)
            {
                var server = McpServer.Create(new StdioServerTransport("milevan-http-relay"),
                    relay.ServerOptions(serverName));
                await using (server)
                {
                    await server.RunAsync(ct).ConfigureAwait(false);
                }
                return 0;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return 0;
        }
        catch
        {
            // At this point the MCP protocol has displaced the human console; stdout is the
            // protocol stream, so standard error is the only suitable diagnostic channel.
            // The message deliberately contains no command, endpoint, header or credential.
            Console.Error.WriteLine("MCP HTTP relay failed: configured endpoint or credential is unavailable.");
            return 1;
        }
    }
}
