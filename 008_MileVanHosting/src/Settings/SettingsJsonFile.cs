using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MileVan.Hosting.Settings;

internal static class SettingsJsonFile
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };
    internal static JsonObject Read(string path) => !File.Exists(path)
        ? []
        : JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException("Settings must be a JSON object.");
    internal static string Revision(string path) => File.Exists(path)
        ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "missing";

    /// <summary>Serializes a side's whole-file read/modify/write so it cannot clobber the other side's concurrent edit. The lease is an empty sibling file; FileShare.None makes another writer wait (bounded; the stale-revision check then fails rather than hangs). The atomically replaced file must always be reopened, because its inode changes under a held handle.</summary>
    internal static T Mutate<T>(string path, Func<JsonObject, T> edit, string? revision = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var lease = Lease(path);
        // Compares a hash of the current bytes. A file that has since been deleted reads as
        // "missing" and fails here as well.
        if (revision is not null && Revision(path) != revision)
            throw new InvalidOperationException("Settings changed or were deleted. Read them again before saving.");

        var root = Read(path);
        var result = edit(root);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, root.ToJsonString(Json), Encoding.UTF8);
            // Replaces the target in one move, so readers see either the old file or the new one,
            // never a partial write.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Runs only when the write or the move failed, so no stray temp file is left beside
            // the settings.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return result;
    }

    internal static FileStream Lease(string path)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }

    internal static JsonNode? Get(JsonObject root, string key) =>
        root.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    internal static void Set(JsonObject root, string key, JsonNode? value)
    {
        // Reuses the existing key's casing so a case-insensitive match overwrites that property
        // instead of adding a second one that differs only in case.
        var name = root.Select(p => p.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key;
        // The value is cloned because a JsonNode can have only one parent, and it may still belong
        // to the changes object.
        root[name] = value?.DeepClone();
    }

    /// <summary>Overlays changed object leaves while preserving unrelated knobs, sibling properties and unknown fields on disk.</summary>
    internal static void Merge(JsonObject root, JsonObject changes)
    {
        foreach (var p in changes)
        {
            // Recurses only when both sides are objects. An array or scalar replaces the whole
            // value.
            if (p.Value is JsonObject child && Get(root, p.Key) is JsonObject existing) Merge(existing, child);
            else Set(root, p.Key, p.Value);
        }
    }
}
