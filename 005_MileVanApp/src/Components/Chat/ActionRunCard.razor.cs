using Microsoft.AspNetCore.Components;
using SydeTor.Coding.Actions;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Renders a <see cref="CodingActionRunProgress"/> — an in-flight or finished
/// project action — as an inline chat card. While active it streams step
/// progress and offers Stop; once finished it shows the
/// aggregated outcome with an Output toggle and a Fix-with-Agent affordance on
/// failure. The parent owns run tracking and the dispatch callbacks; this
/// component only renders and forwards intents.
/// </summary>
public partial class ActionRunCard : ComponentBase
{
    [Parameter] public CodingActionRunProgress? Run { get; set; }

    [Parameter] public EventCallback<string> OnStop { get; set; }

    [Parameter] public EventCallback<CodingActionRunProgress> OnFixWithAgent { get; set; }

    /// <summary>Approve the action definition in the card itself and run it.</summary>
    [Parameter] public EventCallback<CodingActionRunProgress> OnApproveAndRun { get; set; }

    /// <summary>
    /// Rerun with inline-collected parameter values (missing-input path).
    /// The card gathers one value per <see cref="CodingActionRunProgress.MissingParameters"/>
    /// entry and hands the merged map back.
    /// </summary>
    [Parameter]
    public EventCallback<(CodingActionRunProgress Run, Dictionary<string, string> Values)> OnSubmitInputs { get; set; }

    [Parameter] public EventCallback OnDismiss { get; set; }

    private bool _showOutput;
    private string? _lastRunId;
    /// <summary>
    /// Parameter names differing only in case share one value.
    /// </summary>
    private readonly Dictionary<string, string> _paramValues = new(StringComparer.OrdinalIgnoreCase);

    protected override void OnParametersSet()
    {
        // New run instance → reset the output toggle and any collected inputs.
        if (Run?.RunId != _lastRunId)
        {
            // Status updates for the same RunId keep typed inputs and the output toggle.
            _lastRunId = Run?.RunId;
            _paramValues.Clear();
            // Output starts open only when a new run is first seen as Failed. A run that turns
            // Failed later under the same RunId keeps the user's current toggle.
            _showOutput = Run?.Status == CodingActionRunStatus.Failed;
        }
    }

    private Task SubmitInputsAsync()
    {
        if (Run is null)
        {
            return Task.CompletedTask;
        }

        // Hands over a copy, so a later Clear on a new run cannot change the map the parent
        // received. The copy keeps the case-insensitive key matching.
        return OnSubmitInputs.InvokeAsync(
            (Run, new Dictionary<string, string>(_paramValues, StringComparer.OrdinalIgnoreCase)));
    }
}
