/*
 * Renders the settings page as one render tree: a title, a header whose link goes back to the
 * originating session or to the home route, a status notice, an ask bar, a search box, and a stack
 * of SettingsDialog sections, the later ones inside a collapsible Advanced block. Each section
 * gets the same OpenDialog callback, a fixed Id and the live _settingsSearch text as its Filter,
 * and most also get the shared _message and _messageIsError pair. Inputs write straight into the
 * component's private fields. Explicit Save buttons call async handlers such as SaveLanesAsync or
 * SaveRuntimeAsync.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using MileVan.App.Services;
using MileVan.Hosting;
using MileVan.Hosting.Mcp;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Services;
using SydeTor.Secrets;

namespace MileVan.App.Components.Pages;

public partial class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Runs on every render of the page and rebuilds the whole tree, which the renderer then diffs
    /// against the previous one. The integer passed first to each builder call is a sequence number
    /// that names a source position. It must stay the same for the same position across renders.
    /// The same number is reused on every pass of a loop, which is expected. When the structure
    /// changes, keep each number unique per position and ascending through the method. Otherwise
    /// the diff pairs the wrong nodes and inputs can lose their typed text or focus.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The window or tab title is set through a PageTitle component with child content. It
        // reads "Settings - " followed by DesktopHost.ApplicationTitle. Because that content is
        // rebuilt on each render, the title follows the current value of ApplicationTitle.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(2, "Settings - ");
            __builder2.AddContent(3, DesktopHost.ApplicationTitle);
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");
        __builder.OpenElement(5, "div");
        // The root div carries both page classes. Everything below, including the Advanced details
        // block near the end, is nested inside it and is closed by the last of the three
        // CloseElement calls at the end of the method.
        __builder.AddAttribute(6, "class", "sc-page sc-settings");
        __builder.OpenElement(7, "header");
        __builder.AddAttribute(8, "class", "sc-topbar");
        __builder.AddMarkupContent(9, "<div><h1 class=\"sc-topbar__title\">Settings</h1>\n            <p class=\"sc-topbar__copy\">Every setting can also be changed by asking.</p></div>\n        ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "sc-topbar__actions");
        __builder.OpenElement(12, "a");
        __builder.AddAttribute(13, "class", "sc-btn");
        // The link target depends on how the page was reached. With _returnSessionId null it goes
        // to "/", otherwise to AppNavigation.SessionUrl(_returnSessionId). For example, when the
        // page was opened from a session, the href is that session's URL and the label reads "Back
        // to session" instead of "Done". Both ternaries test the same field, so the label and the
        // target always agree.
        __builder.AddAttribute(14, "href",
                     _returnSessionId == null
                ? "/"
                : AppNavigation.SessionUrl(_returnSessionId)
        );
        __builder.AddContent(15,
                     _returnSessionId == null
                ? "Done"
                : "Back to session"
        );
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The top notice appears only while _message is non-null. The same text and its error flag
        // are also passed as Message and IsError to the sections below, so one status can show
        // here and inside a section at once. The class switches between error and info styling,
        // and role="status" lets assistive technology announce changes.
        if (_message is not null)
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "sc-notice " + (_messageIsError ? "sc-notice--error" : "sc-notice--info"));
            __builder.AddAttribute(18, "role", "status");
            __builder.AddContent(19, _message);
            __builder.CloseElement();
        }
        // The AskBar receives only a label, a placeholder and the SettingExamples list as
        // parameters. This page passes it no callback.
        __builder.OpenComponent<global::MileVan.App.Components.Shared.AskBar>(20);
        __builder.AddComponentParameter(21, "Label", (object)"Change a setting by asking");
        __builder.AddComponentParameter(22, "Placeholder", (object)"Describe a change, such as “ask before risky actions”");
        __builder.AddComponentParameter(23, "Examples", (object)(SettingExamples));
        __builder.CloseComponent();
        __builder.AddMarkupContent(24, "\n    ");
        __builder.OpenElement(25, "input");
        __builder.AddAttribute(26, "id", "sc-settings-search");
        __builder.AddAttribute(27, "class", "sc-input sc-settings-search");
        __builder.AddAttribute(28, "type", "search");
        __builder.AddAttribute(29, "aria-label", "Find a setting");
        __builder.AddAttribute(30, "placeholder", "Find a setting");
        __builder.AddAttribute(31, "value", _settingsSearch);
        // The search box binds on oninput rather than onchange, so _settingsSearch changes on
        // every keystroke and each SettingsDialog gets the new Filter at once. The same field also
        // forces the Advanced details block open while it holds non-whitespace text, so matches
        // inside the collapsed sections can be seen without expanding anything.
        __builder.AddAttribute(32, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _settingsSearch = __value, _settingsSearch));
        // SetUpdatesAttributeName tells the renderer that this event handler updates the element's
        // value attribute. The renderer then records the typed value as current and does not
        // overwrite what the user is typing on the next render.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n    ");
        // This list holds the sections shown outside the Advanced block. It is closed just before
        // the details element opens, so any section added before that close stays in the visible
        // list, and any section added after it sits behind the Advanced summary.
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "sc-settings-list");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(36);
        __builder.AddComponentParameter(37, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(38, "Id", (object)"models");
        __builder.AddComponentParameter(39, "Title", (object)"Models and defaults");
        __builder.AddComponentParameter(40, "Description", (object)"Starting provider, model and reasoning.");
        __builder.AddComponentParameter(41, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(42, "Message", (object)(_message));
        __builder.AddComponentParameter(43, "IsError", (object)(_messageIsError));
        // The section summary shows Prefs.DefaultModel. When that preference is null it shows "Use
        // configured defaults" instead, so a collapsed section always has some text beside its
        // title.
        __builder.AddComponentParameter(44, "Summary", (object)(Prefs.DefaultModel ?? "Use configured defaults"));
        __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(46, "section");
            __builder2.AddAttribute(47, "class", "sc-card");
            __builder2.OpenElement(48, "div");
            __builder2.AddAttribute(49, "class", "sc-row");
            __builder2.OpenElement(50, "div");
            __builder2.AddAttribute(51, "class", "sc-field");
            __builder2.AddMarkupContent(52, "<span class=\"sc-field__label\">Default provider for new sessions</span>\n                ");
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.ProviderPicker>(53);
            __builder2.AddComponentParameter(54, "Label", (object)"Default provider for new sessions");
            // The provider picker shows _defaultModelLane. IncludeAutomatic adds an extra entry
            // labelled "Use the configured default". When the lane field is null or empty, the
            // model field and the model list further down are not rendered.
            __builder2.AddComponentParameter(55, "Value", (object)(_defaultModelLane));
            // The picker reports a plain string, but DefaultModelLaneChangedAsync is called with a
            // ChangeEventArgs whose Value is that string. This lets the same handler shape serve
            // this callback. For example, picking a lane named "api" calls
            // DefaultModelLaneChangedAsync with Value set to "api".
            __builder2.AddComponentParameter(56, "ValueChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string name) => DefaultModelLaneChangedAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = name })));
            // The Lanes list is rebuilt from AvailableLanes() on every render and copied into an
            // array, so the picker receives a fixed IReadOnlyList for that render.
            // AvailableLanes() is called again, separately, for the reasoning picker and for the
            // no-models hint. Each call site gets its own enumeration.
            __builder2.AddComponentParameter(57, "Lanes", (object)((IReadOnlyList<CodingLane>)AvailableLanes().ToArray()));
            __builder2.AddComponentParameter(58, "IncludeAutomatic", (object)true);
            __builder2.AddComponentParameter(59, "AutomaticLabel", (object)"Use the configured default");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            // The model field, the refresh button, the status text and the suggestion list exist
            // only once a provider lane is chosen. When _defaultModelLane is null or empty, only
            // the provider picker and the reasoning picker remain. Rendering never changes
            // _defaultModel, so it keeps its last value while hidden.
            if (!string.IsNullOrEmpty(_defaultModelLane))
            {
                __builder2.OpenElement(60, "div");
                __builder2.AddAttribute(61, "class", "sc-field");
                __builder2.AddMarkupContent(62, "<label class=\"sc-field__label\" for=\"sc-default-model\">Model</label>\n                    ");
                __builder2.OpenElement(63, "input");
                __builder2.AddAttribute(64, "id", "sc-default-model");
                __builder2.AddAttribute(65, "class", "sc-input sc-input--mono");
                // The list attribute links this input to the datalist with id "sc-default-models"
                // a few elements below. The browser offers each name in _defaultModels as a
                // suggestion and still accepts any typed model name. The two id strings must stay
                // identical for the suggestions to appear.
                __builder2.AddAttribute(66, "list", "sc-default-models");
                __builder2.AddAttribute(67, "value", _defaultModel);
                // This binding fires on onchange, so _defaultModel changes only when the field
                // commits (on blur or Enter), not on each keystroke. The ReasoningPicker below
                // writes the same field through its ModelChanged callback, so either control can
                // set the model.
                __builder2.AddAttribute(68, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _defaultModel = __value, _defaultModel));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(69, "\n                    ");
                __builder2.OpenElement(70, "button");
                __builder2.AddAttribute(71, "type", "button");
                __builder2.AddAttribute(72, "class", "sc-btn sc-btn--sm");
                // While _defaultModelsLoading is true, this button is disabled and the status span
                // shows "Loading models…" in place of _defaultModelStatus, so a second refresh
                // cannot be started here during a load. The favourites control further down is
                // disabled by the same flag.
                __builder2.AddAttribute(73, "disabled", _defaultModelsLoading);
                __builder2.AddAttribute(74, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshDefaultModelsAsync));
                __builder2.AddContent(75, "Refresh models");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(76, "\n                    ");
                __builder2.OpenElement(77, "span");
                __builder2.AddAttribute(78, "class", "sc-muted");
                __builder2.AddAttribute(79, "role", "status");
                // The status span has role="status". Its text switches between the loading message
                // and _defaultModelStatus, so screen readers hear when a load starts and what it
                // reported when it ends.
                __builder2.AddContent(80, _defaultModelsLoading ? "Loading models…" : _defaultModelStatus);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(81, "\n                    ");
                __builder2.OpenElement(82, "datalist");
                __builder2.AddAttribute(83, "id", "sc-default-models");
                // Each entry in _defaultModels becomes one option that carries only a value
                // attribute. An empty collection leaves the datalist empty, and the input then
                // behaves as a plain text field with no suggestions.
                foreach (var model in _defaultModels)
                {
                    __builder2.OpenElement(84, "option");
                    __builder2.AddAttribute(85, "value", model);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.ReasoningPicker>(86);
            // The reasoning picker gets the CodingLane whose Name equals _defaultModelLane. The ==
            // comparison is ordinal and case-sensitive, so "Api" does not match "api". When no
            // lane is chosen, or the chosen name is no longer available, FirstOrDefault yields
            // null and the picker receives no lane.
            __builder2.AddComponentParameter(87, "Lane", (object)(AvailableLanes().FirstOrDefault(l => l.Name == _defaultModelLane)));
            __builder2.AddComponentParameter(88, "Workspace", (object)(State.Workspace));
            __builder2.AddComponentParameter(89, "Models", (object)(_defaultModelDetails));
            __builder2.AddComponentParameter(90, "Model", (object)(_defaultModel));
            // ModelChanged uses an inferred callback that only assigns the new string to
            // _defaultModel. Because the callback's receiver is this component, the page
            // re-renders afterwards and the text input above shows the model picked here.
            __builder2.AddComponentParameter(91, "ModelChanged", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _defaultModel = __value, _defaultModel)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(92, "\n            ");
            __builder2.OpenElement(93, "button");
            __builder2.AddAttribute(94, "type", "button");
            __builder2.AddAttribute(95, "class", "sc-btn sc-btn--primary");
            // Save defaults calls SaveDefaultModelAsync, and Reload calls LoadDefaultModel.
            // Neither button is disabled while models are loading or while _busy is set, unlike
            // the refresh button above.
            __builder2.AddAttribute(96, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveDefaultModelAsync));
            __builder2.AddContent(97, "Save defaults");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(98, "\n            ");
            __builder2.OpenElement(99, "button");
            __builder2.AddAttribute(100, "type", "button");
            __builder2.AddAttribute(101, "class", "sc-btn sc-btn--ghost sc-btn--sm");
            __builder2.AddAttribute(102, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadDefaultModel));
            __builder2.AddContent(103, "Reload");
            __builder2.CloseElement();
            // The "Use current session selections" button is offered only when the page knows the
            // session it came from. That is the same _returnSessionId that drives the header link
            // and its label.
            if (_returnSessionId is not null)
            {
                __builder2.OpenElement(104, "button");
                __builder2.AddAttribute(105, "type", "button");
                __builder2.AddAttribute(106, "class", "sc-btn");
                __builder2.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, UseSessionModelAsDefaultAsync));
                __builder2.AddContent(108, "Use current session selections");
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(109, "\n        ");
            __builder2.OpenElement(110, "p");
            __builder2.AddAttribute(111, "class", "sc-muted");
            __builder2.AddContent(112, "New sessions start with this model. Existing sessions keep their selection. ");
            // The no-models hint is added inside the same paragraph, after the fixed sentence. It
            // appears only when AvailableLanes() yields nothing, which is also when the picker
            // above offers only its automatic entry.
            if (!AvailableLanes().Any())
            {
                __builder2.AddMarkupContent(113, "<span>No available models were found. Check your installed subscription or saved provider.</span>");
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(114, "\n        ");
            __builder2.OpenElement(115, "div");
            __builder2.AddAttribute(116, "class", "sc-settings-model-favorites");
            __builder2.OpenComponent<global::SydeTor.Chat.Components.ChatModelFavorites>(117);
            // The favourites control gets the current provider and model as DefaultModelFavorite,
            // the saved list _defaultFavorites, and the error text _defaultFavoritesError. Edits
            // to the list go to ChangeDefaultFavoriteAsync. Picking a favourite goes to
            // ChooseDefaultFavoriteAsync.
            __builder2.AddComponentParameter(118, "Current", (object)(DefaultModelFavorite));
            __builder2.AddComponentParameter(119, "Favorites", (object)(_defaultFavorites));
            __builder2.AddComponentParameter(120, "OnChange", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::SydeTor.Abstractions.LlmRouting.ModelFavoriteChange>(this, ChangeDefaultFavoriteAsync));
            __builder2.AddComponentParameter(121, "OnSelect", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::SydeTor.Abstractions.LlmRouting.ModelFavorite>(this, ChooseDefaultFavoriteAsync));
            // The availability test is passed as the method group DefaultFavoriteAvailable wrapped
            // in Func<ModelFavorite, bool>. The control calls back into this page for each
            // favourite it wants to check, and the answer comes from the page's own method each
            // time.
            __builder2.AddComponentParameter(122, "IsAvailable", (object)new Func<ModelFavorite, bool>(DefaultFavoriteAvailable));
            __builder2.AddComponentParameter(123, "Disabled", (object)(_defaultModelsLoading));
            __builder2.AddComponentParameter(124, "Error", (object)(_defaultFavoritesError));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(125, "\n            ");
            __builder2.OpenElement(126, "p");
            __builder2.AddAttribute(127, "class", "sc-muted");
            __builder2.AddContent(128, "Pins save immediately and appear in the chat model popup.");
            // When DefaultModelFavorite is null, the note adds a hint to choose a provider and
            // model first. That is the case where there is nothing current to pin.
            if (DefaultModelFavorite is null)
            {
                __builder2.AddContent(129, " Choose a provider and model above to pin one.");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(130, "\n");
            // The decision-selection panel gets no parameters from this page. It sits inside the
            // models section, so it is filtered, opened and closed together with that section.
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.DecisionSelectionSettingsPanel>(131);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(132, "\n    ");
        // The providers section holds a model-sources panel and two cards, one for subscription
        // CLIs and one for cloud API keys. Saving in the panel calls SourcesChangedAsync, which is
        // the same handler the local-models panel in the Advanced block uses.
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(133);
        __builder.AddComponentParameter(134, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(135, "Id", (object)"providers");
        __builder.AddComponentParameter(136, "Title", (object)"Providers and API keys");
        __builder.AddComponentParameter(137, "Description", (object)"Connect a cloud provider or model server.");
        __builder.AddComponentParameter(138, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(139, "Message", (object)(_message));
        __builder.AddComponentParameter(140, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(141, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.ModelSourcesPanel>(142);
            __builder2.AddComponentParameter(143, "OnSaved", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, SourcesChangedAsync));
            // StartWithCustomEndpoint is true only when ProviderSource equals "custom", ignoring
            // case. The static two-argument string.Equals accepts a null ProviderSource and
            // returns false for it. For example, "Custom" and "CUSTOM" both open the panel on the
            // custom endpoint, while null or "cloud" do not.
            __builder2.AddComponentParameter(144, "StartWithCustomEndpoint", (object)(
                                          string.Equals(
                            ProviderSource,
                            "custom",
                            StringComparison.OrdinalIgnoreCase)
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(145, "\n\n    ");
            __builder2.OpenElement(146, "section");
            __builder2.AddAttribute(147, "class", "sc-card");
            __builder2.OpenElement(148, "div");
            __builder2.AddAttribute(149, "class", "sc-row sc-row--between");
            __builder2.AddMarkupContent(150, "<div><h2 class=\"sc-card__title\">Subscription CLIs</h2>\n                <p class=\"sc-card__copy\">Install and sign in to subscription coding CLIs directly. They use your existing subscription and need no API key.</p></div>\n            ");
            __builder2.OpenElement(151, "button");
            __builder2.AddAttribute(152, "type", "button");
            __builder2.AddAttribute(153, "class", "sc-btn sc-btn--sm");
            // The "Check status" button is disabled while either _busy or _cliBusy is set. Its
            // label reads "Checking…" while _cliChecking is true. The Install and Sign in buttons
            // in each row below are disabled by the same pair of flags, so no CLI action can start
            // while another one is running.
            __builder2.AddAttribute(154, "disabled", _busy || _cliBusy);
            __builder2.AddAttribute(155, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CheckCliStatusesAsync));
            __builder2.AddContent(156, _cliChecking ? "Checking…" : "Check status");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(157, "\n        ");
            __builder2.OpenElement(158, "div");
            __builder2.AddAttribute(159, "class", "sc-list");
            // One row is built per entry of CodingLaneDiscovery.SubscriptionCliLanes. Each row's
            // state comes from _cliEntries, keyed by ProviderName. When no entry exists,
            // TryGetValue leaves entry null, and every flag derived below has a fallback for that
            // case.
            foreach (var target in CodingLaneDiscovery.SubscriptionCliLanes)
            {
                _cliEntries.TryGetValue(target.ProviderName, out var entry);
                // Without an entry, installation is decided by CodingLaneDiscovery.IsCliInstalled
                // for the provider, and ready and needsLogin default to false. So while no status
                // entry exists, a row can show "Installed" but never "Ready" or "Sign in needed".
                var installed = entry?.IsInstalled ?? CodingLaneDiscovery.IsCliInstalled(target.ProviderName);
                var ready = entry?.IsReady ?? false;
                var needsLogin = entry?.NeedsLogin ?? false;
                // Only the row whose ProviderName equals _installingCliProvider shows
                // "Installing…" on its Install button. When that field is null, no row matches and
                // every Install button shows its normal label.
                var installing = _installingCliProvider == target.ProviderName;
                __builder2.OpenElement(160, "div");
                __builder2.AddAttribute(161, "class", "sc-list__row sc-key-row");
                __builder2.OpenElement(162, "span");
                __builder2.AddAttribute(163, "class", "sc-list__label");
                __builder2.OpenElement(164, "strong");
                // The row label shows the display name in bold, followed by the lane's
                // NativeLaneName in a muted monospace span, so one CLI can be matched to the lane
                // name used elsewhere on the page.
                __builder2.AddContent(165, target.DisplayName);
                __builder2.CloseElement();
                __builder2.AddContent(166, " ");
                __builder2.OpenElement(167, "span");
                __builder2.AddAttribute(168, "class", "sc-muted sc-mono");
                __builder2.AddContent(169, target.NativeLaneName);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The chip follows a fixed priority: Ready, then Sign in needed, then Installed,
                // then Not installed. An entry that reports both IsReady and NeedsLogin therefore
                // shows Ready, and a row with no entry can only reach the last two branches.
                if (ready)
                {
                    __builder2.AddMarkupContent(170, "<span class=\"sc-chip sc-chip--ok\">Ready</span>");
                }
                else if (needsLogin)
                {
                    __builder2.AddMarkupContent(171, "<span class=\"sc-chip sc-chip--warn\">Sign in needed</span>");
                }
                else if (installed)
                {
                    __builder2.AddMarkupContent(172, "<span class=\"sc-chip sc-chip--ok\">Installed</span>");
                }
                else
                {
                    __builder2.AddMarkupContent(173, "<span class=\"sc-chip\">Not installed</span>");
                }
                // The version span appears only when the entry has a non-blank Status.Version. For
                // a missing entry the null-conditional read yields null, which IsNullOrWhiteSpace
                // treats as blank. So the entry! dereference inside the block is reached only when
                // an entry exists.
                if (!string.IsNullOrWhiteSpace(entry?.Status.Version))
                {
                    __builder2.OpenElement(174, "span");
                    __builder2.AddAttribute(175, "class", "sc-muted sc-mono");
                    __builder2.AddContent(176, entry!.Status.Version);
                    __builder2.CloseElement();
                }
                // Install is offered when the CLI is not installed, or when the entry's stage is
                // NotInstalled or InstallFailed even though installed is true. Three traces: no
                // entry and IsCliInstalled false gives Install. No entry and IsCliInstalled true
                // makes the stage test see null, which matches neither value, so the row falls
                // through to Sign in because ready is false. An installed entry whose stage is
                // InstallFailed still shows Install.
                var showInstall = !installed
                    || entry?.Status.Stage is SubscriptionCliStage.NotInstalled or SubscriptionCliStage.InstallFailed;
                if (showInstall)
                {
                    __builder2.OpenElement(177, "button");
                    __builder2.AddAttribute(178, "type", "button");
                    __builder2.AddAttribute(179, "class", "sc-btn sc-btn--primary sc-btn--sm");
                    __builder2.AddAttribute(180, "disabled", _busy || _cliBusy);
                    // The click lambda captures the loop's target. A foreach variable is a fresh
                    // variable on each iteration, so every Install button installs the CLI of its
                    // own row, not the last one in the list.
                    __builder2.AddAttribute(181, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => InstallSubscriptionCliAsync(target)));
                    __builder2.AddContent(182, installing ? "Installing…" : "Install");
                    __builder2.CloseElement();
                }
                else if (!ready)
                {
                    __builder2.OpenElement(183, "button");
                    __builder2.AddAttribute(184, "type", "button");
                    __builder2.AddAttribute(185, "class", "sc-btn sc-btn--sm");
                    __builder2.AddAttribute(186, "disabled", _busy || _cliBusy);
                    // Sign in is shown for CLIs that are installed, have no Install button and are
                    // not ready. That covers both the "Sign in needed" and the plain "Installed"
                    // chips. A ready CLI gets no button at all.
                    __builder2.AddAttribute(187, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => StartSubscriptionCliLoginAsync(target)));
                    __builder2.AddMarkupContent(188, "\n                            Sign in\n                        ");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            // The progress line sits outside the loop and is shared by all rows. It renders only
            // for non-blank _cliProgress and has role="status", so updates are announced.
            if (!string.IsNullOrWhiteSpace(_cliProgress))
            {
                __builder2.OpenElement(189, "p");
                __builder2.AddAttribute(190, "class", "sc-muted");
                __builder2.AddAttribute(191, "role", "status");
                __builder2.AddContent(192, _cliProgress);
                __builder2.CloseElement();
            }
            __builder2.OpenElement(193, "p");
            __builder2.AddAttribute(194, "class", "sc-muted");
            // The active-lanes line needs a loaded workspace. When State.Workspace is null, the
            // paragraph is rendered empty. Otherwise it lists lanes that are native or whose
            // Provider passes SubscriptionCliProviders.IsSubscriptionCliProvider, and it shows a
            // hint when the filtered list is empty.
            if (State.Workspace != null)
            {
                var cliLanes = State.Workspace.Lanes
                    .Where(l => l.IsNative || SubscriptionCliProviders.IsSubscriptionCliProvider(l.Provider)).ToList();
                if (cliLanes.Count > 0)
                {
                    __builder2.AddMarkupContent(195, "<span>Active CLI lanes: </span>");
                    foreach (var lane in cliLanes)
                    {
                        // While NativeOff is set, a native lane gets the off chip and
                        // NativeApprovalNote as its tooltip. Otherwise the lane gets the ok chip
                        // and a null title, and the renderer leaves out an attribute whose value
                        // is null.
                        var native = NativeOff && lane.IsNative;
                        __builder2.OpenElement(196, "span");
                        __builder2.AddAttribute(197, "class", "sc-chip " + (native ? "sc-chip--off" : "sc-chip--ok"));
                        __builder2.AddAttribute(198, "title", native ? NativeApprovalNote : null);
                        __builder2.AddContent(199, lane.Name);
                        __builder2.CloseElement();
                    }
                }
                else
                {
                    __builder2.AddMarkupContent(200, "<span>No CLI lanes active yet. Install a CLI above to add its lane automatically.</span>");
                }
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(201, "\n\n    ");
            __builder2.OpenElement(202, "section");
            __builder2.AddAttribute(203, "class", "sc-card");
            __builder2.AddMarkupContent(204, "<h2 class=\"sc-card__title\">Cloud API keys</h2>\n        ");
            __builder2.AddMarkupContent(205, "<p class=\"sc-card__copy\">Paste an API key for each cloud provider you want to use. Keys are stored in the protected vault on this computer and never shown again.</p>\n        ");
            __builder2.OpenElement(206, "div");
            __builder2.AddAttribute(207, "class", "sc-list");
            // One row is built per name in SetupStatus.ApiKeyProviders. The name serves as the
            // visible label and as the key into both _keyStatus and _keyInputs, so these
            // dictionaries must use the same spelling as that list.
            foreach (var provider in SetupStatus.ApiKeyProviders)
            {
                __builder2.OpenElement(208, "div");
                __builder2.AddAttribute(209, "class", "sc-list__row sc-key-row");
                __builder2.OpenElement(210, "span");
                __builder2.AddAttribute(211, "class", "sc-list__label");
                __builder2.OpenElement(212, "strong");
                __builder2.AddContent(213, provider);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // A provider missing from _keyStatus counts as not set, just like one mapped to
                // false. Only a true entry shows "Key set" and, further down the row, the remove
                // button, which tests the dictionary the same way.
                if (_keyStatus.TryGetValue(provider, out var has) && has)
                {
                    __builder2.AddMarkupContent(214, "<span class=\"sc-chip sc-chip--ok\">Key set</span>");
                }
                else
                {
                    __builder2.AddMarkupContent(215, "<span class=\"sc-chip\">Not set</span>");
                }
                __builder2.OpenElement(216, "input");
                __builder2.AddAttribute(217, "type", "password");
                __builder2.AddAttribute(218, "class", "sc-input");
                __builder2.AddAttribute(219, "autocomplete", "off");
                __builder2.AddAttribute(220, "placeholder", "Paste API key");
                // The password field reads its text through KeyInput(provider) and writes it to
                // _keyInputs[provider] on every input event, so keys typed for different providers
                // stay apart in one dictionary. A null event value is stored as an empty string.
                // The indexer assignment adds the provider's entry on the first keystroke.
                __builder2.AddAttribute(221, "value", KeyInput(provider));
                __builder2.AddAttribute(222, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) =>
                                    _keyInputs[provider] = e.Value?.ToString() ?? string.Empty));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(223, "\n                    ");
                __builder2.OpenElement(224, "button");
                __builder2.AddAttribute(225, "type", "button");
                __builder2.AddAttribute(226, "class", "sc-btn sc-btn--sm");
                // Save passes only the row's provider name to SaveKeyAsync. The typed key is not
                // an argument of the call, and the lambda captures the foreach variable, which is
                // fresh for each row.
                __builder2.AddAttribute(227, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveKeyAsync(provider)));
                __builder2.AddContent(228, "Save");
                __builder2.CloseElement();
                if (_keyStatus.TryGetValue(provider, out var hasKey) && hasKey)
                {
                    __builder2.OpenElement(229, "button");
                    __builder2.AddAttribute(230, "type", "button");
                    __builder2.AddAttribute(231, "class", "sc-btn sc-btn--sm sc-btn--danger");
                    __builder2.AddAttribute(232, "title", "Remove key");
                    // The remove button exists only when the key is set. ClearKeyAsync receives
                    // just the provider name, captured per row like the Save button's.
                    __builder2.AddAttribute(233, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ClearKeyAsync(provider)));
                    __builder2.AddMarkupContent(234, "✕");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(235, "\n        ");
            __builder2.AddMarkupContent(236, "<p class=\"sc-muted\">\n            Subscription tools (Claude Code, Codex, Gemini CLI, Grok Build CLI) sign in through their own command line and need no key here.\n        </p>");
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(237, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(238);
        __builder.AddComponentParameter(239, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(240, "Id", (object)"behavior");
        __builder.AddComponentParameter(241, "Title", (object)"Appearance and permissions");
        __builder.AddComponentParameter(242, "Description", (object)"Text size, reasoning display, editor and approvals.");
        __builder.AddComponentParameter(243, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(244, "Message", (object)(_message));
        __builder.AddComponentParameter(245, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(246, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(247, "section");
            __builder2.AddAttribute(248, "class", "sc-card");
            __builder2.OpenElement(249, "div");
            __builder2.AddAttribute(250, "class", "sc-list");
            __builder2.OpenElement(251, "div");
            __builder2.AddAttribute(252, "class", "sc-list__row");
            __builder2.OpenElement(253, "div");
            __builder2.AddAttribute(254, "class", "sc-field");
            __builder2.AddMarkupContent(255, "<label class=\"sc-field__label\" for=\"sc-permission-mode\">Permission mode</label>\n                    ");
            __builder2.OpenElement(256, "select");
            __builder2.AddAttribute(257, "id", "sc-permission-mode");
            __builder2.AddAttribute(258, "class", "sc-select");
            // The select shows CodingPermissionPolicy.Name(Prefs.Mode). That string must equal one
            // of the option values "auto", "ask-risky" or "ask" for the browser to select it. The
            // change handler passes the raw event value to SetMode instead of binding a field, so
            // turning the chosen string back into a mode happens in SetMode.
            __builder2.AddAttribute(259, "value", CodingPermissionPolicy.Name(Prefs.Mode));
            __builder2.AddAttribute(260, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) => SetMode(e.Value)));
            __builder2.OpenElement(261, "option");
            __builder2.AddAttribute(262, "value", "auto");
            __builder2.AddContent(263, "Auto: everything runs");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(264, "\n                        ");
            __builder2.OpenElement(265, "option");
            __builder2.AddAttribute(266, "value", "ask-risky");
            __builder2.AddContent(267, "Ask before risky actions");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(268, "\n                        ");
            __builder2.OpenElement(269, "option");
            __builder2.AddAttribute(270, "value", "ask");
            __builder2.AddContent(271, "Ask before every action");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(272, "\n                ");
            __builder2.OpenElement(273, "p");
            __builder2.AddAttribute(274, "class", "sc-muted sc-note");
            // The note is built from three parts: ModeNote for the current mode, a fixed sentence
            // about agents, and NativeApprovalNote with a leading space only when NativeOff is
            // set. With NativeOff false, the third part is the empty string and the note ends
            // after the agent sentence.
            __builder2.AddContent(275, ModeNote(Prefs.Mode));
            __builder2.AddContent(276, " Agents a session starts use at least that session's mode.");
            __builder2.AddContent(277, NativeOff ? " " + NativeApprovalNote : "");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(278, "\n                ");
            __builder2.OpenElement(279, "div");
            __builder2.AddAttribute(280, "class", "sc-muted sc-note");
            __builder2.AddMarkupContent(281, "<span>Always allow: </span>");
            // The allow and deny lists are formatted by RuleList from _permissionRules.Allow and
            // _permissionRules.Deny. The file path shown in the expandable help comes from
            // SettingsFile.Path instead of fixed text.
            __builder2.AddContent(282, RuleList(_permissionRules.Allow));
            __builder2.AddMarkupContent(283, "\n                    ");
            __builder2.AddMarkupContent(284, "<span> · Never allow: </span>");
            __builder2.AddContent(285, RuleList(_permissionRules.Deny));
            __builder2.AddMarkupContent(286, "\n                    ");
            __builder2.AddMarkupContent(287, "<div>Ask the agent to add a rule, such as “always allow git commit”. Deny always wins; allowed tools skip the prompt.</div>\n                    ");
            __builder2.OpenElement(288, "details");
            __builder2.AddMarkupContent(289, "<summary>Edit the file directly</summary>");
            __builder2.OpenElement(290, "div");
            __builder2.AddMarkupContent(291, "<code>Coding:Permissions:Allow</code> / ");
            __builder2.AddMarkupContent(292, "<code>Deny</code> (tool-id globs such as ");
            __builder2.AddMarkupContent(293, "<code>git.commit</code> or ");
            __builder2.AddMarkupContent(294, "<code>shell.*</code>) in ");
            __builder2.OpenElement(295, "code");
            __builder2.AddContent(296, SettingsFile.Path);
            __builder2.CloseElement();
            __builder2.AddContent(297, ".");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            // The repository block renders only when _repositoryRules is non-null and its Exists
            // is true. The property pattern both tests for null and binds the value to repoRules.
            // The button lambdas below capture repoRules, which is the instance this render saw.
            if (_repositoryRules is { Exists: true } repoRules)
            {
                __builder2.OpenElement(298, "div");
                __builder2.AddAttribute(299, "class", "sc-muted sc-note");
                __builder2.AddMarkupContent(300, "<span>Repository deny (always applied): </span>");
                __builder2.AddContent(301, RuleList(repoRules.Deny));
                __builder2.AddMarkupContent(302, "\n                        ");
                __builder2.AddMarkupContent(303, "<span> · Repository allow: </span>");
                __builder2.AddContent(304, RuleList(repoRules.Allow));
                // The approval chip and its buttons appear only when the repository has allow
                // rules. With only deny rules there is nothing to approve, so just the two lists,
                // the help text and any problems show.
                if (repoRules.Allow.Count > 0)
                {
                    __builder2.OpenElement(305, "span");
                    __builder2.AddAttribute(306, "class", "sc-chip " + (repoRules.Approved ? "sc-chip--ok" : "sc-chip--warn"));
                    __builder2.AddContent(307, repoRules.Approved ? "allowed" : "not allowed");
                    __builder2.CloseElement();
                    // NeedsApproval is checked first and gets an Allow button that calls
                    // DecideRepositoryRulesAsync(repoRules, true). Otherwise, an approved set gets
                    // a Revoke button that passes false. When neither holds, no button shows, only
                    // the "not allowed" chip. Both buttons are disabled while _busy.
                    if (repoRules.NeedsApproval)
                    {
                        __builder2.OpenElement(308, "button");
                        __builder2.AddAttribute(309, "type", "button");
                        __builder2.AddAttribute(310, "class", "sc-btn sc-btn--sm");
                        __builder2.AddAttribute(311, "disabled", _busy);
                        __builder2.AddAttribute(312, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DecideRepositoryRulesAsync(repoRules, true)));
                        __builder2.AddContent(313, "Allow");
                        __builder2.CloseElement();
                    }
                    else if (repoRules.Approved)
                    {
                        __builder2.OpenElement(314, "button");
                        __builder2.AddAttribute(315, "type", "button");
                        __builder2.AddAttribute(316, "class", "sc-btn sc-btn--sm");
                        __builder2.AddAttribute(317, "disabled", _busy);
                        __builder2.AddAttribute(318, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DecideRepositoryRulesAsync(repoRules, false)));
                        __builder2.AddContent(319, "Revoke");
                        __builder2.CloseElement();
                    }
                }
                __builder2.AddMarkupContent(320, "<div>From <code>.milevan/settings.json</code> or <code>.claude/settings.json</code> in the open repository (<code>permissions.allow</code> / <code>deny</code>). Deny rules always apply; allow rules apply only after you allow that exact content, and any change asks again.</div>");
                // Each string in repoRules.Problems gets its own div, followed by
                // _repositoryRulesError when that is non-null. Both sit inside the repository
                // block, so neither shows while _repositoryRules is null or its Exists is false.
                foreach (var problem in repoRules.Problems)
                {
                    __builder2.OpenElement(321, "div");
                    __builder2.AddContent(322, problem);
                    __builder2.CloseElement();
                }
                if (_repositoryRulesError != null)
                {
                    __builder2.OpenElement(323, "div");
                    __builder2.AddContent(324, _repositoryRulesError);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(325, "\n            ");
            __builder2.OpenElement(326, "div");
            __builder2.AddAttribute(327, "class", "sc-list__row");
            __builder2.OpenElement(328, "label");
            __builder2.AddAttribute(329, "class", "sc-field");
            __builder2.AddMarkupContent(330, "<span class=\"sc-field__label\">Theme</span>\n                    ");
            __builder2.OpenElement(331, "select");
            __builder2.AddAttribute(332, "class", "sc-select");
            __builder2.AddAttribute(333, "aria-label", "Theme");
            // The theme select shows Prefs.Theme and hands the whole ChangeEventArgs to SetTheme.
            // The option values "system", "light" and "dark" are the only strings the select can
            // send, and Prefs.Theme must hold one of them for an option to appear selected.
            __builder2.AddAttribute(334, "value", Prefs.Theme);
            __builder2.AddAttribute(335, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, SetTheme));
            __builder2.OpenElement(336, "option");
            __builder2.AddAttribute(337, "value", "system");
            __builder2.AddContent(338, "System");
            __builder2.CloseElement();
            __builder2.OpenElement(339, "option");
            __builder2.AddAttribute(340, "value", "light");
            __builder2.AddContent(341, "Light");
            __builder2.CloseElement();
            __builder2.OpenElement(342, "option");
            __builder2.AddAttribute(343, "value", "dark");
            __builder2.AddContent(344, "Dark");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(345, "\n            ");
            __builder2.OpenElement(346, "div");
            __builder2.AddAttribute(347, "class", "sc-list__row");
            __builder2.OpenElement(348, "label");
            __builder2.AddAttribute(349, "class", "sc-toggle");
            __builder2.OpenElement(350, "input");
            __builder2.AddAttribute(351, "type", "checkbox");
            __builder2.AddAttribute(352, "checked", Prefs.ShowReasoning);
            // A checkbox change event carries a bool, so casting e.Value is how the new state
            // reaches UpdatePref. UpdatePref receives a lambda that sets ShowReasoning on the
            // preferences object it is given. The same pattern is used for CompactGoalReceipts in
            // the data section.
            __builder2.AddAttribute(353, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) => UpdatePref(p => p.ShowReasoning = (bool)e.Value!)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(354, "\n                    <span class=\"sc-toggle__track\"></span>\n                    ");
            __builder2.AddMarkupContent(355, "<span>Show the model's reasoning when available</span>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(356, "\n            ");
            __builder2.OpenElement(357, "div");
            __builder2.AddAttribute(358, "class", "sc-list__row");
            __builder2.OpenElement(359, "label");
            __builder2.AddAttribute(360, "class", "sc-field__label");
            __builder2.AddAttribute(361, "for", "sc-zoom");
            __builder2.AddContent(362, "Text size (");
            // The label formats Zoom with two decimals in the current culture, for display only.
            // The range value below uses the invariant culture because HTML range inputs expect a
            // dot as the decimal separator. For example, 1.05 would print as "1,05" under a
            // culture with a decimal comma, and the slider would not read that.
            __builder2.AddContent(363, Prefs.Zoom.ToString("0.00"));
            __builder2.AddContent(364, "x)");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(365, "\n                ");
            __builder2.OpenElement(366, "input");
            __builder2.AddAttribute(367, "id", "sc-zoom");
            __builder2.AddAttribute(368, "type", "range");
            __builder2.AddAttribute(369, "class", "sc-range");
            // The slider runs from 0.8 to 1.4 in steps of 0.05, which gives thirteen positions.
            // These limits exist only in the browser. ParseZoom decides what a submitted value
            // becomes before UpdatePref stores it.
            __builder2.AddAttribute(370, "min", "0.8");
            __builder2.AddAttribute(371, "max", "1.4");
            __builder2.AddAttribute(372, "step", "0.05");
            __builder2.AddAttribute(373, "value", Prefs.Zoom.ToString(CultureInfo.InvariantCulture));
            __builder2.AddAttribute(374, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) => UpdatePref(p => p.Zoom = ParseZoom(e.Value))));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(375, "\n            ");
            __builder2.OpenElement(376, "div");
            __builder2.AddAttribute(377, "class", "sc-list__row");
            __builder2.AddMarkupContent(378, "<label class=\"sc-field__label\" for=\"sc-editor-command\">Editor command (optional)</label>\n                ");
            __builder2.OpenElement(379, "input");
            __builder2.AddAttribute(380, "id", "sc-editor-command");
            __builder2.AddAttribute(381, "class", "sc-input sc-input--mono");
            __builder2.AddAttribute(382, "placeholder", "VS Code");
            __builder2.AddAttribute(383, "value", Prefs.EditorCommand);
            // A blank or whitespace-only editor command is stored as null, and any other text is
            // trimmed first. For example, "  cursor " is saved as "cursor", and clearing the field
            // saves null, which the note below describes as using the default editor. The
            // null-forgiving operators follow the blank check, which already rules out a null
            // value.
            __builder2.AddAttribute(384, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this,
                                      (ChangeEventArgs e) => UpdatePref(
                        p => p.EditorCommand = string.IsNullOrWhiteSpace(e.Value?.ToString())
                            ? null
                            : e.Value!.ToString()!.Trim())
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(385, "\n                ");
            __builder2.AddMarkupContent(386, "<p class=\"sc-muted sc-note\">Used by \"Open in editor\". Empty uses VS Code. A command such as <code>cursor</code> gets <code>--goto file:line:col</code>; use <code>{file}</code>, <code>{line}</code> and <code>{column}</code> for other editors.</p>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(387, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(388);
        __builder.AddComponentParameter(389, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(390, "Id", (object)"memory");
        __builder.AddComponentParameter(391, "Title", (object)"Memory");
        __builder.AddComponentParameter(392, "Description", (object)"What the agent remembers and how it learns.");
        __builder.AddComponentParameter(393, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(394, "Message", (object)(_message));
        __builder.AddComponentParameter(395, "IsError", (object)(_messageIsError));
        // The memory summary reads "On" only when both Prefs.PersonalMemoryEnabled and
        // State.MemoryOptions.Enabled are true. Either one being false shows "Off". The embedded
        // MemorySettings component gets Embedded = true as its only parameter.
        __builder.AddComponentParameter(396, "Summary", (object)(Prefs.PersonalMemoryEnabled && State.MemoryOptions.Enabled ? "On" : "Off"));
        __builder.AddAttribute(397, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::MileVan.App.Components.Pages.MemorySettings>(398);
            __builder2.AddComponentParameter(399, "Embedded", (object)true);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // The authorization-test section exists only when OperatingSystem.IsMacOS() is true. It is
        // the one section on the page that gets no Message or IsError, so the shared status text
        // is not passed to it.
        if (OperatingSystem.IsMacOS())
        {
            __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(400);
            __builder.AddComponentParameter(401, "Open", (object)(OpenDialog));
            __builder.AddComponentParameter(402, "Id", (object)"authorization-test");
            __builder.AddComponentParameter(403, "Title", (object)"Authorization test");
            __builder.AddComponentParameter(404, "Description", (object)"Try your saved Mac password in a real system prompt.");
            __builder.AddComponentParameter(405, "Filter", (object)(_settingsSearch));
            __builder.AddAttribute(406, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MileVan.App.Components.Shared.AuthorizationTestPanel>(407);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(408);
        __builder.AddComponentParameter(409, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(410, "Id", (object)"credentials");
        __builder.AddComponentParameter(411, "Title", (object)"Credentials");
        __builder.AddComponentParameter(412, "Description", (object)"Save or import passwords, tokens and keys.");
        __builder.AddComponentParameter(413, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(414, "Message", (object)(_message));
        __builder.AddComponentParameter(415, "IsError", (object)(_messageIsError));
        // The credentials summary is the count of _secrets followed by " saved", such as "3
        // saved". With an empty vault it reads "0 saved".
        __builder.AddComponentParameter(416, "Summary", (object)($"{_secrets.Count} saved"));
        __builder.AddAttribute(417, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(418, "section");
            __builder2.AddAttribute(419, "class", "sc-card");
            __builder2.AddMarkupContent(420, "<h2 class=\"sc-card__title\">Credentials</h2>\n        ");
            __builder2.OpenElement(421, "p");
            __builder2.AddAttribute(422, "class", "sc-card__copy");
            __builder2.AddMarkupContent(423, "\n            Passwords, tokens, and keys the agent may use without ever seeing them. Each value is encrypted with a key held by\n            ");
            // KeyStoreLabel is inserted into the explanation and reused on the vault chip in the
            // data section, so both places name the same key holder.
            __builder2.AddContent(424, KeyStoreLabel);
            __builder2.AddContent(425, " and stored in ");
            __builder2.AddMarkupContent(426, "<span class=\"sc-mono\">secrets.db</span>. In chat, the agent writes\n            ");
            __builder2.AddMarkupContent(427, "<span class=\"sc-mono\">{{secret:name}}</span> where a value belongs and it is filled in when the command runs.\n            You can also type ");
            __builder2.AddMarkupContent(428, "<span class=\"sc-mono\">/secret name value</span> in any session.\n        ");
            __builder2.CloseElement();
            if (!State.KeyStore.IsAvailable)
            {
                __builder2.OpenElement(429, "div");
                __builder2.AddAttribute(430, "class", "sc-notice sc-notice--error");
                __builder2.AddAttribute(431, "role", "alert");
                // This alert renders only when State.KeyStore.IsAvailable is false. The + binds
                // tighter than ?:, so the sentence about file permissions is appended only to the
                // second text. On macOS or Mac Catalyst, the alert says new credentials cannot be
                // stored. Elsewhere it says values get a plaintext marker and that folder
                // permissions are their only protection.
                __builder2.AddContent(432,
                 OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
                    ? "Encrypted credential storage is unavailable. New credentials cannot be stored until the OS keystore is available."
                    : "No OS keystore is available on this computer, so new values are stored with a plaintext marker."
                    + " File permissions on the data folder are the only protection."
                );
                __builder2.CloseElement();
            }
            // With no secrets, only "Nothing stored yet." shows and there is no button to open the
            // list. Otherwise the count and a "View saved credentials" button that calls
            // OpenCredentialsAsync appear. The dialog element below is rendered in both cases.
            if (_secrets.Count == 0)
            {
                __builder2.AddMarkupContent(433, "<p class=\"sc-muted\">Nothing stored yet.</p>");
            }
            else
            {
                __builder2.OpenElement(434, "div");
                __builder2.AddAttribute(435, "class", "sc-row");
                __builder2.OpenElement(436, "span");
                __builder2.AddAttribute(437, "class", "sc-muted");
                __builder2.AddContent(438, _secrets.Count);
                __builder2.AddContent(439, " saved credentials");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(440, "\n                ");
                __builder2.OpenElement(441, "button");
                __builder2.AddAttribute(442, "type", "button");
                __builder2.AddAttribute(443, "class", "sc-btn");
                __builder2.AddAttribute(444, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenCredentialsAsync));
                __builder2.AddContent(445, "View saved credentials");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            // The native dialog element is always in the tree but has no open attribute, so the
            // browser keeps it closed. Its reference is captured into _credentialsDialog, which is
            // assigned only after the render reaches the browser. Closing the dialog by any means
            // raises onclose, which calls ClearCredentialSearch.
            __builder2.OpenElement(446, "dialog");
            __builder2.AddAttribute(447, "id", "sc-credentials-dialog");
            __builder2.AddAttribute(448, "class", "sc-dialog");
            __builder2.AddAttribute(449, "aria-labelledby", "sc-credentials-title");
            __builder2.AddAttribute(450, "onclose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.EventArgs>(this, ClearCredentialSearch));
            __builder2.AddElementReferenceCapture(451, __value => _credentialsDialog = __value);
            __builder2.OpenElement(452, "div");
            __builder2.AddAttribute(453, "class", "sc-row sc-row--between");
            __builder2.AddMarkupContent(454, "<h2 id=\"sc-credentials-title\" class=\"sc-card__title\">Saved credentials</h2>\n                ");
            __builder2.OpenElement(455, "button");
            __builder2.AddAttribute(456, "type", "button");
            __builder2.AddAttribute(457, "class", "sc-btn");
            __builder2.AddAttribute(458, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseCredentialsAsync));
            __builder2.AddContent(459, "Close");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(460, "\n            ");
            __builder2.AddMarkupContent(461, "<p class=\"sc-muted\">Names and account hints only. Passwords and tokens stay protected.</p>\n            ");
            __builder2.AddMarkupContent(462, "<label class=\"sc-field__label\" for=\"sc-credential-search\">Search credentials</label>\n            ");
            __builder2.OpenElement(463, "input");
            __builder2.AddAttribute(464, "id", "sc-credential-search");
            __builder2.AddAttribute(465, "class", "sc-input");
            __builder2.AddAttribute(466, "type", "search");
            __builder2.AddAttribute(467, "value", _credentialSearch);
            // The credential search binds on oninput, so the table below narrows with each
            // keystroke.
            __builder2.AddAttribute(468, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _credentialSearch = __value, _credentialSearch));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(469, "\n            ");
            __builder2.OpenElement(470, "p");
            __builder2.AddAttribute(471, "class", "sc-muted");
            // FilteredSecrets() is called three times per render: for this count, for the rows and
            // for the empty-result message. Each call must give the same result for the same
            // _credentialSearch, or the count and rows disagree. The total beside it is
            // _secrets.Count, for example "2 of 5 credentials".
            __builder2.AddContent(472, FilteredSecrets().Count());
            __builder2.AddContent(473, " of ");
            __builder2.AddContent(474, _secrets.Count);
            __builder2.AddContent(475, " credentials");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(476, "\n            ");
            __builder2.OpenElement(477, "div");
            __builder2.AddAttribute(478, "class", "sc-dialog__list");
            __builder2.OpenElement(479, "table");
            __builder2.AddAttribute(480, "class", "sc-table");
            __builder2.AddMarkupContent(481, "<thead><tr><th>Name</th><th>Kind</th><th>Site</th><th>User</th><th>Last used</th><th></th></tr></thead>\n                ");
            __builder2.OpenElement(482, "tbody");
            foreach (var entry in FilteredSecrets())
            {
                __builder2.OpenElement(483, "tr");
                __builder2.OpenElement(484, "td");
                __builder2.OpenElement(485, "span");
                __builder2.AddAttribute(486, "class", "sc-mono");
                __builder2.AddContent(487, entry.Name);
                __builder2.CloseElement();
                // An entry whose IsEncrypted is false gets a "plain" chip with a tooltip. This
                // matches the warning above about storage without a keystore.
                if (!entry.IsEncrypted)
                {
                    __builder2.AddMarkupContent(488, "<span class=\"sc-chip sc-chip--warn\" title=\"Stored without OS keystore protection\">plain</span>");
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(489, "\n                            ");
                __builder2.OpenElement(490, "td");
                __builder2.AddContent(491, entry.Kind);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(492, "\n                            ");
                __builder2.OpenElement(493, "td");
                // The Site column shows SecretNames.Host(entry.Site) when that returns a value,
                // and the raw Site when it returns null. So a stored address can be shown in
                // shortened form without losing entries that have no host.
                __builder2.AddContent(494, SecretNames.Host(entry.Site) ?? entry.Site);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(495, "\n                            ");
                __builder2.OpenElement(496, "td");
                __builder2.AddContent(497, entry.UsernameHint);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(498, "\n                            ");
                __builder2.OpenElement(499, "td");
                // LastUsedUtc is nullable. A value is converted to local time and printed with the
                // "g" pattern, which is short date plus short time in the current culture. A null
                // value prints "never".
                __builder2.AddContent(500, entry.LastUsedUtc?.ToLocalTime().ToString("g") ?? "never");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(501, "\n                            ");
                __builder2.OpenElement(502, "td");
                __builder2.OpenElement(503, "button");
                __builder2.AddAttribute(504, "type", "button");
                __builder2.AddAttribute(505, "class", "sc-btn sc-btn--sm sc-btn--danger");
                __builder2.AddAttribute(506, "title", "Delete");
                __builder2.AddAttribute(507, "aria-label", "Delete secret");
                // The delete lambda captures the row's entry from the foreach, a fresh variable
                // per iteration. It passes only entry.Name to DeleteSecretAsync.
                __builder2.AddAttribute(508, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteSecretAsync(entry.Name)));
                __builder2.AddMarkupContent(509, "✕");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            if (!FilteredSecrets().Any())
            {
                __builder2.AddMarkupContent(510, "<p class=\"sc-muted\">No matching credentials.</p>");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(511, "\n\n        ");
            __builder2.OpenElement(512, "div");
            __builder2.AddAttribute(513, "class", "sc-row");
            __builder2.OpenElement(514, "div");
            __builder2.AddAttribute(515, "class", "sc-field");
            __builder2.AddMarkupContent(516, "<label class=\"sc-field__label\" for=\"sc-secret-name\">Name</label>\n                ");
            __builder2.OpenElement(517, "input");
            __builder2.AddAttribute(518, "id", "sc-secret-name");
            __builder2.AddAttribute(519, "class", "sc-input sc-input--mono");
            __builder2.AddAttribute(520, "placeholder", "github-token");
            __builder2.AddAttribute(521, "value", _secretName);
            // The four credential fields bind on onchange, so each one commits when it loses focus
            // or on Enter. Clicking "Save credential" moves focus, which fires the pending change
            // first in the usual event order.
            __builder2.AddAttribute(522, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _secretName = __value, _secretName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(523, "\n            ");
            __builder2.OpenElement(524, "div");
            __builder2.AddAttribute(525, "class", "sc-field");
            __builder2.AddMarkupContent(526, "<label class=\"sc-field__label\" for=\"sc-secret-value\">Value</label>\n                ");
            __builder2.OpenElement(527, "input");
            __builder2.AddAttribute(528, "id", "sc-secret-value");
            __builder2.AddAttribute(529, "type", "password");
            __builder2.AddAttribute(530, "class", "sc-input");
            __builder2.AddAttribute(531, "autocomplete", "off");
            __builder2.AddAttribute(532, "placeholder", "Paste the password, token, or key");
            __builder2.AddAttribute(533, "value", _secretValue);
            __builder2.AddAttribute(534, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _secretValue = __value, _secretValue));
            // The value field is a password input with autocomplete off. Its text is held in
            // _secretValue like the other three fields.
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(535, "\n            ");
            __builder2.OpenElement(536, "div");
            __builder2.AddAttribute(537, "class", "sc-field");
            __builder2.AddMarkupContent(538, "<label class=\"sc-field__label\" for=\"sc-secret-site\">Site (optional)</label>\n                ");
            __builder2.OpenElement(539, "input");
            __builder2.AddAttribute(540, "id", "sc-secret-site");
            __builder2.AddAttribute(541, "class", "sc-input");
            __builder2.AddAttribute(542, "placeholder", "https://github.com");
            __builder2.AddAttribute(543, "value", _secretSite);
            __builder2.AddAttribute(544, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _secretSite = __value, _secretSite));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(545, "\n            ");
            __builder2.OpenElement(546, "div");
            __builder2.AddAttribute(547, "class", "sc-field");
            __builder2.AddMarkupContent(548, "<label class=\"sc-field__label\" for=\"sc-secret-user\">Username (optional)</label>\n                ");
            __builder2.OpenElement(549, "input");
            __builder2.AddAttribute(550, "id", "sc-secret-user");
            __builder2.AddAttribute(551, "class", "sc-input");
            __builder2.AddAttribute(552, "autocomplete", "off");
            __builder2.AddAttribute(553, "value", _secretUsername);
            __builder2.AddAttribute(554, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _secretUsername = __value, _secretUsername));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(555, "\n        ");
            __builder2.OpenElement(556, "div");
            __builder2.AddAttribute(557, "class", "sc-row");
            __builder2.OpenElement(558, "button");
            __builder2.AddAttribute(559, "type", "button");
            __builder2.AddAttribute(560, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(561, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveSecretAsync));
            __builder2.AddContent(562, "Save credential");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(563, "\n            ");
            __builder2.OpenElement(564, "button");
            __builder2.AddAttribute(565, "type", "button");
            __builder2.AddAttribute(566, "class", "sc-btn");
            __builder2.AddAttribute(567, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportPasswordsAsync));
            __builder2.AddContent(568, "Import passwords (CSV)");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(569, "\n            ");
            __builder2.AddMarkupContent(570, "<span class=\"sc-muted\">Chrome, Edge, Firefox, Bitwarden, 1Password, and LastPass exports are recognized.</span>");
            // The spinner shows while _busy is set. _busy disables many buttons elsewhere on the
            // page, but the Save credential and Import buttons here carry no disabled attribute.
            if (_busy)
            {
                __builder2.AddMarkupContent(571, "<span class=\"sc-spinner\"></span>");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(572, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(573);
        __builder.AddComponentParameter(574, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(575, "Id", (object)"connections");
        __builder.AddComponentParameter(576, "Title", (object)"Connected apps and tools");
        __builder.AddComponentParameter(577, "Description", (object)"MCP servers and your account connectors.");
        __builder.AddComponentParameter(578, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(579, "Message", (object)(_message));
        __builder.AddComponentParameter(580, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(581, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(582, "section");
            __builder2.AddAttribute(583, "class", "sc-card");
            __builder2.AddMarkupContent(584, "<h2 class=\"sc-card__title\">Connected data (MCP servers)</h2>\n        ");
            __builder2.OpenElement(585, "p");
            __builder2.AddAttribute(586, "class", "sc-card__copy");
            __builder2.AddMarkupContent(587, "\n            Connect local programs or shared HTTP servers that give the agent tools over the Model Context Protocol, such as a Lanverel data hub.\n            Native agents connect to them, and API models see their tools as\n            ");
            __builder2.AddMarkupContent(588, "<span class=\"sc-mono\">mcp.server.tool</span>. Lanverel can add itself here from its MCP Connectors page.\n            The list lives in ");
            __builder2.OpenElement(589, "span");
            __builder2.AddAttribute(590, "class", "sc-mono");
            // The card names State.Paths.McpServersPath as the location of the server list, taken
            // from the same paths object as the data-folder entries.
            __builder2.AddContent(591, State.Paths.McpServersPath);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(592, ".\n        ");
            __builder2.CloseElement();
            // Each entry in _mcpProblems becomes its own alert above the table. They show whether
            // or not any servers are listed.
            foreach (var problem in _mcpProblems)
            {
                __builder2.OpenElement(593, "div");
                __builder2.AddAttribute(594, "class", "sc-notice sc-notice--error");
                __builder2.AddAttribute(595, "role", "alert");
                __builder2.AddContent(596, problem);
                __builder2.CloseElement();
            }
            if (_mcpServers.Count == 0)
            {
                __builder2.AddMarkupContent(597, "<p class=\"sc-muted\">No servers connected.</p>");
            }
            else
            {
                __builder2.OpenElement(598, "table");
                __builder2.AddAttribute(599, "class", "sc-table");
                __builder2.AddMarkupContent(600, "<thead><tr><th>Name</th><th>Command or URL</th><th>Arguments</th><th>Environment</th><th>Flags</th><th></th></tr></thead>\n                ");
                __builder2.OpenElement(601, "tbody");
                foreach (var entry in _mcpServers)
                {
                    __builder2.OpenElement(602, "tr");
                    __builder2.OpenElement(603, "td");
                    __builder2.OpenElement(604, "span");
                    __builder2.AddAttribute(605, "class", "sc-mono");
                    __builder2.AddContent(606, entry.Name);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(607, "\n                            ");
                    __builder2.OpenElement(608, "td");
                    __builder2.OpenElement(609, "span");
                    __builder2.AddAttribute(610, "class", "sc-mono");
                    // The second column shows entry.Url and falls back to Launch?.Command when the
                    // URL is null. When both are null, AddContent gets null and the cell is empty.
                    __builder2.AddContent(611, entry.Url ?? entry.Launch?.Command);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(612, "\n                            ");
                    __builder2.OpenElement(613, "td");
                    __builder2.OpenElement(614, "span");
                    __builder2.AddAttribute(615, "class", "sc-mono");
                    // Arguments are joined with single spaces for display. When Launch is null the
                    // cell is empty.
                    __builder2.AddContent(616, string.Join(" ", entry.Launch?.Arguments ?? Array.Empty<string>()));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(617, "\n                            ");
                    __builder2.OpenElement(618, "td");
                    __builder2.OpenElement(619, "span");
                    __builder2.AddAttribute(620, "class", "sc-mono");
                    // Only environment variable names are listed, never their values. When Launch
                    // is null, the cast to IEnumerable<string> lets ?? fall back to an empty array
                    // of the matching type.
                    __builder2.AddContent(621, string.Join(", ", entry.Launch?.EnvironmentVariables.Select(v => v.Key) ?? (IEnumerable<string>)Array.Empty<string>()));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(622, "\n                            ");
                    __builder2.OpenElement(623, "td");
                    // Trusted and Required are independent flags, so a row can show both chips,
                    // one or neither.
                    if (entry.Trusted)
                    {
                        __builder2.AddMarkupContent(624, "<span class=\"sc-chip sc-chip--warn\" title=\"Its read-only claims skip approval\">trusted</span>");
                    }
                    if (entry.Required)
                    {
                        __builder2.AddMarkupContent(625, "<span class=\"sc-chip sc-chip--ok\">required</span>");
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(626, "\n                            ");
                    __builder2.OpenElement(627, "td");
                    __builder2.OpenElement(628, "button");
                    __builder2.AddAttribute(629, "type", "button");
                    __builder2.AddAttribute(630, "class", "sc-btn sc-btn--sm sc-btn--danger");
                    __builder2.AddAttribute(631, "title", "Remove");
                    __builder2.AddAttribute(632, "aria-label", "Remove MCP server");
                    // Removing a server is blocked while _busy or State.AnyTurnRunning is set. The
                    // same condition disables the Save server button and both connector toggles
                    // further down.
                    __builder2.AddAttribute(633, "disabled", _busy || State.AnyTurnRunning);
                    __builder2.AddAttribute(634, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveMcpServerAsync(entry.Name)));
                    __builder2.AddMarkupContent(635, "✕");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(636, "div");
            __builder2.AddAttribute(637, "class", "sc-row");
            __builder2.OpenElement(638, "div");
            __builder2.AddAttribute(639, "class", "sc-field");
            __builder2.AddMarkupContent(640, "<label class=\"sc-field__label\" for=\"sc-mcp-name\">Name</label>");
            __builder2.OpenElement(641, "input");
            __builder2.AddAttribute(642, "id", "sc-mcp-name");
            __builder2.AddAttribute(643, "class", "sc-input sc-input--mono");
            __builder2.AddAttribute(644, "placeholder", "lanverel");
            __builder2.AddAttribute(645, "value", _mcpName);
            __builder2.AddAttribute(646, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpName = __value, _mcpName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(647, "\n            ");
            __builder2.OpenElement(648, "div");
            __builder2.AddAttribute(649, "class", "sc-field");
            __builder2.AddMarkupContent(650, "<label class=\"sc-field__label\" for=\"sc-mcp-transport\">Connection</label>");
            __builder2.OpenElement(651, "select");
            __builder2.AddAttribute(652, "id", "sc-mcp-transport");
            __builder2.AddAttribute(653, "class", "sc-input");
            // The transport select binds _mcpTransport on change, with the values "stdio" and
            // "http". The fields below are chosen by _mcpHttp: endpoint URL and bearer reference
            // when it is true, command, arguments and environment otherwise.
            __builder2.AddAttribute(654, "value", _mcpTransport);
            __builder2.AddAttribute(655, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpTransport = __value, _mcpTransport));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.OpenElement(656, "option");
            __builder2.AddAttribute(657, "value", "stdio");
            __builder2.AddContent(658, "Local program (stdio)");
            __builder2.CloseElement();
            __builder2.OpenElement(659, "option");
            __builder2.AddAttribute(660, "value", "http");
            __builder2.AddContent(661, "Streamable HTTP");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            if (_mcpHttp)
            {
                __builder2.OpenElement(662, "div");
                __builder2.AddAttribute(663, "class", "sc-field");
                __builder2.AddMarkupContent(664, "<label class=\"sc-field__label\" for=\"sc-mcp-url\">Endpoint URL</label>");
                __builder2.OpenElement(665, "input");
                __builder2.AddAttribute(666, "id", "sc-mcp-url");
                __builder2.AddAttribute(667, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(668, "placeholder", "http://127.0.0.1:9123/mcp");
                __builder2.AddAttribute(669, "value", _mcpUrl);
                __builder2.AddAttribute(670, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpUrl = __value, _mcpUrl));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(671, "\n                ");
                __builder2.OpenElement(672, "div");
                __builder2.AddAttribute(673, "class", "sc-field");
                __builder2.AddMarkupContent(674, "<label class=\"sc-field__label\" for=\"sc-mcp-bearer\">Bearer credential reference (optional)</label>");
                __builder2.OpenElement(675, "input");
                __builder2.AddAttribute(676, "id", "sc-mcp-bearer");
                __builder2.AddAttribute(677, "class", "sc-input sc-input--mono");
                // The bearer field takes a reference written as {{secret:name}}, as the
                // placeholder shows, rather than the token itself. The help paragraph further down
                // says the credential itself is saved under Credentials.
                __builder2.AddAttribute(678, "placeholder", "{{secret:hub-token}}");
                __builder2.AddAttribute(679, "value", _mcpBearer);
                __builder2.AddAttribute(680, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpBearer = __value, _mcpBearer));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(681, "div");
                __builder2.AddAttribute(682, "class", "sc-field");
                __builder2.AddMarkupContent(683, "<label class=\"sc-field__label\" for=\"sc-mcp-command\">Command</label>");
                __builder2.OpenElement(684, "input");
                __builder2.AddAttribute(685, "id", "sc-mcp-command");
                __builder2.AddAttribute(686, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(687, "value", _mcpCommand);
                __builder2.AddAttribute(688, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpCommand = __value, _mcpCommand));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(689, "\n            ");
                __builder2.OpenElement(690, "div");
                __builder2.AddAttribute(691, "class", "sc-field");
                // Arguments and environment are multi-line textareas held as single strings in
                // _mcpArguments and _mcpEnvironment. This markup does not split them into lines.
                __builder2.AddMarkupContent(692, "<label class=\"sc-field__label\" for=\"sc-mcp-args\">Arguments (one per line)</label>");
                __builder2.OpenElement(693, "textarea");
                __builder2.AddAttribute(694, "id", "sc-mcp-args");
                __builder2.AddAttribute(695, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(696, "value", _mcpArguments);
                __builder2.AddAttribute(697, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpArguments = __value, _mcpArguments));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(698, "\n            ");
                __builder2.OpenElement(699, "div");
                __builder2.AddAttribute(700, "class", "sc-field");
                __builder2.AddMarkupContent(701, "<label class=\"sc-field__label\" for=\"sc-mcp-env\">Environment (NAME=value per line)</label>");
                __builder2.OpenElement(702, "textarea");
                __builder2.AddAttribute(703, "id", "sc-mcp-env");
                __builder2.AddAttribute(704, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(705, "value", _mcpEnvironment);
                __builder2.AddAttribute(706, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpEnvironment = __value, _mcpEnvironment));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(707, "\n        ");
            __builder2.OpenElement(708, "div");
            __builder2.AddAttribute(709, "class", "sc-row");
            __builder2.OpenElement(710, "label");
            __builder2.AddAttribute(711, "class", "sc-toggle");
            __builder2.OpenElement(712, "input");
            __builder2.AddAttribute(713, "type", "checkbox");
            __builder2.AddAttribute(714, "checked", _mcpTrusted);
            // The trusted and required checkboxes bind bool fields on onchange and name "checked"
            // as the attribute the event updates, which keeps each box and its field in step.
            __builder2.AddAttribute(715, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpTrusted = __value, _mcpTrusted));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(716, "<span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(717, "<span>Trust its read-only labels (its read-only tools then run without approval)</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(718, "\n            ");
            __builder2.OpenElement(719, "label");
            __builder2.AddAttribute(720, "class", "sc-toggle");
            __builder2.OpenElement(721, "input");
            __builder2.AddAttribute(722, "type", "checkbox");
            __builder2.AddAttribute(723, "checked", _mcpRequired);
            __builder2.AddAttribute(724, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _mcpRequired = __value, _mcpRequired));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(725, "<span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(726, "<span>Required (Codex stops instead of running without it)</span>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(727, "\n        ");
            __builder2.OpenElement(728, "label");
            __builder2.AddAttribute(729, "class", "sc-toggle");
            __builder2.OpenElement(730, "input");
            __builder2.AddAttribute(731, "type", "checkbox");
            __builder2.AddAttribute(732, "aria-label", "Allow Codex app connectors");
            __builder2.AddAttribute(733, "checked", _allowCodexApps);
            __builder2.AddAttribute(734, "disabled", _busy || State.AnyTurnRunning);
            // The connector toggles do not bind a field. Each change calls SetAllowCodexAppsAsync
            // or SetAllowClaudeAiAsync with the new bool, while checked is read from
            // _allowCodexApps or _allowClaudeAi. If the handler leaves the field unchanged, the
            // next render sets the checkbox back to the field's value.
            __builder2.AddAttribute(735, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) =>
                               SetAllowCodexAppsAsync((bool)e.Value!)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(736, "\n            <span class=\"sc-toggle__track\"></span>\n            ");
            __builder2.AddMarkupContent(737, "<span>Allow Codex app connectors</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(738, "\n        ");
            __builder2.AddMarkupContent(739, "<p class=\"sc-muted\">Codex can also load the connectors you linked in your own Codex app and answer from their live data. This switch controls those app connectors. Additional MCP servers from your Codex configuration can still load. Each Codex turn names this host's configured servers and reports preflight or startup failures.</p>\n        ");
            __builder2.OpenElement(740, "label");
            __builder2.AddAttribute(741, "class", "sc-toggle");
            __builder2.OpenElement(742, "input");
            __builder2.AddAttribute(743, "type", "checkbox");
            __builder2.AddAttribute(744, "aria-label", "Allow claude.ai connectors");
            __builder2.AddAttribute(745, "checked", _allowClaudeAi);
            __builder2.AddAttribute(746, "disabled", _busy || State.AnyTurnRunning);
            __builder2.AddAttribute(747, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) =>
                               SetAllowClaudeAiAsync((bool)e.Value!)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(748, "\n            <span class=\"sc-toggle__track\"></span>\n            ");
            __builder2.AddMarkupContent(749, "<span>Allow claude.ai connectors</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(750, "\n        ");
            __builder2.AddMarkupContent(751, "<p class=\"sc-muted\">Claude Code can also load the connectors linked on your claude.ai account, such as Gmail or Google Drive, and answer from your live accounts instead of the data you connected here. This switch controls those connectors. MCP servers from your Claude Code configuration can still load.</p>\n        ");
            __builder2.AddMarkupContent(752, "<p class=\"sc-muted\">For HTTP authentication, save the credential under Credentials and enter its {{secret:name}} reference above. Environment fields for local programs are saved as plain text; keep passwords and tokens out of them.</p>\n        ");
            __builder2.OpenElement(753, "button");
            __builder2.AddAttribute(754, "type", "button");
            __builder2.AddAttribute(755, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(756, "disabled", _busy || State.AnyTurnRunning);
            // Save server calls SaveMcpServerAsync with no arguments. The name, transport, URL,
            // bearer, command, arguments, environment and both flags exist only in the component
            // fields bound above.
            __builder2.AddAttribute(757, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveMcpServerAsync));
            __builder2.AddContent(758, "Save server");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(759, "\n    ");
        __builder.OpenElement(760, "details");
        __builder.AddAttribute(761, "class", "sc-settings-more");
        // The Advanced block is open when the search box holds non-whitespace text or AdvancedOpen
        // is true. A boolean attribute is written when true and left out when false.
        __builder.AddAttribute(762, "open", !string.IsNullOrWhiteSpace(_settingsSearch) || AdvancedOpen);
        __builder.AddMarkupContent(763, "<summary>Advanced <span class=\"sc-muted\">Local models, limits, browser, attachments, search, handoff and data</span></summary>\n    ");
        __builder.OpenElement(764, "div");
        __builder.AddAttribute(765, "class", "sc-settings-list");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(766);
        __builder.AddComponentParameter(767, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(768, "Id", (object)"local-models");
        __builder.AddComponentParameter(769, "Title", (object)"Local models");
        __builder.AddComponentParameter(770, "Description", (object)"Set up Ollama, download models and choose fallbacks.");
        __builder.AddComponentParameter(771, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(772, "Message", (object)(_message));
        __builder.AddComponentParameter(773, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(774, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.OllamaSetupPanel>(775);
            // The local-models panel reports saves through the same SourcesChangedAsync handler as
            // the providers panel, so both sources of model configuration lead to one handler.
            __builder2.AddComponentParameter(776, "OnSaved", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, SourcesChangedAsync));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(777, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(778);
        __builder.AddComponentParameter(779, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(780, "Id", (object)"work");
        __builder.AddComponentParameter(781, "Title", (object)"Work limits and verification");
        __builder.AddComponentParameter(782, "Description", (object)"Time, tool calls, tokens and completion checks.");
        __builder.AddComponentParameter(783, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(784, "Message", (object)(_message));
        __builder.AddComponentParameter(785, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(786, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(787, "section");
            __builder2.AddAttribute(788, "class", "sc-card");
            __builder2.AddMarkupContent(789, "<h2 class=\"sc-card__title\">Work limits and verification</h2>\n        ");
            __builder2.AddMarkupContent(790, "<p class=\"sc-card__copy\">Limits apply across all models in a job. Zero means unlimited. Verification checks run after the model finishes; a finished answer alone does not prove the task is complete.</p>\n        ");
            __builder2.OpenElement(791, "div");
            __builder2.AddAttribute(792, "class", "sc-row");
            __builder2.OpenElement(793, "div");
            __builder2.AddAttribute(794, "class", "sc-field");
            __builder2.AddMarkupContent(795, "<label class=\"sc-field__label\" for=\"sc-limit-minutes\">Time limit (minutes)</label>");
            __builder2.OpenElement(796, "input");
            __builder2.AddAttribute(797, "id", "sc-limit-minutes");
            __builder2.AddAttribute(798, "class", "sc-input");
            __builder2.AddAttribute(799, "type", "number");
            __builder2.AddAttribute(800, "min", "0");
            // The work-limit inputs format and parse through BindConverter with the invariant
            // culture, so the page reads the same value for a number in any locale. Each field has
            // min 0, and the card text says zero means unlimited.
            __builder2.AddAttribute(801, "value", BindConverter.FormatValue(_limitMinutes, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(802, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _limitMinutes = __value, _limitMinutes, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(803, "\n            ");
            __builder2.OpenElement(804, "div");
            __builder2.AddAttribute(805, "class", "sc-field");
            __builder2.AddMarkupContent(806, "<label class=\"sc-field__label\" for=\"sc-limit-tools\">Tool calls</label>");
            __builder2.OpenElement(807, "input");
            __builder2.AddAttribute(808, "id", "sc-limit-tools");
            __builder2.AddAttribute(809, "class", "sc-input");
            __builder2.AddAttribute(810, "type", "number");
            __builder2.AddAttribute(811, "min", "0");
            __builder2.AddAttribute(812, "value", BindConverter.FormatValue(_limitTools, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(813, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _limitTools = __value, _limitTools, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(814, "\n            ");
            __builder2.OpenElement(815, "div");
            __builder2.AddAttribute(816, "class", "sc-field");
            __builder2.AddMarkupContent(817, "<label class=\"sc-field__label\" for=\"sc-limit-tokens\">Reported tokens</label>");
            __builder2.OpenElement(818, "input");
            __builder2.AddAttribute(819, "id", "sc-limit-tokens");
            __builder2.AddAttribute(820, "class", "sc-input");
            __builder2.AddAttribute(821, "type", "number");
            __builder2.AddAttribute(822, "min", "0");
            __builder2.AddAttribute(823, "value", BindConverter.FormatValue(_limitTokens, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(824, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _limitTokens = __value, _limitTokens, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(825, "\n            ");
            __builder2.OpenElement(826, "div");
            __builder2.AddAttribute(827, "class", "sc-field");
            __builder2.AddMarkupContent(828, "<label class=\"sc-field__label\" for=\"sc-repair-attempts\">Verification repair attempts</label>");
            __builder2.OpenElement(829, "input");
            __builder2.AddAttribute(830, "id", "sc-repair-attempts");
            __builder2.AddAttribute(831, "class", "sc-input");
            __builder2.AddAttribute(832, "type", "number");
            __builder2.AddAttribute(833, "min", "0");
            // The repair-attempts input carries min 0 and max 10. These are browser hints only,
            // and the binder does not clamp what is typed.
            __builder2.AddAttribute(834, "max", "10");
            __builder2.AddAttribute(835, "value", BindConverter.FormatValue(_repairAttempts, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(836, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _repairAttempts = __value, _repairAttempts, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(837, "\n        ");
            __builder2.AddMarkupContent(838, "<p class=\"sc-muted\">Token limits depend on provider usage reports. Providers that do not report usage show it as unavailable.</p>\n        ");
            __builder2.OpenElement(839, "details");
            __builder2.AddMarkupContent(840, "<summary>Test report setup</summary>\n            ");
            __builder2.OpenElement(841, "p");
            // The help text puts {reportPath} through AddContent instead of markup, so the braces
            // appear as literal text. The three pre blocks show one argument per line, the layout
            // the check arguments field asks for.
            __builder2.AddContent(842, "Choose a report format and include ");
            __builder2.OpenElement(843, "code");
            __builder2.AddContent(844, "{reportPath}");
            __builder2.CloseElement();
            __builder2.AddContent(845, " once in the arguments. Lanverel Code supplies the path for that run.");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(846, "\n            ");
            __builder2.AddMarkupContent(847, "<p>Put each argument on its own line. Use one project and target per check.</p>\n            ");
            __builder2.OpenElement(848, "div");
            __builder2.AddAttribute(849, "class", "sc-row");
            __builder2.OpenElement(850, "div");
            __builder2.AddMarkupContent(851, "<strong>TRX with dotnet and VSTest</strong>\n                    ");
            __builder2.OpenElement(852, "pre");
            __builder2.AddAttribute(853, "class", "sc-pre");
            __builder2.AddMarkupContent(854, "test\n--logger\ntrx;LogFileName=");
            __builder2.AddContent(855, "{reportPath}");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(856, "\n                ");
            __builder2.OpenElement(857, "div");
            __builder2.AddMarkupContent(858, "<strong>JUnit with python and pytest</strong>\n                    ");
            __builder2.OpenElement(859, "pre");
            __builder2.AddAttribute(860, "class", "sc-pre");
            __builder2.AddMarkupContent(861, "-m\npytest\n--junit-xml=");
            __builder2.AddContent(862, "{reportPath}");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(863, "\n                ");
            __builder2.OpenElement(864, "div");
            __builder2.AddMarkupContent(865, "<strong>JUnit with Node.js</strong>\n                    ");
            __builder2.OpenElement(866, "pre");
            __builder2.AddAttribute(867, "class", "sc-pre");
            __builder2.AddMarkupContent(868, "--test\n--test-reporter=junit\n--test-reporter-destination=");
            __builder2.AddContent(869, "{reportPath}");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            foreach (var check in _checks)
            {
                __builder2.OpenElement(870, "div");
                __builder2.AddAttribute(871, "class", "sc-row");
                // Each check row is keyed by its CheckRow instance. Removing a middle row removes
                // exactly that row's elements, and the rows after it keep their focus and typed
                // text instead of taking over their neighbours' inputs. With rows A, B and C and B
                // removed, C's existing elements move up.
                __builder2.SetKey(check);
                __builder2.OpenElement(872, "div");
                __builder2.AddAttribute(873, "class", "sc-field");
                __builder2.AddMarkupContent(874, "<label class=\"sc-field__label\">Check name</label>");
                __builder2.OpenElement(875, "input");
                __builder2.AddAttribute(876, "class", "sc-input");
                __builder2.AddAttribute(877, "aria-label", "Check name");
                __builder2.AddAttribute(878, "value", check.Name);
                // Each field binds straight onto the CheckRow object held in _checks. Edits change
                // the objects in the list in place rather than working on a copy.
                __builder2.AddAttribute(879, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => check.Name = __value, check.Name));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(880, "\n                ");
                __builder2.OpenElement(881, "div");
                __builder2.AddAttribute(882, "class", "sc-field");
                __builder2.AddMarkupContent(883, "<label class=\"sc-field__label\">Executable</label>");
                __builder2.OpenElement(884, "input");
                __builder2.AddAttribute(885, "class", "sc-input");
                __builder2.AddAttribute(886, "aria-label", "Check executable");
                __builder2.AddAttribute(887, "placeholder", "dotnet");
                __builder2.AddAttribute(888, "value", check.FileName);
                __builder2.AddAttribute(889, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => check.FileName = __value, check.FileName));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(890, "\n                ");
                __builder2.OpenElement(891, "div");
                __builder2.AddAttribute(892, "class", "sc-field");
                __builder2.AddMarkupContent(893, "<label class=\"sc-field__label\">Arguments (one per line)</label>");
                __builder2.OpenElement(894, "textarea");
                __builder2.AddAttribute(895, "class", "sc-input");
                __builder2.AddAttribute(896, "aria-label", "Check arguments");
                __builder2.AddAttribute(897, "placeholder", "test");
                __builder2.AddAttribute(898, "value", check.Arguments);
                __builder2.AddAttribute(899, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => check.Arguments = __value, check.Arguments));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(900, "\n                ");
                __builder2.OpenElement(901, "div");
                __builder2.AddAttribute(902, "class", "sc-field");
                __builder2.AddMarkupContent(903, "<label class=\"sc-field__label\">Test report format</label>\n                    ");
                __builder2.OpenElement(904, "select");
                __builder2.AddAttribute(905, "class", "sc-select");
                __builder2.AddAttribute(906, "aria-label", "Test report format");
                // The first option has a value attribute with no value, which the browser treats
                // as an empty string. That is the "None · command check" choice. The other two
                // options carry CodingTestReportKind.Trx and CodingTestReportKind.JUnit.
                __builder2.AddAttribute(907, "value", BindConverter.FormatValue(check.ReportKind));
                __builder2.AddAttribute(908, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => check.ReportKind = __value, check.ReportKind));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.OpenElement(909, "option");
                __builder2.AddAttribute(910, "value");
                __builder2.AddMarkupContent(911, "None · command check");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(912, "\n                        ");
                __builder2.OpenElement(913, "option");
                __builder2.AddAttribute(914, "value", CodingTestReportKind.Trx);
                __builder2.AddContent(915, "TRX");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(916, "\n                        ");
                __builder2.OpenElement(917, "option");
                __builder2.AddAttribute(918, "value", CodingTestReportKind.JUnit);
                __builder2.AddContent(919, "JUnit");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(920, "\n                ");
                __builder2.OpenElement(921, "div");
                __builder2.AddAttribute(922, "class", "sc-field");
                __builder2.AddMarkupContent(923, "<label class=\"sc-field__label\">Required output (optional)</label>");
                __builder2.OpenElement(924, "input");
                __builder2.AddAttribute(925, "class", "sc-input");
                __builder2.AddAttribute(926, "aria-label", "Required check output");
                __builder2.AddAttribute(927, "value", check.RequiredOutput);
                __builder2.AddAttribute(928, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => check.RequiredOutput = __value, check.RequiredOutput));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(929, "\n                ");
                __builder2.OpenElement(930, "button");
                __builder2.AddAttribute(931, "type", "button");
                __builder2.AddAttribute(932, "class", "sc-btn sc-btn--sm sc-btn--danger");
                // Remove check removes the exact CheckRow instance from _checks. Add verification
                // check appends a new blank CheckRow. Both are plain list edits that re-render
                // through the component callback, and neither saves anything by itself.
                __builder2.AddAttribute(933, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _checks.Remove(check)));
                __builder2.AddContent(934, "Remove check");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(935, "button");
            __builder2.AddAttribute(936, "type", "button");
            __builder2.AddAttribute(937, "class", "sc-btn");
            __builder2.AddAttribute(938, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _checks.Add(new CheckRow())));
            __builder2.AddContent(939, "Add verification check");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(940, "\n");
            __builder2.OpenElement(941, "button");
            __builder2.AddAttribute(942, "type", "button");
            __builder2.AddAttribute(943, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(944, "disabled", _busy || State.AnyTurnRunning);
            // Save work settings is disabled while _busy or State.AnyTurnRunning is set, the same
            // rule used by the computer and attachment saves.
            __builder2.AddAttribute(945, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveRuntimeAsync));
            __builder2.AddContent(946, "Save work settings");
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(947, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(948);
        __builder.AddComponentParameter(949, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(950, "Id", (object)"computer");
        __builder.AddComponentParameter(951, "Title", (object)"Browser and computer");
        __builder.AddComponentParameter(952, "Description", (object)"Chrome profiles and computer control.");
        __builder.AddComponentParameter(953, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(954, "Message", (object)(_message));
        __builder.AddComponentParameter(955, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(956, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(957, "section");
            __builder2.AddAttribute(958, "class", "sc-card");
            __builder2.AddMarkupContent(959, "<h2 class=\"sc-card__title\">Chrome and computer control</h2>\n        ");
            __builder2.OpenElement(960, "p");
            __builder2.AddAttribute(961, "class", "sc-card__copy");
            // The card text ends with PlatformText.DesktopControl, so the platform-specific
            // sentence follows the fixed description.
            __builder2.AddContent(962, "Agents can use your open Chrome window and existing sign-ins through computer control. No Chrome developer setting is needed for this. ");
            __builder2.AddContent(963, PlatformText.DesktopControl);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(964, "\n        ");
            __builder2.OpenElement(965, "label");
            __builder2.AddAttribute(966, "class", "sc-toggle");
            __builder2.OpenElement(967, "input");
            __builder2.AddAttribute(968, "type", "checkbox");
            __builder2.AddAttribute(969, "checked", _computer.Enabled);
            // Both toggles bind straight onto the _computer object, so Enabled and
            // UsePersonalChrome change as soon as a box is clicked. The Save button at the end of
            // the card calls SaveComputerAsync.
            __builder2.AddAttribute(970, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _computer.Enabled = __value, _computer.Enabled));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(971, "<span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(972, "<span>Enable Chrome and computer tools</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(973, "\n        ");
            __builder2.OpenElement(974, "label");
            __builder2.AddAttribute(975, "class", "sc-toggle");
            __builder2.OpenElement(976, "input");
            __builder2.AddAttribute(977, "type", "checkbox");
            __builder2.AddAttribute(978, "checked", _computer.UsePersonalChrome);
            __builder2.AddAttribute(979, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _computer.UsePersonalChrome = __value, _computer.UsePersonalChrome));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(980, "<span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(981, "<span>Use my regular Chrome profile and sessions</span>");
            __builder2.CloseElement();
            // UsePersonalChrome decides which part renders. True shows the optional
            // direct-connection steps, their two buttons, a status line and the user data folder
            // field. False shows the profile folder field and a note naming
            // DesktopHost.ApplicationTitle. Flipping the toggle re-renders at once because the
            // binder runs as a component callback.
            if (_computer.UsePersonalChrome)
            {
                __builder2.OpenElement(982, "details");
                __builder2.AddMarkupContent(983, "<summary>Optional direct browser connection</summary>\n            ");
                __builder2.AddMarkupContent(984, "<p class=\"sc-muted\">This adds direct tab access. Computer control works without it. In Chrome 144 or newer, open connection setup, enable remote debugging, then return here and connect. Chrome asks you to allow the connection.</p>\n            ");
                __builder2.OpenElement(985, "div");
                __builder2.AddAttribute(986, "class", "sc-row");
                __builder2.OpenElement(987, "button");
                __builder2.AddAttribute(988, "type", "button");
                __builder2.AddAttribute(989, "class", "sc-btn");
                // The setup button calls OpenChromeSetup and the connect button calls
                // TestChromeAsync. Neither is disabled by _busy or a running turn.
                __builder2.AddAttribute(990, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenChromeSetup));
                __builder2.AddContent(991, "Open Chrome connection setup");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(992, "\n                ");
                __builder2.OpenElement(993, "button");
                __builder2.AddAttribute(994, "type", "button");
                __builder2.AddAttribute(995, "class", "sc-btn");
                __builder2.AddAttribute(996, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TestChromeAsync));
                __builder2.AddContent(997, "Connect to Chrome");
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The status paragraph renders only when _chromeStatus is non-null and has
                // role="status", so a result is announced when it appears.
                if (_chromeStatus != null)
                {
                    __builder2.OpenElement(998, "p");
                    __builder2.AddAttribute(999, "class", "sc-muted");
                    __builder2.AddAttribute(1000, "role", "status");
                    __builder2.AddContent(1001, _chromeStatus);
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(1002, "div");
                __builder2.AddAttribute(1003, "class", "sc-field");
                __builder2.AddMarkupContent(1004, "<label class=\"sc-field__label\" for=\"sc-personal-chrome\">Chrome user data folder (optional)</label>");
                __builder2.OpenElement(1005, "input");
                __builder2.AddAttribute(1006, "id", "sc-personal-chrome");
                __builder2.AddAttribute(1007, "class", "sc-input sc-input--mono");
                // The placeholder shows PersonalChromeConnection.DefaultUserDataDirectory, so an
                // empty field still shows the folder it stands in for.
                __builder2.AddAttribute(1008, "placeholder", PersonalChromeConnection.DefaultUserDataDirectory);
                __builder2.AddAttribute(1009, "value", _computer.PersonalChromeUserDataDirectory);
                __builder2.AddAttribute(1010, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _computer.PersonalChromeUserDataDirectory = __value, _computer.PersonalChromeUserDataDirectory));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(1011, "div");
                __builder2.AddAttribute(1012, "class", "sc-row");
                __builder2.OpenElement(1013, "div");
                __builder2.AddAttribute(1014, "class", "sc-field");
                __builder2.AddMarkupContent(1015, "<label class=\"sc-field__label\" for=\"sc-chrome-profile\">Chrome profile folder</label>");
                __builder2.OpenElement(1016, "input");
                __builder2.AddAttribute(1017, "id", "sc-chrome-profile");
                __builder2.AddAttribute(1018, "class", "sc-input sc-input--mono");
                __builder2.AddAttribute(1019, "value", _computer.BrowserProfileDirectory);
                __builder2.AddAttribute(1020, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _computer.BrowserProfileDirectory = __value, _computer.BrowserProfileDirectory));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1021, "\n        ");
                __builder2.OpenElement(1022, "p");
                __builder2.AddAttribute(1023, "class", "sc-muted");
                __builder2.AddContent(1024, "This opens a separate browser for ");
                __builder2.AddContent(1025, DesktopHost.ApplicationTitle);
                __builder2.AddMarkupContent(1026, " work. Sign in there to save sessions. To use your existing Chrome sign-ins, turn on “Use my regular Chrome profile and sessions”.");
                __builder2.CloseElement();
            }
            // The endpoint field sits outside both branches, so it is shown and kept whichever
            // profile mode is selected. Its label says it overrides the profile choice.
            __builder2.OpenElement(1027, "details");
            __builder2.AddMarkupContent(1028, "<summary>Advanced Chrome connection</summary>");
            __builder2.OpenElement(1029, "div");
            __builder2.AddAttribute(1030, "class", "sc-field");
            __builder2.AddMarkupContent(1031, "<label class=\"sc-field__label\" for=\"sc-chrome-cdp\">Existing Chrome connection (overrides profile choice)</label>");
            __builder2.OpenElement(1032, "input");
            __builder2.AddAttribute(1033, "id", "sc-chrome-cdp");
            __builder2.AddAttribute(1034, "class", "sc-input");
            __builder2.AddAttribute(1035, "placeholder", "http://127.0.0.1:9222");
            __builder2.AddAttribute(1036, "value", _computer.ChromeCdpEndpoint);
            __builder2.AddAttribute(1037, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _computer.ChromeCdpEndpoint = __value, _computer.ChromeCdpEndpoint));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1038, "\n        ");
            __builder2.OpenElement(1039, "button");
            __builder2.AddAttribute(1040, "type", "button");
            __builder2.AddAttribute(1041, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(1042, "disabled", _busy || State.AnyTurnRunning);
            __builder2.AddAttribute(1043, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveComputerAsync));
            __builder2.AddContent(1044, "Save computer settings");
            __builder2.CloseElement();
            // The Save button and this note test the same State.AnyTurnRunning. Whenever a running
            // turn disables the button, the note says why. When only _busy is set, the button is
            // disabled and no note shows.
            if (State.AnyTurnRunning)
            {
                __builder2.AddMarkupContent(1045, "<p class=\"sc-muted\">Stop active work before changing runtime settings.</p>");
            }
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1046, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1047);
        __builder.AddComponentParameter(1048, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(1049, "Id", (object)"attachments");
        __builder.AddComponentParameter(1050, "Title", (object)"Attachments");
        __builder.AddComponentParameter(1051, "Description", (object)"File sizes, file counts and extracted text.");
        __builder.AddComponentParameter(1052, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(1053, "Message", (object)(_message));
        __builder.AddComponentParameter(1054, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(1055, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(1056, "section");
            __builder2.AddAttribute(1057, "class", "sc-card");
            __builder2.AddMarkupContent(1058, "<h2 class=\"sc-card__title\">Attachments</h2>\n        ");
            __builder2.AddMarkupContent(1059, "<p class=\"sc-card__copy\">Zero means unlimited. These optional limits control local imports and extracted text; each provider still applies its own request and context limits.</p>\n        ");
            __builder2.OpenElement(1060, "div");
            __builder2.AddAttribute(1061, "class", "sc-row");
            __builder2.OpenElement(1062, "div");
            __builder2.AddAttribute(1063, "class", "sc-field");
            __builder2.AddMarkupContent(1064, "<label class=\"sc-field__label\" for=\"sc-file-limit\">Per file (MB)</label>");
            __builder2.OpenElement(1065, "input");
            __builder2.AddAttribute(1066, "id", "sc-file-limit");
            __builder2.AddAttribute(1067, "class", "sc-input");
            __builder2.AddAttribute(1068, "type", "number");
            __builder2.AddAttribute(1069, "min", "0");
            __builder2.AddAttribute(1070, "step", "any");
            __builder2.AddAttribute(1071, "value", BindConverter.FormatValue(_attachmentFileMb, CultureInfo.InvariantCulture));
            // step "any" lets the two MB fields accept fractional values such as 0.5. The count
            // and text fields have no step attribute, so the browser steps them in whole numbers.
            __builder2.AddAttribute(1072, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _attachmentFileMb = __value, _attachmentFileMb, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1073, "\n            ");
            __builder2.OpenElement(1074, "div");
            __builder2.AddAttribute(1075, "class", "sc-field");
            __builder2.AddMarkupContent(1076, "<label class=\"sc-field__label\" for=\"sc-total-limit\">Total per message (MB)</label>");
            __builder2.OpenElement(1077, "input");
            __builder2.AddAttribute(1078, "id", "sc-total-limit");
            __builder2.AddAttribute(1079, "class", "sc-input");
            __builder2.AddAttribute(1080, "type", "number");
            __builder2.AddAttribute(1081, "min", "0");
            __builder2.AddAttribute(1082, "step", "any");
            __builder2.AddAttribute(1083, "value", BindConverter.FormatValue(_attachmentTotalMb, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1084, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _attachmentTotalMb = __value, _attachmentTotalMb, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1085, "\n            ");
            __builder2.OpenElement(1086, "div");
            __builder2.AddAttribute(1087, "class", "sc-field");
            __builder2.AddMarkupContent(1088, "<label class=\"sc-field__label\" for=\"sc-count-limit\">Files per message</label>");
            __builder2.OpenElement(1089, "input");
            __builder2.AddAttribute(1090, "id", "sc-count-limit");
            __builder2.AddAttribute(1091, "class", "sc-input");
            __builder2.AddAttribute(1092, "type", "number");
            __builder2.AddAttribute(1093, "min", "0");
            __builder2.AddAttribute(1094, "value", BindConverter.FormatValue(_attachmentCount, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1095, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _attachmentCount = __value, _attachmentCount, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1096, "\n            ");
            __builder2.OpenElement(1097, "div");
            __builder2.AddAttribute(1098, "class", "sc-field");
            __builder2.AddMarkupContent(1099, "<label class=\"sc-field__label\" for=\"sc-text-limit\">Extracted text (characters)</label>");
            __builder2.OpenElement(1100, "input");
            __builder2.AddAttribute(1101, "id", "sc-text-limit");
            __builder2.AddAttribute(1102, "class", "sc-input");
            __builder2.AddAttribute(1103, "type", "number");
            __builder2.AddAttribute(1104, "min", "0");
            __builder2.AddAttribute(1105, "value", BindConverter.FormatValue(_attachmentText, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1106, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _attachmentText = __value, _attachmentText, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1107, "\n        ");
            __builder2.OpenElement(1108, "button");
            __builder2.AddAttribute(1109, "type", "button");
            __builder2.AddAttribute(1110, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(1111, "disabled", _busy || State.AnyTurnRunning);
            __builder2.AddAttribute(1112, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAttachmentsAsync));
            __builder2.AddContent(1113, "Save attachment settings");
            __builder2.CloseElement();
            // As in the computer section, the note and the disabled state share
            // State.AnyTurnRunning.
            if (State.AnyTurnRunning)
            {
                __builder2.AddMarkupContent(1114, "<p class=\"sc-muted\">Finish or stop active work before changing attachment limits.</p>");
            }
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1115, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1116);
        __builder.AddComponentParameter(1117, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(1118, "Id", (object)"search");
        __builder.AddComponentParameter(1119, "Title", (object)"Web search");
        __builder.AddComponentParameter(1120, "Description", (object)"Connect Brave Search for current information.");
        __builder.AddComponentParameter(1121, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(1122, "Message", (object)(_message));
        __builder.AddComponentParameter(1123, "IsError", (object)(_messageIsError));
        // The section summary follows _braveConfigured, as do the chip text, the chip colour and
        // the presence of the Remove button below.
        __builder.AddComponentParameter(1124, "Summary", (object)(_braveConfigured ? "Connected" : "Not connected"));
        __builder.AddAttribute(1125, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(1126, "section");
            __builder2.AddAttribute(1127, "class", "sc-card");
            __builder2.AddMarkupContent(1128, "<h2 class=\"sc-card__title\">Web search</h2>\n        ");
            __builder2.OpenElement(1129, "p");
            __builder2.AddAttribute(1130, "class", "sc-card__copy");
            __builder2.AddMarkupContent(1131, "\n            Lets API-key models search the web for current information (");
            __builder2.AddMarkupContent(1132, "<span class=\"sc-mono\">web.search</span>) through Brave Search.\n            The key is stored in the protected vault and never shown to the agent.\n            ");
            __builder2.OpenElement(1133, "a");
            __builder2.AddAttribute(1134, "href", "https://brave.com/search/api/");
            __builder2.AddAttribute(1135, "target", "_blank");
            __builder2.AddAttribute(1136, "rel", "noopener noreferrer");
            __builder2.AddContent(1137, "Get a Brave Search API key");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1138, ".\n        ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1139, "\n        ");
            __builder2.OpenElement(1140, "div");
            __builder2.AddAttribute(1141, "class", "sc-row");
            __builder2.OpenElement(1142, "span");
            __builder2.AddAttribute(1143, "class", "sc-chip " + (_braveConfigured ? "sc-chip--ok" : "sc-chip--warn"));
            __builder2.AddContent(1144, _braveConfigured ? "Configured" : "Not configured");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1145, "\n            ");
            __builder2.OpenElement(1146, "input");
            __builder2.AddAttribute(1147, "type", "password");
            __builder2.AddAttribute(1148, "class", "sc-input");
            __builder2.AddAttribute(1149, "autocomplete", "off");
            __builder2.AddAttribute(1150, "placeholder", "Paste Brave Search API key");
            __builder2.AddAttribute(1151, "aria-label", "Brave Search API key");
            __builder2.AddAttribute(1152, "value", _braveKeyInput);
            // The key field is a controlled input: oninput copies each keystroke into
            // _braveKeyInput and the value attribute renders it back, with a null event value
            // stored as an empty string. Save calls SaveBraveKeyAsync with no argument.
            __builder2.AddAttribute(1153, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) =>
                                    _braveKeyInput = e.Value?.ToString() ?? string.Empty));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1154, "\n            ");
            __builder2.OpenElement(1155, "button");
            __builder2.AddAttribute(1156, "type", "button");
            __builder2.AddAttribute(1157, "class", "sc-btn sc-btn--sm");
            __builder2.AddAttribute(1158, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveBraveKeyAsync));
            __builder2.AddContent(1159, "Save");
            __builder2.CloseElement();
            // Remove appears only when a key is configured and calls RemoveBraveKeyAsync. Neither
            // this button nor Save is disabled by _busy.
            if (_braveConfigured)
            {
                __builder2.OpenElement(1160, "button");
                __builder2.AddAttribute(1161, "type", "button");
                __builder2.AddAttribute(1162, "class", "sc-btn sc-btn--sm sc-btn--danger");
                __builder2.AddAttribute(1163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RemoveBraveKeyAsync));
                __builder2.AddContent(1164, "Remove");
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1165, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1166);
        __builder.AddComponentParameter(1167, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(1168, "Id", (object)"fallback");
        __builder.AddComponentParameter(1169, "Title", (object)"Model handoff");
        __builder.AddComponentParameter(1170, "Description", (object)"Fallback order, discovery and price limits.");
        __builder.AddComponentParameter(1171, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(1172, "Message", (object)(_message));
        __builder.AddComponentParameter(1173, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(1174, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(1175, "section");
            __builder2.AddAttribute(1176, "class", "sc-card");
            __builder2.AddMarkupContent(1177, "<h2 class=\"sc-card__title\">Lanes</h2>\n        ");
            __builder2.AddMarkupContent(1178, "<p class=\"sc-card__copy\">A lane is one model the agent can run on. Lanes higher in the list are tried first when a task is handed off.</p>");
            // With _lanes empty, the table is skipped and a note says detected lanes are in use.
            // The provider datalist below is outside this branch, so a row added with Add lane
            // still gets provider suggestions.
            if (_lanes.Count == 0)
            {
                __builder2.AddMarkupContent(1179, "<p class=\"sc-muted\">No custom lanes: the app is using lanes it detected automatically. Add one to take control.</p>");
            }
            else
            {
                __builder2.OpenElement(1180, "table");
                __builder2.AddAttribute(1181, "class", "sc-table");
                __builder2.AddMarkupContent(1182, "<thead><tr><th>Name</th><th>Provider</th><th>Model</th><th>Description</th><th></th></tr></thead>\n                ");
                __builder2.OpenElement(1183, "tbody");
                for (var i = 0; i < _lanes.Count; i++)
                {
                    // The loop copies i into index before building the row because the click
                    // lambdas run later. If they captured i itself, they would see its final
                    // value, _lanes.Count, and every button would point one past the last row.
                    // With three lanes, the second row's buttons call Move(1, -1), Move(1, 1) and
                    // _lanes.RemoveAt(1).
                    var index = i; var row = _lanes[i];
                    // A row is dimmed when NativeOff is set and IsNativeProvider(row.Provider) is
                    // true. The test uses the Provider text as currently edited, so typing a
                    // native provider name dims the row on the next render.
                    var native = NativeOff && IsNativeProvider(row.Provider);
                    __builder2.OpenElement(1184, "tr");
                    // Ordinary rows get null for class and title, and the renderer leaves both
                    // attributes out.
                    __builder2.AddAttribute(1185, "class", native ? "sc-lane--off" : null);
                    __builder2.AddAttribute(1186, "title", native ? NativeApprovalNote : null);
                    __builder2.OpenElement(1187, "td");
                    __builder2.OpenElement(1188, "input");
                    __builder2.AddAttribute(1189, "class", "sc-input");
                    __builder2.AddAttribute(1190, "aria-label", "Lane name");
                    __builder2.AddAttribute(1191, "value", row.Name);
                    // Each lane field binds onto the row object in _lanes on onchange. Edits
                    // change the list in place and are written out only by Save lanes.
                    __builder2.AddAttribute(1192, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Name = __value, row.Name));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1193, "\n                            ");
                    __builder2.OpenElement(1194, "td");
                    __builder2.OpenElement(1195, "input");
                    __builder2.AddAttribute(1196, "class", "sc-input");
                    // The provider input points at the datalist with id "sc-provider-ids", which
                    // lists KnownProviders. Any other provider text can still be typed.
                    __builder2.AddAttribute(1197, "list", "sc-provider-ids");
                    __builder2.AddAttribute(1198, "aria-label", "Provider");
                    __builder2.AddAttribute(1199, "value", row.Provider);
                    __builder2.AddAttribute(1200, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Provider = __value, row.Provider));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1201, "\n                            ");
                    __builder2.OpenElement(1202, "td");
                    __builder2.OpenElement(1203, "input");
                    __builder2.AddAttribute(1204, "class", "sc-input sc-input--mono");
                    __builder2.AddAttribute(1205, "aria-label", "Model");
                    __builder2.AddAttribute(1206, "value", row.Model);
                    __builder2.AddAttribute(1207, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Model = __value, row.Model));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1208, "\n                            ");
                    __builder2.OpenElement(1209, "td");
                    __builder2.OpenElement(1210, "input");
                    __builder2.AddAttribute(1211, "class", "sc-input");
                    __builder2.AddAttribute(1212, "aria-label", "Description");
                    __builder2.AddAttribute(1213, "value", row.Description);
                    __builder2.AddAttribute(1214, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => row.Description = __value, row.Description));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1215, "\n                            ");
                    __builder2.OpenElement(1216, "td");
                    __builder2.OpenElement(1217, "div");
                    __builder2.AddAttribute(1218, "class", "sc-row");
                    __builder2.OpenElement(1219, "button");
                    __builder2.AddAttribute(1220, "type", "button");
                    __builder2.AddAttribute(1221, "class", "sc-btn sc-btn--sm");
                    __builder2.AddAttribute(1222, "title", "Move up");
                    __builder2.AddAttribute(1223, "aria-label", "Move up");
                    __builder2.AddAttribute(1224, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, -1)));
                    __builder2.AddMarkupContent(1225, "↑");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1226, "\n                                    ");
                    __builder2.OpenElement(1227, "button");
                    __builder2.AddAttribute(1228, "type", "button");
                    __builder2.AddAttribute(1229, "class", "sc-btn sc-btn--sm");
                    __builder2.AddAttribute(1230, "title", "Move down");
                    __builder2.AddAttribute(1231, "aria-label", "Move down");
                    __builder2.AddAttribute(1232, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Move(index, 1)));
                    __builder2.AddMarkupContent(1233, "↓");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1234, "\n                                    ");
                    __builder2.OpenElement(1235, "button");
                    __builder2.AddAttribute(1236, "type", "button");
                    __builder2.AddAttribute(1237, "class", "sc-btn sc-btn--sm sc-btn--danger");
                    __builder2.AddAttribute(1238, "title", "Remove");
                    __builder2.AddAttribute(1239, "aria-label", "Remove lane");
                    // RemoveAt uses the index captured when the button was drawn. The page
                    // re-renders after the callback, so every later row is redrawn with its new
                    // index before another click can happen.
                    __builder2.AddAttribute(1240, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _lanes.RemoveAt(index)));
                    __builder2.AddMarkupContent(1241, "✕");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The note about dimmed rows appears only when NativeOff is set and at least one
                // row's provider passes IsNativeProvider, the same test that dims the rows.
                if (NativeOff && _lanes.Any(r => IsNativeProvider(r.Provider)))
                {
                    __builder2.OpenElement(1242, "p");
                    __builder2.AddAttribute(1243, "class", "sc-muted sc-note");
                    __builder2.AddContent(1244, "Dimmed lanes are native agents. ");
                    __builder2.AddContent(1245, NativeApprovalNote);
                    __builder2.CloseElement();
                }
            }
            __builder2.OpenElement(1246, "datalist");
            __builder2.AddAttribute(1247, "id", "sc-provider-ids");
            foreach (var known in KnownProviders)
            {
                __builder2.OpenElement(1248, "option");
                __builder2.AddAttribute(1249, "value", known);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1250, "\n\n        ");
            __builder2.OpenElement(1251, "div");
            __builder2.AddAttribute(1252, "class", "sc-row");
            __builder2.OpenElement(1253, "button");
            __builder2.AddAttribute(1254, "type", "button");
            __builder2.AddAttribute(1255, "class", "sc-btn");
            __builder2.AddAttribute(1256, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddLane));
            __builder2.AddContent(1257, "Add lane");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1258, "\n\n        ");
            __builder2.OpenElement(1259, "div");
            __builder2.AddAttribute(1260, "class", "sc-row");
            __builder2.OpenElement(1261, "div");
            __builder2.AddAttribute(1262, "class", "sc-field");
            __builder2.AddMarkupContent(1263, "<label class=\"sc-field__label\" for=\"sc-default-lane\">Default lane</label>\n                ");
            __builder2.OpenElement(1264, "select");
            __builder2.AddAttribute(1265, "id", "sc-default-lane");
            __builder2.AddAttribute(1266, "class", "sc-select");
            // The default-lane select starts with an option whose value is empty, labelled "First
            // lane", followed by one option per name from LaneNames(). A _laneDefault that equals
            // none of these values leaves the browser with no matching option to select.
            __builder2.AddAttribute(1267, "value", _laneDefault);
            __builder2.AddAttribute(1268, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _laneDefault = __value, _laneDefault));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.OpenElement(1269, "option");
            __builder2.AddAttribute(1270, "value");
            __builder2.AddContent(1271, "First lane");
            __builder2.CloseElement();
            foreach (var known in LaneNames())
            {
                __builder2.OpenElement(1272, "option");
                __builder2.AddAttribute(1273, "value", known);
                __builder2.AddContent(1274, known);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1275, "\n            ");
            __builder2.OpenElement(1276, "div");
            __builder2.AddAttribute(1277, "class", "sc-field");
            __builder2.AddMarkupContent(1278, "<label class=\"sc-field__label\" for=\"sc-max-lanes\">Max lanes per request</label>\n                ");
            __builder2.OpenElement(1279, "input");
            __builder2.AddAttribute(1280, "id", "sc-max-lanes");
            __builder2.AddAttribute(1281, "type", "number");
            __builder2.AddAttribute(1282, "min", "1");
            // Max lanes per request is limited to 1 through 10 by the browser only. The fallback
            // card below says every attempt, including discovered alternatives, counts toward this
            // number.
            __builder2.AddAttribute(1283, "max", "10");
            __builder2.AddAttribute(1284, "class", "sc-input");
            __builder2.AddAttribute(1285, "value", BindConverter.FormatValue(_maxLanes, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1286, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _maxLanes = __value, _maxLanes, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1287, "\n            ");
            __builder2.OpenElement(1288, "label");
            __builder2.AddAttribute(1289, "class", "sc-toggle");
            __builder2.OpenElement(1290, "input");
            __builder2.AddAttribute(1291, "type", "checkbox");
            __builder2.AddAttribute(1292, "checked", _handOff);
            // _handOff binds the hand-off toggle on change, and Save lanes writes it out together
            // with the lane list and default lane.
            __builder2.AddAttribute(1293, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _handOff = __value, _handOff));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1294, "\n                <span class=\"sc-toggle__track\"></span>\n                ");
            __builder2.AddMarkupContent(1295, "<span>Try another route when a provider is unavailable or a model declines the request</span>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1296, "\n\n        ");
            __builder2.OpenElement(1297, "div");
            __builder2.AddAttribute(1298, "class", "sc-row");
            __builder2.OpenElement(1299, "button");
            __builder2.AddAttribute(1300, "type", "button");
            __builder2.AddAttribute(1301, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(1302, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveLanesAsync));
            __builder2.AddContent(1303, "Save lanes");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1304, "\n            ");
            __builder2.OpenElement(1305, "button");
            __builder2.AddAttribute(1306, "type", "button");
            __builder2.AddAttribute(1307, "class", "sc-btn");
            // Save lanes and Reset to detected defaults carry no disabled attribute. The spinner
            // beside them shows while _busy is set.
            __builder2.AddAttribute(1308, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetLanesAsync));
            __builder2.AddContent(1309, "Reset to detected defaults");
            __builder2.CloseElement();
            if (_busy)
            {
                __builder2.AddMarkupContent(1310, "<span class=\"sc-spinner\"></span>");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1311, "\n    ");
            __builder2.OpenElement(1312, "section");
            __builder2.AddAttribute(1313, "class", "sc-card");
            __builder2.AddMarkupContent(1314, "<h2 class=\"sc-card__title\">Fallback model search</h2>\n        ");
            __builder2.AddMarkupContent(1315, "<p class=\"sc-card__copy\">When a provider is unavailable, search configured catalogs for alternatives within these limits. Your model choice determines where to start. When a model declines, enabled hand-offs prefer your less restricted fallback models. All attempts count toward Max lanes per request.</p>\n        ");
            __builder2.OpenElement(1316, "label");
            __builder2.AddAttribute(1317, "class", "sc-toggle");
            __builder2.OpenElement(1318, "input");
            __builder2.AddAttribute(1319, "id", "sc-discovery-enabled");
            __builder2.AddAttribute(1320, "type", "checkbox");
            __builder2.AddAttribute(1321, "checked", _fallbackDiscovery.Enabled);
            // The fallback-search controls bind onto the properties of _fallbackDiscovery, so that
            // object holds the unsaved edits until Save model search.
            __builder2.AddAttribute(1322, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.Enabled = __value, _fallbackDiscovery.Enabled));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1323, "\n            <span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(1324, "<span>Find alternative models when a provider is unavailable</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1325, "\n        ");
            __builder2.OpenElement(1326, "label");
            __builder2.AddAttribute(1327, "class", "sc-toggle");
            __builder2.OpenElement(1328, "input");
            __builder2.AddAttribute(1329, "id", "sc-response-memory");
            __builder2.AddAttribute(1330, "type", "checkbox");
            __builder2.AddAttribute(1331, "checked", _fallbackDiscovery.RememberResponses);
            __builder2.AddAttribute(1332, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.RememberResponses = __value, _fallbackDiscovery.RememberResponses));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1333, "\n            <span class=\"sc-toggle__track\"></span>");
            __builder2.AddMarkupContent(1334, "<span>Remember model responses and use them to rank alternatives</span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1335, "\n        ");
            __builder2.OpenElement(1336, "div");
            __builder2.AddAttribute(1337, "class", "sc-row");
            __builder2.OpenElement(1338, "div");
            __builder2.AddAttribute(1339, "class", "sc-field");
            __builder2.AddMarkupContent(1340, "<label class=\"sc-field__label\" for=\"sc-discovery-providers\">Catalog providers</label>");
            __builder2.OpenElement(1341, "input");
            __builder2.AddAttribute(1342, "id", "sc-discovery-providers");
            __builder2.AddAttribute(1343, "class", "sc-input");
            __builder2.AddAttribute(1344, "placeholder", "OpenRouter");
            __builder2.AddAttribute(1345, "value", _discoveryProviders);
            // Catalog providers and preferred families are free text held in _discoveryProviders
            // and _discoveryNamespaces. The families placeholder says the names are
            // comma-separated.
            __builder2.AddAttribute(1346, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _discoveryProviders = __value, _discoveryProviders));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1347, "\n            ");
            __builder2.OpenElement(1348, "div");
            __builder2.AddAttribute(1349, "class", "sc-field");
            __builder2.AddMarkupContent(1350, "<label class=\"sc-field__label\" for=\"sc-discovery-namespaces\">Preferred model families</label>");
            __builder2.OpenElement(1351, "input");
            __builder2.AddAttribute(1352, "id", "sc-discovery-namespaces");
            __builder2.AddAttribute(1353, "class", "sc-input");
            __builder2.AddAttribute(1354, "placeholder", "Comma-separated catalog namespaces");
            __builder2.AddAttribute(1355, "value", _discoveryNamespaces);
            __builder2.AddAttribute(1356, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _discoveryNamespaces = __value, _discoveryNamespaces));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1357, "\n        ");
            __builder2.OpenElement(1358, "div");
            __builder2.AddAttribute(1359, "class", "sc-row");
            __builder2.OpenElement(1360, "div");
            __builder2.AddAttribute(1361, "class", "sc-field");
            __builder2.AddMarkupContent(1362, "<label class=\"sc-field__label\" for=\"sc-discovery-count\">Candidates per request</label>");
            __builder2.OpenElement(1363, "input");
            __builder2.AddAttribute(1364, "id", "sc-discovery-count");
            __builder2.AddAttribute(1365, "class", "sc-input");
            __builder2.AddAttribute(1366, "type", "number");
            __builder2.AddAttribute(1367, "min", "1");
            __builder2.AddAttribute(1368, "max", "10");
            __builder2.AddAttribute(1369, "value", BindConverter.FormatValue(_fallbackDiscovery.MaxCandidates, CultureInfo.InvariantCulture));
            // Candidates per request is limited to 1 through 10 in the browser only. The two price
            // fields use step 0.01 with min 0 and invariant-culture formatting, so dollar amounts
            // keep a dot as separator.
            __builder2.AddAttribute(1370, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxCandidates = __value, _fallbackDiscovery.MaxCandidates, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1371, "\n            ");
            __builder2.OpenElement(1372, "div");
            __builder2.AddAttribute(1373, "class", "sc-field");
            __builder2.AddMarkupContent(1374, "<label class=\"sc-field__label\" for=\"sc-discovery-input\">Max input price per million tokens ($)</label>");
            __builder2.OpenElement(1375, "input");
            __builder2.AddAttribute(1376, "id", "sc-discovery-input");
            __builder2.AddAttribute(1377, "class", "sc-input");
            __builder2.AddAttribute(1378, "type", "number");
            __builder2.AddAttribute(1379, "min", "0");
            __builder2.AddAttribute(1380, "step", "0.01");
            __builder2.AddAttribute(1381, "value", BindConverter.FormatValue(_fallbackDiscovery.MaxInputPricePerMillionUsd, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1382, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxInputPricePerMillionUsd = __value, _fallbackDiscovery.MaxInputPricePerMillionUsd, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1383, "\n            ");
            __builder2.OpenElement(1384, "div");
            __builder2.AddAttribute(1385, "class", "sc-field");
            __builder2.AddMarkupContent(1386, "<label class=\"sc-field__label\" for=\"sc-discovery-output\">Max output price per million tokens ($)</label>");
            __builder2.OpenElement(1387, "input");
            __builder2.AddAttribute(1388, "id", "sc-discovery-output");
            __builder2.AddAttribute(1389, "class", "sc-input");
            __builder2.AddAttribute(1390, "type", "number");
            __builder2.AddAttribute(1391, "min", "0");
            __builder2.AddAttribute(1392, "step", "0.01");
            __builder2.AddAttribute(1393, "value", BindConverter.FormatValue(_fallbackDiscovery.MaxOutputPricePerMillionUsd, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(1394, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _fallbackDiscovery.MaxOutputPricePerMillionUsd = __value, _fallbackDiscovery.MaxOutputPricePerMillionUsd, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1395, "\n        ");
            __builder2.AddMarkupContent(1396, "<p class=\"sc-muted\">Catalog prices and tool support filter candidates; they do not prove quality or willingness. The chat names every model tried and retains its result.</p>\n        ");
            __builder2.OpenElement(1397, "button");
            __builder2.AddAttribute(1398, "class", "sc-btn sc-btn--primary");
            __builder2.AddAttribute(1399, "disabled", _busy);
            // Save model search is disabled only by _busy, unlike the runtime sections, which also
            // check State.AnyTurnRunning.
            __builder2.AddAttribute(1400, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveFallbackDiscoveryAsync));
            __builder2.AddContent(1401, "Save model search");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1402, "\n    ");
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1403);
        __builder.AddComponentParameter(1404, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(1405, "Id", (object)"extensions");
        __builder.AddComponentParameter(1406, "Title", (object)"Extensions");
        __builder.AddComponentParameter(1407, "Description", (object)"Inspect commands, skills and hooks.");
        __builder.AddComponentParameter(1408, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(1409, "Message", (object)(_message));
        __builder.AddComponentParameter(1410, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(1411, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            // The extensions card gets no parameters from this page.
            __builder2.OpenComponent<global::MileVan.App.Components.Shared.ExtensionsCard>(1412);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // The self-improvement section depends on the static AppState.SelfImprovementAvailable,
        // read on each render. When it is false, the section and all its controls are missing from
        // the tree, and the data section follows directly.
        if (MileVan.App.Services.AppState.SelfImprovementAvailable)
        {
            __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1413);
            __builder.AddComponentParameter(1414, "Open", (object)(OpenDialog));
            __builder.AddComponentParameter(1415, "Id", (object)"improvement");
            __builder.AddComponentParameter(1416, "Title", (object)"Self-improvement");
            __builder.AddComponentParameter(1417, "Description", (object)"Idle cycles and development preferences.");
            __builder.AddComponentParameter(1418, "Filter", (object)(_settingsSearch));
            __builder.AddComponentParameter(1419, "Message", (object)(_message));
            __builder.AddComponentParameter(1420, "IsError", (object)(_messageIsError));
            __builder.AddAttribute(1421, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(1422, "section");
                __builder2.AddAttribute(1423, "class", "sc-card");
                __builder2.AddMarkupContent(1424, "<h2 class=\"sc-card__title\">Self-improvement</h2>\n        ");
                __builder2.OpenElement(1425, "p");
                __builder2.AddAttribute(1426, "class", "sc-card__copy");
                __builder2.AddContent(1427, DesktopHost.ApplicationTitle);
                __builder2.AddContent(1428, " fixes its own defects and builds features people asked it for, in an isolated worktree of its source, while nobody is using it. Each cycle must pass the build and test checks before its branch is kept. See the ");
                __builder2.AddMarkupContent(1429, "<a href=\"/self-improvement\">Self-improvement</a> page for the backlog.");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1430, "\n        ");
                __builder2.OpenElement(1431, "div");
                __builder2.AddAttribute(1432, "class", "sc-list");
                __builder2.OpenElement(1433, "div");
                __builder2.AddAttribute(1434, "class", "sc-list__row");
                __builder2.OpenElement(1435, "label");
                __builder2.AddAttribute(1436, "class", "sc-toggle");
                __builder2.OpenElement(1437, "input");
                __builder2.AddAttribute(1438, "type", "checkbox");
                __builder2.AddAttribute(1439, "checked", _selfImprovement.Enabled);
                // The toggles and fields in this section bind onto _selfImprovement in place,
                // except the idle minutes, which live in their own _selfImprovementIdleMinutes
                // field. Save self-improvement settings calls SaveSelfImprovementAsync.
                __builder2.AddAttribute(1440, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.Enabled = __value, _selfImprovement.Enabled));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1441, "\n                    <span class=\"sc-toggle__track\"></span>\n                    ");
                __builder2.AddMarkupContent(1442, "<span>Observe defects and feature requests, and run improvement cycles when idle</span>");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1443, "\n            ");
                __builder2.OpenElement(1444, "div");
                __builder2.AddAttribute(1445, "class", "sc-list__row");
                __builder2.OpenElement(1446, "label");
                __builder2.AddAttribute(1447, "class", "sc-field__label");
                __builder2.AddAttribute(1448, "for", "sc-si-repo");
                __builder2.AddContent(1449, DesktopHost.ApplicationTitle);
                __builder2.AddContent(1450, " source repository");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1451, "\n                ");
                __builder2.OpenElement(1452, "input");
                __builder2.AddAttribute(1453, "id", "sc-si-repo");
                __builder2.AddAttribute(1454, "class", "sc-input sc-input--mono");
                // The placeholder shows _selfImprovementDetected, or a prompt to enter the
                // checkout folder when that is null. So an empty field still shows what it would
                // fall back to.
                __builder2.AddAttribute(1455, "placeholder", _selfImprovementDetected ?? "Not found: enter the checkout folder");
                __builder2.AddAttribute(1456, "value", _selfImprovement.RepositoryRoot);
                // This field uses a handler instead of a binder, so a blank value becomes null and
                // any other text is trimmed, the same rule as the editor command. For example, "
                // /src/app " is stored as "/src/app".
                __builder2.AddAttribute(1457, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) =>
                                   _selfImprovement.RepositoryRoot = string.IsNullOrWhiteSpace(e.Value?.ToString()) ? null : e.Value!.ToString()!.Trim()));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1458, "\n                ");
                __builder2.OpenElement(1459, "p");
                __builder2.AddAttribute(1460, "class", "sc-muted sc-note");
                // The note picks one of three cases in order: a configured folder, then no folder
                // and nothing detected, then no folder but a detected checkout whose path is
                // appended. With RepositoryRoot blank and _selfImprovementDetected set to
                // "/work/app", the text ends with ": /work/app".
                __builder2.AddContent(1461,
                         !string.IsNullOrWhiteSpace(_selfImprovement.RepositoryRoot) ? "Repair cycles use the configured source folder after these settings are saved."
                    : _selfImprovementDetected is null ? "No checkout was detected near this build; set a source folder to enable repair cycles."
                    : "Empty uses the detected checkout: " + _selfImprovementDetected
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1462, "\n            ");
                __builder2.OpenElement(1463, "div");
                __builder2.AddAttribute(1464, "class", "sc-row");
                __builder2.OpenElement(1465, "div");
                __builder2.AddAttribute(1466, "class", "sc-field");
                __builder2.AddMarkupContent(1467, "<label class=\"sc-field__label\" for=\"sc-si-idle\">Quiet minutes before a cycle starts</label>");
                __builder2.OpenElement(1468, "input");
                __builder2.AddAttribute(1469, "id", "sc-si-idle");
                __builder2.AddAttribute(1470, "class", "sc-input");
                __builder2.AddAttribute(1471, "type", "number");
                __builder2.AddAttribute(1472, "min", "1");
                __builder2.AddAttribute(1473, "max", "720");
                __builder2.AddAttribute(1474, "value", BindConverter.FormatValue(_selfImprovementIdleMinutes, CultureInfo.InvariantCulture));
                // Quiet minutes are limited to 1 through 720 and attempts to 1 through 10 in the
                // browser only. Both parse with the invariant culture like the other number
                // fields.
                __builder2.AddAttribute(1475, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovementIdleMinutes = __value, _selfImprovementIdleMinutes, CultureInfo.InvariantCulture));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1476, "\n                ");
                __builder2.OpenElement(1477, "div");
                __builder2.AddAttribute(1478, "class", "sc-field");
                __builder2.AddMarkupContent(1479, "<label class=\"sc-field__label\" for=\"sc-si-attempts\">Attempts for ordinary repairs</label>");
                __builder2.OpenElement(1480, "input");
                __builder2.AddAttribute(1481, "id", "sc-si-attempts");
                __builder2.AddAttribute(1482, "class", "sc-input");
                __builder2.AddAttribute(1483, "type", "number");
                __builder2.AddAttribute(1484, "min", "1");
                __builder2.AddAttribute(1485, "max", "10");
                __builder2.AddAttribute(1486, "value", BindConverter.FormatValue(_selfImprovement.MaxAttemptsPerItem, CultureInfo.InvariantCulture));
                __builder2.AddAttribute(1487, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.MaxAttemptsPerItem = __value, _selfImprovement.MaxAttemptsPerItem, CultureInfo.InvariantCulture));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1488, "\n                ");
                __builder2.OpenElement(1489, "div");
                __builder2.AddAttribute(1490, "class", "sc-field");
                __builder2.AddMarkupContent(1491, "<label class=\"sc-field__label\" for=\"sc-si-lane\">Lane (empty: your default)</label>");
                __builder2.OpenElement(1492, "input");
                __builder2.AddAttribute(1493, "id", "sc-si-lane");
                __builder2.AddAttribute(1494, "class", "sc-input");
                __builder2.AddAttribute(1495, "value", _selfImprovement.Lane);
                // The lane field binds on change. Its label says an empty value means the default
                // lane.
                __builder2.AddAttribute(1496, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.Lane = __value, _selfImprovement.Lane));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1497, "\n            ");
                __builder2.OpenElement(1498, "div");
                __builder2.AddAttribute(1499, "class", "sc-list__row");
                __builder2.OpenElement(1500, "label");
                __builder2.AddAttribute(1501, "class", "sc-toggle");
                __builder2.OpenElement(1502, "input");
                __builder2.AddAttribute(1503, "type", "checkbox");
                __builder2.AddAttribute(1504, "checked", _selfImprovement.AllowNativeLanes);
                __builder2.AddAttribute(1505, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.AllowNativeLanes = __value, _selfImprovement.AllowNativeLanes));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1506, "<span class=\"sc-toggle__track\"></span>");
                __builder2.AddMarkupContent(1507, "<span>Let native CLI lanes (Claude Code, Codex, Gemini CLI, Grok Build) run cycles unattended</span>");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1508, "\n            ");
                __builder2.OpenElement(1509, "div");
                __builder2.AddAttribute(1510, "class", "sc-list__row");
                __builder2.OpenElement(1511, "label");
                __builder2.AddAttribute(1512, "class", "sc-toggle");
                __builder2.OpenElement(1513, "input");
                __builder2.AddAttribute(1514, "type", "checkbox");
                __builder2.AddAttribute(1515, "checked", _selfImprovement.StopWhenUserReturns);
                __builder2.AddAttribute(1516, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.StopWhenUserReturns = __value, _selfImprovement.StopWhenUserReturns));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1517, "<span class=\"sc-toggle__track\"></span>");
                __builder2.AddMarkupContent(1518, "<span>Stop a running cycle when you come back (it waits for the next quiet moment)</span>");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1519, "\n            ");
                __builder2.OpenElement(1520, "div");
                __builder2.AddAttribute(1521, "class", "sc-list__row");
                __builder2.OpenElement(1522, "label");
                __builder2.AddAttribute(1523, "class", "sc-toggle");
                __builder2.OpenElement(1524, "input");
                __builder2.AddAttribute(1525, "type", "checkbox");
                __builder2.AddAttribute(1526, "checked", _selfImprovement.AllowUnderDebugger);
                // These toggles bind like the ones above. The merge and goal-repair switches are
                // independent, and the note below describes what happens with both off.
                __builder2.AddAttribute(1527, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.AllowUnderDebugger = __value, _selfImprovement.AllowUnderDebugger));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1528, "<span class=\"sc-toggle__track\"></span>");
                __builder2.AddMarkupContent(1529, "<span>Let cycles start while a debugger is attached (the \"self-improvement\" VS Code launch profile sets this)</span>");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1530, "\n            ");
                __builder2.OpenElement(1531, "div");
                __builder2.AddAttribute(1532, "class", "sc-list__row");
                __builder2.OpenElement(1533, "label");
                __builder2.AddAttribute(1534, "class", "sc-toggle");
                __builder2.OpenElement(1535, "input");
                __builder2.AddAttribute(1536, "type", "checkbox");
                __builder2.AddAttribute(1537, "checked", _selfImprovement.MergeVerifiedFixes);
                __builder2.AddAttribute(1538, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.MergeVerifiedFixes = __value, _selfImprovement.MergeVerifiedFixes));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1539, "<span class=\"sc-toggle__track\"></span>");
                __builder2.AddMarkupContent(1540, "<span>Automatically merge ordinary verified fixes when the source checkout is clean and unchanged</span>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1541, "\n                ");
                __builder2.OpenElement(1542, "label");
                __builder2.AddAttribute(1543, "class", "sc-toggle");
                __builder2.OpenElement(1544, "input");
                __builder2.AddAttribute(1545, "type", "checkbox");
                __builder2.AddAttribute(1546, "checked", _selfImprovement.AutoApplyGoalRepairs);
                __builder2.AddAttribute(1547, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _selfImprovement.AutoApplyGoalRepairs = __value, _selfImprovement.AutoApplyGoalRepairs));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1548, "<span class=\"sc-toggle__track\"></span>");
                __builder2.AddMarkupContent(1549, "<span>Automatically merge and install verified goal repairs when idle, then continue saved goals after restart</span>");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1550, "\n                ");
                __builder2.AddMarkupContent(1551, "<p class=\"sc-muted sc-note\">Completed actions stay recorded. Paused or cancelled goals stay stopped. An uncertain send still needs verification before it can be repeated.</p>\n                ");
                __builder2.AddMarkupContent(1552, "<p class=\"sc-muted sc-note\">Automatic goal repairs keep retrying with backoff. The attempt limit above applies to ordinary repairs.</p>\n                ");
                __builder2.OpenElement(1553, "p");
                __builder2.AddAttribute(1554, "class", "sc-muted sc-note");
                __builder2.AddContent(1555, "With both options off, verified fixes stay on their own ");
                __builder2.AddMarkupContent(1556, "<code>milevan/self-improvement-…</code> branches for you to review and merge. Build and test commands are discovered from the repository; override them under ");
                __builder2.AddMarkupContent(1557, "<code>Coding:SelfImprovement:Checks</code> in ");
                __builder2.OpenElement(1558, "code");
                // The settings file path in the note comes from SettingsFile.Path, the same source
                // as in the permissions help.
                __builder2.AddContent(1559, SettingsFile.Path);
                __builder2.CloseElement();
                __builder2.AddContent(1560, ".");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1561, "\n            ");
                __builder2.OpenElement(1562, "div");
                __builder2.AddAttribute(1563, "class", "sc-row");
                __builder2.OpenElement(1564, "button");
                __builder2.AddAttribute(1565, "type", "button");
                __builder2.AddAttribute(1566, "class", "sc-btn sc-btn--primary");
                __builder2.AddAttribute(1567, "disabled", _busy);
                // Saving is disabled only while _busy, not while a turn is running.
                __builder2.AddAttribute(1568, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveSelfImprovementAsync));
                __builder2.AddContent(1569, "Save self-improvement settings");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<global::MileVan.App.Components.Shared.SettingsDialog>(1570);
        __builder.AddComponentParameter(1571, "Open", (object)(OpenDialog));
        __builder.AddComponentParameter(1572, "Id", (object)"data");
        __builder.AddComponentParameter(1573, "Title", (object)"Data and logs");
        __builder.AddComponentParameter(1574, "Description", (object)"Find local files and storage information.");
        __builder.AddComponentParameter(1575, "Filter", (object)(_settingsSearch));
        __builder.AddComponentParameter(1576, "Message", (object)(_message));
        __builder.AddComponentParameter(1577, "IsError", (object)(_messageIsError));
        __builder.AddAttribute(1578, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(1579, "section");
            __builder2.AddAttribute(1580, "class", "sc-card");
            __builder2.AddMarkupContent(1581, "<h2 class=\"sc-card__title\">Data</h2>\n        ");
            __builder2.OpenElement(1582, "p");
            __builder2.AddAttribute(1583, "class", "sc-card__copy");
            __builder2.AddContent(1584, "Where ");
            __builder2.AddContent(1585, DesktopHost.ApplicationTitle);
            __builder2.AddContent(1586, " keeps its sessions, settings, secrets, and logs on this computer.");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1587, "\n        ");
            __builder2.OpenElement(1588, "div");
            __builder2.AddAttribute(1589, "class", "sc-list");
            __builder2.OpenElement(1590, "div");
            __builder2.AddAttribute(1591, "class", "sc-list__row");
            __builder2.OpenElement(1592, "div");
            __builder2.AddAttribute(1593, "class", "sc-grow");
            __builder2.AddMarkupContent(1594, "<div class=\"sc-field__label\">Data folder</div>");
            __builder2.OpenElement(1595, "div");
            __builder2.AddAttribute(1596, "class", "sc-mono");
            // The data folder row shows State.Paths.RootDirectory. Its button passes that same
            // path to FolderLauncher.OpenAsync, whose task becomes the click callback's task.
            __builder2.AddContent(1597, State.Paths.RootDirectory);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1598, "\n                ");
            __builder2.OpenElement(1599, "button");
            __builder2.AddAttribute(1600, "type", "button");
            __builder2.AddAttribute(1601, "class", "sc-btn sc-btn--sm");
            __builder2.AddAttribute(1602, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => FolderLauncher.OpenAsync(State.Paths.RootDirectory)));
            __builder2.AddContent(1603, "Open folder");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1604, "\n            ");
            __builder2.OpenElement(1605, "div");
            __builder2.AddAttribute(1606, "class", "sc-list__row");
            __builder2.OpenElement(1607, "div");
            __builder2.AddAttribute(1608, "class", "sc-grow");
            __builder2.AddMarkupContent(1609, "<div class=\"sc-field__label\">Secret vault</div>");
            __builder2.OpenElement(1610, "div");
            __builder2.AddAttribute(1611, "class", "sc-mono");
            __builder2.AddContent(1612, State.Paths.SecretsDbPath);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1613, "\n                ");
            __builder2.OpenElement(1614, "span");
            // The vault chip uses the ok class when State.KeyStore.IsAvailable is true and the
            // warn class otherwise. Its text is KeyStoreLabel, as in the credentials card.
            __builder2.AddAttribute(1615, "class", "sc-chip " + (
                               State.KeyStore.IsAvailable
                                      ? "sc-chip--ok"
                                      : "sc-chip--warn"
            ));
            __builder2.AddContent(1616, KeyStoreLabel);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1617, "\n            ");
            __builder2.OpenElement(1618, "div");
            __builder2.AddAttribute(1619, "class", "sc-list__row");
            __builder2.OpenElement(1620, "div");
            __builder2.AddAttribute(1621, "class", "sc-grow");
            __builder2.AddMarkupContent(1622, "<div class=\"sc-field__label\">Log file</div>");
            __builder2.OpenElement(1623, "div");
            __builder2.AddAttribute(1624, "class", "sc-mono");
            // The log path uses DesktopHost.LogPath and falls back to State.Paths.LogPath when
            // that is null. The Open folder button beside it calls OpenLogFolder.
            __builder2.AddContent(1625, DesktopHost.LogPath ?? State.Paths.LogPath);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1626, "\n                ");
            __builder2.OpenElement(1627, "button");
            __builder2.AddAttribute(1628, "type", "button");
            __builder2.AddAttribute(1629, "class", "sc-btn sc-btn--sm");
            __builder2.AddAttribute(1630, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenLogFolder));
            __builder2.AddContent(1631, "Open folder");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1632, "\n    ");
            __builder2.OpenElement(1633, "section");
            __builder2.AddAttribute(1634, "class", "sc-card");
            __builder2.AddMarkupContent(1635, "<h2 class=\"sc-card__title\">Goal history</h2>\n        ");
            __builder2.OpenElement(1636, "p");
            __builder2.AddAttribute(1637, "class", "sc-card__copy");
            __builder2.AddContent(1638, DesktopHost.ApplicationTitle);
            __builder2.AddMarkupContent(1639, " saves a record of everything an agent ran for a goal, with the full output, so you can check the work later.\n            Trimming removes the full output from old records once the work is closed; it keeps what happened, a short excerpt and a\n            fingerprint of the output. Goals that are still working are never touched.\n        ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1640, "\n        ");
            __builder2.OpenElement(1641, "label");
            __builder2.AddAttribute(1642, "class", "sc-toggle");
            __builder2.OpenElement(1643, "input");
            __builder2.AddAttribute(1644, "type", "checkbox");
            __builder2.AddAttribute(1645, "checked", Prefs.CompactGoalReceipts);
            // The trim switch is disabled while _compacting. Its change writes CompactGoalReceipts
            // through UpdatePref with the event's bool. The aria-label repeats the visible
            // sentence with the application title.
            __builder2.AddAttribute(1646, "disabled", _compacting);
            __builder2.AddAttribute(1647, "aria-label", "Trim old goal records while " + DesktopHost.ApplicationTitle + " is idle");
            __builder2.AddAttribute(1648, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (ChangeEventArgs e) => UpdatePref(p => p.CompactGoalReceipts = (bool)e.Value!)));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1649, "\n            <span class=\"sc-toggle__track\"></span>");
            __builder2.OpenElement(1650, "span");
            __builder2.AddContent(1651, "Trim old goal records while ");
            __builder2.AddContent(1652, DesktopHost.ApplicationTitle);
            __builder2.AddContent(1653, " is idle");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1654, "\n        ");
            __builder2.AddMarkupContent(1655, "<p class=\"sc-muted sc-note\">Applies a month after an attempt is closed, or a week after a goal finishes.</p>");
            // Three states are checked in order. A read error in _goalStorageError shows an alert.
            // With no error and no report yet, a Spinner shows. Otherwise the report figures
            // render. Because the error is checked first, no report figures are shown while an
            // error is set.
            if (_goalStorageError is { } unreadable)
            {
                __builder2.OpenElement(1656, "div");
                __builder2.AddAttribute(1657, "class", "sc-notice sc-notice--error");
                __builder2.AddAttribute(1658, "role", "alert");
                __builder2.AddContent(1659, "Couldn't read the goals folder: ");
                __builder2.AddContent(1660, unreadable);
                __builder2.CloseElement();
            }
            else if (_goalStorage is null)
            {
                __builder2.OpenComponent<global::MileVan.App.Components.Shared.Spinner>(1661);
                __builder2.CloseComponent();
            }
            else
            {
                var report = _goalStorage;
                __builder2.OpenElement(1662, "div");
                __builder2.AddAttribute(1663, "class", "sc-list");
                __builder2.OpenElement(1664, "div");
                __builder2.AddAttribute(1665, "class", "sc-list__row");
                __builder2.OpenElement(1666, "div");
                __builder2.AddAttribute(1667, "class", "sc-grow");
                __builder2.AddMarkupContent(1668, "<div class=\"sc-field__label\">Goal list</div>");
                __builder2.OpenElement(1669, "div");
                __builder2.AddAttribute(1670, "class", "sc-mono");
                // The goal-list path is built with Path.Combine from report.Directory and
                // "objectives.json", so the separator follows the platform.
                __builder2.AddContent(1671, System.IO.Path.Combine(report.Directory, "objectives.json"));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1672, "\n                    ");
                __builder2.OpenElement(1673, "span");
                __builder2.AddAttribute(1674, "class", "sc-chip");
                // Byte counts for the goal list, the saved outputs and each stray item are all
                // formatted by GoalReceiptCompaction.Size, so the units match across rows.
                __builder2.AddContent(1675, MileVan.Hosting.Goals.GoalReceiptCompaction.Size(report.InventoryBytes));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(1676, "\n                ");
                __builder2.OpenElement(1677, "div");
                __builder2.AddAttribute(1678, "class", "sc-list__row");
                __builder2.OpenElement(1679, "div");
                __builder2.AddAttribute(1680, "class", "sc-grow");
                __builder2.AddMarkupContent(1681, "<div class=\"sc-field__label\">Saved outputs</div>");
                __builder2.OpenElement(1682, "div");
                __builder2.AddAttribute(1683, "class", "sc-muted");
                // The text depends on BodyLogs. Zero gives "No goal history yet." and no size
                // chip. One gives "1 file in receipt-bodies". Four gives "4 files in
                // receipt-bodies", with the size chip beside it.
                __builder2.AddContent(1684,
                                 report.BodyLogs == 0
                                      ? "No goal history yet."
                                      : $"{report.BodyLogs} file{(report.BodyLogs == 1 ? "" : "s")} in receipt-bodies"
                );
                __builder2.CloseElement();
                __builder2.CloseElement();
                if (report.BodyLogs > 0)
                {
                    __builder2.OpenElement(1685, "span");
                    __builder2.AddAttribute(1686, "class", "sc-chip");
                    __builder2.AddContent(1687, MileVan.Hosting.Goals.GoalReceiptCompaction.Size(report.BodyLogBytes));
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                // The stray-items paragraph and list appear only when report.Stray has entries.
                // The paragraph picks "item" or "items" by comparing the count with one.
                if (report.Stray.Count > 0)
                {
                    __builder2.OpenElement(1688, "p");
                    __builder2.AddAttribute(1689, "class", "sc-muted sc-note");
                    __builder2.AddContent(1690, report.Stray.Count);
                    __builder2.AddContent(1691, " item");
                    __builder2.AddContent(1692, report.Stray.Count == 1 ? "" : "s");
                    __builder2.AddContent(1693, " in the goals folder that ");
                    __builder2.AddContent(1694, DesktopHost.ApplicationTitle);
                    __builder2.AddContent(1695, " does not use (");
                    __builder2.AddContent(1696, MileVan.Hosting.Goals.GoalReceiptCompaction.Size(report.StrayBytes));
                    __builder2.AddMarkupContent(1697, "),\n                    left by other programs or a backup copy. Delete them yourself if you no longer need them; ");
                    __builder2.AddContent(1698, DesktopHost.ApplicationTitle);
                    __builder2.AddMarkupContent(1699, " never removes them.\n                ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(1700, "\n                ");
                    __builder2.OpenElement(1701, "div");
                    __builder2.AddAttribute(1702, "class", "sc-list");
                    foreach (var stray in report.Stray)
                    {
                        __builder2.OpenElement(1703, "div");
                        __builder2.AddAttribute(1704, "class", "sc-list__row");
                        __builder2.OpenElement(1705, "div");
                        __builder2.AddAttribute(1706, "class", "sc-grow sc-mono");
                        // Each stray row's label comes from StrayLabel, which gets both the report
                        // and the item, and its chip shows the item's own byte size.
                        __builder2.AddContent(1707, StrayLabel(report, stray));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(1708, "\n                            ");
                        __builder2.OpenElement(1709, "span");
                        __builder2.AddAttribute(1710, "class", "sc-chip");
                        __builder2.AddContent(1711, MileVan.Hosting.Goals.GoalReceiptCompaction.Size(stray.Bytes));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
            }
            __builder2.OpenElement(1712, "p");
            __builder2.AddAttribute(1713, "class", "sc-muted sc-note");
            // CompactionStatus is rendered in every state above, including error and loading.
            __builder2.AddContent(1714, CompactionStatus);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1715, "\n        ");
            __builder2.OpenElement(1716, "div");
            __builder2.AddAttribute(1717, "class", "sc-row");
            __builder2.OpenElement(1718, "button");
            __builder2.AddAttribute(1719, "type", "button");
            __builder2.AddAttribute(1720, "class", "sc-btn sc-btn--sm");
            // While _compacting, Trim now and Check again are disabled and the label reads
            // "Trimming…". aria-busy is written as the string "true" or "false" because a bool
            // would become a present or absent attribute, not the text ARIA expects.
            __builder2.AddAttribute(1721, "disabled", _compacting);
            __builder2.AddAttribute(1722, "aria-busy", _compacting ? "true" : "false");
            __builder2.AddAttribute(1723, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CompactNowAsync));
            __builder2.AddContent(1724, _compacting ? "Trimming…" : "Trim now");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1725, "\n            ");
            __builder2.OpenElement(1726, "button");
            __builder2.AddAttribute(1727, "type", "button");
            __builder2.AddAttribute(1728, "class", "sc-btn sc-btn--sm");
            __builder2.AddAttribute(1729, "disabled", _compacting);
            // Check again calls LoadGoalStorageAsync. Open goals folder stays enabled during
            // trimming and calls OpenGoalsFolder.
            __builder2.AddAttribute(1730, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadGoalStorageAsync));
            __builder2.AddContent(1731, "Check again");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1732, "\n            ");
            __builder2.OpenElement(1733, "button");
            __builder2.AddAttribute(1734, "type", "button");
            __builder2.AddAttribute(1735, "class", "sc-btn sc-btn--sm");
            __builder2.AddAttribute(1736, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenGoalsFolder));
            __builder2.AddContent(1737, "Open goals folder");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(1738, "\n        ");
            __builder2.AddMarkupContent(1739, "<p class=\"sc-muted sc-note\">Trim now runs one pass right away, even with the switch off. Trimmed outputs can't be brought back; goals still working are left alone.</p>");
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        // These three calls close the Advanced list, the details element and the root page div, in
        // that order. They match the opens for the list, the details element and the root div.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
