extern alias milevan;

using Ollama.Stub;

namespace MileVan.Tests.Cli;

[CollectionDefinition(nameof(MilevanStartTests), DisableParallelization = true)]
[Collection(nameof(MilevanStartTests))]
public sealed class MilevanStartTests
{
    /// <summary>milevan -p through its own start: the host composed, the stand-in's lane chosen, the answer printed, exit 0.</summary>
    [Fact]
    public async Task A_prompt_runs_one_turn_on_the_local_model_and_prints_its_answer()
    {
        await using var app = StubServer.Build(new Uri("http://127.0.0.1:0"), ["stub-model"]);
        await app.StartAsync();
        var home = Directory.CreateTempSubdirectory("milevan-home-").FullName;
        var repo = Directory.CreateTempSubdirectory("milevan-repo-").FullName;
        Environment.SetEnvironmentVariable("MILEVAN_HOME", home);
        Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", app.Urls.Single());
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await milevan::Program.Main(["--repo", repo, "-p", "hello"]));
            Assert.Contains("You said: hello", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("MILEVAN_HOME", null);
            Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", null);
        }
    }
}
