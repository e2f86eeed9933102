using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using MileVan.Hosting.Settings;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Reads and writes the user config's Coding section — <c>lanes.json</c>'s replacement. Reads return
/// defaults until the user's own keys are saved; writes merge into the file, preserving unrelated content.
/// </summary>
public sealed class UserSettingsFile
{
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Bases are keyed by the colon-joined path, ignoring case, together with whether the file
    /// existed when the base was taken.
    /// </summary>
    private readonly Dictionary<string, (JsonObject Value, bool FileExisted)> _baselines = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Constructs a file accessor for the given path.</summary>
    public UserSettingsFile(MileVanDataPaths paths) => _path = paths.UserConfigPath;

    public string Path => _path;

    /// <summary>Reads the section at Coding:<paramref name="key"/>, defaulting to a new instance until saved.</summary>
    public T ReadCodingSection<T>(string key) where T : new() => Read<T>("Coding", key);

    /// <summary>Reads the lane set saved at the root "CodingLanes" section; empty until the user's settings are saved.</summary>
    public CodingLaneOptions ReadLanes() => Read<CodingLaneOptions>("CodingLanes");

    /// <summary>Reads the per-lane permission rules saved at Coding:Permissions; empty ("auto"-equivalent for every model) until the user saves an override.</summary>
    public CodingPermissionRules ReadPermissionRules() => ReadCodingSection<CodingPermissionRules>("Permissions");
    private T Read<T>(params string[] path) where T : new()
    {
        lock (_gate)
        {
            var node = Find(SettingsJsonFile.Read(_path), path);
            var value = node is null ? new T() : JsonSerializer.Deserialize<T>(node, Json) ?? new T();
            // The base is the value normalized through T. An absent section therefore bases on the
            // defaults, and later edits diff against them.
            _baselines[string.Join(':', path)] = (JsonSerializer.SerializeToNode(value, Json)!.AsObject(), File.Exists(_path));
            return value;
        }
    }

    /// <summary>Writes <paramref name="value"/> serialized as JSON under Coding:<paramref name="key"/>, creating any missing objects along the path. Does not validate value content.</summary>
    public void WriteCodingSection<T>(string key, T value) => WriteSections((new[] { "Coding", key }, value!));

    /// <summary>Writes the named lanes into the root "CodingLanes" section; unrelated content is preserved.</summary>
    public void WriteLanes(CodingLaneOptions lanes)
    {
        WriteSections((new[] { "CodingLanes" }, lanes));
        // Omitted sections must not recreate last-known defaults after their user value is deleted. A section holding
        // keys unknown to this revision survives; it is removed only when it holds nothing but the defaults.
        if (!JsonNode.DeepEquals(JsonSerializer.SerializeToNode(lanes, Json), JsonSerializer.SerializeToNode(new CodingLaneOptions(), Json))) return;
        // When the saved lanes equal the defaults, a second mutation deletes CodingLanes. It does
        // so only if the section has no unknown keys and reads back as exactly these lanes.
        SettingsJsonFile.Mutate(_path, root =>
        {
            var lanesObject = Find(root, "CodingLanes") as JsonObject;
            var known = JsonSerializer.SerializeToNode(lanes, Json)!.AsObject();
            bool unknown = lanesObject?.Any(p => !known.Any(k => k.Key.Equals(p.Key, StringComparison.OrdinalIgnoreCase))) ?? false;
            var rules = lanesObject is null ? null : JsonSerializer.Deserialize<CodingLaneOptions>(lanesObject, Json);
            if (!unknown && rules is not null && JsonNode.DeepEquals(JsonSerializer.SerializeToNode(rules, Json), JsonSerializer.SerializeToNode(lanes, Json)))
            {
                // The file's own casing of the key must be found, because removal needs the exact
                // stored name.
                string? key = root.Select(p => p.Key).FirstOrDefault(k => k.Equals("CodingLanes", StringComparison.OrdinalIgnoreCase));
                if (key is not null) root.Remove(key);
            }
            return true;
        });
    }

