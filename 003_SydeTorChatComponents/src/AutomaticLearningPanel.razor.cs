using Microsoft.AspNetCore.Components;
using SydeTor.HarnessLearning;

namespace SydeTor.Chat.Components;

/// <summary>Where a host's automatic harness learning keeps its evidence, what it runs and whether it can run now.</summary>
public partial class AutomaticLearningPanel : ComponentBase
{
    [Parameter, EditorRequired] public HarnessLearningHost Host { get; set; } = default!;

    /// <summary>The experiment reports saved in the host's reports folder when the parameters were last set.</summary>
    private int _reports;

    protected override void OnParametersSet() =>
        _reports = Directory.Exists(Host.ReportsDirectory) ? Directory.EnumerateFiles(Host.ReportsDirectory, "*.json").Count() : 0;
}
