/*
 * Builds the Settings page by hand as a Blazor render tree. It shows a top bar with a back link,
 * an optional status notice, a search box, a grid of main SettingsDialog categories and a
 * collapsible "More settings" group of further dialogs. Each dialog's body is a RenderFragment
 * method of this class. Every dialog receives the same search text as Filter, plus the shared
 * _message and _messageIsError. Typing in the search box goes through SetSettingsSearch into
 * _settingsSearch. The re-render that follows passes the new text to every dialog and opens the
 * "More settings" group when the text is not blank.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MileVan.App.Components.Shared;
using MileVan.App.Services;
using MileVan.Hosting;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Personal;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Secrets;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.App.Components.Pages;

public sealed partial class Settings
{
    /// <summary>
    /// Bound two-way to the search input. Any non-whitespace value forces the "More settings"
    /// details element open.
    /// </summary>
    private string _settingsSearch = "";
    private CodingPermissionRules _permissionRules = new();
    /// <summary>
    /// The readonly modifier only fixes the dictionary references. Entries can still be added,
    /// changed or removed in place, but neither dictionary can be swapped for a new instance.
    /// </summary>
    private readonly Dictionary<string, string> _keyInputs = [];
    private readonly Dictionary<string, bool> _keyStatus = [];
    private string _braveKeyInput = "";
    private List<LaneRow> _lanes = [];
    private List<SecretEntry> _secrets = [];
    private string _credentialSearch = "";
    private string _defaultModelLane = "";
    private string _defaultModel = "";
    private IReadOnlyList<string> _defaultModels = [];
    private IReadOnlyList<LlmCatalogModel> _defaultModelDetails = [];
    private string _laneDefault = "";
    /// <summary>
    /// Starts at 3 and keeps that value until something in this class assigns it.
    /// </summary>
    private int _maxLanes = 3;
    private bool _handOff = true;
    private CodingFallbackDiscoveryOptions _fallbackDiscovery = new();
    private string _discoveryProviders = "";
    private string _discoveryNamespaces = "";
    private IReadOnlyList<ModelResponseSummary> _modelHistory = [];
    private string _secretName = "";
    private string _secretValue = "";
    private string _secretSite = "";
    private string _secretUsername = "";
    private int _repairAttempts = 1;
    private CodingComputerOptions _computer = new();
    private List<CheckRow> _checks = [];
    private IReadOnlyList<CodingLane> _sourceLanes = [];
    /// <summary>
    /// Fully qualified because the type lives in the MileVan.Hosting.Mcp namespace, which is not
    /// among the usings.
    /// </summary>
    private List<MileVan.Hosting.Mcp.ExternalMcpServer> _mcpServers = [];
    private List<string> _mcpProblems = [];
    /// <summary>
    /// The transport starts as "stdio", so the MCP form opens with that choice before the user
    /// picks another.
    /// </summary>
    private string _mcpTransport = "stdio";
    private string _mcpUrl = "";
    private string _mcpBearer = "";
    private string _mcpName = "";
    private string _mcpCommand = "";
    private string _mcpArguments = "";
    private string _mcpEnvironment = "";
    private SelfImprovementOptions _selfImprovement = new();
    /// <summary>
    /// Starts at 10 minutes and keeps that value until it is assigned elsewhere in this class.
    /// </summary>
    private int _selfImprovementIdleMinutes = 10;

    /// <summary>
    /// Static, so one array is shared by every Settings instance. All eight entries also appear in
    /// KnownProviders.
    /// </summary>
    private static readonly string[] ByokProviders = ["OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice"];
    /// <summary>
    /// Fifteen provider names. It holds every ByokProviders entry, plus the native and CLI agents
    /// and the local servers Ollama and LMStudio.
    /// </summary>
    private static readonly string[] KnownProviders = ["ClaudeCodeNative", "CodexNative", "GeminiCliNative", "ClaudeCode", "CodexCli", "OpenAI", "Claude", "Gemini", "OpenRouter", "DeepSeek", "Grok", "HuggingFace", "Venice", "Ollama", "LMStudio"];

    /// <summary>
    /// The sequence numbers jump between dialogs, for example 39 to 111 and 119 to 166. The
    /// renderer's diff relies only on each call keeping a fixed number that rises in source order.
    /// Any frame you insert must take an unused number in the right gap, and existing numbers
    /// should not be renumbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The page title text comes from the PageTitleContent fragment, not from a literal string.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", new RenderFragment(PageTitleContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "sc-page");
        __builder.OpenElement(6, "header");
        __builder.AddAttribute(7, "class", "sc-topbar");
        // This static heading and copy are emitted as one raw markup frame. The renderer does not
        // diff inside it, so it cannot hold bound values.
        __builder.AddMarkupContent(8, "<div><h1 class=\"sc-topbar__title\">Settings</h1>\n            <p class=\"sc-topbar__copy\">Make it yours. Open a category, or ask the agent to change a setting.</p></div>\n        ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "sc-topbar__actions");
        __builder.OpenElement(11, "a");
        __builder.AddAttribute(12, "class", "sc-btn sc-btn--primary");
        // The href and the label below use the same null test on _returnSessionId, so they always
        // agree. Null gives "/" with "Back to home". Any id gives AppNavigation.SessionUrl(id)
        // with "Back to session".
        __builder.AddAttribute(13, "href", _returnSessionId == null ? "/" : AppNavigation.SessionUrl(_returnSessionId));
        __builder.AddContent(14, _returnSessionId == null ? "Back to home" : "Back to session");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The notice only exists while _message is non-null. Its class joins the base with a
        // modifier. For example, _messageIsError true renders "sc-notice sc-notice--error", and
        // false renders "sc-notice sc-notice--info". role="status" lets assistive technology
        // announce the text when it appears.
        if (_message != null)
        {
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "sc-notice " + (_messageIsError ? "sc-notice--error" : "sc-notice--info"));
            __builder.AddAttribute(17, "role", "status");
            __builder.AddContent(18, _message);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(19, "<div class=\"sc-settings-intro\"><span class=\"sc-chip\">You can just ask</span>\n        <p>“Make my current selections the default model, provider and reasoning.”</p>\n        <span class=\"sc-muted\">The agent can read and change settings for you.</span></div>\n    ");
        __builder.AddMarkupContent(20, "<label class=\"sc-field__label\" for=\"sc-settings-search\">Find a setting</label>\n    ");
        __builder.OpenElement(21, "input");
        __builder.AddAttribute(22, "id", "sc-settings-search");
        __builder.AddAttribute(23, "class", "sc-input sc-settings-search");
        __builder.AddAttribute(24, "type", "search");
        __builder.AddAttribute(25, "placeholder", "Search models, permissions, Chrome…");
        // BindConverter formats the current search text as the input's value attribute.
        __builder.AddAttribute(26, "value", BindConverter.FormatValue(_settingsSearch));
        // The binder fires on the oninput event, not onchange. SetSettingsSearch therefore runs on
        // every keystroke, and the dialogs get the new Filter on each character typed.
        __builder.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(SetSettingsSearch), _settingsSearch));
        // Tells the renderer that the element's own event updates the value attribute. This is how
        // a bound input keeps what the user typed during diffing.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\n    ");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "sc-settings-grid");

        // Message and IsError go to every dialog, not just the dialog whose action produced them.
        // How a dialog uses them is up to SettingsDialog.
        __builder.OpenComponent<SettingsDialog>(31);
        __builder.AddComponentParameter(32, "Id", "models");
        __builder.AddComponentParameter(33, "Title", "Models and defaults");
        __builder.AddComponentParameter(34, "Description", "Starting provider, model and reasoning.");
        __builder.AddComponentParameter(35, "Filter", _settingsSearch);
        __builder.AddComponentParameter(36, "Message", _message);
        __builder.AddComponentParameter(37, "IsError", _messageIsError);
        // The ?? operator only replaces null. A null Prefs.DefaultModel shows "Use configured
        // defaults", but an empty string would be passed through as an empty summary.
        __builder.AddComponentParameter(38, "Summary", Prefs.DefaultModel ?? "Use configured defaults");
        __builder.AddAttribute(39, "ChildContent", new RenderFragment(ModelsContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(111, "\n    ");

        // This dialog passes no Summary, so SettingsDialog receives none for it.
        __builder.OpenComponent<SettingsDialog>(112);
        __builder.AddComponentParameter(113, "Id", "providers");
        __builder.AddComponentParameter(114, "Title", "Providers and API keys");
        __builder.AddComponentParameter(115, "Description", "Connect a cloud provider or model server.");
        __builder.AddComponentParameter(116, "Filter", _settingsSearch);
        __builder.AddComponentParameter(117, "Message", _message);
        __builder.AddComponentParameter(118, "IsError", _messageIsError);
        __builder.AddAttribute(119, "ChildContent", new RenderFragment(ProvidersContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(166, "\n    ");

        __builder.OpenComponent<SettingsDialog>(167);
        __builder.AddComponentParameter(168, "Id", "behavior");
        __builder.AddComponentParameter(169, "Title", "Appearance and permissions");
        __builder.AddComponentParameter(170, "Description", "Text size, reasoning display, editor and approvals.");
        __builder.AddComponentParameter(171, "Filter", _settingsSearch);
        __builder.AddComponentParameter(172, "Message", _message);
        __builder.AddComponentParameter(173, "IsError", _messageIsError);
        __builder.AddAttribute(174, "ChildContent", new RenderFragment(BehaviorContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(315, "\n    ");

        __builder.OpenComponent<SettingsDialog>(316);
        __builder.AddComponentParameter(317, "Id", "memory");
        __builder.AddComponentParameter(318, "Title", "Memory");
        __builder.AddComponentParameter(319, "Description", "What the agent remembers and how it learns.");
        __builder.AddComponentParameter(320, "Filter", _settingsSearch);
        __builder.AddComponentParameter(321, "Message", _message);
        __builder.AddComponentParameter(322, "IsError", _messageIsError);
        // Shows "On" only when both the user preference Prefs.PersonalMemoryEnabled and
        // State.MemoryOptions.Enabled are true. If either is false, the summary reads "Off".
        __builder.AddComponentParameter(323, "Summary", Prefs.PersonalMemoryEnabled && State.MemoryOptions.Enabled ? "On" : "Off");
        __builder.AddAttribute(324, "ChildContent", new RenderFragment(MemoryContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(327, "\n    ");

        __builder.OpenComponent<SettingsDialog>(328);
        __builder.AddComponentParameter(329, "Id", "credentials");
        __builder.AddComponentParameter(330, "Title", "Credentials");
        __builder.AddComponentParameter(331, "Description", "Save or import passwords, tokens and keys.");
        __builder.AddComponentParameter(332, "Filter", _settingsSearch);
        __builder.AddComponentParameter(333, "Message", _message);
        __builder.AddComponentParameter(334, "IsError", _messageIsError);
        // The count is taken from _secrets at render time. For example, three entries render "3
        // saved", and an empty list renders "0 saved".
        __builder.AddComponentParameter(335, "Summary", $"{_secrets.Count} saved");
        __builder.AddAttribute(336, "ChildContent", new RenderFragment(CredentialsContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(491, "\n    ");

        __builder.OpenComponent<SettingsDialog>(492);
        __builder.AddComponentParameter(493, "Id", "connections");
        __builder.AddComponentParameter(494, "Title", "Connected apps and tools");
        __builder.AddComponentParameter(495, "Description", "MCP servers and your account connectors.");
        __builder.AddComponentParameter(496, "Filter", _settingsSearch);
        __builder.AddComponentParameter(497, "Message", _message);
        __builder.AddComponentParameter(498, "IsError", _messageIsError);
        __builder.AddAttribute(499, "ChildContent", new RenderFragment(ConnectionsContent));
        __builder.CloseComponent();
        // Closes the main grid, so the "More settings" details element that follows sits outside
        // it as a sibling.
        __builder.CloseElement();
        __builder.AddMarkupContent(677, "\n    ");

        // Blazor renders a boolean attribute only when its value is true. A search such as
        // "chrome" therefore expands the group so its dialogs can be reached, while blank or
        // whitespace-only text leaves the open attribute off.
        __builder.OpenElement(678, "details");
        __builder.AddAttribute(679, "class", "sc-settings-more");
        __builder.AddAttribute(680, "open", !string.IsNullOrWhiteSpace(_settingsSearch));
        __builder.AddMarkupContent(681, "<summary>More settings <span class=\"sc-muted\">Work limits, browser, attachments and advanced options</span></summary>\n    ");
        __builder.OpenElement(682, "div");
        __builder.AddAttribute(683, "class", "sc-settings-grid");

        // The dialogs from here on sit in a second grid inside the details element. They get the
        // same Filter, Message and IsError as the main grid.
        __builder.OpenComponent<SettingsDialog>(684);
        __builder.AddComponentParameter(685, "Id", "local-models");
        __builder.AddComponentParameter(686, "Title", "Local models");
        __builder.AddComponentParameter(687, "Description", "Set up Ollama, download models and choose fallbacks.");
        __builder.AddComponentParameter(688, "Filter", _settingsSearch);
        __builder.AddComponentParameter(689, "Message", _message);
        __builder.AddComponentParameter(690, "IsError", _messageIsError);
        __builder.AddAttribute(691, "ChildContent", new RenderFragment(LocalModelsContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(694, "\n    ");

        __builder.OpenComponent<SettingsDialog>(695);
        __builder.AddComponentParameter(696, "Id", "work");
        __builder.AddComponentParameter(697, "Title", "Work limits and verification");
        __builder.AddComponentParameter(698, "Description", "Time, tool calls, tokens and completion checks.");
        __builder.AddComponentParameter(699, "Filter", _settingsSearch);
        __builder.AddComponentParameter(700, "Message", _message);
        __builder.AddComponentParameter(701, "IsError", _messageIsError);
        __builder.AddAttribute(702, "ChildContent", new RenderFragment(WorkContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(812, "\n    ");

        __builder.OpenComponent<SettingsDialog>(813);
        __builder.AddComponentParameter(814, "Id", "computer");
        __builder.AddComponentParameter(815, "Title", "Browser and computer");
        __builder.AddComponentParameter(816, "Description", "Chrome profiles and computer control.");
        __builder.AddComponentParameter(817, "Filter", _settingsSearch);
        __builder.AddComponentParameter(818, "Message", _message);
        __builder.AddComponentParameter(819, "IsError", _messageIsError);
        __builder.AddAttribute(820, "ChildContent", new RenderFragment(ComputerContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(904, "\n    ");

        __builder.OpenComponent<SettingsDialog>(905);
        __builder.AddComponentParameter(906, "Id", "attachments");
        __builder.AddComponentParameter(907, "Title", "Attachments");
        __builder.AddComponentParameter(908, "Description", "File sizes, file counts and extracted text.");
        __builder.AddComponentParameter(909, "Filter", _settingsSearch);
        __builder.AddComponentParameter(910, "Message", _message);
        __builder.AddComponentParameter(911, "IsError", _messageIsError);
        __builder.AddAttribute(912, "ChildContent", new RenderFragment(AttachmentsContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(972, "\n    ");

        __builder.OpenComponent<SettingsDialog>(973);
        __builder.AddComponentParameter(974, "Id", "search");
        __builder.AddComponentParameter(975, "Title", "Web search");
        __builder.AddComponentParameter(976, "Description", "Connect Brave Search for current information.");
        __builder.AddComponentParameter(977, "Filter", _settingsSearch);
        __builder.AddComponentParameter(978, "Message", _message);
        __builder.AddComponentParameter(979, "IsError", _messageIsError);
        // _braveConfigured is the only input to this summary: true shows "Connected" and false
        // shows "Not connected".
        __builder.AddComponentParameter(980, "Summary", _braveConfigured ? "Connected" : "Not connected");
        __builder.AddAttribute(981, "ChildContent", new RenderFragment(SearchContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1021, "\n    ");

        __builder.OpenComponent<SettingsDialog>(1022);
        __builder.AddComponentParameter(1023, "Id", "fallback");
        __builder.AddComponentParameter(1024, "Title", "Model handoff");
        __builder.AddComponentParameter(1025, "Description", "Fallback order, discovery and price limits.");
        __builder.AddComponentParameter(1026, "Filter", _settingsSearch);
        __builder.AddComponentParameter(1027, "Message", _message);
        __builder.AddComponentParameter(1028, "IsError", _messageIsError);
        __builder.AddAttribute(1029, "ChildContent", new RenderFragment(FallbackContent));
        __builder.CloseComponent();
        __builder.AddMarkupContent(1257, "\n    ");

        __builder.OpenComponent<SettingsDialog>(1258);
        __builder.AddComponentParameter(1259, "Id", "extensions");
        __builder.AddComponentParameter(1260, "Title", "Extensions");
        __builder.AddComponentParameter(1261, "Description", "Inspect commands, skills and hooks.");
        __builder.AddComponentParameter(1262, "Filter", _settingsSearch);
        __builder.AddComponentParameter(1263, "Message", _message);
        __builder.AddComponentParameter(1264, "IsError", _messageIsError);
        __builder.AddAttribute(1265, "ChildContent", new RenderFragment(ExtensionsContent));
        __builder.CloseComponent();

        // The self-improvement dialog is rendered only when AppState.SelfImprovementAvailable is
        // true. Its sequence numbers 1267 to 1274 are reserved either way, so the Data dialog
        // after it keeps the same frame numbers whether this block renders or not.
        if (AppState.SelfImprovementAvailable)
        {
            __builder.OpenComponent<SettingsDialog>(1267);
            __builder.AddComponentParameter(1268, "Id", "improvement");
            __builder.AddComponentParameter(1269, "Title", "Self-improvement");
            __builder.AddComponentParameter(1270, "Description", "Idle cycles and development preferences.");
            __builder.AddComponentParameter(1271, "Filter", _settingsSearch);
            __builder.AddComponentParameter(1272, "Message", _message);
            __builder.AddComponentParameter(1273, "IsError", _messageIsError);
            __builder.AddAttribute(1274, "ChildContent", new RenderFragment(SelfImprovementContent));
            __builder.CloseComponent();
        }

        // Rendered unconditionally after the optional block, so "Data and logs" is always the last
        // dialog in the group.
        __builder.OpenComponent<SettingsDialog>(1402);
        __builder.AddComponentParameter(1403, "Id", "data");
        __builder.AddComponentParameter(1404, "Title", "Data and logs");
        __builder.AddComponentParameter(1405, "Description", "Find local files and storage information.");
        __builder.AddComponentParameter(1406, "Filter", _settingsSearch);
        __builder.AddComponentParameter(1407, "Message", _message);
        __builder.AddComponentParameter(1408, "IsError", _messageIsError);
        __builder.AddAttribute(1409, "ChildContent", new RenderFragment(DataContent));
        __builder.CloseComponent();
        // These three closes end, in order, the inner grid div, the details element and the outer
        // sc-page div. All open elements must be closed before the method returns.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Only stores the text. The EventCallback was created with this component as its receiver, so
    /// Blazor re-renders after the call, and that re-render passes the new filter to each dialog.
    /// </summary>
    private void SetSettingsSearch(string value)
    {
        _settingsSearch = value;
    }
}
