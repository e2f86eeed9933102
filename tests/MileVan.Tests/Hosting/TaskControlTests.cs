/*
 * Drives a conversation's task control against fakes: a lane source with a local and a cloud lane,
 * and an orchestrator that upper-cases a selection. OpenAsync creates a session in a temporary
 * profile and registers the services that ConversationRunner resolves. It then starts task control
 * for the repo. Each test sends commands through ApplyAsync and reads the results back.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Routing;
using SydeTor.Coding.TaskControl;

namespace MileVan.Tests.Hosting;

public sealed class TaskControlTests
{
    private sealed class Lanes : ICodingLaneSource
    {
        /// <summary>
        /// Two lanes with "local" as the default. Every lane query returns this same set.
        /// </summary>
        private static readonly CodingLaneSet Set = new([new CodingLane("local", "Ollama", "small"), new CodingLane("cloud", "OpenAI", "big")], "local");
        public CodingLaneSet GetLanes() => Set;
        public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(Set);
        public ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default) => ValueTask.FromResult(Set);
    }

    /// <summary>Answers a selection edit with the selection upper-cased, as a model would answer its prompt.</summary>
    private sealed class Upper : ICodingTurnOrchestrator
    {
        public IReadOnlyList<CodingLane> Lanes => new Lanes().GetLanes().Lanes;
        /// <summary>
        /// ResolveLane ignores the name and returns the first lane, so every turn reports "local".
        /// </summary>
        public CodingLane ResolveLane(string name) => Lanes[0];
        public async IAsyncEnumerable<TurnEvent> RunAsync(CodingTurnRequest request, [EnumeratorCancellation] CancellationToken ct = default)
        {
            await Task.Yield();
            yield return new CodingLaneSelected("t", Lanes[0], 1);
            // The selected lane and this final text come back from the edit read-back as Lane and
            // Replacement.
            yield return new TurnCompleted("t") { FinalText = request.SelectionEdit!.SelectionText.ToUpperInvariant() };
        }
    }

    private static async Task<(ServiceProvider Services, ConversationRunner Runner, ConversationRunner.OwnedTaskControl Control, WorkspaceSessionCatalog Catalog, string Id)> OpenAsync(TempProfile profile)
    {
        var repo = Directory.CreateDirectory(Path.Combine(profile.Paths.RootDirectory, "repo")).FullName;
        Directory.CreateDirectory(profile.Paths.SessionsDirectory);
        var catalog = new WorkspaceSessionCatalog(profile.Paths);
        var session = await catalog.CreateAsync(repo);
        // The catalog and ownership store are registered as the same instances the test holds, so
        // assertions can read what the runner saved.
        var services = new ServiceCollection().AddLogging().AddSingleton(profile.Paths).AddSingleton(catalog)
            .AddSingleton(new FileTaskOwnership(profile.Paths)).AddSingleton<ICodingLaneSource, Lanes>()
            .AddSingleton<ICodingTurnOrchestrator, Upper>().BuildServiceProvider();
        var runner = new ConversationRunner(services, session.Id);
        return (services, runner, await runner.StartTaskControlAsync(repo, alreadyRestored: true), catalog, session.Id);
    }

    [Fact]
    public async Task A_selection_edit_runs_as_its_own_turn_and_leaves_a_proposal_for_the_selection()
    {
        using var profile = new TempProfile();
        var (services, runner, control, _, _) = await OpenAsync(profile);
        // await using disposes in reverse order, so the runner is disposed before the service
        // provider it resolves from.
        await using var _services = services;
        await using var _runner = runner;
        // Registers the selection. The returned reference is carried by both the edit command and
        // the read-back.
        var selection = control.EditorSelections.Register(new IdeDocumentContext { SelectionText = "hello", StartLine = 1, EndLine = 1, EndColumn = 5 });

        var receipt = await control.ApplyAsync(new TaskControlCommand
        {
            OperationId = Guid.NewGuid(), Operation = "editorEdit.request", Binding = control.Binding, Text = "Shout it.", EditorContext = selection,
        }, default);

        Assert.Equal("Accepted", receipt.State);
        var edit = await control.ReadEditorEditAsync(receipt.RunId, selection, default);
        // Accepted only means the edit was taken. This polls every 20 ms for up to 250 rounds,
        // about 5 seconds, until the edit leaves Running.
        for (var i = 0; edit.State == "Running" && i < 250; i++)
        {
            await Task.Delay(20);
            edit = await control.ReadEditorEditAsync(receipt.RunId, selection, default);
        }
        Assert.Equal(("Ready", "HELLO", "local"), (edit.State, edit.Replacement, edit.Lane));
        // The edit ran as its own turn, so the conversation runner reports no running turn.
        Assert.False(runner.IsRunning);
        await control.CloseAsync();
    }

    [Fact]
    public async Task A_companion_command_is_claimed_and_settled_once_and_its_operation_id_cannot_carry_another_command()
    {
        using var profile = new TempProfile();
        var (services, runner, control, catalog, id) = await OpenAsync(profile);
        await using var _services = services;
        await using var _runner = runner;
        var command = new TaskControlCommand
        {
            OperationId = Guid.NewGuid(), Operation = "route.setStarting", Binding = control.Binding,
            Value = new TaskControlValue("cloud", null, "big"),
        };

        var receipt = await control.ApplyAsync(command, default);

        // Accepted at revision 1, and the catalog now stores the cloud lane and this operation id
        // as the last starting command.
        Assert.Equal(("Accepted", 1L), (receipt.State, receipt.Revision));
        var saved = await catalog.ObserveAsync(id);
        Assert.Equal(("cloud", command.OperationId), (saved!.LaneName, saved.LastStartingCommand));
        // Replaying the same command returns the identical receipt instead of applying it again.
        Assert.Equal(receipt, await control.ApplyAsync(command, default));
        // The same operation id with a different value is a conflict, not a new command.
        await Assert.ThrowsAsync<TaskControlConflictException>(() =>
            control.ApplyAsync(command with { Value = new TaskControlValue("local", null, null) }, default));
        var unknown = await control.ApplyAsync(command with { OperationId = Guid.NewGuid(), Value = new TaskControlValue("elsewhere", null, null) }, default);
        // A new operation id naming an unknown lane is rejected, yet it still advances the
        // revision to 2.
        Assert.Equal(("Rejected", 2L), (unknown.State, unknown.Revision));
        await control.CloseAsync();
    }
}
