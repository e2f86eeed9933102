/*
 * Exposes the app's settings to the agent as JSON documents and saves partial edits back to their
 * sources. Each document carries current values, a JSON schema, a revision string and a note on
 * when a change takes effect. The sources are preferences, sections of the user configuration
 * file, model sources, automatic selection, MCP server connections and vault credentials.
 * ReadAsync builds every matching document. UpdateAsync first checks that a user asked directly,
 * then rereads all documents, compares the caller's revision, checks keys against the schema and
 * merges into a copy before dispatching by document id. Config-backed changes call
 * activation.RequestReload, and the returned flag reports that.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Extensions;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Settings;
using SydeTor.Coding.Files;
using SydeTor.Mcp.ExternalClients;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.LlmRouting.Decisions;
using MileVan.Hosting.Mcp;
using Microsoft.Extensions.Configuration;
using SydeTor.PersonalMemory;
using SydeTor.Secrets;

namespace MileVan.Hosting.Settings;

/// <summary>
/// Every write path goes through RequireUserAsync, so the agent can read settings freely but can
/// change them only while serving a direct, attended user turn in a top-level session.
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
    /// <summary>
    /// Copies the shared settings options but disallows unmapped members, so deserializing merged
    /// values that carry a property the target type lacks throws instead of silently dropping it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(SettingsJsonFile.Json)
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Each entry maps a document id to its description, its configuration section path (joined
    /// with ':' for binding, walked one name at a time for writing), and the options type used to
    /// bind, serialize, build a schema and validate.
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
        new("memory", "Installation personal-memory learning and recall options", ["PersonalMemory"], typeof(PersonalMemoryOptions), new PersonalMemoryOptions())
    ];

    /// <summary>
    /// Only these AppPreferences properties are shown or editable; ReadAsync strips every other
    /// property from both the values and the schema, so ValidateKeys rejects edits to them.
    /// </summary>
    private static readonly string[] PreferenceKeys =
    [
        "theme", "permissionMode", "handOffOnRefusal", "defaultLane", "defaultModel",
        "showReasoning", "sidebarAllRepositories", "zoom", "personalMemoryEnabled", "editorCommand",
        "selfImprovementPaused"
    ];

    /// <summary>
    /// Builds documents in a fixed order: preferences, the Specs entries, available-models,
    /// model-sources, automatic-selection, connections, credentials. A query keeps only the
    /// documents whose id or description contains it.
    /// </summary>
    public Task<IReadOnlyList<AgentSettingsDocument>> ReadAsync(
        string? query, CancellationToken ct)
    {
        // The work runs on the thread pool because several reads below block on file access or on
        // async calls through GetAwaiter().GetResult().
        return Task.Run<IReadOnlyList<AgentSettingsDocument>>(() =>
        {
            var documents = new List<AgentSettingsDocument>();
            // The description here only drives matching; the same text is repeated when the
            // document is added.
            if (Matches("preferences",
                "Appearance, theme, text size (zoom), permissions, default provider route/model/reasoning variant, reasoning display, editor and personal memory"))
            {
                var revision = SettingsJsonFile.Revision(paths.PreferencesPath);
                // Values and schema both come from the same Json options, so property names in the
                // values line up with the schema's "properties" keys that ValidateKeys checks.
                var value = JsonSerializer.SerializeToNode(preferences.Current, Json)!.AsObject();
                var schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(AppPreferences)).AsObject();
                // Keys are copied to an array first because the object cannot be modified while it
                // is being enumerated.
                foreach (var hidden in value.Select(p => p.Key).Where(k => !PreferenceKeys.Contains(k)).ToArray())
                    value.Remove(hidden);
                // The enums narrow free strings in the exported schema; permissionMode lists null
                // so clearing the mode remains valid against the schema.
                if (schema["properties"] is JsonObject properties)
                {
                    foreach (var hidden in properties.Select(p => p.Key).Where(k => !PreferenceKeys.Contains(k)).ToArray())
                        properties.Remove(hidden);
                    ((JsonObject)properties["theme"]!)["enum"] = new JsonArray("system", "light", "dark");
                    ((JsonObject)properties["permissionMode"]!)["enum"] = new JsonArray(null, "auto", "ask-risky", "ask");
                }
                documents.Add(new("preferences", "Appearance, theme, text size (zoom), permissions, default provider route/model/reasoning variant, reasoning display, editor and personal memory", revision, value, schema,
                    "Immediately; defaults apply to new sessions. Model IDs include @reasoning variants when supported."));
            }

            // All Specs documents share the user config file's revision, so a change to any one
            // section makes a read of any other section stale.
            var rawRevision = SettingsJsonFile.Revision(paths.UserConfigPath);
            var configuration = MileVanHostComposer.BuildConfiguration(paths);
            foreach (var spec in Specs.Where(s => Matches(s.Id, s.Description)))
            {
                // A fresh instance starts at the type's own defaults, and Bind then overlays only
                // the keys present in configuration, so unset values show their defaults.
                var instance = Activator.CreateInstance(spec.Type)!;
                ConfigurationBinder.Bind(configuration.GetSection(string.Join(':', spec.Path)), instance);
                var value = JsonSerializer.SerializeToNode(instance, spec.Type, Json)!.AsObject();
                var schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, spec.Type);
                // handOffOnRefusal is removed from the lanes document because it is edited as a
                // preference instead (it appears in PreferenceKeys). Dropping it from the schema
                // too makes ValidateKeys reject it here.
                if (spec.Id == "lanes")
                {
                    value.Remove("handOffOnRefusal");
                    schema["properties"]?.AsObject().Remove("handOffOnRefusal");
                }
                documents.Add(new(spec.Id, spec.Description, rawRevision, value,
                    schema, activation.Message));
            }
            // The schema has an empty "properties" object, so any non-empty change to this
            // document fails in ValidateKeys. An empty change set returns "No settings changed."
            // before that check.
            if (Matches("available-models",
                "Available provider routes and active session model"))
            {
                var context = turns.Current;
                // With no current turn there is no session, and both current fields serialize as
                // null.
                var session = context is null ? null : sessions.GetAsync(context.ConversationId, ct).GetAwaiter().GetResult();
                documents.Add(new("available-models",
                    "Read-only available provider routes and the active session's saved model/reasoning variant. Change defaults under preferences, or copy the session with settings.use_current_defaults.",
                    "read-only",
                    new JsonObject
                    {
                        ["routes"] = JsonSerializer.SerializeToNode(laneSource.GetLanes().Lanes.Select(l => new { l.Name, l.Provider, l.Model }), Json),
                        ["currentRoute"] = session?.Selection?.Route ?? session?.LaneName,
                        ["currentModel"] = session?.Selection?.Model
                    },
                    new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
                    "Read-only context."));
            }
            if (Matches("model-sources", "Providers, local models, endpoints and model classifications"))
            {
                // The revision is taken from the file on disk, not from the store's own Revision
                // property, which Document strips from the values.
                var source = SettingsJsonFile.Revision(Path.Combine(paths.RootDirectory, "model-sources.json"));
                var value = new ModelSourcesStore(paths).Read();
                documents.Add(Document("model-sources",
                    "Providers, local models, endpoints and model classifications", source, value, activation.Message));
            }
            if (Matches("automatic-selection", "Automatic model selection and decision service"))
            {
                var revision = SettingsJsonFile.Revision(Path.Combine(paths.RootDirectory, "decision-selection.json"));
                // The blocking wait is acceptable here only because the whole body already runs
                // inside Task.Run.
                var value = new DecisionSettingsStore(paths).ReadAsync(ct).GetAwaiter().GetResult();
                documents.Add(Document("automatic-selection",
                    "Automatic model selection and decision service (saved credential name only)", revision, value,
                    "Next eligible prompt; no restart needed."));
            }
            if (Matches("connections", "Connected data MCP servers")) documents.Add(ReadConnections());
            if (Matches("credentials", "API keys, web search key and saved passwords")) documents.Add(ReadCredentials());
            return documents;
        }, ct);

        // An empty or whitespace query matches everything. Otherwise the trimmed query must
        // appear, ignoring case, in "id description"; for example "zoom" matches only the
        // preferences document.
        bool Matches(string id, string description) =>
            string.IsNullOrWhiteSpace(query) || (id + " " + description).Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes "revision" from both the values and the schema, so the store's internal revision is
    /// neither shown nor editable; the savers restore it from a fresh read.
    /// </summary>
    private static AgentSettingsDocument Document<T>(
        string id, string description, string revision, T value, string applies)
    {
        var values = JsonSerializer.SerializeToNode(value, Json)!.AsObject();
        values.Remove("revision");
        var schema = JsonSchemaExporter.GetJsonSchemaAsNode(Json, typeof(T)).AsObject();
        schema["properties"]?.AsObject().Remove("revision");
        return new(id, description, revision, values, schema, applies);
    }

    /// <summary>
    /// Order matters. The caller is checked first, then the document is looked up and its revision
    /// compared, so a stale edit never reaches validation or storage.
    /// </summary>
    public async Task<SettingsChangeResult> UpdateAsync(
        SettingsUpdateInput input, CancellationToken ct)
    {
        await RequireUserAsync(ct);
        // Reading with a null query rebuilds every document, giving the current revision, values
        // and schema for the target id.
        var document = (await ReadAsync(null, ct)).SingleOrDefault(s => s.Id == input.Document)
                       ?? throw new InvalidOperationException("Unknown settings document. Use settings.read.");
        if (document.Revision != input.Revision)
            throw new InvalidOperationException("Settings changed or were deleted. Read again before saving.");
        // An empty change set returns without touching storage and without a reload.
        if (input.Changes.Count == 0) return new("No settings changed.", false);
        ValidateKeys(input.Changes, document.Schema);
        // Changes merge into a deep copy of the current values. The full result is deserialized
        // and validated, while the files later receive only the changes themselves.
        var merged = document.Values.DeepClone().AsObject();
        SettingsJsonFile.Merge(merged, input.Changes);

        if (input.Document == "preferences")
        {
            // Deserializing the whole merged object also catches unmapped members through the
            // Disallow setting on Json.
            var value = JsonSerializer.Deserialize<AppPreferences>(merged, Json)!;
            ValidatePreferences(value, input.Changes);
            // The read revision is passed with the edit so the write can be checked against the
            // revision the caller saw.
            await Task.Run(() => SettingsJsonFile.Mutate(paths.PreferencesPath, root =>
            {
                SettingsJsonFile.Merge(root, input.Changes);
                // When the mode changes, the stored requireApproval flag is recomputed through
                // SetMode from the validated mode and written next to it, so both fields stay
                // consistent in the file.
                if (input.Changes.ContainsKey("permissionMode"))
                {
                    var compat = JsonSerializer.Deserialize<AppPreferences>(root, Json)!;
                    compat.SetMode(value.Mode);
                    SettingsJsonFile.Set(root, "requireApproval",
                        JsonValue.Create(compat.RequireApproval));
                }
                return true;
            }, input.Revision), ct);
            // Preferences apply without a reload, so the result flag is false.
            preferences.NotifyChanged();
            return new("Preferences saved. New sessions use the saved defaults; existing sessions keep their choices.", false);
        }
        if (input.Document == "model-sources")
        {
            var sources = new ModelSourcesStore(paths);
            var current = sources.Read();
            var value = JsonSerializer.Deserialize<ModelSourcesDocument>(merged, Json)!;
            // The file revision is checked again just before saving. This narrows the window after
            // the check at the top of UpdateAsync.
            if (SettingsJsonFile.Revision(Path.Combine(paths.RootDirectory, "model-sources.json")) != input.Revision)
                throw new InvalidOperationException("Model sources changed. Read again.");
            // The merged values have no revision (Document removed it), so the record is saved
            // with the revision just read from the store.
            await sources.SaveAsync(value with { Revision = current.Revision }, ct);
            activation.RequestReload();
            return new(activation.Message, true);
        }
        if (input.Document == "automatic-selection")
        {
            var store = new DecisionSettingsStore(paths);
            var current = await store.ReadAsync(ct);
            var value = JsonSerializer.Deserialize<DecisionSelectionSettings>(merged, Json)!;
            // Validation runs before the second revision check, so a malformed endpoint is
            // reported even when the file is also stale.
            ValidateDecision(value);
            if (SettingsJsonFile.Revision(Path.Combine(paths.RootDirectory, "decision-selection.json")) != input.Revision)
                throw new InvalidOperationException("Automatic selection changed. Read again.");
            await store.SaveAsync(value with { Revision = current.Revision }, ct);
            return new("Automatic selection saved. Applies to the next eligible prompt.", false);
        }
        // Connections and credentials go to dedicated savers that write to the MCP file and the
        // vault instead of the user config.
        if (input.Document == "connections") return await SaveConnectionsAsync(input, merged, ct);
        if (input.Document == "credentials") return await SaveCredentialsAsync(input, merged, ct);

        // Every other id reaching this line is a Specs id. available-models with changes already
        // failed in ValidateKeys, and with no changes it returned early.
        var spec = Specs.Single(s => s.Id == input.Document);
        ValidateOptions(JsonSerializer.Deserialize(merged, spec.Type, Json)
                        ?? throw new InvalidOperationException("Settings cannot be null."));
        // Only the changes are merged into the raw file at the section's path, so untouched keys
        // in that section, and any other section, keep their saved form.
        await Task.Run(() => SettingsJsonFile.Mutate(paths.UserConfigPath, root =>
        {
            var node = root;
            // Missing objects along the path are created. For example, work walks Coding and then
            // ExecutionLimits, matching the section the read side binds from.
            foreach (var name in spec.Path)
            {
                var child = SettingsJsonFile.Get(node, name) as JsonObject;
                if (child is null)
                {
                    child = new JsonObject();
                    SettingsJsonFile.Set(node, name, child);
                    child = SettingsJsonFile.Get(node, name)!.AsObject();
                }
                node = child;
            }
            SettingsJsonFile.Merge(node, input.Changes);
            return true;
        }, input.Revision), ct);
        // Config-backed options are returned with reload requested and the flag true, because
        // running services must rebind the changed section.
        activation.RequestReload();
        return new(activation.Message, true);
    }

    /// <summary>
    /// Reads the MCP servers file and masks protected values before exposing it. The revision is
    /// the SHA-256 hex of the file bytes, or "missing" when the file does not exist.
    /// </summary>
    private AgentSettingsDocument ReadConnections()
    {
        var config = new McpClientConfigFileStore("mcp"); var snapshot=config.Read(paths.McpServersPath);
        // A reported problem stops the read, so unreadable MCP settings are never shown as an
        // empty list.
        if(snapshot.Problem is not null) throw new InvalidDataException("The MCP settings could not be read safely.");
        // The servers object is deep-cloned before masking, so the parsed root is left unchanged.
        var root=JsonNode.Parse(snapshot.Content ?? "{}")!.AsObject(); var mcp=root["mcpServers"]?.DeepClone().AsObject() ?? new JsonObject();
        foreach(var server in mcp.Select(p=>p.Value).OfType<JsonObject>())
        {
            // Every environment value is replaced with the placeholder, including values that are
            // already secret references.
            if(server["env"] is JsonObject env) foreach(var key in env.Select(p=>p.Key).ToArray()) env[key]="[keep protected value]";
            // A bearer token that is a {{secret:...}} reference stays visible. Any other token
            // value is masked.
            if(server["bearerToken"] is JsonValue token && !token.ToString().StartsWith("{{secret:",StringComparison.Ordinal)) server["bearerToken"]="[keep protected value]";
        }
        var value=new JsonObject{["servers"]=mcp};
        var schema=JsonSchemaExporter.GetJsonSchemaAsNode(Json,typeof(ConnectionSettings));
        return new("connections","Connected data MCP servers. Partial server objects merge; null removes a server. Environment and bearer values must use {{secret:name}} references. Protected placeholders preserve existing values.",
            snapshot.Exists ? Convert.ToHexString(SHA256.HashData(snapshot.Bytes)) : "missing",value,schema,"Reopen the repository after this request finishes.");
    }

    /// <summary>
    /// Applies server edits inside the config store's Update callback, which receives the current
    /// file snapshot. Any refusal inside the callback stops the whole edit, and nothing is saved.
    /// </summary>
    private Task<SettingsChangeResult> SaveConnectionsAsync(SettingsUpdateInput input,JsonObject merged,CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Only input.Changes is used here; the merged copy built by UpdateAsync is not read.
            var editServers=(input.Changes["servers"] as JsonObject) ?? throw new InvalidOperationException("Supply a servers object.");
            var config=new McpClientConfigFileStore("milevan");
            var result=config.Update(paths.McpServersPath,snapshot =>
            {
                // The revision is recomputed from the snapshot inside the callback the same way
                // ReadConnections computes it, so the check uses the file content this edit starts
                // from.
                var currentRevision=snapshot.Exists ? Convert.ToHexString(SHA256.HashData(snapshot.Bytes)) : "missing";
                if(currentRevision!=input.Revision) return McpClientConfigEdit.Refused("MCP settings changed or were deleted. Read again.");
                var root=JsonNode.Parse(snapshot.Content ?? "{}")!.AsObject(); var mcp=root["mcpServers"] as JsonObject ?? (JsonObject)(root["mcpServers"]=new JsonObject());
                // Requested servers are handled in order. Any refusal returns at once, so an edit
                // applies either every server change or none of them.
                foreach(var requested in editServers)
                {
                    // Names are checked before null removal, so even a delete cannot touch the
                    // reserved "milevan" entry. The comparison ignores case.
                    if(!ExternalMcpServersFile.IsValidName(requested.Key)||requested.Key.Equals("milevan",StringComparison.OrdinalIgnoreCase)) return McpClientConfigEdit.Refused("Use an unreserved MCP server name.");
                    // A null value deletes that server; deleting a name that does not exist leaves
                    // the object unchanged.
                    if(requested.Value is null) {mcp.Remove(requested.Key); continue;}
                    if(requested.Value is not JsonObject patch) return McpClientConfigEdit.Refused("Each server must be an object or null.");
                    // The patch merges into a copy of the existing entry, so fields the caller
                    // leaves out keep their saved values.
                    var destination=mcp[requested.Key]?.DeepClone() as JsonObject ?? new JsonObject();
                    var editedValue=patch.DeepClone().AsObject();
                    // A key sent back with the placeholder is dropped from the patch, so the merge
                    // keeps the saved value under that key. Any other non-null value must be a
                    // secret reference.
                    if(editedValue["env"] is JsonObject editedEnv) foreach(var key in editedEnv.Select(p=>p.Key).ToArray())
                    {
                        var value=editedEnv[key]?.ToString(); if(value=="[keep protected value]") editedEnv.Remove(key);
                        else if(value is not null && !IsSecretReference(value)) return McpClientConfigEdit.Refused("Use saved credential references for environment values.");
                    }
                    // The bearer token follows the same rule: the placeholder keeps the saved
                    // token, and a new value must be a secret reference.
                    if(editedValue["bearerToken"]?.ToString()=="[keep protected value]") editedValue.Remove("bearerToken");
                    else if(editedValue["bearerToken"] is { } token && !IsSecretReference(token.ToString())) return McpClientConfigEdit.Refused("Use a saved bearer credential reference.");
                    SettingsJsonFile.Merge(destination,editedValue);
                    // Deserializing the merged entry with Json throws if it holds a field
                    // ConnectionEntry lacks. The explicit throw covers only a null result.
                    var entry=JsonSerializer.Deserialize<ConnectionEntry>(destination,Json) ?? throw new InvalidOperationException("Invalid MCP server.");
                    // An entry with a URL is checked as an HTTP server. Without a URL it must have
                    // a non-blank command to run locally.
                    if(entry.Url is not null)
                    {
                        var problem=McpHttpLaunch.ValidationProblem(new(){Url=entry.Url,Command=entry.Command,BearerTokenReference=entry.BearerToken});
                        if(problem is not null) return McpClientConfigEdit.Refused(problem);
                    }
                    else if(string.IsNullOrWhiteSpace(entry.Command)) return McpClientConfigEdit.Refused("A local server requires a command.");
                    mcp[requested.Key]=destination;
                }
                // The whole edited file is returned for writing, including untouched top-level
                // keys outside "mcpServers".
                return McpClientConfigEdit.Changed(root.ToJsonString(SettingsJsonFile.Json));
            });
            // Both Changed and NoChangeNeeded count as success; a refusal or any other outcome
            // throws with the store's problem text.
            if(result.Outcome is not (McpClientConfigWriteOutcome.Changed or McpClientConfigWriteOutcome.NoChangeNeeded)) throw new InvalidOperationException(result.Problem ?? "Could not save MCP settings.");
            activation.RequestReload();
            return new SettingsChangeResult(activation.Message,true);
        }, ct);
    }

    /// <summary>
    /// Lists vault entries without reading any secret values, and shows which destination secrets
    /// currently exist.
    /// </summary>
    private AgentSettingsDocument ReadCredentials()
    {
        var entries=vault.ListAsync().GetAwaiter().GetResult();
        // The revision is the SHA-256 hex of the names and update times sorted by name. Adding,
        // removing or updating any vault entry changes it, even entries outside the bindings
        // shown.
        var revision=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entries.Select(e=>new{e.Name,e.UpdatedUtc}).OrderBy(e=>e.Name))))); var bindings=new JsonObject();
        // Each binding maps a destination name to itself, so the document shows which llm.* and
        // search-key destinations already hold a value.
        foreach(var entry in entries.Where(e=>e.Name.StartsWith("llm.",StringComparison.OrdinalIgnoreCase) || e.Name=="brave-search-api-key")) bindings[entry.Name]=entry.Name;
        return new("credentials","API keys and Brave web search: bind one existing saved secret per update to a destination secret name (llm.Provider or brave-search-api-key). Null removes the destination. New passwords/keys use protected /secret or CSV intake; credentials.list shows names only.",revision,new JsonObject{["bindings"]=bindings},JsonSchemaExporter.GetJsonSchemaAsNode(Json,typeof(CredentialBindings)),"Immediately. Values never pass through the model.");
    }

    /// <summary>
    /// Copies one existing vault secret into a destination name, or removes the destination, with a
    /// compare-and-set against the destination entry that was read first.
    /// </summary>
    private async Task<SettingsChangeResult> SaveCredentialsAsync(SettingsUpdateInput input,JsonObject merged,CancellationToken ct)
    {
        var bindings=input.Changes["bindings"] as JsonObject ?? throw new InvalidOperationException("Supply credential bindings by destination name.");
        // Exactly one binding per call. For example {"llm.acme": "my-key"} is accepted, but two
        // destinations in one object are refused.
        if(bindings.Count!=1) throw new InvalidOperationException("Change one credential binding per call; read again before the next change.");
        // The destination's current entry (possibly null) is captured before anything changes and
        // serves as the expected state for the conditional write.
        var expected=await vault.GetEntryAsync(bindings.First().Key,ct);
        var resolved=new Dictionary<string,string?>();
        foreach(var pair in bindings)
        {
            // A destination needs the "llm." prefix, matched ignoring case, plus at least one more
            // character, or it must be exactly brave-search-api-key. "llm." alone is refused.
            if(!pair.Key.StartsWith("llm.",StringComparison.OrdinalIgnoreCase) || pair.Key.Length<=4) if(pair.Key!="brave-search-api-key") throw new InvalidOperationException("Use an LLM provider key or the Brave Search key destination.");
            // A null source clears the destination. Otherwise the source secret's value is read by
            // name, and a missing source throws before any write.
            resolved[pair.Key]=pair.Value is null ? null : await vault.GetValueAsync(pair.Value.ToString(),ct)
                ?? throw new InvalidOperationException("A named source credential is missing. Use protected credential intake first.");
        }
        // The revision is recomputed from the vault after the source values are read, so a vault
        // change since the caller's read is refused.
        if(ReadCredentials().Revision!=input.Revision) throw new InvalidOperationException("Credentials changed. Read again.");
        foreach(var pair in resolved)
        {
            // The search key goes through the vault's conditional set or delete. Removing a
            // destination that never existed counts as success. llm.* keys go through the API key
            // provider with the prefix cut, so "llm.acme" becomes provider "acme".
            var ok = pair.Key=="brave-search-api-key"
                ? vault is IConditionalSecretVault conditional
                    ? pair.Value is null
                        ? expected is null || await conditional.TryDeleteAsync(expected,ct)
                        : await conditional.TrySetAsync(new() { Name=pair.Key, Value=pair.Value, Kind="api-key" }, expected, ct)
                    : throw new InvalidOperationException("This vault does not support checked setting changes.")
                : pair.Value is null
                    ? await apiKeys.ClearApiKeyIfUnchangedAsync(pair.Key[4..], expected, ct)
                    : await apiKeys.SetApiKeyIfUnchangedAsync(pair.Key[4..], pair.Value, expected, ct);
            if (!ok)
                throw new InvalidOperationException("The credential changed or was deleted. Read again before changing it.");
        }
        // Only LLM key changes need a reload. A search-key change returns false and applies on the
        // next search request.
        if(resolved.Keys.Any(k=>k.StartsWith("llm.",StringComparison.OrdinalIgnoreCase))){activation.RequestReload();return new("Credential bindings saved in the protected vault. "+activation.Message,true);}
        return new("Credential bindings saved in the protected vault. Applies to the next search request.",false);
    }

    /// <summary>
    /// The prefix is 9 characters and the suffix 2, so the length must exceed 11. "{{secret:a}}"
    /// (12) passes, but "{{secret:}}" (11) fails.
    /// </summary>
    private static bool IsSecretReference(string value)=>value.StartsWith("{{secret:",StringComparison.Ordinal) && value.EndsWith("}}",StringComparison.Ordinal) && value.Length>11;

    /// <summary>
    /// Saves the session's route and model as the defaults for new sessions. For example, with no
    /// Selection, LaneName "fast", no ModelChoices entry and a lane "fast" using model "m1", the
    /// defaults become fast / m1.
    /// </summary>
    public async Task<SettingsChangeResult> UseCurrentDefaultsAsync(CancellationToken ct)
    {
        var session = await RequireUserAsync(ct);
        // The explicit selection takes priority over the session's lane name.
        var route = session.Selection?.Route ?? session.LaneName;
        // The model falls back from the explicit selection to the per-route saved choice, and then
        // to the lane's configured model.
        var model = session.Selection?.Model ?? (route is null ? null : session.ModelChoices.GetValueOrDefault(route));
        var lane = laneSource.GetLanes().Lanes.FirstOrDefault(l => l.Name.Equals(route, StringComparison.OrdinalIgnoreCase));
        model ??= lane?.Model;
        // The route must match an available lane, ignoring case, so a stale route from a removed
        // lane is refused.
        if (string.IsNullOrWhiteSpace(route) || string.IsNullOrWhiteSpace(model) || lane is null)
            throw new InvalidOperationException("Select an available provider and model in this session first.");
        // Unlike UpdateAsync, this writes through preferences.Update with no revision check.
        await Task.Run(() => preferences.Update(p =>
        {
            p.DefaultLane = route;
            p.DefaultModel = model;
        }), ct);
        return new($"Defaults saved: {lane.Provider} / {model} (route {route}). The model's reasoning variant is included. Applies to new sessions.", false);
    }

    /// <summary>
    /// Guards every write. Returns the caller's session so UseCurrentDefaultsAsync can read its
    /// selection.
    /// </summary>
    private async Task<WorkspaceSessionInfo> RequireUserAsync(CancellationToken cancellationToken)
    {
        var context = turns.Current;
        // A null context fails this pattern too, so calls made outside any turn are refused.
        if (context is not { CommunicationScopeUserInitiated: true, IsUnattended: false })
            throw new InvalidOperationException("Changing app settings requires a direct user request.");
        var session = await sessions.GetAsync(context.ConversationId, cancellationToken);
        // Sessions with a parent are refused, so a child session cannot change app-wide settings.
        if (session is null || session.ParentSessionId is not null)
            throw new InvalidOperationException("Settings may only be changed from the user's active session.");
        return session;
    }

    /// <summary>
    /// Validates the full merged preferences. The default route and model rules apply only when
    /// this edit touches one of those two keys, so older saved values do not block unrelated edits.
    /// </summary>
    private void ValidatePreferences(AppPreferences p, JsonObject changes)
    {
        // Zoom must lie within 0.8 to 1.4. NaN fails every comparison, so the IsFinite check is
        // what rejects it.
        if (p.Theme is not ("system" or "light" or "dark") || p.Zoom is < .8 or > 1.4 || !double.IsFinite(p.Zoom))
            throw new InvalidOperationException("Choose system/light/dark and a text size from 0.8 to 1.4.");
        if (p.PermissionMode is not null && !CodingPermissionPolicy.TryParse(p.PermissionMode, out _))
            throw new InvalidOperationException("Permission mode must be auto, ask-risky or ask.");
        // A model without a route is refused; clearing both falls back to configured defaults.
        if ((changes.ContainsKey("defaultLane") || changes.ContainsKey("defaultModel")) &&
            p.DefaultLane is null && p.DefaultModel is not null)
            throw new InvalidOperationException("A default model requires a provider route; clear both to use configured defaults.");
        // A route must name an available lane, ignoring case, and must come with a non-blank
        // model.
        if ((changes.ContainsKey("defaultLane") || changes.ContainsKey("defaultModel")) &&
            p.DefaultLane is not null &&
            (!laneSource.GetLanes().Lanes.Any(l => l.Name.Equals(p.DefaultLane, StringComparison.OrdinalIgnoreCase)) ||
             string.IsNullOrWhiteSpace(p.DefaultModel)))
            throw new InvalidOperationException("Choose an available default provider route and model.");
    }

    private static void ValidateDecision(DecisionSelectionSettings value)
    {
        var c = value.Connection;
        if (!Uri.TryCreate(c.Endpoint, UriKind.Absolute, out var uri) ||
            (c.Provider == "ollama" ? !uri.IsLoopback || uri.Scheme != "http" :
             c.Provider != "system-one" || uri.Scheme != "https"))
            throw new InvalidOperationException("Use loopback HTTP for Ollama or HTTPS for System One.");
        if (string.IsNullOrWhiteSpace(c.Model)) throw new InvalidOperationException("Choose a decision model.");
    }

    /// <summary>
    /// Only these option types are range-checked here. Permissions, connectors, hooks and memory
    /// pass through unchecked.
    /// </summary>
    private static void ValidateOptions(object value)
    {
        if (value is CodingAttachmentOptions attachments) { attachments.Validate(); return; }
        // A negative timeout is allowed only as Timeout.InfiniteTimeSpan, so -5 seconds is refused
        // while infinite is accepted. Zero counts are allowed.
        if (value is CodingExecutionLimits limits) { if(limits.MaxToolCalls<0||limits.MaxIterations<0||limits.MaxCumulativeTokens<0||limits.Timeout<TimeSpan.Zero&&limits.Timeout!=Timeout.InfiniteTimeSpan)throw new InvalidOperationException("Work limits must be zero or positive (timeout may be infinite)."); }
        else if (value is CodingAcceptanceOptions acceptance) { if(acceptance.MaxRepairAttempts is<0 or>10||acceptance.Commands.Any(c=>string.IsNullOrWhiteSpace(c.Name)||string.IsNullOrWhiteSpace(c.FileName)||c.TimeoutSeconds<=0))throw new InvalidOperationException("Checks need a name, executable, positive timeout, and 0–10 repair attempts."); }
        else if (value is CodingComputerOptions computer) { if(computer.Width<=0||computer.Height<=0||computer.ChallengeMaxActions<=0||computer.ChallengeTimeoutSeconds<=0)throw new InvalidOperationException("Computer sizes and action limits must be positive."); if(!string.IsNullOrWhiteSpace(computer.ChromeCdpEndpoint)&&(!Uri.TryCreate(computer.ChromeCdpEndpoint,UriKind.Absolute,out var uri)||!uri.IsLoopback||!(uri.Scheme is "http" or "https" or "ws" or "wss")))throw new InvalidOperationException("Chrome requires a loopback HTTP or WebSocket endpoint."); }
        else if (value is CodingFallbackDiscoveryOptions fallback) { if(fallback.MaxCandidates is<1 or>10||fallback.MaxInputPricePerMillionUsd<0||fallback.MaxOutputPricePerMillionUsd<0)throw new InvalidOperationException("Use 1–10 candidates and nonnegative prices."); }
        else if (value is CodingLaneOptions lanes) { if(lanes.MaxLanesPerRequest is<1 or>10||lanes.Lanes.Any(x=>string.IsNullOrWhiteSpace(x.Name)||string.IsNullOrWhiteSpace(x.Provider)||string.IsNullOrWhiteSpace(x.Model))||lanes.Lanes.DistinctBy(x=>x.Name.ToLowerInvariant()).Count()!=lanes.Lanes.Count)throw new InvalidOperationException("Use 1–10 attempts and distinct named routes with a provider and model."); }
    }

    /// <summary>
    /// Checks every changed key against the schema's "properties", recursing only into nested
    /// objects that declare their own properties. Dictionaries, arrays and scalars are not checked
    /// below the top key.
    /// </summary>
    private static void ValidateKeys(JsonObject changes, JsonNode schema)
    {
        var properties = schema["properties"] as JsonObject ?? throw new InvalidOperationException("This settings object cannot be edited.");
        foreach (var change in changes)
        {
            // A key missing from the schema is refused, which also covers keys stripped on read,
            // such as revision or hidden preferences.
            if (!properties.TryGetPropertyValue(change.Key, out var property) || property is null)
                throw new InvalidOperationException($"Unknown setting '{change.Key}'. Read the schema first.");
            // For example, a change to Lanes holding an array is not recursed into. Its contents
            // are checked later by deserialization and ValidateOptions.
            if (change.Value is JsonObject childChanges && property["properties"] is not null)
                ValidateKeys(childChanges, property);
        }
    }

    /// <summary>
    /// Default holds a prebuilt instance of Type; ReadAsync creates fresh instances instead.
    /// </summary>
    private sealed record Spec(string Id, string Description, string[] Path, Type Type, object Default);

    /// <summary>
    /// Bound from and written to Coding:NativeAgents through the "connectors" entry in Specs.
    /// </summary>
    public sealed class ConnectorSettings
    {
        public bool AllowCodexAppConnectors { get; set; }
        public bool AllowClaudeAiConnectors { get; set; }
    }
    /// <summary>
    /// Used only to export the connections schema; saving reads server objects directly from the
    /// JSON.
    /// </summary>
    public sealed class ConnectionSettings { public Dictionary<string,ConnectionEntry> Servers { get; set; } = new(); }
    /// <summary>
    /// Each merged server object is deserialized into this type to check for a URL or command
    /// before it is stored.
    /// </summary>
    public sealed class ConnectionEntry
    {
     public string? Type { get; set; } public string? Command { get; set; } public string? Url { get; set; }
     public List<string> Args { get; set; } = []; public Dictionary<string,string> Env { get; set; } = new();
     public string? BearerToken { get; set; } public bool Trusted { get; set; } public bool Required { get; set; }
    }
    /// <summary>
    /// Used only to export the credentials schema; values are destination-to-source secret names,
    /// and null means removal.
    /// </summary>
    public sealed class CredentialBindings { public Dictionary<string,string?> Bindings { get; set; } = new(); }
}