    /// <summary>Writes the bounded execution and isolated-computer settings.</summary>
    public void WriteRuntimeSettings(CodingExecutionLimits limits, CodingAcceptanceOptions acceptance, CodingComputerOptions computer)
    {
        // Validation runs before any write, so if it throws the file is left unchanged.
        acceptance.Validate();
        WriteSections((new[] { "Coding", "ExecutionLimits" }, limits), (new[] { "Coding", "Acceptance" }, acceptance), (new[] { "Coding", "Computer" }, computer));
    }

    /// <summary>Writes the execution and acceptance settings, leaving the computer settings untouched.</summary>
    public void WriteWorkSettings(CodingExecutionLimits limits, CodingAcceptanceOptions acceptance)
    {
        acceptance.Validate();
        WriteSections((new[] { "Coding", "ExecutionLimits" }, limits), (new[] { "Coding", "Acceptance" }, acceptance));
    }

    /// <summary>Writes each section in one file mutation, merging the changes since the section was last read; conflicting changes throw.</summary>
    private void WriteSections(params (string[] Path, object Value)[] writes)
    {
        lock (_gate)
        {
            var updated = new Dictionary<string, JsonObject>();
            SettingsJsonFile.Mutate(_path, root =>
            {
                foreach (var write in writes)
                {
                    string key = string.Join(':', write.Path);
                    var desired = JsonSerializer.SerializeToNode(write.Value, write.Value.GetType(), Json)!.AsObject();
                    var currentSection = Find(root, write.Path) as JsonObject;
                    // This is a three-way merge. The last read or written value is the base, the
                    // section now in the file is theirs, and desired is ours.
                    if (_baselines.TryGetValue(key, out var baseline))
                    {
                        // If the file existed at read time and is gone now, the write is refused
                        // rather than recreating it from a stale draft.
                        if (baseline.FileExisted && !File.Exists(_path)) throw new InvalidOperationException("Settings were deleted. Reload before saving.");
                        // The current section is normalized through the type, so its snapshot
                        // holds only known properties.
                        var current = currentSection is null ? System.Activator.CreateInstance(write.Value.GetType()) : JsonSerializer.Deserialize(currentSection, write.Value.GetType(), Json)
                            ?? System.Activator.CreateInstance(write.Value.GetType());
                        var currentSnapshot = JsonSerializer.SerializeToNode(current, write.Value.GetType(), Json)!.AsObject();
                        var merged = currentSnapshot.DeepClone().AsObject();
                        // Our edits since the base are replayed onto their values. This throws on
                        // a leaf both sides changed differently.
                        ApplyDiff(merged, baseline.Value, desired, checkConflicts: true);
                        // Only the leaves that differ from the normalized snapshot are written
                        // into the raw section, so unknown keys in the file survive.
                        ApplyDiff(Ensure(root, write.Path), currentSnapshot, merged, checkConflicts: false);
                        updated[key] = merged;
                    }
                    else
                    {
                        // Without a base, nothing can be conflict-checked, so desired is simply
                        // merged in.
                        SettingsJsonFile.Merge(Ensure(root, write.Path), desired);
                        updated[key] = desired;
                    }
                }
                return true;
            });
            // Baselines advance only after the mutation succeeds. A conflict keeps the old base,
            // so retrying without reloading throws again.
            foreach (var item in updated) _baselines[item.Key] = (item.Value, true);
        }
    }

    /// <summary>Whether the user opted in to granting the native-agent sessions the connectors their signed-in account has enabled — never granted by default. Independently per provider. Absent key reads as false.</summary>
    public bool ReadAllowCodexAppConnectors() => ReadFlag("AllowCodexAppConnectors");
    public bool ReadAllowClaudeAiConnectors() => ReadFlag("AllowClaudeAiConnectors");
    /// <summary>
    /// A stored value that is not a JSON boolean throws rather than reading as false.
    /// </summary>
    private bool ReadFlag(string key) => Find(SettingsJsonFile.Read(_path), "Coding", "NativeAgents", key)?.GetValue<bool>() ?? false;

