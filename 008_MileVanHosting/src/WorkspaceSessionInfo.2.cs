using System.Collections.Concurrent;
using System.Text.Json;
using MileVan.Hosting.Heartbeats;
using MileVan.Hosting.Missions;
using MileVan.Hosting.Orchestration;
using MileVan.Hosting.SessionGit;
using MileVan.Hosting.TekiOneSetter;
using MileVan.Hosting.Tui;
using MileVan.Hosting.Web;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.Agent;
using SydeTor.Coding;
using SydeTor.Coding.Caveman;
using SydeTor.Coding.Compliance;
using SydeTor.Coding.Interaction;
using SydeTor.Coding.Repositories;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Sandbox;
using SydeTor.Coding.SelfImprovement;
using SydeTor.Coding.Tools;
using SydeTor.Missions;
using SydeTor.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Tools.Workspace;

namespace MileVan.Hosting;

/// <summary>
/// One row of the catalog of the sessions opened against one repository — lives under that repository's
/// <see cref="ChatCacheOptions.CacheDirectory"/>, so what one repository has open never shows up in another's.
/// The row is deliberately free of conversation *history*: a session's transcript is already
/// <see cref="ChatTranscriptStore"/>'s job, so this catalog only adds what that
/// store doesn't expose — a display title and a last-activity timestamp for ordering and for showing a friendly
/// label before a conversation has been opened this run (opening one needs the whole host built; see
/// <c>WorkspaceHost.OpenSession</c>).
/// </summary>
/// <param name="Id">Opaque conversation id — the same id <see cref="ChatTranscriptStore"/>/<see cref="ConversationRunner"/> key on.</param>
/// <param name="Title">Display name; mutable in place through <see cref="WorkspaceSessionCatalog.RenameAsync"/>.</param>
/// <param name="RepositoryRoot">The repository this session is bound to (the catalog is per-repository, so always that repository's root — kept on the record so a listing on its own still reads true).</param>
/// <param name="CreatedUtc">When <see cref="WorkspaceSessionCatalog.CreateAsync"/> made it.</param>
/// <param name="LastActivityUtc">Bumped by <see cref="WorkspaceSessionCatalog.NoteActivityAsync"/> — used to order the session rail newest-first and to show "last used".</param>
/// <param name="LaneName">
/// The coding lane this session is currently on (e.g. <c>"coordinator"</c>, or a local ad-hoc
/// lane's own name) — the single source of truth both surfaces read to say which model the session is on,
/// whether it rendered the last transcript itself this run or not. Null until the first turn routes (a fresh
/// session has never been routed), which is the case the rail and list render as "not started". Updated by
/// <see cref="WorkspaceSessionCatalog.SetLaneNameAsync"/> after every turn; durable across restarts as part
/// of the catalog row itself.
/// </param>
/// <param name="ModelChoices">
/// Per-session model picks, keyed by coding lane: the coordinator lane may select any configured llama.cpp
/// alias while the frontier lane selects any configured cloud deployment. Keyed so a Settings → Model edit for
/// one lane can't clobber the other's pick and each session keeps a sticky choice per lane. Empty (the default)
/// means "use the default <see cref="SydeTor.Coding.CodingOptions.ModelName"/>" — the same resolution
/// <see cref="CodingLane"/> falls back to when a per-request selection is null. Updated by
/// <see cref="WorkspaceSessionCatalog.SetModelChoiceAsync"/> from the Settings → Model flow; durable across
/// restarts as part of the catalog row itself.
/// </param>
/// <param name="Temporary">
/// A disposable session: its branch work is discarded when the host shuts down rather than left in review.
/// A root reads earlier review notes as background instead of a directive to continue that branch, and a child's
/// forked worktree is removed after its result is preserved. Missing older rows (false) keep ordinary persistence.
/// </param>
/// <param name="Selection">
/// The session creator's catalog-backed provider/model decision. Its persistence owns the invocation only;
/// harness values stay in this workspace catalog and never enter transcripts.
/// </param>
/// <param name="ParentSessionId">The session this one was forked or branched from; null when the row is a root.</param>
/// <param name="ForkedFromSessionId">Immutable provenance (falls back to the parent for rows written before this field).</param>
/// <param name="WorkingRoot">Absolute directory the session's coding lane reads and writes: the shared repository for a root, the child's git worktree otherwise.</param>
/// <param name="PermissionMode">Session trust policy for the lane's <c>dangerFullAccess</c> request (<see cref="CodingSessionPermissionModes"/>: default, trusted, bypass).</param>
public sealed record WorkspaceSessionInfo(
    string Id,
    string Title,
    string RepositoryRoot,
    DateTime CreatedUtc,
    DateTime LastActivityUtc,
    string? LaneName = null)
{
    /// <summary>
    /// A fresh empty dictionary per instance, so rows without picks never share one mutable map;
    /// empty means the default model for every lane.
    /// </summary>
    public IReadOnlyDictionary<string, string> ModelChoices { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Disposable coordinator rows never enter rail/sidebar/history/terminal catalogs and do not restore as the active
    /// surface; execution uses OpenWork's existing worktree/review/forget machinery with retention forced to zero.
    /// </summary>
    public bool Temporary { get; init; }

    /// <summary>
    /// How the session's coding lane invocation is resolved and consumed: pin, ordered candidates, ad-hoc
    /// endpoint, or <see cref="SessionModelSelection.Default"/> (stored as null → Default on read). Persisted
    /// per session; rail/summary re-materialize cost preview when the turn entry is not hydrated.
    /// </summary>
    public SessionModelSelection? Selection { get; init; }

    /// <summary>
    /// The parent session id when this row is a fork child (always the same workspace/repository as its
    /// parent — lineage is per-repository, matching the catalog's existing scope), or null for a root
    /// session. Every session now roots its coding in its own git worktree: <c>AddAsync(...,
    /// isFork: false)</c> is a root row over a fresh worktree + session branch of the shared repository
    /// (no reviewable diff until the user commits in it), and <c>isFork: true</c> is a child row over a
    /// worktree branched from its parent's branch HEAD — which may be only a few commits behind the
    /// coordinator's branch, hence the (shared) merge-back conflict resolver. Browsing persisted
    /// conversations orders the shared root before its children — see
    /// <see cref="WorkspaceSessionCatalog.OrderForBrowsing"/>.
    /// </summary>
    public string? ParentSessionId { get; init; }

    /// <summary>Immutable creation provenance (parent, or snapshot source). Null means the row has no lineage.</summary>
    public string? ForkedFromSessionId { get; init; }

    /// <summary>
    /// Absolute directory the session's coding lane reads and writes: the shared repository for a root, the
    /// child's git worktree otherwise.
    /// </summary>
    public string? WorkingRoot { get; init; }

    /// <summary>
    /// Session trust policy for the lane's <c>dangerFullAccess</c> request (<see cref="CodingSessionPermissionModes"/>).
    /// </summary>
    public string? PermissionMode { get; init; }
}
