/*
 * Declares the panel's parameters and state fields. It reacts to parameter changes by closing and,
 * if the panel was open, reopening for the new binding. The fields hold the open session, the
 * reviewed plan and running preview, the displayed image, control ownership and human input,
 * diagnostics and saved checks; the other parts read and reset them. CheckDraft holds editable
 * check fields, and HumanView binds an observation to the run, epoch and viewport it came from.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Playwright;
using MileVan.App.Services;
using MileVan.Hosting.Projects;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using SydeTor.Abstractions.Computer;

namespace MileVan.App.Components.Chat;

public partial class TaskPreviewPanel : IDisposable
{
    /// <summary>
    /// Value is both what PressHumanKeyAsync sends, split on '+', and the list it checks against;
    /// Label is the display text.
    /// </summary>
    private static readonly (string Value, string Label)[] PreviewKeys =
    {
        ("Tab", "Tab"),
        ("Shift+Tab", "Shift + Tab"),
        ("Enter", "Enter"),
        ("Space", "Space"),
        ("Escape", "Escape"),
        ("Up", "Arrow up"),
        ("Down", "Arrow down"),
        ("Left", "Arrow left"),
        ("Right", "Arrow right"),
        ("Backspace", "Backspace"),
        ("Home", "Home"),
        ("End", "End"),
        ("PageUp", "Page up"),
        ("PageDown", "Page down"),
    };

    private bool _checksOpen;
    private CheckDraft? _checkDraft;
    private TaskPreviewCheckReceipt? _checkResult;
    private string? _checkNotice;
    private IReadOnlyList<TaskPreviewSavedCheck> _checks = Array.Empty<TaskPreviewSavedCheck>();
    /// <summary>
    /// _binding, _preview and _control record the parameters of the current session so
    /// OnParametersSetAsync can detect a change.
    /// </summary>
    private ITaskPreviewControl? _control;
    private TaskPreviewControlState? _ownership;
    /// <summary>
    /// Current input target; null disables input, and CurrentInput compares it by reference.
    /// </summary>
    private HumanView? _input;
    private string _inputText = "";
    private string _inputKey = "Tab";
    private TaskPreviewDiagnosticsSnapshot? _diagnostics;
    private string? _diagnosticNotice;
    private string? _diagnosticReadFailure;
    /// <summary>
    /// Incremented by each diagnostic action and reset; pending results carry the value they
    /// started with.
    /// </summary>
    private long _diagnosticRevision;
    private bool _diagnosticBusy;
    private bool _diagnosticsUnavailable;
    private Scope? _binding;
    private ITaskPreviewService? _preview;
    /// <summary>
    /// Created on each open and cancelled on close; its token is passed to all panel work.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private TaskPreviewPlan? _plan;
    /// <summary>
    /// The plan waiting for the user to approve its launch command after an Ask verdict.
    /// </summary>
    private TaskPreviewPlan? _approval;
    private TaskPreviewRun? _run;
    private TaskPreviewFrame? _frame;
    /// <summary>
    /// Starts at Desktop and is reset to it on close.
    /// </summary>
    private TaskPreviewViewport _viewport;
    private ElementReference _screen;
    private string? _image;
    private string? _error;
    private string _status = "";
    private bool _open;
    private bool _busy;
    /// <summary>
    /// Manual click coordinates used by ClickHumanPointAsync.
    /// </summary>
    private int _x;
    private int _y;

    [Parameter, EditorRequired] public Scope Binding { get; set; } = null!;
    [Parameter, EditorRequired] public ITaskPreviewService Preview { get; set; } = null!;
    /// <summary>
    /// Optional; without it the panel only captures screenshots and offers no human control.
    /// </summary>
    [Parameter] public ITaskPreviewControl? Control { get; set; }
    /// <summary>
    /// Checked by Current after every await, so a false result makes pending work discard its
    /// output.
    /// </summary>
    [Parameter, EditorRequired] public Func<bool> IsCurrent { get; set; } = null!;
    [Parameter, EditorRequired] public Func<CodingPermissionDecision> ReadPermission { get; set; } = null!;
    [Parameter, EditorRequired] public Func<Task> PrepareSetup { get; set; } = null!;
    [Parameter, EditorRequired] public Func<TaskPreviewFrame, bool, CancellationToken, Task> Attach { get; set; } = null!;
    /// <summary>
    /// Optional; when null, AddDiagnosticAsync does nothing.
    /// </summary>
    [Parameter] public Func<TaskPreviewRun, long, Func<bool>, CancellationToken, Task>? AddDiagnostic { get; set; }
    [Parameter] public bool HideEntryWhenClosed { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;

    public void Dispose() => Close();

    public bool IsOpen => _open;

    public async Task ToggleOpenAsync()
    {
        if (_open)
        {
            Close();
            if (OpenChanged.HasDelegate) await OpenChanged.InvokeAsync(false);
            StateHasChanged();
        }
        else
        {
            await ShowAsync();
            StateHasChanged();
        }
    }

    protected override Task OnParametersSetAsync()
    {
        // Scope is a record, so a new instance with the same task, root and generation counts as
        // unchanged; services are compared by reference.
        if (_binding == Binding && ReferenceEquals(_preview, Preview) &&
            ReferenceEquals(_control, Control)) return Task.CompletedTask;
        var wasOpen = _open;
        Close();
        _binding = Binding;
        _preview = Preview;
        _control = Control;
        // Reopens only if the panel was open, which starts a new review for the new binding.
        return wasOpen ? ShowAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Mutable form fields for a check being edited; Id and Version name the saved check, with
    /// version 0 for a new one.
    /// </summary>
    private sealed class CheckDraft
    {
        public CheckDraft(Guid id, long version, TaskPreviewCheckDefinition definition)
        {
            Id = id;
            Version = version;
            Title = definition.Title;
            Viewport = definition.Viewport;
            Role = definition.Role;
            Name = definition.Name;
            // A null exact text becomes an empty string for editing and turns back into null in
            // Definition.
            ExactText = definition.ExactText ?? "";
        }

        public Guid Id { get; }
        public long Version { get; }
        public string Title { get; set; }
        public TaskPreviewViewport Viewport { get; set; }
        public string Role { get; set; }
        public string Name { get; set; }
        public string ExactText { get; set; }

        /// <summary>
        /// Title and role are trimmed, while name and exact text are kept as entered; e.g. a title
        /// of "  Login  " becomes "Login".
        /// </summary>
        public TaskPreviewCheckDefinition Definition =>
            new(Title.Trim(), Viewport, Role.Trim(), Name, ExactText.Length == 0 ? null : ExactText);
    }

    /// <summary>
    /// CurrentInput matches it by reference, so a new view with equal values does not count as the
    /// current one.
    /// </summary>
    private sealed record HumanView(TaskPreviewRun Run, long Epoch, TaskPreviewViewport Viewport, ComputerObservation Observation);

    public sealed record Scope(string TaskId, string WorkingRoot, int Generation);
}
