/*
 * Manages saved browser checks for the running preview: listing them, editing a draft, verifying
 * and saving it, running a saved check, and rolling back to an earlier revision. Every service
 * call goes through CheckWorkAsync. It requires the panel to be open, idle and showing the same
 * run, reports progress in _checkNotice and turns failures into notices. Reads pass a null epoch
 * and need only the same run. Changes pass the control epoch and also need the user to hold
 * preview control at that epoch. Any action that drives the browser first retires the current
 * image and input, then refreshes the view after a pass or restore.
 */
using SydeTor.Coding.Projects;

namespace MileVan.App.Components.Chat;

public partial class TaskPreviewPanel
{
    /// <summary>
    /// Base gate for every check action: the run must still be the displayed one, no other panel
    /// work may be running, and the open session's token must still be current.
    /// </summary>
    private bool CanUseChecks(TaskPreviewRun run) =>
        _run == run && !_busy && _lifetime is { } lifetime && Current(lifetime.Token);

    /// <summary>
    /// Mutating actions also require the user, not the agent, to hold control with no input in
    /// flight. The ownership must also match the run and the epoch captured when the button was
    /// rendered; a different epoch means control moved in between.
    /// </summary>
    private bool CanRunChecks(TaskPreviewRun run, long epoch) =>
        CanUseChecks(run) &&
        _ownership is { Owner: TaskPreviewOwner.Human, ActionInFlight: false } ownership &&
        ownership.Run == run && ownership.Epoch == epoch;

    /// <summary>
    /// Used after each await. A null epoch (plain listing) checks only the session and run.
    /// Otherwise ownership must still be Human for the same run and epoch, though an action in
    /// flight is tolerated here.
    /// </summary>
    private bool CheckStillCurrent(TaskPreviewRun run, long? epoch, CancellationToken token) =>
        Current(token) && _run == run &&
        (epoch is null ||
         (_ownership is { Owner: TaskPreviewOwner.Human } ownership && ownership.Run == run && ownership.Epoch == epoch));

    private void ResetChecks()
    {
        _checksOpen = false;
        _checks = Array.Empty<TaskPreviewSavedCheck>();
        _checkDraft = null;
        _checkResult = null;
        _checkNotice = null;
    }

    private async Task ToggleChecksAsync(TaskPreviewRun run)
    {
        if (!CanUseChecks(run)) return;
        _checksOpen = !_checksOpen;
        if (_checksOpen) await RefreshChecksAsync(run);
    }

    private Task RefreshChecksAsync(TaskPreviewRun run) =>
        CheckWorkAsync(run, null, "Loading saved browser checks…",
            (service, token) => ReadChecksAsync(service, run, null, token));

    private async Task ReadChecksAsync(ITaskPreviewChecks service, TaskPreviewRun run, long? epoch, CancellationToken token)
    {
        // The list is read off the render thread and dropped if the panel moved on meanwhile, so a
        // slow read for an old run cannot overwrite the current list.
        var checks = await Task.Run(() => service.ListAsync(run, token), token);
        if (CheckStillCurrent(run, epoch, token)) _checks = checks;
    }

    private static TaskPreviewCheckRevision? ActiveCheck(TaskPreviewSavedCheck check) =>
        check.Revisions.FirstOrDefault(revision => revision.Id == check.ActiveRevisionId);

    /// <summary>
    /// A check from the rendered list counts only while the current list holds the same id at the
    /// same version, so clicks on a stale row do nothing.
    /// </summary>
    private bool CurrentCheck(TaskPreviewSavedCheck check) =>
        _checks.Any(current => current.Id == check.Id && current.Version == check.Version);

    private void NewCheck(TaskPreviewRun run, long epoch)
    {
        if (!CanRunChecks(run, epoch)) return;
        // A new draft gets a fresh id, version 0 and the current viewport, with empty title, role
        // and name and no exact text.
        EditCheck(new CheckDraft(Guid.NewGuid(), 0, new TaskPreviewCheckDefinition("", _viewport, "", "", null)));
    }

    private void EditCheck(TaskPreviewRun run, long epoch, TaskPreviewSavedCheck check)
    {
        if (!CanRunChecks(run, epoch) || !CurrentCheck(check) || ActiveCheck(check) is not { } active) return;
        EditCheck(new CheckDraft(check.Id, check.Version, active.Definition));
    }

    private void EditCheck(CheckDraft draft)
    {
        _checkDraft = draft;
        _checkNotice = null;
        _checkResult = null;
    }

    private Task VerifyCheckAsync(TaskPreviewRun run, long epoch, CheckDraft draft) =>
        CheckWorkAsync(run, epoch, "Verifying browser check…", async (service, token) =>
        {
            // Skips if the draft was replaced or closed since the click, compared by reference.
            if (_checkDraft != draft) return;
            var definition = draft.Definition;
            // Definition trims title and role, so whitespace-only values fail here; CheckWorkAsync
            // shows this message as the notice.
            if (definition.Title.Length == 0 || definition.Role.Length == 0)
                throw new InvalidOperationException("Enter a title and an accessibility role.");
            // Verifying drives the browser, so the shown image and input are discarded before the
            // call rather than left looking current.
            RetireCheckInput();
            var receipt = await Task.Run(() => service.VerifyAndSaveAsync(run, epoch, draft.Id, draft.Version, definition, token), token);
            // No expected revision is passed because saving creates it. A failed verification
            // keeps the draft open for editing; only a pass closes it and reloads the view and
            // list.
            if (!ShowCheckResult(run, draft.Id, null, definition.Viewport, epoch, receipt, token) || !receipt.Passed) return;
            _checkDraft = null;
            await RefreshCheckInputAsync(run, epoch, token);
            await ReadChecksAsync(service, run, epoch, token);
        });

