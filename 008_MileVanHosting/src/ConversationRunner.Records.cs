using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Files;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using SydeTor.Coding.TaskControl;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable {
    /// <summary>
    /// Record equality compares Root, Identity and Worktree together, so one checkout matches
    /// another only when all three members are equal.
    /// </summary>
    sealed record ContextCheckout(
        string Root,
        string Identity,
        TaskWorktreeBinding Worktree);

    /// <summary>The draft's saved context target plus edits made by =context exclude/include.
    /// Marks and overrides survive a root switch because both name repository-relative paths.
    /// Reviewed moves only with its source root: after an exclude rejection or failed root save
    /// the draft continues at the original target, so preserving it is the correct result.</summary>
    sealed record ContextSelection(
        ContextCheckout Checkout,
        IReadOnlySet<string> Excluded,
        IReadOnlySet<string> Reviewed);

    /// <summary>The root-typing path changes the saved target only after the exact selected
    /// checkout has been replaced. The old paths are retained until that commit so a stale
    /// or mismatched message can cancel retention before the root has moved.</summary>
    sealed record DraftReceipt(
        ContextDraftView View,
        string TextHash,
        ContextCheckout Checkout,
        long Turn,
        long Stop);

    /// <summary>The hook path reads the target without committing it. `/editor open` controls
    /// only an object-specific editor for that target; waiting to send a message is not a
    /// visibility change.</summary>
    internal sealed record EditorHookSession(
        bool Opened,
        string PendingContext);

    /// <summary>
    /// A submitted turn. Backpressure limits memory only, not whether a valid submission ran.
    /// Text contains the already-assembled model prompt; OriginalTask is the operator goal used
    /// at the WorkerExecutor, orchestration, and continuation-artifact boundary. Submission
    /// Attachments keep that goal authoritative while ingesting operator-chosen content before
    /// any assistant bootstrap/policy/provider context is marked read.
    /// AllowHandOff is an explicit per-turn model-selection override: true/false restores
    /// orchestration or forces direct execution, while null preserves the runtime dial.
    /// </summary>
    public sealed record QueuedTurn(
        string Text,
        string Lane,
        bool RequireApproval,
        bool? AllowHandOff) {
        /// <summary>
        /// Each new turn gets a fresh 32-digit hex id with no hyphens. A copy made with a `with`
        /// expression keeps the same Id unless the copy sets it again.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public string? ModelOverride { get; init; }
        public bool IsSteering { get; init; }
        public bool LocalInferenceOnly { get; init; }
        public string? OriginalTask { get; init; }
        public CodingContinuationContext? Continuation { get; init; }
        public Guid? GoalId { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a turn built without attachments carries an empty list
        /// rather than null.
        /// </summary>
        public IReadOnlyList<CodingAttachment> Attachments { get; init; } = Array.Empty<CodingAttachment>();

        /// <summary>Durable operator permission payload for the submitted turn.</summary>
        public string? PermissionMode { get; init; }

        /// <summary>Converts the persisted decision to the type consumed by runtime setup.
        /// A mode that cannot be parsed falls back to the approval bit.</summary>
        [JsonIgnore]
        public CodingPermissionMode Mode => CodingPermissionPolicy.TryParse(PermissionMode, out var m)
            ? m : RequireApproval ? CodingPermissionMode.Strict : CodingPermissionMode.Allow;
    }

    /// <summary>Process-lifetime IDE boundary adapter. The constructed object is the SDK capability;
    /// every top-level turn carries its own workspace authority through QueuedTurn.</summary>
    internal sealed partial class OwnedTaskControl : ILocalTaskControl, ILocalInlineCompletion, ILocalTaskDebugger {
        TaskDebuggerSession? _debugger;
        TaskEditorEditResult? _editResult;
        TaskEditorContextRef? _editSelection;
        bool _listeningForStage;
        bool _editLocalOnly;
        private ConversationRunner _runner;
        private TaskControlBinding _binding;
        private IdeCompanionTasks _tasks;
        private WorkspaceSessionCatalog _sessions;
        private string? _recoveryHold;
        private TaskObservation? _heldObservation;
        private string? _heldLastRun;
        private string _ownerKind;
        /// <summary>
        /// Only the journal, the preferences store and the pending map are readonly. The runner,
        /// binding, tasks, sessions, recovery hold, held observation, held last run and owner kind
        /// fields above can be reassigned after construction.
        /// </summary>
        private readonly FileTaskControlJournal _journal;
        private readonly AppPreferencesStore _preferences;
        private readonly Dictionary<Guid, Task<TaskControlReceipt>> _pending = new();
        private bool _closed;
        private Task? _openingHooks;
    }
}
