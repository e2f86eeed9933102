/*
 * Blazor page at /new-task that starts a task either locally or in a Git worktree, then navigates
 * to the new session's page. Picking Worktree loads branch and checkout choices from AppState. The
 * user then either reuses a borrowable checkout or creates a worktree from a branch, and may copy
 * the current changes after previewing them and choosing untracked files. The _loading and
 * _starting flags block overlapping async actions and disable inputs while one runs, and _error
 * shows the message of the last failure. The render tree is built by hand, with sequence numbers
 * split across the helper render methods.
 */
namespace MileVan.App.Components.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using SydeTor.Coding.Agents;

[Route("/new-task")]
public class NewTask : ComponentBase
{
    /// <summary>
    /// Defaults to Local, the first enum member, so no worktree choices are loaded until the user
    /// switches to Worktree.
    /// </summary>
    private TaskMode _mode;
    /// <summary>
    /// Defaults to Create, and LoadWorktreeChoicesAsync forces it back to Create when there is
    /// nothing to borrow.
    /// </summary>
    private CheckoutMode _checkoutMode;
    /// <summary>
    /// Null until a load succeeds and reset to null when a load begins, so the worktree section is
    /// hidden while loading or after a failed load.
    /// </summary>
    private TaskWorktreeChoices? _choices;
    /// <summary>
    /// Untracked file paths ticked in the preview, compared ordinally; ticking a path twice keeps
    /// one entry, and StartAsync sends these paths with the snapshot.
    /// </summary>
    private readonly HashSet<string> _untracked = new(StringComparer.Ordinal);
    /// <summary>
    /// True only during StartAsync; together with _loading it rejects new actions and disables the
    /// controls.
    /// </summary>
    private bool _starting;
    private bool _loading;
    private bool _includeChanges;
    /// <summary>
    /// Must be set before a start that includes changes; StartAsync throws if it is still null.
    /// </summary>
    private TaskWorktreeSnapshotPreview? _snapshotPreview;
    /// <summary>
    /// Option values from the selects, matched by exact equality in SelectedBranch and
    /// SelectedCheckout.
    /// </summary>
    private string? _branchRef;
    private string? _checkoutPath;
    private string? _error;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AppState State { get; set; } = default!;

    private bool UseExisting => _checkoutMode == CheckoutMode.Existing;

    /// <summary>
    /// Null when no choices are loaded or when no branch has this ref, such as after the
    /// placeholder "Choose a branch" option is picked.
    /// </summary>
    private TaskBranch? SelectedBranch =>
        _choices?.Branches.FirstOrDefault(branch => branch.Ref == _branchRef);

    private TaskCheckout? SelectedCheckout =>
        _choices?.Borrowable.FirstOrDefault(checkout => checkout.Path == _checkoutPath);

