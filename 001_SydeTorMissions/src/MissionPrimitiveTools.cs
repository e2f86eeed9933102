using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Abstractions;

namespace SydeTor.Missions;

/// <summary>Registers the mission primitives (<c>shell.exec</c>, <c>fs.read_file</c>, <c>fs.write_file</c>, <c>fs.multi_edit</c>) in the capability catalog.</summary>
public static class MissionPrimitiveTools
{
    /// <summary>
    /// Registers one descriptor per primitive; each tool comes from the container when it is
    /// registered there and is built over the registered <see cref="ISandboxPathResolver"/> otherwise.
    /// </summary>
    public static void RegisterAll(IServiceProvider services)
    {
        var catalog = services.GetRequiredService<ICapabilityCatalog>();
        catalog.Register(ActivatorUtilities.GetServiceOrCreateInstance<ShellExecTool>(services).Descriptor);
        foreach (var tool in ActivatorUtilities.GetServiceOrCreateInstance<WorkspaceFileTools>(services).Descriptors)
            catalog.Register(tool);
    }
}
