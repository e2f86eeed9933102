using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MileVan.Hosting.Settings;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Review;

namespace MileVan.Hosting;

/// <summary>User preferences persisted between sessions (UI state is served separately to JS).</summary>
public sealed class AppPreferences
{
    // Matches DesktopController's constructor default (Never). Hand-writing settings.json without PermissionMode must not
    // grant a first run shell access before the user has ever seen a permission choice.
    public string? PermissionMode { get; set; }
    public long ControlRevision { get; set; }

    /// <summary>
    /// The revision moves only when the effective Mode or HandOffOnRefusal differs from the
    /// snapshot; any other edit keeps it. For example, revision 4 becomes 5 when the mode goes from
    /// Ask to Never, and stays 4 when only the theme changes. Reaching long.MaxValue throws rather
    /// than wrapping.
    /// </summary>
    internal void AdvanceControlRevision(AppPreferences previous)
        => ControlRevision = Mode == previous.Mode && HandOffOnRefusal == previous.HandOffOnRefusal
            ? previous.ControlRevision
            : checked(previous.ControlRevision + 1);

    /// <summary>Legacy boolean, retained only so old settings without PermissionMode keep their prior meaning. The enum is canonical.</summary>
    public bool RequireApproval { get; set; }

    /// <summary>
    /// PermissionMode wins whenever it parses. Otherwise the legacy flag decides: true reads as
    /// Ask, and false or absent reads as Never. This value is not serialized; it is always derived.
    /// </summary>
    [JsonIgnore]
    public CodingPermissionMode Mode => CodingPermissionPolicy.TryParse(PermissionMode, out var mode)
        ? mode
        : RequireApproval ? CodingPermissionMode.Ask : CodingPermissionMode.Never;

    /// <summary>
    /// Both fields are written so that a reader falling back to RequireApproval sees the same
    /// meaning. Every mode except Never counts as requiring approval.
    /// </summary>
    public void SetMode(CodingPermissionMode mode)
    {
        PermissionMode = CodingPermissionPolicy.Name(mode);
        RequireApproval = mode != CodingPermissionMode.Never;
    }
    public string DefaultLane { get; set; }
    public string? DefaultModel { get; set; }
    public string Theme { get; set; } = "system";
    public bool ShowReasoning { get; set; }
    public bool GitHubStarInvitationEligible { get; set; }
    public bool GitHubStarInvitationDismissed { get; set; }
    public bool SidebarAllRepositories { get; set; }
    public string? LastRepositoryRoot { get; set; }
    public string? LastSessionId { get; set; }

    /// <summary>Editor id (e.g. "code") or "custom", resolved by <see cref="DesktopEditors"/>.</summary>
    public string EditorCommand { get; set; }

    /// <summary>A pending (not yet responded to) controller approval hands off to the next ready lane when its provider refuses expansion (system-nudge storm). On by default; disable to answer approvals manually forever.</summary>
    public bool HandOffOnRefusal { get; set; } = true;
    public bool SelfImprovementPaused { get; set; }
    public bool CompactGoalReceipts { get; set; }
    public List<ModelFavorite> FavoriteModels { get; set; } = [];

    /// <summary>Conversation sidebar branches collapsed by the user, by session id.</summary>
    public List<string> CollapsedSessionIds { get; set; } = [];

    /// <summary>Webview zoom factor shared by each native window; renderers apply it instantly and the last processes' saved value wins at startup.</summary>
    public double Zoom { get; set; } = 1;

    /// <summary>Learned coding preferences are available to new sessions unless this is disabled.</summary>
    public bool PersonalMemoryEnabled { get; set; } = true;

    /// <summary>Relevance-scored repository context is used by new non-skip-review sessions; disable to inspect only the bounded legacy context.</summary>
    public bool ContextEngineEnabled { get; set; } = true;

    /// <summary>Most-recently-used candidate models persisted for the comparison menu across restarts.</summary>
    public List<ModelPanelPick> RecentCompareModels { get; set; } = [];

    /// <summary>Most-recent model multi-select, persisted for pre-fill across restarts.</summary>
    public List<ModelPanelPick> LastCompareModels { get; set; } = [];

