using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Coding.Extensions;

namespace MileVan.App.Components.Chat;

/// <summary>
/// Lists the hooks a repository wants to run and lets the operator
/// approve them (the desktop trust gate) or dismiss the prompt.
/// </summary>
public class RepoHooksPrompt : ComponentBase
{
    /// <summary>The workspace whose repository is inspected.</summary>
    [Parameter]
    public WorkspaceHost? Workspace { get; set; }

    /// <summary>
    /// Workspace last inspected; compared by reference, so only a different host instance triggers
    /// a new inspection.
    /// </summary>
    private WorkspaceHost? _inspected;
    private RepoHookInspection? _inspection;
    private bool _dismissed;
    private bool _busy;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        // A repository's hooks are per workspace — a switch is a new
        // prompt, a dismissal recorded for the old one means nothing.
        if (ReferenceEquals(Workspace, _inspected))
        {
            return;
        }
        // Recorded before the read, so a parameter set arriving while the read is pending returns
        // early for this workspace.
        _inspected = Workspace;
        _dismissed = false;
        _error = null;
        _inspection = null;

        // With no workspace the fields stay cleared and nothing renders.
        if (Workspace is null)
        {
            return;
        }

        ICodingHookSource? source = Workspace.Services.GetService<ICodingHookSource>();
        // Hosts that register no hook source never show the prompt.
        if (source is null)
        {
            return;
        }
        // Captured before offloading so the background read does not touch the component's
        // parameter.
        string root = Workspace.RepositoryRoot;
        WorkspaceHost requested = Workspace;
        try
        {
            // Offloaded so the repository read does not stall the
            // host's render thread.
            RepoHookInspection? inspection = await Task.Run(() => source.InspectRepositoryAsync(root));
            if (ReferenceEquals(requested, _inspected))
            {
                _inspection = inspection;
            }
        }
        catch (Exception ex)
        {
            // A failed read leaves the prompt hidden; it is only logged.
            DesktopHost.LogToFile($"Could not inspect repository hooks: {ex.Message}");
        }
    }

    private async Task AllowAsync()
    {
        // Record the trust against the inspection's own content fingerprint —
        // the answer is to the exact content displayed — on the store this
        // host resolved from its own services, then refresh the inspection.
        // When saving or refreshing fails the displayed inspection stays and
        // the failure is shown in the prompt.
        string? sha = _inspection?.Sha256;
        // No fingerprint or no approval store means Allow does nothing: no busy state and no error
        // shown.
        ICodingHookApprovalStore? approvals =
            sha is null ? null : Workspace?.Services.GetService<ICodingHookApprovalStore>();
        if (approvals is null)
        {
            return;
        }
        // Disables both buttons while saving, so the same content cannot be approved twice at once
        // and the prompt cannot be dismissed mid-save.
        _busy = true;
        try
        {
            string root = Workspace!.RepositoryRoot;
            WorkspaceHost requested = Workspace;
            await Task.Run(() => approvals.ApproveAsync(root, sha!));
            // Re-resolved rather than reused; it throws if the source is gone, and that lands in
            // the catch as a save failure.
            ICodingHookSource? source = Workspace!.Services.GetRequiredService<ICodingHookSource>();
            // The fresh inspection decides visibility: once the approval holds, NeedsApproval is
            // false and the prompt disappears.
            RepoHookInspection? inspection = await Task.Run(() => source.InspectRepositoryAsync(root));
            if (ReferenceEquals(requested, _inspected))
            {
                _inspection = inspection;
            }
        }
        catch (Exception ex)
        {
            // A previous error is not cleared on success, but the prompt is hidden then anyway.
            _error = $"Could not save the approval: {ex.Message}";
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RepoHookInspection? inspection = _inspection;
        // Renders nothing until an inspection exists, when nothing needs approval, or after "Not
        // now" for this workspace.
        if (inspection is null || !inspection.NeedsApproval || _dismissed)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sc-notice sc-notice--warn sess-hooks-prompt");
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sc-grow");
        builder.AddMarkupContent(5, "<strong>This repository wants to run hooks.</strong>\n            ");
        builder.AddMarkupContent(6, "<span>They run on this computer with your permissions whenever their event fires. Allow?</span>\n            ");
        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "sc-mono sess-hooks-prompt__list");
        // Each hook is shown as "event [matcher]: command"; the bracket part is omitted when the
        // matcher is null.
        foreach (CodingHook hook in inspection.Hooks)
        {
            builder.OpenElement(9, "li");
            // Boxed as object so the event is rendered through its text form.
            builder.AddContent(10, (object)hook.Event);
            builder.AddContent(11, hook.Matcher is null ? "" : " [" + hook.Matcher + "]");
            builder.AddContent(12, ": ");
            // Added as text content, so repository-supplied commands are encoded, not parsed as
            // markup.
            builder.AddContent(13, hook.Command);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (_error is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddContent(15, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n        ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "sess-btn sess-btn--primary");
        builder.AddAttribute(20, "disabled", _busy);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(AllowAsync)));
        builder.AddContent(22, "Allow");
        builder.CloseElement();

        builder.AddMarkupContent(23, "\n        ");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "sess-btn");
        builder.AddAttribute(27, "disabled", _busy);
        // Dismissal lives only in this component; it is reset by a workspace switch and records no
        // decision.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => { _dismissed = true; })));
        builder.AddContent(29, "Not now");
        builder.CloseElement();

        builder.CloseElement();
    }
}
