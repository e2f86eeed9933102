using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Coding.Permissions;

namespace MileVan.App.Components.Chat;

/// <summary>
/// The repository-settings prompt. A repository's settings file may add
/// rule lines; adding ALLOW rules widens what a checkout can do unasked,
/// so they are inert until the operator approves THAT content. Approving
/// records the trust against the exact content fingerprint the read plane
/// returned — the answer is about bytes that were displayed. Deny rules
/// need no approval and are never suppressed. Mirrors
/// <see cref="RepoHooksPrompt"/>.
/// </summary>
public class RepoSettingsPrompt : ComponentBase
{
    /// <summary>The workspace whose repository is inspected.</summary>
    [Parameter]
    public WorkspaceHost? Workspace { get; set; }

    /// <summary>
    /// Workspace last inspected; compared by reference, so only a different host instance triggers
    /// a new inspection.
    /// </summary>
    private WorkspaceHost? _inspected;
    private RepositoryPermissionInspection? _inspection;
    private bool _dismissed;
    private bool _busy;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        // A repository's settings are per workspace — a switch is a new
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

        // Resolved through the host's published helper.
        IServiceProvider services = Workspace.Services;
        // Captured before offloading so the background read does not touch the component's
        // parameter.
        string root = Workspace.RepositoryRoot;
        WorkspaceHost requested = Workspace;
        try
        {
            // Offloaded so the repository read does not stall the
            // host's render thread.
            RepositoryPermissionInspection? inspection = await Task.Run(() => MileVanPermissions.InspectRepositoryAsync(services, root));
            // Only the read for the workspace still inspected may set the prompt.
            if (ReferenceEquals(_inspected, requested))
            {
                _inspection = inspection;
            }
        }
        catch (Exception ex)
        {
            // A failed read leaves the prompt hidden; it is only logged.
            DesktopHost.LogToFile($"Could not inspect repository permission rules: {ex.Message}");
        }
    }

    private async Task AllowAsync()
    {
        // Record the trust against the inspection's own content fingerprint
        // — the answer is to the exact content displayed — on the store this
        // host resolved from its own services, then refresh the inspection.
        // When saving or refreshing fails the displayed inspection stays and
        // the failure is shown in the prompt.
        string? sha = _inspection?.Sha256;
        // No fingerprint or no approval store means Allow does nothing: no busy state and no error
        // shown.
        ICodingRepositorySettingsApprovalStore? approvals =
            sha is null ? null : Workspace?.Services.GetService<ICodingRepositorySettingsApprovalStore>();
        if (approvals is null)
        {
            return;
        }
        // Disables both buttons while saving, so the same content cannot be approved twice at once
        // and the prompt cannot be dismissed mid-save.
        _busy = true;
        try
        {
            IServiceProvider services = Workspace!.Services;
            string root = Workspace.RepositoryRoot;
            WorkspaceHost requested = Workspace;
            // Approval comes first, so the following inspection reflects the stored trust; if the
            // save throws, no refresh happens and the old inspection stays.
            await Task.Run(() => approvals.ApproveAsync(root, sha!));
            // The fresh inspection decides visibility: once the approval holds, NeedsApproval is
            // false and the prompt disappears.
            RepositoryPermissionInspection? inspection = await Task.Run(() => MileVanPermissions.InspectRepositoryAsync(services, root));
            if (ReferenceEquals(_inspected, requested))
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
        RepositoryPermissionInspection? inspection = _inspection;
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
        builder.AddMarkupContent(5, "<strong>This repository asks to let some tools run without a prompt.</strong>\n            ");
        builder.AddMarkupContent(6, "<span>Its settings file lists allow rules; applying them widens what runs unasked in this repository. Deny rules always apply.</span>\n            ");
        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "sc-mono sess-hooks-prompt__list");
        // Allow rules come first because they are what the approval covers.
        foreach (string rule in inspection.Allow)
        {
            builder.OpenElement(9, "li");
            builder.AddContent(10, "allow ");
            // Added as text content, so repository-supplied rules are encoded, not parsed as
            // markup.
            builder.AddContent(11, rule);
            builder.CloseElement();
        }
        // Deny rules are listed for context only, marked as always applied, since approving does
        // not change them.
        foreach (string rule in inspection.Deny)
        {
            // Separate sequence numbers from the allow items keep the two loops distinct in the
            // render diff.
            builder.OpenElement(12, "li");
            builder.AddContent(13, "deny ");
            builder.AddContent(14, rule);
            builder.AddContent(15, " ");
            builder.AddMarkupContent(16, "<span class=\"sc-muted\">(always applied)</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        if (_error is not null)
        {
            builder.OpenElement(17, "span");
            builder.AddContent(18, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "sess-btn sess-btn--primary");
        builder.AddAttribute(23, "disabled", _busy);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(AllowAsync)));
        builder.AddContent(25, "Allow");
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n        ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "sess-btn");
        builder.AddAttribute(30, "disabled", _busy);
        // Dismissal lives only in this component; it is reset by a workspace switch and records no
        // decision.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => { _dismissed = true; })));
        builder.AddContent(32, "Not now");
        builder.CloseElement();

        builder.CloseElement();
    }
}
