/*
 * Startup helpers for the host: a lifetime that waits for nothing, lane discovery bounded by a
 * timeout and Ctrl+C, and the configuration override map for the chosen checkout.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MileVan;
using MileVan.Hosting;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Secrets;
using MileVan.Ui;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;

/// <summary>
/// Both methods finish at once, so a host using this lifetime neither waits for a start signal nor
/// does any work when stopping.
/// </summary>
internal sealed class NoopHostLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

internal partial class Program
{
    internal static async Task<CodingLaneSet?> ResolveLanesAsync(IServiceProvider services)
    {
        using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        // Setting e.Cancel keeps the process alive on Ctrl+C. It cancels the same token as the
        // 6-second timeout, so both end discovery the same way.
        ConsoleCancelEventHandler cancel = (_, e) =>
        {
            e.Cancel = true;
            timeout.Cancel();
        };
        Console.CancelKeyPress += cancel;
        try
        {
            await using AsyncServiceScope scope = services.CreateAsyncScope();
            ICodingLaneSource laneSource = scope.ServiceProvider.GetRequiredService<ICodingLaneSource>();
            return await laneSource.GetLanesAsync("cli-inventory", timeout.Token);
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Lane discovery was cancelled or timed out.");
            return null;
        }
        catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is NotSupportedException
            || ex is System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("Lane inventory could not be read. Check the model sources in your profile.");
            return null;
        }
        finally
        {
            // Removing the handler in finally matters because the token source is disposed when
            // the method ends. A later Ctrl+C calling Cancel on it would throw
            // ObjectDisposedException.
            Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>
    /// Builds the configuration override map for the active checkout.
    /// </summary>
    internal static Dictionary<string, string> BuildConfigOverrides(
        string repoRoot,
        MileVanDataPaths dataPaths,
        bool? contextEngineOverride = null)
    {
        Dictionary<string, string> overrides = new Dictionary<string, string>
        {
            ["Coding:RepositoryRoot"] = repoRoot
        };

        // With null, neither key is written, so the saved preference applies. With true or false,
        // both keys get the same value.
        if (contextEngineOverride.HasValue)
        {
            bool enabled = contextEngineOverride.Value;
            overrides["Coding:ContextEngine:Enabled"] = enabled ? "true" : "false";
            overrides["Coding:ContextEngine:Override"] = enabled ? "true" : "false";
        }

        // McpBridgeLocator adds its entries to the same map after the repository and
        // context-engine keys are set.
        McpBridgeLocator.AddOverrides(overrides, dataPaths);
        return overrides;
    }
}
