using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Coding;

namespace MileVan.Hosting.Mcp;

/// <summary>
/// Merges the operator's external-MCP-server file into the native agents' external server list.
/// </summary>
/// <remarks>
/// As an <see cref="IPostConfigureOptions{TOptions}"/> it runs whenever a <see cref="CodingOptions"/> instance is
/// built, reading the file each time rather than caching it.
/// </remarks>
internal sealed class ExternalMcpNativeOptions : IPostConfigureOptions<CodingOptions>
{
    private readonly ExternalMcpServersFile file;
    private readonly ILogger<ExternalMcpNativeOptions> logger;

    public ExternalMcpNativeOptions(ExternalMcpServersFile file, ILogger<ExternalMcpNativeOptions> logger)
    {
        this.file = file;
        this.logger = logger;
    }

    public void PostConfigure(string? name, CodingOptions options)
    {
        ExternalMcpServersSnapshot snapshot;
        try
        {
            // Read on every options build, so file edits apply the next time options are built.
            snapshot = file.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable list leaves the configured servers unchanged.
            logger.LogWarning(ex, "Could not read the external MCP server list at {Path}", file.Path);
            // Only IO and permission errors are absorbed; any other exception from Read still
            // propagates.
            return;
        }

        foreach (var problem in snapshot.Problems)
        {
            logger.LogWarning("External MCP server list {Path}: {Problem}", file.Path, problem);
        }

        // A server already configured under the same name keeps its settings; the file's entry is skipped.
        var declared = new HashSet<string>(
            options.NativeAgents.ExternalMcpServers.Select(server => server.ServerName),
            StringComparer.OrdinalIgnoreCase);
        foreach (var server in snapshot.Servers)
        {
            // Add returns false for a name already configured or earlier in the file, so the first
            // occurrence wins, ignoring case.
            if (declared.Add(server.Name))
            {
                options.NativeAgents.ExternalMcpServers.Add(server.ToLaunch());
            }
        }
    }
}