    /// <summary>Writes the app-connector opt-in, merging into the user's own file.</summary>
    public void WriteAllowCodexAppConnectors(bool allow) => WriteFlag("AllowCodexAppConnectors", allow);
    public void WriteAllowClaudeAiConnectors(bool allow) => WriteFlag("AllowClaudeAiConnectors", allow);
    /// <summary>
    /// Flags have no base, so the last writer wins without a conflict check.
    /// </summary>
    private void WriteFlag(string key, bool allow)
    {
        SettingsJsonFile.Mutate(_path, root =>
        {
            SettingsJsonFile.Set(Ensure(root, "Coding", "NativeAgents"), key, JsonValue.Create(allow)); return true; });
    }

    /// <summary>Reads a string setting at <paramref name="section"/>:<paramref name="key"/>; null when absent.</summary>
    public string? ReadValue(string section, string key) => Find(SettingsJsonFile.Read(_path), section, key)?.ToString();

    /// <summary>Writes a string setting at <paramref name="section"/>:<paramref name="key"/>, merging into the user's own file.</summary>
    public void WriteValue(string section, string key, string value)
        => SettingsJsonFile.Mutate(_path, root => { SettingsJsonFile.Set(Ensure(root, section), key, JsonValue.Create(value)); return true; });


    /// <summary>Evaluates a JSON config path from a JSON object; null if any component is absent or not an object.</summary>
    private static JsonNode? Find(JsonObject root, params string[] path)
    {
        JsonNode? node = root;
        // A missing key or a non-object value in the middle of the path yields null.
        foreach (string part in path) node = node is JsonObject obj ? SettingsJsonFile.Get(obj, part) : null;
        return node;
    }

    /// <summary>Returns the object at the path, creating missing sections along the way and replacing any non-object node in the way.</summary>
    private static JsonObject Ensure(JsonObject root, params string[] path)
    {
        JsonObject node = root;
        foreach (string part in path)
        {
            if (SettingsJsonFile.Get(node, part) is not JsonObject section)
            { SettingsJsonFile.Set(node, part, new JsonObject()); section = SettingsJsonFile.Get(node, part)!.AsObject(); }
            node = section;
        }
        return node;
    }


    /// <summary>Applies changed snapshot leaves without overwriting preserved future or unknown settings.</summary>
    private static void ApplyDiff(JsonObject current, JsonObject before, JsonObject after, bool checkConflicts)
    {
        // The key union is case-insensitive, so keys removed on one side are diffed as well as
        // keys added.
        foreach (string key in before.Select(p => p.Key).Union(after.Select(p => p.Key), StringComparer.OrdinalIgnoreCase))
        {
            var beforeValue = SettingsJsonFile.Get(before, key);
            var afterValue = SettingsJsonFile.Get(after, key);
            if (JsonNode.DeepEquals(beforeValue, afterValue)) continue;
            var currentValue = SettingsJsonFile.Get(current, key);
            // Recursion happens only when all three values are objects. Otherwise the whole value
            // is replaced.
            if (beforeValue is JsonObject beforeObject && afterValue is JsonObject afterObject && currentValue is JsonObject currentObject)
            { ApplyDiff(currentObject, beforeObject, afterObject, checkConflicts); continue; }
            // A conflict exists only when the file differs from both the base and our value. For
            // example, with base 10 and ours 20, a file value of 15 throws, while a file value of
            // 20 does not.
            if (checkConflicts && !JsonNode.DeepEquals(beforeValue, currentValue) && !JsonNode.DeepEquals(afterValue, currentValue))
                throw new InvalidOperationException("Settings changed. Reload before saving; your draft has been preserved.");
            SettingsJsonFile.Set(current, key, afterValue);
        }
    }

    private static readonly JsonSerializerOptions Json = SettingsJsonFile.Json;

}
