using SydeTor.Abstractions.Computer;
using SydeTor.Agent.Catalog;
using SydeTor.Missions;

namespace SydeTor.Coding.Computer;

/// <summary>
/// The desktop tools a host offers when it selected a display's input: computer.observe (a fresh
/// observation of the surface) and computer.act (a batch of pointer and keyboard actions against
/// the latest observation), on the surface <paramref name="surface"/> opens when a call first needs it.
/// </summary>
public sealed class CodingComputerTools(Func<CancellationToken, Task<PlaywrightComputerSurface>> surface)
{
    public sealed record ObserveInput;

    public IReadOnlyList<ToolDescriptor> Descriptors { get; } =
    [
        ToolDescriptor.Create<ObserveInput, ComputerObservation>(
            "computer.observe", "computer", "Take a fresh observation (screenshot and layout) of the selected surface.",
            ToolCostClass.Free, ToolSideEffect.ReadOnly, async (_, ct) => await (await surface(ct)).ObserveAsync(ct)),
        ToolDescriptor.Create<ComputerActionBatch, ComputerActionResult>(
            "computer.act", "computer", "Run pointer and keyboard actions against the latest observation of the selected surface.",
            ToolCostClass.Free, ToolSideEffect.External, async (batch, ct) => await (await surface(ct)).ExecuteBatchAsync(batch, ct)),
    ];
}
