/*
 * Exposes the app's settings as named JSON documents and applies partial edits to them. Each
 * document carries its values, a JSON schema, a revision token and a note on when changes take
 * effect. ReadAsync builds the documents from several sources: the preferences store,
 * configuration sections listed in Specs, separate JSON stores, the MCP server file and the secret
 * vault. ApplyUserEditAsync reads them again, checks the caller's revision and keys against the
 * schema, merges the changes and validates the result, then writes back through the store that
 * owns that document. Revisions work as optimistic-concurrency tokens, and UpdateAsync and
 * UseCurrentDefaultsAsync first demand a direct user request from a top-level session.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Context;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Settings;
using MileVan.Hosting.Projects;
using SydeTor.PersonalMemory;
using SydeTor.Mcp.ExternalClients;
using MileVan.Hosting.Mcp;
using SydeTor.Secrets;

namespace MileVan.Hosting.Settings;

/// <summary>
/// Apart from the paths, the constructor parameters are used directly as captured
/// primary-constructor parameters. The preferences store, session catalog, lane source, vault and
/// key provider are read on every call rather than cached.
/// </summary>
public sealed class MileVanSettingsHost(
    MileVanDataPaths paths,
    AppPreferencesStore preferences,
    WorkspaceSessionCatalog sessions,
    ICurrentTurnContextAccessor turns,
    ICodingLaneSource laneSource,
    ISecretVault vault,
    MileVanApiKeyProvider apiKeys,
    SettingsActivation activation) : IAgentSettingsHost
{
    private readonly MileVanDataPaths _paths = paths;

    /// <summary>
    /// Path holds configuration section names. They are joined with ':' to bind the section on
    /// read, and walked as nested JSON objects on write. Type drives binding, deserialization and
    /// schema export.
    /// </summary>
    private sealed record Spec(string Id, string Description, string[] Path, Type Type, object Default);

    /// <summary>
    /// Copies the shared settings options but disallows unmapped members. Deserializing merged
    /// values that contain a misspelled property therefore throws instead of silently dropping it.
    /// The same options shape the exported schemas, so schema and deserializer agree.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(SettingsJsonFile.Json) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Each entry becomes one document, read from the layered configuration and written into the
    /// user config file under its Path. Ids must stay unique and must not collide with the fixed
    /// document ids, because ApplyUserEditAsync locates the entry with Single.
    /// </summary>
    private static readonly Spec[] Specs =
    [
        new("work", "Work limits: timeout (TimeSpan), tools, iterations, reported tokens", ["Coding", "ExecutionLimits"], typeof(CodingExecutionLimits), new CodingExecutionLimits()),
        new("verification", "Completion checks and repair attempts", ["Coding", "Acceptance"], typeof(CodingAcceptanceOptions), new CodingAcceptanceOptions()),
        new("computer", "Chrome profiles and browser/computer control", ["Coding", "Computer"], typeof(CodingComputerOptions), new CodingComputerOptions()),
        new("attachments", "Attachment byte, count and extracted-text limits (zero unlimited)", ["Coding", "AttachmentLimits"], typeof(CodingAttachmentOptions), new CodingAttachmentOptions()),
        new("fallback", "Fallback model discovery, response memory and price limits", ["Coding", "FallbackDiscovery"], typeof(CodingFallbackDiscoveryOptions), new CodingFallbackDiscoveryOptions()),
        new("lanes", "Provider routes, priority, default lane and model handoff", ["CodingLanes"], typeof(CodingLaneOptions), new CodingLaneOptions()),
        new("permissions", "Always allow and deny tool rules", ["Coding", "Permissions"], typeof(CodingPermissionRules), new CodingPermissionRules()),
        new("connectors", "Allow Codex app and claude.ai account connectors", ["Coding", "NativeAgents"], typeof(ConnectorSettings), new ConnectorSettings()),
        new("hooks", "Custom commands run at lifecycle events", ["Coding", "Hooks"], typeof(CodingHooksOptions), new CodingHooksOptions()),
        new("memory", "Installation personal-memory learning and recall options", ["PersonalMemory"], typeof(PersonalMemoryOptions), new PersonalMemoryOptions()),
        new("context-engine", "Shared Context Engine search across markdown files, skills, chats, and workspace files", ["Coding", "ContextEngine"], typeof(CodingContextEngineOptions), new CodingContextEngineOptions()),
    ];
    /// <summary>
    /// Allowlist of AppPreferences properties that are shown and editable. Any other property is
    /// removed from both values and schema. ValidateKeys only accepts keys present in the schema,
    /// so an edit to a property outside this list is rejected.
    /// </summary>
    private static readonly string[] PreferenceKeys =
        ["theme", "permissionMode", "handOffOnRefusal", "defaultLane", "defaultModel", "favoriteModels", "showReasoning", "sidebarAllRepositories", "zoom", "personalMemoryEnabled", "contextEngineEnabled", "editorCommand", "selfImprovementPaused", "compactGoalReceipts", "gitHubStarInvitationDismissed"];

    /// <summary>
    /// Does all its work inside Task.Run because most stores read synchronously. The few async
    /// reads are blocked on with GetResult inside that background task. Documents are appended in a
    /// fixed order, and only those matching the query are included.
    /// </summary>
    public async Task<IReadOnlyList<AgentSettingsDocument>> ReadAsync(string? query, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            List<AgentSettingsDocument> result = [];
            // A null or whitespace query matches everything. Otherwise the trimmed query is
            // searched case-insensitively in "id description". For example, " Zoom " matches the
            // preferences document through the word "zoom" in its description.
            bool Wanted(string id, string description) => string.IsNullOrWhiteSpace(query) || (id + " " + description).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
            if (Wanted("preferences", "Appearance, theme, text size (zoom), permissions, default provider route/model/reasoning variant, pinned favorite models, reasoning display, sidebar, editor, personal memory, goal history trimming and the GitHub star invitation"))
            {
                string revision = SettingsJsonFile.Revision(_paths.PreferencesPath);
                // Serializes the whole current preferences object. Keys outside the allowlist are
                // then removed; ToArray takes a snapshot first, because a JsonObject cannot be
                // changed while it is being enumerated.
                JsonObject values = JsonSerializer.SerializeToNode(preferences.Current, Json)!.AsObject();
                JsonObject schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(AppPreferences)).AsObject();
                foreach (string key in values.Select(p => p.Key).Where(k => !PreferenceKeys.Contains(k)).ToArray()) values.Remove(key);
                // The schema is trimmed the same way. Enum lists are added for theme and
                // permissionMode, and the latter allows null, which ValidatePreferences treats as
                // no explicit mode.
                if (schema["properties"] is JsonObject schemaProperties)
                {
                    foreach (string key in schemaProperties.Select(p => p.Key).Where(k => !PreferenceKeys.Contains(k)).ToArray()) schemaProperties.Remove(key);
                    ((JsonObject)schemaProperties["theme"]!)["enum"] = new JsonArray(JsonValue.Create("system"), JsonValue.Create("light"), JsonValue.Create("dark"));
                    ((JsonObject)schemaProperties["permissionMode"]!)["enum"] = new JsonArray(JsonValue.Create((string?)null), JsonValue.Create("auto"), JsonValue.Create("ask-risky"), JsonValue.Create("ask"));
                }
                result.Add(new AgentSettingsDocument("preferences", "Appearance, theme, text size (zoom), permissions, default provider route/model/reasoning variant, pinned favorite models, reasoning display, sidebar, editor, personal memory, goal history trimming and the GitHub star invitation", revision, values, schema, "Immediately; defaults apply to new sessions. Model IDs include @reasoning variants when supported."));
            }
            // All Specs documents share the revision of the single user config file. Saving any
            // one of them therefore invalidates the revision previously read for the others.
            string userRevision = SettingsJsonFile.Revision(_paths.UserConfigPath);
            // The configuration is rebuilt on every read, so the values shown merge all
            // configuration layers and not just the user file.
            IConfiguration configuration = MileVanHostComposer.BuildConfiguration(_paths);
            foreach (Spec spec in Specs.Where(s => Wanted(s.Id, s.Description)))
            {
                // A fresh instance starts from the type's own defaults, and Bind overlays only the
                // keys present in the section. Unset options therefore appear with their default
                // values.
                object value = Activator.CreateInstance(spec.Type)!;
                configuration.GetSection(string.Join(':', spec.Path)).Bind(value);
                JsonObject values = JsonSerializer.SerializeToNode(value, spec.Type, Json)!.AsObject();
                JsonNode schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, spec.Type);
                // handOffOnRefusal is removed from the lanes values and schema, so ValidateKeys
                // rejects it here. It stays editable only through the preferences document, whose
                // allowlist includes it.
                if (spec.Id == "lanes") { values.Remove("handOffOnRefusal"); schema["properties"]?.AsObject().Remove("handOffOnRefusal"); }
                result.Add(new AgentSettingsDocument(spec.Id, spec.Description, userRevision, values, schema, activation.Message));
            }
            if (Wanted("available-models", "Available provider routes and active session model"))
            {
                // With no current turn, the session lookup is skipped and both current fields come
                // out null. The route prefers the saved selection's route and falls back to the
                // session's lane name.
                CurrentTurnContext? turn = turns.Current;
                WorkspaceSessionInfo? current = turn is null ? null : sessions.GetAsync(turn.ConversationId, ct).GetAwaiter().GetResult();
                // The revision is the literal "read-only", and the schema has an empty properties
                // object. Any edit to this document therefore fails in ValidateKeys, before it
                // could reach the Specs lookup.
                result.Add(new AgentSettingsDocument("available-models", "Read-only available provider routes and the active session's saved model/reasoning variant. Change defaults under preferences, or copy the session with settings.use_current_defaults.", "read-only", new JsonObject { ["routes"] = JsonSerializer.SerializeToNode(laneSource.GetLanes().Lanes.Select(l => new { l.Name, l.Provider, l.Model }), Json), ["currentRoute"] = current?.Selection?.Route ?? current?.LaneName, ["currentModel"] = current?.Selection?.Model }, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() }, "Read-only context."));
            }
            if (Wanted("model-sources", "Providers, local models, endpoints and model classifications"))
            {
                string revision = SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "model-sources.json"));
                var value = new ModelSourcesStore(_paths).Read();
                // The revision comes from the store file itself. Document strips the store's own
                // "revision" property so it cannot be edited.
                result.Add(Document("model-sources", "Providers, local models, endpoints and model classifications", revision, value, activation.Message));
            }
            if (Wanted("automatic-selection", "Automatic model selection and decision service"))
            {
                string revision = SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "decision-selection.json"));
                var value = new DecisionSettingsStore(_paths).ReadAsync(ct).GetAwaiter().GetResult();
                // This description differs from the filter text above; only the filter text is
                // matched against the query.
                result.Add(Document("automatic-selection", "Automatic model selection and decision service (saved credential name only)", revision, value, "Next eligible prompt; no restart needed."));
            }
            if (Wanted("apps", "Apps folder where new apps are created"))
            {
                result.Add(ReadApps());
            }
            if (Wanted("connections", "Connected data MCP servers"))
            {
                result.Add(ReadConnections());
            }
            if (Wanted("credentials", "API keys, web search key and saved passwords"))
            {
                result.Add(ReadCredentials());
            }
            return result;
        }, ct);
    }

    /// <summary>
    /// Shared builder for stores whose model contains a "revision" property. That property is
    /// removed from values and schema, and the file revision passed in serves as the document's
    /// token instead.
    /// </summary>
    private static AgentSettingsDocument Document<T>(string id, string description, string revision, T value, string applies)
    {
        var values = JsonSerializer.SerializeToNode(value, Json)!.AsObject();
        values.Remove("revision");
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(T)).AsObject();
        schema["properties"]?.AsObject().Remove("revision");
        return new AgentSettingsDocument(id, description, revision, values, schema, applies);
    }

    /// <summary>
    /// The only edit path that checks the caller. ApplyUserEditAsync itself performs no user check.
    /// </summary>
    public async Task<SettingsChangeResult> UpdateAsync(SettingsUpdateInput input, CancellationToken ct)
    {
        await RequireUserAsync(ct);
        return await ApplyUserEditAsync(input, ct);
    }

    public async Task<SettingsChangeResult> ApplyUserEditAsync(SettingsUpdateInput input, CancellationToken ct)
    {
        // Reads every document with no filter and picks one by id, so the revision compared next
        // is freshly computed. An id that matches no document throws.
        AgentSettingsDocument? document = (await ReadAsync(null, ct)).SingleOrDefault(s => s.Id == input.Document) ?? throw new InvalidOperationException("Unknown settings document. Use settings.read.");
        // A stale or missing revision is rejected before the empty-changes shortcut. Even an empty
        // edit therefore needs a current revision.
        if (document.Revision != input.Revision) throw new InvalidOperationException("Settings changed or were deleted. Read again before saving.");
        if (input.Changes.Count == 0) return new("No settings changed.", false);
        // Keys are checked against the schema before merging, so unknown keys never reach a store.
        ValidateKeys(input.Changes, document.Schema);
        // The changes are merged into a clone of the displayed values, so validation sees the
        // complete resulting object while the document itself is left untouched.
        JsonObject merged = document.Values.DeepClone().AsObject();
        SettingsJsonFile.Merge(merged, input.Changes);
        if (input.Document == "preferences")
        {
            // The fully merged object is deserialized only for validation. The file write below
            // merges just the changes into the on-disk root.
            AppPreferences replacement = JsonSerializer.Deserialize<AppPreferences>(merged, Json)!;
            ValidatePreferences(replacement, input.Changes);
            // Inside the mutation, the root as it was before the merge is kept as old. When
            // permissionMode changes, the derived requireApproval flag is rewritten through
            // SetMode. controlRevision is then advanced relative to old and stored, and Mutate
            // also receives the revision the caller read.
            await Task.Run(() => SettingsJsonFile.Mutate(_paths.PreferencesPath, root => { AppPreferences old = JsonSerializer.Deserialize<AppPreferences>(root, Json) ?? new(); SettingsJsonFile.Merge(root, input.Changes); if (input.Changes.ContainsKey("permissionMode")) { AppPreferences target = JsonSerializer.Deserialize<AppPreferences>(root, Json)!; target.SetMode(replacement.Mode); SettingsJsonFile.Set(root, "requireApproval", JsonValue.Create(target.RequireApproval)); } AppPreferences next = JsonSerializer.Deserialize<AppPreferences>(root, Json)!; next.AdvanceControlRevision(old); SettingsJsonFile.Set(root, "controlRevision", JsonValue.Create(next.ControlRevision)); return true; }, input.Revision), ct);
            // Lets in-process listeners pick up the new preferences. The false flag marks that no
            // reload is requested, unlike the paths that call RequestReload.
            preferences.NotifyChanged();
            return new("Preferences saved. New sessions use the saved defaults; existing sessions keep their choices.", false);
        }
        if (input.Document == "model-sources")
        {
            var store = new ModelSourcesStore(_paths);
            ModelSourcesDocument current = store.Read();
            ModelSourcesDocument replacement = JsonSerializer.Deserialize<ModelSourcesDocument>(merged, Json)!;
            // Rechecks the file revision right before saving, since the documents were read
            // earlier in this call.
            if (SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "model-sources.json")) != input.Revision) throw new InvalidOperationException("Model sources changed. Read again.");
            // The edited values had their revision removed, so the store's current revision is put
            // back before saving.
            await store.SaveAsync(replacement with { Revision = current.Revision }, ct);
            activation.RequestReload();
            return new(activation.Message, true);
        }
        if (input.Document == "automatic-selection")
        {
            var store = new DecisionSettingsStore(_paths);
            DecisionSelectionSettings current = await store.ReadAsync(ct);
            DecisionSelectionSettings replacement = JsonSerializer.Deserialize<DecisionSelectionSettings>(merged, Json)!;
            // Validates the decision connection before the revision recheck, so invalid input
            // fails even when the file has changed.
            ValidateDecision(replacement);
            if (SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "decision-selection.json")) != input.Revision) throw new InvalidOperationException("Automatic selection changed. Read again.");
            await store.SaveAsync(replacement with { Revision = current.Revision }, ct);
            return new("Automatic selection saved. Applies to the next eligible prompt.", false);
        }
        if (input.Document == "apps")
        {
            return await SaveAppsAsync(input, merged, ct);
        }
        if (input.Document == "connections")
        {
            return await SaveConnectionsAsync(input, merged, ct);
        }
        if (input.Document == "credentials")
        {
            return await SaveCredentialsAsync(input, merged, ct);
        }
        // Any id that reaches this point belongs to Specs, because every other known id returned
        // earlier or failed key validation.
        Spec spec = Specs.Single(s => s.Id == input.Document);
        // Unmapped members are disallowed, so an unknown nested key inside the merged object
        // throws here.
        object candidate = JsonSerializer.Deserialize(merged, spec.Type, Json) ?? throw new InvalidOperationException("Settings cannot be null.");
        ValidateOptions(candidate);
        // Walks the section path in the user config file, creating each missing level. For a path
        // of ["Coding", "Hooks"], it creates Coding and then Hooks if absent, and merges into the
        // innermost object.
        await Task.Run(() => SettingsJsonFile.Mutate(_paths.UserConfigPath, root =>
        {
            JsonObject target = root;
            foreach (string part in spec.Path)
            {
                if (SettingsJsonFile.Get(target, part) is not JsonObject existing)
                {
                    existing = [];
                    SettingsJsonFile.Set(target, part, existing);
                    // The node is fetched back after Set, so target is always the object Get
                    // returns from the tree.
                    existing = SettingsJsonFile.Get(target, part)!.AsObject();
                }
                target = existing;
            }
            // Only the caller's changes are written, not the full merged object. Values that came
            // from other configuration layers or type defaults are therefore not copied into the
            // user file.
            SettingsJsonFile.Merge(target, input.Changes);
            return true;
        }, input.Revision), ct);
        activation.RequestReload();
        return new(activation.Message, true);
    }

    /// <summary>
    /// The value comes from the app library store, and the revision from apps.json.
    /// </summary>
    private AgentSettingsDocument ReadApps()
    {
        string revision = SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "apps.json"));
        string folder = new CodingAppLibraryStore(_paths).Read().AppsFolder;
        return new AgentSettingsDocument("apps", "Apps folder where new apps are created (an existing absolute folder). Existing apps stay where they are.", revision, new JsonObject { ["appsFolder"] = folder }, JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(AppsSettings)), "Immediately, for the next app you create.");
    }

    private async Task<SettingsChangeResult> SaveAppsAsync(SettingsUpdateInput input, JsonObject merged, CancellationToken ct)
    {
        string? folder = merged["appsFolder"]?.GetValue<string?>();
        // Rejects null, blank or relative paths. "C:\Apps" or "/home/u/apps" pass this check,
        // while "apps" does not.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) throw new InvalidOperationException("Use an existing absolute folder for apps.");
        var store = new CodingAppLibraryStore(_paths);
        await Task.Run(() =>
        {
            // The revision is checked inside the background task, immediately before SetFolder,
            // which also receives the folder that was in place.
            if (SettingsJsonFile.Revision(Path.Combine(_paths.RootDirectory, "apps.json")) != input.Revision) throw new InvalidOperationException("Apps settings changed. Read again.");
            var before = store.Read();
            store.SetFolder(folder, before.AppsFolder);
        }, ct);
        return new("Apps folder saved. New apps are created there; existing apps keep their locations.", false);
    }

    /// <summary>
    /// Copies the active session's route and model into the preference defaults. The model is
    /// resolved in order: the saved selection's model, then the session's per-route choice, then
    /// the matched lane's configured model.
    /// </summary>
    public async Task<SettingsChangeResult> UseCurrentDefaultsAsync(CancellationToken ct)
    {
        WorkspaceSessionInfo current = await RequireUserAsync(ct);
        string? route = current.Selection?.Route ?? current.LaneName;
        string? model = current.Selection?.Model ?? (route is null ? null : current.ModelChoices.GetValueOrDefault(route));
        // Lane names are matched case-insensitively, but the preference stores the route string
        // exactly as the session holds it.
        CodingLane? lane = laneSource.GetLanes().Lanes.FirstOrDefault(l => l.Name.Equals(route, StringComparison.OrdinalIgnoreCase));
        model ??= lane?.Model;
        // Fails when there is no route, when no model could be found, or when the route names no
        // lane that currently exists.
        if (string.IsNullOrWhiteSpace(route) || string.IsNullOrWhiteSpace(model) || lane is null) throw new InvalidOperationException("Select an available provider and model in this session first.");
        await Task.Run(() => preferences.Update(p => { p.DefaultLane = route; p.DefaultModel = model; }), ct);
        return new($"Defaults saved: {lane.Provider} / {model} (route {route}). The model's reasoning variant is included. Applies to new sessions.", false);
    }

    /// <summary>
    /// Passes only when all of these hold: a current turn exists, it was user-initiated, it is not
    /// unattended, its conversation maps to a known session, and that session has no parent. The
    /// session is returned so callers can read its selection.
    /// </summary>
    private async Task<WorkspaceSessionInfo> RequireUserAsync(CancellationToken ct)
    {
        CurrentTurnContext turn = turns.Current ?? throw new InvalidOperationException("Changing app settings requires a direct user request.");
        if (!turn.CommunicationScopeUserInitiated || turn.IsUnattended) throw new InvalidOperationException("Changing app settings requires a direct user request.");
        WorkspaceSessionInfo current = await sessions.GetAsync(turn.ConversationId, ct) ?? throw new InvalidOperationException("Settings may only be changed from the user's active session.");
        if (current.ParentSessionId is not null) throw new InvalidOperationException("Settings may only be changed from the user's active session.");
        return current;
    }

    private void ValidatePreferences(AppPreferences p, JsonObject changes)
    {
        // The IsFinite check is needed because NaN makes both range comparisons false and would
        // otherwise pass. The zoom range is inclusive: 0.8 and 1.4 are accepted, 1.41 is not.
        if (p.Theme is not ("system" or "light" or "dark") || p.Zoom is < .8 or > 1.4 || !double.IsFinite(p.Zoom)) throw new InvalidOperationException("Choose system/light/dark and a text size from 0.8 to 1.4.");
        if (p.PermissionMode is not null && !CodingPermissionPolicy.TryParse(p.PermissionMode, out _)) throw new InvalidOperationException("Permission mode must be auto, ask-risky or ask.");
        // Favorite models are checked only when that key is part of the edit. Duplicates are
        // detected with the items' own equality through Distinct, and a null list counts as empty.
        if (changes.ContainsKey("favoriteModels") && ((p.FavoriteModels ?? []).Any(f => f is null || string.IsNullOrWhiteSpace(f.Provider) || string.IsNullOrWhiteSpace(f.Model))
            || (p.FavoriteModels ?? []).Distinct().Count() != (p.FavoriteModels ?? []).Count)) throw new InvalidOperationException("Each favorite model needs a provider and model, listed once.");
        // These rules apply only when defaultLane or defaultModel is edited. Clearing both is
        // allowed, and a model without a lane is refused.
        if ((changes.ContainsKey("defaultLane") || changes.ContainsKey("defaultModel")) && p.DefaultLane is null && p.DefaultModel is not null) throw new InvalidOperationException("A default model requires a provider route; clear both to use configured defaults.");
        // A set lane must name an existing lane, compared case-insensitively, and must come with a
        // non-blank model.
        if ((changes.ContainsKey("defaultLane") || changes.ContainsKey("defaultModel")) && p.DefaultLane is not null && (!laneSource.GetLanes().Lanes.Any(l => l.Name.Equals(p.DefaultLane, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrWhiteSpace(p.DefaultModel))) throw new InvalidOperationException("Choose an available default provider route and model.");
    }

    private static void ValidateDecision(DecisionSelectionSettings value)
    {
        var c = value.Connection;
        // The endpoint must be absolute. One provider id requires a loopback http endpoint. Any
        // other provider must be the second recognized id with an https endpoint, so an
        // unrecognized provider always fails.
        if (!Uri.TryCreate(c.Endpoint, UriKind.Absolute, out var endpoint) || (c.Provider == "ollama" ? !endpoint.IsLoopback || endpoint.Scheme != "http" : c.Provider != "system-one" || endpoint.Scheme != "https")) throw new InvalidOperationException("Use loopback HTTP for Ollama or HTTPS for System One.");
        if (string.IsNullOrWhiteSpace(c.Model)) throw new InvalidOperationException("Choose a decision model.");
    }

    /// <summary>
    /// Dispatches on the bound option type. Types without a branch here (permissions, connectors,
    /// hooks, memory, context-engine) pass without checks.
    /// </summary>
    private static void ValidateOptions(object value)
    {
        if (value is CodingAttachmentOptions attachments) { attachments.Validate(); return; }
        // && binds tighter than ||, so the timeout clause reads as negative and not infinite. Zero
        // and InfiniteTimeSpan are accepted, while a timeout of -5 seconds is refused.
        if (value is CodingExecutionLimits limits && (limits.MaxToolCalls < 0 || limits.MaxIterations < 0 || limits.MaxCumulativeTokens < 0 || limits.Timeout < TimeSpan.Zero && limits.Timeout != Timeout.InfiniteTimeSpan)) throw new InvalidOperationException("Work limits must be zero or positive (timeout may be infinite).");
        if (value is CodingAcceptanceOptions acceptance) { acceptance.Validate(); return; }
        // The endpoint is optional. When set, it must be an absolute loopback URI using http,
        // https, ws or wss.
        if (value is CodingComputerOptions computer) { if (computer.Width <= 0 || computer.Height <= 0 || computer.ChallengeMaxActions <= 0 || computer.ChallengeTimeoutSeconds <= 0) throw new InvalidOperationException("Computer sizes and action limits must be positive."); if (!string.IsNullOrWhiteSpace(computer.ChromeCdpEndpoint) && (!Uri.TryCreate(computer.ChromeCdpEndpoint, UriKind.Absolute, out Uri? endpoint) || !endpoint.IsLoopback || endpoint.Scheme is not ("http" or "https" or "ws" or "wss"))) throw new InvalidOperationException("Chrome requires a loopback HTTP or WebSocket endpoint."); return; }
        if (value is CodingFallbackDiscoveryOptions fallback && (fallback.MaxCandidates is < 1 or > 10 || fallback.MaxInputPricePerMillionUsd < 0 || fallback.MaxOutputPricePerMillionUsd < 0)) throw new InvalidOperationException("Use 1–10 candidates and nonnegative prices.");
        // Route names are made unique case-insensitively with ToLowerInvariant, so "Fast" and
        // "fast" count as duplicates. The number of attempts per request must be from 1 to 10
        // inclusive.
        if (value is CodingLaneOptions lanes && (lanes.MaxLanesPerRequest is < 1 or > 10 || lanes.Lanes.Any(l => string.IsNullOrWhiteSpace(l.Name) || string.IsNullOrWhiteSpace(l.Provider) || string.IsNullOrWhiteSpace(l.Model)) || lanes.Lanes.DistinctBy(l => l.Name.ToLowerInvariant()).Count() != lanes.Lanes.Count)) throw new InvalidOperationException("Use 1–10 attempts and distinct named routes with a provider and model.");
    }

    private AgentSettingsDocument ReadConnections()
    {
        // A read problem aborts the whole document instead of showing partial data. Missing
        // content is treated as an empty object.
        McpClientConfigSnapshot snapshot = new McpClientConfigFileStore("mcp").Read(_paths.McpServersPath);
        if (snapshot.Problem is not null) throw new InvalidDataException("The MCP settings could not be read safely.");
        JsonObject document = JsonNode.Parse(snapshot.Content ?? "{}")!.AsObject();
        // The servers are cloned so that masking does not alter the parsed document. A file with
        // no mcpServers yields an empty servers object.
        JsonObject servers = document["mcpServers"]?.DeepClone().AsObject() ?? [];
        foreach (JsonObject entry in servers.Select(p => p.Value).OfType<JsonObject>())
        {
            // Every environment value is replaced by the placeholder. The bearer token is masked
            // unless it already starts with the secret-reference prefix. SaveConnectionsAsync
            // treats the placeholder as keep-existing.
            if (entry["env"] is JsonObject env) foreach (string name in env.Select(p => p.Key).ToArray()) env[name] = "[keep protected value]";
            if (entry["bearerToken"] is JsonValue token && !token.ToString().StartsWith("{{secret:", StringComparison.Ordinal)) entry["bearerToken"] = "[keep protected value]";
        }
        JsonNode schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(ConnectionSettings));
        // The revision is the hex SHA-256 of the raw file bytes, or "missing".
        // SaveConnectionsAsync recomputes it the same way inside the write callback.
        return new AgentSettingsDocument("connections", "Connected data MCP servers. Partial server objects merge; null removes a server. Environment and bearer values must use {{secret:name}} references. Protected placeholders preserve existing values.", snapshot.Exists ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(snapshot.Bytes)) : "missing", new JsonObject { ["servers"] = servers }, schema, "Reopen the repository after this request finishes.");
    }

    private async Task<SettingsChangeResult> SaveConnectionsAsync(SettingsUpdateInput input, JsonObject merged, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            // Works from the raw changes under "servers" rather than the merged document, so each
            // entry is a per-server patch.
            JsonObject edit = input.Changes["servers"] as JsonObject ?? throw new InvalidOperationException("Supply a servers object.");
            McpClientConfigWriteResult result = new McpClientConfigFileStore("milevan").Update(_paths.McpServersPath, snapshot =>
            {
                // The revision is rechecked on the snapshot the update callback receives. A
                // mismatch refuses the edit without writing.
                string revision = snapshot.Exists ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(snapshot.Bytes)) : "missing";
                if (revision != input.Revision) return McpClientConfigEdit.Refused("MCP settings changed or were deleted. Read again.");
                JsonObject document = JsonNode.Parse(snapshot.Content ?? "{}")!.AsObject();
                JsonObject servers = document["mcpServers"] as JsonObject ?? (JsonObject)(document["mcpServers"] = new JsonObject());
                foreach (var item in edit)
                {
                    // "milevan" is reserved in any casing. Any refused entry refuses the whole
                    // edit.
                    if (!ExternalMcpServersFile.IsValidName(item.Key) || item.Key.Equals("milevan", StringComparison.OrdinalIgnoreCase)) return McpClientConfigEdit.Refused("Use an unreserved MCP server name.");
                    // A null value deletes that server. Other entries are patched onto a clone of
                    // the existing entry, or onto an empty object for a new name.
                    if (item.Value is null) servers.Remove(item.Key); else
                    {
                        if (item.Value is not JsonObject incoming) return McpClientConfigEdit.Refused("Each server must be an object or null.");
                        JsonObject current = servers[item.Key]?.DeepClone() as JsonObject ?? [];
                        JsonObject sanitized = incoming.DeepClone().AsObject();
                        // Placeholder env values are dropped from the patch so the stored values
                        // survive. Any other non-null env value must be a full secret reference,
                        // or the whole edit is refused.
                        if (sanitized["env"] is JsonObject newEnv) foreach (string name in newEnv.Select(p => p.Key).ToArray()) { string? value = newEnv[name]?.ToString(); if (value == "[keep protected value]") newEnv.Remove(name); else if (value is not null && !IsSecretReference(value)) return McpClientConfigEdit.Refused("Use saved credential references for environment values."); }
                        // A placeholder bearer token is dropped so the stored token survives. Any
                        // other token must be a full secret reference.
                        if (sanitized["bearerToken"]?.ToString() == "[keep protected value]") sanitized.Remove("bearerToken"); else if (sanitized["bearerToken"] is { } token && !IsSecretReference(token.ToString())) return McpClientConfigEdit.Refused("Use a saved bearer credential reference.");
                        SettingsJsonFile.Merge(current, sanitized);
                        // Validation runs on the patched entry, so existing fields count toward
                        // it. A URL entry is checked by the HTTP launch validator, and an entry
                        // without a URL needs a non-blank command.
                        ConnectionEntry? entry = JsonSerializer.Deserialize<ConnectionEntry>(current, Json) ?? throw new InvalidOperationException("Invalid MCP server.");
                        if (entry.Url is not null) { string? problem = McpHttpLaunch.ValidationProblem(new McpServerLaunch { Url = entry.Url, Command = entry.Command, BearerTokenReference = entry.BearerToken }); if (problem is not null) return McpClientConfigEdit.Refused(problem); }
                        else if (string.IsNullOrWhiteSpace(entry.Command)) return McpClientConfigEdit.Refused("A local server requires a command.");
                        servers[item.Key] = current;
                    }
                }
                // The entire document is written back, preserving properties outside mcpServers.
                return McpClientConfigEdit.Changed(document.ToJsonString(SettingsJsonFile.Json));
            });
            // Only the added or updated outcomes count as success. Anything else, including a
            // refusal, throws with the store's problem text.
            if (result.Outcome is not (McpClientConfigWriteOutcome.Added or McpClientConfigWriteOutcome.Updated)) throw new InvalidOperationException(result.Problem ?? "Could not save MCP settings.");
            activation.RequestReload();
            return new SettingsChangeResult(activation.Message, true);
        }, ct);
    }
    private AgentSettingsDocument ReadCredentials()
    {
        // Lists only names and timestamps from the vault; secret values are never read here.
        IReadOnlyList<SecretEntry> entries = vault.ListAsync(default).GetAwaiter().GetResult();
        // The revision hashes every entry's name and update time, sorted by name. Adding, removing
        // or updating any secret, even one not shown, therefore changes the revision.
        byte[] summary = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries.Select(e => new { e.Name, e.UpdatedUtc }).OrderBy(e => e.Name)));
        JsonObject values = new();
        // Shows only provider keys with the "llm." prefix and the search-key destination. Each
        // value is the destination's own name, never the secret.
        foreach (SecretEntry entry in entries.Where(e => e.Name.StartsWith("llm.", StringComparison.OrdinalIgnoreCase) || e.Name == "brave-search-api-key"))
            values[entry.Name] = entry.Name;
        return new AgentSettingsDocument("credentials", "API keys and Brave web search: bind one existing saved secret per update to a destination secret name (llm.Provider or brave-search-api-key). Null removes the destination. New passwords/keys use protected /secret or CSV intake; credentials.list shows names only.", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(summary)), new JsonObject { ["bindings"] = values }, JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(CredentialBindings)), "Immediately. Values never pass through the model.");
    }

    private async Task<SettingsChangeResult> SaveCredentialsAsync(SettingsUpdateInput input, JsonObject merged, CancellationToken ct)
    {
        // Reads the raw changes. Each binding maps a destination name to the name of an existing
        // source secret, or to null to clear it.
        JsonObject bindings = input.Changes["bindings"] as JsonObject ?? throw new InvalidOperationException("Supply credential bindings by destination name.");
        // Exactly one binding is allowed, because expected captures the destination's current
        // entry for that single key.
        if (bindings.Count != 1) throw new InvalidOperationException("Change one credential binding per call; read again before the next change.");
        // This snapshot of the destination entry is passed to the conditional writes below, so a
        // write fails if the destination changed since this read.
        SecretEntry? expected = await vault.GetEntryAsync(bindings.First().Key, ct);
        Dictionary<string, string?> resolved = [];
        foreach (var binding in bindings)
        {
            // Accepts "llm." followed by at least one character, with the prefix matched
            // case-insensitively, or the search-key destination. "llm." alone has length 4 and is
            // refused.
            if ((!binding.Key.StartsWith("llm.", StringComparison.OrdinalIgnoreCase) || binding.Key.Length <= 4) && binding.Key != "brave-search-api-key") throw new InvalidOperationException("Use an LLM provider key or the Brave Search key destination.");
            if (binding.Value is null) resolved[binding.Key] = null;
            else resolved[binding.Key] = await vault.GetValueAsync(binding.Value.ToString(), ct) ?? throw new InvalidOperationException("A named source credential is missing. Use protected credential intake first.");
        }
        // The revision is recomputed from the vault just before writing.
        if (ReadCredentials().Revision != input.Revision) throw new InvalidOperationException("Credentials changed. Read again.");
        foreach (var item in resolved)
        {
            bool saved;
            if (item.Key == "brave-search-api-key")
            {
                if (vault is not IConditionalSecretVault conditional) throw new InvalidOperationException("This vault does not support checked setting changes.");
                // Deleting an absent destination counts as saved. Otherwise the delete or set
                // succeeds only if the entry still matches expected.
                saved = item.Value is null ? expected is null || await conditional.TryDeleteAsync(expected, ct) : await conditional.TrySetAsync(new SecretWriteRequest { Name = item.Key, Value = item.Value, Kind = "api-key" }, expected, ct);
            }
            else saved = item.Value is null ? await apiKeys.ClearApiKeyIfUnchangedAsync(item.Key[4..], expected, ct) : await apiKeys.SetApiKeyIfUnchangedAsync(item.Key[4..], item.Value, expected, ct);
            if (!saved) throw new InvalidOperationException("The credential changed or was deleted. Read again before changing it.");
        }
        // A reload is requested only when a provider key changed; search-key changes apply to the
        // next search request without one.
        if (resolved.Keys.Any(k => k.StartsWith("llm.", StringComparison.OrdinalIgnoreCase)))
        {
            activation.RequestReload();
            return new("Credential bindings saved in the protected vault. " + activation.Message, true);
        }
        return new("Credential bindings saved in the protected vault. Applies to the next search request.", false);
    }
    /// <summary>
    /// The prefix "{{secret:" is 9 characters and the suffix "}}" is 2. Length &gt; 11 therefore
    /// requires a non-empty name: "{{secret:a}}" passes, "{{secret:}}" fails.
    /// </summary>
    private static bool IsSecretReference(string value) => value.StartsWith("{{secret:", StringComparison.Ordinal) && value.EndsWith("}}", StringComparison.Ordinal) && value.Length > 11;

    /// <summary>
    /// Used only to export the connections schema, which wraps the server map under a single
    /// servers property.
    /// </summary>
    public sealed class ConnectionSettings { public Dictionary<string, ConnectionEntry> Servers { get; set; } = []; }
    /// <summary>
    /// Patched server entries are deserialized into this type so the URL and command rules can be
    /// checked.
    /// </summary>
    public sealed class ConnectionEntry
    {
        public string? Type { get; set; }
        public string? Command { get; set; }
        public string? Url { get; set; }
        public List<string> Args { get; set; } = [];
        public Dictionary<string, string> Env { get; set; } = [];
        public string? BearerToken { get; set; }
        public bool Trusted { get; set; }
        public bool Required { get; set; }
    }
    /// <summary>
    /// Schema shape for the credentials document: one bindings map from destination to source name.
    /// </summary>
    public sealed class CredentialBindings { public Dictionary<string, string?> Bindings { get; set; } = []; }
    public sealed class AppsSettings { public string? AppsFolder { get; set; } }

    /// <summary>
    /// Walks the edit recursively. Each key must exist in the schema's properties with a non-null
    /// node, and nested objects are checked against their own properties. Map-typed properties,
    /// such as servers or bindings, expose no properties node, so their inner keys are left to the
    /// document's own save logic.
    /// </summary>
    private static void ValidateKeys(JsonObject changes, JsonNode schema)
    {
        JsonObject properties = schema["properties"] as JsonObject ?? throw new InvalidOperationException("This settings object cannot be edited.");
        foreach (var change in changes)
        {
            if (!properties.TryGetPropertyValue(change.Key, out JsonNode? forbidden) || forbidden is null) throw new InvalidOperationException($"Unknown setting '{change.Key}'. Read the schema first.");
            if (change.Value is JsonObject nested && forbidden["properties"] is not null) ValidateKeys(nested, forbidden);
        }
    }
    /// <summary>
    /// Bound from the Coding:NativeAgents section. Both flags default to false and have no
    /// validation branch.
    /// </summary>
    public sealed class ConnectorSettings { public bool AllowCodexAppConnectors { get; set; } public bool AllowClaudeAiConnectors { get; set; } }
}
