/*
 * Runs the acceptance commands for a coding task, first rereading the Coding:Acceptance
 * configuration on every call. A command verifier is built from that fresh copy each time, so
 * settings changed while the program runs apply to the next verification.
 */
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Missions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace MileVan.Hosting;

/// <summary>Lets Options menu acceptance command changes affect the already-running gateway.</summary>
public sealed class ReloadingCodingAcceptanceVerifier(ShellExecTool shell, IConfiguration configuration)
    : ICodingAcceptanceVerifier
{
    public Task<CodingAcceptanceResult> VerifyAsync(CodingAcceptanceContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A new instance per call means keys missing from configuration keep the defaults and do
        // not carry over earlier values.
        var acceptance = new CodingAcceptanceOptions();
        // Locking the shared configuration keeps one call's reload and bind from overlapping
        // another's.
        lock (configuration)
        {
            (configuration as IConfigurationRoot)?.Reload();
            configuration.GetSection("Coding").GetSection("Acceptance").Bind(acceptance);
        }
        return new CodingCommandAcceptanceVerifier(shell, Options.Create(new CodingOptions { Acceptance = acceptance }))
            .VerifyAsync(context, ct);
    }
}