    private Task RunCheckAsync(TaskPreviewRun run, long epoch, TaskPreviewSavedCheck check) =>
        CheckWorkAsync(run, epoch, "Running browser check…", async (service, token) =>
        {
            // Uses the active revision from the rendered list; ShowCheckResult then rejects a
            // receipt for any other revision.
            if (!CurrentCheck(check) || ActiveCheck(check) is not { } active) return;
            RetireCheckInput();
            var receipt = await Task.Run(() => service.RunAsync(run, epoch, check.Id, check.Version, null, token), token);
            if (ShowCheckResult(run, check.Id, active.Id, active.Definition.Viewport, epoch, receipt, token) && receipt.Passed)
                await RefreshCheckInputAsync(run, epoch, token);
        });

    private Task RestoreCheckAsync(TaskPreviewRun run, long epoch, TaskPreviewSavedCheck check, Guid revisionId) =>
        CheckWorkAsync(run, epoch, "Restoring browser check…", async (service, token) =>
        {
            // Restore is refused while a draft is open, for a stale row, for the revision already
            // active, or for an id not among the check's revisions.
            if (_checkDraft is not null || !CurrentCheck(check) || check.ActiveRevisionId == revisionId ||
                !check.Revisions.Any(revision => revision.Id == revisionId)) return;
            RetireCheckInput();
            await Task.Run(() => service.RollbackAsync(run, epoch, check.Id, check.Version, revisionId, token), token);
            if (!CheckStillCurrent(run, epoch, token)) return;
            // This notice differs from the progress text, so CheckWorkAsync leaves it in place
            // after the work completes.
            _checkNotice = "Prior revision restored. Run it to check the current preview.";
            _checkResult = null;
            await RefreshCheckInputAsync(run, epoch, token);
            await ReadChecksAsync(service, run, epoch, token);
        });

    private void RetireCheckInput()
    {
        ClearInput();
        ClearFrame();
        _status = "Refresh preview for a fresh image and input.";
    }

    private bool ShowCheckResult(TaskPreviewRun run, Guid checkId, Guid? revisionId, TaskPreviewViewport viewport,
        long? epoch, TaskPreviewCheckReceipt receipt, CancellationToken token)
    {
        if (!CheckStillCurrent(run, epoch, token)) return false;
        // Rejects a receipt for another run, check or viewport, or for another revision when one
        // is expected. A pass with no saved revision id is also rejected, and the message becomes
        // the notice.
        if (receipt.Run != run || receipt.CheckId != checkId || receipt.Observation.Viewport != viewport ||
            (revisionId is not null && receipt.RevisionId != revisionId) ||
            (receipt.Passed && receipt.RevisionId is null))
            throw new InvalidOperationException("The check result did not match this preview and saved check. Refresh checks.");
        _checkResult = receipt;
        _viewport = receipt.Observation.Viewport;
        return true;
    }

    private async Task RefreshCheckInputAsync(TaskPreviewRun run, long epoch, CancellationToken token)
    {
        if (!CheckStillCurrent(run, epoch, token)) return;
        try
        {
            // A failure while refreshing does not fail the check action; it only asks for a manual
            // refresh.
            await RefreshViewAsync(run, token);
        }
        catch (Exception e) when (IsDiagnosticFailure(e))
        {
            if (CheckStillCurrent(run, epoch, token)) _status = "Refresh preview to get a fresh image.";
        }
    }

    private Task CheckWorkAsync(TaskPreviewRun run, long? epoch, string progress,
        Func<ITaskPreviewChecks, CancellationToken, Task> work)
    {
        // Does nothing when the section is closed, the panel is busy, the preview service has no
        // check support, or a mutating action no longer matches ownership.
        if (!_checksOpen || !CanUseChecks(run) || Preview is not ITaskPreviewChecks service ||
            (epoch is { } value && !CanRunChecks(run, value))) return Task.CompletedTask;
        // Passes the current status into RunAsync, so the main status line is kept and progress
        // shows only in the check notice.
        return RunAsync(_status, async token =>
        {
            _checkNotice = progress;
            // Mutating actions clear the previous result; plain listing keeps it.
            if (epoch is not null) _checkResult = null;
            try
            {
                await work(service, token);
                // Clears the progress text only if the work did not set its own notice.
                if (CheckStillCurrent(run, epoch, token) && _checkNotice == progress) _checkNotice = null;
            }
            catch (ArgumentException)
            {
                if (CheckStillCurrent(run, epoch, token))
                    _checkNotice = "Check the title, accessibility role, name and visible text, then try again.";
            }
            catch (Exception e) when (IsDiagnosticFailure(e))
            {
                // IsDiagnosticFailure includes timeouts, cancellation and Playwright errors, so
                // these are handled here rather than in RunAsync. Only InvalidOperationException
                // and InvalidDataException messages are shown verbatim.
                if (CheckStillCurrent(run, epoch, token))
                    _checkNotice = e is InvalidOperationException or InvalidDataException
                        ? e.Message
                        : "Browser checks are unavailable. Refresh checks and try again.";
            }
        });
    }
}
