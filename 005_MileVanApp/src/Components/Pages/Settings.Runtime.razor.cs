/*
 * Loads the runtime, attachment, computer, fallback-discovery, connector and permission settings
 * into editable page fields, and saves them back. The save handlers rebuild option objects from
 * those fields, write them through SettingsFile on a background task, then call
 * State.ReloadWorkspaceAsync and pass its result to ShowRuntimeSaved to pick the success or
 * partial-success message. Most of them raise _busy before the first await and clear it in a
 * finally block, so early returns and exceptions also release it. Input checks that run before
 * _busy is set return with a message and write nothing. The same pattern manages external MCP
 * server entries, provider API keys, vault secrets, lane rows and the model response history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using MileVan.Hosting;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Secrets;
using MileVan.Hosting.Web;
using SydeTor.Mcp.ExternalClients;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase
{
    /// <summary>
    /// Copies each stored section into the plain fields the page binds to. Units and shapes are
    /// converted here, and SaveRuntimeAsync and SaveAttachmentsAsync reverse the same conversions.
    /// </summary>
    private void LoadRuntimeSettings()
    {
        var limits = SettingsFile.ReadCodingSection<CodingExecutionLimits>("ExecutionLimits");
        // Rounds up to whole minutes, so 90 seconds becomes 2. A zero or negative timeout,
        // including InfiniteTimeSpan (minus one millisecond), shows as 0, which SaveRuntimeAsync
        // maps back to InfiniteTimeSpan.
        _limitMinutes = limits.Timeout > TimeSpan.Zero ? (int)Math.Ceiling(limits.Timeout.TotalMinutes) : 0;
        _limitTools = limits.MaxToolCalls;
        _limitTokens = limits.MaxCumulativeTokens;
        _limitIterations = limits.MaxIterations;
        var acceptance = SettingsFile.ReadCodingSection<CodingAcceptanceOptions>("Acceptance");
        _repairAttempts = acceptance.MaxRepairAttempts;
        // Each check's argument list is joined with newlines so a text box shows one argument per
        // line. SaveRuntimeAsync splits it on newlines again.
        _checks = acceptance.Commands.Select(c => new CheckRow
        {
            Name = c.Name, FileName = c.FileName, Arguments = string.Join('\n', c.Arguments),
            WorkingDirectory = c.WorkingDirectory, TimeoutSeconds = c.TimeoutSeconds,
            ExpectedExitCode = c.ExpectedExitCode, RequiredOutput = c.RequiredOutput, ReportKind = c.ReportKind
        }).ToList();
        var attachments = SettingsFile.ReadCodingSection<CodingAttachmentOptions>("AttachmentLimits");
        // Decimal division keeps fractions, so 1572864 bytes shows as 1.5 and 5242880 shows as 5.
        _attachmentFileMb = attachments.MaxFileBytes / 1048576m;
        _attachmentTotalMb = attachments.MaxTotalBytes / 1048576m;
        _attachmentCount = attachments.MaxFiles;
        _attachmentText = attachments.MaxTextCharacters;
        _computer = SettingsFile.ReadCodingSection<CodingComputerOptions>("Computer");
        _fallbackDiscovery = SettingsFile.ReadCodingSection<CodingFallbackDiscoveryOptions>("FallbackDiscovery");
        _discoveryProviders = string.Join(", ", _fallbackDiscovery.Providers);
        _discoveryNamespaces = string.Join(", ", _fallbackDiscovery.PreferredModelNamespaces);
        // Fills a default profile directory only in the in-memory copy. It reaches the settings
        // file only if SaveComputerAsync runs.
        if (string.IsNullOrWhiteSpace(_computer.BrowserProfileDirectory))
            _computer.BrowserProfileDirectory = Path.Combine(State.Paths.RootDirectory, "browser", "chrome");
        _allowCodexApps = SettingsFile.ReadAllowCodexAppConnectors();
        _allowClaudeAi = SettingsFile.ReadAllowClaudeAiConnectors();
        _permissionRules = SettingsFile.ReadPermissionRules();
    }

    /// <summary>
    /// The field changes only after the write succeeds, so a failed write leaves the toggle showing
    /// the stored value. A failed reload still counts as saved and only changes the message.
    /// </summary>
    private async Task SetAllowClaudeAiAsync(bool allow)
    {
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteAllowClaudeAiConnectors(allow));
            _allowClaudeAi = allow;
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded,
                allow
                    ? "Claude Code can also use the connectors linked on your claude.ai account."
                    : "claude.ai connectors are off for Claude Code runs.",
                "Saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save the setting: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Follows the same write, update, reload order as the connector toggle above, for the other
    /// connector flag.
    /// </summary>
    private async Task SetAllowCodexAppsAsync(bool allow)
    {
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteAllowCodexAppConnectors(allow));
            _allowCodexApps = allow;
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded,
                allow
                    ? "Codex can also use your Codex app connectors. Additional MCP servers from your Codex configuration can still load."
                    : "Codex app connectors are off. Additional MCP servers from your Codex configuration can still load.",
                "Saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save the setting: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveAttachmentsAsync()
    {
        _busy = true;
        try
        {
            // Converts the edited megabyte values back to bytes. The cast to long drops fractional
            // bytes, so 1.5 becomes 1572864.
            var limits = new CodingAttachmentOptions
            {
                MaxFileBytes = (long)(_attachmentFileMb * 1048576m),
                MaxTotalBytes = (long)(_attachmentTotalMb * 1048576m),
                MaxFiles = _attachmentCount, MaxTextCharacters = _attachmentText
            };
            // If Validate throws, the catch reports it and the section is not written.
            limits.Validate();
            await Task.Run(() => SettingsFile.WriteCodingSection("AttachmentLimits", limits));
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded, "Attachment settings saved.", "Attachment settings saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save attachment settings: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveComputerAsync()
    {
        // A JSON round trip gives a separate copy. The background write then works on a snapshot,
        // not on the object the form is still bound to.
        var draft = System.Text.Json.JsonSerializer
            .Deserialize<CodingComputerOptions>(System.Text.Json.JsonSerializer.Serialize(_computer))!;
        if (!string.IsNullOrWhiteSpace(draft.ChromeCdpEndpoint)
            && (!Uri.TryCreate(draft.ChromeCdpEndpoint, UriKind.Absolute, out var cdpUri)
                || !cdpUri.IsLoopback
                || cdpUri.Scheme is not ("http" or "https" or "ws" or "wss")))
        {
            Show("The Chrome connection must be a loopback address.", error: true);
            return;
        }
        _busy = true;
        try
        {
            await Task.Run(() => SettingsFile.WriteCodingSection("Computer", draft));
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded, "Computer settings saved.", "Saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save computer settings: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveRuntimeAsync()
    {
        // Runs before _busy is set. Repair attempts must be from 0 to 10 inclusive, and the
        // minute, tool-call and token limits must not be negative.
        if (_limitMinutes < 0 || _limitTools < 0 || _limitTokens < 0 || _repairAttempts is < 0 or > 10)
        { Show("Limits must be zero or positive; repair attempts must be between zero and ten.", error: true); return; }
        if (_checks.Any(c => string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.FileName)))
        { Show("Every verification check needs a name and an executable.", error: true); return; }
        _busy = true;
        try
        {
            var limits = new CodingExecutionLimits
            {
                Timeout = _limitMinutes == 0 ? System.Threading.Timeout.InfiniteTimeSpan : TimeSpan.FromMinutes(_limitMinutes),
                MaxToolCalls = _limitTools, MaxCumulativeTokens = _limitTokens, MaxIterations = _limitIterations
            };
            // Carriage returns are removed so Windows line endings split cleanly, and blank lines
            // are dropped from the arguments. An empty required-output string is stored as null.
            var commands = _checks.Select(c => new CodingAcceptanceCommand
            {
                Name = c.Name.Trim(), FileName = c.FileName.Trim(),
                Arguments = c.Arguments.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList(),
                RequiredOutput = string.IsNullOrEmpty(c.RequiredOutput) ? null : c.RequiredOutput,
                WorkingDirectory = c.WorkingDirectory, TimeoutSeconds = c.TimeoutSeconds,
                ExpectedExitCode = c.ExpectedExitCode, ReportKind = c.ReportKind
            }).ToList();
            // Keeps the first command whose ValidationError is not null. When every command
            // passes, FirstOrDefault returns the default tuple, whose Error is null. A return from
            // here still goes through finally, so _busy is cleared.
            var invalid = commands.Select(command => (command.Name, Error: command.ValidationError())).FirstOrDefault(check => check.Error is not null);
            if (invalid.Error is not null) { Show(invalid.Name + " · " + invalid.Error, error: true); return; }
            var acceptance = new CodingAcceptanceOptions { MaxRepairAttempts = _repairAttempts, Commands = commands };
            // Limits and acceptance options are written together in one call.
            await Task.Run(() => SettingsFile.WriteWorkSettings(limits, acceptance));
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded, "Work settings saved.", "Settings saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save runtime settings: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on "http". Any other transport value is handled as a
    /// command-launched server.
    /// </summary>
    private bool _mcpHttp => string.Equals(_mcpTransport, "http", StringComparison.Ordinal);
    /// <summary>
    /// Builds a new file wrapper on every access, from the current State.Paths.
    /// </summary>
    private ExternalMcpServersFile McpFile => new(State.Paths);

    /// <summary>
    /// Reads the file off the UI thread and copies the servers and problems into lists the page
    /// owns.
    /// </summary>
    private async Task RefreshMcpServersAsync()
    {
        var snapshot = await Task.Run(() => McpFile.Read());
        _mcpServers = snapshot.Servers.ToList();
        _mcpProblems = snapshot.Problems.ToList();
    }

    private async Task SaveMcpServerAsync()
    {
        // The form values are captured into locals before the first await, so the background
        // upsert uses the values checked here.
        var name = _mcpName.Trim();
        var useHttp = _mcpHttp;
        var url = _mcpUrl.Trim();
        var bearer = string.IsNullOrWhiteSpace(_mcpBearer) ? null : _mcpBearer.Trim();
        if (!ExternalMcpServersFile.IsValidName(name))
        {
            Show("Give the server a name made of letters, digits, '_' and '-'.", error: true);
            return;
        }
        if (!_mcpHttp && string.IsNullOrWhiteSpace(_mcpCommand))
        {
            Show("Enter the command that starts the server.", error: true);
            return;
        }
        var environment = new List<KeyValuePair<string, string>>();
        // The environment text is parsed only for command servers, one NAME=value per line. The
        // split is at the first '=', so "TOKEN=a=b" gives name TOKEN and value "a=b".
        foreach (var row in (_mcpHttp ? "" : _mcpEnvironment).Replace("\r", "")
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = row.IndexOf('=');
            // Rejects lines with no '=' and lines that start with '=', since the name would be
            // empty.
            if (separator <= 0)
            {
                Show($"Environment lines must look like NAME=value (\"{row}\").", error: true);
                return;
            }
            environment.Add(new KeyValuePair<string, string>(
                row[..separator].Trim(), row[(separator + 1)..]));
        }
        var arguments = _mcpArguments.Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _busy = true;
        try
        {
            var launch = _mcpHttp ? null
                : new McpServerLaunchEntry(_mcpCommand.Trim(), arguments, environment);
            var trusted = _mcpTrusted;
            var required = _mcpRequired;
            // Both upsert calls return an error string, or null on success.
            var error = await Task.Run(() => useHttp
                ? McpFile.UpsertHttp(name, url, bearer, trusted: trusted, required: required)
                : McpFile.Upsert(name, launch, trusted: trusted, required: required));
            if (error is not null)
            {
                Show("Could not save the server: " + error, error: true);
                return;
            }
            // The form is cleared only after a successful save, so a rejected entry stays on
            // screen for correction. The transport choice is kept.
            _mcpName = _mcpCommand = _mcpArguments = _mcpEnvironment = _mcpUrl = _mcpBearer = string.Empty;
            _mcpRequired = _mcpTrusted = false;
            // The server list is refreshed before the workspace reload, so it shows the file's new
            // contents even if the reload fails.
            await RefreshMcpServersAsync();
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded,
                $"Saved {name}. New sessions and turns can use its tools.",
                $"Saved {name}, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save the server: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RemoveMcpServerAsync(string name)
    {
        _busy = true;
        try
        {
            // Like the upsert, Remove reports failure as a returned message, not as an exception.
            var error = await Task.Run(() => McpFile.Remove(name));
            if (error is not null)
            {
                Show("Could not remove the server: " + error, error: true);
                return;
            }
            await RefreshMcpServersAsync();
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded,
                $"Removed {name}.",
                $"Removed {name}, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not remove the server: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Offers a way back to the last session only when that session belongs to the current
    /// repository, or to the last one if none is open.
    /// </summary>
    private async Task RefreshReturnDestinationAsync()
    {
        var sessionId = Prefs.LastSessionId;
        var root = State.RepositoryRoot ?? Prefs.LastRepositoryRoot;
        // If the session id or the root is blank, no lookup happens and no return target is set.
        var info = string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(root)
            ? null
            : await Task.Run(() => State.Sessions.GetAsync(sessionId));
        // Paths are compared as full paths with trailing separators removed, ignoring case, so
        // "C:\Repo\" matches "c:\repo". root is not null here because info is only set when root
        // is not blank.
        _returnSessionId = info is not null && string.Equals(
            Path.GetFullPath(info.RepositoryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(root!).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase) ? info.Id : null;
    }

    private void LoadLanes()
    {
        var options = SettingsFile.ReadLanes();
        // _userLanes keeps the stored order, while the editable rows are sorted by Priority.
        _userLanes = options.Lanes.ToArray();
        _lanes = options.Lanes.OrderBy(l => l.Priority).Select(l => new LaneRow
        {
            Name = l.Name, Provider = l.Provider, Model = l.Model, Description = l.Description
        }).ToList();
        _laneDefault = options.DefaultLane ?? "";
        _maxLanes = options.MaxLanesPerRequest;
        _handOff = Prefs.HandOffOnRefusal;
    }

    private async Task RefreshKeysAsync()
    {
        var provider = State.ApiKeys;
        // Queries each listed provider in the background and collects the answers in a new
        // dictionary. _keyStatus is updated only after the await, back on the caller's context.
        var status = await Task.Run(async () =>
        {
            var result = new Dictionary<string, bool>();
            foreach (var name in SetupStatus.ApiKeyProviders)
                result[name] = await provider.HasApiKeyAsync(name);
            return result;
        });
        // Clearing first drops providers that are no longer listed.
        _keyStatus.Clear();
        foreach (var pair in status)
            _keyStatus[pair.Key] = pair.Value;
        _braveConfigured = await Task.Run(() => MileVanWebSearch.IsConfiguredAsync(State.Vault));
    }

    /// <summary>
    /// The input is cleared only after the vault write succeeds. Blank input is rejected before any
    /// write.
    /// </summary>
    private async Task SaveBraveKeyAsync()
    {
        var entered = _braveKeyInput.Trim();
        if (entered.Length == 0)
        {
            Show("Paste a Brave Search API key first.", error: true);
            return;
        }
        try
        {
            await Task.Run(() => MileVanWebSearch.SaveKeyAsync(State.Vault, entered));
            _braveKeyInput = string.Empty;
            _braveConfigured = true;
            await RefreshSecretsAsync();
            Show("Saved the Brave Search key. Web search is available in every session.", error: false);
        }
        catch (Exception exception)
        {
            Show("Could not save the key: " + exception.Message, error: true);
        }
    }

    private async Task RemoveBraveKeyAsync()
    {
        try
        {
            await Task.Run(() => MileVanWebSearch.RemoveKeyAsync(State.Vault));
            _braveConfigured = false;
            await RefreshSecretsAsync();
            Show("Removed the Brave Search key.", error: false);
        }
        catch (Exception exception)
        {
            Show("Could not remove the key: " + exception.Message, error: true);
        }
    }

    private async Task RefreshSecretsAsync()
    {
        var entries = await Task.Run(() => State.Vault.ListAsync());
        // Names starting with "llm." (ordinal, case-sensitive) are left out of the secrets list.
        _secrets = entries.Where(s => !s.Name.StartsWith("llm.", StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// A provider with no typed input counts as an empty key.
    /// </summary>
    private string KeyInput(string name) => _keyInputs.GetValueOrDefault(name, string.Empty);

    private async Task SaveKeyAsync(string provider)
    {
        var key = KeyInput(provider).Trim();
        if (key.Length == 0)
        {
            Show($"Paste a key for {provider} first.", error: true);
            return;
        }
        try
        {
            await State.UpdateProviderKeyAsync(provider, key);
            _keyInputs[provider] = string.Empty;
            // Marks the key as present without asking the vault again. ClearKeyAsync, by contrast,
            // queries all providers again after removing a key.
            _keyStatus[provider] = true;
            Show($"Saved the {provider} key to the vault.", error: false);
        }
        catch (Exception exception)
        {
            Show("Could not save the key: " + exception.Message, error: true);
        }
    }

    private async Task ClearKeyAsync(string provider)
    {
        try
        {
            // Passing null removes the stored key for that provider.
            await State.UpdateProviderKeyAsync(provider, null);
            await RefreshKeysAsync();
            Show($"Removed the {provider} key.", error: false);
        }
        catch (Exception exception)
        {
            Show("Could not remove the key: " + exception.Message, error: true);
        }
    }

    private async Task DeleteSecretAsync(string name)
    {
        try
        {
            await State.Vault.DeleteAsync(name);
            await RefreshSecretsAsync();
            Show($"Deleted {name}.", error: false);
        }
        catch (Exception exception)
        {
            Show($"Could not delete {name}: " + exception.Message, error: true);
        }
    }

    private async Task ImportPasswordsAsync()
    {
        _busy = true;
        try
        {
            var file = await DesktopPlatform.PickFileAsync("Choose a password export (CSV)", "csv");
            // When the picker returns null, nothing is imported, and finally still clears _busy.
            if (file is null) return;
            var summary = await State.PasswordImporter.ImportFileAsync(file);
            await RefreshSecretsAsync();
            // The summary decides both the text and whether it is shown as an error.
            Show(summary.Describe(), error: !summary.Success);
        }
        catch (Exception exception)
        {
            Show("Import failed: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Combines the names of the edited rows, skipping blank ones, with the lanes of the loaded
    /// workspace. Distinct keeps the first spelling, so an edited row's casing wins over the
    /// workspace's.
    /// </summary>
    private IEnumerable<string> LaneNames()
    {
        var names = _lanes.Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n));
        if (State.Workspace is { } workspace)
            names = names.Concat(workspace.Lanes.Select(l => l.Name));
        return names.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private void AddLane() => _lanes.Add(new LaneRow());

    /// <summary>
    /// A move past either end is ignored, so index 0 with delta -1 does nothing. Rows are swapped
    /// in place, and their list position becomes the display order.
    /// </summary>
    private void Move(int index, int delta)
    {
        var target = index + delta;
        if (target < 0 || target >= _lanes.Count) return;
        (_lanes[index], _lanes[target]) = (_lanes[target], _lanes[index]);
    }

    private async Task RefreshModelHistoryAsync()
    {
        try
        {
            var workspace = State.Workspace;
            // With no workspace, or no response memory service, the history is emptied and any
            // earlier error is cleared.
            if (workspace?.Services.GetService(typeof(IModelResponseMemory)) is not IModelResponseMemory memory)
            {
                _modelHistory = Array.Empty<ModelResponseSummary>();
                _modelHistoryError = null;
                return;
            }
            // The profile id is formatted as 32 hex digits with no hyphens, which is used as the
            // memory scope key.
            var scopeId = workspace.CodingOptions.ProfileId.ToString("N");
            _modelHistory = await Task.Run(async () =>
                ModelResponseLearning.Summarize(await memory.ReadAsync(scopeId)));
            _modelHistoryError = null;
        }
        catch (Exception)
        {
            // On failure only the error text changes. _modelHistory keeps its previous value,
            // which is what the message tells the user.
            _modelHistoryError = "Response history could not be loaded. Existing evidence has not been replaced.";
        }
    }

    private async Task SaveFallbackDiscoveryAsync()
    {
        _busy = true;
        try
        {
            // The comma lists are split, trimmed, stripped of empty entries and de-duplicated
            // ignoring case, so "a, A, , b" becomes ["a", "b"]. MaxCandidates is clamped to 1–10,
            // so 0 becomes 1 and 25 becomes 10. The price caps cannot go below zero. The clamping
            // applies only to the saved copy, and the bound fields keep what was typed.
            var saved = new CodingFallbackDiscoveryOptions
            {
                Enabled = _fallbackDiscovery.Enabled,
                RememberResponses = _fallbackDiscovery.RememberResponses,
                Providers = _discoveryProviders.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                PreferredModelNamespaces = _discoveryNamespaces.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                MaxCandidates = Math.Clamp(_fallbackDiscovery.MaxCandidates, 1, 10),
                MaxInputPricePerMillionUsd = Math.Max(0m, _fallbackDiscovery.MaxInputPricePerMillionUsd),
                MaxOutputPricePerMillionUsd = Math.Max(0m, _fallbackDiscovery.MaxOutputPricePerMillionUsd)
            };
            await Task.Run(() => SettingsFile.WriteCodingSection("FallbackDiscovery", saved));
            var reloaded = await State.ReloadWorkspaceAsync();
            ShowRuntimeSaved(reloaded, "Fallback model search saved.", "Model search saved, but the repository failed to reload.");
        }
        catch (Exception exception)
        {
            Show("Could not save model search: " + exception.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

}
