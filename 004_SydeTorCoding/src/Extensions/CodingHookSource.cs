/*
 * Gathers the lifecycle hooks allowed to run for a repository: the settings hooks, then the
 * repository's hook file only while the SHA-256 of its bytes is on record as approved for that
 * normalized root. InspectRepositoryAsync reads, size-checks, hashes and parses the file, and
 * returns a Problem instead of throwing when the file is unreadable, too large or malformed.
 * GetActiveHooksAsync calls it and appends approved repository hooks after the user ones. The hash
 * covers the raw bytes before parsing, so changing any byte of the file, even whitespace or a
 * comment, needs a new approval.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Extensions;

/// <summary>Finds the hooks that may run for a repository.</summary>
public interface ICodingHookSource
{
    /// <summary>The repository's hook file and its approval state; never runs anything.</summary>
    Task<RepoHookInspection> InspectRepositoryAsync(string repositoryRoot, CancellationToken ct = default);

    /// <summary>User hooks, then the repository's hooks when their exact file is approved.</summary>
    Task<IReadOnlyList<CodingHook>> GetActiveHooksAsync(string? repositoryRoot, CancellationToken ct = default);
}

/// <summary>
/// Hooks from settings (<c>Coding:Hooks</c>) and from a repository's <c>.milevan/hooks.json</c>
/// (<c>{ "hooks": { "Stop": [ { "matcher": "...", "command": "..." } ] } }</c>). Repository hooks
/// are active only while the file's SHA-256 is approved for that repository; a file that cannot
/// be read turns them all off.
/// </summary>
public sealed class CodingHookSource : ICodingHookSource
{
    public const string RepositoryFile = ".milevan/hooks.json";
    /// <summary>
    /// Checked only after the whole file is read; 256 * 1024 is 262,144 bytes, reported as "256
    /// KB".
    /// </summary>
    private const int MaxFileBytes = 256 * 1024;

    private readonly IOptions<CodingOptions> _options;
    private readonly ICodingHookApprovalStore _approvals;

    public CodingHookSource(IOptions<CodingOptions> options, ICodingHookApprovalStore approvals)
    {
        _options = options;
        _approvals = approvals;
    }

    /// <summary>Repository roots compare by case except on Windows and macOS, whose file systems ignore it.</summary>
    public static StringComparer RootComparer { get; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>The full path of <paramref name="repositoryRoot"/> without a trailing separator.</summary>
    public static string NormalizeRoot(string repositoryRoot)
    {
        if (string.IsNullOrWhiteSpace(repositoryRoot))
            throw new ArgumentException("A repository root is required.", nameof(repositoryRoot));
        // GetFullPath resolves a relative root against the current directory, and trimming the
        // separator makes "/repo/" and "/repo" the same root for the approval store.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoryRoot));
    }

    public async Task<RepoHookInspection> InspectRepositoryAsync(string repositoryRoot, CancellationToken ct = default)
    {
        // Normalized first so the file path, the returned inspection and the approval lookup all
        // use one form of the root; a blank root throws ArgumentException here.
        var root = NormalizeRoot(repositoryRoot);
        var path = Path.Combine(root, RepositoryFile);
        // A missing file is not a problem: Exists is false, with no hooks and no hash, so
        // NeedsApproval stays false.
        if (!File.Exists(path))
            return new(root, path, false, [], null, false);
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(root, path, true, [], null, false, $"{RepositoryFile} could not be read ({ex.GetType().Name}).");
        }
        if (bytes.Length > MaxFileBytes)
            return new(root, path, true, [], null, false, $"{RepositoryFile} is larger than {MaxFileBytes / 1024} KB.");
        // Lowercase hex of the hash over the exact bytes read; approvals are matched against this
        // string.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        IReadOnlyList<CodingHook> hooks;
        try
        {
            // Parsing comes after hashing, so a file rejected as invalid still reports its Sha256.
            hooks = Parse(bytes);
        }
        catch (JsonException ex)
        {
            return new(root, path, true, [], sha, false, $"{RepositoryFile} is not a valid hook file: {ex.Message}");
        }
        // Only a file that parsed reaches the store, and the approval must match both this root
        // and this hash.
        var approved = await _approvals.IsApprovedAsync(root, sha, ct).ConfigureAwait(false);
        return new(root, path, true, hooks, sha, approved);
    }

    public async Task<IReadOnlyList<CodingHook>> GetActiveHooksAsync(string? repositoryRoot, CancellationToken ct = default)
    {
        var active = CodingHook.From(_options.Value.Hooks.All(), ExtensionSource.User, "settings.json Coding:Hooks").ToList();
        if (!string.IsNullOrWhiteSpace(repositoryRoot))
        {
            var repository = await InspectRepositoryAsync(repositoryRoot, ct).ConfigureAwait(false);
            // User hooks stay first in the returned list; a refused or unapproved file adds
            // nothing.
            if (repository.Approved && repository.Problem is null)
                active.AddRange(repository.Hooks);
        }
        return active;
    }

    private static IReadOnlyList<CodingHook> Parse(byte[] bytes)
    {
        // A JSON null document becomes an empty file, and a missing or null "hooks" object or
        // entry list yields no hooks rather than an error.
        var file = JsonSerializer.Deserialize<HookFile>(bytes, Json) ?? new HookFile();
        var hooks = new List<CodingHook>();
        foreach (var (name, entries) in file.Hooks ?? [])
        {
            // Event names match ignoring case, so "stop" becomes Stop; an unknown name throws
            // JsonException, which InspectRepositoryAsync reports as the whole file being invalid.
            if (!Enum.TryParse<CodingHookEvent>(name, ignoreCase: true, out var hookEvent))
                throw new JsonException($"\"{name}\" is not a hook event.");
            foreach (var entry in entries ?? [])
            {
                // Unlike CodingHook.From, which drops blank commands, a blank command here rejects
                // the whole file.
                if (string.IsNullOrWhiteSpace(entry.Command))
                    throw new JsonException($"A {name} hook has no command.");
                hooks.Add(new CodingHook(hookEvent, string.IsNullOrWhiteSpace(entry.Matcher) ? null : entry.Matcher, entry.Command, ExtensionSource.Repository, RepositoryFile));
            }
        }
        return hooks;
    }

    /// <summary>
    /// Web defaults match property names ignoring case, so "hooks", "matcher" and "command" bind;
    /// comments and trailing commas are also accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private sealed class HookFile
    {
        public Dictionary<string, List<HookEntry>?>? Hooks { get; set; }
    }

    private sealed class HookEntry
    {
        public string? Matcher { get; set; }

        public string? Command { get; set; }
    }
}
