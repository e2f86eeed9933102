/*
 * Drives the local task control server over real loopback HTTP, the way a companion process would.
 * The test finds the published endpoint in the discovery directory under _root and then posts JSON
 * operations with a bearer token. A fake ILocalTaskControl records applied commands and throws a
 * conflict for any command whose binding differs from its own. That lets the test check the HTTP
 * status each outcome maps to: 200, 401, 409 or 400. Disposing the server removes its discovery
 * record.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Agent.AppControl;
using SydeTor.Coding.Ide;
using SydeTor.Coding.TaskControl;

namespace MileVan.Tests.Coding;

public sealed class LocalTaskControlServerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("task-control-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Binding is fixed per instance and compared by record equality, so changing BindingId alone
    /// makes a command conflict. ReadEditorEditAsync resolves the selection token through
    /// EditorSelections before answering, so an unregistered token surfaces there, and the test
    /// sees it as 409.
    /// </summary>
    private sealed class Control : ILocalTaskControl
    {
        public TaskControlBinding Binding { get; } = new("profile", "task-1", "/repo", "binding-1", Guid.NewGuid());
        public string OwnerKind => "desktop";
        public TaskEditorSelections EditorSelections { get; } = new("/repo", null);
        public List<TaskControlCommand> Applied { get; } = [];
        public Task<string> ReadTitleAsync(CancellationToken ct) => Task.FromResult("Fix the build");
        public Task OpenSessionHooksAsync(CancellationToken ct) => Task.CompletedTask;
        public Task<TaskControlReceipt> ApplyAsync(TaskControlCommand command, CancellationToken ct)
        {
            if (command.Binding != Binding) throw new TaskControlConflictException("Attach again.");
            Applied.Add(command);
            return Task.FromResult(new TaskControlReceipt(command.OperationId, command.Operation, 1, "run", "Accepted", "Sent."));
        }
        public Task<TaskEditorEditResult> ReadEditorEditAsync(string runId, TaskEditorContextRef selection, CancellationToken ct)
        {
            EditorSelections.Resolve(selection);
            return Task.FromResult(new TaskEditorEditResult(runId, "Running", "Preparing.", null, null, null, null, false));
        }
        public Task CloseAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task A_companion_finds_the_endpoint_and_sends_commands_with_its_token()
    {
        var control = new Control();
        var server = new LocalTaskControlServer(control, _root, NullLogger.Instance);
        await server.StartAsync();
        // The app name comes from the server's published record, so the test never hard-codes it.
        var record = new LoopbackDiscoveryDirectory(_root).Find(server.Published!.App)!;
        using var http = new HttpClient();
        async Task<(HttpStatusCode, JsonObject)> Post(object body, string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, record.Url) { Content = JsonContent.Create(body) };
            request.Headers.Authorization = new("Bearer", token);
            using var response = await http.SendAsync(request);
            return (response.StatusCode, (await response.Content.ReadFromJsonAsync<JsonObject>())!);
        }

        var (status, hello) = await Post(new { operation = "hello" }, record.Token);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Fix the build", hello["title"]!.GetValue<string>());
        // The same operation with a token other than the published one is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(new { operation = "hello" }, "wrong")).Item1);

        var command = new TaskControlCommand { OperationId = Guid.NewGuid(), Operation = "send", Text = "go", Binding = control.Binding };
        // The command travels nested under "command". The fake's receipt state "Accepted" comes
        // back under "receipt", and the command's text reaches Applied.
        var (sent, receipt) = await Post(new { operation = "command", command }, record.Token);
        Assert.Equal(HttpStatusCode.OK, sent);
        Assert.Equal("Accepted", receipt["receipt"]!["state"]!.GetValue<string>());
        Assert.Equal("go", Assert.Single(control.Applied).Text);
        // A copy whose BindingId is "other" makes the fake throw TaskControlConflictException,
        // which the server answers with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(new { operation = "command",
            command = command with { Binding = control.Binding with { BindingId = "other" } } }, record.Token)).Item1);
        // A command with an empty OperationId is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(new { operation = "command",
            command = command with { OperationId = Guid.Empty } }, record.Token)).Item1);

        // selection.register returns a token under "selection". Reading an editor edit with that
        // token succeeds, while the unknown token "gone" is answered with 409.
        var (_, registered) = await Post(new { operation = "selection.register",
            document = new IdeDocumentContext { SelectionText = "x", EndColumn = 1 } }, record.Token);
        var token = registered["selection"]!["token"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.OK, (await Post(new { operation = "editorEdit.read", runId = "r", selection = new { token } }, record.Token)).Item1);
        Assert.Equal(HttpStatusCode.Conflict, (await Post(new { operation = "editorEdit.read", runId = "r", selection = new { token = "gone" } }, record.Token)).Item1);

        // After DisposeAsync the discovery directory no longer lists the server's app.
        await server.DisposeAsync();
        Assert.Null(new LoopbackDiscoveryDirectory(_root).Find(server.Published.App));
    }
}
