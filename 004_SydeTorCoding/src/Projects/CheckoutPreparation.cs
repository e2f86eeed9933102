/*
 * Keeps a checkout's preparation as an append-only list of JSON records in an agent procedure
 * store and rebuilds the state by replaying them in order. ComputeKey derives the store key from
 * the permission policy and saved commands, and Eligible filters which commands may run. RunAsync,
 * RollbackAsync and InspectAsync each write through AppendAsync, which accepts a change only when
 * the stored version equals the caller's expected version and swaps in the longer list by
 * compare-exchange. RunAsync threads the returned version through its appends, so each append must
 * follow the previous one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Agent.Procedures;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;

namespace SydeTor.Coding.Projects;

/// <summary>
/// The preparation procedure of one checkout, kept as an agent procedure history: each accepted change is one
/// JSON record (a verified setup, a setup put back in use, a command started, a command inspected), and the
/// state is read back from the records. Every change names the version it was made against.
/// </summary>
public sealed class CheckoutPreparation(IAgentProcedureStore store, AgentProcedureKey key)
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, so stored
    /// records and the key material share one shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One stored change.</summary>
    private sealed record Entry(
        string Kind,
        Guid Id,
        DateTimeOffset At,
        string Compatibility,
        IReadOnlyList<string>? Commands = null,
        string? Label = null,
        AgentProcedurePlannerRoute? StartingRoute = null,
        AgentProcedurePlannerRoute? ActualRoute = null);

    /// <summary>
    /// The procedure key for a permission policy and a set of saved commands: a change to either gives a
    /// different key, so a setup is only ever reused under what it was verified with.
    /// </summary>
    public static AgentProcedureKey ComputeKey(string policyJson, IReadOnlyList<TaskProjectCommandRevision> commands)
    {
        // Commands are sorted by key with ordinal comparison, so the same set passed in any order
        // serializes to the same text and gives the same hash.
        var material = JsonSerializer.Serialize(new
        {
            policyJson,
            commands = commands.OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => new { c.Key, c.Revision, c.Definition }),
        }, Json);
        // The SHA-256 digest is written as 64 lowercase hex characters, so the key's last part has
        // a fixed length whatever the policy or command count.
        return new AgentProcedureKey("checkout", "preparation",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant());
    }

    /// <summary>Whether a saved command may take part in preparation: reviewed, still current, not a server, and a test only with a report.</summary>
    public static bool Eligible(TaskProjectCommandRevision command) =>
        command.Revision > 0 && !command.RequiresSave &&
        command.Candidate.Purpose != ProjectCommandPurpose.Run &&
        (command.Candidate.Purpose != ProjectCommandPurpose.Test ||
         command.Definition.ExpectedEvidence != ProjectCommandExpectedEvidence.ProcessExit);

    /// <summary>The state, with setups marked compatible when they were verified under <paramref name="compatibility"/>.</summary>
    public async Task<CheckoutPreparationState> ReadAsync(string compatibility, CancellationToken ct)
    {
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        return Read(history, compatibility);
    }

    /// <summary>Puts the compatible setup <paramref name="revisionId"/> back in use.</summary>
    public Task RollbackAsync(long expectedVersion, Guid revisionId, string compatibility, CancellationToken ct)
        => AppendAsync(expectedVersion, state =>
        {
            // An interrupted command blocks every other change until InspectAsync clears it.
            if (state.NeedsInspection)
                throw new InvalidOperationException("Inspect the interrupted command first.");
            var revision = state.Revisions.FirstOrDefault(r => r.Id == revisionId)
                ?? throw new InvalidOperationException("That setup is not recorded for this checkout.");
            if (!revision.Compatible)
                throw new InvalidOperationException("That setup no longer fits this checkout.");
            return new Entry("activate", revisionId, DateTimeOffset.UtcNow, compatibility);
        }, ct);

    /// <summary>Marks the interrupted command as inspected by the task in <paramref name="binding"/>.</summary>
    public Task InspectAsync(TaskCommandBinding binding, long expectedVersion, string compatibility, CancellationToken ct)
        => AppendAsync(expectedVersion, state =>
        {
            var pending = state.PendingCommand
                ?? throw new InvalidOperationException("No interrupted command needs inspection.");
            // The record carries the pending invocation's id, because replay clears the pending
            // command only when the ids match; the task id is stored as the label.
            return new Entry("inspected", pending.InvocationId, DateTimeOffset.UtcNow, compatibility, null, binding.TaskId);
        }, ct);

    /// <summary>
    /// Runs one preparation at <paramref name="expectedVersion"/>: reuses the compatible setup in use when
    /// <paramref name="allowReplay"/> is set, else asks <paramref name="plan"/> for the commands among the eligible
    /// <paramref name="commands"/>, then runs each through <paramref name="run"/> (recorded as pending first, so an
    /// interrupted command needs inspection) and records the setup as verified once every command succeeded.
    /// <paramref name="check"/> runs before planning and before each command.
    /// </summary>
    public async Task<CheckoutPreparationResult> RunAsync(
        TaskCommandBinding binding,
        long expectedVersion,
        string compatibility,
        IReadOnlyList<TaskProjectCommandRevision> commands,
        Func<IReadOnlyList<CheckoutPreparationChoice>, CancellationToken, Task<CheckoutPreparationPlan>> plan,
        Func<TaskProjectCommandRevision, Guid, CancellationToken, Task<(BackgroundShellInfo Run, CodingTestEvidence? Evidence)>> run,
        Func<CancellationToken, Task> check,
        IProgress<CheckoutPreparationActivity>? progress,
        CancellationToken ct,
        bool allowReplay)
    {
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        var state = Read(history, compatibility);
        // The version is checked before any command runs, and AppendAsync checks it again on every
        // write.
        if (state.Version != expectedVersion)
            throw new InvalidOperationException("The preparation changed. Refresh it and try again.");
        if (state.NeedsInspection)
            throw new InvalidOperationException("Inspect the interrupted command first.");
        // ToDictionary throws if two eligible commands share a candidate id.
        var eligible = commands.Where(Eligible).ToDictionary(c => c.Candidate.Id, StringComparer.Ordinal);
        var active = state.Revisions.FirstOrDefault(r => r.Id == state.ActiveRevisionId);
        // Replay needs the caller's consent, an active setup verified under this compatibility,
        // and every one of its commands still eligible; if one was edited or removed, planning
        // runs instead.
        var replay = allowReplay && active is { Compatible: true } && active.Commands.All(eligible.ContainsKey);
        // The check runs on both paths, before the plan is chosen.
        await check(ct).ConfigureAwait(false);
        CheckoutPreparationPlan chosen;
        if (replay)
            chosen = new CheckoutPreparationPlan(active!.Commands, active.StartingRoute, active.ActualRoute);
        else
        {
            // The run id and folder are left blank here because this class knows neither.
            progress?.Report(new CheckoutPreparationActivity(Guid.Empty, "", "planning", 0, 0, "Planning the preparation.", null));
            chosen = await plan(eligible.Values.Select(c => new CheckoutPreparationChoice(
                c.Candidate.Id, c.Candidate.SourcePath, c.Candidate.Purpose, c.Definition.ExpectedEvidence)).ToArray(), ct).ConfigureAwait(false);
        }
        // These checks also cover a replayed plan.
        if (chosen.Commands.Count == 0)
            throw new InvalidOperationException("The preparation plan names no command.");
        var unknown = chosen.Commands.FirstOrDefault(id => !eligible.ContainsKey(id));
        if (unknown is not null)
            throw new InvalidOperationException($"The preparation plan names a command that is not a saved, reviewed one: {unknown}.");
        // Each append returns the next version and the loop carries it forward. From version 4,
        // two commands append pending 5, inspected 6, pending 7, inspected 8, and the final record
        // makes 9.
        var version = expectedVersion;
        CodingTestEvidence? evidence = null;
        for (var i = 0; i < chosen.Commands.Count; i++)
        {
            var command = eligible[chosen.Commands[i]];
            await check(ct).ConfigureAwait(false);
            progress?.Report(new CheckoutPreparationActivity(Guid.Empty, "", "running", i + 1, chosen.Commands.Count,
                $"Running {command.Candidate.DisplayName}.", null));
            var invocation = Guid.NewGuid();
            // The pending record is written before the command starts. If the process stops during
            // the run, replay sees an uncleared pending command and further changes are refused
            // until it is inspected.
            version = await AppendAsync(version, _ => new Entry("pending", invocation, DateTimeOffset.UtcNow, compatibility,
                null, command.Candidate.DisplayName), ct).ConfigureAwait(false);
            var (finished, produced) = await run(command, invocation, ct).ConfigureAwait(false);
            // The command is marked inspected before its outcome is judged, so a failing command
            // leaves no pending record; only an exception from run leaves one.
            version = await AppendAsync(version, _ => new Entry("inspected", invocation, DateTimeOffset.UtcNow, compatibility,
                null, binding.TaskId), ct).ConfigureAwait(false);
            // A non-zero exit, or any status other than exited, fails the run after earlier
            // commands have already run.
            if (finished.Status != BackgroundShellStatus.Exited || finished.ExitCode != 0)
                throw new InvalidOperationException($"{command.Candidate.DisplayName} did not succeed: {finished.ProjectCommandResult ?? "exit code " + finished.ExitCode}");
            if (produced is not null)
            {
                if (produced.Status != CodingTestRunStatus.Passed)
                    throw new InvalidOperationException($"{command.Candidate.DisplayName} did not pass: {produced.Message ?? produced.Status.ToString()}");
                // Only passed evidence is kept, and a later test command's evidence replaces an
                // earlier one.
                evidence = produced;
            }
        }
        // A replay keeps the active setup's id and records only an activate entry. A new plan gets
        // a fresh id and a verified entry that holds its commands and routes.
        var revisionId = replay ? active!.Id : Guid.NewGuid();
        await AppendAsync(version, _ => replay
            ? new Entry("activate", revisionId, DateTimeOffset.UtcNow, compatibility)
            : new Entry("verified", revisionId, DateTimeOffset.UtcNow, compatibility, chosen.Commands, null,
                chosen.StartingRoute, chosen.ActualRoute), ct).ConfigureAwait(false);
        return new CheckoutPreparationResult(replay, evidence)
        {
            RevisionId = revisionId,
            StartingRoute = chosen.StartingRoute,
            ActualRoute = chosen.ActualRoute,
        };
    }

    private async Task<long> AppendAsync(long expectedVersion, Func<CheckoutPreparationState, Entry> change, CancellationToken ct)
    {
        // The history is re-read on each append, so the change function sees the records stored at
        // the confirmed version.
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        // A key with no history counts as version 0, so the first change must expect 0.
        var version = history?.Version ?? 0;
        if (version != expectedVersion)
            throw new InvalidOperationException("The preparation changed. Refresh it and try again.");
        var entry = change(Read(history, ""));
        // The new history copies every earlier record and adds one, so the version equals the
        // number of records appended through this method.
        var replacement = new AgentProcedureHistory(key, version + 1,
            [.. history?.Revisions ?? [], JsonSerializer.Serialize(entry, Json)]);
        // A store that also implements the checked interface is given a callback that re-reads the
        // stored version and reports whether it still equals the one read above; other stores get
        // a plain compare-exchange on the version.
        var stored = store is ICheckoutPreparationCommitStore checkedStore
            ? await checkedStore.CompareExchangeCheckedAsync(key, version, replacement,
                async token => (await store.GetAsync(key, token).ConfigureAwait(false))?.Version == history?.Version, ct).ConfigureAwait(false)
            : await store.CompareExchangeAsync(key, version, replacement, ct).ConfigureAwait(false);
        // A lost compare-exchange means another writer appended first, and it gives the same
        // message as a version mismatch.
        if (!stored)
            throw new InvalidOperationException("The preparation changed. Refresh it and try again.");
        return version + 1;
    }

    private static CheckoutPreparationState Read(AgentProcedureHistory? history, string compatibility)
    {
        var revisions = new List<CheckoutPreparationRevision>();
        Guid? active = null;
        CheckoutPreparationPendingCommand? pending = null;
        // Records are applied oldest first, and the latest activate or verified record decides the
        // active setup.
        foreach (var text in history?.Revisions ?? [])
        {
            // One unreadable record fails the whole read instead of skipping it.
            var entry = JsonSerializer.Deserialize<Entry>(text, Json)
                ?? throw new InvalidDataException("A preparation record is unreadable.");
            switch (entry.Kind)
            {
                case "verified":
                    // A setup counts as compatible only when its stored compatibility text equals
                    // the one this read was given.
                    revisions.Add(new CheckoutPreparationRevision(entry.Id, entry.At, entry.Compatibility == compatibility, entry.Commands ?? [])
                    {
                        StartingRoute = entry.StartingRoute,
                        ActualRoute = entry.ActualRoute,
                    });
                    active = entry.Id;
                    // A verified record clears any pending command, since a setup is only verified
                    // after every command's inspected record.
                    pending = null;
                    break;
                case "activate":
                    active = entry.Id;
                    break;
                case "pending":
                    pending = new CheckoutPreparationPendingCommand(entry.Label ?? "", entry.Id);
                    break;
                // An inspected record for a different invocation leaves the pending command in
                // place, and unknown kinds are ignored.
                case "inspected" when pending?.InvocationId == entry.Id:
                    pending = null;
                    break;
            }
        }
        return new CheckoutPreparationState(history?.Version ?? 0, active, revisions, pending);
    }
}
