/*
 * Drives a desktop settings card that connects a local Ollama server, finds and downloads GGUF
 * models from Hugging Face listings, and then reviews installed models for classification, refusal
 * fallback, enabling and tool-call tests. Every user action goes through RunAsync, which allows
 * one operation at a time, owns that operation's cancellation source and turns exceptions into a
 * single status line. Saved settings live in a ModelSourcesDocument read through
 * ModelSourcesStore, and ReadSavedTestsAsync rereads it together with stored tool-probe results
 * after each write so the rendered rows match what is on disk. Installed rows appear only after an
 * inventory read completes and are tied to the endpoint they came from, so row actions target that
 * endpoint rather than whatever is typed in the address box. Download progress comes from a shared
 * coordinator through an event that can fire on other threads and is marshalled back to the
 * renderer before rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.App.Components.Shared;

/// <summary>Desktop Ollama setup and model discovery; see OpenModelDiscovery.</summary>
public class OllamaSetupPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Raised after each successful save or model activation, after the workspace has reloaded, so
    /// a parent can refresh its own view.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// Shared coordinator whose download can outlive this panel; the panel subscribes to its
    /// Changed event on initialization and unsubscribes in Dispose.
    /// </summary>
    [Inject] private OllamaDownloadCoordinator Downloads { get; set; } = null!;

    /// <summary>
    /// Last document read from the store, starting as an empty placeholder until the first read. It
    /// is replaced as a whole and never changed in place; saves build a modified copy with `with`
    /// and then reread from disk.
    /// </summary>
    private ModelSourcesDocument _document = new(0, []);
    /// <summary>
    /// Draft address bound to the text box. It can differ from _inventoryEndpoint until a check
    /// against the new address succeeds.
    /// </summary>
    private string _endpoint = "http://127.0.0.1:11434";
    private string _query = "";
    /// <summary>
    /// Bound to both the download-size select and the exact model ID input, so choosing a size
    /// overwrites a typed ID and typing replaces the selected size.
    /// </summary>
    private string _model = "";
    /// <summary>
    /// Case-insensitive substring filter on installed rows, matched against both the raw name and
    /// its ModelKey; ReviewDownloadAsync fills it in to focus one model.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// Validated endpoint that the displayed inventory came from, or null before a successful read
    /// and while a read is in progress. Row edits, tests and classifications use this value, not
    /// the draft.
    /// </summary>
    private string? _inventoryEndpoint;
    private IReadOnlyList<OpenModelCandidate> _candidates = [];
    private string? _status;
    /// <summary>
    /// True while RunAsync is executing work; it disables inputs and makes any further RunAsync
    /// call return without doing anything.
    /// </summary>
    private bool _busy;
    private bool _newest;
    /// <summary>
    /// Volatile because it is read from the download event handler, which may run off the render
    /// thread, and after awaits that can finish once the component is gone.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Local time of the last completed inventory read, shown in the summary line.
    /// </summary>
    private DateTimeOffset? _checkedAt;
    private OllamaInventory? _inventory;
    private OllamaDownloadSnapshot? _download;
    /// <summary>
    /// A 0/1 flag that merges bursts of download events into at most one pending render.
    /// </summary>
    private int _downloadRenderQueued;
    /// <summary>
    /// Saved tool-probe results keyed by endpoint, model and digest, reloaded with the document so
    /// verdicts always match the document they came from.
    /// </summary>
    private IReadOnlyDictionary<OllamaToolProbeKey, OllamaToolProbeResult> _tests =
        new Dictionary<OllamaToolProbeKey, OllamaToolProbeResult>();
    private OpenModelDetails? _details;
    /// <summary>
    /// Cancellation source of the RunAsync call in progress, used by the Cancel button and Dispose;
    /// RunAsync clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _operation;
    [Inject] private OpenModelDiscovery Discovery { get; set; } = null!;
    [Inject] private OllamaSetupClient Ollama { get; set; } = null!;
    [Inject] private AppState App { get; set; } = null!;
    /// <summary>
    /// Builds a new store on every access from the current App.Paths, so no store state carries
    /// over between calls.
    /// </summary>
    private ModelSourcesStore Store => new(App.Paths);

    /// <summary>
    /// Subscribing before reading Current means a change that lands between the two lines still
    /// queues a render instead of being lost. Because RunAsync catches failures, the check runs
    /// even if reading preferences failed, and its status replaces the earlier one.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Downloads.Changed += DownloadChanged;
        _download = Downloads.Current;
        await ReadPreferencesAsync(useSavedEndpoint: true);
        await CheckAsync(start: false);
    }

    /// <summary>
    /// Serializes user actions: one runs at a time, and whatever status the work sets replaces the
    /// initial one. A cancellation whose token was not requested is treated as a server timeout
    /// rather than a user cancel. InvalidOperationException messages are shown as written, which is
    /// how guards in this component deliver user-facing text; any other failure gets a generic
    /// message.
    /// </summary>
    private async Task RunAsync(string status, Func<CancellationToken, Task> work)
    {
        // A second click while busy, or any call after disposal, is ignored instead of starting
        // parallel work on shared fields.
        if (_busy || _disposed) return;
        _busy = true;
        _status = status;
        // The finally block clears _operation before this using disposes the source at method
        // exit, so Cancel and Dispose find either the live source or null.
        using var operation = new CancellationTokenSource();
        _operation = operation;
        try { await work(operation.Token); }
        catch (OperationCanceledException) { _status = operation.IsCancellationRequested ? "Operation cancelled." : "The server took too long. Check that Ollama is running and has enough memory, then retry."; }
        catch (HttpRequestException) { _status = "Could not reach the server. Check the address, start or update Ollama, and try again."; }
        catch (InvalidOperationException ex) { _status = ex.Message; }
        catch (Exception) { _status = "The operation could not finish. Existing settings were preserved. Check the connection and reload before retrying."; }
        finally { _busy = false; _operation = null; }
    }

    /// <summary>
    /// Rereads saved state but keeps the address the user typed instead of resetting it to the
    /// saved one.
    /// </summary>
    private Task ReloadAsync() => ReadPreferencesAsync(useSavedEndpoint: false);

    /// <summary>
    /// With useSavedEndpoint, the address is taken from the first saved source whose Kind is
    /// "Ollama", falling back to the local default port when there is none.
    /// </summary>
    private Task ReadPreferencesAsync(bool useSavedEndpoint) => RunAsync("Reading preferences…", async ct =>
    {
        await ReadSavedTestsAsync(ct);
        if (useSavedEndpoint)
            _endpoint = _document.Sources.FirstOrDefault(s => s.Kind == "Ollama")?.Endpoint
                        ?? "http://127.0.0.1:11434";
        _status = "Preferences loaded.";
    });

    /// <summary>
    /// With start set, OllamaDesktopSetup launches the server before the inventory is read;
    /// otherwise only the inventory is queried.
    /// </summary>
    private Task CheckAsync(bool start) => RunAsync(start ? "Starting Ollama…" : "Checking Ollama…", async ct =>
    {
        // Uses the validated form of the draft so _inventoryEndpoint holds the same form that
        // DraftMatchesInventory compares against later.
        var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
        await ReadInventoryAsync(endpoint, start, ct);
        // Reached only when the inventory read finished; any failure leaves the status set by
        // RunAsync's handlers.
        _status = "Ollama answered. Download a model, or test one already installed.";
    });

    /// <summary>Applies only after a complete read.</summary>
    private async Task ReadInventoryAsync(string endpoint, bool start, CancellationToken ct)
    {
        // Discard the previous endpoint's rows before I/O. A failed
        // check must never let stale rows be mistaken for the new endpoint's.
        _inventory = null;
        _inventoryEndpoint = null;
        // Runs the network call on the thread pool so the renderer thread is not blocked; both
        // branches produce an inventory for the given endpoint.
        var inventory = await Task.Run(() => start ? OllamaDesktopSetup.StartAsync(Ollama, endpoint, ct) : Ollama.InventoryAsync(endpoint, ct), ct);
        // Rereads the saved document before publishing rows, so held, pending and tested flags are
        // computed against current saved state.
        await ReadSavedTestsAsync(ct);
        // All three fields are assigned together after every await has finished, so a failure at
        // any point leaves the inventory and its endpoint null.
        _inventory = inventory; _inventoryEndpoint = endpoint; _checkedAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// The query and sort order are copied before Task.Run, so edits made to the bound inputs
    /// during the search do not change the request in flight.
    /// </summary>
    private Task SearchAsync() => RunAsync("Searching current Hugging Face listings…", async ct =>
    {
        var query = _query; var newest = _newest; _candidates = await Task.Run(() => Discovery.SearchAsync(query, newest, ct), ct);
        // The count shown is the number of candidates returned, which may be zero; the list
        // section renders only when it is above zero.
        _status = $"Found {_candidates.Count} candidates. Publisher labels are shown separately from test results.";
    });

    /// <summary>
    /// `preferred` lets the example buttons preselect their exact tag. If that tag is not among the
    /// published downloads, the first download is selected instead, and an empty ID is used when
    /// there are none.
    /// </summary>
    private Task InspectAsync(string repository, string? preferred = null) => RunAsync(
        "Checking published download files and sizes…", async ct =>
    {
        _details = await Task.Run(() => Discovery.InspectAsync(repository, ct), ct);
        _model = _details.Downloads.FirstOrDefault(d => d.Model == preferred)?.Model
                 ?? _details.Downloads.FirstOrDefault()?.Model
                 ?? "";
        // An empty download list means no supported quantization was found, and the size select
        // then renders with no options.
        _status = _details.Downloads.Count == 0 ? "No supported GGUF quantization files found. Review the model card." : "Choose a download size, then Download model.";
    });

    /// <summary>
    /// The address is validated and the model input normalized, so a pasted pull or run command
    /// becomes a model ID, before anything is handed to the coordinator.
    /// </summary>
    private Task StartDownloadAsync() => RunAsync("Preparing download…", async ct =>
    {
        var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
        var model = OllamaSetupClient.NormalizeModel(_model);
        // Refresh the saved document before handing it to the coordinator.
        await ReadSavedTestsAsync(ct);
        // If the user cancelled while the document was being reread, stop here so no download
        // starts.
        ct.ThrowIfCancellationRequested();
        // A null status on success hides the status line; the download card shows the
        // coordinator's own message instead.
        _status = Downloads.TryStart(_document, endpoint, model)
            ? null
            : "A download is running or the app is closing.";
        // Takes the snapshot right away so the card appears without waiting for the first Changed
        // event.
        _download = Downloads.Current;
    });

    /// <summary>Download progress can arrive from background services outside the renderer's sync context.</summary>
    private void DownloadChanged()
    {
        // The flag is set only when it was 0. For example, ten progress events arriving before the
        // renderer runs produce one InvokeAsync, and that render reads Current, so the newest
        // snapshot is shown.
        if (_disposed || Interlocked.CompareExchange(ref _downloadRenderQueued, 1, 0) != 0)
            return;

        // Fire-and-forget; RenderDownloadAsync handles its own disposal-related exceptions.
        _ = RenderDownloadAsync();
    }

    private async Task RenderDownloadAsync()
    {
        // Once the component or renderer is gone, InvokeAsync can throw ObjectDisposedException,
        // or InvalidOperationException after disposal; both are ignored because nothing is left to
        // update.
        try
        {
            await InvokeAsync(() =>
            {
                // The flag is cleared before Current is read, so an event that arrives after this
                // point queues another render instead of being dropped.
                Interlocked.Exchange(ref _downloadRenderQueued, 0);
                if (_disposed) return;
                _download = Downloads.Current;
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) when (_disposed) { }
    }

    /// <summary>
    /// Rereads the inventory at the download's own endpoint rather than the draft, and sets the
    /// filter to the model's key so the list narrows to that model. The installed row is matched by
    /// ModelKey equality.
    /// </summary>
    private Task ReviewDownloadAsync(OllamaDownloadSnapshot download) => RunAsync(
        "Reviewing installed models…", async ct =>
    {
        _filter = ManagedOllamaArtifact.ModelKey(download.Model);
        await ReadInventoryAsync(download.Endpoint, start: false, ct);
        var model = _inventory?.Models.FirstOrDefault(model => ManagedOllamaArtifact.ModelKey(model.Name) == _filter);
        // This check applies only when the artifact recorded an installed digest and a row exists.
        // If the row no longer matches that artifact, the rows are hidden so a different version
        // cannot pass as the downloaded one until the connection is checked again.
        if (model is not null && download.Artifact?.InstalledDigest is not null
            && !download.Artifact.MatchesInstalled(download.Endpoint, model))
        {
            // A visible row that changed since the download must not satisfy
            // the download's lineage.
            _inventory = null;
            _status = "The installed version changed after this download. Check the connection to review the current version.";
        }
        else
            _status = model is null
                ? "This model is missing from the installed list for the download address."
                : "Installed models checked. Review this model below.";
    });

    /// <summary>
    /// Returns false when no inventory has been read or the draft address fails validation. It
    /// decides whether the Connect button appears, so connecting always uses the same server whose
    /// rows are on screen, comparing normalized endpoint keys.
    /// </summary>
    private bool DraftMatchesInventory()
    {
        if (_inventoryEndpoint is null) return false;
        try { return LocalModelBehaviors.EndpointKey(_inventoryEndpoint) == LocalModelBehaviors.EndpointKey(OllamaSetupClient.ValidateEndpoint(_endpoint)); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// `baseline` is the document captured when the row was rendered; the store activation receives
    /// it together with the Ollama client. Afterward the workspace reloads, saved state is reread
    /// and the parent is notified, and the status reports one of three outcomes.
    /// </summary>
    private Task ActivateAsync(ModelSourcesDocument baseline, ManagedOllamaArtifact artifact) => RunAsync(
        "Checking and enabling this exact model…", async ct =>
    {
        await Task.Run(() => Store.ActivateAsync(baseline, artifact, Ollama, ct), ct);
        var reloaded = await App.ReloadWorkspaceAsync();
        // The workspace reload can finish after the panel closed; skip further reads and callbacks
        // in that case.
        if (_disposed) return;
        await ReadSavedTestsAsync(ct);
        await OnSaved.InvokeAsync();
        _status = !reloaded
            ? "Model enabled, but the workspace could not reload. Reopen the repository to apply it."
            : App.RuntimeSettingsReloadPending
                ? App.RuntimeSettingsReloadMessage
                : "Model enabled for this Ollama address. Existing handoff settings apply.";
    });

    /// <summary>
    /// True when the coordinator's latest artifact matches this endpoint and model but the saved
    /// document has no artifact with the same operation ID in either the same state or Activated.
    /// For example, a Completed snapshot against a saved Pending record returns true, while a saved
    /// Activated record returns false. Such rows lock their settings until reviewed.
    /// </summary>
    private bool DownloadStateNeedsReview(ModelSourcesDocument document, string endpoint, string model)
    {
        var downloaded = _download?.Artifact;
        return downloaded is not null
               && downloaded.Matches(endpoint, model)
               && !document.ManagedArtifacts.Any(saved => saved.OperationId == downloaded.OperationId
                   && (saved.State == downloaded.State || saved.State == ManagedOllamaState.Activated));
    }

    /// <summary>Selecting an inference source alone is not a tool-use claim.</summary>
    private Task ConnectAsync() => RunAsync("Connecting Ollama to Lanverel Code…", async ct =>
    {
        // Status is set only if ConnectCoreAsync returns; its guard messages reach the user
        // through RunAsync's InvalidOperationException handler.
        await ConnectCoreAsync(ct);
        _status = "Ollama connected. Installed tool-capable models are available in the session picker and hand-offs.";
    });

    /// <summary>
    /// Refuses while a turn is running, then reads a fresh inventory at the validated draft address
    /// and keeps only models that advertise tools, run on device and are allowed by the
    /// managed-artifact records. The saved Ollama source keeps its model if that model is still
    /// eligible; otherwise the first eligible model is used.
    /// </summary>
    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        if (App.AnyTurnRunning)
            throw new InvalidOperationException("The download can stay installed. Finish the running request, then Connect to Lanverel Code.");
        var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
        var inventory = await Task.Run(() => Ollama.InventoryAsync(endpoint, ct), ct);
        var installed = inventory.Models
            .Where(m => m.SupportsTools && m.IsOnDevice && ManagedOllamaArtifact.Allows(_document.ManagedArtifacts, endpoint, m))
            .ToArray();
        // With no eligible models, connecting fails with a message and nothing is saved.
        var selectedModel = installed.FirstOrDefault()?.Name
            ?? throw new InvalidOperationException("No enabled installed model advertises tool support. Review downloaded models or check the server first.");
        var previous = _document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
        // `with` copies the previous source, keeping any fields not reassigned here; a new source
        // named "ollama" is created only when none was saved.
        var source = (previous ?? new ConfiguredModelSource
        {
            Name = "ollama",
            Kind = "Ollama",
            RequiresApiKey = false
        }) with
        {
            Endpoint = endpoint,
            Model = previous is not null && installed.Any(m => m.Name == previous.Model) ? previous.Model : selectedModel,
            Enabled = true
        };
        // All saved sources of kind "Ollama" are replaced by this single source, which is appended
        // after the other sources; for example, two saved Ollama entries become one.
        await SaveAsync(_document with
        {
            Sources = [.. _document.Sources.Where(s => s.Kind != "Ollama"), source]
        }, ct);
        // The fresh inventory becomes the displayed rows only after the save and workspace reload
        // have succeeded.
        _inventory = inventory;
        _inventoryEndpoint = endpoint;
    }

    /// <summary>
    /// The checkbox value arrives boxed, and anything other than a boxed true is saved as false.
    /// </summary>
    private Task TogglePreferenceAsync(ChangeEventArgs e) => RunAsync("Saving fallback preference…", async ct =>
    {
        await SaveAsync(_document with { PreferLocalModelsOnDecline = e.Value is true }, ct);
        _status = "Fallback preference saved.";
    });
    /// <summary>
    /// A value that does not parse as LocalModelBehavior saves the enum's default; the model's
    /// current fallback choice is kept.
    /// </summary>
    private Task ChangeClassificationAsync(OllamaInstalledModel model, ChangeEventArgs e) =>
        SaveModelAsync(model, Enum.TryParse<LocalModelBehavior>(e.Value?.ToString(), out var value) ? value : default, UseOnDecline(model));
    /// <summary>
    /// Changes only the fallback flag and keeps the model's current classification.
    /// </summary>
    private Task ChangeFallbackAsync(OllamaInstalledModel model, ChangeEventArgs e) =>
        SaveModelAsync(model, Classification(model).Behavior, e.Value is true);

    /// <summary>
    /// Needs a prior inventory read, rereads the inventory at that endpoint and requires the same
    /// name and digest to still be installed before writing.
    /// </summary>
    private Task SaveModelAsync(OllamaInstalledModel model, LocalModelBehavior kind, bool use) => RunAsync(
        "Saving this model's classification…",
        async ct =>
    {
        if (_inventoryEndpoint is null)
            throw new InvalidOperationException("Check the connection first.");
        var endpoint = _inventoryEndpoint;
        var inventory = await Task.Run(() => Ollama.InventoryAsync(endpoint, ct), ct);
        // Availability is time-sensitive. Do not reattach a preference after the
        // model was removed or replaced between a refresh and this write.
        if (!inventory.Models.Any(m => m.Name == model.Name && m.Digest == model.Digest))
            throw new InvalidOperationException("This model changed or was removed. Check the connection again before saving.");
        // Endpoints are compared by EndpointKey, so two spellings of the same server replace each
        // other's entry. Entries for the same name with a different digest are kept but no longer
        // match the installed version, which is why the status says a replacement is classified
        // again.
        var preference = new LocalModelPreference(endpoint, model.Name, model.Digest, kind, use);
        // Preserve every other reviewed model rather than replacing the whole
        // fingerprint list with only the selected classification.
        await SaveAsync(_document with
        {
            LocalModels = [.. _document.LocalModels.Where(p =>
                    !(LocalModelBehaviors.EndpointKey(p.Endpoint) == LocalModelBehaviors.EndpointKey(endpoint)
                      && p.Model == model.Name && p.Digest == model.Digest)), preference]
        }, ct);
        _status = "Saved for this installed version. A replacement model will be classified again.";
    });

    /// <summary>
    /// Writes the draft, rereads it, reloads the workspace and notifies the parent, in that order.
    /// Because the reread comes before the reload, _document reflects disk even when the reload
    /// fails and the method throws.
    /// </summary>
    private async Task SaveAsync(ModelSourcesDocument draft, CancellationToken ct)
    {
        // The store write runs on the thread pool with the operation's token, keeping file I/O off
        // the renderer.
        await Task.Run(() => Store.SaveAsync(draft, ct), ct);
        await ReadSavedTestsAsync(ct);
        if (!await App.ReloadWorkspaceAsync())
            throw new InvalidOperationException("Saved, but the workspace could not reload. Reopen the repository to apply it.");
        await OnSaved.InvokeAsync();
        // Callers that set their own status after this returns replace the pending-reload message.
        if (App.RuntimeSettingsReloadPending)
            _status = App.RuntimeSettingsReloadMessage;
    }

    /// <summary>
    /// Runs a real tool call against the exact endpoint, model and digest captured in the row, and
    /// stores the evidence through the store using the render-time document as its baseline.
    /// </summary>
    private Task TestAsync(ModelSourcesDocument baseline, OllamaArtifactBinding target) => RunAsync("Testing a real tool call. Loading a large model can take a few minutes…", async ct =>
    {
        OllamaToolProbeEvidence evidence;
        try
        {
            evidence = await Task.Run(() => Store.TestArtifactAndSaveAsync(
                baseline, target.Endpoint, target.Model, target.Digest, Ollama, ct), ct);
        }
        catch (Exception ex)
        {
            // When the baseline's Generation equals Guid.Empty, saved state is reread before
            // handling the failure; read and parse errors from that reread are ignored so the
            // original exception is the one handled.
            if (!_disposed && baseline.Generation == Guid.Empty)
            {
                // CancellationToken.None is used because the operation token may already be
                // cancelled, which would block the refresh.
                try { await ReadSavedTestsAsync(CancellationToken.None); }
                catch (Exception refreshError) when (refreshError is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
            }
            // Only unverifiable probe responses (invalid data or JSON) become a status here; every
            // other failure goes back to RunAsync's handlers.
            if (ex is not (InvalidDataException or System.Text.Json.JsonException))
                throw;
            _status = "Ollama's tool test response could not be verified. Check the connection and try again.";
            return;
        }
        if (_disposed) return;
        // Rereads saved state so the row shows the verdict just stored, using an uncancellable
        // token so a late cancel cannot hide a result that was already saved.
        await ReadSavedTestsAsync(CancellationToken.None);
        _status = evidence.Result.AsModelTest().Message;
    });

    private async Task ReadSavedTestsAsync(CancellationToken ct)
    {
        // One store instance serves both reads, so the evidence is matched against the document
        // read in this same call. ToDictionary throws if two evidence items share a key.
        var loaded = await Task.Run(() =>
        {
            var store = Store;
            var document = store.Read();
            return (document, store.ReadToolProbeEvidence(document).ToDictionary(item => item.Key, item => item.Result));
        }, ct);
        // The pair is assigned only while the component is alive, and always together so the tests
        // never belong to a different document.
        if (_disposed) return;
        (_document, _tests) = loaded;
    }

    /// <summary>
    /// Returns null when Create rejects the binding; a null key disables the Test button and shows
    /// the row as untested.
    /// </summary>
    private static OllamaToolProbeKey? ProbeKey(OllamaArtifactBinding target)
    {
        try { return OllamaToolProbeKey.Create(target.Endpoint, target.Model, target.Digest); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>Uses the active workspace endpoint; scanning and saved rows use the same scoped identity.</summary>
    private LocalModelClassification Classification(OllamaInstalledModel model) => LocalModelBehaviors.Classify(_inventoryEndpoint ?? _endpoint, model, _document.LocalModels);
    /// <summary>
    /// A saved preference's UseOnDecline wins; without one, the default follows whether the
    /// classification marks reduced refusal.
    /// </summary>
    private bool UseOnDecline(OllamaInstalledModel model) => LocalModelBehaviors.Preference(_inventoryEndpoint ?? _endpoint, model, _document.LocalModels)?.UseOnDecline ?? Classification(model).ReducedRefusal;

    /// <summary>
    /// Drops the first six characters, the length of "hf.co/", and then any tag after a colon; for
    /// example "hf.co/org/name:Q4_K_M" gives "org/name".
    /// </summary>
    private static string Repository(string model) =>
        model["hf.co/".Length..].Split(':')[0];

    /// <summary>
    /// Uses decimal gigabytes: 4,700,000,000 bytes shows as "4.7 GB", and zero or negative sizes
    /// show as not reported.
    /// </summary>
    private static string Size(long bytes)
    {
        if (bytes <= 0) return "Size not reported";
        return $"{bytes / 1_000_000_000.0:F1} GB";
    }

    private Task GetOllamaAsync() => OpenUrlAsync("https://ollama.com/download");

    /// <summary>
    /// Any failure to launch the browser leaves the address in the status line so the user can open
    /// it by hand.
    /// </summary>
    private async Task OpenUrlAsync(string url)
    {
        try { await DesktopPlatform.OpenUriAsync(new Uri(url)); }
        catch { _status = $"Could not open the browser. Visit {url}"; }
    }

    /// <summary>
    /// Cancels only the current RunAsync operation; a running download is cancelled separately
    /// through the coordinator.
    /// </summary>
    private void Cancel() => _operation?.Cancel();

    /// <summary>
    /// Sets the flag first so in-flight callbacks and awaits stop touching state, then unsubscribes
    /// and cancels any running operation. A download in progress continues in the coordinator.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Downloads.Changed -= DownloadChanged;
        _operation?.Cancel();
    }

    /// <summary>
    /// Hand-built render tree: each sequence number belongs to one source position and must stay
    /// unique and unchanged for diffing. Loops reuse the same numbers and rely on SetKey where rows
    /// are keyed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card ollama-setup");
        builder.AddAttribute(2, "aria-labelledby", "ollama-title");
        builder.AddMarkupContent(3, "<h2 id=\"ollama-title\" class=\"sc-card__title\">Ollama · local models and refusal fallbacks</h2>\n    ");
        builder.AddMarkupContent(4, "<p class=\"sc-card__copy\">Run open models with Ollama. When another model declines a request, Lanverel Code can continue with an enabled abliterated or uncensored model.</p>\n    ");
        builder.AddMarkupContent(5, "<p class=\"sc-muted\">Abliteration is a model modification intended to reduce refusals. “Uncensored” is a publisher's description and may use a different method. Neither label proves that answers are unbiased, accurate, or good at coding.</p>");
        // The status paragraph is a polite live region, so assistive technology announces changes
        // to it.
        if (_status is not null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "sc-muted");
            builder.AddAttribute(8, "role", "status");
            builder.AddAttribute(9, "aria-live", "polite");
            builder.AddContent(10, _status);
            builder.CloseElement();
        }
        // The Cancel button exists only while an operation is running, and it cancels through
        // _operation.
        if (_busy)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "sc-btn");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(14, "Cancel current operation");
            builder.CloseElement();
        }

        builder.AddMarkupContent(15, "<h3>1. Connect Ollama</h3>\n    ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sc-row");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sc-field");
        builder.AddMarkupContent(20, "<label class=\"sc-field__label\" for=\"ollama-address\">Ollama address</label>");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "id", "ollama-address");
        builder.AddAttribute(23, "class", "sc-input sc-input--mono");
        // Address edits are locked while busy so the endpoint cannot change under a running
        // operation.
        builder.AddAttribute(24, "disabled", _busy);
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_endpoint));
        // The binder updates the draft on change (commit), not on every keystroke.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => _endpoint = value, _endpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "sc-btn");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GetOllamaAsync));
        builder.AddContent(31, "Get Ollama");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n        ");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "sc-btn");
        // Both buttons go through CheckAsync; only the start flag differs.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckAsync(start: true)));
        builder.AddContent(36, "Start Ollama");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "sc-btn");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckAsync(start: false)));
        builder.AddContent(41, "Check connection");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n    ");
        builder.AddMarkupContent(43, "<p class=\"sc-muted\">Install from the official download page, complete its setup, then Start Ollama. On Mac, move Ollama to Applications. Models need disk space and additional memory while running; smaller downloads usually fit more computers.</p>");

        // The summary appears only after a completed inventory read and shows the endpoint that
        // was read, not the draft.
        if (_inventory is not null)
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "sc-muted");
            builder.AddAttribute(46, "aria-label", "Ollama inventory address");
            builder.AddContent(47, "Inventory at ");
            builder.OpenElement(48, "code");
            builder.AddContent(49, _inventoryEndpoint);
            builder.CloseElement();
            builder.AddMarkupContent(50, " · Ollama ");
            builder.AddContent(51, _inventory.Version);
            builder.AddMarkupContent(52, " · ");
            builder.AddContent(53, _inventory.Models.Count);
            builder.AddMarkupContent(54, " installed models · ");
            builder.AddContent(55, _checkedAt?.ToLocalTime().ToString("g"));
            builder.CloseElement();
            // The Connect button is hidden whenever the typed address no longer matches the
            // inventory's endpoint.
            if (DraftMatchesInventory())
            {
                var saved = _document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
                // The disabled-source note appears only when a saved Ollama source exists and is
                // turned off.
                if (saved is not null && !saved.Enabled)
                    builder.AddMarkupContent(56, "<p class=\"sc-muted\">The saved Ollama source is disabled. Choose Connect to Lanverel Code to enable it.</p>");
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "sc-btn");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectAsync));
                builder.AddContent(60, "Connect to Lanverel Code");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(61, "<h3>2. Find and download models</h3>\n    ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "sc-row");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "sc-field");
        builder.AddMarkupContent(66, "<label class=\"sc-field__label\" for=\"ollama-search\">Search Hugging Face</label>");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "id", "ollama-search");
        builder.AddAttribute(69, "class", "sc-input");
        builder.AddAttribute(70, "placeholder", "abliterated, uncensored, or a model family");
        builder.AddAttribute(71, "disabled", _busy);
        builder.AddAttribute(72, "value", BindConverter.FormatValue(_query));
        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n        ");
        builder.OpenElement(75, "select");
        builder.AddAttribute(76, "class", "sc-select");
        builder.AddAttribute(77, "aria-label", "Discovery sort");
        builder.AddAttribute(78, "disabled", _busy);
        // The select's "false" and "true" option values convert back to the bool _newest through
        // the binder.
        builder.AddAttribute(79, "value", BindConverter.FormatValue(_newest));
        builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, value => _newest = value, _newest));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(81, "option");
        builder.AddAttribute(82, "value", "false");
        builder.AddContent(83, "Most downloaded");
        builder.CloseElement();
        builder.OpenElement(84, "option");
        builder.AddAttribute(85, "value", "true");
        builder.AddContent(86, "Recently updated");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n        ");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "class", "sc-btn");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAsync));
        builder.AddContent(91, "Discover new models");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n    ");
        builder.AddMarkupContent(93, "<p class=\"sc-muted\">Live publisher listings, sorted by downloads or update date. These are candidates to try, not quality rankings. Review the model card and license, choose a size that fits, then test it here. Your model response history helps with later hand-offs.</p>\n    ");

        builder.OpenElement(94, "details");
        builder.AddMarkupContent(95, "<summary>Two starting points</summary>");
        // Each example inspects its derived repository and preselects its own exact tag when that
        // tag is published.
        foreach (var example in OpenModelDiscovery.Examples)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "ollama-model");
            builder.OpenElement(98, "code");
            builder.AddContent(99, example.Model);
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n                ");
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(103, "aria-label", "Check files and size for " + example.Model);
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InspectAsync(Repository(example.Model), example.Model)));
            builder.AddContent(105, "Check files and size");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_candidates.Count > 0)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "ollama-list");
            builder.AddAttribute(108, "aria-label", "Discovered open models");
            foreach (var candidate in _candidates)
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "ollama-model");
                // Keyed by repository so diffing keeps each candidate row stable when results
                // change.
                builder.SetKey(candidate.Repository);
                builder.OpenElement(111, "strong");
                builder.AddContent(112, candidate.Repository);
                builder.CloseElement();
                builder.AddMarkupContent(113, "\n                    ");
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "sc-muted");
                builder.AddContent(116, candidate.Classification.Behavior);
                builder.AddMarkupContent(117, " · ");
                builder.AddContent(118, candidate.Downloads.ToString("N0"));
                builder.AddMarkupContent(119, " downloads · updated ");
                builder.AddContent(120, candidate.UpdatedAt?.ToString("yyyy-MM-dd"));
                builder.AddMarkupContent(121, " · ");
                builder.AddContent(122, candidate.License ?? "license not listed");
                builder.AddContent(123, " ");
                builder.AddContent(124, candidate.Gated ? "· access approval required" : "");
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n                    ");
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "sc-row");
                builder.OpenElement(128, "button");
                builder.AddAttribute(129, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(130, "aria-label", "Choose download for " + candidate.Repository);
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InspectAsync(candidate.Repository)));
                builder.AddContent(132, "Choose download");
                builder.CloseElement();
                builder.OpenElement(133, "button");
                builder.AddAttribute(134, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(135, "aria-label", "Model card for " + candidate.Repository);
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUrlAsync(candidate.Url)));
                builder.AddContent(137, "Model card");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The size picker appears after a successful inspect; selecting an option writes the same
        // _model used by the text input below.
        if (_details is not null)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "ollama-model");
            builder.OpenElement(140, "strong");
            builder.AddContent(141, _details.Candidate.Repository);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n            ");
            builder.OpenElement(143, "select");
            builder.AddAttribute(144, "class", "sc-select");
            builder.AddAttribute(145, "aria-label", "Model download size");
            builder.AddAttribute(146, "disabled", _busy);
            builder.AddAttribute(147, "value", BindConverter.FormatValue(_model));
            builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, value => _model = value, _model));
            builder.SetUpdatesAttributeName("value");
            foreach (var option in _details.Downloads)
            {
                builder.OpenElement(149, "option");
                builder.AddAttribute(150, "value", option.Model);
                builder.AddContent(151, option.Quantization);
                builder.AddMarkupContent(152, " · ");
                builder.AddContent(153, Size(option.SizeBytes));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n            ");
            builder.AddMarkupContent(155, "<p class=\"sc-muted\">Download size is disk storage, not total working memory. Leave room for context and other apps.</p>");
            builder.CloseElement();
        }

        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "sc-row");
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "sc-field");
        builder.AddMarkupContent(160, "<label class=\"sc-field__label\" for=\"ollama-model\">Exact model ID or ollama pull/run command</label>");
        builder.OpenElement(161, "input");
        builder.AddAttribute(162, "id", "ollama-model");
        builder.AddAttribute(163, "class", "sc-input sc-input--mono");
        builder.AddAttribute(164, "disabled", _busy);
        builder.AddAttribute(165, "value", BindConverter.FormatValue(_model));
        builder.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, value => _model = value, _model));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n        ");
        builder.OpenElement(168, "button");
        builder.AddAttribute(169, "type", "button");
        builder.AddAttribute(170, "class", "sc-btn sc-btn--primary");
        // Also disabled while the coordinator reports a running download, matching the
        // single-download rule in TryStart.
        builder.AddAttribute(171, "disabled", _busy || (_download?.IsRunning ?? false));
        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartDownloadAsync));
        builder.AddContent(173, "Download model");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n    ");
        builder.OpenElement(175, "p");
        builder.AddAttribute(176, "class", "sc-muted");
        builder.AddContent(177, "Download storage is on the Ollama server at ");
        // Shows the draft address, which is where StartDownloadAsync would send the next download.
        builder.AddContent(178, _endpoint);
        builder.AddContent(179, ". You can leave Settings and keep chatting while the download runs.");
        builder.CloseElement();

        // A local copy, so the button lambdas below capture this snapshot, and Cancel targets this
        // download's Id even if _download is replaced later.
        var download = _download;
        if (download is not null)
        {
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "ollama-model");
            builder.AddAttribute(182, "aria-label", "Model download");
            builder.OpenElement(183, "strong");
            builder.AddContent(184, download.Model);
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n            ");
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "sc-muted");
            builder.AddContent(188, download.Endpoint);
            builder.CloseElement();
            builder.AddMarkupContent(189, "\n            ");
            builder.OpenElement(190, "p");
            builder.AddAttribute(191, "class", "sc-muted");
            builder.AddAttribute(192, "role", "status");
            builder.AddContent(193, download.Message);
            builder.CloseElement();
            if (download.IsRunning)
            {
                // A determinate bar is drawn only when a percent is reported; otherwise an
                // indeterminate progress element is shown.
                if (download.Progress is { Percent: { } percent } progress)
                {
                    builder.OpenElement(194, "progress");
                    builder.AddAttribute(195, "max", "100");
                    builder.AddAttribute(196, "value", percent);
                    builder.AddAttribute(197, "aria-label", "Current model layer download progress");
                    builder.CloseElement();
                    builder.AddMarkupContent(198, "\n                    ");
                    builder.OpenElement(199, "span");
                    builder.AddAttribute(200, "class", "sc-muted");
                    builder.AddMarkupContent(201, "Current layer · ");
                    builder.AddContent(202, percent.ToString("F0"));
                    builder.AddMarkupContent(203, "% · ");
                    // Missing byte counts become 0 and display as "Size not reported".
                    builder.AddContent(204, Size(progress.Completed.GetValueOrDefault()));
                    builder.AddContent(205, " / ");
                    builder.AddContent(206, Size(progress.Total.GetValueOrDefault()));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(207, "<progress aria-label=\"Model download progress\"></progress>");
                }
                builder.OpenElement(208, "button");
                builder.AddAttribute(209, "type", "button");
                builder.AddAttribute(210, "class", "sc-btn sc-btn--sm");
                // Cancelling is disabled once the download reaches the Finalizing phase.
                builder.AddAttribute(211, "disabled", download.Phase == OllamaDownloadPhase.Finalizing);
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Downloads.Cancel(download.Id)));
                builder.AddContent(213, "Cancel download");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "type", "button");
                builder.AddAttribute(216, "class", "sc-btn sc-btn--sm");
                builder.AddAttribute(217, "disabled", _busy);
                // After the download ends, review rereads the inventory at the download's endpoint
                // and filters to that model.
                builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewDownloadAsync(download)));
                builder.AddContent(219, "Review installed model");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Lists at most five saved Pending artifacts, leaving out the one that matches the
        // download now running, since that one is shown in the live card above.
        var unconfirmed = _document.ManagedArtifacts
            .Where(artifact => artifact.State == ManagedOllamaState.Pending
                && (_download is not { IsRunning: true } running || !artifact.Matches(running.Endpoint, running.Model)))
            .Take(5);
        foreach (var artifact in unconfirmed)
        {
            builder.OpenElement(220, "p");
            builder.AddAttribute(221, "class", "sc-muted");
            builder.SetKey(artifact.OperationId);
            builder.AddContent(222, artifact.Model);
            builder.AddMarkupContent(223, " · ");
            builder.AddContent(224, artifact.Endpoint);
            builder.AddMarkupContent(225, " · Download unconfirmed. Download this model again to resume and verify it.");
            builder.CloseElement();
        }

        builder.AddMarkupContent(226, "<h3>3. Review installed models and fallbacks</h3>\n    ");
        builder.OpenElement(227, "label");
        builder.AddAttribute(228, "class", "sc-toggle");
        builder.OpenElement(229, "input");
        builder.AddAttribute(230, "type", "checkbox");
        builder.AddAttribute(231, "checked", _document.PreferLocalModelsOnDecline);
        // Saving the toggle rewrites the whole document through SaveAsync, and the checkbox then
        // reflects the reread value.
        builder.AddAttribute(232, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TogglePreferenceAsync));
        builder.AddAttribute(233, "disabled", _busy);
        builder.CloseElement();
        builder.AddMarkupContent(234, "<span class=\"sc-toggle__track\" aria-hidden=\"true\"></span>");
        builder.AddMarkupContent(235, "<span>Prefer installed abliterated and uncensored models after a refusal</span>");
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n    ");
        builder.AddMarkupContent(237, "<p class=\"sc-muted\">Your model choice starts the request. Handoff and the lane limit control retries. Installed models need advertised tool support to join local fallback. A model test checks whether it can request a tool call.</p>");

        // The review list renders only while an inventory is shown; ReviewDownloadAsync can hide
        // it by clearing the inventory.
        if (_inventory is not null)
        {
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "sc-field");
            builder.AddMarkupContent(240, "<label class=\"sc-field__label\" for=\"ollama-installed-filter\">Filter installed models</label>");
            builder.OpenElement(241, "input");
            builder.AddAttribute(242, "id", "ollama-installed-filter");
            builder.AddAttribute(243, "class", "sc-input");
            builder.AddAttribute(244, "value", BindConverter.FormatValue(_filter));
            // The filter updates on every keystroke and is local to this view; an empty filter
            // matches every model.
            builder.AddAttribute(245, "oninput", EventCallback.Factory.CreateBinder(this, value => _filter = value, _filter));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(246, "\n        ");
            builder.OpenElement(247, "div");
            builder.AddAttribute(248, "class", "ollama-list");
            builder.AddAttribute(249, "aria-label", "Installed Ollama models");
            // Handlers capture these render-time values, so tests and activation use the document
            // and endpoint that were on screen when the row was drawn.
            var document = _document;
            var inventoryEndpoint = _inventoryEndpoint;
            // Reduced-refusal models sort first, then by name.
            var models = _inventory.Models
                .Where(m => m.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                            || ManagedOllamaArtifact.ModelKey(m.Name).Contains(_filter, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => Classification(m).ReducedRefusal)
                .ThenBy(m => m.Name);
            foreach (var model in models)
            {
                var classification = Classification(model);
                // A model is held when the managed-artifact records do not allow this endpoint and
                // installed version.
                var held = !ManagedOllamaArtifact.Allows(document.ManagedArtifacts, inventoryEndpoint, model);
                var needsReview = DownloadStateNeedsReview(document, inventoryEndpoint!, model.Name);
                var testTarget = new OllamaArtifactBinding(inventoryEndpoint, model.Name, model.Digest);
                var probeKey = ProbeKey(testTarget);
                // A pending download for the same endpoint and model disables testing until the
                // download settles.
                var downloadPending = document.ManagedArtifacts.Any(artifact =>
                    artifact.State == ManagedOllamaState.Pending && artifact.Matches(inventoryEndpoint, model.Name));
                // A completed, unactivated artifact matching this exact installed version is what
                // makes the Enable button possible.
                var completed = document.ManagedArtifacts.FirstOrDefault(artifact =>
                    artifact.State == ManagedOllamaState.Completed && artifact.MatchesInstalled(inventoryEndpoint, model));

                builder.OpenElement(250, "div");
                builder.AddAttribute(251, "class", "ollama-model");
                builder.SetKey(model.Name);
                builder.OpenElement(252, "strong");
                builder.AddContent(253, model.Name);
                builder.CloseElement();
                builder.OpenElement(254, "span");
                builder.AddAttribute(255, "class", "sc-muted");
                builder.AddContent(256, Size(model.SizeBytes));
                builder.AddMarkupContent(257, " · ");
                // On-device status is checked before tool support, so a remote model is labeled
                // only as not a local fallback.
                builder.AddContent(258, !model.IsOnDevice
                    ? "On-device execution unconfirmed; not a local fallback"
                    : model.SupportsTools
                        ? "Tool support advertised"
                        : "Tool support unconfirmed; not an automatic fallback");
                builder.CloseElement();
                builder.AddMarkupContent(259, "\n                    ");
                builder.OpenElement(260, "span");
                builder.AddAttribute(261, "class", "sc-muted");
                builder.AddContent(262, classification.Evidence);
                builder.CloseElement();
                builder.AddMarkupContent(263, "\n                    ");
                builder.OpenElement(264, "div");
                builder.AddAttribute(265, "class", "sc-row");
                builder.OpenElement(266, "select");
                builder.AddAttribute(267, "class", "sc-select");
                builder.AddAttribute(268, "aria-label", "Classification for " + model.Name);
                builder.AddAttribute(269, "value", classification.Behavior);
                builder.AddAttribute(270, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeClassificationAsync(model, e)));
                // Classification cannot change while the row needs review.
                builder.AddAttribute(271, "disabled", _busy || needsReview);
                foreach (var behavior in Enum.GetValues<LocalModelBehavior>())
                {
                    builder.OpenElement(272, "option");
                    builder.AddAttribute(273, "value", behavior);
                    builder.AddContent(274, behavior);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The fallback toggle is offered only for models that are allowed and settled.
                if (!held && !needsReview)
                {
                    builder.OpenElement(275, "label");
                    builder.AddAttribute(276, "class", "sc-toggle");
                    builder.OpenElement(277, "input");
                    builder.AddAttribute(278, "type", "checkbox");
                    builder.AddAttribute(279, "aria-label", "Prefer " + model.Name + " after refusals");
                    builder.AddAttribute(280, "checked", UseOnDecline(model));
                    builder.AddAttribute(281, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeFallbackAsync(model, e)));
                    builder.AddAttribute(282, "disabled", _busy);
                    builder.CloseElement();
                    builder.AddMarkupContent(283, "<span class=\"sc-toggle__track\" aria-hidden=\"true\"></span>");
                    builder.AddMarkupContent(284, "<span>Prefer after refusals</span>");
                    builder.CloseElement();
                }
                builder.OpenElement(285, "button");
                builder.AddAttribute(286, "class", "sc-btn sc-btn--sm");
                // Testing needs an idle panel, a settled download, on-device execution and a valid
                // probe key.
                builder.AddAttribute(287, "disabled", _busy || needsReview || downloadPending || !model.IsOnDevice || probeKey is null);
                builder.AddAttribute(288, "aria-label", "Test model " + model.Name);
                builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestAsync(document, testTarget)));
                builder.AddContent(290, "Test model");
                builder.CloseElement();
                builder.CloseElement();

                // The review notice takes precedence over the held notice.
                if (needsReview)
                {
                    builder.AddMarkupContent(291, "<p class=\"sc-muted\">Download status changed. Review the installed model before changing its settings.</p>");
                }
                else if (held)
                {
                    // Enabling is offered only when a completed artifact matches this version and
                    // the model advertises tools and runs on device; otherwise the row just
                    // reports it is held.
                    if (completed is not null && model.SupportsTools && model.IsOnDevice)
                    {
                        builder.AddMarkupContent(292, "<p class=\"sc-muted\">Installed and held. Enabling this version makes it eligible for chat and uses your current handoff preferences.</p>\n                            ");
                        builder.OpenElement(293, "button");
                        builder.AddAttribute(294, "type", "button");
                        builder.AddAttribute(295, "class", "sc-btn sc-btn--sm");
                        builder.AddAttribute(296, "disabled", _busy);
                        builder.AddAttribute(297, "aria-label", "Enable " + model.Name);
                        builder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(document, completed)));
                        builder.AddContent(299, "Enable this model");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(300, "<p class=\"sc-muted\">Held for review. Confirm the download and check tool support before enabling this version.</p>");
                    }
                }

                // A saved verdict is shown only for the exact endpoint, model and digest key of
                // this row.
                if (probeKey is not null && _tests.TryGetValue(probeKey, out var savedTest))
                {
                    builder.OpenElement(301, "p");
                    builder.AddAttribute(302, "class", "sc-muted");
                    builder.AddMarkupContent(303, "Saved tool test · ");
                    builder.OpenElement(304, "strong");
                    builder.AddContent(305, savedTest.Verdict);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(306, "\n                        ");
                    builder.OpenElement(307, "details");
                    builder.AddMarkupContent(308, "<summary>Tool test details</summary>\n                            ");
                    builder.OpenElement(309, "p");
                    builder.AddContent(310, "Completed ");
                    builder.OpenElement(311, "time");
                    builder.AddAttribute(312, "datetime", savedTest.ObservedAtUtc.ToString("O"));
                    // The visible time is always shown in UTC, while the datetime attribute keeps
                    // the round-trip form.
                    builder.AddContent(313, savedTest.ObservedAtUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"));
                    builder.CloseElement();
                    builder.AddMarkupContent(314, " · ");
                    builder.AddContent(315, savedTest.Duration.TotalSeconds.ToString("F1"));
                    builder.AddContent(316, " s");
                    builder.CloseElement();
                    builder.AddMarkupContent(317, "\n                            ");
                    builder.OpenElement(318, "p");
                    builder.AddContent(319, "Artifact ");
                    builder.OpenElement(320, "code");
                    builder.AddContent(321, probeKey.Digest);
                    builder.CloseElement();
                    builder.AddMarkupContent(322, " · Probe version ");
                    builder.AddContent(323, probeKey.Revision);
                    builder.CloseElement();
                    builder.AddMarkupContent(324, "\n                            ");
                    builder.AddMarkupContent(325, "<p>This checks one tool call. Coding quality depends on the task.</p>");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(326, "<p class=\"sc-muted\">Tool test · Untested</p>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(327, "button");
        builder.AddAttribute(328, "class", "sc-btn sc-btn--sm");
        // Rereads preferences and tests while keeping the typed address.
        builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddContent(330, "Reload model preferences");
        builder.CloseElement();
        builder.CloseElement();
    }
}
