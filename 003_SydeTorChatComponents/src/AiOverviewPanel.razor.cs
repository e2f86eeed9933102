/*
 * Blazor component that takes AI usage, harness experiment overviews, their error texts and an
 * activity fragment as parameters, and derives a peak token count from the usage days.
 */
using SydeTor.Agent.Learning;
using SydeTor.HarnessLearning;
using Microsoft.AspNetCore.Components;

namespace SydeTor.Chat.Components;

/// <summary>Host-local AI usage and retained harness learning evidence.</summary>
public partial class AiOverviewPanel : ComponentBase
{
    [Parameter] public int Days { get; set; } = 7;
    [Parameter] public AiUsageOverview? Usage { get; set; }
    [Parameter] public string? UsageError { get; set; }
    [Parameter] public IReadOnlyList<HarnessExperimentOverview> Experiments { get; set; } = [];
    [Parameter] public string? ReportsError { get; set; }
    [Parameter] public RenderFragment? Activity { get; set; }

    private string _workload = "";

    /// <summary>
    /// Never below 1: null Usage or no days gives 1, and days with 0 and 0 tokens also give 1
    /// through Math.Max.
    /// </summary>
    private long PeakTokens => Math.Max(1, Usage?.Days.Select(d => d.Tokens).DefaultIfEmpty(1).Max() ?? 1);
}
