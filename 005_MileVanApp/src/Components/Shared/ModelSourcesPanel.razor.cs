/*
 * Edits one model source at a time: the form fields hold a draft, and Draft turns them into a
 * ConfiguredModelSource that is validated, saved to the sources document, or used for model
 * discovery and key lookups. Each async operation first takes a number from BeginFeedback. It
 * writes status or fields back only if that number still equals _draftFeedbackRevision, so results
 * from an older draft or an earlier click are dropped. Save and remove write the document, read it
 * back, reload the workspace, raise OnSaved, and then report activation. SetupChanged
 * notifications can update that final status later. _busy and _saving stop most operations from
 * overlapping.
 */
using System.Net.Http;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using MileVan.App.Services;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;

namespace MileVan.App.Components.Shared;

/// <summary>Desktop-native setup for OpenAI-compatible model sources.</summary>
public partial class ModelSourcesPanel : ComponentBase, IDisposable
{
    [Parameter]
    public EventCallback OnSaved { get; set; }
    [Parameter]
    public bool StartWithCustomEndpoint { get; set; }
    [Inject]
    private AppState App { get; set; } = null!;

    /// <summary>
    /// A new store is built from App.Paths on every access, so the store keeps no state between
    /// calls.
    /// </summary>
    private ModelSourcesStore Store => new(App.Paths);
    /// <summary>
    /// Holds an empty source list until ReloadAsync reads the file.
    /// </summary>
    private ModelSourcesDocument _document = new(0, Array.Empty<ConfiguredModelSource>());
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "openrouter";
    private string _kind = "OpenRouter";
    private string _endpoint = "https://openrouter.ai/api/v1";
    private string _model = "";
    private string _key = "";
    private string _apiKeyEnvironmentVariable = "";
    private bool _requiresKey = true;
    private bool _enabled = true;
    private bool _hasKey, _busy, _saving, _supportsImages, _preserveReasoning;
    private IReadOnlyList<string> _models = Array.Empty<string>();
    private string? _status;
    /// <summary>
    /// Set only after the workspace accepts a reload. It keeps the feedback revision it belongs to
    /// and whether the change was a removal, so later SetupChanged notifications can complete the
    /// status message.
    /// </summary>
    private (long Feedback, bool Removed)? _activationFeedback;
    private volatile bool _disposed;
    /// <summary>
    /// A 0/1 flag used with Interlocked, so at most one SetupChanged callback waits on the renderer
    /// at a time.
    /// </summary>
    private int _activationNotificationQueued;
    /// <summary>
    /// _documentReadRevision orders overlapping file reads. _draftRevision changes only when the
    /// draft switches to another source. _draftFeedbackRevision changes on every input and at the
    /// start of every operation.
    /// </summary>
    private long _documentReadRevision, _draftRevision, _draftFeedbackRevision;
    /// <summary>
    /// _keyInputRevision counts keystrokes in the key field. _keyEvidenceRevision rises when a key
    /// write completes, so an older HasApiKey result cannot undo _hasKey = true.
    /// </summary>
    private long _keyInputRevision, _keyEvidenceRevision;

    private ConfiguredModelSource Draft() => new()
    {
        Id = _id, Name = _name.Trim(), Kind = _kind, Endpoint = _endpoint.Trim().TrimEnd('/'),
        Model = _model.Trim(), Enabled = _enabled, RequiresApiKey = _requiresKey,
        SupportsImages = _supportsImages, PreserveReasoning = _preserveReasoning,
        ApiKeyEnvironmentVariable = string.IsNullOrWhiteSpace(_apiKeyEnvironmentVariable)
            ? null : _apiKeyEnvironmentVariable.Trim()
    };

    protected override async Task OnInitializedAsync()
    {
        App.SetupChanged += ActivationChanged;
        // SelectKind runs before ReloadAsync, so the key status that is read belongs to the
        // Compatible draft.
        if (StartWithCustomEndpoint) SelectKind("Compatible");
        await ReloadAsync();
    }

    private void ActivationChanged()
    {
        // Exchange returns the old flag. If it was already 1, a callback is pending and this
        // notification is merged into it.
        if (_disposed || Interlocked.Exchange(ref _activationNotificationQueued, 1) != 0) return;
        _ = InvokeAsync(() =>
        {
            // The flag is cleared before the update, so a notification that arrives during the
            // update queues another pass.
            Interlocked.Exchange(ref _activationNotificationQueued, 0);
            if (!_disposed && UpdateActivationFeedback()) StateHasChanged();
        });
    }

