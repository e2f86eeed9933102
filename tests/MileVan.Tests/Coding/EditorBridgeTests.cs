/*
 * Covers three pieces of editor integration: the loopback bridge that receives selections from an
 * editor, the router that picks which session gets a selection, and the launcher that opens a file
 * through an external editor command. The bridge test reads the endpoint URL and bearer token from
 * the discovery directory next to the bridge's discovery file, then posts JSON the way an editor
 * would. The launcher test uses a shell script as the editor and waits for the file that script
 * writes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Agent.AppControl;
using SydeTor.Coding.Ide;

namespace MileVan.Tests.Coding;

public sealed class EditorBridgeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("editor-bridge-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task An_editor_sends_a_selection_through_the_published_endpoint_and_the_reference_names_its_lines()
    {
        var file = Path.Combine(_root, "src", "main.cs");
        IdeSelection? delivered = null;
        // A random suffix keeps the app name unique, so discovery finds this bridge's record and
        // not one from another run.
        var app = "test-" + Guid.NewGuid().ToString("N")[..8];
        // The delivery callback captures the selection and reports success. The captured value is
        // the only way the test sees what reached the app.
        await using var bridge = new IdeBridgeServer(app, "Test", "1", (selection, _) =>
        {
            delivered = selection;
            return Task.FromResult(new IdeDeliveryResult(true, "Added.", "s1"));
        }, NullLogger.Instance);
        Assert.True(bridge.Start());
        var record = new LoopbackDiscoveryDirectory(Path.GetDirectoryName(bridge.DiscoveryPath)!).Find(app)!;
        using var http = new HttpClient();
        async Task<HttpStatusCode> Post(object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, record.Url) { Content = JsonContent.Create(body) };
            request.Headers.Authorization = new("Bearer", record.Token);
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }

        // A relative file path is rejected with 400 and never reaches the callback, so delivered
        // stays null.
        Assert.Equal(HttpStatusCode.BadRequest, await Post(new { operation = "selection", file = "main.cs", startLine = 1, endLine = 1, text = "x" }));
        Assert.Null(delivered);
        // An absolute path under _root is accepted. The formatter then makes the path relative to
        // _root, appends the line range 3-4, and fences the text with the language tag.
        Assert.Equal(HttpStatusCode.OK, await Post(new { operation = "selection", file, startLine = 3, endLine = 4, text = "a();\nb();\n", language = "csharp" }));
        Assert.Equal("@src/main.cs:3-4\n```csharp\na();\nb();\n```", IdeReferenceFormatter.Format(delivered!, _root));
        // Trailing spaces are trimmed from the draft, and a blank line separates it from the
        // appended reference.
        Assert.Equal("fix this\n\n@x", IdeReferenceFormatter.AppendToDraft("fix this  ", "@x"));
    }

    [Fact]
    public void A_selection_goes_to_the_preferred_session_when_it_holds_the_file_else_to_the_innermost_top_level_one()
    {
        var outer = new IdeSessionCandidate("outer", _root, DateTime.UtcNow, true);
        var inner = new IdeSessionCandidate("inner", Path.Combine(_root, "lib"), DateTime.UtcNow.AddHours(-1), true);
        var child = new IdeSessionCandidate("child", Path.Combine(_root, "lib"), DateTime.UtcNow, false);
        var file = Path.Combine(_root, "lib", "a.cs");

        // "outer" is preferred and its folder contains the file, so it wins. With no preference,
        // "inner" beats "outer" as the deeper folder even though it is older, and "child" is
        // passed over because its last flag is false. In the third case the only candidate is
        // preferred but does not contain the file, so the result is null.
        Assert.Equal("outer", IdeSessionRouter.Choose([outer, inner, child], file, "outer")!.Id);
        Assert.Equal("inner", IdeSessionRouter.Choose([outer, inner, child], file, null)!.Id);
        Assert.Null(IdeSessionRouter.Choose([inner], Path.Combine(_root, "other.cs"), "inner"));
    }

    [Fact]
    public async Task Open_in_editor_fills_the_command_with_the_file_and_line_and_refuses_files_outside_the_repository()
    {
        Directory.CreateDirectory(Path.Combine(_root, "repo"));
        var file = Path.Combine(_root, "repo", "a.txt");
        File.WriteAllText(file, "x");
        File.WriteAllText(Path.Combine(_root, "outside.txt"), "x");
        var log = Path.Combine(_root, "opened.txt");
        var editor = Path.Combine(_root, "editor.sh");
        File.WriteAllText(editor, $"#!/bin/sh\necho \"$@\" > {log}\n");
        File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var launcher = new EditorLauncher(_ => Task.FromResult(false), _ => Task.FromResult(false));

        // "../outside.txt" resolves outside the repository folder, so the launcher reports it was
        // not opened.
        var outside = await launcher.OpenAsync(new EditorTarget("../outside.txt"), Path.Combine(_root, "repo"), editor + " {file} +{line}");
        Assert.False(outside.Opened);
        // The {file} and {line} placeholders are filled with the absolute path and 7, which the
        // script echoes into the log.
        var opened = await launcher.OpenAsync(new EditorTarget("a.txt", 7), Path.Combine(_root, "repo"), editor + " {file} +{line}");
        Assert.True(opened.Opened);
        // Polls up to 100 times at 50 ms, about five seconds, for the script to write its log
        // before the content is checked.
        for (var i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50);
        Assert.Equal($"{file} +7", File.ReadAllText(log).Trim());
    }
}
