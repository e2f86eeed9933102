/*
 * Renders a settings card that lists the custom commands, skills, user hooks and repository hooks
 * found for the open repository and the data folder, and lets the user allow or revoke the
 * repository's hooks. OnInitializedAsync runs RefreshAsync, which reads the inventory on a worker
 * thread and stores it in _inventory. BuildRenderTree draws from _inventory, _loading, _busy and
 * _error. An Allow or Revoke click runs DecideAsync, which saves the decision through the approval
 * store and then calls RefreshAsync again so the list reflects what was stored.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using MileVan.App.Services;
using MileVan.App.Components.Pages;
using MileVan.Hosting.Extensions;
using MileVan.Hosting;
using SydeTor.Coding.Extensions;
using SydeTor.Skills;
using System.Linq;

namespace MileVan.App.Components.Shared;

/// <summary>
/// Settings surface that lists project and user commands, skills and hooks, with a
/// per-repository approval gate for hooks.
/// </summary>
public class ExtensionsCard : ComponentBase
{
    /// <summary>
    /// Stays null until a read succeeds. While it is null the card shows a single placeholder line
    /// instead of the list.
    /// </summary>
    private MileVanExtensionInventory? _inventory;
    /// <summary>
    /// True only while DecideAsync is saving. It disables the Allow and Revoke buttons so a second
    /// click cannot start another save.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Starts true so that the first render, which happens before the first read finishes, says the
    /// card is still looking rather than that nothing was found.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by a failed read or a failed save and shown as an alert above the list. DecideAsync
    /// clears it before each save.
    /// </summary>
    private string? _error;

    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// Blazor renders once when RefreshAsync first awaits and again when the returned task
    /// completes, so both the loading text and the result appear.
    /// </summary>
    protected override Task OnInitializedAsync() => RefreshAsync();

    /// <summary>
    /// Uses the approval store registered in the open workspace's services. With no workspace, or
    /// none registered, it builds a file-backed store over the data paths, and it builds a new one
    /// on every access.
    /// </summary>
    private ICodingHookApprovalStore Approvals =>
        State.Workspace?.Services.GetService(typeof(ICodingHookApprovalStore)) as ICodingHookApprovalStore
        ?? new FileCodingHookApprovalStore(State.Paths);

    private async Task RefreshAsync()
    {
        _loading = true;
        try
        {
            // Workspace, paths, store and command names are captured here, on the component's
            // thread, so the Task.Run lambda works only with these locals.
            var workspace = State.Workspace;
            var root = workspace?.RepositoryRoot;
            var paths = State.Paths;
            var approvals = Approvals;
            // Only the names of the built-in slash commands are handed to the inventory.
            var builtIns = Session.BuiltInSlashCommands.Select(c => c.Name).ToArray();
            _inventory = await Task.Run(async () =>
            {
                // An open workspace supplies its own hook options. Otherwise the user-level
                // options are read from settings.
                var options = workspace?.CodingOptions.Hooks ?? UserHooks(paths);
                return await MileVanExtensions.InventoryAsync(
                    root, paths, options, approvals, builtIns);
            });
        }
        catch (Exception ex)
        {
            // The previous _inventory is kept, so a failed refresh leaves the last good list on
            // screen under the alert.
            _error = $"Could not read extensions: {ex.Message}";
        }
        finally
        {
            // Runs on failure too. If no inventory was ever read, the placeholder then changes
            // from "Looking for extensions…" to "Nothing found."
            _loading = false;
        }
    }

    /// <summary>User-level hooks from appsettings, used when no workspace is open.</summary>
    private static CodingHooksOptions UserHooks(MileVanDataPaths paths)
    {
        // Binding onto a fresh instance means a missing Coding:Hooks section leaves the options at
        // their defaults instead of failing.
        var options = new CodingHooksOptions();
        MileVanHostComposer.BuildConfiguration(paths).GetSection("Coding:Hooks").Bind(options);
        return options;
    }

    private async Task DecideAsync(RepoHookInspection repo, bool allow)
    {
        // Approvals are keyed by repository root, so without an open repository there is nothing
        // to record and the click does nothing.
        var root = State.Workspace?.RepositoryRoot;
        if (root is null)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            var approvals = Approvals;
            await Task.Run(async () =>
            {
                // Approval is stored with the Sha256 of the inspection the user was shown. If that
                // value is null an Allow click stores nothing, and the card is still refreshed.
                if (allow && repo.Sha256 is { } sha)
                {
                    await approvals.ApproveAsync(root, sha);
                }
                else if (!allow)
                {
                    // Revoking needs only the root, so it does not depend on the hash.
                    await approvals.RevokeAsync(root);
                }
            });
        }
        catch (Exception ex)
        {
            _error = $"Could not save the decision: {ex.Message}";
        }
        finally
        {
            _busy = false;
        }

        // Runs after a failed save as well, so the chips and buttons always match what the store
        // now holds.
        await RefreshAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants that Blazor uses to diff renders. Each loop
        // body reuses the same numbers on every iteration, so changing them means keeping them
        // unique within this method.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Extensions</h2>");
        builder.AddMarkupContent(3,
            "<p class=\"sc-card__copy\">\n" +
            "        Custom commands, skills and hooks from <span class=\"sc-mono\">.milevan/</span> (and <span class=\"sc-mono\">.claude/</span>) in the open repository\n" +
            "        and from <span class=\"sc-mono\">commands/</span> and <span class=\"sc-mono\">skills/</span> in the data folder.\n" +
            "        Skills also load from <span class=\"sc-mono\">.agents/skills/</span> in the open repository. User hooks are set in\n" +
            "        <span class=\"sc-mono\">settings.json</span> under <span class=\"sc-mono\">Coding:Hooks</span>.\n" +
            "    </p>");

        if (_error is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, _error);
            builder.CloseElement();
        }

        // A local copy keeps the whole render working on a single inventory instance.
        var inventory = _inventory;
        if (inventory is null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "sc-muted");
            // A null inventory with _loading false means no read has succeeded, which happens only
            // after a failure.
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
                builder.AddContent(19, "/" + command.Name + " ");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "sc-muted");
                builder.AddContent(22, command.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "sc-mono sc-muted");
                builder.AddContent(25, command.Path);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(26, "<span class=\"sc-chip\">command</span>");
                builder.CloseElement();
            }

            foreach (var skill in inventory.Skills)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "sc-list__row");
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "sc-grow");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "sc-field__label");
                builder.AddContent(33, skill.Name + " ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "sc-muted");
                builder.AddContent(36, skill.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "sc-mono sc-muted");
                builder.AddContent(39, skill.Path);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, "<span class=\"sc-chip\">skill</span>");
                builder.CloseElement();
            }

            foreach (var hook in inventory.UserHooks)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "sc-list__row");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "sc-grow");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "sc-field__label");
                // A hook with Event "E" and Matcher "m" is labelled "E [m]". With a null matcher
                // the label is just "E".
                builder.AddContent(47, $"{hook.Event}{(hook.Matcher is null ? "" : $" [{hook.Matcher}]")}");
                builder.CloseElement();
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "sc-mono sc-muted");
                builder.AddContent(50, hook.Command);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(51, "<span class=\"sc-chip\">user hook</span>");
                builder.CloseElement();
            }

            var repo = inventory.RepositoryHooks;
            // The repository section, including its Allow or Revoke control, is drawn only when a
            // hooks file exists. Otherwise nothing about repository hooks appears.
            if (repo is { Exists: true })
            {
                foreach (var hook in repo.Hooks)
                {
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "sc-list__row");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "sc-grow");
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "sc-field__label");
                    builder.AddContent(58, $"{hook.Event}{(hook.Matcher is null ? "" : $" [{hook.Matcher}]")}");
                    builder.CloseElement();
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "sc-mono sc-muted");
                    builder.AddContent(61, hook.Command);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(62, "span");
                    // Every repository hook chip is dimmed with sc-chip--off while the repository
                    // is not approved.
                    builder.AddAttribute(63, "class", "sc-chip " + (repo.Approved ? "" : "sc-chip--off"));
                    builder.AddContent(64, "repository hook");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "sc-list__row");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "sc-grow");
                builder.AddMarkupContent(69, "<div class=\"sc-field__label\">Repository hooks</div>");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "sc-mono sc-muted");
                builder.AddContent(72, repo.Path);
                builder.CloseElement();
                if (repo.Problem is not null)
                {
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "sc-muted");
                    builder.AddContent(75, repo.Problem);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "sc-chip " + (repo.Approved ? "sc-chip--ok" : "sc-chip--warn"));
                // Approved shows "allowed". Otherwise a reported Problem shows "off", and anything
                // else shows "not allowed".
                builder.AddContent(78, repo.Approved ? "allowed" : repo.Problem is not null ? "off" : "not allowed");
                builder.CloseElement();

                // Allow is offered when the inspection says approval is needed, and Revoke when
                // the repository is already approved. If neither holds, for example when a problem
                // blocks the hooks, no button is drawn.
                if (repo.NeedsApproval)
                {
                    builder.OpenElement(79, "button");
                    builder.AddAttribute(80, "type", "button");
                    builder.AddAttribute(81, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(82, "disabled", _busy);
                    // The lambda captures this render's repo, so the click acts on the inspection
                    // that was on screen when it was drawn.
                    builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DecideAsync(repo, true)));
                    builder.AddContent(84, "Allow");
                    builder.CloseElement();
                }
                else if (repo.Approved)
                {
                    builder.OpenElement(85, "button");
                    builder.AddAttribute(86, "type", "button");
                    builder.AddAttribute(87, "class", "sc-btn sc-btn--sm");
                    builder.AddAttribute(88, "disabled", _busy);
                    builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DecideAsync(repo, false)));
                    builder.AddContent(90, "Revoke");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Repository hooks count as found only when their file exists, matching the condition
            // that draws their section above.
            var nothingFound = inventory.Commands.Count == 0
                && inventory.Skills.Count == 0
                && inventory.UserHooks.Count == 0
                && inventory.RepositoryHooks is not { Exists: true };
            if (nothingFound)
            {
                builder.AddMarkupContent(91, "<p class=\"sc-muted\">No custom commands, skills or hooks found.</p>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
