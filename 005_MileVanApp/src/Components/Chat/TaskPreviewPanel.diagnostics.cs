/*
 * Keeps the preview's diagnostics snapshot shown in the panel. A background poll reads it, and
 * user actions refresh it, clear it or add one entry to the draft. _diagnosticRevision versions
 * all of this: each action and each reset bumps it, and any result whose captured revision no
 * longer matches is dropped. Actions use their own busy flag and still wait for general panel work
 * to finish.
 */
using Microsoft.Playwright;
using SydeTor.Coding.Projects;

namespace MileVan.App.Components.Chat;

public partial class TaskPreviewPanel
{
    private bool DiagnosticCurrent(TaskPreviewRun run, long revision, CancellationToken token) =>
        Current(token) && _run == run && _diagnosticRevision == revision;

    private void ResetDiagnostics()
    {
        // Bumping the revision invalidates any read or action already in flight.
        _diagnosticRevision++;
        _diagnostics = null;
        _diagnosticNotice = _diagnosticReadFailure = null;
        _diagnosticBusy = _diagnosticsUnavailable = false;
    }

    private async Task PollDiagnosticsAsync(CancellationToken token)
    {
        // The poll does not bump the revision, so a user action started meanwhile makes this
        // poll's result stale.
        if (!Current(token) || _diagnosticBusy || _diagnosticsUnavailable || _busy || _run is not { } run) return;
        var revision = _diagnosticRevision;
        try
        {
            if (await ReadDiagnosticsAsync(run, revision, token)) StateHasChanged();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) when (IsDiagnosticFailure(e))
        {
            if (!DiagnosticCurrent(run, revision, token)) return;
            var failure = DiagnosticFailure(e);
            // Re-renders only if a snapshot was shown or the failure text changed, so a repeated
            // identical failure does not re-render on every tick.
            var changed = _diagnostics is not null || _diagnosticReadFailure != failure;
            _diagnostics = null;
            _diagnosticReadFailure = failure;
            // A NotSupportedException stops polling until RefreshDiagnosticsAsync clears the flag;
            // other failures keep polling.
            _diagnosticsUnavailable = e is NotSupportedException;
            if (changed) StateHasChanged();
        }
    }

    private async Task<bool> ReadDiagnosticsAsync(TaskPreviewRun run, long revision, CancellationToken token)
    {
        var service = Preview;
        var snapshot = await Task.Run(() => service.ReadDiagnosticsAsync(run, token), token);
        if (!DiagnosticCurrent(run, revision, token)) return false;
        if (snapshot.Run != run)
            throw new InvalidOperationException("The diagnostics belong to another preview. Refresh to try again.");
        // Reports a change for a new snapshot, or for an unchanged one that follows a failure,
        // since removing the failure text is visible.
        var recovered = _diagnosticReadFailure is not null;
        _diagnosticReadFailure = null;
        // Compares summary and entries in order; an equal snapshot keeps the existing object and
        // causes no re-render.
        if (_diagnostics is { } previous && previous.Summary == snapshot.Summary &&
            previous.Entries.SequenceEqual(snapshot.Entries)) return recovered;
        _diagnostics = snapshot;
        return true;
    }

    private Task RefreshDiagnosticsAsync(TaskPreviewRun run) =>
        RunDiagnosticActionAsync(run, async (revision, token) =>
        {
            _diagnosticsUnavailable = false;
            await ReadDiagnosticsAsync(run, revision, token);
        });

    private Task ClearDiagnosticsAsync(TaskPreviewRun run) =>
        RunDiagnosticActionAsync(run, async (revision, token) =>
        {
            // The old list is hidden at once, before the service call returns.
            _diagnostics = null;
            var service = Preview;
            await Task.Run(() => service.ClearDiagnosticsAsync(run, token), token);
            if (!DiagnosticCurrent(run, revision, token)) return;
            await ReadDiagnosticsAsync(run, revision, token);
            if (DiagnosticCurrent(run, revision, token)) _diagnosticNotice = "Preview diagnostics cleared.";
        });

    private Task AddDiagnosticAsync(TaskPreviewRun run, TaskPreviewDiagnostic diagnostic) =>
        RunDiagnosticActionAsync(run, async (revision, token) =>
        {
            if (AddDiagnostic is not { } add) return;
            // The entry must still be in the displayed snapshot, so a click on a row from a
            // replaced snapshot is refused.
            if (_diagnostics is not { } snapshot || !snapshot.Entries.Contains(diagnostic))
                throw new InvalidOperationException("This diagnostic changed. Refresh the diagnostics and choose it again.");
            // The callback lets the receiver confirm this action is still current before writing
            // to the draft.
            await add(run, diagnostic.Sequence, () => DiagnosticCurrent(run, revision, token), token);
            if (DiagnosticCurrent(run, revision, token)) _diagnosticNotice = "Diagnostic added to your draft.";
        });

    private async Task RunDiagnosticActionAsync(TaskPreviewRun run, Func<long, CancellationToken, Task> operation)
    {
        if (_busy || _diagnosticBusy || _run != run || _lifetime is not { } lifetime || !Current(lifetime.Token)) return;
        var token = lifetime.Token;
        // Pre-increment gives this action a revision that no earlier poll result can match.
        var revision = ++_diagnosticRevision;
        _diagnosticBusy = true;
        _diagnosticNotice = null;
        try
        {
            await operation(revision, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) when (IsDiagnosticFailure(e))
        {
            if (DiagnosticCurrent(run, revision, token)) _diagnosticNotice = DiagnosticFailure(e);
        }
        finally
        {
            // If a reset bumped the revision meanwhile, it has already cleared the flag.
            if (DiagnosticCurrent(run, revision, token)) _diagnosticBusy = false;
        }
    }

    private static bool IsDiagnosticFailure(Exception error) =>
        error is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException
            or NotSupportedException or TimeoutException or OperationCanceledException or PlaywrightException;

    /// <summary>
    /// Only InvalidOperationException and InvalidDataException messages are shown as they are;
    /// other failures get fixed text.
    /// </summary>
    private static string DiagnosticFailure(Exception error) => error switch
    {
        InvalidOperationException or InvalidDataException => error.Message,
        NotSupportedException => "Preview diagnostics are unavailable.",
        _ => "Could not read preview diagnostics. Refresh to try again.",
    };
}
