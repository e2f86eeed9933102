/*
 * Partial of the Session page that handles local slash-command actions (temporary flag, vault
 * secrets, password import) and the undo of file changes made during a turn. Every outcome,
 * success or failure, is reported to the user through AddNote rather than by throwing. Undo runs
 * in two steps: PrepareUndoAsync fetches a preview and stores it in _undoPrompt, then RunUndoAsync
 * applies it in the conflict mode the user picks. Both steps share the _undoBusy flag, so only one
 * runs at a time, and each works on a local copy of _runner.
 */
using SydeTor.Coding;
using MileVan.Hosting;
using SydeTor.Secrets;
using SydeTor.HarnessLearning;
using SydeTor.PersonalMemory;
using MileVan.App.Services;
using System.Net.Http.Json;
using SydeTor.LlmRouting;
using SydeTor.Chat;
using SydeTor.Chat.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace MileVan.App.Components.Pages;

public partial class Session : IDisposable
{
    [Inject] private IServiceProvider PreviewServices { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppState App { get; set; } = null!;

    private async Task SetTemporaryAsync(bool temporary)
    {
        // The id is captured before any await, so the refresh below targets the session that was
        // actually changed even if SessionId changes in the meantime.
        var id = SessionId;
        try
        {
            // Task.Run moves the store call onto the thread pool, off the component's render
            // thread.
            await Task.Run(() => App.Sessions.SetTemporaryAsync(id, temporary));

            // The record is refreshed only after the change succeeds; on failure the catch leaves
            // the shown state as it was.
            await RefreshSessionRecordAsync(id);
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile($"Could not change the temporary flag: {ex.Message}");
            // The warning names the state that still holds, chosen by the flag that was requested.
            AddNote("warn", temporary
                ? "This session could not be made temporary; memory is still on for it. Try again."
                : "Memory could not be turned back on for this session; it is still temporary. Try again.");
        }
    }

    // /secret <name> <value> | /secret set | /secret list | /secret forget <name> | /secret note <description>
    // Handled locally and never forwarded to the model: the value goes only into the protected vault.
    private async Task HandleSecretCommandAsync(string text)
    {
        try
        {
            var outcome = await App.SecretIntake.HandleCommandAsync(text);

            if (outcome.PromptForValueName is { } promptName)
            {
                // For example, site "x" and name "TOKEN" produce the hint "/secret --site x TOKEN
                // <value>"; with no site the option is left out.
                var siteOption = outcome.PromptForValueSite is { } promptSite ? $"--site {promptSite} " : "";
                AddNote("info",
                    $"Type /secret {siteOption}{promptName} <value> to save it, or add it under Credentials in Settings (the value is stored protected and never shown to the model).");
                return;
            }

            // Stored names take priority over a plain message, and the outcome's own Message
            // replaces the default "Saved A, B." text when it is present.
            if (outcome.StoredNames.Count > 0)
            {
                AddNote("secret",
                    outcome.Message ?? $"Saved {string.Join(", ", outcome.StoredNames)}.");
            }
            else if (outcome.Message is { } message)
            {
                // /secret list returns the listing; show it on its own lines rather than one long run-on.
                AddNote("info", message.Contains('\n') ? "Stored secrets" : message, message.Contains('\n') ? message : null);
            }
        }
        catch (Exception ex)
        {
            AddNote("error", "The vault command failed.", ex.Message);
        }
    }

    // /import-passwords [path]: bring a password export (from a browser or password manager) into the
    // vault. Without a path it opens the system file picker; with one it reads that file. Nothing here
    // echoes a value back — each login is reported only by its variable name.
    private async Task ImportPasswordsAsync(string pathArgument)
    {
        try
        {
            // Surrounding whitespace and quotes are stripped so a pasted quoted path still works;
            // a blank argument ends up empty and opens the picker.
            var path = pathArgument.Trim().Trim('"');
            if (path.Length == 0)
            {
                var picked = await DesktopPlatform.PickFileAsync("Choose a password export (CSV)", new[] { "csv" });
                if (picked is null)
                {
                    AddNote("info", "Import cancelled.");
                    return;
                }

                path = picked;
            }

            var summary = await App.PasswordImporter.ImportFileAsync(path);
            // On failure only the summary's own description is shown, with no list of logins.
            if (!summary.Success)
            {
                AddNote("warn", summary.Describe());
                return;
            }

            // Each login becomes a "name -> placeholder" line; the detail stays null when no names
            // were imported.
            var detail = summary.Names.Count == 0
                ? null
                : "Logins:\n" + string.Join("\n", summary.Names.Select(n => $"{n}  ->  {SecretReference.Placeholder(n)}"));
            AddNote("secret", summary.Describe(), detail);
        }
        catch (Exception ex)
        {
            AddNote("error", "Password import failed.", ex.Message);
        }
    }

    /// <summary>
    /// Files(1) gives "1 file" and Files(3) gives "3 files".
    /// </summary>
    private static string Files(int count) => count == 1 ? "1 file" : $"{count} files";

    /// <summary>
    /// For example, two files with HeadMoved set give "2 files changed · commits made".
    /// </summary>
    private static string FilesChangedLabel(TurnChangesEntry entry) =>
        Files(entry.Files.Count) + " changed" + (entry.HeadMoved ? " · commits made" : "");

    /// <summary>
    /// The verb names the undo action: an added file is deleted, a deleted file is restored, and
    /// any other kind is reverted.
    /// </summary>
    private static string UndoVerb(SydeTor.Coding.Checkpoints.TurnFileChange file) => file.Kind switch
    {
        SydeTor.Coding.Checkpoints.TurnFileChangeKind.Added => "Delete",
        SydeTor.Coding.Checkpoints.TurnFileChangeKind.Deleted => "Restore",
        _ => "Revert"
    };

    private async Task PrepareUndoAsync(TurnChangesEntry entry)
    {
        var runner = _runner;
        // A call made while another prepare or run is in progress returns silently, without adding
        // a note.
        if (runner is null || _undoBusy)
        {
            return;
        }

        _undoBusy = true;
        try
        {
            var preview = await runner.PreviewUndoAsync(entry.Id);
            // Only Ready and Conflicted open the prompt. Any other status clears it and shows the
            // summary, as an error for TooLarge and as info otherwise.
            if (preview.Status is SydeTor.Coding.Checkpoints.TurnUndoStatus.Ready
                or SydeTor.Coding.Checkpoints.TurnUndoStatus.Conflicted)
            {
                _undoPrompt = new UndoPrompt(entry.Id, preview);
            }
            else
            {
                _undoPrompt = null;
                AddNote(preview.Status == SydeTor.Coding.Checkpoints.TurnUndoStatus.TooLarge ? "error" : "info",
                    preview.Summary);
            }
        }
        catch (Exception ex)
        {
            AddNote("error", "Could not prepare the undo.", ex.Message);
        }
        finally
        {
            // The flag is cleared in finally, so a thrown preview does not leave undo locked.
            _undoBusy = false;
        }
    }

    private async Task RunUndoAsync(TurnChangesEntry entry, SydeTor.Coding.Checkpoints.TurnUndoConflictMode mode)
    {
        var runner = _runner;
        if (runner is null || _undoBusy)
        {
            return;
        }

        _undoBusy = true;
        try
        {
            var result = await runner.UndoAsync(entry.Id, mode);
            if (result.Status == SydeTor.Coding.Checkpoints.TurnUndoStatus.Conflicted)
            {
                // The files moved since the preview; re-show the fresh preview so the choice stays informed.
                _undoPrompt = new UndoPrompt(entry.Id, result);
            }
            else
            {
                _undoPrompt = null;
                // Partial adds a warning. Any other status that is not Conflicted reloads the
                // transcript without a note.
                if (result.Status == SydeTor.Coding.Checkpoints.TurnUndoStatus.Partial)
                {
                    AddNote("warn", result.Summary);
                }

                // Reload off the persisted transcript: the live collection doesn't follow this
                // view's runner, so mutating it directly would never render (see AddNote).
                _refreshToken++;
                _forceScroll = true;
            }
        }
        catch (Exception ex)
        {
            AddNote("error", "Undo failed.", ex.Message);
        }
        finally
        {
            _undoBusy = false;
        }
    }

    /// <summary>
    /// Dismissing only clears the prompt and makes no call to the runner.
    /// </summary>
    private void CancelUndo() => _undoPrompt = null;

    private async Task UndoLastTurnAsync()
    {
        // A missing runner and a session with no undoable turn both lead to the same info note.
        var entry = _runner?.LastUndoableTurn();
        if (entry is not null)
        {
            await PrepareUndoAsync(entry);
        }
        else
        {
            AddNote("info", "No turn in this session has file changes to undo.");
        }
    }

    /// <summary>
    /// Known job states map to user-facing text, and any unknown state string is shown unchanged.
    /// </summary>
    private static string JobStateLabel(string state) => state switch
    {
        "Completed" => "Answer ready",
        "Interrupted" => "Interrupted — inspect saved work before continuing",
        "Incomplete" => "Work incomplete",
        "Failed" => "Needs attention",
        _ => state
    };
}
