/*
 * Renders a card that lists custom commands, skills, user hooks and repository hooks, and lets the
 * user allow or revoke the open repository's hooks. OnInitializedAsync starts RefreshAsync, which
 * reads AppState on the UI thread and then builds the inventory on the thread pool.
 * BuildRenderTree draws from the shared fields _inventory, _loading, _busy and _error. The Allow
 * and Revoke buttons call DecideAsync, which writes the decision through the approval store and
 * then calls RefreshAsync, so the card re-reads stored state after every change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Extensions;
using SydeTor.Coding.Extensions;

namespace MileVan.App.Components.Shared;

public class ExtensionsCard : ComponentBase
{
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Null until a refresh succeeds; a failed refresh leaves the previous inventory in place, so
    /// after a first failure it stays null.
    /// </summary>
    private MileVanExtensionInventory? _inventory;
    /// <summary>
    /// Starts true so the first render, before RefreshAsync finishes, shows the "Looking for
    /// extensions…" placeholder instead of "Nothing found."
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while DecideAsync writes a decision; it disables the Allow and Revoke buttons against a
    /// second click.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by either method on failure; only DecideAsync clears it, at the start of its own work.
    /// </summary>
    private string? _error;

    protected override Task OnInitializedAsync() => RefreshAsync();

    /// <summary>
    /// Evaluated anew on each access: the store registered in the workspace's services when there
    /// is one, else a file-backed store under State.Paths, which also covers a workspace that has
    /// none registered.
    /// </summary>
    private ICodingHookApprovalStore Approvals
        => State.Workspace?.Services.GetService(typeof(ICodingHookApprovalStore)) as ICodingHookApprovalStore
           ?? new FileCodingHookApprovalStore(State.Paths);

    private async Task RefreshAsync()
    {
        _loading = true;
        try
        {
            // Everything the background task needs is captured here on the UI thread, so the
            // Task.Run body never reads AppState.
            var workspace = State.Workspace;
            var root = workspace?.RepositoryRoot;
            var paths = State.Paths;
            var approvals = Approvals;
            // The names of the built-in slash commands are handed to the inventory along with the
            // other inputs.
            var builtIns = Pages.Session.BuiltInSlashCommands.Select(c => c.Name).ToArray();
            // Reads the extension files off the UI thread.
            _inventory = await Task.Run(async () =>
            {
                // Bound to the open workspace (user hooks only). With no
                // workspace, read user hooks from the data directory's
                // settings.json so the panel has something to show.
                var hooks = workspace?.CodingOptions.Hooks ?? UserHooks(paths);
                // root is null without a workspace; the inventory then comes from the data paths
                // and the user hooks alone.
                return await MileVanExtensions.InventoryAsync(
                    root, paths, hooks, approvals, builtIns);
            });
        }
        catch (Exception exception)
        {
            // Only the message is shown; _inventory is not reset, so the list from the last good
            // refresh stays visible under the alert.
            _error = "Could not read extensions: " + exception.Message;
        }
        finally
        {
            // Cleared in finally so a failed first load shows "Nothing found." instead of staying
            // on the loading text.
            _loading = false;
        }
    }

    /// <summary>
    /// Builds the host configuration without environment variables and binds the Coding:Hooks
    /// section into new options; a missing section leaves default-constructed options.
    /// </summary>
    private static CodingHooksOptions UserHooks(MileVanDataPaths paths)
    {
        var configuration = Hosting.MileVanHostComposer.BuildConfiguration(
            paths, environmentVariables: null);
        var hooks = new CodingHooksOptions();
        configuration.GetSection("Coding:Hooks").Bind(hooks);
        return hooks;
    }

    private async Task DecideAsync(RepoHookInspection repo, bool allow)
    {
        var root = State.Workspace?.RepositoryRoot;
        // Approvals are keyed by repository root, so without an open workspace there is nothing to
        // record; this returns without a refresh or a state change.
        if (root is null)
        {
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            // The approval file is a trust decision — written off the UI
            // thread, like the rest of this panel's synchronous file work.
            var approvals = Approvals;
            // Approval records the root together with the inspected hash. If allow is true but
            // Sha256 is null, neither branch runs and the method goes straight to the refresh.
            if (allow && repo.Sha256 is { } sha)
            {
                await Task.Run(() => approvals.ApproveAsync(root, sha));
            }
            else if (!allow)
            {
                // Revocation needs only the root, so it runs whether or not a hash was computed.
                await Task.Run(() => approvals.RevokeAsync(root));
            }
        }
        catch (Exception exception)
        {
            _error = "Could not save the decision: " + exception.Message;
        }
        finally
        {
            // Cleared before the refresh so the buttons in the refreshed render are enabled again.
            _busy = false;
        }
        // Runs after a failed save as well, so the chips and buttons reflect what the store
        // actually holds.
        await RefreshAsync();
    }

    /// <summary>
    /// Written against RenderTreeBuilder by hand: each sequence number is fixed to one source
    /// position, and loop bodies reuse the same numbers on every pass so the diff can match
    /// elements across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Extensions</h2>\n    ");
        builder.AddMarkupContent(3, "<p class=\"sc-card__copy\">\n        Custom commands, skills and hooks from <span class=\"sc-mono\">.milevan/</span> (and <span class=\"sc-mono\">.claude/</span>) in the open repository\n        and from <span class=\"sc-mono\">commands/</span> and <span class=\"sc-mono\">skills/</span> in the data folder. User hooks are set in\n        <span class=\"sc-mono\">settings.json</span> under <span class=\"sc-mono\">Coding:Hooks</span>.\n    </p>");

        if (_error is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, _error);
            builder.CloseElement();
        }

        // Copied to a local so the whole render works on one inventory even if a refresh assigns
        // the field mid-render.
        var inventory = _inventory;
        if (inventory is null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "sc-muted");
            // A null inventory after loading ends means the refresh failed, so the placeholder
            // switches to "Nothing found."
            builder.AddContent(10, _loading ? "Looking for extensions…" : "Nothing found.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "sc-list");

            foreach (var command in inventory.Commands)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "sc-list__row");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "sc-grow");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "sc-field__label");
                builder.AddContent(19, "/");
                builder.AddContent(20, command.Name);
                builder.AddContent(21, " ");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "sc-muted");
                builder.AddContent(24, command.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "sc-mono sc-muted");
                builder.AddContent(27, command.Path);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n                    ");
                builder.AddMarkupContent(29, "<span class=\"sc-chip\">command</span>");
                builder.CloseElement();
            }

            foreach (var skill in inventory.Skills)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "sc-list__row");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "sc-grow");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "sc-field__label");
                builder.AddContent(36, skill.Name);
                builder.AddContent(37, " ");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "sc-muted");
                builder.AddContent(40, skill.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "sc-mono sc-muted");
                builder.AddContent(43, skill.SkillFilePath);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(44, "\n                    ");
                builder.AddMarkupContent(45, "<span class=\"sc-chip\">skill</span>");
                builder.CloseElement();
            }

            foreach (var hook in inventory.UserHooks)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "sc-list__row");
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "sc-grow");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "sc-field__label");
                builder.AddContent(52, hook.Event);
                // A hook with Event "X" and Matcher "y" renders its label as "X [y]"; a null
                // matcher adds nothing.
                builder.AddContent(53, hook.Matcher is null ? "" : " [" + hook.Matcher + "]");
                builder.CloseElement();
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "sc-mono sc-muted");
                builder.AddContent(56, hook.Command);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                    ");
                builder.AddMarkupContent(58, "<span class=\"sc-chip\">user hook</span>");
                builder.CloseElement();
            }

            var repo = inventory.RepositoryHooks;
            // The property pattern skips the repository section both when RepositoryHooks is null
            // and when its file does not exist.
            if (repo is { Exists: true })
            {
                foreach (var hook in repo.Hooks)
                {
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "sc-list__row");
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "sc-grow");
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "sc-field__label");
                    builder.AddContent(65, hook.Event);
                    builder.AddContent(66, hook.Matcher is null ? "" : " [" + hook.Matcher + "]");
                    builder.CloseElement();
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "sc-mono sc-muted");
                    builder.AddContent(69, hook.Command);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(70, "\n                        ");
                    builder.OpenElement(71, "span");
                    // Every listed repository hook is dimmed with sc-chip--off until the
                    // repository's hooks are approved.
                    builder.AddAttribute(72, "class", "sc-chip " + (repo.Approved ? "" : "sc-chip--off"));
                    builder.AddContent(73, "repository hook");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "sc-list__row");
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "sc-grow");
                builder.AddMarkupContent(78, "<div class=\"sc-field__label\">Repository hooks</div>\n                        ");
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "sc-mono sc-muted");
                builder.AddContent(81, repo.Path);
                builder.CloseElement();
                if (repo.Problem is not null)
                {
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "sc-muted");
                    builder.AddContent(84, repo.Problem);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n                    ");
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "sc-chip " + (repo.Approved ? "sc-chip--ok" : "sc-chip--warn"));
                // Approved shows "allowed"; not approved with a Problem shows "off"; not approved
                // without one shows "not allowed".
                builder.AddContent(88, repo.Approved ? "allowed" : repo.Problem is not null ? "off" : "not allowed");
                builder.CloseElement();
                // Allow appears when approval is needed, Revoke only when the hooks are approved
                // and no approval is pending, and otherwise no button appears.
                if (repo.NeedsApproval)
                {
                    builder.OpenElement(89, "button");
                    builder.AddAttribute(90, "type", "button");
                    builder.AddAttribute(91, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(92, "disabled", _busy);
                    // The lambda captures this render's inspection, so DecideAsync approves
                    // exactly the hash the user saw listed.
                    builder.AddAttribute(93, "onclick", EventCallback.Factory.Create(this, () => DecideAsync(repo, true)));
                    builder.AddContent(94, "Allow");
                    builder.CloseElement();
                }
                else if (repo.Approved)
                {
                    builder.OpenElement(95, "button");
                    builder.AddAttribute(96, "type", "button");
                    builder.AddAttribute(97, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(98, "disabled", _busy);
                    builder.AddAttribute(99, "onclick", EventCallback.Factory.Create(this, () => DecideAsync(repo, false)));
                    builder.AddContent(100, "Revoke");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The empty message appears only when all three lists are empty and no repository
            // hooks file exists; a file that exists but lists no hooks still shows its status row.
            if (inventory.Commands.Count == 0 && inventory.Skills.Count == 0
                && inventory.UserHooks.Count == 0 && repo is not { Exists: true })
            {
                builder.AddMarkupContent(101, "<p class=\"sc-muted\">No custom commands, skills or hooks found.</p>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
