/*
 * Holds one saved workspace session or task as an immutable record that System.Text.Json writes
 * and reads. The positional members and the init-only properties form the saved shape. Each
 * property only wraps a readonly field, so a changed copy comes from a with-expression. Members
 * marked JsonIgnore are worked out from saved ones or, like EventLogPath, set by the reader. They
 * stay out of the file and out of DescriptorVersion, whose SHA-256 hex changes whenever a saved
 * member does.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

/// <summary>
/// CreatedUtc also yields TaskEpoch as its Ticks: a record created one second later has an epoch
/// 10,000,000 higher. Record equality compares every field, and the ModelChoices dictionary is
/// compared by reference.
/// </summary>
public sealed record WorkspaceSessionInfo(string Id, string Title, string RepositoryRoot, DateTime CreatedUtc, DateTime LastActivityUtc, string? LaneName = null)
{
    /// <summary>
    /// Starts empty, so readers can enumerate it without a null check when init never runs. An init
    /// replaces the whole dictionary rather than adding to it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _modelChoices = new Dictionary<string, string>();

    private readonly bool _temporary;

    private readonly long _assistanceRevision;

    private readonly bool _localInferenceOnly;

    private readonly bool _inheritedLocalInferenceOnly;

    private readonly long _startingPreferenceRevision;

    private readonly Guid? _lastStartingCommand;

    private readonly long _destinationRevision;

    private readonly bool _hasModelBudgetAccount;

    private readonly decimal? _initialForkBudgetUsd;

    /// <summary>
    /// Same default pattern: each record gets its own fresh TurnAssistanceOptions unless init
    /// supplies one.
    /// </summary>
    private readonly TurnAssistanceOptions _assistance = new TurnAssistanceOptions();

    private readonly SessionModelSelection? _selection;

    private readonly string? _parentSessionId;

    private readonly string? _forkedFromSessionId;

    private readonly string? _workingRoot;

    private readonly TaskWorktreeBinding? _taskWorktree;

    private readonly string? _creationFingerprint;

    private readonly TaskCreationSelection? _creationSelection;

    private readonly string? _permissionMode;

    public IReadOnlyDictionary<string, string> ModelChoices
    {
        get
        {
            return _modelChoices;
        }
        init
        {
            _modelChoices = value;
        }
    }

    public bool Temporary
    {
        get
        {
            return _temporary;
        }
        init
        {
            _temporary = value;
        }
    }

    /// <summary>
    /// The long counters in this record start at 0. Nothing in this type changes them, so a new
    /// value arrives only through init, for example in a with-copy.
    /// </summary>
    public long AssistanceRevision
    {
        get
        {
            return _assistanceRevision;
        }
        init
        {
            _assistanceRevision = value;
        }
    }

    public bool LocalInferenceOnly
    {
        get
        {
            return _localInferenceOnly;
        }
        init
        {
            _localInferenceOnly = value;
        }
    }

    public bool InheritedLocalInferenceOnly
    {
        get
        {
            return _inheritedLocalInferenceOnly;
        }
        init
        {
            _inheritedLocalInferenceOnly = value;
        }
    }

    public long StartingPreferenceRevision
    {
        get
        {
            return _startingPreferenceRevision;
        }
        init
        {
            _startingPreferenceRevision = value;
        }
    }

    public Guid? LastStartingCommand
    {
        get
        {
            return _lastStartingCommand;
        }
        init
        {
            _lastStartingCommand = value;
        }
    }

    public long DestinationRevision
    {
        get
        {
            return _destinationRevision;
        }
        init
        {
            _destinationRevision = value;
        }
    }

    /// <summary>
    /// Drives TaskBudget: true yields a TaskBudget built from Id, and false yields null. This flag
    /// is saved, while TaskBudget itself is not.
    /// </summary>
    public bool HasModelBudgetAccount
    {
        get
        {
            return _hasModelBudgetAccount;
        }
        init
        {
            _hasModelBudgetAccount = value;
        }
    }

    /// <summary>
    /// Nullable, so a saved record can tell no amount (null) apart from an amount of zero.
    /// </summary>
    public decimal? InitialForkBudgetUsd
    {
        get
        {
            return _initialForkBudgetUsd;
        }
        init
        {
            _initialForkBudgetUsd = value;
        }
    }

    public TurnAssistanceOptions Assistance
    {
        get
        {
            return _assistance;
        }
        init
        {
            _assistance = value;
        }
    }

    public SessionModelSelection? Selection
    {
        get
        {
            return _selection;
        }
        init
        {
            _selection = value;
        }
    }

    public string? ParentSessionId
    {
        get
        {
            return _parentSessionId;
        }
        init
        {
            _parentSessionId = value;
        }
    }

    public string? ForkedFromSessionId
    {
        get
        {
            return _forkedFromSessionId;
        }
        init
        {
            _forkedFromSessionId = value;
        }
    }

    /// <summary>
    /// This is the second choice for HostWorkspaceRoot, used when TaskWorktree is null or gives a
    /// null WorkingRoot. For example, TaskWorktree null and WorkingRoot "/src/app" give "/src/app".
    /// With both null, it falls back to RepositoryRoot.
    /// </summary>
    public string? WorkingRoot
    {
        get
        {
            return _workingRoot;
        }
        init
        {
            _workingRoot = value;
        }
    }

    /// <summary>The folder the session's work runs in: its task checkout, else its working folder, else its repository.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string HostWorkspaceRoot => TaskWorktree?.Worktree.WorkingRoot ?? WorkingRoot ?? RepositoryRoot;

    /// <summary>
    /// Checked first by HostWorkspaceRoot, so a bound task checkout takes precedence over
    /// WorkingRoot and RepositoryRoot.
    /// </summary>
    public TaskWorktreeBinding? TaskWorktree
    {
        get
        {
            return _taskWorktree;
        }
        init
        {
            _taskWorktree = value;
        }
    }

    public string? CreationFingerprint
    {
        get
        {
            return _creationFingerprint;
        }
        init
        {
            _creationFingerprint = value;
        }
    }

    public TaskCreationSelection? CreationSelection
    {
        get
        {
            return _creationSelection;
        }
        init
        {
            _creationSelection = value;
        }
    }

    /// <summary>
    /// Stored as a plain string; this type checks it against no set of allowed values.
    /// </summary>
    public string? PermissionMode
    {
        get
        {
            return _permissionMode;
        }
        init
        {
            _permissionMode = value;
        }
    }

    /// <summary>The task's epoch: when this record of the task was made, so a task made again under its id starts another.</summary>
    [JsonIgnore] public long TaskEpoch => CreatedUtc.Ticks;

    /// <summary>The provider budget of the task's runs: its own ledger, when it has one; null otherwise.</summary>
    [JsonIgnore] public TaskBudget? TaskBudget => HasModelBudgetAccount ? new(Id) : null;

    /// <summary>The task's event log (review threads and other task events); set by the catalog that read the record.</summary>
    [JsonIgnore] public string? EventLogPath { get; init; }

    /// <summary>A hash of the record as saved; it changes whenever a saved member does.</summary>
    [JsonIgnore] public string DescriptorVersion => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this)));
}
