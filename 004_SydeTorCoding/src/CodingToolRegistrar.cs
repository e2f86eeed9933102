using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Planning;
using SydeTor.Coding.Tools;
using SydeTor.Missions;

namespace SydeTor.Coding;

/// <summary>
/// Registers all coding tools into the capability catalog.
/// </summary>
public sealed class CodingToolRegistrar : IHostedService
{
    /// <summary>
    /// Tools are resolved from the provider at start-up rather than injected, so optional services
    /// can be probed with GetService.
    /// </summary>
    private IServiceProvider _services;

    public CodingToolRegistrar(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Registration order: shared primitives first, then coding tools, then plan and desktop tools
    /// only when their services are present. Required services throw if missing; optional ones are
    /// skipped silently.
    /// </summary>
    public static void RegisterAll(IServiceProvider services)
    {
        // Reads the options value once during registration; a null provider result is tolerated
        // and the value itself is discarded.
        _ = services.GetService<IOptions<CodingOptions>>()?.Value;

        // Positioning: the coding family admits the workspace PRIMITIVES too (read,
        // write, edit, multi_edit, glob, grep, bash). Coding behaviour, not a second
        // capability surface—every primitive is the THIRD registration of the one
        // descriptor the conversational lanes hold (a cross-lane test proves value
        // identity), so taking the family on adds admission overlap, never a second
        // definition of what read/write/edit/bash mean.
        MissionPrimitiveTools.RegisterAll(services);

        var catalog = services.GetRequiredService<ICapabilityCatalog>();
        catalog.Register(services.GetRequiredService<EditFileTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GrepTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GlobTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GitStatusTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GitDiffTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GitCommitTool>().Descriptor);
        catalog.Register(services.GetRequiredService<GitLogTool>().Descriptor);
        catalog.Register(services.GetRequiredService<CredentialsListTool>().Descriptor);
        catalog.Register(services.GetRequiredService<HarnessDeclineTool>().Descriptor);
        // Plan tools need both a plan store and a turn accessor; with either missing they are not
        // registered at all.
        var planStore = services.GetService<IConversationPlanStore>();
        if (planStore is not null)
        {
            var turns = services.GetService<SydeTor.Agent.Runtime.ICurrentTurnContextAccessor>();
            if (turns is not null)
            {
                // The conversation id is read lazily from the current turn at call time, and is
                // null outside a turn.
                foreach (var tool in PlanTools.Create(planStore, () => turns.Current?.ConversationId))
                {
                    catalog.Register(tool);
                }
            }
        }
        catalog.Register(services.GetRequiredService<NotebookReadTool>().Descriptor);
        catalog.Register(services.GetRequiredService<NotebookEditTool>().Descriptor);
        // Screenshot + pointer tools are only registered when the package exists AND the
        // host selected a display's INPUT; the capability declaration names host, session,
        // display and seat (see CodingExecutionRequestFactory). There is still no terminal
        // driver and no input over /attach — selecting the display's existing keyboard and
        // pointer IS the consent for these primitives, and nothing else becomes allowed.
        var desktop = services.GetService<CodingComputerTools>();
        // Desktop tools appear only when a CodingComputerTools service was registered by the host.
        if (desktop is not null)
        {
            foreach (var tool in desktop.Descriptors)
            {
                catalog.Register(tool);
            }
        }
    }

    /// <summary>
    /// Ids of the fixed coding tools registered above; primitive, plan and desktop tools are not
    /// included.
    /// </summary>
    public static IReadOnlyList<string> CodingToolIds { get; } =
        ["code.edit_file", "code.grep", "code.glob",
         "git.status", "git.diff", "git.commit", "git.log",
         "credentials.list", "harness.decline", "notebook.read", "notebook.edit"];

    /// <summary>
    /// Registration runs once at host start; StopAsync leaves the catalog untouched.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        RegisterAll(_services);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
