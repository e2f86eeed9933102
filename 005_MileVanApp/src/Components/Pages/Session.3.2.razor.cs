using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Routing;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Session : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AppState App { get; set; } = default!;

    // Applies the "Temporary" toggle to the stored session and reloads it.
    private async Task ToggleTemporaryAsync(ChangeEventArgs e)
    {
        // A checkbox change usually carries a bool, but a string "true" in any case is also
        // accepted; anything else, including null, means not temporary.
        var temporary = e.Value is bool b && b
            || string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

        try
        {
            // Exceptions from the stored-session update and reload are only logged to file; no
            // note is shown in the conversation.
            await Task.Run(() => App.Sessions.SetTemporaryAsync(SessionId, temporary));
            var refreshed = await App.Sessions.GetAsync(SessionId);
            // If the reload returns null, the previously loaded session is kept rather than
            // cleared.
            _session = refreshed ?? _session;
        }
        catch (Exception ex)
        {
            DesktopHost.LogToFile("Could not change the temporary flag: " + ex.Message);
        }
    }

    // Handles a full /secret management command from the composer.
    private async Task HandleSecretCommandAsync(string text)
    {
        try
        {
            var outcome = await App.SecretIntake.HandleCommandAsync(text);

            // A name with no value comes first and ends handling, so nothing else from the outcome
            // is shown for that command.
            if (outcome.PromptForValueName is { } pendingName)
            {
                AddNote("info", $"Type /secret {pendingName} <value> to save it, or add it under Credentials in Settings "
                    + "(the value is stored protected and never shown to the model).");
                return;
            }

            if (outcome.StoredNames.Count > 0)
            {
                // The outcome message wins over the generated list of saved names when both are
                // present.
                AddNote("secret", outcome.Message ?? $"Saved {string.Join(", ", outcome.StoredNames)}.");
                return;
            }

            if (outcome.Message is not null)
            {
                // A multi-line message is shown under a short title with the full text as detail,
                // so listings stay collapsed.
                var multiline = outcome.Message.Contains('\n');
                AddNote("info", multiline ? "Stored secrets" : outcome.Message, multiline ? outcome.Message : null);
            }
        }
        catch (Exception ex)
        {
            AddNote("error", "The vault command failed.", ex.Message);
        }
    }

    // Imports passwords from the CSV argument, or from a file the user picks in
    // a native dialog. Every secret lands in the vault and shows here only as a
    // placeholder reference; no password is ever printed.
    private async Task ImportPasswordsAsync(string pathArgument)
    {
        try
        {
            // Surrounding quotes are stripped so a pasted quoted path still resolves; an empty
            // result opens the picker instead.
            var path = pathArgument.Trim().Trim('"');

            if (path.Length == 0)
            {
                var picked = await DesktopPlatform.PickFileAsync(
                    title: "Choose a password export (CSV)",
                    filters: new[] { "csv" });

                // A null pick means the dialog was dismissed; the import stops with a note.
                if (picked is null) { AddNote("info", "Import cancelled."); return; }
                path = picked;
            }

            var summary = await App.PasswordImporter.ImportFileAsync(path);

            if (!summary.Success)
            {
                AddNote("warn", summary.Describe());
                return;
            }

            // Point at the right placeholders without ever echoing a value.
            var detail = summary.Names.Count == 0
                ? null
                : "Logins:\n" + string.Join("\n", summary.Names.Select(n => n + "  ->  " + SecretReference.Placeholder(n)));

            AddNote("secret", summary.Describe(), detail);
        }
        catch (Exception ex)
        {
            AddNote("error", "Password import failed.", ex.Message);
        }
    }

    private static string Files(int count) => count == 1 ? "1 file" : $"{count} files";

    private static string FilesChangedLabel(TurnChangesEntry entry)
    {
        var label = $"{Files(entry.Files.Count)} changed";

        if (entry.HeadMoved)
        {
            label += " · commits made";
        }

        return label;
    }

    // First step: preview the revert, set the dialog up, and let the user decide.
    private async Task PrepareUndoAsync(TurnChangesEntry entry)
    {
        var runner = _runner;
        // The busy flag blocks a second preview or undo while one is in flight; the runner is
        // copied once so a later swap of the field does not affect this call.
        if (runner is null || _undoBusy)
        {
            return;
        }

        _undoBusy = true;

        try
        {
            var preview = await runner.PreviewUndoAsync(entry.Id);

            switch (preview.Status)
            {
                // Ready and NeedsConfirmation both open the dialog; the prompt carries the preview
                // so the dialog can show its details.
                case TurnUndoStatus.Ready:
                    _undoPrompt = new UndoPrompt(entry.Id, preview);
                    break;

                case TurnUndoStatus.NeedsConfirmation:
                    _undoPrompt = new UndoPrompt(entry.Id, preview);
                    break;

                default:
                    _undoPrompt = null;
                    // Failed is reported as an error; any other status, such as nothing to undo,
                    // as info.
                    AddNote(preview.Status == TurnUndoStatus.Failed ? "error" : "info", preview.Summary);
                    break;
            }
        }
        catch (Exception ex)
        {
            AddNote("error", "Could not prepare the undo.", ex.Message);
        }
        finally
        {
            // Cleared in finally so a thrown preview does not leave undo disabled.
            _undoBusy = false;
        }
    }

    // Second step: carry out the undo the user asked for.
    private async Task RunUndoAsync(TurnChangesEntry entry, TurnUndoConflictMode mode)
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

            // The undo may still ask for confirmation, for example on conflicts; the dialog
            // reopens with the new result instead of closing.
            if (result.Status == TurnUndoStatus.NeedsConfirmation)
            {
                _undoPrompt = new UndoPrompt(entry.Id, result);
                return;
            }

            _undoPrompt = null;

            if (result.Status == TurnUndoStatus.Unsupported)
            {
                AddNote("warn", result.Summary);
            }

            // The change list on that turn may now show fewer files; redraw it.
            _refreshToken++;
            _forceScroll = true;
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

    private void CancelUndo() => _undoPrompt = null;

    /// <summary>
    /// Undoing an added file removes it and undoing a deletion brings it back; every other kind is
    /// reverted in place.
    /// </summary>
    private static string UndoVerb(TurnFileChange file) => file.Kind switch
    {
        TurnFileChangeKind.Added => "Delete",
        TurnFileChangeKind.Deleted => "Restore",
        _ => "Revert"
    };

    // Offers to undo the last turn that changed something, if there is one.
    private async Task UndoLastTurnAsync()
    {
        // With no runner this is null and is reported the same way as having no undoable turn.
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
    /// Unknown job states are shown as their raw text.
    /// </summary>
    private static string JobStateLabel(string state) => state switch
    {
        "Completed" => "Answer ready",
        "Interrupted" => "Interrupted — inspect saved work before continuing",
        "Incomplete" => "Work incomplete",
        "Failed" => "Needs attention",
        _ => state
    };

    private static string AcceptanceLabel(CodingAcceptanceStatus status) => status switch
    {
        CodingAcceptanceStatus.Passed => "· Acceptance checks passed",
        CodingAcceptanceStatus.Failed => "· Acceptance checks failed",
        _ => "· Completion unverified"
    };
}