    private bool UpdateActivationFeedback()
    {
        // Acts only while feedback is pending for the current revision. Any input after a save
        // clears it through BeginFeedback.
        if (_activationFeedback is not var (feedback, removed) || feedback != _draftFeedbackRevision) return false;
        var previous = _status;
        var reload = App.RuntimeSettingsReloadStatus;
        // A failed reload shows the failure. A transient state shows the runtime message and keeps
        // the feedback pending for the next notification. Otherwise the feedback ends with the
        // final message.
        if (reload.Failed) _status = ReloadFailure(removed);
        else if (reload.Transient) _status = App.RuntimeSettingsReloadMessage;
        else
        {
            _activationFeedback = null;
            _status = removed
                ? "Source removed from the active runtime. Its saved key remains in Credentials."
                : "Model source saved. Select it in a session or as the default below.";
        }
        // Reports whether the text changed, so the caller re-renders only when needed.
        return _status != previous;
    }

    private static string ReloadFailure(bool removed) =>
        removed ? "Source removed, but the workspace could not reload."
                : "Source saved, but the workspace could not reload.";

    private void ReportActivation(long feedback, bool accepted, bool removed)
    {
        // Ignored once disposed, or when the user has typed since the operation began.
        if (_disposed || feedback != _draftFeedbackRevision) return;
        // An accepted reload is recorded and immediately checked against the current reload
        // status. A rejected reload shows the failure at once.
        if (accepted) { _activationFeedback = (feedback, removed); UpdateActivationFeedback(); }
        else _status = ReloadFailure(removed);
    }

    private void DraftInputChanged() => BeginFeedback();
    private long BeginFeedback()
    {
        // New input or a new operation clears a finished saved or removed message.
        if (_activationFeedback is not null) { _activationFeedback = null; _status = null; }
        return ++_draftFeedbackRevision;
    }

    private async Task ReloadAsync(string? notice = null)
    {
        var feedback = BeginFeedback();
        // The provider is captured before the await, so the key check matches the draft that
        // existed when the reload began.
        var provider = Draft().Provider;
        _status = notice;
        try
        {
            // False means a newer read has started. That read then owns the outcome, and this one
            // stops quietly.
            if (!await RefreshDocumentAsync()) return;
        }
        catch
        {
            // A malformed file must not be replaced or used by a request path.
            if (feedback == _draftFeedbackRevision)
                _status = "Could not read " + Store.FilePath + ". Fix or remove that file; until then no saved model sources are used, and the file is never overwritten.";
            return;
        }
        // The key is checked only if nothing newer has started during the file read.
        if (feedback == _draftFeedbackRevision) await ReadKeyStatusAsync(provider, feedback);
    }

    private async Task<bool> RefreshDocumentAsync()
    {
        // If read A takes 1 and read B takes 2, and A finishes last, then 1 != 2 and A's document
        // is discarded.
        var revision = ++_documentReadRevision;
        var document = await Task.Run(Store.Read);
        if (revision != _documentReadRevision) return false;
        _document = document;
        return true;
    }

    /// <summary>
    /// Raising _draftRevision stops a key write still running for the previous draft from clearing
    /// the new key field or setting _hasKey.
    /// </summary>
    private void ResetDraftFeedback() { _draftRevision++; _draftFeedbackRevision++; _hasKey = false; _activationFeedback = null; _status = null; }

    private void Edit(ConfiguredModelSource s)
    {
        _id = s.Id; _name = s.Name; _kind = s.Kind; _endpoint = s.Endpoint; _model = s.Model;
        _enabled = s.Enabled; _requiresKey = s.RequiresApiKey; _supportsImages = s.SupportsImages; _preserveReasoning = s.PreserveReasoning;
        // A null value becomes "" for the input field. Draft converts blank back to null.
        _apiKeyEnvironmentVariable = s.ApiKeyEnvironmentVariable ?? "";
        _models = Array.Empty<string>();
        _key = "";
        ResetDraftFeedback();
    }

