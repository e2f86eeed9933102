/*
 * Checks goal command parsing. A lone command word, trimmed and case-insensitive, selects status
 * or clear, and other text starts a goal. An objective that opens with a command word needs a
 * "start" prefix. Only invalid input carries an error.
 */
using SydeTor.Coding.Goals;

namespace MileVan.Tests.Coding;

public sealed class CodingGoalCommandTests
{
    [Theory]
    [InlineData("fix the build", CodingGoalCommandKind.Start, "fix the build")]
    [InlineData("start pause the nightly job", CodingGoalCommandKind.Start, "pause the nightly job")]
    [InlineData("  Status ", CodingGoalCommandKind.Status, null)]
    [InlineData("cancel", CodingGoalCommandKind.Clear, null)]
    [InlineData("pause the nightly job", CodingGoalCommandKind.Invalid, null)]
    [InlineData("start", CodingGoalCommandKind.Invalid, null)]
    [InlineData("", CodingGoalCommandKind.Invalid, null)]
    public void A_command_word_stands_alone_and_an_objective_starting_with_one_comes_after_start(string arguments, CodingGoalCommandKind kind, string? objective)
    {
        var command = CodingGoalCommand.Parse(arguments);

        Assert.Equal((kind, objective), (command.Kind, command.Objective));
        Assert.Equal(kind == CodingGoalCommandKind.Invalid, command.Error is not null);
    }
}
