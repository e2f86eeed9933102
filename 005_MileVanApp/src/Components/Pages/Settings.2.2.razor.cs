/*
 * Code-behind for the settings page that edits MCP server entries, model lanes, fallback model
 * search, API keys, vault secrets, preferences and self-improvement options. Each save first
 * checks the form fields and rejects bad input with a message through Show. It then writes the
 * change to a settings file or the vault on a background task and, where a workspace is open,
 * reloads it so the change takes effect. The _busy flag is set around the longer saves and cleared
 * in finally blocks. State supplies the shared app state: running turns, the open workspace, the
 * vault and preferences.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Improvement;
using MileVan.Hosting.Mcp;
using MileVan.Hosting.Web;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private AppState State { get; set; } = null!;

    private async Task RefreshMcpServersAsync()
    {
        // The file is read on a thread-pool task, and its server and problem lists are copied into
        // fresh lists for the page.
        var snapshot = await Task.Run(() => McpFile.Read());
        _mcpServers = [.. snapshot.Servers];
        _mcpProblems = [.. snapshot.Problems];
    }

    private async Task SaveMcpServerAsync()
    {
        // While any turn is running the server list must not change, so the form is rejected
        // before anything is read or written.
        if (State.AnyTurnRunning)
        {
            Show("Stop active work before changing MCP servers.", isError: true);
            return;
        }

        // Trimmed values are kept in locals so the background lambda uses them rather than fields
        // that could change during the await. A blank bearer becomes null.
        var name = _mcpName.Trim();
        var useHttp = _mcpHttp;
        var url = _mcpUrl.Trim();
        var bearer = string.IsNullOrWhiteSpace(_mcpBearer) ? null : _mcpBearer.Trim();
        if (!ExternalMcpServersFile.IsValidName(name))
        {
            Show("Give the server a name made of letters, digits, '_' and '-'.", isError: true);
            return;
        }
        // Only a process-launched server needs a command; for HTTP the command field is ignored.
        if (!_mcpHttp && string.IsNullOrWhiteSpace(_mcpCommand))
        {
            Show("Enter the command that starts the server.", isError: true);
            return;
        }

        var environment = new List<KeyValuePair<string, string>>();
        // An HTTP server is not started as a process, so environment lines typed before the
        // switch are ignored.
        foreach (var line in (_mcpHttp ? "" : _mcpEnvironment).Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A result of -1 (no '=') or 0 (empty name) is rejected. Only the first '=' splits, so
            // "KEY=a=b" gives name "KEY" and value "a=b". The value keeps inner spaces: "A = b"
            // gives "A" and " b".
            var equals = line.IndexOf('=');
            if (equals <= 0)
            {
                Show($"Environment lines must look like NAME=value (\"{line}\").", isError: true);
                return;
            }
            environment.Add(new KeyValuePair<string, string>(line[..equals].Trim(), line[(equals + 1)..]));
        }
        // One argument per line; blank lines are dropped and each line is trimmed.
        var arguments = _mcpArguments.Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        _busy = true;
        try
        {
            // HTTP servers get no launch entry; they are saved through UpsertHttp with the URL and
            // bearer instead.
            var launch = _mcpHttp ? null
                : new SydeTor.Mcp.ExternalClients.McpServerLaunchEntry(_mcpCommand.Trim(), arguments, environment);
            var required = _mcpRequired;
            var trusted = _mcpTrusted;
            // A null result means the write succeeded; any other value is the reason it failed.
            var error = await Task.Run(() =>
                useHttp ? McpFile.UpsertHttp(name, url, bearer, trusted, required) : McpFile.Upsert(name, launch, trusted, required));
            if (error is not null)
            {
                Show($"Could not save the server: {error}", isError: true);
                return;
            }

            // The form is cleared only after a successful save, so a failed save leaves the input
            // in place to correct.
            _mcpName = _mcpCommand = _mcpArguments = _mcpEnvironment = _mcpUrl = _mcpBearer = "";
            _mcpRequired = _mcpTrusted = false;
            await RefreshMcpServersAsync();
            // With no workspace open there is nothing to reload, and this counts as success.
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? $"Saved {name}. New sessions and turns can use its tools." : $"Saved {name}, but the repository failed to reload.",
                isError: !reloaded);
        }
        catch (Exception ex)
        {
            Show($"Could not save the server: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RemoveMcpServerAsync(string name)
    {
        // The same running-turn guard as for saving applies to removal.
        if (State.AnyTurnRunning)
        {
            Show("Stop active work before changing MCP servers.", isError: true);
            return;
        }
        _busy = true;
        try
        {
            var error = await Task.Run(() => McpFile.Remove(name));
            if (error is not null)
            {
                Show($"Could not remove the server: {error}", isError: true);
                return;
            }
            await RefreshMcpServersAsync();
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? $"Removed {name}." : $"Removed {name}, but the repository failed to reload.", isError: !reloaded);
        }
        catch (Exception ex)
        {
            Show($"Could not remove the server: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }
    private async Task RefreshReturnDestinationAsync()
    {
        // The saved last session is offered as a place to return to only if it belongs to the
        // current repository. The current repository falls back to the last one used when none is
        // open.
        var sessionId = Prefs.LastSessionId;
        var root = State.RepositoryRoot ?? Prefs.LastRepositoryRoot;
        var session = string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(root)
            ? null
            : await Task.Run(() => State.Sessions.GetAsync(sessionId));
        // Both paths are made absolute and stripped of trailing separators, then compared ignoring
        // case, so "C:\Repo\" matches "c:\repo". Any mismatch or missing session leaves no return
        // target.
        _returnSessionId = session is not null
            && string.Equals(Path.GetFullPath(session.RepositoryRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase) ? session.Id : null;
    }

#pragma warning disable BL0005
    // ------------------------------------------------------------------ model lanes

    private void LoadLanes()
    {
        var lanes = SettingsFile.ReadLanes();
        // Lanes are shown in Priority order. SaveLanesAsync writes each row's list position back
        // as its Priority, so the order on screen is the order saved.
        _lanes = [.. lanes.Lanes.OrderBy(l => l.Priority).Select(l => new LaneRow
        {
            Name = l.Name,
            Provider = l.Provider,
            Model = l.Model,
            Description = l.Description
        })];
        // A missing default lane is shown as an empty selection.
        _laneDefault = lanes.DefaultLane ?? "";
        _maxLanes = lanes.MaxLanesPerRequest;
        _handOff = Prefs.HandOffOnRefusal;
    }
    // -------------------------------------------------------------------- API keys

    private async Task RefreshKeysAsync()
    {
        // Each provider is queried one after another on a background task. The results are
        // gathered into a new dictionary, then copied into _keyStatus after clearing it, so
        // providers no longer listed drop out.
        var provider = State.ApiKeys;
        var status = await Task.Run(async () =>
        {
            var result = new Dictionary<string, bool>();
            foreach (var name in ByokProviders)
            {
                result[name] = await provider.HasApiKeyAsync(name);
            }
            return result;
        });
        _keyStatus.Clear();
        foreach (var (name, present) in status)
        {
            _keyStatus[name] = present;
        }
        // The Brave Search key lives in the vault and is checked separately from the provider
        // keys.
        _braveConfigured = await Task.Run(() => MileVanWebSearch.IsConfiguredAsync(State.Vault));
    }

    private async Task SaveBraveKeyAsync()
    {
        // An empty or whitespace-only entry is rejected before the vault is touched.
        var key = _braveKeyInput.Trim();
        if (key.Length == 0)
        {
            Show("Paste a Brave Search API key first.", isError: true);
            return;
        }
        try
        {
            await Task.Run(() => MileVanWebSearch.SaveKeyAsync(State.Vault, key));
            _braveKeyInput = string.Empty;
            // The status is set directly rather than queried again, and the secret list is
            // reloaded so the new key shows up there.
            _braveConfigured = true;
            await RefreshSecretsAsync();
            Show("Saved the Brave Search key. Web search is available in every session.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not save the key: {ex.Message}", isError: true);
        }
    }

    private async Task RemoveBraveKeyAsync()
    {
        try
        {
            await Task.Run(() => MileVanWebSearch.RemoveKeyAsync(State.Vault));
            _braveConfigured = false;
            await RefreshSecretsAsync();
            Show("Removed the Brave Search key.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not remove the key: {ex.Message}", isError: true);
        }
    }


    private async Task RefreshSecretsAsync()
    {
        var all = await Task.Run(() => State.Vault.ListAsync());
        // Provider keys have their own section above; everything else the user saved is listed here.
        _secrets = [.. all.Where(s => !s.Name.StartsWith("llm.", StringComparison.Ordinal))];
    }

    /// <summary>
    /// A provider with no typed input yields an empty string, which SaveKeyAsync rejects.
    /// </summary>
    private string KeyInput(string name) => _keyInputs.GetValueOrDefault(name, string.Empty);

    private async Task SaveKeyAsync(string provider)
    {
        var key = KeyInput(provider).Trim();
        if (key.Length == 0)
        {
            Show($"Paste a key for {provider} first.", isError: true);
            return;
        }
        try
        {
            await State.ApiKeys.SetApiKeyAsync(provider, key);
            _keyInputs[provider] = string.Empty;
            // The status is marked present without querying again. The workspace is reloaded only
            // if one is open, and the reload result is not checked.
            _keyStatus[provider] = true;
            if (State.Workspace is not null)
            {
                await State.ReloadWorkspaceAsync();
            }
            Show($"Saved the {provider} key to the vault.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not save the key: {ex.Message}", isError: true);
        }
    }

    private async Task ClearKeyAsync(string provider)
    {
        try
        {
            await State.ApiKeys.ClearApiKeyAsync(provider);
            // Clearing queries every provider again, unlike saving, which sets one status entry
            // directly.
            await RefreshKeysAsync();
            if (State.Workspace is not null)
            {
                await State.ReloadWorkspaceAsync();
            }
            Show($"Removed the {provider} key.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not remove the key: {ex.Message}", isError: true);
        }
    }

    // ------------------------------------------------------ secrets vault

    private async Task DeleteSecretAsync(string name)
    {
        try
        {
            await State.Vault.DeleteAsync(name);
            await RefreshSecretsAsync();
            Show($"Deleted {name}.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not delete {name}: {ex.Message}", isError: true);
        }
    }


    private async Task ImportPasswordsAsync()
    {
        _busy = true;
        try
        {
            // A null path means the user cancelled the picker. The method returns without a
            // message, and the finally block still clears _busy.
            var path = await DesktopPlatform.PickFileAsync("Choose a password export (CSV)", "csv");
            if (path is null)
            {
                return;
            }
            var summary = await State.PasswordImporter.ImportFileAsync(path);
            await RefreshSecretsAsync();
            // The summary's own text is shown, marked as an error when the import did not succeed.
            Show(summary.Describe(), isError: !summary.Success);
        }
        catch (Exception ex)
        {
            Show($"Import failed: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }
    private IEnumerable<string> LaneNames()
    {
        // Names come from the rows being edited, leaving out blank ones, followed by the open
        // workspace's lanes. Distinct keeps the first spelling, so row "fast" hides workspace lane
        // "Fast".
        var names = _lanes.Select(l => l.Name).Where(n => !string.IsNullOrWhiteSpace(n));
        var host = State.Workspace;
        if (host is not null)
        {
            names = names.Concat(host.Lanes.Select(l => l.Name));
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A new row starts empty, and ValidateLanes blocks saving until its name, provider and model
    /// are filled in.
    /// </summary>
    private void AddLane() => _lanes.Add(new LaneRow());

    private void Move(int index, int delta)
    {
        // A move that would leave the list, such as moving the first row up, does nothing.
        // Otherwise the two rows swap.
        var target = index + delta;
        if (target < 0 || target >= _lanes.Count)
        {
            return;
        }
        (_lanes[index], _lanes[target]) = (_lanes[target], _lanes[index]);
    }

    private async Task RefreshModelHistoryAsync()
    {
        try
        {
            var host = State.Workspace;
            // With no workspace, or no response memory service in it, the history is emptied and
            // any earlier error is cleared.
            if (host?.Services.GetService(typeof(IModelResponseMemory)) is not IModelResponseMemory memory)
            {
                _modelHistory = [];
                _modelHistoryError = null;
                return;
            }
            // History is read for the workspace's profile, using its id in "N" format (32 hex
            // digits, no dashes) as the scope.
            var scopeId = host.CodingOptions.ProfileId.ToString("N");
            _modelHistory = await Task.Run(async () => ModelResponseLearning.Summarize(await memory.ReadAsync(scopeId)));
            _modelHistoryError = null;
        }
        catch (Exception)
        {
            // The catch does not touch _modelHistory, so the previously shown history stays on
            // screen alongside the error.
            _modelHistoryError = "Response history could not be loaded. Existing evidence has not been replaced.";
        }
    }
    private async Task SaveFallbackDiscoveryAsync()
    {
        if (State.AnyTurnRunning)
        {
            Show("Finish the running request before changing model search.", isError: true);
            return;
        }
        _busy = true;
        try
        {
            // The comma lists are split, trimmed and deduplicated ignoring case, so "a, B ,a,,b"
            // saves as a and B. Candidates are clamped to 1..10, so 0 becomes 1 and 25 becomes 10.
            // Negative price limits become 0.
            var saved = new CodingFallbackDiscoveryOptions
            {
                Enabled = _fallbackDiscovery.Enabled,
                RememberResponses = _fallbackDiscovery.RememberResponses,
                Providers = [.. _discoveryProviders.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase)],
                PreferredModelNamespaces = [.. _discoveryNamespaces.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase)],
                MaxCandidates = Math.Clamp(_fallbackDiscovery.MaxCandidates, 1, 10),
                MaxInputPricePerMillionUsd = Math.Max(0, _fallbackDiscovery.MaxInputPricePerMillionUsd),
                MaxOutputPricePerMillionUsd = Math.Max(0, _fallbackDiscovery.MaxOutputPricePerMillionUsd)
            };
            await Task.Run(() => SettingsFile.WriteCodingSection("FallbackDiscovery", saved));
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? "Fallback model search saved." : "Model search saved, but the repository failed to reload.", !reloaded);
        }
        catch (Exception ex)
        {
            Show($"Could not save model search: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }
    private async Task SaveLanesAsync()
    {
        var error = ValidateLanes();
        if (error is not null)
        {
            Show(error, isError: true);
            return;
        }

        _busy = true;
        try
        {
            // Values are trimmed here; ValidateLanes has already made sure none of them is null or
            // blank.
            var options = new CodingLaneOptions
            {
                Lanes = [.. _lanes.Select((r, i) => new CodingLane(r.Name.Trim(), r.Provider.Trim(), r.Model.Trim())
                {
                    Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
                    Priority = i
                })],
                DefaultLane = string.IsNullOrWhiteSpace(_laneDefault) ? null : _laneDefault,
                HandOffOnRefusal = _handOff,
                MaxLanesPerRequest = Math.Clamp(_maxLanes, 1, 10)
            };
            await Task.Run(() => SettingsFile.WriteLanes(options));
            // The hand-off choice is stored both in the lane file and in the app preferences.
            State.Preferences.Update(p => p.HandOffOnRefusal = _handOff);
            // Reload so the new lanes apply without a restart.
            var reloaded = await State.ReloadWorkspaceAsync();
            // Unlike the other saves, this one tries to reload even with no workspace open. A
            // false result is reported as an error only when a workspace exists.
            Show(reloaded || State.Workspace is null ? "Lanes saved." : "Lanes saved, but the repository failed to reload.",
                isError: !reloaded && State.Workspace is not null);
        }
        catch (Exception ex)
        {
            Show($"Could not save lanes: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private string? ValidateLanes()
    {
        foreach (var row in _lanes)
        {
            // The blank checks run first, which also ensures Name is not null before the Trim in
            // the grouping below.
            if (string.IsNullOrWhiteSpace(row.Name) || string.IsNullOrWhiteSpace(row.Provider) || string.IsNullOrWhiteSpace(row.Model))
            {
                return "Every lane needs a name, a provider, and a model.";
            }
        }
        // Names are trimmed and compared ignoring case, so "Fast" and " fast " count as duplicates
        // and the message names "Fast".
        var duplicate = _lanes.GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        return duplicate is null ? null : $"Lane names must be unique ({duplicate.Key} appears twice).";
    }

    private async Task ResetLanesAsync()
    {
        _busy = true;
        try
        {
            // Writing an empty lane file makes the workspace detect the installed tools again.
            await Task.Run(() => SettingsFile.WriteLanes(new CodingLaneOptions { HandOffOnRefusal = _handOff }));
            // The lane file is read again so the form shows what was just written. The reload
            // result is not reported here.
            LoadLanes();
            await State.ReloadWorkspaceAsync();
            Show("Lanes reset to the ones detected on this computer.", false);
        }
        catch (Exception ex)
        {
            Show($"Could not reset lanes: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    // -------------------------------------------------------- preferences

    private void UpdatePref(Action<AppPreferences> change)
    {
        State.Preferences.Update(change);
        // _handOff is read back after any change, because the change may have set HandOffOnRefusal
        // and the lanes form shows that value.
        _handOff = Prefs.HandOffOnRefusal;
    }

    private static double ParseZoom(object? value)
    {
        // Parsing uses the invariant culture, so "1.2" reads the same on every system. Values are
        // clamped to 0.8..1.4, so "2" gives 1.4. Null or unparsable input, including "1,2", falls
        // back to 1.0.
        return double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0.8, 1.4)
            : 1.0;
    }
    private Task OpenLogFolder()
    {
        // The host's log path is preferred over the app paths. If it has no directory part, the
        // logs directory is used.
        var folder = Path.GetDirectoryName(DesktopHost.LogPath ?? State.Paths.LogPath) ?? State.Paths.LogsDirectory;
        return FolderLauncher.OpenAsync(folder);
    }

    private void Show(string text, bool isError)
    {
        // Only the message fields are set; the page shows them when it renders.
        _message = text;
        _messageIsError = isError;
    }

    // ------------------------------------------------------ self-improvement

    private void LoadSelfImprovement()
    {
        _selfImprovement = SettingsFile.ReadCodingSection<SelfImprovementOptions>("SelfImprovement");
        // Stored idle time is rounded to whole minutes and kept at least 1. For example, 30
        // seconds rounds to 0 and becomes 1.
        _selfImprovementIdleMinutes = Math.Max(1, (int)Math.Round(_selfImprovement.UserIdleAfter.TotalMinutes));
        _selfImprovementDetected = MileVanSourceRepository.Detect(AppContext.BaseDirectory);
    }

    private async Task SaveSelfImprovementAsync()
    {
        // The same 1..720 range is enforced on the minutes before anything is written.
        if (_selfImprovementIdleMinutes <= 0 || _selfImprovementIdleMinutes > 720)
        {
            Show("Quiet minutes must be between 1 and 720.", isError: true);
            return;
        }
        if (_selfImprovement.MaxAttemptsPerItem is <= 0 or > 10)
        {
            Show("Attempts per item must be between 1 and 10.", isError: true);
            return;
        }
        // Existence is checked before the repository test, so a missing folder gets its own
        // message.
        if (_selfImprovement.RepositoryRoot is { } repositoryRoot && !Directory.Exists(repositoryRoot))
        {
            Show("The source repository folder does not exist.", isError: true);
            return;
        }
        if (_selfImprovement.RepositoryRoot is { } chosenRoot
            && !MileVanSourceRepository.IsMileVanRepository(chosenRoot))
        {
            Show("That folder is not a Lanverel Code checkout (MileVan.Hosting and SydeTor/SydeTor.Coding were not found in it).", isError: true);
            return;
        }
        _busy = true;
        try
        {
            // The minutes field is written back into the options object only after validation. A
            // blank lane is stored as null.
            _selfImprovement.UserIdleAfter = TimeSpan.FromMinutes(_selfImprovementIdleMinutes);
            _selfImprovement.Lane = string.IsNullOrWhiteSpace(_selfImprovement.Lane) ? null : _selfImprovement.Lane.Trim();
            var saved = _selfImprovement;
            await Task.Run(() => SettingsFile.WriteCodingSection("SelfImprovement", saved));
            // The self-improvement worker, if any, is woken so it picks up the new options before
            // the workspace reload.
            State.SelfImprovement?.Wake();
            var reloaded = State.Workspace is null || await State.ReloadWorkspaceAsync();
            Show(reloaded ? "Self-improvement settings saved." : "Settings saved, but the repository failed to reload.", !reloaded);
        }
        catch (Exception ex)
        {
            Show($"Could not save self-improvement settings: {ex.Message}", isError: true);
        }
        finally
        {
            _busy = false;
        }
    }
#pragma warning restore BL0005

    /// <summary>
    /// Detaches OnChanged from the shared state's Changed event, so the state no longer calls into
    /// this page after it is disposed.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}