    private async Task EditAsync(ConfiguredModelSource source)
    {
        Edit(source);
        // Passes the revision that Edit just raised, so the check counts only while this source
        // stays selected.
        await ReadKeyStatusAsync(source.Provider, _draftFeedbackRevision);
    }

    private async Task ReadKeyStatusAsync(string provider, long feedback)
    {
        // Captured before the await, so the check can detect a key write that finished while it
        // ran.
        var evidence = _keyEvidenceRevision;
        try
        {
            var hasKey = await App.ApiKeys.HasApiKeyAsync(provider);
            // Drops the result if the draft changed or a key was saved meanwhile. An older false
            // must not overwrite the true set by WriteKeyAsync.
            if (feedback == _draftFeedbackRevision && evidence == _keyEvidenceRevision) _hasKey = hasKey;
        }
        catch
        {
            if (feedback == _draftFeedbackRevision && evidence == _keyEvidenceRevision)
                _status = "Could not check the saved key. Its value has not been changed.";
        }
    }

    private async Task NewAsync()
    {
        // The fields come from a default-constructed source, and then the name is set.
        Edit(new ConfiguredModelSource());
        _name = "openrouter";
        await ReloadAsync();
    }

    private async Task QwenTokenPlanAsync()
    {
        Edit(new ConfiguredModelSource
        {
            Name = "qwen-token-plan",
            Kind = "Compatible",
            Endpoint = "https://token-plan.maas.qwencloudapi.com/compatible-mode/v1",
            Model = "qwen4-max-preview",
            SupportsImages = true,
            PreserveReasoning = true
        });
        await ReloadAsync("Qwen4-Max is a limited preview. Add your Token Plan key, then save the source.");
    }

    private void KindChanged(ChangeEventArgs e)
    {
        // A null select value falls back to OpenRouter.
        SelectKind(e.Value?.ToString() ?? "OpenRouter");
    }

    private void SelectKind(string kind)
    {
        // A fresh Id means that switching kind and saving adds a new source instead of replacing
        // the one that was being edited, because saving replaces by Id.
        _id = Guid.NewGuid().ToString("N");
        _kind = kind;
        _name = _kind.ToLowerInvariant();
        _model = "";
        _models = Array.Empty<string>();
        _key = "";
        _apiKeyEnvironmentVariable = "";
        _supportsImages = false;
        _preserveReasoning = false;
        _enabled = true;
        ResetDraftFeedback();
        _endpoint = _kind switch
        {
            "OpenRouter" => "https://openrouter.ai/api/v1",
            "Ollama" => "http://127.0.0.1:11434",
            "LMStudio" => "http://127.0.0.1:1234/v1",
            _ => ""
        };
        // Only these two kinds require a key by default. The local Ollama and LMStudio kinds do
        // not.
        _requiresKey = _kind is "OpenRouter" or "Compatible";
    }

    private void KeyInputChanged()
    {
        // Counted before the feedback bump, so a pending WriteKeyAsync sees that the user typed
        // again.
        _keyInputRevision++;
        DraftInputChanged();
    }

    private async Task WriteKeyAsync(string provider, string key)
    {
        var draft = _draftRevision;
        var input = _keyInputRevision;
        await Task.Run(() => App.ApiKeys.SetApiKeyAsync(provider, key));
        // The draft moved to another source, so this result belongs to a draft that is gone.
        if (draft != _draftRevision) return;
        // Never erase newer typing merely because the older save completed.
        if (input == _keyInputRevision && _key == key) _key = "";
        _keyEvidenceRevision++;
        _hasKey = true;
    }

    private async Task SaveKeyAsync()
    {
        // Checks only _saving, so a key save can run while discovery is busy.
        if (_saving) return;
        _saving = true;
        var feedback = BeginFeedback();
        var source = Draft(); var key = _key;
        try
        {
            source.Validate(false);
            // The blank-key error is raised as InvalidOperationException, so its message becomes
            // the status.
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Enter a key to save.");
            await WriteKeyAsync(source.Provider, key);
            if (feedback == _draftFeedbackRevision) _status = "Source key saved in the protected vault.";
        }
        catch (InvalidOperationException ex) { if (feedback == _draftFeedbackRevision) _status = ex.Message; }
        catch { if (feedback == _draftFeedbackRevision) _status = "Could not save the source key."; }
        finally { _saving = false; }
    }

