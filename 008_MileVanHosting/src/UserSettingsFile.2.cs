/*
 * Reads and writes sections of the JSON user settings file through the SettingsJsonFile helpers,
 * locating nodes by a path of keys. Each typed Read records a baseline for its joined path: the
 * value as re-serialized, plus whether the file existed. WriteSections uses that baseline for a
 * three-way merge. Only keys the caller changed since the read are written, and a key that disk
 * also changed, to a different value, aborts the save. Sections never read are merged whole, while
 * the flag and raw-value helpers bypass baselines and the lock entirely.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Coding;
using SydeTor.Coding.Computer;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Reads and writes sections of the user settings file. Missing sections are created;
/// unrelated content is preserved.
/// </summary>
public sealed class UserSettingsFile
{
    private readonly string _path;
    private static readonly JsonSerializerOptions Json = Settings.SettingsJsonFile.Json;
    private readonly object _gate = new();
    /// <summary>
    /// Keys are the path joined with ':', for example "Coding:Permissions", and are matched
    /// ignoring case.
    /// </summary>
    private readonly Dictionary<string, (JsonObject Base, bool Existed)> _baselines =
        new(StringComparer.OrdinalIgnoreCase);

    public UserSettingsFile(MileVanDataPaths paths) => _path = paths.UserConfigPath;

    public string Path => _path;

    public T ReadCodingSection<T>(string key) where T : new() =>
        Read<T>("Coding", key);

    public CodingLaneOptions ReadLanes() => Read<CodingLaneOptions>("CodingLanes");

    public CodingPermissionRules ReadPermissionRules() =>
        ReadCodingSection<CodingPermissionRules>("Permissions");

    private T Read<T>(params string[] path) where T : new()
    {
        lock (_gate)
        {
            var node = Find(Settings.SettingsJsonFile.Read(_path), path);
            // A missing section, or one that deserializes to null, gives a default-constructed
            // value.
            var value = node is null ? new T() : node.Deserialize<T>(Json) ?? new T();
            // The baseline is the deserialized value serialized again, not the raw file text, so
            // it has the same shape as the nodes later writes compare against.
            _baselines[string.Join(':', path)] = (
                JsonSerializer.SerializeToNode(value, Json)!.AsObject(),
                File.Exists(_path));
            return value;
        }
    }

    public void WriteCodingSection<T>(string key, T value) => WriteSections((new[] { "Coding", key }, value!));

    public void WriteLanes(CodingLaneOptions lanes)
    {
        WriteSections((new[] { "CodingLanes" }, lanes));
        // When the options hold exactly these values, the CodingLanes section just written may be
        // removed from the file again, under the checks below.
        if (lanes is { Lanes.Count: 0, DefaultLane: null, HandOffOnRefusal: true,
                       MaxLanesPerRequest: 3, UnavailableLaneCooldown: { } defaultCooldown }
            && defaultCooldown == TimeSpan.FromMinutes(10))
        {
            Settings.SettingsJsonFile.Mutate(_path, root =>
            {
                var existing = Find(root, "CodingLanes") as JsonObject;
                var known = JsonSerializer.SerializeToNode(lanes, Json)!.AsObject();
                // Any stored property that serializing the options does not produce counts as
                // unknown and keeps the section in place.
                var unknown = existing is not null && existing.Any(
                    p => !known.Any(k => k.Key.Equals(p.Key, StringComparison.OrdinalIgnoreCase)));
                var current = existing?.Deserialize<CodingLaneOptions>(Json);
                if (!unknown
                    && current is not null
                    && JsonNode.DeepEquals(
                        JsonSerializer.SerializeToNode(current, Json),
                        JsonSerializer.SerializeToNode(lanes, Json)))
                {
                    // Finds the spelling the file actually uses, which may differ in case from
                    // "CodingLanes".
                    var key = root.Select(p => p.Key)
                        .FirstOrDefault(k => k.Equals("CodingLanes", StringComparison.OrdinalIgnoreCase));
                    if (key is not null) root.Remove(key);
                }
                return true;
            });
        }
    }

    public void WriteRuntimeSettings(CodingExecutionLimits limits,
        CodingAcceptanceOptions acceptance, CodingComputerOptions computer) =>
        WriteSections(
            (new[] { "Coding", "ExecutionLimits" }, limits),
            (new[] { "Coding", "Acceptance" }, acceptance),
            (new[] { "Coding", "Computer" }, computer));

    public void WriteWorkSettings(CodingExecutionLimits limits, CodingAcceptanceOptions acceptance) =>
        WriteSections((new[] { "Coding", "ExecutionLimits" }, limits), (new[] { "Coding", "Acceptance" }, acceptance));

    private void WriteSections(params (string[] Path, object Value)[] writes)
    {
        Dictionary<string, JsonObject> updated;
        lock (_gate)
        {
            updated = new();
            Settings.SettingsJsonFile.Mutate(_path, root =>
            {
                foreach (var write in writes)
            {
                var pathKey = string.Join(':', write.Path);
                // Serializes by runtime type, so every property of the actual object takes part in
                // the comparison.
                var current = JsonSerializer.SerializeToNode(write.Value, write.Value!.GetType(), Json)!.AsObject();
                var currentSection = Find(root, write.Path) as JsonObject;
                if (_baselines.TryGetValue(pathKey, out var baseline))
                {
                    // If the file existed at read time but is gone now, the save aborts instead of
                    // rebuilding the file from the draft.
                    if (baseline.Existed && !File.Exists(_path))
                        throw new InvalidOperationException(
                            "Settings were deleted. Reload before saving.");
                    // The on-disk section goes through the same type, so it compares with the
                    // baseline in one normalized shape; a missing section becomes a fresh
                    // instance.
                    var baseValue = currentSection?.Deserialize(write.Value.GetType(), Json)
                        ?? Activator.CreateInstance(write.Value.GetType())!;
                    var reloaded = JsonSerializer.SerializeToNode(baseValue, write.Value.GetType(), Json)!.AsObject();
                    // Copied before the next step mutates reloaded, so the disk state is kept for
                    // the second diff.
                    var updatedBase = reloaded.DeepClone().AsObject();
                    // Replays the caller's edits onto the disk state with conflict checks. For
                    // example, if a key was 3 in the baseline and is 5 in the draft, disk at 3 or
                    // 5 passes, but disk at 4 throws.
                    ApplyDiff(reloaded, baseline.Base, current, true);
                    // Writes only the merged differences into the stored section, leaving keys the
                    // type does not serialize untouched.
                    ApplyDiff(Ensure(root, write.Path), updatedBase, reloaded, false);
                    updated[pathKey] = reloaded;
                    continue;
                }
                Settings.SettingsJsonFile.Merge(Ensure(root, write.Path), current);
                updated[pathKey] = current;
            }
            return true;
            });
            // Baselines advance only after Mutate returns, so a thrown conflict keeps the old
            // baselines, and a retry is checked against them again.
            foreach (var write in updated)
                _baselines[write.Key] = (write.Value, true);
        }
    }

    public bool ReadAllowCodexAppConnectors() => ReadFlag("AllowCodexAppConnectors");
    public bool ReadAllowClaudeAiConnectors() => ReadFlag("AllowClaudeAiConnectors");

    private bool ReadFlag(string key)
    {
        var node = Find(Settings.SettingsJsonFile.Read(_path), ["Coding", "NativeAgents", key]);
        // A missing key or section reads as false.
        return node?.GetValue<bool>() ?? false;
    }

    public void WriteAllowCodexAppConnectors(bool allow) =>
        WriteFlag("AllowCodexAppConnectors", allow);
    public void WriteAllowClaudeAiConnectors(bool allow) =>
        WriteFlag("AllowClaudeAiConnectors", allow);

    private void WriteFlag(string key, bool allow) =>
        Settings.SettingsJsonFile.Mutate(_path, root =>
        {
            // Creates the Coding and NativeAgents objects when they are missing.
            var coding = Ensure(root, "Coding", "NativeAgents");
            Settings.SettingsJsonFile.Set(coding, key, JsonValue.Create(allow));
            return true;
        });

    public string? ReadValue(string section, string key)
        => Find(Settings.SettingsJsonFile.Read(_path), [section, key])?.ToString();

    public void WriteValue(string section, string key, string? value) =>
        Settings.SettingsJsonFile.Mutate(_path, root =>
        {
            var sectionNode = Ensure(root, section);
            Settings.SettingsJsonFile.Set(sectionNode, key, JsonValue.Create(value));
            return true;
        });

    /// <summary>
    /// Returns null as soon as a segment's parent is not an object, for example when Coding holds a
    /// number.
    /// </summary>
    private static JsonNode? Find(JsonObject root, params string[] path)
    {
        JsonNode? node = root;
        foreach (var segment in path)
        {
            if (node is not JsonObject obj) return null;
            node = Settings.SettingsJsonFile.Get(obj, segment);
        }
        return node;
    }

    private static JsonObject Ensure(JsonObject root, params string[] path)
    {
        var current = root;
        foreach (var segment in path)
        {
            // A missing or non-object segment is replaced by an empty object, which is then
            // fetched back so the walk continues on the node as stored.
            if (Settings.SettingsJsonFile.Get(current, segment) is not JsonObject next)
            {
                Settings.SettingsJsonFile.Set(current, segment, new JsonObject());
                next = Settings.SettingsJsonFile.Get(current, segment)!.AsObject();
            }
            current = next;
        }
        return current;
    }

    private static void ApplyDiff(
        JsonObject current, JsonObject before, JsonObject after, bool checkConflicts)
    {
        // Visits keys present before or after, ignoring case, so added, changed and removed keys
        // are all handled.
        foreach (var key in before.Select(p => p.Key).Union(after.Select(p => p.Key), StringComparer.OrdinalIgnoreCase))
        {
            var old = Settings.SettingsJsonFile.Get(before, key);
            var next = Settings.SettingsJsonFile.Get(after, key);
            if (JsonNode.DeepEquals(old, next)) continue;
            var existing = Settings.SettingsJsonFile.Get(current, key);
            // When all three sides are objects, the merge recurses key by key, which keeps nested
            // siblings that were edited elsewhere.
            if (old is JsonObject oldObject && next is JsonObject newObject
                && existing is JsonObject existingObject)
            {
                ApplyDiff(existingObject, oldObject, newObject, checkConflicts);
                continue;
            }
            // A conflict is a key whose current value matches neither the baseline nor the new
            // value.
            if (checkConflicts && !JsonNode.DeepEquals(old, existing) && !JsonNode.DeepEquals(next, existing))
                throw new InvalidOperationException(
                    "Settings changed. Reload before saving; your draft has been preserved.");
            Settings.SettingsJsonFile.Set(current, key, next);
        }
    }
}
