/*
 * Re-reads configuration on each verification so that edits to the Coding:Acceptance settings
 * apply to the next check without a restart. The section is bound into fresh options, and a new
 * CodingCommandAcceptanceVerifier is built from them for that single call. When data paths are
 * given, it also receives a "test-report-scratch" folder under the sessions directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.Missions;

namespace MileVan.Hosting;

public sealed class ReloadingCodingAcceptanceVerifier(ShellExecTool shell, IConfiguration configuration, MileVanDataPaths? paths = null, ICodingTestReportArtifacts? artifacts = null) : ICodingAcceptanceVerifier
{
    public Task<CodingAcceptanceResult> VerifyAsync(CodingAcceptanceContext context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var acceptance = new CodingAcceptanceOptions();
        // The lock keeps one caller from reloading the shared configuration while another is still
        // binding from it.
        lock (configuration)
        {
            if (configuration is IConfigurationRoot root)
                root.Reload();
            configuration.GetSection("Coding").GetSection("Acceptance").Bind(acceptance);
        }
        return new CodingCommandAcceptanceVerifier(shell, Options.Create(new CodingOptions { Acceptance = acceptance }), artifacts, paths is null ? null
            : Path.Combine(paths.SessionsDirectory, "test-report-scratch")).VerifyAsync(context, ct);
    }
}
