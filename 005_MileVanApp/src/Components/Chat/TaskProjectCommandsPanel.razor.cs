/*
 * Code-behind for a Blazor panel that finds build and test commands in a task's project folder.
 * The user picks one, loads a stored revision of it, edits that revision as a draft, saves it
 * against the expected revision and starts it as a background shell run. Every async action goes
 * through WorkAsync, which runs the work on the thread pool under the component's lifetime token,
 * shows a busy label and turns failures into an error message. DiscoverAsync fills _binding and
 * _discovery, and ReviewAsync loads a revision that ShowRevision copies into _draft and the text
 * fields. The Edit methods change the draft, while SaveAsync and RunAsync act only if the binding
 * and revision they receive still match the current ones. A nested PreparationSource adapts
 * checkout preparation for the same control, binding and folder.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using SydeTor.Chat.Components;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.App.Components.Chat;

public partial class TaskProjectCommandsPanel :
    ComponentBase,
    IDisposable
{
    /// <summary>
    /// Cancelled and disposed in Dispose, and its token goes to every WorkAsync call, so pending
    /// work is cancelled when the panel is torn down.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Set by Dispose and checked after awaits, so results that arrive after teardown are dropped
    /// rather than written into state.
    /// </summary>
    private bool _disposed;
    private TaskCommandBinding? _binding;
    private ProjectCommandDiscoveryResult? _discovery;
    /// <summary>
    /// The revision the draft was loaded from, which SaveAsync and RunAsync pass on as the expected
    /// revision; _latest is set with it by ReviewLatestAsync and cleared by ShowRevision.
    /// </summary>
    private TaskProjectCommandRevision? _expected;
    private TaskProjectCommandRevision? _latest;
    private TaskProjectCommandDefinition? _draft;
    private string _folder = ".";
    private string _candidateId = "";
    /// <summary>
    /// Bumped on every draft change, discovery or revision load; RunAsync compares its argument
    /// with this value, so a run asked for against an older state is ignored.
    /// </summary>
    private long _edit;
    /// <summary>
    /// Set by any edit and by ReviewLatestAsync, and blocks RunAsync until the draft is saved or
    /// reset.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Set when a save or run returns no result; it also blocks RunAsync, and ResetDraft keeps it.
    /// </summary>
    private bool _actionFailed;
    /// <summary>
    /// Holds the pending label while WorkAsync runs; a non-null value makes CanAct false, so only
    /// one action runs at a time.
    /// </summary>
    private string? _busy;
    private string? _notice;
    private string? _error;
    /// <summary>
    /// Timeout and environment are kept as raw text so that bad input can still be shown and
    /// edited; SaveAsync parses them.
    /// </summary>
    private string _timeout = "";
    private string _environment = "";
    /// <summary>
    /// Rebuilt by SetPreparationSource only when the control, binding or folder changes, so the
    /// same instance survives rerenders.
    /// </summary>
    private PreparationSource? _preparation;

    [Parameter, EditorRequired] public ITaskCommandControl Control { get; set; } = null!;
    [Parameter, EditorRequired] public ITaskProjectCommandControl Projects { get; set; } = null!;
    [Parameter, EditorRequired] public string PanelId { get; set; } = "";
    [Parameter, EditorRequired] public Func<bool> IsCurrent { get; set; } = null!;
    [Parameter] public bool Active { get; set; }
    [Parameter] public EventCallback<BackgroundShellInfo> OnRun { get; set; }

    /// <summary>
    /// Gate for every user action: the panel is not disposed, is active, is still current by the
    /// parent's callback and has no work in progress.
    /// </summary>
    private bool CanAct => !_disposed && Active && IsCurrent() && _busy is null;

    protected override void OnParametersSet() => SetPreparationSource();

    private void SetPreparationSource()
    {
        // With no discovery yet the folder is ".", the same as the initial _folder.
        var folder = _discovery?.RelativeDirectory ?? ".";
        // Controls that do not support checkout preparation get no source.
        if (Control is not ITaskCheckoutPreparation preparation)
        {
            _preparation = null;
            return;
        }

        // A new source is built when none exists or when the control reference, binding or folder
        // differs from the one it was made for.
        if (_preparation?.Matches(Control, _binding, folder) != true)
            _preparation = new(Control, preparation, _binding, folder);
    }

    private async Task DiscoverAsync()
    {
        if (!CanAct) return;
        // Fields are copied into locals because the lambda runs on the thread pool and must not
        // read component fields that may change meanwhile.
        var folder = _folder;
        var commands = Control;
        var projects = Projects;
        var loaded = await WorkAsync("Reading project files…", "Project files could not be read.",
            async ct =>
            {
                // The binding is read fresh on each discovery, so the results are always paired
                // with the binding they were produced for.
                var binding = await commands.ReadBindingAsync(ct).ConfigureAwait(false);
                var result = await projects.DiscoverAsync(binding, folder, ct).ConfigureAwait(false);
                return new Discovery(binding, result);
            }).ConfigureAwait(true);
        // Null means the work failed or the panel was disposed; WorkAsync has already set any
        // error.
        if (loaded is null) return;
        _binding = loaded.Binding;
        _discovery = loaded.Result;
        SetPreparationSource();
        // A new discovery clears the selection, revisions and draft, and bumping _edit makes any
        // earlier run request stale.
        _candidateId = "";
        _expected = _latest = null;
        _draft = null;
        _dirty = _actionFailed = false;
        _edit++;
    }

    private async Task ReviewAsync(ProjectCommandDiscoveryResult discovery, TaskCommandBinding binding)
    {
        // The discovery is compared by reference and the binding with ==; if a newer discovery has
        // replaced the ones the caller saw, the request is dropped.
        if (!CanAct || !ReferenceEquals(discovery, _discovery) || binding != _binding) return;
        var id = _candidateId;
        var candidate = discovery.Candidates.FirstOrDefault(candidate => candidate.Id == id);
        if (candidate is null) { _error = "Choose a project command to review."; return; }
        // If this candidate is already loaded nothing happens, so unsaved edits are not
        // overwritten by a reload.
        if (_expected?.Candidate.Id == id) return;
        var projects = Projects;
        var revision = await WorkAsync("Loading revision…", "The command revision could not be loaded.",
            ct => projects.LoadAsync(binding, candidate, ct)).ConfigureAwait(true);
        if (revision is not null) ShowRevision(revision);
    }

    private async Task SaveAsync(TaskCommandBinding binding, TaskProjectCommandRevision expected)
    {
        if (!CanUseReview(binding, expected) || _draft is not { } draft) return;
        // NumberStyles.None rejects signs, spaces and group separators: "30" passes, while " 30",
        // "+30" and "1,000" fail, and "0" fails the check against 1.
        if (!int.TryParse(_timeout, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds < 1)
        {
            _error = "Enter a timeout in whole seconds.";
            return;
        }

        // The environment text is split on any line ending, and entries are trimmed with blank
        // ones dropped: "A\r\n\n B " gives ["A", "B"].
        var definition = draft with
        {
            TimeoutSeconds = seconds,
            EnvironmentReferences = _environment.Split(
                ["\r\n", "\n", "\r"],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        };
        var projects = Projects;
        var saved = await WorkAsync("Saving revision…", "The revision could not be saved. Your edits are kept.",
            ct => projects.SaveAsync(binding, expected, definition, ct)).ConfigureAwait(true);
        if (_disposed) return;
        // A failed save keeps the draft and sets _actionFailed, which blocks running until a reset
        // or a successful reload.
        if (saved is null) { _actionFailed = true; return; }
        ShowRevision(saved);
        // For example, "Revision 3 saved."
        _notice = RevisionLabel(saved) + " saved.";
    }

    private async Task ReviewLatestAsync(TaskCommandBinding binding, TaskProjectCommandRevision expected)
    {
        // Rediscovers in the folder of the previous discovery, so the candidate check sees the
        // project metadata as it is now.
        if (!CanUseReview(binding, expected) || _discovery is not { } previous) return;
        var projects = Projects;
        var latest = await WorkAsync("Loading latest revision…",
            "The latest revision could not be loaded. Your draft is kept.", async ct =>
            {
                var discovery = await projects
                    .DiscoverAsync(binding, previous.RelativeDirectory, ct).ConfigureAwait(false);
                // This InvalidOperationException message reaches the user, because WorkAsync shows
                // the messages of that exception type.
                var candidate = discovery.Candidates
                    .FirstOrDefault(candidate => candidate.Id == expected.Candidate.Id)
                    ?? throw new InvalidOperationException(
                        "This command is no longer listed in the project metadata. Your draft is kept.");
                var revision = await projects.LoadAsync(binding, candidate, ct).ConfigureAwait(false);
                return new LatestDiscovery(discovery, revision);
            }).ConfigureAwait(true);
        if (latest is null) return;
        _discovery = latest.Discovery;
        SetPreparationSource();
        // The loaded revision becomes the new expected base but the draft is left alone, and
        // _dirty is set so the user must save against it or reset before running.
        _expected = _latest = latest.Revision;
        _dirty = true;
        _actionFailed = false;
        _edit++;
        _notice = "Compare the saved revision with your draft before saving or discarding your edits.";
    }

    private async Task RunAsync(TaskCommandBinding binding, TaskProjectCommandRevision expected, long edit)
    {
        // Runs only a revision with a nonzero number (RevisionLabel calls zero the discovered
        // definition), with no edits or failed action pending and not marked RequiresSave.
        if (edit != _edit || !CanUseReview(binding, expected) || _dirty || _actionFailed ||
            expected.Revision == 0L || expected.RequiresSave) return;
        var projects = Projects;
        var run = await WorkAsync("Starting command…",
            "The start could not be confirmed. Check the runs before trying again.",
            ct => projects.RunAsync(binding, expected, ct)).ConfigureAwait(true);
        if (_disposed) return;
        if (run is null) { _actionFailed = true; return; }
        // CanAct is checked again after the await, so the parent hears of the run only if the
        // panel is still active and current.
        if (CanAct) await OnRun.InvokeAsync(run).ConfigureAwait(true);
    }

    /// <summary>
    /// The binding is compared by equality, the revision by reference, and the candidate id against
    /// the current selection.
    /// </summary>
    private bool CanUseReview(TaskCommandBinding binding, TaskProjectCommandRevision expected) =>
        CanAct && binding == _binding && ReferenceEquals(expected, _expected) &&
        expected.Candidate.Id == _candidateId;

    private async Task<T?> WorkAsync<T>(string pending, string fallback, Func<CancellationToken, Task<T>> work)
        where T : class
    {
        // Old notices and errors are cleared as each action starts.
        _notice = _error = null;
        _busy = pending;
        var token = _lifetime.Token;
        try
        {
            // If the token is already cancelled, Task.Run throws and the catch runs; after
            // disposal no error is set.
            var result = await Task.Run(() => work(token), token).ConfigureAwait(true);
            return _disposed ? null : result;
        }
        catch (Exception ex)
        {
            if (!_disposed)
                _error = ex is ArgumentException or InvalidOperationException and not ObjectDisposedException
                    ? ex.Message : fallback;
            return null;
        }
        finally { _busy = null; }
    }

    private void ShowRevision(TaskProjectCommandRevision revision)
    {
        _expected = revision;
        _latest = null;
        _draft = revision.Definition;
        // Joined with "\n" so that SaveAsync's split turns it back into the same list.
        _environment = string.Join("\n", _draft.EnvironmentReferences);
        _timeout = _draft.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        _dirty = _actionFailed = false;
        _edit++;
    }

    private void ResetDraft(TaskProjectCommandRevision expected)
    {
        if (!CanAct || !ReferenceEquals(_expected, expected)) return;
        // ShowRevision clears _actionFailed, so it is saved and restored here; after a failed save
        // or run, the reset draft still blocks running and the error stays visible.
        var keepError = _actionFailed;
        ShowRevision(expected);
        _actionFailed = keepError;
        if (!keepError) _error = _notice = null;
    }

    private void MarkEdited()
    {
        _dirty = true;
        _edit++;
        _notice = null;
    }

    private void Edit(TaskProjectCommandDefinition definition)
    {
        if (!CanAct) return;
        _draft = definition;
        MarkEdited();
    }

    private void EditExecutable(TaskProjectCommandRevision expected, string value)
    {
        // The edit applies only while the revision argument is still the current one; Edit then
        // checks CanAct.
        if (ReferenceEquals(expected, _expected) && _draft is { } draft)
            Edit(draft with { Executable = value });
    }

    private void EditDirectory(TaskProjectCommandRevision expected, string value)
    {
        if (ReferenceEquals(expected, _expected) && _draft is { } draft)
            Edit(draft with { RelativeDirectory = value });
    }
    private void EditTimeout(ChangeEventArgs args)
    {
        if (!CanAct) return;
        _timeout = Value(args);
        MarkEdited();
    }
    private void EditEnvironment(string value) { if (CanAct) { _environment = value; MarkEdited(); } }

    private void EditEvidence(ChangeEventArgs args)
    {
        // Values that do not parse as a ProjectCommandExpectedEvidence name are ignored.
        if (_draft is { } draft && Enum.TryParse<ProjectCommandExpectedEvidence>(Value(args), out var evidence))
            Edit(draft with { ExpectedEvidence = evidence });
    }

    private void AddArgument()
    {
        if (_draft is { } draft)
            Edit(draft with { Arguments = [.. draft.Arguments, ""] });
    }

    private void SetArgument(int index, string argument)
    {
        if (_draft is not { } draft || index >= draft.Arguments.Count) return;
        // ToArray makes a new array, so the previous draft's argument list is not changed in
        // place.
        var arguments = draft.Arguments.ToArray();
        arguments[index] = argument;
        Edit(draft with { Arguments = arguments });
    }

    private void RemoveArgument(int index)
    {
        if (_draft is { } draft && index < draft.Arguments.Count)
            Edit(draft with { Arguments = draft.Arguments.Where((_, i) => i != index).ToArray() });
    }

    /// <summary>
    /// A null change value becomes an empty string.
    /// </summary>
    private static string Value(ChangeEventArgs args) => args.Value?.ToString() ?? "";

    private static string RevisionLabel(TaskProjectCommandRevision revision) =>
        revision.Revision == 0L ? "Discovered definition" : $"Revision {revision.Revision}";

    /// <summary>
    /// Any value other than Trx or JUnit is labelled "Process exit".
    /// </summary>
    private static string EvidenceLabel(ProjectCommandExpectedEvidence evidence) => evidence switch
    {
        ProjectCommandExpectedEvidence.Trx => "TRX report",
        ProjectCommandExpectedEvidence.JUnit => "JUnit report",
        _ => "Process exit"
    };

    /// <summary>
    /// Arguments are written as JSON so that empty or spaced items stay visible, for example
    /// ["--filter",""].
    /// </summary>
    private static string DefinitionText(TaskProjectCommandDefinition definition) =>
        $"Executable  {definition.Executable}\n" +
        $"Arguments  {JsonSerializer.Serialize(definition.Arguments)}\n" +
        $"Working folder  {definition.RelativeDirectory}\n" +
        $"Environment references  {string.Join(", ", definition.EnvironmentReferences)}\n" +
        $"Timeout  {definition.TimeoutSeconds} seconds\n" +
        $"Expected evidence  {EvidenceLabel(definition.ExpectedEvidence)}";

    private async Task<bool> OpenPreparationRunAsync(CheckoutPreparationPendingCommandView pending, CancellationToken ct)
    {
        var commands = Control;
        // Without a run id there is nothing to open.
        if (pending.CommandRunId is not { } runId) return false;
        // Matches on run id, owner task, project build/test kind and the invocation id as a
        // string.
        var run = await Task.Run(() => commands.List().SingleOrDefault(run =>
            run.Id == runId && run.Owner == commands.TaskId &&
            run.Kind == BackgroundShellKind.ProjectBuildTestCommand &&
            run.ProjectInvocation.ToString() == pending.InvocationId), ct).ConfigureAwait(true);
        // Checked again after the await, including that Control is still the same instance, so a
        // stale run is never passed to the parent.
        if (_disposed || ct.IsCancellationRequested || !Active || !IsCurrent() || !ReferenceEquals(commands, Control) || run is null)
            return false;

        await OnRun.InvokeAsync(run).ConfigureAwait(true);
        return true;
    }

    public void Dispose()
    {
        // Set before cancelling, so that continuations resumed by the cancellation see the panel
        // as gone.
        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Adapts ITaskCheckoutPreparation into view models for one control and folder, and resolves
    /// the binding lazily when none was chosen.
    /// </summary>
    private sealed class PreparationSource(
        ITaskCommandControl commands,
        ITaskCheckoutPreparation preparation,
        TaskCommandBinding? selectedBinding,
        string relativeDirectory) : ICheckoutPreparationSource
    {
        /// <summary>
        /// Starts at the chosen binding, which may be null, and BindAsync fills it later; Matches
        /// still compares against the constructor value.
        /// </summary>
        private TaskCommandBinding? _binding = selectedBinding;

        public string RelativeDirectory { get; } = relativeDirectory;

        public bool Matches(ITaskCommandControl control, TaskCommandBinding? binding, string folder) =>
            ReferenceEquals(commands, control) && selectedBinding == binding && RelativeDirectory == folder;

        public async Task<CheckoutPreparationView> ReadAsync(CancellationToken ct)
        {
            var binding = await BindAsync(ct).ConfigureAwait(false);
            var state = await preparation
                .GetPreparationAsync(binding, RelativeDirectory, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // An interrupted command can be inspected from its saved record whenever one is pending.
            return new(state.Version, state.ActiveRevisionId, state.NeedsInspection, state.NeedsInspection,
                state.PendingCommand is { } pending
                    ? new(pending.Label, pending.InvocationId.ToString(), pending.CommandRunId)
                    : null,
                state.Revisions.Select(revision => new CheckoutPreparationRevisionView(
                    revision.Id, revision.VerifiedAt, revision.Compatible)
                {
                    StartingRoute = Route(revision.StartingRoute),
                    ActualRoute = Route(revision.ActualRoute)
                }).ToArray(),
                Activity(state.Activity));
        }

        public async Task<CheckoutPreparationActivityView?> ReadActivityAsync(CancellationToken ct)
        {
            var binding = await BindAsync(ct).ConfigureAwait(false);
            return Activity(await preparation.GetPreparationActivityAsync(binding, ct).ConfigureAwait(false));
        }

        private async Task<TaskCommandBinding> BindAsync(CancellationToken ct)
        {
            // Volatile read, because reads may happen on different threads.
            if (Volatile.Read(in _binding) is not null) return _binding!;

            var loaded = await commands.ReadBindingAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The first loader stores its binding; if another call already stored a different one,
            // the checkout changed and this call fails.
            var bound = Interlocked.CompareExchange(ref _binding, loaded, null);
            if (bound is not null && bound != loaded)
                throw new InvalidOperationException("The checkout changed. Reopen the task.");
            return loaded;
        }

        private static CheckoutPreparationActivityView? Activity(CheckoutPreparationActivity? activity) => activity is null
            ? null
            : new(activity.RunId, activity.RelativeDirectory, activity.Phase, activity.Step,
                activity.TotalSteps, activity.Message, Result(activity.Result));

        /// <summary>
        /// A result view is built only when the evidence has counts; otherwise it is null.
        /// </summary>
        private static CheckoutPreparationResultView? Result(CheckoutPreparationResult? result) =>
            result?.Evidence?.Counts is { } counts ? new(
                result.Replayed, result.Evidence.ReportKind.ToString(), counts.Passed, counts.Skipped)
            {
                StartingRoute = Route(result.StartingRoute),
                ActualRoute = Route(result.ActualRoute)
            } : null;

        private static CheckoutPreparationRouteView? Route(
            SydeTor.Agent.Procedures.AgentProcedurePlannerRoute? route) =>
            route is null ? null : new(route.Lane, route.Provider, route.Model);

        /// <summary>
        /// Throws until a binding exists, so with none chosen ReadAsync or ReadActivityAsync must
        /// run before the start, stop, inspect or restore calls, which pass default tokens.
        /// </summary>
        private TaskCommandBinding Binding => Volatile.Read(in _binding) ??
            throw new InvalidOperationException("Choose a checked project folder first.");

        public Task<Guid> StartAsync(long expectedVersion) =>
            preparation.StartPreparationAsync(Binding, RelativeDirectory, expectedVersion, default);

        public Task StopAsync(Guid runId) => preparation.StopPreparationAsync(Binding, runId, default);

        public Task InspectAsync(long expectedVersion) =>
            preparation.InspectPreparationAsync(Binding, RelativeDirectory, expectedVersion, default);

        public Task RestoreAsync(long expectedVersion, Guid revisionId) =>
            preparation.RollbackPreparationAsync(Binding, RelativeDirectory, expectedVersion, revisionId, default);
    }

    /// <summary>
    /// Carry the results of thread-pool work back to the component before its fields are updated.
    /// </summary>
    private sealed record Discovery(TaskCommandBinding Binding, ProjectCommandDiscoveryResult Result);
    private sealed record LatestDiscovery(ProjectCommandDiscoveryResult Discovery,
        TaskProjectCommandRevision Revision);
}
