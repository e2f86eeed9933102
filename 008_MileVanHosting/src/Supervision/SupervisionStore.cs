/*
 * Keeps supervision state in state.json under the profile's "supervision" directory, with lock
 * files that serialize access. UpdateAsync is the central path: it prepares the directory and
 * refuses symbolic links. It then takes an exclusive state.lock, reads and validates the state and
 * applies the caller's edit. The result is written to a temp file and moved over state.json.
 * ReadAsync is UpdateAsync with an edit that changes nothing. RegistrationAsync wraps work in an
 * exclusive registration lock, and ControlAsync nests UpdateAsync inside it. Once a store instance
 * has seen a state file, it refuses to recreate one that was removed.
 */
using System.Text.Json;
using MileVan.Hosting.Goals;
using SydeTor.Abstractions.Storage;
using SydeTor.Coding.Supervision;

namespace MileVan.Hosting.Supervision;

public sealed class SupervisionStore : ISupervisionStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Becomes true after the state file is found or written. From then on this instance acts as if
    /// constructed with existingOnly.
    /// </summary>
    private volatile bool _stateSeen;

    public string DirectoryPath { get; }
    private string StatePath => Path.Combine(DirectoryPath, "state.json");
    /// <summary>
    /// The parent of DirectoryPath, which is the full profile root path; it is stamped into every
    /// saved state.
    /// </summary>
    private string ProfileRoot => Path.GetDirectoryName(DirectoryPath)!;

    private readonly MileVanDataPaths _paths;
    private readonly bool _existingOnly;
    private readonly Action? _beforeDirectoryAccess;

    public SupervisionStore(MileVanDataPaths paths) : this(paths, false, null) { }
    public SupervisionStore(MileVanDataPaths paths, bool existingOnly) : this(paths, existingOnly, null) { }
    /// <summary>
    /// The optional hook runs after the profile root check and before the supervision directory is
    /// checked or created.
    /// </summary>
    internal SupervisionStore(MileVanDataPaths paths, bool existingOnly, Action? beforeDirectoryAccess)
    {
        _paths = paths;
        _existingOnly = existingOnly;
        _beforeDirectoryAccess = beforeDirectoryAccess;
        DirectoryPath = Path.Combine(Path.GetFullPath(paths.RootDirectory), "supervision");
    }
    /// <summary>
    /// The profile root must exist. In existing-only mode, or after state was seen, the directory
    /// and state.json must also exist. Otherwise the directory is created if missing.
    /// </summary>
    private void PrepareDirectory()
    {
        if (!Directory.Exists(ProfileRoot)) throw new DirectoryNotFoundException("The supervised profile was removed.");
        _beforeDirectoryAccess?.Invoke();
        if (_existingOnly || _stateSeen)
        {
            if (!Directory.Exists(DirectoryPath)) throw new DirectoryNotFoundException("Supervision was removed.");
            if (!File.Exists(StatePath)) throw new InvalidDataException("Existing supervision authority was removed.");
        }
        else Directory.CreateDirectory(DirectoryPath);
    }

    /// <summary>
    /// Accepts only the roles host, watchdog and registration. It returns an exclusive handle on
    /// role.lock, or null when another handle already holds it. Ownership lasts until the caller
    /// disposes the stream.
    /// </summary>
    public FileStream? TryOwn(string role)
    {
        if (role is not ("host" or "watchdog" or "registration")) throw new ArgumentException("Unknown supervisor role.");
        PrepareDirectory();
        if (new DirectoryInfo(DirectoryPath).LinkTarget is not null || new FileInfo(Path.Combine(DirectoryPath, role + ".lock")).LinkTarget is not null) throw new IOException("Supervision ownership files must not be symbolic links.");
        try { return new FileStream(Path.Combine(DirectoryPath, role + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { return null; }
    }

    /// <summary>
    /// Goes through the full locked path, so it can create the directory and set _stateSeen, but it
    /// never writes because the edit returns null.
    /// </summary>
    public Task<SupervisionState> ReadAsync(CancellationToken ct = default) => UpdateAsync(s => null, ct);
    public async Task<SupervisionState> UpdateAsync(Func<SupervisionState, SupervisionState?> edit, CancellationToken ct = default)
    {
        PrepareDirectory();
        if (new DirectoryInfo(DirectoryPath).LinkTarget is not null
            || new FileInfo(StatePath).LinkTarget is not null
            || new FileInfo(Path.Combine(DirectoryPath, "state.lock")).LinkTarget is not null)
            throw new IOException("Supervision files must not be symbolic links.");
        // On Unix the directory is reset to owner-only read, write and execute on every update.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(DirectoryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        FileStream? gate = null;
        // The lock is retried every 25 ms until the caller cancels or 10 seconds pass; either way
        // an OperationCanceledException ends the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        while (gate is null)
        {
            deadline.Token.ThrowIfCancellationRequested();
            try { gate = new FileStream(Path.Combine(DirectoryPath, "state.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(25, deadline.Token).ConfigureAwait(false); }
        }
        using var ownedGate = gate;
        // A writer that has already seen state, or was told to expect it, must not silently start
        // over from a blank state.
        if (_existingOnly || _stateSeen)
        {
            if (!File.Exists(StatePath)) throw new InvalidDataException("Supervision state was removed; stale writers cannot recreate it.");
        }
        if (File.Exists(StatePath)) _stateSeen = true;
        if (File.Exists(StatePath) && new FileInfo(StatePath).Length > 1048576)
            throw new InvalidDataException("Supervision state exceeds its bound.");
        // A missing file yields a default SupervisionState, while a file holding JSON null throws.
        var current = File.Exists(StatePath)
            ? JsonSerializer.Deserialize<SupervisionState>(await File.ReadAllTextAsync(StatePath, deadline.Token).ConfigureAwait(false), Json)
              ?? throw new InvalidDataException("The supervision state is empty.")
            : new SupervisionState();
        // Comparison is case-insensitive on Windows and ordinal elsewhere, so a state file copied
        // from another profile is rejected.
        if (current.ProfileRoot is not null && !string.Equals(current.ProfileRoot, ProfileRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Copied supervision state cannot control another profile.");
        // If the edit returns null, nothing is written and the current revision is returned
        // unchanged.
        var changed = edit(current);
        if (changed is null) return current;
        // Revision and ProfileRoot are always set here, overriding anything the edit put in them.
        // The checked addition throws rather than wrapping at long.MaxValue.
        changed = changed with { Revision = checked(current.Revision + 1), ProfileRoot = ProfileRoot };
        // The unique temp file sits beside state.json and is made owner read/write on Unix before
        // it replaces the state file.
        var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(changed, Json), deadline.Token).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            await Task.Run(() => TransientFileLock.Retry(() =>
            {
                deadline.Token.ThrowIfCancellationRequested();
                // Repeats the removal check right before each move attempt, so a removal during
                // the write is not undone.
                if (_existingOnly || _stateSeen) { if (!File.Exists(StatePath)) throw new InvalidDataException("Supervision state was removed; stale writers cannot recreate it."); }
                File.Move(temp, StatePath, true);
            }, OperatingSystem.IsWindows(), () => !deadline.IsCancellationRequested && File.Exists(temp)),
                deadline.Token).ConfigureAwait(false);
            _stateSeen = true;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return changed;
    }

    /// <summary>
    /// A goal that is not bound to supervision is always allowed. A bound goal needs Managed mode,
    /// a Running exit and no unreleased external owner. The stored goal must then exist and still
    /// match the binding's conversation and intent digest.
    /// </summary>
    public async Task<bool> AllowsRepairAsync(Guid goalId, CancellationToken ct = default)
    {
        var state = await ReadAsync(ct).ConfigureAwait(false);
        if (state.Goals.FirstOrDefault(g => g.Id == goalId) is not { } binding) return true;
        if (state.Mode != SupervisionMode.Managed || state.Exit != SupervisorExit.Running || (state.ExternalOwner is not null && !state.ExternalOwnerReleased)) return false;
        var goal = await new FileCodingGoalStore(_paths).GetAsync(goalId, ct).ConfigureAwait(false);
        return goal is not null && binding.ConversationId == goal.ConversationId && binding.WorkIntentDigest == SupervisionPolicy.Intent(goal);
    }
    /// <summary>
    /// Waits in 25 ms steps with no deadline other than the token, then runs the action while
    /// holding the registration lock.
    /// </summary>
    public async Task<T> RegistrationAsync<T>(Func<Task<T>> action, CancellationToken ct = default)
    {
        FileStream? lockFile = null;
        while ((lockFile = TryOwn("registration")) is null) await Task.Delay(25, ct).ConfigureAwait(false);
        using (lockFile) return await action().ConfigureAwait(false);
    }

    /// <summary>
    /// The generation must match. A controller or handoff digest may only be restated, never
    /// changed. Managed mode needs any external owner to have released. At most 64 goals are
    /// allowed, and null arguments keep the current values. Restart counters are cleared, and
    /// Managed also resets Exit to Running.
    /// </summary>
    public Task<SupervisionState> ControlAsync(
        long generation, SupervisionMode mode, IReadOnlyList<SupervisedGoal>? goals = null,
        string? handoffDigest = null, string? externalOwner = null, CancellationToken ct = default)
        => RegistrationAsync(() => UpdateAsync(state =>
        {
            if (state.Generation != generation) throw new InvalidOperationException("Supervision changed. Reload before changing it.");
            if (externalOwner is not null && externalOwner != state.ExternalOwner)
                throw new InvalidOperationException("A controller change requires an explicit structured handoff and release.");
            if (handoffDigest is not null && handoffDigest != state.HandoffDigest)
                throw new InvalidOperationException("A controller change requires an explicit structured handoff and release.");
            if (mode == SupervisionMode.Managed && state.ExternalOwner is not null && !state.ExternalOwnerReleased)
                throw new InvalidOperationException("The previous controller has not released supervision.");
            if (goals?.Count > 64) throw new InvalidOperationException("Supervision is bounded to 64 adopted goals.");
            return SupervisionPolicy.Event(state with
            {
                Generation = checked(state.Generation + 1), Mode = mode, Goals = goals ?? state.Goals,
                HandoffDigest = handoffDigest ?? state.HandoffDigest, ExternalOwner = externalOwner ?? state.ExternalOwner,
                Exit = mode == SupervisionMode.Managed ? SupervisorExit.Running : state.Exit,
                RestartToken = null, StartupToken = null, RecoveryHeld = false,
                Restarts = 0, NextRestartAt = null
            }, mode == SupervisionMode.Managed ? "Built-in supervision owns the adopted goals."
                : mode == SupervisionMode.Observability ? "Supervision is observing; no automatic continuation or restart."
                : "Supervision is off; no automatic continuation or restart.", DateTimeOffset.UtcNow);
        }, ct), ct);
}
