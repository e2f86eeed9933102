/*
 * Edits and saves the settings for automatic model selection in a Blazor component: the
 * decision-service connection, two on/off switches, an optional API key, and a list of candidate
 * models, each tied to an execution route. OnInitializedAsync calls LoadAsync, which copies the
 * stored settings into private fields and into _rows. BuildRenderTree binds inputs to those fields
 * and rows, and its buttons call SuggestAsync, SaveAsync and LoadAsync. Choosing a route in a row
 * starts a catalog read, and a revision counter lets that read detect when its result is out of
 * date. Every action reports through _status, which is rendered as a status paragraph.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Routing;
using SydeTor.Secrets;

namespace MileVan.App.Components.Shared;

public class DecisionSelectionSettingsPanel : ComponentBase
{
    /// <summary>
    /// Supplies Paths for the settings store, the open Workspace for lanes and services, and the
    /// Vault for API keys. The null! initializer relies on injection setting the property before
    /// OnInitializedAsync runs.
    /// </summary>
    [Inject] private AppState App { get; set; } = null!;

    private bool _enabled;
    private bool _autoDelegate;
    /// <summary>
    /// These connection defaults stay in place when LoadAsync fails. The default endpoint is a
    /// loopback address, so it passes SaveAsync's check for the "ollama" provider.
    /// </summary>
    private string _provider = "ollama";
    private string _endpoint = "http://127.0.0.1:11434/v1/systemone";
    private string _model = "nimble";
    /// <summary>
    /// Also used as the fallback when the stored connection has no credential name.
    /// </summary>
    private string _credential = "decision.service";
    /// <summary>
    /// Holds a typed API key only until SaveAsync writes it to the vault and clears it. LoadAsync
    /// never fills it, so a blank field means "keep the saved key".
    /// </summary>
    private string _key = "";
    /// <summary>
    /// When null, no status paragraph is rendered.
    /// </summary>
    private string? _status;
    /// <summary>
    /// Keeps the last settings read from the store, so the `with` expression in SaveAsync carries
    /// forward any properties this panel does not edit.
    /// </summary>
    private DecisionSelectionSettings _loaded = new();
    /// <summary>
    /// The editable candidate list. Its Row instances are also the identity that
    /// IsCurrentCatalogRead checks, so replacing the list cancels pending catalog results in
    /// effect.
    /// </summary>
    private readonly List<Row> _rows = [];

    /// <summary>
    /// Mutable per-row view state. Only Id, Route, Model and Description are saved; the catalog
    /// fields exist only for display.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// A new row gets a 32-hex-digit id; rows rebuilt from stored candidates overwrite it with
        /// their saved Id. The id is the render key and the suffix of the row's datalist id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Route { get; set; } = "";
        public string Model { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Incremented on each route change, so a catalog read that finishes after a later change
        /// can tell its result is stale.
        /// </summary>
        public long CatalogRevision { get; set; }
        /// <summary>
        /// Suggestions for the model input's datalist. Rebuilt rows start empty, so loaded rows
        /// offer no suggestions until their route is changed.
        /// </summary>
        public IReadOnlyList<string> Models { get; set; } = [];
        public string? CatalogWarning { get; set; }
    }

    /// <summary>
    /// Builds a new store from App.Paths on every access; nothing is cached between reads and
    /// saves.
    /// </summary>
    private DecisionSettingsStore Store => new(App.Paths);

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Used at startup, by the Reload button and after a save. A failed read leaves every field and
    /// row as it was and only sets _status.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _loaded = await Store.ReadAsync();
            _enabled = _loaded.Enabled; _autoDelegate = _loaded.AutoDelegateRoutineTasks; _provider = _loaded.Connection.Provider;
            _endpoint = _loaded.Connection.Endpoint; _model = _loaded.Connection.Model;
            _credential = _loaded.Connection.CredentialName ?? "decision.service";
            // Rebuilding the rows drops any unsaved edits and catalog warnings. Pending catalog
            // reads for the old rows then fail the Contains check in IsCurrentCatalogRead.
            _rows.Clear();
            _rows.AddRange(_loaded.Candidates.Select(c => new Row
            {
                Id = c.Id, Route = c.Route, Model = c.Model, Description = c.Description
            }));
            // Clears any earlier message on success; SaveAsync sets its own message after calling
            // this.
            _status = null;
        }
        catch
        {
            _status = "Could not load automatic selection settings. Existing settings have been preserved.";
        }
    }

    /// <summary>
    /// Sets the route and immediately replaces the row's model with the lane's configured model,
    /// overwriting anything the user typed. It then fetches the lane's full catalog. For example, a
    /// lane with model "m" gives Model "m" and Models ["m"] at once, and then the catalog list.
    /// With no workspace or no matching lane, the model becomes empty and no fetch happens.
    /// </summary>
    private async Task ChangeRouteAsync(Row row, string route)
    {
        row.Route = route;
        // The revision is captured before the await so the result can be compared against later
        // changes.
        var catalogRevision = ++row.CatalogRevision;
        row.CatalogWarning = null;
        var host = App.Workspace;
        var lane = host?.Lanes.FirstOrDefault(l => l.Name == route);
        row.Model = lane?.Model ?? "";
        // Offers the lane's own model as the only suggestion while the catalog loads.
        row.Models = string.IsNullOrWhiteSpace(row.Model) ? [] : [row.Model];
        if (host is null || lane is null) return;
        try
        {
            var catalog = await ReadCatalogAsync(host, lane);
            // Drops the result if the route changed again, the workspace changed, or the row was
            // removed or replaced meanwhile.
            if (!IsCurrentCatalogRead(row, catalogRevision, host)) return;
            row.Models = catalog.Models;
            // The catalog can still return a model list when it reports a reason for being
            // unavailable; the warning appends a hint that a model ID can be typed by hand.
            if (catalog.UnavailableReason is not null)
                row.CatalogWarning = catalog.UnavailableReason + " You can enter a supported model ID.";
        }
        catch
        {
            // Errors are subject to the same staleness check, so a failure from an older read
            // never shows on the row.
            if (IsCurrentCatalogRead(row, catalogRevision, host))
                row.CatalogWarning = "Could not load the catalog. You can enter a supported model ID.";
        }
    }

    /// <summary>
    /// Runs the catalog lookup through Task.Run, away from the component's synchronization context.
    /// It resolves the catalog service from a fresh scope of the workspace's service provider.
    /// Because it is protected virtual, a derived panel can supply catalogs another way.
    /// </summary>
    protected virtual async Task<LlmModelCatalog> ReadCatalogAsync(WorkspaceHost host, CodingLane lane)
    {
        return await Task.Run(async () =>
        {
            // The await sits inside the using, so the scope and its services are disposed only
            // after the catalog call completes.
            using var scope = host.Services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<CodingModelCatalog>();
            return await service.GetCatalogAsync(lane);
        });
    }

    /// <summary>
    /// A read is current only if all three hold: its revision is still the row's latest,
    /// App.Workspace is the same host object, and the row is still in _rows.
    /// </summary>
    private bool IsCurrentCatalogRead(Row row, long revision, WorkspaceHost host) => revision == row.CatalogRevision
        && ReferenceEquals(host, App.Workspace) && _rows.Contains(row);

    /// <summary>
    /// Validates the endpoint, writes any new API key to the vault, then saves the settings and
    /// reloads them. InvalidOperationException messages are shown as written; any other exception
    /// gets a generic message. If the store save fails after the vault write, the key stays stored
    /// and the key field stays cleared.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            // "ollama" needs an absolute URI whose host is loopback, such as localhost or 127.x; a
            // LAN address fails. Provider values other than the two checked here skip endpoint
            // validation.
            if (_provider == "ollama" && (!Uri.TryCreate(_endpoint, UriKind.Absolute, out var local) || !local.IsLoopback))
                throw new InvalidOperationException("Local Ollama requires a loopback endpoint.");
            // "system-one" needs an absolute URI with the https scheme; an http URL is rejected
            // even on loopback.
            if (_provider == "system-one" && (!Uri.TryCreate(_endpoint, UriKind.Absolute, out var remote) || remote.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("Use an HTTPS endpoint for a remote service.");
            // A blank or whitespace-only key means the saved key is kept. This check does not look
            // at the provider.
            if (!string.IsNullOrWhiteSpace(_key))
            {
                // A credential name is needed only when a key is being stored, because it is the
                // vault entry's name.
                if (string.IsNullOrWhiteSpace(_credential)) throw new InvalidOperationException("Enter a credential name.");
                await App.Vault.SetAsync(new SecretWriteRequest { Name = _credential.Trim(), Value = _key, Kind = "api-key" });
                _key = "";
            }
            // Copies _loaded and overrides the edited properties. Endpoint, model and credential
            // name are trimmed, and CredentialName is null for "ollama". Every row becomes a
            // candidate with a trimmed model and description, including rows with an empty route
            // or model.
            await Store.SaveAsync(_loaded with { Enabled = _enabled, AutoDelegateRoutineTasks = _autoDelegate,
                Connection = new DecisionConnection { Provider = _provider, Endpoint = _endpoint.Trim(),
                    Model = _model.Trim(), CredentialName = _provider == "ollama" ? null : _credential.Trim() },
                Candidates = _rows.Select(r => new ModelDecisionCandidate(r.Id, r.Route, r.Model.Trim(), r.Description.Trim())).ToArray() });
            // Reloading shows exactly what was persisted. The saved message is set afterwards, so
            // it replaces LoadAsync's failure message if the reload fails.
            await LoadAsync();
            _status = "Saved. Applies to the next eligible prompt; no restart needed.";
        }
        catch (InvalidOperationException ex) { _status = ex.Message; }
        catch { _status = "Could not save automatic selection settings."; }
    }

    /// <summary>
    /// Needs an open workspace. It asks CodingDecisionCandidates for suggestions from the workspace
    /// lanes, the catalog service and every registered INativeLaneRunner. An empty result or any
    /// exception, including cancellation at the 30-second limit, leaves the current rows untouched.
    /// </summary>
    private async Task SuggestAsync()
    {
        var host = App.Workspace;
        if (host is null)
        {
            _status = "Open a repository to discover model choices.";
            return;
        }

        // Blazor re-renders when an event handler first awaits, so this message shows while the
        // catalogs are read.
        _status = "Reading model catalogs…";
        // The token is cancelled after 30 seconds, and the source is disposed when the method
        // returns.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var candidates = await Task.Run(async () =>
            {
                // This scope supplies the catalog service and the runners, and it lives until
                // SuggestAsync finishes inside Task.Run.
                using var scope = host.Services.CreateScope();
                return await CodingDecisionCandidates.SuggestAsync(
                    host.Lanes,
                    scope.ServiceProvider.GetRequiredService<CodingModelCatalog>(),
                    scope.ServiceProvider.GetServices<INativeLaneRunner>(),
                    timeout.Token);
            });
            if (candidates.Count == 0)
            {
                _status = "No suggestions are available. Add choices using your provider's model catalog.";
                return;
            }
            // Suggestions replace all rows, which discards unsaved edits and makes pending catalog
            // reads stale.
            _rows.Clear();
            _rows.AddRange(candidates.Select(c => new Row
            {
                Id = c.Id, Route = c.Route, Model = c.Model, Description = c.Description
            }));
            _status = "Review these descriptions and save. Suggestions use provider metadata; they are not task benchmarks.";
        }
        catch
        {
            _status = "Catalog discovery did not finish. Existing choices have been preserved.";
        }
    }

    /// <summary>
    /// Builds the panel's markup. Each sequence number is fixed to its place in the code, so
    /// numbers inside the row loop repeat for each row, and SetKey tells those rows apart. Bound
    /// inputs use the same pattern: a value or checked attribute, an onchange binder that writes
    /// the field, and SetUpdatesAttributeName naming the attribute the browser changes itself.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "sc-card");
        __builder.AddMarkupContent(2, "<h2 class=\"sc-card__title\">Automatic model selection</h2>\n    ");
        __builder.AddMarkupContent(3, "<p class=\"sc-card__copy\">Choose a model for the first prompt and reconsider after a failure. Your own selection determines the starting model and still allows refusal handoff. Use /auto in a session to request a fresh starting choice.</p>\n    ");
        __builder.OpenElement(4, "label");
        __builder.AddAttribute(5, "class", "sc-field__label");
        __builder.OpenElement(6, "input");
        __builder.AddAttribute(7, "type", "checkbox");
        // BindConverter formats the bool for the checked attribute, and the binder below writes
        // the user's change back to _enabled.
        __builder.AddAttribute(8, "checked", BindConverter.FormatValue(_enabled));
        __builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, __value => _enabled = __value, _enabled));
        // Tells the renderer that the browser updates "checked" itself, so the next diff compares
        // against the user's actual state.
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(10, " Enable automatic selection");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "label");
        __builder.AddAttribute(13, "class", "sc-field__label");
        __builder.OpenElement(14, "input");
        __builder.AddAttribute(15, "type", "checkbox");
        __builder.AddAttribute(16, "checked", BindConverter.FormatValue(_autoDelegate));
        __builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, __value => _autoDelegate = __value, _autoDelegate));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(18, " Automatically select local workers for routine delegated tasks");
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n    ");
        __builder.AddMarkupContent(20, "<p class=\"sc-muted\">Your chosen lead model stays in charge. New agents without an explicit model choice are assessed once; routine work can use an available local worker, while difficult or uncertain work keeps the lead model. The lead checks results and handles work that needs escalation.</p>\n    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "sc-row");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "sc-field");
        __builder.AddMarkupContent(25, "<label class=\"sc-field__label\" for=\"decision-provider\">Decision service</label>\n            ");
        __builder.OpenElement(26, "select");
        __builder.AddAttribute(27, "id", "decision-provider");
        __builder.AddAttribute(28, "class", "sc-select");
        __builder.AddAttribute(29, "value", BindConverter.FormatValue(_provider));
        // After a provider change the panel re-renders, which shows or hides the credential block
        // below.
        __builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => _provider = __value!, _provider));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(31, "option");
        __builder.AddAttribute(32, "value", "ollama");
        __builder.AddContent(33, "Local Ollama");
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\n                ");
        __builder.OpenElement(35, "option");
        __builder.AddAttribute(36, "value", "system-one");
        __builder.AddContent(37, "Remote System One API");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\n        ");
        __builder.OpenElement(39, "div");
        __builder.AddAttribute(40, "class", "sc-field");
        __builder.AddMarkupContent(41, "<label class=\"sc-field__label\" for=\"decision-endpoint\">Endpoint</label>\n            ");
        __builder.OpenElement(42, "input");
        __builder.AddAttribute(43, "id", "decision-endpoint");
        __builder.AddAttribute(44, "class", "sc-input");
        __builder.AddAttribute(45, "value", BindConverter.FormatValue(_endpoint));
        __builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => _endpoint = __value!, _endpoint));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n        ");
        __builder.OpenElement(48, "div");
        __builder.AddAttribute(49, "class", "sc-field");
        __builder.AddMarkupContent(50, "<label class=\"sc-field__label\" for=\"decision-model\">Decision model</label>\n            ");
        __builder.OpenElement(51, "input");
        __builder.AddAttribute(52, "id", "decision-model");
        __builder.AddAttribute(53, "class", "sc-input");
        __builder.AddAttribute(54, "value", BindConverter.FormatValue(_model));
        __builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => _model = __value!, _model));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The credential and key fields appear only for providers other than "ollama". Hiding them
        // does not clear _credential or _key.
        if (_provider != "ollama")
        {
            __builder.AddMarkupContent(56, "<p class=\"sc-muted\">Your prompt and choice descriptions are sent to this service. Its usage charges apply. Use the endpoint supplied by your provider.</p>\n        ");
            __builder.OpenElement(57, "div");
            __builder.AddAttribute(58, "class", "sc-row");
            __builder.OpenElement(59, "div");
            __builder.AddAttribute(60, "class", "sc-field");
            __builder.AddMarkupContent(61, "<label class=\"sc-field__label\" for=\"decision-secret-name\">Saved credential name</label>");
            __builder.OpenElement(62, "input");
            __builder.AddAttribute(63, "id", "decision-secret-name");
            __builder.AddAttribute(64, "class", "sc-input");
            __builder.AddAttribute(65, "value", BindConverter.FormatValue(_credential));
            __builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => _credential = __value!, _credential));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\n            ");
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", "sc-field");
            __builder.AddMarkupContent(70, "<label class=\"sc-field__label\" for=\"decision-secret\">API key (leave blank to keep saved key)</label>");
            __builder.OpenElement(71, "input");
            __builder.AddAttribute(72, "id", "decision-secret");
            __builder.AddAttribute(73, "type", "password");
            __builder.AddAttribute(74, "autocomplete", "off");
            __builder.AddAttribute(75, "class", "sc-input");
            // Re-rendering after SaveAsync clears _key, which empties this password field.
            __builder.AddAttribute(76, "value", BindConverter.FormatValue(_key));
            __builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => _key = __value!, _key));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(78, "<p class=\"sc-muted\">Supply the model choices and describe when each fits. For providers that expose thinking variants, choose the corresponding model ID from their catalog. No models are downloaded automatically.</p>");
        // Each row renders a route select, a model input with its own datalist, a description
        // input and a Remove button, followed by an optional catalog warning.
        foreach (var row in _rows)
        {
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "sc-list__row");
            // Keying by Id keeps each row's DOM elements matched to the right Row when rows are
            // removed or replaced.
            __builder.SetKey(row.Id);
            __builder.OpenElement(81, "select");
            __builder.AddAttribute(82, "class", "sc-select");
            __builder.AddAttribute(83, "aria-label", "Execution route");
            // The route uses a plain value and an onchange callback, not a binder, so that every
            // route change goes through ChangeRouteAsync and its catalog read.
            __builder.AddAttribute(84, "value", row.Route);
            __builder.AddAttribute(85, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e => await ChangeRouteAsync(row, e.Value?.ToString() ?? string.Empty)));
            __builder.OpenElement(86, "option");
            // The placeholder option has an empty value, so it is the one selected while Route is
            // empty.
            __builder.AddAttribute(87, "value");
            __builder.AddContent(88, "Choose route");
            __builder.CloseElement();
            // Routes come from the open workspace's lanes; with no repository open, only the
            // placeholder option is listed.
            foreach (var lane in CodingLaneSelections.ForPicker(App.Workspace?.Lanes ?? [], row.Route))
            {
                __builder.OpenElement(89, "option");
                __builder.AddAttribute(90, "value", lane.Name);
                __builder.AddContent(91, lane.SelectionLabel);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(92, "\n            ");
            __builder.OpenElement(93, "input");
            __builder.AddAttribute(94, "class", "sc-input");
            __builder.AddAttribute(95, "aria-label", "Execution model and thinking variant");
            // Points at this row's datalist id, so each model input offers only its own row's
            // suggestions.
            __builder.AddAttribute(96, "list", "decision-models-" + row.Id);
            __builder.AddAttribute(97, "placeholder", "Model / thinking variant");
            __builder.AddAttribute(98, "value", BindConverter.FormatValue(row.Model));
            __builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => row.Model = __value!, row.Model));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(100, "\n            ");
            __builder.OpenElement(101, "datalist");
            __builder.AddAttribute(102, "id", "decision-models-" + row.Id);
            foreach (var suggestion in row.Models)
            {
                __builder.OpenElement(103, "option");
                __builder.AddAttribute(104, "value", suggestion);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(105, "\n            ");
            __builder.OpenElement(106, "input");
            __builder.AddAttribute(107, "class", "sc-input");
            __builder.AddAttribute(108, "aria-label", "When to choose this model");
            __builder.AddAttribute(109, "placeholder", "When this model should be chosen");
            __builder.AddAttribute(110, "value", BindConverter.FormatValue(row.Description));
            __builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder<string?>(this, __value => row.Description = __value!, row.Description));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\n            ");
            __builder.OpenElement(113, "button");
            __builder.AddAttribute(114, "type", "button");
            __builder.AddAttribute(115, "class", "sc-btn sc-btn--sm");
            // Removing a row makes any pending catalog read for it stale, through the Contains
            // check.
            __builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rows.Remove(row)));
            __builder.AddContent(117, "Remove");
            __builder.CloseElement();
            __builder.CloseElement();
            // The pattern binds the warning only when it is not null.
            if (row.CatalogWarning is { } catalogWarning)
            {
                __builder.OpenElement(118, "p");
                __builder.AddAttribute(119, "class", "sc-muted sc-note");
                __builder.AddAttribute(120, "role", "status");
                __builder.AddContent(121, catalogWarning);
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(122, "div");
        __builder.AddAttribute(123, "class", "sc-row");
        __builder.OpenElement(124, "button");
        __builder.AddAttribute(125, "type", "button");
        __builder.AddAttribute(126, "class", "sc-btn");
        __builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SuggestAsync));
        __builder.AddContent(128, "Suggest choices from my models");
        __builder.CloseElement();
        __builder.AddMarkupContent(129, "\n        ");
        __builder.OpenElement(130, "button");
        __builder.AddAttribute(131, "type", "button");
        __builder.AddAttribute(132, "class", "sc-btn");
        // A new row has a fresh Id and an empty route and model. It gets suggestions once a route
        // is chosen.
        __builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rows.Add(new Row())));
        __builder.AddContent(134, "Add model choice");
        __builder.CloseElement();
        __builder.AddMarkupContent(135, "\n        ");
        __builder.OpenElement(136, "button");
        __builder.AddAttribute(137, "type", "button");
        __builder.AddAttribute(138, "class", "sc-btn sc-btn--primary");
        __builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        __builder.AddContent(140, "Save automatic selection");
        __builder.CloseElement();
        __builder.AddMarkupContent(141, "\n        ");
        __builder.OpenElement(142, "button");
        __builder.AddAttribute(143, "type", "button");
        __builder.AddAttribute(144, "class", "sc-btn sc-btn--ghost sc-btn--sm");
        // Reload discards unsaved edits to fields and rows, but not a typed API key.
        __builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        __builder.AddContent(146, "Reload");
        __builder.CloseElement();
        __builder.CloseElement();
        // role="status" marks the message as a live status region for assistive technology.
        if (_status is not null)
        {
            __builder.OpenElement(147, "p");
            __builder.AddAttribute(148, "class", "sc-muted");
            __builder.AddAttribute(149, "role", "status");
            __builder.AddContent(150, _status);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
