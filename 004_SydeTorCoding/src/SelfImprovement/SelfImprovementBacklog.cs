using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Coding.SelfImprovement;

/// <summary>
/// The string enum converter stores names rather than numbers, so renaming a member changes
/// persisted data while reordering it does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SelfImprovementKind>))]
public enum SelfImprovementKind
{
    Defect = 0,
    FeatureRequest = 1,
    /// <summary>Alias of <see cref="Defect"/>.</summary>
    Bug = Defect,
}

/// <summary>
/// Stored by name through the string converter, so renaming a stage breaks reading previously saved
/// items.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SelfImprovementStage>))]
public enum SelfImprovementStage
{
    Queued = 0,
    InProgress = 1,
    Verified = 2,
    Merged = 3,
    NeedsHuman = 4,
    Dismissed = 5,
    /// <summary>A verified repair is installed; the goal it was filed for waits to resume.</summary>
    InstalledAwaitingResume = 6,
    /// <summary>A verified fix is being installed and proven by relaunch.</summary>
    Verifying = 7,
    /// <summary>Alias of <see cref="Queued"/>: a harness failure that was detected and awaits a repair.</summary>
    Detected = Queued,
    /// <summary>Alias of <see cref="Verified"/>: a verified fix waits on its branch to be merged.</summary>
    ProposedForReview = Verified,
    /// <summary>Alias of <see cref="Merged"/>: merged into the source checkout; the rebuilt app is not installed yet.</summary>
    MergedPendingInstall = Merged,
    /// <summary>Alias of <see cref="InProgress"/>: the worker is on it.</summary>
    Running = InProgress,
    /// <summary>Alias of <see cref="Verified"/>: a verified fix waits on its branch.</summary>
    Fixed = Verified,
    /// <summary>Alias of <see cref="NeedsHuman"/>.</summary>
    NeedsAttention = NeedsHuman,
    /// <summary>Alias of <see cref="Queued"/>: observed and waiting for the worker.</summary>
    Observed = Queued,
    /// <summary>Alias of <see cref="InProgress"/>: a repair is assigned to a cycle.</summary>
    Assigned = InProgress,
    /// <summary>Alias of <see cref="Merged"/>: the repair is saved into the source checkout.</summary>
    Saved = Merged,
    /// <summary>Alias of <see cref="InstalledAwaitingResume"/>.</summary>
    Installed = InstalledAwaitingResume,
    /// <summary>Alias of <see cref="NeedsHuman"/>: the repair is parked until a person looks at it.</summary>
    Parked = NeedsHuman,
}
