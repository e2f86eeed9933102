/*
 * Drives a Blazor panel that checks or starts a local Ollama server, searches and inspects Hugging
 * Face listings, pulls a chosen model, tests tool calls, and saves the Ollama source and per-model
 * fallback preferences. User actions that call the server or save go through RunAsync, which
 * admits one operation at a time, exposes its cancellation source to Cancel and Dispose, and turns
 * exceptions into a status message. Saves go through SaveAsync, which persists a draft, re-reads
 * it into _document, reloads an open workspace and raises OnSaved. Per-model saves and tests need
 * _inventoryEndpoint, which a check, pull or connect sets.
 */
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MileVan.App.Components.Shared;

/// <summary>Embedded Ollama setup and refusal-fallback management.</summary>
public partial class OllamaSetupPanel : ComponentBase, IDisposable
{
	private ModelSourcesDocument _document = new(0, []);
	private string _endpoint = "http://127.0.0.1:11434";
	private string _query = "";
	private string _model = "";
	private string _filter = "";
	private string? _status;
	private bool _busy;
	private bool _newest;
	private bool _disposed;
	private DateTimeOffset? _checkedAt;
	private IReadOnlyList<OpenModelCandidate> _candidates = [];
	/// <summary>
	/// Latest tool-call test result per installed model name; CheckAsync clears it whenever it
	/// reloads the inventory.
	/// </summary>
	private readonly Dictionary<string, OllamaModelTest> _tests = [];
	private OllamaInventory? _inventory;
	private OllamaPullProgress? _progress;
	private OpenModelDetails? _details;
	/// <summary>
	/// The validated address the current _inventory came from, which can differ from _endpoint, the
	/// address the user is editing.
	/// </summary>
	private string? _inventoryEndpoint;
	/// <summary>
	/// Set only while RunAsync is awaiting work, so Cancel and Dispose reach the running operation
	/// or do nothing.
	/// </summary>
	private CancellationTokenSource? _operation;

	/// <summary>Fired after saving sources and device preferences.</summary>
	[Parameter] public EventCallback OnSaved { get; set; }

	private ModelSourcesStore Store => new(App.Paths);