    private async Task DiscoverAsync()
    {
        if (_busy || _saving) return;
        _busy = true;
        var feedback = BeginFeedback();
        _status = "Reading the source's model catalog…";
        var source = Draft();
        try
        {
            // A short-lived service provider only supplies an IHttpClientFactory. It is disposed
            // when the try block ends.
            using var services = new ServiceCollection()
                .AddHttpClient()
                .BuildServiceProvider();
            // Uses the workspace's key provider when a workspace exists and registers one.
            // Otherwise it uses App.ApiKeys.
            var keys = App.Workspace?.Services.GetService<ILlmApiKeyProvider>() ?? App.ApiKeys;
            var models = (await Task.Run(() => new ConfiguredModelCatalog(
                services.GetRequiredService<IHttpClientFactory>(), keys)
                .DiscoverAsync(source))).Models;
            // The result is discarded if the user typed or the current draft differs from the one
            // that was queried.
            if (feedback != _draftFeedbackRevision || Draft() != source) return;
            _models = models;
            _status = $"Found {models.Count} models. Choose one from the Model field or enter its exact ID.";
            // Fills the model automatically only when it is empty and exactly one model was found.
            if (string.IsNullOrWhiteSpace(_model) && models.Count == 1) _model = models[0];
        }
        catch (InvalidOperationException ex) { if (feedback == _draftFeedbackRevision) _status = ex.Message; }
        catch { if (feedback == _draftFeedbackRevision) _status = "Model discovery failed. Check the connection or enter a model ID manually."; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        if (_busy || _saving) return;
        _saving = true;
        var feedback = BeginFeedback();
        try
        {
            var source = Draft();
            source.Validate(true);
            // A source name may not match a coding lane that routes to another provider.
            var codingConflict = App.Workspace?.Lanes.FirstOrDefault(l =>
                l.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase) &&
                l.Provider != source.Provider);
            if (codingConflict is not null)
                throw new InvalidOperationException(
                    "That name belongs to another model route. Choose a different source name.");
            // Replaces by Id: any entry with this Id is removed and the draft is appended, so an
            // edited source moves to the end.
            var updated = _document with
            {
                Sources = _document.Sources.Where(s => s.Id != source.Id).Append(source).ToArray()
            };
            // The key is written before the document. If the key write throws, the document is not
            // saved.
            if (!string.IsNullOrWhiteSpace(_key)) await WriteKeyAsync(source.Provider, _key);
            await Task.Run(() => Store.SaveAsync(updated));
            // Rechecks the key only if this read is the latest and the user has not typed since.
            if (await RefreshDocumentAsync() && feedback == _draftFeedbackRevision)
                await ReadKeyStatusAsync(source.Provider, feedback);
            // OnSaved runs whether or not the reload succeeded. ReportActivation then turns the
            // result into status.
            var ok = await App.ReloadWorkspaceAsync();
            await OnSaved.InvokeAsync();
            ReportActivation(feedback, ok, false);
        }
        catch (InvalidOperationException ex) { if (feedback == _draftFeedbackRevision) _status = ex.Message; }
        catch { if (feedback == _draftFeedbackRevision) _status = "Could not save model sources. Your draft has been preserved."; }
        finally { _saving = false; }
    }

    private async Task RemoveAsync(ConfiguredModelSource source)
    {
        if (_busy || _saving) return;
        _busy = true;
        var feedback = BeginFeedback();
        try
        {
            // Only the document entry is removed. The saved key is not deleted here.
            var updated = _document with { Sources = _document.Sources.Where(s => s.Id != source.Id).ToArray() };
            await Task.Run(() => Store.SaveAsync(updated));
            // The returned flag is ignored, because ReportActivation below still applies its own
            // revision check.
            await RefreshDocumentAsync();
            var ok = await App.ReloadWorkspaceAsync();
            await OnSaved.InvokeAsync();
            ReportActivation(feedback, ok, true);
        }
        catch (InvalidOperationException ex) { if (feedback == _draftFeedbackRevision) _status = ex.Message; }
        catch { if (feedback == _draftFeedbackRevision) _status = "Could not remove the source."; }
        finally { _busy = false; }
    }

    public void Dispose()
    {
        // Set before unsubscribing, so a callback that is already queued sees it and does nothing.
        _disposed = true;
        App.SetupChanged -= ActivationChanged;
    }
}
