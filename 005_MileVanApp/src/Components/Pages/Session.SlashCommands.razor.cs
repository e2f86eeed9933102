/*
 * Turns slash-command text typed in the session composer into actions. TryHandleSlashCommandAsync
 * splits the text into a command word and an argument, then checks the word against
 * BuiltInSlashCommands. A known command runs its handler, which may add notes, navigate, change
 * the lane, start a turn or open a dialog. An unknown bare word is reported back to the user, and
 * other unknown text is handed back to the caller. TryRunActionSlashCommandAsync separately
 * matches text against the session's actions and invokes the one that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MileVan.App.Services;
using SydeTor.Chat.Components;
using SydeTor.Coding.Actions;
using SydeTor.Coding.Comparison;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Routing;

namespace MileVan.App.Components.Pages
{
  public partial class Session
  {
    /// <summary>
    /// Returns true when the text was consumed and false when the caller should handle it. The
    /// first character is always dropped as the command prefix, so text must be non-empty.
    /// </summary>
    private async Task<bool> TryHandleSlashCommandAsync(string text, IReadOnlyList<CodingAttachment> attachments, SessionComposerDraftStore.Send draftSend)
    {
      // The command ends at the first space, tab or newline. For "/lane fast", separator is 5,
      // command is "lane" and arg is "fast". For "/help", separator is -1 and arg is "".
      int separator = text.IndexOfAny(new[] { ' ', '\t', '\n' });
      string command = (separator < 0 ? text.Substring(1) : text.Substring(1, separator - 1)).ToLowerInvariant();
      string arg = separator < 0 ? "" : text.Substring(separator + 1).Trim();
      if (!BuiltInSlashCommands.Any(c => string.Equals(c.Name, command, StringComparison.OrdinalIgnoreCase)))
      {
        // A bare unknown word such as "/hepl" is treated as a typo. Text with an argument, or
        // containing another '/' such as "/usr/bin", returns false instead.
        if (separator < 0 && !command.Contains('/'))
        {
          // Puts the typed text back into the composer so it can be corrected.
          SetComposerText(text, true);
          AddNote("warn", "Unknown command /" + command + ". Type /help for the list.");
          // Records the miss together with the names in _slashCommands, which is a different list
          // from BuiltInSlashCommands.
          MileVan.Hosting.Improvement.SelfImprovementCapture.UnknownCommand(App.SelfImprovementReporter, text, _slashCommands.Select(c => c.Name), SessionId);
          return true;
        }
        return false;
      }

      // A name listed in BuiltInSlashCommands that has no case here does nothing, but it still
      // re-renders and returns true below.
      switch (command)
      {
        case "help":
          // Custom commands are reloaded first so that files added since the last load appear in
          // the list.
          await LoadCustomCommandsAsync(App.Workspace?.RepositoryRoot);
          AddNote("info", "Commands",
            string.Join("\n", BuiltInSlashCommands.Select(c => "/" + c.Name + " - " + c.Description))
            + "\n@<lane> <message> - run one message on a specific lane"
            + (_customCommands.Count == 0
              ? "\nCustom commands: add markdown files to .milevan/commands/ or the Lanverel Code data folder's commands/."
              : "\n\nCustom commands\n" + string.Join("\n", _customCommands.Select(c => $"/{c.Name} - {c.Description} ({ExtensionFiles.Label(c.Source)})"))));
          break;
        case "greeting":
          AddNote("info", "Hello! Tell me what you'd like to work on, or type /help to see the available commands.");
          break;
        case "lanes":
          AddNote("info", "Lanes", Lanes.Count == 0
            ? "No lanes are configured. Add one in Settings."
            : string.Join("\n", Lanes.Select(l => l.Name + " (" + (l.IsNative ? "native CLI" : l.Model) + ")")));
          break;
        case "auto":
        {
          // The id is captured once so that both awaited calls target the same session.
          string sessionId = SessionId;
          await App.Sessions.RequestReassessmentAsync(sessionId);
          // When the refresh fails, this returns early and skips the StateHasChanged and scroll at
          // the end.
          if (!await RefreshSessionRecordAsync(sessionId))
            return true;
          AddNote("info", "Automatic selection will reassess your next message when enabled in Settings.");
          break;
        }
        case "lane":
        {
          if (arg.Length == 0)
          {
            AddNote("info", "Current lane: " + (_lane.Length == 0 ? "none" : _lane) + ". Usage: /lane <name>");
            break;
          }
          // Names match case-insensitively, and the note uses the lane's own casing.
          CodingLane lane = Lanes.FirstOrDefault(l => string.Equals(l.Name, arg, StringComparison.OrdinalIgnoreCase));
          if (lane is null)
          {
            AddNote("warn", "No lane named '" + arg + "'. Use /lanes to list them.");
            break;
          }
          await SelectLaneAsync(lane.Name);
          AddNote("info", "Lane set to " + lane.Name + ".");
          break;
        }
        case "new":
          await NewSessionAsync();
          break;
        case "fork":
          await ForkSessionAsync();
          break;
        case "clear":
          _runner?.ClearTranscript();
          _notes.Clear();
          break;
        case "plan":
          await TogglePlanMode();
          AddNote("info", (_runner?.PlanMode ?? false)
            ? "Plan first is on: the next turns investigate read-only and end with a plan to approve."
            : "Plan first is off.");
          break;
        case "goal":
          await RunGoalCommandAsync(arg, attachments, draftSend);
          break;
        case "compare":
        case "review":
          // Only non-native lanes count. For example, one API lane plus two native CLI lanes gives
          // a count of 1, which triggers the warning.
          if (Lanes.Count(l => !l.IsNative) < 2)
          {
            AddNote("warn", "Comparing models needs at least two API model lanes (native CLI lanes cannot answer a plain prompt). Add provider keys in Settings.");
            break;
          }
          // When no comparison component is present, the command does nothing and shows no note.
          if (_compare is null)
            break;
          await _compare.OpenAsync(arg);
          break;
        case "versus":
        case "context-engine-test":
        {
          // With no argument, the dialog opens empty: "versus" uses Versus mode and
          // "context-engine-test" uses Diff mode.
          if (string.IsNullOrWhiteSpace(arg))
          {
            _sideBySideDialog?.Open(null, command == "versus" ? SideBySideComparisonMode.Versus : SideBySideComparisonMode.Diff);
            break;
          }
          // A false result from the parser ends the command silently. A true result with an error
          // shows a warning. Only a true result with no error starts the comparison.
          if (!SideBySideComparisonParser.TryParseSlashCommand(command, arg, Lanes, _lane, _model, out var comparisonRequest, out var comparisonError))
            break;
          if (comparisonError != null)
          {
            AddNote("warn", comparisonError);
            break;
          }
          StartSideBySide(comparisonRequest);
          break;
        }
        // "diff" and "status" do the same thing: they show the changes view and bump
        // _refreshToken, so anything keyed on it sees a new value.
        case "diff":
          _showChanges = true;
          _refreshToken++;
          break;
        case "status":
          _showChanges = true;
          _refreshToken++;
          break;
        case "undo":
        case "rewind":
          await UndoLastTurnAsync();
          break;
        case "secret":
        case "secrets":
        case "forget":
          // The full text is passed, not arg, so the handler still sees which of the three aliases
          // was used.
          await HandleSecretCommandAsync(text);
          break;
        case "import-passwords":
          await ImportPasswordsAsync(arg);
          break;
        case "settings":
          Nav.NavigateTo("/settings");
          break;
        case "agents":
          Nav.NavigateTo("/agents");
          break;
        case "actions":
          Nav.NavigateTo("/actions");
          break;
        case "action":
          await RunFastActionAuthoringAsync(arg);
          break;
        case "schedules":
          Nav.NavigateTo("/schedules");
          break;
        case "self-improvement":
          Nav.NavigateTo("/self-improvement");
          break;
        case "hooks":
        case "mcp":
          Nav.NavigateTo("/settings");
          break;
        case "memory":
          Nav.NavigateTo("/settings/memory");
          break;
        case "compact":
          // A null runner means there is nothing to compact, so no note is added.
          // RequestCompaction returning false means a turn is running.
          if (_runner is null)
            break;
          AddNote("info", _runner.RequestCompaction()
            ? "The next message compacts the conversation context first (API lanes; native CLIs manage their own context)."
            : "A turn is running. Ask again when it has finished.");
          break;
        case "cost":
          await ShowUsageAsync();
          break;
        case "export":
          await ExportTranscriptAsync(arg);
          break;
        case "init":
          // Starts a turn with a fixed instruction prompt. It passes null for the lane when none
          // is selected, and no attachments.
          await StartTurnAsync("Set up this repository's agent instructions. First look for an existing AGENTS.md or CLAUDE.md at the repository root and read it; if one exists, improve it rather than replacing it, keeping every existing rule. Then examine the repository (README, build files, project layout, test projects, scripts, CI configuration) and write a concise AGENTS.md at the root that tells a coding agent: what the project is and how it is laid out; the exact commands to build, run and test (and which test lanes matter); code style and conventions that are not obvious from the code; where configuration and secrets come from, without recording any secret; and the rules an agent must follow before committing. Keep it under about 150 lines, use headings and bullet lists, state only what you verified in the repository, and do not invent commands. If CLAUDE.md exists and AGENTS.md does not, create AGENTS.md and leave CLAUDE.md as a one-line pointer to it only if you were asked to; otherwise do not touch CLAUDE.md. Finish by listing what you wrote and anything you could not verify.",
            string.IsNullOrEmpty(_lane) ? null : _lane,
            Array.Empty<CodingAttachment>());
          break;
        case "history":
          Nav.NavigateTo(AppNavigation.HistoryUrl(arg, null));
          break;
        case "summary":
          // With no argument, the summary defaults to "past week".
          Nav.NavigateTo(AppNavigation.HistoryUrl(null, arg.Length == 0 ? "past week" : arg));
          break;
      }

      // Every built-in path that reaches here re-renders and scrolls. Returning true tells the
      // caller not to treat the text any further.
      StateHasChanged();
      _forceScroll = true;
      return true;
    }

    /// <summary>
    /// Returns true only when an action matched and was invoked, so the caller can fall back
    /// otherwise.
    /// </summary>
    private async Task<bool> TryRunActionSlashCommandAsync(string text)
    {
      // Both a successful match and a non-null action are required.
      if (!CodingActionSlashParser.TryMatch(text, _sessionActions, out CodingActionResolved action, out Dictionary<string, string> arguments) || action is null)
        return false;
      await InvokeSessionActionAsync(action, arguments, false);
      return true;
    }
  }
}
