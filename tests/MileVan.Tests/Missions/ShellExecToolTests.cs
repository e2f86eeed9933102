using Microsoft.Extensions.DependencyInjection;
using SydeTor.Missions;
using SydeTor.Services.Abstractions;

namespace MileVan.Tests.Missions;

public sealed class ShellExecToolTests : IDisposable
{
    private readonly string _workspace = Directory.CreateTempSubdirectory("shell-exec-").FullName;
    private readonly ShellExecTool _tool;

    public ShellExecToolTests()
    {
        // The secret's value is distinctive, so any leak into output would show up.
        var services = new ServiceCollection()
            .AddSingleton<ICredentialStore>(new Credentials(new() { ["api-token"] = "s3cr3t-value-42" }))
            .BuildServiceProvider();
        _tool = new ShellExecTool(new SandboxPathResolver(_workspace), services);
    }

    public void Dispose() => Directory.Delete(_workspace, true);

    private async Task<ShellExecTool.Output> RunAsync(ShellExecTool.Input input) =>
        (ShellExecTool.Output)(await _tool.Descriptor.Invoke(input, CancellationToken.None))!;

    [Fact]
    public async Task Runs_both_forms_with_the_secret_expanded_at_launch_and_scrubbed_from_output()
    {
        // Both placeholder spellings, with and without inner spaces, must expand.
        var command = await RunAsync(new() { Command = "echo {{secret:api-token}} > seen.txt; echo {{ secret:api-token }}" });
        var structured = await RunAsync(new()
        {
            FileName = "/bin/sh",
            ArgumentList = ["-c", "echo \"$TOKEN\" \"$0\" >&2", "{{secret:api-token}}"],
            Environment = new Dictionary<string, string> { ["TOKEN"] = "{{secret:api-token}}" }
        });

        Assert.True(command.Succeeded);
        // The file holds the real value, so the secret reached the process at launch.
        Assert.Equal("s3cr3t-value-42", File.ReadAllText(Path.Combine(_workspace, "seen.txt")).Trim());
        // Printed output shows the placeholder again, not the value.
        Assert.Equal("{{secret:api-token}}", command.Stdout.Trim());
        Assert.True(structured.Succeeded);
        // Secrets from both the environment and the argument list are scrubbed from stderr.
        Assert.Equal("{{secret:api-token}} {{secret:api-token}}", structured.Stderr.Trim());
    }

    [Fact]
    public async Task A_missing_secret_refuses_the_call_before_launch()
    {
        // "touch launched" comes first, so the file would exist if the shell had started at all.
        var output = await RunAsync(new() { Command = "touch launched; echo {{secret:nope}}" });

        Assert.True(output.Refused);
        // The error names both the missing secret and the names that are available.
        Assert.Contains("nope", output.Error);
        Assert.Contains("api-token", output.Error);
        Assert.False(File.Exists(Path.Combine(_workspace, "launched")));
    }

    [Fact]
    public async Task The_timeout_ends_the_whole_process_tree()
    {
        // The background sleep outlives its shell unless the whole process tree is killed. Its pid
        // is printed so it can be checked afterwards.
        var output = await RunAsync(new() { Command = "sleep 30 & echo $!; wait", TimeoutSeconds = 1 });

        Assert.True(output.TimedOut);
        Assert.False(output.Succeeded);
        var child = output.Stdout.Trim();
        // A killed child that its new parent has not reaped yet is a zombie: it no longer runs.
        Assert.True(!File.Exists($"/proc/{child}/stat") || File.ReadAllText($"/proc/{child}/stat").Split(' ')[2] == "Z");
    }

    private sealed class Credentials(Dictionary<string, string> values) : ICredentialStore
    {
        public Task<string?> GetAsync(string name, CancellationToken ct = default) => Task.FromResult(values.GetValueOrDefault(name));
        public Task<IReadOnlyList<string>> ListNamesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([.. values.Keys]);
        public Task SetAsync(string name, string secret, CancellationToken ct = default) => Task.FromResult(values[name] = secret);
        public Task<bool> HasAsync(string name, CancellationToken ct = default) => Task.FromResult(values.ContainsKey(name));
        public Task DeleteAsync(string name, CancellationToken ct = default) => Task.FromResult(values.Remove(name));
        public Task<IReadOnlyList<string>> GetBoundHostsAsync(string name, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);
        public Task<bool> TryBindHostOnFirstUseAsync(string name, string host, CancellationToken ct = default) => Task.FromResult(false);
    }
}
