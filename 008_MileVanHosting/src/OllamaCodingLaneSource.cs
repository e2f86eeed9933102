/*
 * Builds the coding lane set and the refusal-fallback choice by merging the local Ollama inventory
 * into the configured lanes. RefreshAsync runs one rebuild at a time. It reads the saved
 * model-sources document, asks Ollama for its inventory with a four-second limit, and publishes an
 * immutable Snapshot through Volatile.Write. GetLanes and ReadRouteOptions read that snapshot
 * without locking and fall back to the bare options until one exists. GetLanesAsync and
 * GetExplicitArtifactLaneAsync refresh before they read, while GetAdmissionLanesAsync returns
 * whatever is cached.
 */
using Microsoft.Extensions.Options;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting;

public sealed class OllamaCodingLaneSource(
    IOptions<CodingLaneOptions> options,
    IOptions<OllamaProviderOptions> ollama,
    ModelSourcesStore store,
    OllamaSetupClient client,
    ILogger<OllamaCodingLaneSource> logger) : ICodingLaneSource, ICodingArtifactSwitchSource
{
    /// <summary>
    /// Result of one refresh. SourceIdentity records which document version built it, so
    /// ReadRouteOptions can reject it as stale. NoCandidate is the explanation returned when
    /// Candidates is empty.
    /// </summary>
    private sealed record Snapshot(
        CodingLaneSet Lanes,
        (Guid, long, string) SourceIdentity,
        bool PreferOnDecline,
        IReadOnlyList<CodingRefusalFallback> Candidates,
        CodingRefusalFallback NoCandidate);

    /// <summary>
    /// Lets only one refresh run at a time, so inventory calls never overlap and snapshots are
    /// published in refresh order.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Stays null until the first refresh finishes. After that it is only ever replaced whole, so a
    /// reader always sees one consistent refresh.
    /// </summary>
    private Snapshot? snapshot;

    public CodingLaneSet GetLanes() =>
        Volatile.Read(ref snapshot)?.Lanes ?? CodingLaneSet.From(options.Value);

    /// <summary>
    /// Returns cached lanes without refreshing, so admission never waits on Ollama. The
    /// conversation id and token go unused.
    /// </summary>
    public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(
        string conversationId,
        CancellationToken ct = default) =>
        ValueTask.FromResult(GetLanes());

    public async Task<CodingLane?> GetExplicitArtifactLaneAsync(
        string conversationId,
        string laneName,
        string provider,
        string model,
        CancellationToken ct)
    {
        // Only requests naming the Ollama provider can bind to an installed artifact; any other
        // provider gets null.
        if (!provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var currentLanes = await GetLanesAsync(conversationId, ct).ConfigureAwait(false);
        var lane = currentLanes.Find(laneName);
        if (lane is null || !lane.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Searches every lane for a binding to the current endpoint and requested model, not just
        // the named lane. A match is returned under the requested lane's name with the requested
        // model.
        var registered = currentLanes.Lanes.FirstOrDefault(l =>
            l.ArtifactBinding?.Matches(ollama.Value.Endpoint, model) == true);
        return registered is null
            ? null
            : registered with { Name = lane.Name, Model = model };
    }

    public async ValueTask<CodingLaneSet> GetLanesAsync(
        string conversationId,
        CancellationToken ct = default)
    {
        await RefreshAsync(ct).ConfigureAwait(false);
        return GetLanes();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Each rebuild starts again from options, so Ollama lanes from an earlier inventory
            // are never carried over.
            var cliLanes = CodingLaneDiscovery.MergeInstalledCliLanes(options.Value.Lanes, options.Value.AutoSeeded);
            var baseline = CodingLaneSet.From(options.Value) with { Lanes = cliLanes };
            var document = store.Read();
            var configured = document.Sources.FirstOrDefault(s => s.Kind == "Ollama");
            var endpoint = ollama.Value.Endpoint;
            // True when a saved, non-null local model on this same endpoint is marked abliterated
            // and UseOnDecline. It only selects which unavailable message is shown.
            var hasSavedFallback = (document.LocalModels ?? [])
                .Any(model => model is not null &&
                    model.UseOnDecline &&
                    model.Behavior == LocalModelBehavior.Abliterated &&
                    SameEndpoint(model.Endpoint, endpoint));
            // Only a source entry that exists and is disabled strips the Ollama lanes (matched
            // case-sensitively). With no Ollama source entry, the inventory is still queried.
            if (configured is not null && !configured.Enabled)
            {
                Volatile.Write(
                    ref snapshot,
                    new Snapshot(
                        baseline with { Lanes = [.. baseline.Lanes.Where(l => l.Provider != "Ollama")] },
                        document.Identity,
                        document.PreferLocalModelsOnDecline,
                        [],
                        new(CodingRefusalFallbackState.Unavailable, "The Ollama connection is disabled.")));
                return;
            }

            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked token ends on caller cancellation or after four seconds, whichever
                // comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                var inventory = await client.InventoryAsync(endpoint, timeout.Token).ConfigureAwait(false);
                var merged = OllamaCodingLanes.Merge(
                    baseline.Lanes,
                    endpoint,
                    inventory.Models,
                    document.LocalModels,
                    document.PreferLocalModelsOnDecline,
                    document.ManagedArtifacts);
                var lanes = baseline with
                {
                    Lanes = [.. merged.OrderBy(l => l.Priority)]
                };
                Volatile.Write(ref snapshot, InventorySnapshot(lanes, endpoint, inventory, document, hasSavedFallback));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown only when the caller cancelled. A four-second timeout leaves ct
                // uncancelled, so it falls to the handler below and counts as inventory
                // unavailable.
                throw;
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Ollama inventory unavailable; automatic local fallback is not offered.");
                // Without an inventory, Ollama lanes bound to a managed artifact on this endpoint
                // are dropped. Remaining Ollama lanes lose PreferOnDecline, so none is offered as
                // a decline target.
                var lanes = baseline with
                {
                    Lanes =
                    [
                        .. baseline.Lanes
                            .Where(l => l.Provider != "Ollama" ||
                                !document.ManagedArtifacts.Any(a => a.Matches(endpoint, l.Model)))
                            .Select(l => l.Provider == "Ollama"
                                ? l with { PreferOnDecline = false }
                                : l)
                    ]
                };
                // Reports Unavailable when anything suggests Ollama is expected: a source entry, a
                // saved fallback, or an Ollama lane or selection group. Otherwise it reports
                // NotConfigured.
                var noCandidate = configured is not null || hasSavedFallback ||
                    baseline.Lanes.Any(lane =>
                        lane.SelectionGroup == "Ollama" ||
                        lane.Provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
                    ? new CodingRefusalFallback(
                        CodingRefusalFallbackState.Unavailable,
                        "The last check could not confirm Ollama's installed models.")
                    : CodingRefusalFallback.NotConfigured;
                // Candidates stay empty, so once the preference is on, ReadRouteOptions always
                // returns noCandidate for this snapshot.
                Volatile.Write(
                    ref snapshot,
                    new Snapshot(lanes, document.Identity, document.PreferLocalModelsOnDecline, [], noCandidate));
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Checks run in order: stale or missing snapshot, then WhenOff, then Unchecked, then
    /// NotPreferred, then NoCandidate, and only then the hand-off route walk.
    /// </summary>
    internal (CodingLaneSet Lanes, CodingRefusalFallback Fallback) ReadRouteOptions(
        string startingLane,
        string startingModel,
        bool handOffEnabled,
        ModelSourcesDocument? expectedSource = null)
    {
        var current = Volatile.Read(ref snapshot);
        // If the caller expects a particular document and the snapshot came from another one, or
        // none exists, the options lanes are used. The result is then Unchecked unless WhenOff
        // applies.
        if (expectedSource is not null && current?.SourceIdentity != expectedSource.Identity)
        {
            current = null;
        }

        var lanes = current?.Lanes ?? CodingLaneSet.From(options.Value);
        var off = CodingRefusalFallback.WhenOff(lanes, handOffEnabled);
        if (off is not null)
        {
            return (lanes, off);
        }
        if (current is null)
        {
            return (lanes, CodingRefusalFallback.Unchecked);
        }
        if (!current.PreferOnDecline)
        {
            return (
                lanes,
                new CodingRefusalFallback(
                    CodingRefusalFallbackState.NotPreferred,
                    "The local-model preference is off. Model handoff follows the normal lane order."));
        }
        if (current.Candidates.Count == 0)
        {
            return (lanes, current.NoCandidate);
        }

        // A non-blank startingModel overrides the model on the resolved starting lane. An
        // unresolved lane gives an empty start list.
        var starting = lanes.Resolve(startingLane);
        var start = starting is null
            ? []
            : (IReadOnlyList<CodingLane>)[starting with
            {
                Model = string.IsNullOrWhiteSpace(startingModel)
                    ? starting.Model
                    : startingModel
            }];
        var route = CodingRoutingPolicy.HandOffCandidates(
            lanes.Lanes,
            start,
            LaneOutcomeKind.Refused).ToArray();
        // The first route lane that has a candidate wins. If it is not route[0], EarlierRoute
        // names route[0]. For example, with route [A, B] and a candidate only on B, the result is
        // B's candidate with EarlierRoute set to A.
        foreach (var lane in route)
        {
            var candidate = current.Candidates.FirstOrDefault(candidate => candidate.Lane == lane);
            if (candidate is not null)
            {
                return (
                    lanes,
                    route[0] == lane
                        ? candidate
                        : candidate with { EarlierRoute = route[0] });
            }
        }

        // Reached when candidates exist but none lies on the hand-off route from the starting
        // lane.
        return (
            lanes,
            new CodingRefusalFallback(
                CodingRefusalFallbackState.Unavailable,
                "Your starting choice is the only configured abliterated model."));
    }

    /// <summary>
    /// Keeps installed models classified as abliterated and not explicitly opted out. Each Ollama
    /// lane that prefers on decline and matches such a model becomes a Configured candidate.
    /// </summary>
    private static Snapshot InventorySnapshot(CodingLaneSet lanes, string endpoint,
        OllamaInventory inventory, ModelSourcesDocument document, bool hasSavedFallback)
    {
        var candidates = new List<CodingRefusalFallback>();
        var unreviewedCapable = false;
        // One timestamp is shared by every candidate from this inventory.
        var checkedAt = DateTimeOffset.UtcNow;
        foreach (var model in inventory.Models)
        {
            var preference = LocalModelBehaviors.Preference(endpoint, model, document.LocalModels);
            // A missing preference still allows the model; only an explicit UseOnDecline of false
            // excludes it.
            if (LocalModelBehaviors.Classify(endpoint, model, document.LocalModels).Behavior !=
                    LocalModelBehavior.Abliterated ||
                preference?.UseOnDecline == false)
            {
                continue;
            }

            // An abliterated model without a digest, tool support or on-device execution adds no
            // candidate but changes the empty-case message.
            if (string.IsNullOrWhiteSpace(model.Digest) || !model.SupportsTools || !model.IsOnDevice)
            {
                unreviewedCapable = true;
                continue;
            }

            var registered = lanes.Lanes.Where(lane =>
                lane.PreferOnDecline &&
                lane.Provider.Equals("Ollama", StringComparison.OrdinalIgnoreCase) &&
                OllamaCodingLanes.MatchesInstalledModel(lane, model)).ToArray();
            // An eligible model that no decline-preferring Ollama lane matches also changes the
            // empty-case message.
            unreviewedCapable |= registered.Length == 0;
            // Evidence wording: no saved preference cites the publisher name or tags, a preference
            // without PublisherUrl cites the user's classification, and one with a URL cites
            // publisher tags.
            var evidence = preference is null
                ? "Publisher model name or tags."
                : preference.PublisherUrl is null
                    ? "Your classification for this installed artifact."
                    : "Publisher tags for this installed artifact.";
            candidates.AddRange(registered.Select(lane => new CodingRefusalFallback(
                CodingRefusalFallbackState.Configured,
                "Ollama advertises tool support. Coding readiness is unverified.",
                lane,
                model.Digest,
                evidence,
                checkedAt)));
        }
        // Precedence is unreviewedCapable, then hasSavedFallback, then NotConfigured. It is read
        // only when candidates is empty, even though the flag can be set alongside candidates.
        var noCandidate = unreviewedCapable
            ? new CodingRefusalFallback(
                CodingRefusalFallbackState.Unavailable,
                "The last check did not confirm an abliterated artifact with tool support and on-device model execution.")
            : hasSavedFallback
                ? new CodingRefusalFallback(
                    CodingRefusalFallbackState.Unavailable,
                    "The saved abliterated artifact did not match the last installed inventory.")
                : CodingRefusalFallback.NotConfigured;
        return new Snapshot(lanes, document.Identity, document.PreferLocalModelsOnDecline, candidates, noCandidate);
    }

    private static bool SameEndpoint(string? left, string? right) =>
        Uri.TryCreate(left?.TrimEnd('/') + "/", UriKind.Absolute, out var first) &&
        Uri.TryCreate(right?.TrimEnd('/') + "/", UriKind.Absolute, out var second) &&
        string.Equals(first.AbsoluteUri, second.AbsoluteUri, StringComparison.Ordinal);
}
