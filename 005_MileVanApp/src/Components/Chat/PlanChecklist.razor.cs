/*
 * Renders a collapsible plan checklist that can be opened and closed, marks each item with a glyph
 * chosen from its status and exposes an Approve callback while approval is awaited.
 */
using Microsoft.AspNetCore.Components;
using SydeTor.Coding.Planning;

namespace MileVan.App.Components.Chat;

/// <summary>Compact, non-blocking plan checklist. <c>AwaitingApproval</c>
/// renders a native Approve affordance.</summary>
public partial class PlanChecklist : ComponentBase
{
    [Parameter] public ConversationPlan Plan { get; set; } = ConversationPlan.Empty;
    [Parameter] public bool AwaitingApproval { get; set; }
    [Parameter] public bool ApprovalDisabled { get; set; }
    [Parameter] public EventCallback OnApprove { get; set; }

    private bool _open;

    private void Toggle() => _open = !_open;

    /// <summary>
    /// Any status other than InProgress or Completed, such as pending, falls back to the hollow
    /// circle.
    /// </summary>
    private static string Mark(PlanItemStatus status) => status switch
    {
        PlanItemStatus.InProgress => "▸",
        PlanItemStatus.Completed => "✓",
        _ => "○",
    };

}
