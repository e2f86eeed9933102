using MileVan.Hosting;

namespace MileVan.Tests.Cli;

[Collection(nameof(MilevanStartTests))]
public sealed class TurnRecordTests
{
    /// <summary>milevan -p through its own start records its turn in the profile's conversation store: the prompt and the answer.</summary>
    [Fact]
    public async Task A_prompt_is_recorded_with_its_answer_in_the_conversation_store()
    {
        await using var cli = await Cli.StartAsync();
        Assert.Equal(0, (await cli.MainAsync("", "-p", "hello")).Exit);

        var journal = Assert.Single(Directory.GetFiles(cli.Paths.SessionsDirectory, "*.turns.jsonl"));
        var turn = Assert.Single(await new FileConversationStore(cli.Paths).LoadTurnsAsync(Path.GetFileName(journal)[..^".turns.jsonl".Length]));
        Assert.Equal(("hello", "You said: hello"), (turn.UserText, turn.AssistantText));
    }
}