    /// <summary>
    /// Runs on every mode change and on "Refresh choices", but does nothing outside Worktree mode
    /// or while another load is running.
    /// </summary>
    private async Task LoadWorktreeChoicesAsync()
    {
        // Cleared before the early return, so switching back to Local also removes an old worktree
        // error.
        _error = null;
        if (_mode != TaskMode.Worktree || _loading)
        {
            return;
        }
        // The old preview and ticked files belong to the previous choices, so they are dropped
        // before reloading.
        ResetSnapshot();
        _loading = true;
        _choices = null;
        try
        {
            var choices = await State.ReadTaskWorktreeChoicesAsync();
            _choices = choices;
            // Keeps the earlier branch if it still appears in the new list, otherwise falls back
            // to the destination's ref; for example, a deleted branch makes the selection jump to
            // the destination ref.
            _branchRef = SelectedBranch?.Ref ?? choices.Destination.Ref;
            // The Existing option is only rendered when something is borrowable, so Create is
            // forced to keep the select and the mode consistent.
            if (choices.Borrowable.Count == 0)
            {
                _checkoutMode = CheckoutMode.Create;
            }
        }
        catch (Exception ex)
        {
            // _choices stays null here, so only the error and the refresh button remain for a
            // retry.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Also unticks "Include current changes"; used when the branch or checkout mode changes.
    /// </summary>
    private void ResetSnapshot()
    {
        _includeChanges = false;
        ClearSnapshotPreview();
    }

    /// <summary>
    /// Keeps the include flag but drops the preview and the ticked paths, because those paths refer
    /// to files of the discarded preview.
    /// </summary>
    private void ClearSnapshotPreview()
    {
        _snapshotPreview = null;
        _untracked.Clear();
    }

    private async Task PreviewSnapshotAsync()
    {
        // Needs loaded choices and a branch that resolves; otherwise the click is ignored without
        // an error.
        if (_loading || _starting || _choices is not { } choices || SelectedBranch is not { } branch)
        {
            return;
        }
        _loading = true;
        _error = null;
        ClearSnapshotPreview();
        try
        {
            _snapshotPreview = await State.PreviewTaskWorktreeSnapshotAsync(choices, branch);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Only a value of exactly true adds the path; false or any other value removes it, and
    /// removing an absent path changes nothing.
    /// </summary>
    private void SelectUntracked(string path, ChangeEventArgs args)
    {
        if (args.Value is true)
        {
            _untracked.Add(path);
        }
        else
        {
            _untracked.Remove(path);
        }
    }

    /// <summary>
    /// Maps a status letter to a word; any letter other than A, D or M reads as "change". Callers
    /// never pass '.', which they skip.
    /// </summary>
    private static string ChangeText(char status) => status switch
    {
        'A' => "addition",
        'D' => "deletion",
        'M' => "edit",
        _ => "change",
    };

    /// <summary>
    /// Form submit handler; it is ignored while a start or a load is in progress.
    /// </summary>
    private async Task StartAsync()
    {
        if (_starting || _loading)
        {
            return;
        }
        _starting = true;
        _error = null;
        try
        {
            // Local mode ignores all worktree state. In Worktree mode, creating passes a branch
            // and no checkout, while reusing passes a checkout and no branch. Each missing
            // prerequisite throws InvalidOperationException, whose message ends up in _error for
            // the user.
            var session = _mode == TaskMode.Local
                ? await State.NewSessionAsync()
                : await State.NewWorktreeTaskAsync(
                    _choices ?? throw new InvalidOperationException("Refresh the worktree choices before starting."),
                    UseExisting ? null : SelectedBranch ?? throw new InvalidOperationException("Choose a starting branch."),
                    UseExisting ? SelectedCheckout ?? throw new InvalidOperationException("Choose an existing worktree.") : null,
                    snapshot: _includeChanges
                        ? new TaskWorktreeSnapshotSelection(
                            _snapshotPreview ?? throw new InvalidOperationException("Preview the current changes before starting."),
                            _untracked.ToArray())
                        : null);
            // Navigation happens only after the session is created; on failure the page stays, and
            // _starting is reset in either case.
            Nav.NavigateTo(AppNavigation.SessionUrl(session.Id));
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and unique across the helper methods: 13 to
    /// 26 for the mode field, 27 to 29 for local text, 30 to 142 for worktree content, and 143 and
    /// up for status, error and buttons. Reusing a number for a different element would confuse
    /// diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "New task - ");
            title.AddContent(3, DesktopHost.ApplicationTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sc-page");
        builder.AddMarkupContent(7, "<header class=\"sc-topbar\"><h1 class=\"sc-topbar__title\">New task</h1></header>\n    ");
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "sc-card");
        builder.OpenElement(10, "form");
        // Submit goes to StartAsync, and the next line prevents the browser's default form
        // submission.
        builder.AddAttribute(11, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, StartAsync));
        builder.AddEventPreventDefaultAttribute(12, "onsubmit", true);

        RenderModeField(builder);

        if (_mode == TaskMode.Local)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "sc-muted");
            builder.AddContent(29, State.HasProject ? "Use the files in the open project." : "Start a chat without a project.");
            builder.CloseElement();
        }
        else if (_choices is { } choices)
        {
            RenderWorktreeChoices(builder, choices);
        }

        // While a preview runs, _includeChanges is true; a choice load calls ResetSnapshot first,
        // so it is false. That picks the matching message. StartAsync never sets _loading, so no
        // status shows while starting.
        if (_loading)
        {
            builder.OpenElement(143, "p");
            builder.AddAttribute(144, "role", "status");
            builder.AddContent(145, _includeChanges ? "Reading current changes…" : "Reading branches and worktrees…");
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(146, "p");
            builder.AddAttribute(147, "class", "sc-notice sc-notice--error");
            builder.AddAttribute(148, "role", "alert");
            builder.AddContent(149, _error);
            builder.CloseElement();
        }

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "sc-row");
        builder.OpenElement(152, "button");
        builder.AddAttribute(153, "type", "submit");
        builder.AddAttribute(154, "class", "sc-btn sc-btn--primary");
        // Same condition the handlers use to ignore input, so a disabled button matches an ignored
        // click.
        builder.AddAttribute(155, "disabled", _starting || _loading);
        builder.AddContent(156, _starting ? "Starting…" : "Start task");
        builder.CloseElement();
        if (_mode == TaskMode.Worktree)
        {
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "type", "button");
            builder.AddAttribute(159, "class", "sc-btn");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWorktreeChoicesAsync));
            builder.AddAttribute(161, "disabled", _starting || _loading);
            builder.AddContent(162, "Refresh choices");
            builder.CloseElement();
        }
        builder.AddMarkupContent(163, "<a class=\"sc-btn\" href=\"/workspace\">Cancel</a>");
        builder.CloseElement();

        // Closes the form, the section and the page div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderModeField(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "sc-field");
        builder.AddMarkupContent(15, "Where to work\n                ");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "class", "sc-input");
        builder.AddAttribute(18, "disabled", _starting || _loading);
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_mode));
        // The binder converts the option string into TaskMode; returning the load task lets the
        // component render again once the choices arrive.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder<TaskMode>(this, value =>
        {
            _mode = value;
            return LoadWorktreeChoicesAsync();
        }, _mode));
        // Marks "value" as the attribute this binder updates, so the renderer keeps it in step
        // with what the user picks.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", "Local");
        builder.AddContent(23, "Local");
        builder.CloseElement();
        // Worktree is offered only when a project is open; otherwise Local is the only choice.
        if (State.HasProject)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", "Worktree");
            builder.AddContent(26, "Worktree");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWorktreeChoices(RenderTreeBuilder builder, TaskWorktreeChoices choices)
    {
        // Each entry is shown as a plain status line before the checkout field.
        foreach (var retained in choices.RetainedWorktrees)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "sc-muted");
            builder.AddAttribute(32, "role", "status");
            builder.AddContent(33, retained);
            builder.CloseElement();
        }

        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "sc-field");
        builder.AddMarkupContent(36, "Checkout\n                    ");
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "class", "sc-input");
        builder.AddAttribute(39, "disabled", _starting || _loading);
        builder.AddAttribute(40, "value", BindConverter.FormatValue(_checkoutMode));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder<CheckoutMode>(this, value =>
        {
            // A new checkout mode invalidates any snapshot choice made for the previous mode.
            _checkoutMode = value;
            ResetSnapshot();
        }, _checkoutMode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "Create");
        builder.AddContent(44, "Create a worktree");
        builder.CloseElement();
        if (choices.Borrowable.Count > 0)
        {
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "Existing");
            builder.AddContent(47, "Use an existing worktree");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Existing mode shows the borrowable checkouts, and Create mode shows the branch picker
        // with the snapshot options.
        if (UseExisting)
        {
            RenderExistingCheckout(builder, choices);
        }
        else
        {
            RenderStartingBranch(builder, choices);
        }
    }

    private void RenderExistingCheckout(RenderTreeBuilder builder, TaskWorktreeChoices choices)
    {
        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "sc-field");
        builder.AddMarkupContent(50, "Existing worktree\n                        ");
        builder.OpenElement(51, "select");
        builder.AddAttribute(52, "class", "sc-input");
        // Unlike the other selects, this one stays enabled while a load runs and is disabled only
        // while starting.
        builder.AddAttribute(53, "disabled", _starting);
        builder.AddAttribute(54, "value", BindConverter.FormatValue(_checkoutPath));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { _checkoutPath = value; }, _checkoutPath));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value");
        builder.AddContent(58, "Choose a worktree");
        builder.CloseElement();
        foreach (var checkout in choices.Borrowable)
        {
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", checkout.Path);
            // Each option shows the short ref and the path, but its value is the path, which
            // SelectedCheckout matches on.
            builder.AddContent(61, TaskWorktrees.ShortRef(checkout.Ref));
            builder.AddMarkupContent(62, " · ");
            builder.AddContent(63, checkout.Path);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Shows the commit of the chosen checkout and warns that sessions sharing it see the same
        // files.
        if (SelectedCheckout is { } selected)
        {
            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "sc-muted");
            builder.AddContent(66, "Current commit ");
            builder.OpenElement(67, "code");
            builder.AddContent(68, selected.Commit);
            builder.CloseElement();
            builder.AddContent(69, ". Sessions using this checkout share its files.");
            builder.CloseElement();
        }
    }

    private void RenderStartingBranch(RenderTreeBuilder builder, TaskWorktreeChoices choices)
    {
        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "class", "sc-field");
        builder.AddMarkupContent(72, "Starting branch\n                        ");
        builder.OpenElement(73, "select");
        builder.AddAttribute(74, "class", "sc-input");
        builder.AddAttribute(75, "disabled", _starting || _loading);
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_branchRef));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            _branchRef = value;
            ResetSnapshot();
        }, _branchRef));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(78, "option");
        builder.AddAttribute(79, "value");
        builder.AddContent(80, "Choose a branch");
        builder.CloseElement();
        foreach (var branch in choices.Branches)
        {
            builder.OpenElement(81, "option");
            builder.AddAttribute(82, "value", branch.Ref);
            builder.AddContent(83, TaskWorktrees.ShortRef(branch.Ref));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Without a resolved branch there is no commit to show and no snapshot option.
        if (SelectedBranch is not { } selected)
        {
            return;
        }

        builder.OpenElement(84, "p");
        builder.AddAttribute(85, "class", "sc-muted");
        builder.AddContent(86, "Starting commit ");
        builder.OpenElement(87, "code");
        builder.AddContent(88, selected.Commit);
        builder.CloseElement();
        builder.AddContent(89, ".");
        builder.CloseElement();

        // Including changes is offered only when the branch's commit equals the destination's
        // commit; the changes come from the destination checkout shown below. Picking another
        // branch calls ResetSnapshot, so a hidden checkbox never stays ticked.
        if (selected.Commit == choices.Destination.Commit)
        {
            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "sc-row");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", "checkbox");
            builder.AddAttribute(94, "disabled", _loading || _starting);
            builder.AddAttribute(95, "checked", BindConverter.FormatValue(_includeChanges));
            builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) =>
            {
                // Toggling drops any earlier preview, so a fresh preview is needed before starting
                // with changes.
                _includeChanges = value;
                ClearSnapshotPreview();
            }, _includeChanges));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n                                ");
            builder.AddMarkupContent(98, "<span>Include current changes</span>");
            builder.CloseElement();
        }

        if (_includeChanges)
        {
            builder.OpenElement(99, "p");
            builder.AddAttribute(100, "class", "sc-muted");
            builder.AddContent(101, "Source checkout ");
            builder.OpenElement(102, "code");
            builder.AddContent(103, choices.Destination.Path);
            builder.CloseElement();
            builder.AddMarkupContent(104, " · ");
            builder.OpenElement(105, "code");
            builder.AddContent(106, TaskWorktrees.ShortRef(choices.Destination.Ref));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n                            ");
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "sc-btn");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewSnapshotAsync));
            builder.AddAttribute(112, "disabled", _loading || _starting);
            builder.AddContent(113, "Preview current changes");
            builder.CloseElement();
            // The list appears only after PreviewSnapshotAsync succeeds for the current selection.
            if (_snapshotPreview is { } preview)
            {
                RenderSnapshotPreview(builder, preview);
            }
        }
        else
        {
            builder.AddMarkupContent(142, "<p class=\"sc-muted\">The new worktree starts from committed files.</p>");
        }
    }

    private void RenderSnapshotPreview(RenderTreeBuilder builder, TaskWorktreeSnapshotPreview preview)
    {
        builder.AddMarkupContent(114, "<p class=\"sc-muted\">This preview covers the whole Git checkout. Tracked changes are included. Select any untracked files to copy. Ignored files stay in the source.</p>");
        // An empty preview still counts as a preview, so a start with changes can go ahead and
        // copy nothing.
        if (preview.Files.Count == 0)
        {
            builder.AddMarkupContent(115, "<p>No current changes to copy.</p>");
            return;
        }

        builder.OpenElement(116, "ul");
        builder.AddAttribute(117, "class", "sc-list");
        builder.AddAttribute(118, "aria-label", "Files in the snapshot preview");
        foreach (var file in preview.Files)
        {
            builder.OpenElement(119, "li");
            builder.AddAttribute(120, "class", "sc-list__row");
            // Only untracked files get a checkbox; tracked changes are copied without a choice, as
            // the text above says.
            if (file.Untracked)
            {
                builder.OpenElement(121, "label");
                builder.AddAttribute(122, "class", "sc-grow");
                builder.OpenElement(123, "input");
                builder.AddAttribute(124, "type", "checkbox");
                builder.AddAttribute(125, "checked", _untracked.Contains(file.Path));
                // The foreach variable is new on each pass, so each checkbox's lambda passes its
                // own file's path.
                builder.AddAttribute(126, "onchange", EventCallback.Factory.Create(this, (ChangeEventArgs args) => SelectUntracked(file.Path, args)));
                builder.AddAttribute(127, "disabled", _starting);
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                                                        ");
                builder.AddContent(129, file.Path);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "sc-grow");
                builder.AddContent(132, file.Path);
                builder.CloseElement();
            }
            // '.' marks no change in that column, so the label is left out; a file can show both a
            // staged and a working label.
            if (file.Staged != '.')
            {
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "sc-muted");
                builder.AddContent(135, "Staged ");
                builder.AddContent(136, ChangeText(file.Staged));
                builder.CloseElement();
            }
            if (file.Working != '.')
            {
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "sc-muted");
                builder.AddContent(139, "Working ");
                builder.AddContent(140, ChangeText(file.Working));
                builder.CloseElement();
            }
            if (file.Untracked)
            {
                builder.AddMarkupContent(141, "<span class=\"sc-muted\">Untracked</span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Option values "Create" and "Existing" are parsed into these names by the binder, so renaming
    /// a member breaks the select.
    /// </summary>
    private enum CheckoutMode
    {
        Create,
        Existing,
    }

    /// <summary>
    /// The "Local" and "Worktree" option values must match these names for the mode binder to parse
    /// them.
    /// </summary>
    private enum TaskMode
    {
        Local,
        Worktree,
    }
}
