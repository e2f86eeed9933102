extern alias milevan;

using MileVan.Hosting;
using Ollama.Stub;

namespace MileVan.Tests.Cli;

[Collection(nameof(MilevanStartTests))]
public sealed class TurnRecordTests
{
    /// <summary>milevan -p through its own start records its turn in the profile's conversation store: the prompt and the answer.</summary>
    [Fact]
    public async Task A_prompt_is_recorded_with_its_answer_in_the_conversation_store()
    {
        await using var app = StubServer.Build(new Uri("http://127.0.0.1:0"), ["stub-model"]);
        await app.StartAsync();
        var home = Directory.CreateTempSubdirectory("milevan-home-").FullName;
        var repo = Directory.CreateTempSubdirectory("milevan-repo-").FullName;
        Environment.SetEnvironmentVariable("MILEVAN_HOME", home);
        Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", app.Urls.Single());
        var console = Console.Out;
        Console.SetOut(new StringWriter());
        try
        {
            Assert.Equal(0, await milevan::Program.Main(["--repo", repo, "-p", "hello"]));
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("MILEVAN_HOME", null);
            Environment.SetEnvironmentVariable("MILEVAN_LlmProviders__Ollama__Endpoint", null);
        }

        var paths = new MileVanDataPaths(home);
        var journal = Assert.Single(Directory.GetFiles(paths.SessionsDirectory, "*.turns.jsonl"));
        var turn = Assert.Single(await new FileConversationStore(paths).LoadTurnsAsync(Path.GetFileName(journal)[..^".turns.jsonl".Length]));
        Assert.Equal(("hello", "You said: hello"), (turn.UserText, turn.AssistantText));
    }
}
