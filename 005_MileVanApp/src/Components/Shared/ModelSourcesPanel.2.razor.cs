/*
 * Renders a panel that lists the saved model sources and a form for editing one draft source, with
 * the render tree built by hand in BuildRenderTree. The form's values live in private fields, and
 * Draft() turns them into a ConfiguredModelSource whenever one is needed. Saving or removing a
 * source writes the whole document through ModelSourcesStore, then re-reads it, reloads the
 * workspace if there is one, and raises OnSaved, in that order. Typed API keys go to App.ApiKeys
 * under the draft's provider rather than into the document. The _busy flag keeps discovery, save
 * and remove from overlapping.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.LlmRouting.Configuration;

namespace MileVan.App.Components.Shared;

public class ModelSourcesPanel : ComponentBase
{
    /// <summary>
    /// Last document read from the store. SaveAsync and RemoveAsync build the next document from it
    /// with a `with` copy, so if a read failed they start from whatever was loaded before.
    /// </summary>
    private ModelSourcesDocument _document = new(0, []);
    /// <summary>
    /// Identity of the draft, a 32-hex-digit GUID with no hyphens. On save, a stored source with
    /// the same Id is replaced; otherwise the draft is added as a new entry.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// These defaults match the OpenRouter branch of KindChanged, so the first render shows a
    /// consistent OpenRouter form.
    /// </summary>
    private string _name = "openrouter";
    private string _kind = "OpenRouter";
    private string _endpoint = "https://openrouter.ai/api/v1";
    private string _model = "";
    /// <summary>
    /// Holds a typed key only until it is written to the vault. Every path that saves or switches
    /// sources clears it.
    /// </summary>
    private string _key = "";
    private string _apiKeyEnvironmentVariable = "";
    private bool _requiresKey = true;
    /// <summary>
    /// Whether the vault reports a key for the draft's provider. It only drives the hint text next
    /// to the key box.
    /// </summary>
    private bool _hasKey;
    private bool _busy;
    /// <summary>
    /// When null, no status paragraph is rendered.
    /// </summary>
    private string? _status;
    /// <summary>
    /// Catalog from the last discovery, passed to ModelPicker as suggestions.
    /// </summary>
    private IReadOnlyList<string> _models = [];

    [Parameter] public EventCallback OnSaved { get; set; }
    [Inject] private AppState App { get; set; } = null!;
    /// <summary>
    /// A new store is built from App.Paths on every access, so the panel keeps no store state
    /// between calls.
    /// </summary>
    private ModelSourcesStore Store => new(App.Paths);

    private ConfiguredModelSource Draft() => new()
    {
        Id = _id,
        Name = _name.Trim(),
        Kind = _kind,
        Endpoint = _endpoint.Trim().TrimEnd('/'),
        Model = _model.Trim(),
        RequiresApiKey = _requiresKey,
        ApiKeyEnvironmentVariable = string.IsNullOrWhiteSpace(_apiKeyEnvironmentVariable) ? null : _apiKeyEnvironmentVariable.Trim()
    };

    protected override async Task OnInitializedAsync() => await ReloadAsync();

    /// <summary>
    /// The store is read on the thread pool, then the key check runs for the current draft. If Read
    /// throws, _document keeps its old value. If only the key check throws, the new document is
    /// kept but the error message still shows. Success clears _status, and SaveAsync and
    /// RemoveAsync rely on that.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            _document = await Task.Run(Store.Read);
            _hasKey = await App.ApiKeys.HasApiKeyAsync(Draft().Provider);
            _status = null;
        }
        catch
        {
            _status = "Could not read model sources. Existing settings have been preserved.";
        }
    }

    /// <summary>
    /// Copies a stored source into the form. Discovered models, the typed key and _hasKey belong to
    /// the previous draft, so they are reset; _hasKey stays false until EditAsync finishes its
    /// check.
    /// </summary>
    private void Edit(ConfiguredModelSource source)
    {
        _id = source.Id;
        _name = source.Name;
        _kind = source.Kind;
        _endpoint = source.Endpoint;
        _model = source.Model;
        _requiresKey = source.RequiresApiKey;
        _apiKeyEnvironmentVariable = source.ApiKeyEnvironmentVariable ?? "";
        _models = [];
        _key = "";
        _hasKey = false;
    }

    private async Task EditAsync(ConfiguredModelSource source)
    {
        Edit(source);
        try
        {
            var saved = await App.ApiKeys.HasApiKeyAsync(source.Provider);
            // Another Edit, New or kind change may have run during the await. The result is
            // applied only if the form still shows this source.
            if (_id == source.Id) _hasKey = saved;
        }
        catch
        {
            _status = "Could not check the saved key. Its value has not been changed.";
        }
    }

    private async Task NewAsync()
    {
        // Fills the form with whatever a new ConfiguredModelSource carries, then forces the name.
        // ReloadAsync refreshes the list and re-checks the key for the new draft's provider.
        Edit(new ConfiguredModelSource());
        _name = "openrouter";
        await ReloadAsync();
    }

    /// <summary>
    /// A new Id means a changed kind is saved as a separate source, not over the one being edited.
    /// The name becomes the lower-cased kind, e.g. "LMStudio" gives "lmstudio". Only OpenRouter and
    /// Compatible default to needing a key, and Compatible starts with an empty endpoint. A null
    /// select value falls back to "OpenRouter".
    /// </summary>
    private void KindChanged(ChangeEventArgs e)
    {
        _id = Guid.NewGuid().ToString("N");
        _kind = e.Value?.ToString() ?? "OpenRouter";
        _name = _kind.ToLowerInvariant();
        _model = "";
        _models = [];
        _key = "";
        _apiKeyEnvironmentVariable = "";
        _hasKey = false;
        _requiresKey = _kind is "OpenRouter" or "Compatible";
        _endpoint = _kind switch
        {
            "OpenRouter" => "https://openrouter.ai/api/v1",
            "Ollama" => "http://127.0.0.1:11434",
            "LMStudio" => "http://127.0.0.1:1234/v1",
            _ => ""
        };
    }

    private async Task SaveKeyAsync()
    {
        try
        {
            // Only the fields are checked here, with no connection requirement, so a key can be
            // stored before the source itself is saved.
            Draft().Validate(requireConnection: false);
            if (string.IsNullOrWhiteSpace(_key)) throw new InvalidOperationException("Enter a key to save.");
            await App.ApiKeys.SetApiKeyAsync(Draft().Provider, _key);
            _key = ""; _hasKey = true; _status = "Source key saved in the protected vault.";
        }
        catch (InvalidOperationException exception) { _status = exception.Message; }
        catch { _status = "Could not save the source key."; }
    }

    private async Task DiscoverAsync()
    {
        if (_busy) return;
        _busy = true; _status = "Reading the source's model catalog…";
        // Snapshot used for the request. It is compared with a fresh draft after the await.
        var source = Draft();
        try
        {
            // A private service provider supplies the IHttpClientFactory for this one call. It is
            // disposed when the method returns.
            using var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
            // A key provider registered in the open workspace is used first, with App.ApiKeys as
            // the fallback when there is no workspace or no registration.
            var keys = App.Workspace?.Services.GetService(typeof(SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider)) as SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider
                ?? App.ApiKeys;
            var models = await Task.Run(() => new SydeTor.LlmRouting.Providers.ConfiguredModelCatalog(services.GetRequiredService<System.Net.Http.IHttpClientFactory>(), keys).DiscoverAsync(source));
            // If a fresh Draft() does not equal the snapshot under ConfiguredModelSource's
            // equality, the catalog is dropped and the status keeps its reading message.
            if (Draft() != source) return;
            _models = models;
            _status = $"Found {models.Count} models. Choose one from the Model field or enter its exact ID.";
            // When exactly one model is found and no model is typed, that model is chosen
            // automatically.
            if (string.IsNullOrWhiteSpace(_model) && models.Count == 1) _model = models[0];
        }
        catch (InvalidOperationException exception) { _status = exception.Message; }
        catch { _status = "Model discovery failed. Check the connection or enter a model ID manually."; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        if (_busy) return;
        // Sources cannot change while any turn is running. This check happens before _busy is set,
        // so it blocks without locking the panel.
        if (App.AnyTurnRunning) { _status = "Finish the running request before changing model sources."; return; }
        _busy = true;
        try
        {
            var source = Draft();
            // Unlike SaveKeyAsync, this validation requires connection details.
            source.Validate(requireConnection: true);
            // A configured source must not shadow an existing model route with the
            // same name but a different provider.
            if (App.Workspace?.Lanes.FirstOrDefault(l => l.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase) && l.Provider != source.Provider) is not null)
                throw new InvalidOperationException("That name belongs to another model route. Choose a different source name.");
            // The key is written before the document. If the store write then fails, the key is
            // already in the vault.
            if (!string.IsNullOrWhiteSpace(_key))
            {
                await App.ApiKeys.SetApiKeyAsync(source.Provider, _key);
                _key = "";
            }
            // Replacing means filtering out the old Id and appending, so an edited source moves to
            // the end. For example, saving an edit to a in [a, b, c] gives [b, c, a].
            await Store.SaveAsync(_document with { Sources = _document.Sources.Where(s => s.Id != source.Id).Append(source).ToArray() });
            await ReloadAsync();
            // ReloadAsync leaves either null or a read error in _status. That value is captured
            // here so it can be appended to the final message.
            var readError = _status;
            // With no workspace there is nothing to reload, so that case counts as success.
            var ok = App.Workspace is null || await App.ReloadWorkspaceAsync();
            await OnSaved.InvokeAsync();
            _status = (ok ? "Model source saved. Select it in a session or as the default below." : "Source saved, but the workspace could not reload.")
                + (readError is null ? "" : " " + readError);
        }
        catch (InvalidOperationException exception) { _status = exception.Message; }
        catch { _status = "Could not save model sources. Your draft has been preserved."; }
        finally { _busy = false; }
    }

    private async Task RemoveAsync(ConfiguredModelSource source)
    {
        if (_busy) return;
        if (App.AnyTurnRunning) { _status = "Finish the running request before changing model sources."; return; }
        _busy = true;
        try
        {
            // Only the document entry is dropped. The vault key is left in place, as the final
            // message says.
            await Store.SaveAsync(_document with { Sources = _document.Sources.Where(s => s.Id != source.Id).ToArray() });
            await ReloadAsync();
            var readError = _status;
            var ok = App.Workspace is null || await App.ReloadWorkspaceAsync();
            await OnSaved.InvokeAsync();
            _status = (ok ? "Source removed. Its saved key remains in Credentials." : "Source removed, but the workspace could not reload.")
                + (readError is null ? "" : " " + readError);
        }
        catch (InvalidOperationException exception) { _status = exception.Message; }
        catch { _status = "Could not remove the source."; }
        finally { _busy = false; }
    }

    /// <summary>
    /// The sequence numbers are fixed constants tied to source position, and Blazor's diffing
    /// depends on that. The loop reuses numbers 4–23 for every row, and SetKey(source.Id) lets rows
    /// be matched by Id instead of by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sc-card");
        builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Model sources</h2>\n    ");
        builder.AddMarkupContent(3, "<p class=\"sc-card__copy\">Use models from OpenRouter, a local server, or another OpenAI-compatible service. Saved sources appear in the session model picker and automatic selection.</p>");

        foreach (var source in _document.Sources)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sc-row");
            builder.SetKey(source.Id);
            builder.OpenElement(6, "strong");
            builder.AddContent(7, source.Name);
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "sc-mono");
            builder.AddContent(10, source.Model);
            builder.CloseElement();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "sc-muted");
            builder.AddContent(13, source.Kind);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n            ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "sc-btn sc-btn--sm");
            // Each iteration gets its own foreach variable, so every Edit and Remove button acts
            // on its own row's source.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(source)));
            builder.AddContent(18, "Edit");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n            ");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "sc-btn sc-btn--sm");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(source)));
            builder.AddContent(23, "Remove source");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "sc-row");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "sc-field");
        builder.AddMarkupContent(28, "<label class=\"sc-field__label\" for=\"sc-source-kind\">Connection type</label>\n            ");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "id", "sc-source-kind");
        builder.AddAttribute(31, "class", "sc-select");
        builder.AddAttribute(32, "value", _kind);
        // The kind select does not use a two-way binder. A change goes through KindChanged, which
        // resets the rest of the form.
        builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, KindChanged));
        builder.OpenElement(34, "option");
        builder.AddAttribute(35, "value", "OpenRouter");
        builder.AddContent(36, "OpenRouter");
        builder.CloseElement();
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "Ollama");
        builder.AddContent(39, "Ollama (local models)");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n                ");
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "LMStudio");
        builder.AddContent(43, "LM Studio (local models)");
        builder.CloseElement();
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value", "Compatible");
        builder.AddContent(46, "Custom OpenAI-compatible service");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "sc-field");
        builder.AddMarkupContent(50, "<label class=\"sc-field__label\" for=\"sc-source-name\">Source name</label>");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "id", "sc-source-name");
        builder.AddAttribute(53, "class", "sc-input");
        builder.AddAttribute(54, "value", BindConverter.FormatValue(_name));
        // The binder updates the field on change. SetUpdatesAttributeName tells the renderer that
        // this event updates "value", so the diff does not overwrite the user's input.
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n        ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "sc-field");
        builder.AddMarkupContent(59, "<label class=\"sc-field__label\" for=\"sc-source-endpoint\">API base URL</label>");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "id", "sc-source-endpoint");
        builder.AddAttribute(62, "class", "sc-input sc-input--mono");
        builder.AddAttribute(63, "value", BindConverter.FormatValue(_endpoint));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => _endpoint = value, _endpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Only a Compatible source exposes the key toggle. For other kinds, _requiresKey comes
        // from KindChanged or from the stored source in Edit.
        if (_kind == "Compatible")
        {
            builder.AddMarkupContent(65, "<p class=\"sc-muted\">For another compatible host, enter its API base URL and exact model ID. This connection uses /models and /chat/completions.</p>\n        ");
            builder.OpenElement(66, "label");
            builder.AddAttribute(67, "class", "sc-toggle");
            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "type", "checkbox");
            builder.AddAttribute(70, "checked", BindConverter.FormatValue(_requiresKey));
            builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => _requiresKey = value, _requiresKey));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(72, "<span>Requires an API key</span>");
            builder.CloseElement();
        }

        // The env-var field, key box and key hint are hidden entirely when no key is required.
        if (_requiresKey)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "sc-field");
            builder.AddMarkupContent(75, "<label class=\"sc-field__label\" for=\"sc-source-key-env\">API key environment variable (optional)</label>");
            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "id", "sc-source-key-env");
            builder.AddAttribute(78, "class", "sc-input sc-input--mono");
            builder.AddAttribute(79, "placeholder", "VENICE_API_KEY");
            builder.AddAttribute(80, "value", BindConverter.FormatValue(_apiKeyEnvironmentVariable));
            builder.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, value => _apiKeyEnvironmentVariable = value, _apiKeyEnvironmentVariable));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n        ");

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "sc-row");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "type", "password");
            builder.AddAttribute(87, "class", "sc-input");
            builder.AddAttribute(88, "autocomplete", "off");
            builder.AddAttribute(89, "aria-label", "Model source API key");
            builder.AddAttribute(90, "placeholder", "API key (stored in the protected vault)");
            builder.AddAttribute(91, "value", BindConverter.FormatValue(_key));
            builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => _key = value, _key));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n            ");
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "sc-btn");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveKeyAsync));
            builder.AddContent(97, "Save source key");
            builder.CloseElement();
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "sc-muted");
            // A named environment variable takes precedence in the hint. The vault state is shown
            // only when no variable is set.
            builder.AddContent(100, !string.IsNullOrWhiteSpace(_apiKeyEnvironmentVariable)
                ? "Uses " + _apiKeyEnvironmentVariable + " from the environment or repository .env"
                : _hasKey ? "Key available" : "No saved key detected");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "sc-row");
        // Keyed by _id, so when the draft's identity changes Blazor discards the old ModelPicker
        // instance and creates a new one instead of reusing it.
        builder.OpenComponent<ModelPicker>(103);
        builder.AddComponentParameter(104, "Models", (IEnumerable<string>)_models);
        // The picker is disabled while discovery or a save is running.
        builder.AddComponentParameter(105, "Disabled", _busy);
        builder.AddComponentParameter(106, "Value", _model);
        builder.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model = value));
        builder.SetKey(_id);
        builder.CloseComponent();
        builder.AddMarkupContent(108, "\n        ");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "class", "sc-btn");
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscoverAsync));
        builder.AddContent(112, "Discover models");
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n        ");
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "sc-btn sc-btn--primary");
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(117, "Save model source");
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n        ");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "sc-btn");
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAsync));
        builder.AddContent(122, "New source");
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n        ");
        builder.OpenElement(124, "button");
        builder.AddAttribute(125, "class", "sc-btn");
        // Re-reads the store and re-checks the key without changing the form's fields.
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddContent(127, "Reload sources");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(128, "\n    ");
        builder.AddMarkupContent(129, "<p class=\"sc-muted\">Use Ollama setup below to start the server and download local models. Coding tools require a model that supports tool calls. Hosted requests use your account and may incur charges.</p>");

        // role="status" is the ARIA live-region role, so screen readers announce updates to this
        // paragraph.
        if (_status != null)
        {
            builder.OpenElement(130, "p");
            builder.AddAttribute(131, "class", "sc-muted");
            builder.AddAttribute(132, "role", "status");
            builder.AddContent(133, _status);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
