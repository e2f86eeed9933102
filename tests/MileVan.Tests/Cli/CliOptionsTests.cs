/*
 * Checks CliOptions.Parse on the task preview and creation forms: each case gives the expected
 * Error first and the arguments after it, with null meaning the arguments are accepted.
 */
using MileVan;

namespace MileVan.Tests.Cli;

public sealed class CliOptionsTests
{
    /// <summary>
    /// The first case is the full creation form, and each later case breaks one rule: an option
    /// preview does not take, a relative folder, a branch without its base, or an id that is not a
    /// UUID.
    /// </summary>
    [Theory]
    [InlineData(null, "--create-task", "--repo", "/work/app", "--from-branch", "refs/heads/main", "--base", "abc1")]
    [InlineData("--preview-task takes only --repo <absolute-folder>.", "--preview-task", "--repo", "/work/app", "--checkout", "/work/other")]
    [InlineData("Give the project folder as --repo <absolute-folder>.", "--create-task", "--repo", "app")]
    [InlineData("Use --from-branch <refs/heads/name> and --base <commit> together.", "--create-task", "--repo", "/work/app", "--from-branch", "refs/heads/main")]
    [InlineData("--operation-id requires a UUID.", "--create-task", "--repo", "/work/app", "--operation-id", "42")]
    public void The_creation_form_takes_an_absolute_project_and_one_checked_starting_point(string? error, params string[] args)
    {
        var options = CliOptions.Parse(args);

        Assert.Equal(error, options.Error);
    }
}
