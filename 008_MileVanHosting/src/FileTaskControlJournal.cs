/*
 * Keeps a per-conversation JSON journal of task control receipts, capped at 32 items, and guards
 * its writes with file-based task ownership. Read validates the stored history and treats a
 * missing file as revision 0 with no items. Save needs a binding for the task, rereads under a
 * write scope, rejects a changed baseline, and replaces the file through a temp file. Recover
 * settles Claimed and Uncertain receipts against the saved job and session catalog.
 * FileTaskOwnership claims a lease file per task, keeps each owner's profile and deleted flag in a
 * weak table, and holds the current binding in an AsyncLocal so nested writes in one async flow
 * reuse it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using SydeTor.Coding.TaskControl;

namespace MileVan.Hosting;

internal sealed class FileTaskControlJournal
{
    /// <summary>
    /// Revision is never below any item's receipt revision; Read rejects a file where it is.
    /// </summary>
    internal sealed record State(long Revision, IReadOnlyList<Item> Items);
    internal sealed record Item(TaskControlReceipt Receipt, string Fingerprint);
    /// <summary>
    /// Read rejects more than Limit items, and Save drops one settled item when an append would
    /// exceed it.
    /// </summary>
    internal const int Limit = 32;
    private readonly MileVanDataPaths _paths;
    private readonly string _id;
    private readonly FileTaskOwnership _owners;
    private readonly string _path;
    /// <summary>
    /// The id is validated before it becomes the file name, so it cannot steer the path outside the
    /// controls directory.
    /// </summary>
    public FileTaskControlJournal(MileVanDataPaths paths, string id) { _paths = paths; _id = id; _owners = new FileTaskOwnership(paths); _path = Path.Combine(_paths.SessionsDirectory, "controls", StorageIds.Validate(_id, "conversationId") + ".json"); }
    /// <summary>
    /// A missing file or directory is an empty history at revision 0, not an error.
    /// </summary>
    public State Read()
    {
        try
        {
            using var file = File.OpenRead(_path);
            var state = JsonSerializer.Deserialize<State>(file) ?? throw new InvalidDataException("Task control history needs inspection.");
            // Every broken rule throws the same InvalidDataException instead of returning a
            // partial history; for example an item at revision 5 in a state whose Revision is 4 is
            // rejected.
            if (state.Revision < 0 || state.Items == null || state.Items.Count > Limit || state.Items.Any(i => i?.Receipt == null || i.Receipt.Revision <= 0 || i.Receipt.Revision > state.Revision || i.Receipt.OperationId == Guid.Empty || string.IsNullOrEmpty(i.Fingerprint) || i.Receipt.State is not ("Claimed" or "Uncertain" or "Accepted" or "Rejected"))) throw new InvalidDataException("Task control history needs inspection.");
            return state;
        }
        catch (FileNotFoundException) { return new(0, Array.Empty<Item>()); }
        catch (DirectoryNotFoundException) { return new(0, Array.Empty<Item>()); }
    }
    public State Save(State baseline, Item item)
    {
        // IsBound looks only at the AsyncLocal binding, so callers must already be inside Bind or
        // Write for this id.
        if (!_owners.IsBound(_id)) throw new InvalidOperationException("Only the current task owner can save a control.");
        using var operation = _owners.Write(_id);
        var current = Read();
        // Optimistic check: the caller's baseline must match the file item by item, otherwise
        // another save happened in between.
        if (current.Revision != baseline.Revision || !current.Items.SequenceEqual(baseline.Items)) throw new TaskControlConflictException("Task control history changed. Refresh the task.");
        // A receipt with the same OperationId replaces its older entry, and sorting puts the
        // oldest revisions first.
        var items = current.Items.Where(i => i.Receipt.OperationId != item.Receipt.OperationId).Append(item).OrderBy(static i => i.Receipt.Revision).ToList();
        if (items.Count > Limit)
        {
            // At most one item is added, so dropping the earliest Accepted or Rejected item
            // restores the limit: 32 stored plus 1 new gives 33, then 32.
            var remove = items.FindIndex(static i => i.Receipt.State is "Accepted" or "Rejected");
            if (remove < 0) throw new TaskControlConflictException("Too many unsettled task commands.");
            items.RemoveAt(remove);
        }
        // Revision never goes down, even when a receipt with an older revision is saved.
        var next = new State(Math.Max(current.Revision, item.Receipt.Revision), items);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A fresh name per save, combined with CreateNew, keeps concurrent temp files apart; the
        // finally block deletes the temp file if the write or move failed.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(file, next); file.Flush(true); }
            SydeTor.Abstractions.Storage.TransientFileLock.Retry(() => File.Move(temp, _path, true), true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return next;
    }
    /// <summary>
    /// Needs a binding for this task, because each settlement goes through Save. Each Save uses the
    /// previous result as its baseline.
    /// </summary>
    public void Recover(FileConversationJobStore jobs)
    {
        var state = Read();
        // The filter is copied with ToArray because state is reassigned inside the loop.
        foreach (var entry in state.Items.Where(i => i.Receipt.State is "Claimed" or "Uncertain").ToArray())
        {
            var receipt = entry.Receipt;
            // A Claimed edit request never reached admission, so it is rejected rather than
            // checked.
            if (receipt.Operation == "editorEdit.request" && receipt.State == "Claimed")
            {
                state = Save(state, entry with { Receipt = receipt with { State = "Rejected", Detail = "The edit was interrupted before admission." } });
                continue;
            }
            var job = jobs.Load(_id);
            // The run counts only if RunId is a non-empty 32-digit "N" Guid matching the job's
            // RouteSwitchTurnId and the job has a request.
            var runValid = Guid.TryParseExact(receipt.RunId, "N", out var run) && run != Guid.Empty && job?.RouteSwitchTurnId == receipt.RunId && job?.Request != null;
            // Each operation is confirmed by its own saved evidence, and unknown operations stay
            // unconfirmed.
            var committed = receipt.Operation is "send" or "plan.approve" ? runValid
                : receipt.Operation == "stop" ? runValid && job!.State == "Stopped"
                : receipt.Operation == "plan.set" ? job?.LastPlanCommand == receipt.OperationId
                : receipt.Operation is "budget.set" or "budget.account" ? new WorkspaceSessionCatalog(_paths).IsBudgetOperationAsync(_id, receipt.OperationId).GetAwaiter().GetResult()
                : receipt.Operation == "route.setStarting" ? new WorkspaceSessionCatalog(_paths).ObserveAsync(_id).GetAwaiter().GetResult()?.LastStartingCommand == receipt.OperationId
                : false;
            // A route switch counts if the job recorded a switch with this request id and turn id
            // in one of the listed statuses.
            var app = receipt.Operation == "route.switchActive" ? job?.RouteSwitches.FirstOrDefault(s => s.RequestId == receipt.OperationId.ToString("N") && s.TurnId == receipt.RunId) : null;
            committed |= app?.Status is SydeTor.Agent.Runtime.RouteSwitchStatus.Requested or SydeTor.Agent.Runtime.RouteSwitchStatus.Prepared or SydeTor.Agent.Runtime.RouteSwitchStatus.Applied or SydeTor.Agent.Runtime.RouteSwitchStatus.Stopped;
            // An unconfirmed Claimed receipt becomes Uncertain, while an unconfirmed Uncertain one
            // is left as is, without another write.
            if (committed || receipt.State != "Uncertain") state = Save(state, entry with { Receipt = receipt with { State = committed ? "Accepted" : "Uncertain", Detail = committed ? "Confirmed by the saved run." : "Inspect the previous command and its work before sending more." } });
        }
        // Any receipt still Uncertain after the pass blocks further work.
        if (state.Items.Any(i => i.Receipt.State == "Uncertain")) throw new TaskRecoveryRequiredException("A previous task command has an uncertain outcome. Inspect its saved work.");
    }
    public void Delete()
    {
        // cleanup lets the write scope open even when the task is marked deleted.
        using var operation = _owners.Write(_id, cleanup: true);
        if (File.Exists(_path)) File.Delete(_path);
    }
}

public sealed class TaskOwnedElsewhereException : InvalidOperationException { public TaskOwnedElsewhereException(string taskId) : base("Another host owns this task. You can view its saved work here.") => TaskId = taskId; public string TaskId { get; } }
public sealed class FileTaskOwnership
{
    /// <summary>
    /// Per async flow: a child flow sees its parent's binding, but its own changes do not flow back
    /// to the parent.
    /// </summary>
    private static readonly AsyncLocal<Binding?> Current = new();
    /// <summary>
    /// Entries disappear with their owner, and an Authority can be shared by several owners, so one
    /// Deleted flag covers them all.
    /// </summary>
    private static readonly ConditionalWeakTable<SydeTor.Coding.CodingTaskOwner, Authority> Profiles = new();
    private sealed class Authority { public Authority(string profile, bool deleted) { Profile = profile; Deleted = deleted; } public string Profile { get; } public volatile bool Deleted; }
    private sealed record Binding(string Profile, SydeTor.Coding.CodingTaskOwner Owner);
    /// <summary>
    /// Interlocked.Exchange makes the close action run at most once, even if Dispose is called
    /// twice.
    /// </summary>
    private sealed class Scope : IDisposable { private Action? _close; public Scope(Action onClose) => _close = onClose; public void Dispose() => Interlocked.Exchange(ref _close, null)?.Invoke(); }
    private readonly MileVanDataPaths _paths;
    private readonly string _profile;
    /// <summary>
    /// The profile is the resolved physical root path, so owners from different MileVanDataPaths
    /// instances over the same root compare equal.
    /// </summary>
    public FileTaskOwnership(MileVanDataPaths paths) { _paths = paths; _profile = SydeTor.Abstractions.Processes.PhysicalPathIdentity.Resolve(_paths.RootDirectory); }
    public SydeTor.Coding.CodingTaskOwner Acquire(string taskId) => Claim(taskId, execution: true);
    internal bool HasSavedExecution(string taskId)
    {
        StorageIds.Validate(taskId, "conversationId");
        var root = _paths.SessionsDirectory;
        // True if any of seven per-task files exists under the sessions, transcripts or pending
        // tool call directories.
        return File.Exists(Path.Combine(root, "jobs", taskId + ".json")) || File.Exists(Path.Combine(root, "controls", taskId + ".json")) || File.Exists(Path.Combine(root, "presentation", taskId + ".jsonl")) || File.Exists(Path.Combine(_paths.TranscriptsDirectory, taskId + ".jsonl")) || File.Exists(Path.Combine(_paths.PendingToolCallsDirectory, taskId + ".jsonl")) || File.Exists(Path.Combine(root, taskId + ".json")) || File.Exists(Path.Combine(root, taskId + ".turns.jsonl"));
    }
    /// <summary>
    /// The lease file owners/&lt;taskId&gt;.lock under the profile; if TryOpen returns null,
    /// another holder has it.
    /// </summary>
    private SydeTor.Coding.CodingTaskOwner Claim(string taskId, bool execution, bool cleanup = false)
    {
        StorageIds.Validate(taskId, "conversationId");
        var sessions = Path.Combine(_profile, "sessions");
        // The sessions directory is not recreated here, so a removed profile fails instead of
        // coming back empty.
        if (!Directory.Exists(sessions)) throw new DirectoryNotFoundException("The task profile was removed.");
        var owners = Directory.CreateDirectory(Path.Combine(sessions, "owners"));
        var owner = SydeTor.Abstractions.Scheduling.ExclusiveFileLease.TryOpen(Path.Combine(owners.FullName, taskId + ".lock")) ?? throw new TaskOwnedElsewhereException(taskId);
        // Any failure after the lease opens disposes it before rethrowing.
        try
        {
            var deleted = WorkspaceSessionCatalog.IsDeleted(_paths, taskId);
            if (deleted && !cleanup) throw new InvalidOperationException("This task was deleted. Start a new task.");
            // A non-empty lease means an execution owner wrote its generation, so a plain write
            // claim refuses it.
            if (!execution && owner.Length != 0) throw new InvalidOperationException("The task changed execution owners. Reopen it before saving.");
            var result = new SydeTor.Coding.CodingTaskOwner(taskId, owner);
            if (execution)
            {
                // Stores the 16-byte Generation Guid, trims the file to exactly 16 bytes and
                // flushes it to disk.
                owner.Write(result.Generation.ToByteArray());
                owner.SetLength(16);
                owner.Flush(true);
            }
            Profiles.Add(result, new Authority(_profile, deleted));
            return result;
        }
        catch { owner.Dispose(); throw; }
    }
    internal IDisposable Write(string taskId, bool explicitOperation = false, bool cleanup = false)
    {
        var binding = Current.Value;
        // Reuses the flow's binding for the same task and profile, but honours a deletion mark set
        // since binding.
        if (binding?.Owner.TaskId == taskId && SameProfile(binding.Profile))
        {
            if (Profiles.GetValue(binding.Owner, static _ => throw new InvalidOperationException()).Deleted && !cleanup) throw new InvalidOperationException("This task was deleted. Start a new task.");
            return binding.Owner.BeginWrite();
        }
        // Otherwise a temporary lease is claimed; on close it is unbound first, then released.
        var temporary = Claim(taskId, explicitOperation, cleanup);
        var scope = Bind(temporary);
        return new Scope(() => { scope.Dispose(); temporary.Dispose(); });
    }
    public IDisposable Bind(SydeTor.Coding.CodingTaskOwner owner)
    {
        if (!Profiles.TryGetValue(owner, out var authority) || !SameProfile(authority.Profile)) throw new InvalidOperationException("The task owner belongs to another profile.");
        var previous = Current.Value;
        var write = owner.BeginWrite();
        Current.Value = new(_profile, owner);
        // Restores the previous binding, so Bind scopes can nest.
        return new Scope(() => { Current.Value = previous; write.Dispose(); });
    }
    private bool SameProfile(string other) => string.Equals(_profile, other, StringComparison.Ordinal);
    internal bool IsBound(string id) => Current.Value is { } binding && binding.Owner.TaskId == id && SameProfile(binding.Profile);
    /// <summary>
    /// Sets the shared flag, so later non-cleanup Write calls through this binding throw.
    /// </summary>
    internal void MarkDeleting(string id) { if (IsBound(id) && Profiles.TryGetValue(Current.Value!.Owner, out var authority)) authority.Deleted = true; }
    internal IDisposable BeginMaintenance(SydeTor.Coding.CodingTaskOwner owner)
    {
        // A second owner over the same task's write handle, sharing the original's Authority and
        // so its deleted flag.
        var maintenance = new SydeTor.Coding.CodingTaskOwner(owner.TaskId, owner.BeginWrite());
        Profiles.Add(maintenance, Profiles.GetValue(owner, static _ => throw new InvalidOperationException()));
        var bound = Bind(maintenance);
        return new Scope(() => { bound.Dispose(); maintenance.Dispose(); });
    }
    public SydeTor.Coding.CodingTaskOwner Open(string taskId, IServiceProvider services)
    {
        // Takes execution ownership first, then drops cached session and conversation state for
        // the task; on failure the ownership is released.
        var task = Acquire(taskId);
        try
        {
            var store = (FileAgentSessionStore?)services.GetService(typeof(FileAgentSessionStore));
            store?.Invalidate(taskId);
            // Skips the instance that was already invalidated above.
            if (services.GetService(typeof(SydeTor.Agent.ToolUseEngine.IAgentSessionStore)) is FileAgentSessionStore s && (object)s != store) s.Invalidate(taskId);
            (services.GetService(typeof(SydeTor.Agent.Runtime.IConversationStore)) as FileConversationStore)?.Invalidate(taskId);
            return task;
        }
        catch { task.Dispose(); throw; }
    }
}
