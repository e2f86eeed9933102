/*
 * Checks the console question broker: choosing by typed number, listing the options in the prompt,
 * the redirected-input case, declining, and how Parse handles a line that matches no option.
 */
using MileVan.Hosting;
using SydeTor.Coding.Interaction;

namespace MileVan.Tests.Hosting;

public sealed class ConsoleUserQuestionBrokerTests
{
    private static readonly UserQuestionRequest Request = new()
    {
        ConversationId = "c1",
        Question = "Which database?",
        Options = [new("Postgres", "server"), new("SQLite")],
        AllowFreeText = false,
    };

    [Fact]
    public async Task A_typed_number_picks_its_option_and_the_prompt_lists_the_choices()
    {
        var output = new StringWriter();
        // The reader supplies the typed line "2", and the writer captures the prompt. The last
        // argument is false here; the redirected case passes true.
        var broker = new ConsoleUserQuestionBroker(false, false, new StringReader("2\n"), output, false);

        var answer = await broker.AskAsync(Request, CancellationToken.None);

        Assert.True(answer.Answered);
        // Numbers start at 1, so "2" picks SQLite.
        Assert.Equal(["SQLite"], answer.Selected);
        Assert.Contains("1) Postgres - server", output.ToString());
    }

    [Fact]
    public async Task Redirected_input_answers_no_one_and_a_blank_line_declines()
    {
        var redirected = new ConsoleUserQuestionBroker(false, false, new StringReader("1\n"), new StringWriter(), true);
        // With redirected input, the broker returns the shared NoOne answer without taking the
        // typed line.
        Assert.Same(UserAnswer.NoOne, await redirected.AskAsync(Request, CancellationToken.None));
        Assert.Same(UserAnswer.Declined, ConsoleUserQuestionBroker.Parse("  ", Request));
    }

    [Fact]
    public void A_line_that_matches_no_option_without_free_text_tells_the_model_to_decide()
    {
        // There are two options, and neither several answers nor free text is allowed, so "1,3" is
        // not taken as an answer.
        var answer = ConsoleUserQuestionBroker.Parse("1,3", Request);

        Assert.False(answer.Answered);
        Assert.Contains("Decide yourself", answer.Note);
        // With AllowMultiple, comma-separated names match their options regardless of case.
        Assert.Equal(["Postgres", "SQLite"], ConsoleUserQuestionBroker.Parse("postgres, sqlite", Request with { AllowMultiple = true }).Selected);
    }
}