    /// <summary>Optional dedicated model that adjudicates at a round's end after synthesis (a judge who has not seen the
    /// candidates). When unset the solver itself adjudicates, as today.</summary>
    public ModelPanelPick? CompareJudge { get; set; }
}

/// <summary>Synchronously persists and immediately applies every desktop-settings write, including host self-correction.
/// Writers can ask for a <see cref="Changed"/> announcement after their own write; replacing a corrupt or
/// structurally unexpected user file requires an explicit overwrite decision.</summary>
public sealed class AppPreferencesStore
{
    private readonly string _path;
    private readonly Action<string, string, string>? _replaceExisting;

    public AppPreferencesStore(MileVanDataPaths paths) : this(paths, null) { }

    internal AppPreferencesStore(MileVanDataPaths paths, Action<string, string, string>? replaceExisting)
    {
        _path = paths.PreferencesPath;
        _replaceExisting = replaceExisting;
    }

    public event Action? Changed;
    internal void NotifyChanged() => Changed?.Invoke();

    /// <summary>The enforcement boundary takes a fresh, unpublished read immediately before changing lane/model/effort;
    /// never a UI copy or unread cache that may make an older selection current.</summary>
    internal AppPreferences ReadForTaskControl()
        => JsonSerializer.Deserialize<AppPreferences>(SettingsJsonFile.Read(_path), Json)
           ?? throw new InvalidDataException("The saved control settings are unreadable.");

    internal T WithControlSettings<T>(Func<AppPreferences, T> read)
        => SettingsJsonFile.UnderReadLease(_path, root => read(JsonSerializer.Deserialize<AppPreferences>(root, Json)
           ?? throw new InvalidDataException("The saved task settings are unreadable.")));


    public AppPreferences Current
    {
        get
        {
            // Corrupt JSON reads as defaults here. ReadForTaskControl instead throws on an
            // unreadable file, so control decisions never run on defaults.
            try { return JsonSerializer.Deserialize<AppPreferences>(SettingsJsonFile.Read(_path), Json) ?? new(); }
            catch (JsonException) { return new(); }
        }
    }

    public void Update(Action<AppPreferences> change)
    {
        SettingsJsonFile.Mutate(_path, root =>
        {
            var current = JsonSerializer.Deserialize<AppPreferences>(root, Json) ?? new AppPreferences();
            // The snapshot is taken before change runs because change edits current in place.
            // SetMode copies the effective Mode, so an unparseable PermissionMode compares as its
            // fallback.
            var previous = new AppPreferences { HandOffOnRefusal = current.HandOffOnRefusal, ControlRevision = current.ControlRevision };
            previous.SetMode(current.Mode);
            change(current);
            current.AdvanceControlRevision(previous);
            // Merging rather than replacing keeps keys in the file that AppPreferences does not
            // know.
            SettingsJsonFile.Merge(root, JsonSerializer.SerializeToNode(current, Json)!.AsObject());
            return true;
        }, replaceExisting: _replaceExisting);
        // This is raised only after Mutate returns. If the change or the write throws, no
        // announcement is made.
        Changed?.Invoke();
    }

    public void SetModelFavorite(ModelFavorite favorite, bool pinned)
    {
        ArgumentNullException.ThrowIfNull(favorite);
        // An invalid favorite is rejected before any file write or Changed event.
        if (string.IsNullOrWhiteSpace(favorite.Provider) || string.IsNullOrWhiteSpace(favorite.Model))
            throw new ArgumentException("A favorite needs a provider and model.", nameof(favorite));
        Update(p =>
        {
            // A file holding an explicit null list deserializes to null despite the initializer.
            p.FavoriteModels ??= [];
            if (pinned)
            {
                // Pinning never adds a second equal entry. Unpinning removes every equal entry, so
                // duplicates already in the file are cleared too.
                if (!p.FavoriteModels.Contains(favorite)) p.FavoriteModels.Add(favorite);
            }
            else p.FavoriteModels.RemoveAll(f => f == favorite);
        });
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