	/// <summary>
	/// Reload runs first so the check uses the saved Ollama endpoint rather than the default.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		await ReloadAsync();
		await CheckAsync(false);
	}

	private async Task RunAsync(string status, Func<CancellationToken, Task> work)
	{
		// A second action while one runs, or any action after disposal, returns at once without
		// changing the status.
		if (_busy || _disposed) return;
		_busy = true;
		_status = status;
		_progress = null;
		using var operation = new CancellationTokenSource();
		try
		{
			_operation = operation;
			await work(operation.Token);
		}
		catch (OperationCanceledException)
		{
			// A cancellation raised by some other token, not this source, is reported as a slow
			// server.
			_status = operation.IsCancellationRequested
				? "Operation cancelled. Partial downloads can be resumed; refresh to check the server's state."
				: "The server took too long. Check that Ollama is running and has enough memory, then retry.";
		}
		catch (HttpRequestException)
		{
			_status = "Could not reach the server. Check the address, start or update Ollama, and try again.";
		}
		catch (InvalidOperationException ex)
		{
			// The panel's own precondition checks throw this type, so their messages are shown to
			// the user unchanged.
			_status = ex.Message;
		}
		catch (Exception)
		{
			_status = "The operation could not finish. Existing settings were preserved. Check the connection and reload before retrying.";
		}
		finally { _busy = false; _operation = null; }
	}

	private Task ReloadAsync() => RunAsync("Reading preferences…", async ct =>
	{
		// Task.Run checks ct only before the read starts; a read already in progress is not
		// interrupted.
		_document = await Task.Run(Store.Read, ct);
		var local = _document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
		_endpoint = local?.Endpoint ?? "http://127.0.0.1:11434";
		_status = "Preferences loaded.";
	});

	private Task CheckAsync(bool start) => RunAsync(
		start ? "Starting Ollama…" : "Checking Ollama…",
		async ct =>
	{
		var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
		// Clearing before the call means a failed check leaves no stale models or test results
		// listed.
		_inventory = null;
		_tests.Clear();
		_inventory = await Task.Run(() => start
			? OllamaDesktopSetup.StartAsync(Ollama, endpoint, ct)
			: Ollama.InventoryAsync(endpoint, ct), ct);
		_inventoryEndpoint = endpoint;
		_checkedAt = DateTimeOffset.Now;
		_status = "Ollama is ready. Download a model, or test one already installed.";
	});

	private Task SearchAsync() => RunAsync("Searching current Hugging Face listings…", async ct =>
	{
		// Copies the bound fields so later edits do not change the running search.
		var query = _query;
		var newest = _newest;
		_candidates = await Task.Run(() => Discovery.SearchAsync(query, newest, ct), ct);
		_status = $"Found {_candidates.Count} candidates. Publisher labels are shown separately from test results.";
	});

	private Task InspectAsync(string repository, string? preferred = null) => RunAsync(
		"Checking published download files and sizes…",
		async ct =>
		{
			_details = await Task.Run(() => Discovery.InspectAsync(repository, ct), ct);
			// Keeps the preferred download if the repository still lists it, else takes the first;
			// with no downloads _model becomes empty.
			_model = _details.Downloads.FirstOrDefault(d => d.Model == preferred)?.Model
				?? _details.Downloads.FirstOrDefault()?.Model ?? "";
			_status = _details.Downloads.Count == 0
				? "No supported GGUF quantization files found. Review the model card."
				: "Choose a download size, then Download model.";
		});

	private Task PullAsync() => RunAsync("Downloading model…", async ct =>
	{
		var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
		var model = OllamaSetupClient.NormalizeModel(_model);
		await Task.Run(async () =>
		{
			// The server emits many progress frames per second; render at most every 250 ms, but always show the final "success" frame.
			var nextRender = DateTime.UtcNow;
			await foreach (var progress in Ollama.PullAsync(endpoint, model, ct))
			{
				// Example: frames at 0, 100 and 300 ms render at 0 and 300; a success frame at 120
				// ms would still render.
				if (DateTime.UtcNow < nextRender && progress.Status != "success")
				{
					continue;
				}
				nextRender = DateTime.UtcNow.AddMilliseconds(250);
				// After disposal the stream is still consumed, but nothing touches the component.
				if (_disposed)
				{
					continue;
				}
				// The loop runs on a thread-pool thread, so state changes are marshalled back
				// through InvokeAsync.
				await InvokeAsync(() =>
				{
					_progress = progress;
					_status = progress.Status;
					StateHasChanged();
				});
			}
		}, ct);
		// Re-lists the server to confirm the model is installed instead of relying on the last
		// frame.
		_inventory = await Task.Run(() => Ollama.InventoryAsync(endpoint, ct), ct);
		_inventoryEndpoint = endpoint;
		_checkedAt = DateTimeOffset.Now;
		// A name pulled without a tag is listed under its latest tag, so both forms are matched.
		var installed = _inventory.Models.FirstOrDefault(m => m.Name.Equals(model, StringComparison.OrdinalIgnoreCase)
			|| m.Name.Equals(model + ":latest", StringComparison.OrdinalIgnoreCase));
		// Evidence is recorded only when the installed model is one of the inspected downloads,
		// tying its digest to the publisher's classification and marking it for use on decline.
		var evidence = installed is not null && _details?.Downloads.Any(d => d.Model == model) == true
			? new LocalModelPreference(endpoint, installed.Name, installed.Digest, _details.Candidate.Classification.Behavior, true, _details.Candidate.Url)
			: null;
		await ConnectCoreAsync(ct, evidence);
		_status = "Download verified in Ollama. Lanverel Code can now offer its model route if tool support is advertised. Test the model below.";
	});

	private Task ConnectAsync() => RunAsync("Connecting Ollama to Lanverel Code…", async ct =>
	{
		await ConnectCoreAsync(ct);
		_status = "Ollama connected. Installed tool-capable models are available in the session picker and hand-offs.";
	});

	private async Task ConnectCoreAsync(
		CancellationToken ct,
		LocalModelPreference? evidence = null
	)
	{
		// Checked before any network call, so nothing is saved while a turn is running.
		if (App.AnyTurnRunning) throw new InvalidOperationException("The download can stay installed. Finish the running request, then Connect to Lanverel Code.");
		var endpoint = OllamaSetupClient.ValidateEndpoint(_endpoint);
		var inventory = await Task.Run(() => Ollama.InventoryAsync(endpoint, ct), ct);
		var toolModel = inventory.Models.FirstOrDefault(m => m.SupportsTools && m.IsOnDevice)?.Name
			?? throw new InvalidOperationException("Ollama is connected but no installed model advertises tool support. Download a compatible model or update Ollama.");
		var previous = _document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
		// Reuses the existing Ollama source and its other settings, or creates one; its previous
		// model is kept only if still installed, on-device and tool-capable.
		var ollama = (previous ?? new ConfiguredModelSource
		{
			Name = "ollama",
			Kind = "Ollama",
			RequiresApiKey = false
		}) with
		{
			Endpoint = endpoint,
			Model = previous is not null && inventory.Models.Any(m => m.Name == previous.Model && m.SupportsTools && m.IsOnDevice)
				? previous.Model
				: toolModel,
			Enabled = true
		};
		var localModels = _document.LocalModels;
		// Appends evidence only when no entry has the same endpoint, model and digest, so repeated
		// pulls add no duplicates.
		if (evidence is not null && !localModels.Any(p =>
			p.Endpoint == evidence.Endpoint && p.Model == evidence.Model && p.Digest == evidence.Digest))
		{
			localModels = [..localModels, evidence];
		}
		// Drops every Ollama-kind source and appends the single updated one at the end.
		await SaveAsync(_document with
		{
			Sources = [.._document.Sources.Where(s => s.Kind != "Ollama"), ollama],
			LocalModels = localModels
		}, ct);
		_inventory = inventory;
		_inventoryEndpoint = endpoint;
	}

	private Task TogglePreferenceAsync(ChangeEventArgs e) => RunAsync("Saving fallback preference…", async ct =>
	{
		await SaveAsync(_document with
		{
			PreferLocalModelsOnDecline = e.Value is true
		}, ct);
		_status = "Fallback preference saved.";
	});

	private Task ChangeClassificationAsync(OllamaInstalledModel model, ChangeEventArgs e) =>
		SaveModelAsync(model, Enum.TryParse<LocalModelBehavior>(e.Value?.ToString(), out var kind)
			? kind : default, UseOnDecline(model));

	private Task ChangeFallbackAsync(OllamaInstalledModel model, ChangeEventArgs e) =>
		SaveModelAsync(model, Classification(model).Behavior,
			e.Value is true);

	private Task SaveModelAsync(
		OllamaInstalledModel model,
		LocalModelBehavior kind,
		bool use
	) => RunAsync("Saving this model's classification…", async ct =>
	{
		var endpoint = _inventoryEndpoint ?? throw new InvalidOperationException("Check the connection first.");
		var inventory = await Task.Run(() => Ollama.InventoryAsync(endpoint, ct), ct);
		// A model replaced or removed since the check has a different or missing digest, and
		// saving is refused.
		if (!inventory.Models.Any(m => m.Name == model.Name && m.Digest == model.Digest))
			throw new InvalidOperationException("This model changed or was removed. Check the connection again before saving.");
		var preference = new LocalModelPreference(endpoint, model.Name, model.Digest, kind, use, null);
		// Replaces any entry for this model name at the same endpoint key, whatever its digest,
		// leaving one entry per model and endpoint.
		await SaveAsync(_document with
		{
			LocalModels = [.._document.LocalModels.Where(p => LocalModelBehaviors.EndpointKey(p.Endpoint) != LocalModelBehaviors.EndpointKey(endpoint)
				|| p.Model != model.Name), preference]
		}, ct);
		_status = "Saved for this installed version. A replacement model will be classified again.";
	});

	private async Task SaveAsync(ModelSourcesDocument draft, CancellationToken ct)
	{
		if (App.AnyTurnRunning)
		{
			throw new InvalidOperationException("Finish the running request before changing model routing.");
		}
		await Task.Run(() => Store.SaveAsync(draft, ct), ct);
		_document = await Task.Run(Store.Read, ct);
		// The save is already on disk here, so a failed workspace reload leaves the new settings
		// stored but unapplied.
		if (App.Workspace is not null && !await App.ReloadWorkspaceAsync())
		{
			throw new InvalidOperationException("Saved, but the workspace could not reload. Reopen the repository to apply it.");
		}
		await OnSaved.InvokeAsync();
	}

	private Task TestAsync(OllamaInstalledModel model) => RunAsync(
		"Testing a real tool call; loading a large model can take a few minutes…",
		async ct =>
	{
		var endpoint = _inventoryEndpoint ?? throw new InvalidOperationException("Check the connection first.");
		// Results are keyed by name only, so a retest overwrites the previous result.
		_tests[model.Name] = await Task.Run(() => Ollama.TestAsync(endpoint, model.Name, ct), ct);
		_status = _tests[model.Name].Message;
	});

	private LocalModelClassification Classification(OllamaInstalledModel model) =>
		LocalModelBehaviors.Classify(_inventoryEndpoint ?? _endpoint, model, _document.LocalModels);

	/// <summary>
	/// An explicit saved preference wins; without one, the classification's ReducedRefusal flag
	/// decides.
	/// </summary>
	private bool UseOnDecline(OllamaInstalledModel model) =>
		LocalModelBehaviors.Preference(_inventoryEndpoint ?? _endpoint, model, _document.LocalModels)?.UseOnDecline
		?? Classification(model).ReducedRefusal;

	/// <summary>
	/// Drops a fixed-length prefix and any tag after the first colon, so a name ending in
	/// org/repo:Q4 gives org/repo.
	/// </summary>
	private static string Repository(string model) => model["hf.co/".Length..].Split(':')[0];

	/// <summary>
	/// Uses decimal gigabytes: 4,370,000,000 bytes shows 4.4 GB; zero or negative shows the
	/// not-reported text.
	/// </summary>
	private static string Size(long bytes) => bytes <= 0
		? "Size not reported" : $"{bytes / 1_000_000_000.0:F1} GB";

	private Task GetOllamaAsync() => OpenUrlAsync("https://ollama.com/download");

	/// <summary>
	/// Runs outside RunAsync, so it works even while another operation is busy; a failed launch
	/// shows the address instead.
	/// </summary>
	private async Task OpenUrlAsync(string url)
	{
		try
		{
			await DesktopPlatform.OpenUriAsync(new Uri(url));
		}
		catch
		{
			_status = "Could not open the browser. Visit " + url;
		}
	}

	private void Cancel() => _operation?.Cancel();

	public void Dispose()
	{
		// Setting the flag first blocks new RunAsync work and stops pull progress from updating
		// the component.
		_disposed = true;
		_operation?.Cancel();
	}
}
