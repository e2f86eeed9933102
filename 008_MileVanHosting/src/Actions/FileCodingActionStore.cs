/*
 * Stores coding action definitions as JSON folders on disk, in a global tier under the data root
 * and a project tier inside a repository. Two shared JSON files hold per-user placement overrides
 * and per-repository approval hashes. ListAsync loads both shared files, reads every action
 * folder, adds the built-in build-run-test default when no global folder supplies it, and merges
 * each definition with its override and approval in Resolve. GetAsync and the save, move,
 * placement and rollback methods return their results through that same path. Writes are
 * serialized per file path by a process-wide semaphore map and land through temp-file-then-move
 * replacement, and each successful mutation raises Changed after its files are written.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SydeTor.Coding.Actions;

namespace MileVan.Hosting.Actions;

/// <summary>
/// File-backed coding action definitions, personal placements, and project approvals.
/// Global tier: <c>&lt;DataRoot&gt;/actions/&lt;slug&gt;/</c>.
/// Project tier: <c>&lt;repo&gt;/.milevan/actions/&lt;slug&gt;/action.json</c>.
/// </summary>
public sealed class FileCodingActionStore : ICodingActionStore
{
    /// <summary>
    /// Folder whose immediate subfolders, one per action id, hold action.json, an optional
    /// script.csx and a revisions folder.
    /// </summary>
    private readonly string _globalActionsRoot;
    /// <summary>
    /// Single JSON file of placement overrides for all scopes and repositories; it is rewritten as
    /// a whole, with every mutation going through MutateJsonAsync.
    /// </summary>
    private readonly string _placementsPath;
    /// <summary>
    /// Single JSON file of project-action approvals keyed by normalized repository path and action
    /// id, each storing the content hash that was approved.
    /// </summary>
    private readonly string _approvalsPath;

    public FileCodingActionStore(MileVanDataPaths paths)
        : this(paths.RootDirectory)
    {
    }

    /// <summary>
    /// Resolves the data root to an absolute path once, so every derived path and every FileGates
    /// key built from it stays stable if the working directory changes later.
    /// </summary>
    public FileCodingActionStore(string dataRootDirectory)
    {
        DataRootDirectory = Path.GetFullPath(dataRootDirectory);
        _globalActionsRoot = Path.Combine(DataRootDirectory, "actions");
        _placementsPath = Path.Combine(DataRootDirectory, "action-placements.json");
        _approvalsPath = Path.Combine(DataRootDirectory, "action-approvals.json");
    }

    public string DataRootDirectory { get; }

    public string GlobalActionsDirectory => _globalActionsRoot;

    public string PlacementsFilePath => _placementsPath;

    public string ApprovalsFilePath => _approvalsPath;

    /// <summary>
    /// Raised synchronously on the calling thread after a mutation's files are written, before the
    /// mutating method returns. Saving a Project action raises it twice: once from the approval and
    /// once from the save.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Project-tier folder inside the repository; for example a repository at /src/app maps to
    /// /src/app/.milevan/actions, with each action in a subfolder named by its id.
    /// </summary>
    public static string ProjectActionsDirectory(string repositoryRoot)
        => Path.Combine(Path.GetFullPath(repositoryRoot), ".milevan", "actions");

    /// <summary>
    /// Builds the complete resolved list on every call with no caching. Both shared JSON files are
    /// read without taking their gates, and a missing or unparsable one counts as empty through
    /// ReadJsonAsync.
    /// </summary>
    public async Task<IReadOnlyList<CodingActionResolved>> ListAsync(string? repositoryRoot, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var placementsDoc = await ReadJsonAsync<PlacementsDocument>(_placementsPath, ct).ConfigureAwait(false);
        var approvalsDoc = await ReadJsonAsync<ApprovalsDocument>(_approvalsPath, ct).ConfigureAwait(false);
        var resolved = new List<CodingActionResolved>();

        // Materialized so the folder scan runs once while the loop also detects a file-backed
        // build-run-test.
        var globalDefs = ReadFolder(_globalActionsRoot, CodingActionScope.Global).ToArray();
        var hasBuildRunTestFile = false;
        foreach (var def in globalDefs)
        {
            // A global action with id build-run-test supersedes the built-in default, so the
            // default is added below only when no such action was found.
            if (string.Equals(def.Id, "build-run-test", StringComparison.OrdinalIgnoreCase))
            {
                hasBuildRunTestFile = true;
            }

            resolved.Add(Resolve(def, null, placementsDoc, approvalsDoc));
        }

        if (!hasBuildRunTestFile)
        {
            // The built-in default is never on disk, but Resolve still applies any global override
            // to it, which is how DeleteAsync hides it.
            var defaults = CodingActionIds.CreateDefaultBuildRunTest();
            resolved.Add(Resolve(defaults, null, placementsDoc, approvalsDoc));
        }

        // Project actions are read only when a repository root is given and exists; otherwise the
        // list holds global actions alone.
        if (!string.IsNullOrWhiteSpace(repositoryRoot) && Directory.Exists(repositoryRoot))
        {
            foreach (var def in ReadFolder(ProjectActionsDirectory(repositoryRoot), CodingActionScope.Project))
            {
                resolved.Add(Resolve(def, repositoryRoot, placementsDoc, approvalsDoc));
            }
        }

        // Project actions sort ahead of global ones, then by display name ignoring case. An id
        // present in both tiers therefore appears twice, with the project copy first.
        return resolved
            .OrderBy(a => a.Scope == CodingActionScope.Project ? 0 : 1)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<CodingActionResolved?> GetAsync(
        string actionId,
        CodingActionScope? scope,
        string? repositoryRoot,
        CancellationToken ct = default)
    {
        // A blank id returns null rather than throwing, before any file is read.
        if (string.IsNullOrWhiteSpace(actionId))
        {
            return null;
        }

        var all = await ListAsync(repositoryRoot, ct).ConfigureAwait(false);
        if (scope is { } explicitScope)
        {
            return all.FirstOrDefault(a => a.Scope == explicitScope
                && string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
        }

        // Without a scope, a project action shadows a global one with the same id; for example id
        // lint in both tiers resolves to the project copy.
        return all.FirstOrDefault(a => a.Scope == CodingActionScope.Project
            && string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(a => a.Scope == CodingActionScope.Global
                && string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<CodingActionResolved> SaveAsync(
        CodingActionDefinition definition,
        string? repositoryRoot,
        long? expectedRevision = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The id is validated before any path is built from it, since it becomes a folder name
        // under the actions root.
        if (!CodingActionIds.IsValid(definition.Id))
        {
            throw new ArgumentException($"Invalid action id '{definition.Id}'. Use lowercase letters, digits, hyphens, or underscores.");
        }

        // Project scope needs a repository. ActionDirectory would also throw, but this check gives
        // the clearer message first.
        if (definition.Scope == CodingActionScope.Project && string.IsNullOrWhiteSpace(repositoryRoot))
        {
            throw new InvalidOperationException("Open a repository before saving a Project action.");
        }

        // Ids are lowercased so that folder names, gate keys and lookups agree; for example
        // Build-Run-Test saves to build-run-test.
        var id = definition.Id.ToLowerInvariant();
        var actionDir = ActionDirectory(definition.Scope, repositoryRoot, id);
        var actionJsonPath = Path.Combine(actionDir, "action.json");
        // The gate is keyed by the action.json path, the same key DeleteAsync uses, so a save and
        // a delete of one action never overlap within this process.
        var gate = FileGates.GetOrAdd(actionJsonPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        CodingActionDefinition saved;
        try
        {
            // The folder is created before reading so a first save can proceed. ReadSingle then
            // returns null, and the revision starts from zero.
            Directory.CreateDirectory(actionDir);
            var existing = ReadSingle(actionDir, definition.Scope);
            // A caller passing the revision it loaded fails if another save landed in between. A
            // missing action counts as revision 0, so expectedRevision 0 means create-only, while
            // null skips the check.
            if (expectedRevision is { } expected && (existing?.Revision ?? 0) != expected)
            {
                throw new InvalidOperationException(
                    $"Action '{id}' was updated concurrently (expected revision {expected}, actual {existing?.Revision ?? 0}).");
            }

            var now = DateTimeOffset.UtcNow;
            // The revision always comes from the file on disk, not from the incoming definition;
            // for example an existing revision 4 makes this save revision 5, whatever Revision the
            // caller sent.
            var revision = (existing?.Revision ?? 0) + 1;
            // CreatedUtc survives from the first save. SourcePath and IsDefaultInstalled are
            // reset, so a saved copy of the built-in default becomes an ordinary file-backed
            // action.
            saved = definition with
            {
                Id = id,
                Revision = revision,
                CreatedUtc = existing?.CreatedUtc ?? now,
                UpdatedUtc = now,
                SourcePath = actionJsonPath,
                IsDefaultInstalled = false
            };

            // Script file
            var scriptPath = Path.Combine(actionDir, "script.csx");
            // Sub-agent scripts live in script.csx beside the JSON and are written before
            // action.json. Other kinds drop any leftover script file, ignoring an IOException so
            // that a locked file does not stop the save.
            if (saved.Kind == CodingActionKind.SubAgent)
            {
                await WriteAtomicTextAsync(scriptPath, saved.Script ?? "", ct).ConfigureAwait(false);
            }
            else if (File.Exists(scriptPath))
            {
                try { File.Delete(scriptPath); } catch (IOException) { }
            }

            // action.json omits the script for sub-agents because ReadSingle reloads it from
            // script.csx. The revision backup below keeps the full script, so a rollback restores
            // it.
            var persisted = saved.Kind == CodingActionKind.SubAgent ? saved with { Script = null } : saved;
            await WriteAtomicJsonAsync(actionJsonPath, persisted, ct).ConfigureAwait(false);

            // Revision backup
            var revDir = Path.Combine(actionDir, "revisions");
            Directory.CreateDirectory(revDir);
            // Backups are named v followed by the revision number and .json; ListRevisionsAsync,
            // RollbackAsync and PruneOldRevisions all depend on that pattern.
            await WriteAtomicJsonAsync(Path.Combine(revDir, $"v{saved.Revision}.json"), saved, ct).ConfigureAwait(false);
            // After this write the 20 highest revisions remain; for example saving revision 25
            // leaves v6 through v25.
            PruneOldRevisions(revDir, keep: 20);
        }
        finally
        {
            gate.Release();
        }

        // Saving a Project action approves its new content hash for this repository, so an edit
        // made here does not flag itself as needing approval. This runs after the action gate is
        // released.
        if (saved.Scope == CodingActionScope.Project && !string.IsNullOrWhiteSpace(repositoryRoot))
        {
            await ApproveProjectActionAsync(repositoryRoot, saved.Id, saved.ComputeContentSha256(), ct).ConfigureAwait(false);
        }

        // Only a hidden override for this action, scope and repository is removed, so a re-saved
        // action becomes visible again. Overrides that merely place it elsewhere are kept.
        await MutateJsonAsync<PlacementsDocument>(_placementsPath, doc =>
        {
            var repoKey = NormalizeRepoKey(saved.Scope, repositoryRoot);
            doc.Overrides.RemoveAll(o => o.Scope == saved.Scope
                && string.Equals(o.RepositoryKey ?? "", repoKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.ActionId, saved.Id, StringComparison.OrdinalIgnoreCase)
                && o.Hidden);
        }, ct).ConfigureAwait(false);

        Changed?.Invoke();
        // The result is re-read through GetAsync so it carries the same override, hidden and
        // approval state that ListAsync computes.
        return (await GetAsync(saved.Id, saved.Scope, repositoryRoot, ct).ConfigureAwait(false))!;
    }

    public async Task<bool> DeleteAsync(
        string actionId,
        CodingActionScope scope,
        string? repositoryRoot,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The id is lowercased before validation, so mixed-case input maps to the lowercase folder
        // SaveAsync created. An invalid id returns false without touching disk.
        var id = actionId.ToLowerInvariant();
        if (!CodingActionIds.IsValid(id))
        {
            return false;
        }

        // Throws InvalidOperationException for Project scope when repositoryRoot is null.
        var dir = ActionDirectory(scope, repositoryRoot, id);
        var jsonPath = Path.Combine(dir, "action.json");
        // Captured before the gate is taken. The second existence check inside the gate covers a
        // concurrent delete that finished while this call waited.
        var existedOnDisk = Directory.Exists(dir);

        if (existedOnDisk)
        {
            var gate = FileGates.GetOrAdd(jsonPath, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (Directory.Exists(dir))
                {
                    // Removes action.json, script.csx and every revision backup together, so
                    // RollbackAsync cannot restore a deleted action.
                    Directory.Delete(dir, recursive: true);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        // The built-in build-run-test has no folder to delete, so it is hidden instead by a
        // personal override with no placements. ListAsync keeps returning it with Hidden set.
        if (!existedOnDisk && scope == CodingActionScope.Global && id == "build-run-test")
        {
            await SetPlacementsAsync(id, scope, repositoryRoot, Array.Empty<CodingActionPlacement>(), personalOverrideOnly: true, hidden: true, ct).ConfigureAwait(false);
            return true;
        }

        if (existedOnDisk)
        {
            // Every override for the deleted action in this scope and repository is dropped, so a
            // later action with the same id starts without stale placements.
            await MutateJsonAsync<PlacementsDocument>(_placementsPath, doc =>
            {
                var repoKey = NormalizeRepoKey(scope, repositoryRoot);
                doc.Overrides.RemoveAll(o => o.Scope == scope
                    && string.Equals(o.RepositoryKey ?? "", repoKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.ActionId, id, StringComparison.OrdinalIgnoreCase));
            }, ct).ConfigureAwait(false);
            Changed?.Invoke();
            return true;
        }

        // Nothing was on disk and the id is not the built-in default, so nothing is written and
        // Changed is not raised.
        return false;
    }

    public async Task<CodingActionResolved> MoveScopeAsync(
        string actionId,
        CodingActionScope fromScope,
        CodingActionScope toScope,
        string? repositoryRoot,
        CancellationToken ct = default)
    {
        // Moving to the same scope is a lookup only and writes nothing.
        if (fromScope == toScope)
        {
            return await GetAsync(actionId, fromScope, repositoryRoot, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Action '{actionId}' not found in {fromScope} scope.");
        }

        if (toScope == CodingActionScope.Project && string.IsNullOrWhiteSpace(repositoryRoot))
        {
            throw new InvalidOperationException("Open a repository before moving an action to Project scope.");
        }

        // Looked up with an explicit scope so that a same-id action in the other tier is not
        // picked instead.
        var existing = await GetAsync(actionId, fromScope, repositoryRoot, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Action '{actionId}' not found in {fromScope} scope.");

        // The effective placements, including any personal override, are copied into the
        // definition, so the action appears in the same places after the move.
        var relocated = existing.Definition with
        {
            Scope = toScope,
            Placements = existing.EffectivePlacements
        };

        // Saved without an expected revision, so an action with this id already in the target tier
        // is overwritten, and its revision number continues from the target's history.
        var saved = await SaveAsync(relocated, repositoryRoot, ct: ct).ConfigureAwait(false);
        // The source is deleted only after the save succeeds, so a failed save leaves the original
        // in place. The built-in default has no folder and stays, which makes this a copy.
        if (!existing.IsDefaultInstalled)
        {
            await DeleteAsync(actionId, fromScope, repositoryRoot, ct).ConfigureAwait(false);
        }

        return saved;
    }

    public async Task<CodingActionResolved> SetPlacementsAsync(
        string actionId,
        CodingActionScope scope,
        string? repositoryRoot,
        IReadOnlyList<CodingActionPlacement> placements,
        bool personalOverrideOnly,
        bool hidden = false,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var existing = await GetAsync(actionId, scope, repositoryRoot, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Action '{actionId}' was not found in {scope} scope.");

        var repoKey = NormalizeRepoKey(scope, repositoryRoot);
        // Copied to an array so that later changes to the caller's list do not alter what is
        // stored.
        var normalizedPlacements = placements.ToArray();

        // The built-in default cannot be rewritten on disk, so its placements always go to an
        // override, even when personalOverrideOnly is false.
        if (personalOverrideOnly || existing.IsDefaultInstalled)
        {
            await MutateJsonAsync<PlacementsDocument>(_placementsPath, doc =>
            {
                // At most one override is kept per scope, repository key and action id; the old
                // one is replaced, not merged.
                doc.Overrides.RemoveAll(o => o.Scope == scope
                    && string.Equals(o.RepositoryKey ?? "", repoKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.ActionId, existing.Id, StringComparison.OrdinalIgnoreCase));
                doc.Overrides.Add(new CodingActionPlacementOverride(
                    existing.Id,
                    scope,
                    repoKey,
                    normalizedPlacements,
                    hidden,
                    DateTimeOffset.UtcNow));
            }, ct).ConfigureAwait(false);

            Changed?.Invoke();
            return (await GetAsync(existing.Id, scope, repositoryRoot, ct).ConfigureAwait(false))!;
        }

        var updated = existing.Definition with { Placements = normalizedPlacements };
        // Passing the revision just read makes SaveAsync fail if the action changed between the
        // GetAsync above and this save.
        var saved = await SaveAsync(updated, repositoryRoot, existing.Definition.Revision, ct).ConfigureAwait(false);

        await MutateJsonAsync<PlacementsDocument>(_placementsPath, doc =>
        {
            // Writing into the definition clears any override for it, because Resolve would
            // otherwise let the override shadow the new placements. Hidden is preserved by
            // re-adding an override with the same placements.
            doc.Overrides.RemoveAll(o => o.Scope == scope
                && string.Equals(o.RepositoryKey ?? "", repoKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.ActionId, existing.Id, StringComparison.OrdinalIgnoreCase));
            if (hidden)
            {
                doc.Overrides.Add(new CodingActionPlacementOverride(
                    existing.Id,
                    scope,
                    repoKey,
                    normalizedPlacements,
                    Hidden: true,
                    DateTimeOffset.UtcNow));
            }
        }, ct).ConfigureAwait(false);

        Changed?.Invoke();
        return (await GetAsync(saved.Id, scope, repositoryRoot, ct).ConfigureAwait(false))!;
    }

    /// <summary>
    /// A synchronous file listing wrapped in a completed task; it throws for Project scope without
    /// a repository root.
    /// </summary>
    public Task<IReadOnlyList<long>> ListRevisionsAsync(
        string actionId,
        CodingActionScope scope,
        string? repositoryRoot,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var id = actionId.ToLowerInvariant();
        var revDir = Path.Combine(ActionDirectory(scope, repositoryRoot, id), "revisions");
        if (!Directory.Exists(revDir))
        {
            return Task.FromResult<IReadOnlyList<long>>(Array.Empty<long>());
        }

        var revisions = new List<long>();
        foreach (var file in Directory.EnumerateFiles(revDir, "v*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            // Only names made of v followed by a parseable number count; for example v12.json
            // gives 12, while v.json or vold.json are skipped.
            if (name.Length > 1 && long.TryParse(name.AsSpan(1), out var rev))
            {
                revisions.Add(rev);
            }
        }

        revisions.Sort();
        return Task.FromResult<IReadOnlyList<long>>(revisions);
    }

    public async Task<CodingActionResolved> RollbackAsync(
        string actionId,
        CodingActionScope scope,
        string? repositoryRoot,
        long targetRevision,
        CancellationToken ct = default)
    {
        var id = actionId.ToLowerInvariant();
        // Reads the backup file directly, so any revision still kept by PruneOldRevisions can be
        // restored, not only the current one.
        var revPath = Path.Combine(ActionDirectory(scope, repositoryRoot, id), "revisions", $"v{targetRevision}.json");
        if (!File.Exists(revPath))
        {
            throw new InvalidOperationException($"Revision {targetRevision} was not found for action '{id}'.");
        }

        var historical = await ReadJsonNullableAsync<CodingActionDefinition>(revPath, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Revision {targetRevision} for '{id}' could not be read.");
        // Rollback appends rather than rewinds: restoring v3 while revision 7 is current writes
        // revision 8 with v3's content, and v4 through v7 stay in history. Scope is set to the
        // requested one, replacing whatever the backup recorded.
        return await SaveAsync(historical with { Scope = scope }, repositoryRoot, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a repository this is a silent no-op. Ids and hashes are lowercased when stored, and
    /// any earlier approval for the same repository and action is replaced, so only the latest
    /// approved hash counts.
    /// </summary>
    public async Task ApproveProjectActionAsync(string? repositoryRoot, string actionId, string contentSha256, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return;
        }

        var repoKey = NormalizeRepoKey(CodingActionScope.Project, repositoryRoot);
        var id = actionId.ToLowerInvariant();
        var sha = contentSha256.ToLowerInvariant();

        await MutateJsonAsync<ApprovalsDocument>(_approvalsPath, doc =>
        {
            doc.Approvals.RemoveAll(a => string.Equals(a.RepositoryKey, repoKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ActionId, id, StringComparison.OrdinalIgnoreCase));
            doc.Approvals.Add(new ApprovalEntry(repoKey, id, sha, DateTimeOffset.UtcNow));
        }, ct).ConfigureAwait(false);

        Changed?.Invoke();
    }

    /// <summary>
    /// A read-only check against the approvals file. Comparisons ignore case, so an uppercase hash
    /// matches a stored lowercase one, and a missing or unreadable file means nothing is approved.
    /// </summary>
    public async Task<bool> IsProjectActionApprovedAsync(string? repositoryRoot, string actionId, string contentSha256, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return false;
        }

        var repoKey = NormalizeRepoKey(CodingActionScope.Project, repositoryRoot);
        var doc = await ReadJsonAsync<ApprovalsDocument>(_approvalsPath, ct).ConfigureAwait(false);
        return doc.Approvals.Any(a => string.Equals(a.RepositoryKey, repoKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.ActionId, actionId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.ContentSha256, contentSha256, StringComparison.OrdinalIgnoreCase));
    }

    private string ActionDirectory(CodingActionScope scope, string? repositoryRoot, string id)
    {
        // Project actions live in the repository's .milevan/actions folder and global ones under
        // the data root, with the id used as the folder name as given.
        return scope == CodingActionScope.Project
            ? Path.Combine(ProjectActionsDirectory(repositoryRoot ?? throw new InvalidOperationException("Repository root required for Project action.")), id)
            : Path.Combine(_globalActionsRoot, id);
    }

    /// <summary>
    /// Global overrides all share the empty key. A project key is the absolute path without
    /// trailing separators, lowercased; for example /Work/App/ becomes /work/app, so the same
    /// repository matches however its path was typed.
    /// </summary>
    private static string NormalizeRepoKey(CodingActionScope scope, string? repositoryRoot)
    {
        if (scope != CodingActionScope.Project || string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return "";
        }

        return Path.GetFullPath(repositoryRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToLowerInvariant();
    }

    /// <summary>
    /// A lazy iterator: the folders are listed once, then read in case-insensitive name order. A
    /// root that cannot be listed yields nothing, and a folder without a valid action.json is
    /// skipped.
    /// </summary>
    private static IEnumerable<CodingActionDefinition> ReadFolder(string rootDir, CodingActionScope scope)
    {
        if (!Directory.Exists(rootDir))
        {
            yield break;
        }

        string[] dirs;
        try
        {
            dirs = Directory.GetDirectories(rootDir);
        }
        catch (IOException)
        {
            yield break;
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var dir in dirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var def = ReadSingle(dir, scope);
            if (def is not null)
            {
                yield return def;
            }
        }
    }

    /// <summary>
    /// Returns null for a missing file, unreadable or invalid JSON, or an invalid id, so one bad
    /// folder never fails a whole listing.
    /// </summary>
    private static CodingActionDefinition? ReadSingle(string actionDir, CodingActionScope scope)
    {
        var jsonPath = Path.Combine(actionDir, "action.json");
        if (!File.Exists(jsonPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(jsonPath);
            var def = JsonSerializer.Deserialize<CodingActionDefinition>(json, CodingActionJson.Options);
            if (def is null || !CodingActionIds.IsValid(def.Id))
            {
                return null;
            }

            // For sub-agents, script.csx wins over any script embedded in the JSON; when that file
            // is absent, the JSON value is kept.
            var scriptText = def.Script;
            var scriptPath = Path.Combine(actionDir, "script.csx");
            if (def.Kind == CodingActionKind.SubAgent && File.Exists(scriptPath))
            {
                scriptText = File.ReadAllText(scriptPath);
            }

            // Scope comes from the tier whose folder was scanned, not from the JSON, so copying a
            // folder between tiers changes its scope.
            return def with
            {
                Id = def.Id.ToLowerInvariant(),
                Scope = scope,
                Script = scriptText,
                SourcePath = jsonPath,
                IsDefaultInstalled = false
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static CodingActionResolved Resolve(
        CodingActionDefinition def,
        string? repositoryRoot,
        PlacementsDocument placementsDoc,
        ApprovalsDocument approvalsDoc)
    {
        var repoKey = NormalizeRepoKey(def.Scope, repositoryRoot);
        // The hash is computed once here and returned on the result, so the approval decision and
        // callers use the same value.
        var sha = def.ComputeContentSha256();

        // The first matching override wins. Writers remove older matches before adding a new one,
        // so normally only one exists.
        var placementOverride = placementsDoc.Overrides.FirstOrDefault(o =>
            o.Scope == def.Scope
            && string.Equals(o.RepositoryKey ?? "", repoKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(o.ActionId, def.Id, StringComparison.OrdinalIgnoreCase));

        // An override replaces the definition's placements entirely, even when its list is empty.
        var effective = placementOverride is not null
            ? placementOverride.Placements
            : def.Placements;

        var hidden = placementOverride?.Hidden ?? false;
        // Global actions never need approval. A project action needs it when no approval stores
        // this repository, id and current hash, so any content change that alters the hash
        // requires approval again.
        var needsApproval = def.Scope == CodingActionScope.Project
            && !string.IsNullOrEmpty(repoKey)
            && !approvalsDoc.Approvals.Any(a =>
                string.Equals(a.RepositoryKey, repoKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ActionId, def.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.ContentSha256, sha, StringComparison.OrdinalIgnoreCase));

        return new CodingActionResolved(
            def,
            effective,
            placementOverride is not null,
            hidden,
            needsApproval,
            sha);
    }

    /// <summary>
    /// Keeps the keep highest revisions by number. A name whose suffix is not a number counts as
    /// revision 0 and is among the first removed. IOExceptions from listing or deleting are
    /// swallowed so that pruning never fails a save.
    /// </summary>
    private static void PruneOldRevisions(string revDir, int keep)
    {
        try
        {
            var files = Directory.GetFiles(revDir, "v*.json")
                .Select(f => (path: f, rev: long.TryParse(Path.GetFileNameWithoutExtension(f).AsSpan(1), out var r) ? r : 0L))
                .OrderByDescending(x => x.rev)
                .Skip(keep)
                .ToArray();
            foreach (var (path, _) in files)
            {
                try { File.Delete(path); } catch (IOException) { }
            }
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Used for documents that are only read: a missing or unparsable file yields a fresh, empty
    /// document.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(string path, CancellationToken ct) where T : class, new()
        => await ReadJsonNullableAsync<T>(path, ct).ConfigureAwait(false) ?? new T();

    /// <summary>
    /// Returns null for a missing file, for an IO, JSON or access failure, and for JSON whose
    /// content is null.
    /// </summary>
    private static async Task<T?> ReadJsonNullableAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return await ParseJsonFileAsync<T>(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<T?> ParseJsonFileAsync<T>(string path, CancellationToken ct) where T : class
    {
        // Sharing is widened to ReadWrite and Delete, so other handles may write, rename or delete
        // the file while this read is open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return await JsonSerializer.DeserializeAsync<T>(stream, CodingActionJson.Options, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Static, so every store instance in this process shares one semaphore per path. Keys compare
    /// ignoring case, and entries are created on first use and then kept. SemaphoreSlim coordinates
    /// callers within one process only.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileGates = new(StringComparer.OrdinalIgnoreCase);

    private static async Task MutateJsonAsync<T>(string path, Action<T> mutate, CancellationToken ct) where T : class, new()
    {
        var gate = FileGates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The read happens inside the gate, so concurrent mutations of the same file cannot
            // drop each other's changes. A missing file is written back holding only this
            // mutation, and a file that cannot be read or parsed throws without being written.
            var doc = File.Exists(path) ? await ParseJsonFileAsync<T>(path, ct).ConfigureAwait(false) ?? new T() : new T();

            // The mutation runs while the gate is held, so it must not call back into anything
            // that takes the same gate; SemaphoreSlim is not reentrant.
            mutate(doc);
            await WriteAtomicJsonAsync(path, doc, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task WriteAtomicJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, CodingActionJson.Options);
        await WriteAtomicTextAsync(path, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The temp file sits in the target's folder with a unique suffix, and File.Move with overwrite
    /// then replaces the target. Readers therefore see either the old content or the new, never a
    /// partial write. On any failure the temp file is removed and the exception is rethrown.
    /// </summary>
    private static async Task WriteAtomicTextAsync(string path, string text, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, text, ct).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Root object of action-placements.json. A fresh instance starts with an empty list, so a
    /// missing file behaves as no overrides.
    /// </summary>
    private sealed class PlacementsDocument
    {
        public List<CodingActionPlacementOverride> Overrides { get; set; } = new();
    }

    /// <summary>
    /// One approval: the normalized repository key, the lowercased action id, the lowercased
    /// content hash and the approval time.
    /// </summary>
    private sealed record ApprovalEntry(
        string RepositoryKey,
        string ActionId,
        string ContentSha256,
        DateTimeOffset ApprovedUtc);

    /// <summary>
    /// Root object of action-approvals.json, holding one entry per repository and action because
    /// ApproveProjectActionAsync replaces older entries.
    /// </summary>
    private sealed class ApprovalsDocument
    {
        public List<ApprovalEntry> Approvals { get; set; } = new();
    }
}
